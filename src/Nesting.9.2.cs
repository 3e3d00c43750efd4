/*
 * Ties support creation and updating to the scene that shows the nesting. The constructor decides
 * whether the nesting uses a visible viewer or a hidden scene. Mouse and freeform callbacks from
 * that scene move the support marker, supports and stabilizers. When reconstructions change,
 * UpdateSupportPendingASAP either runs their support updates at once or defers them through a 400
 * ms timer bound to the scene; each tick keeps deferring while the user is still working with the
 * mouse in the viewer. UpdateSupports refreshes existing supports, creates new ones through the
 * CreateSupports overloads, and invalidates the written status when anything changed. The
 * remaining members are support and disconnect-after-milling settings, several of which fall back
 * to nesting parameters or the machine descriptor.
 */
using DentalBaseDotNet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows.Forms;
using DentalConfig;
using DentalData;
using GalaSoft.MvvmLight.Messaging;

namespace DentalNesting
{
    public partial class Nesting : IDisposable
    {
        [NonSerialized]
        DateTime _CreateSupportMarkerFromStartTime = DateTime.MinValue;

        private bool _MachineOrbitDecoratorVisible = true;
        private bool _OrbitColliderVisible = true;
        private bool _TransponderColliderActive = true;

        public Nesting(bool isTemporaryHiddenNesting, DentalData.Scene useThisExternalScene = null)
        {
            checkIFeatureOnce();

            // Instances of NestingForEnqueueOnly skip creating the blank library and machine
            // descriptors.
            if (!(this is NestingForEnqueueOnly))
            {
                this.InitBlankLibraryAndMachineDescriptors();
            }

            if (!isTemporaryHiddenNesting)
            {
                // When display is not allowed, a nesting requested as visible is turned into a
                // hidden one that runs on its own scene.
                bool viewerIsSomehowUnavailable = !_NestingDisplayAllowed;

                if (viewerIsSomehowUnavailable)
                {
                    // An external scene is reused only when it was passed in and is not yet
                    // initialized; a missing or already initialized scene is replaced by a new
                    // one.
                    if (useThisExternalScene == null || useThisExternalScene.IsInitialized)
                    {
                        useThisExternalScene = new DentalData.Scene();
                    }
                    //hide viewer
                    isTemporaryHiddenNesting = true;
                }
            }
            
            // The chosen scene and the possibly forced hidden flag are stored before UpdateScene
            // runs.
            _useThisExternalScene = useThisExternalScene;
            this._IsTemporaryHiddenNesting = isTemporaryHiddenNesting;
            m_ScalingFactor = 1.0;
            UpdateScene();
        }

        private void timerUpdateSupports_Tick(object sender, EventArgs e)
        {
            // With no usable scene the timer is stopped and pending updates stay queued until the
            // next UpdateSupportPendingASAP call.
            if (Scene == null || !Scene.IsInitialized)
            {
                if (timerUpdateSupports != null)
                {
                    timerUpdateSupports.Stop();
                }
                return;
            }
            // Updates are flushed when the mouse is neither over this viewer nor in mouse-view
            // mode, or when no mouse button is held. Otherwise the timer keeps running and checks
            // again on the next tick, so support updates wait while the user drags in the viewer.
            if ((!Scene.IsMouseDirectlyAboveThisViewerRightNow && !Scene.IsMouseViewIsActivated) || Control.MouseButtons == MouseButtons.None)
            {
                if (timerUpdateSupports != null)
                {
                    timerUpdateSupports.Stop();
                }
                UpdateSupportPendingASAP(true);
            }
        }

        

        /// <summary>
        /// update restrictively the vobjects that are waiting to be updated.
        /// 
        /// 
        /// RestrictedUpdate means it was caused by a mesh change.
        /// </summary>
        public void UpdateSupportPendingASAP(bool forceNow)
        {
            if (Scene == null)
            {
                return;
            }
            // Calls from another thread are posted to the scene's UI thread with BeginInvoke, so
            // the method returns before the update has happened.
            if (Scene.InvokeRequired)
            {
                Scene.BeginInvoke(new Action(() => 
                {
                    UpdateSupportPendingASAP(forceNow);
                    return;
                }));
                return;
            }

            // Passes false here, whereas UpdateSupports passes true when it is also allowed to
            // create supports.
            var recs = GetUpdateSupportPendings(false);
            if (recs == null || recs.Count == 0)
            { 
                return; 
            }
            if (recs.Count > 0)
            {
                // The timer needs an initialized scene as its SynchronizingObject, and preform
                // placement never uses the delay, so both cases take the immediate path.
                if (this.Scene == null || !this.Scene.IsInitialized || this.PreformPlacementUsed)
                {
                    //never use the timer as scene isn't there to use as synchronizeobject!
                    forceNow = true;
                }
                if (!forceNow)
                {
                    if (timerUpdateSupports == null)
                    {
                        // The timer is created once and reused; SynchronizingObject makes Elapsed
                        // run on the scene's UI thread, and the handler is attached only at
                        // creation so it is never added twice.
                        timerUpdateSupports = new System.Timers.Timer(400);
                        timerUpdateSupports.SynchronizingObject = Scene;
                        timerUpdateSupports.Elapsed += timerUpdateSupports_Tick;
                    }

                    timerUpdateSupports.Start();
                }
                else
                {
                    // Stopping the timer prevents a later tick from running the same pending work
                    // a second time.
                    if (timerUpdateSupports != null)
                    {
                        timerUpdateSupports.Stop();
                    }
                    foreach (var rec in recs)
                    {
                        // Disposed reconstructions are skipped. Mesh-change events are processed
                        // before UpdateSupports so the supports are recomputed against the current
                        // meshes.
                        if (!rec.IsDisposedViewerObject)
                        {
                            rec.ProcessMeshChangedEvents(true);
                        }
                    }
                    // This immediate path only updates existing supports of the pending
                    // reconstructions; it does not create new ones.
                    UpdateSupports(true, true);
                }
            }
            else
            {
                if (timerUpdateSupports != null)
                {
                    timerUpdateSupports.Stop();
                }
            }
        }

        /// <summary>
        /// Update existing supports and generate new supports, depending on if onlyUpdateExistingSupports is true.
        /// </summary>
        /// <param name="forceUpdateInvalidSupports">force a support update for any invalid supports</param> 
        public void UpdateSupports(bool updateOnlyTheSupportsInChangeList, bool onlyUpdateExistingSupports, bool forceUpdateInvalidSupports = false, AsyncOperationWatchDog asyncOperationWatchDog = null)
        {
            using (new HourGlassHolder())
            { 
                // This pass handles the pending work itself, so a running deferral timer is
                // stopped first.
                if (timerUpdateSupports != null)
                {
                    timerUpdateSupports.Stop();
                }

                bool supportsChanged = false;


                // Preform placement that needs no support removes every support, clears the
                // pending list and returns without the update passes below.
                if (PreformPlacementUsed && PreformPlacementRequiresSupport == false)
                {
                    if (this.Supports.Count > 0)
                    {
                        //remove all supports - preform placement with real "fold" doesn't require supports
                        foreach (var support in new List<Support>(this.Supports))
                        {
                            this.RemoveSupport(support);
                        }
                        // The written status is invalidated only when m_NestingWasWritten is
                        // false, the same test used at the end of the method.
                        if (m_NestingWasWritten == false)
                        {
                            this.NestingInvalidateWrittenStatus(true);
                        }
                    }
                    if (m_UpdateSupports != null)
                    {
                        m_UpdateSupports.Clear();
                    }

                    return;
                }

                if (updateOnlyTheSupportsInChangeList)
                {
                    // Passes true when creation is allowed, which matches the value
                    // UpdateSupportPendingASAP uses for its update-only call.
                    var recs = GetUpdateSupportPendings(false == onlyUpdateExistingSupports);

                    if (recs != null && recs.Count > 0)
                    {
                        using (new HourGlassHolder())
                        {
                            foreach (var rec in recs)
                            {
                                foreach (var support in rec.Supports)
                                {
                                    // Fixed connectors are never updated here, in any of the three
                                    // passes.
                                    if (support.IsFixedConnector == false)
                                    {
                                        support.Update(true);
                                        supportsChanged = true;

                                        if (asyncOperationWatchDog != null && asyncOperationWatchDog.CancellationPending)
                                        {
                                            // This break leaves only the loop over this
                                            // reconstruction's supports; the creation step and the
                                            // outer loop still run until their own cancellation
                                            // checks.
                                            break;
                                        }
                                    }
                                }

                                if (onlyUpdateExistingSupports == false)
                                {
                                    // New supports are created only when the reconstruction asks
                                    // for them, can be connected, and automatic generation is not
                                    // temporarily disabled.
                                    if (rec.CreateSupportsRequired && rec.IsConnectable && this.AutomaticSupportGenerationTemporarilyDisabled == false)
                                    {
                                        CreateSupports(rec, false, asyncOperationWatchDog);
                                        supportsChanged = true;

                                        if (asyncOperationWatchDog != null && asyncOperationWatchDog.CancellationPending)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else//always update all supports 
                {
                    using (new HourGlassHolder())
                    {
                        foreach (Support support in this.m_Supports)
                        {
                            if (support.IsFixedConnector == false)
                            {
                                supportsChanged = true;
                                support.Update(true);
                            }
                        }

                        foreach (Reconstruction rec in Reconstructions)
                        {
                            // In the full pass, FixedReconstructions are also excluded from
                            // support creation.
                            if (rec.CreateSupportsRequired && !(rec is FixedReconstructions) && rec.IsConnectable && this.AutomaticSupportGenerationTemporarilyDisabled == false)
                            {
                                supportsChanged = true;
                                CreateSupports(rec, false, asyncOperationWatchDog);

                                if (asyncOperationWatchDog != null && asyncOperationWatchDog.CancellationPending)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }

                // On cancellation the pending list is kept and the invalid-support pass is
                // skipped, so a later call still sees the unprocessed reconstructions.
                if (asyncOperationWatchDog == null || !asyncOperationWatchDog.CancellationPending)
                {
                    if (m_UpdateSupports != null)
                    {
                        m_UpdateSupports.Clear();
                    }

                    //update invalid supports
                    if (forceUpdateInvalidSupports)
                    {
                        // The invalid supports are collected into a list before any of them is
                        // updated.
                        var supports = new List<Support>(from s in this.Supports where s.IsInvalid select s);
                        if (supports != null && supports.Count > 0)
                        {
                            using (new HourGlassHolder())
                            {
                                foreach (Support support in supports)
                                {
                                    support.Update(true);

                                    if (asyncOperationWatchDog != null && asyncOperationWatchDog.CancellationPending)
                                    {
                                        break;
                                    }
                                }
                                // Set even when the loop was cancelled part way, because some
                                // supports may already have been updated.
                                supportsChanged = true;
                            }
                        }
                    }
                }

                // Uses the non-short-circuit &, which gives the same result here because both
                // operands are plain bools.
                if (!m_NestingWasWritten & supportsChanged)
                {
                    this.NestingInvalidateWrittenStatus(true);//support settings have probably been modified recently
                }
            }
        }

        private void m_scene_MouseMove(object sender, MouseEventArgs e)
        {
            if (TemporaryDisableSceneMouseDownMoveAndUpEvents) return;

            // A left-button drag in a support-creation mode drags the marker's end point; any
            // other button, or no event args, resets the marker.
            if (e != null && e.Button == MouseButtons.Left)
            {
                if ((this.NestingGUIMode == DentalNesting.NestingGUIMode.CreateSupports ||
                this.NestingGUIMode == DentalNesting.NestingGUIMode.CreateModifyDeleteSupports)
                 && m_CreateSupportMarker != null && !m_CreateSupportMarker.IsDisposedViewerObject)
                {
                    // While a support is being freeformed (its weak reference is still alive), the
                    // marker is left alone.
                    if (m_SupportThatIsCurrentlyFreeformedRef != null && m_SupportThatIsCurrentlyFreeformedRef.Target != null)
                    {
                        return;
                    }

                    Ray ray = Scene.MouseRay;
                    if (ray.isValid)
                    {
                        // The plane goes through the marker's start and faces along the ray, so
                        // the end point follows the cursor at the start point's depth.
                        CPlane plane = new CPlane(ray.Direction, m_CreateSupportMarker.Start);

                        Vec3 intersection = new Vec3(0, 0, 0);
                        // When the ray does not hit the plane, the end point is left unchanged.
                        if (ray.Intersect(plane, ref intersection))
                        {
                            m_CreateSupportMarker.End = intersection;
                        }
                    }
                }
            }
            else
            {
                ResetCreateSupportMarker();
            }
        }
        [NonSerialized]
        DateTime m_scene_LastMouseDownLeft = DateTime.MinValue;

        /// <summary>
        /// Each setting field starts from the static default nesting parameters when the object is
        /// created.
        /// </summary>
        private double m_SupportToTopDiameter = Nesting.DefaultNestingParameters[NestingParam.SupportToTopDiameter];
        public double SupportToTopDiameter
        {
            get
            {
                return m_SupportToTopDiameter;
            }
            set
            {
                m_SupportToTopDiameter = value;
            }
        }

        private double m_SupportDiameterBetweenStabilizerAndMaterialBlock = Nesting.DefaultNestingParameters[NestingParam.SupportDiameterOnStabilizer];
        public double SupportDiameterBetweenStabilizerAndMaterialBlock
        {
            get
            {
                // NaN, zero or negative stored values fall back to the nesting parameter; for
                // example, a stored 0 returns the configured stabilizer diameter.
                if ( double.IsNaN(m_SupportDiameterBetweenStabilizerAndMaterialBlock) || m_SupportDiameterBetweenStabilizerAndMaterialBlock <= 0.0d)
                {
                    return this.GetNestingParameterOrDefault(NestingParam.SupportDiameterOnStabilizer);
                }
                return m_SupportDiameterBetweenStabilizerAndMaterialBlock;
            }
            set
            {
                m_SupportDiameterBetweenStabilizerAndMaterialBlock = value;
            }
        }

        private double m_SupportDiameter = Nesting.DefaultNestingParameters[NestingParam.SupportDiameter];
        public double SupportDiameter
        {
            get
            {
                return m_SupportDiameter;
            }
            set
            {
                m_SupportDiameter = value;
            }
        }

        public bool SupportDiameterConfigurable
        {
            get
            {
                // Configurable only when the minimum is strictly below the maximum. Equal limits,
                // or a NaN on either side, make the comparison false.
                return this.GetNestingParameterOrDefault(NestingParam.SupportDiameterMinimum) < this.GetNestingParameterOrDefault(NestingParam.SupportDiameterMaximum);
            }
        }


        public bool SupportPinTrimMiddlePositionRespectMaterialSpaceDistance
        {
            get
            {
                // Requires a support holder area and then either the application setting or the
                // machine descriptor's flag; a null flag counts as false.
                if (this.MaterialBlockSupportHolderArea != null)
                {
                    if (DentalData.Config.ApplicationSettings.NestingSupportPinTrimMiddlePositionRespectMaterialSpaceDistanceOnSupportHolder ||
                        (this.CurrentMachineDescriptor != null && this.CurrentMachineDescriptor.SupportPinTrimMiddlePositionRespectMaterialSpaceDistanceOnSupportHolder.GetValueOrDefault(false)))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public bool DisconnectAfterMillingMultiType
        {
            get 
            {
                var md = this.CurrentMachineDescriptor;
                // Without a machine descriptor, multi-type disconnecting is reported as
                // unavailable.
                if (md == null) return false;

                return md.DisconnectAfterMillingMultiType; 
            }
        }
        public DisconnectAfterMillingType? DisconnectAfterMillingDefaultCuttingModeIfEnabled
        {
            get
            {
                // An explicitly set mode always wins. Otherwise the value is CutTwice when the
                // machine supports multiple types, else CutOnce, so the getter never returns null
                // and setting null restores the derived default.
                if (_DisconnectAfterMillingDefaultCuttingModeIfEnabled != null)
                {
                    return new DisconnectAfterMillingType?(_DisconnectAfterMillingDefaultCuttingModeIfEnabled.Value);
                }
                return DisconnectAfterMillingMultiType ? DisconnectAfterMillingType.CutTwice : DisconnectAfterMillingType.CutOnce;
            }
            set
            {
                _DisconnectAfterMillingDefaultCuttingModeIfEnabled = value;
            }
        }


        public DisconnectAfterMillingType DisconnectAfterMillingType
        {
            get
            {
                // When disconnecting is forbidden the getter reports No, but the stored type is
                // kept and comes back if the restriction is lifted.
                if (DisconnectAfterMillingForbidden) return DisconnectAfterMillingType.No;

                return m_DisconnectAfterMillingType; 
            }
            set
            {
                m_DisconnectAfterMillingType = value;
            }
        }

        private double m_DisconnectAfterMillingPercentage = Nesting.DefaultNestingParameters[NestingParam.DisconnectAfterMillingPercentage];
        public double DisconnectAfterMillingPercentage
        {
            get
            {
                return m_DisconnectAfterMillingPercentage;
            }
            set
            {
                // Values are clamped into the parameter range; for example, with a range of 10 to
                // 90, setting 95 stores 90 and setting 5 stores 10. A NaN limit makes its
                // comparison false, so that side is not clamped.
                double val = value;
                if (val < DisconnectAfterMillingPercentageMin)
                {
                    val = DisconnectAfterMillingPercentageMin;
                }
                else if (val > DisconnectAfterMillingPercentageMax)
                {
                    val = DisconnectAfterMillingPercentageMax;
                }
                m_DisconnectAfterMillingPercentage = val;
            }
        }
        public bool DisconnectAfterMillingForbidden
        {
            get
            {
                double type = this.GetNestingParameterOrDefault(NestingParam.DisconnectAfterMillingType);
                // A type parameter that rounds to a nonzero value (for example 1) allows
                // disconnecting; NaN and values such as 0.4 count as 0.
                if ((double.IsNaN(type) ? 0 : (int) Math.Round(type)) != 0) return false;

                double percentageMax = this.GetNestingParameterOrDefault(NestingParam.DisconnectAfterMillingPercentageMax);
                // With type 0, a numeric maximum percentage of 0 or less forbids disconnecting; a
                // NaN maximum does not.
                if (!double.IsNaN(percentageMax) && percentageMax <= 0)
                {
                    return true;
                }
                return false;
            }
        }
        public bool DisconnectAfterMillingPercentageConfigurable
        {
            get
            {
                // Both a real range and a machine descriptor whose CNC settings support the
                // percentage are needed.
                return (this.GetNestingParameterOrDefault(NestingParam.DisconnectAfterMillingPercentageMin) < this.GetNestingParameterOrDefault(NestingParam.DisconnectAfterMillingPercentageMax))
                        && (this.CurrentMachineDescriptor != null && this.CurrentMachineDescriptor.RunCNCSettings.DisconnectAfterMillingPercentageSupported);
            }
        }

        public double DisconnectAfterMillingPercentageMax
        {
            get
            {
                return this.GetNestingParameterOrDefault(NestingParam.DisconnectAfterMillingPercentageMax);
            }
        }
        public double DisconnectAfterMillingPercentageMin
        {
            get
            {
                return this.GetNestingParameterOrDefault(NestingParam.DisconnectAfterMillingPercentageMin);
            }
        }
        bool m_RestrictPositioningToZ = true;


        private DateTime m_DAccessCheckTimerTriggerLast = DateTime.Now;


        //revert stack
        /// <summary>
        /// Seit der letzten Ertstellung der Revert-Liste oder der letztmaligen Revertierung letzte veränderte Reconstruction mit ihrem
        /// letzten Mesh-Change Zustand (ToWorld-Matrix).
        /// </summary>
        private Dictionary<Reconstruction, Matrix4> m_ReconstructionsStampedOutSinceLastRevert = new Dictionary<Reconstruction, Matrix4>();

        private bool _Limit4AxisMachineMovement = true;

        List<Support> m_Supports = new List<Support>();

        List<Reconstruction> m_Reconstructions = new List<Reconstruction>();

        /// <summary>
        /// Reconstructions waiting for a support update. Being a SortedDictionary with the default
        /// comparer, its keys must be comparable. It is cleared after each completed UpdateSupports
        /// pass.
        /// </summary>
        private SortedDictionary<Reconstruction, bool> m_UpdateSupports = new SortedDictionary<Reconstruction, bool>();

        public List<Support> CreateSupports()
        {
            // Without a material block, null is returned instead of an empty list.
            if (this.MaterialBlock == null)
            {
                return null;
            }
            var recs = Reconstructions;
            var createdSupports = new List<Support>();
            // Supports are created inside the render-effects holder, and only for reconstructions
            // that report CreateSupportsRequired.
            using (new Nesting.UpdateRendereEffectsHolder(this))
            {
                foreach (var rec in recs)
                {
                    if (rec.CreateSupportsRequired)
                    {
                        var supports = CreateSupports(rec);
                        if (supports != null)
                        {
                            createdSupports.AddRange(supports);
                        }
                    }
                }
            }
            return createdSupports;
        }

        /// <summary>
        /// Unlike the parameterless overload, this one does not check CreateSupportsRequired; it
        /// hands every listed reconstruction to the creation overload.
        /// </summary>
        public List<Support> CreateSupports(List<Reconstruction> recs, bool onlyUseDistanceMarkerAsMaterialWall = false, AsyncOperationWatchDog asyncOperationWatchDog = null)
        {
            if (recs == null)
            {
                return null;
            }
            var createdSupports = new List<Support>();
            using (new Nesting.UpdateRendereEffectsHolder(this))
            {
                foreach (var rec in recs)
                {
                    // Cancellation is checked before each reconstruction, and the supports created
                    // so far are returned.
                    if (asyncOperationWatchDog != null && asyncOperationWatchDog.CancellationPending)
                    {
                        return createdSupports;
                    }
                    var supports = CreateSupports(rec, onlyUseDistanceMarkerAsMaterialWall, asyncOperationWatchDog);
                    if (supports != null)
                    {
                        createdSupports.AddRange(supports);
                    }
                }
            }
            return createdSupports;
        }

        public List<Support> CreateSupports(Reconstruction rec)
        {
            // The distance marker is used as the material wall only when there is no support
            // holder area.
            return CreateSupports(rec, m_MaterialBlockSupportHolderArea == null, null);
        }

        public List<Support> CreateSupports(Reconstruction rec, bool onlyUseDistanceMarkerAsMaterialWall, AsyncOperationWatchDog asyncOperationWatchDog = null)
        {
            // Forwards to the full overload with false for its third argument and null for the
            // last two.
            return CreateSupports(rec, onlyUseDistanceMarkerAsMaterialWall, false, asyncOperationWatchDog, null, null);
        }

        private void m_scene_OnViewerFreeformMovement(DentalBaseDotNet.ViewerObject vobj, Matrix4 relativeMatrix, DentalBaseDotNet.ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
        {
            if (vobj == null)
            {
                return;
            }

            if (vobj is Reconstruction)
            {
                Reconstruction rec = vobj as Reconstruction;
                // Snapping feedback is updated only for the object the mouse moved directly, not
                // for objects moved along with it.
                if (rec != null && vobjThatWasOriginallyMovedByMouseIfDifferent == null)
                {
                    this.SnapReconstructionInterativeUpdateMarker(rec);
                }

                // A stabilizer attached to a moved reconstruction follows it with the same
                // relative matrix, after the adjustments below.
                if (rec is Stabilizer == false)
                {
                    if (rec.Stabilizer is Stabilizer stab)
                    {
                        // Matrices that contain NaN or infinity, or that are all zero, are ignored
                        // so the stabilizer is never corrupted.
                        if (relativeMatrix.isNaN_Or_Infinity == false && relativeMatrix.isZero == false)
                        {
                            double distanceFromTopSetting = this.GetNestingParameterOrDefault(NestingParam.StabilizerDistanceFromTop);
                            // When height must be kept, a translation of -trans.z along Z is
                            // combined with the matrix so the stabilizer does not follow the
                            // vertical part of the move.
                            if (DentalData.Config.ApplicationSettings.NestingStabilizerDontChangeHeightWhenReconstructionChangesHeight || double.IsNaN(distanceFromTopSetting) == false)
                            {
                                Vec3 trans = Vec3.Zero;
                                Matrix4 rot = Matrix4.Zero;
                                Vec3 scale = Vec3.Zero;
                                Matrix4 mirror = Matrix4.Zero;
                                relativeMatrix.GetTransform(ref trans, ref rot, ref scale, ref mirror);
                                if (trans.isNaN_Or_Infinity == false && trans.isZeroVector == false)
                                {
                                    relativeMatrix = relativeMatrix * Matrix4.Translation(Vec3.AxisZ * -trans.z);
                                }
                            }
                            if (DentalData.Config.ApplicationSettings.NestingStabilizerDontInclinateWhenReconstructionIsInclinated || double.IsNaN(distanceFromTopSetting) == false)
                            {
                                Vec3 transformedZAxis = relativeMatrix.MultDirMatrix(Vec3.AxisZ);
                                // A dot product below 0.999999 (about 0.08 degrees of tilt) counts
                                // as an inclination change, which is rotated back about the
                                // stabilizer's location so it stays upright.
                                bool isInclinationChange = transformedZAxis.Dot(Vec3.AxisZ) < 0.999999;
                                if (isInclinationChange)
                                {
                                    relativeMatrix = relativeMatrix * Matrix4.Rotation(transformedZAxis, Vec3.AxisZ, stab.Location);
                                }
                            }

                            stab.MatrixToWorld = stab.MatrixToWorld * relativeMatrix;

                            if (double.IsNaN(distanceFromTopSetting) == false && MaterialBlock != null)
                            {
                                // With a distance-from-top setting, the stabilizer is then shifted
                                // along Z so its top lies that far below the block top; for
                                // example, block top 20, stabilizer top 17 and setting 2 give a
                                // shift of 1, putting its top at 19.
                                stab.MatrixToWorld = stab.MatrixToWorld * Matrix4.Translation(Vec3.AxisZ * (MaterialBlock.BoundingBox.Max.z - stab.BoundingBox.Max.z - distanceFromTopSetting));
                            }
                        }
                    }
                }
            }
            else if (vobj is Support)
            {
                Support supp = vobj as Support;
                // Both end points of a support are moved by the same relative matrix, which moves
                // the whole support rigidly.
                supp.FromLocationGlobal = relativeMatrix * supp.FromLocationGlobal;
                supp.ToLocationGlobal = relativeMatrix * supp.ToLocationGlobal;

                //note for the GUI when modifying values that the support was last handled (in normal modification mode to be able to visualize a some state for instance in the ViewerObjectPropertyViewModel().
                if (m_SupportThatIsCurrentlyFreeformedRef == null || m_SupportThatIsCurrentlyFreeformedRef.Target != supp)
                {
                    m_SupportThatIsCurrentlyFreeformedRef = new DentalBaseDotNet.WeakReferenceT<Support>(supp);
                }

                if (supp.FreeformUpDownArrow != null)
                {
                    var line = supp.FreeformUpDownArrow.LineSegment;
                    // The up/down arrow is moved with the support so it stays attached.
                    supp.FreeformUpDownArrow.LineSegment = new LineSegment(relativeMatrix * line.Start, relativeMatrix * line.End);
                }

                // The marker is written only when it is missing or 0, so an existing nonzero value
                // is preserved.
                if ((supp.GetMeshData_Int("ViewerFreeformingChangedThisSupport") ?? 0) == 0)
                {
                    supp.SetMeshData_Int("ViewerFreeformingChangedThisSupport", 2);//2 : set through viewer freeforming
                }
            }
        }
    }
}
