using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace SyviTo
{
    /// <summary>
    /// The lawbook: the player's editable rule set. Anything that shows a row or does something to
    /// one goes through here, and it only ever edits the one saved record.
    /// A setter has to leave the row picking punishments that can actually happen to it at its stage
    /// (see SetPunishment and ResetPunishmentIfUnfit).
    ///
    /// Two saved rows with one actKey+option+stage can't both live (Find), which is also why an edit
    /// to one key may collide with another row.
    /// </summary>
    public static class Lawbook
    {
        /// <summary>
        /// With no game this is a shared empty list, never null.
        /// </summary>
        public static IReadOnlyList<Law> Laws => GameComponent_SyviTo.Instance?.Laws ?? NoLaws;

        // The range a row's days are clamped to.
        public const int MinDays = 1;
        public const int MaxDays = 50;

        /// <summary>
        /// A punishment's starting days at this severity: a row has to come out somewhere before the
        /// player has seen the slider.
        /// </summary>
        public static int DefaultDays(LawSeverity severity) => severity switch
        {
            LawSeverity.Minor    => 1,
            LawSeverity.Moderate => 3,
            LawSeverity.Serious  => 5,
            _                    => 10,
        };

        /// <summary>
        /// For example, 0 becomes 1 and 80 becomes 50.
        /// </summary>
        public static int ClampDays(int days) => Math.Max(MinDays, Math.Min(MaxDays, days));

        /// <summary>
        /// Nothing chosen and "any of them" are the same request, so neither is worth holding as two
        /// states that have to be kept in step.
        /// </summary>
        public static string NormalizeOption(string option) => option.NullOrEmpty() || option == "@any" ? null : option;

        public static Law Find(string actKey, string option, LawStage stage)
        {
            foreach (var r in Laws) if (r.HasKey(actKey, option, stage)) return r;
            return null;
        }

        /// <summary>Stages an act catalogue entry is offered at.</summary>
        public static IEnumerable<LawStage> StagesOf(ActEntry entry) => entry?.Stages ?? Enumerable.Empty<LawStage>();

        /// <summary>
        /// The one test for whether a punishment can ever act on a row at this stage - every setter,
        /// importer, and the row editor go through it rather than each re-deriving "catalogue entry vs. punishment"
        /// separately.
        /// </summary>
        public static bool Fits(PunishmentDef punishment, ActEntry entry, LawStage stage) =>
            punishment != null && entry != null && punishment.Fits(entry, stage);

        /// <summary>Everything that can act on a row at this stage, in punishment.order.</summary>
        public static IEnumerable<PunishmentDef> PunishmentsFor(ActEntry entry, LawStage stage) =>
            DefDatabase<PunishmentDef>.AllDefsListForReading.Where(p => Fits(p, entry, stage)).OrderBy(p => p.order);

        /// <summary>The warning a row gets when its saved name is all the game still calls it by.</summary>
        public static string MissingText(Law law) => law?.MissingText;

        /// <summary>
        /// A new row (not yet in the lawbook) for this catalogue key, with the entry's first stage,
        /// a moderate severity, a warning and that severity's starting days.
        /// </summary>
        public static Law NewRow(string actKey)
        {
            var e = ActCatalogue.Get(actKey);
            var row = new Law { actKey = actKey };
            row.stage    = e?.FirstStage ?? LawStage.DidIt;
            row.severity = LawSeverity.Moderate;
            row.punishment = SyviToDefOf.Warn?.defName ?? "Warn";
            row.days     = DefaultDays(LawSeverity.Moderate);
            row.enabled  = true;
            // "@any" is used only on entries that offer a drug option.
            row.option   = e != null && e.hasDrugOption ? "@any" : null;   // the widest reading
            Remember(row, e);
            return row;
        }

        public static bool TryAdd(Law law, out Law existing)
        {
            existing = null;
            var comp = GameComponent_SyviTo.Instance;
            if (comp == null || law == null || law.actKey.NullOrEmpty()) return false;
            existing = Find(law.actKey, law.option, law.stage);
            if (existing != null) return false;
            // The row keeps its own id unless it is missing or already taken.
            if (law.id <= 0 || comp.LawById(law.id) != null) law.id = comp.TakeLawId();
            law.days = ClampDays(law.days);
            Remember(law, ActCatalogue.Get(law.actKey));
            comp.AddLaw(law);
            Changed();
            return true;
        }

        public static Law Add(string actKey)
        {
            var law = NewRow(actKey);
            return TryAdd(law, out _) ? law : null;
        }

        /// <summary>Change which act a row covers; the option and stage reset when the new one doesn't offer them.</summary>
        public static bool SetAction(Law law, string actKey, out Law existing)
        {
            existing = null;
            if (law == null || actKey.NullOrEmpty()) return false;
            var entry = ActCatalogue.Get(actKey);
            // The stage is kept when the new entry offers it or the entry is unknown; otherwise
            // the entry's first stage is used.
            var stage = entry == null || entry.HasStage(law.stage) ? law.stage : entry.FirstStage;
            // Entries without a drug option get a null option; otherwise an existing option is
            // kept.
            var option = entry != null && entry.hasDrugOption ? law.option ?? "@any" : null;

            // The collision check uses the key the row would have after the change, against every
            // other row.
            existing = FindOther(law, actKey, option, stage);
            if (existing != null) return false;
            law.actKey = actKey; law.stage = stage; law.option = option;
            Remember(law, entry);
            ResetPunishmentIfUnfit(law, entry);   // a punishment that can't run at this stage is a row that can never fire - put it back to something that can
            Changed();
            return true;
        }

        /// <summary>Change which drug a row covers.</summary>
        public static bool SetOption(Law law, string option, out Law existing)
        {
            existing = null;
            if (law == null) return false;
            existing = FindOther(law, law.actKey, option, law.stage);
            if (existing != null) return false;
            law.option = option; Changed();
            return true;
        }

        public static bool SetStage(Law law, LawStage stage, out Law existing)
        {
            existing = null;
            if (law == null) return false;
            var entry = law.Entry;
            if (entry != null && !entry.HasStage(stage)) return false;
            existing = FindOther(law, law.actKey, law.option, stage);
            if (existing != null) return false;
            law.stage = stage;
            ResetPunishmentIfUnfit(law, entry);
            Changed();
            return true;
        }

        public static void SetSeverity(Law law, LawSeverity severity)
        {
            if (law == null || law.severity == severity) return;
            // Follow the suggestion only while it's still the suggestion - a day count somebody has
            // typed in is theirs, not the picker's, whatever the severity underneath it changes to.
            if (law.days == DefaultDays(law.severity)) law.days = DefaultDays(severity);
            law.severity = severity;
            Changed();
        }

        // Returns false if this punishment cannot be the one acting on this row at its stage (see Fits above).
        public static bool SetPunishment(Law law, PunishmentDef punishment)
        {
            if (law == null || punishment == null) return false;
            var entry = law.Entry;
            // With an unknown entry, any punishment is accepted.
            if (entry != null && !punishment.Fits(entry, law.stage)) return false;
            law.punishment = punishment.defName;
            Changed();
            return true;
        }

        public static void SetDays(Law law, int days)
        {
            if (law == null) return;
            law.days = ClampDays(days);
            Changed();
        }

        public static void SetEnabled(Law law, bool enabled)
        {
            if (law == null || law.enabled == enabled) return;
            law.enabled = enabled;
            Changed();
        }

        /// <summary>
        /// Moves the row to <paramref name="index"/>. The order shows in the Lawbook; which of two matching
        /// rows books an act is decided by BestRow comparing the rows directly.
        /// </summary>
        public static void Move(Law law, int index)
        {
            var comp = GameComponent_SyviTo.Instance;
            if (comp == null || law == null) return;
            comp.MoveLaw(law, index);
            Changed();
        }

        public static int OpenCaseCount(Law law) => GameComponent_SyviTo.Instance?.OpenCaseCount(law) ?? 0;

        public static int Delete(Law law)
        {
            var comp = GameComponent_SyviTo.Instance;
            if (comp == null || law == null || !comp.RemoveLaw(law)) return 0;

            int repealed = 0;
            // OpenCases gives a fresh list, so closing cases inside the loop is allowed.
            foreach (var c in comp.OpenCases().ToList())
            {
                if (c.planningLawId != law.id && c.didItLawId != law.id) continue;

                // Stop() must run while this case is still this pawn's active punishment.
                var active = c.activePunishment.NullOrEmpty() ? null : DefDatabase<PunishmentDef>.GetNamedSilentFail(c.activePunishment);
                // A throwing Stop is logged, and the case is still closed.
                if (active != null) HookGuard.Run("Stopping " + active.defName, () => active.Worker.Stop(c));

                comp.CloseCase(c, "Repealed");
                repealed++;
            }
            Changed();
            return repealed;
        }

        public readonly struct StarterRow
        {
            public readonly string      actKey, option;
            public readonly LawStage    stage;
            public readonly LawSeverity severity;
            public readonly string      punishment;
            public readonly int         days;
            public StarterRow(string actKey, string option, LawStage stage, LawSeverity severity, string punishment, int days)
                { this.actKey = actKey; this.option = option; this.stage = stage; this.severity = severity; this.punishment = punishment; this.days = days; }
        }

        // The starter lawbook: each row ships with a punishment that fits its entry at its stage.
        public static readonly StarterRow[] StarterRows =
        {
            new StarterRow(ActKey.OfGroup("Break", "@anyDrugBinge"), "@any", LawStage.Planning, LawSeverity.Moderate, "Subdue", 3),
            new StarterRow(ActKey.OfGroup("Break", "@anyDrugBinge"), "@any", LawStage.DidIt,    LawSeverity.Serious,  "Jail",   5),
            new StarterRow(ActKey.Of("Break", "FireStartingSpree"),  null,   LawStage.Planning, LawSeverity.Serious,  "Subdue", 5),
            new StarterRow(ActKey.Of("Break", "FireStartingSpree"),  null,   LawStage.DidIt,    LawSeverity.Grave,    "Jail",   10),
            new StarterRow(ActKey.Of("Break", "CorpseObsession"),    null,   LawStage.Planning, LawSeverity.Moderate, "Subdue", 3),
            new StarterRow(ActKey.Of("Special", "StartedSocialFight"), null,   LawStage.DidIt,   LawSeverity.Minor,    "Warn",   1),
            new StarterRow(ActKey.Of("Interaction", "Insult"), null,            LawStage.DidIt,   LawSeverity.Minor,    "Warn",   1),
        };

        /// <summary>AddStarter: the rows above that aren't already present.</summary>
        public static int AddStarter()
        {
            int added = 0;
            foreach (var s in StarterRows)
            {
                // Rows already present are skipped, so calling this again adds nothing.
                if (Find(s.actKey, s.option, s.stage) != null) continue;
                if (TryAdd(new Law { actKey = s.actKey, option = s.option, stage = s.stage, severity = s.severity, punishment = s.punishment, days = s.days,
                        enabled = true, savedLabel = ActKey.NameOf(s.actKey), savedMod = "Core", savedPackageId = "ludeon.rimworld" }, out _)) added++;
            }
            return added;
        }

        /// <summary>
        /// The one enabled row that catches act <paramref name="act"/> at this stage, or null: among the rows
        /// the watch holds for the act's category, those whose catalogue entry (and drug option) match the act,
        /// the most specific one winning (MoreSpecific).
        /// </summary>
        public static Law BestRow(ActEvent act, LawStage stage)
        {
            if (act == null || act.categoryId == null) return null;
            var bucket = Watch.LawsOf(act.categoryId);
            Law best = null; ActEntry bestE = null;
            for (int i = 0; i < bucket.Count; i++)
            {
                var r = bucket[i];
                if (!r.enabled || r.stage != stage) continue;
                var e = ActCatalogue.Get(r.actKey);
                if (e == null || !e.Matches(act)) continue;   // the catalogue's own key handling settles it - group disjointness and all.
                if (e.hasDrugOption && !DrugOptions.Matches(r.option, act)) continue;
                if (best == null || MoreSpecific(e, r, bestE, best)) { best = r; bestE = e; }
            }
            return best;
        }

        /// <summary>
        /// Which of two matching rows is the more specific one: a higher rank wins; at the same group rank,
        /// the smaller group wins (a missing group counts as the largest); then the higher drug option rank;
        /// and otherwise the row with the lower id.
        /// </summary>
        public static bool MoreSpecific(ActEntry ea, Law a, ActEntry eb, Law b)
        {
            if (ea.Rank != eb.Rank) return ea.Rank > eb.Rank;          // a def (3) beats a group (2), which beats @any (1)
            // Group sizes are compared only when both entries have rank 2.
            if (ea.Rank == 2)
            {
                int sa = ea.group?.size ?? int.MaxValue, sb = eb.group?.size ?? int.MaxValue;
                if (sa != sb) return sa < sb;
            }
            int ra = ea.hasDrugOption ? DrugOptions.Rank(a.option) : 0, rb = eb.hasDrugOption ? DrugOptions.Rank(b.option) : 0;
            if (ra != rb) return ra > rb;
            // Lower id is the final tie-break, so lawbook order never decides which row books an
            // act.
            return a.id < b.id;
        }

        private static Law FindOther(Law self, string actKey, string option, LawStage stage)
        {
            foreach (var r in Laws) if (r != self && r.HasKey(actKey, option, stage)) return r;
            return null;
        }

        private static void Remember(Law law, ActEntry entry)
        {
            // With no entry the saved label, mod and package are left as they are.
            if (entry == null) return;   // the row's own saved label has to survive as the only name left to show it by
            law.savedLabel = entry.label; law.savedMod = entry.sourceMod; law.savedPackageId = entry.sourcePackageId;
        }

        /// <summary>
        /// A row whose punishment can no longer act on its own stage (a stage switch, or a catalogue
        /// entry swap) goes back to <see cref="SyviToDefOf.Warn"/>.
        /// </summary>
        private static void ResetPunishmentIfUnfit(Law law, ActEntry entry)
        {
            PunishmentDef current = law.PunishmentDef;
            // With an unknown entry, the punishment is left as it is.
            if (entry != null && (current == null || !current.Fits(entry, law.stage)))
                law.punishment = SyviToDefOf.Warn?.defName ?? "Warn";
        }

        //
        // Every edit ends by rebuilding the watch's index of the rows.
        //

        private static void Changed() => Watch.Rebuild();

        private static readonly List<Law> NoLaws = new List<Law>();
    }
}
