using RimWorld;
using Verse;

namespace SyviTo;

/// <summary>
/// What a punishment does for a case: starting it, the sweeps while the case
/// stands, and stopping it.
///
/// Implementations are instantiated per PunishmentDef; anything that runs per case belongs
/// in the case, not here.
/// </summary>
public class PunishmentWorker
{
    /// <summary>Wired by PunishmentDef.Worker.</summary>
    public PunishmentDef def;

    /// <summary>
    /// Called once when the case's stage dispatches this punishment; does nothing by default.
    /// </summary>
    public virtual void Start(LawCase c, Law law, LawStage stage) { }

    /// <summary>Called while the case stands, to carry the punishment on.</summary>
    public virtual void Sweep(LawCase c) { }

    /// <summary>Called while the sentence runs.</summary>
    public virtual void SentenceSweep(LawCase c) { }

    /// <summary>Ends whatever the punishment set going.</summary>
    public virtual void Stop(LawCase c) { }
}
