// A stand-in for the game's API: cells, things, buildings, corpses and the holders they sit in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using RimWorld.Planet;

namespace Verse
{
    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;
        public int LengthHorizontalSquared => x * x + z * z;
        public float LengthHorizontal => (float)Math.Sqrt(LengthHorizontalSquared);
        public bool AdjacentTo8WayOrInside(IntVec3 o) => Math.Abs(x - o.x) <= 1 && Math.Abs(z - o.z) <= 1;
        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
        public bool Equals(IntVec3 o) => this == o;
        public override bool Equals(object o) => o is IntVec3 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public static class GridsUtility
    {
        public static List<Thing> GetThingList(this IntVec3 c, Map map) => map.ThingsAt(c);
    }

    /// <summary>Something that holds things: a map cell is not one, a grave or a carrying pawn is.</summary>
    public interface IThingHolder
    {
        IThingHolder ParentHolder { get; }
        ThingOwner GetDirectlyHeldThings();
    }

    public class ThingOwner : IEnumerable<Thing>
    {
        private readonly List<Thing> things = new List<Thing>();
        public IThingHolder Owner { get; }
        public ThingOwner(IThingHolder owner) { Owner = owner; }
        public int Count => things.Count;
        public Thing this[int i] => things[i];
        public bool Any => things.Count > 0;

        public bool TryAdd(Thing t)
        {
            if (t == null || t.holdingOwner != null || t.Spawned) return false;
            things.Add(t);
            t.holdingOwner = this;
            return true;
        }

        public bool Remove(Thing t)
        {
            if (!things.Remove(t)) return false;
            t.holdingOwner = null;
            return true;
        }

        public IEnumerator<Thing> GetEnumerator() => things.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => things.GetEnumerator();
    }

    public interface ILoadReferenceable
    {
        string GetUniqueLoadID();
    }

    public class Thing : IExposable, ILoadReferenceable
    {
        private static int nextId = 1;

        public ThingDef def;
        public int thingIDNumber = -1;
        public int stackCount = 1;
        public int HitPoints = 100;
        public ThingOwner holdingOwner;
        private IntVec3 position = IntVec3.Invalid;
        private Map map;
        private bool spawned;
        private bool destroyed;
        private bool discarded;
        private Faction factionInt;

        /// <summary>
        /// Every new Thing takes the next number at construction, and ExposeData moves the counter
        /// past loaded ids. In the game the constructor leaves thingIDNumber at -1, and the number
        /// is given when the thing is made through ThingMaker.
        /// </summary>
        public Thing()
        {
            thingIDNumber = nextId++;
        }

        public string ThingID => (def?.defName ?? "Thing") + thingIDNumber;
        public IntVec3 Position { get => position; set => position = value; }
        public Map Map => spawned ? map : null;
        public bool Spawned => spawned;
        public bool Destroyed => destroyed;
        public bool Discarded => discarded;
        public Faction Faction => factionInt;
        public IThingHolder ParentHolder => holdingOwner?.Owner;

        /// <summary>The map this thing is on, or the map of whatever holds it.</summary>
        public Map MapHeld
        {
            get
            {
                if (Spawned) return Map;
                for (var h = ParentHolder; h != null; h = h.ParentHolder)
                    if (h is Thing t && t.Spawned) return t.Map;
                return null;
            }
        }

        public bool SpawnedOrAnyParentSpawned => MapHeld != null;

        public virtual string Label => def?.label ?? ThingID;
        public virtual string LabelShort => Label;
        public TaggedString LabelCap => new TaggedString(Label.CapitalizeFirst());

        public void SetFaction(Faction f) => factionInt = f;

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            this.map = map;
            spawned = true;
            map.Register(this);
        }

        public virtual void DeSpawn()
        {
            if (!spawned) return;
            map.Deregister(this);
            spawned = false;
        }

        public virtual void Destroy()
        {
            if (destroyed) return;
            if (spawned) DeSpawn();
            holdingOwner?.Remove(this);
            destroyed = true;
        }

        /// <summary>Destroyed and forgotten: nothing refers to it any more.</summary>
        public void Discard()
        {
            if (!destroyed) Destroy();
            discarded = true;
        }

        /// <summary>Eaten: one of the stack is used up.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float Ingested(Pawn ingester, float nutritionWanted)
        {
            // nutritionWanted is ignored, and exactly one unit of the stack is used per call. The
            // game works out from the nutrition wanted how many of the stack to take.
            float nutrition = def?.ingestible?.CachedNutrition ?? 0f;
            if (def?.ingestible?.ateEvent != null)
                Find.HistoryEventsManager.RecordEvent(new HistoryEvent(def.ingestible.ateEvent, ingester.Named(HistoryEventArgsNames.Doer)));
            if (nutrition > 0f) ingester.records?.AddTo(RecordDefOf.NutritionEaten, nutrition);
            stackCount--;
            if (stackCount <= 0) Destroy();
            return nutrition;
        }

        public virtual IEnumerable<Gizmo> GetGizmos()
        {
            yield break;
        }

        /// <summary>
        /// The amount is rounded up and taken straight off HitPoints, so 2.1 damage on 100 leaves
        /// 97, and the result stays empty. No damage worker, armor or hediffs run here, unlike the
        /// game, where the damage def's worker applies the damage.
        /// </summary>
        public virtual DamageWorker.DamageResult TakeDamage(DamageInfo dinfo)
        {
            var result = new DamageWorker.DamageResult();
            HitPoints -= (int)Math.Ceiling(dinfo.Amount);
            if (HitPoints <= 0) Destroy();
            return result;
        }

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id");
            Scribe_Values.Look(ref position, "pos", IntVec3.Invalid);
            Scribe_Values.Look(ref stackCount, "stackCount", 1);
            Scribe_Values.Look(ref HitPoints, "hitPoints", 100);
            Scribe_References.Look(ref factionInt, "faction");
            Scribe_Values.Look(ref destroyed, "destroyed");
            Scribe_Values.Look(ref discarded, "discarded");
            if (Scribe.mode == LoadSaveMode.LoadingVars && thingIDNumber >= nextId) nextId = thingIDNumber + 1;
        }

        public string GetUniqueLoadID() => "Thing_" + ThingID;

        public override string ToString() => ThingID;
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;
        public virtual void Initialize(CompProperties props) { this.props = props; }
    }

    public class ThingWithComps : Thing
    {
        private List<ThingComp> comps;

        public List<ThingComp> AllComps
        {
            get
            {
                if (comps == null)
                {
                    comps = new List<ThingComp>();
                    if (def?.comps != null)
                        foreach (var p in def.comps)
                        {
                            var c = (ThingComp)Activator.CreateInstance(p.compClass ?? typeof(ThingComp));
                            c.parent = this;
                            c.Initialize(p);
                            comps.Add(c);
                        }
                }
                return comps;
            }
        }

        public T GetComp<T>() where T : ThingComp
        {
            foreach (var c in AllComps)
                if (c is T t) return t;
            return null;
        }
    }

    public static class ThingCompUtility
    {
        public static T TryGetComp<T>(this Thing thing) where T : ThingComp => (thing as ThingWithComps)?.GetComp<T>();
    }

    public class Building : ThingWithComps
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
        }

        /// <summary>The building's own gizmos: none but what its comps would add.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerable<Gizmo> GetGizmos()
        {
            // No comp gizmos come through, because ThingWithComps has no GetGizmos override in
            // this stub. In the game, ThingWithComps adds each comp's extra gizmos.
            foreach (var g in base.GetGizmos())
                yield return g;
        }
    }

    public class Corpse : ThingWithComps, IThingHolder
    {
        private readonly ThingOwner innerContainer;
        public Corpse() { innerContainer = new ThingOwner(this); }

        public Pawn InnerPawn
        {
            get => innerContainer.Count > 0 ? innerContainer[0] as Pawn : null;
            set { if (value != null) innerContainer.TryAdd(value); }
        }

        public override string Label => "corpse of " + (InnerPawn?.LabelShort ?? "?");

        IThingHolder IThingHolder.ParentHolder => ParentHolder;
        public ThingOwner GetDirectlyHeldThings() => innerContainer;

        public override void ExposeData()
        {
            base.ExposeData();
            var inner = InnerPawn;
            Scribe_Deep.Look(ref inner, "innerPawn");
            if (Scribe.mode == LoadSaveMode.LoadingVars) InnerPawn = inner;
        }

        /// <summary>A destroyed corpse lets its pawn go: he is then gone, unless the world keeps him.</summary>
        public override void Destroy()
        {
            base.Destroy();
            if (InnerPawn is Pawn p) innerContainer.Remove(p);
        }
    }

    // ---- damage ----

    public struct DamageInfo
    {
        public enum SourceCategory { ThingOrUnknown, Collapse }

        private DamageDef def;
        private float amount;
        private BodyPartRecord hitPart;
        private Thing instigator;
        private bool allowDamagePropagation;
        private bool ignoreArmor;

        /// <summary>
        /// Only the def, amount, hit part and instigator are stored. Armor penetration, angle,
        /// weapon, category and every other argument are ignored, whereas the game keeps them on
        /// the struct for the damage code to read.
        /// </summary>
        public DamageInfo(DamageDef def, float amount, float armorPenetration = 0f, float angle = -1f,
            Thing instigator = null, BodyPartRecord hitPart = null, ThingDef weapon = null,
            SourceCategory category = SourceCategory.ThingOrUnknown, Thing intendedTarget = null,
            bool instigatorGuilty = true, bool spawnFilth = true, QualityCategory weaponQuality = QualityCategory.Normal,
            bool checkForJobOverride = true, bool preventCascade = false)
        {
            this.def = def;
            this.amount = amount;
            this.hitPart = hitPart;
            this.instigator = instigator;
            allowDamagePropagation = true;
            ignoreArmor = false;
        }

        public DamageDef Def => def;
        public float Amount => amount;
        public BodyPartRecord HitPart => hitPart;
        public void SetAmount(float a) => amount = a;
        public void SetAllowDamagePropagation(bool v) => allowDamagePropagation = v;
        public void SetIgnoreArmor(bool v) => ignoreArmor = v;
    }

    public class DamageWorker
    {
        public class DamageResult
        {
            public List<Hediff> hediffs = new List<Hediff>();
        }
    }

    // ---- targets ----

    public struct LocalTargetInfo
    {
        private readonly Thing thing;
        private readonly IntVec3 cell;
        public LocalTargetInfo(Thing thing) { this.thing = thing; cell = IntVec3.Invalid; }
        public LocalTargetInfo(IntVec3 cell) { thing = null; this.cell = cell; }
        public static LocalTargetInfo Invalid => new LocalTargetInfo(IntVec3.Invalid);
        public Thing Thing => thing;
        public Pawn Pawn => thing as Pawn;
        public bool HasThing => thing != null;
        public bool IsValid => thing != null || cell.IsValid;
        public IntVec3 Cell => thing != null ? thing.Position : cell;
        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo(t);
        public static implicit operator LocalTargetInfo(IntVec3 c) => new LocalTargetInfo(c);
        public override string ToString() => thing?.ToString() ?? cell.ToString();
    }

    public struct TargetInfo
    {
        private readonly Thing thing;
        private readonly IntVec3 cell;
        private readonly Map map;
        public TargetInfo(Thing thing) { this.thing = thing; cell = IntVec3.Invalid; map = null; }
        public TargetInfo(IntVec3 cell, Map map) { thing = null; this.cell = cell; this.map = map; }
        public Thing Thing => thing;
        public IntVec3 Cell => thing?.Position ?? cell;
        public Map Map => thing?.Map ?? map;
        public static implicit operator TargetInfo(Thing t) => new TargetInfo(t);
    }

    public class LookTargets
    {
        public List<GlobalTargetInfo> targets = new List<GlobalTargetInfo>();
        public LookTargets() { }
        public LookTargets(Thing t) { if (t != null) targets.Add(t); }
        public static LookTargets Invalid => new LookTargets();
        public bool IsValid => targets.Count > 0;
    }

    public class TargetingParameters
    {
        public bool canTargetPawns = true;
        public bool canTargetBuildings = true;
        public bool canTargetItems;
        public bool canTargetLocations;
        public bool mapObjectTargetsMustBeAutoAttackable = true;
        public Predicate<TargetInfo> validator;

        public bool CanTarget(TargetInfo t)
        {
            if (t.Thing is Pawn && !canTargetPawns) return false;
            if (t.Thing is Building && !canTargetBuildings) return false;
            if (t.Thing != null && !(t.Thing is Pawn) && !(t.Thing is Building) && !canTargetItems) return false;
            if (t.Thing == null && !canTargetLocations) return false;
            return validator == null || validator(t);
        }
    }
}
