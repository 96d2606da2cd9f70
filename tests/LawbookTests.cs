using RimWorld;
using Verse;
using Xunit;

namespace SyviTo.Tests
{
    public class LawbookTests
    {
        [Fact]
        public void MoreSpecificPrefersADefOverAGroupOverAny()
        {
            TestGame.Start();
            var any = ActCatalogue.Get("Ate/@any");
            var drugs = ActCatalogue.Get("Ate/@anyDrug");
            var hard = ActCatalogue.Get("Ate/@hardDrugs");
            var yayo = ActCatalogue.Get("Ate/Yayo");
            var early = new Law { id = 1 };
            var late = new Law { id = 2 };

            Assert.True(Lawbook.MoreSpecific(yayo, late, hard, early));
            Assert.True(Lawbook.MoreSpecific(drugs, late, any, early));
            // Of two groups, the smaller one wins; of two equal rows, the lower id.
            Assert.True(hard.group.size < drugs.group.size);
            Assert.True(Lawbook.MoreSpecific(hard, late, drugs, early));
            Assert.True(Lawbook.MoreSpecific(yayo, early, yayo, late));
            Assert.False(Lawbook.MoreSpecific(yayo, late, yayo, early));
        }
    }
}
