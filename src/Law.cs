using Verse;

namespace SyviTo;

/// <summary>
/// Case lifecycle states.
/// </summary>
public enum CaseStatus { Open, Enforcing, Jailed, Closed }
public enum CaseTask { Punish, MaintainOnly }

/// <summary>
/// Code may compare values with &lt; or &gt;, so new levels must keep this order.
/// </summary>
public enum LawSeverity
{
    // Order is the severity order.
    Minor, Moderate, Serious, Grave,
}

// Which act stage a law fires on.
public enum LawStage { Planning, DidIt }

/// <summary>
/// One bit per LawStage, so both stages together are 3.
/// </summary>
[System.Flags]
public enum StageMask { None = 0, Planning = 1 << 0, DidIt = 1 << 1 }

// What a punishment is keyed on - the shape of the act, not the act itself.
public enum PunishmentFit
{
    BreakPlanning,
    BreakDidIt,
    HostileBreakPlanning,
    HostileBreakDidIt,
    Act,
}

public static class EnforcementOutcomes
{
    /// <summary>
    /// Outcome keys are plain strings; a changed value will no longer match stored or compared
    /// text.
    /// </summary>
    public const string NotSubdued = "NotSubdued";
    public const string Escaped = "Escaped";
    public const string Died = "Died";
    public const string AlreadyPrisoner = "AlreadyPrisoner";
}

// Who goes at a case.
public enum EnforcerMode
{
    WardensFirst,
    WardensOnly,
}

/// <summary>
/// Bit flags; both notes together are 3.
/// </summary>
[System.Flags]
public enum CaseNotes
{
    None = 0,
    OnTable = 1 << 0,
    DugUp = 1 << 1,
}

// How far the law asks.
public enum EnforcerNeed
{
    Subdue,
    Arrest,
    SubdueAndArrest,
}
