using System.Collections.Generic;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace SyviTo
{
    /// <summary>
    /// What the cases pane shows: the cells of each case and the actions on its offender.
    /// Kept apart from the dialog so the ordering can be read on its own.
    /// </summary>
    public static class CaseLog
    {
        /// <summary>The cases to show, in bench order, closed ones only when asked for.</summary>
        public static List<LawCase> Rows(bool includeClosed)
        {
            List<LawCase> rows = new List<LawCase>();
            FillRows(rows, includeClosed);
            return rows;
        }

        /// <summary>
        /// The same rows, refilled into a list the dialog owns, so a list that draws every frame does not allocate
        /// one on each. The ordering is the bench order: newest opened first, then severity, then id.
        /// </summary>
        public static void FillRows(List<LawCase> into, bool includeClosed)
        {
            if (into == null) return;
            into.Clear();
            GameComponent_SyviTo gc = GameComponent_SyviTo.Instance;
            if (gc == null) return;
            IReadOnlyList<LawCase> all = gc.Cases;
            // Cases are walked from the end of the list, and each one is insertion-sorted into
            // place, so the result ends in bench order. Reusing the caller's list avoids an
            // allocation every frame.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                LawCase c = all[i];
                if (c == null || (!includeClosed && c.IsClosed)) continue;
                // j points at the last sorted item before the append; the Add only grows the list
                // so the shift has room.
                int j = into.Count - 1;
                into.Add(c);
                // Later cases shift down while the new one shows before them. The rule is newer
                // openTick, then higher severity, then higher id.
                while (j >= 0 && ShowsBefore(c, into[j])) { into[j + 1] = into[j]; j--; }
                into[j + 1] = c;
            }
        }

        static bool ShowsBefore(LawCase a, LawCase b)
        {
            // Larger values sort first on every key, so the newest, most severe, highest-id case
            // leads.
            if (a.openTick != b.openTick) return a.openTick > b.openTick;
            if (a.severity != b.severity) return a.severity > b.severity;
            return a.id > b.id;
        }

        /// <summary>The Who cell: the offender, and the victim when there is one.</summary>
        public static string Who(LawCase c)
        {
            if (c == null) return "";
            string v = c.VictimLabel;
            return v.NullOrEmpty() ? c.OffenderLabel : "SyviTo_CaseWhoVictim".Translate(c.OffenderLabel, v).ToString();
        }

        /// <summary>The What cell: the current enforceable law, or the matched catalogue act when no law stands.</summary>
        public static string What(LawCase c)
        {
            if (c == null) return "";
            Law law = c.CurrentLaw;
            // With no law in force, the label is built from the case's category and act key,
            // falling back to the raw key when the name is missing.
            string label = law != null ? LawbookUi.ActionLabel(law) : LawbookUi.CategoryLabel(ActKey.CategoryOf(c.actKey)) + ": " + (ActKey.NameOf(c.actKey) ?? c.actKey);
            string matched = MatchedLabel(c);
            // The matched act is added only when it adds something: it is skipped when it equals
            // the law's label, ignoring case.
            if (!matched.NullOrEmpty() && (law == null || !string.Equals(matched, law.Label, System.StringComparison.OrdinalIgnoreCase))) label += " (" + matched + ")";
            if (c.count > 1) label += ", " + "SyviTo_CaseCount".Translate(c.count);
            if ((c.notes & CaseNotes.OnTable) != 0) label += ", " + "SyviTo_Note_OnTable".Translate();
            if ((c.notes & CaseNotes.DugUp) != 0) label += ", " + "SyviTo_Note_DugUp".Translate();
            return label;
        }

        /// <summary>The matched act's own label, for a case resting on a catalogue act with no law behind it.</summary>
        public static string MatchedLabel(LawCase c)
        {
            // breakState stands in for the matched def on break cases.
            string def = c?.matchedDef ?? c?.breakState;
            if (def.NullOrEmpty()) return null;
            // The case's own category is tried first, then every category, and at last the raw def
            // name is shown.
            ActEntry e = ActCatalogue.Get(ActKey.Of(ActKey.CategoryOf(c.actKey) ?? "", def));
            if (e != null) return e.label;
            foreach (ActCategoryDef cat in ActCatalogue.Categories) { e = ActCatalogue.Get(ActKey.Of(cat.defName, def)); if (e != null) return e.label; }
            return def;
        }

        /// <summary>The Stage cell, by the shared translation keys.</summary>
        public static string Stage(LawCase c) => c != null ? LawLabels.Stage(c.stage) : "";

        /// <summary>The When cell: how long since the case last advanced.</summary>
        public static string When(LawCase c)
        {
            if (c == null || Find.TickManager == null) return "";
            int elapsed = Find.TickManager.TicksGame - c.lastActTick;
            // Under one game hour shows "just now"; anything longer shows a period.
            return elapsed < GenDate.TicksPerHour ? "SyviTo_JustNow".Translate().ToString() : "SyviTo_Ago".Translate(elapsed.ToStringTicksToPeriod(false, false, false, true, false)).ToString();
        }

        /// <summary>The Punishment cell: the punishment of the sentence in force, else the law on the case.</summary>
        public static string Punishment(LawCase c)
        {
            if (c == null) return "";
            PunishmentDef pd = Enforcement.ActiveOf(c);
            // The law for the active stage is preferred, so the days shown match the sentence
            // actually running.
            Law law = c.LawFor(c.activeStage) ?? c.CurrentLaw;
            pd ??= law?.PunishmentDef;
            // With no punishment def, the law's free-text punishment is shown.
            if (pd == null) return law?.punishment ?? "";
            string s = pd.LabelCap;
            if (pd.usesDays && law != null) s += ", " + "SyviTo_DaysCount".Translate(law.days);
            return s;
        }

        /// <summary>The Status cell: live status, the reason a case waits, or how it closed.</summary>
        public static string Status(LawCase c)
        {
            if (c == null) return "";
            string status = LawLabels.Status(c.status);
            if (c.IsClosed)
            {
                // A closed case shows its outcome when it has one, else the plain status.
                return c.outcome.NullOrEmpty() ? status : CaseOutcomes.Label(c.outcome);
            }
            // Still held: when they get out.
            if (c.status == CaseStatus.Jailed && c.releaseTick >= 0 && Find.TickManager != null)
            {
                int left = c.releaseTick - Find.TickManager.TicksGame;
                return left <= 0
                    ? "SyviTo_ReleaseDue".Translate().ToString()
                    : "SyviTo_ReleaseIn".Translate(left.ToStringTicksToPeriod(false, false, false, true, false)).ToString();
            }
            string why = WaitReasons.Label(c.waitReason);
            return why.NullOrEmpty() ? status : status + ": " + why;
        }

        /// <summary>Whether the arrest button is live for this case: the suspect is here to be taken.</summary>
        public static bool CanArrestNow(LawCase c)
        {
            return c != null && c.offender != null && !LawCase.IsGone(c.offender) && Sentences.CanArrestNow(c);
        }

        /// <summary>Why a pawn cannot be jailed, as plain words for a tooltip; null when the question does not apply.</summary>
        public static string HoldReason(Pawn p) => JailFlow.HoldReason(p);

        /// <summary>Takes the case's offender into custody at once.</summary>
        public static void ArrestNow(LawCase c)
        {
            if (!CanArrestNow(c)) return;
            HookGuard.Run("Arrest now", () => Sentences.ArrestNow(c));
        }

        /// <summary>Whether the jump button is live: there is a pawn to go to.</summary>
        public static bool CanJump(LawCase c)
        {
            Pawn p = c?.offender;
            // A dead pawn is jumped to through its corpse, so a corpse that still exists keeps the
            // button live.
            return p != null && !LawCase.IsGone(p) && CameraJumper.CanJump(Target(p));
        }

        /// <summary>Centres the camera on the pawn, selecting them.</summary>
        public static void JumpTo(LawCase c)
        {
            if (!CanJump(c)) return;
            HookGuard.Run("Jump to offender", () => CameraJumper.TryJumpAndSelect(Target(c.offender), CameraJumper.MovementMode.Pan));
        }

        /// <summary>The world target for a pawn, the corpse of a dead one.</summary>
        static GlobalTargetInfo Target(Pawn p) => p.Dead && p.Corpse != null ? p.Corpse : (GlobalTargetInfo)p;
    }
}
