/*
 * Controls two things for the nesting: render effects on the material block, reconstructions and
 * supports, and automatic placement of reconstructions on that block. Effect removal picks the
 * objects, and RemoveRenderEffectsForViewerObjects then resets block opacity and clears either the
 * whole block effect or only the chosen objects. PlaceReconstructions filters the list and sorts
 * it largest first. It then places one reconstruction at a time, and while each is placed,
 * _PlaceReconstructionIgnoreObjects holds the ones that failed earlier and the ones still waiting.
 * That field is cleared in a finally block. Other methods set a default height, move a
 * reconstruction clear of the support holder area, or apply an imported blank matrix.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace DentalNesting
{
    public partial class Nesting : IDisposable
    {
        /// <summary>
        /// Update the render effects for given support
        /// </summary>
        /// <param name="s"></param>
        public void UpdateRenderEffectForSupport(Support s)
        {
            // A null support is ignored without any error.
            if (s == null)
            {
                return;
            }
            // Any positive holder count makes this return at once; nothing is queued, so the
            // support keeps its current effect until another refresh covers it.
            if (this._UpdateRendereEffectsHolderCount > 0)
            {
                // we are waitng to disable earlier to 
                return;
            }

            try
            {
                // The effect is refreshed for this single support only, wrapped in a one-element
                // list together with the material block.
                GreenBody.UpdateCAMBlockRenderEffect(this.m_MaterialBlock, new List<ViewerObject>(){s});
            }
            catch (Exception ex)
            {
                // Failures are wrapped with context, reported and swallowed, so a render problem
                // never reaches the caller.
                ErrorReporting.HandleException(new Exception("Nesting.UpdateCAMBlockRenderEffect.SetRenderEffectSettings crashed for support", ex));
            }
        }

        /// <summary>
        /// Remove RenderEffects from material block, board and supports
        /// </summary>
        public void RemoveRenderEffects()
        {
            // Passing null selects every reconstruction and every support.
            this.RemoveRenderEffects(null);
        }

        /// <summary>
        /// Remove RenderEffects form specific object or MaterialBlock or all objs if rec==null
        /// </summary>
        /// <param name="rec"></param>
        public void RemoveRenderEffects(ViewerObject rec)
        {
            // A temporary hidden nesting or a scene that is missing or not initialized means
            // nothing is changed.
            if (this.IsTemporaryHiddenNesting || this.Scene == null || this.Scene.IsInitialized == false)
            {
                return; // not supported
            }
            List<ViewerObject> objs = new List<ViewerObject>();
            Trace.WriteLine("Nesting.RemoveRenderEffects: " + rec);
            // A support is taken alone. Null takes all reconstructions plus all supports. Any
            // other object counts only if it or the block has an effect enabled, and a
            // reconstruction brings its own supports with it. Passing the material block itself
            // leaves the list empty, and the static method treats an empty list as a full block
            // removal.
            if (rec != null && (rec is Support))
            {
                objs.Add(rec);
            }
            else if (rec == null)
            {                
                objs.AddRange(this.Reconstructions.Cast<ViewerObject>());
                objs.AddRange(this.Supports.Cast<ViewerObject>());
            }
            else if (rec.RenderEffectEnabled || (this.m_MaterialBlock != null && this.m_MaterialBlock.RenderEffectEnabled))
            {
                if (rec != this.m_MaterialBlock)
                {
                    objs.Add(rec);
                    if (rec is Reconstruction)
                    {
                        objs.AddRange((rec as Reconstruction).Supports.Cast<ViewerObject>());
                    }
                }
            }
            else
            {
                // The object and the block both have no effect enabled, so there is nothing to
                // remove.
                return;
            }
            // The descriptor name is null when there is no block, and the default opacity comes
            // from the nesting parameters.
            Nesting.RemoveRenderEffectsForViewerObjects(
                objs, 
                this.m_MaterialBlock, 
                this.m_MaterialBlock == null ? null : this.m_MaterialBlock.MaterialDescriptor,
                this.GetNestingParameterOrDefault(NestingParam.MaterialBlockOpacity)
                );
        }

        /// <summary>
        /// Static, so it runs with explicit block data and without a Nesting instance; objs may be
        /// null or empty.
        /// </summary>
        public static void RemoveRenderEffectsForViewerObjects(List<ViewerObject> objs, ViewerObject MaterialBlock, string MaterialDescriptor, double MaterialBlockOpacityDefault)
        {
            ViewerObject block = MaterialBlock;
            // Block opacity and block effect work happens only for an existing block with its
            // effect enabled; the construction effect below is removed in every case.
            if (block != null && block.RenderEffectEnabled)
            {
                // The descriptor is first looked up by name, but a MaterialBlock whose own
                // descriptor name matches uses its own descriptor instance instead.
                MaterialBlockTypeDescriptor blockInstance = Nesting.MaterialBlockTypeProvider.GetMaterialDescriptorByName(MaterialDescriptor);
                if (MaterialBlock is DentalBaseDotNet.MaterialBlock &&
                    String.Equals((MaterialBlock as DentalBaseDotNet.MaterialBlock).MaterialDescriptor, MaterialDescriptor))
                {
                    blockInstance = (MaterialBlock as DentalBaseDotNet.MaterialBlock).MaterialDescriptorInstance;
                }
                // Opacity is restored only when the block still shows exactly the descriptor's
                // effect opacity and the default is a number. Example: effect opacity 0.3, block
                // at 0.3, default 0.8 gives 0.8; a block at 0.5 stays at 0.5.
                if (blockInstance != null && blockInstance != null && !Double.IsNaN(blockInstance.MaterialBlockRenderEffectOpacity)
                    && block.Opacity == blockInstance.MaterialBlockRenderEffectOpacity
                    && !Double.IsNaN(MaterialBlockOpacityDefault)
                    )
                {
                    block.Opacity = MaterialBlockOpacityDefault;
                }

                // A single reconstruction or a non-empty all-support list selects partial removal;
                // anything else selects full removal.
                Reconstruction rec = null;
                if (objs != null && objs.Count == 1)
                {
                    rec = objs[0] as Reconstruction;
                }
                // The Count check stops All from returning true for an empty list.
                bool allSupports = objs != null && objs.Count > 0 && objs.All(o => o is Support);
                // Null, empty, several reconstructions or a mixed list all end here. Example: two
                // reconstructions give rec null and allSupports false, so the whole block effect
                // is removed.
                if (rec == null && !allSupports) //aktuell kein Highlich (kein Klick)
                {
                    // Unlike the check above, here any non-NaN default is applied regardless of
                    // the current opacity.
                    if (block != null && block.RenderEffectEnabled &&
                        !Double.IsNaN(MaterialBlockOpacityDefault)
                        )
                    {
                        block.Opacity = MaterialBlockOpacityDefault;
                    }
                    Trace.WriteLine("Nesting.RemoveCAMBlockRenderEffect all");
                    // Full removal passes false and no object list.
                    GreenBody.RemoveCAMBlockRenderEffect(block, false);
                }
                else
                {
                    // This branch can only be reached with a non-null list, so objs.Count in the
                    // log text is safe to read.
                    Trace.WriteLine("Nesting.RemoveCAMBlockRenderEffect for objs:" + (objs != null && objs.Count == 1 ? "" + objs[0] : "" + objs.Count));
                    GreenBody.RemoveCAMBlockRenderEffect(block, true, objs);
                }
            }

            // Runs even when the block is null or its effect is off; the log text handles a null
            // list separately.
            Trace.WriteLine("Nesting.RemoveConstructionRenderEffect for objs:" + (objs == null ? "null" : objs.Count == 1 ? "" + objs[0] : "" + objs.Count));
            GreenBody.RemoveConstructionRenderEffect(block, objs);
            // A null list is replaced by an empty one, so the loop is skipped, and only ToothPart
            // entries are refreshed.
            foreach (var part in (objs ?? new List<ViewerObject>()).OfType<ToothPart>())
            {
                RenderEffectProvider.RefreshTruSmile(part, true);
            }
        }


        /// <summary>
        /// Wenn diese in Debug We true return wird kann dann jede Reconstruction in ReconstructionListBox sehene wenn auf deren Feature Line Visualizer Button clickt
        /// Das ganze kann bishere rnue inden WorkTab für ausgewählte Reconstruction erreicht werden
        /// </summary>
        public bool ShowFeatureLineVisualizer
        {
            // An unset backing value reads as false.
            get { return this._ShowFeatureLineVisualizer.GetValueOrDefault(false); }
            set
            {
                // Defaulting to !value makes an unset field differ from any assigned value, so the
                // first assignment is always stored and pushed, even false. Example: unset and set
                // to false compares true with false, so it stores false; a later false does
                // nothing.
                if (this._ShowFeatureLineVisualizer.GetValueOrDefault(!value) != value)
                {
                    this._ShowFeatureLineVisualizer = value;
                    // Only reconstructions present at the moment of the change receive the new
                    // value.
                    foreach (Reconstruction r in this.Reconstructions)
                    {
                        r.ShowFeatureLineVisualizer = this._ShowFeatureLineVisualizer.Value;
                    }
                }
            }
        }
      
        #region Automatic Nesting

        /// <summary>
        /// Automatically compares two reconstructions by their size
        /// </summary>
        public static int _ComparePlaceReconstructions(Reconstruction r1, Reconstruction r2)
        {
            // Orders reconstructions by descending XY extent length. Example: r1 10 and r2 6 give
            // 4, which returns -1, so r1 sorts before r2. Equal lengths return 0, and List.Sort
            // does not keep their order.
            double result = r1.BoundingBox.Extends.LengthXY - r2.BoundingBox.Extends.LengthXY;
            if (result < 0)
            {
                return 1;
            }
            else if (result > 0)
            {
                return -1;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Places all reconstructions on block
        /// </summary>
        public void PlaceReconstructions()
        {
            this.PlaceReconstructions(this.Reconstructions);
        }

        /// <summary>
        /// Places reconstructions on block
        /// </summary>
        public void PlaceReconstructions(List<Reconstruction> Reconstructions)
        {
            // An application setting can switch off all automatic placement.
            if (!Config.ApplicationSettings.NestingPlaceReconstructions)
            {
                return;
            }
            try
            {
                // The hourglass and the render-effect holder are disposed when the block ends,
                // including on an early return or an exception.
                using (new HourGlassHolder())
                using (UpdateRendereEffectsHolder uu = new UpdateRendereEffectsHolder(this))
                {
                    // remove reconstructions that should not be placed at all
                    Reconstructions.RemoveAll(delegate(Reconstruction rec)
                    {
                        // RemoveAll changes the list passed in, so callers see it without fixed,
                        // stabilizer, position-fixed and CNC-file reconstructions afterwards.
                        return (rec is FixedReconstructions) || (rec is Stabilizer) || rec.IsPositionFixed || rec.IsInCNCFile == true;
                    });

                    // remove stabilizers of all kept reconstructions that will be placed now
                    foreach (Reconstruction rec in Reconstructions)
                    {
                        // Stabilizers of the reconstructions that will be moved are removed before
                        // any placement starts.
                        if (rec.Stabilizer != null)
                        {
                            RemoveReconstruction(rec.Stabilizer);
                        }
                    }

                    // Sorting a copy leaves the order of the caller's list unchanged.
                    List<Reconstruction> copyOfReconstructions = new List<Reconstruction>(Reconstructions);
                    // sort by biggest
                    copyOfReconstructions.Sort(_ComparePlaceReconstructions);

                    // process remaining ones
                    HashSet<Reconstruction> notPlacedReconstructions = new HashSet<Reconstruction>();
                    for (int i = 0; i < copyOfReconstructions.Count; i++)
                    {
                        Reconstruction rec = copyOfReconstructions[i];
                        if (!(rec is FixedReconstructions) && !(rec is Stabilizer) && !rec.IsPositionFixed)
                        {
                            // The ignore set holds the earlier failures plus every later candidate
                            // that is not yet placed. Example: sorted A, B, C with A failed gives
                            // {A, C} while B is placed.
                            this._PlaceReconstructionIgnoreObjects = new HashSet<Reconstruction>(notPlacedReconstructions);
                            for (int j = i + 1; j < copyOfReconstructions.Count; j++)
                            {
                                Reconstruction r2 = copyOfReconstructions[j];
                                if (!(r2 is FixedReconstructions) && !(r2 is Stabilizer) && !r2.IsPositionFixed)
                                {
                                    this._PlaceReconstructionIgnoreObjects.Add(r2);
                                }
                            }

                            // A failed reconstruction stays in the ignore set for all later
                            // placements.
                            if (!this.PlaceReconstruction(rec))
                            {
                                notPlacedReconstructions.Add(rec);
                            }
                        }
                    }

                    return;
                }
            }
            finally
            {
                // Cleared in finally so later single placements never see a stale ignore set.
                this._PlaceReconstructionIgnoreObjects = null;
            }
        }

        /// <summary>
        /// Places the given reconstructions into a free spot on the block
        /// Gets called in the AddReconstruction-Methods
        /// </summary>
        /// <param name="rec"></param>
        public bool PlaceReconstruction(Reconstruction rec)
        {
            // Forwards to the two-argument overload with true.
            return this.PlaceReconstruction(rec, true);
        }


        public bool PlaceReconstructionDefaultHeight(Reconstruction rec)
        {
            // No reconstruction, no block or an empty block mesh means no placement.
            if (rec == null ||
                this.MaterialBlock == null || this.MaterialBlock.TriangleCount == 0)
            {
                return false;
            }
            // IsModelBuilderPart chooses which pair of default-height parameters applies.
            double cadh = this.GetNestingParameterOrDefault(
                                rec.IsModelBuilderPart
                              ? NestingParam.ReconstructionDefaultHeightCADModelBaseToolGenericMaterialForMaxMachiningAmount
                              : NestingParam.ReconstructionDefaultHeightCADModelTopToolForMaxMachiningAmount);
            double cadhD = this.GetNestingParameterOrDefault(
                                rec.IsModelBuilderPart
                              ? NestingParam.ReconstructionDefaultHeightCADModelBaseToolDentalMaterialForMaxMachiningAmount
                              : NestingParam.ReconstructionDefaultHeightCADModelTopToolDentalMaterialForMaxMachiningAmount);

            double defaultHeight;
            bool defaltHeightFromOpposit;
            // The first parameter wins and is measured along the machine Z axis. The second is
            // used only if the first is NaN and is measured from the opposite side, so the axis is
            // negated below. If both are NaN, nothing moves and false is returned.
            if (!Double.IsNaN(cadh))
            {
                defaultHeight = cadh;
                defaltHeightFromOpposit = false; // = tool coordinate space
            }
            else if (!Double.IsNaN(cadhD))
            {
                defaultHeight = cadhD;
                defaltHeightFromOpposit = true; // = repository coordinate space
            }
            else
            {
                return false;
            }


            Vec3 axisZpat = this.MachineAxisZ;
            if (defaltHeightFromOpposit)
            {
                axisZpat = -axisZpat;
            }


            // The bottom point is the reconstruction location projected onto its box face chosen
            // by axisZpat, and the top point is the block location projected the same way. The
            // offset is their distance along the axis minus the wanted height. Example: distance
            // 20 and height 5 give 15, and translating by 15 leaves a gap of 5.
            OBox3 box = rec.GetBoundingBoxO_XY(axisZpat);
            Vec3 bottomPoint = box.GetPlane(axisZpat).projectPoint(rec.Location);
            OBox3 blockBox = this.MaterialBlock.GetBoundingBoxO_XY(axisZpat);
            Vec3 topPoint = blockBox.GetPlane(axisZpat).projectPoint(this.MaterialBlock.Location);
            double offset = (topPoint - bottomPoint).Dot(axisZpat) - defaultHeight;

            // Offsets within 0.0001 are not applied, but the method still returns true.
            if (Math.Abs(offset) > 0.0001)
            {
                rec.Transform(Matrix4.Translation(axisZpat * offset));
            }
            return true;
        }


        /// <summary>
        /// Gibt ein Wert zurück wo die Translation ist und setzt auch wirklich die Transformation
        /// </summary>
        public Vec3? MoveReconstructionAwayFromMaterialBlockSupportHolderAreaIfRequired(Reconstruction rec,
            bool alsoMoveFurtherAwayFromHolderIfDesired, double? alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimit = Double.NaN)
        {
            // Preform placement or a missing block means nothing is computed, so null is returned.
            if (this.MaterialBlock == null || this.MaterialBlock.PreformPlacementUsed)
            {
                return null;
            }
            if (rec == null || this.m_MaterialBlockSupportHolderArea == null || this.m_MaterialBlockSupportHolderArea.TriangleCount == 0)
            {
                return null;
            }

            double alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimitResult = Double.NaN;
            // The default NaN means derive the pull-back limit, an explicit null disables it, and
            // a number is used as given. Derivation needs a descriptor instance and tries these in
            // order: the slot holder descriptor (only if slot, holder descriptor and value all
            // exist), then the material descriptor, then the nesting parameter, then the
            // empty-space slider parameter, and finally rec.BlockMinmumDistance.
            if (alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimit.HasValue)
            {
                alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimitResult = alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimit.Value;
                if (Double.IsNaN(alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimitResult) && this.MaterialBlock.MaterialDescriptorInstance != null)
                {
                    if (this.MaterialBlock.MaterialBlockSlot != null &&
                        this.MaterialBlock.MaterialBlockSlotHolderDescriptor != null &&
                        !Double.IsNaN(this.MaterialBlock.MaterialBlockSlotHolderDescriptor.ProductionBlankOppositHolderSideMininimumDistancePlacementOffset))
                    {
                        alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimitResult = this.MaterialBlock.MaterialBlockSlotHolderDescriptor.ProductionBlankOppositHolderSideMininimumDistancePlacementOffset;
                    }
                    else
                    {
                        alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimitResult = this.MaterialBlock.MaterialDescriptorInstance.ProductionBlankOppositHolderSideMininimumDistancePlacementOffset;
                    }
                    if (Double.IsNaN(alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimitResult))
                    {
                        alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimitResult = this.GetNestingParameterOrDefault(NestingParam.ReconstructionInitialPlacementInHolderCaseOppositHolderSideMininimumDistancePlacementOffset);
                    }
                    if (Double.IsNaN(alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimitResult))
                    {
                        alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimitResult = GetNestingParameterOrDefaultWithoutDynamicFixes(NestingParam.MaterialEmptySpaceMinSlider, this.MaterialBlock);
                        if (Double.IsNaN(alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimitResult))
                        {
                            alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimitResult = rec.BlockMinmumDistance;
                        }
                    }
                }
            }

            // Example: a minimum distance of 1.0 and an additional offset of 0.5 give a required
            // spacing of 1.5.
            double requiredSpacing = rec.BlockMinmumDistance + Config.ApplicationSettings.NestingSupportHolderReconstructionPlacementAdditionalOffset;
            double asFarAwayAsPossibleUpUntilThisDistance = Double.NaN;
            // The push-away limit stays NaN, and so is inactive, unless the flag is set and a
            // descriptor instance exists.
            if (alsoMoveFurtherAwayFromHolderIfDesired && this.MaterialBlock.MaterialDescriptorInstance != null)
            {
                asFarAwayAsPossibleUpUntilThisDistance = this.MaterialBlock.MaterialDescriptorInstance.PlaceReconstructionAsFarAsPossibleUntilThisDistanceToHolder;
            }

            Vec3 axisZm = this.MachineAxisZ;

            // Computed for the single reconstruction against the shared holder area and its axis.
            Vec3? move = Nesting.CalculateMoveReconstructionAwayFromMaterialBlockSupportHolderAreaIfRequired(this.m_MaterialBlock, axisZm, new List<ViewerObject>(){rec}, requiredSpacing, this.m_MaterialBlockSupportHolderArea, this.MaterialBlockSupportHolderAreaAxis, asFarAwayAsPossibleUpUntilThisDistance, alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimitResult);
            if (!move.HasValue)
            {
                return null;
            }
            Vec3 translation = move.Value;
            // A NaN or infinite result (cannot fit) or a zero result applies nothing, but the
            // value is still returned so the caller can tell these cases apart.
            if (!translation.isNaN_Or_Infinity && !translation.isZeroVector)
            {
                Trace.WriteLine("MoveReconstructionAwayFromMaterialBlockSupportHolderArea: " + translation.GetLength());
                // The identity check happens before the matrix changes. If the matrix was
                // identity, the new transform is baked into the mesh afterwards. The translation
                // is projected with a plane built from the machine Z axis.
                bool setLocation = rec.MatrixToWorld.isIdentity;
                rec.MatrixToWorld = rec.MatrixToWorld * Matrix4.Translation(new CPlane(axisZm).projectVector(translation));
                if (setLocation)
                {
                    rec.ApplyTransformationToMesh();
                }
            }
            // Returns the unprojected translation.
            return translation;
        }
        /// <summary>
        /// Return null if not processed and no signfigicane done.
        /// Return Vec3.Zero if we have not to move. Returns a NaN or Infinity when we model can not be ever placment into the holder
        /// </summary>
        public static Vec3? CalculateMoveReconstructionAwayFromMaterialBlockSupportHolderAreaIfRequired(ViewerObject block, Vec3 axisZ,
            List<ViewerObject> objects, 
            double requiredSpacing, ViewerObject m_MaterialBlockSupportHolderArea,
            Vec3 MaterialBlockSupportHolderAreaAxis,
            double asFarAwayAsPossibleUpUntilThisDistance = Double.NaN, double alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimit = Double.NaN)
        {
            // Missing objects, a missing holder mesh or an unusable holder axis return null,
            // meaning the case was not evaluated.
            if (objects == null || objects.Count == 0 || m_MaterialBlockSupportHolderArea == null || m_MaterialBlockSupportHolderArea.TriangleCount == 0)
            {
                return null;
            }
            if (MaterialBlockSupportHolderAreaAxis.isNaN_Or_Infinity || MaterialBlockSupportHolderAreaAxis.isZeroVector)
            {
                return null;
            }

            // Both boxes are oriented by the Z axis and the holder axis, and dirHolder is the
            // negated, normalized holder axis.
            OBox3 holderBox = m_MaterialBlockSupportHolderArea.GetBoundingBoxO_XY(axisZ, MaterialBlockSupportHolderAreaAxis);
            OBox3 objectBox = new OBox3(objects, axisZ, MaterialBlockSupportHolderAreaAxis);
            Vec3 centerObject = objectBox.Center;

            Vec3 dirHolder = -MaterialBlockSupportHolderAreaAxis.GetNormalized();

            Vec3 nearPoint = holderBox.GetNearestPoint(centerObject, false);
            Vec3 projectVecS = centerObject - nearPoint;
            double distanceToObject = projectVecS.Length;

            Vec3 dirObject = dirHolder;
            // The measuring point is the object center projected onto the object box face chosen
            // by -dirObject, and it is compared with the nearest point on the holder box.
            CPlane objectBottomPlane = objectBox.GetPlane(-dirObject);
            Vec3 objectBottomPoint = objectBottomPlane.projectPoint(centerObject); // point on bottom side of part where we would measure checking surface to holder mesh
            nearPoint = holderBox.GetNearestPoint(objectBottomPoint, false);
            Vec3 projectVec = objectBottomPoint - nearPoint;
            distanceToObject = projectVec.Length;
            double distanceInOptimalBodDirection = projectVec.Dot(dirObject);
            double distanceChange = 0;
            // At or below epsilon along the direction, the change is the required spacing, because
            // the Max term adds only 0 or a tiny value. Otherwise the change is spacing minus
            // distance. Example: spacing 1.5 and distance 0.5 give 1.0; a distance of 3 gives
            // -1.5, so no move is required.
            if (distanceInOptimalBodDirection <= Double.Epsilon)
            {
                // outside of holder => move into direction of holder
                distanceChange = requiredSpacing + Math.Max(distanceInOptimalBodDirection, 0);
            }
            else
            {
                dirObject = projectVec / distanceToObject;
                // inside of holder => we check into the direction in which we found the nearest point on the part
                distanceChange = requiredSpacing - distanceToObject;
            }

            // allow to also move further away from holder
            if (!Double.IsNaN(asFarAwayAsPossibleUpUntilThisDistance) ||
                !Double.IsNaN(alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimit))
            {
                // boardDistDirLength is the distance along dirHolder from the object box face to
                // the block box face in that same direction.
                if (block != null && block.TriangleCount > 0)
                {
                    // how far above board is the nearest point to the holder?
                    CPlane boardTopPlane = block.GetBoundingBoxO_XY(axisZ, dirHolder).GetPlane(dirHolder);
                    Vec3 boardPointA = objectBox.GetPlane(dirHolder).projectPoint(centerObject);
                    Vec3 boardPointB = boardTopPlane.projectPoint(boardPointA);
                    Vec3 boardDist = boardPointB - boardPointA;
                    double boardDistDirLength = boardDist.Dot(dirHolder);
                    if (!Double.IsNaN(boardDistDirLength))
                    {
                        if (!Double.IsNaN(asFarAwayAsPossibleUpUntilThisDistance))
                        {
                            if (!Double.IsNaN(alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimit))
                            {
                                // The push-away limit is never below the pull-back limit. Example:
                                // 2 against 3 becomes 3, while 10 against 3 stays 10.
                                asFarAwayAsPossibleUpUntilThisDistance = Math.Max(asFarAwayAsPossibleUpUntilThisDistance, alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimit); // may not be higher.. force move back inside board
                            }
                            // When the board distance reaches the limit, the result shifts by
                            // exactly the excess. Example: distance 12 and limit 10 return
                            // dirHolder times 2. Otherwise the pull-back limit takes this value
                            // and the check below runs.
                            if (boardDistDirLength >= asFarAwayAsPossibleUpUntilThisDistance)
                            {
                                // we schieb das modell so weit wie möglich von holder weg bis zum erlaub limit
                                return dirHolder * (boardDistDirLength - asFarAwayAsPossibleUpUntilThisDistance);
                            }
                            // if nothing changed yet => continue
                            alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimit = asFarAwayAsPossibleUpUntilThisDistance;
                        }
                        if (!Double.IsNaN(alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimit))
                        {
                            // Only applies when the object already lies inside the board limit and
                            // clears the holder by more than the spacing (negative change). The
                            // shift is the smaller of the shortfall to the limit and that slack.
                            // Example: board 1, limit 3 and change -5 give min(2, 5) = 2, returned
                            // as dirHolder times -2.
                            if (boardDistDirLength <= alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimit &&
                                distanceChange < 0) // schieb das modell nur ein kleine Stück vom Halterrand wennn es sehr knapp am Rand sonst ist
                            {
                                double forceMoveAwayFromHolderMax = Math.Min(-(boardDistDirLength - alwaysTryToToMoveTowardsHolderInsideBlankUntilThisOffsetLimit), -distanceChange);
                                if (forceMoveAwayFromHolderMax > 0)
                                {
                                    return dirHolder * -forceMoveAwayFromHolderMax;
                                }
                            }
                        }
                    }
                }
            }

            // normaler abstand bleibt sicher von haltern (holccer and block zwischenraum ansich ist normal ok also abstand einhalten)
            if (!Double.IsNaN(distanceChange) && distanceChange > 0)
            {
                // A positive change returns dirHolder scaled by it; a negative, zero or NaN change
                // falls through to Vec3.Zero.
                return dirHolder * distanceChange;
            }
            // we do not need to move
            return Vec3.Zero;
        }

        /// <summary>
        /// Tries to locate the given reconstructions to have the correct position,
        /// according to the datas internal position information
        /// </summary>
        public bool? PlaceReconstructionAccordingToExternalImportedNestingInfromation(Reconstruction rec, bool? preserveXYPosition)
        {
            // Blocks, stabilizers and fixed reconstructions are not touched, and null reports
            // that.
            if (rec == null || rec is MaterialBlock || rec is Stabilizer || rec.IsPositionFixed)
            {
                return null;
            }

            Vec3 oldLocation = rec.Location;

            // When the caller gives no choice, the XY position is kept only if more than one
            // reconstruction exists.
            if (!preserveXYPosition.HasValue)
            {
                preserveXYPosition = ReconstructionCount > 1;
            }

            // A missing, zero or identity imported matrix changes nothing and returns false.
            Matrix4 imagedM = rec.ExternalNestingInformationBlankMatrix.GetValueOrDefault(Matrix4.Zero);
            if (imagedM.isZero || imagedM.isIdentity)
            {
                return false;
            }
            // With no block or no blank matrix, the identity is used.
            Matrix4 materialTransform = this.MaterialBlock != null ? this.MaterialBlock.MatrixGenericMaterialBlankToMachineCoordinateSystem.GetValueOrDefault(Matrix4.Identity) : Matrix4.Identity;

            // The imported matrix is orthogonalized first, and the new MatrixToWorld replaces any
            // earlier transform completely.
            imagedM = imagedM.GetNearestOrthogonalMatrix3(true);
            // transform points based on nesting machine matrix and generic to internal machine coordinate system
            rec.MatrixToWorld = imagedM.Inverse() * materialTransform;

            // The old-to-new location difference is projected with a plane built from the machine
            // Z axis through the new location and added back, so the earlier position returns
            // within that plane while the imported position along the axis stays.
            if (preserveXYPosition.GetValueOrDefault(false))
            {
                rec.Location +=
                    new CPlane(this.MachineAxisZ, rec.Location).projectVector(oldLocation - rec.Location);
            }
            return true;
        }

        #endregion
    }
}
