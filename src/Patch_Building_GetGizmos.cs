/*
 * Adds the court place switch to a building's gizmos when that building is the only thing selected
 * and can be a court place. The original sequence is wrapped in a lazy iterator that yields the
 * original gizmos and then the switch. Errors while building the switch are caught where it is
 * made, so a failure drops only the switch and keeps the other gizmos.
 */
using System.Collections.Generic;
using HarmonyLib;
using Verse;

namespace SyviTo;

[HarmonyPatch(typeof(Building), "GetGizmos")]
public static class Patch_Building_GetGizmos
{
    public const string Where = "Building.GetGizmos";

    public static void Postfix(Building __instance, ref IEnumerable<Gizmo> __result)
    {
        if (!Watch.AnyLaw)
        {
            return;
        }
        Work(__instance, ref __result);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Work(Building building, ref IEnumerable<Gizmo> result)
    {
        try
        {
            if (LawsTestHooks.CourtGizmoThrows)
            {
                throw new System.InvalidOperationException("test: the court place gizmo hook throws");
            }
            // A null result, a selection other than this building alone, or an ineligible building
            // leaves the gizmos as they are.
            if (result == null || Find.Selector?.SingleSelectedObject != building || !CourtPlace.CanBe(building))
            {
                return;
            }
            result = Append(result, building);
        }
        catch (System.Exception ex)
        {
            HookGuard.Fail(Where, ex);
        }
    }

    /// <summary>
    /// This runs only when the caller enumerates it, after Work has returned, so a failure in Make
    /// is caught inside Make and not by Work's try.
    /// </summary>
    private static IEnumerable<Gizmo> Append(IEnumerable<Gizmo> original, Building building)
    {
        foreach (var gizmo in original)
        {
            yield return gizmo;
        }

        var added = Make(building);
        // A switch that failed to build comes back as null and is skipped.
        if (added != null)
        {
            yield return added;
        }
    }

    private static Gizmo Make(Building building)
    {
        try
        {
            return new Command_CourtPlace(building);
        }
        catch (System.Exception ex)
        {
            HookGuard.Fail(Where + ", the switch", ex);
            return null;
        }
    }
}
