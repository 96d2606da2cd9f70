/*
 * Each worker builds the catalogue entries for its category def. The Interaction and Bill workers
 * first turn the named groups from CatalogueGroups, keyed by the def's defName, into entries, then
 * append the per-def entries that CatalogueRules makes from every loaded def of the matching game
 * type. The other three workers return CatalogueRules entries alone.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace SyviTo;

public class ActCategoryWorker_Interaction : ActCategoryWorker
{
    public override IEnumerable<ActEntry> MakeEntries()
    {
        // Group entries are added first, so in the returned list they come before the entries for
        // single interaction defs.
        var entries = CatalogueGroups
            .Interaction(def.defName)
            .Select(g => ActEntry.ForGroup(g))
            .ToList();

        entries.AddRange(CatalogueRules
            .EntriesFor(def, DefDatabase<InteractionDef>.AllDefsListForReading));

        return entries;
    }
}

public class ActCategoryWorker_RecordedAct : ActCategoryWorker
{
    public override IEnumerable<ActEntry> MakeEntries()
        => CatalogueRules.EntriesFor(def, DefDatabase<HistoryEventDef>.AllDefsListForReading);
}

public class ActCategoryWorker_Record : ActCategoryWorker
{
    public override IEnumerable<ActEntry> MakeEntries()
        => CatalogueRules.EntriesFor(def, DefDatabase<RecordDef>.AllDefsListForReading
            .Where(CatalogueRules.CountsActs));
}

public class ActCategoryWorker_Bill : ActCategoryWorker
{
    public override IEnumerable<ActEntry> MakeEntries()
    {
        var entries = CatalogueGroups
            .Bill(def.defName)
            .Select(g => ActEntry.ForGroup(g))
            .ToList();

        entries.AddRange(CatalogueRules
            .EntriesFor(def, DefDatabase<RecipeDef>.AllDefsListForReading));

        return entries;
    }
}

public class ActCategoryWorker_Special : ActCategoryWorker
{
    public override IEnumerable<ActEntry> MakeEntries()
        => CatalogueRules.EntriesFor(def, DefDatabase<ActDef>.AllDefsListForReading
            .OrderBy(a => a.order)
            .ThenBy(a => a.label ?? a.defName));
}
