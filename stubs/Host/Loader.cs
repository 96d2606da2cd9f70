// A stand-in for the game's API: the host's part of loading a mod, in the order the game does it
// (About, defs, keyed text, DefOf binding, the Mod with its settings, static constructors).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using Verse;

namespace Verse
{
    /// <summary>One loaded mod: its name, package id and folder.</summary>
    public class ModContentPack
    {
        public string Name;
        public string PackageId;
        public string RootDir;
        public bool IsCoreMod;
        public string PackageIdPlayerFacing => PackageId;
        public string FolderName => Path.GetFileName(RootDir?.TrimEnd('/', '\\'));
        public override string ToString() => Name;
    }

    public class ModMetaData
    {
        public ModContentPack pack;
        public string PackageId => pack.PackageId;
        public string Name => pack.Name;
    }

    public static class ModLister
    {
        /// <summary>
        /// ignorePostfix changes nothing here, and any pack the host loaded matches, with case
        /// ignored. The game's lister, when asked, compares ids without the postfix that a Steam
        /// copy carries.
        /// </summary>
        public static ModMetaData GetActiveModWithIdentifier(string identifier, bool ignorePostfix = false)
        {
            var pack = Host.Loader.Mods.FirstOrDefault(m => string.Equals(m.PackageId, identifier, StringComparison.OrdinalIgnoreCase));
            return pack == null ? null : new ModMetaData { pack = pack };
        }
    }
}

namespace Host
{
    public static class Loader
    {
        public const string Version = "1.6";
        public static readonly List<ModContentPack> Mods = new List<ModContentPack>();
        public static readonly List<Assembly> Assemblies = new List<Assembly> { typeof(Def).Assembly };
        public static readonly List<Mod> ModInstances = new List<Mod>();
        private static readonly List<(object owner, FieldInfo field, int index, string defName)> crossRefs = new();

        /// <summary>Where mods keep their settings files.</summary>
        public static string ConfigFolder = Path.Combine(Path.GetTempPath(), "standin-config");

        /// <summary>The stand-in's own data, the core pack.</summary>
        public static string CoreFolder => Path.Combine(AppContext.BaseDirectory, "StandInData");

        public static IEnumerable<Type> AllTypes => Assemblies.SelectMany(a => a.GetTypes());

        public static Type TypeByName(string name) =>
            AllTypes.FirstOrDefault(t => t.FullName == name) ?? AllTypes.FirstOrDefault(t => t.Name == name)
            ?? Type.GetType(name);

        /// <summary>Loads the core pack and the mod in its folder, and starts the mod.</summary>
        public static void Load(string modFolder, params Assembly[] modAssemblies)
        {
            var core = new ModContentPack { Name = "Core", PackageId = "ludeon.rimworld", RootDir = CoreFolder, IsCoreMod = true };
            var mod = ReadAbout(modFolder);
            Mods.Add(core);
            Mods.Add(mod);
            foreach (var a in modAssemblies) if (!Assemblies.Contains(a)) Assemblies.Add(a);

            // No XML patches from the mods' Patches folders are applied to these files, as the
            // game does before it reads defs.
            var defs = new List<Def>();
            foreach (var file in DefFiles(Path.Combine(CoreFolder, "Defs")))
                defs.AddRange(ReadDefs(file, core));
            foreach (var file in DefFiles(Path.Combine(modFolder, Version, "Defs")))
                defs.AddRange(ReadDefs(file, mod));
            pendingDefs.AddRange(defs);
            ResolveCrossRefs();
            pendingDefs.Clear();
            foreach (var d in defs) AddToDatabase(d);
            // No ResolveReferences pass runs between adding the defs and checking ConfigErrors,
            // though the game runs one on every def at that point.
            foreach (var d in defs)
                foreach (var error in d.ConfigErrors())
                    Log.Error("Config error in " + d.defName + ": " + error);

            foreach (var pack in Mods)
                foreach (var file in DefFiles(Path.Combine(pack.RootDir, "Languages", "English", "Keyed")))
                    foreach (var e in XDocument.Load(file).Root.Elements())
                        LanguageDatabase.Keyed[e.Name.LocalName] = e.Value.Replace("\\n", "\n");

            BindDefOfs();

            foreach (var t in modAssemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(Mod).IsAssignableFrom(t) && !t.IsAbstract))
                ModInstances.Add((Mod)Activator.CreateInstance(t, mod));

            foreach (var t in AllTypes.Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute), false)))
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
        }

        private static ModContentPack ReadAbout(string modFolder)
        {
            var about = XDocument.Load(Path.Combine(modFolder, "About", "About.xml")).Root;
            return new ModContentPack
            {
                Name = about.Element("name")?.Value,
                PackageId = about.Element("packageId")?.Value,
                RootDir = modFolder,
            };
        }

        private static IEnumerable<string> DefFiles(string folder) =>
            Directory.Exists(folder) ? Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>();

        /// <summary>Each element under Defs is a def of the class its name gives.</summary>
        private static IEnumerable<Def> ReadDefs(string file, ModContentPack pack)
        {
            // Only each element's name and a Class attribute are read. Name, ParentName and
            // Abstract are not, so no def inherits another's fields and abstract entries load as
            // ordinary defs, unlike the game's XML inheritance.
            foreach (var e in XDocument.Load(file).Root.Elements())
            {
                var type = AllTypes.FirstOrDefault(t => (t.Name == e.Name.LocalName || t.FullName == e.Name.LocalName) && typeof(Def).IsAssignableFrom(t));
                if (type == null)
                {
                    Log.Error("No def class named " + e.Name.LocalName + " (in " + Path.GetFileName(file) + ")");
                    continue;
                }
                var def = (Def)Fill(Activator.CreateInstance(type), e);
                def.modContentPack = pack;
                if (def is ThingDef td && td.ingestible != null) td.ingestible.parent = td;
                yield return def;
            }
        }

        private static object Fill(object obj, XElement e)
        {
            foreach (var child in e.Elements())
            {
                var field = FieldOf(obj.GetType(), child.Name.LocalName);
                if (field == null)
                {
                    Log.Error("XML error: " + obj.GetType().Name + " has no field " + child.Name.LocalName);
                    continue;
                }
                field.SetValue(obj, Value(field.FieldType, child, obj, field, -1));
            }
            return obj;
        }

        private static FieldInfo FieldOf(Type t, string name)
        {
            for (var c = t; c != null; c = c.BaseType)
            {
                var f = c.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            return null;
        }

        private static object Value(Type type, XElement e, object owner, FieldInfo field, int index)
        {
            if (typeof(Def).IsAssignableFrom(type))
            {
                crossRefs.Add((owner, field, index, e.Value.Trim()));
                return null;
            }
            if (type == typeof(Type)) return TypeByName(e.Value.Trim());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var itemType = type.GetGenericArguments()[0];
                var list = (System.Collections.IList)Activator.CreateInstance(type);
                int i = 0;
                foreach (var li in e.Elements("li")) list.Add(Value(itemType, li, list, null, i++));
                return list;
            }
            if (type == typeof(string)) return e.Value;
            if (type.IsEnum) return Enum.Parse(type, e.Value.Trim().Replace("|", ","));
            if (type.IsPrimitive || type == typeof(decimal)) return Convert.ChangeType(e.Value.Trim(), type, System.Globalization.CultureInfo.InvariantCulture);
            var cls = e.Attribute("Class")?.Value;
            var made = cls != null ? TypeByName(cls) : type;
            return Fill(Activator.CreateInstance(made), e);
        }

        /// <summary>Defs named in other defs are filled in once every file is read.</summary>
        private static void ResolveCrossRefs()
        {
            foreach (var (owner, field, index, defName) in crossRefs)
            {
                var want = field?.FieldType ?? owner.GetType().GetGenericArguments()[0];
                var found = pendingDefs.FirstOrDefault(d => d.defName == defName && want.IsInstanceOfType(d));
                if (found == null) Log.Error("Could not resolve cross-reference to " + want.Name + " named " + defName);
                if (field != null) field.SetValue(owner, found);
                else ((System.Collections.IList)owner)[index] = found;
            }
            crossRefs.Clear();
        }

        private static readonly List<Def> pendingDefs = new List<Def>();

        private static void AddToDatabase(Def d)
        {
            for (var t = d.GetType(); t != typeof(Def) && t != null; t = t.BaseType)
                typeof(DefDatabase<>).MakeGenericType(t).GetMethod("Add").Invoke(null, new object[] { d });
        }

        /// <summary>Each static field of a [DefOf] class gets the def of the field's name.</summary>
        private static void BindDefOfs()
        {
            DefOfHelper.binding = true;
            try
            {
                foreach (var t in AllTypes.Where(t => t.IsDefined(typeof(DefOf), false)))
                    foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Static))
                    {
                        if (!typeof(Def).IsAssignableFrom(f.FieldType)) continue;
                        var def = typeof(DefDatabase<>).MakeGenericType(f.FieldType).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { f.Name });
                        if (def == null) Log.Error("Failed to find " + f.FieldType.Name + " named " + f.Name + " for " + t.Name);
                        f.SetValue(null, def);
                    }
            }
            finally
            {
                DefOfHelper.binding = false;
                DefOfHelper.bound = true;
            }
        }
    }
}
