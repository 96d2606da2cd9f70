// A stand-in for the game's API: RimWorld's def classes, enums and the DefOf classes the mod names.
// Every DefOf field is bound by the host to the def of the field's name in stubs/Data.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimWorld
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute { }

    public static class DefOfHelper
    {
        internal static bool binding;
        internal static bool bound;

        /// <summary>Warns when a DefOf class is read before the host has bound it.</summary>
        public static void EnsureInitializedInCtor(Type defOf)
        {
            if (!binding && !bound)
                Log.Warning("Tried to use an uninitialized DefOf of type " + defOf.Name + ". DefOfs are bound after the defs load.");
        }
    }

    public enum DrugCategory { None, Medical, Social, Hard, Any }
    public enum FoodPreferability { Undefined, NeverForNutrition, DesperateOnly, DesperateOnlyForHumanlikes, RawBad, RawTasty, MealAwful, MealSimple, MealFine, MealLavish }

    [Flags]
    public enum FoodTypeFlags { None = 0, VegetableOrFruit = 1, Meat = 2, Fluid = 4, Corpse = 8, Seed = 16, AnimalProduct = 32, Plant = 64, Tree = 128, Meal = 256, Processed = 512, Liquor = 1024, Kibble = 2048 }

    public enum FoodKind { Any, Meat, NonMeat }
    public enum MeatSourceCategory { Undefined, NotMeat, Humanlike, Insect }
    public enum RecordType { Int, Float, Time }
    public enum QualityCategory { Awful, Poor, Normal, Good, Excellent, Masterwork, Legendary }
    public enum GuestStatus { Guest, Prisoner, Slave }
    public enum InteractionSymbolSource { Default, InitiatorIdeo, RecipientIdeo }

    [Flags]
    public enum WorkTags { None = 0, ManualDumb = 1, ManualSkilled = 2, Violent = 4, Caring = 8, Social = 16, Intellectual = 32, Animals = 64, Artistic = 128, Crafting = 256, Cooking = 512, Firefighting = 1024, Cleaning = 2048, Hauling = 4096, PlantWork = 8192, Mining = 16384 }

    public class ChemicalDef : Def { }
    public class ThoughtDef : Def { }
    public class PrisonerInteractionModeDef : Def { }
    public class SkillDef : Def { }
    public class FleshTypeDef : Def { }
    public class HistoryEventDef : Def { }

    public class RecordDef : Def
    {
        public RecordType type;
    }

    public class StatDef : Def
    {
        public float defaultBaseValue = 1f;
    }

    public class RoomStatScoreStage
    {
        public float minScore = float.MinValue;
        public string label;
    }

    public class RoomStatDef : StatDef
    {
        public List<RoomStatScoreStage> scoreStages = new List<RoomStatScoreStage>();

        /// <summary>The highest stage whose minimum the score reaches.</summary>
        public RoomStatScoreStage GetScoreStage(float score) =>
            scoreStages.Where(s => score >= s.minScore).OrderByDescending(s => s.minScore).FirstOrDefault();

        public string ScoreToString(float score) => score.ToString("0.#");
    }

    public class RoomRoleDef : Def
    {
        public string PostProcessedLabelCap(Room room) => LabelCap;
    }

    public class InteractionWorker
    {
        public InteractionDef interaction;
    }

    public class InteractionWorker_Insult : InteractionWorker { }
    public class InteractionWorker_Slight : InteractionWorker { }
    public class InteractionWorker_Chitchat : InteractionWorker { }

    public class InteractionDef : Def
    {
        public Type workerClass = typeof(InteractionWorker);
        private string symbol;
        /// <summary>
        /// Nothing in this stub reads this field, so every symbol is the def's own path. In the
        /// game it can choose the initiator's or the recipient's ideo icon instead.
        /// </summary>
        public InteractionSymbolSource symbolSource;
        [Unsaved(false)] private InteractionWorker workerInt;

        public InteractionWorker Worker
        {
            get
            {
                if (workerInt == null)
                {
                    workerInt = (InteractionWorker)Activator.CreateInstance(workerClass ?? typeof(InteractionWorker));
                    workerInt.interaction = this;
                }
                return workerInt;
            }
        }

        /// <summary>The symbol at the def's path: a blank placeholder, as all art here.</summary>
        public Texture2D GetSymbol(Faction initiatorFaction = null, Ideo initiatorIdeo = null) =>
            symbol.NullOrEmpty() ? null : ContentFinder<Texture2D>.Get(symbol);
    }

    public class MainButtonDef : Def
    {
        public Type tabWindowClass;
        public bool buttonVisible = true;
        public int order;
        [Unsaved(false)] private MainTabWindow tabWindowInt;

        public MainTabWindow TabWindow
        {
            get
            {
                if (tabWindowInt == null && tabWindowClass != null)
                {
                    tabWindowInt = (MainTabWindow)Activator.CreateInstance(tabWindowClass);
                    tabWindowInt.def = this;
                }
                return tabWindowInt;
            }
        }
    }

    /// <summary>
    /// Each DefOf class here holds only the fields listed, while the game's classes hold many more;
    /// a name the loader cannot find leaves its field null and logs an error.
    /// </summary>
    [DefOf] public static class InteractionDefOf { public static InteractionDef Insult; public static InteractionDef Chitchat; }
    [DefOf] public static class MentalStateDefOf { public static MentalStateDef SocialFighting; }
    [DefOf] public static class RecordDefOf { public static RecordDef MealsCooked; public static RecordDef NutritionEaten; public static RecordDef OperationsPerformed; public static RecordDef ThingsCrafted; }
    [DefOf] public static class JobDefOf { public static JobDef Arrest; public static JobDef Capture; public static JobDef DoBill; public static JobDef Flee; public static JobDef FleeAndCower; public static JobDef FleeAndCowerShort; public static JobDef Ingest; public static JobDef UseItem; public static JobDef Wait; }
    [DefOf] public static class ThingDefOf { public static ThingDef PartySpot; public static ThingDef RitualSpot; public static ThingDef Lectern; }
    [DefOf] public static class LetterDefOf { public static LetterDef NeutralEvent; public static LetterDef NegativeEvent; }
    [DefOf] public static class MessageTypeDefOf { public static MessageTypeDef NeutralEvent; public static MessageTypeDef RejectInput; public static MessageTypeDef SilentInput; }
    [DefOf] public static class PrisonerInteractionModeDefOf { public static PrisonerInteractionModeDef MaintainOnly; public static PrisonerInteractionModeDef Release; public static PrisonerInteractionModeDef NoInteraction; }
    [DefOf] public static class WorkTypeDefOf { public static WorkTypeDef Warden; }
    [DefOf] public static class SkillDefOf { public static SkillDef Melee; }
    [DefOf] public static class StatDefOf { public static StatDef IncomingDamageFactor; }
    [DefOf] public static class RoomStatDefOf { public static RoomStatDef Impressiveness; }
    [DefOf] public static class FleshTypeDefOf { public static FleshTypeDef Insectoid; }
    [DefOf] public static class BodyPartGroupDefOf { public static BodyPartGroupDef FullHead; public static BodyPartGroupDef UpperHead; }
    [DefOf] public static class BodyPartTagDefOf { public static BodyPartTagDef ConsciousnessSource; }
    [DefOf] public static class ThingCategoryDefOf { public static ThingCategoryDef PlantFoodRaw; }
    [DefOf] public static class PawnCapacityDefOf { public static PawnCapacityDef Moving; public static PawnCapacityDef Manipulation; }
    [DefOf] public static class DamageDefOf { public static DamageDef Blunt; }
    [DefOf] public static class SoundDefOf { public static SoundDef Click; public static SoundDef Pawn_Melee_Punch_HitPawn; public static SoundDef TabClose; public static SoundDef TabOpen; }
}
