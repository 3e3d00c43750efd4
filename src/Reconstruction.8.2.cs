/*
 * Maintains the nesting overlays that belong to one reconstruction and reports the names taken
 * from its parts. UpdateDistanceMarkerState decides whether the cached distance-marker mesh still
 * matches the values it saved in mesh data when it was built: offset, scale, tilt, machine and
 * stamp-out axis. If any of them differs it rebuilds the marker, aligns it to the reconstruction,
 * counts collisions against the other colliders and then sets the marker's visibility.
 * UpdatePartVisualizers always clears the debug markers and then redraws them from PartsInGlobalCS
 * when the matching settings are on. The list properties return distinct non-empty values from
 * m_Parts, in part order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;

namespace DentalNesting {
   /// <summary>
   /// Class to hold Reconstruction
   /// </summary>
   public partial class Reconstruction : ViewerObject {

      /// <summary>
      /// Returns true when a distance marker with triangles exists when the method ends, and sets
      /// didUpdate only when a new marker was built. The interactive flag makes the method bail out
      /// with false wherever it would otherwise dispose or rebuild the marker, so an interactive
      /// caller never pays for a rebuild. The first optional flag skips the early exits for
      /// temporary hidden nestings and for locked material-block loading.
      /// </summary>
      public bool UpdateDistanceMarkerState(bool forceRecreate, out bool didUpdate, bool evenForceDoingItForTemporaryNestingsOrLoadSituations = false, bool neverForceRecreateBecauseWeAreInAnInteractiveSituation = false) {
         didUpdate = false;

         // Hiding happens before any early return, so a nesting that may not be displayed always
         // ends with this reconstruction invisible.
         if (Nesting.NestingDisplayAllowed == false && Visible == true) {
            Visible = false;
         }

         if (!evenForceDoingItForTemporaryNestingsOrLoadSituations) {
            if (Nesting.IsTemporaryHiddenNesting && Nesting.IsTemporaryHiddenNestingButForRemoteControl != true) return false;
            if (Nesting.IsLoadingMaterialBlockUpdateVisualsLocked) return false;
         }

         // Tri-state, read before any change: null means the tilt could not be determined and true
         // means the marker is out of date. Both cases force a rebuild further down.
         bool? originalDistanceMarkerTilt = this.IsDistanceMarkerTiltedOrPositionChangeRequiresUpdate();
         // Reset so that -1 remains whenever the collision count is not computed in this call, for
         // example on an early return or when collision detection is disabled.
         _DistanceMarkerLastProblemCount = -1;

         // Without forceRecreate the marker is only kept for reconstructions already added to the
         // nesting. Disposed or disabled objects lose their marker, axis visualizers and height
         // visualizer.
         if (!(forceRecreate || IsAddedToNesting) || IsDisposedViewerObjectOrIsDisposalInProgress || DistanceMarkerDisabledCompletely) {
            if (neverForceRecreateBecauseWeAreInAnInteractiveSituation) return false;
            this.DeleteDistanceMarker();
            this.DeleteAxisVisualizers();
            this.DeleteHeightVisualizer();
            return false;
         }

         UpdateVisualizers();

         // Remembered before anything is disposed, so that a tilt-driven rebuild only raises a
         // height notification when a populated marker existed before.
         bool hadBeforeDistanceMarkerTriangleCount = (m_DistanceMarker != null && m_DistanceMarker.TriangleCount > 0);

         if (IsDisposedViewerObject || this.TriangleCount == 0) {
            if (neverForceRecreateBecauseWeAreInAnInteractiveSituation) return false;
            if (m_DistanceMarker != null) {
               m_DistanceMarker.Dispose();
               m_DistanceMarker = null;
            }
            return false;
         }

         // No marker is built while this object is being placed, and none is built for material
         // blocks.
         if (Nesting.PlaceReconstructionRunningObject == this) return false;
         if (this is MaterialBlock) return false;

         Vec3 stampOutAxis = Nesting.StampOutAxisZ;

         // Rebuilds when the marker's origin does not match the CNC-file state. Outside a CNC file
         // a marker built from stored curves is replaced. Inside one, a marker that was computed
         // instead of read from stored curves is replaced. A null origin flag skips this check.
         if (m_DistanceMarker != null && !m_DistanceMarker.IsDisposedViewerObject && m_DistanceMarkerIsGeneratedFromStoredCurves != null) {
            if (!(this._IsInCNCFile == true)) {
               if (m_DistanceMarkerIsGeneratedFromStoredCurves == true) {
                  forceRecreate = true;
               }
            } else {
               if (m_DistanceMarkerIsGeneratedFromStoredCurves != true) {
                  forceRecreate = true;
               }
            }
         }
         bool afterwardsUpdateVisVisualizations = false;

         {
            Vec3 location = this.Location;
            bool notifyHeightMayHaveChanged = false;

            if (!IsDisposedViewerObject && TriangleCount > 0) {
               // Stamp-out axis saved at the last build. A missing value becomes the zero vector,
               // and that alone triggers a rebuild at the axis comparison below.
               Vec3 oldDirection = (GetMeshData_Direction("NestingDistanceMarker_StampOutAxis", true) ?? Vec3.Zero);

               // Combined machine key, saved at each build and compared at the next call, so
               // switching machines forces a rebuild.
               string machineNameCombined = "DistanceMarker_UnkownMachine";
               if (Nesting.CurrentMachineDescriptor != null) {
                  machineNameCombined = "DistanceMarker_Machine_" + Nesting.CurrentMachineDescriptor.MachineName + "_" + Nesting.CurrentMachineDescriptor.MachineNameInterop;
               }

               // Marks the cases where the marker geometry itself is invalid. In those cases an
               // in-place rebuild through ApplyTransformationToMesh is tried first.
               bool hasToRecreateOrWarnBecauseAnotherPontactChanged = false;

               if (m_DistanceMarker == null || m_DistanceMarker.TriangleCount == 0) {
                  if (neverForceRecreateBecauseWeAreInAnInteractiveSituation) return false;
                  forceRecreate = true;
                  hasToRecreateOrWarnBecauseAnotherPontactChanged = true;
               } else {
                  double offsetXY = 0.0;
                  {
                     // A null relative matrix means the marker can no longer be related to this
                     // object, so it must be rebuilt.
                     Matrix4? oldMatrix = this.CalculateCurrentDistanceMarkerRelativeMatrix();
                     if (oldMatrix == null) {
                        hasToRecreateOrWarnBecauseAnotherPontactChanged = true;
                        forceRecreate = true;
                     } else if (!neverForceRecreateBecauseWeAreInAnInteractiveSituation) {
                        {
                           double oldOffsetXY = GetMeshData_Double("NestingDistanceMarker_OffsetXY") ?? double.NaN;
                           offsetXY = oldOffsetXY;
                           // The saved offset must still equal MinimumDistance. For example, a
                           // saved 0.5 against a current 0.7 forces a rebuild, and so does a value
                           // that was never saved (NaN).
                           if (double.IsNaN(oldOffsetXY) || offsetXY != this.MinimumDistance) {
                              forceRecreate = true;
                           }
                        }
                        {
                           Matrix4 oldMatrixOnCreate = GetMeshData_Matrix4("NestingDistanceMarker_MatrixOnCreate") ?? Matrix4.Identity;
                           // The saved creation matrix combined with the current world matrix must
                           // not scale. A maximum scale factor of 1.001 differs from 1 by more
                           // than 0.0001 and forces a rebuild.
                           Matrix4 oldToWorldCurrent = oldMatrixOnCreate * this.MatrixToWorld;
                           if (Math.Abs(oldToWorldCurrent.MaximumScaleFactor - 1) > 0.0001) {
                              hasToRecreateOrWarnBecauseAnotherPontactChanged = true;
                              forceRecreate = true;
                           }
                        }
                        if (originalDistanceMarkerTilt == null) {
                           forceRecreate = true;
                           hasToRecreateOrWarnBecauseAnotherPontactChanged = true;
                        } else if (originalDistanceMarkerTilt == true) {
                           notifyHeightMayHaveChanged = hadBeforeDistanceMarkerTriangleCount;
                           forceRecreate = true;
                           hasToRecreateOrWarnBecauseAnotherPontactChanged = true;
                        }

                        // The machine key is only compared when nothing else has already forced a
                        // rebuild.
                        if (!forceRecreate && machineNameCombined != GetMeshData_String("NestingDistanceMarker_MachineNameCombined")) {
                           forceRecreate = true;
                        }
                     }
                  }
               }

               // The axis is recomputed here and is also used later for collision evaluation. It
               // is only compared when no rebuild is forced yet and the new axis is valid; a
               // missing, invalid or different saved axis then forces one.
               stampOutAxis = this.CalculateStampOutAxis();
               if (!forceRecreate && !neverForceRecreateBecauseWeAreInAnInteractiveSituation && !stampOutAxis.isZeroVector && !stampOutAxis.isNaN_Or_Infinity) {
                  if (oldDirection.isZeroVector || oldDirection.isNaN_Or_Infinity || !AreStampoutDirectionsEqual(oldDirection, stampOutAxis, false)) {
                     forceRecreate = true;
                  }
               }

               if (forceRecreate) {
                  if (neverForceRecreateBecauseWeAreInAnInteractiveSituation) return false;
                  // Cleared before rebuilding, so that stale origin and axis data never outlive
                  // the marker they described. Both are written again after a successful build.
                  this.ClearMeshData("NestingDistanceMarker_AxisZ");
                  this.ClearMeshData("NestingDistanceMarker_Origin");

                  if (hasToRecreateOrWarnBecauseAnotherPontactChanged) {
                     // The show flag is forced off while ApplyTransformationToMesh runs, and the
                     // finally block restores it even on the early return. If that call leaves a
                     // populated marker whose tilt is now known to be fine, the method returns
                     // true without a full rebuild.
                     bool? oldShowDistanceMarkerFlag = this._ShowDistanceMarker;
                     this._ShowDistanceMarker = false;
                     try {
                        if (m_DistanceMarker != null) {
                           // A marker read from stored curves also has those curves deleted, but
                           // only for a movable reconstruction outside a CNC file, where the
                           // curves can no longer match.
                           if (m_DistanceMarker.VertexCount > 0 && m_DistanceMarkerIsGeneratedFromStoredCurves == true && !this.IsPositionFixed && this.IsInCNCFile != true) {
                              this._DeleteDistanceMarkerIsGeneratedFromStoredCurves(false);
                           }
                           m_DistanceMarker.Dispose();
                           m_DistanceMarker = null;
                        }
                        ApplyTransformationToMesh();
                        if (m_DistanceMarker != null && m_DistanceMarker.TriangleCount > 0) {
                           originalDistanceMarkerTilt = this.IsDistanceMarkerTiltedOrPositionChangeRequiresUpdate();
                           if (originalDistanceMarkerTilt != null && originalDistanceMarkerTilt != true) {
                              return true;
                           }
                        }
                     } finally {
                        _ShowDistanceMarker = oldShowDistanceMarkerFlag;
                     }
                  }

                  if (m_DistanceMarker != null) {
                     m_DistanceMarker.Dispose();
                     m_DistanceMarker = null;
                  }
                  // Repeats the material-block guard before the expensive build.
                  if (this is MaterialBlock) return false;

                  // The build volume starts empty. It takes the bounding box of the material block
                  // before its first stamp-out when one exists, then grows to include this
                  // reconstruction's bounding box.
                  GreenBody.RemoveMaterialProperties removeProps = this.GenerateRemoveMaterialProperties(false);
                  using (var hourGlass = new HourGlassHolder()) {
                     OBox3 box = OBox3.EmptyBox;
                     if ((object)this.Nesting != null) {
                        if (this.Nesting.MaterialBlockBeforeFirstStampOut != null) {
                           box = new OBox3(this.Nesting.MaterialBlockBeforeFirstStampOut.BoundingBox);
                        }
                     }
                     box.ExtendBy(new OBox3(this.BoundingBox), false);

                     // Fixed, CNC-file, already written nestings and a debug setting all mark the
                     // stored result as authoritative. This value seeds the ref flag that
                     // CreateSeparatedDistanceMarker updates to report whether stored curves were
                     // used.
                     bool alwaysVisualizeValid = false;
                     if (this.IsPositionFixed || this.IsInCNCFile == true || 
                        (this.Nesting.NestingWasWrittenFlagOnly == true) ||
                        DentalData.Config.ApplicationSettings.NestindDebugShowLoadedDistanceMarkersForceEvenWhenRotatedConstruction
                        ) {
                        alwaysVisualizeValid = true;
                     }

                     bool storedToleranceMapBeenUpdated = alwaysVisualizeValid;
                     // The result is assigned only after any existing marker is disposed. The
                     // marker's origin flag is null when no marker came back, otherwise it is the
                     // reported stored-curve flag.
                     ViewerObject newDistanceMarker = this.CreateSeparatedDistanceMarker(ref removeProps, box, 1, true, ref storedToleranceMapBeenUpdated);
                     if (m_DistanceMarker != null) {
                        m_DistanceMarker.Dispose();
                        m_DistanceMarker = null;
                     }
                     m_DistanceMarker = newDistanceMarker;
                     if (m_DistanceMarker == null) {
                        m_DistanceMarkerIsGeneratedFromStoredCurves = null;
                     } else {
                        m_DistanceMarkerIsGeneratedFromStoredCurves = storedToleranceMapBeenUpdated;
                     }
                     // If stored data was expected but the marker had to be computed instead, the
                     // stored curves are discarded so that they cannot be reused later.
                     if (m_DistanceMarkerIsGeneratedFromStoredCurves == false && alwaysVisualizeValid) {
                        _DeleteDistanceMarkerIsGeneratedFromStoredCurves(false);
                     }
                     // NaN invalidates the cached nesting height, because the new marker may
                     // change it.
                     _NestingHeightCache = double.NaN;
                  }
                  if (m_DistanceMarker != null) {
                     // A successful build satisfies any pending "update soon" request. The flag is
                     // cleared and its timer stopped so the work is not repeated. A requested
                     // visualization refresh is deferred until the marker's visibility is settled.
                     if (_UpdateDistanceMarkerForceUpdateSoon == true) {
                        _UpdateDistanceMarkerForceUpdateSoon = false;
                        if (_UpdateDistanceMarkerStateForceUpdateSoonTimer != null && _UpdateDistanceMarkerStateForceUpdateSoonTimer.IsEnabled) {
                           _UpdateDistanceMarkerStateForceUpdateSoonTimer.Stop();
                        }

                        if (_UpdateDistanceMarkerForceUpdateSoon_IncludeVisualizationUpdate == true) {
                           afterwardsUpdateVisVisualizations = true;
                           _UpdateDistanceMarkerForceUpdateSoon_IncludeVisualizationUpdate = false;
                        }
                     }

                     didUpdate = true;

                     // These writes are the reference values that the checks above compare on the
                     // next call: offset, creation matrix, stamp-out axis and machine key. The
                     // identity creation matrix lets the scale check measure only later changes.
                     SetMeshData_Double("NestingDistanceMarker_OffsetXY", this.MinimumDistance);
                     m_DistanceMarker.SerializationDisabled = true;
                     m_DistanceMarker.NameShort = "NestingDistanceMarker";
                     m_DistanceMarker.SetMeshData_Matrix4("NestingDistanceMarker_MatrixOnCreate", Matrix4.Identity);
                     this.SetMeshData_Matrix4("NestingDistanceMarker_MatrixOnCreate", Matrix4.Identity);
                     this.SetMeshData_Direction("NestingDistanceMarker_AxisZ", this.Nesting.StampOutAxisZ, true, true);
                     this.SetMeshData_Direction("NestingDistanceMarker_StampOutAxis", stampOutAxis, true, true);
                     this.SetMeshData_Point("NestingDistanceMarker_Origin", Vec3.Zero, true);
                     this.SetMeshData_String("NestingDistanceMarker_MachineNameCombined", machineNameCombined);

                     m_DistanceMarker.IsMouseCollider = MouseColliderState.Disabled;
                     m_DistanceMarker.RenderMaterial = DentalData.Config.ColorParams.GetRenderMaterial("Nesting.ReconstructionCollider");

                     // A thickness that is NaN, infinite or zero hides the marker. Its sign
                     // chooses point-cloud rendering (negative) or line rendering.
                     double colliderLineThickness = this.GetNestingParameterOrDefault(NestingParam.ColliderLineThickness);
                     if (double.IsNaN(colliderLineThickness) || double.IsInfinity(colliderLineThickness) || colliderLineThickness == 0) {
                        m_DistanceMarker.Visible = false;
                     } else {
                        m_DistanceMarker.Visible = true;
                     }
                     if (colliderLineThickness < 0) {
                        m_DistanceMarker.LineThickness = -colliderLineThickness;
                        m_DistanceMarker.PointCloud = true;
                     } else {
                        m_DistanceMarker.LineThickness = -colliderLineThickness;
                        m_DistanceMarker.PointCloud = false;
                     }
                     m_DistanceMarker.DrawStyle3D = DrawStyle3D.NoneBlurry;
                     m_DistanceMarker.LineThickness = colliderLineThickness;
                     m_DistanceMarker.Lighting = false;

                     if (this.Nesting != null) {
                        // Only tilt-driven rebuilds of a previously populated marker queue a
                        // support update and raise the height-changed event.
                        if (notifyHeightMayHaveChanged) {
                           this.Nesting.UpdateSupportsEnqueue(this, true);
                           this.Nesting.InvokeOnNestingReconstructionHeightMayHaveChanged(this);
                        }
                     }
                  }
               }

               if (m_DistanceMarker != null) {
                  // An empty marker, or an empty reconstruction, is never kept.
                  if (m_DistanceMarker.TriangleCount == 0 || this.TriangleCount == 0) {
                     if (neverForceRecreateBecauseWeAreInAnInteractiveSituation) return false;
                     m_DistanceMarker.Dispose();
                     m_DistanceMarker = null;
                     return false;
                  }
               }

               if (m_DistanceMarker != null) {
                  this.UpdateNestingColorsForDistanceMarker();

                  // The marker first follows this object's world matrix. Any remaining relative
                  // offset is then pushed into the marker's mesh until the relative matrix becomes
                  // identity.
                  m_DistanceMarker.MatrixToWorld = this.MatrixToWorld;

                  Matrix4? matrixToLocal = this.CalculateCurrentDistanceMarkerRelativeMatrix();
                  Matrix4 m = matrixToLocal ?? Matrix4.Zero;
                  if (!m.isNaN_Or_Infinity && !m.isZero) {
                     // Up to three corrections are applied: the initial offset, a second pass if
                     // identity was not reached, and a third when the result is identity within
                     // single precision but not exactly.
                     if (!m.isIdentity) {
                        m_DistanceMarker.ApplyThisTransformationDirectlyToMeshIgnoringMatrixToWorld(m);
                        matrixToLocal = this.CalculateCurrentDistanceMarkerRelativeMatrix();
                        Matrix4 m2 = matrixToLocal ?? Matrix4.Zero;
                        if (m2.isNaN_Or_Infinity || !m2.isIdentity) {
                           m_DistanceMarker.ApplyThisTransformationDirectlyToMeshIgnoringMatrixToWorld(m2);
                        }
                        matrixToLocal = this.CalculateCurrentDistanceMarkerRelativeMatrix();
                        m2 = matrixToLocal ?? Matrix4.Zero;
                        if (!m2.isNaN_Or_Infinity && !m2.isIdentity && m2.isAlmostEqual_SinglePrecision(Matrix4.Identity)) {
                           m_DistanceMarker.ApplyThisTransformationDirectlyToMeshIgnoringMatrixToWorld(m2);
                           matrixToLocal = this.CalculateCurrentDistanceMarkerRelativeMatrix();
                           m2 = matrixToLocal ?? Matrix4.Zero;
                        }
                        if (m2.isNaN_Or_Infinity || !m2.isIdentity) {
                           // If alignment still fails after a forced rebuild, the marker is
                           // dropped. Otherwise the method calls itself once with forceRecreate
                           // true, and that call ends in the dropping branch if it fails again, so
                           // the retry cannot repeat.
                           if (forceRecreate) {
                              ErrorReporting.HandleException(new Exception("CalculateCurrentDistanceMarkerRelativeMatrix could not fix relative matrix"), false);
                              m_DistanceMarker.Dispose();
                              m_DistanceMarker = null;
                              return false;
                           } else {
                              ErrorReporting.HandleException(new Exception("CalculateCurrentDistanceMarkerRelativeMatrix could not fix relative matrix, internal exception only -- retrying to recover it "), true);
                              return this.UpdateDistanceMarkerState(true, out didUpdate);
                           }
                        }
                     }
                  } else {
                     // A null relative matrix maps to Matrix4.Zero and lands here. It is only
                     // reported, and the marker keeps the world matrix it already has.
                     ErrorReporting.HandleException(new Exception("CalculateCurrentDistanceMarkerRelativeMatrix returned invalid matrix after DistanceMarker was created"), false);
                  }

                  m_DistanceMarker.MatrixToWorld = this.MatrixToWorld;

                  if (!Visible || IsDisposedViewerObject) {
                     m_DistanceMarker.Visible = false;
                  }
               }
            } else {
               if (neverForceRecreateBecauseWeAreInAnInteractiveSituation) return false;
               if (m_DistanceMarker != null) {
                  m_DistanceMarker.Dispose();
                  m_DistanceMarker = null;
               }
            }

            if (m_DistanceMarker != null) {
               // Read as (flag explicitly false and not always-show) or reconstruction hidden.
               if (this._ShowDistanceMarker == false && !DentalData.Config.ApplicationSettings.NestingAlwaysShowDistanceMarkers || Visible == false) {
                  m_DistanceMarker.Visible = false;
               }
               // The visualization refresh deferred from the consumed update-soon request runs
               // here, after the marker exists.
               if (afterwardsUpdateVisVisualizations) {
                  this.UpdateSurfaceVisualizationModeIfNeeded(true);
                  this.UpdateVisualizers();
               }

               int problemCount = 0;
               if (!this.Nesting.DisableCollisionDetectionTemporarily) {
                  // 500 is only the initial list capacity, not a limit on the number of colliders.
                  var maxColliders = 500;

                  var reconstructions = new List<ViewerObject>(maxColliders);
                  // Collision partners are every other reconstruction marked as a nesting
                  // collider, plus the merged collision objects of the nesting.
                  foreach (Reconstruction recon in this.Nesting.Reconstructions) {
                     if (ReferenceEquals(recon, this)) continue;
                     if (recon.IsNestingCollider) {
                        reconstructions.Add(recon);
                     }
                  }
                  reconstructions.Add(this.Nesting.CollisionObjectsMerged);

                  Vec3 stampOutAxisForEvaluation = stampOutAxis;

                  // Support-area override: 0.05 by default and -1 for stabilizers. It becomes
                  // double.MaxValue, even for stabilizers, when a support holder area exists or
                  // boundary curves outside the block are not visualized.
                  double overrideForSupportArea = 0.05;
                  if (this is Stabilizer) overrideForSupportArea = -1;
                  if (this.Nesting.MaterialBlockSupportHolderArea != null || DentalData.Config.ApplicationSettings.NestingVisualizeBoundaryCurveOutsideBlock == false) {
                     overrideForSupportArea = double.MaxValue;
                  }

                  using (new BenchmarkToken("VisualizeFastAndLazyCollision")) {
                     problemCount = GreenBody.VisualizeFastAndLazyCollision(m_DistanceMarker, stampOutAxisForEvaluation,
                        this.Nesting.MaterialBlockBeforeFirstStampOut ?? this.Nesting.MaterialBlock,
                        overrideForSupportArea, reconstructions, 0);
                  }
                  _DistanceMarkerLastProblemCount = problemCount;
               }

               // Visibility order: a hidden reconstruction hides the marker; any collision shows
               // it; the always-show setting shows it unless the single-reconstruction exceptions
               // apply; a null show flag shows it only while the object is under the cursor. Any
               // other case keeps the visibility already set.
               if (!Visible) {
                  m_DistanceMarker.Visible = false;
               } else {
                  if (problemCount > 0) {
                     m_DistanceMarker.Visible = true;
                  } else if (DentalData.Config.ApplicationSettings.NestingAlwaysShowDistanceMarkers) {
                     bool showMarker = true;
                     // With at most one reconstruction, the always-show setting can be suppressed
                     // either outright or only when a support collider exists.
                     if (this.Nesting.ReconstructionCount <= 1) {
                        if (DentalData.Config.ApplicationSettings.NestingAlwaysShowDistanceMarkersHideWithOneReconstructionOnly) {
                           showMarker = false;
                        } else if (DentalData.Config.ApplicationSettings.NestingAlwaysShowDistanceMarkersHideWithOneReconstructionOnlyWhenSupportColliderExists && this.Nesting.MaterialBlockSupportHolderArea != null) {
                           showMarker = false;
                        }
                     }
                     if (showMarker) {
                        m_DistanceMarker.Visible = true;
                     } else {
                        m_DistanceMarker.Visible = false;
                     }
                  } else if (this._ShowDistanceMarker == null) {
                     // A negative result from IsObjectUnderCursor is treated as "not under the
                     // cursor".
                     if (Viewer.IsObjectUnderCursor(this) < 0) {
                        m_DistanceMarker.Visible = false;
                     } else {
                        m_DistanceMarker.Visible = true;
                     }
                  }
                  if (Visible && !this.Nesting.DisableCollisionDetectionTemporarily) {
                     this.Nesting.Scene.EnforceDrawSoon();
                  }
               }
            }

            // Distinct from didUpdate: true also when an existing marker was kept and realigned
            // without a rebuild.
            return ( m_DistanceMarker != null && m_DistanceMarker.TriangleCount > 0 );
         }
      }

      /// <summary>
      /// Disposes each debug marker and empties the list but keeps the list instance. A null list
      /// is a no-op.
      /// </summary>
      public void DeletePartVisualizers() {
         if (m_PartVisualizers == null) return;
         foreach (var v in m_PartVisualizers) {
            v.Dispose();
         }
         m_PartVisualizers.Clear();
      }

      /// <summary>
      /// Existing markers are deleted before the visibility, viewer and VisualizeParts checks, so a
      /// hidden or detached object always ends with no part markers. Only temporary hidden nestings
      /// and locked loading keep the old ones.
      /// </summary>
      protected virtual void UpdatePartVisualizers() {
         if (Nesting.NestingDisplayAllowed == false && Visible == true) {
            Visible = false;
         }

         if (Nesting.IsTemporaryHiddenNesting || Nesting.IsLoadingMaterialBlockUpdateVisualsLocked) return;


         DeletePartVisualizers();
         if (!VisualizeParts) return;

         if (IsDisposedViewerObject) return;
         if (!Visible) return;
         if (!IsAddedToViewer) return;

         if (m_PartVisualizers == null) {
            m_PartVisualizers = new List<ViewerObject>();
         }

         foreach (var p in PartsInGlobalCS) {
            // The hue is taken from the numeric surface type, so parts of the same type share a
            // sphere and box color.
            Color co = DentalBaseNatives.FalseColorHSL((double)p.surfaceType, 0, 100);

            m_PartVisualizers.Add(Scene.AddSphereMarker(p.centerOfGravity, 0.01, co, true));

            if (DentalData.Config.ApplicationSettings.NestingVisualizeBoundingBoxOfParts) {
               ViewerObject obj = null;
               // Empty part boxes are skipped, and only a box that was actually added gets the 0.1
               // opacity.
               if (!p.box.IsEmpty) {
                  m_PartVisualizers.Add(obj = Scene.AddBoxMarker(p.box, co));
               }
               if (obj != null) {
                  obj.Opacity = 0.1;
               }
            }
            // Each axis is drawn as a 10-unit arrow from the part's center of gravity, with one
            // fixed color per axis.
            m_PartVisualizers.Add(Scene.AddArrowMarker(p.centerOfGravity, p.centerOfGravity + p.axisB * 10.0, Color.Blue));
            m_PartVisualizers.Add(Scene.AddArrowMarker(p.centerOfGravity, p.centerOfGravity + p.axisO * 10.0, Color.Orange));
            m_PartVisualizers.Add(Scene.AddArrowMarker(p.centerOfGravity, p.centerOfGravity + p.axisM * 10.0, Color.Magenta));
            // An invalid or zero secondary axis falls back to axisO, and the yellow arrow is only
            // added when the secondary axis differs from axisO, so it never duplicates the orange
            // one.
            Vec3 axisSecondary = p.axisSecondary.isNaN_Or_Infinity || p.axisSecondary.isZeroVector ? p.axisO : p.axisSecondary;
            if (axisSecondary != p.axisO) {
               m_PartVisualizers.Add(Scene.AddArrowMarker(p.centerOfGravity, p.centerOfGravity + axisSecondary * 10.0, Color.Yellow));
            }
            m_PartVisualizers.Add(Scene.AddArrowMarker(p.centerOfGravity, p.centerOfGravity + p.axisInsertion * 10.0, Color.Green));
            m_PartVisualizers.Add(Scene.AddArrowMarker(p.centerOfGravity, p.centerOfGravity + p.axisInsertionForBridge * 10.0, Color.GreenYellow));
         }

         if (DentalData.Config.ApplicationSettings.NestingVisualizeExternalProductionBlankImport) {
            foreach (var p in PartsInGlobalCS) {
               // Mesh-data keys are built from a fixed prefix, the field name and "_" plus the
               // part's SubObjectID. For SubObjectID 3 the matrix key ends in "BlankMatrix_3".
               string keyPrefix = "SubObject_ExternalImportedNesting_";
               string keySuffix = "_" + p.SubObjectID.ToString();
               if (this.GetMeshData_Matrix4(keyPrefix + "BlankMatrix" + keySuffix) != null) {
                  // A missing point or direction becomes NaN rather than causing the blank to be
                  // skipped.
                  Vec3 blankInPlaneZero = this.GetMeshData_Point(keyPrefix + "BlankZero" + keySuffix, true) ?? Vec3.NaN;
                  Vec3 axisX = this.GetMeshData_Direction(keyPrefix + "BlankAxisX" + keySuffix, true) ?? Vec3.NaN;
                  Vec3 axisY = this.GetMeshData_Direction(keyPrefix + "BlankAxisY" + keySuffix, true) ?? Vec3.NaN;
                  Vec3 axisZ = this.GetMeshData_Direction(keyPrefix + "BlankAxisZ" + keySuffix, true) ?? Vec3.NaN;

                  int arrowStartAt = m_PartVisualizers.Count;
                  m_PartVisualizers.Add(Scene.AddArrowMarker(blankInPlaneZero, blankInPlaneZero + axisX * 10.0, Color.Magenta));
                  m_PartVisualizers.Add(Scene.AddArrowMarker(blankInPlaneZero, blankInPlaneZero + axisY * 10.0, Color.Blue));
                  m_PartVisualizers.Add(Scene.AddArrowMarker(blankInPlaneZero, blankInPlaneZero + axisZ * 10.0, Color.Orange));

                  // Only the three arrows added for this blank have their draw style reset,
                  // starting at the index recorded before they were added.
                  for (int i = arrowStartAt; i < m_PartVisualizers.Count; ++i) {
                     m_PartVisualizers[i].DrawStyle3D = default(DrawStyle3D);
                  }

                  // Only the first part that has a stored blank matrix is visualized.
                  break;
               }
            }
         }

         if (DentalData.Config.ApplicationSettings.NestingVisualizeCAMOutput) {
            Vec3 centerOfGravity;
            Dictionary<int, ScrewChannelDescriptor> screwChannelDesciptors = null;
            // Markers are drawn only when the CAM information was computed and its center of
            // gravity is finite.
            if (CalculateCAMKernelOutputBasicInformation(out centerOfGravity, out screwChannelDesciptors) && !centerOfGravity.isNaN_Or_Infinity) {
               m_PartVisualizers.Add(Scene.AddSphereMarker(centerOfGravity, 0.05, Color.Yellow, true));
               if (screwChannelDesciptors != null && screwChannelDesciptors.Count > 0) {
                  foreach (var k in screwChannelDesciptors.Keys) {
                     var desciptor = screwChannelDesciptors[k];
                     ArrowObject arrow;
                     arrow = Scene.AddArrowMarker(desciptor.CenterOfBottom,
                        desciptor.CenterOfImplantGeometryScrewChannel, Color.DarkGreen);
                     m_PartVisualizers.Add(arrow);
                     arrow = Scene.AddArrowMarker(desciptor.CenterOfBottom,
                        (desciptor.CenterOfBottom + (desciptor.DirectionOfImplantGeometryScrewChannel * 10.0)), Color.DarkGreen);
                     arrow.DrawStyle3D = default(DrawStyle3D);
                     m_PartVisualizers.Add(arrow);

                     // The arrow from the channel start to the angulated start is drawn only when
                     // the two points are more than 0.00001 apart, which avoids zero-length
                     // arrows.
                     if (desciptor.ScrewChannelStart.distanceTo(desciptor.ScrewChannelStartAngulated) > 0.00001) {
                        arrow = Scene.AddArrowMarker(desciptor.ScrewChannelStart,
                           desciptor.ScrewChannelStartAngulated, Color.Orange);
                        arrow.DrawStyle3D = default(DrawStyle3D);
                        m_PartVisualizers.Add(arrow);
                     }

                     if (desciptor.IsAngulated) {
                        arrow = Scene.AddArrowMarker(desciptor.ScrewChannelStartAngulated,
                           (desciptor.ScrewChannelStartAngulated + (desciptor.DirectionAngulated * 10.0)), Color.LightGoldenrodYellow);
                        arrow.DrawStyle3D = default(DrawStyle3D);
                        m_PartVisualizers.Add(arrow);
                     }
                  }
               }
            }
         }

         // Requests a redraw after the markers have been rebuilt, even when no marker was added.
         this.Scene.EnforceDrawSoon();
      }

      /// <summary>
      /// Project dirs of blanks
      /// </summary>
      public List<string> ProjectDirs {
         // Null or empty directories are skipped and duplicates are removed with a linear Contains
         // check, so the first occurrence decides the order.
         get {
            List<string> pd = new List<string>();
            if (m_Parts == null) return pd;
            foreach (var part in m_Parts) {
               if (part.projectDir == null || part.projectDir == "") {
                  continue;
               }
               if (pd.Contains(part.projectDir)) continue;
               pd.Add(part.projectDir);
            }
            return pd;
         }
      }

      /// <summary>
      /// Project names of blanks
      /// </summary>
      public List<string> ProjectNames {
         get {
            List<string> pd = new List<string>();
            if (m_Parts == null) return pd;
            foreach (var part in m_Parts) {
               if (part.projectName == null || part.projectName == "") continue;
               if (pd.Contains(part.projectName)) continue;
               pd.Add(part.projectName);
            }
            return pd;
         }
      }

      /// <summary>
      /// Determine the display name: MaterialBlock ID or stabilizer name if applicable, otherwise the first SaveFileName, else NestingQueueFileNameFromMeshData, else the name
      /// This information should be correct during nesting
      /// </summary>
      public string SaveFileNameForDisplay {
         get {
            // Material blocks show their block ID. A stabilizer shows its name, followed by " of "
            // and the display name of its owning reconstruction when it has one.
            if (this is MaterialBlock) return (this as MaterialBlock).MaterialBlockID;
            if (this is Stabilizer) {
               var stabilizer = this as Stabilizer;
               if (stabilizer.Reconstruction == null) {
                  return stabilizer.Name;
               }
               return stabilizer.Name + " of " + stabilizer.Reconstruction.SaveFileNameForDisplay;
            }
            Reconstruction recon = this;
            // The first saved file name wins over the queue file name from mesh data. Only the
            // file name without extension is kept, so "cases/crown.stl" becomes "crown".
            var saveName = recon.NestingQueueFileNameFromMeshData;
            if (recon.SaveFileNames != null && recon.SaveFileNames.Count > 0) {
               saveName = recon.SaveFileNames[0];
            }
            if (!string.IsNullOrEmpty(saveName)) {
               try {
                  saveName = Path.GetFileNameWithoutExtension(saveName);
               } catch (Exception) { }
            }
            // The object name is used whenever both sources are null or empty, or the shortened
            // name is empty.
            if (string.IsNullOrEmpty(saveName)) { //fallback
               saveName = this.Name;
            }
            return saveName;
         }
      }

      /// <summary>
      /// SaveFileNames of blanks
      /// </summary>
      public virtual List<string> SaveFileNames {
         get {
            // Same rules as ProjectDirs: empty entries are skipped and only the first occurrence
            // of a name is kept, in part order.
            List<string> fn = new List<string>();
            if (m_Parts == null) return fn;
            foreach (var part in m_Parts) {
               if (part.saveFileName == null || part.saveFileName == "") {
                  continue;
               }
               if (fn.Contains(part.saveFileName)) continue;
               fn.Add(part.saveFileName);
            }
            return fn;
         }
      }

      /// <summary>
      /// SaveFileNames of blanks combined with their project dirs
      /// </summary>
      public virtual List<string> SaveFileNamesInProjectDir {
         get {
            List<string> fn = new List<string>();
            List<string> fullNames = new List<string>();
            if (m_Parts == null) return fn;
            // Deduplication uses the bare saved names, while the result holds each file name
            // joined to its part's project directory.
            foreach (var part in m_Parts) {
               if (part.saveFileName == null || part.saveFileName == "") {
                  continue;
               }
               if (fn.Contains(part.saveFileName)) continue;
               // The name is recorded before the combine. A part whose combine throws, for example
               // because its project directory is null, is left out of the result, and later parts
               // with the same name are still treated as duplicates.
               try {
                  fn.Add(part.saveFileName);
                  var fnOnly = Path.GetFileName(part.saveFileName);
                  var projDir = part.projectDir;
                  fullNames.Add(Path.Combine(projDir, fnOnly));
               } catch (Exception) {
               }
            }
            return fullNames;
         }
      }

      /// <summary>
      /// Returns the stored field as it is, without recomputing it.
      /// </summary>
      public Vec3 RemoveReconstructionMaterialFromBlockAxisLast {
         get {
            return m_RemoveReconstructionMaterialFromBlockAxis;
         }
      }
   }
}
