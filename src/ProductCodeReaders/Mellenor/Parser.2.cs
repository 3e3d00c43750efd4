/*
 * Checks and decodes product-code strings into BlankInfo. A code is thirteen hyphen-ended groups
 * of five letters or digits, then three more, which is 81 characters, case-insensitive. It may be
 * followed by a "$...$" block of '#'-separated entries. Each entry has a one-letter key followed
 * by its value. CanBeAMatch only tests the format, while Parse also fills BlankInfo from the
 * recognized keys.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DentalNesting.ProductCodeReaders.Mellenor
{
  public class Parser
  {
    const string productCodeExpr = "([0-9a-z]{5}-){13}[0-9a-z]{3}";
    static readonly Regex _productCode = new Regex(string.Format("^{0}$", productCodeExpr), RegexOptions.IgnoreCase);
    /// <summary>
    /// The plain-data group needs at least one character, may not contain '$', and must be closed
    /// by a final '$' at the end of the string.
    /// </summary>
    static readonly Regex _productCodeWithPlainInfo = new Regex(string.Format("^(?<productCode>{0})\\$(?<plaindata>[^$]+)\\$$", productCodeExpr), RegexOptions.IgnoreCase);

    public static bool CanBeAMatch(string productCode)
    {
      if (string.IsNullOrEmpty(productCode)) return false;

      return _productCodeWithPlainInfo.IsMatch(productCode) || _productCode.IsMatch(productCode);
    }

    public static BlankInfo Parse(string productCode)
    {
      if (string.IsNullOrEmpty(productCode)) return null;

      Match match = null;
      // A bare code gives a BlankInfo with only Productcode set, and ScaleFactorDisplayType left
      // at its BlankInfo default.
      if (_productCode.IsMatch(productCode))
        return new BlankInfo() { Productcode = productCode, IsFromLibraryMappingOnly = false };
      if (_productCodeWithPlainInfo.IsMatch(productCode) == false)
        return null;

      match = _productCodeWithPlainInfo.Match(productCode);
      BlankInfo blankInfo = new BlankInfo();
      blankInfo.IsFromLibraryMappingOnly = false;
      blankInfo.ScaleFactorDisplayType = NestingScaleFactorDisplayType.Unknown;
      // match.Groups[0] is the complete match
      Group productCodeGroup = match.Groups["productCode"];
      if (productCodeGroup != null)
      {
        blankInfo.Productcode = productCodeGroup.Value;
      }
      else
      {
        // shouldn't happen
        return null;
      }
      Group plainData = match.Groups["plaindata"];

      if (plainData != null)
      {
        // RemoveEmptyEntries drops entries from "##" or a leading '#', so each remaining entry has
        // at least one character for the key. For example "I123#L45#H12,5" gives ArticleNr "123",
        // Lotnumber "45" and Height 12.5.
        string[] split = plainData.Value.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var propertyValuePair in split)
        {
          char propertyName = propertyValuePair[0];
          string propertyValue = propertyValuePair.Substring(1);
          switch (propertyName)
          {
            // These keys are accepted but ignored, so they do not show up as unknown properties.
            case 'D':
              break;
            case 'P':
              break;
            case 'W':
              break;
            case 'X':
              break;
            case 'Y':
              break;
            case 'I':
              blankInfo.ArticleNr = propertyValue;
              break;
            case 'L':
              blankInfo.Lotnumber = propertyValue;
              break;
            case 'B':
              blankInfo.MaterialDescription = propertyValue;
              break;
            case 'V':
              uint packagingQuantity = 1;
              // Zero or a non-numeric value is logged, and PackagingQuantity is left unchanged.
              if (uint.TryParse(propertyValue, out packagingQuantity) && packagingQuantity > 0)
                blankInfo.PackagingQuantity = packagingQuantity;
              else
                Trace.WriteLine("invalid packaging quantity value:" + propertyValue);
              break;
            case 'M':
              blankInfo.MaterialId = propertyValue;
              break;
            case 'H':
              double height = double.NaN;
              if (ConvertString2Double(propertyValue, out height))
                blankInfo.Height = height;
              else
                Trace.WriteLine("invalid double value " + propertyValue);
              break;
            case 'C':
              blankInfo.ColorId = propertyValue;
              break;
            case 'S':
              blankInfo.ShapeId = propertyValue;
              break;
            // ScaleFactorDisplayType changes to OEMCustomerFCode only when the factor parses;
            // otherwise it stays Unknown.
            case 'F':
              double Factor = double.NaN;
              if (ConvertString2Double(propertyValue, out Factor))
              {
                blankInfo.Factor = Factor;
                blankInfo.ScaleFactorDisplayType = NestingScaleFactorDisplayType.OEMCustomerFCode;
              }
              else
                Trace.WriteLine("invalid double value " + propertyValue);
              break;
            default:
              Trace.WriteLine("Unknown property" + propertyName);
              break;
          }
        }
      }
      return blankInfo;
    }

    /// <summary>
    /// Takes either ',' or '.' as the decimal separator, so "2,5" and "2.5" both give 2.5 under any
    /// system culture.
    /// </summary>
    static bool ConvertString2Double(string inputstring, out double parsedValue)
    {
      // always use Invariant Culture, accepting , as decimal separator
      inputstring = inputstring.Replace(",", ".");

      return double.TryParse(inputstring, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsedValue);
    }
  }
}
