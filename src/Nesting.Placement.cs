using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Serialization;
using DentalBaseDotNet;
using System.Windows;
using DentalData;
using DentalConfig;
using DentalHelperLib;
using ExoNetBinarySerialization;

namespace DentalNesting
{
	public partial class Nesting : IDisposable, INesting
	{
    public void UpdateRenderEffectForSupport(Support s)
    {
      if (s == null)
        return;
      // Per-support updates are skipped while any render effect holder is active.
      if (_UpdateRendereEffectsHolderCount > 0)
        return;


      try
      {
        GreenBody.UpdateCAMBlockRenderEffect(m_MaterialBlock, new List<ViewerObject>()
        {
          s,
        });
      }
      catch (Exception exp)
      {
        // A failure is reported, not rethrown, so the caller goes on.
        ErrorReporting.HandleException(new Exception("Nesting.UpdateCAMBlockRenderEffect.SetRenderEffectSettings crashed for support", exp), false);
      }
    }

    public void RemoveRenderEffects()
    {
      RemoveRenderEffects((ViewerObject)null);
    }

    public void RemoveRenderEffects(ViewerObject rec)
    {
      if (IsTemporaryHiddenNesting) 
      {
        return;
      }
      if(Scene == null || !Scene.IsInitialized)
      {
        return;
      }

      var l = new List<ViewerObject>();

      

      Trace.WriteLine("Nesting.RemoveRenderEffects: " + rec);

      // A support is handled alone; null means every reconstruction and support.
      if (rec != null && rec is Support)
      {
        l.Add(rec);
      }
      else if (rec == null)
      {
        l.AddRange(Reconstructions.Cast<ViewerObject>());
        l.AddRange(Supports.Cast<ViewerObject>());
      }
      else
      {
        // Nothing to undo when neither this object nor the block has an active effect.
        if (!rec.RenderEffectEnabled)
        {
          if (m_MaterialBlock == null || !m_MaterialBlock.RenderEffectEnabled)
          {
            return;
          }
        }
        // Passing the material block itself leaves the list empty, which clears the effect on the
        // whole block.
        if (rec != m_MaterialBlock)
        {
          l.Add(rec);
          if (rec is Reconstruction)
          {
            l.AddRange((rec as Reconstruction).Supports.Cast<ViewerObject>());
          }
        }
      }

      Nesting.RemoveRenderEffectsForViewerObjects(l, m_MaterialBlock, m_MaterialBlock == null ? null : m_MaterialBlock.MaterialDescriptor, this.GetNestingParameterOrDefault(NestingParam.MaterialBlockOpacity));

   
    }



    /// <summary>
    /// If the block has an active effect, its opacity goes back to the default only when it still
    /// equals the descriptor's effect opacity. Then a single reconstruction or a supports-only list
    /// gets a targeted removal. Any other list, including an empty one, clears the effect on the
    /// whole block.
    /// </summary>
    public static void RemoveRenderEffectsForViewerObjects(List<ViewerObject> objs, ViewerObject MaterialBlock, string MaterialDescriptor, double MaterialBlockOpacityDefault )
    {
      var MaterialBlockObj = MaterialBlock;

      if (MaterialBlockObj != null)
        if (MaterialBlockObj.RenderEffectEnabled)
        {
          var MaterialBlockTypeDescriptor = MaterialBlockTypeProvider.GetMaterialDescriptorByName(MaterialDescriptor);

          // The block's own descriptor instance wins over the lookup by name when the names match.
          if (MaterialBlock is MaterialBlock && string.Equals((MaterialBlock as MaterialBlock).MaterialDescriptor, MaterialDescriptor))
            MaterialBlockTypeDescriptor = (MaterialBlock as MaterialBlock).MaterialDescriptorInstance;

          if (MaterialBlockTypeDescriptor != null && !double.IsNaN(MaterialBlockTypeDescriptor.MaterialBlockRenderEffectOpacity))
            if (MaterialBlockObj.Opacity == MaterialBlockTypeDescriptor.MaterialBlockRenderEffectOpacity && !double.IsNaN(MaterialBlockOpacityDefault))
              MaterialBlockObj.Opacity = MaterialBlockOpacityDefault;

          Reconstruction sourceObject = null;
          if (objs != null && objs.Count == 1)
            sourceObject = objs[0] as Reconstruction;

          bool onlySupports = objs != null && objs.Count > 0 && objs.All(o => o is Support);
          if (sourceObject == null && !onlySupports)
          {
            if (MaterialBlockObj != null)
              if (MaterialBlockObj.RenderEffectEnabled)
              {
                if (!double.IsNaN(MaterialBlockOpacityDefault))
                  MaterialBlockObj.Opacity = MaterialBlockOpacityDefault;
              }

            Trace.WriteLine("Nesting.RemoveCAMBlockRenderEffect all");
            
            GreenBody.RemoveCAMBlockRenderEffect(MaterialBlockObj, false, null);
          }
          else
          {
            Trace.WriteLine("Nesting.RemoveCAMBlockRenderEffect for objs:" + (objs == null ? "null" : objs.Count != 1 ? objs.Count.ToString() : objs[0].ToString()));
            GreenBody.RemoveCAMBlockRenderEffect( MaterialBlockObj, true, objs);
          }
        }

      Trace.WriteLine("Nesting.RemoveConstructionRenderEffect for objs:" + (objs == null ? "null" : objs.Count != 1 ? objs.Count.ToString() : objs[0].ToString()));
      // Construction effects are removed even when there is no block or its effect is off.
      GreenBody.RemoveConstructionRenderEffect(MaterialBlockObj, objs);

      foreach (var po in (objs ?? new List<ViewerObject>()).OfType<ToothPart>())
      {
        RenderEffectProvider.RefreshTruSmile(po, true);
      }      
    }

    /// <summary>
    /// only for perf debugging smooth hull
    /// </summary>
    public bool ShowFeatureLineVisualizer
    {
      get { return _ShowFeatureLineVisualizer.GetValueOrDefault(false); }
      set
      {
        // While never set, the fallback differs from value, so even a first false is pushed to all
        // reconstructions.
        if (this._ShowFeatureLineVisualizer.GetValueOrDefault(!value) != value)
        {
          this._ShowFeatureLineVisualizer = value;
          foreach (var rec in Reconstructions)
          {
            rec.ShowFeatureLineVisualizer = this._ShowFeatureLineVisualizer.Value;
          }
        }
      }
    }

    /// <summary>
    /// sort reconstructions by their XY extent, largest first
    /// </summary>
    /// <param name="r1">reconstruction 1</param>
    /// <param name="r2">reconstruction 2</param>
    /// <returns>-1, 0 or 1</returns>
    public static int _ComparePlaceReconstructions(Reconstruction r1, Reconstruction r2)
    {
      // A negative difference means r1 is smaller and sorts after r2 (10 against 12 gives 1).
      double d = r1.BoundingBox.Extends.LengthXY - r2.BoundingBox.Extends.LengthXY;
      if (d < 0)
        return 1;
      else if (d > 0)
        return -1;
      else
        return 0;
    }

    public void PlaceReconstructions()
    { PlaceReconstructions(Reconstructions); }

    public void PlaceReconstructions(List<Reconstruction> Reconstructions)
    {
      if (!DentalData.Config.ApplicationSettings.NestingPlaceReconstructions)
        return;

      try
      {
        using (HourGlassHolder h = new HourGlassHolder())
        {
          using (new UpdateRendereEffectsHolder(this))
          {

            // The list passed in is changed: fixed, stabilizer, position-fixed and CNC-file parts
            // are dropped from it.
            Reconstructions.RemoveAll(rec => rec is FixedReconstructions || rec is Stabilizer || rec.IsPositionFixed || (rec.IsInCNCFile ?? false));

            // remove potential stabilizer
            foreach (var rec in Reconstructions)
            {
              if (rec.Stabilizer != null)
              {
                this.RemoveReconstruction(rec.Stabilizer);
              }
            }

            List<Reconstruction> ReconstructionsSortedBySize = new List<Reconstruction>(Reconstructions);
            // Largest XY extent first, so big parts get the free space before small ones.
            ReconstructionsSortedBySize.Sort(_ComparePlaceReconstructions);
            HashSet<Reconstruction> outsideWalls = new HashSet<Reconstruction>();

            for (int iReconstructionPlaceOrder = 0; iReconstructionPlaceOrder < ReconstructionsSortedBySize.Count; iReconstructionPlaceOrder++)
            {
              Reconstruction rec = ReconstructionsSortedBySize[iReconstructionPlaceOrder];
              if ((rec is FixedReconstructions || rec is Stabilizer || rec.IsPositionFixed))
                continue;

              // Each part ignores those that failed before it and all smaller ones not yet placed.
              // It is tested only against larger, already placed parts.
              _PlaceReconstructionIgnoreObjects = new HashSet<Reconstruction>(outsideWalls);
              // all bigger objects must not be ignored since we need to check all regular scenarios
              {
                for (int iReconstructionPlaceOrderIgnoreRec = iReconstructionPlaceOrder + 1; iReconstructionPlaceOrderIgnoreRec < ReconstructionsSortedBySize.Count; iReconstructionPlaceOrderIgnoreRec++)
                {
                  Reconstruction recIgnore = ReconstructionsSortedBySize[iReconstructionPlaceOrderIgnoreRec];
                  if ((recIgnore is FixedReconstructions || recIgnore is Stabilizer || recIgnore.IsPositionFixed))
                    continue;

                  _PlaceReconstructionIgnoreObjects.Add(recIgnore);
                }
              }
              bool placed = this.PlaceReconstruction(rec);
              // A part that could not be placed is ignored by every later part.
              if (!placed)
                outsideWalls.Add(rec);
            }
          }
        }
      }
      finally
      {
        // Cleared even on an exception, so later single placements see no stale ignore set.
        _PlaceReconstructionIgnoreObjects = null;
      }
    }


    public bool PlaceReconstruction(Reconstruction rec)
    {
      bool lazyOnly = !(DentalData.Config.ApplicationSettings.NestingPlaceReconstructionsAllowAdvanced);

      // The second argument is true exactly when NestingPlaceReconstructionsAllowAdvanced is off.
      return this.PlaceReconstruction(rec, lazyOnly);
    }


    public bool PlaceReconstructionDefaultHeight(Reconstruction rec, bool forceInMiddleEvenIfNotTopOrBottomIsConfigured = false)
    {
      if (rec == null || this.MaterialBlock == null || this.MaterialBlock.TriangleCount == 0)
        return false;
      double height = this.GetNestingParameterOrDefault(rec.IsModelBuilderPart ? NestingParam.ReconstructionDefaultHeight_ToolingAndModels : NestingParam.ReconstructionDefaultHeight);
      double bottomOnTopOfBlank = this.GetNestingParameterOrDefault(rec.IsModelBuilderPart ? NestingParam.ReconstructionDefaultBottomOnTopOfBlank_ToolingAndModels : NestingParam.ReconstructionDefaultBottomOnTopOfBlank);
      double givenMaterialStockOffset = this.GetNestingParameterOrDefault(rec.IsModelBuilderPart ? NestingParam.ReconstructionMaterialBlankStockOffsetAccordingToDefaultHeight_ToolingAndModels : NestingParam.ReconstructionMaterialBlankStockOffsetAccordingToDefaultHeight);
      // A positive stock offset forces the middle placement as the last fallback.
      if (!double.IsNaN(givenMaterialStockOffset))
        if (givenMaterialStockOffset > 0)
        {// needed to avoid wrong lead in approaching a tooth with a freecopy medical contour with blank stock z offset from second upper part preferences since lower part cad is tooth always
          forceInMiddleEvenIfNotTopOrBottomIsConfigured = true;
        }

      double offset;
      bool offsetFromTop;
      // Priority: default height from the bottom, then bottom offset from the top (axis flipped
      // below), then the middle.
      if (!double.IsNaN(height))
      {
        offset = height;
        offsetFromTop = false;
      }
      else if (!double.IsNaN(bottomOnTopOfBlank))
      {
        offset = bottomOnTopOfBlank;
        offsetFromTop = true;
      }
      else if (forceInMiddleEvenIfNotTopOrBottomIsConfigured)
      {
        offsetFromTop = false;
        // try to put it in the middle, if not too small
        var recZ = rec.GetSizeInDirection(this.MachineAxisZ, rec.Location);
        var blockZ = this.MaterialBlock.GetSizeInDirection(this.MachineAxisZ);
        if (recZ > 0 && blockZ > 0)
        {
          // Centers along Z, e.g. a block 20 high and a part 14 high give 3.
          offset = (blockZ - recZ) / 2;
        }
        else
          return false;
      }
      else
        return false;

      var axisZ = this.MachineAxisZ;
      if (offsetFromTop)
        axisZ = -axisZ;

      var recBBox = rec.GetBoundingBoxO_XY(axisZ);
      var blockBBox = this.MaterialBlock.GetBoundingBoxO_XY(axisZ);
      var recAAAP = recBBox.GetPlane(axisZ);
      var referenceP = recAAAP.projectPoint(rec.Location);
      var blockAAAP = blockBBox.GetPlane(axisZ);
      var offcenteredP = blockAAAP.projectPoint(this.MaterialBlock.Location);
      // If the block face lies 5 further along the axis than the part's face and the offset is 3,
      // the part moves 2.
      var moveOffset = (offcenteredP - referenceP).Dot(axisZ) - offset;

      // Returns true even when no move is needed.
      if (System.Math.Abs(moveOffset) > 0.0001)
      {
        rec.Transform(Matrix4.Translation(axisZ * moveOffset));
      }
      return true;

    }


    /// <summary>
    /// Nesting rec. Can be used on a lifted 3D printing block if rec is already in its original top location as well.
    /// </summary>
    /// <param name="rec"></param>
    /// <param name="alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimit"> a value of double.NaN will result in using a default offset base on the material definition to the opposit side of the holder</param>
    /// <returns>the calculated offset, or null if no offset could be determined</returns>
    public Vec3? MoveReconstructionAwayFromMaterialBlockSupportHolderAreaIfRequired(Reconstruction rec, bool alsoMoveFurtherAwayFromHolderIfDesired, double? alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimit = double.NaN)
    {
      // Null means no holder check was possible; a preform placement skips it.
      if (this.MaterialBlock == null || this.MaterialBlock.PreformPlacementUsed)
        return null;
      if (rec == null || m_MaterialBlockSupportHolderArea == null || m_MaterialBlockSupportHolderArea.TriangleCount == 0)
        return null;
      double alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimitValue = double.NaN;
      // Null skips the fallback chain and leaves no toward-holder limit. NaN, the default,
      // resolves it from slot holder, material, nesting parameter, empty-space slider, then the
      // part's minimum distance.
      if (alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimit.HasValue)
      {
        alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimitValue = alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimit.Value;
        if (double.IsNaN(alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimitValue) && this.MaterialBlock.MaterialDescriptorInstance != null)
        {
          if (this.MaterialBlock.MaterialBlockSlot != null && this.MaterialBlock.MaterialBlockSlotHolderDescriptor != null && !double.IsNaN(this.MaterialBlock.MaterialBlockSlotHolderDescriptor.ProductionBlankOppositHolderSideMininimumDistancePlacementOffset))
          {
            alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimitValue = this.MaterialBlock.MaterialBlockSlotHolderDescriptor.ProductionBlankOppositHolderSideMininimumDistancePlacementOffset;
          }
          else
          {
            alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimitValue = this.MaterialBlock.MaterialDescriptorInstance.ProductionBlankOppositHolderSideMininimumDistancePlacementOffset;
          }
          if (double.IsNaN(alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimitValue))
          {// avoid that the zero level of the holder cut is not accidently cut into the part. This is important if holder is not the default holder.
            alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimitValue = this.GetNestingParameterOrDefault(NestingParam.ReconstructionInitialPlacementInHolderCaseOppositHolderSideMininimumDistancePlacementOffset);
          }
          if (double.IsNaN(alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimitValue))
          {// avoid that the zero level of the holder cut is not accidently cut into the part. This is important if holder is not the default holder.
            alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimitValue = GetNestingParameterOrDefaultWithoutDynamicFixes(NestingParam.MaterialEmptySpaceMinSlider, this.MaterialBlock);
            if (double.IsNaN(alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimitValue))
            {
              alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimitValue = rec.BlockMinmumDistance;
            }
          }
        }
      }
      double spaceRequired = rec.BlockMinmumDistance + DentalData.Config.ApplicationSettings.NestingSupportHolderReconstructionPlacementAdditionalOffset;
      double alsoMoveFurtherAwayFromHolderIfDesiredValue = double.NaN;
      if (alsoMoveFurtherAwayFromHolderIfDesired && this.MaterialBlock.MaterialDescriptorInstance != null)
      {
        alsoMoveFurtherAwayFromHolderIfDesiredValue =  this.MaterialBlock.MaterialDescriptorInstance.PlaceReconstructionAsFarAsPossibleUntilThisDistanceToHolder;
      }
      Vec3 axisZ = this.MachineAxisZ;
      var offset = CalculateMoveReconstructionAwayFromMaterialBlockSupportHolderAreaIfRequired(m_MaterialBlock, axisZ, new List<ViewerObject>() { rec }, spaceRequired, m_MaterialBlockSupportHolderArea, MaterialBlockSupportHolderAreaAxis, alsoMoveFurtherAwayFromHolderIfDesiredValue, alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimitValue);
      if (!offset.HasValue)
        return null;
      var res = offset.Value;

      // An invalid offset is returned without moving the part.
      if (res.isNaN_Or_Infinity)
        return res;
      else if (!res.isZeroVector)
      {
        Trace.WriteLine("MoveReconstructionAwayFromMaterialBlockSupportHolderArea: " + res.GetLength());
        bool MatrixToWorldIsIdentity = rec.MatrixToWorld.isIdentity;
        // Only the part perpendicular to machine Z is applied; the returned vector is not
        // projected.
        rec.MatrixToWorld *= Matrix4.Translation(new CPlane(axisZ, 0).projectVector(res));
        // A part that had no transform before gets the move baked into its mesh.
        if (MatrixToWorldIsIdentity) rec.ApplyTransformationToMesh();
      }

      return res;
    }

    /// <summary>
    /// Nesting rec. Can be used on a lifted 3D printing block if rec is already in its original top location as well.
    /// </summary>
    /// <returns>the recommended translation vector to align the moved block with the objects</returns>
    public static Vec3? CalculateMoveReconstructionAwayFromMaterialBlockSupportHolderAreaIfRequired(
      ViewerObject block, Vec3 axisZ /*for 3D printing the machine z has usually to be switched to opposit direction according to MachineAxisZMemory*/, 
      List<ViewerObject> objects, double requiredSpacing, 
      ViewerObject m_MaterialBlockSupportHolderArea, Vec3 MaterialBlockSupportHolderAreaAxis, 
      double asFarAwayAsPossibleUpUntilThisDistance = double.NaN,
      double alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimit = double.NaN)
    {
      // Null for no objects, an empty holder area or an unusable holder axis.
      if (objects == null || objects.Count == 0 || m_MaterialBlockSupportHolderArea == null || m_MaterialBlockSupportHolderArea.TriangleCount == 0)
        return null; 
      if (MaterialBlockSupportHolderAreaAxis.isNaN_Or_Infinity || MaterialBlockSupportHolderAreaAxis.isZeroVector)
        return null;
      var holderBBox = m_MaterialBlockSupportHolderArea.GetBoundingBoxO_XY(axisZ, MaterialBlockSupportHolderAreaAxis);
      var objectsBBox = new OBox3(objects, axisZ, MaterialBlockSupportHolderAreaAxis);
      var objectsBBoxCenter = objectsBBox.Center;

      // Moves point away from the holder, against its axis.
      Vec3 holderDir = -MaterialBlockSupportHolderAreaAxis.GetNormalized();
      var nearestHolderPoint = holderBBox.GetNearestPoint(objectsBBoxCenter);
      var tangOffset = objectsBBoxCenter - nearestHolderPoint;
      double dist = tangOffset.Length;


      Vec3 holderDirTMIN = holderDir;
      CPlane objAAF = objectsBBox.GetPlane(-holderDirTMIN);
      Vec3 objGC_Tmin = objAAF.projectPoint(objectsBBoxCenter);
      nearestHolderPoint = holderBBox.GetNearestPoint(objGC_Tmin);
      tangOffset = objGC_Tmin - nearestHolderPoint;
      double distTMIN = (tangOffset).Length;

      double moveByTNormForRequiredSpacing = 0;
      {
        // Signed gap along holderDir between the nearest holder point and the objects' face on the
        // holder side. Zero or less means no clearance yet, so the full requiredSpacing is needed;
        // otherwise requiredSpacing minus the gap, which goes negative when the part is already
        // clear (spacing 2, gap 5 gives -3).
        double sprojMovebyBlockTNorm = (tangOffset).Dot(holderDirTMIN);

        if (sprojMovebyBlockTNorm <= double.Epsilon)
        {
          moveByTNormForRequiredSpacing = requiredSpacing + System.Math.Max(sprojMovebyBlockTNorm, 0);
        }
        else
        {
          holderDirTMIN = tangOffset / distTMIN; // neg moving direction (use the nearest side)

          moveByTNormForRequiredSpacing = requiredSpacing - distTMIN;
        }

      }


      if (!double.IsNaN(asFarAwayAsPossibleUpUntilThisDistance) || !double.IsNaN(alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimit))
      { // prepare for placeming it as far away as possible as well (give CamBlock material space for the cut)

        if (block != null && block.TriangleCount > 0)
        {
          // distance to holder will be as high as possible, but required spaces will be fullfilled
          var AllMeshesBlockBBox = block.GetBoundingBoxO_XY(axisZ, holderDir);
          CPlane aaapBlock = AllMeshesBlockBBox.GetPlane(holderDir);
          var objGC_20P = objectsBBox.GetPlane(holderDir).projectPoint(objectsBBoxCenter);
          // Distance from the objects' face to the blank face along holderDir, used by both the
          // far target and the limit.
          var projent_ObjGCToBlockBottom = aaapBlock.projectPoint(objGC_20P) - objGC_20P;
          var projent_ObjGCToBlockBottom_along_holderDir = projent_ObjGCToBlockBottom.Dot(holderDir);
          if (!double.IsNaN(projent_ObjGCToBlockBottom_along_holderDir))
          {
            {
              if (!double.IsNaN(asFarAwayAsPossibleUpUntilThisDistance))
              {
                if (!double.IsNaN(alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimit))
                {
                  // The far target is never less than the toward-holder limit.
                  asFarAwayAsPossibleUpUntilThisDistance = System.Math.Max(asFarAwayAsPossibleUpUntilThisDistance, alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimit);
                }

                // Beyond the far target the part is pulled toward the blank face by the excess,
                // ignoring required spacing (distance 12, target 8 gives 4 along holderDir).
                // Otherwise the target becomes the limit used below.
                if (projent_ObjGCToBlockBottom_along_holderDir >= asFarAwayAsPossibleUpUntilThisDistance) // option: wanted offset is before required offset reach, then a further move to the bottom together together with the the required offset reached resulted in a too big distance
                { // moveByT will be minimum required space, holder to hole part should not be too far away
                  return holderDir * (projent_ObjGCToBlockBottom_along_holderDir - asFarAwayAsPossibleUpUntilThisDistance);
                }
                else // max sure we dont exceed the max offset
                {
                  alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimit = asFarAwayAsPossibleUpUntilThisDistance;
                }
              }


              if (!double.IsNaN(alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimit) && projent_ObjGCToBlockBottom_along_holderDir <= alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimit
                && moveByTNormForRequiredSpacing < 0
                )
              {
                {
                  {
                    // Moves back toward the holder by the smaller of the room left under the limit
                    // and the surplus clearance, so required spacing stays met. With limit 8 and
                    // distance 5, a surplus of 3 moves 3 and a surplus of 1 moves 1.
                    var actualOffset = System.Math.Min(-(projent_ObjGCToBlockBottom_along_holderDir - alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimit), -moveByTNormForRequiredSpacing); // important don't use moveByTNormForRequiredSpacing here since otherwise alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimit would no be always respected!
                   if(actualOffset>0)
                    return holderDir * -actualOffset;
                  }
                }
              }
            }
          }
        }
      }

      // A positive value means the part is still too close; the move is along holderDir. Zero or
      // less returns the zero vector.
      if (!double.IsNaN(moveByTNormForRequiredSpacing) && moveByTNormForRequiredSpacing > 0)
      { // just return unactualted value required spacing value
        return holderDir * moveByTNormForRequiredSpacing;
      }
      return Vec3.Zero;
    }
    /// <param name="preserveXYPosition">Command placement keeping XY. In case of 3D printing: If the recs are located in the blank at its original position, the place it back to the blank. If not the do as told and later re-place them if in the blank.</param>
    /// <returns>null: NO internal placement given||true: Internal Placement worked||false: NO Internal placement found, but allowed external CNC file re placement</returns>
    public bool? PlaceReconstructionAccordingToExternalImportedNestingInformation(Reconstruction rec, bool? preserveXYPosition, bool allowUpdate4AxisMachineLimit)
    {
      if (rec == null || rec is MaterialBlock || rec is Stabilizer || (rec.IsPositionFixed))
        return null;
      if (!preserveXYPosition.HasValue)
      {
        // With more than one part, XY is kept by default.
        preserveXYPosition = this.ReconstructionCount > 1;
      }
      var prevLocation = rec.Location;

      Matrix4 m = rec.ExternalNestingInformationBlankMatrix.GetValueOrDefault(Matrix4.Zero);
      // A missing, zero or identity matrix counts as no imported placement.
      if (m.isZero || m.isIdentity)
      {
        return false;
      }

      var Bmat = this.MaterialBlock != null ? this.MaterialBlock.MatrixGenericMaterialBlankToMachineCoordinateSystem.GetValueOrDefault(Matrix4.Identity) : Matrix4.Identity;
      m = m.GetNearestOrthogonalMatrix3(true);// no loss of accuracy here since based on configured limit defined double values
      // The imported blank matrix is inverted into world space through the blank-to-machine
      // transform, or identity without one.
      rec.MatrixToWorld = m.Inverse() * Bmat;

      if (preserveXYPosition.GetValueOrDefault(false))
      {
        // Keeps the imported Z but restores the previous XY offset perpendicular to machine Z.
        rec.Location = rec.Location + new CPlane(this.MachineAxisZ, rec.Location).projectVector(prevLocation - rec.Location);
      }
      if (this.MaterialBlock != null)
      {
        // A part whose box misses the blank gets its old location back and false is returned.
        if (!(rec.GetBoundingBoxO_XY(this.MachineAxisZ, this.MachineAxisX).Intersect(this.MaterialBlock.GetBoundingBoxO_XY(this.MachineAxisZ, this.MachineAxisX))))
        {
          rec.Location = prevLocation;
          return false;
        }
      }
      if (allowUpdate4AxisMachineLimit && DentalData.Config.ApplicationSettings.NestingLimit4AxisWhenLoadingIntoBlank && this.Limit4AxisMachineMovement
        && !DentalData.Config.ApplicationSettings.NestingLimit4AxisWhenLoadingIntoBlankIgnoreWithExternalPlacement)
        // do this afterwards, so rotational correction will not be undone again and we keep the calculated Production Order 
        if (this.BestFitRotationFor4AxisMachines(rec, true, double.NaN))
        {
          ErrorReporting.AddSessionEvent("Nesting PlaceReconstruction modified PlaceReconstructionAccordingToExternalImportedNestingInformation due to Limit4AxisMachineMovement");
        }

      // True even when the 4-axis fit does nothing.
      return true;
    }
  }
}
