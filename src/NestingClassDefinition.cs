/*
 * Part of the Nesting class that links the reconstructions on a material block to the CNC files
 * already written for that block. RefreshIsInCNCFileFlags scans those files, rebuilding stale
 * .cncInfo companions. It then sets or clears each reconstruction's in-file flag and last found
 * file, can stamp written reconstructions out of the block and render missing preview images, and
 * always raises a completion event. VisualizeCollisionMarkers reads the same file information and
 * adds red text, sphere and arrow markers for tool-path problems and for implant screw holes whose
 * depth deviation reaches a limit; it finds reconstructions through the flags the refresh set.
 * RemoveReconstruction unlinks a reconstruction from its supports, stabilizer and the nesting, and
 * two context-menu helpers resolve clicked objects and set support disconnection percentages.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using EnumerableExtensions;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Path = System.IO.Path;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace DentalNesting
{
    /// <summary>
    /// Nesting class
    /// </summary>
    public partial class Nesting : IDisposable
    {
        #region CNC collision markers

        /// <summary>
        /// Builds red viewer markers for every CNC file of the material block that contains one of
        /// this nesting's reconstructions. A file is matched to reconstructions through IsInCNCFile
        /// and IsInCNCFileLastFoundFileDuringRefresh, so RefreshIsInCNCFileFlags must have run
        /// first; otherwise every problem is drawn on the material block instead of on a
        /// reconstruction. Each marker is added to _CNCCollisionMarkers, and each matched
        /// reconstruction also gets the problem in its CNCFileInformationProblems list. Exceptions
        /// are reported rather than thrown, and any markers added before the failure stay in the
        /// scene.
        /// </summary>
        public void VisualizeCollisionMarkers()
        {
            // Old markers are cleared first so that repeated calls, such as the one made after a
            // refresh that changed flags, do not stack duplicates.
            ClearCNCCollisionMarkers();

            // We always need a material-object to load the files
            if (this.MaterialBlock == null) return;

            // Check if we need to show something
            var show_cnc_collisions = DentalData.Config.ApplicationSettings.NestingVisualizeCNCToolPathCollisionProblems;
            // Two independent switches: tool-path problems from the file information, and implant
            // screw hole depth deviations checked against a limit taken from the nesting
            // parameters.
            var show_cnc_implant_screw_hole_depth = DentalData.Config.ApplicationSettings.NestingVisualizeCNCToolPathImplantScrewHoleDepthDeviationProblems;
            // The limit is compared against each implant's max_deviation further down; deviations
            // at or above it are reported.
            var mm = GetNestingParameterOrDefault(NestingParam.NestingVisualizeCNCToolPathImplantScrewHoleDepthDeviationProblemMaxLimit);
            // A limit of 1000 or more, or NaN (which fails every comparison), turns the depth
            // check off. For example a limit of 0.2 keeps it on, while 1000 disables it.
            if (show_cnc_implant_screw_hole_depth && !(mm < 1000))
            {
                show_cnc_implant_screw_hole_depth = false;
            }
            // With both checks off nothing is drawn, but the markers were already cleared above,
            // so the scene ends up without any CNC markers.
            if (!show_cnc_collisions && !show_cnc_implant_screw_hole_depth)
            {
                return;
            }

            // Any failure below is wrapped and reported, never thrown to the caller.
            try
            {
                // Find the files we have to go through
                var cncFilesInfo = new Dictionary<string, CNCFileInformation.Information>();
                // Fills cncFilesInfo with one entry per CNC file path; the value can be null,
                // which is checked before use.
                CNCFileInformation.Information.FindCNCFileNames(this.MaterialBlock.FileName,
                                                                 this.MaterialBlock.MaterialBlockID, 
                                                                 this.MaterialBlock.MaterialDescriptor,
                                                                 cncFilesInfo,
                                                                 null,
                                                                 VisualizeCNCMachineDescriptors); // For each file an own Information class exist

                // Objects to zoom to
                List<ViewerObject> zoomToObjects = new List<ViewerObject>();
                // Gathers the depth deviation text of all files, shown once in a single
                // notification at the end.
                string msgBoxContent = "";

                // For each file, only reconstructions flagged as in a CNC file whose last found
                // file has an equal path are linked to its problems; files without any of our
                // reconstructions are skipped completely.
                foreach (var CNCFileName in cncFilesInfo.Keys)
                {
                    // Read the CNC File-Information-File
                    var info = cncFilesInfo[CNCFileName];

                    // Check if one of our reconstructions is written inside of this file
                    if (info != null && Reconstructions.Exists(rec => info.ContainsReconstruction(rec)))
                    {
                        // Find all reconstructions which are written to the file
                        var recsInfoWasFoundFor = new List<Reconstruction>(
                                Reconstructions.Where(r => r.IsInCNCFile.GetValueOrDefault(false) &&
                                                           ArePathsEqual(r.IsInCNCFileLastFoundFileDuringRefresh, CNCFileName)));

                        // Collision markers
                        if (show_cnc_collisions && info != null && info.Problems != null && info.Problems.Count > 0)
                        {
                            // Created lazily, because the list may still be null when no marker
                            // has been made since it was last reset.
                            if (_CNCCollisionMarkers == null)
                            {
                                _CNCCollisionMarkers = new List<ViewerObject>();
                            }

                            // Declared once per file rather than per problem, so it grows across
                            // the problems of the file and each zoom frames every object gathered
                            // so far for that file.
                            var visibleViewerObjSinceIstProblem = new List<ViewerObject>();
                            // Every reported problem of the file produces at least one text
                            // marker, either on its reconstruction or on the material block.
                            foreach (var problem in info.Problems)
                            {
                                // Find center-offset
                                Vec3 centerPoint = Vec3.Zero;
                                // Used to average the locations of the reconstructions that match
                                // the problem, giving a fallback position when the problem has no
                                // finite collision point.
                                int centerPointPoints = 0;
                                foreach (var rec in recsInfoWasFoundFor)
                                {
                                    // Problems are tied to reconstructions only by
                                    // NestingConstructionGUID; a problem whose GUID matches
                                    // nothing ends up on the material block.
                                    if (rec.NestingConstructionGUID == problem.NestingConstructionGUID)
                                    {
                                        // Running sum for the average below; two matches at
                                        // (0,0,0) and (10,4,2) sum to (10,4,2) with a count of 2.
                                        centerPoint += rec.Location;   // Periodically add all points
                                        centerPointPoints++;   // For averaging we are counting the amount of points here

                                        // Add a visualizer for the colliding object
                                        visibleViewerObjSinceIstProblem.Add(rec);

                                        // Add a text-visualizer that explsins why this object collides
                                        ViewerObject source = ((Viewer)Scene).AddTextMarker(rec.BoundingBox.GetPlane(Vec3.AxisZ).projectPoint(rec.Location) + Vec3.AxisZ * 2, ConfigBase.Translation["CNCProblemOccured"] + " : " + problem.TypeTranslated, 2, Color.Red);
                                        // Kept in both lists: the shared list lets the markers be
                                        // removed later, the local one feeds the zoom.
                                        _CNCCollisionMarkers.Add(source);
                                        visibleViewerObjSinceIstProblem.Add(source);

                                        // Add the problem to the reconstruction, so that the reconstruction can be shown in Red-Colors
                                        if (rec.CNCFileInformationProblems == null)
                                        {
                                            // Created on first use, since a reconstruction without
                                            // problems may have a null list.
                                            rec.CNCFileInformationProblems = new List<DentalNesting.CNCFileInformation.Problem>();
                                        }
                                        // Storing the problem on the reconstruction is what lets
                                        // UpdateNestingColors draw it in the problem colour.
                                        rec.CNCFileInformationProblems.Add(problem);
                                        // Colours are refreshed right after each problem is added,
                                        // so a reconstruction hit by several problems is
                                        // recoloured once per problem.
                                        rec.UpdateNestingColors();
                                    }
                                }

                                // Continuing the example, (10,4,2) divided by 2 gives the centre
                                // (5,2,1).
                                if (centerPointPoints > 0)
                                {
                                    // Average the location, which we previously summarized up
                                    centerPoint = centerPoint / centerPointPoints;
                                }

                                // A reconstruction was not found, so we have to display the marker on the material block
                                else
                                {
                                    // Placed on the top plane of the block, through the projection
                                    // of the block location onto that plane; this marker uses the
                                    // detailed problem text controlled by an application setting.
                                    ViewerObject source = ((Viewer)Scene).AddTextMarker(this.MaterialBlock == null ? (Vec3.AxisZ * 30) : this.MaterialBlock.BoundingBox.GetPlane(Vec3.AxisZ).projectPoint(this.MaterialBlock.Location),
                                        ConfigBase.Translation["CNCProblemOccured"] + " : " + problem.ToString(DentalData.Config.ApplicationSettings.NestingCNCProblemShowDetailStringIn3D), 2, Color.Red);
                                    // This marker is not added to the zoom list, so a problem
                                    // without a matching reconstruction does not move the camera
                                    // by itself.
                                    _CNCCollisionMarkers.Add(source);
                                }                           

                                // When the problem supplies a finite point, a small sphere and a
                                // text label are drawn there.
                                var collisionPoint_height = problem.CollisionPoint;
                                if (!collisionPoint_height.isNaN_Or_Infinity)
                                {
                                    // When the collision-point contains an actual value, then we want to display that instead

                                    // Add a sphere-marker and a scene marker for the collision-point
                                    ViewerObject source = ((Viewer)Scene).AddSphereMarker(collisionPoint_height, 0.03, Color.Red, lighted: true);
                                    // Lighting is set again on the returned object, and
                                    // SerializationDisabled keeps these temporary markers out of
                                    // saved data.
                                    source.Lighting = true;
                                    source.SerializationDisabled = true;
                                    _CNCCollisionMarkers.Add(source);
                                    // The label sits 5 units above the sphere along Z and uses the
                                    // short problem text.
                                    ViewerObject source2 = ((Viewer)Scene).AddTextMarker(collisionPoint_height + Vec3.AxisZ * 5, problem.ToString(), 1, Color.Red);
                                    _CNCCollisionMarkers.Add(source2);
                                    // The sphere and label join the zoom list so the camera frames
                                    // the exact spot.
                                    visibleViewerObjSinceIstProblem.Add(source);
                                    visibleViewerObjSinceIstProblem.Add(source2);
                                }
                                else
                                {
                                    // Fall back to the averaged center of the reconstructions
                                    collisionPoint_height = centerPointPoints == 0 ? Vec3.Zero : centerPoint;
                                }

                                // Check if there is also a ZMin/ZMax defined to visualize that as marker-arrow
                                if (!(double.IsNaN(problem.Zmin) || double.IsNaN(problem.Zmax)) && problem.Zmin != problem.Zmax)
                                {
                                    // The arrow is vertical: it keeps the x and y of the point and
                                    // swaps in the two heights. For point (10,5,3), Zmin 2 and
                                    // Zmax 4 it runs from (10,5,2) to (10,5,4).
                                    var p1 = collisionPoint_height;
                                    p1.z = problem.Zmin;
                                    var p2 = collisionPoint_height;
                                    p2.z = problem.Zmax;
                                    // Skipped when either height is NaN or both are equal, since
                                    // that would give no arrow length.
                                    var arrow = ((Viewer)Scene).AddArrowMarker(p1, p2, Color.Red, true);
                                    arrow.Lighting = true;
                                    arrow.SerializationDisabled = true;
                                    _CNCCollisionMarkers.Add(arrow);
                                    visibleViewerObjSinceIstProblem.Add(arrow);
                                }

                                // Zooms and redraws once per problem so each problem is briefly
                                // shown in turn.
                                if (visibleViewerObjSinceIstProblem != null && visibleViewerObjSinceIstProblem.Count > 0)
                                {
                                    // Zoom to the ViewObjects
                                    ((Viewer)Scene).ZoomToObjects(visibleViewerObjSinceIstProblem);
                                    ((Viewer)Scene).EnforceDrawNow();
                                    // Blocks the calling thread for 150 ms per problem to keep
                                    // each view visible; a file with 4 problems adds 600 ms.
                                    Thread.Sleep(150);
                                    // Also collected for the final zoom of the file.
                                    zoomToObjects.AddRange(visibleViewerObjSinceIstProblem);
                                }
                            }
                        }


                        // Runs independently of the tool-path problems above, using the same
                        // limit, and builds its own problem objects from the implant data.
                        if (show_cnc_implant_screw_hole_depth)
                        {
                            // Visualize a collision-marker for implant-screw holes whose depth deviates too much

                            // Add a visualizer for the colliding object
                            var visibleViewerObjSinceIstProblem = new List<ViewerObject>();

                            // Without construction data the file contributes neither notification
                            // text nor markers.
                            if (info != null && info.Constructions != null)
                            {
                                // Text for the notification, built by the file information from
                                // the same limit; each file's text ends with a line break.
                                var erroPointInfo = info.CreateCNCProblemStringForImplantScrewHoleDepthDeviationProblems(mm);
                                if (!string.IsNullOrWhiteSpace(erroPointInfo))
                                {
                                    msgBoxContent += erroPointInfo + Environment.NewLine;
                                }

                                // Every implant of every construction in the file is checked.
                                foreach (var cnc_construction in info.Constructions)
                                {
                                    if (!cnc_construction.ImplantInfos.IsNullOrEmpty())
                                    {
                                        foreach (var implantInfo in cnc_construction.ImplantInfos)
                                        {
                                            // Reported when max_deviation is not below the limit,
                                            // which includes NaN. With a limit of 0.2, a deviation
                                            // of 0.25 is reported and 0.15 is not. Implants
                                            // without a centre point are skipped because the
                                            // marker needs that position.
                                            if (implantInfo.Deviation != null && !(implantInfo.Deviation.max_deviation < mm) && implantInfo.CenterPoint != null)
                                            {
                                                // A problem object is built in memory from the
                                                // construction and implant data; X, Y and Z are the
                                                // implant centre.
                                                CNCFileInformation.Problem problem;
                                                {
                                                    problem = new CNCFileInformation.Problem();
                                                    problem.CalculationID = cnc_construction.CalculationID;
                                                    problem.MaterialLibraryBlockFile_NID = cnc_construction.MaterialLibraryBlockFile_NID;
                                                    problem.NestingMatrix = cnc_construction.NestingMatrix;
                                                    problem.X = implantInfo.CenterPoint.Value.x;
                                                    problem.Y = implantInfo.CenterPoint.Value.y;
                                                    problem.Z = implantInfo.CenterPoint.Value.z;
                                                    problem.Type = CNCFileInformation.ProblemType.ImplantScrewHoleDepthDeviation;
                                                    // Zmax holds the measured deviation, which the
                                                    // Zmin/Zmax arrow check below reads.
                                                    problem.Zmax = implantInfo.Deviation.max_deviation;
                                                }

                                                // Find center-offset
                                                if (_CNCCollisionMarkers == null)
                                                {
                                                    // Lazily created, as in the collision branch.
                                                    _CNCCollisionMarkers = new List<ViewerObject>();
                                                }
                                                // Same matching, averaging and recolouring as for
                                                // tool-path problems, applied to the built problem.
                                                var centerPoint = Vec3.Zero;
                                                var centerPointPoints = 0;
                                                foreach (var rec in recsInfoWasFoundFor)
                                                {
                                                    if (rec.NestingConstructionGUID == problem.NestingConstructionGUID)
                                                    {
                                                        centerPoint += rec.Location;   // Periodically add all points
                                                        centerPointPoints++;   // For averaging we are counting the amount of points here

                                                        // Add a visualizer for the colliding object
                                                        visibleViewerObjSinceIstProblem.Add(rec);

                                                        // Add a text-visualizer that explsins why this object collides
                                                        ViewerObject source = ((Viewer)Scene).AddTextMarker(rec.BoundingBox.GetPlane(Vec3.AxisZ).projectPoint(rec.Location) + Vec3.AxisZ * 2, ConfigBase.Translation["CNCProblemOccured"] + " : " + problem.TypeTranslated, 2, Color.Red);
                                                        // Registered for later removal and for the zoom.
                                                        _CNCCollisionMarkers.Add(source);
                                                        visibleViewerObjSinceIstProblem.Add(source);

                                                        // Add the problem to the reconstruction, so that the reconstruction can be shown in Red-Colors
                                                        if (rec.CNCFileInformationProblems == null)
                                                        {
                                                            // Created on first use.
                                                            rec.CNCFileInformationProblems = new List<DentalNesting.CNCFileInformation.Problem>();
                                                        }
                                                        // Attaching the problem lets UpdateNestingColors
                                                        // colour the reconstruction like any other CNC
                                                        // problem.
                                                        rec.CNCFileInformationProblems.Add(problem);
                                                        rec.UpdateNestingColors();
                                                    }
                                                }

                                                // Averaging over the matched reconstructions, as
                                                // above.
                                                if (centerPointPoints > 0)
                                                {
                                                    // Average the location, which we previously summarized up
                                                    centerPoint = centerPoint / centerPointPoints;
                                                }

                                                // A reconstruction was not found, so we have to display the marker on the material block
                                                else
                                                {

                                                    // No reconstruction matched, so the label goes on
                                                    // the top plane of the material block with the
                                                    // detailed problem text.
                                                    ViewerObject source = ((Viewer)Scene).AddTextMarker(this.MaterialBlock == null ? (Vec3.AxisZ * 30) : this.MaterialBlock.BoundingBox.GetPlane(Vec3.AxisZ).projectPoint(this.MaterialBlock.Location), ConfigBase.Translation["CNCProblemOccured"] + " : " + problem.ToString(DentalData.Config.ApplicationSettings.NestingCNCProblemShowDetailStringIn3D), 2, Color.Red);
                                                    _CNCCollisionMarkers.Add(source);
                                                }

                                                // Drawn only when the built problem gives a finite
                                                // collision point.
                                                var collisionPoint_height = problem.CollisionPoint;
                                                if (!collisionPoint_height.isNaN_Or_Infinity)
                                                {
                                                    // When the collision-point contains an actual value, then we want to display that instead

                                                    // Add a sphere-marker and a scene marker for the collision-point
                                                    ViewerObject source = ((Viewer)Scene).AddSphereMarker(collisionPoint_height, 0.03, Color.Red, lighted: true);
                                                    // Same marker setup as the collision branch: lit and
                                                    // excluded from serialization.
                                                    source.Lighting = true;
                                                    source.SerializationDisabled = true;
                                                    _CNCCollisionMarkers.Add(source);
                                                    // Short problem text 5 units above the point.
                                                    ViewerObject source2 = ((Viewer)Scene).AddTextMarker(collisionPoint_height + Vec3.AxisZ * 5, problem.ToString(), 1, Color.Red);
                                                    _CNCCollisionMarkers.Add(source2);
                                                    visibleViewerObjSinceIstProblem.Add(source);
                                                    visibleViewerObjSinceIstProblem.Add(source2);
                                                }
                                                else
                                                {
                                                    // Fall back to the averaged center of the reconstructions
                                                    collisionPoint_height = centerPointPoints == 0 ? Vec3.Zero : centerPoint;
                                                }

                                                // Check if there is also a ZMin/ZMax defined to visualize that as marker-arrow
                                                if (!(double.IsNaN(problem.Zmin) || double.IsNaN(problem.Zmax)) && problem.Zmin != problem.Zmax)
                                                {
                                                    // Vertical arrow between Zmin and Zmax at the
                                                    // point's x and y, drawn only when both are numbers
                                                    // and differ.
                                                    var p1 = collisionPoint_height;
                                                    p1.z = problem.Zmin;
                                                    var p2 = collisionPoint_height;
                                                    p2.z = problem.Zmax;
                                                    // Registered for removal and zoom like the other
                                                    // markers.
                                                    var arrow = ((Viewer)Scene).AddArrowMarker(p1, p2, Color.Red, true);
                                                    arrow.Lighting = true;
                                                    arrow.SerializationDisabled = true;
                                                    _CNCCollisionMarkers.Add(arrow);
                                                    visibleViewerObjSinceIstProblem.Add(arrow);
                                                }

                                                // Show visible things
                                                if (visibleViewerObjSinceIstProblem != null && visibleViewerObjSinceIstProblem.Count > 0)
                                                {
                                                    // Zoom to the ViewObjects
                                                    ((Viewer)Scene).ZoomToObjects(visibleViewerObjSinceIstProblem);
                                                    ((Viewer)Scene).EnforceDrawNow();
                                                    // Same 150 ms pause per reported implant as for
                                                    // tool-path problems.
                                                    Thread.Sleep(150);
                                                    zoomToObjects.AddRange(visibleViewerObjSinceIstProblem);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Zoom to the ViewObjects
                        if (zoomToObjects != null && zoomToObjects.Count > 0)
                        {
                            ((Viewer)Scene).ZoomToObjects(zoomToObjects);
                            ((Viewer)Scene).EnforceDrawNow();
                        }
                    }
                }

                // The notification is suppressed for temporary hidden nestings, but the markers
                // are still drawn.
                if (!string.IsNullOrWhiteSpace(msgBoxContent) && 
                    !this.IsTemporaryHiddenNesting
                    )
                {
                    // The full text is logged to the session events as well as shown.
                    ErrorReporting.AddSessionEvent("NestingCNCProblemImplantScrewHoleDepthDeviationLimitReachedNotification(" + msgBoxContent + ")");

                    // Shown as a warning that stays open until the user closes it.
                    DentalGUIHelper.ExoNotification.Show(content: msgBoxContent, title: ConfigBase.Translation["NestingCNCProblemImplantScrewHoleDepthDeviationLimitReachedNotificationTitle"], iconType: System.Windows.MessageBoxImage.Warning, must_be_dismissed_by_hand: true);
                }
            }
            catch (Exception e)
            {
                // Wrapped with a fixed message so the source is recognizable in the report.
                ErrorReporting.HandleException(new Exception("VisualizeCollisionMarkers error", e));
            }
        }

        #endregion

        #region public member RefreshIsInCNCFileFlags handling

        /// <summary>
        /// The attribute targets the event's backing delegate field, so subscribed handlers are not
        /// serialized together with the nesting.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler OnRefreshIsInCNCFileFlagsDone;

        /// <summary>
        /// Default overload: passes false, so temporary hidden nestings are left untouched.
        /// </summary>
        public void RefreshIsInCNCFileFlags()
        {
            RefreshIsInCNCFileFlags(false);
        }

        /// <summary>
        /// RefreshIsInCNCFileFlags will update the IsInCNCFile flag of the reconstructions.
        /// It will iterate through all CNC files of this material block to check if any of the reconstructions is
        /// still part of any CNC files.
        /// </summary>
        public void RefreshIsInCNCFileFlags(bool evenIfNestingIsTemporary)
        {
            // The try, catch and finally make sure the completion event and UpdateRenderEffects
            // run on every path, including the early returns below.
            try
            {
                // Both conditions must hold to skip: the caller did not force it and the nesting
                // is temporary hidden. The return still runs the finally block, so the event is
                // raised.
                if (evenIfNestingIsTemporary == false)
                if (IsTemporaryHiddenNesting)
                {
                    return; // do not refresh with temporary nestings
                }

                // We need a MaterialBlock
                if (this.MaterialBlock == null)
                {
                    // Without a material block no file can be found, so every flagged
                    // reconstruction is reset; only the flag is cleared here, the last found file
                    // is kept.
                    foreach (Reconstruction r in this.Reconstructions)
                    {
                        if (r.IsInCNCFile.GetValueOrDefault(false) == true)
                        {
                            r.IsInCNCFile = false;
                        }
                    }
                    // Returns before changeDone and the marker refresh; the finally block still
                    // raises the event.
                    return;
                }

                //
                // Assume NO change happend
                //
                bool changeDone = false;

                // Show an hourglass when this will take to long
                using (new HourGlassHolder())
                {
                    // Find the files we have to go through
                    var oldStateOfReconstructions = new Dictionary<Reconstruction, string>();
                    // Snapshot taken before any change. A null value means the reconstruction is
                    // currently flagged as in a file; otherwise the value is its last found file,
                    // or an empty string if none.
                    foreach (Reconstruction r in this.Reconstructions)
                    {
                        oldStateOfReconstructions[r] = r.IsInCNCFile.GetValueOrDefault(false) ? null : ((r.IsInCNCFileLastFoundFileDuringRefresh == null) ? "" : r.IsInCNCFileLastFoundFileDuringRefresh);
                    }

                    // Filled with the CNC file each reconstruction is found in; a reconstruction
                    // found in several files keeps the last one processed.
                    var newStateOfReconstructions = new Dictionary<Reconstruction, string>();
                    string materialBlockFilePath = this.MaterialBlock.FileName;
                    // If the block file is missing no CNC file is looked at, and the reset step
                    // below clears every reconstruction.
                    if (materialBlockFilePath != null && File.Exists(materialBlockFilePath))
                    {
                        // Go through any CNC file
                        var cncFilesInfo = new Dictionary<string, CNCFileInformation.Information>();
                        // Returns the relevant CNC paths and fills cncFilesInfo with information
                        // for each path.
                        var relevantCncFiles = CNCFileInformation.Information.FindCNCFileNames(materialBlockFilePath,
                                                                                                this.MaterialBlock.MaterialBlockID,
                                                                                                this.MaterialBlock.MaterialDescriptor,
                                                                                                cncFilesInfo,
                                                                                                null,
                                                                                                VisualizeCNCMachineDescriptors);
                        // Each path returned is expected to have an entry in cncFilesInfo, because
                        // the value is read with the indexer.
                        foreach (var cncFileFullPath in relevantCncFiles)
                        {
                            // CNC files that no longer exist are skipped, so their reconstructions
                            // end up reset below.
                            if (File.Exists(cncFileFullPath))
                            {
                                // The information file is the CNC path with its extension replaced
                                // by .cncInfo.
                                string cncInformationFilePath = Path.ChangeExtension(cncFileFullPath, ".cncInfo");
                                var info = cncFilesInfo[cncFileFullPath];
                                // Rebuilt when the .cncInfo is missing or its UTC write time
                                // differs from the CNC file by more than 60 seconds in either
                                // direction; files written 120 seconds apart trigger a rebuild, 30
                                // seconds apart do not.
                                if (!File.Exists(cncInformationFilePath) || 
                                    (Math.Abs((File.GetLastWriteTimeUtc(cncInformationFilePath) - File.GetLastWriteTimeUtc(cncFileFullPath)).TotalSeconds) > 60))
                                {
                                    // The rebuilt information describes the current nesting:
                                    // block, material, holder, CNC file time and every
                                    // reconstruction with a written-file ID of zero or more.
                                    info = new CNCFileInformation.Information(this.CurrentMachineDescriptor);
                                    info.Blank.SetBlank(this.MaterialBlock);
                                    info.GUIDMaterial = this.MaterialBlock.MaterialBlockMaterialGuid;
                                    info.BlankHolder.SetBlankHolder(this.MaterialBlock);
                                    info.File.SetFile(File.GetLastWriteTime(cncFileFullPath));
                                    foreach (Reconstruction r in Reconstructions)
                                    {
                                        if (r._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile >= 0)
                                        {
                                            info.AddConstruction(r, null, CurrentMachineDescriptor, null, r._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile, adaptationRetries: 0, shortenIfContainsPadding: true);
                                        }
                                    }

                                    // Failing to save is ignored; the rebuilt information is still
                                    // used in memory for this refresh.
                                    try
                                    {
                                        info.SaveToFile(cncInformationFilePath, cncFileFullPath, CurrentMachineDescriptor);
                                    }
                                    catch (Exception)
                                    {
                                        // ignore
                                    }
                                }
                                
                                // If this information was found, then we want to update them
                                var information = (info == null) ? null : info.FindReconstructionsInNestingThatWasJustWrittenToTheCorrespondingFile(this);
                                // Fallback when no reconstruction list is returned: with no
                                // information at all, every reconstruction with a written-file ID
                                // of zero or more counts as in this file; with information, the
                                // list stays empty.
                                if (information == null)
                                {
                                    information = new List<Reconstruction>();
                                    if (info == null)
                                    {
                                        // Without information take all recs that were written to a file
                                        foreach (var previousFileContainedReconstruction in this.Reconstructions)
                                        {
                                            if (previousFileContainedReconstruction._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile >= 0)
                                            {
                                                information.Add(previousFileContainedReconstruction);
                                            }
                                        }
                                    }
                                }

                                // Copy the state
                                foreach (Reconstruction previousFileContainedReconstruction in information)
                                {
                                    // The flag and last found file are written unless the snapshot
                                    // shows the reconstruction as not flagged while its last found
                                    // file already equals this path; in that one case they are
                                    // left as they were.
                                    string oldState = null;
                                    bool tryGetButPerformTheRisk = oldStateOfReconstructions.TryGetValue(previousFileContainedReconstruction, out oldState) && (oldState != null);
                                    if (!tryGetButPerformTheRisk || oldState != cncFileFullPath)
                                    {
                                        previousFileContainedReconstruction.IsInCNCFile = true;
                                        previousFileContainedReconstruction.IsInCNCFileLastFoundFileDuringRefresh = cncFileFullPath;
                                    }
                                    // Recorded for every matched reconstruction, whether or not
                                    // its fields were written above.
                                    newStateOfReconstructions[previousFileContainedReconstruction] = cncFileFullPath;
                                }
                            }
                        }
                    }

                    // Reset all recs that dont know about cnc anymore
                    foreach (var re in this.Reconstructions)
                    {
                        // Reconstructions found in no file are reset. Each one in the snapshot,
                        // and any unknown one that is flagged, is cleared; this is the only step
                        // that sets changeDone.
                        if (newStateOfReconstructions.ContainsKey(re) == false) 
                        {
                            if ((oldStateOfReconstructions.ContainsKey(re) == false) && (re.IsInCNCFile.GetValueOrDefault(false) == false))
                            {
                                // Only a reconstruction missing from the snapshot and not flagged
                                // is left alone.
                                continue; // Dont touch this
                            }

                            re.IsInCNCFile = false;
                            re.IsInCNCFileLastFoundFileDuringRefresh = null;
                            re.ClampMaterialEmptySpaceToAllowedRange();
                            // changeDone drives the marker refresh further down.
                            changeDone = true;
                        }
                    }

                    // Stamp the objects of the CNC files out of the block and create missing previews
                    if (DentalData.Config.ApplicationSettings.NestingVisualizeFilesInCNCByStampOut)
                    {
                        // The reconstructions flagged as in a file after this refresh are the ones
                        // to stamp out of the block.
                        var frozenStates = new HashSet<Reconstruction>(this.Reconstructions.Where(rec => rec.IsInCNCFile.GetValueOrDefault(false)));
                        var recStampOutChanged = false;

                        // The map holds each reconstruction stamped out since the last revert
                        // together with the nesting matrix it had then.
                        if (m_ReconstructionsStampedOutSinceLastRevert != null)
                        {
                            // Keys are copied to a list first so the map is not enumerated
                            // directly while checking.
                            foreach (var key in m_ReconstructionsStampedOutSinceLastRevert.Keys.ToList())
                            {
                                // A disposed object, one that left the CNC files, or one whose
                                // nesting matrix no longer matches the stored one forces a full
                                // revert.
                                if (key.IsDisposedViewerObject || (!frozenStates.Contains(key)) || (!key.NestingMatrixEquals(m_ReconstructionsStampedOutSinceLastRevert[key])))
                                {
                                    // Once an object changes, switches from in-cnc-file to NOT, or switches from in-cnc-file-A to in-cnc-file-B
                                    // then we need to revert all changes!
                                    recStampOutChanged = true;
                                    break;
                                }
                            }
                        }

                        List<Reconstruction> requireStampedOut = new List<Reconstruction>();
                        if (recStampOutChanged)
                        {
                            // After reverting, every currently flagged reconstruction has to be
                            // stamped out again.
                            RemoveReconstructionMaterialFromBlock_Revert();
                            requireStampedOut = new List<Reconstruction>(frozenStates);
                        }
                        else
                        {
                            // Without a revert only new or moved reconstructions are stamped out;
                            // unchanged ones are skipped.
                            foreach (var rec in frozenStates)
                            {
                                if ((m_ReconstructionsStampedOutSinceLastRevert != null) && 
                                    (m_ReconstructionsStampedOutSinceLastRevert.ContainsKey(rec)) && 
                                    (rec.NestingMatrixEquals(m_ReconstructionsStampedOutSinceLastRevert[rec])))
                                {
                                    continue; // This rec did not change and is still part of the CNC list, so it does not need a change
                                }

                                requireStampedOut.Add(rec);
                            }
                        }

                        // Remove the material
                        if (requireStampedOut != null && requireStampedOut.Count > 0 && DentalData.Config.ApplicationSettings.NestingRemoveMaterialFromBlockOfReconstructionsInCNCFiles)
                        {
                            // Remove the material from the block, unless we are not allowed to
                            if (DentalData.Config.ApplicationSettings.NestingRemoveMaterialFromBlockOfReconstructionsInCNCFilesWithSupportHolder ||
                                MaterialBlockSupportHolderArea == null)
                            {
                                RemoveReconstructionMaterialFromBlock(false, requireStampedOut, false, false, true);

                                // Try to create preview images on the same occasion
                                if (DentalData.Config.ApplicationSettings.NestingRefreshCNCCreatesMissingPreviews)
                                {
                                    try
                                    {
                                        var createPreviewUpdates = new List<string>();
                                        foreach (var frozen in frozenStates)
                                        {
                                            // The preview lives next to the CNC file with .png
                                            // appended, so a file named job.nc has the preview
                                            // job.nc.png.
                                            var corrFile = frozen.IsInCNCFileLastFoundFileDuringRefresh;
                                            if (corrFile != null && File.Exists(corrFile))
                                            {
                                                var possibleCorrFile = corrFile + ".png";
                                                // A preview counts as stale unless its local write
                                                // time is exactly equal to that of the CNC file;
                                                // each CNC file is queued at most once.
                                                if (!File.Exists(possibleCorrFile) || (File.GetLastWriteTime(possibleCorrFile) != File.GetLastWriteTime(corrFile)))
                                                {
                                                    if (!createPreviewUpdates.Contains(corrFile))
                                                    {
                                                        createPreviewUpdates.Add(corrFile);
                                                    }
                                                }
                                            }
                                        }
                                        if (createPreviewUpdates.Count > 0)
                                        {
                                            // Set once any preview file exists after creation, so
                                            // the library update below is triggered at most once.
                                            var thumbnailCreated = false;
                                            foreach (var requireNewPreview in createPreviewUpdates)
                                            {
                                                var png = requireNewPreview + ".png";
                                                // Checked again just before creating, in case the
                                                // preview was written since the list was built.
                                                if (!File.Exists(png) || (File.GetLastWriteTime(png) != File.GetLastWriteTime(requireNewPreview)))
                                                {
                                                    // removeMarkers collects the reconstructions of this
                                                    // file with their stabilizers and supports;
                                                    // possibleRemoveMarks collects their distance
                                                    // markers.
                                                    var removeMarkers = new List<ViewerObject>();
                                                    var possibleRemoveMarks = new List<ViewerObject>();

                                                    foreach (var obj in frozenStates)
                                                    {
                                                        // Create the same distance-markers which are also used for writing the preview
                                                        if (ArePathsEqual(requireNewPreview, obj.IsInCNCFileLastFoundFileDuringRefresh))
                                                        {
                                                            if (!removeMarkers.Contains(obj))
                                                            {
                                                                removeMarkers.Add(obj);

                                                                obj.UpdateDistanceMarkerState(false);
                                                                if (obj.DistanceMarker != null)
                                                                {
                                                                    possibleRemoveMarks.Add(obj.DistanceMarker);
                                                                }
                                                            }

                                                            // A stabilizer is added once even if several
                                                            // reconstructions share it.
                                                            if (obj.Stabilizer != null && !removeMarkers.Contains(obj.Stabilizer))
                                                            {
                                                                removeMarkers.Add(obj.Stabilizer);

                                                                obj.Stabilizer.UpdateDistanceMarkerState(false);
                                                                if (obj.Stabilizer.DistanceMarker != null)
                                                                {
                                                                    possibleRemoveMarks.Add(obj.Stabilizer.DistanceMarker);
                                                                }
                                                            }

                                                            foreach (var supForF in obj.Supports)
                                                            {
                                                                if (!removeMarkers.Contains(supForF))
                                                                {
                                                                    removeMarkers.Add(supForF);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    if (removeMarkers != null && removeMarkers.Count > 0)
                                                    {
                                                        // Holds temporary flat meshes made from the distance
                                                        // markers; they exist only for the thumbnail and are
                                                        // disposed in the finally block.
                                                        var markers_only = new List<ViewerObject>();
                                                        try
                                                        {
                                                            foreach (var wayObj in possibleRemoveMarks)
                                                            {
                                                                try
                                                                {
                                                                    // Each distance marker is traced as a path; more
                                                                    // than 3 points are needed to build a 2D contour
                                                                    // mesh from it.
                                                                    var wayForWayObj = new MeshWay(wayObj, default(FeatureLabel), default(FeatureLabel), true, true, null);
                                                                    if (wayForWayObj.Count > 3)
                                                                    {
                                                                        var mesh = MeshFactoryDotNet.CreatePolygonMeshFrom2DContour((Viewer)Scene, wayForWayObj.Points) as ViewerObject;
                                                                        if (mesh != null)
                                                                        {
                                                                            markers_only.Add(mesh);
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        throw new Exception("Could get roughing plane curve");
                                                                    }
                                                                }
                                                                catch (Exception)
                                                                {
                                                                    // A failed marker is skipped so the remaining
                                                                    // previews still get created; the exception only
                                                                    // surfaces when a debugger is attached.
                                                                    if (System.Diagnostics.Debugger.IsAttached) throw;
                                                                }
                                                            }

                                                            // The thumbnail is created for this CNC file, using
                                                            // the temporary meshes and the collected objects to
                                                            // remove.
                                                            var path = MaterialBlockLibraryEntry.CreateThumbnailWithRemoveDistanceMarks(
                                                                true, true, requireNewPreview, true, false,
                                                                this.MaterialBlock,
                                                                markers_only,
                                                                true, removeMarkers, false
                                                                );

                                                            // If we created a file save that we have an update
                                                            if (path != null && File.Exists(path))
                                                            {
                                                                // Success is judged only by the returned path
                                                                // pointing to an existing file.
                                                                thumbnailCreated = true;
                                                            }
                                                        }
                                                        finally
                                                        {
                                                            // Disposed even when thumbnail creation throws, so
                                                            // no temporary mesh is left in the scene.
                                                            foreach (var stuffToDelete in markers_only)
                                                            {
                                                                stuffToDelete.Dispose();
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            if (thumbnailCreated && (this.NestingTriggerMaterialBlockLibraryUpdateDelegate != null))
                                            {
                                                // Lets the owner refresh the block library once,
                                                // after all previews of this refresh were written.
                                                this.NestingTriggerMaterialBlockLibraryUpdateDelegate(this, this.MaterialBlock, false);
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // Preview failures are reported but do not stop the
                                        // refresh or trigger the outer revert.
                                        ErrorReporting.HandleException(new Exception("Nesting.RefreshCNC.CreateCNCPreviewError", e));
                                    }
                                }
                            }
                        }
                    }

                    // Markers are rebuilt only when some reconstruction left a file and markers
                    // are currently shown, so their problems match the new flags.
                    if (changeDone)
                    {
                        if (this._CNCCollisionMarkers != null && this._CNCCollisionMarkers.Count > 0) // Updates the markers automatically
                        {
                            ClearCNCCollisionMarkers();
                            VisualizeCollisionMarkers();
                        }
                    }

                    // Draw again..
                    ((Viewer)Scene).EnforceDrawNow();
                }
            }
            catch (Exception e)
            {
                // Any failure in the refresh reverts the stamped-out material so the block is not
                // left partly stamped.
                ErrorReporting.HandleException(e);
                RemoveReconstructionMaterialFromBlock_Revert();
            }
            finally
            {
                // Raised on every path, including the early returns and after a failure.
                if (OnRefreshIsInCNCFileFlagsDone != null) OnRefreshIsInCNCFileFlagsDone(this, new EventArgs());
                UpdateRenderEffects(); // change shading of cnc file-Coloring direction
            }
        }

        #endregion

        #region private member and methods - OnMouseDownObjectHandling

        /// <summary>
        /// Click handler with an empty body; clicks on 3D objects have no effect here.
        /// </summary>
        private void m_MaterialBlock_OnMouseDownObject(ViewerMouseEventArgs argsMayBeNull)
        {
            // gets invoked, whenever a 3D object is clicked
        }

        #endregion

        #region public Member "RemoveReconstruction" ..

        /// <summary>
        /// Backing delegate is not serialized, as with the refresh event.
        /// </summary>
        [field: NonSerialized]
        public event OnRemoveReconstructionEventHandler OnRemoveReconstruction;

        /// <summary>
        /// Only reconstructions are handled; any other viewer object is ignored. All changes run
        /// inside an UpdateRendereEffectsHolder for this nesting, and the CNC collision markers are
        /// cleared at the end.
        /// </summary>
        public void RemoveReconstruction(ViewerObject obj)
        {
            var rec = obj as Reconstruction;
            if (rec == null) return;

            using (new UpdateRendereEffectsHolder(this))
            {

                // When deleting a stabilizer, reattach its supports to the material block
                if (rec is Stabilizer)
                {
                    var stabilizer = rec as Stabilizer;
                    foreach (var support in stabilizer.Supports)
                    {
                        if (support.FromReconstruction == stabilizer)
                        {
                            if (!(support.ToReconstruction is MaterialBlock))
                            {
                                support.FromReconstruction = this.MaterialBlock;
                            }
                        }
                        else if (support.ToReconstruction == stabilizer)
                        {
                            if (!(support.FromReconstruction is MaterialBlock))
                            {
                                support.ToReconstruction = this.MaterialBlock;
                            }
                        }
                    }

                    // Detach the stabilizer from its implant
                    Reconstruction implant = stabilizer.Reconstruction;
                    // The implant loses its stabilizer link and refreshes its own supports.
                    if (implant != null)
                    {
                        implant.Stabilizer = null;
                        implant.UpdateSupports();
                    }
                }

                // Remove all supports
                foreach (var support in rec.Supports)
                {
                    // Each support of the removed reconstruction is removed through RemoveSupport.
                    RemoveSupport(support);
                }

                // Remove the stabilizer attached to this reconstruction
                if (!(rec is Stabilizer))
                {
                    // A normal reconstruction takes its stabilizer with it through a recursive
                    // call, which runs the stabilizer branch above.
                    var stabilizer = rec.Stabilizer;
                    if (stabilizer != null)
                    {
                        RemoveReconstruction(stabilizer);
                        rec.Stabilizer = null;
                    }
                }

                // Remove the reconstruction from the list, and remember whether it was part of it
                bool removeWasSuccessfull = this.m_Reconstructions.Remove(rec);

                // Axis and distance visualizers are deleted whether or not the reconstruction was
                // in the list.
                rec.DeleteAxisVisualizers();
                rec.DeleteDistanceMarker();

                rec.IsAddedToViewer = false;

                // For a stabilizer both directions of the link are cleared, so neither side keeps
                // pointing at the other.
                if (obj is Stabilizer)
                {
                    // Unlink the stabilizer and its reconstruction
                    var stabilizer = obj as Stabilizer;

                    Reconstruction connectedReconstruction = stabilizer.Reconstruction;

                    if (connectedReconstruction != null)
                    {
                        connectedReconstruction.Stabilizer = null;
                        stabilizer.Reconstruction = null;
                    }
                }

                // Also remove this object from the list of objects that require to update their supports
                if (m_UpdateSupports != null)
                {
                    // Prevents a pending support update for an object that is no longer part of
                    // the nesting.
                    m_UpdateSupports.Remove(rec);
                }

                // If we deleted the req, notify everyone that he was deleted
                if (OnRemoveReconstruction != null) OnRemoveReconstruction(this, rec);

                // Listeners were notified even if the object was not in the list, but written
                // status is only invalidated when something was actually removed; all jobs count
                // as invalid once the nesting is empty.
                if (removeWasSuccessfull)
                {
                    // MARK state flags of current reconstruction as outdated
                    NestingInvalidateWrittenStatus(
                        allJobsInvalidated: m_Reconstructions.Count == 0,  // When all objects are removed from the nesting, then ALL jobs are invalidated
                        onlyPreview: false
                        );
                }

                ClearCNCCollisionMarkers();
            }
        }

        #endregion

        #region Mouse Context Menu Item Callbacks

        /// <summary>
        /// Resolves a context menu sender in order: an ObjectPartInfo itself, a ViewerObject
        /// wrapped in a new ObjectPartInfo, or the Tag of a ToolStripItem. Any other sender or tag
        /// type yields null.
        /// </summary>
        private ObjectPartInfo ContextMenu_Info(object sender)
        {
            if (sender == null) return null; // Invalid parameter!

            var infObjPart = sender as ObjectPartInfo;
            if (infObjPart != null) return infObjPart;

            if (sender is ViewerObject)
            {
                return new ObjectPartInfo(sender as ViewerObject);
            }

            var mItem = sender as ToolStripItem;
            if (mItem != null)
            {
                if (mItem.Tag == null) return null; // Invalid Item!

                if (mItem.Tag is ViewerObject)
                {
                    infObjPart = new ObjectPartInfo(mItem.Tag as ViewerObject);
                }
                else
                {
                    infObjPart = mItem.Tag as ObjectPartInfo;
                }
            }

            return infObjPart; // returns null or the valid-info
        }

        /// <summary>
        /// The menu item's Tag must hold a KeyValuePair of support and percentage; any other Tag
        /// makes the unboxing cast throw.
        /// </summary>
        private void ContextMenu_SupportDisconnectAfterMillingPercentage(object sender, EventArgs args)
        {
            if (sender == null) return; // Invalid parameter!

            var mnu = sender as ToolStripItem;
            if (mnu == null) return; // Invalid parameter!

            var supportPercentage = (KeyValuePair<Support, int>)mnu.Tag;
            Support sup = supportPercentage.Key;
            // A percentage of zero or less, or a nesting where disconnecting is forbidden, sets
            // 100 percent and type No. For example 40 only sets the percentage and leaves the type
            // unchanged.
            if (supportPercentage.Value <= 0 || DisconnectAfterMillingForbidden)
            {
                // No disconnection at all
                sup.DisconnectAfterMillingPercentage = 100;
                sup.DisconnectAfterMillingType = DentalNesting.DisconnectAfterMillingType.No;
            }
            else
            {
                sup.DisconnectAfterMillingPercentage = supportPercentage.Value;
            }

            // Records that the disconnect parameters now come from the user, both on the nesting
            // and on the support.
            DisconnectParamsWhereDefinedByUserReset = false;
            sup.DisconnectParamsWhereDefinedByUserMark();
        }

        #endregion
    }
}
