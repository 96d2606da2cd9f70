using System.Collections.Generic;
using RimWorld;
using Verse;

namespace SyviTo
{
    /// <summary>One visible line of the act picker tree.</summary>
    public sealed class ActPickerRow
    {
        /// <summary>The category this line belongs to, for both kinds.</summary>
        public ActCategoryDef category;

        /// <summary>Null for a category header line; the act otherwise.</summary>
        public ActEntry entry;

        /// <summary>For a header, whether its category is currently open.</summary>
        public bool open;

        /// <summary>For a header, how many acts it counts that the search shows.</summary>
        public int count;

        /// <summary>For an act, whether the book already holds a law on it.</summary>
        public bool inBook;

        /// <summary>
        /// Header lines and act lines share one type; a null entry marks a header.
        /// </summary>
        public bool IsHeader => entry == null;

        public override string ToString() => IsHeader
            ? "[" + category?.defName + " " + count + (open ? " open" : "") + "]"
            : entry.key + (inBook ? " (in book)" : "");
    }

    /// <summary>
    /// What showing and searching the act picker needs, kept apart from the dialog so it can be read on its own:
    /// which categories are open, what the search text is, and the lines that result. While searching, a category
    /// with no match shows no header, so a search that matches nothing shows nothing rather than the full list.
    /// </summary>
    public sealed class ActPickerTree
    {
        /// <summary>The search field, which the dialog shows and sets.</summary>
        public readonly QuickSearchFilter filter = new QuickSearchFilter();

        /// <summary>
        /// Open categories are kept by defName, so the open state survives catalogue rebuilds.
        /// </summary>
        readonly HashSet<string> open = new HashSet<string>();
        readonly List<ActPickerRow> rows = new List<ActPickerRow>();
        readonly HashSet<string> inBook = new HashSet<string>();
        /// <summary>
        /// Each built stamp records what the rows were last built from; a change in any of them
        /// rebuilds the rows the next time Rows is read.
        /// </summary>
        string builtText;
        int builtCatalogue = -1;
        int builtWatch = -1;
        int builtLaws = -1;
        bool dirty = true;

        /// <summary>The visible lines, top to bottom.</summary>
        public IReadOnlyList<ActPickerRow> Rows
        {
            // The rows are rebuilt lazily on read, so many changes in one frame cost one rebuild.
            get { Refresh(); return rows; }
        }

        /// <summary>How many acts the search matches.</summary>
        public int Hits { get; private set; }

        /// <summary>The search text; setting it rebuilds the lines.</summary>
        public string SearchText
        {
            get => filter.Text;
            set
            {
                // Setting the same text again leaves the rows alone. Null is stored as empty text.
                if (filter.Text == value) return;
                filter.Text = value ?? "";
                dirty = true;
            }
        }

        /// <summary>Whether a category is shown open. A search shows every match, so everything then.</summary>
        public bool IsOpen(string categoryId) => filter.Active || open.Contains(categoryId);

        /// <summary>Opens or closes a category. No effect while searching, since its matches are forced open.</summary>
        public void Toggle(string categoryId)
        {
            if (filter.Active || categoryId == null) return;
            // Remove returns false when the category was closed, which turns the toggle into an
            // Add.
            if (!open.Remove(categoryId)) open.Add(categoryId);
            dirty = true;
        }

        /// <summary>Sets a category open or closed by name.</summary>
        public void SetOpen(string categoryId, bool isOpen)
        {
            if (categoryId == null) return;
            // The rows are marked stale only when the set really changed.
            if (isOpen ? open.Add(categoryId) : open.Remove(categoryId)) dirty = true;
        }

        /// <summary>Whether an act is one the search keeps on screen.</summary>
        public bool Matches(ActEntry e)
        {
            if (e == null) return false;
            if (!filter.Active) return true;
            // Without a def, only the label and name are searched.
            return filter.Matches(e.label) || filter.Matches(e.name) || (e.def != null && filter.Matches(e.def.defName));
        }

        /// <summary>The acts of one category that the search keeps, in catalogue order.</summary>
        public List<ActEntry> EntriesShown(string categoryId)
        {
            var r = new List<ActEntry>();
            foreach (ActEntry e in ActCatalogue.EntriesOf(categoryId))
                if (Matches(e)) r.Add(e);
            return r;
        }

        /// <summary>Flags the lines stale without assuming any particular cause.</summary>
        public void MarkDirty() => dirty = true;

        /// <summary>Rebuilds the lines when the search, a category's open state, or the data behind the picker changed.</summary>
        void Refresh()
        {
            int laws = Lawbook.Laws.Count;
            if (!dirty && builtText == filter.Text && builtCatalogue == ActCatalogue.Version && builtWatch == Watch.Version && builtLaws == laws) return;
            dirty = false;
            builtText = filter.Text;
            builtCatalogue = ActCatalogue.Version;
            builtWatch = Watch.Version;
            builtLaws = laws;

            inBook.Clear();
            // Only acts with a key can show as in the book; laws without an actKey are skipped.
            foreach (Law l in Lawbook.Laws) if (!l.actKey.NullOrEmpty()) inBook.Add(l.actKey);

            rows.Clear();
            Hits = 0;
            foreach (ActCategoryDef c in ActCatalogue.Categories)
            {
                List<ActEntry> shown = EntriesShown(c.defName);
                // Hits counts matches in closed categories too, since the entries are counted
                // before the open check.
                Hits += shown.Count;
                // A search shows only the categories it matches into, never an empty header over nothing.
                if (filter.Active && shown.Count == 0) continue;

                bool isOpen = IsOpen(c.defName);
                // A closed header still shows how many acts the search would reveal.
                rows.Add(new ActPickerRow { category = c, open = isOpen, count = shown.Count });
                if (!isOpen) continue;
                foreach (ActEntry e in shown) rows.Add(new ActPickerRow { category = c, entry = e, inBook = inBook.Contains(e.key) });
            }
        }
    }
}
