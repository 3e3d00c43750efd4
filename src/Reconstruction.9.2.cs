/*
 * Computes and caches an undercut or holder-clamp texture on a reconstruction, derives milling and
 * stamp-out axes from its parts, and gathers the bridge centre and implant screw-channel data for
 * CAM output. UpdateSurfaceVisualizationModeIfNeeded fills texture slot 0 and stores the world
 * matrix and machine X/Z axes in mesh data. ClearSurfaceVisualizationModeIfNeeded compares those
 * stored axes with the nesting's current ones and drops the texture when they differ. That empty
 * slot then makes the next update recompute. CalculateMillingAxis supplies the axis for the
 * non-angle undercut modes. CalculateCAMKernelOutputBasicInformation makes up to three passes over
 * the global parts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using DentalBaseDotNet;
using DentalBaseDotNet.GenericCollections;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using ExoNet;
using System.ComponentModel.DataAnnotations;

namespace DentalNesting
{
	public partial class Reconstruction : ViewerObject
	{
		/// <summary>
		/// False for stabilizers, material blocks and border dummies, for objects not in the viewer
		/// or not in a visible nesting, for objects in a CNC file, and for the holder-clamp
		/// milling-marks mode when no open-area definition is used.
		/// UpdateSurfaceVisualizationModeIfNeeded checks this before drawing anything.
		/// </summary>
		public bool SurfaceVisualizationModePossible
		{
			get
			{
				var rk = this as Reconstruction;
				if (rk == null || rk is Stabilizer || rk is MaterialBlock || rk is MaterialBlockBorderDummy) return false;
				if (!IsAddedToViewer || this.Nesting == null || this.Nesting.IsTemporaryHiddenNesting ) return false;
				if (this.IsInCNCFile == true) return false;
				if (this.Nesting.SurfaceVisualizationMode == SurfaceVisualizationMode.HolderClampOpenAreaMillingMarksOnReconstruction && !HolderClampOpenAreaDefinitionUsedInReconstruction) return false;
				return true;
			}
		}

		/// <summary>
		/// True when any local part is a model, model crown or model cutout surface; an empty part
		/// list gives false.
		/// </summary>
		public bool IsModelBuilderPart
		{
			get
			{
				return PartsInLocalCS.Any(p => p.surfaceType == SurfaceType.Model || p.surfaceType == SurfaceType.ModelCrown || p.surfaceType == SurfaceType.ModelCutout);
			}
		}

		/// <summary>
		/// With force false, the cache is stale when there is no nesting or viewer, no texture in
		/// slot 0, or no stored axes. It is also stale when the stored axes are NaN or zero, when
		/// the stored Z differs from the machine Z, or, on a 4-axis machine, when the stored X has
		/// tilted. A stale or forced cache has its texture and all three mesh-data entries reset.
		/// </summary>
		public void ClearSurfaceVisualizationModeIfNeeded(bool force)
		{
			//verify cached values but reset suface visualization mode only when needed - not always (massive point of interest algorithm depends on it)
			if (!force)
			{
				if (this.Nesting==null || !IsAddedToViewer || this.Nesting.IsTemporaryHiddenNesting)
				{
					force = true;
				}
				else if (GetTexture(0) == null)
				{
					force = true;
				}
				else if (GetMeshData_Direction("SurfaceVisualizationMode_LastAxisX", true) is Vec3 lastHere1_AxisX && GetMeshData_Direction("SurfaceVisualizationMode_LastAxisZ", true) is Vec3 lastHere2_AxisZ)
				{
					if (lastHere2_AxisZ.isNaN_Or_Infinity || lastHere2_AxisZ.isZeroVector || lastHere1_AxisX.isNaN_Or_Infinity || lastHere1_AxisX.isZeroVector)
					{
						force = true;
					}
					else if (!AreStampoutDirectionsEqual(lastHere2_AxisZ, this.Nesting.MachineAxisZ))
					{
						force = true;
					}
					else if (this.Nesting.CurrentMachineDescriptor is not null && this.Nesting.Is4AxisMachine && lastHere1_AxisX.Dot(this.Nesting.MachineAxisX) < 0.9999/*changing in multiprecision is too imprecise*/)
					{
						force = true;
					}
				}
				else
				{
					force = true;
				}
			}
			
			if (force)
			{
				// Removing the texture is what makes the next
				// UpdateSurfaceVisualizationModeIfNeeded call recompute, because its default
				// branch recomputes whenever slot 0 is empty.
				SetTexture(0, false, null);
				SetMeshData_Matrix4("SurfaceVisualizationMode_LastMatrix");//don't update, do only on gv creation -> save
				SetMeshData_Direction("SurfaceVisualizationMode_LastAxisX", new Vec3());//don't update, do only on gv creation -> save
				SetMeshData_Direction("SurfaceVisualizationMode_LastAxisZ", new Vec3());//don't update, do only on gv creation -> save
			}
		}

		/// <summary>
		/// Returns true when a texture is present or was produced, and false when the visualization
		/// was cleared or failed. The milling-marks mode is handed to
		/// HolderClampOpenArea_VisualizeAreas. Every other mode recomputes only when forceUpdate is
		/// set or slot 0 is empty; otherwise the existing texture is kept and true is returned.
		/// </summary>
		public bool UpdateSurfaceVisualizationModeIfNeeded(bool forceUpdate)
		{
			var r = this as Reconstruction;
			// Mode OFF, a missing or hidden nesting, and an object for which
			// SurfaceVisualizationModePossible is false all force-clear the cache.
			if (this.Nesting == null || this.Nesting.IsTemporaryHiddenNesting || (int)this.Nesting.SurfaceVisualizationMode == (int)SurfaceVisualizationMode.OFF || !this.SurfaceVisualizationModePossible)
			{
				ClearSurfaceVisualizationModeIfNeeded(true);
				return false;
			}
			else
			{
				using (new HourGlassHolder())
				{
					var mode = this.Nesting.SurfaceVisualizationMode;
					switch (mode)
					{
						case SurfaceVisualizationMode.HolderClampOpenAreaMillingMarksOnReconstruction:
							// Without an open-area definition the areas are hidden, and the
							// unforced check decides whether the stored texture is still valid.
							if (!r.HolderClampOpenAreaDefinitionUsedInReconstruction)
							{
								r.HolderClampOpenArea_VisualizeAreas(false);
								ClearSurfaceVisualizationModeIfNeeded(false);
								return false;
							}
							else
							{
								return r.HolderClampOpenArea_VisualizeAreas(true) == RetVal.OK;
							}
						default:
							if (forceUpdate || this.GetTexture(0) == null)
							{
								// machineAngleSign is 0 without a descriptor or when angles A and
								// B are equal. It is 1 when B is smaller and -1 when B is larger;
								// for example A=30 and B=20 give 1.
								int machineAngleSign = 0;
								if (this.Nesting.CurrentMachineDescriptor != null && this.Nesting.CurrentMachineDescriptor.MachineAngleA != this.Nesting.CurrentMachineDescriptor.MachineAngleB)
								{
									machineAngleSign = this.Nesting.CurrentMachineDescriptor.MachineAngleB < this.Nesting.CurrentMachineDescriptor.MachineAngleA ? 1 : -1;
								}
								using (new HourGlassHolder())
								{
									// Supports of this reconstruction are passed as objects the
									// visualization ignores.
									var ignoredObjects = new List<ViewerObject>();
									if (r.Supports != null)
									{
										foreach (var s in r.Supports)
										{
											ignoredObjects.Add(s);
										}
									}

									// The diffuse colour keeps alpha, red and blue with green
									// forced to 255; for example (255,200,100,50) becomes
									// (255,200,255,50).
									var col = this.ColorDiffuse;
									col = Color.FromArgb(col.A, col.R, 255, col.B);

									// The three angle modes pass -1 as the distance to
									// VisualizeUndercutAngles. The other modes that reach those
									// calls pass the configured maximum undercut distance.
									var maxDist = (mode == SurfaceVisualizationMode.UndercutsByAnglesBoth || mode == SurfaceVisualizationMode.UndercutsByAnglesBottom || mode == SurfaceVisualizationMode.UndercutsByAnglesTop ) ? -1 : this.Nesting.SurfaceVisualizationMode_MaxUndercutDistance;

									if (mode == SurfaceVisualizationMode.UndercutsByAnglesBoth || mode == SurfaceVisualizationMode.UndercutsByAnglesBoth)
									{
										// Both sides: top angles go in as the first limit and
										// bottom angles as the second, measured along the machine
										// Z axis.
										GreenBody.VisualizeUndercutAngles(this, this.Nesting.MachineAxisZ, this.Nesting.SurfaceVisualizationMode_AnglesAllowedFromTop, machineAngleSign, this.Nesting.SurfaceVisualizationMode_AnglesAllowedFromBottom, maxDist, col, ignoredObjects);
									}
									else if (mode == SurfaceVisualizationMode.UndercutsByAnglesTop || mode == SurfaceVisualizationMode.UndercutsTop)
									{
										// Top only: NaN replaces the second angle limit.
										GreenBody.VisualizeUndercutAngles(this, this.Nesting.MachineAxisZ, this.Nesting.SurfaceVisualizationMode_AnglesAllowedFromTop, machineAngleSign, double.NaN, maxDist, col, ignoredObjects);
									}
									else if (mode == SurfaceVisualizationMode.UndercutsByAnglesBottom || mode == SurfaceVisualizationMode.UndercutsBottom)
									{
										// Bottom only: the axis is negated so the bottom angles
										// are measured from below, and NaN replaces the second
										// angle limit.
										GreenBody.VisualizeUndercutAngles(this, -this.Nesting.MachineAxisZ, this.Nesting.SurfaceVisualizationMode_AnglesAllowedFromBottom, machineAngleSign, double.NaN, maxDist, col, ignoredObjects);
									}
									else
									{
										var visualizeAll = true;
										// Open-area milling limits the removal properties to the
										// open area (visualizeAll false) and needs a definition;
										// without one the cache is cleared.
										if (mode == SurfaceVisualizationMode.HolderClampOpenAreaMilling)
										{
											visualizeAll = false;
											if (!r.HolderClampOpenAreaDefinitionUsedInReconstruction)
											{
												ClearSurfaceVisualizationModeIfNeeded(true);
												return false;
											}
										}

										var rmp = GenerateRemoveMaterialProperties(visualizeAll);
										var typeHere = 0;
										if (mode == SurfaceVisualizationMode.UndercutsTop)
										{
											typeHere = 1;
										}
										else if (mode == SurfaceVisualizationMode.UndercutsBottom)
										{
											typeHere = -1;
										}
										else if (mode == SurfaceVisualizationMode.HolderClampOpenAreaMilling)
										{
											typeHere = 4;
										}
										// The milling axis is clamped to the machine limits. A
										// failing VisualizeUndercuts clears the cache so no
										// partial texture remains.
										var millingAxis = r.CalculateMillingAxis(true, ClampMachineAxisLimits.Machine);
										if (GreenBody.VisualizeUndercuts(this, millingAxis, typeHere, this.Nesting.SurfaceVisualizationMode_MaxUndercutDistance, rmp, col, ignoredObjects) != RetVal.OK)
										{
											ClearSurfaceVisualizationModeIfNeeded(true);
											return false;
										}
									}

									//save last mode
									this.SetMeshData_Matrix4("SurfaceVisualizationMode_LastMatrix", this.MatrixToWorld);//don't update, do only on gv creation -> save
									// These stored axes are what
									// ClearSurfaceVisualizationModeIfNeeded later compares against
									// the nesting's current axes.
									this.SetMeshData_Direction("SurfaceVisualizationMode_LastAxisX", this.Nesting.MachineAxisX);//don't update, do only on gv creation -> save
									this.SetMeshData_Direction("SurfaceVisualizationMode_LastAxisZ", this.Nesting.MachineAxisZ);//don't update, do only on gv creation -> save
									return true;
								}
							}
							else
							{
								// The texture exists and no update was forced, so the cached
								// result stands.
								return true;
							}
					}
				}
			}
		}

		/// <summary>
		/// Collects the distinct axes a reconstruction's parts must be milled along. A stabilizer
		/// not stamped in bridge direction gets just its unclamped milling axis. Otherwise
		/// preparation axes of telescopes, plateless dies and abutments are added, turned towards
		/// machine Z and negated when setNegativeZSignToAxesFromTop is set. Stamp-out axes of
		/// bottom-mill non-abutment, overpress and two-piece implant parts are added as well.
		/// </summary>
		public List<Vec3> FindMillingAxesOfSubParts(bool setNegativeZSignToAxesFromTop)
		{
			List<Vec3> axes = new List<Vec3>();

			if (this is Stabilizer && !Config.ApplicationSettings.NestingStampOutStabilizerInBridgeDirection)
			{
				axes.Add(CalculateMillingAxis(true, ClampMachineAxisLimits.None));
				return axes;
			}
			foreach (var part in PartsInGlobalCS)
			{
				// The secondary axis is preferred when finite and non-zero; otherwise axisO is
				// used.
				var axisSecondaryOrO = !part.axisSecondary.isNaN_Or_Infinity && !part.axisSecondary.isZeroVector ? part.axisSecondary : part.axisO;
				var stampOutAxis = part.axisInsertion;
				if (stampOutAxis.isNaN_Or_Infinity || stampOutAxis.isZeroVector) stampOutAxis = part.axisInsertionForBridge; //implant support bar etc.
				// The stamp-out axis falls back from axisInsertion to axisInsertionForBridge.
				// Attachments and overpress types then fall back to the secondary-or-O axis.
				if ((stampOutAxis.isNaN_Or_Infinity || stampOutAxis.isZeroVector) && part.typeString != null && (part.typeString == "Attachment" || part.typeString.ToLowerInvariant().Contains("overpress"))) stampOutAxis = axisSecondaryOrO;
				// Flipping makes every stamp-out axis point into the half-space of the machine Z
				// axis.
				if (stampOutAxis.Dot(Nesting.MachineAxisZ) < 0)
				{
					stampOutAxis = -stampOutAxis;
				}
				if (part.typeString == "PrimaryTelescope" || part.typeString == "ModelPlatelessDie" || part.typeString == "Abutment" || part.typeString == "AbutmentTop" || ((part.surfaceType == SurfaceType.Abutment) && part.HasRelevantAxisOcclusal == true))
				{
					if (!axisSecondaryOrO.isNaN_Or_Infinity && !axisSecondaryOrO.isZeroVector)
					{
						var axisSecondaryOrOWhenSeenFromTop = axisSecondaryOrO;
						if (axisSecondaryOrOWhenSeenFromTop.Dot(Nesting.MachineAxisZ) < 0)
						{
							axisSecondaryOrOWhenSeenFromTop = -axisSecondaryOrOWhenSeenFromTop;
						}
						if (setNegativeZSignToAxesFromTop)
						{
							axisSecondaryOrOWhenSeenFromTop = -axisSecondaryOrOWhenSeenFromTop;
						}
						axes.Add(axisSecondaryOrOWhenSeenFromTop);
					}
				}

				if (!stampOutAxis.isNaN_Or_Infinity && !stampOutAxis.isZeroVector)
				{
					if ((part.IsBottomMillPart && part.surfaceType != SurfaceType.Abutment) || (part.typeString!=null && part.typeString.ToLowerInvariant().Contains("overpress")) || (part.surfaceType == SurfaceType.TwoPieceImplantScrewChannel || part.surfaceType == SurfaceType.TwoPieceImplantGeometry))
					{
						axes.Add(stampOutAxis);
					}
				}
			}
			// Walks from the end and drops axis i when it is nearly parallel or antiparallel to
			// any earlier axis, so the first occurrence survives. Removing at i while walking down
			// leaves indices below i unchanged. Example: [Z, -Z, X] first keeps X (dot 0 with
			// both), then drops -Z (|dot| 1), giving [Z, X].
			if (axes.Count > 1)
			{
				for (int i = axes.Count - 1; i >= 1; i--)
				{
					var axis = axes[i];
					for (int j = 0; j < i; j++)
					{
						if (Math.Abs(axes[j].Dot(axis)) >= 0.9999)
						{
							axes.RemoveAt(i);
							break;
						}
					}
				}
			}

			return axes;
		}

		public Vec3 CalculateMillingAxis(bool normalize, ClampMachineAxisLimits clampToMachineAxis)
		{
			return CalculateMillingAxis(normalize, clampToMachineAxis, null);
		}

		/// <summary>
		/// Sums per-part axes into three candidates: preparation, bridge and pontic. All parts are
		/// first turned to the side of a reference direction. The bridge sum wins, the
		/// bridge-splitter sum replaces it when non-zero, and the pontic sum is the last fallback.
		/// The result is clamped or normalized as asked. A stabilizer not stamped in bridge
		/// direction simply yields machine Z. The optional list receives the abutment-type
		/// preparation axes and the bottom-mill-type stamp-out axes that were summed.
		/// </summary>
		public Vec3 CalculateMillingAxis(bool normalize, ClampMachineAxisLimits clampToMachineAxis,  List<Vec3>? out_all_considered_bridge_axes_including_secondaries_NOT_preparation_axes_if_bridge_axes_exist)
		{
			var r = this;
			Vec3 retAxis = new Vec3();
			Vec3 bestPreparationAxis = new Vec3();
			Vec3 bestBridgeAxisIncludingSecondaries = new Vec3();
			Vec3 bestPonticAxis = new Vec3();
			bool shouldBeRotated = false;


			// mat is the machine Z axis and serves as reference for the union direction, the
			// stabilizer fallback and the bite-splint rotation.
			var mat = this.Nesting.MachineAxisZ;


			if (r is Stabilizer && !Config.ApplicationSettings.NestingStampOutStabilizerInBridgeDirection)
			{
				retAxis += this.Nesting.MachineAxisZ;
				if (out_all_considered_bridge_axes_including_secondaries_NOT_preparation_axes_if_bridge_axes_exist != null) out_all_considered_bridge_axes_including_secondaries_NOT_preparation_axes_if_bridge_axes_exist.Add(this.Nesting.MachineAxisZ);
			}
			else
			{
				var union_axisInsertionForBridge = new Vec3();
				// When machine Z equals world Z in single precision the reference is machine Z
				// itself, and the per-part union sum is skipped.
				if (mat.isAlmostEqual_SinglePrecision(Vec3.AxisZ))
				{
					union_axisInsertionForBridge = mat;
				}
				else
				{
					// Each part adds its first valid axis from axisInsertionForBridge,
					// axisInsertion, axisO, axisSecondary; a part with none is skipped. The
					// normalized sum is then turned towards machine Z.
					foreach (var p in r.PartsInGlobalCS)
					{
						var axis_axisInsertionForBridge = p.axisInsertionForBridge;
						if (axis_axisInsertionForBridge.isNaN_Or_Infinity || axis_axisInsertionForBridge.isZeroVector)
						{
							axis_axisInsertionForBridge = p.axisInsertion;
							if (axis_axisInsertionForBridge.isNaN_Or_Infinity || axis_axisInsertionForBridge.isZeroVector)
							{
								axis_axisInsertionForBridge = p.axisO;
								if (axis_axisInsertionForBridge.isNaN_Or_Infinity || axis_axisInsertionForBridge.isZeroVector)
								{
									axis_axisInsertionForBridge = p.axisSecondary;
									if (axis_axisInsertionForBridge.isNaN_Or_Infinity || axis_axisInsertionForBridge.isZeroVector)
										continue;
								}
							}
						}
						union_axisInsertionForBridge += axis_axisInsertionForBridge;
					}
					union_axisInsertionForBridge.Normalize();
					if (union_axisInsertionForBridge.Dot(mat) < 0)
					{
						union_axisInsertionForBridge = -union_axisInsertionForBridge;
					}
				}

				var axisBridgeSplitter = Vec3.Zero;
				var basDir = r.BridgeSplitterDirectionGlobal;
				// When a configured splitter direction is used, the per-part loop is skipped
				// entirely. The preparation, bridge and pontic sums then stay zero and no rotation
				// is requested.
				if (Config.ApplicationSettings.BridgeSplitAxisIsMainAxisInNesting && basDir != null && !basDir.Value.isZeroVector)
				{
					axisBridgeSplitter = basDir.Value.GetNormalized();
				}
				else
				{
					foreach (var p in r.PartsInGlobalCS)
					{
						var axisSecondaryOrO = !p.axisSecondary.isNaN_Or_Infinity && !p.axisSecondary.isZeroVector ? p.axisSecondary : p.axisO;
						var stampOutAxis = p.axisInsertion;
						if (stampOutAxis.isNaN_Or_Infinity || stampOutAxis.isZeroVector) stampOutAxis = p.axisInsertionForBridge; //implant support bar etc.
						if ((stampOutAxis.isNaN_Or_Infinity || stampOutAxis.isZeroVector) && p.typeString != null && (p.typeString == "Attachment" || p.typeString.ToLowerInvariant().Contains("overpress"))) stampOutAxis = axisSecondaryOrO;
						// Here the flip is relative to the union reference, not to machine Z as in
						// FindMillingAxesOfSubParts.
						if (stampOutAxis.Dot(union_axisInsertionForBridge) < 0)
						{
							stampOutAxis = -stampOutAxis;
						}
						// The type branches are exclusive. Every part except a tooth pocket still
						// reaches the bottom-mill check below, so a matching part can add its
						// stamp-out axis to the bridge sum twice.
						if (p.typeString != null && p.typeString.StartsWith("ModelPlate"))
						{
							bestBridgeAxisIncludingSecondaries += stampOutAxis;
						}
						else if (p.typeString == "PrimaryTelescope" || p.typeString == "Abutment" || p.typeString == "AbutmentTop" || ((p.surfaceType == SurfaceType.Abutment) && p.HasRelevantAxisOcclusal == true))
						{
							// Abutment-type preparation axes feed both the preparation sum and the
							// splitter sum; only these are added to the optional list.
							if (!axisSecondaryOrO.isNaN_Or_Infinity && !axisSecondaryOrO.isZeroVector)
							{
								var axisSecondaryOrOWhenSeenFromTop = axisSecondaryOrO;
								if (axisSecondaryOrOWhenSeenFromTop.Dot(union_axisInsertionForBridge) < 0)
								{
									axisSecondaryOrOWhenSeenFromTop = -axisSecondaryOrOWhenSeenFromTop;
								}
								bestPreparationAxis += axisSecondaryOrOWhenSeenFromTop;
								axisBridgeSplitter += axisSecondaryOrOWhenSeenFromTop;
								if (out_all_considered_bridge_axes_including_secondaries_NOT_preparation_axes_if_bridge_axes_exist != null && !axisSecondaryOrOWhenSeenFromTop.isZeroVector) out_all_considered_bridge_axes_including_secondaries_NOT_preparation_axes_if_bridge_axes_exist.Add(axisSecondaryOrOWhenSeenFromTop);
							}
						}
						else if (p.typeString == "BiteSplint")
						{
							if (!axisSecondaryOrO.isNaN_Or_Infinity && !axisSecondaryOrO.isZeroVector)
							{
								var axisSecondaryOrOWhenSeenFromTop = axisSecondaryOrO;
								if (axisSecondaryOrOWhenSeenFromTop.Dot(union_axisInsertionForBridge) < 0)
								{
									axisSecondaryOrOWhenSeenFromTop = -axisSecondaryOrOWhenSeenFromTop;
								}
								bestPreparationAxis += axisSecondaryOrOWhenSeenFromTop;
								axisBridgeSplitter += axisSecondaryOrOWhenSeenFromTop;
								// A bite splint requests the default-inclination rotation. A later
								// prosthetic base part resets the flag, so the part order matters.
								shouldBeRotated = true;
							}

						}
						else if (p.typeString == "AdaptedProstheticBase" || p.typeString == "ProstheticMonoblock" || p.typeString == "ProstheticBaseWithTeeth")
						{
							shouldBeRotated = false;
							bestBridgeAxisIncludingSecondaries += stampOutAxis;
						}
						else if (p.typeString == "ProstheticBasePocket")
						{
							// Tooth pockets add to the bridge sum only when averaging over pockets
							// is configured. They always skip the bottom-mill check.
							if (!Config.ApplicationSettings.NestingDentureBaseMillingDirectionUseAverageOfToothPockets)
							{
								continue;
							}
							else bestBridgeAxisIncludingSecondaries += stampOutAxis;
							continue;
						}
						else if (p.typeString == "PartialFramework")
						{
							bestBridgeAxisIncludingSecondaries += stampOutAxis;
						}
						else if (p.ToothPartType is ToothPartType ptype)
						{
							// Pontic axes go to a separate sum, used only when the bridge result
							// is zero.
							if (ToothPartTypeCollection.Pontics.Contains(ptype) || ptype == ToothPartType.ReplaceablePontic)
							{
								bestPonticAxis += stampOutAxis;
							}
						}
						else if (p.recoType == (int)DentalConversionLib.ComponentType.doOpenSpace)
						{
							bestBridgeAxisIncludingSecondaries += stampOutAxis;
						}
						if (!stampOutAxis.isNaN_Or_Infinity && !stampOutAxis.isZeroVector)
						{
							if ((p.IsBottomMillPart && p.surfaceType != SurfaceType.Abutment) || (p.typeString != null && p.typeString.ToLowerInvariant().Contains("overpress")) || (p.surfaceType == SurfaceType.TwoPieceImplantScrewChannel || p.surfaceType == SurfaceType.TwoPieceImplantGeometry || p.recoType == (int)DentalConversionLib.ComponentType.cim_Cantilever))
							{
								bestBridgeAxisIncludingSecondaries += stampOutAxis;
								if (out_all_considered_bridge_axes_including_secondaries_NOT_preparation_axes_if_bridge_axes_exist != null && !stampOutAxis.isZeroVector) out_all_considered_bridge_axes_including_secondaries_NOT_preparation_axes_if_bridge_axes_exist.Add(stampOutAxis);
							}
						}
					}
				}
				

				// A non-zero splitter sum replaces everything gathered in the bridge sum.
				// Otherwise a stabilizer with triangles can force machine Z when configured.
				if (!axisBridgeSplitter.isZeroVector && !axisBridgeSplitter.isNaN_Or_Infinity)
				{
					//found implant bridge splitter or multi prep bridge split axis
					bestBridgeAxisIncludingSecondaries = axisBridgeSplitter;
				}
				else
				{
					//no more exact placement axis yet ->  for stabilizer -> main machining axis
					if (r.Stabilizer is not null && r.Stabilizer.TriangleCount>0 && Config.ApplicationSettings.NestingStabilizerForcesBridgeAxisToZ)
					{
						//usually only for non conf algorithm needed - not smart automatic stabilizer+bridge ...
						bestBridgeAxisIncludingSecondaries = mat;
					}
				}
				
				retAxis = bestBridgeAxisIncludingSecondaries;
			}
			
			bestPreparationAxis.Normalize();
			// Only an empty bridge result falls back to the pontic sum.
			if (retAxis.isZeroVector)
			{
				retAxis = bestPonticAxis;
			}

			var len = retAxis.GetLength();
			// A zero result is returned unnormalized and unclamped, so callers see a zero vector.
			if (len <= 0)
				return retAxis;

			// DefaultInclination turns into an AxisZ clamp. For a bite splint whose preparation
			// axis lies between about 0.81 and 90 degrees from the result, the result is first
			// rotated by the rotation taking the preparation axis onto machine Z. The clamp mode
			// then becomes ManualRotation.
			if (clampToMachineAxis == ClampMachineAxisLimits.DefaultInclination)
			{
				clampToMachineAxis = ClampMachineAxisLimits.AxisZ;
				if (shouldBeRotated && bestPreparationAxis.isNaN_Or_Infinity == false && bestPreparationAxis.isZeroVector == false)
				{
					if (bestPreparationAxis.Dot(retAxis) / len < 0.9999 && bestPreparationAxis.Dot(retAxis) > 0)//otherwise angle problem
					{
						var rot = Matrix4.Rotation(bestPreparationAxis, mat);
						retAxis = rot.MultDirMatrix(retAxis);
						clampToMachineAxis = ClampMachineAxisLimits.ManualRotation;
					}
				}
			}
			// A clamped axis is normalized and then, if normalize is false, scaled back to the
			// summed length. Example: three parallel parts give (0,0,3) with len 3; normalize
			// yields (0,0,1), while unclamped without normalize stays (0,0,3).
			if (clampToMachineAxis != ClampMachineAxisLimits.None)
			{
				retAxis = this.Nesting.ClampAxis(retAxis, clampToMachineAxis).GetNormalized();
				if (!normalize) retAxis *= len;
			}
			else if (normalize) retAxis /= len;

			return retAxis;
		}

		
		public void OnRemoveReconstructionMaterialFromBlockDone(MaterialBlock mb, Vec3 stampOutAxis)
		{
			// Remembers the stamp-out axis used when this reconstruction's material was removed
			// from a block.
			m_RemoveReconstructionMaterialFromBlockAxis = stampOutAxis;
		}

		/// <summary>
		/// Averages the bottom centres of all parts that have a usable axis and builds one
		/// screw-channel descriptor per element index. A null IsPreform is taken from the nesting
		/// and throws when there is none. Returns false with a NaN centre when no part qualifies.
		/// Pass two refines descriptors from implant geometry, and pass three optionally attaches
		/// margin point arrays.
		/// </summary>
		public bool CalculateCAMKernelOutputBasicInformation(out Vec3 centerBridge, out Dictionary<int, ScrewChannelDescriptor>? ScrewChannelDescriptors, bool? IsPreform, bool alsoFetchMarginsInScrewChannelDescriptors)
		{
			if (IsPreform == null)
			{
				if (this.Nesting == null || !IsAddedToNesting) throw new Exception("IsPreform bool? missing");
				IsPreform = this.Nesting.PreformPlacementUsed;
			}
			List<Part> parts = this.PartsInGlobalCS;
			centerBridge = new Vec3();
			int nTotal = 0;
			ScrewChannelDescriptors = null;
			for (int i = 0; i < parts.Count; i++)
			{
				Part p = parts[i];
				var axisInsertion = p.axisInsertionForBridge;
				if (IsPreform == true)
				{
					// In preform placement a cantilever uses its axisO instead of its bridge
					// insertion axis.
					if (p.recoType == (int)DentalConversionLib.ComponentType.cim_Cantilever)
					{
						axisInsertion = p.axisO;
						//use lab cad axis as new insertion because the part will be sawed
					}
				}
				if (axisInsertion.isNaN_Or_Infinity || axisInsertion.isZeroVector) axisInsertion = p.axisInsertion;//fall back on insertion axis instead of stampout axis
				if (axisInsertion.isNaN_Or_Infinity || axisInsertion.isZeroVector) axisInsertion = p.axisO;//fall back on stampout axis
				if (!axisInsertion.isNaN_Or_Infinity && !axisInsertion.isZeroVector)
				{
					// A part with a NaN bottom centre contributes the object location instead, so
					// the count and the sum stay in step.
					if (p.centerOfBottom.isNaN_Or_Infinity)
					{
						centerBridge += this.Location;
					}
					else
					{
						centerBridge += p.centerOfBottom;
					}

					// Descriptors are created only for screw-channel parts with a usable axis, and
					// a second one on the same element index throws.
					if (p.surfaceType == SurfaceType.ImplantScrewChannelGeometry)
					{
						if (ScrewChannelDescriptors == null)
						{
							ScrewChannelDescriptors = new Dictionary<int, ScrewChannelDescriptor>();
						}
						ScrewChannelDescriptor scd = null;
						if (!ScrewChannelDescriptors.TryGetValue(p.ElementIndexInBridge, out scd))
						{
							scd = new ScrewChannelDescriptor();
							ScrewChannelDescriptors[p.ElementIndexInBridge] = scd;
						}
						else
						{
							throw new Exception("Found duplicate Implant Screw Channel on same Element Index: " + p.ElementIndexInBridge);
						}
						scd.CenterOfBottom = p.centerOfBottom;
						scd.CenterOfImplantGeometryScrewChannel = p.centerOfGravity;
						scd.DirectionOfImplantGeometryScrewChannel = p.axisO;
						scd.ScrewChannelStart = p.centerOfBottom;
						scd.ScrewChannelStartAngulated = p.centerOfGravity;
						scd.DirectionAngulated = p.axisO;
						// A valid secondary axis marks the angulated direction; otherwise it
						// equals the channel's own axisO.
						if (!p.axisSecondary.isNaN_Or_Infinity && !p.axisSecondary.isZeroVector)
						{
							scd.DirectionAngulated = p.axisSecondary;
						}
						scd.ElementIndexInBridge = p.ElementIndexInBridge;
						scd.ToothNumber = p.ToothNumber;

						ScrewChannelDescriptors[p.ElementIndexInBridge] = scd;
					}
					nTotal++;
				}
			}
			if (nTotal == 0)
			{
				centerBridge = Vec3.NaN;
				return false;
			}
			// Example: bottom centres (0,0,0) and (10,0,2) give the bridge centre (5,0,1).
			centerBridge = centerBridge / (float)nTotal;
			if (ScrewChannelDescriptors != null && ScrewChannelDescriptors.Count > 0)
			{
				//must be seconds in different varaible because we dont know which comes first
				for (int i = 0; i < parts.Count; i++)
				{
					Part pp = parts[i];
					// Every implant geometry or screw-channel part must have a descriptor from
					// pass one, or this throws.
					if (pp.surfaceType == SurfaceType.ImplantGeometry || pp.surfaceType == SurfaceType.ImplantScrewChannelGeometry)
					{
						ScrewChannelDescriptor scd = null;
						if (!ScrewChannelDescriptors.TryGetValue(pp.ElementIndexInBridge, out scd))
						{
							throw new Exception("Found  Implant Geometry without screw channel on Element Index: " + pp.ElementIndexInBridge);
						}

						// Implant geometry parts always refine the descriptor. A screw-channel
						// part does so only when no implant geometry shares its element index, so
						// implant data wins regardless of part order.
						if (pp.surfaceType != SurfaceType.ImplantScrewChannelGeometry || !parts.Any(x=>x.ElementIndexInBridge==pp.ElementIndexInBridge && x.surfaceType==SurfaceType.ImplantGeometry))
						{
							scd.CenterOfBottom = pp.centerOfBottom;
							scd.CenterOfImplantGeometryScrewChannel = pp.centerOfGravity;
							scd.DirectionOfImplantGeometryScrewChannel = pp.axisO;

							// The channel counts as angulated when the direction from pass one
							// deviates from the implant axis (dot below 0.9999). Without
							// angulation the start points and direction are reset from this part.
							if ((scd.DirectionAngulated.Dot(scd.DirectionOfImplantGeometryScrewChannel)) < 0.9999)
							{
								scd.IsAngulated = true;
							}
							if (!scd.IsAngulated)
							{
								scd.ScrewChannelStart = pp.centerOfBottom;
								scd.ScrewChannelStartAngulated = pp.centerOfGravity;
								scd.DirectionAngulated = pp.axisO;
							}

							if (pp.surfaceType == SurfaceType.ImplantGeometry)
							{
								scd.ImplantLibraryDescriptor = GetMeshData_String("SubObject_ImplantDescriptor_" + pp.SubObjectID);
								scd.ImplantGeometryFileName = GetMeshData_String("SubObject_ImplantFileName_" + pp.SubObjectID);
								scd.ImplantGeometryFileHashSHA = GetMeshData_String("SubObject_ImplantGeometryFileHashSHA_" + pp.SubObjectID);
								// A missing stored matrix becomes Matrix4.Zero before being
								// multiplied by the object's world matrix.
								scd.ImplantGeometryMatrixFromFile = (GetMeshData_Matrix4("SubObject_ImplantMatrixFromFile_" + pp.SubObjectID) ?? Matrix4.Zero) * this.MatrixToWorld;//it must be int tis matrix and not the original from library: otherwise it could result in invalid center of gravity
								scd.ToothNumber = pp.ToothNumber;
								scd.ElementIndexInBridge = pp.ElementIndexInBridge;

								// A missing entry reads as -1 and leaves the flag unchanged. The
								// manual implant descriptor counts as having an interface, and any
								// positive value means true.
								int em = GetMeshData_Int("SubObject_ImplantLibraryEntryWithInterface_" + pp.SubObjectID) ?? -1;
								if (em < 0 && scd.ImplantLibraryDescriptor == ImplantLibrary.CAMDescriptorForImplantManual)
								{
									em = 1;
								}
								if (em >= 0)
								{
									scd.ImplantGeometryWithInterface = em > 0;
								}
								int eme = GetMeshData_Int("SubObject_ImplantLibraryEntryWithPremillAbutment_" + pp.SubObjectID) ?? -1;
								if (eme >= 0)
								{
									scd.IsPremillAbutment = eme > 0;
								}
							}
						}
					}
				}
			}
			// Each screw-channel, implant geometry or abutment part must map to a descriptor and
			// may add one margin per surface type; duplicates throw. A margin is stored only when
			// its point array is non-empty.
			if ((ScrewChannelDescriptors != null && ScrewChannelDescriptors.Count > 0) && alsoFetchMarginsInScrewChannelDescriptors)
			{
				for (int i = 0; i < parts.Count; i++)
				{
					Part pp = parts[i];
					if (pp.surfaceType == SurfaceType.ImplantScrewChannelGeometry || pp.surfaceType == SurfaceType.ImplantGeometry || pp.surfaceType == SurfaceType.Abutment)
					{
						ScrewChannelDescriptor scd = null;
						if (!ScrewChannelDescriptors.TryGetValue(pp.ElementIndexInBridge, out scd))
						{
							throw new Exception("Missing Implant Screw Channel on ElementIndex:" + pp.ElementIndexInBridge);
						}

						if (scd.SubObjectWithMargin == null)
						{
							scd.SubObjectWithMargin = new Dictionary<SurfaceType, ScrewChannelDescriptor.SubObject>();
						}
						if (scd.SubObjectWithMargin.ContainsKey(pp.surfaceType))
						{
							throw new Exception("Duplicate Implant Surface Type on Element Index:" + pp.ElementIndexInBridge + " st=" + pp.surfaceType);
						}

						String sKey = null;
						switch (pp.surfaceType)
						{
							case SurfaceType.ImplantScrewChannelGeometry:
								sKey = "SubObject_MarginScrewOnImplantGeometry";
								break;
							case SurfaceType.ImplantGeometry:
								sKey = "SubObject_MarginImplantGeometry";
								break;
							case SurfaceType.Abutment:
								sKey = "SubObject_MarginEmergenceProfile";
								break;
							default:
								throw new Exception();
						}
						ScrewChannelDescriptor.SubObject sc = new ScrewChannelDescriptor.SubObject();
						sc.iSubObject = pp.SubObjectID;
						sc.SurfaceType = pp.surfaceType;
						sc.SubObjectMargin = GetMeshData_PointArray(sKey + "_" + pp.SubObjectID);
						if (sc.SubObjectMargin != null && sc.SubObjectMargin.Count > 0)
						{
							scd.SubObjectWithMargin[pp.surfaceType] = sc;
						}
					}
					// Screw channels may also carry a top margin and an above-bend margin. Each is
					// kept only with more than two points.
					if (pp.surfaceType == SurfaceType.ImplantScrewChannelGeometry)
					{
						ScrewChannelDescriptor scd = null;
						if (!ScrewChannelDescriptors.TryGetValue(pp.ElementIndexInBridge, out scd))
						{
							throw new Exception("Missing Implant Screw Channel on ElementIndex:" + pp.ElementIndexInBridge);
						}
						var hasMargin = GetMeshData_PointArray("SubObject_MarginScrewOnTop_" + pp.SubObjectID);
						if (hasMargin != null && hasMargin.Count > 2)
						{
							ScrewChannelDescriptor.SubObject sc = new ScrewChannelDescriptor.SubObject();
							sc.iSubObject = pp.SubObjectID;
							sc.SurfaceType = SurfaceType.ImplantScrewAngulatedMarginTop;
							sc.SubObjectMargin = hasMargin;
							if (sc.SubObjectMargin != null && sc.SubObjectMargin.Count > 0)
							{
								scd.SubObjectWithMargin[SurfaceType.ImplantScrewAngulatedMarginTop] = sc;
							}
						}
					}
					if (pp.surfaceType == SurfaceType.ImplantScrewChannelGeometry)
					{
						ScrewChannelDescriptor scd = null;
						if (!ScrewChannelDescriptors.TryGetValue(pp.ElementIndexInBridge, out scd))
						{
							throw new Exception("Missing Implant Screw Channel on ElementIndex:" + pp.ElementIndexInBridge);
						}
						var hasMargin = GetMeshData_PointArray("SubObject_MarginScrewAboveAngulatedBend_" + pp.SubObjectID);
						if (hasMargin != null && hasMargin.Count > 2)
						{
							ScrewChannelDescriptor.SubObject sc = new ScrewChannelDescriptor.SubObject();
							sc.iSubObject = pp.SubObjectID;
							sc.SurfaceType = SurfaceType.BridgeOptionallyAngulatedMarginSurface;
							sc.SubObjectMargin = hasMargin;
							if (sc.SubObjectMargin != null && sc.SubObjectMargin.Count > 0)
							{
								scd.SubObjectWithMargin[SurfaceType.BridgeOptionallyAngulatedMarginSurface] = sc;
							}
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// False when m_Parts is null; otherwise true if any part has a virtual gingiva design.
		/// </summary>
		public bool HasVirtualGingivaDesign
		{
			get
			{
				if (m_Parts == null) return false;

				return m_Parts.Any(p => p.HasVirtualGingivaDesign);
			}
		}
	}
}
