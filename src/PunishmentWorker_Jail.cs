using System;
using System.Linq;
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
    /// How a prisoner is given over, and how long they stay.
    /// </summary>
    public static class JailFlow
    {
        /// <summary>
        /// How long a sentence lasts, in ticks: the law's days, or the severity's
        /// default days when no law stands.
        /// </summary>
        public static int SentenceTicks(LawCase c)
        {
            Law law = c?.LawFor(c.activeStage) ?? c?.CurrentLaw;
            // The stage's own law wins over the case's current law; with neither, the severity
            // picks default days. 60000 ticks make one in-game day, so three days come to 180000
            // ticks.
            return law != null
                ? Lawbook.ClampDays(law.days) * GenDate.TicksPerDay
                : Lawbook.DefaultDays(c?.severity ?? LawSeverity.Moderate) * GenDate.TicksPerDay;
        }

        /// <summary>
        /// How long one guilt token is good for: the sentence and then some.
        /// </summary>
        public static int RenewalTicks(LawCase c) =>
            SentenceTicks(c) + GenDate.TicksPerDay;

        /// <summary>
        /// Begin serving: set the jail mode, and the bed if already held.
        /// </summary>
        public static void Become(LawCase c)
        {
            if (c == null || c.IsClosed) return;
            c.activePunishment = SyviToDefOf.Jail?.defName ?? "Jail";
            if (c.status != CaseStatus.Jailed) c.status = CaseStatus.Open;
            c.waitReason = null;
        }

        /// <summary>
        /// Is a running enforcer job taking the offender to jail?
        /// </summary>
        public static bool ArrestRuns(LawCase c) =>
            c?.enforcer != null && EnforcerJobs.TakesToJail(c.enforcer, c.offender);

        /// <summary>
        /// Stops an arrest or capture this mod is running, and gives the
        /// offender his bed back. Anything else this enforcer wants to do waits.
        /// </summary>
        public static void EndArrest(LawCase c)
        {
            if (c?.enforcer == null || c.offender == null) return;
            // The bitwise OR makes both End calls run, so an Arrest and a Capture job are each
            // ended even when the first call already finds one.
            if (EnforcerJobs.End(c.enforcer, JobDefOf.Arrest, c.offender) |
                EnforcerJobs.End(c.enforcer, JobDefOf.Capture, c.offender))
            {
                // The bed is given back only when a job of ours was really ended, never for a job
                // that finished or was someone else's.
                GiveOldBedBack(c);
            }
        }

        /// <summary>
        /// Offender is now dangerous: stop, and hold until they quiet down.
        /// </summary>
        public static bool CallOffInDanger(LawCase c)
        {
            Pawn o = c?.offender;
            // This only applies while an enforcer is assigned; a case with no enforcer has nothing
            // to call off.
            if (o == null || c.enforcer == null || !Enforcers.DangerBlocks(o)) return false;
            EndArrest(c);
            WaitReasons.Set(c, "SyviTo_Wait_Danger");
            return true;
        }

        /// <summary>
        /// Has the hold on this case been lifted?
        /// </summary>
        public static bool HoldLifted(LawCase c) => c != null && c.holdLifted;

        /// <summary>
        /// Press on: the next attempt ignores the hold.
        /// </summary>
        public static void LiftHold(LawCase c)
        {
            if (c == null) return;
            c.holdLifted = true;
        }

        /// <summary>
        /// One try at taking someone to jail. False means wait a little and try
        /// again; says why in waitReason. Returns true once they are on their way.
        /// </summary>
        public static bool TryArrest(LawCase c, bool ignoreHold)
        {
            Pawn o = c?.offender;
            if (o == null || c.IsClosed || o.Dead || c.status == CaseStatus.Jailed) return false;
            // Someone who is already a prisoner closes the case rather than waiting on it.
            if (o.IsPrisonerOfColony) { AlreadyPrisoner(c); return false; }
            // A hold waits until lifted; the letter goes out only when the wait reason is new and
            // the letter has never been sent for this case.
            if (!ignoreHold && DlcSupport.HeldForArrestNow(o) && !HoldLifted(c))
            {
                if (WaitReasons.Set(c, "SyviTo_Wait_Hold") &&
                    CaseLetters.Once(c, "Hold"))
                {
                    HoldLetter(c);
                }
                return false;
            }
            if (!o.Spawned) { WaitReasons.Set(c, "SyviTo_Wait_Away"); return false; }
            // A downed pawn cannot fight back, so the check applies only to a pawn still on their
            // feet.
            if (!o.Downed && Enforcers.FightsBack(o)) { WaitReasons.Set(c, "SyviTo_Wait_HostileBreak"); return false; }
            if (o.carryTracker?.CarriedThing is Pawn) { WaitReasons.Set(c, "SyviTo_Wait_Carrying"); return false; }
            if (Enforcers.DangerBlocks(o)) { WaitReasons.Set(c, "SyviTo_Wait_Danger"); return false; }
            Pawn e = Enforcers.Pick(c, EnforcerNeed.Arrest, out string why);
            if (e == null)
            {
                // Only a missing enforcer sends a letter; other reasons from Pick just set the
                // wait reason.
                if (WaitReasons.Set(c, why) && why == "SyviTo_Wait_NoEnforcer" &&
                    CaseLetters.Once(c, "NoEnforcer"))
                {
                    CaseLetters.NoEnforcer(c);
                }
                return false;
            }
            Building_Bed bed = FindPrisonerBed(o, e);
            if (bed == null)
            {
                if (WaitReasons.Set(c, "SyviTo_Wait_NoBed") && CaseLetters.Once(c, "NoBed"))
                    NoBedLetter(c);
                return false;
            }
            if (!Enforcers.CanTakeToBed(e, o, bed)) { WaitReasons.Set(c, "SyviTo_Wait_Reserved"); return false; }
            // This must come before the job starts: the offender's own reservations would
            // otherwise block the enforcer from taking the bed or bringing them down.
            EndJobHoldingReservations(o);
            // The guilt has to outlast the whole sentence, so it gets one spare day; three days of
            // jail give 240000 ticks of guilt.
            Guilt.AtLeast(o, RenewalTicks(c));
            // Noted before the job starts, because the capture takes the offender's own bed away
            // from them.
            NoteOldBed(c, o);
            // A downed pawn cannot be arrested, only captured; both jobs take the pawn and then
            // the bed as targets.
            Job job = JobMaker.MakeJob(o.Downed ? JobDefOf.Capture : JobDefOf.Arrest, o, bed);
            job.count = 1;
            // The enforcer and status are set before the start, so that the failure path below can
            // still tell a started case from an unstarted one.
            c.enforcer = e;
            c.status = CaseStatus.Enforcing;
            c.waitReason = null;
            if (EnforcerJobs.Start(e, job)) return true;
            // A start that fails leaves the case marked Enforcing with an enforcer; the sweep sees
            // no job running and turns the case back to Open.
            WaitReasons.Set(c, "SyviTo_Wait_Reserved");
            return false;
        }

        /// <summary>
        /// Offender's own job holds reservations (taming, hauling...) that block
        /// the enforcer from taking the same bed or sending them down.
        /// </summary>
        private static void EndJobHoldingReservations(Pawn o)
        {
            if (o.jobs?.curJob == null || o.Map == null) return;
            // One reservation held by the offender is enough to end their job; the loop stops at
            // the first.
            var all = o.Map.reservationManager.ReservationsReadOnly;
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i].Claimant == o)
                {
                    // With startNewJob false, the offender cannot pick up a job that reserves
                    // things again before the enforcer arrives.
                    o.jobs.EndCurrentJob(JobCondition.InterruptForced, startNewJob: false);
                    return;
                }
            }
        }

        /// <summary>
        /// Subdue+Jail: the stun holds, so go straight on with the capture.
        /// </summary>
        public static void CaptureAfterSubdue(LawCase c, Pawn enforcer)
        {
            // Become runs even when the capture returns early below, so the case is always set to
            // Jail mode.
            Become(c);
            Pawn o = c?.offender;
            if (o == null || enforcer?.jobs == null || c.IsClosed) return;
            if (DlcSupport.HeldForArrestNow(o) && !HoldLifted(c))
            {
                if (WaitReasons.Set(c, "SyviTo_Wait_Hold") &&
                    CaseLetters.Once(c, "Hold"))
                {
                    HoldLetter(c);
                }
                return;
            }
            Building_Bed bed = FindPrisonerBed(o, enforcer);
            if (bed == null)
            {
                if (WaitReasons.Set(c, "SyviTo_Wait_NoBed") && CaseLetters.Once(c, "NoBed"))
                    NoBedLetter(c);
                return;
            }
            Guilt.AtLeast(o, RenewalTicks(c));
            NoteOldBed(c, o);
            Job job = JobMaker.MakeJob(JobDefOf.Capture, o, bed);
            job.count = 1;
            // The job is player-forced and put first in the queue so that it follows the subdue
            // before anything else the enforcer has queued.
            job.playerForced = true;
            enforcer.jobs.jobQueue.EnqueueFirst(job);
            c.enforcer = enforcer;
            c.status = CaseStatus.Enforcing;
            c.waitReason = null;
        }

        /// <summary>
        /// A prisoner bed to take them to. Failing a free one, a bed someone
        /// else has reserved will do.
        /// </summary>
        public static Building_Bed FindPrisonerBed(Pawn offender, Pawn enforcer)
        {
            if (offender == null || enforcer == null) return null;
            // A free bed is tried first. Only when none is free does the search ignore other
            // reservations, and then the enforcer may compete for a bed someone else holds.
            return RestUtility.FindBedFor(offender, enforcer, checkSocialProperness: false,
                       guestStatus: GuestStatus.Prisoner) ??
                   RestUtility.FindBedFor(offender, enforcer, checkSocialProperness: false,
                       ignoreOtherReservations: true, guestStatus: GuestStatus.Prisoner);
        }

        /// <summary>
        /// Remember their own bed so it can go back to them after the capture.
        /// Not a clinic bed: that is their treatment, not their bedroom.
        /// </summary>
        public static void NoteOldBed(LawCase c, Pawn o)
        {
            Building_Bed bed = o?.ownership?.OwnedBed;
            // Prisoner and medical beds are never kept as the old bed, so the bed given back is
            // always an ordinary one.
            if (bed != null && !bed.ForPrisoners && !bed.Medical) c.oldBed = bed;
        }

        /// <summary>
        /// The capture lets go of their own bed (seizing it was the point, so
        /// the prisoner has somewhere); give it back as soon as it is free.
        /// It refuses if they already have somewhere else.
        /// </summary>
        public static void GiveOldBedBack(LawCase c)
        {
            Pawn o = c?.offender;
            Building_Bed bed = c?.oldBed;
            // A prisoner keeps the cell. The bed is returned only after a capture failed or was
            // called off.
            if (o?.ownership == null || bed == null || o.Dead || o.IsPrisonerOfColony) return;
            if (!bed.Spawned || bed.Destroyed || bed.ForPrisoners || bed.Medical) return;
            Building_Bed mine = o.ownership.OwnedBed;
            // When they already own a non-prisoner bed, that bed stays; owning only a prisoner bed
            // does not stop the return.
            if (mine == bed || (mine != null && !mine.ForPrisoners)) return;
            // When someone else has taken the bed since, no slot is free and it stays with that
            // pawn.
            if (!bed.AnyUnownedSleepingSlot) return;
            o.ownership.ClaimBedIfNonMedical(bed);
        }

        /// <summary>
        /// A slave is not taken to jail: from a break he is subdued instead;
        /// otherwise, or a child, he is only warned.
        /// </summary>
        public static void SlaveFallback(LawCase c)
        {
            Pawn o = c?.offender;
            if (o == null || c.IsClosed) return;
            // A subdue happens only while the slave is on their feet, in a break, not fighting
            // back and not a child; anything else gets a warning.
            if (!o.Downed && SubdueFlow.InBreak(c) && !Enforcers.FightsBack(o) &&
                !DlcSupport.IsChild(o))
            {
                c.activePunishment = SyviToDefOf.Subdue?.defName ?? "Subdue";
                c.waitReason = null;
                SubdueFlow.TryIssue(c, EnforcerNeed.Subdue);
            }
            else SubdueFlow.WarnInstead(c, "SyviTo_MsgWarnedSlave");
        }

        /// <summary>
        /// Already behind bars: there is nothing for the case to do.
        /// </summary>
        public static void AlreadyPrisoner(LawCase c)
        {
            if (c == null || c.IsClosed || c.status == CaseStatus.Jailed) return;
            CaseMessages.Post(c, "SyviTo_MsgAlreadyPrisoner".Translate(c.OffenderLabel));
            GameComponent_SyviTo.Instance?.CloseCase(c, "AlreadyPrisoner");
        }

        /// <summary>
        /// Why the arrest of this pawn is on hold, told for the pawn.
        /// </summary>
        public static string HoldReason(Pawn p) =>
            DlcSupport.HoldsRole(p)
                ? "SyviTo_HoldRole".Translate(p?.LabelShort ?? "?")
                : "SyviTo_HoldMechs".Translate(p?.LabelShort ?? "?");

        private static void HoldLetter(LawCase c)
        {
            CaseLetters.Send(c, "SyviTo_LetterHoldLabel", "SyviTo_LetterHoldText",
                LetterDefOf.NegativeEvent, c.OffenderLabel, c.Label, HoldReason(c.offender));
        }

        private static void NoBedLetter(LawCase c)
        {
            CaseLetters.Send(c, "SyviTo_LetterNoBedLabel", "SyviTo_LetterNoBedText",
                LetterDefOf.NegativeEvent, c.OffenderLabel, c.Label);
        }
    }

    /// <summary>
    /// The Jail punishment: arrest the offender and hold them for the sentence.
    /// </summary>
    public class PunishmentWorker_Jail : PunishmentWorker
    {
        public override void Start(LawCase c, Law law, LawStage stage)
        {
            Pawn o = c?.offender;
            // An arrest already running or a case already jailed is left alone, so Start can be
            // called again without starting a second arrest.
            if (o == null || c.IsClosed || o.Dead || c.status == CaseStatus.Jailed || JailFlow.ArrestRuns(c)) return;
            if (DlcSupport.IsSlave(o)) { JailFlow.SlaveFallback(c); return; }
            // The guilt here covers only the sentence; TryArrest extends it by a day once an
            // enforcer and bed are found.
            Guilt.AtLeast(o, JailFlow.SentenceTicks(c));
            JailFlow.Become(c);
            JailFlow.TryArrest(c, ignoreHold: false);
        }

        public override void Sweep(LawCase c)
        {
            if (c == null || c.IsClosed || c.status == CaseStatus.Jailed) return;
            GameComponent_SyviTo comp = GameComponent_SyviTo.Instance;
            if (!SyviToMod.S.enforceLaws)
            {
                Stop(c);
                comp?.CloseCase(c, "NotEnforced");
                return;
            }
            Pawn o = c.offender;
            if (o == null || o.Dead)
            {
                Stop(c);
                comp?.CloseCase(c, "OffenderGone");
                return;
            }
            if (c.status == CaseStatus.Enforcing)
            {
                // While our job is still going, the sweep only checks for danger and does not try
                // again.
                if (JailFlow.ArrestRuns(c)) { JailFlow.CallOffInDanger(c); return; }
                if (o.IsPrisonerOfColony) { JailFlow.AlreadyPrisoner(c); return; }
                // The arrest ended without a prisoner: back to waiting.
                JailFlow.GiveOldBedBack(c);
                c.status = CaseStatus.Open;
                c.waitReason = null;
            }
            // Without a bed, look again only once an hour.
            if (c.waitReason == "SyviTo_Wait_NoBed" && Find.TickManager.TicksGame % GenDate.TicksPerHour != 0) return;
            JailFlow.TryArrest(c, ignoreHold: false);
        }

        public override void SentenceSweep(LawCase c)
        {
            Sentences.Check(c);
        }

        public override void Stop(LawCase c)
        {
            if (c == null) return;
            if (c.status == CaseStatus.Jailed)
            {
                Sentences.ReleaseOnRepeal(c);
                return;
            }
            JailFlow.EndArrest(c);
            // A closed case keeps its closed status; Open is only set on cases that are still
            // live.
            if (!c.IsClosed) c.status = CaseStatus.Open;
        }
    }

    /// <summary>
    /// Icons for act rows: a thing's or recipe's own icon, or an
    /// interaction's symbol. Nothing found, and the row just keeps its text.
    /// </summary>
    public static class ActIcons
    {
        /// <summary>
        /// This cache also keeps null, so a def with no symbol is looked up only once.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<RimWorld.InteractionDef, UnityEngine.Texture2D> symbols =
            new System.Collections.Generic.Dictionary<RimWorld.InteractionDef, UnityEngine.Texture2D>();
        private static readonly System.Reflection.FieldInfo SymbolPath =
            AccessTools.Field(typeof(RimWorld.InteractionDef), "symbol");

        public static bool HasIcon(ActEntry e)
        {
            switch (e?.def)
            {
                case ThingDef _: return true;
                case RecipeDef r: return r.UIIconThing != null || r.UIIcon != null;
                case InteractionDef d: return Symbol(d) != null;
                default: return false;
            }
        }

        public static void Draw(Rect rect, ActEntry e)
        {
            if (e?.def == null) return;
            try
            {
                switch (e.def)
                {
                    case ThingDef td:
                        Widgets.DefIcon(rect, td);
                        break;
                    case RecipeDef rd when rd.UIIconThing != null || rd.UIIcon != null:
                        Widgets.DefIcon(rect, rd);
                        break;
                    case InteractionDef id:
                        Texture2D sym = Symbol(id);
                        if (sym != null) GUI.DrawTexture(rect, sym);
                        break;
                }
            }
            catch (Exception ex)
            {
                // A failed icon is logged once per entry key and the row is left without an icon,
                // so the error does not repeat every frame.
                LawsLog.Once("Icon of " + e.key, ex);
            }
        }

        /// <summary>
        /// The interaction's symbol, when it names one of its own; cached per def.
        /// </summary>
        private static Texture2D Symbol(RimWorld.InteractionDef def)
        {
            if (symbols.TryGetValue(def, out var cached)) return cached;
            Texture2D sym = null;
            try
            {
                // The symbol is used only when the def sets its own path and uses the default
                // symbol source; other sources need the pawns that are passed in here as null.
                if (!GenText.NullOrEmpty(SymbolPath?.GetValue(def) as string) &&
                    def.symbolSource == default(RimWorld.InteractionSymbolSource))
                {
                    sym = def.GetSymbol(null, null);
                }
            }
            catch (Exception ex)
            {
                LawsLog.Once("Symbol of " + def.defName, ex);
            }
            symbols[def] = sym;
            return sym;
        }
    }
}
