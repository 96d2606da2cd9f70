// A stand-in for the game's API: the GUI. No pixels: each widget records what it drew in the
// current frame (kind, text, absolute rect, colour, tooltip), and answers the input the host's
// driver (Host/Ui.cs) set for that frame. Textures are blank placeholders.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace Verse
{
    /// <summary>
    /// Imitates the game's GUI without drawing anything. Each widget call turns its local rect into
    /// an absolute one through the offset set by BeginWindow, BeginGroup and BeginScrollView, then
    /// records a DrawnElement in Widgets.Drawn; an element wholly outside an open scroll view's
    /// viewport is left out. Input comes from the click, typing and slider fields the driver sets
    /// for a frame. The first matching interactive widget in the same window consumes that input by
    /// nulling its field, so later widgets over the same point see nothing. BeginFrame clears the
    /// records, offsets and clip, and EndFrame drops any input no widget took. Messages, letters,
    /// the selector, the camera and the targeter only keep what they are given, in fields that can
    /// be read back.
    /// </summary>
    public enum GameFont { Tiny, Small, Medium }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;

        /// <summary>
        /// Widths and heights are fixed per font here, and CalcWidth is the character count times
        /// CharWidth (ten Small characters give 70), where the game measures the string with the
        /// real font.
        /// </summary>
        public static float CharWidth => Font switch { GameFont.Tiny => 5f, GameFont.Medium => 10f, _ => 7f };
        public static float LineHeight => Font switch { GameFont.Tiny => 16f, GameFont.Medium => 30f, _ => 22f };
        public static float CalcWidth(string s) => (s?.Length ?? 0) * CharWidth;
    }

    /// <summary>Sets the font, anchor and colour for a block and puts them back after it.</summary>
    public struct TextBlock : IDisposable
    {
        private readonly GameFont oldFont;
        private readonly TextAnchor oldAnchor;
        private readonly Color oldColor;

        public TextBlock(GameFont font, TextAnchor? anchor = null, Color? color = null)
        {
            oldFont = Text.Font;
            oldAnchor = Text.Anchor;
            oldColor = GUI.color;
            Text.Font = font;
            if (anchor.HasValue) Text.Anchor = anchor.Value;
            if (color.HasValue) GUI.color = color.Value;
        }

        public void Dispose()
        {
            Text.Font = oldFont;
            Text.Anchor = oldAnchor;
            GUI.color = oldColor;
        }
    }

    /// <summary>One thing a widget drew in a frame.</summary>
    public sealed class DrawnElement
    {
        public string kind;
        public string text;
        public Rect rect;
        public Color color;
        public Window window;
        public bool interactive;
        public bool disabled;
        public object tag;
        internal Func<string> tipGetter;

        /// <summary>The tooltip of this element, or of the tip region over its centre; a lazy tip is read now.</summary>
        public string Tooltip
        {
            get
            {
                if (tipGetter != null) return tipGetter();
                var c = rect.center;
                var region = Widgets.Tips.LastOrDefault(t => t.window == window && t.rect.Contains(c));
                return region?.tipGetter?.Invoke();
            }
        }

        public override string ToString() => kind + " \"" + text + "\" " + rect;
    }

    public static class Mouse
    {
        public static bool IsOver(Rect rect) => Widgets.mouse.HasValue && rect.Contains(Widgets.mouse.Value - Widgets.Offset);
    }

    public static class Widgets
    {
        public static int Frame { get; private set; }
        public static readonly List<DrawnElement> Drawn = new List<DrawnElement>();
        public static readonly List<DrawnElement> Tips = new List<DrawnElement>();

        internal static Vector2 Offset;
        private static readonly Stack<(Vector2 offset, Rect? clip)> scrollStack = new Stack<(Vector2, Rect?)>();
        private static Rect? clip;
        internal static Window drawingWindow;

        // The input the driver set for this frame, in absolute screen coordinates.
        internal static Vector2? click;
        internal static Window clickWindow;
        internal static Vector2? mouse;
        internal static Vector2? typeAt;
        internal static string typeText;
        internal static Vector2? sliderAt;
        internal static float sliderValue;

        public static readonly Texture2D CheckboxOnTex = new Texture2D("UI/Widgets/CheckOn");

        internal static void BeginFrame()
        {
            Frame++;
            Drawn.Clear();
            Tips.Clear();
            Offset = Vector2.zero;
            clip = null;
            scrollStack.Clear();
        }

        internal static void EndFrame()
        {
            click = null;
            clickWindow = null;
            typeAt = null;
            typeText = null;
            sliderAt = null;
        }

        internal static void BeginWindow(Window w, Vector2 origin)
        {
            drawingWindow = w;
            Offset = origin;
            clip = null;
        }

        public static Rect Absolute(Rect local) => new Rect(local.x + Offset.x, local.y + Offset.y, local.width, local.height);

        /// <summary>Records an element; one wholly outside the scroll view's viewport is not seen.</summary>
        public static DrawnElement Record(string kind, string text, Rect local, bool interactive = false)
        {
            var abs = Absolute(local);
            var e = new DrawnElement { kind = kind, text = text, rect = abs, color = GUI.color, window = drawingWindow, interactive = interactive };
            if (clip.HasValue && !Overlaps(clip.Value, abs)) return e;
            Drawn.Add(e);
            return e;
        }

        private static bool Overlaps(Rect a, Rect b) => a.x < b.xMax && b.x < a.xMax && a.y < b.yMax && b.y < a.yMax;

        /// <summary>True for the first interactive widget whose rect holds this frame's click.</summary>
        internal static bool TakeClick(DrawnElement e)
        {
            if (!click.HasValue || clickWindow != drawingWindow || !e.rect.Contains(click.Value)) return false;
            if (clip.HasValue && !clip.Value.Contains(click.Value)) return false;
            click = null;
            return true;
        }

        public static void Label(Rect rect, string label) => Record("label", label, rect);

        public static bool ButtonText(Rect rect, string label, bool drawBackground = true, bool doMouseoverSound = true, bool active = true)
        {
            var e = Record("button", label, rect, true);
            e.disabled = !active;
            return TakeClick(e) && active;
        }

        public static bool ButtonInvisible(Rect butRect, bool doMouseoverSound = true) => TakeClick(Record("invisible", null, butRect, true));

        public static bool ButtonImage(Rect butRect, Texture2D tex, Color baseColor, Color mouseoverColor, bool doMouseoverSound = true, string tooltip = null)
        {
            var e = Record("imageButton", tooltip ?? tex?.name, butRect, true);
            if (tooltip != null) e.tipGetter = () => tooltip;
            return TakeClick(e);
        }

        public static void Checkbox(Vector2 topLeft, ref bool checkOn, float size = 24f, bool disabled = false, bool paintable = false,
            Texture2D texChecked = null, Texture2D texUnchecked = null)
        {
            var e = Record("checkbox", checkOn ? "on" : "off", new Rect(topLeft.x, topLeft.y, size, size), true);
            if (TakeClick(e) && !disabled) checkOn = !checkOn;
        }

        public static void CheckboxLabeled(Rect rect, string label, ref bool checkOn, bool disabled = false, Texture2D texChecked = null,
            Texture2D texUnchecked = null, bool placeCheckboxNearText = false, bool paintable = false)
        {
            var e = Record("checkbox", label, rect, true);
            e.tag = checkOn;
            if (TakeClick(e) && !disabled) checkOn = !checkOn;
        }

        public static bool RadioButtonLabeled(Rect rect, string labelText, bool chosen, bool disabled = false)
        {
            var e = Record("radio", labelText, rect, true);
            e.tag = chosen;
            return TakeClick(e) && !disabled;
        }

        public static float HorizontalSlider(Rect rect, float value, float min, float max, string label = null)
        {
            var e = Record("slider", label, rect, true);
            e.tag = value;
            if (sliderAt.HasValue && clickWindow == drawingWindow && e.rect.Contains(sliderAt.Value))
            {
                sliderAt = null;
                return Mathf.Clamp(sliderValue, min, max);
            }
            return value;
        }

        public static string TextField(Rect rect, string text)
        {
            var e = Record("textField", text, rect, true);
            if (typeAt.HasValue && clickWindow == drawingWindow && e.rect.Contains(typeAt.Value))
            {
                typeAt = null;
                e.text = typeText;
                return typeText;
            }
            return text;
        }

        /// <summary>A number field: the typed text stays in the buffer; a number of the value's kind within the range is taken.</summary>
        public static void TextFieldNumeric<T>(Rect rect, ref T val, ref string buffer, float min = 0f, float max = 1E+09f) where T : struct
        {
            buffer ??= Convert.ToString(val, CultureInfo.InvariantCulture);
            string typed = TextField(rect, buffer);
            if (typed == buffer) return;
            buffer = typed;
            var style = typeof(T) == typeof(int) ? NumberStyles.Integer : NumberStyles.Float;
            if (double.TryParse(typed, style, CultureInfo.InvariantCulture, out var d) && d >= min && d <= max)
                val = (T)Convert.ChangeType(d, typeof(T), CultureInfo.InvariantCulture);
        }

        public static void DefIcon(Rect rect, Def def, ThingDef stuff = null, float scale = 1f) => Record("icon", null, rect).tag = def;
        public static void DrawHighlightIfMouseover(Rect rect) { if (Mouse.IsOver(rect)) Record("highlight", null, rect); }
        public static void DrawHighlightSelected(Rect rect) => Record("selected", null, rect);
        public static void DrawLightHighlight(Rect rect) => Record("lightHighlight", null, rect);
        public static void DrawMenuSection(Rect rect) => Record("section", null, rect);
        public static void DrawLineHorizontal(float x, float y, float length) => Record("line", null, new Rect(x, y, length, 1f));

        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true)
        {
            var absOut = Absolute(outRect);
            scrollStack.Push((Offset, clip));
            float maxY = Math.Max(0f, viewRect.height - outRect.height);
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, maxY);
            Offset = new Vector2(absOut.x - scrollPosition.x, absOut.y - scrollPosition.y);
            clip = absOut;
        }

        public static void EndScrollView()
        {
            if (scrollStack.Count == 0) return;
            (Offset, clip) = scrollStack.Pop();
        }

        public static void BeginGroup(Rect rect)
        {
            var abs = Absolute(rect);
            scrollStack.Push((Offset, clip));
            Offset = abs.position;
        }

        public static void EndGroup() => EndScrollView();

        public class DropdownMenuElement<Payload>
        {
            public FloatMenuOption option;
            public Payload payload;
        }

        /// <summary>A button that opens a float menu of the generated elements.</summary>
        public static void Dropdown<Target, Payload>(Rect rect, Target target, Func<Target, Payload> getPayload,
            Func<Target, IEnumerable<DropdownMenuElement<Payload>>> menuGenerator, string buttonLabel = null,
            Texture2D buttonIcon = null, string dragLabel = null, Texture2D dragIcon = null, Action dropdownOpened = null,
            bool paintable = false)
        {
            var e = Record("dropdown", buttonLabel, rect, true);
            if (!TakeClick(e)) return;
            var options = menuGenerator(target).Select(el => el.option).ToList();
            Find.WindowStack.Add(new FloatMenu(options));
            dropdownOpened?.Invoke();
        }
    }

    public static class TooltipHandler
    {
        public static void TipRegion(Rect rect, string tip)
        {
            if (tip.NullOrEmpty()) return;
            AddTip(rect, () => tip);
        }

        /// <summary>
        /// uniqueId is ignored here; a tip is found only by its window and by its rect holding the
        /// element's centre when DrawnElement.Tooltip is read.
        /// </summary>
        public static void TipRegion(Rect rect, Func<string> textGetter, int uniqueId) => AddTip(rect, textGetter);

        private static void AddTip(Rect rect, Func<string> getter)
        {
            var abs = Widgets.Absolute(rect);
            Widgets.Tips.Add(new DrawnElement { kind = "tip", rect = abs, window = Widgets.drawingWindow, tipGetter = getter });
        }
    }

    public static class ColoredText
    {
        public static readonly Color SubtleGrayColor = new Color(0.6f, 0.6f, 0.6f);
    }

    public static class ColorLibrary
    {
        public static readonly Color RedReadable = new Color(1f, 0.35f, 0.35f);
    }

    public static class GenUI
    {
        public static readonly Color SubtleMouseoverColor = new Color(0.7f, 0.7f, 0.7f);

        public static Rect ContractedBy(this Rect rect, float margin) => rect.ContractedBy(margin, margin);

        public static Rect ContractedBy(this Rect rect, float marginX, float marginY) =>
            new Rect(rect.x + marginX, rect.y + marginY, rect.width - marginX * 2f, rect.height - marginY * 2f);
    }

    [StaticConstructorOnStartup]
    public static class BaseContent
    {
        public static readonly Texture2D BlankTex = new Texture2D("Blank");
    }

    /// <summary>Finds art by path: every texture here is a blank placeholder of that name.</summary>
    public static class ContentFinder<T> where T : class
    {
        /// <summary>
        /// Any path gives a fresh blank texture of that name, any other type gives null, and
        /// reportFailure is unused; the game loads the file from the mods' content and gives null
        /// with a logged error when it is missing.
        /// </summary>
        public static T Get(string itemPath, bool reportFailure = true) =>
            typeof(T) == typeof(Texture2D) ? new Texture2D(itemPath) as T : null;
    }

    [StaticConstructorOnStartup]
    public static class TexButton
    {
        public static readonly Texture2D Collapse = new Texture2D("UI/Buttons/Collapse");
        public static readonly Texture2D Reveal = new Texture2D("UI/Buttons/Reveal");
        public static readonly Texture2D Delete = new Texture2D("UI/Buttons/Delete");
        public static readonly Texture2D Info = new Texture2D("UI/Buttons/InfoButton");
        public static readonly Texture2D ShowRoomStats = new Texture2D("UI/Buttons/ShowRoomStats");
    }

    // ---- windows ----

    public abstract class Window
    {
        public Rect windowRect;
        public bool doCloseX;
        public bool closeOnClickedOutside;
        public bool absorbInputAroundWindow;
        public bool forcePause;
        public bool onlyOneOfTypeAllowed = true;

        public virtual Vector2 InitialSize => new Vector2(400f, 300f);
        protected virtual float Margin => 16f;
        public bool IsOpen => Find.WindowStack.Windows.Contains(this);

        public abstract void DoWindowContents(Rect inRect);
        public virtual void PreOpen() { }
        public virtual void PostOpen() { }
        public virtual void PreClose() { }
        public virtual void PostClose() { }

        public virtual void Close(bool doCloseSound = true) => Find.WindowStack.TryRemove(this, doCloseSound);

        /// <summary>
        /// Only the contents are recorded: no background and no close button, even with doCloseX
        /// set, so closing goes through Close or the window's own buttons.
        /// </summary>
        internal void Draw()
        {
            float m = Margin;
            Widgets.BeginWindow(this, new Vector2(windowRect.x + m, windowRect.y + m));
            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.UpperLeft;
            GUI.color = Color.white;
            DoWindowContents(new Rect(0f, 0f, windowRect.width - m * 2f, windowRect.height - m * 2f));
        }
    }

    public class WindowStack
    {
        /// <summary>
        /// The screen has a fixed size here, where the game uses its current UI size.
        /// </summary>
        public const float ScreenWidth = 1920f;
        public const float ScreenHeight = 1080f;
        private readonly List<Window> windows = new List<Window>();

        public IReadOnlyList<Window> Windows => windows;
        public T WindowOfType<T>() where T : class => windows.OfType<T>().LastOrDefault();

        public void Add(Window window)
        {
            if (window.onlyOneOfTypeAllowed)
                foreach (var w in windows.Where(w => w.GetType() == window.GetType()).ToList()) TryRemove(w, false);
            window.PreOpen();
            var size = window.InitialSize;
            // Every window but a main tab is centred, a FloatMenu too, which in the game opens at
            // the mouse.
            window.windowRect = window is MainTabWindow
                ? new Rect(0f, ScreenHeight - MainTabsRoot.BarHeight - size.y, size.x, size.y)
                : new Rect((ScreenWidth - size.x) / 2f, (ScreenHeight - size.y) / 2f, size.x, size.y);
            windows.Add(window);
            window.PostOpen();
        }

        public bool TryRemove(Window window, bool doCloseSound = true)
        {
            if (!windows.Contains(window)) return false;
            window.PreClose();
            windows.Remove(window);
            window.PostClose();
            return true;
        }

        public void Clear()
        {
            foreach (var w in windows.ToList()) TryRemove(w, false);
        }
    }

    public enum MenuOptionPriority { Default }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;
        public FloatMenuOption(string label, Action action, MenuOptionPriority priority = MenuOptionPriority.Default)
        {
            Label = label;
            this.action = action;
        }
        public bool Disabled => action == null;
        public override string ToString() => Label + (Disabled ? " (disabled)" : "");
    }

    /// <summary>A list of options; choosing an enabled one runs it and closes the menu.</summary>
    public class FloatMenu : Window
    {
        public readonly List<FloatMenuOption> options;
        public FloatMenu(List<FloatMenuOption> options) { this.options = options; }
        public override Vector2 InitialSize => new Vector2(300f, options.Count * 30f + 36f);
        protected override float Margin => 0f;

        public override void DoWindowContents(Rect inRect)
        {
            for (int i = 0; i < options.Count; i++)
            {
                var o = options[i];
                if (Widgets.ButtonText(new Rect(0f, i * 30f, inRect.width, 30f), o.Label, true, true, !o.Disabled))
                {
                    Close();
                    o.action();
                    return;
                }
            }
        }
    }

    public class Dialog_MessageBox : Window
    {
        public string text;
        public string buttonAText = "Confirm";
        public Action buttonAAction;
        public string buttonBText = "Cancel";

        /// <summary>
        /// destructive and title are ignored here; in the game a title is shown over the text and
        /// destructive marks the confirm button as dangerous.
        /// </summary>
        public static Dialog_MessageBox CreateConfirmation(string text, Action confirmedAct, bool destructive = false, string title = null) =>
            new Dialog_MessageBox { text = text, buttonAAction = confirmedAct };

        public override void DoWindowContents(Rect inRect)
        {
            Widgets.Label(new Rect(0f, 0f, inRect.width, inRect.height - 40f), text);
            if (Widgets.ButtonText(new Rect(0f, inRect.height - 35f, inRect.width / 2f - 10f, 35f), buttonAText))
            {
                Close();
                buttonAAction?.Invoke();
                return;
            }
            if (Widgets.ButtonText(new Rect(inRect.width / 2f + 10f, inRect.height - 35f, inRect.width / 2f - 10f, 35f), buttonBText))
                Close();
        }
    }

    // ---- tabs, search, listings ----

    public class TabRecord
    {
        public string label;
        public Action clickedAction;
        public bool selected;
        public TabRecord(string label, Action clickedAction, bool selected)
        {
            this.label = label;
            this.clickedAction = clickedAction;
            this.selected = selected;
        }
    }

    public static class TabDrawer
    {
        public const float TabHeight = 30f;

        /// <summary>The tabs sit in a row over the top edge of the rect.</summary>
        public static TabRecord DrawTabs(Rect baseRect, List<TabRecord> tabs, float maxTabWidth = 200f)
        {
            float w = Math.Min(maxTabWidth, baseRect.width / Math.Max(1, tabs.Count));
            TabRecord clicked = null;
            for (int i = 0; i < tabs.Count; i++)
            {
                var t = tabs[i];
                var e = Widgets.Record("tab", t.label, new Rect(baseRect.x + i * w, baseRect.y - TabHeight, w, TabHeight), true);
                e.tag = t.selected;
                if (Widgets.TakeClick(e))
                {
                    clicked = t;
                    t.clickedAction?.Invoke();
                }
            }
            return clicked;
        }
    }

    public class QuickSearchFilter
    {
        private string text = "";
        public string Text { get => text; set => text = value ?? ""; }
        public bool Active => !text.NullOrEmpty();
        public bool Matches(string s) => !Active || (s != null && s.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>A search box: typing into it sets the filter's text and calls back.</summary>
    public class QuickSearchWidget
    {
        public QuickSearchFilter filter = new QuickSearchFilter();
        public bool noResultsMatched;
        public bool focused;

        /// <summary>
        /// No clear button is recorded, so onClear is never called here, and Focus only sets a
        /// flag.
        /// </summary>
        public void OnGUI(Rect rect, Action onFilterChange = null, Action onClear = null)
        {
            using (new TextBlock(Text.Font, null, noResultsMatched ? ColorLibrary.RedReadable : Color.white))
            {
                string typed = Widgets.TextField(rect, filter.Text);
                if (typed != filter.Text)
                {
                    filter.Text = typed;
                    onFilterChange?.Invoke();
                }
            }
        }

        public void Focus() => focused = true;
        public void Reset() => filter.Text = "";
    }

    public class Listing_Standard
    {
        public bool maxOneColumn;
        private Rect rect;
        private float curY;

        public void Begin(Rect rect)
        {
            this.rect = rect;
            curY = 0f;
            Widgets.BeginGroup(rect);
        }

        public void End() => Widgets.EndGroup();

        private Rect Next(float height)
        {
            var r = new Rect(0f, curY, rect.width, height);
            curY += height + 2f;
            return r;
        }

        public void Gap(float gapHeight = 12f) => curY += gapHeight;
        public void GapLine(float gapHeight = 12f)
        {
            Widgets.DrawLineHorizontal(0f, curY + gapHeight / 2f, rect.width);
            curY += gapHeight;
        }

        /// <summary>
        /// Each row is one LineHeight tall, so long text is not wrapped and maxHeight is ignored,
        /// where the game's listing measures the wrapped text's height.
        /// </summary>
        public Rect Label(string label, float maxHeight = -1f, string tooltip = null)
        {
            var r = Next(Text.LineHeight);
            Widgets.Label(r, label);
            if (tooltip != null) TooltipHandler.TipRegion(r, tooltip);
            return r;
        }

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null, float height = 0f, float labelPct = 1f)
        {
            var r = Next(Text.LineHeight);
            Widgets.CheckboxLabeled(r, label, ref checkOn);
            if (tooltip != null) TooltipHandler.TipRegion(r, tooltip);
        }

        public bool RadioButton(string label, bool active, float tabIn = 0f, string tooltip = null, float? tooltipDelay = null)
        {
            var r = Next(Text.LineHeight);
            r.xMin += tabIn;
            bool clicked = Widgets.RadioButtonLabeled(r, label, active);
            if (tooltip != null) TooltipHandler.TipRegion(r, tooltip);
            return clicked;
        }

        public float SliderLabeled(string label, float val, float min, float max, float labelPct = 0.5f, string tooltip = null)
        {
            var r = Next(Text.LineHeight);
            Widgets.Label(new Rect(r.x, r.y, r.width * labelPct, r.height), label);
            float v = Widgets.HorizontalSlider(new Rect(r.x + r.width * labelPct, r.y, r.width * (1f - labelPct), r.height), val, min, max, label);
            if (tooltip != null) TooltipHandler.TipRegion(r, tooltip);
            return v;
        }

        /// <summary>
        /// highlightTag and widthPct are ignored, so the button always spans the full listing
        /// width.
        /// </summary>
        public bool ButtonText(string label, string highlightTag = null, float widthPct = 1f) =>
            Widgets.ButtonText(Next(30f), label);
    }

    // ---- gizmos ----

    public abstract class Gizmo
    {
        public bool disabled;
        public virtual void GizmoUpdateOnMouseover() { }
    }

    public class Command : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
        public Texture icon;
        public virtual string Label => defaultLabel;
        public virtual string Desc => defaultDesc;
        public virtual void ProcessInput() { }
    }

    public class Command_Toggle : Command
    {
        public Func<bool> isActive;
        public Action toggleAction;
        public bool IsActive => isActive != null && isActive();
        public override void ProcessInput() => toggleAction?.Invoke();
    }

    // ---- messages ----

    public sealed class Message
    {
        public string text;
        public LookTargets lookTargets;
        public MessageTypeDef def;
        public bool historical;
        public override string ToString() => text;
    }

    public static class Messages
    {
        public static readonly List<Message> Recorded = new List<Message>();

        /// <summary>
        /// Messages are only added to Recorded; nothing here shows them, expires them or clears the
        /// list.
        /// </summary>
        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true) =>
            Recorded.Add(new Message { text = text, lookTargets = lookTargets, def = def, historical = historical });

        public static void Message(string text, MessageTypeDef def, bool historical = true) =>
            Message(text, LookTargets.Invalid, def, historical);
    }

    // ---- mods and their settings ----

    public abstract class ModSettings : IExposable
    {
        public Mod Mod;
        public virtual void ExposeData() { }
        public void Write() => Mod?.WriteSettings();
    }

    public abstract class Mod
    {
        private readonly ModContentPack content;
        private ModSettings modSettings;

        protected Mod(ModContentPack content) { this.content = content; }

        public ModContentPack Content => content;

        /// <summary>Reads this mod's settings file from the config folder, or makes fresh settings.</summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings is T have) return have;
            var s = new T { Mod = this };
            string path = SettingsPath(typeof(T));
            if (System.IO.File.Exists(path))
            {
                try { Scribe.LoadFrom(path, () => Expose(s)); }
                catch (Exception e)
                {
                    Log.Error("Could not read the settings of " + content?.Name + ": " + e);
                    s = new T { Mod = this };
                }
            }
            modSettings = s;
            return s;
        }

        private static void Expose(ModSettings s)
        {
            if (!Scribe.EnterNode("ModSettings")) return;
            try { s.ExposeData(); }
            finally { Scribe.ExitNode(); }
        }

        public void WriteSettings()
        {
            if (modSettings != null) Scribe.SaveTo(SettingsPath(modSettings.GetType()), "SettingsBlock", () => Expose(modSettings));
        }

        private string SettingsPath(Type settingsType) =>
            System.IO.Path.Combine(Host.Loader.ConfigFolder, "Mod_" + (content?.FolderName ?? "mod") + "_" + settingsType.Name + ".xml");

        public virtual void DoSettingsWindowContents(Rect inRect) { }
        public virtual string SettingsCategory() => "";
        public virtual void WriteSettingsOnClose() => WriteSettings();
    }

    /// <summary>A mod's settings window; closing it writes the settings file.</summary>
    public class Dialog_ModSettings : Window
    {
        public readonly Mod mod;
        public Dialog_ModSettings(Mod mod) { this.mod = mod; doCloseX = true; }
        public override Vector2 InitialSize => new Vector2(800f, 600f);
        public override void DoWindowContents(Rect inRect) => mod.DoSettingsWindowContents(inRect);
        public override void PreClose() => mod.WriteSettingsOnClose();
    }
}

namespace RimWorld
{
    public abstract class MainTabWindow : Window
    {
        public MainButtonDef def;
        public virtual Vector2 RequestedTabSize => new Vector2(1000f, 600f);
        public override Vector2 InitialSize => RequestedTabSize;
    }

    /// <summary>The main buttons at the bottom; each opens its def's tab window.</summary>
    public class MainTabsRoot
    {
        public const float BarHeight = 40f;
        public MainButtonDef OpenTab { get; private set; }

        public IEnumerable<MainButtonDef> VisibleButtons =>
            DefDatabase<MainButtonDef>.AllDefsListForReading.Where(d => d.buttonVisible).OrderBy(d => d.order);

        public void SetCurrentTab(MainButtonDef tab, bool playSound = true)
        {
            if (tab == OpenTab && tab?.TabWindow != null && tab.TabWindow.IsOpen) return;
            EscapeCurrentTab(false);
            var w = tab?.TabWindow;
            if (w == null) return;
            Find.WindowStack.Add(w);
            OpenTab = tab;
        }

        public void ToggleTab(MainButtonDef tab, bool playSound = true)
        {
            if (OpenTab == tab && tab.TabWindow.IsOpen) EscapeCurrentTab(playSound);
            else SetCurrentTab(tab, playSound);
        }

        public void EscapeCurrentTab(bool playSound = true)
        {
            var w = OpenTab?.TabWindow;
            OpenTab = null;
            if (w != null) Find.WindowStack.TryRemove(w, playSound);
        }
    }

    public class LetterStack
    {
        public sealed class Letter
        {
            public string label;
            public string text;
            public LetterDef def;
            public LookTargets lookTargets;
            public override string ToString() => label + ": " + text;
        }

        public readonly List<Letter> letters = new List<Letter>();

        public void ReceiveLetter(TaggedString label, TaggedString text, LetterDef textLetterDef, LookTargets lookTargets = null) =>
            letters.Add(new Letter { label = label, text = text, def = textLetterDef, lookTargets = lookTargets });
    }

    public class Selector
    {
        public readonly List<object> selected = new List<object>();
        public object SingleSelectedObject => selected.Count == 1 ? selected[0] : null;
        public Thing SingleSelectedThing => SingleSelectedObject as Thing;
        public void ClearSelection() => selected.Clear();
        public void Select(object o) { if (o != null && !selected.Contains(o)) selected.Add(o); }
    }

    public class CameraDriver
    {
        public IntVec3 position = IntVec3.Invalid;
        public void JumpToCurrentMapLoc(IntVec3 cell) => position = cell;
    }

    /// <summary>Waits for the player to pick a target on the map; the validator decides.</summary>
    public class Targeter
    {
        private TargetingParameters targetParams;
        private Action<LocalTargetInfo> action;
        public bool IsTargeting => action != null;

        /// <summary>
        /// caster, actionWhenFinished and mouseAttachment are ignored, so unlike the game nothing
        /// runs when targeting ends; a target is taken only through TargetThing.
        /// </summary>
        public void BeginTargeting(TargetingParameters targetParams, Action<LocalTargetInfo> action, Pawn caster = null,
            Action actionWhenFinished = null, Texture2D mouseAttachment = null)
        {
            this.targetParams = targetParams;
            this.action = action;
        }

        public void StopTargeting()
        {
            targetParams = null;
            action = null;
        }

        /// <summary>The player clicks a thing: taken when the parameters allow it, else refused.</summary>
        public bool TargetThing(Thing t)
        {
            if (!IsTargeting || !targetParams.CanTarget(new TargetInfo(t))) return false;
            var act = action;
            StopTargeting();
            act(t);
            return true;
        }
    }

    public static class CameraJumper
    {
        public enum MovementMode { Pan, Cut }

        public static bool CanJump(RimWorld.Planet.GlobalTargetInfo target) =>
            target.IsValid && target.Thing.MapHeld != null;

        /// <summary>Selects the thing (or what holds it) and moves the camera onto it.</summary>
        public static void TryJumpAndSelect(RimWorld.Planet.GlobalTargetInfo target, MovementMode mode = MovementMode.Pan)
        {
            if (!CanJump(target)) return;
            var t = target.Thing;
            var shown = t.Spawned ? t : t.ParentHolder as Thing ?? t;
            Find.Selector.ClearSelection();
            Find.Selector.Select(t.Spawned ? t : shown);
            Find.CameraDriver.JumpToCurrentMapLoc(shown.Position);
        }
    }
}
