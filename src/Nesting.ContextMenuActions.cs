/*
 * Context-menu handlers and removal helpers of the nesting class. Each handler resolves the
 * clicked object through ContextMenu_Info, casts it to a Support or Reconstruction, and then does
 * one action: set the disconnect mode, realign axes, duplicate, or remove. Asked-for removal of an
 * object that belongs to a CNC file still on disk offers two routes. One stamps the part's
 * material out of the block through RemoveReconstructionFromBlockUnrevertable. The other deletes
 * the CNC file and unlocks the part through ReactivateToAllowChanges. ShowCNCFileForConstruction
 * searches the block's CNC files for one that contains a given reconstruction and loads its CNC
 * object, its simulation mesh, or both.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using Microsoft.Win32;
using DentalBaseDotNet;
using DentalConfig;
using ConfigBase = DentalConfig.ConfigBase;
using MultiMessageBox = DentalConfig.MultiMessageBox;
using static DentalConfig.ErrorReporting;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media.Media3D;
using static DentalData.Config;
using DentalHelperLib;
using DentalData;

namespace DentalNesting
{
    public partial class Nesting : IDisposable, INesting
    {
        /// <summary>
        /// Sets the clicked support to not disconnect after milling and leaves silently when the
        /// sender, the object or the cast is null. The tail also clears the class-wide
        /// DisconnectParamsWhereDefinedByUserReset flag and marks this support's disconnect
        /// parameters as user-defined. Both sibling handlers and the toggle below end with the same
        /// two steps, in this order, after the type is set.
        /// </summary>
        private void ContextMenu_SupportDisconnectAfterMillingNo(object sender, EventArgs args)
        {
            if (sender == null) return;
            ObjectPartInfo info = ContextMenu_Info(sender);
            if (info == null || info.ViewerObject == null) return;
            Support supp = (info.ViewerObject as Support);
            if (supp == null) return;
            supp.DisconnectAfterMillingType = DisconnectAfterMillingType.No;

            this.DisconnectParamsWhereDefinedByUserReset = false;
            supp.DisconnectParamsWhereDefinedByUserMark();
        }

        /// <summary>
        /// Same as the handler above but selects the Middle disconnect mode.
        /// </summary>
        private void ContextMenu_SupportDisconnectAfterMillingMiddle(object sender, EventArgs args)
        {
            if (sender == null) return;
            ObjectPartInfo info = ContextMenu_Info(sender);
            if (info == null || info.ViewerObject == null) return;
            Support supp = (info.ViewerObject as Support);
            if (supp == null) return;
            supp.DisconnectAfterMillingType = DisconnectAfterMillingType.Middle;

            this.DisconnectParamsWhereDefinedByUserReset = false;
            supp.DisconnectParamsWhereDefinedByUserMark();
        }

        /// <summary>
        /// Same as the handlers above but selects disconnecting on the reconstruction surface.
        /// </summary>
        private void ContextMenu_SupportDisconnectAfterMillingOnReconstruction(object sender, EventArgs args)
        {
            if (sender == null) return;
            ObjectPartInfo info = ContextMenu_Info(sender);
            if (info == null || info.ViewerObject == null) return;
            Support supp = (info.ViewerObject as Support);
            if (supp == null) return;
            supp.DisconnectAfterMillingType = DisconnectAfterMillingType.OnReconstructionSurface;

            this.DisconnectParamsWhereDefinedByUserReset = false;
            supp.DisconnectParamsWhereDefinedByUserMark();
        }

        /// <summary>
        /// Toggles between two states only. Middle or OnReconstructionSurface become No, and No
        /// becomes OnReconstructionSurface, so Middle is never reached by toggling. Example: Middle
        /// goes to No on the first click and to OnReconstructionSurface on the second.
        /// </summary>
        private void ContextMenu_SupportDisconnectAfterMillingToggle(object sender, EventArgs args)
        {
            if (sender == null) return;
            ObjectPartInfo info = ContextMenu_Info(sender);
            if (info == null || info.ViewerObject == null) return;
            Support supp = (info.ViewerObject as Support);
            if (supp == null) return;
            if(supp.DisconnectAfterMillingType != DisconnectAfterMillingType.No)
            {
                supp.DisconnectAfterMillingType = DisconnectAfterMillingType.No;
            }
            else
            {
                supp.DisconnectAfterMillingType = DisconnectAfterMillingType.OnReconstructionSurface;
            }

            this.DisconnectParamsWhereDefinedByUserReset = false;
            supp.DisconnectParamsWhereDefinedByUserMark();
        }

        /// <summary>
        /// Runs the 4-axis best-fit rotation on the clicked reconstruction; clicks on anything else
        /// are ignored.
        /// </summary>
        private void ContextMenu_BestFitRotationFor4AxisMachines(object sender, EventArgs args)
        {
            if (sender == null) return;
            ObjectPartInfo info = ContextMenu_Info(sender);
            if (info == null || info.ViewerObject == null) return;
            Reconstruction rec = (info.ViewerObject as Reconstruction);
            if (rec == null) return;

            BestFitRotationFor4AxisMachines(rec, true);
        }

        /// <summary>
        /// Reset and fix differ only in the clamp mode passed to EnforceNestingAxisRestrictions:
        /// DefaultInclination here, ManualRotation in the handler below.
        /// </summary>
        private void ContextMenu_ResetNestAxes(object sender, EventArgs args)
        {
            if (sender == null) return;
            ObjectPartInfo info = ContextMenu_Info(sender);
            if (info == null || info.ViewerObject == null) return;
            Reconstruction rec = (info.ViewerObject as Reconstruction);
            if (rec == null) return;

            EnforceNestingAxisRestrictions(rec, true, ClampMachineAxisLimits.DefaultInclination);
        }

        private void ContextMenu_FixNestAxes(object sender, EventArgs args)
        {
            if (sender == null) return;
            ObjectPartInfo info = ContextMenu_Info(sender);
            if (info == null || info.ViewerObject == null) return;
            Reconstruction rec = (info.ViewerObject as Reconstruction);
            if (rec == null) return;

            EnforceNestingAxisRestrictions(rec, true, ClampMachineAxisLimits.ManualRotation);
        }

        /// <summary>
        /// Duplicates the clicked reconstruction. Stabilizers and material blocks are skipped
        /// through the early returns inside the try.
        /// </summary>
        private void ContextMenu_Duplicate(object sender, EventArgs args)
        {
            if (sender == null) return;
            ObjectPartInfo info = ContextMenu_Info(sender);
            if (info == null || info.ViewerObject == null) return;
            Reconstruction sourceRec = (info.ViewerObject as Reconstruction);
            if (sourceRec == null) return;

            try
            {
                if (sourceRec is Stabilizer) return;
                if (sourceRec is MaterialBlock) return;

                List<ViewerObject> voToReconstr = new List<ViewerObject>();
                voToReconstr.Add(sourceRec);
                // Called on the source before the new Reconstruction is built, so the copy is made
                // from the source mesh as it stands after this call.
                sourceRec.ApplyTransformationToMesh();
                Reconstruction newRec = new Reconstruction(this, voToReconstr);
                // The copy takes over the source's current scale factor, world matrix, parts, file
                // name and nesting GUID.
                newRec.__ScaleFactorCurrentlySetValueWithoutScaling(sourceRec.ScaleFactorCurrently);
                newRec.MatrixToWorld = sourceRec.MatrixToWorld;
                newRec.CopyPartsFrom(sourceRec);
                newRec.IsAddedToViewer = true;
                newRec.FileName = sourceRec.FileName;
                newRec.NestingConstructionGUID = sourceRec.NestingConstructionGUID;
                this.AddReconstruction(newRec, true);

                // After the copy is added, its written-file ID is set to -1 and it is flagged as
                // not in a CNC file. It then counts as unwritten, even though it shares FileName
                // and GUID with the source.
                newRec._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile = -1;
                newRec.IsInCNCFile = false;
            }
            catch(Exception handledException)
            {
                // Any failure during duplication is reported here and the handler returns
                // normally.
                ErrorReporting.HandleException(handledException);
            }
        }


        #region Statistics

        /// <summary>
        /// Returns 0 instead of throwing when the internal list has not been created.
        /// </summary>
        public int ReconstructionCount
        {
            get
            {
                if (m_Reconstructions == null) return 0;
                return m_Reconstructions.Count;
            }
        }

        /// <summary>
        /// Counts by building the filtered list below, so each read allocates a new list.
        /// </summary>
        public int ReconstructionsCountWithoutStabilizerAndCollisionObjects
        {
            get
            {
                return ReconstructionsWithoutStabilizerAndCollisionObjects.Count();
            }
        }

        /// <summary>
        /// Excludes stabilizers and collider reconstructions. ToList returns a new list on each
        /// read, so changing it does not change Reconstructions.
        /// </summary>
        public List<Reconstruction> ReconstructionsWithoutStabilizerAndCollisionObjects
        {
            get
            {
                return Reconstructions.Where((r) => { return !(r is Stabilizer || r is ColliderReconstruction); }).ToList();
            }
        }

        #endregion Statistics

        /// <summary>
        /// Removes the clicked object with user prompts. The hourglass and render-effects holders
        /// are disposed after the removal finishes.
        /// </summary>
        private void ContextMenu_DestroyObject(object sender, EventArgs args)
        {
            if (sender == null) return;
            ObjectPartInfo info = ContextMenu_Info(sender);
            if (info == null || info.ViewerObject == null) return;

            using (new HourGlassHolder())
            using (new UpdateRendereEffectsHolder(this))
            {
                this.RemoveReconstruction(info.ViewerObject, true);
            }
        }

        /// <summary>
        /// Removes the stabilizer first, without prompting, then each abrasive protection collider,
        /// then the reconstruction itself. The colliders are looped over a ToArray snapshot, not
        /// the live collection, while items are removed.
        /// </summary>
        public void RemoveReconstructionAndItsStabilizerAndCollisionObjects(Reconstruction rec)
        {
            if (rec == null) return;
            if(rec.Stabilizer != null)
            {
                RemoveReconstruction(rec.Stabilizer, false);
            }
            if(rec.AbrasiveProtectionCollider != null)
            {
                foreach (AbrasiveProtectionCollider coll in rec.AbrasiveProtectionCollider.ToArray())
                {
                    RemoveReconstruction(coll);
                }
            }
            // The cast selects the ViewerObject overload of RemoveReconstruction.
            RemoveReconstruction((ViewerObject)rec);
        }

        
        /// <summary>
        /// Without prompting, this forwards straight to the plain removal. With prompting, objects
        /// that belong to a CNC file get special handling: a reconstruction other than a material
        /// block, or a support. If that CNC file still exists on disk, the user chooses between
        /// stamping the material out and deleting the CNC file. Otherwise the code falls through to
        /// the per-type confirmations below.
        /// </summary>
        public void RemoveReconstruction(ViewerObject vo, bool askUserWhatToDo)
        {
            if (!askUserWhatToDo)
            {
                RemoveReconstruction(vo);
                return;
            }
            Reconstruction rec = vo as Reconstruction;
            Support supp = vo as Support;
            if ((rec != null && rec.IsInCNCFile == true && !(rec is MaterialBlock)) ||
              (supp != null && supp.IsInCNCFile == true))
            {
                if (rec == null)
                {
                    // For a support, the owning reconstruction is its ToReconstruction if that one
                    // is in a CNC file, else its FromReconstruction.
                    rec = supp.ToReconstruction.IsInCNCFile == true ? supp.ToReconstruction : supp.FromReconstruction;
                }
                if (rec != null && rec.IsInCNCFileLastFoundFileDuringRefresh != null && File.Exists(rec.IsInCNCFileLastFoundFileDuringRefresh))
                {
                    int quest = MultiMessageBox.Show("Nesting.RemoveConstructionFromNestingThatIsInCNCQuestion", new[] { "Nesting.RemoveMaterialFromBlock", "NestingBlock.DeleteCNCFile", "Cancel" });
                    // Index 0 stamps out, 1 deletes the CNC file, and 2 (Cancel) or a negative
                    // result aborts without removing anything.
                    if (quest < 0 || quest >= 2) return;
                    if (quest == 0)
                    {
                        // Stamps out without a second question. Stamp-out normally removes rec
                        // from Reconstructions itself. If it did not, for example because it
                        // returned false with no usable material block, rec is removed explicitly.
                        RemoveReconstructionFromBlockUnrevertable(rec, false);
                        if (!this.Reconstructions.Contains(rec)) return;
                        RemoveReconstruction(rec);
                        return;
                    }
                    if (quest == 1)
                    {
                        // rec is passed by ref because reactivating a FixedReconstructions
                        // replaces it with an unfixed copy, and that replacement is what gets
                        // removed.
                        ReactivateToAllowChanges(ref rec, true, false);  //z.B: ändert die Property IsInCNCFile auf false
                        RemoveReconstruction(rec);
                        return;
                    }
                }
            }
            // Reached when no CNC prompt was needed. Fixed connectors are never removed through
            // this path.
            if (vo is Support)
            {
                if (!((Support)vo).IsFixedConnector) RemoveSupport((Support)vo);
            }
            else if (vo is MaterialBlock)
            {
                // Removing a material block asks for confirmation and returns early, so the CNC
                // flag refresh at the end is skipped.
                if (askUserWhatToDo && MessageBoxResult.No ==
                    SolverenMessageBox.Show(ConfigBase.Translation["Nesting.ReallyDestroyMaterialBlock"] + " (" + vo.Name + ")", "Nesting", MessageBoxButton.YesNo)) return;
                RemoveMaterialBlock();
                return;
            }
            else if (vo is Reconstruction)
            {
                if (askUserWhatToDo && MessageBoxResult.No ==
                    SolverenMessageBox.Show(ConfigBase.Translation["Nesting.ReallyDestroyReconstruction"] + " (" + vo.Name + ")", "Nesting", MessageBoxButton.YesNo)) return;

                // rec here is vo cast to Reconstruction, removed after a Yes answer.
                RemoveReconstruction(rec);
            }

            // After removing a support or reconstruction, the CNC membership flags are recomputed,
            // but only when a material block exists.
            if (MaterialBlock != null) RefreshIsInCNCFileFlags();
        }

        /// <summary>
        /// Acts only when the menu was opened with no object part (p null). It then strips unwanted
        /// viewer entries from the menu, timed by a benchmark token.
        /// </summary>
        private void OnContextMenuTuner(ToolStripItemCollection m, ObjectPartInfo p)
        {
            if (m == null) return;
            if (p != null) return;
            using (new DentalBaseDotNet.BenchmarkToken("OnContextMenuTuner(m,p)"))
            {
                ProcessorContextMenuManager.RemoveUndesiredViewerEntries(m);
            }
        }

        /// <summary>
        /// Unlocks a fixed or CNC-written reconstruction so it can be edited. Returns true at once
        /// when rec is neither position-fixed nor a FixedReconstructions, since nothing needs to
        /// change. Returns false if rec is null or disposed, the user cancels, the delete delegate
        /// refuses, or the conversion fails.
        /// </summary>
        public bool ReactivateToAllowChanges(ref Reconstruction rec, bool deleteCNCFileIfExists, bool askUser)
        {
            if (rec == null || rec.IsDisposedViewerObject == true) return false;
            if (!rec.IsPositionFixed && !(rec is FixedReconstructions)) return true;
            if (askUser && SolverenMessageBox.Show(ConfigBase.Translation["Nesting.ReactivateFixedConstruction"], ConfigBase.Translation["Nesting"], MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return false;
            }
            else
            {
                bool onCNC = rec.IsInCNCFile == true;
                // The CNC file is deleted only if requested, rec is in a CNC file, and the last
                // found file path exists. A registered NestingDeleteCNCFileDelegate takes over the
                // deletion and can veto the whole reactivation; otherwise RunCNCProcess deletes
                // the file.
                if (deleteCNCFileIfExists == true)
                {
                    if (onCNC == true && rec.IsInCNCFileLastFoundFileDuringRefresh != null)
                    {
                        if (File.Exists(rec.IsInCNCFileLastFoundFileDuringRefresh))
                        {
                            if (this.NestingDeleteCNCFileDelegate != null)
                            {
                                if (!this.NestingDeleteCNCFileDelegate(this, rec, rec.IsInCNCFileLastFoundFileDuringRefresh, askUser)) return false;
                            }
                            else
                            {
                                RunCNCProcess.DeleteCNCFile(rec.IsInCNCFileLastFoundFileDuringRefresh);
                            }
                        }
                    }
                }


                if (!(rec is FixedReconstructions))
                {
                    rec.IsInCNCFile = false;
                }
                else
                {
                    // A FixedReconstructions is replaced by an unfixed reconstruction, and the
                    // caller's variable changes through ref. The distance marker is then deleted,
                    // with its "generated from stored curves" flag cleared first.
                    rec = ConvertReconstructionFromFixedReconstructionToUnfixed(rec as FixedReconstructions);
                    if (rec == null) return false;
                    rec._DeleteDistanceMarkerIsGeneratedFromStoredCurves(false);
                    rec.DeleteDistanceMarker();
                }

                // A positive written-file ID N becomes -1-N, for example 5 becomes -6 and 1
                // becomes -2. The result is always -2 or lower and never -1, the value Duplicate
                // uses for a never-written copy; zero and negative IDs stay as they are.
                if (rec._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile > 0) rec._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile = -1 - rec._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile;
                // Set again here because, in the fixed branch, rec now refers to the converted
                // object rather than the one flagged earlier.
                rec.IsInCNCFile = false;
                // The freeform flags of the reconstruction and all its supports are recomputed.
                // The CNC flags, collision markers, distance marker state and colors are then
                // refreshed to match the unlocked state.
                rec.UpdateFreeformFlag();
                foreach (Support sup in rec.Supports)
                {
                    sup.UpdateFreeformFlag();
                }
                RefreshIsInCNCFileFlags();
                ClearCNCCollisionMarkers();
                rec.UpdateDistanceMarkerState(false);
                rec.UpdateNestingColors();


                return true;
            }
        }

    
        /// <summary>
        /// simulationOnly works as three states: true loads only the simulation mesh, false only
        /// the CNC file object, and null both. Each mode is gated by application settings, and old
        /// simulation objects are cleared first in every case.
        /// </summary>
        public bool ShowCNCFileForConstruction(Reconstruction rec, bool? simulationOnly)
        {
            CNCFileSimulationObjectsDeleteAndCleanup();
            if (simulationOnly == true)
            {
                if (!(ApplicationSettings.NestingShowSimulationButtonInMainUI ||
                  ApplicationSettings.NestingShowSimulationButtonInContextMenu) ||
                    !ApplicationSettings.NestingShowSimulationButtonAllowed) return false;
            }
            else
            {
                if (ApplicationSettings.NestingShowCNCButtonsHiddenInGUIEverywhere) return false;
            }
            using (new HourGlassHolder())
            {
                if (MaterialBlock != null && MaterialBlock.FileName != null)
                {
                    Dictionary<string, CNCFileInformation.Information> fileNames = new Dictionary<string, CNCFileInformation.Information>();
                    // Fills fileNames with per-file information and returns the file names in the
                    // order they are tried.
                    List<string> sortedCNCFileNames = CNCFileInformation.Information.FindCNCFileNames(MaterialBlock.FileName, MaterialBlock.MaterialBlockID, MaterialBlock.MaterialDescriptor, fileNames, null, VisualizeCNCMachineDescriptors);
                    if (sortedCNCFileNames != null && sortedCNCFileNames.Count > 0)
                    {
                        Exception outerException = null;
                        foreach (var fileName in sortedCNCFileNames)
                        {
                            try
                            {
                                // A file with a null entry is not filtered by content. A file
                                // whose entry lacks rec is skipped. A missing key throws and is
                                // caught by the catch below.
                                var info = fileNames[fileName];
                                if (info != null)
                                {
                                    if (!info.ContainsReconstruction(rec)) continue;
                                }
                                bool? found = null;
                                CNCFileObject oldCNCFileObject = this.CNCFileObject;
                                // For false or null, setting CNCFileObjectName loads the CNC
                                // object. A non-null result counts as found and is drawn at once.
                                if (!(simulationOnly == true))
                                {
                                    CNCFileObjectName = fileName;
                                    if (CNCFileObject != null)
                                    {
                                        CNCFileObject.Viewer.EnforceDrawNow();

                                        found = true;
                                    }
                                }
                                // Equivalent to simulationOnly not being false.
                                if (simulationOnly == null || (simulationOnly != null && simulationOnly == true))
                                {
                                    if (simulationOnly != null && simulationOnly == true)
                                    {
                                        // In simulation-only mode, any CNC file object and any
                                        // earlier simulation objects are cleared before the new
                                        // mesh loads.
                                        CNCFileObjectName = null;
                                        CNCFileSimulationObjectsDeleteAndCleanup();
                                    }
                                    var simFileName = RunCNCProcess.FindSimulationFileForCNCFile(fileName);
                                    if (!String.IsNullOrEmpty(simFileName) && File.Exists(simFileName))
                                    {
                                        try
                                        {
                                            ViewerObject simFile = null;
                                            simFile = new ViewerObject(Scene, simFileName);
                                            // A mesh with zero triangles is disposed and rejected.
                                            // The inner catch reports it as a load error and
                                            // leaves found unchanged, so the loop can move on.
                                            if (simFile.TriangleCount == 0)
                                            {
                                                simFile.Dispose();
                                                throw new Exception("ErrorNoTriangles");
                                            }
                                            // Vertex colors are used only when the loader's
                                            // MeshFileLoadedVertexColors value is non-zero; a
                                            // missing value counts as zero.
                                            if (simFile.GetMeshData_Int("MeshFileLoadedVertexColors").GetValueOrDefault() != 0)
                                            {
                                                simFile.UseVertexColoring = true;
                                            }
                                            simFile.NameShort = ConfigBase.Translation["NestingCNCSimulationObject"];
                                            simFile.RenderMaterial = ColorParams.GetRenderMaterial("Nesting.CNCSimulationObject");
                                            simFile.Opacity = ColorParams.GetOpacity("Nesting.CNCSimulationObject");
                                            CNCFileSimulationObject = simFile;

                                            if (this.OnCNCObjectFileChanged != null)
                                            {
                                                this.OnCNCObjectFileChanged(this, oldCNCFileObject, this.CNCFileObject != null ? this.CNCFileObject : null);
                                            }
                                            found = true;
                                            // The design's opacity changes only if registering the
                                            // simulation with rec succeeds, the setting is
                                            // enabled, and the configured value is not NaN.
                                            if (CNCFileSimulationRegisterReconstruction(simFile, rec) && ApplicationSettings.NestingShowSimulationChangeOpacityOfDesignEnabled && !double.IsNaN(ApplicationSettings.NestingShowSimulationChangeOpacityOfDesign))
                                            {
                                                rec.OpacitySignedWithVisibility = ApplicationSettings.NestingShowSimulationChangeOpacityOfDesign;
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            SolverenMessageBox.Show(ConfigBase.Translation["ErrorLoadingFile"] + ":" + simFileName);
                                        }
                                    }
                                }
                                // The first file that sets found ends the search. found is only
                                // ever set to true, so this always returns true.
                                if (found != null)
                                {
                                    Scene.EnforceDrawNow();
                                    return found.Value;
                                }
                            }
                            catch (Exception exc)
                            {
                                // Only the last exception is kept, and it is reported only when no
                                // file succeeded, because success returns before this point.
                                outerException = exc;
                            }
                        }
                        if (outerException != null) HandleException(outerException);
                    }
                }
            }

            // Reached when there is no block or block file name, no CNC files were found, or none
            // matched and loaded.
            return false;
        }

        /// <summary>
        /// For each reconstruction with a distance marker, copies the marker mesh into a hidden
        /// NestingCollisionObject. The copy is not added to the viewer, not a mouse collider and
        /// not serialized, and it is appended to m_StampOutSnappingTargets. The list is created on
        /// first use and only grows here; mdesc is checked for null but not otherwise read.
        /// </summary>
        private void AddStampOutSnappingTargets(MaterialBlockTypeDescriptor mdesc, List<Reconstruction> reconstructions)
        {
            if (mdesc == null) return;
            if (reconstructions == null) return;


            var drs1 = (from x in reconstructions
                        where x.DistanceMarker != null
                        select x.DistanceMarker).ToList();
            if (drs1.Count == 0) return;


            if (m_StampOutSnappingTargets == null) m_StampOutSnappingTargets = new List<ViewerObject>();

            foreach (var distanceMarker in drs1)
            {
                ViewerObject vo = new NestingCollisionObject(this);
                vo.CopyMeshFrom(distanceMarker);

                vo.IsAddedToViewer = false;
                vo.IsMouseCollider = MouseColliderState.None;
                vo.Visible = false;
                vo.SerializationDisabled = true;
                vo.NameShort = "NestingCollider_StampOutTarget";
                m_StampOutSnappingTargets.Add(vo);
            }
        }
        
        /// <summary>
        /// Wraps the single reconstruction in a list and uses the list overload.
        /// </summary>
        public bool RemoveReconstructionFromBlockUnrevertable(Reconstruction rec, bool askUser)
        {
            if (rec == null) return false;
            List<Reconstruction> recs = new List<Reconstruction>();
            recs.Add(rec);
            return RemoveReconstructionFromBlockUnrevertable(recs, askUser);
        }

        /// <summary>
        /// Removes the reconstructions' material from the block and then removes the
        /// reconstructions. Returns false for an empty list, a missing or empty block, or a
        /// cancelled prompt.
        /// </summary>
        public bool RemoveReconstructionFromBlockUnrevertable(List<Reconstruction> recs, bool askUser)
        {
            if (recs == null || recs.Count == 0) return false;
            if (m_MaterialBlock == null || m_MaterialBlock.TriangleCount == 0) return false;

            if (askUser)
            {
                // For one reconstruction, a two-button box is shown; index 1 (Cancel) or a
                // negative result aborts.
                if (recs.Count == 1)
                {
                    List<MultiMessageBoxItemData> options = new List<MultiMessageBoxItemData>();
                    options.Add(new MultiMessageBoxItemData(ConfigBase.Translation["OK"], ConfigBase.Translation["Nesting.RemoveMaterialFromBlock"] + " ( " + recs.Count.ToString() + " ) ", ConfigBase.Icon["StampOutReconstructions"]));
                    options.Add(new MultiMessageBoxItemData(ConfigBase.Translation["Cancel"], "", ConfigBase.Icon["Cancel.Icon"]));
                    int quest = MultiMessageBox.Show(ConfigBase.Translation["Nesting.StampOutReconstructionQuestion"], options);
                    if (quest < 0 || quest == 1) return false;
                }
                else
                {
                    // Collects the non-null reconstructions whose IsInCNCFile is true.
                    List<Reconstruction> cncRecs = (from rec in recs
                                                    where rec != null && (rec is Stabilizer || rec != null) && rec.IsInCNCFile == true
                                                    select rec).ToList();

                    List<MultiMessageBoxItemData> options = new List<MultiMessageBoxItemData>();
                    // The "only CNC" option appears only when some, but not all, reconstructions
                    // are in CNC files, and Cancel is always last. Example: with 4
                    // reconstructions, 2 of them in CNC files, the options are OnlyCNC(2), All(4)
                    // and Cancel. Index 0 then narrows recs to those 2, index 1 keeps all 4, and
                    // index 2 aborts.
                    if (cncRecs.Count > 0 && cncRecs.Count < recs.Count)
                    {
                        options.Add(new MultiMessageBoxItemData(ConfigBase.Translation["Nesting.StampOutReconstructionQuestion.OnlyCNC"], ConfigBase.Translation["Nesting.RemoveMaterialFromBlock"] + " ( " + cncRecs.Count.ToString() + " ) ", ConfigBase.Icon["Nesting.ShowCNC"]));
                    }
                    options.Add(new MultiMessageBoxItemData(ConfigBase.Translation["Nesting.StampOutReconstructionQuestion.All"], ConfigBase.Translation["Nesting.RemoveMaterialFromBlock"] + " ( " + recs.Count.ToString() + " ) ", ConfigBase.Icon["StampOutReconstructions"]));
                    options.Add(new MultiMessageBoxItemData(ConfigBase.Translation["Cancel"], "", ConfigBase.Icon["Cancel.Icon"]));
                    int quest = MultiMessageBox.Show(ConfigBase.Translation["Nesting.StampOutReconstructionQuestion"], options);
                    if (quest < 0 || quest == options.Count - 1) return false;

                    if (options.Count == 3 && quest == 0)
                    {
                        recs = cncRecs;
                    }
                }
            }
            using (new HourGlassHolder())
            using (new UpdateRendereEffectsHolder(this))
            {
                // The written status is captured before any change and passed to the completion
                // event.
                bool alreadyWritten = NestingWasWritten;
                // When a block copy from before the first stamp-out exists, the cut is applied to
                // that copy, and RemoveReconstructionMaterialFromBlock_Revert runs afterwards.
                // Otherwise the current block is cut directly.
                if (m_MaterialBlockBeforeFirstStampOut != null)
                {
                    m_MaterialBlockBeforeFirstStampOut.RemoveReconstructionMaterialFromBlock(recs, null);
                    RemoveReconstructionMaterialFromBlock_Revert();
                }
                else
                {
                    m_MaterialBlock.RemoveReconstructionMaterialFromBlock(recs, null);
                }

                MaterialBlockTypeDescriptor mdesc = null;
                if (m_MaterialBlock != null)
                {
                    mdesc = m_MaterialBlock.MaterialDescriptorInstance;
                }
                // Snapping targets are built from the reconstructions' distance markers before the
                // loop below removes those reconstructions.
                if (this.NestingSnapReconstructionEnabledPossibleAtAllForThisBlank) AddStampOutSnappingTargets(mdesc, recs);

                foreach (var rec in recs)
                {
                    RemoveReconstruction(rec);
                }
                // The CNC flags are refreshed and the written status is invalidated, since the
                // block has changed.
                RefreshIsInCNCFileFlags();
                NestingInvalidateWrittenStatus();
                if(OnRemoveReconstructionFromBlockUnrevertableDone != null)
                {
                    OnRemoveReconstructionFromBlockUnrevertableDone(this, alreadyWritten);
                }
            }
            return true;
        }

        /// <summary>
        /// Snapping needs a material block without preform placement and a positive snap distance.
        /// It is also disabled when the support-holder option is on and the block's support-holder
        /// area has triangles.
        /// </summary>
        public bool NestingSnapReconstructionEnabledPossibleAtAllForThisBlank
        {
            get 
            {
                if (m_MaterialBlock == null) return false;
                if (m_MaterialBlock.PreformPlacementUsed) return false;
                
                if (ApplicationSettings.NestingSnapReconstructionDistance > 0)
                {
                    if (ApplicationSettings.NestingSnapReconstructionDisableForSupportHolderCase && m_MaterialBlockSupportHolderArea != null && m_MaterialBlockSupportHolderArea.TriangleCount > 0) return false;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// False when the stabilizer support diameter is NaN or infinite, or when the block's
        /// descriptor is not a sinter material. True when there is no block or no descriptor.
        /// </summary>
        public bool StabilizerAllowed
        {
            get
            {
                double sdOnStb = this.GetNestingParameterOrDefault(NestingParam.SupportDiameterOnStabilizer);
                if (double.IsNaN(sdOnStb) || double.IsInfinity(sdOnStb)) return false;
                if (this.MaterialBlock != null)
                {
                    MaterialBlockTypeDescriptor matblockdesc = this.MaterialBlock.MaterialDescriptorInstance;
                    if (matblockdesc != null && !matblockdesc.IsSinterMaterial) return false;
                }
                return true;
            }
        }
    }

}
