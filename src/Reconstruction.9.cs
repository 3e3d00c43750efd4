/*
 * Builds, reuses and clears the distance marker of a Reconstruction, which is a ViewerObject that
 * shows the containment region around each part. Each part's SubObjectID is the suffix of the mesh
 * data keys that hold its stored top and bottom margin curves, stamp-out axis and the settings the
 * curves were built with. CreateSeparatedDistanceMarker rebuilds the marker from those curves when
 * the stored settings match the current fields, and otherwise asks GreenBody for a fresh one.
 * _DeleteDistanceMarkerIsGeneratedFromStoredCurves removes the stored data when it no longer
 * matches. UpdateDistanceMarkerStateForceUpdateSoon defers a forced refresh through a dispatcher
 * timer that waits until the mouse has been idle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Windows;
using System.Windows.Forms;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using System.Linq;
using System.Diagnostics;
using System.Windows.Threading;

namespace DentalNesting;

[Serializable]
public partial class Reconstruction : ViewerObject
{


    /// <summary>
    /// The marker currently held for this reconstruction. It is not serialized, so it has to be
    /// built again after loading. DeleteDistanceMarker disposes it and sets it to null, so a second
    /// call does nothing.
    /// </summary>
    [NonSerialized] private ViewerObject m_DistanceMarker;


    /// <summary>
    /// True while m_DistanceMarker was built from stored curves rather than freshly generated.
    /// _DeleteDistanceMarkerIsGeneratedFromStoredCurves only drops the marker when this is true,
    /// and it always leaves the field false.
    /// </summary>
    private bool? m_DistanceMarkerIsGeneratedFromStoredCurves;

    /// <summary>
    /// Current block minimum distance. It is compared against each part's stored
    /// "SubObject_ContainmentBlockMinmumDistance" value with a tolerance of 0.001. A NaN on either
    /// side skips the comparison.
    /// </summary>
    private double m_BlockMinmumDistance;

    /// <summary>
    /// Current material space angle, checked against the stored
    /// "SubObject_ContainmentBlockMaterialSpaceAngle" value with the same 0.001 tolerance and the
    /// same rule of skipping the check on NaN.
    /// </summary>
    protected double m_BlockMaterialSpaceAngle;

    /// <summary>
    /// Current reconstruction minimum distance, matched against the stored
    /// "SubObject_ContainmentReconstructionMinmumDistance" value in the same way before stored
    /// curves are reused.
    /// </summary>
    private double m_ReconstructionMinimumDistance;

    /// <summary>
    /// Pending-request flag for the deferred refresh. UpdateDistanceMarkerStateForceUpdateSoon sets
    /// it, and the timer tick clears it just before doing the work. If it is not true when the
    /// timer ticks, the timer stops.
    /// </summary>
    [NonSerialized] private bool? _UpdateDistanceMarkerForceUpdateSoon;
    /// <summary>
    /// Extra request to also refresh the surface visualization and the visualizers on the next
    /// deferred update. It is only ever set to true by requests and cleared after the tick has used
    /// it, so one request asking for it is enough even if later requests do not.
    /// </summary>
    [NonSerialized] private bool? _UpdateDistanceMarkerForceUpdateSoon_IncludeVisualizationUpdate;

    /// <summary>
    /// Created lazily with background priority and a 300 ms interval. It is stopped and dropped
    /// once the object leaves the viewer or the nesting.
    /// </summary>
    [NonSerialized] private DispatcherTimer _UpdateDistanceMarkerStateForceUpdateSoonTimer;

    /// <summary>
    /// Parts whose SubObjectID values form the "_id" suffix of the per-part mesh data keys that are
    /// read here.
    /// </summary>
    private List<Reconstruction.Part> m_Parts;

    public override Vec3 Location
    {
        get
        {
            // The location is the origin of the ring center's plane when there is one, and the
            // base location otherwise.
            var origin = this.RingCenter.PlaneOrigin();
            return ((!origin.HasValue) ? base.Location : origin.Value);
        }
    }

    /// <summary>
    /// When true, stored containment curves that no longer match are kept instead of deleted by
    /// CreateSeparatedDistanceMarker.
    /// </summary>
    public virtual bool? IsInCNCFile { get; set; }


    public Nesting Nesting { get; set; }
    public DentalData.Scene Scene => this.Nesting?.Scene;

    /// <summary>
    /// Counts as added whenever Nesting is set. Without a nesting it is false only when m_IsLoaded
    /// is exactly true. For example, a null m_IsLoaded gives GetValueOrDefault() false, the AND is
    /// false, so the result is true, and false gives true as well.
    /// </summary>
    public bool IsAddedToNesting
    {
        get
        {
            if ((object)this.Nesting == null)
            {
                bool? flag = this.m_IsLoaded;
                return !(flag.GetValueOrDefault() & flag.HasValue);
            }

            return true;
        }
    }

    public void DeleteDistanceMarker()
    {
        if ((object)this.m_DistanceMarker != null)
        {
            this.m_DistanceMarker.Dispose();
            this.m_DistanceMarker = null;
            return;
        }
    }

    /// <summary>
    /// Convenience overload that throws away the didUpdate result.
    /// </summary>
    public void UpdateDistanceMarkerState(bool forceRecreate)
    {
        bool didUpdate = false;
        this.UpdateDistanceMarkerState(forceRecreate, out didUpdate);
    }

    /// <summary>
    /// Clears the stored containment metadata for the unsuffixed keys and for every part index.
    /// When deleteMetaDataOnly is false, it also drops a marker that was built from those curves
    /// and requests a new state.
    /// </summary>
    public void _DeleteDistanceMarkerIsGeneratedFromStoredCurves(bool deleteMetaDataOnly = false)
    {
        int? nullable = this.GetMeshData_Int("SubObject_Count");
        // A missing count is treated as 0, and a negative one is clamped to 0 below.
        int num = (nullable.HasValue ? nullable.GetValueOrDefault() : 0);
        if (num < 0)
        {
            num = 0;
        }

        // Starting at -1 makes the first pass clear the keys with no suffix. For example, num = 2
        // clears the suffixes "", "_0" and "_1".
        for (int i = -1; i < num; i++)
        {
            string str = "";
            if (i >= 0)
            {
                str = str + "_" + i.ToString();
            }

            this.ClearMeshData("SubObject_AxisContainment" + str);
            this.ClearMeshData("SubObject_ContainmentEngineBuild" + str);
            this.ClearMeshData("SubObject_ContainmentBuildString" + str);
            this.ClearMeshData("SubObject_MarginContainmentTop" + str);
            this.ClearMeshData("SubObject_MarginContainmentBottom" + str);
            this.ClearMeshData("SubObject_ContainmentNestingSmoothDistanceMarkerCurves" + str);
            this.ClearMeshData("SubObject_ContainmentNestingSmoothDistanceMarkerCurvesMaxExteriorError" + str);
            this.ClearMeshData("SubObject_ContainmentNestingSmoothDistanceMarkerCurvesMaxInteriorError" + str);
            this.ClearMeshData("SubObject_ContainmentNestingSmoothDistanceMarkerCurvesMaxSkipLength" + str);
            this.ClearMeshData("SubObject_ContainmentNestingSmoothDistanceMarkerCurvesSubdivisionLimit" + str);
            this.ClearMeshData("SubObject_ContainmentNestingSmoothDistanceMarkerCurvesMinEdgeLengthInit" + str);
        }

        // With deleteMetaDataOnly the method returns here, so m_DistanceMarker and
        // m_DistanceMarkerIsGeneratedFromStoredCurves are left as they are.
        if (deleteMetaDataOnly)
        {
            return;
        }

        bool? flag = this.m_DistanceMarkerIsGeneratedFromStoredCurves;
        // The marker is only discarded when it came from stored curves and actually has vertices.
        // The flag is reset before UpdateDistanceMarkerState(false) so that the state update does
        // not see the old origin.
        if ((flag.GetValueOrDefault() & flag.HasValue) && (object)this.m_DistanceMarker != null && this.m_DistanceMarker.VertexCount > 0)
        {
            this.DeleteDistanceMarker();
            this.m_DistanceMarkerIsGeneratedFromStoredCurves = false;
            this.UpdateDistanceMarkerState(false);
            // A nesting that is only marked as written is invalidated, because its marker has just
            // changed.
            if (this.Nesting.NestingWasWrittenFlagOnly ?? false)
            {
                this.Nesting.NestingInvalidateWrittenStatus();
            }
        }

        this.m_DistanceMarkerIsGeneratedFromStoredCurves = false;
    }

    /// <summary>
    /// Both directions being NaN or infinite counts as equal only when allowNaN is set, and one
    /// non-finite direction never equals a finite one. Finite vectors are compared by their largest
    /// absolute component difference. For example, (0,0,1) against (0,2e-5,1) differs by 2e-5,
    /// which is more than 1e-5, so the result is false.
    /// </summary>
    public static bool AreStampoutDirectionsEqual(Vec3 a, Vec3 b, bool allowNaN)
    {
        if (a.isNaN_Or_Infinity)
        {
            if (!allowNaN)
            {
                return false;
            }

            return b.isNaN_Or_Infinity;
        }

        if (b.isNaN_Or_Infinity)
        {
            return false;
        }

        Vec3 abs = (a - b).Abs;
        if (abs[abs.MaxCoord] > 1E-05)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns true as soon as any part has a stored top margin curve with at least three points.
    /// With no parts it returns false.
    /// </summary>
    public bool _IsDistanceMarkerInStoredCurves()
    {
        if (this.m_Parts == null || this.m_Parts.Count == 0)
        {
            return false;
        }

        foreach (Part part in this.m_Parts)
        {
            Part _part = part;
            List<Vec3> pointArray = this.GetMeshData_PointArray("SubObject_MarginContainmentTop_" + _part.SubObjectID.ToString(), true);
            if (pointArray != null && pointArray.Count > 2)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns a marker for the given removal properties. When
    /// tryLoadFromExistingStoredDistanceMarkerCurves is set, it first scans the parts for stored
    /// curves that are still valid. If no marker was loaded, or the debug setting is on, it builds
    /// one through GreenBody.CreateDistanceMarker. The ref flag is set to false when the fresh
    /// marker is the one returned, which tells the caller the stored curves were not used. The
    /// smoothing settings in rmp are overwritten from stored values when curves are loaded.
    /// </summary>
    public ViewerObject CreateSeparatedDistanceMarker(ref GreenBody.RemoveMaterialProperties rmp,
        OBox3 mbox, int typeOfMarkerFlags, bool addToViewer,
        ref bool tryLoadFromExistingStoredDistanceMarkerCurves)
    {
        ViewerObject viewerObject = null;
        if (tryLoadFromExistingStoredDistanceMarkerCurves)
        {
            bool flag = false;
            foreach (Part part in this.m_Parts)
            {
                Part _part = part;
                
                var axisData = this.GetMeshData_Direction("SubObject_AxisContainment_" + _part.SubObjectID.ToString(), true);
                Vec3 ax = (!(axisData.HasValue) ? Vec3.NaN : axisData.Value);
                // Parts without a usable stored axis are skipped silently and do not count as a
                // mismatch.
                if (!ax.isNaN_Or_Infinity && !ax.isZeroVector)
                {
                    
                    // An axis mismatch is reported and marks the stored data as stale only when
                    // typeOfMarkerFlags is 0. With other flags the curves are loaded even if the
                    // axis differs. A mismatch does not stop the loop, so later parts are still
                    // tried.
                    if (!Reconstruction.AreStampoutDirectionsEqual(ax, rmp.StampOutAxisWorld, false) && typeOfMarkerFlags == 0)
                    {
                        ErrorReporting.HandleException(
                            new Exception("Nesting-WARNING: CreateSeparatedDistanceMarker stamp out axis inconsistencies"), true);
                        
                        flag = true;
                    }
                    else
                    {
                        
                        List<Vec3> toppointArray = this.GetMeshData_PointArray("SubObject_MarginContainmentTop_" + _part.SubObjectID.ToString(), true);
                        // Both the top and the bottom curve need at least three points. Otherwise
                        // the part is skipped without being marked stale.
                        if (toppointArray != null && toppointArray.Count > 2)
                        {
                            
                            List<Vec3> bottompointArray = this.GetMeshData_PointArray("SubObject_MarginContainmentBottom_" + _part.SubObjectID.ToString(), true);
                            if (bottompointArray != null && bottompointArray.Count > 2)
                            {
                                string str = "_" + _part.SubObjectID.ToString();
                                var blockMinimumDistanceData = this.GetMeshData_Double("SubObject_ContainmentBlockMinmumDistance" + str);
                                double BlockMinmumDistance = (!(blockMinimumDistanceData.HasValue) ? double.NaN : blockMinimumDistanceData.Value);
                                // A stored value differing by more than 0.001 marks the data
                                // stale. For example, 0.2 against a stored 0.2005 differs by
                                // 0.0005 and is accepted. A missing stored value reads as NaN and
                                // passes this check.
                                if (!double.IsNaN(BlockMinmumDistance) && !double.IsNaN(this.m_BlockMinmumDistance) &&
                                    Math.Abs(this.m_BlockMinmumDistance - BlockMinmumDistance) > 0.001)
                                {
                                    flag = true;
                                }
                                else
                                {
                                    var reconstructionMinimumDistanceData = this.GetMeshData_Double("SubObject_ContainmentReconstructionMinmumDistance" + str);
                                    double ReconstructionMinimumDistance = (!(reconstructionMinimumDistanceData.HasValue)
                                        ? double.NaN
                                        : reconstructionMinimumDistanceData.Value);
                                    if (!double.IsNaN(ReconstructionMinimumDistance) &&
                                        !double.IsNaN(this.m_ReconstructionMinimumDistance) &&
                                        Math.Abs(this.m_ReconstructionMinimumDistance - ReconstructionMinimumDistance) >
                                        0.001)
                                    {
                                        flag = true;
                                    }
                                    else
                                    {
                                        var blockMaterialSpaceAngleData = this.GetMeshData_Double("SubObject_ContainmentBlockMaterialSpaceAngle" + str);
                                        double BlockMaterialSpaceAngle = (!(blockMaterialSpaceAngleData.HasValue) ? double.NaN : blockMaterialSpaceAngleData.Value);
                                        if (!double.IsNaN(BlockMaterialSpaceAngle) &&
                                            !double.IsNaN(this.m_BlockMaterialSpaceAngle) &&
                                            Math.Abs(this.m_BlockMaterialSpaceAngle - BlockMaterialSpaceAngle) > 0.001)
                                        {
                                            flag = true;
                                        }
                                        else
                                        {
                                            Trace.WriteLine(
                                                "Using existing containment curves from ContainmentBuildString_=" +
                                                this.GetMeshData_String("SubObject_ContainmentBuildString_" +
                                                                        _part.SubObjectID.ToString()) +
                                                " ContainmentEngineBuild_=" +
                                                this.GetMeshData_Int("SubObject_ContainmentEngineBuild_" +
                                                                     _part.SubObjectID.ToString())
                                                + " for " + this.Name);
                                            // Smoothing is used when the stored smoothing int is
                                            // greater than 0. A missing value counts as 0, and
                                            // then 0.0 is passed as the minimum edge length.
                                            bool flag2 =
                                                    this.GetMeshData_Int(
                                                        "SubObject_ContainmentNestingSmoothDistanceMarkerCurves" +
                                                        str).GetValueOrDefault(0) > 0
                                                ;
                                            
                                            // The minimum edge length argument is read from rmp
                                            // before the stored MinEdgeLengthInit is copied into
                                            // rmp below, so it is the caller's value that is used
                                            // here.
                                            viewerObject = GreenBody.CreateDistanceMarkerFromCurves(base.Viewer,
                                                toppointArray, bottompointArray,
                                                ax, mbox, typeOfMarkerFlags, addToViewer,
                                                flag2 ? rmp.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit : 0.0);
                                            if ((object)viewerObject != null)
                                            {
                                                if (flag2)
                                                {
                                                    rmp.NestingSmoothDistanceMarkerCurves = true;
                                                    // Each assignment expression writes the stored
                                                    // setting into rmp and also tags the new marker with
                                                    // it. Missing stored doubles become 0.0.
                                                    viewerObject.SetMeshData_Int(
                                                        "NestingDistanceMarker_NestingSmoothDistanceMarkerCurves",
                                                        this.GetMeshData_Int(
                                                            "SubObject_ContainmentNestingSmoothDistanceMarkerCurves" +
                                                            str));
                                                    viewerObject.SetMeshData_Double(
                                                        "NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesMaxExteriorError",
                                                        rmp.NestingSmoothDistanceMarkerCurvesMaxExteriorError =
                                                            this.GetMeshData_Double(
                                                                "SubObject_ContainmentNestingSmoothDistanceMarkerCurvesMaxExteriorError" +
                                                                str) ?? 0.0);
                                                    viewerObject.SetMeshData_Double(
                                                        "NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesMaxInteriorError",
                                                        rmp.NestingSmoothDistanceMarkerCurvesMaxInteriorError =
                                                            this.GetMeshData_Double(
                                                                "SubObject_ContainmentNestingSmoothDistanceMarkerCurvesMaxInteriorError" +
                                                                str) ?? 0.0);
                                                    viewerObject.SetMeshData_Double(
                                                        "NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesMaxSkipLength",
                                                        rmp.NestingSmoothDistanceMarkerCurvesMaxSkipLength =
                                                            this.GetMeshData_Double(
                                                                "SubObject_ContainmentNestingSmoothDistanceMarkerCurvesMaxSkipLength" +
                                                                str) ?? 0.0);
                                                    viewerObject.SetMeshData_Double(
                                                        "NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesSubdivisionLimit",
                                                        rmp.NestingSmoothDistanceMarkerCurvesSubdivisionLimit =
                                                            this.GetMeshData_Double(
                                                                "SubObject_ContainmentNestingSmoothDistanceMarkerCurvesSubdivisionLimit" +
                                                                str) ?? 0.0);
                                                    viewerObject.SetMeshData_Double(
                                                        "NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit",
                                                        rmp.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit =
                                                            this.GetMeshData_Double(
                                                                "SubObject_ContainmentNestingSmoothDistanceMarkerCurvesMinEdgeLengthInit" +
                                                                str) ?? 0.0);
                                                }
                                                else
                                                {
                                                    rmp.NestingSmoothDistanceMarkerCurves = false;
                                                }
                                            }

                                            if ((object)viewerObject != null &&
                                                DentalData.Config.ApplicationSettings
                                                    .NestindDebugShowLoadedDistanceMarkersStoreDebug)
                                                viewerObject.__SaveToDebugFile(@"CreateDistanceMarkerFromCurves.eoff");
                                            // The loop ends at the first part that gets this far,
                                            // even if CreateDistanceMarkerFromCurves returned
                                            // null. In that case the fresh marker below is used
                                            // instead.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Stale data found on any part scanned before the break triggers deletion of all
            // stored containment metadata, unless the object is in a CNC file.
            if (flag)
            {
                if (!(this.IsInCNCFile ?? false))
                {
                    this._DeleteDistanceMarkerIsGeneratedFromStoredCurves();
                }
            }
        }

        // The fresh marker is also built in debug mode so that it can be saved next to the loaded
        // one for comparison.
        if ((object)viewerObject == null || DentalData.Config.ApplicationSettings.NestindDebugShowLoadedDistanceMarkersStoreDebug)
        {
            ViewerObject viewerObject2 = GreenBody.CreateDistanceMarker(rmp, mbox, typeOfMarkerFlags, addToViewer);
            if ((object)viewerObject2 != null)
            {
                // A freshly built smoothed marker is tagged with the smoothing int 1 and with
                // rmp's current parameters, using the same keys as a loaded one.
                if (rmp.NestingSmoothDistanceMarkerCurves)
                {
                    viewerObject2.SetMeshData_Int("NestingDistanceMarker_NestingSmoothDistanceMarkerCurves", 1);
                    viewerObject2.SetMeshData_Double(
                        "NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesMaxExteriorError",
                        rmp.NestingSmoothDistanceMarkerCurvesMaxExteriorError);
                    viewerObject2.SetMeshData_Double(
                        "NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesMaxInteriorError",
                        rmp.NestingSmoothDistanceMarkerCurvesMaxInteriorError);
                    viewerObject2.SetMeshData_Double(
                        "NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesMaxSkipLength",
                        rmp.NestingSmoothDistanceMarkerCurvesMaxSkipLength);
                    viewerObject2.SetMeshData_Double(
                        "NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesSubdivisionLimit",
                        rmp.NestingSmoothDistanceMarkerCurvesSubdivisionLimit);
                    viewerObject2.SetMeshData_Double(
                        "NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit",
                        rmp.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit);
                }

                if (DentalData.Config.ApplicationSettings.NestindDebugShowLoadedDistanceMarkersStoreDebug)
                    viewerObject2.__SaveToDebugFile(@"CreateDistanceMarkerNew.eoff");
                // The fresh marker is kept only when nothing was loaded. In debug mode with a
                // loaded marker, the fresh one is disposed after saving and the loaded one is
                // returned.
                if ((object)viewerObject == null)
                {
                    viewerObject = viewerObject2;
                    tryLoadFromExistingStoredDistanceMarkerCurves = false;
                }
                else
                {
                    viewerObject2.Dispose();
                }
            }
        }

        return viewerObject;
    }

    /// <summary>
    /// Extracts a closed outline from a marker by cutting it with the horizontal plane through its
    /// Location and walking the resulting mesh path. It returns null when the path is empty or any
    /// exception is thrown. When the cut returns null, the uncut marker is walked instead.
    /// </summary>
    internal static List<Vec3> CreateCurveFromDistanceMarker(ViewerObject vo)
    {
        List<Vec3> vec3List = new List<Vec3>();
        ViewerObject viewerObject = vo.CutMeshByPlane(new CPlane(Vec3.AxisZ, vo.Location), 0, FeatureLabel.Default);
        if ((object)viewerObject == null)
            viewerObject = vo;
        try
        {
            MeshWay meshWay = new MeshWay(viewerObject, FeatureLabel.Default, FeatureLabel.Default, true, true);
            if (meshWay.Count == 0)
                return null;
            double param = DentalData.Config.ApplicationSettings
                .NestingDistanceMarkerContainmentCurveRemoveDuplicatePointsAlongMillingAxisMaxDistance;
            // A negative setting turns off both point-thinning passes.
            bool flag = param >= 0.0;
            foreach (Vertex vertex in meshWay)
            {
                Vec3 position = vertex.Position;
                if (flag && vec3List.Count > 0)
                {
                    // Only the XY distance is measured, so points stacked along the milling axis
                    // collapse. For example, with a limit of 0.01, points (0,0,0) and (0.005,0,1)
                    // are 0.005 apart, and the second one is dropped.
                    Vec3 vec3 = position - vec3List[vec3List.Count - 1];
                    if (vec3.LengthXY <= param)
                        continue;
                }
                vec3List.Add(position);
            }
            if (flag)
            {
                int index = vec3List.Count - 1;
                // Trailing points that come back within the limit of the first point are removed.
                // The index > 2 bound keeps at least three points.
                while (index > 2 && (vec3List[index] - vec3List[0]).LengthXY <= param)
                {
                    vec3List.RemoveAt(index);
                    --index;
                }
            }
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            // Only the object produced by the cut is disposed. The caller's marker is never
            // disposed here, including on the early null return.
            if ((object)viewerObject != null && (object)vo != (object)viewerObject)
                viewerObject.Dispose();
        }

        return vec3List;
    }

    /// <summary>
    /// Asks for a forced marker update once interaction has settled. Repeated calls only raise the
    /// flags, so several requests lead to one update. If the object is disposed, or not in the
    /// viewer or the nesting, the timer is stopped and released instead.
    /// </summary>
    public void UpdateDistanceMarkerStateForceUpdateSoon(bool? includeVisualizationUpdate = null)
    {
        if (base.IsDisposedViewerObject || base.IsDisposedViewerObjectIgnoreingViewerReference || !base.IsAddedToViewer || !this.IsAddedToNesting)
        {
            if (this._UpdateDistanceMarkerStateForceUpdateSoonTimer != null)
            {
                this._UpdateDistanceMarkerStateForceUpdateSoonTimer.Stop();
                this._UpdateDistanceMarkerStateForceUpdateSoonTimer = null;
            }
            return;
        }
        
        // Only the null case does anything here. An existing timer, whether running or stopped, is
        // reused.
        if (this._UpdateDistanceMarkerStateForceUpdateSoonTimer == null || !this._UpdateDistanceMarkerStateForceUpdateSoonTimer.IsEnabled)
        {
            if (this._UpdateDistanceMarkerStateForceUpdateSoonTimer == null)
            {
                this._UpdateDistanceMarkerStateForceUpdateSoonTimer = new DispatcherTimer(DispatcherPriority.Background);
                _UpdateDistanceMarkerStateForceUpdateSoonTimer.Interval = TimeSpan.FromMilliseconds(300);
                _UpdateDistanceMarkerStateForceUpdateSoonTimer.Tick += _UpdateDistanceMarkerStateForceUpdateSoon_TimerTick;
            }
        }
        
        if ((includeVisualizationUpdate ?? false))
        {
            this._UpdateDistanceMarkerForceUpdateSoon_IncludeVisualizationUpdate = true;
        }
        
        this._UpdateDistanceMarkerForceUpdateSoon = true;
        _UpdateDistanceMarkerStateForceUpdateSoonTimer.Start();
    }

    /// <summary>
    /// Runs the deferred update on the dispatcher. Conditions that make the update pointless stop
    /// the timer. Recent or held mouse buttons, or freeforming in progress, only return early, so
    /// the timer keeps running and tries again after the next 300 ms.
    /// </summary>
    private void _UpdateDistanceMarkerStateForceUpdateSoon_TimerTick(object sender, EventArgs e)
    {
        if (this._UpdateDistanceMarkerStateForceUpdateSoonTimer == null)
            return;
        if (!this._UpdateDistanceMarkerStateForceUpdateSoonTimer.IsEnabled)
            return;

        DentalData.Scene scene = this.Scene;
        if (!(this._UpdateDistanceMarkerForceUpdateSoon ?? false) 
            ||  this.IsDisposedViewerObject 
            || this.IsDisposedViewerObjectOrIsDisposalInProgress 
            || !this.IsAddedToNesting 
            || !this.IsAddedToViewer 
            || scene == null 
            || scene.IsTemporaryOrBackgroundThreadSceneThatWillNeverBeShown)
        {
            this._UpdateDistanceMarkerStateForceUpdateSoonTimer.Stop();
            return;
        }

        // A press of either button within the last 500 ms postpones the update, which avoids
        // rebuilding the marker in the middle of a click or drag.
        if ((DateTime.Now - scene.GetLastMouseDownTime(MouseButtons.Left)).TotalMilliseconds < 500 
            || (DateTime.Now - scene.GetLastMouseDownTime(MouseButtons.Right)).TotalMilliseconds < 500)
            return;

        if (System.Windows.Input.Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            return;
        if (System.Windows.Input.Mouse.RightButton == System.Windows.Input.MouseButtonState.Pressed)
            return;
        if (scene.IsFreeformingGoingOnRightNow(false))
            return;
        
        // The pending flag is cleared and the timer stopped before the work starts, so a request
        // made during the update starts the timer again instead of being lost.
        this._UpdateDistanceMarkerForceUpdateSoon = false;
        this._UpdateDistanceMarkerStateForceUpdateSoonTimer.Stop();
        using (new HourGlassHolder())
        {
            // Always a forced recreate, regardless of what the requests passed in.
            this.UpdateDistanceMarkerState(true);
            if (this._UpdateDistanceMarkerForceUpdateSoon_IncludeVisualizationUpdate ?? false)
            {
                this.UpdateSurfaceVisualizationModeIfNeeded(true);
                this.UpdateVisualizers();
                this._UpdateDistanceMarkerForceUpdateSoon_IncludeVisualizationUpdate = false;
            }
        }
    }


    /// <summary>
    /// Uses false for the temporary-nesting and load-situation override.
    /// </summary>
    public bool UpdateDistanceMarkerState(bool forceRecreate, out bool didUpdate)
    {
        return this.UpdateDistanceMarkerState(forceRecreate, out didUpdate, false);
    }

    /// <summary>
    /// Passes false for the last argument of the four-argument overload.
    /// </summary>
    public bool UpdateDistanceMarkerState(bool forceRecreate, out bool didUpdate, bool evenForceDoingItForTemporaryNestingsOrLoadSituations)
    {
        return this.UpdateDistanceMarkerState(forceRecreate, out didUpdate, evenForceDoingItForTemporaryNestingsOrLoadSituations, false);
    }

    /// <summary>
    /// The base class never disables the marker. Derived types can override this.
    /// </summary>
    public virtual bool DistanceMarkerDisabledCompletely => false;
}
