/*
 * Implements the nesting view's context-menu actions on supports and reconstructions, removal of
 * reconstructions with prompts when a CNC file already covers them, and reactivation of fixed
 * constructions. It also shows a CNC file or its simulation mesh for one reconstruction, and
 * stamps reconstructions out of the material block. Every context-menu handler resolves the
 * clicked object through ContextMenu_Info and casts it, doing nothing when the sender, the info or
 * the cast is missing. Removal paths end in RemoveReconstruction, and the CNC-related paths finish
 * with RefreshIsInCNCFileFlags so the IsInCNCFile markers follow the block's state.
 */
using System.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Windows;
using DialogResult = System.Windows.Forms.DialogResult;
using DentalBaseDotNet;
using DentalBaseDotNet.ucCliTracing;
using ExoNetBinarySerialization;
using DentalHelperLib;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using MessageBox = System.Windows.MessageBox;
using Point3d = DentalData.Point3d;
using Matrix3d = DentalData.Matrix3d;
using System.Windows.Controls;
using static DentalNesting.CNCFileInformation;
using Vector3d = DentalData.Vector3d;
using L = System.Collections.Generic;

namespace DentalNesting
{
    public partial class Nesting
    {
        #region Generic Doc

        #region Context Menu Event-Handler   

        /// <summary>
        /// Sets the clicked support to not disconnect after milling; a null sender, missing info or
        /// an object that is not a Support ends the handler with no effect.
        /// </summary>
        private void ContextMenu_SupportDisconnectAfterMillingNo(object sender, EventArgs args)
        {
            if (sender == null) return;

            var pi = ContextMenu_Info(sender);

            if (pi == null) return;
            if (pi.ViewerObject == null) return;

            var sup = pi.ViewerObject as Support;
            if (sup == null) return;

            sup.DisconnectAfterMillingType = DisconnectAfterMillingType.No;
            // After setting the type, the nesting-wide reset flag is cleared and the support is
            // marked; every disconnect handler here performs these same two steps in this order.
            DisconnectParamsWhereDefinedByUserReset = false;
            sup.DisconnectParamsWhereDefinedByUserMark();
        }

        /// <summary>
        /// Same flow as the No handler, but sets the Middle disconnect type on the clicked support.
        /// </summary>
        private void ContextMenu_SupportDisconnectAfterMillingMiddle(object sender, EventArgs args)
        {
            if (sender == null) return;

            var pi = ContextMenu_Info(sender);

            if (pi == null) return;
            if (pi.ViewerObject == null) return;

            var sup = pi.ViewerObject as Support;
            if (sup == null) return;

            sup.DisconnectAfterMillingType = DisconnectAfterMillingType.Middle;
            DisconnectParamsWhereDefinedByUserReset = false;
            sup.DisconnectParamsWhereDefinedByUserMark();
        }

        /// <summary>
        /// Same flow as the No handler, but sets the OnReconstructionSurface disconnect type.
        /// </summary>
        private void ContextMenu_SupportDisconnectAfterMillingOnReconstruction(object sender, EventArgs args)
        {
            if (sender == null) return;

            var pi = ContextMenu_Info(sender);

            if (pi == null) return;
            if (pi.ViewerObject == null) return;

            var sup = pi.ViewerObject as Support;
            if (sup == null) return;

            sup.DisconnectAfterMillingType = DisconnectAfterMillingType.OnReconstructionSurface;
            DisconnectParamsWhereDefinedByUserReset = false;
            sup.DisconnectParamsWhereDefinedByUserMark();
        }

        /// <summary>
        /// Toggles between No and OnReconstructionSurface; Middle counts as "on", so toggling a
        /// Middle support gives No and toggling again gives OnReconstructionSurface, not Middle.
        /// </summary>
        private void ContextMenu_SupportDisconnectAfterMillingToggle(object sender, EventArgs args)
        {
            if (sender == null) return;

            var pi = ContextMenu_Info(sender);

            if (pi == null) return;
            if (pi.ViewerObject == null) return;

            var sup = pi.ViewerObject as Support;
            if (sup == null) return;

            if (sup.DisconnectAfterMillingType != DisconnectAfterMillingType.No)
            {
                sup.DisconnectAfterMillingType = DisconnectAfterMillingType.No;
            }
            else
            {
                sup.DisconnectAfterMillingType = DisconnectAfterMillingType.OnReconstructionSurface;
            }

            DisconnectParamsWhereDefinedByUserReset = false;
            sup.DisconnectParamsWhereDefinedByUserMark();
        }


        /// <summary>
        /// Runs the best-fit rotation for 4-axis machines on the clicked reconstruction with reset
        /// set; supports and other objects are ignored.
        /// </summary>
        private void ContextMenu_BestFitRotationFor4AxisMachines(object sender, EventArgs args)
        {
            if (sender == null) return;

            var pi = ContextMenu_Info(sender);

            if (pi == null) return;
            if (pi.ViewerObject == null) return;

            var rec = pi.ViewerObject as Reconstruction;
            if (rec == null) return;

            BestFitRotationFor4AxisMachines(rec, reset: true);
        }

        /// <summary>
        /// Differs from ContextMenu_FixNestAxes only in the clamp mode passed: DefaultInclination
        /// here, ManualRotation there; both reset.
        /// </summary>
        private void ContextMenu_ResetNestAxes(object sender, EventArgs args)
        {
            if (sender == null) return;

            var pi = ContextMenu_Info(sender);

            if (pi == null) return;
            if (pi.ViewerObject == null) return;

            var rec = pi.ViewerObject as Reconstruction;
            if (rec == null) return;

            EnforceNestingAxisRestrictions(rec, reset: true,ClampMachineAxisLimits.DefaultInclination);
        }

        private void ContextMenu_FixNestAxes(object sender, EventArgs args)
        {
            if (sender == null) return;

            var pi = ContextMenu_Info(sender);

            if (pi == null) return;
            if (pi.ViewerObject == null) return;

            var rec = pi.ViewerObject as Reconstruction;
            if (rec == null) return;

            EnforceNestingAxisRestrictions(rec, reset: true, ClampMachineAxisLimits.ManualRotation);
        }

        /// <summary>
        /// Builds a copy of the clicked reconstruction from the same mesh and adds it to the
        /// nesting; exceptions go to ErrorReporting instead of reaching the menu.
        /// </summary>
        private void ContextMenu_Duplicate(object sender, EventArgs args)
        {
            if (sender == null) return;

            var pi = ContextMenu_Info(sender);

            if (pi == null) return;
            if (pi.ViewerObject == null) return;

            var rec = pi.ViewerObject as Reconstruction;
            if (rec == null) return;

            try
            {
                // Stabilizers and material blocks are never duplicated; these returns sit inside
                // the try and leave silently.
                if (rec is Stabilizer) return;
                if (rec is MaterialBlock) return;

                List<ViewerObject> parts = new List<ViewerObject>();
                parts.Add(rec);

                // The source's transformation is applied to its mesh before the new reconstruction
                // is created from the parts list that holds the source.
                rec.ApplyTransformationToMesh();
                Reconstruction n = new Reconstruction(this, parts);
                n.__ScaleFactorCurrentlySetValueWithoutScaling(rec.ScaleFactorCurrently);
                n.MatrixToWorld = rec.MatrixToWorld;
                n.CopyPartsFrom(rec);
                n.IsAddedToViewer = true;
                n.FileName = rec.FileName;
                n.NestingConstructionGUID = rec.NestingConstructionGUID;
                this.AddReconstruction(n);
                // The duplicate keeps the source's file name and construction GUID but gets
                // written-file ID -1 and IsInCNCFile false, so it counts as not yet written to any
                // CNC file.
                n._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile = -1;
                n.IsInCNCFile = false;
            }
            catch (Exception e) { ErrorReporting.HandleException(e); }
        }

        /// <summary>
        /// Zero when the backing list is null, so callers need no null check.
        /// </summary>
        public int ReconstructionCount => (m_Reconstructions != null) ? m_Reconstructions.Count : 0;

        /// <summary>
        /// Counts by building the full filtered list first.
        /// </summary>
        public int ReconstructionsCountWithoutStabilizerAndCollisionObjects => ReconstructionsWithoutStabilizerAndCollisionObjects.Count();

        /// <summary>
        /// Excludes Stabilizer and ColliderReconstruction objects; a new list is created on each
        /// access, so changing it does not change Reconstructions.
        /// </summary>
        public List<Reconstruction> ReconstructionsWithoutStabilizerAndCollisionObjects => Reconstructions.Where(r => !(r is Stabilizer) && !(r is ColliderReconstruction)).ToList();


        /// <summary>
        /// Destroy entry of the context menu; always goes through the prompting overload, with the
        /// hourglass and render-effects holders scoped to the removal.
        /// </summary>
        private void ContextMenu_DestroyObject(object sender, EventArgs args)
        {
            if (sender == null)
                return;

            var pi = ContextMenu_Info(sender);
            if (pi == null) return;

            if (pi.ViewerObject == null)
                return;

            using (new HourGlassHolder())
            using (new UpdateRendereEffectsHolder(this))
            {
                RemoveReconstruction(pi.ViewerObject, askUserWhatToDo: true);
            }
        }

        /// <summary>
        /// Removes in a fixed order: the stabilizer, then each abrasive-protection collider, then
        /// the reconstruction itself; a null argument does nothing.
        /// </summary>
        public void RemoveReconstructionAndItsStabilizerAndCollisionObjects(Reconstruction rec)
        {
            if (rec == null) return;
            if (rec.Stabilizer != null)
            {
                // Uses the overload without prompts, so the stabilizer goes without confirmation.
                RemoveReconstruction(rec.Stabilizer, false);
            }
            if (rec.AbrasiveProtectionCollider != null)
            {
                // The colliders are copied to an array first so removals made inside the loop do
                // not disturb enumeration of the live collection.
                var cols = rec.AbrasiveProtectionCollider.ToArray();
                foreach (var col in cols)
                {
                    RemoveReconstruction(col);
                }
            }

            RemoveReconstruction(rec);
        }

        /// <summary>
        /// Removes a support, material block or reconstruction; with askUserWhatToDo false it goes
        /// straight to the plain RemoveReconstruction with no prompts and no flag refresh.
        /// </summary>
        public void RemoveReconstruction(ViewerObject vo, bool askUserWhatToDo)
        {
            if (!askUserWhatToDo)
            {
                RemoveReconstruction(vo);
                return;
            }

            var rec = vo as Reconstruction;
            var supp = vo as Support;
            // The CNC branch applies to reconstructions marked as in a CNC file, except material
            // blocks, and to supports marked as in a CNC file.
            if ((rec != null && rec.IsInCNCFile == true && !(rec is MaterialBlock)) || (supp != null && supp.IsInCNCFile == true))
            {
                // For a support, the affected reconstruction is its ToReconstruction when that one
                // is in a CNC file, otherwise its FromReconstruction.
                if (rec == null)
                    rec = ((supp.ToReconstruction.IsInCNCFile == true) ? supp.ToReconstruction : supp.FromReconstruction);

                // The three-way question is asked only while the last CNC file found for the
                // reconstruction still exists on disk; otherwise the normal confirmation below is
                // used.
                if (rec != null && rec.IsInCNCFileLastFoundFileDuringRefresh != null && File.Exists(rec.IsInCNCFileLastFoundFileDuringRefresh))
                {
                    var ret = MultiMessageBox.Show("Nesting.RemoveConstructionFromNestingThatIsInCNCQuestion", new[] { "Nesting.RemoveMaterialFromBlock", "NestingBlock.DeleteCNCFile", "Cancel" });
                    // Choices are 0 remove material from block, 1 delete CNC file, 2 Cancel; a
                    // negative result (dialog dismissed) or 2 aborts.
                    if (ret < 0 || ret >= 2) return;
                    if (ret == 0)
                    {
                        // Stamping out already removes the reconstruction, so the Contains check
                        // keeps it from being removed twice; for a clicked support this removes
                        // the whole reconstruction, not only the support.
                        RemoveReconstructionFromBlockUnrevertable(rec, askUser: false);
                        if (!this.Reconstructions.Contains(rec)) return;
                        RemoveReconstruction(rec);
                        return;
                    }
                    else if (ret == 1)
                    {
                        // Reactivation may replace rec through the ref argument when a fixed
                        // construction is converted, so the object removed afterwards is the
                        // replacement.
                        ReactivateToAllowChanges(ref rec, deleteCNCFileIfExists: true, askUser:false);
                        RemoveReconstruction(rec);
                        return;
                    }
                }
            }

            // Fixed connectors are never removed here, but the flag refresh at the end still runs.
            if (vo is Support)
            {
                var vo_in_cnc = ((Support)vo).IsInCNCFile;
                if (!((Support)vo).IsFixedConnector)
                {
                    RemoveSupport((Support)vo);
                }
            }
            else if (vo is MaterialBlock)
            {
                // After removing the material block the method returns early, skipping the flag
                // refresh.
                if (askUserWhatToDo)
                {
                    if (ExoMessageBox.Show(ConfigBase.Translation["Nesting.ReallyDestroyMaterialBlock"] + " (" + vo.Name + ")", "Nesting", MessageBoxButton.YesNo) == MessageBoxResult.No) return;

                }
                RemoveMaterialBlock();
                return;
            }
            else if (vo is Reconstruction)
            {
                if (askUserWhatToDo)
                {
                    if (ExoMessageBox.Show(ConfigBase.Translation["Nesting.ReallyDestroyReconstruction"] + " (" + vo.Name + ")", "Nesting", MessageBoxButton.YesNo) == MessageBoxResult.No) return;
                }
                var vo_in_cnc = ((Reconstruction)vo).IsInCNCFile == true;

                RemoveReconstruction((Reconstruction)vo);
            }
            // IsInCNCFile flags are refreshed only while a material block exists.
            if (this.MaterialBlock != null)
                RefreshIsInCNCFileFlags();
        }
        #endregion

        #region app Event
        /// <summary>
        /// Trims the viewer's default context-menu entries only when no object part info is given
        /// (p is null); the work is timed by a BenchmarkToken.
        /// </summary>
        private void OnContextMenuTuner(ToolStripItemCollection m, ObjectPartInfo p)
        {
            if (m == null) return;
            if (p != null) return;
            using (new BenchmarkToken("OnContextMenuTuner(m,p)"))
            {
                ProcessorContextMenuManager.RemoveUndesiredViewerEntries(m);
            }
        }
        #endregion

        #endregion

        #region rigid diconnect

		/// <summary>
		/// Makes a fixed or CNC-written reconstruction editable again; returns true when it is
		/// editable afterwards, false on null, a disposed object, a declined prompt, a vetoed CNC
		/// deletion or a failed conversion.
		/// </summary>
		public bool ReactivateToAllowChanges(ref Reconstruction rec, bool deleteCNCFileIfExists, bool askUser)
		{
			// A reconstruction that is neither position-fixed nor a FixedReconstructions needs no
			// work and succeeds at once, before the null and disposed checks.
			if (rec != null && !rec.IsPositionFixed && !(rec is FixedReconstructions))
			{
				return true;
			}
			if (rec == null || rec.IsDisposedViewerObject)
			{
				return false;
			}
            if (askUser && ExoMessageBox.Show(ConfigBase.Translation["Nesting.ReactivateFixedConstruction"], ConfigBase.Translation["Nesting"], MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
			{
				return false;
			}
			// A null IsInCNCFile counts as not in a CNC file.
			bool valueOrDefault = rec.IsInCNCFile.GetValueOrDefault();
			// The CNC file is deleted only when requested, when the reconstruction is marked as in
			// a CNC file, and when that file still exists.
			if (deleteCNCFileIfExists && valueOrDefault && rec.IsInCNCFileLastFoundFileDuringRefresh != null && File.Exists(rec.IsInCNCFileLastFoundFileDuringRefresh))
			{
				if (NestingDeleteCNCFileDelegate != null)
				{
					// A registered delete delegate can veto; returning false aborts before any
					// flag or object has changed.
					if (!NestingDeleteCNCFileDelegate(this, rec, rec.IsInCNCFileLastFoundFileDuringRefresh, askUser))
					{
						return false;
					}
				}
				else
				{
					global::DentalNesting.RunCNCProcess.DeleteCNCFile(rec.IsInCNCFileLastFoundFileDuringRefresh);
				}
			}
			// A plain reconstruction only loses its CNC flag; a FixedReconstructions is converted
			// to an unfixed reconstruction, and the ref parameter hands the new object back to the
			// caller.
			if (!(rec is FixedReconstructions))
			{
				rec.IsInCNCFile = false;
			}
			else
			{
				rec = ConvertReconstructionFromFixedReconstructionToUnfixed(rec as FixedReconstructions);
				if (rec == null)
				{
					return false;
				}
				// The converted object's distance-marker generation flag is cleared and its marker
				// deleted; UpdateDistanceMarkerState below runs without the missing-marker
				// message.
				rec._DeleteDistanceMarkerIsGeneratedFromStoredCurves(false);
				rec.DeleteDistanceMarker();
			}
			if (rec._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile > 0)
			{
				// A positive written-file ID becomes -1 - ID, for example 5 becomes -6; the result
				// is always -2 or less, distinct from -1, and the old ID is recovered by the same
				// formula.
				rec._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile = -1 - rec._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile;
			}
			// Cleared again here so the converted object from the fixed branch is also marked as
			// not in a CNC file.
			rec.IsInCNCFile = false;
			// The freeform flags of the reconstruction and each support are updated before the
			// block-wide flag refresh, the clearing of collision markers and the colour update.
			rec.UpdateFreeformFlag();
			foreach (Support support in rec.Supports)
			{
				support.UpdateFreeformFlag();
			}
			RefreshIsInCNCFileFlags();
			ClearCNCCollisionMarkers();
			rec.UpdateDistanceMarkerState(showMissingDistanceMarkerMessage: false);
			rec.UpdateNestingColors();
			return true;
		}
		#endregion

        #region CNC cols test
        /// <summary>
        /// Shows the CNC file or its simulation for one reconstruction; simulationOnly true shows
        /// only the simulation mesh, false only the CNC file object, null tries both.
        /// </summary>
        public bool ShowCNCFileForConstruction(Reconstruction rec, bool? simulationOnly)
        {
            // Any earlier simulation object is removed first, even when the settings checks below
            // return false.
            CNCFileSimulationObjectsDeleteAndCleanup();

            if (simulationOnly == true)
            {
                // Simulation needs its button visible in the main UI or the context menu and also
                // allowed; the CNC view needs the CNC buttons not hidden everywhere.
                if (!ApplicationSettings.NestingShowSimulationButtonInMainUI && !ApplicationSettings.NestingShowSimulationButtonInContextMenu)
                    return false;
                if (!ApplicationSettings.NestingShowSimulationButtonAllowed)
                    return false;
            }
            else
            {
                if (ApplicationSettings.NestingShowCNCButtonsHiddenInGUIEverywhere)
                    return false;
            }

            using (new HourGlassHolder())
            {
                // Without a material block or a block file name, the method returns false.
                if (MaterialBlock != null && MaterialBlock.FileName != null)
                {
                    var cncInfoForeachFile = new Dictionary<string, CNCFileInformation.Information>();
                    // FindCNCFileNames also fills cncInfoForeachFile with the parsed information
                    // for each name it returns.
                    var cncNames = CNCFileInformation.Information.FindCNCFileNames(MaterialBlock.FileName, MaterialBlock.MaterialBlockID, MaterialBlock.MaterialDescriptor, cncInfoForeachFile,
                        visToolNum: null,
                        listMachs: VisualizeCNCMachineDescriptors);
                        
                    if (cncNames != null && cncNames.Count > 0)
                    {
                        Exception accu = null;
                        foreach (var cnc in cncNames)
                        {
                            try
                            {
                                var cncinfo = cncInfoForeachFile[cnc];
                                // Files whose information is null are not skipped; only parsed
                                // files that lack the reconstruction are passed over.
                                if (cncinfo != null)
                                {
                                    if (!cncinfo.ContainsReconstruction(rec))
                                        continue;
                                }

                                // ----------------------------------
                                // Show CNC-File via Simulation-File
                                // ----------------------------------
                                bool? showRet = null;
                                // The previous CNC file object is kept so the change event can
                                // report the old and the new object.
                                var cncFileObjectSleepingOverNext = CNCFileObject;
                                if (simulationOnly != true)
                                {
                                    {
                                        // Assigning the name selects the CNC file object; only
                                        // when one results is it drawn and the file counted as
                                        // shown.
                                        CNCFileObjectName = cnc;
                                        if (CNCFileObject != null)
                                        {
                                            CNCFileObject.Viewer.EnforceDrawNow();
                                            showRet = true;
                                        }
                                    }
                                }
                                if (simulationOnly != false)
                                {
                                    //Without object, but clean reg of rec with cnc file name
                                    if (simulationOnly == true)
                                    {
                                        // In simulation-only mode the CNC object name is cleared
                                        // and the simulation objects removed again before loading.
                                        CNCFileObjectName = null;
                                        CNCFileSimulationObjectsDeleteAndCleanup();
                                    }
                                    var simFile = global::DentalNesting.RunCNCProcess.FindSimulationFileForCNCFile(cnc);
                                    if (!string.IsNullOrEmpty(simFile))
                                    {
                                        if (File.Exists(simFile))
                                        {
                                            try
                                            {
                                                ViewerObject simobj = null;

                                                // A simulation file with no triangles is disposed
                                                // and thrown as an error; the local catch shows the
                                                // load error with the file path, and the loop goes
                                                // on to the next file.
                                                simobj = new ViewerObject(this.Scene, simFile, true, false);

                                                if (simobj.TriangleCount == 0)
                                                {
                                                    simobj.Dispose();
                                                    throw new Exception("ErrorNoTriangles");
                                                }

                                                // Vertex colouring is switched on only when the
                                                // loaded mesh reports vertex colours.
                                                if (simobj.GetMeshData_Int("MeshFileLoadedVertexColors").GetValueOrDefault(0) != 0)
                                                {
                                                    simobj.UseVertexColoring = true;
                                                }
                                                simobj.NameShort = ConfigBase.Translation["NestingCNCSimulationObject"];
                                                simobj.RenderMaterial = ColorParams.GetRenderMaterial("Nesting.CNCSimulationObject");
                                                simobj.Opacity = ColorParams.GetOpacity("Nesting.CNCSimulationObject");
                                                this.CNCFileSimulationObject = simobj;
                                                if (this.OnCNCObjectFileChanged != null)
                                                {
                                                    this.OnCNCObjectFileChanged(this, cncFileObjectSleepingOverNext, CNCFileObject != null ? CNCFileObject : null);
                                                }
                                                showRet = true;
                                                // The design's opacity changes only when the
                                                // registration took the reconstruction, the opacity
                                                // setting is enabled and its value is not NaN.
                                                var taken = CNCFileSimulationRegisterReconstruction(simobj, rec);
                                                if (taken)
                                                {
                                                    if (ApplicationSettings.NestingShowSimulationChangeOpacityOfDesignEnabled && !double.IsNaN(ApplicationSettings.NestingShowSimulationChangeOpacityOfDesign))
                                                    {
                                                        rec.OpacitySignedWithVisibility = ApplicationSettings.NestingShowSimulationChangeOpacityOfDesign;
                                                    }
                                                }
                                            }
                                            catch (Exception)
                                            {
                                                ExoMessageBox.Show(ConfigBase.Translation["ErrorLoadingFile"] + ":" + simFile);
                                            }
                                        }
                                    }
                                }
                                // The first file that showed something ends the search; showRet is
                                // only ever set to true, so this returns true.
                                if (showRet != null)
                                {
                                    this.Scene.EnforceDrawNow();
                                    return (bool)showRet;
                                }
                            }
                            catch (Exception e)
                            {
                                accu = e;
                            }
                        }
                        // When no file was shown, only the last exception caught is reported,
                        // without rethrowing, and the method returns false.
                        if (accu != null)
                        {
                            ErrorReporting.HandleException(accu, throwAgain: false);
                        }
                    }
                }
            }
            return false;
        }
        #endregion  
       
        #region StampOut-SnappingTargets
        /// <summary>
        /// For each reconstruction with a distance marker, adds a hidden, unserialized copy of the
        /// marker mesh, with mouse collision off, to m_StampOutSnappingTargets, creating the list
        /// on first use.
        /// </summary>
        private void AddStampOutSnappingTargets(MaterialBlockTypeDescriptor mdesc, L.List<Reconstruction> reconstructions)
        {
            if (mdesc == null) return;
            if (reconstructions == null) return;

            List<ViewerObject> cols = reconstructions.Where(x=>x.DistanceMarker != null).Select(x=>x.DistanceMarker).ToList();
            // When no reconstruction has a marker, the list is not created.
            if (cols.Count == 0) return;
            if (m_StampOutSnappingTargets == null) m_StampOutSnappingTargets = new List<ViewerObject>();

            foreach (var tria in cols)
            {
                var _all = tria;

                ViewerObject targetCol = new NestingCollisionObject(this); //NestingCollisionObject!!!
                targetCol.CopyMeshFrom(_all);
                targetCol.IsAddedToViewer = false;
                targetCol.IsMouseCollider = MouseColliderState.Off; //Off!!!
                targetCol.Visible = false;
                targetCol.SerializationDisabled = true;
                targetCol.NameShort = "NestingCollider_StampOutTarget";

                m_StampOutSnappingTargets.Add(targetCol);

            }
        }
        #endregion

        #region StampOut
        /// <summary>
        /// Wraps a single reconstruction in a list; null returns false without asking.
        /// </summary>
        public bool RemoveReconstructionFromBlockUnrevertable(Reconstruction rec, bool askUser)
        {
            if (rec == null) return false;
            var recs = new List<Reconstruction>();
            recs.Add(rec);
            return RemoveReconstructionFromBlockUnrevertable(recs, askUser);
        }

        /// <summary>
        /// Cuts the reconstructions' material out of the block and removes them from the nesting;
        /// returns false for an empty list, a missing or empty block, or a cancelled prompt.
        /// </summary>
        public bool RemoveReconstructionFromBlockUnrevertable(List<Reconstruction> recs, bool askUser)
        {
            if (recs == null) return false;
            if (recs.Count == 0) return false;

            if (m_MaterialBlock == null) return false;
            if (m_MaterialBlock.TriangleCount == 0) return false;

            if (askUser)
            {
                // For one reconstruction the dialog offers OK and Cancel; any result other than 0
                // cancels.
                if (recs.Count == 1)
                {
                    var items = new List<MultiMessageBoxItemData>();
                    items.Add(new MultiMessageBoxItemData(ConfigBase.Translation["OK"], ConfigBase.Translation["Nesting.RemoveMaterialFromBlock"] + " ( " + recs.Count.ToString() + " ) ", ConfigBase.Icon["StampOutReconstructions"]));
                    items.Add(new MultiMessageBoxItemData(ConfigBase.Translation["Cancel"], "", ConfigBase.Icon["Cancel.Icon"]));

                    // Now ask the user:
                    if (0 != MultiMessageBox.Show(ConfigBase.Translation["Nesting.StampOutReconstructionQuestion"], items))
                        return false;
                }
                else
                {
                    // Keeps the non-null reconstructions that are marked as in a CNC file.
                    var is_atLeastOnce_cnc = recs.Where(rec => ((rec != null && (rec is Stabilizer || (rec != null))) && rec.IsInCNCFile == true)).ToList();

                    var items = new List<MultiMessageBoxItemData>();
                    // The CNC-only choice appears only when some but not all reconstructions are
                    // in a CNC file, which makes three items instead of two.
                    if (is_atLeastOnce_cnc.Count > 0 && is_atLeastOnce_cnc.Count < recs.Count) 
                        items.Add(new MultiMessageBoxItemData(ConfigBase.Translation["Nesting.StampOutReconstructionQuestion.OnlyCNC"], ConfigBase.Translation["Nesting.RemoveMaterialFromBlock"] + " ( " + is_atLeastOnce_cnc.Count.ToString() + " ) ", ConfigBase.Icon["Nesting.ShowCNC"]));
                    items.Add(new MultiMessageBoxItemData(ConfigBase.Translation["Nesting.StampOutReconstructionQuestion.All"], ConfigBase.Translation["Nesting.RemoveMaterialFromBlock"] + " ( " + recs.Count.ToString() + " ) ", ConfigBase.Icon["StampOutReconstructions"]));
                    items.Add(new MultiMessageBoxItemData(ConfigBase.Translation["Cancel"], "", ConfigBase.Icon["Cancel.Icon"]));

                    // Now ask the user:
                    var ret = MultiMessageBox.Show(ConfigBase.Translation["Nesting.StampOutReconstructionQuestion"], items);
                    if (ret < 0)
                        return false;
                    // Cancel is always the last item, whether two or three are shown.
                    if (ret == items.Count - 1)
                        return false;
                    // With three items, index 0 is the CNC-only choice; for example 5
                    // reconstructions with 2 in CNC files and choice 0 leaves 2 to stamp out.
                    if (items.Count == 3 && ret == 0)
                    {
                        recs = is_atLeastOnce_cnc;
                    }
                }
            }
            using (new HourGlassHolder())
            using (new UpdateRendereEffectsHolder(this))
            {
                // The written state is captured before anything changes so the completion event
                // can report it.
                bool wasWritten = this.NestingWasWritten;

                // When a block snapshot from before the first stamp-out exists, the material is
                // removed from that snapshot and the revert routine runs; otherwise the current
                // block is cut directly.
                if (m_MaterialBlockBeforeFirstStampOut != null)
                {
                    m_MaterialBlockBeforeFirstStampOut.RemoveReconstructionMaterialFromBlock(recs, null);
                    RemoveReconstructionMaterialFromBlock_Revert();
                }
                else
                {
                    m_MaterialBlock.RemoveReconstructionMaterialFromBlock(recs);
                }

                MaterialBlockTypeDescriptor mdesc = null;
                if (m_MaterialBlock != null)
                    mdesc = m_MaterialBlock.MaterialDescriptorInstance;

                // Snapping targets are built from the reconstructions' markers before the
                // reconstructions are removed below.
                if (this.NestingSnapReconstructionEnabledPossibleAtAllForThisBlank == true)
                {
                    AddStampOutSnappingTargets(mdesc, recs);
                }

                foreach (var rec in recs)
                {
                    RemoveReconstruction(rec);
                }
                RefreshIsInCNCFileFlags();

                // Marks the nesting as not written and removes CNC files without asking, then
                // raises the event with the earlier written state.
                NestingInvalidateWrittenStatus(removeCNCFiles: true, askUser: false);
                if (this.OnRemoveReconstructionFromBlockUnrevertableDone != null)
                    this.OnRemoveReconstructionFromBlockUnrevertableDone(this, wasWritten);
            }
            return true;
        }
        
        /// <summary>
        /// Snapping is possible only with a block that does not use preform placement and a
        /// positive snap distance, and not when the support-holder exclusion is enabled and the
        /// holder area has triangles.
        /// </summary>
        public bool NestingSnapReconstructionEnabledPossibleAtAllForThisBlank
        {
            get
            {
                if (this.m_MaterialBlock == null)
                    return false;
                if (this.m_MaterialBlock.PreformPlacementUsed == true)
                    return false;
                if (ApplicationSettings.NestingSnapReconstructionDistance > 0)
                {
                    if (ApplicationSettings.NestingSnapReconstructionDisableForSupportHolderCase)
                    {
                        if (this.m_MaterialBlockSupportHolderArea != null)
                        {
                            if (this.m_MaterialBlockSupportHolderArea.TriangleCount > 0)
                            {
                                return false;
                            }
                        }
                    }
                    return true;
                }
                return false;
            }
        }
        #endregion

        /// <summary>
        /// False when the stabilizer support diameter is NaN or infinite, or when the block's
        /// material descriptor is known and not a sinter material; with no block, a finite diameter
        /// is enough.
        /// </summary>
        public bool StabilizerAllowed
        {
            get
            {
                var stabdiameter = GetNestingParameterOrDefault(NestingParam.SupportDiameterOnStabilizer); 

                if (double.IsNaN(stabdiameter)) return false;
                if (double.IsInfinity(stabdiameter)) return false;

                if (MaterialBlock != null)
                {
                    var matdex = MaterialBlock.MaterialDescriptorInstance;
                    if (matdex != null && matdex.IsSinterMaterial == false)
                        return false;
                }
                return true;
            }
        }

    }
}
