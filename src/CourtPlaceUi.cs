using Verse;
using RimWorld;

namespace SyviTo
{
    /// <summary>
    /// The court-place rows of the laws bench, kept separate because each one does something to the map.
    /// </summary>
    public static class CourtPlaceUi
    {
        /// <summary>What the room around a building is declared and how impressive it shows, for a tooltip.</summary>
        public static string RoomText(Building b)
        {
            Room room = CourtPlace.RoomOf(b);
            if (!CourtPlace.IsProperRoom(room)) return "SyviTo_NotProperRoom".Translate();
            float imp = room.GetStat(RoomStatDefOf.Impressiveness);
            RoomStatScoreStage stage = RoomStatDefOf.Impressiveness.GetScoreStage(imp);
            return "SyviTo_CourtRoomStats".Translate(room.Role?.PostProcessedLabelCap(room) ?? "", stage?.label ?? "", RoomStatDefOf.Impressiveness.ScoreToString(imp));
        }

        /// <summary>The status line of the court-place rows, with the reason when there is no place yet.</summary>
        public static string Line(Map map)
        {
            Building b = CourtPlace.For(map);
            if (b == null) return "SyviTo_NoCourtPlace".Translate();
            return "SyviTo_CourtPlaceLine".Translate(b.LabelCap, RoomText(b));
        }

        /// <summary>Clears the place when the building is one, else sets it.</summary>
        public static void Toggle(Building b)
        {
            if (b == null) return;
            // Clearing works by map, so it drops the map's place rather than just this building.
            if (CourtPlace.IsPlace(b)) CourtPlace.Clear(b.Map);
            else CourtPlace.Set(b);
        }

        /// <summary>Whether there is a building to go to as the place.</summary>
        public static bool CanJump(Map map)
        {
            Building b = CourtPlace.For(map);
            return b != null && CameraJumper.CanJump(b);
        }

        /// <summary>Centres the camera on the building, selecting it.</summary>
        public static void JumpTo(Map map)
        {
            Building b = CourtPlace.For(map);
            if (b != null) CameraJumper.TryJumpAndSelect(b, CameraJumper.MovementMode.Pan);
        }

        /// <summary>Whether the place can be cleared from here, a live one on this map.</summary>
        public static bool CanClear(Map map)
        {
            GameComponent_SyviTo gc = GameComponent_SyviTo.Instance;
            if (gc == null || map == null) return false;
            foreach (CourtPlaceEntry e in gc.CourtPlaceEntries)
                if (e?.building != null && !e.building.Destroyed && e.building.MapHeld == map) return true;
            return false;
        }

        /// <summary>Closes the bench and puts it in targeting mode for picking the court place.</summary>
        public static void BeginPick()
        {
            if (Find.CurrentMap == null) return;
            // The tab closes first so the bench does not cover the map while picking.
            Find.MainTabsRoot?.EscapeCurrentTab();
            Find.Targeter.BeginTargeting(CourtPlace.TargetParams(), Pick);
        }

        /// <summary>Targeting's return: sets the picked building as the court place and reopens the bench on it.</summary>
        public static void Pick(LocalTargetInfo target)
        {
            HookGuard.Run("Pick court place", () =>
            {
                // The bench reopens only when Set accepts the building; a rejected pick leaves the
                // tab closed.
                if (target.Thing is Building b && CourtPlace.Set(b)) Find.MainTabsRoot?.SetCurrentTab(SyviToDefOf.SyviTo_Laws);
            });
        }
    }
}
