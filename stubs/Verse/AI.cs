// A stand-in for the game's API: jobs, drivers and toils, reservations, reach and mental states.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;

namespace Verse.AI
{
    public enum JobCondition { None, Ongoing, Succeeded, Incompletable, Errored, InterruptOptional, InterruptForced, QueuedNoLongerValid }
    public enum JobTag { NoTag, Misc, MiscWork, Fieldwork, SatisfyingNeeds, DraftedOrder }
    public enum TargetIndex { None, A, B, C }
    public enum PathEndMode { None, OnCell, Touch, ClosestTouch, InteractionCell }
    public enum Danger { Unspecified, None, Some, Deadly }
    public enum ToilCompleteMode { Undefined, Instant, PatherArrival, Delay, FinishedBusy, Never }

    public class ThinkNode { }
    public class ThinkTreeDef : Def { }

    public class Job : IExposable, ILoadReferenceable
    {
        private static int nextLoadId = 1;
        public int loadID;
        public JobDef def;
        public LocalTargetInfo targetA = LocalTargetInfo.Invalid;
        public LocalTargetInfo targetB = LocalTargetInfo.Invalid;
        public LocalTargetInfo targetC = LocalTargetInfo.Invalid;
        public int count = -1;
        public bool playerForced;
        public Bill bill;

        public Job() { loadID = nextLoadId++; }

        public RecipeDef RecipeDef => bill?.recipe;

        public LocalTargetInfo GetTarget(TargetIndex ind) => ind switch
        {
            TargetIndex.A => targetA,
            TargetIndex.B => targetB,
            TargetIndex.C => targetC,
            _ => LocalTargetInfo.Invalid,
        };

        public void ExposeData()
        {
            // The bill is not saved in this stub, so a loaded job has a null bill and RecipeDef;
            // RimWorld saves the bill as a reference.
            Scribe_Values.Look(ref loadID, "loadID");
            Scribe_Defs.Look(ref def, "def");
            Scribe_TargetInfo.Look(ref targetA, "targetA");
            Scribe_TargetInfo.Look(ref targetB, "targetB");
            Scribe_TargetInfo.Look(ref targetC, "targetC");
            Scribe_Values.Look(ref count, "count", -1);
            Scribe_Values.Look(ref playerForced, "playerForced");
        }

        public string GetUniqueLoadID() => "Job_" + loadID;
        public override string ToString() => (def?.defName ?? "Job") + " (" + targetA + ")";
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def) => new Job { def = def };
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA };
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA, LocalTargetInfo targetB) =>
            new Job { def = def, targetA = targetA, targetB = targetB };
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA, LocalTargetInfo targetB, LocalTargetInfo targetC) =>
            new Job { def = def, targetA = targetA, targetB = targetB, targetC = targetC };
    }

    public class QueuedJob : IExposable
    {
        public Job job;
        public JobTag? tag;
        public QueuedJob() { }
        public QueuedJob(Job job, JobTag? tag) { this.job = job; this.tag = tag; }

        public void ExposeData()
        {
            Scribe_Deep.Look(ref job, "job");
            JobTag t = tag ?? JobTag.NoTag;
            Scribe_Values.Look(ref t, "tag");
            tag = t;
        }
    }

    public class JobQueue : IExposable, IEnumerable<QueuedJob>
    {
        private List<QueuedJob> jobs = new List<QueuedJob>();
        public int Count => jobs.Count;
        public QueuedJob this[int i] => jobs[i];
        public void EnqueueFirst(Job j, JobTag? tag = null) => jobs.Insert(0, new QueuedJob(j, tag));
        public void EnqueueLast(Job j, JobTag? tag = null) => jobs.Add(new QueuedJob(j, tag));
        public bool Contains(Job j) => jobs.Any(q => q.job == j);

        public QueuedJob Dequeue()
        {
            if (jobs.Count == 0) return null;
            var q = jobs[0];
            jobs.RemoveAt(0);
            return q;
        }

        public QueuedJob Extract(Job j)
        {
            int i = jobs.FindIndex(q => q.job == j);
            if (i < 0) return null;
            var q = jobs[i];
            jobs.RemoveAt(i);
            return q;
        }

        public void ExposeData() => Scribe_Collections.Look(ref jobs, "jobs", LookMode.Deep);
        public IEnumerator<QueuedJob> GetEnumerator() => jobs.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => jobs.GetEnumerator();
    }

    public class Pawn_JobTracker : IExposable
    {
        private Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;
        public JobQueue jobQueue = new JobQueue();

        public Pawn_JobTracker(Pawn pawn) { this.pawn = pawn; }

        /// <summary>Ends the current job, makes the driver of the def's class and starts its first toil.</summary>
        public void StartJob(Job newJob, JobCondition lastJobEndCondition = JobCondition.None, ThinkNode jobGiver = null,
            bool resumeCurJobAfterwards = false, bool cancelBusyStances = true, ThinkTreeDef thinkTree = null,
            JobTag? tag = null, bool fromQueue = false, bool canReturnCurJobToPool = false,
            bool? keepCarryingThingOverride = null, bool continueSleeping = false, bool addToJobsThisTick = true,
            bool preToilReservationsCanFail = false)
        {
            // A downed pawn gets no job in this stub, unlike RimWorld, where downed pawns still
            // run jobs such as waiting while downed.
            if (pawn.Dead || pawn.Downed || newJob?.def?.driverClass == null) return;
            if (curJob != null)
            {
                var old = curJob;
                CleanupCurrentJob(lastJobEndCondition == JobCondition.None ? JobCondition.InterruptForced : lastJobEndCondition);
                if (resumeCurJobAfterwards) jobQueue.EnqueueFirst(old);
            }
            curJob = newJob;
            curDriver = (JobDriver)Activator.CreateInstance(newJob.def.driverClass);
            curDriver.pawn = pawn;
            curDriver.job = newJob;
            if (!curDriver.TryMakePreToilReservations(!preToilReservationsCanFail))
            {
                CleanupCurrentJob(JobCondition.Incompletable);
                return;
            }
            curDriver.Notify_Starting();
            curDriver.SetupToils();
            curDriver.ReadyForNextToil();
        }

        public void EndCurrentJob(JobCondition condition, bool startNewJob = true, bool canReturnToPool = true)
        {
            if (curJob == null) return;
            CleanupCurrentJob(condition);
            // With an empty queue the pawn is left idle here; RimWorld instead asks the pawn's
            // think tree for a new job.
            if (startNewJob) TryTakeQueuedJob();
        }

        public void EndCurrentOrQueuedJob(Job job, JobCondition condition, bool canReturnToPool = true)
        {
            if (job == null) return;
            if (curJob == job) EndCurrentJob(condition);
            else jobQueue.Extract(job);
        }

        public void StopAll()
        {
            while (jobQueue.Count > 0) jobQueue.Dequeue();
            if (curJob != null) CleanupCurrentJob(JobCondition.InterruptForced);
        }

        private void CleanupCurrentJob(JobCondition condition)
        {
            var driver = curDriver;
            curJob = null;
            curDriver = null;
            driver?.Cleanup(condition);
            pawn.Map?.reservationManager.ReleaseAllClaimedBy(pawn);
        }

        private void TryTakeQueuedJob()
        {
            var next = jobQueue.Dequeue();
            if (next?.job != null) StartJob(next.job, JobCondition.None, null, false, true, null, next.tag, true);
        }

        public void JobTrackerTick()
        {
            if (curDriver == null && jobQueue.Count > 0) TryTakeQueuedJob();
            curDriver?.DriverTick();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExposeData()
        {
            // RimWorld also saves curDriver, so a loaded job goes on from its current toil; this
            // stub saves none of the driver's state.
            Scribe_Deep.Look(ref curJob, "curJob");
            Scribe_Deep.Look(ref jobQueue, "jobQueue");
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                jobQueue ??= new JobQueue();
                if (curJob != null)
                {
                    // The driver is made anew and starts its toils again.
                    var job = curJob;
                    curJob = null;
                    pawn.jobs = this;
                    StartJob(job);
                }
            }
        }
    }

    public interface IJobEndable
    {
        Pawn GetActor();
        void AddEndCondition(Func<JobCondition> newEndCondition);
    }

    public class Toil : IJobEndable
    {
        public Pawn actor;
        public JobDriver driver;
        public Action initAction;
        public Action tickAction;
        public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
        public int defaultDuration;
        public List<Func<JobCondition>> endConditions = new List<Func<JobCondition>>();
        public Pawn GetActor() => actor;
        public void AddEndCondition(Func<JobCondition> c) => endConditions.Add(c);
    }

    public abstract class JobDriver : IJobEndable, IExposable
    {
        public Pawn pawn;
        public Job job;
        private List<Toil> toils = new List<Toil>();
        private readonly List<Func<JobCondition>> globalFailConditions = new List<Func<JobCondition>>();
        private readonly List<Action<JobCondition>> finishActions = new List<Action<JobCondition>>();
        private int curToilIndex = -1;
        private int ticksLeftThisToil;
        public bool ended;
        public JobCondition endCondition = JobCondition.Ongoing;

        public Toil CurToil => curToilIndex >= 0 && curToilIndex < toils.Count ? toils[curToilIndex] : null;
        public Pawn GetActor() => pawn;
        public void AddEndCondition(Func<JobCondition> c) => globalFailConditions.Add(c);
        public void AddFinishAction(Action<JobCondition> a) => finishActions.Add(a);

        public abstract bool TryMakePreToilReservations(bool errorOnFailed);
        protected abstract IEnumerable<Toil> MakeNewToils();
        public virtual void Notify_Starting() { }
        public virtual void ExposeData() { }

        internal void SetupToils()
        {
            toils = new List<Toil>();
            foreach (var t in MakeNewToils())
            {
                t.actor = pawn;
                t.driver = this;
                toils.Add(t);
            }
        }

        /// <summary>Moves on to the next toil, or ends the job as done after the last.</summary>
        public void ReadyForNextToil()
        {
            if (ended) return;
            curToilIndex++;
            var toil = CurToil;
            if (toil == null)
            {
                EndJobWith(JobCondition.Succeeded);
                return;
            }
            ticksLeftThisToil = toil.defaultDuration;
            toil.initAction?.Invoke();
            if (!ended && CurToil == toil && toil.defaultCompleteMode == ToilCompleteMode.Instant) ReadyForNextToil();
        }

        /// <summary>Fail conditions first, then the toil's tick.</summary>
        public void DriverTick()
        {
            if (ended) return;
            foreach (var c in globalFailConditions.ToList())
            {
                var r = c();
                if (r != JobCondition.Ongoing) { EndJobWith(r); return; }
            }
            var toil = CurToil;
            if (toil == null) return;
            foreach (var c in toil.endConditions.ToList())
            {
                var r = c();
                if (r != JobCondition.Ongoing) { EndJobWith(r); return; }
            }
            toil.tickAction?.Invoke();
            if (ended || CurToil != toil) return;
            if (toil.defaultCompleteMode == ToilCompleteMode.Delay && --ticksLeftThisToil <= 0) ReadyForNextToil();
        }

        public void EndJobWith(JobCondition condition)
        {
            if (ended) return;
            if (pawn.jobs.curDriver == this) pawn.jobs.EndCurrentJob(condition);
            else Cleanup(condition);
        }

        internal void Cleanup(JobCondition condition)
        {
            ended = true;
            endCondition = condition;
            foreach (var a in finishActions) a(condition);
        }
    }

    public static class ToilFailConditions
    {
        public static T FailOn<T>(this T f, Func<bool> condition) where T : IJobEndable
        {
            f.AddEndCondition(() => condition() ? JobCondition.Incompletable : JobCondition.Ongoing);
            return f;
        }

        public static T FailOnDespawnedOrNull<T>(this T f, TargetIndex ind) where T : IJobEndable
        {
            f.AddEndCondition(() =>
            {
                var job = f.GetActor()?.CurJob;
                var t = job?.GetTarget(ind).Thing;
                return t == null || !t.Spawned || t.Map != f.GetActor().Map ? JobCondition.Incompletable : JobCondition.Ongoing;
            });
            return f;
        }
    }

    /// <summary>Steps: a pawn moves one cell a tick toward what he must touch.</summary>
    public static class PawnMover
    {
        public static bool Touches(Pawn pawn, Thing target) =>
            target != null && target.Spawned && pawn.Spawned && pawn.Map == target.Map &&
            pawn.Position.AdjacentTo8WayOrInside(target.Position);

        public static void StepToward(Pawn pawn, IntVec3 dest)
        {
            var p = pawn.Position;
            pawn.Position = new IntVec3(p.x + Math.Sign(dest.x - p.x), p.y, p.z + Math.Sign(dest.z - p.z));
        }
    }

    public static class Toils_Combat
    {
        /// <summary>Steps toward the target and, once adjacent, calls hitAction each tick.</summary>
        public static Toil FollowAndMeleeAttack(TargetIndex targetInd, Action hitAction)
        {
            var toil = new Toil { defaultCompleteMode = ToilCompleteMode.Never };
            toil.tickAction = () =>
            {
                var target = toil.actor.CurJob?.GetTarget(targetInd).Thing;
                if (target == null) return;
                // The actor steps one cell per tick in a straight line, ignoring walls and paths,
                // unlike RimWorld, where the pather walks the pawn to the target.
                if (PawnMover.Touches(toil.actor, target)) hitAction();
                else PawnMover.StepToward(toil.actor, target.Position);
            };
            return toil;
        }
    }

    // ---- reservations and reach ----

    public class ReservationLayerDef : Def { }

    public class Reservation
    {
        public Pawn claimant;
        public Job job;
        public LocalTargetInfo target;
        public int maxPawns;
        public Pawn Claimant => claimant;
        public LocalTargetInfo Target => target;
    }

    public class ReservationManager
    {
        private readonly Map map;
        private readonly List<Reservation> reservations = new List<Reservation>();
        public ReservationManager(Map map) { this.map = map; }

        public List<Reservation> ReservationsReadOnly => reservations;

        /// <summary>Free when fewer than maxPawns others hold it (and no other holds it alone).</summary>
        public bool CanReserve(Pawn claimant, LocalTargetInfo target, int maxPawns = 1, bool ignoreOtherReservations = false)
        {
            if (!target.IsValid || claimant == null) return false;
            if (ignoreOtherReservations) return true;
            var others = reservations.Where(r => Same(r.target, target) && r.claimant != claimant).ToList();
            if (others.Count == 0) return true;
            if (others.Any(r => r.maxPawns == 1)) return false;
            return others.Count < maxPawns;
        }

        public bool Reserve(Pawn claimant, Job job, LocalTargetInfo target, int maxPawns = 1)
        {
            if (!CanReserve(claimant, target, maxPawns)) return false;
            if (!reservations.Any(r => r.claimant == claimant && Same(r.target, target)))
                reservations.Add(new Reservation { claimant = claimant, job = job, target = target, maxPawns = maxPawns });
            return true;
        }

        public bool IsReservedByAnyoneOf(LocalTargetInfo target) => reservations.Any(r => Same(r.target, target));
        public void Release(LocalTargetInfo target, Pawn claimant) => reservations.RemoveAll(r => r.claimant == claimant && Same(r.target, target));
        public void ReleaseAllClaimedBy(Pawn claimant) => reservations.RemoveAll(r => r.claimant == claimant);
        internal void ReleaseAllFor(Thing t) => reservations.RemoveAll(r => r.target.Thing == t || r.claimant == t);

        private static bool Same(LocalTargetInfo a, LocalTargetInfo b) =>
            a.HasThing || b.HasThing ? a.Thing == b.Thing : a.Cell == b.Cell;
    }

    public static class ReservationUtility
    {
        /// <summary>
        /// stackCount and layer are ignored in this stub, unlike RimWorld, which uses them to share
        /// a stack among claimants and to keep reservation layers apart.
        /// </summary>
        public static bool CanReserve(this Pawn p, LocalTargetInfo target, int maxPawns = 1, int stackCount = -1,
            ReservationLayerDef layer = null, bool ignoreOtherReservations = false) =>
            p?.Map != null && p.Map.reservationManager.CanReserve(p, target, maxPawns, ignoreOtherReservations);

        /// <summary>
        /// A failed reservation just gives false here; RimWorld's Reserve also logs an error unless
        /// errorOnFailed is false.
        /// </summary>
        public static bool Reserve(this Pawn p, LocalTargetInfo target, Job job, int maxPawns = 1) =>
            p?.Map != null && p.Map.reservationManager.Reserve(p, job, target, maxPawns);
    }

    public static class ReachabilityUtility
    {
        /// <summary>Reach: both spawned on the same map.</summary>
        public static bool CanReach(this Pawn pawn, LocalTargetInfo dest, PathEndMode peMode, Danger maxDanger,
            bool canBashDoors = false, bool canBashFences = false, TraverseMode mode = TraverseMode.ByPawn)
        {
            if (pawn == null || !pawn.Spawned) return false;
            if (dest.HasThing) return dest.Thing.Spawned && dest.Thing.Map == pawn.Map;
            return dest.IsValid && pawn.Map.InBounds(dest.Cell);
        }
    }

    public enum TraverseMode { ByPawn, PassDoors, NoPassClosedDoors, PassAllDestroyableThings }

    // ---- mental states ----

    public class Pawn_MindState
    {
        public Pawn pawn;
        public MentalStateHandler mentalStateHandler;
        public Pawn_MindState(Pawn pawn)
        {
            this.pawn = pawn;
            mentalStateHandler = new MentalStateHandler(pawn);
        }
    }

    public class MentalState : IExposable
    {
        public Pawn pawn;
        public MentalStateDef def;
        private int age;

        public int Age => age;

        public virtual bool ForceHostileTo(Faction f) => false;
        public virtual bool ForceHostileTo(Thing t) => false;
        public virtual void PostStart(string reason) { }

        /// <summary>
        /// The state ends only at maxTicksBeforeRecovery in this stub; in RimWorld it can also end
        /// at random after minTicksBeforeRecovery, by the def's recoveryMtbDays.
        /// </summary>
        public virtual void MentalStateTick()
        {
            age++;
            if (age >= def.maxTicksBeforeRecovery) RecoverFromState();
        }

        /// <summary>Ends the state; the def's mood recovery thought becomes a memory.</summary>
        public void RecoverFromState()
        {
            if (pawn.mindState.mentalStateHandler.CurState != this) return;
            pawn.mindState.mentalStateHandler.ClearMentalStateDirect();
            PostEnd();
            if (def.moodRecoveryThought != null)
                pawn.needs?.mood?.thoughts?.memories?.TryGainMemory(def.moodRecoveryThought);
        }

        public virtual void PostEnd() { }

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref age, "age");
        }
    }

    public class MentalStateHandler : IExposable
    {
        private Pawn pawn;
        private MentalState curStateInt;

        public MentalStateHandler(Pawn pawn) { this.pawn = pawn; }

        public MentalState CurState => curStateInt;
        public bool InMentalState => curStateInt != null;

        /// <summary>Makes the state of stateDef.stateClass for the pawn; a dead, downed or raving pawn refuses.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryStartMentalState(MentalStateDef stateDef, string reason = null, bool forced = false,
            bool forceWake = false, bool causedByMood = false, Pawn otherPawn = null, bool transitionSilently = false,
            bool causedByDamage = false, bool causedByPsycast = false)
        {
            if (stateDef?.stateClass == null || pawn.Dead || pawn.Downed || (!forced && curStateInt != null)) return false;
            var state = (MentalState)Activator.CreateInstance(stateDef.stateClass);
            state.pawn = pawn;
            state.def = stateDef;
            if (state is MentalState_SocialFighting fight) fight.otherPawn = otherPawn;
            if (state is MentalState_MurderousRage rage) rage.target = otherPawn;
            curStateInt = state;
            pawn.drafted = false;
            pawn.jobs.StopAll();
            state.PostStart(reason);
            return true;
        }

        public void ClearMentalStateDirect() => curStateInt = null;

        public void ExposeData()
        {
            Scribe_Deep.Look(ref curStateInt, "curState");
            if (Scribe.mode == LoadSaveMode.LoadingVars && curStateInt != null) curStateInt.pawn = pawn;
        }

        public void MentalStateHandlerTick()
        {
            if (curStateInt == null) return;
            // Any state ends when the pawn is downed in this stub; RimWorld ends it only when the
            // def's recoverFromDowned is set.
            if (pawn.Downed) { curStateInt.RecoverFromState(); return; }
            curStateInt.MentalStateTick();
        }
    }

    public class MentalState_Berserk : MentalState
    {
        public override bool ForceHostileTo(Faction f) => true;
        public override bool ForceHostileTo(Thing t) => true;
    }

    public class MentalState_Tantrum : MentalState { }
    public class MentalState_InsultingSpree : MentalState { }
    public class MentalState_Wander : MentalState { }

    public class MentalState_SocialFighting : MentalState
    {
        public Pawn otherPawn;
    }

    public class MentalState_MurderousRage : MentalState
    {
        public Pawn target;
        public override bool ForceHostileTo(Thing t) => t == target;
    }

    /// <summary>A binge on the def's drug category; its chemical is that of the nearest such drug on the map.</summary>
    public class MentalState_BingingDrug : MentalState
    {
        public ChemicalDef chemical;
        public DrugCategory drugCategory = DrugCategory.Any;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Defs.Look(ref chemical, "chemical");
            Scribe_Values.Look(ref drugCategory, "drugCategory", DrugCategory.Any);
        }

        public override void PostStart(string reason)
        {
            drugCategory = def.drugCategory;
            var drug = pawn.Map?.spawnedThings
                .Where(t => t.def.IsDrug && (drugCategory == DrugCategory.Any || t.def.ingestible.drugCategory == drugCategory))
                .OrderBy(t => (t.Position - pawn.Position).LengthHorizontalSquared).FirstOrDefault();
            chemical = drug?.def.GetCompProperties<CompProperties_Drug>()?.chemical;
        }
    }
}

namespace Verse.AI.Group
{
    public class Lord { }

    public static class LordUtility
    {
        public static Lord GetLord(this Pawn p) => p?.lord;
    }
}

namespace Verse.Sound
{
    public struct SoundInfo
    {
        public TargetInfo target;
        public static implicit operator SoundInfo(TargetInfo t) => new SoundInfo { target = t };
    }

    /// <summary>No sound here: a sound played is heard by nobody.</summary>
    public static class SoundStarter
    {
        public static void PlayOneShotOnCamera(this SoundDef def, Map onlyThisMap = null) { }
        public static void PlayOneShot(this SoundDef def, SoundInfo info) { }
    }
}

namespace Verse.AI
{
    public class MentalState_FireStartingSpree : MentalState { }

    /// <summary>
    /// Picks the nearest corpse (one in a grave counts), reaches it, takes it out and carries it to
    /// the nearest table (else where it stands), drops it there and sets alreadyHauledCorpse.
    /// </summary>
    public class MentalState_CorpseObsession : MentalState
    {
        public Corpse corpse;
        public bool alreadyHauledCorpse;

        public override void PostStart(string reason) => corpse = NearestCorpse();

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_References.Look(ref corpse, "corpse");
            Scribe_Values.Look(ref alreadyHauledCorpse, "alreadyHauledCorpse");
        }

        private Corpse NearestCorpse() =>
            pawn.Map?.spawnedThings.SelectMany(t => t is Corpse c ? new[] { c } : t is RimWorld.Building_Grave g && g.Corpse != null ? new[] { g.Corpse } : new Corpse[0])
                .OrderBy(c => (PositionHeld(c) - pawn.Position).LengthHorizontalSquared).FirstOrDefault();

        /// <summary>
        /// Here the state itself walks the pawn and hauls the corpse in its tick; in RimWorld the
        /// hauling is a job the pawn takes during the state.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void MentalStateTick()
        {
            base.MentalStateTick();
            if (pawn.MentalState != this || alreadyHauledCorpse || !pawn.Spawned) return;
            var map = pawn.Map;
            if (pawn.carryTracker.CarriedThing == corpse && corpse != null)
            {
                var table = map.spawnedThings.Where(t => t.def?.IsTable == true)
                    .OrderBy(t => (t.Position - pawn.Position).LengthHorizontalSquared).FirstOrDefault();
                var dest = table?.Position ?? pawn.Position;
                if (pawn.Position == dest || (table != null && pawn.Position.AdjacentTo8WayOrInside(dest)))
                {
                    pawn.carryTracker.innerContainer.Remove(corpse);
                    GenSpawn.Spawn(corpse, dest, map);
                    alreadyHauledCorpse = true;
                }
                else PawnMover.StepToward(pawn, dest);
                return;
            }
            if (corpse == null || corpse.Destroyed || corpse.MapHeld != map) corpse = NearestCorpse();
            if (corpse == null) return;
            var at = PositionHeld(corpse);
            if (pawn.Position.AdjacentTo8WayOrInside(at)) pawn.carryTracker.TryStartCarry(corpse);
            else PawnMover.StepToward(pawn, at);
        }

        private static IntVec3 PositionHeld(Thing t) => t.Spawned ? t.Position : (t.ParentHolder as Thing)?.Position ?? t.Position;
    }
}
