// A stand-in for the game's API: pawns, their health and the Verse-side trackers the mod reads.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse.AI;
using Verse.AI.Group;

namespace Verse
{
    [Flags]
    public enum DevelopmentalStage { None = 0, Newborn = 1, Baby = 2, Child = 4, Adult = 8 }

    public static class DevelopmentalStageExtensions
    {
        public static bool Adult(this DevelopmentalStage s) => (s & DevelopmentalStage.Adult) != 0;
        public static bool Child(this DevelopmentalStage s) => (s & DevelopmentalStage.Child) != 0;
        public static bool Baby(this DevelopmentalStage s) => (s & (DevelopmentalStage.Baby | DevelopmentalStage.Newborn)) != 0;
    }

    public class Pawn : ThingWithComps, IThingHolder
    {
        public string nameShort;
        public Pawn_HealthTracker health;
        public Pawn_GuestTracker guest;
        public Pawn_GuiltTracker guilt;
        public Pawn_Ownership ownership;
        public Pawn_WorkSettings workSettings;
        public Pawn_SkillTracker skills;
        public Pawn_NeedsTracker needs;
        public Pawn_RecordsTracker records;
        public Pawn_InteractionsTracker interactions;
        public Pawn_JobTracker jobs;
        public Pawn_MindState mindState;
        public Pawn_CarryTracker carryTracker;
        public Pawn_RotationTracker rotationTracker;
        public Pawn_DrawTracker drawer;
        public Pawn_GeneTracker genes;
        public Pawn_MechanitorTracker mechanitor;
        public Lord lord;
        public DevelopmentalStage developmentalStage = DevelopmentalStage.Adult;
        public bool drafted;
        public bool asleep;
        public bool questLodger;
        public bool subhuman;
        public WorkTags disabledWorkTags;
        public List<WorkTypeDef> disabledWorkTypes = new List<WorkTypeDef>();
        public Dictionary<StatDef, float> statValues = new Dictionary<StatDef, float>();
        private bool dead;

        public Pawn()
        {
            health = new Pawn_HealthTracker(this);
            guest = new Pawn_GuestTracker(this);
            guilt = new Pawn_GuiltTracker(this);
            ownership = new Pawn_Ownership(this);
            workSettings = new Pawn_WorkSettings(this);
            skills = new Pawn_SkillTracker(this);
            needs = new Pawn_NeedsTracker(this);
            records = new Pawn_RecordsTracker(this);
            interactions = new Pawn_InteractionsTracker(this);
            jobs = new Pawn_JobTracker(this);
            mindState = new Pawn_MindState(this);
            carryTracker = new Pawn_CarryTracker(this);
            rotationTracker = new Pawn_RotationTracker(this);
            drawer = new Pawn_DrawTracker(this);
            genes = new Pawn_GeneTracker(this);
            mechanitor = new Pawn_MechanitorTracker(this);
        }

        IThingHolder IThingHolder.ParentHolder => ParentHolder;
        public ThingOwner GetDirectlyHeldThings() => carryTracker.innerContainer;

        public override string Label => nameShort ?? base.Label;
        public override string LabelShort => nameShort ?? base.LabelShort;
        public RaceProperties RaceProps => def?.race;
        public DevelopmentalStage DevelopmentalStage => developmentalStage;
        public Pawn_DrawTracker Drawer => drawer;
        public Ideo Ideo { get; set; }

        public bool Dead => dead;
        public bool Downed => !dead && health.Downed;
        public bool Drafted => drafted;
        public Corpse Corpse => ParentHolder as Corpse;

        public MentalState MentalState => mindState.mentalStateHandler.CurState;
        public MentalStateDef MentalStateDef => MentalState?.def;
        public bool InMentalState => MentalState != null;

        public Job CurJob => jobs?.curJob;
        public JobDef CurJobDef => CurJob?.def;

        public bool IsSlave => guest != null && guest.IsSlave;
        public bool IsPrisoner => guest != null && guest.IsPrisoner;
        public bool IsPrisonerOfColony => IsPrisoner && guest.HostFaction != null && guest.HostFaction.IsPlayer;
        public bool IsColonist => Faction != null && Faction.IsPlayer && RaceProps != null && RaceProps.Humanlike;
        public bool IsFreeColonist => IsColonist && !IsPrisoner;
        public bool IsFreeNonSlaveColonist => IsFreeColonist && !IsSlave;
        public bool IsSlaveOfColony => IsSlave && Faction != null && Faction.IsPlayer;
        public bool IsSubhuman => subhuman;

        public bool WorkTagIsDisabled(WorkTags tags) => (disabledWorkTags & tags) != 0;
        public bool WorkTypeIsDisabled(WorkTypeDef w) => disabledWorkTypes.Contains(w);

        /// <summary>One tick: the mental state, then the job driver.</summary>
        public void Tick()
        {
            if (dead) return;
            // Only the mental state and the job tick here. Needs, health and the pawn's other
            // trackers, which tick in the game, stand still in this stub.
            mindState.mentalStateHandler.MentalStateHandlerTick();
            if (!dead && Spawned) jobs.JobTrackerTick();
        }

        /// <summary>
        /// Damage here skips armor and the damage def's worker. The hit becomes one injury of the
        /// def's hediff, on the core part when no part is given. The game runs armor and the worker
        /// first and may spread or split the damage.
        /// </summary>
        public override DamageWorker.DamageResult TakeDamage(DamageInfo dinfo)
        {
            var result = new DamageWorker.DamageResult();
            if (dead) return result;
            float factor = 1f;
            if (def.damageMultipliers != null)
                foreach (var m in def.damageMultipliers)
                    if (m.damageDef == dinfo.Def) factor *= m.multiplier;
            if (ModsConfig.BiotechActive && genes != null) factor *= genes.FactorForDamage(dinfo);
            factor *= health.FactorForDamage(dinfo);
            if (dinfo.Def.ExternalViolenceFor(this)) factor *= this.GetStatValue(StatDefOf.IncomingDamageFactor);
            float amount = dinfo.Amount * factor;
            if (amount <= 0f || dinfo.Def.hediff == null) return result;
            var part = dinfo.HitPart ?? RaceProps.body.corePart;
            var injury = (Hediff_Injury)HediffMaker.MakeHediff(dinfo.Def.hediff, this, part);
            injury.Severity = amount;
            health.AddHediff(injury);
            result.hediffs.Add(injury);
            health.CheckForStateChange();
            return result;
        }

        /// <summary>Dies: the pawn leaves the map and lies in a corpse where he stood.</summary>
        public void Kill()
        {
            if (dead) return;
            var map = Map;
            var cell = Position;
            var holder = holdingOwner;
            carryTracker.DropCarriedThing();
            mindState.mentalStateHandler.ClearMentalStateDirect();
            jobs.StopAll();
            dead = true;
            if (map != null) map.reservationManager.ReleaseAllClaimedBy(this);
            ownership.UnclaimBed();
            Destroy();
            var corpseDef = DefDatabase<ThingDef>.GetNamedSilentFail("Corpse_" + def.defName);
            var corpse = (Corpse)Activator.CreateInstance(corpseDef?.thingClass ?? typeof(Corpse));
            corpse.def = corpseDef;
            corpse.InnerPawn = this;
            if (map != null) GenSpawn.Spawn(corpse, cell, map);
            else holder?.TryAdd(corpse);
        }

        /// <summary>
        /// Skills, needs, records, genes and the mechanitor tracker are not saved in this stub,
        /// though the game keeps them with the pawn.
        /// </summary>
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref nameShort, "name");
            Scribe_Values.Look(ref dead, "dead");
            Scribe_Values.Look(ref drafted, "drafted");
            Scribe_Values.Look(ref developmentalStage, "developmentalStage", DevelopmentalStage.Adult);
            Scribe_Deep.Look(ref guest, "guest", this);
            Scribe_Deep.Look(ref guilt, "guilt", this);
            Scribe_Deep.Look(ref ownership, "ownership", this);
            Scribe_Deep.Look(ref workSettings, "workSettings", this);
            Scribe_Deep.Look(ref health, "health", this);
            Scribe_Deep.Look(ref jobs, "jobs", this);
            Scribe_Deep.Look(ref mindState.mentalStateHandler, "mentalState", this);
            var carried = carryTracker.CarriedThing;
            Scribe_Deep.Look(ref carried, "carried");
            if (Scribe.mode == LoadSaveMode.LoadingVars && carried != null) carryTracker.innerContainer.TryAdd(carried);
        }
    }

    // ---- health ----

    public class Hediff : IExposable
    {
        public HediffDef def;
        public Pawn pawn;
        private BodyPartRecord part;
        private float severity;
        public bool permanent;
        public bool tended;

        public BodyPartRecord Part { get => part; set => part = value; }
        public virtual float Severity { get => severity; set => severity = value; }
        public virtual float PainOffset => Severity * (def?.painPerSeverity ?? 0f);

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref severity, "severity");
            // The part is saved by its index in the body, and found again once the pawn is known.
            if (Scribe.mode == LoadSaveMode.Saving) partIndex = part?.index ?? -1;
            Scribe_Values.Look(ref partIndex, "partIndex", -1);
            if (Scribe.mode == LoadSaveMode.PostLoadInit && partIndex >= 0)
                part = pawn?.RaceProps?.body?.AllParts[partIndex];
        }

        private int partIndex = -1;
    }

    public class Hediff_Injury : Hediff
    {
        public bool destroysBodyParts => def != null && def.destroysBodyParts;

        /// <summary>Heals the injury; at 0 it goes.</summary>
        public void Heal(float amount)
        {
            Severity -= amount;
            if (Severity <= 0f) pawn?.health.RemoveHediff(this);
            pawn?.health.CheckForStateChange();
        }
    }

    public class Hediff_MissingPart : Hediff { }
    public class Hediff_AddedPart : Hediff { }

    public static class HediffUtility
    {
        public static bool IsPermanent(this Hediff h) => h.permanent;
        public static bool IsTended(this Hediff h) => h.tended;
    }

    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn, BodyPartRecord part = null)
        {
            var h = (Hediff)Activator.CreateInstance(def.hediffClass ?? typeof(Hediff));
            h.def = def;
            h.pawn = pawn;
            h.Part = part;
            return h;
        }
    }

    public class HediffSet
    {
        public Pawn pawn;
        public List<Hediff> hediffs = new List<Hediff>();
        public HediffSet(Pawn pawn) { this.pawn = pawn; }

        public float PainTotal => hediffs.Sum(h => h.PainOffset);

        public bool PartIsMissing(BodyPartRecord part) =>
            hediffs.Any(h => h is Hediff_MissingPart && h.Part == part);

        /// <summary>
        /// The height argument is ignored in this stub, so parts of every height come back. The
        /// game filters by height as well as depth.
        /// </summary>
        public IEnumerable<BodyPartRecord> GetNotMissingParts(BodyPartHeight height = BodyPartHeight.Undefined,
            BodyPartDepth depth = BodyPartDepth.Undefined)
        {
            var body = pawn.RaceProps?.body;
            if (body == null) yield break;
            foreach (var p in body.AllParts)
            {
                if (depth != BodyPartDepth.Undefined && p.depth != depth) continue;
                bool missing = false;
                for (var q = p; q != null && !missing; q = q.parent) missing = PartIsMissing(q);
                if (!missing) yield return p;
            }
        }

        public bool PartOrAnyAncestorHasDirectlyAddedParts(BodyPartRecord part)
        {
            for (var p = part; p != null; p = p.parent)
                if (hediffs.Any(h => h is Hediff_AddedPart && h.Part == p)) return true;
            return false;
        }
    }

    public class PawnCapacitiesHandler
    {
        private readonly Pawn pawn;
        public List<PawnCapacityDef> lost = new List<PawnCapacityDef>();
        public PawnCapacitiesHandler(Pawn pawn) { this.pawn = pawn; }

        /// <summary>Capable unless the capacity is lost; a downed pawn cannot move.</summary>
        public bool CapableOf(PawnCapacityDef capacity)
        {
            // Capacities here are only on or off, switched through the lost list. The game works
            // out a level for each capacity from the body's parts and hediffs.
            if (lost.Contains(capacity)) return false;
            if (pawn.Downed && capacity != null && capacity.defName == "Moving") return false;
            return true;
        }
    }

    public class Pawn_HealthTracker : IExposable
    {
        private readonly Pawn pawn;
        public HediffSet hediffSet;
        public PawnCapacitiesHandler capacities;
        /// <summary>The pawn's own factor on incoming damage (1 unless the host sets it).</summary>
        public float damageFactor = 1f;
        private bool downed;

        public Pawn_HealthTracker(Pawn pawn)
        {
            this.pawn = pawn;
            hediffSet = new HediffSet(pawn);
            capacities = new PawnCapacitiesHandler(pawn);
        }

        public bool Downed => downed;
        public bool Dead => pawn.Dead;
        public float LethalDamageThreshold => pawn.RaceProps?.lethalDamageThreshold ?? 120f;
        public float FactorForDamage(DamageInfo dinfo) => damageFactor;

        public void AddHediff(Hediff h)
        {
            h.pawn = pawn;
            hediffSet.hediffs.Add(h);
        }

        public void RemoveHediff(Hediff h) => hediffSet.hediffs.Remove(h);

        /// <summary>Down at the race's pain threshold (a break then ends); dead at the lethal one.</summary>
        public void CheckForStateChange()
        {
            if (pawn.Dead) return;
            // Only summed injury severity kills and only total pain downs a pawn in this stub. The
            // game also downs a pawn on lost consciousness or movement, and kills on a destroyed
            // vital part or blood loss.
            float injuries = hediffSet.hediffs.OfType<Hediff_Injury>().Sum(h => h.Severity);
            if (injuries >= LethalDamageThreshold)
            {
                pawn.Kill();
                return;
            }
            bool shouldBeDowned = hediffSet.PainTotal >= (pawn.RaceProps?.painShockThreshold ?? 0.75f);
            if (shouldBeDowned && !downed)
            {
                downed = true;
                pawn.drafted = false;
                pawn.mindState.mentalStateHandler.CurState?.RecoverFromState();
                pawn.jobs.EndCurrentJob(JobCondition.InterruptForced, false);
            }
            else if (!shouldBeDowned && downed)
            {
                downed = false;
            }
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref downed, "downed");
            Scribe_Collections.Look(ref hediffSet.hediffs, "hediffs", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                hediffSet.hediffs ??= new List<Hediff>();
                foreach (var h in hediffSet.hediffs) h.pawn = pawn;
            }
        }
    }

    // ---- carrying, facing, drawing ----

    public class Pawn_CarryTracker : IThingHolder
    {
        public Pawn pawn;
        public ThingOwner innerContainer;
        public Pawn_CarryTracker(Pawn pawn) { this.pawn = pawn; innerContainer = new ThingOwner(this); }
        public Thing CarriedThing => innerContainer.Count > 0 ? innerContainer[0] : null;
        public IThingHolder ParentHolder => pawn as IThingHolder;
        public ThingOwner GetDirectlyHeldThings() => innerContainer;

        public bool TryStartCarry(Thing t)
        {
            if (CarriedThing != null || t == null) return false;
            if (t.Spawned) t.DeSpawn();
            t.holdingOwner?.Remove(t);
            return innerContainer.TryAdd(t);
        }

        /// <summary>Puts the carried thing down where the pawn stands.</summary>
        public Thing DropCarriedThing()
        {
            var t = CarriedThing;
            if (t == null) return null;
            innerContainer.Remove(t);
            // The thing lands exactly on the pawn's cell here. The game's drop looks for a free
            // cell near the pawn.
            if (pawn.Spawned) GenSpawn.Spawn(t, pawn.Position, pawn.Map);
            return t;
        }
    }

    public class Pawn_RotationTracker
    {
        private readonly Pawn pawn;
        public LocalTargetInfo facing = LocalTargetInfo.Invalid;
        public Pawn_RotationTracker(Pawn pawn) { this.pawn = pawn; }
        public void FaceTarget(LocalTargetInfo target) => facing = target;
    }

    public class Pawn_DrawTracker
    {
        private readonly Pawn pawn;
        public int meleeAttacks;
        public Pawn_DrawTracker(Pawn pawn) { this.pawn = pawn; }
        /// <summary>
        /// This stub only counts attacks. The game also nudges the drawn pawn toward the target.
        /// </summary>
        public void Notify_MeleeAttackOn(Thing target) => meleeAttacks++;
    }
}
