/*
 * Loads a small blank mapping XML and looks its blanks up by an HIBC string, by free text and by
 * geometry. It also checks HIBC validation and the file-type check on load. The first argument of
 * LoadFromFile is the expected type: a file without a type element loads as type 0, a file
 * declaring type 0 loads only when 0 is asked for, and unparsable XML gives null.
 */
using DentalNesting.ProductCodeReaders;
using Xunit;

namespace DentalNesting.Tests.ProductCodes
{
    public class BlankMappingFileTests
    {
        /// <summary>
        /// id-1 is material ZR with colour A2, shape A and height 14. id-2 is material PM with an
        /// OEM item number, no colour, shape A and height 20. Raw item numbers keep a dash that
        /// ItemNbr drops.
        /// </summary>
        const string Xml = @"<?xml version=""1.0""?>
<NestingBlankCreationLibraryMappingXmlFile>
  <Blank><ItemId>id-1</ItemId><ItemNbrRaw>ZR-140</ItemNbrRaw><ItemNbr>ZR140</ItemNbr><Name>Zirconia 14</Name>
    <Material><TypeId>ZR</TypeId><ColorId>A2</ColorId></Material><Geometry><ShapeId>A</ShapeId><Height>14</Height></Geometry></Blank>
  <Blank><ItemId>id-2</ItemId><ItemNbrRaw>PM-200</ItemNbrRaw><ItemNbr>PM200</ItemNbr><ItemNbrOEM>OEM9</ItemNbrOEM><Name>PMMA 20</Name>
    <Material><TypeId>PM</TypeId></Material><Geometry><ShapeId>A</ShapeId><Height>20</Height></Geometry></Blank>
</NestingBlankCreationLibraryMappingXmlFile>";

        [Fact]
        public void FindsBlankByHibcAndByFreeText()
        {
            using (var files = new TestFiles())
            {
                var mapping = NestingBlankCreationLibraryMappingXmlFile.LoadFromFile(0, files.Write("map.xml", Xml));
                Assert.Equal(0, mapping.NestingMaterialBlockCreateBlankPrefillProductStringXMLFileType);

                // Only id-1's item number ZR140 appears before the slash. After the $ comes the
                // lot, and the last character is the check character.
                const string hibc = "+E494ZR1401/$LOT776";
                Assert.True(NestingBlankCreationLibraryMappingXmlFile.IsValidHIBCString(hibc));
                var byHibc = mapping.FindBlankByHIBC(hibc);
                Assert.Equal("id-1", Assert.Single(byHibc).ItemId);

                // The BlankInfo combines the matched blank's height with the lot LOT77 and the
                // leading E494 taken from the string itself.
                var info = mapping.GetBlankInfoFromNestingBlankCreationLibraryMappingXmlFileBlank(hibc, byHibc[0]);
                Assert.Equal("LOT77", info.Lotnumber);
                Assert.Equal("E494", info.ProductcodeRawFromLibraryMappingFile_LICOEM);
                Assert.Equal(14, info.Height);
                Assert.Equal(0u, info.PackagingQuantity);

                // Padded text still matches the raw item number PM-200. The OEM number matches
                // only when alsoCheckItemNmbrOem is true.
                Assert.Equal("id-2", Assert.Single(mapping.FindBlankByFreeText(" PM-200 ")).ItemId);
                Assert.Empty(mapping.FindBlankByFreeText("OEM9", alsoCheckItemNmbrOem: false));
                Assert.Equal("id-2", Assert.Single(mapping.FindBlankByFreeText("OEM9", alsoCheckItemNmbrOem: true)).ItemId);
                // Shape and material match regardless of case, and 13.96 is accepted for height
                // 14. Passing colour B1 still returns id-1, whose colour is A2.
                Assert.Equal("id-1", Assert.Single(mapping.FindBlankInfosByNestingBlankCreationLibraryMappingXmlFileGeometry("a", "zr", 13.96, "B1", null)).ItemId);
            }
        }

        [Fact]
        public void HibcWithWrongCheckCharacterIsRefused()
        {
            // Changing the check character from 6 to 7, or dropping the leading +, makes the
            // string invalid. Blank input gives null instead of false.
            Assert.False(NestingBlankCreationLibraryMappingXmlFile.IsValidHIBCString("+E494ZR1401/$LOT777"));
            Assert.False(NestingBlankCreationLibraryMappingXmlFile.IsValidHIBCString("E494ZR1401/$LOT776"));
            Assert.Null(NestingBlankCreationLibraryMappingXmlFile.IsValidHIBCString("  "));
        }

        // A check character that is one of the symbols - . space / % is accepted and not read into the lot number.
        [Fact]
        public void HibcWhoseCheckCharacterIsASymbolIsAccepted()
        {
            foreach (var (hibc, lot) in new[] { ("+E494ZR1401/$LOT10-", "LOT10"), ("+E494ZR1401/$LOT14/", "LOT14") })
            {
                Assert.True(NestingBlankCreationLibraryMappingXmlFile.IsValidHIBCString(hibc));
                Assert.Equal(lot, NestingBlankCreationLibraryMappingXmlFile.ParseHibcString(hibc, 0).LotNo);
            }
        }

        [Fact]
        public void FileOfAnotherTypeOrBrokenFileLoadsAsNull()
        {
            using (var files = new TestFiles())
            {
                // Replace inserts a type element holding 0 between the root start tag and the
                // first Blank.
                string typed = files.Write("typed.xml", Xml.Replace("File>\n  <Blank>",
                    "File><NestingMaterialBlockCreateBlankPrefillProductStringXMLFileType>0</NestingMaterialBlockCreateBlankPrefillProductStringXMLFileType><Blank>"));
                Assert.NotNull(NestingBlankCreationLibraryMappingXmlFile.LoadFromFile(0, typed));
                // Asked for as type 2, the same file loads as null because it declares type 0.
                Assert.Null(NestingBlankCreationLibraryMappingXmlFile.LoadFromFile(2, typed));
                Assert.Null(NestingBlankCreationLibraryMappingXmlFile.LoadFromFile(0, files.Write("broken.xml", "<Nesting")));
            }
        }
    }
}
