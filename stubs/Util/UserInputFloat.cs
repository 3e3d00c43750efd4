// Replacement for DentalBaseDotNet's UserInputFloat: numbers formatted as the user enters and reads them.
using System;
using System.Globalization;

namespace DentalBaseDotNet
{
    public static class UserInputFloat
    {
        /// <summary>
        /// value with digits decimals; with alwaysShowSign a '+' before positive values; in the current culture when
        /// userCulture is set, else invariant (for file names and interfaces).
        /// </summary>
        public static string ToString(double value, int digits, bool alwaysShowSign = false, bool userCulture = true)
        {
            var culture = userCulture ? CultureInfo.CurrentCulture : CultureInfo.InvariantCulture;
            string text = value.ToString("F" + Math.Max(0, digits), culture);
            return alwaysShowSign && value > 0 ? "+" + text : text;
        }
    }
}
