using System;
using System.Collections.Generic;
using Verse;

namespace SyviTo;

/// <summary>
/// One tab on the Laws panel, authored in XML.  Adding a sidebar category is editing
/// 1.6/Defs/ActCategories/ActCategories.xml: no code and no recompile.
/// </summary>
public class ActCategoryDef : Def
{
    /// <summary>In the sidebar.  Lower numbers first.</summary>
    public int order;

    /// <summary>The worker that builds this category's rows and handles its clicks.</summary>
    public Type workerClass = typeof(ActCategoryWorker);

    /// <summary>Extra defNames to add, mod breaks or animals the built-ins do not reach.</summary>
    public List<string> include = new();

    /// <summary>Defs to leave out of this category.</summary>
    public List<string> exclude = new();

    /// <summary>
    /// On the Break tab, every MentalState class under each class listed here counts as hostile.
    /// </summary>
    public List<Type> hostileStateClasses = new();

    /// <summary>
    /// Not saved with the def; the worker is rebuilt on first use after loading.
    /// </summary>
    [Unsaved(false)]
    private ActCategoryWorker workerInt;

    public ActCategoryWorker Worker
    {
        get
        {
            if (workerInt == null)
            {
                // A null workerClass falls back to the base worker so the getter never throws
                // here; ConfigErrors reports it separately.
                workerInt = (ActCategoryWorker)Activator.CreateInstance(workerClass ?? typeof(ActCategoryWorker));
                // The worker reads its own def, so this must be set before the instance is handed
                // out.
                workerInt.def = this;
            }
            return workerInt;
        }
    }

    /// <summary>
    /// A null list from XML counts as empty.
    /// </summary>
    public bool Includes(string defName) => include != null && include.Contains(defName);

    public bool Excludes(string defName) => exclude != null && exclude.Contains(defName);

    public override IEnumerable<string> ConfigErrors()
    {
        foreach (var error in base.ConfigErrors())
            yield return error;

        if (workerClass == null || !typeof(ActCategoryWorker).IsAssignableFrom(workerClass))
            yield return "workerClass must be an ActCategoryWorker";

        // Act keys are "category/name", so a slash in the category's defName would split the key
        // in the wrong place.
        if (defName.IndexOf('/') >= 0)
            yield return "defName must not contain '/': it is the first part of an act key";
    }
}

/// <summary>
/// An act a mental break carries with it, authored in Defs/BreakLinks.xml.  Adding a break's
/// coupling to its act is editing that file rather than this mod.
/// </summary>
public class BreakLinkDef : Def
{
    /// <summary>Any state of this class (and its subclasses) counts.</summary>
    public Type stateClass;

    /// <summary>An act key, group ("@anyDrug") included: annul only the drugs that matter.</summary>
    public string act;

    /// <summary>
    /// The break's drug option chooses between flushing its whole bill and owing one drug. Leave
    /// this off and the annulment keeps whatever else the bill carried.
    /// </summary>
    public bool usesDrugOption;

    public override IEnumerable<string> ConfigErrors()
    {
        foreach (var error in base.ConfigErrors())
            yield return error;

        if (stateClass == null || !typeof(Verse.AI.MentalState).IsAssignableFrom(stateClass))
            yield return "stateClass must be a MentalState class";

        // Both parts must parse; a bare name or a null act fails here.
        if (ActKey.CategoryOf(act) == null || ActKey.NameOf(act) == null)
            yield return "act must be an act key such as Special/SetFire";

        // Linking a break to a break act would let a break annul itself.
        if (ActKey.CategoryOf(act) == "Break")
            yield return "act must name an act outside the breaks";
    }
}

/// <summary>
/// Which <see cref="BreakLinkDef"/> a state belongs to.  Several links can cover one state
/// ("MentalState" covers them all, "MentalState_BingingDrug" only part), so the deepest class
/// covering the state decides, and one that claims a subclass beats one that claims its parent.
/// </summary>
public static class BreakLinks
{
    /// <summary>
    /// Caches null results too, so a state with no link is not searched again.
    /// </summary>
    private static readonly Dictionary<Type, BreakLinkDef> byClass = [];
    private static readonly Dictionary<Type, bool> hostileByClass = [];

    public static BreakLinkDef For(MentalStateDef state) => For(state?.stateClass);

    public static BreakLinkDef For(Type stateClass)
    {
        // A state def with no class has no link.
        if (stateClass == null)
            return null;
        // The dictionaries are locked around each read and write but not during the search, so two
        // threads may compute the same answer; the result is identical either way.
        lock (byClass)
        {
            if (byClass.TryGetValue(stateClass, out var cached))
                return cached;
        }

        BreakLinkDef found = null;
        var depth = -1;
        foreach (var link in DefDatabase<BreakLinkDef>.AllDefsListForReading)
        {
            if (link.stateClass == null || !link.stateClass.IsAssignableFrom(stateClass))
                continue;
            var linkDepth = Depth(link.stateClass);
            // Strictly greater: of two links on the same class, the first in the def list wins.
            // Example: MentalState has depth 2 (with object), MentalState_BingingDrug depth 3, so
            // a binge state takes the binge link.
            if (linkDepth > depth)
            {
                found = link;
                depth = linkDepth;
            }
        }
        lock (byClass)
            byClass[stateClass] = found;
        return found;
    }

    /// <summary>
    /// Counts the class itself and every base up to object, so object is 1.
    /// </summary>
    private static int Depth(Type t)
    {
        var n = 0;
        for (var c = t; c != null; c = c.BaseType)
            n++;
        return n;
    }

    /// <summary>Whether the event is the act the state links to.  Works from the def alone.</summary>
    public static bool Matches(BreakLinkDef link, ActEvent act)
    {
        if (link == null || act == null || act.def == null)
            return false;
        // The category must match before the name is compared, so the same defName under another
        // tab never matches.
        if (ActKey.CategoryOf(link.act) != act.categoryId)
            return false;
        var name = ActKey.NameOf(link.act);
        if (!ActKey.IsGroup(link.act))
            return name == act.def.defName;
        // An unknown group id matches nothing.
        var group = ActCatalogue.GroupOf(link.act);
        return group != null && group.Matches(act);
    }

    /// <summary>
    /// Whether the state counts as a hostile break: its class falls under one of the Break
    /// category's hostileStateClasses.
    /// </summary>
    public static bool IsHostile(MentalStateDef state)
    {
        var sc = state?.stateClass;
        if (sc == null)
            return false;
        lock (hostileByClass)
        {
            if (hostileByClass.TryGetValue(sc, out var cached))
                return cached;
        }
        var hostile = false;
        // With no Break category loaded, every state reads as not hostile, and that answer is
        // cached.
        var breakCat = DefDatabase<ActCategoryDef>.GetNamedSilentFail("Break");
        if (breakCat?.hostileStateClasses != null)
        {
            foreach (var t in breakCat.hostileStateClasses)
            {
                if (t != null && t.IsAssignableFrom(sc))
                {
                    hostile = true;
                    break;
                }
            }
        }
        lock (hostileByClass)
            hostileByClass[sc] = hostile;
        return hostile;
    }

    /// <summary>
    /// Both caches hold results derived from the def database, so they must be cleared whenever the
    /// defs change.
    /// </summary>
    public static void ClearCache()
    {
        lock (byClass)
            byClass.Clear();
        lock (hostileByClass)
            hostileByClass.Clear();
    }
}
