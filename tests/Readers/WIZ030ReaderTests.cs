/*
 * Checks that a job .inf file becomes one construction per matched [JobNN] section, each with one
 * part whose CAM file is that section's .stl, and that the section's ToothID lines pick its
 * margins out of its .pol file.
 */
using System.IO;
using System.Linq;
using DentalBaseDotNet;
using DentalNesting.DentalCAMReaders.Importer;
using Xunit;

namespace DentalNesting.Tests.Readers
{
    public class WIZ030ReaderTests
    {
        [Fact]
        public void InfJobsReadTheMarginsOfTheirTeethFromThePolFiles()
        {
            using (var files = new TestFiles())
            {
                string dir = files.Folder("job");
                string inf = Path.Combine(dir, "case.inf");
                // [Job01] asks for teeth 11 and 12 and [Job02] for 11; only two constructions are
                // expected, so [Job1] and its tooth 13 yield none.
                File.WriteAllText(inf, "JobStrID=Case\nFileVersion=3.0\nJobDate=2024-01-02\n[Job01]\nToothID=11\nToothID=12\n[Job1]\nToothID=13\n[Job02]\nToothID=11\n");
                TestFiles.WriteJoined(dir, "Case_b01.pol", "<T11>\n1 2 3\n4 5 6\n</T11>\n<T13>\n7 8 9\n</T13>\n");
                // This file is left unclosed after one point so that its parse fails.
                TestFiles.WriteJoined(dir, "Case_b02.pol", "<T11>\n1 2 3\n");
                var msgs = new ParseMessageCollection();
                var cs = CAMConstructionProvider.Load(inf, msgs);
                Assert.Equal(new[] { (1, dir + "\\Case_b01.stl"), (2, dir + "\\Case_b02.stl") }, cs.Select(c => (c.Parts.Single().Id, c.Parts[0].CAMFiles.Single().FileName)));
                Assert.All(cs, c => Assert.Equal(("WIZ30", "WIZJOBINF", "Case", "3.0", "2024-01-02", true), (c.CAMReaderDescriptor, c.CAMFileFormatDescriptor, c.Name, c.SoftwareVersion, c.DateString, c.IsWIZ)));
                var m = Assert.Single(cs[0].Margins);
                Assert.Equal(("T11", MarginType.Preparation), (m.Name, m.Type));
                Assert.Equal(new[] { new Vec3(1, 2, 3), new Vec3(4, 5, 6) }, m.Points);
                Assert.Empty(cs[1].Margins);
                // Errors are compared by their ReaderTest.Keys key and warnings by their full
                // message; the warning is for the missing tooth 12 and the error is for
                // Case_b02.pol.
                Assert.Equal(new[] { (ParseMessageType.Warning, "CAMJobReader.POL.XML.MarginNotFound T12"), (ParseMessageType.Error, "CAMJobReader.POL.XML.ParseFailed") },
                    msgs.Select(x => (x.Type, x.Type == ParseMessageType.Error ? ReaderTest.Keys(new[] { x })[0] : x.Message)));
            }
        }
    }
}
