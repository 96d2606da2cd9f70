using Verse;

namespace SyviTo;

/// <summary>A warning: the case closes as warned when no other punishment is active.</summary>
public class PunishmentWorker_Warn : PunishmentWorker
{
    public override void Start(LawCase c, Law law, LawStage stage)
    {
        // A non-empty activePunishment means another punishment is running, which takes precedence
        // over closing.
        if (c == null || c.IsClosed || !string.IsNullOrEmpty(c.activePunishment))
        {
            return;
        }

        GameComponent_SyviTo.Instance?.CloseCase(c, "Warned");
    }
}
