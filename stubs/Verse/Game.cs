// A stand-in for the game's API: the game, its components, maps, ticking and Find.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public abstract class GameComponent : IExposable
    {
        public virtual void GameComponentTick() { }
        public virtual void FinalizeInit() { }
        public virtual void ExposeData() { }
    }

    public class Game : IExposable
    {
        public List<GameComponent> components = new List<GameComponent>();
        public List<Map> maps = new List<Map>();
        public TickManager tickManager = new TickManager();
        public FactionManager factionManager = new FactionManager();
        public HistoryEventsManager historyEventsManager = new HistoryEventsManager();
        public WorldPawns worldPawns = new WorldPawns();
        private Map currentMap;

        /// <summary>Makes every GameComponent subclass through its (Game) constructor.</summary>
        public Game()
        {
            foreach (var t in Host.Loader.AllTypes.Where(t => typeof(GameComponent).IsAssignableFrom(t) && !t.IsAbstract))
            {
                try { components.Add((GameComponent)Activator.CreateInstance(t, this)); }
                catch (Exception e) { Log.Error("Could not make game component " + t.Name + ": " + e); }
            }
        }

        /// <summary>
        /// With no map set, this stub falls back to the first map in the list. The game keeps an
        /// index into its maps and gives null when none is current.
        /// </summary>
        public Map CurrentMap { get => currentMap ?? maps.FirstOrDefault(); set => currentMap = value; }

        public T GetComponent<T>() where T : GameComponent
        {
            foreach (var c in components)
                if (c is T t) return t;
            return null;
        }

        public void FinalizeInit()
        {
            foreach (var c in components)
            {
                try { c.FinalizeInit(); }
                catch (Exception e) { Log.Error("Error in FinalizeInit of " + c.GetType().Name + ": " + e); }
            }
        }

        public void ExposeData()
        {
            Scribe_Deep.Look(ref tickManager, "tickManager");
            Scribe_Deep.Look(ref factionManager, "factionManager");
            Scribe_Deep.Look(ref worldPawns, "worldPawns");
            Scribe_Collections.Look(ref maps, "maps", LookMode.Deep);
            // Components are made by the constructor; each reads its own node.
            for (int i = 0; i < components.Count; i++)
            {
                var c = components[i];
                if (Scribe.EnterNode(c.GetType().FullName))
                {
                    try { c.ExposeData(); }
                    finally { Scribe.ExitNode(); }
                }
            }
        }
    }

    public static class Current
    {
        public static Game Game { get; set; }
    }

    public class TickManager : IExposable
    {
        private int ticksGame;
        public int TicksGame => ticksGame;

        /// <summary>One tick: the spawned pawns, then every game component.</summary>
        public void DoSingleTick()
        {
            ticksGame++;
            var game = Current.Game;
            // Only spawned pawns tick in this stub. The game also ticks the world and every other
            // thing whose def asks for ticking, each tick.
            foreach (var map in game.maps.ToList())
                foreach (var p in map.mapPawns.AllPawnsSpawned.ToList())
                    if (p.Spawned) p.Tick();
            foreach (var c in game.components.ToList())
            {
                try { c.GameComponentTick(); }
                catch (Exception e) { Log.Error("Error in GameComponentTick: " + e); }
            }
        }

        public void ExposeData() => Scribe_Values.Look(ref ticksGame, "ticksGame");
    }

    public static class Find
    {
        public static Game Game => Current.Game;
        public static TickManager TickManager => Current.Game?.tickManager;
        public static Map CurrentMap => Current.Game?.CurrentMap;
        public static FactionManager FactionManager => Current.Game?.factionManager;
        public static HistoryEventsManager HistoryEventsManager => Current.Game?.historyEventsManager;
        public static WorldPawns WorldPawns => Current.Game?.worldPawns;
        public static WindowStack WindowStack { get; } = new WindowStack();
        public static LetterStack LetterStack { get; } = new LetterStack();
        public static MainTabsRoot MainTabsRoot { get; } = new MainTabsRoot();
        public static Selector Selector { get; } = new Selector();
        public static Targeter Targeter { get; } = new Targeter();
        public static CameraDriver CameraDriver { get; } = new CameraDriver();
        public static WorldGrid WorldGrid { get; } = new WorldGrid();
    }

    /// <summary>A room the host declares: its cells, its role and its stat values.</summary>
    public class Room : IExposable
    {
        public Map map;
        public List<IntVec3> cells = new List<IntVec3>();
        public RoomRoleDef role;
        public bool properRoom = true;
        public Dictionary<RoomStatDef, float> stats = new Dictionary<RoomStatDef, float>();
        public int drawnEdgesFrame = -1;

        public bool ProperRoom => properRoom;
        public RoomRoleDef Role => role;
        public bool ContainsCell(IntVec3 c) => cells.Contains(c);
        /// <summary>
        /// A stat the host did not set reads 0 here. The game works each room stat out from the
        /// room's cells and contents.
        /// </summary>
        public float GetStat(RoomStatDef stat) => stats.TryGetValue(stat, out var v) ? v : 0f;

        /// <summary>Outlines the room: the stand-in notes the frame it was asked in.</summary>
        public void DrawFieldEdges() => drawnEdgesFrame = Widgets.Frame;

        public void ExposeData()
        {
            Scribe_Collections.Look(ref cells, "cells", LookMode.Value);
            Scribe_Defs.Look(ref role, "role");
            Scribe_Values.Look(ref properRoom, "properRoom", true);
            Scribe_Collections.Look(ref stats, "stats", LookMode.Def, LookMode.Value);
        }
    }

    public class MapPawns
    {
        private readonly Map map;
        public MapPawns(Map map) { this.map = map; }
        public IEnumerable<Pawn> AllPawnsSpawned => map.spawnedThings.OfType<Pawn>();
        public List<Pawn> FreeColonistsSpawned => AllPawnsSpawned.Where(p => p.IsFreeColonist).ToList();
    }

    public class Map : IExposable, ILoadReferenceable
    {
        public int uniqueID;
        public IntVec3 Size = new IntVec3(50, 1, 50);
        public int Tile;
        public readonly List<Thing> spawnedThings = new List<Thing>();
        public List<Room> rooms = new List<Room>();
        public MapPawns mapPawns;
        public ReservationManager reservationManager;
        private List<Thing> savedThings;

        public Map()
        {
            mapPawns = new MapPawns(this);
            reservationManager = new ReservationManager(this);
        }

        public List<Thing> ThingsAt(IntVec3 c) => spawnedThings.Where(t => t.Position == c).ToList();
        public Room RoomAt(IntVec3 c) => rooms.FirstOrDefault(r => r.ContainsCell(c));
        public bool InBounds(IntVec3 c) => c.x >= 0 && c.z >= 0 && c.x < Size.x && c.z < Size.z;

        internal void Register(Thing t) { if (!spawnedThings.Contains(t)) spawnedThings.Add(t); }
        internal void Deregister(Thing t) { spawnedThings.Remove(t); reservationManager.ReleaseAllFor(t); }

        public void ExposeData()
        {
            Scribe_Values.Look(ref uniqueID, "uniqueID");
            Scribe_Values.Look(ref Size, "size");
            Scribe_Values.Look(ref Tile, "tile");
            if (Scribe.mode == LoadSaveMode.Saving) savedThings = spawnedThings.ToList();
            Scribe_Collections.Look(ref savedThings, "things", LookMode.Deep);
            Scribe_Collections.Look(ref rooms, "rooms", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars) foreach (var r in rooms ??= new List<Room>()) r.map = this;
            if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs && savedThings != null)
            {
                // The loaded things go back onto this map as a respawn after load.
                foreach (var t in savedThings)
                    if (t != null) t.SpawnSetup(this, true);
                savedThings = null;
            }
        }

        public string GetUniqueLoadID() => "Map_" + uniqueID;
    }

    public static class GenSpawn
    {
        public static T Spawn<T>(T thing, IntVec3 cell, Map map) where T : Thing
        {
            thing.Position = cell;
            thing.SpawnSetup(map, false);
            return thing;
        }
    }

    public static class Rand
    {
        private static readonly System.Random random = new System.Random(1);
        public static float Value => (float)random.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * Value;
        /// <summary>
        /// This stub hands the call straight to System.Random.Next, which throws when min is above
        /// max. The game's Rand gives min back in that case. In both, max itself is never returned.
        /// </summary>
        public static int Range(int min, int max) => random.Next(min, max);

        public static bool TryRandomElementByWeight<T>(this IEnumerable<T> source, Func<T, float> weight, out T result)
        {
            var list = source.Where(x => weight(x) > 0f).ToList();
            float total = list.Sum(weight);
            result = default;
            if (list.Count == 0 || total <= 0f) return false;
            float roll = Value * total;
            foreach (var x in list)
            {
                roll -= weight(x);
                if (roll <= 0f) { result = x; return true; }
            }
            result = list[list.Count - 1];
            return true;
        }
    }
}
