/*
 * Clicks each control in the mod settings window and checks the matching field on SyviToMod.S,
 * then checks the XML file written on close and what a new SyviToMod instance reads back from it.
 * The other tests start a game with laws and show how jail letters, player-order exemption and the
 * cooldown change which cases the mod opens and how it reports them. Settings are shared through
 * SyviToMod.S, so each test sets only what it needs after Start.
 */
using System.IO;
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
    /// <summary>The mod's settings window, its file, and what each setting does where the mod reads it.</summary>
    public class SettingsTests
    {
        /// <summary>
        /// Single fails the test unless exactly one SyviToMod is loaded.
        /// </summary>
        private static SyviToMod Mod => Loader.ModInstances.OfType<SyviToMod>().Single();

        [Fact]
        public void TheSettingsWindowSetsEachSettingWritesItOnCloseAndTheNextStartReadsItBack()
        {
            TestGame.Start();
            var s = SyviToMod.S;
            var window = new Dialog_ModSettings(Mod);
            Find.WindowStack.Add(window);
            // All five start on, so one click each turns them all off, as the next assert checks.
            foreach (var key in new[] { "SyviTo_SettingEnforceLaws", "SyviTo_SettingCaseMessages", "SyviTo_SettingJailLetters",
                         "SyviTo_SettingSubdueCatharsis", "SyviTo_SettingPlayerOrdersExempt" })
                Assert.True(Ui.Click(T(key), "checkbox"), key);
            Assert.False(s.enforceLaws || s.caseMessages || s.jailLetters || s.subdueRemovesCatharsis || s.playerOrdersExempt);
            Assert.True(Ui.Click(T("SyviTo_EnforcersWardensOnly"), "radio"));
            Assert.Equal(EnforcerMode.WardensOnly, s.enforcers);
            // The slider label shows the current value, one day; 3.6 is stored as the whole number
            // 4.
            Assert.True(Ui.SetSlider(T("SyviTo_SettingCooldownDays", 1), 3.6f));
            Assert.Equal(4, s.cooldownDays);
            // 1000 is held to the upper limit of 360 days.
            Assert.True(Ui.SetSlider(T("SyviTo_SettingKeepClosedDays", 60), 1000f));
            Assert.Equal(360, s.keepClosedDays);

            Assert.Contains("Laws", Ui.Texts());
            // The Laws tab disappears and returns at once, without closing the window.
            Ui.Click(T("SyviTo_SettingShowTab"), "checkbox");
            Assert.DoesNotContain("Laws", Ui.Texts());
            Ui.Click(T("SyviTo_SettingShowTab"), "checkbox");
            Assert.Contains("Laws", Ui.Texts());

            // Closing writes the file; the test then edits the cooldown to 9 in it by hand.
            Ui.Close(window);
            var file = Directory.GetFiles(Loader.ConfigFolder, "Mod_SyviTo_*.xml").Single();
            Assert.Contains("<cooldownDays>4</cooldownDays>", File.ReadAllText(file));
            File.WriteAllText(file, File.ReadAllText(file).Replace("<cooldownDays>4</cooldownDays>", "<cooldownDays>9</cooldownDays>"));
            var next = new SyviToMod(Mod.Content);
            // The 9 written by hand is read back as 7, while the other values come back as the
            // window set them.
            Assert.Equal((7, 360, false, EnforcerMode.WardensOnly), (SyviToMod.S.cooldownDays, SyviToMod.S.keepClosedDays, SyviToMod.S.enforceLaws, SyviToMod.S.enforcers));

            Find.WindowStack.Add(new Dialog_ModSettings(next));
            // Reset restores the defaults: one day, 60 days, enforcement on, wardens first.
            Ui.Click(T("SyviTo_SettingsReset"), "button");
            Assert.Equal((1, 60, true, EnforcerMode.WardensFirst), (SyviToMod.S.cooldownDays, SyviToMod.S.keepClosedDays, SyviToMod.S.enforceLaws, SyviToMod.S.enforcers));
            // Removing the file lets later tests start from the defaults.
            File.Delete(file);
        }

        [Fact]
        public void JailLettersOffPostTheJailingAsAMessage()
        {
            Start(map => World.PrisonerBed(new IntVec3(12, 0, 5)));
            // With letters off, jailing leaves the letter stack empty and posts the same text as a
            // message.
            SyviToMod.S.jailLetters = false;
            AddLaw("Interaction/Insult", punishment: "Jail", days: 2);
            Bram.interactions.TryInteractWith(Cleo, InteractionDefOf.Insult);
            var c = Cases.Single();
            World.TickUntil(() => c.status == CaseStatus.Jailed, 300);
            Assert.Empty(Find.LetterStack.letters);
            Assert.Equal(T("SyviTo_LetterJailedText", "Bram", "2 days", "Insult", Sentences.ReleaseDate(c)), Last);
        }

        [Fact]
        public void PlayerOrdersAreExemptOnlyWhileTheSettingIsOn()
        {
            Thing beer = null, more = null;
            Start(map =>
            {
                beer = Item<Thing>("Beer", new IntVec3(5, 0, 8));
                more = Item<Thing>("Beer", new IntVec3(6, 0, 8));
            });
            AddLaw("Ate/@anyDrug");
            AddLaw("Break/Tantrum", LawStage.Planning);
            // A player-forced job and a drafted pawn's break both count as player orders, so
            // neither opens a case while the exemption is on.
            var ordered = JobMaker.MakeJob(JobDefOf.Ingest, beer);
            ordered.playerForced = true;
            DoJob(Ada, ordered);
            Bram.drafted = true;
            Break(Bram, "Tantrum");
            Assert.Empty(Cases);

            // With the exemption off, the same two acts each open a case.
            SyviToMod.S.playerOrdersExempt = false;
            var again = JobMaker.MakeJob(JobDefOf.Ingest, more);
            again.playerForced = true;
            DoJob(Ada, again);
            Cleo.drafted = true;
            Break(Cleo, "Tantrum");
            Assert.Equal(new[] { "Ate/@anyDrug", "Break/Tantrum" }, Cases.Select(c => c.actKey));
        }

        [Fact]
        public void ARepeatWithinTheCooldownJoinsTheLastCaseAndWithNoneOpensANewOne()
        {
            Start();
            AddLaw("Interaction/Insult");
            Ada.interactions.TryInteractWith(Bram, InteractionDefOf.Insult);
            // An hour later is inside the default one-day cooldown, so the repeat raises the count
            // of the existing case instead.
            World.Tick(GenDate.TicksPerHour);
            Ada.interactions.TryInteractWith(Bram, InteractionDefOf.Insult);
            Assert.Equal(2, Cases.Single().count);
            World.Tick(GenDate.TicksPerDay);
            Ada.interactions.TryInteractWith(Bram, InteractionDefOf.Insult);
            Assert.Equal(2, Cases.Count);
            // A zero cooldown makes even an immediate repeat open a new case.
            SyviToMod.S.cooldownDays = 0;
            Ada.interactions.TryInteractWith(Bram, InteractionDefOf.Insult);
            Assert.Equal(3, Cases.Count);
        }
    }
}
