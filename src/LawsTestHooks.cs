using System.Collections.Generic;

namespace SyviTo
{
	public static class LawsTestHooks
	{
		/// True once patches are unapplied.
		public static bool PatchesRemoved { get; private set; }

		public static bool ReportThrows = false;

		public static bool CourtGizmoThrows = false;

		public static bool CourtSwitchThrows = false;

		public static bool TickSuspended = false;
		/// Remove this mod's Harmony patches so tests can call the hook
		/// methods directly without double execution.
		public static void RemovePatches()
		{
			if (PatchesRemoved) return;
			// Unpatches only this mod's Harmony id, leaving other mods' patches in place.
			SyviToStartup.Harmony.UnpatchAll("solvitro.laws");
			PatchesRemoved = true;
		}

		public static List<string> RestorePatches()
		{
			var failed = new List<string>();
			// Returns an empty list when nothing was removed, so calling it twice is harmless.
			if (!PatchesRemoved) return failed;
			SyviToStartup.PatchAll(failed);
			PatchesRemoved = false;
			return failed;
		}

		public static void Reset()
		{
			ReportThrows = false;
			CourtGizmoThrows = false;
			CourtSwitchThrows = false;
			TickSuspended = false;
			// Reset puts patches back, so a test that removed them leaves no unpatched game
			// behind.
			RestorePatches();
		}
	}
}
