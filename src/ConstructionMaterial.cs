/*
 * Holds a serializable material record made of a short code, a display name and two color strings,
 * whose equality depends only on the short code. Equals, ==, != and GetHashCode all read
 * MaterialShort alone, so two records that differ only in display name or colors count as equal.
 */
namespace DentalNesting
{
    [System.Serializable]
    public struct ConstructionMaterial
    {
        /// <summary>
        /// The only field that equality and hashing read.
        /// </summary>
        public string _MaterialShort;
        public string _MaterialDisplayName;
        public string _MaterialColor;
        public string _MaterialColorSelection;

        #region NEW

        public ConstructionMaterial(string MaterialShort,
            string MaterialDisplayName,
            string MaterialColor,
            string MaterialColorSelection)
        {
            _MaterialShort = MaterialShort;
            _MaterialDisplayName = MaterialDisplayName;
            _MaterialColor = MaterialColor;
            _MaterialColorSelection = MaterialColorSelection;
        }

        public override bool Equals(object obj)
        {
            if (obj is ConstructionMaterial)
            {
                return this == (ConstructionMaterial)obj;
            }

            // A boxed value of any other type falls to ValueType.Equals, which returns false.
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // A null code hashes to 0, which is consistent with == treating two null codes as
            // equal.
            if (MaterialShort != null)
                return MaterialShort.GetHashCode();
            else
                return 0;
        }

        public static bool operator !=(ConstructionMaterial a, ConstructionMaterial b)
        {
            return !(a == b);
        }

        public static bool operator ==(ConstructionMaterial a, ConstructionMaterial b)
        {
            // Two null codes are equal, and a null code never equals a non-null one in either
            // order. The comparison is ordinal and case-sensitive, so "Zr" differs from "zr".
            if (a.MaterialShort == null)
                return (b.MaterialShort == null);
            else
                return a.MaterialShort.Equals(b.MaterialShort);
        }

        public string MaterialShort { get { return _MaterialShort; } }
        /// <summary>
        /// A null or empty display name falls back to the short code, so ("Zr", "") displays "Zr".
        /// </summary>
        public string MaterialDisplayName { get { return (!string.IsNullOrEmpty(_MaterialDisplayName)) ? _MaterialDisplayName : MaterialShort; } }        
        public string MaterialColor { get { return _MaterialColor; } }
        public string MaterialColorSelection { get { return _MaterialColorSelection; } }

        #endregion
    }
}
