// A stand-in for the game's API: factions, the pawn trackers on RimWorld's side, buildings, comps,
// events and the utility classes the mod calls. State lives in fields; members compute from it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimWorld
{
    public class Faction : IExposable, ILoadReferenceable
    {
        public int loadID;
        public string name;
        public bool isPlayer;
        /// <summary>
        /// Hostility here comes from these explicit lists, checked in both directions, where the
        /// game derives it from faction relations.
        /// </summary>
        public List<Faction> hostileTo = new List<Faction>();

        public bool IsPlayer => isPlayer;
        public static Faction OfPlayer => Find.FactionManager?.OfPlayer;
        public bool HostileTo(Faction other) => other != null && other != this && (hostileTo.Contains(other) || other.hostileTo.Contains(this));

        public void ExposeData()
        {
            Scribe_Values.Look(ref loadID, "loadID");
            Scribe_Values.Look(ref name, "name");
            Scribe_Values.Look(ref isPlayer, "isPlayer");
            Scribe_Collections.Look(ref hostileTo, "hostileTo", LookMode.Reference);
        }

        public string GetUniqueLoadID() => "Faction_" + loadID;
        public override string ToString() => name;
    }

    public class FactionManager : IExposable
    {
        public List<Faction> allFactions = new List<Faction>();

        public FactionManager()
        {
            allFactions.Add(new Faction { loadID = 0, name = "Colony", isPlayer = true });
        }

        public Faction OfPlayer => allFactions.FirstOrDefault(f => f.isPlayer);

        public Faction Add(string name, bool hostileToPlayer)
        {
            var f = new Faction { loadID = allFactions.Count, name = name };
            if (hostileToPlayer) f.hostileTo.Add(OfPlayer);
            allFactions.Add(f);
            return f;
        }

        public void ExposeData() => Scribe_Collections.Look(ref allFactions, "allFactions", LookMode.Deep);
    }

    public static class ModsConfig
    {
        public static bool RoyaltyActive;
        public static bool IdeologyActive;
        public static bool BiotechActive;
        public static bool AnomalyActive;
        public static bool OdysseyActive;
    }

    public static class GenDate
    {
        public const int TicksPerHour = 2500;
        public const int TicksPerDay = 60000;
        public const int DaysPerYear = 60;
        /// <summary>
        /// This is fixed at 0 here, so absolute ticks equal game ticks. In the game the offset
        /// comes from the game's recorded start tick, set when the game begins.
        /// </summary>
        public const int GameStartTicksAbs = 0;

        public static int TickGameToAbs(int gameTicks) => gameTicks + GameStartTicksAbs;

        /// <summary>"Day 3 of year 1" at a place: the longitude moves the hour, 15 degrees an hour.</summary>
        public static string DateFullStringAt(long absTicks, Vector2 location)
        {
            // The game's version names the quadrum, the day in it and a year counted from 5500,
            // while this one counts days and years from 1. Example: 130000 ticks at longitude 30
            // adds 5000 ticks, 135000 / 60000 gives 2 whole days, so "Day 3 of year 1".
            long days = (absTicks + (long)(location.x / 15f * TicksPerHour)) / TicksPerDay;
            return "Day " + (days % DaysPerYear + 1) + " of year " + (days / DaysPerYear + 1);
        }

        /// <summary>"2 days", "1.5 days", "3 hours".</summary>
        public static string ToStringTicksToPeriod(this int numTicks, bool allowSeconds = true, bool shortForm = false,
            bool canUseDecimals = true, bool allowYears = true, bool canUseDecimalsShortForm = false)
        {
            // shortForm, allowYears and canUseDecimalsShortForm change nothing here, so long
            // periods stay in days. In the game they pick short labels and switch to larger units.
            if (numTicks < 0) numTicks = 0;
            if (numTicks >= TicksPerDay)
            {
                float d = numTicks / (float)TicksPerDay;
                string n = canUseDecimals ? d.ToString("0.#") : ((int)d).ToString();
                return n + (n == "1" ? " day" : " days");
            }
            if (numTicks >= TicksPerHour || !allowSeconds)
            {
                int h = Math.Max(canUseDecimals ? 0 : 1, numTicks / TicksPerHour);
                if (!canUseDecimals && h == 0) h = 1;
                return h + (h == 1 ? " hour" : " hours");
            }
            int s = numTicks / 60;
            return s + (s == 1 ? " second" : " seconds");
        }
    }

    // ---- pawn trackers ----

    public class Pawn_GuestTracker : IExposable
    {
        private Pawn pawn;
        private Faction hostFactionInt;
        private GuestStatus guestStatusInt;
        private PrisonerInteractionModeDef exclusiveInteractionMode;
        public bool released;

        public Pawn_GuestTracker(Pawn pawn) { this.pawn = pawn; }

        public Faction HostFaction => hostFactionInt;
        public GuestStatus GuestStatus => guestStatusInt;
        public bool IsPrisoner => hostFactionInt != null && guestStatusInt == GuestStatus.Prisoner;
        public bool IsSlave => hostFactionInt != null && guestStatusInt == GuestStatus.Slave;
        public PrisonerInteractionModeDef ExclusiveInteractionMode => exclusiveInteractionMode;

        public void SetGuestStatus(Faction host, GuestStatus status = GuestStatus.Guest)
        {
            hostFactionInt = host;
            guestStatusInt = status;
            if (host == null) exclusiveInteractionMode = null;
        }

        public void SetExclusiveInteraction(PrisonerInteractionModeDef mode) => exclusiveInteractionMode = mode;

        /// <summary>The pawn becomes a prisoner of <paramref name="by"/>.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CapturedBy(Faction by, Pawn byPawn = null)
        {
            released = false;
            SetGuestStatus(by, GuestStatus.Prisoner);
            exclusiveInteractionMode = PrisonerInteractionModeDefOf.NoInteraction;
        }

        public void ExposeData()
        {
            Scribe_References.Look(ref hostFactionInt, "hostFaction");
            Scribe_Values.Look(ref guestStatusInt, "guestStatus");
            Scribe_Defs.Look(ref exclusiveInteractionMode, "interactionMode");
            Scribe_Values.Look(ref released, "released");
        }
    }

    public class Pawn_GuiltTracker : IExposable
    {
        private Pawn pawn;
        private int guiltyUntilTick = -1;
        public Pawn_GuiltTracker(Pawn pawn) { this.pawn = pawn; }

        public int TicksUntilInnocent => Math.Max(0, guiltyUntilTick - (Find.TickManager?.TicksGame ?? 0));

        public void Notify_Guilty(int durationTicks = 60000) =>
            guiltyUntilTick = (Find.TickManager?.TicksGame ?? 0) + durationTicks;

        public void ExposeData() => Scribe_Values.Look(ref guiltyUntilTick, "guiltyUntilTick", -1);
    }

    public class Pawn_Ownership : IExposable
    {
        private Pawn pawn;
        private Building_Bed ownedBed;
        public Pawn_Ownership(Pawn pawn) { this.pawn = pawn; }

        public Building_Bed OwnedBed => ownedBed;

        /// <summary>Claims a slot of a non-medical bed with one free; the old bed is let go.</summary>
        public bool ClaimBedIfNonMedical(Building_Bed bed)
        {
            if (bed == null || bed.Medical) return false;
            if (bed.owners.Contains(pawn)) { ownedBed = bed; return true; }
            if (!bed.AnyUnownedSleepingSlot) return false;
            UnclaimBed();
            bed.owners.Add(pawn);
            ownedBed = bed;
            return true;
        }

        public void UnclaimBed()
        {
            ownedBed?.owners.Remove(pawn);
            ownedBed = null;
        }

        public void ExposeData()
        {
            Scribe_References.Look(ref ownedBed, "ownedBed");
            if (Scribe.mode == LoadSaveMode.PostLoadInit && ownedBed != null && !ownedBed.owners.Contains(pawn)) ownedBed.owners.Add(pawn);
        }
    }

    public class Pawn_WorkSettings : IExposable
    {
        private Pawn pawn;
        public bool everWork = true;
        private Dictionary<WorkTypeDef, int> priorities = new Dictionary<WorkTypeDef, int>();
        public Pawn_WorkSettings(Pawn pawn) { this.pawn = pawn; }

        public bool EverWork => everWork;
        public void SetPriority(WorkTypeDef w, int priority) => priorities[w] = priority;
        public int GetPriority(WorkTypeDef w) => priorities.TryGetValue(w, out var p) ? p : 0;
        public bool WorkIsActive(WorkTypeDef w) => GetPriority(w) > 0;

        public void ExposeData()
        {
            Scribe_Values.Look(ref everWork, "everWork", true);
            Scribe_Collections.Look(ref priorities, "priorities", LookMode.Def, LookMode.Value);
        }
    }

    public class Pawn_SkillTracker
    {
        private Pawn pawn;
        public Dictionary<SkillDef, float> xp = new Dictionary<SkillDef, float>();
        public Pawn_SkillTracker(Pawn pawn) { this.pawn = pawn; }
        /// <summary>
        /// direct and ignoreLearnRate are ignored and the amount is added as it is. The game scales
        /// it by the pawn's learning rate unless ignoreLearnRate is set, and caps daily gain unless
        /// direct is set.
        /// </summary>
        public void Learn(SkillDef sDef, float amount, bool direct = false, bool ignoreLearnRate = false) =>
            xp[sDef] = (xp.TryGetValue(sDef, out var x) ? x : 0f) + amount;
    }

    public class Thought_Memory
    {
        public ThoughtDef def;
        public Pawn pawn;
        public int age;
    }

    public class MemoryThoughtHandler
    {
        public Pawn pawn;
        private readonly List<Thought_Memory> memories = new List<Thought_Memory>();
        public MemoryThoughtHandler(Pawn pawn) { this.pawn = pawn; }
        public List<Thought_Memory> Memories => memories;
        /// <summary>
        /// Every call adds a new memory, duplicates included, whereas the game first checks whether
        /// the pawn can get the thought and applies its stack limit.
        /// </summary>
        public void TryGainMemory(ThoughtDef def) => memories.Add(new Thought_Memory { def = def, pawn = pawn });
        public void RemoveMemory(Thought_Memory m) => memories.Remove(m);
    }

    public class ThoughtHandler
    {
        public MemoryThoughtHandler memories;
        public ThoughtHandler(Pawn pawn) { memories = new MemoryThoughtHandler(pawn); }
    }

    public class Need_Mood
    {
        public ThoughtHandler thoughts;
        public Need_Mood(Pawn pawn) { thoughts = new ThoughtHandler(pawn); }
    }

    public class Pawn_NeedsTracker
    {
        public Need_Mood mood;
        public Pawn_NeedsTracker(Pawn pawn) { mood = new Need_Mood(pawn); }
    }

    public class Pawn_RecordsTracker
    {
        public Pawn pawn;
        private readonly Dictionary<RecordDef, float> records = new Dictionary<RecordDef, float>();
        public Pawn_RecordsTracker(Pawn pawn) { this.pawn = pawn; }

        public float GetValue(RecordDef def) => records.TryGetValue(def, out var v) ? v : 0f;

        /// <summary>
        /// No record type is checked here. In the game, Increment on a record that is not of type
        /// Int logs an error and changes nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Increment(RecordDef def) => records[def] = GetValue(def) + 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddTo(RecordDef def, float value) => records[def] = GetValue(def) + value;
    }

    public class Pawn_InteractionsTracker
    {
        private Pawn pawn;
        public Pawn_InteractionsTracker(Pawn pawn) { this.pawn = pawn; }

        private static bool CanTalk(Pawn p) => p != null && p.Spawned && !p.Dead && !p.Downed && p.Awake();

        /// <summary>True when both can talk, side by side on one map.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryInteractWith(Pawn recipient, InteractionDef intDef)
        {
            // Only the checks happen here: a true result runs no interaction worker, writes no log
            // entry and sets no cooldown, all of which the game's tracker does.
            if (recipient == pawn || !CanTalk(pawn) || !CanTalk(recipient) || pawn.Map != recipient.Map) return false;
            return true;
        }

        /// <summary>Both pawns enter a social fight with each other.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartSocialFight(Pawn otherPawn, string messageKey = null)
        {
            // messageKey is ignored and no message is sent, where the game announces the fight.
            pawn.mindState.mentalStateHandler.TryStartMentalState(MentalStateDefOf.SocialFighting, otherPawn: otherPawn);
            otherPawn.mindState.mentalStateHandler.TryStartMentalState(MentalStateDefOf.SocialFighting, otherPawn: pawn);
        }
    }

    public class Pawn_GeneTracker
    {
        private Pawn pawn;
        public Dictionary<DamageDef, float> damageFactors = new Dictionary<DamageDef, float>();
        public Pawn_GeneTracker(Pawn pawn) { this.pawn = pawn; }
        public float FactorForDamage(DamageInfo dinfo) => damageFactors.TryGetValue(dinfo.Def, out var f) ? f : 1f;
    }

    public class Pawn_MechanitorTracker
    {
        private Pawn pawn;
        public bool hasMechlink;
        public List<Pawn> controlledPawns = new List<Pawn>();
        public Pawn_MechanitorTracker(Pawn pawn) { this.pawn = pawn; }
        public List<Pawn> ControlledPawns => controlledPawns;
    }

    public static class MechanitorUtility
    {
        public static bool IsMechanitor(this Pawn p) => p?.mechanitor != null && p.mechanitor.hasMechlink;
    }

    public class Precept_Role
    {
        public string label;
    }

    public class Ideo
    {
        public string name;
        public Dictionary<Pawn, Precept_Role> roles = new Dictionary<Pawn, Precept_Role>();
        public Precept_Role GetRole(Pawn p) => p != null && roles.TryGetValue(p, out var r) ? r : null;
    }

    // ---- buildings ----

    public class Building_Bed : Building
    {
        public bool forPrisoners;
        public bool medical;
        public List<Pawn> owners = new List<Pawn>();

        public bool ForPrisoners => forPrisoners;
        public bool Medical => medical;
        /// <summary>
        /// Taken here from the def's sleepingSlots field or 1. In the game the count follows from
        /// the bed's size.
        /// </summary>
        public int SleepingSlotsCount => def?.sleepingSlots ?? 1;
        public bool AnyUnownedSleepingSlot => owners.Count < SleepingSlotsCount;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref forPrisoners, "forPrisoners");
            Scribe_Values.Look(ref medical, "medical");
        }
    }

    public class Building_Grave : Building, IThingHolder
    {
        private readonly ThingOwner innerContainer;
        public Building_Grave() { innerContainer = new ThingOwner(this); }
        public Corpse Corpse => innerContainer.Count > 0 ? innerContainer[0] as Corpse : null;
        IThingHolder IThingHolder.ParentHolder => null;

        public override void ExposeData()
        {
            base.ExposeData();
            var corpse = Corpse;
            Scribe_Deep.Look(ref corpse, "corpse");
            if (Scribe.mode == LoadSaveMode.LoadingVars && corpse != null) innerContainer.TryAdd(corpse);
        }
        public ThingOwner GetDirectlyHeldThings() => innerContainer;
    }

    public class Building_Throne : Building { }

    // ---- comps ----

    public struct AcceptanceReport
    {
        public bool Accepted;
        public string Reason;
        public static implicit operator AcceptanceReport(bool b) => new AcceptanceReport { Accepted = b };
        public static implicit operator AcceptanceReport(string reason) => new AcceptanceReport { Accepted = false, Reason = reason };
    }

    public class CompProperties_Drug : CompProperties { public ChemicalDef chemical; }
    public class CompProperties_Ingredients : CompProperties { public CompProperties_Ingredients() { compClass = typeof(CompIngredients); } }
    public class CompProperties_Usable : CompProperties { public CompProperties_Usable() { compClass = typeof(CompUsable); } }

    public class CompIngredients : ThingComp
    {
        public List<ThingDef> ingredients = new List<ThingDef>();
    }

    public class CompGatherSpot : ThingComp { }
    public class CompArt : ThingComp { }
    public class CompQuality : ThingComp { }

    public class CompUsable : ThingComp
    {
        /// <summary>Usable by a pawn who can move and reach the item (unless reach is ignored).</summary>
        public virtual AcceptanceReport CanBeUsedBy(Pawn p, bool forced = false, bool ignoreReserveAndReachable = false)
        {
            if (p == null || p.Dead || p.Downed) return false;
            if (parent.Destroyed) return "destroyed";
            if (!ignoreReserveAndReachable && !p.CanReach(parent, PathEndMode.Touch, Danger.Deadly)) return "no path";
            return true;
        }

        /// <summary>The item is used: the use is noted and one of the stack goes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void UsedBy(Pawn p)
        {
            // The use itself takes one off the stack here and destroys the item at zero. In the
            // game, consuming the item is left to its use-effect comps.
            parent.stackCount--;
            if (parent.stackCount <= 0) parent.Destroy();
        }
    }

    // ---- events ----

    public static class HistoryEventArgsNames
    {
        public const string Doer = "DOER";
        public const string Victim = "VICTIM";
    }

    public static class NamedArgumentUtility
    {
        public static NamedArgument Named(this object arg, string label) => new NamedArgument(arg, label);
    }

    public struct SignalArgs
    {
        private readonly NamedArgument[] args;
        public SignalArgs(params NamedArgument[] args) { this.args = args ?? new NamedArgument[0]; }

        public bool TryGetArg<T>(string name, out T arg)
        {
            if (args != null)
                foreach (var a in args)
                    if (a.label == name && a.arg is T t) { arg = t; return true; }
            arg = default;
            return false;
        }
    }

    public struct HistoryEvent
    {
        public HistoryEventDef def;
        public SignalArgs args;
        public HistoryEvent(HistoryEventDef def, params NamedArgument[] args) { this.def = def; this.args = new SignalArgs(args); }
    }

    public class HistoryEventsManager
    {
        public readonly List<HistoryEvent> recorded = new List<HistoryEvent>();

        /// <summary>
        /// The event is only appended here, where the game's manager also passes it on to
        /// ideologies for their reactions.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecordEvent(HistoryEvent historyEvent, bool canApplySelfTookThoughts = true) => recorded.Add(historyEvent);
    }

    // ---- bills ----

    public class BillStack
    {
        public Thing billGiver;
    }

    public class Bill
    {
        public RecipeDef recipe;
        public BillStack billStack;
    }

    public class Bill_Medical : Bill { }

    public class Bill_Production : Bill { }

    // ---- verbs ----

    public class Verb
    {
        public Thing caster;
        protected LocalTargetInfo currentTarget;
        public Pawn CasterPawn => caster as Pawn;
        public LocalTargetInfo CurrentTarget => currentTarget;

        public bool TryStartCastOn(LocalTargetInfo target)
        {
            // The shot is tried at once, with no warmup, stance or burst, unlike the game's verb.
            currentTarget = target;
            return TryCastShot();
        }

        protected virtual bool TryCastShot() => false;
    }

    public class Verb_Ignite : Verb
    {
        /// <summary>Sets the target alight; true when it could.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override bool TryCastShot()
        {
            var t = currentTarget.Thing;
            if (t == null || !t.Spawned || caster == null || !caster.Spawned) return false;
            return FireUtility.TryAttachFire(t);
        }
    }

    public class Fire : Thing
    {
        public Thing parent;
    }

    public static class FireUtility
    {
        public static bool IsBurning(this Thing t) => t.Spawned && t.Map.spawnedThings.OfType<Fire>().Any(f => f.parent == t);

        public static bool TryAttachFire(Thing t)
        {
            // There is no flammability check here, so anything not already burning gets a fire,
            // whereas the game attaches fire only to things that can burn.
            if (t.IsBurning()) return false;
            var def = DefDatabase<ThingDef>.GetNamedSilentFail("Fire");
            GenSpawn.Spawn(new Fire { def = def, parent = t }, t.Position, t.Map);
            return true;
        }
    }

    // ---- utilities ----

    public static class StatExtension
    {
        public static float GetStatValue(this Thing thing, StatDef stat, bool applyPostProcess = true, int cacheStaleAfterTicks = -1)
        {
            // Only a pawn's fixed value from statValues or the stat's default is returned. No stat
            // parts, gear or cache are involved, unlike the game.
            if (thing is Pawn p && p.statValues.TryGetValue(stat, out var v)) return v;
            return stat.defaultBaseValue;
        }
    }

    public static class FoodUtility
    {
        public static FoodKind GetFoodKind(ThingDef def)
        {
            if (def?.ingestible == null) return FoodKind.Any;
            if (def.IsMeat || (def.ingestible.foodType & FoodTypeFlags.Meat) != 0 || def.IsCorpse) return FoodKind.Meat;
            if (def.GetCompProperties<CompProperties_Ingredients>() != null) return FoodKind.Any;
            return FoodKind.NonMeat;
        }

        /// <summary>A thing with ingredients is meat when one of them is.</summary>
        public static FoodKind GetFoodKind(Thing t)
        {
            var ing = t.TryGetComp<CompIngredients>();
            if (ing != null)
                return ing.ingredients.Any(d => GetFoodKind(d) == FoodKind.Meat) ? FoodKind.Meat : FoodKind.NonMeat;
            return GetFoodKind(t.def);
        }

        public static MeatSourceCategory GetMeatSourceCategory(ThingDef def)
        {
            if (def?.ingestible == null || !def.IsMeat) return MeatSourceCategory.NotMeat;
            var race = def.ingestible.sourceDef?.race;
            if (race == null) return MeatSourceCategory.Undefined;
            if (race.Humanlike) return MeatSourceCategory.Humanlike;
            if (race.FleshType == FleshTypeDefOf.Insectoid) return MeatSourceCategory.Insect;
            return MeatSourceCategory.Undefined;
        }

        public static bool IsHumanlikeCorpseOrHumanlikeMeatOrIngredient(Thing t)
        {
            if (t is Corpse c) return c.InnerPawn?.RaceProps?.Humanlike == true;
            if (GetMeatSourceCategory(t.def) == MeatSourceCategory.Humanlike) return true;
            var ing = t.TryGetComp<CompIngredients>();
            return ing != null && ing.ingredients.Any(d => GetMeatSourceCategory(d) == MeatSourceCategory.Humanlike);
        }

        public static bool IsInsectCorpseOrInsectMeatIngredient(Thing t)
        {
            if (t is Corpse c) return c.InnerPawn?.RaceProps?.FleshType == FleshTypeDefOf.Insectoid;
            if (GetMeatSourceCategory(t.def) == MeatSourceCategory.Insect) return true;
            var ing = t.TryGetComp<CompIngredients>();
            return ing != null && ing.ingredients.Any(d => GetMeatSourceCategory(d) == MeatSourceCategory.Insect);
        }
    }

    public static class RestUtility
    {
        public static bool Awake(this Pawn p) => !p.asleep;

        /// <summary>The nearest bed of the kind the guest status asks for, with a slot and free to reserve.</summary>
        public static Building_Bed FindBedFor(Pawn sleeper, Pawn traveler, bool checkSocialProperness,
            bool ignoreOtherReservations = false, GuestStatus? guestStatus = null)
        {
            var map = traveler?.Map ?? sleeper?.Map;
            if (map == null) return null;
            bool prisoner = guestStatus == GuestStatus.Prisoner;
            return map.spawnedThings.OfType<Building_Bed>()
                .Where(b => b.ForPrisoners == prisoner && !b.Medical)
                .Where(b => b.AnyUnownedSleepingSlot || b.owners.Contains(sleeper))
                .Where(b => ignoreOtherReservations || traveler.CanReserve(b, b.SleepingSlotsCount))
                .OrderBy(b => (b.Position - traveler.Position).LengthHorizontalSquared)
                .FirstOrDefault();
        }
    }

    public static class GenHostility
    {
        public static bool HostileTo(this Thing a, Thing b)
        {
            if (a is Pawn pa && pa.MentalState != null && (pa.MentalState.ForceHostileTo(b) || pa.MentalState.ForceHostileTo(b.Faction))) return true;
            if (b is Pawn pb && pb.MentalState != null && (pb.MentalState.ForceHostileTo(a) || pb.MentalState.ForceHostileTo(a.Faction))) return true;
            return a.Faction != null && a.Faction.HostileTo(b.Faction);
        }

        /// <summary>Any pawn on the map, up and about, that is hostile to the player.</summary>
        public static bool AnyHostileActiveThreatToPlayer(Map map, bool countDormantPawnsAsHostile = false, bool canBeFogged = false) =>
            map.mapPawns.AllPawnsSpawned.Any(p => !p.Downed && !p.Dead &&
                ((p.Faction != null && p.Faction.HostileTo(Faction.OfPlayer)) ||
                 (p.MentalState != null && p.MentalState.ForceHostileTo(Faction.OfPlayer))));
    }

    public static class PawnUtility
    {
        public static bool IsCarryingPawn(this Pawn p, Pawn carryee = null) =>
            p?.carryTracker?.CarriedThing is Pawn c && (carryee == null || c == carryee);

        /// <summary>A hostile pawn up and about within the regions' reach (five cells a region here).</summary>
        public static bool EnemiesAreNearby(Pawn pawn, int regionsToScan = 9, bool passDoors = false, float maxDistance = -1f, int maxCount = 1)
        {
            if (pawn?.Map == null) return false;
            // passDoors is ignored and distance is measured straight, through walls. The game
            // walks regions instead.
            float reach = maxDistance > 0f ? maxDistance : regionsToScan * 5f;
            int found = pawn.Map.mapPawns.AllPawnsSpawned.Count(p => p != pawn && !p.Downed && !p.Dead && p.HostileTo(pawn) &&
                (p.Position - pawn.Position).LengthHorizontal <= reach);
            return found >= maxCount;
        }
    }

    public static class QuestUtility
    {
        public static bool IsQuestLodger(this Pawn p) => p != null && p.questLodger;
    }

    public static class GuestUtility
    {
        public static readonly List<Pawn> escaped = new List<Pawn>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Notify_PrisonerEscaped(Pawn prisoner) => escaped.Add(prisoner);
    }

    public static class GenGuest
    {
        /// <summary>Lets the prisoner go: no longer anyone's prisoner.</summary>
        public static void PrisonerRelease(Pawn p)
        {
            p.guest.SetGuestStatus(null);
            p.guest.released = true;
            p.ownership.UnclaimBed();
        }
    }

    public static class RecordsUtility
    {
        /// <summary>Counts the bill's products on the doer's records.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Notify_BillDone(Pawn billDoer, List<Thing> products)
        {
            if (billDoer.CurJob?.RecipeDef?.IsSurgery == true) billDoer.records.Increment(RecordDefOf.OperationsPerformed);
            foreach (var t in products)
            {
                var d = t.def;
                if (d.IsNutritionGivingIngestible && d.ingestible.preferability >= FoodPreferability.MealSimple)
                    billDoer.records.Increment(RecordDefOf.MealsCooked);
                else if (d.IsApparel || d.IsWeapon || d.HasComp(typeof(CompArt)) || d.HasComp(typeof(CompQuality)))
                    billDoer.records.Increment(RecordDefOf.ThingsCrafted);
            }
        }
    }

    public static class Gizmo_RoomStats
    {
        public static Room GetRoomToShowStatsFor(Building building) => building?.Map?.RoomAt(building.Position);
    }

    public static class ThingOwnerUtility
    {
        public static bool AnyParentIs<T>(Thing t) where T : class, IThingHolder
        {
            for (var h = t?.ParentHolder; h != null; h = h.ParentHolder)
                if (h is T) return true;
            return false;
        }
    }
}

namespace RimWorld.Planet
{
    public struct GlobalTargetInfo
    {
        private readonly Thing thing;
        public GlobalTargetInfo(Thing thing) { this.thing = thing; }
        public Thing Thing => thing;
        public bool IsValid => thing != null;
        public static implicit operator GlobalTargetInfo(Thing t) => new GlobalTargetInfo(t);
    }

    public class WorldGrid
    {
        public Dictionary<int, Vector2> longLat = new Dictionary<int, Vector2>();
        /// <summary>
        /// Tiles missing from the dictionary give (0, 0), where the game computes the position from
        /// the planet grid.
        /// </summary>
        public Vector2 LongLatOf(int tile) => longLat.TryGetValue(tile, out var v) ? v : Vector2.zero;
    }

    /// <summary>Pawns kept by the world while off every map.</summary>
    public class WorldPawns : IExposable
    {
        public List<Pawn> pawns = new List<Pawn>();
        public bool Contains(Pawn p) => pawns.Contains(p);
        public void ExposeData()
        {
            Scribe_Collections.Look(ref pawns, "pawns", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars) pawns ??= new List<Pawn>();
        }
    }

    public static class WorldPawnsUtility
    {
        public static bool IsWorldPawn(Pawn p) => Find.WorldPawns.Contains(p);
    }

    public class Caravan : IThingHolder
    {
        public readonly ThingOwner pawns;
        public Caravan() { pawns = new ThingOwner(this); }
        public IThingHolder ParentHolder => null;
        public ThingOwner GetDirectlyHeldThings() => pawns;
    }

    public static class CaravanUtility
    {
        public static bool IsCaravanMember(this Pawn p) => p?.ParentHolder is Caravan;
    }

    public class ActiveTransporterInfo : IThingHolder
    {
        public readonly ThingOwner innerContainer;
        public ActiveTransporterInfo() { innerContainer = new ThingOwner(this); }
        public IThingHolder ParentHolder => null;
        public ThingOwner GetDirectlyHeldThings() => innerContainer;
    }

    public class TravellingTransporters : IThingHolder
    {
        public readonly ThingOwner innerContainer;
        public TravellingTransporters() { innerContainer = new ThingOwner(this); }
        public IThingHolder ParentHolder => null;
        public ThingOwner GetDirectlyHeldThings() => innerContainer;
    }
}
