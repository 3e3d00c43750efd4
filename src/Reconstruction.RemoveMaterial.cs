/*
 * Builds the material-removal description for one reconstruction and shows where that
 * reconstruction lacks material in a block. GenerateRemoveMaterialProperties gathers the
 * empty-space distance, stamp-out axis, per-part extra removal directions and holder clamp data
 * into a GreenBody.RemoveMaterialProperties. VisualizeMissingMaterial builds one of these for each
 * collider, passes the list to GreenBody.VisualizePointsOutsideBlock, merges the per-property
 * result flags per reconstruction and switches on a timed colour texture. The same partial class
 * also keeps the registered supports and re-applies nesting settings to them, and offers helpers
 * for parts and clamping of the material empty space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Diagnostics.Contracts;
using System.Windows.Media.Media3D;
using DentalData;
using DentalBaseDotNet;
using System.Windows.Threading;
using System.Windows.Shapes;
using static DentalData.Config;
using Path = System.IO.Path;
using System.IO;
using ExoNetBinarySerialization;
using System.Drawing;
using System.Drawing.Imaging;
using System.Xml.Serialization;
using MessageBox = System.Windows.MessageBox;
using DentalHelperLib;
using System.Windows.Controls;

namespace DentalNesting
{
	public partial class Reconstruction : ViewerObject
	{
		/// <summary>
		/// Keeps BlockMinmumDistance inside the slider range from the nesting parameters,
		/// preferring the virtual-gingiva limits when they are positive numbers. Returns true only
		/// when it had to call SetMaterialEmptySpace. Example: min 0.5, max 2.0 and a distance of
		/// 0.3 gives SetMaterialEmptySpace(0.5, angle) and true. An in-range, NaN or non-positive
		/// distance leaves the distance as it is and returns false.
		/// </summary>
		public bool ClampMaterialEmptySpaceToAllowedRange()
		{
			double matspd_min = GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceMinSlider);
			double matspd_max = GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceMaxSlider);
			if (HasVirtualGingivaDesign) 
			{
				double matspd_min_virt = GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceMinSliderIfVirtualGingivaExists);
				// A NaN or non-positive virtual-gingiva value keeps the normal slider limit.
				if (!double.IsNaN(matspd_min_virt) && matspd_min_virt > 0)
				{
					matspd_min = matspd_min_virt;
				}

				double matspd_max_virt = GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceMaxSliderIfVirtualGingivaExists);
				if (!double.IsNaN(matspd_max_virt) && matspd_max_virt > 0)
				{
					matspd_max = matspd_max_virt;
				}
			}

			// NaN or non-positive distances are not clamped at all.
			if (!double.IsNaN(BlockMinmumDistance) && BlockMinmumDistance > 0)
			{
				if (BlockMinmumDistance < matspd_min)
				{
					// The current side angle is passed through unchanged when only the distance is
					// corrected.
					SetMaterialEmptySpace(matspd_min, m_BlockMaterialSpaceAngle);
					return true;
				}
				if (BlockMinmumDistance > matspd_max)
				{
					SetMaterialEmptySpace(matspd_max, m_BlockMaterialSpaceAngle);
					return true;
				}
			}
			// With no clamping needed, a positive side angle is reset to zero.
			if (m_BlockMaterialSpaceAngle > 0)
			{
				m_BlockMaterialSpaceAngle = 0;
			}
			return false;
		}

		/// <summary>
		/// The effective empty space is the larger of the reconstruction's own minimum and the
		/// block's minimum, e.g. 0.3 and 0.5 give 0.5.
		/// </summary>
		public double MinimumDistance { get { return Math.Max(ReconstructionMinimumDistance, BlockMinmumDistance); } }

		#region milling axis
		/// <summary>
		/// In premill-abutment mode the nesting's fixed Z stamp-out axis is used as is; otherwise
		/// the milling axis is computed and clamped to the stamp-out axis limits.
		/// </summary>
		public Vec3 CalculateStampOutAxis()
		{
			if (this.Nesting != null && this.Nesting.InPremillAbutmentMode)
			{
				return this.Nesting.StampOutAxisZ;
			}
			return CalculateMillingAxis(true, ClampMachineAxisLimits.StampOut);
		}

		#endregion

		/// <summary>
		/// Fills a removal description: the curve-smoothing settings are always copied from the
		/// application settings, but the distances, axes, sub-parts and holder data are set only
		/// for nesting colliders, so for any other reconstruction the result carries just the
		/// smoothing values. With useExistingVisualizationDistanceMarker the current distance
		/// marker is reused when it exists and is not disposed.
		/// </summary>
		public GreenBody.RemoveMaterialProperties GenerateRemoveMaterialProperties(bool useExistingVisualizationDistanceMarker = false)
		{
			GreenBody.RemoveMaterialProperties r = new GreenBody.RemoveMaterialProperties();

			r.NestingSmoothDistanceMarkerCurves = ApplicationSettings.NestingSmoothDistanceMarkerCurves;
			r.NestingSmoothDistanceMarkerCurvesMaxSkipLength = ApplicationSettings.NestingSmoothDistanceMarkerCurvesMaxSkipLength;
			r.NestingSmoothDistanceMarkerCurvesMaxInteriorError = ApplicationSettings.NestingSmoothDistanceMarkerCurvesMaxInteriorError;
			r.NestingSmoothDistanceMarkerCurvesMaxExteriorError = ApplicationSettings.NestingSmoothDistanceMarkerCurvesMaxExteriorError;
			r.NestingSmoothDistanceMarkerCurvesSubdivisionLimit = ApplicationSettings.NestingSmoothDistanceMarkerCurvesSubdivisionLimit;
			r.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit = ApplicationSettings.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit;

			if (this.IsNestingCollider)
			{
				Reconstruction thiss = this;
				double zOffsetFactor = 0.0;
				// Stabilizers get the lowest possible Z offset and, like fixed reconstructions,
				// ignore missing material.
				if (thiss is Stabilizer)
				{
					zOffsetFactor = double.MinValue;
					r.ignoreMissingMaterial = true;
				}
				if (thiss is FixedReconstructions)
				{
					r.ignoreMissingMaterial = true;
				}

				// The empty space is the effective MinimumDistance of this reconstruction.
				double matspd = 0;
				{
					matspd += this.MinimumDistance;
				}

				r.ZOffset = zOffsetFactor;
				r.SideAngle = this.BlockMaterialSpaceAngle;
				r.MaterialEmptySpace = matspd;
				r.MaterialToRemove = thiss;
				r.StampOutAxisWorld = CalculateStampOutAxis();
				r.typeFlag = this.RemoveMaterialProperties_TypeFlag; ;
				if (useExistingVisualizationDistanceMarker && this.m_DistanceMarker != null && !this.m_DistanceMarker.IsDisposedViewerObject)
				{
					r.optionalExistingDistanceMarkerOpenWithTwoConnectionCurvesMarked = m_DistanceMarker;
				}

				// Lower bound for most per-part offsets below: the configured factor times the
				// block distance. Example: factor 1.5 and distance 0.4 give 0.6, so a configured
				// offset of 0.3 is raised to 0.6 by the Math.Max calls.
				double globalStampOutApplyDistanceMax = this.GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_ApplyStampOutDistanceMaxFactor) * this.BlockMinmumDistance;

				bool globalApplyToBlockDistanceMarkerOpenParts = true;
				// Premill-abutment mode replaces the stamp-out axis with the nesting's Z axis and
				// turns off all secondary-direction sub-parts.
				if (this.Nesting.InPremillAbutmentMode)
				{
					r.StampOutAxisWorld = this.Nesting.StampOutAxisZ;
					globalApplyToBlockDistanceMarkerOpenParts = false;
				}

				// Each part of the reconstruction, in global coordinates, may add up to two extra
				// removal directions (passes 0 and 1), each as a RemoveMaterialPropertiesPart in
				// r.additionalSubParts.
				if (m_Parts != null && m_Parts.Count > 0 && ApplicationSettings.NestingStampOutInSecondaryDirections && globalApplyToBlockDistanceMarkerOpenParts) 
				{
					List<Part> partsGlobalCS = this.PartsInGlobalCS;
					for (int kz = 0; kz < partsGlobalCS.Count; kz++)
					{
						SurfaceType pType = partsGlobalCS[kz].surfaceType;
						Part part = partsGlobalCS[kz];

						bool partIsAttachment = false;
						bool partUsesPreparationMargin = true;
						// Abutments always use the preparation-margin path; bite splints use it
						// only when that setting is on and a preparation margin with a positive
						// point count exists, so a null size also takes them off this path.
						if (pType != SurfaceType.abutment)
						{
							if (pType != SurfaceType.biteSplint || !ApplicationSettings.NestingStampOutInSecondaryDirectionsBiteSplints)
							{
								partUsesPreparationMargin = false;
							}
							else
							{
								int? meMarginAbutment = this.GetMeshData_PointArraySize("SubObject_MarginPreparation_" + part.SubObjectID.ToString());
								if (!(meMarginAbutment > 0))
								{
									partUsesPreparationMargin = false;
								}
							}
						}

						if (partUsesPreparationMargin)
						{
							Vec3 msax = part.axisInsertion;
							Vec3 axisSecond = Vec3.Zero;
							// The second direction is the secondary axis, or the occlusal axis for
							// attachments, bridges, bars and cover frameworks when no valid
							// secondary axis exists.
							if (!part.axisSecondary.isNaN_Or_Infinity && !part.axisSecondary.isZeroVector)
							{
								axisSecond = part.axisSecondary;
							}
							else if (!part.axisO.isNaN_Or_Infinity && !part.axisO.isZeroVector) {
								bool partHasOcclusal = part.IsAttachment || part.surfaceType == SurfaceType.Bridge || part.surfaceType == SurfaceType.bars || part.surfaceType == SurfaceType.coverFramework;
								if (partHasOcclusal) {
									axisSecond = part.axisO;
								}
							}

							// The main axis falls back from the insertion axis to the bridge
							// insertion axis and then to the occlusal axis; a part with none of
							// them valid is skipped.
							if (msax.isZeroVector || msax.isNaN_Or_Infinity)
							{
								msax = part.axisInsertionForBridge;
							}
							if (msax.isZeroVector || msax.isNaN_Or_Infinity)
							{
								msax = part.axisO;
							}
							if (msax.isZeroVector || msax.isNaN_Or_Infinity)
							{
								continue;
							}

							// The second pass runs only for a valid second axis whose dot product
							// with the main axis is not within 0.0001 of 1, so a copy of the main
							// direction is not added twice.
							bool axis_secondOperationValid = axisSecond.isNaN_Or_Infinity == false && axisSecond.isZeroVector == false && Math.Abs(msax.Dot(axisSecond) - 1) > 0.0001;

							for (int secondaxis_operation = 0; secondaxis_operation < 2; secondaxis_operation++)
							{
								if (secondaxis_operation == 1 && !axis_secondOperationValid)
								{
									continue;
								}

								Vec3 msxin = secondaxis_operation == 0 ? msax : axisSecond; 

								// An abutment axis that points against the stamp-out axis (dot
								// below -0.2) is flipped to the same side.
								if (part.surfaceType == SurfaceType.abutment)
								{
									if (msxin.Dot(r.StampOutAxisWorld) < -0.2)
									{
										msxin = (-msxin);
									}
								}

								GreenBody.RemoveMaterialPropertiesPart rpart = new GreenBody.RemoveMaterialPropertiesPart();

								rpart.surfaceTypeRestriction = SurfaceType.abutment;

								{
									// The sub-part is added only when this part's preparation
									// margin has points; without them nothing is added for either
									// pass.
									rpart.partMarginInsteadOfSurfaceType = this.GetMeshData_PointArray("SubObject_MarginPreparation_" + part.SubObjectID.ToString(), true);

									if (rpart.partMarginInsteadOfSurfaceType != null && rpart.partMarginInsteadOfSurfaceType.Count > 0)
									{
										// The second pass applies only to telescope and abutment
										// reconstruction types, with their own offsets; any other
										// type, or a NaN offset, adds nothing.
										if (secondaxis_operation == 1)
										{
											if (part.recoType == (int)RecoType.Telescope)
											{
												rpart.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_Telescope);
												if (double.IsNaN(rpart.additionalOffset))
												{
													continue;
												}
												rpart.additionalOffset = Math.Max(globalStampOutApplyDistanceMax, rpart.additionalOffset);
											}
											else if (part.recoType == (int)RecoType.Abutment)
											{
												// Abutments restrict the second pass to the positive
												// axis side.
												rpart.partAxisSignRestriction = 1;
												rpart.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_Abutment);
												if (double.IsNaN(rpart.additionalOffset))
												{
													continue;
												}
												rpart.additionalOffset = Math.Max(globalStampOutApplyDistanceMax, rpart.additionalOffset);
											}
											else
											{
												continue;
											}

										}
										else
										{
											// The first pass uses the bite-splint offset or the
											// preparation-border offset; a NaN value means the
											// direction is not wanted.
											rpart.additionalOffset = GetNestingParameterOrDefault(pType == SurfaceType.biteSplint ? NestingParam.RemoveMaterialAxisOffset_BiteSplint : NestingParam.RemoveMaterialAxisOffset_PreparationBorder);
											if (double.IsNaN(rpart.additionalOffset))
											{
												continue;
											}
											rpart.additionalOffset = Math.Max(globalStampOutApplyDistanceMax, rpart.additionalOffset);
											// Implant locators, bite splints, DBC and implant
											// bridges restrict removal to the negative axis side;
											// other types keep the default sign restriction.
											if (part.recoType == (int)RecoType.ImplantLocator)
											{
												rpart.partAxisSignRestriction = -1;
											}
											else if (pType == SurfaceType.biteSplint || part.recoType == (int)RecoType.DBC || part.recoType == (int)RecoType.ImplantBridge)
											{
												rpart.partAxisSignRestriction = -1;
											}
										}

										rpart.surfaceTypeRestrictionCenter = partsGlobalCS[kz].centerOfGravity;
										rpart.partAxis = msxin;
										// Every sub-part axis is clamped to the machine axis
										// limits before it is stored.
										rpart.partAxis = Nesting.ClampAxis(rpart.partAxis, ClampMachineAxisLimits.Machine);

										if (r.additionalSubParts == null)
										{
											r.additionalSubParts = new List<GreenBody.RemoveMaterialPropertiesPart>();
										}
										r.additionalSubParts.Add(rpart);
									}
								}
							}
							// Parts handled by the preparation-margin path never reach the
							// type-specific handling below.
							continue;
						}

						{
							// Screw channels, bridges, bars and cover frameworks always continue;
							// other types continue only as attachments, implant geometry, carbon
							// or MCR crowns or scan bodies. partIsAttachment is only read for
							// types outside the first group.
							if (pType != SurfaceType.screwChannel && pType != SurfaceType.Bridge && pType != SurfaceType.bars && pType != SurfaceType.coverFramework)
							{
								partIsAttachment = partsGlobalCS[kz].IsAttachment;
								if (!partIsAttachment && pType != SurfaceType.ImplantGeometry && pType != SurfaceType.carbonCrown && pType != SurfaceType.mcrCrown && pType != SurfaceType.scanBody)
								{
									continue;
								}
							}
						}

						// Holds the axis accepted in pass 0 so pass 1 can skip an almost identical
						// insertion axis; it stays zero when pass 0 added nothing.
						Vec3 axisOcclude = Vec3.Zero;
						for (int secondaxis_operation = 0; secondaxis_operation < 2; secondaxis_operation++)
						{
							// Pass 0 uses the secondary axis (or the occlusal axis when the
							// secondary one is invalid), pass 1 the insertion axis.
							Vec3 axisS = part.axisSecondary.isNaN_Or_Infinity || part.axisSecondary.isZeroVector ? part.axisO : part.axisSecondary;
							Vec3 axisI = partsGlobalCS[kz].axisInsertion;
							Vec3 msxin = secondaxis_operation == 0 ? axisS : axisI;

							if (secondaxis_operation == 1 && msxin.Dot(axisOcclude) >= 0.9999)
							{
								continue;
							}

							// Axes that are invalid or within 0.0001 of parallel or antiparallel
							// to the stamp-out axis are skipped.
							if (msxin.isNaN_Or_Infinity || msxin.isZeroVector || Math.Abs(msxin.Dot(r.StampOutAxisWorld)) >= 0.9999)
							{
								continue;
							}

							GreenBody.RemoveMaterialPropertiesPart rpart = new GreenBody.RemoveMaterialPropertiesPart();
							rpart.surfaceTypeRestriction = pType;
							rpart.partAxisSignRestriction = 0;
							rpart.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_Default);
							// Attachments use only pass 0, with the attachment offset and no sign
							// restriction.
							if (partIsAttachment)
							{
								if (secondaxis_operation == 1)
								{
									continue;
								}
								rpart.partAxisSignRestriction = 0;
								rpart.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_Attachment);
							}

							// Angulated screw channels use two margins: pass 0 removes on the
							// positive side above the bend, pass 1 on the negative side at the
							// implant geometry. Straight channels use the implant-geometry margin
							// in both passes without sign restriction.
							if (pType == SurfaceType.screwChannel)
							{
								bool? scrAngLo = IsScrewChannelAngulatedOfElementIndexInBridge(part.ElementIndexInBridge);

								if (scrAngLo.GetValueOrDefault(false))
								{
									if (secondaxis_operation == 1)
									{
										rpart.partAxisSignRestriction = -1;
										rpart.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_ScrewChannel);
										rpart.partMarginInsteadOfSurfaceType = this.GetMeshData_PointArray("SubObject_MarginScrewOnImplantGeometry_" + part.SubObjectID.ToString(), true);
									}
									else
									{
										rpart.partAxisSignRestriction = 1;
										rpart.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_ScrewChannel);
										rpart.partMarginInsteadOfSurfaceType = this.GetMeshData_PointArray("SubObject_MarginScrewAboveAngulatedBend_" + part.SubObjectID.ToString(), true);
									}
								}
								else
								{
									rpart.partAxisSignRestriction = 0;
									rpart.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_ScrewChannel);
									rpart.partMarginInsteadOfSurfaceType = this.GetMeshData_PointArray("SubObject_MarginScrewOnImplantGeometry_" + part.SubObjectID.ToString(), true);
								}
							}
							else if (pType == SurfaceType.ImplantGeometry || pType == SurfaceType.scanBody)
							{
								// Implant geometry uses only pass 1; scan bodies also use pass 0
								// when HasRelevantAxisOcclusal is true.
								if (secondaxis_operation == 0 && (part.surfaceType != SurfaceType.scanBody || part.HasRelevantAxisOcclusal != true))
								{
									continue;
								}
								rpart.partAxisSignRestriction = -1;

								if (pType == SurfaceType.scanBody)
								{
									// A scan body's pass 1 follows its emergence-profile margin;
									// its pass 0 is limited to abutment and telescope types on the
									// positive side, and other types add nothing in pass 0.
									if (secondaxis_operation == 1)
									{
										rpart.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_EmergenceProfile);
										if (double.IsNaN(rpart.additionalOffset))
										{
											continue;
										}
										rpart.additionalOffset = Math.Max(globalStampOutApplyDistanceMax, rpart.additionalOffset);
										rpart.partMarginInsteadOfSurfaceType = this.GetMeshData_PointArray("SubObject_MarginEmergenceProfile_" + part.SubObjectID.ToString(), true);
									}
									else if (part.recoType == (int)RecoType.Abutment)
									{
										rpart.partAxisSignRestriction = 1;
										rpart.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_Abutment);
										if (double.IsNaN(rpart.additionalOffset))
										{
											continue;
										}
										rpart.additionalOffset = Math.Max(globalStampOutApplyDistanceMax, rpart.additionalOffset);
									}
									else if (part.recoType == (int)RecoType.Telescope)
									{
										rpart.partAxisSignRestriction = 1;
										rpart.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_Telescope);
										if (double.IsNaN(rpart.additionalOffset))
										{
											continue;
										}
										rpart.additionalOffset = Math.Max(globalStampOutApplyDistanceMax, rpart.additionalOffset);
									}
									else
									{
										continue;
									}
								}
								else
								{
									// Implant geometry offsets are not raised to the global
									// minimum, unlike the scan-body offsets.
									rpart.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_ImplantGeometry);
									if (double.IsNaN(rpart.additionalOffset))
									{
										continue;
									}
									rpart.partMarginInsteadOfSurfaceType = this.GetMeshData_PointArray("SubObject_MarginImplantGeometry_" + part.SubObjectID.ToString(), true);
								}

							}
							else if (pType == SurfaceType.Bridge)
							{
								// Bridges add only pass 0, on the positive side, with the abutment
								// offset.
								if (secondaxis_operation == 1)
								{
									continue;
								}
								rpart.partAxisSignRestriction = 1;
								rpart.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_Abutment);
								if (double.IsNaN(rpart.additionalOffset))
								{
									continue;
								}
								rpart.additionalOffset = Math.Max(globalStampOutApplyDistanceMax, rpart.additionalOffset);

								// The margin comes from the first scan body on the same tooth;
								// with none, no margin is set.
								foreach (var storedPart in partsGlobalCS)
								{
									var ee = storedPart;
									if (ee.surfaceType == SurfaceType.scanBody && ee.ToothIndexOnJaw == part.ToothIndexOnJaw)
                                    {
										rpart.partMarginInsteadOfSurfaceType = this.GetMeshData_PointArray("SubObject_MarginEmergenceProfile_" + ee.SubObjectID.ToString(), true);
										break;
									}
								}

							}
							else if (pType == SurfaceType.bars)
							{
								// Bars add only pass 0, on the positive side, with the telescope
								// offset.
								if (secondaxis_operation == 1)
								{
									continue;
								}
								rpart.partAxisSignRestriction = 1;
								rpart.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_Telescope);
								if (double.IsNaN(rpart.additionalOffset))
								{
									continue;
								}
								rpart.additionalOffset = Math.Max(globalStampOutApplyDistanceMax, rpart.additionalOffset);

								// Scans all parts for a margin on the same tooth: a scan body's
								// emergence profile, or the preparation margin of a carbon crown
								// or abutment, stopping at the first one with points. An empty
								// scan-body margin only moves on to the next part.
								foreach (var storedPart in partsGlobalCS)
                                {
									var ee = storedPart;
									var ets = ee.surfaceType;
									if (ets == SurfaceType.scanBody && ee.ToothIndexOnJaw == part.ToothIndexOnJaw)
									{
										rpart.partMarginInsteadOfSurfaceType = this.GetMeshData_PointArray("SubObject_MarginEmergenceProfile_" + ee.SubObjectID.ToString(), true);

										if (rpart.partMarginInsteadOfSurfaceType == null || rpart.partMarginInsteadOfSurfaceType.Count <= 0)
                                        {
											continue;
                                        }

										break;
									}
									if (ets == SurfaceType.carbonCrown || ets == SurfaceType.abutment) 
									{
										if (ee.ToothIndexOnJaw == part.ToothIndexOnJaw)
										{
											rpart.partMarginInsteadOfSurfaceType = this.GetMeshData_PointArray("SubObject_MarginPreparation_" + ee.SubObjectID.ToString(), true);
											
											if (rpart.partMarginInsteadOfSurfaceType != null && rpart.partMarginInsteadOfSurfaceType.Count > 0)
											{
												break;
											}
										}
									}
								}
							}
							else if (pType == SurfaceType.carbonCrown || pType == SurfaceType.mcrCrown)
							{
								// Carbon and MCR crowns add only pass 1, removing on the negative
								// side below the preparation margin with the crown-bottom offset.
								if (secondaxis_operation == 0)
								{
									continue;
								}
								rpart.partAxisSignRestriction = -1;
								rpart.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_CrownBottom);
								if (double.IsNaN(rpart.additionalOffset))
								{
									continue;
								}
								rpart.additionalOffset = Math.Max(globalStampOutApplyDistanceMax, rpart.additionalOffset);
								rpart.partMarginInsteadOfSurfaceType = this.GetMeshData_PointArray("SubObject_MarginPreparation_" + part.SubObjectID.ToString(), true);
							}

							// Catches a NaN offset for the types without their own check, such as
							// the default, attachment and screw-channel offsets.
							if (double.IsNaN(rpart.additionalOffset))
							{
								continue;
							}

							rpart.surfaceTypeRestrictionCenter = partsGlobalCS[kz].centerOfGravity;
							rpart.partAxis = msxin;
							// Stores the unclamped axis for the pass 1 comparison above.
							axisOcclude = msxin;
							rpart.partAxis = Nesting.ClampAxis(rpart.partAxis, ClampMachineAxisLimits.Machine);

							if (r.additionalSubParts == null)
							{
								r.additionalSubParts = new List<GreenBody.RemoveMaterialPropertiesPart>();
							}
							r.additionalSubParts.Add(rpart);
						}
					}
				}

				// Holder clamp open-area data is passed on only when the reconstruction uses such
				// a definition and the nesting has a material block.
				bool removeMaterialHolderClampOpenAreaDefinitionValid = this.HolderClampOpenAreaDefinitionUsedInReconstruction &&
																		this.Nesting != null && this.Nesting.MaterialBlock != null && HolderClampOpenArea_GetDefinitionUsedInReconstruction() != null;
				if (removeMaterialHolderClampOpenAreaDefinitionValid)
				{
					r.HolderClampOpenAreaDefinitionActive = true;
					r.HolderClampOpenAreaDefinition = HolderClampOpenArea_GetDefinitionUsedInReconstructionForCpp(null);
					// A holder collision object that is already set is kept; otherwise the
					// definition's object is used.
					if (r.HolderCollisionObject == null)
					{
						r.HolderCollisionObject = r.HolderClampOpenAreaDefinition.HolderCollisionObject;
					}

					r.GreenBodyHolderClampOpenAreaDefinition_StartAngle = this.HolderClampOpenArea_StartAngle;
					r.GreenBodyHolderClampOpenAreaDefinition_EndAngle = this.HolderClampOpenArea_EndAngle;
				}
			}

			return r;
		}

		/// <summary>
		/// Returns null when the block or list is missing or empty; otherwise a map from each
		/// collider to the OR of its result flags. With
		/// forceVisualizationOfBadMaterialUsingOldValues no new check runs, the map stays empty and
		/// the highlight is switched on with the textures as they are.
		/// </summary>
		public static Dictionary<Reconstruction, int> VisualizeMissingMaterial(MaterialBlock mbTest, List<Reconstruction> recos, bool forceVisualizationOfBadMaterialUsingOldValues, NestingCollisionObject additionalAlreadyUsedBlankSpaceMarkers, NestingCollisionObject mergedCollider, Bitmap forbiddenAreaMask, ViewerObject optional_error_marker)
		{
			if (mbTest == null || recos == null || recos.Count == 0)
			{
				return null;
			}

			int res = 0;
			Dictionary<Reconstruction, int> outResults = new Dictionary<Reconstruction, int>();

			bool blankResFlagsAnyBadNesting = false;
			if (!forceVisualizationOfBadMaterialUsingOldValues) 
			{

				List<GreenBody.RemoveMaterialProperties> propsaylist = new List<GreenBody.RemoveMaterialProperties>();
				for (int i = 0; i < recos.Count; i++)
				{
					var rec = recos[i];
					if (!rec.IsNestingCollider)
					{
						continue;
					}

					// Each collider starts at zero, so colliders without findings still appear in
					// the result.
					outResults[rec] = 0;

					propsaylist.Add(rec.GenerateRemoveMaterialProperties(useExistingVisualizationDistanceMarker: true));
				}

				// Bit 1 turns off the collision check outside the block area. It comes from the
				// block's material descriptor, or the nesting block's descriptor when the block
				// has none, and only without any descriptor from the application default.
				int removeMaterialBlockSpaceCheckFlags = 0;
				{
					MaterialBlockTypeDescriptor matDesc = null;
					if (mbTest != null)
					{
						matDesc = mbTest.MaterialDescriptorInstance;

						if (matDesc == null && mbTest.Nesting.MaterialBlock != null)
						{
							matDesc = mbTest.Nesting.MaterialBlock.MaterialDescriptorInstance;
						}

						if (matDesc != null)
						{
							if (matDesc.DisableOutsideBlockAreaCollisionCheck)
							{
								removeMaterialBlockSpaceCheckFlags |= 1;
							}
						}
						else if (ApplicationSettings.NestingDisableOutsideBlockAreaCollisionCheckDefault)
						{
							removeMaterialBlockSpaceCheckFlags |= 1;
						}
					}
				}
				// The call fills resultInt1 on each property; its own return value is checked for
				// bits 1 and 2 below.
				res = GreenBody.VisualizePointsOutsideBlock(mbTest, removeMaterialBlockSpaceCheckFlags, propsaylist, 1, additionalAlreadyUsedBlankSpaceMarkers, mergedCollider, forbiddenAreaMask, optional_error_marker);
				for (int i = 0; i < propsaylist.Count; i++)
				{
					var prop = propsaylist[i];
					// Flags are merged by bitwise OR, so a reconstruction with several properties
					// keeps every bit that was reported.
					Reconstruction rec = prop.MaterialToRemove as Reconstruction;
					var rees = prop.resultInt1;
					if (rec != null && rees != 0)
                    {
						if (!outResults.ContainsKey(rec))
						{
							outResults[rec] = rees;
						}
						else
						{
							outResults[rec] = outResults[rec] | rees;
						}
					}

				}

				blankResFlagsAnyBadNesting = (res & 1) != 0;
			}
				// Highlights are cleared only when the result has neither bit 1 nor bit 2 set,
				// and not when the highlight is forced with the old values.
				if ((res & 2) == 0 && blankResFlagsAnyBadNesting == false && forceVisualizationOfBadMaterialUsingOldValues == false)
				{
                    for (int i = 0; i < recos.Count; i++)
                    {
                        recos[i].SetTexture(texCoordIdx1, false, null);
                    }
				}
				else
				{
					// When the highlight is needed, a three-colour texture is switched on only if
					// it is not on yet, and a new timer switches it off after the configured
					// number of seconds; texture coordinates are refreshed for every
					// reconstruction either way.
					for (int i = 0; i < recos.Count; i++)
					{
						var reco = recos[i];
						if (reco.IsTextureEnabled(texCoordIdx1) == false)
						{
							reco.SetTexture(texCoordIdx1, true, ITexture.CreateDiscreteColorTexture1D(reco.Viewer, new Color[] { Color.Green, Color.Yellow, Color.Red }));
							try
							{
								// The previous timer is stopped and its handler detached so an
								// older tick cannot switch off the new highlight early; if this
								// throws, the reference is just dropped.
								if (reco._VisualizeMissingMaterial_TimeOff != null)
								{
									reco._VisualizeMissingMaterial_TimeOff.Stop();
									reco._VisualizeMissingMaterial_TimeOff.Tick -= reco._VisualizeMissingMaterial_TimeOff_Tick;
								}
							}
							catch (Exception)
							{
								reco._VisualizeMissingMaterial_TimeOff = null;
							}
							
							reco._VisualizeMissingMaterial_TimeOff = new DispatcherTimer();
							reco._VisualizeMissingMaterial_TimeOff.Tick += reco._VisualizeMissingMaterial_TimeOff_Tick;
							reco._VisualizeMissingMaterial_TimeOff.Interval = new TimeSpan(0, 0, 0, ApplicationSettings.NestingVisualizeMissingMaterialTimeOffSeconds, 0);
							reco._VisualizeMissingMaterial_TimeOff.Start();
						}
						reco.RefreshTextureCoordinates();
					}
                    return outResults;
				}
			return outResults;
		}

		/// <summary>
		/// Timer callback: stops the timer and disposes the nesting's optional error marker even
		/// for a disposed reconstruction, then for a live one turns the highlight texture off and
		/// asks for a redraw.
		/// </summary>
		private void _VisualizeMissingMaterial_TimeOff_Tick(object sender, EventArgs e)
		{
			try
			{
				if (this._VisualizeMissingMaterial_TimeOff != null)
				{
					this._VisualizeMissingMaterial_TimeOff.Stop();
				}
			}
			catch (Exception)
			{
			}

			if (this.Nesting != null && this.Nesting._optional_error_marker != null)
			{
				this.Nesting._optional_error_marker.Dispose();
			}

			if (this.IsDisposedViewerObject)
			{
				return;
			}

			this.SetTexture(texCoordIdx1, false, null);
			this.Scene.EnforceDrawSoon();
		}
		#region support handling

		/// <summary>
		/// Null or disposed supports are ignored, and a support already in the list is not added a
		/// second time.
		/// </summary>
		public void RegisterSupport(Support s)
		{
			if (s == null || s.IsDisposedViewerObject)
			{
				return;
			}

			if (!m_Supports.Contains(s))
			{
				m_Supports.Add(s);
			}
		}

		public void UnregisterSupport(Support s)
		{
			if (s == null) return;
			m_Supports.Remove(s);
		}

		/// <summary>
		/// Re-runs support updates without applying any nesting diameter or disconnect setting.
		/// </summary>
		public void UpdateSupports()
		{
			this.UpdateSupports(false, false, false);
		}

		/// <summary>
		/// Applies only the disconnect percentage and type from the nesting settings to each
		/// support, then rebuilds it. Does nothing for a reconstruction that is not connectable or
		/// has no supports. The written nesting status is invalidated when any support reported a
		/// change.
		/// </summary>
		public void UpdateSupportDisconnectParametersOnly()
		{
			if (m_Supports == null || m_Supports.Count == 0 || !this.IsConnectable)
			{
				return;
			}

			bool update_Nesting_State_Diameter = false;


			using (new HourGlassHolder())
			using (AcquireIllumination(IlluminationAcquirationType.duringOngoingOperation))
			{
				if (this.Viewer != null && !this.Nesting.IsTemporaryHiddenNesting)
				{
					this.Scene.EnforceDrawSoon();
				}


				// Works on a copy of the list, so changes to m_Supports during the updates do not
				// break the foreach.
				List<Support> queueSupports = new List<Support>(m_Supports);
				foreach (var support in queueSupports)
				{
					using (support.AcquireIllumination(IlluminationAcquirationType.duringOngoingOperation))
					{
						update_Nesting_State_Diameter |= support.DisconnectAfterMillingSetFromNestingSettings(true, true);
						if (this.Viewer != null && !this.Nesting.IsTemporaryHiddenNesting)
						{
							this.Scene.EnforceDrawSoon();
						}

						support.UpdateAndColorOnFail(true, false);
						if (this.Viewer != null && !this.Nesting.IsTemporaryHiddenNesting)
						{
							this.Scene.EnforceDrawSoon();
						}
					}
				}
				if (this.Viewer != null && !this.Nesting.IsTemporaryHiddenNesting)
				{
					this.Scene.EnforceDrawSoon();
				}
			}
			if (update_Nesting_State_Diameter)
			{
				this.Nesting.NestingInvalidateWrittenStatus();
			}
		}

		/// <summary>
		/// Re-applies the chosen nesting settings to each support and rebuilds it; a null
		/// disconnect type with a false percentage flag leaves the disconnect settings alone. If
		/// any rebuild fails, the reconstruction is queued again for support updates; otherwise it
		/// is taken off that queue, and that step can also flag a state change.
		/// </summary>
		public void UpdateSupports(bool applyCurrentNestingDiameters, bool applyCurrentNestingDisonnectPercentage = false, bool? applyCurrentNestingDisonnectType = null)
		{
			if (m_Supports == null || m_Supports.Count == 0 || !this.IsConnectable)
			{
				return;
			}

			bool update_Nesting_State_Diameter = false;

			using (new HourGlassHolder())
			using (AcquireIllumination(IlluminationAcquirationType.duringOngoingOperation))
			{
				if (this.Viewer != null && !this.Nesting.IsTemporaryHiddenNesting)
				{
					this.Scene.EnforceDrawSoon();
				}

				List<Support> queueRemoveSupports = new List<Support>(m_Supports);
				bool FailureDuringUpdatingOccured = false;

				foreach (var support in queueRemoveSupports)
				{
					using (support.AcquireIllumination(IlluminationAcquirationType.duringOngoingOperation))
					{
						if (applyCurrentNestingDiameters)
						{
							update_Nesting_State_Diameter |= support.DiameterSetFromNestingSettings();
						}

						if (applyCurrentNestingDisonnectPercentage || applyCurrentNestingDisonnectType != null)
						{
							update_Nesting_State_Diameter |= support.DisconnectAfterMillingSetFromNestingSettings(applyCurrentNestingDisonnectPercentage, applyCurrentNestingDisonnectType);
						}

						if (this.Viewer != null && !this.Nesting.IsTemporaryHiddenNesting)
						{
							this.Scene.EnforceDrawSoon();
						}

						if (!support.UpdateAndColorOnFail(true, false))
						{
							FailureDuringUpdatingOccured = true;
						}

						if (this.Viewer != null && !this.Nesting.IsTemporaryHiddenNesting)
						{
							this.Scene.EnforceDrawSoon();
						}
					}
				}

				if (!FailureDuringUpdatingOccured)
				{
					update_Nesting_State_Diameter |= this.Nesting.UpdateSupportsEnqueueRemove(this);
				}
				else
				{
					this.Nesting.UpdateSupportsEnqueue(this, true);
				}

				if (this.Viewer != null && !this.Nesting.IsTemporaryHiddenNesting)
				{
					this.Scene.EnforceDrawSoon();
				}
			}

			if (update_Nesting_State_Diameter)
			{
				this.Nesting.NestingInvalidateWrittenStatus();
			}
		}

		#endregion

		/// <summary>
		/// Returns a copy, so callers cannot change the registered list through it.
		/// </summary>
		public List<Support> Supports { get { return new List<Support>(m_Supports); } }

		#region Part handling
		/// <summary>
		/// Appends the other reconstruction's parts without removing duplicates; calling it twice
		/// adds the same parts twice.
		/// </summary>
		public void CopyPartsFrom(Reconstruction rec)
		{
			Reconstruction reco = rec;
			if (reco != null && reco.m_Parts != null)
			{
                m_Parts.AddRange(reco.m_Parts);
			}
		}
		/// <summary>
		/// Returns the part whose centre of gravity is closest to pos, or null when no part passes
		/// the filters. needToothAxes drops parts with a zero or invalid axisB,
		/// onlyMeaningfulCenters drops parts without a meaningful centre. With equal distances the
		/// first part found wins.
		/// </summary>
		public Part? GetNearestPartGlobalCS(Vec3 pos, bool needToothAxes = false, bool onlyMeaningfulCenters = false)
		{
			Part bestPart = new Part();
			double bestDist = double.MaxValue;

			foreach (var part in this.PartsInGlobalCS)
			{
				if (needToothAxes)
				{
					if (part.axisB.isZeroVector)
						continue;
					if (part.axisB.isNaN_Or_Infinity)
						continue;
				}
				if (onlyMeaningfulCenters && !part.HasMeaningFullCenter)
					continue;

				double dist = part.centerOfGravity.distanceTo(pos);
				if (dist < bestDist)
				{
					bestDist = dist;
					bestPart = part;
				}
			}

			if (bestDist < double.MaxValue)
			{
				return bestPart;
			}

			return null;
		}
		#endregion
	}
}
