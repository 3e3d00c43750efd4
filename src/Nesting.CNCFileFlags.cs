/*
 * Works out which reconstructions of the nesting are contained in the CNC files that belong to the
 * current material block, and shows the problems recorded for those files as red markers in the 3D
 * scene. RefreshIsInCNCFileFlags reads or rebuilds each file's ".cncInfo" metadata and sets
 * IsInCNCFile and IsInCNCFileLastFoundFileDuringRefresh on each reconstruction. It can also stamp
 * the milled parts out of the block and regenerate PNG previews. VisualizeCollisionMarkers reads
 * those same two properties to match problems to reconstructions, and the refresh calls it again
 * when flags were cleared while markers were shown. Removing a reconstruction also detaches its
 * supports and stabilizer and clears the markers.
 */
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalGUIHelper;
using DentalHelperLib;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Linq;
using DentalBaseDotNet;
using EnumerableExtensions;
using DentalNesting.CNCFileInformation;
using File = System.IO.File;
using System.Xml.Serialization;
using System.Windows.Forms;


#pragma warning disable CS0618 // Type or member is obsolete

namespace DentalNesting
{
    public partial class Nesting : IDisposable, INesting
    {
        /// <summary>
        /// Rebuilds every CNC problem marker from scratch. For each CNC file whose metadata
        /// mentions a reconstruction of this nesting, it places text, sphere and arrow markers for
        /// the file's recorded problems. It also places markers for implant screw hole depth
        /// deviations at or above the configured limit. Matched reconstructions get the problem
        /// added to their list and are recolored. Markers go into _CNCCollisionMarkers, which is
        /// created lazily, and a warning notification summarizes the deviations.
        /// </summary>
        public void VisualizeCollisionMarkers()
        {
            // Markers from a previous call are removed first, so repeated calls never stack
            // duplicates.
            ClearCNCCollisionMarkers();

            // Without a material block there are no CNC file names to look up, so only the
            // clearing above takes effect.
            if (MaterialBlock == null)
            {
                return;
            }

            bool checkCollision = ApplicationSettings.NestingVisualizeCNCToolPathCollisionProblems;
            bool checkAngulation = ApplicationSettings.NestingVisualizeCNCToolPathImplantScrewHoleDepthDeviationProblems;
            // Limit for the implant deviation check, taken from the nesting parameters or their
            // default.
            double checkAngulationMax = GetNestingParameterOrDefault(NestingParam.NestingVisualizeCNCToolPathImplantScrewHoleDepthDeviationProblemMaxLimit);

            // The negated comparison also disables the check when the limit is NaN. A limit of
            // exactly 1000 disables it, while 999.9 keeps it active.
            if (checkAngulation && !(checkAngulationMax < 1000))
            {
                checkAngulation = false; // disable if really large
            }

            // With both checks off, nothing is drawn after the clear.
            if (!checkCollision && !checkAngulation)
            {
                return;
            }

            try
            {
                Dictionary<String, CNCFileInformation.Information> cNCFilesAndInfos = new Dictionary<String, CNCFileInformation.Information>();
                // Fills the dictionary with the CNC file names found for this block, each mapped
                // to its parsed metadata. The lookup is limited to the machine descriptors chosen
                // for visualization.
                CNCFileInformation.Information.FindCNCFileNames(MaterialBlock.FileName, MaterialBlock.MaterialBlockID, MaterialBlock.MaterialDescriptor, cNCFilesAndInfos, null, VisualizeCNCMachineDescriptors);

                // Collects the zoom targets of every file, so all problems can be framed together
                // after each file.
                List<ViewerObject> zoomToCollisionObjects = new List<ViewerObject>();

                // Accumulates the deviation summaries of all files for the single notification at
                // the end.
                String cncProblemString = "";

                foreach (String CNCFileName in cNCFilesAndInfos.Keys)
                {
                    CNCFileInformation.Information info = cNCFilesAndInfos[CNCFileName];

                    // Skips files without metadata and files that mention none of this nesting's
                    // reconstructions.
                    if (info != null && this.Reconstructions.Exists(rec => info.ContainsReconstruction(rec)))
                    {
                        // Only reconstructions that the last refresh flagged and assigned to this
                        // exact file take part in the matching and averaging below.
                        List<Reconstruction> recTriangleIntersections = new List<Reconstruction>(this.Reconstructions.Where(r => r.IsInCNCFile.GetValueOrDefault(false) && ArePathsEqual(r.IsInCNCFileLastFoundFileDuringRefresh, CNCFileName)));
                        // Collision markers are drawn only when collision visualization is enabled
                        // and the metadata lists at least one problem.
                        if (checkCollision && info != null && info.Problems != null && info.Problems.Count > 0)
                        {

                            if (_CNCCollisionMarkers == null)
                            {
                                _CNCCollisionMarkers = new List<ViewerObject>();
                            }

                            // Zoom targets for this file's collision problems. The list is not
                            // reset between problems, so each zoom also frames the earlier
                            // problems of the same file.
                            List<ViewerObject> zoomObjects = new List<ViewerObject>();

                            foreach (var collision in info.Problems)
                            {
                                // Sum and count of the locations of the reconstructions matched by
                                // GUID, used when the problem has no usable collision point.
                                Vec3 middle = Vec3.Zero;
                                int middleCount = 0;

                                Vec3 collisionPoint;

                                foreach (Reconstruction rec in recTriangleIntersections)
                                {
                                    // A problem is attached to a reconstruction only when the
                                    // nesting construction GUIDs match.
                                    if (rec.NestingConstructionGUID == collision.NestingConstructionGUID)
                                    {
                                        middle += rec.Location;
                                        middleCount++;

                                        zoomObjects.Add(rec);
                                        // The label sits 2 units above the reconstruction's
                                        // location projected onto its bounding box plane normal to
                                        // Z, so it stays above the part.
                                        ViewerObject textMarker = Scene.AddTextMarker(rec.BoundingBox.GetPlane(Vec3.AxisZ).projectPoint(rec.Location) + Vec3.AxisZ * 2, ConfigBase.Translation["CNCProblemOccured"] + " : " + collision.TypeTranslated, 2, Color.Red);
                                        _CNCCollisionMarkers.Add(textMarker);
                                        zoomObjects.Add(textMarker);

                                        // The problem list is created lazily, and problems are
                                        // appended, not replaced, so UpdateNestingColors sees
                                        // every problem of the reconstruction.
                                        if (rec.CNCFileInformationProblems == null)
                                        {
                                            rec.CNCFileInformationProblems = new List<Problem>();
                                        }
                                        rec.CNCFileInformationProblems.Add(collision);
                                        rec.UpdateNestingColors();
                                    }
                                }

                                // Example: two matched reconstructions at (0,0,0) and (10,0,0)
                                // give a middle of (5,0,0).
                                if (middleCount > 0)
                                {
                                    middle /= middleCount;
                                }
                                else
                                {
                                    // Show material block with text marker of collision 
                                    ViewerObject textMarker = Scene.AddTextMarker((MaterialBlock != null ? MaterialBlock.BoundingBox.GetPlane(Vec3.AxisZ).projectPoint(MaterialBlock.Location) : Vec3.AxisZ * 30), ConfigBase.Translation["CNCProblemOccured"] + " : " + collision.ToString(ApplicationSettings.NestingCNCProblemShowDetailStringIn3D), 2, Color.Red);
                                    // No reconstruction matched, so the problem is labelled on the
                                    // material block itself, or at 30 units above the origin when
                                    // the block is gone.
                                    _CNCCollisionMarkers.Add(textMarker);
                                }

                                collisionPoint = collision.CollisionPoint;

                                // A finite collision point gets a small red sphere and a label 5
                                // units above it.
                                if (!collisionPoint.isNaN_Or_Infinity)
                                {
                                    ViewerObject collisionMarker = Scene.AddSphereMarker(collisionPoint, 0.03, Color.Red);
                                    // SerializationDisabled keeps these temporary markers out of
                                    // saved scenes.
                                    collisionMarker.Lighting = true; // material properties: ambient color flips when loading scene without lighting
                                    collisionMarker.SerializationDisabled = true;
                                    _CNCCollisionMarkers.Add(collisionMarker);

                                    ViewerObject textMarker = Scene.AddTextMarker(collisionPoint + Vec3.AxisZ * 5, collision.ToString(), 1, Color.Red);
                                    _CNCCollisionMarkers.Add(textMarker);

                                    zoomObjects.Add(collisionMarker);
                                    zoomObjects.Add(textMarker);
                                }
                                else
                                {
                                    // Without a valid point, the arrow below is anchored at the
                                    // averaged reconstruction location, or at the origin when
                                    // nothing matched.
                                    collisionPoint = middleCount == 0 ? Vec3.Zero : middle;
                                }

                                // A vertical arrow shows the Z range of the problem at the X/Y of
                                // the anchor point, but only when both bounds are numbers and they
                                // differ.
                                if (!Double.IsNaN(collision.Zmin) && !Double.IsNaN(collision.Zmax))
                                {
                                    if (collision.Zmin != collision.Zmax)
                                    {
                                        // Copies are taken so that setting z does not change
                                        // collisionPoint, which both arrow ends start from.
                                        Vec3 cpZminPos = Vec3.Copy(collisionPoint);
                                        cpZminPos.z = collision.Zmin;

                                        Vec3 cpZmaxPos = Vec3.Copy(collisionPoint);
                                        cpZmaxPos.z = collision.Zmax;

                                        ViewerObject collisionMarkerRange = Scene.AddArrowMarker(cpZminPos, cpZmaxPos, Color.Red);
                                        collisionMarkerRange.Lighting = true; // material properties: ambient color flips when loading scene without lighting
                                        collisionMarkerRange.SerializationDisabled = true;
                                        _CNCCollisionMarkers.Add(collisionMarkerRange);
                                        zoomObjects.Add(collisionMarkerRange);
                                    }
                                }

                                // Zooms to the collected objects and forces an immediate redraw
                                // after each problem, so the problems are shown one after another.
                                if (zoomObjects != null && zoomObjects.Count > 0)
                                {
                                    Scene.ZoomToObjects(zoomObjects);
                                    Scene.EnforceDrawNow();
                                    // Pauses the calling thread for 150 ms per shown problem, so
                                    // ten problems add 1.5 seconds.
                                    System.Threading.Thread.Sleep(150);  // Add a delay here so the user can see what's going on.

                                    // Keeps this file's targets for the combined zoom after the
                                    // file.
                                    zoomToCollisionObjects.AddRange(zoomObjects);
                                }
                            }
                        }

                        // check implant deviation error
                        if (checkAngulation && info != null && info.Constructions != null)
                        {
                            // Zoom targets for the deviation problems of this file. The list is
                            // shared across all constructions and implants of the file.
                            List<ViewerObject> zoomObjects = new List<ViewerObject>();

                            // The metadata builds its own text for deviations at the limit, which
                            // is added to the notification text when it is not blank.
                            String cncProblemStringCNC = info.CreateCNCProblemStringForImplantScrewHoleDepthDeviationProblems(checkAngulationMax);
                            if (!String.IsNullOrWhiteSpace(cncProblemStringCNC))
                            {
                                cncProblemString = cncProblemString + cncProblemStringCNC + Environment.NewLine;
                            }

                            foreach (var construction in info.Constructions)
                            {
                                // Constructions without implant information are skipped.
                                if (!construction.ImplantInfos.IsNullOrEmpty())
                                {
                                    foreach (var implantInfo in construction.ImplantInfos)
                                    {
                                        // Flags an implant whose maximum deviation is not below
                                        // the limit, so it is flagged when the value equals the
                                        // limit or is NaN. With a limit of 0.5, a deviation of 0.5
                                        // is flagged and 0.49 is not. A center point is required
                                        // because it becomes the problem position.
                                        if (implantInfo.Deviation != null && !(implantInfo.Deviation.max_deviation < checkAngulationMax) && implantInfo.CenterPoint != null)
                                        {
                                            // Builds a Problem from the construction's
                                            // calculation, block file and nesting matrix, so it
                                            // can be shown by the same marker steps as a
                                            // collision.
                                            Problem collision = new Problem();
                                            collision.CalculationID = construction.CalculationID;
                                            collision.MaterialLibraryBlockFile_NID = construction.MaterialLibraryBlockFile_NID;
                                            collision.NestingMatrix = construction.NestingMatrix;
                                            collision.X = implantInfo.CenterPoint.Value.x;
                                            collision.Y = implantInfo.CenterPoint.Value.y;
                                            collision.Z = implantInfo.CenterPoint.Value.z;
                                            collision.Type = ProblemType.ImplantScrewHoleDepthDeviation;
                                            // Stores the deviation in Zmax, which the arrow step
                                            // below uses as the upper Z bound when Zmin is a
                                            // different number.
                                            collision.Zmax = implantInfo.Deviation.max_deviation;

                                            if (_CNCCollisionMarkers == null)
                                            {
                                                _CNCCollisionMarkers = new List<ViewerObject>();
                                            }

                                            // From here on, the marker steps are the same as for
                                            // collisions: GUID matching, averaging, block fallback
                                            // label, sphere, Z-range arrow and zoom.
                                            Vec3 middle = Vec3.Zero;
                                            int middleCount = 0;

                                            Vec3 collisionPoint;

                                            foreach (Reconstruction rec in recTriangleIntersections)
                                            {
                                                if (rec.NestingConstructionGUID == collision.NestingConstructionGUID)
                                                {
                                                    middle += rec.Location;
                                                    middleCount++;

                                                    zoomObjects.Add(rec);
                                                    ViewerObject textMarker = Scene.AddTextMarker(rec.BoundingBox.GetPlane(Vec3.AxisZ).projectPoint(rec.Location) + Vec3.AxisZ * 2, ConfigBase.Translation["CNCProblemOccured"] + " : " + collision.TypeTranslated, 2, Color.Red);
                                                    _CNCCollisionMarkers.Add(textMarker);
                                                    zoomObjects.Add(textMarker);

                                                    if (rec.CNCFileInformationProblems == null)
                                                    {
                                                        rec.CNCFileInformationProblems = new List<Problem>();
                                                    }
                                                    rec.CNCFileInformationProblems.Add(collision);
                                                    rec.UpdateNestingColors();
                                                }
                                            }

                                            if (middleCount > 0)
                                            {
                                                middle /= middleCount;
                                            }
                                            else
                                            {
                                                // Show material block with text marker of collision 
                                                ViewerObject textMarker = Scene.AddTextMarker((MaterialBlock != null ? MaterialBlock.BoundingBox.GetPlane(Vec3.AxisZ).projectPoint(MaterialBlock.Location) : Vec3.AxisZ * 30), ConfigBase.Translation["CNCProblemOccured"] + " : " + collision.ToString(ApplicationSettings.NestingCNCProblemShowDetailStringIn3D), 2, Color.Red);
                                                _CNCCollisionMarkers.Add(textMarker);
                                            }

                                            // The collision point is whatever the Problem derives
                                            // from the X, Y and Z set above.
                                            collisionPoint = collision.CollisionPoint;

                                            if (!collisionPoint.isNaN_Or_Infinity)
                                            {
                                                ViewerObject collisionMarker = Scene.AddSphereMarker(collisionPoint, 0.03, Color.Red);
                                                collisionMarker.Lighting = true; // material properties: ambient color flips when loading scene without lighting
                                                collisionMarker.SerializationDisabled = true;
                                                _CNCCollisionMarkers.Add(collisionMarker);

                                                ViewerObject textMarker = Scene.AddTextMarker(collisionPoint + Vec3.AxisZ * 5, collision.ToString(), 1, Color.Red);
                                                _CNCCollisionMarkers.Add(textMarker);

                                                zoomObjects.Add(collisionMarker);
                                                zoomObjects.Add(textMarker);
                                            }
                                            else
                                            {
                                                collisionPoint = middleCount == 0 ? Vec3.Zero : middle;
                                            }

                                            if (!Double.IsNaN(collision.Zmin) && !Double.IsNaN(collision.Zmax))
                                            {
                                                if (collision.Zmin != collision.Zmax)
                                                {
                                                    Vec3 cpZminPos = Vec3.Copy(collisionPoint);
                                                    cpZminPos.z = collision.Zmin;

                                                    Vec3 cpZmaxPos = Vec3.Copy(collisionPoint);
                                                    cpZmaxPos.z = collision.Zmax;

                                                    ViewerObject collisionMarkerRange = Scene.AddArrowMarker(cpZminPos, cpZmaxPos, Color.Red);
                                                    collisionMarkerRange.Lighting = true; // material properties: ambient color flips when loading scene without lighting
                                                    collisionMarkerRange.SerializationDisabled = true;
                                                    _CNCCollisionMarkers.Add(collisionMarkerRange);
                                                    zoomObjects.Add(collisionMarkerRange);
                                                }
                                            }

                                            // Each flagged implant is zoomed and shown for 150 ms
                                            // like a collision.
                                            if (zoomObjects != null && zoomObjects.Count > 0)
                                            {
                                                // problem handling:
                                                Scene.ZoomToObjects(zoomObjects);
                                                Scene.EnforceDrawNow();
                                                System.Threading.Thread.Sleep(150);  // Add a delay here so the user can see what's going on.

                                                zoomToCollisionObjects.AddRange(zoomObjects);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // After each file, the view frames all problems collected so far,
                        // including those of earlier files.
                        if (zoomToCollisionObjects != null && zoomToCollisionObjects.Count > 0)
                        {
                            Scene.ZoomToObjects(zoomToCollisionObjects);
                            Scene.EnforceDrawNow();
                        }
                    }
                }

                // Shows a warning notification only when some file reported deviation text.
                // Temporary hidden nestings skip both the report and the notification.
                if (!String.IsNullOrWhiteSpace(cncProblemString) && 
                    !this.IsTemporaryHiddenNesting) // no error reporting in design mode
                {
                    // Records the summary as a session event before showing the warning.
                    ErrorReporting.AddSessionEvent("NestingCNCProblemImplantScrewHoleDepthDeviationLimitReachedNotification(" + cncProblemString + ")");
                    DentalGUIHelper.ExoNotification.Show(cncProblemString, ConfigBase.Translation["NestingCNCProblemImplantScrewHoleDepthDeviationLimitReachedNotificationTitle"], MessageBoxImage.Warning, true);

                }

            }
            catch (Exception ex)
            {
                // Failures are reported without rethrowing, so markers placed before the failure
                // stay in the scene.
                ErrorReporting.HandleException(new Exception("VisualizeCollisionMarkers error", ex), false);
            }
        }


        /// <summary>
        /// The field target keeps the event's delegate backing field out of serialization.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler OnRefreshIsInCNCFileFlagsDone;

        /// <summary>
        /// Runs the refresh but skips it for temporary hidden nestings.
        /// </summary>
        public void RefreshIsInCNCFileFlags()
        {
            RefreshIsInCNCFileFlags(false);
        }

        /// <summary>
        /// Recomputes IsInCNCFile for every reconstruction from the CNC files found next to the
        /// material block file. It rewrites stale ".cncInfo" metadata and clears flags of
        /// reconstructions no longer found. It can also stamp the found parts out of the block,
        /// create missing previews and redraw the problem markers. The finally block raises
        /// OnRefreshIsInCNCFileFlagsDone and updates render effects on every exit, including the
        /// early returns.
        /// </summary>
        public void RefreshIsInCNCFileFlags(bool evenIfNestingIsTemporary)
        {
            try
            {
                // Temporary hidden nestings are skipped unless the caller forces the refresh. The
                // completion event still fires through finally.
                if (!evenIfNestingIsTemporary)
                {
                    if (IsTemporaryHiddenNesting)
                    {
                        return;
                    }
                }

                bool bHadCollisions;

                // Works on a local copy of the block reference for the whole refresh.
                var materialBlock = MaterialBlock;
                if (materialBlock == null)
                {
                    // Without a block, no reconstruction can be in a CNC file, so all flags are
                    // turned off. The recorded file names are left untouched.
                    foreach (var r in Reconstructions)
                    {
                        if (r.IsInCNCFile.GetValueOrDefault(false))
                        {
                            r.IsInCNCFile = false;
                        }
                    }
                    return;
                }

                // Set when a flag is removed, to trigger redrawing the problem markers at the end.
                bHadCollisions = false;

                // The holder spans the whole refresh and is released even when an exception is
                // thrown.
                using (new HourGlassHolder())
                {
                    // Snapshot of the state before the refresh. A flagged reconstruction maps to
                    // null; an unflagged one maps to its last found file, or to "" if there is
                    // none. Every reconstruction present at the start gets an entry.
                    Dictionary<Reconstruction, String> oldIsInCNCFileLastFoundFileDuringRefresh = new Dictionary<Reconstruction, string>();
                    foreach (var rec in Reconstructions)
                    {
                        oldIsInCNCFileLastFoundFileDuringRefresh[rec] = rec.IsInCNCFile.GetValueOrDefault(false) ? null : (rec.IsInCNCFileLastFoundFileDuringRefresh==null ? "" : rec.IsInCNCFileLastFoundFileDuringRefresh);
                    }

                    {

                        {

                            // Maps each reconstruction found in any CNC file to that file.
                            // Reconstructions missing from it are cleared below.
                            Dictionary<Reconstruction, String> recList = new Dictionary<Reconstruction, string>();

                            String filename = materialBlock.FileName;
                            // The CNC file search runs only when the material block's file exists
                            // on disk.
                            if (filename != null && File.Exists(filename))
                            {
                                Dictionary<String, CNCFileInformation.Information> cNCFilesAndInfos = new Dictionary<String, CNCFileInformation.Information>();

                                // Iterates the CNC file names found for this block, restricted to
                                // the visualized machine descriptors, while the dictionary
                                // receives the metadata parsed for each name.
                                foreach (String cNCFileName in CNCFileInformation.Information.FindCNCFileNames(filename, materialBlock.MaterialBlockID, materialBlock.MaterialDescriptor, cNCFilesAndInfos, null, VisualizeCNCMachineDescriptors))
                                {

                                    // Names whose file no longer exists are skipped.
                                    if (File.Exists(cNCFileName))
                                    {
                                        // The metadata file sits next to the CNC file with the
                                        // same name and the extension ".cncInfo".
                                        String metainfoName = Path.ChangeExtension(cNCFileName, ".cncInfo");

                                        CNCFileInformation.Information info = cNCFilesAndInfos[cNCFileName];

                                        // Metadata is rebuilt when it is missing or its write time
                                        // differs from the CNC file's by more than 60 seconds in
                                        // either direction. A 90-second gap rebuilds it, a
                                        // 30-second gap does not.
                                        if (!File.Exists(metainfoName) ||
                                            Math.Abs((File.GetLastWriteTimeUtc(metainfoName) - File.GetLastWriteTimeUtc(cNCFileName)).TotalSeconds) > 60) // 60s
                                        {
                                            // The rebuilt metadata describes the current block,
                                            // its material, its holder and the CNC file's write
                                            // time, using the current machine descriptor.
                                            info = new CNCFileInformation.Information(CurrentMachineDescriptor);
                                            info.Blank.SetBlank(materialBlock);
                                            info.GUIDMaterial = materialBlock.MaterialBlockMaterialGuid;
                                            info.BlankHolder.SetBlankHolder(materialBlock);
                                            info.File.SetFile(File.GetLastWriteTime(cNCFileName));

                                            foreach (Reconstruction r in Reconstructions)
                                            {
                                                // A reconstruction counts as written when its
                                                // written-file ID is zero or more. All such
                                                // reconstructions are added, for each CNC file that
                                                // is rebuilt.
                                                if (r._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile >= 0)  // only add those that are actually in this file
                                                {
                                                    info.AddConstruction(r, null, CurrentMachineDescriptor, null, r._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile, 0, true);
                                                }
                                            }

                                            // A failed save is ignored. The info built in memory
                                            // is still used for the matching below.
                                            try
                                            {
                                                info.SaveToFile(metainfoName, cNCFileName, CurrentMachineDescriptor);
                                            }
                                            catch (Exception)
                                            {
                                                // do nothing
                                            }
                                        }



                                        {
                                            // The metadata finds the nesting reconstructions
                                            // written to this CNC file. A null result becomes an
                                            // empty list when metadata exists.
                                            List<Reconstruction> l = info == null ? null : info.FindReconstructionsInNestingThatWasJustWrittenToTheCorrespondingFile(this);
                                            if (l == null)
                                            {
                                                l = new List<Reconstruction>();
                                                // Without any metadata, every reconstruction with a
                                                // written-file ID of zero or more is assumed to be
                                                // in this file.
                                                if (info == null)
                                                {
                                                    // not found -> backward compatibility
                                                    foreach (Reconstruction r in Reconstructions)
                                                    {
                                                        if (r._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile >= 0)
                                                        {
                                                            l.Add(r);
                                                        }
                                                    }
                                                }
                                            }


                                            foreach (Reconstruction rec in l)
                                            {
                                                String cncFileNotUsedInIncrementalMode = null;
                                                // The flag and file are set unless the
                                                // reconstruction was unflagged before the refresh
                                                // and its recorded file equals this one. Example: a
                                                // part that was unflagged after being found in
                                                // "a.cnc" stays unflagged when found in "a.cnc"
                                                // again, but is flagged when found in "b.cnc".
                                                if (!oldIsInCNCFileLastFoundFileDuringRefresh.TryGetValue(rec, out cncFileNotUsedInIncrementalMode) || cncFileNotUsedInIncrementalMode == null || cncFileNotUsedInIncrementalMode != cNCFileName) // this has the side effect that multiple CNC files for the same reconstruction will be rewritten all the time
                                                {
                                                    rec.IsInCNCFile = true;
                                                    rec.IsInCNCFileLastFoundFileDuringRefresh = cNCFileName;
                                                }

                                                // Recorded even when the flag was not set, so the
                                                // clearing step below leaves such reconstructions
                                                // alone.
                                                recList[rec] = cNCFileName;
                                            }
                                        }

                                    }
                                }
                            }


                            // clear old
                            foreach (var r in Reconstructions)
                            {
                                // Reconstructions found in no CNC file lose their flag and file
                                // name.
                                if (!recList.ContainsKey(r))
                                {
                                    // Since the snapshot holds every reconstruction present at the
                                    // start, this applies to each of them that was not found in a
                                    // file.
                                    if (oldIsInCNCFileLastFoundFileDuringRefresh.ContainsKey(r) || r.IsInCNCFile.GetValueOrDefault(false)) // only set to false when required
                                    {
                                        r.IsInCNCFile = false;
                                        r.IsInCNCFileLastFoundFileDuringRefresh = null;
                                        // The empty space around the material is clamped back into
                                        // its allowed range once the part is no longer in a CNC
                                        // file.
                                        r.ClampMaterialEmptySpaceToAllowedRange();

                                        // Marks that the problem markers have to be redrawn.
                                        bHadCollisions = true; // also need update because removed from cnc file!
                                    }
                                }
                            }

                            // Stamping the CNC parts out of the block only runs when this
                            // visualization setting is on.
                            if (ApplicationSettings.NestingVisualizeFilesInCNCByStampOut)
                            {
                                // The set of reconstructions that are flagged after the update
                                // above.
                                HashSet<Reconstruction> recInCNCFiles = new HashSet<Reconstruction>(Reconstructions.Where(rec => rec.IsInCNCFile.GetValueOrDefault(false)));
                                bool bHasRevertChangeDone = false;
                                // m_ReconstructionsStampedOutSinceLastRevert maps each stamped-out
                                // reconstruction to the nesting matrix it had at stamping time.
                                if (m_ReconstructionsStampedOutSinceLastRevert != null)
                                {
                                    foreach (var kvp in m_ReconstructionsStampedOutSinceLastRevert)
                                    {
                                        // A full revert is needed when any stamped-out part was
                                        // disposed, is no longer in a CNC file, or was moved since
                                        // stamping.
                                        if (kvp.Key.IsDisposedViewerObject || !recInCNCFiles.Contains(kvp.Key) || !kvp.Key.NestingMatrixEquals(kvp.Value))
                                        {
                                            bHasRevertChangeDone = true;
                                            break;
                                        }
                                    }
                                }
                                List<Reconstruction> recsToStampOut = new List<Reconstruction>();
                                if (bHasRevertChangeDone)
                                {
                                    // Undoes all earlier stamping so that every flagged
                                    // reconstruction can be stamped again from a clean block.
                                    RemoveReconstructionMaterialFromBlock_Revert();

                                    recsToStampOut = new List<Reconstruction>(recInCNCFiles);
                                }
                                else
                                {
                                    // Without a revert, only reconstructions that were never
                                    // stamped or whose nesting matrix changed are stamped out.
                                    foreach (Reconstruction rec in recInCNCFiles)
                                    {
                                        if (m_ReconstructionsStampedOutSinceLastRevert == null || !m_ReconstructionsStampedOutSinceLastRevert.ContainsKey(rec) || !rec.NestingMatrixEquals(m_ReconstructionsStampedOutSinceLastRevert[rec]))
                                        {
                                            recsToStampOut.Add(rec);
                                        }
                                    }
                                }



                                // Material is removed only when removal is enabled, there is
                                // something to stamp, and either removal with a support holder is
                                // allowed or the block has no support holder area.
                                if (recsToStampOut != null && recsToStampOut.Count > 0 && ApplicationSettings.NestingRemoveMaterialFromBlockOfReconstructionsInCNCFiles)
                                {
                                    if (ApplicationSettings.NestingRemoveMaterialFromBlockOfReconstructionsInCNCFilesWithSupportHolder || this.MaterialBlockSupportHolderArea == null)
                                    {
                                        RemoveReconstructionMaterialFromBlock(false, recsToStampOut, false, false, true);
                                        // Previews are created only when this setting is on, and
                                        // only after the stamping.
                                        if (ApplicationSettings.NestingRefreshCNCCreatesMissingPreviews)
                                        {
                                            try
                                            {
                                                // Unique CNC files of flagged reconstructions whose
                                                // PNG preview, named after the CNC file plus ".png",
                                                // is missing or has a different write time than the
                                                // CNC file.
                                                List<string> createPreviewForCNCFiles = new List<string>();
                                                foreach (var rec in recInCNCFiles)
                                                {
                                                    String cNCFileName = rec.IsInCNCFileLastFoundFileDuringRefresh;
                                                    if (cNCFileName != null && File.Exists(cNCFileName))
                                                    {
                                                        String jpgName = cNCFileName + ".png";
                                                        if (!File.Exists(jpgName) || File.GetLastWriteTime(jpgName) != File.GetLastWriteTime(cNCFileName))
                                                        {
                                                            if (!createPreviewForCNCFiles.Contains(cNCFileName))
                                                            {
                                                                createPreviewForCNCFiles.Add(cNCFileName);
                                                            }
                                                        }
                                                    }
                                                }

                                                // Each listed file is checked again before its
                                                // thumbnail is rendered.
                                                if (createPreviewForCNCFiles.Count > 0)
                                                {
                                                    bool bDataChanged = false;

                                                    foreach (string cNCFileName in createPreviewForCNCFiles)
                                                    {
                                                        String jpgName = cNCFileName + ".png";
                                                        if (!File.Exists(jpgName) || File.GetLastWriteTime(jpgName) != File.GetLastWriteTime(cNCFileName))
                                                        {
                                                            List<ViewerObject> recsNeedingUpdate = new List<ViewerObject>();
                                                            List<ViewerObject> nestingObjectsForThumbnailUpdate = new List<ViewerObject>();
                                                            // Collects the reconstructions, their stabilizers
                                                            // and their supports that belong to this CNC file,
                                                            // without duplicates. Their distance markers are
                                                            // kept for the contour step.
                                                            foreach (var rec in recInCNCFiles)
                                                            {
                                                                if (ArePathsEqual(cNCFileName, rec.IsInCNCFileLastFoundFileDuringRefresh))
                                                                {
                                                                    if (!recsNeedingUpdate.Contains(rec))
                                                                    {
                                                                        recsNeedingUpdate.Add(rec);
                                                                        // Switches the distance marker state off before the
                                                                        // thumbnail is rendered.
                                                                        rec.UpdateDistanceMarkerState(false); // IsInCNCFolder = false
                                                                        if (rec.DistanceMarker != null)
                                                                        {
                                                                            nestingObjectsForThumbnailUpdate.Add(rec.DistanceMarker);
                                                                        }
                                                                    }

                                                                    if (rec.Stabilizer != null && !recsNeedingUpdate.Contains(rec.Stabilizer))
                                                                    {
                                                                        recsNeedingUpdate.Add(rec.Stabilizer);
                                                                        rec.Stabilizer.UpdateDistanceMarkerState(false); // IsInCNCFolder = false
                                                                        if (rec.Stabilizer.DistanceMarker != null)
                                                                        {
                                                                            nestingObjectsForThumbnailUpdate.Add(rec.Stabilizer.DistanceMarker);
                                                                        }
                                                                    }

                                                                    // Supports are added for the thumbnail but get no
                                                                    // distance marker handling.
                                                                    foreach (var support in rec.Supports)
                                                                    {
                                                                        if (!recsNeedingUpdate.Contains(support))
                                                                        {
                                                                            recsNeedingUpdate.Add(support);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            if (recsNeedingUpdate != null && recsNeedingUpdate.Count > 0)
                                                            {
                                                                // Temporary polygon meshes built from distance
                                                                // marker contours. They are passed to the thumbnail
                                                                // call and disposed in finally.
                                                                List<ViewerObject> moreAndSwapObjects = new List<ViewerObject>();
                                                                try
                                                                {
                                                                    foreach (ViewerObject nestingObjectForThumbnailUpdate in nestingObjectsForThumbnailUpdate)
                                                                    {
                                                                        try
                                                                        {

                                                                            // Traces the outline of the distance marker mesh.
                                                                            // Fewer than four points counts as a failure.
                                                                            MeshWay path = new MeshWay(nestingObjectForThumbnailUpdate, FeatureLabel.NONE, FeatureLabel.NONE, true);
                                                                            if (path.Count > 3)
                                                                            {
                                                                                ViewerObject poly = MeshFactoryDotNet.CreatePolygonMeshFrom2DContour(Scene, path.Points);
                                                                                if (poly != null)
                                                                                {
                                                                                    moreAndSwapObjects.Add(poly);
                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                // The exception is caught right below, so a missing
                                                                                // contour only skips this marker.
                                                                                throw new Exception("Could get roughing plane curve");
                                                                            }
                                                                        }
                                                                        catch (Exception)
                                                                        {
                                                                            // Contour failures are rethrown only with a debugger
                                                                            // attached. Otherwise the thumbnail is made without
                                                                            // that polygon.
                                                                            if (Debugger.IsAttached)
                                                                            {
                                                                                throw;
                                                                            }
                                                                        }
                                                                    }

                                                                    // Renders the preview for this CNC file from the
                                                                    // block, the extra polygons and the collected
                                                                    // objects. An existing file at the returned path
                                                                    // marks the library data as changed.
                                                                    string jpegname = MaterialBlockLibraryEntry.CreateThumbnailWithRemoveDistanceMarks(true, true, cNCFileName, true, false, MaterialBlock, moreAndSwapObjects, true, recsNeedingUpdate, false);
                                                                    if (jpegname != null && File.Exists(jpegname))
                                                                    {
                                                                        bDataChanged = true;
                                                                    }
                                                                }
                                                                finally
                                                                {
                                                                    // Disposes the temporary polygons even when
                                                                    // thumbnail creation throws.
                                                                    foreach (var vobj in moreAndSwapObjects)
                                                                    {
                                                                        vobj.Dispose();
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }

                                                    // reload preview
                                                    if (bDataChanged && NestingTriggerMaterialBlockLibraryUpdateDelegate != null)
                                                    {
                                                        // The material block library is asked to reload
                                                        // once, after all previews have been written.
                                                        NestingTriggerMaterialBlockLibraryUpdateDelegate.Invoke(this, this.MaterialBlock, false);
                                                    }
                                                }

                                            }
                                            catch (Exception ex)
                                            {
                                                // Preview failures are reported separately and do
                                                // not stop the rest of the refresh.
                                                ErrorReporting.HandleException(new Exception("Nesting.RefreshCNC.CreateCNCPreviewError", ex), false);
                                            }
                                        }
                                    }
                                }
                            }

                            // Markers are redrawn only if they were showing, so that removed parts
                            // lose their problem labels. Otherwise nothing is drawn.
                            if (bHadCollisions)
                            {
                                if (_CNCCollisionMarkers != null && _CNCCollisionMarkers.Count > 0)
                                {
                                    ClearCNCCollisionMarkers();
                                    VisualizeCollisionMarkers();
                                }
                            }

                            // Forces a redraw so the new flags and stamping become visible right
                            // away.
                            Scene.EnforceDrawNow();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure is reported. All stamping is then reverted so the block is not
                // left partly stamped.
                ErrorReporting.HandleException(ex, false);
                RemoveReconstructionMaterialFromBlock_Revert();
            }
            finally
            {
                // Raised on every exit, including the early returns, after an error and when the
                // nesting is skipped.
                if (OnRefreshIsInCNCFileFlagsDone != null)
                {
                    OnRefreshIsInCNCFileFlagsDone(this, new EventArgs());
                }
                // Runs last so render effects reflect the final flags and block state.
                UpdateRenderEffects(); // also update cnc paths (material block stuff)
            }

        }


        /// <summary>
        /// The handler body is empty, so a mouse-down on the block does nothing here.
        /// </summary>
        void m_MaterialBlock_OnMouseDownObject(ViewerMouseEventArgs argsMayBeNull)
        { // called only when nesting not hidden
        }


        #region Reconstruction

        // will remove from all items in _Supports
        [field: NonSerialized]
        public event OnRemoveReconstructionEventHandler OnRemoveReconstruction;

        /// <summary>
        /// Detaches a reconstruction from the nesting. For a stabilizer, it redirects the support
        /// endpoints that point at it to the material block. It removes the reconstruction's
        /// supports and any stabilizer of its own, then removes it from m_Reconstructions and
        /// deletes its helper visuals. Objects that are not reconstructions are ignored. The
        /// written status is invalidated only when the list actually contained the item, and the
        /// CNC problem markers are always cleared.
        /// </summary>
        public void RemoveReconstruction(ViewerObject obj)
        {
            Reconstruction rec = obj as Reconstruction;
            if (rec == null)
            {
                return;
            }

            using (new UpdateRendereEffectsHolder(this))
            {
                // When the stabilizer is removed, any support connected to it is repointed at the
                // material block, unless its other end already is the block.
                if (rec is Stabilizer) // remove reconstruction from canvas of a stabilizer
                {
                    Stabilizer stab = (rec as Stabilizer);
                    foreach (Support support in stab.Supports)
                    {
                        if (support.FromReconstruction == stab)
                        {
                            if (!(support.ToReconstruction is MaterialBlock))
                            {
                                support.FromReconstruction = MaterialBlock;
                            }
                        }
                        else if (support.ToReconstruction == stab)
                        {
                            if (!(support.FromReconstruction is MaterialBlock))
                            {
                                support.ToReconstruction = MaterialBlock;
                            }
                        }

                    }

                    // The owning reconstruction drops its stabilizer reference and rebuilds its
                    // supports without it.
                    Reconstruction recOfStab = stab.Reconstruction;
                    if (recOfStab != null)
                    {
                        recOfStab.Stabilizer = null;
                        recOfStab.UpdateSupports();
                    }
                }

                // remove parts of the element
                foreach (Support support in rec.Supports)
                {
                    RemoveSupport(support);
                }

                // A normal reconstruction takes its stabilizer with it through a recursive call,
                // which runs the stabilizer branch above.
                if (!(rec is Stabilizer)) // not a stabilizer itself
                {
                    Stabilizer stab = rec.Stabilizer;
                    if (stab != null)
                    {
                        RemoveReconstruction(stab);
                        rec.Stabilizer = null;
                    }
                }


                // The result records whether the reconstruction was in the list, which controls
                // the status invalidation below.
                bool removed = m_Reconstructions.Remove(rec);

                rec.DeleteAxisVisualizers();
                rec.DeleteDistanceMarker();

                // Marks the object as no longer shown in the viewer.
                rec.IsAddedToViewer = false;


                // The link between the stabilizer and its owner is cleared on both sides.
                if (obj is Stabilizer)
                {
                    Stabilizer stab = (obj as Stabilizer);
                    Reconstruction recOfStab = stab.Reconstruction;
                    if (recOfStab != null)
                    {
                        recOfStab.Stabilizer = null;
                        stab.Reconstruction = null;
                    }
                }

                // Drops any pending support update for the removed item.
                if (m_UpdateSupports != null)
                {
                    m_UpdateSupports.Remove(rec);
                }

                if (OnRemoveReconstruction != null)
                {
                    OnRemoveReconstruction(this, rec);
                }

                // The argument tells the invalidation whether the nesting is now empty.
                if (removed)
                {
                    this.NestingInvalidateWrittenStatus(m_Reconstructions.Count == 0);
                }
                // Markers may refer to the removed part, so all of them are cleared.
                ClearCNCCollisionMarkers();
            }
        }

        #endregion



        #region Context Menu

        /// <summary>
        /// Resolves a context menu sender to the object part it acts on. An ObjectPartInfo is
        /// returned as is and a ViewerObject is wrapped in a new one. For a ToolStripItem, the Tag
        /// is used: a ViewerObject tag is wrapped, an ObjectPartInfo tag is returned, and any other
        /// tag gives null. Null or any other kind of sender also gives null.
        /// </summary>
        ObjectPartInfo ContextMenu_Info(object sender)
        {
            if (sender == null)
            {
                return null;
            }

            ObjectPartInfo info;

            info = sender as ObjectPartInfo;
            if (info != null)
            {
                return info;
            }

            if (sender is ViewerObject)
            {
                return new ObjectPartInfo(sender as ViewerObject);
            }

            ToolStripItem stripItem = (sender as ToolStripItem);
            if (stripItem != null)
            {
                if (stripItem.Tag == null)
                {
                    return null;
                }
                if (stripItem.Tag is ViewerObject)
                {
                    info = new ObjectPartInfo(stripItem.Tag as ViewerObject);
                }
                else
                {
                    // The "as" cast gives null for tags of any other type.
                    info = stripItem.Tag as ObjectPartInfo;
                }
            }
            return info;
        }


        /// <summary>
        /// Applies the disconnect-after-milling percentage chosen in a menu item to the support
        /// stored in the item's tag.
        /// </summary>
        void ContextMenu_SupportDisconnectAfterMillingPercentage(object sender, EventArgs args)
        {
            if (sender == null)
            {
                return;
            }

            ToolStripItem stripItem = sender as ToolStripItem;
            if (stripItem == null)
            {
                return;
            }

            // The unboxing cast requires the tag to hold exactly this support and percentage pair.
            KeyValuePair<Support, int> menuItemToItemValue = (KeyValuePair<Support, int>)stripItem.Tag;
            Support support = menuItemToItemValue.Key;

            // A value of zero or less, or a nesting where disconnecting is forbidden, resets the
            // support to 100 percent with disconnect type No. Example: 40 sets 40 percent, while 0
            // sets 100 percent and No.
            if (menuItemToItemValue.Value <= 0 || this.DisconnectAfterMillingForbidden)
            {
                support.DisconnectAfterMillingPercentage = 100;
                support.DisconnectAfterMillingType = DentalNesting.DisconnectAfterMillingType.No;
            }
            else
            {
                // Only the percentage is changed here, and the disconnect type stays as it was.
                support.DisconnectAfterMillingPercentage = menuItemToItemValue.Value;
            }
            // Clears the nesting-wide reset flag, then marks the support's disconnect parameters
            // as set by the user.
            DisconnectParamsWhereDefinedByUserReset = false;

            support.DisconnectParamsWhereDefinedByUserMark();
        }

        #endregion
    }
}
