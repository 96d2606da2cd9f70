using RimWorld;
using Verse;

namespace SyviTo;

/// <summary>
/// Acts this mod observes directly.
/// </summary>
[DefOf]
public static class SyviToActDefOf
{
    public static ActDef SetFire;
    public static ActDef DisplayedCorpse;
    public static ActDef StartedSocialFight;

    static SyviToActDefOf() => DefOfHelper.EnsureInitializedInCtor(typeof(SyviToActDefOf));
}
