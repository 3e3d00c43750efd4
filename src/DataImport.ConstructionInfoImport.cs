/*
 * Builds a Reconstruction from a mesh file and its construction-info metadata, storing a numbered
 * list of sub-object records (surface type, type, centers, axes, boxes, margins, tooth) as mesh
 * data under keys ending in a running counter. The one method finds and loads the metadata, loads
 * the mesh, picks the metadata entry for this mesh, and derives part-wide averages plus a spline
 * through the tooth centers. A second pass over the entry's teeth emits records for preparations,
 * implants, screw channels, overpress parts, prosthetic bases and drill holes. Post-processing
 * copies shared data onto every record, stores merged attachments and rotates the mesh toward +Z.
 */
using DentalConfig;
using DentalData;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics;
using DentalHelperLib;
using DentalBaseDotNet;
using DentalConfig.Utils;
using DentalNesting.DentalCAMReaders;
using System.Globalization;

namespace DentalNesting
{
    public partial class DataImport
    {
        /// <summary>
        /// Returns the prepared Reconstruction, or null when the file is missing, the mesh is
        /// empty, the prosthetic-tooth rules exclude the part, no record was emitted or an error
        /// occurred. The out flag tells callers whether metadata was found but could not be turned
        /// into records: it stays false when no construction or partial info exists, becomes true
        /// once metadata is found, and is cleared only after post-processing finishes. When
        /// metadata exists but has no entry for this mesh, the plain mesh is returned with the flag
        /// still true. ciAlreadyLoaded lets a caller hand in metadata it has already parsed, which
        /// skips the file search.
        /// </summary>
        private static Reconstruction? TryLoadFileWithConstructionInfoDataForReconstruction(Nesting nesting, string meshFile, out bool foundConstructionInfoButWasInvalid, ConstructionInfoFileXML.ConstuctionInfo? ciAlreadyLoaded = null)
        {
            // Cleared first so that the guard exit and the no-metadata path report "nothing found"
            // rather than "found but invalid".
            foundConstructionInfoButWasInvalid = false;

            // Guard: a null nesting, an empty path or a file that does not exist ends the call
            // with null and the flag false; no metadata lookup happens.
            if (string.IsNullOrEmpty(meshFile) || nesting is null || !File.Exists(meshFile))
            {
                return null;
            }

            // Declared outside the try blocks so the outer handlers at the end can still dispose a
            // mesh that was created before an exception.
            Reconstruction? retVal = null;

            // Read once and used twice: while a part is processed it stops the mesh from being
            // relabelled SubObject, and at the end it relabels the whole mesh STL_FILLUP, so the
            // records are still written but the mesh surface stays one plain object.
            var forceImportAsSingleObjectEvenIfMetaFileHasBeenSpecified = Config.ApplicationSettings.NestingForceUseInteropFeatureDetector;

            // Path of the metadata file; FindConstructionInfoFileForSavedFile fills it through
            // ref. It later drives the project-file lookup, the error dialog text and the
            // ProjectDir, ProjectName and ConstructionInfoImport records.
            string? constructionInfoFile = null;
            try
            {
                // Timestamp taken once per call, formatted with the invariant culture as
                // year-month-day_hour-minute-second, so every record of this import carries the
                // same NestingProcessorDateTime string.
                var importDateTime = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd_HH-mm-ss}", DateTime.Now);
                // Collects non-fatal problems as ';'-separated notes: loader warnings, failed or
                // crashed implant segmentation, failed curve projections. It is copied onto every
                // record at the end, and only when it is not empty.
                string infoMessages = "";

                // Lookup order: metadata passed in by the caller wins; otherwise, when
                // construction-info import is allowed, a full construction-info file for the mesh
                // is searched. With the setting off and nothing passed in, ci is null here and
                // only the partial-info search below can still supply it.
                ConstructionInfoFileXML.ConstuctionInfo? ci = ciAlreadyLoaded
                    ?? (Config.ApplicationSettings.NestingConstructionInfoImportAllowed
                        ? ConstructionInfoFileWriter.FindConstructionInfoFileForSavedFile(meshFile, ref constructionInfoFile, ConstructionInfoFileWriter.InfoType.ConstructionInfo, true)
                        : null);
                // A preloaded ci never went through the search, so the file name it was loaded
                // from is taken from the object itself; without it the project-file lookup and the
                // path records would be empty.
                if (ciAlreadyLoaded != null)
                {
                    constructionInfoFile = ci.XmlLoaderConstructionInfoFileName;
                }

                // The partial-info kind is only a fallback: it is searched when no full
                // construction info was found or passed in and partial-info import is allowed. If
                // both searches fail, control skips to the final return null with the flag still
                // false.
                if (ci is null && Config.ApplicationSettings.NestingPartialInfoImportAllowed)
                {
                    ci = ConstructionInfoFileWriter.FindConstructionInfoFileForSavedFile(meshFile, ref constructionInfoFile, ConstructionInfoFileWriter.InfoType.PartialInfo, true);
                }

                // Everything below needs metadata; without it control leaves the try and reaches
                // the final return null.
                if (ci is not null)
                {
                    // Loader warnings start infoMessages, followed by a line break that is later
                    // turned into '#' when the warnings are stored on the records.
                    if (!string.IsNullOrWhiteSpace(ci.XmlLoaderImportWarnings))
                    {
                        infoMessages = ci.XmlLoaderImportWarnings + Environment.NewLine;
                    }

                    // Set up front so every return from here on (empty mesh, excluded prosthetic
                    // tooth, no records, exception) reports the metadata as unusable; only the end
                    // of post-processing clears it.
                    foundConstructionInfoButWasInvalid = true;

                    try
                    {
                        // A mesh without triangles is disposed and yields null; an exception while
                        // loading also yields null and is not reported, and in both cases the flag
                        // stays true.
                        retVal = new Reconstruction(nesting, meshFile, false, MeshFileFormat.FORMAT_UNKNOWN);
                        if (retVal.TriangleCount == 0)
                        {
                            retVal.Dispose();
                            return null;
                        }
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                    // Starts from a clean state: old mesh data records are dropped and every
                    // triangle is labelled STL_FILLUP, so a mesh that ends up without records is
                    // still returned as one plain object.
                    retVal.ClearMeshData();
                    retVal.SetSurfaceLabelToMesh(SurfaceType.STL_FILLUP);

                    // Optional fill-in of patient, technician and practice names from a project
                    // file. It runs only when the feature is on, the metadata path is known, and
                    // at least one of the three names is missing while its own setting is on.
                    // Names already present in ci are not overwritten.
                    if (Config.ApplicationSettings.NestingConstructionInfoImportAlsoUseDentalProjectFileForMissingInformation && !string.IsNullOrWhiteSpace(constructionInfoFile))
                    {
                        if ((!ci.PatientNameSpecified && Config.ApplicationSettings.NestingConstructionInfoImportAlsoUseDentalProjectFileForMissingInformationPatientName)
                            || (!ci.TechnicianNameSpecified && Config.ApplicationSettings.NestingConstructionInfoImportAlsoUseDentalProjectFileForMissingInformationTechnicianName)
                            || (!ci.PracticeNameSpecified && Config.ApplicationSettings.NestingConstructionInfoImportAlsoUseDentalProjectFileForMissingInformationPracticeName))
                        {
                            // First candidate is the metadata file with its extension swapped, for
                            // example case7.constructionInfo becomes case7.dentalProject; the
                            // second candidate is ProjectName plus .dentalProject in the same
                            // folder.
                            var projFile = Path.ChangeExtension(constructionInfoFile, ".dentalProject");
                            try
                            {
                                // The fallback name is built only when the first candidate does
                                // not exist; if neither file exists nothing happens and no trace
                                // is written.
                                if (!File.Exists(projFile))
                                {
                                    projFile = Path.Combine(Path.GetDirectoryName(constructionInfoFile), ci.ProjectName + ".dentalProject");
                                }

                                if (File.Exists(projFile))
                                {
                                    // A null result from the loader, or a result that is not a
                                    // Treatment, is traced as a failed import; any exception is
                                    // only traced, so a broken project file never stops the mesh
                                    // import.
                                    var treatment = DentalData.DentalProjectImporter.LoadDentalProjectRelatedXmlFile(projFile, typeof(ProjectFileXML.Treatment), null) as ProjectFileXML.Treatment;
                                    if (treatment != null)
                                    {
                                        Trace.WriteLine($"ConstructionInfoImportDentalProjectImport(FileName={projFile})");

                                        // First names follow the family-name setting of the same
                                        // person: both are taken only from a non-null Patient or
                                        // Technician, and each only where the metadata did not
                                        // specify it.
                                        if (Config.ApplicationSettings.NestingConstructionInfoImportAlsoUseDentalProjectFileForMissingInformationPatientName && treatment.Patient != null)
                                        {
                                            if (!ci.PatientNameSpecified)
                                            {
                                                ci.PatientName = treatment.Patient.PatientName;
                                            }
                                            if (!ci.PatientNameFirstSpecified)
                                            {
                                                ci.PatientNameFirst = treatment.Patient.PatientFirstName;
                                            }
                                        }
                                        if (Config.ApplicationSettings.NestingConstructionInfoImportAlsoUseDentalProjectFileForMissingInformationTechnicianName && treatment.Technician != null)
                                        {
                                            if (!ci.TechnicianNameSpecified)
                                            {
                                                ci.TechnicianName = treatment.Technician.TechnicianName;
                                            }
                                            if (!ci.TechnicianNameFirstSpecified)
                                            {
                                                ci.TechnicianNameFirst = treatment.Technician.TechnicianFirstName;
                                            }
                                        }
                                        // The practice name needs its setting, a missing name in
                                        // the metadata and a non-null Practice; there is no
                                        // first-name counterpart.
                                        if (Config.ApplicationSettings.NestingConstructionInfoImportAlsoUseDentalProjectFileForMissingInformationPracticeName && !ci.PracticeNameSpecified && treatment.Practice != null)
                                        {
                                            ci.PracticeName = treatment.Practice.PracticeName;
                                        }
                                    }
                                    else
                                    {
                                        Trace.WriteLine($"ConstructionInfoImportDentalProjectImportFailed(FileName={projFile})");
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Trace.WriteLine($"ConstructionInfoImportDentalProjectImportCrash(FileName={projFile}):{e}");
                            }
                        }
                    }

                    // Finds the entry for this mesh in the construction file list. A null result
                    // skips all record building, so the method returns the plain STL_FILLUP mesh
                    // with the flag still true.
                    ConstructionInfoFileXML.ConstructionFile? cf = ci.FindConstructionFileListEntry(meshFile);
                    // Prosthetic teeth are excluded (mesh disposed, null returned, flag true) when
                    // loading them is switched off, or when the exception rule is on and the entry
                    // covers exactly one tooth whose metadata has a blank-holder alignment matrix.
                    // Example: entry teeth [21] with that matrix on tooth 21 → excluded; entry
                    // teeth [21, 22] → loaded.
                    if (cf is not null && cf.PartType == "ProstheticTooth")
                    {
                        if (!Config.ApplicationSettings.TotalProsthesisNestingLoadProstheticTeethFromConstructionInfo ||
                            (Config.ApplicationSettings.TotalProsthesisNestingLoadProstheticTeethFromConstructionInfoUnlessTheyAreSingleToothWithBlankHolderMatrix && cf.ToothNumbers != null
                             && cf.ToothNumbers.Count == 1 && ci.Teeth != null
                             && ci.Teeth.Any(t => cf.ToothNumbers.Contains(t.Number) && t.ProstheticToothBlankHolderAlignmentMatrixSpecified)
                            ))
                        {
                            if (retVal is not null)
                            {
                                retVal.Dispose();
                            }
                            return null;
                        }
                    }

                    // Records are built only for entries listing at least one tooth; an entry with
                    // a null or empty tooth list returns the plain mesh, as a missing entry does.
                    if (cf is not null && cf.ToothNumbers != null && cf.ToothNumbers.Count > 0)
                    {
                        // Local copy, so the build-number rules below can clear the gingiva flag
                        // without changing the entry itself.
                        bool? hasVirtualGingivaDesign = cf.HasVirtualGingivaDesign;
                        // Applies to thimble suprastructures whose metadata came from engine build
                        // 7247 or lower; for them the virtual gingiva flag is ignored.
                        if (hasVirtualGingivaDesign.GetValueOrDefault(false) && cf.IsThimbleSuprastructureDesign.GetValueOrDefault(false) && ci.EngineBuild <= 7247)
                        {
                            hasVirtualGingivaDesign = false; // this field was introduced afterwards to make sure that interop systems do not get confused by this virtual gingiva
                        }
                        // Unlike the gingiva flag, this value is written back to the entry when it
                        // is inferred below.
                        bool? isOnAdaptedProstheticBase = cf.IsOnAdaptedProstheticBase;

                        // Sorted in place along the jaw before both tooth loops, so tooth indices,
                        // spline control points and ElementIndexInBridge values follow jaw order
                        // rather than file order.
                        ToothSorter.SortTeethAlongJaw(cf.ToothNumbers);

                        ToothPartType origPartType = ToothPartType.None;
                        try
                        {
                            // Case-insensitive parse of the entry's part type text. An unknown
                            // name becomes a NestingDataImportException, which the outer handler
                            // shows in a message box before disposing the mesh and returning null.
                            origPartType = (ToothPartType)Enum.Parse(typeof(ToothPartType), cf.PartType, true);
                        }
                        catch (Exception)
                        {
                            throw new NestingDataImportException("Unsupported PartType:" + cf.PartType);
                        }

                        // check if Part is a substructure but is overlapping with an existing AdaptedProstheticBase hint it should not be a substructure
                        if (!isOnAdaptedProstheticBase.HasValue && ci.ConstructionFileList.Any(q => q.PartType == "AdaptedProstheticBase" && q.ToothNumbers.Any(t => cf.ToothNumbers.Contains(t))))
                        {
                            if (ToothPartTypeCollection.MergedBridgesOrWaxupsOrPonticsOrTeethExcludingSubstructuresAndOtherAppliances.Contains(origPartType) ||
                                origPartType == ToothPartType.DentureTooth)
                            {
                                if (!isOnAdaptedProstheticBase.HasValue)
                                {
                                    isOnAdaptedProstheticBase = true;
                                    cf.IsOnAdaptedProstheticBase = isOnAdaptedProstheticBase;
                                }
                            }
                        }

                        // Second build-number rule: for metadata from engine build 7692 or lower,
                        // virtual gingiva is ignored on parts that sit on an adapted prosthetic
                        // base, including bases inferred just above.
                        if (ci.EngineBuild <= 7692 && hasVirtualGingivaDesign.GetValueOrDefault(false) && isOnAdaptedProstheticBase.GetValueOrDefault(false))
                        {
                            hasVirtualGingivaDesign = false;
                        }

                        // DENTURE_TOOTH_PART entries are treated as thimble substructures from
                        // here on. The entry object itself is changed, so both tooth loops and the
                        // outline choices below see the flag.
                        if (ToothPartType.DENTURE_TOOTH_PART == origPartType)
                        {
                            cf.IsThimbleSubstructureDesign = true;
                        }

                        // Labels the whole mesh SubObject so the records decide its surfaces;
                        // skipped when the single-object setting is on.
                        if (!forceImportAsSingleObjectEvenIfMetaFileHasBeenSpecified)
                        {
                            retVal.SetSurfaceLabelToMesh(SurfaceType.SubObject);
                        }

                        // The engine build text is stored twice, under a plain key and under the
                        // _0 key form the per-record keys use.
                        if (!string.IsNullOrWhiteSpace(ci.EngineBuildString))
                        {
                            retVal.SetMeshData_String("SubObject_MergePartsEngineBuild", ci.EngineBuildString);
                            retVal.SetMeshData_String("SubObject_MergePartsEngineBuild_0", ci.EngineBuildString);
                        }

                        // Part-wide accumulators filled by the two tooth loops: center points, the
                        // summed part axis, the part center, the summed contour-based axes and the
                        // summed prosthetic-base axes. They hold sums and are averaged or
                        // normalized only later.
                        var cfCenterPoints = new List<Vec3>();
                        var cfProstheticBaseAxis = Vec3.Zero;
                        var cfProstheticBaseInsertionAxis = Vec3.Zero;
                        var cfCenter = Vec3.Zero;
                        var cfAxisOfInsertionSize = Vec3.Zero;
                        var cfAxisInsertionCurveBased = Vec3.Zero;

                        // Set when a tooth contributed a contour-based axis (abutment top, endo
                        // post, telescope, attachment, bite-splint top); only then may the
                        // contour-based sum choose the final mesh rotation.
                        bool foundContourBasedCenterAxis = false;
                        // Ensures at most one connector area is used as the partial-framework
                        // margin for the entry, even when several teeth lack margins.
                        bool foundPartialFrameworkMargin = false;
                        HashSet<int> thimbleTeethInSubs = new HashSet<int>(); // if isThimble this list should be filled by all teeth belonging to this part

                        // First pass: averages tooth centers and sums insertion axes for the part,
                        // and for thimble substructures decides which teeth count as thimble
                        // teeth. Tooth numbers without a tooth in the metadata are ignored.
                        for (int toothIndex = 0; toothIndex < cf.ToothNumbers.Count; toothIndex++)
                        {
                            var centerToothNo = cf.ToothNumbers[toothIndex];
                            ConstructionInfoFileXML.Tooth? centerTooth = ci.GetToothByNumber(centerToothNo);
                            if (centerTooth is not null)
                            {
                                // Thimble teeth are those with a margin and either no bottom type
                                // and no emergence profile, or a bottom type containing
                                // ThimbleCrown. Such a tooth is left out of the averages unless
                                // the part is merged with a waxup bottom and the tooth has a
                                // waxup-bottom margin.
                                if (cf.IsThimbleSubstructureDesign.GetValueOrDefault(false) && centerTooth.MarginSpecified)
                                {
                                    if ((!centerTooth.MarginBottomTypeSpecified && !centerTooth.MarginEmergenceProfileSpecified)
                                        || (centerTooth.MarginBottomTypeSpecified && centerTooth.MarginBottomType.Contains("ThimbleCrown")))
                                    {
                                        thimbleTeethInSubs.Add(centerToothNo);
                                        if (!centerTooth.MarginWaxupBottomSpecified || !cf.IsMergedWithWaxupBottom.GetValueOrDefault(false))
                                        {
                                            continue;
                                        }
                                        // In that case the tooth's margin and bottom type are
                                        // overwritten in the metadata with the waxup-bottom ones;
                                        // the second pass reads them as the outline, and the
                                        // waxup-bottom test further down sees the new bottom type.
                                        centerTooth.Margin = centerTooth.MarginWaxupBottom;
                                        centerTooth.MarginBottomType = "WaxupBottom";
                                    }
                                }

                                // Center fallback: partial frameworks use the mesh location, other
                                // parts the screw center; a tooth with neither valid adds nothing
                                // to the averages.
                                var toothCenterPoint = centerTooth.Center;
                                if (toothCenterPoint.isNaN_Or_Infinity)
                                {
                                    if (centerTooth.ReconstructionType == ReconstructionType.PARTIAL_FRAMEWORK || origPartType == ToothPartType.PartialFramework)
                                    {
                                        toothCenterPoint = retVal.Location;
                                    }
                                    else
                                    {
                                        toothCenterPoint = centerTooth.ScrewCenter;
                                        if (toothCenterPoint.isNaN_Or_Infinity)
                                        {
                                            continue;
                                        }
                                    }
                                }

                                // Axis precedence per tooth: waxup-bottom axis when merged with a
                                // waxup bottom, then the thimble-crown bottom axis for thimble
                                // suprastructures, then the plain axis if finite and non-zero. A
                                // tooth can add its center without adding an axis.
                                cfCenter += toothCenterPoint;
                                if (cf.IsMergedWithWaxupBottom.GetValueOrDefault(false) && centerTooth.AxisWaxupBottomSpecified)
                                {
                                    cfAxisOfInsertionSize += centerTooth.AxisWaxupBottom;
                                }
                                else if (cf.IsThimbleSuprastructureDesign.GetValueOrDefault(false) && centerTooth.AxisThimbleCrownBottomSpecified)
                                {
                                    cfAxisOfInsertionSize += centerTooth.AxisThimbleCrownBottom;
                                }
                                else if (!centerTooth.Axis.isNaN_Or_Infinity && !centerTooth.Axis.isZeroVector)
                                {
                                    cfAxisOfInsertionSize += centerTooth.Axis;
                                }
                                cfCenterPoints.Add(toothCenterPoint);
                            }
                        }

                        // Average of the collected centers, e.g. centers (0,0,0) and (10,0,0) give
                        // (5,0,0); when no tooth contributed, the mesh location stands in.
                        if (cfCenterPoints.Count > 0)
                        {
                            cfCenter /= cfCenterPoints.Count;
                        }
                        else
                        {
                            cfCenter = retVal.Location;
                        }

                        // The summed axis becomes a unit vector, e.g. (0,0,2) + (0,0,2) → (0,0,1).
                        // If no tooth added an axis or the axes cancel, the result is invalid or
                        // zero and +Z is used.
                        cfAxisOfInsertionSize.Normalize();
                        if (cfAxisOfInsertionSize.isNaN_Or_Infinity || cfAxisOfInsertionSize.isZeroVector)
                        {
                            cfAxisOfInsertionSize = Vec3.AxisZ;
                        }

                        // Three states: null means no decision, true stops implant screw channels
                        // from being written. The overpress branch in the second pass can also set
                        // it, and the value then holds for all later teeth of the part.
                        bool? screwChannelSuppressed = null;

                        // Only an explicit false counts; with the screw-retained value unknown the
                        // part keeps its channels here. Thimble suprastructures of bridge, waxup,
                        // pontic or tooth types and thimble-crown-only abutment types then
                        // suppress the channel.
                        if (cf.IsScrewRetained == false)
                        {
                            if ((ToothPartTypeCollection.MergedBridgesOrWaxupsOrPonticsOrTeethExcludingSubstructuresAndOtherAppliances.Contains(origPartType)
                                 && cf.IsThimbleSuprastructureDesign.GetValueOrDefault(false))
                                || origPartType == ToothPartType.ABUTMENT_SCANBODY_IMPLANT_MODEL_OnlyThimbleCrown)
                            {
                                screwChannelSuppressed = true;
                            }
                        }

                        // Projection plane for the spline, built from the averaged axis and the
                        // averaged center, so the curve runs through the tooth centers as seen
                        // along the part's insertion direction.
                        var axisBasedInsertionAxes = new CPlane(cfAxisOfInsertionSize, cfCenter);

                        // Drill holes already turned into records or claimed by the overpress
                        // path; HashSet.Add returning false is used below so each hole yields at
                        // most one record per part.
                        HashSet<ConstructionInfoFileXML.DrillHole> drillHolesAlreadyUsed = new HashSet<ConstructionInfoFileXML.DrillHole>();
                        Dictionary<ConstructionInfoFileXML.Tooth, ToothPartType> toothPartTypeMemory = new Dictionary<ConstructionInfoFileXML.Tooth, ToothPartType>();

                        // Spline through the projected tooth centers, used only to estimate
                        // tangents for teeth lacking mesial or buccal axes; the finally block
                        // disposes it on every exit.
                        SplineCurveDrawingInterface? splineCurveViewerObj = null;

                        // An exception from here on disposes the mesh and rethrows to the outer
                        // handlers, so a failed build returns null instead of a half-filled
                        // Reconstruction.
                        try
                        {
                            // A tangent needs at least two points, so single-tooth parts get no
                            // spline and keep their axes as read.
                            if (cfCenterPoints.Count > 1)
                            {
                                splineCurveViewerObj = new SplineCurveDrawingInterface(retVal.Viewer, false, false, 3);
                                for (int i = 0; i < cfCenterPoints.Count; i++)
                                {
                                    // Each projected center becomes a control point with +Z as its
                                    // direction.
                                    splineCurveViewerObj.AddControlPoint(axisBasedInsertionAxes.projectPoint(cfCenterPoints[i]), Vec3.AxisZ);
                                }
                                // Render points are computed once after all control points are in,
                                // before the nearest-point queries of the second pass.
                                splineCurveViewerObj.RecomputeRenderPoints();
                            }

                            // Milling axis count merged over every tooth's MillingMachineAxes
                            // parameters; stays null when no tooth has one, and then no record
                            // stores it.
                            int? millingMachineAxes = null;
                            // Index of the next record. Each emitting block writes all its keys
                            // with this value and then increments it, so records occupy indices 0
                            // to count-1 and the final value becomes SubObject_Count.
                            int subObjectCounter = 0;
                            // Second pass over the sorted teeth, emitting records per tooth. Tooth
                            // numbers without metadata emit nothing, and thimble teeth without
                            // implant or screw axis can be skipped entirely, which also skips
                            // their drill holes.
                            for (int contourToothNoIndex = 0; contourToothNoIndex < cf.ToothNumbers.Count; contourToothNoIndex++)
                            {
                                var toothNo = cf.ToothNumbers[contourToothNoIndex];

                                // partType names the record for the tooth's own part,
                                // realToothPartType the type of its bottom or preparation record;
                                // both start as the entry's part type and are refined below.
                                var partType = origPartType;
                                var realToothPartType = origPartType;

                                ConstructionInfoFileXML.Tooth? t = ci.GetToothByNumber(toothNo);

                                if (t is not null)
                                {
                                    // Set once a screw channel record (implant, overpress or drill
                                    // hole) exists for this tooth, so the drill-hole loop at the
                                    // end adds no second channel.
                                    bool screwChannelAdded = false;

                                    var reconstructionType = t.ReconstructionType;

                                    // Bar entries force a bar reconstruction type onto teeth that
                                    // do not have one: BAR_ON_ABUTMENTS if the tooth has a margin
                                    // or an implant-geometry margin, otherwise BAR.
                                    if (ToothPartTypeCollection.BarPartsWithMerged.Contains(origPartType) && !ReconstructionTypeCollection.Bars.Contains(reconstructionType))
                                    {
                                        if (t.MarginSpecified || t.MarginImplantGeometrySpecified)
                                        {
                                            reconstructionType = ReconstructionType.BAR_ON_ABUTMENTS;
                                        }
                                        else
                                        {
                                            reconstructionType = ReconstructionType.BAR;
                                        }
                                    }

                                    // Overpress variants map to the type they press over (COPING,
                                    // ONLAY, CROWN_REDUCED) only for the partType switch below;
                                    // the records keep the tooth's reconstruction type.
                                    var reconstructionControlType = reconstructionType;

                                    if (reconstructionType == ReconstructionType.OVERPRESS)
                                    {
                                        reconstructionControlType = ReconstructionType.COPING;
                                    }
                                    else if (reconstructionType == ReconstructionType.OVERPRESS_ONLAY)
                                    {
                                        reconstructionControlType = ReconstructionType.ONLAY;
                                    }
                                    else if (reconstructionType == ReconstructionType.OVERPRESS_REDUCED)
                                    {
                                        reconstructionControlType = ReconstructionType.CROWN_REDUCED;
                                    }

                                    // Merging rule: the first value is taken as is, a later value
                                    // of zero or less sets the result to 0, a later positive value
                                    // keeps the larger one. Example: 5 then 4 → 5; then 0 → 0;
                                    // then 3 → max(0, 3) = 3.
                                    foreach (ConstructionInfoFileXML.Parameter param in t.ParametersUsed)
                                    {
                                        if (param.Type == ConstructionParam.MillingMachineAxes)
                                        {
                                            if (!millingMachineAxes.HasValue)
                                            {
                                                // The cast drops the fraction, so a stored 5.9
                                                // becomes 5.
                                                millingMachineAxes = (int)param.Value;
                                            }
                                            else
                                            {
                                                if (param.Value <= 0)
                                                {
                                                    millingMachineAxes = 0;
                                                }
                                                else
                                                {
                                                    millingMachineAxes = Math.Max(millingMachineAxes.Value, (int)param.Value);
                                                }
                                            }
                                        }
                                    }

                                    // Per-tooth defaults: insertion axis and primary (AxisO) axis
                                    // both start as the tooth axis, and the outline starts as the
                                    // tooth margin with its bottom type; the branches below
                                    // replace them case by case.
                                    Vec3 axisOfInsertion = t.Axis;
                                    Vec3 axisOfInsertionPrimary = t.Axis;
                                    var axisOfInsertionPrimarySpecified = false;
                                    var centerForAxisOfInsertion = Vec3.NaN;
                                    List<Vec3>? axisOfInsertionOutline = t.Margin;
                                    var axisOutlineBottomType = t.MarginBottomType;

                                    // Zero means no record for the tooth's own part; a branch
                                    // below or the partType mapping after the margin records sets
                                    // it.
                                    SurfaceType surfaceType = 0;

                                    // For waxups the bridge-wide insertion axis wins over the
                                    // tooth's waxup-bottom axis.
                                    if (ReconstructionType.WAXUP == reconstructionType)
                                    {
                                        if (cf.AxisInsertionForBridgeSpecified)
                                        {
                                            axisOfInsertion = cf.AxisInsertionForBridge;
                                        }
                                        else if (t.AxisWaxupBottomSpecified)
                                        {
                                            axisOfInsertion = t.AxisWaxupBottom;
                                        }
                                    }

                                    // Branch on the entry type: partial frameworks keep their
                                    // types; abutments become a residual part with the
                                    // abutment-top axis as primary; endo crowns insert along the
                                    // post with the tooth axis as primary; overpress uses the
                                    // overpress axis; every other type maps by reconstruction
                                    // type.
                                    if (ToothPartType.PartialFramework == origPartType)
                                    {
                                        realToothPartType = origPartType;
                                    }
                                    else if (ToothPartType.IMPLANT_BASE_PART_TERMINAL == origPartType)
                                    {
                                        // The abutment-top axis counts as specified only when
                                        // finite and non-zero, and is added to the contour-based
                                        // sum that can orient the mesh.
                                        axisOfInsertionPrimary = t.AxisAbutmentTop;
                                        if (!axisOfInsertionPrimary.isNaN_Or_Infinity && !axisOfInsertionPrimary.isZeroVector)
                                        {
                                            axisOfInsertionPrimarySpecified = true;
                                        }

                                        partType = ToothPartType.IMPLANT_BASE_PART_TERMINAL_RESIDUAL;
                                        cfAxisInsertionCurveBased += axisOfInsertionPrimary;
                                        foundContourBasedCenterAxis = true;
                                    }
                                    else if (ToothPartType.EndoCrown == origPartType)
                                    {
                                        // The bottom of an endo crown is its post; with a post
                                        // axis, insertion follows the post while AxisO keeps the
                                        // tooth axis, and marking the primary axis specified later
                                        // adds a secondary-axis record.
                                        realToothPartType = ToothPartType.EndoCrownPost;
                                        if (t.AxisEndoCrownPostSpecified)
                                        {
                                            axisOfInsertionPrimary = t.Axis;
                                            axisOfInsertion = t.AxisEndoCrownPost;
                                            axisOfInsertionPrimarySpecified = true;
                                        }
                                        partType = ToothPartType.EndoCrown;
                                        cfAxisInsertionCurveBased += axisOfInsertionPrimary;
                                        foundContourBasedCenterAxis = true;

                                        // The post margin replaces the preparation margin as
                                        // outline when present, with EndoCrownPost as bottom type.
                                        if (t.MarginEndoCrownPostSpecified)
                                        {
                                            axisOfInsertionOutline = t.MarginEndoCrownPost;
                                            axisOutlineBottomType = "EndoCrownPost";
                                        }
                                        // The endo crown's own record uses the Abutment surface
                                        // when no later mapping replaces it.
                                        surfaceType = SurfaceType.Abutment;
                                    }
                                    else if (ToothPartType.IMPLANT_BASE_PART_TERMINAL_OVERPRESS == origPartType)
                                    {
                                        partType = ToothPartType.IMPLANT_BASE_PART_TERMINAL_OVERPRESS;
                                        axisOfInsertion = t.AxisOverpress;
                                        axisOfInsertionPrimary = axisOfInsertion;
                                        if (!axisOfInsertionPrimary.isNaN_Or_Infinity && !axisOfInsertionPrimary.isZeroVector)
                                        {
                                            axisOfInsertionPrimarySpecified = true;
                                        }

                                        // Overpress channels are suppressed when the entry says
                                        // not screw retained, or, when that is unknown, for any
                                        // implant type outside the three listed.
                                        if (cf.IsScrewRetained.HasValue)
                                        {
                                            if (!cf.IsScrewRetained.Value)
                                            {
                                                screwChannelSuppressed = true;
                                            }
                                        }
                                        else if (t.ImplantType is not (ImplantType.HIGHLIGHT_PARTS_AROUND_ASYMETRICAL_IMPLANT or ImplantType.IMPLANT_IS_POSITIONED_ON_IMPLANT_HEIGHT_AXIS_AND_MOVABLE_ALONG_Z_AXIS
                                                 or ImplantType.IMPLANT_WITH_GEOMETRY_INEXACT))
                                        {
                                            screwChannelSuppressed = true;
                                        }
                                    }
                                    else
                                    {
                                        // Telescope and attachment teeth use their specific axis
                                        // as primary and add it to the contour-based sum; it
                                        // counts as specified only when finite and non-zero.
                                        if (reconstructionType == ReconstructionType.TELESCOPE)
                                        {
                                            axisOfInsertionPrimary = t.AxisTelescope;
                                            if (!axisOfInsertionPrimary.isNaN_Or_Infinity && !axisOfInsertionPrimary.isZeroVector)
                                            {
                                                axisOfInsertionPrimarySpecified = true;
                                            }
                                            cfAxisInsertionCurveBased += axisOfInsertionPrimary;
                                            foundContourBasedCenterAxis = true;
                                        }
                                        else if (reconstructionType == ReconstructionType.ATTACHMENT)
                                        {
                                            axisOfInsertionPrimary = t.AxisAttachment;
                                            if (!axisOfInsertionPrimary.isNaN_Or_Infinity && !axisOfInsertionPrimary.isZeroVector)
                                            {
                                                axisOfInsertionPrimarySpecified = true;
                                            }
                                            cfAxisInsertionCurveBased += axisOfInsertionPrimary;
                                            foundContourBasedCenterAxis = true;
                                        }

                                        // Default bottom type is Preparation; the switch refines
                                        // both types from the control type, and types without a
                                        // case keep the entry's part type.
                                        realToothPartType = ToothPartType.Preparation;
                                        switch (reconstructionControlType)
                                        {
                                            case ReconstructionType.WAXUP:
                                                partType = ToothPartType.WAX_UP;
                                                realToothPartType = ToothPartType.WaxupBottom;
                                                break;
                                            case ReconstructionType.BITE_SPLINT_UPPER:
                                            case ReconstructionType.BITE_SPLINT_LOWER:
                                            case ReconstructionType.BITE_SPLINT:
                                                // All three bite-splint kinds share the upper
                                                // occlusal bite-splint bottom type; the part type is
                                                // left as the entry's.
                                                realToothPartType = ToothPartType.UPPER_OCCLUSAL_BITE_SPLINT_PART;
                                                break;
                                            case ReconstructionType.TELESCOPE:
                                                partType = ToothPartType.Telescope;
                                                break;
                                            case ReconstructionType.COPING_REDUCED:
                                            case ReconstructionType.COPING:
                                            case ReconstructionType.CROWN_COPING:
                                                partType = ToothPartType.Coping;
                                                break;
                                            case ReconstructionType.CROWN_FULL_CONTOUR:
                                                partType = ToothPartType.CROWN;
                                                break;
                                            case ReconstructionType.ONLAY:
                                                partType = ToothPartType.Onlay;
                                                realToothPartType = ToothPartType.InlayPreparation;
                                                break;
                                            case ReconstructionType.PARTIAL_CROWN:
                                                partType = ToothPartType.CROWN;
                                                realToothPartType = ToothPartType.InlayPreparation;
                                                break;
                                            case ReconstructionType.INLAY:
                                            case ReconstructionType.INLAY_CUTBACK_OR_ONE_EIGTH_CROWN:
                                                partType = ToothPartType.Inlay;
                                                realToothPartType = ToothPartType.InlayPreparation;
                                                break;
                                            case ReconstructionType.VENEER:
                                                partType = ToothPartType.Veneer;
                                                // Veneers, reduced crowns, dentures and attachments
                                                // get no bottom type.
                                                realToothPartType = ToothPartType.None;
                                                break;
                                            case ReconstructionType.CROWN_REDUCED:
                                                partType = ToothPartType.CrownReduced;
                                                realToothPartType = ToothPartType.None;
                                                break;
                                            case ReconstructionType.DENTURE:
                                                partType = ToothPartType.DentureTooth;
                                                realToothPartType = ToothPartType.None;
                                                break;
                                            case ReconstructionType.ATTACHMENT:
                                                partType = ToothPartType.IMPLANT_ATTACHMENT;
                                                realToothPartType = ToothPartType.None;
                                                break;
                                            case ReconstructionType.BAR:
                                            case ReconstructionType.BAR_ON_ABUTMENTS:
                                                partType = ToothPartType.Bar;
                                                break;
                                            case ReconstructionType.ABUTMENT:
                                                // An ABUTMENT tooth inside another entry is named as
                                                // a terminal abutment part.
                                                partType = ToothPartType.IMPLANT_BASE_PART_TERMINAL;
                                                break;
                                        }

                                        // In a thimble substructure an anatomic part whose tooth
                                        // is in the entry's thimble tooth list is treated as a
                                        // coping.
                                        if (cf.IsThimbleSubstructureDesign.GetValueOrDefault(false) && ToothPartTypeCollection.AnatomicParts.Contains(partType)
                                            && cf.ThimbleToothNumbersSpecified && cf.ThimbleToothNumbers.Contains(toothNo))
                                        {
                                            partType = ToothPartType.Coping;
                                        }

                                        // Bottom preference: the waxup bottom, with its own axis
                                        // or else the tooth axis, when merged with a waxup bottom
                                        // and the tooth has that margin; otherwise, for thimble
                                        // suprastructures, the thimble-crown bottom axis.
                                        var isWaxupBottom = false;
                                        if (cf.IsMergedWithWaxupBottom.GetValueOrDefault(false) && t.MarginWaxupBottomSpecified)
                                        {
                                            realToothPartType = ToothPartType.WaxupBottom;
                                            if (t.AxisWaxupBottomSpecified)
                                            {
                                                axisOfInsertion = t.AxisWaxupBottom;
                                            }
                                            else
                                            {
                                                axisOfInsertion = t.Axis;
                                            }
                                            isWaxupBottom = true;
                                        }
                                        else if (cf.IsThimbleSuprastructureDesign.GetValueOrDefault(false) && t.AxisThimbleCrownBottomSpecified)
                                        {
                                            axisOfInsertion = t.AxisThimbleCrownBottom;
                                        }

                                        // Thimble teeth of a thimble substructure with no implant
                                        // or screw axis and no waxup bottom emit nothing; continue
                                        // also skips their drill holes.
                                        if (cf.IsThimbleSubstructureDesign.GetValueOrDefault(false) && !t.AxisImplantSpecified && !t.AxisScrewSpecified && !isWaxupBottom && thimbleTeethInSubs.Contains(toothNo))
                                        {
                                            continue;
                                        }
                                    }

                                    // Bars point AxisO along the bar-top axis when the metadata
                                    // has one.
                                    if (partType == ToothPartType.Bar && t.AxisBarTopSpecified)
                                    {
                                        axisOfInsertionPrimary = t.AxisBarTop;
                                    }

                                    toothPartTypeMemory[t] = partType;

                                    Vec3 axisMesial = t.AxisMesial;
                                    Vec3 axisBuccal = t.AxisBuccal;
                                    Vec3 toothCenter = t.Center;

                                    // Missing mesial or buccal axes come from the spline: the
                                    // tangent at the rendered point nearest the projected tooth
                                    // center becomes mesial, and tangent crossed with +Z,
                                    // normalized, becomes buccal.
                                    if (cfCenterPoints.Count > 1 && splineCurveViewerObj != null)
                                    {
                                        int renderCurveIndex = -1;
                                        int renderPointIndex = -1;
                                        splineCurveViewerObj.GetNearestRenderPoint(axisBasedInsertionAxes.projectPoint(toothCenter), ref renderCurveIndex, ref renderPointIndex);
                                        // A negative index means no nearest point was found, and
                                        // the axes stay as read.
                                        if (renderPointIndex >= 0)
                                        {
                                            var tangent = splineCurveViewerObj.GetRenderPointTangentEstimation(renderCurveIndex, renderPointIndex);
                                            if (!tangent.isNaN_Or_Infinity && !tangent.isZeroVector)
                                            {
                                                if (axisMesial.isNaN_Or_Infinity || axisMesial.isZeroVector)
                                                {
                                                    axisMesial = tangent;
                                                }
                                                if (axisBuccal.isNaN_Or_Infinity || axisBuccal.isZeroVector)
                                                {
                                                    // Example: tangent (1,0,0) crossed with (0,0,1)
                                                    // gives buccal (0,-1,0).
                                                    axisBuccal = tangent.Cross(Vec3.AxisZ).GetNormalized();
                                                }
                                            }
                                        }
                                    }

                                    // Name shared by this tooth's records; e.g. Filename part7.stl
                                    // with part type EndoCrown gives part7.stl_EndoCrown.
                                    var partName = cf.Filename + "_" + origPartType.ToString();

                                    // Infers waxup-bottom merging: a WaxupBottom bottom type with
                                    // its margin, on an entry that is not a thimble
                                    // suprastructure, not a bar part and has both merge flags
                                    // unset, marks the entry merged. The entry itself changes, so
                                    // later checks for this tooth and all following teeth see it.
                                    if (t.MarginBottomType == "WaxupBottom" && !cf.IsThimbleSuprastructureDesign.GetValueOrDefault(false) && !cf.IsMergedWithWaxupBottom.HasValue
                                        && t.MarginWaxupBottomSpecified && !cf.IsBarDesignedWithSplitDentureFeature.HasValue && !ToothPartTypeCollection.BarPartsWithMerged.Contains(partType))
                                    {
                                        cf.IsMergedWithWaxupBottom = true;
                                    }

                                    // Projection of a curve onto the mesh, filled by implant
                                    // segmentation or overpress projection; only the
                                    // remaining-implant record stores it.
                                    MeshWay? emergenceProfileProjection = null;

                                    // Outline choice: thimble suprastructures use the
                                    // thimble-crown margin; bars drop a waxup-bottom outline when
                                    // not merged; merged non-thimble parts switch to the
                                    // waxup-bottom margin when it has more than 3 points and the
                                    // tooth is a thimble tooth or its own margin has 3 or fewer;
                                    // other thimble teeth lose their outline.
                                    if (cf.IsThimbleSuprastructureDesign.GetValueOrDefault(false) && t.MarginThimbleCrownSpecified && !cf.IsThimbleSubstructureDesign.GetValueOrDefault(false))
                                    {
                                        axisOfInsertionOutline = t.MarginThimbleCrown;
                                        axisOutlineBottomType = "ThimbleCrown";
                                    }
                                    else if (axisOfInsertionOutline != null && !cf.IsMergedWithWaxupBottom.GetValueOrDefault(false) && axisOutlineBottomType == "WaxupBottom"
                                             && ToothPartTypeCollection.BarPartsWithMerged.Contains(partType))
                                    {
                                        axisOfInsertionOutline = null;
                                        axisOutlineBottomType = null;
                                    }
                                    else
                                    {
                                        if (cf.IsMergedWithWaxupBottom.GetValueOrDefault(false) && !cf.IsThimbleSuprastructureDesign.GetValueOrDefault(false) && t.MarginWaxupBottomSpecified && t.MarginWaxupBottom.Count > 3
                                            && (thimbleTeethInSubs.Contains(toothNo) || t.Margin == null || t.Margin.Count <= 3))
                                        {
                                            axisOfInsertionOutline = t.MarginWaxupBottom;
                                            axisOutlineBottomType = "WaxupBottom";
                                        }
                                        else if (thimbleTeethInSubs.Contains(toothNo))
                                        {
                                            axisOfInsertionOutline = null;
                                        }
                                    }

                                    // Taken before the outline may be replaced by framework,
                                    // emergence or implant curves; it gates the preparation record
                                    // for bar parts below.
                                    var isThimbleCrownOutline = !string.IsNullOrWhiteSpace(axisOutlineBottomType) && axisOutlineBottomType.Contains("ThimbleCrown");

                                    // A partial framework without an outline borrows a connector
                                    // area from its partial-file info: inner areas first, else
                                    // outer areas, taking the one with most points. Example: areas
                                    // of 12, 30 and 18 points → the 30-point area. Only the first
                                    // tooth that reaches here gets one.
                                    if (axisOfInsertionOutline == null || axisOfInsertionOutline.Count == 0)
                                    {
                                        if (origPartType == ToothPartType.PartialFramework && reconstructionType == ReconstructionType.PARTIAL_FRAMEWORK && !foundPartialFrameworkMargin
                                            && cf.PartialFileInfo != null && cf.PartialFileInfo.SubAreas != null)
                                        {
                                            var areas = cf.PartialFileInfo.SubAreas.ConnectorInnerAreas;
                                            if (areas == null || areas.Count == 0)
                                            {
                                                areas = cf.PartialFileInfo.SubAreas.ConnectorAreas;
                                            }
                                            if (areas != null && areas.Count > 0)
                                            {
                                                axisOfInsertionOutline = areas[0];
                                                axisOutlineBottomType = "PartialFrameworkMargin";
                                                foundPartialFrameworkMargin = true;
                                                if (areas.Count > 1)
                                                {
                                                    foreach (List<Vec3> area in areas)
                                                    {
                                                        if (area.Count > axisOfInsertionOutline.Count)
                                                        {
                                                            axisOfInsertionOutline = area;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // Bottom center defaults to the tooth center; pocket, implant,
                                    // overpress and bite-splint branches move it, and the tooth's
                                    // own part record stores the final value.
                                    var centerOfBottom = toothCenter;
                                    var implantGeometryAdded = false;

                                    // The cut-back model name is stored under the index the next
                                    // record will get, before any record of this tooth is written.
                                    if (ToothPartTypeCollection.MergedBridgesOrWaxups.Contains(origPartType) || origPartType == ToothPartType.ANATOMY)
                                    {
                                        if (!string.IsNullOrEmpty(t.CutBackToothModelFilename))
                                        {
                                            retVal.SetMeshData_String("SubObject_PreReducedToothFileName_" + subObjectCounter, t.CutBackToothModelFilename);
                                        }
                                    }

                                    // Becomes true for the three listed implant types when the
                                    // part-above-abutment drill-hole setting is on and the entry
                                    // has such a hole for this tooth; it then blocks implant
                                    // records so the drill hole supplies the channel.
                                    bool? screwNotAttached = null;
                                    if (cf.DrillHolesSpecified && origPartType != ToothPartType.IMPLANT_BASE_PART_TERMINAL)
                                    {
                                        if (t.ImplantType is ImplantType.HIGHLIGHT_PARTS_AROUND_ASYMETRICAL_IMPLANT or ImplantType.IMPLANT_IS_POSITIONED_ON_IMPLANT_HEIGHT_AXIS_AND_MOVABLE_ALONG_Z_AXIS
                                            or ImplantType.IMPLANT_WITH_GEOMETRY_INEXACT)
                                        {
                                            if (Config.ApplicationSettings.NestingConstructionInfoImportDrillHoleWithScrewHoleForPartAboveAbutment
                                                && cf.DrillHoles.Any(dh => dh.ToothNumber == t.Number && dh.HoleType == "ScrewHoleForPartAboveAbutment"))
                                            {
                                                screwNotAttached = true;
                                            }
                                        }
                                    }

                                    var servePocketFields = false;

                                    // Prosthetic base entries: the first tooth also emits record 0
                                    // for the whole base (DENTURE type, zero axes, mesh location
                                    // as bottom), and each tooth may add a pocket record, with
                                    // axes rotated into the base frame.
                                    if (origPartType is ToothPartType.AdaptedProstheticBase or ToothPartType.ProstheticTooth or ToothPartType.ProstheticToothGroup)
                                    {
                                        if (subObjectCounter == 0)
                                        {
                                            var adaptedBaseSurfaceType = SurfaceType.AdaptedProstheticBase;
                                            // Count written early as 1; the final SubObject_Count
                                            // at the end overwrites it.
                                            retVal.SetMeshData_Int("SubObject_Count", subObjectCounter + 1);
                                            retVal.SetSurfaceLabelToMesh(adaptedBaseSurfaceType);
                                            retVal.SetMeshData_Int("SubObject_SurfaceType_0", (int)adaptedBaseSurfaceType);
                                            retVal.SetTriangleFeatures(0u, 255u);
                                            retVal.SetMeshData_Int("SubObject_ElementIndexInBridge_0", 0);
                                            var adaptedBaseReconstructionType = ReconstructionType.DENTURE;
                                            retVal.SetMeshData_Int("SubObject_ReconstructionType_0", (int)adaptedBaseReconstructionType);
                                            retVal.SetMeshData_String("SubObject_ReconstructionTypeString_0", adaptedBaseReconstructionType.ToString());
                                            retVal.SetMeshData_Point("SubObject_CenterOfBottom_0", retVal.Location, true);
                                            retVal.SetMeshData_String("SubObject_TypeString_0", cf.PartType);
                                            retVal.SetMeshData_Direction("SubObject_AxisM_0", Vec3.Zero, true, true);
                                            retVal.SetMeshData_Direction("SubObject_AxisB_0", Vec3.Zero, true, true);
                                            retVal.SetMeshData_Direction("SubObject_AxisO_0", Vec3.Zero, true, true);
                                            retVal.SetMeshData_Direction("SubObject_AxisSecondary_0", Vec3.Zero, true, true);
                                            retVal.SetMeshData_Direction("SubObject_AxisInsertion_0", Vec3.Zero, true, true);
                                            retVal.SetMeshData_Direction("SubObject_AxisInsertionForBridge_0", Vec3.Zero, true, true);
                                            retVal.SetMeshData_Point("SubObject_CenterOfGravity_0", centerOfBottom, true);
                                            // The under-bridge flag is written only when set;
                                            // absence means false.
                                            retVal.SetMeshData_String("SubObject_Name_" + subObjectCounter, partName);
                                            if (cf.ProstheticBaseIsUnderBridge.GetValueOrDefault(false))
                                            {
                                                retVal.SetMeshData_Int("SubObject_AdaptedProstheticBaseIsUnderBridge_" + subObjectCounter, 1);
                                            }

                                            // Comma lists of the base's tooth numbers and of those
                                            // with a base margin. Example: teeth 11, 12, 13 with a
                                            // margin only on 12 give "11,12,13" and "12", and the
                                            // margin is stored under
                                            // SubObject_ProstheticBaseMargin_Tooth12_0.
                                            var baseToothNumbers = "";
                                            var baseToothNumbersWithMargin = "";
                                            foreach (int baseToothNo in cf.ToothNumbers)
                                            {
                                                var baseTooth = ci.GetToothByNumber(baseToothNo);
                                                if (baseTooth is not null)
                                                {
                                                    if (baseToothNumbers.Length > 0)
                                                    {
                                                        baseToothNumbers += ",";
                                                    }
                                                    baseToothNumbers += baseToothNo.ToString();
                                                    if (baseTooth.ProstheticBaseMarginSpecified)
                                                    {
                                                        if (baseToothNumbersWithMargin.Length > 0)
                                                        {
                                                            baseToothNumbersWithMargin += ",";
                                                        }
                                                        baseToothNumbersWithMargin += baseToothNo.ToString();
                                                        retVal.SetMeshData_PointArray("SubObject_ProstheticBaseMargin_Tooth" + baseToothNo + "_0", baseTooth.ProstheticBaseMargin, false);
                                                    }
                                                }
                                            }
                                            retVal.SetMeshData_String("SubObject_ProstheticBaseMargin_ToothNumbers_0", baseToothNumbersWithMargin);
                                            retVal.SetMeshData_String("SubObject_ProstheticBase_ToothNumbers_0", baseToothNumbers);
                                            subObjectCounter++;
                                        }

                                        // Base frame: the entry's Z rotation (identity when
                                        // absent), preceded by the inverse of the tooth's own Z
                                        // rotation when present; mesial, buccal and insertion axes
                                        // are carried into it as directions.
                                        var rotateBaseToXAxisWithCenterAtOrigin = cf.ZRotationMatrixSpecified ? cf.ZRotationMatrix : Matrix4.Identity;
                                        if (t.ZRotationMatrixSpecified)
                                        {
                                            rotateBaseToXAxisWithCenterAtOrigin = t.ZRotationMatrix.Inverse() * rotateBaseToXAxisWithCenterAtOrigin;
                                        }

                                        Vec3 baseAxisMesial = rotateBaseToXAxisWithCenterAtOrigin.MultDirMatrix(t.AxisMesial);
                                        Vec3 baseAxisBuccal = rotateBaseToXAxisWithCenterAtOrigin.MultDirMatrix(t.AxisBuccal);
                                        Vec3 axisInsertion = rotateBaseToXAxisWithCenterAtOrigin.MultDirMatrix(t.Axis);
                                        Vec3 axisInsertionForBridge = rotateBaseToXAxisWithCenterAtOrigin.MultDirMatrix(t.Axis);

                                        // A pocket axis replaces the rotated bridge axis as is,
                                        // without the rotation.
                                        if (t.AxisProstheticBasePocketSpecified)
                                        {
                                            axisInsertionForBridge = t.AxisProstheticBasePocket;
                                        }

                                        // Pocket records only for AdaptedProstheticBase entries.
                                        // servePocketFields then stops the generic part record for
                                        // this tooth, so the pocket record takes its place.
                                        if (t.ProstheticBasePocketMarginSpecified && origPartType != ToothPartType.ProstheticTooth
                                                                                  && origPartType != ToothPartType.ProstheticToothGroup)
                                        {
                                            servePocketFields = true;

                                            var servePocketSurface = SurfaceType.AdaptedProstheticBasePocket;
                                            retVal.SetMeshData_Int("SubObject_SurfaceType_" + subObjectCounter, (int)servePocketSurface);
                                            retVal.SetMeshData_PointArray("SubObject_ProstheticBasePocketMargin_" + subObjectCounter, t.ProstheticBasePocketMargin, false);
                                            retVal.SetMeshData_String("SubObject_TypeString_" + subObjectCounter, "ProstheticBasePocket");
                                            retVal.SetMeshData_String("SubObject_ReconstructionTypeString_" + subObjectCounter, reconstructionType.ToString());
                                            retVal.SetMeshData_Int("SubObject_ReconstructionType_" + subObjectCounter, (int)reconstructionType);

                                            // The pocket box is oriented by the pocket axis, and
                                            // its center serves as both bottom and gravity center.
                                            var obox = new OBox3(t.ProstheticBasePocketMargin, axisInsertionForBridge);
                                            centerOfBottom = obox.Center;

                                            retVal.SetMeshData_Point("SubObject_CenterOfBottom_" + subObjectCounter, centerOfBottom, false);
                                            retVal.SetMeshData_Point("SubObject_CenterOfGravity_" + subObjectCounter, centerOfBottom, false);
                                            retVal.SetMeshData_Direction("SubObject_AxisM_" + subObjectCounter, baseAxisMesial, true, false);
                                            retVal.SetMeshData_Direction("SubObject_AxisB_" + subObjectCounter, baseAxisBuccal, true, false);
                                            retVal.SetMeshData_Direction("SubObject_AxisO_" + subObjectCounter, axisInsertion, true, false);
                                            retVal.SetMeshData_Direction("SubObject_AxisInsertion_" + subObjectCounter, axisInsertionForBridge, true, false);
                                            retVal.SetMeshData_Direction("SubObject_AxisInsertionForBridge_" + subObjectCounter, axisInsertionForBridge, true, false);
                                            retVal.SetMeshData_Int("SubObject_ToothNumber_" + subObjectCounter, toothNo);
                                            // Record 0 is the base itself, so pockets count from
                                            // 1: the first sorted tooth gets element index 1.
                                            retVal.SetMeshData_Int("SubObject_ElementIndexInBridge_" + subObjectCounter, contourToothNoIndex + 1);
                                            // Display name is the translated pocket label with the
                                            // part name in parentheses.
                                            retVal.SetMeshData_String("SubObject_Name_" + subObjectCounter,
                                                $"{ConfigBase.Translation["ProstheticBaseToothPocket"]} ({partName} )");

                                            retVal.SetMeshData_OBox3("SubObject_OBox_" + subObjectCounter, obox);

                                            subObjectCounter++;
                                        }

                                        // Base axis sum: the explicit base axis if given, else a
                                        // valid pocket or bridge axis; the insertion sum adds the
                                        // bridge axis as is. Post-processing normalizes both for
                                        // record 0.
                                        if (t.AxisProstheticBaseSpecified)
                                        {
                                            cfProstheticBaseAxis += t.AxisProstheticBase;
                                        }
                                        else if (!axisInsertionForBridge.isNaN_Or_Infinity && !axisInsertionForBridge.isZeroVector)
                                        {
                                            cfProstheticBaseAxis += axisInsertionForBridge;
                                        }

                                        cfProstheticBaseInsertionAxis += axisInsertionForBridge;
                                    }
                                    else if (origPartType != ToothPartType.IMPLANT_BASE_PART_TERMINAL_OVERPRESS)
                                    {
                                        if (origPartType == ToothPartType.IMPLANT_BASE_PART_TERMINAL ||
                                            t.ImplantType is ImplantType.HIGHLIGHT_PARTS_AROUND_ASYMETRICAL_IMPLANT or ImplantType.IMPLANT_IS_POSITIONED_ON_IMPLANT_HEIGHT_AXIS_AND_MOVABLE_ALONG_Z_AXIS
                                            or ImplantType.IMPLANT_WITH_GEOMETRY_INEXACT)
                                        {
                                            // All must hold: valid screw center and axis,
                                            // non-empty implant and screw margins, and neither
                                            // suppression flag. Otherwise no implant record is
                                            // written and the tooth falls through to the
                                            // preparation-margin branch.
                                            if (!t.ScrewCenter.isNaN_Or_Infinity && !t.AxisScrew.isNaN_Or_Infinity && !t.AxisScrew.isZeroVector
                                                && t.MarginImplantGeometry != null && t.MarginImplantGeometry.Count > 0
                                                && t.MarginScrewOnImplantGeometry != null && t.MarginScrewOnImplantGeometry.Count > 0
                                                && !screwChannelSuppressed.GetValueOrDefault(false) && !screwNotAttached.GetValueOrDefault(false))
                                            {
                                                var screwCenter = t.ScrewCenter;
                                                var screwAxis = t.AxisScrew;

                                                var implantAxis = t.AxisImplant;
                                                // Without a valid implant axis the screw axis stands
                                                // in, which makes the tooth count as straight.
                                                if (implantAxis.isNaN_Or_Infinity || implantAxis.isZeroVector)
                                                {
                                                    implantAxis = screwAxis;
                                                }

                                                // Angulated when the dot product of the unit axes is
                                                // below 0.9999, i.e. more than about 0.81 degrees
                                                // apart. Example: 1 degree gives about 0.99985 →
                                                // angulated; 0.5 degrees gives about 0.99996 →
                                                // straight.
                                                var implantScrewAngle = implantAxis.Dot(screwAxis);

                                                var isAngulated = implantScrewAngle < 0.9999;

                                                // The tooth's bottom becomes the connector to the
                                                // implant.
                                                realToothPartType = ToothPartType.IMPLANT_BASE_PART_TERMINAL_CONNECTOR;

                                                // Abutment entries record ABUTMENT; other entries
                                                // keep the tooth's reconstruction type.
                                                var reconstructionTypeForImplant = origPartType == ToothPartType.IMPLANT_BASE_PART_TERMINAL ? ReconstructionType.ABUTMENT : reconstructionType;

                                                // Empty boxes mark "not found"; segmentation may
                                                // fill them, and the fallbacks below fill whichever
                                                // stay empty.
                                                var segmentedImplantBoundingBox = OBox3.EmptyBox;
                                                var segmentedOcclusalBBoxForScrew = OBox3.EmptyBox;
                                                var segmentedOcclusalBBoxForImplant = OBox3.EmptyBox;

                                                var projectionOfImplantGeometryCurve = new MeshWay();
                                                var projectionOfScrewOnImplantGeometryCenteredCurve = new MeshWay();
                                                emergenceProfileProjection = new MeshWay();
                                                // Marks the tooth as handled by implant geometry,
                                                // which keeps the generic preparation-margin branch
                                                // from running for it.
                                                implantGeometryAdded = true;

                                                // Mesh segmentation is tried only when the metadata
                                                // did not come through the CAMReader3OX reader and
                                                // the setting is on. A failure or exception only
                                                // adds a note to infoMessages (an exception is also
                                                // reported) and the import continues with the
                                                // fallback boxes.
                                                if (ci.XmlLoaderConstructionInfoImportType != DentalCAMReaders.CAMReader3OX.ConstructionInfoImportFrom3OX.XmlLoaderConstructionInfoImportType
                                                    && Config.ApplicationSettings.NestingConstructionInfoImportTrySegmentImplantGeometry)
                                                {
                                                    try
                                                    {
                                                        if (GreenBody.SegmentImplantGeometry(retVal, screwCenter, screwAxis, implantAxis, t.MarginImplantGeometry, t.MarginScrewOnImplantGeometry, t.MarginEmergenceProfile,
                                                                false, projectionOfImplantGeometryCurve, projectionOfScrewOnImplantGeometryCenteredCurve, emergenceProfileProjection,
                                                                ref segmentedImplantBoundingBox, ref segmentedOcclusalBBoxForScrew, ref segmentedOcclusalBBoxForImplant) != RetVal.OK)
                                                        {
                                                            infoMessages += $";SegmentImplantGeometryFailed for Tooth {t.Number}";
                                                        }
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        infoMessages += $";SegmentImplantGeometryCrashed for Tooth {t.Number}";
                                                        DentalConfig.ErrorReporting.HandleException(new Exception("GreenBody.SegmentImplantGeometry crash", e), false);
                                                    }
                                                }

                                                // Fallback implant box from both implant margins,
                                                // oriented by the implant and asymmetry axes.
                                                if (segmentedImplantBoundingBox.IsEmpty)
                                                {
                                                    var implantGeometryPoints = new List<Vec3>();
                                                    implantGeometryPoints.AddRange(t.MarginImplantGeometry);
                                                    implantGeometryPoints.AddRange(t.MarginScrewOnImplantGeometry);
                                                    segmentedImplantBoundingBox = new OBox3(implantGeometryPoints, t.AxisImplant, t.AxisImplantAsymetric);
                                                }

                                                // Fallback screw box: the screw margin plus the
                                                // implant margin projected onto a plane of the
                                                // mesh's box along the implant axis.
                                                if (segmentedOcclusalBBoxForScrew.IsEmpty)
                                                {
                                                    var implantGeometryScrewPoints = new List<Vec3>();
                                                    implantGeometryScrewPoints.AddRange(t.MarginScrewOnImplantGeometry);
                                                    var obox = retVal.GetBoundingBoxO_XY(t.AxisImplant, t.AxisImplantAsymetric);
                                                    var plane = obox.GetPlane(t.AxisImplant);
                                                    foreach (var p in t.MarginImplantGeometry)
                                                    {
                                                        implantGeometryScrewPoints.Add(plane.projectPoint(p));
                                                    }
                                                    segmentedOcclusalBBoxForScrew = new OBox3(implantGeometryScrewPoints, t.AxisImplant, t.AxisImplantAsymetric);
                                                }

                                                // Fallback occlusal implant box from the implant and
                                                // emergence-profile margins.
                                                if (segmentedOcclusalBBoxForImplant.IsEmpty)
                                                {
                                                    var implantEmergenceProfilePoints = new List<Vec3>();
                                                    implantEmergenceProfilePoints.AddRange(t.MarginImplantGeometry);
                                                    implantEmergenceProfilePoints.AddRange(t.MarginEmergenceProfile);
                                                    segmentedOcclusalBBoxForImplant = new OBox3(implantEmergenceProfilePoints, t.AxisImplant, t.AxisImplantAsymetric);
                                                }

                                                // The emergence profile becomes the outline when
                                                // present, else the implant-geometry margin.
                                                if (t.MarginEmergenceProfile is { Count: > 0 })
                                                {
                                                    axisOfInsertionOutline = t.MarginEmergenceProfile;
                                                    axisOutlineBottomType = "EmergenceProfile";
                                                    System.Diagnostics.Trace.WriteLine($"ConstructionInfoDataImportMarginEmergenceProfile(CF={cf.Filename}, Tooth={t.Number})");
                                                }
                                                else
                                                {
                                                    axisOfInsertionOutline = t.MarginImplantGeometry;
                                                    axisOutlineBottomType = "ImplantGeometry";
                                                }

                                                // Writes three records per implant tooth in index
                                                // order: 0 implant geometry (121), 1 remaining
                                                // calculated (120), 2 screw channel (122).
                                                for (int meshThisIndexSurfaceTypeSwitch = 0; meshThisIndexSurfaceTypeSwitch < 3; meshThisIndexSurfaceTypeSwitch++)
                                                {
                                                    SurfaceType implantSurfaceType;
                                                    switch (meshThisIndexSurfaceTypeSwitch)
                                                    {
                                                        case 2:
                                                            implantSurfaceType = SurfaceType.ImplantGeometryType_122;
                                                            break; // this switch case is not in ordinal order!
                                                        case 0:
                                                            implantSurfaceType = SurfaceType.ImplantGeometryType_121;
                                                            break;
                                                        default:
                                                            implantSurfaceType = SurfaceType.ImplantGeometryType_120;
                                                            break;
                                                    }

                                                    retVal.SetMeshData_Int("SubObject_SurfaceType_" + subObjectCounter, (int)implantSurfaceType);

                                                    // The bottom point is the screw center projected
                                                    // onto the implant box plane on the -implantAxis
                                                    // side; the top is the screw center itself.
                                                    var implantBottomPlane = segmentedImplantBoundingBox.GetPlane(-implantAxis);
                                                    var pBottom = implantBottomPlane.projectPoint(screwCenter);
                                                    var pTop = screwCenter;

                                                    var planeForAxis = new CPlane(implantAxis, screwCenter);

                                                    // The implant-geometry record stores both implant
                                                    // margins, the segmented projection, and CAM import
                                                    // data when present.
                                                    if (implantSurfaceType == SurfaceType.ImplantGeometryType_121)
                                                    {
                                                        retVal.SetMeshData_PointArray("SubObject_MarginImplantGeometry_" + subObjectCounter, t.MarginImplantGeometry, false);

                                                        if (projectionOfImplantGeometryCurve != null)
                                                        {
                                                            retVal.SetMeshData_PointArray("SubObject_MarginImplantGeometryProjection_" + subObjectCounter, projectionOfImplantGeometryCurve.Points, false);
                                                        }
                                                        System.Diagnostics.Trace.WriteLine($"ConstructionInfoDataImportMarginImplant(CF={cf.Filename}, Tooth={t.Number}");

                                                        ConstructionInfoFileXML.ImplantLibraryCAMImportInformation? camImportImplant = t.ImplantLibraryCAMImportInformation;
                                                        if (camImportImplant is not null)
                                                        {
                                                            if (camImportImplant.ImplantMatrixSpecified)
                                                            {
                                                                retVal.SetMeshData_Matrix4("SubObject_CAMImportImplant_Matrix_" + subObjectCounter, camImportImplant.ImplantMatrix);
                                                            }
                                                            if (camImportImplant.ImplantDirectionSpecified)
                                                            {
                                                                retVal.SetMeshData_Direction("SubObject_CAMImportImplant_Direction_" + subObjectCounter, camImportImplant.ImplantDirection, true, true);
                                                            }
                                                            var implantDescriptor = t.ImplantLibraryEntryDescriptor;
                                                            // A missing library descriptor is built from system,
                                                            // name and ID separated by " : ", followed by a
                                                            // fixed suffix.
                                                            if (string.IsNullOrWhiteSpace(implantDescriptor))
                                                            {
                                                                implantDescriptor = $"{camImportImplant.System} : {camImportImplant.Name} : {camImportImplant.ID} : 3ShapeImportFromImplantDirectionPosition";
                                                            }
                                                            retVal.SetMeshData_String("SubObject_CAMImportImplant_ImplantDescriptor_" + subObjectCounter, implantDescriptor);
                                                            retVal.SetMeshData_String("SubObject_CAMImportImplant_ImplantDescriptorID_" + subObjectCounter, camImportImplant.ID);
                                                            retVal.SetMeshData_String("SubObject_CAMImportImplant_ImplantDescriptorSystem_" + subObjectCounter, camImportImplant.System);
                                                            retVal.SetMeshData_String("SubObject_CAMImportImplant_ImplantDescriptorName_" + subObjectCounter, camImportImplant.Name);
                                                            retVal.SetMeshData_String("SubObject_CAMImportImplant_ImplantDescriptorImplantSystem_" + subObjectCounter, camImportImplant.ImplantSystem);
                                                            retVal.SetMeshData_String("SubObject_CAMImportImplant_ToothNumber_" + subObjectCounter, t.Number.ToString());
                                                            retVal.SetMeshData_Double("SubObject_CAMImportImplant_BaseRotationAngle", camImportImplant.BaseRotationAngle);
                                                        }
                                                    }

                                                    // Screw channel record; setting screwChannelAdded
                                                    // keeps the drill-hole loop from adding another
                                                    // channel for this tooth.
                                                    if (implantSurfaceType == SurfaceType.ImplantGeometryType_122)
                                                    {
                                                        screwChannelAdded = true;

                                                        retVal.SetMeshData_PointArray("SubObject_MarginScrewOnImplantGeometry_" + subObjectCounter, t.MarginScrewOnImplantGeometry, false);
                                                        if (projectionOfScrewOnImplantGeometryCenteredCurve != null)
                                                        {
                                                            retVal.SetMeshData_PointArray("SubObject_MarginScrewOnImplantGeometryProjection_" + subObjectCounter, projectionOfScrewOnImplantGeometryCenteredCurve.Points, false);
                                                        }
                                                        if (t.MarginScrewOnTopSpecified)
                                                        {
                                                            retVal.SetMeshData_PointArray("SubObject_MarginScrewOnTop_" + subObjectCounter, t.MarginScrewOnTop, false);
                                                        }
                                                        if (t.ScrewChannelStartSpecified)
                                                        {
                                                            retVal.SetMeshData_Point("SubObject_ScrewChannelStart_" + subObjectCounter, t.ScrewChannelStart, false);
                                                        }
                                                        if (t.ScrewChannelStartAngulatedSpecified)
                                                        {
                                                            retVal.SetMeshData_Point("SubObject_ScrewChannelStartAngulated_" + subObjectCounter, t.ScrewChannelStartAngulated, false);
                                                        }
                                                        if (t.MarginScrewAboveAngulatedBendSpecified)
                                                        {
                                                            retVal.SetMeshData_PointArray("SubObject_MarginScrewAboveAngulatedBend_" + subObjectCounter, t.MarginScrewAboveAngulatedBend, false);
                                                        }

                                                        // Angulated screws: a missing bend margin is filled
                                                        // from the screw-on-implant margin (or the implant
                                                        // margin), and the screw axis is stored as
                                                        // secondary.
                                                        if (isAngulated)
                                                        {
                                                            if (!t.MarginScrewAboveAngulatedBendSpecified)
                                                            {
                                                                retVal.SetMeshData_PointArray("SubObject_MarginScrewAboveAngulatedBend_" + subObjectCounter,
                                                                    t.MarginScrewOnImplantGeometrySpecified ? t.MarginScrewOnImplantGeometry : t.MarginImplantGeometry, false);
                                                            }

                                                            retVal.SetMeshData_Direction("SubObject_AxisSecondary_" + subObjectCounter,
                                                                t.AxisScrew, true, false);

                                                            // The primary axis becomes the screw axis unless a
                                                            // valid, specified primary exists and the overwrite
                                                            // setting is off.
                                                            if (axisOfInsertionPrimary.isNaN_Or_Infinity || axisOfInsertionPrimary.isZeroVector
                                                                || !axisOfInsertionPrimarySpecified
                                                                || Config.ApplicationSettings.NestingDataImportFromConstructionInfoAngulatedScrewChannelShallOverwriteSecondaryAxis)
                                                            {
                                                                axisOfInsertionPrimary = t.AxisScrew;
                                                            }
                                                        }
                                                        System.Diagnostics.Trace.WriteLine($"ConstructionInfoDataImportScrewChannel(CF={cf.Filename}, Tooth={t.Number}, IsAngulated={isAngulated})");
                                                    }

                                                    if (implantSurfaceType == SurfaceType.ImplantGeometryType_120)
                                                    {
                                                        retVal.SetMeshData_PointArray("SubObject_MarginEmergenceProfile_" + subObjectCounter, t.MarginEmergenceProfile, false);
                                                        if (emergenceProfileProjection != null)
                                                        {
                                                            retVal.SetMeshData_PointArray("SubObject_MarginEmergenceProfileProjection_" + subObjectCounter, emergenceProfileProjection.Points, false);
                                                        }
                                                    }

                                                    // Type strings: 122 → IMPLANT_SCREW_CHANNEL, 121 →
                                                    // IMPLANT_GEOMETRY, 120 →
                                                    // IMPLANT_REMAINING_CALCULATED.
                                                    retVal.SetMeshData_String("SubObject_TypeString_" + subObjectCounter,
                                                        (implantSurfaceType == SurfaceType.ImplantGeometryType_122) ?
                                                            ToothPartType.IMPLANT_SCREW_CHANNEL.ToString()
                                                            : (implantSurfaceType == SurfaceType.ImplantGeometryType_121 ?
                                                                ToothPartType.IMPLANT_GEOMETRY.ToString()
                                                                : ToothPartType.IMPLANT_REMAINING_CALCULATED.ToString())
                                                    );

                                                    if (implantSurfaceType == SurfaceType.ImplantGeometryType_121)
                                                        retVal.SetMeshData_String("SubObject_ImplantDescriptor_" + subObjectCounter, t.ImplantLibraryEntryDescriptor);
                                                    // The interface flag is stored as 1/0 only when the
                                                    // metadata has a value, along with a second key
                                                    // marking it as set by this importer.
                                                    if (implantSurfaceType == SurfaceType.ImplantGeometryType_121 && t.ImplantLibraryEntryWithInterface.HasValue)
                                                    {
                                                        retVal.SetMeshData_Int("SubObject_ImplantLibraryEntryWithInterface_" + subObjectCounter,
                                                            (t.ImplantLibraryEntryWithInterface == true) ? 1 : 0);
                                                        retVal.SetMeshData_Int("SubObject_ImplantLibraryEntryWithInterfaceConstructionInfoImporterValueFixed_" + subObjectCounter, 1);
                                                    }

                                                    if (implantSurfaceType == SurfaceType.ImplantGeometryType_121)
                                                        if (t.ImplantLibraryEntryAllowDirectMillingWithoutInterfaceInCAMKeywordsSpecified)
                                                            retVal.SetMeshData_String(
                                                                "SubObject_ImplantLibraryEntryAllowDirectMillingWithoutInterfaceInCAMKeywords_" +
                                                                subObjectCounter,
                                                                t.ImplantLibraryEntryAllowDirectMillingWithoutInterfaceInCAMKeywords);

                                                    // The premill flag, like the interface flag, is
                                                    // written only when the metadata has a value.
                                                    if (implantSurfaceType == SurfaceType.ImplantGeometryType_121)
                                                        if (t.ImplantLibraryEntryWithPremillAbutmentCollider.HasValue)
                                                            retVal.SetMeshData_Int("SubObject_ImplantLibraryEntryWithPremillAbutment_" + subObjectCounter,
                                                                t.ImplantLibraryEntryWithPremillAbutmentCollider == true ? 1 : 0);

                                                    if (implantSurfaceType == SurfaceType.ImplantGeometryType_121)
                                                    {
                                                        if (t.MatrixImplantGeometrySpecified)
                                                        {
                                                            retVal.SetMeshData_Matrix4("SubObject_ImplantMatrixFromFile_" + subObjectCounter,
                                                                t.MatrixImplantGeometry);
                                                        }
                                                        if (t.ImplantGeometryFileHashSHASpecified)
                                                        {
                                                            retVal.SetMeshData_String("SubObject_ImplantGeometryFileHashSHA_" + subObjectCounter,
                                                                t.ImplantGeometryFileHashSHA);
                                                        }
                                                    }

                                                    retVal.SetMeshData_String("SubObject_ReconstructionTypeString_" + subObjectCounter,
                                                        reconstructionTypeForImplant.ToString());
                                                    retVal.SetMeshData_Int("SubObject_ReconstructionType_" + subObjectCounter,
                                                        (int)reconstructionTypeForImplant);

                                                    // centerOfBottom ends as the bottom point of the
                                                    // last implant record, which the tooth's own part
                                                    // record then uses.
                                                    centerOfBottom = pBottom;
                                                    retVal.SetMeshData_Point("SubObject_CenterOfBottom_" + subObjectCounter, pBottom, false);
                                                    retVal.SetMeshData_Point("SubObject_CenterOfGravity_" + subObjectCounter, pTop, false);
                                                    // Mesial and buccal axes are projected into the
                                                    // plane built from the implant axis and screw center
                                                    // and renormalized, so they stay perpendicular to
                                                    // the implant.
                                                    retVal.SetMeshData_Direction("SubObject_AxisM_" + subObjectCounter, planeForAxis.projectVector(axisMesial).GetNormalized(), true, false);
                                                    retVal.SetMeshData_Direction("SubObject_AxisB_" + subObjectCounter, planeForAxis.projectVector(axisBuccal).GetNormalized(), true, false);

                                                    // AxisO follows the screw for the channel and the
                                                    // implant for the other two records; the insertion
                                                    // axis is the implant axis for all three.
                                                    if (implantSurfaceType == SurfaceType.ImplantGeometryType_122)
                                                    {
                                                        retVal.SetMeshData_Direction("SubObject_AxisO_" + subObjectCounter, screwAxis, true, false);
                                                    }
                                                    else
                                                    {
                                                        retVal.SetMeshData_Direction("SubObject_AxisO_" + subObjectCounter, implantAxis, true, false);
                                                    }

                                                    retVal.SetMeshData_Direction("SubObject_AxisInsertion_" + subObjectCounter, implantAxis, true, false);
                                                    retVal.SetMeshData_Int("SubObject_ToothNumber_" + subObjectCounter, toothNo);
                                                    // Abutment entries use element index 1; others the
                                                    // tooth's sorted position plus one, e.g. the third
                                                    // tooth gets 3.
                                                    retVal.SetMeshData_Int("SubObject_ElementIndexInBridge_" + subObjectCounter, origPartType == ToothPartType.IMPLANT_BASE_PART_TERMINAL ? 1 : contourToothNoIndex + 1);
                                                    retVal.SetMeshData_String("SubObject_Name_" + subObjectCounter, $"ImplantGeometryType_{implantSurfaceType} of {partName}");
                                                    // Box per record: occlusal screw box for the
                                                    // channel, implant box for the geometry, occlusal
                                                    // implant box for the remainder.
                                                    retVal.SetMeshData_OBox3("SubObject_OBox_" + subObjectCounter, implantSurfaceType == SurfaceType.ImplantGeometryType_122
                                                        ? segmentedOcclusalBBoxForScrew
                                                        : (implantSurfaceType == SurfaceType.ImplantGeometryType_121
                                                            ? segmentedImplantBoundingBox
                                                            : segmentedOcclusalBBoxForImplant
                                                          ));

                                                    // The channel top is the screw center projected onto
                                                    // the screw box plane along the screw axis.
                                                    // Angulated channels also store occlusal and implant
                                                    // directions and the channel type, 1 when unset.
                                                    if (implantSurfaceType == SurfaceType.ImplantGeometryType_122)
                                                    {
                                                        retVal.SetMeshData_Point("SubObject_ImplantScrewCenterBottom_" + subObjectCounter, pBottom, false);
                                                        retVal.SetMeshData_Point("SubObject_ImplantScrewCenterTop_" + subObjectCounter, segmentedOcclusalBBoxForScrew.GetPlane(screwAxis).projectPoint(screwCenter), false);
                                                        retVal.SetMeshData_Direction("SubObject_ImplantScrewDirection_" + subObjectCounter, screwAxis, true, false);

                                                        if (isAngulated)
                                                        {
                                                            retVal.SetMeshData_Direction("SubObject_AxisSecondary_" + subObjectCounter,
                                                                screwAxis, true, false);
                                                            retVal.SetMeshData_Direction(
                                                                "SubObject_ImplantScrewDirectionAngulatedOcclusal_" + subObjectCounter, screwAxis, true, false);
                                                            retVal.SetMeshData_Direction(
                                                                "SubObject_ImplantScrewDirectionAngulatedImplant_" + subObjectCounter, implantAxis, true, false);
                                                            retVal.SetMeshData_Int("SubObject_ImplantScrewAngulatedScrewChannelType_" + subObjectCounter, t.AngulatedScrewChannelType.GetValueOrDefault(1));
                                                        }
                                                    }

                                                    retVal.SetMeshData_String($"SubObjecImplantStrategySuggestion_{subObjectCounter}", t.SuggestedStrategy);

                                                    subObjectCounter++;
                                                }
                                            }
                                        }
                                    }

                                    // Overpress teeth need a margin of at least 3 points;
                                    // otherwise the whole import fails through the inner rethrow
                                    // and the outer message box.
                                    if (origPartType == ToothPartType.IMPLANT_BASE_PART_TERMINAL_OVERPRESS)
                                    {
                                        if (t.MarginOverpress == null || t.MarginOverpress.Count <= 2)
                                        {
                                            throw new NestingDataImportException($"Invalid Overpress Margin for tooth {t.Number}");
                                        }

                                        if (t.MarginOverpress != null && t.MarginOverpress.Count > 0)
                                        {
                                            retVal.SetMeshData_PointArray("SubObject_MarginPreparation_" + subObjectCounter, t.MarginOverpress, false);

                                            // With the setting on, the margin is projected onto
                                            // the mesh and the projected curve, labelled as margin
                                            // line, is stored; a projection error only adds a
                                            // warning.
                                            if (Config.ApplicationSettings.NestingConstructionInfoImportProjectCurvesToMeshes)
                                            {
                                                try
                                                {
                                                    var meshCurvature = MeshWay.ProjectMeshCurveWithoutSubdivision(retVal, t.MarginOverpress, 1.0, true, true, true);
                                                    emergenceProfileProjection = meshCurvature;
                                                    if (meshCurvature != null && meshCurvature.Count > 0)
                                                    {
                                                        meshCurvature.SetFeatureLabels(FeatureLabel.FEATURE_USE_AS_MARGIN_LINE);
                                                        retVal.SetMeshData_PointArray("SubObject_MarginPreparationProjection_" + subObjectCounter, meshCurvature.Points, false);
                                                    }
                                                }
                                                catch (Exception)
                                                {
                                                    infoMessages += $";Problems with projecting preparation margin of tooth {t.Number}";
                                                }
                                            }
                                        }
                                    }
                                    else if (origPartType == ToothPartType.UPPER_OCCLUSAL_BITE_SPLINT_PART)
                                    {
                                        if (axisOfInsertionOutline is { Count: > 0 })
                                        {
                                            retVal.SetMeshData_PointArray("SubObject_MarginPreparation_" + subObjectCounter, axisOfInsertionOutline, false);

                                            if (Config.ApplicationSettings.NestingConstructionInfoImportProjectCurvesToMeshes)
                                            {
                                                try
                                                {
                                                    var meshCurvature = MeshWay.ProjectMeshCurveWithoutSubdivision(retVal, axisOfInsertionOutline, 1.0, true, true, true);
                                                    if (meshCurvature != null && meshCurvature.Count > 0)
                                                    {
                                                        meshCurvature.SetFeatureLabels(FeatureLabel.FEATURE_USE_AS_MARGIN_LINE);
                                                        retVal.SetMeshData_PointArray("SubObject_MarginPreparationProjection_" + subObjectCounter, meshCurvature.Points, false);
                                                    }
                                                }
                                                catch (Exception)
                                                {
                                                    infoMessages += ";Problems with projecting preparation margin of tooth " + t.Number;
                                                }
                                            }

                                            var obox = new OBox3(axisOfInsertionOutline, axisOfInsertion);
                                            centerForAxisOfInsertion = centerOfBottom = obox.Center;
                                        }
                                        else if (!centerForAxisOfInsertion.isNaN_Or_Infinity)
                                        {
                                            centerOfBottom = centerForAxisOfInsertion;
                                        }

                                        // The primary axis is the top axis when given; without one
                                        // it is +Z, or -Z when the insertion axis points down,
                                        // e.g. insertion z = -0.8 gives -Z.
                                        if (t.AxisBiteSplintTopSpecified)
                                        {
                                            axisOfInsertionPrimary = t.AxisBiteSplintTop;

                                            // The construction-info bite-splint setting overrides
                                            // the general one when set; only then can the top axis
                                            // join the contour-based sum that orients the mesh.
                                            if ((Config.ApplicationSettings.NestingLoadBiteSplintsOrientedByTopAxisConstructionInfo ?? Config.ApplicationSettings.NestingLoadBiteSplintsOrientedByTopAxis)
                                                && !axisOfInsertionPrimary.isNaN_Or_Infinity
                                                && !axisOfInsertionPrimary.isZeroVector)
                                            {
                                                cfAxisInsertionCurveBased += axisOfInsertionPrimary;
                                                foundContourBasedCenterAxis = true;
                                            }
                                        }
                                        else
                                        {
                                            axisOfInsertionPrimary = Vec3.AxisZ;

                                            if (axisOfInsertion.z < 0)
                                            {
                                                axisOfInsertionPrimary = -axisOfInsertionPrimary;
                                            }
                                        }
                                    }
                                    else if (null != axisOfInsertionOutline && axisOfInsertionOutline.Count > 0 && !implantGeometryAdded)
                                    {
                                        if (!ToothPartTypeCollection.BarPartsWithMerged.Contains(origPartType) || !isThimbleCrownOutline)
                                        {
                                            retVal.SetMeshData_PointArray("SubObject_MarginPreparation_" + subObjectCounter, axisOfInsertionOutline, false);
                                            System.Diagnostics.Trace.WriteLine($"ConstructionInfoDataImportMarginPreparation(CF={cf.Filename}, Tooth={t.Number})");

                                            // The projected curve gets both antagonist-outline and
                                            // margin-line labels here, unlike the overpress and
                                            // bite-splint cases.
                                            if (Config.ApplicationSettings.NestingConstructionInfoImportProjectCurvesToMeshes)
                                            {
                                                try
                                                {
                                                    MeshWay? meshCurvature = MeshWay.ProjectMeshCurveWithoutSubdivision(retVal, axisOfInsertionOutline, 1.0, true, true, true);
                                                    if (meshCurvature != null && meshCurvature.Count > 0)
                                                    {
                                                        meshCurvature.SetFeatureLabels(
                                                            FeatureLabel.FEATURE_USE_AS_ANTAGONIST_OUTLINE |
                                                            FeatureLabel.FEATURE_USE_AS_MARGIN_LINE);
                                                        retVal.SetMeshData_PointArray(
                                                            "SubObject_MarginPreparationProjection_" + subObjectCounter,
                                                            meshCurvature.Points, false);
                                                    }
                                                }
                                                catch (Exception)
                                                {
                                                    infoMessages += $";Problems with projecting preparation margin of tooth {t.Number}";
                                                }
                                            }

                                            // Bottom surface: Preparation18 for inlay bottoms,
                                            // inlay reconstruction types or
                                            // INLAY_CUTBACK_OR_ONE_EIGTH_CROWN; OcclusalBiteSplint
                                            // for bite-splint bottoms; PartialFramework for
                                            // framework entries; otherwise Preparation.
                                            var axisOutlineSurfaceType = SurfaceType.Preparation;
                                            if (ToothPartType.InlayPreparation == realToothPartType || ReconstructionTypeCollection.Inlays.Contains(reconstructionType) || ReconstructionType.INLAY_CUTBACK_OR_ONE_EIGTH_CROWN == reconstructionType)
                                            {
                                                axisOutlineSurfaceType = SurfaceType.Preparation18;
                                            }
                                            else if (ToothPartType.UPPER_OCCLUSAL_BITE_SPLINT_PART == realToothPartType)
                                            {
                                                axisOutlineSurfaceType = SurfaceType.OcclusalBiteSplint;
                                            }
                                            else if (ToothPartType.PartialFramework == origPartType)
                                            {
                                                axisOutlineSurfaceType = SurfaceType.PartialFramework;
                                            }

                                            retVal.SetMeshData_Int("SubObject_SurfaceType_" + subObjectCounter, (int)axisOutlineSurfaceType);
                                            // The outline box, oriented by the insertion axis,
                                            // gives the bottom and gravity centers, and its center
                                            // becomes the tooth's bottom center for its own part
                                            // record.
                                            var obox = new OBox3(axisOfInsertionOutline, axisOfInsertion);
                                            var bottomCenter = obox.Center;
                                            // The type string is the bottom type, e.g.
                                            // Preparation, WaxupBottom or InlayPreparation, not
                                            // the part type.
                                            retVal.SetMeshData_String("SubObject_TypeString_" + subObjectCounter, realToothPartType.ToString());
                                            retVal.SetMeshData_String("SubObject_ReconstructionTypeString_" + subObjectCounter, reconstructionType.ToString());
                                            retVal.SetMeshData_Int("SubObject_ReconstructionType_" + subObjectCounter, (int)reconstructionType);

                                            retVal.SetMeshData_Point("SubObject_CenterOfBottom_" + subObjectCounter, bottomCenter, false);
                                            retVal.SetMeshData_Point("SubObject_CenterOfGravity_" + subObjectCounter, bottomCenter, false);

                                            retVal.SetMeshData_Direction("SubObject_AxisM_" + subObjectCounter, axisMesial, true, false);
                                            retVal.SetMeshData_Direction("SubObject_AxisB_" + subObjectCounter, axisBuccal, true, false);
                                            retVal.SetMeshData_OBox3("SubObject_OBox_" + subObjectCounter, obox);

                                            centerOfBottom = bottomCenter;

                                            retVal.SetMeshData_Direction("SubObject_AxisO_" + subObjectCounter, axisOfInsertionPrimary, true, false);
                                            // Secondary axis only for endo crowns with a specified
                                            // post axis; the generic part record applies the same
                                            // rule.
                                            if (axisOfInsertionPrimarySpecified && realToothPartType == ToothPartType.EndoCrownPost && partType == ToothPartType.EndoCrown)
                                            {
                                                retVal.SetMeshData_Direction("SubObject_AxisSecondary_" + subObjectCounter, axisOfInsertionPrimary, true, true);
                                            }

                                            retVal.SetMeshData_Direction("SubObject_AxisInsertion_" + subObjectCounter, axisOfInsertion, true, false);
                                            // The bridge axis is copied here whenever the entry
                                            // has one, without the reconstruction-type restriction
                                            // of the generic record.
                                            if (cf.AxisInsertionForBridgeSpecified)
                                            {
                                                retVal.SetMeshData_Direction("SubObject_AxisInsertionForBridge_" + subObjectCounter, cf.AxisInsertionForBridge, true, false);
                                            }

                                            retVal.SetMeshData_Int("SubObject_ToothNumber_" + subObjectCounter, toothNo);
                                            retVal.SetMeshData_Int("SubObject_ElementIndexInBridge_" + subObjectCounter, contourToothNoIndex + 1);
                                            retVal.SetMeshData_String("SubObject_Name_" + subObjectCounter, "Bottom Of " + partName);

                                            // Explicit true only: waxup-bottom records are
                                            // flagged, and with IsOnBarDesign also as on a bar.
                                            if (cf.IsMergedWithWaxupBottom == true)
                                            {
                                                retVal.SetMeshData_Int("SubObject_IsWaxupBottom_" + subObjectCounter, 1);

                                                if (cf.IsOnBarDesign == true)
                                                    retVal.SetMeshData_Int("SubObject_IsOnBarDesign_" + subObjectCounter, 1);
                                            }

                                            // Bar parts of entries with a split-denture value get
                                            // the below-waxup flag plus that value as 1/0.
                                            if (cf.IsBarDesignedWithSplitDentureFeature != null && ToothPartTypeCollection.BarPartsWithMerged.Contains(partType))
                                            {
                                                retVal.SetMeshData_Int("SubObject_IsBarBelowWaxupBottom_" + subObjectCounter, 1);
                                                retVal.SetMeshData_Int("SubObject_IsBarDesignedWithSplitDentureFeature_" + subObjectCounter, (bool)cf.IsBarDesignedWithSplitDentureFeature ? 1 : 0);
                                            }

                                            subObjectCounter++;
                                        }
                                    }

                                    // Maps the final partType to the surface of the tooth's own
                                    // part record; when no case matches, a value set earlier, such
                                    // as Abutment for endo crowns, is kept.
                                    if (partType == ToothPartType.UPPER_OCCLUSAL_BITE_SPLINT_PART)
                                    {
                                        surfaceType = SurfaceType.OcclusalBiteSplint;
                                    }
                                    else if (partType == ToothPartType.IMPLANT_BASE_PART_TERMINAL_RESIDUAL)
                                    {
                                        surfaceType = SurfaceType.Abutment;
                                    }
                                    else if (partType == ToothPartType.CROWN)
                                    {
                                        surfaceType = SurfaceType.Crown;
                                    }
                                    else if (partType == ToothPartType.Coping)
                                    {
                                        surfaceType = SurfaceType.Coping;
                                    }
                                    else if (partType == ToothPartType.DentureTooth)
                                    {
                                        // With the bridge-teeth setting on, denture teeth of
                                        // bridge, waxup, pontic or tooth entries become pontics
                                        // and take back the entry's part type; otherwise they are
                                        // BRIDGE_WITH_PONTIC.
                                        if (Config.ApplicationSettings.TotalProsthesisNestingConstructionInfoConsiderBridgeTeethAsPontics
                                            && ToothPartTypeCollection.MergedBridgesOrWaxupsOrPonticsOrTeethExcludingSubstructuresAndOtherAppliances.Contains(origPartType))
                                        {
                                            surfaceType = SurfaceType.Pontic;
                                            partType = origPartType;
                                        }
                                        else
                                        {
                                            surfaceType = SurfaceType.BRIDGE_WITH_PONTIC;
                                        }
                                    }
                                    else if (ToothPartTypeCollection.Pontics.Contains(partType))
                                    {
                                        // Reduced pontics get PonticForInsertion, other pontics
                                        // Pontic.
                                        surfaceType = ToothPartTypeCollection.ReducedParts.Contains(partType) ? SurfaceType.PonticForInsertion : SurfaceType.Pontic;
                                    }
                                    else if (ToothPartTypeCollection.OverPressed.Contains(partType) || ToothPartTypeCollection.OverPressed.Contains(origPartType))
                                    {
                                        // Overpressed parts: ImplantPreparationSubstructureOnly
                                        // for pontic reconstruction types, else
                                        // ImplantPreparation.
                                        if (ReconstructionTypeCollection.Pontics.Contains(reconstructionType))
                                        {
                                            surfaceType = SurfaceType.ImplantPreparationSubstructureOnly;
                                        }
                                        else
                                        {
                                            surfaceType = SurfaceType.ImplantPreparation;
                                        }
                                    }
                                    else if (ToothPartType.Telescope == partType)
                                    {
                                        surfaceType = SurfaceType.Telescope;
                                    }
                                    else if (ToothPartType.Bar == partType || ToothPartType.BarOnImplant == partType || ToothPartType.BarSegment == partType)
                                    {
                                        surfaceType = SurfaceType.Bar;
                                    }
                                    else if (ToothPartType.WAX_UP == partType || ToothPartType.WaxupReduced == partType || ToothPartType.WaxupOnImplant == partType
                                             || ToothPartType.WaxupReducedOnImplant == partType
                                             || ToothPartType.ABUTMENT_SCANBODY_IMPLANT_MODEL_OnlyThimbleCrown == origPartType
                                             || ToothPartType.DENTURE_TOOTH_PART == origPartType)
                                    {
                                        surfaceType = SurfaceType.Substructure;
                                    }
                                    else if (ToothPartType.Substructure == partType || ToothPartType.SubstructureOnImplant == partType)
                                    {
                                        surfaceType = SurfaceType.Substructure;
                                    }
                                    else if (ToothPartType.IMPLANT_ATTACHMENT == partType)
                                    {
                                        // Attachments need metadata from engine build 5049 or
                                        // later; older or unspecified builds show a message and
                                        // leave the mesh unmarked, though the part record is still
                                        // written.
                                        surfaceType = SurfaceType.ATTACHMENT;
                                        var fileNameAttachment = t.FileNameAttachment;
                                        const int minAtt = 5049;
                                        if (!ci.EngineBuildSpecified || ci.EngineBuild < minAtt)
                                        {
                                            ExoMessageBox.Show(
                                                $"{ConfigBase.Translation["Nesting.DataImportErrorRecoveringAttachmentFromLibrary"]}{Environment.NewLine}{ConfigBase.Translation.StringFormat("Nesting.DataImportConstructionInfoFileTooOld", minAtt)}");
                                        }
                                        else
                                        {
                                            try
                                            {
                                                // File lookup: the given path, else a translation of
                                                // an older library path to the current installation;
                                                // a missing name or failed translation raises
                                                // ModelFileNotFound, shown in a message box without
                                                // stopping the import.
                                                if (!string.IsNullOrEmpty(fileNameAttachment))
                                                {
                                                    if (!File.Exists(fileNameAttachment))
                                                    {
                                                        if (!DentalData.Config.ApplicationSettings.LibDir_TryToTranslatePathInLibDirOfOldSceneToCurrentInstallation(ref fileNameAttachment, null, true))
                                                        {
                                                            throw new NestingDataImportException("ModelFileNotFound");
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // Placeholder text so the dialog shows where the
                                                    // name was missing.
                                                    fileNameAttachment = "missing in .constructionInfo";
                                                    throw new NestingDataImportException("ModelFileNotFound");
                                                }

                                                if (!t.MatrixAttachmentSpecified)
                                                {
                                                    throw new NestingDataImportException("MatrixAttachmentSpecified");
                                                }
                                                try
                                                {
                                                    // The attachment mesh is moved into place by its
                                                    // matrix; every attachment vertex with a mesh point
                                                    // within 0.3 marks that mesh vertex ATTACHMENT.
                                                    using (var viewerObj = new ViewerObject(retVal.Scene, fileNameAttachment, false, false))
                                                    {
                                                        if (viewerObj.TriangleCount == 0)
                                                        {
                                                            throw new NestingDataImportException("No triangles in file");
                                                        }

                                                        // Point-search structures are prepared right before
                                                        // the searches on each mesh.
                                                        retVal.InitMeshAcceleratorsForPointSearch();

                                                        viewerObj.MatrixToWorld = t.MatrixAttachment;
                                                        viewerObj.ApplyTransformationToMesh();

                                                        var objectVertices = new List<int>();

                                                        int nMatch = 0;
                                                        for (int vObj = 0; vObj < viewerObj.VertexCount; vObj++)
                                                        {
                                                            var vertex = viewerObj.GetVertexAt(vObj);
                                                            var position = vertex.Position;

                                                            var objectPart_closestPoint = retVal.findNearestPoint(position, 0.3);
                                                            if (objectPart_closestPoint != null)
                                                            {
                                                                var objectVertex = objectPart_closestPoint.Vertex;
                                                                objectVertex.SurfaceType = SurfaceType.ATTACHMENT;
                                                                objectVertices.Add(retVal.GetIndexInMesh(objectVertex));

                                                                nMatch++;
                                                            }
                                                        }

                                                        // More than min(10, half the attachment's vertices)
                                                        // matches are needed. Example: 1000 vertices need at
                                                        // least 11 matches; 8 vertices need at least 5.
                                                        const int minMatch = 10;
                                                        if (nMatch <= Math.Min(minMatch, viewerObj.VertexCount / 2))
                                                        {
                                                            throw new NestingDataImportException("AttachmentDistanceMismatch");
                                                        }

                                                        viewerObj.InitMeshAcceleratorsForPointSearch();

                                                        // Region growing: neighbors of marked vertices that
                                                        // are unlabelled, fill-up or sub-object surfaces and
                                                        // lie within 0.05 of the attachment mesh are marked
                                                        // and appended, so the list grows while it is walked
                                                        // until no neighbor qualifies.
                                                        for (int vertIndex = 0; vertIndex < objectVertices.Count; vertIndex++)
                                                        {
                                                            var vertIndexObj = objectVertices[vertIndex];
                                                            var vertexObj = retVal.GetVertexAt(vertIndexObj);
                                                            for (int neighIndex = 0; neighIndex < vertexObj.NeighborCount; neighIndex++)
                                                            {
                                                                var neighbor = vertexObj.GetNeighborAt(neighIndex);
                                                                if (neighbor.SurfaceType != SurfaceType.ATTACHMENT
                                                                    && (neighbor.SurfaceType == 0 || neighbor.SurfaceType == SurfaceType.STL_FILLUP || neighbor.SurfaceType == SurfaceType.STL_FILLUP_Selected || neighbor.SurfaceType == SurfaceType.SubObject || neighbor.SurfaceType == SurfaceType.SubObjectSelected)
                                                                    && viewerObj.findNearestPoint(retVal.MatrixToWorld * neighbor.Position, 0.05) != null)
                                                                {
                                                                    neighbor.SurfaceType = SurfaceType.ATTACHMENT;
                                                                    objectVertices.Add(retVal.GetIndexInMesh(neighbor));
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (NestingDataImportException)
                                                {
                                                    throw;
                                                }
                                                catch (Exception)
                                                {
                                                    // Other failures are wrapped with the file name as
                                                    // message, so the dialog below shows it.
                                                    throw new NestingDataImportException(fileNameAttachment);
                                                }
                                            }
                                            catch (NestingDataImportException e)
                                            {
                                                // The exception message is used as a translation key
                                                // for the dialog; the part import continues.
                                                ExoMessageBox.Show(
                                                    $"{ConfigBase.Translation["Nesting.DataImportErrorRecoveringAttachmentFromLibrary"]}{Environment.NewLine}{fileNameAttachment}{Environment.NewLine}{Environment.NewLine}( {ConfigBase.Translation[e.Message]} )");
                                            }
                                            catch (Exception ee)
                                            {
                                                // Unexpected errors are reported without a dialog,
                                                // and the part import continues.
                                                ErrorReporting.HandleException(new Exception("Nesting .constructionInfo attachment import crash", ee), false);
                                            }
                                        }
                                    }
                                    else if (ToothPartType.PartialFramework == origPartType && subObjectCounter == 0 && !Config.ApplicationSettings.NestingPartialInfoImportRequireCurve)
                                    {
                                        surfaceType = SurfaceType.PartialFramework;
                                    }

                                    // Generic record for the tooth's own part, unless no surface
                                    // was chosen or a pocket record replaced it; gravity is the
                                    // tooth center, bottom the last computed centerOfBottom.
                                    if (surfaceType != 0 && !servePocketFields)
                                    {
                                        System.Diagnostics.Trace.WriteLine($"ConstructionInfoDataImportAxisInsertion(CF={cf.Filename}, Tooth={t.Number}, AxisInsertion={axisOfInsertion})");
                                        retVal.SetMeshData_Int("SubObject_SurfaceType_" + subObjectCounter, (int)surfaceType);
                                        retVal.SetMeshData_String("SubObject_TypeString_" + subObjectCounter, partType.ToString());
                                        retVal.SetMeshData_String("SubObject_ReconstructionTypeString_" + subObjectCounter, reconstructionType.ToString());
                                        retVal.SetMeshData_Int("SubObject_ReconstructionType_" + subObjectCounter, (int)reconstructionType);

                                        retVal.SetMeshData_Point("SubObject_CenterOfBottom_" + subObjectCounter, centerOfBottom, false);
                                        retVal.SetMeshData_Point("SubObject_CenterOfGravity_" + subObjectCounter, toothCenter, false);
                                        retVal.SetMeshData_Direction("SubObject_AxisM_" + subObjectCounter, axisMesial, true, false);
                                        retVal.SetMeshData_Direction("SubObject_AxisB_" + subObjectCounter, axisBuccal, true, false);

                                        retVal.SetMeshData_Direction("SubObject_AxisO_" + subObjectCounter, axisOfInsertionPrimary, true, false);

                                        // Secondary axis only for endo crowns with a post axis and
                                        // for abutment entries with a specified primary axis.
                                        if (axisOfInsertionPrimarySpecified)
                                        {
                                            if ((realToothPartType == ToothPartType.EndoCrownPost && partType == ToothPartType.EndoCrown)
                                                || origPartType == ToothPartType.IMPLANT_BASE_PART_TERMINAL)
                                            {
                                                retVal.SetMeshData_Direction("SubObject_AxisSecondary_" + subObjectCounter, axisOfInsertionPrimary, true, true);
                                            }
                                        }

                                        retVal.SetMeshData_Direction("SubObject_AxisInsertion_" + subObjectCounter, axisOfInsertion, true, false);
                                        // Here the bridge axis goes only to waxup and abutment
                                        // reconstruction types.
                                        if (cf.AxisInsertionForBridgeSpecified)
                                        {
                                            if (ReconstructionType.WAXUP == reconstructionType || ReconstructionType.ABUTMENT == reconstructionType)
                                                retVal.SetMeshData_Direction("SubObject_AxisInsertionForBridge_" + subObjectCounter, cf.AxisInsertionForBridge, true, false);
                                        }
                                        retVal.SetMeshData_Int("SubObject_ToothNumber_" + subObjectCounter, toothNo);
                                        retVal.SetMeshData_Int("SubObject_ElementIndexInBridge_" + subObjectCounter, contourToothNoIndex + 1);
                                        retVal.SetMeshData_String("SubObject_Name_" + subObjectCounter, partName);

                                        subObjectCounter++;

                                        // Overpress screw channel, after the part record: only for
                                        // the three implant types or entries with a
                                        // ScrewHoleForPartAboveAbutment hole, and not when
                                        // suppressed.
                                        if (origPartType == ToothPartType.IMPLANT_BASE_PART_TERMINAL_OVERPRESS)
                                        {
                                            var segmentedOcclusalBBoxForParts = new OBox3(t.MarginOverpress, axisOfInsertion);
                                            centerOfBottom = segmentedOcclusalBBoxForParts.Center;
                                            if (t.ImplantType is ImplantType.HIGHLIGHT_PARTS_AROUND_ASYMETRICAL_IMPLANT
                                                                 or ImplantType.IMPLANT_IS_POSITIONED_ON_IMPLANT_HEIGHT_AXIS_AND_MOVABLE_ALONG_Z_AXIS
                                                                 or ImplantType.IMPLANT_WITH_GEOMETRY_INEXACT || (cf.DrillHolesSpecified && cf.DrillHoles.Any(x =>
                                                                    x.HoleType == "ScrewHoleForPartAboveAbutment")))
                                            {
                                                if (!screwChannelSuppressed.GetValueOrDefault(false))
                                                {
                                                    var originalScrewCenter = t.ScrewCenter;

                                                    // Maps abutment-frame data into the overpress frame:
                                                    // inverse of the abutment Z rotation times the
                                                    // overpress Z rotation.
                                                    var implantScrewRelevantRotateToXAxisWithCenterAtOrigin = t.ZRotationMatrixAbutment.Inverse() * t.ZRotationMatrixOverpress;

                                                    // Screw center precedence: the overpress screw
                                                    // center, else the mapped channel end, else the
                                                    // mapped screw center.
                                                    if (t.ScrewCenterOverpressSpecified)
                                                    {
                                                        originalScrewCenter = t.ScrewCenterOverpress;
                                                    }
                                                    else if (t.ScrewChannelEndSpecified)
                                                    {
                                                        originalScrewCenter = implantScrewRelevantRotateToXAxisWithCenterAtOrigin * t.ScrewChannelEnd;
                                                    }
                                                    else
                                                    {
                                                        originalScrewCenter = implantScrewRelevantRotateToXAxisWithCenterAtOrigin * t.ScrewCenter;
                                                    }

                                                    Vec3 originalScrewAxis;
                                                    // Axis precedence: the explicit overpress channel
                                                    // axis, else the mapped screw axis, replaced below
                                                    // by a valid drill-hole axis when the hole is kept.
                                                    if (t.AxisOverpressScrewChannelSpecified)
                                                    {
                                                        originalScrewAxis = t.AxisOverpressScrewChannel;
                                                    }
                                                    else
                                                    {
                                                        originalScrewAxis = implantScrewRelevantRotateToXAxisWithCenterAtOrigin.MultDirMatrix(t.AxisScrew);
                                                    }

                                                    // The entry's first drill hole, whichever tooth it
                                                    // names, is marked used so the drill-hole loop will
                                                    // not emit it; its curves and axis are used only
                                                    // with the overpress drill-hole setting on.
                                                    ConstructionInfoFileXML.DrillHole? implantScrewHole = cf.DrillHoles?.Count > 0 ? cf.DrillHoles[0] : null;
                                                    if (implantScrewHole != null)
                                                    {
                                                        drillHolesAlreadyUsed.Add(implantScrewHole);
                                                        if (!Config.ApplicationSettings.NestingConstructionInfoImportDrillHoleForOverpress)
                                                        {
                                                            implantScrewHole = null;
                                                        }
                                                    }

                                                    if (!t.AxisOverpressScrewChannelSpecified && implantScrewHole != null && !implantScrewHole.Axis.isNaN_Or_Infinity
                                                        && !implantScrewHole.Axis.isZeroVector)
                                                    {
                                                        originalScrewAxis = implantScrewHole.Axis;
                                                    }

                                                    var axisOverpressToWorkSpace = originalScrewAxis;

                                                    if (!axisOverpressToWorkSpace.isNaN_Or_Infinity && !axisOverpressToWorkSpace.isZeroVector)
                                                    {
                                                        // Both boxes are the mesh box along the insertion
                                                        // axis; the screw box is read along the screw axis
                                                        // for the top point.
                                                        OBox3 obox = retVal.GetBoundingBoxO_XY(axisOfInsertion);
                                                        OBox3 oboxForScrew = obox;

                                                        // Top curve: the screw-on-top margin when given,
                                                        // else the screw-on-implant margin; it is mapped
                                                        // into the overpress frame.
                                                        var overPressCurveTopOrig = t.MarginScrewOnTopSpecified ? t.MarginScrewOnTop : t.MarginScrewOnImplantGeometry;

                                                        if (overPressCurveTopOrig is { Count: > 0 })
                                                        {
                                                            implantScrewRelevantRotateToXAxisWithCenterAtOrigin.TransformPoints(overPressCurveTopOrig);
                                                        }

                                                        // Of the three types only 121 and 122 are written,
                                                        // since 120 is skipped.
                                                        for (int overpressSurfaceTypeIndex = 0; overpressSurfaceTypeIndex < 3; overpressSurfaceTypeIndex++)
                                                        {
                                                            SurfaceType surfType;
                                                            switch (overpressSurfaceTypeIndex)
                                                            {
                                                                case 2:
                                                                    surfType = SurfaceType.ImplantGeometryType_122;
                                                                    break;
                                                                case 0:
                                                                    surfType = SurfaceType.ImplantGeometryType_121;
                                                                    break;
                                                                default:
                                                                    surfType = SurfaceType.ImplantGeometryType_120;
                                                                    break;
                                                            }

                                                            // The channel (122) is also skipped when both
                                                            // overpress drill-hole settings are on and the kept
                                                            // hole has a bottom curve, leaving just the
                                                            // implant-geometry record.
                                                            if (surfType != SurfaceType.ImplantGeometryType_120)
                                                            {
                                                                if (!Config.ApplicationSettings.NestingConstructionInfoImportDrillHoleForOverpress || null == implantScrewHole || surfType == SurfaceType.ImplantGeometryType_121 || !implantScrewHole.CurveBottomSpecified ||
                                                                    !Config.ApplicationSettings.NestingConstructionInfoImportDrillHoleForOverpressOnlyScrewChannel)
                                                                {
                                                                    retVal.SetMeshData_Int("SubObject_SurfaceType_" + subObjectCounter, (int)surfType);

                                                                    var halfPlanepBottom = obox.GetPlane(-axisOverpressToWorkSpace);
                                                                    var pBottom = halfPlanepBottom.projectPoint(originalScrewCenter);
                                                                    var pTop = originalScrewCenter;

                                                                    var planeForAxis = new CPlane(axisOverpressToWorkSpace, originalScrewCenter);

                                                                    // Curves come from the drill hole when it has them;
                                                                    // otherwise the mapped top curve stands in.
                                                                    if (surfType == SurfaceType.ImplantGeometryType_121)
                                                                    {
                                                                        if (implantScrewHole != null && implantScrewHole.CurveBottomSpecified)
                                                                        {
                                                                            retVal.SetMeshData_PointArray("SubObject_MarginImplantGeometry_" + subObjectCounter, implantScrewHole.CurveBottom, false);
                                                                        }
                                                                        else
                                                                        {
                                                                            retVal.SetMeshData_PointArray("SubObject_MarginImplantGeometry_" + subObjectCounter, overPressCurveTopOrig, false);
                                                                        }
                                                                    }

                                                                    if (surfType == SurfaceType.ImplantGeometryType_122)
                                                                    {
                                                                        screwChannelAdded = true;
                                                                        if (implantScrewHole != null && implantScrewHole.CurveTopSpecified)
                                                                        {
                                                                            retVal.SetMeshData_PointArray("SubObject_MarginScrewOnTop_" + subObjectCounter, implantScrewHole.CurveTop, false);
                                                                        }

                                                                        if (implantScrewHole != null && implantScrewHole.CurveBottomSpecified)
                                                                        {
                                                                            retVal.SetMeshData_PointArray("SubObject_MarginScrewOnImplantGeometry_" + subObjectCounter, implantScrewHole.CurveBottom, false);
                                                                        }
                                                                        else
                                                                        {
                                                                            retVal.SetMeshData_PointArray("SubObject_MarginScrewOnImplantGeometry_" + subObjectCounter, overPressCurveTopOrig, false);
                                                                        }
                                                                    }

                                                                    // Overpress records store OVERPRESS as
                                                                    // reconstruction type and element index 1.
                                                                    retVal.SetMeshData_String("SubObject_TypeString_" + subObjectCounter, partType.ToString());
                                                                    retVal.SetMeshData_String("SubObject_ReconstructionTypeString_" + subObjectCounter, ReconstructionType.OVERPRESS.ToString());
                                                                    retVal.SetMeshData_Int("SubObject_ReconstructionType_" + subObjectCounter, (int)ReconstructionType.OVERPRESS);
                                                                    centerOfBottom = pBottom;
                                                                    retVal.SetMeshData_Point("SubObject_CenterOfBottom_" + subObjectCounter, pBottom, false);
                                                                    retVal.SetMeshData_Point("SubObject_CenterOfGravity_" + subObjectCounter, pTop, false);
                                                                    retVal.SetMeshData_Direction("SubObject_AxisM_" + subObjectCounter, planeForAxis.projectVector(axisMesial).GetNormalized(), true, false);
                                                                    retVal.SetMeshData_Direction("SubObject_AxisB_" + subObjectCounter, planeForAxis.projectVector(axisBuccal).GetNormalized(), true, false);
                                                                    if (surfType == SurfaceType.ImplantGeometryType_122)
                                                                    {
                                                                        retVal.SetMeshData_Direction("SubObject_AxisO_" + subObjectCounter, originalScrewAxis, true, false);
                                                                    }
                                                                    else
                                                                    {
                                                                        retVal.SetMeshData_Direction("SubObject_AxisO_" + subObjectCounter, axisOverpressToWorkSpace, true, false);
                                                                    }
                                                                    retVal.SetMeshData_Direction("SubObject_AxisInsertion_" + subObjectCounter, axisOverpressToWorkSpace, true, false);
                                                                    retVal.SetMeshData_Int("SubObject_ToothNumber_" + subObjectCounter, toothNo);
                                                                    retVal.SetMeshData_Int("SubObject_ElementIndexInBridge_" + subObjectCounter, 1);
                                                                    retVal.SetMeshData_String("SubObject_Name_" + subObjectCounter, $"ImplantGeometryType_{surfType} of {partName}");
                                                                    retVal.SetMeshData_OBox3("SubObject_OBox_" + subObjectCounter, surfType == SurfaceType.ImplantGeometryType_122
                                                                        ? oboxForScrew
                                                                        : obox);

                                                                    if (surfType == SurfaceType.ImplantGeometryType_122)
                                                                    {
                                                                        retVal.SetMeshData_Point("SubObject_ImplantScrewCenterBottom_" + subObjectCounter, pBottom, false);
                                                                        halfPlanepBottom = oboxForScrew.GetPlane(originalScrewAxis);
                                                                        retVal.SetMeshData_Point("SubObject_ImplantScrewCenterTop_" + subObjectCounter, halfPlanepBottom.projectPoint(originalScrewCenter), false);
                                                                        retVal.SetMeshData_Direction("SubObject_ImplantScrewDirection_" + subObjectCounter, originalScrewAxis, true, false);

                                                                        // The channel is flagged as for a part above the
                                                                        // abutment when any drill hole of that type exists
                                                                        // in the entry.
                                                                        if (cf.DrillHolesSpecified)
                                                                        {
                                                                            if (cf.DrillHoles.Any(x => x.HoleType == "ScrewHoleForPartAboveAbutment"))
                                                                            {
                                                                                retVal.SetMeshData_Int("SubObject_IsScrewChannelForPartAboveAbutment_" + subObjectCounter, 1);
                                                                            }
                                                                        }
                                                                    }
                                                                    subObjectCounter++;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // Drill-hole channels for teeth without one: the hole must
                                    // name this tooth and be unused. Add runs before the type
                                    // test, so any hole for this tooth is marked used once
                                    // checked; only ScrewHoleForPartAboveAbutment holes with a
                                    // valid axis produce a record, and after the first one
                                    // screwChannelAdded blocks further holes.
                                    if (cf.DrillHolesSpecified)
                                    {
                                        foreach (var drillHole in cf.DrillHoles)
                                        {
                                            if (!screwChannelAdded && drillHole.ToothNumber.GetValueOrDefault(-1) == toothNo && drillHolesAlreadyUsed.Add(drillHole)
                                                && drillHole is { HoleType: "ScrewHoleForPartAboveAbutment" })
                                            {
                                                var axisBottom = drillHole.Axis;
                                                if (!axisBottom.isNaN_Or_Infinity && !axisBottom.isZeroVector)
                                                {
                                                    var drillHoleSurfaceType = SurfaceType.ImplantGeometryType_122;

                                                    retVal.SetMeshData_Int("SubObject_SurfaceType_" + subObjectCounter, (int)drillHoleSurfaceType);
                                                    var centerPoint = drillHole.Center;
                                                    var centerBottomPoint = drillHole.CenterOfBottom;
                                                    var centerTopPoint = drillHole.CenterOfTop;

                                                    var collisionContour = new List<Vec3>();

                                                    // Missing top and bottom centers come from boxes
                                                    // around the top and bottom curves (planes along
                                                    // +axis and -axis), else the hole center.
                                                    if (drillHole.CurveTopSpecified)
                                                    {
                                                        retVal.SetMeshData_PointArray("SubObject_MarginScrewOnTop_" + subObjectCounter, drillHole.CurveTop, false);
                                                        collisionContour.AddRange(drillHole.CurveTop);
                                                        if (centerTopPoint.isNaN_Or_Infinity)
                                                        {
                                                            var obox = new OBox3(drillHole.CurveTop, axisBottom);
                                                            centerTopPoint = obox.GetPlane(axisBottom).projectPoint(centerPoint);
                                                        }
                                                    }
                                                    if (drillHole.CurveBottomSpecified)
                                                    {
                                                        retVal.SetMeshData_PointArray("SubObject_MarginScrewOnImplantGeometry_" + subObjectCounter, drillHole.CurveBottom, false);
                                                        collisionContour.AddRange(drillHole.CurveBottom);
                                                        if (centerBottomPoint.isNaN_Or_Infinity)
                                                        {
                                                            var obox = new OBox3(drillHole.CurveBottom, axisBottom);
                                                            centerBottomPoint = obox.GetPlane(-axisBottom).projectPoint(centerPoint);
                                                        }
                                                    }

                                                    if (centerTopPoint.isNaN_Or_Infinity)
                                                    {
                                                        centerTopPoint = centerPoint;
                                                    }
                                                    if (centerBottomPoint.isNaN_Or_Infinity)
                                                    {
                                                        centerBottomPoint = centerPoint;
                                                    }

                                                    // The collision box covers both curves and the three
                                                    // centers, oriented by the hole axis.
                                                    collisionContour.Add(centerTopPoint);
                                                    collisionContour.Add(centerBottomPoint);
                                                    collisionContour.Add(centerPoint);

                                                    var oboxForContour = new OBox3(collisionContour, axisBottom);

                                                    retVal.SetMeshData_String("SubObject_TypeString_" + subObjectCounter, partType.ToString());

                                                    // Overpress entries record OVERPRESS; others the
                                                    // tooth's reconstruction type.
                                                    if (origPartType == ToothPartType.IMPLANT_BASE_PART_TERMINAL_OVERPRESS)
                                                    {
                                                        retVal.SetMeshData_String("SubObject_ReconstructionTypeString_" + subObjectCounter, ReconstructionType.OVERPRESS.ToString());
                                                        retVal.SetMeshData_Int("SubObject_ReconstructionType_" + subObjectCounter, (int)ReconstructionType.OVERPRESS);
                                                    }
                                                    else
                                                    {
                                                        retVal.SetMeshData_String("SubObject_ReconstructionTypeString_" + subObjectCounter, reconstructionType.ToString());
                                                        retVal.SetMeshData_Int("SubObject_ReconstructionType_" + subObjectCounter, (int)reconstructionType);
                                                    }

                                                    retVal.SetMeshData_Point("SubObject_CenterOfBottom_" + subObjectCounter, centerBottomPoint, false);
                                                    retVal.SetMeshData_Point("SubObject_CenterOfGravity_" + subObjectCounter, centerPoint, false);
                                                    retVal.SetMeshData_Direction("SubObject_AxisO_" + subObjectCounter, axisBottom, true, false);
                                                    retVal.SetMeshData_Direction("SubObject_AxisM_" + subObjectCounter, axisMesial.GetNormalized(), true, false);
                                                    retVal.SetMeshData_Direction("SubObject_AxisB_" + subObjectCounter, axisBuccal.GetNormalized(), true, false);

                                                    retVal.SetMeshData_Direction("SubObject_AxisInsertion_" + subObjectCounter, axisBottom, true, false);
                                                    retVal.SetMeshData_Int("SubObject_ToothNumber_" + subObjectCounter, toothNo);

                                                    // Example: with records 0 to 3 and record 2 holding
                                                    // tooth 36 at element index 2, a hole for tooth 36
                                                    // gets index 2; the last matching earlier record
                                                    // wins.
                                                    var partIndex = origPartType == ToothPartType.IMPLANT_BASE_PART_TERMINAL ? 1 : contourToothNoIndex + 1;
                                                    if (toothNo > 0)
                                                    {
                                                        // Searching index of previous part of same tooth number because of geometry holes.
                                                        // Geometry holes are ignored and the index is simply assigned to the part before.
                                                        for (var previousPartIndex = 0; previousPartIndex < subObjectCounter; previousPartIndex++)
                                                        {
                                                            int? savedIndB = retVal.GetMeshData_Int("SubObject_ElementIndexInBridge_" + previousPartIndex);
                                                            var savedInd = savedIndB.GetValueOrDefault(-1);
                                                            savedIndB = retVal.GetMeshData_Int("SubObject_ToothNumber_" + previousPartIndex);
                                                            if (savedIndB.GetValueOrDefault(-1) == toothNo && savedInd >= 0)
                                                            {
                                                                partIndex = savedInd;
                                                            }
                                                        }
                                                    }

                                                    retVal.SetMeshData_Int("SubObject_ElementIndexInBridge_" + subObjectCounter, partIndex);
                                                    retVal.SetMeshData_String("SubObject_Name_" + subObjectCounter, "ImplantScrewChannelDrillHole_" + drillHoleSurfaceType + " of ToothNumber " + toothNo);
                                                    retVal.SetMeshData_OBox3("SubObject_OBox_" + subObjectCounter, oboxForContour);

                                                    retVal.SetMeshData_Point("SubObject_ImplantScrewCenterBottom_" + subObjectCounter, centerBottomPoint, false);
                                                    retVal.SetMeshData_Point("SubObject_ImplantScrewCenterTop_" + subObjectCounter, centerTopPoint, false);
                                                    retVal.SetMeshData_Direction("SubObject_ImplantScrewDirection_" + subObjectCounter, axisBottom, true, false);

                                                    // Every drill-hole channel is flagged as for a part
                                                    // above the abutment.
                                                    retVal.SetMeshData_Int("SubObject_IsScrewChannelForPartAboveAbutment_" + subObjectCounter, 1);

                                                    subObjectCounter++;
                                                    screwChannelAdded = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // No record at all: the mesh is disposed and null returned, with the
                            // flag still true.
                            if (subObjectCounter == 0)
                            {
                                if (retVal != null)
                                {
                                    retVal.Dispose();
                                    return null;
                                }
                                return null;
                            }

                            // Parts with virtual gingiva get one extra record for the prosthetic
                            // structure: surface type 100, tooth 0, index 0, mesh location as
                            // centers and the averaged part axis; prosthetic base entries are
                            // excluded.
                            if (hasVirtualGingivaDesign.GetValueOrDefault(false) && origPartType is not (ToothPartType.AdaptedProstheticBase or ToothPartType.ProstheticTooth or ToothPartType.ProstheticToothGroup))
                            {
                                retVal.SetMeshData_Int("SubObject_SurfaceType_" + subObjectCounter, 100);
                                retVal.SetMeshData_String("SubObject_TypeString_" + subObjectCounter, ToothPartType.ProstheticStructure.ToString());

                                retVal.SetMeshData_Point("SubObject_CenterOfBottom_" + subObjectCounter, retVal.Location, true);
                                retVal.SetMeshData_Point("SubObject_CenterOfGravity_" + subObjectCounter, retVal.Location, true);

                                retVal.SetMeshData_Direction("SubObject_AxisM_" + subObjectCounter, Vec3.Zero, true, false);
                                retVal.SetMeshData_Direction("SubObject_AxisB_" + subObjectCounter, Vec3.Zero, true, false);
                                retVal.SetMeshData_Direction("SubObject_AxisO_" + subObjectCounter, cfAxisOfInsertionSize, true, false);
                                retVal.SetMeshData_Direction("SubObject_AxisInsertion_" + subObjectCounter, cfAxisOfInsertionSize, true, false);
                                retVal.SetMeshData_Int("SubObject_ToothNumber_" + subObjectCounter, 0);
                                retVal.SetMeshData_Int("SubObject_ElementIndexInBridge_" + subObjectCounter, 0);
                                retVal.SetMeshData_String("SubObject_Name_" + subObjectCounter, ToothPartType.ProstheticStructure.ToString());

                                subObjectCounter++;
                            }

                            // Final count; it overwrites the early value of 1 written for
                            // prosthetic bases.
                            retVal.SetMeshData_Int("SubObject_Count", subObjectCounter);

                            #region PostProcessingOfData

                            // Copies entry-, file-, patient- and blank-wide data onto each record,
                            // so every record can be read on its own.
                            for (int mData = 0; mData < subObjectCounter; mData++)
                            {
                                if (cf.BridgeSplitAxisSpecified)
                                {
                                    retVal.SetMeshData_Direction("SubObject_BridgeSplitterLastAxis_" + mData, cf.BridgeSplitAxis, true, true);
                                }

                                if (!string.IsNullOrWhiteSpace(cf.PartName))
                                {
                                    retVal.SetMeshData_String("SubObject_MergedPartDisplayName_" + mData, cf.PartName);
                                }

                                // Import type and a reader description line; fixed defaults are
                                // used when the loader left them null.
                                retVal.SetMeshData_String("SubObject_DataImportType_" + mData, ci.XmlLoaderConstructionInfoImportType ?? "ConstructionInfo");
                                retVal.SetMeshData_String("SubObject_DataImportInfo_" + mData, $"Reader={ci.XmlLoaderName ?? "welnodor.ConstructionInfo"}[EngineBuild {BuildInfo.BuildNumberDay}] FileFormat=[ConstructionInfo_{ci.EngineBuildString}] FileSaveTime={ci.SaveTime} FileProductName={ci.ProductName} FileProductBuildInfo={ci.StaticInfo}");
                                if (!string.IsNullOrEmpty(infoMessages))
                                {
                                    // Line breaks become '#': a CR LF pair becomes a single '#',
                                    // since '\r' is removed.
                                    retVal.SetMeshData_String("SubObject_DataImportWarnings_" + mData, infoMessages.Replace('\n', '#').Replace("\r", ""));
                                }

                                retVal.SetMeshData_String("SubObject_ConstructionInfoImport_" + mData, constructionInfoFile);
                                retVal.SetMeshData_String("SubObject_ConstructionInfoImportSTLFile_" + mData, cf.Filename);
                                retVal.SetMeshData_String("SubObject_MaterialNameCAD_" + mData, cf.Material);
                                retVal.SetMeshData_String("SubObject_MaterialNameCADForDisplay_" + mData, cf.MaterialName);

                                // Only the file name part of the entry's file is kept, e.g.
                                // folder/part7.stl → part7.stl.
                                retVal.SetMeshData_String("SubObject_SaveFileName_" + mData, Path.GetFileName(cf.Filename));
                                if (millingMachineAxes.HasValue)
                                {
                                    retVal.SetMeshData_String("SubObject_MillingMachineAxes_" + mData, millingMachineAxes.ToString());
                                }
                                // Folder and base name of the metadata file, e.g.
                                // cases/case7.constructionInfo gives cases and case7.
                                retVal.SetMeshData_String("SubObject_ProjectDir_" + mData, Path.GetDirectoryName(constructionInfoFile));
                                retVal.SetMeshData_String("SubObject_ProjectName_" + mData, Path.GetFileNameWithoutExtension(constructionInfoFile));

                                retVal.SetMeshData_String("SubObject_PracticeName_" + mData, ci.PracticeName);
                                retVal.SetMeshData_String("SubObject_PracticeId_" + mData, ci.PracticeId.ToString());
                                retVal.SetMeshData_String("SubObject_PatientId_" + mData, ci.PatientId.ToString());
                                retVal.SetMeshData_String("SubObject_PatientName_" + mData, ci.PatientName);
                                retVal.SetMeshData_String("SubObject_PatientNameFirst_" + mData, ci.PatientNameFirst);
                                retVal.SetMeshData_String("SubObject_TechnicianId_" + mData, ci.TechnicianId.ToString());
                                retVal.SetMeshData_String("SubObject_TechnicianName_" + mData, ci.TechnicianName);
                                retVal.SetMeshData_String("SubObject_TechnicianNameFirst_" + mData, ci.TechnicianNameFirst);

                                retVal.SetMeshData_String("SubObject_NestingProcessorDateTime_" + mData, importDateTime);

                                // Prosthetic base entries: record 0 gets the normalized summed
                                // base and bridge axes, and the same values replace the part axis
                                // and contour-based sum with the contour flag cleared, so the
                                // final rotation follows the base axis.
                                switch (origPartType)
                                {
                                    case ToothPartType.AdaptedProstheticBase:
                                    case ToothPartType.ProstheticTooth:
                                    case ToothPartType.ProstheticToothGroup:
                                        if (mData == 0)
                                        {
                                            cfProstheticBaseAxis.Normalize();
                                            cfProstheticBaseInsertionAxis.Normalize();

                                            cfAxisOfInsertionSize = cfProstheticBaseAxis;
                                            foundContourBasedCenterAxis = false;
                                            cfAxisInsertionCurveBased = cfProstheticBaseInsertionAxis;
                                            retVal.SetMeshData_Direction("SubObject_AxisO_" + mData, cfProstheticBaseInsertionAxis, true, true);
                                            retVal.SetMeshData_Direction("SubObject_AxisSecondary_" + mData, cfProstheticBaseInsertionAxis, true, true);
                                            retVal.SetMeshData_Direction("SubObject_AxisInsertion_" + mData, cfProstheticBaseAxis, true, true);
                                            retVal.SetMeshData_Direction("SubObject_AxisInsertionForBridge_" + mData, cfProstheticBaseAxis, true, true);
                                        }
                                        break;

                                    default:
                                        // For bridge-like, anatomy, friends-waxup, telescope and
                                        // abutment entries, records without a valid bridge axis
                                        // get one: the entry's axis if specified, else for
                                        // abutment and telescope entries the contour-based sum
                                        // when valid, else the averaged part axis.
                                        if (ToothPartTypeCollection.MergedBridgesOrWaxups.Contains(origPartType) || ToothPartType.ANATOMY == origPartType || ToothPartType.FRIENDS_WAX_UP == origPartType ||
                                            ToothPartType.Telescope == origPartType || ToothPartType.IMPLANT_BASE_PART_TERMINAL == origPartType)
                                        {
                                            var v = retVal.GetMeshData_Direction("SubObject_AxisInsertionForBridge_" + mData, true).GetValueOrDefault(Vec3.NaN);
                                            if (v.isNaN_Or_Infinity || v.isZeroVector)
                                            {
                                                if (!cf.AxisInsertionForBridgeSpecified)
                                                {
                                                    if ((ToothPartType.IMPLANT_BASE_PART_TERMINAL == origPartType || ToothPartType.Telescope == origPartType)
                                                        && !cfAxisInsertionCurveBased.isNaN_Or_Infinity && !cfAxisInsertionCurveBased.isZeroVector)
                                                    {
                                                        v = cfAxisInsertionCurveBased.GetNormalized();
                                                    }
                                                    else
                                                    {
                                                        v = cfAxisOfInsertionSize.GetNormalized();
                                                    }
                                                }
                                                else
                                                {
                                                    v = cf.AxisInsertionForBridge;
                                                }
                                                retVal.SetMeshData_Direction("SubObject_AxisInsertionForBridge_" + mData, v, true, true);
                                            }
                                        }
                                        break;
                                }
                                // Production blank data is stored per record under
                                // ExternalImportedNesting keys.
                                if (cf.ProductionBlank != null && cf.HasProductionBlank)
                                {
                                    string prefix = "SubObject_ExternalImportedNesting_";
                                    string postfix = $"_{mData}";
                                    var productionBlank = cf.ProductionBlank;

                                    retVal.SetMeshData_String($"{prefix}MaterialDescriptor{postfix}", productionBlank.MaterialDescriptor);
                                    retVal.SetMeshData_String($"{prefix}MaterialColor{postfix}", productionBlank.MaterialColor);
                                    retVal.SetMeshData_String($"{prefix}MaterialType{postfix}", productionBlank.MaterialType);
                                    retVal.SetMeshData_String($"{prefix}MachineNameGeneric{postfix}", productionBlank.MachineNameGeneric);
                                    retVal.SetMeshData_String($"{prefix}MachineNameTranslated{postfix}", productionBlank.MachineNameTranslated);
                                    retVal.SetMeshData_String($"{prefix}MachineNameInterop{postfix}", productionBlank.MachineNameInterop);
                                    retVal.SetMeshData_String($"{prefix}MachineDescriptorLong{postfix}", productionBlank.MachineDescriptorLong);
                                    retVal.SetMeshData_String($"{prefix}BlankSlotId{postfix}", productionBlank.SlotId);
                                    retVal.SetMeshData_String($"{prefix}BlankHolderName{postfix}", productionBlank.HolderName);
                                    retVal.SetMeshData_String($"{prefix}BlankColorName{postfix}", productionBlank.BlankColorName);
                                    retVal.SetMeshData_Matrix4($"{prefix}BlankMatrixGenericMaterialBlankToMachineCoordinateSystem{postfix}", productionBlank.MatrixGenericMaterialBlankToMachineCoordinateSystem);
                                    retVal.SetMeshData_Matrix4($"{prefix}BlankMatrix{postfix}", productionBlank.BlankMatrix);
                                    retVal.SetMeshData_Point($"{prefix}BlankZero{postfix}", productionBlank.BlankZero, false);
                                    retVal.SetMeshData_Direction($"{prefix}BlankAxisX{postfix}", productionBlank.BlankAxisX, true, false);
                                    retVal.SetMeshData_Direction($"{prefix}BlankAxisY{postfix}", productionBlank.BlankAxisY, true, false);
                                    retVal.SetMeshData_Direction($"{prefix}BlankAxisZ{postfix}", productionBlank.BlankAxisZ, true, false);
                                    if (productionBlank.OrientedBlankBoxSpecified)
                                    {
                                        retVal.SetMeshData_OBox3($"{prefix}BlankOBox{postfix}", productionBlank.OrientedBlankBox.Value.GetOBox3());
                                    }
                                    retVal.SetMeshData_Double($"{prefix}BlankScaleFactor{postfix}", productionBlank.BlankScaleFactor);
                                    // The user-entered scale flag is 1/0 when specified, else
                                    // explicitly null.
                                    if (productionBlank.BlankScaleFactorWasEnteredByUserSpecified)
                                    {
                                        retVal.SetMeshData_Int($"{prefix}BlankScaleFactorWasEnteredByUser{postfix}", productionBlank.BlankScaleFactorWasEnteredByUser!.Value ? 1 : 0);
                                    }
                                    else
                                    {
                                        retVal.SetMeshData_Int($"{prefix}BlankScaleFactorWasEnteredByUser{postfix}", null);
                                    }
                                    retVal.SetMeshData_String($"{prefix}BlankMateriaBlockLotNr{postfix}", productionBlank.BlankLotNr);
                                    retVal.SetMeshData_Double($"{prefix}BlankWidth{postfix}", productionBlank.BlankWidth);
                                    retVal.SetMeshData_Double($"{prefix}BlankLength{postfix}", productionBlank.BlankLength);
                                    retVal.SetMeshData_Double($"{prefix}BlankHeight{postfix}", productionBlank.BlankHeight);
                                    retVal.SetMeshData_String($"{prefix}BlankGeometryType{postfix}", productionBlank.BlankGeometryType);
                                    retVal.SetMeshData_String($"{prefix}BlankProductionStrategy{postfix}", productionBlank.BlankProductionStrategy);
                                    // Supports are numbered from 0 with keys like
                                    // SupportStartPoint_0__0 (double underscore, since the postfix
                                    // starts with '_'), then SupportCount. AllowBelowPreparation
                                    // stores the inverse of BelowPreparation: unset or false gives
                                    // 1.
                                    if (productionBlank.Supports != null && productionBlank.Supports.Count > 0)
                                    {
                                        int subPostfix = 0;
                                        foreach (var support in productionBlank.Supports)
                                        {
                                            retVal.SetMeshData_Point($"{prefix}SupportStartPoint_{subPostfix}_{postfix}", support.StartPoint, true);
                                            retVal.SetMeshData_Point($"{prefix}SupportEndPoint_{subPostfix}_{postfix}", support.EndPoint, true);
                                            retVal.SetMeshData_Double($"{prefix}SupportDiameter_{subPostfix}_{postfix}", support.Diameter);
                                            retVal.SetMeshData_Double($"{prefix}SupportDisconnectAfterMillingPercentage_{subPostfix}_{postfix}", support.DisconnectAfterMillingPercentage);
                                            retVal.SetMeshData_Int($"{prefix}SupportAllowBelowPreparation_{subPostfix}_{postfix}", !support.BelowPreparation.GetValueOrDefault(false) ? 1 : 0);
                                            subPostfix++;
                                        }
                                        retVal.SetMeshData_Int($"{prefix}SupportCount{postfix}", subPostfix);
                                    }
                                }
                            }

                            // Merged attachments with a number and a Z axis get keys prefixed
                            // MergedAttachment_<number>_; others are skipped and don't raise the
                            // count.
                            if (cf.MergedAttachments is { Count: > 0 })
                            {
                                int ext = -1;
                                foreach (var attachment in cf.MergedAttachments)
                                {
                                    if (attachment.NumberSpecified && attachment.AxisZSpecified)
                                    {
                                        int num = attachment.Number!.Value;
                                        string pre = "MergedAttachment_" + num + "_";
                                        if (attachment.AxisXSpecified)
                                        {
                                            retVal.SetMeshData_Direction(pre + "AxisXOnLoad", attachment.AxisX, false, true);
                                        }
                                        if (attachment.AxisYSpecified)
                                        {
                                            retVal.SetMeshData_Direction(pre + "AxisYOnLoad", attachment.AxisY, false, true);
                                        }
                                        if (attachment.AxisZSpecified)
                                        {
                                            retVal.SetMeshData_Direction(pre + "AxisZOnLoad", attachment.AxisZ, false, true);
                                        }
                                        if (attachment.CenterSpecified)
                                        {
                                            retVal.SetMeshData_Point(pre + "CenterOnLoad", attachment.Center, true);
                                        }
                                        if (attachment.ZeroSpecified)
                                        {
                                            retVal.SetMeshData_Point(pre + "ZeroOnLoad", attachment.Zero, true);
                                        }
                                        retVal.SetMeshData_Int(pre + "Subtract", attachment.Subtract ? 1 : 0);

                                        retVal.SetMeshData_String(pre + "Filename", (attachment.Filename));
                                        retVal.SetMeshData_String(pre + "FileHashSHA", (attachment.FileHashSHA));
                                        retVal.SetMeshData_Matrix4(pre + "MatrixOnLoad", attachment.Matrix);
                                        var centerForAxisSize = attachment.CenterForAxisSize;
                                        // Box from center and half extents, e.g. AxisSize (4, 2,
                                        // 6) gives half lengths 2, 1 and 3 along the normalized
                                        // axes.
                                        if (!centerForAxisSize.isNaN_Or_Infinity && attachment.AxisXSpecified && attachment.AxisYSpecified && attachment.AxisZSpecified && attachment.AxisSizeSpecified)
                                        {
                                            var attachmentBox = new OBox3(attachment.CenterForAxisSize, attachment.AxisX.GetNormalized() * attachment.AxisSize.x * 0.5, attachment.AxisY.GetNormalized() * attachment.AxisSize.y * 0.5, attachment.AxisZ.GetNormalized() * attachment.AxisSize.z * 0.5);
                                            retVal.SetMeshData_OBox3(pre + "OBoxOnLoad", attachmentBox);
                                        }

                                        retVal.SetMeshData_String(pre + "Signature", (attachment.Signature));
                                        retVal.SetMeshData_Int(pre + "AllowScaling", attachment.AllowScaling);
                                        if (attachment.AllowedToChangeAnything.HasValue)
                                        {
                                            retVal.SetMeshData_Int(pre + "AllowedToChangeAnything", attachment.AllowedToChangeAnything.Value ? 1 : 0);
                                        }

                                        if (attachment.TextDescriptorSpecified)
                                        {
                                            retVal.SetMeshData_Int(pre + "IsTextAttachment", 1);
                                            retVal.SetMeshData_String(pre + "Text", attachment.TextDescriptor.Text);
                                            if (attachment.TextDescriptor.CharacterBoundingBoxes is { Count: > 0 })
                                            {
                                                // Character boxes are numbered from 0 in list order.
                                                for (var charBoxIndex = 0; charBoxIndex < attachment.TextDescriptor.CharacterBoundingBoxes.Count; ++charBoxIndex)
                                                {
                                                    var charBox = attachment.TextDescriptor.CharacterBoundingBoxes[charBoxIndex];
                                                    retVal.SetMeshData_OBox3(pre + "CharacterBox" + charBoxIndex, charBox.GetOBox3());
                                                }
                                            }
                                        }

                                        if (attachment.ProfileDescriptorSpecified)
                                        {
                                            retVal.SetMeshData_Double(pre + "ProfileLength", attachment.ProfileDescriptor.Length);
                                            retVal.SetMeshData_Double(pre + "ProfileExtrusion", attachment.ProfileDescriptor.Extrusion);
                                            retVal.SetMeshData_Int(pre + "ProfileRotational", attachment.ProfileDescriptor.Rotational ? 1 : 0);
                                            retVal.SetMeshData_String(pre + "ProfileExternalTypeDescriptor", attachment.ProfileDescriptor.ExternalTypeDescriptor);
                                            retVal.SetMeshData_String(pre + "ProfileType", attachment.ProfileDescriptor.Type);
                                            retVal.SetMeshData_String(pre + "ProfileClassType", attachment.ProfileDescriptor.ClassType);
                                            retVal.SetMeshData_String(pre + "ProfileName", attachment.ProfileDescriptor.Name);
                                            retVal.SetMeshData_String(pre + "ProfileStandardType", attachment.ProfileDescriptor.StandardType);
                                            retVal.SetMeshData_String(pre + "ProfilePluginName", attachment.ProfileDescriptor.PluginName);
                                            retVal.SetMeshData_Int(pre + "ProfileAlongCurveCircular", attachment.ProfileDescriptor.AlongCurveCircular ? 1 : 0);
                                            retVal.SetMeshData_Int(pre + "ProfileAlongCurveUpsideDown", attachment.ProfileDescriptor.AlongCurveUpsideDown ? 1 : 0);
                                            retVal.SetMeshData_Int(pre + "ProfileAlongCurveMakePlanar", attachment.ProfileDescriptor.AlongCurveMakePlanar ? 1 : 0);
                                            retVal.SetMeshData_Double(pre + "ProfileAlongCurveHeightAbove", attachment.ProfileDescriptor.AlongCurveHeightAbove);
                                            // Parameters are joined as Name=Value; pairs in list
                                            // order, skipping null entries.
                                            if (attachment.ProfileDescriptor.ParametersSpecified)
                                            {
                                                var sb = new StringBuilder();
                                                for (int paramIndex = 0; paramIndex < attachment.ProfileDescriptor.Parameters.Count; ++paramIndex)
                                                {
                                                    var param = attachment.ProfileDescriptor.Parameters[paramIndex];
                                                    if (param != null)
                                                    {
                                                        sb.AppendFormat("{0}={1};", param.Name, param.Value, NumberFormatInfo.InvariantInfo);
                                                    }
                                                }

                                                retVal.SetMeshData_String(pre + "ProfileParameters", sb.ToString());
                                            }
                                        }
                                        ext = Math.Max(ext, num);
                                    }
                                }

                                // Count is the highest number plus one, e.g. numbers 0 and 2 give
                                // 3.
                                retVal.SetMeshData_Int("MergedAttachment_Count", ext + 1);
                            }

                            // Undoes the SubObject label so the mesh stays one object while the
                            // records remain.
                            if (forceImportAsSingleObjectEvenIfMetaFileHasBeenSpecified)
                            {
                                retVal.SetSurfaceLabelToMesh(SurfaceType.STL_FILLUP);
                            }

                            // Final orientation: the averaged part axis, or the contour-based sum
                            // when a contour axis was found and is valid, is turned onto +Z about
                            // the part center.
                            cfAxisOfInsertionSize.Normalize();
                            cfAxisInsertionCurveBased.Normalize();

                            var rotateBaseToXAxisWithCenterAtOrigin_Direction = cfAxisOfInsertionSize;
                            if (foundContourBasedCenterAxis && !cfAxisInsertionCurveBased.isNaN_Or_Infinity && !cfAxisInsertionCurveBased.isZeroVector)
                            {
                                rotateBaseToXAxisWithCenterAtOrigin_Direction = cfAxisInsertionCurveBased;
                            }

                            if (!rotateBaseToXAxisWithCenterAtOrigin_Direction.isNaN_Or_Infinity && !rotateBaseToXAxisWithCenterAtOrigin_Direction.isZeroVector)
                            {
                                // Directions with z of 0.99999 or more leave the mesh untouched;
                                // e.g. (0, 0.6, 0.8) is rotated, (0, 0, 1) is not.
                                if (rotateBaseToXAxisWithCenterAtOrigin_Direction.z < 0.99999)
                                {
                                    retVal.MatrixToWorld *= Matrix4.Rotation(rotateBaseToXAxisWithCenterAtOrigin_Direction, Vec3.AxisZ, cfCenter);
                                    retVal.ApplyTransformationToMesh();
                                }
                            }

                            // Reached only when every record was built and post-processing
                            // finished.
                            foundConstructionInfoButWasInvalid = false;

                            #endregion
                        }
                        catch (Exception)
                        {
                            // The mesh is disposed before rethrowing, so the outer handlers see
                            // retVal null; the finally block still disposes the spline.
                            if (retVal != null)
                            {
                                retVal.Dispose();
                                retVal = null;
                            }
                            throw;
                        }
                        finally
                        {
                            if (splineCurveViewerObj != null)
                            {
                                splineCurveViewerObj.Dispose();
                            }
                        }
                    }

                    // Returns the built mesh, or the plain mesh when the entry was missing or had
                    // no teeth.
                    return retVal;
                }
            }
            catch (NestingDataImportException importException)
            {
                // Import errors show the mesh path, metadata path and inner messages; other errors
                // are reported as a wrapped NestingDataImportException.
                ExoMessageBox.Show($"{ConfigBase.Translation["Nesting.ErrorLoadingFile"]} : {meshFile}{Environment.NewLine}{constructionInfoFile}{Environment.NewLine}{ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(importException)}");
            }
            catch (Exception e)
            {
                ErrorReporting.HandleException(new NestingDataImportException("Could not Import Data", e), false);
            }
            // Every handled error path ends here: the mesh, if still held, is disposed and null
            // returned, with the flag as last set.
            if (retVal is not null)
            {
                retVal.Dispose();
                retVal = null;
            }
            return null;
        }
    }
}
