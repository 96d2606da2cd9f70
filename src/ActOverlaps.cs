using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Verse;
using RimWorld;

namespace SyviTo
{
    /// <summary>Catalogue entries of different categories that the act test cannot tell apart.</summary>
    public static class ActOverlaps
    {
        /// <summary>Shared empty answer.</summary>
        static readonly List<Law> None = new List<Law>();

        /// <summary>For each law, every other counting law whose act can be the same thing. Symmetric.</summary>
        static readonly Dictionary<Law, List<Law>> byLaw = new Dictionary<Law, List<Law>>();

        /// <summary>Overlap by unordered entry key pair, since computing it scans the entries' members.</summary>
        static readonly Dictionary<string, bool> pairCache = new Dictionary<string, bool>();

        /// <summary>
        /// Each cached stamp is compared on read; any mismatch rebuilds the whole index. Starting
        /// at -1 forces the first read to build.
        /// </summary>
        static int cachedWatch = -1;
        static int cachedCatalogue = -1;
        static int cachedCount = -1;
        static int cachedComp = -1;

        /// <summary>Laws whose catalogue entry can be the same act as <paramref name="law"/>'s, in book order. Empty if none.</summary>
        public static IReadOnlyList<Law> Of(Law law)
        {
            // A null law answers the shared empty list without touching the index.
            if (law == null) return None;
            Refresh();
            // Laws with no overlap have no key, so callers get the shared empty list. It must not
            // be changed by a caller, since every miss hands out this one instance.
            return byLaw.TryGetValue(law, out List<Law> v) ? v : None;
        }

        /// <summary>Whether this law takes part in overlap at all: it is on, counting at its max stage, and asks about an act.</summary>
        public static bool Counts(Law law)
        {
            // Only an enabled law set to DidIt takes part; a law at a lower stage has nothing to
            // overlap with.
            if (law == null || !law.enabled || law.stage != LawStage.DidIt) return false;
            ActEntry e = law.Entry;
            // Break entries are left out, and so is any entry that cannot reach DidIt, even when
            // the law claims that stage.
            return e != null && !e.IsBreak && e.HasStage(LawStage.DidIt);
        }

        /// <summary>
        /// Whether the two catalogue entries can be the same act. True when some member of one is the same act
        /// as some member of the other. Entries of one category are never reported.
        /// </summary>
        public static bool Overlap(ActEntry a, ActEntry b)
        {
            // Same-category pairs are never overlaps by rule. That check comes before the cache,
            // so they never take a slot.
            if (a == null || b == null || a.categoryId == b.categoryId) return false;
            // The key is ordered by ordinal compare, so (x, y) and (y, x) share one slot. For
            // example, keys "b" and "a" both give "a|b".
            string key = string.CompareOrdinal(a.key, b.key) < 0 ? a.key + "|" + b.key : b.key + "|" + a.key;
            if (pairCache.TryGetValue(key, out bool cached)) return cached;
            // A throwing test counts as no overlap and is cached as false, so a failing pair is
            // not retried until the catalogue version changes.
            bool v = HookGuard.Run("Overlap " + key, () => Compute(a, b), false);
            pairCache[key] = v;
            return v;
        }

        /// <summary>Forgets the index, for a new game or load. Checked again when read.</summary>
        public static void Reset()
        {
            byLaw.Clear();
            pairCache.Clear();
            // Only the watch stamp is reset here; that mismatch alone forces the next Refresh to
            // rebuild byLaw. The catalogue stamp stays, which is fine because pairCache was just
            // cleared.
            cachedWatch = -1;
        }

        /// <summary>Rebuilds the index when the act data, the catalogue, or the book has changed.</summary>
        static void Refresh()
        {
            IReadOnlyList<Law> laws = Lawbook.Laws;
            GameComponent_SyviTo gc = GameComponent_SyviTo.Instance;
            // The component's identity hash notices a swapped game component, such as a new game
            // or a load, even when the law count and versions match.
            int comp = gc == null ? 0 : RuntimeHelpers.GetHashCode(gc);
            if (cachedWatch == Watch.Version && cachedCatalogue == ActCatalogue.Version && cachedCount == laws.Count && cachedComp == comp)
                return;
            cachedWatch = Watch.Version;
            cachedCount = laws.Count;
            cachedComp = comp;

            // Pair results depend only on catalogue entries, so they survive book and watch
            // changes and are dropped only when the catalogue changes.
            if (cachedCatalogue != ActCatalogue.Version) { pairCache.Clear(); cachedCatalogue = ActCatalogue.Version; }
            // The law index is rebuilt in full each time, because enabling, disabling or changing
            // a law's stage changes which laws count.
            byLaw.Clear();
            for (int i = 0; i < laws.Count; i++)
            {
                Law a = laws[i];
                if (!Counts(a)) continue;
                // Starting j at i + 1 tests each unordered pair once; the two Add calls keep the
                // index symmetric, and each list stays in book order.
                for (int j = i + 1; j < laws.Count; j++)
                {
                    Law b = laws[j];
                    if (!Counts(b) || !Overlap(a.Entry, b.Entry)) continue;
                    Add(a, b);
                    Add(b, a);
                }
            }
        }

        static void Add(Law of, Law other)
        {
            List<Law> list;
            // Lists are created only for laws that have an overlap, which keeps Of's fallback to
            // None meaningful.
            if (!byLaw.TryGetValue(of, out list)) byLaw[of] = list = new List<Law>();
            list.Add(other);
        }

        // === per-catalogue-pair tests ===
        // The catalogue's def lists decide nothing; the same member tests RecordActHooks applies do, so a
        // drug in a foodstuffs category is still a drug.
        static bool Compute(ActEntry a, ActEntry b)
        {
            // An ingestion of this food fires its ate event and its nutrition record in the same place.
            if (Is(a, b, "Ate", "RecordedAct", out ActEntry ate, out ActEntry recordedAct))
                return Any(ate, recordedAct, (t, e) => t is ThingDef th && e is HistoryEventDef ev && IngestionRecords(th, ev));

            // Only the nutrition record overlaps with eating; any other record paired with Ate
            // falls through to false.
            if (Is(a, b, "Ate", "Record", out ActEntry ateRecord, out ActEntry record))
                return Any(ateRecord, record, (t, r) => t is ThingDef th && r is RecordDef rd && rd == RecordDefOf.NutritionEaten && th.IsNutritionGivingIngestible);

            // A recipe defines what it produces, so producing the same gives both records.
            if (Is(a, b, "Bill", "Record", out ActEntry bill, out record))
                return Any(bill, record, (x, r) => x is RecipeDef recipe && r is RecordDef rd && BillCounts(recipe, rd));

            // Category pairs not listed here never overlap.
            return false;
        }

        /// <summary>Which of the pair is of these two categories, if any.</summary>
        static bool Is(ActEntry a, ActEntry b, string catA, string catB, out ActEntry first, out ActEntry second)
        {
            if (a.categoryId == catA && b.categoryId == catB) { first = a; second = b; return true; }
            if (b.categoryId == catA && a.categoryId == catB) { first = b; second = a; return true; }
            first = second = null;
            return false;
        }

        /// <summary>Whether some member of one is the same act as some member of the other.</summary>
        static bool Any(ActEntry a, ActEntry b, Func<Def, Def, bool> pair)
        {
            // Members(b) is built once and reused across every member of a; an empty b ends the
            // test early.
            List<Def> db = Members(b);
            if (db.Count == 0) return false;
            foreach (Def da in Members(a))
                for (int i = 0; i < db.Count; i++)
                    if (pair(da, db[i])) return true;
            return false;
        }

        /// <summary>The real defs an entry stands for, resolved from its group when <c>def</c> is absent.</summary>
        public static List<Def> Members(ActEntry e)
        {
            // A fresh list is returned on every call, so callers may keep or change it.
            var r = new List<Def>();
            if (e == null) return r;
            // An entry with its own def stands for just that def; the group is ignored.
            if (e.def != null) { r.Add(e.def); return r; }
            ActGroup g = e.group;
            if (g == null) return r;
            foreach (ActEntry b in ActCatalogue.EntriesOf(e.categoryId))
            {
                if (b.def == null) continue;
                bool match;
                // A throwing group match is logged and skips that def only, so the rest of the
                // category is still resolved.
                try { match = g.IsAny || g.MatchesDef(b.def); }
                catch (Exception ex) { HookGuard.Fail("Overlap group " + g.Key, ex); match = false; }
                if (match) r.Add(b.def);
            }
            return r;
        }

        /// <summary>
        /// Whether eating this thing can fire the event: directly for one with its own ate event, else by what
        /// the thing is.
        /// </summary>
        public static bool IngestionRecords(ThingDef t, HistoryEventDef ev)
        {
            if (t?.ingestible == null || ev == null) return false;
            // A direct ateEvent match wins before the per-event rules below.
            if (t.ingestible.ateEvent == ev) return true;

            bool drug = t.GetCompProperties<CompProperties_Drug>() != null;
            bool hasIngredients = t.HasComp(typeof(CompIngredients));
            bool humanMeatOrCorpse = HumanlikeMeatOrCorpse(t);
            bool plantFood = t.thingCategories != null && t.thingCategories.Contains(ThingCategoryDefOf.PlantFoodRaw);
            bool meatOrCorpse = t.IsMeat || t.IsCorpse;
            switch (ev.defName)
            {
                case "IngestedDrug": return drug;
                case "IngestedHardDrug": return drug && t.ingestible.drugCategory == DrugCategory.Hard;
                case "IngestedRecreationalDrug": return drug && t.IsNonMedicalDrug;
                // Any meal with ingredients counts because its ingredients may include human meat;
                // the direct variant counts only the meat or corpse itself.
                case "AteHumanMeat": return humanMeatOrCorpse || hasIngredients;
                case "AteHumanMeatDirect": return humanMeatOrCorpse;
                case "AteHumanMeatAsIngredient":
                case "AteInsectMeatAsIngredient":
                case "AteFungusAsIngredient":
                case "AteNonFungusMealWithPlants": return hasIngredients;
                case "AteNonCannibalFood": return t.IsNutritionGivingIngestible && !humanMeatOrCorpse;
                // Processed food and cannibal food are excluded, so a cooked meal never counts as
                // plain meat.
                case "AteMeat": return meatOrCorpse && !t.IsProcessedFood && !humanMeatOrCorpse;
                case "AteNonMeat": return !meatOrCorpse && !t.IsProcessedFood && !t.IsDrug && t.IsNutritionGivingIngestible;
                case "AteVeneratedAnimalMeat": return meatOrCorpse || hasIngredients;
                case "AteFungus":
                case "AteNonFungusPlant": return plantFood;
                default: return false;
            }
        }

        /// <summary>Whether eating this is cannibalism: a humanlike body, or raw meat of one.</summary>
        static bool HumanlikeMeatOrCorpse(ThingDef t)
        {
            // A corpse is judged by its source race; any other thing is judged by its meat source
            // category.
            if (t.IsCorpse) return t.ingestible?.sourceDef?.race?.Humanlike == true;
            return FoodUtility.GetMeatSourceCategory(t) == MeatSourceCategory.Humanlike;
        }

        /// <summary>Whether finishing this recipe produces the act the record counts, by what the RecordAct hook matches.</summary>
        public static bool BillCounts(RecipeDef recipe, RecordDef record)
        {
            if (recipe == null || record == null) return false;
            // For the operations record, surgery alone decides; products are not looked at.
            if (record == RecordDefOf.OperationsPerformed) return recipe.IsSurgery;
            if (recipe.products == null) return false;
            foreach (ThingDefCountClass k in recipe.products)
            {
                ThingDef p = k?.thingDef;
                if (p == null) continue;
                // A meal is a nutrition-giving product at MealSimple preference or above; it can
                // count only toward MealsCooked and never toward ThingsCrafted.
                bool meal = p.IsNutritionGivingIngestible && p.ingestible.preferability >= FoodPreferability.MealSimple;
                if (meal && record == RecordDefOf.MealsCooked) return true;
                // A non-meal product counts as crafted only when it is apparel, a weapon, or has
                // an art or quality comp.
                if (!meal && record == RecordDefOf.ThingsCrafted && (p.IsApparel || p.IsWeapon || p.HasComp(typeof(CompArt)) || p.HasComp(typeof(CompQuality)))) return true;
            }
            return false;
        }
    }
}
