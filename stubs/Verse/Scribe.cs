// A stand-in for the game's API: Scribe, saving and loading through an XML file in the game's
// passes (Saving; LoadingVars, ResolvingCrossRefs, PostLoadInit). Each loading pass walks the
// file from its root again, so a Deep object's ExposeData runs once in each pass.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using RimWorld;

namespace Verse
{
    public interface IExposable
    {
        void ExposeData();
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }
    public enum LookMode { Undefined, Value, Deep, Reference, Def, LocalTargetInfo }

    public class ScribeSaver
    {
        private string path;
        internal XElement root;

        public void InitSaving(string filePath, string documentElementName)
        {
            path = filePath;
            root = new XElement(documentElementName);
            Scribe.mode = LoadSaveMode.Saving;
            Scribe.cur = root;
            Scribe.stack.Clear();
        }

        public void FinalizeSaving()
        {
            var dir = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
            root.Save(path);
            Scribe.mode = LoadSaveMode.Inactive;
            Scribe.cur = null;
        }
    }

    public class ScribeLoader
    {
        internal XElement root;

        public void InitLoading(string filePath)
        {
            root = XDocument.Load(filePath).Root;
            Scribe.loaded.Clear();
            Scribe.byId = null;
            Scribe.mode = LoadSaveMode.LoadingVars;
            Scribe.cur = root;
            Scribe.stack.Clear();
        }

        /// <summary>Runs the two later passes over what the first read, with the same walk.</summary>
        public void FinalizeLoading(Action exposeAgain)
        {
            foreach (var m in new[] { LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
            {
                Scribe.mode = m;
                Scribe.cur = root;
                Scribe.stack.Clear();
                exposeAgain();
            }
            ForceStop();
        }

        public void ForceStop()
        {
            Scribe.mode = LoadSaveMode.Inactive;
            Scribe.cur = null;
            Scribe.loaded.Clear();
            Scribe.byId = null;
        }
    }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        public static readonly ScribeSaver saver = new ScribeSaver();
        public static readonly ScribeLoader loader = new ScribeLoader();
        internal static XElement cur;
        internal static readonly Stack<XElement> stack = new Stack<XElement>();
        internal static readonly List<object> loaded = new List<object>();
        internal static Dictionary<string, ILoadReferenceable> byId;

        public static bool Loading => mode == LoadSaveMode.LoadingVars || mode == LoadSaveMode.ResolvingCrossRefs || mode == LoadSaveMode.PostLoadInit;

        /// <summary>Writes a file: the action exposes everything under the root node.</summary>
        public static void SaveTo(string path, string rootName, Action expose)
        {
            saver.InitSaving(path, rootName);
            try { expose(); }
            finally { saver.FinalizeSaving(); }
        }

        /// <summary>Reads a file in the three loading passes, each walking it with the same action.</summary>
        public static void LoadFrom(string path, Action expose)
        {
            loader.InitLoading(path);
            try
            {
                expose();
                loader.FinalizeLoading(expose);
            }
            catch
            {
                loader.ForceStop();
                throw;
            }
        }

        public static bool EnterNode(string name)
        {
            if (mode == LoadSaveMode.Saving)
            {
                var e = new XElement(name);
                cur.Add(e);
                stack.Push(cur);
                cur = e;
                return true;
            }
            if (Loading)
            {
                var e = cur?.Element(name);
                if (e == null) return false;
                stack.Push(cur);
                cur = e;
                return true;
            }
            return false;
        }

        public static void ExitNode()
        {
            if (stack.Count > 0) cur = stack.Pop();
        }

        internal static XElement Node(string label) => cur?.Element(label);

        internal static void RegisterLoaded(object o)
        {
            if (mode == LoadSaveMode.LoadingVars && o != null) loaded.Add(o);
        }

        internal static T Resolve<T>(string id) where T : class
        {
            if (id.NullOrEmpty() || id == "null") return null;
            if (byId == null)
            {
                byId = new Dictionary<string, ILoadReferenceable>();
                foreach (var o in loaded.OfType<ILoadReferenceable>())
                    byId[o.GetUniqueLoadID()] = o;
            }
            if (byId.TryGetValue(id, out var found) && found is T t) return t;
            Log.Warning("Could not resolve reference to " + id);
            return null;
        }

        internal static string ToText(object value) => value switch
        {
            null => null,
            bool b => b ? "True" : "False",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            IConvertible c => c.ToString(CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static object FromText(string text, Type type)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (t == typeof(string)) return text;
            if (t.IsEnum) return Enum.Parse(t, text.Replace("|", ","));
            if (t == typeof(bool)) return text == "True" || text == "true";
            if (t == typeof(IntVec3))
            {
                var p = text.Trim('(', ')').Split(',').Select(s => int.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray();
                return new IntVec3(p[0], p[1], p[2]);
            }
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }

        /// <summary>Makes the saved object of its saved class, with the constructor arguments that fit.</summary>
        internal static object Make(Type declared, XElement node, object[] ctorArgs)
        {
            var className = node.Attribute("Class")?.Value;
            var type = className != null ? Host.Loader.TypeByName(className) ?? declared : declared;
            if (ctorArgs != null && ctorArgs.Length > 0)
            {
                var ctor = type.GetConstructors().FirstOrDefault(c => c.GetParameters().Length == ctorArgs.Length);
                if (ctor != null) return ctor.Invoke(ctorArgs);
            }
            return Activator.CreateInstance(type, true);
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (forceSave || !EqualityComparer<T>.Default.Equals(value, defaultValue) || (value == null) != (defaultValue == null))
                    Scribe.cur.Add(new XElement(label, Scribe.ToText(value)));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var n = Scribe.Node(label);
                value = n == null ? defaultValue : (T)Scribe.FromText(n.Value, typeof(T));
            }
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (value != null) Scribe.cur.Add(new XElement(label, value.defName));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var n = Scribe.Node(label);
                value = n == null ? null : DefDatabase<T>.GetNamedSilentFail(n.Value);
            }
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label, bool saveDestroyedThings = false) where T : ILoadReferenceable
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (refee == null) return;
                if (refee is Thing t && t.Destroyed && !saveDestroyedThings) return;
                Scribe.cur.Add(new XElement(label, refee.GetUniqueLoadID()));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                refee = default;
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                var n = Scribe.Node(label);
                object found = n == null ? null : Scribe.Resolve<object>(n.Value);
                refee = found is T t ? t : default;
            }
        }
    }

    public static class Scribe_TargetInfo
    {
        public static void Look(ref LocalTargetInfo target, string label)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (!target.IsValid) return;
                Scribe.cur.Add(new XElement(label, target.HasThing ? target.Thing.GetUniqueLoadID() : Scribe.ToText(target.Cell)));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var n = Scribe.Node(label);
                target = n != null && n.Value.StartsWith("(") ? new LocalTargetInfo((IntVec3)Scribe.FromText(n.Value, typeof(IntVec3))) : LocalTargetInfo.Invalid;
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                var n = Scribe.Node(label);
                if (n != null && !n.Value.StartsWith("(")) target = new LocalTargetInfo(Scribe.Resolve<Thing>(n.Value));
            }
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                var e = new XElement(label);
                Scribe.cur.Add(e);
                if (target == null) { e.SetAttributeValue("IsNull", "True"); return; }
                Write(e, target, typeof(T));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var n = Scribe.Node(label);
                target = n == null || n.Attribute("IsNull") != null ? default : (T)Read(n, typeof(T), ctorArgs);
            }
            else if (Scribe.Loading && target is IExposable x)
            {
                var n = Scribe.Node(label);
                if (n != null) Again(n, x);
            }
        }

        internal static void Write(XElement e, object target, Type declared)
        {
            if (target.GetType() != declared) e.SetAttributeValue("Class", target.GetType().FullName);
            Scribe.stack.Push(Scribe.cur);
            Scribe.cur = e;
            try { ((IExposable)target).ExposeData(); }
            finally { Scribe.cur = Scribe.stack.Pop(); }
        }

        internal static object Read(XElement n, Type declared, object[] ctorArgs)
        {
            var obj = Scribe.Make(declared, n, ctorArgs);
            Scribe.RegisterLoaded(obj);
            Again(n, (IExposable)obj);
            return obj;
        }

        internal static void Again(XElement n, IExposable obj)
        {
            Scribe.stack.Push(Scribe.cur);
            Scribe.cur = n;
            try { obj.ExposeData(); }
            finally { Scribe.cur = Scribe.stack.Pop(); }
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined, params object[] ctorArgs)
        {
            if (lookMode == LookMode.Undefined)
                lookMode = typeof(Def).IsAssignableFrom(typeof(T)) ? LookMode.Def : typeof(IExposable).IsAssignableFrom(typeof(T)) ? LookMode.Deep : LookMode.Value;
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (list == null) return;
                var e = new XElement(label);
                Scribe.cur.Add(e);
                foreach (var item in list) e.Add(WriteItem(item, typeof(T), lookMode));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var n = Scribe.Node(label);
                if (n == null) { list = null; return; }
                list = new List<T>();
                foreach (var li in n.Elements("li")) list.Add((T)ReadItem(li, typeof(T), lookMode, ctorArgs));
            }
            else if (Scribe.Loading && list != null)
            {
                var n = Scribe.Node(label);
                if (n == null) return;
                var lis = n.Elements("li").ToList();
                for (int i = 0; i < lis.Count && i < list.Count; i++)
                {
                    if (lookMode == LookMode.Deep && list[i] is IExposable x && lis[i].Attribute("IsNull") == null) Scribe_Deep.Again(lis[i], x);
                    else if (lookMode == LookMode.Reference && Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
                        list[i] = Scribe.Resolve<object>(lis[i].Value) is T t ? t : default;
                }
            }
        }

        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (dict == null) return;
                var e = new XElement(label);
                Scribe.cur.Add(e);
                foreach (var kv in dict)
                    e.Add(new XElement("li", WriteItem(kv.Key, typeof(K), keyLookMode, "key"), WriteItem(kv.Value, typeof(V), valueLookMode, "value")));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var n = Scribe.Node(label);
                if (n == null) return;
                dict = new Dictionary<K, V>();
                foreach (var li in n.Elements("li"))
                {
                    // Dictionary entries are read only in the first loading pass. A key read with
                    // Reference mode comes back null, so its entry is dropped, and no later pass
                    // resolves references or exposes deep values again. The game's version
                    // resolves reference keys and values in the cross-reference pass.
                    var k = ReadItem(li.Element("key"), typeof(K), keyLookMode, null);
                    if (k != null) dict[(K)k] = (V)ReadItem(li.Element("value"), typeof(V), valueLookMode, null);
                }
            }
        }

        private static XElement WriteItem(object item, Type declared, LookMode mode, string name = "li")
        {
            var e = new XElement(name);
            if (item == null) { e.SetAttributeValue("IsNull", "True"); return e; }
            switch (mode)
            {
                case LookMode.Deep: Scribe_Deep.Write(e, item, declared); break;
                case LookMode.Reference: e.Value = ((ILoadReferenceable)item).GetUniqueLoadID(); break;
                case LookMode.Def: e.Value = ((Def)item).defName; break;
                default: e.Value = Scribe.ToText(item) ?? ""; break;
            }
            return e;
        }

        private static object ReadItem(XElement e, Type declared, LookMode mode, object[] ctorArgs)
        {
            if (e == null || e.Attribute("IsNull") != null) return null;
            switch (mode)
            {
                case LookMode.Deep: return Scribe_Deep.Read(e, declared, ctorArgs);
                case LookMode.Reference: return null;
                case LookMode.Def:
                    var m = typeof(DefDatabase<>).MakeGenericType(declared).GetMethod("GetNamedSilentFail");
                    return m.Invoke(null, new object[] { e.Value });
                default: return Scribe.FromText(e.Value, declared);
            }
        }
    }
}
