/*
 * Keeps the helper objects that a nesting view draws around a reconstruction. The main one is a
 * distance-marker mesh. It is rebuilt only when the geometry, stamp-out axis, minimum distance,
 * machine or scale differs from the values recorded in mesh data when it was last created. It is
 * then baked into alignment with the reconstruction, checked for collisions and shown or hidden.
 * Debug part visualizers (spheres, boxes and arrows) are kept in one list and always deleted
 * before they are rebuilt, and three properties collect distinct names from the parts. Any path
 * that would rebuild or destroy the marker returns early instead when the caller flags an
 * interactive situation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing.Drawing2D;
using DentalBaseDotNet;
using DentalData;
using DentalConfig;


namespace DentalNesting {
    public partial class Reconstruction : ViewerObject {

        /// <summary>
        /// If this function returns false, you have to check if IsDisposedViewerObject or TriangleCount==0 is true -- the update didn't do anything
        /// </summary>
        /// <param name="didUpdate"></param>
        /// <param name="forceRecreate">true: in all cases, false: only when geometric times states is changed</param>
        /// <returns></returns>
        public bool UpdateDistanceMarkerState(bool forceRecreate, out bool didUpdate, bool evenForceDoingItForTemporaryNestingsOrLoadSituations, bool neverForceRecreateBecauseWeAreInAnInteractiveSituation) {
            // didUpdate becomes true only after a new marker has been created and configured;
            // every early return leaves it false.
            didUpdate = false;

            // This runs before any early return, so a nesting that disallows display always hides
            // the reconstruction, even when all other work is skipped.
            if (!this.Nesting.NestingDisplayAllowed && this.Visible) {
                this.Visible = false;
            }

            if (!evenForceDoingItForTemporaryNestingsOrLoadSituations) {
                // && binds tighter than ||, so a material-block loading lock alone is enough to
                // skip the update. A temporary hidden nesting skips it unless the remote-control
                // flag is exactly true.
                if (this.Nesting.IsTemporaryHiddenNesting && !(this.Nesting.IsTemporaryHiddenNestingButForRemoteControl == true) || this.Nesting.IsLoadingMaterialBlockUpdateVisualsLocked) {
                    return false;
                }
            }

            // Captured before anything is rebuilt. Null is treated below as needing a full
            // teardown, and true as a tilt or move since creation. It is evaluated again after
            // ApplyTransformationToMesh.
            var hasDistanceMarkerWasTiltedOrPositionChangedByForceRecreateRequired = this.IsDistanceMarkerTiltedOrPositionChangeRequiresUpdate();
            // -1 marks the collision count as unknown. Only a collision check that actually runs
            // at the end replaces it, so every early return leaves it at -1.
            this._DistanceMarkerLastProblemCount = -1;

            // The marker and the axis and height visualizers are removed when the object is not in
            // the nesting (and no rebuild is forced), is being disposed, or has markers disabled.
            // Interactive callers leave all of them untouched.
            if ((!forceRecreate && !this.IsAddedToNesting) || IsDisposedViewerObjectOrIsDisposalInProgress || this.DistanceMarkerDisabledCompletely) {
                if (neverForceRecreateBecauseWeAreInAnInteractiveSituation) {
                    return false;
                }
                this.DeleteDistanceMarker();
                this.DeleteAxisVisualizers();
                this.DeleteHeightVisualizer();
                return false;
            }
            // Visualizers are refreshed before the marker checks, so they update even when one of
            // the marker paths below returns early.
            UpdateVisualizers();

            // Records whether a non-empty marker existed before any rebuild. After a tilt-driven
            // rebuild this decides whether supports and height must be re-notified.
            bool existingDistanceMarkerWasWasSurfaceVisualized = m_DistanceMarker != null && m_DistanceMarker.TriangleCount > 0;
            // An empty or disposed reconstruction cannot carry a marker. The stale marker is
            // disposed unless the caller is interactive.
            if( IsDisposedViewerObject || TriangleCount == 0 ) {
                if (neverForceRecreateBecauseWeAreInAnInteractiveSituation) {
                    return false;
                }
                if (m_DistanceMarker != null) {
                    m_DistanceMarker.Dispose();
                    m_DistanceMarker = null;
                }
                return false;
            }



            // The object currently being placed, and material blocks, never get a distance marker
            // from this method.
            if (this.Nesting.PlaceReconstructionRunningObject == this) {
                return false;
            }
            if (this is MaterialBlock) {
                return false;
            }

            // Starts as the nesting's axis. Once the reconstruction has triangles it is replaced
            // by CalculateStampOutAxis and used for storage and for the collision check.
            Vec3 stampOutAxisZ = Nesting.StampOutAxisZ;

            // Forces a rebuild when the marker's source no longer matches the CNC state. In a CNC
            // file the marker must come from stored curves, and otherwise it must not. Example:
            // _IsInCNCFile true and the flag false gives forceRecreate true. The check only
            // applies when a live marker exists and its source is known.
            if (m_DistanceMarker != null && !m_DistanceMarker.IsDisposedViewerObject && this.m_DistanceMarkerIsGeneratedFromStoredCurves.HasValue) {
                if (this._IsInCNCFile == true) {
                    if (this.m_DistanceMarkerIsGeneratedFromStoredCurves != false) {
                        // OK
                    } else {
                        forceRecreate = true;
                    }
                } else {
                    if (this.m_DistanceMarkerIsGeneratedFromStoredCurves != true) {
                        // OK
                    } else {
                        forceRecreate = true;
                    }
                }
            }

            // Set only when a pending deferred update asked for a visualization refresh. It is
            // consumed after the marker visibility has been decided.
            bool changeVisibilityOfVisualizer = false;
            var location = Location;
            // True only when a tilt or move forced a rebuild of a marker that was already
            // non-empty. In that case supports are re-queued and a height change is raised.
            bool updateVisibilityAfterToggleFromEmptyToSomething = false;
            // note that forceRecreate might be overwritten in the following if statements with true, but never with false!
            if (!IsDisposedViewerObject && TriangleCount > 0) {
                Vec3 lastStampoutAxis;
                // The stamp-out axis stored at the last creation. A missing value becomes the zero
                // vector, which the axis comparison below treats as changed.
                var stampoutAxisNullable = GetMeshData_Direction("NestingDistanceMarker_StampOutAxis", true);
                lastStampoutAxis = stampoutAxisNullable == null ? Vec3.Zero : (Vec3)stampoutAxisNullable;
                // Key combining MachineName and MachineNameInterop. It is stored on creation and
                // compared on later calls, so switching machines forces a rebuild.
                string currentMachineNameCombined = "DistanceMarker_UnkownMachine";
                if (this.Nesting.CurrentMachineDescriptor != null) {
                    currentMachineNameCombined = "DistanceMarker_Machine_" + this.Nesting.CurrentMachineDescriptor.MachineName + "_" + this.Nesting.CurrentMachineDescriptor.MachineNameInterop;
                }

                // Distinguishes a full teardown from a plain rebuild. A teardown disposes the old
                // marker, may delete stored curves and reapplies the transformation before
                // building.
                bool updateMarkerReason_IsEmptySoDestroyMarkerAnyway = false;
                if (m_DistanceMarker == null || m_DistanceMarker.TriangleCount == 0) {
                    if (neverForceRecreateBecauseWeAreInAnInteractiveSituation) {
                        return false; // will update soon enough
                    }
                    forceRecreate = true;
                    updateMarkerReason_IsEmptySoDestroyMarkerAnyway = true;
                } else {



                    var lastDistanceMarkerMinimumDistance = 0d;
                    // A null relative matrix means no usable marker alignment, so it is handled
                    // like an empty marker.
                    var currentRelativeMatrix = this.CalculateCurrentDistanceMarkerRelativeMatrix();


                    if (currentRelativeMatrix == null) {
                        updateMarkerReason_IsEmptySoDestroyMarkerAnyway = true;
                        forceRecreate = true; // probably an empty marker
                    } else {
                        // Interactive callers skip the stored-state comparisons. Any rebuild
                        // already requested for them still ends in an early return before anything
                        // is disposed.
                        if (!neverForceRecreateBecauseWeAreInAnInteractiveSituation) {
                            // The minimum distance used at the last creation. If it is missing or
                            // NaN, a rebuild is forced. Otherwise it is compared exactly with
                            // MinimumDistance, so a stored 0.1 against a current 0.12 rebuilds.
                            var _lastDistanceMarkerMinimumDistance = GetMeshData_Double("NestingDistanceMarker_OffsetXY");
                            if (_lastDistanceMarkerMinimumDistance == null || double.IsNaN((double)_lastDistanceMarkerMinimumDistance)) {
                                forceRecreate |= true;
                            } else {
                                lastDistanceMarkerMinimumDistance = (double)_lastDistanceMarkerMinimumDistance;
                            }


                            if (forceRecreate == false && lastDistanceMarkerMinimumDistance != this.MinimumDistance) {
                                forceRecreate = true;
                            }

                            // A missing creation matrix counts as identity. Combined with
                            // MatrixToWorld, a maximum scale factor more than 1e-4 away from 1
                            // (for example 1.001) means the object was scaled, and the marker is
                            // torn down completely.
                            var distanceMarkerMatrixOnCreate = GetMeshData_Matrix4("NestingDistanceMarker_MatrixOnCreate");
                            var markerCreateRelativeMatrix = distanceMarkerMatrixOnCreate ?? Matrix4.Identity;
                            
                            var markerCreateRelativeMatrixToGlobal = markerCreateRelativeMatrix * this.MatrixToWorld;
                            if (Math.Abs(markerCreateRelativeMatrixToGlobal.MaximumScaleFactor - 1) > 1e-4) {
                                updateMarkerReason_IsEmptySoDestroyMarkerAnyway = true;
                                forceRecreate = true;
                            }

                            
                            // Null (state unknown) and true (tilted or moved) both force a
                            // teardown rebuild. Only true also carries over whether the old marker
                            // was visible.
                            if (!hasDistanceMarkerWasTiltedOrPositionChangedByForceRecreateRequired.HasValue) {
                                forceRecreate = true;
                                updateMarkerReason_IsEmptySoDestroyMarkerAnyway = true;
                            } else if (hasDistanceMarkerWasTiltedOrPositionChangedByForceRecreateRequired.Value) {
                                updateVisibilityAfterToggleFromEmptyToSomething = existingDistanceMarkerWasWasSurfaceVisualized; // shape was visualized
                                forceRecreate = true;
                                updateMarkerReason_IsEmptySoDestroyMarkerAnyway = true;
                            }
                            
                            if (
                                currentMachineNameCombined != GetMeshData_String("NestingDistanceMarker_MachineNameCombined")) {
                                forceRecreate = true;
                            }
                        }
                    }
                }
                // The recomputed axis is compared with the stored one below. It is stored on
                // creation and passed to the collision check.
                stampOutAxisZ = CalculateStampOutAxis();

                // An axis change forces a rebuild only when the new axis is usable (non-zero and
                // finite) and the stored axis is missing, invalid or not equal per
                // AreStampoutDirectionsEqual. Example: a stored zero vector against a current
                // (0,0,1) rebuilds.
                if (!forceRecreate && !neverForceRecreateBecauseWeAreInAnInteractiveSituation && !stampOutAxisZ.isZeroVector && !stampOutAxisZ.isNaN_Or_Infinity && (lastStampoutAxis.isZeroVector || lastStampoutAxis.isNaN_Or_Infinity || !AreStampoutDirectionsEqual(lastStampoutAxis, stampOutAxisZ, false))) {
                    forceRecreate = true;
                }

                if (forceRecreate) {
                    if (neverForceRecreateBecauseWeAreInAnInteractiveSituation) {
                        // the next update will fix it.
                        return false;
                    }

                    // The axis and origin keys are rewritten only when a new marker is
                    // successfully created, so a failed rebuild leaves them unset.
                    this.ClearMeshData("NestingDistanceMarker_AxisZ");
                    this.ClearMeshData("NestingDistanceMarker_Origin");

                    if (updateMarkerReason_IsEmptySoDestroyMarkerAnyway) {
                        // _ShowDistanceMarker is forced to false during the teardown. The finally
                        // block restores it even on the early return or on an exception.
                        var restoreBusiness = this._ShowDistanceMarker;

                        this._ShowDistanceMarker = false;
                        try {

                            if (m_DistanceMarker != null) {
                                // Stored curves are deleted only for a non-empty marker that was
                                // built from them, whose position is not fixed and which is not in
                                // a CNC file. Fixed or CNC objects keep their curves for
                                // reloading.
                                if (m_DistanceMarker.VertexCount > 0 && m_DistanceMarkerIsGeneratedFromStoredCurves == true && !this.IsPositionFixed) {
                                    if (IsInCNCFile != true) {
                                        this._DeleteDistanceMarkerIsGeneratedFromStoredCurves(false);
                                    }
                                }
                                m_DistanceMarker.Dispose();
                                m_DistanceMarker = null;
                            }
                            
                            // If reapplying the transformation leaves a non-empty marker that is
                            // no longer reported as tilted, the method returns true at once. That
                            // skips creation, mesh-data writes, baking and the collision check.
                            this.ApplyTransformationToMesh();

                            if (m_DistanceMarker != null && m_DistanceMarker.TriangleCount > 0) {
                                hasDistanceMarkerWasTiltedOrPositionChangedByForceRecreateRequired = this.IsDistanceMarkerTiltedOrPositionChangeRequiresUpdate();
                                if (hasDistanceMarkerWasTiltedOrPositionChangedByForceRecreateRequired != null && hasDistanceMarkerWasTiltedOrPositionChangedByForceRecreateRequired == false) {
                                    return true;
                                }
                            }
                        } finally {
                            this._ShowDistanceMarker = restoreBusiness;
                        }
                    }

                    // Any marker still present is disposed, so creation always starts from
                    // nothing.
                    if (m_DistanceMarker != null) {
                        m_DistanceMarker.Dispose();
                        m_DistanceMarker = null;
                    }

                    if (this is MaterialBlock) {
                        return false;
                    }

                    var rmp_ = GenerateRemoveMaterialProperties(false);
                    
                   
                    using (var benchmark = new HourGlassHolder()) {


                        // The creation region is the box of the material block before the first
                        // stamp-out, extended by this object's box. Without such a block it starts
                        // empty and covers only the reconstruction.
                        var s = OBox3.EmptyBox;
                        if (this.Nesting != null && this.Nesting.MaterialBlockBeforeFirstStampOut != null) {
                            s = new OBox3(this.Nesting.MaterialBlockBeforeFirstStampOut.BoundingBox);
                        }
                        s.ExtendBy(new OBox3(base.BoundingBox), false);
                        
                        // Stored curves are tried for fixed positions, CNC files, nestings already
                        // written, or when the debug setting is on. The ref flag returns whether
                        // the marker was actually built from stored curves.
                        bool tryLoadFromStoredCurves = this.IsPositionFixed || IsInCNCFile == true || this.Nesting.NestingWasWrittenFlagOnly == true || DentalData.Config.ApplicationSettings.NestindDebugShowLoadedDistanceMarkersForceEvenWhenRotatedConstruction;
                        bool storedCurvesRequested = tryLoadFromStoredCurves;

                        // The new marker is built first and only then replaces the field. On a
                        // null result the source flag becomes null.
                        var new_m_DistanceMarker = CreateSeparatedDistanceMarker(ref rmp_, s, 1, true, ref tryLoadFromStoredCurves);
                        if (m_DistanceMarker != null) {
                            m_DistanceMarker.Dispose();
                            m_DistanceMarker = null;
                        }
                        m_DistanceMarker = new_m_DistanceMarker;
                        if (m_DistanceMarker == null) {
                            this.m_DistanceMarkerIsGeneratedFromStoredCurves = null;
                        } else {
                            this.m_DistanceMarkerIsGeneratedFromStoredCurves = tryLoadFromStoredCurves;
                        }
                        // When stored curves were requested but the marker had to be calculated
                        // instead, the stored curves are deleted.
                        if (this.m_DistanceMarkerIsGeneratedFromStoredCurves != null && this.m_DistanceMarkerIsGeneratedFromStoredCurves == false && storedCurvesRequested) {
                            this._DeleteDistanceMarkerIsGeneratedFromStoredCurves(false);
                        }

                        // Setting the nesting height cache to NaN invalidates it after the marker
                        // changes.
                        _NestingHeightCache = double.NaN;
                    }



                    if (m_DistanceMarker != null) {
                        // The rebuild satisfies any pending deferred update. The flag is cleared,
                        // its timer stopped, and a pending visualization refresh is carried into
                        // changeVisibilityOfVisualizer.
                        if (this._UpdateDistanceMarkerForceUpdateSoon == true) {
                            this._UpdateDistanceMarkerForceUpdateSoon = false;
                            if (this._UpdateDistanceMarkerStateForceUpdateSoonTimer != null && this._UpdateDistanceMarkerStateForceUpdateSoonTimer.IsEnabled)
                                this._UpdateDistanceMarkerStateForceUpdateSoonTimer.Stop();
                            if (this._UpdateDistanceMarkerForceUpdateSoon_IncludeVisualizationUpdate == true) {
                                changeVisibilityOfVisualizer = true;
                                this._UpdateDistanceMarkerForceUpdateSoon_IncludeVisualizationUpdate = false;
                            }
                        }
                        didUpdate = true;
                        // These mesh-data writes are exactly what the comparisons above read on
                        // the next call. A key renamed on only one side would force a rebuild on
                        // every call.
                        SetMeshData_Double("NestingDistanceMarker_OffsetXY", this.MinimumDistance);
                        m_DistanceMarker.SerializationDisabled = true;
                        m_DistanceMarker.NameShort = "NestingDistanceMarker";
                        // the relative transformMatrix on creation.
                        m_DistanceMarker.SetMeshData_Matrix4("NestingDistanceMarker_MatrixOnCreate", Matrix4.Identity);
                        this.SetMeshData_Matrix4("NestingDistanceMarker_MatrixOnCreate", Matrix4.Identity);


                        // AxisZ stores the nesting's axis, while StampOutAxis stores the
                        // recomputed axis that the next call compares against.
                        SetMeshData_Direction("NestingDistanceMarker_AxisZ", Nesting.StampOutAxisZ, true, true);
                        SetMeshData_Direction("NestingDistanceMarker_StampOutAxis", stampOutAxisZ, true, true);
                        SetMeshData_Point("NestingDistanceMarker_Origin", Vec3.Zero, true);
                        SetMeshData_String("NestingDistanceMarker_MachineNameCombined", currentMachineNameCombined);

                        m_DistanceMarker.IsMouseCollider = MouseColliderState.Disabled;
                        m_DistanceMarker.RenderMaterial = DentalData.Config.ColorParams.GetRenderMaterial("Nesting.ReconstructionCollider");
                        // A NaN, infinite or zero thickness parameter hides the marker. Its sign
                        // selects PointCloud, and the later assignment stores the parameter value
                        // itself as LineThickness.
                        var lineThickness = this.GetNestingParameterOrDefault(NestingParam.ColliderLineThickness);
                        if (double.IsNaN(lineThickness) || double.IsInfinity(lineThickness) || lineThickness == 0) {
                            m_DistanceMarker.Visible = false;
                        } else
                            m_DistanceMarker.Visible = true;
                        if (lineThickness < 0) {
                            m_DistanceMarker.LineThickness = -lineThickness;
                            m_DistanceMarker.PointCloud = true;
                        } else {
                            m_DistanceMarker.LineThickness = -lineThickness;
                            m_DistanceMarker.PointCloud = false;
                        }
                        m_DistanceMarker.DrawStyle3D = DrawStyle3D.Edges_PointCloudSkipped;


                        m_DistanceMarker.LineThickness = lineThickness;
                        m_DistanceMarker.Lighting = false;
                        // After a tilt-driven rebuild of a marker that was non-empty, supports are
                        // re-queued and a height change is raised. Otherwise, with the
                        // rotation-height setting on, the height event is raised; in this block
                        // the rebuild was forced and the caller is not interactive, so that
                        // condition holds.
                        if (this.Nesting != null) {
                            if (updateVisibilityAfterToggleFromEmptyToSomething) {
                                this.Nesting.UpdateSupportsEnqueue(this, true);
                                this.Nesting.InvokeOnNestingReconstructionHeightMayHaveChanged(this);
                            } else if (DentalData.Config.ApplicationSettings.NestingShowConstructionHeightDuringRotationIn2DInterface) {
                                if (forceRecreate && !neverForceRecreateBecauseWeAreInAnInteractiveSituation || hasDistanceMarkerWasTiltedOrPositionChangedByForceRecreateRequired == true) {
                                    this.Nesting.InvokeOnNestingReconstructionHeightMayHaveChanged(this);
                                }
                            }
                        }
                    }
                }

                // Covers both reused and new markers. An empty marker or reconstruction removes
                // the marker unless the caller is interactive.
                if (m_DistanceMarker != null) {
                    if (m_DistanceMarker.TriangleCount == 0 || this.TriangleCount == 0) {
                        if (neverForceRecreateBecauseWeAreInAnInteractiveSituation) {
                            return false;
                        }
                        m_DistanceMarker.Dispose();
                        m_DistanceMarker = null;
                        return false;
                    }

                    UpdateNestingColorsForDistanceMarker();

                    // The marker shares MatrixToWorld, so any remaining relative matrix is an
                    // offset between the two meshes. The code below bakes that offset into the
                    // marker's vertices until it is identity.
                    m_DistanceMarker.MatrixToWorld = this.MatrixToWorld;

                    var currentRelativeMatrix_ = this.CalculateCurrentDistanceMarkerRelativeMatrix();
                    Matrix4 currentRelativeMatrix = currentRelativeMatrix_ ?? Matrix4.Zero;
                    // An invalid relative matrix after creation is only reported. The marker is
                    // kept without baking.
                    if (currentRelativeMatrix_ == null || currentRelativeMatrix.isNaN_Or_Infinity || currentRelativeMatrix.isZero) {
                        DentalConfig.ErrorReporting.HandleException(new Exception("CalculateCurrentDistanceMarkerRelativeMatrix returned invalid matrix after DistanceMarker was created"), false);
                    } else if (!currentRelativeMatrix.isIdentity) {   // if its identity then we don't need to do anything
                        m_DistanceMarker.ApplyThisTransformationDirectlyToMeshIgnoringMatrixToWorld(currentRelativeMatrix);
                        currentRelativeMatrix_ = this.CalculateCurrentDistanceMarkerRelativeMatrix();
                        currentRelativeMatrix = currentRelativeMatrix_ ?? Matrix4.Zero;
                        if (currentRelativeMatrix.isNaN_Or_Infinity || !currentRelativeMatrix.isIdentity) {
                            m_DistanceMarker.ApplyThisTransformationDirectlyToMeshIgnoringMatrixToWorld(currentRelativeMatrix);
                        }
                        currentRelativeMatrix_ = this.CalculateCurrentDistanceMarkerRelativeMatrix();
                        currentRelativeMatrix = currentRelativeMatrix_ ?? Matrix4.Zero;
                        for (int i_ = 0; i_ < 3; i_++) {
                            if (currentRelativeMatrix.isNaN_Or_Infinity || currentRelativeMatrix.isIdentity || !currentRelativeMatrix.isAlmostEqual_SinglePrecision(Matrix4.Identity)) {
                                break;
                            }

                            m_DistanceMarker.ApplyThisTransformationDirectlyToMeshIgnoringMatrixToWorld(currentRelativeMatrix);
                            currentRelativeMatrix_ = this.CalculateCurrentDistanceMarkerRelativeMatrix();
                            currentRelativeMatrix = currentRelativeMatrix_ ?? Matrix4.Zero;
                        }

                        // If baking fails after a forced rebuild, the marker is dropped and the
                        // method returns false. Otherwise the failure is reported as internal, and
                        // the method returns the result of the two-argument
                        // UpdateDistanceMarkerState called with true.
                        if (currentRelativeMatrix.isNaN_Or_Infinity || !currentRelativeMatrix.isIdentity) {
                            if (forceRecreate) {
                                DentalConfig.ErrorReporting.HandleException(new Exception("CalculateCurrentDistanceMarkerRelativeMatrix could not fix relative matrix"), false);

                                this.m_DistanceMarker.Dispose();
                                this.m_DistanceMarker = null;
                                return false;
                            } else {
                                DentalConfig.ErrorReporting.HandleException(new Exception("CalculateCurrentDistanceMarkerRelativeMatrix could not fix relative matrix, internal exception only -- retrying to recover it "), true);
                                return this.UpdateDistanceMarkerState(true, out didUpdate);
                            }
                        }
                    }

                    // Set again after the mesh edits, so the baked marker and the reconstruction
                    // share the final world matrix.
                    m_DistanceMarker.MatrixToWorld = this.MatrixToWorld;

                    if (!this.Visible || this.IsDisposedViewerObject) {
                        m_DistanceMarker.Visible = false;
                    }
                }
            } else {
                // Disposed or triangle-free reconstruction: the marker is removed unless the
                // caller is interactive.
                if (neverForceRecreateBecauseWeAreInAnInteractiveSituation) {
                    return false;
                }
                if (m_DistanceMarker != null) {
                    m_DistanceMarker.Dispose();
                    m_DistanceMarker = null;
                }
            }
            
            if (m_DistanceMarker != null) {
                // A null _ShowDistanceMarker counts as true here. An explicit false hides the
                // marker unless the always-show setting is on, and a hidden reconstruction always
                // hides it.
                if ((!this._ShowDistanceMarker.GetValueOrDefault(true) && !DentalData.Config.ApplicationSettings.NestingAlwaysShowDistanceMarkers) || !this.Visible) {
                    m_DistanceMarker.Visible = false;
                }

                if (changeVisibilityOfVisualizer) {
                    this.UpdateSurfaceVisualizationModeIfNeeded(true);
                    UpdateVisualizers(); 
                }

                var lastProblemCount = 0;

                // When collision detection is temporarily disabled, lastProblemCount stays 0 for
                // the visibility rules and _DistanceMarkerLastProblemCount stays -1.
                if (!Nesting.DisableCollisionDetectionTemporarily) {
                    using (var benchmark = new BenchmarkToken("VisualizeFastAndLazyCollision")) {

                        // Colliders are every other reconstruction marked IsNestingCollider plus
                        // the nesting's merged collision objects. 500 is only the initial
                        // capacity.
                        List<ViewerObject> othersInCluster = new List<ViewerObject>(500);
                        foreach (var x in this.Nesting.Reconstructions) {
                            if (x != this && x.IsNestingCollider) {
                                othersInCluster.Add(x);
                            }
                        }
                        othersInCluster.Add(this.Nesting.CollisionObjectsMerged);

                        // Stabilizers pass -1 and others 0.05. double.MaxValue is passed instead
                        // whenever a support holder area exists or boundary-outside-block
                        // visualization is off.
                        double delta_ = this is Stabilizer ? -1 : 0.05;
                        if (this.Nesting.MaterialBlockSupportHolderArea != null || !DentalData.Config.ApplicationSettings.NestingVisualizeBoundaryCurveOutsideBlock) {
                            delta_ = double.MaxValue;
                        }

                        // The returned problem count drives the visibility rules below. The
                        // material block before the first stamp-out is preferred over the current
                        // block.
                        lastProblemCount = GreenBody.VisualizeFastAndLazyCollision(
                            m_DistanceMarker,
                            stampOutAxisZ,
                            this.Nesting.MaterialBlockBeforeFirstStampOut != null ? this.Nesting.MaterialBlockBeforeFirstStampOut : this.Nesting.MaterialBlock,
                            delta_,
                            othersInCluster,
                            0);
                    }

                    _DistanceMarkerLastProblemCount = lastProblemCount;
                }

                // Any collision problem shows the marker. The always-show setting shows it, except
                // with at most one reconstruction when a hide setting applies. Otherwise, with no
                // explicit show value, it is visible only while IsObjectUnderCursor returns a
                // non-negative value; an explicit value keeps the earlier decision.
                if (!this.Visible) {
                    m_DistanceMarker.Visible = false;
                } else {
                    if (lastProblemCount > 0) {
                        m_DistanceMarker.Visible = true;
                    } else if (DentalData.Config.ApplicationSettings.NestingAlwaysShowDistanceMarkers) {
                        bool isOK = true;
                        if (Nesting.ReconstructionCount <= 1) {
                            if (DentalData.Config.ApplicationSettings.NestingAlwaysShowDistanceMarkersHideWithOneReconstructionOnly) {
                                isOK = false;
                            } else if (DentalData.Config.ApplicationSettings.NestingAlwaysShowDistanceMarkersHideWithOneReconstructionOnlyWhenSupportColliderExists && Nesting.MaterialBlockSupportHolderArea != null) {
                                isOK = false;
                            }
                        }
                        if (isOK) {
                            m_DistanceMarker.Visible = true;
                        } else {
                            m_DistanceMarker.Visible = false;
                        }
                    } else {
                        if (this._ShowDistanceMarker == null) {   // no forced visualization
                            if (Viewer.IsObjectUnderCursor(this) < 0) {
                                m_DistanceMarker.Visible = false;
                            } else
                                m_DistanceMarker.Visible = true;
                        }
                    }
                }

                if (this.Visible && !Nesting.DisableCollisionDetectionTemporarily) {
                    ((Viewer)Nesting.Scene).EnforceDrawSoon();
                }
            }
            // True only when a non-empty marker remains after all updates.
            if (m_DistanceMarker != null) {
                return m_DistanceMarker.TriangleCount > 0;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Removes every helper visual of this reconstruction: height and axis visualizers, the
        /// distance marker, part visualizers and the clamp open-area UI elements.
        /// </summary>
        public void DeleteVisualizersAndUIElements() {
            DeleteHeightVisualizer();
            DeleteAxisVisualizers();
            DeleteDistanceMarker();
            DeletePartVisualizers();
            HolderClampOpenArea_HideUIElements();
        }

        /// <summary>
        /// A null list means no visualizers were ever created. Otherwise each one is disposed and
        /// the list is emptied but kept for reuse.
        /// </summary>
        public void DeletePartVisualizers() {
            if (m_PartVisualizers == null)
                return;
            foreach (var visualizer in m_PartVisualizers) {
                visualizer.Dispose();
            }
            m_PartVisualizers.Clear();
        }

        /// <summary>
        /// Unlike the marker update, a temporary hidden nesting returns here even for remote
        /// control. That return happens before deletion, so old visualizers stay; after it, old
        /// ones are always deleted, and new ones are added only when VisualizeParts is set and the
        /// object is visible and added to the viewer.
        /// </summary>
        protected virtual void UpdatePartVisualizers() {
            if (!this.Nesting.NestingDisplayAllowed && this.Visible) {
                this.Visible = false;
            }

            if ( this.Nesting.IsTemporaryHiddenNesting || this.Nesting.IsLoadingMaterialBlockUpdateVisualsLocked ) {
                return;
            }

            DeletePartVisualizers();


            if (!VisualizeParts) {
                return;
            }
            if (this.IsDisposedViewerObject || !this.Visible || !this.IsAddedToViewer) {
                // cannot add visual indicators
                return;
            }
            if (m_PartVisualizers == null)
                m_PartVisualizers = new List<ViewerObject>();
            // Per part: a sphere at the centre of gravity colored from surfaceType, plus arrows of
            // length 10 along axisB (blue), axisO (orange), axisM (magenta), axisInsertion (green)
            // and axisInsertionForBridge (green-yellow).
            foreach (var part in this.PartsInGlobalCS) {
                var col = DentalBaseNatives.FalseColorHSL((double)part.surfaceType, 0.00, 100);
                this.m_PartVisualizers.Add(((Viewer)Scene).AddSphereMarker(part.centerOfGravity, 0.01, col, true));
                if (DentalData.Config.ApplicationSettings.NestingVisualizeBoundingBoxOfParts) {
                    ViewerObject boundingBox_viewerObject = null;
                    var box = part.box;
                    // An empty part box draws nothing. A drawn box gets opacity 0.1.
                    if (box.IsEmpty == false) {
                        this.m_PartVisualizers.Add(boundingBox_viewerObject = ((Viewer)Scene).AddBoxMarker(part.box, col));
                    }
                    if (boundingBox_viewerObject != null)
                        boundingBox_viewerObject.Opacity = 0.1;
                }
                this.m_PartVisualizers.Add(((Viewer)Scene).AddArrowMarker(part.centerOfGravity, part.centerOfGravity + part.axisB * 10, System.Drawing.Color.Blue));
                this.m_PartVisualizers.Add(((Viewer)Scene).AddArrowMarker(part.centerOfGravity, part.centerOfGravity + part.axisO * 10, System.Drawing.Color.Orange));
                this.m_PartVisualizers.Add(((Viewer)Scene).AddArrowMarker(part.centerOfGravity, part.centerOfGravity + part.axisM * 10, System.Drawing.Color.Magenta));
                Vec3 axisSecondary_NN;
                // An invalid or zero secondary axis falls back to axisO. The yellow arrow is drawn
                // only when the secondary axis differs from axisO, so it never duplicates the
                // orange arrow.
                if (part.axisSecondary.isNaN_Or_Infinity || part.axisSecondary.isZeroVector)
                    axisSecondary_NN = part.axisO;
                else
                    axisSecondary_NN = part.axisSecondary;
                if (axisSecondary_NN != part.axisO)
                    this.m_PartVisualizers.Add(((Viewer)Scene).AddArrowMarker(part.centerOfGravity, part.centerOfGravity + axisSecondary_NN * 10, System.Drawing.Color.Yellow));
                this.m_PartVisualizers.Add(((Viewer)Scene).AddArrowMarker(part.centerOfGravity, part.centerOfGravity + part.axisInsertion * 10, System.Drawing.Color.Green));
                this.m_PartVisualizers.Add(((Viewer)Scene).AddArrowMarker(part.centerOfGravity, part.centerOfGravity + part.axisInsertionForBridge * 10, System.Drawing.Color.GreenYellow));
            }

            // Only the first part whose mesh data holds a blank matrix is drawn, because of the
            // break. Missing origin or axis values become NaN.
            if (DentalData.Config.ApplicationSettings.NestingVisualizeExternalProductionBlankImport) {
                foreach (var part in this.PartsInGlobalCS) {

                    string tagNameValuePart = "SubObject_ExternalImportedNesting_";
                    string suffix = "_" + part.SubObjectID.ToString();
                    string loadResultTag = tagNameValuePart + "BlankMatrix" + suffix;
                    if (GetMeshData_Matrix4(loadResultTag) != null) {
                        Vec3 zero = this.GetMeshData_Point(tagNameValuePart + "BlankZero" + suffix, true).GetValueOrDefault(Vec3.NaN);
                        Vec3 x = this.GetMeshData_Direction(tagNameValuePart + "BlankAxisX" + suffix, true).GetValueOrDefault(Vec3.NaN);
                        Vec3 y = this.GetMeshData_Direction(tagNameValuePart + "BlankAxisY" + suffix, true).GetValueOrDefault(Vec3.NaN);
                        Vec3 z = this.GetMeshData_Direction(tagNameValuePart + "BlankAxisZ" + suffix, true).GetValueOrDefault(Vec3.NaN);
                        // startIndex limits the solid draw style to the three arrows just added.
                        int startIndex = this.m_PartVisualizers.Count;
                        this.m_PartVisualizers.Add(((Viewer)Scene).AddArrowMarker(zero, zero + x * 10, System.Drawing.Color.Magenta));
                        this.m_PartVisualizers.Add(((Viewer)Scene).AddArrowMarker(zero, zero + y * 10, System.Drawing.Color.Blue));
                        this.m_PartVisualizers.Add(((Viewer)Scene).AddArrowMarker(zero, zero + z * 10, System.Drawing.Color.Orange));
                        for (int i = startIndex; i < m_PartVisualizers.Count; i++) {
                            m_PartVisualizers[i].DrawStyle3D = DrawStyle3D.Solid;
                        }
                        break;
                    }
                }
            }

            // Draws a sphere at the tool tip when the CAM calculation succeeds with a finite
            // position. For each screw channel it draws the bottom-to-implant line and the implant
            // direction. It adds the start-to-angulated-start offset only when the two are more
            // than 1e-5 apart, and the angulated direction only for angulated channels.
            if (DentalData.Config.ApplicationSettings.NestingVisualizeCAMOutput) {
                Vec3 originalToolAxisTipPosition;
                Dictionary<int, ScrewChannelDescriptor> screwChannelDescriptors_Base = null;
                if (this.CalculateCAMKernelOutputBasicInformation(out originalToolAxisTipPosition, out screwChannelDescriptors_Base,
                    null,
                    false)
                    &&
                    !originalToolAxisTipPosition.isNaN_Or_Infinity) {
                    this.m_PartVisualizers.Add(((Viewer)Scene).AddSphereMarker(originalToolAxisTipPosition, 0.05, System.Drawing.Color.Yellow, true));
                    if (screwChannelDescriptors_Base != null) {
                        if (screwChannelDescriptors_Base.Count > 0) {
                            foreach (int screwChannelKey in screwChannelDescriptors_Base.Keys) {
                                var screwChannel = screwChannelDescriptors_Base[screwChannelKey];



                                this.m_PartVisualizers.Add(
                                    ((Viewer)Scene).AddArrowMarker(
                                        screwChannel.CenterOfBottom,
                                        screwChannel.CenterOfImplantGeometryScrewChannel,
                                        System.Drawing.Color.DarkGreen));

                                var arrow = ((Viewer)Scene).AddArrowMarker(
                                    screwChannel.CenterOfBottom,
                                    screwChannel.CenterOfBottom + screwChannel.DirectionOfImplantGeometryScrewChannel * 10,
                                    System.Drawing.Color.DarkGreen);
                                arrow.DrawStyle3D = DrawStyle3D.Solid;
                                this.m_PartVisualizers.Add(arrow);

                                if (screwChannel.ScrewChannelStart.distanceTo(screwChannel.ScrewChannelStartAngulated) > 1e-5) {
                                    arrow = ((Viewer)Scene).AddArrowMarker(screwChannel.ScrewChannelStart, screwChannel.ScrewChannelStartAngulated, System.Drawing.Color.Orange);
                                    arrow.DrawStyle3D = DrawStyle3D.Solid;
                                    this.m_PartVisualizers.Add(arrow);
                                }
                                if (screwChannel.IsAngulated) {
                                    arrow = ((Viewer)Scene).AddArrowMarker(screwChannel.ScrewChannelStartAngulated, screwChannel.ScrewChannelStartAngulated + screwChannel.DirectionAngulated * 10, System.Drawing.Color.LightGoldenrodYellow);
                                    arrow.DrawStyle3D = DrawStyle3D.Solid;
                                    this.m_PartVisualizers.Add(arrow);
                                }
                            }
                        }
                    }
                }
            }

            ((Viewer)Scene).EnforceDrawSoon();
        }
            
        /// <summary>
        /// A new list on each call with the distinct, non-empty project directories in part order.
        /// With no parts it is empty.
        /// </summary>
        public List<string> ProjectDirs {
            get {
                var result = new List<string>();
                if (m_Parts == null)
                    return result;
                foreach (var part in m_Parts) {
                    if (part.projectDir != null && part.projectDir != "" && !result.Contains(part.projectDir))
                        result.Add(part.projectDir);
                }
                return result;
            }
        }

        /// <summary>
        /// Same rule as ProjectDirs, applied to projectName: distinct, non-empty, in part order,
        /// empty when there are no parts.
        /// </summary>
        public List<string> ProjectNames {
            get {
                var result = new List<string>();
                if (m_Parts == null)
                    return result;
                foreach (var part in m_Parts) {
                    if (part.projectName != null && part.projectName != "" && !result.Contains(part.projectName))
                        result.Add(part.projectName);
                }
                return result;
            }
        }


        /// <summary>
        /// Material blocks show their MaterialBlockID. Stabilizers show their name plus " of " and
        /// the owner's display name, or their name alone without an owner. Others take the first
        /// save file name, else the queue file name from mesh data, stripped of directory and
        /// extension; if stripping throws, the full name is kept, and an empty result falls back to
        /// Name.
        /// </summary>
        public string SaveFileNameForDisplay {
            get {
                if (this is MaterialBlock) {
                    string materialBlockID = (this as MaterialBlock).MaterialBlockID;
                    return materialBlockID;
                } else if (this is Stabilizer) {
                    Stabilizer thi = this as Stabilizer;
                    if (thi.Reconstruction == null)
                        return thi.Name;
                    return thi.Name + " of " + thi.Reconstruction.SaveFileNameForDisplay;
                } else {
                    Reconstruction thi = this as Reconstruction;
                    string name = thi.NestingQueueFileNameFromMeshData;
                    if (thi.SaveFileNames != null && thi.SaveFileNames.Count > 0)
                        name = thi.SaveFileNames[0];
                    if (!string.IsNullOrEmpty(name))
                        try {
                            name = System.IO.Path.GetFileNameWithoutExtension(name);
                        } catch (Exception) {
                        }
                    if (string.IsNullOrEmpty(name)) {
                        name = this.Name;
                    }
                    return name;
                }
            }
        }

        /// <summary>
        /// Distinct, non-empty save file names in part order. SaveFileNameForDisplay uses the first
        /// entry.
        /// </summary>
        public virtual List<string> SaveFileNames {
            get {
                var result = new List<string>();
                if (m_Parts == null)
                    return result;
                foreach (var part in m_Parts) {
                    if (part.saveFileName != null && part.saveFileName != "" && !result.Contains(part.saveFileName))
                        result.Add(part.saveFileName);
                }
                return result;
            }
        }
    }
}
