// Replacement for the CAD's DentalConfig.IniFile/IniSection: reads an INI text file ([section] lines, key=value lines, ';' or '#' comments).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DentalConfig
{
    public class IniFile
    {
        readonly string fileName;
        readonly List<IniSection> sections = new List<IniSection>();

        public IniFile(string fileName)
        {
            this.fileName = fileName;
        }

        /// <summary>The key=value lines before the first [section], or null when there are none.</summary>
        public IniSection DefaultSection { get; private set; }

        /// <summary>Reads the file; false with the exception when it cannot be read.</summary>
        public bool Init(out Exception exception)
        {
            exception = null;
            sections.Clear();
            DefaultSection = null;
            try
            {
                var defaultSection = new IniSection("");
                IniSection current = defaultSection;
                foreach (string raw in File.ReadAllLines(fileName))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                        continue;
                    if (line[0] == '[' && line.EndsWith("]"))
                    {
                        current = new IniSection(line.Substring(1, line.Length - 2).Trim());
                        sections.Add(current);
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq > 0)
                        current.Add(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
                }
                DefaultSection = defaultSection.IsEmpty ? null : defaultSection;
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        /// <summary>The sections whose name matches, in file order.</summary>
        public List<IniSection> GetSections(Regex nameRegex) => sections.Where(s => nameRegex.IsMatch(s.Name)).ToList();
    }

    /// <summary>One section; a key may appear several times, its values keep their order.</summary>
    public class IniSection
    {
        readonly List<KeyValuePair<string, string>> entries = new List<KeyValuePair<string, string>>();

        public IniSection(string name)
        {
            Name = name;
        }

        public string Name { get; }

        internal bool IsEmpty => entries.Count == 0;

        internal void Add(string key, string value) => entries.Add(new KeyValuePair<string, string>(key, value));

        /// <summary>All values of key (case-insensitive), or null when the key is missing.</summary>
        public List<string> GetValues(string key)
        {
            var values = entries.Where(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase)).Select(e => e.Value).ToList();
            return values.Count == 0 ? null : values;
        }

        /// <summary>Position of value among the values of key, or -1.</summary>
        public int GetIndexOf(string key, string value) => GetValues(key)?.IndexOf(value) ?? -1;

        /// <summary>The first value of key, or null.</summary>
        public string this[string key] => this[key, 0];

        /// <summary>The index-th value of key, or null.</summary>
        public string this[string key, int index]
        {
            get
            {
                var values = GetValues(key);
                return values != null && index >= 0 && index < values.Count ? values[index] : null;
            }
        }
    }
}
