/*
 * Decides which player buildings may serve as a map's court place and reads and writes that choice
 * through GameComponent_SyviTo. Eligibility is worked out once per ThingDef and cached.
 * CourtPlaceEntry is the saved record of one chosen building and the tick when it was set.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace SyviTo;

/// <summary>
/// The parameterless constructor exists for loading saved games, where the fields are then filled
/// by ExposeData.
/// </summary>
public sealed class CourtPlaceEntry : IExposable
{
    public Building building;

    public int setTick;

    public CourtPlaceEntry()
    {
    }

    public CourtPlaceEntry(Building building, int setTick)
    {
        this.building = building;
        this.setTick = setTick;
    }

    public void ExposeData()
    {
        // The building is saved as a reference, so on load it points back to the same spawned
        // building, not to a copy.
        Scribe_References.Look(ref building, "building");
        Scribe_Values.Look(ref setTick, "setTick", 0);
    }
}

public static class CourtPlace
{
    private static DesignationCategoryDef furnitureCategory;

    /// <summary>
    /// This flag marks the Furniture lookup as done, so a missing category (a null result) is not
    /// looked up again on every call.
    /// </summary>
    private static bool furnitureLooked;

    /// <summary>
    /// Entries are added and never removed, so each def is checked only once per session.
    /// </summary>
    private static readonly Dictionary<ThingDef, bool> eligibleDefs = new();

    /// <summary>
    /// Accepts only spawned, undestroyed buildings of the player's faction; a building with no
    /// faction fails.
    /// </summary>
    public static bool Valid(Building b)
    {
        if (b == null || b.Destroyed || !b.Spawned || b.Faction == null)
        {
            return false;
        }
        return b.Faction == Faction.OfPlayer;
    }

    public static bool CanBe(Building b)
    {
        if (!Valid(b))
        {
            return false;
        }
        return EligibleDef(b.def);
    }

    public static bool EligibleDef(ThingDef d)
    {
        if (d == null)
        {
            return false;
        }
        if (eligibleDefs.TryGetValue(d, out var cached))
        {
            return cached;
        }

        var result = ComputeEligible(d);
        eligibleDefs[d] = result;
        return result;
    }

    /// <summary>
    /// The checks run in a fixed order. Anything that is not a building is rejected. An impassable
    /// building is rejected unless it is a throne, and any throne is accepted. After that, tables
    /// and eating surfaces, gather spots, and the party spot, ritual spot and lectern defs are
    /// accepted. Anything else must be minifiable and sit in the Furniture category. For example,
    /// an impassable table is rejected at the passability check and never reaches the table test.
    /// </summary>
    private static bool ComputeEligible(ThingDef d)
    {
        if (d.category != ThingCategory.Building || d.building == null)
        {
            return false;
        }

        var throne = d.thingClass != null && typeof(Building_Throne).IsAssignableFrom(d.thingClass);
        if (d.passability == Traversability.Impassable && !throne)
        {
            return false;
        }
        if (throne)
        {
            return true;
        }

        if (d.IsTable || d.surfaceType == SurfaceType.Eat)
        {
            return true;
        }

        if (d.HasComp(typeof(CompGatherSpot)))
        {
            return true;
        }

        if (d == ThingDefOf.PartySpot || d == ThingDefOf.RitualSpot || d == ThingDefOf.Lectern)
        {
            return true;
        }

        if (!furnitureLooked)
        {
            furnitureCategory = DefDatabase<DesignationCategoryDef>.GetNamedSilentFail("Furniture");
            furnitureLooked = true;
        }

        return d.Minifiable && furnitureCategory != null &&
               d.designationCategory == furnitureCategory;
    }

    /// <summary>
    /// Returns null when there is no game component.
    /// </summary>
    public static Building For(Map map) => GameComponent_SyviTo.Instance?.CourtPlaceOn(map);

    /// <summary>
    /// True only when the building is spawned and equals the place stored for its map.
    /// </summary>
    public static bool IsPlace(Building b) => b != null && b.Spawned && For(b.Map) == b;

    /// <summary>
    /// Returns false, with nothing stored, when the component is missing or the building fails
    /// CanBe.
    /// </summary>
    public static bool Set(Building b)
    {
        var component = GameComponent_SyviTo.Instance;

        if (component == null || !CanBe(b))
        {
            return false;
        }

        component.SetCourtPlace(b);
        return true;
    }

    public static void Clear(Map map) => GameComponent_SyviTo.Instance?.ClearCourtPlace(map);

    public static Room RoomOf(Building b)
    {
        if (b == null || !b.Spawned)
        {
            return null;
        }
        return Gizmo_RoomStats.GetRoomToShowStatsFor(b);
    }

    public static bool IsProperRoom(Room room) => room is { ProperRoom: true };

    /// <summary>
    /// The targeter offers only buildings, and the validator applies the same CanBe test as Set, so
    /// no target that Set would refuse can be picked.
    /// </summary>
    public static TargetingParameters TargetParams() => new()
    {
        canTargetPawns = false,
        canTargetBuildings = true,
        canTargetItems = false,
        canTargetLocations = false,
        mapObjectTargetsMustBeAutoAttackable = false,
        validator = target => target.Thing is Building b && CanBe(b)
    };
}
