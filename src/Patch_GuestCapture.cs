/*
 * Harmony postfixes link the game's capture and escape events to law cases. When a player pawn
 * captures someone, that pawn's cases are searched from the end, and only the first case
 * Sentences.IsOurCapture accepts for this captor is told of the capture. When a prisoner escapes,
 * each open jailed case of his gets its escape tick stamped. Exceptions are caught and passed to
 * HookGuard.Fail.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace SyviTo
{
	[HarmonyPatch(typeof(Pawn_GuestTracker), nameof(Pawn_GuestTracker.CapturedBy))]
	public static class Patch_Pawn_GuestTracker_CapturedBy
	{
		public static void Postfix(Pawn ___pawn, Faction by, Pawn byPawn)
		{
			try
			{
				if (byPawn == null ||
					___pawn == null ||
					by == null ||
					!by.IsPlayer)
					return;

				var comp = GameComponent_SyviTo.Instance;
				if (comp == null)
					return;

				var cases = comp.CasesOf(___pawn);
				// The capture counts only when the pawn actually ended up as the colony's
				// prisoner.
				if (cases.Count == 0 || !___pawn.IsPrisonerOfColony)
					return;

				// Several cases may point at the same pawn, but only the case
				// enforced by this captor may respond to this event.
				for (int i = cases.Count - 1; i >= 0; i--)
				{
					var lawCase = cases[i];
					if (Sentences.IsOurCapture(lawCase, byPawn))
					{
						Sentences.OnCaptured(lawCase);
						return;
					}
				}
			} catch (System.Exception e) { HookGuard.Fail("Pawn_GuestTracker.CapturedBy", e); }
		}
	}

	[HarmonyPatch(typeof(RimWorld.GuestUtility), "Notify_PrisonerEscaped")]
	public static class Patch_GuestUtility_NotifyPrisonerEscaped
	{
		public static void Postfix(Pawn prisoner)
		{
			try
			{
				if (prisoner == null) return;
				var comp = GameComponent_SyviTo.Instance;
				if (comp == null) return;
				System.Collections.Generic.IReadOnlyList<LawCase> cases = comp.CasesOf(prisoner);
				for (int i = 0; i < cases.Count; i++)
				{
					LawCase c = cases[i];
					// An escapedTick below zero means unset, so a repeated escape notice keeps the
					// first tick.
					if (!c.IsClosed && c.status == CaseStatus.Jailed && c.escapedTick < 0)
						c.escapedTick = Find.TickManager?.TicksGame ?? 0;
				}
			} catch (System.Exception e) { HookGuard.Fail("GuestUtility.Notify_PrisonerEscaped", e); }
		}
	}
}
