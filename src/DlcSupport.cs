/*
 * Turns mod content packs and saved mod names or package ids into display names for the core game,
 * official DLCs or other mods, and reports whether a DLC is active. DlcOf resolves a saved record
 * by package id first and then by the DLC name list, and MissingText turns the result into a
 * translated "needs DLC" or "missing mod" text. The pawn checks return false whenever the DLC they
 * depend on is inactive, whatever the pawn's own data says.
 */
using System;
using RimWorld;
using Verse;

namespace SyviTo
{
    public static class DlcSupport
    {
        public const string CoreName = "Core";
        public const string CorePackageId = "ludeon.rimworld";
        private const string OfficialPrefix = "ludeon.rimworld.";

        /// <summary>
        /// Used only by DlcOf to match a saved mod name, ignoring case.
        /// </summary>
        public static readonly string[] DlcNames =
            { "Royalty", "Ideology", "Biotech", "Anomaly", "Odyssey" };

        public static string SourceName(ModContentPack mod)
        {
            // A null pack counts as the core game.
            if (mod == null || mod.IsCoreMod)
                return CoreName;
            if (IsDlcPackageId(mod.PackageId))
                return DlcName(mod.PackageId);
            return mod.Name.NullOrEmpty() ? mod.PackageIdPlayerFacing : mod.Name;
        }

        public static string SourcePackageId(ModContentPack mod) => mod?.PackageId ?? CorePackageId;

        public static bool IsDlcPackageId(string packageId) =>
            !packageId.NullOrEmpty() && packageId.ToLowerInvariant().StartsWith(OfficialPrefix);

        public static string DlcName(string packageId)
        {
            if (packageId.NullOrEmpty())
                return packageId;
            var lower = packageId.ToLowerInvariant();
            // "Ludeon.RimWorld.Biotech" is lowered to "ludeon.rimworld.biotech", its tail
            // "biotech" is kept, and it becomes "Biotech". Any other id is only lowered and
            // capitalized.
            var tail = lower.StartsWith(OfficialPrefix) ? lower.Substring(OfficialPrefix.Length) : lower;
            return tail.CapitalizeFirst();
        }

        public static string DlcOf(string savedMod, string savedPackageId)
        {
            if (IsDlcPackageId(savedPackageId))
                return DlcName(savedPackageId);
            foreach (var name in DlcNames)
                if (string.Equals(name, savedMod, StringComparison.OrdinalIgnoreCase))
                    return name;
            // Null means neither the package id nor the name points to a DLC.
            return null;
        }

        public static bool IsDlcActive(string dlcName)
        {
            // Matching is on the lower-cased name, so "Biotech" and "biotech" both work. Null or
            // unknown names fall to false.
            switch (dlcName?.ToLowerInvariant())
            {
                case "royalty":  return ModsConfig.RoyaltyActive;
                case "ideology": return ModsConfig.IdeologyActive;
                case "biotech":  return ModsConfig.BiotechActive;
                case "anomaly":  return ModsConfig.AnomalyActive;
                case "odyssey":  return ModsConfig.OdysseyActive;
                default:         return false;
            }
        }

        public static string NeedsText(string dlcName) => "SyviTo_NeedsDlc".Translate(dlcName);

        public static string MissingText(string savedMod, string savedPackageId)
        {
            var dlc = DlcOf(savedMod, savedPackageId);
            if (dlc != null)
                return NeedsText(dlc);
            // Falls back from saved name to package id to "Core".
            var name = !savedMod.NullOrEmpty() ? savedMod
                     : !savedPackageId.NullOrEmpty() ? savedPackageId : CoreName;
            return "SyviTo_MissingMod".Translate(name);
        }

        public static bool IsSlave(Pawn p) => ModsConfig.IdeologyActive && p != null && p.IsSlave;

        public static bool IsChild(Pawn p) =>
            ModsConfig.BiotechActive && p != null && p.DevelopmentalStage.Child();

        public static bool HoldsRole(Pawn p)
        {
            if (ModsConfig.IdeologyActive && p?.Ideo != null)
                return p.Ideo.GetRole(p) != null;
            return false;
        }

        public static bool IsMechanitorWithMechs(Pawn p)
        {
            // Requires both the mechanitor tracker and at least one controlled mech.
            if (ModsConfig.BiotechActive && p?.mechanitor != null && p.IsMechanitor())
                return p.mechanitor.ControlledPawns.Count > 0;
            return false;
        }

        /// <summary>
        /// True when the pawn holds an ideology role or controls mechs.
        /// </summary>
        public static bool HeldForArrestNow(Pawn p) => HoldsRole(p) || IsMechanitorWithMechs(p);
    }
}
