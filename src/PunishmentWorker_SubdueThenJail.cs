using Verse;

namespace SyviTo;

/// <summary>
/// Subdue the offender, then lock them up. An offender who is down, a child,
/// fights back or is not in a mental break is arrested without a fight.
/// </summary>
public class PunishmentWorker_SubdueThenJail : PunishmentWorker
{
    public override void Start(LawCase c, Law law, LawStage stage)
    {
        var offender = c?.offender;
        // A case that is already Jailed has passed to jailing, so nothing starts again.
        if (offender == null || c.IsClosed || offender.Dead || c.status == CaseStatus.Jailed)
        {
            return;
        }

        if (SubdueFlow.Runs(c) || JailFlow.ArrestRuns(c))
        {
            return;
        }

        // Slaves take the slave fallback instead.
        if (DlcSupport.IsSlave(offender))
        {
            JailFlow.SlaveFallback(c);
            return;
        }

        // Guilt for the sentence is given before choosing between an arrest and a beating, so both
        // paths carry it.
        Guilt.AtLeast(offender, JailFlow.SentenceTicks(c));
        if (JailsWithoutBeating(c))
        {
            JailFlow.Become(c);
            JailFlow.TryArrest(c, false);
            return;
        }

        SubdueFlow.TryIssue(c, EnforcerNeed.SubdueAndArrest);
    }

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

        if (DlcSupport.IsSlave(offender))
        {
            JailFlow.SlaveFallback(c);
            return;
        }

        if (JailsWithoutBeating(c))
        {
            JailFlow.Become(c);
            JailFlow.TryArrest(c, false);
            return;
        }

        SubdueFlow.TryIssue(c, EnforcerNeed.SubdueAndArrest);
    }

    /// <summary>The sentence is checked while it runs.</summary>
    public override void SentenceSweep(LawCase c) => Sentences.Check(c);

    public override void Stop(LawCase c)
    {
        SubdueFlow.End(c);
        JailFlow.EndArrest(c);
        // Jailed keeps its status; stopping the arrest does not undo the jailing.
        if (c != null && !c.IsClosed && c.status != CaseStatus.Jailed)
        {
            c.status = CaseStatus.Open;
        }
    }

    /// <summary>
    /// True when a beating cannot or need not happen, so the offender is arrested directly.
    /// </summary>
    private static bool JailsWithoutBeating(LawCase c)
    {
        var offender = c.offender;
        return offender.Downed
            || DlcSupport.IsChild(offender)
            || Enforcers.FightsBack(offender)
            || !SubdueFlow.InBreak(c);
    }
}
