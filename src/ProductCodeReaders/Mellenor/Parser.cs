/*
 * Recognizes and parses blank product codes into BlankInfo objects. A code is thirteen groups of
 * five letters a-z or digits, each followed by a hyphen, plus a final group of three, 81
 * characters in all, matched case-insensitively; it may be followed by a data section enclosed in
 * $ signs. CanBeAMatch only tests the shape, while Parse also fills BlankInfo: a bare code sets
 * just the code, and a code with data also sets the fields keyed in that section. Decimal values
 * in the data are read with a dot or comma separator, independent of the OS locale.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;


namespace DentalNesting.ProductCodeReaders.Mellenor
{
    public class Parser
    {
        private const string productCodeExpr = "([0-9a-z]{5}-){13}[0-9a-z]{3}";

        private static readonly Regex _productCode = new Regex(string.Format("^{0}$", productCodeExpr), RegexOptions.IgnoreCase);


        /// <summary>
        /// Data section: one or more characters other than $, between a $ directly after the code
        /// and a final $, e.g. CODE$#H15.5#M01$. Named groups separate the code from the data.
        /// </summary>
        private static readonly Regex  _productCodeWithPlainInfo = new Regex(string.Format("^(?<productCode>{0})\\$(?<plaindata>[^$]+)\\$$", productCodeExpr), RegexOptions.IgnoreCase);



        public static bool CanBeAMatch(string productCode)
        {
            if (string.IsNullOrEmpty(productCode))
            { return false; }

            // Accepts either format; no fields are parsed here.
            return _productCodeWithPlainInfo.IsMatch(productCode) || _productCode.IsMatch(productCode);
        }

        public static BlankInfo Parse(string productCode)
        {
            if (string.IsNullOrEmpty(productCode))
            {
                return null;
            }

            Match match = null;

            // Bare code: only Productcode is set, so CanResolveItemFromInfo later returns false
            // for it.
            if (_productCode.IsMatch(productCode))
            {
                return new BlankInfo()
                {
                    Productcode = productCode,
                    IsFromLibraryMappingOnly = false
                };
            }

            if (_productCodeWithPlainInfo.IsMatch(productCode))
            {
                match = _productCodeWithPlainInfo.Match(productCode);
                var ret = new BlankInfo();
                ret.IsFromLibraryMappingOnly = false;
                // Starts as Unknown and switches to OEMCustomerFCode only when an F entry parses.
                ret.ScaleFactorDisplayType = NestingScaleFactorDisplayType.Unknown;
                var productcodeGroup = match.Groups["productCode"];
                if (productcodeGroup == null)
                {
                    return null;
                }
                ret.Productcode = productcodeGroup.Value;
                var plainDataGroup = match.Groups["plaindata"];
                if (plainDataGroup != null)
                {
                    // Entries are split on #; empty ones from leading or doubled # are removed,
                    // which keeps info[0] valid. The first character is the key, compared
                    // case-sensitively, and the rest is the value: #H15.5#M01 gives Height 15.5
                    // and MaterialId 01.
                    var infos = plainDataGroup.Value.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var info in infos)
                    {
                        char key = info[0];
                        var value = info.Substring(1);
                        switch (key)
                        {
                            // this feature is not implemented, we just recognize it but do not output any trace message.
                            case 'D':
                            case 'P':
                            case 'W':
                            case 'X':
                            case 'Y':

                                break;

                            // Text values are copied as-is; a repeated key overwrites the earlier
                            // value.
                            case 'I':
                                ret.ArticleNr = value;
                                break;
                            case 'L':
                                ret.Lotnumber = value;
                                break;
                            case 'B':
                                ret.MaterialDescription = value;
                                break;
                            case 'V':
                                // Zero or non-numeric quantities are only traced and leave
                                // PackagingQuantity untouched.
                                uint quantity = 1;

                                if (uint.TryParse(value, out quantity) && quantity > 0)
                                {
                                    ret.PackagingQuantity = quantity;
                                }
                                else
                                {
                                    Trace.WriteLine("invalid packaging quantity value:" + value);
                                }
                                break;
                            case 'M':
                                ret.MaterialId = value;
                                break;
                            case 'H':
                                double heightVal = double.NaN;
                                // A failed parse is only traced; Height then stays unset, so the
                                // blank cannot resolve a library item.
                                if (ConvertString2Double(value, out heightVal))
                                {
                                    ret.Height = heightVal;
                                }
                                else
                                {
                                    Trace.WriteLine("invalid double value " + value);
                                }
                                break;
                            case 'C':
                                ret.ColorId = value;
                                break;
                            case 'S':
                                ret.ShapeId = value;
                                break;
                            case 'F':
                                double scaleFactor = double.NaN;
                                if (ConvertString2Double(value, out scaleFactor))
                                {
                                    ret.Factor = scaleFactor;
                                    ret.ScaleFactorDisplayType = NestingScaleFactorDisplayType.OEMCustomerFCode;
                                }
                                else
                                {
                                    Trace.WriteLine("invalid double value " + value);
                                }
                                break;
                            // Unknown keys are traced and skipped, and parsing continues with the
                            // next entry.
                            default:
                                Trace.WriteLine("Unknown property" + key);
                                break;
                        }
                    }
                }
                return ret;
            }
            // Neither format matched, so there is no blank info.
            return null;
        }

        private static bool ConvertString2Double(string inputstring, out double parsedValue)
        {
            //FCode always uses dot as decimal separator, independent from OS Locale settings
            inputstring = inputstring.Replace(",", ".");
            // Commas become dots first, so 15,5 and 15.5 both parse as 15.5; NumberStyles.Float
            // allows a sign, exponent and surrounding whitespace but no thousands separators.
            return double.TryParse(inputstring, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedValue);

        }

    }
}
