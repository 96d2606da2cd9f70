/*
 * More Harmony hooks: mental breaks, ingestion, history events and finished bills, each ending in
 * CaseFiler.Report. The break and ingestion patches use Harmony's __state to carry facts read in
 * the prefix, before the original runs, to a postfix that files only if the original succeeded.
 * Each hook guards its work with try/catch and HookGuard.Fail under its Where label, and keeps the
 * heavy work in a non-inlined method behind a Watch flag check.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;

namespace SyviTo;

[HarmonyPatch(typeof(MentalStateHandler), "TryStartMentalState")]
public static class Patch_MentalStateHandler_TryStartMentalState
{
    public const string Where = "MentalStateHandler.TryStartMentalState";

    public static void Prefix(Pawn ___pawn, Pawn otherPawn, out bool __state)
    {
        // Starting from false means any early return counts as not ordered.
        __state = false;
        // Breaks aimed at another pawn are never filed, so they are not checked; a break with no
        // other pawn, or with the pawn itself, is.
        if (!Watch.Break || (otherPawn != null && otherPawn != ___pawn))
        {
            return;
        }
        // The order state is read before the original method runs, so it reflects the pawn's
        // situation before the break begins.
        __state = OrderedAtStart(___pawn);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool OrderedAtStart(Pawn pawn)
    {
        try
        {
            return Offenders.OnPlayerOrder(pawn);
        }
        catch (System.Exception ex)
        {
            HookGuard.Fail(Where, ex);
            return false;
        }
    }

    /// <summary>
    /// __state is the prefix's answer to whether the pawn was on a player order.
    /// </summary>
    public static void Postfix(MentalStateHandler __instance, Pawn ___pawn, MentalStateDef stateDef,
                              Pawn otherPawn, bool __result, bool __state)
    {
        if (!Watch.Break || !__result)
        {
            return;
        }
        File(__instance, ___pawn, stateDef, otherPawn, __state);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void File(MentalStateHandler __instance, Pawn ___pawn, MentalStateDef stateDef,
                              Pawn otherPawn, bool orderedAtStart)
    {
        try
        {
            var state = __instance.CurState;
            // The current state must be the very def that was requested; if a different state
            // ended up current, nothing is filed.
            if (state?.def == null || state.def != stateDef || !Watch.MayMatch("Break", state.def))
            {
                return;
            }
            // Breaks aimed at another pawn are rejected here as well, because the postfix runs
            // whether or not the prefix checked them.
            if (otherPawn != null && otherPawn != ___pawn)
            {
                return;
            }
            // A player-ordered break is skipped only when the playerOrdersExempt setting is on;
            // otherwise it is filed like any other.
            if (orderedAtStart && SyviToMod.S.playerOrdersExempt)
            {
                return;
            }

            var ev = new ActEvent("Break", state.def, ___pawn) { mentalState = state };
            // A drug binge adds its chemical and drug category. A corpse obsession whose corpse
            // lies in a grave adds DugUp and the corpse.
            if (state is MentalState_BingingDrug binge)
            {
                ev.chemical = binge.chemical;
                ev.drugCategory = DrugInfo.BingeCategory(binge);
            }
            else if (state is MentalState_CorpseObsession corpse && DetectionHooks.InGrave(corpse.corpse))
            {
                ev.notes |= CaseNotes.DugUp;
                ev.thing = corpse.corpse;
            }
            CaseFiler.Report(ev);
        }
        catch (System.Exception ex)
        {
            HookGuard.Fail(Where, ex);
        }
    }
}

[HarmonyPatch(typeof(Thing), "Ingested")]
public static class Patch_Thing_Ingested
{
    public const string Where = "Thing.Ingested";

    /// <summary>
    /// Carried from prefix to postfix. The default has file set to false, so the postfix does
    /// nothing unless Read gets to its end.
    /// </summary>
    public struct State
    {
        public bool file;

        public ActFacts facts;

        public ChemicalDef chemical;

        public DrugCategory drugCategory;
    }

    public static void Prefix(Thing __instance, Pawn ingester, out State __state)
    {
        __state = default;
        if (!Watch.Ate)
        {
            return;
        }
        // The facts are read before the original method runs, while the thing is still in its
        // state before it was eaten.
        __state = Read(__instance, ingester);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static State Read(Thing __instance, Pawn ingester)
    {
        var state = default(State);
        try
        {
            var def = __instance?.def;
            if (def == null || ingester == null || __instance.Destroyed || !Watch.MayMatch("Ate", def))
            {
                return state;
            }
            // Only covered pawns are filed, and only when the eaten thing is a target of their own
            // current job.
            if (!Offenders.IsCovered(ingester) || !DetectionHooks.OnOwnJob(ingester, __instance))
            {
                return state;
            }
            state.facts = FoodFacts.Of(__instance);
            state.chemical = DrugInfo.ChemicalOf(def);
            state.drugCategory = DrugInfo.CategoryOf(def);
            state.file = true;
        }
        catch (System.Exception ex)
        {
            // Resetting throws away any facts read before the exception; file stays false.
            state = default(State);
            HookGuard.Fail(Where, ex);
        }
        return state;
    }

    public static void Postfix(Thing __instance, Pawn ingester, State __state)
    {
        if (!__state.file)
        {
            return;
        }
        try
        {
            // The postfix still uses the def and reference captured on __instance even if eating
            // has destroyed the thing.
            var ev = new ActEvent("Ate", __instance.def, ingester)
            {
                thing = __instance,
                facts = __state.facts,
                chemical = __state.chemical,
                drugCategory = __state.drugCategory
            };
            CaseFiler.Report(ev);
        }
        catch (System.Exception ex)
        {
            HookGuard.Fail(Where, ex);
        }
    }
}

[HarmonyPatch(typeof(HistoryEventsManager), "RecordEvent")]
public static class Patch_HistoryEventsManager_RecordEvent
{
    public const string Where = "HistoryEventsManager.RecordEvent";

    public static void Postfix(HistoryEvent historyEvent)
    {
        if (!Watch.RecordedAct)
        {
            return;
        }
        File(historyEvent);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void File(HistoryEvent historyEvent)
    {
        try
        {
            var def = historyEvent.def;
            if (def == null || !Watch.MayMatch("RecordedAct", def))
            {
                return;
            }
            // Events without a Pawn doer are skipped. The victim is optional and stays null when
            // the args hold none.
            if (!historyEvent.args.TryGetArg<Pawn>(HistoryEventArgsNames.Doer, out var doer) || doer == null)
            {
                return;
            }
            historyEvent.args.TryGetArg<Pawn>(HistoryEventArgsNames.Victim, out var victim);
            CaseFiler.Report(new ActEvent("RecordedAct", def, doer) { victim = victim });
        }
        catch (System.Exception ex)
        {
            HookGuard.Fail(Where, ex);
        }
    }
}

[HarmonyPatch(typeof(RecordsUtility), "Notify_BillDone")]
public static class Patch_RecordsUtility_Notify_BillDone
{
    public const string Where = "RecordsUtility.Notify_BillDone";

    public static void Postfix(Pawn billDoer, System.Collections.Generic.List<Thing> products)
    {
        if (!Watch.Bill)
        {
            return;
        }
        File(billDoer, products);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void File(Pawn billDoer, System.Collections.Generic.List<Thing> products)
    {
        try
        {
            // The recipe comes from the doer's current job, because the hook gets only the doer
            // and the products.
            var recipe = billDoer?.CurJob?.RecipeDef;
            if (recipe == null || !Watch.MayMatch("Bill", recipe))
            {
                return;
            }
            var ev = new ActEvent("Bill", recipe, billDoer);
            // For a medical bill, the pawn that gives the bill becomes the victim.
            if (billDoer.CurJob.bill is Bill_Medical medical && medical.billStack?.billGiver is Pawn patient)
            {
                ev.victim = patient;
            }
            // Only the first product is recorded; an empty or null product list leaves thing
            // unset.
            if (products != null && products.Count > 0)
            {
                ev.thing = products[0];
            }
            CaseFiler.Report(ev);
        }
        catch (System.Exception ex)
        {
            HookGuard.Fail(Where, ex);
        }
    }
}
