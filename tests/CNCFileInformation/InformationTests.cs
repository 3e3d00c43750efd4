/*
 * Tests for Information, the reader of .cncInfo XML files. They cover how Load maps a file onto
 * its object graph, keeps one instance per path, and treats files that are not XML or do not
 * deserialize. They also cover how FindCNCFileNames collects the CNC files of one blank and how
 * the problem strings are built. Most tests use Doc, Blank and Problems to build XML text, write
 * it into a TestFiles folder and call the static methods on the written path. Information's
 * per-path cache and the Config.ApplicationSettings values are shared by every test, so tests that
 * change a setting restore it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalNesting.CNCFileInformation;
using Xunit;
using IOFile = System.IO.File;

namespace DentalNesting.Tests.CNCFileInformation
{
    public class InformationTests
    {
        /// <summary>
        /// The expected problem strings end every line with Environment.NewLine, so they are built
        /// from this value.
        /// </summary>
        static readonly string NL = Environment.NewLine;

        /// <summary>A .cncInfo document: the root element around the given body.</summary>
        static string Doc(string body, string root = "CNCInformation") =>
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + $"<{root}>{body}</{root}>";

        /// <summary>
        /// The blank's descriptor and MaterialBlockID are the two values FindCNCFileNames matches a
        /// file's blank against.
        /// </summary>
        static string Blank(string id, string descriptor) =>
            $"<blank><type>{descriptor}</type><MaterialBlockID>{id}</MaterialBlockID></blank>";

        /// <summary>
        /// X is the problem's 1-based position, so the second problem reads X=2 in a detailed
        /// problem string; Y and Z are 2 and 3 for every problem.
        /// </summary>
        static string Problems(params string[] types) =>
            "<problems>" + string.Concat(types.Select((t, i) => $"<problem><Type>{t}</Type><X>{i + 1}</X><Y>2</Y><Z>3</Z></problem>")) + "</problems>";

        [Fact]
        public void LoadReadsTheFieldsOfACncInfoFile()
        {
            using (var files = new TestFiles())
            {
                string path = files.Write("job.cncInfo", Doc(
                    "<WaterCooling>true</WaterCooling><machine><type>7</type><nameInterop>M7</nameInterop></machine>"
                    + "<blank><type>Zirconia</type><MaterialBlockID>B1</MaterialBlockID><dimensionZ>20</dimensionZ><height>99</height><width>98.5</width></blank>"
                    + "<tools><tool><id>3</id><name>Ball 1.0</name><diameter>1</diameter></tool></tools>"
                    + Problems("Collision") + "<statistic><toolchanges>4</toolchanges></statistic>"
                    + "<Constructions><Construction><NestingConstructionGUID>g1</NestingConstructionGUID><CalculationID>2</CalculationID></Construction></Constructions>"
                    + "<file><user>tech</user><date>2024/05/07</date></file>"));
                // With false as the second argument, a file that fails to deserialize throws
                // instead of giving null, as the cut-file test shows, so a parse failure here
                // fails the test with its cause.
                var info = Information.Load(path, false);
                Assert.Equal((true, 7, "M7"), (info.WaterCooling, info.Machine.type, info.Machine.nameInterop));
                // The blank height comes from dimensionZ; the second "height" element is not read.
                Assert.Equal(("Zirconia", "B1", 20.0, 98.5), (info.Blank.MaterialDescriptor, info.Blank.MaterialBlockID, info.Blank.Height, info.Blank.Width));
                var tool = Assert.Single(info.Tools);
                Assert.Equal((3, "Ball 1.0", 1.0), (tool.id, tool.name, tool.diameter));
                var problem = Assert.Single(info.Problems);
                Assert.Equal((ProblemType.Collision, 1.0, 2.0, 3.0), (problem.Type, problem.X, problem.Y, problem.Z));
                Assert.Equal(4, info.Statistic.Toolchanges);
                var con = Assert.Single(info.Constructions);
                Assert.Equal(("g1", 2), (con.NestingConstructionGUID, con.CalculationID));
                // The file element has no time element, and the missing value is read as an empty
                // string rather than null.
                Assert.Equal(("tech", "2024/05/07", ""), (info.File.user, info.File.date, info.File.time));
                // MachineTypeId has no element in the document and stays null.
                Assert.Null(info.MachineTypeId);
            }
        }

        [Fact]
        public void StatisticTimesAreReadAsMinutesColonSecondsAndWrittenTheSameWay()
        {
            using (var files = new TestFiles())
            {
                // "1:05" is 1 minute 5 seconds, 65 s; ":45" has no minutes and gives 45 s; "12"
                // has no colon and reads as TimeSpan.Zero rather than 12 of anything.
                string path = files.Write("t.cncInfo", Doc("<statistic><G0Time>1:05</G0Time><G1Time>:45</G1Time><TotalTime>12</TotalTime></statistic>"));
                var st = Information.Load(path, true).Statistic;
                Assert.Equal((TimeSpan.FromSeconds(65), TimeSpan.FromSeconds(45), TimeSpan.Zero), (st.G0TimeSpan, st.G1TimeSpan, st.TotalTimeSpan));
                // G0Time/G1Time/TotalTime are the elements SaveToFile writes: m:ss, and "0:0" for nothing.
                Assert.Equal(("1:05", "0:45", "0:0"), (st.G0Time, st.G1Time, st.TotalTime));
                // 125.9 s is 2 minutes and 5.9 seconds; the text keeps whole seconds only, so it
                // reads "2:05", not "2:06".
                st.G0TimeSpan = TimeSpan.FromSeconds(125.9);
                Assert.Equal("2:05", st.G0Time);
            }
        }

        [Fact]
        public void LoadKeepsOneInstancePerPathUntilItsEntryIsInvalidated()
        {
            using (var files = new TestFiles())
            {
                string path = files.Write("job.cncInfo", Doc(Blank("B1", "Z")));
                var first = Information.Load(path, true);
                // Loading the same path again returns the very same object, not an equal copy.
                Assert.Same(first, Information.Load(path, true));
                // The cache key ignores case, so another spelling finds the same entry.
                Assert.Same(first, Information.Load(path.ToUpperInvariant(), true));

                // A changed file is not reread while its entry is cached ...
                IOFile.WriteAllText(path, Doc(Blank("B2", "Z")));
                Assert.Equal("B1", Information.Load(path, true).Blank.MaterialBlockID);
                // ... only once the entry is invalidated.
                Information.InvalidateCNCFileInformationCache(path.ToUpperInvariant());
                var second = Information.Load(path, true);
                Assert.NotSame(first, second);
                Assert.Equal("B2", second.Blank.MaterialBlockID);

                IOFile.Delete(path);
                // The deleted file still yields the cached instance, because Load does not check
                // the disk while an entry exists.
                Assert.Same(second, Information.Load(path, true));
                Information.InvalidateCNCFileInformationCache(path);
                // Only after invalidation does Load look at the disk again, find no file and give
                // null.
                Assert.Null(Information.Load(path, true));
            }
        }

        [Fact]
        public void FileThatIsNotXmlIsDeletedAndGivesNull()
        {
            using (var files = new TestFiles())
            {
                // The path is reused in both rounds; this works because the first round's Load
                // deleted the file.
                foreach (string content in new[] { "not xml", "" })
                {
                    string path = files.Write("bad.cncInfo", content);
                    // A file that is not XML gives null even with the second argument false,
                    // unlike a document that fails to deserialize.
                    Assert.Null(Information.Load(path, false));
                    Assert.False(IOFile.Exists(path));
                }
            }
        }

        [Fact]
        public void FileThatDoesNotDeserializeIsKeptAndGivesNullOrTheModulesException()
        {
            using (var files = new TestFiles())
            {
                // The document starts correctly but is never closed, so it is not a complete
                // document and cannot be deserialized.
                string path = files.Write("cut.cncInfo", "<CNCInformation><blank><type>Z</type>");
                Assert.Null(Information.Load(path, true));
                Assert.True(IOFile.Exists(path));
                // Assert.Throws needs the exact type, so the module wraps the failure in a plain
                // Exception carrying the path.
                var ex = Assert.Throws<Exception>(() => Information.Load(path, false));
                Assert.Equal("Error in CNCFileInformation : " + path, ex.Message);
                Assert.IsType<InvalidOperationException>(ex.InnerException);

                // Nothing was cached, so the mended file is read at once.
                IOFile.WriteAllText(path, Doc(Blank("B3", "Z")));
                // A failed load leaves no cache entry, so no invalidation is needed before the
                // corrected file is read.
                Assert.Equal("B3", Information.Load(path, false).Blank.MaterialBlockID);
            }
        }

        [Fact]
        public void LoadReadsEitherRootElementWhicheverTheSettingPrefers()
        {
            // The setting is static and shared by all tests, so its value is kept here and
            // restored in the finally block.
            bool saved = Config.ApplicationSettings.NestingCNCInformationXmlRootNameFM;
            try
            {
                using (var files = new TestFiles())
                {
                    foreach (bool fm in new[] { false, true })
                    {
                        Config.ApplicationSettings.NestingCNCInformationXmlRootNameFM = fm;
                        // Each round writes new file names, because the cache is keyed by path and
                        // the second round must not reuse the first round's instances.
                        string cnc = files.Write($"a{fm}.cncInfo", Doc(Blank("A", "Z")));
                        string fmFile = files.Write($"f{fm}.cncInfo", Doc(Blank("F", "Z"), "fmNcInfo"));
                        string other = files.Write($"o{fm}.cncInfo", Doc(Blank("O", "Z"), "Other"));
                        Assert.Equal("A", Information.Load(cnc, true).Blank.MaterialBlockID);
                        Assert.Equal("F", Information.Load(fmFile, true).Blank.MaterialBlockID);
                        // An unknown root element gives null, but the file is kept on disk, as for
                        // a document that does not deserialize, not deleted as for text that is
                        // not XML.
                        Assert.Null(Information.Load(other, true));
                        Assert.True(IOFile.Exists(other));
                    }
                }
            }
            finally
            {
                Config.ApplicationSettings.NestingCNCInformationXmlRootNameFM = saved;
            }
        }

        [Fact]
        public void FindCNCFileNamesListsThePrimaryFileFirstThenFilesOfTheSameBlank()
        {
            using (var files = new TestFiles())
            {
                // The block file itself is never written; only its folder and its base name "case"
                // are used.
                string block = Path.Combine(files.Dir, "case.xml");
                string primary = files.Write("case.cnc", "G0");
                // The primary case.cnc is named after the block and is listed even though its info
                // holds a different blank.
                files.Write("case.cncInfo", Doc(Blank("other", "other")));
                string same = files.Write("same.cnc", "G0");
                files.Write("same.cncInfo", Doc(Blank("B1", "Zirconia")));
                files.Write("otherId.cnc", "G0");
                files.Write("otherId.cncInfo", Doc(Blank("B2", "Zirconia")));
                files.Write("otherType.cnc", "G0");
                // The descriptor match is case-sensitive: "zirconia" does not match "Zirconia", so
                // otherType.cnc is left out.
                files.Write("otherType.cncInfo", Doc(Blank("B1", "zirconia")));
                // lone.cnc has no .cncInfo beside it and does not share the block's name, so it is
                // not listed; notes.txt is not a CNC file.
                files.Write("lone.cnc", "G0");
                files.Write("notes.txt", "");

                var infos = new Dictionary<string, Information>();
                // The null file list means the folder is listed from disk; the null machine list
                // means only .cnc files are considered.
                var found = Information.FindCNCFileNames(block, "B1", "Zirconia", infos, null, null);
                Assert.Equal(new[] { primary, same }, found);
                // The dictionary is filled only for the listed files, keyed by the CNC file path.
                Assert.Equal(new[] { primary, same }, infos.Keys.OrderBy(k => k));
                Assert.Equal("other", infos[primary].Blank.MaterialBlockID);
                Assert.Equal("B1", infos[same].Blank.MaterialBlockID);
            }
        }

        [Fact]
        public void FindCNCFileNamesRecordsAPrimaryWithoutInfoAndUsesOnlyTheGivenFileList()
        {
            using (var files = new TestFiles())
            {
                string block = Path.Combine(files.Dir, "case.xml");
                string primary = files.Write("case.cnc", "G0");
                string same = files.Write("same.cnc", "G0");
                string sameInfo = files.Write("same.cncInfo", Doc(Blank("B1", "Z")));

                var infos = new Dictionary<string, Information>();
                Assert.Equal(new[] { primary, same }, Information.FindCNCFileNames(block, "B1", "Z", infos, null, null));
                Assert.True(infos.ContainsKey(primary));
                // The primary is recorded even without info, with a null value rather than being
                // left out of the dictionary.
                Assert.Null(infos[primary]);

                // A given list is matched ignoring case and stands for the folder: same.cncInfo is not in it.
                var list = new List<string> { primary.ToUpperInvariant(), same };
                Assert.Equal(new[] { primary }, Information.FindCNCFileNames(block, "B1", "Z", null, list, null));
                list.Add(sameInfo);
                Assert.Equal(new[] { primary, same }, Information.FindCNCFileNames(block, "B1", "Z", null, list, null));

                // A null block name gives an empty result rather than an exception.
                Assert.Empty(Information.FindCNCFileNames(null, "B1", "Z", null, null, null));
                // A bare file name has no folder to list.
                Assert.Empty(Information.FindCNCFileNames("case.xml", "B1", "Z", null, null, null));
            }
        }

        [Fact]
        public void FindCNCFileNamesTakesTheMachineExtensionBeforeCnc()
        {
            using (var files = new TestFiles())
            {
                // The machine's CNC extension is tried before .cnc when the primary is looked for.
                var machine = new MachineDescriptor { CNCFileNameExtension = ".nc" };
                string primary = files.Write("case.nc", "G0");
                files.Write("case.cncInfo", Doc(Blank("B1", "Z")));
                string cnc = files.Write("case.cnc", "G0");
                string part = files.Write("part.nc", "G0");
                files.Write("part.cncInfo", Doc(Blank("B1", "Z")));
                string fallback = files.Write("other.cnc", "G0");

                var infos = new Dictionary<string, Information>();
                var found = Information.FindCNCFileNames(Path.Combine(files.Dir, "case.xml"), "B1", "Z", infos, null, new[] { machine });
                // case.cnc shares case.cncInfo with the primary case.nc, so it is listed as well.
                Assert.Equal(primary, found[0]);
                // All other CNC files of the same blank follow the primary, whatever their
                // extension.
                Assert.Equal(new[] { cnc, part }, found.Skip(1).OrderBy(f => f));
                Assert.Equal("B1", infos[primary].Blank.MaterialBlockID);

                // A block without its .nc file falls back to .cnc; other.cnc has no info, so it is listed only as a primary.
                found = Information.FindCNCFileNames(Path.Combine(files.Dir, "other.xml"), "B1", "Z", null, null, new[] { machine });
                Assert.Equal(fallback, found[0]);
                // Once other.cnc is the primary, case.nc is listed among the matching files like
                // any other file of blank B1.
                Assert.Equal(new[] { cnc, primary, part }, found.Skip(1).OrderBy(f => f));
            }
        }

        [Fact]
        public void CreateCNCProblemStringGivesOneLinePerProblemOfEachType()
        {
            using (var files = new TestFiles())
            {
                string cnc = Path.Combine(files.Dir, "job.cnc");
                // The four types are one of each kind that CreateCNCProblemString reports.
                files.Write("job.cncInfo", Doc(Problems("Unknown", "GenericCollisionOrToolSizeProblem", "Collision", "ImplantScrewHoleDepthDeviation")));
                // No solution texts are translated here, so each line is the problem text and an empty solution.
                Assert.Equal("CNCProblem.Unknown " + NL + "CNCProblem.GenericCollisionOrToolSizeProblem " + NL
                    + "CNCProblem.Collision " + NL + "CNCProblem.ImplantScrewHoleDepthDeviation " + NL,
                    Information.CreateCNCProblemString(cnc, false, false));
                // With details true, each line also carries the coordinates; Zmin and Zmax are
                // absent from the file and print as NaN.
                string details = Information.CreateCNCProblemString(cnc, false, true);
                // The second line shows X=2, the position that Problems gave that problem.
                Assert.StartsWith("CNCProblem.Unknown X=1 Y=2 Z=3 Zmin=NaN Zmax=NaN " + NL + "CNCProblem.GenericCollisionOrToolSizeProblem X=2 ", details);
            }
        }

        [Fact]
        public void CreateCNCProblemStringIsNullWithoutProblemsToReport()
        {
            using (var files = new TestFiles())
            {
                // A null or empty name gives null without any file being read.
                Assert.Null(Information.CreateCNCProblemString(null, false, false));
                Assert.Null(Information.CreateCNCProblemString("", true, false));
                Assert.Null(Information.CreateCNCProblemString(Path.Combine(files.Dir, "missing.cnc"), false, false));
                // A file with an empty problems element gives null, not an empty string.
                Assert.Null(Information.CreateCNCProblemString(files.Write("none.cncInfo", Doc("<problems/>")), true, false));
                // A problem whose type name is not one of ProblemType's names leaves nothing to
                // report, so the result is null.
                Assert.Null(Information.CreateCNCProblemString(files.Write("unknownType.cncInfo", Doc(Problems("Foo"))), true, false));
                // With fnameIsXML the given name is the info file, whatever its extension.
                string xml = files.Write("info.xml", Doc(Problems("Collision")));
                Assert.Equal("CNCProblem.Collision " + NL, Information.CreateCNCProblemString(xml, true, false));
                // Without fnameIsXML the name is taken as a CNC file whose info sits beside it as
                // .cncInfo, as job.cnc and job.cncInfo above, and no info.cncInfo exists.
                Assert.Null(Information.CreateCNCProblemString(xml, false, false));
            }
        }

        // With the veneer setting, an inlay-family part of a veneer or overlay crown gets INLAY replaced in its upper-case type name.
        [Fact]
        public void InlayTypesOfAVeneerOrOverlayCrownAreRenamedWithTheSetting()
        {
            bool saved = Config.ApplicationSettings.NestingCNCInformationElementTypeInlayToVeneer;
            // The listeners are copied before being cleared so the finally block can put the same
            // ones back.
            TraceListener[] listeners = Trace.Listeners.Cast<TraceListener>().ToArray();
            try
            {
                Config.ApplicationSettings.NestingCNCInformationElementTypeInlayToVeneer = true;
                Trace.Listeners.Clear();    // a failing Trace.Assert must not stop the runner
                // Inlay gives "INLAY", and INLAY is replaced by the upper-case crown type, giving
                // "VENEER".
                Assert.Equal("VENEER", Information.ConvertSurfaceTypeToElementTypeString("Veneer", SurfaceType.Inlay));
                // InlayOnlay gives "INLAYONLAY"; replacing INLAY with "OVERLAYCROWN" leaves
                // "OVERLAYCROWNONLAY".
                Assert.Equal("OVERLAYCROWNONLAY", Information.ConvertSurfaceTypeToElementTypeString("OverlayCrown", SurfaceType.InlayOnlay));
            }
            finally
            {
                Trace.Listeners.AddRange(listeners);
                Config.ApplicationSettings.NestingCNCInformationElementTypeInlayToVeneer = saved;
            }
        }

        [Fact]
        public void ScrewHoleDepthDeviationsAreListedFromTheLimitOn()
        {
            int saved = Config.ApplicationSettings.NestingShowCNCProblemWarningMessageBoxesImplantScrewHoleDepthDeviationProblemsRoundDigits;
            try
            {
                // One digit makes the deviation 0.74 print as 0.7 in the expected line.
                Config.ApplicationSettings.NestingShowCNCProblemWarningMessageBoxesImplantScrewHoleDepthDeviationProblemsRoundDigits = 1;
                using (var files = new TestFiles())
                {
                    // A null deviation leaves out the Deviation element, so that implant has no
                    // deviation at all.
                    static string Implant(int tooth, string dev) =>
                        $"<ImplantInfo><ToothNumber>{tooth}</ToothNumber><ImplantLibraryDescriptor>Lib</ImplantLibraryDescriptor><RecoName>R{tooth}</RecoName>"
                        + (dev == null ? "" : $"<Deviation><max_deviation>{dev}</max_deviation></Deviation>") + "</ImplantInfo>";
                    string path = files.Write("job.cncInfo", Doc("<Constructions><Construction><ImplantInfos>"
                        + Implant(11, "0.5") + Implant(12, "0.49") + Implant(13, null) + Implant(14, "0.74")
                        + "</ImplantInfos></Construction></Constructions>"));
                    // No translations are loaded, so the message appears as its resource key.
                    const string key = "NestingCNCProblemImplantScrewHoleDepthDeviationLimitReached";
                    // Each line holds the key, RecoName, tooth number, library, the deviation
                    // rounded to one digit and the limit. Implant 11 at 0.5 reaches the limit 0.5
                    // and is listed; implant 12 at 0.49 is not; implant 13 has no deviation;
                    // implant 14 at 0.74 is listed as 0.7.
                    Assert.Equal($"{key} R11 11 Lib 0.5 0.5{NL}{key} R14 14 Lib 0.7 0.5{NL}",
                        Information.CreateCNCProblemStringForImplantScrewHoleDepthDeviationProblems(path, true, 0.5));
                    // Implant data exists but no deviation reaches 0.8, so the result is an empty
                    // string, not null.
                    Assert.Equal("", Information.CreateCNCProblemStringForImplantScrewHoleDepthDeviationProblems(path, true, 0.8));
                    // A file with no implant data gives null, which the caller can tell apart from
                    // "no deviation over the limit".
                    Assert.Null(Information.CreateCNCProblemStringForImplantScrewHoleDepthDeviationProblems(files.Write("none.cncInfo", Doc("")), true, 0.5));
                }
            }
            finally
            {
                Config.ApplicationSettings.NestingShowCNCProblemWarningMessageBoxesImplantScrewHoleDepthDeviationProblemsRoundDigits = saved;
            }
        }
    }
}
