/*
 * Holds what is known about one material blank read from a product code: ids, height, scale
 * factor, lot number and the raw codes from a library mapping file. ProductcodeOnly is true only
 * when a non-empty product code is set and height, factor, shape id and material id are all
 * absent.
 */
using static DentalBaseDotNet.DentalHelperLib;

namespace DentalNesting.ProductCodeReaders;

public class BlankInfo
{
	public string Productcode { get; set; }
	public string ArticleNr { get; set; }
	public double? Height { get; set; }
	public double? Factor { get; set; }
	public NestingScaleFactorDisplayType ScaleFactorDisplayType { get; set; }
	public string Lotnumber { get; set; }
	public string ShapeId { get; set; }
	public string MaterialDescription { get; set; }
	public string MaterialId { get; set; }
	public string ColorId { get; set; }
	/// <summary>
	/// Defaults to 1 when never assigned; the setter accepts any value, including 0.
	/// </summary>
	private uint _packagingQuantity = 1;
	public uint PackagingQuantity
	{
		get { return _packagingQuantity; }
		set { _packagingQuantity = value; }
	}
	public bool ProductcodeOnly
	{
		get
		{
			if (string.IsNullOrEmpty(Productcode))
				return false;
			if (Height != null)
				return false;
			if (Factor != null)
				return false;
			if (!string.IsNullOrEmpty(ShapeId))
				return false;
			if (!string.IsNullOrEmpty(MaterialId))
				return false;
			return true;
		}
	}

	public bool? IsFromLibraryMappingOnly = null;
	public string ProductcodeRawFromLibraryMappingFile = null;
	public string ProductcodeRawFromLibraryMappingFile_ItemNbrOEM = null;
	public string ProductcodeRawFromLibraryMappingFile_LICOEM = null;
	public string ProductcodeRawFromLibraryMappingFile_MandrelId = null;
}
