using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using Verse;
using Xunit;

// The game is static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyviTo.Tests
{
    /// <summary>Loads the mod once per run, as the game would, and starts a fresh game per test.</summary>
    public static class TestGame
    {
        static TestGame()
        {
            Loader.ConfigFolder = Path.Combine(Path.GetTempPath(), "syvito-tests-" + Environment.ProcessId);
            Loader.Load(Path.Combine(AppContext.BaseDirectory, "Mods", "SyviTo"), typeof(SyviToMod).Assembly);
            StartupLog = Log.Entries.ToList();
        }

        /// <summary>What the log held once the mod had loaded.</summary>
        public static readonly List<LogEntry> StartupLog;

        public static void EnsureLoaded() { }

        /// <summary>A new game with the colonists and things the setup spawns.</summary>
        public static Game Start(Action<Map> setup = null)
        {
            LawsTestHooks.Reset();
            SyviToMod.S.Reset();
            RimWorld.ModsConfig.IdeologyActive = RimWorld.ModsConfig.BiotechActive = false;
            return World.NewGame(setup);
        }
    }
}
