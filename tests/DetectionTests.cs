/*
 * Files cases through the game's own calls (mental breaks, ingest and bill jobs, interactions,
 * record changes, the ignite verb, history events and item use) and checks the case list read
 * through Acts.Cases. Each test adds only the laws it watches. An act under no such law, or a call
 * that isn't the watched kind, is expected to leave the list as it was. Law keys join a category
 * and a def name or an @ group with a slash, and a case carries that key with the offender, any
 * victim, its stage, count and notes.
 */
using System.Linq;
using Host;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;
using static SyviTo.Tests.Acts;

namespace SyviTo.Tests
{
    /// <summary>Each watched act is filed as a case from the game's own event, and an unwatched one is not.</summary>
    public class DetectionTests
    {
        [Fact]
        public void ABreakOpensAPlanningCaseAndABingeCarriesItsDrug()
        {
            Start(map =>
            {
                Item<Thing>("Yayo", new IntVec3(9, 0, 9));
                Item<Thing>("Beer", new IntVec3(3, 0, 3));
            });
            // There is one law for drug binges, with the @hard option at the Planning stage, so
            // the break itself files the case.
            AddLaw("Break/@anyDrugBinge", LawStage.Planning, "@hard", "Subdue");

            // Bram's major binge and Cleo's tantrum file nothing under it; Ada's extreme binge
            // does, and her case keeps the break's state name.
            Assert.True(Break(Bram, "Binging_DrugMajor"));
            Assert.True(Break(Cleo, "Tantrum"));
            Assert.Empty(Cases);
            Assert.True(Break(Ada, "Binging_DrugExtreme"));
            var c = Assert.Single(Cases);
            Assert.Equal((Ada, LawStage.Planning, "Break/@anyDrugBinge", "Binging_DrugExtreme"), (c.offender, c.stage, c.actKey, c.breakState));
        }

        [Fact]
        public void ACorpseObsessionOnACorpseInAGraveIsNotedDugUp()
        {
            Start();
            AddLaw("Break/CorpseObsession", LawStage.Planning, null, "Subdue");
            // Dora is killed and her corpse is taken off the map and put in a grave at (20,20), so
            // the obsession's corpse is a buried one.
            CorpseInGrave("Dora", new IntVec3(20, 0, 20));
            Assert.True(Break(Ada, "CorpseObsession"));
            Assert.Equal(CaseNotes.DugUp, Assert.Single(Cases).notes);
        }

        [Fact]
        public void EatingFilesTheFoodsFactsOnlyForACoveredColonistEatingHisJobsTarget()
        {
            // These are filled in by the setup callback, which runs inside Start.
            Thing humanMeal = null, plainMeal = null, beer = null, berries = null, yayo = null;
            Start(map =>
            {
                humanMeal = Item<ThingWithComps>("MealSimple", new IntVec3(5, 0, 8));
                // Adding human meat to one meal's ingredients makes it match @humanMeat, while its
                // twin matches nothing.
                humanMeal.TryGetComp<CompIngredients>().ingredients.Add(DefDatabase<ThingDef>.GetNamed("Meat_Human"));
                plainMeal = Item<ThingWithComps>("MealSimple", new IntVec3(6, 0, 8));
                beer = Item<Thing>("Beer", new IntVec3(7, 0, 8));
                berries = Item<Thing>("RawBerries", new IntVec3(8, 0, 8));
                yayo = Item<Thing>("Yayo", new IntVec3(9, 0, 8));
            });
            AddLaw("Ate/@humanMeat");
            AddLaw("Ate/@anyDrug");
            AddLaw("Ate/@rawFood");

            // The plain meal is eaten, as its destruction shows, yet no law covers it.
            DoJob(Bram, JobMaker.MakeJob(JobDefOf.Ingest, plainMeal));
            Assert.True(plainMeal.Destroyed);
            Assert.Empty(Cases);
            DoJob(Ada, JobMaker.MakeJob(JobDefOf.Ingest, humanMeal));
            Assert.Equal("Ate/@humanMeat", Cases.Last().actKey);
            // Beer files under @anyDrug and raw berries under @rawFood, each with its eater as
            // offender.
            DoJob(Bram, JobMaker.MakeJob(JobDefOf.Ingest, beer));
            Assert.Equal(("Ate/@anyDrug", Bram), (Cases.Last().actKey, Cases.Last().offender));
            DoJob(Cleo, JobMaker.MakeJob(JobDefOf.Ingest, berries));
            Assert.Equal(("Ate/@rawFood", Cleo), (Cases.Last().actKey, Cases.Last().offender));

            // Not his job's target, or a prisoner: nothing.
            yayo.Ingested(Bram, 0f);
            // Calling Ingested outside an ingest job leaves the count at three.
            Assert.Equal(3, Cases.Count);
            // Once captured, Cleo is a prisoner; she still eats the yayo in a real job, but no
            // fourth case opens.
            Cleo.guest.CapturedBy(Faction.OfPlayer, Ada);
            var more = Item<Thing>("Yayo", new IntVec3(7, 0, 6));
            DoJob(Cleo, JobMaker.MakeJob(JobDefOf.Ingest, more));
            Assert.True(more.Destroyed);
            Assert.Equal(3, Cases.Count);
        }

        [Fact]
        public void AnInteractionThatTookPlaceFilesTheRecipientAsVictim()
        {
            Start();
            AddLaw("Interaction/Insult");
            // Chitchat is unwatched; the insult files Ada as offender and Bram, the recipient, as
            // victim.
            Assert.True(Ada.interactions.TryInteractWith(Bram, InteractionDefOf.Chitchat));
            Assert.Empty(Cases);
            Assert.True(Ada.interactions.TryInteractWith(Bram, InteractionDefOf.Insult));
            Assert.Equal((Ada, Bram), (Cases.Single().offender, Cases.Single().victim));
            // Sleeping Cleo makes the interaction fail, so nothing is filed.
            Cleo.asleep = true;
            Assert.False(Bram.interactions.TryInteractWith(Cleo, InteractionDefOf.Insult));
            Assert.Single(Cases);
        }

        [Fact]
        public void ASocialFightFilesTheOtherPawnAsVictim()
        {
            Start();
            AddLaw("Special/StartedSocialFight");
            // Ada starts the fight, so she is the offender and Bram the victim.
            Ada.interactions.StartSocialFight(Bram);
            var c = Assert.Single(Cases);
            Assert.Equal(("Special/StartedSocialFight", Ada, Bram), (c.actKey, c.offender, c.victim));
        }

        [Fact]
        public void RecordsCountWholeStepsForIntRecordsAndAnyGainForFloatOnes()
        {
            Start();
            AddLaw("Record/OperationsPerformed");
            AddLaw("Record/NutritionEaten");
            // ThingsCrafted is unwatched and files nothing.
            Ada.records.Increment(RecordDefOf.ThingsCrafted);
            Assert.Empty(Cases);
            Ada.records.Increment(RecordDefOf.OperationsPerformed);
            var ops = Assert.Single(Cases);
            // OperationsPerformed counts whole steps. At 1 + 0.4 = 1.4 there is still one step, so
            // the count stays 1. Adding 0.6 reaches 2.0, so the same case counts 2.
            Ada.records.AddTo(RecordDefOf.OperationsPerformed, 0.4f);
            Assert.Equal(1, ops.count);
            Ada.records.AddTo(RecordDefOf.OperationsPerformed, 0.6f);
            Assert.Equal(2, ops.count);

            // NutritionEaten is a float record: neither Increment nor a zero gain files anything,
            // while a gain of 0.05 opens Bram's case.
            Bram.records.Increment(RecordDefOf.NutritionEaten);
            Bram.records.AddTo(RecordDefOf.NutritionEaten, 0f);
            Assert.Single(Cases);
            Bram.records.AddTo(RecordDefOf.NutritionEaten, 0.05f);
            Assert.Equal(("Record/NutritionEaten", Bram), (Cases.Last().actKey, Cases.Last().offender));
        }

        [Fact]
        public void SettingAFireFilesTheThingAndDuringASpreeFoldsIntoTheBreaksCase()
        {
            Building table = null, stool = null;
            Start(map =>
            {
                table = Item<Building>("Table", new IntVec3(5, 0, 6));
                stool = Item<Building>("Stool", new IntVec3(6, 0, 6));
            });
            AddLaw("Special/SetFire");
            AddLaw("Break/FireStartingSpree", LawStage.Planning, null, "Warn");
            AddLaw("Break/FireStartingSpree", LawStage.DidIt, null, "Warn");

            // The first ignite files SetFire; a second on the already burning table fails and
            // files nothing.
            Assert.True(new Verb_Ignite { caster = Ada }.TryStartCastOn(table));
            Assert.Equal("Special/SetFire", Cases.Single().actKey);
            Assert.True(table.IsBurning());
            Assert.False(new Verb_Ignite { caster = Ada }.TryStartCastOn(table));
            Assert.Single(Cases);

            // Bram's spree files its Planning case. Igniting the stool turns that case into DidIt
            // with count 1 and SetFire as its matched def, rather than opening a second SetFire
            // case.
            Assert.True(Break(Bram, "FireStartingSpree"));
            var spree = Cases.Last();
            Assert.True(new Verb_Ignite { caster = Bram }.TryStartCastOn(stool));
            Assert.Equal(2, Cases.Count);
            Assert.Equal((LawStage.DidIt, 1, "SetFire"), (spree.stage, spree.count, spree.matchedDef));
        }

        [Fact]
        public void ADisplayedCorpseIsFiledOncePerHaulWithWhereItCameFromAndWentTo()
        {
            Start(map => Item<Building>("Table", new IntVec3(10, 0, 5)));
            AddLaw("Special/DisplayedCorpse");
            // The grave at (15,5) and the table at (10,5) give the corpse a place it came from and
            // one it is laid on.
            CorpseInGrave("Dora", new IntVec3(15, 0, 5));
            Assert.True(Break(Ada, "CorpseObsession"));
            var state = (MentalState_CorpseObsession)Ada.MentalState;
            // After the haul, five more ticks pass and there is still a single case, marked both
            // DugUp and OnTable with count 1.
            Assert.True(World.TickUntil(() => state.alreadyHauledCorpse, 100));
            World.Tick(5);
            var c = Assert.Single(Cases);
            Assert.Equal(("Special/DisplayedCorpse", CaseNotes.DugUp | CaseNotes.OnTable, 1), (c.actKey, c.notes, c.count));
        }

        [Fact]
        public void ARecordedEventFilesItsDoerAndVictimAndOneWithoutADoerNothing()
        {
            Start();
            AddLaw("RecordedAct/ExecutedPrisoner");
            var def = DefDatabase<HistoryEventDef>.GetNamed("ExecutedPrisoner");
            // An event naming only a victim has no doer and files nothing; with Ada as doer, the
            // case names her and Bram.
            Find.HistoryEventsManager.RecordEvent(new HistoryEvent(def, Bram.Named(HistoryEventArgsNames.Victim)));
            Assert.Empty(Cases);
            Find.HistoryEventsManager.RecordEvent(new HistoryEvent(def, Ada.Named(HistoryEventArgsNames.Doer), Bram.Named(HistoryEventArgsNames.Victim)));
            Assert.Equal((Ada, Bram), (Cases.Single().offender, Cases.Single().victim));
        }

        [Fact]
        public void ABillDoneFilesItsRecipeItsPatientAndItsFirstProduct()
        {
            Building table = null;
            Start(map => table = Item<Building>("Table", new IntVec3(5, 0, 7)));
            AddLaw("Bill/CookMealSimple");
            AddLaw("Bill/@anySurgery");
            var tribalwear = new Bill_Production { recipe = DefDatabase<RecipeDef>.GetNamed("MakeTribalwear") };
            // Tribalwear is unwatched while cooking is; the meal at Ada's feet shows the bill was
            // finished.
            DoJob(Bram, new Job { def = JobDefOf.DoBill, targetA = table, bill = tribalwear });
            Assert.Empty(Cases);
            var cook = new Bill_Production { recipe = DefDatabase<RecipeDef>.GetNamed("CookMealSimple") };
            DoJob(Ada, new Job { def = JobDefOf.DoBill, targetA = table, bill = cook });
            var meal = Assert.Single(Cases);
            Assert.Equal(("Bill/CookMealSimple", Ada), (meal.actKey, meal.offender));
            Assert.Contains(Ada.Map.ThingsAt(Ada.Position), t => t.def.defName == "MealSimple");

            // The medical bill's giver is Cleo, so the surgery case under @anySurgery names her as
            // victim.
            var surgery = new Bill_Medical { recipe = DefDatabase<RecipeDef>.GetNamed("RemoveBodyPart"), billStack = new BillStack { billGiver = Cleo } };
            DoJob(Bram, new Job { def = JobDefOf.DoBill, targetA = Cleo, bill = surgery });
            Assert.Equal(("Bill/@anySurgery", Bram, Cleo), (Cases.Last().actKey, Cases.Last().offender, Cases.Last().victim));
        }

        [Fact]
        public void UsingAnItemFilesOneCaseAlsoWhenAnOverrideCallsTheBase()
        {
            Thing trainer = null, mechlink = null;
            Start(map =>
            {
                trainer = Item<ThingWithComps>("Neurotrainer", new IntVec3(5, 0, 9));
                mechlink = Item<ThingWithComps>("Mechlink", new IntVec3(6, 0, 9));
            });
            AddLaw("Used/Mechlink");
            // The neurotrainer is used up but unwatched; the mechlink makes Bram a mechanitor and
            // files one case, counted once.
            DoJob(Ada, JobMaker.MakeJob(JobDefOf.UseItem, trainer));
            Assert.True(trainer.Destroyed);
            Assert.Empty(Cases);
            DoJob(Bram, JobMaker.MakeJob(JobDefOf.UseItem, mechlink));
            Assert.True(Bram.IsMechanitor());
            var c = Assert.Single(Cases);
            Assert.Equal((Bram, 1), (c.offender, c.count));
        }
    }
}
