using System;
using RimWorld;
using Verse;
using Verse.AI;

namespace SyviTo
{
	/// A normalized record of something that happened, comparable across every
	/// category.
	public sealed class ActEvent
	{
		public string categoryId;
		public Def def;
		public Pawn offender;
		public Pawn victim;       // optional
		public Thing thing;       // optional
		public ChemicalDef chemical; // optional; present when a drug was taken
		public RimWorld.DrugCategory drugCategory = RimWorld.DrugCategory.None; // set with chemical
		public ActFacts facts;    // optional typed facts
		public CaseNotes notes;
		public MentalState mentalState; // optional; the break, for Started events

		public ActEvent() { }

		public ActEvent(string categoryId, Def def, Pawn offender)
		{
			this.categoryId = categoryId;
			this.def = def;
			this.offender = offender;
		}

		public override string ToString()
		{
			return categoryId + "/" + (def?.defName ?? "null") + " by " +
				(offender?.LabelShort ?? "nobody") +
				(victim != null ? " on " + victim.LabelShort : "");
		}
	}

	/// A law key is a category plus an item name. Categories are a fixed id
	/// set, so the first slash separates.
	public static class ActKey
	{
		/// <summary>
		/// Only the first separator splits, so an item name may itself contain a slash.
		/// </summary>
		public const char Separator = '/';

		/// Marks an item name that stands for a whole group rather than one
		/// def.
		public const string GroupPrefix = "@";

		public static string Of(string categoryId, string name) =>
			categoryId + Separator + name;

		public static string Of(string categoryId, Def def) =>
			Of(categoryId, def.defName);

		public static string OfGroup(string categoryId, string groupId) =>
			Of(categoryId, groupId.StartsWith(GroupPrefix)
				? groupId : GroupPrefix + groupId);

		public static string CategoryOf(string key)
		{
			if (GenText.NullOrEmpty(key))
				return null;
			int i = key.IndexOf(Separator);
			// A key starting with the separator, or without one, has no category and yields null.
			return i > 0 ? key.Substring(0, i) : null;
		}

		/// The item name after the first slash, or null when there is none.
		public static string NameOf(string key)
		{
			if (GenText.NullOrEmpty(key))
				return null;
			int i = key.IndexOf(Separator);
			// A trailing separator gives null rather than an empty name, so "Used/" does not
			// parse.
			return (i < 0 || i == key.Length - 1) ? null : key.Substring(i + 1);
		}

		public static bool IsGroup(string key) =>
			NameOf(key)?.StartsWith(GroupPrefix) ?? false;

		/// Splits a key without resolving anything, so a save key whose
		/// category no longer exists still reports its category.
		public static bool TryParse(string key, out string categoryId,
			out string name)
		{
			categoryId = CategoryOf(key);
			name = NameOf(key);
			// Succeeds only when both parts exist, even if the category is unknown to the
			// catalogue.
			return categoryId != null && name != null;
		}
	}

	public static class ActCategories
	{
		// Ids are vocabulary and never change, which is what holds old saves.
		public const string Break = "Break";
		public const string Ate = "Ate";
		public const string Used = "Used";
		public const string Interaction = "Interaction";
		public const string RecordedAct = "RecordedAct";
		public const string Record = "Record";
		public const string Bill = "Bill";
		public const string Special = "Special";

		public static readonly string[] All =
			{ Break, Ate, Used, Interaction, RecordedAct, Record,
				Bill, Special };
	}

	public static class DrugOptions
	{
		public const string Any = "@any";
		public const string Hard = "@hard";
		public const string Social = "@social";

		/// <summary>
		/// Null and empty both mean any drug.
		/// </summary>
		public static string Normalize(string option) =>
			GenText.NullOrEmpty(option) ? Any : option;

		/// Specific drugs outrank their group, which outranks any.
		public static int Rank(string option)
		{
			string o = Normalize(option);
			if (o == Any) return 1;
			// For example "@any" ranks 1, "@hard" 2, and a chemical def name 3.
			return (o == Hard || o == Social) ? 2 : 3;
		}

		/// The offence fires for the level the option names.
		public static bool Matches(string option, ActEvent act)
		{
			string o = Normalize(option);
			// Any matches before the null check, so it holds even with no act at all.
			if (o == Any)
				return true;
			if (act == null)
				return false;
			if (o == Hard)
				return act.drugCategory == RimWorld.DrugCategory.Hard;
			if (o == Social)
				return act.drugCategory == RimWorld.DrugCategory.Social;
			return act.chemical != null && act.chemical.defName == o;
		}
		/// The display name of an option: its grouping level, or for a chemical
		/// the substance's label. A def the game has since removed falls back
		/// to its name rather than showing nothing.
		public static string Label(string option)
		{
			string o = Normalize(option);
			if (o == Any) return "SyviTo_DrugOption_Any".Translate();
			if (o == Hard) return "SyviTo_DrugOption_Hard".Translate();
			if (o == Social) return "SyviTo_DrugOption_Social".Translate();
			var chem = DefDatabase<ChemicalDef>.GetNamedSilentFail(o);
			return chem != null ? chem.LabelCap.ToString() : o;
		}
	}

	/// Reasons a case closes, so history and reports can tell them apart.
	public static class CaseOutcomes
	{
		public const string Repealed = "Repealed";
		public const string BreakEnded = "BreakEnded";
		public const string NotEnforced = "NotEnforced";
		public const string OffenderGone = "OffenderGone";
		public const string Warned = "Warned";
		public const string Guilty = "Guilty";
		public const string Subdued = "Subdued";
		public const string Served = "Served";
		public const string ReleasedEarly = "ReleasedEarly";

		public static string Label(string key)
		{
			if (GenText.NullOrEmpty(key))
				return "";
			string t = "SyviTo_Outcome_" + key;
			// A key with no translation shows as itself instead of a raw translation key.
			return Translator.CanTranslate(t) ? t.Translate().ToString() : key;
		}
	}

	// --- localized display names ---

	public static class LawLabels
	{
		public static string Stage(LawStage stage) =>
			("SyviTo_Stage_" + stage).Translate();

		public static string Severity(LawSeverity severity) =>
			("SyviTo_Severity_" + severity).Translate();

		public static string Status(CaseStatus status) =>
			("SyviTo_Status_" + status).Translate();
		/// <summary>
		/// Every stage other than Planning maps to the DidIt bit.
		/// </summary>
		public static StageMask Mask(LawStage stage) =>
			stage == LawStage.Planning ? StageMask.Planning : StageMask.DidIt;
	}

	/// One rule in the book: a category, an optional item, a stage, a
	/// severity, the standing punishment and how long it lasts.
	public class Law : IExposable
	{
		public int id;
		public string actKey; // category/item, or category/@group

		// Names saved with the law, so a law still reads as what it was -- and
		// names what it needs -- when the mod that declared it has since been
		// switched off.
		public string savedLabel;
		public string savedMod;
		public string savedPackageId;

		/// Which of a group's entries the law applies to: a def name, or a
		/// group such as "@hard" for every hard drug. Null means any.
		public string option;

		public string CategoryId => ActKey.CategoryOf(actKey);
		public ActEntry Entry => ActCatalogue.Get(actKey);
		public bool Resolves => Entry != null;

		public PunishmentDef PunishmentDef =>
			!GenText.NullOrEmpty(punishment)
				? DefDatabase<PunishmentDef>.GetNamedSilentFail(punishment)
				: null;

		public LawStage stage = LawStage.DidIt;
		public LawSeverity severity = LawSeverity.Moderate;
		public string punishment = "Warn";
		public int days = 3;
		public bool enabled = true;

		/// Shown from the definition when the thing still exists; otherwise
		/// the name saved with the law, then the key.
		public string Label => Entry?.label ??
			(GenText.NullOrEmpty(savedLabel) ? actKey : savedLabel);

		/// What is missing, or null when the thing exists.
		public string MissingText =>
			Resolves ? null : DlcSupport.MissingText(savedMod, savedPackageId);

		/// <summary>
		/// With the default 3 days this is 3 * TicksPerDay ticks.
		/// </summary>
		public int DaysTicks => days * GenDate.TicksPerDay;

		public bool HasKey(string key, string opt, LawStage stg) =>
			actKey == key && stage == stg &&
			Lawbook.NormalizeOption(option) == Lawbook.NormalizeOption(opt);

		public void ExposeData()
		{
			Scribe_Values.Look(ref id, "id");
			Scribe_Values.Look(ref actKey, "actKey");
			Scribe_Values.Look(ref savedLabel, "savedLabel");
			Scribe_Values.Look(ref savedMod, "savedMod");
			Scribe_Values.Look(ref savedPackageId, "savedPackageId");
			Scribe_Values.Look(ref option, "option");
			// Save defaults match the field initializers, so a value left out of a save loads as
			// the same default.
			Scribe_Values.Look(ref stage, "stage", LawStage.DidIt);
			Scribe_Values.Look(ref severity, "severity", LawSeverity.Moderate);
			Scribe_Values.Look(ref punishment, "punishment", "Warn");
			Scribe_Values.Look(ref days, "days", 3);
			Scribe_Values.Look(ref enabled, "enabled", true);
		}

		public override string ToString() =>
			"Law " + id + " " + actKey + (option != null ? " [" + option + "]" : "") + " " + stage + " " + severity +
			" " + punishment + (enabled ? "" : " (off)");
	}

	/// One offence on the court record.
	public class LawCase : IExposable
	{
		public int id;

		public Pawn offender;
		public string offenderName;
		public string offenderId;

		public Pawn victim;
		public string victimName;
		public string victimId;

		public string actKey;      // category/item, or category/group for a rolled-up case
		public string matchedDef;

		public string breakState;  // MentalState def name
		public int breakStartTick = -1;

		/// <summary>
		/// -1 marks no law chosen for that stage; LawById then resolves it against the current
		/// book.
		/// </summary>
		public int planningLawId = -1;   // law chosen at the planning stage
		public int didItLawId = -1;      // law chosen at the executed stage

		public LawSeverity severity;
		public LawStage stage;
		public int count;
		public CaseNotes notes;

		public int openTick;
		public int lastActTick;
		public int closeTick = -1;
		public int captureTick = -1;
		public int releaseTick = -1;
		public int escapedTick = -1;

		public CaseStatus status;
		public string outcome;

		public bool IsClosed => status == CaseStatus.Closed;
		public bool IsBreakCase => !GenText.NullOrEmpty(breakState);

		public MentalStateDef BreakStateDef =>
			!GenText.NullOrEmpty(breakState)
				? DefDatabase<MentalStateDef>.GetNamedSilentFail(breakState)
				: null;

		// Stage memory, so an escalation punishes only the new step while an
		// early punishment can still be ended.
		public StageMask punishedStages = StageMask.None;
		public string activePunishment;
		public LawStage activeStage;

		// Jail bookkeeping held at capture rather than discovered later.
		public Pawn enforcer;
		public string waitReason;
		public bool maintainOnlyDone = false;
		public RimWorld.Building_Bed oldBed;
		public bool holdLifted = false;

		/// The law id chosen for a stage.
		public int LawIdFor(LawStage s) =>
			s == LawStage.Planning ? planningLawId : didItLawId;

		/// The law for a stage, resolved against the current book.
		public Law LawFor(LawStage s) =>
			GameComponent_SyviTo.Instance?.LawById(LawIdFor(s));

		/// <summary>
		/// The executed-stage law wins over the planning law when both are set.
		/// </summary>
		public Law CurrentLaw =>
			LawFor(LawStage.DidIt) ?? LawFor(LawStage.Planning);

		/// <summary>
		/// Stages other than Planning share one bit, so they count as a single punished step.
		/// </summary>
		public bool HasPunished(LawStage s) => (punishedStages & LawLabels.Mask(s)) != 0;

		public void MarkPunished(LawStage s)
		{
			punishedStages |= LawLabels.Mask(s);
		}

		public string OffenderLabel =>
			offender != null ? offender.LabelShort : (offenderName ?? "?");

		public string VictimLabel =>
			victim != null ? victim.LabelShort : victimName;

		public string Label => CurrentLaw?.Label ?? actKey;

		public void SetOffender(Pawn p)
		{
			offender = p;
			offenderName = p?.LabelShort;
			offenderId = p?.ThingID;
		}

		public void SetVictim(Pawn p)
		{
			victim = p;
			victimName = p?.LabelShort;
			victimId = p?.ThingID;
		}

		public void SetLaw(LawStage s, Law law)
		{
			if (law == null) return;
			if (s == LawStage.Planning)
				planningLawId = law.id;
			else
				didItLawId = law.id;
			// Severity only ever rises; a milder law at a later stage never lowers it.
			if (law.severity > severity)
				severity = law.severity;
		}

		/// Drops references whose pawn is absent for good. A pawn parked on a
		/// world map is kept: the sentence still holds him, and dropping the
		/// reference would let the jail records run on with no case behind
		/// them.
		public void DropGoneReferences()
		{
			// Names and ids stay, so labels still read after the live references are dropped.
			if (IsGone(offender)) offender = null;
			if (IsGone(victim)) victim = null;
			if (IsGone(enforcer)) enforcer = null;
			if (oldBed != null && (oldBed.Destroyed || oldBed.Discarded))
				oldBed = null;
		}

		/// A pawn is gone for good when he is discarded, destroyed while
		/// alive, or dead with neither a corpse nor a world-pawn record.
		public static bool IsGone(Pawn pawn)
		{
			if (pawn == null || pawn.Discarded)
				return true;
			if (!pawn.Destroyed)
				return false;
			// Destroyed while alive is treated as gone.
			if (!pawn.Dead)
				return true;
			// A dead pawn with no corpse is normally gone for good. One that
			// RimWorld is holding in its world-pawn records is not: he
			// exists as a record and can be recalled, so he is a case still
			// worth keeping.
			return pawn.Corpse == null && !RimWorld.Planet.WorldPawnsUtility.IsWorldPawn(pawn);
		}
		public void ExposeData()
		{
			// Pruning before saving keeps references to discarded pawns out of the file.
			if (Scribe.mode == LoadSaveMode.Saving)
				DropGoneReferences();

			Scribe_Values.Look(ref id, "id");
			// The true argument saves the reference even for a destroyed pawn, so dead world pawns
			// still resolve on load.
			Scribe_References.Look(ref offender, "offender", true);
			Scribe_Values.Look(ref offenderName, "offenderName");
			Scribe_Values.Look(ref offenderId, "offenderId");
			Scribe_References.Look(ref victim, "victim", true);
			Scribe_Values.Look(ref victimName, "victimName");
			Scribe_Values.Look(ref victimId, "victimId");
			Scribe_Values.Look(ref actKey, "actKey");
			Scribe_Values.Look(ref matchedDef, "matchedDef");
			Scribe_Values.Look(ref breakState, "breakState");
			Scribe_Values.Look(ref breakStartTick, "breakStartTick", -1);
			Scribe_Values.Look(ref planningLawId, "planningLawId", -1);
			Scribe_Values.Look(ref didItLawId, "didItLawId", -1);
			Scribe_Values.Look(ref severity, "severity", LawSeverity.Minor);
			Scribe_Values.Look(ref stage, "stage", LawStage.Planning);
			Scribe_Values.Look(ref count, "count", 0);
			Scribe_Values.Look(ref notes, "notes", CaseNotes.None);
			Scribe_Values.Look(ref openTick, "openTick", 0);
			Scribe_Values.Look(ref lastActTick, "lastActTick", 0);
			Scribe_Values.Look(ref closeTick, "closeTick", -1);
			Scribe_Values.Look(ref status, "status", CaseStatus.Open);
			Scribe_Values.Look(ref outcome, "outcome");
			Scribe_Values.Look(ref punishedStages, "punishedStages", StageMask.None);
			Scribe_Values.Look(ref activePunishment, "activePunishment");
			Scribe_Values.Look(ref activeStage, "activeStage", LawStage.Planning);
			Scribe_References.Look(ref enforcer, "enforcer", true);
			Scribe_Values.Look(ref waitReason, "waitReason");
			Scribe_Values.Look(ref captureTick, "captureTick", -1);
			Scribe_Values.Look(ref maintainOnlyDone, "maintainOnlyDone", false);
			Scribe_Values.Look(ref releaseTick, "releaseTick", -1);
			Scribe_Values.Look(ref escapedTick, "escapedTick", -1);
			Scribe_References.Look(ref oldBed, "oldBed");
			Scribe_Values.Look(ref holdLifted, "holdLifted", false);
			// Pruning again after load clears references that did not resolve.
			if (Scribe.mode == LoadSaveMode.PostLoadInit)
				DropGoneReferences();
		}

		public override string ToString() =>
			"Case " + id + " " + OffenderLabel + " " + actKey + " " + stage + " x" + count + " " + status +
			(outcome != null ? " (" + outcome + ")" : "");
	}
}
