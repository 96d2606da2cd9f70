using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;

namespace SyviTo
{
    // One choice in a popup: what to show, what the value is, what picking
    // does, and why it may not be pickable.
    public sealed class RowChoice
    {
        public string label;
        public object payload;
        public Action action;
        public string reason;
        public bool selected;
        public override string ToString()
            => label + (selected ? " (selected)" : "") + (action == null ? " (disabled: " + reason + ")" : "");
    }

    /// <summary>Shared helpers for the law book: the choice lists for a row's
    /// dropdowns, the focused-row state, tooltips and delete confirmation.</summary>
    public static class LawbookUi
    {
        public static int FocusLawId { get; private set; }
        public static float FocusUntil { get; private set; }
        public const float FocusSeconds = 2.5f;
        /// <summary>True while the focused row still has to be scrolled into view.</summary>
        public static bool ScrollPending { get; set; }

        /// <summary>Point the book at a row: remember the row so it can be
        /// outlined, and ask the window to scroll to it.</summary>
        public static void Focus(Law law)
        {
            // Null is ignored so a failed add or change can pass its result straight here.
            if (law == null) return;
            FocusLawId = law.id;
            // Real time is used so the outline still fades while the game is paused.
            FocusUntil = Time.realtimeSinceStartup + FocusSeconds;
            ScrollPending = true;
        }

        public static void ClearFocus()
        {
            // Zero means no row is focused.
            FocusLawId = 0;
            ScrollPending = false;
        }

        /// <summary>The act label with its category in front.</summary>
        public static string ActionLabel(Law law)
            => law == null ? "" : (string)"SyviTo_ActionLabel".Translate(CategoryLabel(law.CategoryId), law.Label);

        public static string CategoryLabel(string categoryId)
        {
            if (categoryId.NullOrEmpty()) return "?";
            var def = DefDatabase<ActCategoryDef>.GetNamedSilentFail(categoryId);
            // Falls back to the raw id when the category def is gone or unlabelled, so a row from
            // a removed mod still shows something.
            return def == null || def.label.NullOrEmpty() ? categoryId : def.LabelCap.ToString();
        }

        /// <summary>Where the act comes from, what it is, and how it is meant to
        /// be handled, as prose so a modded act can explain itself.</summary>
        public static string ActionTooltip(Law law)
        {
            if (law == null) return null;
            var lines = new List<string>();
            var e = law.Entry;
            lines.Add(ActionLabel(law));
            string missing = law.MissingText;
            if (missing != null) lines.Add(missing);
            // When the act no longer resolves, the mod name saved with the row is shown instead.
            string mod = e?.sourceMod ?? law.savedMod;
            if (!mod.NullOrEmpty()) lines.Add("SyviTo_SourceMod".Translate(mod));
            string description = EntryDescription(e);
            if (!description.NullOrEmpty()) lines.Add(description);
            lines.Add("SyviTo_ActionTip".Translate());
            return string.Join("\n\n", lines);
        }

        /// <summary>What the act's worker has to say about an entry, or the
        /// category's text when the entry has no act def, run guarded.</summary>
        public static string EntryDescription(ActEntry e)
        {
            if (e == null) return null;
            return HookGuard.Run("Entry tooltip " + e.key,
                () => e.def is ActDef act
                    ? act.Worker.RowTooltip
                    : DefDatabase<ActCategoryDef>.GetNamedSilentFail(e.categoryId)?.Worker.Tooltip);
        }

        /// <summary>Whether the row's punishment lasts days.</summary>
        public static bool UsesDays(Law law)
            => law?.PunishmentDef?.usesDays ?? false;

        public static string PunishmentLabel(Law law)
            => law == null ? ""
                : law.PunishmentDef != null ? law.PunishmentDef.LabelCap.ToString()
                : law.punishment ?? "";

        /// <summary>Whether the drug button applies to this act.</summary>
        public static bool HasOption(Law law)
            => law?.Entry?.hasDrugOption ?? law?.option != null;

        /// <summary>The drug button's popup: any drug, hard drugs, social drugs,
        /// or one chemical. Open only for acts that carry it.</summary>
        public static List<RowChoice> OptionChoices(Law law)
        {
            var choices = new List<RowChoice>();
            if (law == null || !HasOption(law)) return choices;
            // The three group values come first, then single chemicals from the catalogue.
            var values = new List<string> { "@any", "@hard", "@social" };
            values.AddRange(ActCatalogue.ChemicalOptions);
            // Compared after normalising so an old or differently written option still marks the
            // right choice as selected.
            string current = DrugOptions.Normalize(law.option);
            foreach (var option in values)
            {
                choices.Add(new RowChoice
                {
                    label = DrugOptions.Label(option), payload = option,
                    selected = option == current, action = () => ChangeOption(law, option)
                });
            }
            return choices;
        }

        /// <summary>Only the stages the act actually arrives to. Everything else
        /// is left out rather than greyed, because a grey item is one we chose
        /// NOT to let you click and is therefore a decision to explain.</summary>
        public static List<RowChoice> StageChoices(Law law)
        {
            var choices = new List<RowChoice>();
            if (law == null) return choices;
            var e = law.Entry;
            // A missing act offers only its current stage, shown disabled with the missing text as
            // the reason.
            foreach (var s in e == null ? new[] { law.stage } : Lawbook.StagesOf(e))
            {
                choices.Add(new RowChoice
                {
                    label = LawLabels.Stage(s), payload = s, selected = s == law.stage,
                    action = e == null ? null : () => ChangeStage(law, s),
                    reason = e == null ? law.MissingText : null
                });
            }
            return choices;
        }

        public static List<RowChoice> SeverityChoices(Law law)
        {
            var choices = new List<RowChoice>();
            if (law == null) return choices;
            // Every severity is offered for every row, with no dependence on the act.
            foreach (LawSeverity s in Enum.GetValues(typeof(LawSeverity)))
            {
                choices.Add(new RowChoice
                {
                    label = LawLabels.Severity(s), payload = s, selected = s == law.severity,
                    action = () => Lawbook.SetSeverity(law, s)
                });
            }
            return choices;
        }

        /// <summary>The punishments available for the act at the row's stage.</summary>
        public static List<RowChoice> PunishmentChoices(Law law)
        {
            var choices = new List<RowChoice>();
            if (law == null) return choices;
            var e = law.Entry;
            if (e == null)
            {
                // A missing act can keep its punishment but cannot save a new one.
                var current = law.PunishmentDef;
                choices.Add(new RowChoice { label = PunishmentLabel(law), payload = current,
                    selected = true, reason = law.MissingText });
                return choices;
            }
            // The list depends on the stage, so changing stage can leave the saved punishment out
            // of this list.
            foreach (var punishment in Lawbook.PunishmentsFor(e, law.stage))
            {
                choices.Add(new RowChoice
                {
                    label = punishment.LabelCap.ToString(), payload = punishment,
                    selected = punishment.defName == law.punishment,
                    action = () => Lawbook.SetPunishment(law, punishment)
                });
            }
            return choices;
        }

        /// <summary>Changes the drug option, or points at the row that already
        /// holds the act, option and stage.</summary>
        public static bool ChangeOption(Law law, string option)
        {
            Law existing;
            if (Lawbook.SetOption(law, option, out existing)) return true;
            Refused(existing);
            return false;
        }

        public static bool ChangeStage(Law law, LawStage stage)
        {
            Law existing;
            if (Lawbook.SetStage(law, stage, out existing)) return true;
            Refused(existing);
            return false;
        }

        public static bool ChangeAction(Law law, string actKey)
        {
            Law existing;
            if (Lawbook.SetAction(law, actKey, out existing))
            {
                Focus(law);
                return true;
            }
            Refused(existing);
            return false;
        }

        /// <summary>Opens a new row for the act. The act's stages are tried in
        /// order and the first free one is taken; when none is free the player
        /// is pointed at the existing row. Returns the new row, or null when
        /// every stage it could take is taken.</summary>
        public static Law AddFromPicker(string actKey, out Law existing)
        {
            existing = null;
            if (actKey.NullOrEmpty()) return null;
            var row = Lawbook.NewRow(actKey);
            var act = ActCatalogue.Get(actKey);
            // A missing act gets one try at the stage NewRow gave it.
            foreach (var stage in act == null ? new[] { row.stage } : Lawbook.StagesOf(act))
            {
                var taken = Lawbook.Find(actKey, row.option, stage);
                if (taken != null)
                {
                    // The first clash is kept so the player is pointed at the earliest stage's
                    // row.
                    if (existing == null) existing = taken;
                    continue;
                }
                row.stage = stage;
                Law other;
                // TryAdd can still refuse after Find found nothing; that clash is reported and no
                // later stage is tried.
                if (!Lawbook.TryAdd(row, out other))
                {
                    existing = other;
                    break;
                }
                // Cleared on success so the caller does not read a leftover clash from an earlier
                // stage.
                existing = null;
                Focus(row);
                return row;
            }
            Refused(existing);
            return null;
        }

        /// <summary>Every row for one act, for the book's grouped view.</summary>
        public static List<Law> RowsOf(string actKey)
            => Lawbook.Laws.Where(l => l.actKey == actKey).ToList();

        /// <summary>Adds the starter rows and reports how many were added.</summary>
        public static int PressStarter()
        {
            int added = Lawbook.AddStarter();
            Messages.Message(added > 0
                    ? "SyviTo_StarterAdded".Translate(added)
                    : "SyviTo_StarterNone".Translate(),
                RimWorld.MessageTypeDefOf.SilentInput, historical: false);
            return added;
        }

        public static string DeleteConfirmText(Law law)
        {
            int open = Lawbook.OpenCaseCount(law);
            // With no open cases the delete goes ahead without asking, and RequestDelete relies on
            // this null.
            if (open <= 0) return null;
            string text = "SyviTo_DeleteConfirm".Translate(ActionLabel(law), open);
            int jailed = JailedCount(law);
            if (jailed > 0) text += "\n\n" + "SyviTo_DeleteConfirmJailed".Translate(jailed);
            return text;
        }

        /// <summary>Open cases for this law whose status is jailed.</summary>
        public static int JailedCount(Law law)
        {
            var comp = GameComponent_SyviTo.Instance;
            if (comp == null || law == null) return 0;
            int n = 0;
            foreach (var c in comp.Cases)
            {
                // Closed cases and cases in any status but jailed are not counted.
                if (c.IsClosed || c.status != CaseStatus.Jailed) continue;
                // A case counts once even when the law is both its planning and its done-it law.
                if (c.planningLawId == law.id || c.didItLawId == law.id) n++;
            }
            return n;
        }

        public static void RequestDelete(Law law)
        {
            if (law == null) return;
            string text = DeleteConfirmText(law);
            if (text == null)
            {
                Lawbook.Delete(law);
                return;
            }
            var window = Dialog_MessageBox.CreateConfirmation(text,
                    () => Lawbook.Delete(law), destructive: true);
            Find.WindowStack.Add(window);
        }

        static void Refused(Law existing)
        {
            // A refusal with no clashing row gives no message and no focus.
            if (existing == null) return;
            // Walk the player to the row they are colliding with.
            Focus(existing);
            Messages.Message("SyviTo_RowExists".Translate(ActionLabel(existing), LawLabels.Stage(existing.stage)),
                RimWorld.MessageTypeDefOf.RejectInput, historical: false);
        }
    }
}
