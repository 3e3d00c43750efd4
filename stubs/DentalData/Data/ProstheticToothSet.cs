// Replacement for the CAD's DentalData.ProstheticToothSet (the library of prefabricated denture tooth sets): a plain in-memory registry that the host or a test fills.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalData
{
    /// <summary>A set of prefabricated denture teeth.</summary>
    public class ProstheticToothSet
    {
        /// <summary>The known tooth sets; filled by the host.</summary>
        public static List<ProstheticToothSet> ToothSets { get; } = new List<ProstheticToothSet>();

        public string UniqueIdentifier { get; set; }
        public string ProstheticToothSetNameForDisplay { get; set; }

        /// <summary>The set with this identifier (ignoring case) among sets, or among ToothSets when sets is null; null if none.</summary>
        public static ProstheticToothSet GetToothSetByIdentifier(string identifier, IEnumerable<ProstheticToothSet> sets)
        {
            if (string.IsNullOrEmpty(identifier))
                return null;
            return (sets ?? ToothSets).FirstOrDefault(s => string.Equals(s?.UniqueIdentifier, identifier, StringComparison.OrdinalIgnoreCase));
        }
    }
}
