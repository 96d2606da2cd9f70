/*
 * Sets up the mod: DefOf bindings, stored settings with their window, and Harmony patching at
 * startup. The SyviToMod constructor loads settings into the static Settings. S returns a lazily
 * created default instance for code that runs before then, and values written to that instance do
 * not reach Settings. Day values are clamped on load and in the window, and tick durations come
 * from the clamped days. On startup, patches are applied one class at a time, the count is logged,
 * and the Laws tab visibility is applied.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace SyviTo;

/// <summary>
/// RimWorld fills these fields from defs with the same names. The static constructor follows the
/// usual DefOfHelper pattern.
/// </summary>
[DefOf]
public static class SyviToDefOf
{
    public static PunishmentDef Warn;
    public static PunishmentDef Guilty;
    public static PunishmentDef Subdue;
    public static PunishmentDef Jail;
    public static PunishmentDef SubdueThenJail;
    public static JobDef SyviTo_Subdue;
    public static MainButtonDef SyviTo_Laws;

    static SyviToDefOf() => DefOfHelper.EnsureInitializedInCtor(typeof(SyviToDefOf));
}

// ---------------------------------------------------------------------------
//  Settings
// ---------------------------------------------------------------------------

public class SyviToSettings : ModSettings
{
    /// <summary>
    /// The defaults passed to Scribe in ExposeData repeat these initial values.
    /// </summary>
    public bool enforceLaws = true;
    public bool showLawsTab = true;
    public bool caseMessages = true;
    public bool jailLetters = true;
    public EnforcerMode enforcers = EnforcerMode.WardensFirst;
    public bool subdueRemovesCatharsis = true;
    public bool playerOrdersExempt = true;
    public int cooldownDays = DefaultCooldownDays;
    public int keepClosedDays = DefaultKeepClosedDays;

    public const int DefaultCooldownDays = 1;
    public const int MinCooldownDays = 0;
    public const int MaxCooldownDays = 7;
    public const int DefaultKeepClosedDays = 60;
    public const int MinKeepClosedDays = 7;
    public const int MaxKeepClosedDays = 360;

    /// <summary>
    /// Clamps out-of-range values, e.g. cooldownDays 10 reads as 7 and keepClosedDays 3 reads as 7.
    /// </summary>
    public int CooldownDaysClamped => Mathf.Clamp(cooldownDays, MinCooldownDays, MaxCooldownDays);
    public int KeepClosedDaysClamped => Mathf.Clamp(keepClosedDays, MinKeepClosedDays, MaxKeepClosedDays);
    /// <summary>
    /// One day is GenDate.TicksPerDay ticks, so the default 1 day gives 60000 ticks.
    /// </summary>
    public int CooldownTicks => CooldownDaysClamped * GenDate.TicksPerDay;
    public int KeepClosedTicks => KeepClosedDaysClamped * GenDate.TicksPerDay;

    public override void ExposeData()
    {
        base.ExposeData();
        Scribe_Values.Look(ref enforceLaws, "enforceLaws", true);
        Scribe_Values.Look(ref showLawsTab, "showLawsTab", true);
        Scribe_Values.Look(ref caseMessages, "caseMessages", true);
        Scribe_Values.Look(ref jailLetters, "jailLetters", true);
        Scribe_Values.Look(ref enforcers, "enforcers", EnforcerMode.WardensFirst);
        Scribe_Values.Look(ref subdueRemovesCatharsis, "subdueRemovesCatharsis", true);
        Scribe_Values.Look(ref playerOrdersExempt, "playerOrdersExempt", true);
        Scribe_Values.Look(ref cooldownDays, "cooldownDays", DefaultCooldownDays);
        Scribe_Values.Look(ref keepClosedDays, "keepClosedDays", DefaultKeepClosedDays);
        // Writes the clamped values back, so out-of-range numbers from a saved config are
        // corrected in the fields themselves.
        if (Scribe.mode == LoadSaveMode.LoadingVars || Scribe.mode == LoadSaveMode.PostLoadInit)
        {
            cooldownDays = CooldownDaysClamped;
            keepClosedDays = KeepClosedDaysClamped;
        }
    }

    /// <summary>
    /// Copies from a new instance so the defaults live only in the field initializers.
    /// </summary>
    public void Reset()
    {
        var fresh = new SyviToSettings();
        enforceLaws = fresh.enforceLaws;
        showLawsTab = fresh.showLawsTab;
        caseMessages = fresh.caseMessages;
        jailLetters = fresh.jailLetters;
        enforcers = fresh.enforcers;
        subdueRemovesCatharsis = fresh.subdueRemovesCatharsis;
        playerOrdersExempt = fresh.playerOrdersExempt;
        cooldownDays = fresh.cooldownDays;
        keepClosedDays = fresh.keepClosedDays;
    }
}

public class SyviToMod : Mod
{
    public static SyviToSettings Settings;
    private static SyviToSettings fallback;
    /// <summary>
    /// Settings for logic that can run before the mod constructor assigns Settings.
    /// </summary>
    public static SyviToSettings S => Settings ?? (fallback ??= new SyviToSettings());

    public SyviToMod(ModContentPack content) : base(content)
    {
        Settings = GetSettings<SyviToSettings>();
    }

    public override string SettingsCategory() => "SyviTo";

    /// <summary>
    /// Apply the Show-Laws-tab setting to the Laws main button. Called when the
    /// mod loads and whenever the setting changes.
    /// </summary>
    public static void ApplyTabVisibility()
    {
        try
        {
            // The DefOf field can still be null when this runs, so the def is also looked up by
            // name. Any exception is logged once.
            var main = SyviToDefOf.SyviTo_Laws ?? DefDatabase<MainButtonDef>.GetNamedSilentFail("SyviTo_Laws");
            if (main != null)
            {
                main.buttonVisible = S.showLawsTab;
            }
        }
        catch (Exception e)
        {
            LawsLog.Once("Show Laws tab", e);
        }
    }

    public override void DoSettingsWindowContents(Rect inRect)
    {
        var settings = Settings;
        Listing_Standard listing = new Listing_Standard();
        listing.maxOneColumn = true;
        listing.Begin(inRect);

        listing.CheckboxLabeled("SyviTo_SettingEnforceLaws".Translate(), ref settings.enforceLaws,
            "SyviTo_SettingEnforceLawsTip".Translate());

        // Compared before and after so that tab visibility is reapplied only on a change, not on
        // every frame the window draws.
        bool wasShown = settings.showLawsTab;
        listing.CheckboxLabeled("SyviTo_SettingShowTab".Translate(), ref settings.showLawsTab,
            "SyviTo_SettingShowTabTip".Translate());
        if (wasShown != settings.showLawsTab)
        {
            ApplyTabVisibility();
        }

        listing.CheckboxLabeled("SyviTo_SettingCaseMessages".Translate(), ref settings.caseMessages,
            "SyviTo_SettingCaseMessagesTip".Translate());
        listing.CheckboxLabeled("SyviTo_SettingJailLetters".Translate(), ref settings.jailLetters,
            "SyviTo_SettingJailLettersTip".Translate());

        listing.GapLine();
        listing.Label("SyviTo_SettingEnforcers".Translate());
        if (listing.RadioButton("SyviTo_EnforcersWardensFirst".Translate(),
                settings.enforcers == EnforcerMode.WardensFirst, 12f,
                "SyviTo_EnforcersWardensFirstTip".Translate()))
        {
            settings.enforcers = EnforcerMode.WardensFirst;
        }
        if (listing.RadioButton("SyviTo_EnforcersWardensOnly".Translate(),
                settings.enforcers == EnforcerMode.WardensOnly, 12f,
                "SyviTo_EnforcersWardensOnlyTip".Translate()))
        {
            settings.enforcers = EnforcerMode.WardensOnly;
        }

        listing.CheckboxLabeled("SyviTo_SettingSubdueCatharsis".Translate(), ref settings.subdueRemovesCatharsis,
            "SyviTo_SettingSubdueCatharsisTip".Translate());
        listing.CheckboxLabeled("SyviTo_SettingPlayerOrdersExempt".Translate(), ref settings.playerOrdersExempt,
            "SyviTo_SettingPlayerOrdersExemptTip".Translate());

        listing.GapLine();
        // The slider returns a float, which is rounded and then clamped so the stored value stays
        // in range.
        settings.cooldownDays = Mathf.RoundToInt(listing.SliderLabeled(
            "SyviTo_SettingCooldownDays".Translate(settings.CooldownDaysClamped),
            settings.CooldownDaysClamped, SyviToSettings.MinCooldownDays, SyviToSettings.MaxCooldownDays, 0.6f,
            "SyviTo_SettingCooldownDaysTip".Translate()));
        settings.cooldownDays = settings.CooldownDaysClamped;
        settings.keepClosedDays = Mathf.RoundToInt(listing.SliderLabeled(
            "SyviTo_SettingKeepClosedDays".Translate(settings.KeepClosedDaysClamped),
            settings.KeepClosedDaysClamped, SyviToSettings.MinKeepClosedDays, SyviToSettings.MaxKeepClosedDays,
            0.6f, "SyviTo_SettingKeepClosedDaysTip".Translate()));
        settings.keepClosedDays = settings.KeepClosedDaysClamped;

        listing.Gap();
        // Visibility is reapplied after the reset because showLawsTab may have changed.
        if (listing.ButtonText("SyviTo_SettingsReset".Translate()))
        {
            settings.Reset();
            ApplyTabVisibility();
        }
        listing.End();
    }
}

// ---------------------------------------------------------------------------
//  Startup
// ---------------------------------------------------------------------------

[StaticConstructorOnStartup]
public static class SyviToStartup
{
    public const string HarmonyId = "solvitro.laws";

    public static readonly Harmony Harmony = new Harmony(HarmonyId);

    /// <summary>
    /// Counts patch classes that applied, not patched methods.
    /// </summary>
    public static int Applied { get; private set; }

    public static readonly List<string> FailedPatches = new List<string>();

    /// <summary>
    /// RimWorld runs this static constructor after defs load, because of
    /// StaticConstructorOnStartup.
    /// </summary>
    static SyviToStartup()
    {
        Applied = PatchAll(FailedPatches);
        Log.Message("[SyviTo] " + Applied + " patches applied" + (FailedPatches.Count > 0 ? ", " + FailedPatches.Count + " failed" : ""));
        SyviToMod.ApplyTabVisibility();
    }

    /// <summary>
    /// Patch every class carrying [HarmonyPatch] one by one, so a failing patch
    /// class is recorded and the rest still apply.
    /// </summary>
    internal static int PatchAll(List<string> failed)
    {
        // Only types carrying HarmonyPatch directly are patched (inherit is false). A class that
        // throws has its name recorded and an error logged, and the remaining classes still apply.
        var count = 0;
        foreach (var type in typeof(SyviToStartup).Assembly.GetTypes())
        {
            if (!type.IsDefined(typeof(HarmonyPatch), false)) continue;
            try
            {
                Harmony.CreateClassProcessor(type).Patch();
                count++;
            }
            catch (Exception e)
            {
                failed.Add(type.Name);
                Log.Error("[SyviTo] Patch " + type.Name + " failed: " + e);
            }
        }
        return count;
    }
}
