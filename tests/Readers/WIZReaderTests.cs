/*
 * Checks how CAMConstructionProvider.Load reads a .cam job file. Each Job…JobEnd block becomes one
 * construction: its key lines give the name, angles, tooth ids and curve angles, its .stl lines
 * give the parts, and its .pol line gives margins and axes from BEGIN_/end_ blocks. The Job and
 * Block helpers build that text. Each test writes the text into a TestFiles folder, loads it, and
 * checks the constructions and the messages collected along the way.
 */
using System.IO;
using System.Linq;
using DentalBaseDotNet;
using DentalNesting.DentalCAMReaders.Importer;
using Xunit;

namespace DentalNesting.Tests.Readers
{
    public class WIZReaderTests
    {
        /// <summary>
        /// Builds one job block; Job("01", "a") gives Job01, Jobname=J01, a and JobEnd on four
        /// lines, so every job is named J plus its id.
        /// </summary>
        static string Job(string id, params string[] lines) => $"Job{id}\nJobname=J{id}\n" + string.Concat(lines.Select(l => l + "\n")) + "JobEnd\n";

        /// <summary>
        /// Builds one .pol block whose end marker is lower case; Block("M1", "0 0 5") gives
        /// BEGIN_M1, 0 0 5 and end_M1.
        /// </summary>
        static string Block(string key, params string[] points) => $"BEGIN_{key}\n" + string.Concat(points.Select(p => p + "\n")) + $"end_{key}\n";

        [Fact]
        public void CamJobGivesPartsMarginsAndAxesFromItsFiles()
        {
            using (var files = new TestFiles())
            {
                string dir = files.Folder("job");
                string cam = Path.Combine(dir, "case.cam");
                // WinkelB=-5,5 is read with a comma as decimal point, giving -5.5, and
                // DirektKennung=11-12 gives teeth 11 and 12. The two C1 curve lines pair into one
                // margin angle. The _A and _B files form one coping as outer and inner surface,
                // and _G forms a pontic.
                File.WriteAllText(cam, "SoftwareManufacturer=Wiz\nSoftwareVersion=4.1\nDate=2024-01-02\n" + Job("01", "BlankId=B1", "WinkelA=10", "WinkelB=-5,5",
                    "KennungJob=K1", "DirektKennung=11-12", "Curve=C1 AngleA=1", "Curve=C1 AngleB=2", "case_A.stl", "case_B.stl", "case_G.stl", "case.pol"));
                // A11 and c11 become margins of tooth 11, typed Undefined and Preparation by their
                // letters, while M11 becomes the axis. Its second point (0,0,1) has length 1, so
                // the target is the source plus it, 5+1 on z, giving (0,0,6).
                TestFiles.WriteJoined(dir, "case.pol", Block("A11", "0 0 0", "1 0 0") + Block("c11", "0 0 1") + Block("M11", "0 0 5", "0 0 1"));
                var msgs = new ParseMessageCollection();
                var c = Assert.Single(CAMConstructionProvider.Load(cam, msgs));
                // A complete job with all its files reports no message at all.
                Assert.Empty(msgs);
                Assert.Equal(("WIZ4", "J01", "Wiz", "4.1", "2024-01-02"), (c.CAMReaderDescriptor, c.Name, c.SoftwareManufacturer, c.SoftwareVersion, c.DateString));
                Assert.Equal((10.0, -5.5), (c.WIZ_AngleA.Value, c.WIZ_AngleB.Value));
                Assert.Equal(new[] { 11, 12 }, c.PossibleToothIds);
                Assert.Equal(("C1", 1.0, 2.0), (c.WIZ_MarginAngles.Single().Name, c.WIZ_MarginAngles[0].AngleA, c.WIZ_MarginAngles[0].AngleB));
                Assert.Equal(new[] { CAMPartType.Coping, CAMPartType.Pontic }, c.Parts.Select(p => p.Type).ToArray());
                Assert.Equal(new[] { (CAMFileType.Outer, dir + "\\case_A.stl"), (CAMFileType.Inner, dir + "\\case_B.stl") }, c.Parts[0].CAMFiles.Select(f => (f.Type, f.FileName)));
                Assert.Equal((CAMFileType.Undefined, dir + "\\case_G.stl"), (c.Parts[1].CAMFiles.Single().Type, c.Parts[1].CAMFiles[0].FileName));
                Assert.Equal(new[] { ("A11", MarginType.Undefined, 11, 2), ("c11", MarginType.Preparation, 11, 1) }, c.Margins.Select(m => (m.Name, m.Type, m.ToothId, m.Points.Count)));
                var axis = Assert.Single(c.Axes);
                Assert.Equal(("M11", 11, new Vec3(0, 0, 5), new Vec3(0, 0, 6)), (axis.Id, axis.ToothId, axis.SourcePoint, axis.TargetPoint));
                // Each margin is linked to the single axis of its own tooth.
                Assert.All(c.Margins, m => Assert.Same(axis, Assert.Single(m.Axes)));
            }
        }

        [Fact]
        public void CurveLinesThatDoNotPairUpGiveWarnings()
        {
            using (var files = new TestFiles())
            {
                // Job01 has three curve lines, an odd count; Job02 pairs only C2 and no C1; Job03
                // has AngleA for C1 but an Angle line instead of AngleB.
                string cam = files.Write("case.cam", Job("01", "Curve=C1 AngleA=1", "Curve=C1 AngleB=2", "Curve=C2 AngleA=3")
                    + Job("02", "Curve=C2 AngleA=1", "Curve=C2 AngleB=2") + Job("03", "Curve=C1 AngleA=1", "Curve=C1 Angle=2"));
                var msgs = new ParseMessageCollection();
                var cs = CAMConstructionProvider.Load(cam, msgs);
                // Only Job03 keeps a margin angle, with AngleB left as NaN; the first two jobs
                // keep none.
                Assert.Equal(new[] { 0, 0, 1 }, cs.Select(c => c.WIZ_MarginAngles.Count));
                Assert.True(double.IsNaN(cs[2].WIZ_MarginAngles[0].AngleB));
                var curveMsgs = msgs.Where(m => m.Message.StartsWith("CAMReader.WIZ.Curve")).ToList();
                // One warning per job, in job order: the odd count, the missing C1 and the missing
                // AngleB.
                Assert.Equal(new[] { "CAMReader.WIZ.CurveCountMismatch", "CAMReader.WIZ.CurveNotFound C1", "CAMReader.WIZ.CurveAngleDataNotFound AngleB" }, curveMsgs.Select(m => m.Message));
                Assert.All(curveMsgs, m => Assert.Equal(ParseMessageType.Warning, m.Type));
            }
        }

        // Curve C1 takes only its own lines, not those of C10 and up.
        [Fact]
        public void TenCurvesKeepTheirOwnAngles()
        {
            using (var files = new TestFiles())
            {
                // Twenty lines, C1 to C10, each with AngleA=i and AngleB=-i; the angles are
                // expected back in curve order.
                string cam = files.Write("case.cam", Job("01", Enumerable.Range(1, 10).SelectMany(i => new[] { $"Curve=C{i} AngleA={i}", $"Curve=C{i} AngleB={-i}" }).ToArray()));
                var c = Assert.Single(CAMConstructionProvider.Load(cam, new ParseMessageCollection()));
                Assert.Equal(Enumerable.Range(1, 10).Select(i => ((double)i, (double)-i)), c.WIZ_MarginAngles.Select(m => (m.AngleA, m.AngleB)));
            }
        }

        [Fact]
        public void JobBlocksNeedAJobEndAndTheirFileLines()
        {
            using (var files = new TestFiles())
            {
                var msgs = new ParseMessageCollection();
                // Job02 has no JobEnd and is not read, so only one construction comes back. Job01
                // has no file lines, so its parts and margins stay null and both a mesh and a
                // margin message are reported.
                var c = Assert.Single(CAMConstructionProvider.Load(files.Write("case.cam", "Header\n" + Job("01", "DirektKennung=1-2") + "Job02\nJobname=open\n"), msgs));
                Assert.Equal("J01", c.Name);
                Assert.Null(c.PossibleToothIds);
                Assert.Null(c.Parts);
                Assert.Null(c.Margins);
                Assert.Equal(new[] { "CAMReader.WIZ.MeshDataNotFound", "CAMReader.WIZ.MarginDataNotFound" }, ReaderTest.Keys(msgs));
            }
        }

        [Fact]
        public void MarginLettersOutsideTheMappedTypesAreLeftOut()
        {
            using (var files = new TestFiles())
            {
                string dir = files.Folder("job");
                string cam = Path.Combine(dir, "case.cam");
                File.WriteAllText(cam, Job("01", "case.pol"));
                // B maps to a crown border, D to a cement gap and E to an undefined margin, while
                // H1 and K1 are dropped. B carries no number, giving tooth -1. D2's second point x
                // is no coordinate, so it is reported and only (0,0,5) is kept.
                TestFiles.WriteJoined(dir, "case.pol", Block("B", "0 0 1") + Block("E1", "0 0 2") + Block("H1", "0 0 3") + Block("K1", "0 0 4") + Block("D2", "0 0 5", "x"));
                var msgs = new ParseMessageCollection();
                var c = Assert.Single(CAMConstructionProvider.Load(cam, msgs));
                // The expected order is B, D2, E1 by name, not the order of the blocks in the
                // file.
                Assert.Equal(new[] { ("B", MarginType.CrownBorder, -1), ("D2", MarginType.CementGap, 2), ("E1", MarginType.Undefined, 1) }, c.Margins.Select(m => (m.Name, m.Type, m.ToothId)));
                Assert.Equal(new[] { new Vec3(0, 0, 5) }, c.Margins[1].Points);
                // The mesh message comes because the job lists no .stl line.
                Assert.Equal(new[] { "CAMReader.WIZ.MeshDataNotFound", "CAMJobReader.Vec3.CoordReadFailed" }, ReaderTest.Keys(msgs));
            }
        }

        [Fact]
        public void AxisTargetOfUnitLengthIsTakenRelativeToTheSource()
        {
            using (var files = new TestFiles())
            {
                string dir = files.Folder("job");
                string cam = Path.Combine(dir, "case.cam");
                File.WriteAllText(cam, Job("01", "case.pol"));
                // In M1 the unit second point is added to the source, so the target is 5+1 = 6 on
                // z. M2 and M4 have lengths 6 and 3 and are kept as targets. M3 starts at the
                // origin, so either reading gives (0,1,0). M5 has three points and gives no axis,
                // leaving four axes.
                TestFiles.WriteJoined(dir, "case.pol", Block("M1", "0 0 5", "0 0 1") + Block("M2", "0 0 5", "0 0 6") + Block("M3", "0 0 0", "0 1 0")
                    + Block("M4", "0 0 5", "0 0 3") + Block("M5", "0 0 1", "0 0 2", "0 0 3"));
                var c = Assert.Single(CAMConstructionProvider.Load(cam, new ParseMessageCollection()));
                Assert.Equal(new[] { new Vec3(0, 0, 6), new Vec3(0, 0, 6), new Vec3(0, 1, 0), new Vec3(0, 0, 3) }, c.Axes.Select(a => a.TargetPoint));
                // Blocks whose name starts with M become axes only, never margins.
                Assert.Empty(c.Margins);
            }
        }

        [Fact]
        public void CamFilesThatCannotBeReadAreReported()
        {
            using (var files = new TestFiles())
            {
                var msgs = new ParseMessageCollection();
                // 100001 characters exceed the reader's size limit, so Load returns null with one
                // critical message.
                Assert.Null(CAMConstructionProvider.Load(files.Write("big.cam", new string('x', 100001)), msgs));
                Assert.Equal(new[] { "CAMReader.WIZ.FileToLarge" }, ReaderTest.Keys(msgs));
                Assert.Equal(ParseMessageType.Critical, msgs[0].Type);

                msgs.Clear();
                // The .pol named in the job does not exist. The construction still comes back,
                // with an empty margin list rather than the null of a job without a .pol line, and
                // the last message is an error.
                var c = Assert.Single(CAMConstructionProvider.Load(files.Write("case.cam", Job("01", "missing.pol")), msgs));
                Assert.Empty(c.Margins);
                Assert.Equal(ParseMessageType.Error, msgs.Last().Type);
                Assert.Equal("CAMReader.WIZ.MarginDataNotFound", ReaderTest.Keys(msgs).Last());
            }
        }
    }
}
