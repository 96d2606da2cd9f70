/*
 * Writes each error, message or warning to the game log at most once per key, recording seen keys
 * in one shared set under a lock. ResetOnce clears that set so every key can log again.
 */
using System;
using System.Collections.Generic;
using Verse;

namespace SyviTo
{
	public static class LawsLog
	{
		// Known log keys, so a test can clear them between runs.
		private static readonly HashSet<string> logged = new HashSet<string>();

		public static void Once(string where, Exception e)
		{
			// Logging must never throw.
			try
			{
				lock (logged)
				{
					if (!logged.Add(where))
						return;
				}
				Log.Error("[SyviTo] " + where + " failed (logged once per game): " + e);
			} catch { }
		}

		public static void MessageOnce(string key, string text)
		{
			try
			{
				lock (logged)
				{
					// The prefix keeps a message key apart from an error or warning key with the
					// same text. The key is added before logging, so it stays used even if the
					// write fails.
					if (!logged.Add("msg:" + key))
						return;
				}
				Log.Message("[SyviTo] " + text);
			} catch { }
		}

		public static void WarningOnce(string key, string text)
		{
			try
			{
				lock (logged)
				{
					if (!logged.Add("warn:" + key))
						return;
				}
				Log.Warning("[SyviTo] " + text);
			} catch { }
		}

		public static void ResetOnce()
		{
			lock (logged)
				logged.Clear();
		}
	}
}
