/*
 * When a building spawns fresh, not as a reload, passes it to the game component's
 * CourtPlaceSpawned, but only when some court place already exists. Errors go to HookGuard.Fail.
 */
using HarmonyLib;
using Verse;

namespace SyviTo;

[HarmonyPatch(typeof(Building), "SpawnSetup")]
public static class Patch_Building_SpawnSetup
{
    public const string Where = "Building.SpawnSetup";

    public static void Postfix(Building __instance, bool respawningAfterLoad)
    {
        // Spawns while a save loads are skipped, so loading does not count as placing a building.
        if (respawningAfterLoad)
        {
            return;
        }
        Work(__instance);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Work(Building building)
    {
        try
        {
            var component = GameComponent_SyviTo.Instance;
            // With no component or no court place on any map, there is nothing to update.
            if (component == null || !component.AnyCourtPlace)
            {
                return;
            }
            component.CourtPlaceSpawned(building);
        }
        catch (System.Exception ex)
        {
            HookGuard.Fail(Where, ex);
        }
    }
}
