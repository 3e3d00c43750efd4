/*
 * Places a reconstruction inside the material block and reports whether the result is acceptable.
 * It also decides whether a file path can be imported. PlaceReconstruction first rejects objects
 * it must not move, flattens the object onto the block's mid plane and applies any externally
 * imported nesting data. It then takes one of three routes: centring on the holder area, a lazy
 * grid scan using downward ray probes and box overlap tests, or an advanced rotate-and-scan
 * search. The advanced search scores each candidate pose by distance-marker collision counts and
 * keeps the best one. The temporary distance markers are disposed in a finally block, and the
 * object's height is reset afterwards unless imported data set it. IsSupportedImportFileType runs
 * a series of extension, settings and companion-file checks, and the first one that matches
 * returns true.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using System.Windows.Forms;
using ExoNetBinarySerialization;
using welnodor.Maintenance;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using DentalNesting.DentalCAMReaders.Importer;
using DentalConfig.CAM;

namespace DentalNesting
{
    public partial class Nesting : System.IDisposable, INesting
    {
        /// <summary>
        /// Returns true when a placement was applied. In the advanced route, it returns true only
        /// when some candidate pose stayed within the allowed collision count. It returns false for
        /// ineligible objects, when there is no block, in temporary hidden nesting, or when
        /// placement is turned off in settings. A null lazy_only lets the settings decide; true or
        /// false from the caller overrides them.
        /// </summary>
        public bool PlaceReconstruction(Reconstruction rec, bool? lazy_only)
        {
            // Blocks, stabilizers and objects with a fixed position are never moved by this
            // method, and a null reconstruction simply yields false.
            if (rec == null || rec is MaterialBlock || rec is Stabilizer || rec.IsPositionFixed)
            {
                return false;

            }
            // With lazy_only null, the lazy route is used exactly when advanced placement is not
            // allowed in the application settings.
            bool lazy = lazy_only ?? !Config.ApplicationSettings.NestingPlaceReconstructionsAllowAdvanced;
            var mb = MaterialBlockBeforeFirstStampOut;
            if (IsTemporaryHiddenNesting)
            {

                return false;
            }
            if (mb == null)
            {
                return false;
            }
            ExoAppInfo.StatisticsLogUsage("Nesting.PlaceReconstruction");
            // When the block uses preform placement, the whole search below is skipped. The result
            // then comes only from the premill abutment update, so outside premill abutment mode
            // the call returns false.
            if (mb.PreformPlacementUsed)
            {
                return (InPremillAbutmentMode && PremillAbutments.UpdatePreformPlacementInCurrentBlock(rec));
            }

            // The 4-axis rotation fit runs before any translation so the later footprint boxes
            // match the final orientation. It runs again further down whenever
            // Limit4AxisMachineMovement is set, so with both flags on it runs twice.
            if (Config.ApplicationSettings.NestingLimit4AxisWhenLoadingIntoBlank && Limit4AxisMachineMovement)
            {
                BestFitRotationFor4AxisMachines(rec,true);
            }

            Vec3 axisZ = MachineAxisZ;

            // The reference height is the centre of the block's bounding box, or the origin when
            // the block has no triangles. Later grid positions reuse its z value.
            Vec3 zPlaneLocation = Vec3.Zero;

            if (MaterialBlock != null && MaterialBlock.TriangleCount > 0)
            {
                zPlaneLocation = MaterialBlock.BoundingBox.Center;
            }
            CPlane zPlaneHorizontal = new CPlane(axisZ, zPlaneLocation);
            // Projecting onto the plane normal to machine Z through that centre puts the object at
            // the block's mid height before any XY search starts.
            rec.Location = zPlaneHorizontal.projectPoint(rec.Location);


            bool didExternalImportNestingInformation = false;
            // Imported nesting information is tried before the settings check below, so it still
            // applies when automatic placement is disabled. If it succeeds and at most one
            // reconstruction exists, there is nothing to avoid and the method stops. Otherwise the
            // flag keeps the later steps from re-centring the object and from overwriting its
            // height.
            var rezPII = PlaceReconstructionAccordingToExternalImportedNestingInformation(rec, null, true);
            if (rezPII==true)
            {
                didExternalImportNestingInformation = true;
                DentalConfig.ErrorReporting.AddSessionEvent("Nesting PlaceReconstruction applied PlaceReconstructionAccordingToExternalImportedNestingInformation");
                if (ReconstructionCount <= 1)
                {
                    return true;
                }
            }

            if (!Config.ApplicationSettings.NestingPlaceReconstructions)
            {
                return (false);
            }

            // Seeding with 0 makes the fallback random positions repeatable. Because the generator
            // is kept in a field, the sequence continues across later calls rather than
            // restarting.
            if (_PlaceReconstructionRandom == null)
            {
                _PlaceReconstructionRandom = new Random(0);
            }
            bool hasHolderArea = MaterialBlockSupportHolderArea != null && MaterialBlockSupportHolderArea.TriangleCount > 0;
            Vec3 supportHolderAreaAxis = MaterialBlockSupportHolderAreaAxis;


            // This builds a local frame: axis is machine Z (world Z if that is invalid), and
            // localAxis is the holder-area axis (machine Y if invalid) projected into the plane
            // normal to axis.
            Vec3 axis = MachineAxisZ;
            Vec3 localAxis = supportHolderAreaAxis;
            if (axis.isNaN_Or_Infinity || axis.isZeroVector)
            {
                axis = Vec3.AxisZ;
            }
            if (localAxis.isNaN_Or_Infinity || localAxis.isZeroVector)
            {
                localAxis = MachineAxisY;
            }
            CPlane cPlane = new CPlane(axis, 0.0);
            localAxis = cPlane.projectVector(localAxis);
            localAxis = localAxis.GetNormalized();
            // If the projection collapses, for example when the holder axis is parallel to machine
            // Z, the plane's first basis vector is used as the in-plane direction instead.
            if (localAxis.isNaN_Or_Infinity || localAxis.isZeroVector)
            {
                cPlane = new CPlane(axis, 0.0);
                localAxis = cPlane.BasisVector1;
            }
            // The oriented XY box of the block is the centring target in the holder-area route and
            // the bounds for distance markers in the advanced route. The axis-aligned holderABox
            // sets the scan ranges.
            OBox3 holderFurnishingBoundingBox = mb.GetBoundingBoxO_XY(axis, localAxis);
            ABox3 holderABox = mb.BoundingBox;

            Vec3 localAxisPerpendicular = localAxis.Cross(axis);
            localAxisPerpendicular.GetNormalized();         


            if (Limit4AxisMachineMovement)
            {
                BestFitRotationFor4AxisMachines(rec,true);
            }
            // With a support holder area there is no search. The object is centred on the block's
            // oriented box, unless imported data already placed it, and then pushed out of the
            // holder area. This route always returns true.
            if (hasHolderArea)
            {
                using (HourGlassHolder hg = new HourGlassHolder())
                {
                    if (!didExternalImportNestingInformation)
                    {
                        OBox3 boundingBox = rec.GetBoundingBoxO_XY(axis, localAxis);
                        rec.Location = rec.Location + (holderFurnishingBoundingBox.Center - boundingBox.Center);
                        MoveReconstructionAwayFromMaterialBlockSupportHolderAreaIfRequired(rec, true);
                    }
                    else
                    {
                        MoveReconstructionAwayFromMaterialBlockSupportHolderAreaIfRequired(rec, true);
                    }
                    rec.Scene.EnforceDrawNow();
                    if (!didExternalImportNestingInformation)
                    {
                        PlaceReconstructionDefaultHeight(rec);
                    }

                    return true;
                }
            }
            MoveReconstructionAwayFromMaterialBlockSupportHolderAreaIfRequired(rec, true);
            // Lazy route: it tests fixed probe points with downward rays and compares axis-aligned
            // footprint boxes, without building distance markers.
            if (lazy)
            {
                using (HourGlassHolder hg = new HourGlassHolder())
                {
                    using (rec.AcquireIllumination(ViewerObject.IlluminationAcquirationType.FlatIllumination))
                    {
                        rec.UpdateDistanceMarkerState();
                        ABox3 markerABox;
                        // The footprint is the distance marker's box grown by 1, or the object's
                        // own box grown by 3 when it has no marker.
                        if (rec.DistanceMarker == null)
                        {
                            markerABox = rec.BoundingBox.GetExtendedAxisLengthOffset(3);
                        }
                        else
                        {
                            markerABox = rec.DistanceMarker.BoundingBox.GetExtendedAxisLengthOffset(1);
                        }
                        // The scan range is the holder size minus half the footprint size, clamped
                        // at zero and centred on the holder. Example: if holder Extends.x is 100
                        // and footprint Extends.x is 20, extendX is 90 and x runs from centre-45
                        // to centre+45.
                        double extendX = Math.Max(0.0, holderABox.Extends.x - markerABox.Extends.x * 0.5);
                        double extendY = Math.Max(0.0, holderABox.Extends.y - markerABox.Extends.y * 0.5);
                        double minX = holderABox.Center.x - extendX * 0.5;
                        double maxX = holderABox.Center.x + extendX * 0.5;
                        double minY = holderABox.Center.y - extendY * 0.5;
                        double maxY = holderABox.Center.y + extendY * 0.5;
                        List<Vec3> probePoints = new List<Vec3>();

                        // Probe points are the world-space centres of gravity of parts that have a
                        // meaningful centre. The loop below adds the footprint's upper corners,
                        // which are the four top corners unless the box has zero height.
                        foreach (Reconstruction.Part i in rec.PartsInLocalCS)
                        {
                            if (i.HasMeaningFullCenter)
                            {
                                probePoints.Add(rec.MatrixToWorld * i.centerOfGravity);
                            }
                        }


                        for (int allc = 0; allc < 8; allc++)
                        {
                            Vec3 localCorner = markerABox.Corners[allc];
                            if (localCorner.z >= markerABox.Center.z)
                            {
                                probePoints.Add(localCorner);
                            }
                        }

                        rec.Scene.EnforceDrawNow();
                        // Every non-ignored reconstruction, including the one being placed,
                        // refreshes its distance marker and mesh accelerators before the overlap
                        // tests read them.
                        foreach (Reconstruction r in Reconstructions)
                        {
                            if (_PlaceReconstructionIgnoreObjects == null || !_PlaceReconstructionIgnoreObjects.Contains(r))
                            {
                                r.UpdateDistanceMarkerState();
                                r.InitMeshAccelerators();
                            }
                        }

                        bool allTrue = true;
                        // Each probe casts a ray straight down from 100 above. The spot is valid
                        // only if every ray hits the block and none hits the merged collision
                        // objects.
                        foreach (Vec3 i in probePoints)
                        {
                            if (mb.findRayIntersection(new Ray(i + Vec3.AxisZ * 100, -Vec3.AxisZ)) == null || (CollisionObjectsMerged != null && CollisionObjectsMerged.findRayIntersection(new Ray(i + Vec3.AxisZ * 100, -Vec3.AxisZ)) != null))
                            {
                                allTrue = false;
                                break;
                            }
                        }
                        // If the current spot is valid and the footprint overlaps no other
                        // non-ignored reconstruction's oriented marker box, the object stays where
                        // it is and the method returns true.
                        if (allTrue)
                        {
                            bool foundIntersection = false;
                            foreach (Reconstruction r in Reconstructions)
                            {
                                if (r != rec)
                                {
                                    if (_PlaceReconstructionIgnoreObjects == null || !_PlaceReconstructionIgnoreObjects.Contains(r))
                                    {                                        
                                        OBox3 markerABox2;
                                        if (r.DistanceMarker == null)
                                        {
                                            // Without a distance marker, the neighbour's oriented
                                            // box is grown by 3, matching the margin used for this
                                            // object's own footprint.
                                            markerABox2 = r.BoundingBoxO.GetExtendedAxisLengthOffset(3);
                                        }
                                        else
                                        {
                                            markerABox2 = r.DistanceMarker.BoundingBoxO;
                                        }
                                        OBox3 markerObject = markerABox2;
                                     
                                        if (markerObject.Intersect(markerABox))
                                        {
                                            foundIntersection = true;
                                        }
                                        if (foundIntersection)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                            if (foundIntersection == false)
                            {
                                if (!didExternalImportNestingInformation)
                                {
                                PlaceReconstructionDefaultHeight(rec);
                                }
                                return true;
                            }
                        }
                        double zp = zPlaneLocation.z;

                        // The scan step comes from settings and must be positive for the loops to
                        // advance. x is the outer loop and y the inner one, so the first valid
                        // spot found in column order wins.
                        double placeStepSize = Config.ApplicationSettings.NestingPlaceReconstructionSteps;
                        bool placed = false;
                        for (double x = minX; x <= minX + extendX && !placed; x += placeStepSize)
                        {
                            // Drawing is suppressed per x column so the many trial evaluations do
                            // not trigger redraws.
                            using (this.Scene.GetSuppressDrawLock())
                            {
                                for (double y = minY; y <= minY + extendY; y += placeStepSize)
                                {
                                    if (placed)
                                    {
                                        break;
                                    }
                                    // Candidates are tested by transforming the probe points and
                                    // footprint with this translation to (x, y, zp). The object
                                    // itself is moved only once a candidate passes.
                                    Matrix4 relocateMatrix = Matrix4.Translation(new Vec3(x, y, zp) - rec.Location);
                                    bool overlapped = false;

                                    allTrue = true;
                                    foreach (Vec3 i in probePoints)
                                    {
                                        Vec3 l = relocateMatrix * i;
                                        if (mb.findRayIntersection(new Ray(l + Vec3.AxisZ * 100, -Vec3.AxisZ)) == null || (CollisionObjectsMerged != null && CollisionObjectsMerged.findRayIntersection(new Ray(l + Vec3.AxisZ * 100, -Vec3.AxisZ)) != null))
                                        {
                                            allTrue = false;
                                            break;
                                        }
                                    }
                                    if (!allTrue)
                                    {
                                        continue;
                                    }
                                    
                                    ABox3 markerABox3;

                                    markerABox3 = markerABox.GetTransformed(relocateMatrix);

                                    foreach (Reconstruction r in Reconstructions)
                                    {
                                        if (r != rec)
                                        {
                                            if (_PlaceReconstructionIgnoreObjects == null || !_PlaceReconstructionIgnoreObjects.Contains(r))
                                            {
                                                OBox3 markerABox4;
                                                if (r.DistanceMarker == null)
                                                {
                                                    markerABox4 = r.BoundingBoxO.GetExtendedAxisLengthOffset(3);
                                                }
                                                else
                                                {
                                                    markerABox4 = r.DistanceMarker.BoundingBoxO;
                                                }
                                                OBox3 markerObject2 = markerABox4;
                                                if (markerObject2.Intersect(markerABox3))
                                                {
                                                    overlapped = true;
                                                }
                                                if (overlapped)
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                    }

                                    // The first candidate that hits the block, avoids collision
                                    // objects and overlaps no neighbour is applied, and both loops
                                    // stop.
                                    if (!overlapped)
                                    {
                                        rec.Location = relocateMatrix * rec.Location;
                                        placed = true;
                                        break;
                                    }
                                }
                            }
                        }
                        // When no grid spot passes, a seeded random point inside the same range at
                        // height zp is used. placed then becomes true, so this route always
                        // returns true.
                        if (!placed)
                        {
                            rec.Location = new Vec3((double)(minX + _PlaceReconstructionRandom.NextDouble() * extendX), (double)(minY + _PlaceReconstructionRandom.NextDouble() * extendY), zp);
                            placed = true;
                        }
                        if (placed)
                        {
                            MoveReconstructionAwayFromMaterialBlockSupportHolderAreaIfRequired(rec, false);
                        }
                        rec.Scene.EnforceDrawNow();
                        if (!didExternalImportNestingInformation)
                        {
                            PlaceReconstructionDefaultHeight(rec);
                        }
                        return placed;
                    }
                }
            }
            // Advanced route: full markers include the material empty space. When curve overlap is
            // allowed, a second set built with zero empty space is added. Both sets are disposed
            // in the finally block.
            Dictionary<Reconstruction, ViewerObject> fullDistanceMarkers = new Dictionary<Reconstruction, ViewerObject>();
            Dictionary<Reconstruction, ViewerObject> noDistanceMarkers = new Dictionary<Reconstruction, ViewerObject>();

            bool allowCurveOverlap = Config.ApplicationSettings.NestingPlaceReconstructionsAllowAdvancedAllowCurveOverlap; 
            bool success = false;

            try
            {
                using (rec.AcquireIllumination(ViewerObject.IlluminationAcquirationType.FlatIllumination))
                {
                    foreach (Reconstruction r in Reconstructions)
                    {
                        if (_PlaceReconstructionIgnoreObjects == null || !_PlaceReconstructionIgnoreObjects.Contains(r))
                        {
                            GreenBody.RemoveMaterialProperties rmp = r.GenerateRemoveMaterialProperties();
                            // Each marker is bounded by the block's oriented XY box and is created
                            // from that reconstruction's own material removal properties.
                            fullDistanceMarkers[r] = GreenBody.CreateDistanceMarker(rmp, holderFurnishingBoundingBox, 2, true);
                            if (allowCurveOverlap)
                            {
                                rmp.MaterialEmptySpace = 0;
                                noDistanceMarkers[r] = GreenBody.CreateDistanceMarker(rmp, holderFurnishingBoundingBox, 2, true);
                            }
                            if (rmp.NestingSmoothDistanceMarkerCurves)
                            {
                                // Smoothing applies only when segment extraction finds nothing and
                                // the marker can be modified. In that case the marker is decimated
                                // and relaxed, then re-extracted. Any segments obtained are
                                // disposed and the triangle arrays rebuilt.
                                Action<ViewerObject> smooth = delegate (ViewerObject cm)
                                {
                                    List<ViewerObject> ms = cm.ExtractViewerObjectSegments(true);
                                    if ((ms == null || ms.Count == 0) && cm is IViewerObjectModifier modifier)
                                    {
                                        // The target is half the triangle count but at least 2000.
                                        // For example, 10000 triangles give 5000, and 3000
                                        // triangles give 2000.
                                        int targetFaceCount = Math.Max(2000, (int)cm.TriangleCount / 2);
                                        DentalConfig.ErrorReporting.AddSessionEvent("NestingDistanceMarkerSmooth pre 1 " + targetFaceCount);
                                        if (targetFaceCount > 10)
                                        {
                                            targetFaceCount = Math.Max(256, targetFaceCount);
                                            rmp.NestingSmoothDistanceMarkerCurvesIterations = 200;
                                            // The repair state is switched to Ok only while the
                                            // core size increase exceeds 0.015, and the saved
                                            // value is restored after decimation. A saved state of
                                            // Improved instead gets 800 iterations and an edge
                                            // length of 0.
                                            BUGRepairGreenStateType bugStateSaved = rmp.BUGRepairGreenState;
                                            if (rmp.ConstructionCoreSizeIncrease > 0.015)
                                            {
                                                rmp.BUGRepairGreenState = BUGRepairGreenStateType.Ok;
                                            }

                                            double wantedEdgeLength = rmp.NestingSmoothDistanceMarkerCurvesNeighbourThreshold;
                                            if (bugStateSaved == BUGRepairGreenStateType.Improved)
                                            {
                                                rmp.NestingSmoothDistanceMarkerCurvesIterations = 800;
                                                wantedEdgeLength = 0;
                                            }

                                            modifier.QEMDecimateBaseMeshModifierRelaxedInit(.35f, wantedEdgeLength, true, false, true, rmp.NestingSmoothDistanceMarkerCurvesIterations, targetFaceCount, (float)wantedEdgeLength * 2, wantedEdgeLength);
                                            if (ms != null)
                                            {
                                                foreach (ViewerObject m3 in ms)
                                                {
                                                    m3.Dispose();
                                                }                                                
                                            }
                                            ms = cm.ExtractViewerObjectSegments(true);

                                            rmp.BUGRepairGreenState = bugStateSaved;
                                        }
                                    }
                                    if (ms != null)
                                    {
                                        foreach (ViewerObject m3 in ms)
                                        {
                                            m3.Dispose();
                                        }
                                        cm.URDeleteTriangleArrays();
                                        cm.URRefreshTriangleArrays();
                                    }
                                };

                                smooth(fullDistanceMarkers[r]);
                                if (allowCurveOverlap)
                                {
                                    smooth(noDistanceMarkers[r]);
                                }

                            }
                        }
                    }
                    // When curve overlap is allowed, other objects' full markers become soft
                    // colliders and their zero-space markers hard colliders. Otherwise the full
                    // markers are hard. The merged collision objects are always added to the hard
                    // list, and the object's own markers never are.
                    List<ViewerObject> collidersSoft = new List<ViewerObject>(500);
                    List<ViewerObject> collidersHard = new List<ViewerObject>();
                    foreach (Reconstruction d in fullDistanceMarkers.Keys)
                    {
                        if (d != rec)
                        {
                            if (allowCurveOverlap)
                            {
                                collidersSoft.Add(fullDistanceMarkers[d]);
                            }
                            else
                            {
                                collidersHard.Add(fullDistanceMarkers[d]);
                            }
                        }
                    }
                    if (allowCurveOverlap)
                    {
                        foreach (Reconstruction d in noDistanceMarkers.Keys)
                        {
                            if (d != rec)
                            {
                                collidersHard.Add(noDistanceMarkers[d]);
                            }
                        }
                    }
                    collidersHard.Add(CollisionObjectsMerged);
                    rec.Viewer.EnforceDrawNow();
                    // The field marks the object under placement for the whole search and is
                    // cleared in the finally block even if the search throws.
                    _PlaceReconstructionRunningObject = rec;
                    using (HourGlassHolder hg = new HourGlassHolder())
                    {
                        mb.InitMeshAccelerators();
                        // The search starts from the block's location with the object's current
                        // rotation. This matrix is also what remains if no candidate ever scores.
                        rec.Location = mb.Location;
                        Vec3 boxDir = rec.EstimateMaterialBlockCenterDirectionForPlacementRoutines();
                        Vec3 stampOutAxis = boxDir.GetNormalized();
                        if (stampOutAxis.isNaN_Or_Infinity || stampOutAxis.isZeroVector)
                        {
                            stampOutAxis = Vec3.AxisX;
                        }
                        Vec3 cpos = mb.GetCenter();

                        OBox3 barrier = rec.GetBoundingBoxO_XY(Vec3.AxisZ);
                        barrier.GetScaled(new Vec3(1, 1, 0.01));
                        Matrix4 baseMatrix = rec.MatrixToWorld;
                        Matrix4 bestMatrix = baseMatrix;
                        // This holds the lowest collision count seen so far. done becomes true at
                        // the first candidate with zero collisions and stops every loop.
                        double minIntersectionVolume = double.MaxValue;
                        bool done = false;

                        // The steps are 0.3 radians and 0.3 length units. The angle loop runs from
                        // -0.3 up to but not including 2π, which gives 22 rotations.
                        double stepAngle = 0.3;
                        double stepDist = 0.3;
                        List<Vec3> testPoints = new List<Vec3>();

                        foreach (Reconstruction.Part i in rec.PartsInLocalCS)
                        {
                            if (i.HasMeaningFullCenter)
                            {
                                testPoints.Add(i.centerOfGravity);
                            }
                        }
                        // If no part has a meaningful centre, the object's own location in local
                        // coordinates serves as the single contact probe.
                        if (testPoints.Count == 0)
                        {
                            testPoints.Add(rec.MatrixFromWorld * rec.Location);
                        }
                        // testF moves the object's markers to matNow and rejects the pose if any
                        // test point lacks block material directly below, or if the full marker
                        // hits a hard collider or the marker hits the block. Otherwise it counts
                        // collisions with the soft colliders, or the hard ones, and keeps matNow
                        // when the count is the lowest so far.
                        Func<Matrix4, Vec3, double, bool> testF = delegate (Matrix4 matNow, Vec3 anstampOutAxis, double anzOffset)
                        {
                            fullDistanceMarkers[rec].MatrixToWorld = matNow;
                            if (allowCurveOverlap)
                            {
                                noDistanceMarkers[rec].MatrixToWorld = matNow;
                            }
                            bool noContact = false;
                            foreach (Vec3 plocal in testPoints)
                            {
                                Vec3 pos = matNow * plocal;
                                // The ray starts only 1 unit above each test point, so it checks
                                // for block material directly beneath the part rather than
                                // anywhere in the column.
                                if (mb.findRayIntersection(new Ray(pos + Vec3.AxisZ * 1, -Vec3.AxisZ)) == null)
                                {
                                    noContact = true;
                                    break;
                                }
                            }
                            if (noContact)
                            {
                                return false;
                            }
                            if (Config.ApplicationSettings.NestingPlaceReconstructionsVisualizeAll)
                            {
                                rec.Viewer.EnforceDrawNow();
                            }
                            using (new BenchmarkToken("VisualizeFastAndLazyCollisionPlacementHard"))
                            {
                                if (GreenBody.VisualizeFastAndLazyCollision(fullDistanceMarkers[rec], anstampOutAxis, null, anzOffset, collidersHard, -1, 1) > 0)
                                {
                                    return false;
                                }
                            }
                            ViewerObject curMarker = allowCurveOverlap ? noDistanceMarkers[rec] : fullDistanceMarkers[rec];

                            using (new BenchmarkToken("VisualizeFastAndLazyCollisionPlacementMat"))
                            {
                                if (GreenBody.VisualizeFastAndLazyCollision(curMarker, anstampOutAxis, mb, anzOffset) > 0)
                                {
                                    return false;
                                }
                            }
                            double n = 0;
                            // The tolerated count is a sixth of the marker's vertices plus 10; for
                            // example, 6000 vertices allow 1010. It becomes 0 when problems are
                            // not allowed, so success then requires a collision-free pose.
                            int maxColCount2 = curMarker.VertexCount / 6 + 10;
                            if (!Config.ApplicationSettings.NestingPlaceReconstructionsAllowProblems)
                            {
                                maxColCount2 = 0;
                            }
                            if (collidersSoft.Count > 0 && allowCurveOverlap)
                            {
                                using (new BenchmarkToken("VisualizeFastAndLazyCollisionPlacementSoft"))
                                {
                                    n = GreenBody.VisualizeFastAndLazyCollision(curMarker, anstampOutAxis, null, anzOffset, collidersSoft, -1, maxColCount2);
                                }                                
                            }
                            else
                            {
                                using (new BenchmarkToken("VisualizeFastAndLazyCollisionPlacementHard"))
                                {
                                    n = GreenBody.VisualizeFastAndLazyCollision(curMarker, anstampOutAxis, null, anzOffset, collidersHard, -1, maxColCount2);
                                }
                            }
                            if (n < minIntersectionVolume)
                            {
                                minIntersectionVolume = n;
                                bestMatrix = matNow;
                                // success and done are only updated together with a new best, so
                                // success means the best pose found is within the tolerated count.
                                if (n <= maxColCount2)
                                {
                                    success = true;
                                }
                                if (n <= 0)
                                {
                                    done = true;
                                }
                            }
                            if (Config.ApplicationSettings.NestingPlaceReconstructionsVisualizeAll)
                            {
                                rec.Viewer.EnforceDrawNow();
                            }
                            return true;
                        };
                        {
                            for (double angleOffset = -stepAngle; angleOffset < 2 * Math.PI; angleOffset += stepAngle)
                            {
                                if (done)
                                {
                                    break;
                                }
                                // For each angle the object is reset to the start pose and rotated
                                // about Z around its location. The rotated bounding box, stamp-out
                                // axis and half-height z offset are then taken for every position
                                // at that angle.
                                rec.MatrixToWorld = baseMatrix;
                                Matrix4 rotationOffset = Matrix4.Rotation(Vec3.AxisZ, angleOffset, rec.Location);
                                rec.MatrixToWorld = rec.MatrixToWorld * rotationOffset;
                                Matrix4 rotationMatrix = rec.MatrixToWorld;
                                ABox3 boundingBox = rec.BoundingBox;
                                Vec3 rStampOutAxis = rec.CalculateStampOutAxis();
                                double zOffset = -boundingBox.Extends.z * 0.5;

                                if (!Config.ApplicationSettings.NestingPlaceReconstructionsCircular)
                                {
                                    // The rectangular scan keeps the rotated box inside the holder
                                    // in x and y by moving the box centre to (x, y, 0). If the
                                    // rotated box is wider than the holder, this angle tests no
                                    // positions.
                                    for (double x = holderABox.Min.x + boundingBox.Extends.x * 0.5; x <= holderABox.Max.x - boundingBox.Extends.x * 0.5; x += stepDist)
                                    {
                                        if (done)
                                        {
                                            break;
                                        }
                                        // Drawing is suppressed per column unless visualize-all is
                                        // set; using with a null resource is permitted and acts as
                                        // a no-op.
                                        using (!Config.ApplicationSettings.NestingPlaceReconstructionsVisualizeAll ? this.Scene.GetSuppressDrawLock() : null)
                                        {
                                            for (double y = holderABox.Min.y + boundingBox.Extends.y * 0.5; y <= holderABox.Max.y - boundingBox.Extends.y * 0.5; y += stepDist)
                                            {
                                                if (done)
                                                {
                                                    break;
                                                }
                                                Matrix4 relocateMatrix = Matrix4.Translation(new Vec3(x, y, 0) - boundingBox.Center);
                                                Matrix4 currentRotationMatrix = rotationMatrix * relocateMatrix;
                                                rec.MatrixToWorld = currentRotationMatrix;
                                                testF(currentRotationMatrix, rStampOutAxis, zOffset);
                                            }
                                        }
                                    }
                                    rec.MatrixToWorld = baseMatrix;
                                }
                                else
                                {
                                    // The circular scan walks rings from the holder centre
                                    // outward, or inward from half the larger holder extent when
                                    // inner-to-outer is off. Start axis settings 0 to 3 select +X,
                                    // +Y, -X or -Y; any other value keeps +X. The invert setting
                                    // reverses the direction of turn.
                                    bool innerToOuterCircularPlacement = Config.ApplicationSettings.NestingPlaceReconstructionsCircularInnerToOuter;
                                    Vec3 center = holderABox.Center;
                                    Vec3 axisX = MachineAxisX;
                                    Vec3 axisY = MachineAxisY;
                                    Vec3 startAxis = axisX;
                                    double signX = 1;
                                    if (Config.ApplicationSettings.NestingPlaceReconstructionsCircularInvert)
                                    {
                                        signX = -1;
                                    }
                                    switch (Config.ApplicationSettings.NestingPlaceReconstructionsCircularStartAxis)
                                    {
                                        case 0:
                                            startAxis = axisX;
                                            break;

                                        case 1:
                                            startAxis = axisY;
                                            break;

                                        case 2:
                                            startAxis = -axisX;
                                            break;

                                        case 3:
                                            startAxis = -axisY;
                                            break;
                                    }

                                    double mamax = Math.Max(holderABox.Extends.x, holderABox.Extends.y);
                                    for (double rad = 0; rad < mamax * 0.5; rad += stepDist)
                                    {
                                        double localRad = rad;
                                        if (!innerToOuterCircularPlacement)
                                        {
                                            localRad = mamax * 0.5 - rad;
                                        }
                                        // Beyond radius 1, the angular step is divided by the
                                        // radius so neighbouring positions stay about 0.3 apart
                                        // along the arc. For example, radius 10 gives 0.03 radians
                                        // and about 210 positions per ring.
                                        double rsAngle = stepAngle;
                                        if (localRad > 1)
                                        {
                                            rsAngle = stepAngle / localRad;
                                        }
                                        using (!Config.ApplicationSettings.NestingPlaceReconstructionsVisualizeAll ? this.Scene.GetSuppressDrawLock() : null)
                                        {
                                            for (double a = 0; a < 2 * Math.PI; a += rsAngle)
                                            {
                                                if (done)
                                                {
                                                    break;
                                                }
                                                Vec3 localDir = Matrix4.Rotation(Vec3.AxisZ, signX * a).MultDirMatrix(startAxis);
                                                Matrix4 relocateMatrix = Matrix4.Translation(center + localDir * localRad - boundingBox.Center);

                                                Matrix4 currentRotationMatrix = rotationMatrix * relocateMatrix;
                                                rec.MatrixToWorld = currentRotationMatrix;
                                                testF(currentRotationMatrix, rStampOutAxis, zOffset);
                                            }
                                        }
                                    }
                                }
                            }
                            // The best-scoring pose is applied even when it exceeds the tolerated
                            // count. If no pose passed the contact and hard checks, this is the
                            // start pose at the block location.
                            rec.MatrixToWorld = bestMatrix;
                            this.Scene.EnforceDrawNow();
                        }
                    }
                }
            }
            finally
            {
                _PlaceReconstructionRunningObject = null;
                if (fullDistanceMarkers != null)
                {
                    foreach (Reconstruction r in fullDistanceMarkers.Keys)
                    {
                        ViewerObject dm = fullDistanceMarkers[r];
                        if (dm != null)
                        {
                            dm.Dispose();
                        }
                    }
                }
                if (noDistanceMarkers != null)
                {
                    foreach (Reconstruction r in noDistanceMarkers.Keys)
                    {
                        ViewerObject dm = noDistanceMarkers[r];
                        if (dm != null)
                        {
                            dm.Dispose();
                        }
                    }
                }                
            }
            // The default height is applied after the markers are disposed, unless imported data
            // set it. Every reconstruction's marker is then refreshed to the new layout.
            if (!didExternalImportNestingInformation)
            {
                PlaceReconstructionDefaultHeight(rec);
            }
            UpdateDistanceMarkerState();
            return success;
        }

        /// <summary>
        /// Forwards the refresh to each reconstruction, passing forceRecreate through; does nothing
        /// when the list is null.
        /// </summary>
        public void UpdateDistanceMarkerState(bool forceRecreate=false)
        {
            if (m_Reconstructions == null)
            {
                return;
            }
            foreach (Reconstruction reconstruction in m_Reconstructions)
            {
                reconstruction.UpdateDistanceMarkerState(forceRecreate);
            }
        }

        /// <summary>
        /// Returns true at the first check that accepts the file, in this order: block library
        /// name, nesting or CAD project extension, XNC with a decrypting machine interface,
        /// companion construction or 3OX files, CAM constructions, plain mesh extensions, and
        /// interop import. A null, empty, missing or inaccessible path gives false.
        /// </summary>
        public static bool IsSupportedImportFileType(string fname, bool requireMetaData = false, bool tryInteropLibraries = false)
        {

            try
            {
                if (fname == null || fname == "" || !File.Exists(fname))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            string ext = Path.GetExtension(fname).ToLowerInvariant();
            if (MaterialBlockLibrary.IsSupportedMaterialBlockFileName(fname))
            {
                return true;
            }
            // EndsWith is used on the extension, which includes the leading dot, so here it
            // matches the same way an equality test would.
            if (ext.EndsWith(".dentalnesting") || ext.EndsWith(".dentalcad"))
            {
                return true;
            }
            if (ext == ".xnc" && Config.ApplicationSettings.NestingExternalSTLImportAllowedFromXNC && Config.ApplicationSettings.NestingExternalSTLImportAllowed)
            {
                try
                {
                    // Each machine descriptor's CAM interface is updated, with that side effect,
                    // until one proves to be an encrypting/decrypting CNC interface. Failures are
                    // reported and the remaining checks continue.
                    foreach (MachineDescriptor mad in RunCNCProcess.MachineDescriptors)
                    {
                        mad.UpdateCAMMachineInterface(true);                           
                        if (mad.CAMMachineInterface != null && mad.CAMMachineInterface is CAMMachineEncryptDecryptCNCInterface)
                        {
                            return true;
                        }
                    }
                }
                catch (Exception ed)
                {
                    DentalConfig.ErrorReporting.HandleException(new Exception("CAMMachineEncryptDecryptCNCInterface search failure", ed));
                }
            }


            if (Config.ApplicationSettings.NestingConstructionInfoImportAllowed)
            {
                if (ext.EndsWith(".stl"))
                {
                    try
                    {
                        // An STL is accepted when any *.constructioninfo file in its folder has a
                        // base name contained, case-insensitively, in the STL's base name. For
                        // example, case12.constructioninfo matches Case12_upper.stl. Folder errors
                        // are ignored.
                        string[] files = System.IO.Directory.GetFiles(Path.GetDirectoryName(fname), "*.constructioninfo");
                        foreach (string f2n in files)
                        {
                            string fl = Path.GetFileNameWithoutExtension(f2n);
                            String fni = Path.GetFileNameWithoutExtension(fname).ToLowerInvariant();
                            if (fni.Contains(fl.ToLowerInvariant()))
                            {
                                return true;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            if (Config.ApplicationSettings.Nesting3OXImportAllowed)
            {
                if (ext.EndsWith(".stl"))
                {
                    try
                    {
                        string[] files = System.IO.Directory.GetFiles(Path.GetDirectoryName(fname), "*.3ox");
                        foreach (string f2n in files)
                        {
                            string fl = Path.GetFileNameWithoutExtension(f2n);
                            String fni = Path.GetFileNameWithoutExtension(fname).ToLowerInvariant();
                            if (fni.Contains(fl.ToLowerInvariant()))
                            {
                                return true;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                // DCM files use the same 3OX companion rule, but only when the foreign data type
                // setting is also on.
                if (ext.EndsWith(".dcm") && Config.ApplicationSettings.AllowForeignDataType1)
                {
                    try
                    {
                        string[] files = System.IO.Directory.GetFiles(Path.GetDirectoryName(fname), "*.3ox");
                        foreach (string f2n in files)
                        {
                            string fl = Path.GetFileNameWithoutExtension(f2n);
                            String fni = Path.GetFileNameWithoutExtension(fname).ToLowerInvariant();
                            if (fni.Contains(fl.ToLowerInvariant()))
                            {
                                return true;
                            }
                        }
                    }
                    catch (Exception )
                    {
                    }
                }
            }
            // Metadata-backed types have all been checked above, so a caller requiring metadata
            // gets false for anything else, including plain meshes.
            if (requireMetaData)
            {
                return false;
            }
            if (!Config.ApplicationSettings.NestingExternalSTLImportAllowed)
            {
                return false;
            }
            try
            {
                // This loads the file through the CAM construction provider. It is accepted if any
                // loaded construction has a reader descriptor the data import allows, and load
                // errors fall through silently.
                List<CAMConstruction> cc = CAMConstructionProvider.Load(fname);
                if (cc != null && cc.Count > 0)
                {
                    foreach (CAMConstruction c1d in cc)
                    {
                        if (DataImport.DataCAMReaderDescriptorAllowed(c1d.CAMReaderDescriptor))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception )
            {
            }

            // Plain mesh formats are accepted without any metadata once external STL import is
            // allowed.
            if (ext.EndsWith(".stl") || ext.EndsWith(".obj") || ext.EndsWith(".off") || ext.EndsWith(".zzn"))
            {
                return true;
            }
            // When the caller asks for it and interop import interfaces exist, any remaining
            // existing file is accepted, whatever its extension.
            if (tryInteropLibraries && RunCNCProcess.NestingInteropInterfacesWithFileImport != null)
            {
                return true;
            }
            return false;
        }
    }
}
