// Replacement for the CAD's DentalConfig.ToothColorSchemeLookupTable(+Entry): which tooth shades a material colour stands for.
using System;
using System.Collections.Generic;

namespace DentalConfig
{
    /// <summary>Maps a material colour of a colour scheme to tooth shades, listed best first (for example "A1;A2;B1").</summary>
    [Serializable]
    public class ToothColorSchemeLookupTableEntry
    {
        public string SchemeName { get; set; }
        public string ColorName { get; set; }
        public string XmlMapsToString { get; set; }
    }

    [Serializable]
    public class ToothColorSchemeLookupTable
    {
        static readonly char[] separators = { ';', ',', '|', ' ', '\t' };

        public List<ToothColorSchemeLookupTableEntry> Entries { get; set; } = new List<ToothColorSchemeLookupTableEntry>();

        /// <summary>Takes over the entries of another table (see the entry overload).</summary>
        public void FetchEntries(ToothColorSchemeLookupTable other, bool replaceExisting)
        {
            if (other?.Entries == null || ReferenceEquals(other, this))
                return;
            foreach (var entry in other.Entries)
                FetchEntries(entry, replaceExisting);
        }

        /// <summary>Adds entry; an entry for the same colour and scheme is replaced only when replaceExisting is set.</summary>
        public void FetchEntries(ToothColorSchemeLookupTableEntry entry, bool replaceExisting)
        {
            if (entry == null)
                return;
            int i = Entries.FindIndex(e => Same(e.ColorName, entry.ColorName, true) && Same(e.SchemeName, entry.SchemeName, true));
            if (i < 0)
                Entries.Add(entry);
            else if (replaceExisting)
                Entries[i] = entry;
        }

        /// <summary>
        /// How well material colour colorName matches tooth shade toothColorName: n - i for the i-th of n listed shades
        /// (the first listed ranks highest), the best over all entries of that colour; NaN when no entry lists the shade.
        /// </summary>
        public double GetMatching(string colorName, string toothColorName, bool ignoreCase)
        {
            double best = double.NaN;
            foreach (var entry in Entries)
            {
                if (!Same(entry.ColorName, colorName, ignoreCase) || entry.XmlMapsToString == null)
                    continue;
                string[] shades = entry.XmlMapsToString.Split(separators, StringSplitOptions.RemoveEmptyEntries);
                int i = Array.FindIndex(shades, s => Same(s, toothColorName, ignoreCase));
                if (i >= 0 && (double.IsNaN(best) || shades.Length - i > best))
                    best = shades.Length - i;
            }
            return best;
        }

        static bool Same(string a, string b, bool ignoreCase) =>
            string.Equals(a, b, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }
}
