// A stand-in for the game's API: the host's part of a game. It starts a game with a map, makes and
// spawns pawns and things the way the game's own generators would, ticks, saves and loads.
using System;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;

namespace Host
{
    public static class World
    {
        /// <summary>A new game: its components, a map the setup fills, then FinalizeInit on each component.</summary>
        public static Game NewGame(Action<Map> setup = null)
        {
            Reset();
            var game = new Game();
            Current.Game = game;
            var map = new Map { uniqueID = 0 };
            game.maps.Add(map);
            setup?.Invoke(map);
            game.FinalizeInit();
            return game;
        }

        /// <summary>Clears what the last game left in the screen and the game's lists.</summary>
        public static void Reset()
        {
            Find.WindowStack.Clear();
            Find.MainTabsRoot.EscapeCurrentTab(false);
            Find.Selector.ClearSelection();
            Find.Targeter.StopTargeting();
            Find.LetterStack.letters.Clear();
            Messages.Recorded.Clear();
            GuestUtility.escaped.Clear();
            Current.Game = null;
        }

        public static Map Map => Find.CurrentMap;

        public static Pawn MakePawn(string name, Faction faction, string raceDef = "Human")
        {
            var p = new Pawn { def = DefDatabase<ThingDef>.GetNamed(raceDef), nameShort = name };
            p.SetFaction(faction);
            return p;
        }

        /// <summary>A free colonist on the map; a warden has warden work on.</summary>
        public static Pawn Colonist(string name, IntVec3 cell, bool warden = false)
        {
            var p = MakePawn(name, Faction.OfPlayer);
            if (warden) p.workSettings.SetPriority(WorkTypeDefOf.Warden, 1);
            return GenSpawn.Spawn(p, cell, Map);
        }

        public static T Spawn<T>(string defName, IntVec3 cell, Faction faction = null) where T : Thing
        {
            var def = DefDatabase<ThingDef>.GetNamed(defName);
            var t = (T)Activator.CreateInstance(def.thingClass ?? typeof(Thing));
            t.def = def;
            t.SetFaction(faction ?? (typeof(Building).IsAssignableFrom(def.thingClass) ? Faction.OfPlayer : null));
            return GenSpawn.Spawn(t, cell, Map);
        }

        public static Building_Bed PrisonerBed(IntVec3 cell)
        {
            var bed = Spawn<Building_Bed>("Bed", cell);
            bed.forPrisoners = true;
            return bed;
        }

        /// <summary>A room around these cells, with a role and its impressiveness.</summary>
        public static Room Room(IntVec3 from, IntVec3 to, string roleDef, float impressiveness, bool proper = true)
        {
            var room = new Room { map = Map, role = DefDatabase<RoomRoleDef>.GetNamedSilentFail(roleDef), properRoom = proper };
            for (int x = from.x; x <= to.x; x++)
                for (int z = from.z; z <= to.z; z++)
                    room.cells.Add(new IntVec3(x, 0, z));
            room.stats[RoomStatDefOf.Impressiveness] = impressiveness;
            Map.rooms.Add(room);
            return room;
        }

        public static void Tick(int ticks = 1)
        {
            for (int i = 0; i < ticks; i++) Find.TickManager.DoSingleTick();
        }

        /// <summary>Ticks until the condition holds, at most the given ticks; true when it held.</summary>
        public static bool TickUntil(Func<bool> condition, int maxTicks)
        {
            for (int i = 0; i < maxTicks; i++)
            {
                if (condition()) return true;
                Find.TickManager.DoSingleTick();
            }
            return condition();
        }

        public static void SaveGame(string path)
        {
            var game = Current.Game;
            Scribe.SaveTo(path, "savegame", () => Scribe_Deep.Look(ref game, "game"));
        }

        /// <summary>A new game from the file, its references resolved, then FinalizeInit.</summary>
        public static Game LoadGame(string path)
        {
            Reset();
            Game game = null;
            Scribe.LoadFrom(path, () =>
            {
                if (Scribe.mode == LoadSaveMode.LoadingVars)
                {
                    game = new Game();
                    Current.Game = game;
                }
                if (Scribe.EnterNode("game"))
                {
                    try { game.ExposeData(); }
                    finally { Scribe.ExitNode(); }
                }
            });
            game.FinalizeInit();
            return game;
        }
    }
}
