/*
 * Builds one shared catalogue of acts for the laws menu and case matching, and rebuilds it only on
 * demand. Build walks the category defs in order and takes each worker's entries. It drops entries
 * that are null, have no key or carry another category's id; when a key repeats, the first entry
 * wins. Finish then sets each entry's group size, stages, break links and hostility, and sorts the
 * list in place. Every reader except Built calls EnsureBuilt first, so the first read triggers a
 * build. Reset empties the state so the next read rebuilds, and Version rises with each completed
 * build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace SyviTo;

/// <summary>
/// Build gets a category's entries through cat.Worker. This base version yields nothing, so a
/// category whose worker does not override MakeEntries ends up with an empty list.
/// </summary>
public class ActCategoryWorker
{
    /// <summary>The def this worker was built for.</summary>
    public ActCategoryDef def;

    /// <summary>
    /// Build this category's catalogue entries.
    /// </summary>
    public virtual IEnumerable<ActEntry> MakeEntries()
    {
        yield break;
    }

    /// <summary>Tooltip for the category; the def's description by default.</summary>
    public virtual string Tooltip => def?.description;
}

/// <summary>
/// The rule breaker act catalogue, built from the entries of every ActCategoryDef's
/// worker, categories ordered by their order field. Within a category, groups come
/// first, then concrete entries sorted by label.
/// </summary>
public static class ActCatalogue
{
    /// <summary>
    /// all, byKey and byCategory hold the same entry objects: all in category order, byKey indexed
    /// by key, and byCategory as one sorted list per category id.
    /// </summary>
    private static readonly List<ActEntry> all = new List<ActEntry>();
    private static readonly Dictionary<string, ActEntry> byKey = new Dictionary<string, ActEntry>();
    private static readonly Dictionary<string, List<ActEntry>> byCategory = new Dictionary<string, List<ActEntry>>();
    private static readonly List<ActCategoryDef> categories = new List<ActCategoryDef>();
    private static readonly List<string> chemicalOptions = new List<string>();
    /// <summary>
    /// One shared empty list, returned by EntriesOf for null or unknown category ids so callers
    /// never get null.
    /// </summary>
    private static readonly List<ActEntry> Empty = new List<ActEntry>();

    /// <summary>
    /// Incremented once per completed Build and left alone by Reset, so it keeps rising across
    /// rebuilds, e.g. 1 after the first build and 2 after the next.
    /// </summary>
    public static int Version { get; private set; }
    /// <summary>
    /// Reports the flag without triggering a build, unlike the other readers.
    /// </summary>
    public static bool Built => built;

    public static IReadOnlyList<ActEntry> All
    {
        get
        {
            EnsureBuilt();
            return all;
        }
    }

    public static IReadOnlyList<ActCategoryDef> Categories
    {
        get
        {
            EnsureBuilt();
            return categories;
        }
    }

    public static IReadOnlyList<ActEntry> EntriesOf(string categoryId)
    {
        EnsureBuilt();
        List<ActEntry> list;
        // The null check comes first because Dictionary.TryGetValue throws on a null key.
        return categoryId != null && byCategory.TryGetValue(categoryId, out list) ? list : Empty;
    }

    public static ActEntry Get(string key)
    {
        // Returns before EnsureBuilt, so a null lookup neither builds the catalogue nor hits the
        // dictionary's null-key exception.
        if (key == null)
        {
            return null;
        }
        EnsureBuilt();
        byKey.TryGetValue(key, out var e);
        return e;
    }

    public static bool TryGet(string key, out ActEntry entry)
    {
        entry = Get(key);
        return entry != null;
    }

    /// <summary>
    /// Builds the key the same way ForDef does, so it finds only concrete def entries, never
    /// groups.
    /// </summary>
    public static ActEntry EntryFor(string categoryId, Def def) =>
        def != null ? Get(ActKey.Of(categoryId, def.defName)) : null;

    /// <summary>
    /// Null both for an unknown key and for a concrete entry, whose group is null.
    /// </summary>
    public static ActGroup GroupOf(string key) => Get(key)?.group;

    public static IReadOnlyList<string> ChemicalOptions
    {
        get
        {
            EnsureBuilt();
            return chemicalOptions;
        }
    }

    private static bool built;
    /// <summary>
    /// Set while Build runs. A worker that reads the catalogue during the build gets the partly
    /// filled lists instead of starting a nested Build.
    /// </summary>
    private static bool building;

    public static void EnsureBuilt()
    {
        if (!built && !building)
        {
            Build();
        }
    }

    /// <summary>
    /// Clears all state first, so a direct call rebuilds from scratch even when the catalogue is
    /// already built.
    /// </summary>
    public static void Build()
    {
        building = true;
        try
        {
            all.Clear();
            byKey.Clear();
            byCategory.Clear();
            categories.Clear();
            chemicalOptions.Clear();
            // Cleared here so that the BreakLinks lookups in Finish do not reuse cached results
            // from an earlier build.
            BreakLinks.ClearCache();

            // The defName tie-break keeps the order the same from run to run when categories share
            // an order value.
            categories.AddRange(DefDatabase<ActCategoryDef>.AllDefsListForReading
                .OrderBy(c => c.order)
                .ThenBy(c => c.defName));

            foreach (var cat in categories)
            {
                var list = new List<ActEntry>();
                // Only enumeration is guarded. If a worker throws partway, the entries it had
                // yielded so far are kept and finished, and later categories still build.
                try
                {
                    foreach (var e in cat.Worker.MakeEntries() ?? Enumerable.Empty<ActEntry>())
                    {
                        if (e == null || e.key.NullOrEmpty())
                        {
                            continue;
                        }
                        // The key is part of the WarningOnce id, so each misplaced key is logged
                        // once.
                        if (e.categoryId != cat.defName)
                        {
                            LawsLog.WarningOnce("catalogue-category:" + e.key, "Catalogue entry " + e.key + " came from category " + cat.defName + "; skipped.");
                            continue;
                        }
                        // byKey spans all categories, so a repeated key is dropped silently even
                        // when it comes from a later category.
                        if (!byKey.ContainsKey(e.key))
                        {
                            byKey[e.key] = e;
                            list.Add(e);
                        }
                    }
                }
                catch (Exception x)
                {
                    LawsLog.Once("Catalogue category " + cat.defName, x);
                }
                // Finish sorts the list in place before it is stored, so byCategory and all both
                // get the final order.
                Finish(cat, list);
                byCategory[cat.defName] = list;
                all.AddRange(list);
            }

            BuildChemicalOptions();
            // Reached only if nothing escapes. After an exception, built stays false and the
            // finally block clears building, so the next EnsureBuilt tries again.
            Version++;
            built = true;
        }
        finally
        {
            building = false;
        }
    }

    /// <summary>
    /// Unlike Build, this leaves the BreakLinks cache and Version unchanged. It only marks the
    /// catalogue as unbuilt.
    /// </summary>
    public static void Reset()
    {
        built = false;
        all.Clear();
        byKey.Clear();
        byCategory.Clear();
        categories.Clear();
        chemicalOptions.Clear();
    }

    private static void Finish(ActCategoryDef cat, List<ActEntry> list)
    {
        // Count each group's members among the concrete defs.
        var concrete = list.Where(e => e.def != null).ToList();
        foreach (var e in list)
        {
            if (e.group != null)
            {
                // @any counts every concrete entry; any other group counts the concrete defs it
                // matches. With 5 concrete entries and a group matching 2 of them, sizes are 5 and
                // 2.
                e.group.size = e.group.IsAny ? concrete.Count : concrete.Count(d => SafeMatches(e.group, d.def));
            }
        }

        // Stage admission: only breaks have a Planning stage, and a break has a
        // DidIt stage only when it links to a concrete act.
        var breaks = cat.defName == "Break";
        foreach (var e in list)
        {
            // Non-break entries offer only the DidIt stage.
            if (!breaks)
            {
                e.hasPlanning = false;
                e.hasDidIt = true;
                continue;
            }
            e.hasPlanning = true;
            // Cleared first so a rebuild over the same entry objects does not duplicate links.
            e.links.Clear();
            if (e.def is MentalStateDef ms)
            {
                var link = BreakLinks.For(ms);
                if (link != null)
                {
                    e.links.Add(link);
                }
                e.hostileBreak = BreakLinks.IsHostile(ms);
            }
            else if (e.group != null)
            {
                var any = false;
                var hostile = true;
                foreach (var d in concrete)
                {
                    if (d.def is MentalStateDef linked && (e.group.IsAny || SafeMatches(e.group, linked)))
                    {
                        any = true;
                        if (!BreakLinks.IsHostile(linked))
                        {
                            hostile = false;
                        }
                        var link = BreakLinks.For(linked);
                        if (link != null && !e.links.Contains(link))
                        {
                            e.links.Add(link);
                        }
                    }
                }
                e.hostileBreak = any && hostile;
            }
            // DidIt exists only when some link leads to a concrete act. A break entry with no
            // links offers Planning alone.
            e.hasDidIt = e.links.Count > 0;
            e.hasDrugOption = e.links.Any(static l => l.usesDrugOption);
        }

        // Groups first, then concrete entries by label.
        var sorted = list.Where(e => e.group != null)
            .Concat(list.Where(e => e.group == null).OrderBy(e => e.label, StringComparer.CurrentCultureIgnoreCase).ThenBy(e => e.key))
            .ToList();
        // Refilled in place because Finish returns nothing, and the caller stores this same list
        // object.
        list.Clear();
        list.AddRange(sorted);
    }

    /// <summary>
    /// A throwing group predicate is logged once under the group key and counts as no match, so one
    /// group cannot abort a category.
    /// </summary>
    private static bool SafeMatches(ActGroup g, Def def)
    {
        try
        {
            return g.MatchesDef(def);
        }
        catch (Exception e)
        {
            LawsLog.Once("Catalogue group " + g.Key, e);
            return false;
        }
    }

    /// <summary>
    /// Gathers the distinct chemicals of every drug comp across all ThingDefs, using the HashSet to
    /// remove repeats. It sorts them by label, falling back to defName when the label is null, and
    /// stores their defNames.
    /// </summary>
    private static void BuildChemicalOptions()
    {
        var chemicals = new HashSet<ChemicalDef>();
        foreach (var t in DefDatabase<ThingDef>.AllDefsListForReading)
        {
            var comps = t.comps;
            if (comps == null)
            {
                continue;
            }
            foreach (var c in comps)
            {
                if (c is CompProperties_Drug drug && drug.chemical != null)
                {
                    chemicals.Add(drug.chemical);
                }
            }
        }
        chemicalOptions.AddRange(chemicals
            .OrderBy(static c => c.label ?? c.defName, StringComparer.CurrentCultureIgnoreCase)
            .Select(static c => c.defName));
    }
}


// The group keys laws can name instead of a single act.
public static class ActGroups
{
    public const string Any = "@any";

    public const string AnyDrugBinge = "@anyDrugBinge";
    public const string AnyTantrum = "@anyTantrum";
    public const string AnyInsultingSpree = "@anyInsultingSpree";
    public const string AnyAggressive = "@anyAggressive";
    public const string AnyDrug = "@anyDrug";
    public const string HardDrugs = "@hardDrugs";
    public const string SocialDrugs = "@socialDrugs";
    public const string MedicalDrugs = "@medicalDrugs";
    public const string AnyMeat = "@anyMeat";
    public const string RawMeatOrCorpse = "@rawMeatOrCorpse";
    public const string HumanMeat = "@humanMeat";
    public const string InsectMeat = "@insectMeat";
    public const string RawFood = "@rawFood";
    public const string AnyMeal = "@anyMeal";
    public const string InsultOrSlight = "@insultOrSlight";
    public const string AnySurgery = "@anySurgery";
}

// The special acts, by name.
public static class SpecialActs
{
    public const string SetFire = "SetFire";
    public const string DisplayedCorpse = "DisplayedCorpse";
    public const string StartedSocialFight = "StartedSocialFight";
}

/// <summary>
/// Each fact is its own bit, so one value can carry several facts, e.g. Meat | HumanMeat = 1 + 4 =
/// 5.
/// </summary>
[Flags]
public enum ActFacts
{
    None = 0,
    Meat = 1 << 0,
    RawMeatOrCorpse = 1 << 1,
    HumanMeat = 1 << 2,
    InsectMeat = 1 << 3,
    RawFood = 1 << 4,
    Meal = 1 << 5,
}
