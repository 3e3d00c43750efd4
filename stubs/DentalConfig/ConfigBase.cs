// Replacement for the CAD's DentalConfig.ConfigBase: translations give the key back, icons are blank, XML serializers are plain ones (get-only properties of types that cannot load here are left out, as XmlSerializer never uses them).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace DentalConfig
{
    public static partial class ConfigBase
    {
        public static TranslationTable Translation { get; } = new TranslationTable();

        /// <summary>The same settings object as DentalData.Config.ApplicationSettings.</summary>
        public static DentalData.ApplicationSettingsValues ApplicationSettings => DentalData.Config.ApplicationSettings;

        public static IconTable Icon { get; } = new IconTable();

        public static bool Is64Bit => Environment.Is64BitProcess;

        public static bool Is64BitOperatingSystem => Environment.Is64BitOperatingSystem;

        static readonly Dictionary<string, XmlSerializer> serializers = new Dictionary<string, XmlSerializer>();

        public static XmlSerializer GetXmlSerializer(Type type, Type[] extraTypes = null, string rootElementName = null)
        {
            string key = type.AssemblyQualifiedName + "|" + rootElementName;
            lock (serializers)
            {
                if (!serializers.TryGetValue(key, out var ser))
                    serializers[key] = ser = new XmlSerializer(type, IgnoreUnloadableGetOnlyProperties(type, extraTypes), extraTypes ?? Type.EmptyTypes,
                        rootElementName == null ? null : new XmlRootAttribute(rootElementName), null);
                return ser;
            }
        }

        /// <summary>
        /// XmlSerializer neither writes nor reads a property without a public setter (collections aside), so on .NET
        /// the type of such a property is never needed. Mono's XmlSerializer reflects every property, though, and where
        /// the type of a get-only property cannot be loaded (a WPF type here) it fails for the whole type. Those
        /// properties, and only those, are marked ignored; the XML read and written stays the same.
        /// </summary>
        static XmlAttributeOverrides IgnoreUnloadableGetOnlyProperties(Type root, Type[] extraTypes)
        {
            var overrides = new XmlAttributeOverrides();
            var seen = new HashSet<Type>();
            var todo = new Stack<Type>(extraTypes ?? Type.EmptyTypes);
            todo.Push(root);
            while (todo.Count > 0)
            {
                Type t = todo.Pop();
                if (t == null || !seen.Add(t))
                    continue;
                if (t.HasElementType)
                    todo.Push(t.GetElementType());
                if (t.IsGenericType)
                    foreach (Type a in t.GetGenericArguments())
                        todo.Push(a);
                if (t.HasElementType || t.IsPrimitive || t.IsEnum || t.Assembly == typeof(object).Assembly)
                    continue;
                todo.Push(t.BaseType);
                foreach (XmlIncludeAttribute include in t.GetCustomAttributes(typeof(XmlIncludeAttribute), false))
                    todo.Push(include.Type);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(XmlIgnoreAttribute), false))
                        todo.Push(f.FieldType);
                foreach (PropertyInfo p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (p.IsDefined(typeof(XmlIgnoreAttribute), false))
                        continue;
                    try
                    {
                        todo.Push(p.PropertyType);
                    }
                    catch (FileNotFoundException) when (p.GetSetMethod() == null)
                    {
                        overrides.Add(t, p.Name, new XmlAttributes { XmlIgnore = true });
                    }
                }
            }
            return overrides;
        }

        public static string MakePathRelativeToOrReturnOriginal(string path, string baseDirectory)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(baseDirectory))
                return path;
            string full = Path.GetFullPath(path);
            string dir = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(dir, StringComparison.OrdinalIgnoreCase) ? full.Substring(dir.Length) : path;
        }
    }

    /// <summary>The translation table: with no language files here, every key is its own text.</summary>
    public class TranslationTable
    {
        public string this[string key] => key;

        /// <summary>The text of key followed by the arguments (a key carries no placeholders to format into).</summary>
        public string StringFormat(string key, params object[] args)
        {
            return args == null || args.Length == 0 ? this[key] : this[key] + " " + string.Join(" ", args);
        }

        /// <summary>False: no translation exists, text stays as it is.</summary>
        public bool TryTranslate(string key, ref string text) => false;
    }

    /// <summary>The icon table: no icon files here, so menu bitmaps are blank and WPF images are missing.</summary>
    public class IconTable
    {
        public System.Windows.Media.ImageSource this[string name] => null;

        /// <summary>A blank 16x16 bitmap for every name; the other arguments choose among icon variants the CAD has.</summary>
        public Bitmap GetBitmap(string name, bool variant = false, object options = null) => new Bitmap(16, 16);
    }
}
