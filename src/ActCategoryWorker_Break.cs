using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;

namespace SyviTo;

/// <summary>
/// The groups each tab offers, built from the defs themselves: breaks, Ate, Interaction, Bill.
/// </summary>
public static class CatalogueGroups
{
    /// <summary>"@anyDrugBinge" becomes "SyviTo_Group_anyDrugBinge"; "SyviTo_Group_anyDrugBinge" itself is the same key.</summary>
    public static string LabelKey(string groupId) =>
        "SyviTo_Group_" + (groupId.StartsWith("@") ? groupId.Substring(1) : groupId);

    /// <summary>The key every tab's "any of them" row shares.</summary>
    public static string AnyLabelKey(string categoryId) => "SyviTo_Group_any" + categoryId;

    /// <summary>
    /// Every break group: "any break", the aggressive ones, and the recognisable channels anything
    /// routed through MentalState already lands under ("@anyDrugBinge" however it was triggered).
    /// </summary>
    public static IEnumerable<ActGroup> Break(string cat)
    {
        // The "any" row comes first in every tab's list, ahead of the other groups.
        yield return new CatalogueAnyGroup(cat, AnyLabelKey(cat));
        yield return DefGroup(cat, "@anyDrugBinge", d => StateIs(d, typeof(MentalState_BingingDrug)));
        yield return DefGroup(cat, "@anyTantrum", d => StateIs(d, typeof(MentalState_Tantrum)));
        yield return DefGroup(cat, "@anyInsultingSpree", d => StateIs(d, typeof(MentalState_InsultingSpree)));
        yield return DefGroup(cat, "@anyAggressive", d => d is MentalStateDef { IsAggro: true });
    }

    /// <summary>Every food and drug group.</summary>
    public static IEnumerable<ActGroup> Ate(string cat)
    {
        yield return new CatalogueAnyGroup(cat, AnyLabelKey(cat));
        yield return DefGroup(cat, "@anyDrug", d => d is ThingDef { IsDrug: true });
        yield return DefGroup(cat, "@hardDrugs", d => DrugInfo.CategoryOf(d as ThingDef) == DrugCategory.Hard);
        yield return DefGroup(cat, "@socialDrugs", d => DrugInfo.CategoryOf(d as ThingDef) == DrugCategory.Social);
        yield return DefGroup(cat, "@medicalDrugs", d => DrugInfo.CategoryOf(d as ThingDef) == DrugCategory.Medical);

        // Defs with ingredients may hold meat, so they pass the def check and the event's recorded
        // facts decide.
        yield return ThingGroup(cat, "@anyMeat", ActFacts.Meat,
            d => d is ThingDef def && (RimWorld.FoodUtility.GetFoodKind(def) == RimWorld.FoodKind.Meat
                                                || FoodFacts.HasIngredients(def)));
        yield return DefGroup(cat, "@rawMeatOrCorpse", d => FoodFacts.IsRawMeatOrCorpse(d as ThingDef));
        yield return ThingGroup(cat, "@humanMeat", ActFacts.HumanMeat,
            d => d is ThingDef def && (FoodFacts.SourceIsHumanlike(def) || FoodFacts.HasIngredients(def)));
        yield return ThingGroup(cat, "@insectMeat", ActFacts.InsectMeat,
            d => d is ThingDef def && (FoodFacts.SourceIsInsect(def) || FoodFacts.HasIngredients(def)));
        yield return DefGroup(cat, "@rawFood", d => FoodFacts.IsRawFood(d as ThingDef));
        yield return DefGroup(cat, "@anyMeal", d => FoodFacts.IsMeal(d as ThingDef));
    }

    /// <summary>Insult and Slight: the two social actions a conversation can turn into.</summary>
    public static IEnumerable<ActGroup> Interaction(string cat)
    {
        // No "any" row on this tab; only the one group.
        yield return DefGroup(cat, "@insultOrSlight", static d => IsInsultOrSlight(d));
    }

    /// <summary>Recipes done as surgery.</summary>
    public static IEnumerable<ActGroup> Bill(string cat)
    {
        yield return DefGroup(cat, "@anySurgery", d => d is RecipeDef { IsSurgery: true });
    }

    /// <summary>
    /// A group keyed by its id: matches whatever def the predicate accepts.
    /// </summary>
    private static ActGroup DefGroup(string cat, string idKey, System.Func<Def, bool> pred) =>
        new PredicateGroup(cat, idKey, LabelKey(idKey), pred);

    /// <summary>As DefGroup, but the event's food facts must also carry the fact.</summary>
    private static ActGroup ThingGroup(string cat, string idKey, ActFacts fact, System.Func<Def, bool> could) =>
        new PredicateGroup(cat, idKey, LabelKey(idKey), could, act => (FoodFacts.Of(act) & fact) != 0);

    public static bool IsInsultOrSlight(Def d)
    {
        if (d is not InteractionDef id)
            return false;
        // Slight is compared by name, so the check still works where no def field refers to it.
        if (id == InteractionDefOf.Insult || id.defName == "Slight")
            return true;
        var w = id.Worker;
        // Also catches mod interactions that reuse these workers under another defName.
        return w is InteractionWorker_Insult || w is InteractionWorker_Slight;
    }

    private static bool StateIs(Def d, System.Type stateClass) =>
        d is MentalStateDef ms && ms.stateClass != null && stateClass.IsAssignableFrom(ms.stateClass);
}

/// <summary>
/// The "any of them" row of a catalogue, matched against that catalogue's own defs rather than a
/// name that no def carries.
/// </summary>
public sealed class CatalogueAnyGroup : ActGroup
{
    private HashSet<Def> members;
    private int membersVersion = -1;

    public CatalogueAnyGroup(string categoryId, string labelKey)
    {
        this.categoryId = categoryId;
        id = "@any";
        this.labelKey = labelKey;
    }

    public override bool MatchesDef(Def def)
    {
        if (def == null)
            return false;
        // Rebuilt whenever the catalogue version moves, so added or removed entries are picked up.
        if (members == null || membersVersion != ActCatalogue.Version)
        {
            var m = new HashSet<Def>();
            foreach (var e in ActCatalogue.EntriesOf(categoryId))
                if (e.def != null)
                    m.Add(e.def);
            members = m;
            membersVersion = ActCatalogue.Version;
        }
        return members.Contains(def);
    }

    public override bool Matches(ActEvent act)
    {
        if (act?.def == null)
            return false;
        // An event recorded without a category still counts when its def is in this catalogue.
        return (act.categoryId == null || act.categoryId == categoryId) && MatchesDef(act.def);
    }
}

/// <summary>
/// The rules every worker applies to what it gathers: excluded defNames stay out, and edible
/// results leave out things you could not actually eat.
/// </summary>
public static class CatalogueRules
{
    /// <summary>States listed under Break even when no mental break leads to them.</summary>
    public static readonly string[] BreakInclude =
        ["Berserk", "BerserkPermanent", "BerserkWarcall", "BerserkTrance",
         "WanderConfused", "Wander_Psychotic_Short", "CubeSculpting", "Terror"];

    /// <summary>
    /// Matched against defName by Excluded, on top of the category's XML exclude list.
    /// </summary>
    public static readonly string[] BreakExclude =
        ["Manhunter", "ManhunterPermanent", "ManhunterBloodRain", "Roaming",
         "CocoonDisturbed", "BerserkMechanoid", "Crying", "Giggling", "SocialFighting", "PanicFlee"];

    private static readonly System.Collections.Generic.HashSet<string> breakExclude =
        new(BreakExclude);

    // The story-triggered group events, factions meeting factions, and sales that are not this
    // pawn's breaking or choosing.
    public static readonly string[] RecordedActExclude =
        ["GaveGift", "PeaceTalksBackfire", "PeaceTalksDisaster", "PeaceTalksSuccess", "PeaceTalksTriumph",
         "RequestedMilitaryAid", "RequestedOrbitalTrader", "RequestedTrader", "Traded", "AttackedBuilding",
         "DebugGoodwill", "LaborersMissedShuttle", "ReachNaturalGoodwill", "RitualDone",
         "ShuttleDestroyed", "UsedForbiddenThing", "UsedHarmfulAbility", "AttackedMember",
         "FriendlyExitedMapTended", "GuiltyPrisonerDied", "InnocentPrisonerDied", "MemberCaptured",
         "MemberCrushed", "MemberExitedMapHealthy", "MemberKilled", "MemberNeutrallyDied", "MemberSold",
         "MemberStripped", "PerformedHarmfulSurgery", "PrisonerDied", "UsedHarmfulItem", "XenogermAbsorbed",
         "AcceptedDeserter", "FailedToKeepLodgersHappy", "MemberMissedShuttle", "MonumentConstructionExpired",
         "MonumentConstructionMapRemoved", "MonumentDestroyed", "QuestGoodwillReward", "QuestPawnArrested",
         "QuestPawnLost", "QuestPrisonerEnslaved", "QuestPrisonerRecruited", "ShuttleCommanderMissedShuttle",
         "ShuttleGuardsMissedShuttle",
         "AttackedCaravan", "AttackedSettlement", "DestroyedEnemyBase", "SettlementProximity",
         "CharityRefused_ThreatReward_Joiner", "CharityFulfilled_Beggars", "CharityFulfilled_HospitalityRefugees",
         "CharityFulfilled_IntroWimp", "CharityFulfilled_RefugeePodCrash", "CharityFulfilled_ShuttleCrashRescue",
         "CharityFulfilled_ThreatReward_Joiner", "CharityFulfilled_WandererJoins", "CharityRefused_Beggars",
         "CharityRefused_Beggars_Betrayed", "CharityRefused_HospitalityRefugees", "CharityRefused_IntroWimp",
         "CharityRefused_Pilgrims", "CharityRefused_Pilgrims_Betrayed", "CharityRefused_RefugeePodCrash",
         "CharityRefused_ShuttleCrashRescue", "CharityRefused_WandererJoins", "PlayerRaidedSomeone",
         "Raided", "Raided_BanditCamp", "Raided_WorkSite", "RelicHuntSuccess", "ReliquaryPilgrimsSuccess",
         "HospitalitySuccess_Animals", "RelicDestroyed", "RelicLost", "PollutedNearbySite", "PollutedBase",
         "ToxicWasteDumping"];

    private static readonly System.Collections.Generic.HashSet<string> recordedActExclude =
        new(RecordedActExclude);

    /// <summary>A category's own exclusions: its xml list plus the families built in above.</summary>
    public static bool Excluded(ActCategoryDef cat, string defName)
    {
        // A def with no name never enters a catalogue.
        if (defName == null)
            return true;
        if (cat != null && cat.Excludes(defName))
            return true;
        return cat?.defName switch
        {
            "Break" => breakExclude.Contains(defName),
            "RecordedAct" => recordedActExclude.Contains(defName),
            _ => false,
        };
    }

    /// <summary>
    /// Plants and corpses of non-flesh races, mechanoids among them, are left out even when they
    /// carry ingestible properties.
    /// </summary>
    public static bool IsEdible(ThingDef def) =>
        def?.ingestible != null
        && def.category != ThingCategory.Plant
        && (!def.IsCorpse || def.ingestible.sourceDef?.race == null || def.ingestible.sourceDef.race.IsFlesh);

    public static bool IsUsable(ThingDef def)
    {
        if (def?.comps == null)
            return false;
        for (var i = 0; i < def.comps.Count; i++)
            if (def.comps[i] is RimWorld.CompProperties_Usable)
                return true;
        return false;
    }

    /// <summary>Records kept as a number rather than as a time.</summary>
    public static bool CountsActs(RecordDef def) =>
        def != null && (def.type == RecordType.Int || def.type == RecordType.Float);

    /// <summary>
    /// The entry list a worker asked for: defs the rule found, the door's own built-ins, and the
    /// category's xml include list, all under the same key and disambiguated the same way.
    /// </summary>
    public static System.Collections.Generic.List<ActEntry> EntriesFor<T>(ActCategoryDef cat,
        IEnumerable<T> byRule, IEnumerable<string> builtInInclude = null) where T : Def
    {
        var defs = new System.Collections.Generic.List<T>();
        var seen = new System.Collections.Generic.HashSet<T>();

        void Take(T d)
        {
            // The first source to offer a def keeps it; a later duplicate, or a name that resolves
            // to nothing, adds no entry.
            if (d != null && !Excluded(cat, d.defName) && seen.Add(d))
                defs.Add(d);
        }

        // Order matters: rule results, then built-in names, then XML include, and entries keep
        // that order.
        if (byRule != null)
            foreach (var d in byRule)
                Take(d);
        if (builtInInclude != null)
            foreach (var name in builtInInclude)
                Take(DefDatabase<T>.GetNamedSilentFail(name));
        if (cat?.include != null)
            foreach (var name in cat.include)
                Take(DefDatabase<T>.GetNamedSilentFail(name));

        var entries = new System.Collections.Generic.List<ActEntry>(defs.Count);
        foreach (var d in defs)
            entries.Add(ActEntry.ForDef(cat.defName, d));
        Disambiguate(entries);
        return entries;
    }

    /// <summary>
    /// Two defs with one label must not look identical in a catalogue somebody reads: the raw
    /// label stays the catalogue key (it sorts and filters by it, and a catalogue is already
    /// scoped to one tab) while the shown label carries the def that carries it.
    /// </summary>
    public static void Disambiguate(System.Collections.Generic.List<ActEntry> entries)
    {
        var groups = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<ActEntry>>(
            System.StringComparer.OrdinalIgnoreCase);
        foreach (var e in entries)
        {
            if (e?.def == null || e.label == null)
                continue;
            if (!groups.TryGetValue(e.label, out var g))
                groups[e.label] = g = new System.Collections.Generic.List<ActEntry>();
            g.Add(e);
        }
        foreach (var g in groups.Values)
        {
            if (g.Count < 2)
                continue;
            foreach (var e in g)
            {
                var name = Readable(e.def.defName);
                // Where the defName says the same as the label, adding it would only repeat the
                // label, so the entry is left as it is. Example: "Berserk" against label
                // "berserk".
                if (Squash(name) == Squash(e.label))
                    continue;
                e.label = "SyviTo_CatalogueLabelWithName".Translate(e.label, name);
            }
        }
    }

    public static string Readable(string defName)
    {
        if (defName.NullOrEmpty())
            return defName;
        // "Wander_Psychotic_Short" becomes "Wander Psychotic Short"; the double-space replace
        // tidies the join where an underscore met a camel-case split.
        return defName.Replace('_', ' ').SplitCamelCase().Replace("  ", " ").Trim();
    }

    private static string Squash(string s) => s?.Replace(" ", "").Replace("-", "").ToLowerInvariant() ?? "";
}

/// <summary>
/// Every mental state a mental break leads to, plus the break groups.
/// </summary>
public class ActCategoryWorker_Break : ActCategoryWorker
{
    public override IEnumerable<ActEntry> MakeEntries()
    {
        var list = CatalogueGroups.Break(def.defName).Select(g => ActEntry.ForGroup(g)).ToList();
        // A state reached by several breaks is yielded several times; EntriesFor drops the
        // duplicates.
        var states = DefDatabase<MentalBreakDef>.AllDefsListForReading
            .Select(b => b.mentalState)
            .Where(s => s != null);
        list.AddRange(CatalogueRules.EntriesFor(def, states, CatalogueRules.BreakInclude));
        return list;
    }
}
