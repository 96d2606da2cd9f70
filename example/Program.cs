// The host's part, short: loads the mod, starts a game with three colonists (one a warden) and a
// prisoner bed, runs it a little, opens the Laws tab through its main button and prints what the
// frame shows, then clicks "Starter lawbook" and prints the lawbook again.
using System;
using System.IO;
using System.Linq;
using Host;
using Verse;

var modFolder = Path.Combine(AppContext.BaseDirectory, "Mods", "SyviTo");
Loader.Load(modFolder, typeof(SyviTo.SyviToMod).Assembly);

World.NewGame(map =>
{
    World.Colonist("Ada", new IntVec3(10, 0, 10), warden: true);
    World.Colonist("Bram", new IntVec3(14, 0, 10));
    World.Colonist("Cleo", new IntVec3(18, 0, 10));
    World.PrisonerBed(new IntVec3(20, 0, 20));
});
World.Tick(250);

Console.WriteLine("== Log");
foreach (var entry in Log.Entries) Console.WriteLine(entry);

Ui.OpenMainTab("Laws");
Console.WriteLine("== The Laws tab");
PrintWindow();

Ui.Click("Starter lawbook");
Console.WriteLine("== After \"Starter lawbook\": " + Messages.Recorded.LastOrDefault());
PrintWindow();

// One line per row of the open window: its texts, left to right.
static void PrintWindow()
{
    var window = Find.WindowStack.Windows.LastOrDefault();
    var line = new System.Collections.Generic.List<DrawnElement>();
    foreach (var e in Ui.Frame().Where(e => e.window == window && !e.text.NullOrEmpty()).OrderBy(e => e.rect.center.y))
    {
        if (line.Count > 0 && e.rect.center.y - line[0].rect.center.y > 12f) Flush();
        line.Add(e);
    }
    Flush();

    void Flush()
    {
        if (line.Count > 0) Console.WriteLine("  " + string.Join(" | ", line.OrderBy(e => e.rect.x).Select(e => e.text)));
        line.Clear();
    }
}
