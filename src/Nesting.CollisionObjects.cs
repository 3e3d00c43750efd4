/*
 * Rebuilds the collision meshes around the current material block, so that placed parts are
 * checked against machine borders, holders, the transponder, a generated border zone and the
 * support-holder area. ReloadCollisionObjects unloads the old set and resolves each configured
 * collider file to a full path. It then builds a NestingCollisionObject for it, tags it with a
 * NestingCollisionObjectType, appends it to m_CollisionObjects and discards the cached merged
 * collider. The same reload also rebuilds the snap-border target and the stamp-out snapping
 * targets, then refreshes visualizers, forces a redraw and raises OnNestingReloadedColliders. A
 * mouse handler on the transponder collider toggles its active state through yes/no dialogs.
 * Static helpers choose file extensions and dialog filters from the application settings, and
 * small properties gather CNC objects and confidentiality.
 */
namespace DentalNesting
{
   using GalaSoft.MvvmLight;
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using System.Linq.Expressions;
   using System.Windows;
   using System.Xml.Serialization;
   using DentalBaseDotNet;
   using DentalConfig;
   using DentalData;
   using GalaSoft.MvvmLight.Messaging;
   using Microsoft.Win32;

   /// <summary>Nesting</summary>
   public partial class Nesting : IDisposable
   {

      /// <summary>
      /// Rebuilds every collider from scratch. The flag lets a caller do this even for a temporary
      /// hidden nesting; without it such a nesting returns at once, with nothing unloaded and no
      /// event raised.
      /// </summary>
      public void ReloadCollisionObjects(bool forceEvenForTemporaryOrHiddenNesting = false)
      {
         if (IsTemporaryHiddenNesting && !forceEvenForTemporaryOrHiddenNesting)
         {
            return;
         }

         // Called before anything is built, because every branch below only appends to
         // m_CollisionObjects and never removes entries.
         UnloadCollisionObjects();

         // The force flag is passed on, so the orbit decorator follows the same temporary/hidden
         // rule as the colliders.
         UpdateMachineOrbitDecorator(forceEvenForTemporaryOrHiddenNesting);

         // With no material block, only the unload above happens before the visualizers are
         // refreshed and the event is raised.
         if (m_MaterialBlock != null)
         {
            // Each plane sits half the block's extent along the machine Z axis away from the
            // bounding-box centre; the top plane faces +Z and the bottom plane faces -Z. Example:
            // centre z = 10 and Z extent 20 give a top plane at z = 20 and a bottom plane at z =
            // 0. Math.Abs keeps the offset positive whatever the sign of the dot product.
            _MaterialBlockTopPlane = new CPlane(MachineAxisZ, m_MaterialBlock.BoundingBox.Center + MachineAxisZ * Math.Abs(m_MaterialBlock.BoundingBox.Extends.Dot(MachineAxisZ) * 0.5));
            _MaterialBlockBottomPlane = new CPlane(-MachineAxisZ, m_MaterialBlock.BoundingBox.Center - MachineAxisZ * Math.Abs(m_MaterialBlock.BoundingBox.Extends.Dot(-MachineAxisZ) * 0.5));

            // Every collider below needs the material descriptor. Without one, only the
            // support-holder area further down can still become a collider.
            var mtd = m_MaterialBlock.MaterialDescriptorInstance;

            if (mtd != null)
            {
               // This return leaves the whole method. UpdateVisualizers, the forced redraw and
               // OnNestingReloadedColliders are skipped too, and the support-holder area collider
               // is not built.
               if (mtd.GeometryType == MaterialBlockGeometryType.MultiPreform && ReconstructionCount == 0 && !InPremillAbutmentMode)
               {
                  // Prevent from visualizing anything in an empty multipreform, but we still need
                  // the holder in viewer. So do nothing, but be carefull at creating others holder colliders!
                  return;
               }

               // use our own collider
               var collisionBorderFile = mtd.MachineCollisionBorder;

               // When the material names no border file, the machine descriptor supplies one. In
               // premill abutment mode that is its premill border; otherwise it is its normal
               // collision border. Without a machine descriptor the file stays null and no orbit
               // border is built.
               if (collisionBorderFile == null)
               {
                  if (CurrentMachineDescriptor != null)
                  {
                     if (InPremillAbutmentMode)
                     {
                        if (mtd.PremillAbutmentType is null or 0 || mtd.MachineCollisionBorder == null)
                        {
                           collisionBorderFile = CurrentMachineDescriptor.PremillCollisionBorder;
                        }
                     }
                     else
                     {
                        collisionBorderFile = CurrentMachineDescriptor.CollisionBorder;
                     }
                  }
               }

               // Set by every branch that builds an orbit-type collider (machine border,
               // multi-preform holder, ColliderOrbit, generated border). It later decides whether
               // a separate snap collision target is needed.
               var createdColliderForOrbit = false;

               if (!string.IsNullOrEmpty(collisionBorderFile))
               {
                  // The resolver takes the path by ref and rewrites it to a full configuration
                  // path. If it returns false, this branch builds nothing and reports nothing.
                  string f = collisionBorderFile;
                  if (MaterialBlockTypeProvider.ResolveFullConfigurationPathOfFile(ref f, CurrentMachineDescriptor, mtd))
                  {
                     NestingCollisionObject collisionBorderObj = new NestingCollisionObject(this, f);
                     RenderMaterial rm = RenderMaterial.Default;
                     collisionBorderObj.IsAddedToViewer = true;
                     collisionBorderObj.IsMouseCollider = MouseColliderState.NONE;
                     collisionBorderObj.RenderDepthOffset = DentalData.Config.ApplicationSettings.NestingRenderDepthOffsetOrbitCollisionBorder;
                     collisionBorderObj.NameShort = "NestingCollider_OrbitCollisionBorder";

                     // The material-specific colour key is tried first, then the generic one. The
                     // collider's opacity comes from the diffuse alpha, for example alpha 128
                     // gives 128 / 255 ≈ 0.50. If neither key exists, rm stays
                     // RenderMaterial.Default and opacity is not set here.
                     if (DentalData.Config.ColorParams.TryGetRenderMaterial("Nesting.MachineOrbitCollider" + mtd.MaterialDescriptor, ref rm) ||
                         DentalData.Config.ColorParams.TryGetRenderMaterial("Nesting.MachineOrbitCollider", ref rm))
                     {
                        collisionBorderObj.Opacity = (double)rm.ColorDiffuse.A / 255;
                     }

                     // A per-material nesting parameter overrides the colour-derived opacity, but
                     // only inside the open range (0, double.MaxValue). Zero, negative or MaxValue
                     // leave the earlier opacity in place.
                     var opacity = mtd.GetNestingParamOrDefault(NestingParam.MachineOrbitColliderOpacity);

                     if (opacity > 0 && opacity < double.MaxValue)
                     {
                        collisionBorderObj.Opacity = opacity;
                     }

                     createdColliderForOrbit = true;
                     collisionBorderObj.RenderMaterial = rm;
                     collisionBorderObj.FlatShadingOnly = true;
                     collisionBorderObj.FlatShadingOnlyParameter = 1;
                     collisionBorderObj.Visible = _OrbitColliderVisible;
                     // Accelerators are built after the mesh and display settings are final and
                     // before the object joins the collision list.
                     collisionBorderObj.InitMeshAccelerators();
                     if (m_CollisionObjects == null)
                     {
                        m_CollisionObjects = new List<NestingCollisionObject>();
                     }
                     m_CollisionObjects.Add(collisionBorderObj);

                     // The type tag is stored in the mesh data, so code that only sees a collider
                     // or the merged mesh can still tell what kind of collider it is.
                     collisionBorderObj.SetMeshData_Int("NestingCollisionObjectType", (int)NestingCollisionObjectType.MaterialBlockOrbitCollisionBorder);

                     // Disposing and clearing the cached merged collider whenever the list grows
                     // keeps it from standing for an older set of colliders.
                     if (_CollisionObjectsMerged != null)
                     {
                        // must update
                        _CollisionObjectsMerged.Dispose();
                        _CollisionObjectsMerged = null;
                     }

                     // The material's own render effect is preferred over the application default.
                     // No effect is applied for temporary hidden nestings, when render effects are
                     // unsupported, or when both sources are empty.
                     if (NestingRenderEffectsSupported && !IsTemporaryHiddenNesting)
                     {
                        var renderEffect = mtd.ColliderRenderEffect ?? DentalData.Config.ApplicationSettings.NestingRenderEffectCollider;

                        if (!string.IsNullOrEmpty(renderEffect))
                        {
                           collisionBorderObj.SetRenderEffect(renderEffect);
                        }
                     }
                  }
               }

               // The transponder collider is built whether the transponder is active or destroyed;
               // only its colour key, mouse state and list membership depend on
               // _TransponderColliderActive.
               if (mtd.TransponderCollider != null && mtd.TransponderCollider != "")
               {
                  string f = mtd.TransponderCollider;

                  if (MaterialBlockTypeProvider.ResolveFullConfigurationPathOfFile(ref f, CurrentMachineDescriptor, mtd))
                  {
                     NestingCollisionObject transponderCollider = new NestingCollisionObject(this, f);

                     RenderMaterial rm = RenderMaterial.Default;
                     transponderCollider.IsAddedToViewer = true;
                     transponderCollider.IsMouseCollider = MouseColliderState.NONE;
                     transponderCollider.NameShort = "NestingCollider_Transponder";

                     // The same key selects both the render material and the translated display
                     // name below.
                     var tckey = _TransponderColliderActive ? "Nesting.MaterialBlockTransponderActive" : "Nesting.MaterialBlockTransponderDestroyed";

                     if (DentalData.Config.ColorParams.TryGetRenderMaterial(tckey, ref rm))
                     {
                        // Opacity follows the alpha of the looked-up colour. If the key is
                        // missing, the default material and opacity stay.
                        transponderCollider.Opacity = (double)rm.ColorDiffuse.A / 255;
                     }

                     transponderCollider.Visible = true;
                     transponderCollider.RenderMaterial = rm;
                     transponderCollider.RenderDepthOffset = DentalData.Config.ApplicationSettings.NestingRenderDepthOffsetNestingCollisionObject;
                     transponderCollider.FlatShadingOnly = true;
                     transponderCollider.FlatShadingOnlyParameter = 1;

                     // The field holds the transponder collider in both states. That lets the
                     // click handler react even when it is not part of the collision list.
                     _TransponderCollider = transponderCollider;

                     // Active gives VIRTUAL_COLLIDER and destroyed gives REAL_COLLIDER; this
                     // replaces the NONE set a few lines above.
                     _TransponderCollider.IsMouseCollider = _TransponderColliderActive ? MouseColliderState.VIRTUAL_COLLIDER : MouseColliderState.REAL_COLLIDER;

                     _TransponderCollider.NameShort = _TransponderColliderActive ? ConfigBase.Translation[tckey] : ConfigBase.Translation[tckey];

                     // Clicking the transponder runs _TransponderCollider_OnMouseUpObject, which
                     // asks whether to destroy or reactivate it.
                     _TransponderCollider.OnMouseUpObject += _TransponderCollider_OnMouseUpObject;

                     transponderCollider.InitMeshAccelerators();

                     // Only an active transponder joins m_CollisionObjects, so only then does it
                     // take part in collision checks through the list.
                     if (_TransponderColliderActive)
                     {
                        if (m_CollisionObjects == null)
                        {
                           m_CollisionObjects = new List<NestingCollisionObject>();
                        }



                        transponderCollider.SetMeshData_Int("NestingCollisionObjectType", (int)NestingCollisionObjectType.MaterialBlockTransponderCollider);

                        m_CollisionObjects.Add(transponderCollider);

                        if (_CollisionObjectsMerged != null)
                        {
                           // must update
                           _CollisionObjectsMerged.Dispose();
                           _CollisionObjectsMerged = null;
                        }
                     }
                  }
               }

               #region MultiPreform geometry

               // Each multi-preform with a holder file gets its own collider. A holder path that
               // cannot be resolved is reported without stopping the loop, and entries with an
               // empty file name are skipped silently.
               var multiPreforms = MaterialBlockMultiPreforms;

               if (multiPreforms != null && multiPreforms.Count > 0)
               {
                  foreach (var multiPreform in multiPreforms)
                  {
                     string orbitCollider = multiPreform.BlankHolderFile;
                     if (!string.IsNullOrEmpty(orbitCollider))
                     {
                        if (MaterialBlockTypeProvider.ResolveFullConfigurationPathOfFile(ref orbitCollider, CurrentMachineDescriptor, mtd))
                        {
                           NestingCollisionObject collisionBorderObj = new NestingCollisionObject(this, orbitCollider);
                           RenderMaterial rm = RenderMaterial.Default;
                           collisionBorderObj.IsAddedToViewer = true;
                           collisionBorderObj.IsMouseCollider = MouseColliderState.NONE;

                           // Colour lookup falls back from the descriptor-specific key to the
                           // material-type key to the generic key; the first hit wins.
                           if (DentalData.Config.ColorParams.TryGetRenderMaterial("Nesting.MaterialBlockColliderOrbit" + "." + mtd.MaterialDescriptor, ref rm) ||
                               DentalData.Config.ColorParams.TryGetRenderMaterial("Nesting.MaterialBlockColliderOrbit" + "." + mtd.MaterialType, ref rm) ||
                               DentalData.Config.ColorParams.TryGetRenderMaterial("Nesting.MaterialBlockColliderOrbit", ref rm))
                           {
                              collisionBorderObj.Opacity = (double)rm.ColorDiffuse.A / 255;
                           }

                           // Same open-range override rule as above, but read from the
                           // material-block orbit opacity parameter.
                           var opacity = mtd.GetNestingParamOrDefault(NestingParam.MaterialBlockColliderOrbitOpacity);

                           if (opacity > 0 && opacity < double.MaxValue)
                           {
                              collisionBorderObj.Opacity = opacity;
                           }


                           collisionBorderObj.NameShort = "NestingCollider_MultiPreform";
                           collisionBorderObj.Visible = _OrbitColliderVisible;

                           collisionBorderObj.RenderMaterial = rm;
                           collisionBorderObj.RenderDepthOffset = DentalData.Config.ApplicationSettings.NestingRenderDepthOffsetNestingCollisionObject;
                           collisionBorderObj.FlatShadingOnly = true;
                           collisionBorderObj.FlatShadingOnlyParameter = 1;

                           createdColliderForOrbit = true;

                           collisionBorderObj.InitMeshAccelerators();
                           if (m_CollisionObjects == null)
                           {
                              m_CollisionObjects = new List<NestingCollisionObject>();
                           }
                           m_CollisionObjects.Add(collisionBorderObj);

                           collisionBorderObj.SetMeshData_Int("NestingCollisionObjectType", (int)NestingCollisionObjectType.MaterialBlockMultiPreformCollider);

                           if (_CollisionObjectsMerged != null)
                           {
                              // must update
                              _CollisionObjectsMerged.Dispose();
                              _CollisionObjectsMerged = null;
                           }

                           if (NestingRenderEffectsSupported && !IsTemporaryHiddenNesting)
                           {
                              var renderEffect = mtd.ColliderRenderEffect ?? DentalData.Config.ApplicationSettings.NestingRenderEffectCollider;

                              if (!string.IsNullOrEmpty(renderEffect))
                              {
                                 collisionBorderObj.SetRenderEffect(renderEffect);
                              }
                           }
                        }
                        else
                        {
                           // The false argument is passed through to the error reporter; the
                           // remaining holders are still processed.
                           ErrorReporting.HandleException(new Exception("MaterialBlockMultiPreform BlankHolderFile missing:" + orbitCollider), false);
                        }
                     }
                  }
               }

               #endregion

               // A single orbit collider file taken from the material descriptor. It uses the same
               // colour keys and opacity parameter as the multi-preform holders, but its own type
               // tag.
               if (mtd.ColliderOrbit != null && mtd.ColliderOrbit != "")
               {

                  string orbitCollider = mtd.ColliderOrbit;
                  if (MaterialBlockTypeProvider.ResolveFullConfigurationPathOfFile(ref orbitCollider, CurrentMachineDescriptor, mtd))
                  {
                     NestingCollisionObject collisionBorderObj = new NestingCollisionObject(this, orbitCollider);
                     RenderMaterial rm = RenderMaterial.Default;
                     collisionBorderObj.IsAddedToViewer = true;
                     collisionBorderObj.IsMouseCollider = MouseColliderState.NONE;

                     if (DentalData.Config.ColorParams.TryGetRenderMaterial("Nesting.MaterialBlockColliderOrbit" + "." + mtd.MaterialDescriptor, ref rm) ||
                         DentalData.Config.ColorParams.TryGetRenderMaterial("Nesting.MaterialBlockColliderOrbit" + "." + mtd.MaterialType, ref rm) ||
                         DentalData.Config.ColorParams.TryGetRenderMaterial("Nesting.MaterialBlockColliderOrbit", ref rm))
                     {
                        collisionBorderObj.Opacity = (double)rm.ColorDiffuse.A / 255;
                     }

                     var opacity = mtd.GetNestingParamOrDefault(NestingParam.MaterialBlockColliderOrbitOpacity);

                     if (opacity > 0 && opacity < double.MaxValue)
                     {
                        collisionBorderObj.Opacity = opacity;
                     }


                     collisionBorderObj.NameShort = "NestingCollider_ColliderOrbit";
                     collisionBorderObj.Visible = _OrbitColliderVisible;

                     collisionBorderObj.RenderMaterial = rm;
                     collisionBorderObj.RenderDepthOffset = DentalData.Config.ApplicationSettings.NestingRenderDepthOffsetNestingCollisionObject;
                     collisionBorderObj.FlatShadingOnly = true;
                     collisionBorderObj.FlatShadingOnlyParameter = 1;

                     createdColliderForOrbit = true;

                     collisionBorderObj.InitMeshAccelerators();
                     if (m_CollisionObjects == null)
                     {
                        m_CollisionObjects = new List<NestingCollisionObject>();
                     }
                     m_CollisionObjects.Add(collisionBorderObj);

                     collisionBorderObj.SetMeshData_Int("NestingCollisionObjectType", (int)NestingCollisionObjectType.MaterialBlockOrbitCollider);

                     if (_CollisionObjectsMerged != null)
                     {
                        // must update
                        _CollisionObjectsMerged.Dispose();
                        _CollisionObjectsMerged = null;
                     }

                     if (NestingRenderEffectsSupported && !IsTemporaryHiddenNesting)
                     {
                        var renderEffect = mtd.ColliderRenderEffect ?? DentalData.Config.ApplicationSettings.NestingRenderEffectCollider;

                        if (!string.IsNullOrEmpty(renderEffect))
                        {
                           collisionBorderObj.SetRenderEffect(renderEffect);
                        }
                     }
                  }
                  else
                  {
                     // Unlike the machine border branch, an unresolvable ColliderOrbit path is
                     // reported.
                     ErrorReporting.HandleException(new Exception("ColliderOrbit missing:" + orbitCollider), false);
                  }

               }

               // A generated border zone is built only when the descriptor's CollisionBorder is a
               // real, non-zero number.
               double collisionBorder = mtd.CollisionBorder;

               if (!double.IsNaN(collisionBorder) && collisionBorder != 0)
               {
                  // not for nesting simulation
                  double blankWidth = mtd.Width;
                  double blankHeight = mtd.Height;

                  ViewerObject collisionObjDummy = null;

                  var collisionBorderDummyCreateIterationsForComplexShapes = 7;

                  // Disks get a cylindrical border with radius half the blank width, so a width of
                  // 98 gives a radius of 49, and the blank height. Every other geometry derives
                  // the border from the block mesh itself. Both calls use 7 iterations.
                  if (mtd.GeometryType == MaterialBlockGeometryType.Disk)
                  {
                     collisionObjDummy = GreenBody.CreateCircularBorderCollider(
                        Scene,
                        blankWidth * 0.5,
                        blankHeight,
                        mtd.CollisionBorder,
                        collisionBorderDummyCreateIterationsForComplexShapes);
                  }
                  else
                  {
                     collisionObjDummy = GreenBody.CreateArbitraryBorderCollider(
                        Scene,
                        m_MaterialBlock,
                        mtd.CollisionBorder,
                        collisionBorderDummyCreateIterationsForComplexShapes);
                  }


                  // A null or triangle-free result adds nothing. Otherwise its mesh is transferred
                  // into a NestingCollisionObject and the temporary object is disposed.
                  if (collisionObjDummy != null && collisionObjDummy.TriangleCount > 0)
                  {
                     createdColliderForOrbit = true;
                     NestingCollisionObject collisionObj = new NestingCollisionObject(this);

                     collisionObj.SetMeshFrom(collisionObjDummy, true, true);

                     // The generated mesh's own material is the starting point, so it is kept when
                     // no colour key matches.
                     RenderMaterial rm = collisionObjDummy.RenderMaterial;

                     if (DentalData.Config.ColorParams.TryGetRenderMaterial("Nesting.MaterialBlockCollisionBorder" + "." + mtd.MaterialDescriptor, ref rm) ||
                         DentalData.Config.ColorParams.TryGetRenderMaterial("Nesting.MaterialBlockCollisionBorder" + "." + mtd.MaterialType, ref rm) ||
                         DentalData.Config.ColorParams.TryGetRenderMaterial("Nesting.MaterialBlockCollisionBorder", ref rm))
                     {
                        collisionObj.Opacity = (double)rm.ColorDiffuse.A / 255;
                     }

                     collisionObj.NameShort = "NestingCollider_CollisionBorder";

                     var opacity = mtd.GetNestingParamOrDefault(NestingParam.MaterialBlockCollisionBorderOpacity);

                     if (opacity > 0 && opacity < double.MaxValue)
                     {
                        collisionObj.Opacity = opacity;
                     }



                     collisionObj.RenderDepthOffset = DentalData.Config.ApplicationSettings.NestingRenderDepthOffsetNestingCollisionObject;
                     collisionObj.RenderMaterial = rm;
                     collisionObj.FlatShadingOnly = true;
                     collisionObj.FlatShadingOnlyParameter = 1;
                     // With NestingAlwaysHideGeneratedCollisionBorder set, the border stays out of
                     // the viewer and invisible but is still added to the collision list.
                     collisionObj.IsAddedToViewer = !DentalData.Config.ApplicationSettings.NestingAlwaysHideGeneratedCollisionBorder;
                     collisionObj.IsMouseCollider = MouseColliderState.NONE;
                     collisionObjDummy.Dispose();

                     collisionObj.Visible = _OrbitColliderVisible && !DentalData.Config.ApplicationSettings.NestingAlwaysHideGeneratedCollisionBorder;
                     collisionObj.InitMeshAccelerators();
                     if (m_CollisionObjects == null)
                     {
                        m_CollisionObjects = new List<NestingCollisionObject>();
                     }
                     m_CollisionObjects.Add(collisionObj);

                     collisionObj.SetMeshData_Int("NestingCollisionObjectType", (int)NestingCollisionObjectType.MaterialBlockGeneratedCollisionBorder);

                     if (_CollisionObjectsMerged != null)
                     {
                        // must update
                        _CollisionObjectsMerged.Dispose();
                        _CollisionObjectsMerged = null;
                     }
                  }
               }

               // The snap target is discarded on every reload and rebuilt only when the conditions
               // below hold.
               if (m_SnapCollisionBorderTarget != null)
               {
                  m_SnapCollisionBorderTarget.Dispose();
                  m_SnapCollisionBorderTarget = null;
               }

               // Snap targets exist only when snapping is possible for this blank and preform
               // placement is not used; otherwise the old stamp-out targets are disposed in the
               // else branch.
               if (this.NestingSnapReconstructionEnabledPossibleAtAllForThisBlank && this.PreformPlacementUsed == false)
               {

                  // A separate snap border is wanted when no orbit-type collider was built above,
                  // or when a setting forces one anyway. It is then created only if the
                  // always-create setting is on and the block is not excluded by the
                  // support-holder rule.
                  if (!createdColliderForOrbit || DentalData.Config.ApplicationSettings.NestingSnapReconstructionAlwaysCreateBlankCollisionCreateOwnInAnyCase)
                  {
                     if (DentalData.Config.ApplicationSettings.NestingSnapReconstructionAlwaysCreateBlankCollision)
                     {
                        if (m_MaterialBlock != null && mtd != null)
                        {
                           if (DentalData.Config.ApplicationSettings.NestingSnapReconstructionAlwaysCreateBlankCollisionButNotForSupportHolderAreaCases == false || m_MaterialBlockSupportHolderArea == null)
                           {
                              try
                              {
                                 // This overload takes separate inside and outside sizes from the
                                 // settings and a false flag. If it throws, the target stays null
                                 // because it was cleared above.
                                 m_SnapCollisionBorderTarget = GreenBody.CreateArbitraryBorderCollider(
                                     Scene,
                                     m_MaterialBlock,
                                     DentalData.Config.ApplicationSettings.NestingSnapReconstructionCreateBlankCollisionSizeInside,
                                     DentalData.Config.ApplicationSettings.NestingSnapReconstructionCreateBlankCollisionSizeOutside,
                                     false);

                                 if (m_SnapCollisionBorderTarget != null)
                                 {
                                    m_SnapCollisionBorderTarget.NameShort = "SnapCollisionBorderTarget";

                                    // The snap target is a helper rebuilt on reload, so it is kept
                                    // out of serialization.
                                    m_SnapCollisionBorderTarget.SerializationDisabled = true;

                                    // A setting decides whether the snap target is shown; by
                                    // default it stays out of the viewer.
                                    if (DentalData.Config.ApplicationSettings.NestingSnapReconstructionAlwaysCreateBlankCollisionCreateOwnInAnyCaseShow)
                                    {
                                       m_SnapCollisionBorderTarget.IsAddedToViewer = true;
                                       m_SnapCollisionBorderTarget.Visible = true;
                                    }
                                    else
                                    {
                                       m_SnapCollisionBorderTarget.IsAddedToViewer = false;
                                    }
                                 }
                              }
                              catch (Exception e)
                              {
                                 ErrorReporting.HandleException(e, true);
                              }
                           }
                        }
                     }
                  }

                  // Stamp-outs are extracted along the top-plane normal. They become hidden,
                  // non-clickable and unserialized snapping targets.
                  m_StampOutSnappingTargets = GreenBody.ExtractStampOuts(Scene, m_MaterialBlock, MaterialBlockTopPlane.Normal);

                  foreach (var s in m_StampOutSnappingTargets)
                  {
                     s.IsMouseCollider = MouseColliderState.NONE;
                     s.Visible = false;
                     s.SerializationDisabled = true;
                  }
               }
               else
               {
                  // When snapping does not apply, earlier stamp-out targets are disposed and the
                  // field is cleared.
                  if (m_StampOutSnappingTargets != null)
                  {
                     foreach (var s in m_StampOutSnappingTargets)
                     {
                        s.Dispose();
                     }
                     m_StampOutSnappingTargets = null;
                  }
               }

               // In premill abutment mode a box collider marks the usable height limit: material
               // lying deeper below the top than the limit falls inside the box.
               if (this.InPremillAbutmentMode && CurrentMachineDescriptor != null && m_MaterialBlock != null)
               {
                  var usableHeightLimitFromTop = CurrentMachineDescriptor.PremillAbutments_UsableHeightLimitFromTop;
                  var usableHeightLimitColliderHeight = CurrentMachineDescriptor.PremillAbutments_UsableHeightLimitColliderHeight;

                  // Machine values are the defaults. Material values replace them only when the
                  // material sets them and also has a non-null, non-zero PremillAbutmentType.
                  if (mtd.PremillAbutments_UsableHeightLimitFromTop.HasValue)
                  {
                     if (mtd.PremillAbutmentType is not null and not 0)
                     {
                        usableHeightLimitFromTop = mtd.PremillAbutments_UsableHeightLimitFromTop.Value;
                     }
                  }

                  if (mtd.PremillAbutments_UsableHeightLimitColliderHeight.HasValue)
                  {
                     if (mtd.PremillAbutmentType is not null and not 0)
                     {
                        usableHeightLimitColliderHeight = mtd.PremillAbutments_UsableHeightLimitColliderHeight.Value;
                     }
                  }

                  // Both limits must be positive, non-NaN numbers, or no box is built.
                  if (!double.IsNaN(usableHeightLimitFromTop) && usableHeightLimitFromTop > 0)
                  {
                     if (!double.IsNaN(usableHeightLimitColliderHeight) && usableHeightLimitColliderHeight > 0)
                     {
                        // lets generate those box collider...
                        var bbox = m_MaterialBlock.BoundingBox;

                        // The top plane is the reference: the block location is projected onto it
                        // and moved down so the box's upper face lies usableHeightLimitFromTop
                        // below the top. Example: limit 12 and collider height 4 put the centre 10
                        // below the top, so the box spans 8 to 12.
                        var center = this._MaterialBlockTopPlane.projectPoint(m_MaterialBlock.Location) - this._MaterialBlockTopPlane.Normal * (usableHeightLimitFromTop - usableHeightLimitColliderHeight * 0.5);

                        // When a support-holder area exists, the reference becomes that area's
                        // face on the far side from the top normal, and the same downward offset
                        // is measured from there.
                        if (m_MaterialBlockSupportHolderArea != null && m_MaterialBlockSupportHolderArea.TriangleCount > 0)
                        {
                           var pl = new CPlane(MachineAxisZ, m_MaterialBlockSupportHolderArea.BoundingBox.Center - this._MaterialBlockTopPlane.Normal * Math.Abs(m_MaterialBlockSupportHolderArea.BoundingBox.Extends.Dot(MachineAxisZ) * 0.5));
                           center = pl.projectPoint(m_MaterialBlock.Location) - this._MaterialBlockTopPlane.Normal * (usableHeightLimitFromTop - usableHeightLimitColliderHeight * 0.5);
                        }

                        // Half-axes of the oriented box: the block's extents projected on the top
                        // plane's two basis vectors, halved, and half the collider height along
                        // the normal.
                        var bbc = new OBox3(
                           center,
                           this._MaterialBlockTopPlane.BasisVector0 * this._MaterialBlockTopPlane.BasisVector0.Dot(bbox.Extends) * 0.5,
                           this._MaterialBlockTopPlane.BasisVector1 * this._MaterialBlockTopPlane.BasisVector1.Dot(bbox.Extends) * 0.5,
                           this._MaterialBlockTopPlane.Normal * usableHeightLimitColliderHeight * 0.5);

                        var bb = MeshFactoryDotNet.CreateBox(Scene, bbc);

                        // Intersecting with the material block trims the box to the material
                        // actually present. The result is then read from bb.
                        MeshFactoryDotNet.BooleanOperationOnMesh(BooleanOperationType.Intersection, bb, this.MaterialBlock);

                        if (bb != null && bb.TriangleCount > 0)
                        {
                           NestingCollisionObject collisionObj = new NestingCollisionObject(this);

                           collisionObj.SetMeshFrom(bb, true, true);

                           // Here the colour lookup also takes the opacity by ref, so a matching
                           // colour key can replace the parameter value. The empty if body exists
                           // only to run these lookups in fallback order.
                           var overRiddenCollisionBorderOpacity = mtd.GetNestingParamOrDefault(NestingParam.MaterialBlockCollisionBorderOpacity);

                           RenderMaterial rm = bb.RenderMaterial;

                           if (DentalData.Config.ColorParams.TryGetRenderMaterial("Nesting.PremillAbutmentsUsableHeightLimitCollider" + "." + mtd.MaterialDescriptor, ref rm, ref overRiddenCollisionBorderOpacity) ||
                               DentalData.Config.ColorParams.TryGetRenderMaterial("Nesting.PremillAbutmentsUsableHeightLimitCollider" + "." + mtd.MaterialType, ref rm, ref overRiddenCollisionBorderOpacity) ||
                               DentalData.Config.ColorParams.TryGetRenderMaterial("Nesting.PremillAbutmentsUsableHeightLimitCollider", ref rm, ref overRiddenCollisionBorderOpacity))
                           {
                              // do nothing
                           }

                           // Same open-range rule: zero, negative or MaxValue leave the collider's
                           // default opacity.
                           if (overRiddenCollisionBorderOpacity > 0 && overRiddenCollisionBorderOpacity < double.MaxValue)
                           {
                              collisionObj.Opacity = overRiddenCollisionBorderOpacity;
                           }

                           collisionObj.NameShort = "NestingCollider_ColliderBox";

                           collisionObj.RenderDepthOffset = DentalData.Config.ApplicationSettings.NestingRenderDepthOffsetNestingCollisionObject;
                           collisionObj.RenderMaterial = rm;
                           collisionObj.FlatShadingOnly = true;
                           collisionObj.FlatShadingOnlyParameter = 1;
                           // Unlike the other colliders, this box also uses backface culling.
                           collisionObj.TriangleBackfaceCulling = true;
                           // Whether the box shows in the viewer is a setting; it is added to the
                           // collision list either way.
                           collisionObj.IsAddedToViewer = DentalData.Config.ApplicationSettings.NestingPremillShowUsableHeightCollider;
                           collisionObj.IsMouseCollider = MouseColliderState.NONE;
                           bb.IsAddedToViewer = false;
                           bb.Visible = false;

                           collisionObj.Visible = _OrbitColliderVisible;

                           collisionObj.InitMeshAccelerators();
                           if (m_CollisionObjects == null)
                           {
                              m_CollisionObjects = new List<NestingCollisionObject>();
                           }
                           m_CollisionObjects.Add(collisionObj);

                           collisionObj.SetMeshData_Int("NestingCollisionObjectType", (int)NestingCollisionObjectType.MaterialBlockUsableHeightLimitColliderForPremillBox);

                           if (_CollisionObjectsMerged != null)
                           {
                              // must update
                              _CollisionObjectsMerged.Dispose();
                              _CollisionObjectsMerged = null;
                           }
                        }
                        // The intermediate box is disposed whether or not it produced a collider.
                        if (bb != null)
                        {
                           bb.Dispose();
                        }

                     }
                  }
               }
            }

            // Runs for any material block, with or without a descriptor, as long as the
            // support-holder area has triangles.
            if (m_MaterialBlockSupportHolderArea != null && m_MaterialBlockSupportHolderArea.TriangleCount > 0)
            {
               var addSupportHolderAreaCollider = DentalData.Config.ApplicationSettings.NestingSupportHolderAreaIsCollider;

               // The material's IsSupportHolderACollider replaces the application-wide default
               // whenever a descriptor exists.
               if (mtd != null)
               {
                  addSupportHolderAreaCollider = mtd.IsSupportHolderACollider;
               }

               if (addSupportHolderAreaCollider)
               {
                  if (m_CollisionObjects == null)
                  {
                     m_CollisionObjects = new List<NestingCollisionObject>();
                  }
                  // This collider gets a mesh, a name and a type tag only. No render material,
                  // visibility or mesh accelerators are set on it here.
                  NestingCollisionObject collisionObj = new NestingCollisionObject(this);

                  collisionObj.SetMeshFrom(m_MaterialBlockSupportHolderArea, true, true);

                  collisionObj.NameShort = "NestingCollider_MaterialBlockSupportHolderArea";

                  m_CollisionObjects.Add(collisionObj);

                  collisionObj.SetMeshData_Int("NestingCollisionObjectType", (int)NestingCollisionObjectType.MaterialBlockHolderSupportArea);

                  if (_CollisionObjectsMerged != null)
                  {
                     // must update
                     _CollisionObjectsMerged.Dispose();
                     _CollisionObjectsMerged = null;
                  }
               }
            }
         }

         // These three steps run after every reload that was not cut short by the early returns
         // above.
         UpdateVisualizers();

         Scene.EnforceDrawNow();

         // Subscribers are told only after the colliders, visualizers and redraw are all done.
         if (OnNestingReloadedColliders != null)
         {
            OnNestingReloadedColliders(this);
         }
      }

      /// <summary>
      /// Only a left-button release is handled; null arguments are ignored. After the user confirms
      /// destruction, the reactivation flag is set, so later clicks on the destroyed transponder do
      /// nothing. A reactivation prompt can therefore appear only while that flag is still clear.
      /// </summary>
      private void _TransponderCollider_OnMouseUpObject(ViewerMouseEventArgs argsMayBeNull)
      {

         if (argsMayBeNull == null || argsMayBeNull.Button != System.Windows.Forms.MouseButtons.Left)
         {
            return;
         }

         if (!TransponderColliderActive)
         {
            // Once the user has declined reactivation, or has destroyed the transponder, further
            // clicks are ignored.
            if (_TransponderColliderActiveDisallowReactivation)
            {
               return;
            }

            if (System.Windows.MessageBoxResult.Yes == SolverenMessageBox.Show(ConfigBase.Translation["Nesting.MaterialBlockTransponderReactivateQuestion"], ConfigBase.Translation["Nesting"], System.Windows.MessageBoxButton.YesNo))
            {
               TransponderColliderActive = true;
            }
            else
            {
               // Answering No blocks the question from being asked again.
               _TransponderColliderActiveDisallowReactivation = true;
            }
         }
         else
         {

            // Yes/No/Cancel is offered, but only Yes destroys the transponder; No and Cancel
            // change nothing.
            if (System.Windows.MessageBoxResult.Yes == SolverenMessageBox.Show(ConfigBase.Translation["Nesting.MaterialBlockTransponderDestroyQuestion"], ConfigBase.Translation["Nesting"], System.Windows.MessageBoxButton.YesNoCancel))
            {
               TransponderColliderActive = false;
               _TransponderColliderActiveDisallowReactivation = true;
            }
         }
      }

      /// <summary>
      /// The encrypted extension applies when the file is confidential, or always when the
      /// confidential-only setting is off, and only if it is non-empty. Otherwise the configured
      /// default is used, then ".nest". Example: not confidential with confidential-only on skips
      /// the encrypted extension and uses the default.
      /// </summary>
      public static string DefaultNestingQueueFileNameExtension(bool isConfidential)
      {
         if (isConfidential || !DentalData.Config.ApplicationSettings.NestingCryptoExtensionForConfidentialFilesOnly)
         {
            if (!string.IsNullOrEmpty(DentalData.Config.ApplicationSettings.NestingCryptoExtension))
            {
               return DentalData.Config.ApplicationSettings.NestingCryptoExtension;
            }
         }

         if (DentalData.Config.ApplicationSettings.NestingDefaultQueueFileNameExtension != null && DentalData.Config.ApplicationSettings.NestingDefaultQueueFileNameExtension != "")
         {
            return DentalData.Config.ApplicationSettings.NestingDefaultQueueFileNameExtension;
         }

         return ".nest";
      }

      /// <summary>
      /// True as soon as the block, the block before the first stamp-out, any reconstruction or any
      /// stabilizer is marked confidential; the checks stop at the first hit.
      /// </summary>
      public bool IsConfidential
      {
         get
         {
            if (this.MaterialBlock != null && this.MaterialBlock.IsConfidential)
            {
               return true;
            }

            if (this.MaterialBlockBeforeFirstStampOut != null && this.MaterialBlockBeforeFirstStampOut.IsConfidential)
            {
               return true;
            }

            if (this.Reconstructions.Any(delegate (Reconstruction r) { return r.IsConfidential; }))
            {
               return true;
            }

            if (this.Stabilizers.Any(delegate (Stabilizer r) { return r.IsConfidential; }))
            {
               return true;
            }

            return false;
         }
      }


      /// <summary>
      /// Same selection order as the queue extension, but with the material-block default extension
      /// setting.
      /// </summary>
      public static string DefaultMaterialBlockFileNameExtension(bool confidentialMaterial)
      {
         if (confidentialMaterial || !DentalData.Config.ApplicationSettings.NestingCryptoExtensionForConfidentialFilesOnly)
         {
            if (!string.IsNullOrEmpty(DentalData.Config.ApplicationSettings.NestingCryptoExtension))
            {
               return DentalData.Config.ApplicationSettings.NestingCryptoExtension;
            }
         }

         if (DentalData.Config.ApplicationSettings.NestingDefaultMaterialBlockFileNameExtension != null && DentalData.Config.ApplicationSettings.NestingDefaultMaterialBlockFileNameExtension != "")
         {
            return DentalData.Config.ApplicationSettings.NestingDefaultMaterialBlockFileNameExtension;
         }

         return ".nest";
      }

      /// <summary>
      /// Builds a file-dialog filter of alternating "label|pattern" pairs. When an encrypted
      /// extension is configured, a pair for it is appended to the end of each multi-format filter.
      /// </summary>
      public static string MaterialBlockFileNameExtensionFilter
      {
         get
         {
            var cryptoExt = "";

            if (!string.IsNullOrEmpty(DentalData.Config.ApplicationSettings.NestingCryptoExtension))
            {
               cryptoExt += "|NestE (" + DentalData.Config.ApplicationSettings.NestingCryptoExtension + ")|*" + DentalData.Config.ApplicationSettings.NestingCryptoExtension;
            }

            // For this customer ID only the .zzn pattern is offered, and the encrypted-extension
            // pair is left out.
            if (Viewer.CustomerID == (int)CustomerIDEnum.DENTALDOT__CHINA_NORNEVIK)
            {
               return "RaltetoNesting (.zzn)|*.zzn";
            }

            if (Viewer.CustomerID == (int)CustomerIDEnum.DENTALDOT)
            {
               return ".obj|*.obj|Nest (.nest)|*.nest|RaltetoNesting (.zzn)|*.zzn|.stl|*.stl|.off|*.off|.eoff|*.eoff|SeparateSTLFiles (*.stlSeparate)|*.stlSeparate|SeparateSTLFilesAndMetaData (*.stl+*.dentalNestingXML)|*.dentalNestingXML" + cryptoExt;
            }

            // This customer ID gets the separate-STL-with-metadata format first and no .nest or
            // .zzn entry.
            if (Viewer.CustomerID == (int)CustomerIDEnum.RALVALIX_NED001)
            {
               return "SeparateSTLFilesAndMetaData (*.stl+*.dentalNestingXML)|*.dentalNestingXML|SeparateSTLFiles (*.stlSeparate)|*.stlSeparate|.obj|*.obj|.stl|*.stl|.off|*.off|.eoff|*.eoff" + cryptoExt;
            }

            // Default order for all other customer IDs: .obj first, with no .zzn entry.
            return ".obj|*.obj|Nest (.nest)|*.nest|.stl|*.stl|.off|*.off|.eoff|*.eoff|SeparateSTLFiles (*.stlSeparate)|*.stlSeparate|SeparateSTLFilesAndMetaData (*.stl+*.dentalNestingXML)|*.dentalNestingXML" + cryptoExt;
         }
      }

      /// <summary>
      /// A new list on every call holds the simulation object first, then the CNC file object,
      /// skipping nulls; an empty list means neither exists.
      /// </summary>
      public List<ViewerObject> ToolPathObjects
      {
         get
         {
            var res = new List<ViewerObject>();

            if (CNCFileSimulationObject != null)
            {
               res.Add(CNCFileSimulationObject);
            }
            if (CNCFileObject != null)
            {
               res.Add(CNCFileObject);
            }

            return res;
         }
      }

      /// <summary>
      /// Only assigns null to the file name and both objects; nothing is disposed in this method.
      /// </summary>
      public void CNCFileSimulationObjectsDeleteAndCleanup()
      {
         CNCFileObjectName = null;
         CNCFileObject = null;
         CNCFileSimulationObject = null;
      }

      /// <summary>
      /// A new list holding just the simulation object, or an empty list when there is none.
      /// </summary>
      public List<ViewerObject> CNCFileSimulationObjects
      {
         get
         {
            var res = new List<ViewerObject>();

            if (CNCFileSimulationObject != null)
            {
               res.Add(CNCFileSimulationObject);
            }

            return res;
         }
      }
   }
}
// End-of-file
