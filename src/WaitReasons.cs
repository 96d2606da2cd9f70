using Verse;

namespace SyviTo
{
    /// <summary>Why an open case is waiting, as translation keys.</summary>
    public static class WaitReasons
    {
        public const string Danger       = "SyviTo_Wait_Danger";
        public const string NoEnforcer   = "SyviTo_Wait_NoEnforcer";
        public const string Busy         = "SyviTo_Wait_Busy";
        public const string NoBed        = "SyviTo_Wait_NoBed";
        public const string Reserved     = "SyviTo_Wait_Reserved";
        public const string HostileBreak = "SyviTo_Wait_HostileBreak";
        public const string Hold         = "SyviTo_Wait_Hold";
        public const string Carrying     = "SyviTo_Wait_Carrying";
        public const string Away         = "SyviTo_Wait_Away";

        /// <summary>The reason's translated text, or the key itself when it has no translation.</summary>
        public static string Label(string reason)
        {
            // A null or empty reason shows as empty text.
            if (reason.NullOrEmpty()) return "";
            if (!reason.CanTranslate()) return reason;
            return reason.Translate().ToString();
        }

        /// <summary>Marks the case open and waiting for this reason; true when the reason changed.</summary>
        public static bool Set(LawCase c, string reason)
        {
            if (c == null) return false;
            // This is compared before the write, so setting the same reason again still reopens
            // the case but returns false.
            bool changed = c.waitReason != reason;
            // Any status, closed included, becomes Open here.
            c.status = CaseStatus.Open;
            c.waitReason = reason;
            return changed;
        }
    }
}
