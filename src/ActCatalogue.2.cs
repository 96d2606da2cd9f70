using System;
using Verse;

namespace SyviTo;

// The group keys laws can name instead of a single act.
public static class ActGroups
{
    /// <summary>
    /// Takes every act of its category; see how Watch sets 'all'.
    /// </summary>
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
    /// <summary>
    /// These names are matched against catalogue entry names in Watch.SpecialAct.
    /// </summary>
    public const string SetFire = "SetFire";
    public const string DisplayedCorpse = "DisplayedCorpse";
    public const string StartedSocialFight = "StartedSocialFight";
}

/// <summary>
/// Bit flags, so an act can carry several facts at once.
/// </summary>
[Flags]
public enum ActFacts
{
    None = 0,
    /// <summary>
    /// Each fact has its own bit; a value such as Meat | HumanMeat is 5.
    /// </summary>
    Meat = 1 << 0,
    RawMeatOrCorpse = 1 << 1,
    HumanMeat = 1 << 2,
    InsectMeat = 1 << 3,
    RawFood = 1 << 4,
    Meal = 1 << 5,
}
