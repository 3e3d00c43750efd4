/*
 * Parses coordinate text into numbers and points without depending on the current culture, also
 * accepting a comma as the decimal mark. StringToVec3 splits a line on spaces and relies on
 * StringToDouble for each of exactly three values, reporting any failure through an out message
 * rather than throwing.
 */
using DentalBaseDotNet;
using DentalConfig;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace DentalNesting.DentalCAMReaders.Importer
{
    [SuppressMessage("Design", "CA1052:Static holder types should be Static or NotInheritable", Justification = "<Pending>")]
    public class Utils
    {
        /// <summary>
        /// Converts a string of three double values separated with space chars (' ') to an Vec3, if possible.
        /// </summary>
        /// <param name="stringValue"></param>
        /// <param name="vec3"></param>
        /// <returns></returns>
        public static bool StringToVec3(string stringValue, out Vec3 vec3, out ParseMessage message)
        {
            message = null;
            // On every false return vec3 stays Vec3.NaN and message is set; on success message is
            // null.
            vec3 = Vec3.NaN;
            if (stringValue == null)
            {
                message = new ParseMessage(ConfigBase.Translation["CAMReader.Vec3.EmptyString"], ParseMessageType.Warning);
                return false;
            }
            // Runs of spaces count as one separator, but tabs do not split, e.g. 1\t2 3 gives two
            // parts and fails.
            string[] parts = stringValue.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3)
            {
                message = new ParseMessage(ConfigBase.Translation.StringFormat("CAMJobReader.Vec3.CoordReadFailed", stringValue), ParseMessageType.Error);
                return false;
            }
            else if (parts.Length > 3)
            {
                // More than three values fails the same way as too few, but is reported only as a
                // Warning instead of an Error.
                message = new ParseMessage(ConfigBase.Translation.StringFormat("CAMJobReader.Vec3.CoordReadFailed", stringValue), ParseMessageType.Warning);
                return false;
            }

            double x = StringToDouble(parts[0]);
            double y = StringToDouble(parts[1]);
            double z = StringToDouble(parts[2]);
            // double.NaN.Equals(NaN) is true, unlike the == operator, so this spots a value that
            // did not parse, e.g. 1 x 3 fails on y.
            if (!double.NaN.Equals(x) && !double.NaN.Equals(y) && !double.NaN.Equals(z))
            {
                vec3 = new Vec3(x, y, z);
                return true;
            }
            else
            {
                message = new ParseMessage(ConfigBase.Translation.StringFormat("CAMJobReader.Vec3.CoordReadFailed", stringValue), ParseMessageType.Error);
                return false;
            }
        }

        /// <summary>
        /// Converts string to double value with CultureInfo.InvariantCulture format
        /// </summary>
        /// <param name="stringValue"></param>
        /// <returns></returns>
        public static double StringToDouble(string stringValue)
        {
            double resValue = double.NaN;
            if (!string.IsNullOrEmpty(stringValue))
            {
                // Every comma becomes a point, e.g. 1,5 parses as 1.5, while 1,234.5 becomes
                // 1.234.5 and fails to parse.
                stringValue = stringValue.Replace(",", ".");
            }

            // Null, empty or unparsable text gives NaN, which StringToVec3 treats as failure;
            // surrounding whitespace is allowed, and a trailing sign is accepted, e.g. 5- parses
            // as -5.
            if (!double.TryParse(stringValue, NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowTrailingSign | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingWhite, CultureInfo.InvariantCulture, out resValue))
            {
                return double.NaN;
            }
            return resValue;
        }
    }
}
