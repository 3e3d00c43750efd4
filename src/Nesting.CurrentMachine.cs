/*
 * Ties the nesting scene to the currently selected machine: it clamps tool axes to the machine's
 * angle limits, sets the camera axes and zoom from the machine's view orientation, and switches
 * machines. SetCurrentMachineDescriptor is the central path: it stores the descriptor, may realign
 * the material block coordinate system, reloads collision objects, refreshes reconstructions,
 * raises CurrentMachineDescriptorChanged and resets the view through SetDefaultView and
 * ZoomToFullNestingScene. The machine orbit decorator is built from machine or material
 * configuration and shown or hidden through its own properties. For serialization the machine is
 * stored by its long descriptor name, and after a scene file is opened OnDeserializedSceneFile
 * prunes disposed parts and restores that machine or asks the user for a compatible one. Several
 * counters act as flags that are raised and lowered in pairs around an operation.
 */
namespace DentalNesting
{
    using System;
    using System.Collections.Generic;
    using DentalData;
    using DentalBaseDotNet;
    using System.Xml.Serialization;
    using System.Linq;
    using DentalHelperLib;
    using DentalConfig;
    using System.Windows.Threading;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using DentalNesting;
    using System.Runtime.Serialization;
    using System.Windows.Media.Imaging;
    using System.Drawing;
    using static DentalNesting.MachineDescriptor;

    public partial class Nesting : IDisposable
    {
        /// <summary>
        /// Clamps the requested <paramref name="avgAxis"/> to the <see cref="MachineAxisZ"/> depending on <paramref name="clampType"/>.
        /// <para>Remark: if <paramref name="avgAxis"/> is an invalid vector (NaN, Inf, 0) then nothing is done on the given vector!</para>  
        /// </summary>
        /// <param name="avgAxis"></param>
        /// <param name="clampType"></param>
        /// <returns></returns>
        public Vec3 ClampAxis(Vec3 avgAxis, ClampMachineAxisLimits clampType)
        {
            // AxisZ is handled before the validity test, so it returns the machine axis even for a
            // NaN or zero input.
            if (clampType == ClampMachineAxisLimits.AxisZ)
                return MachineAxisZ;

            // With None, or with an axis that cannot be normalized, the input comes back
            // unchanged; no limits are looked up.
            if (avgAxis.isNaN_Or_Infinity || avgAxis.isZeroVector || clampType == ClampMachineAxisLimits.None)
                return avgAxis;

            // assuming that z matches the main axis z=-1,x=0,y=0:
            MachineDescriptor machineDescriptor = this.CurrentMachineDescriptor;
            // Without a selected machine the default descriptor still supplies angle limits, so
            // clamping works before any machine is chosen.
            if (machineDescriptor == null)
                machineDescriptor = MachineDescriptor.MachineDescriptorWithDefaultSettings;
            // Both limits are in radians from here on; they stay 0.0 only if the switch does not
            // assign them.
            double limitAngleInRadA = 0.0, limitAngleInRadB = 0.0;
            switch (clampType)
            {
                // An unknown enum value throws only while a debugger is attached; otherwise it
                // falls through with both limits at 0.0.
                default:
                    if (Debugger.IsAttached)
                        throw new Exception("enum ClampMachineAxisLimits");
                    break;
                case ClampMachineAxisLimits.Machine:
                    // The descriptor angles are in degrees and may be narrowed by the material
                    // first; the result is converted to radians, e.g. 30 degrees gives 30 / 180 *
                    // π ≈ 0.5236.
                    limitAngleInRadA = this.LimitMachineAngleByMaterialParametersA(machineDescriptor.MachineAngleA) / 180.0 * Math.PI;
                    limitAngleInRadB = this.LimitMachineAngleByMaterialParametersB(machineDescriptor.MachineAngleB) / 180.0 * Math.PI;
                    break;
                case ClampMachineAxisLimits.StampOut:
                    // Stamp-out uses its own, separately configured A and B maxima instead of the
                    // general machine angles.
                    limitAngleInRadA = this.LimitMachineAngleByMaterialParametersA(machineDescriptor.MaxStampOutAngleA) / 180.0 * Math.PI;
                    limitAngleInRadB = this.LimitMachineAngleByMaterialParametersB(machineDescriptor.MaxStampOutAngleB) / 180.0 * Math.PI;
                    break;
                case ClampMachineAxisLimits.AxisZ:
                case ClampMachineAxisLimits.DefaultInclination:
                    return MachineAxisZ;
                case ClampMachineAxisLimits.ManualRotation:
                case ClampMachineAxisLimits.ManualRotationLimits:
                case ClampMachineAxisLimits.UserInput:
                    // All three manual or user-input modes share the user manual rotation maxima.
                    limitAngleInRadA = this.LimitMachineAngleByMaterialParametersA(machineDescriptor.MaxUserManualRotationAngleA) / 180.0 * Math.PI;
                    limitAngleInRadB = this.LimitMachineAngleByMaterialParametersB(machineDescriptor.MaxUserManualRotationAngleB) / 180.0 * Math.PI;
                    break;
                case ClampMachineAxisLimits.XYZ:
                case ClampMachineAxisLimits.XYOnly:
                case ClampMachineAxisLimits.YMinusZPlus:
                case ClampMachineAxisLimits.YMinusZOrYPlus:
                    // The half-space rule comes first, then the machine limits.
                    avgAxis = this.RestrictAxisToHalfSpaces(avgAxis, clampType);
                    if (avgAxis.isZeroVector)
                        return MachineAxisZ;
                    // After the half-space restriction the same machine angle limits as in the
                    // Machine case apply.
                    limitAngleInRadA = this.LimitMachineAngleByMaterialParametersA(machineDescriptor.MachineAngleA) / 180.0 * Math.PI;
                    limitAngleInRadB = this.LimitMachineAngleByMaterialParametersB(machineDescriptor.MachineAngleB) / 180.0 * Math.PI;
                    break;
                case ClampMachineAxisLimits.Limit0_20:
                    // Fixed limits that ignore the machine and material: 20 degrees becomes about
                    // 0.349 radians on both A and B.
                    limitAngleInRadA = limitAngleInRadB = 20.0 / 180.0 * Math.PI;
                    break;
                case ClampMachineAxisLimits.Limit0_30:
                    limitAngleInRadA = limitAngleInRadB = 30.0 / 180.0 * Math.PI;
                    break;
            }

            // we consider the avgAxis to be relative to the MachineAxisZ and we will work on the z-Axis and apply the machine axis thereafter:
            if (!MachineAxisZ.Equals(Vec3.AxisZ))
            {
                // to get the machine axis the deviation from the main axis must be rotated with the difference between AxisZ and this.MachineAxisZ
                Matrix4 AxisZ_To_MachineAxisZ = Matrix4.Rotation(MachineAxisZ, Vec3.AxisZ);

                // The axis is moved into the frame where the machine axis coincides with world Z
                // and normalized, so ClampAxisToAxisZ can measure the A and B deviations against
                // plain Z.
                Vec3 avgAxisClampedToZ = AxisZ_To_MachineAxisZ.MultDirMatrix(avgAxis).GetNormalized();

                // The clamped result is normalized again before it is compared and transformed
                // back.
                Vec3 clampedAvgAxis = ClampAxisToAxisZ(avgAxisClampedToZ, limitAngleInRadA, limitAngleInRadB).GetNormalized();
                // If clamping did not change the direction within single precision, the caller's
                // original vector is returned as is, avoiding the rounding of a round trip through
                // the inverse matrix.
                if (clampedAvgAxis.isEqual_SinglePrecision(avgAxisClampedToZ))
                    return avgAxis;

                // finally transform back to the standard viewing axes:
                return AxisZ_To_MachineAxisZ.Inverse().MultDirMatrix(clampedAvgAxis).GetNormalized();
            }
            else
            {
                // With the machine axis equal to world Z no frame change is needed and the result
                // of ClampAxisToAxisZ is returned without the extra normalization of the rotated
                // branch.
                return ClampAxisToAxisZ(avgAxis, limitAngleInRadA, limitAngleInRadB);
            }
        }

        /// <summary>
        /// The attribute targets the compiler-generated backing field, so subscribers are not
        /// written out when the nesting is serialized.
        /// </summary>
        [field: NonSerialized]
        public event NestingMachineChangedEventHandler CurrentMachineDescriptorChanged;

        /// <summary>
        /// Same as <code>SetDefaultView(enforceDraw, double.NaN);</code>.
        /// </summary>
        /// <param name="enforceDraw"></param>
        public void SetDefaultView(bool enforceDraw)
        {
            // NaN selects the unrotated default axes described on the full overload.
            this.SetDefaultView(enforceDraw, double.NaN);
        }

        /// <summary>
        /// Same as <code>SetDefaultView(enforceDraw, angleInDegrees,this.Scene, true, true);</code>.
        /// </summary>
        /// <param name="enforceDraw"></param>
        /// <param name="angleInDegrees"></param>
        public void SetDefaultView(bool enforceDraw, double angleInDegrees)
        {
            // Uses the nesting's own scene and always applies the machine orientation and zooms to
            // the full nesting afterwards.
            this.SetDefaultView(enforceDraw, angleInDegrees, this.Scene, true, true);
        }

        /// <summary>
        /// includeHolder: null includes the holder parts only when nothing else is zoomable, true
        /// always includes them, false never does.
        /// </summary>
        public void ZoomToFullNestingScene(bool? includeHolder=null)
        {
            // Collects the nesting's own parts first; each collection or object may be null and is
            // then skipped.
            List<ViewerObject> objectsToZoomInto = new List<ViewerObject>();
            if (this.Reconstructions != null)
            {
                objectsToZoomInto.AddRange(Reconstructions);
            }
            if (this.Supports != null)
            {
                objectsToZoomInto.AddRange(Supports);
            }
            if (this.Stabilizers != null)
            {
                objectsToZoomInto.AddRange(Stabilizers);
            }
            if (this.MaterialBlock != null)
            {
                objectsToZoomInto.Add(this.MaterialBlock);
            }
            if (m_MaterialBlockSupportHolderArea != null)
            {
                objectsToZoomInto.Add(m_MaterialBlockSupportHolderArea);
            }
            // Filters before the holder decision so disposed, empty or hidden objects don't count;
            // e.g. a scene whose only reconstructions are hidden ends up with zero objects and
            // switches includeHolder to true.
            objectsToZoomInto.RemoveAll((o) => { if (o.IsDisposedViewerObject || o.BoundingBox.IsEmpty || !o.Visible) return true; return false; });
            // Only the null case is upgraded; an explicit false keeps the holder out even if
            // nothing remains.
            if (includeHolder == null && objectsToZoomInto.Count == 0)
                includeHolder = true;
            // Collision objects and the orbit decorator describe the machine around the block and
            // are added only in holder mode.
            if (includeHolder == true && this.CollisionObjects != null && this.CollisionObjects.Count > 0)
            {
                objectsToZoomInto.AddRange(this.CollisionObjects);
            }
            if (includeHolder == true && this.MachineOrbitDecorator != null)
            {
                objectsToZoomInto.Add(this.MachineOrbitDecorator);
            }
            // Holder objects that were just added go through the same disposed, empty and
            // invisible filter.
            objectsToZoomInto.RemoveAll((o) => { if (o.IsDisposedViewerObject || o.BoundingBox.IsEmpty || !o.Visible) return true; return false; });

            // When nothing is left to frame, the scene falls back to its own full-scene zoom
            // instead of zooming to an empty list.
            if (objectsToZoomInto.Count == 0)
            {
                Scene.ZoomToFullScene();
            }
            else
            {
                Scene.ZoomToObjects(objectsToZoomInto);
            }
        }

        /// <summary>
        /// Sets the view axes pointing to ZNegative = (0,0,-1) and YPositive = (0,1,0), rotated and inverted according to the current <see cref="MachineDescriptor"/>
        /// if <paramref name="applyMachineOrientation"/> is set.
        /// <para>
        /// If &lt;angleInDegrees&gt; is NOT NaN and NOT an Infinite (&gt;=3.4028234663852886e+038 [float.MaxValue]) the view is additionally rotated about the viewing direction by &lt;angleInDegrees&gt;.
        /// If &lt;angleInDegrees&gt; is NaN or Infinity the default axes are used; for -Infinity the right and viewing axes are inverted.
        /// </para>
        /// </summary>
        public void SetDefaultView(bool enforceDraw, double angleInDegrees, Scene scene, bool applyMachineOrientation, bool zoomToFullScene)
        {
            // Without a scene there are no axes to set, so neither zoom nor redraw happens.
            if (scene == null)
                return;

            // Start values: looking down -Z with +Y up and +X right, before any machine rotation
            // is applied.
            Vec3 camDirToSet = new Vec3(0, 0, -1.0);
            Vec3 camUpToSet = new Vec3(0, 1, 0);
            Vec3 camRightToSet = new Vec3(1, 0, 0);

            MachineDescriptor machineDescriptor = this.CurrentMachineDescriptor;
            if (machineDescriptor != null && applyMachineOrientation)
            {
                double turnAngleAroundZAxis = machineDescriptor.ViewRotationAngle;
                // The range test also rejects NaN, because every comparison with NaN is false, so
                // an unset rotation angle leaves up and right unrotated.
                if (turnAngleAroundZAxis > double.MinValue && turnAngleAroundZAxis < double.MaxValue)
                {
                    // The angle is in degrees and rotates about world Z; e.g. 90 becomes π/2
                    // radians and turns both up and right by a quarter turn while the viewing
                    // direction stays on Z.
                    Matrix4 rotZAxis = Matrix4.Rotation(Vec3.AxisZ, turnAngleAroundZAxis / 180.0 * Math.PI);
                    camUpToSet = rotZAxis.MultDirMatrix(camUpToSet);
                    camRightToSet = rotZAxis.MultDirMatrix(camRightToSet);
                }
                // Flipping direction and up but not right inverts two of the three axes, which
                // keeps the frame right-handed.
                if (machineDescriptor.ViewZAxisInverted)
                {
                    camDirToSet = -camDirToSet;
                    camUpToSet = -camUpToSet;
                }
            }

            // infSign marks the special values: 0 for an ordinary angle, +1 for NaN or +Infinity,
            // -1 for -Infinity.
            int infSign = 0;
            // Any magnitude from float.MaxValue upward counts as infinite, including finite
            // doubles that large.
            if (Math.Abs(angleInDegrees) >= float.MaxValue || double.IsNaN(angleInDegrees))
            {
                // NaN compares false with 0, so it yields +1 and the plain default axes.
                infSign = angleInDegrees < 0 ? -1 : 1;
            }
            if (infSign != 0)
            {
                // For -1 right and direction are negated together, mirroring the view through the
                // scene.
                scene.SetViewAxes(camRightToSet * infSign, camUpToSet, camDirToSet * infSign);
            }
            else
            {
                var camDir = camDirToSet;
                // The up vector is rotated about the viewing direction by the absolute angle, so
                // -45 and 45 give the same rotation; the degrees are converted to radians first.
                var ret = Matrix4.Rotation(camDir, Math.Abs(angleInDegrees / 180.0 * Math.PI)) * camUpToSet;
                // Right is derived from the rotated up vector and the direction so the three axes
                // stay perpendicular.
                var camRight = ret.Cross(camDir);
                scene.SetViewAxes(camRight, -camDir, -ret);
            }
            // Zoom and redraw follow the axis change so they work with the new orientation.
            if (zoomToFullScene)
                this.ZoomToFullNestingScene();
            if (enforceDraw)
                scene.EnforceDrawNow();
        }

        /// <summary>
        /// Interactive: asks the user to select one of the given machines useable for processing a reconstruction.
        /// </summary>
        /// <param name="reason"></param>
        /// <param name="possibleMachineDescriptors"></param>
        /// <returns></returns>
        public static MachineDescriptor AskUserToSelectACompatibleMachine(string reason, List<MachineDescriptor> possibleMachineDescriptors)
        {
            // A null or empty list returns null without showing any dialog.
            if (possibleMachineDescriptors == null || possibleMachineDescriptors.Count == 0)
                return null;

            // The dialog itself lives in RunCNCProcess; its return value is passed through
            // unchanged.
            return RunCNCProcess.AskUserToSelectACompatibleMachine(reason, possibleMachineDescriptors);
        }

        /// <summary>
        /// Read-only; a new machine is applied only through SetCurrentMachineDescriptor so that the
        /// view, collisions and event are updated with it.
        /// </summary>
        public MachineDescriptor CurrentMachineDescriptor
        {
            get { return _CurrentMachineDescriptor; }
        }
        public bool SetCurrentMachineDescriptorIsRunning
        {
            // True while SetCurrentMachineDescriptor is on the stack; the counter allows nested
            // calls to be detected.
            get { return _SetCurrentMachineDescriptorIsRunning > 0; }
        }

        /// <summary>
        /// UpdateMachineCoordinateSystemAndSlotChangeIfRequired: null counts as true, but it is
        /// forced to false for an unchanged machine or when there is no usable material block.
        /// </summary>
        public void SetCurrentMachineDescriptor(MachineDescriptor value, bool? UpdateMachineCoordinateSystemAndSlotChangeIfRequired)
        {
            // The counter is raised before the try and lowered in the finally, so it returns to
            // its previous value even if an exception escapes.
            _SetCurrentMachineDescriptorIsRunning++;
            try
            {
                // A reentrant call is reported through ErrorReporting but the method still carries
                // on.
                if (_SetCurrentMachineDescriptorIsRunning > 1)
                {
                    ErrorReporting.HandleException(new Exception("I think we did not expect reentrant calls to SetCurrentMachineDescriptor"), true);
                }
                bool shouldReloadCollisionObjects = true;
                var originalNestingGUIMode = this.NestingGUIMode;
                bool isDifferentMachine = false;
                // Machines are compared by reference, so an equal but separate descriptor instance
                // counts as a different machine.
                if (!object.ReferenceEquals(_CurrentMachineDescriptor, value))
                {
                    isDifferentMachine = true;
                    // The GUI mode is parked at None while the machine changes and restored at the
                    // end for a real change.
                    this.NestingGUIMode = NestingGUIMode.None;
                }
                else
                {
                    // Re-setting the same machine skips the collision reload and the coordinate
                    // update but still refreshes reconstructions, raises the event and resets the
                    // view.
                    shouldReloadCollisionObjects = false;
                    UpdateMachineCoordinateSystemAndSlotChangeIfRequired = false;
                }

                // An absent or empty block has no coordinate system worth realigning.
                if (m_MaterialBlock == null || m_MaterialBlock.TriangleCount == 0)
                    UpdateMachineCoordinateSystemAndSlotChangeIfRequired = false;

                // The field is assigned before UpdateMaterialBlockCoordinateSystemForMachine runs,
                // which therefore works against the new machine.
                _CurrentMachineDescriptor = value;
                if (UpdateMachineCoordinateSystemAndSlotChangeIfRequired.GetValueOrDefault(true))
                {
                    // adjust the material block coordinate system for the new machine:
                    Matrix4 prevToNew = UpdateMaterialBlockCoordinateSystemForMachine(true) ?? Matrix4.Identity;

                    // Only a real, finite, non-zero transform counts as a change; an identity,
                    // zero or NaN matrix still leads to the collision reload below.
                    if (!prevToNew.isIdentity
                        && !prevToNew.isZero
                        && !prevToNew.isNaN_Or_Infinity)
                    {
                        shouldReloadCollisionObjects = false; // already reloaded in UpdateMaterialBlockCoordinateSystemForMachine
                    }
                }

                // Temporary hidden nestings skip all scene work: collision reload, reconstruction
                // refresh and surface visualization reset.
                if (!this.IsTemporaryHiddenNesting) // not for any temporary hidden nesting!
                {
                    if (shouldReloadCollisionObjects)
                        this.ReloadCollisionObjects(false);

                    try
                    {
                        // While the counter is raised AlwaysShowMainAxisProperty reads true, so
                        // reconstruction updates in this loop see the axes as shown.
                        _AlwaysShowAxesCounter++;

                        foreach (Reconstruction reconstruction in this.Reconstructions)
                        {
                            reconstruction.UpdateReconstructionAfterVisibilityChanged();
                            reconstruction.ClearSurfaceVisualizationModeIfNeeded(true);
                            // The open-area cache is cleared only for movable reconstructions that
                            // use a holder clamp open-area definition, and only when the machine
                            // really changed.
                            if (!reconstruction.IsPositionFixed 
                                && isDifferentMachine
                                && this.NestingClampHolderOpenAreaDefinitionAllowed
                                && reconstruction.HolderClampOpenAreaDefinitionUsedInReconstruction
                                )
                            {
                                // need to recalculate the distance between the mark points and the inner hole
                                reconstruction.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_ClearCacheOnly();
                            }
                        }
                    }
                    finally
                    {
                        _AlwaysShowAxesCounter--;
                    }

                    // Any surface visualization computed for the previous machine is switched off.
                    this.SurfaceVisualizationMode = SurfaceVisualizationMode.None;
                }

                // The event is raised after the new machine, coordinate system and collisions are
                // in place, for the same machine as well as a new one.
                if (this.CurrentMachineDescriptorChanged != null)
                    this.CurrentMachineDescriptorChanged(this, _CurrentMachineDescriptor);

                if (!this.IsTemporaryHiddenNesting)
                {
                    // update the _MachineOrbitDecorator and MachineAxis of the current scene:
                    this.SetDefaultView(false);

                    this.Scene.EnforceDrawNow();
                }
                if (isDifferentMachine)
                {
                    this.NestingGUIMode = originalNestingGUIMode;
                    // Only a real machine change marks the nesting as modified.
                    NestingInvalidateWrittenStatus(true, false);
                }

            }
            finally
            {
                _SetCurrentMachineDescriptorIsRunning--;
            }
        }


        /// <summary>
        /// You can define if the machine axis' XYZ should be always visible (Z axis is the machines z axis rather then the world axis z)
        /// </summary>
        public bool AlwaysShowMainAxisProperty
        {
            get
            {
                // The effective value combines the user setting with any temporary request through
                // _AlwaysShowAxesCounter.
                return _AlwaysShowAxes || _AlwaysShowAxesCounter>0;
            }
            set
            {
                // Compares against the effective value before storing, so setting true while the
                // counter is raised causes no redraw.
                bool requiresRedraw = AlwaysShowMainAxisProperty != value;
                _AlwaysShowAxes = value;
                if (requiresRedraw && !IsTemporaryHiddenNesting) {
                    // Each reconstruction's distance marker state is refreshed before the single
                    // scene redraw.
                    foreach (var b in Reconstructions)
                        b.UpdateDistanceMarkerState(false);
                    this.Scene.EnforceDrawNow();
                }
            }
        }

        #region UtilityVisualizer

        public ViewerObject MachineOrbitDecorator
        {
            get { return _MachineOrbitDecorator; }
            set
            {
                // Assigning the same object again is a no-op, which prevents disposing the
                // decorator that is about to be kept.
                if (_MachineOrbitDecorator == value)
                    return;
                if (_MachineOrbitDecorator != null)
                    _MachineOrbitDecorator.Dispose();
                _MachineOrbitDecorator = value;
                if (_MachineOrbitDecorator != null)
                {
                    // A new decorator is added to the scene and excluded from serialization, so it
                    // is rebuilt rather than saved.
                    this.m_scene.AddObject(_MachineOrbitDecorator);
                    _MachineOrbitDecorator.SerializationDisabled = true;
                }
            }
        }

        #endregion UtilityVisualizer

        private void UpdateMachineOrbitDecorator(bool forceEvenForHiddenOrTemporaryNesting = false)
        {
            // Hidden or temporary nestings build no decorator unless the caller forces it.
            if (this.IsTemporaryHiddenNesting && !forceEvenForHiddenOrTemporaryNesting)
                return;
            MachineDescriptor machineDescriptor = this.CurrentMachineDescriptor;
            if (_MachineOrbitDecorator != null)
            {
                // The existing decorator is kept only when it is not disposed, a machine is set
                // and its NameShort equals the machine's MachineName; otherwise it is disposed and
                // rebuilt below.
                if (_MachineOrbitDecorator.IsDisposedViewerObject
                    || machineDescriptor == null
                    || machineDescriptor.MachineName != _MachineOrbitDecorator.NameShort)
                {
                    _MachineOrbitDecorator.Dispose();
                    _MachineOrbitDecorator = null;
                }
            }
            if (_MachineOrbitDecorator != null)
                return;
            if (machineDescriptor == null)
                return;

            // ## load the machine specific (or material specific) orbit decorator:
            string decoratorPath = machineDescriptor.OrbitDecorator;
            MaterialBlockTypeDescriptor materialBlockTypeDescriptor = null;

            // render effect:
            string renderEffectName = machineDescriptor.OrbitDecoratorRenderEffect;
            // Without a machine-specific effect the application-wide orbit effect is used.
            if (renderEffectName == null)
                renderEffectName = DentalData.Config.ApplicationSettings.NestingRenderEffectOrbit;

            HolderClampDefinition holderClampDefinition = null;

            if (this.m_MaterialBlock != null)
            {
                materialBlockTypeDescriptor = this.m_MaterialBlock.MaterialDescriptorInstance;
                if (materialBlockTypeDescriptor != null)
                {
                    // The material's render effect is applied only together with its own decorator
                    // file, never on top of the machine's file.
                    if (materialBlockTypeDescriptor.MachineOrbitDecorator != null)
                    {
                        decoratorPath = materialBlockTypeDescriptor.MachineOrbitDecorator;
                        if (materialBlockTypeDescriptor.OrbitRenderEffect != null)
                            renderEffectName = materialBlockTypeDescriptor.OrbitRenderEffect;
                    }
                }
                // The holder clamp definition found here is used only for the debug arrows below.
                if (materialBlockTypeDescriptor != null
                    && this.NestingClampHolderOpenAreaDefinitionAllowed)
                {
                    // does the holder have clamp definitions for MBTD:
                    MachineMaterialHolderConfiguration holderConfig = machineDescriptor.FindHolderOfMaterialBlockTypeDescriptorInstance(materialBlockTypeDescriptor);
                    if (holderConfig != null
                        && holderConfig.HolderClampDefinition != null
                        && DentalData.Config.ApplicationSettings.NestingClampHolderOpenAreaDefinitionAllowed
                        )
                    {
                        holderClampDefinition = holderConfig.HolderClampDefinition;
                    }
                }
            }

            // Debug arrows require a block, open-area definitions, both the allow and the
            // debug-visualize settings, and NestingShowDebugArrows for each arrow.
            if (holderClampDefinition != null
                && this.m_MaterialBlock != null
                && DentalData.Config.ApplicationSettings.NestingClampHolderOpenAreaDefinitionAllowed
                && holderClampDefinition.HolderClampOpenAreaDefinitions != null
                && holderClampDefinition.HolderClampOpenAreaDefinitions.Length > 0
                && DentalData.Config.ApplicationSettings.NestingClampHolderOpenAreaDefinitionDebugVisualize
                )
            {
                foreach (HolderClampOpenAreaDefinition arrowDef in holderClampDefinition.HolderClampOpenAreaDefinitions)
                {
                    // Three arrows per definition run from inner to outer point at start, middle
                    // and end, in graded cyan.
                    if (NestingShowDebugArrows) Scene.AddDebugArrow(arrowDef.InnerPointStart, arrowDef.OuterPointStart, System.Drawing.Color.DarkCyan);
                    if (NestingShowDebugArrows) Scene.AddDebugArrow(arrowDef.InnerPointMiddle, arrowDef.OuterPointMiddle, System.Drawing.Color.Cyan);
                    if (NestingShowDebugArrows) Scene.AddDebugArrow(arrowDef.InnerPointEnd, arrowDef.OuterPointEnd, System.Drawing.Color.LightCyan);
                }
            }

            // ResolveFullConfigurationPathOfFile rewrites decoratorPath by reference; nothing is
            // built when the path is empty or cannot be resolved.
            if (!string.IsNullOrEmpty(decoratorPath)
                && MaterialBlockTypeProvider.ResolveFullConfigurationPathOfFile(ref decoratorPath, machineDescriptor, materialBlockTypeDescriptor))
            {
                NestingCollisionObject decorator = new NestingCollisionObject(this, decoratorPath);

                RenderMaterial renderMat = RenderMaterial.Default;
                decorator.IsAddedToViewer = true;
                decorator.IsMouseCollider = MouseColliderState.None;

                // A machine-specific color entry is tried first, then the generic one; the opacity
                // comes from the diffuse alpha, e.g. 128 gives 128 / 255 ≈ 0.502.
                if (DentalData.Config.ColorParams.TryGetRenderMaterial("Nesting.MachineOrbitDecorator." + machineDescriptor.MachineName, ref renderMat)
                    || DentalData.Config.ColorParams.TryGetRenderMaterial("Nesting.MachineOrbitDecorator", ref renderMat)
                    )
                {
                    decorator.Opacity = renderMat.ColorDiffuse.A / 255.0;
                }

                // material override:
                if (materialBlockTypeDescriptor != null)
                {
                    // The material's opacity parameter wins when it lies strictly between 0 and
                    // double.MaxValue; 0, negative or NaN values are ignored.
                    var orbitDecoratorOpacity = materialBlockTypeDescriptor.GetNestingParamOrDefault(NestingParam.MachineOrbitDecoratorOpacity);
                    if (0 < orbitDecoratorOpacity && orbitDecoratorOpacity < double.MaxValue)
                    {
                        decorator.Opacity = orbitDecoratorOpacity;
                    }
                }

                decorator.RenderMaterial = renderMat;
                // Mesh accelerators are built after the render material is set and before the
                // decorator is stored.
                decorator.InitMeshAccelerators();

                decorator.NameShort = "NestingCollider_OrbitDecorator";
                // Stored directly in the field rather than through the MachineOrbitDecorator
                // setter, so the setter's disposal and AddObject steps do not run here.
                this._MachineOrbitDecorator = decorator;
                // The last requested visibility from MachineOrbitDecoratorVisible carries over to
                // a rebuilt decorator.
                this._MachineOrbitDecorator.Visible = _MachineOrbitDecoratorVisible;
                this._MachineOrbitDecorator.SerializationDisabled = true;

                // A render effect is set only when effects are supported, the nesting is visible
                // and a name is known.
                if (this.NestingRenderEffectsSupported && !IsTemporaryHiddenNesting && !String.IsNullOrEmpty(renderEffectName))
                    this._MachineOrbitDecorator.SetRenderEffect(renderEffectName);
            }
        }

        public bool NestingClampHolderOpenAreaDefinitionAllowed
        {
            get {
                // Each check below can veto; the property is true only when the application
                // setting, a block, a machine, a block descriptor and the holder's open-area
                // definitions all exist.
                if (!DentalData.Config.ApplicationSettings.NestingClampHolderOpenAreaDefinitionAllowed)
                {
                    return false;
                }
                if (this.m_MaterialBlock == null)
                    return false;

                MachineDescriptor machineDescriptor = this.CurrentMachineDescriptor;
                if (machineDescriptor == null)
                    return false;

                MaterialBlockTypeDescriptor materialBlockTypeDescriptor = this.m_MaterialBlock.MaterialDescriptorInstance;
                if (materialBlockTypeDescriptor == null)
                    return false;

                // A NaN parameter counts as allowed; only a value of 0 or below disables it, e.g.
                // 0 returns false while 1 continues.
                double openAreaDefinitionAllowed = GetNestingParameterOrDefault(NestingParam.HolderClampOpenAreaDefinitionAllowed, this.m_MaterialBlock);
                if (!Double.IsNaN(openAreaDefinitionAllowed) && openAreaDefinitionAllowed <= 0)
                    return false;

                // does the holder have clamp definitions for MBTD:
                MachineMaterialHolderConfiguration holderConfig = machineDescriptor.FindHolderOfMaterialBlockTypeDescriptorInstance(materialBlockTypeDescriptor);
                // The machine's holder for this material must define at least one open area.
                if (holderConfig != null
                    && holderConfig.HolderClampDefinition != null
                    && holderConfig.HolderClampDefinition.HolderClampOpenAreaDefinitions != null
                    && holderConfig.HolderClampDefinition.HolderClampOpenAreaDefinitions.Length > 0
                    )
                {
                    return true;
                }
                return false;
            }
        }

        public Reconstruction PlaceReconstructionRunningObject { get { return this._PlaceReconstructionRunningObject; } }

        public HashSet<Reconstruction> PlaceReconstructionIgnoreObjects { get { return this._PlaceReconstructionIgnoreObjects; } }

        /// <summary>
        /// A counter rather than a flag, so nested disable requests are released one by one.
        /// </summary>
        public bool DisableCollisionDetectionTemporarily { get { return _DisableCollisionDetectionAcquirationCount > 0; } }

        /// <summary>
        /// Needed after loading / cloning etc.
        /// </summary>
        public void InitializeScene()
        {
            if (this.Scene != null)
            {
                // A scene without known shader support is treated as having none, and render
                // effects are switched off in the application-wide settings, not just for this
                // nesting.
                if (!this.Scene.HasShaderSupport.GetValueOrDefault(false))
                {
                    DentalData.Config.ApplicationSettings.NestingRenderEffectsSupported = false;
                    DentalData.Config.ApplicationSettings.NestingRenderEffectsForConstructionsSupported = false;
                }
            }
            // Collision objects are reloaded before visualizers are updated.
            this.ReloadCollisionObjects(false);

            this.UpdateVisualizers();

            // check if a support is invalid
            foreach (var support in this.Supports)
            {
                // Both reconstructions joined by an invalid support are queued so the support is
                // regenerated from either side.
                if(support.IsInvalid)
                {
                    UpdateSupportsEnqueue(support.FromReconstruction, true);
                    UpdateSupportsEnqueue(support.ToReconstruction, true);
                }
            }
        }


        [OnSerializing]
        void OnSerializing(StreamingContext context)
        {
            // Pending support updates are completed before the nesting is written.
            UpdateSupportPendingASAP(true);

            // Cleared first so a nesting without a machine does not keep a stale name from an
            // earlier save.
            this._CurrentMachineDescriptorUniqueNameOnSerialization = null;
            MachineDescriptor machineDescriptor = this.CurrentMachineDescriptor;
            if (machineDescriptor != null)
            {
                // The long descriptor name is what OnDeserializedSceneFile later uses to look the
                // machine up again.
                this._CurrentMachineDescriptorUniqueNameOnSerialization = machineDescriptor.LongDescriptorName;
            }
        }

        protected bool AutomaticSupportGenerationTemporarilyDisabled
        {
            get { return _AutomaticSupportGenerationTemporarilyDisabledLockCount > 0; }
        }

        /// <summary>
        /// Runtime serialization hook with no work; the rebuild after loading is done by
        /// OnDeserializedSceneFile.
        /// </summary>
        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
        }


        /// <summary>
        /// When a file is opened!
        /// </summary>
        public void OnDeserializedSceneFile()
        {
            // Automatic support generation stays off for the whole rebuild, so supports aren't
            // regenerated while parts are still being restored.
            using (new AutomaticSupportGenerationTemporarilyDisabledLock(this))
            {
                // Collision objects and the orbit decorator are scene-only state, which is
                // discarded and rebuilt for the loaded file.
                this.UnloadCollisionObjects();

                if (_MachineOrbitDecorator != null)
                {
                    this._MachineOrbitDecorator.Dispose();
                    this._MachineOrbitDecorator = null;
                }
                if (m_MaterialBlock != null)
                    m_MaterialBlock.ClearNonMaterialBlockFeatureLabels();
                if (m_MaterialBlockBeforeFirstStampOut != null)
                {
                    // A pre-stamp-out block that is disposed or has no triangles is dropped; it is
                    // disposed only when it is not the same object as the current block.
                    if (m_MaterialBlockBeforeFirstStampOut.IsDisposedViewerObject
                        || m_MaterialBlockBeforeFirstStampOut.TriangleCount == 0)
                    {
                        if (m_MaterialBlock != m_MaterialBlockBeforeFirstStampOut)
                            m_MaterialBlockBeforeFirstStampOut.Dispose();
                        m_MaterialBlockBeforeFirstStampOut = null;
                    }
                }

                if (m_MaterialBlockBeforeFirstStampOut != null
                    && m_MaterialBlock != m_MaterialBlockBeforeFirstStampOut)
                {
                    // Without a live current block the pre-stamp-out copy has nothing to belong to
                    // and is released.
                    if (m_MaterialBlock == null || m_MaterialBlock.IsDisposedViewerObject)
                    {
                        m_MaterialBlockBeforeFirstStampOut.Dispose();
                        m_MaterialBlockBeforeFirstStampOut = null;
                    }
                    else
                    {
                        // When both slot IDs are set and differ, the pre-stamp-out block takes the
                        // current block's slot.
                        if (m_MaterialBlockBeforeFirstStampOut.MaterialBlockSlotID != null
                            && m_MaterialBlock.MaterialBlockSlotID != null
                            &&!String.Equals(m_MaterialBlockBeforeFirstStampOut.MaterialBlockSlotID, m_MaterialBlock.MaterialBlockSlotID))
                        {
                            m_MaterialBlockBeforeFirstStampOut.MaterialBlockSlotID = m_MaterialBlock.MaterialBlockSlotID;
                        }
                    }
                }

                if (m_MaterialBlockBeforeFirstStampOut != null)
                {
                    m_MaterialBlockBeforeFirstStampOut.ClearNonMaterialBlockFeatureLabels();
                }


                if (this.m_Supports != null)
                {
                    // Iterates over a copy because disposed supports are removed from m_Supports
                    // inside the loop.
                    foreach (var support in new List<Support>(this.m_Supports))
                    {
                        if (support.IsDisposedViewerObject)
                        {
                            this.m_Supports.Remove(support);
                        }
                        else
                        {
                            // Surviving supports are pointed at the current material block objects
                            // before their mesh events are processed.
                            support.UpdateReferencesToCurrentMaterialBlocks();
                            support.ProcessMeshChangedEvents(true);
                        }
                    }
                }

                if (m_Reconstructions != null)
                {
                    // rebuild of the reconstructions:
                    foreach (Reconstruction reconstruction in new List<Reconstruction>(m_Reconstructions))
                    {
                        if (reconstruction.IsDisposedViewerObject)
                        {
                            this.m_Reconstructions.Remove(reconstruction);
                            // also remove support!
                            foreach (var su in new List<Support>(reconstruction.Supports))
                            {
                                RemoveSupport(su);
                            }
                            continue;
                        }

                        // The stored transformation is applied to the mesh before mesh events,
                        // distance markers and visibility are updated.
                        reconstruction.ApplyTransformationToMesh();
                        reconstruction.ProcessMeshChangedEvents(true);

                        // check that the distance support is generated:
                        reconstruction.UpdateDistanceMarkerState(true);
                        reconstruction.UpdateReconstructionAfterVisibilityChanged();
                    }
                }

                // reset machine if neccessary:
                bool machineRestored = false;
                if (_CurrentMachineDescriptorUniqueNameOnSerialization != null)
                {
                    // The saved name is looked up among the configured machines; no match leads to
                    // the fallback below.
                    MachineDescriptor desc = RunCNCProcess.GetMachineDescriptorByLongDescriptorName(_CurrentMachineDescriptorUniqueNameOnSerialization);
                    if (desc != null)
                    {
                        // false keeps the loaded block's coordinate system as saved instead of
                        // realigning it.
                        SetCurrentMachineDescriptor(desc, false);
                        machineRestored = true;
                    }
                }

                if (!machineRestored)
                {
                    // Fallback: with no machine configuration at all the nesting is left without a
                    // machine.
                    List<MachineDescriptor> availableDescriptors = RunCNCProcess.MachineDescriptors;
                    if (availableDescriptors == null || availableDescriptors.Count == 0)
                    {
                        // none of the materials are neccessary if there is not even a configuration file. it will cause a crash
                        SetCurrentMachineDescriptor(null, null);
                    }
                    else
                    {
                        // query the material block of Nesting if any:
                        if (this.MaterialBlock != null)
                        {
                            var nestingMat = this.MaterialBlock.MaterialDescriptor;
                            if (!string.IsNullOrEmpty(nestingMat))
                            {
                                if (this.MaterialBlock.MaterialDescriptorInstance != null)
                                {
                                    // only machines where this material can fit in are accepted
                                    List<MachineDescriptor> fittingDescriptors = MaterialBlockTypeProvider.QueryCompatibleMachines(
                                        nestingMat,
                                        this.MaterialBlock.MaterialBlockSlotID,
                                        true,
                                        null);
                                    if (fittingDescriptors != null && fittingDescriptors.Count > 0)
                                    {
                                        availableDescriptors = fittingDescriptors;
                                    }
                                    else
                                    {
                                        availableDescriptors = null; // material is set, but we have no machine for it - lets set machine NULL
                                    }
                                }
                                else
                                    availableDescriptors = null; // we have a material, but none of the machines has it listed.
                            }
                            else
                                availableDescriptors = null; // we have a block but have NO material! 
                        }
                        else
                            availableDescriptors = null; // the block is not defined hence no machine can fit!

                        // Without a candidate the machine is cleared; otherwise the user chooses,
                        // with the saved name appended to the message when one exists.
                        if (availableDescriptors == null || availableDescriptors.Count == 0)
                        {
                            SetCurrentMachineDescriptor(null, null);
                        }
                        else
                        {
                            var selectedDescriptor = AskUserToSelectACompatibleMachine(
                                DentalConfig.ConfigBase.Translation["Nesting.MachineFromSceneFileDoesNotExist"]
                                + (String.IsNullOrEmpty(_CurrentMachineDescriptorUniqueNameOnSerialization) ? "" : Environment.NewLine + "MachineSceneName=" + _CurrentMachineDescriptorUniqueNameOnSerialization),
                                availableDescriptors);


                            // The chosen machine, possibly null, is applied with true, so the
                            // block is realigned for the new machine when it is a different one.
                            SetCurrentMachineDescriptor(selectedDescriptor, true);
                        }
                    }
                }


            }
        }


        /// <summary>
        /// Visibility of each and every of the parts.
        /// </summary>
        public void ShowHideAllParts()
        {
            // anything hidden?
            bool anythingHidden = this.MaterialBlock != null && this.MaterialBlock.OpacitySignedWithVisibility <= 0;
            // The material blocks are part of the hidden check even though the hide branch below
            // leaves them visible.
            if (MaterialBlockBeforeFirstStampOut != null && MaterialBlockBeforeFirstStampOut.OpacitySignedWithVisibility <= 0)
                anythingHidden = true;

            foreach (var b in this.Reconstructions)
            {
                if (b.OpacitySignedWithVisibility <= 0)
                    anythingHidden = true;
            }
            foreach (var b in this.Supports)
            {
                if (b.OpacitySignedWithVisibility <= 0)
                    anythingHidden = true;
            }
            foreach (var b in this.Stabilizers)
            {
                if (b.OpacitySignedWithVisibility <= 0)
                    anythingHidden = true;
            }

            // Toggle: if anything is hidden everything is shown; only when all is visible are
            // reconstructions, supports and stabilizers hidden.
            if (anythingHidden)
            {
                ShowAllParts();
            }
            else
            {
                foreach (var b in this.Reconstructions)
                {
                    b.Visible = false;
                }
                foreach (var b in this.Supports)
                {
                    b.Visible = false;
                }
                foreach (var b in this.Stabilizers)
                {
                    b.Visible = false;
                }
            }
        }

        public void ShowAllParts()
        {

            foreach (var b in this.Reconstructions)
            {
                // Signed opacity 1 makes each part visible and fully opaque.
                b.OpacitySignedWithVisibility = 1;
            }
            foreach (var b in this.Supports)
            {
                b.OpacitySignedWithVisibility = 1;
            }
            foreach (var b in this.Stabilizers)
            {
                b.OpacitySignedWithVisibility = 1;
            }
            if (this.MaterialBlock != null)
            {
                this.MaterialBlock.Visible = true;
                // The material blocks get their configured opacity back from the nesting
                // parameters instead of 1.
                this.MaterialBlock.Opacity = GetNestingParameterOrDefault(NestingParam.MaterialBlockOpacity);
            }
            // The pre-stamp-out block is handled only when it is a separate object, so the current
            // block's opacity is not overwritten with the pre-stamp-out value.
            if (MaterialBlockBeforeFirstStampOut != null && MaterialBlockBeforeFirstStampOut != this.MaterialBlock)
            {
                MaterialBlockBeforeFirstStampOut.Visible = true;
                MaterialBlockBeforeFirstStampOut.Opacity = GetNestingParameterOrDefault(NestingParam.MaterialBlockBeforeStampOutOpacity);
            }
        }


        /// <summary>
        /// Orbit Decorator...
        /// </summary>
        public bool MachineOrbitDecoratorVisible
        {
            // Reads the actual decorator, so it is false when none is loaded or it has no
            // vertices, whatever was last set.
            get { return _MachineOrbitDecorator != null && _MachineOrbitDecorator.VertexCount > 0 && _MachineOrbitDecorator.Visible; }
            set
            {
                // The request is stored even without a decorator and applied when one is built
                // later.
                _MachineOrbitDecoratorVisible = value;
                if (_MachineOrbitDecorator != null)
                        _MachineOrbitDecorator.Visible = _MachineOrbitDecoratorVisible;
            }
        }
        /// <summary>
        /// Orbit Decorator is available...
        /// </summary>
        public bool MachineOrbitDecoratorAvailable
        {
            // Available means loaded with at least one vertex, regardless of visibility.
            get { return _MachineOrbitDecorator != null && _MachineOrbitDecorator.VertexCount > 0; }
        }

        public bool OrbitCollidersAvailable
        {
            get { return this.m_CollisionObjects != null && this.m_CollisionObjects.Count > 0; }
        }

        public bool OrbitColliderVisible
        {
            get
            {
                if (this.m_CollisionObjects != null)
                    foreach (var cob in this.m_CollisionObjects)
                    {
                        // The transponder collider is skipped while active, so its visibility
                        // doesn't make the orbit colliders count as shown.
                        if (this._TransponderCollider != null 
                            && cob == this._TransponderCollider
                            && TransponderColliderActive
                            )
                            continue;

                        // A collider must be visible and have vertices to count.
                        if (cob.Visible && cob.VertexCount > 0)
                            return true;
                    }
                return false;
            }
            set
            {
                this._OrbitColliderVisible = value;
                if (this.m_CollisionObjects != null)
                    foreach (var cob in this.m_CollisionObjects)
                    {
                        // The transponder collider is always made visible; every other collider
                        // follows the requested value.
                        if (this._TransponderCollider != null && cob == this._TransponderCollider)
                            cob.Visible = true;
                        else if (cob != this._TransponderCollider)
                            cob.Visible = this._OrbitColliderVisible;
                    }
            }
        }

        public bool TransponderColliderActive
        {
            get 
            { 
                // Derived from the loaded state: true only when the transponder collider has
                // triangles, is not disposed and is among the collision objects, not from the
                // stored flag.
                return m_CollisionObjects != null
                    && this._TransponderCollider != null
                    && this._TransponderCollider.TriangleCount > 0
                    && !this._TransponderCollider.IsDisposedViewerObject
                    && m_CollisionObjects.Contains(_TransponderCollider);
            }
            set
            {
                // Collision objects are reloaded only when the requested value changes.
                if (_TransponderColliderActive != value)
                {
                    _TransponderColliderActive = value;
                    this.ReloadCollisionObjects(false);
                }
            }
        }

        public CPlane MaterialBlockTopPlane
        {
            get {
                return this._MaterialBlockTopPlane;
            }
        }

        public CPlane MaterialBlockBottomPlane
        {
            get {
                return this._MaterialBlockBottomPlane;
            }
        }

        /// <summary>
        /// The multi preforms of the material block that are used by the reconstructions' blank holder identifiers and slot ids
        /// </summary>
        public List<MaterialBlockMultiPreform> MaterialBlockMultiPreforms
        {
            get
            {
                // Returns null when no block, descriptor or preforms exist, but an empty list when
                // preforms exist and there are no reconstructions.
                if (this.m_MaterialBlock == null)
                    return null;
                var materialBlockTypeDescriptor = this.m_MaterialBlock.MaterialDescriptorInstance;
                if (materialBlockTypeDescriptor == null)
                    return null;
                if (materialBlockTypeDescriptor.MaterialBlockMultiPreforms == null || materialBlockTypeDescriptor.MaterialBlockMultiPreforms.Count == 0)
                    return null;

                var multiPreforms = materialBlockTypeDescriptor.MaterialBlockMultiPreforms;

                var ret = new List<MaterialBlockMultiPreform>();

                // if no reconstructions are available return EMPTY
                if (this.ReconstructionCount == 0)
                    return ret;

                foreach (var recon in this.Reconstructions)
                {
                    string bhid = recon.GetMeshData_String("SubObject_ProstheticToothBlankHolderIdentifier_0");
                    // A missing slot id becomes 0, so shid is always a number string such as "0"
                    // and never empty.
                    string shid = recon.GetMeshData_Int("SubObject_ProstheticToothBlankHolderSlotId_0").GetValueOrDefault(0).ToString();
                    if (!String.IsNullOrEmpty(bhid) && !String.IsNullOrEmpty(shid))
                    {
                        // A preform matches on both blank holder identifier and slot id as
                        // strings; e.g. two reconstructions on holder "A" slot 1 add that preform
                        // only once, in first-seen order.
                        var p = multiPreforms.FirstOrDefault((m) => string.Equals(m.BlankHolderIdentifier, bhid) && string.Equals(m.BlankHolderSlotId, shid));
                        if (p != null && !ret.Contains(p))
                        {
                            ret.Add(p);
                        }
                    }
                }

                return ret;
            }
        }
    }
}
