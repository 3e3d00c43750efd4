/*
 * Tests writing a nesting to a file, where the output extension picks the form. .nest and .obj
 * give one mesh with metadata, .stlSeparate gives only per-group STL files, and .dentalNestingXML
 * gives the group files plus an XML info file. The nestings come from the host example's Configure
 * and CreateNesting, filled by NestingWithCrowns with copies of the crown from
 * StartTests.WriteCrown, spaced 20 mm apart along x. Further tests cover the written-status flag
 * and its event, and the extension helpers read from Config.ApplicationSettings, which are saved
 * and restored. The last tests round-trip an empty nesting through NestingFile and check where
 * binary saving stops. Sharing the "Nesting statics" collection keeps these tests from running in
 * parallel with the other tests that touch Nesting's static state.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalNesting.Tests.Writing
{
    /// <summary>
    /// Writing the nesting (issue 10) from the nesting the host example creates, with parts added through
    /// AddReconstruction from a mesh file. Saving with NestingFile, queue entries and the production hand-off
    /// reach methods that name WPF types.
    /// </summary>
    [Collection("Nesting statics")]
    public class WritingTests
    {
        /// <summary>
        /// The config folder copied next to the test assembly, the same one StartTests uses.
        /// </summary>
        static readonly string ConfigFolder = Path.Combine(Path.GetDirectoryName(typeof(WritingTests).Assembly.Location), "config");

        /// <summary>The example's nesting with the crown(s) the test writes, each placed where it is.</summary>
        static Nesting NestingWithCrowns(TestFiles files, params string[] names)
        {
            // Configure must run before CreateNesting so that the nesting is built on the shipped
            // config; TextWriter.Null discards the example's log.
            DentalNestingExample.Program.Configure(ConfigFolder);
            var nesting = DentalNestingExample.Program.CreateNesting(TextWriter.Null);
            string crown = Start.StartTests.WriteCrown(files.Dir);
            double x = 0;
            foreach (string name in names)
            {
                string file = Path.Combine(files.Dir, name + ".stl");
                // WriteCrown already writes crown_16.stl, so only the other names get a copy of
                // that crown.
                if (!File.Exists(file)) File.Copy(crown, file);
                // The crown is 10 mm across, so steps of 20 mm along x (0, 20, ...) keep the parts
                // 10 mm apart.
                var rec = new Reconstruction(nesting, file, false) { MatrixToWorld = Matrix4.Translation(new Vec3(x, 0, 0)) };
                nesting.AddReconstruction(rec, false);
                x += 20;
            }
            return nesting;
        }

        [Fact]
        public void WriteNestingWritesThePartsAsOneMeshWithTheirMetadata()
        {
            using (var files = new TestFiles())
            using (var nesting = NestingWithCrowns(files, "crown_16"))
            {
                string output = Path.Combine(files.Dir, "job.nest");
                Assert.True(nesting.WriteNesting(output));
                // One crown: 16 side quads, a bottom fan and a top cone, 64 triangles, and its metadata.
                string[] lines = File.ReadAllLines(output);
                // Each of the 16 margin steps adds 4 facets (2 side, 1 bottom, 1 top): 16 × 4 = 64
                // "f " lines.
                Assert.Equal(64, lines.Count(l => l.StartsWith("f ")));
                Assert.Contains(lines, l => l.Contains("crown_16.stl"));
                Assert.True(nesting.NestingWasWritten);
                // NestingWasWrittenToThatFile is true only for the path that was written, and
                // false for any other path.
                Assert.True(nesting.NestingWasWrittenToThatFile(output));
                Assert.False(nesting.NestingWasWrittenToThatFile(Path.Combine(files.Dir, "other.nest")));
            }
        }

        [Fact]
        public void StlSeparateWritesOneStlPerGroupAndNotTheTargetItself()
        {
            using (var files = new TestFiles())
            using (var nesting = NestingWithCrowns(files, "crown_16", "crown_26"))
            {
                // The group files are named from the output's base name, an underscore and the
                // part name: job_crown_16.stl.
                string output = Path.Combine(files.Dir, "job.stlSeparate");
                Assert.True(nesting.WriteNesting(output));
                // Two parts without supports are two groups, each named after its part.
                Assert.True(File.Exists(Path.Combine(files.Dir, "job_crown_16.stl")));
                Assert.True(File.Exists(Path.Combine(files.Dir, "job_crown_26.stl")));
                // Only the group files are written, so there is no written file to remember.
                Assert.False(File.Exists(output));
                Assert.False(nesting.NestingWasWritten);
            }
        }

        [Fact]
        public void DentalNestingXmlWritesTheNestingInfoBesideTheGroupFile()
        {
            using (var files = new TestFiles())
            using (var nesting = NestingWithCrowns(files, "crown_16"))
            {
                string output = Path.Combine(files.Dir, "job.dentalNestingXML");
                Assert.True(nesting.WriteNesting(output));
                Assert.True(File.Exists(Path.Combine(files.Dir, "job_crown_16.stl")));
                // The XML root lists the parts under Reconstructions, the supports under Supports,
                // and would hold a blank under MaterialBlock.
                var info = XDocument.Load(output).Root;
                var part = Assert.Single(info.Element("Reconstructions").Elements("NestingReconstruction"));
                Assert.Equal("0", part.Element("NestingReconstructionID").Value);
                // SaveFileNames holds the group file written for the part, whose name ends in the
                // crown's file name.
                Assert.EndsWith("crown_16.stl", part.Element("SaveFileNames").Element("string").Value);
                Assert.Empty(info.Element("Supports").Elements());
                // No blank can be set here (Nesting.SetMaterialBlock names WPF types): no blank element.
                Assert.Null(info.Element("MaterialBlock"));
                Assert.True(nesting.NestingWasWrittenToThatFile(output));
            }
        }

        // Rule: with ".dentalNestingXML" the nesting info lists the parts of all groups, not only the last one.
        [Fact]
        public void DentalNestingXmlListsThePartsOfEveryGroup()
        {
            using (var files = new TestFiles())
            using (var nesting = NestingWithCrowns(files, "crown_16", "crown_26"))
            {
                string output = Path.Combine(files.Dir, "job.dentalNestingXML");
                Assert.True(nesting.WriteNesting(output));
                var parts = XDocument.Load(output).Root.Element("Reconstructions").Elements("NestingReconstruction");
                // Two crowns without supports form two groups, and both parts must appear in the
                // info file.
                Assert.Equal(2, parts.Count());
            }
        }

        // Rule: when a group file cannot be saved the write fails and the nesting is not marked as written.
        [Fact]
        public void StlSeparateFailsWhenAGroupFileCannotBeSaved()
        {
            using (var files = new TestFiles())
            using (var nesting = NestingWithCrowns(files, "crown_16"))
            {
                // A folder with the group file's name stands where the file would go, so saving it
                // fails.
                files.Folder("job_crown_16.stl");
                Assert.False(nesting.WriteNesting(Path.Combine(files.Dir, "job.stlSeparate")));
                Assert.False(nesting.NestingWasWritten);
            }
        }

        [Fact]
        public void WriteNestingRefusesShortNamesAndMissingFolders()
        {
            using (var files = new TestFiles())
            using (var nesting = NestingWithCrowns(files, "crown_16"))
            {
                // A null name and a two-character name are both refused before anything is
                // written.
                Assert.False(nesting.WriteNesting(null));
                Assert.False(nesting.WriteNesting("ab"));
                string missing = Path.Combine(files.Dir, "no such folder", "job.nest");
                // A path into a folder that does not exist is refused, and the folder is not
                // created.
                Assert.False(nesting.WriteNesting(missing));
                Assert.False(File.Exists(missing));
                Assert.False(nesting.NestingWasWritten);
            }
        }

        [Fact]
        public void WrittenStatusFollowsTheFileAndIsClearedByInvalidation()
        {
            using (var files = new TestFiles())
            using (var nesting = NestingWithCrowns(files, "crown_16"))
            {
                string output = Path.Combine(files.Dir, "job.obj");
                Assert.True(nesting.WriteNesting(output));
                Assert.True(nesting.NestingWasWritten);

                // A later change of the file ends the written state, the flag alone stays.
                File.SetLastWriteTime(output, File.GetLastWriteTime(output).AddMinutes(1));
                Assert.False(nesting.NestingWasWritten);
                Assert.True(nesting.NestingWasWrittenFlagOnly);

                // Forcing it on a missing file changes nothing; on the file it records its date again.
                nesting.NestingForceActivateWrittenStatus(Path.Combine(files.Dir, "missing.obj"));
                // The missing file is ignored, so the recorded file name stays that of the real
                // output.
                Assert.Equal(output, nesting.NestingWasWrittenFileName);
                nesting.NestingForceActivateWrittenStatus(output);
                Assert.True(nesting.NestingWasWritten);

                int raised = 0;
                // Counts how often the invalidation event is raised.
                nesting.OnNestingInvalidateWrittenStatus += n => raised++;
                nesting.NestingInvalidateWrittenStatus();
                Assert.False(nesting.NestingWasWrittenFlagOnly);
                Assert.Equal(1, raised);
                // Already clear: nothing is raised unless asked for.
                nesting.NestingInvalidateWrittenStatus();
                Assert.Equal(1, raised);
                // Passing true raises the event even though the status is already clear.
                nesting.NestingInvalidateWrittenStatus(true);
                Assert.Equal(2, raised);
            }
        }

        [Fact]
        public void ExtensionHelpersPreferCryptoThenConfiguredThenNest()
        {
            // These are shared settings, so the test saves them first and restores them in
            // finally, leaving other tests unaffected.
            var s = Config.ApplicationSettings;
            string crypto = s.NestingCryptoExtension, queue = s.NestingDefaultQueueFileNameExtension, block = s.NestingDefaultMaterialBlockFileNameExtension;
            bool onlyConfidential = s.NestingCryptoExtensionForConfidentialFilesOnly;
            try
            {
                s.NestingCryptoExtension = null;
                s.NestingDefaultQueueFileNameExtension = null;
                s.NestingDefaultMaterialBlockFileNameExtension = "";
                // With no crypto extension and no configured extension (null or empty), both
                // helpers fall back to ".nest".
                Assert.Equal(".nest", Nesting.DefaultNestingQueueFileNameExtension(true));
                Assert.Equal(".nest", Nesting.DefaultMaterialBlockFileNameExtension(true));

                s.NestingCryptoExtension = ".nestE";
                s.NestingDefaultQueueFileNameExtension = ".q";
                s.NestingDefaultMaterialBlockFileNameExtension = ".b";
                s.NestingCryptoExtensionForConfidentialFilesOnly = true;
                // With confidential-only set, the argument true picks the crypto extension and
                // false picks the configured one.
                Assert.Equal(".nestE", Nesting.DefaultNestingQueueFileNameExtension(true));
                Assert.Equal(".q", Nesting.DefaultNestingQueueFileNameExtension(false));
                Assert.Equal(".b", Nesting.DefaultMaterialBlockFileNameExtension(false));
                s.NestingCryptoExtensionForConfidentialFilesOnly = false;
                // With confidential-only cleared, the crypto extension is used even when the
                // argument is false.
                Assert.Equal(".nestE", Nesting.DefaultMaterialBlockFileNameExtension(false));
            }
            finally
            {
                s.NestingCryptoExtension = crypto;
                s.NestingDefaultQueueFileNameExtension = queue;
                s.NestingDefaultMaterialBlockFileNameExtension = block;
                s.NestingCryptoExtensionForConfidentialFilesOnly = onlyConfidential;
            }
        }

        [Fact]
        public void AnEmptyNestingIsSavedToAFileAndLoadedBack()
        {
            DentalNestingExample.Program.Configure(ConfigFolder);
            using (var files = new TestFiles())
            using (var nesting = DentalNestingExample.Program.CreateNesting(TextWriter.Null))
            {
                string file = Path.Combine(files.Dir, "scene.dentalNesting");
                new NestingFile(nesting).Serialize(file);
                NestingFile loaded = NestingFile.Deserialize(file);
                // The loaded nesting is a new object that this test owns, so it is disposed here.
                using (loaded._nesting)
                {
                    // A fresh save carries the current scene version.
                    Assert.Equal(NestingFile._nestingSceneVersionCurrently, loaded._nestingSceneVersion);
                    Assert.Empty(loaded._nesting.Reconstructions);
                    Assert.Empty(loaded._nesting.Supports);
                    Assert.Null(loaded._nesting.MaterialBlock);
                }
                // A file that holds other objects than a nesting's is refused before they are built.
                using (var stream = File.Create(file))
                    new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(stream, new System.Collections.ArrayList { "no nesting" });
                // The exception message names the refused type.
                Assert.Contains("System.Collections.ArrayList", Assert.Throws<System.Runtime.Serialization.SerializationException>(() => NestingFile.Deserialize(file)).Message);
            }
        }

        [Fact]
        public void SavingANestingWithAPartStopsAtTheReconstructionsWpfSliderHandler()
        {
            using (var files = new TestFiles())
            using (var nesting = NestingWithCrowns(files, "crown_16"))
            {
                // The binary formatter reads the methods of each saved type; Reconstruction's
                // _contextMenu_BlockMinimumDistanceSlider_ValueChanged takes a WPF event argument.
                var e = Assert.Throws<FileNotFoundException>(() => new NestingFile(nesting).Serialize(new MemoryStream()));
                // The missing assembly is the WPF one, named in the exception message.
                Assert.Contains("PresentationFramework", e.Message);
            }
        }
    }
}
