/*
 * Narrows a material block library to the entries that match a parsed blank info. Filtering only
 * happens when the blank info carries a height, shape id and material id; each block's material
 * descriptor is then checked for CAD-nesting use, exact height, material and shape match, an
 * optional color match and machine restrictions. Two optional passes, driven by application
 * settings, then prefer blocks with the exact color id or mandrel id, but keep the wider list when
 * no block has it. Parser produces the BlankInfo objects consumed here.
 */
using static DentalData.Config;
using System.Collections.Generic;
using System.Linq;

namespace DentalNesting.ProductCodeReaders.Mellenor
{
    public class BlankInfoHelper
    {

        /// <returns>returns true if more information is encoded within the blank info than just the productCode</returns>
        public static bool CanResolveItemFromInfo(BlankInfo blankInfo)
        {
            if (blankInfo == null)
            {
                return false;
            }

            // Height, shape id and material id are all required; color is optional. A bare product
            // code parsed without a data section fails this test.
            return blankInfo.Height.HasValue && !string.IsNullOrEmpty(blankInfo.ShapeId) && !string.IsNullOrEmpty(blankInfo.MaterialId);
        }


        /// <summary>
        /// Returns the input unchanged for a null blank info, null when the info cannot resolve an
        /// item, and otherwise a new list.
        /// </summary>
        public static IEnumerable<MaterialBlockLibraryEntry> Filter(IEnumerable<MaterialBlockLibraryEntry> entriesToFilter, BlankInfo blankInfo, bool? inCADNesting, MachineDescriptor machineDescriptor)
        {
            if (blankInfo == null)
            {
                return entriesToFilter;
            }
            if (CanResolveItemFromInfo(blankInfo))
            {
                var filteredList = entriesToFilter.Where(block =>
                {
                    // Blocks whose material descriptor name the provider cannot resolve are
                    // dropped.
                    var mtd = Nesting.MaterialBlockTypeProvider.GetMaterialDescriptorByName(block.MaterialDescriptor);
                    if (mtd == null)
                    {
                        return false;
                    }
                    // With no CAD context (null) these checks are skipped. In CAD nesting,
                    // descriptors not marked UseForNestingInCAD are dropped; outside it, those
                    // marked UseOnlyForNestingInCAD are dropped; unset flags count as false.
                    if (inCADNesting.HasValue)
                    {
                        //Only use in CAD
                        if(mtd.UseOnlyForNestingInCAD.GetValueOrDefault(false))
                        {
                            if(!inCADNesting.Value)
                            {
                                return false;
                            }
                        }
                        //Not use in CAD
                        if (!mtd.UseForNestingInCAD.GetValueOrDefault(false))
                        {
                            if (inCADNesting.Value)
                            {
                                return false;
                            }
                        }
                    }

                    // Height must be exactly equal as nullable doubles; a descriptor without
                    // ProductCodeColorId matches any color, otherwise its color id must equal the
                    // blank's.
                    if (block.Height == blankInfo.Height &&
                        mtd.ProductCodeMaterialId == blankInfo.MaterialId &&
                        mtd.ProductCodeBlankShapeId == blankInfo.ShapeId && ((mtd.ProductCodeColorId == null) || (mtd.ProductCodeColorId == blankInfo.ColorId)))
                    {
                        // Machine restrictions apply only when a machine descriptor is supplied.
                        if (machineDescriptor != null && machineDescriptor.IsMaterialDescriptorSettingsForbidden(mtd))
                        {
                            return false;
                        }

                        if (!string.IsNullOrWhiteSpace(blankInfo.ColorId))
                        {
                            // The list-specific setting, when set, overrides the general
                            // color-filter setting.
                            if (ApplicationSettings.NestingMaterialBlockCreateBlankPrefillProductStringXMLFileTypeFilterColorIdInList.GetValueOrDefault(ApplicationSettings.NestingMaterialBlockCreateBlankPrefillProductStringXMLFileTypeFilterColorId))
                            {
                                // A block whose own color id differs is kept only if its
                                // descriptor's color list is null, empty or contains the requested
                                // color id.
                                if (block.ProductCodeColorId != blankInfo.ColorId) // the color id in the block does not match the color id of the blankInfo but maybe we need another block
                                {
                                    if (mtd.MaterialColorList != null && mtd.MaterialColorList.Count > 0)
                                    {
                                        // color id in MTD present
                                        bool mtdMatchesColorIdOfBlock = mtd.MaterialColorList.Any(x => x.ColorId == blankInfo.ColorId);
                                        if (!mtdMatchesColorIdOfBlock)
                                        {
                                            return false;
                                        }
                                    }
                                }
                            }
                        }

                        return true;
                    }
                    return false;
                }).ToList();

                // Narrowing pass: prefer blocks with exactly the requested color, but keep the
                // wider list if none has it. Example: blocks colored 01 and 02 with a request for
                // 02 leave only the 02 block; a request for 03 keeps both.
                if (!string.IsNullOrWhiteSpace(blankInfo.ColorId) && ApplicationSettings.NestingMaterialBlockCreateBlankPrefillProductStringXMLFileTypeFilterColorId)
                {
                    List<MaterialBlockLibraryEntry> colorIdFilteredList = filteredList.Where(block => block.ProductCodeColorId == blankInfo.ColorId).ToList();
                    if (colorIdFilteredList.Any())
                    {
                        filteredList = colorIdFilteredList;
                    }
                }

                // Same prefer-but-keep pass for the mandrel id taken from the library mapping
                // file.
                if (!string.IsNullOrWhiteSpace(blankInfo.ProductcodeRawFromLibraryMappingFile_MandrelId) && ApplicationSettings.NestingMaterialBlockCreateBlankPrefillProductStringXMLFileTypeFilterMandrelId)
                {
                    List<MaterialBlockLibraryEntry> mandrelIdFilteredList = filteredList.Where(block => block.MandrelID == blankInfo.ProductcodeRawFromLibraryMappingFile_MandrelId).ToList();
                    if (mandrelIdFilteredList.Any())
                    {
                        filteredList = mandrelIdFilteredList;
                    }
                }

                return filteredList;
            }
            // No information about material/shape -> do not filter
            return null;
        }
    }
}
