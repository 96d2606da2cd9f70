/*
 * Checks how the lawbook picks among laws that all match one act. A single def beats a group, a
 * group beats any, and a smaller group beats a larger one, with the lower law id breaking a tie.
 * BestRowTests then files real ingestions and reads which law each case cites.
 */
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
            // Only the ids matter here, since they decide ties.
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

namespace SyviTo.Tests
{
    using System.Linq;
    using Host;
    using Verse.AI;
    using static SyviTo.Tests.Acts;

    public class BestRowTests
    {
        [Fact]
        public void TheMostSpecificEnabledLawBooksAnEatenDrug()
        {
            Thing yayo = null, joint = null, beer = null;
            Start(map =>
            {
                yayo = Item<Thing>("Yayo", new IntVec3(5, 0, 8));
                joint = Item<Thing>("SmokeleafJoint", new IntVec3(6, 0, 8));
                beer = Item<Thing>("Beer", new IntVec3(7, 0, 8));
            });
            AddLaw("Ate/@anyDrug");
            AddLaw("Ate/@hardDrugs");
            AddLaw("Ate/Yayo");
            AddLaw("Ate/Beer").enabled = false;
            // The disabled Beer row is moved to the top, yet it still books nothing.
            Lawbook.Move(Lawbook.Laws.Last(), 0);
            DoJob(Ada, JobMaker.MakeJob(JobDefOf.Ingest, yayo));
            DoJob(Bram, JobMaker.MakeJob(JobDefOf.Ingest, joint));
            DoJob(Cleo, JobMaker.MakeJob(JobDefOf.Ingest, beer));
            // Yayo goes to its own row. The joint, which is not a hard drug, and the beer, whose
            // row is off, both fall to the any-drug group.
            Assert.Equal(new[] { "Ate/Yayo", "Ate/@anyDrug", "Ate/@anyDrug" }, Cases.Select(c => c.actKey));
        }
    }
}
