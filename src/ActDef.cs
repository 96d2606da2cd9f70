using System;
using Verse;

namespace SyviTo;

/// <summary>
/// An act this mod adds to the catalogue itself, without waiting for another mod to record one.
/// </summary>
public class ActDef : Def
{
    /// <summary>Where the row sits in Special.  Lower numbers first.</summary>
    public int order;

    public Type workerClass = typeof(ActWorker);

    [Unsaved(false)]
    private ActWorker workerInt;

    public ActWorker Worker
    {
        get
        {
            if (workerInt == null)
            {
                // A null workerClass falls back to the base worker rather than throwing.
                workerInt = (ActWorker)Activator.CreateInstance(workerClass ?? typeof(ActWorker));
                // Set before return, since RowTooltip reads the def.
                workerInt.def = this;
            }
            return workerInt;
        }
    }

    /// <summary>The key under which this act is recorded and written into a law's denial.</summary>
    public string Key => ActKey.Of("Special", defName);
}

/// <summary>
/// What one of this mod's own acts says about itself.  Everything else stays on Def's default.
/// </summary>
public class ActWorker
{
    /// <summary>Set when the worker is built from its def.</summary>
    public ActDef def;

    /// <summary>The row's hover text.  Null means no tooltip.</summary>
    public virtual string RowTooltip => def?.description;
}
