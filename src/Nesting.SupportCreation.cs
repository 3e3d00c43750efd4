/*
 * Creates supports between two viewer objects in the nesting and handles the mouse input that
 * starts support creation and freeform editing. `CreateSupport` first moves the two end points: it
 * snaps them relative to a crown border when nesting parameters define border distances, and it
 * lifts or re-aims material-block ends onto the block collider. It then rejects invalid pairs,
 * builds the `Support`, and registers it with the nesting and with each `Reconstruction` end.
 * `m_scene_MouseDown` uses `CastMouseRay` to pick what is under the cursor and records the picked
 * start point in the create-support marker fields, which `ResetCreateSupportMarker` clears
 * together. Other members toggle the holder clamp open-area definition on a reconstruction and
 * search the material block's holder-root area for an end point.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using System.ComponentModel.Design;


using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using System.Security.Policy;

namespace DentalNesting
{
    public partial class Nesting : IDisposable
    {
        /// <summary>
        /// Convenience overload that forwards every argument and passes null for the material block
        /// collider, so ends on the collider are not recognised as material-block-like here.
        /// </summary>
        public Support CreateSupport(
            ViewerObject fromobj,
            Vec3 in__fromLocationGlobal,
            ViewerObject toObj,
            Vec3 in__toLocationGlobal,
            double diameter,
            double autoFixHeightMaxDistance,
            ViewerObject copyThisMeshInsteadOfUpdate,
            double? allowSmallerDiameterMinimum
        )
        {
            // The named optional argument goes after the null collider, matching the parameter
            // order of the full overload.
            return CreateSupport(
                fromobj,
                in__fromLocationGlobal,
                toObj,
                in__toLocationGlobal,
                diameter,
                autoFixHeightMaxDistance,
                copyThisMeshInsteadOfUpdate,
                null,
                allowSmallerDiameterMinimum
            );
        }

        /// <summary>
        /// Returns the new support, or null when the pair is rejected or construction fails. A
        /// positive `autoFixHeightMaxDistance` enables border snapping and material-block height
        /// fixing. A non-null `copyThisMeshInsteadOfUpdate` skips both of these and the
        /// disconnect-parameter setup. A `SupportTooCloseException` thrown during border snapping
        /// is not caught here and reaches the caller.
        /// </summary>
        public Support CreateSupport(
            ViewerObject fromobj,
            Vec3 in__fromLocationGlobal,
            ViewerObject toObj,
            Vec3 in__toLocationGlobal,
            double diameter,
            double autoFixHeightMaxDistance,
            ViewerObject copyThisMeshInsteadOfUpdate,
            ViewerObject m_MaterialBlockCollider,
            double? allowSmallerDiameterMinimum = null
        )
        {
            // Both ends are required; no partial support is built.
            if (fromobj == null || toObj == null)
                return null;

            using (BenchmarkToken token = new BenchmarkToken("Support.CreateSupport"))
            {
                // Wraps each end with its global location; later steps replace these wrappers
                // instead of changing them, which is how adjusted end points are carried forward.
                ObjectPartInfo fromObjectPartInfo = new ObjectPartInfo(fromobj, true, in__fromLocationGlobal);
                ObjectPartInfo toObjectPartInfo = new ObjectPartInfo(toObj, true, in__toLocationGlobal);

                // An end counts as material-block-like when it is a `MaterialBlock`, the passed
                // collider, or the support holder area, because all three later map to this
                // nesting's material block.
                bool fromIsMaterialBlockLike = fromObjectPartInfo.ViewerObject is MaterialBlock || fromObjectPartInfo.ViewerObject == m_MaterialBlockCollider || fromObjectPartInfo.ViewerObject == m_MaterialBlockSupportHolderArea;
                bool toIsMaterialBlockLike = toObjectPartInfo.ViewerObject is MaterialBlock || toObjectPartInfo.ViewerObject == m_MaterialBlockCollider || toObjectPartInfo.ViewerObject == m_MaterialBlockSupportHolderArea;

                // Two block-side ends would give a support that holds no reconstruction, so the
                // pair is rejected.
                if (fromIsMaterialBlockLike && toIsMaterialBlockLike)
                {
                    return null;
                }

                // Border snapping changes the end points, so it runs only when auto-fix is
                // requested and no existing mesh is being copied.
                if (autoFixHeightMaxDistance > 0.0 && copyThisMeshInsteadOfUpdate == null)
                {
                    double supportDistanceToCrownBorderDefault = this.GetNestingParameterOrDefault(NestingParam.SupportDistanceToCrownBorderDefault);
                    double supportDistanceToCrownBorderMinimum = GetNestingParameterOrDefault(NestingParam.SupportDistanceToCrownBorderMinimum);

                    // A parameter counts as defined only when it is finite; NaN or infinity
                    // disables the matching correction below.
                    bool supportDistanceToCrownBorderDefaultDefined = !double.IsNaN(supportDistanceToCrownBorderDefault) && !double.IsInfinity(supportDistanceToCrownBorderDefault);
                    bool supportDistanceToCrownBorderMinimumDefined = !double.IsNaN(supportDistanceToCrownBorderMinimum) && !double.IsInfinity(supportDistanceToCrownBorderMinimum);                    

                    // Each side is handled alone: the TO end first, then the FROM end, which
                    // already sees any TO adjustment.
                    if (supportDistanceToCrownBorderMinimumDefined || supportDistanceToCrownBorderDefaultDefined)
                    {
                        // TO
                        if (!toIsMaterialBlockLike && !(toObjectPartInfo.obj is Stabilizer))
                        {
                            // The reconstruction's default support axis is the direction in which
                            // all border distances below are measured.
                            Vec3 defaultSupportDir = Support.CalculateDefaultSupportAxisZ(toObjectPartInfo.obj as Reconstruction);

                            // Looks for the crown border point near the TO end, searching along
                            // the support direction from FROM to TO with the given diameter.
                            ObjectPartInfo borderCheckPoint = Support.FindBorderCheckPoint(
                                toObjectPartInfo.obj as Reconstruction, toObjectPartInfo.LocationGlobal, toObjectPartInfo.LocationGlobal - fromObjectPartInfo.LocationGlobal, diameter, defaultSupportDir
                            );

                            // Default-distance snap: moves the end so that it lies exactly
                            // `supportDistanceToCrownBorderDefault` past the border along the
                            // default axis.
                            if (supportDistanceToCrownBorderDefaultDefined && borderCheckPoint != null)
                            {
                                Vec3 delta = borderCheckPoint.LocationGlobal - toObjectPartInfo.LocationGlobal;
                                // The snap applies only when the border lies less than
                                // `autoFixHeightMaxDistance` ahead along the axis. For example, a
                                // border 0.8 along the axis with a limit of 1.5 is covered, and a
                                // border 2.0 along it is not.
                                bool isCoveredFromOuterPart = delta.Dot(defaultSupportDir) < autoFixHeightMaxDistance;

                                // A reconstruction can turn snapping off with
                                // `SupportDisableSnapToBorder`; its end then keeps its original
                                // location.
                                if (isCoveredFromOuterPart && !(toObjectPartInfo.obj as Reconstruction).SupportDisableSnapToBorder)
                                {
                                    bool hasTooCloseSupportAliready = false;
                                    foreach (Support support in ((toObjectPartInfo.obj as Reconstruction).Supports))
                                    {
                                        // Tests each existing support on this reconstruction,
                                        // using its oriented XY bounding box along its own
                                        // direction.
                                        OBox3 rsSupp = support.GetBoundingBoxO_XY(support.SupportDirection);
                                        Vec3 nearest = rsSupp.GetNearestPoint(borderCheckPoint.LocationGlobal, false);

                                        // The clearance is half the new diameter plus 0.1. For
                                        // example, a diameter of 2.0 rejects any existing support
                                        // whose box comes within 1.1 of the border point.
                                        if (nearest.distanceTo(borderCheckPoint.LocationGlobal) < diameter * 0.5 + 0.1)
                                        {
                                            // This throw lies outside the try block further down,
                                            // so the caller receives the exception and no support
                                            // is created.
                                            throw new SupportTooCloseException(support);
                                        }
                                    }

                                    if (!hasTooCloseSupportAliready)
                                    {
                                        // Green debug arrow from the original end to the border
                                        // point it is snapped against.
                                        if (NestingShowDebugArrows)
                                        {
                                            Scene.AddDebugArrow(
                                                toObjectPartInfo.LocationGlobal, borderCheckPoint.LocationGlobal, Color.Green
                                            );
                                        }

                                        // Projects the end onto the plane with normal equal to the
                                        // default axis through border + axis × default distance.
                                        // With a default distance of 0.5, the end keeps its
                                        // position across the axis and ends up 0.5 past the border
                                        // along it.
                                        toObjectPartInfo = new ObjectPartInfo(
                                            toObjectPartInfo.obj, true, new CPlane(defaultSupportDir, borderCheckPoint.LocationGlobal + (defaultSupportDir * supportDistanceToCrownBorderDefault)).projectPoint(toObjectPartInfo.LocationGlobal)
                                        );
                                        // A block-side or stabilizer FROM end is projected onto
                                        // the same axis plane as the moved TO end, so the support
                                        // stays perpendicular to that plane instead of becoming
                                        // slanted.
                                        if (fromIsMaterialBlockLike || fromObjectPartInfo.obj is Stabilizer)
                                        {
                                            fromObjectPartInfo = new ObjectPartInfo(
                                                fromObjectPartInfo.obj, true, new CPlane(defaultSupportDir, toObjectPartInfo.LocationGlobal).projectPoint(fromObjectPartInfo.LocationGlobal)
                                            );
                                        }

                                        if (NestingShowDebugArrows)
                                        {
                                            Scene.AddDebugArrow(
                                                fromObjectPartInfo.LocationGlobal, toObjectPartInfo.LocationGlobal, Color.Red
                                            );
                                        }
                                    }


                                }
                            }

                            // Minimum-distance correction: runs after the default snap and pushes
                            // the end further when it is still closer than
                            // `supportDistanceToCrownBorderMinimum` to the border along the axis.
                            if (supportDistanceToCrownBorderMinimumDefined && borderCheckPoint != null)
                            {
                                // When `AllowSupportToPreparationArea` is set, the end may stay
                                // inside the minimum band.
                                if (!(toObjectPartInfo.obj as Reconstruction).AllowSupportToPreparationArea)
                                {
                                    Vec3 modPoint = toObjectPartInfo.LocationGlobal;

                                    Vec3 delta = modPoint - borderCheckPoint.LocationGlobal;
                                    double distInDef = delta.Dot(defaultSupportDir);

                                    // A negative `corr` means too close. For example, `distInDef`
                                    // 0.2 with a minimum of 0.4 gives -0.2, and subtracting axis ×
                                    // (-0.2) moves the point 0.2 further, to exactly 0.4.
                                    double corr = distInDef - supportDistanceToCrownBorderMinimum;
                                    if (corr < 0.0)
                                    {
                                        modPoint = modPoint - (defaultSupportDir * corr);

                                        // Only the end's position along the axis changes;
                                        // projecting onto the plane through `modPoint` keeps its
                                        // position across the axis.
                                        toObjectPartInfo = new ObjectPartInfo(
                                            toObjectPartInfo.obj, true, new CPlane(defaultSupportDir, modPoint).projectPoint(toObjectPartInfo.LocationGlobal)
                                        );
                                        // Same realignment of a block-side or stabilizer opposite
                                        // end as after the default snap.
                                        if (fromIsMaterialBlockLike || fromObjectPartInfo.obj is Stabilizer)
                                        {
                                            fromObjectPartInfo = new ObjectPartInfo(
                                                fromObjectPartInfo.obj, true, new CPlane(defaultSupportDir, toObjectPartInfo.LocationGlobal).projectPoint(fromObjectPartInfo.LocationGlobal)
                                            );
                                        }
                                        if (NestingShowDebugArrows)
                                        {
                                            Scene.AddDebugArrow(
                                                toObjectPartInfo.LocationGlobal, borderCheckPoint.LocationGlobal, Color.PaleVioletRed
                                            );
                                        }
                                    }
                                }
                            }
                        }


                        // FROM
                        if (!fromIsMaterialBlockLike && !(fromObjectPartInfo.obj is Stabilizer))
                        {
                            // Mirror of the TO block for the FROM end. The direction passed to
                            // `FindBorderCheckPoint` is still TO minus FROM, the same vector used
                            // on the TO side.
                            Vec3 defaultSupportDir = Support.CalculateDefaultSupportAxisZ(fromObjectPartInfo.obj as Reconstruction);

                            ObjectPartInfo borderCheckPoint = Support.FindBorderCheckPoint(
                                fromObjectPartInfo.obj as Reconstruction, fromObjectPartInfo.LocationGlobal, toObjectPartInfo.LocationGlobal - fromObjectPartInfo.LocationGlobal, diameter, defaultSupportDir
                            );

                            if (supportDistanceToCrownBorderDefaultDefined && borderCheckPoint != null)
                            {
                                // Uses the border offset from the FROM end, so the coverage test
                                // is measured from this side.
                                Vec3 delta = borderCheckPoint.LocationGlobal - fromObjectPartInfo.LocationGlobal;
                                bool isCoveredFromOuterPart = delta.Dot(defaultSupportDir) < autoFixHeightMaxDistance;

                                if (isCoveredFromOuterPart && !(fromObjectPartInfo.obj as Reconstruction).SupportDisableSnapToBorder)
                                {
                                    // Abort is support is too close
                                    bool hasTooCloseSupportAliready = false;
                                    foreach (Support support in ((fromObjectPartInfo.obj as Reconstruction).Supports))
                                    {
                                        // Same clearance rule as on the TO side: half the diameter
                                        // plus 0.1 against each existing support's oriented box.
                                        Vec3 nearest = support.GetBoundingBoxO_XY(support.SupportDirection).GetNearestPoint(borderCheckPoint.LocationGlobal, false);

                                        if (nearest.distanceTo(borderCheckPoint.LocationGlobal) < diameter * 0.5 + 0.1)
                                        {
                                            throw new SupportTooCloseException(support);
                                        }
                                    }


                                    if (!hasTooCloseSupportAliready)
                                    {
                                        if (NestingShowDebugArrows)
                                        {
                                            Scene.AddDebugArrow(
                                                fromObjectPartInfo.LocationGlobal, borderCheckPoint.LocationGlobal, Color.Green
                                            );
                                        }

                                        // Snaps FROM to the default distance past its own border;
                                        // a block-side or stabilizer TO end then follows onto that
                                        // plane.
                                        fromObjectPartInfo = new ObjectPartInfo(
                                            fromObjectPartInfo.obj, true, new CPlane(defaultSupportDir, borderCheckPoint.LocationGlobal + (defaultSupportDir * supportDistanceToCrownBorderDefault)).projectPoint(fromObjectPartInfo.LocationGlobal)
                                        );
                                        if (toIsMaterialBlockLike || toObjectPartInfo.obj is Stabilizer)
                                        {
                                            toObjectPartInfo = new ObjectPartInfo(
                                                toObjectPartInfo.obj, true, new CPlane(defaultSupportDir, fromObjectPartInfo.LocationGlobal).projectPoint(toObjectPartInfo.LocationGlobal)
                                            );
                                        }
                                        if (NestingShowDebugArrows)
                                        {
                                            Scene.AddDebugArrow(
                                                fromObjectPartInfo.LocationGlobal, toObjectPartInfo.LocationGlobal, Color.Red
                                            );
                                        }
                                    }
                                }
                            }

                            if (supportDistanceToCrownBorderMinimumDefined && borderCheckPoint != null)
                            {
                                if (!(fromObjectPartInfo.obj as Reconstruction).AllowSupportToPreparationArea)
                                {
                                    // Same minimum-distance correction as for TO, applied to FROM
                                    // and using FROM's own border point and axis.
                                    Vec3 modPoint = fromObjectPartInfo.LocationGlobal;

                                    Vec3 delta = modPoint - borderCheckPoint.LocationGlobal;
                                    double distInDef = delta.Dot(defaultSupportDir);

                                    double corr = distInDef - supportDistanceToCrownBorderMinimum;
                                    if (corr < 0.0)
                                    {
                                        modPoint = modPoint - (defaultSupportDir * corr);

                                        fromObjectPartInfo = new ObjectPartInfo(
                                            fromObjectPartInfo.obj, true, new CPlane(defaultSupportDir, modPoint).projectPoint(fromObjectPartInfo.LocationGlobal)
                                        );
                                        if (toIsMaterialBlockLike || toObjectPartInfo.obj is Stabilizer)
                                        {
                                            toObjectPartInfo = new ObjectPartInfo(
                                                toObjectPartInfo.obj, true, new CPlane(defaultSupportDir, fromObjectPartInfo.LocationGlobal).projectPoint(toObjectPartInfo.LocationGlobal)
                                            );
                                        }
                                        if (NestingShowDebugArrows)
                                        {
                                            Scene.AddDebugArrow(
                                                fromObjectPartInfo.LocationGlobal, toObjectPartInfo.LocationGlobal, Color.PaleVioletRed
                                            );
                                        }
                                    }
                                }
                            }
                        }


                    }
                }

                // Height fix for a block-side end: it runs only when this nesting has a material
                // block, no mesh is copied and auto-fix is requested.
                if (this.MaterialBlock != null && copyThisMeshInsteadOfUpdate == null)
                {
                    if (autoFixHeightMaxDistance > 0)
                    {
                        // When both ends are block-like, the method has already returned, so at
                        // most one of these branches applies.
                        if (fromIsMaterialBlockLike)
                        {
                            // The block end keeps its X and Y but takes the Z of the
                            // reconstruction end, giving a support level in Z before the collider
                            // correction.
                            fromObjectPartInfo = new ObjectPartInfo(this.MaterialBlock, true, new Vec3(fromObjectPartInfo.LocationGlobal.x, fromObjectPartInfo.LocationGlobal.y, toObjectPartInfo.LocationGlobal.z), fromObjectPartInfo.NormalGlobal, -1, -1);
                            
                            // New support collider mesh is now used, otherwise the support geometry might be broken.
                            if(m_MaterialBlockCollider != null)
                            {
                                // When the lifted point is more than 0.5 from the other end, it is
                                // replaced by the collider hit along the ray from the
                                // reconstruction end toward it. A miss gives null, which is caught
                                // by the null check below.
                                if(fromObjectPartInfo.LocationGlobal.distanceTo(toObjectPartInfo.LocationGlobal) > 0.5)
                                {
                                    fromObjectPartInfo = m_MaterialBlockCollider.findRayIntersection(new Ray(toObjectPartInfo.LocationGlobal, fromObjectPartInfo.LocationGlobal - toObjectPartInfo.LocationGlobal));
                                }
                            }
                        }
                        else if (toIsMaterialBlockLike)
                        {
                            // Same lifting for a block-side TO end: it takes FROM's Z, and the
                            // wrapper is created with FROM's global normal.
                            toObjectPartInfo = new ObjectPartInfo(this.MaterialBlock, true, new Vec3(toObjectPartInfo.LocationGlobal.x, toObjectPartInfo.LocationGlobal.y, fromObjectPartInfo.LocationGlobal.z), fromObjectPartInfo.NormalGlobal, -1, -1);

                            // New support collider mesh is now used, otherwise the support geometry might be broken.
                            if (m_MaterialBlockCollider != null)
                            {
                                if (fromObjectPartInfo.LocationGlobal.distanceTo(toObjectPartInfo.LocationGlobal) > 0.5)
                                {
                                    // The ray starts at FROM and points to the lifted TO point, so
                                    // the first collider surface on that line becomes the TO end.
                                    toObjectPartInfo = m_MaterialBlockCollider.findRayIntersection(new Ray(fromObjectPartInfo.LocationGlobal, toObjectPartInfo.LocationGlobal - fromObjectPartInfo.LocationGlobal));
                                }
                            }
                        }
                    }
                }

                // A collider ray miss above ends the creation here.
                if (toObjectPartInfo == null || fromObjectPartInfo == null)
                    return null;

                // m_MaterialBlockCollider is sometimes not equal to the collider shown in the viewer.
                if (m_MaterialBlockCollider != null)
                {
                    // In GetOrAddPerMachineDescriptorSnapshot the material block's mesh is copied!
                    if (
                        fromObjectPartInfo.ViewerObject == m_MaterialBlockCollider ||
                        fromObjectPartInfo.ViewerObject == m_MaterialBlockSupportHolderArea
                    )
                    {
                        // Collider and holder-area hits are rebound to this nesting's
                        // `MaterialBlock` at the same location and normal, so the support connects
                        // to the block object itself. Indices -1 mark the end as carrying no mesh
                        // element.
                        fromObjectPartInfo = new ObjectPartInfo(
                                this.MaterialBlock,
                                true,
                                fromObjectPartInfo.LocationGlobal,
                                fromObjectPartInfo.NormalGlobal,
                                -1, -1);
                    }
                    if (
                        toObjectPartInfo.ViewerObject == m_MaterialBlockCollider ||
                        toObjectPartInfo.ViewerObject == m_MaterialBlockSupportHolderArea
                    )
                    {
                        toObjectPartInfo = new ObjectPartInfo(
                                this.MaterialBlock,
                                true,
                                toObjectPartInfo.LocationGlobal,
                                toObjectPartInfo.NormalGlobal,
                                -1, -1);
                    }
                }

                // Shows the wait cursor for the validation, construction and registration below.
                using (HourGlassHolder holder = new HourGlassHolder())
                {
                    // missing objects, too close self connections and invalid locations are not possible
                    if (
                        fromObjectPartInfo == null || toObjectPartInfo == null
                        || fromObjectPartInfo.ViewerObject == null || toObjectPartInfo.ViewerObject == null
                        || (fromObjectPartInfo.ViewerObject == toObjectPartInfo.ViewerObject && !(fromObjectPartInfo.ViewerObject is FixedReconstructions) && (fromObjectPartInfo.LocationGlobal.distanceTo(toObjectPartInfo.LocationGlobal) < Support.minSelfConnectDistance))
                        || (fromObjectPartInfo.LocationGlobal.isNaN_Or_Infinity || toObjectPartInfo.LocationGlobal.isNaN_Or_Infinity)
                    )
                        return null;
                    


                    // Declared outside the try so that the catch can dispose a partly set up
                    // support.
                    Support supp = null;
                    try
                    {
                        // Reconstructions flagged as not connectable reject supports at either
                        // end; non-reconstruction ends, such as the material block, skip this
                        // test.
                        if (fromObjectPartInfo.ViewerObject is Reconstruction && !(fromObjectPartInfo.ViewerObject as Reconstruction).IsConnectable)
                            return null;
                        if (toObjectPartInfo.ViewerObject is Reconstruction && !(toObjectPartInfo.ViewerObject as Reconstruction).IsConnectable)
                            return null;

                        using (BenchmarkToken token2 = new BenchmarkToken("new Support"))
                        {
                            // Ends that are not `Reconstruction` instances are passed as null
                            // through the `as` casts, together with their locations.
                            supp = new Support(
                                this,
                                fromObjectPartInfo.ViewerObject as Reconstruction, fromObjectPartInfo.LocationGlobal,
                                toObjectPartInfo.ViewerObject as Reconstruction, toObjectPartInfo.LocationGlobal,
                                diameter,
                                true,
                                copyThisMeshInsteadOfUpdate,
                                m_MaterialBlockCollider,
                                allowSmallerDiameterMinimum
                            );

                            // A freshly built support takes its disconnect-after-milling settings
                            // from the nesting; a copied mesh keeps its own.
                            if (copyThisMeshInsteadOfUpdate == null)
                            {
                                supp.DisconnectAfterMillingSetFromNestingSettings(true, true);
                            }

                        }

                        // The support is added to the nesting before its parameters are reset or
                        // marked and before the end objects learn about it.
                        AddSupport(supp);

                        if (copyThisMeshInsteadOfUpdate == null)
                        {
                            // An unset `DisconnectParamsWhereDefinedByUserReset` counts as true.
                            // Without a material block, or with the setting false, user-defined
                            // parameters are marked instead of reset.
                            if (this.MaterialBlock != null && (DisconnectParamsWhereDefinedByUserReset ?? true))
                                supp.DisconnectParamsWhereDefinedByUserReset();
                            else
                                supp.DisconnectParamsWhereDefinedByUserMark();
                        }

                        NestingInvalidateWrittenStatus();

                        // Each reconstruction end registers the support, so a self-connection
                        // registers the same support twice on one object.
                        if (fromObjectPartInfo.ViewerObject is Reconstruction)
                            (fromObjectPartInfo.ViewerObject as Reconstruction).RegisterSupport(supp);
                        if (toObjectPartInfo.ViewerObject is Reconstruction)
                            (toObjectPartInfo.ViewerObject as Reconstruction).RegisterSupport(supp);

                        return supp;
                    }
                    catch (Exception e)
                    {
                        // Any failure after the checks yields null; the yellow debug arrow shows
                        // the attempted pair and the partly built support is disposed.
                        if (NestingShowDebugArrows)
                        {
                            Scene.AddDebugArrow(fromObjectPartInfo.LocationGlobal, toObjectPartInfo.LocationGlobal, Color.Yellow);
                        }
                        if (supp != null)
                        {
                            supp.Dispose();
                        }
                        return null;
                    }
                }

            }//end disposable context
        }

        /// <summary>
        /// Adds a support once. Null and duplicates are ignored without raising events.
        /// </summary>
        public void AddSupport(Support s)
        {
            // Read before the add, so it tells `NestingInvalidateWrittenStatus` whether this
            // support makes the list non-empty.
            bool firstSupport = (m_Supports.Count == 0);

            if (s != null && !m_Supports.Contains(s))
            {
                m_Supports.Add(s);

                s.GetContextMenuStripContent -= OnContextMenu;  // making sure that it is called only once even in case of multiple additions
                s.GetContextMenuStripContent += OnContextMenu;

                // New supports receive the current render effect and raise the added event (false
                // meaning not removed) before the written status is invalidated.
                UpdateRenderEffectForSupport(s);
                RaiseAddedOrRemovedSupportEvent(s, false);
                NestingInvalidateWrittenStatus(firstSupport, false);
            }
        }

        /// <summary>
        /// Clears all state of a pending support creation: the marker arrow (disposed), its start
        /// pick, its start time and the reference to the support being freeformed.
        /// </summary>
        public void ResetCreateSupportMarker()
        {
            if (m_CreateSupportMarker != null)
            {
                m_CreateSupportMarker.Dispose(); 
                m_CreateSupportMarker = null;
            }
            m_CreateSupportMarkerFrom = null;
            _CreateSupportMarkerFromStartTime = DateTime.MinValue;
            m_SupportThatIsCurrentlyFreeformedRef = null;
        }

        /// <summary>
        /// Returns what the mouse ray hits, checked in this order: reconstructions, then supports,
        /// then the holder area and distance markers, then the Z=0 ground plane. It returns null
        /// when there is no scene or the ray is invalid.
        /// </summary>
        ObjectPartInfo CastMouseRay(bool ignoreSupportsAtFirst)
        {
            if (m_scene == null)
                return null;

            Ray ray = m_scene.MouseRay;
            if (!ray.isValid)
                return null;



            ObjectPartInfo nearest = null;


            // Each call passes the current nearest hit's distance as the upper limit, and a
            // non-null result replaces `nearest`, so the last accepted hit wins.
            foreach (Reconstruction rec in this.Reconstructions)
            {
                // `MaterialBlockBorderDummyTop` reconstructions cannot be picked.
                if (rec is MaterialBlockBorderDummyTop)
                    continue;

                ObjectPartInfo o = rec.findRayIntersection(ray, 0, nearest != null ? nearest.DistanceToRayOriginIfApplicable : double.MaxValue);
                if (o != null)
                    nearest = o;
            }

            // With `ignoreSupportsAtFirst`, supports are tested only when no reconstruction was
            // hit; otherwise they compete with reconstruction hits.
            if (!ignoreSupportsAtFirst || nearest == null)
            {
                foreach (Support supp in this.Supports)
                {
                    ObjectPartInfo o = supp.findRayIntersection(ray, 0, nearest != null ? nearest.DistanceToRayOriginIfApplicable : double.MaxValue);
                    if (o != null)
                        nearest = o;
                }
            }

            // The holder area and distance markers are tried only when nothing above was hit. At
            // this point `nearest` is null, so any holder-area hit is taken.
            if (nearest == null && m_MaterialBlockSupportHolderArea != null)
            {
                ObjectPartInfo o = m_MaterialBlockSupportHolderArea.findRayIntersection(ray, 0, nearest != null ? nearest.DistanceToRayOriginIfApplicable : double.MaxValue);
                if (o != null)
                {
                    if (nearest == null || o.NormalGlobal.Dot(ray.Direction) < 0)
                        nearest = o;
                }

                foreach (Reconstruction rec in this.Reconstructions)
                {
                    // Distance markers are scanned after the holder area and can replace its hit.
                    ViewerObject dm = rec.DistanceMarker;
                    if (dm != null)
                    {
                        ObjectPartInfo o2 = dm.findRayIntersection(ray, 0, nearest != null ? nearest.DistanceToRayOriginIfApplicable : double.MaxValue);
                        if (o2 != null)
                        {
                            // A distance marker hit is taken when it faces the ray (dot below 0)
                            // or when nothing else was hit. Tag records the owning
                            // reconstruction.
                            if (nearest == null || o2.NormalGlobal.Dot(ray.Direction) < 0)
                            {
                                nearest = o2;
                                nearest.Tag = rec;
                            }
                        }
                    }
                }
            }

            // The ground hit has a null viewer object, so `m_scene_MouseDown` treats it as no pick
            // and resets the marker.
            if (nearest == null)
            {
                // fall back to intersecting the ground plane
                CPlane ground = new CPlane(Vec3.AxisZ, 0);
                Vec3 intersection = Vec3.Zero;
                if (m_scene.MouseRay.Intersect(ground, ref intersection))
                {
                    // The ground hit gets no object and element indices -1.
                    nearest = new ObjectPartInfo(null, true, intersection,
                        -m_scene.MouseRay.Direction//normal opposite of camera direction
                        , -1, -1
                    );
                }
            }


            return nearest;
        }

        /// <summary>
        /// Left-button handler: it starts a freeform drag on a support's drag arrow, starts
        /// support-on-support creation with Ctrl, or sets or extends the red create-support marker.
        /// The right button removes supports being freeformed, and any other button cancels
        /// creation.
        /// </summary>
        private void m_scene_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Events are ignored while disabled and in Edit mode; the time of a left press is
            // still recorded in arrange mode.
            if (TemporaryDisableSceneMouseDownMoveAndUpEvents)
                return;

            if (this.NestingGUIMode == NestingGUIMode.Edit)
                return;

            if (e != null && e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                m_scene_LastMouseDownLeft = DateTime.Now;

                if (this.NestingGUIMode == NestingGUIMode.ArrangeObjects)
                    return;

                m_scene.UpdateObjectsUnderMouseCursor(false, e);
                bool downOverRunner = false;

                ObjectPartInfo nearest = null;
                // A drag arrow under the cursor has priority over any ray hit; only the first
                // arrow whose support allows freeforming is used.
                foreach (ObjectPartInfo obj in m_scene.ObjectsUnderCursor)
                {
                    if (obj.ViewerObject is Support.DragArrow)
                    {
                        Support.DragArrow arrow = obj.ViewerObject as Support.DragArrow;
                        if (arrow.Support != null && arrow.Support.FreeformingAllowed && !arrow.Support.IsDisposedViewerObject)
                        {
                            // The pick is bound to the arrow's support with a zero normal, and its
                            // location is the arrow hit.
                            nearest = new ObjectPartInfo(arrow.Support, true, obj.LocationGlobal, Vec3.Zero);//same matrixfromworld as mesh

                            arrow.SetColorDiffuseAndSpecular(Color.Orange);
                            downOverRunner = true;

                            // The freeform restarts at the hit point converted into the support's
                            // local space with `MatrixFromWorld`.
                            m_scene.FreeformRestartNow(arrow.Support, arrow.Support.MatrixFromWorld * obj.LocationGlobal, true);//arrow in local space

                            // skip if there are more runners on top
                            break;
                        }
                    }
                }

                if (nearest == null)
                {
                    nearest = CastMouseRay(false);
                }

                // Invalid or objectless picks, including the ground fallback, cancel any pending
                // creation.
                if (
                    nearest == null
                    || nearest.LocationGlobal.isNaN_Or_Infinity
                    || nearest.ViewerObject == null)
                {
                    ResetCreateSupportMarker();
                    return;
                }



                FreeformSettings newSettings = m_scene.FreeformSettings;
                bool ctrl = ((System.Windows.Forms.Control.ModifierKeys & Keys.Control) != 0);
                // Dragging an arrow springs along the machine Z axis; other picks spring along the
                // normal of the picked mesh part.
                if (downOverRunner)
                {
                    newSettings.DirectionType = FreeformDirectionType.UserDefined;
                    newSettings.Direction = this.MachineAxisZ;
                    newSettings.type = FreeformType.SpringDown;
                }
                else
                {
                    newSettings.DirectionType = FreeformDirectionType.NormalOfMeshPart;
                    newSettings.Direction = Vec3.Zero;
                    newSettings.type = FreeformType.SpringDown;
                }

                if (nearest.ViewerObject is Support)
                {
                    Support nearestSup = nearest.ViewerObject as Support;

                    // ctrl hold => create support on top of support
                    if (ctrl)
                    {
                        ResetCreateSupportMarker();

                        m_CreateSupportMarkerFrom = nearest;
                        m_scene.FreeformRestartNow();
                        m_scene.FreeformSetIgnoreEventsUntilNextMouseUp();
                        m_scene_MouseUp(this, e);
                        return;
                    }

                    // The pivot needs both support end centres; if either is NaN or infinite, no
                    // pivot is set.
                    Vec3 c1 = nearestSup.GetCenter(FeatureLabel.MmpOrigin);
                    Vec3 c2 = nearestSup.GetCenter(FeatureLabel.MmpTarget);

                    if (!c1.isNaN_Or_Infinity && !c2.isNaN_Or_Infinity)
                    {
                        // When the click is nearer c1, c2 becomes the center point, so the
                        // freeform pivots about the end of the support farther from the click.
                        bool clickIsCloserToC1 = nearest.LocationLocal.distanceTo(c1) < nearest.LocationLocal.distanceTo(c2);
                        newSettings.CenterPoint = clickIsCloserToC1 ? c2 : c1;
                        newSettings.CenterPointType = FreeformCenterPointType.UseGivenCenterPoint;
                    }
                    else
                    {
                        newSettings.CenterPointType = FreeformCenterPointType.NoSpecialCenterPoint;
                    }
                    m_scene.FreeformSettings = newSettings;

                    // Held as a weak reference so that a later right click can find and remove
                    // this support without keeping it alive.
                    m_SupportThatIsCurrentlyFreeformedRef = new WeakReferenceT<Support>(nearestSup);
                }
                else
                {
                    newSettings.CenterPointType = FreeformCenterPointType.NoSpecialCenterPoint;
                    m_scene.FreeformSettings = newSettings;

                    Vec3 nearestPoint = nearest.LocationGlobal;

                    // First press on a non-support object starts a marker with equal start and end
                    // at the hit; later presses while the marker exists only move its end.
                    if (this.NestingGUIMode != NestingGUIMode.ArrangeObjects)
                    {
                        // A disposed marker counts as missing and is recreated, together with a
                        // new start pick and start time.
                        if (m_CreateSupportMarker == null || m_CreateSupportMarker.IsDisposedViewerObject)
                        {
                            _CreateSupportMarkerFromStartTime = DateTime.Now;
                            m_CreateSupportMarkerFrom = nearest;
                            m_CreateSupportMarker = m_scene.AddArrowMarker(nearestPoint, nearestPoint, Color.Red);
                            m_CreateSupportMarker.LineThickness = 10;
                        }
                        else
                        {
                            m_CreateSupportMarker.End = nearest.LocationGlobal;
                        }
                    }
                    else
                    {
                        ResetCreateSupportMarker();
                    }
                }
            }
            else if (e != null && e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                if (this.NestingGUIMode != NestingGUIMode.ArrangeObjects)
                {
                    // Right click gathers the scene's active freeform objects plus the weakly
                    // referenced support, if it is still alive, and removes those that are
                    // supports.
                    List<ViewerObject> lst = m_scene.FreeformObjectsCurrentlyActive;
                    if (m_SupportThatIsCurrentlyFreeformedRef != null)
                    {
                        ViewerObject o = m_SupportThatIsCurrentlyFreeformedRef.Target;
                        if (o != null && !o.IsDisposedViewerObject)
                            lst.Add(o);
                    }
                    foreach (ViewerObject w in lst)
                    {
                        Support s = w as Support;
                        if (s != null)
                        {
                            RemoveSupport(s);
                        }
                    }
                }
                // The marker is cleared after right clicks in every mode.
                ResetCreateSupportMarker();//keep machining prepreview running
            }
            else
            {
                ResetCreateSupportMarker();
            }

        }

        /// <summary>
        /// True when a machine descriptor is present and its `MachineAngleA` and `MachineAngleB`
        /// differ.
        /// </summary>
        public bool Is4AxisMachine
        {
            get
            {
                return (CurrentMachineDescriptor != null) && (CurrentMachineDescriptor.MachineAngleA != CurrentMachineDescriptor.MachineAngleB);
            }
        }

        /// <summary>
        /// Turns the holder clamp open-area definition on or off for one reconstruction and returns
        /// true only when it ends up enabled. When enabling is not allowed, the disable branch runs
        /// instead. `updateSupports` null defaults to `interactivityMode`.
        /// </summary>
        public bool SetHolderClampOpenAreaDefinitionUsedInReconstruction(Reconstruction rec, bool enable, bool interactivityMode, bool? updateSupports, bool askUser = false)
        {
            if (rec == null)
                return false;

            using (DentalBaseDotNet.HourGlassHolder holder = new DentalBaseDotNet.HourGlassHolder())
            {
                // The confirmation is asked only when the state actually changes and the matching
                // application setting requests it.
                if (askUser && NestingClampHolderOpenAreaDefinitionAllowed)
                {
                    {
                        if (enable && !rec.HolderClampOpenAreaDefinitionUsedInReconstruction)
                        {
                            if (DentalData.Config.ApplicationSettings.NestingClampHolderOpenAreaDefinitionAskUserToEnable)
                            {
                                int _r = DentalConfig.MultiMessageBox.Show(
                                        "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.EnableQuestion.Title",
                                        "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.EnableQuestion",
                                        null,
                                        MessageBoxImage.Question,
                                        "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.EnableQuestion.Yes",
                                        "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.EnableQuestion.No"
                                );

                                // Only a result of exactly 0 continues; any other value, negative
                                // included, returns false before anything is changed.
                                if (_r < 0 || _r > 0)
                                {
                                    return false;
                                }
                            }
                        }
                        else if (!enable && rec.HolderClampOpenAreaDefinitionUsedInReconstruction)
                        {
                            if (DentalData.Config.ApplicationSettings.NestingClampHolderOpenAreaDefinitionAskUserToDisable)
                            {

                                int _r = DentalConfig.MultiMessageBox.Show(
                                    "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.DisableQuestion.Title",
                                    "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.DisableQuestion",
                                    null,
                                    MessageBoxImage.Question,
                                    "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.DisableQuestion.Yes",
                                    "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.DisableQuestion.No"
                                );

                                if (_r < 0 || _r > 0)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }

                if (enable && NestingClampHolderOpenAreaDefinitionAllowed)
                {
                    rec.HolderClampOpenAreaDefinitionUsedInReconstruction = true;
                    // Marking points inside the allowed open area; a count (`Key`) of zero or
                    // below means the definition cannot be used on this mesh.
                    if (rec.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea(true).Key <= 0)
                    {
                        if (interactivityMode)
                        {
                            DentalGUIHelper.ExoNotification.Show(
                                "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.DisabledNotificationBecauseNotPossible",
                                "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.DisabledNotificationBecauseNotPossible.Title",
                                MessageBoxImage.Error,
                                true);
                        }

                        // Rolls back by calling itself with disable, no prompt, no notification
                        // and no support update, then reports failure.
                        SetHolderClampOpenAreaDefinitionUsedInReconstruction(rec, false, false, false, false);

                        return false;
                    }


                    NestingInvalidateWrittenStatus(true, false);

                    rec.UpdateNestingColors();
                    rec.UpdateDistanceMarkerState(true);
                    rec.UpdateSurfaceVisualizationModeIfNeeded(true);

                    rec.HolderClampOpenArea_ShowUIElements();

                    // When enabled, existing supports are deleted before `CreateSupports` rebuilds
                    // them for the new open area.
                    if (rec.Supports != null && rec.Supports.Count > 0 && (updateSupports ?? interactivityMode))
                    {
                        rec.DeleteSupports();

                        CreateSupports(rec);
                    }

                    if (interactivityMode)
                    {
                        DentalGUIHelper.ExoNotification.Show(
                            "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.EnabledNotification",
                            "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.EnabledNotification.Title", MessageBoxImage.Information, true);
                    }

                    if (interactivityMode)
                        rec.Viewer.EnforceDrawNow();

                    return true;
                }
                else
                {
                    rec.HolderClampOpenAreaDefinitionUsedInReconstruction = false;

                    rec.HolderClampOpenArea_HideUIElements();

                    NestingInvalidateWrittenStatus(true, false);

                    rec.UpdateNestingColors();
                    rec.UpdateDistanceMarkerState(true);
                    rec.UpdateSurfaceVisualizationModeIfNeeded(true);

                    // When disabled, `CreateSupports` is called for a reconstruction that has
                    // supports, without deleting them first.
                    if (rec.Supports != null && rec.Supports.Count > 0 && (updateSupports ?? interactivityMode))
                    {
                        CreateSupports(rec);
                    }

                    if (interactivityMode)
                    {
                        DentalGUIHelper.ExoNotification.Show(
                            "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.DisabledNotification",
                            "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.DisabledNotification.Title", MessageBoxImage.Information, true);
                    }

                    if (interactivityMode)
                        rec.Viewer.EnforceDrawNow();

                    return false;
                }
            }
        }

        /// <summary>
        /// Finds a point on the material block's holder-root area for a support starting at `from`,
        /// guided by the horizontal part of `dir`. Returns null when no such point exists.
        /// </summary>
        private ObjectPartInfo FindNearestMaterialBlockForSupport(ObjectPartInfo from, Vec3 dir)
        {
            if (this.MaterialBlock == null)
                return null;

            if (from == null || from.LocationGlobal.isNaN_Or_Infinity || from.NormalGlobal.isNaN_Or_Infinity)
                return null;

            ViewerObject fromObjecttmp = from.ViewerObject;
            // A start on the block itself, or on any `MaterialBlock`, has no holder target.
            if ((fromObjecttmp == this.MaterialBlock) || (fromObjecttmp is MaterialBlock))
                return null;

            // The start pick must carry a mesh vertex.
            Vertex fromv = from.Vertex;
            if (fromv.IsNull)
                return null;

            Vec3 input_dir = dir;
            Vec3 from_point = from.LocationGlobal;

            Vec3 input_dir_2d = new Vec3(input_dir.x, input_dir.y, 0);

            // Plane with normal Z through the start, used at the end to measure the horizontal
            // length of the link.
            CPlane sketchplane = new CPlane(new Vec3(0, 0, 1.0), from_point);

            ObjectPartInfo floorIntersection = null;

            // no direction or only along z: use the nearest holder point
            if (input_dir.isNaN_Or_Infinity || input_dir_2d.Length < 0.01)
            {
                // A direction that is missing, or nearly vertical (horizontal length below 0.01),
                // falls back to the nearest holder-root point of the block.
                floorIntersection = this.MaterialBlock.findNearestPoint(from_point, double.MaxValue, FeatureLabel.Point, FeatureLabel.HolderRoot);
                if (floorIntersection == null)
                    return null;


                Vec3 tmpdir = floorIntersection.LocationGlobal - from_point;
                // When that point is more than 0.01 away, it is replaced by the first block hit
                // within 40 along the ray toward it, so the result lies on the surface seen from
                // the start.
                if (tmpdir.Length > 0.01)
                {
                    Ray tmpray = new Ray(from_point, tmpdir);

                    // the orientation of the support should follow the targeted position (in this case: holder)

                    floorIntersection = this.MaterialBlock.findRayIntersection(tmpray, 0, 40);
                }

            }
            // Sonst castRay
            else
            {
                // The ray runs horizontally in the given direction. Its origin is moved 0.1
                // forward so the search begins just off the start, and it is limited to 40 units.
                input_dir_2d.Normalize();

                Ray supportdirray = new Ray(from_point + (input_dir_2d * 0.1), input_dir_2d);

                floorIntersection = this.MaterialBlock.findRayIntersection(supportdirray, 0, 40);
            }





            // Hits on vertices without the `HolderRoot` feature label are rejected, so only the
            // holder root can serve as the end.
            if (floorIntersection == null || floorIntersection.Vertex.IsNull || !floorIntersection.Vertex.FeatureLabelExists(FeatureLabel.HolderRoot))
            {
                return null;
            }

            // A hit straight above or below the start is rejected. For example, a start at (0,0,5)
            // and a hit at (0,0,2) give a projected link length of 0.
            Vec3 link = sketchplane.projectVector(from_point - floorIntersection.LocationGlobal);
            if (link.Length <= 0.0001)
                return null;


            return floorIntersection;
        }
    }
}
