/*
 * A toggle gizmo that shows whether its building is the court place of its map and flips that
 * through CourtPlaceUi.Toggle, run inside HookGuard.Run. Its tooltip and its mouseover room
 * outline each catch exceptions, report them to HookGuard.Fail and fall back, so a failure leaves
 * the gizmo usable.
 */
using System;
using RimWorld;
using Verse;

namespace SyviTo;

public class Command_CourtPlace : Command_Toggle
{
    private readonly Building building;

    public Command_CourtPlace(Building building)
    {
        // The test hook throws before any field is set, so no half-built command is left behind.
        if (LawsTestHooks.CourtSwitchThrows)
        {
            throw new InvalidOperationException("test: the court place switch throws");
        }
        this.building = building;
        defaultLabel = "SyviTo_CourtPlace".Translate();
        icon = TexButton.ShowRoomStats;
        // The lambda runs each time the gizmo is drawn, so the toggle follows the stored court
        // place even after it changes elsewhere.
        isActive = () => CourtPlace.IsPlace(this.building);
        toggleAction = () => HookGuard.Run("Court place switch", () => CourtPlaceUi.Toggle(this.building));
    }

    public Building Building => building;

    public override string Desc
    {
        get
        {
            try
            {
                return "SyviTo_CourtPlaceDesc".Translate(CourtPlaceUi.RoomText(building));
            }
            catch (Exception ex)
            {
                HookGuard.Fail("Court place tooltip", ex);
                // If the room text fails, the tooltip falls back to the plain label.
                return "SyviTo_CourtPlace".Translate();
            }
        }
    }

    public override void GizmoUpdateOnMouseover()
    {
        base.GizmoUpdateOnMouseover();
        try
        {
            var room = CourtPlace.RoomOf(building);
            // Only a proper room gets its edges outlined; a building outdoors or in a null room
            // draws nothing.
            if (CourtPlace.IsProperRoom(room))
            {
                room.DrawFieldEdges();
            }
        }
        catch (Exception ex)
        {
            HookGuard.Fail("Court place outline", ex);
        }
    }
}
