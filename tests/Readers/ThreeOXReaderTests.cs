/*
 * Covers importing a .3ox order. The tests load the order, list the CAM files its model elements
 * name, and find the order that names a given mesh. They also turn the order into a
 * ConstuctionInfo with files, teeth, .pts margins and implant data from ImplantDirectionPosition
 * XML files. Tooth UNN values from the order come out as FDI numbers, for example 8 as 11 and 9 as
 * 21. Problems are collected as text in XmlLoaderImportWarnings instead of failing the import.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using ConstructionInfoFileXML;
using DentalBaseDotNet;
using DentalData;
using DentalNesting.DentalCAMReaders.CAMReader3OX;
using Xunit;

namespace DentalNesting.Tests.Readers
{
    public class ThreeOXReaderTests
    {
        /// <summary>
        /// OrderID is a new GUID on each call, and orderNo becomes the ThreeShapeOrderNo.
        /// </summary>
        static string Order(string orderNo, params string[] elements) =>
            "<OrderExchangeMessage xmlns=\"http://schemas.3shape.com/3OX/OrderInterface/2011/01\" version=\"1\"><Command><AddOrderRequest><Order>"
            + $"<OrderID>{Guid.NewGuid()}</OrderID><InnerOrder><RestorationOrder><OrderInfo><ThreeShapeOrderNo>{orderNo}</ThreeShapeOrderNo></OrderInfo>"
            + "<ModelElements>" + string.Concat(elements) + "</ModelElements></RestorationOrder></InnerOrder></Order></AddOrderRequest></Command></OrderExchangeMessage>";

        /// <summary>
        /// Every element gets index 3. A null teeth argument leaves TypeIDs out, and more adds
        /// extra elements such as ModelHeight or ModelFileName.
        /// </summary>
        static string Element(string teeth, string camFiles, string more = "") =>
            $"<ModelElement><ModelElementIndex>3</ModelElementIndex><DisplayName>Part</DisplayName>{more}"
            + (teeth == null ? "" : $"<TypeIDs>{teeth}</TypeIDs>") + $"<CAMFiles>{camFiles}</CAMFiles></ModelElement>";

        static string Cam(params string[] paths) => string.Concat(paths.Select(p => $"<CAMFile path=\"{p}\"/>"));

        static string Tooth(int unn, string typeClass, string more = "") => $"<TypeID><UNN>{unn}</UNN><TypeClass>{typeClass}</TypeClass>{more}</TypeID>";

        /// <summary>
        /// Invariant formatting keeps a dot in coordinates whatever the thread culture is.
        /// </summary>
        static string V(string tag, double x, double y, double z) => string.Format(CultureInfo.InvariantCulture, "<{0} x=\"{1}\" y=\"{2}\" z=\"{3}\"/>", tag, x, y, z);

        /// <summary>A .pts block of six points around (0, 0, z) for the tooth UNN.</summary>
        static string Pts(int unn, double z, int count = 6) =>
            $"begin_{unn}\n" + string.Concat(Enumerable.Range(0, count).Select(i => string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}\n", i % 2, i / 2, z))) + $"end_{unn}\n";

        /// <summary>Writes Order.3ox with the model element and the construction Order.stl, and imports it.</summary>
        static ConstuctionInfo Import(TestFiles files, string element)
        {
            // The import gets only the .stl path, and the order is found beside it.
            files.Write("Order.3ox", Order("42", element));
            return ConstructionInfoImportFrom3OX.ImportAsConstuctionInfoForConstruction(files.Write("Order.stl", ReaderTest.Stl));
        }

        [Fact]
        public void OrderListsItsMeshFilesBesideTheOrderFile()
        {
            using (var files = new TestFiles())
            {
                // CAMFile paths are reduced to file names beside the order file, and ModelFileName
                // serves an element without CAMFile entries. The .pts entry and the element
                // without TypeIDs add nothing to the result.
                string file = files.Write("Order1.3ox", Order("42",
                    Element(Tooth(8, "Crown"), Cam("/orig/Order1_8.stl", "Order1_8.pts", "Order1_8.ply")),
                    Element(Tooth(9, "Crown"), "", "<ModelFileName>/orig/Order1_9.obj</ModelFileName>"),
                    Element(null, Cam("Scan.stl"))));
                var order = ConstructionInfoImportFrom3OX.Load3OXFile(file);
                Assert.Equal(file, order.XmlLoaderFullFilePath);
                var found = ConstructionInfoImportFrom3OX.FindAllCAMFileNamesAndTheirSource(order);
                string[] names = { "Order1_8.stl", "Order1_8.ply", "Order1_9.obj" };
                Assert.Equal(names.Select(n => Path.Combine(files.Dir, n)), found.Select(f => f.Key));
                // Each value carries the model element (Item3) and its CAMFile entry (Item4).
                // Item4 keeps the original path and is null for a name taken from ModelFileName.
                Assert.Equal(new[] { 8, 8, 9 }, found.Select(f => f.Value.Item3.TypeIDs.TypeIDList[0].UNN));
                Assert.Equal("/orig/Order1_8.stl", found[0].Value.Item4.Path);
                Assert.Null(found[2].Value.Item4);
                // LoadFromFileNamesFrom3OX returns the same names, and an empty result rather than
                // null for a missing file.
                Assert.Equal(found.Select(f => f.Key), ConstructionInfoImportFrom3OX.LoadFileNamesFrom3OX(file, false));
                Assert.Empty(ConstructionInfoImportFrom3OX.LoadFileNamesFrom3OX(Path.Combine(files.Dir, "none.3ox"), false));
            }
        }

        [Fact]
        public void FilterByConstructionNameKeepsTheSameExtensionOnlyWhenItIsUnique()
        {
            using (var files = new TestFiles())
            {
                var order = ConstructionInfoImportFrom3OX.Load3OXFile(files.Write("Order1.3ox", Order("42",
                    Element(Tooth(8, "Crown"), Cam("Order1_8.stl", "Order1_8.ply", "Order1_9.stl")))));
                // Matching ignores folder and case, so x/order1_8.STL keeps only Order1_8.stl. No
                // listed file ends in .obj, so Order1_8.obj returns two names.
                Assert.Equal(new[] { Path.Combine(files.Dir, "Order1_8.stl") }, ConstructionInfoImportFrom3OX.FindAllCAMFileNames(order, @"x/order1_8.STL"));
                Assert.Equal(2, ConstructionInfoImportFrom3OX.FindAllCAMFileNames(order, "Order1_8.obj").Count);
            }
        }

        [Fact]
        public void FindsTheOrderThatNamesTheConstruction()
        {
            using (var files = new TestFiles())
            {
                files.Write("A.3ox", Order("1", Element(Tooth(8, "Crown"), Cam("Other.stl"))));
                // B.3ox is broken XML and A.3ox names a different file; the search still returns
                // Order1.3ox's path with its loaded order.
                files.Write("B.3ox", "<OrderExchangeMessage");
                string order = files.Write("Order1.3ox", Order("2", Element(Tooth(8, "Crown"), Cam("Order1_8.stl"))));
                var res = ConstructionInfoImportFrom3OX.FindAndLoad3OXForConstruction(files.Write("Order1_8.stl", ReaderTest.Stl)).Value;
                Assert.Equal((order, "2"), (res.Key, res.Value.OrderRequests[0].Order.InnerOrder.RestorationOrder.OrderInfo.ThreeShapeOrderNo));
                // A mesh that no order names gives null. So does Other.stl, which A.3ox names but
                // which was never written.
                Assert.Null(ConstructionInfoImportFrom3OX.FindAndLoad3OXForConstruction(files.Write("Lone.stl", ReaderTest.Stl)));
                Assert.Null(ConstructionInfoImportFrom3OX.FindAndLoad3OXForConstruction(Path.Combine(files.Dir, "Other.stl")));
            }
        }

        [Fact]
        public void ImportsTeethAndMarginAsConstructionInfo()
        {
            using (var files = new TestFiles())
            {
                // Material attributes, ModelHeight and DesignModule fill the file's material and
                // height and the info's ProductName. The lower insertion direction 0 0 -2 is
                // flipped and normalised to 0 0 1 for both the tooth axis and the bridge axis.
                files.Write("Order1.3ox", Order("42", Element(Tooth(8, "Crown", V("Position", 1, 2, 3) + V("InsertionDirLower", 0, 0, -2)), Cam("Order1_8.stl", "Order1_8.pts"),
                    "<ModelHeight>12.5</ModelHeight><DesignModule>DM</DesignModule><Material value=\"ZR\" displayName=\"Zirconia\" materialFamily=\"Ceramic\"/>")));
                files.Write("Order1_8.pts", Pts(8, 0));
                var info = ConstructionInfoImportFrom3OX.ImportAsConstuctionInfoForConstruction(files.Write("Order1_8.stl", ReaderTest.Stl));
                Assert.Equal(("42", "3OXImport", "", "DM"), (info.ProjectName, info.XmlLoaderConstructionInfoImportType, info.XmlLoaderImportWarnings, info.ProductName));
                var file = Assert.Single(info.ConstructionFileList);
                // The file index is ModelElementIndex 3, and this single crown gives part type
                // MergedPartMain.
                Assert.Equal(("Order1_8.stl", "MergedPartMain", 3, 12.5), (file.Filename, file.PartType, file.ConstructionFileIndex, file.Height));
                Assert.Equal(("ZR", "Zirconia", "Ceramic"), (file.Material, file.MaterialName, file.MaterialFamily));
                Assert.Equal(new[] { 11 }, file.ToothNumbers);
                Assert.Equal(new Vec3(0, 0, 1), file.AxisInsertionForBridge);
                var tooth = Assert.Single(info.Teeth);
                Assert.Equal((11, ReconstructionType.Crown, ImplantType.None), (tooth.Number, tooth.ReconstructionType, tooth.ImplantType));
                // Position gives the tooth centre, and the six points of Order1_8.pts become its
                // margin.
                Assert.Equal((new Vec3(0, 0, 1), new Vec3(1, 2, 3)), (tooth.Axis, tooth.Center));
                Assert.Equal(6, tooth.Margin.Count);
            }
        }

        [Fact]
        public void TaggedPtsFilesFillTheImplantCurves()
        {
            using (var files = new TestFiles())
            {
                files.Write("Order_8.pts", Pts(8, 0));
                files.Write("Order_AbutmentBase_8.pts", Pts(8, 1));
                files.Write("Order_BottomScrewHole_8.pts", Pts(8, 2));
                files.Write("Order_TopScrewHole_8.pts", Pts(8, 3));
                files.Write("Order_Outer_8.pts", Pts(8, 4));
                files.Write("Order_Bogus_8.pts", Pts(8, 5));
                files.Write("Order_9.pts", Pts(9, 6));
                var info = Import(files, Element(Tooth(8, "Abutment", V("InsertionDirUpper", 0, 0, 1)),
                    Cam("Order.stl", "Order_Outer_8.pts", "Order_Bogus_8.pts", "Order_8.pts", "Order_AbutmentBase_8.pts", "Order_BottomScrewHole_8.pts", "Order_TopScrewHole_8.pts", "Order_9.pts")));
                // An Abutment tooth gives part type ImplantIndividualized and AbutmentForCutback
                // on the tooth.
                Assert.Equal("ImplantIndividualized", info.ConstructionFileList[0].PartType);
                var t = info.Teeth.Single();
                Assert.Equal((ReconstructionType.AbutmentForCutback, ImplantType.AbutmentForCutBack, new Vec3(0, 0, 1)), (t.ReconstructionType, t.ImplantType, t.AxisAbutmentTop));
                // The untagged file fills Margin and the emergence profile, and AbutmentBase the
                // implant geometry. BottomScrewHole fills both screw curves below the top, and
                // TopScrewHole the top one. Outer, Bogus and the tooth-9 file leave no curve here
                // and no warning.
                Assert.Equal(new[] { 0.0, 0.0, 1.0, 2.0, 2.0, 3.0 }, new[] { t.Margin, t.MarginEmergenceProfile, t.MarginImplantGeometry, t.MarginScrewOnImplantGeometry, t.MarginScrewAboveAngulatedBend, t.MarginScrewOnTop }.Select(m => m[0].z));
                // With no Position, the centre is the mean of the Pts points
                // (0,0),(1,0),(0,1),(1,1),(0,2),(1,2) at z 0, which is (0.5, 1, 0).
                Assert.True(t.Center.isAlmostEqual_SinglePrecision(new Vec3(0.5, 1, 0)));
                Assert.Equal("", info.XmlLoaderImportWarnings);
            }
        }

        // A CAM file listed twice in a model element is imported once, not refused as a match that is not unique.
        [Fact]
        public void CamFileListedTwiceIsImportedOnce()
        {
            using (var files = new TestFiles())
            {
                var info = Import(files, Element(Tooth(8, "Crown"), Cam("Order.stl", "Order.stl")));
                Assert.Equal("Order.stl", Assert.Single(info.ConstructionFileList).Filename);
            }
        }

        [Fact]
        public void ImplantFileGivesTheImplantAxesOfTheOrderTeeth()
        {
            using (var files = new TestFiles())
            {
                // The implant file gives UNN 8 a coordinate frame, implant and screw directions
                // and positions, a base rotation angle and kit data.
                files.Write("ImplantDirectionPosition_8.xml", "<root><ToothIndex unn=\"8\">" + V("Xaxis", 1, 0, 0) + V("Yaxis", 0, 1, 0) + V("Zaxis", 0, 0, 1) + V("Position", 1, 1, 1)
                    + V("Direction", 0, 0, 1) + V("ScrewHoleDirection", 0, 0.6, 0.8) + V("ScrewHolePosition", 1, 1, 5) + "<BaseRotationAngle value=\"12.5\"/>"
                    + "<Kit><System value=\"S\"/><Name value=\"N\"/><ID value=\"id8\"/></Kit></ToothIndex></root>");
                var info = Import(files, Element(Tooth(8, "Abutment", "<Implant_AbutmentKitID>kit8</Implant_AbutmentKitID><Implant_GlobalImplantID>G</Implant_GlobalImplantID>"),
                    Cam("Order.stl", "ImplantDirectionPosition_8.xml")));
                var t = info.Teeth.Single();
                // AxisImplant comes from Direction; AxisScrew and ScrewCenter come from the
                // ScrewHole elements.
                Assert.Equal((new Vec3(0, 0, 1), new Vec3(0, 0.6, 0.8), new Vec3(1, 1, 5), (int?)1), (t.AxisImplant, t.AxisScrew, t.ScrewCenter, t.AngulatedScrewChannelType));
                var lib = t.ImplantLibraryCAMImportInformation;
                // ImplantSystem comes from the order's Implant_GlobalImplantID. The other values
                // come from Kit and BaseRotationAngle, not from Implant_AbutmentKitID.
                Assert.Equal(("id8", "S", "N", "G", 12.5), (lib.ID, lib.System, lib.Name, lib.ImplantSystem, lib.BaseRotationAngle));
                // The implant matrix is built from the X, Y and Z axes and Position.
                Assert.Equal(Matrix4.TransformationToCoordinateSystem(Vec3.AxisX, Vec3.AxisY, Vec3.AxisZ, new Vec3(1, 1, 1)), lib.ImplantMatrix);
                Assert.Equal("S : N : id8", t.ImplantLibraryEntryDescriptor);
                // The tooth has no insertion direction in the order, which adds this warning.
                Assert.Contains("3OXFileAxisInsertionNotFound", info.XmlLoaderImportWarnings);
            }
        }

        [Fact]
        public void ImplantFileWithoutOrderToothAndMissingPtsGiveWarnings()
        {
            using (var files = new TestFiles())
            {
                // UNN 20 is not a tooth of the order, which gives NoMatchingToothNumber.
                files.Write("ImplantDirectionPosition_8.xml", "<root><ToothIndex unn=\"20\">" + V("Direction", 0, 0, 1) + "</ToothIndex></root>");
                // An implant file that cannot be read is one more warning, not a failed import.
                files.Write("ImplantDirectionPosition_9.xml", "<root>");
                // Order.pts is listed but never written, so reading it gives PTSImportError and
                // the margin stays null.
                var info = Import(files, Element(Tooth(8, "Crown", V("InsertionDirLower", 0, 0, -1)), Cam("Order.stl", "Order.pts", "ImplantDirectionPosition_8.xml", "ImplantDirectionPosition_9.xml")));
                // Warnings are separated by newlines. Each key is the last dotted segment before
                // the opening parenthesis, and Distinct collapses repeats.
                Assert.Equal(new[] { "PTSImportError", "ImplantXmlImportError" },
                    info.XmlLoaderImportWarnings.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Select(w => w.Split('(')[0].Split('.').Last()).Distinct());
                Assert.Contains("NoMatchingToothNumber", info.XmlLoaderImportWarnings);
                Assert.Null(info.Teeth.Single().Margin);
            }
        }

        [Fact]
        public void BridgeInsertionAxisLeavesPonticsOut()
        {
            using (var files = new TestFiles())
            {
                // Tooth 8's lower 0 0 -1 flips to (0,0,1), and tooth 10's upper (0,0.6,0.8) is
                // kept. Their sum (0,0.6,1.8), normalised, is the bridge axis. The pontic's
                // flipped (1,0,0) is left out of it.
                var info = Import(files, Element(Tooth(8, "Crown", V("InsertionDirLower", 0, 0, -1)) + Tooth(9, "Pontic", V("InsertionDirLower", -1, 0, 0))
                    + Tooth(10, "Crown", V("InsertionDirUpper", 0, 0.6, 0.8)), Cam("Order.stl")));
                Assert.Equal(new[] { 11, 21, 22 }, info.Teeth.Select(t => t.Number));
                Assert.Equal(new[] { ReconstructionType.Crown, ReconstructionType.Pontic, ReconstructionType.Crown }, info.Teeth.Select(t => t.ReconstructionType).ToArray());
                var file = info.ConstructionFileList.Single();
                Assert.Equal("Crown", file.PartType);
                Assert.True(file.AxisInsertionForBridge.isAlmostEqual_SinglePrecision(new Vec3(0, 0.6, 1.8).GetNormalized()));
                Assert.Equal(new Vec3(1, 0, 0), info.Teeth[1].Axis);
            }
        }

        [Fact]
        public void SplintWithoutAxisFallsBackToZAndUnknownClassesAreReported()
        {
            using (var files = new TestFiles())
            {
                // Splints gives BiteSplint, and with no insertion direction every tooth axis falls
                // back to Z. Telescope is unknown and stored as ReconstructionType -1 with a
                // warning; an empty class gets its own warning.
                var info = Import(files, Element(Tooth(8, "Splints") + Tooth(9, "Telescope") + Tooth(10, ""), Cam("Order.stl")));
                Assert.Equal("BiteSplint", info.ConstructionFileList[0].PartType);
                Assert.All(info.Teeth, t => Assert.Equal(Vec3.AxisZ, t.Axis));
                Assert.Equal((ReconstructionType)(-1), info.Teeth[1].ReconstructionType);
                Assert.Contains("3OXFileUnknownTypeClass(FileName: \"Order.stl\", ToothUNN=21, TypeClass=Telescope)", info.XmlLoaderImportWarnings);
                Assert.Contains("3OXFileEmptyTypeClass(FileName: \"Order.stl\", ToothUNN=22)", info.XmlLoaderImportWarnings);
            }
        }

        [Fact]
        public void LinkedAndSettingMappedTypeClasses()
        {
            using (var files = new TestFiles())
            {
                var settings = Config.ApplicationSettings;
                // The setting is a semicolon list of type classes mapped to Crown, restored in
                // finally.
                string toCrown = settings.Nesting3OXImportClassTypeMapToCrown;
                try
                {
                    settings.Nesting3OXImportClassTypeMapToCrown = "Telescope;Cap";
                    // LinkTypeClass Bar turns Coping and Abutment into BarConnection, gives the
                    // abutment implant type Bar, and makes the part Link. Cap, listed in the
                    // setting, becomes Crown.
                    var info = Import(files, Element(Tooth(8, "Coping") + Tooth(9, "Cap") + Tooth(10, "Abutment"), Cam("Order.stl"), "<LinkTypeClass>Bar</LinkTypeClass>"));
                    Assert.Equal(new[] { ReconstructionType.BarConnection, ReconstructionType.Crown, ReconstructionType.BarConnection }, info.Teeth.Select(t => t.ReconstructionType).ToArray());
                    Assert.Equal(ImplantType.Bar, info.Teeth[2].ImplantType);
                    Assert.Equal("Link", info.ConstructionFileList[0].PartType);
                }
                finally
                {
                    settings.Nesting3OXImportClassTypeMapToCrown = toCrown;
                }
            }
        }
    }
}
