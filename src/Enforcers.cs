/*
 * Chooses which colonist enforces a case. Pick takes the free colonists spawned on the offender's
 * map. PickFrom keeps the case's latched enforcer while it stays able, free and able to reach the
 * offender. Otherwise it filters candidates by IsAble (fit for the kind of need), then IsFree
 * (available now), sorts wardens first and then by distance, and returns the first that can reach.
 * When it returns null, waitReason says whether the offender is away, nobody is able, or everyone
 * able is busy or can't reach. The remaining helpers check danger near the offender, resistance
 * and bed reservations.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace SyviTo
{
    public static class Enforcers
    {
        public static Pawn Pick(LawCase c, EnforcerNeed need) => Pick(c, need, out _);

        public static Pawn Pick(LawCase c, EnforcerNeed need, out string waitReason)
        {
            var offender = c?.offender;
            if (offender == null || !offender.Spawned || offender.Map == null)
            {
                waitReason = "SyviTo_Wait_Away";
                return null;
            }
            return PickFrom(c, need, offender.Map.mapPawns.FreeColonistsSpawned, out waitReason);
        }

        public static Pawn PickFrom(LawCase c, EnforcerNeed need, IEnumerable<Pawn> candidates, out string waitReason)
        {
            waitReason = null;
            var offender = c?.offender;
            if (offender == null || !offender.Spawned)
            {
                waitReason = "SyviTo_Wait_Away";
                return null;
            }
            bool wardensOnly = SyviToMod.S.enforcers == EnforcerMode.WardensOnly;

            var latched = c.enforcer;
            // The latched pawn is kept ahead of any closer or warden candidate.
            if (latched != null && latched.Spawned &&
                latched.Map == offender.Map &&
                IsAble(latched, offender, need, wardensOnly) && IsFree(latched, c) &&
                latched.CanReach(offender, PathEndMode.Touch, Danger.Deadly))
                return latched;

            // Counts able pawns, busy or not. Three able but busy pawns give "Busy", no able pawns
            // give "NoEnforcer", and able, free pawns that can't reach also give "Busy".
            int total = 0;
            // tmp is one static scratch list, cleared before filling and again in finally, so it
            // is empty between calls.
            tmp.Clear();
            try
            {
                foreach (var p in candidates)
                {
                    if (p == null || p.Map != offender.Map)
                        continue;
                    if (!IsAble(p, offender, need, wardensOnly))
                        continue;
                    total++;
                    if (!IsFree(p, c))
                        continue;
                    tmp.Add(new Candidate
                    {
                        pawn = p,
                        warden = IsWarden(p),
                        distSq = (p.Position - offender.Position).LengthHorizontalSquared,
                    });
                }
                // Wardens sort before non-wardens whatever their distance: a warden at distSq 100
                // comes before a non-warden at distSq 4. Within each group, the nearest comes
                // first.
                tmp.Sort((a, b) => a.warden != b.warden ? (a.warden ? -1 : 1) : a.distSq.CompareTo(b.distSq));

                foreach (var x in tmp)
                    if (x.pawn.CanReach(offender, PathEndMode.Touch, Danger.Deadly))
                        return x.pawn;
            }
            finally
            {
                tmp.Clear();
            }

            waitReason = total == 0 ? "SyviTo_Wait_NoEnforcer" : "SyviTo_Wait_Busy";
            return null;
        }

        public static bool IsAble(Pawn p, Pawn offender, EnforcerNeed need, bool wardensOnly)
        {
            if (p == null || p == offender || p.Dead || !p.RaceProps.Humanlike)
                return false;
            if (!p.IsFreeNonSlaveColonist || DlcSupport.IsSlave(p) || p.IsQuestLodger())
                return false;
            if (!p.DevelopmentalStage.Adult())
                return false;
            if (p.health?.capacities == null || !p.health.capacities.CapableOf(PawnCapacityDefOf.Moving))
                return false;
            // Subduing needs a pawn able to do violence, and arresting needs manipulation.
            // SubdueAndArrest needs both.
            if (need == EnforcerNeed.Subdue || need == EnforcerNeed.SubdueAndArrest)
                if (p.WorkTagIsDisabled(WorkTags.Violent))
                    return false;

            if (need == EnforcerNeed.Arrest || need == EnforcerNeed.SubdueAndArrest)
                if (!p.health.capacities.CapableOf(PawnCapacityDefOf.Manipulation))
                    return false;
            if (wardensOnly && !IsWarden(p))
                return false;
            return true;
        }

        public static bool IsFree(Pawn p, LawCase c)
        {
            if (p == null || !p.Spawned || p.Downed || p.Dead || !p.Awake() || p.InMentalState || p.Drafted)
                return false;
            // Pawns under a lord, such as those in a ritual or caravan group, are not free.
            if (p.GetLord() != null)
                return false;
            if (p.IsCarryingPawn())
                return false;

            var offender = c?.offender;
            // A colonist the offender is murderously targeting is never sent after it.
            if (offender?.MentalState is MentalState_MurderousRage rage && rage.target == p)
                return false;

            var job = p.CurJob;
            if (job == null)
                return true;
            // An enforcement job already aimed at this offender leaves the pawn free only when it
            // is the case's own enforcer.
            if (offender != null && EnforcerJobs.IsEnforcementJob(job, offender))
                return c.enforcer == p;

            return !MustNotDrop(job);
        }

        public static bool MustNotDrop(Job job)
        {
            if (job?.def == null)
                return false;
            // Forced jobs, jobs that can't be casually interrupted, fleeing and surgery bills are
            // never dropped for enforcement.
            if (job.playerForced || !job.def.casualInterruptible)
                return true;
            if (job.def == JobDefOf.Flee || job.def == JobDefOf.FleeAndCower || job.def == JobDefOf.FleeAndCowerShort)
                return true;
            if (job.def == JobDefOf.DoBill && job.RecipeDef != null && job.RecipeDef.IsSurgery)
                return true;
            return false;
        }

        public static bool IsWarden(Pawn p) =>
            p?.workSettings != null && p.workSettings.EverWork &&
            !p.WorkTypeIsDisabled(WorkTypeDefOf.Warden) &&
            p.workSettings.WorkIsActive(WorkTypeDefOf.Warden);

        public static bool DangerBlocks(Pawn offender)
        {
            if (offender == null || !offender.Spawned || offender.Map == null)
                return false;
            // Blocked by any active hostile threat on the map, or by enemies near the offender.
            return GenHostility.AnyHostileActiveThreatToPlayer(offender.Map)
                   || PawnUtility.EnemiesAreNearby(offender, 9);
        }

        public static bool FightsBack(Pawn p) => p?.MentalState != null && p.MentalState.ForceHostileTo(Faction.OfPlayer);

        public static bool CanTakeToBed(Pawn enforcer, Pawn offender, Building_Bed bed)
        {
            if (enforcer == null || offender == null || bed == null)
                return false;
            // Both the offender and every sleeping slot of the bed must be reservable.
            return enforcer.CanReserve(offender) && enforcer.CanReserve(bed, bed.SleepingSlotsCount, 0);
        }

        private struct Candidate
        {
            public Pawn pawn;
            public bool warden;
            public float distSq;
        }

        private static readonly List<Candidate> tmp = new List<Candidate>();
    }
}
