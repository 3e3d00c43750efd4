/*
 * Reads .hdpp XML part descriptions, both through CAMReaderHDPP.Read and through
 * CAMConstructionProvider.Load. The result is a CAM construction with blank data, one denture
 * part, margins with axes, and construction axes. The helpers wrap a given restoration element in
 * a Part with fixed creator and blank data, and build margins from a type, an optional direction
 * and a point list. Whether a lone .stl beside an .hdpp is read through it depends on
 * NestingDataImportAllowHDPP, which the tests restore in finally blocks.
 */
using System.IO;
using System.Linq;
using DentalBaseDotNet;
using DentalNesting.DentalCAMReaders.CAMReaderHDPP;
using DentalNesting.DentalCAMReaders.Importer;
using Xunit;

namespace DentalNesting.Tests.Readers
{
    public class HDPPReaderTests
    {
        /// <summary>
        /// creator supplies software manufacturer and version; partdata supplies blank name, map,
        /// cover and material.
        /// </summary>
        static string Part(string restauration) =>
            "<Part><creator><system>Sys</system><version>2.0</version></creator>" + restauration
            + "<partdata><blanktype map=\"m1\">Blank98</blanktype><covertype>C</covertype><material>PMMA</material></partdata></Part>";

        static string Margin(string type, string direction, params string[] points) =>
            $"<margin type=\"{type}\">{direction}<points>" + string.Concat(points.Select(p => $"<p>{p}</p>")) + "</points></margin>";

        [Fact]
        public void HdppGivesADenturePartWithMarginsAndAxes()
        {
            using (var files = new TestFiles())
            {
                // The baseplate point 1x5 0 0 cannot be read, so that margin keeps two points.
                // TeethShell's 0 4,5 0 shows a comma read as a decimal point.
                string hdpp = files.Write("case.hdpp", Part("<restauration type=\"dpm\"><direction>0 0 1</direction><secondarydirection>1 0 0</secondarydirection>"
                    + Margin("baseplate", "<direction>0 1 0</direction>", "0 0 0", "2 0 0", "1x5 0 0") + Margin("TeethShell", "", "0 4,5 0")
                    + Margin("alveolarridge", "", "9 9 9") + "</restauration>"));
                var msgs = new ParseMessageCollection();
                var c = Assert.Single(CAMConstructionProvider.Load(hdpp, msgs));
                Assert.Empty(msgs);
                // The format descriptor is HDDP1, and the project name is the file name without
                // extension.
                Assert.Equal(("HDDP1", "case", "Sys", "2.0"), (c.CAMFileFormatDescriptor, c.CAMProjectFileName, c.SoftwareManufacturer, c.SoftwareVersion));
                Assert.Equal(("Blank98", "m1", "C", "PMMA"), (c.BlankName, c.BlankMap, c.BlankCoverName, c.BlankMaterial));
                var part = Assert.Single(c.Parts);
                // The single part has id 1, type PreformBlankDenture, and one CAM file: the hdpp
                // path with .stl in place of .hdpp.
                Assert.Equal((1, CAMPartType.PreformBlankDenture, Path.ChangeExtension(hdpp, ".stl")), (part.Id, part.Type, part.CAMFiles.Single().FileName));
                Assert.Equal(new[] { (MarginType.ProstheticBasePlate, 2), (MarginType.ProstheticTeethShell, 1), (MarginType.ProstheticAlveolarRidge, 1) }, c.Margins.Select(m => (m.Type, m.Points.Count)));
                // Each margin gets one axis from the centre of its points along the restoration
                // direction 0 0 1, even the baseplate with its own 0 1 0. For example, baseplate
                // points (0,0,0) and (2,0,0) give (1,0,0) to (1,0,1).
                Assert.Equal(new[] { (new Vec3(1, 0, 0), new Vec3(1, 0, 1)), (new Vec3(0, 4.5, 0), new Vec3(0, 4.5, 1)), (new Vec3(9, 9, 9), new Vec3(9, 9, 10)) },
                    c.Margins.Select(m => (m.Axes.Single().SourcePoint, m.Axes[0].TargetPoint)));
                // Only the alveolar ridge axis is marked NotAMillingAxis; the others leave it
                // null.
                Assert.Equal(new bool?[] { null, null, true }, c.Margins.Select(m => m.Axes[0].NotAMillingAxis));
                // The centre is the mean of the four read points: x (0+2+0+9)/4 = 2.75, y
                // (0+0+4.5+9)/4 = 3.375, z 9/4 = 2.25. Both construction axes start there.
                var centre = new Vec3(2.75, 3.375, 2.25);
                Assert.Equal(new[] { ("Direction", centre, centre + new Vec3(0, 0, 1)), ("SecondaryDirection", centre, centre + new Vec3(1, 0, 0)) },
                    c.Axes.Select(a => (a.Id, a.SourcePoint, a.TargetPoint)));
            }
        }

        [Fact]
        public void MarginDirectionIsUsedWithoutARestorationDirection()
        {
            using (var files = new TestFiles())
            {
                // Without a restoration direction, each margin uses its own: 0 1 0 gives an axis
                // to (0,1,0) from the origin, while a zero direction gives no axis. No
                // construction axes are made, and an empty type reads as Undefined.
                string hdpp = files.Write("case.hdpp", Part("<restauration>" + Margin("", "<direction>0 1 0</direction>", "0 0 0") + Margin("", "<direction>0 0 0</direction>", "1 1 1") + "</restauration>"));
                var c = Assert.Single(CAMConstructionProvider.Load(hdpp, new ParseMessageCollection()));
                Assert.Equal(new[] { 1, 0 }, c.Margins.Select(m => m.Axes.Count));
                Assert.Equal((MarginType.Undefined, new Vec3(0, 1, 0)), (c.Margins[0].Type, c.Margins[0].Axes[0].TargetPoint));
                Assert.Empty(c.Axes);
            }
        }

        // In a folder import a critical message from an earlier file does not stop a later mesh from loading its job.
        [Fact]
        public void FolderLoadKeepsLaterJobsAfterACriticalFile()
        {
            using (var files = new TestFiles())
            {
                string dir = files.Folder("jobs");
                // The backslash closing tag and the missing job.stl make lone.asc end in
                // IncompleteData. case.stl is read through case.hdpp, not as a job of its own.
                File.WriteAllText(Path.Combine(dir, "lone.asc"), "<M1>\n0 0 1\n<\\M1>\n");
                File.WriteAllText(Path.Combine(dir, "case.hdpp"), Part("<restauration/>"));
                File.WriteAllText(Path.Combine(dir, "case.stl"), ReaderTest.Stl);
                var settings = DentalData.Config.ApplicationSettings;
                bool allowed = settings.NestingDataImportAllowHDPP;
                try
                {
                    settings.NestingDataImportAllowHDPP = true;
                    var msgs = new ParseMessageCollection();
                    Assert.Equal("HDDP1", Assert.Single(CAMConstructionProvider.Load(dir, msgs)).CAMFileFormatDescriptor);
                    // IncompleteData is the only message, yet the HDPP job is still returned.
                    Assert.Equal(new[] { "CAMReader.Load.IncompleteData" }, ReaderTest.Keys(msgs));
                }
                finally
                {
                    settings.NestingDataImportAllowHDPP = allowed;
                }
            }
        }

        [Fact]
        public void StlBesideAnHdppIsLoadedThroughItOnlyWhenAllowed()
        {
            using (var files = new TestFiles())
            {
                files.Write("case.hdpp", Part("<restauration/>"));
                string stl = files.Write("case.stl", ReaderTest.Stl);
                var settings = DentalData.Config.ApplicationSettings;
                bool allowed = settings.NestingDataImportAllowHDPP;
                try
                {
                    var msgs = new ParseMessageCollection();
                    settings.NestingDataImportAllowHDPP = false;
                    // With the setting off, the .stl alone returns null without adding a message,
                    // since msgs is still empty after the second load.
                    Assert.Null(CAMConstructionProvider.Load(stl, msgs));
                    settings.NestingDataImportAllowHDPP = true;
                    var c = Assert.Single(CAMConstructionProvider.Load(stl, msgs));
                    // When allowed, the part refers to the given .stl itself.
                    Assert.Equal(stl, c.Parts.Single().CAMFiles.Single().FileName);
                    Assert.Empty(msgs);
                }
                finally
                {
                    settings.NestingDataImportAllowHDPP = allowed;
                }
            }
        }

        [Fact]
        public void BrokenOrEmptyHdppGivesNoConstruction()
        {
            using (var files = new TestFiles())
            {
                // Read takes the collection by ref; starting from null, it creates one to hold the
                // XML error.
                ParseMessageCollection msgs = null;
                Assert.Null(CAMReaderHDPP.Read(files.Write("broken.hdpp", "<Part><creator>"), ref msgs));
                Assert.Equal((ParseMessageType.Critical, "XML-Read-Error"), (Assert.Single(msgs).Type, msgs[0].Message));
                // A Part without content gives an empty result, not null. A missing file gives
                // null. Neither adds a message, so the XML error stays the only one.
                Assert.Empty(CAMReaderHDPP.Read(files.Write("empty.hdpp", "<Part/>"), ref msgs));
                Assert.Null(CAMReaderHDPP.Read(Path.Combine(files.Dir, "none.hdpp"), ref msgs));
                Assert.Single(msgs);
            }
        }
    }
}
