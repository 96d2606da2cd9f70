/*
 * Builds the Ate and Used catalogues: Ate puts its food and drug groups first and then every
 * edible ThingDef, while Used lists only ThingDefs with a usable comp, both passing through
 * EntriesFor for exclusions, includes and label disambiguation.
 */
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace SyviTo;

/// <summary>
/// Food and drug groups plus every edible thing.
/// </summary>
public class ActCategoryWorker_Ate : ActCategoryWorker
{
    public override IEnumerable<ActEntry> MakeEntries()
    {
        var list = new List<ActEntry>();
        foreach (var g in CatalogueGroups.Ate(def.defName))
            list.Add(ActEntry.ForGroup(g));

        list.AddRange(CatalogueRules.EntriesFor(def,
            DefDatabase<ThingDef>.AllDefsListForReading.Where(CatalogueRules.IsEdible)));
        return list;
    }
}

/// <summary>
/// Every usable thing.
/// </summary>
public class ActCategoryWorker_Used : ActCategoryWorker
{
    public override IEnumerable<ActEntry> MakeEntries() =>
        CatalogueRules.EntriesFor(def, DefDatabase<ThingDef>.AllDefsListForReading.Where(CatalogueRules.IsUsable));
}
