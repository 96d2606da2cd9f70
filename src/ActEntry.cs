using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace SyviTo;

/// <summary>
/// One row of the catalogue: a rule breaker act the menu can offer.
/// </summary>
public class ActEntry
{
    /// <summary>"category/name", the key rows and cases store.</summary>
    public string key;
    public string categoryId;
    /// <summary>Underlying def name, or the group id for groups.</summary>
    public string name;
    /// <summary>Set for a real def; null for a group.</summary>
    public Def def;
    public ActGroup group;
    /// <summary>Fully resolved display label.</summary>
    public string label;
    /// <summary>Human source name for DLC/mod grouping.</summary>
    public string sourceMod;
    public string sourcePackageId;
    /// <summary>Offered at the Planning stage.</summary>
    public bool hasPlanning;
    /// <summary>Offered at the DidIt stage.</summary>
    public bool hasDidIt = true;
    /// <summary>Hostile mental break.</summary>
    public bool hostileBreak;
    /// <summary>Break with a linked drug option.</summary>
    public bool hasDrugOption;
    /// <summary>Break links that lead from this break to a concrete act.</summary>
    public List<BreakLinkDef> links = new List<BreakLinkDef>();
    public bool IsGroup => group != null;
    public bool IsBreak => categoryId == "Break";
    /// <summary>Rank 1 @any, 2 groups, 3 defs.</summary>
    public int Rank => def == null ? (group == null || group.IsAny ? 1 : 2) : 3;

    public IEnumerable<LawStage> Stages
    {
        get
        {
            if (hasPlanning)
            {
                yield return LawStage.Planning;
            }
            if (hasDidIt)
            {
                yield return LawStage.DidIt;
            }
        }
    }

    public bool HasStage(LawStage stage) => stage == LawStage.Planning ? hasPlanning : hasDidIt;

    /// <summary>
    /// The stage the UI defaults to: Planning where it exists, else DidIt.
    /// </summary>
    public LawStage FirstStage => hasPlanning ? LawStage.Planning : LawStage.DidIt;

    public bool Matches(ActEvent act)
    {
        if (act == null || act.categoryId != categoryId)
        {
            return false;
        }
        if (group != null)
        {
            return group.Matches(act);
        }
        // Falls back to defName when the event carries a different instance of the same def.
        return act.def != null && (ReferenceEquals(act.def, def) || act.def.defName == name);
    }

    public static ActEntry ForDef(string categoryId, Def def, string label = null) => new ActEntry
    {
        key = ActKey.Of(categoryId, def.defName),
        categoryId = categoryId,
        name = def.defName,
        def = def,
        label = !label.NullOrEmpty() ? label : (!def.label.NullOrEmpty() ? def.LabelCap.ToString() : def.defName),
        sourceMod = DlcSupport.SourceName(def.modContentPack),
        sourcePackageId = DlcSupport.SourcePackageId(def.modContentPack)
    };

    public static ActEntry ForGroup(ActGroup group, string label = null) => new ActEntry
    {
        key = group.Key,
        categoryId = group.categoryId,
        name = group.id,
        group = group,
        label = label.NullOrEmpty() ? group.Label : label,
        sourceMod = "Core",
        sourcePackageId = "ludeon.rimworld"
    };

    public override string ToString() => key + " (" + label + ", " + sourceMod + ")";
}
