/*
 * Runs the timed side of enforcement: a queue of per-case tasks (punish a stage, or set a prisoner
 * to maintain-only), drained on every call to Tick. Tick also sweeps open cases every 250 ticks
 * and jailed cases every 2500 ticks. The queue is static and stores only case ids, resolved
 * through the component when an entry comes due, so Reset empties it and Refill rebuilds it from
 * the component's open cases. Dispatch marks a stage punished before starting its worker, and a
 * punishment that doesn't run alongside replaces the case's active one. Each task and each case in
 * a sweep is wrapped in a try block, and failures go to HookGuard so one bad case doesn't stop the
 * rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace SyviTo
{
    public static class Enforcement
    {
        public const int SweepInterval = 250;
        public const int SentenceInterval = 2500;
        /// <summary>
        /// Ticks from a capture to setting the prisoner to maintain-only.
        /// </summary>
        public const int MaintainOnlyDelay = 2;

        /// <summary>
        /// Static, so it outlives a single game and must be reset between games.
        /// </summary>
        private static readonly List<Entry> queue = new List<Entry>();
        /// <summary>
        /// Scratch list reused by Drain, cleared at the start of each drain.
        /// </summary>
        private static readonly List<Entry> due = new List<Entry>();

        public static int Pending => queue.Count;

        public static void Enqueue(LawCase c, LawStage stage) => Schedule(c, CaseTask.Punish, stage, 1);

        public static void Schedule(LawCase c, CaseTask task, LawStage stage, int delayTicks)
        {
            if (c == null)
                return;
            int now = Find.TickManager?.TicksGame ?? 0;
            // The delay is clamped to at least one tick: at now 1000, a delay of 0 or -5 gives
            // dueTick 1001, so a task never runs in the tick that schedules it. Duplicate entries
            // aren't checked here, and Dispatch's HasPunished check keeps a repeated punish entry
            // from acting twice.
            queue.Add(new Entry { caseId = c.id, task = task, stage = stage, dueTick = now + Math.Max(1, delayTicks) });
        }

        public static bool IsQueued(LawCase c, CaseTask task)
        {
            if (c == null)
                return false;
            foreach (var e in queue)
                if (e.caseId == c.id && e.task == task)
                    return true;
            return false;
        }

        public static void Reset() => queue.Clear();

        public static void Refill(GameComponent_SyviTo comp)
        {
            if (comp == null)
                return;
            // Adds entries without clearing the queue first. It queues each stage that has a law
            // but no punishment yet, and a maintain-only task for jailed cases that were captured
            // but never set.
            foreach (var c in comp.Cases)
            {
                if (c.IsClosed)
                    continue;
                foreach (var stage in new[] { LawStage.Planning, LawStage.DidIt })
                    if (c.LawIdFor(stage) > 0 && !c.HasPunished(stage))
                        Enqueue(c, stage);
                if (c.status == CaseStatus.Jailed && c.captureTick >= 0 && !c.maintainOnlyDone)
                    Schedule(c, CaseTask.MaintainOnly, c.activeStage, 1);
            }
        }

        internal static void Tick(GameComponent_SyviTo comp)
        {
            int now = Find.TickManager.TicksGame;
            if (queue.Count > 0)
                Drain(comp, now);
            // Both sweeps can fire on the same tick: tick 2500 is a multiple of 250 and of 2500.
            if (now % SweepInterval == 0)
                Sweep(comp);
            if (now % SentenceInterval == 0)
                SentenceSweep(comp);
        }

        private static void Drain(GameComponent_SyviTo comp, int now)
        {
            // Due entries are copied out and then removed before any run. An entry scheduled while
            // dispatching has dueTick at least now + 1, so it survives the RemoveAll and waits for
            // a later tick.
            due.Clear();
            for (int i = 0; i < queue.Count; i++)
                if (queue[i].dueTick <= now)
                    due.Add(queue[i]);
            if (due.Count == 0)
                return;
            queue.RemoveAll(e => e.dueTick <= now);
            foreach (var e in due)
            {
                var c = comp.CaseById(e.caseId);
                // Entries whose case no longer exists are dropped without action.
                if (c == null)
                    continue;
                try
                {
                    switch (e.task)
                    {
                        case CaseTask.Punish:
                            Dispatch(comp, c, e.stage);
                            break;
                        case CaseTask.MaintainOnly:
                            Sentences.WriteMaintainOnly(c);
                            break;
                    }
                }
                catch (Exception ex) { HookGuard.Fail("Enforcement " + e.task, ex); }
            }
        }

        /// <summary>
        /// Runs at once every queued punish entry for one case whose punishment def passes the
        /// filter, skipping stages already punished. Returns true if any entry was taken. The
        /// filter must be non-null whenever a candidate def exists.
        /// </summary>
        internal static bool DispatchNow(LawCase c, Func<PunishmentDef, bool> filter)
        {
            var comp = GameComponent_SyviTo.Instance;
            if (c == null || comp == null || queue.Count == 0)
                return false;
            List<Entry> ready = null;
            for (int i = 0; i < queue.Count; i++)
            {
                var e = queue[i];
                if (e.caseId != c.id || e.task != CaseTask.Punish || c.HasPunished(e.stage))
                    continue;
                var def = c.LawFor(e.stage)?.PunishmentDef;
                if (def == null || !filter(def))
                    continue;
                (ready ?? (ready = new List<Entry>())).Add(e);
            }
            if (ready == null)
                return false;
            // Entry is a struct, so Contains compares by field values, and an identical duplicate
            // entry is removed as well.
            queue.RemoveAll(e => ready.Contains(e));
            foreach (var e in ready)
            {
                try { Dispatch(comp, c, e.stage); }
                catch (Exception ex) { HookGuard.Fail("Enforcement " + e.task, ex); }
            }
            return true;
        }

        private static void Dispatch(GameComponent_SyviTo comp, LawCase c, LawStage stage)
        {
            if (c.IsClosed || c.HasPunished(stage))
                return;
            var law = c.LawFor(stage);
            if (law == null)
                return;
            // Marked before anything else can fail, so a throwing worker, disabled enforcement or
            // a missing def still leaves the stage dispatched only once.
            c.MarkPunished(stage);
            var def = law.PunishmentDef;
            CaseMessages.Filed(c, law, stage, def);
            // With enforcement off, the case is only listed. It closes when no punishment is
            // already running.
            if (!SyviToMod.S.enforceLaws)
            {
                if (c.activePunishment == null)
                    comp.CloseCase(c, "NotEnforced");
                return;
            }
            // With an unknown punishment name, a warning is logged once per name and the case
            // stays open with no worker.
            if (def == null)
            {
                LawsLog.WarningOnce("punishment:" + law.punishment,
                    "Law " + law.id + " names the punishment " + law.punishment
                    + ", which isn't loaded; its cases are only listed.");
                return;
            }
            // A def that runs alongside starts without touching the active punishment. Otherwise a
            // different active one is stopped and this def, with its stage, becomes the active
            // punishment.
            if (!def.runsAlongside)
            {
                var current = ActiveOf(c);
                if (current != null && current != def && !c.IsClosed)
                    current.Worker.Stop(c);
                c.activePunishment = def.defName;
                c.activeStage = stage;
            }
            def.Worker.Start(c, law, stage);
        }

        public static PunishmentDef ActiveOf(LawCase c) =>
            c == null || c.activePunishment.NullOrEmpty()
                ? null
                : DefDatabase<PunishmentDef>.GetNamedSilentFail(c.activePunishment);

        private static void Sweep(GameComponent_SyviTo comp)
        {
            if (!comp.AnyOpenCase)
                return;
            foreach (var c in comp.OpenCases())
            {
                try
                {
                    // A missing or gone offender closes the case, except for jailed cases, which
                    // are kept.
                    if (c.offender == null || LawCase.IsGone(c.offender))
                    {
                        if (c.status != CaseStatus.Jailed)
                            comp.CloseCase(c, "OffenderGone");
                        continue;
                    }
                    var punishment = ActiveOf(c);
                    // A planning-stage break case with nothing active or queued closes once
                    // CaseFiler no longer sees the break going on.
                    if (punishment == null && c.status == CaseStatus.Open && c.IsBreakCase && c.stage == LawStage.Planning
                        && !IsQueued(c, CaseTask.Punish) && !CaseFiler.StillInBreak(c))
                    {
                        comp.CloseCase(c, "BreakEnded");
                        continue;
                    }
                    // Jailed cases are left to SentenceSweep.
                    if (punishment != null && c.status != CaseStatus.Jailed)
                        punishment.Worker.Sweep(c);
                }
                catch (Exception ex) { HookGuard.Fail("Enforcement sweep", ex); }
            }
        }

        private static void SentenceSweep(GameComponent_SyviTo comp)
        {
            if (!comp.AnyOpenCase)
                return;
            foreach (var c in comp.OpenCases())
            {
                if (c.status != CaseStatus.Jailed)
                    continue;
                try
                {
                    var punishment = ActiveOf(c);
                    if (punishment != null)
                        punishment.Worker.SentenceSweep(c);
                    else
                        Sentences.Check(c);
                }
                catch (Exception ex) { HookGuard.Fail("Sentence sweep", ex); }
            }
        }

        private struct Entry
        {
            public int caseId;
            public CaseTask task;
            public LawStage stage;
            public int dueTick;
        }
    }
}
