// A stand-in for the game's API: defs, the def database and the def classes the mod reads.
// Defs are read from XML by the host (Host/Loader.cs); each field here is one an XML file may set.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Field)]
    public class UnsavedAttribute : Attribute
    {
        public bool allowLoading;
        public UnsavedAttribute(bool allowLoading = false) { this.allowLoading = allowLoading; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute { }

    public class Def
    {
        public string defName = "UnnamedDef";
        public string label;
        public string description;
        [Unsaved(false)] public ModContentPack modContentPack;

        public TaggedString LabelCap => new TaggedString(label.CapitalizeFirst());

        public virtual IEnumerable<string> ConfigErrors()
        {
            if (defName.NullOrEmpty() || defName == "UnnamedDef")
                yield return GetType().Name + " has no defName";
            else if (defName.Any(char.IsWhiteSpace))
                yield return "defName " + defName + " holds a space";
        }

        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();
        private static readonly Dictionary<string, T> byName = new Dictionary<string, T>();

        public static List<T> AllDefsListForReading => defs;

        public static void Add(T def)
        {
            // A repeated defName here silently replaces the earlier def, whereas the game logs an
            // error and keeps both under changed names.
            if (byName.TryGetValue(def.defName, out var old)) defs.Remove(old);
            defs.Add(def);
            byName[def.defName] = def;
        }

        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            var d = GetNamedSilentFail(defName);
            if (d == null && errorOnFail) Log.Error("Failed to find " + typeof(T).Name + " named " + defName);
            return d;
        }

        public static T GetNamedSilentFail(string defName) =>
            defName != null && byName.TryGetValue(defName, out var d) ? d : null;

        public static void Clear()
        {
            defs.Clear();
            byName.Clear();
        }
    }

    // ---- things ----

    public enum ThingCategory { None, Pawn, Item, Building, Plant, Projectile, Filth, Mote }
    public enum Traversability { Standable, PassThroughOnly, Impassable }
    public enum SurfaceType { None, Item, Eat }

    public class ThingCategoryDef : Def { }

    public class DamageMultiplier
    {
        public DamageDef damageDef;
        public float multiplier = 1f;
    }

    public class BuildingProperties
    {
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(Thing);
        public ThingCategory category;
        public IngestibleProperties ingestible;
        public RaceProperties race;
        public BuildingProperties building;
        public List<CompProperties> comps = new List<CompProperties>();
        public List<ThingCategoryDef> thingCategories;
        public List<DamageMultiplier> damageMultipliers;
        public List<string> weaponTags;
        public Traversability passability;
        public SurfaceType surfaceType;
        public DesignationCategoryDef designationCategory;
        public ThingDef minifiedDef;
        public bool isApparel;
        public float nutrition;
        /// <summary>The stand-in's own: sleeping slots of a bed.</summary>
        public int sleepingSlots = 1;

        public bool IsCorpse => thingClass != null && typeof(Corpse).IsAssignableFrom(thingClass);
        public bool IsDrug => ingestible != null && ingestible.drugCategory != DrugCategory.None;
        public bool IsNonMedicalDrug => IsDrug && ingestible.drugCategory != DrugCategory.Medical;
        public bool IsTable => surfaceType == SurfaceType.Eat;
        public bool IsMeat => thingCategories != null && thingCategories.Any(c => c.defName == "MeatRaw");
        public bool IsProcessedFood => ingestible != null && (ingestible.foodType & FoodTypeFlags.Meal) != 0;
        public bool IsNutritionGivingIngestible => ingestible != null && ingestible.CachedNutrition > 0f;
        public bool IsApparel => isApparel;
        public bool IsWeapon => weaponTags != null && weaponTags.Count > 0;
        public bool Minifiable => minifiedDef != null;

        public bool HasComp(Type compClass)
        {
            if (comps == null) return false;
            foreach (var c in comps)
                if (c.compClass != null && compClass.IsAssignableFrom(c.compClass)) return true;
            return false;
        }

        public T GetCompProperties<T>() where T : CompProperties
        {
            if (comps == null) return null;
            foreach (var c in comps)
                if (c is T t) return t;
            return null;
        }
    }

    public class IngestibleProperties
    {
        public ThingDef sourceDef;
        public HistoryEventDef ateEvent;
        public DrugCategory drugCategory = DrugCategory.None;
        public FoodPreferability preferability;
        public FoodTypeFlags foodType;
        [Unsaved(false)] public ThingDef parent;

        public float CachedNutrition => parent?.nutrition ?? 0f;
    }

    public class RaceProperties
    {
        public bool humanlike;
        public FleshTypeDef fleshType;
        public BodyDef body;
        public float painShockThreshold = 0.75f;
        public float lethalDamageThreshold = 120f;
        public bool IsFlesh => fleshType == null || fleshType.defName != "Mechanoid";
        public bool Humanlike => humanlike;
        public FleshTypeDef FleshType => fleshType;
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    // ---- bodies and health ----

    public enum BodyPartDepth { Undefined, Inside, Outside }
    public enum BodyPartHeight { Undefined, Bottom, Middle, Top }

    public class BodyPartGroupDef : Def { }
    public class BodyPartTagDef : Def { }

    public class BodyPartDef : Def
    {
        public float hitPoints = 10f;
        public bool solid;
        public bool skinCovered = true;
        public List<BodyPartTagDef> tags = new List<BodyPartTagDef>();

        /// <summary>
        /// Gives hitPoints unchanged and ignores pawn, whereas the game scales a part's hit points
        /// by the pawn's health scale.
        /// </summary>
        public float GetMaxHealth(Pawn pawn) => hitPoints;
        /// <summary>
        /// Ignores part and hediffs and gives only the def's flag, whereas the game lets an added
        /// part on that body part decide whether it is solid.
        /// </summary>
        public bool IsSolid(BodyPartRecord part, List<Hediff> hediffs) => solid;
        /// <summary>
        /// Ignores part and body and gives only the def's flag, whereas the game counts a part as
        /// not skin covered when it, or a part above it, has an added part.
        /// </summary>
        public bool IsSkinCovered(BodyPartRecord part, HediffSet body) => skinCovered;
    }

    public class BodyPartRecord
    {
        public BodyPartDef def;
        public string customLabel;
        public BodyPartDepth depth = BodyPartDepth.Outside;
        public float coverage = 1f;
        public List<BodyPartGroupDef> groups = new List<BodyPartGroupDef>();
        public List<BodyPartRecord> parts = new List<BodyPartRecord>();
        [Unsaved(false)] public BodyPartRecord parent;
        [Unsaved(false)] public float coverageAbs;
        [Unsaved(false)] public int index;

        public string Label => customLabel ?? def?.label ?? def?.defName;
        public bool IsInGroup(BodyPartGroupDef group) => groups != null && groups.Contains(group);
        public override string ToString() => Label;
    }

    /// <summary>A tree of parts. Coverage is each part's share of its parent, minus its children's.</summary>
    public class BodyDef : Def
    {
        public BodyPartRecord corePart;
        [Unsaved(false)] private List<BodyPartRecord> all;

        public List<BodyPartRecord> AllParts
        {
            get
            {
                if (all == null)
                {
                    all = new List<BodyPartRecord>();
                    if (corePart != null) Walk(corePart, null, 1f);
                }
                return all;
            }
        }

        private void Walk(BodyPartRecord part, BodyPartRecord parent, float share)
        {
            part.parent = parent;
            part.index = all.Count;
            all.Add(part);
            float childShare = 0f;
            foreach (var child in part.parts)
            {
                Walk(child, part, share * child.coverage);
                childShare += child.coverage;
            }
            part.coverageAbs = share * Math.Max(0f, 1f - childShare);
        }

        public IEnumerable<BodyPartRecord> GetPartsWithTag(BodyPartTagDef tag) =>
            AllParts.Where(p => p.def?.tags != null && p.def.tags.Contains(tag));
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
        public float painPerSeverity;
        public bool destroysBodyParts;
    }

    public class DamageDef : Def
    {
        public HediffDef hediff;
        public bool externalViolence = true;
        /// <summary>
        /// Ignores thing and gives only the plain flag, whereas the game can also count the damage
        /// as external violence against mechanoids through a further flag.
        /// </summary>
        public bool ExternalViolenceFor(Thing thing) => externalViolence;
    }

    // ---- the rest of Verse's defs that the mod names ----

    public class SoundDef : Def { }
    public class LetterDef : Def { }
    public class MessageTypeDef : Def { }
    public class DesignationCategoryDef : Def { }
    public class PawnCapacityDef : Def { }
    public class WorkTypeDef : Def { }

    public class MentalStateDef : Def
    {
        public Type stateClass = typeof(Verse.AI.MentalState);
        public ThoughtDef moodRecoveryThought;
        public bool category_Aggro;
        /// <summary>The drugs a binge of this state goes for.</summary>
        public DrugCategory drugCategory = DrugCategory.Any;
        /// <summary>Ticks the state lasts at most.</summary>
        public int maxTicksBeforeRecovery = 10000;
        public bool IsAggro => category_Aggro;
    }

    public class MentalBreakDef : Def
    {
        public MentalStateDef mentalState;
    }

    public class JobDef : Def
    {
        public Type driverClass;
        public bool casualInterruptible = true;
    }

    public class RecipeDef : Def
    {
        public List<ThingDefCountClass> products = new List<ThingDefCountClass>();
        public bool isSurgery;
        public ThingDef uiIconThing;
        public bool IsSurgery => isSurgery;
        public ThingDef UIIconThing => uiIconThing;
        /// <summary>
        /// Gives a blank texture whenever an icon thing is set, whereas the game shows that thing's
        /// own icon.
        /// </summary>
        public Texture2D UIIcon => uiIconThing != null ? BaseContent.BlankTex : null;
    }

    public class ThingDefCountClass
    {
        public ThingDef thingDef;
        public int count = 1;
    }
}

namespace Verse
{
    public static class GenTypes
    {
        /// <summary>Every class below this one in the loaded assemblies.</summary>
        public static IEnumerable<Type> AllSubclasses(this Type baseType) =>
            Host.Loader.AllTypes.Where(t => t != baseType && baseType.IsAssignableFrom(t));
    }
}
