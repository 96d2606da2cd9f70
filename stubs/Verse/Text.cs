// A stand-in for the game's API: the log, keyed translations and the text helpers the mod calls.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Verse
{
    public enum LogKind { Message, Warning, Error }

    public sealed class LogEntry
    {
        public LogKind kind;
        public string text;
        public override string ToString() => kind + ": " + text;
    }

    /// <summary>The game's log: every line goes to a list the host reads and prints.</summary>
    public static class Log
    {
        public static readonly List<LogEntry> Entries = new List<LogEntry>();

        public static void Message(string text) => Add(LogKind.Message, text);
        public static void Warning(string text) => Add(LogKind.Warning, text);
        public static void Error(string text) => Add(LogKind.Error, text);

        private static void Add(LogKind kind, string text)
        {
            lock (Entries) Entries.Add(new LogEntry { kind = kind, text = text });
        }
    }

    /// <summary>Text that came from a translation; it converts to and from a plain string.</summary>
    public struct TaggedString
    {
        private readonly string text;
        public TaggedString(string text) { this.text = text; }
        public string RawText => text ?? "";
        public TaggedString CapitalizeFirst() => new TaggedString(RawText.CapitalizeFirst());
        public bool NullOrEmpty() => string.IsNullOrEmpty(text);
        public static implicit operator string(TaggedString s) => s.RawText;
        public static implicit operator TaggedString(string s) => new TaggedString(s);
        public static TaggedString operator +(TaggedString a, string b) => new TaggedString(a.RawText + b);
        public static TaggedString operator +(string a, TaggedString b) => new TaggedString(a + b.RawText);
        public override string ToString() => RawText;
    }

    /// <summary>One argument of a translation, put in for {0}, {1}, … in order.</summary>
    public struct NamedArgument
    {
        public object arg;
        public string label;
        public NamedArgument(object arg, string label) { this.arg = arg; this.label = label; }
        public static implicit operator NamedArgument(string s) => new NamedArgument(s, null);
        public static implicit operator NamedArgument(TaggedString s) => new NamedArgument(s.RawText, null);
        public static implicit operator NamedArgument(int i) => new NamedArgument(i, null);
        public static implicit operator NamedArgument(float f) => new NamedArgument(f, null);
        public static implicit operator NamedArgument(Thing t) => new NamedArgument(t, null);
        public static implicit operator NamedArgument(Def d) => new NamedArgument(d, null);
        public override string ToString() => arg switch
        {
            null => "",
            Thing t => t.LabelShort,
            Def d => d.label ?? d.defName,
            _ => arg.ToString(),
        };
    }

    /// <summary>The keyed text loaded from each mod's Languages/English/Keyed folder.</summary>
    public static class LanguageDatabase
    {
        public static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>();
        internal static readonly HashSet<string> missingLogged = new HashSet<string>();
    }

    public static class Translator
    {
        public static bool CanTranslate(this string key) => key != null && LanguageDatabase.Keyed.ContainsKey(key);

        public static TaggedString Translate(this string key)
        {
            if (key != null && LanguageDatabase.Keyed.TryGetValue(key, out var text)) return new TaggedString(text);
            if (key != null && LanguageDatabase.missingLogged.Add(key)) Log.Warning("Translation key is missing: " + key);
            return new TaggedString(key);
        }

        /// <summary>
        /// Only the numbered placeholders are filled, and each argument's label is never used. The
        /// game's translator also fills named placeholders from the argument labels.
        /// </summary>
        public static TaggedString Translate(this string key, params NamedArgument[] args)
        {
            string text = Translate(key).RawText;
            for (int i = 0; i < args.Length; i++)
                text = text.Replace("{" + i + "}", args[i].ToString());
            return new TaggedString(text);
        }
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string s) => string.IsNullOrEmpty(s);

        public static string CapitalizeFirst(this string s)
        {
            if (string.IsNullOrEmpty(s) || char.IsUpper(s[0])) return s;
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        /// <summary>"WanderPsychotic" becomes "Wander Psychotic".</summary>
        public static string SplitCamelCase(this string s) =>
            s == null ? null : Regex.Replace(s, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");

        /// <summary>Cuts the text, with "...", to what fits the width in the current font.</summary>
        public static string Truncate(this string s, float width, Dictionary<string, string> cache = null)
        {
            if (s == null || Text.CalcWidth(s) <= width) return s;
            var sb = new StringBuilder(s);
            while (sb.Length > 0 && Text.CalcWidth(sb + "...") > width) sb.Length--;
            return sb + "...";
        }

        public static string Truncate(this TaggedString s, float width) => s.RawText.Truncate(width);
    }
}
