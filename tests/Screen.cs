using System.Collections.Generic;
using System.Linq;
using Host;
using UnityEngine;
using Verse;

namespace SyviTo.Tests
{
    /// <summary>The Laws tab as the player sees it: its rows, and clicks inside one row.</summary>
    public static class Screen
    {
        /// <summary>The Laws tab, on its page (the page stays as the player last left it).</summary>
        public static MainTabWindow_Laws OpenLaws(string page = "SyviTo_TabLawbook")
        {
            if (!(Find.WindowStack.WindowOfType<MainTabWindow_Laws>() is { } w))
            {
                Ui.OpenMainTab("Laws");
                w = Find.WindowStack.WindowOfType<MainTabWindow_Laws>();
            }
            Ui.Click(T(page), "tab");
            return w;
        }

        public static Window Top => Find.WindowStack.Windows.LastOrDefault();

        public static List<string> Texts(Window w) => Ui.Frame().Where(e => e.window == w && !e.text.NullOrEmpty()).Select(e => e.text).ToList();

        /// <summary>What the lawbook's row draws, found by the invisible button over its act.</summary>
        public static List<DrawnElement> Row(int index)
        {
            var laws = OpenLaws();
            var frame = Ui.Frame().Where(e => e.window == laws).ToList();
            var band = frame.Where(e => e.kind == "invisible").OrderBy(e => e.rect.y).ElementAt(index).rect;
            return frame.Where(e => e.rect.center.y >= band.y && e.rect.center.y < band.yMax).ToList();
        }

        public static void ClickInRow(int index, string kind, string text = null)
        {
            var e = Row(index).First(x => x.kind == kind && (text == null || x.text == text));
            Ui.ClickAt(e.rect.center, e.window);
        }

        /// <summary>Opens the row's dropdown that shows this text and chooses an option.</summary>
        public static bool Choose(int row, string shown, string option)
        {
            ClickInRow(row, "dropdown", shown);
            return Ui.Choose(option);
        }

        public static string Last => Messages.Recorded.LastOrDefault()?.text;
        public static string T(string key, params NamedArgument[] args) => key.Translate(args);
    }
}
