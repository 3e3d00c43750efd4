/*
 * Creates support struts that hold a reconstruction to the material block in a nesting, and
 * returns the supports it added. Before any geometry work it runs a chain of guard checks. It then
 * builds or picks a collider that stands for the block wall: the shared holder area, a temporary
 * mesh from the distance marker, or nothing. One branch walks a stabilizer's labelled vertices and
 * places supports one by one. The other either hands off to a single holder-support routine or
 * tries directions around each connectable part, filtering candidates through box-overlap and
 * distance checks. A finally block disposes the temporary collider and updates bookkeeping,
 * whichever way the method leaves its try block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Drawing;

using DentalBaseDotNet;
using DentalBaseDotNet.IO;
using DentalBaseDotNet.CATObjects;
using DentalConfig;
using DentalData.Items;
using DentalData.Mongo;

namespace DentalNesting
{
    /// <summary>
    /// Partial class holding the support-creation part of the nesting; the fields and helpers used
    /// here (m_Reconstructions, m_MaterialBlockSupportHolderArea, m_UpdateSupports, CreateSupport,
    /// AddSupport, RemoveSupport) are shared with the rest of the class.
    /// </summary>
    [Serializable]
    public class Nesting: IDisposable
    {


        #region Support

        /// <summary>
        /// Returns null when support creation does not apply at all, and a possibly empty list once
        /// the checks have passed. SupportDockingPointOnReconstruction and
        /// createSupportBackgroundProcessInformation are used only on the holder-support path. The
        /// watchdog is polled between steps, and on cancellation the method returns the supports
        /// made so far.
        /// </summary>
        public List<Support> CreateSupports(  Reconstruction rec
            , bool onlyUseDistanceMarkerAsMaterialWall
            , bool forceEvenForTemporaryNesting
            , AsyncOperationWatchDog asyncOperationWatchDog = null
            , Vec3? SupportDockingPointOnReconstruction = null
            , CreateSupportBackgroundProcessInformation createSupportBackgroundProcessInformation=null
            )
        {
            // Temporary hidden nestings and enqueue-only nestings are skipped unless the caller
            // forces creation, and so is the holder-area limit below it.
            if (!forceEvenForTemporaryNesting)
            {
                if (IsTemporaryHiddenNesting || (this is NestingForEnqueueOnly))
                {
                    return null;
                }
            }

            if ((MaterialBlock == null)
                 )
            {
                return null;
            }


            if (rec == null || rec is MaterialBlock)
            {
                return null;
            }

            // With preform placement, supports are made only if the placement asks for them.
            // Otherwise no support is created.
            if (MaterialBlock.PreformPlacementUsed && ! PreformPlacementRequiresSupport)
            {
                return null;
            }

            // The reconstruction must already belong to this nesting, because the supports are
            // added to it. This is the only guard that throws instead of returning null.
            if (!m_Reconstructions.Contains(rec))
            {
                throw new Exception("CreateSupports called for Reco that is not in Nesting");
            }

            // Without a holder area there is nothing to merge into the collider, so only the
            // distance marker can serve as the block wall.
            if (m_MaterialBlockSupportHolderArea == null) onlyUseDistanceMarkerAsMaterialWall = true;

            // Stabilizers are exempt from the empty-parts check because their geometry is handled
            // differently; any other reconstruction with no global parts gets no supports.
            if ((! (rec is Stabilizer)) && rec.PartsInGlobalCS.Count == 0) // Stabilizer teile werden intern in restore pos berechnet... 
            {
                return null;
            }

            // For imported nesting data that did not come from exocad, supports are made only if
            // at least one local part has a meaningful center, since part centers seed the support
            // directions later on.
            if ( !string.IsNullOrEmpty(rec.NestingDataImportInfo) 
                && !rec.NestingDataImportIsFromExocad)
            {
                if (! rec.PartsInLocalCS.Exists(p => p.HasMeaningFullCenter ))
                {
                    return null;
                }
            }

            if (rec.IsManualMarginDefinitionPending ?? false) return null;

            var materialBlockSupportArea = m_MaterialBlockSupportHolderArea;

            // The transformation is baked into the mesh and the distance marker is refreshed
            // before the marker is read, so the marker and all later nearest-point and ray queries
            // see the current placement.
            rec.ApplyTransformationToMesh();
            rec.UpdateDistanceMarkerState(false);
            if (asyncOperationWatchDog != null && asyncOperationWatchDog.CancellationPending) return null;
            
            Scene.EnforceDrawSoon();

            var marker = rec.DistanceMarker;
            // The method needs something to attach supports to: either the stored holder area or a
            // distance marker.
            if ((materialBlockSupportArea == null) && (marker == null)) return null;

            var hasHolderSupport = MaterialBlockSupportHolderArea != null && MaterialBlockSupportHolderArea.TriangleCount > 0;
            var isPreformPlacementTmpSupport = false;
            var ret = new List<Support>();

            // In premill-abutment preform mode, a material that puts supports around the screw
            // channel stops once the reconstruction already has more than one support. In the
            // other modes the holder-area cap applies instead: with a maximum of 3 and 3 existing
            // supports, an empty list is returned, while a maximum of 0 or less disables the cap.
            if (this.PreformPlacementUsed && this.PreformPlacementRequiresSupport && this.InPremillAbutmentMode)
            {
                isPreformPlacementTmpSupport = true;
                var materialDescriptor = this.MaterialBlock.MaterialDescriptorInstance;

                if (   materialDescriptor != null
                    && materialDescriptor.IsPremillAbutmentWithSupportAroundScrewChannel
                    && rec.Supports.Count>1)
                {
                    return ret;
                }
            }
            else
            {
                if (hasHolderSupport)
                {
                    var maxSupports = GetNestingParameterOrDefault(NestingParam.SupportsToHolderAreaMaxNumber);
                    if (maxSupports > 0 && rec.Supports.Count >= maxSupports)
                    {
                        return ret;
                    }
                }
            }

            if (asyncOperationWatchDog != null && asyncOperationWatchDog.CancellationPending) return ret;

            // Distance Marker to Material Block Collider 
            if (hasHolderSupport && !(rec is Stabilizer))
            {
                materialBlockSupportArea = null;
            }
            else if (isPreformPlacementTmpSupport)
            {
                materialBlockSupportArea = null;
            }

            else if (materialBlockSupportArea == null || marker != null)
            {
                materialBlockSupportArea = new ViewerObject(Scene);
                materialBlockSupportArea.IsAddedToViewer = false;
                materialBlockSupportArea.SetMeshFrom(marker, true, true);
                materialBlockSupportArea.MatrixToWorld = marker.MatrixToWorld;
                materialBlockSupportArea.ApplyTransformationToMesh();
                // The holder area is merged into the marker mesh unless only the marker is wanted,
                // so nearest-point searches can also reach the holder.
                if (m_MaterialBlockSupportHolderArea != null && !onlyUseDistanceMarkerAsMaterialWall)
                {
                    materialBlockSupportArea.CopyIntoMesh(m_MaterialBlockSupportHolderArea, true);
                }
                // Accelerators are built after all geometry has been copied in, because the
                // nearest-point and ray queries below rely on them.
                materialBlockSupportArea.InitMeshAccelerators(true, true);
                materialBlockSupportArea.__SaveToDebugFile("m_MaterialBlockCollider.eoff");

            }

            if (MaterialBlock == null)
            {
                // für grinding... (im normalen Fall wir hier der "spezial fall" vorher abgedeckt)
                if ((MaterialBlockTypeProvider.IsGrindingConstructionMaterial(rec.MaterialTypesFromProjectFile) ?? false)
                    && MaterialBlock == null)
                {
                    return null;
                }
            }

            // Every return inside this try runs the finally block, so the temporary collider is
            // disposed and the bookkeeping is updated even on early exits and cancellation.
            try
            {
            using (var waitHg = new HourGlassHolder())
            {
                using (var updateRendereEffectsHolder = new UpdateRendereEffectsHolder(this))
                {
                    // minSupportDistance is the smallest horizontal gap between the two ends of a
                    // support. supportSink is half the stabilizer support diameter.
                    var minSupportDistance = 0.3;
                    var supportSink = SupportDiameterBetweenStabilizerAndMaterialBlock*0.5;
                    if (rec is Stabilizer)
                    {
                        // Stabilizer... alles anders :-) 

                        var stab = rec as Stabilizer;
                        if (stab.Reconstruction == null || stab.IsInvalidStabilizer)
                        {
                            return ret;
                        }

                        // The IsDraggedBridgeBasePart label is used as a working marker. It starts
                        // out on exactly the Premolded vertices, and the loop below clears it
                        // around placed or rejected supports so that each search works from the
                        // vertices still labelled.
                        for (var i = 0; i < stab.VertexCount; i++)
                        {
                            var v = stab.GetVertexAt(i);
                            if (v.FeatureLabelExists(FeatureLabel.Premolded))
                            {
                                v.ActivateFeatureLabel(FeatureLabel.IsDraggedBridgeBasePart);
                            }
                            else
                            {
                                v.DeactivateFeatureLabel(FeatureLabel.IsDraggedBridgeBasePart);
                            }
                        }

                        stab.InitMeshAccelerators();

                        var support2BoundingBox = new Dictionary<Support, OBox3>();
                        // Axis B and the bottom center are read from mesh data, with a fallback to
                        // the names ending in _0. Either value may stay empty, and the directional
                        // search below then is not used.
                        var stabAxisB = stab.GetMeshData_Direction("SubObject_AxisB", true);
                        if (!stabAxisB.HasValue)
                        {
                            stabAxisB = stab.GetMeshData_Direction("SubObject_AxisB_0", true);
                        }
                        var stabCenterOfBottom = stab.GetMeshData_Point("SubObject_CenterOfBottom", true);
                        if (!stabCenterOfBottom.HasValue)
                        {
                            stabCenterOfBottom = stab.GetMeshData_Point("SubObject_CenterOfBottom_0", true);
                        }

                        // The 2D spacing adds a configured minimum, 1.1 sink radii and the base
                        // gap. For example, a setting of 1.0, a support diameter of 1.2 (sink 0.6)
                        // and the gap of 0.3 give 1.0 + 0.66 + 0.3 = 1.96.
                        var minSupportDistance2D = DentalData.Config.ApplicationSettings.NestingStabilizerMinSupportDistance + supportSink * 1.1 + minSupportDistance;
                        // Each pass places at most one support. The loop ends through a break: no
                        // candidate point, nothing new cleared near existing supports, or no block
                        // point found. It returns on cancellation or on an exception from the
                        // creation step.
                        while (true)
                        {
                            if (asyncOperationWatchDog != null && asyncOperationWatchDog.CancellationPending) return ret;

                            // The point search goes back and forth. It takes the labelled
                            // stabilizer point nearest the stabilizer location, then the block
                            // point nearest to it, then the labelled stabilizer point nearest that
                            // block point, so the candidate ends up on the side facing the wall.
                            var stabPoint = stab.findNearestPoint(stab.Location, double.MaxValue, FeatureLabel.None, FeatureLabel.IsDraggedBridgeBasePart);
                            if (stabPoint == null) break;

                            var locationGlobal2 = stabPoint.LocationGlobal;
                            if (locationGlobal2.isNaN_Or_Infinity) break;
                            if (stabPoint.VertexID < 0)
                            {
                                break;
                            }

                            var materialBlockPoint = materialBlockSupportArea.findNearestPoint(stabPoint.LocationGlobal);
                            if (materialBlockPoint == null)
                            {
                                break;
                            }


                            stabPoint = stab.findNearestPoint(materialBlockPoint.LocationGlobal, double.MaxValue, FeatureLabel.None,
                                FeatureLabel.IsDraggedBridgeBasePart);
                            if (stabPoint == null)
                            {
                                break;
                            }


                            var hasClosePoints = false;
                            ObjectPartInfo otherPoint = null;

                            var isNoSupport = true;

                            // The candidate is compared in the XY plane against every existing
                            // stabilizer-to-block support, both by endpoint distance and by
                            // distance to the support's footprint box stretched 1000 up and down.
                            // This makes the test ignore height.
                            foreach (var sup in stab.Supports)
                            {
                                otherPoint = sup.FromReconstruction == stab
                                    ? new ObjectPartInfo(sup.ToReconstruction, true, sup.ToLocationGlobal)
                                    : new ObjectPartInfo(sup.FromReconstruction, true, sup.FromLocationGlobal);

                                if (otherPoint.ViewerObject is MaterialBlock)
                                {
                                    var p = new Vec3(stabPoint.LocationGlobal.x, stabPoint.LocationGlobal.y, 0);
                                    var p2 = new Vec3(otherPoint.LocationGlobal.x, otherPoint.LocationGlobal.y, 0);

                                    OBox3 supportBox;
                                    // Footprint boxes are cached per support so that
                                    // BoundingBoxO_XY is computed only once across passes. The
                                    // same cached box is extended in place on each pass.
                                    if (support2BoundingBox.ContainsKey(sup))
                                    {
                                        supportBox = support2BoundingBox[sup];
                                    }
                                    else
                                    {
                                        supportBox = sup.BoundingBoxO_XY;
                                        support2BoundingBox[sup] = supportBox;
                                    }

                                    supportBox.ExtendBy(new Vec3(0, 0, 1000), true);
                                    supportBox.ExtendBy(new Vec3(0, 0, -1000), true);

                                    if (p.distanceTo(p2) < minSupportDistance2D || 
                                        supportBox.GetNearestPoint(stabPoint.LocationGlobal).distanceTo(stabPoint.LocationGlobal) < minSupportDistance2D)
                                    {
                                        var v = stabPoint.Vertex;

                                        if (v.FeatureLabelExists(FeatureLabel.IsDraggedBridgeBasePart))
                                        {
                                            hasClosePoints = true;
                                            v.DeactivateFeatureLabel(FeatureLabel.IsDraggedBridgeBasePart);
                                        }

                                        // When the candidate is too close, labels are cleared on
                                        // the candidate and on those neighbours within reach that
                                        // are also too close. Neighbours beyond the spacing on
                                        // both tests keep their label.
                                        var neighbors = v.GetNeighborhood(50, (minSupportDistance2D * 3) + 2);
                                        if (neighbors != null)
                                        {
                                            foreach (var n in neighbors)
                                            {
                                                if (n.FeatureLabelExists(FeatureLabel.IsDraggedBridgeBasePart))
                                                {
                                                    var p3 = new Vec3(n.Position.x, n.Position.y, 0);
                                                    if (p3.distanceTo(p) > minSupportDistance2D && supportBox.GetNearestPoint(n.Position).distanceTo(n.Position) >= minSupportDistance2D)
                                                    {
                                                        continue;
                                                    }
                                                    n.DeactivateFeatureLabel(FeatureLabel.IsDraggedBridgeBasePart);
                                                    hasClosePoints = true;
                                                }
                                            }
                                        }
                                        isNoSupport = false;
                                    }
                                }
                            }

                            // If a conflict cleared at least one label, the search retries with
                            // the rest. If the conflict cleared nothing, the next pass would find
                            // the same point, so the loop stops.
                            if (!isNoSupport)
                            {
                                if (hasClosePoints)
                                {
                                    continue;
                                }
                                break;
                            }

                            otherPoint = null;

                            var lgp = new Vec3(stabPoint.LocationGlobal.x, stabPoint.LocationGlobal.y, stabPoint.LocationGlobal.z);

                            materialBlockPoint = null;

                            // With a pedestal and valid axis and bottom data, the search starts at
                            // the bottom-center height. It aims sideways, perpendicular to axis B
                            // in the horizontal plane, on the side where the candidate lies,
                            // tilted back by 0.2 along axis B and then flattened.
                            if ((stabAxisB != null)
                                 && !stabAxisB.Value.isZeroVector
                                 && !stabAxisB.Value.isNaN_Or_Infinity 
                                 && stabCenterOfBottom!=null
                                 && !stabCenterOfBottom.Value.isNaN_Or_Infinity 
                                 && stab.HasPedestalToStandUp)
                            {
                                lgp.z = stabCenterOfBottom.Value.z;
                                var normalToStabCenterOfBottom = (stabPoint.LocationGlobal - stabCenterOfBottom.Value).GetNormalized();

                                var dir = ( stabAxisB.Value.Cross(Vec3.AxisZ)) * Math.Sign(normalToStabCenterOfBottom.Dot(stabAxisB.Value.Cross(Vec3.AxisZ)));
                                var useDir = dir - stabAxisB.Value.GetNormalized() * 0.2;
                                useDir.z = 0;
                                if (!useDir.isZeroVector)
                                {
                                    useDir.Normalize();
                                    var ray = new Ray(lgp, useDir);
                                    materialBlockPoint = materialBlockSupportArea.findRayIntersection(ray);
                                    // If the ray misses the wall, it tries the wall point nearest
                                    // a spot 4 units ahead, casts a ray toward that point at the
                                    // candidate's height, and finally takes the wall point nearest
                                    // a spot 1 unit ahead.
                                    if (materialBlockPoint == null)
                                    {
                                        materialBlockPoint = materialBlockSupportArea.findNearestPoint(lgp+ useDir*4);
                                        if (materialBlockPoint != null)
                                        {
                                            var pointToMaterialBlockPoint =
                                                (new Vec3(materialBlockPoint.LocationGlobal.x, materialBlockPoint.LocationGlobal.y, stabPoint.LocationGlobal.z) - lgp);
                                            var ray1 = new Ray(lgp, pointToMaterialBlockPoint.GetNormalized());
                                            materialBlockPoint = materialBlockSupportArea.findRayIntersection(ray1);
                                            if (materialBlockPoint == null)
                                            {
                                                materialBlockPoint = materialBlockSupportArea.findNearestPoint(lgp+useDir*1);
                                            }
                                        }
                                    }
                                }
                            }

                            if (materialBlockPoint == null)
                            {
                                materialBlockPoint = materialBlockSupportArea.findNearestPoint(lgp);
                            }

                            if (materialBlockPoint == null)
                            {
                                break;
                            }

                            Support createdSupport=null;
                            try
                            {
                                // The stabilizer point is searched again from the possibly lowered
                                // start. The wall point is then moved to the stabilizer's height
                                // (lgp2), and a ray from there back toward the stabilizer takes
                                // the first surface hit within that distance, so the support spans
                                // the free gap.
                                stabPoint = stab.findNearestPoint(lgp); // wieder zurück...
                                var lgp2 = new Vec3(materialBlockPoint.LocationGlobal.x, materialBlockPoint.LocationGlobal.y, stabPoint.LocationGlobal.z);
                                materialBlockPoint = materialBlockSupportArea.findNearestPoint(lgp2);

                                var alternativePoint = stab.findRayIntersection(new Ray(lgp2, stabPoint.LocationGlobal - lgp2),
                                    0, lgp2.distanceTo(stabPoint.LocationGlobal));
                                if (alternativePoint != null)
                                {
                                    stabPoint = alternativePoint;
                                }


                                // When the collider is a temporary mesh and not the block itself,
                                // the hit is re-bound to MaterialBlock so the support connects to
                                // the real block object.
                                if (!(this.MaterialBlock == null || this.MaterialBlock == materialBlockSupportArea))
                                {
                                    materialBlockPoint = new ObjectPartInfo(materialBlockPoint, this.MaterialBlock);
                                }

                                // A distance marker skips the IsSupportPossible test. Any
                                // exception while creating is discarded, which leaves
                                // createdSupport null and sends the point down the failure path
                                // below.
                                if (marker != null || Support.IsSupportPossible(this, stabPoint, materialBlockPoint))
                                {
                                    createdSupport = CreateSupport(stabPoint.ViewerObject, stabPoint.LocationGlobal, materialBlockPoint.ViewerObject, materialBlockPoint.LocationGlobal,
                                       SupportDiameterBetweenStabilizerAndMaterialBlock, double.MaxValue, null, materialBlockSupportArea);
                                    if (createdSupport != null)
                                    {
                                        NestingInvalidateWrittenStatus();
                                        ret.Add(createdSupport);
                                    }
                                    Scene.EnforceDrawSoon();
                                }

                            }
                            catch (Exception) { }

                            // After a failed attempt, the label is cleared around the point within
                            // the configured success distance plus the spacing, so the next pass
                            // tries a different region. A vertex that cannot be resolved ends the
                            // loop.
                            if (createdSupport == null)
                            {
                                var v = stabPoint.Vertex;
                                if (v.IsNull)
                                {
                                    break;
                                }

                                var neighbors = v.GetNeighborhood(50, DentalData.Config.ApplicationSettings.NestingStabilizerMinSupportDistanceSuccessDistance + minSupportDistance2D);
                                if (neighbors != null)
                                {
                                    foreach (var n in neighbors)
                                    {
                                        n.DeactivateFeatureLabel(FeatureLabel.IsDraggedBridgeBasePart);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        var isNonInteractiveNestingCreateSupports = false;

                        // Preform placement without required supports yields nothing. If supports
                        // are required but not placed interactively, one support with unset (NaN)
                        // ends is created further down.
                        if (PreformPlacementUsed)
                        {
                            if (!PreformPlacementRequiresSupport)
                            {
                                return ret;
                            }
                            else
                            {
                                if (!PreformPlacementRequiresSupportInteractive)
                                {
                                    isNonInteractiveNestingCreateSupports = true;
                                }
                            }
                        }

                        // Partial-framework reconstructions get no automatic supports when the
                        // setting forbids it; in that case null is returned even though all
                        // earlier checks passed.
                        if (rec.PartsInGlobalCS.Exists(p => p.IsPartialFrameworkPart) &&
                            DentalData.Config.ApplicationSettings.NestingPartialFrameworkNeverAutoGenerateSupports)
                        {
                            return null;
                        }

                        // Collects the XY footprint boxes of this reconstruction's existing
                        // non-empty supports. Every new candidate is tested against them, and each
                        // accepted new support is added so later candidates also avoid it.
                        var supportBoxes = new List<OBox3>();
                        foreach (var support in Supports)
                        {
                            if (support.TriangleCount > 0)
                            {
                                if (support.FromReconstruction == rec || support.ToReconstruction == rec)
                                {
                                    var box = support.GetBoundingBoxO_XY(support.SupportDirection);
                                    {
                                        supportBoxes.Add(box);
                                    }
                                }
                            }
                        }

                        ViewerObject podestCollider = null;
                        try
                        {

                            if (isNonInteractiveNestingCreateSupports)
                            {
                                try
                                {
                                    // The non-interactive preform support is added, has its
                                    // user-defined parameters reset and its after-milling settings
                                    // taken from the nesting, and is returned alone. A failure is
                                    // reported and yields an empty list.
                                    var s = new Support(this, rec, Vec3.NaN, MaterialBlock, Vec3.NaN, 
                                        SupportDiameter, true, null, null, 
                                        GetNestingParameterOrDefault(NestingParam.SupportDiameterMinimum)
                                        );
                                    s.DisconnectParamsWhereDefinedByUserReset();
                                    

                                    AddSupport(s);

                                    s.DisconnectAfterMillingSetFromNestingSettings(true, true);

                                    NestingInvalidateWrittenStatus();

                                    ret.Add(s);
                                }
                                catch (Exception ex)
                                {
                                    ErrorReporting.HandleException(new Exception("Error creating support in NonInteractivePreformSupportPlacementMode", ex));
                                }

                                return ret;
                            }


                            var supCount = 1;
                            bool hasPedestal;
                            List<Reconstruction.Part> connectableParts;
                            FeatureLabel fixedLabel;
                            // CalculateCreateSupportInformation decides how many rotated attempts
                            // to make, whether a pedestal exists, which parts may be connected,
                            // and returns a pedestal collider plus the label marking its usable
                            // vertices. A false result ends with an empty list.
                            if (!Support.CalculateCreateSupportInformation(rec, out supCount, out hasPedestal, out connectableParts, out podestCollider, out fixedLabel, asyncOperationWatchDog)) return ret;
                            if (asyncOperationWatchDog != null && asyncOperationWatchDog.CancellationPending) return ret;

                            // With a holder area, one support to the holder is created or updated
                            // and the rotated search below is skipped. If cancellation arrives
                            // after creation, that support is disposed before it is added.
                            if (hasHolderSupport)
                            {

                                try
                                {
                                    var sup = Support.CreateOrUpdateSingleSupportToHolder(rec, connectableParts, hasPedestal, SupportDiameter, asyncOperationWatchDog, SupportDockingPointOnReconstruction, createSupportBackgroundProcessInformation);

                                    if (sup != null)
                                    {

                                        if (asyncOperationWatchDog != null && asyncOperationWatchDog.CancellationPending)
                                        {
                                            sup?.Dispose();
                                            return ret;
                                        }

                                        AddSupport(sup);
                                        // With a material block, user-defined parameters are reset
                                        // unless DisconnectParamsWhereDefinedByUserReset is
                                        // explicitly false; otherwise they are only marked.
                                        if (this.MaterialBlock != null &&  (DisconnectParamsWhereDefinedByUserReset ?? true))
                                        {
                                            sup.DisconnectParamsWhereDefinedByUserReset();
                                        }
                                        else
                                        {
                                            sup.DisconnectParamsWhereDefinedByUserMark();
                                        }
                                        sup.DisconnectAfterMillingSetFromNestingSettings(true, true);

                                        NestingInvalidateWrittenStatus();
                                        ret.Add(sup);
                                        if (asyncOperationWatchDog != null && asyncOperationWatchDog.CancellationPending) return ret;
                                    }
                                }
                                catch (SupportTooCloseException)
                                {
                                    Trace.WriteLine("SupportTooCloseException");
                                }
                                catch (SupportCreationException)
                                {
                                    Trace.WriteLine("SupportCreationException");
                                }
                                catch (Exception ex)
                                {
                                    ErrorReporting.HandleException(new Exception("NestingUnknownSupportCreationException", ex), false);
                                }

                                return ret;
                            }

                            double supportMinDistanceOnReconstruction = GetNestingParameterOrDefault(NestingParam.SupportMinDistanceOnReconstructions);
                            
                            HolderClampOpenAreaDefinition defHandleOpenArea = null;
                            if (DentalData.Config.ApplicationSettings.NestingClampHolderOpenAreaDefinitionAllowed
                                && rec.HolderClampOpenAreaDefinitionUsedInReconstruction
                                && this.NestingClampHolderOpenAreaDefinitionAllowed && CurrentMachineDescriptor != null
                                 && MaterialBlock != null && MaterialBlock.MaterialDescriptorInstance != null)
                            {

                                defHandleOpenArea = rec.HolderClampOpenArea_GetDefinitionUsedInReconstruction();
                            }


                            // Collects the lowest and highest element index in the bridge among
                            // connectable parts, using only indices from 1 to 999. If none
                            // qualifies, start stays at int.MaxValue and end at int.MinValue, so
                            // the single-crown test below fails.
                            int toothNumberStart = int.MaxValue, toothNumberEnd = int.MinValue;
                            for (var i=0;i<connectableParts.Count;i++)
                            {
                                var tNum = connectableParts[i].ElementIndexInBridge;
                                if (tNum > 0 && tNum < 1000)
                                {
                                    toothNumberStart = Math.Min(toothNumberStart, tNum);
                                    toothNumberEnd = Math.Max(toothNumberEnd, tNum);
                                }
                            }
                            // When every counted part has the same index, such as a lone index 5,
                            // the configured minimum distance becomes NaN, and the
                            // support-distance check further down is skipped.
                            if (DentalData.Config.ApplicationSettings.NestingCreateSupportSupportMinDistanceOnReconstructionsIgnoreForSingleCrowns)
                            {
                                if (toothNumberEnd == toothNumberStart && toothNumberStart > 0)
                                {
                                    supportMinDistanceOnReconstruction = double.NaN; //we have a single crown, no distance check needed
                                }
                            }
                            

                            for (var trySupIdx = 0; trySupIdx < supCount; trySupIdx++)
                            {

                                if (asyncOperationWatchDog != null && asyncOperationWatchDog.CancellationPending) return ret;

                                // Each attempt turns the base direction by an equal share of a
                                // full turn; with supCount = 4 the turns are 0, π/2, π and 3π/2.
                                var rotation = 2 * Math.PI * trySupIdx / supCount;

                                // foreach reco part
                                foreach (var recoPart in connectableParts)
                                {
                                    if (asyncOperationWatchDog != null && asyncOperationWatchDog.CancellationPending) return ret;


                                    // Bottom-mill and crown-border parts are skipped when the same
                                    // tooth has any other kind of part, so supports start from the
                                    // main part of that tooth.
                                    if (recoPart.IsBottomMillPart || recoPart.IsCrownBorderPart) // wenn anderer tooth teil existiert (irgendein part)
                                    {
                                        var hasNonBottomAndNonCrownBorderPart = false;
                                        foreach (var p in connectableParts)
                                        {
                                            if (p.ToothNumber == recoPart.ToothNumber &&
                                                !p.IsBottomMillPart && !p.IsCrownBorderPart)
                                            {
                                                hasNonBottomAndNonCrownBorderPart = true;
                                                break;
                                            }
                                        }

                                        if (hasNonBottomAndNonCrownBorderPart)
                                        {
                                            continue;
                                        }
                                    }

                                    var origin = recoPart.centerOfGravity;
                                    if (origin.isNaN_Or_Infinity) continue;
                                    // The outward direction is the reversed axis B of the part. If
                                    // that is unusable, the smoothed normal is taken at the
                                    // nearest labelled pedestal vertex, or failing that at the
                                    // nearest reconstruction vertex.
                                    var dir = -recoPart.axisB;

                                    if (dir.isNaN_Or_Infinity || dir.isZeroVector)
                                    {
                                        ObjectPartInfo cc = null;
                                        if (podestCollider != null)
                                        {
                                            // If no label was supplied, pedestal vertices whose
                                            // normal has an absolute z below 0.5, that is steep
                                            // walls, are labelled once. Because fixedLabel is then
                                            // set, later parts reuse the labels.
                                            if (fixedLabel == FeatureLabel.None)
                                            {
                                                fixedLabel = FeatureLabel.MarkAsNormalFixed;
                                                for (var i = 0; i < podestCollider.VertexCount; i++)
                                                {
                                                    var v = podestCollider.GetVertexAt(i);
                                                    if (Math.Abs(v.Normal.z) < 0.5)
                                                    {
                                                        v.ActivateFeatureLabel(fixedLabel);
                                                    }
                                                    else
                                                    {
                                                        v.DeactivateFeatureLabel(fixedLabel);
                                                    }
                                                }
                                            }

                                            cc = podestCollider.findNearestPoint(origin, double.MaxValue, fixedLabel);
                                        }
                                        if (cc == null)
                                        {
                                            cc = rec.findNearestPoint(origin);
                                        }

                                        if (cc != null)
                                        {
                                            dir = cc.ViewerObject.CalculateSmoothedNormal(cc.Vertex, 50, 0.5 + 0.5);
                                        }
                                    }

                                    // The direction is flattened, normalised and rotated for this
                                    // attempt. A direction that becomes zero or NaN, for example
                                    // an axis pointing straight down, skips the part.
                                    dir.z = 0;
                                    dir.Normalize();
                                    dir = Matrix4.Rotation(Vec3.AxisZ, rotation) * dir;
                                    if (dir.isNaN_Or_Infinity || dir.isZeroVector)
                                    {
                                        continue;
                                    }

                                    var initialDir = dir;
                                    // The start point is dropped by half the support diameter plus
                                    // 1 below the center of gravity. It is then moved onto the
                                    // pedestal along the direction (or to its nearest point) and
                                    // snapped to the reconstruction surface.
                                    var origin2 = origin + new Vec3(0, 0, -SupportDiameter * .5 -
                                        1);

                                    if (podestCollider != null)
                                    {
                                        var ray = new Ray(origin2, initialDir);
                                        var nextPoint = podestCollider.findRayIntersection(ray);

                                        if (nextPoint == null)
                                        {
                                            nextPoint = podestCollider.findNearestPoint(origin2);
                                        }

                                        if (nextPoint != null)
                                        {
                                            origin2 = nextPoint.LocationGlobal;
                                        }
                                    }

                                    var recPoint = rec.findNearestPoint(origin2);
                                    if (recPoint != null)
                                    {
                                        origin2 = recPoint.LocationGlobal;
                                    }

                                    // A spot 4 units plus the reconstruction's block minimum
                                    // distance ahead is used to turn the direction toward the
                                    // nearest wall point. The result is flattened again, so
                                    // supports stay horizontal.
                                    var nearestPoint = materialBlockSupportArea.findNearestPoint(origin2 + initialDir * (4 + rec.BlockMinmumDistance));
                                    if (nearestPoint != null)
                                    {
                                        initialDir = (nearestPoint.LocationGlobal - origin2).GetNormalized();
                                    }

                                    initialDir.z = 0;
                                    initialDir.Normalize();
                                    // The wall is searched by a ray up to 15 units long. On a
                                    // miss, the nearest wall point within 15 is taken inside the
                                    // clip planes through origin2, whose normals are the direction
                                    // turned by ±π/9 (20°), and a ray is cast toward it to land on
                                    // the surface.
                                    var blockBottomPart = materialBlockSupportArea.findRayIntersection(new Ray(origin2, initialDir), 0, 15);
                                    if (blockBottomPart == null)
                                    {

                                        List<CPlane> clipPlanes = new List<CPlane>();
                                        var v1 = Matrix4.Rotation(new Vec3(0, 0, 1), Math.PI / 9) * initialDir;
                                        var v2 = Matrix4.Rotation(new Vec3(0, 0, 1), -Math.PI / 9) * initialDir;
                                        clipPlanes.Add(new CPlane(v1, origin2));
                                        clipPlanes.Add(new CPlane(v2, origin2));
                                        blockBottomPart = materialBlockSupportArea.findNearestPoint(origin2, 15, FeatureLabel.None, FeatureLabel.None
                                            , Vec3.Zero, clipPlanes);

                                        if (blockBottomPart != null)
                                        { blockBottomPart = materialBlockSupportArea.findRayIntersection(new Ray(origin2, blockBottomPart.LocationGlobal - origin2), 0, 15); }
                                    }


                                    if (blockBottomPart != null)
                                    {
                                        // A ray from the wall point back toward origin2, up to 25
                                        // units, picks the reconstruction point actually facing
                                        // the wall. The wall search is then repeated from that
                                        // vertex so both ends agree.
                                        var v = rec.findRayIntersection(new Ray(blockBottomPart.LocationGlobal, origin2 - blockBottomPart.LocationGlobal), 0, 25);
                                        if (v == null || v.Vertex.IsNull)
                                        {
                                            v = rec.findNearestPoint(blockBottomPart.LocationGlobal);
                                            if (v == null)
                                            {
                                                continue;
                                            }
                                        }

                                        var recPart = v.Vertex;

                                        v = new ObjectPartInfo(rec, recPart);
                                        blockBottomPart = null;
                                        origin2 = recPart.Position;

                                        blockBottomPart = materialBlockSupportArea.findRayIntersection(new Ray(origin2, initialDir), 0, 15);
                                        if (blockBottomPart == null)
                                        {
                                            List<CPlane> clipPlanes = new List<CPlane>();
                                            var v1 = Matrix4.Rotation(new Vec3(0, 0, 1), Math.PI / 9) * initialDir;
                                            var v2 = Matrix4.Rotation(new Vec3(0, 0, 1), -Math.PI / 9) * initialDir;
                                            clipPlanes.Add(new CPlane(v1, origin2));
                                            clipPlanes.Add(new CPlane(v2, origin2));
                                            blockBottomPart = materialBlockSupportArea.findNearestPoint(origin2, 15, FeatureLabel.None, FeatureLabel.None
                                                , Vec3.Zero, clipPlanes);

                                            if (blockBottomPart != null)
                                            {
                                                blockBottomPart = materialBlockSupportArea.findRayIntersection(new Ray(origin2, blockBottomPart.LocationGlobal - origin2), 0, 15);
                                            }

                                        }
                                        if (blockBottomPart != null)
                                        {
                                            if (NestingShowDebugArrows)
                                            {
                                                Scene.AddDebugArrow(v.LocationGlobal, blockBottomPart.LocationGlobal, Color.White);
                                            }

                                            var diff = new Vec3(v.LocationGlobal.x, v.LocationGlobal.y, 0);
                                            var diff2 = new Vec3(blockBottomPart.LocationGlobal.x, blockBottomPart.LocationGlobal.y, 0);
                                            // Candidates whose ends are less than
                                            // minSupportDistance apart in XY are dropped, and so
                                            // are those whose horizontal direction opposes the
                                            // rotated direction (negative dot product).
                                            if (diff.distanceTo(diff2) < minSupportDistance)
                                            {
                                                continue;
                                            }


                                            var supportDir = (diff2 - diff).GetNormalized();
                                            if (supportDir.Dot(dir) < 0)
                                            {
                                                continue;
                                            }

                                            // The candidate box lies centred between the two ends
                                            // on the z = 0 plane. Its half-extents are half the
                                            // diameter across and along the remaining axis and
                                            // half the span along the support. The extended copy
                                            // adds 2, 2 and 0.3 for the overlap test.
                                            var supportLength = 2;

                                            var supportRadius = SupportDiameter;
                                            bool hasCollision = false;

                                            var innerPoint_ = CPlane.ZPlane.projectVector(blockBottomPart.LocationGlobal - v.LocationGlobal);
                                            var lInnerPoint = innerPoint_.GetNormalized();

                                            var origin__ = CPlane.ZPlane.projectPoint((blockBottomPart.LocationGlobal + v.LocationGlobal) * 0.5);
                                            var sizeDir = new CPlane(lInnerPoint, 0).projectVector(Vec3.AxisZ);
                                            var supportBox = new OBox3(origin__, sizeDir.GetNormalized() * supportRadius * 0.5, CPlane.ZPlane.projectVector(lInnerPoint.Cross(Vec3.AxisZ)) * supportRadius * 0.5, innerPoint_ * 0.5);
                                            var supportBoxExtendMass = supportBox.GetExtendedAxisLengthOffset(supportLength, supportLength, 0.3);

                                            // With an open-area definition for the clamp holder,
                                            // the support's direction is compared by signed angles
                                            // about the machine z axis with the start and end
                                            // edges of the open area. When it lies on the same
                                            // side as the middle edge for both, this part is
                                            // skipped for this attempt.
                                            if (DentalData.Config.ApplicationSettings.NestingClampHolderOpenAreaDefinitionAllowed && defHandleOpenArea != null)
                                            {
                                                var holderDir = MachineAxisZ;
                                                var holderHandleOpenAreaDefinition = defHandleOpenArea;

                                                var lo1 = holderHandleOpenAreaDefinition.OuterPointStart - holderHandleOpenAreaDefinition.InnerPointStart;
                                                var lo2 = holderHandleOpenAreaDefinition.OuterPointEnd - holderHandleOpenAreaDefinition.InnerPointEnd;
                                                var lo3 = holderHandleOpenAreaDefinition.OuterPointMiddle - holderHandleOpenAreaDefinition.InnerPointMiddle;

                                                var outerDirStart = lo1.GetNormalized();
                                                var outerDirEnd = lo2.GetNormalized();
                                                var outerDirMiddle = lo3.GetNormalized();

                                                var cDirS1 = outerDirStart.CalculateInnerAngleRightHandedSigned(lInnerPoint, holderDir);
                                                var cDirE1 = outerDirEnd.CalculateInnerAngleRightHandedSigned(lInnerPoint, holderDir);
                                                var cDirS2 = outerDirStart.CalculateInnerAngleRightHandedSigned(outerDirMiddle, holderDir);
                                                var cDirE2 = outerDirEnd.CalculateInnerAngleRightHandedSigned(outerDirMiddle, holderDir);


                                                if (cDirS1 * cDirS2 >= 0 && cDirE1 * cDirE2 >= 0)
                                                {
                                                    hasCollision = true;
                                                    continue;
                                                }
                                            }

                                            // Overlap is tested only against boxes whose third
                                            // axis points into the same half-space as the
                                            // candidate's. Any overlap with the extended box marks
                                            // a collision.
                                            for (var i = 0; i < supportBoxes.Count; i++)
                                            {
                                                var otherSupportBox = supportBoxes[i];

                                                if (otherSupportBox.GetAxis(2).Dot(supportBox.GetAxis(2)) > 0)//Für den Fall, dass ich zwei Stümpfe mit negativen Normals hab
                                                {
                                                    if (otherSupportBox.Intersect(supportBoxExtendMass))
                                                    {
                                                        hasCollision = true;
                                                        break;
                                                    }
                                                }

                                            }

                                            // For each existing support on this reconstruction
                                            // whose direction agrees with the candidate's by at
                                            // least the configured dot product, a reconstruction
                                            // point closer than the minimum distance to its box
                                            // counts as a collision. Parts at the first or last
                                            // index are exempt: with indices 3 to 5, only index 4
                                            // can be blocked.
                                            if (!double.IsNaN(supportMinDistanceOnReconstruction) && supportMinDistanceOnReconstruction > 0)
                                            {
                                                //Support Distance-Check
                                                foreach (var support in rec.Supports)
                                                {
                                                    if (support.TriangleCount > 0)
                                                    {


                                                        Vec3 destPos;
                                                        Vec3 origPos;

                                                        if (support.FromReconstruction == rec)
                                                        {
                                                            destPos = support.FromLocationGlobal;
                                                            origPos = support.ToLocationGlobal;
                                                        }
                                                        else
                                                        {
                                                            if (support.ToReconstruction != rec)
                                                            {
                                                                continue;
                                                            }
                                                            origPos = support.FromLocationGlobal;
                                                            destPos = support.ToLocationGlobal;
                                                        }


                                                        var existentSupportDir = destPos - origPos;
                                                        var supPartDir0 = v.LocationGlobal - blockBottomPart.LocationGlobal;
                                                        if (existentSupportDir.Dot(supPartDir0) >= DentalData.Config.ApplicationSettings.NestingCreateSupportSupportMinDistanceOnReconstructionsDirectionCheckDotProduct)
                                                        {
                                                            if (support.GetBoundingBoxO_XY(existentSupportDir).DistanceTo(v.LocationGlobal, false) < supportMinDistanceOnReconstruction)
                                                            {
                                                                if (toothNumberStart > 0 && toothNumberStart < 1000 &&
                                                                    recoPart.ElementIndexInBridge == toothNumberStart)
                                                                {
                                                                }
                                                                else
                                                                if (toothNumberEnd > 0 && toothNumberEnd < 1000 &&
                                                                    recoPart.ElementIndexInBridge == toothNumberEnd)
                                                                {
                                                                }
                                                                else
                                                                {
                                                                    hasCollision = true;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            if (!hasCollision)
                                            {
                                                if (!(this.MaterialBlock == null || this.MaterialBlock == materialBlockSupportArea))
                                                {
                                                    blockBottomPart = new ObjectPartInfo(blockBottomPart, this.MaterialBlock);
                                                }

                                                // A distance marker makes the support possible
                                                // without the IsSupportPossible test. A creation
                                                // exception drops only this candidate.
                                                if (marker != null || Support.IsSupportPossible(this, v, blockBottomPart))
                                                {
                                                    if (NestingShowDebugArrows) { Scene.AddDebugArrow(v.LocationGlobal, blockBottomPart.LocationGlobal, Color.Blue); }
                                                    try
                                                    {
                                                        var sup = CreateSupport(v.ViewerObject, v.LocationGlobal, blockBottomPart.ViewerObject, blockBottomPart.LocationGlobal, SupportDiameter, double.MaxValue, null, materialBlockSupportArea);
                                                        if (sup != null)
                                                        {
                                                            NestingInvalidateWrittenStatus();
                                                            // The new support's real footprint is measured,
                                                            // moved so its center z is 0 like the candidate
                                                            // boxes, and checked again. On overlap the support
                                                            // is removed and the next part is tried; otherwise
                                                            // its box joins the list.
                                                            var supBox = sup.GetBoundingBoxO_XY(CPlane.ZPlane.projectVector(sup.SupportDirection), Vec3.AxisZ);

                                                            supBox = supBox.GetTransformed(Matrix4.Translation(-Vec3.AxisZ * supBox.Center.z));

                                                            var supBoxExtendMass = supBox.GetExtendedAxisLengthOffset(supportLength, supportLength, 0.3);

                                                            var hasDownToUpConflict = false;
                                                            for (var i = 0; i < supportBoxes.Count; i++)
                                                            {
                                                                var otherSupportBox = supportBoxes[i];

                                                                if (otherSupportBox.GetAxis(2).Dot(supBox.GetAxis(2)) > 0)//Für den Fall, dass ich zwei Stümpfe mit negativen Normals hab
                                                                {
                                                                    if (otherSupportBox.Intersect(supBoxExtendMass))
                                                                    {
                                                                        hasDownToUpConflict = true;
                                                                        break;
                                                                    }
                                                                }
                                                            }

                                                            if (hasDownToUpConflict)
                                                            {
                                                                if (NestingShowDebugArrows)
                                                                {
                                                                    Scene.AddDebugArrow(v.LocationGlobal - Vec3.AxisZ * 0.1, blockBottomPart.LocationGlobal - Vec3.AxisZ * 0.1, Color.Black);
                                                                }

                                                                RemoveSupport(sup);
                                                                continue;
                                                            }

                                                            supportBoxes.Add(supBox);
                                                            Scene.EnforceDrawSoon();

                                                            ret.Add(sup);
                                                            if (asyncOperationWatchDog != null && asyncOperationWatchDog.CancellationPending) return ret;
                                                        }
                                                    }
                                                    catch (SupportCreationException)
                                                    {
                                                    }
                                                }
                                                else
                                                {
                                                    if (NestingShowDebugArrows) { Scene.AddDebugArrow(v.LocationGlobal - Vec3.AxisZ * 0.1, blockBottomPart.LocationGlobal - Vec3.AxisZ * 0.1, Color.Pink); }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // The pedestal collider belongs to this call and is disposed here,
                            // even after an early return from the try.
                            podestCollider?.Dispose();
                        }
                    }

                }
            }
            }
            finally
            {
                // Only a temporary collider is disposed; the shared holder area is never disposed
                // here.
                if (materialBlockSupportArea != null && materialBlockSupportArea!=m_MaterialBlockSupportHolderArea)
                {
                    materialBlockSupportArea.Dispose();
                }

                // Once the reconstruction has any support, it is removed from the pending-update
                // set.
                if (rec.Supports.Count>0 && m_UpdateSupports != null)
                {
                    m_UpdateSupports.Remove(rec);
                }

                // If the nesting was not yet written, the written status is invalidated once more,
                // here with the true argument.
                if (!m_NestingWasWritten)
                {
                    NestingInvalidateWrittenStatus(true);
                }
            }


            return ret;
        }
        #endregion

    }
}
