/*
 * Tracks whether the nesting has been written to a machine file, builds one merged collision mesh
 * from the nesting's collision objects, derives the machine axes and angle limits from the machine
 * descriptor and the material block, and handles moves made through registration. The written
 * state has three parts: a flag, a file name and that file's last-write time.
 * NestingForceActivateWrittenStatus sets them, NestingInvalidateWrittenStatus clears them, and
 * NestingWasWrittenToThatFile compares them with the file on disk. The merged collider is cached
 * and is rebuilt from m_CollisionObjects and the holder area only after the cache is dropped, for
 * example by UnloadCollisionObjects. Nesting_PreRegistrationEvent and Nesting_OnRegistrationEvent
 * must be called as a pair on the same list, because the first raises a per-reconstruction ignore
 * counter that only the second lowers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using DentalBaseDotNet;
using DentalData;

namespace DentalNesting
{
    [Serializable]
    public partial class Nesting : IDisposable, INesting
    {
        [NonSerialized]
        public OnRemoveReconstructionFromBlockUnrevertableDoneEventHandler OnRemoveReconstructionFromBlockUnrevertableDone;

        [NonSerialized]
        public NestingOnAddedOrRemovedSupportEvent OnAddedOrRemovedSupport;

        /// <summary>
        /// The field: target puts NonSerialized on the compiler-generated backing field, so
        /// subscribers are not serialized with the nesting.
        /// </summary>
        [field: NonSerialized]
        public event OnNestingReconstructionHeightMayHaveChangedEventHandler OnNestingReconstructionHeightMayHaveChanged;
        /// <summary>
        /// Passes the reconstruction through to subscribers unchanged, null included, and does
        /// nothing when no handler is attached.
        /// </summary>
        public void InvokeOnNestingReconstructionHeightMayHaveChanged(Reconstruction reconstructionOrNullForAll)
        {
            if (OnNestingReconstructionHeightMayHaveChanged != null)
                OnNestingReconstructionHeightMayHaveChanged(this, reconstructionOrNullForAll);
        }

        /// <summary>
        /// Forwards the support and the wasRemoved flag to the handler; with no handler attached
        /// the call has no effect.
        /// </summary>
        public void RaiseAddedOrRemovedSupportEvent(Support s, bool wasRemoved)
        {
            if (OnAddedOrRemovedSupport != null)
            {
                OnAddedOrRemovedSupport(this, s, wasRemoved);
            }
        }

        /// <summary>
        /// Invalidate the information that the nesting was already written/deleted!
        /// </summary>
        [NonSerialized]
        public OnNestingInvalidateWrittenStatusEventHandler OnNestingInvalidateWrittenStatus;
        /// <summary>
        /// Invalidate the information that the nesting was already written/deleted!
        /// </summary>
        public void NestingInvalidateWrittenStatus()
        {
            // Default form: the event fires only if the written flag was actually set, and no
            // freeform shortcut is taken.
            NestingInvalidateWrittenStatus(false, false);
        }

        /// <summary>
        /// Does the real work only while m_NestingWasWritten is true. It clears the flag and the
        /// CNC collision markers, then refreshes the distance markers of each movable
        /// reconstruction that is not in a CNC file and whose marker is in the stored-curves state.
        /// It then forces the event. A second call therefore finds the flag false and raises the
        /// event only if alwaysSendEvent is true.
        /// </summary>
        public void NestingInvalidateWrittenStatus(bool alwaysSendEvent, bool isFreeformSituationWhereNotTooMuchTimeShallBeSpendNow = false)
        {
            if (m_NestingWasWritten)
            {
                m_NestingWasWritten = false;

                // Cleared only when the marker list exists; these markers belong to the written
                // state that is being discarded here.
                if (_CNCCollisionMarkers != null)
                    ClearCNCCollisionMarkers();

                foreach (var r in Reconstructions)
                {
                    if (r.IsPositionFixed)
                    {// do nothing for fixes parts - they might be e.g. the adjacent teeth to the restoration!
                        continue;
                    }

                    // NestingInvalidateWrittenStatus explanation:
                    // 1) Never change distance-marker settings when the job was sent to the machine (=> "IsInCNCFile==true")!
                    // 2) Always change the distance-marker settings of all parts that were not sent to machine
                    //    a) in freeform mode, when freeform backend is active and user drags restoration - distance-marker-curves-state must be directly updated, as otherwise operation would be way too slow!
                    //    b) in normal CAM operation mode: on marginal or other project data changes which affected the stored-curves state
                    //        -> here the marker does not need to and shall not be updated immediately as it takes some time!
                    if (!r.IsInCNCFile.GetValueOrDefault(false) && r._IsDistanceMarkerInStoredCurves())
                    {// the distance marker was in stored curves state -> we have to update it as the state is invalided here
                        // Read before the delete call so that the decision below uses the marker
                        // state from before the deletion.
                        var oldIsDistanceMarkerIsGeneratedFromStoredCurves = r.IsDistanceMarkerIsGeneratedFromStoredCurves;

                        // Freeform path: the marker is only removed (even in the temporary
                        // stored-curves state) and its rebuild is left to the timer-driven update,
                        // which keeps dragging responsive.
                        if (isFreeformSituationWhereNotTooMuchTimeShallBeSpendNow == true)
                        {
                            // Just delete the distance marker visualizer - do not create a new one as it is expensive!!
                            // => just delete this drawn temporary distance marker
                            r._DeleteDistanceMarkerIsGeneratedFromStoredCurves( deleteEvenIfTemporaryStoredCurvesStateIsOn:true );
                            // ...in addition, execute actual marker update later as scheduled by timer...
                            r.UpdateDistanceMarkerStateForceUpdateSoon(false);
                        }
                        else
                        {// Try to update distance-marker immediately if it was in stored curves state...
                            // Normal path: delete without touching the temporary stored-curves
                            // state, then rebuild at once, but only if the marker had been
                            // generated from stored curves.
                            r._DeleteDistanceMarkerIsGeneratedFromStoredCurves(deleteEvenIfTemporaryStoredCurvesStateIsOn: false);

                            // If it was in stored-curves the distance marker must be updated here immediately to reflect actual state!
                            if (oldIsDistanceMarkerIsGeneratedFromStoredCurves == true)
                                r.UpdateDistanceMarkerState(true);
                        }
                    }
                }
                // The written state has just changed, so listeners are told no matter what the
                // caller passed.
                alwaysSendEvent = true;
            }

            if (alwaysSendEvent)
            {
                if (OnNestingInvalidateWrittenStatus != null)
                    OnNestingInvalidateWrittenStatus(this);
            }
        }

        /// <summary>
        /// Might be used directly after actual write operation to restore the write-state e.g. after nesting was stamped out to a machine file!
        /// (Works only when user did not write it to another file directly afterwards!)
        /// (Also works only when user do not undo the action that should have caused the "written state" to become "unwritten" again!)
        /// </summary>
        public void NestingForceActivateWrittenStatus(string fileNameWritten)
        {
            try
            {
                // Precondition: the file must exist. Otherwise nothing is recorded, and the bad
                // call is reported only while a debugger is attached.
                if (!File.Exists(fileNameWritten))
                {
                    if (Debugger.IsAttached)
                    {
                        DentalConfig.ErrorReporting.HandleException(new Exception("Invalid call to force activate written status"), true);
                    }
                    return;
                }
                // The timestamp is kept so that NestingWasWrittenToThatFile can later detect that
                // the file was changed afterwards. The flag is set last, so a failure while
                // reading the time leaves the earlier state unchanged.
                m_NestingWasWrittenFileDate = File.GetLastWriteTime(fileNameWritten);
                m_NestingWasWrittenFileName = fileNameWritten;
                m_NestingWasWritten = true;
            }
            catch (Exception e)
            {
                // IO failures such as denied access are reported as non-fatal and leave the
                // written flag as it was.
                DentalConfig.ErrorReporting.HandleException(e, false);
            }
        }

        private string m_NestingWasWrittenFileName;
        private DateTime m_NestingWasWrittenFileDate;
        private bool m_NestingWasWritten;
        public string NestingWasWrittenFileName
        { get { return m_NestingWasWrittenFileName; } }
        public DateTime NestingWasWrittenFileDate
        { get { return m_NestingWasWrittenFileDate; } }
        /// <summary>
        /// True only if the flag is set and the recorded file still exists with an unchanged
        /// last-write time, checked on every read.
        /// </summary>
        public bool NestingWasWritten
        { get { return m_NestingWasWritten && NestingWasWrittenToThatFile(NestingWasWrittenFileName); } }
        /// <summary>
        /// The raw flag without any file check; although typed as nullable, it never returns null.
        /// </summary>
        public bool? NestingWasWrittenFlagOnly
        { get { return m_NestingWasWritten; } }
        /// <summary>
        /// True only if all of these hold: the flag is set, FileName is non-empty, the file exists,
        /// the path matches the recorded one by ArePathsEqual, and the recorded file's last-write
        /// time still equals the stored one. For example, if another program rewrites that file
        /// later, its timestamp changes and the result becomes false. Any exception, for instance
        /// from file access, yields false.
        /// </summary>
        public bool NestingWasWrittenToThatFile(string FileName)
        {
            try
            {
                return m_NestingWasWritten && FileName != null && FileName != "" && File.Exists(FileName)
                    && ArePathsEqual(FileName, this.NestingWasWrittenFileName)
                    && File.GetLastWriteTime(this.NestingWasWrittenFileName) == this.NestingWasWrittenFileDate;
            }
            catch (Exception)
            {
                return false;
            }
        }

        [NonSerialized]
        public NestingDeleteCNCFileDelegate NestingDeleteCNCFileDelegate;

        [NonSerialized]
        public NestingRunProductionDelegate NestingRunProductionDelegate;

        [NonSerialized]
        public NestingTriggerMaterialBlockLibraryUpdateDelegate NestingTriggerMaterialBlockLibraryUpdateDelegate;

        [NonSerialized]
        public bool TemporaryDisableSceneMouseDownMoveAndUpEvents = false;


        [NonSerialized]
        private bool _IsTemporaryHiddenNesting;
        [NonSerialized]
        private bool? _IsTemporaryHiddenNestingButForRemoteControl;

        /// <summary>
        /// The static _NestingDisplayAllowed takes precedence: while it is false, every nesting
        /// reports itself as hidden, whatever its own flag says.
        /// </summary>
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

        /// <summary>
        /// True only if the configured extension is non-empty and ends with "sdfa", compared
        /// case-insensitively. For example, ".SDFA" counts and ".sdf" does not.
        /// </summary>
        public static bool IsEncryptedNestingFileFormatAvailable
        {
            get
            {
                string ext = Config.ApplicationSettings.NestingCryptoExtension;
                if (string.IsNullOrEmpty(ext))
                {
                    return false;
                }
                if (!ext.ToLowerInvariant().EndsWith("sdfa"))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Convenience overload that drops the date returned by the full check.
        /// </summary>
        public static bool IsFeatureEnabled(string featureName)
        {
            DateTime? dt = null;
            return IsFeatureEnabled(featureName, out dt);
        }
        /// <summary>
        /// Throws if no feature check delegate is configured. Otherwise it returns
        /// Config.IsFeatureEnabled's result, and dt receives that call's out value.
        /// </summary>
        public static bool IsFeatureEnabled(string featureName, out DateTime? dt)
        {
            dt = null;
            if (Config.FeatureEnabledCheckDelegate == null)
                throw new Exception("NestingFeatureEnabledCheckDelegate");
            if (!Config.IsFeatureEnabled(featureName, out dt))
                return false;
            return true;
        }

        /// <summary>
        /// This counter is serialized with the nesting, so support IDs continue after a reload. The
        /// post-increment hands out 0, 1, 2 and so on, and is not synchronized between threads.
        /// </summary>
        private int m_NextValidSupportID = 0;
        public int AcquireNextValidSupportID()
        {
            return m_NextValidSupportID++;
        }
        private List<NestingCollisionObject> m_CollisionObjects;
        /// <summary>
        /// Creates the backing list on first use and returns a shallow copy. Adding to or removing
        /// from the returned list does not change the nesting, but the contained objects are
        /// shared.
        /// </summary>
        public List<NestingCollisionObject> CollisionObjects
        {
            get
            {
                if (m_CollisionObjects == null)
                    m_CollisionObjects = new List<NestingCollisionObject>();
                return new List<NestingCollisionObject>(m_CollisionObjects);// return a copy to avoid thread collisions - such collisions could be caused when the implementation changes this array while it is used here for some checks!
            }
        }
        [NonSerialized]
        private List<ViewerObject> m_StampOutSnappingTargets;
        [NonSerialized]
        private ViewerObject m_SnapCollisionBorderTarget;

        [NonSerialized]
        private NestingCollisionObject _CollisionObjectsMerged;
        /// <summary>
        /// Returns the cached merged collider unless the cache is null or has zero triangles.
        /// Otherwise it merges every non-null, non-empty collision object plus the support holder
        /// area. Objects whose mesh value "NestingCollisionObjectType" is above 0, and the holder
        /// area, are left out when the material descriptor disables holder collision checks. The
        /// result stays null when nothing qualifies, for example when m_CollisionObjects is null or
        /// empty.
        /// </summary>
        public NestingCollisionObject CollisionObjectsMerged
        {
            get
            {
                if (_CollisionObjectsMerged != null && _CollisionObjectsMerged.TriangleCount == 0)
                    _CollisionObjectsMerged = null;
                if (_CollisionObjectsMerged != null)
                    return _CollisionObjectsMerged;

                if (m_CollisionObjects != null && m_CollisionObjects.Count > 0)
                {
                    var mdesc = MaterialBlock?.MaterialDescriptorInstance;
                    bool dontUseHoldersForCollides = mdesc != null && mdesc.DisableHolderCollisionChecks;

                    List<ViewerObject> objects = new List<ViewerObject>();
                    foreach (NestingCollisionObject c in m_CollisionObjects)
                    {
                        if (c != null && c.TriangleCount != 0)
                        {
                            if (dontUseHoldersForCollides)
                            {// only NOT-holders
                                // A missing mesh value counts as 0, so such objects are treated as
                                // non-holders and kept.
                                if ((c.GetMeshData_Int("NestingCollisionObjectType") ?? 0) > 0)// holder
                                    continue;
                            }
                            objects.Add(c);
                        }
                    }
                    if (m_MaterialBlockSupportHolderArea != null && dontUseHoldersForCollides == false)
                    {
                        objects.Add(m_MaterialBlockSupportHolderArea);
                    }

                    if (objects.Count > 0)
                    {
                        // The merged mesh is kept out of the viewer and out of serialization;
                        // preventTransformations keeps the source objects' transformations from
                        // being applied again during the merge.
                        _CollisionObjectsMerged = new NestingCollisionObject(this);
                        _CollisionObjectsMerged.IsAddedToViewer = false;
                        _CollisionObjectsMerged.ApplyTransformationToMesh();
                        _CollisionObjectsMerged.SetMeshByMerging(objects, preventTransformations: true);
                        _CollisionObjectsMerged.SerializationDisabled = true;
                    }
                }

                if (_CollisionObjectsMerged != null)
                {
                    // Runs on every access, cache hits included, so the transformation is baked in
                    // and the accelerators are initialised before each use.
                    _CollisionObjectsMerged.ApplyTransformationToMesh();
                    _CollisionObjectsMerged.InitMeshAccelerators();
                    _CollisionObjectsMerged.NameShort = "NestingCollider_Merged";
                    _CollisionObjectsMerged.__SaveToDebugFile("nestingCollisionObjectsMerged.eoff");
                }

                return _CollisionObjectsMerged;
            }
        }

        [NonSerialized]
        private int _SetCurrentMachineDescriptorIsRunning = 0;

        [NonSerialized]
        private int _AlwaysShowAxesCounter = 0;
        [NonSerialized]
        private bool _AlwaysShowAxes = false;

        [NonSerialized]
        private MachineDescriptor _CurrentMachineDescriptor;
        [NonSerialized]
        private ViewerObject _MachineOrbitDecorator = null;

        [NonSerialized]
        private Reconstruction _PlaceReconstructionRunningObject = null;
        [NonSerialized]
        private HashSet<Reconstruction> _PlaceReconstructionIgnoreObjects = null;

        /// <summary>
        /// Counter field that subclasses can access; it is serialized, unlike most of the counters
        /// declared nearby.
        /// </summary>
        protected int _DisableCollisionDetectionAcquirationCount = 0;

        /// <summary>
        /// Serialized, whereas _CurrentMachineDescriptor itself is marked NonSerialized.
        /// </summary>
        private string _CurrentMachineDescriptorUniqueNameOnSerialization;

        /// <summary>
        /// Disposes and nulls every collider-related object: the CNC markers, the error marker, the
        /// merged collider (disposed before its sources), each collision object, the snapping
        /// targets, the transponder collider and the trimmed-away area. Afterwards CollisionObjects
        /// returns a new empty list and CollisionObjectsMerged returns null until
        /// m_CollisionObjects is filled again. m_MaterialBlockSupportHolderArea is not disposed
        /// here.
        /// </summary>
        private void UnloadCollisionObjects()
        {
            ClearCNCCollisionMarkers();
            if (_optional_error_marker != null)
            {
                _optional_error_marker.Dispose();
                _optional_error_marker = null;
            }
            if (_CollisionObjectsMerged != null)
            {
                _CollisionObjectsMerged.Dispose();
                _CollisionObjectsMerged = null;
            }

            if (m_CollisionObjects != null)
            {
                foreach (var col in m_CollisionObjects)
                    col.Dispose();
                m_CollisionObjects = null;
            }
            if (m_SnapCollisionBorderTarget != null)
            {
                m_SnapCollisionBorderTarget.Dispose();
                m_SnapCollisionBorderTarget = null;
            }
            if (m_StampOutSnappingTargets != null)
            {
                foreach (var col in m_StampOutSnappingTargets)
                    col.Dispose();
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

        [NonSerialized]
        protected internal int _AutomaticSupportGenerationTemporarilyDisabledLockCount = 0; // this lock counter is used during creation of support grid to suppress the adding of "the-axis-center" supports during the grid creation process!

        private bool _TransponderColliderActiveDisallowReactivation;
        [NonSerialized]
        private NestingCollisionObject _TransponderCollider;

        [NonSerialized]
        public OnNestingReloadedCollidersEvent OnNestingReloadedColliders;

        private CPlane _MaterialBlockTopPlane;
        private CPlane _MaterialBlockBottomPlane;

        [NonSerialized]
        public EnqueueToNestingQueueHelperDelegate EnqueueToNestingQueueDelegate;

        /// <summary>
        /// Weak references, so this list does not by itself keep the simulation objects or
        /// reconstructions alive.
        /// </summary>
        [NonSerialized]
        private List<Tuple<WeakReference<ViewerObject>, WeakReference<Reconstruction>>> _CNCFileSimulationReconstructionsWeakRefs;
        [NonSerialized]
        private ViewerObject _CNCFileSimulationObject;
        [NonSerialized]
        private CNCFileObject _CNCFileObject;

        /// <summary>
        /// Builds a transformation from the three given axes. If it is the identity, the plain
        /// overload is used. Otherwise the axis is mapped through the transformation, clamped
        /// there, and mapped back with the inverse, unless the clamp returned a NaN, infinite or
        /// zero vector, which is passed through untransformed.
        /// </summary>
        public static Vec3 ClampAxisToAxisZ(Vec3 avgAxis, double angALimit, double angBLimit, Vec3 AxisX, Vec3 AxisY, Vec3 AxisZ)
        {
            Matrix4 trafo = Matrix4.TransformationFromCoordinateSystem(AxisX, AxisY, AxisZ);
            if (trafo.isAlmostEqual(Matrix4.Identity))
            {
                return ClampAxisToAxisZ(avgAxis, angALimit, angBLimit);
            }

            var newVec = ClampAxisToAxisZ(trafo.MultDirMatrix(avgAxis), angALimit, angBLimit);
            if (newVec.isNaN_Or_Infinity || newVec.isZeroVector)
                return newVec;
            return trafo.Inverse().MultDirMatrix(newVec);
        }
        /// <summary>
        /// Clamps a direction so that its tilt from Z stays within the limits: the x component
        /// against angBLimit, the y component against angALimit. Limits are passed to Math.Sin
        /// directly, so they are in radians, and negative limits count as 0. Example with angBLimit
        /// 0.5 and axis (0.8, 0, 0.6): sin(0.5 - 0.00698) is about 0.473, so x becomes 0.473, z is
        /// rebuilt as sqrt(1 - 0.2237), about 0.881, and the result (0.473, 0, 0.881) is tilted
        /// about 0.493 rad.
        /// </summary>
        public static Vec3 ClampAxisToAxisZ(Vec3 avgAxis, double angALimit, double angBLimit)
        {
            if (avgAxis.isNaN_Or_Infinity || avgAxis.isZeroVector)
                return avgAxis;
            if (angALimit < 0)
                angALimit = 0;
            if (angBLimit < 0)
                angBLimit = 0;
            double opt_angLimit = Math.Max(angALimit, angBLimit);

            // ensure that the avgAxis points upwards by now - axis shall point only upwards as we can do the same "cut" - no matter if pointing up or down
            avgAxis.z = Math.Max(avgAxis.z, 0.1);
            // z was raised to at least 0.1, not negated, so a downward axis such as (1, 0, -1)
            // becomes (1, 0, 0.1) before normalizing and ends up nearly horizontal.
            avgAxis.Normalize();

            // If both limits are effectively zero, no tilt is allowed and pure Z is returned.
            if (opt_angLimit <= 0.0001)
                return Vec3.AxisZ;// no tilt allowed...

            const double min_z_val = 1E-2; //1E-2 = 0.01 -->  89.3941330' = 90 - "89.3941330'" = 0.605866978127422 degree
            // Normalizing can still leave z tiny: (100, 0, 0.1) normalizes to z of about 0.001,
            // which is raised here to 0.01 before the clamp loop.
            if (Math.Abs(avgAxis.z) < min_z_val)
            {
                avgAxis.z = min_z_val * (avgAxis.z < 0 ? -1 : 1);
                avgAxis.Normalize();
            }

            // now we can process with the original code!
            for (int nIter = 0; nIter < 2; nIter++)
            {
                // Two outer passes are made because clamping one component and renormalizing
                // rescales the other. The second pass clamps again whatever the first one pushed
                // back over its limit.
                for (int aa = 0; aa < 2; aa++)
                {
                    // aa == 0 -> a == x          aa == 1 -> a == y

                    int sig_axisA = Math.Sign(avgAxis[aa]);

                    // Index 0 (x) is limited by the B angle and index 1 (y) by the A angle.
                    double ang = aa == 0 ? angBLimit : angALimit;

                    // 0.4 degrees converted to radians; its sine, about 0.00698, is subtracted
                    // from the limit so that the result stays just inside it.
                    double safetyAngle = Math.Sin(0.4 / 180.0 * Math.PI);
                    double tan_opt_ang = Math.Sin(Math.Max(ang - safetyAngle, 0)) * sig_axisA;
                    // If the reduced limit's sine is 0.001 or less (a limit below roughly 0.46
                    // degrees), the component is zeroed instead of clamped.
                    if (Math.Abs(tan_opt_ang) > 0.001) // have cut axis - bigger than some small angle ...
                    {
                        // Components already inside the limit are left as they are.
                        if (Math.Abs(avgAxis[aa]) > Math.Abs(tan_opt_ang))
                        {
                            avgAxis[aa] = Math.Abs(tan_opt_ang) * Math.Sign(avgAxis[aa]); // clamp axis at angle A

                            //also adjust z component as far as possible
                            double off = avgAxis.Length;
                            // A length above 1 means the remaining components already exceed unit
                            // length, so plain normalization shrinks the vector.
                            if (off > 1.0)// x*x + y*y > 1
                                avgAxis.Normalize();// shrink to 1.0
                            else
                            {
                                if (1.0 - off > 0)
                                {
                                    // z is recomputed so that the clamped component keeps its
                                    // value and the vector has unit length again; the sign of z is
                                    // kept.
                                    avgAxis.z = Math.Sqrt(Math.Max(1.0 - avgAxis.x * avgAxis.x - avgAxis.y * avgAxis.y, 0)) * Math.Sign(avgAxis.z); // extend z to become 1 again!
                                    avgAxis.Normalize();
                                }
                                else
                                {
                                    avgAxis.Normalize(); // just normalize!
                                }
                            }

                            // Only skips to the next component; the loop would go on to it in any
                            // case.
                            continue;// go to next cut
                        }
                    }
                    else
                    {// near 0 deg? we can just have chopp it away
                        // Zeroing the component removes all tilt about that axis.
                        if (avgAxis[aa] != 0)
                        {
                            avgAxis[aa] = 0;
                            avgAxis.Normalize();
                        }
                    }
                }
            }
            return avgAxis;
        }

        #region StaticFields

        private static readonly NestingScaleFactorDisplayType ___s_sd_default = NestingScaleFactorDisplayType.Direct;
        /// <summary>
        /// Registered once, when the type is initialised.
        /// </summary>
        private static readonly DentalConfig.RegistryEditorBase _regEditor = RegistryEditorManager.Register(typeof(Nesting));

        private static bool _ShowedErrorConvertScaleFactorForDisplay = false;

        public static NestingParameters DefaultNestingParameters;
        public static MaterialBlockTypeProvider MaterialBlockTypeProvider;

        private static bool CheckIFeatureOnceDone = false;

        private static bool InitStaticCalled;

        private static bool _InitBlankLibraryAndMachineDescriptorsCalled = false;
        private static object _InitBlankLibraryAndMachineDescriptorsCalledSyncObject = new object();

        /// <summary>
        /// Static, so it applies to every nesting in the process; see IsTemporaryHiddenNesting.
        /// </summary>
        private static bool _NestingDisplayAllowed = true;
        #endregion // StaticFields

        [NonSerialized]
        public List<ViewerObject> _CNCCollisionMarkers;

        [NonSerialized]
        public CreateStabilizerDelegate CreateStabilizerDelegate;


        private NestingGUIMode m_NestingGUIMode = NestingGUIMode.Normal;

        #region SnapEstimation
        [NonSerialized]
        private SnapReconstructionInterativeUpdateMarkerInformation _SnapReconstructionInterativeCurrent = null;

        /// <summary>
        /// Always world Z, whatever the machine or material settings.
        /// </summary>
        public Vec3 StampOutAxisZ
        {
            get
            {
                return Vec3.AxisZ;
            }
        }

        /// <summary>
        /// In premill abutment mode with a machine descriptor, this starts from the descriptor's
        /// premill type and occlusal axis. Both are overridden by the material descriptor when it
        /// sets a premill type, and its axis is used only if that is set too. A negative type flips
        /// the axis: type -1 with axis (0, 0, 2) gives (0, 0, -1). An invalid axis falls through to
        /// the material descriptor's MachineAxisZ and finally to world Z.
        /// </summary>
        public Vec3 MachineAxisZ
        {
            get
            {
                if (InPremillAbutmentMode && CurrentMachineDescriptor != null)
                {// Checking the parameters of the MaterialBlock
                    int AbutmentType = CurrentMachineDescriptor.PremillAbutmentType; 
                    Vec3 axis = CurrentMachineDescriptor.PremillAbutment_AxisOcclusal.GetValueOrDefault(Vec3.Zero);
                    if (m_MaterialBlock != null)
                    {
                        MaterialBlockTypeDescriptor mdec = m_MaterialBlock.MaterialDescriptorInstance;
                        if (mdec != null)
                        {
                            if (mdec.PremillAbutmentType != null)
                            {
                                // The material descriptor's occlusal axis is read only inside this
                                // check, so it is ignored if the material gives no premill type.
                                AbutmentType = mdec.PremillAbutmentType.Value;
                                if (mdec.PremillAbutment_AxisOcclusal != null)
                                {
                                    axis = mdec.PremillAbutment_AxisOcclusal.Value;
                                }
                            }
                        }
                    }
                    if (!axis.isNaN_Or_Infinity && !axis.isZeroVector)
                    {
                        double mul = AbutmentType < 0 ? -1 : 1;
                        return axis.GetNormalized() * mul;
                    }
                }
                // continues here if it's not premillAbutment Premill
                if (m_MaterialBlock != null)
                {
                    MaterialBlockTypeDescriptor mdesc = m_MaterialBlock.MaterialDescriptorInstance;
                    if (mdesc != null)
                    {
                        var axis = mdesc.MachineAxisZ.GetValueOrDefault(Vec3.Zero);
                        if (!axis.isNaN_Or_Infinity && !axis.isZeroVector)
                        {
                            return axis.GetNormalized();
                        }
                    }
                }
                return Vec3.AxisZ;
            }
        }

        /// <summary>
        /// Premill mode projects the asymmetric axis onto the plane normal to MachineAxisZ, or
        /// takes that plane's first basis vector if the axis is invalid. Otherwise the material
        /// descriptor's MachineAxisX is projected onto the same plane. The call throws if the
        /// projection length is NaN or at most 0.001: an X configured as (0, 0, 1) against Z (0, 0,
        /// 1) throws.
        /// </summary>
        public Vec3 MachineAxisX
        {
            get
            {
                if (InPremillAbutmentMode && CurrentMachineDescriptor != null)
                {
                    Vec3 axisZ = MachineAxisZ.GetNormalized();
                    Vec3 axis = CurrentMachineDescriptor.PremillAbutment_AxisAsymmetric.GetValueOrDefault(Vec3.Zero);
                    if (m_MaterialBlock != null)
                    {
                        MaterialBlockTypeDescriptor mdec = m_MaterialBlock.MaterialDescriptorInstance;
                        if (mdec != null)
                        {
                            if (mdec.PremillAbutmentType != null)
                            {
                                if (mdec.PremillAbutment_AxisAsymmetric != null)
                                {
                                    axis = mdec.PremillAbutment_AxisAsymmetric.Value;
                                }
                            }
                        }
                    }
                    if (!axis.isNaN_Or_Infinity && !axis.isZeroVector)
                    {
                        return (new CPlane(axisZ, 0)).projectVector(axis).GetNormalized();
                    }
                    return (new CPlane(axisZ, 0)).BasisVector0;
                }
                if (m_MaterialBlock != null)
                {
                    MaterialBlockTypeDescriptor mdesc = m_MaterialBlock.MaterialDescriptorInstance;
                    if (mdesc != null)
                    {
                        var axis = mdesc.MachineAxisX.GetValueOrDefault(Vec3.Zero);
                        if (!axis.isNaN_Or_Infinity && !axis.isZeroVector)
                        {
                            var axisZ = MachineAxisZ;
                            axis = axis.ProjectThisVectorOnPlaneWithGivenNormal(axisZ);
                            double poff = 0.0;
                            axis = axis.GetNormalized(out poff);
                            if (double.IsNaN(poff) || poff <= 0.001)
                            {
                                throw new DentalNestingConfigurationException("MachineAxisX vs. MachineAxisZ is wrong for mdec=" + mdesc.MaterialDescriptor + " with holder=" + mdesc.HolderConfigurationName);
                            }
                            return axis;
                        }
                    }
                }
                return Vec3.AxisX;
            }
        }

        /// <summary>
        /// In premill mode this is Z cross X, so the three axes are orthogonal. In the other case
        /// the descriptor's Y is only projected against Z, so it is perpendicular to Z but not
        /// forced to be perpendicular to MachineAxisX. Configuration errors throw as they do for X.
        /// </summary>
        public Vec3 MachineAxisY
        {
            get
            {
                if (InPremillAbutmentMode)
                {
                    Vec3 axisZ = MachineAxisZ;
                    axisZ = axisZ.Cross(MachineAxisX);
                    return axisZ.GetNormalized();
                }
                if (m_MaterialBlock != null)
                {
                    MaterialBlockTypeDescriptor mdesc = m_MaterialBlock.MaterialDescriptorInstance;
                    if (mdesc != null)
                    {
                        var axis = mdesc.MachineAxisY.GetValueOrDefault(Vec3.Zero);
                        if (!axis.isNaN_Or_Infinity && !axis.isZeroVector)
                        {
                            var axisZ = MachineAxisZ;
                            axis = axis.ProjectThisVectorOnPlaneWithGivenNormal(axisZ);
                            double poff = 0.0;
                            axis = axis.GetNormalized(out poff);
                            if (double.IsNaN(poff) || poff <= 0.001)
                            {
                                throw new DentalNestingConfigurationException("MachineAxisX vs. MachineAxisZ is wrong for mdec=" + mdesc.MaterialDescriptor + " with holder=" + mdesc.HolderConfigurationName);
                            }
                            return axis;
                        }
                    }
                }
                return Vec3.AxisY;
            }
        }

        /// <summary>
        /// NaN, infinite and zero angles are returned unchanged; a negative angle triggers an
        /// assertion and is also returned unchanged. With null, the smaller of the A and B results
        /// is returned. Otherwise the angle is capped by the machine descriptor's limit, the
        /// material descriptor's maximum and the block slot's maximum; a limit that is null,
        /// negative or Int32.MaxValue is ignored. Example: 30 with machine A 25, material 20 and
        /// slot -1 gives 20.
        /// </summary>
        public double LimitMachineAngleByMaterialParameters(double Angle, bool? A_or_B_or_Both)
        {
            if (double.IsNaN(Angle) || double.IsInfinity(Angle))
                return Angle;
            if (Angle < 0)
            {
                Trace.Assert(Angle >= 0, "LimitMachineAngleByMaterialParameters was called with negative angle!");
                return Angle;
            }
            if (Angle == 0)
            {
                return Angle;
            }
            if (A_or_B_or_Both == null)
            {
                return Math.Min(LimitMachineAngleByMaterialParameters(Angle, true), LimitMachineAngleByMaterialParameters(Angle, false));
            }
            bool angA = A_or_B_or_Both.Value;
            if (CurrentMachineDescriptor != null)
            {
                double angLim = angA ? CurrentMachineDescriptor.MachineAngleA : CurrentMachineDescriptor.MachineAngleB;
                Angle = Math.Min(Angle, angLim);
            }
            if (MaterialBlock != null && MaterialBlock.MaterialDescriptorInstance != null)
            {
                int matDescLimit = (angA ? MaterialBlock.MaterialDescriptorInstance.MaxMachineAngleA : MaterialBlock.MaterialDescriptorInstance.MaxMachineAngleB) ?? Int32.MaxValue;
                if (matDescLimit >= 0 && matDescLimit < Int32.MaxValue)
                {
                    Angle = Math.Min(Angle, matDescLimit);
                }
            }
            if (MaterialBlock != null && MaterialBlock.MaterialBlockSlot != null)
            {
                int matBlockSlotLimit = angA ? MaterialBlock.MaterialBlockSlot.MaxMachineAngleA : MaterialBlock.MaterialBlockSlot.MaxMachineAngleB;
                if (matBlockSlotLimit >= 0 && matBlockSlotLimit < Int32.MaxValue)
                {
                    Angle = Math.Min(Angle, matBlockSlotLimit);
                }
            }
            return Angle;
        }
        /// <summary>
        /// Shorthand for the A-angle limit only.
        /// </summary>
        public double LimitMachineAngleByMaterialParametersA(double Angle)
        {
            return LimitMachineAngleByMaterialParameters(Angle, true);
        }
        /// <summary>
        /// Shorthand for the B-angle limit only.
        /// </summary>
        public double LimitMachineAngleByMaterialParametersB(double Angle)
        {
            return LimitMachineAngleByMaterialParameters(Angle, false);
        }
        #endregion // SnapEstimation


        /// <summary>
        /// SmartSnap or 5X Snap was activated to move a^=RestoModel to match a target position exactly or by estimation!
        /// </summary>
        private Vec3 lastUsedSnapEstimateClickPoint;
        private Reconstruction lastUsedSnapEstimateRec = null;

        #region triggers

        [NonSerialized]
        private System.Timers.Timer timerUpdateSupports = null;

        [NonSerialized]
        private Scene _useThisExternalScene;

        #endregion
        #region BSTRL

        [NonSerialized]
        private DisconnectAfterMillingType? _DisconnectAfterMillingDefaultCuttingModeIfEnabled;

        private DisconnectAfterMillingType m_DisconnectAfterMillingType;

        public bool? DisconnectParamsWhereDefinedByUserReset = null;

        [NonSerialized]
        public static bool NestingShowDebugArrows = false;

        
        /// <summary>
        /// Temporary marker for the position where a support will be auto-added.
        /// </summary>
        ArrowObject m_CreateSupportMarker = null;
        ObjectPartInfo m_CreateSupportMarkerFrom = null;
        [NonSerialized]
        private WeakReferenceT<Support> m_SupportThatIsCurrentlyFreeformedRef = null;

        #region Material blocks

        [NonSerialized]
        private MaterialBlockBorderDummyTop _MaterialBlockBorderDummyTop;

        [NonSerialized]
        private ViewerObject m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway;
        private bool? m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAwayForceRefresh = null;

        [NonSerialized]
        private int _LoadingMaterialBlockUpdateVisualsLock = 0;

        [NonSerialized]
        internal int _UpdateRendereEffectsHolderCount = 0;
        [NonSerialized]
        internal int _DisableRenderEffectsHolder = 0;
        [NonSerialized]
        private double? _RenderEffect_discrete_layers = null;


        private bool? _RenderEffect_EnableOnDesignOnNextUpdate = null;

        [NonSerialized]
        private bool? _ShowFeatureLineVisualizer = null;

        #endregion // Material blocks

        #endregion // BSTRL

        #region Local vars

        [NonSerialized]
        private Random _PlaceReconstructionRandom;
        #endregion  // Local vars

        /// <summary>
        /// Disposed and cleared by UnloadCollisionObjects.
        /// </summary>
        [NonSerialized]
        public ViewerObject _optional_error_marker = null;

        /// <summary>
        /// The optional error handler can be implemented by consumers of the nesting lib! The consumer than can try to auto-correct the problem!
        /// It must return "true", when it successfully handled the error!
        ///IMPORTANT: This error handler function must not open dialogs, as it is executed in a threaded context!
        ///           Ask the user beforehand in the caller (when possible) ... or sent a warning to the user instead of asking about the retry operation!
        ///           Advantage of not opening dialogs: Auto corrction and other interactions can happen fully automatically (no stop until action is interrupted by the user clicking the ABORT button!)
        /// </summary>
        [NonSerialized]
        public Func<Nesting, int, bool> RemoveReconstructionMaterialFromBlockCustomErrorHandler = null;

        [NonSerialized]
        private SurfaceVisualizationMode _SurfaceVisualizationMode = SurfaceVisualizationMode.Default;
        #region Serialized variables

        private MaterialBlock m_MaterialBlock;

        private MaterialBlock m_MaterialBlockBeforeFirstStampOut;

        /// <summary>
        /// Serialized. It joins the merged collider when holder collisions are enabled, and
        /// UnloadCollisionObjects does not dispose it.
        /// </summary>
        private ViewerObject m_MaterialBlockSupportHolderArea;

        private Scene m_scene;

        private double m_ScalingFactor;
        private string m_SaveFileName;

        [Obsolete]
        private double _MaterialEmptySpace;
        [Obsolete]
        private double _MaterialEmptySpaceForGingivaDesigns;

        #endregion // Serialized variables

        /// <summary>
        /// Raises the per-reconstruction TemporaryIgnoreMeshChangedEvent counter when async work
        /// starts and lowers it when it stops, using Interlocked because this may run from other
        /// threads. Calls must pair over the same set of reconstructions: two true calls and one
        /// false call leave each counter at 1, and a reconstruction added in between would be
        /// lowered without ever having been raised.
        /// </summary>
        public void OnAsyncIsRunningChangedEvent(bool isRunning)
        {
            if (this.Reconstructions == null)
                return;

            bool counter = isRunning;
            foreach (Reconstruction r in this.Reconstructions)
            {
                if (counter)
                    Interlocked.Increment(ref r.TemporaryIgnoreMeshChangedEvent);
                else
                    Interlocked.Decrement(ref r.TemporaryIgnoreMeshChangedEvent);
            }
        }

        /// <summary>
        /// Before Registration - remove some time consuming parts...
        /// </summary>
        public void Nesting_PreRegistrationEvent(List<ViewerObject> movingPartsThatWereClickedOn)
        {
            // Only objects whose exact runtime type is Reconstruction or Stabilizer are handled,
            // and the as-cast then keeps those that are Reconstructions. Each has its ignore
            // counter raised and its axis, distance, height and part visualizers and its supports
            // deleted, so none of them is rebuilt during the move. Nesting_OnRegistrationEvent on
            // the same list must follow to lower the counter again.
            if (movingPartsThatWereClickedOn != null)
            {
                foreach (ViewerObject vo in movingPartsThatWereClickedOn)
                {
                    if (vo.GetType() == typeof(Reconstruction) || vo.GetType() == typeof(Stabilizer))
                    {
                        Reconstruction r = vo as Reconstruction;
                        if (r != null)
                        {
                            Interlocked.Increment(ref r.TemporaryIgnoreMeshChangedEvent);
                            r.DeleteAxisVisualizers();
                            r.DeleteDistanceMarker();
                            r.DeleteHeightVisualizer();
                            r.DeletePartVisualizers();
                            r.DeleteSupports();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// After QUICK-RE-Register
        /// </summary>
        public void Nesting_OnRegistrationEvent(List<ViewerObject> movingPartsThatWereClickedOn, Matrix4? currentMoveMatrix, double? error, bool? isBestFit)
        {
            // For the same exact types, the axis restrictions are applied first, so the manual
            // rotation is clamped before the reconstruction handles the move and before its
            // supports are recreated for the final orientation. The ignore counter raised in
            // Nesting_PreRegistrationEvent is lowered only at the end, so mesh-changed events stay
            // suppressed during these steps.
            if (movingPartsThatWereClickedOn != null)
            {
                foreach (ViewerObject vo in movingPartsThatWereClickedOn)
                {
                    if (vo.GetType() == typeof(Reconstruction) || vo.GetType() == typeof(Stabilizer))
                    {
                        Reconstruction r = vo as Reconstruction;
                        if (r != null)
                        {
                            this.EnforceNestingAxisRestrictions(r, true, ClampMachineAxisLimits.ManualRotation);
                            r.OnRegistrationEvent(currentMoveMatrix, error, isBestFit);

                            this.CreateSupports(r);
                            Interlocked.Decrement(ref r.TemporaryIgnoreMeshChangedEvent);

                        }
                    }
                }
            }
        }

    }


}
