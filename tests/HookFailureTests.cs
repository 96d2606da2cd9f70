/*
 * Makes the mod's test hooks throw on purpose and checks that each failure adds exactly one error
 * to the log while the game goes on as before: the insults still land, no case is filed, and the
 * court switch is simply left out of the gizmos. Each test counts log entries from just before the
 * call under test, so only its own errors are seen.
 */
using System.Linq;
using Host;
using RimWorld;
using Verse;
using Xunit;
using static SyviTo.Tests.Acts;
using static SyviTo.Tests.Screen;

namespace SyviTo.Tests
{
    /// <summary>A hook that fails is logged once and leaves the game's own call as it was.</summary>
    public class HookFailureTests
    {
        [Fact]
        public void AFailingFilingIsLoggedOnceAndTheInteractionStillTakesPlace()
        {
            Start();
            AddLaw("Interaction/Insult");
            LawsTestHooks.ReportThrows = true;
            int before = Log.Entries.Count;
            Assert.True(Ada.interactions.TryInteractWith(Bram, InteractionDefOf.Insult));
            // A second failing filing adds no second error.
            Assert.True(Ada.interactions.TryInteractWith(Cleo, InteractionDefOf.Insult));
            var errors = Log.Entries.Skip(before).ToList();
            Assert.Equal(LogKind.Error, Assert.Single(errors).kind);
            Assert.Contains(Patch_Pawn_InteractionsTracker_TryInteractWith.Where, errors[0].text);
            Assert.Empty(Cases);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AFailingCourtSwitchIsLoggedAndLeftOutOfTheGizmos(bool hookThrows)
        {
            Building table = null;
            Start(map => table = Item<Building>("Table", new IntVec3(10, 0, 10)));
            AddLaw("Interaction/Insult");
            // Each data row makes just one of the two hooks throw.
            LawsTestHooks.CourtGizmoThrows = hookThrows;
            LawsTestHooks.CourtSwitchThrows = !hookThrows;
            Find.Selector.Select(table);
            int before = Log.Entries.Count;
            Assert.DoesNotContain(Ui.Frame(), e => e.kind == "gizmo");
            Assert.Single(Log.Entries.Skip(before), e => e.kind == LogKind.Error);
        }
    }
}
