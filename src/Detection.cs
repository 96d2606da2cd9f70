/*
 * Harmony postfixes that turn finished game actions into ActEvents for CaseFiler.Report. They
 * cover interactions, social fights, record changes, ignite casts and the corpse obsession break.
 * Each postfix checks a cheap Watch flag and only then calls a separate File method. File wraps
 * its work in try/catch and sends any exception to HookGuard.Fail with the patch's Where label, so
 * a failure never reaches the patched game method. DetectionHooks holds the shared checks for job
 * targets, tables and graves.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace SyviTo;

[HarmonyPatch(typeof(Pawn_InteractionsTracker), "TryInteractWith")]
public static class Patch_Pawn_InteractionsTracker_TryInteractWith
{
    public const string Where = "Pawn_InteractionsTracker.TryInteractWith";

    /// <summary>
    /// Harmony fills ___pawn with the tracker's private pawn field. A false __result means no
    /// interaction took place, so nothing is filed.
    /// </summary>
    public static void Postfix(Pawn ___pawn, Pawn recipient, InteractionDef intDef, bool __result)
    {
        if (!Watch.Interaction || !__result)
        {
            return;
        }
        File(___pawn, recipient, intDef, __result);
    }

    /// <summary>
    /// NoInlining makes the JIT keep this as its own method apart from the postfix that calls it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void File(Pawn ___pawn, Pawn recipient, InteractionDef intDef, bool __result)
    {
        try
        {
            // Watch.MayMatch takes the category name and the def, and runs before the event is
            // built, so defs that cannot match cost no allocation.
            if (intDef == null || !Watch.MayMatch("Interaction", intDef))
            {
                return;
            }
            CaseFiler.Report(new ActEvent("Interaction", intDef, ___pawn) { victim = recipient });
        }
        catch (System.Exception ex)
        {
            HookGuard.Fail(Where, ex);
        }
    }
}

[HarmonyPatch(typeof(Pawn_InteractionsTracker), "StartSocialFight")]
public static class Patch_Pawn_InteractionsTracker_StartSocialFight
{
    public const string Where = "Pawn_InteractionsTracker.StartSocialFight";

    public static void Postfix(Pawn ___pawn, Pawn otherPawn)
    {
        if (!Watch.StartedSocialFight)
        {
            return;
        }
        File(___pawn, otherPawn);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void File(Pawn ___pawn, Pawn otherPawn)
    {
        try
        {
            // The fight is filed only if the pawn really ended up in the SocialFighting state once
            // the original method ran, and only if the act def is loaded.
            if (___pawn == null || ___pawn.MentalStateDef != MentalStateDefOf.SocialFighting ||
                SyviToActDefOf.StartedSocialFight == null)
            {
                return;
            }
            CaseFiler.Report(new ActEvent("Special", SyviToActDefOf.StartedSocialFight, ___pawn)
            {
                victim = otherPawn
            });
        }
        catch (System.Exception ex)
        {
            HookGuard.Fail(Where, ex);
        }
    }
}

[HarmonyPatch(typeof(Pawn_RecordsTracker), "Increment")]
public static class Patch_Pawn_RecordsTracker_Increment
{
    public const string Where = "Pawn_RecordsTracker.Increment";

    public static void Postfix(Pawn_RecordsTracker __instance, RecordDef def)
    {
        if (!Watch.Record)
        {
            return;
        }
        File(__instance, def);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void File(Pawn_RecordsTracker __instance, RecordDef def)
    {
        try
        {
            // Increment adds one step, so only Int records are filed from it.
            if (def == null || def.type != RecordType.Int || !Watch.MayMatch("Record", def))
            {
                return;
            }
            CaseFiler.Report(new ActEvent("Record", def, __instance.pawn));
        }
        catch (System.Exception ex)
        {
            HookGuard.Fail(Where, ex);
        }
    }
}

[HarmonyPatch(typeof(Pawn_RecordsTracker), "AddTo")]
public static class Patch_Pawn_RecordsTracker_AddTo
{
    public const string Where = "Pawn_RecordsTracker.AddTo";

    public static void Postfix(Pawn_RecordsTracker __instance, RecordDef def, float value)
    {
        if (!Watch.Record)
        {
            return;
        }
        File(__instance, def, value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void File(Pawn_RecordsTracker __instance, RecordDef def, float value)
    {
        try
        {
            if (def == null || !Watch.MayMatch("Record", def))
            {
                return;
            }

            // An Int record counts when the added value rounds to at least one: 0.6 counts and 0.4
            // does not. A Float record counts for any positive value, and records of any other
            // type are never filed.
            bool counted;
            if (def.type == RecordType.Int)
            {
                counted = UnityEngine.Mathf.Round(value) >= 1;
            }
            else
            {
                counted = def.type == RecordType.Float && value > 0f;
            }

            if (!counted)
            {
                return;
            }
            CaseFiler.Report(new ActEvent("Record", def, __instance.pawn));
        }
        catch (System.Exception ex)
        {
            HookGuard.Fail(Where, ex);
        }
    }
}

[HarmonyPatch(typeof(Verb_Ignite), "TryCastShot")]
public static class Patch_Verb_Ignite_TryCastShot
{
    public const string Where = "Verb_Ignite.TryCastShot";

    /// <summary>
    /// Only successful casts are filed.
    /// </summary>
    public static void Postfix(Verb_Ignite __instance, bool __result)
    {
        if (!Watch.SetFire || !__result)
        {
            return;
        }
        File(__instance, __result);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void File(Verb_Ignite __instance, bool __result)
    {
        try
        {
            var pawn = __instance.CasterPawn;
            if (pawn == null || SyviToActDefOf.SetFire == null)
            {
                return;
            }
            // The recorded thing is the cast target's Thing, which is null when the target is a
            // cell.
            CaseFiler.Report(new ActEvent("Special", SyviToActDefOf.SetFire, pawn)
            {
                thing = __instance.CurrentTarget.Thing
            });
        }
        catch (System.Exception ex)
        {
            HookGuard.Fail(Where, ex);
        }
    }
}

public static class DetectionHooks
{
    /// <summary>
    /// True only when the thing is one of the three targets of the pawn's current job; a null
    /// thing, null pawn or no job gives false.
    /// </summary>
    public static bool OnOwnJob(Pawn pawn, Thing thing)
    {
        if (thing == null)
        {
            return false;
        }
        var job = pawn?.CurJob;
        if (job == null)
        {
            return false;
        }
        return job.targetA.Thing == thing || job.targetB.Thing == thing || job.targetC.Thing == thing;
    }

    /// <summary>
    /// Scans the things in the same cell for a table other than the thing itself, so a table never
    /// counts as lying on itself.
    /// </summary>
    public static bool OnTable(Thing thing)
    {
        if (thing == null || !thing.Spawned || thing.Map == null)
        {
            return false;
        }
        var list = thing.Position.GetThingList(thing.Map);
        for (var i = 0; i < list.Count; i++)
        {
            var other = list[i];
            if (other != thing && other.def != null && other.def.IsTable)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when the corpse's holder is a grave building; a null corpse gives false.
    /// </summary>
    public static bool InGrave(Corpse corpse) => corpse?.ParentHolder is Building_Grave;
}

[HarmonyPatch(typeof(MentalState_CorpseObsession), "MentalStateTick")]
public static class Patch_MentalState_CorpseObsession_MentalStateTick
{
    public const string Where = "MentalState_CorpseObsession.MentalStateTick";

    /// <summary>
    /// The table holds its keys weakly, so each Seen record goes away with its mental state and
    /// needs no cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<MentalState_CorpseObsession, Seen> seen = new();

    /// <summary>
    /// Memory of one obsession across ticks: whether an unhauled tick was seen, which corpse was
    /// the target, and the notes gathered before the haul.
    /// </summary>
    private sealed class Seen
    {
        public bool unhauled;

        public Corpse corpse;

        public CaseNotes notes;
    }

    public static void Postfix(MentalState_CorpseObsession __instance)
    {
        if (!Watch.DisplayedCorpse)
        {
            return;
        }
        File(__instance);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void File(MentalState_CorpseObsession __instance)
    {
        try
        {
            var pawn = __instance.pawn;
            // Ticks for a state that is no longer the pawn's current one are ignored.
            if (pawn == null || pawn.MentalState != __instance)
            {
                return;
            }

            var state = seen.GetValue(__instance, _ => new Seen());

            // Before the haul, each tick records the target corpse. When the target changes, the
            // notes are reset, so a DugUp note from an earlier corpse does not carry over. DugUp
            // is added while the corpse still lies in a grave.
            if (!__instance.alreadyHauledCorpse)
            {
                var corpse = __instance.corpse;
                if (corpse != state.corpse)
                {
                    state.corpse = corpse;
                    state.notes = CaseNotes.None;
                }
                if (DetectionHooks.InGrave(corpse))
                {
                    state.notes |= CaseNotes.DugUp;
                }
                state.unhauled = true;
                return;
            }

            // Filing happens on the first tick after the haul, and only if an unhauled tick was
            // seen before it. Clearing unhauled afterwards keeps later ticks from filing the same
            // display again.
            if (!state.unhauled || SyviToActDefOf.DisplayedCorpse == null)
            {
                return;
            }
            state.unhauled = false;

            var notes = state.notes;
            var corpseNow = __instance.corpse;
            // The table check uses the corpse's current spot, so OnTable describes where the
            // corpse was put down.
            if (DetectionHooks.OnTable(corpseNow))
            {
                notes |= CaseNotes.OnTable;
            }

            CaseFiler.Report(new ActEvent("Special", SyviToActDefOf.DisplayedCorpse, pawn)
            {
                thing = corpseNow,
                notes = notes
            });
        }
        catch (System.Exception ex)
        {
            HookGuard.Fail(Where, ex);
        }
    }
}
