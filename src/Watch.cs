using System.Collections.Generic;
using Verse;

namespace SyviTo;

// Which acts any enabled law cares about, rebuilt from the current laws;
// defs feed the category checks and the special acts are tracked by name.
public static class Watch
{
    /// <summary>
    /// True once any category is watched; hooks can test this one field before any lookup.
    /// </summary>
    public static bool Any;
    /// <summary>
    /// Counts every law, enabled or not, so it can be true while Any is false.
    /// </summary>
    public static bool AnyLaw;

    /// <summary>
    /// Cached copies of Category() for the fixed category ids, refreshed only by SetFlags.
    /// </summary>
    public static bool Break, Ate, Used, Interaction, RecordedAct, Record, Bill;
    public static bool Special, SetFire, DisplayedCorpse, StartedSocialFight;

    // Bumped on every rebuild and clear.
    public static int Version { get; private set; }

    /// <summary>
    /// A category appears only once some enabled law with a valid stage reached it.
    /// </summary>
    public static bool Category(string categoryId) =>
        categoryId != null && byCategory.ContainsKey(categoryId);
    public static bool SpecialAct(string actId) => actId != null && specials.Contains(actId);

    private sealed class CategoryWatch
    {
        public bool all;
        public bool thingGroups;
        public readonly HashSet<Def> defs = [];
        public readonly List<Law> laws = [];
    }

    private static readonly Dictionary<string, CategoryWatch> byCategory = [];
    private static readonly HashSet<string> specials = [];
    private static readonly List<Law> NoLaws = [];

    // A def the current laws want, or a category that takes everything.
    public static bool IsWatched(string categoryId, Def def) =>
        categoryId != null && byCategory.TryGetValue(categoryId, out var cat)
        && (cat.all || (def != null && cat.defs.Contains(def)));

    // Does any law of the category want something only the thing tells?
    public static bool ThingGroups(string categoryId) =>
        categoryId != null && byCategory.TryGetValue(categoryId, out var cat) && cat.thingGroups;

    // Can this category's patched methods be anything a law cares about?
    // (Exact defs, a thing group, or a group that takes everything.)
    public static bool MayMatch(string categoryId, Def def) =>
        categoryId != null && byCategory.TryGetValue(categoryId, out var cat)
        && (cat.all || cat.thingGroups || (def != null && cat.defs.Contains(def)));

    // The laws of a category the current setup can produce - read them,
    // never mutate the list.
    public static IReadOnlyList<Law> LawsOf(string categoryId) =>
        categoryId != null && byCategory.TryGetValue(categoryId, out var cat) ? cat.laws : NoLaws;

    /// <summary>
    /// Leaves every flag false and bumps Version so cached readers notice the change.
    /// </summary>
    public static void Clear()
    {
        AnyLaw = false;
        byCategory.Clear();
        specials.Clear();
        SetFlags();
        Version++;
    }

    public static void Rebuild()
    {
        // On failure the partial maps are kept; SetFlags and the Version bump still run below.
        try
        {
            // Both maps are rebuilt from nothing, so a disabled or removed law drops out.
            byCategory.Clear();
            specials.Clear();

            var component = GameComponent_SyviTo.Instance;
            AnyLaw = component != null && component.Laws.Count > 0;
            if (component != null)
                foreach (var law in component.Laws)
                {
                    if (law == null || !law.enabled) continue;
                    var entry = ActCatalogue.Get(law.actKey);
                    // A law whose act is unknown or lacks its stage can never fire, so it adds
                    // nothing.
                    if (entry == null || !entry.HasStage(law.stage)) continue;
                    // Only the law's own category lists it; linked acts below are watched but
                    // carry no law.
                    Of(entry.categoryId).laws.Add(law);
                    AddEntry(entry);

                    // A break pulls in its linked acts.
                    if (entry.IsBreak)
                        foreach (var link in entry.links)
                        {
                            // Unknown linked acts are skipped rather than failing the whole
                            // rebuild.
                            var other = ActCatalogue.Get(link.act);
                            if (other != null) AddEntry(other);
                        }
                }
        }
        catch (System.Exception ex)
        {
            HookGuard.Fail("Rebuilding the watched acts", ex);
        }
        SetFlags();
        Version++;
    }

    private static CategoryWatch Of(string categoryId)
    {
        if (!byCategory.TryGetValue(categoryId, out var cat))
            byCategory[categoryId] = cat = new CategoryWatch();
        return cat;
    }

    private static void AddEntry(ActEntry entry)
    {
        var cat = Of(entry.categoryId);
        // Special acts are also tracked by name so SpecialAct() can answer without a def.
        if (entry.categoryId == "Special") specials.Add(entry.name);

        // An exact def is added as is; groups are expanded below.
        if (entry.def != null) { cat.defs.Add(entry.def); return; }
        var group = entry.group;
        if (group == null) return;              // broken entry

        // The any-group takes every def, so the def set is left alone and 'all' does the matching.
        if (group.IsAny)
        {
            cat.all = true;
            // Named special acts still need listing, since SpecialAct() checks names, not 'all'.
            if (entry.categoryId == "Special")
                foreach (var e in ActCatalogue.EntriesOf("Special"))
                    if (e.def != null) specials.Add(e.name);
            return;
        }

        // Such a group can match only by looking at the thing, so MayMatch must let its defs
        // through.
        if (group.DependsOnThing) cat.thingGroups = true;
        // Expands the group into the concrete defs it matches now, so IsWatched stays a set
        // lookup.
        foreach (var e in ActCatalogue.EntriesOf(entry.categoryId))
            if (e.def != null && group.MatchesDef(e.def))
            {
                cat.defs.Add(e.def);
                if (entry.categoryId == "Special") specials.Add(e.name);
            }
    }

    private static void SetFlags()
    {
        // Must run after the maps are final; these flags are read instead of calling Category().
        Break = Category("Break");
        Ate = Category("Ate");
        Used = Category("Used");
        Interaction = Category("Interaction");
        RecordedAct = Category("RecordedAct");
        Record = Category("Record");
        Bill = Category("Bill");
        Special = Category("Special");
        SetFire = SpecialAct(SpecialActs.SetFire);
        DisplayedCorpse = SpecialAct(SpecialActs.DisplayedCorpse);
        StartedSocialFight = SpecialAct(SpecialActs.StartedSocialFight);

        Any = byCategory.Count > 0;
    }
}
