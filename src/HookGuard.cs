using System;

namespace SyviTo
{
    /// <summary>
    /// A hook body that throws would otherwise take the caller's own code down with it. Every throw
    /// is handed to LawsLog.Once under the name of the site instead.
    /// </summary>
    public static class HookGuard
    {
        /// <summary>
        /// Each failure is passed to LawsLog.Once under the site's name.
        /// </summary>
        public static void Fail(string where, Exception e) => LawsLog.Once(where, e);

        /// <summary>Runs <paramref name="body"/> under the guard: on a throw, the rest of it is skipped.</summary>
        public static void Run(string where, Action body)
        {
            try { body(); } catch (Exception e) { Fail(where, e); }
        }

        public static T Run<T>(string where, Func<T> body, T fallback = default)
        {
            // On a throw the caller gets the fallback instead of an exception.
            try { return body(); } catch (Exception e) { Fail(where, e); return fallback; }
        }
    }
}
