/*
 * A Harmony patch that reports a "Used" act to CaseFiler when a covered pawn uses a watched thing
 * through CompUsable.UsedBy. It patches the base method and each concrete subclass that declares
 * its own override. Prefix decides whether to report and passes that through __state, Postfix
 * files the report after the original has run, and Finalizer undoes Prefix's depth count. Because
 * depth is counted per thread, only the outermost of nested UsedBy calls can report.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace SyviTo
{
    [HarmonyPatch]
    public static class Patch_CompUsable_UsedBy
    {
        public const string Where = "CompUsable.UsedBy";

        [System.ThreadStatic]
        private static int depth;

        public static IEnumerable<MethodBase> TargetMethods()
        {
            var baseMethod = AccessTools.DeclaredMethod(
                typeof(CompUsable), nameof(CompUsable.UsedBy), new[] { typeof(Pawn) });
            if (baseMethod != null)
                yield return baseMethod;

            // Only subclasses that declare UsedBy themselves are patched, skipping open generics
            // and methods without a body.
            foreach (var type in typeof(CompUsable).AllSubclasses())
            {
                if (type.ContainsGenericParameters)
                    continue;
                var method = AccessTools.DeclaredMethod(
                    type, nameof(CompUsable.UsedBy), new[] { typeof(Pawn) });
                if (method != null && !method.IsAbstract && method.GetMethodBody() != null)
                    yield return method;
            }
        }

        public static void Prefix(CompUsable __instance, Pawn __0, out int __state)
        {
            // __state is 0 when not counted, 1 when counted without a report, and 2 when counted
            // and due to report.
            __state = 0;
            if (!Watch.Used)
                return;

            depth++;
            __state = 1;

            // Inner, nested calls raise depth but never report.
            if (depth == 1 && Files(__instance, __0))
                __state = 2;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool Files(CompUsable __instance, Pawn p)
        {
            try
            {
                var thing = __instance?.parent;
                if (p == null || thing?.def == null || !Watch.MayMatch("Used", thing.def))
                    return false;
                if (!Offenders.IsCovered(p))
                    return false;
                if (!DetectionHooks.OnOwnJob(p, thing))
                    return false;

                // Asks whether the thing would accept this pawn, ignoring reservations and
                // reachability.
                var req = __instance.CanBeUsedBy(p, forced: false, ignoreReserveAndReachable: true);
                return req.Accepted;
            }
            catch (Exception ex)
            {
                HookGuard.Fail(Where, ex);
                return false;
            }
        }

        public static void Postfix(CompUsable __instance, Pawn __0, int __state)
        {
            // Harmony runs the postfix only when the original completes, so a throwing UsedBy
            // files nothing.
            if (__state != 2)
                return;
            try
            {
                var thing = __instance.parent;
                CaseFiler.Report(new ActEvent("Used", thing.def, __0) { thing = thing });
            }
            catch (Exception ex)
            {
                HookGuard.Fail(Where, ex);
            }
        }

        public static void Finalizer(int __state)
        {
            // The finalizer also runs when the original throws, so depth drops by one whenever
            // Prefix raised it.
            if (__state != 0 && depth > 0)
                depth--;
        }
    }
}
