using System;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace SyviTo
{
    /// <summary>
    /// While saving, takes the subdue job out of both slots of the tracker (current job and queue)
    /// and puts it back as it was once the tracker has written. Outside a save this is a single
    /// Scribe.mode test per tracker.
    /// </summary>
    [HarmonyPatch(typeof(Pawn_JobTracker), nameof(Pawn_JobTracker.ExposeData))]

    public static class Patch_Pawn_JobTracker_ExposeData
    {
        /// <summary>What is set aside while the tracker writes.</summary>
        public sealed class Hidden
        {
            public bool        hidCurrent;
            public Job         curJob;
            public JobDriver   curDriver;
            public JobQueue    queue;
        }

        public static void Prefix(Pawn_JobTracker __instance, out Hidden __state)
        {
            __state = null;
            try
            {
                // Only a save strips the job; loading and every other mode leave the tracker as it
                // is.
                if (Scribe.mode != LoadSaveMode.Saving || __instance == null) return;

                var subdue = SyviToDefOf.SyviTo_Subdue;
                // With the def missing, no job can match it, so nothing is hidden and the
                // finalizer gets a null state.
                if (subdue == null) return;

                bool cur = __instance.curJob?.def == subdue;
                bool queued = AnyQueued(__instance.jobQueue, subdue);
                if (!cur && !queued) return;

                var h = new Hidden();

                if (cur)
                {
                    h.hidCurrent = true;
                    h.curJob = __instance.curJob;
                    h.curDriver = __instance.curDriver;
                    // Job and driver are cleared together, so the tracker never writes one without
                    // the other.
                    __instance.curJob = null;
                    __instance.curDriver = null;
                }
                if (queued)
                {
                    // The tracker writes a queue holding every other job; the original is put back afterwards.
                    h.queue = __instance.jobQueue;
                    // A new queue is built rather than removing entries, so the original queue
                    // object stays intact to be put back unchanged.
                    var remaining = new JobQueue();
                    foreach (var qj in h.queue)
                        if (qj?.job != null && qj.job.def != subdue) remaining.EnqueueLast(qj.job, qj.tag);
                    __instance.jobQueue = remaining;
                }

                __state = h;
            }
            catch (Exception e) { HookGuard.Fail("Hiding the subdue job from the save", e); }
        }

        /// <summary>
        /// A finalizer runs even when ExposeData throws, so the hidden jobs come back after a
        /// failed save too. A null state means the prefix hid nothing.
        /// </summary>
        public static void Finalizer(Pawn_JobTracker __instance, Hidden __state)
        {
            if (__state == null || __instance == null) return;
            try
            {
                if (__state.hidCurrent) { __instance.curJob = __state.curJob; __instance.curDriver = __state.curDriver; }
                if (__state.queue != null) __instance.jobQueue = __state.queue;
            }
            catch (Exception e) { HookGuard.Fail("Restoring the subdue job after the save", e); }
        }

        private static bool AnyQueued(JobQueue queue, JobDef def)
        {
            if (queue == null) return false;
            for (int i = 0; i < queue.Count; i++)
                if (queue[i]?.job?.def == def) return true;
            return false;
        }
    }
}
