// Replacement for the maker's string and number helper extensions: ToStringInvariant and AppendToStringIfNotContainingAlready.
using System.Globalization;

namespace DentalHelperLib
{
    public static class NumberExtensions
    {
        /// <summary>The number in the invariant culture.</summary>
        public static string ToStringInvariant(this int value) => value.ToString(CultureInfo.InvariantCulture);
    }
}

namespace DentalConfig.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// text with item appended after separator, unless item is empty or already contained in text; an empty text
        /// gives item. "a, b".AppendToStringIfNotContainingAlready("c", ", ") gives "a, b, c".
        /// </summary>
        public static string AppendToStringIfNotContainingAlready(this string text, string item, string separator)
        {
            if (string.IsNullOrEmpty(item))
                return text;
            if (string.IsNullOrEmpty(text))
                return item;
            return text.Contains(item) ? text : text + separator + item;
        }
    }
}
