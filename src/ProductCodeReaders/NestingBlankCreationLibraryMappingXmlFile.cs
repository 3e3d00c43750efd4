using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

using DentalConfig;
using welnodor;

namespace DentalNesting.ProductCodeReaders;

public class NestingBlankCreationLibraryMappingXmlFileMaterial
{
	public string TypeId;
	public string TypeName;
	public string ClassId;
	public string ClassName;
	public string ColorId;
	public string ColorName;
}
public class NestingBlankCreationLibraryMappingXmlFileGeometry
{
	/// <summary>
	/// E.g. "A", long form
	/// </summary>
	public string ShapeId;
	/// <summary>
	/// E.g. "0020", short form
	/// </summary>
	public string ShapeName;
	public double Height;
	public double Area;
}
public class NestingBlankCreationLibraryMappingXmlFileBlank
{
	public string ItemId;
	/// <summary>
	/// the original order number which the manufacturer provided including alpha-numeric ProductCode, no double dashed string normalized order number
	/// </summary>
	public string ItemNbrRaw;
	/// <summary>
	/// the original order number matches ItemNbrRaw and is normalized (by removing dashses and leading zeroes), e.g. 73202202730'n10050 = 73202202730n10050
	/// </summary>
	public string ItemNbr;
	/// <summary>
	/// (besides the OEM id) The article number might also match an order number of the OEM (after we may have been appended an unique sequence number)
	/// </summary>
	public string ItemNbrOEM;
	public string Name;
	public string OemId;
	public string OemName;
	public string LICOEM;
	public NestingBlankCreationLibraryMappingXmlFileMaterial Material;
	public NestingBlankCreationLibraryMappingXmlFileGeometry Geometry;
}
/// <summary>
/// older versions do not denote ColorId and ColorName in said results
/// newer versions do no denote MaterialDescription and Height in said results
/// we support at all.
/// </summary>
[GenerateXmlSerializerIncludeAttribute(KnownAliases = new string[] { 
	"NestingBlankCreationXmlFile",
	"Blanks"
})]
[Serializable]
public class NestingBlankCreationLibraryMappingXmlFile
{
	// Groups: a letter plus three digits as LIC, the product code, one unit-of-measure digit, then
	// after the slash the date/lot part, with an optional trailing slash section. The last
	// character is also the checksum, so it lands inside dateAndLotNo.
	private const string hibcExpr = @"\+(?<LIC>[a-zA-Z][0-9]{3})(?<productCode>[a-zA-Z0-9]+)(?<unitofmeasurement>[0-9])\/(?<dateAndLotNo>[$+a-zA-Z0-9]+[-. %/]?)(\/.+)?";

	public bool? IsHIBC;

	public int? NestingMaterialBlockCreateBlankPrefillProductStringXMLFileType;

	// Returns null for null or blank input, false when the pattern or the checksum fails, true
	// otherwise. The input is trimmed first.
	public static bool? IsValidHIBCString(string str)
	{
		// synopsis / examples of a HIBC
		// "+E494T3607B/$1908137"
		// "+E4942402101/$$211216602"
		// "+L422B0103B/$2106604"

		if (string.IsNullOrWhiteSpace(str))
			return null;

		str = str.Trim();
		if (!_hibc.Match(str).Success)
			return false;

		if (!IsValidHIBCCheckChecksum(str))
			return false;
		return true;
	}

	/// <summary>
	/// The last digit is a checksum for the full string preceding it
	/// </summary>
	/// <see cref="https://stackoverflow.com/questions/12993894/barcode-hibc-lic-primary-message-and-secondary-message/13113921#13113921"/>
	/// <param name="str"></param>
	/// <returns></returns>
	public static bool IsValidHIBCCheckChecksum(string str)
	{
		if (string.IsNullOrEmpty(str))
			return false;
		return IsValidHIBCCheckChecksum(str, out _, out _);
	}
	/// <summary>
	/// The last digit is a checksum for the full string preceding it
	/// </summary>
	/// <see cref="https://stackoverflow.com/questions/12993894/barcode-hibc-lic-primary-message-and-secondary-message/13113921#13113921"/>
	/// <param name="str"></param>
	/// <returns></returns>
	public static bool IsValidHIBCCheckChecksum(string str, out char myCheckSum, out char expectedCheckSum)
	{
		// Throws on an empty string because the last index would be -1; the two-argument overload
		// guards against that, this one does not.
		char[] strChars = str.ToCharArray();
		char checksumChar = strChars[strChars.Length - 1];
		myCheckSum = checksumChar;
		// Placeholder value only; it is overwritten once the expected checksum is computed.
		expectedCheckSum = (char)~checksumChar;
		char[] hibcMsgChars = str.ToCharArray(0, strChars.Length - 1);
		int checksumExpected = 0;
		foreach (char hibcMsgChar in hibcMsgChars)
		{
			int hibcCharValue = 0;
			if (char.IsDigit(hibcMsgChar))
			{
				hibcCharValue = int.Parse(hibcMsgChar.ToString());
			}
			else if (char.IsLetter(hibcMsgChar))
			{
				// Gives A=10 through Z=35 for upper case. Lower case letters produce larger
				// values, so they count differently from upper case in the sum.
				hibcCharValue = (char)hibcMsgChar - 55;
			}
			else
			{
				switch (hibcMsgChar)
				{
					case '-':
						hibcCharValue = 36;
						break;
					case '.':
						hibcCharValue = 37;
						break;
					case ' ':
						hibcCharValue = 38;
						break;
					case '$':
						hibcCharValue = 39;
						break;
					case '/':
						hibcCharValue = 40;
						break;
					case '+':
						hibcCharValue = 41;
						break;
					case '%':
						hibcCharValue = 42;
						break;
					default:
						// Any character outside digits, letters and the seven symbols makes the
						// whole string invalid.
						return false; // invalid
				}
			}
			checksumExpected += hibcCharValue;
		}
		// Mod 43 sum: for "+A1" the sum is 41+10+1=52, and 52 % 43 = 9, so the check character
		// must be '9'.
		checksumExpected = checksumExpected % 43;
		if (checksumExpected < 0)
		{
			return false;
		}
		char checkValueExpected;
		if (checksumExpected < 10)
		{
			checkValueExpected = checksumExpected.ToString().ToCharArray()[0];
		}
		else if (checksumExpected < 36)
		{
			// Values 10..35 map back to 'A'..'Z', which mirrors the letter value above.
			checkValueExpected = (char)(checksumExpected + 55);
		}
		else if (checksumExpected == 36)
		{
			checkValueExpected = '-';
		}
		else if (checksumExpected == 37)
		{
			checkValueExpected = '.';
		}
		else if (checksumExpected == 38)
		{
			checkValueExpected = (' ');
		}
		else if (checksumExpected == 39)
		{
			checkValueExpected = ('$');
		}
		else if (checksumExpected == 40)
		{
			checkValueExpected = ('/');
		}
		else if (checksumExpected == 41)
		{
			checkValueExpected = ('+');
		}
		else if (checksumExpected == 42)
		{
			checkValueExpected = ('%');
		}
		else
		{
			return false;
		}
		expectedCheckSum = checkValueExpected;
		if (checksumChar != checkValueExpected)
			return false;
		return true;
	}

	/// <summary>
	/// Dictionary.Key equals BlankElement.ItemId, with ItemId most definitive
	/// </summary>
	[XmlIgnore]
	public Dictionary<string, NestingBlankCreationLibraryMappingXmlFileBlank> ItemIdToBlank =
		new Dictionary<string, NestingBlankCreationLibraryMappingXmlFileBlank>();
	/// <summary>
	/// Dictionary.Key equals BlankElement.ItemNbrRaw, with ItemNbrRaw second
	/// </summary>
	[XmlIgnore] public Dictionary<string, NestingBlankCreationLibraryMappingXmlFileBlank> ItemNbrRawToBlank =
		new Dictionary<string, NestingBlankCreationLibraryMappingXmlFileBlank>();
	/// <summary>
	/// Dictionary.Key equals BlankElement.ItemNbr, with ItemNbr third
	/// </summary>
	[XmlIgnore]
	public Dictionary<string, NestingBlankCreationLibraryMappingXmlFileBlank> ItemNbrToBlank =
		new Dictionary<string, NestingBlankCreationLibraryMappingXmlFileBlank>();
	/// <summary>
	/// Dictionary.Key equals BlankElement.ItemNbrOEM, with is uncleaned, uses a list for multiple matches
	/// </summary>
	[XmlIgnore]
	public Dictionary<string, List<NestingBlankCreationLibraryMappingXmlFileBlank>> ItemNbrOEMToBlank =
		new Dictionary<string, List<NestingBlankCreationLibraryMappingXmlFileBlank>>();

	/// <summary>
	/// callable by users in case reading won't execute LoadFromFile
	/// </summary>
	public void FillDictionaries()
	{
		// Later blanks with the same ItemId, ItemNbrRaw or ItemNbr overwrite earlier ones. Only
		// the OEM map keeps every duplicate. A blank with a null key in the first three fields
		// throws.
		foreach (var blank in this.Blanks)
		{
			ItemIdToBlank[blank.ItemId] = blank;
			ItemNbrRawToBlank[blank.ItemNbrRaw] = blank;
			ItemNbrToBlank[blank.ItemNbr] = blank;
			if (!string.IsNullOrWhiteSpace(blank.ItemNbrOEM))
			{
				List<NestingBlankCreationLibraryMappingXmlFileBlank> blankElements;
				if (!ItemNbrOEMToBlank.TryGetValue(blank.ItemNbrOEM, out blankElements))
				{
					blankElements = new List<NestingBlankCreationLibraryMappingXmlFileBlank>();
					ItemNbrOEMToBlank[blank.ItemNbrOEM] = blankElements;
				}
				blankElements.Add(blank);
			}
		}
	}

	/// <summary>
	/// Calls ParseHibcString and calls TryGetValue on the Dictionary members
	/// </summary>
	/// <returns>Returns a list of matched BlankElements (or null if hibc is not OK)</returns>
	public List<NestingBlankCreationLibraryMappingXmlFileBlank> FindBlankByHIBC(string hibc, bool? alsoCheckItemNmbrOem = null)
	{
		// A file-level type overrides the application setting. It decides whether the LIC-specific
		// lot number patterns are tried.
		var hibcInfo = NestingBlankCreationLibraryMappingXmlFile.ParseHibcString(hibc, NestingMaterialBlockCreateBlankPrefillProductStringXMLFileType ?? DentalData.Config.ApplicationSettings.NestingMaterialBlockCreateBlankPrefillProductStringXMLFileType);
		if (hibcInfo == null)
			return null;

		List<NestingBlankCreationLibraryMappingXmlFileBlank> result = new List<NestingBlankCreationLibraryMappingXmlFileBlank>();
		// Only the normalized ItemNbr map is looked up with the HIBC product code, not the raw or
		// ItemId maps.
		if (this.ItemNbrToBlank != null && this.ItemNbrToBlank.ContainsKey(hibcInfo.ItemNbr))
			result.Add(this.ItemNbrToBlank[hibcInfo.ItemNbr]);

		if (this.ItemNbrOEMToBlank != null
			&& (alsoCheckItemNmbrOem
				?? DentalData.Config.ApplicationSettings.NestingMaterialBlockCreateBlankPrefillProductStringXMLFileTypeConsiderItemNmbrOemToo))
		{
			List<NestingBlankCreationLibraryMappingXmlFileBlank> itemBlankMatches = null;
			if (this.ItemNbrOEMToBlank.TryGetValue(hibcInfo.ItemNbr, out itemBlankMatches))
			{
				foreach (var itemBlankMatch in itemBlankMatches)
				{
					if (itemBlankMatch.ItemNbrOEM == hibcInfo.ItemNbr)
					{
						// An OEM match counts when the entry names no LIC, or names the same LIC
						// as the barcode.
						if (string.IsNullOrWhiteSpace(itemBlankMatch.LICOEM) || itemBlankMatch.LICOEM == hibcInfo.LIC)
						{
							if (!result.Contains(itemBlankMatch))
								result.Add(itemBlankMatch);
						}
					}
				}
			}
		}
		// Empty (not null) when the string parsed as HIBC but nothing matched.
		return result;
	}
	/// <summary>
	/// checks the string on local grounds and then passes it to FindBlankByHIBC
	/// calls TryGetValue on the Dictionary members
	/// </summary>
	/// <returns>Returns a list of matched BlankElements (or null if hibc is not OK)</returns>
	public List<NestingBlankCreationLibraryMappingXmlFileBlank> FindBlankByFreeText(string freeText, bool? alsoCheckItemNmbrOem = null)
	{
		if (freeText == null)
			return null;
		freeText = freeText.Trim();
		if (string.IsNullOrWhiteSpace(freeText))
			return null;
		// The HIBC route is tried first; its result is used only when it found at least one blank,
		// otherwise the plain key lookups follow.
		var hibcMatchesInFreeText = FindBlankByHIBC(freeText, alsoCheckItemNmbrOem);
		if (hibcMatchesInFreeText != null && hibcMatchesInFreeText.Count > 0)
			return hibcMatchesInFreeText;

		NestingBlankCreationLibraryMappingXmlFileBlank blankElement = null;
		List<NestingBlankCreationLibraryMappingXmlFileBlank> result = new List<NestingBlankCreationLibraryMappingXmlFileBlank>();
		// note, the two calls can return the same element, hence its no else-branch
		if (ItemNbrToBlank.TryGetValue(freeText, out blankElement))
		{
			result.Add(blankElement);
		}
		// note, the two calls can return the same element, hence no else-branch
		if (ItemNbrRawToBlank.TryGetValue(freeText, out blankElement))
		{
			if (!result.Contains(blankElement))
				result.Add(blankElement);
		}
		// note, the three calls can return the same element, hence no else-branch
		if (ItemIdToBlank.TryGetValue(freeText, out blankElement))
		{
			if(!result.Contains(blankElement))
				result.Add(blankElement);
		}

		// OEM keys are used as stored, so only the trimmed input is compared, with no extra
		// normalization.
		if (alsoCheckItemNmbrOem ?? DentalData.Config.ApplicationSettings.NestingMaterialBlockCreateBlankPrefillProductStringXMLFileTypeConsiderItemNmbrOemToo)
		{
			if (ItemNbrOEMToBlank != null)
			{
				List<NestingBlankCreationLibraryMappingXmlFileBlank> itemBlankMatches = null;
				if (ItemNbrOEMToBlank.TryGetValue(freeText, out itemBlankMatches))
				{
					foreach (var itemBlankMatch in itemBlankMatches)
					{
						if (!result.Contains(itemBlankMatch))
							result.Add(itemBlankMatch);
					}
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Find blanks by the 4 criteria which can be read from OEM provided barcode values (header)
	/// We will do some back and forth trying to get the best match based on heuristics, not knowing what exact values match.
	/// </summary>
	/// <param name="ProductCodeBlankShapeID"></param>
	/// <param name="MaterialTypeID"></param>
	/// <param name="Height"></param>
	/// <param name="ColorID"></param>
	/// <param name="ArticleIdOrNull">if not null or whitespace or empty, this article ID will be used additionally to add some additional results</param>
	/// <returns>This function returns a new list instance always</returns>
	public List<NestingBlankCreationLibraryMappingXmlFileBlank> FindBlankInfosByNestingBlankCreationLibraryMappingXmlFileGeometry(
			string ProductCodeBlankShapeID,
		string MaterialTypeID,
		double Height,
		string ColorID,
		string ArticleIdOrNull)
	{
		var result = new List<NestingBlankCreationLibraryMappingXmlFileBlank>();
		if (Blanks == null || Blanks.Length == 0)
			return result;
		if (ProductCodeBlankShapeID != null)
			ProductCodeBlankShapeID = ProductCodeBlankShapeID.Trim();
		if (MaterialTypeID != null)
			MaterialTypeID = MaterialTypeID.Trim();
		if (ColorID != null)
			ColorID = ColorID.Trim();

		// we prefer to match the withgivenArticleId matches
		//	if nothing went wrong, there should be only one
		//  (if some other properties were wrong, there could possibly be some others, too)
		// otherwise, we will drop the article ID and try to use the other ones.
		// if... ... needed we will drop the color condition, too
		for (int resultCountInTheLastLoop = string.IsNullOrWhiteSpace(ArticleIdOrNull) ? 0 : 1; resultCountInTheLastLoop >= 0; resultCountInTheLastLoop--)
		{
			// first try with the color condition, then without it
			for (int resultIsColorEmptyInTheLastLoop = string.IsNullOrWhiteSpace(ColorID) ? 0 : 1; resultIsColorEmptyInTheLastLoop >= 0;
				 resultIsColorEmptyInTheLastLoop--)
			{
				foreach (var blankElement in Blanks)
				{
					// A null ShapeId only matches a blank whose Geometry or ShapeId is null.
					if (!string.Equals(blankElement.Geometry?.ShapeId, ProductCodeBlankShapeID, StringComparison.InvariantCultureIgnoreCase))
						continue;
					// Height is compared after rounding to one decimal, so 14.04 and 13.96 both
					// match a 14.0 entry. A NaN or non-positive height skips the check.
					if (!double.IsNaN(Height) && Height > 0)
					{
						double blankHeightRounded = Math.Round(blankElement.Geometry?.Height ?? 0, 1);
						if (Math.Round(Height, 1) != blankHeightRounded)
							continue;
					}
					if (!string.Equals(blankElement.Material?.TypeId, MaterialTypeID, StringComparison.InvariantCultureIgnoreCase))
						continue;
					if (resultIsColorEmptyInTheLastLoop > 0)
					{
						if (!string.Equals(blankElement.Material?.ColorId, ColorID, StringComparison.InvariantCultureIgnoreCase))
							continue;
					}

					// On the pass without an article id, every geometry and material match is
					// taken.
					if (resultCountInTheLastLoop == 0
						|| string.Equals(blankElement.ItemNbrRaw, ArticleIdOrNull, StringComparison.InvariantCultureIgnoreCase))
					{
						result.Add(blankElement);
					}
				}
				if (result.Count > 0)
				{
					return result;
				}
			}
		}
		return result;
	}
	/// <summary>
	/// Searches the mappings Dictionaries for ItemNbr key
	/// </summary>
	/// <param name="itemNbr"></param>
	/// <returns></returns>
	public bool ContainsItemNbr(string itemNbr, bool? alsoCheckItemNmbrOem = null)
	{
		if (string.IsNullOrEmpty(itemNbr))
			return false;
		itemNbr = itemNbr.Trim();
		if (ItemNbrToBlank.ContainsKey(itemNbr) || ItemNbrRawToBlank.ContainsKey(itemNbr))
			return true;
		if (ItemNbrOEMToBlank != null
			&& (alsoCheckItemNmbrOem
				?? DentalData.Config.ApplicationSettings.NestingMaterialBlockCreateBlankPrefillProductStringXMLFileTypeConsiderItemNmbrOemToo)
			&& ItemNbrOEMToBlank.ContainsKey(itemNbr))
			return true;
		return false;
	}
	/// <summary>
	/// Searches the mappings Dictionaries for ItemNbrOEMToBlank key
	/// </summary>
	/// <param name="itemNbr"></param>
	/// <returns></returns>
	public bool ContainsItemNbrOem(string itemNbr)
	{
		if (string.IsNullOrEmpty(itemNbr))
			return false;
		itemNbr = itemNbr.Trim();
		return ItemNbrOEMToBlank.ContainsKey(itemNbr);
	}

	/// <summary>
	/// Parses the values encoded in a HIBC barcode string.
	/// ///@see https://stackoverflow.com/questions/12993894/barcode-hibc-lic-primary-message-and-secondary-message/13113921#13113921
	/// The last digit is a checksum for the full string preceding it, see https://stackoverflow.com/questions/12993894/barcode-hibc-lic-primary-message-and-secondary-message/13113921#13113921
	/// </summary>
	/// <param name="hibc">the full string of the HIBC encoded barcode</param>
	/// <returns>a new instance of ParsedHibcInfo. If matching the input hibc string fails, the return value will be null.</returns>
	public static ParsedHibcInfo ParseHibcString(string hibc, int oemDataType)
	{
		if (string.IsNullOrWhiteSpace(hibc))
			return null;
		hibc = hibc.Trim();
		var match = _hibc.Match(hibc);
		if (!match.Success)
			return null;
		var exprGroup = match.Groups["productCode"];
		if (!IsValidRegexGroup(exprGroup))
			return null;
		ParsedHibcInfo result = new ParsedHibcInfo();
		result.ItemNbr = exprGroup.Value;
		var exprLIC = match.Groups["LIC"];
		if (IsValidRegexGroup(exprLIC))
		{
			result.LIC = exprLIC.Value;
		}
		var exprLotNo = match.Groups["dateAndLotNo"];
		if (IsValidRegexGroup(exprLotNo))
		{
			string dateAndLotNo = exprLotNo.Value;
			// The regex puts the checksum character at the end of dateAndLotNo when there is no
			// trailing slash section; it is cut off before the lot number patterns run.
			if (hibc.EndsWith(dateAndLotNo))
			{
				// this a "checkisum char, remove it from the string which gets parsed for obtaining the LotNo
				dateAndLotNo = dateAndLotNo.Substring(0, dateAndLotNo.Length - 1);
			}
			// LIC-specific patterns apply only to files of the AG type. The generic list is the
			// fallback when these yield nothing.
			Dictionary<string, List<string>> dateAndLotNoExprDictAG = ((oemDataType == FileType_AG) ? dateAndLotNoExprDependentOnLICAG : null);
			if (dateAndLotNoExprDictAG != null && result.LIC != null)
			{
				if (dateAndLotNoExprDictAG.ContainsKey(result.LIC))
				{
					result.LotNo = ParseHibcString_GetLotNo(dateAndLotNo, dateAndLotNoExprDictAG[result.LIC]);
				}
			}
			if (string.IsNullOrEmpty(result.LotNo))
			{
				result.LotNo = ParseHibcString_GetLotNo(dateAndLotNo, dateAndLotNoExpr);
			}
		}
		return result;
	}
	private static string ParseHibcString_GetLotNo(string dateAndLotNo, List<string> formatExpressions)
	{
		string result = null;
		foreach (var dateAndLotNoExpr in formatExpressions)
		{
			// Patterns are anchored to the whole string and tried in list order, so the first
			// pattern that gives a non-empty lotNo decides the result.
			Regex exprLotNo = new Regex(string.Format("^{0}$", dateAndLotNoExpr), RegexOptions.IgnoreCase);
			var dateMatch = exprLotNo.Match(dateAndLotNo);
			var exprDate = dateMatch.Groups["lotNo"];
			if (IsValidRegexGroup(exprDate))
			{
				result = exprDate.Value;
				break;
			}
		}
		return result;
	}
	private static bool IsValidRegexGroup(Group group)
	{
		return group != null && !string.IsNullOrEmpty(group.Value);
	}

	public BlankInfo GetBlankInfoFromNestingBlankCreationLibraryMappingXmlFileBlank(string hibcOrItemNbr, NestingBlankCreationLibraryMappingXmlFileBlank blank)
	{
		if (blank == null)
			return null;
		var blankInfo = new BlankInfo();
		// Can return null for free-text article numbers; the lot number and LIC below are then
		// left to the mapping data.
		var hibcInfo = NestingBlankCreationLibraryMappingXmlFile.ParseHibcString(hibcOrItemNbr, NestingMaterialBlockCreateBlankPrefillProductStringXMLFileType ?? DentalData.Config.ApplicationSettings.NestingMaterialBlockCreateBlankPrefillProductStringXMLFileType);

		//blankInfo.ArticleNr: no field
		blankInfo.Productcode = hibcOrItemNbr;
		//blankInfo.ScaleFactorDisplayType: no field
		blankInfo.MaterialDescription = blank.Name;
		if(!string.IsNullOrEmpty(hibcInfo?.LotNo))
			blankInfo.Lotnumber = hibcInfo.LotNo;
		if (blank.Material != null)
		{
			blankInfo.ColorId = blank.Material.ColorId;
			blankInfo.MaterialId = blank.Material.TypeId;
		}
		if (blank.Geometry != null)
		{
			blankInfo.Height = blank.Geometry.Height;
			blankInfo.ShapeId = blank.Geometry.ShapeId;
		}
		blankInfo.IsFromLibraryMappingOnly = true;
		// Zero marks the quantity as unknown for mapping-only results, replacing the default of 1.
		blankInfo.PackagingQuantity = 0;
		blankInfo.ProductcodeRawFromLibraryMappingFile = blank.ItemNbrRaw;
		blankInfo.ProductcodeRawFromLibraryMappingFile_ItemNbrOEM = blank.ItemNbrOEM;
		blankInfo.ProductcodeRawFromLibraryMappingFile_LICOEM = blank.LICOEM;
		if (!string.IsNullOrWhiteSpace(hibcInfo?.LIC))
		{
			// A LIC read from the barcode takes precedence over the LICOEM from the file.
			blankInfo.ProductcodeRawFromLibraryMappingFile_LICOEM = hibcInfo.LIC;
		}
		return blankInfo;
	}

	public static NestingBlankCreationLibraryMappingXmlFile LoadFromFile(int type, string fileName)
	{
		// AG files use "Blanks" as their root element name; other types use the class name.
		XmlSerializer serializer = ConfigBase.GetXmlSerializer(typeof(NestingBlankCreationLibraryMappingXmlFile), null, type == FileType_AG ? "Blanks" : "NestingBlankCreationLibraryMappingXmlFile");
		try
		{
			using (FileStream stream = File.OpenRead(fileName))
			{
				var mappingFile = serializer.Deserialize(stream) as NestingBlankCreationLibraryMappingXmlFile;
				if (mappingFile == null || mappingFile.Blanks == null)
					return null;
				// A type stored in the file must equal the requested type; a mismatch throws
				// inside the try and is reported, so null is returned.
				if (mappingFile.NestingMaterialBlockCreateBlankPrefillProductStringXMLFileType == null)
				{
					mappingFile.NestingMaterialBlockCreateBlankPrefillProductStringXMLFileType = type;
				}
				else if (mappingFile.NestingMaterialBlockCreateBlankPrefillProductStringXMLFileType.Value != type)
				{
					throw new DentalNestingConfigurationException("NestingMaterialBlockCreateBlankPrefillProductStringXMLFileType mismatch in " + fileName + " expected NestingMaterialBlockCreateBlankPrefillProductStringXMLFileType=" + type.ToString());
				}
				foreach (var blank in mappingFile.Blanks)
				{
					// In AG files, blanks without a LICOEM get LIC_AG, so the OEM lookup by LIC
					// can match them.
					if (type == FileType_AG && string.IsNullOrWhiteSpace(blank.LICOEM))
						blank.LICOEM = LIC_AG;
				}
				mappingFile.FillDictionaries();
				return mappingFile;
			}
		}
		catch (Exception ex)
		{
			// Every load failure is reported and yields null, never an exception to the caller.
			ErrorReporting.HandleException(new DentalNestingConfigurationException("Nesting error reading NestingBlankCreationLibraryMappingXmlFile file from:" + fileName, ex), false);
			return null;
		}
	}

	[XmlElement(ElementName = "Blank")]
	public NestingBlankCreationLibraryMappingXmlFileBlank[] Blanks;
	public static readonly int FileType_AG = 1;
	public static readonly string LIC_AG = "E494";
	private static readonly Regex _hibc = new Regex(string.Format("^{0}$",
			hibcExpr
		), RegexOptions.IgnoreCase);
	private static readonly List<string> dateAndLotNoExpr = new List<string>()
	{
		@"(\$)(?<lotNo>[a-zA-Z0-9]+)",
		@"(\$\$2)([0-9]{6})(?<lotNo>[a-zA-Z0-9]+)",
		@"(\$\$3)([0-9]{6})(?<lotNo>[a-zA-Z0-9]+)",
		@"(\$\$4)([0-9]{8})(?<lotNo>[a-zA-Z0-9]+)",
		@"(\$\$5)([0-9]{5})(?<lotNo>[a-zA-Z0-9]+)",
		@"(\$\$6)([0-9]{7})(?<lotNo>[a-zA-Z0-9]+)",
		@"(\$\$7)(?<lotNo>[a-zA-Z0-9]+)",
		@"(\$\$)([0-9]{4})(?<lotNo>[a-zA-Z0-9]+)",
		@"([0-9]{5})(?<lotNo>[a-zA-Z0-9]+)",
		@"(\$\+)(?<lotNo>[a-zA-Z0-9]+)",

		@"(\$\$2\+)([0-9]{6})(?<lotNo>[a-zA-Z0-9]+)",
		@"(\$\$3\+)([0-9]{6})(?<lotNo>[a-zA-Z0-9]+)",
		@"(\$\$4\+)([0-9]{8})(?<lotNo>[a-zA-Z0-9]+)",
		@"(\$\$5\+)([0-9]{5})(?<lotNo>[a-zA-Z0-9]+)",
		@"(\$\$6\+)([0-9]{7})(?<lotNo>[a-zA-Z0-9]+)",
		@"(\$\$\+)([0-9]{4})(?<lotNo>[a-zA-Z0-9]+)",
		@"(\+\$7\+)(?<lotNo>[a-zA-Z0-9]+)",

		// a catcher from an ad secondary message to grant to handle different manufacturers and barcode styles
		// e.g. "+.........../$$8201211202191234567AB/1"
		// e.g. "+E4942402101/$$211216602"
		// e.g. "+I423G0002/$$21506110884741"
		@"(\+\$\$8)([0-9]{2}2[0-9]{6})(?<lotNo>[a-zA-Z0-9]+)([a-zA-Z0-9]{2}(?<=))",
		@"(\+\$\$8)([0-9]{2}3[0-9]{6})(?<lotNo>[a-zA-Z0-9]+)([a-zA-Z0-9]{2}(?<=))",
		@"(\+\$\$8)([0-9]{2}4[0-9]{8})(?<lotNo>[a-zA-Z0-9]+)([a-zA-Z0-9]{2}(?<=))",
		@"(\+\$\$8)([0-9]{2}5[0-9]{5})(?<lotNo>[a-zA-Z0-9]+)([a-zA-Z0-9]{2}(?<=))",
		@"(\+\$\$8)([0-9]{2}6[0-9]{7})(?<lotNo>[a-zA-Z0-9]+)([a-zA-Z0-9]{2}(?<=))",
		@"(\+\$\$8)([0-9]{2}7)(?<lotNo>[a-zA-Z0-9]+)([a-zA-Z0-9]{2}(?<=))",

		// same series as the 3 following ones above, on as an unanalyzed pure version
		@"(\+\$\$8)([0-9]{6})(?<lotNo>[a-zA-Z0-9]+)([a-zA-Z0-9]{2}(?<=))",
		@"(\+\$\$8)([0-9]{5}2[0-9]{6})(?<lotNo>[a-zA-Z0-9]+)([a-zA-Z0-9]{2}(?<=))",
		@"(\+\$\$8)([0-9]{5}3[0-9]{6})(?<lotNo>[a-zA-Z0-9]+)([a-zA-Z0-9]{2}(?<=))",
		@"(\+\$\$8)([0-9]{5}4[0-9]{8})(?<lotNo>[a-zA-Z0-9]+)([a-zA-Z0-9]{2}(?<=))",
		@"(\+\$\$8)([0-9]{5}5[0-9]{5})(?<lotNo>[a-zA-Z0-9]+)([a-zA-Z0-9]{2}(?<=))",
		@"(\+\$\$8)([0-9]{5}6[0-9]{7})(?<lotNo>[a-zA-Z0-9]+)([a-zA-Z0-9]{2}(?<=))",
		@"(\+\$\$8)([0-9]{5}7)(?<lotNo>[a-zA-Z0-9]+)([a-zA-Z0-9]{2}(?<=))",
		@"(\+\$\$8)([0-9]{9})(?<lotNo>[a-zA-Z0-9]+)([a-zA-Z0-9]{2}(?<=))",
	};

	private static readonly Dictionary<string, List<string>> dateAndLotNoExprDependentOnLICAG =
		new Dictionary<string, List<string>>()
		{
			{
				LIC_AG,
				new List<string>()
				{
					@"(\$\$8)([0-9]{2}2[0-9]{6})(?<lotNo>[a-zA-Z0-9]+)",
					@"(\$\$8)([0-9]{2}3[0-9]{6})(?<lotNo>[a-zA-Z0-9]+)",
					@"(\$\$8)([0-9]{2}4[0-9]{8})(?<lotNo>[a-zA-Z0-9]+)",
					@"(\$\$8)([0-9]{2}5[0-9]{5})(?<lotNo>[a-zA-Z0-9]+)",
					@"(\$\$8)([0-9]{2}6[0-9]{7})(?<lotNo>[a-zA-Z0-9]+)",
					@"(\$\$8)([0-9]{2}7)(?<lotNo>[a-zA-Z0-9]+)",

					// same series as the 3 following ones above, on as an unanalyzed pure version
					@"(\$\$8)([0-9]{6})(?<lotNo>[a-zA-Z0-9]+)",
					@"(\$\$8)([0-9]{5}2[0-9]{6})(?<lotNo>[a-zA-Z0-9]+)",
					@"(\$\$8)([0-9]{5}3[0-9]{6})(?<lotNo>[a-zA-Z0-9]+)",
					@"(\$\$8)([0-9]{5}4[0-9]{8})(?<lotNo>[a-zA-Z0-9]+)",
					@"(\$\$8)([0-9]{5}5[0-9]{5})(?<lotNo>[a-zA-Z0-9]+)",
					@"(\$\$8)([0-9]{5}6[0-9]{7})(?<lotNo>[a-zA-Z0-9]+)",
					@"(\$\$8)([0-9]{5}7)(?<lotNo>[a-zA-Z0-9]+)",
					@"(\$\$8)([0-9]{9})(?<lotNo>[a-zA-Z0-9]+)"
				}
			}
		};


	public class ParsedHibcInfo
	{
		public string LIC;
		public string ItemNbr;
		public string LotNo;
	}
}
