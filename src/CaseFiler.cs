/*
 * Turns a reported act into a LawCase, or returns null when nothing is filed. Report first rejects
 * acts with no offender or category, or with no watch active, no game component or an offender
 * that does not count. It then picks one route: a Break act opens a Planning case; an act linked
 * to the offender's current break is folded into that break's case; any other act opens or extends
 * a DidIt case under its best law. A break case is identified by offender, mental state defName
 * and start tick, where start tick is the current tick minus the state's age. Each newly opened
 * case is queued with Enforcement, and so is a break case once its DidIt law is set.
 */
using System;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;

namespace SyviTo;

/// <summary>
/// Files an observed act against the laws.
///
/// A mental break start opens a Planning case for the offender. An act linked to
/// the offender's current break counts toward that break's case at the DidIt
/// stage. Any other act opens, or within the cooldown extends, a DidIt case under
/// its best matching law.
/// </summary>
public static class CaseFiler
{
    /// <summary>
    /// The act's own DidIt law is looked up before the linked check so that ReportLinkedAct can
    /// weigh it against the break's law.
    /// </summary>
    public static LawCase Report(ActEvent act)
    {
        // Lets tests force this entry point to throw.
        if (LawsTestHooks.ReportThrows)
        {
            throw new InvalidOperationException("test: CaseFiler.Report throws");
        }
        if (act?.offender == null || act.categoryId == null || !Watch.Any)
        {
            return null;
        }
        var comp = GameComponent_SyviTo.Instance;
        if (comp == null || !Offenders.CountsAsOffender(act.offender))
        {
            return null;
        }
        if (act.categoryId == "Break")
        {
            return ReportBreakStart(comp, act);
        }

        var rowForAct = Lawbook.BestRow(act, LawStage.DidIt);
        var linked = ReportLinkedAct(comp, act, rowForAct);
        if (linked != null)
        {
            return linked;
        }
        if (rowForAct != null)
        {
            return ReportAct(comp, act, rowForAct);
        }
        return null;
    }

    /// <summary>
    /// Open a case: drop it in the offender's file.
    /// </summary>
    public static LawCase Open(Law law, ActEvent act, LawStage stage)
    {
        // Count starts at 1 for DidIt, counting the act itself, and at 0 for Planning, where
        // nothing is done yet. The open and last-act ticks both start at now.
        var comp = GameComponent_SyviTo.Instance;
        if (comp == null || law == null || act?.offender == null)
        {
            return null;
        }
        var now = Now;
        var c = new LawCase
        {
            id = comp.TakeCaseId(),
            actKey = law.actKey,
            matchedDef = act.def?.defName,
            stage = stage,
            count = stage == LawStage.DidIt ? 1 : 0,
            notes = act.notes,
            openTick = now,
            lastActTick = now,
            status = CaseStatus.Open
        };
        c.SetOffender(act.offender);
        c.SetVictim(act.victim);
        c.SetLaw(stage, law);
        comp.AddCase(c);
        return c;
    }

    /// <summary>
    /// Age is the number of ticks spent in the state: now 10000 with age 250 gives a start of 9750.
    /// A null state gives now.
    /// </summary>
    public static int BreakStartTick(MentalState state) => state != null ? Now - state.Age : Now;

    /// <summary>
    /// True only while the living offender is still in the same state and its recomputed start tick
    /// lies within BreakStartTolerance of the recorded one, so a new break of the same kind counts
    /// as different.
    /// </summary>
    public static bool StillInBreak(LawCase c)
    {
        if (c == null || !c.IsBreakCase || c.offender == null || c.offender.Dead)
        {
            return false;
        }
        var state = c.offender.MentalState;
        return state?.def != null
               && state.def.defName == c.breakState
               && Math.Abs(BreakStartTick(state) - c.breakStartTick) <= GameComponent_SyviTo.BreakStartTolerance;
    }

    /// <summary>
    /// 0 when there is no TickManager.
    /// </summary>
    private static int Now => Find.TickManager?.TicksGame ?? 0;

    /// <summary>
    /// A repeat report of the same break returns the existing case without queuing it again.
    /// </summary>
    private static LawCase ReportBreakStart(GameComponent_SyviTo comp, ActEvent act)
    {
        if (!(act.def is MentalStateDef state))
        {
            return null;
        }
        var row = Lawbook.BestRow(act, LawStage.Planning);
        if (row == null)
        {
            return null;
        }
        // Uses the state carried on the act when present, else the offender's current one.
        var startTick = BreakStartTick(act.mentalState ?? act.offender.MentalState);
        var existing = comp.BreakCaseOf(act.offender, state.defName, startTick);
        if (existing != null)
        {
            return existing;
        }
        var c = Open(row, act, LawStage.Planning);
        c.breakState = state.defName;
        c.breakStartTick = startTick;
        Enforcement.Enqueue(c, LawStage.Planning);
        return c;
    }

    private static LawCase ReportLinkedAct(GameComponent_SyviTo comp, ActEvent act, Law own)
    {
        var state = act.offender.MentalState;
        if (state?.def == null)
        {
            return null;
        }
        var link = BreakLinks.For(state.def);
        if (link == null || !BreakLinks.Matches(link, act))
        {
            return null;
        }

        // A copy of the act under the Break category and the break's own def, so Lawbook can
        // choose the break's DidIt law.
        var breakAct = new ActEvent("Break", state.def, act.offender)
        {
            victim = act.victim,
            thing = act.thing,
            chemical = act.chemical,
            drugCategory = act.drugCategory,
            facts = act.facts,
            notes = act.notes,
            mentalState = state
        };
        var breakLaw = Lawbook.BestRow(breakAct, LawStage.DidIt);
        var startTick = BreakStartTick(state);
        var breakCase = comp.BreakCaseOf(act.offender, state.def.defName, startTick);
        // With no case and no break law, this returns null and Report falls through to the act's
        // own law.
        if (breakCase == null && breakLaw == null)
        {
            return null;
        }

        var now = Now;
        if (breakCase == null)
        {
            breakCase = Open(breakLaw, breakAct, LawStage.DidIt);
            breakCase.breakState = state.def.defName;
            breakCase.breakStartTick = startTick;
            // Open counts the act as 1 for DidIt and sets its DidIt law; both are reset so the
            // increment below counts this act once and the law is chosen and queued below.
            breakCase.count = 0;
            breakCase.didItLawId = -1;
        }

        breakCase.count++;
        breakCase.lastActTick = now;
        breakCase.notes |= act.notes;
        breakCase.matchedDef = act.def?.defName;
        // The first linked act moves a Planning case on to DidIt.
        if (breakCase.stage == LawStage.Planning)
        {
            breakCase.stage = LawStage.DidIt;
        }
        if (breakCase.victim == null && act.victim != null)
        {
            breakCase.SetVictim(act.victim);
        }
        // The DidIt law is chosen once, and only if no DidIt punishment has happened yet. Later
        // linked acts only raise the count.
        if (breakCase.didItLawId < 0 && !breakCase.HasPunished(LawStage.DidIt))
        {
            // Prefer the concrete act's own law when it is more severe than the
            // linked break law.
            Law best = breakLaw;
            // A break law of severity 2 against an own law of 3 picks the own law. On equal
            // severity the break law stays.
            if (own != null && (best == null || own.severity > best.severity))
            {
                best = own;
            }
            if (best != null)
            {
                breakCase.SetLaw(LawStage.DidIt, best);
                // A closed case is reopened because a new DidIt law now applies to it.
                if (breakCase.IsClosed)
                {
                    breakCase.status = CaseStatus.Open;
                    breakCase.outcome = null;
                    breakCase.closeTick = -1;
                }
                Enforcement.Enqueue(breakCase, LawStage.DidIt);
            }
        }
        return breakCase;
    }

    private static LawCase ReportAct(GameComponent_SyviTo comp, ActEvent act, Law own)
    {
        var now = Now;
        // With a cooldown of 1 day (60000 ticks), a case opened at tick 100000 is still extended
        // at 150000. A closed one is replaced at 170000, while an open one keeps growing. A
        // cooldown of 0 always opens a new case.
        var cooldown = SyviToMod.S.CooldownTicks;
        if (cooldown > 0)
        {
            var existing = comp.LatestActCaseOf(act.offender, own.id);
            if (existing != null && (!existing.IsClosed || now - existing.openTick < cooldown))
            {
                existing.count++;
                existing.lastActTick = now;
                // Extending a case does not queue it with Enforcement again.
                existing.notes |= act.notes;
                return existing;
            }
        }
        var c = Open(own, act, LawStage.DidIt);
        Enforcement.Enqueue(c, LawStage.DidIt);
        return c;
    }
}
