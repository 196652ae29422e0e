// Stand-in for the game: saving and loading objects to and from XML files (Scribe).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;

namespace Verse
{
    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }

    public enum LookMode { Undefined, Value, Deep, Reference, Def }

    public interface IExposable
    {
        void ExposeData();
    }

    public static class Scribe
    {
        public static LoadSaveMode mode;
        public static ScribeSaver saver = new ScribeSaver();
        public static ScribeLoader loader = new ScribeLoader();

        public static bool EnterNode(string nodeName)
        {
            if (mode == LoadSaveMode.Saving) return saver.EnterNode(nodeName);
            return mode != LoadSaveMode.Inactive && loader.EnterNode(nodeName);
        }

        public static void ExitNode()
        {
            if (mode == LoadSaveMode.Saving) saver.ExitNode();
            else if (mode != LoadSaveMode.Inactive) loader.ExitNode();
        }
    }

    public class ScribeSaver
    {
        private XmlWriter writer;

        public void InitSaving(string filePath, string documentElementName)
        {
            ForceStop();
            try
            {
                var settings = new XmlWriterSettings { Indent = true, IndentChars = "\t", Encoding = new UTF8Encoding(false) };
                writer = XmlWriter.Create(filePath, settings);
                writer.WriteStartDocument();
                writer.WriteStartElement(documentElementName);
                Scribe.mode = LoadSaveMode.Saving;
            }
            catch
            {
                ForceStop();
                throw;
            }
        }

        public void FinalizeSaving()
        {
            try
            {
                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Dispose();
                writer = null;
            }
            finally
            {
                ForceStop();
            }
        }

        public void WriteAttribute(string name, string value) => writer.WriteAttributeString(name, value);

        public void WriteElement(string elementName, string value) => writer.WriteElementString(elementName, value);

        public bool EnterNode(string nodeName)
        {
            writer.WriteStartElement(nodeName);
            return true;
        }

        public void ExitNode() => writer.WriteEndElement();

        public void ForceStop()
        {
            try { writer?.Dispose(); } catch (Exception) { }
            writer = null;
            Scribe.mode = LoadSaveMode.Inactive;
        }
    }

    public class ScribeLoader
    {
        public XmlNode curXmlParent;
        public IExposable curParent;
        public string curPathRelToParent;

        private readonly List<(IExposable obj, XmlNode node)> madeByDeep = new List<(IExposable, XmlNode)>();

        public void InitLoading(string filePath)
        {
            ForceStop();
            var doc = new XmlDocument();
            doc.Load(filePath);
            curXmlParent = doc.DocumentElement;
            Scribe.mode = LoadSaveMode.LoadingVars;
        }

        public void FinalizeLoading()
        {
            try
            {
                // Runs a single PostLoadInit pass that calls ExposeData again on each deep-loaded
                // list item with its own node. The game's FinalizeLoading first resolves
                // cross-references in a ResolvingCrossRefs pass, which this stub never enters.
                Scribe.mode = LoadSaveMode.PostLoadInit;
                for (var i = 0; i < madeByDeep.Count; i++)
                {
                    curXmlParent = madeByDeep[i].node;
                    curParent = madeByDeep[i].obj;
                    madeByDeep[i].obj.ExposeData();
                }
            }
            finally
            {
                ForceStop();
            }
        }

        public void ForceStop()
        {
            madeByDeep.Clear();
            curXmlParent = null;
            curParent = null;
            curPathRelToParent = null;
            Scribe.mode = LoadSaveMode.Inactive;
        }

        public bool EnterNode(string nodeName)
        {
            var child = curXmlParent?[nodeName];
            if (child == null) return false;
            curXmlParent = child;
            return true;
        }

        public void ExitNode() => curXmlParent = curXmlParent?.ParentNode;

        // Loads an object from its own node and keeps it for the PostLoadInit pass.
        internal void ExposeDeep(IExposable obj, XmlNode node)
        {
            var oldNode = curXmlParent;
            var oldParent = curParent;
            curXmlParent = node;
            curParent = obj;
            try
            {
                obj.ExposeData();
            }
            finally
            {
                curXmlParent = oldNode;
                curParent = oldParent;
            }
            madeByDeep.Add((obj, node));
        }
    }

    internal static class ScribeText
    {
        public static bool IsNull(XmlNode node) =>
            node is XmlElement e && string.Equals(e.GetAttribute("IsNull"), "True", StringComparison.OrdinalIgnoreCase);

        public static string ToText(object value) => value switch
        {
            string s => s,
            Enum e => e.ToString(),
            IConvertible c => c.ToString(CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        public static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text.Trim());
            var fromString = type.GetMethod("FromString", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(string) }, null);
            if (fromString != null && type.IsAssignableFrom(fromString.ReturnType))
                return fromString.Invoke(null, BindingFlags.DoNotWrapExceptions, null, new object[] { text.Trim() }, CultureInfo.InvariantCulture);
            if (typeof(IConvertible).IsAssignableFrom(type))
                return Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
            throw new NotSupportedException("no text form for " + type.FullName);
        }

        // The value of a node; a node that does not parse is logged and gives the fallback.
        public static T Parse<T>(XmlNode node, T fallback)
        {
            if (IsNull(node)) return default;
            try
            {
                return (T)FromText(node.InnerText, typeof(T));
            }
            catch (Exception ex)
            {
                Log.Error("Could not read <" + node.Name + "> \"" + node.InnerText + "\" as " + typeof(T).Name + ": " + ex.Message);
                return fallback;
            }
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (value is null || (!forceSave && EqualityComparer<T>.Default.Equals(value, defaultValue))) return;
                Scribe.saver.WriteElement(label, ScribeText.ToText(value));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var node = Scribe.loader.curXmlParent?[label];
                value = node == null ? defaultValue : ScribeText.Parse(node, defaultValue);
            }
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined)
        {
            if (lookMode == LookMode.Undefined)
                lookMode = typeof(IExposable).IsAssignableFrom(typeof(T)) ? LookMode.Deep : LookMode.Value;
            // Only Value and Deep lists are handled; Reference and Def lists throw here. The
            // game's Scribe_Collections also saves and loads lists of references and of defs.
            if (lookMode != LookMode.Value && lookMode != LookMode.Deep)
                throw new NotSupportedException("LookMode." + lookMode + " lists are not supported");
            if (lookMode == LookMode.Deep && !typeof(IExposable).IsAssignableFrom(typeof(T)))
                throw new InvalidOperationException(typeof(T).Name + " is not IExposable, so it cannot be looked deep");

            if (Scribe.mode == LoadSaveMode.Saving)
                Save(list, label, lookMode == LookMode.Deep);
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                list = Load<T>(label, lookMode == LookMode.Deep);
        }

        private static void Save<T>(List<T> list, string label, bool deep)
        {
            Scribe.EnterNode(label);
            if (list == null)
                Scribe.saver.WriteAttribute("IsNull", "True");
            else
            {
                foreach (var item in list)
                {
                    if (!deep && item != null)
                    {
                        Scribe.saver.WriteElement("li", ScribeText.ToText(item));
                        continue;
                    }

                    Scribe.EnterNode("li");
                    if (item == null)
                        Scribe.saver.WriteAttribute("IsNull", "True");
                    else
                    {
                        if (item.GetType() != typeof(T))
                            Scribe.saver.WriteAttribute("Class", GenTypes.GetTypeNameWithoutIgnoredNamespaces(item.GetType()));
                        ((IExposable)item).ExposeData();
                    }
                    Scribe.ExitNode();
                }
            }
            Scribe.ExitNode();
        }

        private static List<T> Load<T>(string label, bool deep)
        {
            if (!Scribe.EnterNode(label)) return null;
            try
            {
                var node = Scribe.loader.curXmlParent;
                if (ScribeText.IsNull(node)) return null;
                var list = new List<T>();
                foreach (var li in node.ChildNodes.OfType<XmlElement>().ToList())
                    list.Add(deep ? LoadDeep<T>(li) : ScribeText.Parse<T>(li, default));
                return list;
            }
            finally
            {
                Scribe.ExitNode();
            }
        }

        private static T LoadDeep<T>(XmlElement li)
        {
            if (ScribeText.IsNull(li)) return default;
            var type = li.HasAttribute("Class") ? GenTypes.GetTypeInAnyAssembly(li.GetAttribute("Class")) : typeof(T);
            if (type == null || type.IsAbstract || type.ContainsGenericParameters || !typeof(T).IsAssignableFrom(type)) return default;
            var obj = (IExposable)Activator.CreateInstance(type, nonPublic: true);
            Scribe.loader.ExposeDeep(obj, li);
            return (T)obj;
        }
    }

    public static class GenTypes
    {
        /// <summary>
        /// Only four namespaces are dropped from saved class names and tried on lookup. The game's
        /// list is longer and includes Verse.Sound, among others.
        /// </summary>
        private static readonly string[] IgnoredNamespaces = { "Verse", "Verse.AI", "RimWorld", "RimWorld.Planet" };

        public static Type GetTypeInAnyAssembly(string typeName, string namespaceIfAmbiguous = null)
        {
            if (string.IsNullOrEmpty(typeName)) return null;
            return Find(typeName, namespaceIfAmbiguous)
                ?? IgnoredNamespaces.Select(ns => Find(ns + "." + typeName, namespaceIfAmbiguous)).FirstOrDefault(t => t != null);
        }

        public static string GetTypeNameWithoutIgnoredNamespaces(Type type) =>
            IgnoredNamespaces.Contains(type.Namespace) ? type.Name : type.FullName;

        private static Type Find(string fullName, string namespaceIfAmbiguous)
        {
            var found = new List<Type>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    var type = assembly.GetType(fullName, false);
                    if (type != null) found.Add(type);
                }
                catch (Exception)
                {
                }
            }
            return found.FirstOrDefault(t => t.Namespace == namespaceIfAmbiguous) ?? found.FirstOrDefault();
        }
    }
}
