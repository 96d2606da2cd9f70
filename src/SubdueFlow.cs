using RimWorld;
using Verse;
using Verse.AI;

namespace SyviTo;

/// <summary>
/// Bringing an offender down without killing them: sending an enforcer in
/// while a mental break holds them, and closing or handing over the case once
/// they are down or the enforcer gives up. Shared by the Subdue punishment and
/// the first half of subdue-then-jail.
/// </summary>
public static class SubdueFlow
{
    /// <summary>
    /// Whether the offender is still in the break this case is about; for a
    /// case not filed for a break, whether the offender is in any mental state.
    /// </summary>
    public static bool InBreak(LawCase c)
    {
        var offender = c?.offender;
        if (offender == null || offender.Dead)
        {
            return false;
        }

        // Break cases ask the filer whether the same break still holds; any other case accepts any
        // mental state.
        return c.IsBreakCase ? CaseFiler.StillInBreak(c) : offender.InMentalState;
    }

    /// <summary>
    /// Whether this case's enforcer is running a Subdue job on the case's
    /// offender.
    /// </summary>
    public static bool Runs(LawCase c) => c?.enforcer != null && c.offender != null &&
                                          EnforcerJobs.Runs(c.enforcer, SyviToDefOf.SyviTo_Subdue, c.offender);

    /// <summary>
    /// The open case whose Subdue job this is, or null when no such case
    /// still stands.
    /// </summary>
    public static LawCase CaseFor(Pawn enforcer, Pawn target)
    {
        var gc = GameComponent_SyviTo.Instance;
        if (gc == null || enforcer == null || target == null)
        {
            return null;
        }

        var cases = gc.CasesOf(target);
        // The most recently added matching case wins.
        for (var i = cases.Count - 1; i >= 0; i--)
        {
            var c = cases[i];
            if (!c.IsClosed && c.enforcer == enforcer && IsSubduePunishment(c.activePunishment))
            {
                return c;
            }
        }

        return null;
    }

    /// <summary>Punishments whose enforcer runs a Subdue job.</summary>
    public static bool IsSubduePunishment(string defName) =>
        defName is { } && (defName == SyviToDefOf.Subdue?.defName || defName == SyviToDefOf.SubdueThenJail?.defName);

    /// <summary>
    /// Sends an enforcer after the offender when one can be picked. Returns
    /// whether a job was started; otherwise the case's wait reason says why,
    /// and a missing enforcer is reported by letter once.
    /// </summary>
    public static bool TryIssue(LawCase c, EnforcerNeed need)
    {
        var offender = c?.offender;
        if (offender == null || !offender.Spawned)
        {
            WaitReasons.Set(c, "SyviTo_Wait_Away");
            return false;
        }

        if (Enforcers.DangerBlocks(offender))
        {
            WaitReasons.Set(c, "SyviTo_Wait_Danger");
            return false;
        }

        var enforcer = Enforcers.Pick(c, need, out var why);
        if (enforcer == null)
        {
            // The letter goes out only when the wait reason changes to no enforcer, and only once
            // per case.
            if (WaitReasons.Set(c, why) && why == "SyviTo_Wait_NoEnforcer" && CaseLetters.Once(c, "NoEnforcer"))
            {
                CaseLetters.NoEnforcer(c);
            }

            return false;
        }

        return TryStartWith(c, enforcer);
    }

    /// <summary>
    /// Gives the chosen enforcer a Subdue job on the offender. The case takes
    /// the enforcer and goes to Enforcing before the job is started; a job
    /// that does not start leaves the case waiting as busy.
    /// </summary>
    public static bool TryStartWith(LawCase c, Pawn enforcer)
    {
        if (c?.offender == null || enforcer == null || SyviToDefOf.SyviTo_Subdue == null)
        {
            return false;
        }

        // The job is made before the case is changed, but the enforcer and Enforcing are set
        // before the start so the job's Notify_Starting finds the case through CaseFor.
        var job = JobMaker.MakeJob(SyviToDefOf.SyviTo_Subdue, c.offender);
        c.enforcer = enforcer;
        c.status = CaseStatus.Enforcing;
        c.waitReason = null;
        if (EnforcerJobs.Start(enforcer, job))
        {
            return true;
        }

        WaitReasons.Set(c, "SyviTo_Wait_Busy");
        return false;
    }

    public static void End(LawCase c)
    {
        if (c?.enforcer != null && c.offender != null)
        {
            EnforcerJobs.End(c.enforcer, SyviToDefOf.SyviTo_Subdue, c.offender);
        }
    }

    /// <summary>
    /// Ends a running Subdue job when danger blocks the offender, and marks
    /// the case as waiting for the danger to pass. Returns whether a run was
    /// called off.
    /// </summary>
    public static bool CallOffInDanger(LawCase c)
    {
        if (!Runs(c) || !Enforcers.DangerBlocks(c.offender))
        {
            return false;
        }

        End(c);
        WaitReasons.Set(c, "SyviTo_Wait_Danger");
        return true;
    }

    /// <summary>
    /// Whether the case's punishment is queued and a stage not yet punished
    /// still names a punishment that neither runs alongside nor is the
    /// active one.
    /// </summary>
    public static bool HandOverDue(LawCase c)
    {
        if (c == null || !SyviToMod.S.enforceLaws || !Enforcement.IsQueued(c, CaseTask.Punish))
        {
            return false;
        }

        // Planning is checked before DidIt; the first stage still owed a separate punishment keeps
        // the case open.
        foreach (var stage in new[] { LawStage.Planning, LawStage.DidIt })
        {
            if (c.HasPunished(stage))
            {
                continue;
            }

            var link = c.LawFor(stage)?.PunishmentDef;
            // Punishments that run alongside are dispatched by RunQueuedAlongside, and the active
            // one is already running, so neither counts as owed.
            if (link != null && !link.runsAlongside && link.defName != c.activePunishment)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Dispatches the queued punishments of this case that run alongside,
    /// plus the active punishment itself when <paramref name="sameToo"/> is set.
    /// </summary>
    internal static void RunQueuedAlongside(LawCase c, bool sameToo)
    {
        if (c == null || c.IsClosed || !SyviToMod.S.enforceLaws)
        {
            return;
        }

        var active = c.activePunishment;
        Enforcement.DispatchNow(c,
            p => p.runsAlongside || (sameToo && p.defName == active));
    }

    /// <summary>
    /// Posts a warning message instead of the punishment and closes the case
    /// as warned.
    /// </summary>
    public static void WarnInstead(LawCase c, string messageKey)
    {
        if (c == null || c.IsClosed)
        {
            return;
        }

        CaseMessages.Post(c, messageKey.Translate(c.OffenderLabel));
        GameComponent_SyviTo.Instance?.CloseCase(c, "Warned");
    }

    /// <summary>
    /// The break is over before the offender could be brought down: a case in
    /// planning just ends, any other ends in a warning.
    /// </summary>
    public static void BreakOver(LawCase c)
    {
        if (c == null || c.IsClosed)
        {
            return;
        }

        if (c.activeStage == LawStage.Planning)
        {
            GameComponent_SyviTo.Instance?.CloseCase(c, "BreakEnded");
            return;
        }

        WarnInstead(c, "SyviTo_MsgWarnedAfterBreak");
    }

    internal static void OnDowned(LawCase c, Pawn enforcer)
    {
        if (c == null || c.IsClosed)
        {
            return;
        }

        // Subdue then jail: the capture follows right away.
        if (c.activePunishment == SyviToDefOf.SubdueThenJail?.defName)
        {
            JailFlow.CaptureAfterSubdue(c, enforcer);
            return;
        }

        CaseMessages.Post(c, "SyviTo_MsgSubdued".Translate(c.OffenderLabel, enforcer.LabelShort));

        // Punishments that may run now are dispatched; links still owed keep
        // the case open for the hand-over.
        RunQueuedAlongside(c, Runs(c));
        if (c.IsClosed)
        {
            return;
        }

        if (HandOverDue(c))
        {
            return;
        }

        GameComponent_SyviTo.Instance?.CloseCase(c, "Subdued");
    }

    internal static void OnGaveUp(LawCase c, Pawn enforcer)
    {
        if (c == null || c.IsClosed)
        {
            return;
        }

        CaseMessages.Post(c, "SyviTo_MsgSubdueGaveUp".Translate(c.OffenderLabel, enforcer.LabelShort));

        if (c.activePunishment == SyviToDefOf.SubdueThenJail?.defName)
        {
            JailFlow.Become(c);
            return;
        }

        // Punishments that may run now are dispatched; links still owed keep
        // the case open for the hand-over.
        RunQueuedAlongside(c, Runs(c));
        if (c.IsClosed)
        {
            return;
        }

        if (HandOverDue(c))
        {
            return;
        }

        GameComponent_SyviTo.Instance?.CloseCase(c, "NotSubdued");
    }
}
