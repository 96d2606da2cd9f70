/*
 * Files cases through game events, then ticks the world and checks each case's status, outcome and
 * active punishment. It also checks the pawns' jobs, guilt, injuries and memories and the messages
 * recorded. Settings on SyviToMod.S are switched inside tests to change messages, enforcement, the
 * enforcer pool and whether a subdue removes catharsis. Enforcers.PickFrom is called directly to
 * check which colonist a case gets, and ticking Enforcement.SweepInterval lets a sweep close cases
 * whose offender or break has gone.
 */
using System.Linq;
using Host;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;
using static SyviTo.Tests.Acts;
using static SyviTo.Tests.Screen;

namespace SyviTo.Tests
{
    /// <summary>A filed case carried to its end by its punishment as the game ticks.</summary>
    public class EnforcementTests
    {
        /// <summary>
        /// Looked up by name to check whether the subdued pawn keeps the Catharsis memory.
        /// </summary>
        private static ThoughtDef Catharsis => DefDatabase<ThoughtDef>.GetNamed("Catharsis");

        private static bool Subduing(Pawn p) => p.CurJobDef == SyviToDefOf.SyviTo_Subdue;

        [Fact]
        public void APunishmentStartsOnTheNextTickAndTheCaseIsAnnouncedOnlyWithMessagesOn()
        {
            Start();
            AddLaw("Interaction/Insult");
            Ada.interactions.TryInteractWith(Bram, InteractionDefOf.Insult);
            var c = Cases.Single();
            Assert.Equal(CaseStatus.Open, c.status);
            Assert.Empty(Messages.Recorded);
            // The case was filed Open with no message; the Warn runs on this tick, closing it as
            // Warned and posting the filing message with the punishment in lower case.
            World.Tick();
            Assert.Equal((CaseStatus.Closed, "Warned"), (c.status, c.outcome));
            Assert.Equal(T("SyviTo_CaseFiled", "Ada", "Insult", "Did it", "warn"), Last);

            // With case messages off, the next case is still warned, but no second message is
            // recorded.
            SyviToMod.S.caseMessages = false;
            Bram.interactions.TryInteractWith(Cleo, InteractionDefOf.Insult);
            World.Tick();
            Assert.Equal("Warned", Cases.Last().outcome);
            Assert.Single(Messages.Recorded);
        }

        [Fact]
        public void GuiltyGivesGuiltForTheLawsDaysKeepsALongerOneAndClosesTheCase()
        {
            Start();
            AddLaw("Interaction/Insult", punishment: "Guilty", days: 2);
            // Bram already has 5 days of guilt. After one tick Ada gets exactly the law's 2 days,
            // while Bram keeps his longer guilt less the one tick that passed.
            Bram.guilt.Notify_Guilty(5 * GenDate.TicksPerDay);
            Ada.interactions.TryInteractWith(Cleo, InteractionDefOf.Insult);
            Bram.interactions.TryInteractWith(Cleo, InteractionDefOf.Insult);
            World.Tick();
            Assert.Equal(2 * GenDate.TicksPerDay, Ada.guilt.TicksUntilInnocent);
            Assert.Equal(5 * GenDate.TicksPerDay - 1, Bram.guilt.TicksUntilInnocent);
            Assert.All(Cases, c => Assert.Equal("Guilty", c.outcome));
        }

        [Fact]
        public void GuiltyBesideARunningSubdueLeavesTheCaseOpen()
        {
            Building stool = null;
            Start(map => stool = Item<Building>("Stool", new IntVec3(6, 0, 6)));
            AddLaw("Break/FireStartingSpree", LawStage.Planning, null, "Subdue");
            // The Planning case starts a subdue. The fire moves it to DidIt, whose Guilty law
            // gives 3 days, but the case stays Enforcing with Subdue active.
            AddLaw("Break/FireStartingSpree", LawStage.DidIt, null, "Guilty", 3);
            Break(Bram, "FireStartingSpree");
            World.Tick();
            Assert.True(Subduing(Ada));
            new Verb_Ignite { caster = Bram }.TryStartCastOn(stool);
            World.Tick();
            var c = Cases.Single();
            Assert.Equal(3 * GenDate.TicksPerDay, Bram.guilt.TicksUntilInnocent);
            Assert.Equal((CaseStatus.Enforcing, "Subdue"), (c.status, c.activePunishment));
        }

        [Fact]
        public void WithEnforcementOffACaseIsAnnouncedAndClosedAndARunningSubdueStops()
        {
            Start();
            AddLaw("Interaction/Insult");
            AddLaw("Break/FireStartingSpree", LawStage.Planning, null, "Subdue");
            Break(Bram, "FireStartingSpree");
            World.Tick();
            Assert.True(Subduing(Ada));

            // With enforcement off, a new case closes as NotEnforced yet is still announced.
            // Within one sweep the running subdue case closes the same way and Ada stops.
            SyviToMod.S.enforceLaws = false;
            Cleo.interactions.TryInteractWith(Ada, InteractionDefOf.Insult);
            World.Tick();
            Assert.Equal("NotEnforced", Cases.Last().outcome);
            Assert.Equal(T("SyviTo_CaseFiled", "Cleo", "Insult", "Did it", "warn"), Last);
            World.TickUntil(() => Cases[0].IsClosed, Enforcement.SweepInterval);
            Assert.Equal("NotEnforced", Cases[0].outcome);
            Assert.False(Subduing(Ada));
        }

        [Fact]
        public void SweepsCloseTheCasesOfOffendersGoneForGoodAndOfBreaksThatEnded()
        {
            Start();
            // A punishment that isn't loaded: its cases are only listed.
            AddLaw("Break/Tantrum", LawStage.Planning, null, "Flog");
            Break(Ada, "Tantrum");
            Break(Bram, "Tantrum");
            Break(Cleo, "Tantrum");
            World.Tick();
            Assert.All(Cases, c => Assert.False(c.IsClosed));
            // No case under the unloaded punishment closes, and the log names that punishment.
            Assert.Contains(Log.Entries, e => e.text.Contains("names the punishment Flog, which isn't loaded"));

            // Ada dead with no corpse and Cleo discarded count as gone, and Bram's recovery as a
            // break ended; the outcomes follow the filing order of Ada, Bram and Cleo.
            Ada.Kill();
            Ada.Corpse.Destroy();
            Bram.MentalState.RecoverFromState();
            Cleo.Discard();
            World.Tick(Enforcement.SweepInterval);
            Assert.Equal(new[] { "OffenderGone", "BreakEnded", "OffenderGone" }, Cases.Select(c => c.outcome));
        }

        [Fact]
        public void TheEnforcerIsAnAbleFreeColonistWardensFirstThenTheNearest()
        {
            Pawn far = null, near = null, dax = null;
            Start(map =>
            {
                far = World.Colonist("Far", new IntVec3(40, 0, 40), warden: true);
                near = World.Colonist("Near", new IntVec3(26, 0, 5));
                dax = World.Colonist("Dax", new IntVec3(30, 0, 5));
            });
            // Ada's Warden priority of 0 leaves Far as the warden picked first.
            Ada.workSettings.SetPriority(WorkTypeDefOf.Warden, 0);
            AddLaw("Break/FireStartingSpree", LawStage.Planning, null, "Subdue");
            Break(dax, "FireStartingSpree");
            var c = Cases.Single();
            var colonists = dax.Map.mapPawns.FreeColonistsSpawned;
            Assert.Equal(far, Enforcers.PickFrom(c, EnforcerNeed.Subdue, colonists, out _));
            // With Far drafted, Near at (26,5) is 4 cells from Dax, closer than Ada at 25.
            far.drafted = true;
            Assert.Equal(near, Enforcers.PickFrom(c, EnforcerNeed.Subdue, colonists, out _));
            // With Near asleep, Bram in a mental state and Cleo unable to do violence, Ada is
            // left; as a child she is out too, and the reason is the busy key.
            near.asleep = true;
            Bram.mindState.mentalStateHandler.TryStartMentalState(DefDatabase<MentalStateDef>.GetNamed("Wander_Sad"));
            Cleo.disabledWorkTags = WorkTags.Violent;
            Assert.Equal(Ada, Enforcers.PickFrom(c, EnforcerNeed.Subdue, colonists, out _));
            Ada.developmentalStage = DevelopmentalStage.Child;
            Assert.Null(Enforcers.PickFrom(c, EnforcerNeed.Subdue, colonists, out var why));
            Assert.Equal("SyviTo_Wait_Busy", why);
            // An arrest needs no violence, so Cleo is picked for it.
            Assert.Equal(Cleo, Enforcers.PickFrom(c, EnforcerNeed.Arrest, colonists, out _));

            // Only wardens when the setting says so; the case's own enforcer is kept while able.
            far.drafted = false;
            near.asleep = false;
            // WardensOnly picks Far again; under WardensFirst the case's own able enforcer, Near,
            // is kept over the warden.
            SyviToMod.S.enforcers = EnforcerMode.WardensOnly;
            Assert.Equal(far, Enforcers.PickFrom(c, EnforcerNeed.Subdue, colonists, out _));
            SyviToMod.S.enforcers = EnforcerMode.WardensFirst;
            c.enforcer = near;
            Assert.Equal(near, Enforcers.PickFrom(c, EnforcerNeed.Subdue, colonists, out _));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ASubdueBringsTheOffenderDownWithBlowsThatLeaveHeadNeckAndHalfOfEachPartAlone(bool catharsisDropped)
        {
            Start();
            // The setting decides whether Bram loses his Catharsis memory, which is checked at the
            // end.
            SyviToMod.S.subdueRemovesCatharsis = catharsisDropped;
            AddLaw("Break/FireStartingSpree", LawStage.Planning, null, "Subdue");
            Break(Bram, "FireStartingSpree");
            World.Tick();
            var driver = Assert.IsType<JobDriver_Subdue>(Ada.jobs.curDriver);
            Assert.True(World.TickUntil(() => Cases[0].IsClosed, 3000));

            var c = Cases[0];
            Assert.Equal((true, false, "Subdued"), (Bram.Downed, Bram.Dead, c.outcome));
            Assert.Equal(T("SyviTo_MsgSubdued", "Bram", "Ada"), Last);
            // Two or more blows, and no more than MaxHits, bring him down alive.
            Assert.InRange(Ada.drawer.meleeAttacks, 2, JobDriver_Subdue.MaxHits);
            var injuries = Bram.health.hediffSet.hediffs.OfType<Hediff_Injury>().ToList();
            // Each injury is blunt and on an outer part outside head and neck, and it leaves the
            // part at or above its floor, with 0.001 allowed for float rounding.
            Assert.All(injuries, h =>
            {
                Assert.Equal(DamageDefOf.Blunt.hediff, h.def);
                Assert.Equal(BodyPartDepth.Outside, h.Part.depth);
                Assert.False(SubdueHits.InHeadOrNeck(Bram, h.Part));
                Assert.True(SubdueHits.PartHealth(Bram, h.Part) >= SubdueHits.Floor(Bram, h.Part) - 0.001f);
            });
            Assert.Equal(catharsisDropped, !Bram.needs.mood.thoughts.memories.Memories.Any(m => m.def == Catharsis));
        }

        [Fact]
        public void TheEnforcerGivesUpAfterThreePainlessBlowsOrFortyBlows()
        {
            Pawn giant = null;
            Start(map => giant = GenSpawn.Spawn(World.MakePawn("Goliath", Faction.OfPlayer, "Giant"), new IntVec3(5, 0, 6), map));
            // Each outer part of Cleo gets an old wound sized to its health minus its floor,
            // leaving it exactly at the floor.
            foreach (var part in Cleo.health.hediffSet.GetNotMissingParts(BodyPartHeight.Undefined, BodyPartDepth.Outside))
            {
                var old = (Hediff_Injury)HediffMaker.MakeHediff(DefDatabase<HediffDef>.GetNamed("OldWound"), Cleo, part);
                old.Severity = SubdueHits.PartHealth(Cleo, part) - SubdueHits.Floor(Cleo, part);
                Cleo.health.AddHediff(old);
            }
            AddLaw("Break/FireStartingSpree", LawStage.Planning, null, "Subdue");
            Break(Cleo, "FireStartingSpree");
            World.TickUntil(() => Cases[0].IsClosed, 400);
            // Every part is at its floor: no blow lands, and after three the enforcer gives up.
            Assert.Equal(("NotSubdued", 0), (Cases[0].outcome, Ada.drawer.meleeAttacks));
            Assert.Equal(T("SyviTo_MsgSubdueGaveUp", "Cleo", "Ada"), Last);

            // The bound of forty hit intervals plus 100 ticks gives the blow cap room to close the
            // giant's case, and he is still standing at the end.
            Break(giant, "FireStartingSpree");
            World.TickUntil(() => Cases[1].IsClosed, 40 * JobDriver_Subdue.HitIntervalTicks + 100);
            Assert.Equal("NotSubdued", Cases[1].outcome);
            Assert.False(giant.Downed);
        }

        [Fact]
        public void ABreakThatEndsFirstClosesAPlanningCaseAndWarnsForADoneAct()
        {
            Building stool = null;
            Start(map => stool = Item<Building>("Stool", new IntVec3(6, 0, 6)));
            AddLaw("Break/FireStartingSpree", LawStage.DidIt, null, "Subdue");
            AddLaw("Break/CorpseObsession", LawStage.Planning, null, "Subdue");

            // Bram's fire makes a DidIt case under the Subdue law, while Cleo's break files at
            // Planning.
            Break(Bram, "FireStartingSpree");
            new Verb_Ignite { caster = Bram }.TryStartCastOn(stool);
            Break(Cleo, "CorpseObsession");
            World.Tick(2);
            // With both breaks ended by hand, the done act closes as Warned with its message and
            // the planned one as BreakEnded.
            Bram.MentalState.RecoverFromState();
            Cleo.MentalState.RecoverFromState();
            World.Tick(Enforcement.SweepInterval);
            Assert.Equal(new[] { "Warned", "BreakEnded" }, Cases.Select(c => c.outcome));
            Assert.Contains(Messages.Recorded, m => m.text == T("SyviTo_MsgWarnedAfterBreak", "Bram"));
        }
    }
}
