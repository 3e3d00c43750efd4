/*
 * Tests the D3S readers by writing small .pts, .asc, .inf, .xml and .stl inputs into a fresh
 * TestFiles folder and passing the entry file to CAMConstructionProvider.Load or
 * LoadImplantDirectionPositionFile. Each test then checks the returned constructions, their
 * margins and parts, and the keys or types of the messages collected in a ParseMessageCollection.
 * Load returns a list of constructions, or null when the whole file fails. The implant axis file
 * is found from the numeric suffix of the mesh or pts name, so tests that need axes name their
 * inputs with "_12". Every test disposes its folder, so no input is seen by another test.
 */
using System.IO;
using System.Linq;
using DentalBaseDotNet;
using DentalNesting.DentalCAMReaders.Importer;
using Xunit;

namespace DentalNesting.Tests.Readers
{
    public class D3SReaderTests
    {
        /// <summary>
        /// Builds one ToothIndex element with unit X and Y axes, a Z axis of (0, 0, z), position
        /// (1, 2, 3) and a Kit block. The kit text is a format string whose {0} takes unn, so
        /// Implant("21", -1) gives the name K21 and the ID id21. Passing an empty kit leaves the
        /// element with no Kit at all.
        /// </summary>
        static string Implant(string unn, double z, string kit = "<Kit><System value=\"S\"/><Name value=\"K{0}\"/><ID value=\"id{0}\"/></Kit>") =>
            $"<ToothIndex unn=\"{unn}\"><Xaxis x=\"1\" y=\"0\" z=\"0\"/><Yaxis x=\"0\" y=\"1\" z=\"0\"/><Zaxis x=\"0\" y=\"0\" z=\"{z}\"/>"
            + $"<Position x=\"1\" y=\"2\" z=\"3\"/>{string.Format(kit, unn)}</ToothIndex>";

        [Fact]
        public void PtsFileGivesOneMarginPerToothBlock()
        {
            using (var files = new TestFiles())
            {
                string dir = files.Folder("job");
                string pts = Path.Combine(dir, "case.pts");
                // The first line lies outside any block and yields neither a margin nor a message.
                // "4,5" reads as 4.5, "bad line" is skipped with one CoordReadFailed, begin_L has
                // no numeric id and gives no margin, and upper-case BEGIN_21/END_21 are accepted.
                File.WriteAllText(pts, "278;265\nbegin_11\n1 2 3\n4,5 5 6\nbad line\nend_11\nbegin_L\n7 8 9\nend_L\nBEGIN_21\n1 1 1\nEND_21\n");
                var msgs = new ParseMessageCollection();
                var c = Assert.Single(CAMConstructionProvider.Load(pts, msgs));
                // The construction takes its name from the pts file name without its extension.
                Assert.Equal(("D3S", "D3SJOBPTS", "case"), (c.CAMReaderDescriptor, c.CAMFileFormatDescriptor, c.Name));
                Assert.Equal(new[] { "11", "21" }, c.Margins.Select(m => m.Name));
                Assert.Equal(new[] { new Vec3(1, 2, 3), new Vec3(4.5, 5, 6) }, c.Margins[0].Points);
                Assert.Equal((21, MarginType.Preparation, 1), (c.Margins[1].ToothId, c.Margins[1].Type, c.Margins[1].Points.Count));
                // No ImplantDirectionPosition file exists here, so the margins carry no implant
                // axes.
                Assert.Null(c.Margins[0].ImplantAxes);
                // Only the blocks with numeric ids, 11 and 21, become possible tooth ids, in file
                // order.
                Assert.Equal(new[] { 11, 21 }, c.PossibleToothIds);
                var part = Assert.Single(c.Parts);
                // The single part points at the mesh with the pts file's base name in the same
                // folder, joined with a backslash.
                Assert.Equal((0, CAMPartType.Mixed, dir + "\\case.stl"), (part.Id, part.Type, part.CAMFiles.Single().FileName));
                Assert.Equal(new[] { "CAMJobReader.Vec3.CoordReadFailed" }, ReaderTest.Keys(msgs));
            }
        }

        [Fact]
        public void PtsBlockWithoutEndRunsToTheEndAndAnOversizedIdFailsTheFile()
        {
            using (var files = new TestFiles())
            {
                var msgs = new ParseMessageCollection();
                // Block 12 has no end line, so it runs to the end of the file. The begin_13 line
                // inside it is read as a coordinate line: it fails with one CoordReadFailed, and
                // both numeric lines stay in margin 12, giving 2 points.
                var c = Assert.Single(CAMConstructionProvider.Load(files.Write("open.pts", "begin_12\n1 2 3\nbegin_13\n4 5 6\n"), msgs));
                var m = Assert.Single(c.Margins);
                Assert.Equal(("12", 2), (m.Name, m.Points.Count));
                Assert.Equal(new[] { "CAMJobReader.Vec3.CoordReadFailed" }, ReaderTest.Keys(msgs));

                // The collection is reused, so it is cleared first; otherwise the earlier message
                // would break the single-message check.
                msgs.Clear();
                // 99999999999 is larger than int.MaxValue (2147483647), so the id cannot become a
                // tooth id. Load then returns null for the whole file and reports a single
                // Critical ParseError.
                Assert.Null(CAMConstructionProvider.Load(files.Write("big.pts", "begin_99999999999\n1 2 3\nend_99999999999\n"), msgs));
                Assert.Equal(ParseMessageType.Critical, Assert.Single(msgs).Type);
                Assert.Equal("CAMReader.ParseError", ReaderTest.Keys(msgs)[0]);
            }
        }

        [Fact]
        public void PtsMarginsTakeTheImplantAxesOfTheirToothOrElseTheFirst()
        {
            using (var files = new TestFiles())
            {
                // The axis file's "_12" suffix matches that of case_12.pts. It lists teeth 11 and
                // 21, with a Z axis of +1 for tooth 11 and -1 for tooth 21.
                string axes = files.Write("ImplantDirectionPosition_12.xml", "<root>" + Implant("11", 1) + Implant("21", -1) + "</root>");
                string pts = files.Write("case_12.pts", "begin_21\n0 0 0\nend_21\nbegin_11\n0 0 0\nend_11\nbegin_31\n0 0 0\nend_31\n");
                var c = Assert.Single(CAMConstructionProvider.Load(pts, new ParseMessageCollection()));
                // Margins 21 and 11 find their own entries. Margin 31 has no entry and takes the
                // first one in the file, tooth 11, so the kit names are K21, K11, K11.
                Assert.Equal(new[] { "K21", "K11", "K11" }, c.Margins.Select(m => m.ImplantAxes.ImplantKITName));
                var a = c.Margins[0].ImplantAxes;
                // For tooth 21, z = -1 gives an AxisZ of (0, 0, -1). The position comes from the
                // XML, and the import file name is the axis file's path.
                Assert.Equal((new Vec3(0, 0, -1), new Vec3(1, 2, 3), "id21", axes), (a.AxisZ, a.Position, a.ImplantKITID, a.ImplantAxesImportFileName));
                // The descriptor joins the kit's System, Name and ID values in that order.
                Assert.Equal("D3SKit[System=S,Name=K21,ID=id21]", a.ImplantDescriptor);
            }
        }

        [Fact]
        public void ImplantAxisFileFallsBackToTheSharedFile()
        {
            using (var files = new TestFiles())
            {
                string shared = files.Write("ImplantDirectionPosition.xml", "<root>" + Implant("11", 1) + "</root>");
                string stl = Path.Combine(files.Dir, "case_12.stl");
                // With only the shared file present, a mesh named case_12.stl falls back to it.
                // The result's Key is the path of the file that was read.
                Assert.Equal(shared, CAMConstructionProvider.LoadImplantDirectionPositionFile(stl).Value.Key);
                // The file with the matching suffix is written with an XML declaration, which the
                // loader accepts.
                string own = files.Write("ImplantDirectionPosition_12.xml", "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n<root>" + Implant("12", 1) + "</root>");
                var res = CAMConstructionProvider.LoadImplantDirectionPositionFile(stl).Value;
                // Once ImplantDirectionPosition_12.xml exists, it wins over the shared file, and
                // its single entry is tooth 12.
                Assert.Equal((own, "12"), (res.Key, res.Value.Single().ToothDescriptor));
                // A mesh name without a numeric suffix gives null, even though both axis files
                // exist.
                Assert.Null(CAMConstructionProvider.LoadImplantDirectionPositionFile(Path.Combine(files.Dir, "case.stl")));
            }
        }

        [Fact]
        public void ImplantAxisFileIsUsedOnlyWhenItListsTeeth()
        {
            using (var files = new TestFiles())
            {
                string stl = Path.Combine(files.Dir, "case_12.stl");
                // A truncated XML file gives null rather than an exception.
                string file = files.Write("ImplantDirectionPosition.xml", "<root><ToothIndex unn=\"11\">");
                Assert.Null(CAMConstructionProvider.LoadImplantDirectionPositionFile(stl));
                File.WriteAllText(file, "<root/>");
                // A well-formed root with no ToothIndex entries also gives null.
                Assert.Null(CAMConstructionProvider.LoadImplantDirectionPositionFile(stl));
                File.WriteAllText(file, "<root>" + Implant("11", 1, kit: "") + "</root>");
                var a = CAMConstructionProvider.LoadImplantDirectionPositionFile(stl).Value.Value.Single();
                // Without a Kit block the entry still loads, with a null kit name and the Z axis
                // from Implant.
                Assert.Equal(("11", null, new Vec3(0, 0, 1)), (a.ToothDescriptor, a.ImplantKITName, a.AxisZ));
            }
        }

        [Fact]
        public void FullAscGivesTheMainMeshAndItsPointElements()
        {
            using (var files = new TestFiles())
            {
                // The full-ASC reader takes the mesh with the same base name as the .asc file,
                // here job.stl.
                string stl = files.Write("job.stl", ReaderTest.Stl);
                // The tag "< Margin 11 >" has spaces and closes with a backslash tag. Its name
                // becomes "Margin11", with no tooth id (-1) and an Undefined type, and "1,5" reads
                // as 1.5. The Info element holds no points and gives one Info message, not a
                // margin.
                string asc = files.Write("job.asc", "< Margin 11 >\n1,5 2 3\n4 5 6\n<\\ Margin 11 >\n<Info>no points<\\Info>\n");
                var msgs = new ParseMessageCollection();
                var c = Assert.Single(CAMConstructionProvider.Load(asc, msgs));
                Assert.Equal(("D3SASCFull", "D3SASC"), (c.CAMReaderDescriptor, c.CAMFileFormatDescriptor));
                Assert.Equal((0, CAMPartType.Mixed, stl), (c.Parts.Single().Id, c.Parts.Single().Type, c.Parts.Single().CAMFiles.Single().FileName));
                var m = Assert.Single(c.Margins);
                Assert.Equal(("Margin11", -1, MarginType.Undefined), (m.Name, m.ToothId, m.Type));
                Assert.Equal(new[] { new Vec3(1.5, 2, 3), new Vec3(4, 5, 6) }, m.Points);
                Assert.Equal((ParseMessageType.Info, "CAMReader.D3SASC.UnknownEntry"), (Assert.Single(msgs).Type, ReaderTest.Keys(msgs)[0]));
            }
        }

        // Only the innermost elements give margins; a parent's text does not repeat its children's points as a margin of its own.
        [Fact]
        public void NestedAscElementsGiveOnlyTheInnerMargins()
        {
            using (var files = new TestFiles())
            {
                files.Write("job.stl", ReaderTest.Stl);
                // Margins wraps M1 and M2, and each inner element has one point.
                var c = Assert.Single(CAMConstructionProvider.Load(files.Write("job.asc", "<Margins>\n<M1>\n0 0 1\n<\\M1>\n<M2>\n0 0 2\n<\\M2>\n<\\Margins>\n"), new ParseMessageCollection()));
                Assert.Equal(new[] { ("M1", 1), ("M2", 1) }, c.Margins.Select(m => (m.Name, m.Points.Count)));
            }
        }

        [Fact]
        public void BrokenAscKeepsItsMeshButHasNoMargins()
        {
            using (var files = new TestFiles())
            {
                files.Write("job.stl", ReaderTest.Stl);
                var msgs = new ParseMessageCollection();
                // M1 is closed by <\M2>, so the ASC structure fails. The mesh part survives,
                // Margins is null rather than empty, and one Critical ASCParseFailed is reported.
                var c = Assert.Single(CAMConstructionProvider.Load(files.Write("job.asc", "<M1>\n0 0 1\n<\\M2>\n"), msgs));
                Assert.Single(c.Parts);
                Assert.Null(c.Margins);
                Assert.Equal((ParseMessageType.Critical, "CAMReader.D3SASC.ASCParseFailed"), (Assert.Single(msgs).Type, ReaderTest.Keys(msgs)[0]));
            }
        }

        [Fact]
        public void SplitAscCollectsPartMeshesAndNeedsInnerAndOuterForACoping()
        {
            using (var files = new TestFiles())
            {
                string dir = files.Folder("job");
                // Each mesh is written both inside the folder and at folder + "\" + name. The
                // reader builds its paths with a backslash, so it finds the files on either
                // platform.
                foreach (string name in new[] { "a.stl", "a_Connector.stl", "a_Inner.stl", "a_Outer.stl", "a_OuterMargin.stl", "b.stl", "b_Pontic.stl", "b_Inner.stl" })
                {
                    File.WriteAllText(Path.Combine(dir, name), ReaderTest.Stl);
                    TestFiles.WriteJoined(dir, name, ReaderTest.Stl);
                }
                string asc = Path.Combine(dir, "a.asc");
                File.WriteAllText(asc, "<M>\n0 0 1\n<\\M>\n");
                var msgs = new ParseMessageCollection();
                var c = Assert.Single(CAMConstructionProvider.Load(asc, msgs));
                Assert.Equal("D3SASCSplit", c.CAMReaderDescriptor);
                // The split reader gives a.stl as part 0 (Mixed) and a_Connector as part 1
                // (Connector). It joins a_Inner, a_Outer and a_OuterMargin into part 2 (Coping).
                Assert.Equal(new[] { (0, CAMPartType.Mixed), (1, CAMPartType.Connector), (2, CAMPartType.Coping) }, c.Parts.Select(p => (p.Id, p.Type)));
                // Inside the coping, the files map to Inner, Outer and Border types in that order.
                Assert.Equal(new[] { (CAMFileType.Inner, dir + "\\a_Inner.stl"), (CAMFileType.Outer, dir + "\\a_Outer.stl"), (CAMFileType.Border, dir + "\\a_OuterMargin.stl") },
                    c.Parts[2].CAMFiles.Select(f => (f.Type, f.FileName)));
                Assert.Single(c.Margins);
                Assert.Empty(msgs);

                // b has an Inner and a Pontic mesh but no Outer. The coping cannot be formed, so
                // only Mixed and Pontic parts come back, with one Error. msgs holds nothing from
                // the load of a.asc, so Single still holds.
                File.Copy(asc, Path.Combine(dir, "b.asc"));
                c = Assert.Single(CAMConstructionProvider.Load(Path.Combine(dir, "b.asc"), msgs));
                Assert.Equal(new[] { CAMPartType.Mixed, CAMPartType.Pontic }, c.Parts.Select(p => p.Type).ToArray());
                // This message is checked through its Message text rather than through
                // ReaderTest.Keys.
                Assert.Equal((ParseMessageType.Error, "CAMReader.D3S_Split.DataMissed"), (Assert.Single(msgs).Type, msgs[0].Message));
            }
        }

        [Fact]
        public void D3SInfGivesOneJobPerJobIdWithTheValuesAtItsIndex()
        {
            using (var files = new TestFiles())
            {
                string dir = files.Folder("job");
                string inf = Path.Combine(dir, "case.inf");
                // Two JobID lines give two constructions, and each one takes the value at its own
                // index from every other key. InsertionDir "up" fails and leaves job 14 without a
                // direction (one CoordReadFailed). "2,5" reads as 2.5, and DivergenzAngle has no
                // second value, so job 14 gets NaN.
                File.WriteAllText(inf, "JobID=12\nJobID=14\nInsertionDir=0 0 1\nInsertionDir=up\nTelescopeAngle=2,5\nTelescopeAngle=1\nDivergenzAngle=3\n");
                var msgs = new ParseMessageCollection();
                var cs = CAMConstructionProvider.Load(inf, msgs);
                Assert.Equal(2, cs.Count);
                Assert.Equal(("D3SJOBINF", "case"), (cs[0].CAMFileFormatDescriptor, cs[0].Name));
                Assert.Equal((new Vec3(0, 0, 1), 2.5, 3.0), (cs[0].D3S_InsertionDir.Value, cs[0].D3S_TeleskopAngle.Value, cs[0].D3S_DivergenzAngle.Value));
                // The part id is 1, and the mesh name is built from the file's base name, "_x" and
                // the JobID: case_x12.stl.
                Assert.Equal((1, dir + "\\case_x12.stl"), (cs[0].Parts.Single().Id, cs[0].Parts.Single().CAMFiles.Single().FileName));
                Assert.Null(cs[1].D3S_InsertionDir);
                // The second TelescopeAngle line, 1, belongs to job 14.
                Assert.Equal(1.0, cs[1].D3S_TeleskopAngle);
                Assert.True(double.IsNaN(cs[1].D3S_DivergenzAngle.Value));
                Assert.Equal(dir + "\\case_x14.stl", cs[1].Parts.Single().CAMFiles.Single().FileName);
                Assert.Equal(new[] { "CAMJobReader.Vec3.CoordReadFailed" }, ReaderTest.Keys(msgs));
            }
        }
    }
}
