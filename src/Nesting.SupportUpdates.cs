/*
 * Keeps a nesting's supports and stabilizers in line with the reconstructions the user moves in
 * the 3D scene. The constructor may force a hidden nesting onto a fresh scene. The
 * freeform-movement handler carries each reconstruction's stabilizer along with it and moves a
 * dragged support rigidly. Mouse moves drag the support-creation marker. Support updates are
 * debounced through a 400 ms timer on the scene thread and end in UpdateSupports, which refreshes
 * existing supports, creates missing ones and clears the m_UpdateSupports pending list. The
 * diameter and disconnect-after-milling properties fall back to nesting parameters or the machine
 * descriptor, and the CreateSupports overloads all funnel into one seven-argument overload.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace DentalNesting
{
    public partial class Nesting : IDisposable, INesting
    {
        /// <param name="useThisExternalScene">!= null means that the flag IsTemporaryHiddenNesting is true.</param>
        public Nesting(bool isTemporaryHiddenNesting, Scene useThisExternalScene = null)
        {
            checkIFeatureOnce();

            // Instances of NestingForEnqueueOnly skip the blank library and machine descriptor
            // initialization; every other nesting runs it before the scene is set up.
            if (!(this is NestingForEnqueueOnly))
                InitBlankLibraryAndMachineDescriptors();

            // A visible nesting is forced into temporary hidden mode when nesting display is not
            // allowed. A caller's scene is reused only if it is not yet initialized; a null or
            // already initialized scene is replaced by a new Scene.
            if (!isTemporaryHiddenNesting && !_NestingDisplayAllowed)
            {
                if (useThisExternalScene == null || useThisExternalScene.IsInitialized)
                    useThisExternalScene = new Scene();
                isTemporaryHiddenNesting = true;
            }

            // Both fields are assigned before UpdateScene, which runs last in the constructor
            // after the scaling factor is reset to 1.0 (no scaling).
            _useThisExternalScene = useThisExternalScene;
            _IsTemporaryHiddenNesting = isTemporaryHiddenNesting;

            m_ScalingFactor = 1.0;
            this.UpdateScene();
        }

        /// <summary>
        /// NonSerialized keeps these timestamps out of serialization, so a deserialized nesting
        /// starts them at their default value rather than a saved one.
        /// </summary>
        [NonSerialized]
        private DateTime _CreateSupportMarkerFromStartTime = DateTime.MinValue;
        [NonSerialized]
        private DateTime m_scene_LastMouseDownLeft = DateTime.MinValue;
        private bool m_RestrictPositioningToZ = true;
        private DateTime m_DAccessCheckTimerTriggerLast = DateTime.Now;

        /// <summary>
        /// Applies one incremental freeform step, relativeMatrix, to the moved object. A
        /// reconstruction's stabilizer receives the same step, optionally stripped of its vertical
        /// part and its tilt. A support has both global endpoints and its arrow moved by the step,
        /// and it is remembered as the support currently being freeformed.
        /// </summary>
        private void m_scene_OnViewerFreeformMovement(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
        {
            if (vobj == null) return;

            if (vobj is Reconstruction)
            {
                var rec = vobj as Reconstruction;
                // The snap marker is refreshed only when the reconstruction itself was grabbed,
                // not when it is carried along by another object the mouse moved.
                if (rec != null && vobjThatWasOriginallyMovedByMouseIfDifferent == null)
                    SnapReconstructionInterativeUpdateMarker(rec);

                if (!(rec is Stabilizer))
                {
                    var stab = rec.Stabilizer;
                    // NaN, infinite or zero steps are not passed on, so the stabilizer matrix
                    // cannot be corrupted by a degenerate step.
                    if (stab != null && !relativeMatrix.isNaN_Or_Infinity && !relativeMatrix.isZero)
                    {
                        // A NaN distance means no fixed distance from the top is configured. Any
                        // number forces both corrections below and pins the stabilizer top
                        // relative to the material block.
                        double stabDist = GetNestingParameterOrDefault(NestingParam.StabilizerDistanceFromTop);

                        // The z part of the step's translation is cancelled by appending a
                        // translation of -z. For a pure translation of (1, 2, 3), the stabilizer
                        // moves by (1, 2, 0) and keeps its height.
                        if (DentalData.Config.ApplicationSettings.NestingStabilizerDontChangeHeightWhenReconstructionChangesHeight
                                || !double.IsNaN(stabDist)
                            ) // Move stabilizer with rec.
                        {
                            Vec3 trans = Vec3.Zero;
                            Matrix4 rot = Matrix4.Zero;
                            Vec3 sca = Vec3.Zero;
                            Matrix4 shear = Matrix4.Zero;
                            relativeMatrix.GetTransform(ref trans, ref rot, ref sca, ref shear);
                            if (!trans.isNaN_Or_Infinity && !trans.isZeroVector)
                                relativeMatrix *= Matrix4.Translation(Vec3.AxisZ * -trans.z);
                        }

                        // The step's image of the Z axis is compared with Z. A dot product below
                        // 0.999999 (about 0.08 degrees of tilt) appends a rotation about the
                        // stabilizer location that maps it back to Z, so the stabilizer follows
                        // the move but stays upright.
                        if (DentalData.Config.ApplicationSettings.NestingStabilizerDontInclinateWhenReconstructionIsInclinated
                                || !double.IsNaN(stabDist)
                            ) // Move stabilizer with rec.
                        {
                            Vec3 recZDir = relativeMatrix.MultDirMatrix(Vec3.AxisZ);
                            if (recZDir.Dot(Vec3.AxisZ) < 0.999999)
                                relativeMatrix *= Matrix4.Rotation(recZDir, Vec3.AxisZ, stab.Location);
                        }

                        // The adjusted step is applied on top of the stabilizer's current world
                        // matrix.
                        stab.MatrixToWorld *= relativeMatrix;

                        // Shifts the stabilizer vertically by block top minus stabDist minus
                        // stabilizer top. For example, block top 10, stabilizer top 8.5 and
                        // stabDist 1 give +0.5, ending at 9.5.
                        if (!double.IsNaN(stabDist) && this.MaterialBlock != null)
                            stab.MatrixToWorld *= Matrix4.Translation(Vec3.AxisZ * (this.MaterialBlock.BoundingBox.Max.z - stab.BoundingBox.Max.z - stabDist));
                    }
                }
            }
            else if (vobj is Support)
            {
                Support sup = vobj as Support;
                // Both endpoints take the same step, so the support moves rigidly without changing
                // length or direction.
                sup.FromLocationGlobal = relativeMatrix * sup.FromLocationGlobal;
                sup.ToLocationGlobal = relativeMatrix * sup.ToLocationGlobal;

                // A weak reference is replaced only when a different support is moved.
                // m_scene_MouseMove checks it to stop dragging the creation marker while a support
                // is being freeformed.
                if (m_SupportThatIsCurrentlyFreeformedRef == null || m_SupportThatIsCurrentlyFreeformedRef.Target != sup)
                    m_SupportThatIsCurrentlyFreeformedRef = new WeakReferenceT<Support>(sup);
                if (sup.FreeformUpDownArrow != null)
                {
                    var arrowSegment = sup.FreeformUpDownArrow.LineSegment;
                    sup.FreeformUpDownArrow.LineSegment = new LineSegment(relativeMatrix * arrowSegment.Start, relativeMatrix * arrowSegment.End);
                }

                // The flag is written as 2 only when it is absent or 0, so an existing non-zero
                // value survives repeated freeform steps.
                if ((sup.GetMeshData_Int("ViewerFreeformingChangedThisSupport") ?? 0) == 0)
                    sup.SetMeshData_Int("ViewerFreeformingChangedThisSupport", 2);
            }
        }

        /// <summary>
        /// With the left button held in either support-creation mode, the creation marker's end
        /// follows the mouse. Any move without the left button, including a null event, resets the
        /// marker.
        /// </summary>
        void m_scene_MouseMove(object sender, MouseEventArgs e)
        {
            if (TemporaryDisableSceneMouseDownMoveAndUpEvents) // Do not act on UI while doing SnapReconstructions etc.
                return;

            if (e != null && e.Button == MouseButtons.Left)
            {
                if ((this.NestingGUIMode == NestingGUIMode.CreateSupports || this.NestingGUIMode == NestingGUIMode.CreateModifyDeleteSupports)
                    && m_CreateSupportMarker != null && !m_CreateSupportMarker.IsDisposedViewerObject)
                {
                    if (m_SupportThatIsCurrentlyFreeformedRef != null && m_SupportThatIsCurrentlyFreeformedRef.Target != null)
                        return;

                    var ray = Scene.MouseRay;
                    if (ray.isValid)
                    {
                        // The plane passes through the marker start and faces along the view ray,
                        // so the end lands at the start's depth. If the ray misses the plane, End
                        // keeps its previous value.
                        var cplane = new CPlane(ray.Direction, m_CreateSupportMarker.Start);
                        Vec3 vi = new Vec3(0, 0, 0);
                        if (ray.Intersect(cplane, ref vi))
                            m_CreateSupportMarker.End = vi;
                    }
                }
            }
            else
            {
                ResetCreateSupportMarker();
            }
        }

        private bool _MachineOrbitDecoratorVisible = true;
        private bool _OrbitColliderVisible = true;
        private bool _TransponderColliderActive = true;

        private List<Support> m_Supports = new List<Support>();
        private List<Reconstruction> m_Reconstructions = new List<Reconstruction>();
        private Dictionary<Reconstruction, Matrix4> m_ReconstructionsStampedOutSinceLastRevert = new Dictionary<Reconstruction, Matrix4>();
        private double m_SupportToTopDiameter = DefaultNestingParameters[NestingParam.SupportToTopDiameter];
        private double m_SupportDiameterBetweenStabilizerAndMaterialBlock = DefaultNestingParameters[NestingParam.SupportDiameterOnStabilizer];
        private double m_SupportDiameter = DefaultNestingParameters[NestingParam.SupportDiameter];

        
        /// <summary>
        /// Doesn't update imidiately to prevent freezings.
        /// </summary>
        /// <param name="forceNow"></param>
        public void UpdateSupportPendingASAP(
            bool forceNow
            )
        {
            // With no scene there is nothing to update. Calls from other threads are re-posted to
            // the scene's thread with the same forceNow, so the timer and the update itself always
            // run there.
            if (Scene == null) return;
            if (Scene.InvokeRequired)
            {
                Scene.BeginInvoke((Action)delegate ()
                {
                    UpdateSupportPendingASAP(forceNow);
                });
                return;
            }

            // A null or empty pending list returns before any timer is created or started.
            List<Reconstruction> pendings = GetUpdateSupportPendings(false);
            
            
            if (pendings == null || pendings.Count == 0)
                return;

            if (pendings.Count > 0)
            {
                // Without an initialized scene, or when preform placement is used, the update runs
                // at once instead of through the scene-synchronized timer.
                if (Scene == null || !Scene.IsInitialized || this.PreformPlacementUsed)
                    forceNow = true;

                if (!forceNow)
                {
                    // The timer is created once and reused. It keeps its default auto-reset, so it
                    // fires every 400 ms until a tick or a forced update stops it.
                    if (this.timerUpdateSupports == null)
                    {
                        this.timerUpdateSupports = new System.Timers.Timer(400.0);
                        this.timerUpdateSupports.SynchronizingObject = Scene; // Sets delayed event to event-issuing-thread so that GUI component triggerings are possible inside.
                        this.timerUpdateSupports.Elapsed += new System.Timers.ElapsedEventHandler(timerUpdateSupports_Tick);
                    }
                    this.timerUpdateSupports.Start();
                }
                else
                {
                    if (this.timerUpdateSupports != null)
                        this.timerUpdateSupports.Stop();

                    // The forced path stops the timer and flushes mesh-change events of every
                    // non-disposed pending reconstruction first. It then updates only the existing
                    // supports in the change list and creates none.
                    foreach (var rec in pendings)
                        if (!rec.IsDisposedViewerObject)
                            rec.ProcessMeshChangedEvents(true);
                    this.UpdateSupports(true, true);
                }
            }
        }



        /// <summary>
        /// If the scene is gone or not initialized, the timer is stopped so it does not keep
        /// firing.
        /// </summary>
        void timerUpdateSupports_Tick(object sender, EventArgs e)
        {
            if(this.Scene==null || !this.Scene.IsInitialized)
            {
                if (this.timerUpdateSupports != null)
                    this.timerUpdateSupports.Stop();
                return;
            }

            // When mouse is not above the nesting or no mouse button is pressed.
            if ((!Scene.IsMouseDirectlyAboveThisViewerRightNow && !Scene.IsMouseViewIsActivated) || Control.MouseButtons == MouseButtons.None)
            {
                if (this.timerUpdateSupports != null)
                    this.timerUpdateSupports.Stop();
                // Re-entering with forceNow recomputes the pending list, so reconstructions
                // changed between ticks are included.
                UpdateSupportPendingASAP(true);
            }
        }

        /// <summary>
        /// Updates supports automatically and/or creates supports.
        /// </summary>
        /// <param name="updateOnlyTheSupportsInChangeList"></param>
        /// <param name="onlyUpdateExistingSupports">Create supports only: Check out Reconstruction.CreateSupportsRequired and AutomaticSupportGenerationTemporarilyDisabled otherwise.</param>
        public void UpdateSupports(bool updateOnlyTheSupportsInChangeList, bool onlyUpdateExistingSupports, bool forceUpdateInvalidSupports=false, AsyncOperationWatchDog asyncOperationWatchDog = null)
        {
            using (new HourGlassHolder())
            {
                // Stopping the timer first keeps a queued tick from starting a second update of
                // the same changes.
                if (timerUpdateSupports != null)
                    timerUpdateSupports.Stop();

                bool updated = false; // No changes made to the nesting - avoid calling save() on this nesting has no changes

                // When preform placement needs no support, every support is removed and the
                // pending list is cleared before returning. Written status is invalidated only if
                // supports existed and the nesting is not marked as written.
                if (this.PreformPlacementUsed && !this.PreformPlacementRequiresSupport)
                {
                    if (Supports.Count > 0)
                    {
                        foreach (var sup in Supports.ToList())
                            RemoveSupport(sup);
                        if (!m_NestingWasWritten)
                            NestingInvalidateWrittenStatus();
                    }
                    if (m_UpdateSupports != null)
                        m_UpdateSupports.Clear();
                    return;
                }

                if (updateOnlyTheSupportsInChangeList)
                {
                    // Change-list mode touches only the reconstructions returned as pending. Fixed
                    // connectors are never updated here, and supports are created only for
                    // connectable reconstructions that require them, while automatic generation is
                    // not disabled.
                    List<Reconstruction> updatePendings = GetUpdateSupportPendings(!onlyUpdateExistingSupports);
                    if (updatePendings != null && updatePendings.Count > 0)
                    {
                        using (new HourGlassHolder())
                        {
                            foreach(var rec in updatePendings)
                            {
                                foreach (var sup in rec.Supports)
                                    if (!sup.IsFixedConnector)
                                    {
                                        sup.Update(true);
                                        updated = true;
                                        if (asyncOperationWatchDog?.CancellationPending == true)
                                            break;
                                    }

                                if (!onlyUpdateExistingSupports && rec.CreateSupportsRequired && rec.IsConnectable && !this.AutomaticSupportGenerationTemporarilyDisabled)
                                {
                                    CreateSupports(rec, false, asyncOperationWatchDog: asyncOperationWatchDog);
                                    updated = true;
                                    if (asyncOperationWatchDog?.CancellationPending == true)
                                        break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    using (new HourGlassHolder())
                    {
                        // Full mode updates every non-fixed-connector support. It then creates
                        // supports for every connectable reconstruction that requires them, except
                        // FixedReconstructions.
                        foreach (var sup in m_Supports) // Not Supports because this collection provides a copy.
                        {
                            if (!sup.IsFixedConnector)
                            {
                                updated = true;
                                sup.Update(true);
                            }
                        }

                        foreach (var rec in Reconstructions)
                            if (rec.CreateSupportsRequired && !(rec is FixedReconstructions) && rec.IsConnectable && !this.AutomaticSupportGenerationTemporarilyDisabled)
                            {
                                updated = true;
                                CreateSupports(rec, false, asyncOperationWatchDog: asyncOperationWatchDog);
                                if (asyncOperationWatchDog?.CancellationPending == true)
                                    break;
                            }
                    }
                }

                // The pending list is cleared only when the run was not cancelled, so a cancelled
                // run leaves its entries for a later call.
                if (asyncOperationWatchDog == null || !asyncOperationWatchDog.CancellationPending)
                {
                    if (m_UpdateSupports != null)
                        m_UpdateSupports.Clear();

                    // Invalid supports are collected first and then updated, without the
                    // fixed-connector check the other loops apply.
                    if (forceUpdateInvalidSupports)
                    {
                        var invalidDueToMeshChanges_supports = new List<Support>(Supports.Where(s => s.IsInvalid));
                        if (invalidDueToMeshChanges_supports != null && invalidDueToMeshChanges_supports.Count > 0)
                        {
                            using (new HourGlassHolder())
                            {
                                foreach (var sup in invalidDueToMeshChanges_supports)
                                {
                                    sup.Update(true);
                                    if (asyncOperationWatchDog?.CancellationPending == true)
                                        break;
                                }
                                updated = true;
                            }
                        }
                    }
                }

                if (!m_NestingWasWritten && updated)
                    NestingInvalidateWrittenStatus();
            }
        }

        #region Support diameter
        public double SupportToTopDiameter
        {
            get { return m_SupportToTopDiameter; } // Private diameter between support and top of stabilizer
            set { m_SupportToTopDiameter = value; }
        }
        public double SupportDiameterBetweenStabilizerAndMaterialBlock
        {
            get
            {
                // A stored NaN, zero or negative value falls back to the configured parameter. For
                // example, a stored 0 returns SupportDiameterOnStabilizer.
                if (double.IsNaN(m_SupportDiameterBetweenStabilizerAndMaterialBlock) || m_SupportDiameterBetweenStabilizerAndMaterialBlock <= 0)
                    return GetNestingParameterOrDefault(NestingParam.SupportDiameterOnStabilizer);
                return m_SupportDiameterBetweenStabilizerAndMaterialBlock;
            }
            set { m_SupportDiameterBetweenStabilizerAndMaterialBlock = value; }
        }
        public double SupportDiameter
        {
            get { return m_SupportDiameter; }
            set { m_SupportDiameter = value; }
        }
        public bool SupportDiameterConfigurable
        {
            get
            {
                // True only when the minimum is strictly below the maximum. Equal bounds such as
                // 2.0 and 2.0, or a NaN on either side, give false.
                return GetNestingParameterOrDefault(NestingParam.SupportDiameterMinimum) < GetNestingParameterOrDefault(NestingParam.SupportDiameterMaximum);
            }
        }
        /// <summary>
        /// Config parameter because it can lead to unnoticed not exactly matching shapes between NC stamp-out and placement dryruns.
        /// </summary>
        public bool SupportPinTrimMiddlePositionRespectMaterialSpaceDistance
        {
            get
            {
                // Requires a support holder area, plus either the application setting or the
                // machine descriptor flag; a null descriptor counts as false.
                if (MaterialBlockSupportHolderArea != null)
                    if (DentalData.Config.ApplicationSettings.NestingSupportPinTrimMiddlePositionRespectMaterialSpaceDistanceOnSupportHolder || (CurrentMachineDescriptor?.SupportPinTrimMiddlePositionRespectMaterialSpaceDistanceOnSupportHolder ?? false))
                        return true;
                return false;
            }
        }
        #endregion Support diameter

        #region Disconnect after milling
        public bool DisconnectAfterMillingMultiType
        {
            get
            {
                // We cannot replace this condition by AlwaysEnabled scheme because this function
                // also changes the placement anti collision process.
                return CurrentMachineDescriptor != null && CurrentMachineDescriptor.DisconnectAfterMillingMultiType;
            }
        }

        public DisconnectAfterMillingType? DisconnectAfterMillingDefaultCuttingModeIfEnabled
        {
            get
            {
                // An explicitly set mode wins. Otherwise multi-type machines default to
                // MultiTypeDisabled and others to On, so this getter never returns null.
                if (_DisconnectAfterMillingDefaultCuttingModeIfEnabled!=null)
                    return _DisconnectAfterMillingDefaultCuttingModeIfEnabled.Value;

                return DisconnectAfterMillingMultiType ? DisconnectAfterMillingType.MultiTypeDisabled : DisconnectAfterMillingType.On;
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
                // While forbidden, the getter reports No, but the stored type is kept and
                // reappears once the prohibition lifts.
                return DisconnectAfterMillingForbidden ? DisconnectAfterMillingType.No : m_DisconnectAfterMillingType;
            }
            set
            {
                m_DisconnectAfterMillingType = value;
            }
        }

        public void DisconnectParamsWhereDefinedByUserResetOverride(bool? newValue)
        {
            this.DisconnectParamsWhereDefinedByUserReset = newValue;
        }
        public bool? DisconnectParamsWhereDefinedByUserResetIsActive()
        {
            return this.DisconnectParamsWhereDefinedByUserReset;
        }

        /// <summary>
        /// The initial default is assigned directly to the field and does not pass through the
        /// setter's clamp.
        /// </summary>
        private double m_DisconnectAfterMillingPercentage = DefaultNestingParameters[NestingParam.DisconnectAfterMillingPercentage];
        public double DisconnectAfterMillingPercentage
        {
            get
            {
                return m_DisconnectAfterMillingPercentage;
            }
            set
            {
                // Clamps to the configured range. With min 0 and max 50, 70 is stored as 50 and -5
                // as 0; a NaN passes both comparisons and is stored as NaN.
                double val = value;
                if (val < DisconnectAfterMillingPercentageMin)
                    val = DisconnectAfterMillingPercentageMin;
                else if (val > DisconnectAfterMillingPercentageMax)
                    val = DisconnectAfterMillingPercentageMax;
                m_DisconnectAfterMillingPercentage = val;
            }
        }
        public bool DisconnectAfterMillingForbidden
        {
            get
            {
                // DisconnectAfterMilling config has precedence (generally valid on this machine)
                double disconnectAfterMilling = this.GetNestingParameterOrDefault(NestingParam.DisconnectAfterMillingType);
                // A disconnect type that rounds to a non-zero value allows disconnecting. NaN
                // counts as 0, and 0.4 rounds to 0.
                if ((double.IsNaN(disconnectAfterMilling) ? 0 : (int)Math.Round(disconnectAfterMilling)) != 0)
                    return false;

                // DisconnectAfterMillingPercentage (generally valid on this machine)
                double qs = this.GetNestingParameterOrDefault(NestingParam.DisconnectAfterMillingPercentageMax);
                // A NaN or positive maximum percentage also allows it. Only a type of 0 together
                // with a maximum of 0 or below forbids disconnecting.
                if (double.IsNaN(qs) || qs > 0.0)
                    return false;

                return true;
            }
        }

        public bool DisconnectAfterMillingPercentageSupported
        {
            get
            {
                // Null-safe chain: a missing descriptor or missing run settings yields false.
                return CurrentMachineDescriptor?.RunCNCSettings?.DisconnectAfterMillingPercentageSupported == true;
            }
        }

        public bool DisconnectAfterMillingPercentageConfigurable
        {
            get
            {
                return DisconnectAfterMillingPercentageMin < DisconnectAfterMillingPercentageMax && CurrentMachineDescriptor != null && CurrentMachineDescriptor.RunCNCSettings.DisconnectAfterMillingPercentageSupported;
            }
        }
        
        /// <summary>
        /// Returns the maximum value get/settable to Nesting.DisconnectAfterMillingPercentage. Can depend on the machine if within configuration there is no setting.
        /// This property is especially designed for cross-environment. The configuration is not relevant for the machine located at the clinic but only for the central computer.
        /// </summary>
        public double DisconnectAfterMillingPercentageMax
        {
            get
            {
                // Both bounds come from nesting parameters and feed the clamp in the
                // DisconnectAfterMillingPercentage setter.
                return this.GetNestingParameterOrDefault(NestingParam.DisconnectAfterMillingPercentageMax);
            }
        }
        
        /// <summary>
        /// Returns the minimum value get/settable to Nesting.DisconnectAfterMillingPercentage. Can depend on the machine if within configuration there is no setting.
        /// This property is especially designed for cross-environment. The configuration is not relevant for the machine located at the clinic but only for the central computer.
        /// </summary>
        public double DisconnectAfterMillingPercentageMin
        {
            get { return this.GetNestingParameterOrDefault(NestingParam.DisconnectAfterMillingPercentageMin); }
        }
        #endregion Disconnect after milling

        public List<Support> CreateSupports()
        {
            // Without a material block, null is returned and nothing is created.
            if (this.MaterialBlock == null)
                return null;

            List<Reconstruction> pendings = this.Reconstructions;

            List<Support> ret = new List<Support>();
            using (new UpdateRendereEffectsHolder(this))
            {
                // Every reconstruction flagged CreateSupportsRequired goes through the
                // single-reconstruction overload, which picks its wall mode from the support
                // holder area. Null results are skipped.
                foreach (var rec in pendings)
                    if (rec.CreateSupportsRequired)
                    {
                        var supports = CreateSupports(rec);
                        if (supports != null)
                            ret.AddRange(supports);
                    }
            }
            return ret;
        }


        /// <summary>
        /// Create supports for recs
        /// </summary>
        /// <param name="recs"></param>
        /// <returns>List<Support></returns>
        public List<Support> CreateSupports(List<Reconstruction> recs, bool onlyUseDistanceMarkerAsMaterialWall = false, AsyncOperationWatchDog asyncOperationWatchDog = null)
        {
            // A null list returns null. Cancellation is checked before each reconstruction, and
            // the supports created so far are returned.
            if (recs == null)
                return null;

            var ret = new List<Support>();
            using (new UpdateRendereEffectsHolder(this))
            {
                foreach (var rec in recs)
                {
                    if (asyncOperationWatchDog?.CancellationPending == true)
                        return ret;
                    var result = CreateSupports(rec, onlyUseDistanceMarkerAsMaterialWall, asyncOperationWatchDog);
                    if (result != null)
                        ret.AddRange(result);
                }
            }
            return ret;
        }

        /// <summary>
        /// Create supports for rec
        /// </summary>
        /// <param name="rec"></param>
        /// <returns></returns>
        public List<Support> CreateSupports(Reconstruction rec)
        {
            // The distance marker alone serves as material wall exactly when no support holder
            // area exists.
            return this.CreateSupports(rec, this.m_MaterialBlockSupportHolderArea == null);
        }

        /// <summary>
        /// Create supports for rec
        /// </summary>
        /// <param name="rec"></param>
        /// <returns></returns>
        public List<Support> CreateSupports(Reconstruction rec, bool onlyUseDistanceMarkerAsMaterialWall, AsyncOperationWatchDog asyncOperationWatchDog = null)
        {
            // Forwards false and three nulls to the full overload; every public CreateSupports
            // path ends there.
            return this.CreateSupports(rec, onlyUseDistanceMarkerAsMaterialWall, false, asyncOperationWatchDog, null, null, null);
        }

        private bool _Limit4AxisMachineMovement = true;

        /// <summary>
        /// Pending-update list, cleared after an uncancelled UpdateSupports run and on the preform
        /// early return. Its default comparer needs Reconstruction keys to be comparable when they
        /// are added.
        /// </summary>
        private SortedDictionary<Reconstruction, bool> m_UpdateSupports = new SortedDictionary<Reconstruction, bool>();
    }
}
