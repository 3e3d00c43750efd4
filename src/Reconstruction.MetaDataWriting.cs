/*
 * Draws feature lines from per-sub-object mesh metadata and writes per-reconstruction metadata
 * before a nesting file is saved. UpdateFeatureLineVisualizer maps each part's surface type to a
 * metadata key ending in the sub-object ID and turns each stored point list into a viewer object
 * held in m_FeatureLineVisualizer, which ClearFeatureLineVisualizer disposes.
 * UpdateReconstructionMetaDataBeforeWriting clears stale keys, stamps triangle features with the
 * file ID, stores the distance-marker curves and writes a descriptive string for each selected
 * part. RecoverReconstructionMetaDataAfterLoadingFromSubObjects moves "_i"-suffixed clamp keys
 * after loading, and the visibility handlers rebuild or delete visualizers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

using DentalBaseDotNet;
using DentalData;
using DentalNesting;
using DentalConfig;

namespace DentalNesting

{
	public partial class Reconstruction : ViewerObject
	{
		/// <summary>
		/// Rebuilds the feature-line viewer objects for every part. When force is false and the
		/// dictionary already exists, nothing is rebuilt, even if it is empty. Each created object
		/// is stored under its full metadata key, gets Name plus the base key as NameShort, and
		/// gets this reconstruction as Tag.
		/// </summary>
		public void UpdateFeatureLineVisualizer(bool force)
		{
			// While the nesting is temporarily hidden, existing visualizers are left untouched
			// rather than cleared.
			if (Nesting.IsTemporaryHiddenNesting)
			{
				return;
			}

			// Turning the option off disposes any existing lines, so a later call with the option
			// on rebuilds them.
			if (!ShowFeatureLineVisualizer)
			{
				ClearFeatureLineVisualizer();
				return;
			}
			if (!force
				&& m_FeatureLineVisualizer != null)
			{
				return;
			}

			// Old objects are disposed before the dictionary is replaced, so none stay in the
			// viewer unreferenced.
			ClearFeatureLineVisualizer();
			m_FeatureLineVisualizer = new Dictionary<string, ViewerObject>();

			foreach (Part part in m_Parts)
			{
				Part partTmp = part;

				// metaDataName stays null for surface types with no margin line; a null name skips
				// the common drawing block below.
				int subObjectID = partTmp.SubObjectID;
				string metaDataName = null;
				string metaDataNameMetaDataNamePointCount = null;
				string screwChannelName = "SubObject_ImplantScrewDirection";

				bool showScrewChannel = false;
				// Default margin color; types that set no color of their own, such as Premolar,
				// Onlay, Inlay, Veneer and the prosthetic margins, keep it.
				Color color = ((ColorProvider)DentalData.Config.ColorParams).GetColor("Nesting.ReconstructionMargin");

				Color ReconstructionMarginCrownBorderColor = ((ColorProvider)DentalData.Config.ColorParams).GetColor("Nesting.ReconstructionMarginCrownBorder");
				if (partTmp.surfaceType == SurfaceType.Margin_Implant)
				{
					metaDataName = "SubObject_MarginImplantGeometry";
					color = ((ColorProvider)DentalData.Config.ColorParams).GetColor("Nesting.ReconstructionMarginImplantGeometry");
				}
				else if (partTmp.surfaceType == SurfaceType.Margin_AbutmentCuff)
				{
					metaDataName = "SubObject_MarginEmergenceProfile";
					color = ((ColorProvider)DentalData.Config.ColorParams).GetColor("Nesting.ReconstructionMarginEmergenceProfile");
				}
				else if (partTmp.surfaceType == SurfaceType.Margin_ImplantScrewChannel)
				{
					// An angulated channel switches to the angulated occlusal direction key, but
					// only when that key is stored for this sub-object; otherwise the plain
					// direction name is kept.
					if (IsScrewChannelAngulatedOfElementIndexInBridge(partTmp.ElementIndexInBridge) == true)
					{
						if (GetMeshData_Direction("SubObject_ImplantScrewDirectionAngulatedOcclusal_" + partTmp.SubObjectID.ToString(), false) != null)
							screwChannelName = "SubObject_ImplantScrewDirectionAngulatedOcclusal";

						metaDataName = "SubObject_MarginScrewAboveAngulatedBend";
					}
					else
					{
						metaDataName = "SubObject_MarginScrewOnImplantGeometry";
					}
					color = ((ColorProvider)DentalData.Config.ColorParams).GetColor("Nesting.ReconstructionMarginImplantGeometryScrew");
					// This flag enables the screw-top line and the screw-channel mesh further down
					// for this part only.
					showScrewChannel = true;
				}
				else if (partTmp.surfaceType == SurfaceType.Crown		// crown margin + preparation margin
					|| partTmp.surfaceType == SurfaceType.Crown_PressSiMinus
					|| partTmp.surfaceType == SurfaceType.Crown_PressLi
					|| partTmp.surfaceType == SurfaceType.Premolar
					|| partTmp.surfaceType == SurfaceType.Margin_Optimize
					|| partTmp.surfaceType == SurfaceType.Margin_Preparation
					|| partTmp.surfaceType == SurfaceType.Margin_PreparationOptimizeInterDentalSpace
					|| partTmp.surfaceType == SurfaceType.Margin_InterDental_CutCrown
					|| partTmp.surfaceType == SurfaceType.ToothShell
					)
				{
					// All crown and preparation types read the same preparation margin key and
					// differ only in color.
					metaDataName = "SubObject_MarginPreparation";
					if (partTmp.surfaceType == SurfaceType.Crown
						|| partTmp.surfaceType == SurfaceType.Crown_PressSiMinus
						|| partTmp.surfaceType == SurfaceType.Crown_PressLi
						)
					{
						color = ReconstructionMarginCrownBorderColor;
					}
					else if (partTmp.surfaceType == SurfaceType.Premolar)
					{
					}
					else if (partTmp.surfaceType == SurfaceType.Margin_Optimize)
					{
						color = ReconstructionMarginCrownBorderColor;
					}
					else if (partTmp.surfaceType == SurfaceType.Margin_Preparation
						|| partTmp.surfaceType == SurfaceType.Margin_PreparationOptimizeInterDentalSpace)
					{
						color = ReconstructionMarginCrownBorderColor;
					}
					else if (partTmp.surfaceType == SurfaceType.ToothShell
						|| partTmp.surfaceType == SurfaceType.Margin_InterDental_CutCrown
						)
					{
						color = ReconstructionMarginCrownBorderColor;
					}
				}
				else if (partTmp.surfaceType == SurfaceType.Margin_Onlay
					|| partTmp.surfaceType == SurfaceType.Margin_Inlay
					|| partTmp.surfaceType == SurfaceType.Margin_Veneer
					)
				{
					metaDataName = "SubObject_MarginPreparation";
				}
				else if (partTmp.surfaceType == SurfaceType.Margin_ProstheticBase)
				{
					metaDataName = "SubObject_ProstheticBasePocketMargin";
				}
				else if (partTmp.surfaceType == SurfaceType.Margin_ProstheticTooth)
				{
					metaDataName = "SubObject_ProstheticToothBottomMargin";
				}
				else if (partTmp.surfaceType == SurfaceType.Margin_ProstheticToothBase_UpperJaw_Cut)
				{
					// The upper-jaw cut stores one margin per tooth, listed comma-separated. For
					// tokens "3,4" and sub-object 2 the keys are
					// SubObject_ProstheticBaseMargin_Tooth3_2 and
					// SubObject_ProstheticBaseMargin_Tooth4_2, each drawn here in the crown-border
					// color.
					String gotUsedArchToothList = GetMeshData_String("SubObject_ProstheticBaseMargin_ToothNumbers_" + subObjectID.ToString());
					if (!string.IsNullOrEmpty(gotUsedArchToothList))
					{
						string[] gotAsTokenList = gotUsedArchToothList.Split(',');
						foreach (string gotAsToken in gotAsTokenList)
						{
							metaDataName = "SubObject_ProstheticBaseMargin_Tooth" + gotAsToken;

							metaDataNameMetaDataNamePointCount = metaDataName + '_' + subObjectID.ToString();
							if (GetMeshData_PointArraySize(metaDataNameMetaDataNamePointCount).GetValueOrDefault(0) > 0)
							{
								ViewerObject feature = CreateMeshObject_MetaDataVisualizer_PointList(metaDataNameMetaDataNamePointCount);
								if (feature != null)
								{
									feature.LineThickness = 2;
									feature.RenderMaterial = RenderMaterial.Default;
									feature.SetColorDiffuseAndSpecular(ReconstructionMarginCrownBorderColor);
									m_FeatureLineVisualizer[metaDataNameMetaDataNamePointCount] = feature;
									feature.NameShort = Name + "_" + metaDataName;
									feature.Tag = this;
								}
							}
						}
					}
					// Reset so the shared block below does not draw this part a second time; the
					// implant-base-shell fallback can still apply.
					metaDataName = null;
				}
				else if (partTmp.surfaceType == SurfaceType.ImplantBaseAbutment_CADexport_UntedGum)
				{
					metaDataName = "SubObject_MarginPreparation";
				}

				// Implant base shell parts that matched no margin type fall back to the
				// prosthetic-teeth shell margin, drawn in cyan.
				if ((partTmp.recoType == RecoType.ImplantBaseShell) && metaDataName == null)
				{
					metaDataName = "SubObject_MarginProstheticTeethShell";
					color = Color.Cyan;
				}

				if (metaDataName != null)
				{
					// Bit 1 of the flags enables the main margin lines, bit 2 the projection lines
					// and bit 4 the screw-channel mesh; each bit is tested on its own.
					if ((DentalData.Config.ApplicationSettings.NestingShowFeatureLineTypeFlags & 1) != 0)
					{
						// The key is the base name, an underscore and the sub-object ID, for
						// example SubObject_MarginPreparation_3.
						metaDataNameMetaDataNamePointCount = metaDataName + '_' + subObjectID.ToString();
						// A missing point array counts as size 0, so parts without stored margin
						// data are skipped quietly.
						if (GetMeshData_PointArraySize(metaDataNameMetaDataNamePointCount).GetValueOrDefault(0) > 0)
						{
							ViewerObject feature = CreateMeshObject_MetaDataVisualizer_PointList(metaDataNameMetaDataNamePointCount);
							if (feature != null)
							{
								feature.LineThickness = 2;
								feature.RenderMaterial = RenderMaterial.Default;
								feature.SetColorDiffuseAndSpecular(color);
								m_FeatureLineVisualizer[metaDataNameMetaDataNamePointCount] = feature;
								feature.NameShort = Name + "_" + metaDataName;
								feature.Tag = this;
							}

							if (showScrewChannel)
							{
								// The screw-top line is drawn only for the two screw-channel
								// margin names and uses its own configured color.
								if (metaDataName == "SubObject_MarginScrewOnImplantGeometry" ||
										metaDataName == "SubObject_MarginScrewAboveAngulatedBend")
								{
									string BottomloadScrewOnTopName = "SubObject_MarginScrewOnTop";
									string BottomloadScrewOnTopNameWithID;
									// The key is built inside the condition, for example
									// SubObject_MarginScrewOnTop_3, and reused for creating and
									// storing the object.
									if (GetMeshData_PointArraySize(BottomloadScrewOnTopNameWithID = BottomloadScrewOnTopName + "_" + subObjectID.ToString()).GetValueOrDefault(0) > 0)
									{
										ViewerObject BottomloadScrewOnTopFeature = CreateMeshObject_MetaDataVisualizer_PointList(BottomloadScrewOnTopNameWithID);
										if (BottomloadScrewOnTopFeature != null)
										{
											Color BottomloadScrewOnTopColor = ((ColorProvider)DentalData.Config.ColorParams).GetColor("Nesting.ReconstructionMarginScrewOnTop");
											BottomloadScrewOnTopFeature.LineThickness = 2;
											BottomloadScrewOnTopFeature.RenderMaterial = RenderMaterial.Default;
											BottomloadScrewOnTopFeature.SetColorDiffuseAndSpecular(BottomloadScrewOnTopColor);
											m_FeatureLineVisualizer[BottomloadScrewOnTopNameWithID] = BottomloadScrewOnTopFeature;
											BottomloadScrewOnTopFeature.NameShort = Name + "_" + BottomloadScrewOnTopName;
											BottomloadScrewOnTopFeature.Tag = this;
										}
									}
								}
							}

							if (showScrewChannel)
							{
								// The channel mesh needs bit 4 and an opacity above 0. It is built
								// from the margin point list just drawn and the direction key
								// chosen earlier.
								if ((DentalData.Config.ApplicationSettings.NestingShowFeatureLineTypeFlags & 4) != 0)
								{
									double ScrewFeatureOpacity = DentalData.Config.ApplicationSettings.NestingScrewChannelOpacity;
									if (ScrewFeatureOpacity > 0)
									{
										{
											ViewerObject ImplantScrewDirectionChildName_ViewerObject = CreateMeshObject_MetaDataVisualizer_ScrewChannelByPointListAndDirection(metaDataNameMetaDataNamePointCount,
												screwChannelName + "_" + subObjectID.ToString()
												, 20, 0);
											if (ImplantScrewDirectionChildName_ViewerObject != null)
											{
												ImplantScrewDirectionChildName_ViewerObject.RenderMaterial = DentalData.Config.ColorParams.GetRenderMaterial(MaterialColors.AbutmentScrewChannel.ToString());
												ImplantScrewDirectionChildName_ViewerObject.Opacity = ScrewFeatureOpacity;
												// Stored under the direction key, so a sub-object
												// has at most one channel entry.
												m_FeatureLineVisualizer[screwChannelName + "_" + subObjectID.ToString()] = ImplantScrewDirectionChildName_ViewerObject;
												ImplantScrewDirectionChildName_ViewerObject.NameShort = Name + "_" + screwChannelName;
												ImplantScrewDirectionChildName_ViewerObject.Tag = this;
											}
										}
									}
								}
							}
						}
					}

					// Projection lines do not depend on bit 1 and use a key with no underscore
					// before "Projection", for example SubObject_MarginPreparationProjection_3.
					// They are drawn thinner, at thickness 1.
					if ((DentalData.Config.ApplicationSettings.NestingShowFeatureLineTypeFlags & 2) != 0)
					{
						metaDataNameMetaDataNamePointCount = metaDataName + "Projection_" + subObjectID.ToString();
						if (GetMeshData_PointArraySize(metaDataNameMetaDataNamePointCount).GetValueOrDefault(0) > 0)
						{
							ViewerObject Projection_metaDataName_ViewerObject = CreateMeshObject_MetaDataVisualizer_PointList(metaDataNameMetaDataNamePointCount);
							if (Projection_metaDataName_ViewerObject != null)
							{
								Projection_metaDataName_ViewerObject.LineThickness = 1;
								Projection_metaDataName_ViewerObject.RenderMaterial = RenderMaterial.Default;
								Projection_metaDataName_ViewerObject.SetColorDiffuseAndSpecular(color);
								m_FeatureLineVisualizer[metaDataNameMetaDataNamePointCount] = Projection_metaDataName_ViewerObject;
								Projection_metaDataName_ViewerObject.NameShort = Name + "_" + metaDataName;
								Projection_metaDataName_ViewerObject.Tag = this;
							}
						}
					}
				}
			}

			// Debug option that draws the containment curves written by
			// UpdateReconstructionMetaDataBeforeWriting_StoreDistanceMarker, the top curve in cyan
			// and the bottom curve in blue.
			if (DentalData.Config.ApplicationSettings.NestindDebugShowLoadedDistanceMarkersForceEvenWhenRotatedConstruction)
			{
				foreach (Part part in m_Parts)
				{
					int subObjectID = part.SubObjectID;
					for (int pass = 0; pass < 2; ++pass)
					{
						string frozenText = (pass == 0) ? "MarginContainmentTop" : "MarginContainmentBottom";
						string metaDataName = frozenText;
						Color color = (pass == 0) ? System.Drawing.Color.Cyan : System.Drawing.Color.Blue;
						// For sub-object 0 this gives SubObject_MarginContainmentTop_0, matching
						// the "_0" suffix used when the curves are stored.
						metaDataName = "SubObject_" + metaDataName + "_" + subObjectID.ToString();
						string metaDataNameMetaDataNamePointCount1;
						if (GetMeshData_PointArraySize(metaDataNameMetaDataNamePointCount1 = metaDataName).GetValueOrDefault(0) > 0)
						{
							ViewerObject feature = CreateMeshObject_MetaDataVisualizer_PointList(metaDataNameMetaDataNamePointCount1);
							if (feature != null)
							{
								feature.LineThickness = 2;
								feature.RenderMaterial = RenderMaterial.Default;
								feature.SetColorDiffuseAndSpecular(color);
								m_FeatureLineVisualizer[metaDataName] = feature;
								feature.NameShort = Name + "_" + frozenText;
								feature.Tag = this;
							}
						}
					}
				}
			}

		}
		/// <summary>
		/// Disposes every feature-line object and drops the dictionary, so the next
		/// UpdateFeatureLineVisualizer call rebuilds even without force.
		/// </summary>
		public void ClearFeatureLineVisualizer()
		{
			if (m_FeatureLineVisualizer != null)
			{
				foreach (ViewerObject ViewerObject1 in m_FeatureLineVisualizer.Values)
				{
					ViewerObject1.Dispose();
				}
				m_FeatureLineVisualizer = null;
			}
		}

		/// <summary>
		/// Runs once per object unless forced, and only for objects whose exact type is
		/// Reconstruction, so subclasses skip it. The done flag is set only when SubObject_Count is
		/// above 0, so objects without sub-objects are checked again on every call.
		/// </summary>
		public virtual void RecoverReconstructionMetaDataAfterLoadingFromSubObjects(bool forceDoAgain = false)
		{
			if ((!_RecoverReconstructionMetaDataAfterLoadingFromSubObjectsDone.GetValueOrDefault(false) || forceDoAgain)
				&& GetType() == typeof(Reconstruction))
			{
				int subObjectCount = GetMeshData_Int("SubObject_Count").GetValueOrDefault(0);
				if (subObjectCount > 0)
				{
					// Acts only when the unsuffixed clamp key is missing (read as -1) and the "_0"
					// variant is present, meaning the data was stored per sub-object.
					if (GetMeshData_Int(HolderClampOpenArea_UsedInReconstruction_MetaData).GetValueOrDefault(-1) < 0)
					{
						if (GetMeshData_Int(HolderClampOpenArea_UsedInReconstruction_MetaData + "_0").GetValueOrDefault(-1) >= 0)
						{
							for (int i = 0; i < subObjectCount; ++i)
							{
								foreach (String MetaDataBeforeWriting_ClearSubObjectString in HolderClampOpenArea_MetaDataBeforeWritingClearSubObjectStrings)
								{
									// Each "_i" key and its unsuffixed name go to
									// SetMeshData_FromMesh_For_Name, after which the suffixed key
									// is cleared.
									SetMeshData_FromMesh_For_Name(this, MetaDataBeforeWriting_ClearSubObjectString + "_" + i.ToString(), MetaDataBeforeWriting_ClearSubObjectString);
									ClearMeshData(MetaDataBeforeWriting_ClearSubObjectString + "_" + i.ToString());
								}
							}
						}
					}

					_RecoverReconstructionMetaDataAfterLoadingFromSubObjectsDone = true;
				}
			}
		}
		/// <summary>
		/// A MaterialBlock always counts as written. Other objects count only when the last ID
		/// passed to UpdateReconstructionMetaDataBeforeWriting was above 0, so ID 0 or a negative
		/// ID returns false.
		/// </summary>
		public bool IsPartOfLastWrittenNestingFile
		{
			get
			{
				if (this is MaterialBlock)
				{
					return true;
				}
				return _UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile > 0;
			}
		}
		/// <summary>
		/// Removes the keys that UpdateReconstructionMetaDataBeforeWriting writes, so a second
		/// write leaves no stale entries.
		/// </summary>
		public virtual void ClearReconstructionMetaDataBeforeWriting()
		{
			ClearMeshData("SubObject_SecondaryStrategy_ID");

			{
				// The cleared range is wider than the sub-object count: with a count of 5 it
				// covers IDs 0 to 69, and with no count stored the default of 1 covers 0 to 61.
				int subObjectCount = GetMeshData_Int("SubObject_Count").GetValueOrDefault(1);
				for (int subObjectID = 0; subObjectID < (subObjectCount + 30) * 2; ++subObjectID)
				{
					ClearMeshData("SubObject_ToothElement_" + subObjectID.ToString());
					ClearMeshData("SubObject_NID_" + subObjectID.ToString());
					foreach (string MetaDataBeforeWriting_ClearSubObjectString in HolderClampOpenArea_MetaDataBeforeWritingClearSubObjectStrings)
					{
						ClearMeshData(MetaDataBeforeWriting_ClearSubObjectString + "_" + subObjectID.ToString());
					}
				}
			}
			ClearMeshData(MetaDataBeforeWriting_strNestingID);
			ClearMeshData(MetaDataBeforeWriting_strReco);
		}
		/// <summary>
		/// Copies the current distance marker's top and bottom boundary curves, its axis and its
		/// smoothing settings into this object's metadata.
		/// </summary>
		protected virtual void UpdateReconstructionMetaDataBeforeWriting_StoreDistanceMarker()
		{
			// A marker that was rebuilt from stored curves already has its curves in the metadata,
			// so nothing is stored again.
			if (m_DistanceMarkerIsGeneratedFromStoredCurves == true)
				return;

			_DeleteDistanceMarkerIsGeneratedFromStoredCurves(false);

			// store distance marker
			int subObjectCount = GetMeshData_Int("SubObject_Count").GetValueOrDefault(0);
			// The count is read before this check but is only used below it.
			if (this is MaterialBlock)
				return;	// MaterialBlock has its own marker

			ViewerObject DistanceMarker = this.DistanceMarker;
			if (DistanceMarker != null && !DistanceMarker.IsDisposedViewerObject)
			{
				// A missing axis key becomes NaN so that the same test catches both missing and
				// invalid values.
				Vec3 StampOutAxis = GetMeshData_Direction("NestingDistanceMarker_StampOutAxis", true) ?? Vec3.NaN;

				if (StampOutAxis.isNaN_Or_Infinity || StampOutAxis.isZeroVector)
				{
					// With CustomerID 0 a missing axis throws; otherwise the axis is recomputed
					// with CalculateStampOutAxis.
					if (DentalBaseDotNet.Viewer.CustomerID == 0)
						throw new Exception("NestingDistanceMarker_StampOutAxis missing");

					StampOutAxis = CalculateStampOutAxis();
				}
				// The longest boundary carrying each horizontal edge label gives the top and
				// bottom curves; both must be non-empty for anything to be stored.
				MeshWay marginTop = MeshWay.GetLongestBoundary(DistanceMarker, FeatureLabel.HorzEdgeTop, doNotLeaveClosedPath: true);
				MeshWay marginBottom = MeshWay.GetLongestBoundary(DistanceMarker, FeatureLabel.HorzEdgeBot, doNotLeaveClosedPath: true);
				if (marginTop.Count > 0 && marginBottom.Count > 0)
				{
					List<Vec3> marginTopPoints = marginTop.Points;
					List<Vec3> marginBottomPoints = marginBottom.Points;

					// Points are moved into world coordinates with the marker's matrix before
					// storing, so the stored curves do not depend on the marker's placement.
					DistanceMarker.MatrixToWorld.TransformPoints(marginTopPoints);
					DistanceMarker.MatrixToWorld.TransformPoints(marginBottomPoints);
					// With sub-objects the curves are stored once, under sub-object 0, for example
					// SubObject_MarginContainmentTop_0; without sub-objects the keys have no
					// suffix.
					string subObjectIndex = "";
					if (subObjectCount > 0)
						subObjectIndex = "_0";
					SetMeshData_PointArray("SubObject_MarginContainmentTop" + subObjectIndex, marginTopPoints, true);
					SetMeshData_PointArray("SubObject_MarginContainmentBottom" + subObjectIndex, marginBottomPoints, true);
					SetMeshData_Direction("SubObject_AxisContainment" + subObjectIndex, StampOutAxis, true, true);
					// When BuildInfo reports day number 0, the build field of the entry assembly's
					// version is stored instead.
					int containmentEngineBuild = BuildInfo.BuildNumberDay;
					if (containmentEngineBuild == 0)
						containmentEngineBuild = Assembly.GetEntryAssembly().GetName().Version.Build;
					String containmentEngineBuildString = BuildInfo.BuildSystemString;
					SetMeshData_Int("SubObject_ContainmentEngineBuild" + subObjectIndex, containmentEngineBuild);
					SetMeshData_String("SubObject_ContainmentBuildString" + subObjectIndex, containmentEngineBuildString);
					SetMeshData_Double("SubObject_ContainmentBlockMinmumDistance" + subObjectIndex, this.m_BlockMinmumDistance);
					SetMeshData_Double("SubObject_ContainmentReconstructionMinmumDistance" + subObjectIndex, this.m_ReconstructionMinimumDistance);
					SetMeshData_Double("SubObject_ContainmentBlockMaterialSpaceAngle" + subObjectIndex, this.m_BlockMaterialSpaceAngle);
					// The marker's smoothing parameters are copied next to the curves, so stored
					// curves carry the settings they were made with.
					SetMeshData_Int("SubObject_ContainmentNestingSmoothDistanceMarkerCurves" + subObjectIndex, DistanceMarker.GetMeshData_Int("NestingDistanceMarker_NestingSmoothDistanceMarkerCurves"));
					SetMeshData_Double("SubObject_ContainmentNestingSmoothDistanceMarkerCurvesMaxExteriorError" + subObjectIndex, DistanceMarker.GetMeshData_Double("NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesMaxExteriorError"));
					SetMeshData_Double("SubObject_ContainmentNestingSmoothDistanceMarkerCurvesMaxInteriorError" + subObjectIndex, DistanceMarker.GetMeshData_Double("NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesMaxInteriorError"));
					SetMeshData_Double("SubObject_ContainmentNestingSmoothDistanceMarkerCurvesMaxSkipLength" + subObjectIndex, DistanceMarker.GetMeshData_Double("NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesMaxSkipLength"));
					SetMeshData_Double("SubObject_ContainmentNestingSmoothDistanceMarkerCurvesSubdivisionLimit" + subObjectIndex, DistanceMarker.GetMeshData_Double("NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesSubdivisionLimit"));
					SetMeshData_Double("SubObject_ContainmentNestingSmoothDistanceMarkerCurvesMinEdgeLengthInit" + subObjectIndex, DistanceMarker.GetMeshData_Double("NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit"));
					Trace.WriteLine("Storing existing containment curves from ContainmentBuildString_=" + containmentEngineBuildString +
							" ContainmentEngineBuild_=" + containmentEngineBuild.ToString() +
						" for " + Name
							);
					DistanceMarker.__SaveToDebugFile("containmentmarkerstored.eoff");
				}
			}
		}
		/// <summary>
		/// Prepares metadata for writing this reconstruction under the given ID. Keys are cleared
		/// first, then rewritten. A negative ID only clears keys and tags triangles, and skips the
		/// marker, sub-object and attachment data.
		/// </summary>
		public virtual void UpdateReconstructionMetaDataBeforeWriting(int CurrentReconstructionIDInWrittenFile)
		{
			// When the transform is not the identity, ApplyTransformationToMesh runs before any
			// metadata or part data is written.
			if (MatrixToWorld != Matrix4.Identity)
			{
				ApplyTransformationToMesh();
			}
			// This ID is what IsPartOfLastWrittenNestingFile later tests.
			_UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile = CurrentReconstructionIDInWrittenFile;

			// While the field is null, the self-assignment passes the getter's result through the
			// setter.
			if (_NestingConstructionGUID == null)
			{
				NestingConstructionGUID = NestingConstructionGUID;	// create from ID

			}

			ClearReconstructionMetaDataBeforeWriting();
			// The ID goes into the upper 16 bits and the mask limits the change to those bits; ID
			// 3 gives 0x00030000, and ID -1 gives 0xFFFF0000 after the cast.
			SetTriangleFeatures((uint)(CurrentReconstructionIDInWrittenFile << 16),
				0xffff0000);

			string CurrentMachineDescriptor_ImplantStrategySelectorName = null;
			if (Nesting.CurrentMachineDescriptor != null)
			{
				CurrentMachineDescriptor_ImplantStrategySelectorName = Nesting.CurrentMachineDescriptor.ImplantStrategySelectorName;
			}
			// Falls back to the selector's default machine name when no machine descriptor or name
			// is set.
			if (CurrentMachineDescriptor_ImplantStrategySelectorName == null)
			{
				CurrentMachineDescriptor_ImplantStrategySelectorName = ImplantStrategySelector.DefaultMachineName;
			}

			if (CurrentReconstructionIDInWrittenFile >= 0)
			{
				UpdateReconstructionMetaDataBeforeWriting_StoreDistanceMarker();

				int subObjectCount = GetMeshData_Int("SubObject_Count").GetValueOrDefault(0);
				if (subObjectCount > 0)
				{
					// The stamp-out distance is the larger of the two minimum distances; with 0.5
					// and 0.8 it stores 0.8.
					for (int subObjectID = 0; subObjectID < subObjectCount; ++subObjectID)
					{
						SetMeshData_Int("SubObject_AllowSupportToPreparationArea_" + subObjectID.ToString(), AllowSupportToPreparationArea ? 1 : 0);
						SetMeshData_Int("SubObject_NID_" + subObjectID.ToString(), CurrentReconstructionIDInWrittenFile);
						SetMeshData_Double("SubObject_MaterialStampOutDistance_" + subObjectID.ToString(),
							Math.Max(BlockMinmumDistance, ReconstructionMinimumDistance));
					}
					foreach (Part part in PartsInGlobalCS)
					{
						Part partTmp = part;

						// Parts of these three types always pass. Any other part passes only with
						// a tooth number from 1 to 49 and when it is a bottom-mill part, an
						// attachment, or has "OVERPRESS" in its type name.
						if (partTmp.surfaceType != SurfaceType.Margin_InterDental_CutCrown
							&& partTmp.surfaceType != SurfaceType.Premolar
							&& partTmp.surfaceType != SurfaceType.ImplantBaseAbutment_CADexport_UntedGum
							)
						{
							if (partTmp.ToothNumber > 0
								&& partTmp.ToothNumber < 50)
							{
								if (!partTmp.IsBottomMillPart
										&& !partTmp.surfaceType.ToString().Contains("OVERPRESS")
										&& !partTmp.IsAttachment
											)
								{
									continue;
								}
							}
							else
							{
								continue;
							}
						}

						// Screw-channel, bottom-null and abutment-cuff parts get no element
						// string.
						if (partTmp.surfaceType != SurfaceType.Margin_ImplantScrewChannel
								&& partTmp.surfaceType != SurfaceType.BottomNullSurface
								&& partTmp.surfaceType != SurfaceType.Margin_AbutmentCuff)
						{
							// Implant parts also store a strategy suggestion. A null is written
							// when the descriptor is missing or has no implant config, and the
							// machine name is written in every case.
							if (partTmp.surfaceType == SurfaceType.Margin_Implant)
							{
								string ImplantDescriptor;
								string ImplantStrategySuggestionNested = null;
								{
									ImplantDescriptor = GetMeshData_String("SubObject_ImplantDescriptor_" + partTmp.SubObjectID.ToString());
									ImplantConfig gotSelectedImplentDescriptor;
									if (ImplantDescriptor != null)
									{
										gotSelectedImplentDescriptor = ImplantLibrary.CAMDescriptorForSelectedToImplantConfig(ImplantDescriptor);
										if (gotSelectedImplentDescriptor != null)
										{
											ImplantStrategySuggestionNested = ImplantStrategySelector.GetStrategyFor(gotSelectedImplentDescriptor, CurrentMachineDescriptor_ImplantStrategySelectorName);
										}
									}
									SetMeshData_String("SubObject_ImplantStrategySuggestion_" + partTmp.SubObjectID.ToString(), ImplantStrategySuggestionNested);
									SetMeshData_String("SubObject_ImplantStrategySelectorMachine_" + partTmp.SubObjectID.ToString(), CurrentMachineDescriptor_ImplantStrategySelectorName);
								}
							}

							// The secondary axis falls back to the occlusal axis when it is NaN,
							// infinite or zero.
							Vec3 secAxis = new();
							if (!partTmp.axisSecondary.isNaN_Or_Infinity && !partTmp.axisSecondary.isZeroVector)
								secAxis = partTmp.axisSecondary;
							else
								secAxis = partTmp.axisO;

							// For implant and crown parts, the axis of an occlusal-offset margin
							// in the same bridge element wins; failing that, the axis of an
							// abutment cuff with a relevant occlusal axis. The found flag is set
							// even when that axis is invalid, which keeps the earlier axis and
							// skips the cuff search.
							if (partTmp.surfaceType == SurfaceType.Margin_Implant || partTmp.surfaceType == SurfaceType.Crown)
							{
								bool fndPrimAxisFromConnectedMargin = false;
								foreach (Part partConnected in PartsInGlobalCS)
								{
									if (partConnected.ElementIndexInBridge == partTmp.ElementIndexInBridge)
									{
										if (partConnected.surfaceType == SurfaceType.Margin_OcclusalOffset
											|| partConnected.surfaceType == SurfaceType.Margin_OcclusalOffsetAndBottomOffset)
										{
											fndPrimAxisFromConnectedMargin = true;

											if (partConnected.axisO.isNaN_Or_Infinity || partConnected.axisO.isZeroVector)
												break;
											secAxis = partConnected.axisO;
											break;
										}
									}
								}
								if (fndPrimAxisFromConnectedMargin == false)
								{
									// use connected abutment axis
									foreach (Part partConnected in PartsInGlobalCS)
									{
										if (partConnected.ElementIndexInBridge == partTmp.ElementIndexInBridge)
										{
											if (partConnected.surfaceType == SurfaceType.Margin_AbutmentCuff)
											{
												if (partConnected.HasRelevantAxisOcclusal == true)
												{
													fndPrimAxisFromConnectedMargin = true;

													if (partConnected.axisO.isNaN_Or_Infinity || partConnected.axisO.isZeroVector)
														break;
													secAxis = partConnected.axisO;
													break;
												}
											}
										}
									}
								}
							}

							// The value starts as NaN, so CalculateStampOutAxis is tried first and
							// Nesting.StampOutAxisZ is used only if that result is also invalid.
							Vec3 blockAxisOrg = Vec3.NaN;
							if (blockAxisOrg.isNaN_Or_Infinity || blockAxisOrg.isZeroVector)
								blockAxisOrg = CalculateStampOutAxis();
							if (blockAxisOrg.isNaN_Or_Infinity || blockAxisOrg.isZeroVector)
								blockAxisOrg = Nesting.StampOutAxisZ;
							Vec3 blockAxis = blockAxisOrg;

							blockAxis.Normalize();

							string projectdir = partTmp.projectDir;
							if (projectdir == null)
							{
								projectdir = "";
							}
							else
							{
								// Surrounding spaces and quotes are stripped and the value is
								// wrapped in double quotes, so 'case1 ' becomes "case1"; a null
								// value is written as an empty string.
								projectdir = '"' + projectdir.Trim(' ', '\'', '"') + '"';
							}
							string projectname = partTmp.projectName;
							if (projectname == null)
							{
								projectname = "";
							}
							else
							{
								projectname = '"' + projectname.Trim(' ', '\'', '"') + '"';
							}
							string savefilename = partTmp.saveFileName;
							if (savefilename == null)
							{
								savefilename = "";
							}
							else
							{
								savefilename = '"' + savefilename.Trim(' ', '\'', '"') + '"';
							}

							// LT is the numeric surface type as four hex digits, for example 26
							// becomes 001A.
							SetMeshData_String("SubObject_ToothElement_" + partTmp.SubObjectID.ToString(),
								"BottomPoint(" + partTmp.centerOfBottom.ToString() + ")" +
								", CenterPoint(" + partTmp.centerOfGravity.ToString() + ")" +
								", AxisPrimary(" + partTmp.axisInsertion.ToString() + ")" +
								", AxisBridge(" + partTmp.axisInsertionForBridge.ToString() + ")" +
								", AxisSecondary(" + secAxis.ToString() + ")" +
								", AxisBlock(" + blockAxis.ToString() + ")" +
								", SurfaceType(" + partTmp.surfaceType.ToString() + ")" +
								", TypeString(" + partTmp.typeString + ")" +
								", LT(" + String.Format("{0:X04}", (int)partTmp.surfaceType) + ")" +
								", NID(" + CurrentReconstructionIDInWrittenFile.ToString() + ")" +
								", ID(" + partTmp.ElementIndexInBridge.ToString() + ")" +
								", ToothNumber(" + partTmp.ToothNumber.ToString() + ")" +
								", ReconstructionType(" + partTmp.recoType.ToString() + ")" +
								", ReconstructionTypeString(" + partTmp.recoTypeString + ")" +
								", ProjectDir(" + projectdir + ")" +
								", ProjectName(" + projectname + ")" +
								", SaveFileName(" + savefilename + ")"
								);
						}
					}
				}
				else
				{
					// Without sub-objects the same settings are written once under unsuffixed
					// keys.
					SetMeshData_Int("SubObject_AllowSupportToPreparationArea", AllowSupportToPreparationArea ? 1 : 0);
					SetMeshData_Double("SubObject_MaterialStampOutDistance", Math.Max(BlockMinmumDistance, ReconstructionMinimumDistance));
				}

				// Each merged attachment is tagged with the same file ID; when no count is stored,
				// this step is skipped.
				int? mergedAttachment_count = GetMeshData_Int("MergedAttachment_Count");
				if (mergedAttachment_count != null)
				{
					for (int mergedAttachment_index = 0; mergedAttachment_index < mergedAttachment_count; mergedAttachment_index++)
					{
						SetMeshData_Int("MergedAttachment_" + mergedAttachment_index.ToString() + "_" + "NID", CurrentReconstructionIDInWrittenFile);
					}
				}
			}
		}

		/// <summary>
		/// The getter reports whether the list exists. The setter always disposes the existing
		/// objects first, so setting true again rebuilds the list through UpdatePartVisualizers.
		/// </summary>
		public bool VisualizeParts
		{
			get
			{
				return m_PartVisualizers != null;
			}
			set
			{
				if (m_PartVisualizers != null)
				{
					foreach (ViewerObject ViewerObject1 in m_PartVisualizers)
					{
						ViewerObject1.Dispose();
					}
					m_PartVisualizers = null;
				}
				if (value)
				{
					m_PartVisualizers = new List<ViewerObject>();
					UpdatePartVisualizers();
				}
			}
		}


		/// <summary>
		/// Visibility-change callback that forwards to UpdateReconstructionAfterVisibilityChanged.
		/// </summary>
		void UpdatePartVisualizers_OnVisibilityChanged(ViewerObject obj)
		{
			UpdateReconstructionAfterVisibilityChanged();
		}

		/// <summary>
		/// Material blocks are ignored. An object being disposed loses all visualizers and UI
		/// elements. A hidden object or one not in the viewer loses its part visualizers, and
		/// visualizers are updated only when it is visible, in the viewer and in the nesting;
		/// otherwise everything is deleted.
		/// </summary>
		public void UpdateReconstructionAfterVisibilityChanged()
		{
			if (this is MaterialBlock)
			{
			}
			else
			{
				if (IsDisposedViewerObjectOrIsDisposalInProgress)
				{
					DeleteVisualizersAndUIElements();
				}
				else
				{
					if (IsDisposedViewerObject
							|| !Visible
							|| !IsAddedToViewer
						)
					{
						DeletePartVisualizers();
					}
					if (Visible
						&& IsAddedToViewer
						&& IsAddedToNesting
						)
					{
						UpdateVisualizers();
					}
					else
					{
						DeleteVisualizersAndUIElements();
					}
				}
			}
		}


	}
}
