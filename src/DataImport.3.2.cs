/*
 * Imports one file into a Reconstruction for nesting by trying importers in turn until one yields
 * triangles. The first is the Reconstruction constructor for material-block extensions, then the
 * construction-info loader. For .stl files a CAM construction reader follows: it assembles meshes
 * from the construction's parts, projects margin curves onto them and writes per-margin SubObject_
 * metadata. A finally block falls back to a direct load or an interop conversion, but only when
 * the try body ran to its end. Any result still lacking SubObject_Count gets one raw sub-object
 * and then goes through PrepareEditReconstruction unless flagged otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows;
using System.Media;

using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalData.ToothDetails;
using DentalNesting.InterOp;

namespace DentalNesting
{
    //**************************************
    // Data Import
    //**************************************
    public partial class DataImport
    {
        /// <summary>
        /// Returns null in several cases: a missing file, a .cam or .inf extension, a stage that
        /// refuses the file under the current settings, or a user who cancels the CAM import
        /// report. Otherwise it returns the first importer result that has triangles. The out flag
        /// can be raised by the construction-info loader or once a CAM reader accepts the file, and
        /// the CAM stage clears it again when it finishes normally. The returned reconstruction is
        /// not disposed here on success.
        /// </summary>
        public static Reconstruction ImportReconstruction(Nesting Nesting, string fname, out bool doNotTryToImportRawData)
        {
            // Cleared up front so that every early return reports false unless the
            // construction-info loader or the CAM stage raises it.
            doNotTryToImportRawData = false;

            // An empty or missing name leaves before the try block, so neither the fallback
            // importers nor the debug save run for it.
            if (string.IsNullOrEmpty(fname) || !File.Exists(fname))
                return null;

            Reconstruction rr = null;
            // Set only as the last step of the try body, and tested by the finally block. Early
            // returns and exceptions that escape the try therefore skip the fallback importers. A
            // body that runs through with rr still null gets them.
            bool tryBlockCompleted = false;

            try
            {
                // The extension is lower-cased once, so the checks below match regardless of the
                // file's casing; for example ".STL" compares as ".stl".
                string fext = Path.GetExtension(fname).ToLowerInvariant();

                // The returned null stands; the finally block runs no fallbacks after an early
                // return.
                if (fext.EndsWith(".cam") || fext.EndsWith(".inf"))
                    return null;

                // Stage one: extensions listed by MaterialBlockLibrary are loaded by the
                // Reconstruction constructor directly, without any CAM reader.
                if (MaterialBlockLibrary.SupportedFileExtensionsLowerCase.Contains(fext))
                {
                    try
                    {
                        rr = new Reconstruction(Nesting, fname);
                        // A load with no triangles is disposed and discarded, so the later stages
                        // get their turn with rr null.
                        if (rr.TriangleCount == 0)
                        {
                            rr.Dispose();
                            rr = null;
                        }
                        else
                        {
                            // Without external-STL permission, only files that carry sub-object
                            // metadata are accepted. A missing SubObject_Count reads as zero, so
                            // such a file is dropped here and the next stages are tried.
                            if (!DentalData.Config.ApplicationSettings.NestingExternalSTLImportAllowed)
                            {
                                // only valid meta data loaded
                                int ct = rr.GetMeshData_Int("SubObject_Count") ?? 0;

                                if (ct == 0)
                                {
                                    rr.Dispose();
                                    rr = null;
                                }
                            }
                        }
                    }
                    catch (Exception ex0)
                    {
                        // The failure is logged without rethrowing; rr stays null and the next
                        // stage is tried.
                        ErrorReporting.HandleException(new Exception("Nesting.ImportReconstructionException", ex0), false);
                    }
                }

                //****************************************************************************************
                // try to load all supported rec native formats supported
                //****************************************************************************************
                if ((rr == null) && DentalData.Config.ApplicationSettings.NestingConstructionInfoImportAllowed)
                {
                    // Stage two, allowed by its own setting. The loader may set the out flag even
                    // when it returns null, which is what the check below reacts to.
                    rr = TryLoadFileWithConstructionInfoDataForReconstruction(Nesting, fname, out doNotTryToImportRawData);

                    if (rr == null)
                    {
                        // A refusal from the loader ends the whole import with null when external
                        // STL files are not allowed. With that permission, the .stl stage below
                        // still gets a chance.
                        if (doNotTryToImportRawData && !DentalData.Config.ApplicationSettings.NestingExternalSTLImportAllowed)
                            return null;
                    }

                    ActivateNestingGenericCAMAutoDetection(rr, false);
                }

                //****************************************************************************************
                // try to load all stl formats supported
                //****************************************************************************************
                if ((rr == null) && (Path.GetExtension(fname).ToLowerInvariant() == ".stl"))
                {
                    // Returning here also skips the fallback importers, because tryBlockCompleted
                    // is still false.
                    if (!DentalData.Config.ApplicationSettings.NestingExternalSTLImportAllowed)
                        return null;

                    try
                    {
                        //****************************************************************************************
                        // read CAMFiles ...
                        //****************************************************************************************
                        DentalCAMReaders.Importer.ParseMessageCollection pmc = new DentalCAMReaders.Importer.ParseMessageCollection();

                        // The parse messages gathered in pmc over the whole stage decide the
                        // dialog shown at the end. Warnings are also copied into the metadata of
                        // every sub-object.
                        var ccList = DentalCAMReaders.Importer.CAMConstructionProvider.Load(fname, pmc);

                        // Only the first construction's reader descriptor is checked. An empty,
                        // null or disallowed result leaves rr null, and the finally block then
                        // tries the raw fallbacks.
                        if ((ccList != null) && (ccList.Count > 0) && DataCAMReaderDescriptorAllowed(ccList[0].CAMReaderDescriptor))
                        {
                            // From here on the file counts as a CAM-reader file. The flag is
                            // cleared again only when the import below completes. A failure inside
                            // it leaves the flag raised for the caller.
                            doNotTryToImportRawData = true;

                            // Extra constructions are only reported; only ccList[0] is imported.
                            if (ccList.Count != 1)
                                ErrorReporting.HandleException(new Exception("ccListCount  must be one in DataImport.ImportReconstruction: " + ccList[0].CAMReaderDescriptor), false);

                            var cc = ccList[0];

                            // A missing reader descriptor is only reported here. The import
                            // continues, and a null descriptor is later written as "Unknown" in
                            // the import type and info strings.
                            if (string.IsNullOrEmpty(cc.CAMReaderDescriptor))
                                ErrorReporting.HandleException(new Exception("CAMConstructionProvider.Load returned cc with cc.CAMReaderDescriptor not defined for " + cc.CAMReaderType), false);

                            // try loading of meta data infos....
                            //
                            bool metaDataLoaded = false;

                            // The target starts without triangles. Component meshes are copied
                            // into it one by one, and its metadata is rebuilt from scratch after
                            // ClearMeshData further down.
                            rr = new Reconstruction(Nesting);
                            rr.SetMeshData_Int("SubObject_Count", 0);
                            // Maps each synthetic margin, built from the boundary of an
                            // implant-geometry component, to that component mesh. The meshes are
                            // kept only for ray tests that match margins to implants. The finally
                            // block at the end of this stage disposes them on every path.
                            Dictionary<DentalCAMReaders.Importer.CAMMargin, ViewerObject> importedImplantGeometryComponents = new Dictionary<DentalCAMReaders.Importer.CAMMargin, ViewerObject>();
                            try
                            {
                                // A missing or empty margin list is only a warning. Meshes are
                                // still imported, but no per-margin metadata is written, and the
                                // "No Valid Meta Data loaded" warning follows.
                                if ((cc.Margins == null) || (cc.Margins.Count == 0))
                                {
                                    pmc.Add(new DentalCAMReaders.Importer.ParseMessage("Non margins could be loaded!", DentalCAMReaders.Importer.ParseMessageType.Warning));
                                }

                                List<DentalCAMReaders.Importer.CAMMargin> displayedMargins = new();
                                // Keyed by the file name exactly as the CAM file gives it, so an
                                // implant-geometry file referenced by several parts is read only
                                // once.
                                HashSet<string> importedStlFileNames = new HashSet<string>();

                                if ((cc.Margins != null) && (cc.Margins.Count > 0))
                                {
                                    // Chooses which margins get metadata. If any Preparation
                                    // margin exists, only those are kept; otherwise only
                                    // CrownBorder margins, otherwise only CementGap ones, and when
                                    // none of the three types occurs, all margins. Every kept
                                    // margin needs more than two points. For example, CrownBorder,
                                    // CementGap and ImplantGeometry margins together keep only the
                                    // CrownBorder one.
                                    bool onlyPrepDisplayedMargins = cc.Margins.FirstOrDefault(p => p.Type == DentalCAMReaders.Importer.MarginType.Preparation) != null;
                                    bool onlyCrownDisplayedMargins = cc.Margins.FirstOrDefault(p => p.Type == DentalCAMReaders.Importer.MarginType.CrownBorder) != null;
                                    bool onlyImplantDisplayedMargins = cc.Margins.FirstOrDefault(p => p.Type == DentalCAMReaders.Importer.MarginType.CementGap) != null;

                                    foreach (var m in cc.Margins)
                                    {
                                        if ((m.Points != null) && (m.Points.Count > 2))
                                        {
                                            if (onlyPrepDisplayedMargins && (m.Type != DentalCAMReaders.Importer.MarginType.Preparation))
                                                continue;
                                            else if (!onlyPrepDisplayedMargins && onlyCrownDisplayedMargins && (m.Type != DentalCAMReaders.Importer.MarginType.CrownBorder))
                                                continue;
                                            else if (!onlyPrepDisplayedMargins && !onlyCrownDisplayedMargins && onlyImplantDisplayedMargins && (m.Type != DentalCAMReaders.Importer.MarginType.CementGap))
                                                continue;

                                            displayedMargins.Add(m);
                                        }
                                    }
                                }

                                //****************************************************
                                // insertion axes will be defined by axis 
                                //****************************************************
                                if ((cc.Parts != null) && (cc.Parts.Count > 0))
                                {
                                    // Stays zero when the construction gives neither angles nor a
                                    // usable global axis. A zero mainDirection later selects crown
                                    // rather than bridge surface types and stores no secondary
                                    // axis.
                                    Vec3 mainDirection = Vec3.Zero;
                                    // Having either angle, even one equal to 0, already sets the
                                    // direction to +Z.
                                    if (cc.WIZ_AngleA != null || cc.WIZ_AngleB != null)
                                    {
                                        mainDirection = Vec3.AxisZ;

                                        var angleA = cc.WIZ_AngleA ?? 0.0;
                                        var angleB = cc.WIZ_AngleB ?? 0.0;

                                        // NaN angles count as zero, so a NaN pair also yields +Z.
                                        if (double.IsNaN(angleA) == true) angleA = 0.0;
                                        if (double.IsNaN(angleB) == true) angleB = 0.0;

                                        if ((angleA != 0.0) || (angleB != 0.0))
                                        {
                                            // Degrees become radians. Z is rotated by -B about Y
                                            // and then by -A about X. For example, A = 10 and B =
                                            // 0 leave the Y rotation as identity and tilt Z by 10
                                            // degrees within the YZ plane.
                                            Matrix4 mx = Matrix4.Rotation(Vec3.AxisX, -angleA / 180.0 * Math.PI);
                                            Matrix4 my = Matrix4.Rotation(Vec3.AxisY, -angleB / 180.0 * Math.PI);
                                            var v = mx.MultDirMatrix(my.MultDirMatrix(Vec3.AxisZ));
                                            mainDirection = v.GetNormalized();

                                            // The direction is still built with B, but a non-zero
                                            // B adds a warning to the report.
                                            if (angleB != 0.0)
                                                pmc.Add(new DentalCAMReaders.Importer.ParseMessage("Non-zero WinkelB are not supported!", DentalCAMReaders.Importer.ParseMessageType.Warning));
                                        }
                                    }

                                    if (cc.Axes != null)
                                    {
                                        // The first global axis, one with a negative tooth id,
                                        // whose direction is finite and non-zero replaces the
                                        // angle-based direction. Per-tooth axes are ignored at
                                        // this step.
                                        foreach (var axis in cc.Axes)
                                        {
                                            if (axis.ToothId < 0)
                                            {
                                                Vec3 d = axis.TargetPoint - axis.SourcePoint;
                                                if (!d.isNaN_Or_Infinity)
                                                {
                                                    d.Normalize();

                                                    if (!d.isZeroVector)
                                                    {
                                                        mainDirection = d;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    List<ViewerObject> combinedIntegratedSurfaceParts = new List<ViewerObject>();

                                    // read axis... angle to coordinate axis..
                                    Vec3 mainAxis = Vec3.Zero;
                                    // mainAxis snaps mainDirection to the signed coordinate axis
                                    // of its largest absolute component. Example: (0.2, -0.9, 0.3)
                                    // gives absolute values (0.2, 0.9, 0.3), index 1, so mainAxis
                                    // becomes (0, -1, 0).
                                    if (!mainDirection.isNaN_Or_Infinity && !mainDirection.isZeroVector)
                                    {
                                        var av = new Vec3(Math.Abs(mainDirection[0]), Math.Abs(mainDirection[1]), Math.Abs(mainDirection[2]));

                                        int axis = av.MaxCoord;

                                        mainAxis = Vec3.Zero;
                                        // Math.Sign keeps the direction along the chosen axis.
                                        // Zero vectors were excluded just above, so the largest
                                        // component is not zero.
                                        mainAxis[axis] = 1.0 * Math.Sign(mainDirection[axis]);
                                    }

                                    // Without a main direction, an axis whose Id is "Direction"
                                    // and whose tooth id is zero or negative becomes mainAxis. It
                                    // is used as its normalized vector, without snapping to a
                                    // coordinate axis.
                                    if (mainAxis.isZeroVector && (cc.Axes != null))
                                    {
                                        foreach (var axis in cc.Axes)
                                        {
                                            if ((axis.ToothId < 0) || (axis.ToothId == 0))
                                            {
                                                Vec3 d = axis.TargetPoint - axis.SourcePoint;
                                                if (!d.isNaN_Or_Infinity)
                                                {
                                                    d.Normalize();

                                                    if ((!d.isZeroVector) && (axis.Id == "Direction"))
                                                    {
                                                        mainAxis = d;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    try
                                    {
                                        // loadedComponents groups each CAM file's component meshes
                                        // with the part that first referenced the file.
                                        // loadedComponentCAMFiles maps each component back to its
                                        // file. The sort comparator and the copy loop below look
                                        // every component up in both maps, so each entry of
                                        // combinedIntegratedSurfaceParts must be registered in
                                        // them.
                                        Dictionary<
                                            DentalCAMReaders.Importer.CAMFile,
                                            KeyValuePair<DentalCAMReaders.Importer.CAMPart, List<ViewerObject>>> loadedComponents = new Dictionary<
                                                DentalCAMReaders.Importer.CAMFile,
                                                KeyValuePair<DentalCAMReaders.Importer.CAMPart, List<ViewerObject>>>();

                                        List<ViewerObject> describeFeatureEdgeComponent = new List<ViewerObject>();
                                        List<ViewerObject> tooContactFaceComponent = new List<ViewerObject>();
                                        Dictionary<ViewerObject, DentalCAMReaders.Importer.CAMFile> loadedComponentCAMFiles = new Dictionary<ViewerObject, DentalCAMReaders.Importer.CAMFile>();

                                        foreach (var part in cc.Parts)
                                        {
                                            foreach (var file in part.CAMFiles)
                                            {
                                                var fileName = file.FileName;

                                                if (!string.IsNullOrEmpty(fileName))
                                                {
                                                    // Implant-geometry files are not copied into the
                                                    // reconstruction. Their components only yield
                                                    // synthetic margins and serve as ray targets when
                                                    // margins are matched to implants.
                                                    if (part.Type == DentalCAMReaders.Importer.CAMPartType.ImplantGeometry)
                                                    {
                                                        // Unlike other parts, the name is used as given
                                                        // here, without resolving it against the import
                                                        // file's folder.
                                                        if (!importedStlFileNames.Contains(fileName))
                                                        {
                                                            importedStlFileNames.Add(fileName);

                                                            if (File.Exists(fileName))
                                                            {
                                                                //**********************************************************************
                                                                // Only import Implant-Geometry when no Impant-Margin has been loaded...
                                                                //**********************************************************************
                                                                if ((cc.Margins == null) || !cc.Margins.Exists(m => (m.Type == DentalCAMReaders.Importer.MarginType.ImplantGeometry) && (m.ToothId >= 0) && (part.ToothIdList != null && part.ToothIdList.Contains(m.ToothId))))
                                                                {
                                                                    try
                                                                    {
                                                                        // The whole-file mesh is disposed by the using
                                                                        // block; only its split components can outlive it,
                                                                        // and only when kept in
                                                                        // importedImplantGeometryComponents.
                                                                        using (ViewerObject vo = new ViewerObject(Nesting.Scene, fileName))
                                                                        {
                                                                            if (vo.TriangleCount > 0)
                                                                            {
                                                                                foreach (ViewerObject vo2 in vo.GetMeshComponents(false))
                                                                                {
                                                                                    // Components stay out of the viewer; they serve
                                                                                    // computation only.
                                                                                    vo2.IsAddedToViewer = false;

                                                                                    try
                                                                                    {
                                                                                        // boundary analysis, and create margin...
                                                                                        {
                                                                                            // The longest boundary of the component becomes the
                                                                                            // outline of its synthetic margin. A boundary of two
                                                                                            // points or fewer yields no margin, and the
                                                                                            // component is disposed below.
                                                                                            var b0 = MeshWay.GetLongestBoundary(vo2, true);

                                                                                            if ((b0 != null) && (b0.Count > 2))
                                                                                            {
                                                                                                // The boundary's circular orientation follows
                                                                                                // mainAxis when it is valid, else +Z. The same
                                                                                                // vector picks the plane for the tooth lookup below.
                                                                                                Vec3 plane = Vec3.AxisZ;
                                                                                                if (!mainAxis.isNaN_Or_Infinity && !mainAxis.isZeroVector)
                                                                                                    plane = mainAxis;

                                                                                                b0.AdoptCircleOrientation(plane);

                                                                                                vo2.SetFeatureLabels(FeatureLabel.None, FeatureLabel.Complete_Surface);
                                                                                                b0.SetFeatureLabels(FeatureLabel.Complete_Surface, FeatureLabel.None);

                                                                                                // create acceleration structurs..
                                                                                                vo2.InitMeshAcceleratorsForRays();

                                                                                                // try to find the tooth id
                                                                                                DentalCAMReaders.Importer.CAMMargin fIdent = null;

                                                                                                // The ray accelerators built just above let the
                                                                                                // intersection tests below run on this component.
                                                                                                ViewerObject fIdentMesh = vo2;

                                                                                                // Tooth lookup: the first CementGap margin with more
                                                                                                // than three points whose bounding-box center lies
                                                                                                // over this component, tested along the normal of
                                                                                                // the box plane chosen by the plane vector above,
                                                                                                // gives its tooth id.
                                                                                                foreach (var m in cc.Margins ?? new List<DentalCAMReaders.Importer.CAMMargin>())
                                                                                                {
                                                                                                    if ((m.Points != null) && (m.Points.Count > 3) && (m.Type == DentalCAMReaders.Importer.MarginType.CementGap))
                                                                                                    {
                                                                                                        OBox3 ob = new OBox3(m.Points);
                                                                                                        var c = ob.Center;
                                                                                                        var n = ob.GetPlane(plane).Normal;

                                                                                                        // Both rays start 0.1 behind the center and point
                                                                                                        // through it, one along n and one against it. A hit
                                                                                                        // on either side of the margin plane therefore
                                                                                                        // counts, with a search range of 0 to
                                                                                                        // Double.MaxValue.
                                                                                                        if ((fIdentMesh.findRayIntersection(new Ray(c - n * 0.1, n), 0.0, Double.MaxValue) != null) ||
                                                                                                            (fIdentMesh.findRayIntersection(new Ray(c + n * 0.1, -n), 0.0, Double.MaxValue) != null))
                                                                                                        {
                                                                                                            fIdent = m;
                                                                                                            break;
                                                                                                        }
                                                                                                    }
                                                                                                }

                                                                                                var mrgn = new DentalCAMReaders.Importer.CAMMargin();
                                                                                                mrgn.Type = DentalCAMReaders.Importer.MarginType.ImplantGeometry;

                                                                                                // A matched non-negative tooth id is taken over.
                                                                                                // Otherwise the margin gets a unique negative
                                                                                                // placeholder from the number of components kept so
                                                                                                // far. The first kept component without a tooth gets
                                                                                                // -1; with one component already kept, the next
                                                                                                // unmatched one gets -2.
                                                                                                mrgn.ToothId = (fIdent != null) && (fIdent.ToothId >= 0) ? fIdent.ToothId : -(1 + importedImplantGeometryComponents.Count);

                                                                                                mrgn.Points = b0.Points;
                                                                                                mrgn.Name = fileName;

                                                                                                // Storing the component here is what spares it from
                                                                                                // the disposal check below. Stored components are
                                                                                                // disposed later, in the finally block of this
                                                                                                // stage.
                                                                                                importedImplantGeometryComponents[mrgn] = vo2;
                                                                                            }
                                                                                        }
                                                                                    }
                                                                                    catch (Exception)
                                                                                    {
                                                                                        // handle boundary exception
                                                                                        pmc.Add(new DentalCAMReaders.Importer.ParseMessage("BorderProblem in ImplantGeometry:" + file.FileName + ". ", DentalCAMReaders.Importer.ParseMessageType.Warning));
                                                                                    }

                                                                                    // Components that yielded no margin, including those
                                                                                    // whose boundary step threw, are disposed right
                                                                                    // away.
                                                                                    if (!importedImplantGeometryComponents.ContainsValue(vo2))
                                                                                        vo2.Dispose();
                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                pmc.Add(new DentalCAMReaders.Importer.ParseMessage("No Triangles in ImplantGeometry:" + file.FileName + ". ", DentalCAMReaders.Importer.ParseMessageType.Warning));
                                                                            }
                                                                        }
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        ErrorReporting.HandleException(new Exception("Nesting.DataImport.GetMeshComponentError.ImplantGeometry", ex), false);
                                                                        pmc.Add(new DentalCAMReaders.Importer.ParseMessage("ExceptionError in ImplantGeometry:" + file.FileName + ". " + ex.ToString(), DentalCAMReaders.Importer.ParseMessageType.Critical));
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Non-rooted names of other parts are resolved
                                                        // against the import file's folder. For example,
                                                        // "crown.stl" referenced from "dir\a.stl" becomes
                                                        // "dir\crown.stl". A missing file is only a warning.
                                                        if (!Path.IsPathRooted(fileName))
                                                            fileName = Path.GetDirectoryName(fname) + "\\" + fileName;

                                                        if (!File.Exists(fileName))
                                                        {
                                                            pmc.Add(new DentalCAMReaders.Importer.ParseMessage("Missing file:" + fileName, DentalCAMReaders.Importer.ParseMessageType.Warning));
                                                        }
                                                        else
                                                        {
                                                            try
                                                            {
                                                                using (var voPart = new ViewerObject(Nesting.Scene, fileName))
                                                                {
                                                                    if (voPart.TriangleCount > 0)
                                                                    {
                                                                        List<ViewerObject> vos = null;
                                                                        // A preform denture blank is kept as a single object
                                                                        // holding a copy of the whole mesh. Other parts are
                                                                        // split into mesh components, each handled
                                                                        // separately below.
                                                                        if (part.Type == DentalCAMReaders.Importer.CAMPartType.PreformBlankDenture)
                                                                        {
                                                                            var vo0 = new ViewerObject(Nesting.Scene) { FileName = fileName };
                                                                            vo0.SetMeshFrom(voPart, false);
                                                                            vos = new List<ViewerObject>() { vo0 };
                                                                        }
                                                                        else
                                                                            vos = voPart.GetMeshComponents(false);

                                                                        if ((vos == null) || (vos.Count == 0))
                                                                        {
                                                                            pmc.Add(new DentalCAMReaders.Importer.ParseMessage("Invalid Mesh Components in:" + file.FileName, DentalCAMReaders.Importer.ParseMessageType.Warning));
                                                                            // continue moves on to the part's next file; the
                                                                            // using block still disposes voPart.
                                                                            continue;
                                                                        }

                                                                        // Every component collected here is disposed in the
                                                                        // finally block below, after its triangles have been
                                                                        // copied into rr.
                                                                        combinedIntegratedSurfaceParts.AddRange(vos);

                                                                        // When several parts name the same CAM file object,
                                                                        // the first part to load it stays as its owner in
                                                                        // the key, and later components are appended to its
                                                                        // list.
                                                                        if (!loadedComponents.ContainsKey(file))
                                                                            loadedComponents[file] = new KeyValuePair<DentalCAMReaders.Importer.CAMPart, List<ViewerObject>>(part, new List<ViewerObject>());

                                                                        foreach (var vo in vos)
                                                                        {
                                                                            loadedComponents[file].Value.Add(vo);
                                                                            loadedComponentCAMFiles[vo] = file;

                                                                            // Border and contact-surface files of coping, inlay,
                                                                            // mixed or undefined parts are also listed in their
                                                                            // own collections.
                                                                            if ((part.Type == DentalCAMReaders.Importer.CAMPartType.Coping) || (part.Type == DentalCAMReaders.Importer.CAMPartType.Inlay) ||
                                                                                (part.Type == DentalCAMReaders.Importer.CAMPartType.Mixed) || (part.Type == DentalCAMReaders.Importer.CAMPartType.Undefined))
                                                                            {
                                                                                if (file.Type == DentalCAMReaders.Importer.CAMFileType.Border)
                                                                                    describeFeatureEdgeComponent.Add(vo);

                                                                                if (file.Type == DentalCAMReaders.Importer.CAMFileType.ContactSurface)
                                                                                    tooContactFaceComponent.Add(vo);
                                                                            }
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        pmc.Add(new DentalCAMReaders.Importer.ParseMessage("No Triangles found in:" + file.FileName, DentalCAMReaders.Importer.ParseMessageType.Warning));
                                                                    }
                                                                }
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                // A failing file is logged and reported as critical,
                                                                // which later brings up the error dialog. The
                                                                // remaining files still load.
                                                                ErrorReporting.HandleException(new Exception("Nesting.DataImport.GetMeshComponentError", ex), false);
                                                                pmc.Add(new DentalCAMReaders.Importer.ParseMessage("ExceptionError in:" + file.FileName + ". " + ex.ToString(), DentalCAMReaders.Importer.ParseMessageType.Critical));
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            // The warning fires only while no file of any part
                                            // processed so far has yielded components.
                                            if (loadedComponents.Count == 0)
                                            {
                                                pmc.Add(new DentalCAMReaders.Importer.ParseMessage("No CAMcomponents in CAMPart" + part.Id + " of type" + part.Type + ".", DentalCAMReaders.Importer.ParseMessageType.Warning));
                                            }
                                        }

                                        // Priority lists for the sort: a type's rank is its
                                        // position in the list. A type missing from a list gets -1
                                        // from IndexOf and so ranks ahead of every listed one.
                                        List<DentalCAMReaders.Importer.CAMPartType> CAMPartTypeLoadOrderForCrownImport = new List<DentalCAMReaders.Importer.CAMPartType>()
                                        {
                                            DentalCAMReaders.Importer.CAMPartType.Coping, DentalCAMReaders.Importer.CAMPartType.Inlay, DentalCAMReaders.Importer.CAMPartType.Mixed,
                                            DentalCAMReaders.Importer.CAMPartType.Pontic, DentalCAMReaders.Importer.CAMPartType.Connector, DentalCAMReaders.Importer.CAMPartType.Undefined
                                        };

                                        List<DentalCAMReaders.Importer.CAMFileType> CAMPartFileTypeLoadOrderForCrownImport = new List<DentalCAMReaders.Importer.CAMFileType>()
                                        {
                                            DentalCAMReaders.Importer.CAMFileType.Complete, DentalCAMReaders.Importer.CAMFileType.Border, DentalCAMReaders.Importer.CAMFileType.ContactSurface,
                                            DentalCAMReaders.Importer.CAMFileType.Inner, DentalCAMReaders.Importer.CAMFileType.Outer,
                                            DentalCAMReaders.Importer.CAMFileType.Undefined
                                        };

                                        // Orders components for copying into rr. If either part
                                        // type is Pontic, Connector or Undefined (rank 3 or more)
                                        // and the two differ, part type decides. Otherwise file
                                        // type decides first (Complete, Border, ContactSurface,
                                        // Inner, Outer, Undefined) and part type second.
                                        // Components of the same file compare equal. Example:
                                        // Coping/Outer against Inlay/Complete puts the Inlay
                                        // component first, while Coping/Outer against
                                        // Pontic/Complete puts the Coping component first.
                                        combinedIntegratedSurfaceParts.Sort((left, right) =>
                                        {
                                            if (left == right)
                                                return 0;

                                            var ca = loadedComponentCAMFiles[left];
                                            var cb = loadedComponentCAMFiles[right];

                                            if (ca == cb)
                                                return 0;

                                            var pca = loadedComponents[ca].Key;
                                            var pcb = loadedComponents[cb].Key;

                                            var pi0 = CAMPartTypeLoadOrderForCrownImport.IndexOf(pca.Type);
                                            var pi1 = CAMPartTypeLoadOrderForCrownImport.IndexOf(pcb.Type);

                                            if (((pi0 >= 3) || (pi1 >= 3)) && (pi0 != pi1))
                                            {
                                                if (pi0 < pi1)
                                                    return -1;

                                                return 1;
                                            }

                                            var fti0 = CAMPartFileTypeLoadOrderForCrownImport.IndexOf(ca.Type);
                                            var fti1 = CAMPartFileTypeLoadOrderForCrownImport.IndexOf(cb.Type);

                                            if (fti0 != fti1)
                                            {
                                                if (fti0 < fti1)
                                                    return -1;

                                                return 1;
                                            }

                                            if (pi0 != pi1)
                                            {
                                                if (pi0 < pi1)
                                                    return -1;

                                                return 1;
                                            }

                                            return 0;
                                        });

                                        // Walks a copy of the sorted list. Each component is
                                        // relabelled, cleared of triangles already present in rr,
                                        // optionally tagged with margins, and then copied into rr.
                                        foreach (ViewerObject descriptionSurfaceComponentFile in new List<ViewerObject>(combinedIntegratedSurfaceParts))
                                        {
                                            var f = loadedComponentCAMFiles[descriptionSurfaceComponentFile];
                                            var p = loadedComponents[f].Key;

                                            // Starts each component from a reset label state
                                            // before the file-type labels below are added.
                                            descriptionSurfaceComponentFile.SetFeatureLabels(FeatureLabel.None, FeatureLabel.All);
                                            // Surface type: crown composition by default, bridge
                                            // composition whenever a main direction exists. Pontic
                                            // parts become BridgeSpan and connector parts
                                            // BridgeConnector regardless of the direction.
                                            SurfaceType targetType = SurfaceType.CrownSurfaceComposition_WelnodorToIntegratedSurface;

                                            if (!mainDirection.isNaN_Or_Infinity && !mainDirection.isZeroVector)
                                                targetType = SurfaceType.BridgeSurfaceComposition_WelnodorToIntegratedSurface;

                                            switch (p.Type)
                                            {
                                                case DentalCAMReaders.Importer.CAMPartType.Pontic:
                                                    targetType = SurfaceType.BridgeSpan;
                                                    break;

                                                case DentalCAMReaders.Importer.CAMPartType.Connector:
                                                    targetType = SurfaceType.BridgeConnector;
                                                    break;
                                            }

                                            // Undefined files get no extra labels. Inner files get
                                            // Inside_Surface, ContactSurface files get
                                            // Approximal_Contact, and other file types get an
                                            // empty label set.
                                            switch (f.Type)
                                            {
                                                case DentalCAMReaders.Importer.CAMFileType.Undefined:
                                                    break;

                                                // here can modify separated surface features on loaded component each file...
                                                default:
                                                    {
                                                        FeatureLabel subsurFlags = FeatureLabel.None;

                                                        if (f.Type == DentalCAMReaders.Importer.CAMFileType.Inner)
                                                            subsurFlags |= FeatureLabel.Inside_Surface;

                                                        if (f.Type == DentalCAMReaders.Importer.CAMFileType.ContactSurface)
                                                            subsurFlags |= FeatureLabel.Approximal_Contact;

                                                        descriptionSurfaceComponentFile.SetFeatureLabels(subsurFlags, FeatureLabel.None);
                                                    }
                                                    break;
                                            }

                                            //***********************************************************
                                            // Prep-Surface set for whole mesh...
                                            //***********************************************************
                                            descriptionSurfaceComponentFile.SetSurfaceLabelToMesh(targetType);
                                            //***********************************************************
                                            descriptionSurfaceComponentFile.SetTriangleFeatures(0);

                                            // rr holds only the components copied in earlier
                                            // iterations, so the sort order decides which copy of
                                            // an exactly duplicated triangle survives. A component
                                            // emptied entirely by this step is skipped and never
                                            // copied.
                                            int dupTris = GreenBody.RemoveExactlyDuplicateTriangles(rr, descriptionSurfaceComponentFile);

                                            if (dupTris > 0)
                                            {
                                                Trace.WriteLine("CAM Import removed " + dupTris + " duplicate triangles");

                                                if (descriptionSurfaceComponentFile.TriangleCount == 0)
                                                {
                                                    Trace.WriteLine("CAM Import cleaned complete duplicate mesh.");

                                                    continue;
                                                }
                                            }

                                            //***********************
                                            // Margin projection
                                            //***********************
                                            var dataImportProjectMargins = DentalData.Config.ApplicationSettings.NestingDataImportProjectMargins;
                                            // Preform denture blanks never get margins projected,
                                            // whatever the setting says.
                                            if (p.Type == DentalCAMReaders.Importer.CAMPartType.PreformBlankDenture)
                                                dataImportProjectMargins = false;

                                            if ((displayedMargins.Count > 0) && (dataImportProjectMargins))
                                            {
                                                bool mpChanged = false;

                                                foreach (var m in displayedMargins)
                                                {
                                                    // The 0-based position of the margin. Plus one, it
                                                    // becomes the triangle tag below and the
                                                    // SubObject_ElementIndexInBridge value in the
                                                    // metadata, which ties tagged triangles to their
                                                    // margin. IndexOf returns the first occurrence.
                                                    int iMargin = displayedMargins.IndexOf(m);

                                                    if ((m.Points != null) && (m.Points.Count > 3))
                                                    {
                                                        int mCount = m.Points.Count;
                                                        // Sampling stride for the proximity check. With up
                                                        // to 10 points the stride equals the count, so only
                                                        // the first point is checked; otherwise it is a
                                                        // quarter of the count, capped at 10. Example: 12
                                                        // points give stride 3 and samples 0, 3, 6, 9; 400
                                                        // points give stride 10 and 40 samples.
                                                        int mStep = mCount <= 10 ? mCount : Math.Min(mCount / 4, 10);

                                                        // found any integrated surface part for margin line
                                                        bool doProjectCurveOnMesh = true;

                                                        for (int i0 = 0; i0 < mCount; i0 += mStep)
                                                        {
                                                            // Every sampled point needs a mesh point within 0.3
                                                            // of it. A single miss means the margin is not
                                                            // projected onto this component.
                                                            var n0 = descriptionSurfaceComponentFile.findNearestPoint(m.Points[i0], 0.3);

                                                            if (n0 == null)
                                                            {
                                                                doProjectCurveOnMesh = false;
                                                                break;
                                                            }
                                                        }

                                                        if (doProjectCurveOnMesh)
                                                        {
                                                            // combine displayedMargins here with voPart mesh...
                                                            try
                                                            {
                                                                // project margin p2 on mesh voPart...
                                                                var ecurve = MeshWay.ProjectMeshCurveWithoutSubdivision(descriptionSurfaceComponentFile, m.Points, 1.0, true, true, true);

                                                                // Only a non-empty projected curve marks Margin_Line
                                                                // and tags triangles; an empty one leaves mpChanged
                                                                // as it was.
                                                                if ((ecurve != null) && (ecurve.Count > 0))
                                                                {
                                                                    // Smooth_Margin_Curve marks all triangles connected...
                                                                    ecurve.SetFeatureLabels(FeatureLabel.Margin_Line, FeatureLabel.None);

                                                                    // relabel label fetures at border triangles (after projection) for main surface detection...
                                                                    for (int ivm = 0; ivm < ecurve.Count; ivm++)
                                                                    {
                                                                        var v = ecurve[ivm];
                                                                        int nt = v.TriangleCount;
                                                                        for (int k = 0; k < nt; k++)
                                                                        {
                                                                            Triangle tr = v.GetTriangleAt(k);
                                                                            // Every triangle touching a projected curve vertex
                                                                            // gets the margin number in FeatureLowByte. The
                                                                            // number is iMargin + 1, so 0 can mean no margin.
                                                                            // The byte cast keeps only the low 8 bits: iMargin
                                                                            // 255 would write 0.
                                                                            tr.FeatureLowByte = (byte)(iMargin + 1);
                                                                        }
                                                                    }

                                                                    // Once any margin was projected,
                                                                    // TriangleFeatureGrowing runs a single time for this
                                                                    // component, after all margins were tried, to
                                                                    // propagate the curve tags over the mesh.
                                                                    mpChanged = true;
                                                                }
                                                            }
                                                            catch (Exception)
                                                            {
                                                            }
                                                        }
                                                    }
                                                }

                                                // if loaded... propagate label down implicit...
                                                if (mpChanged)
                                                    GreenBody.TriangleFeatureGrowing(descriptionSurfaceComponentFile, true);
                                            }
                                            //***************************************
                                            // timecritical
                                            //***************************************
                                            rr.CopyIntoMesh(descriptionSurfaceComponentFile, false, FeatureLabel.None, FeatureLabel.None);
                                        }
                                    }
                                    finally
                                    {
                                        // Runs even when the copy loop throws, so every collected
                                        // component is disposed. On the normal path their
                                        // triangles already live in rr by then.
                                        if (combinedIntegratedSurfaceParts != null)
                                        {
                                            foreach (var vo in combinedIntegratedSurfaceParts)
                                                vo.Dispose();

                                            combinedIntegratedSurfaceParts = null;
                                        }
                                    }

                                    // Wipes the metadata set so far, including the placeholder
                                    // SubObject_Count, so the sub-object index mct below starts at
                                    // 0.
                                    rr.ClearMeshData();

                                    // Writes one sub-object entry per displayed margin, plus three
                                    // more for each margin matched to an implant. Example: margin
                                    // A matched to an implant and margin B give index 0 for A, 1
                                    // to 3 for A's implant parts and 4 for B, ending with
                                    // SubObject_Count 5.
                                    if (displayedMargins.Count > 0)
                                    {
                                        //****************************************************
                                        // Add MetaData Tags...
                                        //****************************************************
                                        int mct = rr.GetMeshData_Int("SubObject_Count") ?? 0;

                                        foreach (var m in displayedMargins)
                                        {
                                            int iMargin = displayedMargins.IndexOf(m);

                                            // found any integrated component
                                            metaDataLoaded = true;
                                            //****************************************************
                                            // DataImport Margin Axis Info
                                            //****************************************************
                                            Vec3 marginAxis = Vec3.Zero;
                                            bool angleAndBFound = false;
                                            // Per-margin angles are matched by name, ignoring
                                            // case, and the first match wins. A NaN A counts as 0
                                            // and a NaN B as 90. Z is rotated by A about Y and
                                            // then by B about Z, so A tilts the axis away from Z
                                            // and B turns that tilt around Z. A = 0 yields +Z
                                            // whatever B is.
                                            if (cc.WIZ_MarginAngles != null && cc.WIZ_MarginAngles.Count>0)
                                            {
                                                for (int i = 0; i < cc.WIZ_MarginAngles.Count; i++)
                                                {
                                                    if(cc.WIZ_MarginAngles[i].Name!=null && cc.WIZ_MarginAngles[i].Name.Equals(m.Name, StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        double angleA = cc.WIZ_MarginAngles[i].AngleA;
                                                        double angleB = cc.WIZ_MarginAngles[i].AngleB;

                                                        if (double.IsNaN(angleA) == true) angleA = 0.0;
                                                        if (double.IsNaN(angleB) == true) angleB = 90.0;

                                                        Matrix4 mx = Matrix4.Rotation(Vec3.AxisZ, angleB / 180.0 * Math.PI);
                                                        Matrix4 my = Matrix4.Rotation(Vec3.AxisY, angleA / 180.0 * Math.PI);
                                                        var v = mx.MultDirMatrix(my.MultDirMatrix(Vec3.AxisZ));
                                                        marginAxis = v.GetNormalized();
                                                        angleAndBFound = true;
                                                        break;
                                                    }
                                                }

                                                // The marker "2" means the axis came from named
                                                // angles and "1" that it came from a milling axis.
                                                // The key uses mct, the index of the sub-object
                                                // being written.
                                                if (angleAndBFound)
                                                {
                                                    //set MarginAxis DataImport type marker (==2)
                                                    rr.SetMeshData_String("SubObject_DataImportOfMarginAxis_" + mct, "2");
                                                }
                                            }

                                            //if angle A and Angle B not found, try getting the milling axis angle...
                                            if (angleAndBFound == false)
                                            {
                                                // Falls back to the margin's own axes. The first
                                                // axis with the margin's tooth id that is not
                                                // flagged true as NotAMillingAxis and has a finite,
                                                // non-zero direction wins.
                                                if (m.Axes != null)
                                                {
                                                    foreach (var axis in m.Axes)
                                                    {
                                                        if (axis.ToothId == m.ToothId && axis.NotAMillingAxis != true)
                                                        {
                                                            Vec3 d = axis.TargetPoint - axis.SourcePoint;
                                                            if (!d.isNaN_Or_Infinity)
                                                            {
                                                                d.Normalize();

                                                                if (!d.isZeroVector)
                                                                {
                                                                    marginAxis = d;
                                                                    angleAndBFound = true;
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }

                                                if (angleAndBFound)
                                                {
                                                    //set MarginAxis DataImport type marker (==1)
                                                    rr.SetMeshData_String("SubObject_DataImportOfMarginAxis_" + mct, "1");
                                                }
                                            }

                                            //****************************************************
                                            // DataImport Insertion Info
                                            //****************************************************
                                            Vec3 curveInsertion = Vec3.Zero;

                                            // A main direction that differs from the snapped
                                            // mainAxis is stored as the secondary axis and becomes
                                            // the curve insertion. A direction already lying on a
                                            // coordinate axis, such as exactly (0, 0, 1), equals
                                            // mainAxis and is not stored.
                                            if ((!mainDirection.isNaN_Or_Infinity) && (!mainDirection.isZeroVector) && (mainDirection != mainAxis))
                                            {
                                                rr.SetMeshData_Direction("SubObject_AxisSecondary_" + mct, mainDirection, true, false);
                                                curveInsertion = mainDirection;
                                            }

                                            // Otherwise an axis with Id "SecondaryDirection" and a
                                            // tooth id of zero or less supplies the insertion
                                            // direction.
                                            if (curveInsertion.isNaN_Or_Infinity || curveInsertion.isZeroVector)
                                            {
                                                if (cc.Axes != null)
                                                {
                                                    foreach (var axis in cc.Axes)
                                                    {
                                                        if ((axis.ToothId < 0) || (axis.ToothId == 0))
                                                        {
                                                            Vec3 d = axis.TargetPoint - axis.SourcePoint;
                                                            if (!d.isNaN_Or_Infinity)
                                                            {
                                                                d.Normalize();

                                                                if ((!d.isZeroVector) && (axis.Id == "SecondaryDirection"))
                                                                {
                                                                    curveInsertion = d;
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            //****************************************************
                                            DentalCAMReaders.Importer.CAMMargin implantMargin = null;

                                            ViewerObject voImplantMarginDisc = null;

                                            // Implant matching runs only when implant geometry
                                            // produced margins. The direction for the ray test
                                            // falls back from curveInsertion to mainDirection,
                                            // then mainAxis, then +Z.
                                            if ((m.Points != null) && (m.Points.Count > 2) && (importedImplantGeometryComponents != null) && (importedImplantGeometryComponents.Count > 0))
                                            {
                                                // detect if margin is belonging to an implant...

                                                OBox3 ob = new OBox3(m.Points);
                                                var pCenter = ob.Center;

                                                Vec3 pax = curveInsertion;

                                                if (pax.isNaN_Or_Infinity || pax.isZeroVector)
                                                    pax = mainDirection;

                                                if (pax.isNaN_Or_Infinity || pax.isZeroVector)
                                                    pax = mainAxis;

                                                if (pax.isNaN_Or_Infinity || pax.isZeroVector)
                                                    pax = Vec3.AxisZ;

                                                DentalCAMReaders.Importer.CAMMargin selectedFoundIdMargin = null;

                                                // Components with a tooth id match only a margin
                                                // with the same id. Components without one match
                                                // when a ray along pax through the margin's box
                                                // center, started 0.1 from either side, hits them.
                                                // The first match ends the search.
                                                foreach (var mrgn in importedImplantGeometryComponents.Keys)
                                                {
                                                    voImplantMarginDisc = importedImplantGeometryComponents[mrgn];

                                                    // A component found disposed or empty throws. The
                                                    // stage's catch then disposes rr, and because the
                                                    // try body still reaches its end, the raw fallbacks
                                                    // run.
                                                    if (voImplantMarginDisc.IsDisposedViewerObject || (voImplantMarginDisc.TriangleCount == 0))
                                                        throw new Exception("voImplantMarginDisc got disposed");

                                                    if (mrgn.ToothId >= 0)
                                                    {
                                                        // found geometry with tooth id
                                                        if (mrgn.ToothId != m.ToothId)
                                                            continue;

                                                        selectedFoundIdMargin = mrgn;

                                                        break;
                                                    }
                                                    else
                                                    {
                                                        // test only without tooth...
                                                        if ((voImplantMarginDisc.findRayIntersection(new Ray(pCenter - pax * 0.1, pax), 0.0, Double.MaxValue) != null) ||
                                                            (voImplantMarginDisc.findRayIntersection(new Ray(pCenter + pax * 0.1, -pax), 0.0, Double.MaxValue) != null))
                                                        {
                                                            selectedFoundIdMargin = mrgn;
                                                            break;
                                                        }
                                                    }
                                                }

                                                if (selectedFoundIdMargin != null)
                                                {
                                                    // The matched synthetic margin takes over this
                                                    // margin's tooth id. A component with a placeholder
                                                    // id, once claimed, later matches by id only.
                                                    selectedFoundIdMargin.ToothId = m.ToothId;
                                                    implantMargin = selectedFoundIdMargin;
                                                }
                                                else
                                                {
                                                    // Without a match, the disc left from the last loop
                                                    // pass is dropped, so the implant sub-objects below
                                                    // are written only for a real match.
                                                    voImplantMarginDisc = null;
                                                }
                                            }

                                            rr.SetMeshData_String("SubObject_Name_" + mct, "Margin_" + m.Type + "_" + m.Name);
                                            //****************************************************
                                            // DataImport Implant Axis Info
                                            //****************************************************
                                            if (m.ImplantAxes != null)
                                            {
                                                rr.SetMeshData_Direction("SubObject_CAMImportImplant_AxisX_" + mct, m.ImplantAxes.AxisX, true, false);
                                                rr.SetMeshData_Direction("SubObject_CAMImportImplant_AxisY_" + mct, m.ImplantAxes.AxisY, true, false);
                                                rr.SetMeshData_Direction("SubObject_CAMImportImplant_AxisZ_" + mct, m.ImplantAxes.AxisZ, true, false);
                                                rr.SetMeshData_Point("SubObject_CAMImportImplant_Position_" + mct, m.ImplantAxes.Position, false);
                                                rr.SetMeshData_Matrix4("SubObject_CAMImportImplant_Matrix_" + mct, Matrix4.TransformationToCoordinateSystem(m.ImplantAxes.AxisX, m.ImplantAxes.AxisY, m.ImplantAxes.AxisZ, m.ImplantAxes.Position));
                                                rr.SetMeshData_String("SubObject_CAMImportImplant_ImplantDescriptor_" + mct, m.ImplantAxes.ImplantDescriptor);
                                                rr.SetMeshData_String("SubObject_CAMImportImplant_ToothDescriptor_" + mct, m.ImplantAxes.ToothDescriptor);
                                                rr.SetMeshData_String("SubObject_CAMImportImplant_ImplantAxesImportFileName_" + mct, m.ImplantAxes.ImplantAxesImportFileName);
                                            }
                                            //****************************************************
                                            //****************************************************
                                            ToothPartType? marginToothPartType = null;
                                            // The default reconstruction type comes from
                                            // NestingDataImportDefaultTypeToCoping: Coping when
                                            // the setting is true, Custom otherwise.
                                            ReconstructionType? marginReconstructionType = (DentalData.Config.ApplicationSettings.NestingDataImportDefaultTypeToCoping == true) ? ReconstructionType.Coping : ReconstructionType.Custom;

                                            // Prosthetic margin types become provisional
                                            // constructions with a tooth part override. Each type
                                            // stores its points under its own key together with
                                            // its own surface type.
                                            if ((m.Type == DentalCAMReaders.Importer.MarginType.ProstheticTeethShell) ||
                                                (m.Type == DentalCAMReaders.Importer.MarginType.ProstheticBasePlate) ||
                                                (m.Type == DentalCAMReaders.Importer.MarginType.ProstheticAlveolarRidge))
                                            {
                                                marginReconstructionType = ReconstructionType.ProstheticProvisionalConstruction;
                                                marginToothPartType = ToothPartType.TemporaryRestauration_Override;

                                                if (m.Type == DentalCAMReaders.Importer.MarginType.ProstheticBasePlate)
                                                {
                                                    rr.SetMeshData_PointArray("SubObject_MarginPreparation_" + mct, m.Points);
                                                    rr.SetMeshData_Int("SubObject_SurfaceType_" + mct, (int)SurfaceType.EveryPart);
                                                }
                                                else if (m.Type == DentalCAMReaders.Importer.MarginType.ProstheticTeethShell)
                                                {
                                                    rr.SetMeshData_PointArray("SubObject_MarginProstheticTeethShell_" + mct, m.Points);
                                                    rr.SetMeshData_Int("SubObject_SurfaceType_" + mct, (int)SurfaceType.ProstheticTeeth);
                                                }
                                                else if (m.Type == DentalCAMReaders.Importer.MarginType.ProstheticAlveolarRidge)
                                                {
                                                    rr.SetMeshData_PointArray("SubObject_MarginAlveolarRidge_" + mct, m.Points);
                                                    rr.SetMeshData_Int("SubObject_SurfaceType_" + mct, (int)SurfaceType.AlveolarRidge);
                                                }
                                            }
                                            else if (implantMargin != null)
                                            {
                                                // A margin matched to an implant stores no point
                                                // array at this index. Its points are written as the
                                                // emergence profile with the implant sub-objects
                                                // further down.
                                                rr.SetMeshData_Int("SubObject_SurfaceType_" + mct, (int)SurfaceType.ImplantCrownMargin);
                                                if (marginToothPartType == null)
                                                    marginToothPartType = ToothPartType.CrownImplant;

                                                if (marginReconstructionType == null)
                                                    marginReconstructionType = ReconstructionType.Implant;
                                            }
                                            else
                                            {
                                                // Any other margin is stored as a preparation margin
                                                // with surface type EveryPart.
                                                rr.SetMeshData_PointArray("SubObject_MarginPreparation_" + mct, m.Points);
                                                rr.SetMeshData_Int("SubObject_SurfaceType_" + mct, (int)SurfaceType.EveryPart);
                                            }

                                            // define as combination type
                                            OBox3 obb = new OBox3(m.Points);
                                            // The margin's box center serves as both the bottom
                                            // center and the center of gravity of the sub-object.
                                            Vec3 c = obb.Center;

                                            // The type string uses the tooth part type when one
                                            // was set. Otherwise it depends on whether the
                                            // reconstruction type belongs to
                                            // ReconstructionTypeCollection.Inlays.
                                            rr.SetMeshData_String("SubObject_TypeString_" + mct, (marginToothPartType ?? (ReconstructionTypeCollection.Inlays.Contains(marginReconstructionType ?? ReconstructionType.Inlay) ? ToothPartType.IntegratedPlannedTemporaryRestaurationSuggestion : ToothPartType.IntegratedPremolar)).ToString());
                                            rr.SetMeshData_String("SubObject_ReconstructionTypeString_" + mct, (marginReconstructionType ?? ReconstructionType.Inlay).ToString());
                                            rr.SetMeshData_Int("SubObject_ReconstructionType_" + mct, (int)(marginReconstructionType ?? ReconstructionType.Inlay));

                                            rr.SetMeshData_Point("SubObject_CenterOfBottom_" + mct, c, false);
                                            rr.SetMeshData_Point("SubObject_CenterOfGravity_" + mct, c, false);
                                            rr.SetMeshData_OBox3("SubObject_OBox_" + mct, obb);

                                            if (!curveInsertion.isNaN_Or_Infinity && !curveInsertion.isZeroVector)
                                            {
                                                rr.SetMeshData_Direction("SubObject_AxisO_" + mct, curveInsertion, true, false);
                                            }

                                            if (!marginAxis.isNaN_Or_Infinity && !marginAxis.isZeroVector)
                                            {
                                                rr.SetMeshData_Direction("SubObject_AxisInsertion_" + mct, marginAxis, true, false);
                                            }

                                            // Holds the same 1-based number that tags the margin's
                                            // projected triangles in FeatureLowByte.
                                            rr.SetMeshData_Int("SubObject_ElementIndexInBridge_" + mct, iMargin + 1);
                                            mct++;
                                            // The count is written after each margin, so the
                                            // entries written so far stay counted even if a later
                                            // margin throws.
                                            rr.SetMeshData_Int("SubObject_Count", mct);

                                            if (voImplantMarginDisc != null)
                                            {
                                                // The reference margin for the implant parts is the
                                                // cement-gap margin of the same tooth with more than
                                                // three points, if there is one; otherwise it is the
                                                // synthetic boundary margin.
                                                var m0 = implantMargin;

                                                foreach (var m1 in cc.Margins)
                                                {
                                                    if ((m1.Points != null) && (m1.Points.Count > 3) && (m1.Type == DentalCAMReaders.Importer.MarginType.CementGap) && (m1.ToothId == implantMargin.ToothId))
                                                    {
                                                        m0 = m1;
                                                        break;
                                                    }
                                                }

                                                // put O-direction down to injected implant geometry...
                                                Vec3 pAx = new OBox3(m0.Points).GetPlane(curveInsertion).Normal;

                                                // The normal of the reference box plane, chosen with
                                                // curveInsertion, is flipped to point the same way
                                                // as it, so the dot product of pAx and
                                                // curveInsertion is never negative.
                                                if (pAx.Dot(curveInsertion) < 0)
                                                    pAx = -pAx;

                                                // ob0 boxes the reference margin and ob1 the current
                                                // margin, both oriented along pAx.
                                                OBox3 ob0 = new OBox3(m0.Points, pAx);
                                                OBox3 ob1 = new OBox3(m.Points, pAx);

                                                // bc0 starts at the current margin's center and may
                                                // move to a preparation margin's center below. bc1
                                                // and bc3 keep the current margin's center.
                                                var bc0 = ob1.Center;
                                                var bc1 = bc0;
                                                var bc3 = bc0;
                                                OBox3 obExtended = ob1;

                                                ReconstructionType targetInternalReconstructionType = ReconstructionType.ProstheticCustomAbutment;

                                                DentalCAMReaders.Importer.CAMMargin implantPrepMargin = null;

                                                if (voImplantMarginDisc != null)
                                                {
                                                    // Among Preparation and CrownBorder margins whose
                                                    // center ray hits the implant disc, picks the one
                                                    // lowest along pAx below the reference margin.
                                                    // Example with pAx = (0, 0, 1) and m0 centered at z
                                                    // = 5: a margin at z = 3 gives dz = 2 and is taken;
                                                    // a later one at z = 4 gives dz = 3 - 4 = -1 and is
                                                    // not.
                                                    foreach (var mprep in cc.Margins)
                                                    {
                                                        if ((mprep.Points != null) && (mprep.Points.Count > 3))
                                                        {
                                                            if ((mprep.Type == DentalCAMReaders.Importer.MarginType.Preparation) || (mprep.Type == DentalCAMReaders.Importer.MarginType.CrownBorder))
                                                            {
                                                                OBox3 ob2 = new OBox3(mprep.Points, pAx);
                                                                Vec3 c2 = ob2.Center;

                                                                if ((voImplantMarginDisc.findRayIntersection(new Ray(c2 - pAx * 0.1, pAx), 0.0, Double.MaxValue) != null) ||
                                                                    (voImplantMarginDisc.findRayIntersection(new Ray(c2 + pAx * 0.1, -pAx), 0.0, Double.MaxValue) != null))
                                                                {
                                                                    Vec3 dz = new OBox3((implantPrepMargin == null) ? m0.Points : implantPrepMargin.Points, pAx).Center - c2;

                                                                    if (dz.Dot(pAx) > 0.0)
                                                                    {
                                                                        implantPrepMargin = mprep;
                                                                        bc0 = ob2.Center;
                                                                        obExtended = ob2;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }

                                                // Without a preparation margin over the disc, the
                                                // reference margin stands in for it in the geometry
                                                // entry.
                                                if (implantPrepMargin == null)
                                                    implantPrepMargin = m0;

                                                // The geometry box is extended to reach the
                                                // reference margin's center.
                                                obExtended.ExtendBy(ob0.Center);

                                                // Writes three sub-objects: nn = 0 is
                                                // ImplantGeometry, nn = 1 ImplantWithMeasuringDisc
                                                // and nn = 2 ImplantScrewHole. All three get
                                                // ProstheticCustomAbutment and use pAx for both
                                                // axes.
                                                for (int nn = 0; nn < 3; nn++)
                                                {
                                                    var xMargin = m0;
                                                    var xSurfaceType = nn == 2 ? SurfaceType.ImplantScrewHole : (nn == 0 ? SurfaceType.ImplantGeometry : SurfaceType.ImplantWithMeasuringDisc);

                                                    rr.SetMeshData_Int("SubObject_SurfaceType_" + mct, (int)xSurfaceType);
                                                    // Point arrays: the geometry entry takes the chosen
                                                    // preparation or reference margin, the screw hole
                                                    // the reference margin, and the measuring disc the
                                                    // current margin.
                                                    if (xSurfaceType == SurfaceType.ImplantGeometry)
                                                        rr.SetMeshData_PointArray("SubObject_MarginImplantGeometry_" + mct, implantPrepMargin.Points);
                                                    else if (xSurfaceType == SurfaceType.ImplantScrewHole)
                                                        rr.SetMeshData_PointArray("SubObject_MarginScrewOnImplantGeometry_" + mct, xMargin.Points);
                                                    else if (xSurfaceType == SurfaceType.ImplantWithMeasuringDisc)
                                                        rr.SetMeshData_PointArray("SubObject_MarginEmergenceProfile_" + mct, m.Points);

                                                    rr.SetMeshData_String("SubObject_TypeString_" + mct, (xSurfaceType == SurfaceType.ImplantScrewHole ? ToothPartType.CrownImplantScrewHole : (xSurfaceType == SurfaceType.ImplantWithMeasuringDisc ? ToothPartType.CrownImplantMargin : ToothPartType.CrownImplant)).ToString());
                                                    rr.SetMeshData_String("SubObject_ReconstructionTypeString_" + mct, targetInternalReconstructionType.ToString());
                                                    rr.SetMeshData_Int("SubObject_ReconstructionType_" + mct, (int)targetInternalReconstructionType);

                                                    rr.SetMeshData_Point("SubObject_CenterOfBottom_" + mct, bc0, false);
                                                    rr.SetMeshData_Point("SubObject_CenterOfGravity_" + mct, bc3, false);
                                                    rr.SetMeshData_Direction("SubObject_AxisO_" + mct, pAx, true, false);
                                                    rr.SetMeshData_Direction("SubObject_AxisInsertion_" + mct, pAx, true, false);

                                                    rr.SetMeshData_Int("SubObject_ElementIndexInBridge_" + mct, iMargin + 1);
                                                    rr.SetMeshData_String("SubObject_Name_" + mct, "ImplantGeometryType_" + xSurfaceType + " of " + m.Name);

                                                    // Boxes: the screw hole gets ob0, the geometry
                                                    // obExtended and the measuring disc ob1.
                                                    rr.SetMeshData_OBox3("SubObject_OBox_" + mct, xSurfaceType == SurfaceType.ImplantScrewHole ? ob0 : ((xSurfaceType == SurfaceType.ImplantGeometry) ? obExtended : ob1));

                                                    if (xSurfaceType == SurfaceType.ImplantScrewHole)
                                                    {
                                                        rr.SetMeshData_Point("SubObject_ImplantScrewCenterBottom_" + mct, bc0, false);
                                                        // The screw top is the current margin's center
                                                        // projected onto the reference box plane; the bottom
                                                        // is bc0.
                                                        rr.SetMeshData_Point("SubObject_ImplantScrewCenterTop_" + mct, ob0.GetPlane(pAx).projectPoint(bc1), false);
                                                        rr.SetMeshData_Direction("SubObject_ImplantScrewDirection_" + mct, pAx, true, false);
                                                    }

                                                    mct++;
                                                }

                                                // The count now covers the margin entry plus its
                                                // three implant entries.
                                                rr.SetMeshData_Int("SubObject_Count", mct);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    throw new Exception("cc.Parts empty.");
                                }

                                //****************************************************
                                // standard cleanup & meta data check...
                                //****************************************************
                                int ctm = rr.GetMeshData_Int("SubObject_Count") ?? 0;
                                // Stamps job, reader and blank information onto every sub-object
                                // written, implant entries included.
                                for (int m = 0; m < ctm; m++)
                                {
                                    rr.SetMeshData_String("SubObject_CAMReaderImportJobName_" + m, cc.Name);
                                    rr.SetMeshData_String("SubObject_DataImportType_" + m, "DentalCAMReader." + (cc.CAMReaderDescriptor ?? "Unknown"));
                                    rr.SetMeshData_String("SubObject_CAMReaderBlankMap_" + m, cc.BlankMap);
                                    rr.SetMeshData_String("SubObject_CAMReaderBlankName_" + m, cc.BlankName);
                                    rr.SetMeshData_String("SubObject_CAMReaderBlankCoverName_" + m, cc.BlankCoverName);
                                    rr.SetMeshData_String("SubObject_CAMReaderBlankMaterial_" + m, cc.BlankMaterial);

                                    // With CustomerID 0, missing descriptors throw. The catch then
                                    // drops rr, and the raw fallbacks run.
                                    if (ApplicationSettingsProviderCAD.CustomerID == 0)
                                    {
                                        if (cc.CAMReaderDescriptor == null)
                                            throw new Exception("CAMReaderDescriptor not defined");

                                        if (cc.CAMFileFormatDescriptor == null)
                                            throw new Exception("CAMFileFormatDescriptor not defined");
                                    }

                                    rr.SetMeshData_String("SubObject_DataImportInfo_" + m, "Reader=" + (cc.CAMReaderDescriptor ?? "Unknown") + ", Format=" + (cc.CAMFileFormatDescriptor ?? "Unknown"));

                                    // The save name and load matrix are filled only where none is
                                    // set. The matrix comes from the per-index key, else the
                                    // global SubObject_LoadNestingMatrix, else identity.
                                    if (string.IsNullOrEmpty(rr.GetMeshData_String("SubObject_SaveFileName_" + m)))
                                    {
                                        rr.SetMeshData_String("SubObject_SaveFileName_" + m, fname);

                                        Matrix4? trafo1 = rr.GetMeshData_Matrix4("SubObject_LoadNestingMatrix_" + m);

                                        if (!trafo1.HasValue)
                                            trafo1 = rr.GetMeshData_Matrix4("SubObject_LoadNestingMatrix");

                                        rr.SetMeshData_Matrix4("SubObject_LoadNestingMatrix_" + m, trafo1.GetValueOrDefault(Matrix4.Identity));
                                    }

                                    rr.SetMeshData_String("SubObject_CAMReaderImportCAMProjectFileName_" + m, cc.CAMProjectFileName);
                                    rr.SetMeshData_String("SubObject_CAMReaderImportFileName_" + m, fname);

                                    // ProjectName and ProjectDir both become the import file's
                                    // folder when no project name exists yet.
                                    if (string.IsNullOrEmpty(rr.GetMeshData_String("SubObject_ProjectName_" + m)))
                                    {
                                        rr.SetMeshData_String("SubObject_ProjectName_" + m, Path.GetDirectoryName(fname));
                                        rr.SetMeshData_String("SubObject_ProjectDir_" + m, Path.GetDirectoryName(fname));
                                    }
                                }

                                // A mesh with no triangles is reported as critical; the outer
                                // finally block also discards such a result.
                                if (rr.TriangleCount == 0)
                                {
                                    pmc.Add(new DentalCAMReaders.Importer.ParseMessage("No Mesh-TriangleData loaded", DentalCAMReaders.Importer.ParseMessageType.Critical));
                                }

                                if (!metaDataLoaded)
                                {
                                    pmc.Add(new DentalCAMReaders.Importer.ParseMessage("No Valid Meta Data loaded", DentalCAMReaders.Importer.ParseMessageType.Warning));
                                }

                                // marker for modified dataimport...
                                if (rr != null)
                                {
                                    rr.FileName = fname; // > SaveFileName....
                                }

                                // An empty report means no message was collected, and no dialog
                                // appears.
                                string w_toString = pmc.ToString();

                                if (!string.IsNullOrEmpty(w_toString))
                                {
                                    // The reader and format descriptors are appended, so both the
                                    // dialog and the stored warnings name the reader.
                                    w_toString += (Environment.NewLine + "CAMReaderDescriptor:" + cc.CAMReaderDescriptor);
                                    w_toString += (Environment.NewLine + "CAMFileFormatDescriptor:" + cc.CAMFileFormatDescriptor);

                                    // do only display error if error exist...
                                    if (pmc.HasCritical)
                                    {
                                        // Critical messages show a stop dialog. Anything but OK
                                        // disposes the result and returns null, and the fallbacks
                                        // are skipped.
                                        if (MessageBoxResult.OK != ExoMessageBox.Show(ConfigBase.Translation["NestingDataImportError"] + " " + Environment.NewLine + Path.GetFileName(fname) + " : " + Environment.NewLine + w_toString, ConfigBase.Translation["Nesting"], MessageBoxButton.OKCancel, MessageBoxImage.Stop))
                                        {
                                            rr.Dispose();
                                            rr = null;
                                            return null;
                                        }
                                    }
                                    else
                                    {
                                        // Warnings show the same kind of dialog; only OK keeps the
                                        // result.
                                        if (MessageBoxResult.OK != ExoMessageBox.Show(ConfigBase.Translation["NestingDataImportWarning"] + " " + Environment.NewLine + Path.GetFileName(fname) + " : " + Environment.NewLine + w_toString, ConfigBase.Translation["Nesting"], MessageBoxButton.OKCancel, MessageBoxImage.Stop))
                                        {
                                            rr.Dispose();
                                            rr = null;
                                            return null;
                                        }

                                        doNotTryToImportRawData = false;

                                        int scount = rr.GetMeshData_Int("SubObject_Count") ?? 0;

                                        // Warnings are stored on every sub-object with line breaks
                                        // flattened: '\n' becomes '#' and '\r' is dropped, so
                                        // "a\r\nb" becomes "a#b".
                                        for (int i = 0; i < scount; i++)
                                            rr.SetMeshData_String("SubObject_DataImportWarnings_" + i, w_toString.Replace('\n', '#').Replace("\r", ""));
                                    }
                                }

                                // Reaching this point clears the flag that was raised when the
                                // reader was accepted.
                                doNotTryToImportRawData = false;
                            }
                            catch (Exception)
                            {
                                // Any failure inside the stage drops the half-built
                                // reconstruction; messages collected so far are not shown.
                                if (rr != null)
                                {
                                    rr.Dispose();
                                    rr = null;
                                }
                            }
                            finally
                            {
                                // Implant geometry served only for matching and is disposed on
                                // every path, success or failure.
                                foreach (var voImplant in importedImplantGeometryComponents.Values)
                                    voImplant.Dispose();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures of the reader itself, for instance in Load, are logged and
                        // leave rr null for the fallbacks.
                        if (rr != null)
                        {
                            rr.Dispose();
                            rr = null;
                        }

                        ErrorReporting.HandleException(new Exception("CAMConstruction-DataImportError", ex), false);
                    }
                }

                tryBlockCompleted = true;
            }
            finally
            {
                // A result without triangles is never returned; it is disposed here before the
                // fallbacks decide.
                if ((rr != null) && (rr.TriangleCount == 0))
                {
                    rr.Dispose();
                    rr = null;
                }

                if ((rr == null) && tryBlockCompleted)
                {
                    // First fallback: a file type the nesting reads itself is loaded directly and
                    // passed to generic CAM auto detection. Errors here are swallowed.
                    if (Nesting.IsSupportedImportFileType(fname, false, false))
                    {
                        try
                        {
                            rr = new Reconstruction(Nesting, fname);
                            if (rr.TriangleCount == 0)
                            {
                                rr.Dispose();
                                rr = null;
                            }

                            ActivateNestingGenericCAMAutoDetection(rr, true);

                            rr.FileName = fname;
                        }
                        catch (Exception)
                        {
                        }
                    }
                    else if (DentalData.Config.ApplicationSettings.NestingExternalSTLImportAllowed && Nesting.IsSupportedImportFileType(fname, false, true))
                    {
                        // Second fallback, allowed only for external STL: an interop interface
                        // converts the file to a temporary .obj, which is loaded and then deleted
                        // in the inner finally. Failures are shown in a message box.
                        NestingInteropInterface nif = RunCNCProcess.NestingInteropInterfacesWithFileImport;
                        if (nif != null)
                        {
                            try
                            {
                                // The temporary name appends a suffix to the original file name,
                                // so "a.stl" becomes "a.stl_dentalcad_import.obj" in the temp
                                // folder.
                                var newObjFile = Path.GetTempPath() + "\\" + Path.GetFileName(fname) + "_dentalcad_import.obj";

                                if ((nif == null) || !nif.ImportExternalFile(fname, newObjFile, NestingInteropInterface.ImportExternalToothFileParams.DefaultToothParams) || !File.Exists(newObjFile))
                                    throw new Exception("ImportExternalFile failed!");

                                try
                                {
                                    rr = new Reconstruction(Nesting, newObjFile);
                                    if (rr.TriangleCount == 0)
                                        throw new Exception("Invalid Rec file");

                                    rr.FileName = fname;
                                    // Marks sub-object 0 as an interop import without metadata and
                                    // names the interface type used.
                                    rr.SetMeshData_String("SubObject_DataImportType_0", "NestingInteropImport." + Path.GetExtension(fname));
                                    rr.SetMeshData_String("SubObject_DataImportInfo_0", "Reader=" + nif.GetType().ToString() + "_" + nif.InteropDisplayString);
                                    rr.SetMeshData_String("SubObject_DataImportWarnings_0", "ImportWithoutMetaData");
                                }
                                finally
                                {
                                    if (File.Exists(newObjFile))
                                        File.Delete(newObjFile);
                                }
                            }
                            catch (Exception ex0)
                            {
                                ExoMessageBox.Show("DataImport with Nesting Interface failed : " + ex0);
                            }
                        }
                    }
                }

                if (rr != null)
                {
                    // A missing count reads as -1. Any result without sub-object metadata becomes
                    // a single raw sub-object 0 covering the whole mesh, with its boxes, center
                    // and names. An import type set earlier, such as the interop one, is kept.
                    if ((rr.GetMeshData_Int("SubObject_Count") ?? -1) <= 0)
                    {
                        rr.SetMeshData_Int("SubObject_Count", 1);

                        if (string.IsNullOrEmpty(rr.GetMeshData_String("SubObject_DataImportType_0")))
                        {
                            rr.SetMeshData_String("SubObject_DataImportType_0", "RawSTLImport");
                            rr.SetMeshData_String("SubObject_DataImportInfo_0", "Reader=Unknown");
                            rr.SetMeshData_String("SubObject_DataImportWarnings_0", "ImportWithoutMetaData");
                        }
                        rr.SetMeshData_String("SubObject_TypeString_0", "E");
                        rr.SetMeshData_String("SubObject_CncTy_0", "E");
                        rr.SetMeshData_Int("SubObject_SurfaceType_0", (int)SurfaceType.RawSTLImport);
                        rr.SetMeshData_String("SubObject_ToothNumber_0", "0");
                        rr.SetMeshData_ABox3("SubObject_ABox_0", rr.BoundingBox);
                        rr.SetMeshData_OBox3("SubObject_OBox_0", rr.BoundingBoxO);
                        rr.SetMeshData_Point("SubObject_CenterOfGravity_0", rr.GetCenterOfTriangleGravity(true), true);
                        rr.SetMeshData_String("SubObject_Name_0", "External File: '" + fname + "'");
                        rr.SetMeshData_String("SubObject_SaveFileName_0", fname);
                        rr.SetMeshData_String("SubObject_ProjectName_0", Path.GetDirectoryName(fname));
                        rr.SetMeshData_String("SubObject_ProjectDir_0", Path.GetDirectoryName(fname));
                    }

                    // Only reconstructions not flagged NestingDataImportIsFromWelnodor go through
                    // PrepareEditReconstruction.
                    if (!rr.NestingDataImportIsFromWelnodor)
                        PrepareEditReconstruction(rr);
                }
            }

            // The debug save runs for every non-null result, after the finally block has settled
            // which importer won.
            if (rr != null)
                rr.__SaveToDebugFile("nesting_imported_reconstruction.eoff");

            return rr;
        }
    }
}
