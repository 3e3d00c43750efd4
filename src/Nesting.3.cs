/*
 * Rebuilds the nesting's collision objects from the current material block, its material
 * descriptor and the machine descriptor. It also handles left clicks on the transponder collider
 * and supplies file extensions, file-dialog filter strings and tool-path object lists.
 * ReloadCollisionObjects unloads the old colliders, refreshes the machine orbit decorator and
 * recomputes the block's top and bottom planes. It then appends each configured collider to
 * m_CollisionObjects and disposes the cached _CollisionObjectsMerged whenever that list grows. It
 * finishes by updating visualizers, forcing a redraw and raising OnNestingReloadedColliders,
 * unless it returned early. The extension helpers prefer the crypto extension when it is set and
 * applies, then the configured default, then ".nest".
 */
using DentalBaseDotNet;
using DentalBaseDotNet.Ballmill;
using DentalBaseDotNet.Nogrind;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalData.Useful;
using DentalHelperLib;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows;
using System.Xml.Serialization;


namespace DentalNesting
{
	public partial class Nesting : IDisposable, INesting
	{
        
        
        /// <summary>
        /// The parameter does two jobs: it lets a temporary hidden nesting reload anyway, and it is
        /// passed on to UpdateMachineOrbitDecorator. Colliders are appended in a fixed order:
        /// machine orbit border, transponder, multi-preform holders, collider orbit, generated
        /// collision border, premill usable-height box and support holder area. Each one depends on
        /// its own descriptor or application setting.
        /// </summary>
        public void ReloadCollisionObjects(bool forceEvenForTemporaryOrHiddenNesting = false)
        {
            // Returning here happens before UnloadCollisionObjects, so a temporary hidden nesting
            // keeps whatever colliders it already had and raises no reload event.
            if (IsTemporaryHiddenNesting && !forceEvenForTemporaryOrHiddenNesting)
                return;

            // This runs before anything is added, so every collider appended below goes into a
            // freshly unloaded state, whatever that call releases.
            UnloadCollisionObjects();


            // Machine orbit
            UpdateMachineOrbitDecorator(forceEvenForTemporaryOrHiddenNesting);

            if (m_MaterialBlock != null)
            {

                // The top plane faces MachineAxisZ and passes through the box center shifted by
                // half the box depth along that axis. For example, with center z=10 and extents
                // (98,98,20) on axis (0,0,1), the dot product is 20, half of it is 10, and the
                // plane sits at z=20. Math.Abs keeps the shift along the normal even if the dot
                // product is negative.
                _MaterialBlockTopPlane = new CPlane(MachineAxisZ, m_MaterialBlock.BoundingBox.Center + MachineAxisZ * Math.Abs(m_MaterialBlock.BoundingBox.Extends.Dot(MachineAxisZ) * 0.5));

                // This mirrors the top plane with normal -MachineAxisZ. Extends.Dot(-MachineAxisZ)
                // is negative, and Math.Abs turns it back into a positive half depth, so the same
                // example gives a plane at z=0.
                _MaterialBlockBottomPlane = new CPlane(-MachineAxisZ, m_MaterialBlock.BoundingBox.Center - MachineAxisZ * Math.Abs(m_MaterialBlock.BoundingBox.Extends.Dot(-MachineAxisZ) * 0.5));


                // When the block has no descriptor, every descriptor-driven collider below is
                // skipped, and only the support holder area step can add a collider.
                var materialDescriptorInstance = (m_MaterialBlock.MaterialDescriptorInstance);

                bool disableCollisionChecksForHolder = materialDescriptorInstance != null ? materialDescriptorInstance.DisableHolderCollisionChecks : false;

                if (materialDescriptorInstance != null)
                {
                    // A multi-preform block with no reconstructions, outside premill abutment
                    // mode, returns here. The colliders stay unloaded, and UpdateVisualizers, the
                    // forced redraw and OnNestingReloadedColliders are all skipped.
                    if (materialDescriptorInstance.GeometryType == MaterialBlockGeometryType.MultiPreform && ReconstructionCount == 0
                        && InPremillAbutmentMode == false)
                        return;

                    string materialCollisionObjectAsset = materialDescriptorInstance.MachineCollisionBorder;
                    // When the descriptor names no machine collision border and a machine
                    // descriptor exists, the machine descriptor's border is used instead. This is
                    // the premill border in premill abutment mode and the normal CollisionBorder
                    // otherwise.
                    if (materialCollisionObjectAsset == null && materialDescriptorInstance.MachineCollisionBorder == null && base.CurrentMachineDescriptor != null)
                    {
                        if (InPremillAbutmentMode)
                        {
                            // A null PremillAbutmentType counts as 0 through ?? 0, so a descriptor
                            // that omits it takes the premill border.
                            if ((materialDescriptorInstance.PremillAbutmentType ?? 0) == 0 /* normal */ || materialDescriptorInstance.MachineCollisionBorder == null)
                                materialCollisionObjectAsset = CurrentMachineDescriptor.PremillCollisionBorder;
                        }
                        else
                            materialCollisionObjectAsset = CurrentMachineDescriptor.CollisionBorder;
                    }

                    // This flag becomes true once any orbit-type collider is loaded: machine orbit
                    // border, multi-preform holder, collider orbit or generated collision border.
                    // The transponder does not set it. The snap-target step later reads it to
                    // decide whether to build its own blank collision.
                    bool machineOrbitColliderLoaded = false;

                    if (string.IsNullOrEmpty(materialCollisionObjectAsset) == false)
                    {
                        string fullAssetPath = materialCollisionObjectAsset;
                        // The asset name is rewritten in place through ref to the resolved
                        // configuration path. If resolution returns false, this collider is
                        // skipped silently, while the multi-preform and collider-orbit branches
                        // report an error instead.
                        if (MaterialBlockTypeProvider.ResolveFullConfigurationPathOfFile(ref fullAssetPath, CurrentMachineDescriptor, materialDescriptorInstance))
                        {
                            NestingCollisionObject collisionObject = new NestingCollisionObject(this, fullAssetPath);
                            var orbitRenderMaterial = RenderMaterial.Default;

                            collisionObject.IsAddedToViewer = true;
                            collisionObject.IsMouseCollider = MouseColliderState.None;
                            // The orbit border uses its own depth offset setting, while the other
                            // file-based colliders use
                            // NestingRenderDepthOffsetNestingCollisionObject.
                            collisionObject.RenderDepthOffset = ApplicationSettings.NestingRenderDepthOffsetOrbitCollisionBorder;
                            collisionObject.NameShort = "NestingCollider_OrbitCollisionBorder";

                            // The descriptor-specific key is tried first. It is formed by
                            // appending the descriptor directly, with no dot. The generic key is
                            // tried second, and the short-circuit || keeps the first match.
                            // Opacity comes from the diffuse alpha byte, so alpha 128 gives
                            // 128/255 ≈ 0.502.
                            if (ColorParams.TryGetRenderMaterial("Nesting.MachineOrbitCollider" + materialDescriptorInstance.MaterialDescriptor, ref orbitRenderMaterial) ||
                                ColorParams.TryGetRenderMaterial("Nesting.MachineOrbitCollider", ref orbitRenderMaterial))
                            {
                                collisionObject.Opacity = orbitRenderMaterial.ColorDiffuse.A / (double)Byte.MaxValue;
                            }

                            // The nesting parameter overrides the color-derived opacity only when
                            // it lies strictly between 0 and double.MaxValue. A value of 0.3 sets
                            // opacity to 0.3, while 0, a negative value or double.MaxValue leaves
                            // it unchanged.
                            double orbitMaterialAlpha = materialDescriptorInstance.GetNestingParamOrDefault(NestingParam.MachineOrbitColliderOpacity);
                            if (orbitMaterialAlpha > 0 && orbitMaterialAlpha < double.MaxValue)
                            {
                                collisionObject.Opacity = orbitMaterialAlpha;
                            }

                            machineOrbitColliderLoaded = true;

                            // If no color key matched, this is still RenderMaterial.Default, and
                            // opacity stays at whatever the object had before.
                            collisionObject.RenderMaterial = orbitRenderMaterial;

                            collisionObject.FlatShadingOnly = true;
                            // Flat shading with flipped inside-out facing is applied to every
                            // collider built in this method except the support holder area one.
                            collisionObject.FlatShadingOnlyParameter = ViewerObject.FlatShadingParameter.FlatShadingFlippedInsideOutFacing;

                            // Visibility follows the shared _OrbitColliderVisible flag, so all
                            // orbit-type colliders show or hide together.
                            collisionObject.Visible = _OrbitColliderVisible;
                            // Mesh accelerators are initialised before the object is added to the
                            // collision list.
                            collisionObject.InitMeshAccelerators();

                            // The list is created lazily. Every branch repeats this check because
                            // any of them may be the first to add a collider.
                            if (m_CollisionObjects == null)
                                m_CollisionObjects = new List<NestingCollisionObject>();
                            m_CollisionObjects.Add(collisionObject);
                            // The collider kind is stored as integer mesh data, so collision
                            // consumers can tell the kinds apart within one list.
                            collisionObject.SetMeshData_Int("NestingCollisionObjectType", (int)NestingCollisionObject.CollisionObjectType.MachineOrbitCollider);
                            // Adding a collider makes the merged collision mesh stale, so it is
                            // disposed and nulled here. Nothing can then keep using a merged mesh
                            // that lacks the new collider.
                            if (_CollisionObjectsMerged != null)
                            {
                                _CollisionObjectsMerged.Dispose();
                                _CollisionObjectsMerged = null;
                            }

                            // Render effects are applied only when supported and only for a
                            // visible nesting. The descriptor's effect takes precedence over the
                            // application default, and an empty string means no effect.
                            if (NestingRenderEffectsSupported && IsTemporaryHiddenNesting == false)
                            {
                                string renderEffect = materialDescriptorInstance.ColliderRenderEffect ?? ApplicationSettings.NestingRenderEffectCollider;
                                if (string.IsNullOrEmpty(renderEffect) == false)
                                    collisionObject.SetRenderEffect(renderEffect);
                            }
                        }
                    }

                    // The transponder collider is built whether the transponder is active or
                    // destroyed. Only its appearance, mouse behaviour and list membership depend
                    // on _TransponderColliderActive.
                    if (materialDescriptorInstance.TransponderCollider != null && materialDescriptorInstance.TransponderCollider != "")
                    {
                        string fullAssetPath = materialDescriptorInstance.TransponderCollider;
                        if (MaterialBlockTypeProvider.ResolveFullConfigurationPathOfFile(ref fullAssetPath, CurrentMachineDescriptor, materialDescriptorInstance))
                        {
                            NestingCollisionObject collisionObject = new NestingCollisionObject(this, fullAssetPath);
                            var orbitRenderMaterial = RenderMaterial.Default;

                            collisionObject.IsAddedToViewer = true;
                            collisionObject.IsMouseCollider = MouseColliderState.None;
                            collisionObject.NameShort = "NestingCollider_Transponder";

                            // The color key depends on the active flag, so an active and a
                            // destroyed transponder can be styled differently.
                            if (ColorParams.TryGetRenderMaterial(_TransponderColliderActive ? "Nesting.MaterialBlockTransponderActive" : "Nesting.MaterialBlockTransponderDestroyed",
                                                                        ref orbitRenderMaterial))
                            {
                                collisionObject.Opacity = orbitRenderMaterial.ColorDiffuse.A / (double)Byte.MaxValue;
                            }

                            collisionObject.Visible = true;
                            collisionObject.RenderMaterial = orbitRenderMaterial;
                            collisionObject.RenderDepthOffset = ApplicationSettings.NestingRenderDepthOffsetNestingCollisionObject;


                            collisionObject.FlatShadingOnly = true;
                            collisionObject.FlatShadingOnlyParameter = ViewerObject.FlatShadingParameter.FlatShadingFlippedInsideOutFacing;
                            // The object is kept in _TransponderCollider even when it is not added
                            // to m_CollisionObjects, so the click handler can still reach it.
                            _TransponderCollider = collisionObject;
                            // This overwrites the MouseColliderState.None set above. Only the
                            // active state uses CollidesWithRayCast; a destroyed transponder uses
                            // CollidesWithZoom.
                            _TransponderCollider.IsMouseCollider = _TransponderColliderActive ? MouseColliderState.CollidesWithRayCast : MouseColliderState.CollidesWithZoom;
                            // The translated label replaces the internal
                            // "NestingCollider_Transponder" name set earlier.
                            _TransponderCollider.NameShort = _TransponderColliderActive ? ConfigBase.Translation["Nesting.MaterialBlockTransponderActive"] : ConfigBase.Translation["Nesting.MaterialBlockTransponderDestroyed"];

                            // Each reload subscribes the handler on the newly created object.
                            _TransponderCollider.OnMouseUpObject += _TransponderCollider_OnMouseUpObject;
                            collisionObject.InitMeshAccelerators();

                            // Only an active transponder takes part in collision checks, so a
                            // destroyed one stays rendered without obstructing placement.
                            if (_TransponderColliderActive)
                            {
                                if (m_CollisionObjects == null)
                                    m_CollisionObjects = new List<NestingCollisionObject>();
                                collisionObject.SetMeshData_Int("NestingCollisionObjectType", (int)NestingCollisionObject.CollisionObjectType.TransponderCollider);
                                m_CollisionObjects.Add(collisionObject);
                                if (_CollisionObjectsMerged != null)
                                {
                                    _CollisionObjectsMerged.Dispose();
                                    _CollisionObjectsMerged = null;
                                }
                            }
                        }
                    }

                    //Colliders from MaterialBlockMultiPreforms
                    var blankHolderFilesList = this.MaterialBlockMultiPreforms;
                    // One collider is created per multi-preform that has a non-empty
                    // BlankHolderFile. Entries with an empty file name are skipped without any
                    // report.
                    if (blankHolderFilesList != null && blankHolderFilesList.Count > 0)
                    {
                        foreach (var multiPreform in blankHolderFilesList)
                        {
                            string fullAssetPath = multiPreform.BlankHolderFile;
                            if (string.IsNullOrEmpty(fullAssetPath) == false)
                            {
                                if (MaterialBlockTypeProvider.ResolveFullConfigurationPathOfFile(ref fullAssetPath, CurrentMachineDescriptor, materialDescriptorInstance))
                                {
                                    NestingCollisionObject collisionObject = new NestingCollisionObject(this, fullAssetPath);
                                    var orbitRenderMaterial = RenderMaterial.Default;

                                    collisionObject.IsAddedToViewer = true;
                                    collisionObject.IsMouseCollider = MouseColliderState.None;

                                    // Color lookup falls back three levels: material descriptor,
                                    // then material type, then the generic key. The || stops at
                                    // the first hit.
                                    if (ColorParams.TryGetRenderMaterial("Nesting.MaterialBlockColliderOrbit." + materialDescriptorInstance.MaterialDescriptor, ref orbitRenderMaterial)
                                        || ColorParams.TryGetRenderMaterial("Nesting.MaterialBlockColliderOrbit." + materialDescriptorInstance.MaterialType, ref orbitRenderMaterial)
                                        || ColorParams.TryGetRenderMaterial("Nesting.MaterialBlockColliderOrbit", ref orbitRenderMaterial))
                                    {
                                        collisionObject.Opacity = orbitRenderMaterial.ColorDiffuse.A / (double)byte.MaxValue;
                                    }

                                    double materialAlpha = materialDescriptorInstance.GetNestingParamOrDefault(NestingParam.MaterialBlockColliderOrbitOpacity);
                                    if (materialAlpha > 0 && materialAlpha < double.MaxValue)
                                    {
                                        collisionObject.Opacity = materialAlpha;
                                    }

                                    collisionObject.NameShort = "NestingCollider_MultiPreform";
                                    collisionObject.Visible = _OrbitColliderVisible;
                                    collisionObject.RenderMaterial = orbitRenderMaterial;
                                    collisionObject.RenderDepthOffset = ApplicationSettings.NestingRenderDepthOffsetNestingCollisionObject;

                                    collisionObject.FlatShadingOnly = true;
                                    collisionObject.FlatShadingOnlyParameter = ViewerObject.FlatShadingParameter.FlatShadingFlippedInsideOutFacing;

                                    machineOrbitColliderLoaded = true;
                                    collisionObject.InitMeshAccelerators();

                                    if (m_CollisionObjects == null)
                                        m_CollisionObjects = new List<NestingCollisionObject>();
                                    m_CollisionObjects.Add(collisionObject);
                                    collisionObject.SetMeshData_Int("NestingCollisionObjectType", (int)NestingCollisionObject.CollisionObjectType.MultiPreformCollider);
                                    if (_CollisionObjectsMerged != null)
                                    {
                                        _CollisionObjectsMerged.Dispose();
                                        _CollisionObjectsMerged = null;
                                    }

                                    if (NestingRenderEffectsSupported && IsTemporaryHiddenNesting == false)
                                    {
                                        string renderEffect = materialDescriptorInstance.ColliderRenderEffect ?? ApplicationSettings.NestingRenderEffectCollider;
                                        if (string.IsNullOrEmpty(renderEffect) == false)
                                            collisionObject.SetRenderEffect(renderEffect);
                                    }

                                }
                                else
                                {
                                    // An unresolvable holder file is reported, with false passed
                                    // to the handler, and the loop carries on with the next
                                    // preform.
                                    ErrorReporting.HandleException(new Exception("MaterialBlockMultiPreform BlankHolderFile missing:" + fullAssetPath), false);
                                }
                            }
                        }
                    }

                    //collider orbit
                    if (materialDescriptorInstance.ColliderOrbit != null && materialDescriptorInstance.ColliderOrbit != "")
                    {
                        // The collider orbit follows the same steps as the multi-preform holders,
                        // but a single asset comes from the descriptor's ColliderOrbit.
                        string fullAssetPath = materialDescriptorInstance.ColliderOrbit;
                        if (MaterialBlockTypeProvider.ResolveFullConfigurationPathOfFile(ref fullAssetPath, CurrentMachineDescriptor, materialDescriptorInstance))
                        {
                            NestingCollisionObject collisionObject = new NestingCollisionObject(this, fullAssetPath);
                            var orbitRenderMaterial = RenderMaterial.Default;

                            collisionObject.IsAddedToViewer = true;
                            collisionObject.IsMouseCollider = MouseColliderState.None;

                            if (ColorParams.TryGetRenderMaterial("Nesting.MaterialBlockColliderOrbit." + materialDescriptorInstance.MaterialDescriptor, ref orbitRenderMaterial)
                                || ColorParams.TryGetRenderMaterial("Nesting.MaterialBlockColliderOrbit." + materialDescriptorInstance.MaterialType, ref orbitRenderMaterial)
                                || ColorParams.TryGetRenderMaterial("Nesting.MaterialBlockColliderOrbit", ref orbitRenderMaterial))
                            {
                                collisionObject.Opacity = orbitRenderMaterial.ColorDiffuse.A / (double)byte.MaxValue;
                            }

                            double materialAlpha = materialDescriptorInstance.GetNestingParamOrDefault(NestingParam.MaterialBlockColliderOrbitOpacity);
                            if (materialAlpha > 0 && materialAlpha < double.MaxValue)
                            {
                                collisionObject.Opacity = materialAlpha;
                            }

                            collisionObject.NameShort = "NestingCollider_ColliderOrbit";
                            collisionObject.Visible = _OrbitColliderVisible;
                            collisionObject.RenderMaterial = orbitRenderMaterial;
                            collisionObject.RenderDepthOffset = ApplicationSettings.NestingRenderDepthOffsetNestingCollisionObject;

                            collisionObject.FlatShadingOnly = true;
                            collisionObject.FlatShadingOnlyParameter = ViewerObject.FlatShadingParameter.FlatShadingFlippedInsideOutFacing;

                            machineOrbitColliderLoaded = true;
                            collisionObject.InitMeshAccelerators();

                            if (m_CollisionObjects == null)
                                m_CollisionObjects = new List<NestingCollisionObject>();
                            m_CollisionObjects.Add(collisionObject);
                            collisionObject.SetMeshData_Int("NestingCollisionObjectType", (int)NestingCollisionObject.CollisionObjectType.ColliderOrbit);
                            if (_CollisionObjectsMerged != null)
                            {
                                _CollisionObjectsMerged.Dispose();
                                _CollisionObjectsMerged = null;
                            }

                            if (NestingRenderEffectsSupported && IsTemporaryHiddenNesting == false)
                            {
                                string renderEffect = materialDescriptorInstance.ColliderRenderEffect ?? ApplicationSettings.NestingRenderEffectCollider;
                                if (string.IsNullOrEmpty(renderEffect) == false)
                                    collisionObject.SetRenderEffect(renderEffect);
                            }

                        }
                        else
                        {
                            // A configured but unresolvable collider orbit is reported, and the
                            // reload continues without it.
                            ErrorReporting.HandleException(new Exception("ColliderOrbit missing:" + fullAssetPath), false);
                        }
                    }

                    // material border - inside border to be avoided by reconstructions , plus this creates a standing (watertight) side wall
                    if (!Double.IsNaN(materialDescriptorInstance.CollisionBorder) && materialDescriptorInstance.CollisionBorder != 0)
                    {
                        // A NaN or zero CollisionBorder turns off the generated border. The
                        // descriptor's Width and Height are used as diameter and thickness for the
                        // cylinder case.
                        double diameterT = (materialDescriptorInstance.Width);
                        double thicknessT = (materialDescriptorInstance.Height);
                        ViewerObject collisionOrbit = null;
                        // The side rim width is fixed at 7.0 and is not configurable.
                        double sideRimWidth = 7.0;

                        // Cylindrical blanks use a circular border with radius Width*0.5, so a
                        // width of 98 gives a radius of 49. Every other geometry type derives its
                        // border from the block mesh itself.
                        if (materialDescriptorInstance.GeometryType == MaterialBlockGeometryType.Cylinder)
                        {
                            collisionOrbit = GreenBody.CreateCircularBorderCollider(Scene, diameterT * 0.5, thicknessT, materialDescriptorInstance.CollisionBorder,
                                                                    sideRimWidth, false);
                        }
                        else
                        {
                            collisionOrbit = GreenBody.CreateArbitraryBorderCollider(Scene, m_MaterialBlock, materialDescriptorInstance.CollisionBorder,
                                                       sideRimWidth, false);
                        }

                        // A null result or a result with no triangles produces no collider and
                        // leaves machineOrbitColliderLoaded unchanged.
                        if (collisionOrbit != null && collisionOrbit.TriangleCount > 0)
                        {
                            machineOrbitColliderLoaded = true;


                            NestingCollisionObject collisionObject = new NestingCollisionObject(this);
                            // The mesh is copied from the generated object, which is disposed
                            // further down after its render material has been read.
                            collisionObject.SetMeshFrom(collisionOrbit);
                            
                            // This starts from the generated object's render material rather than
                            // RenderMaterial.Default, so it is kept when no color key matches.
                            var orbitRenderMaterial = collisionOrbit.RenderMaterial;

                            if (ColorParams.TryGetRenderMaterial("Nesting.MaterialBlockCollisionBorder." + materialDescriptorInstance.MaterialDescriptor, ref orbitRenderMaterial)
                               || ColorParams.TryGetRenderMaterial("Nesting.MaterialBlockCollisionBorder." + materialDescriptorInstance.MaterialType, ref orbitRenderMaterial)
                                || ColorParams.TryGetRenderMaterial("Nesting.MaterialBlockCollisionBorder", ref orbitRenderMaterial))
                            {
                                collisionObject.Opacity = orbitRenderMaterial.ColorDiffuse.A / (double)byte.MaxValue;
                            }

                            collisionObject.NameShort = "NestingCollider_CollisionBorder";

                            double materialAlpha = materialDescriptorInstance.GetNestingParamOrDefault(NestingParam.MaterialBlockCollisionBorderOpacity);

                            if (materialAlpha > 0 && materialAlpha < double.MaxValue)
                            {
                                collisionObject.Opacity = materialAlpha;
                            }

                      
                            collisionObject.RenderDepthOffset = ApplicationSettings.NestingRenderDepthOffsetNestingCollisionObject;
                            collisionObject.RenderMaterial = orbitRenderMaterial;
                            collisionObject.FlatShadingOnly = true;
                            collisionObject.FlatShadingOnlyParameter = ViewerObject.FlatShadingParameter.FlatShadingFlippedInsideOutFacing;
                            // NestingAlwaysHideGeneratedCollisionBorder keeps the border out of
                            // the viewer and invisible, but it is still added to the collision
                            // list.
                            collisionObject.IsAddedToViewer = !ApplicationSettings.NestingAlwaysHideGeneratedCollisionBorder;
                            collisionObject.IsMouseCollider = MouseColliderState.None;
                            // Disposal has to come after both SetMeshFrom and the render material
                            // read above.
                            collisionOrbit.Dispose();

                            collisionObject.Visible = _OrbitColliderVisible && !ApplicationSettings.NestingAlwaysHideGeneratedCollisionBorder;
                            collisionObject.InitMeshAccelerators();

                            if (m_CollisionObjects == null)
                                m_CollisionObjects = new List<NestingCollisionObject>();
                            m_CollisionObjects.Add(collisionObject);
                            collisionObject.SetMeshData_Int("NestingCollisionObjectType", (int)NestingCollisionObject.CollisionObjectType.CollisionBorder);
                            if (_CollisionObjectsMerged != null)
                            {
                                _CollisionObjectsMerged.Dispose();
                                _CollisionObjectsMerged = null;
                            }
                        }
                    }


                    // Any previous snap target is disposed on every descriptor-backed reload,
                    // including when no new one is created below.
                    if (m_SnapCollisionBorderTarget != null)
                    {
                        m_SnapCollisionBorderTarget.Dispose();
                        m_SnapCollisionBorderTarget = null;
                    }

                    // Snap targets are prepared only when snap reconstruction is possible for this
                    // blank and preform placement is not in use. Otherwise the stamp-out targets
                    // are disposed in the else branch.
                    if (NestingSnapReconstructionEnabledPossibleAtAllForThisBlank && PreformPlacementUsed == false)
                    {
                        // A blank collision of its own is built only when no orbit-type collider
                        // was loaded, or when the "in any case" setting forces it.
                        if (machineOrbitColliderLoaded == false || ApplicationSettings.NestingSnapReconstructionAlwaysCreateBlankCollisionCreateOwnInAnyCase)
                        {
                            if (ApplicationSettings.NestingSnapReconstructionAlwaysCreateBlankCollision && m_MaterialBlock != null && materialDescriptorInstance != null)
                            {
                                // When the "but not for support holder area" setting is on, blanks
                                // that have a support holder area get no generated snap target.
                                if (ApplicationSettings.NestingSnapReconstructionAlwaysCreateBlankCollisionButNotForSupportHolderAreaCases == false 
                                    || m_MaterialBlockSupportHolderArea == null)
                                {
                                    // Any exception while building the snap target is reported,
                                    // with true passed to the handler, and the reload continues.
                                    try
                                    {
                                        m_SnapCollisionBorderTarget = GreenBody.CreateArbitraryBorderCollider(Scene, m_MaterialBlock, ApplicationSettings.NestingSnapReconstructionCreateBlankCollisionSizeInside,
                                                                                    ApplicationSettings.NestingSnapReconstructionCreateBlankCollisionSizeOutside, false);
                                        if (m_SnapCollisionBorderTarget != null)
                                        {
                                            m_SnapCollisionBorderTarget.NameShort = "SnapCollisionBorderTarget";
                                            // The snap target is a derived helper, so it is
                                            // excluded from serialization.
                                            m_SnapCollisionBorderTarget.SerializationDisabled = true;
                                            // The snap target is shown in the viewer only when the
                                            // "show" setting is enabled; otherwise it is not added
                                            // to the viewer.
                                            if (ApplicationSettings.NestingSnapReconstructionAlwaysCreateBlankCollisionCreateOwnInAnyCaseShow)
                                            {
                                                m_SnapCollisionBorderTarget.IsAddedToViewer = true;
                                                m_SnapCollisionBorderTarget.Visible = true;
                                            }
                                            else
                                                m_SnapCollisionBorderTarget.IsAddedToViewer = false;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        ErrorReporting.HandleException(ex, true);
                                    }
                                }
                            }
                        }

                        // Stamp-outs are extracted from the block using the top plane normal. Each
                        // one is then hidden, made non-clickable and excluded from serialization,
                        // because they serve only as snapping targets.
                        m_StampOutSnappingTargets = GreenBody.ExtractStampOuts(Scene, m_MaterialBlock, MaterialBlockTopPlane.Normal);
                        foreach (var stampOut in m_StampOutSnappingTargets)
                        {
                            stampOut.IsMouseCollider = MouseColliderState.None;
                            stampOut.Visible = false;
                            stampOut.SerializationDisabled = true;
                        }
                    }
                    else
                    {
                        // When snapping does not apply, existing stamp-out targets are disposed
                        // and the field is nulled.
                        if (m_StampOutSnappingTargets != null)
                        {
                            foreach (var stampOut in m_StampOutSnappingTargets)
                            {
                                stampOut.Dispose();
                            }
                            m_StampOutSnappingTargets = null;
                        }
                    }

                    // In premill abutment mode, a box collider marks the usable height limit below
                    // the top of the block.
                    if (InPremillAbutmentMode && base.CurrentMachineDescriptor != null && m_MaterialBlock != null)
                    {
                        // Machine descriptor values are the defaults. Descriptor values replace
                        // them only when present and when PremillAbutmentType is not 0, with null
                        // counted as 0.
                        double premillAbutments_UsableHeightLimitFromTop = base.CurrentMachineDescriptor.PremillAbutments_UsableHeightLimitFromTop;
                        double premillAbutments_UsableHeightLimitColliderHeight = base.CurrentMachineDescriptor.PremillAbutments_UsableHeightLimitColliderHeight;
                        if (materialDescriptorInstance.PremillAbutments_UsableHeightLimitFromTop.HasValue
                            && (materialDescriptorInstance.PremillAbutmentType ?? 0) != 0/* normal */)
                            premillAbutments_UsableHeightLimitFromTop = materialDescriptorInstance.PremillAbutments_UsableHeightLimitFromTop.Value;
                        if (materialDescriptorInstance.PremillAbutments_UsableHeightLimitColliderHeight.HasValue
                            && (materialDescriptorInstance.PremillAbutmentType ?? 0) != 0/* normal */)
                            premillAbutments_UsableHeightLimitColliderHeight = materialDescriptorInstance.PremillAbutments_UsableHeightLimitColliderHeight.Value;

                        // Both limits must be real, positive numbers; otherwise no height collider
                        // is created.
                        if (!double.IsNaN(premillAbutments_UsableHeightLimitFromTop) && premillAbutments_UsableHeightLimitFromTop > 0
                            && !double.IsNaN(premillAbutments_UsableHeightLimitColliderHeight) && premillAbutments_UsableHeightLimitColliderHeight > 0)
                        {


                            // The bounding box supplies the in-plane size of the collider box
                            // built below.
                            ABox3 b = m_MaterialBlock.BoundingBox;
                            // The box center is found by projecting the block location onto the
                            // top plane and moving it down by limitFromTop minus half the collider
                            // height. With a limit of 15 and a height of 4, the center is 13 below
                            // the top, and the box spans 11 to 15 below the top.
                            Vec3 myNew = (_MaterialBlockTopPlane.projectPoint(m_MaterialBlock.Location));
                            myNew -= _MaterialBlockTopPlane.Normal * (premillAbutments_UsableHeightLimitFromTop - premillAbutments_UsableHeightLimitColliderHeight*0.5);

                            // When a support holder area exists, the reference plane becomes the
                            // holder area's bounding-box center shifted against the top normal by
                            // half its MachineAxisZ extent, and the same offset is then applied
                            // from there.
                            if (m_MaterialBlockSupportHolderArea != null && m_MaterialBlockSupportHolderArea.TriangleCount > 0)
                            {
                                CPlane supportHolderAreaPlane = new CPlane(MachineAxisZ, m_MaterialBlockSupportHolderArea.BoundingBox.Center - _MaterialBlockTopPlane.Normal * Math.Abs(m_MaterialBlockSupportHolderArea.BoundingBox.Extends.Dot(MachineAxisZ) * 0.5));
                                myNew = supportHolderAreaPlane.projectPoint(m_MaterialBlock.Location);
                                myNew -= _MaterialBlockTopPlane.Normal * (premillAbutments_UsableHeightLimitFromTop - premillAbutments_UsableHeightLimitColliderHeight * 0.5);
                            }

                            // The in-plane half sizes are the block's extents projected onto the
                            // top plane's basis vectors, halved, so a 98 extent gives 49. The half
                            // size along the normal is half the collider height.
                            OBox3 v = new OBox3(myNew, _MaterialBlockTopPlane.BasisVector0 * _MaterialBlockTopPlane.BasisVector0.Dot(b.Extends) * 0.5,
                                _MaterialBlockTopPlane.BasisVector1 * _MaterialBlockTopPlane.BasisVector1.Dot(b.Extends) * 0.5,
                                _MaterialBlockTopPlane.Normal * premillAbutments_UsableHeightLimitColliderHeight * 0.5);

                            // The box is intersected with the material block, which limits the
                            // collider to material that actually exists. An empty intersection
                            // yields no collider.
                            ViewerObject obstructionTarget = MeshFactoryDotNet.CreateBox(Scene, v);
                            MeshFactoryDotNet.BooleanOperationOnMesh(BooleanOperationType.Intersection, obstructionTarget, this.MaterialBlock);

                            if (obstructionTarget != null && obstructionTarget.TriangleCount > 0)
                            {
                                NestingCollisionObject collisionObject = new NestingCollisionObject(this);
                                collisionObject.SetMeshFrom(obstructionTarget);

                                // The opacity starts from the collision border opacity parameter.
                                // The color lookup overload can then replace it through ref, and
                                // the empty body means the lookup is used only for those side
                                // effects.
                                double baseColliderAlpha = materialDescriptorInstance.GetNestingParamOrDefault(NestingParam.MaterialBlockCollisionBorderOpacity);

                                var materialAlpha = baseColliderAlpha;

                                var orbitRenderMaterial = obstructionTarget.RenderMaterial;
                                if (ColorParams.TryGetRenderMaterial("Nesting.PremillAbutmentsUsableHeightLimitCollider." + materialDescriptorInstance.MaterialDescriptor, ref orbitRenderMaterial, ref materialAlpha)
                                   || ColorParams.TryGetRenderMaterial("Nesting.PremillAbutmentsUsableHeightLimitCollider." + materialDescriptorInstance.MaterialType, ref orbitRenderMaterial, ref materialAlpha)
                                    || ColorParams.TryGetRenderMaterial("Nesting.PremillAbutmentsUsableHeightLimitCollider", ref orbitRenderMaterial, ref materialAlpha))
                                { }

                                // The same open-interval check as elsewhere applies, so a lookup
                                // result of 0 or double.MaxValue leaves the default opacity.
                                if (materialAlpha > 0 && materialAlpha < double.MaxValue)
                                {
                                    collisionObject.Opacity = materialAlpha;
                                }

                                collisionObject.NameShort = "NestingCollider_ColliderBox";
                     
                                collisionObject.RenderDepthOffset = ApplicationSettings.NestingRenderDepthOffsetNestingCollisionObject;

                                collisionObject.RenderMaterial = orbitRenderMaterial;
                                collisionObject.FlatShadingOnly = true;
                                collisionObject.FlatShadingOnlyParameter = ViewerObject.FlatShadingParameter.FlatShadingFlippedInsideOutFacing;
                                // Backface culling is enabled only on this collider; none of the
                                // other colliders in this method set it.
                                collisionObject.TriangleBackfaceCulling = true;

                                // The height collider is shown in the viewer only when
                                // NestingPremillShowUsableHeightCollider is set, but it always
                                // takes part in collision checks.
                                collisionObject.IsAddedToViewer = ApplicationSettings.NestingPremillShowUsableHeightCollider;
                                collisionObject.IsMouseCollider = MouseColliderState.None;

                                // The intermediate box exists only to supply the mesh, so it is
                                // hidden here and disposed below.
                                obstructionTarget.IsAddedToViewer = false;
                                obstructionTarget.Visible = false;

                                collisionObject.Visible = _OrbitColliderVisible;
                                collisionObject.InitMeshAccelerators();

                                if (m_CollisionObjects == null)
                                    m_CollisionObjects = new List<NestingCollisionObject>();
                                m_CollisionObjects.Add(collisionObject);
                                collisionObject.SetMeshData_Int("NestingCollisionObjectType", (int)NestingCollisionObject.CollisionObjectType.UsableHeightLimitCollider);
                                if (_CollisionObjectsMerged != null)
                                {
                                    _CollisionObjectsMerged.Dispose();
                                    _CollisionObjectsMerged = null;
                                }
                            }
                            // The intermediate box is disposed whether or not a collider was made
                            // from it.
                            if (obstructionTarget != null)
                                obstructionTarget.Dispose();
                        }
                    }


                }


                // This step runs for any material block, even one without a descriptor, whenever
                // the block has a non-empty support holder area.
                if (m_MaterialBlockSupportHolderArea != null && m_MaterialBlockSupportHolderArea.TriangleCount > 0)
                {
                    // The application setting is the default, and a descriptor's
                    // IsSupportHolderACollider overrides it when a descriptor exists.
                    bool supportHolderAreaIssCollider = ApplicationSettings.NestingSupportHolderAreaIsCollider;
                    if (materialDescriptorInstance != null)
                    {
                        supportHolderAreaIssCollider = materialDescriptorInstance.IsSupportHolderACollider;
                    }
                    if (supportHolderAreaIssCollider)
                    {
                        if (m_CollisionObjects == null)
                            m_CollisionObjects = new List<NestingCollisionObject>();

                        NestingCollisionObject collisionObject = new NestingCollisionObject(this);
                        // Unlike the other colliders, this one is given no render material,
                        // opacity, visibility or accelerator setup; it only copies the holder mesh
                        // and is added to the list.
                        collisionObject.SetMeshFrom(m_MaterialBlockSupportHolderArea);

                        collisionObject.NameShort = "NestingCollider_MaterialBlockSupportHolderArea";

                        m_CollisionObjects.Add(collisionObject);
                        collisionObject.SetMeshData_Int("NestingCollisionObjectType", (int)NestingCollisionObject.CollisionObjectType.MaterialBlockHolderArea);
                        if (_CollisionObjectsMerged != null)
                        {
                            _CollisionObjectsMerged.Dispose();
                            _CollisionObjectsMerged = null;
                        }
                    }
                }

            }

            // These final steps are reached unless one of the early returns above was taken.
            UpdateVisualizers();

            // A redraw is forced so the rebuilt colliders appear immediately.
            Scene.EnforceDrawNow();

            // Subscribers are notified with this nesting once the reload is complete.
            if (OnNestingReloadedColliders != null)
                OnNestingReloadedColliders.Invoke(this);
        }

        /// <summary>
        /// A left click on an active transponder asks whether to destroy it. A left click on a
        /// destroyed one asks whether to reactivate it, at most until the user declines once.
        /// </summary>
        void _TransponderCollider_OnMouseUpObject(ViewerMouseEventArgs argsMayBeNull)
        {
            // Clicks without event args and clicks with any button other than the left one are
            // ignored.
            if (argsMayBeNull == null || argsMayBeNull.Button != System.Windows.Forms.MouseButtons.Left)
                return;
            if (TransponderColliderActive == false)
            {
                // Once reactivation has been declined or the transponder has been destroyed, later
                // clicks on a destroyed transponder return silently.
                if (_TransponderColliderActiveDisallowReactivation)
                    return;

                if (MessageBoxResult.Yes == SolverenMessageBox.Show(ConfigBase.Translation["Nesting.MaterialBlockTransponderReactivateQuestion"], ConfigBase.Translation["Nesting"], MessageBoxButton.YesNo))
                {
                    TransponderColliderActive = true;
                    return;
                }

                // Declining reactivation sets the flag, so the question is never asked again for
                // this nesting.
                _TransponderColliderActiveDisallowReactivation = true;
                return;
            }

            // Only Yes destroys the transponder, while No and Cancel leave it active. Destroying
            // also blocks reactivation, so a destroyed transponder never offers to come back.
            if (MessageBoxResult.Yes == SolverenMessageBox.Show(ConfigBase.Translation["Nesting.MaterialBlockTransponderDestroyQuestion"], ConfigBase.Translation["Nesting"], MessageBoxButton.YesNoCancel))
            {
                TransponderColliderActive = false;
                _TransponderColliderActiveDisallowReactivation = true;
            }


        }

        /// <summary>
        /// With NestingCryptoExtensionForConfidentialFilesOnly on and isConfidential false, the
        /// crypto extension is skipped. The method then returns the configured queue extension, or
        /// ".nest" when that is null or empty.
        /// </summary>
        public static string DefaultNestingQueueFileNameExtension(bool isConfidential)
        {
         
            // The crypto extension is used for every file when the confidential-only setting is
            // off, and only for confidential ones when it is on. In both cases it must be
            // non-empty.
            if(isConfidential || ApplicationSettings.NestingCryptoExtensionForConfidentialFilesOnly == false)
            {
                if (string.IsNullOrEmpty(ApplicationSettings.NestingCryptoExtension) == false)
                    return ApplicationSettings.NestingCryptoExtension;
            }
            
            if(ApplicationSettings.NestingDefaultQueueFileNameExtension != null && ApplicationSettings.NestingDefaultQueueFileNameExtension != "")
                return ApplicationSettings.NestingDefaultQueueFileNameExtension;
            else
                return ".nest";
        }
        /// <summary>
        /// A nesting counts as confidential if any of these is confidential: its material block,
        /// the block before the first stamp-out, a reconstruction or a stabilizer. Reconstructions
        /// and Stabilizers must not be null, because Any throws on a null source.
        /// </summary>
        public bool IsConfidential
        {
            get
            {
                if (this.MaterialBlock != null && this.MaterialBlock.IsConfidential)
                    return true;
                if(MaterialBlockBeforeFirstStampOut != null && MaterialBlockBeforeFirstStampOut.IsConfidential)
                    return true;
                if (this.Reconstructions.Any(r => r.IsConfidential))
                    return true;
                if (this.Stabilizers.Any(r => r.IsConfidential))
                    return true;
                return false;
            }
        }

        /// <summary>
        /// This uses the same decision as the queue extension, except that the fallback comes from
        /// the material block extension setting before ".nest".
        /// </summary>
        public static string DefaultMaterialBlockFileNameExtension(bool confidentialMaterial)
        {

            if (confidentialMaterial || ApplicationSettings.NestingCryptoExtensionForConfidentialFilesOnly == false)
            {
                if (string.IsNullOrEmpty(ApplicationSettings.NestingCryptoExtension) == false)
                    return ApplicationSettings.NestingCryptoExtension;
            }

            if (ApplicationSettings.NestingDefaultMaterialBlockFileNameExtension != null && ApplicationSettings.NestingDefaultMaterialBlockFileNameExtension != "")
                return ApplicationSettings.NestingDefaultMaterialBlockFileNameExtension;
            else
                return ".nest";
        }

        /// <summary>
        /// The result is a file dialog filter of description|pattern pairs joined by '|'. The
        /// crypto entry is appended for every customer id except 2, whose filter offers only the
        /// .zzn pattern.
        /// </summary>
        public static string MaterialBlockFileNameExtensionFilter
        {
            get
            {
                // The crypto entry begins with '|' so that it can be appended directly after the
                // last pair of any filter below.
                string eNestExt = "";
                if (string.IsNullOrEmpty(ApplicationSettings.NestingCryptoExtension) == false)
                    eNestExt = "|NestE (" + ApplicationSettings.NestingCryptoExtension + ")|*" + ApplicationSettings.NestingCryptoExtension;


                // Customer id 0 also lists .zzn files, and customer id 1 lists the
                // STL-plus-metadata XML pair first. With a dialog's default filter index of 1,
                // that first pair is what is preselected.
                if (Viewer.CustomerID == 2)
                    return "RaltetoNesting (.zzn)|*.zzn";
                else if (Viewer.CustomerID == 0)
                    return ".obj|*.obj|Nest (.nest)|*.nest|RaltetoNesting (.zzn)|*.zzn|.stl|*.stl|.off|*.off|.eoff|*.eoff|SeparateSTLFiles (*.stlSeparate)|*.stlSeparate|SeparateSTLFilesAndMetaData (*.stl+*.dentalNestingXML)|*.dentalNestingXML" + eNestExt;
                else if (Viewer.CustomerID == 1)
                {
                    return "SeparateSTLFilesAndMetaData (*.stl+*.dentalNestingXML)|*.dentalNestingXML|SeparateSTLFiles (*.stlSeparate)|*.stlSeparate|.obj|*.obj|.stl|*.stl|.off|*.off|.eoff|*.eoff" + eNestExt;
                }
                else
                    return ".obj|*.obj|Nest (.nest)|*.nest|.stl|*.stl|.off|*.off|.eoff|*.eoff|SeparateSTLFiles (*.stlSeparate)|*.stlSeparate|SeparateSTLFilesAndMetaData (*.stl+*.dentalNestingXML)|*.dentalNestingXML" + eNestExt;
            }
          
        }

        /// <summary>
        /// A new list is built on each call, holding the simulation object first and then the CNC
        /// file object, with 0 to 2 entries. Changing the list does not change the nesting.
        /// </summary>
        public List<ViewerObject> ToolPathObjects
        {
            get
            {
                List<ViewerObject> result = new List<ViewerObject>();
                if (CNCFileSimulationObject != null)
                    result.Add(CNCFileSimulationObject);

                if (this.CNCFileObject != null)
                    result.Add(this.CNCFileObject);
                return result;
            }
        }

        /// <summary>
        /// This only assigns null to the name and both objects; anything further depends on those
        /// property setters.
        /// </summary>
        public void CNCFileSimulationObjectsDeleteAndCleanup()
        {
            CNCFileObjectName = null;
            CNCFileObject = null;
            CNCFileSimulationObject = null;
        }


        /// <summary>
        /// This returns a fresh list with at most the simulation object and never includes the CNC
        /// file object, unlike ToolPathObjects.
        /// </summary>
        public List<ViewerObject> CNCFileSimulationObjects
        {
            get
            {
                List<ViewerObject> result = new List<ViewerObject>();
                if (CNCFileSimulationObject != null)
                    result.Add(CNCFileSimulationObject);

                return result;
            }
        }

    }
}
