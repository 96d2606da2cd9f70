// A stand-in for the game's API: the game's own job drivers that the mod starts or that its hooks
// need, and no others. Each walks to its target one cell a tick, then does the plain thing.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse;

namespace Verse.AI
{
    public static class Toils_Goto
    {
        /// <summary>Steps toward the thing until the pawn touches it.</summary>
        public static Toil GotoThing(TargetIndex ind)
        {
            var toil = new Toil { defaultCompleteMode = ToilCompleteMode.Never };
            toil.initAction = () =>
            {
                if (PawnMover.Touches(toil.actor, toil.actor.CurJob.GetTarget(ind).Thing)) toil.driver.ReadyForNextToil();
            };
            toil.tickAction = () =>
            {
                var t = toil.actor.CurJob.GetTarget(ind).Thing;
                if (t == null) return;
                if (PawnMover.Touches(toil.actor, t)) toil.driver.ReadyForNextToil();
                else PawnMover.StepToward(toil.actor, t.Position);
            };
            return toil;
        }
    }

    public class JobDriver_Wait : JobDriver
    {
        public override bool TryMakePreToilReservations(bool errorOnFailed) => true;

        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return new Toil { defaultCompleteMode = ToilCompleteMode.Never };
        }
    }

    /// <summary>Reaches the food, then eats it.</summary>
    public class JobDriver_Ingest : JobDriver
    {
        public override bool TryMakePreToilReservations(bool errorOnFailed) => pawn.Reserve(job.targetA, job);

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnDespawnedOrNull(TargetIndex.A);
            yield return Toils_Goto.GotoThing(TargetIndex.A);
            yield return new Toil { initAction = () => job.targetA.Thing.Ingested(pawn, 0f) };
        }
    }

    /// <summary>Reaches the item, then uses it through its CompUsable.</summary>
    public class JobDriver_UseItem : JobDriver
    {
        public override bool TryMakePreToilReservations(bool errorOnFailed) => pawn.Reserve(job.targetA, job);

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnDespawnedOrNull(TargetIndex.A);
            yield return Toils_Goto.GotoThing(TargetIndex.A);
            yield return new Toil { initAction = () => job.targetA.Thing.TryGetComp<CompUsable>()?.UsedBy(pawn) };
        }
    }

    /// <summary>Reaches the bench (or patient), works, makes the recipe's products and reports the bill done.</summary>
    public class JobDriver_DoBill : JobDriver
    {
        public const int WorkTicks = 60;

        public override bool TryMakePreToilReservations(bool errorOnFailed) => pawn.Reserve(job.targetA, job);

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnDespawnedOrNull(TargetIndex.A);
            this.FailOn(() => job.bill?.recipe == null);
            yield return Toils_Goto.GotoThing(TargetIndex.A);
            yield return new Toil { defaultCompleteMode = ToilCompleteMode.Delay, defaultDuration = WorkTicks };
            yield return new Toil
            {
                initAction = () =>
                {
                    var products = new List<Thing>();
                    foreach (var p in job.bill.recipe.products)
                    {
                        var t = (Thing)System.Activator.CreateInstance(p.thingDef.thingClass ?? typeof(Thing));
                        t.def = p.thingDef;
                        t.stackCount = p.count;
                        products.Add(GenSpawn.Spawn(t, pawn.Position, pawn.Map));
                    }
                    RecordsUtility.Notify_BillDone(pawn, products);
                }
            };
        }
    }

    /// <summary>
    /// Arrest and Capture: reaches the pawn in target A, takes the bed in target B for him (his own
    /// bed goes) and carries him there, lays him in it and makes him a prisoner of the colony.
    /// </summary>
    public class JobDriver_TakeToBed : JobDriver
    {
        private Pawn Takee => job.targetA.Pawn;
        private Building_Bed Bed => job.targetB.Thing as Building_Bed;

        public override bool TryMakePreToilReservations(bool errorOnFailed) =>
            pawn.Reserve(job.targetA, job) && pawn.Reserve(job.targetB, job, Bed?.SleepingSlotsCount ?? 1);

        protected override IEnumerable<Toil> MakeNewToils()
        {
            // Called off on the way, the takee is put down where the carrier stands.
            AddFinishAction(c => { if (pawn.carryTracker.CarriedThing == Takee) pawn.carryTracker.DropCarriedThing(); });
            this.FailOn(() => Takee == null || Takee.Dead || Bed == null || Bed.Destroyed || !Bed.Spawned);
            this.FailOn(() => pawn.carryTracker.CarriedThing != Takee && (!Takee.Spawned || Takee.Map != pawn.Map));
            yield return Toils_Goto.GotoThing(TargetIndex.A);
            yield return new Toil
            {
                initAction = () =>
                {
                    Takee.jobs.StopAll();
                    Takee.Map.reservationManager.ReleaseAllClaimedBy(Takee);
                    Takee.ownership.ClaimBedIfNonMedical(Bed);
                    pawn.carryTracker.TryStartCarry(Takee);
                }
            };
            yield return Toils_Goto.GotoThing(TargetIndex.B);
            yield return new Toil
            {
                initAction = () =>
                {
                    pawn.carryTracker.DropCarriedThing();
                    Takee.Position = Bed.Position;
                    Takee.guest.CapturedBy(Faction.OfPlayer, pawn);
                }
            };
        }
    }
}

namespace RimWorld
{
    /// <summary>An implant: used, it is put in the user, who gains a mechlink.</summary>
    public class CompUsableImplant : CompUsable
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UsedBy(Pawn p)
        {
            base.UsedBy(p);
            if (p.mechanitor != null) p.mechanitor.hasMechlink = true;
        }
    }
}
