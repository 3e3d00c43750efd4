/*
 * Works out the milling (stamp-out) direction of a reconstruction in its nesting from the
 * insertion, occlusal and secondary axes of its parts. It also drives the surface visualizations,
 * which are undercuts and holder clamp open areas. CalculateMillingAxis sums the part axes into
 * one bridge axis and may clamp it through Nesting.ClampAxis.
 * UpdateSurfaceVisualizationModeIfNeeded uses that axis, caches the result as texture 0 and stores
 * the matrix and machine axes it used as mesh data. ClearSurfaceVisualizationModeIfNeeded compares
 * that mesh data with the current machine axes to decide when to discard the texture. The file
 * also builds report file names from each part's save name and project directory, and keeps the
 * axis last used to remove this reconstruction from a block.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;

namespace DentalNesting {
    public partial class Reconstruction : ViewerObject {

        #region Public Accessors
        /// <summary>
        /// Builds one path per distinct non-empty saveFileName by joining the bare file name with
        /// that part's projectDir. Two parts whose saves differ only in directory therefore both
        /// produce an entry. The result is an empty list when m_Parts is null or no part has a save
        /// name.
        /// </summary>
        public virtual List<string> SaveFileNamesInProjectDir {
            get {
                List<string> ret = new List<string>();
                List<string> retLinkPath = new List<string>();
                if (this.m_Parts == null)
                    return (ret);
                foreach (Part p in this.m_Parts) {
                    if (p.saveFileName != null && p.saveFileName != "" && ret.Contains(p.saveFileName) == false) {
                        // The name is added to ret before the path calls run, so a part that
                        // throws (for example because Path.Combine rejects a null projectDir)
                        // still counts as seen and is skipped without a path.
                        try {
                            ret.Add(p.saveFileName);
                            string n = Path.GetFileName(p.saveFileName);
                            string dir = p.projectDir;
                            retLinkPath.Add(Path.Combine(dir, n));
                        } catch (Exception ) {
                            continue;
                        }
                    }
                }
                return (retLinkPath);
            }
        }

        public virtual string FileNamesForDisplayInReports {
            get {
                // The FileName with the nesting queue postfix removed is the fallback for material
                // blocks, when the project-dir setting is off, and when no project paths exist.
                string fileNameWithoutFileQueuePostFix = NestingQueue.FileNameWithoutNestingQueueFilenamePostfix(this.FileName);

                if (this is MaterialBlock)
                    return (fileNameWithoutFileQueuePostFix);

                if (!DentalData.Config.ApplicationSettings.NestingContentDocumentationShowFileNamesFromProjectDir)
                    return (fileNameWithoutFileQueuePostFix);

                List<string> lsFullPathes = this.SaveFileNamesInProjectDir;
                if (lsFullPathes == null || lsFullPathes.Count == 0)
                    return (fileNameWithoutFileQueuePostFix);

                // The first entry stays a full path; later entries are appended as bare names
                // without extension. Example: paths d1\x.stl, d2\y.stl and d3\x.stl give
                // "d1\x.stl+y", because "x" is already contained in the result.
                string retVal = lsFullPathes[0];
                if (lsFullPathes.Count > 1 && !DentalData.Config.ApplicationSettings.NestingContentDocumentationShowFileNamesFromProjectDirOnlyFirst) {
                    for (int i = 1; i < lsFullPathes.Count; i++) {
                        try {
                            string sFileName = Path.GetFileNameWithoutExtension(lsFullPathes[i]);
                            // This is a plain substring test against the whole string built so
                            // far, directory text included, so any name that occurs anywhere in it
                            // is not appended again.
                            if (retVal.Contains(sFileName))
                                continue;
                            retVal += "+" + sFileName;
                        }
                        catch {
                        }
                    }
                }
                return (retVal);
            }
        }

        /// <summary>
        /// Holds whatever axis OnRemoveReconstructionMaterialFromBlockDone stored last, or the
        /// field's initial value until that runs.
        /// </summary>
        public Vec3 RemoveReconstructionMaterialFromBlockAxisLast { get { return (this.m_RemoveReconstructionMaterialFromBlockAxis); } }

        #endregion

        #region Public Methods

        /// <summary>
        /// Stabilizers, material blocks and border dummies are excluded, and so are reconstructions
        /// that are not in the viewer, have no nesting, sit in a temporarily hidden nesting or are
        /// already in a CNC file.
        /// </summary>
        public bool SurfaceVisualizationModePossible {
            get {
                Reconstruction reco = this;
                // Reco not valid for visualization
                if (reco == null || reco is Stabilizer || reco is MaterialBlock || (reco is MaterialBlockBorderDummy))
                    return (false);
                if (!this.IsAddedToViewer || this.Nesting == null || this.Nesting.IsTemporaryHiddenNesting || this.IsInCNCFile == true)
                    return (false);
                // The clamp open area marks mode additionally needs this reconstruction to use a
                // holder clamp open area definition.
                if (this.Nesting.SurfaceVisualizationMode == SurfaceVisualizationMode.HolderClampOpenAreaMillingMarksOnReconstruction &&
                    !this.HolderClampOpenAreaDefinitionUsedInReconstruction)
                    return (false);                
                return (true);
            }
        }

        /// <summary>
        /// TRUE if reco is a modelbuilder reco and has SurfaceType.ResinInfiltratedAluminaFrameworkCFAP, ZirconiaFrameworkCFAP or CeramizationCFAP
        /// </summary>
        public bool IsModelBuilderPart {
            // Any returns false when PartsInLocalCS is empty, so a reconstruction without parts is
            // never a model builder part.
            get {
                return this.PartsInLocalCS.Any(p => p.surfaceType == SurfaceType.ResinInfiltratedAluminaFrameworkCFAP ||
                                                    p.surfaceType == SurfaceType.ZirconiaFrameworkCFAP ||
                                                    p.surfaceType == SurfaceType.CeramizationCFAP);
            }
        }

        /// <summary>
        /// Without force, the cached visualization counts as stale when there is no nesting, the
        /// reconstruction is not in the viewer, the nesting is hidden, or texture 0 is missing. It
        /// is also stale when a stored axis is invalid, when the stored Z no longer matches machine
        /// Z, or when, on a 4-axis machine, the stored X differs from machine X (dot below 0.9999,
        /// about 0.81 degrees). Stale or forced means the texture and the three mesh data entries
        /// are reset.
        /// </summary>
        public void ClearSurfaceVisualizationModeIfNeeded(bool force) {
            if (!force) {
                if (this.Nesting == null || !this.IsAddedToViewer || this.Nesting.IsTemporaryHiddenNesting)
                    force = true;
                else if (this.GetTexture(0) == null)
                    force = true;
                else {
                    // A missing entry becomes default(Vec3) through GetValueOrDefault and is then
                    // caught by the zero-vector test below.
                    Vec3 visualizationModeTextureLastAxisX = this.GetMeshData_Direction("SurfaceVisualizationMode_LastAxisX", true).GetValueOrDefault();
                    Vec3 visualizationModeTextureLastAxisZ = this.GetMeshData_Direction("SurfaceVisualizationMode_LastAxisZ", true).GetValueOrDefault();
                    if (visualizationModeTextureLastAxisZ.isNaN_Or_Infinity || visualizationModeTextureLastAxisZ.isZeroVector ||
                        visualizationModeTextureLastAxisX.isNaN_Or_Infinity || visualizationModeTextureLastAxisX.isZeroVector)
                        force = true;
                    else if (!AreStampoutDirectionsEqual(visualizationModeTextureLastAxisZ, this.Nesting.MachineAxisZ, false))
                        force = true;
                    else if (this.Nesting.CurrentMachineDescriptor != null && this.Nesting.Is4AxisMachine && visualizationModeTextureLastAxisX.Dot(this.Nesting.MachineAxisX) < 0.9999)
                        force = true;
                }
            }
            if (force) {
                // Resetting the axes to zero makes later non-forced calls treat the state as
                // stale, so clearing again is harmless.
                this.SetTexture(0, false, null);
                this.SetMeshData_Matrix4("SurfaceVisualizationMode_LastMatrix", null);
                this.SetMeshData_Direction("SurfaceVisualizationMode_LastAxisX", Vec3.Zero, true, true);
                this.SetMeshData_Direction("SurfaceVisualizationMode_LastAxisZ", Vec3.Zero, true, true);
            }
        }

        /// <summary>
        /// updates if not already visualized or if forced 
        /// </summary>
        /// <returns>Result True if OK, false if nothing to visualize</returns>
        public bool UpdateSurfaceVisualizationModeIfNeeded(bool forceUpdate) {
            // An early exit always clears with force, so a disabled or impossible mode leaves no
            // colored texture or stored axes behind.
            Reconstruction reco = this;
            // nothing to do or not relevant
            if (this.Nesting == null || this.Nesting.IsTemporaryHiddenNesting ||
              this.Nesting.SurfaceVisualizationMode == SurfaceVisualizationMode.NoVisualization ||
              !this.SurfaceVisualizationModePossible
              ) {
                ClearSurfaceVisualizationModeIfNeeded(true);
                return (false);

            }
            // The HourGlassHolder is disposed on every return path out of this using block,
            // including the early returns.
            using (new HourGlassHolder()) {

                SurfaceVisualizationMode surfaceVisualizationMode = this.Nesting.SurfaceVisualizationMode;

                // The clamp open area marks mode is handled entirely by
                // HolderClampOpenArea_VisualizeAreas. It ignores forceUpdate and never writes the
                // LastMatrix or LastAxis mesh data.
                if (surfaceVisualizationMode == SurfaceVisualizationMode.HolderClampOpenAreaMillingMarksOnReconstruction) {
                    // clear last ClampOpenArea visualization
                    if (!this.HolderClampOpenAreaDefinitionUsedInReconstruction) {
                        this.HolderClampOpenArea_VisualizeAreas(false);
                        ClearSurfaceVisualizationModeIfNeeded(false);
                        return (false);
                    }
                    else {
                        return (this.HolderClampOpenArea_VisualizeAreas(true) == RetVal.OK);
                    }
                }

                // A texture is only rebuilt when forced or absent; an existing texture is kept
                // without checking the axes, which is left to
                // ClearSurfaceVisualizationModeIfNeeded.
                if (forceUpdate || reco.GetTexture(0) == null) {

                    // The correction is 0 without a descriptor or when angles A and B are equal, 1
                    // when B is smaller than A and -1 when B is larger. Example: A=30 and B=20
                    // give 1.
                    int surfaceVisualizationMode_4Axis_AngleCorrection = 0;
                    if (this.Nesting.CurrentMachineDescriptor != null && this.Nesting.CurrentMachineDescriptor.MachineAngleA != this.Nesting.CurrentMachineDescriptor.MachineAngleB)
                        surfaceVisualizationMode_4Axis_AngleCorrection = this.Nesting.CurrentMachineDescriptor.MachineAngleB < this.Nesting.CurrentMachineDescriptor.MachineAngleA ? 1 : -1;
                    using (new HourGlassHolder()) {
                        // Supports of this reconstruction go into the ignore list and are left out
                        // of the distance checks during visualization.
                        List<ViewerObject> ignoreDistanceObjectsList = new List<ViewerObject>();
                        if (reco.Supports != null) {
                            foreach (Support supportOfReco in reco.Supports) {
                                ignoreDistanceObjectsList.Add(supportOfReco);
                            }
                        }
                        var materialColorReferenced = reco.ColorDiffuse;
                        // Alpha, red and blue come from the diffuse color and green is forced to
                        // 255.
                        var readColor = Color.FromArgb(materialColorReferenced.A, materialColorReferenced.R, 255, materialColorReferenced.B);
                        // The angle-based modes pass -1 as the distance limit; every other mode
                        // uses the nesting's maximum undercut distance.
                        double maxVisualizationDistance = surfaceVisualizationMode == SurfaceVisualizationMode.UndercutsByAnglesBoth || surfaceVisualizationMode == SurfaceVisualizationMode.UndercutsByAnglesBottom || surfaceVisualizationMode == SurfaceVisualizationMode.UndercutsByAnglesTop
                            ? -1
                            : this.Nesting.SurfaceVisualizationMode_MaxUndercutDistance;

                        if (surfaceVisualizationMode == SurfaceVisualizationMode.UndercutsByAnglesBoth || surfaceVisualizationMode == SurfaceVisualizationMode.UndercutsByAnglesBoth) {
                            // This call passes both top and bottom angle limits against machine Z,
                            // so undercuts are judged from both sides in one pass.
                            GreenBody.VisualizeUndercutAngles(
                                reco,
                                this.Nesting.MachineAxisZ,
                                this.Nesting.SurfaceVisualizationMode_AnglesAllowedFromTop,
                                surfaceVisualizationMode_4Axis_AngleCorrection,
                                this.Nesting.SurfaceVisualizationMode_AnglesAllowedFromBottom,
                                maxVisualizationDistance,
                                readColor,
                                ignoreDistanceObjectsList);
                        }
                        else if (surfaceVisualizationMode == SurfaceVisualizationMode.UndercutsByAnglesTop || surfaceVisualizationMode == SurfaceVisualizationMode.UndercutsTop) {
                            // Here NaN replaces the bottom limit. UndercutsTop also takes this
                            // path and carries the nesting's max undercut distance, not -1.
                            GreenBody.VisualizeUndercutAngles(
                                reco,
                                this.Nesting.MachineAxisZ,
                                this.Nesting.SurfaceVisualizationMode_AnglesAllowedFromTop,
                                surfaceVisualizationMode_4Axis_AngleCorrection,
                                double.NaN,
                                maxVisualizationDistance,
                                readColor,
                                ignoreDistanceObjectsList);
                        }
                        else if (surfaceVisualizationMode == SurfaceVisualizationMode.UndercutsByAnglesBottom || surfaceVisualizationMode == SurfaceVisualizationMode.UndercutsBottom) {
                            // Machine Z is negated so the bottom side is checked with the bottom
                            // angle limit. UndercutsBottom also lands here.
                            GreenBody.VisualizeUndercutAngles(
                                reco,
                                -this.Nesting.MachineAxisZ,
                                this.Nesting.SurfaceVisualizationMode_AnglesAllowedFromBottom,
                                surfaceVisualizationMode_4Axis_AngleCorrection,
                                double.NaN,
                                maxVisualizationDistance,
                                readColor,
                                ignoreDistanceObjectsList);
                        }
                        else {
                            
                            // Every mode reaching this branch counts clamp open areas as material
                            // that is not milled, except HolderClampOpenAreaMilling. That mode
                            // also requires a definition used in the reconstruction, or it clears
                            // and fails.
                            bool treatHolderClampOpenAreasAsNoMillingMaterial = true;
                            if (surfaceVisualizationMode == SurfaceVisualizationMode.HolderClampOpenAreaMilling) {
                                treatHolderClampOpenAreasAsNoMillingMaterial = false;
                                if (!this.HolderClampOpenAreaDefinitionUsedInReconstruction) {
                                    ClearSurfaceVisualizationModeIfNeeded(true);
                                    return (false);
                                }
                            }

                            GreenBody.RemoveMaterialProperties rmv = this.GenerateRemoveMaterialProperties(treatHolderClampOpenAreasAsNoMillingMaterial);

                            // The direction codes passed on are 0 for both sides, 1 for top, -1
                            // for bottom and 4 for holder clamp open area milling.
                            int direction = 0; // both
                            if (surfaceVisualizationMode == SurfaceVisualizationMode.UndercutsTop) {
                                direction = 1;
                            }
                            else if (surfaceVisualizationMode == SurfaceVisualizationMode.UndercutsBottom) {
                                direction = -1;
                            }
                            else if (surfaceVisualizationMode == SurfaceVisualizationMode.HolderClampOpenAreaMilling) {
                                direction = 4;
                            }


                            // The normalized milling axis is clamped to the machine limits, so the
                            // coloring follows the axis the nesting can actually mill.
                            Vec3 millingAxis = reco.CalculateMillingAxis(true, ClampMachineAxisLimits.Machine);
                            if (GreenBody.VisualizeUndercuts(
                                reco,
                                millingAxis,
                                direction,
                                this.Nesting.SurfaceVisualizationMode_MaxUndercutDistance,
                                rmv,
                                readColor,
                                ignoreDistanceObjectsList) != RetVal.OK) {
                                // A failed visualization clears the texture and stored axes with
                                // force, so no partial result stays cached.
                                ClearSurfaceVisualizationModeIfNeeded(true);
                                return (false);
                            }
                        }
                        // The matrix and current machine axes are stored so that
                        // ClearSurfaceVisualizationModeIfNeeded can later detect a change of
                        // machine orientation.
                        reco.SetMeshData_Matrix4("SurfaceVisualizationMode_LastMatrix", reco.MatrixToWorld);
                        reco.SetMeshData_Direction("SurfaceVisualizationMode_LastAxisX", this.Nesting.MachineAxisX, true, true);
                        reco.SetMeshData_Direction("SurfaceVisualizationMode_LastAxisZ", this.Nesting.MachineAxisZ, true, true);
                        return (true);
                    }
                }
                // This is reached when a texture already exists and no update was forced.
                return (true);
            }
        }

        /// <summary>
        /// Collects one axis per distinct direction needed to mill the sub-parts. Telescopes,
        /// plateless dies, abutments and titanium meshes with a relevant occlusal axis give their
        /// occlusal axis. Bottom mill parts other than titanium mesh, overpress parts and
        /// frameworks give their insertion axis. A stabilizer, unless the setting applies, returns
        /// only the unclamped result of CalculateMillingAxis.
        /// </summary>
        public List<Vec3> FindMillingAxesOfSubParts(bool setNegativeZSignToAxesFromTop) {
            List<Vec3> retVal = new List<Vec3>();
            if (this is Stabilizer && !DentalData.Config.ApplicationSettings.NestingStampOutStabilizerInBridgeDirection) {
                retVal.Add(this.CalculateMillingAxis(true, ClampMachineAxisLimits.None));
                return (retVal);
            }
            foreach (Part p in this.PartsInGlobalCS) {
                // The secondary axis is preferred when valid; otherwise axisO is used without
                // being checked here.
                Vec3 axisOcclusal = p.axisSecondary.isNaN_Or_Infinity || p.axisSecondary.isZeroVector ? p.axisO : p.axisSecondary;
                Vec3 axisInsert = p.axisInsertion;
                // The insertion axis falls back to the bridge insertion axis. Attachments and
                // overpress parts then fall back to the occlusal axis.
                if (axisInsert.isNaN_Or_Infinity || axisInsert.isZeroVector)
                    axisInsert = p.axisInsertionForBridge;
                if (axisInsert.isNaN_Or_Infinity || axisInsert.isZeroVector) {
                    if (p.typeString != null) {
                        // for attachments using axisZ as opposing axis as primary (see preparation check)
                        if (p.typeString == "Attachment" || p.typeString.ToLowerInvariant().Contains("overpress"))
                            axisInsert = axisOcclusal;
                    }
                }

                // The insertion axis is turned into the machine Z half-space, so axes of opposite
                // sign describe the same direction.
                if (axisInsert.Dot(this.Nesting.MachineAxisZ) < 0)
                    axisInsert = -axisInsert;
                if (p.typeString == "PrimaryTelescope" || p.typeString == "ModelPlatelessDie" || p.typeString == "Abutment" || p.typeString == "AbutmentTop" ||
                    (p.surfaceType == SurfaceType.TitaniumMesh && p.HasRelevantAxisOcclusal == true)) {
                    // secondary telescope are bottom mill parts
                    if (!axisOcclusal.isNaN_Or_Infinity && !axisOcclusal.isZeroVector) {
                        Vec3 ax = axisOcclusal;
                        if (ax.Dot(this.Nesting.MachineAxisZ) < 0)
                            ax = -ax;
                        // The flag only negates occlusal axes, after they were turned toward
                        // machine Z; insertion axes keep their orientation.
                        if (setNegativeZSignToAxesFromTop)
                            ax = -ax;
                        retVal.Add(ax);
                    }
                }

                if (!axisInsert.isNaN_Or_Infinity && !axisInsert.isZeroVector) {
                    if ((p.IsBottomMillPart && p.surfaceType != SurfaceType.TitaniumMesh) ||
                        (p.typeString != null && p.typeString.ToLowerInvariant().Contains("overpress") ||
                        p.surfaceType == SurfaceType.FrameworkUpper || p.surfaceType == SurfaceType.FrameworkLower))
                        retVal.Add(axisInsert);
                }
            }

            // Walking from the end, each axis is removed when an earlier one is parallel or
            // antiparallel within abs(dot) >= 0.9999, so the first occurrence survives. Example:
            // [Z, -Z, X] becomes [Z, X].
            if (retVal.Count > 1) {
                for (int i = retVal.Count - 1; i >= 1; i--) {
                    Vec3 ax = retVal[i];
                    for (int j = 0; j < i; j++) {
                        if (Math.Abs(retVal[j].Dot(ax)) >= 0.9999) {
                            retVal.RemoveAt(i);
                            break;
                        }
                    }
                }
            }
            return (retVal);
        }

        public Vec3 CalculateMillingAxis(bool normalize, ClampMachineAxisLimits clampToMachineAxis = ClampMachineAxisLimits.None) {
            // Both output lists are passed as null, so only the axis itself is computed.
            return (this.CalculateMillingAxis(normalize, clampToMachineAxis, null, null));

        }
        /// <summary>
        /// Sums part axes into bridgeAxes, preferring the bridge splitter direction or occlusal
        /// axes of telescope-like parts (bsd), then falls back to pontic and prep insertion axes.
        /// The optional lists collect the axes that contributed, for callers that test them
        /// separately. When the sum is zero, the zero vector is returned without normalizing or
        /// clamping.
        /// </summary>
        public Vec3 CalculateMillingAxis(bool normalize, ClampMachineAxisLimits clampToMachineAxis, List<Vec3> out_all_considered_bridge_axes_including_secondaries_NOT_preparation_axes_if_bridge_axes_exist, List<Vec3> out_axes_for_hard_limit_tests = null) {
            Reconstruction reco = this;
            Vec3 bridgeAxes = Vec3.Zero;
            Vec3 bridgeAxesForBridgeTeethAveraging = Vec3.Zero;
            Vec3 bridgeAxesForPonticHoleAveraging = Vec3.Zero;

            bool hasPrefabs = false;
            double millingTestLength;
            Vec3 machineAxisZ = this.Nesting.MachineAxisZ;

            // Unless the setting applies, a stabilizer simply takes machine Z.
            if (reco is Stabilizer && !DentalData.Config.ApplicationSettings.NestingStampOutStabilizerInBridgeDirection) {
                bridgeAxes += this.Nesting.MachineAxisZ;
                if (out_all_considered_bridge_axes_including_secondaries_NOT_preparation_axes_if_bridge_axes_exist != null)
                    out_all_considered_bridge_axes_including_secondaries_NOT_preparation_axes_if_bridge_axes_exist.Add(this.Nesting.MachineAxisZ);
            }
            else {
                Vec3 overallAverageDirectionSign = Vec3.Zero;
                // When machine Z equals world Z it serves directly as the sign reference.
                // Otherwise each part's first valid axis (bridge insertion, insertion, axisO,
                // secondary) is summed, normalized and turned toward machine Z, so that part axes
                // can be flipped into one half-space before summing and do not cancel out.
                if (machineAxisZ.isAlmostEqual_SinglePrecision(Vec3.AxisZ)) {
                    overallAverageDirectionSign = machineAxisZ;
                }
                else {
                    foreach (Part p in reco.PartsInGlobalCS) {
                        Vec3 testDir = p.axisInsertionForBridge;
                        if (testDir.isNaN_Or_Infinity || testDir.isZeroVector) {
                            testDir = p.axisInsertion;
                            if (testDir.isNaN_Or_Infinity || testDir.isZeroVector) {
                                testDir = p.axisO;
                                if (testDir.isNaN_Or_Infinity || testDir.isZeroVector) {
                                    testDir = p.axisSecondary;
                                    if (testDir.isNaN_Or_Infinity || testDir.isZeroVector) {
                                        continue;
                                    }
                                }
                            }
                        }
                        overallAverageDirectionSign += testDir;
                    }
                    overallAverageDirectionSign.Normalize();
                    if (overallAverageDirectionSign.Dot(machineAxisZ) < 0) {
                        overallAverageDirectionSign = -overallAverageDirectionSign;
                    }
                }

                Vec3 bsd = Vec3.Zero;
                Vec3? bridgeSplitterDirectionGlobal = this.BridgeSplitterDirectionGlobal;
                // A nonzero bridge splitter direction skips the whole part loop. The output lists
                // and hasPrefabs then stay untouched, and bsd becomes bridgeAxes below.
                if (DentalData.Config.ApplicationSettings.BridgeSplitAxisIsMainAxisInNesting && bridgeSplitterDirectionGlobal != null) {
                    if (!bridgeSplitterDirectionGlobal.Value.isZeroVector) {
                        bsd = bridgeSplitterDirectionGlobal.Value.GetNormalized();
                        // skip axes, only using axes as stored on bridge reco
                        goto skip;
                    }
                }
                foreach (Part p in reco.PartsInGlobalCS) {
                    Vec3 axisOcclusal = p.axisSecondary.isNaN_Or_Infinity || p.axisSecondary.isZeroVector ? p.axisO : p.axisSecondary;
                    Vec3 axisInsert = p.axisInsertion;
                    if (axisInsert.isNaN_Or_Infinity || axisInsert.isZeroVector)
                        axisInsert = p.axisInsertionForBridge;

                    if (axisInsert.isNaN_Or_Infinity || axisInsert.isZeroVector) {
                        if (p.typeString != null) {
                            // for attachments using axisZ as opposing axis as primary (see preparation check)
                            if (p.typeString == "Attachment" || p.typeString.ToLowerInvariant().Contains("overpress"))
                                axisInsert = axisOcclusal;
                        }
                    }

                    // Orientation uses the averaged reference here, not machine Z as in
                    // FindMillingAxesOfSubParts.
                    if (axisInsert.Dot(overallAverageDirectionSign) < 0)
                        axisInsert = -axisInsert;
                    // Model plate insertion axes add to bridgeAxes and the hard-limit list only.
                    if (p.typeString != null && p.typeString.StartsWith("ModelPlate")) {
                        // modelplates are converted to daiplates that cannot be bottom mill parts => add but dont look for BottomParts
                        bridgeAxes += axisInsert;
                        if (out_axes_for_hard_limit_tests != null && !axisInsert.isZeroVector && !axisInsert.isNaN_Or_Infinity)
                            out_axes_for_hard_limit_tests.Add(axisInsert);
                    }
                    else if (p.typeString == "PrimaryTelescope" || p.typeString == "Abutment" ||
                        p.typeString == "AbutmentTop" || (p.surfaceType == SurfaceType.TitaniumMesh && p.HasRelevantAxisOcclusal == true)) {
                        if (!axisOcclusal.isNaN_Or_Infinity && !axisOcclusal.isZeroVector) {
                            Vec3 axisRel = axisOcclusal;
                            if (axisRel.Dot(overallAverageDirectionSign) < 0) {
                                axisRel = -axisRel;
                            }
                            bridgeAxesForPonticHoleAveraging += axisRel;
                            bsd += axisRel;
                            if (out_all_considered_bridge_axes_including_secondaries_NOT_preparation_axes_if_bridge_axes_exist != null && !axisRel.isZeroVector)
                                out_all_considered_bridge_axes_including_secondaries_NOT_preparation_axes_if_bridge_axes_exist.Add(axisRel);
                            if (out_axes_for_hard_limit_tests != null && !axisRel.isZeroVector && !axisRel.isNaN_Or_Infinity)
                                out_axes_for_hard_limit_tests.Add(axisRel);
                        }
                    }
                    else if (p.typeString == "BiteSplint") {
                        if (!axisOcclusal.isNaN_Or_Infinity && !axisOcclusal.isZeroVector) {
                            Vec3 axisRel = axisOcclusal;
                            if (axisRel.Dot(overallAverageDirectionSign) < 0) {
                                axisRel = -axisRel;
                            }
                            bridgeAxesForPonticHoleAveraging += axisRel;
                            bsd += axisRel;
                            hasPrefabs = true;
                        }
                    }
                    else if (p.typeString == "AdaptedProstheticBase" || p.typeString == "ProstheticMonoblock" || p.typeString == "ProstheticBaseWithTeeth") {
                        // This resets hasPrefabs, but a BiteSplint part later in the list sets it
                        // again, so part order decides the final value.
                        hasPrefabs = false; // bridge splint and prefabricated abutment do not mix, they can be handled by offset milling
                                            // Prefabricated ATes and Prefabricated Bases have priority! They do not need insertion values and the reco will be replaced by a preset
                        bridgeAxes += axisInsert;
                    }
                    else if (p.typeString == "ProstheticBasePocket") {
                        // With the setting off, pockets contribute nothing. With it on, continue
                        // skips the bottom-mill tests below, so pockets never reach the
                        // bridge-axis output list.
                        if (!DentalData.Config.ApplicationSettings.NestingDentureBaseMillingDirectionUseAverageOfToothPockets)
                            continue;
                        bridgeAxes += axisInsert;
                        if (out_axes_for_hard_limit_tests != null && !axisInsert.isZeroVector && !axisInsert.isNaN_Or_Infinity) {
                            out_axes_for_hard_limit_tests.Add(axisInsert);
                        }
                        continue;
                    }
                    else if (p.typeString == "PartialFramework") {
                        bridgeAxes += axisInsert;
                    }
                    else if (p.ToothPartType != null) {
                        // Pontic and preparation axes are kept apart and only used when bridgeAxes
                        // ends up zero.
                        if (ToothPartTypeCollection.Pontics.Contains(p.ToothPartType.Value) || p.ToothPartType.Value == ToothPartType.ToothPrep) {
                            bridgeAxesForBridgeTeethAveraging += axisInsert;
                        }
                    }
                    else if (p.recoType == 61) {
                        // adapted restoration part model
                        bridgeAxes += axisInsert;
                    }

                    // stampout only dependent on bottom milled parts like wax and plastic surfaces. Not influenced by implant analogue, titanium mesh ( which would limit milling angle ) etc

                    if (!axisInsert.isNaN_Or_Infinity && !axisInsert.isZeroVector) {
                        // Bottom mill parts of these surface types only feed the hard-limit list;
                        // the next test decides whether they also add to bridgeAxes.
                        if (p.IsBottomMillPart) {
                            if (p.surfaceType == SurfaceType.Wax || p.surfaceType == SurfaceType.Blocker || p.surfaceType == SurfaceType.BlockPreparation || p.surfaceType == SurfaceType.TitaniumMesh ||
                                p.surfaceType == SurfaceType.PlastBase || p.surfaceType == SurfaceType.BoundingBox || p.surfaceType == SurfaceType.CobaltChrome) {
                                if (out_axes_for_hard_limit_tests != null && !axisInsert.isZeroVector && !axisInsert.isNaN_Or_Infinity) 
                                    out_axes_for_hard_limit_tests.Add(axisInsert);
                            }
                        }
                        // This can add an axis a second time for a part already handled above, for
                        // example a PartialFramework that is also a bottom mill part, which
                        // weights that axis double.
                        if ((p.IsBottomMillPart && p.surfaceType != SurfaceType.TitaniumMesh) ||
                            (p.typeString != null && p.typeString.ToLowerInvariant().Contains("overpress") ||
                            p.surfaceType == SurfaceType.FrameworkUpper || p.surfaceType == SurfaceType.FrameworkLower || p.recoType == 48)) {
                            // FRAMEWORKS have priority as they have to be adapted, resulting attributes for the maxilla will then be like the mandibla -> wrong axes
                            bridgeAxes += axisInsert;

                            if (out_all_considered_bridge_axes_including_secondaries_NOT_preparation_axes_if_bridge_axes_exist != null && !axisInsert.isZeroVector)
                                out_all_considered_bridge_axes_including_secondaries_NOT_preparation_axes_if_bridge_axes_exist.Add(axisInsert);

                        }
                    }
                }
                skip: ;
                // bsd replaces every summed axis. Without it, an existing stabilizer with
                // triangles forces machine Z when the setting is on.
                if (!bsd.isZeroVector && !bsd.isNaN_Or_Infinity) {
                    bridgeAxes = bsd;
                }
                else {
                    Stabilizer sTemp = this.Stabilizer;
                    if (sTemp != null && sTemp.TriangleCount > 0 && DentalData.Config.ApplicationSettings.NestingStabilizerForcesBridgeAxisToZ) {
                        bridgeAxes = machineAxisZ;
                    }
                }
            }

            bridgeAxesForPonticHoleAveraging.Normalize();
            // Pontic and prep axes are the fallback only when nothing else contributed.
            if (bridgeAxes.isZeroVector) {
                bridgeAxes = bridgeAxesForBridgeTeethAveraging;
            }

            // The length of the unnormalized sum is kept. Example: three parallel unit axes give
            // 3. A zero length returns the zero vector as is.
            millingTestLength = bridgeAxes.GetLength();
            if (millingTestLength <= 0)
                return (bridgeAxes);

            // Only works for simple cases: 
            //     - bridge needs no distinct direction but can be freely rotated if sufficient insertion axis are available as well as a unique secondary (compatible) axes
            //     - prefabrications have freely rotateable direction an attachments as well (attachments having high priority )
            //       prefabs do not have insert (axisInsertionForBridge = axisInsertion = axisO), attachments do not mix with other insertion values
            // More complex cases still require a distinct Z preparationmismatch -> should be calculated per restoration this point
            if (clampToMachineAxis == ClampMachineAxisLimits.DefaultInclination) {
                // DefaultInclination becomes AxisZ clamping. With prefabs, when the pontic-hole
                // average and the bridge axis differ by more than about 0.81 degrees but less than
                // 90, the axis is rotated by the rotation taking that average onto machine Z, and
                // ManualRotation is used instead.
                clampToMachineAxis = ClampMachineAxisLimits.AxisZ;
                if (hasPrefabs && !bridgeAxesForPonticHoleAveraging.isNaN_Or_Infinity && !bridgeAxesForPonticHoleAveraging.isZeroVector
                    && bridgeAxesForPonticHoleAveraging.Dot(bridgeAxes) / millingTestLength < 0.9999 && bridgeAxesForPonticHoleAveraging.Dot(bridgeAxes) > 0) {
                    // switch Machine Axis Z and Bridge Axe -> it would be wrong to view frontally in z dirction and have the maxium angle not in z dir but not realize it...
                    bridgeAxes = Matrix4.Rotation(bridgeAxesForPonticHoleAveraging, machineAxisZ).MultDirMatrix(bridgeAxes);
                    clampToMachineAxis = ClampMachineAxisLimits.ManualRotation;
                }
            }


            if ((clampToMachineAxis != ClampMachineAxisLimits.None)) {
                // The clamped direction is normalized and, if normalize is false, scaled back to
                // the original sum length. Example: a sum of length 2 gives a clamped vector of
                // length 2.
                var retVal = this.Nesting.ClampAxis(bridgeAxes, clampToMachineAxis).GetNormalized();
                if (!normalize) {
                    retVal *= millingTestLength;
                }
                return (retVal);
            }
            else {
                // Without clamping, dividing by the stored length normalizes; millingTestLength is
                // known to be positive here.
                return (normalize ? bridgeAxes / millingTestLength : bridgeAxes);
            }
        }

        #endregion

        public void OnRemoveReconstructionMaterialFromBlockDone(MaterialBlock mb, Vec3 stampOutAxis) {
            // Overwrites the value returned by RemoveReconstructionMaterialFromBlockAxisLast with
            // the axis used for the removal.
            this.m_RemoveReconstructionMaterialFromBlockAxis = stampOutAxis;
        }
    }
}
