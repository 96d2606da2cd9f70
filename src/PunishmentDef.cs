using System;
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace SyviTo;

/// <summary>
/// A punishment a law can name for a stage. Its PunishmentWorker carries out
/// the punishment; its fits say which kinds of entry it may be used for.
/// </summary>
public class PunishmentDef : Def
{
    /// <summary>Listing order.</summary>
    public int order;

    /// <summary>
    /// Whether the punishment's length is given in days.
    /// </summary>
    public bool usesDays = false;

    /// <summary>
    /// The punishment may be dispatched alongside the case's active one
    /// instead of waiting for it.
    /// </summary>
    public bool runsAlongside = false;

    /// <summary>
    /// Must be a PunishmentWorker subtype; ConfigErrors reports any other type.
    /// </summary>
    public Type workerClass = typeof(PunishmentWorker);

    public List<PunishmentFit> fits = new();

    /// <summary>
    /// One worker per def, made on first use and not saved.
    /// </summary>
    [Unsaved(false)]
    private PunishmentWorker workerInt;

    public PunishmentWorker Worker
    {
        get
        {
            if (workerInt == null)
            {
                workerInt = (PunishmentWorker)Activator.CreateInstance(workerClass ?? typeof(PunishmentWorker));
                workerInt.def = this;
            }

            return workerInt;
        }
    }

    /// <summary>
    /// The fit an entry needs in <paramref name="stage"/>: a plain act, or a
    /// (hostile) mental break in planning or after the act.
    /// </summary>
    public static PunishmentFit FitOf(ActEntry entry, LawStage stage)
    {
        // A null entry is treated as a plain act.
        if (entry == null || !entry.IsBreak)
        {
            return PunishmentFit.Act;
        }

        if (entry.hostileBreak)
        {
            return stage == LawStage.Planning
                ? PunishmentFit.HostileBreakPlanning
                : PunishmentFit.HostileBreakDidIt;
        }

        return stage == LawStage.Planning ? PunishmentFit.BreakPlanning : PunishmentFit.BreakDidIt;
    }

    /// <summary>
    /// False when the entry lacks the stage, or when fits is null.
    /// </summary>
    public bool Fits(ActEntry entry, LawStage stage) =>
        entry != null && entry.HasStage(stage) && fits != null && fits.Contains(FitOf(entry, stage));

    public override IEnumerable<string> ConfigErrors()
    {
        foreach (var e in base.ConfigErrors())
        {
            yield return e;
        }

        if (workerClass == null || !typeof(PunishmentWorker).IsAssignableFrom(workerClass))
        {
            yield return "workerClass must be a PunishmentWorker";
        }

        if (fits == null || fits.Count == 0)
        {
            yield return "fits names no entry kind";
        }
    }
}
