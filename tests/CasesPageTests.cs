/*
 * Opens the Laws tab in a game from Acts.Start, files cases and picks court places through real
 * game calls, then reads back what the frame drew. Case rows are read as drawn label cells, six
 * per row. Court-place checks select one building at a time to read or click its gizmo, or use the
 * strip's buttons, and then compare CourtPlace.For on the map. Each test starts its own game
 * first, since the pawns and furniture it uses are static fields that the start fills.
 */
using System.Linq;
using Host;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Xunit;
using static SyviTo.Tests.Acts;
using static SyviTo.Tests.Screen;

namespace SyviTo.Tests
{
    /// <summary>The Cases page of the Laws tab, on cases filed from the game's events.</summary>
    public class CasesPageTests
    {
        /// <summary>
        /// Takes the labels in window w lying more than 120 below its top, in draw order, so
        /// cells[6*i+n] is cell n of row i.
        /// </summary>
        private static System.Collections.Generic.List<DrawnElement> CaseCells(Window w) =>
            Ui.Frame().Where(e => e.window == w && e.kind == "label" && e.rect.y > w.windowRect.y + 120).ToList();

        [Fact]
        public void TheCasesPageListsOpenCasesAndClosedOnesWhenAskedInBenchOrder()
        {
            Start();
            var laws = OpenLaws("SyviTo_TabCases");
            Assert.Contains(T("SyviTo_NoCases"), Texts(laws));

            // The fight law is Grave and the tantrum law Serious and files at Planning, so the
            // break alone opens its case.
            AddLaw("Interaction/@insultOrSlight", punishment: "Flog");
            AddLaw("Special/StartedSocialFight", punishment: "Warn").severity = LawSeverity.Grave;
            AddLaw("Break/Tantrum", LawStage.Planning, null, "Flog").severity = LawSeverity.Serious;
            // Two insults by the same pair fold into one case, read as 2 times.
            Ada.interactions.TryInteractWith(Bram, InteractionDefOf.Insult);
            Ada.interactions.TryInteractWith(Bram, InteractionDefOf.Insult);
            // The hour passed makes the insult case read 1 hour ago and older than the next two.
            World.Tick(GenDate.TicksPerHour);
            Bram.interactions.StartSocialFight(Cleo);
            Break(Ada, "Tantrum");
            // This tick runs the fight's Warn, closing it as Warned, while the Flog cases stay
            // Open.
            World.Tick();

            // Newest first; of two opened together, the graver.
            var rows = CaseLog.Rows(true);
            // The fight and the tantrum open together, and the Grave fight sorts above the Serious
            // tantrum.
            Assert.Equal(new[] { "Special/StartedSocialFight", "Break/Tantrum", "Interaction/@insultOrSlight" }, rows.Select(c => c.actKey));
            // The What cell is narrow: its full text is in the row's tooltip, as its second line.
            var cells = CaseCells(laws);
            // Row(i) joins cells 6i to 6i+5 with bars and takes cell 1 from its tooltip, so Row(2)
            // starts at cells[12].
            string Row(int i) => string.Join(" | ", cells.Skip(6 * i).Take(6).Select((e, n) => n == 1 ? e.Tooltip.Split('\n')[1] : e.text));
            Assert.Equal("Bram against Cleo | Special: Started a social fight | Did it | just now | Warn | Warned", Row(0));
            Assert.Equal("Ada | Break: Tantrum | Planning | just now | Flog | Open", Row(1));
            Assert.Equal("Ada against Bram | Interaction: Insult or slight (Insult), 2 times | Did it | 1 hour ago | Flog | Open", Row(2));
            // The closed row is grey, the open Serious row tinted, and the insult row, at its
            // law's default severity, white.
            Assert.Equal(ColoredText.SubtleGrayColor, cells[0].color);
            Assert.Equal(new Color(1f, 0.82f, 0.45f), cells[6].color);
            Assert.Equal(Color.white, cells[12].color);
            // The tooltip lines are offender, act, severity with stage, punishment and status.
            Assert.Equal(string.Join("\n", "Ada", "Break: Tantrum", "Serious, Planning", "Flog", "Open"), cells[6].Tooltip);

            // Closed cases show at first; one click hides the Warned fight case and a second
            // brings it back.
            Ui.Click(T("SyviTo_ShowClosed"), "checkbox");
            Assert.DoesNotContain("Bram against Cleo", Texts(laws));
            Ui.Click(T("SyviTo_ShowClosed"), "checkbox");
            Assert.Contains("Bram against Cleo", Texts(laws));
        }

        [Fact]
        public void TheStatusCellSaysWhatACaseWaitsForAndWhenAPrisonerGetsOut()
        {
            Start(map => World.PrisonerBed(new IntVec3(12, 0, 5)));
            AddLaw("Interaction/Insult", punishment: "Jail", days: 2);
            var laws = OpenLaws("SyviTo_TabCases");
            // With Ada and Cleo drafted and Bram the offender, nobody is free to enforce, so the
            // status shows the busy wait.
            foreach (var p in new[] { Ada, Cleo }) p.drafted = true;
            Bram.interactions.TryInteractWith(Cleo, InteractionDefOf.Insult);
            World.Tick();
            Assert.Equal("Open: " + T("SyviTo_Wait_Busy"), CaseCells(laws)[5].text);
            Assert.Equal("Jail, " + T("SyviTo_DaysCount", 2), CaseCells(laws)[4].text);
            // Undrafting Ada frees an enforcer; once the case is Jailed, the status counts down
            // the full 2 days.
            Ada.drafted = false;
            World.TickUntil(() => Cases[0].status == CaseStatus.Jailed, 600);
            Assert.Equal(T("SyviTo_ReleaseIn", "2 days"), CaseCells(laws)[5].text);
        }

        [Fact]
        public void JumpToSelectsTheOffenderOrHisCorpseAndIsGoneWithHim()
        {
            Start();
            AddLaw("Interaction/Insult", punishment: "Flog");
            Bram.interactions.TryInteractWith(Cleo, InteractionDefOf.Insult);
            var laws = OpenLaws("SyviTo_TabCases");
            // Jump to selects the offender and centres the camera on his cell; a Flog case draws
            // no Arrest now button.
            Assert.True(Ui.Click(T("SyviTo_JumpTo")));
            Assert.Equal((Bram, Bram.Position), (Find.Selector.SingleSelectedObject, Find.CameraDriver.position));
            Assert.DoesNotContain(T("SyviTo_ArrestNow"), Texts(laws));

            Bram.Kill();
            // Once he is dead he is reached through his corpse, and once that is destroyed the
            // button is gone.
            Ui.Click(T("SyviTo_JumpTo"));
            Assert.Equal(Bram.Corpse, Find.Selector.SingleSelectedObject);
            Bram.Corpse.Destroy();
            Assert.DoesNotContain(T("SyviTo_JumpTo"), Texts(laws));
        }
    }

    /// <summary>The court place: the building's switch and the strip under the lawbook.</summary>
    public class CourtPlaceTests
    {
        /// <summary>
        /// Refilled by StartWithFurniture in each test's game.
        /// </summary>
        private static Building table, throne, wall, stool, bed, lectern;

        private static void StartWithFurniture() => Start(map =>
        {
            table = Item<Building>("Table", new IntVec3(10, 0, 10));
            throne = Item<Building>("Throne", new IntVec3(20, 0, 20));
            wall = Item<Building>("Wall", new IntVec3(30, 0, 30));
            stool = Item<Building>("Stool", new IntVec3(31, 0, 30));
            bed = Item<Building>("Bed", new IntVec3(32, 0, 30));
            lectern = Item<Building>("Lectern", new IntVec3(33, 0, 30));
            // Only the table, at (10,10), stands inside this room; the other pieces stand outside
            // it.
            World.Room(new IntVec3(8, 0, 8), new IntVec3(12, 0, 12), "DiningRoom", 45f);
        });

        private static DrawnElement Switch() => Ui.Frame().FirstOrDefault(e => e.kind == "gizmo" && e.text == T("SyviTo_CourtPlace"));

        /// <summary>
        /// Clearing the selection first leaves only b's gizmos drawn.
        /// </summary>
        private static DrawnElement SwitchOn(Building b)
        {
            Find.Selector.ClearSelection();
            Find.Selector.Select(b);
            return Switch();
        }

        [Fact]
        public void ABuildingThatCanHoldCourtGetsTheSwitchWhileTheBookHoldsALaw()
        {
            StartWithFurniture();
            Assert.Null(SwitchOn(table));
            AddLaw("Interaction/Insult");
            // Table, throne, bed and lectern can hold court; wall, stool and a table of another
            // faction cannot.
            foreach (var b in new[] { table, throne, bed, lectern }) Assert.True(SwitchOn(b) != null, b.def.defName);
            foreach (var b in new[] { wall, stool }) Assert.True(SwitchOn(b) == null, b.def.defName);
            var theirs = World.Spawn<Building>("Table", new IntVec3(40, 0, 40), Find.FactionManager.Add("Neighbours", false));
            Assert.Null(SwitchOn(theirs));

            var toggle = SwitchOn(table);
            Assert.Equal(T("SyviTo_CourtPlaceDesc", T("SyviTo_CourtRoomStats", "Dining room", "decent", "45")), toggle.Tooltip);
            // The hover draws the room's edges, stamped with the current frame.
            Ui.Hover(T("SyviTo_CourtPlace"), "gizmo");
            Ui.ClearHover();
            Assert.Equal(Widgets.Frame, table.Map.RoomAt(table.Position).drawnEdgesFrame);
            // One click makes the table the court place and sets the gizmo's tag; a second click
            // clears it.
            Ui.ClickAt(toggle.rect.center, null);
            Assert.Equal(table, CourtPlace.For(table.Map));
            Assert.True((bool)Switch().tag);
            Ui.ClickAt(toggle.rect.center, null);
            Assert.Null(CourtPlace.For(table.Map));
            // The throne stands outside the room, so its tooltip says it isn't in a proper room.
            Assert.Equal(T("SyviTo_CourtPlaceDesc", T("SyviTo_NotProperRoom")), SwitchOn(throne).Tooltip);
        }

        [Fact]
        public void TheCourtStripPicksClearsAndJumpsToThePlace()
        {
            StartWithFurniture();
            AddLaw("Interaction/Insult");
            var laws = OpenLaws();
            Assert.Contains(T("SyviTo_NoCourtPlace"), Texts(laws));
            // Pick closes the window and starts targeting: the wall is refused, the table is
            // taken, and the window reopens.
            Assert.True(Ui.Click(T("SyviTo_PickCourtPlace")));
            Assert.False(laws.IsOpen);
            Assert.False(Find.Targeter.TargetThing(wall));
            Assert.True(Find.Targeter.TargetThing(table));
            Assert.True(laws.IsOpen);
            Assert.Equal(table, CourtPlace.For(table.Map));
            Assert.Contains(T("SyviTo_CourtPlaceLine", "Table", T("SyviTo_CourtRoomStats", "Dining room", "decent", "45")), Texts(laws));

            Assert.True(Ui.Click(T("SyviTo_JumpTo")));
            Assert.Equal((table, table.Position), (Find.Selector.SingleSelectedObject, Find.CameraDriver.position));
            // Clear empties the place, and the strip returns to its no-place text.
            Assert.True(Ui.Click(T("SyviTo_ClearCourtPlace")));
            Assert.Null(CourtPlace.For(table.Map));
            Assert.Contains(T("SyviTo_NoCourtPlace"), Texts(laws));
        }
    }
}
