/*
 * Keeps per-reconstruction metadata in mesh-data entries read and written through the
 * GetMeshData_/SetMeshData_ accessors, covering external-nesting details stored per part
 * SubObjectID and the holder clamp open-area feature. For the open area, a flag and an optional ID
 * in mesh data pick a HolderClampOpenAreaDefinition from the machine's holder configuration. That
 * definition is copied into a GreenBody definition, which labels the mesh vertices lying in the
 * allowed area and paints them into texture slot 0. The label is cached together with the world
 * matrix it was computed for. The UI side adds draggable start and end point elements and
 * context-menu angle sliders, and ClearMeshData keeps two flags alive across a clear.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using DentalBaseDotNet;
using static DentalBaseDotNet.GreenBody;
using DentalConfig;
using static DentalData.Config;
using DentalGUIHelper;
using DentalHelperLib;


namespace DentalNesting
{
    public partial class Reconstruction : ViewerObject
    {

        #region Mesh Data Property and Meta Data Access

        #region Base

        #region External Nesting

        /// <summary>
        /// Material descriptor of the first part that has one stored.
        /// </summary>
        public string ExternalNestingInformationMaterialDescriptor
        {
            // Returns null unless a valid blank matrix exists for some part, then scans
            // PartsInGlobalCS in order and returns the first stored descriptor; for SubObjectID 7
            // the key read is "SubObject_ExternalImportedNesting_MaterialDescriptor_7".
            get
            {
                if (!this.HasExternalNestingInformation)
                {
                    return null;
                }

                foreach (Part part in this.PartsInGlobalCS)
                {
                    string key = @"SubObject_ExternalImportedNesting_";
                    string keySuffix = @"_" + part.SubObjectID.ToString();
                    string keyMaterial = key + @"MaterialDescriptor" + keySuffix;
                    string s = this.GetMeshData_String(keyMaterial);
                    // Null, empty and whitespace-only values all count as absent, so the search
                    // moves on to the next part; if no part has one, the getter ends with null.
                    if (string.IsNullOrWhiteSpace(s))
                    {
                        continue;
                    }

                    return s;
                }

                return null;
            }
        }

        /// <summary>
        /// Returns the blank matrix used in the external nesting process. Might be NULL, if the reconstruction is not loaded from
        /// a external nesting process
        /// </summary>
        public Matrix4? ExternalNestingInformationBlankMatrix
        {
            // The guard checks m_Parts directly rather than HasExternalNestingInformation, because
            // that property is itself computed through this getter.
            get
            {
                if (this.m_Parts == null)
                {
                    return null;
                }

                foreach (Part part in this.PartsInGlobalCS)
                {
                    string key = @"SubObject_ExternalImportedNesting_";
                    string keySuffix = @"_" + part.SubObjectID.ToString();
                    // For SubObjectID 7 this builds
                    // "SubObject_ExternalImportedNesting_BlankMatrix_7"; the local is named
                    // keyMaterial but holds the blank-matrix key.
                    string keyMaterial = key + @"BlankMatrix" + keySuffix;
                    Matrix4? blankMatrix = this.GetMeshData_Matrix4(keyMaterial);
                    // A missing entry is tested as Matrix4.Zero, so missing, all-zero and
                    // NaN/infinite matrices are all skipped; the first part with a usable matrix
                    // wins and later parts are not read.
                    if (!blankMatrix.GetValueOrDefault(Matrix4.Zero).isNaN_Or_Infinity && !blankMatrix.GetValueOrDefault(Matrix4.Zero).isZero)
                    {
                        return blankMatrix;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// True exactly when some part has a usable blank matrix; a stored material descriptor is
        /// not required for this to be true.
        /// </summary>
        public bool HasExternalNestingInformation
        {
            get
            {
                bool result = this.ExternalNestingInformationBlankMatrix != null;
                return result;
            }
        }

        #endregion

        #endregion

        #region ClearMeshData

        /// <summary>
        /// The confidential flag and the forged-mesh-only setting are read before
        /// base.ClearMeshData runs and are re-applied after it, so both survive a clear of the mesh
        /// data.
        /// </summary>
        public override void ClearMeshData()
        {
            // Any positive stored int counts as activated; a missing entry defaults to 0 and so
            // counts as off.
            bool isConfidentialActivated = this.GetMeshData_Int("IsConfidentialActivated").GetValueOrDefault(0) > 0;
            bool outputAsForgedMeshOnly = this.OutputAsForgedMeshOnly;

            base.ClearMeshData();

            if (isConfidentialActivated)
            {
                IsConfidentialActivateNow();
            }
            if (outputAsForgedMeshOnly)
            {
                this.OutputAsForgedMeshOnlyEnforceNow();
            }
        }

        #endregion

        #region Holder Clamp Open Area

        /// <summary>
        /// Hides the UI elements and switches the area texture off before any check. Returns false
        /// when the feature was already off. Returns null when the change is refused because the
        /// nesting is temporarily hidden or the position is fixed. Returns true after clearing the
        /// flag. In the true case the supports are rebuilt when asked, but only if the
        /// reconstruction already had any.
        /// </summary>
        public System.Nullable<bool> HolderClampOpenAreaDefinitionUsedInReconstruction_DisableBecauseItIsNotUsableAnyMore(bool enforceRecreationOfSupportsIfRequired)
        {
            Reconstruction rec = this;
            rec.HolderClampOpenArea_HideUIElements();
            rec.HolderClampOpenArea_VisualizeAreas(false);

            if (rec.HolderClampOpenAreaDefinitionUsedInReconstruction == false)
            {
                return false;
            }

            if (this.Nesting.IsTemporaryHiddenNesting)
            {
                return null;
            }

            if (rec.IsPositionFixed)
            {
                return null;
            }

            rec.HolderClampOpenAreaDefinitionUsedInReconstruction = false;
            // Called after the flag is cleared, so the distance-marker update sees the feature as
            // off.
            this.Nesting.UpdateDistanceMarkerState(true);

            if (enforceRecreationOfSupportsIfRequired)
            {
                if (rec.Supports.Count > 0)
                {
                    // Iterates over a copy made by ToList, so RemoveSupport calls cannot disturb
                    // the enumeration even if they change rec.Supports; supports are created again
                    // only after all have been removed.
                    foreach (Support support in rec.Supports.ToList())
                    {
                        this.Nesting.RemoveSupport(support);
                    }
                    this.Nesting.CreateSupports(rec);
                }
            }

            return true;
        }

        /// <summary>
        /// Stored as an int, where any positive value means on; a missing entry reads as false.
        /// </summary>
        public bool HolderClampOpenAreaDefinitionUsedInReconstruction
        {
            get
            {
                if (this.GetMeshData_Int(this.HolderClampOpenArea_UsedInReconstruction_MetaData).GetValueOrDefault(0) > 0)
                {
                    return true;
                }

                return false;
            }

            set
            {
                if (value)
                {
                    // True always writes 1 and returns at once.
                    this.SetMeshData_Int(this.HolderClampOpenArea_UsedInReconstruction_MetaData, 1);
                    return;
                }
                else
                {
                    // False writes 0 only when a positive value is stored; the -1 default means a
                    // missing entry stays missing instead of being created as 0.
                    if (this.GetMeshData_Int(this.HolderClampOpenArea_UsedInReconstruction_MetaData).GetValueOrDefault(-1) > 0)
                    {
                        this.SetMeshData_Int(this.HolderClampOpenArea_UsedInReconstruction_MetaData, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Holder Clamp Configuration which is configured to be used in the nesting.
        /// </summary>
        public string HolderClampOpenAreaDefinitionUsedInReconstructionID
        {
            get
            {
                // An empty or whitespace ID makes
                // HolderClampOpenArea_GetDefinitionUsedInReconstruction fall back to the first
                // configured definition.
                return this.GetMeshData_String(this.HolderClampOpenArea_UsedInReconstructionID_MetaData);
            }

            set
            {
                this.SetMeshData_String(this.HolderClampOpenArea_UsedInReconstructionID_MetaData, value);
            }
        }

        /// <summary>
        /// Returns the defintion used in the reconstruction or null if none defined/allowed.
        /// </summary>
        /// <returns></returns>
        public HolderClampOpenAreaDefinition HolderClampOpenArea_GetDefinitionUsedInReconstruction()
        {
            // Needs the global application setting, this reconstruction's flag, the nesting's own
            // allowance, a machine descriptor and a material block with a descriptor instance. The
            // holder found for that descriptor must then list at least one open-area definition,
            // otherwise the result is null. With definitions [A, B], the ID "B" yields B and the
            // ID "C" yields A. With only [A], any ID yields A without a comparison.
            Reconstruction rec = this;
            Nesting nesting = this.Nesting;

            if (ApplicationSettings.NestingClampHolderOpenAreaDefinitionAllowed &&
                rec.HolderClampOpenAreaDefinitionUsedInReconstruction &&
                nesting.NestingClampHolderOpenAreaDefinitionAllowed &&
                nesting.CurrentMachineDescriptor != null &&
                nesting.MaterialBlock != null &&
                nesting.MaterialBlock.MaterialDescriptorInstance != null)
            {
                MachineMaterialHolderConfiguration heldingTypeConfig =
                    nesting.CurrentMachineDescriptor.FindHolderOfMaterialBlockTypeDescriptorInstance(nesting.MaterialBlock.MaterialDescriptorInstance);

                if (heldingTypeConfig != null &&
                    heldingTypeConfig.HolderClampDefinition != null &&
                    heldingTypeConfig.HolderClampDefinition.HolderClampOpenAreaDefinitions != null &&
                    heldingTypeConfig.HolderClampDefinition.HolderClampOpenAreaDefinitions.Length > 0)
                {
                    string hIDOfReco = rec.HolderClampOpenAreaDefinitionUsedInReconstructionID;
                    // Default choice, replaced below only by an exact ID match.
                    HolderClampOpenAreaDefinition definition = heldingTypeConfig.HolderClampDefinition.HolderClampOpenAreaDefinitions[0];

                    // If an ID is set, the definition with this ID is used; otherwise the first one
                    if (string.IsNullOrWhiteSpace(hIDOfReco) == false)
                    {
                        // More than one definition available?
                        if (heldingTypeConfig.HolderClampDefinition.HolderClampOpenAreaDefinitions.Length > 1)
                        {
                            // The openarea definition with the matching id?
                            HolderClampOpenAreaDefinition t =
                                heldingTypeConfig.HolderClampDefinition.HolderClampOpenAreaDefinitions.FirstOrDefault(k => k.ID == hIDOfReco);
                            // FirstOrDefault returns the first definition whose ID equals the
                            // stored ID; with no match, the first definition stays selected.
                            if (t != null)
                            {
                                definition = t;
                            }
                        }
                    }

                    return definition;
                }
            }

            return null;
        }

        /// <summary>
        /// The tri-state argument controls the label refresh. Null refreshes without forcing, so a
        /// valid cache is reused. True forces a full recompute. False skips marking and just copies
        /// whatever label is current. Returns null when the flag is off, the nesting or its block
        /// is missing, or no definition applies.
        /// </summary>
        public DentalBaseDotNet.GreenBody.HolderClampOpenAreaDefinition HolderClampOpenArea_GetDefinitionUsedInReconstructionForCpp(bool? refreshCachedFeatureLabelToMarkPointsInMeshThatAreInAllowedOpenArea = null)
        {
            if (!this.HolderClampOpenAreaDefinitionUsedInReconstruction ||
                this.Nesting == null ||
                this.Nesting.MaterialBlock == null)
            {
                return null;
            }

            HolderClampOpenAreaDefinition defUsed = this.HolderClampOpenArea_GetDefinitionUsedInReconstruction();
            if(defUsed == null)
            {
                return null;
            }

            DentalBaseDotNet.GreenBody.HolderClampOpenAreaDefinition cppDefinition = new DentalBaseDotNet.GreenBody.HolderClampOpenAreaDefinition();
            cppDefinition.InnerPointStart = defUsed.InnerPointStart;
            cppDefinition.InnerPointMiddle = defUsed.InnerPointMiddle;
            cppDefinition.InnerPointEnd = defUsed.InnerPointEnd;
            cppDefinition.OuterPointStart = defUsed.OuterPointStart;
            cppDefinition.OuterPointMiddle = defUsed.OuterPointMiddle;
            cppDefinition.OuterPointEnd = defUsed.OuterPointEnd;
            // The machine Z axis, the merged holder collision objects and the material block come
            // from the nesting, not from the definition.
            cppDefinition.MachineAxisZ = this.Nesting.MachineAxisZ;
            cppDefinition.HolderCollisionObject = this.Nesting.CollisionObjectsMerged;
            cppDefinition.MaterialBlock = this.Nesting.MaterialBlock;
            // The refresh runs before the feature label is copied below, so the copied label
            // reflects the recomputed vertices.
            if (refreshCachedFeatureLabelToMarkPointsInMeshThatAreInAllowedOpenArea.GetValueOrDefault(true))
            {
                this.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea(refreshCachedFeatureLabelToMarkPointsInMeshThatAreInAllowedOpenArea.GetValueOrDefault(false));
            }
            cppDefinition.CachedFeatureLabelToMarkPointsInMeshThatAreInAllowedOpenArea = this.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel;
            string startPointKey = this.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_StartPoint;
            // A missing point becomes Vec3.NaN, the same sentinel that the "OrNaN" members and the
            // check below rely on.
            cppDefinition.AdditionalStartPointOnRecoOrNaN = this.GetMeshData_Point(startPointKey, true).GetValueOrDefault(Vec3.NaN);
            string endPointKey = this.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_EndPoint;
            cppDefinition.AdditionalEndPointOnRecoOrNaN = this.GetMeshData_Point(endPointKey, true).GetValueOrDefault(Vec3.NaN);
            // Extra start and end points are used only when both are finite; a single stored point
            // is ignored.
            cppDefinition.AdditionalStartOrEndPointConsidered = !cppDefinition.AdditionalStartPointOnRecoOrNaN.isNaN_Or_Infinity && !cppDefinition.AdditionalEndPointOnRecoOrNaN.isNaN_Or_Infinity;
            // Filter sizes and the marker offset come from global ApplicationSettings, so every
            // reconstruction shares them.
            cppDefinition.FilterSizeA = ApplicationSettings.NestingClampHolderOpenAreaDefinitionFilterSizeA;
            cppDefinition.FilterSizeB = ApplicationSettings.NestingClampHolderOpenAreaDefinitionFilterSizeB;
            cppDefinition.FilterSizeC = ApplicationSettings.NestingClampHolderOpenAreaDefinitionFilterSizeC;
            cppDefinition.OuterPointDistanceMarkerOffset = ApplicationSettings.NestingClampHolderOpenAreaDefinitionOuterPointDistanceMarkerOffset;

            return cppDefinition;
        }

        /// <summary>
        /// Collects the seven mesh-data keys used by the open-area feature in this file: the flag,
        /// the ID, both seed points, both angles, and the cached feature label.
        /// </summary>
        public string[] HolderClampOpenArea_MetaDataBeforeWritingClearSubObjectStrings
        {
            get
            {
                return new string[] {
                    this.HolderClampOpenArea_UsedInReconstruction_MetaData ,
                    this.HolderClampOpenArea_UsedInReconstructionID_MetaData ,
                    this.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_StartPoint ,
                    this.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_EndPoint,
                    this.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_StartAngle,
                    this.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_EndAngle,
                    this.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel_MetaData
                };
            }
        }

        /// <summary>
        /// Clears also the mesh data automaticwallay
        /// </summary>
        /// <returns></returns>
        public bool HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_ClearCacheOnly()
        {
            // Returns false when no positive label is cached. Otherwise it writes 0, which makes
            // the next HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea call
            // recompute. The stored last matrix and the vertex labels are left untouched.
            if (this.GetMeshData_Int(this.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel_MetaData).GetValueOrDefault(0) <= 0)
            {
                return false;
            }

            this.SetMeshData_Int(this.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel_MetaData, 0);
            return true;
        }

        /// <summary>
        /// The cache is reused only when the stored label equals the current feature label and the
        /// stored matrix is finite, nonzero and almost equal to MatrixFromWorld in single
        /// precision. The label must also still have at least one vertex. Otherwise the points are
        /// re-marked, so moving the reconstruction changes MatrixFromWorld and triggers a
        /// recompute. Returns (vertex count, label), or (0, default) when nothing could be marked.
        /// </summary>
        public KeyValuePair<int, FeatureLabel> HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea(bool forceRefresh)
        {
            int label = this.GetMeshData_Int(this.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel_MetaData).GetValueOrDefault(0);
            if (label == 0)
            {
                forceRefresh = true;
            }
            else if (label != (int)HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel)
            {
                forceRefresh = true;
            }

            // A missing matrix reads as Matrix4.Zero, which the isZero test below treats as stale.
            Matrix4 lastMatrix = this.GetMeshData_Matrix4("SubObject_HolderClampOpenAreaDefinitionUsedInReconstruction_FeatureLabel_AllowedArea_LastMatrix").GetValueOrDefault(Matrix4.Zero);
            Matrix4 mtxW = this.MatrixFromWorld;

            if(lastMatrix.isNaN_Or_Infinity || lastMatrix.isZero || !mtxW.isAlmostEqual_SinglePrecision(lastMatrix))
            {
                forceRefresh = true;
            }

            if (!forceRefresh)
            {
                int vxCount = CountFeatureLabelVertices(HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel, false);
                if(vxCount <= 0)
                {
                    forceRefresh = true;
                }
                else
                {
                    return new KeyValuePair<int, FeatureLabel>(vxCount, HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel);
                }
            }

            // Passing false stops the conversion method from calling back into this method, which
            // would otherwise recurse.
            DentalBaseDotNet.GreenBody.HolderClampOpenAreaDefinition cppDefinition = this.HolderClampOpenArea_GetDefinitionUsedInReconstructionForCpp(false);
            if (cppDefinition == null)
            {
                // Failure paths leave the cache metadata as it was, so the stored label and matrix
                // are not updated and stay stale, and later calls try again.
                return new KeyValuePair<int, FeatureLabel>(0, default(FeatureLabel));
            }

            int vertexCount = cppDefinition.MarkPointsInMeshThatAreInAllowedOpenArea(this, this.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel, true, false, default(FeatureLabel));
            if(vertexCount <= 0)
            {
                return new KeyValuePair<int, FeatureLabel>(0, default(FeatureLabel));
            }

            // The label and the matrix are stored only after a successful marking with a positive
            // vertex count.
            this.SetMeshData_Int(this.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel_MetaData, (int)HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel);
            this.SetMeshData_Matrix4("SubObject_HolderClampOpenAreaDefinitionUsedInReconstruction_FeatureLabel_AllowedArea_LastMatrix", mtxW);

            return new KeyValuePair<int, FeatureLabel>(vertexCount, HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel);
        }

        /// <summary>
        /// Hides the elements and returns null when the feature is off or the state is unsuitable:
        /// empty mesh, not in viewer or nesting, no material block, fixed position, or already in a
        /// CNC file. Throws DentalNestingConfigurationException when the definition's points are
        /// degenerate. The start and end points come from mesh data or are generated once and
        /// stored, so later calls reuse them.
        /// </summary>
        public List<HolderClampOpenAreaUIElement> HolderClampOpenArea_ShowUIElements()
        {
            if ((this.HolderClampOpenAreaDefinitionUsedInReconstruction == false) ||
                (this.TriangleCount == 0) ||
                (this.IsAddedToViewer == false) ||
                (this.IsAddedToNesting == false) ||
                (this.Nesting == null) ||
                this.Nesting.MaterialBlock == null ||
                (this.IsPositionFixed == true) ||
                (this.IsInCNCFile.GetValueOrDefault(false) == true))
            {
                this.HolderClampOpenArea_HideUIElements();
                return null;
            }

            HolderClampOpenAreaDefinition defUsed = this.HolderClampOpenArea_GetDefinitionUsedInReconstruction();
            if (defUsed == null)
            {
                this.HolderClampOpenArea_HideUIElements();
                return null;
            }

            //Direction vector
            Vec3 directionVectorOuterToInner = defUsed.OuterPointMiddle - defUsed.InnerPointMiddle;
            // The vector is OuterPointMiddle minus InnerPointMiddle; when both middle points
            // coincide, normalizing yields a zero or NaN vector and the configuration is rejected.
            Vec3 directionVectorNormalizedOuterToInner = directionVectorOuterToInner.GetNormalized();
            if (directionVectorNormalizedOuterToInner.isNaN_Or_Infinity || directionVectorNormalizedOuterToInner.isZeroVector)
            {
                throw new DentalNestingConfigurationException("OuterPointMiddle or InnerPointMiddle not defined correctly");
            }

            if (defUsed.OuterPointStart.isNaN_Or_Infinity || defUsed.OuterPointEnd.isNaN_Or_Infinity)
            {
                throw new DentalNestingConfigurationException("OuterPointStart or OuterPointEnd not defined correctly");
            }

            //Start Point
            string keyStartPoint = this.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_StartPoint;
            // When no point is stored, one is generated from the OuterPointStart seed along the
            // direction and then persisted. If generation fails, all elements are hidden and the
            // method returns null.
            Vec3 startPoint = this.GetMeshData_Point(keyStartPoint, true).GetValueOrDefault(Vec3.NaN);
            if (startPoint.isNaN_Or_Infinity)
            {
                Vec3? startPoint2 = HolderClampOpenAreaUIElement.GeneratePositionFromSeedPosition(this, defUsed.OuterPointStart, directionVectorNormalizedOuterToInner);
                if (startPoint2 == null || startPoint2.Value.isNaN_Or_Infinity)
                {
                    this.HolderClampOpenArea_HideUIElements();
                    return null;
                }

                startPoint = startPoint2.Value;
                this.SetMeshData_Point(keyStartPoint, startPoint, true);
            }

            //End Point
            string keyEndPoint = this.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_EndPoint;
            // Same as the start point, but seeded from OuterPointEnd.
            Vec3 endPoint = this.GetMeshData_Point(keyEndPoint, true).GetValueOrDefault(Vec3.NaN);
            if (endPoint.isNaN_Or_Infinity)
            {
                Vec3? endPoint2 = HolderClampOpenAreaUIElement.GeneratePositionFromSeedPosition(this, defUsed.OuterPointEnd, directionVectorNormalizedOuterToInner);
                if (endPoint2 == null || endPoint2.Value.isNaN_Or_Infinity)
                {
                    this.HolderClampOpenArea_HideUIElements();
                    return null;
                }

                endPoint = endPoint2.Value;
                this.SetMeshData_Point(keyEndPoint, endPoint, true);
            }

            // The old list is snapshotted before CreateOrUpdateElementInList runs, so elements
            // that the update drops or replaces can be disposed afterwards.
            List<HolderClampOpenAreaUIElement> existingItems = null;
           if(this.m_HolderClampOpenArea_UIElements != null)
            {
                existingItems = new List<HolderClampOpenAreaUIElement>(this.m_HolderClampOpenArea_UIElements);
            }
            // The list is created when absent so the two update calls have a target; existingItems
            // then stays null and nothing is disposed.
            if(this.m_HolderClampOpenArea_UIElements == null)
            {
                this.m_HolderClampOpenArea_UIElements = new List<HolderClampOpenAreaUIElement>();
            }

            HolderClampOpenAreaUIElement.CreateOrUpdateElementInList(this, HolderClampOpenAreaUIElementType.StartPoint, startPoint, keyStartPoint, this.m_HolderClampOpenArea_UIElements);
            HolderClampOpenAreaUIElement.CreateOrUpdateElementInList(this, HolderClampOpenAreaUIElementType.EndPoint, endPoint, keyEndPoint, this.m_HolderClampOpenArea_UIElements);

            //Dispose not used items
            if(existingItems != null)
            {
                foreach (HolderClampOpenAreaUIElement oneItem in existingItems)
                {
                    // Elements still present in the updated list are kept alive; only the
                    // leftovers are disposed.
                    if (this.m_HolderClampOpenArea_UIElements.Contains(oneItem))
                    {
                        continue;
                    }
                    oneItem.Dispose();
                }
            }

            // Elements are editable only in the
            // DefineHolderClampOpenAreaDefinitionOnReconstructions GUI mode. In that mode the ray
            // and point-search accelerators are built before the elements become depth-ignoring
            // mouse colliders with freeforming. Otherwise the collider is set to Off.
            bool isEditableHolderClampOpenAreaUIElementLocal = 
                (this.Nesting.NestingGUIMode == NestingGUIMode.DefineHolderClampOpenAreaDefinitionOnReconstructions) &&
                (this.IsPositionFixed == false);
            if (isEditableHolderClampOpenAreaUIElementLocal)
            {
                this.InitMeshAcceleratorsForRays();
                this.InitMeshAcceleratorsForPointSearch();
            }
            foreach (HolderClampOpenAreaUIElement uiElement in this.m_HolderClampOpenArea_UIElements)
            {
                uiElement.IsEditableHolderClampOpenAreaUIElement = isEditableHolderClampOpenAreaUIElementLocal;
                uiElement.FreeformingAllowed = isEditableHolderClampOpenAreaUIElementLocal;
                uiElement.IsMouseCollider = isEditableHolderClampOpenAreaUIElementLocal ? MouseColliderState.IgnoreDepth : MouseColliderState.Off;
            }

            // Repaints the area texture and schedules a redraw, then returns the member list
            // itself rather than a copy.
            this.HolderClampOpenArea_VisualizeAreas(true);
            this.Viewer.EnforceDrawSoon();
            return this.m_HolderClampOpenArea_UIElements;
        }

        /// <summary>
        /// Disposes every element and sets the list to null, so the next
        /// HolderClampOpenArea_ShowUIElements starts with no elements to reuse.
        /// </summary>
        public void HolderClampOpenArea_HideUIElements()
        {
            if (this.m_HolderClampOpenArea_UIElements != null)
            {
                foreach (HolderClampOpenAreaUIElement oneItem in this.m_HolderClampOpenArea_UIElements)
                {
                    oneItem.Dispose();
                }
                this.m_HolderClampOpenArea_UIElements = null;
            }
        }

        /// <summary>
        /// Returns NothingTodo for a disposed object and UNEXPECTED_RESULT for a temporarily hidden
        /// nesting. When the flag is off or onOff is false, it clears texture slot 0 and returns OK
        /// for a requested switch-off, or OK_NO_WORK_NEEDED when display was requested but the
        /// feature is off.
        /// </summary>
        public RetVal HolderClampOpenArea_VisualizeAreas(bool onOff)
        {
            if (this.IsDisposedViewerObject || this.IsDisposedViewerObjectIgnoreingViewerReference)
            {
                return RetVal.NothingTodo;
            }
            if (this.Nesting.IsTemporaryHiddenNesting == true)
            {
                return RetVal.UNEXPECTED_RESULT;
            }

            if (!this.HolderClampOpenAreaDefinitionUsedInReconstruction || !onOff)
            {
                this.SetTexture(0, false, null);
                return (onOff ? RetVal.OK_NO_WORK_NEEDED : RetVal.OK);
            }

            // The default null argument refreshes the vertex labels only when the cache is stale.
            DentalBaseDotNet.GreenBody.HolderClampOpenAreaDefinition cppDefinition = this.HolderClampOpenArea_GetDefinitionUsedInReconstructionForCpp();
            if (cppDefinition == null)
            {
                this.SetTexture(0, false, null);
                return RetVal.OK_NO_WORK_NEEDED;
            }

            // With the application setting on, the render effect is removed. Otherwise an enabled
            // effect gets use_aux_textures set to 1 and is reapplied on the next draw.
            if (ApplicationSettings.NestingClampHolderOpenAreaDefinitionDisableTruSmile)
            {
                this.SetRenderEffect(null);
            }
            else
            {
                if (this.RenderEffectEnabled)
                {
                    this.SetRenderEffectParameter("use_aux_textures", 1);
                    this.ReapplyRenderEffectOnNextDraw();
                }
            }

            // The three area colours are looked up by fixed keys in the colour configuration and
            // passed to the painter in the order impossible, used, avoided.
            Color impossibleArea = ((ColorProvider)DentalData.Config.ColorParams).GetColor("Nesting.ReconstructionHolderClampOpenAreaDefinitionUsedInReconstructionEnabled.ImpossibleArea");
            Color possibleAreaButAvoided = ((ColorProvider)DentalData.Config.ColorParams).GetColor("Nesting.ReconstructionHolderClampOpenAreaDefinitionUsedInReconstructionEnabled.PossibleAreaButAvoidedByUser");
            Color possibleAreaAndUsed = ((ColorProvider)DentalData.Config.ColorParams).GetColor("Nesting.ReconstructionHolderClampOpenAreaDefinitionUsedInReconstructionEnabled.PossibleAreaAndUsed");

            // Slot 0 is cleared before painting. Afterwards the new texture is named so that
            // HolderClampOpenArea_VisualizeAreasIsActive can recognise it, and that getter
            // compares against this exact string.
            this.SetTexture(0, false, null);
            RetVal retVal = cppDefinition.VisualizePointsInMeshThatAreInAllowedOpenArea(this, true, true, impossibleArea, possibleAreaAndUsed, possibleAreaButAvoided);
            ITexture atl = this.GetTexture(0);
            if (atl != null)
            {
                atl.Name = "GreenBodyHolderClampOpenAreaDefinition_VisualizePointsInMeshThatAreInAllowedOpenArea_VisualizePointsInMeshThatAreInAllowedOpenArea";
            }
            return retVal;
        }

        /// <summary>
        /// Active only when slot 0 is enabled and holds a texture carrying the exact name set by
        /// HolderClampOpenArea_VisualizeAreas; any other texture in that slot reads as inactive.
        /// </summary>
        public bool HolderClampOpenArea_VisualizeAreasIsActive
        {
            get
            {
                if (false == this.IsTextureEnabled(0))
                {
                    return false;
                }

                ITexture atl = this.GetTexture(0);
                if((atl == null) || (atl.Name != "GreenBodyHolderClampOpenAreaDefinition_VisualizePointsInMeshThatAreInAllowedOpenArea_VisualizePointsInMeshThatAreInAllowedOpenArea"))
                {
                    return false;
                }

                return true;
            }
        }

        public double HolderClampOpenArea_StartAngle
        {
            get
            {
                // A missing or NaN stored angle falls back to the nesting parameter
                // HolderClampOpenAreaDefinitionDistanceMarkerDefaultAngle.
                double result = this.GetMeshData_Double(this.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_StartAngle).GetValueOrDefault(Double.NaN);
                if (Double.IsNaN(result))
                {
                    result = this.Nesting.GetNestingParameterOrDefault(NestingParam.HolderClampOpenAreaDefinitionDistanceMarkerDefaultAngle);
                }
                return result;
            }
            set
            {
                // Assigning NaN removes the entry rather than storing NaN, so the getter falls
                // back to the default again.
                if (Double.IsNaN(value))
                {
                    this.ClearMeshData(this.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_StartAngle);
                    return;
                }

                this.SetMeshData_Double(this.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_StartAngle, 
                    value);
            }
        }

        public double HolderClampOpenArea_EndAngle
        {
            get
            {
                // A missing end angle follows the start angle, which may itself be the nesting
                // default; with the start stored as 30 and no end stored, the end reads 30.
                double result = this.GetMeshData_Double(this.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_EndAngle).GetValueOrDefault(Double.NaN);
                if (Double.IsNaN(result))
                {
                    result = this.HolderClampOpenArea_StartAngle;
                }
                return result;
            }
            set
            {
                // As with the start angle, NaN deletes the entry so the end angle follows the
                // start again.
                if (Double.IsNaN(value))
                {
                    this.ClearMeshData(this.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_EndAngle);
                    return;
                }

                this.SetMeshData_Double(this.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_EndAngle, 
                    value);
            }
        }

        /// <summary>
        /// Returns null when the nesting disallows the feature or when the runtime type is not
        /// exactly Reconstruction. Otherwise the list holds one toggle item, followed by up to two
        /// angle sliders.
        /// </summary>
        public List<System.Windows.Forms.ToolStripItem> HolderClampOpenArea_ContextMenuCreateEntries(bool? restrictToIsStartPointThenFalseOrIsEndPointThenTrue)
        {
            if(this.Nesting.NestingClampHolderOpenAreaDefinitionAllowed == false)
            {
                return null;
            }

            if(this.GetType() != typeof(Reconstruction))
            {
                return null;
            }

            List<System.Windows.Forms.ToolStripItem> listOfItems = new List<System.Windows.Forms.ToolStripItem>();
            Reconstruction rec = this;

            
            //Activate HolderClampOpenAreaDefinition on reconstructions
            {
                System.Windows.Forms.ToolStripMenuItem subMenu = new System.Windows.Forms.ToolStripMenuItem(
                    ConfigBase.Translation[this.HolderClampOpenAreaDefinitionUsedInReconstruction ?
                        "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.ContextMenu.Enabled" :
                            "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.ContextMenu.Disabled"],
                                null, delegate (object sender, EventArgs args)
                                {
                                    // Toggling goes through
                                    // Nesting.SetHolderClampOpenAreaDefinitionUsedInReconstruction
                                    // with the inverted current flag, then forces an immediate
                                    // redraw.
                                    if (rec != null)
                                    {
                                        Nesting.SetHolderClampOpenAreaDefinitionUsedInReconstruction(rec, !rec.HolderClampOpenAreaDefinitionUsedInReconstruction, true, true, false);
                                        rec.Viewer.EnforceDrawNow();
                                    }
                                });

                // The item is shown bold while the GUI is in the define-open-area mode.
                if(this.Nesting.NestingGUIMode == NestingGUIMode.DefineHolderClampOpenAreaDefinitionOnReconstructions)
                {
                    subMenu.Font = SolverenToolStripRenderer.DefaultMenuItemFontHeadlineBold;
                }
                subMenu.Image = ConfigBase.Icon.GetBitmap("Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions", true, null);
                subMenu.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
                subMenu.Tag = rec;
                subMenu.Checked = rec.HolderClampOpenAreaDefinitionUsedInReconstruction;
                listOfItems.Add(subMenu);

                // The toggle stays visible but is disabled for fixed reconstructions, for ones
                // already in a CNC file, and when the GUI mode is Off.
                subMenu.Enabled =
                    (this.IsPositionFixed == false) &&
                    !(this.IsInCNCFile.GetValueOrDefault(false)) &&
                    (this.Nesting.NestingGUIMode != NestingGUIMode.Off);
            }



            // Pass 0 builds the start slider and pass 1 the end slider. A null restriction keeps
            // both; false keeps only the start, since (false == false) is true and equals isStart;
            // true keeps only the end.
            for (int si = 0; si < 2; si++)
            {
                bool isStart = (si == 0);

                if (restrictToIsStartPointThenFalseOrIsEndPointThenTrue != null)
                {
                    if((restrictToIsStartPointThenFalseOrIsEndPointThenTrue.Value == false) != isStart)
                    {
                        continue;
                    }
                }

                ValueSliderForWindowsFormsToolStrip newSlider = new ValueSliderForWindowsFormsToolStrip();
                {
                    string keyPartial = isStart ? "StartPoint" : "EndPoint";
                    // The end angle may be an inherited value, so a slider can show the start's
                    // angle when no end angle is stored.
                    double fieldValue = isStart ? this.HolderClampOpenArea_StartAngle : this.HolderClampOpenArea_EndAngle;

                    newSlider.Description = ConfigBase.Translation["Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructionsContextMenuSlider." + keyPartial];
                    newSlider.ToolTipText = ConfigBase.Translation.StringFormat("Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructionsContextMenuSlider." + keyPartial + ".ToolTip", Math.Round(fieldValue, 0));
                    newSlider.Unit = @"°";
                    newSlider.DefaultValue = double.IsNaN(fieldValue) ? 0 : fieldValue ;
                    newSlider.MinWidth = 250;
                    newSlider.Width = 250;
                    newSlider.Decimals = 0;
                    newSlider.Tag = rec;

                    // The slider runs from 0 to 120 degrees in whole degrees; a NaN angle leaves
                    // the current value empty, while the default shows 0.
                    newSlider.ConfigureSlider(0.0, 120.0, double.IsNaN(fieldValue) ? (double?)null : fieldValue,false, null, null);
                    {
                        if ((this.IsInCNCFile.GetValueOrDefault(false) == true) || (this is FixedReconstructions) || (this.Nesting.NestingGUIMode == NestingGUIMode.Off))
                        {
                            newSlider.IsEnabled = false;
                        }
                        else
                        {
                            // Events that are null, carry no value or carry NaN are ignored, so an
                            // angle is never cleared from the slider.
                            newSlider.ValueChanged += delegate (object sender, System.Windows.RoutedPropertyChangedEventArgs<double?> e)
                            {
                                if (e == null)
                                {
                                    return;
                                }

                                if (e.NewValue == null)
                                {
                                    return;
                                }

                                if (double.IsNaN(e.NewValue.Value))
                                {
                                    return;
                                }

                                using (new HourGlassHolder())
                                {
                                    // The end angle is read before the start changes. If the end
                                    // was following the start, it now reads differently and is
                                    // written back, which pins it to its old value. For example,
                                    // with no end stored and start 30, moving the start to 50
                                    // stores the end as 30. An explicitly stored end angle is left
                                    // alone.
                                    if(isStart)
                                    {
                                        var otherF = rec.HolderClampOpenArea_EndAngle;
                                        rec.HolderClampOpenArea_StartAngle = e.NewValue.Value;
                                        if(!double.IsNaN(otherF) && otherF != rec.HolderClampOpenArea_EndAngle)
                                        {
                                            rec.HolderClampOpenArea_EndAngle = otherF;
                                        }
                                    }
                                    else
                                    {
                                        rec.HolderClampOpenArea_EndAngle = e.NewValue.Value;
                                    }
                                    
                                    
                                    // The nesting's written status is invalidated, and the
                                    // distance markers are scheduled to update soon rather than
                                    // immediately.
                                    rec.Nesting.NestingInvalidateWrittenStatus(true, false);
                                    rec.UpdateDistanceMarkerStateForceUpdateSoon(); //Update UI - force updates
                                }
                            };
                        }
                    }
                    listOfItems.Add(newSlider);
                }                
            }
            return listOfItems;
        }
#endregion

        #endregion
    }
}
