/*
 * Manages the metadata a reconstruction keeps in its mesh data under string keys, and the viewer
 * helpers built from that metadata. The feature-line code reads point arrays keyed as a name plus
 * "_" plus a sub-object ID and turns each one into a line, screw-channel or containment helper;
 * all of these are held in one dictionary until it is cleared. Before a nesting file is written,
 * UpdateReconstructionMetaDataBeforeWriting bakes the transform into the mesh, clears old
 * per-index keys, and then writes the file ID, the stored distance-marker curves and one
 * descriptive string per qualifying part. The containment curves stored there are what the debug
 * branch of the feature-line code draws back. After loading, the recovery method moves
 * holder-clamp keys from suffixed names to plain names, and the visibility handler creates or
 * deletes the helper visualizers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using DentalBaseDotNet;
using DentalData;
using DentalConfig;

using GalaSoft.MvvmLight.Messaging;
using Helper;
using HelperDotNetFramework;


namespace DentalNesting
{
    public partial class Reconstruction : ViewerObject
    {
        #region MetaDataProperties

        #region HeightVisualizer

        /// <summary>
        /// Rebuilds the per-part margin-line helpers from stored point arrays. Nothing happens
        /// while the nesting is temporarily hidden, and when ShowFeatureLineVisualizer is false the
        /// helpers are disposed. An existing set is kept unless force is true, so callers pass true
        /// after the metadata changes. Bits of NestingShowFeatureLineTypeFlags choose what is
        /// drawn: bit 1 draws the plain margin and the screw top line, bit 2 the projection line,
        /// and bit 4 the screw channel, which also needs bit 1.
        /// </summary>
        public void UpdateFeatureLineVisualizer(bool force)
        {
            if (this.Nesting.IsTemporaryHiddenNesting)
                return;


            if( ShowFeatureLineVisualizer == false )
            {
                ClearFeatureLineVisualizer();
                return;
            }
            else
            {
                // A null dictionary means no helpers exist yet, so a non-forced call still builds
                // them the first time, or after ClearFeatureLineVisualizer has run.
                if (force == false && m_FeatureLineVisualizer != null)
                    return;

                // The previous set is disposed before the new dictionary replaces it, rather than
                // just being dropped.
                ClearFeatureLineVisualizer();
                
                // Keys are the mesh-data point keys, so a later entry with the same key replaces
                // the earlier one in the dictionary.
                m_FeatureLineVisualizer = new Dictionary<string, ViewerObject> ();

                // Each part contributes lines whose keys end in its own SubObjectID.
                foreach (var item in m_Parts)
                {
                    var a = item;

                    int subObjectID = a.SubObjectID;
                    // featureL stays null for surface types that have no margin line, and
                    // pointKeyName is reassigned later inside the size checks. The defaults below
                    // are the standard margin color, the crown-border color and the straight screw
                    // direction key.
                    string featureL = null;
                    string pointKeyName = null;
                    string screwDirKeyName = "SubObject_ImplantScrewDirection";
                    bool addImplantScrewBaseName = false;
                    Color cPointSet = Config.ColorParams.GetColor("Nesting.ReconstructionMargin");
                    Color cBorder = Config.ColorParams.GetColor("Nesting.ReconstructionMarginCrownBorder");
                    // The chain maps the part's surface type to the base key of its margin line
                    // and, for some types, to its own color.
                    if (a.surfaceType == SurfaceType.ft_defectarea)
                    {
                        featureL = "SubObject_MarginImplantGeometry";
                        cPointSet = Config.ColorParams.GetColor("Nesting.ReconstructionMarginImplantGeometry");
                    }
                    else if (a.surfaceType == SurfaceType.abutFit_elementAbutment)
                    {
                        featureL = "SubObject_MarginEmergenceProfile";
                        cPointSet = Config.ColorParams.GetColor("Nesting.ReconstructionMarginEmergenceProfile");
                    }
                    else if (a.surfaceType == SurfaceType.ft_screwAbutment)
                    {
                        // Angulated screw channels use the margin above the bend. They switch the
                        // direction key to the occlusal angulated one only when that direction is
                        // actually stored for this sub-object, for example under
                        // SubObject_ImplantScrewDirectionAngulatedOcclusal_2 for sub-object 2.
                        if (IsScrewChannelAngulatedOfElementIndexInBridge(a.ElementIndexInBridge) == true)
                        {
                            if (GetMeshData_Direction("SubObject_ImplantScrewDirectionAngulatedOcclusal_" + a.SubObjectID.ToString()) != null)
                                screwDirKeyName = "SubObject_ImplantScrewDirectionAngulatedOcclusal";

                            featureL = "SubObject_MarginScrewAboveAngulatedBend";
                        }
                        else
                            featureL = "SubObject_MarginScrewOnImplantGeometry";

                        cPointSet = Config.ColorParams.GetColor("Nesting.ReconstructionMarginImplantGeometryScrew");
                        // Marks the part as a screw abutment, so the screw top line and the screw
                        // channel below are added for it.
                        addImplantScrewBaseName = true;
                    }
                    else if (a.surfaceType == SurfaceType.ft_unspezifiziert ||
                             a.surfaceType == SurfaceType.resto_unspezifiziert ||
                             a.surfaceType == SurfaceType.ft_zahninnenflaeche ||
                             a.surfaceType == SurfaceType.ft_cut_external ||
                             a.surfaceType == SurfaceType.ft_cut_internal ||
                             a.surfaceType == SurfaceType.ft_cut_offset_external ||
                             a.surfaceType == SurfaceType.ft_cut_offset_internal ||
                             a.surfaceType == SurfaceType.cs_crownAfterCut)
                    {
                        featureL = "SubObject_MarginPreparation";
                        // All types in this group share the preparation margin. Both unspecified
                        // types, the four cut types and the crown after cut get the border color,
                        // while ft_zahninnenflaeche keeps the default margin color.
                        if (a.surfaceType == SurfaceType.ft_unspezifiziert ||
                             a.surfaceType == SurfaceType.resto_unspezifiziert)
                            cPointSet = cBorder;
                        else if (a.surfaceType != SurfaceType.ft_zahninnenflaeche)
                        {
                            if (a.surfaceType == SurfaceType.ft_cut_external ||
                                 a.surfaceType == SurfaceType.ft_cut_internal ||
                                 a.surfaceType == SurfaceType.ft_cut_offset_external ||
                                 a.surfaceType == SurfaceType.ft_cut_offset_internal)
                                cPointSet = cBorder;
                            else if (a.surfaceType == SurfaceType.cs_crownAfterCut)
                                cPointSet = cBorder;
                        }
                    }
                    else if (a.surfaceType == SurfaceType.recoSkInternalSurface ||
                             a.surfaceType == SurfaceType.recoSkExternalSurface ||
                             a.surfaceType == SurfaceType.tconnectionc_outerContour)
                    {
                        featureL = "SubObject_MarginPreparation";
                    }
                    else if (a.surfaceType == SurfaceType.recoPrBase)
                    {
                        featureL = "SubObject_ProstheticBasePocketMargin";
                    }
                    else if (a.surfaceType == SurfaceType.recoPrToothBottom)
                    {
                        featureL = "SubObject_ProstheticToothBottomMargin";
                    }
                    else if (a.surfaceType == SurfaceType.recoPrFromScan)
                    {
                        // A scanned prosthetic base stores one margin per tooth, listed as
                        // comma-separated tooth numbers. For sub-object 4 with the list "11,12",
                        // the keys are SubObject_ProstheticBaseMargin_Tooth11_4 and
                        // SubObject_ProstheticBaseMargin_Tooth12_4. Tokens are used exactly as
                        // split, without trimming.
                        string toothNumbers = GetMeshData_String("SubObject_ProstheticBaseMargin_ToothNumbers_" + subObjectID.ToString());
                        if (string.IsNullOrEmpty(toothNumbers) == false)
                        {
                            foreach (var toothNumber in toothNumbers.Split(','))
                            {
                                featureL = "SubObject_ProstheticBaseMargin_Tooth" + toothNumber;
                                pointKeyName = featureL + "_" + subObjectID.ToString();
                                // A missing array gives a null size, which counts as 0 and skips
                                // the line.
                                if (GetMeshData_PointArraySize(pointKeyName).GetValueOrDefault(0) > 0)
                                {
                                    var v = CreateMeshObject_MetaDataVisualizer_PointList(pointKeyName);
                                    if (v != null)
                                    {
                                        v.LineThickness = 2.0;
                                        v.RenderMaterial = RenderMaterial.Default;
                                        // These per-tooth lines are drawn in the border color and
                                        // are created whatever the type flags say.
                                        v.SetColorDiffuseAndSpecular(cBorder);
                                        m_FeatureLineVisualizer[pointKeyName] = v;
                                        v.NameShort = this.Name + "_" + featureL;
                                        v.Tag = this;
                                    }
                                }
                            }
                        }
                        // Reset so the generic block below does not draw a single line for this
                        // part; the prosthetic teeth shell fallback can still set one.
                        featureL = null;
                    }
                    else if (a.surfaceType == SurfaceType.recoAntagonistMarginFixing)
                    {
                        featureL = "SubObject_MarginPreparation";
                    }
                        
                    // A part whose surface type set no key but whose reconstruction type is a
                    // prosthetic teeth shell still gets its shell margin, drawn in cyan.
                    if(featureL == null)
                    {
                        if(a.recoType == ReconstructionType.prostheticTeethShell)
                        {
                            featureL = "SubObject_MarginProstheticTeethShell";
                            cPointSet = Color.Cyan;
                        }
                    }
                    if (featureL != null)
                    {
                        // Bit 1 of the flags enables the plain margin line, keyed as the base name
                        // plus "_" plus the sub-object ID, for example
                        // SubObject_MarginPreparation_3.
                        if (((DentalData.Config.ApplicationSettings.NestingShowFeatureLineTypeFlags & 1) != 0))
                        {
                            // The assignment inside the condition also leaves pointKeyName set to
                            // the margin key, which the screw channel below uses as its point
                            // list.
                            if (GetMeshData_PointArraySize(pointKeyName = featureL +  "_" + subObjectID.ToString()).GetValueOrDefault(0) > 0)
                            {
                                var v = CreateMeshObject_MetaDataVisualizer_PointList(pointKeyName);
                                if (v != null)
                                {
                                    v.LineThickness = 2.0;
                                    v.RenderMaterial = RenderMaterial.Default;
                                    v.SetColorDiffuseAndSpecular(cPointSet);
                                    m_FeatureLineVisualizer[pointKeyName] = v;
                                    v.NameShort = this.Name + "_" + featureL;
                                    v.Tag = this;
                                }
                                // The screw top line is only looked for when the margin line's
                                // points exist, and only for the two screw margin keys.
                                if (addImplantScrewBaseName == true)
                                {
                                    if ( featureL == "SubObject_MarginScrewOnImplantGeometry" ||
                                        featureL == "SubObject_MarginScrewAboveAngulatedBend")
                                    {
                                        string pointKeyName2 = "SubObject_MarginScrewOnTop";
                                        if (GetMeshData_PointArraySize(pointKeyName2 + "_" + subObjectID.ToString()).GetValueOrDefault(0) > 0)
                                        {
                                            var v2 = CreateMeshObject_MetaDataVisualizer_PointList(pointKeyName2 + "_" + subObjectID.ToString());
                                            if (v2 != null)
                                            {
                                                var cColorOnTop = Config.ColorParams.GetColor("Nesting.ReconstructionMarginScrewOnTop");
                                                v2.LineThickness = 2.0;
                                                v2.RenderMaterial = RenderMaterial.Default;
                                                v2.SetColorDiffuseAndSpecular(cColorOnTop);
                                                m_FeatureLineVisualizer[pointKeyName2 + "_" + subObjectID.ToString()] = v2;
                                                v2.NameShort = this.Name + "_" + pointKeyName2;
                                                v2.Tag = this;
                                            }
                                        }
                                    }
                                }
                                // Bit 4 adds the screw channel, built from the margin points and
                                // the chosen direction key. It is stored under the direction key,
                                // not the margin key.
                                if (addImplantScrewBaseName == true && ((DentalData.Config.ApplicationSettings.NestingShowFeatureLineTypeFlags & 4) != 0))
                                {
                                    double opacityVal = Config.ApplicationSettings.NestingScrewChannelOpacity;
                                    // An opacity of 0 or less means the channel is not created at
                                    // all.
                                    if (opacityVal > 0.0)
                                    {
                                        var v3 = CreateMeshObject_MetaDataVisualizer_ScrewChannelByPointListAndDirection(pointKeyName, screwDirKeyName + "_" + subObjectID.ToString(), 20.0, 0.0);
                                        if (v3 != null)
                                        {
                                            v3.RenderMaterial = Config.ColorParams.GetRenderMaterial("AbutmentScrewChannel");
                                            v3.Opacity = opacityVal;
                                            m_FeatureLineVisualizer[screwDirKeyName + "_" + subObjectID.ToString()] = v3;
                                            v3.NameShort = this.Name + "_" + screwDirKeyName;
                                            v3.Tag = this;
                                        }
                                    }
                                }

                            }
                        }
                        // Bit 2 draws the projection variant, whose key inserts "Projection"
                        // before the underscore (for example
                        // SubObject_MarginPreparationProjection_3). It uses a line thickness of
                        // 1.0 instead of 2.0 and works independently of bit 1.
                        if (((Config.ApplicationSettings.NestingShowFeatureLineTypeFlags & 2) != 0))
                        {
                            if (GetMeshData_PointArraySize(pointKeyName = featureL + "Projection_" + subObjectID.ToString()).GetValueOrDefault(0) > 0)
                            {
                                var v = CreateMeshObject_MetaDataVisualizer_PointList(pointKeyName);
                                if (v != null)
                                {
                                    v.LineThickness = 1.0;
                                    v.RenderMaterial = RenderMaterial.Default;
                                    v.SetColorDiffuseAndSpecular(cPointSet);
                                    m_FeatureLineVisualizer[pointKeyName] = v;
                                    v.NameShort = this.Name + "_" + featureL;
                                    v.Tag = this;
                                }
                            }
                        }
                        
                    }
                    
                }
                // This debug setting draws, for each part, the containment top curve in cyan and
                // the bottom curve in blue.
                // UpdateReconstructionMetaDataBeforeWriting_StoreDistanceMarker writes these keys
                // with the suffix "_0" when sub-objects exist, so its curves match the part whose
                // SubObjectID is 0.
                if (Config.ApplicationSettings.NestindDebugShowLoadedDistanceMarkersForceEvenWhenRotatedConstruction)
                {
                    foreach (var a in m_Parts)
                    {
                        int subObjectID = a.SubObjectID;
                        // Pass 0 handles the top curve and pass 1 the bottom curve.
                        for (int i = 0; i < 2; i++)
                        {
                            string markerName = "MarginContainmentTop";
                            string featureL = markerName;
                            Color cPointSet = Color.Cyan;
                            if (i != 0)
                            {
                                markerName = "MarginContainmentBottom";
                                cPointSet = Color.Blue;
                                featureL = markerName;
                            }
                            
                            string pointKeyName = "SubObject_" + markerName + "_" + subObjectID.ToString();
                            if (this.GetMeshData_PointArraySize(pointKeyName).GetValueOrDefault(0) > 0)
                            {
                                var v = CreateMeshObject_MetaDataVisualizer_PointList(pointKeyName);
                                if (v != null)
                                {
                                    v.LineThickness = 2.0;
                                    v.RenderMaterial = RenderMaterial.Default;
                                    v.SetColorDiffuseAndSpecular(cPointSet);
                                    m_FeatureLineVisualizer[pointKeyName] = v;
                                    v.NameShort = this.Name + "_" + featureL;
                                    v.Tag = this;
                                }
                            }

                        }
                    }
                }
            }
            return;

        }
        /// <summary>
        /// Disposes every helper and drops the dictionary. The null left afterwards is what lets
        /// the next non-forced UpdateFeatureLineVisualizer call rebuild.
        /// </summary>
        public void ClearFeatureLineVisualizer()
        {
            if (m_FeatureLineVisualizer != null)
            {
                foreach (var v in m_FeatureLineVisualizer.Values)
                    v.Dispose();
                

                m_FeatureLineVisualizer = null;
            }
        }

        #endregion HeightVisualizer

        #endregion MetaDataProperties

        #region Recovery

        /// <summary>
        /// Runs once after loading unless forceDoAgain is set, and only for objects whose exact
        /// runtime type is Reconstruction, not a subclass. When the plain holder-clamp key is
        /// missing but its "_0" form exists, each listed key is set under its plain name from its
        /// suffixed name, and the suffixed key is then cleared. The done flag is set only when
        /// SubObject_Count is positive, so a mesh without sub-objects is checked again on the next
        /// call.
        /// </summary>
        public virtual void RecoverReconstructionMetaDataAfterLoadingFromSubObjects(bool forceDoAgain = false)
        {
            if (_RecoverReconstructionMetaDataAfterLoadingFromSubObjectsDone != true || forceDoAgain == true)
            {
                
                if (this.GetType() == typeof(Reconstruction))
                {
                    // With no count stored, the default of 0 skips the recovery and leaves the
                    // done flag unset.
                    int subObjectCount = GetMeshData_Int("SubObject_Count").GetValueOrDefault(0);
                    if (subObjectCount > 0)
                    {
                        // A default of -1 makes a missing value count as absent; stored values of
                        // 0 and above count as present.
                        if (GetMeshData_Int(HolderClampOpenArea_UsedInReconstruction_MetaData).GetValueOrDefault(-1) < 0)
                        {
                            if (GetMeshData_Int(HolderClampOpenArea_UsedInReconstruction_MetaData + "_0").GetValueOrDefault(-1) >= 0)
                            {
                                // For each index i, every listed key name is handled with the
                                // suffix "_" plus i, for example "_0" and "_1" for two
                                // sub-objects.
                                for (int i = 0; i < subObjectCount; i++)
                                {
                                    foreach (string clearString in this.HolderClampOpenArea_MetaDataBeforeWritingClearSubObjectStrings)
                                    {
                                        SetMeshData_FromMesh_For_Name(this, clearString + "_" + i.ToString(), clearString);
                                        ClearMeshData(clearString + "_" + i.ToString());
                                    }
                                }
                            }
                        }
                        _RecoverReconstructionMetaDataAfterLoadingFromSubObjectsDone = true;
                    }
                }
            }
            return;
        }
        #endregion Recovery

        #region Nesting MetaData (Updating Before Writing and Clearing)

        /// <summary>
        /// True for a material block. Otherwise it is true only once
        /// UpdateReconstructionMetaDataBeforeWriting has stored a positive file ID, so an ID of 0
        /// or a negative ID reads as not written.
        /// </summary>
        public bool IsPartOfLastWrittenNestingFile
        {
            get
            {
                if (this is MaterialBlock)
                    return true;
                return _UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile > 0;
            }
        }


        /// <summary>
        /// Removes the per-index and whole-object keys that
        /// UpdateReconstructionMetaDataBeforeWriting writes, so values from an earlier write do not
        /// carry into the next file.
        /// </summary>
        public virtual void ClearReconstructionMetaDataBeforeWriting()
        {
            ClearMeshData("SubObject_SecondaryStrategy_ID");
            {
                // Indices are cleared well past the sub-object count, using (count + 30) * 2. With
                // 3 sub-objects that is 66 indices, from 0 to 65; with no count stored, the
                // default of 1 gives 62.
                int subObjectCount = GetMeshData_Int("SubObject_Count").GetValueOrDefault(1);
                for (int i = 0; i < (subObjectCount + 30) * 2; i++)
                {
                    ClearMeshData("SubObject_ToothElement_" + i.ToString());
                    ClearMeshData("SubObject_NID_" + i.ToString());
                    foreach (string clearString in this.HolderClampOpenArea_MetaDataBeforeWritingClearSubObjectStrings)
                    {
                        ClearMeshData(clearString + "_" + i.ToString());
                    }
                }
            }

            ClearMeshData(MetaDataBeforeWriting_strNestingID);
            ClearMeshData(MetaDataBeforeWriting_strReco);
        }

        /// <summary>
        /// Copies the distance marker's top and bottom boundary curves, the stamp-out axis and the
        /// settings used to build them into this reconstruction's mesh data. It does nothing when
        /// the marker was itself generated from stored curves, and it returns for material blocks.
        /// </summary>
        protected virtual void UpdateReconstructionMetaDataBeforeWriting_StoreDistanceMarker()
        {
            if (m_DistanceMarkerIsGeneratedFromStoredCurves.GetValueOrDefault(false))
                return;

            _DeleteDistanceMarkerIsGeneratedFromStoredCurves(false);

            int subObjectCount = GetMeshData_Int("SubObject_Count").GetValueOrDefault(0);

            if (this is MaterialBlock)
                return;

            var distanceMarker = this.DistanceMarker;

            if (distanceMarker != null && distanceMarker.IsDisposedViewerObject == false)
            {
                // The axis comes from the marker's own metadata; a NaN, infinite or zero vector
                // counts as missing.
                Vec3 axisStampOut = this.GetMeshData_Direction("NestingDistanceMarker_StampOutAxis", true).GetValueOrDefault(Vec3.NaN);
                if (axisStampOut.isNaN_Or_Infinity == true || axisStampOut.isZeroVector == true)
                {
                    // With a nonzero Viewer.CustomerID a missing axis is recomputed; otherwise the
                    // write stops with an exception.
                    if (Viewer.CustomerID != 0)
                        axisStampOut = CalculateStampOutAxis();
                    else
                    {
                        throw new Exception("NestingDistanceMarker_StampOutAxis missing");
                    }
                }
                // The longest boundary with feature value V0 is taken as the top curve and the one
                // with V1 as the bottom curve. Both must have points, or nothing is stored.
                MeshWay mwTop = MeshWay.GetLongestBoundary(distanceMarker, FeatureLabel.FeatureValue_DistanceMarkerBoundaryV0, true);
                MeshWay mwBottom = MeshWay.GetLongestBoundary(distanceMarker, FeatureLabel.FeatureValue_DistanceMarkerBoundaryV1, true);
                if (mwTop.Count > 0 && mwBottom.Count > 0)
                {
                    var l1 = mwTop.Points;
                    var l2 = mwBottom.Points;

                    // The point lists are converted in place from the marker's local frame by its
                    // MatrixToWorld, and these transformed lists are the ones stored.
                    distanceMarker.MatrixToWorld.TransformPoints(l1);
                    distanceMarker.MatrixToWorld.TransformPoints(l2);

                    string postFix = "";

                    // With sub-objects the keys get the suffix "_0", for example
                    // SubObject_MarginContainmentTop_0; without sub-objects they are stored with
                    // no suffix.
                    if (subObjectCount > 0)
                        postFix = "_0";

                    this.SetMeshData_PointArray("SubObject_MarginContainmentTop" + postFix, l1, true);
                    this.SetMeshData_PointArray("SubObject_MarginContainmentBottom" + postFix, l2, true);
                    this.SetMeshData_Direction("SubObject_AxisContainment" + postFix, axisStampOut, true, true);

                    

                    // The day build number is preferred; when it is 0, the build part of the entry
                    // assembly's version is used.
                    int build = BuildInfo.BuildNumberDay;
                    if (build == 0)
                        build = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.Build;
                    string buildSystemString = BuildInfo.BuildSystemString;
                    this.SetMeshData_Int("SubObject_ContainmentEngineBuild" + postFix, build);
                    this.SetMeshData_String("SubObject_ContainmentBuildString" + postFix, buildSystemString);
                    // The distances and angle of this reconstruction, and the smoothing settings
                    // read from the marker, are stored next to the curves under the same suffix.
                    this.SetMeshData_Double("SubObject_ContainmentBlockMinmumDistance" + postFix, m_BlockMinmumDistance);
                    this.SetMeshData_Double("SubObject_ContainmentReconstructionMinmumDistance" + postFix, m_ReconstructionMinimumDistance);
                    this.SetMeshData_Double("SubObject_ContainmentBlockMaterialSpaceAngle" + postFix, m_BlockMaterialSpaceAngle);


                    this.SetMeshData_Int("SubObject_ContainmentNestingSmoothDistanceMarkerCurves" + postFix, distanceMarker.GetMeshData_Int("NestingDistanceMarker_NestingSmoothDistanceMarkerCurves"));
                    this.SetMeshData_Double("SubObject_ContainmentNestingSmoothDistanceMarkerCurvesMaxExteriorError" + postFix, distanceMarker.GetMeshData_Double("NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesMaxExteriorError"));
                    this.SetMeshData_Double("SubObject_ContainmentNestingSmoothDistanceMarkerCurvesMaxInteriorError" + postFix, distanceMarker.GetMeshData_Double("NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesMaxInteriorError"));
                    this.SetMeshData_Double("SubObject_ContainmentNestingSmoothDistanceMarkerCurvesMaxSkipLength" + postFix, distanceMarker.GetMeshData_Double("NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesMaxSkipLength"));
                    this.SetMeshData_Double("SubObject_ContainmentNestingSmoothDistanceMarkerCurvesSubdivisionLimit" + postFix, distanceMarker.GetMeshData_Double("NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesSubdivisionLimit"));

                    this.SetMeshData_Double("SubObject_ContainmentNestingSmoothDistanceMarkerCurvesMinEdgeLengthInit" + postFix, distanceMarker.GetMeshData_Double("NestingDistanceMarker_NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit"));

                    System.Diagnostics.Trace.WriteLine("Storing existing containment curves from ContainmentBuildString_=" + buildSystemString + " ContainmentEngineBuild_=" + build.ToString() + " for " + Name);
                    distanceMarker.__SaveToDebugFile("containmentmarkerstored.eoff");
                }
            }
        }

        /// <summary>
        /// Prepares this reconstruction's mesh data for being written as entry
        /// CurrentReconstructionIDInWrittenFile of a nesting file. The order matters: the transform
        /// is baked first, then the ID is recorded, old keys are cleared, and only then are new
        /// keys written, because clearing afterwards would remove them. A negative ID stops after
        /// the triangle features are set, so no distance-marker, per-part or merged-attachment data
        /// is written.
        /// </summary>
        public virtual void UpdateReconstructionMetaDataBeforeWriting(int CurrentReconstructionIDInWrittenFile)
        {
            // A non-identity MatrixToWorld is baked into the mesh before anything is written.
            if(this.MatrixToWorld != Matrix4.Identity)
            {
                this.ApplyTransformationToMesh();
            }
            _UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile = CurrentReconstructionIDInWrittenFile;

            if (_NestingConstructionGUID == null)
                this.NestingConstructionGUID = NestingConstructionGUID;

            ClearReconstructionMetaDataBeforeWriting();

            // Writes the file ID into the upper 16 bits of the triangle features, with the mask
            // selecting those bits. For example, ID 5 gives 0x00050000 under the mask 0xFFFF0000.
            this.SetTriangleFeatures((uint)(CurrentReconstructionIDInWrittenFile << 16), 0xFFFF0000u);

            // The strategy selector name comes from the current machine descriptor. It falls back
            // to ImplantStrategySelector.DefaultMachineName when there is no descriptor or the
            // descriptor has no name.
            string u7_53_ImplantStrategySelectorName = null;
            if (this.Nesting.CurrentMachineDescriptor != null)
            {
                u7_53_ImplantStrategySelectorName = this.Nesting.CurrentMachineDescriptor.ImplantStrategySelectorName;
            }
            if (u7_53_ImplantStrategySelectorName == null)
            {
                u7_53_ImplantStrategySelectorName = ImplantStrategySelector.DefaultMachineName;
            }

            if (CurrentReconstructionIDInWrittenFile >= 0)
            {
                UpdateReconstructionMetaDataBeforeWriting_StoreDistanceMarker();
                int subObjectCount = GetMeshData_Int("SubObject_Count").GetValueOrDefault(0);

                if (subObjectCount > 0)
                {
                    // Every sub-object index from 0 to count - 1 gets the support flag as 1 or 0,
                    // the file ID, and the larger of the two minimum distances; for example, 0.5
                    // and 0.3 store 0.5.
                    for (int i = 0; i < subObjectCount; i++)
                    {
                        SetMeshData_Int("SubObject_AllowSupportToPreparationArea_" + i.ToString(), this.AllowSupportToPreparationArea == true ? (int)1 : (int)0);
                        SetMeshData_Int("SubObject_NID_" + i.ToString(), CurrentReconstructionIDInWrittenFile);
                        SetMeshData_Double("SubObject_MaterialStampOutDistance_" + i.ToString(), Math.Max(BlockMinmumDistance, ReconstructionMinimumDistance));
                    }

                    foreach (var part in this.PartsInGlobalCS)
                    {
                        var a = part;
                        // Parts of the three listed surface types always pass. Any other part
                        // needs a tooth number from 1 to 49, and must also be a bottom mill part,
                        // an attachment, or a part whose surface type name contains OVERPRESS.
                        if (a.surfaceType != SurfaceType.cs_crownAfterCut
                            && a.surfaceType != SurfaceType.ft_zahninnenflaeche
                            && a.surfaceType != SurfaceType.recoAntagonistMarginFixing)
                        {
                            if (a.ToothNumber <= 0 || a.ToothNumber >= 50)
                                continue;
                            if (a.IsBottomMillPart == false)
                            {
                                if (a.surfaceType.ToString().Contains("OVERPRESS") == false && a.IsAttachment == false)
                                    continue;
                            }
                        }
                        // Screw abutment, abutment inner surface and element abutment parts pass
                        // the filter but get no tooth element string.
                        if (a.surfaceType != SurfaceType.ft_screwAbutment && a.surfaceType != SurfaceType.ft_abutmentInnenflaeche && a.surfaceType != SurfaceType.abutFit_elementAbutment)
                        {


                            string iss_suggestion = null;
                            // For an implant defect area, the stored implant descriptor is turned
                            // into an implant configuration, and a strategy is looked up for the
                            // chosen machine. Both keys are written even when the suggestion stays
                            // null.
                            if (a.surfaceType == SurfaceType.ft_defectarea)
                            {
                                iss_suggestion = null;
                                string implantDescriptor = GetMeshData_String("SubObject_ImplantDescriptor_" + a.SubObjectID.ToString());
                                if (implantDescriptor != null)
                                {
                                    var implantConfig = ImplantLibrary.CAMDescriptorForSelectedToImplantConfig(implantDescriptor);
                                    if (implantConfig != null)
                                    {
                                        iss_suggestion = ImplantStrategySelector.GetStrategyFor(implantConfig, u7_53_ImplantStrategySelectorName);
                                    }
                                }
                                SetMeshData_String("SubObject_ImplantStrategySuggestion_" + a.SubObjectID.ToString(), iss_suggestion);
                                SetMeshData_String("SubObject_ImplantStrategySelectorMachine_" + a.SubObjectID.ToString(), u7_53_ImplantStrategySelectorName);

                            }

                            // The part's own secondary axis is used when it is valid; otherwise
                            // its axisO is used.
                            Vec3 axisSecondary = a.axisSecondary.isNaN_Or_Infinity == false && a.axisSecondary.isZeroVector == false ? a.axisSecondary : a.axisO;
                            // Defect areas and unspecified parts take the axis of the first
                            // finish-module part of the same bridge element. Only if there is none
                            // do they use the first element abutment of that element with a
                            // relevant occlusal axis. A match stops the search even when its axis
                            // is invalid, in which case the earlier value is kept.
                            if (a.surfaceType == SurfaceType.ft_defectarea || a.surfaceType == SurfaceType.ft_unspezifiziert)
                            {
                                bool foundSomething = false;
                                foreach (var aaa in this.PartsInGlobalCS)
                                {
                                    var aa = aaa;
                                    if (aa.ElementIndexInBridge == a.ElementIndexInBridge)
                                    {
                                        if (aa.surfaceType == SurfaceType.cc_finishmodulef || aa.surfaceType == SurfaceType.cc_finishmodulei)
                                        {
                                            foundSomething = true;
                                            if (aa.axisO.isNaN_Or_Infinity == false && aa.axisO.isZeroVector == false)
                                            {
                                                axisSecondary = aa.axisO;
                                            }
                                            break;
                                        }
                                    }
                                }
                                if (foundSomething == false)
                                {
                                    {
                                        foreach (var aaa in this.PartsInGlobalCS)
                                        {
                                            var aa = aaa;
                                            if (aa.ElementIndexInBridge == a.ElementIndexInBridge)
                                            {
                                                if (aa.surfaceType == SurfaceType.abutFit_elementAbutment)
                                                {
                                                    if (aa.HasRelevantAxisOcclusal == true)
                                                    {
                                                        foundSomething = true;
                                                        if (aa.axisO.isNaN_Or_Infinity == false && aa.axisO.isZeroVector == false)
                                                        {
                                                            axisSecondary = aa.axisO;
                                                        }
                                                        break;
                                                    }
                                                }

                                            }
                                        }
                                    }
                                }
                            }

                            // The block axis is computed by CalculateStampOutAxis, falls back to
                            // the nesting's Z stamp-out axis if that result is NaN, infinite or
                            // zero, and is normalized before it is written.
                            Vec3 axisBlock = Vec3.NaN;
                            if (axisBlock.isNaN_Or_Infinity == true || axisBlock.isZeroVector == true)
                            {
                                axisBlock = CalculateStampOutAxis();
                            }

                            if (axisBlock.isNaN_Or_Infinity == true || axisBlock.isZeroVector == true)
                                axisBlock = this.Nesting.StampOutAxisZ;

                            axisBlock.Normalize();

                            // Each path and name has spaces and single or double quotes trimmed
                            // from both ends and is then wrapped in double quotes, so  'Case A'
                            // becomes "Case A". A null value becomes an empty string.
                            string projectDir = a.projectDir;
                            if (projectDir == null)
                                projectDir = "";
                            else
                                projectDir = "\"" + projectDir.Trim(' ', '\'', '"') + "\"";
                            string projectName = a.projectName;
                            if (projectName == null)
                                projectName = "";
                            else
                                projectName = "\"" + projectName.Trim(' ', '\'', '"') + "\"";

                            string fileName = a.saveFileName;
                            if (fileName == null)
                                fileName = "";
                            else
                                fileName = "\"" + fileName.Trim(' ', '\'', '"') + "\"";

                            // The descriptor lists its fields as Name(value) pairs separated by
                            // commas. LT is the surface type's numeric value written as at least
                            // four hex digits; for example, 26 becomes 001A.
                            var c = "BottomPoint(" + a.centerOfBottom.ToString() +
                                "), CenterPoint(" + a.centerOfGravity.ToString() +
                                "), AxisPrimary(" + a.axisInsertion.ToString() +
                                "), AxisBridge(" + a.axisInsertionForBridge.ToString() +
                                "), AxisSecondary(" + axisSecondary.ToString() +
                                "), AxisBlock(" + axisBlock.ToString() +
                                "), SurfaceType(" + a.surfaceType.ToString() +
                                "), TypeString(" + a.typeString +
                                "), LT(" + string.Format("{0:X04}", (int)a.surfaceType) +
                                "), NID(" + CurrentReconstructionIDInWrittenFile.ToString() +
                                "), ID(" + a.ElementIndexInBridge.ToString() +
                                "), ToothNumber(" + a.ToothNumber.ToString() +
                                "), ReconstructionType(" + a.recoType.ToString() +
                                "), ReconstructionTypeString(" + a.recoTypeString +
                                "), ProjectDir(" + projectDir +
                                "), ProjectName(" + projectName +
                                "), SaveFileName(" + fileName +
                                ")";


                            // The string is stored under the part's SubObjectID rather than under
                            // the loop index.
                            SetMeshData_String("SubObject_ToothElement_" + a.SubObjectID.ToString(), c);
                        }
                    }
                }
                else
                {
                    // Without sub-objects, the flag and the distance are written once with no
                    // index suffix, and no tooth element strings are written.
                    SetMeshData_Int("SubObject_AllowSupportToPreparationArea", this.AllowSupportToPreparationArea == true ? (int)1 : (int)0);
                    SetMeshData_Double("SubObject_MaterialStampOutDistance", Math.Max(BlockMinmumDistance, ReconstructionMinimumDistance));
                }

                // Each merged attachment, counted by MergedAttachment_Count, gets the same file
                // ID; with no count stored, nothing is written.
                int? mergeCnt = GetMeshData_Int("MergedAttachment_Count");
                if(mergeCnt.HasValue)
                {
                    for(int i = 0; i < mergeCnt.Value; i++)
                    {
                        SetMeshData_Int("MergedAttachment_"+i.ToString()+"_NID", CurrentReconstructionIDInWrittenFile);
                    }
                }
            }
        }


        #endregion

        #region ViewerObject

        /// <summary>
        /// True while the part visualizer list exists. Setting the property always disposes the
        /// current part visualizers first, so setting it to true again rebuilds them and setting it
        /// to false removes them.
        /// </summary>
        public bool VisualizeParts
        {
            get
            {
                return (m_PartVisualizers != null);
            }
            set
            {
                if (m_PartVisualizers != null)
                {
                    foreach (var v in m_PartVisualizers)
                        v.Dispose();
                    m_PartVisualizers = null;
                }
                if (value == true)
                {
                    m_PartVisualizers = new List<ViewerObject>();
                    UpdatePartVisualizers();
                }
            }
        }


        /// <summary>
        /// This visibility-change handler forwards to UpdateReconstructionAfterVisibilityChanged;
        /// the sender is not used.
        /// </summary>
        private void UpdatePartVisualizers_OnVisibilityChanged(ViewerObject obj)
        {
            UpdateReconstructionAfterVisibilityChanged();
        }

        /// <summary>
        /// Brings the helper visualizers in line with the object's state, and skips material
        /// blocks. While disposal is running, every helper is deleted, the holder-clamp UI is
        /// hidden, and the method stops. Otherwise helpers are rebuilt only when the object is
        /// visible, added to the viewer and added to the nesting. In every other case the part,
        /// axis and height helpers are deleted and the holder-clamp UI is hidden.
        /// </summary>
        public void UpdateReconstructionAfterVisibilityChanged()
        {
            if (this is MaterialBlock)
                return;
            if (this.IsDisposedViewerObjectOrIsDisposalInProgress == true)
            {
                DeleteHeightVisualizer();
                DeleteAxisVisualizers();
                DeleteDistanceMarker();
                DeletePartVisualizers();
                HolderClampOpenArea_HideUIElements();
                return;
            }
            else if ((this.IsDisposedViewerObject == true || this.Visible == false || this.IsAddedToViewer == false))
            {
                DeletePartVisualizers();
            }

            if (this.Visible == true && this.IsAddedToViewer == true && this.IsAddedToNesting == true)
            {
                UpdateVisualizers();
            }
            else
            {
                DeletePartVisualizers();
                DeleteAxisVisualizers();
                DeleteHeightVisualizer();
                HolderClampOpenArea_HideUIElements();
            }
        }
        #endregion
    }
}
