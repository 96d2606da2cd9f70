/*
 * Reports whether companion packages are active by package id: a simulated set is checked first,
 * then the game's active mod list, so the simulated set can turn a package on without the mod
 * being loaded.
 */
using System;
using System.Collections.Generic;
using Verse;

namespace SyviTo;

public static class Compat
{
    public const string SolvitroCastes   = "solvitro.castes";
    public const string SolvitroSlaves   = "solvitro.slaves";
    public const string SolvitroZones    = "solvitro.zones";
    public const string SolvitroDefaults = "solvitro.defaults";

    /// <summary>
    /// The comparer ignores case, so ids added here match whatever casing the callers use.
    /// </summary>
    public static readonly HashSet<string> SimulatedActive = new(StringComparer.OrdinalIgnoreCase);

    public static bool IsActive(string packageId)
        => SimulatedActive.Contains(packageId) ||
           ModLister.GetActiveModWithIdentifier(packageId, true) != null;

    public static bool CastesActive => IsActive(SolvitroCastes);
    public static bool SlavesActive => IsActive(SolvitroSlaves);
}
