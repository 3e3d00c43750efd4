/*
 * Partial Nesting class that holds the nesting's runtime and serialized state and handles four
 * jobs: moving reconstructions, tracking whether the nesting was written, colliders, and machine
 * axes. Registration handling is a pair of calls. Nesting_PreRegistrationEvent raises each moved
 * reconstruction's TemporaryIgnoreMeshChangedEvent counter and strips its visualizers and
 * supports. Nesting_OnRegistrationEvent re-clamps the reconstruction, rebuilds its supports and
 * lowers the counter again. The written status is a file name, a last-write time and a flag,
 * rechecked against the disk on every query. MachineAxisX/Y/Z derive the tool frame from premill
 * settings or the material descriptor, and the clamp helpers limit an axis or angle by machine,
 * material and slot limits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Media3D;

using System.Xml.Schema;
using System.Xml.Serialization;
using DentalBaseDotNet;
using DentalData;

namespace DentalNesting
{
    [Serializable]
    public partial class Nesting : IDisposable
    {
        /// <summary>
        /// The delegate and event fields below are NonSerialized, so serializing the nesting never
        /// includes their subscribers, and they are null again after deserialization.
        /// </summary>
        [NonSerialized]
        public OnRemoveReconstructionFromBlockUnrevertableDoneEventHandler OnRemoveReconstructionFromBlockUnrevertableDone = null;

        [NonSerialized]
        public NestingOnAddedOrRemovedSupportEvent OnAddedOrRemovedSupport = null;

        [NonSerialized]
        public OnNestingInvalidateWrittenStatusEventHandler OnNestingInvalidateWrittenStatus;

        [NonSerialized]
        public NestingDeleteCNCFileDelegate NestingDeleteCNCFileDelegate;

        [NonSerialized]
        public NestingRunProductionDelegate NestingRunProductionDelegate;

        [NonSerialized]
        public NestingTriggerMaterialBlockLibraryUpdateDelegate NestingTriggerMaterialBlockLibraryUpdateDelegate;

        /// <summary>
        /// These three fields form the written status: the file name and its last-write time
        /// captured by NestingForceActivateWrittenStatus, and the flag. NestingWasWrittenToThatFile
        /// compares all three against the disk.
        /// </summary>
        private string m_NestingWasWrittenFileName = null;
        private DateTime m_NestingWasWrittenFileDate = default(DateTime);
        private bool m_NestingWasWritten = false;
        [NonSerialized]
        public bool TemporaryDisableSceneMouseDownMoveAndUpEvents = false;
        [NonSerialized]
        private bool _IsTemporaryHiddenNesting = false;
        [NonSerialized]
        private bool? _IsTemporaryHiddenNestingButForRemoteControl = null;
        /// <summary>
        /// Next id handed out by AcquireNextValidSupportID. The field has no NonSerialized
        /// attribute, so it is saved with the nesting and numbering continues after a reload.
        /// </summary>
        private int m_NextValidSupportID = 1;
        /// <summary>
        /// Created lazily by the CollisionObjects getter, which only hands out copies. Each entry
        /// is disposed, and the list set back to null, in UnloadCollisionObjects.
        /// </summary>
        private List<NestingCollisionObject> m_CollisionObjects = null;
        [NonSerialized]
        private List<ViewerObject> m_StampOutSnappingTargets = null;
        [NonSerialized]
        private ViewerObject m_SnapCollisionBorderTarget = null;
        /// <summary>
        /// Cache for CollisionObjectsMerged. It is rebuilt whenever it is null or its mesh has no
        /// triangles.
        /// </summary>
        [NonSerialized]
        private NestingCollisionObject _CollisionObjectsMerged = null;
        [NonSerialized]
        private int _SetCurrentMachineDescriptorIsRunning;
        [NonSerialized]
        private int _AlwaysShowAxesCounter;
        [NonSerialized]
        private bool _AlwaysShowAxes;
        [NonSerialized]
        private MachineDescriptor _CurrentMachineDescriptor;
        [NonSerialized]
        private ViewerObject _MachineOrbitDecorator;
        [NonSerialized]
        private Reconstruction _PlaceReconstructionRunningObject;
        [NonSerialized]
        private HashSet<Reconstruction> _PlaceReconstructionIgnoreObjects;
        protected int _DisableCollisionDetectionAcquirationCount;
        /// <summary>
        /// A serialized string kept beside the NonSerialized _CurrentMachineDescriptor, so the
        /// descriptor object itself is never part of the saved data.
        /// </summary>
        private string _CurrentMachineDescriptorUniqueNameOnSerialization;
        [NonSerialized]
        protected internal int _AutomaticSupportGenerationTemporarilyDisabledLockCount;
        private bool _TransponderColliderActiveDisallowReactivation;
        [NonSerialized]
        private NestingCollisionObject _TransponderCollider;
        [NonSerialized]
        public OnNestingReloadedCollidersEvent OnNestingReloadedColliders;
        private CPlane _MaterialBlockTopPlane;
        private CPlane _MaterialBlockBottomPlane;
        [NonSerialized]
        public Nesting.EnqueueToNestingQueueHelperDelegate EnqueueToNestingQueueDelegate;
        [NonSerialized]
        private List<Tuple<WeakReference<ViewerObject>, WeakReference<Reconstruction>>> _CNCFileSimulationReconstructionsWeakRefs;
        [NonSerialized]
        private ViewerObject _CNCFileSimulationObject;
        [NonSerialized]
        private CNCFileObject _CNCFileObject;
        private static readonly NestingScaleFactorDisplayType ___s_sd_default;
        private static readonly DentalConfig.RegistryEditorBase _regEditor = DentalConfig.RegistryEditorManager.Register(typeof(Nesting));
        private static bool _ShowedErrorConvertScaleFactorForDisplay;
        public static NestingParameters DefaultNestingParameters;
        public static MaterialBlockTypeProvider MaterialBlockTypeProvider;
        private static bool CheckIFeatureOnceDone;
        private static bool InitStaticCalled;
        private static bool _InitBlankLibraryAndMachineDescriptorsCalled;
        /// <summary>
        /// Lock object guarding the one-time flag on the line above.
        /// </summary>
        private static object _InitBlankLibraryAndMachineDescriptorsCalledSyncObject = new object();
        /// <summary>
        /// When false, IsTemporaryHiddenNesting reports every Nesting instance as hidden, whatever
        /// its own flag says.
        /// </summary>
        private static bool _NestingDisplayAllowed;
        [NonSerialized]
        public List<ViewerObject> _CNCCollisionMarkers;
        [NonSerialized]
        public CreateStabilizerDelegate CreateStabilizerDelegate;
        private NestingGUIMode m_NestingGUIMode;
        [NonSerialized]
        private Nesting.SnapReconstructionInterativeUpdateMarkerInformation _SnapReconstructionInterativeCurrent;
        private Vec3 lastUsedSnapEstimateClickPoint;
        private Reconstruction lastUsedSnapEstimateRec;
        [NonSerialized]
        private System.Timers.Timer timerUpdateSupports;
        [NonSerialized]
        private DentalData.Scene _useThisExternalScene;
        [NonSerialized]
        private DisconnectAfterMillingType? _DisconnectAfterMillingDefaultCuttingModeIfEnabled;
        private DisconnectAfterMillingType m_DisconnectAfterMillingType;
        public bool? DisconnectParamsWhereDefinedByUserReset;
        [NonSerialized]
        public static bool NestingShowDebugArrows;
        private ArrowObject m_CreateSupportMarker;
        private ObjectPartInfo m_CreateSupportMarkerFrom;
        [NonSerialized]
        private WeakReferenceT<Support> m_SupportThatIsCurrentlyFreeformedRef;
        [NonSerialized]
        private MaterialBlockBorderDummyTop _MaterialBlockBorderDummyTop;
        [NonSerialized]
        private ViewerObject m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway;
        private bool? m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAwayForceRefresh;
        [NonSerialized]
        private int _LoadingMaterialBlockUpdateVisualsLock;
        [NonSerialized]
        internal int _UpdateRendereEffectsHolderCount;
        [NonSerialized]
        internal int _DisableRenderEffectsHolder;
        [NonSerialized]
        private double? _RenderEffect_discrete_layers;
        private bool? _RenderEffect_EnableOnDesignOnNextUpdate;
        [NonSerialized]
        private bool? _ShowFeatureLineVisualizer;
        [NonSerialized]
        private System.Random _PlaceReconstructionRandom;
        [NonSerialized]
        public ViewerObject _optional_error_marker;
        [NonSerialized]
        public Func<Nesting, int, bool> RemoveReconstructionMaterialFromBlockCustomErrorHandler;
        [NonSerialized]
        private SurfaceVisualizationMode _SurfaceVisualizationMode;
        private MaterialBlock m_MaterialBlock;
        private MaterialBlock m_MaterialBlockBeforeFirstStampOut;
        private ViewerObject m_MaterialBlockSupportHolderArea;
        private DentalData.Scene m_scene;
        private double m_ScalingFactor;
        private string m_SaveFileName;
        [Obsolete]
        private double _MaterialEmptySpace;
        [Obsolete]
        private double _MaterialEmptySpaceForGingivaDesigns;

        #region Events, Written Status

        /// <summary>
        /// Uses a counter rather than a bool, so a start call (true) must be balanced by a stop
        /// call (false) to bring each reconstruction's TemporaryIgnoreMeshChangedEvent back to its
        /// earlier value. Interlocked keeps the counter consistent if other threads change it at
        /// the same time. Without reconstructions this does nothing.
        /// </summary>
        public void OnAsyncIsRunningChangedEvent(bool isRunning)
        {
            if (Reconstructions == null)
                return;

            foreach (Reconstruction rec in Reconstructions)
            {
                if (isRunning)
                    Interlocked.Increment(ref rec.TemporaryIgnoreMeshChangedEvent);
                else
                    Interlocked.Decrement(ref rec.TemporaryIgnoreMeshChangedEvent);
            }
        }

        /// <summary>
        /// Runs before an interactive move. For each clicked part it raises the mesh-changed
        /// suppression counter and deletes the axis, distance, height and part visualizers and the
        /// supports, so they are not updated while the part moves. Nesting_OnRegistrationEvent
        /// lowers the counter again, so the two calls must come in pairs.
        /// </summary>
        public void Nesting_PreRegistrationEvent(List<ViewerObject> movingPartsThatWereClickedOn)
        {
            if (movingPartsThatWereClickedOn == null)
                return;

            foreach (ViewerObject vo in movingPartsThatWereClickedOn)
            {
                // Exact type comparison, so other subclasses are skipped. A Stabilizer passes the
                // later as-cast only if it is a Reconstruction; otherwise rec is null and nothing
                // happens.
                if (vo.GetType() == typeof(Reconstruction) || vo.GetType() == typeof(Stabilizer))
                {
                    Reconstruction rec = vo as Reconstruction;
                    if (rec != null)
                    {
                        Interlocked.Increment(ref rec.TemporaryIgnoreMeshChangedEvent);
                        rec.DeleteAxisVisualizers();
                        rec.DeleteDistanceMarker();
                        rec.DeleteHeightVisualizer();
                        rec.DeletePartVisualizers();
                        rec.DeleteSupports();
                    }
                }
            }
        }

        /// <summary>
        /// Runs after the move ends. It enforces the machine axis restrictions for manual rotation,
        /// hands the move matrix, error and best-fit flag to the reconstruction, and rebuilds its
        /// supports. Only then does it lower the counter raised in Nesting_PreRegistrationEvent, so
        /// mesh changes made by these steps stay suppressed.
        /// </summary>
        public void Nesting_OnRegistrationEvent(List<ViewerObject> movingPartsThatWereClickedOn, Matrix4? currentMoveMatrix, double? error, bool? isBestFit)
        {
            if (movingPartsThatWereClickedOn == null)
                return;

            foreach (ViewerObject vo in movingPartsThatWereClickedOn)
            {
                if (vo.GetType() == typeof(Reconstruction) || vo.GetType() == typeof(Stabilizer))
                {
                    Reconstruction rec = vo as Reconstruction;
                    if (rec != null)
                    {
                        EnforceNestingAxisRestrictions(rec, true, ClampMachineAxisLimits.ManualRotation);
                        rec.OnRegistrationEvent(currentMoveMatrix, error, isBestFit);
                        CreateSupports(rec);
                        Interlocked.Decrement(ref rec.TemporaryIgnoreMeshChangedEvent);
                    }
                }
            }
        }

        /// <summary>
        /// True only when the configured crypto extension is non-empty and ends with "sdfa",
        /// ignoring case. For example ".SDFA" passes, while null, "" or ".sdf" give false.
        /// </summary>
        public static bool IsEncryptedNestingFileFormatAvailable
        {
            get
            {
                string ext = DentalData.Config.ApplicationSettings.NestingCryptoExtension;
                if (string.IsNullOrEmpty(ext))
                    return false;
                if (!ext.ToLowerInvariant().EndsWith("sdfa"))
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Overload that discards the date returned by the out-parameter version.
        /// </summary>
        public static bool IsFeatureEnabled(string featureName)
        {
            DateTime? dt;
            return IsFeatureEnabled(featureName, out dt);
        }

        /// <summary>
        /// dt is set to null first and then filled by the configuration check. A missing check
        /// delegate throws instead of returning false, so callers cannot mistake missing
        /// configuration for a disabled feature.
        /// </summary>
        public static bool IsFeatureEnabled(string featureName, out DateTime? dt)
        {
            dt = null;
            if (DentalData.Config.FeatureEnabledCheckDelegate == null)
                throw new Exception("NestingFeatureEnabledCheckDelegate");

            if (!DentalData.Config.IsFeatureEnabled(featureName, out dt))
                return false;
            return true;
        }

        [field: NonSerialized]
        public event OnNestingReconstructionHeightMayHaveChangedEventHandler OnNestingReconstructionHeightMayHaveChanged;

        /// <summary>
        /// Raised with the reconstruction whose height may have changed; the parameter name marks
        /// null as meaning all reconstructions. Does nothing when there are no subscribers.
        /// </summary>
        public void InvokeOnNestingReconstructionHeightMayHaveChanged(Reconstruction reconstructionOrNullForAll)
        {
            if (OnNestingReconstructionHeightMayHaveChanged != null)
                OnNestingReconstructionHeightMayHaveChanged(this, reconstructionOrNullForAll);
        }

        public void RaiseAddedOrRemovedSupportEvent(Support s, bool wasRemoved)
        {
            if (OnAddedOrRemovedSupport != null)
                OnAddedOrRemovedSupport(this, s, wasRemoved);
        }

        /// <summary>
        /// Raises the event only if the nesting was marked as written, because alwaysSendEvent is
        /// false.
        /// </summary>
        public void NestingInvalidateWrittenStatus()
        {
            NestingInvalidateWrittenStatus(false, false);
        }

        /// <summary>
        /// If the nesting was marked as written, this clears the flag and the CNC collision
        /// markers. Then, for every reconstruction that is not fixed in position, not in the CNC
        /// file and whose distance marker lives in stored curves, it drops the stored-curve marker.
        /// In the freeform case, rebuilding is only scheduled. Otherwise the marker is rebuilt at
        /// once, but only if it had been generated from stored curves. The event fires when the
        /// status changed or when the caller forces it.
        /// </summary>
        public void NestingInvalidateWrittenStatus(bool alwaysSendEvent, bool isFreeformSituationWhereNotTooMuchTimeShallBeSpendNow = false)
        {
            if (m_NestingWasWritten)
            {
                m_NestingWasWritten = false;
                if (_CNCCollisionMarkers != null)
                    ClearCNCCollisionMarkers();

                foreach (Reconstruction rec in Reconstructions)
                {
                    if (rec.IsPositionFixed)
                        continue;

                    if (!rec.IsInCNCFile.GetValueOrDefault(false) && rec._IsDistanceMarkerInStoredCurves())
                    {
                        // Read before the deletion call, so the decision to rebuild uses the state
                        // from before the marker was removed.
                        bool wasGeneratedFromStoredCurves = rec.IsDistanceMarkerIsGeneratedFromStoredCurves;
                        if (isFreeformSituationWhereNotTooMuchTimeShallBeSpendNow)
                        {
                            rec._DeleteDistanceMarkerIsGeneratedFromStoredCurves(true);
                            rec.UpdateDistanceMarkerStateForceUpdateSoon(false);
                        }
                        else
                        {
                            rec._DeleteDistanceMarkerIsGeneratedFromStoredCurves(false);
                            if (wasGeneratedFromStoredCurves)
                                rec.UpdateDistanceMarkerState(true);
                        }
                    }
                }
                // A real change of status always notifies subscribers, even when the caller passed
                // false.
                alwaysSendEvent = true;
            }

            if (alwaysSendEvent && OnNestingInvalidateWrittenStatus != null)
                OnNestingInvalidateWrittenStatus(this);
        }

        /// <summary>
        /// Records the file's current last-write time, then its name, then sets the flag. If the
        /// file does not exist, nothing changes, and the problem is reported only under an attached
        /// debugger. If File.GetLastWriteTime throws, the catch reports it as non-fatal before any
        /// field has been changed.
        /// </summary>
        public void NestingForceActivateWrittenStatus(string fileNameWritten)
        {
            try
            {
                if (!File.Exists(fileNameWritten))
                {
                    if (Debugger.IsAttached)
                        DentalConfig.ErrorReporting.HandleException(new Exception("Invalid call to force activate written status"), true);
                    return;
                }
                m_NestingWasWrittenFileDate = File.GetLastWriteTime(fileNameWritten);
                m_NestingWasWrittenFileName = fileNameWritten;
                m_NestingWasWritten = true;
            }
            catch (Exception ex)
            {
                DentalConfig.ErrorReporting.HandleException(ex, false);
            }
        }

        public string NestingWasWrittenFileName
        {
            get { return m_NestingWasWrittenFileName; }
        }

        public DateTime NestingWasWrittenFileDate
        {
            get { return m_NestingWasWrittenFileDate; }
        }

        /// <summary>
        /// The flag alone is not enough: the recorded file must still exist with the same
        /// last-write time. Saving that file again later, or deleting it, turns this false.
        /// </summary>
        public bool NestingWasWritten
        {
            get { return m_NestingWasWritten && NestingWasWrittenToThatFile(NestingWasWrittenFileName); }
        }

        /// <summary>
        /// Raw flag without any file check. It is wrapped in a nullable bool but never holds null.
        /// </summary>
        public bool? NestingWasWrittenFlagOnly
        {
            get { return m_NestingWasWritten; }
        }

        /// <summary>
        /// Short-circuit chain: flag set, name non-empty, file exists, path equal to the recorded
        /// one, and the recorded file's last-write time unchanged. Example: recorded at time T, the
        /// file later rewritten at T2, the times differ, so the result is false. Any IO exception
        /// along the chain also gives false.
        /// </summary>
        public bool NestingWasWrittenToThatFile(string FileName)
        {
            try
            {
                return m_NestingWasWritten
                    && FileName != null
                    && FileName != ""
                    && File.Exists(FileName)
                    && ArePathsEqual(FileName, NestingWasWrittenFileName)
                    && File.GetLastWriteTime(NestingWasWrittenFileName) == NestingWasWrittenFileDate;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool IsTemporaryHiddenNesting
        {
            get
            {
                if (!_NestingDisplayAllowed)
                    return true;
                return _IsTemporaryHiddenNesting;
            }
        }

        public bool? IsTemporaryHiddenNestingButForRemoteControl
        {
            get { return _IsTemporaryHiddenNestingButForRemoteControl; }
            set { _IsTemporaryHiddenNestingButForRemoteControl = value; }
        }

        public int AcquireNextValidSupportID()
        {
            // Post-increment, so the first call returns 1, the next 2, and so on.
            return m_NextValidSupportID++;
        }

        /// <summary>
        /// Creates an empty backing list on first access and returns a copy of it, so callers that
        /// add to or remove from the result do not change the nesting's colliders.
        /// </summary>
        public List<NestingCollisionObject> CollisionObjects
        {
            get
            {
                if (m_CollisionObjects == null)
                    m_CollisionObjects = new List<NestingCollisionObject>();
                return new List<NestingCollisionObject>(m_CollisionObjects);
            }
        }

        #endregion

        #region Merge Collision Objects

        /// <summary>
        /// Lazily merges the colliders into one mesh. An empty cached mesh is discarded first.
        /// Sources are the collision objects with triangles, minus those whose
        /// NestingCollisionObjectType is above zero when the material disables holder collision
        /// checks. The support holder area is added only when those checks stay enabled, and only
        /// if at least one collision object exists. The merged object is kept out of the viewer and
        /// out of serialization. Every get that returns an object re-applies its transform,
        /// initializes accelerators and sets its name.
        /// </summary>
        public NestingCollisionObject CollisionObjectsMerged
        {
            get
            {
                if (_CollisionObjectsMerged != null && _CollisionObjectsMerged.TriangleCount == 0)
                {
                    _CollisionObjectsMerged = null;
                }

                if (_CollisionObjectsMerged != null)
                {
                    return _CollisionObjectsMerged;
                }

                if (null != m_CollisionObjects && m_CollisionObjects.Count > 0)
                {
                    var materialBlockDescriptor = this.MaterialBlock?.MaterialDescriptorInstance;
                    bool disableHolderCollisionChecks = (materialBlockDescriptor != null && materialBlockDescriptor.DisableHolderCollisionChecks);

                    List<ViewerObject> collidersSourcesForMerging = new List<ViewerObject>();
                    foreach (NestingCollisionObject c in m_CollisionObjects)
                    {
                        if (c != null && c.TriangleCount != 0)
                        {
                            if (disableHolderCollisionChecks)
                            {
                                // A positive NestingCollisionObjectType value is what these holder
                                // checks filter on; zero or missing values are kept.
                                if (c.GetMeshData_Int("NestingCollisionObjectType") > 0)
                                    continue;
                            }
                            collidersSourcesForMerging.Add(c);
                        }
                    }

                    if (m_MaterialBlockSupportHolderArea != null && disableHolderCollisionChecks == false)
                    {
                        collidersSourcesForMerging.Add(m_MaterialBlockSupportHolderArea);
                    }

                    if (collidersSourcesForMerging.Count > 0)
                    {
                        _CollisionObjectsMerged = new NestingCollisionObject(this);
                        _CollisionObjectsMerged.IsAddedToViewer = false;
                        _CollisionObjectsMerged.ApplyTransformationToMesh();

                        _CollisionObjectsMerged.SetMeshByMerging(collidersSourcesForMerging, true);

                        // The merged mesh is derived data, rebuilt from m_CollisionObjects on
                        // demand, so it is not saved.
                        _CollisionObjectsMerged.SerializationDisabled = true;
                    }
                }

                if (_CollisionObjectsMerged != null)
                {
                    _CollisionObjectsMerged.ApplyTransformationToMesh();
                    _CollisionObjectsMerged.InitMeshAccelerators();
                    _CollisionObjectsMerged.NameShort = "NestingCollider_Merged";
                    _CollisionObjectsMerged.__SaveToDebugFile("nestingCollisionObjectsMerged.eoff");
                }

                return _CollisionObjectsMerged;
            }
        }

        /// <summary>
        /// Disposes every collider-related object and sets each reference to null: the CNC markers,
        /// error marker, merged cache, each collision object, the snap targets, the transponder
        /// collider and the trimmed allowed-area object. Afterwards CollisionObjects yields an
        /// empty list and CollisionObjectsMerged returns null until new colliders exist.
        /// </summary>
        private void UnloadCollisionObjects()
        {
            this.ClearCNCCollisionMarkers();

            if (this._optional_error_marker != null)
            {
                this._optional_error_marker.Dispose();
                this._optional_error_marker = null;
            }

            if (_CollisionObjectsMerged != null)
            {
                _CollisionObjectsMerged.Dispose();
                _CollisionObjectsMerged = null;
            }

            if (m_CollisionObjects != null)
            {
                foreach (NestingCollisionObject m in m_CollisionObjects)
                {
                    m.Dispose();
                }
                m_CollisionObjects = null;
            }
            if (m_SnapCollisionBorderTarget != null)
            {
                m_SnapCollisionBorderTarget.Dispose();
                m_SnapCollisionBorderTarget = null;
            }
            if (m_StampOutSnappingTargets != null)
            {
                foreach (ViewerObject vo in m_StampOutSnappingTargets)
                {
                    vo.Dispose();
                }
                m_StampOutSnappingTargets = null;
            }
            if (_TransponderCollider != null)
            {
                _TransponderCollider.Dispose();
                _TransponderCollider = null;
            }

            if (m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway != null)
            {
                m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.Dispose();
                m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway = null;
            }
        }

        #endregion

        #region Misc Getters, Setters

        /// <summary>
        /// Clamps an axis relative to a given frame instead of world Z. The frame axes become a
        /// matrix; if it is the identity, the world-frame overload is used directly. Otherwise the
        /// axis is transformed with the matrix, clamped around local Z and mapped back with the
        /// inverse. NaN or zero results are returned without mapping back.
        /// </summary>
        public static Vec3 ClampAxisToAxisZ(Vec3 avgAxis, double angALimit, double angBLimit,
            Vec3 AxisX,
            Vec3 AxisY,
            Vec3 AxisZ)
        {
            Matrix4 mat = Matrix4.TransformationFromCoordinateSystem(
                AxisX, // x
                AxisY, // y
                AxisZ // z
                );

            if (mat.isAlmostEqual(Matrix4.Identity))
                return ClampAxisToAxisZ(avgAxis, angALimit, angBLimit);

            var matInv = mat.Inverse();
            Vec3 tmp = mat.MultDirMatrix(avgAxis);
            Vec3 ret = ClampAxisToAxisZ(tmp, angALimit, angBLimit);
            if (ret.isNaN_Or_Infinity || ret.isZeroVector)
                return ret;
            return matInv.MultDirMatrix(ret);
        }

        /// <summary>
        /// Tilts the axis toward Z until its X and Y components fit the limits, which are used as
        /// radians since they go through Math.Sin. NaN or zero input is returned unchanged, and
        /// negative limits count as zero. Example with both limits 0.5 and axis (0.8, 0, 0.6): val
        /// = sin(0.5 - 0.00698) ≈ 0.4733, so x becomes 0.4733 and z = sqrt(1 - 0.224) ≈ 0.881. The
        /// result is about (0.473, 0, 0.881), a tilt of roughly 28°.
        /// </summary>
        public static Vec3 ClampAxisToAxisZ(Vec3 avgAxis, double angALimit, double angBLimit)
        {
            if (avgAxis.isNaN_Or_Infinity || avgAxis.isZeroVector)
                return avgAxis;

            if (angALimit < 0)
                angALimit = 0;
            if (angBLimit < 0)
                angBLimit = 0;

            double angLimit = Math.Max(angALimit, angBLimit);

            // Raising z to at least 0.1 before normalizing keeps the axis in the upper half-space,
            // so an input such as (1, 0, -1) becomes (1, 0, 0.1) normalized.
            avgAxis.z = Math.Max(avgAxis.z, 0.1);
            avgAxis.Normalize();

            // When both limits are essentially zero, no tilt is allowed, so the result is exactly
            // world Z.
            if (angLimit <= 0.0001)
            {
                return Vec3.AxisZ;
            }

            double EPS = 0.01;
            // Still needed after the step above: (100, 0, 0.1) normalizes to z ≈ 0.001, which is
            // then raised to 0.01 and normalized again.
            if (Math.Abs(avgAxis.z) < EPS)
            {
                avgAxis.z = EPS * (avgAxis.z < 0 ? -1 : 1);
                avgAxis.Normalize();
            }

            // NOTE : angle A := rotation around X-Axis
            // NOTE : angle B := rotation around Y-Axis
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 2; j++)
                {

                    double sign = Math.Sign(avgAxis[j]);
                    
                    // WARNING: angles need to swap here !!!
                    double ang = j == 0 ? angBLimit : angALimit;

                    var diff = 0.4 / 180 * Math.PI; // 0.4 in rad
                    var sinDiff = Math.Sin(diff); // sin(small_angle) == small_angle

                    // The limit shrinks by sin(0.4°), about 0.00698 rad, so the clamped axis stays
                    // slightly inside the allowed cone. The sign of the current component is
                    // applied, so the comparison below uses magnitudes.
                    double val = Math.Sin(Math.Max(ang - sinDiff, 0)) * sign;

                    // A limit this small means no tilt on this axis, so the component is zeroed
                    // and the vector normalized again.
                    if (Math.Abs(val) <= 0.001)
                    {
                        if (avgAxis[j] != 0)
                        {
                            avgAxis[j] = 0;
                            avgAxis.Normalize();
                        }
                        continue;
                    }


                    // Only components beyond the limit are changed. The component is cut to the
                    // limit's magnitude with its own sign. Unit length is then restored by
                    // recomputing z from x and y, which keeps the clamped x and y as they are, not
                    // by plain normalizing.
                    if (Math.Abs(avgAxis[j]) > Math.Abs(val))
                    {
                        avgAxis[j] = Math.Abs(val) * Math.Sign(avgAxis[j]);

                        var avgAxisLength = avgAxis.Length;
                        if (avgAxisLength > 1.0)
                        {
                            avgAxis.Normalize();
                        }
                        else if (1.0 - avgAxisLength > 0)
                        {
                            avgAxis.z = Math.Sqrt(Math.Max(1 - avgAxis.x * avgAxis.x - avgAxis.y * avgAxis.y, 0)) * Math.Sign(avgAxis.z);
                            avgAxis.Normalize();
                        }
                        else
                        {
                            avgAxis.Normalize();
                        }
                    }
                }
            }
            return avgAxis;
        }

        /// <summary>
        /// Stamp-out always works along world Z, whatever the machine axes are.
        /// </summary>
        public Vec3 StampOutAxisZ
        {
            get
            {
                return Vec3.AxisZ;
            }
        }

        /// <summary>
        /// In premill abutment mode with a machine descriptor, the occlusal axis and the premill
        /// type come from the machine descriptor. A material descriptor with its own premill type
        /// overrides the type, and also the axis if it sets one. A negative type value flips the
        /// axis. If that axis is zero or NaN, or outside premill mode, the material descriptor's
        /// MachineAxisZ is used, and world Z is the last fallback. Every non-default result is
        /// normalized.
        /// </summary>
        public Vec3 MachineAxisZ
        {
            get
            {
                // 3.9.2.0 premilled abutment support
                if (this.InPremillAbutmentMode && this.CurrentMachineDescriptor != null)
                {
                    var frac = this.CurrentMachineDescriptor.PremillAbutmentType;
                    Vec3 axisOcclusal = this.CurrentMachineDescriptor.PremillAbutment_AxisOcclusal.GetValueOrDefault(Vec3.Zero);

                    if (this.m_MaterialBlock != null)
                    {
                        var mdec = this.m_MaterialBlock.MaterialDescriptorInstance;

                        if (mdec != null)
                        {
                            if (mdec.PremillAbutmentType is not null)
                            {
                                frac = mdec.PremillAbutmentType.Value;

                                if (mdec.PremillAbutment_AxisOcclusal is not null)
                                {
                                    axisOcclusal = mdec.PremillAbutment_AxisOcclusal.Value;
                                }
                            }
                        }
                    }

                    if (!axisOcclusal.isNaN_Or_Infinity && !axisOcclusal.isZeroVector)
                    {
                        // Only the sign of the premill type is used here, as a ±1 factor on the
                        // occlusal axis.
                        int f = frac < 0 ? -1 : 1;

                        return (axisOcclusal.GetNormalized() * f);
                    }
                }

                if (this.m_MaterialBlock != null)
                {
                    var mdec = this.m_MaterialBlock.MaterialDescriptorInstance;
                    if (mdec != null)
                    {
                        Vec3 val = mdec.MachineAxisZ.GetValueOrDefault(Vec3.Zero);
                        if (val.isNaN_Or_Infinity == false && val.isZeroVector == false)
                        {
                            return val.GetNormalized();
                        }
                    }
                }
                return Vec3.AxisZ;
            }
        }

        /// <summary>
        /// Premill mode uses the asymmetric axis, from the machine descriptor or overridden by the
        /// material descriptor, projected into the plane perpendicular to MachineAxisZ; without a
        /// usable asymmetric axis, that plane's first basis vector is used. Otherwise the material
        /// descriptor's X is projected onto the plane normal to MachineAxisZ, so the result is
        /// always perpendicular to Z.
        /// </summary>
        public Vec3 MachineAxisX
        {
            get
            {
                // 3.9.2.0 premilled abutment support
                if (this.InPremillAbutmentMode && this.CurrentMachineDescriptor != null)
                {
                    Vec3 axisZ = MachineAxisZ.GetNormalized();
                    Vec3 asymAxis = this.CurrentMachineDescriptor.PremillAbutment_AxisAsymmetric.GetValueOrDefault(Vec3.Zero);

                    if (this.m_MaterialBlock != null)
                    {
                        var mdec = this.m_MaterialBlock.MaterialDescriptorInstance;

                        if (mdec != null)
                        {
                            if (mdec.PremillAbutmentType is not null)
                            {
                                if (mdec.PremillAbutment_AxisAsymmetric is not null)
                                {
                                    asymAxis = mdec.PremillAbutment_AxisAsymmetric.Value;
                                }
                            }
                        }
                    }

                    if (!asymAxis.isNaN_Or_Infinity && !asymAxis.isZeroVector)
                    {
                        CPlane plane = new CPlane(axisZ, 0);
                        Vec3 val2 = plane.projectVector(asymAxis);
                        return val2.GetNormalized();
                    }
                    else
                    {
                        CPlane plane = new CPlane(axisZ, 0);
                        return plane.BasisVector0;
                    }
                }

                if (this.m_MaterialBlock != null)
                {
                    var mdec = this.m_MaterialBlock.MaterialDescriptorInstance;
                    if (mdec != null)
                    {
                        Vec3 val = mdec.MachineAxisX.GetValueOrDefault(Vec3.Zero);
                        if (val.isNaN_Or_Infinity == false && val.isZeroVector == false)
                        {
                            Vec3 vtmp = MachineAxisZ;
                            val = val.ProjectThisVectorOnPlaneWithGivenNormal(vtmp);

                            double len = 0;
                            val = val.GetNormalized(out len);
                            // A projected length of at most 0.001 means the configured X is nearly
                            // parallel to Z and cannot define a direction, so a configuration
                            // exception is thrown.
                            if (double.IsNaN(len) || len <= 1e-3)
                                throw new DentalNestingConfigurationException("MachineAxisX vs. MachineAxisZ is wrong for mdec=" + mdec.MaterialDescriptor + " with holder=" + mdec.HolderConfigurationName);

                            return val;
                        }
                    }
                }
                return Vec3.AxisX;
            }
        }

        /// <summary>
        /// In premill mode this is Z cross X, normalized, completing a right-handed frame with the
        /// other two getters; this path does not check for a machine descriptor itself. Otherwise
        /// the material descriptor's Y is projected onto the plane normal to MachineAxisZ and
        /// checked for length the same way as X. World Y is the fallback.
        /// </summary>
        public Vec3 MachineAxisY
        {
            get
            {
                // 3.9.2.0 premilled abutment support
                if (this.InPremillAbutmentMode)
                {
                    Vec3 axisZ = MachineAxisZ;
                    axisZ = axisZ.Cross(MachineAxisX);
                    return axisZ.GetNormalized();
                }

                if (this.m_MaterialBlock != null)
                {
                    var mdec = this.m_MaterialBlock.MaterialDescriptorInstance;
                    if (mdec != null)
                    {
                        Vec3 val = mdec.MachineAxisY.GetValueOrDefault(Vec3.Zero);
                        if (val.isNaN_Or_Infinity == false && val.isZeroVector == false)
                        {
                            Vec3 vtmp = MachineAxisZ;
                            val = val.ProjectThisVectorOnPlaneWithGivenNormal(vtmp);

                            double len = 0;
                            val = val.GetNormalized(out len);
                            if (double.IsNaN(len) || len <= 1e-3)
                                throw new DentalNestingConfigurationException("MachineAxisX vs. MachineAxisZ is wrong for mdec=" + mdec.MaterialDescriptor + " with holder=" + mdec.HolderConfigurationName);

                            return val;
                        }
                    }
                }
                return Vec3.AxisY;
            }
        }

        #endregion

        #region kieferanpassung 3.009 code
        /// <summary>
        /// Limits the given machine angle by the machine descriptor, the material descriptor
        /// and the material block slot. A null selector takes the smaller result of A and B.
        /// </summary>
        public double LimitMachineAngleByMaterialParameters(double Angle, bool? A_or_B_or_Both)
        {
            // NaN and infinite angles pass through unchanged. A negative angle triggers an
            // assertion and is returned as is, and zero needs no limiting. The machine
            // descriptor's limit, the material descriptor's limit and the slot's limit are then
            // applied in turn with Math.Min, so all of them must share the angle's unit. Example:
            // angle 30, machine A 25, material A unset, slot A 20 gives 20.
            if (double.IsNaN(Angle) || double.IsInfinity(Angle))
                return Angle;

            if (Angle < 0)
            {
                Trace.Assert(Angle >= 0, "LimitMachineAngleByMaterialParameters was called with negative angle!");
                return Angle;
            }
            else if (Angle == 0)
            {
                return Angle;
            }

            if (A_or_B_or_Both == null)
            {
                return Math.Min(
                    LimitMachineAngleByMaterialParameters(Angle, true),
                    LimitMachineAngleByMaterialParameters(Angle, false)
                    );
            }

            bool isA = A_or_B_or_Both.Value;
            if (this.CurrentMachineDescriptor != null)
            {
                var mdescMaxAngle = isA ? this.CurrentMachineDescriptor.MachineAngleA : this.CurrentMachineDescriptor.MachineAngleB;
                Angle = Math.Min(Angle, mdescMaxAngle);
            }

            if (this.MaterialBlock != null && this.MaterialBlock.MaterialDescriptorInstance != null)
            {
                var materialMaxAngle = isA ? MaterialBlock.MaterialDescriptorInstance.MaxMachineAngleA : MaterialBlock.MaterialDescriptorInstance.MaxMachineAngleB;
                // A null material limit counts as int.MaxValue, which means unset, so only values
                // between zero and int.MaxValue actually limit the angle.
                if (materialMaxAngle.GetValueOrDefault(int.MaxValue) < int.MaxValue && materialMaxAngle.GetValueOrDefault(int.MaxValue) >= 0)
                {
                    Angle = Math.Min(Angle, materialMaxAngle.Value);
                }
            }
            if (this.MaterialBlock != null && this.MaterialBlock.MaterialBlockSlot != null)
            {
                var materialMaxAngle = isA ? this.MaterialBlock.MaterialBlockSlot.MaxMachineAngleA : this.MaterialBlock.MaterialBlockSlot.MaxMachineAngleB;
                // The slot uses the same convention: int.MaxValue or negative values leave the
                // angle unchanged.
                if (materialMaxAngle < int.MaxValue && materialMaxAngle >= 0)
                {
                    Angle = Math.Min(Angle, materialMaxAngle);
                }
            }

            return Angle;
        }
        /// <summary>
        /// Fixed-axis wrapper: true selects the A limits.
        /// </summary>
        public double LimitMachineAngleByMaterialParametersA(double Angle)
        {
            return this.LimitMachineAngleByMaterialParameters(Angle, true);
        }
        /// <summary>
        /// Fixed-axis wrapper: false selects the B limits.
        /// </summary>
        public double LimitMachineAngleByMaterialParametersB(double Angle)
        {
            return this.LimitMachineAngleByMaterialParameters(Angle, false);
        }

        #endregion
    }
}
