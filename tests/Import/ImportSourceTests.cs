/*
 * Checks each source DataImport can read a reconstruction from: construction info, partial info,
 * 3OX orders, OBJ and NEST files with stored metadata, and external CAM STL projects. Configure
 * reloads the example's configuration and then overwrites the import permission switches in the
 * static Config.ApplicationSettings, with construction info always allowed. For that reason every
 * test calls it first, and the shared collection keeps these tests from running in parallel.
 * LoadWithInfo reaches DataImport's private loader by reflection. Results are read back from mesh
 * metadata under indexed keys such as SubObject_TypeString_1.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using DentalBaseDotNet;
using DentalData;
using DentalNesting.DentalCAMReaders.CAMReader3OX;
using DentalNesting.DentalCAMReaders.Importer;
using DentalNesting.Tests.Readers;
using DentalNesting.Tests.Start;
using Xunit;

namespace DentalNesting.Tests.Import
{
    /// <summary>
    /// Import into the nesting (issue 6), per source: the step DataImport.ImportReconstruction takes for each source
    /// before its own body, which names WPF types and is not run here.
    /// </summary>
    [Collection("Nesting statics")]
    public class ImportSourceTests
    {
        /// <summary>
        /// Resolved beside the compiled test assembly, like the other test classes.
        /// </summary>
        static readonly string ConfigFolder = Path.Combine(Path.GetDirectoryName(typeof(ImportSourceTests).Assembly.Location), "config");

        /// <summary>
        /// Construction info import is always on here, and every call rewrites the other four
        /// switches, so a switch set by one test does not carry into the next. An empty camTypes
        /// string means no CAM reader is listed.
        /// </summary>
        static void Configure(bool external = false, bool partial = false, bool threeOx = false, string camTypes = "")
        {
            DentalNestingExample.Program.Configure(ConfigFolder);
            var s = Config.ApplicationSettings;
            s.NestingConstructionInfoImportAllowed = true;
            s.NestingExternalSTLImportAllowed = external;
            s.NestingPartialInfoImportAllowed = partial;
            s.Nesting3OXImportAllowed = threeOx;
            s.NestingExternalSTLDataImportTypesAllowed = camTypes;
        }

        /// <summary>The loader ImportReconstruction calls for construction, partial and 3OX info (private; called as ImportTests does).</summary>
        internal static Reconstruction LoadWithInfo(Nesting nesting, string mesh, out bool invalid, ConstructionInfoFileXML.ConstuctionInfo ci = null)
        {
            // The third element is the loader's by-ref invalid flag. Reflection writes by-ref
            // results back into this array, which is why args[2] is read after Invoke.
            var args = new object[] { nesting, mesh, false, ci };
            // The method is found by its name as a string, so renaming it makes GetMethod return
            // null and this line throw at run time.
            var rec = (Reconstruction)typeof(DataImport).GetMethod("TryLoadFileWithConstructionInfoDataForReconstruction", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            invalid = (bool)args[2];
            return rec;
        }

        /// <summary>The crown of StartTests with its info stored as .partialInfo instead of .constructionInfo.</summary>
        static string WritePartialCrown(string dir)
        {
            string crown = StartTests.WriteCrown(dir);
            // The rename needs the .constructionInfo file that WriteCrown wrote beside the mesh,
            // and File.Move throws if that file is missing.
            File.Move(Path.ChangeExtension(crown, ".constructionInfo"), Path.ChangeExtension(crown, ".partialInfo"));
            return crown;
        }

        [Fact]
        public void StlWithPartialInfoGetsItsSubObjectsFromThePartialInfoReader()
        {
            Configure(partial: true);
            using (var files = new TestFiles())
            using (var nesting = DentalNestingExample.Program.CreateNesting(TextWriter.Null))
            {
                string crown = WritePartialCrown(files.Dir);
                // The partial info is first read directly, to show it lists crown_16.stl before
                // the loader uses it.
                Assert.Equal("crown_16.stl", DentalHelperLib.PartialInfoFileReader.LoadExistingConstructionInfo(Path.ChangeExtension(crown, ".partialInfo"), true).ConstructionFileList.Single().Filename);
                Reconstruction rec = LoadWithInfo(nesting, crown, out bool invalid);
                Assert.False(invalid);
                // Two sub-objects result: index 1 is the crown for tooth 16, and index 0 carries
                // the 16-point preparation margin.
                Assert.Equal(2, rec.GetMeshData_Int("SubObject_Count"));
                Assert.Equal(("CROWN", 16), (rec.GetMeshData_String("SubObject_TypeString_1"), rec.GetMeshData_Int("SubObject_ToothNumber_1")));
                Assert.Equal(16, rec.GetMeshData_PointArray("SubObject_MarginPreparation_0").Count);
            }
        }

        [Fact]
        public void PartialInfoIsPassedOverWithoutItsPermission()
        {
            Configure(partial: false);
            using (var files = new TestFiles())
            using (var nesting = DentalNestingExample.Program.CreateNesting(TextWriter.Null))
            {
                // Without the partial switch the loader returns null, and it does not treat the
                // file as invalid info.
                Assert.Null(LoadWithInfo(nesting, WritePartialCrown(files.Dir), out bool invalid));
                Assert.False(invalid);
            }
        }

        [Fact]
        public void StlWithA3oxOrderIsLoadedThroughTheOrdersConstructionInfo()
        {
            Configure(threeOx: true);
            using (var files = new TestFiles())
            using (var nesting = DentalNestingExample.Program.CreateNesting(TextWriter.Null))
            {
                string crown = StartTests.WriteCrown(files.Dir);
                // With the construction info deleted, only the order can describe the mesh.
                File.Delete(Path.ChangeExtension(crown, ".constructionInfo"));
                // The order gives number 42 and lists crown_16.stl and crown_16.pts as the CAM
                // files of one crown element.
                files.Write("crown.3ox", "<OrderExchangeMessage xmlns=\"http://schemas.3shape.com/3OX/OrderInterface/2011/01\" version=\"1\"><Command><AddOrderRequest><Order>"
                    + "<OrderID>0f8fad5b-d9cb-469f-a165-70867728950e</OrderID><InnerOrder><RestorationOrder><OrderInfo><ThreeShapeOrderNo>42</ThreeShapeOrderNo></OrderInfo><ModelElements>"
                    + "<ModelElement><ModelElementIndex>0</ModelElementIndex><DisplayName>Crown</DisplayName><TypeIDs><TypeID><UNN>3</UNN><TypeClass>Crown</TypeClass></TypeID></TypeIDs>"
                    + "<CAMFiles><CAMFile path=\"crown_16.stl\"/><CAMFile path=\"crown_16.pts\"/></CAMFiles></ModelElement>"
                    + "</ModelElements></RestorationOrder></InnerOrder></Order></AddOrderRequest></Command></OrderExchangeMessage>");
                // Writes 8 points on a circle of radius 5 in the plane z = 0, with at most three
                // decimals. For example, i = 1 gives "3.536 3.536 0". Replacing ',' with '.' keeps
                // the output the same under cultures that use a decimal comma.
                files.Write("crown_16.pts", "begin_3\n" + string.Concat(Enumerable.Range(0, 8).Select(i => $"{5 * System.Math.Cos(i * System.Math.PI / 4):0.###} {5 * System.Math.Sin(i * System.Math.PI / 4):0.###} 0\n".Replace(',', '.'))) + "end_3\n");

                var ci = ConstructionInfoImportFrom3OX.ImportAsConstuctionInfoForConstruction(crown);
                // The order number becomes the project name, and the info is tagged with the 3OX
                // import type.
                Assert.Equal(("42", "3OXImport"), (ci.ProjectName, ci.XmlLoaderConstructionInfoImportType));
                Reconstruction rec = LoadWithInfo(nesting, crown, out bool invalid, ci);
                Assert.False(invalid);
                // "?? 0" turns a missing count into a failed assert rather than a null conversion.
                int count = rec.GetMeshData_Int("SubObject_Count") ?? 0;
                Assert.True(count > 0);
                // All sub-objects are searched instead of a fixed index.
                Assert.Contains("3OXImport", Enumerable.Range(0, count).Select(i => rec.GetMeshData_String("SubObject_DataImportType_" + i)));
                Assert.Contains(16, Enumerable.Range(0, count).Select(i => rec.GetMeshData_Int("SubObject_ToothNumber_" + i)));
            }
        }

        [Fact]
        public void WithoutAnOrderNamingIt3oxGivesNoConstructionInfo()
        {
            Configure(threeOx: true);
            using (var files = new TestFiles())
            {
                string stl = files.Write("case_11.stl", ReaderTest.Stl);
                // With no .3ox beside it, the STL gives null. A .3ox that does not describe this
                // STL gives null as well.
                Assert.Null(ConstructionInfoImportFrom3OX.ImportAsConstuctionInfoForConstruction(stl));
                files.Write("other.3ox", "<x/>");
                Assert.Null(ConstructionInfoImportFrom3OX.ImportAsConstuctionInfoForConstruction(stl));
            }
        }

        [Fact]
        public void ObjAndNestFilesBringTheirSubObjectMetadataAlong()
        {
            Configure();
            using (var files = new TestFiles())
            using (var nesting = DentalNestingExample.Program.CreateNesting(TextWriter.Null))
            using (var saved = LoadWithInfo(nesting, StartTests.WriteCrown(files.Dir), out _))
            {
                // Each format is saved from the loaded crown and read back through the plain
                // Reconstruction constructor.
                foreach (string ext in new[] { ".obj", ".nest" })
                {
                    string file = Path.Combine(files.Dir, "part" + ext);
                    // The extension must also be one the material block library lists as
                    // supported.
                    Assert.Contains(ext, MaterialBlockLibrary.SupportedFileExtensionsLowerCase);
                    Assert.Equal(RetVal.OK, saved.SaveToFile(0, file));
                    // The reading ImportReconstruction does first for its own formats.
                    using (var rec = new Reconstruction(nesting, file, false))
                    {
                        // The triangle count and the sub-object metadata must survive the save and
                        // the reload.
                        Assert.Equal(saved.TriangleCount, rec.TriangleCount);
                        Assert.Equal(2, rec.GetMeshData_Int("SubObject_Count"));
                        Assert.Equal(("CROWN", "Zirconia"), (rec.GetMeshData_String("SubObject_TypeString_1"), rec.GetMeshData_String("SubObject_MaterialNameCAD_1")));
                        Assert.Equal(16, rec.GetMeshData_PointArray("SubObject_MarginPreparation_0").Count);
                    }
                }
            }
        }

        [Fact]
        public void AMeshWithoutCountGetsItFromItsSubObjectKeysAndABareMeshHasNone()
        {
            Configure();
            using (var files = new TestFiles())
            using (var nesting = DentalNestingExample.Program.CreateNesting(TextWriter.Null))
            {
                string obj = Path.Combine(files.Dir, "part.obj");
                using (var vo = new ViewerObject(null, files.Write("t.stl", ReaderTest.Stl)))
                {
                    // Only index 2 is set, with no count. On reload the count comes out as 3, one
                    // past the highest index found.
                    vo.SetMeshData_String("SubObject_TypeString_2", "CROWN");
                    Assert.Equal(RetVal.OK, vo.SaveToFile(0, obj));
                }
                using (var rec = new Reconstruction(nesting, obj, false))
                    Assert.Equal(3, rec.GetMeshData_Int("SubObject_Count"));
                // Without external STL import, ImportReconstruction drops such a mesh for want of a count.
                using (var rec = new Reconstruction(nesting, files.Write("bare.stl", ReaderTest.Stl), false))
                    Assert.Null(rec.GetMeshData_Int("SubObject_Count"));
            }
        }

        [Fact]
        public void ExternalCamStlIsReadThroughItsProjectAndMarginFile()
        {
            // "DWS*" is a pattern, so it allows the "DWSPOL" reader found for this project.
            Configure(external: true, camTypes: "DWS*");
            using (var files = new TestFiles())
            {
                string stl = files.Write("job.stl", ReaderTest.Stl);
                // The margin file shares the STL's base name. Its Margin11 block of three points
                // becomes a single preparation margin with 3 points.
                files.Write("job.asc", "<Margin11>\n0 0 0\n1 0 0\n0 1 0\n</Margin11>\n");
                var msgs = new ParseMessageCollection();
                // Assert.Single requires exactly one construction, and the message collection must
                // stay empty.
                var cc = Assert.Single(CAMConstructionProvider.Load(stl, msgs));
                Assert.Empty(msgs);
                Assert.True(DataImport.DataCAMReaderDescriptorAllowed(cc.CAMReaderDescriptor));
                Assert.Equal(("DWSPOL", 3, DentalCAMReaders.Importer.MarginType.Preparation), (cc.CAMReaderDescriptor, cc.Margins.Single().Points.Count, cc.Margins[0].Type));
                // The part's only CAM file is the STL that was passed in.
                Assert.Equal(stl, cc.Parts.Single().CAMFiles.Single().FileName);
            }
        }

        [Fact]
        public void CamStlWithoutItsProjectGivesNothingAndOnlyListedReadersAreAllowed()
        {
            // The allowed readers form a semicolon-separated list, and "d3s" matches "D3S"
            // regardless of case.
            Configure(external: true, camTypes: "WIZ4;d3s");
            using (var files = new TestFiles())
            {
                var msgs = new ParseMessageCollection();
                // Without the project files beside it, the STL yields null and no parse message.
                Assert.Null(CAMConstructionProvider.Load(files.Write("lone.stl", ReaderTest.Stl), msgs));
                Assert.Empty(msgs);
                Assert.True(DataImport.DataCAMReaderDescriptorAllowed("D3S"));
                Assert.False(DataImport.DataCAMReaderDescriptorAllowed("DWSPOL"));
                // An empty descriptor is never allowed.
                Assert.False(DataImport.DataCAMReaderDescriptorAllowed(""));
                // Calling Configure again resets the reader list to empty, so WIZ4 is refused
                // afterwards.
                Configure(external: true);
                Assert.False(DataImport.DataCAMReaderDescriptorAllowed("WIZ4"));
            }
        }
    }
}
