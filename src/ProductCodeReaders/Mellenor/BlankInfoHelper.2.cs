/*
 * Checks whether a BlankInfo carries the height, shape id and material id needed to pick material
 * block library entries, and filters entries by those values.
 */
namespace DentalNesting.ProductCodeReaders.Mellenor;

public class BlankInfoHelper
{
	public static bool CanResolveItemFromInfo(BlankInfo blankInfo)
	{
		if (blankInfo == null)
			return false;
		return blankInfo.Height != null && !String.IsNullOrEmpty(blankInfo.ShapeId) && !String.IsNullOrEmpty(blankInfo.MaterialId);
	}
	public static IEnumerable<MaterialBlockLibraryEntry> Filter(IEnumerable<MaterialBlockLibraryEntry> entriesToFilter, BlankInfo blankInfo)
	{
		// A null blankInfo returns the input unfiltered, but incomplete info returns null below,
		// so callers must handle both results.
		if (blankInfo == null)
			return entriesToFilter;
		if (CanResolveItemFromInfo(blankInfo))
		{
			return entriesToFilter.Where(
				(block) =>
				{
					var descriptor = Nesting.MaterialBlockTypeProvider.GetMaterialDescriptorByName(block.MaterialDescriptor);
					if (descriptor == null)
						return false;
					// Heights use exact double equality; a descriptor without a color id matches
					// any color.
					return (block.Height == blankInfo.Height)
					&& (descriptor.ProductCodeMaterialId == blankInfo.MaterialId)
					&& (descriptor.ProductCodeBlankShapeId == blankInfo.ShapeId)
					&& ((descriptor.ProductCodeColorId == null) || (descriptor.ProductCodeColorId == blankInfo.ColorId));
				}
			);
		}
		return null;
	}
}
