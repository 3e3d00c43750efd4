/*
 * Covers the nesting's import entry points. It checks which files Nesting and DataImport accept
 * under each permission switch, and what the construction-info loader writes into a
 * reconstruction's mesh metadata. It also covers drag-and-drop filtering, adding and editing
 * preparation margins, and building one reconstruction from viewer objects. Configure reloads the
 * example's configuration and then sets five switches plus an empty CAM reader list in the static
 * Config.ApplicationSettings. Tests that change switches partway through call Configure() again at
 * the end, so the next test in the shared collection starts from the defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DentalBaseDotNet;
using DentalData;
using DentalNesting.Tests.Start;
using Xunit;

namespace DentalNesting.Tests.Import
{
    /// <summary>Import into the nesting (issue 6), from the start: the example's Configure and CreateNesting.</summary>
    [Collection("Nesting statics")]
    public class ImportTests
    {
        static readonly string ConfigFolder = Path.Combine(Path.GetDirectoryName(typeof(ImportTests).Assembly.Location), "config");

        /// <summary>The example's settings, with the import switches this test names (the others off).</summary>
        static void Configure(bool external = false, bool partial = false, bool threeOx = false, bool constructionInfo = true, bool foreign = false)
        {
            DentalNestingExample.Program.Configure(ConfigFolder);
            var s = Config.ApplicationSettings;
            s.NestingConstructionInfoImportAllowed = constructionInfo;
            s.NestingExternalSTLImportAllowed = external;
            s.NestingPartialInfoImportAllowed = partial;
            s.Nesting3OXImportAllowed = threeOx;
            s.AllowForeignDataType1 = foreign;
            s.NestingExternalSTLDataImportTypesAllowed = "";
        }

        [Fact]
        public void ImportFromFileRefusesCamInfAndUnsupportedFilesBeforeReadingThem()
        {
            Configure(external: true);
            using (var files = new TestFiles())
            using (var nesting = DentalNestingExample.Program.CreateNesting(TextWriter.Null))
            {
                // Even with external STL import on, .cam, .inf and .txt files give null. A missing
                // file and a null path do too, and none of these calls adds a reconstruction.
                foreach (string name in new[] { "job.cam", "job.inf", "notes.txt" })
                    Assert.Null(nesting.ImportReconstructionFromFile(files.Write(name, "x"), true));
                Assert.Null(nesting.ImportReconstructionFromFile(Path.Combine(files.Dir, "missing.stl"), true));
                Assert.Null(nesting.ImportReconstructionFromFile(null, true));
                Assert.Empty(nesting.Reconstructions);
            }
        }

        [Fact]
        public void ConstructionInfoGivesTheCrownItsSubObject()
        {
            Configure();
            using (var files = new TestFiles())
            using (var nesting = DentalNestingExample.Program.CreateNesting(TextWriter.Null))
            {
                string crown = StartTests.WriteCrown(files.Dir);
                // Reaches the private loader by reflection, as ImportSourceTests.LoadWithInfo
                // does, so a renamed method breaks this at run time.
                var load = typeof(DataImport).GetMethod("TryLoadFileWithConstructionInfoDataForReconstruction", BindingFlags.NonPublic | BindingFlags.Static);
                // The third element is the by-ref invalid flag, which Invoke writes back into the
                // array.
                var args = new object[] { nesting, crown, false, null };
                var rec = (Reconstruction)load.Invoke(null, args);
                Assert.False((bool)args[2]);
                // Sub-object 0 is the preparation margin (the bottom), 1 the crown itself.
                Assert.Equal(2, rec.GetMeshData_Int("SubObject_Count"));
                Assert.Equal(16, rec.GetMeshData_PointArray("SubObject_MarginPreparation_0").Count);
                Assert.Equal(("CROWN", 16, "ConstructionInfo", "Zirconia"), (rec.GetMeshData_String("SubObject_TypeString_1"),
                    rec.GetMeshData_Int("SubObject_ToothNumber_1"), rec.GetMeshData_String("SubObject_DataImportType_1"), rec.GetMeshData_String("SubObject_MaterialNameCAD_1")));

                // A mesh without construction info beside it gives nothing, and no invalid info was found.
                args = new object[] { nesting, files.Write("other.stl", Readers.ReaderTest.Stl), true, null };
                Assert.Null(load.Invoke(null, args));
                Assert.False((bool)args[2]);
            }
        }

        [Fact]
        public void SupportedImportTypesFollowThePermissionSettings()
        {
            Configure();
            using (var files = new TestFiles())
            {
                string crown = StartTests.WriteCrown(files.Dir);
                string bare = files.Write("other.stl", Readers.ReaderTest.Stl);
                // None of these files needs valid content, because the checks below look only at
                // names, existence and switches.
                string cam = files.Write("job.cam", "x"), partialInfo = files.Write("p.partialInfo", "x"), ci = Path.ChangeExtension(crown, ".constructionInfo");
                Assert.True(Nesting.IsSupportedImportFileType(crown, false, true));
                Assert.True(DataImport.IsValidDragDropFileName(ci));
                // With the default switches, partial info and CAM project files are refused, and
                // so is a construction info file that does not exist.
                Assert.False(DataImport.IsValidDragDropFileName(partialInfo));
                Assert.False(DataImport.IsValidDragDropFileName(cam));
                Assert.False(DataImport.IsValidDragDropFileName(Path.Combine(files.Dir, "missing.constructionInfo")));

                Configure(partial: true);
                Assert.True(DataImport.IsValidDragDropFileName(partialInfo));

                Configure(constructionInfo: false);
                // Turning construction info import off refuses even the crown's own
                // .constructionInfo.
                Assert.False(DataImport.IsValidDragDropFileName(ci));

                // A DCM counts when a .3ox order whose name it contains lies beside it, under both 3OX switches.
                string dcm = files.Write("case_11.dcm", "x");
                files.Write("case.3ox", "<x/>");
                // The 3OX switch alone does not accept the DCM. It needs AllowForeignDataType1 as
                // well, and the two calls after this one show each half on its own.
                Assert.False(Nesting.IsSupportedImportFileType(dcm, true, true));
                Configure(threeOx: true, foreign: true);
                Assert.True(Nesting.IsSupportedImportFileType(dcm, true, true));
                Configure(threeOx: true);
                Assert.False(Nesting.IsSupportedImportFileType(dcm, true, true));

                Configure(external: true);
                Config.ApplicationSettings.NestingExternalSTLDataImportTypesAllowed = "WIZ4";
                // With external STL on and "WIZ4" listed, CAM projects are allowed while INF
                // projects are not, and a bare STL becomes a valid drop.
                Assert.True(DataImport.DataImportAllowed_CAM);
                Assert.False(DataImport.DataImportAllowed_INF);
                Assert.True(DataImport.IsValidDragDropFileName(bare));
                Configure();
            }
        }

        [Fact]
        public void ConstructionInfoListsItsMeshFilesUnderTheImportSwitches()
        {
            Configure();
            using (var files = new TestFiles())
            {
                string ci = Path.ChangeExtension(StartTests.WriteCrown(files.Dir), ".constructionInfo");
                // The list holds the mesh name exactly as the info file records it.
                Assert.Equal(new[] { "crown_16.stl" }, DataImport.LoadConstructionInfoFileList(ci, true));
                // Text that is not XML and a missing file both give null.
                Assert.Null(DataImport.LoadConstructionInfoFileList(files.Write("bad.constructionInfo", "not xml"), true));
                Assert.Null(DataImport.LoadConstructionInfoFileList(Path.Combine(files.Dir, "missing.constructionInfo"), true));
                Configure(constructionInfo: false);
                // With construction info import off, a valid file gives an empty list rather than
                // null.
                Assert.Empty(DataImport.LoadConstructionInfoFileList(ci, true));
                Configure();
            }
        }

        [Fact]
        public void AWindowsFormsDropKeepsTheValidNames()
        {
            Configure();
            using (var files = new TestFiles())
            {
                string job = files.Folder("job");
                string crown = StartTests.WriteCrown(job);
                string ci = Path.ChangeExtension(crown, ".constructionInfo"), cam = files.Write("job.cam", "x");
                // The Windows Forms data object carries both paths in the FileDrop format.
                var data = new System.Windows.Forms.DataObject(System.Windows.Forms.DataFormats.FileDrop, new[] { ci, cam });
                var drop = new System.Windows.Forms.DragEventArgs(data, 0, 0, 0, System.Windows.Forms.DragDropEffects.Copy, System.Windows.Forms.DragDropEffects.Copy);
                // Only the .constructionInfo survives, because the .cam is refused under the
                // default switches.
                Assert.Equal(new[] { ci }, DataImport.FetchFilesToLoad(drop, false));
                // Resolving to mesh files (FetchFilesToLoad(List<string>)) names MessageBoxButton: not run here.
                Assert.Empty(DataImport.FetchFilesToLoad((System.Windows.Forms.DragEventArgs)null, true));
            }
        }

        [Fact]
        public void MarginsOfAnImportedPartAreAddedTypedConvertedAndDeleted()
        {
            Configure();
            using (var files = new TestFiles())
            using (var nesting = DentalNestingExample.Program.CreateNesting(TextWriter.Null))
            using (var rec = new Reconstruction(nesting, StartTests.WriteCrown(files.Dir), false))
            {
                // Eight points on a circle of radius 5 in the plane z = 0.
                var margin = Enumerable.Range(0, 8).Select(i => new Vec3(5 * Math.Cos(i * Math.PI / 4), 5 * Math.Sin(i * Math.PI / 4), 0)).ToList();
                int id = -1;
                // A margin of only three points is not accepted, and the call returns null.
                Assert.Null(DataImport.AddNewOrUpdateExistingPreparationMarginToReconstruction(rec, margin.Take(3).ToList(), null, null, null, null, ref id, null, Vec3.AxisZ));
                // The full margin is added as a new sub-object, and its index, 0, comes back
                // through the ref id.
                Assert.NotNull(DataImport.AddNewOrUpdateExistingPreparationMarginToReconstruction(rec, margin, null, ReconstructionType.CROWN_FULL_CONTOUR, null, null, ref id, null, new Vec3(0, 0, 2), -1, false));
                Assert.Equal(0, id);
                Assert.Equal(1, rec.GetMeshData_Int("SubObject_Count"));
                Assert.Equal(8, rec.GetMeshData_PointArray("SubObject_MarginPreparation_0").Count);
                // The insertion axis is stored as given, still (0, 0, 2) at this point.
                Assert.Equal(new Vec3(0, 0, 2), rec.GetMeshData_Direction("SubObject_AxisInsertionForBridge_0"));

                DataImport.SetPreparationMarginType(rec, 0, ReconstructionType.CROWN_FULL_CONTOUR, ToothPartType.Inlay);
                // The type string is "Inlay", not an upper-case name like the "CROWN" written on
                // import.
                Assert.Equal("Inlay", rec.GetMeshData_String("SubObject_TypeString_0"));

                rec.ClearMeshData("SubObject_LoadNestingMatrix_0");
                // Only the unindexed key holds the matrix now.
                rec.SetMeshData_Matrix4("SubObject_LoadNestingMatrix", Matrix4.Translation(new Vec3(1, 2, 3)));
                // Preparing the edit fills the indexed key for sub-object 0 from the unindexed
                // matrix.
                DataImport.PrepareEditReconstruction(rec);
                Assert.Equal(Matrix4.Translation(new Vec3(1, 2, 3)), rec.GetMeshData_Matrix4("SubObject_LoadNestingMatrix_0"));
                DataImport.UpdateMetaDataAfterEditReconstructions(rec);
                // After the update, sub-object 0 names the mesh file, and its axis reads back as
                // AxisZ instead of (0, 0, 2).
                Assert.Equal("crown_16.stl", rec.GetMeshData_String("SubObject_SaveFileName_0"));
                Assert.Equal(Vec3.AxisZ, rec.GetMeshData_Direction("SubObject_AxisInsertionForBridge_0"));
                // A zero vector removes the axis entry altogether.
                DataImport.DefineAxisInsertionForBridge(rec, Vec3.Zero);
                Assert.Null(rec.GetMeshData_Direction("SubObject_AxisInsertionForBridge_0"));

                // A wrong surface type throws and leaves the preparation margin in place for the right one.
                Assert.Throws<Exception>(() => DataImport.ConvertPreparationMarginToImplantMargin(rec, 0, SurfaceType.PreparationMargin));
                // The conversion returns the new key suffix and removes the preparation margin
                // key.
                Assert.Equal("MarginImplantGeometry", DataImport.ConvertPreparationMarginToImplantMargin(rec, 0, SurfaceType.MarginImplantMargin));
                Assert.Null(rec.GetMeshData_PointArray("SubObject_MarginPreparation_0"));
                // Index -1 is refused, while deleting index 0 succeeds and removes the converted
                // implant geometry.
                Assert.False(DataImport.DeletePreparationMargin(rec, -1, true));
                Assert.True(DataImport.DeletePreparationMargin(rec, 0, true));
                Assert.Null(rec.GetMeshData_PointArray("SubObject_MarginImplantGeometry_0"));
            }
        }

        [Fact]
        public void ViewerObjectsBecomeOnePartLaidFlat()
        {
            Configure();
            using (var files = new TestFiles())
            using (var nesting = DentalNestingExample.Program.CreateNesting(TextWriter.Null))
            {
                var crown = new ViewerObject(null, StartTests.WriteCrown(files.Dir));
                // An empty viewer object produces no reconstruction.
                Assert.Null(nesting.CreateReconstructionFromObjects(new List<ViewerObject> { new ViewerObject() }, Vec3.AxisZ, false, false));
                Reconstruction rec = nesting.CreateReconstructionFromObjects(new List<ViewerObject> { crown }, Vec3.AxisX, false, false);
                Assert.NotNull(rec);
                // The part rests at z = 0 after being laid down with X as the given axis.
                Assert.Equal(0, rec.Location.z, 6);
                // Laid on its side (X to Z), then turned so that its longer XY side (the 10 mm diameter) runs along X.
                Assert.Equal(10, rec.BoundingBox.Max.x - rec.BoundingBox.Min.x, 3);
                Assert.Equal(8, rec.BoundingBox.Max.y - rec.BoundingBox.Min.y, 3);
            }
        }
    }
}
