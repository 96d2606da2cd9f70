/*
 * Plays whole jail cases through the game's ticks. An insult or a fire-starting break under a jail
 * law files a case, a colonist arrests or subdues the offender and takes him to a prisoner bed,
 * and later sweeps close the case by release, death, escape, repeal or time served. The Jailed
 * helper adds an insult law only while the lawbook is empty, so repeated calls reuse it. Tests
 * read case state from its status, waitReason, outcome and tick fields, and what the player sees
 * from letters and messages.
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
    /// <summary>Jail from the arrest to the release, as the game runs.</summary>
    public class JailTests
    {
        private static Building_Bed near, far;

        private static void StartWithBeds(System.Action<Map> more = null) => Start(map =>
        {
            near = World.PrisonerBed(new IntVec3(12, 0, 5));
            far = World.PrisonerBed(new IntVec3(30, 0, 30));
            more?.Invoke(map);
        });

        /// <summary>The offender insults someone under a jail law, and the game runs until he is jailed.</summary>
        private static LawCase Jailed(Pawn offender, Pawn victim, int days = 2)
        {
            if (Lawbook.Laws.Count == 0) AddLaw("Interaction/Insult", punishment: "Jail", days: days);
            Assert.True(offender.interactions.TryInteractWith(victim, InteractionDefOf.Insult));
            var c = Cases.Last();
            // Fails with the case and its wait reason in the message, so a stuck arrest shows why.
            Assert.True(World.TickUntil(() => c.status == CaseStatus.Jailed, 300), c + " " + c.waitReason);
            return c;
        }

        /// <summary>
        /// The condition never holds, so this runs to the next multiple of SentenceInterval. With
        /// an interval of 250 at tick 1100 it runs 150 ticks, and at tick 1250 it runs a full 250
        /// rather than none.
        /// </summary>
        private static void SentenceSweep() => World.TickUntil(() => false, Enforcement.SentenceInterval - Find.TickManager.TicksGame % Enforcement.SentenceInterval);

        [Fact]
        public void JailArrestsTheOffenderToTheNearestPrisonBedAndHoldsHim()
        {
            StartWithBeds();
            AddLaw("Interaction/Insult", punishment: "Jail", days: 2);
            Bram.interactions.TryInteractWith(Cleo, InteractionDefOf.Insult);
            World.Tick();
            var c = Cases.Single();
            // One tick after the insult the case is being enforced, with Ada arresting Bram and
            // taking him to the near bed.
            Assert.Equal((CaseStatus.Enforcing, JobDefOf.Arrest, Bram), (c.status, Ada.CurJobDef, Ada.CurJob.targetA.Pawn));
            Assert.Equal(near, Ada.CurJob.targetB.Thing);
            // Bram's guilt is set to last at least the renewal span for this case, less the one
            // tick that has passed.
            Assert.True(Bram.guilt.TicksUntilInnocent >= JailFlow.RenewalTicks(c) - 1);

            Assert.True(World.TickUntil(() => c.status == CaseStatus.Jailed, 300));
            Assert.True(Bram.IsPrisonerOfColony);
            Assert.Equal(near, Bram.ownership.OwnedBed);
            // The release tick counts the sentence's days from the capture, not from the insult.
            Assert.Equal(c.captureTick + 2 * GenDate.TicksPerDay, c.releaseTick);
            var letter = Find.LetterStack.letters.Single();
            Assert.Equal(T("SyviTo_LetterJailedText", "Bram", "2 days", "Insult", Sentences.ReleaseDate(c)), letter.text);
            // The MaintainOnly mode is not set at the moment of jailing, but it is within two
            // further ticks.
            Assert.NotEqual(PrisonerInteractionModeDefOf.MaintainOnly, Bram.guest.ExclusiveInteractionMode);
            World.Tick(2);
            Assert.Equal(PrisonerInteractionModeDefOf.MaintainOnly, Bram.guest.ExclusiveInteractionMode);
        }

        [Fact]
        public void ABedAnotherPawnReservedIsTakenOnlyWhenNoFreeOneIsLeft()
        {
            StartWithBeds();
            AddLaw("Interaction/Insult", punishment: "Jail", days: 2);
            // Cleo's reservation keeps the near bed from the arrest, so Ada heads for the far one.
            Cleo.Reserve(near, JobMaker.MakeJob(JobDefOf.Wait));
            Bram.interactions.TryInteractWith(Cleo, InteractionDefOf.Insult);
            World.Tick();
            Assert.Equal(far, Ada.CurJob.targetB.Thing);
            Ada.jobs.EndCurrentJob(JobCondition.InterruptForced);
            // With both beds reserved, the next sweep leaves the case waiting with the Reserved
            // reason.
            Cleo.Reserve(far, JobMaker.MakeJob(JobDefOf.Wait));
            World.Tick(Enforcement.SweepInterval);
            Assert.Equal("SyviTo_Wait_Reserved", Cases.Single().waitReason);
        }

        [Fact]
        public void ADownedOffenderIsCapturedAndSubdueThenJailBeatsHimDownFirst()
        {
            Building stool = null;
            StartWithBeds(map => stool = Item<Building>("Stool", new IntVec3(6, 0, 6)));
            // Positional arguments: the DidIt stage, no option, the SubdueThenJail punishment and
            // 3 days.
            AddLaw("Break/FireStartingSpree", LawStage.DidIt, null, "SubdueThenJail", 3);
            Break(Bram, "FireStartingSpree");
            new Verb_Ignite { caster = Bram }.TryStartCastOn(stool);
            World.Tick();
            Assert.Equal(SyviToDefOf.SyviTo_Subdue, Ada.CurJobDef);
            Assert.True(World.TickUntil(() => Bram.Downed, 3000));
            World.Tick();
            Assert.Equal(JobDefOf.Capture, Ada.CurJobDef);
            var c = Cases.Single();
            Assert.True(World.TickUntil(() => c.status == CaseStatus.Jailed, 300));
            // After capture the case's active punishment has become Jail, and the 3 days run from
            // the capture tick.
            Assert.Equal((3 * GenDate.TicksPerDay, "Jail"), (c.releaseTick - c.captureTick, c.activePunishment));
        }

        [Fact]
        public void TheSentenceEndsAsTheColonyLetsThePrisonerGoOrAsHeGetsAway()
        {
            Pawn dax = null, eve = null;
            StartWithBeds(map =>
            {
                dax = World.Colonist("Dax", new IntVec3(8, 0, 5));
                eve = World.Colonist("Eve", new IntVec3(9, 0, 5));
                World.PrisonerBed(new IntVec3(14, 0, 5));
                World.PrisonerBed(new IntVec3(16, 0, 5));
            });
            var early = Jailed(Bram, Ada);
            var served = Jailed(Cleo, Ada);
            var held = Jailed(dax, Ada);
            var dies = Jailed(eve, Ada);

            // A release by the colony before the sentence is up closes the case as ReleasedEarly
            // at the next sweep.
            GenGuest.PrisonerRelease(Bram);
            SentenceSweep();
            Assert.Equal("ReleasedEarly", early.outcome);
            eve.Kill();
            SentenceSweep();
            Assert.Equal("Died", dies.outcome);

            // Runs at most three days, enough to pass the two-day release tick.
            World.TickUntil(() => Find.TickManager.TicksGame >= served.releaseTick, 3 * GenDate.TicksPerDay);
            SentenceSweep();
            // Once the time is served, the sweep sets the prisoner to Release and posts a message.
            // The case closes as Served only after the colony has actually let Cleo go.
            Assert.Equal(PrisonerInteractionModeDefOf.Release, Cleo.guest.ExclusiveInteractionMode);
            Assert.Contains(Messages.Recorded, m => m.text == T("SyviTo_MsgSentenceServed", "Cleo"));
            GenGuest.PrisonerRelease(Cleo);
            SentenceSweep();
            Assert.Equal(("Served", T("SyviTo_MsgBackAtWork", "Cleo")), (served.outcome, Last));

            // Dax is left unreleased; a day later the sweep closes his case as Served, and he is
            // no longer a prisoner.
            Assert.Equal(CaseStatus.Jailed, held.status);
            World.Tick(GenDate.TicksPerDay);
            SentenceSweep();
            Assert.Equal(("Served", false), (held.outcome, dax.IsPrisoner));
        }

        [Fact]
        public void AnEscapeEndsAsEscapedAndLeavingTheFactionAsGone()
        {
            StartWithBeds();
            var fled = Jailed(Bram, Ada);
            var left = Jailed(Cleo, Ada);
            GuestUtility.Notify_PrisonerEscaped(Bram);
            Bram.DeSpawn();
            GenGuest.PrisonerRelease(Cleo);
            Cleo.SetFaction(Find.FactionManager.Add("Outlanders", false));
            SentenceSweep();
            // An escape closes as Escaped, and an offender now in another faction closes as
            // OffenderGone.
            Assert.Equal(("Escaped", "OffenderGone"), (fled.outcome, left.outcome));
        }

        [Fact]
        public void RepealingTheLawReleasesAPrisonerAndCallsOffAnArrestGivingTheBedBack()
        {
            Building_Bed own = null;
            StartWithBeds(map => own = World.Spawn<Building_Bed>("Bed", new IntVec3(2, 0, 2)));
            Cleo.ownership.ClaimBedIfNonMedical(own);
            var jailed = Jailed(Bram, Ada);
            OpenLaws();
            Ui.Click(T("SyviTo_DeleteLaw"), "imageButton");
            // Deleting a law that a jailed prisoner's case cites adds a second paragraph to the
            // confirmation, counting the jailed.
            Assert.Equal(T("SyviTo_DeleteConfirm", "Interaction: Insult", 1) + "\n\n" + T("SyviTo_DeleteConfirmJailed", 1),
                Assert.IsType<Dialog_MessageBox>(Top).text);
            Ui.Confirm();
            // Repealing releases the jailed prisoner by setting Release mode, and it closes his
            // case as Repealed.
            Assert.Equal(("Repealed", PrisonerInteractionModeDefOf.Release), (jailed.outcome, Bram.guest.ExclusiveInteractionMode));
            Assert.Equal(T("SyviTo_MsgRepealedRelease", "Bram"), Last);

            AddLaw("Interaction/Insult", punishment: "Jail", days: 2);
            Cleo.interactions.TryInteractWith(Ada, InteractionDefOf.Insult);
            var arrest = Cases.Last();
            // Stops while Ada is carrying Cleo, so the repeal lands mid-arrest, after the arrest
            // has given her the far bed.
            World.TickUntil(() => Ada.carryTracker.CarriedThing == Cleo, 100);
            Assert.Equal(far, Cleo.ownership.OwnedBed);
            Ui.Click(T("SyviTo_DeleteLaw"), "imageButton");
            Ui.Confirm();
            // The repeal ends Ada's job, gives Cleo her own bed back and leaves her spawned on the
            // map.
            Assert.Equal(("Repealed", own, null), (arrest.outcome, Cleo.ownership.OwnedBed, Ada.CurJob));
            Assert.True(Cleo.Spawned);
        }

        [Fact]
        public void AnArrestWaitsForABedAnEnforcerSafetyAndAnOffenderItCanTake()
        {
            Start();
            AddLaw("Interaction/Insult", punishment: "Jail", days: 2);
            Bram.interactions.TryInteractWith(Cleo, InteractionDefOf.Insult);
            var c = Cases.Single();
            // With no prisoner bed, two sweeps give the NoBed reason but only one letter.
            World.Tick(Enforcement.SweepInterval * 2);
            Assert.Equal(("SyviTo_Wait_NoBed", 1), (c.waitReason, Find.LetterStack.letters.Count));

            // The bed is looked for again each hour: by then a raider is about.
            World.PrisonerBed(new IntVec3(12, 0, 5));
            var raider = GenSpawn.Spawn(World.MakePawn("Raider", Find.FactionManager.Add("Pirates", true)), new IntVec3(40, 0, 40), World.Map);
            World.Tick(Enforcement.SweepInterval);
            Assert.Equal("SyviTo_Wait_NoBed", c.waitReason);
            // The reason changes within one SentenceInterval, and by then it is Danger because of
            // the raider.
            World.TickUntil(() => c.waitReason != "SyviTo_Wait_NoBed", Enforcement.SentenceInterval);
            Assert.Equal("SyviTo_Wait_Danger", c.waitReason);
            raider.DeSpawn();
            // Each later step removes the last blocker and adds the next: a hostile break,
            // carrying a pawn, being off the map, all other colonists drafted, then none left
            // alive.
            Break(Bram, "Berserk");
            World.Tick(Enforcement.SweepInterval);
            Assert.Equal("SyviTo_Wait_HostileBreak", c.waitReason);
            Bram.MentalState.RecoverFromState();
            var dax = World.Colonist("Dax", new IntVec3(20, 0, 20));
            Bram.carryTracker.TryStartCarry(dax);
            World.Tick(Enforcement.SweepInterval);
            Assert.Equal("SyviTo_Wait_Carrying", c.waitReason);
            Bram.carryTracker.DropCarriedThing();
            Bram.DeSpawn();
            World.Tick(Enforcement.SweepInterval);
            Assert.Equal("SyviTo_Wait_Away", c.waitReason);
            GenSpawn.Spawn(Bram, new IntVec3(6, 0, 5), World.Map);
            foreach (var p in new[] { Ada, Cleo, dax }) p.drafted = true;
            World.Tick(Enforcement.SweepInterval);
            // Busy sends no new letter; with every possible enforcer dead, NoEnforcer brings the
            // second.
            Assert.Equal(("SyviTo_Wait_Busy", 1), (c.waitReason, Find.LetterStack.letters.Count));
            foreach (var p in new[] { Ada, Cleo, dax }) p.Kill();
            World.Tick(Enforcement.SweepInterval * 2);
            Assert.Equal(("SyviTo_Wait_NoEnforcer", 2), (c.waitReason, Find.LetterStack.letters.Count));
        }

        [Fact]
        public void TheOffendersOwnReservingJobEndsFirstAndAPrisonerAlreadyJailedClosesTheCase()
        {
            Thing berries = null;
            StartWithBeds(map => berries = Item<Thing>("RawBerries", new IntVec3(30, 0, 5)));
            AddLaw("Interaction/Insult", punishment: "Jail", days: 2);
            Bram.interactions.TryInteractWith(Cleo, InteractionDefOf.Insult);
            // Bram's own ingest job holds a reservation on the berries.
            Bram.jobs.StartJob(JobMaker.MakeJob(JobDefOf.Ingest, berries));
            Assert.True(Bram.Map.reservationManager.IsReservedByAnyoneOf(berries));
            // The first tick ends Bram's job, which frees the berries and leaves him with no
            // current job.
            World.Tick();
            Assert.False(Bram.Map.reservationManager.IsReservedByAnyoneOf(berries));
            Assert.Null(Bram.CurJob);

            Cleo.interactions.TryInteractWith(Bram, InteractionDefOf.Insult);
            // Cleo is captured by other means before the tick, so the case closes as
            // AlreadyPrisoner with a message instead of an arrest.
            Cleo.guest.CapturedBy(Faction.OfPlayer, Ada);
            World.Tick();
            Assert.Equal(("AlreadyPrisoner", T("SyviTo_MsgAlreadyPrisoner", "Cleo")), (Cases.Last().outcome, Last));
        }

        [Fact]
        public void ARoleHolderOrAMechanitorWaitsOnHoldUntilArrestNowOnTheCasesPage()
        {
            StartWithBeds();
            // Role holders need Ideology and mechanitors Biotech, so both are turned on for this
            // test.
            ModsConfig.IdeologyActive = ModsConfig.BiotechActive = true;
            var ideo = new Ideo { name = "Truth" };
            ideo.roles[Bram] = new Precept_Role { label = "leader" };
            Bram.Ideo = ideo;
            Cleo.mechanitor.hasMechlink = true;
            Cleo.mechanitor.controlledPawns.Add(World.MakePawn("Mech", Faction.OfPlayer));
            AddLaw("Interaction/Insult", punishment: "Jail", days: 2);
            Bram.interactions.TryInteractWith(Ada, InteractionDefOf.Insult);
            Cleo.interactions.TryInteractWith(Ada, InteractionDefOf.Insult);
            World.Tick(Enforcement.SweepInterval);
            // Both cases wait on hold. Each letter's second paragraph gives the hold reason: a
            // role for Bram, controlled mechs for Cleo.
            Assert.All(Cases, c => Assert.Equal("SyviTo_Wait_Hold", c.waitReason));
            Assert.Equal(new[] { T("SyviTo_HoldRole", "Bram"), T("SyviTo_HoldMechs", "Cleo") },
                Find.LetterStack.letters.Select(l => l.text.Split("\n\n")[1]));

            OpenLaws("SyviTo_TabCases");
            // The first Arrest now button carries Cleo's hold reason in its tooltip, though her
            // case was filed second.
            var button = Ui.Frame().First(e => e.text == T("SyviTo_ArrestNow"));
            Assert.Equal(T("SyviTo_ArrestNowTip", T("SyviTo_HoldMechs", "Cleo")), button.Tooltip);
            Ui.ClickAt(button.rect.center, button.window);
            Assert.Equal((CaseStatus.Enforcing, Cleo), (Cases[1].status, Ada.CurJob.targetA.Pawn));
            Assert.Equal(CaseStatus.Open, Cases[0].status);
        }

        [Fact]
        public void ASlaveIsSubduedInABreakAndOtherwiseWarned()
        {
            Building stool = null;
            StartWithBeds(map => stool = Item<Building>("Stool", new IntVec3(6, 0, 6)));
            ModsConfig.IdeologyActive = true;
            Bram.guest.SetGuestStatus(Faction.OfPlayer, GuestStatus.Slave);
            Cleo.guest.SetGuestStatus(Faction.OfPlayer, GuestStatus.Slave);
            AddLaw("Break/FireStartingSpree", LawStage.DidIt, null, "Jail", 3);
            AddLaw("Interaction/Insult", punishment: "Jail", days: 2);
            Break(Bram, "FireStartingSpree");
            new Verb_Ignite { caster = Bram }.TryStartCastOn(stool);
            Cleo.interactions.TryInteractWith(Ada, InteractionDefOf.Insult);
            World.Tick();
            // The slave in a break is subdued even under a Jail law. The slave who only insulted
            // is warned, and her case closes as Warned.
            Assert.Equal((SyviToDefOf.SyviTo_Subdue, Bram), (Ada.CurJobDef, Ada.CurJob.targetA.Pawn));
            Assert.Equal(("Warned", T("SyviTo_MsgWarnedSlave", "Cleo")), (Cases[1].outcome, Last));
        }
    }
}
