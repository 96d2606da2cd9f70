using RimWorld;
using Verse;

namespace SyviTo;

/// <summary>
/// A selection in the catalogue that stands for many concrete defs, such as the
/// @any bucket.
///
/// A group's identity is its key, and matching is a test over the def or over
/// the whole act.
/// </summary>
public abstract class ActGroup
{
    public string categoryId;
    /// <summary>
    /// Stable part of the group's key, e.g. "@any".
    /// </summary>
    public string id;
    /// <summary>Translation key for the group's label.</summary>
    public string labelKey;
    /// <summary>Member count among the category's concrete defs.</summary>
    public int size;

    public string Key => ActKey.OfGroup(categoryId, id);

    public bool IsAny => id == "@any";

    public virtual bool DependsOnThing => false;

    public virtual string Label => labelKey.NullOrEmpty() ? id : labelKey.Translate().ToString();

    public abstract bool MatchesDef(Def def);

    public virtual bool Matches(ActEvent act) => IsAny || (act?.def != null && MatchesDef(act.def));
}

/// <summary>
/// A group defined by a def predicate and an optional act predicate that, when
/// set, decides matching for whole acts.
/// </summary>
public sealed class PredicateGroup : ActGroup
{
    private readonly System.Func<Def, bool> defPredicate;
    private readonly System.Func<ActEvent, bool> actPredicate;

    public PredicateGroup(string categoryId, string id, string labelKey, System.Func<Def, bool> defPredicate, System.Func<ActEvent, bool> actPredicate = null)
    {
        this.categoryId = categoryId;
        // Ids are given a leading "@" so group keys look like "@any" whether or not the caller
        // wrote it.
        this.id = id.StartsWith("@") ? id : "@" + id;
        this.labelKey = labelKey;
        // A null def predicate matches every def.
        this.defPredicate = defPredicate ?? (_ => true);
        this.actPredicate = actPredicate;
    }

    public override bool DependsOnThing => actPredicate != null;

    public override bool MatchesDef(Def def) => def != null && defPredicate(def);

    public override bool Matches(ActEvent act)
    {
        if (IsAny)
        {
            return true;
        }
        if (act == null)
        {
            return false;
        }
        // When an act predicate is set, it alone decides, and the def predicate is ignored for
        // whole acts.
        return actPredicate == null ? act.def != null && defPredicate(act.def) : actPredicate(act);
    }
}
