/*
 * Drives the Laws tab through the screen helpers. The starter lawbook is loaded by clicking its
 * button, then each test clicks, chooses from or types into one row's controls and reads the
 * changed Law straight from the lawbook. Rows are found by index, so a deletion shifts the rows
 * below it up by one. A refused choice shows up as an unchanged law, a message naming the row that
 * already holds it, and LawbookUi.FocusLawId pointing at that row.
 */
using System.Linq;
using Host;
using RimWorld;
using Verse;
using Xunit;
using static SyviTo.Tests.Screen;

namespace SyviTo.Tests
{
    /// <summary>A lawbook row's controls, clicked, chosen from and typed into in the Laws tab.</summary>
    public class LawRowTests
    {
        // The starter rows, in book order.
        private const int BingePlanning = 0, BingeDidIt = 1, FirePlanning = 2, FireDidIt = 3, SocialFight = 5, Insult = 6;

        private static void StartWithStarterBook(System.Action<Map> setup = null)
        {
            TestGame.Start(setup);
            OpenLaws();
            Ui.Click(T("SyviTo_StarterLawbook"));
        }

        private static Law Law(int row) => Lawbook.Laws[row];

        [Fact]
        public void TheDrugDropdownOffersAnyHardSocialAndEachChemicalOnlyWhereTheActHasIt()
        {
            StartWithStarterBook();
            // Binge rows have one dropdown more than fire rows: the drug choice.
            Assert.Equal(4, Row(BingePlanning).Count(e => e.kind == "dropdown"));
            Assert.Equal(3, Row(FirePlanning).Count(e => e.kind == "dropdown"));

            ClickInRow(BingePlanning, "dropdown", "Any drug");
            Assert.Equal(new[] { "Any drug", "Hard drugs", "Social drugs", "Alcohol", "Psychite", "Smokeleaf" }, Ui.MenuOptions());
            Assert.True(Ui.Choose("Hard drugs"));
            // A group is stored as its @ key, a single chemical by its def name.
            Assert.Equal("@hard", Law(BingePlanning).option);
            // Choose opens the dropdown, which now shows Hard drugs, and picks Psychite.
            Assert.True(Choose(BingePlanning, "Hard drugs", "Psychite"));
            Assert.Equal("Psychite", Law(BingePlanning).option);
        }

        [Fact]
        public void StageAndPunishmentDropdownsOfferOnlyWhatFitsTheAct()
        {
            StartWithStarterBook();
            ClickInRow(Insult, "dropdown", "Did it");
            // An insult can only be a done act, so Did it is the sole stage.
            Assert.Equal(new[] { "Did it" }, Ui.MenuOptions());
            Ui.Close(Top);
            ClickInRow(Insult, "dropdown", "Warn");
            Assert.Equal(new[] { "Warn", "Guilty", "Jail" }, Ui.MenuOptions());
            Assert.True(Ui.Choose("Guilty"));
            Assert.Equal("Guilty", Law(Insult).punishment);
            ClickInRow(FirePlanning, "dropdown", "Subdue");
            // Subdue is offered for the fire break but not for an insult, which gets Jail instead.
            Assert.Equal(new[] { "Warn", "Guilty", "Subdue" }, Ui.MenuOptions());
            Ui.Close(Top);

            // A stage another row holds is refused; a stage where the punishment can't act sets it back to Warn.
            Assert.True(Choose(FireDidIt, "Did it", "Planning"));
            // Planning is already held by the FirePlanning row, so the choice is refused and the
            // focus jumps there.
            Assert.Equal(LawStage.DidIt, Law(FireDidIt).stage);
            Assert.Equal(T("SyviTo_RowExists", "Break: Fire starting spree", "Planning"), Last);
            Assert.Equal(Law(FirePlanning).id, LawbookUi.FocusLawId);
            ClickInRow(FirePlanning, "imageButton", T("SyviTo_DeleteLaw"));
            var fire = Lawbook.Laws.Single(l => l.actKey == "Break/FireStartingSpree");
            // With the Planning row deleted, the move is allowed, and the punishment, which cannot
            // act at that stage, drops back to Warn.
            Assert.True(Choose(Lawbook.Laws.ToList().IndexOf(fire), "Did it", "Planning"));
            Assert.Equal((LawStage.Planning, "Warn"), (fire.stage, fire.punishment));
        }

        [Fact]
        public void DaysFollowTheSeverityOnlyWhileTheyAreItsDefault()
        {
            StartWithStarterBook();
            Assert.True(Choose(Insult, "Warn", "Jail"));
            Assert.True(Choose(Insult, "Minor", "Serious"));
            // Choosing Serious while the days are at their default moves them to 5.
            Assert.Equal(5, Law(Insult).days);

            var field = Row(Insult).Single(e => e.kind == "textField");
            Ui.Type(field, "12");
            Assert.Equal(12, Law(Insult).days);
            // 80, 0 and text are each refused, and 12 stays in place.
            foreach (var refused in new[] { "80", "0", "abc" })
            {
                Ui.Type(Row(Insult).Single(e => e.kind == "textField"), refused);
                Assert.Equal(12, Law(Insult).days);
            }
            // Typed days are no longer a default, so a new severity leaves them alone.
            Assert.True(Choose(Insult, "Serious", "Grave"));
            Assert.Equal(12, Law(Insult).days);
        }

        [Fact]
        public void TheCheckboxTurnsALawOffAndAClickOnTheActChangesIt()
        {
            StartWithStarterBook();
            ClickInRow(Insult, "checkbox");
            Assert.False(Law(Insult).enabled);
            // Disabling the row clears Watch.Interaction in this starter book.
            Assert.False(Watch.Interaction);

            // The invisible button over the act cell opens the act picker.
            ClickInRow(Insult, "invisible");
            var picker = Assert.IsType<Dialog_PickAct>(Top);
            Assert.True(Ui.Click("Slight"));
            Assert.Equal("Interaction/Slight", Law(Insult).actKey);
            Assert.Equal(Law(Insult).id, LawbookUi.FocusLawId);

            ClickInRow(Insult, "invisible");
            Ui.Type(Ui.TextFields(Top).Single(), "social fight");
            Ui.Click("Started a social fight");
            // Picking an act another row already has changes nothing and focuses that row instead.
            Assert.Equal("Interaction/Slight", Law(Insult).actKey);
            Assert.Equal(Law(SocialFight).id, LawbookUi.FocusLawId);
            Assert.Equal(T("SyviTo_RowExists", "Special: Started a social fight", "Did it"), Last);
        }

        [Fact]
        public void DeletingALawAsksOnlyWhenOpenCasesCiteItAndRepealsThem()
        {
            Pawn ada = null, bram = null;
            StartWithStarterBook(map =>
            {
                ada = World.Colonist("Ada", new IntVec3(5, 0, 5));
                bram = World.Colonist("Bram", new IntVec3(6, 0, 5));
            });
            ClickInRow(SocialFight, "imageButton", T("SyviTo_DeleteLaw"));
            // No case cites the social fight row, so it is deleted at once, leaving six.
            Assert.Equal(6, Lawbook.Laws.Count);

            Assert.True(ada.interactions.TryInteractWith(bram, InteractionDefOf.Insult));
            var c = Assert.Single(GameComponent_SyviTo.Instance.Cases);
            // The deletion above moved Insult up one row.
            ClickInRow(Insult - 1, "imageButton", T("SyviTo_DeleteLaw"));
            var box = Assert.IsType<Dialog_MessageBox>(Top);
            Assert.Equal(T("SyviTo_DeleteConfirm", "Interaction: Insult", 1), box.text);
            // Cancelling keeps both the law and the open case.
            Assert.True(Ui.Cancel());
            Assert.Equal((6, CaseStatus.Open), (Lawbook.Laws.Count, c.status));
            ClickInRow(Insult - 1, "imageButton", T("SyviTo_DeleteLaw"));
            Assert.True(Ui.Confirm());
            Assert.Equal(5, Lawbook.Laws.Count);
            // Confirming deletes the law and closes the case that cited it as Repealed.
            Assert.Equal((CaseStatus.Closed, "Repealed"), (c.status, c.outcome));
        }

        [Fact]
        public void RowsWhoseActsCanBeTheSameActCarryAnOverlapWarning()
        {
            TestGame.Start();
            OpenLaws();
            foreach (var (search, act) in new[] { ("simple meal", "Simple meal"), ("nutrition", "Nutrition eaten"), ("berries", "Berries") })
            {
                Ui.Click(T("SyviTo_AddLaw"));
                Ui.Type(Ui.TextFields(Top).Single(), search);
                Assert.True(Ui.Click(act));
            }
            // Row 0, the simple meal, warns of its overlap with the nutrition record row.
            var warning = Row(0).Single(e => e.kind == "texture" && (string)e.tag == "UI/Widgets/Warning");
            Assert.Contains("Record: Nutrition eaten", warning.Tooltip);
            Assert.Contains(Row(1), e => e.kind == "texture" && (string)e.tag == "UI/Widgets/Warning");
            Assert.Contains(Row(2), e => e.kind == "texture" && (string)e.tag == "UI/Widgets/Warning");
            ClickInRow(1, "imageButton", T("SyviTo_DeleteLaw"));
            // With the nutrition row gone, no warning is left, so the meal and berry rows do not
            // overlap each other.
            Assert.DoesNotContain(Ui.Frame(), e => e.kind == "texture" && (string)e.tag == "UI/Widgets/Warning");
        }
    }
}
