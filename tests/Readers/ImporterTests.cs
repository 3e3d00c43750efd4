/*
 * Exercises CAMConstructionProvider.Load on single files and folders of CAM job formats, checking
 * the reader descriptor each job gets and the messages added to the ParseMessageCollection. It
 * also covers CAMMargin.WriteToFile and Utils.StringToVec3. ReaderTest supplies a one-facet ASCII
 * STL used as the mesh beside job files, and reduces each message to its key. Load returns null
 * and adds a critical message when a location cannot be resolved, and a folder load yields one
 * construction per job.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using DentalBaseDotNet;
using DentalNesting.DentalCAMReaders.Importer;
using Xunit;

namespace DentalNesting.Tests.Readers
{
    /// <summary>Helpers for the reader tests.</summary>
    internal static class ReaderTest
    {
        /// <summary>The translation keys of the messages (the stand-in translation gives the key, then the arguments).</summary>
        public static string[] Keys(IEnumerable<ParseMessage> messages) => messages.Select(m => m.Message.Split(' ')[0]).ToArray();

        /// <summary>A tiny ASCII STL with one facet.</summary>
        public const string Stl = "solid t\nfacet normal 0 0 1\nouter loop\nvertex 0 0 0\nvertex 1 0 0\nvertex 0 1 0\nendloop\nendfacet\nendsolid t\n";
    }

    public class ImporterTests
    {
        [Fact]
        public void LocationsThatCannotBeLoadedGiveACriticalMessage()
        {
            using (var files = new TestFiles())
            {
                var msgs = new ParseMessageCollection();
                // A null location, a missing file and an unknown extension each return null and
                // add one critical message, in that order.
                Assert.Null(CAMConstructionProvider.Load(null, msgs));
                Assert.Null(CAMConstructionProvider.Load(Path.Combine(files.Dir, "none.pts"), msgs));
                Assert.Null(CAMConstructionProvider.Load(files.Write("job.txt", "x"), msgs));
                Assert.Equal(new[] { "CAMReader.Load.NullArgument", "CAMReader.Load.LocationNotResolvable", "CAMReader.CannotResolveCAMProjectTypeFromExtension" }, ReaderTest.Keys(msgs));
                Assert.All(msgs, m => Assert.Equal(ParseMessageType.Critical, m.Type));
            }
        }

        [Fact]
        public void PolBesideItsMeshIsAJobOfItsOwn()
        {
            using (var files = new TestFiles())
            {
                string stl = files.Write("case.stl", ReaderTest.Stl);
                // The comma in 4,5 reads as 4.5. The Note text is not a point and gives one Error
                // message without failing the load.
                string pol = files.Write("case.pol", "<Margin11>\n1 2 3\n4,5 5 6\n</Margin11>\n<Note>text</Note>\n");
                var msgs = new ParseMessageCollection();
                var c = Assert.Single(CAMConstructionProvider.Load(pol, msgs));
                Assert.Equal((ParseMessageType.Error, "CAMJobReader.Vec3.CoordReadFailed text"), (Assert.Single(msgs).Type, msgs[0].Message));
                Assert.Equal("DWSPOL", c.CAMReaderDescriptor);
                var m = Assert.Single(c.Margins);
                // The margin keeps its tag name, gets tooth id -1 and type Preparation.
                Assert.Equal(("Margin11", -1, MarginType.Preparation), (m.Name, m.ToothId, m.Type));
                Assert.Equal(new[] { new Vec3(1, 2, 3), new Vec3(4.5, 5, 6) }, m.Points);
                var part = Assert.Single(c.Parts);
                // The same-name .stl becomes the part's Complete CAM file, and the part type is
                // Mixed.
                Assert.Equal(CAMPartType.Mixed, part.Type);
                Assert.Equal((CAMFileType.Complete, stl), (part.CAMFiles[0].Type, part.CAMFiles[0].FileName));
            }
        }

        [Fact]
        public void PolWithoutItsMeshIsTracedToItsCamProject()
        {
            using (var files = new TestFiles())
            {
                var msgs = new ParseMessageCollection();
                // Without a mesh, case_b12.pol is traced to case.cam with the _b12 suffix dropped.
                // The missing .cam gives FileNotFoundError naming that path, then
                // ResolveTo_cam_failed.
                Assert.Null(CAMConstructionProvider.Load(files.Write("case_b12.pol", ""), msgs));
                Assert.Equal(new[] { "CAMReader.FileNotFoundError", "CAMReader.Pol.ResolveTo_cam_failed" }, ReaderTest.Keys(msgs));
                Assert.Contains(Path.Combine(files.Dir, "case.cam"), msgs[0].Message);

                msgs.Clear();
                // Without the suffix, no .cam lookup is reported, and the empty .pol ends in
                // IncompleteData alone.
                Assert.Null(CAMConstructionProvider.Load(files.Write("case.pol", ""), msgs));
                Assert.Equal(new[] { "CAMReader.Load.IncompleteData" }, ReaderTest.Keys(msgs));

                // Once case.cam holds a minimal job block, the suffixed .pol loads as a WIZ4 job.
                files.Write("case.cam", "Job01\nJobname=J\nJobEnd\n");
                var c = Assert.Single(CAMConstructionProvider.Load(Path.Combine(files.Dir, "case_b12.pol"), msgs));
                Assert.Equal("WIZ4", c.CAMReaderDescriptor);
            }
        }

        [Fact]
        public void AscWithXmlClosingTagsIsReadAsAMarginFile()
        {
            using (var files = new TestFiles())
            {
                files.Write("job.stl", ReaderTest.Stl);
                var msgs = new ParseMessageCollection();
                // With a /M1 closing tag the .asc reads as DWSPOL, whereas the backslash form is
                // read as D3SASC in the folder load below.
                var c = Assert.Single(CAMConstructionProvider.Load(files.Write("job.asc", "<M1>\n0 0 1\n</M1>\n"), msgs));
                Assert.Equal("DWSPOL", c.CAMFileFormatDescriptor);
                Assert.Equal(new Vec3(0, 0, 1), Assert.Single(Assert.Single(c.Margins).Points));
            }
        }

        [Fact]
        public void AscWithoutItsSameNameMeshIsIncomplete()
        {
            using (var files = new TestFiles())
            {
                var msgs = new ParseMessageCollection();
                string asc = files.Write("job.asc", "<M1>\n0 0 1\n<\\M1>\n");
                // job_1.stl and job_2.stl do not count as the mesh of job.asc, so every load ends
                // in IncompleteData, three in all.
                Assert.Null(CAMConstructionProvider.Load(asc, msgs));
                files.Write("job_1.stl", ReaderTest.Stl);
                Assert.Null(CAMConstructionProvider.Load(asc, msgs));
                files.Write("job_2.stl", ReaderTest.Stl);
                Assert.Null(CAMConstructionProvider.Load(asc, msgs));
                Assert.Equal(Enumerable.Repeat("CAMReader.Load.IncompleteData", 3), ReaderTest.Keys(msgs));
            }
        }

        [Fact]
        public void InfThatNeitherReaderUnderstandsIsRefused()
        {
            using (var files = new TestFiles())
            {
                var msgs = new ParseMessageCollection();
                // Both the job reader and the CAM reader report that no WIZ job info was found.
                // The provider then adds CannotResolveProjectType, a critical message.
                Assert.Null(CAMConstructionProvider.Load(files.Write("case.inf", "[Other]\nx=1\n"), msgs));
                Assert.Equal(new[] { "CAMJobReader.WIZ.JobInfoNotFound", "CAMReader.WIZ.JobInfoNotFound", "CAMReader.CannotResolveProjectType" }, ReaderTest.Keys(msgs));
                Assert.True(msgs.HasCritical);
            }
        }

        [Fact]
        public void FolderLoadReadsEachJobOnce()
        {
            using (var files = new TestFiles())
            {
                string dir = files.Folder("jobs");
                // case.pts is one job and job.asc with job.stl another; job.stl is not read again
                // on its own. notes.txt is skipped without a message.
                File.WriteAllText(Path.Combine(dir, "case.pts"), "begin_11\n1 2 3\nend_11\n");
                File.WriteAllText(Path.Combine(dir, "job.asc"), "<M1>\n0 0 1\n<\\M1>\n");
                File.WriteAllText(Path.Combine(dir, "job.stl"), ReaderTest.Stl);
                File.WriteAllText(Path.Combine(dir, "notes.txt"), "x");
                var msgs = new ParseMessageCollection();
                var cs = CAMConstructionProvider.Load(dir, msgs);
                Assert.Equal(new[] { "D3SJOBPTS", "D3SASC" }, cs.Select(c => c.CAMFileFormatDescriptor));
                Assert.Empty(msgs);
            }
        }

        [Fact]
        public void MarginIsWrittenAsInvariantXyzLines()
        {
            using (var files = new TestFiles())
            {
                string dir = files.Folder("out");
                var culture = Thread.CurrentThread.CurrentCulture;
                // German culture uses a comma as the decimal separator, so the expected 1.5 shows
                // the writer ignores the thread culture.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                try
                {
                    new CAMMargin { Name = "m11", Points = new List<Vec3> { new Vec3(1.5, 2, -3), new Vec3(0, 0, 0.001) } }.WriteToFile(dir);
                    // A margin given no points still gets a file, left empty.
                    new CAMMargin { Name = "empty" }.WriteToFile(dir);
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = culture;
                }
                // Each margin is written to its Name plus .xyz, one point per line.
                Assert.Equal(new[] { "1.5 2 -3", "0 0 0.001" }, File.ReadAllLines(dir + "\\m11.xyz"));
                Assert.Equal("", File.ReadAllText(dir + "\\empty.xyz"));
            }
        }

        [Fact]
        public void PointLinesNeedThreeSpaceSeparatedNumbers()
        {
            // Runs of spaces count as one separator and a comma is a decimal point. A trailing
            // minus negates the number it follows, so 2.5- gives -2.5.
            Assert.True(Utils.StringToVec3("1,5  2.5- 3", out Vec3 v, out ParseMessage m));
            Assert.Equal((new Vec3(1.5, -2.5, 3), null), (v, m));
            // Two numbers, tabs or a non-number fail with Error; four numbers or a null line fail
            // with Warning. Every failure sets v to a NaN-or-infinite vector.
            foreach (var (line, type) in new[] { ("1 2", ParseMessageType.Error), ("1 2 3 4", ParseMessageType.Warning), ("1\t2\t3", ParseMessageType.Error), ("1 x 3", ParseMessageType.Error), (null, ParseMessageType.Warning) })
            {
                Assert.False(Utils.StringToVec3(line, out v, out m));
                Assert.True(v.isNaN_Or_Infinity);
                Assert.Equal(type, m.Type);
            }
        }
    }
}
