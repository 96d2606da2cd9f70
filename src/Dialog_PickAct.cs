/*
 * Shows a non-pausing window where the player searches for an act and picks one, then hands the
 * act's key to a callback. Each frame it passes the QuickSearchWidget's text to an ActPickerTree
 * and draws the tree's flat Rows list inside a scroll view, drawing only the rows in the visible
 * span. Clicking a header row opens or closes that category in the tree. Clicking an entry row
 * closes the window and then runs the callback under HookGuard. ForNewRow binds the callback to
 * adding a row, and ForRow binds it to changing an existing row's act.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace SyviTo
{
    // Search-and-pick list of acts: category headings with counts, act rows
    // with icons and mod tags, and a mark on acts already in the book. Built
    // on the game's QuickSearchWidget.
    public class Dialog_PickAct : Window
    {
        const float RowHeight = 26f;
        const float IconSize = 24f;
        const float Indent = 22f;
        const float TitleHeight = 36f;
        const float Gap = 6f;

        /// <summary>
        /// Receives the picked act key once per pick, after the window has closed; Pick tolerates
        /// it being null.
        /// </summary>
        readonly System.Action<string> onPick;
        readonly QuickSearchWidget search = new QuickSearchWidget();
        readonly ActPickerTree tree = new ActPickerTree();
        public ActPickerTree Tree => tree;
        Vector2 scroll;
        /// <summary>
        /// Starts true so the first frame gives the search box keyboard focus, then is cleared so
        /// later frames don't take focus back.
        /// </summary>
        bool focusSearch = true;

        public Dialog_PickAct(System.Action<string> onPick)
        {
            this.onPick = onPick;
            doCloseX = true;
            closeOnClickedOutside = true;
            absorbInputAroundWindow = true;
            forcePause = false;
            this.onlyOneOfTypeAllowed = true;
        }

        public static Dialog_PickAct ForNewRow()
        {
            // The out value is discarded because AddFromPicker already focuses and messages any
            // row it collides with.
            return new Dialog_PickAct(key => LawbookUi.AddFromPicker(key, out _));
        }

        // Changes the act of an existing row, opening the row's category.
        public static Dialog_PickAct ForRow(Law law)
        {
            var dialog = new Dialog_PickAct(key => LawbookUi.ChangeAction(law, key));
            // A null law or category skips the pre-opening, and the tree keeps its own open state.
            if (law?.CategoryId != null) dialog.tree.SetOpen(law.CategoryId, true);
            return dialog;
        }

        public override Vector2 InitialSize => new Vector2(560f, 680f);

        public override void DoWindowContents(Rect inRect)
        {
            var header = new Rect(inRect.x, inRect.y, inRect.width, TitleHeight);
            using (new TextBlock(GameFont.Medium))
                Widgets.Label(header, "SyviTo_PickerTitle".Translate());

            var searchRect = new Rect(inRect.x, header.yMax, inRect.width, IconSize);
            // Set before OnGUI so the widget can show its no-results state; zero hits counts only
            // while a filter is active.
            search.noResultsMatched = tree.filter.Active && tree.Hits == 0;
            search.OnGUI(searchRect, () => tree.SearchText = search.filter.Text);
            if (focusSearch)
            {
                search.Focus();
                focusSearch = false;
            }
            // Keeps the tree's text equal to the widget's even if it changed without the change
            // callback; the comparison avoids reassigning every frame.
            if (tree.SearchText != search.filter.Text) tree.SearchText = search.filter.Text;

            var listRect = new Rect(inRect.x, searchRect.yMax + Gap, inRect.width,
                inRect.yMax - searchRect.yMax - Gap);
            var rows = tree.Rows;
            if (rows.Count == 0)
            {
                using (new TextBlock(GameFont.Small, anchor: TextAnchor.MiddleLeft,
                    color: ColoredText.SubtleGrayColor))
                    Widgets.Label(listRect, tree.filter.Active
                        ? "SyviTo_PickerNoMatch".Translate()
                        : "SyviTo_PickerEmpty".Translate());
                // Returns before BeginScrollView, so there is no scroll view to end.
                return;
            }

            // Leaves 16 px for the scrollbar; the height of rows times 26 lets a row's index map
            // straight to its y.
            var view = new Rect(0f, 0f, listRect.width - 16f, rows.Count * RowHeight);
            Widgets.BeginScrollView(listRect, ref scroll, view);
            try
            {
                // With scroll.y 60 and a list 400 high, first is floor(60/26)=2 and last is
                // ceil(460/26)=18, clamped to the last row.
                int first = Mathf.Max(0, Mathf.FloorToInt(scroll.y / RowHeight));
                int last = Mathf.Min(rows.Count - 1,
                    Mathf.CeilToInt((scroll.y + listRect.height) / RowHeight));
                for (int i = first; i <= last; i++)
                {
                    var r = new Rect(0f, i * RowHeight, view.width, RowHeight);
                    // A row that throws is logged through LawsLog.Once and the other rows still
                    // draw.
                    try
                    {
                        if (rows[i].IsHeader) DrawHeader(r, rows[i]);
                        else
                        {
                            // A pick closes the window, so no further rows are drawn.
                            if (DrawEntry(r, rows[i], i)) break;
                        }
                    }
                    catch (Exception e) { LawsLog.Once("Act picker row", e); }
                }
            }
            finally { Widgets.EndScrollView(); }
        }

        void DrawHeader(Rect r, ActPickerRow row)
        {
            Widgets.DrawHighlightIfMouseover(r);
            var arrow = new Rect(r.x, r.y + (r.height - 18f) / 2f, 18f, 18f);
            GUI.DrawTexture(arrow, row.open ? TexButton.Collapse : TexButton.Reveal);
            var labelRect = new Rect(arrow.xMax + 6f, r.y, r.width - arrow.width - 6f, r.height);
            using (new TextBlock(GameFont.Small, TextAnchor.MiddleLeft))
                Widgets.Label(labelRect, "SyviTo_PickerCategory".Translate(row.category.LabelCap, row.count));
            // The category worker's tooltip runs under HookGuard, and a null or empty result adds
            // no tooltip.
            var tip = HookGuard.Run("Category tooltip", () => row.category.Worker.Tooltip);
            if (!tip.NullOrEmpty()) TooltipHandler.TipRegion(r, tip);
            if (Widgets.ButtonInvisible(r, true))
            {
                // The sound reads row.open from before the toggle, so closing an open category
                // plays TabClose.
                tree.Toggle(row.category.defName);
                (row.open ? SoundDefOf.TabClose : SoundDefOf.TabOpen).PlayOneShotOnCamera();
            }
        }

        // True when the pick has been made and the window has closed, so the
        // caller stops drawing rows the window no longer owns.
        bool DrawEntry(Rect r, ActPickerRow row, int index)
        {
            var entry = row.entry;
            // Shading alternates by index across the whole list, headers included.
            if (index % 2 == 1) Widgets.DrawLightHighlight(r);
            Widgets.DrawHighlightIfMouseover(r);

            float x = r.x + Indent;
            if (ActIcons.HasIcon(entry))
            {
                ActIcons.Draw(new Rect(x, r.y + (r.height - IconSize) / 2f, IconSize, IconSize), entry);
                x += IconSize + 4f;
            }
            // The book mark takes a slot at the right edge, the mod name sits
            // beside it, and the label gets the rest.
            var markRect = new Rect(r.xMax - Indent, r.y + (r.height - 18f) / 2f, 18f, 18f);
            // Capped at 150 or 30% of the row: a 520 px row gives 150, a 400 px row gives 120.
            float modWidth = Mathf.Min(150f, r.width * 0.3f);
            var modRect = new Rect(markRect.x - modWidth - 4f, r.y, modWidth, r.height);
            var labelRect = new Rect(x, r.y, modRect.x - x - 4f, r.height);
            using (new TextBlock(GameFont.Small, TextAnchor.MiddleLeft))
            {
                Widgets.Label(labelRect, entry.label.Truncate(labelRect.width));
                // The colour is set by hand and set back to white before later drawing.
                GUI.color = ColoredText.SubtleGrayColor;
                Text.Anchor = TextAnchor.MiddleRight;
                Widgets.Label(modRect, (entry.sourceMod ?? "").Truncate(modRect.width));
                GUI.color = Color.white;
            }
            // Acts already in the book stay listed and get a mark.
            if (row.inBook) GUI.DrawTexture(markRect, LawsTex.InBook);

            // The tooltip text is built only when it is shown, and the key's hash gives each entry
            // its own tooltip id.
            TooltipHandler.TipRegion(r, () => EntryTooltip(entry, row.inBook), entry.key.GetHashCode());
            if (!Widgets.ButtonInvisible(r, true)) return false;
            SoundDefOf.Click.PlayOneShotOnCamera();
            Pick(entry.key);
            return true;
        }

        /// <summary>The entry's label, source mod, stages, hostility, the
        /// guarded description, and whether it is already in the book.</summary>
        public static string EntryTooltip(ActEntry e, bool inBook)
        {
            // A null entry gives null, so no tooltip is shown.
            if (e == null) return null;
            // An entry with no source mod is labelled as Core.
            var lines = new List<string>
            {
                e.label,
                "SyviTo_SourceMod".Translate(e.sourceMod ?? "Core"),
            };
            // An act with no stages makes an empty string and adds no stages line.
            string stages = string.Join(", ",
                (Lawbook.StagesOf(e)).Select(s => LawLabels.Stage(s)));
            if (!stages.NullOrEmpty()) lines.Add("SyviTo_PickerStages".Translate(stages));
            // Only breaks flagged as hostile get the hostile line.
            if (e.IsBreak && e.hostileBreak) lines.Add("SyviTo_PickerHostile".Translate());
            string description = LawbookUi.EntryDescription(e);
            if (!description.NullOrEmpty()) lines.Add(description);
            if (inBook) lines.Add("SyviTo_PickerInBook".Translate());
            // Sections are separated by blank lines.
            return string.Join("\n\n", lines);
        }

        protected void Pick(string actKey)
        {
            // The window closes before the callback runs, and DrawEntry then returns true so the
            // rest of this frame's rows are not drawn.
            Close();
            HookGuard.Run("Picking an act", () => onPick?.Invoke(actKey));
        }

    }
}
