/*
 * Saves a running game to a file in the config folder, loads it back and compares the mod's state
 * from before and after. Fields flattens each public instance field of a law or case to text,
 * writing Things by ThingID because loading makes new objects, so lists compare across the round
 * trip; Loaded finds the new pawn carrying an old pawn's ID. The first test builds laws and cases
 * in several statuses, checks that ids, references and the court place come back, then ticks on to
 * see pending work resume. The other two check what a save drops: long-closed cases, pawns gone
 * for good and running subdue jobs.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Host;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;
using static SyviTo.Tests.Acts;

namespace SyviTo.Tests
{
    /// <summary>The game saved to a file and loaded back, with the mod's laws, cases and court places.</summary>
    public class SaveLoadTests
    {
        /// <summary>
        /// Every test writes and reads this one file, overwriting it each time.
        /// </summary>
        private static string SavePath => Path.Combine(Loader.ConfigFolder, "test.rws");

        /// <summary>Every field of a law or case as text; pawns and things by their ids.</summary>
        private static string Fields(object o) => string.Join("; ", o.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
            .Select(f => f.Name + "=" + (f.GetValue(o) is Thing t ? t.ThingID : f.GetValue(o))));

        /// <summary>
        /// Single throws unless exactly one spawned thing on the current map has that ID, so the
        /// pawn must still be spawned after the load.
        /// </summary>
        private static Pawn Loaded(Pawn before) => (Pawn)Find.CurrentMap.spawnedThings.Single(t => t.ThingID == before.ThingID);

        [Fact]
        public void ARoundTripKeepsEveryLawCaseAndCourtPlaceAndTheCasesCarryOn()
        {
            // Filled inside the Start setup callback so the test can use them once the map exists.
            Building table = null, stool = null;
            Building_Bed own = null;
            Start(map =>
            {
                World.PrisonerBed(new IntVec3(12, 0, 5));
                table = Item<Building>("Table", new IntVec3(10, 0, 10));
                stool = Item<Building>("Stool", new IntVec3(6, 0, 6));
                own = World.Spawn<Building_Bed>("Bed", new IntVec3(2, 0, 2));
                World.Colonist("Dax", new IntVec3(8, 0, 5));
            });
            var dax = (Pawn)World.Map.spawnedThings.Single(t => t.LabelShort == "Dax");
            // Bram owns a normal bed before he is jailed; the jailed case keeps it as oldBed and
            // it is checked after the load.
            Bram.ownership.ClaimBedIfNonMedical(own);
            AddLaw("Break/@anyDrugBinge", LawStage.Planning, "@hard", "Subdue").severity = LawSeverity.Serious;
            AddLaw("Break/FireStartingSpree", LawStage.Planning, null, "Subdue");
            AddLaw("Ate/@humanMeat", punishment: "Guilty", days: 4).enabled = false;
            AddLaw("Used/Neurotrainer");
            AddLaw("Interaction/Insult", punishment: "Jail", days: 2);
            AddLaw("RecordedAct/ExecutedPrisoner", punishment: "Flog");
            AddLaw("Record/OperationsPerformed");
            AddLaw("Bill/@anySurgery");
            AddLaw("Special/StartedSocialFight");
            // Moving the last law to the front makes list order differ from creation order, so the
            // comparison after load also checks order.
            Lawbook.Move(Lawbook.Laws.Last(), 0);
            CourtPlace.Set(table);

            Bram.interactions.TryInteractWith(Ada, InteractionDefOf.Insult);
            World.TickUntil(() => Cases[0].status == CaseStatus.Jailed, 300);
            Find.HistoryEventsManager.RecordEvent(new HistoryEvent(DefDatabase<HistoryEventDef>.GetNamed("ExecutedPrisoner"), Dax.Named(HistoryEventArgsNames.Doer)));
            Ada.interactions.StartSocialFight(dax);
            Break(Cleo, "FireStartingSpree");
            World.Tick(3);
            Ada.mindState.mentalStateHandler.CurState?.RecoverFromState();
            dax.mindState.mentalStateHandler.CurState?.RecoverFromState();
            World.TickUntil(() => Cases.Last().status == CaseStatus.Enforcing, 300);
            Dax.records.Increment(RecordDefOf.OperationsPerformed);
            // Cases are listed as they were opened: the jailed insult, the execution, the social
            // fight, the fire starting spree under subdue and the operations record.
            Assert.Equal(new[] { CaseStatus.Jailed, CaseStatus.Open, CaseStatus.Closed, CaseStatus.Enforcing, CaseStatus.Open },
                Cases.Select(c => c.status));

            var comp = GameComponent_SyviTo.Instance;
            var laws = comp.Laws.Select(Fields).ToList();
            var cases = comp.Cases.Select(Fields).ToList();
            // The id counters, save token and game tick must come back unchanged, so new laws and
            // cases continue from the same numbers.
            var ids = (comp.NextLawId, comp.NextCaseId, comp.SaveToken, Find.TickManager.TicksGame);
            World.SaveGame(SavePath);
            World.LoadGame(SavePath);

            comp = GameComponent_SyviTo.Instance;
            Assert.Equal(laws, comp.Laws.Select(Fields));
            Assert.Equal(cases, comp.Cases.Select(Fields));
            Assert.Equal(ids, (comp.NextLawId, comp.NextCaseId, comp.SaveToken, Find.TickManager.TicksGame));
            var jailed = comp.Cases[0];
            // Same checks identity: each case reference resolves to the loaded pawn, not a
            // leftover from the old game.
            Assert.Same(Loaded(Bram), jailed.offender);
            Assert.Same(Loaded(Ada), jailed.victim);
            Assert.Same(Loaded(Ada), jailed.enforcer);
            Assert.Same(Find.CurrentMap.spawnedThings.Single(t => t.def.defName == "Bed" && !((Building_Bed)t).ForPrisoners), jailed.oldBed);
            Assert.Equal("Table", CourtPlace.For(Find.CurrentMap).def.defName);
            // Each act kind with a law is watched again after the load.
            Assert.True(Watch.Break && Watch.Used && Watch.Interaction && Watch.RecordedAct && Watch.Record && Watch.Bill && Watch.StartedSocialFight);

            // The owed punishment is queued again, the subdue goes on and the sentence runs out on time.
            World.Tick();
            // The operations case, still open at save, is decided on the first tick after the
            // load.
            Assert.Equal("Warned", comp.Cases[4].outcome);
            // Subdue jobs are not saved, so the enforcement sweep must issue it again within one
            // sweep interval, against the same offender.
            World.TickUntil(() => Loaded(Ada).CurJobDef == SyviToDefOf.SyviTo_Subdue, Enforcement.SweepInterval + 1);
            Assert.Equal(Loaded(Cleo), Loaded(Ada).CurJob.targetA.Pawn);
            // Sentences are checked every SentenceInterval ticks, so release can come up to one
            // interval after releaseTick, which InRange allows.
            World.TickUntil(() => Loaded(Bram).guest.ExclusiveInteractionMode == PrisonerInteractionModeDefOf.Release, jailed.releaseTick + Enforcement.SentenceInterval);
            Assert.InRange(Find.TickManager.TicksGame, jailed.releaseTick, jailed.releaseTick + Enforcement.SentenceInterval);
        }

        /// <summary>
        /// Looked up by label on every use, so after a load it returns the loaded pawn.
        /// </summary>
        private static Pawn Dax => (Pawn)World.Map.spawnedThings.Single(t => t.LabelShort == "Dax");

        [Fact]
        public void ASaveLeavesOutCasesClosedLongAgoAndPawnsGoneForGood()
        {
            Start();
            // With the shortest keep time, ticking KeepClosedTicks + 2 makes Ada's first insult
            // case old enough to be left out of the save.
            SyviToMod.S.keepClosedDays = SyviToSettings.MinKeepClosedDays;
            AddLaw("Interaction/Insult");
            AddLaw("Special/StartedSocialFight", punishment: "Flog");
            Ada.interactions.TryInteractWith(Bram, InteractionDefOf.Insult);
            World.Tick(SyviToMod.S.KeepClosedTicks + 2);
            Bram.interactions.TryInteractWith(Cleo, InteractionDefOf.Insult);
            Cleo.interactions.StartSocialFight(Ada);
            World.Tick();
            // Ada is killed and her corpse destroyed, so her case is dropped while the social
            // fight case keeps her name as text with a null victim.
            Ada.Kill();
            Ada.Corpse.Destroy();
            World.SaveGame(SavePath);
            World.LoadGame(SavePath);

            var cases = GameComponent_SyviTo.Instance.Cases;
            Assert.Equal(new[] { "Bram", "Cleo" }, cases.Select(c => c.OffenderLabel));
            Assert.True(cases[0].IsClosed);
            Assert.Equal((false, null, "Ada"), (cases[1].IsClosed, cases[1].victim, cases[1].VictimLabel));
        }

        [Fact]
        public void ASubdueRunningAtSaveIsLeftOutOfTheFileAndGoesOn()
        {
            Start();
            AddLaw("Break/FireStartingSpree", LawStage.Planning, null, "Subdue");
            Break(Bram, "FireStartingSpree");
            World.Tick();
            // The running subdue, followed by a queued Wait and a second subdue, so both running
            // and queued subdues are tested.
            var subdue = Ada.CurJob;
            var wait = JobMaker.MakeJob(JobDefOf.Wait);
            Ada.jobs.jobQueue.EnqueueLast(wait);
            Ada.jobs.jobQueue.EnqueueLast(JobMaker.MakeJob(SyviToDefOf.SyviTo_Subdue, Bram));
            World.SaveGame(SavePath);

            var file = File.ReadAllText(SavePath);
            // No subdue is written, running or queued, while the other queued job is.
            Assert.DoesNotContain("SyviTo_Subdue", file);
            Assert.Contains("<def>Wait</def>", file);
            // Saving leaves the live game untouched: the same job runs and both queued jobs
            // remain, three in all.
            Assert.Same(subdue, Ada.CurJob);
            Assert.Equal(3, Ada.jobs.jobQueue.Count + 1);
            World.Tick(JobDriver_Subdue.HitIntervalTicks + 1);
            // Two melee attacks after a hit interval show the running subdue kept working after
            // the save.
            Assert.Equal(2, Ada.drawer.meleeAttacks);
        }
    }
}
