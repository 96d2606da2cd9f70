// A stand-in for the game's API: the driver of the GUI stand-in. It draws frames of what is open
// (the main button bar, the selected thing's gizmos, the window stack) and gives a frame input:
// a click, a hover, typed text or a slider value. Used by the example, the tests and anyone checking a window.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace Host
{
    public static class Ui
    {
        private static readonly Window Bar = null;

        /// <summary>Draws one frame and returns what it drew.</summary>
        public static List<DrawnElement> Frame()
        {
            Widgets.BeginFrame();
            try
            {
                Widgets.BeginWindow(Bar, new Vector2(0f, WindowStack.ScreenHeight - MainTabsRoot.BarHeight));
                float x = 0f;
                foreach (var def in Verse.Find.MainTabsRoot.VisibleButtons.ToList())
                {
                    if (Widgets.ButtonText(new Rect(x, 0f, 120f, MainTabsRoot.BarHeight), def.LabelCap))
                        Verse.Find.MainTabsRoot.ToggleTab(def);
                    x += 120f;
                }
                DrawGizmos();
                foreach (var w in Verse.Find.WindowStack.Windows.ToList())
                    if (w.IsOpen) w.Draw();
            }
            finally { Widgets.EndFrame(); }
            return Widgets.Drawn.ToList();
        }

        private static void DrawGizmos()
        {
            if (!(Verse.Find.Selector.SingleSelectedThing is Thing t)) return;
            Widgets.BeginWindow(Bar, new Vector2(200f, WindowStack.ScreenHeight - MainTabsRoot.BarHeight - 80f));
            float x = 0f;
            foreach (var g in t.GetGizmos().ToList())
            {
                var rect = new Rect(x, 0f, 75f, 75f);
                x += 80f;
                var label = (g as Command)?.Label;
                var e = Widgets.Record("gizmo", label, rect, true);
                if (g is Command c) e.tipGetter = () => c.Desc;
                if (g is Command_Toggle toggle) e.tag = toggle.IsActive;
                if (Mouse.IsOver(rect)) g.GizmoUpdateOnMouseover();
                if (Widgets.ButtonInvisible(rect) && g is Command cmd && !g.disabled) cmd.ProcessInput();
            }
        }

        public static List<string> Texts() => Frame().Where(e => !e.text.NullOrEmpty()).Select(e => e.text).ToList();

        /// <summary>The first element of a fresh frame with this text (and kind, when given).</summary>
        public static DrawnElement Find(string text, string kind = null) =>
            Frame().FirstOrDefault(e => e.text == text && (kind == null || e.kind == kind));

        /// <summary>Clicks the element's centre: in the next frame the first widget there answers.</summary>
        public static bool Click(string text, string kind = null)
        {
            var e = Find(text, kind);
            if (e == null) return false;
            ClickAt(e.rect.center, e.window);
            return true;
        }

        public static void ClickAt(Vector2 point, Window window)
        {
            Widgets.click = point;
            Widgets.clickWindow = window;
            Frame();
        }

        /// <summary>Moves the mouse over the element and draws a frame there.</summary>
        public static bool Hover(string text, string kind = null)
        {
            var e = Find(text, kind);
            if (e == null) return false;
            Widgets.mouse = e.rect.center;
            Frame();
            return true;
        }

        public static void ClearHover() => Widgets.mouse = null;

        /// <summary>Chooses an option of the open float menu by its label; false when missing or disabled.</summary>
        public static bool Choose(string label)
        {
            var menu = Verse.Find.WindowStack.WindowOfType<FloatMenu>();
            var e = Frame().FirstOrDefault(x => x.window == menu && x.kind == "button" && x.text == label);
            if (e == null || e.disabled) return false;
            ClickAt(e.rect.center, menu);
            return true;
        }

        public static List<string> MenuOptions() =>
            Verse.Find.WindowStack.WindowOfType<FloatMenu>()?.options.Select(o => o.ToString()).ToList() ?? new List<string>();

        /// <summary>Types into the text field that shows this text (in the given window when asked).</summary>
        public static bool Type(DrawnElement field, string text)
        {
            if (field == null) return false;
            Widgets.typeAt = field.rect.center;
            Widgets.typeText = text;
            Widgets.clickWindow = field.window;
            Frame();
            return true;
        }

        public static List<DrawnElement> TextFields(Window window = null) =>
            Frame().Where(e => e.kind == "textField" && (window == null || e.window == window)).ToList();

        /// <summary>Sets the slider with this label to a value.</summary>
        public static bool SetSlider(string label, float value)
        {
            var e = Frame().FirstOrDefault(x => x.kind == "slider" && x.text == label);
            if (e == null) return false;
            Widgets.sliderAt = e.rect.center;
            Widgets.sliderValue = value;
            Widgets.clickWindow = e.window;
            Frame();
            return true;
        }

        public static bool OpenMainTab(string label) => Click(label, "button");

        public static void Close(Window w) => Verse.Find.WindowStack.TryRemove(w);

        public static bool Confirm() => ClickMessageBox(b => b.buttonAText);
        public static bool Cancel() => ClickMessageBox(b => b.buttonBText);

        private static bool ClickMessageBox(Func<Dialog_MessageBox, string> which)
        {
            var box = Verse.Find.WindowStack.WindowOfType<Dialog_MessageBox>();
            if (box == null) return false;
            var e = Frame().FirstOrDefault(x => x.window == box && x.text == which(box));
            if (e == null) return false;
            ClickAt(e.rect.center, box);
            return true;
        }
    }
}
