// Replacement for the CAD's DentalConfig.ConfigBase: translations give the key back, XML serializers are plain ones.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace DentalConfig
{
    public static partial class ConfigBase
    {
        public static TranslationTable Translation { get; } = new TranslationTable();

        static readonly Dictionary<string, XmlSerializer> serializers = new Dictionary<string, XmlSerializer>();

        public static XmlSerializer GetXmlSerializer(Type type, Type[] extraTypes = null, string rootElementName = null)
        {
            string key = type.AssemblyQualifiedName + "|" + rootElementName;
            lock (serializers)
            {
                if (!serializers.TryGetValue(key, out var ser))
                    serializers[key] = ser = new XmlSerializer(type, null, extraTypes ?? Type.EmptyTypes,
                        rootElementName == null ? null : new XmlRootAttribute(rootElementName), null);
                return ser;
            }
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
    }
}
