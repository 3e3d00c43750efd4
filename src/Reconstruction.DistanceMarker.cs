/*
 * Builds and tears down a reconstruction's distance marker and schedules deferred refreshes of its
 * state. Creation first tries, if the caller asks, to rebuild the marker from top and bottom
 * containment curves stored per part in mesh data. Stored data is used only when its stamp-out
 * axis and three stored distance and angle settings agree with the current ones; on a conflict the
 * stored data is cleared, unless the object is in a CNC file. When no stored marker results, a
 * fresh one is built from the material-removal properties. Refresh requests set pending flags and
 * start a 300 ms background dispatcher timer; its tick waits until the mouse is idle before
 * calling UpdateDistanceMarkerState(true).
 */
using System;
using DentalConfig;
using DentalData;
using System.Collections.Generic;
using System.Diagnostics;
using DentalBaseDotNet;
using System.Windows.Input;

using _Vec3 = DentalBaseDotNet.Vec3;
using _ViewerObject = DentalBaseDotNet.ViewerObject;
using _SimplePlane = DentalBaseDotNet.CPlane;
using _MeshWay = DentalBaseDotNet.MeshWay;
using _BBox3f = DentalBaseDotNet.OBox3;
using _GreenBody = DentalBaseDotNet.GreenBody;
using static DentalData.Config;

namespace DentalNesting
{
    public partial class Reconstruction : ViewerObject
    {
        #region DistanceMarker

        /// <summary>
        /// Clears every stored containment and smoothing key, first without a suffix and then with
        /// suffixes "_0" up to "_(SubObject_Count-1)". Unless told to clear metadata only, it also
        /// deletes a marker that was built from those stored curves, so no marker outlives the data
        /// it came from.
        /// </summary>
        public void _DeleteDistanceMarkerIsGeneratedFromStoredCurves(bool deleteMetaDataOnly = false)
        {
            // A missing or negative count becomes zero, so only the unsuffixed pass runs.
            int subObjectCount = GetMeshData_Int("SubObject_Count") ?? 0;
            if (subObjectCount < 0)
                subObjectCount = 0;
            // Starting at -1 adds one pass for the unsuffixed base keys; a count of 2 gives the
            // suffixes "", "_0" and "_1".
            for (int i = -1; i < subObjectCount; i++)
            {
                string subObjectStringSuffix = "";

                if (i >= 0)
                    subObjectStringSuffix += "_" + i.ToString();

                ClearMeshData("SubObject_AxisContainment" + subObjectStringSuffix);

                ClearMeshData("SubObject_ContainmentEngineBuild" + subObjectStringSuffix);
                ClearMeshData("SubObject_ContainmentBuildString" + subObjectStringSuffix);

                ClearMeshData("SubObject_MarginContainmentTop" + subObjectStringSuffix);
                ClearMeshData("SubObject_MarginContainmentBottom" + subObjectStringSuffix);

                ClearMeshData("SubObject_ContainmentNestingSmoothDistanceMarkerCurves" + subObjectStringSuffix);
                ClearMeshData("SubObject_ContainmentNestingSmoothDistanceMarkerCurvesMaxExteriorError" + subObjectStringSuffix);
                ClearMeshData("SubObject_ContainmentNestingSmoothDistanceMarkerCurvesMaxInteriorError" + subObjectStringSuffix);
                ClearMeshData("SubObject_ContainmentNestingSmoothDistanceMarkerCurvesMaxSkipLength" + subObjectStringSuffix);
                ClearMeshData("SubObject_ContainmentNestingSmoothDistanceMarkerCurvesSubdivisionLimit" + subObjectStringSuffix);
                ClearMeshData("SubObject_ContainmentNestingSmoothDistanceMarkerCurvesMinEdgeLengthInit" + subObjectStringSuffix);
            }

            // Callers that clear metadata only keep the current marker mesh and leave the
            // stored-curves flag as it is.
            if (deleteMetaDataOnly)
                return;

            // Only a marker built from stored curves is deleted here; a null flag counts as false.
            if (m_DistanceMarkerIsGeneratedFromStoredCurves ?? false)
            {
                if (m_DistanceMarker != null && m_DistanceMarker.VertexCount > 0)
                {
                    DeleteDistanceMarker();
                    m_DistanceMarkerIsGeneratedFromStoredCurves = false;
                    UpdateDistanceMarkerState(false);

                    // A nesting marked as written only is invalidated, since the marker it was
                    // written with no longer exists.
                    if (Nesting.NestingWasWrittenFlagOnly ?? false)
                    {
                        Nesting.NestingInvalidateWrittenStatus();
                    }
                }
            }

            // The flag is reset even when there was no marker with vertices to delete.
            m_DistanceMarkerIsGeneratedFromStoredCurves = false;
        }

        /// <summary>
        /// Treats two stamp-out directions as equal when every component differs by at most 1e-5.
        /// Example: (0,0,1) and (0,0.000001,1) are equal, but (0,0,1) and (0,0.001,1) are not. A
        /// NaN or infinite vector matches only another such vector, and only when allowNaN is true.
        /// </summary>
        public static bool AreStampoutDirectionsEqual(_Vec3 a, _Vec3 b, bool allowNaN)
        {
            if (a.isNaN_Or_Infinity)
            {
                if (!allowNaN)
                    return false;

                return b.isNaN_Or_Infinity;
            }

            if (b.isNaN_Or_Infinity)
                return false;

            _Vec3 deltaVector = (a - b).Abs;
            if (deltaVector[deltaVector.MaxCoord] > 1e-5)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true as soon as any part has a stored top curve with more than two points,
        /// looked up by the part's SubObjectID. A null or empty part list gives false.
        /// </summary>
        public bool _IsDistanceMarkerInStoredCurves()
        {
            if (m_Parts == null || m_Parts.Count == 0) return false;

            foreach (Part part in m_Parts)
            {
                Part subObject = part;

                List<_Vec3> top = GetMeshData_PointArray("SubObject_MarginContainmentTop_" + subObject.SubObjectID.ToString(), true);
                if (top != null && top.Count > 2)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a marker object, or null if neither loading nor fresh creation succeeds. rmp is
        /// passed by ref because the smoothing settings found in stored data are written back into
        /// it. tryLoadFromExistingStoredDistanceMarkerCurves comes back false whenever the freshly
        /// built marker is the one returned.
        /// </summary>
        public _ViewerObject CreateSeparatedDistanceMarker(ref _GreenBody.RemoveMaterialProperties rmp, _BBox3f mbox, int typeOfMarkerFlags, bool addToViewer, ref bool tryLoadFromExistingStoredDistanceMarkerCurves)
        {
            _ViewerObject distanceMarkerObject = null;

            if (tryLoadFromExistingStoredDistanceMarkerCurves)
            {
                // Set by any part whose stored data conflicts with the current settings; it does
                // not stop the loop, so later parts can still supply a marker.
                bool markerDataLoadDeemedNotUsable = false;
                foreach (Part part in m_Parts)
                {
                    var subObject = part;

                    _Vec3? axisStampout = GetMeshData_Direction("SubObject_AxisContainment_" + subObject.SubObjectID.ToString(), true);
                    // A missing, non-finite or zero stored axis skips the part without marking the
                    // stored data unusable.
                    if (axisStampout != null && !(axisStampout.Value).isNaN_Or_Infinity && !(axisStampout.Value).isZeroVector)
                    {
                        // An axis mismatch rejects the data only when typeOfMarkerFlags is 0; with
                        // other flags the stored axis is used as it is.
                        if (!AreStampoutDirectionsEqual(axisStampout.Value, rmp.StampOutAxisWorld, false) && typeOfMarkerFlags == 0)
                        {
                            ErrorReporting.HandleException(new Exception("Nesting-WARNING: CreateSeparatedDistanceMarker stamp out axis inconsistencies"), true);

                            markerDataLoadDeemedNotUsable = true;
                        }
                        else
                        {
                            List<_Vec3> top = GetMeshData_PointArray("SubObject_MarginContainmentTop_" + subObject.SubObjectID.ToString(), true);
                            // Both the top and the bottom curve need more than two points to
                            // outline a marker.
                            if (top != null && top.Count > 2)
                            {
                                List<_Vec3> bottom = GetMeshData_PointArray("SubObject_MarginContainmentBottom_" + subObject.SubObjectID.ToString(), true);
                                if (bottom != null && bottom.Count > 2)
                                {
                                    string subObjectSuffix = "_" + subObject.SubObjectID.ToString();

                                    double? blockMinmumDistance = GetMeshData_Double("SubObject_ContainmentBlockMinmumDistance" + subObjectSuffix);
                                    // The comparison is skipped when either the stored or the
                                    // current value is missing or NaN. Otherwise a difference
                                    // above 1e-3 rejects the data: 0.5 against 0.5005 passes, 0.5
                                    // against 0.502 does not. The two checks that follow use the
                                    // same rule.
                                    if (!double.IsNaN(blockMinmumDistance ?? double.NaN) && !double.IsNaN(m_BlockMinmumDistance) && Math.Abs(m_BlockMinmumDistance - blockMinmumDistance.Value) > 1e-3)
                                    {

                                        //Non matching sttings
                                        markerDataLoadDeemedNotUsable = true;
                                    }
                                    else
                                    {
                                        double? reconstructionMinmumDistance = GetMeshData_Double("SubObject_ContainmentReconstructionMinmumDistance" + subObjectSuffix);
                                        if (!double.IsNaN(reconstructionMinmumDistance ?? double.NaN) && !double.IsNaN(m_ReconstructionMinimumDistance) && Math.Abs(m_ReconstructionMinimumDistance - reconstructionMinmumDistance.Value) > 1e-3)
                                        {
                                            //Non matching sttings
                                            markerDataLoadDeemedNotUsable = true;
                                        }
                                        else
                                        {
                                            double? blockMaterialSpaceAngle = GetMeshData_Double("SubObject_ContainmentBlockMaterialSpaceAngle" + subObjectSuffix);
                                            if (!double.IsNaN(blockMaterialSpaceAngle ?? double.NaN) && !double.IsNaN(m_BlockMaterialSpaceAngle) && Math.Abs(m_BlockMaterialSpaceAngle - blockMaterialSpaceAngle.Value) > 1e-3)
                                            {
                                                //Non matching sttings
                                                markerDataLoadDeemedNotUsable = true;
                                            }
                                            else
                                            {
                                                Trace.WriteLine("Using existing containment curves from ContainmentBuildString_=" + GetMeshData_String("SubObject_ContainmentBuildString_" + subObject.SubObjectID.ToString())
                                                    + " ContainmentEngineBuild_=" + GetMeshData_Int("SubObject_ContainmentEngineBuild_" + subObject.SubObjectID.ToString()) + " for " + Name);

                                                int? smoothed = GetMeshData_Int("SubObject_ContainmentNestingSmoothDistanceMarkerCurves" + subObjectSuffix);
                                                // Any stored value above zero means the curves were
                                                // smoothed; a missing value means unsmoothed.
                                                bool segmentCurvesSmoothed = (smoothed ?? 0) > 0;

                                                // The minimum edge length passed is rmp's current
                                                // value when smoothed and 0 otherwise; the stored
                                                // value is copied into rmp only after this call.
                                                distanceMarkerObject = GreenBody.CreateDistanceMarkerFromCurves(Viewer, top, bottom, axisStampout.Value, mbox, typeOfMarkerFlags, addToViewer, segmentCurvesSmoothed ? rmp.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit : 0);

                                                if (distanceMarkerObject != null)
                                                {
                                                    if (segmentCurvesSmoothed)
                                                    {
                                                        // The stored smoothing parameters go both into rmp
                                                        // and onto the new marker's mesh data, so the caller
                                                        // and the marker report the settings the curves were
                                                        // made with. Missing stored doubles become 0.
                                                        rmp.NestingSmoothDistanceMarkerCurves = true;

                                                        distanceMarkerObject.SetMeshData_Int("NestingDistanceMarker_NestingSmoothDistanceMarkerCurves",
                                                            this.GetMeshData_Int("SubObject_ContainmentNestingSmoothDistanceMarkerCurves" + subObjectSuffix));

                                                        distanceMarkerObject.SetMeshData_Double("NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesMaxExteriorError",
                                                            rmp.NestingSmoothDistanceMarkerCurvesMaxExteriorError = this.GetMeshData_Double("SubObject_ContainmentNestingSmoothDistanceMarkerCurvesMaxExteriorError" + subObjectSuffix) ?? 0);

                                                        distanceMarkerObject.SetMeshData_Double("NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesMaxInteriorError",
                                                            rmp.NestingSmoothDistanceMarkerCurvesMaxInteriorError = this.GetMeshData_Double("SubObject_ContainmentNestingSmoothDistanceMarkerCurvesMaxInteriorError" + subObjectSuffix) ?? 0);

                                                        distanceMarkerObject.SetMeshData_Double("NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesMaxSkipLength",
                                                            rmp.NestingSmoothDistanceMarkerCurvesMaxSkipLength = this.GetMeshData_Double("SubObject_ContainmentNestingSmoothDistanceMarkerCurvesMaxSkipLength" + subObjectSuffix) ?? 0);

                                                        distanceMarkerObject.SetMeshData_Double("NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesSubdivisionLimit",
                                                            rmp.NestingSmoothDistanceMarkerCurvesSubdivisionLimit = this.GetMeshData_Double("SubObject_ContainmentNestingSmoothDistanceMarkerCurvesSubdivisionLimit" + subObjectSuffix) ?? 0);

                                                        distanceMarkerObject.SetMeshData_Double("NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit",
                                                            rmp.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit = this.GetMeshData_Double("SubObject_ContainmentNestingSmoothDistanceMarkerCurvesMinEdgeLengthInit" + subObjectSuffix) ?? 0);
                                                    }
                                                    else
                                                    {
                                                        rmp.NestingSmoothDistanceMarkerCurves = false;
                                                    }
                                                }

                                                if (distanceMarkerObject != null && ApplicationSettings.NestindDebugShowLoadedDistanceMarkersStoreDebug)
                                                {
                                                    distanceMarkerObject.__SaveToDebugFile("CreateDistanceMarkerFromCurves.eoff");
                                                }

                                                // The loop ends at the first part with matching,
                                                // complete data, even when building from its curves
                                                // returned null; no later part is tried.
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Clearing runs if any visited part was rejected, even when a later part produced
                // a marker. Data inside a CNC file is never cleared here.
                if (markerDataLoadDeemedNotUsable)
                {
                    if (!(IsInCNCFile ?? false))
                        this._DeleteDistanceMarkerIsGeneratedFromStoredCurves(false);
                }
            }

            // A fresh marker is built when nothing was loaded; in the debug mode it is also built
            // beside a loaded one so both can be written to debug files.
            if (distanceMarkerObject == null || ApplicationSettings.NestindDebugShowLoadedDistanceMarkersStoreDebug)
            {
                var vo = GreenBody.CreateDistanceMarker(rmp, mbox, typeOfMarkerFlags, addToViewer);

                if (vo != null)
                {
                    // The fresh marker is tagged with rmp's smoothing parameters in the same keys
                    // the loaded path uses, with 1 as the on value.
                    if (rmp.NestingSmoothDistanceMarkerCurves)
                    {
                        vo.SetMeshData_Int("NestingDistanceMarker_NestingSmoothDistanceMarkerCurves", 1);

                        vo.SetMeshData_Double("NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesMaxExteriorError",
                           rmp.NestingSmoothDistanceMarkerCurvesMaxExteriorError);

                        vo.SetMeshData_Double("NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesMaxInteriorError",
                            rmp.NestingSmoothDistanceMarkerCurvesMaxInteriorError);

                        vo.SetMeshData_Double("NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesMaxSkipLength",
                            rmp.NestingSmoothDistanceMarkerCurvesMaxSkipLength);

                        vo.SetMeshData_Double("NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesSubdivisionLimit",
                            rmp.NestingSmoothDistanceMarkerCurvesSubdivisionLimit);

                        vo.SetMeshData_Double("NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit",
                            rmp.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit);
                    }

                    if (ApplicationSettings.NestindDebugShowLoadedDistanceMarkersStoreDebug)
                        vo.__SaveToDebugFile("CreateDistanceMarkerNew.eoff");

                    // If a loaded marker exists, the fresh one served only for the debug file and
                    // is disposed; the loaded marker is returned.
                    if (distanceMarkerObject == null)
                    {
                        distanceMarkerObject = vo;
                        tryLoadFromExistingStoredDistanceMarkerCurves = false;
                    }
                    else
                    {
                        vo.Dispose();
                    }

                }
            }

            return distanceMarkerObject;
        }

        /// <summary>
        /// Slices the marker mesh with a plane through its Location whose normal is the Z axis and
        /// returns the positions along the resulting MeshWay. If the cut yields nothing the whole
        /// mesh is walked instead. Null is returned when the way has no points or any exception
        /// occurs. The cut mesh is disposed in the finally block, but the input object never is.
        /// </summary>
        internal static List<_Vec3> CreateCurveFromDistanceMarker(ViewerObject vo)
        {
            var tops = new List<_Vec3>();
            var voCut = vo.CutMeshByPlane(new _SimplePlane(_Vec3.AxisZ, vo.Location), 0, 0);
            if (voCut == null)
            {
                voCut = vo;
            }
            try
            {
                var mw = new _MeshWay(voCut);
                if (mw.Count == 0)
                {
                    return null;
                }
                foreach (var p in mw)
                {
                    _Vec3 pos = p.Position;
                    tops.Add(pos);
                }
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (voCut != null && vo != voCut)
                {
                    voCut.Dispose();
                }
            }

            return tops;
        }

        #endregion

        #region Update DistanceMarker

        /// <summary>
        /// Requests a marker state refresh after a short delay instead of running it now. If the
        /// object is disposed or not in both the viewer and a nesting, any pending timer is stopped
        /// and dropped. The timer is created once with background priority and a 300 ms interval;
        /// repeated requests reuse it.
        /// </summary>
        public void UpdateDistanceMarkerStateForceUpdateSoon(bool? includeVisualizationUpdate = null)
        {
            if (this.IsDisposedViewerObject || this.IsDisposedViewerObjectIgnoreingViewerReference || !this.IsAddedToViewer || !this.IsAddedToNesting)
            {
                if (_UpdateDistanceMarkerStateForceUpdateSoonTimer != null)
                {
                    _UpdateDistanceMarkerStateForceUpdateSoonTimer.Stop();
                    _UpdateDistanceMarkerStateForceUpdateSoonTimer = null;
                }

                return;
            }

            if (_UpdateDistanceMarkerStateForceUpdateSoonTimer == null || !_UpdateDistanceMarkerStateForceUpdateSoonTimer.IsEnabled)
            {
                if (_UpdateDistanceMarkerStateForceUpdateSoonTimer == null)
                {
                    _UpdateDistanceMarkerStateForceUpdateSoonTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background);
                    _UpdateDistanceMarkerStateForceUpdateSoonTimer.Interval = TimeSpan.FromMilliseconds(300);
                    _UpdateDistanceMarkerStateForceUpdateSoonTimer.Tick += _UpdateDistanceMarkerStateForceUpdateSoon_TimerTick;
                }
            }

            // The visualization request only ever turns on here; once set, it stays on until a
            // tick carries it out, even if later calls pass false.
            if (includeVisualizationUpdate ?? false)
            {
                _UpdateDistanceMarkerForceUpdateSoon_IncludeVisualizationUpdate = true;
            }

            _UpdateDistanceMarkerForceUpdateSoon = true;
            // The timer is not null here, since the block above creates it whenever it was
            // missing.
            _UpdateDistanceMarkerStateForceUpdateSoonTimer.Start();
        }

        /// <summary>
        /// Performs a pending refresh, but only once the user is not interacting. The timer stops
        /// for good when nothing is pending, the object is disposed or detached, or the scene is
        /// temporary or never shown. While either mouse button is down, was pressed within the last
        /// 500 ms, or freeforming is active, the tick returns with the timer still running, so it
        /// retries every 300 ms.
        /// </summary>
        private void _UpdateDistanceMarkerStateForceUpdateSoon_TimerTick(object sender, EventArgs e)
        {
            // Ignores a tick that arrives after the timer was stopped or dropped.
            if (_UpdateDistanceMarkerStateForceUpdateSoonTimer == null || !_UpdateDistanceMarkerStateForceUpdateSoonTimer.IsEnabled)
                return;

            var scene = this.Scene;

            if(!(_UpdateDistanceMarkerForceUpdateSoon ?? false) || this.IsDisposedViewerObject || this.IsDisposedViewerObjectOrIsDisposalInProgress || !this.IsAddedToNesting || !this.IsAddedToViewer || scene == null || scene.IsTemporaryOrBackgroundThreadSceneThatWillNeverBeShown)
            {
                _UpdateDistanceMarkerStateForceUpdateSoonTimer.Stop();
                return;
            }

            if ( (DateTime.Now - scene.GetLastMouseDownTime(System.Windows.Forms.MouseButtons.Left)).TotalMilliseconds < 500 || (DateTime.Now - scene.GetLastMouseDownTime(System.Windows.Forms.MouseButtons.Right)).TotalMilliseconds < 500)
                return;

            if (Mouse.LeftButton == MouseButtonState.Pressed)
                return;

            if (Mouse.RightButton == MouseButtonState.Pressed)
                return;

            if (scene.IsFreeformingGoingOnRightNow())
                return;
            
            // The pending flag is cleared and the timer stopped before updating, so a request made
            // during the update arms the timer again.
            _UpdateDistanceMarkerForceUpdateSoon = false;
            _UpdateDistanceMarkerStateForceUpdateSoonTimer.Stop();

            // Shows an hourglass while the forced recreation runs.
            using (new HourGlassHolder())
            {
                UpdateDistanceMarkerState(true);

                if (_UpdateDistanceMarkerForceUpdateSoon_IncludeVisualizationUpdate ?? false)
                {
                    UpdateSurfaceVisualizationModeIfNeeded(true);
                    UpdateVisualizers();

                    // Cleared only after the visualization update has run, so a skipped tick keeps
                    // the request.
                    _UpdateDistanceMarkerForceUpdateSoon_IncludeVisualizationUpdate = false;
                }
            }
        }

        #endregion

        /// <summary>
        /// Forwards to the fuller overload with the temporary-nesting and load-situation override
        /// switched off.
        /// </summary>
        public bool UpdateDistanceMarkerState(bool forceRecreate, out bool didUpdate)
        {
            return UpdateDistanceMarkerState(forceRecreate, out didUpdate, false);
        }

        /// <summary>
        /// Forwards with the last option of the fuller overload set to false.
        /// </summary>
        public bool UpdateDistanceMarkerState(bool forceRecreate, out bool didUpdate, bool evenForceDoingItForTemporaryNestingsOrLoadSituations)
        {
            return UpdateDistanceMarkerState(forceRecreate, out didUpdate, evenForceDoingItForTemporaryNestingsOrLoadSituations, false);
        }

        /// <summary>
        /// Always false in this class; a derived class can override it to turn the marker off
        /// entirely.
        /// </summary>
        public virtual bool DistanceMarkerDisabledCompletely => false;
    }
}
