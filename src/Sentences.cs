using System;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace SyviTo
{
    /// <summary>
    /// The end of a jail sentence, and the bits of jailing that happen between arrests.
    /// </summary>
    public static class Sentences
    {
        /// <summary>
        /// How long after release a prisoner may still be in the cell before the
        /// fallback lets him go anyway.
        /// </summary>
        public const int FallbackTicks = GenDate.TicksPerDay;

        /// <summary>
        /// Without a tick manager the time reads as 0, so sentence checks made then see no time
        /// passed.
        /// </summary>
        private static int Now => Find.TickManager?.TicksGame ?? 0;

        /// <summary>
        /// Sets the prisoner to maintain-only. A flag so it gets done once, not every tick.
        /// </summary>
        public static void WriteMaintainOnly(LawCase c)
        {
            if (c == null || c.IsClosed || c.status != CaseStatus.Jailed || c.maintainOnlyDone) return;
            Pawn o = c.offender;
            if (o?.guest == null || !o.IsPrisonerOfColony) return;
            o.guest.SetExclusiveInteraction(PrisonerInteractionModeDefOf.MaintainOnly);
            c.maintainOnlyDone = true;
        }

        /// <summary>
        /// Where a jailed case stands.
        /// </summary>
        public static void Check(LawCase c)
        {
            if (c == null || c.IsClosed || c.status != CaseStatus.Jailed) return;
            GameComponent_SyviTo comp = GameComponent_SyviTo.Instance;
            if (comp == null) return;
            Pawn o = c.offender;
            int now = Now;
            // An escape followed by disappearing counts as an escape; any other disappearance
            // closes as gone.
            if (o == null || LawCase.IsGone(o))
            {
                // Gone after an escape counts as escaped; otherwise the offender is just gone.
                if (c.escapedTick >= 0) CloseEscaped(c, comp);
                else comp.CloseCase(c, "OffenderGone");
                return;
            }
            // Died
            if (o.Dead)
            {
                // Death off the map after an escape counts as an escape, not a death in jail.
                if (c.escapedTick >= 0 && !o.SpawnedOrAnyParentSpawned) CloseEscaped(c, comp);
                else
                {
                    CaseMessages.Post(c, "SyviTo_MsgDiedInJail".Translate(c.OffenderLabel));
                    comp.CloseCase(c, "Died");
                }
                return;
            }
            // Being back on the map clears the escape mark, so a recapture is not later closed as
            // an escape.
            if (o.Spawned && c.escapedTick >= 0) c.escapedTick = -1; // back on the map, so clearly not out
            // A case adopted mid-sentence has no capture stamp: the clock runs from now
            if (c.releaseTick < 0)
                c.releaseTick = (c.captureTick >= 0 ? c.captureTick : now) + JailFlow.SentenceTicks(c);
            bool due = now >= c.releaseTick;
            // Not on a map at all
            if (!o.Spawned && c.escapedTick >= 0) { CloseEscaped(c, comp); return; }
            // A pawn no longer a prisoner but still in the colony's hands was released on time or
            // early, depending on whether the due tick had passed.
            if (!o.IsPrisonerOfColony)
            {
                // No longer a prisoner
                if (LeftCustody(o))
                {
                    CaseMessages.Post(c, "SyviTo_MsgLeftCustody".Translate(c.OffenderLabel));
                    comp.CloseCase(c, "OffenderGone");
                }
                else if (due)
                {
                    CaseMessages.Post(c, "SyviTo_MsgBackAtWork".Translate(c.OffenderLabel));
                    comp.CloseCase(c, "Served");
                }
                else
                {
                    CaseMessages.Post(c, "SyviTo_MsgReleasedEarly".Translate(c.OffenderLabel));
                    comp.CloseCase(c, "ReleasedEarly");
                }
                return;
            }
            // The task scheduled at capture sets maintain-only; this handles it directly only when
            // that task is not queued.
            if (!c.maintainOnlyDone && !Enforcement.IsQueued(c, CaseTask.MaintainOnly)) WriteMaintainOnly(c);
            if (!due) return;
            // Sentence served: set them to be released, and let them go in place if that takes too long.
            if (o.guest.ExclusiveInteractionMode != PrisonerInteractionModeDefOf.Release)
            {
                o.guest.SetExclusiveInteraction(PrisonerInteractionModeDefOf.Release);
                CaseMessages.Post(c, "SyviTo_MsgSentenceServed".Translate(c.OffenderLabel));
            }
            // Release gets a full in-game day (60000 ticks) to happen the normal way before the
            // prisoner is let go in place.
            if (now < c.releaseTick + FallbackTicks) return;
            // A prisoner in transit elsewhere is not released in place; the check runs again on
            // the next sweep.
            if (o.Spawned || CaravanUtility.IsCaravanMember(o))
            {
                GenGuest.PrisonerRelease(o);
                CaseMessages.Post(c, "SyviTo_MsgReleasedInPlace".Translate(c.OffenderLabel));
                comp.CloseCase(c, "Served");
            }
        }

        /// <summary>
        /// Closes the case as an escape.
        /// </summary>
        private static void CloseEscaped(LawCase c, GameComponent_SyviTo comp)
        {
            CaseMessages.Post(c, "SyviTo_MsgEscaped".Translate(c.OffenderLabel));
            comp.CloseCase(c, "Escaped");
        }

        /// <summary>
        /// Has the pawn left the colony's custody, rather than just being in transit?
        /// </summary>
        private static bool LeftCustody(Pawn p)
        {
            // Leaving the player faction always counts as leaving custody, wherever the pawn is.
            if (p.Faction != Faction.OfPlayer) return true; // left the faction
            if (p.SpawnedOrAnyParentSpawned || CaravanUtility.IsCaravanMember(p)) return false;
            // Still belongs to them, just in transit: a shuttle, or the world
            // while it flies. Nobody lost them.
            return !ThingOwnerUtility.AnyParentIs<ActiveTransporterInfo>(p) &&
                   !ThingOwnerUtility.AnyParentIs<TravellingTransporters>(p);
        }

        /// <summary>
        /// May the case be skipped to the cell here and now?
        /// </summary>
        public static bool CanArrestNow(LawCase c) =>
            c?.offender != null && !c.IsClosed && c.status == CaseStatus.Open &&
            c.waitReason == "SyviTo_Wait_Hold";

        /// <summary>
        /// Skip the hold: press on with the arrest now.
        /// </summary>
        public static void ArrestNow(LawCase c)
        {
            if (!CanArrestNow(c)) return;
            JailFlow.LiftHold(c);
            JailFlow.Become(c);
            JailFlow.TryArrest(c, ignoreHold: true);
        }

        /// <summary>
        /// Ticks left on a jail sentence, or -1 when there is none.
        /// </summary>
        public static int TicksLeft(LawCase c)
        {
            if (c == null || c.status != CaseStatus.Jailed || c.releaseTick < 0) return -1;
            return Math.Max(0, c.releaseTick - Now);
        }

        /// <summary>
        /// Is this capture by this pawn the one the case sent its enforcer to do?
        /// </summary>
        public static bool IsOurCapture(LawCase c, Pawn byPawn)
        {
            // Only the enforcer sent by this case, while it is Enforcing under Jail or
            // SubdueThenJail, counts as our capture.
            if (c == null || c.IsClosed || c.status != CaseStatus.Enforcing || byPawn == null || c.enforcer != byPawn)
                return false;
            string p = c.activePunishment;
            return p != null &&
                   (p == SyviToDefOf.Jail?.defName || p == SyviToDefOf.SubdueThenJail?.defName);
        }

        /// <summary>
        /// Set when the enforcer actually takes the prisoner --- not when the
        /// decision is, since a prisoner can bolt during the hand-over.
        /// </summary>
        internal static void OnCaptured(LawCase c)
        {
            int now = Now;
            // After SubdueThenJail the punishment becomes plain Jail, so the jail sweeps take
            // over.
            c.activePunishment = SyviToDefOf.Jail?.defName ?? "Jail";
            c.status = CaseStatus.Jailed;
            c.captureTick = now;
            c.releaseTick = now + JailFlow.SentenceTicks(c);
            c.waitReason = null;
            // The reset lets maintain-only be applied again for this new jailing.
            c.maintainOnlyDone = false;
            // Maintain-only is set a short delay after capture instead of right away.
            Enforcement.Schedule(c, CaseTask.MaintainOnly, c.activeStage, Enforcement.MaintainOnlyDelay);
            CaseLetters.Jailed(c);
        }

        /// <summary>
        /// A jailed prisoner gets Release; the sentence keeps running and the
        /// sweep lets them go when it is done.
        /// </summary>
        internal static void ReleaseOnRepeal(LawCase c)
        {
            Pawn o = c?.offender;
            if (o?.guest == null || !o.IsPrisonerOfColony) return;
            o.guest.SetExclusiveInteraction(PrisonerInteractionModeDefOf.Release);
            CaseMessages.Post(c, "SyviTo_MsgRepealedRelease".Translate(c.OffenderLabel));
        }

        /// <summary>
        /// Absolute in-game date when the sentence ends ("Date" screen / inspect).
        /// </summary>
        public static string ReleaseDate(LawCase c)
        {
            // With no release tick the date is empty. Off the map, the date is given at longitude
            // and latitude zero.
            if (c == null || c.releaseTick < 0) return "";
            Map map = c.offender?.MapHeld;
            Vector2 longLat = map != null ? Find.WorldGrid.LongLatOf(map.Tile) : Vector2.zero;
            return GenDate.DateFullStringAt(GenDate.TickGameToAbs(c.releaseTick), longLat);
        }
    }
}
