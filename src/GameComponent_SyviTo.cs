using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace SyviTo
{
    /// <summary>
    /// Every law and every case, for the whole save. One instance, on Game, so a case survives
    /// the pawn dying or leaving the map.
    /// </summary>
    public class GameComponent_SyviTo : GameComponent
    {
        /// <summary>
        /// These are weak references, so the cache does not keep an ended game's component alive.
        /// It is paired with cachedGame so a component from another game is never returned.
        /// </summary>
        private static readonly WeakReference<GameComponent_SyviTo> cached = new WeakReference<GameComponent_SyviTo>(null);
        private static readonly WeakReference<Game> cachedGame = new WeakReference<Game>(null);   // which game instance cached is for
        private static readonly List<LawCase> EmptyCases = new List<LawCase>();

        public GameComponent_SyviTo() { }

        public GameComponent_SyviTo(Game game) : this()
        {
            // A fresh game: start from a genuinely fresh enforcement view, not the previous game's.
            Watch.Clear();
            Enforcement.Reset();
            saveToken = NewToken();
            // Explicit on a fresh game, not only on load.
            if (game != null) Remember(this, game);
        }

        /// <summary>The case record component for the current game, or null before one exists.</summary>
        public static GameComponent_SyviTo Instance
        {
            get
            {
                var game = Current.Game;
                if (game == null) return null;

                // The cache counts only when both targets are still alive and the game is the
                // current one. Otherwise the component is looked up again.
                if (cachedGame.TryGetTarget(out var cg) && cg == game
                    && cached.TryGetTarget(out var c) && c != null) return c;

                var comp = game.GetComponent<GameComponent_SyviTo>();
                if (comp != null) Remember(comp, game);
                return comp;
            }
        }

        internal static void Remember(GameComponent_SyviTo comp, Game game)
        {
            cached.SetTarget(comp);
            cachedGame.SetTarget(game);
        }

        /// <summary>A value to match without assuming a fresh game has no records from the last one.</summary>
        private static int NewToken() => new Random(unchecked(Environment.TickCount ^ Guid.NewGuid().GetHashCode())).Next(1, int.MaxValue);

        //
        // The data, and what may touch it.
        //

        private int saveToken;

        private List<Law> laws = new List<Law>();
        private int       nextLawId  = 1;

        private List<LawCase> cases  = new List<LawCase>();
        private int           nextCaseId = 1;
        /// <summary>Which placed building is the current court place, one per map.</summary>
        private List<CourtPlaceEntry> courtPlaces = new List<CourtPlaceEntry>();

        /// <summary>Every case per offender, oldest first; rebuilt from the case list on load and after a prune.</summary>
        private readonly Dictionary<Pawn, List<LawCase>> byOffender = new Dictionary<Pawn, List<LawCase>>();

        public IReadOnlyList<Law> Laws => laws;

        public IReadOnlyList<LawCase> Cases => cases;

        public int NextLawId => nextLawId;
        public int NextCaseId => nextCaseId;
        public int SaveToken => saveToken;   // This save's identity, for views that hold records past the end of it.

        public Law LawById(int id)
        {
            // Ids start at 1, so zero or a negative id never matches.
            if (id <= 0) return null;
            for (int i = 0; i < laws.Count; i++)
                if (laws[i].id == id) return laws[i];
            return null;
        }

        public LawCase CaseById(int id)
        {
            if (id <= 0) return null;
            // Newest last, and an id only ever grows: scanning back is the same answer, and the common
            // lookups are recent records.
            for (int i = cases.Count - 1; i >= 0; i--)
                if (cases[i].id == id) return cases[i];
            return null;
        }

        /// <summary>
        /// Every case for this pawn, in the order they started. Answered from an index kept next to
        /// the case list rather than by walking it. Never edited in place - read it.
        /// </summary>
        public IReadOnlyList<LawCase> CasesOf(Pawn pawn)
        {
            List<LawCase> list;
            // Unknown or null pawns share one empty list, and adding to it would show up for every
            // such pawn.
            return pawn != null && byOffender.TryGetValue(pawn, out list) ? list : EmptyCases;
        }

        /// <summary>Whether any case anywhere is still unfinished.</summary>
        public bool AnyOpenCase
        {
            get
            {
                for (int i = cases.Count - 1; i >= 0; i--)
                    if (!cases[i].IsClosed) return true;
                return false;
            }
        }

        /// <summary>
        /// Every unfinished case, in a fresh list holding the real records, so a caller may close
        /// cases while walking it.
        /// </summary>
        public List<LawCase> OpenCases()
        {
            var o = new List<LawCase>();
            foreach (var c in cases) if (!c.IsClosed) o.Add(c);
            return o;
        }

        /// <summary>How many unfinished cases cite this row - 0 when the row isn't in this save at all.</summary>
        public int OpenCaseCount(Law law)
        {
            if (law == null) return 0;
            int n = 0;
            foreach (var c in cases)
                if (!c.IsClosed && (c.planningLawId == law.id || c.didItLawId == law.id)) n++;
            return n;
        }

        /// <summary>The newest case of this pawn's that is not a break case and cites this row as the act, or null.</summary>
        public LawCase LatestActCaseOf(Pawn pawn, int lawId)
        {
            var list = CasesOf(pawn);
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var c = list[i];
                if (!c.IsBreakCase && c.didItLawId == lawId) return c;
            }
            return null;
        }

        /// <summary>How far apart two break start ticks may be and still count as the same break.</summary>
        public const int BreakStartTolerance = 120;

        /// <summary>
        /// The break case this one continues, or null. Matched on pawn + state defName + start tick
        /// (within <see cref="BreakStartTolerance"/>), not on the record's identity.
        /// </summary>
        /// <param name="stateDefName">The mental state's defName.</param>
        public LawCase BreakCaseOf(Pawn pawn, string stateDefName, int breakStartTick)
        {
            if (stateDefName.NullOrEmpty()) return null;
            var list = CasesOf(pawn);
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var c = list[i];
                // For example, a break starting at tick 1000 matches a record at 1100 (a
                // difference of 100) but not one at 1121.
                if (c.breakState == stateDefName && Math.Abs(c.breakStartTick - breakStartTick) <= BreakStartTolerance) return c;
            }
            return null;
        }

        /// <summary>Hands out the next law id, and moves the counter past whatever the load did not.</summary>
        internal int TakeLawId()
        {
            // Every row is scanned, so a loaded id above the counter is never handed out twice.
            foreach (var r in laws) if (r.id >= nextLawId) nextLawId = r.id + 1;
            return nextLawId++;
        }

        internal int TakeCaseId()
        {
            // Cases are oldest first, so the tail holds the highest id; trusting it avoids a full scan on every case.
            if (cases.Count > 0 && cases[cases.Count - 1].id >= nextCaseId) nextCaseId = cases[cases.Count - 1].id + 1;
            return nextCaseId++;
        }

        internal void AddLaw(Law law) => laws.Add(law);

        /// <summary>The right door: the offender index is kept in step with the case list.</summary>
        internal void AddCase(LawCase c)
        {
            // Adding to cases directly would leave the case out of CasesOf until the next rebuild.
            cases.Add(c);
            Index(c);
        }

        internal bool RemoveLaw(Law law) => laws.Remove(law);

        internal void MoveLaw(Law law, int index)
        {
            if (!laws.Remove(law)) return;
            // The index is clamped after the removal. For example, with 3 laws left, index 10
            // inserts at 3, the end.
            laws.Insert(Math.Max(0, Math.Min(index, laws.Count)), law);
        }

        /// <summary>
        /// Everything an outcome resolves once, in one place so no screen gets it half right:
        /// the status, the outcome, the tick it closed at (closeTick; -1 is open), and the
        /// cleared active punishment and wait reason.
        /// </summary>
        public void CloseCase(LawCase c, string outcome)
        {
            if (c == null) return;
            c.status           = CaseStatus.Closed;
            c.outcome          = outcome;
            // Without a tick manager the close tick is 0, which still counts as closed for
            // pruning.
            c.closeTick        = Find.TickManager?.TicksGame ?? 0;
            c.activePunishment = null;
            c.waitReason       = null;
        }

        /// <summary>
        /// Removes closed cases that ended more than `olderThanTicks` ago. Returns how many were removed.
        /// Cases with closeTick &lt; 0 (not yet resolved, or predates tracking) stay regardless.
        /// Call sites should pass SyviToMod.S.KeepClosedTicks for the configurable window.
        /// </summary>
        public int PruneClosedCases(int olderThanTicks)
        {
            int now = Find.TickManager?.TicksGame ?? 0;
            // Null records always go. For example, at now = 600000 a case closed at 100000 with a
            // 300000 window is removed; one exactly at the window stays.
            int removed = cases.RemoveAll(c => c == null
                || (c.IsClosed && c.closeTick >= 0 && (now - c.closeTick) > olderThanTicks));
            if (removed > 0) RebuildIndex();   // the removed cases have to leave the offender index too
            return removed;
        }

        private void Index(LawCase c)
        {
            if (c?.offender == null) return;
            if (!byOffender.TryGetValue(c.offender, out var list)) byOffender[c.offender] = list = new List<LawCase>();
            list.Add(c);
        }

        private void RebuildIndex()
        {
            byOffender.Clear();
            foreach (var c in cases) Index(c);
        }

        //
        // Judgment's standing place, one per map.
        //

        public IReadOnlyList<CourtPlaceEntry> CourtPlaceEntries => courtPlaces;

        // Whether any court place entry exists at all, without looking at the entries themselves.
        internal bool AnyCourtPlace => courtPlaces.Count > 0;

        // The map's active court place, or null. "Active" is the one set most recently among the map's valid entries -
        // normally the only one, but two entries for the same map can co-exist transiently while the new building is
        // still spawning (SetCourtPlace's spawn flow before CourtPlaceSpawned runs), so the newest set-tick wins.
        internal Building CourtPlaceOn(Map map)
        {
            if (map == null || courtPlaces.Count == 0) return null;
            CourtPlaceEntry best = null;
            for (int i = 0; i < courtPlaces.Count; i++)
            {
                var e = courtPlaces[i];
                var b = e != null ? e.building : null;
                // With >=, a later entry in the list wins a tie on set tick.
                if (b != null && !b.Destroyed && b.Spawned && b.Map == map && (best == null || e.setTick >= best.setTick)) best = e;
            }
            // The newest entry still has to pass CourtPlace.Valid. If it fails, the result is null
            // and no older entry is tried.
            return best != null && CourtPlace.Valid(best.building) ? best.building : null;
        }

        internal void SetCourtPlace(Building b)
        {
            var map = b.Map;
            // Replace any existing court place for this map: a map's reservation is max one active court place design, so setting
            // a new one, spawning or already placed, supersedes the previous one rather than coexisting with it. An entry whose
            // building lives on a different map is left alone, so two maps' reservations stay independent.
            courtPlaces.RemoveAll(e => e?.building == null || e.building == b || e.building.MapHeld == map);
            courtPlaces.Add(new CourtPlaceEntry(b, Find.TickManager?.TicksGame ?? 0));   // set tick: breaks ties between two co-existing entries for the same map during the spawn flow.
        }

        internal void CourtPlaceSpawned(Building b)
        {
            var map = b.Map;
            if (map == null) return;
            bool isTarget = false;
            CourtPlaceEntry best = null;
            for (int i = 0; i < courtPlaces.Count; i++)
            {
                var e = courtPlaces[i];
                var other = e != null ? e.building : null;
                if (other == b) isTarget = true;
                if (other != null && !other.Destroyed && other.Spawned && other.Map == map && (best == null || e.setTick >= best.setTick)) best = e;
            }
            // Nothing is pruned unless the spawning building itself has an entry.
            if (!isTarget || best == null) return;
            // One reservation per map: a respawning building never leaves two valid entries for the same map.
            // Keep the newest entry and drop every other valid entry sharing the map.
            courtPlaces.RemoveAll(e => e != best && e?.building != null && !e.building.Destroyed && e.building.Spawned && e.building.Map == map);

        }

        /// <summary>Drops every entry whose building is on this map, and every entry whose building is gone.</summary>
        internal void ClearCourtPlace(Map map)
        {
            if (map == null) return;
            courtPlaces.RemoveAll(e => e?.building == null || e.building.MapHeld == map);
        }

        /// <summary>
        /// The same check CourtPlaceOn makes, over the whole list: drops entries whose building is gone,
        /// destroyed, or neither spawned nor held anywhere, then keeps only the newest spawned entry per map.
        /// </summary>
        internal void CleanCourtPlaces()
        {
            if (courtPlaces.Count == 0) return;
            // A building that is not spawned but is held in an owner keeps its entry.
            courtPlaces.RemoveAll(e => e?.building == null || e.building.Destroyed
                || (!e.building.Spawned && e.building.holdingOwner == null));
            // One reservation per map, and any number of placed buildings can hold entries on the same
            // map (SetCourtPlace drops the previous entry for the same building, never another map's):
            // keep the newest spawned one per map and drop the rest, same rule CourtPlaceSpawned applies
            // one building at a time. O(entries^2), fine at the handful this ever holds.
            for (int i = courtPlaces.Count - 1; i >= 0; i--)
            {
                var e = courtPlaces[i];
                // Unspawned entries are never dropped by the per-map rule.
                if (!e.building.Spawned) continue;
                for (int j = 0; j < courtPlaces.Count; j++)
                {
                    if (j == i) continue;
                    var other = courtPlaces[j];
                    if (!other.building.Spawned || other.building.Map != e.building.Map) continue;
                    // On equal set ticks the later list position survives. Walking i backwards
                    // keeps RemoveAt from skipping unvisited entries.
                    if (other.setTick > e.setTick || (other.setTick == e.setTick && j > i))
                    {
                        courtPlaces.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        //
        // The game's hooks.
        //

        public override void GameComponentTick()
        {
            // Nothing to enforce means no tick work, and Enforcement.Tick is not called at all.
            if (cases.Count == 0 && Enforcement.Pending == 0) return;
            if (LawsTestHooks.TickSuspended) return;
            try { Enforcement.Tick(this); }
            catch (Exception e) { HookGuard.Fail("Enforcement tick", e); }
        }

        public override void FinalizeInit()
        {
            // The cache is filled before anything else, so Instance resolves during the init steps
            // below.
            Remember(this, Current.Game);
            LawsLog.ResetOnce();
            try
            {
                ActCatalogue.EnsureBuilt();
                Watch.Rebuild();
                Enforcement.Reset();
                Enforcement.Refill(this);
            }
            catch (Exception e) { HookGuard.Fail("Game start", e); }
            // This runs under its own guard, so the cleanup happens even when the block above
            // failed.
            HookGuard.Run("Cleaning court places", CleanCourtPlaces);
        }

        public override void ExposeData()
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                // Pruning happens before the write, so expired cases never reach the save. A
                // failed prune still lets the save continue.
                try { PruneClosedCases(SyviToMod.S.KeepClosedTicks); }
                catch (Exception e) { HookGuard.Fail("Pruning closed cases", e); }
                HookGuard.Run("Saving court places", CleanCourtPlaces);
            }
            // A save without a token loads 0, which EnsureState replaces.
            Scribe_Values.Look(ref saveToken, "saveToken", 0);
            Scribe_Values.Look(ref nextLawId, "nextLawId", 1);
            Scribe_Collections.Look(ref laws, "laws", LookMode.Deep);
            Scribe_Values.Look(ref nextCaseId, "nextCaseId", 1);
            Scribe_Collections.Look(ref cases, "cases", LookMode.Deep);
            Scribe_Collections.Look(ref courtPlaces, "courtPlaces", LookMode.Deep);
            // Caching during LoadingVars lets Instance find this component while the rest of the
            // load runs.
            if (Scribe.mode == LoadSaveMode.LoadingVars) Remember(this, Current.Game);
            if (Scribe.mode == LoadSaveMode.PostLoadInit) EnsureState();
        }

        /// <summary>After a load: no null lists or records, a save token, counters past every loaded id, and a fresh index.</summary>
        private void EnsureState()
        {
            if (laws == null) laws = new List<Law>();
            // A row with no actKey cannot be matched to anything and is dropped.
            laws.RemoveAll(l => l == null || l.actKey.NullOrEmpty());
            if (cases == null) cases = new List<LawCase>();
            cases.RemoveAll(c => c == null);
            if (courtPlaces == null) courtPlaces = new List<CourtPlaceEntry>();
            courtPlaces.RemoveAll(e => e?.building == null || e.building.Destroyed);
            if (saveToken == 0) saveToken = NewToken();
            foreach (var r in laws) if (r.id >= nextLawId) nextLawId = r.id + 1;
            // Counters move past every loaded id, even when the saved counter is behind.
            foreach (var lawCase in cases) if (lawCase.id >= nextCaseId) nextCaseId = lawCase.id + 1;
            // The offender index is not saved, so it is rebuilt from the loaded cases.
            RebuildIndex();
        }
    }
}
