using Verse;

namespace SyviTo;

/// <summary>
/// Going after the offender until they are down, while a mental break holds
/// them. A child or an offender who fights back is warned instead; once the
/// break is over, the case ends as a warning.
/// </summary>
public class PunishmentWorker_Subdue : PunishmentWorker
{
    public override void Start(LawCase c, Law law, LawStage stage)
    {
        var offender = c?.offender;
        // A job that is already running is not started again.
        if (offender == null || c.IsClosed || offender.Dead || SubdueFlow.Runs(c))
        {
            return;
        }

        if (DlcSupport.IsChild(offender))
        {
            SubdueFlow.WarnInstead(c, "SyviTo_MsgWarnedChild");
            return;
        }

        // Down while Enforcing means the enforcer brought them down, so the case closes as
        // subdued; a pawn who was already down ends as for a finished break.
        if (offender.Downed && c.status == CaseStatus.Enforcing)
        {
            GameComponent_SyviTo.Instance?.CloseCase(c, "Subdued");
            return;
        }

        if (offender.Downed || !SubdueFlow.InBreak(c))
        {
            SubdueFlow.BreakOver(c);
            return;
        }

        if (Enforcers.FightsBack(offender))
        {
            SubdueFlow.WarnInstead(c, "SyviTo_MsgWarnedFightsBack");
            return;
        }

        SubdueFlow.TryIssue(c, EnforcerNeed.Subdue);
    }

    /// <summary>
    /// Run on each sweep: it stops and closes when enforcement is off or the offender is gone, and
    /// otherwise runs through the same checks as Start.
    /// </summary>
    public override void Sweep(LawCase c)
    {
        if (c == null || c.IsClosed)
        {
            return;
        }

        var gc = GameComponent_SyviTo.Instance;
        if (!SyviToMod.S.enforceLaws)
        {
            Stop(c);
            gc?.CloseCase(c, "NotEnforced");
            return;
        }

        var offender = c.offender;
        if (offender == null || offender.Dead)
        {
            Stop(c);
            gc?.CloseCase(c, "OffenderGone");
            return;
        }

        // A subdue already running is only checked for danger.
        if (SubdueFlow.Runs(c))
        {
            SubdueFlow.CallOffInDanger(c);
            return;
        }

        // Queued links that may run now are dispatched first.
        SubdueFlow.RunQueuedAlongside(c, true);
        // Dispatching may close the case or start a Subdue job, so both are checked again.
        if (c.IsClosed || SubdueFlow.Runs(c))
        {
            return;
        }

        // Links still owed keep the case open for the hand-over.
        if (SubdueFlow.HandOverDue(c))
        {
            return;
        }

        if (offender.Downed && c.status == CaseStatus.Enforcing)
        {
            gc?.CloseCase(c, "Subdued");
            return;
        }

        if (offender.Downed || !SubdueFlow.InBreak(c))
        {
            SubdueFlow.BreakOver(c);
            return;
        }

        if (Enforcers.FightsBack(offender))
        {
            SubdueFlow.WarnInstead(c, "SyviTo_MsgWarnedFightsBack");
            return;
        }

        SubdueFlow.TryIssue(c, EnforcerNeed.Subdue);
    }

    public override void Stop(LawCase c)
    {
        SubdueFlow.End(c);
        if (c != null && !c.IsClosed)
        {
            // A stopped, still-open case goes back to Open so a later sweep can pick it up again.
            c.status = CaseStatus.Open;
        }
    }
}
