using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace SyviTo;

/// <summary>
/// Melee blows that bring a person down without bringing them toward death:
/// blows land only on allowed outside parts that still have room above their
/// floor - half their health - and injury beyond that floor is healed back.
/// </summary>
public static class SubdueHits
{
    /// <summary>
    /// Each blow lands between 4 and 8 points, capped by headroom.
    /// </summary>
    public const float MinDamage = 4f;

    public const float MaxDamage = 8f;

    public const float KeepHealthShare = 0.5f;

    /// <summary>
    /// Blows stop at 90% of the lethal damage threshold, leaving room below death.
    /// </summary>
    public const float LethalShare = 0.9f;

    public const float MeleeXpPerHit = 40f;

    /// <summary>
    /// One blow: picks a body part the target has room to spare in and deals
    /// blunt damage to it without propagation or armour, then heals back
    /// injury beyond the part's floor. Returns the summed pain offsets of the
    /// hediffs the blow made.
    /// </summary>
    public static float Hit(Pawn enforcer, Pawn target)
    {
        if (enforcer == null || target == null || target.Dead || !target.Spawned)
        {
            return 0f;
        }

        var part = PickPart(target, out var headroom);
        if (part == null)
        {
            return 0f;
        }

        // The damage factors the target applies are divided out below, so the
        // amount that lands is the amount picked.
        var dinfo = new DamageInfo(DamageDefOf.Blunt, 1f, 0f, -1f, enforcer, part,
            enforcer.def, DamageInfo.SourceCategory.ThingOrUnknown, target, false, true,
            QualityCategory.Normal, true, false);
        dinfo.SetAllowDamagePropagation(false);
        dinfo.SetIgnoreArmor(true);
        var factor = DamageFactor(target, dinfo);
        if (factor <= 0.001f)
        {
            return 0f;
        }

        // A random amount in the damage range, never more than the part's
        // headroom.
        var ideal = Mathf.Min(Rand.Range(MinDamage, MaxDamage), headroom);
        // Headroom below 0.5 leaves too little to land a blow, so none is struck.
        if (ideal < KeepHealthShare)
        {
            return 0f;
        }

        // Example: an ideal of 6 with a factor of 0.5 is sent as 12, so 6 lands after the target
        // applies its factors.
        dinfo.SetAmount(ideal / factor);
        var result = target.TakeDamage(dinfo);

        // Runs before the sound and XP so that any overshoot from rounding or extra hediffs is
        // healed back straight away.
        KeepShare(target, part, result);

        if (enforcer.Spawned)
        {
            enforcer.Drawer.Notify_MeleeAttackOn(target);
        }

        if (target.Spawned)
        {
            SoundDefOf.Pawn_Melee_Punch_HitPawn.PlayOneShot(new TargetInfo(target.Position, target.Map));
        }

        enforcer.skills?.Learn(SkillDefOf.Melee, MeleeXpPerHit);

        var pain = 0f;
        if (result?.hediffs != null)
        {
            foreach (var h in result.hediffs)
            {
                pain += h.PainOffset;
            }
        }

        return pain;
    }

    /// <summary>
    /// The factor the target applies to the damage: the race's multiplier for
    /// the damage def, genes when Biotech is active, health, and the incoming
    /// damage factor for external violence.
    /// </summary>
    public static float DamageFactor(Pawn target, DamageInfo dinfo)
    {
        var factor = 1f;
        var multipliers = target.def.damageMultipliers;
        if (multipliers != null)
        {
            for (var i = 0; i < multipliers.Count; i++)
            {
                if (multipliers[i].damageDef == dinfo.Def)
                {
                    factor *= multipliers[i].multiplier;
                }
            }
        }

        if (ModsConfig.BiotechActive && target.genes != null)
        {
            factor *= target.genes.FactorForDamage(dinfo);
        }

        factor *= target.health.FactorForDamage(dinfo);
        if (dinfo.Def.ExternalViolenceFor(target))
        {
            factor *= target.GetStatValue(StatDefOf.IncomingDamageFactor);
        }

        return factor;
    }

    // Heals back what the blow took below the part's floor (or beyond the
    // target's room to live). The injury to heal is the one the blow made;
    // when it is no longer in the hediff set, the latest untended, non
    // permanent injury of the same kind on the part stands in for it.
    private static void KeepShare(Pawn target, BodyPartRecord part, DamageWorker.DamageResult result)
    {
        if (target.Dead)
        {
            return;
        }

        // Example: floor 15, health 12 gives 3 to heal; a room to live of -2 would need 2; the
        // larger wins.
        var needed = Mathf.Max(Floor(target, part) - PartHealth(target, part), -RoomToLive(target));
        if (needed <= 0f)
        {
            return;
        }

        var hediffs = target.health.hediffSet.hediffs;
        Hediff_Injury fromResult = null;
        HediffDef fromResultDef = null;
        if (result?.hediffs != null)
        {
            foreach (var h in result.hediffs)
            {
                if (h is Hediff_Injury inj && inj.Part == part)
                {
                    fromResultDef = inj.def;
                    if (hediffs.Contains(inj))
                    {
                        fromResult = inj;
                    }
                }
            }
        }

        // Only runs when the blow's own injury is gone from the set, such as after merging.
        for (var i = hediffs.Count - 1; fromResult == null && fromResultDef != null && i >= 0; i--)
        {
            if (hediffs[i] is Hediff_Injury injury &&
                injury.Part == part &&
                injury.def == fromResultDef &&
                !injury.IsPermanent() &&
                !injury.IsTended())
            {
                fromResult = injury;
            }
        }

        // No further than needed, and no more than the injury holds.
        if (fromResult != null)
        {
            fromResult.Heal(Mathf.Min(needed, fromResult.Severity));
        }
    }

    private static readonly List<BodyPartRecord> parts = new();

    /// <summary>
    /// A random outside part, weighted by coverage, that is allowed and has at
    /// least one hit point above its floor. Headroom is that part's room,
    /// capped by the target's room to live. Null when no part qualifies or
    /// the target has too little room to live.
    /// </summary>
    public static BodyPartRecord PickPart(Pawn target, out float headroom)
    {
        headroom = 0f;
        var hediffSet = target?.health?.hediffSet;
        if (hediffSet == null)
        {
            return null;
        }

        var roomToLive = RoomToLive(target);
        // Below one point of room, even the smallest blow would come too close to the threshold.
        if (roomToLive < 1f)
        {
            return null;
        }

        parts.Clear();
        try
        {
            foreach (var part in hediffSet.GetNotMissingParts(BodyPartHeight.Undefined, BodyPartDepth.Outside))
            {
                if (Allowed(target, part) && Headroom(target, part) >= 1f)
                {
                    parts.Add(part);
                }
            }

            // No part qualifies when every outside part is at its floor, excluded or missing.
            if (!parts.TryRandomElementByWeight(p => p.coverageAbs, out var picked))
            {
                return null;
            }

            headroom = Mathf.Min(Headroom(target, picked), roomToLive);
            return picked;
        }
        finally
        {
            // The list is static and shared, so it is cleared even when an exception is thrown.
            parts.Clear();
        }
    }

    /// <summary>
    /// Whether a part may be hit: an outside part with coverage, not missing,
    /// not solid, skin covered, with no added part on it or its ancestors, and
    /// not in the head or neck.
    /// </summary>
    public static bool Allowed(Pawn target, BodyPartRecord part)
    {
        var hediffSet = target.health.hediffSet;
        if (part == null || part.depth != BodyPartDepth.Outside || part.coverageAbs <= 0f)
        {
            return false;
        }

        if (hediffSet.PartIsMissing(part) ||
            part.def.IsSolid(part, hediffSet.hediffs) ||
            !part.def.IsSkinCovered(part, hediffSet))
        {
            return false;
        }

        if (hediffSet.PartOrAnyAncestorHasDirectlyAddedParts(part))
        {
            return false;
        }

        return !InHeadOrNeck(target, part);
    }

    /// <summary>
    /// Whether a part is in the full or upper head group or below one, or
    /// sits on the same top branch of the body as a consciousness source.
    /// </summary>
    public static bool InHeadOrNeck(Pawn target, BodyPartRecord part)
    {
        for (var p = part; p != null; p = p.parent)
        {
            if (p.IsInGroup(BodyPartGroupDefOf.FullHead) || p.IsInGroup(BodyPartGroupDefOf.UpperHead))
            {
                return true;
            }
        }

        var top = TopBranch(part);
        // A part whose top branch is the body root itself is not treated as neck.
        if (top.parent == null)
        {
            return false;
        }

        foreach (var source in target.RaceProps.body.GetPartsWithTag(BodyPartTagDefOf.ConsciousnessSource))
        {
            if (TopBranch(source) == top)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// How many hit points the part can still lose before reaching its floor.
    /// </summary>
    public static float Headroom(Pawn target, BodyPartRecord part) => PartHealth(target, part) - Floor(target, part);

    /// <summary>
    /// How much injury severity the target may still take before reaching its
    /// share of the lethal damage threshold, counting every injury.
    /// </summary>
    public static float RoomToLive(Pawn target)
    {
        var injurySeverity = 0f;
        var hediffs = target.health.hediffSet.hediffs;
        for (var i = 0; i < hediffs.Count; i++)
        {
            if (hediffs[i] is Hediff_Injury injury)
            {
                injurySeverity += injury.Severity;
            }
        }

        return target.health.LethalDamageThreshold * LethalShare - injurySeverity;
    }

    /// <summary>The lowest hit points a blow may leave a part at: half its health.</summary>
    public static float Floor(Pawn target, BodyPartRecord part) => part.def.GetMaxHealth(target) * KeepHealthShare;

    public static float PartHealth(Pawn target, BodyPartRecord part)
    {
        var health = part.def.GetMaxHealth(target);
        var hediffs = target.health.hediffSet.hediffs;
        for (var i = 0; i < hediffs.Count; i++)
        {
            var hediff = hediffs[i];
            if (hediff.Part != part)
            {
                continue;
            }

            if (hediff is Hediff_MissingPart)
            {
                return 0f;
            }

            if (hediff is Hediff_Injury injury)
            {
                // An injury that does not destroy the part never takes it below one point; one
                // that does can take it to zero.
                health = injury.destroysBodyParts
                    ? health - injury.Severity
                    : Mathf.Max(health - injury.Severity, 1f);
            }
        }

        return Mathf.Max(health, 0f);
    }

    private static BodyPartRecord TopBranch(BodyPartRecord part)
    {
        var branch = part;
        // Walks up until the parent is the body root, giving the branch that hangs directly off
        // the core.
        while (branch.parent != null && branch.parent.parent != null)
        {
            branch = branch.parent;
        }

        return branch;
    }
}
