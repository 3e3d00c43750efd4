/*
 * Orients reconstructions for machines with limited tilt and stamps their material out of the
 * milling block. It also keeps the queue of pending support updates and several counted locks on
 * the Nesting. BestFitRotationFor4AxisMachines and EnforceNestingAxisRestrictions rotate a
 * reconstruction about its own location by post-multiplying MatrixToWorld.
 * RemoveReconstructionMaterialFromBlock first simulates the stamp out against a collision object
 * built from fixed reconstructions and lets a handler or the user veto it. Unless asked to
 * simulate only, it then snapshots the block before the first stamp out and removes the material.
 * The nested lock classes raise counters on the Nesting and lower them on Dispose, and some
 * refresh visualizers when their count drops back to zero.
 */
using System.Collections.Generic;
using System.Linq;
using DentalData;
using DentalBaseDotNet;
using DentalConfig;
using System;
using System.Windows;
using System.Windows.Input;
using System.Drawing;
using System.Threading;

namespace DentalNesting {
    public partial class Nesting : IDisposable {

        /// <summary>
        /// Returns true for a null or fixed reconstruction. Returns false without a machine
        /// descriptor, for a stabilizer, or when the milling axis is invalid. Otherwise it returns
        /// whether any rotation was applied. It throws when even clamping to machine limits cannot
        /// make the milling axis point upward. When the optional angle is given and the applied
        /// turn exceeds it, the reconstruction is also clamped to the default inclination.
        /// </summary>
        public bool BestFitRotationFor4AxisMachines(Reconstruction rec, bool visualize, double resetInclinationWhenRotationIsLargerThanThisAngleInDegrees = double.NaN) {
            if (rec == null || rec.IsPositionFixed) {
                return true;
            }
            if (CurrentMachineDescriptor == null) {
                return false;
            }
            var didRotate = false;
            // Stabilizers are not turned on their own; they follow their reconstruction further
            // down.
            if (rec is Stabilizer) {
                return false;
            }
            // Unclamped milling axis, which is later used to decide which part axes face the same
            // way.
            var zAxisIn = rec.CalculateMillingAxis(useAlreadyExistingInsertionAxisInParts: true, ClampMachineAxisLimits.None);
            if (zAxisIn.isNaN_Or_Infinity || zAxisIn.isZeroVector) {
                return false;
            }
            // An axis pointing down or lying horizontal is first clamped to machine limits and
            // then recomputed. If it still does not point up, the method throws instead of
            // rotating from a downward start.
            if (zAxisIn.Dot(Vec3.AxisZ) <= 0) {
                if (EnforceNestingAxisRestrictions(rec, visualize, ClampMachineAxisLimits.Machine)) {
                    didRotate = true;
                }
                zAxisIn = rec.CalculateMillingAxis(useAlreadyExistingInsertionAxisInParts: true, ClampMachineAxisLimits.None);
                if (zAxisIn.Dot(Vec3.AxisZ) <= 0) {
                    throw new Exception($"{nameof(BestFitRotationFor4AxisMachines)} could not fix initial zAxis direction");
                }
            }
            visualize = visualize && !IsTemporaryHiddenNesting;
            // The machine angles are in degrees; for example 30 becomes about 0.5236 rad.
            double machineAngleA_Radian = CurrentMachineDescriptor.MachineAngleA / 180.0 * Math.PI;
            double machineAngleB_Radian = CurrentMachineDescriptor.MachineAngleB / 180.0 * Math.PI;
            // X is the reference axis when angle A is smaller than B, otherwise Y; for example
            // A=20 and B=30 picks X.
            var rotateAroundAxisFirst = machineAngleA_Radian < machineAngleB_Radian ? Vec3.AxisX : Vec3.AxisY;

            var axes = rec.PartsInGlobalCS;
            var optimalMillingDirection = Vec3.Zero;
            var optimalMillingDirectionsDotZAxisCurrentBest = double.MaxValue;
            var usedOrthogonalAxes = new List<Vec3>();
            // Collects distinct part axes that face the milling axis and remembers the one tilted
            // furthest from Z.
            foreach (var part in axes) {
                bool prefer_IDirectionalMillable = false;
                // Bottom-mill parts and rebond areas always continue with their insertion axis.
                // Among the other parts, only mounting frame, placeholder and interface types
                // continue, and all remaining types are skipped.
                if (!part.IsBottomMillPart && part.surfaceType != SurfaceType.RebondArea && part.surfaceType != SurfaceType.RebondAreaSideeffects) {
                    prefer_IDirectionalMillable |= (part.surfaceType == SurfaceType.MountingFrameArea || part.surfaceType == SurfaceType.MountingFrameAreaSideeffects || part.surfaceType == SurfaceType.PlaceholderArea || part.surfaceType == SurfaceType.MillingParttAtInterface);
                    if (!prefer_IDirectionalMillable) {
                        // non iddirectional then (.e.g. PlaceBlock)
                        continue;
                    }
                }
                var axisInsertion = part.axisInsertion;
                // For those flagged types, axisO replaces the insertion axis whenever axisO is a
                // finite non-zero vector.
                if (prefer_IDirectionalMillable) {
                    if (!part.axisO.isNaN_Or_Infinity && !part.axisO.isZeroVector) {
                        axisInsertion = part.axisO;
                    }
                }
                // Axes that are invalid, or that are perpendicular to or opposite the milling
                // axis, take no part in the choice.
                if (axisInsertion.isNaN_Or_Infinity || axisInsertion.isZeroVector || axisInsertion.Dot(zAxisIn) <= 0) {
                    continue; // just ignore those
                }
                var orthogonal = false;
                foreach (var prev in usedOrthogonalAxes) {
                    if (prev.Dot(zAxisIn) <= 0) {
                        // ignore them, they are not part of the shell, and we can't mill them anyway
                        // we should not remove the rotation constraint though, so we should not break here
                        continue;
                    }
                    // A dot of 0.999 means within about 2.6 degrees of a kept axis, so
                    // near-duplicates are counted once.
                    if (prev.Dot(axisInsertion) >= 0.999) {
                        orthogonal = true;
                        break;
                    }
                }
                if (!orthogonal) {
                    usedOrthogonalAxes.Add(axisInsertion);
                    // Keeps the smallest Z component. For example, kept axes with Z dots 0.95 and
                    // 0.80 leave the 0.80 axis as the optimal direction.
                    var dot = axisInsertion.Dot(Vec3.AxisZ);
                    if (dot < optimalMillingDirectionsDotZAxisCurrentBest) {
                        optimalMillingDirectionsDotZAxisCurrentBest = dot;
                        optimalMillingDirection = axisInsertion;
                    }
                }
            }
            // With no usable part axis, the milling axis itself becomes the target direction.
            if (optimalMillingDirection.isZeroVector || optimalMillingDirection.isNaN_Or_Infinity) {
                optimalMillingDirection = zAxisIn;
            }
            if (optimalMillingDirection.isZeroVector) {
                return didRotate;
            }
            // cos(0.5 degrees) is about 0.99996, so the minimum is 0.9989, roughly 2.7 degrees
            // from Z.
            var allowedDotForNumericalIssues = Math.Min(0.9989, Math.Cos(0.5 / 180.0 * Math.PI));
            // No rotation is needed when the target is already within that tolerance of Z and
            // there is at most one kept axis. The same holds when every kept axis is also within
            // that tolerance.
            if (optimalMillingDirection.Dot(Vec3.AxisZ) >= allowedDotForNumericalIssues) {
                if (usedOrthogonalAxes.Count <= 1 || usedOrthogonalAxes.All(v => v.Dot(Vec3.AxisZ) >= allowedDotForNumericalIssues)) {
                    return didRotate;
                }
            }
            // Projects the target onto the XY plane and normalizes it. Both vectors of the
            // fallback rotation therefore lie horizontally.
            var intoPlane = new CPlane(Vec3.AxisZ, 0).projectVector(optimalMillingDirection).GetNormalized();
            // Flips the reference axis into the half-plane of the projection, so the turn between
            // them is at most 90 degrees.
            if (rotateAroundAxisFirst.Dot(intoPlane) < 0) {
                rotateAroundAxisFirst = -rotateAroundAxisFirst;
            }
            var rotateAroundAxisSecond = rotateAroundAxisFirst;

            var mat = Matrix4.Zero;
            // With several distinct axes, GreenBody computes one transform for all of them; note
            // that angle B is passed before angle A.
            if (usedOrthogonalAxes.Count > 1) {
                mat = GreenBody.TransformAxesForOptimalMachining(usedOrthogonalAxes.ToArray(), machineAngleB_Radian, machineAngleA_Radian, true);
            }
            // A NaN or zero result falls back to turning the horizontal projection onto the
            // reference axis about rec.Location.
            if (mat.isNaN_Or_Infinity || mat.isZero) {
                mat = Matrix4.Rotation(intoPlane, rotateAroundAxisSecond, originOfRotationAxis: rec.Location);
            } else {
                // Moves rec.Location to the origin, applies the transform and moves back, so the
                // turn pivots around the reconstruction.
                mat = Matrix4.Translation(-rec.Location) * mat * Matrix4.Translation(rec.Location);
            }
            // Even a GreenBody transform is applied only when the projection and the reference
            // axis differ by more than about 0.8 degrees (acos 0.9999). Both vectors must also be
            // finite and non-zero.
            if (!intoPlane.isNaN_Or_Infinity && !intoPlane.isZeroVector && !rotateAroundAxisSecond.isNaN_Or_Infinity && !rotateAroundAxisSecond.isZeroVector && intoPlane.Dot(rotateAroundAxisSecond) < 0.9999) {
                var prevMaterial = rec.RenderMaterial;

                // Visual feedback: the reconstruction flashes red, the view zooms to it, and the
                // scene draws immediately followed by a 20 ms pause.
                if (visualize) {
                    rec.SetColorDiffuseAndSpecular(Color.Red);
                    rec.ZoomOutUntilCompletelyVisible();
                    rec.Viewer.EnforceDrawNow();
                    Thread.Sleep(20);
                }
                didRotate = true;
                rec.MatrixToWorld = rec.MatrixToWorld * mat;
                // The stabilizer receives the same transform, so it stays attached to its
                // reconstruction.
                if (rec.Stabilizer != null) {
                    rec.Stabilizer.MatrixToWorld = rec.Stabilizer.MatrixToWorld * mat;
                }

                // Compares the turn in degrees with the threshold. For example, a projection along
                // Y against an X reference is 90 degrees, which exceeds a threshold of 30 and
                // triggers the reset.
                if (!double.IsNaN(resetInclinationWhenRotationIsLargerThanThisAngleInDegrees) && Math.Acos(intoPlane.Dot(rotateAroundAxisSecond)) * 180.0 / Math.PI > resetInclinationWhenRotationIsLargerThanThisAngleInDegrees) {
                    // Both axes are read before EnforceNestingAxisRestrictions rotates rec, so the
                    // same current-to-clamped turn can be replayed on the stabilizer.
                    var resetCurDir = rec.CalculateMillingAxis(useAlreadyExistingInsertionAxisInParts: true, ClampMachineAxisLimits.None);
                    var resetNewDir = rec.CalculateMillingAxis(useAlreadyExistingInsertionAxisInParts: true, ClampMachineAxisLimits.DefaultInclination);
                    // EnforceNestingAxisRestrictions also returns true when preform placement is
                    // used, which is why that case is excluded here. The stabilizer is turned only
                    // when a stabilizer exists.
                    if (EnforceNestingAxisRestrictions(rec, visualize, ClampMachineAxisLimits.DefaultInclination) && !PreformPlacementUsed && rec.Stabilizer != null) {
                        rec.Stabilizer.MatrixToWorld = rec.Stabilizer.MatrixToWorld * Matrix4.Rotation(resetCurDir, resetNewDir, originOfRotationAxis: rec.Location);
                    }
                }
                rec.UpdateDistanceMarkerState(true);
                if (visualize) {
                    // Restores the material saved before the red flash.
                    rec.RenderMaterial = prevMaterial;
                    Scene.EnforceDrawSoon();
                }
                return true;
            }
            return didRotate;
        }
        /// <summary>
        /// Applies the clamp to every reconstruction; Reconstructions yields a new list, so the
        /// loop does not walk the live collection.
        /// </summary>
        public void EnforceNestingAxisRestrictions(bool visualize, ClampMachineAxisLimits axisType) {
            EnforceNestingAxisRestrictions(Reconstructions, visualize, axisType);
        }
        public void EnforceNestingAxisRestrictions(List<Reconstruction> recs, bool visualize, ClampMachineAxisLimits axisType) {
            if (recs == null) {
                return;
            }
            foreach (var rec in recs) {
                EnforceNestingAxisRestrictions(rec, visualize, axisType);
            }
        }
        /// <summary>
        /// Returns true without changes for a null or fixed reconstruction or under preform
        /// placement. Returns false for None or when no turn is needed, and true after turning. The
        /// turn carries the current milling axis onto the one clamped to axisType, about
        /// rec.Location. Only turns larger than about 0.8 degrees (dot below 0.9999) are applied.
        /// </summary>
        public bool EnforceNestingAxisRestrictions(Reconstruction rec, bool visualize, ClampMachineAxisLimits axisType) {
            if (rec == null || rec.IsPositionFixed) {
                return true;
            }
            if (this.PreformPlacementUsed) {
                return true;
            }
            if (axisType == ClampMachineAxisLimits.None) {
                return false;
            }
            visualize = visualize && !IsTemporaryHiddenNesting;
            var curDir = rec.CalculateMillingAxis(useAlreadyExistingInsertionAxisInParts: true, ClampMachineAxisLimits.None);
            var newDir = rec.CalculateMillingAxis(useAlreadyExistingInsertionAxisInParts: true, axisType);
            if (!curDir.isNaN_Or_Infinity && !curDir.isZeroVector && !newDir.isNaN_Or_Infinity && !newDir.isZeroVector && curDir.Dot(newDir) < 0.9999) {
                var prevMaterial = rec.RenderMaterial;

                if (visualize) {
                    rec.SetColorDiffuseAndSpecular(Color.Red);
                    rec.ZoomOutUntilCompletelyVisible();
                    rec.Viewer.EnforceDrawNow();
                    Thread.Sleep(20);
                }
                rec.MatrixToWorld = rec.MatrixToWorld * Matrix4.Rotation(curDir, newDir, originOfRotationAxis: rec.Location);
                rec.UpdateDistanceMarkerState(true);
                if (visualize) {
                    rec.RenderMaterial = prevMaterial;
                    Scene.EnforceDrawSoon();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Performs a real stamp out with the defaults.
        /// </summary>
        public bool RemoveReconstructionMaterialFromBlock() {
            return RemoveReconstructionMaterialFromBlock(false);
        }
        /// <summary>
        /// Uses all reconstructions, reverts to the pre-stamp-out block first, clamps axes if
        /// configured, and runs collision detection.
        /// </summary>
        public bool RemoveReconstructionMaterialFromBlock(bool simulationOnly) {
            return RemoveReconstructionMaterialFromBlock(simulationOnly, Reconstructions, true, fixAxesIfRequiredInCurrentConfiguration: true, doNotDoAnyCollisiondetection: false);
        }

        /// <summary>
        /// Returns true when the simulation passes, or when the real stamp out completes. Returns
        /// false for an empty list, preform placement, a missing block, a veto by the handler or
        /// user, or an exception, after which a revert is attempted. With an empty list and no
        /// simulation, revertToBlockBeforeStampOut still restores the earlier block.
        /// </summary>
        public bool RemoveReconstructionMaterialFromBlock(bool simulationOnly, List<Reconstruction> recs, bool revertToBlockBeforeStampOut, bool fixAxesIfRequiredInCurrentConfiguration, bool doNotDoAnyCollisiondetection) {
            if (recs == null || recs.Count == 0) {
                if (simulationOnly) {
                    return false;
                }
                if (revertToBlockBeforeStampOut) {
                    RemoveReconstructionMaterialFromBlock_Revert();
                }
                return false;
            }
            if (PreformPlacementUsed) {
                return false;
            }
            // Gathers the distance markers of fixed reconstructions so new ones can be tested
            // against them. It stays out of the viewer and is disposed when the method ends.
            using var nestingCollisionObject = new NestingCollisionObject(this);
            nestingCollisionObject.IsAddedToViewer = false;
            using (new HourGlassHolder()) {
                // Any red marker from a previous run is removed first.
                _optional_error_marker?.Dispose();
                _optional_error_marker = null;

                List<Reconstruction> simulatedRecs = new List<Reconstruction>();

                Bitmap allowedFaceMap = null;
                if (MaterialBlock == null) {
                    return false;
                }
                // Axes are clamped before stamping only when the caller allows it and the setting
                // forces it. The machine must also stamp out in bridge direction, and collision
                // detection must be on. The setting chooses manual-rotation limits or machine
                // limits.
                if (fixAxesIfRequiredInCurrentConfiguration && DentalData.Config.ApplicationSettings.NestingStampOutForceReconstructionAxes && (CurrentMachineDescriptor?.StampOutInBridgeDirection ?? false) && !doNotDoAnyCollisiondetection) {
                    EnforceNestingAxisRestrictions(recs, visualize: true, axisType: DentalData.Config.ApplicationSettings.NestingStampOutForceReconstructionAxesManualRotationLimitsOnly ? ClampMachineAxisLimits.ManualRotation : ClampMachineAxisLimits.Machine);
                }
                // Supports are updated before the distance markers are hidden and before
                // simulation starts.
                UpdateSupports(forceReconstructionInstantCreationAndInsertion: true, ignoreGenerateSupports: false, withinViewerCallOnly: false);
                foreach (var rec in recs) {
                    rec.UpdateDistanceMarkerState(false);
                }

                var colorStatus = 0;
                var simulatedColorStatusRecs = new List<Reconstruction>();
                foreach (var rec in recs) {
                    // Fixed reconstructions, and those already in a CNC file, are not simulated.
                    // Their separated distance marker, limited to the block's bounding box, is
                    // merged into the collision object instead.
                    if (rec is FixedReconstructions || rec.IsPositionFixed || (rec.IsInCNCFile ?? false)) {
                        var removeMaterialProps = rec.GenerateRemoveMaterialProperties(false);
                        var bondLostSimulationOnly = true;
                        try {
                            using var distanceMarker = rec.CreateSeparatedDistanceMarker(ref removeMaterialProps, new OBox3(MaterialBlock.BoundingBox), iFeaturesForWhichMaterialIsRemoved: 0, splitInTwoHalves: false, simulationOnlyAndReturnBondLost: ref bondLostSimulationOnly);
                            if (distanceMarker != null && distanceMarker.TriangleCount > 0) {
                                distanceMarker.ApplyTransformationToMesh();
                                nestingCollisionObject.CopyIntoMesh(distanceMarker, false, (FeatureLabel)0, (FeatureLabel)0);
                            }
                        } catch (Exception e1) {
                            // A failing marker is reported, and the loop continues with the next
                            // reconstruction.
                            ErrorReporting.HandleException(new Exception("CreateSeparatedDistanceMarker crash", e1));
                        }
                        continue;
                    }
                    // stabilizer is stamped out with reconstruction it belongs to
                    if (rec is Stabilizer) {
                        var stab = rec as Stabilizer;
                        // A stabilizer whose reconstruction is missing, disposed or fixed is left
                        // out of the simulation.
                        if (stab.Reconstruction == null || stab.Reconstruction.IsDisposedViewerObject || stab.Reconstruction is FixedReconstructions) {
                            continue;
                        }
                    }
                    if (rec != null && !(rec is MaterialBlock)) {
                        simulatedRecs.Add(rec);
                    }
                }

                // Simulation runs against the snapshot from before the first stamp out when it
                // exists and has triangles, otherwise against the current block.
                var materialBlock = MaterialBlock;
                if (MaterialBlockBeforeFirstStampOut != null && !MaterialBlockBeforeFirstStampOut.IsDisposedViewerObject && MaterialBlockBeforeFirstStampOut.TriangleCount > 0) {
                    materialBlock = MaterialBlockBeforeFirstStampOut;
                }

                // Saved so the block's own texture can be restored after the face mask has been
                // shown.
                ITexture origTexture = MaterialBlock.GetTexture(diffuseIndexAndRest: 0);
                if (!doNotDoAnyCollisiondetection) {
                    // The forbidden-area mask is used unless the hotkey setting is at least 1 and
                    // Left Ctrl plus Left Shift are held, which skips it.
                    if (DentalData.Config.ApplicationSettings.NestingStampOutAllowHotkeysForDisableCollision < 1 || !(Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftShift))) {
                        allowedFaceMap = materialBlock?.ForbiddenAreaImageMaskGeneral;
                    }
                    if (allowedFaceMap != null) {
                        // setting a texture is slow because it is copied into graphics memory, do not repeat it below for the rendering pass
                        MaterialBlock.SetTexture(diffuseIndexAndRest: 0, true, ITexture.CreateFromBitmap(Scene, allowedFaceMap, texCoordsRangeIsMinus1To1: false, workOnCopy: false));
                        Scene.EnforceDrawNow();
                    }
                }

                if (!doNotDoAnyCollisiondetection) {
                    if (simulatedRecs.Count > 0) {
                        // Red, unlit, non-clickable and unserialized marker into which the
                        // simulation draws missing material.
                        _optional_error_marker = new ViewerObject(Scene);
                        _optional_error_marker.IsAddedToViewer = true;
                        _optional_error_marker.SerializationDisabled = true;

                        var redMaterial = new RenderMaterial() {
                            BackSideColorScaling = 1,
                            ColorAmbient = Color.Red,
                            ColorDiffuse = Color.Red,
                            ColorSpecular = Color.Red,
                            ColorEmissive = Color.Red
                        };
                        _optional_error_marker.IsMouseCollider = MouseColliderState.None;
                        _optional_error_marker.RenderMaterial = redMaterial;
                        _optional_error_marker.Lighting = false;
                        // Returns bit flags per reconstruction. Nonzero entries are OR-ed
                        // together, and their reconstructions are kept for the final redraw. For
                        // example, {A:1, B:0} gives colorStatus 1 with only A kept.
                        var bondLossInInteractions = Reconstruction.VisualizeMissingMaterial(materialBlock, simulatedRecs, false, nestingCollisionObject, CollisionObjectsMerged, allowedFaceMap, _optional_error_marker);
                        if (bondLossInInteractions != null) {
                            foreach (var e in bondLossInInteractions.Keys) {
                                var c2 = bondLossInInteractions[e];
                                if (c2 == 0) {
                                    continue;
                                }
                                simulatedColorStatusRecs.Add(e);
                                colorStatus |= c2;
                            }
                        }
                        Scene.EnforceDrawNow();
                        if (allowedFaceMap != null) {
                            // Restores the original texture after the masked frame has been drawn.
                            MaterialBlock.SetTexture(diffuseIndexAndRest: 0, true, origTexture);
                            Scene.EnforceDrawNow();
                        }

                        // Override: with the setting at 2 or more, Ctrl, Shift and Alt held, and
                        // collisions allowed, bit 2 is turned into bit 1. This applies only when
                        // bit 4 is clear, so status 3 becomes 1 and only a confirmation follows.
                        if (DentalData.Config.ApplicationSettings.NestingStampOutAllowHotkeysForDisableCollision >= 2 && Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftShift) && Keyboard.IsKeyDown(Key.LeftAlt) && DentalData.Config.ApplicationSettings.NestingAllowCollisions && (colorStatus & 2) != 0 && (colorStatus & 4) == 0) {
                            colorStatus |= 1; // this ensures that we do not reset rec
                            colorStatus &= ~2;
                        }

                        // A custom handler replaces both message boxes; returning false aborts
                        // before anything is removed.
                        if (RemoveReconstructionMaterialFromBlockCustomErrorHandler != null) {
                            if (!RemoveReconstructionMaterialFromBlockCustomErrorHandler(this, colorStatus)) {
                                return false;
                            }
                        } else {
                            // Bits 2 or 4 stop the stamp out outright, while bit 1 alone asks the
                            // user, who may cancel.
                            if ((colorStatus & 2) != 0 || (colorStatus & 4) != 0) {
                                // red
                                ExoMessageBox.Show(ConfigBase.Translation["Nesting.MaterialOutsideBlockOccuredXY"], "Nesting", MessageBoxButton.OK);
                                return false;
                            } else if ((colorStatus & 1) != 0 && ExoMessageBox.Show(ConfigBase.Translation["Nesting.MaterialOutsideBlockOccured"], "Nesting", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel) {
                                return false;
                            }
                        }
                    }
                }

                // Simulation ends here, leaving the red marker visible.
                if (simulationOnly) {
                    return true;
                }
                try {
                    if (revertToBlockBeforeStampOut) {
                        RemoveReconstructionMaterialFromBlock_Revert();
                    }

                    // A new snapshot is built from the current block when none exists, when it is
                    // empty, or when it is the current block itself. The list of stamped-out
                    // reconstructions is reset at the same time.
                    if (m_MaterialBlockBeforeFirstStampOut == null || m_MaterialBlockBeforeFirstStampOut.TriangleCount == 0 || (m_MaterialBlockBeforeFirstStampOut == m_MaterialBlock)) {
                        m_ReconstructionsStampedOutSinceLastRevert = null;
                        MaterialBlockBeforeFirstStampOut = new MaterialBlock(this, MaterialBlock, updateVisualizersAndEvents: false);
                        MaterialBlockBeforeFirstStampOut.NameShort = ConfigBase.Translation["MaterialBlock.BeforeStampOut"];
                        m_MaterialBlockBeforeFirstStampOut.FileName = MaterialBlock.FileNameAfterLoading;
                    }
                    // The property getter is used here, so if the snapshot is unusable the file
                    // name comes from the current block.
                    MaterialBlock.FileNameBeforeStampOut = MaterialBlockBeforeFirstStampOut.FileName;
                    // do the same, but this time really remove material
                    MaterialBlock.RemoveReconstructionMaterialFromBlock(recs, collectFinishedMarkerMesh: CollisionObjectsMerged);
                    // Records each reconstruction's nesting matrix; a reconstruction stamped out
                    // again overwrites its earlier entry.
                    if (m_ReconstructionsStampedOutSinceLastRevert == null) {
                        m_ReconstructionsStampedOutSinceLastRevert = new Dictionary<Reconstruction, Matrix4>();
                    }
                    foreach (var x in recs) {
                        m_ReconstructionsStampedOutSinceLastRevert[x] = x.NestingMatrix;
                    }

                    // Redraws missing material only for the reconstructions flagged during
                    // simulation, this time with the final flag set.
                    if (colorStatus != 0 && simulatedRecs.Count > 0) {
                        Reconstruction.VisualizeMissingMaterial(materialBlock, simulatedColorStatusRecs, true, nestingCollisionObject, CollisionObjectsMerged, allowedFaceMap, _optional_error_marker);
                        Scene.EnforceDrawNow();
                    }

                    UpdateRenderEffects();
                    Scene.EnforceDrawNow();
                    return true;
                } catch (Exception) {
                    ErrorReporting.HandleException(new Exception("RemoveReconstructionMaterialFromBlock"));
                    try {
                        RemoveReconstructionMaterialFromBlock_Revert();
                    } catch (Exception) { }
                }
            }
            return false;
        }

        /// <summary>
        /// Does nothing while collision detection is temporarily disabled. Releasing the last
        /// DisableCollisionDetectionAcquiration calls this method again.
        /// </summary>
        public void UpdateVisualizers() {
            if (m_Reconstructions == null) {
                return;
            }
            if (DisableCollisionDetectionTemporarily) {
                return;
            }
            foreach (Reconstruction rec in m_Reconstructions) {
                rec.UpdateVisualizers();
            }
        }
        /// <summary>
        /// With creation included, returns the live reconstructions that need supports created or
        /// are queued. Otherwise it returns the queued live ones that already have supports. The
        /// list is empty when nothing is queued.
        /// </summary>
        public List<Reconstruction> GetUpdateSupportPendings(bool includeReconstructionsThatRequireCreation) {
            var pending = new List<Reconstruction>();
            if (includeReconstructionsThatRequireCreation) {
                foreach (Reconstruction rec in Reconstructions) {
                    if (!rec.IsDisposedViewerObjectOrIsDisposalInProgress) {
                        if (rec.CreateSupportsRequired || ((m_UpdateSupports != null && m_UpdateSupports.ContainsKey(rec)))) {
                            pending.Add(rec);
                        }
                    }
                }
            } else if (m_UpdateSupports != null) {
                if (m_UpdateSupports.Count == 0) {
                    return pending;
                }
                foreach (Reconstruction rec in m_UpdateSupports.Keys) {
                    if (!rec.IsDisposedViewerObjectOrIsDisposalInProgress) {
                        if (rec.Supports.Count != 0) {
                            pending.Add(rec);
                        }
                    }
                }
            }
            return pending;
        }
        public double SurfaceVisualizationMode_MaxUndercutDistance => GetNestingParameterOrDefault(NestingParam.UndercutMaxVisualizationDistance);

        /// <summary>
        /// A machine descriptor overrides the parameter with the larger of A and B, but at least
        /// 0.5. For example A=15 and B=25 gives 25, and both at 0 give 0.5.
        /// </summary>
        public double SurfaceVisualizationMode_AnglesAllowedFromTop {
            get {
                var res = GetNestingParameterOrDefault(NestingParam.MillingAngleFromTop);
                if (CurrentMachineDescriptor != null) {
                    res = Math.Max(Math.Max(CurrentMachineDescriptor.MachineAngleA, CurrentMachineDescriptor.MachineAngleB), 0.5);
                }
                return res;
            }
        }
        /// <summary>
        /// Uses the same override as the top angle, so with a descriptor both values are equal.
        /// </summary>
        public double SurfaceVisualizationMode_AnglesAllowedFromBottom {
            get {
                var res = GetNestingParameterOrDefault(NestingParam.MillingAngleFromBottom);
                if (CurrentMachineDescriptor != null) {
                    res = Math.Max(Math.Max(CurrentMachineDescriptor.MachineAngleA, CurrentMachineDescriptor.MachineAngleB), 0.5);
                }
                return res;
            }
        }
        public SurfaceVisualizationMode SurfaceVisualizationMode {
            get {
                // With no mode stored, the holder-clamp definition GUI mode returns the
                // holder-clamp marks mode without storing it.
                if (_SurfaceVisualizationMode == SurfaceVisualizationMode.None) {
                    if (NestingGUIMode == NestingGUIMode.DefineHolderClampOpenAreaDefinitionOnReconstructions) {
                        return SurfaceVisualizationMode.HolderClampOpenAreaMillingMarksOnReconstruction;
                    }
                }
                return _SurfaceVisualizationMode;
            }
            set {
                // Leaving a non-None mode for a different one clears each reconstruction's surface
                // visualization first.
                if (_SurfaceVisualizationMode != SurfaceVisualizationMode.None && value != _SurfaceVisualizationMode && Reconstructions != null) {
                    foreach (Reconstruction rec in Reconstructions) {
                        rec.ClearSurfaceVisualizationModeIfNeeded(ignoreViewer: true);
                    }
                }
                _SurfaceVisualizationMode = value;
            }
        }
        public void UpdateSurfaceVisualizationMode(bool forceUpdate) {
            using (new HourGlassHolder()) {
                foreach (Reconstruction rec in Reconstructions) {
                    rec.UpdateSurfaceVisualizationModeIfNeeded(forceUpdate: forceUpdate);
                }
            }
        }
        /// <summary>
        /// Returns true only when the reconstruction was queued and has now been removed, under the
        /// queue lock.
        /// </summary>
        public bool UpdateSupportsEnqueueRemove(Reconstruction rec) {
            if (rec == null) {
                return false;
            }
            if (m_UpdateSupports == null) {
                return false;
            }
            lock (m_UpdateSupports) {
                if (!m_UpdateSupports.Remove(rec)) {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Queues only live, connectable reconstructions that belong to this nesting; a repeat call
        /// just sets the flag again.
        /// </summary>
        public void UpdateSupportsEnqueue(Reconstruction rec, bool alsoDoEvent) {
            if (rec == null || rec.IsDisposedViewerObjectOrIsDisposalInProgress || !rec.IsConnectable) {
                return;
            }
            if (m_Reconstructions == null || !m_Reconstructions.Contains(rec)) {
                return;
            }
            if (m_UpdateSupports == null) {
                // Created lazily; SortedDictionary orders keys with the default comparer for
                // Reconstruction.
                m_UpdateSupports = new SortedDictionary<Reconstruction, bool>();
            }
            lock (m_UpdateSupports) {
                m_UpdateSupports[rec] = true;
                // The update event fires only for reconstructions that are both in the viewer and
                // added to the nesting.
                if (alsoDoEvent && rec.IsAddedToViewer && rec.IsAddedToNesting) {
                    UpdateSupportPendingASAP(false);
                }
            }
        }
        /// <summary>
        /// Holds the state of an interactive snap. Dispose releases the arrow and drops the
        /// references to the snapped objects.
        /// </summary>
        private class SnapReconstructionInterativeUpdateMarkerInformation : IDisposable {
            public void Dispose() {
                if (_ArrowObject != null) {
                    _ArrowObject.Dispose();
                    _ArrowObject = null;
                }
                this.Reconstruction = null;
                this.snapStart = null;
                this.snapTarget = null;
            }

            [NonSerialized]
            public ArrowObject _ArrowObject;
            /// <summary>
            /// Both snap points start as NaN.
            /// </summary>
            public Vec3 snapTargetPoint = Vec3.NaN;
            public Vec3 snapSourcePoint = Vec3.NaN;
            public Reconstruction Reconstruction;
            public Matrix4 relative = Matrix4.Identity;
            public Reconstruction snapStart;
            public ViewerObject snapTarget;

            public bool directConnect;
        }
        private void rec_OnMeshChanged(ViewerObject objThatChanged, bool MeshCoordinateSystemTransformationChanged, bool VertexPositionDataChanged, bool TriangleIndexDataChanged, int MeshChangeIdentifier, ref bool sendLaterAgainPlease) {
        }
        /// <summary>
        /// These getters return new lists, so changing the result does not alter the nesting's own
        /// collections.
        /// </summary>
        public List<Support> Supports => new List<Support>(m_Supports);
        public List<Reconstruction> Reconstructions => new List<Reconstruction>(m_Reconstructions);
        public List<Reconstruction> ReconstructionsWhichArePartOfLastWrittenNestingFile { get => new List<Reconstruction>(Reconstructions.Where(rec => rec.IsPartOfLastWrittenNestingFile)); }
        /// <summary>
        /// Counts active acquisitions on the Nesting. A weak reference lets the lock avoid keeping
        /// the nesting alive, and Dispose acts at most once.
        /// </summary>
        public class DisableCollisionDetectionAcquiration : IDisposable {
            private System.WeakReference nRef;
            public DisableCollisionDetectionAcquiration(Nesting n) {
                if (n == null) {
                    return;
                }
                this.nRef = new System.WeakReference(n);
                n._DisableCollisionDetectionAcquirationCount++;
            }
            public void Dispose() {
                if (nRef != null) {
                    var n = this.nRef.Target as DentalNesting.Nesting;
                    this.nRef = null;
                    if (n != null) {
                        n._DisableCollisionDetectionAcquirationCount--;
                        // The count is clamped at zero, and visualizers are refreshed once the
                        // last acquisition is released.
                        if (n._DisableCollisionDetectionAcquirationCount <= 0) {
                            n._DisableCollisionDetectionAcquirationCount = 0;
                            n.UpdateVisualizers();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Same counting pattern with atomic increments and decrements; no refresh happens on
        /// release.
        /// </summary>
        public class AutomaticSupportGenerationTemporarilyDisabledLock : IDisposable {
            private System.WeakReference nestingRef;
            public AutomaticSupportGenerationTemporarilyDisabledLock(Nesting nesting) {
                if (nesting == null) {
                    return;
                }
                this.nestingRef = new WeakReference(nesting);
                Interlocked.Increment(ref nesting._AutomaticSupportGenerationTemporarilyDisabledLockCount);
            }
            public void Dispose() {
                var nesting = this.nestingRef != null ? this.nestingRef.Target as Nesting : null;
                this.nestingRef = null;
                if (nesting != null) {
                    Interlocked.Decrement(ref nesting._AutomaticSupportGenerationTemporarilyDisabledLockCount);
                }
            }
        }
        public MaterialBlock MaterialBlockBeforeFirstStampOut {
            get {
                // Falls back to the current block when the snapshot is missing, disposed or has no
                // triangles.
                if (m_MaterialBlockBeforeFirstStampOut == null || m_MaterialBlockBeforeFirstStampOut.IsDisposedViewerObject || m_MaterialBlockBeforeFirstStampOut.TriangleCount <= 0) {
                    return m_MaterialBlock;
                }
                return m_MaterialBlockBeforeFirstStampOut;
            }
            set {
                // Assigning the same value does nothing, except that it clears the reactivation
                // flag when both are null.
                if (m_MaterialBlockBeforeFirstStampOut == value) {
                    if (m_MaterialBlockBeforeFirstStampOut == null) {
                        _TransponderColliderActiveDisallowReactivation = false;
                    }
                    return;
                }
                // Any change drops the record of stamped-out reconstructions and disposes the
                // previous snapshot.
                m_ReconstructionsStampedOutSinceLastRevert = null;
                if (m_MaterialBlockBeforeFirstStampOut != null) {
                    m_MaterialBlockBeforeFirstStampOut.Dispose();
                    m_MaterialBlockBeforeFirstStampOut = null;
                    _TransponderColliderActiveDisallowReactivation = false;
                }
                m_MaterialBlockBeforeFirstStampOut = null;
                // The current block is never stored as its own snapshot; the field stays null
                // instead.
                if (value == m_MaterialBlock) {
                    return; // not allowed
                }
                m_MaterialBlockBeforeFirstStampOut = value;
                if (m_MaterialBlockBeforeFirstStampOut != null) {
                    // The snapshot is shown gray, unlit, flat-shaded and back-face culled, with
                    // configured opacity and depth offset. It cannot be clicked.
                    m_MaterialBlockBeforeFirstStampOut.Opacity = GetNestingParameterOrDefault(NestingParam.MaterialBlockBeforeStampOutOpacity);
                    m_MaterialBlockBeforeFirstStampOut.TriangleBackfaceCulling = true;
                    m_MaterialBlockBeforeFirstStampOut.ColorDiffuse = Color.Gray;
                    m_MaterialBlockBeforeFirstStampOut.ColorSpecular = m_MaterialBlockBeforeFirstStampOut.ColorDiffuse;
                    m_MaterialBlockBeforeFirstStampOut.ColorAmbient = m_MaterialBlockBeforeFirstStampOut.ColorDiffuse;
                    m_MaterialBlockBeforeFirstStampOut.Lighting = false;
                    m_MaterialBlockBeforeFirstStampOut.IsAddedToViewer = true;
                    m_MaterialBlockBeforeFirstStampOut.Visible = true;
                    m_MaterialBlockBeforeFirstStampOut.IsMouseCollider = MouseColliderState.None;
                    m_MaterialBlockBeforeFirstStampOut.RenderDepthOffset = DentalData.Config.ApplicationSettings.NestingRenderDepthOffsetMaterialBlockBeforeFirstStampOut;
                    m_MaterialBlockBeforeFirstStampOut.FlatShadingOnly = true;
                    m_MaterialBlockBeforeFirstStampOut.FlatShadingOnlyParameter = 1;
                }
            }
        }
        /// <summary>
        /// Make sure to do this only from the viewer thread. Otherwise you might break reference counting!
        /// </summary>
        public class LoadingMaterialBlockUpdateVisualsLock : IDisposable {
            /// <summary>
            /// Raises the loading counter and takes an UpdateRendereEffectsHolder for as long as
            /// the lock lives.
            /// </summary>
            private Nesting _nesting;
            private UpdateRendereEffectsHolder _UpdateRendereEffectsHolder;
            public LoadingMaterialBlockUpdateVisualsLock(Nesting nesting) {
                this._nesting = nesting;
                nesting._LoadingMaterialBlockUpdateVisualsLock++;
                this._UpdateRendereEffectsHolder = new UpdateRendereEffectsHolder(nesting);
            }
            /// <summary>
            /// Decrements and clears _nesting before Dispose, so Dispose only releases the holder
            /// and skips the visualizer refresh.
            /// </summary>
            public void DisposeWithoutTriggeringUpdate() {
                var nesting = this._nesting;
                this._nesting = null;
                if (nesting != null) {
                    nesting._LoadingMaterialBlockUpdateVisualsLock--;
                }
                this.Dispose();
            }
            public void Dispose() {
                var nesting = this._nesting;
                this._nesting = null;
                if (nesting != null) {
                    // Post-decrement returns the previous value, so 1 means this was the last lock
                    // and every reconstruction is refreshed.
                    var origCount = nesting._LoadingMaterialBlockUpdateVisualsLock--;
                    if (origCount == 1) {
                        foreach (var rec in nesting.Reconstructions) {
                            rec.UpdateVisualizers();
                            rec.UpdateDistanceMarkerState(false);
                        }
                    }
                }
                var hold = this._UpdateRendereEffectsHolder;
                this._UpdateRendereEffectsHolder = null;
                if (hold != null) {
                    hold.Dispose();
                }
            }
        }
        public partial class UpdateRendereEffectsHolder : IDisposable {
            Nesting Nesting;
            Viewer.SuppressDrawLock _SuppressDrawLock;
            /// <summary>
            /// Increments the holder counter atomically and, when a scene exists, takes its
            /// suppress-draw lock.
            /// </summary>
            public UpdateRendereEffectsHolder(Nesting nesting) {
                this.Nesting = nesting;
                if (nesting != null) {
                    Interlocked.Increment(ref nesting._UpdateRendereEffectsHolderCount);
                    if (nesting.Scene != null) {
                        _SuppressDrawLock = nesting.Scene.GetSuppressDrawLock();
                    }
                }
            }
        }
        public DentalData.Scene Scene {
            get {
                return m_scene;
            }
        }
        public string SaveFileName {
            set {
                m_SaveFileName = value;
            }
            get {
                return m_SaveFileName;
            }
        }
    }
}
