using Verse;

namespace SyviTo;

/// <summary>
/// Guilt for the law's sentence, alone or on top of some other punishment.
/// When no other punishment is active, the case closes as guilty.
/// </summary>
public class PunishmentWorker_Guilty : PunishmentWorker
{
    public override void Start(LawCase c, Law law, LawStage stage)
    {
        if (c?.offender == null || law == null)
        {
            return;
        }

        // Guilt is given even when the case stays open for another active punishment.
        Guilt.AtLeast(c.offender, law.DaysTicks);
        // An empty activePunishment means no other punishment is running, so guilt alone ends the
        // case.
        if (!c.IsClosed && string.IsNullOrEmpty(c.activePunishment))
        {
            GameComponent_SyviTo.Instance?.CloseCase(c, "Guilty");
        }
    }
}
