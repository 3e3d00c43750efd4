/*
 * Builds connector supports between one reconstruction and the material it is nested in, returning
 * the supports created by this call. A chain of guards first decides whether anything may be
 * placed: null means the call was refused, and a list, possibly empty, means placement was
 * attempted. A collider is then chosen: the shared holder-area mesh, a temporary mesh built from
 * the distance marker (optionally merged with the holder area), or none. Stabilizers are handled
 * by a loop that walks candidate vertices labelled Area3 and consumes them as supports are placed
 * or rejected. Other reconstructions get either one preform support, one holder support, or a
 * radial search per part and per rotation, checked against existing support boxes. A finally block
 * disposes temporary colliders, clears the pending-update entry and invalidates the written
 * status, while a watchdog is polled for cancellation between steps.
 */
using System;
using System.Collections.Generic;
using DentalData;
using DentalBaseDotNet;
using System.Diagnostics;
using System.Linq;
using DentalHelperLib;
using DentalConfig;

namespace DentalNesting
{
    public partial class Nesting : IDisposable, INesting
    {



        /// <summary>
        /// The distance-marker flag stops the holder area from being merged into the temporary
        /// collider, and the force flag lifts the temporary-nesting guard. The docking point and
        /// background-process information are only passed on in the holder-area path. On refusal
        /// the result is null. When no support fits, the result is an empty list.
        /// </summary>
        public List<Support> CreateSupports(Reconstruction rec, bool onlyUseDistanceMarkerAsMaterialWall,
                                            bool forceEvenForTemporaryNesting,
                                            AsyncOperationWatchDog asyncOperationWatchDog = null,
                                            Vec3? SupportDockingPointOnReconstruction = null,
                                            CreateSupportBackgroundProcessInformation createSupportBackgroundProcessInformation = null,
                                            bool? allowRepositioningOfTheReconstructionToFitSupportDirection = null)
        {
            // Temporary hidden nestings and enqueue-only nestings get no supports unless the
            // caller forces it. This is the only guard that the force flag can bypass.
            if (!forceEvenForTemporaryNesting)
            {
                if (IsTemporaryHiddenNesting || this is NestingForEnqueueOnly)
                {
                    return null;
                }
            }


            // Without a material block there is nothing to anchor a support to. Every later step
            // reads MaterialBlock or its descriptor.
            if (MaterialBlock == null)
            {
                return null;
            }

            // A material block listed among the reconstructions is never supported against itself.
            if ((rec == null) || (rec is MaterialBlock))
            {
                return null;
            }
            // When the block uses preform placement that needs no support, nothing is created.
            // Note that this checks MaterialBlock's own flag. The non-stabilizer branch later
            // checks the nesting's PreformPlacementUsed as well.
            if (MaterialBlock.PreformPlacementUsed && !PreformPlacementRequiresSupport)
            {
                return null;
            }
            // Precondition: the reconstruction must already belong to this nesting. Violating it
            // is a hard error, unlike the silent null returns above.
            if (!m_Reconstructions.Contains(rec))
            {
                throw new Exception("CreateSupports called for Reco that is not in Nesting");
            }

            // With no holder-area mesh, only the distance marker can form the material wall.
            // Forcing the flag here means the CopyIntoMesh merge below is skipped.
            if (m_MaterialBlockSupportHolderArea == null)
            {
                onlyUseDistanceMarkerAsMaterialWall = true;
            }

            // A reconstruction without parts has no centers or axes to place supports from.
            // Stabilizers are exempt because their branch works on mesh vertices and labels, not
            // on parts.
            if (!(rec is Stabilizer) && rec.PartsInGlobalCS.Count == 0)
            {
                return null;
            }

            // Imported nesting data, apart from the one import source excluded by the flag, is
            // only supported when at least one local part has a meaningful center. Otherwise
            // part-based placement would have no usable anchor.
            if (!string.IsNullOrEmpty(rec.NestingDataImportInfo) && !rec.NestingDataImportIsFromWelnodor)
            {
                if (!rec.PartsInLocalCS.Exists(p => p.HasMeaningFullCenter))
                {
                    return null;
                }
            }

            // While a manual margin definition is still pending, the reconstruction is left
            // without supports.
            if (rec.IsManualMarginDefinitionPending == true)
            {
                return null;
            }

            // The collider starts as the shared holder-area mesh. The selection below may keep it,
            // replace it with a temporary mesh, or null it. The finally block only disposes it
            // when it is no longer the shared instance.
            ViewerObject collider;
            collider = m_MaterialBlockSupportHolderArea;
            // The mesh is brought to its current transform before any global-coordinate queries.
            // The marker state is refreshed without forcing the marker to be recreated.
            rec.ApplyTransformationToMesh();
            // The marker state is refreshed here so that the DistanceMarker read below reflects
            // the current transform.
            rec.UpdateDistanceMarkerState(false);

            // This is the first cancellation point after the mesh update. At this stage a
            // cancelled call returns null, not an empty list.
            if (asyncOperationWatchDog != null)
            {
                if (asyncOperationWatchDog.CancellationPending)
                {
                    return null;
                }
            }

            ((Viewer)Scene).EnforceDrawSoon();

            var distanceMarker = rec.DistanceMarker;
            // At least one wall source is required. This guard also guarantees the distance marker
            // is non-null whenever the temporary collider below is built because the collider is
            // null.
            if (collider == null && distanceMarker == null)
            {
                return null;
            }

            // Unlike the null test earlier, this uses the property and also requires the holder
            // area to have triangles. An empty holder mesh therefore falls back to the
            // distance-marker collider.
            bool needsHolderArea = MaterialBlockSupportHolderArea != null && MaterialBlockSupportHolderArea.TriangleCount > 0;

            // This flag is set only in the premill-abutment case. It later makes the collider null
            // because the reconstruction is not placed on the block.
            bool needsPremillAbutmentWithSupportAroundScrewChannel = false;

            var supports = new List<Support>();

            // Premill abutment mode supports the abutment around its screw channel instead of
            // under the reconstruction.
            if (PreformPlacementUsed && PreformPlacementRequiresSupport && InPremillAbutmentMode)
            {
                // do not create support under reco
                // block is in abutment mode
                // reco will not be placed on the block
                needsPremillAbutmentWithSupportAroundScrewChannel = true;
                var materialDescriptorInstance = MaterialBlock.MaterialDescriptorInstance;
                // For the screw-channel variant, a reconstruction that already has more than one
                // support gets no more. An empty list is returned, so this counts as attempted
                // rather than refused.
                if (materialDescriptorInstance != null
                 && materialDescriptorInstance.IsPremillAbutmentWithSupportAroundScrewChannel
                 && rec.Supports.Count > 1)
                {
                    return supports;
                }
            }
            else if (needsHolderArea)
            {
                // A limit of zero or less disables this cap. Example: with a limit of 2 and two
                // supports already on the reconstruction, 2 >= 2 holds and an empty list is
                // returned.
                var supportsToHolderAreaMaxNumber = GetNestingParameterOrDefault(NestingParam.SupportsToHolderAreaMaxNumber);
                if ((supportsToHolderAreaMaxNumber > 0) && (rec.Supports.Count >= supportsToHolderAreaMaxNumber))
                {
                    return supports;
                }
            }

            // From here on, cancellation returns the list collected so far, which is still empty
            // at this point.
            if (asyncOperationWatchDog != null)
            {
                if (asyncOperationWatchDog.CancellationPending)
                {
                    return supports;
                }
            }

            // Non-stabilizers in holder mode use CreateOrUpdateSingleSupportToHolder, which is not
            // given a collider, so none is kept. A stabilizer with a holder area falls through to
            // the later branches instead.
            if (needsHolderArea && !(rec is Stabilizer))
            {
                collider = null;
            }
            else if (needsPremillAbutmentWithSupportAroundScrewChannel)
            {
                // reco will not be placed on the block
                collider = null;
            }
            else if ((collider == null) || (distanceMarker != null))
            {
                // The temporary collider is kept out of the viewer. Its mesh is a copy of the
                // distance marker's, and the finally block disposes it because it differs from the
                // shared holder area.
                collider = new ViewerObject((Viewer)Scene);
                collider.IsAddedToViewer = false;
                collider.SetMeshFrom(distanceMarker, true); // asynchSafe

                // Taking the marker's world matrix and baking it into the vertices lets the
                // nearest-point and ray queries below compare directly with the reconstruction's
                // global coordinates.
                collider.MatrixToWorld = distanceMarker.MatrixToWorld;
                collider.ApplyTransformationToMesh();

                if (m_MaterialBlockSupportHolderArea != null)
                {
                    // The holder-area geometry is merged into the marker copy only when the caller
                    // did not restrict the wall to the marker. That restriction is also forced
                    // when no holder area exists.
                    if (!onlyUseDistanceMarkerAsMaterialWall)
                    {
                        collider.CopyIntoMesh(m_MaterialBlockSupportHolderArea);
                    }
                }

                // Accelerators are built only after all geometry, including any merged holder
                // area, is in the mesh. Building them earlier would leave the queries blind to the
                // merged part.
                collider.InitMeshAccelerators(true);
                collider.__SaveToDebugFile(@"m_MaterialBlockCollider.eoff");
            }


            if (MaterialBlock == null)
            {
                if (MaterialBlockTypeProvider.IsGrindingConstructionMaterial(rec.MaterialTypesFromProjectFile) == true && MaterialBlock == null)
                {
                    return null;
                }


            }


            // The finally block of this try releases the temporary collider and updates
            // bookkeeping on every exit, including the many early returns below.
            try
            {


                // Both holders are scoped by using statements, so they are released on each return
                // from inside this block, before the outer finally runs.
                using (var hourGlass = new HourGlassHolder())
                {
                    using var holder = new UpdateRendereEffectsHolder(this);


                    // This is a fixed horizontal clearance. It adds to the stabilizer spacing
                    // below and, in the part branch, is the minimum horizontal length a support
                    // must span.
                    double stabilizerMinSupportDistance = 0.3;


                    // The radius comes from the stabilizer-specific diameter. It is used only by
                    // the stabilizer loop, while the part branch uses SupportDiameter.
                    double supportRadius = SupportDiameterBetweenStabilizerAndMaterialBlock * 0.5;

                    // Stabilizer branch: candidate vertices are labelled, then consumed one region
                    // at a time until the nearest-point search finds none left.
                    if (rec is Stabilizer)
                    {
                        var stabilizer = rec as Stabilizer;
                        // A stabilizer that is not attached to a reconstruction, or is marked
                        // invalid, yields an empty list.
                        if (stabilizer.Reconstruction == null || stabilizer.IsInvalidStabilizer)
                        {
                            return supports;
                        }


                        // Area3 is reset from Area1 on every vertex, so each call starts from the
                        // full candidate set. The loop below clears Area3 on vertices it has
                        // handled, which is how it advances and eventually stops.
                        for (int i = 0; i < stabilizer.VertexCount; ++i)
                        {
                            var v = stabilizer.GetVertexAt(i);
                            if (v.FeatureLabelExists(FeatureLabel.Area1))
                            {
                                v.ActivateFeatureLabel(FeatureLabel.Area3);
                            }
                            else
                            {
                                v.DeactivateFeatureLabel(FeatureLabel.Area3);
                            }
                        }

                        // The accelerators are rebuilt after relabelling and before the labelled
                        // nearest-point queries that follow.
                        stabilizer.InitMeshAccelerators();

                        // This caches each existing support's XY bounding box. Every loop
                        // iteration tests the same supports again, so the box is computed once per
                        // support.
                        var dictBoundingBoxes = new Dictionary<Support, OBox3>();
                        // The support axis and the pedestal bottom center are read from named mesh
                        // data, falling back to the names with a _0 suffix. Either may remain
                        // absent, which disables the pedestal routing below.
                        var supportDirectionStabilizer = stabilizer.GetMeshData_Direction("SubObject_AxisB", true);

                        if (!supportDirectionStabilizer.HasValue)
                        {
                            supportDirectionStabilizer = stabilizer.GetMeshData_Direction("SubObject_AxisB_0", true);
                        }


                        // The pedestal bottom center's z becomes the height from which the ray to
                        // the collider is cast when the pedestal routing applies.
                        var pedestalProcessingCenter = stabilizer.GetMeshData_Point("SubObject_CenterOfBottom", true);

                        if (!pedestalProcessingCenter.HasValue)
                        {
                            pedestalProcessingCenter = stabilizer.GetMeshData_Point("SubObject_CenterOfBottom_0", true);
                        }

                        System.Diagnostics.Debug.WriteLine(string.Format("CreateSupports {0}", "Stabilizer"));

                        // This is the minimum XY spacing between stabilizer supports. Example:
                        // with a setting of 1.0 and a stabilizer diameter of 0.6 (radius 0.3),
                        // dist = 1.0 + 0.33 + 0.3 = 1.63.
                        double dist = DentalData.Config.ApplicationSettings.NestingStabilizerMinSupportDistance + supportRadius * 1.1 + stabilizerMinSupportDistance;
                        // The loop ends through break when no labelled candidate, no collider
                        // point or no usable vertex remains, or when a conflict cannot be cleared.
                        // Cancellation returns the supports made so far.
                        while (true)
                        {
                            if (asyncOperationWatchDog != null)
                            {
                                if (asyncOperationWatchDog.CancellationPending)
                                {
                                    return supports;
                                }
                            }

                            // The search passes FeatureLabel.Area3 as a label filter, so only
                            // vertices not yet consumed are candidates. It starts from the
                            // stabilizer's Location.
                            var p1 = stabilizer.findNearestPoint(stabilizer.Location, double.MaxValue, FeatureLabel.None, FeatureLabel.Area3);
                            if (p1 == null || p1.LocationGlobal.isNaN_Or_Infinity)
                            {
                                break;
                            }

                            // A negative VertexID means the hit is not on a mesh vertex. The label
                            // bookkeeping needs a vertex, so the loop stops.
                            if (p1.VertexID < 0)
                            {
                                break;
                            }

                            // This is a round trip: first the nearest wall point to the candidate,
                            // then the labelled stabilizer point nearest to that wall point. The
                            // result is the candidate that actually faces the wall.
                            var p2 = collider.findNearestPoint(p1.LocationGlobal);
                            if (p2 == null)
                            {
                                break;
                            }

                            p1 = stabilizer.findNearestPoint(p2.LocationGlobal, double.MaxValue, FeatureLabel.None, FeatureLabel.Area3);
                            if (p1 == null)
                            {
                                break;
                            }

                            bool handled = false;
                            ObjectPartInfo others = null;
                            bool isStabilizerSupport = true;
                            // Only existing supports whose other end is the MaterialBlock are
                            // tested. The other end is taken from whichever side of the support is
                            // not this stabilizer.
                            foreach (var existingSupport in stabilizer.Supports)
                            {
                                others = existingSupport.FromReconstruction == stabilizer ? new ObjectPartInfo(existingSupport.ToReconstruction, true, existingSupport.ToLocationGlobal) :
                                                                                            new ObjectPartInfo(existingSupport.FromReconstruction, true, existingSupport.FromLocationGlobal);
                                if (!(others.ViewerObject is MaterialBlock))
                                {
                                    continue;
                                }

                                // Both centers are flattened to z = 0 so spacing is measured in
                                // the XY plane only.
                                var supportCenter = new Vec3(p1.LocationGlobal.x, p1.LocationGlobal.y, 0.0);
                                var supportCenter2 = new Vec3(others.LocationGlobal.x, others.LocationGlobal.y, 0.0);


                                OBox3 boundingBox;
                                if (dictBoundingBoxes.ContainsKey(existingSupport))
                                {
                                    boundingBox = dictBoundingBoxes[existingSupport];
                                }
                                else
                                {
                                    boundingBox = existingSupport.BoundingBoxO_XY;
                                    dictBoundingBoxes[existingSupport] = boundingBox;
                                }

                                // The box is stretched 1000 in both z directions, so the
                                // nearest-point distance below ignores height and measures only
                                // horizontal clearance.
                                boundingBox.ExtendBy(new Vec3(0, 0, 1000.0), true);
                                boundingBox.ExtendBy(new Vec3(0, 0, -1000.0), true);


                                // The candidate passes this support only if it is at least dist
                                // away from the support's end and from its stretched box. Example:
                                // with dist 1.63, centers 2.0 apart pass the first test, and the
                                // box test then decides.
                                if (supportCenter.distanceTo(supportCenter2) >= dist)
                                {
                                    var nearestPointOnSupport = boundingBox.GetNearestPoint(p1.LocationGlobal);
                                    if (nearestPointOnSupport.distanceTo(p1.LocationGlobal) >= dist)
                                    {
                                        continue;
                                    }
                                }

                                // On a conflict the candidate vertex loses Area3, and so do nearby
                                // labelled vertices inside the spacing, so this region is not
                                // picked again.
                                var vertexToDeactivate = p1.Vertex;
                                if (vertexToDeactivate.FeatureLabelExists(FeatureLabel.Area3))
                                {
                                    handled = true;
                                    vertexToDeactivate.DeactivateFeatureLabel(FeatureLabel.Area3);
                                }
                                // The neighborhood query is called with dist * 3 + 2, for example
                                // 6.89 when dist is 1.63. Only vertices closer than dist to the
                                // candidate or to the support box are deactivated.
                                var nh = vertexToDeactivate.GetNeighborhood(50, dist * 3 + 2);
                                if (nh != null)
                                {
                                    foreach (var vert in nh)
                                    {
                                        if (vert.FeatureLabelExists(FeatureLabel.Area3))
                                        {
                                            var support1Center = new Vec3(vert.Position.x, vert.Position.y, 0.0);
                                            if (support1Center.distanceTo(supportCenter) > dist)
                                            {
                                                var nearestPointOnSupport = boundingBox.GetNearestPoint(vert.Position);
                                                if (nearestPointOnSupport.distanceTo(vert.Position) >= dist)
                                                    continue;
                                            }

                                            vert.DeactivateFeatureLabel(FeatureLabel.Area3);
                                            handled = true;
                                        }
                                    }
                                }
                                // Reaching this point means at least one block support is too
                                // close to the candidate. Creating a new support is then skipped
                                // for this iteration.
                                isStabilizerSupport = false;
                            }
                            // A conflict that cleared at least one label retries with the next
                            // candidate. A conflict that cleared nothing would pick the same
                            // vertex forever, so the loop ends.
                            if (!isStabilizerSupport)
                            {
                                if (handled)
                                {
                                    continue;
                                }
                                break;
                            }
                            // The loop variable is reset here so that the existing support's end
                            // does not leak into the collider search below.
                            others = null;

                            var materialBlockCenter = new Vec3(p1.LocationGlobal.x, p1.LocationGlobal.y, p1.LocationGlobal.z);

                            // Pedestal routing is used only when the axis is present, non-zero and
                            // finite, the bottom center is present and finite, and the stabilizer
                            // stands on a pedestal.
                            if (supportDirectionStabilizer.HasValue
                                && !supportDirectionStabilizer.Value.isZeroVector
                                && !supportDirectionStabilizer.Value.isNaN_Or_Infinity
                                && pedestalProcessingCenter.HasValue
                                && !pedestalProcessingCenter.Value.isNaN_Or_Infinity
                                && stabilizer.HasPedestalToStandUp)
                            {
                                // The cast starts from the pedestal bottom height instead of the
                                // candidate's own z.
                                materialBlockCenter.z = pedestalProcessingCenter.Value.z;
                                // edge not vertex
                                var dir = (p1.LocationGlobal - pedestalProcessingCenter.Value).GetNormalized();
                                // The cross product with Z gives the horizontal perpendicular to
                                // the support axis. Its sign is flipped so it points toward the
                                // candidate's side of the pedestal center.
                                var perp = supportDirectionStabilizer.Value.Cross(Vec3.AxisZ);
                                perp = perp * Math.Sign(dir.Dot(perp));
                                // The direction is tilted 0.2 against the axis and flattened.
                                // Example: axis (1,0,0) gives perp (0,-1,0), which flips to
                                // (0,1,0) for a candidate on +y. Then d = (-0.2,1,0), which
                                // normalizes to about (-0.196,0.981,0).
                                var d = perp - supportDirectionStabilizer.Value.GetNormalized() * 0.2;
                                d.z = 0;
                                if (!d.isZeroVector)
                                {
                                    d.Normalize();

                                    var ray = new Ray(materialBlockCenter, d);


                                    // The search tries a direct ray first. If that misses, it
                                    // takes the nearest wall point 4 units ahead, casts a ray
                                    // toward that point at the candidate's height, and finally
                                    // takes the nearest wall point 1 unit ahead.
                                    others = collider.findRayIntersection(ray);
                                    if (others == null)
                                    {
                                        others = collider.findNearestPoint(materialBlockCenter + d * 4);
                                        if (others != null)
                                        {
                                            var dir2 = new Vec3(others.LocationGlobal.x, others.LocationGlobal.y, p1.LocationGlobal.z) - materialBlockCenter;
                                            others = collider.findRayIntersection(new Ray(materialBlockCenter, dir2.GetNormalized()));
                                            if (others == null)
                                            {
                                                others = collider.findNearestPoint(materialBlockCenter + d * 1);
                                            }
                                        }
                                    }
                                }
                            }



                            // Without pedestal routing, or if routing found nothing, the nearest
                            // wall point to the candidate is used. If even that fails, the loop
                            // stops.
                            if (others == null)
                            {
                                others = collider.findNearestPoint(materialBlockCenter);
                            }

                            if (others == null)
                            {
                                break;
                            }



                            Support support = null;
                            try
                            {
                                // This re-anchors the stabilizer end. It takes the stabilizer
                                // point nearest the cast origin, moves to the wall point's XY at
                                // that point's height, and snaps again to the wall.
                                p1 = stabilizer.findNearestPoint(materialBlockCenter);

                                var materialBlockCenter2 = new Vec3(others.LocationGlobal.x, others.LocationGlobal.y, p1.LocationGlobal.z);
                                others = collider.findNearestPoint(materialBlockCenter2);
                                // The stabilizer is ray-cast from the wall side toward the anchor,
                                // limited to their distance. The first hit becomes the end, so the
                                // support attaches on the surface that faces the wall.
                                var innerPoints = stabilizer.findRayIntersection(new Ray(materialBlockCenter2, p1.LocationGlobal - materialBlockCenter2), 0, materialBlockCenter2.distanceTo(p1.LocationGlobal));
                                if (innerPoints != null)
                                {
                                    p1 = innerPoints;
                                }

                                // When the collider is a temporary or holder mesh rather than the
                                // block, the wall hit is re-expressed against MaterialBlock so the
                                // support connects to the block object.
                                if (this.MaterialBlock != null
                                    && this.MaterialBlock != collider)
                                {
                                    others = new ObjectPartInfo(others, this.MaterialBlock);
                                }

                                // With a distance marker present, IsSupportPossible is not
                                // consulted. The diameter passed here is the stabilizer-specific
                                // one (radius * 2).
                                if ((distanceMarker != null) || Support.IsSupportPossible(this, p1, others))
                                {
                                    support = CreateSupport(p1.ViewerObject, p1.LocationGlobal, others.ViewerObject, others.LocationGlobal, supportRadius * 2.0, double.MaxValue, null, collider);
                                    if (support != null)
                                    {
                                        NestingInvalidateWrittenStatus();
                                        supports.Add(support);
                                    }
                                    ((Viewer)Scene).EnforceDrawSoon();
                                }
                            }
                            catch (Exception)
                            {
                            }
                            // On failure, labels are cleared in a wider neighborhood of
                            // NestingStabilizerMinSupportDistanceSuccessDistance + dist, so the
                            // same region is not retried. A null vertex ends the loop.
                            if (support == null)
                            {
                                var v = p1.Vertex;
                                if (v.IsNull)
                                {
                                    break;
                                }
                                var nh = v.GetNeighborhood(50, DentalData.Config.ApplicationSettings.NestingStabilizerMinSupportDistanceSuccessDistance + dist);
                                if (nh != null)
                                {
                                    foreach (var vert in nh)
                                    {
                                        vert.DeactivateFeatureLabel(FeatureLabel.Area3);
                                    }
                                }
                            }
                        }
                        System.Diagnostics.Debug.WriteLine("DONE");
                    }
                    else
                    {
                        // This branch handles ordinary reconstructions through one of three
                        // mutually exclusive paths: a non-interactive preform support, a single
                        // holder support, or the per-part radial search.
                        bool nonInteractivePreformSupportPlacementMode = false;

                        // Here the nesting's own preform flags are checked. No support requirement
                        // gives an empty list, and a non-interactive requirement selects the
                        // single preform support path.
                        if (PreformPlacementUsed)
                        {
                            if (!PreformPlacementRequiresSupport)
                            {
                                return supports;
                            }

                            if (!PreformPlacementRequiresSupportInteractive)
                            {
                                nonInteractivePreformSupportPlacementMode = true;
                            }
                        }

                        // This setting suppresses automatic supports for any reconstruction
                        // containing a partial framework part. It returns null, so it counts as a
                        // refusal.
                        if (DentalData.Config.ApplicationSettings.NestingPartialFrameworkNeverAutoGenerateSupports && rec.PartsInGlobalCS.Exists(p => p.IsPartialFrameworkPart))
                        {
                            return null;
                        }


                        // These are XY boxes of existing supports with geometry that touch this
                        // reconstruction. They act as obstacles for new supports, and accepted
                        // supports are appended so later parts and rotations avoid them.
                        var existingSupports = new List<OBox3>();

                        foreach (var s in Supports)
                        {
                            if (s.TriangleCount > 0)
                            {
                                if (s.FromReconstruction == rec || s.ToReconstruction == rec)
                                {
                                    var b = s.GetBoundingBoxO_XY(s.SupportDirection);
                                    existingSupports.Add(b);
                                }
                            }
                        }

                        // The second collider is produced by CalculateCreateSupportInformation and
                        // belongs to this call. The inner finally disposes it on every exit.
                        ViewerObject collider2 = null;
                        {
                            try
                            {
                                // The non-interactive preform path creates one support with NaN
                                // end points, sized by SupportDiameter and the minimum-diameter
                                // parameter. User-defined parameters are reset before it is added,
                                // and after-milling settings are applied afterwards.
                                if (nonInteractivePreformSupportPlacementMode)
                                {
                                    try
                                    {
                                        var supportChecken = new Support(this, rec, Vec3.NaN, MaterialBlock, Vec3.NaN, SupportDiameter, true, null, null, GetNestingParameterOrDefault(NestingParam.SupportDiameterMinimum));
                                        supportChecken.DisconnectParamsWhereDefinedByUserReset();   // for rescale materials we need this at the moment
                                        AddSupport(supportChecken);
                                        supportChecken.DisconnectAfterMillingSetFromNestingSettings(true);
                                        NestingInvalidateWrittenStatus();
                                        supports.Add(supportChecken);
                                        return supports;
                                    }
                                    catch (Exception e)
                                    {
                                        ErrorReporting.HandleException(new Exception("Error creating support in NonInteractivePreformSupportPlacementMode", e));
                                        return supports;
                                    }
                                }

                                var count = 1;
                                var allowedUsingPartsForRecCutout = false;
                                List<Reconstruction.Part> partList;
                                FeatureLabel commonFeatureLabel = FeatureLabel.None;

                                // This call fills in the rotation count, the cutout permission,
                                // the parts to visit, the helper collider and a shared feature
                                // label. A false result ends the call with an empty list.
                                if (Support.CalculateCreateSupportInformation(rec, out count, out allowedUsingPartsForRecCutout, out partList, out collider2, out commonFeatureLabel, asyncOperationWatchDog) == false)
                                {
                                    return supports;
                                }

                                if (asyncOperationWatchDog != null)
                                {
                                    if (asyncOperationWatchDog.CancellationPending)
                                    {
                                        return supports;
                                    }
                                }

                                // The holder-area path produces at most one support and then
                                // returns in every case, so the radial search below never runs for
                                // it.
                                if (needsHolderArea)
                                {
                                    try
                                    {
                                        var newSupport = Support.CreateOrUpdateSingleSupportToHolder(rec, partList, allowedUsingPartsForRecCutout, SupportDiameter,
                                                                                                     asyncOperationWatchDog, SupportDockingPointOnReconstruction,
                                                                                                     createSupportBackgroundProcessInformation);
                                        if (newSupport != null)
                                        {
                                            // A support created after cancellation was requested
                                            // is disposed without being added, so a cancelled call
                                            // leaves no half-registered support.
                                            if (asyncOperationWatchDog != null
                                                && asyncOperationWatchDog.CancellationPending)
                                            {
                                                newSupport?.Dispose();
                                                return supports;
                                            }


                                            AddSupport(newSupport);
                                            // A null DisconnectParamsWhereDefinedByUserReset
                                            // counts as true. The parameters are reset only when a
                                            // material block exists. Otherwise user-defined values
                                            // are marked instead.
                                            if (MaterialBlock != null && (DisconnectParamsWhereDefinedByUserReset ?? true))
                                            {
                                                newSupport.DisconnectParamsWhereDefinedByUserReset();
                                            }
                                            else
                                            {
                                                newSupport.DisconnectParamsWhereDefinedByUserMark();
                                            }
                                            newSupport.DisconnectAfterMillingSetFromNestingSettings(true);
                                            NestingInvalidateWrittenStatus();

                                            supports.Add(newSupport);

                                            if (asyncOperationWatchDog != null
                                                && asyncOperationWatchDog.CancellationPending)
                                            {
                                                return supports;
                                            }
                                        }
                                    }
                                    catch (SupportTooCloseException)
                                    {
                                        System.Diagnostics.Trace.WriteLine("SupportTooCloseException");
                                    }
                                    catch (SupportCreationException)
                                    {
                                        System.Diagnostics.Trace.WriteLine("SupportCreationException");
                                    }
                                    catch (Exception e)
                                    {
                                        ErrorReporting.HandleException(new Exception("NestingUnknownSupportCreationException", e), false);
                                    }
                                    return supports;
                                }
                                // The clamp open area is used only when the global setting, the
                                // reconstruction's own flag and the nesting flag all allow it, and
                                // the machine and material descriptors exist.
                                HolderClampOpenAreaDefinition clampOpenArea = null;
                                if (DentalData.Config.ApplicationSettings.NestingClampHolderOpenAreaDefinitionAllowed)
                                {
                                    if (rec.HolderClampOpenAreaDefinitionUsedInReconstruction && NestingClampHolderOpenAreaDefinitionAllowed)
                                    {
                                        if (CurrentMachineDescriptor != null && MaterialBlock != null && MaterialBlock.MaterialDescriptorInstance != null)
                                        {
                                            clampOpenArea = rec.HolderClampOpenArea_GetDefinitionUsedInReconstruction();
                                        }
                                    }
                                }

                                var supportMinDistanceOnReconstructions = GetNestingParameterOrDefault(NestingParam.SupportMinDistanceOnReconstructions);
                                // These track the lowest and highest bridge element index among
                                // the parts, ignoring values outside 1..999. Example: indices 3, 4
                                // and 5 give min 3 and max 5. With no valid index they stay at
                                // int.MaxValue and int.MinValue.
                                int minElementIndex = int.MaxValue;
                                int maxElementIndex = int.MinValue;

                                for (int i = 0; i < partList.Count; i++)
                                {
                                    int elementIndexInBridge = partList[i].ElementIndexInBridge;
                                    if (elementIndexInBridge > 0 && elementIndexInBridge < 1000)
                                    {
                                        minElementIndex = Math.Min(minElementIndex, elementIndexInBridge);
                                        maxElementIndex = Math.Max(maxElementIndex, elementIndexInBridge);
                                    }
                                }

                                // For a single crown, min equals max and is positive. NaN then
                                // disables the reconstruction spacing check below.
                                if (DentalData.Config.ApplicationSettings.NestingCreateSupportSupportMinDistanceOnReconstructionsIgnoreForSingleCrowns
                                    && maxElementIndex == minElementIndex && minElementIndex > 0)
                                {
                                    supportMinDistanceOnReconstructions = double.NaN;
                                }

                                // Each rotation step turns every part's outward direction by alpha
                                // about Z. Example: with count 3, alpha is 0, 120 and 240 degrees.
                                // A count of 0 places nothing.
                                for (int u = 0; u < count; u++)
                                {
                                    if (asyncOperationWatchDog != null)
                                    {
                                        if (asyncOperationWatchDog.CancellationPending)
                                        {
                                            return supports;
                                        }
                                    }

                                    var alpha = Math.PI * 2 * u / count;
                                    for (int i = 0; i < partList.Count; i++)
                                    {
                                        if (asyncOperationWatchDog != null)
                                        {
                                            if (asyncOperationWatchDog.CancellationPending)
                                            {
                                                return supports;
                                            }
                                        }

                                        var part = partList[i];

                                        // Bottom-mill and crown-border parts are skipped whenever
                                        // the same tooth also has an inner part. They are used
                                        // only as a fallback for teeth that have no inner part.
                                        if (part.IsBottomMillPart || part.IsCrownBorderPart)
                                        {
                                            bool innerPartExists = false;
                                            foreach (var part1 in partList)
                                            {
                                                if (part1.ToothNumber == part.ToothNumber && !part1.IsBottomMillPart && !part1.IsCrownBorderPart)
                                                {
                                                    innerPartExists = true;
                                                    break;
                                                }
                                            }

                                            if (innerPartExists)
                                            {
                                                continue;
                                            }
                                        }

                                        // A part whose center of gravity is NaN or infinite cannot
                                        // anchor the search and is skipped.
                                        var center = part.centerOfGravity;
                                        if (center.isNaN_Or_Infinity)
                                        {
                                            continue;
                                        }

                                        // The outward direction is the negated part axis. When
                                        // that axis is unusable, a smoothed surface normal near
                                        // the part center is used instead.
                                        var normal = -part.axisB;
                                        if (normal.isNaN_Or_Infinity || normal.isZeroVector)
                                        {
                                            ObjectPartInfo ref1 = null;
                                            if (collider2 != null)
                                            {
                                                // The first time a fallback is needed without a
                                                // shared label, helper-collider vertices with
                                                // |normal.z| < 0.5 (steep sides) are labelled Area5.
                                                // The label is kept, so later parts do not relabel.
                                                if (commonFeatureLabel == FeatureLabel.None)
                                                {
                                                    commonFeatureLabel = FeatureLabel.Area5;
                                                    for (int j = 0; j < collider2.VertexCount; j++)
                                                    {
                                                        var v = collider2.GetVertexAt(j);
                                                        if (Math.Abs(v.Normal.z) < 0.5)
                                                        {
                                                            v.ActivateFeatureLabel(commonFeatureLabel);
                                                        }
                                                        else
                                                        {
                                                            v.DeactivateFeatureLabel(commonFeatureLabel);
                                                        }
                                                    }
                                                }

                                                // The nearest steep-side point on the helper
                                                // collider is used first, and the reconstruction
                                                // itself is the fallback.
                                                ref1 = collider2.findNearestPoint(center, double.MaxValue, commonFeatureLabel);
                                            }

                                            if (ref1 == null)
                                            {
                                                ref1 = rec.findNearestPoint(center);
                                            }

                                            if (ref1 != null)
                                            {
                                                normal = ref1.ViewerObject.CalculateSmoothedNormal(ref1.Vertex, 50, 1.0);
                                            }
                                        }

                                        // The direction is flattened to XY and rotated by alpha. A
                                        // purely vertical normal becomes zero here, and that part
                                        // is skipped for this rotation.
                                        normal.z = 0;
                                        normal.Normalize();
                                        normal = Matrix4.Rotation(Vec3.AxisZ, alpha) * normal;
                                        if (normal.isNaN_Or_Infinity || normal.isZeroVector)
                                        {
                                            continue;
                                        }

                                        var dir = normal;


                                        // The start point lies half a diameter plus 1 below the
                                        // part center. Example: with SupportDiameter 2, it is 2
                                        // units below.
                                        var supportCenter1 = center + new Vec3(0.0, 0.0, -SupportDiameter * 0.5 - 1);


                                        {
                                            ObjectPartInfo ref1 = null;
                                            if (collider2 != null)
                                            {
                                                // The start point is snapped along the direction
                                                // onto the helper collider if possible, and then
                                                // onto the reconstruction surface.
                                                ref1 = collider2.findRayIntersection(new Ray(supportCenter1, dir));
                                                if (ref1 == null)
                                                {
                                                    ref1 = collider2.findNearestPoint(supportCenter1);
                                                }
                                                if (ref1 != null)
                                                {
                                                    supportCenter1 = ref1.LocationGlobal;
                                                }
                                            }

                                            ref1 = rec.findNearestPoint(supportCenter1);
                                            if (ref1 != null)
                                            {
                                                supportCenter1 = ref1.LocationGlobal;
                                            }

                                            // The wall point nearest to a spot 4 +
                                            // BlockMinmumDistance ahead steers the direction
                                            // toward the actual wall.
                                            ObjectPartInfo other = collider.findNearestPoint(supportCenter1 + dir * (4 + rec.BlockMinmumDistance));
                                            if (other != null)
                                            {
                                                dir = (other.LocationGlobal - supportCenter1).GetNormalized();
                                            }
                                        }


                                        // The steered direction can have a vertical component, so
                                        // it is flattened again to keep supports horizontal.
                                        dir.z = 0;
                                        dir.Normalize();

                                        // The wall is searched by a ray of length 15. If the ray
                                        // misses, the search takes the nearest point within 15
                                        // under two plane constraints, whose normals are the
                                        // direction rotated by plus and minus 20 degrees (pi/9)
                                        // about Z. It then casts a ray toward that point.
                                        var info = collider.findRayIntersection(new Ray(supportCenter1, dir), 0, 15);

                                        if (info == null)
                                        {
                                            var planes = new List<CPlane>();
                                            var planeNormal1 = Matrix4.Rotation(new Vec3(0.0, 0.0, 1), Math.PI / 9) * dir;
                                            var planeNormal2 = Matrix4.Rotation(new Vec3(0.0, 0.0, 1), -Math.PI / 9) * dir;
                                            planes.Add(new CPlane(planeNormal1, supportCenter1));
                                            planes.Add(new CPlane(planeNormal2, supportCenter1));

                                            info = collider.findNearestPoint(supportCenter1, 15, FeatureLabel.None, FeatureLabel.None, Vec3.Zero, planes);
                                            if (info != null)
                                            {
                                                info = collider.findRayIntersection(new Ray(supportCenter1, info.LocationGlobal - supportCenter1), 0, 15);
                                            }
                                        }

                                        if (info != null)
                                        {
                                            // A ray cast back from the wall hit, up to 25, finds
                                            // the reconstruction surface facing it. The nearest
                                            // reconstruction point is the fallback, and the part
                                            // is skipped if neither is found.
                                            ObjectPartInfo ref1 = rec.findRayIntersection(new Ray(info.LocationGlobal, supportCenter1 - info.LocationGlobal), 0, 25);

                                            if (ref1 == null || ref1.Vertex.IsNull)
                                            {
                                                ref1 = rec.findNearestPoint(info.LocationGlobal);

                                                if (ref1 == null)
                                                {
                                                    continue;
                                                }
                                            }


                                            // From the chosen reconstruction vertex, the wall
                                            // search is repeated, so both ends of the support come
                                            // from the same surface vertex.
                                            var v = ref1.Vertex;

                                            {
                                                var more3 = new ObjectPartInfo(rec, v);


                                                info = null;
                                                supportCenter1 = v.Position;


                                                info = collider.findRayIntersection(new Ray(supportCenter1, dir), 0, 15);

                                                if (info == null)
                                                {
                                                    var planes = new List<CPlane>();
                                                    var planeNormal1 = Matrix4.Rotation(new Vec3(0.0, 0.0, 1), Math.PI / 9) * dir;
                                                    var planeNormal2 = Matrix4.Rotation(new Vec3(0.0, 0.0, 1), -Math.PI / 9) * dir;
                                                    planes.Add(new CPlane(planeNormal1, supportCenter1));
                                                    planes.Add(new CPlane(planeNormal2, supportCenter1));

                                                    info = collider.findNearestPoint(supportCenter1, 15, FeatureLabel.None, FeatureLabel.None, Vec3.Zero, planes);
                                                    if (info != null)
                                                    {
                                                        info = collider.findRayIntersection(new Ray(supportCenter1, info.LocationGlobal - supportCenter1), 0, 15);
                                                    }
                                                }


                                                if (info != null)
                                                {
                                                    // Debug arrows are colour-coded: white for each
                                                    // candidate, blue when creation is attempted, black
                                                    // when a created support is removed for overlap, and
                                                    // pink when IsSupportPossible rejects it.
                                                    if (NestingShowDebugArrows)
                                                    {
                                                        Scene.AddDebugArrow(more3.LocationGlobal, info.LocationGlobal, System.Drawing.Color.White);
                                                    }

                                                    var center1 = new Vec3(more3.LocationGlobal.x, more3.LocationGlobal.y, 0.0);
                                                    var center3 = new Vec3(info.LocationGlobal.x, info.LocationGlobal.y, 0.0);


                                                    // The horizontal span must be at least 0.3, and the
                                                    // span must not point against the outward normal
                                                    // (dot >= 0).
                                                    if (center1.distanceTo(center3) >= stabilizerMinSupportDistance)
                                                    {
                                                        var d = (center3 - center1).GetNormalized();
                                                        if (d.Dot(normal) >= 0)
                                                        {

                                                            {
                                                                // The candidate box is centered at the flattened
                                                                // midpoint, with half-extents of half the support
                                                                // diameter across and half the span along. It is
                                                                // then extended with the arguments 2.0, 2.0 and 0.3
                                                                // for the overlap tests.
                                                                var extendLength = 2.0;
                                                                var extendWidth = SupportDiameter;
                                                                var matCheck = false;
                                                                var axis = CPlane.ZPlane.projectVector(info.LocationGlobal - more3.LocationGlobal);
                                                                var d2 = axis.GetNormalized();
                                                                var b = new OBox3(CPlane.ZPlane.projectPoint((info.LocationGlobal + more3.LocationGlobal) * 0.5), new CPlane(d2, 0).projectVector(Vec3.AxisZ).GetNormalized() * extendWidth * 0.5, CPlane.ZPlane.projectVector(d2.Cross(Vec3.AxisZ)) * extendWidth * 0.5, axis * 0.5);
                                                                var extendedBox = b.GetExtendedAxisLengthOffset(extendLength, extendLength, 0.3);

                                                                if (DentalData.Config.ApplicationSettings.NestingClampHolderOpenAreaDefinitionAllowed && clampOpenArea != null)
                                                                {
                                                                    var axisRestriction = MachineAxisZ;
                                                                    var oArea = clampOpenArea;
                                                                    var startOuterOffsetDir = (oArea.OuterPointStart - oArea.InnerPointStart).GetNormalized();
                                                                    var endOuterOffsetDir = (oArea.OuterPointEnd - oArea.InnerPointEnd).GetNormalized();
                                                                    var middleOuterOffsetDir = (oArea.OuterPointMiddle - oArea.InnerPointMiddle).GetNormalized();

                                                                    var selectedSupDirAngleStartOut = startOuterOffsetDir.CalculateInnerAngleRightHandedSigned(d2, axisRestriction);
                                                                    var selectedSupDirAngleEndOut = endOuterOffsetDir.CalculateInnerAngleRightHandedSigned(d2, axisRestriction);
                                                                    var selectedSupDirAngleStartMid = startOuterOffsetDir.CalculateInnerAngleRightHandedSigned(middleOuterOffsetDir, axisRestriction);
                                                                    var selectedSupDirAngleEndMid = endOuterOffsetDir.CalculateInnerAngleRightHandedSigned(middleOuterOffsetDir, axisRestriction);


                                                                    // If the direction's signed angles to both the start
                                                                    // and end offset directions match the middle
                                                                    // offset's signs (or are zero), this part is skipped
                                                                    // for this rotation.
                                                                    if ((selectedSupDirAngleStartOut * selectedSupDirAngleStartMid) >= 0 && (selectedSupDirAngleEndOut * selectedSupDirAngleEndMid) >= 0)
                                                                    {
                                                                        matCheck = true;
                                                                        continue;
                                                                    }
                                                                }


                                                                // Only existing boxes whose length axis points the
                                                                // same general way (positive dot product) are
                                                                // tested. Supports leaving in opposite directions do
                                                                // not block each other.
                                                                for (int k = 0; k < existingSupports.Count; k++)
                                                                {
                                                                    var b2 = existingSupports[k];
                                                                    if (b2.GetAxis(2).Dot(b.GetAxis(2)) > 0)
                                                                    {
                                                                        if (b2.Intersect(extendedBox))
                                                                        {
                                                                            matCheck = true;
                                                                            break;
                                                                        }
                                                                    }
                                                                }

                                                                if (!double.IsNaN(supportMinDistanceOnReconstructions) && supportMinDistanceOnReconstructions > 0)
                                                                {
                                                                    // The end on this reconstruction is taken as p1,
                                                                    // whichever side of the existing support that is.
                                                                    // Both supDir and the candidate vector then point
                                                                    // from the wall toward the reconstruction.
                                                                    foreach (var support in rec.Supports)
                                                                    {
                                                                        if (support.TriangleCount > 0)
                                                                        {
                                                                            Vec3 p1, p2;
                                                                            if (support.FromReconstruction == rec)
                                                                            {
                                                                                p1 = support.FromLocationGlobal;
                                                                                p2 = support.ToLocationGlobal;
                                                                            }
                                                                            else if (support.ToReconstruction == rec)
                                                                            {
                                                                                p2 = support.FromLocationGlobal;
                                                                                p1 = support.ToLocationGlobal;
                                                                            }
                                                                            else
                                                                            {
                                                                                continue;
                                                                            }

                                                                            var supDir = p1 - p2;
                                                                            var supDirCurve = more3.LocationGlobal - info.LocationGlobal;

                                                                            // Neither vector is normalized, so the dot product
                                                                            // compared with the setting grows with the support
                                                                            // lengths as well as with alignment.
                                                                            if (supDir.Dot(supDirCurve) >= DentalData.Config.ApplicationSettings.NestingCreateSupportSupportMinDistanceOnReconstructionsDirectionCheckDotProduct)
                                                                            {
                                                                                var normalizedSupportBox = support.GetBoundingBoxO_XY(supDir);
                                                                                var distance = normalizedSupportBox.DistanceTo(more3.LocationGlobal);

                                                                                // A candidate closer than the minimum to an aligned
                                                                                // support is blocked, except on the first and last
                                                                                // bridge elements. The end elements may take
                                                                                // supports closer together.
                                                                                if (distance < supportMinDistanceOnReconstructions)
                                                                                {
                                                                                    if (minElementIndex > 0 && minElementIndex < 1000
                                                                                        && part.ElementIndexInBridge == minElementIndex)
                                                                                    {
                                                                                        // Do not block
                                                                                    }
                                                                                    else if (maxElementIndex > 0 && maxElementIndex < 1000
                                                                                        && part.ElementIndexInBridge == maxElementIndex)
                                                                                    {
                                                                                        // Do not block
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        matCheck = true;
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }

                                                                if (!matCheck)
                                                                {
                                                                    // As in the stabilizer loop, a wall hit on a helper
                                                                    // or holder mesh is re-expressed against the
                                                                    // material block before the support is created.
                                                                    if (this.MaterialBlock != null
                                                                        && this.MaterialBlock != collider)
                                                                    {
                                                                        info = new ObjectPartInfo(info, this.MaterialBlock);
                                                                    }

                                                                    // When a distance marker exists, IsSupportPossible
                                                                    // is not called.
                                                                    if ((distanceMarker != null) || Support.IsSupportPossible(this, more3, info))
                                                                    {
                                                                        if (NestingShowDebugArrows)
                                                                        {
                                                                            Scene.AddDebugArrow(more3.LocationGlobal, info.LocationGlobal, System.Drawing.Color.Blue);
                                                                        }

                                                                        try
                                                                        {
                                                                            Support support = CreateSupport(more3.ViewerObject, more3.LocationGlobal, info.ViewerObject, info.LocationGlobal, SupportDiameter, double.MaxValue, null, collider);

                                                                            if (support != null)
                                                                            {

                                                                                NestingInvalidateWrittenStatus();

                                                                                // The created support's XY box is moved to z = 0 by
                                                                                // subtracting its center's z, then extended like the
                                                                                // candidate box. This makes the post-creation check
                                                                                // compare footprints, not heights.
                                                                                var nBox = support.GetBoundingBoxO_XY(CPlane.ZPlane.projectVector(support.SupportDirection), Vec3.AxisZ);
                                                                                nBox = nBox.GetTransformed(Matrix4.Translation(-Vec3.AxisZ * nBox.Center.z));
                                                                                var nBox2 = nBox.GetExtendedAxisLengthOffset(extendLength, extendLength, 0.3);
                                                                                bool isOverlapping = false;
                                                                                for (int k = 0; k < existingSupports.Count; k++)
                                                                                {
                                                                                    var b2 = existingSupports[k];
                                                                                    if (b2.GetAxis(2).Dot(nBox.GetAxis(2)) > 0)
                                                                                    {
                                                                                        if (b2.Intersect(nBox2))
                                                                                        {
                                                                                            isOverlapping = true;
                                                                                            break;
                                                                                        }
                                                                                    }
                                                                                }

                                                                                // A created support that overlaps an aligned
                                                                                // existing box is removed again, and the search
                                                                                // moves to the next part.
                                                                                if (isOverlapping)
                                                                                {
                                                                                    if (NestingShowDebugArrows)
                                                                                    {
                                                                                        Scene.AddDebugArrow(more3.LocationGlobal - Vec3.AxisZ * 0.1, info.LocationGlobal - Vec3.AxisZ * 0.1, System.Drawing.Color.Black);
                                                                                    }
                                                                                    RemoveSupport(support);
                                                                                    continue;
                                                                                }



                                                                                // The accepted footprint becomes an obstacle for the
                                                                                // remaining parts and rotations in this call.
                                                                                existingSupports.Add(nBox);
                                                                                ((Viewer)Scene).EnforceDrawSoon();

                                                                                supports.Add(support);
                                                                                if (asyncOperationWatchDog != null)
                                                                                {
                                                                                    if (asyncOperationWatchDog.CancellationPending)
                                                                                    {
                                                                                        return supports;
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                        catch (SupportCreationException)
                                                                        {
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        if (NestingShowDebugArrows)
                                                                        {
                                                                            Scene.AddDebugArrow(more3.LocationGlobal - Vec3.AxisZ * 0.1, info.LocationGlobal - Vec3.AxisZ * 0.1, System.Drawing.Color.Pink);
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                // The helper collider is disposed even when placement returns
                                // early or throws.
                                collider2?.Dispose();
                            }
                        }
                    }


                }
            }
            finally
            {
                // Only a collider built by this call is disposed. The shared holder-area mesh
                // stays alive because the nesting still holds it.
                if (collider != null)
                {
                    if (collider != m_MaterialBlockSupportHolderArea)
                    {
                        collider.Dispose();
                    }
                }

                // A reconstruction that now has supports is removed from the pending
                // support-update set, whether or not this call created them.
                if (rec.Supports.Count > 0)
                {
                    if (m_UpdateSupports != null)
                    {
                        m_UpdateSupports.Remove(rec);
                    }
                }

                // While the nesting is still unwritten, the written status is invalidated with the
                // arguments true and false.
                if (!m_NestingWasWritten)
                {
                    NestingInvalidateWrittenStatus(true, false);
                }
            }

            // The result holds only supports created by this call. Supports that were created and
            // then removed for overlap are not included.
            return supports;

        }
        
    }
}
