/*
 * Starts, detects and ends the jobs enforcers use on an offender: subdue, arrest and capture. Runs
 * checks the current job and Queued checks the job queue, both by def and by target A. TakesToJail
 * combines them for arrest and capture by a living pawn, and End removes every matching queued job
 * and then the current one.
 */
using RimWorld;
using Verse;
using Verse.AI;

namespace SyviTo
{
    public static class EnforcerJobs
    {
        public static bool Start(Pawn enforcer, Job job)
        {
            if (enforcer?.jobs == null || job == null)
                return false;
            // Marks the job as player-forced before it starts.
            job.playerForced = true;
            // Interrupts whatever the pawn is doing with InterruptForced.
            enforcer.jobs.StartJob(job, JobCondition.InterruptForced, null, false, true, null,
                JobTag.NoTag, false, false, null, false, true, true);
            // False when the job did not actually become the pawn's current job.
            return enforcer.CurJob == job;
        }

        /// <summary>
        /// Only target A is compared, so a job with the offender in another slot doesn't count.
        /// </summary>
        public static bool IsEnforcementJob(Job job, Pawn offender) =>
            job?.def != null && offender != null && job.targetA.Thing == offender &&
            (job.def == SyviToDefOf.SyviTo_Subdue ||
             job.def == JobDefOf.Arrest ||
             job.def == JobDefOf.Capture);

        public static bool Runs(Pawn pawn, JobDef def, Pawn target)
        {
            var job = pawn?.CurJob;
            return job != null && job.def == def && target != null && job.targetA.Thing == target;
        }

        public static bool Queued(Pawn pawn, JobDef def, Pawn target)
        {
            var queue = pawn?.jobs?.jobQueue;
            if (queue == null || target == null)
                return false;
            for (int i = 0; i < queue.Count; i++)
            {
                var job = queue[i]?.job;
                if (job != null && job.def == def && job.targetA.Thing == target)
                    return true;
            }
            return false;
        }

        public static bool TakesToJail(Pawn pawn, Pawn target) =>
            pawn != null && target != null && !pawn.Dead &&
            (Runs(pawn, JobDefOf.Arrest, target) || Runs(pawn, JobDefOf.Capture, target) ||
             Queued(pawn, JobDefOf.Capture, target) || Queued(pawn, JobDefOf.Arrest, target));

        public static bool End(Pawn pawn, JobDef def, Pawn target)
        {
            if (pawn?.jobs == null || def == null || target == null)
                return false;
            bool ended = false;
            var queue = pawn.jobs.jobQueue;
            // Walks the queue backwards because ending a queued job removes it from the list.
            for (int i = queue.Count - 1; i >= 0; i--)
            {
                var job = queue[i]?.job;
                if (job != null && job.def == def && job.targetA.Thing == target)
                {
                    pawn.jobs.EndCurrentOrQueuedJob(job, JobCondition.InterruptForced);
                    ended = true;
                }
            }
            // The current job is checked after the queue, so a matching job is ended whether it
            // was running or waiting.
            if (Runs(pawn, def, target))
            {
                pawn.jobs.EndCurrentJob(JobCondition.InterruptForced, false);
                ended = true;
            }
            return ended;
        }
    }
}
