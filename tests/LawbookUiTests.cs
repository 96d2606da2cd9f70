/*
 * Drives the Laws tab with the test host's clicks and typing, then checks both the drawn text and
 * the Lawbook and ActCatalogue state behind it. OpenPicker starts a fresh game, opens the tab and
 * presses Add law, so each picker test begins with an empty lawbook and the picker as the top
 * window. Header rebuilds a category heading exactly as the picker draws it, so tests can find and
 * click categories by their text. The first test also edits a category def and rebuilds the
 * catalogue, restoring both afterwards.
 */
using System.Linq;
using Host;
using RimWorld;
using Verse;
using Xunit;
using static SyviTo.Tests.Screen;

namespace SyviTo.Tests
{
    /// <summary>The lawbook, written through the Laws tab and the act picker as a player does.</summary>
    public class LawbookUiTests
    {
        /// <summary>
        /// Fails the test unless the Add law button was clicked and the picker became the top
        /// window; the returned picker is what Texts filters by.
        /// </summary>
        private static Dialog_PickAct OpenPicker()
        {
            TestGame.Start();
            OpenLaws();
            Assert.True(Ui.Click(T("SyviTo_AddLaw")));
            return Assert.IsType<Dialog_PickAct>(Top);
        }

        /// <summary>
        /// The count comes from ActCatalogue.EntriesOf, so the heading only matches while the
        /// catalogue is the same build the picker drew from.
        /// </summary>
        private static string Header(string categoryId) =>
            T("SyviTo_PickerCategory", DefDatabase<ActCategoryDef>.GetNamed(categoryId).LabelCap, ActCatalogue.EntriesOf(categoryId).Count);

        [Fact]
        public void ThePickerListsTheCatalogueBuiltFromTheGamesDefs()
        {
            var picker = OpenPicker();
            var headers = ActCategories.All.Select(Header).ToList();
            // Filtering the drawn texts down to the headings checks that every heading is shown
            // and that they appear in ActCategories.All order.
            Assert.Equal(headers, Texts(picker).Where(headers.Contains));

            Assert.True(Ui.Click(Header("Break")));
            // Rows reading "Core" are dropped before positions are counted, so they don't shift
            // the indices used below.
            var shown = Texts(picker).Where(t => t != "Core").ToList();
            int first = shown.IndexOf(Header("Break"));
            // Groups first, then acts by label; two acts with one label carry their defName.
            Assert.Equal(new[] { "Any mental break", "Any drug binge", "Any tantrum", "Any insulting spree", "Any aggressive break",
                "Berserk", "Corpse obsession", "Drug binge (Binging Drug Extreme)", "Drug binge (Binging Drug Major)" },
                shown.Skip(first + 1).Take(9));
            // No two rows read the same: the human meat group is not the human meat food.
            Assert.True(Ui.Click(Header("Ate")));
            shown = Texts(picker).Where(t => t != "Core").ToList();
            // Taking exactly the category's entry count after its heading gives the expanded Ate
            // rows and nothing from the next category.
            var ate = shown.Skip(shown.IndexOf(Header("Ate")) + 1).Take(ActCatalogue.EntriesOf("Ate").Count).ToList();
            Assert.Contains("Anything with human meat", ate);
            // Equal counts before and after Distinct mean no two rows share a label.
            Assert.Equal(ate.Count, ate.Distinct().Count());
            Assert.Equal(new[] { "Alcohol", "Psychite", "Smokeleaf" }, ActCatalogue.ChemicalOptions);
            // Names the rules leave out stay out; a category's include list is taken in.
            Assert.Null(ActCatalogue.Get("RecordedAct/GaveGift"));
            Assert.Null(ActCatalogue.Get("Break/SocialFighting"));
            var cat = DefDatabase<ActCategoryDef>.GetNamed("Break");
            // The def change only shows once Build runs again.
            cat.include.Add("MurderousRage");
            try
            {
                ActCatalogue.Build();
                Assert.NotNull(ActCatalogue.Get("Break/MurderousRage"));
            }
            finally
            {
                // The def is shared with later tests, so the added name is removed and the
                // catalogue rebuilt even if the assertion failed.
                cat.include.Remove("MurderousRage");
                ActCatalogue.Build();
            }
        }

        [Fact]
        public void AddLawOpensThePickerWhoseSearchAndCategoriesLeadToANewRow()
        {
            var picker = OpenPicker();
            Assert.True(Ui.Click(Header("Interaction")));
            Assert.Contains("Insult", Texts(picker));
            // A second click on a heading collapses it again.
            Assert.True(Ui.Click(Header("Interaction")));
            Assert.DoesNotContain("Insult", Texts(picker));

            // Single also asserts the picker has one text field; the search reaches across
            // categories, so "insult" finds an interaction, a group and a break.
            Ui.Type(Ui.TextFields(picker).Single(), "insult");
            var found = Texts(picker);
            Assert.Contains("Insult", found);
            Assert.Contains("Insult or slight", found);
            Assert.Contains("Insulting spree", found);
            Ui.Type(Ui.TextFields(picker).Single(), "zzz");
            // A search with no hits draws the no-match line rather than an empty list.
            Assert.Contains(T("SyviTo_PickerNoMatch"), Texts(picker));

            Ui.Type(Ui.TextFields(picker).Single(), "fire starting");
            // Choosing a row closes the picker and adds one law at Planning, focused in the tab.
            Assert.True(Ui.Click("Fire starting spree"));
            Assert.False(picker.IsOpen);
            var planning = Assert.Single(Lawbook.Laws);
            Assert.Equal(("Break/FireStartingSpree", LawStage.Planning), (planning.actKey, planning.stage));
            Assert.Equal(planning.id, LawbookUi.FocusLawId);

            // The next free stage, then none.
            foreach (var expected in new LawStage?[] { LawStage.DidIt, null })
            {
                // First pass adds the same act at the next stage, DidIt; the second finds no free
                // stage, adds nothing and posts a RowExists message naming the Planning row, which
                // is why null skips the check.
                Ui.Click(T("SyviTo_AddLaw"));
                Ui.Type(Ui.TextFields(Top).Single(), "fire starting");
                Ui.Click("Fire starting spree");
                if (expected.HasValue) Assert.Equal(expected, Lawbook.Laws.Last().stage);
            }
            Assert.Equal(2, Lawbook.Laws.Count);
            Assert.Equal(T("SyviTo_RowExists", "Break: Fire starting spree", "Planning"), Last);
            // The refused add leaves focus on the first law.
            Assert.Equal(planning.id, LawbookUi.FocusLawId);
        }

        [Fact]
        public void StarterLawbookAddsItsRowsOnce()
        {
            TestGame.Start();
            OpenLaws();
            Ui.Click(T("SyviTo_StarterLawbook"));
            // The starter set adds seven laws, each a valid combination of punishment, entry and
            // stage per Lawbook.Fits.
            Assert.Equal(7, Lawbook.Laws.Count);
            Assert.Equal(T("SyviTo_StarterAdded", 7), Last);
            foreach (var law in Lawbook.Laws)
                Assert.True(Lawbook.Fits(law.PunishmentDef, law.Entry, law.stage), law.ToString());
            // A second press adds nothing because every starter row already exists, and says so.
            Ui.Click(T("SyviTo_StarterLawbook"));
            Assert.Equal(7, Lawbook.Laws.Count);
            Assert.Equal(T("SyviTo_StarterNone"), Last);
        }

        [Fact]
        public void TheEmptyBookSaysSoAndTheEnforceNoteShowsWhenOff()
        {
            TestGame.Start();
            var laws = OpenLaws();
            Assert.Contains(T("SyviTo_EmptyBook"), Texts(laws));
            Assert.DoesNotContain(T("SyviTo_EnforceOff"), Texts(laws));
            // The same window is read again after the change, so the note appears without
            // reopening the tab.
            SyviToMod.S.enforceLaws = false;
            Assert.Contains(T("SyviTo_EnforceOff"), Texts(laws));
        }
    }
}
