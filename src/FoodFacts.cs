/*
 * Sorts food into ActFacts flags and drugs into categories for the Ate groups. FoodFacts.Of for an
 * event takes the first source it has: facts stored on the event, then the thing, then the def.
 * The thing path starts from the def-only facts and lets thing-level checks decide the three meat
 * flags. DrugInfo caches, on first use, the strongest category for each chemical across all
 * ThingDefs, and BingeCategory falls back on it when a binge names no specific category.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;

namespace SyviTo;

/// <summary>
/// What a food is: meat, human or insect meat, raw, a meal.  Read from the thing when there is
/// one, from its def otherwise.
/// </summary>
public static class FoodFacts
{
    public static ActFacts Of(Thing food)
    {
        // Null things and things whose def is not ingestible yield None.
        if (food?.def?.ingestible == null)
            return ActFacts.None;
        // The meat facts come from the thing itself, which knows its ingredients.
        var facts = OfDefOnly(food.def) & ~(ActFacts.Meat | ActFacts.HumanMeat | ActFacts.InsectMeat);
        // The meat bits were cleared above, so only these thing checks set them: a def-level
        // HumanMeat fact is dropped unless this thing passes the humanlike corpse, meat or
        // ingredient check.
        if (FoodUtility.GetFoodKind(food) == FoodKind.Meat)
            facts |= ActFacts.Meat;
        if (FoodUtility.IsHumanlikeCorpseOrHumanlikeMeatOrIngredient(food))
            facts |= ActFacts.HumanMeat;
        if (FoodUtility.IsInsectCorpseOrInsectMeatIngredient(food))
            facts |= ActFacts.InsectMeat;
        return facts;
    }

    public static ActFacts OfDefOnly(ThingDef def)
    {
        if (def?.ingestible == null)
            return ActFacts.None;
        var facts = ActFacts.None;
        if (FoodUtility.GetFoodKind(def) == FoodKind.Meat)
            facts |= ActFacts.Meat;
        if (IsRawMeatOrCorpse(def))
            facts |= ActFacts.RawMeatOrCorpse;
        if (SourceIsHumanlike(def))
            facts |= ActFacts.HumanMeat;
        if (SourceIsInsect(def))
            facts |= ActFacts.InsectMeat;
        if (IsRawFood(def))
            facts |= ActFacts.RawFood;
        if (IsMeal(def))
            facts |= ActFacts.Meal;
        return facts;
    }

    /// <summary>The facts recorded with the event, else those of its thing, else those of its def.</summary>
    public static ActFacts Of(ActEvent act)
    {
        if (act == null)
            return ActFacts.None;
        // None is read as nothing recorded, so an event stored with no facts is worked out again
        // from its thing or def.
        if (act.facts != ActFacts.None)
            return act.facts;
        if (act.thing != null)
        {
            // Any exception from the thing-level checks is swallowed, and the def-only facts below
            // are used instead.
            try
            {
                return Of(act.thing);
            }
            catch (Exception)
            {
            }
        }
        // A def that is not a ThingDef becomes null here and yields None.
        return OfDefOnly(act.def as ThingDef);
    }

    /// <summary>
    /// Processed food is left out even when its def counts as meat.
    /// </summary>
    public static bool IsRawMeatOrCorpse(ThingDef def) =>
        def?.ingestible != null && !def.IsProcessedFood && (def.IsMeat || def.IsCorpse);

    public static bool IsRawFood(ThingDef def) =>
        def?.ingestible != null
        && (def.ingestible.preferability == FoodPreferability.RawBad
            || def.ingestible.preferability == FoodPreferability.RawTasty);

    public static bool IsMeal(ThingDef def) =>
        def?.ingestible != null && (def.ingestible.foodType & FoodTypeFlags.Meal) != 0;

    public static bool HasIngredients(ThingDef def) =>
        def?.GetCompProperties<CompProperties_Ingredients>() != null;

    public static bool SourceIsHumanlike(ThingDef def)
    {
        if (def?.ingestible == null)
            return false;
        // A corpse takes its kind from the race of its source creature; a missing source or race
        // counts as not humanlike.
        if (def.IsCorpse)
            return def.ingestible.sourceDef?.race?.Humanlike ?? false;
        return FoodUtility.GetMeatSourceCategory(def) == MeatSourceCategory.Humanlike;
    }

    public static bool SourceIsInsect(ThingDef def)
    {
        if (def?.ingestible == null)
            return false;
        if (def.IsCorpse)
            return def.ingestible.sourceDef?.race?.FleshType == FleshTypeDefOf.Insectoid;
        return FoodUtility.GetMeatSourceCategory(def) == MeatSourceCategory.Insect;
    }
}

/// <summary>
/// Drug categories of things, chemicals and drug binges.
/// </summary>
public static class DrugInfo
{
    private static Dictionary<ChemicalDef, DrugCategory> chemicalCategory;

    public static ChemicalDef ChemicalOf(ThingDef def) =>
        def?.GetCompProperties<CompProperties_Drug>()?.chemical;

    public static DrugCategory CategoryOf(ThingDef def) =>
        def?.ingestible?.drugCategory ?? DrugCategory.None;

    /// <summary>The strongest category among the drugs that carry this chemical.</summary>
    public static DrugCategory CategoryOfChemical(ChemicalDef chemical)
    {
        if (chemical == null)
            return DrugCategory.None;
        // Built once on the first call over every ThingDef and never rebuilt, so later changes to
        // the def database are not picked up.
        if (chemicalCategory == null)
        {
            var map = new Dictionary<ChemicalDef, DrugCategory>();
            foreach (var thing in DefDatabase<ThingDef>.AllDefsListForReading)
            {
                var chem = ChemicalOf(thing);
                if (chem == null)
                    continue;
                var category = CategoryOf(thing);
                // Any is not a real category here and ranks the same as None.
                if (category == DrugCategory.Any)
                    category = DrugCategory.None;
                // Keeps the strongest category for each chemical: Social (2) then Hard (3) for one
                // chemical stores Hard, and on a tie the first drug seen stays. A chemical found
                // only on drugs with no category still gets a None entry.
                if (!map.TryGetValue(chem, out var known) || Strength(category) > Strength(known))
                    map[chem] = category;
            }
            chemicalCategory = map;
        }
        return chemicalCategory.TryGetValue(chemical, out var found) ? found : DrugCategory.None;
    }

    public static DrugCategory BingeCategory(MentalState_BingingDrug binge)
    {
        if (binge == null)
            return DrugCategory.None;
        // A binge with its own Hard, Social or Medical category uses it; any other value falls
        // back to the strongest category of its chemical.
        if (binge.drugCategory == DrugCategory.Hard
            || binge.drugCategory == DrugCategory.Social
            || binge.drugCategory == DrugCategory.Medical)
            return binge.drugCategory;
        return CategoryOfChemical(binge.chemical);
    }

    private static int Strength(DrugCategory category) => category switch
    {
        DrugCategory.Hard => 3,
        DrugCategory.Social => 2,
        DrugCategory.Medical => 1,
        _ => 0,
    };
}
