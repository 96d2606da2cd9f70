/*
 * Draws the Laws main tab as two pages chosen by a static page field: an editable lawbook and a
 * log of cases. DoWindowContents rebuilds the page tabs each frame, draws the chosen page inside a
 * try block, and resets the global text and colour state in a finally block, so a failing page
 * cannot leave other windows with a changed font or colour. Both pages lay out their columns from
 * the right edge with fixed widths, give the leftover width to a text column, and draw only the
 * rows that fall inside the scroll view. Changes to laws and cases go through Lawbook, LawbookUi,
 * CaseLog and dialog windows, so this class holds only view state: the page, the closed-cases
 * filter, two scroll positions and the half-typed day fields.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace SyviTo
{
    /// <summary>
    /// The "Laws" main tab. Two pages: the Lawbook and a log of every arrest,
    /// trial and sentence.
    /// </summary>
    public class MainTabWindow_Laws : MainTabWindow
    {
        /// <summary>
        /// The page and the closed-cases filter are static, so they are kept when the tab is closed
        /// and opened again, and every instance of the window shares them.
        /// </summary>
        private enum Page { Lawbook, Cases }
        private static Page page = Page.Lawbook;
        private static bool showClosed = true;

        /// <summary>
        /// RowHeight sets the row rects, the total height of the scroll content, the visible-row
        /// range and the scroll-to-focus maths, so all of these change together when it changes.
        /// </summary>
        private const float RowHeight = 30f;
        private const float HeaderHeight = 26f;
        private const float ButtonHeight = 32f;
        private const float Gap = 6f;
        private const float IconSize = 24f;
        /// <summary>
        /// The headers are narrowed by this width so their columns line up with the rows inside the
        /// scroll view, whose content is narrowed by the same amount.
        /// </summary>
        private const float ScrollBar = 16f;

        /// <summary>
        /// Lawbook column widths, used from the right by Columns: 610 px of fixed columns plus
        /// eight 6 px gaps come to 658 px, so a 900 px row leaves 242 px for the act.
        /// </summary>
        private const float OptionWidth = 130f;
        private const float StageWidth = 90f;
        private const float SeverityWidth = 100f;
        private const float PunishmentWidth = 150f;
        private const float DaysWidth = 56f;
        private const float OnWidth = 36f;
        private const float SmallIcon = 24f;

        /// <summary>
        /// Case log widths: the five right-hand columns and their gaps take 730 px, and the who
        /// column with its gap takes 156 px, so a 950 px row leaves 64 px for the what column.
        /// CaseButtonsWidth is also the width of the starter-lawbook button.
        /// </summary>
        private const float WhoWidth = 150f;
        private const float CaseStageWidth = 80f;
        private const float WhenWidth = 110f;
        private const float CasePunishmentWidth = 140f;
        private const float StatusWidth = 190f;
        private const float CaseButtonsWidth = 180f;

        /// <summary>
        /// Used by SeverityColor for open cases of Serious severity.
        /// </summary>
        private static readonly Color SeriousColor = new Color(1f, 0.82f, 0.45f);

        /// <summary>
        /// Each page keeps its own scroll position, so switching pages keeps each list where it
        /// was.
        /// </summary>
        private Vector2 lawScroll;
        private Vector2 caseScroll;

        // The duration fields keep their half-typed text between repaints, per law.
        private struct DaysBuffer
        {
            /// <summary>
            /// The law's day count at the time the text was kept. The text is used again only while
            /// the law still holds this value, so a change made elsewhere drops the stale text.
            /// </summary>
            public int value;
            public string text;
        }
        /// <summary>
        /// Keyed by law id. It is emptied in PreOpen, so each opening of the tab starts from the
        /// stored day counts.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, DaysBuffer> dayBuffers =
            new System.Collections.Generic.Dictionary<int, DaysBuffer>();

        /// <summary>
        /// Widths in the court place strip. ShowWidth is also the width of the jump button on case
        /// rows.
        /// </summary>
        private const float CourtHeaderWidth = 110f;
        private const float PickWidth = 170f;
        private const float ClearWidth = 80f;
        private const float ShowWidth = 70f;

        /// <summary>
        /// Both lists are kept and reused each frame: tabs is rebuilt in DoWindowContents, and
        /// caseRows is refilled by CaseLog.FillRows.
        /// </summary>
        private readonly System.Collections.Generic.List<TabRecord> tabs =
            new System.Collections.Generic.List<TabRecord>();
        private readonly System.Collections.Generic.List<LawCase> caseRows =
            new System.Collections.Generic.List<LawCase>();

        public override Vector2 RequestedTabSize => new Vector2(1010f, 640f);

        public override void PreOpen()
        {
            base.PreOpen();
            // Drops any half-typed day text left from the last time the tab was open.
            dayBuffers.Clear();
        }
        public override void DoWindowContents(Rect inRect)
        {
            // Room for the page tabs above the panel.
            Rect rect = inRect;
            // Keeps a ButtonHeight strip above the panel free, because TabDrawer draws the page
            // tabs above the top edge of the rect it is given.
            rect.yMin += ButtonHeight;

            // The tabs are rebuilt each frame so their selected flag follows the current page. A
            // click sets the static page, and the new page is drawn on the next frame.
            tabs.Clear();
            tabs.Add(new TabRecord("SyviTo_TabLawbook".Translate(),
                () => page = Page.Lawbook, page == Page.Lawbook));
            tabs.Add(new TabRecord("SyviTo_TabCases".Translate(),
                () => page = Page.Cases, page == Page.Cases));
            Widgets.DrawMenuSection(rect);
            TabDrawer.DrawTabs(rect, tabs);

            // A 10 px inner margin, so page content does not touch the panel border.
            rect = rect.ContractedBy(10f);
            try
            {
                if (page == Page.Lawbook) DoLawbook(rect);
                else DoCases(rect);
            }
            catch (System.Exception ex)
            {
                // The error is handed to LawsLog.Once and not thrown again, so the window still
                // finishes its frame.
                LawsLog.Once("Laws tab", ex);
            }
            finally
            {
                // Any page may stop partway on an error, so the global anchor, font and colour are
                // reset here whatever happened.
                Text.Anchor = TextAnchor.UpperLeft;
                Text.Font = GameFont.Small;
                GUI.color = Color.white;
            }
        }

        private void DoLawbook(Rect rect)
        {
            // The court place strip is only drawn when there is a current map.
            if (Find.CurrentMap != null)
            {
                // When there is a map, the court place strip takes the bottom ButtonHeight of the
                // page. The list area then ends above it, after a gap, a dividing line and a
                // second gap.
                Rect place = new Rect(rect.x, rect.yMax - ButtonHeight,
                                      rect.width, ButtonHeight);
                try { DrawCourtPlace(place, Find.CurrentMap); }
                catch (System.Exception ex)
                {
                    LawsLog.Once("Laws tab, court place", ex);
                }
                rect.yMax = place.y - Gap;
                Widgets.DrawLineHorizontal(rect.x, rect.yMax, rect.width);
                rect.yMax -= Gap;
            }

            // The top row holds the add and starter buttons. Everything below it, down to the
            // strip or the page bottom, belongs to the header and the list.
            Rect buttons = new Rect(rect.x, rect.y, rect.width, ButtonHeight);
            Rect add = new Rect(buttons.x, buttons.y, 160f, ButtonHeight);
            if (Widgets.ButtonText(add, "SyviTo_AddLaw".Translate()))
            {
                Find.WindowStack.Add(Dialog_PickAct.ForNewRow());
            }
            TooltipHandler.TipRegion(add, "SyviTo_AddLawTip".Translate());

            Rect starter = new Rect(add.xMax + Gap, buttons.y, CaseButtonsWidth, ButtonHeight);
            if (Widgets.ButtonText(starter, "SyviTo_StarterLawbook".Translate()))
            {
                LawbookUi.PressStarter();
            }
            TooltipHandler.TipRegion(starter, "SyviTo_StarterLawbookTip".Translate());

            // The warning fills the space to the right of the starter button, aligned right. It is
            // shown only while law enforcement is turned off in the mod settings.
            if (!SyviToMod.S.enforceLaws)
            {
                Rect off = new Rect(starter.xMax + 12f, buttons.y,
                                    buttons.xMax - starter.xMax - 12f, ButtonHeight);
                using (new TextBlock(GameFont.Small, TextAnchor.MiddleRight, ColorLibrary.RedReadable))
                    Widgets.Label(off, "SyviTo_EnforceOff".Translate());
            }

            var laws = Lawbook.Laws;
            Rect column = new Rect(rect.x, buttons.yMax + Gap,
                                   rect.width, rect.yMax - buttons.yMax - Gap);

            // An empty lawbook shows only a notice; no header or scroll view is drawn.
            if (laws.Count == 0)
            {
                using (new TextBlock(GameFont.Small, TextAnchor.UpperLeft, ColoredText.SubtleGrayColor))
                    Widgets.Label(column, "SyviTo_EmptyBook".Translate());
                return;
            }

            Rect header = new Rect(column.x, column.y,
                                   column.width - ScrollBar, HeaderHeight);
            DrawLawHeader(header);

            Rect viewport = new Rect(column.x, header.yMax,
                                     column.width, column.yMax - header.yMax);
            // The content height is one RowHeight per law, so 40 laws give 1200 px of scrollable
            // content.
            Rect full = new Rect(0f, 0f, viewport.width - ScrollBar, laws.Count * RowHeight);
            // Runs before BeginScrollView, so a scroll position it changes takes effect in this
            // same frame.
            ScrollToFocus(laws, viewport.height);
            Widgets.BeginScrollView(viewport, ref lawScroll, full);
            try
            {
                // Only visible rows are drawn. With a scroll of 95 and a 300 px viewport, first is
                // floor(95/30) = 3 and last is ceil(395/30) = 14, capped at the last law, so rows
                // 3 to 14 are drawn, the last of them in part.
                int first = Mathf.Max(0, Mathf.FloorToInt(lawScroll.y / RowHeight));
                int last = Mathf.Min(laws.Count - 1,
                                     Mathf.CeilToInt((lawScroll.y + viewport.height) / RowHeight));
                for (int i = first; i <= last && i < laws.Count; i++)
                {
                    Rect row = new Rect(0f, i * RowHeight, full.width, RowHeight);
                    // Each row has its own try block, so one failing law does not stop the rows
                    // after it. Row rects are in content coordinates, starting at 0.
                    try { DrawLaw(row, laws[i], i); }
                    catch (System.Exception ex)
                    {
                        LawsLog.Once("Lawbook row", ex);
                    }
                }
            }
            finally { Widgets.EndScrollView(); }
        }

        /// <summary>The fixed strip below the lawbook: the recorded court place,
        /// with its buttons laid out from the right.</summary>
        private static void DrawCourtPlace(Rect r, Map map)
        {
            // The buttons are placed from the right. right moves left past each button that is
            // shown, and the place text takes whatever is left. Clear appears only when CanClear
            // holds, Pick is always shown, and Jump appears only when CanJump holds.
            float right = r.xMax;
            if (CourtPlaceUi.CanClear(map))
            {
                Rect clear = new Rect(right - ClearWidth, r.y, ClearWidth, r.height);
                if (Widgets.ButtonText(clear, "SyviTo_ClearCourtPlace".Translate()))
                {
                    // The button actions are passed to HookGuard.Run with a label and are not
                    // called here directly.
                    HookGuard.Run("Clear court place", () => CourtPlace.Clear(map));
                }
                TooltipHandler.TipRegion(clear, "SyviTo_ClearCourtPlaceTip".Translate());
                right = clear.x - Gap;
            }

            Rect pick = new Rect(right - PickWidth, r.y, PickWidth, r.height);
            if (Widgets.ButtonText(pick, "SyviTo_PickCourtPlace".Translate()))
            {
                HookGuard.Run("Pick court place", CourtPlaceUi.BeginPick);
            }
            TooltipHandler.TipRegion(pick, "SyviTo_PickCourtPlaceTip".Translate());
            right = pick.x - Gap;

            if (CourtPlaceUi.CanJump(map))
            {
                Rect show = new Rect(right - ShowWidth, r.y, ShowWidth, r.height);
                if (Widgets.ButtonText(show, "SyviTo_JumpTo".Translate()))
                {
                    HookGuard.Run("Jump to court place", () => CourtPlaceUi.JumpTo(map));
                }
                right = show.x - Gap;
            }

            Rect head = new Rect(r.x, r.y, CourtHeaderWidth, r.height);
            using (new TextBlock(GameFont.Small, TextAnchor.MiddleLeft, ColoredText.SubtleGrayColor))
                Widgets.Label(head, "SyviTo_CourtPlaceHeader".Translate());

            // The text runs from one gap after the header to two gaps before the leftmost button.
            // On a 900 px strip with all three buttons, right ends at 562, so the text spans from
            // 116 to 556.
            Rect text = new Rect(head.xMax + Gap, r.y, right - head.xMax - Gap * 2f, r.height);
            string line = CourtPlaceUi.Line(map);
            using (new TextBlock(GameFont.Small, TextAnchor.MiddleLeft, Color.white))
                Widgets.Label(text, line.Truncate(text.width));
            // The tooltip covers the header and the text. It is built only when shown and has a
            // fixed id, 7351.
            TooltipHandler.TipRegion(new Rect(r.x, r.y, text.xMax - r.x, r.height),
                                     () => line + "\n\n" + "SyviTo_CourtPlaceTip".Translate(),
                                     7351);
        }

        /// <summary>
        /// Switches to the Lawbook page and scrolls to the row just created or
        /// renamed, when a scroll is pending.
        /// </summary>
        private void ScrollToFocus(System.Collections.Generic.IReadOnlyList<Law> laws, float height)
        {
            // The request is cleared before the search, so it is used only once, even when no law
            // has the focus id.
            if (!LawbookUi.ScrollPending) return;
            LawbookUi.ScrollPending = false;

            page = Page.Lawbook;
            for (int i = 0; i < laws.Count; i++)
            {
                if (laws[i].id != LawbookUi.FocusLawId) continue;

                // Example with a 300 px viewport and the scroll at 0: row 20 has its top at 600
                // and is off screen, so the scroll becomes 600 - 150 = 450, which puts the row in
                // the middle. Row 2, at 60, is visible and is left where it is.
                float top = i * RowHeight;
                // Only moved when the row is off screen, so a row that is still
                // visible does not jump.
                if (top < lawScroll.y || top + RowHeight > lawScroll.y + height)
                {
                    lawScroll.y = Mathf.Max(0f, top - height / 2f);
                }
                return;
            }
        }

        /// <summary>
        /// Used by both the header and the rows, so their columns match. The header width (column
        /// width less ScrollBar) equals the row width (viewport width less ScrollBar). Each fixed
        /// column is taken from the right, and the act column gets the rest.
        /// </summary>
        private static void Columns(Rect r, out Rect action, out Rect option, out Rect stage,
                                    out Rect severity, out Rect punishment, out Rect days,
                                    out Rect on, out Rect overlap, out Rect delete)
        {
            float x = r.xMax;
            delete = new Rect(x - SmallIcon, r.y, SmallIcon, r.height);
            x = delete.x - Gap;
            overlap = new Rect(x - SmallIcon, r.y, SmallIcon, r.height);
            x = overlap.x - Gap;
            on = new Rect(x - OnWidth, r.y, OnWidth, r.height);
            x = on.x - Gap;
            days = new Rect(x - DaysWidth, r.y, DaysWidth, r.height);
            x = days.x - Gap;
            punishment = new Rect(x - PunishmentWidth, r.y, PunishmentWidth, r.height);
            x = punishment.x - Gap;
            severity = new Rect(x - SeverityWidth, r.y, SeverityWidth, r.height);
            x = severity.x - Gap;
            stage = new Rect(x - StageWidth, r.y, StageWidth, r.height);
            x = stage.x - Gap;
            option = new Rect(x - OptionWidth, r.y, OptionWidth, r.height);
            x = option.x - Gap;
            action = new Rect(r.x, r.y, x - r.x, r.height);
        }

        private static void DrawLawHeader(Rect r)
        {
            // The overlap and delete columns have no heading, so their rects are thrown away.
            Columns(r, out Rect action, out Rect option, out Rect stage,
                    out Rect severity, out Rect punishment, out Rect days, out Rect on,
                    out _, out _);
            using (new TextBlock(GameFont.Small, TextAnchor.LowerLeft, ColoredText.SubtleGrayColor))
            {
                HeaderLabel(action, "SyviTo_ColAction", null);
                HeaderLabel(option, "SyviTo_ColOption", "SyviTo_ColOptionTip");
                HeaderLabel(stage, "SyviTo_ColStage", "SyviTo_ColStageTip");
                HeaderLabel(severity, "SyviTo_ColSeverity", "SyviTo_ColSeverityTip");
                HeaderLabel(punishment, "SyviTo_ColPunishment", null);
                HeaderLabel(days, "SyviTo_ColDays", "SyviTo_ColDaysTip");
                HeaderLabel(on, "SyviTo_ColOn", "SyviTo_ColOnTip");
            }
            Widgets.DrawLineHorizontal(r.x, r.yMax - 1f, r.width);
        }

        /// <summary>
        /// A tooltip is added only when a tip key is given.
        /// </summary>
        private static void HeaderLabel(Rect r, string key, string tipKey)
        {
            Widgets.Label(r, key.Translate());
            if (tipKey != null)
            {
                TooltipHandler.TipRegion(r, tipKey.Translate());
            }
        }

        private void DrawLaw(Rect r, Law law, int index)
        {
            // Every odd row gets a light background. The focused law also gets the selected
            // highlight until FocusUntil passes in real time.
            if (index % 2 == 1) Widgets.DrawLightHighlight(r);
            if (law.id == LawbookUi.FocusLawId && Time.realtimeSinceStartup < LawbookUi.FocusUntil)
                Widgets.DrawHighlightSelected(r);

            Columns(r, out Rect action, out Rect option, out Rect stage,
                    out Rect severity, out Rect punishment, out Rect days, out Rect on,
                    out Rect overlap, out Rect delete);

            var entry = law.Entry;
            // Disabled laws have their act name drawn in grey.
            Color nameColor = law.enabled ? Color.white : Color.gray;

            // The act fills as much of the row as it can. Where the picked act is
            // gone, the notice is shown after its label in grey.
            Widgets.DrawHighlightIfMouseover(action);
            // The icon is drawn only when the act entry exists and has one. The label is then
            // shifted right by the icon size plus 4 px.
            float textX = action.x + 2f;
            if (entry != null && ActIcons.HasIcon(entry))
            {
                ActIcons.Draw(new Rect(textX, action.y + (action.height - IconSize) / 2f,
                                       IconSize, IconSize), entry);
                textX += IconSize + 4f;
            }
            Rect text = new Rect(textX, action.y, action.xMax - textX, action.height);
            string label = LawbookUi.ActionLabel(law);
            string missing = law.MissingText;
            using (new TextBlock(GameFont.Small, TextAnchor.MiddleLeft,
                                 missing != null ? ColoredText.SubtleGrayColor : nameColor))
            {
                // When the picked act is gone, its notice is added in parentheses after the label,
                // and the whole label is grey instead of white or grey by enabled state.
                Widgets.Label(text, (missing != null ? label + " (" + missing + ")" : label)
                                        .Truncate(text.width));
            }
            // The tooltip id is law.id * 31 plus 1, and the overlap icon uses plus 2, so the two
            // tooltips of one law have different ids.
            TooltipHandler.TipRegion(action,
                () => LawbookUi.ActionTooltip(law), law.id * 31 + 1);
            // The whole act cell is an invisible button that opens the act picker for this row.
            if (Widgets.ButtonInvisible(action))
            {
                Find.WindowStack.Add(Dialog_PickAct.ForRow(law));
            }

            // The option dropdown is drawn only for laws that have an option, otherwise the column
            // stays empty. The other three dropdowns are drawn on every row.
            if (LawbookUi.HasOption(law))
            {
                Dropdown(option, law, LawbookUi.OptionChoices, DrugOptions.Label(law.option));
            }
            Dropdown(stage, law, LawbookUi.StageChoices, LawLabels.Stage(law.stage));
            Dropdown(severity, law, LawbookUi.SeverityChoices, LawLabels.Severity(law.severity));
            Dropdown(punishment, law, LawbookUi.PunishmentChoices, LawbookUi.PunishmentLabel(law));

            // Only punishments that use a duration get a days field.
            if (LawbookUi.UsesDays(law))
            {
                // The typed text is kept per law, so a half-typed number survives
                // repaints; the law is stored only once the number is in range.
                string buffer = null;
                // The kept text is used only if it was saved against the law's current day count.
                // Otherwise buffer stays null, and the field starts from law.days.
                if (dayBuffers.TryGetValue(law.id, out DaysBuffer kept) && kept.value == law.days)
                    buffer = kept.text;
                int shown = law.days;
                Widgets.TextFieldNumeric(days.ContractedBy(0f, 3f), ref shown, ref buffer,
                                         Lawbook.MinDays, Lawbook.MaxDays);
                // The law is written only when the number changed and lies between MinDays and
                // MaxDays. A value outside that range is not stored.
                if (shown != law.days && shown >= Lawbook.MinDays
                    && shown <= Lawbook.MaxDays)
                {
                    Lawbook.SetDays(law, shown);
                }
                // The text is saved against law.days as read after any SetDays call, so on the
                // next frame it is used again only if the law still holds that value.
                dayBuffers[law.id] = new DaysBuffer { value = law.days, text = buffer };
            }
            else
            {
                using (new TextBlock(GameFont.Small, TextAnchor.MiddleCenter,
                                     ColoredText.SubtleGrayColor))
                {
                    Widgets.Label(days, "SyviTo_NoDays".Translate());
                }
            }

            // The checkbox works on a copy. The law is changed only through Lawbook.SetEnabled,
            // and only when the copy differs.
            bool enabled = law.enabled;
            Widgets.Checkbox(new Vector2(on.x + (on.width - SmallIcon) / 2f,
                                         on.y + (on.height - SmallIcon) / 2f),
                             ref enabled, SmallIcon);
            if (enabled != law.enabled)
            {
                Lawbook.SetEnabled(law, enabled);
            }
            TooltipHandler.TipRegion(on, "SyviTo_ColOnTip".Translate());

            // The warning icon appears only when this law overlaps at least one other law. Its
            // tooltip lists them.
            var overlaps = ActOverlaps.Of(law);
            if (overlaps.Count > 0)
            {
                Rect warn = new Rect(overlap.x, overlap.y + (overlap.height - SmallIcon) / 2f,
                                     SmallIcon, SmallIcon);
                GUI.DrawTexture(warn, LawsTex.Overlap);
                TooltipHandler.TipRegion(warn, () => OverlapTip(overlaps), law.id * 31 + 2);
            }
            if (Widgets.ButtonImage(new Rect(delete.x, delete.y + (delete.height - SmallIcon) / 2f,
                                             SmallIcon, SmallIcon),
                                    TexButton.Delete, Color.white,
                                    GenUI.SubtleMouseoverColor,
                                    true, "SyviTo_DeleteLaw".Translate()))
            {
                // Deletion is handed to LawbookUi.RequestDelete and does not remove the law here.
                LawbookUi.RequestDelete(law);
            }
        }

        private static string OverlapTip(
            System.Collections.Generic.IReadOnlyList<Law> overlaps)
        {
            // Each overlapping law becomes an indented line with its act label and stage in
            // parentheses. The lines are joined and passed to the translated tip text.
            var lines = new System.Collections.Generic.List<string>();
            foreach (var other in overlaps)
            {
                lines.Add("  - " + LawbookUi.ActionLabel(other) + " ("
                          + LawLabels.Stage(other.stage) + ")");
            }
            return "SyviTo_OverlapTip".Translate(string.Join("\n", lines));
        }

        private static void Dropdown(Rect rect, Law law,
                                     System.Func<Law, System.Collections.Generic.List<RowChoice>> choices,
                                     string label)
        {
            // A little air round the well, so two rows do not touch.
            Rect well = rect.ContractedBy(0f, 2f);
            // The payload getter always returns null, and the menu is built from the choices
            // function each time the dropdown opens, so it reflects the law as it stands at that
            // moment. The label is cut to the well width less 16 px.
            Widgets.Dropdown(well, law, l => null,
                l => Elements(choices(l)),
                label.Truncate(well.width - ScrollBar));
        }

        private static System.Collections.Generic.IEnumerable<Widgets.DropdownMenuElement<object>>
            Elements(System.Collections.Generic.List<RowChoice> choices)
        {
            foreach (var choice in choices)
            {
                // A choice with no action but with a reason shows that reason in parentheses. Its
                // FloatMenuOption gets a null action, which RimWorld shows as disabled.
                string label = choice.action == null && !Verse.GenText.NullOrEmpty(choice.reason)
                    ? choice.label + " (" + choice.reason + ")"
                    : choice.label;
                yield return new Widgets.DropdownMenuElement<object>
                {
                    option = new FloatMenuOption(label, choice.action),
                    payload = choice.payload,
                };
            }
        }

        private void DoCases(Rect rect)
        {
            Rect toolbar = new Rect(rect.x, rect.y, rect.width, ButtonHeight);
            // The checkbox writes the static filter directly, and the rows are refilled with it
            // straight away in the same frame.
            Widgets.CheckboxLabeled(new Rect(toolbar.x, toolbar.y + 4f, 240f, 24f),
                "SyviTo_ShowClosed".Translate(), ref showClosed);

            CaseLog.FillRows(caseRows, showClosed);
            Rect column = new Rect(rect.x, toolbar.yMax + Gap,
                                   rect.width, rect.yMax - toolbar.yMax - Gap);

            // With no rows, only a notice is shown, and no header or scroll view is drawn.
            if (caseRows.Count == 0)
            {
                using (new TextBlock(GameFont.Small, TextAnchor.UpperLeft, ColoredText.SubtleGrayColor))
                    Widgets.Label(column, "SyviTo_NoCases".Translate());
                return;
            }

            Rect header = new Rect(column.x, column.y,
                                   column.width - ScrollBar, HeaderHeight);
            CaseColumns(header, out Rect who, out Rect what, out Rect stage, out Rect when,
                        out Rect punishment, out Rect status, out Rect _);
            using (new TextBlock(GameFont.Small, TextAnchor.LowerLeft, ColoredText.SubtleGrayColor))
            {
                Widgets.Label(who, "SyviTo_ColWho".Translate());
                Widgets.Label(what, "SyviTo_ColWhat".Translate());
                Widgets.Label(stage, "SyviTo_ColStage".Translate());
                Widgets.Label(when, "SyviTo_ColWhen".Translate());
                Widgets.Label(punishment, "SyviTo_ColPunishment".Translate());
                Widgets.Label(status, "SyviTo_ColStatus".Translate());
            }
            Widgets.DrawLineHorizontal(header.x, header.yMax - 1f, header.width);

            Rect viewport = new Rect(column.x, header.yMax,
                                     column.width, column.yMax - header.yMax);
            Rect full = new Rect(0f, 0f, viewport.width - ScrollBar, caseRows.Count * RowHeight);
            Widgets.BeginScrollView(viewport, ref caseScroll, full);
            try
            {
                // The same visible-range maths as the lawbook. last is already capped at the last
                // row, so the loop needs no further bound.
                int first = Mathf.Max(0, Mathf.FloorToInt(caseScroll.y / RowHeight));
                int last = Mathf.Min(caseRows.Count - 1,
                                     Mathf.CeilToInt((caseScroll.y + viewport.height) / RowHeight));
                for (int i = first; i <= last; i++)
                {
                    try { DrawCase(new Rect(0f, i * RowHeight, full.width, RowHeight), caseRows[i], i); }
                    catch (System.Exception ex)
                    {
                        LawsLog.Once("Cases row", ex);
                    }
                }
            }
            finally { Widgets.EndScrollView(); }
        }

        /// <summary>
        /// Unlike Columns, the who column has a fixed width at the left edge. The what column takes
        /// the space between who and the stage column.
        /// </summary>
        private static void CaseColumns(Rect r, out Rect who, out Rect what, out Rect stage,
                                        out Rect when, out Rect punishment, out Rect status,
                                        out Rect buttons)
        {
            float x = r.xMax;
            buttons = new Rect(x - CaseButtonsWidth, r.y, CaseButtonsWidth, r.height);
            x = buttons.x - Gap;
            status = new Rect(x - StatusWidth, r.y, StatusWidth, r.height);
            x = status.x - Gap;
            punishment = new Rect(x - CasePunishmentWidth, r.y, CasePunishmentWidth, r.height);
            x = punishment.x - Gap;
            when = new Rect(x - WhenWidth, r.y, WhenWidth, r.height);
            x = when.x - Gap;
            stage = new Rect(x - CaseStageWidth, r.y, CaseStageWidth, r.height);
            x = stage.x - Gap;
            who = new Rect(r.x, r.y, WhoWidth, r.height);
            what = new Rect(who.xMax + Gap, r.y, x - who.xMax - Gap, r.height);
        }

        private static void DrawCase(Rect r, LawCase c, int index)
        {
            if (index % 2 == 1) Widgets.DrawLightHighlight(r);
            Widgets.DrawHighlightIfMouseover(r);
            CaseColumns(r, out Rect who, out Rect what, out Rect stage, out Rect when,
                        out Rect punishment, out Rect status, out Rect buttons);

            // Closed cases are grey. Open cases are coloured by severity, and every cell in the
            // row uses that colour.
            Color severity = c.IsClosed ? ColoredText.SubtleGrayColor : SeverityColor(c.severity);
            using (new TextBlock(GameFont.Small, TextAnchor.MiddleLeft, severity))
            {
                Cell(who, CaseLog.Who(c));
                Cell(what, CaseLog.What(c));
                Cell(stage, CaseLog.Stage(c));
                Cell(when, CaseLog.When(c));
                Cell(punishment, CaseLog.Punishment(c));
                Cell(status, CaseLog.Status(c));
            }
            // The row tooltip stops at the buttons column, so it does not cover the button
            // tooltips.
            TooltipHandler.TipRegion(new Rect(r.x, r.y, buttons.x - r.x, r.height),
                                     () => CaseTip(c), c.id * 31 + 3);

            float right = buttons.xMax;
            // The jump button sits at the far right when shown. The arrest button, which is as
            // wide as SeverityWidth, goes to its left. Both are inset 3 px top and bottom, so they
            // stand 24 px tall in a 30 px row.
            if (CaseLog.CanJump(c))
            {
                Rect show = new Rect(right - ShowWidth, r.y + 3f, ShowWidth, r.height - 6f);
                if (Widgets.ButtonText(show, "SyviTo_JumpTo".Translate()))
                {
                    CaseLog.JumpTo(c);
                }
                TooltipHandler.TipRegion(show, "SyviTo_JumpToTip".Translate(c.OffenderLabel));
                right = show.x - Gap;
            }
            if (CaseLog.CanArrestNow(c))
            {
                Rect now = new Rect(right - SeverityWidth, r.y + 3f, SeverityWidth, r.height - 6f);
                if (Widgets.ButtonText(now, "SyviTo_ArrestNow".Translate()))
                {
                    CaseLog.ArrestNow(c);
                }
                // The tip is built only when shown, and it includes the offender's hold reason
                // from CaseLog.
                TooltipHandler.TipRegion(now,
                    () => "SyviTo_ArrestNowTip".Translate(CaseLog.HoldReason(c.offender)),
                    c.id * 31 + 4);
            }
        }

        private static void Cell(Rect r, string text)
        {
            // A null cell text is drawn as an empty label.
            Widgets.Label(r, (text ?? "").Truncate(r.width));
        }

        private static string CaseTip(LawCase c)
        {
            // Five lines, one per column, except that severity and stage share a line.
            var lines = new System.Collections.Generic.List<string>
            {
                CaseLog.Who(c),
                CaseLog.What(c),
                LawLabels.Severity(c.severity) + ", " + CaseLog.Stage(c),
                CaseLog.Punishment(c),
                CaseLog.Status(c),
            };
            return string.Join("\n", lines);
        }

        private static Color SeverityColor(LawSeverity s)
        {
            // Serious gets the amber SeriousColor and Grave a readable red. Every other severity
            // is white.
            switch (s)
            {
                case LawSeverity.Serious: return SeriousColor;
                case LawSeverity.Grave: return ColorLibrary.RedReadable;
                default: return Color.white;
            }
        }
    }
}
