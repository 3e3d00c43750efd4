/*
 * Builds the nesting context menu for a reconstruction, sets its render colors and freeform flag
 * for the current nesting mode, and runs its one-time setup. The context menu handler adds a
 * number of entries: import status, surface visualization, a sub-object info submenu for the part
 * nearest the click, a gingiva hint, and a material-space slider or label. The slider's handler
 * writes back through SetMaterialEmptySpace and queues a support update. The constructor calls
 * InitializeDefaults, which stores load matrices, fills parameter defaults and applies colors
 * through UpdateNestingColors. UpdateNestingColors runs UpdateFreeformFlag first and also recolors
 * the stabilizer, the supports and the distance marker.
 */
namespace DentalNesting;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalGUIHelper;
using DentalHelperLib;
using ExoNetBinarySerialization;
using Matrix4 = DentalBaseDotNet.Matrix4;
using CNCFileInformation;

public partial class Reconstruction : ViewerObject {

    #region Xaml Behavior
    /// <summary>
    /// Appends this reconstruction's entries to the given collection in a fixed order, each behind
    /// its own condition. A null collection adds nothing. A null objPart skips only the sub-object
    /// info, because no click location is known. Material-block entries appear only when the
    /// nesting has a block with triangles and this object is added to it.
    /// </summary>
    public virtual void Reconstruction_GetContextMenuStripContentEvent(ToolStripItemCollection objectItem, ObjectPartInfo objPart)
    {
        if (objectItem == null)
            return;
        // The import entry exists only for imported data. Clicking it opens
        // ShowDataImportInfo_Click, which shows the full info and any warning.
        if (!string.IsNullOrEmpty(_NestingDataImportType))
        {
            ToolStripMenuItem toolStripItem = new ToolStripMenuItem(ConfigBase.Translation["NestingDataImportTypeContextMenu"] + " " + _NestingDataImportType);
            toolStripItem.Tag = this;
            toolStripItem.Image = ConfigBase.Icon.GetBitmap("NestingDataImportTypeContextMenu");
            toolStripItem.ImageScaling = ToolStripItemImageScaling.None;
            toolStripItem.Click += ShowDataImportInfo_Click;
            // A non-empty warning string marks a failed import, so the entry text is shown in red.
            if (!string.IsNullOrEmpty(_NestingDataImportWarningString))
            {	// Import Failure
                toolStripItem.ForeColor = System.Drawing.Color.Red;
            }
            objectItem.Add(toolStripItem);
        }

        // The entry is offered only while a surface visualization mode is active. Clicking it
        // forces an update with the argument true.
        if (Nesting != null && Nesting.SurfaceVisualizationMode != SurfaceVisualizationMode.Off)
        {
            ToolStripMenuItem toolStripItem = new ToolStripMenuItem(ConfigBase.Translation["Nesting.SurfaceVisualizationModeContextMenu"]);
            toolStripItem.Tag = this;
            toolStripItem.Click += (object sender, EventArgs args) =>
            {
                UpdateSurfaceVisualizationModeIfNeeded(true);
            };
            toolStripItem.Font = ExoToolStripRenderer.DefaultMenuItemFontHeadlineBold;
            objectItem.Add(toolStripItem);
        }

        if (m_Parts != null && m_Parts.Count > 0)
        {
            // The part is looked up from the global click location. With no objPart, part stays
            // null and the whole sub-object block is skipped.
            var part = objPart == null ? (Part?)null : GetNearestPartGlobalCS(objPart.LocationGlobal);

            if (part.HasValue)
            {
                ToolStripMenuItem subObject = new ToolStripMenuItem("Nesting.SubObjectInfo");
                Part tag = part.Value;

                if (tag.name != null)
                {
                    subObject.DropDownItems.Add(new ToolStripLabel(tag.name));
                }

                // The type string is shown only when it adds something beyond the name. A type
                // equal to the name would give a duplicate line.
                if (tag.typeString != null && !string.Equals(tag.typeString, tag.name))
                {
                    subObject.DropDownItems.Add(new ToolStripLabel(tag.typeString));
                }

                if (tag.projectName != null)
                {
                    subObject.DropDownItems.Add(new ToolStripLabel(tag.projectName));
                }

                if (tag.projectDir != null)
                {
                    subObject.DropDownItems.Add(new ToolStripLabel(tag.projectDir));
                }

                if (tag.surfaceType != SurfaceType.NotSet)
                {
                    subObject.DropDownItems.Add(new ToolStripLabel("ST:" + tag.surfaceType.ToString()));
                }

                // The engine build label is always added, and "Unknown" stands in when the build
                // string is null or empty.
                string mergePartsEngineBuild = MergePartsEngineBuild;

                if (string.IsNullOrEmpty(mergePartsEngineBuild))
                {
                    mergePartsEngineBuild = "Unknown";
                    //It's better to show something instead of nothing - even if it's just an unsuccessful "State print".
                }

                var toolStripMergePartEngineBuildLabel = new ToolStripLabel(ConfigBase.Translation["NestingMergePartEngineBuildLabel"] + mergePartsEngineBuild);
                subObject.DropDownItems.Add(toolStripMergePartEngineBuildLabel);

                // Per-sub-object values live in mesh data under keys that end with the part's
                // SubObjectID. A key that is not present reads as null here, and the ?? below
                // turns that into an empty string.
                string name = GetMeshData_String("SubObject_PatientName_" + tag.SubObjectID);
                string nameFirst = GetMeshData_String("SubObject_PatientNameFirst_" + tag.SubObjectID);
                string patientName = name ?? "";

                // The first name is appended only when it is non-empty and differs from the last
                // name. For example, "Doe" and "Jane" give "Doe, Jane", while "Doe" and "Doe" stay
                // "Doe".
                if (nameFirst != null && nameFirst != "" && nameFirst != patientName)
                {
                    patientName += ", " + nameFirst;
                }

                string tname = GetMeshData_String("SubObject_TechnicianName_" + tag.SubObjectID);
                string tnameFirst = GetMeshData_String("SubObject_TechnicianNameFirst_" + tag.SubObjectID);
                string technicianName = tname ?? "";

                if (tnameFirst != null && tnameFirst != "" && tnameFirst != technicianName)
                {
                    technicianName += ", " + tnameFirst;
                }

                if (!string.IsNullOrEmpty(patientName))
                {
                    var toolStripPatientLabel = new ToolStripLabel(ConfigBase.Translation.StringFormat("Nesting.PatientNameContextMenu", patientName));
                    subObject.DropDownItems.Add(toolStripPatientLabel);
                }
                if (!string.IsNullOrEmpty(technicianName))
                {
                    var toolStripTechnicianLabel = new ToolStripLabel(ConfigBase.Translation.StringFormat("Nesting.TechnicianNameContextMenu", technicianName));
                    subObject.DropDownItems.Add(toolStripTechnicianLabel);
                }

                string pname = GetMeshData_String("SubObject_PracticeName_" + tag.SubObjectID);
                if (!string.IsNullOrEmpty(pname))
                {
                    var toolStript = new ToolStripLabel(ConfigBase.Translation.StringFormat("Nesting.PracticeNameContextMenu", pname));
                    subObject.DropDownItems.Add(toolStript);
                }

                string constructionInfoImport = GetMeshData_String("SubObject_ConstructionInfoImport_" + tag.SubObjectID);
                string constructionInfoImportSTLFile = GetMeshData_String("SubObject_ConstructionInfoImportSTLFile_" + tag.SubObjectID);
                // One label covers both import values, and it is shown when either of them is not
                // blank.
                if (!string.IsNullOrWhiteSpace(constructionInfoImport) || !string.IsNullOrWhiteSpace(constructionInfoImportSTLFile))
                {
                    var toolStripDataImportLabel = new ToolStripLabel(ConfigBase.Translation.StringFormat("Nesting.ConstructionInfoImportContextMenu", constructionInfoImport, constructionInfoImportSTLFile));
                    subObject.DropDownItems.Add(toolStripDataImportLabel);
                }

                // The block distance is formatted with one decimal place plus "mm". NaN and values
                // of zero or less are not shown.
                if (!double.IsNaN(m_BlockMinmumDistance) && m_BlockMinmumDistance > 0)
                {
                    var toolStrip = new ToolStripLabel(ConfigBase.Translation["Nesting.MaterialEmptySpace"]      //"Restmaterial per Reconstruction" / "Bauelementspezifischer Restmaterial-Abstand" / "Bauelementspezifischer Airspace-Abstand"
                        + ": " + UserInputFloat.ToString(m_BlockMinmumDistance, 1) + "mm");
                    subObject.DropDownItems.Add(toolStrip);
                }
                if (!double.IsNaN(m_ReconstructionMinimumDistance) && m_ReconstructionMinimumDistance > 0)
                {
                    // The reconstruction distance is listed only when it adds information. With
                    // block 0.3 and reconstruction 0.5, both lines appear. With both at 0.3, only
                    // the block line appears.
                    if (double.IsNaN(m_BlockMinmumDistance) || m_BlockMinmumDistance != m_ReconstructionMinimumDistance)
                    {
                        var toolStrip = new ToolStripLabel(ConfigBase.Translation["Nesting.MaterialEmptySpace"] //"Restmaterial per Reconstruction" / "Bauelementspezifischer Restmaterial-Abstand" / "Bauelementspezifischer Airspace-Abstand"
                            + ": " + UserInputFloat.ToString(m_ReconstructionMinimumDistance, 1) + "mm (" + ConfigBase.Translation["NestedReconstructions"] + ") ");
                        subObject.DropDownItems.Add(toolStrip);
                    }
                }

                if (!double.IsNaN(m_BlockMaterialSpaceAngle) && m_BlockMaterialSpaceAngle > 0)
                {
                    var toolStrip = new ToolStripLabel(ConfigBase.Translation["Nesting.MaterialEmptySpaceAngle"] + ": " + UserInputFloat.ToString(m_BlockMaterialSpaceAngle, 1) + "°");
                    subObject.DropDownItems.Add(toolStrip);
                }

                string materialNameCAD = GetMeshData_String("SubObject_MaterialNameCAD_" + tag.SubObjectID);
                string materialNameCADForDisplay = GetMeshData_String("SubObject_MaterialNameCADForDisplay_" + tag.SubObjectID);

                //use new identification from Nesting Tag (Mesh-String) to be able to reset materials in changed projects
                if (string.IsNullOrWhiteSpace(materialNameCAD) && string.IsNullOrWhiteSpace(materialNameCADForDisplay) && _ConstructionMaterialTypesFromProjectFile != null && _ConstructionMaterialTypesFromProjectFile.Count > 0)
                {
                    // When the mesh data holds no material names, the first project material type
                    // with a non-blank display name supplies both names. Its short name may still
                    // be blank.
                    foreach (var materialType in _ConstructionMaterialTypesFromProjectFile)
                    {
                        if (!string.IsNullOrWhiteSpace(materialType.MaterialDisplayName))
                        {
                            materialNameCAD = materialType.MaterialShort;
                            materialNameCADForDisplay = materialType.MaterialDisplayName;
                            break;
                        }
                    }
                }

                string displayMaterialString = "";

                // Formatting: with both names present and different, the result is "Display
                // (Short)". With the same names or a blank display name, it is the short name
                // alone. With a blank short name, it is the display name, which may itself be
                // blank and then suppresses the entry.
                if(!string.IsNullOrWhiteSpace(materialNameCAD))
                {
                    if( !string.IsNullOrWhiteSpace(materialNameCADForDisplay) && materialNameCAD != materialNameCADForDisplay )
                    {
                        displayMaterialString = materialNameCADForDisplay + " (" + materialNameCAD + ")";
                    }
                    else{
                        displayMaterialString = materialNameCAD;
                    }
                }
                else
                {
                    displayMaterialString = materialNameCADForDisplay;
                }


                if(!string.IsNullOrWhiteSpace(displayMaterialString))
                {
    		        // Zero or one project material gives a plain label. With more than one, the
    		        // label becomes a submenu ending in " ..." that lists each material using the
    		        // same name formatting.
    		        if (_ConstructionMaterialTypesFromProjectFile == null || _ConstructionMaterialTypesFromProjectFile.Count <= 1)
                    {
                        var toolStripMaterial = new ToolStripLabel(ConfigBase.Translation["Nesting.RecoCADMaterialName"] + ": " + displayMaterialString);
                        toolStripMaterial.ToolTipText = ConfigBase.Translation["Nesting.RecoCADMaterialName.ToolTip"];
                        subObject.DropDownItems.Add(toolStripMaterial);
                    }
                    else
                    {
                        ToolStripMenuItem toolStripMaterialMulti = new ToolStripMenuItem(ConfigBase.Translation["Nesting.RecoCADMaterialName"] + ": " + displayMaterialString + " ...");
                        toolStripMaterialMulti.ToolTipText = ConfigBase.Translation["Nesting.RecoCADMaterialName.ToolTip"];
                        foreach (var materialType in _ConstructionMaterialTypesFromProjectFile)
                        {
                            // Each material's text is formatted from scratch, and materials whose
                            // result is blank are left out of the submenu.
                            displayMaterialString = "";

                            if (!string.IsNullOrWhiteSpace(materialType.MaterialShort))
                            {
                                if (!string.IsNullOrWhiteSpace(materialType.MaterialDisplayName) && !string.Equals(materialType.MaterialShort, materialType.MaterialDisplayName))
                                {
                                    displayMaterialString = materialType.MaterialDisplayName + " (" + materialType.MaterialShort + ")";
                                }
                                else
                                {
                                    displayMaterialString = materialType.MaterialShort;
                                }
                            }
                            else
                            {
                                displayMaterialString = materialType.MaterialDisplayName;
                            }

                            if (!string.IsNullOrWhiteSpace(displayMaterialString))
                            {
                                var toolStripMaterialItem = new ToolStripLabel(ConfigBase.Translation["Nesting.RecoCADMaterialName"] + ": " + displayMaterialString);
                                toolStripMaterialItem.ToolTipText = ConfigBase.Translation["Nesting.RecoCADMaterialName.ToolTip"];
                                toolStripMaterialMulti.DropDownItems.Add(toolStripMaterialItem);
                            }
        		        }
                        subObject.DropDownItems.Add(toolStripMaterialMulti);
                    }
                }

                objectItem.Add(subObject);

                {
                    // The toggle is always built but is added only when internal commands or
                    // CAM-output visualization are enabled in the settings. A state change flips
                    // VisualizeParts instead of reading Checked.
                    var toolStripVisualizeParts = new ToolStripButton(ConfigBase.Translation["Nesting.SubObjectVisualize"]); // Sub Objekt Visualisieren
                    toolStripVisualizeParts.CheckOnClick = true;
                    toolStripVisualizeParts.Checked = VisualizeParts;
                    toolStripVisualizeParts.CheckStateChanged += (object sender, System.EventArgs args) =>
                    {
                        VisualizeParts = !VisualizeParts;
                    };
                    if (ApplicationSettings.ActivateInternalUnsupportedCommands || ApplicationSettings.NestingVisualizeCAMOutput)
                    {
                        objectItem.Add(toolStripVisualizeParts);
                    }
                }

            }
        }

        // The Tag picks a label style key that depends on whether the search window replaces the
        // context menu in the 3D viewer.
        if (ApplicationSettings.NestingShowHasVirtualGingivaFlagInContextMenu && HasVirtualGingivaDesign)
        {
            var toolStripHasVirtualGingivaLabel = new ToolStripLabel(ConfigBase.Translation["Nesting.ReconstructionHasGingivaInfo"]);
            toolStripHasVirtualGingivaLabel.ToolTipText = ConfigBase.Translation["Nesting.ReconstructionHasGingivaInfo.ToolTip"];
            toolStripHasVirtualGingivaLabel.Tag = ApplicationSettings.ShowExoSearchWindowInsteadOfContextMenuIn3DViewer ? "Nesting_ValueSliderSubTitle" : "DescriptionText";
            objectItem.Add(toolStripHasVirtualGingivaLabel);
        }

        if (Nesting != null && Nesting.MaterialBlock != null && Nesting.MaterialBlock.TriangleCount > 0 && IsAddedToNesting)
        {

            double minSlider;
            double maxSlider;

            // These slider bounds come through this class's GetNestingParameterOrDefault, so for
            // gingiva designs they are already clamped to the gingiva-specific range.
            minSlider = GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceMinSlider);
            maxSlider = GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceMaxSlider);
			 
            if (HasVirtualGingivaDesign)
            {
                // TreatmentPlanningParameterContainer->Nesting_Restauration_Minimum_Abstand_MM_Min/_Max use 0.5 in NestingParameters for full mouth for economy reason, but the scanned model has no gingiva so in this case the default should be 0.1 / 0.5
                // The cleanest of all solution would be a new packet entry, but yesterday didn't contain enough time to upgrade the packets, also the async loading of this packet is not completed/tested.
                // For this reason, we introduced new nesting parameters and override the defaults.
                // the new nesting parameter values are only used if the reconstruction has gingiva
                double mesialDistalMinSlider = GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceMinSliderIfVirtualGingivaExists);

                // A NaN or non-positive gingiva-specific value leaves the bound from above
                // unchanged. The same holds for the maximum below.
                if (!double.IsNaN(mesialDistalMinSlider) && mesialDistalMinSlider > 0)
                {
                    minSlider = mesialDistalMinSlider;
                }

                double mesialDistalMaxSlider = GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceMaxSliderIfVirtualGingivaExists);

                if (!double.IsNaN(mesialDistalMaxSlider) && mesialDistalMaxSlider > 0)
                {
                    maxSlider = mesialDistalMaxSlider;
                }
            }

            bool itemCreated = false;

            // The slider needs a positive block distance and an exact match on one of three types,
            // so subclasses of these types get no slider. It also needs a slider range wider than
            // the configured minimum width. For example, with min 0.1, max 0.5 and a threshold of
            // 0.2, the width 0.4 qualifies.
            if (DentalData.Config.ApplicationSettings.NestingShowMaterialSpacePerReconstructionInContextMenuAsSlider
                && !double.IsNaN(m_BlockMinmumDistance)
                && m_BlockMinmumDistance > 0
                //Hint: do not change the following condition so that the user can see if minimum space distance is set:"
                && (GetType() == typeof(Reconstruction) || GetType() == typeof(Stabilizer) || GetType() == typeof(FixedReconstructions))
                && maxSlider - minSlider > ApplicationSettings.NestingShowRemoveMaterialPanelButOnlyIfMaxMinusMinIsAtLeast
                )
            {
                var valueSliderForWindowsFormsToolStrip = new ValueSliderForWindowsFormsToolStrip();
                valueSliderForWindowsFormsToolStrip.Description = ConfigBase.Translation["Nesting.MaterialEmptySpace"];          //"Material per reconstruction sliderDescription"
                valueSliderForWindowsFormsToolStrip.ToolTipText = ConfigBase.Translation.StringFormat("Nesting.PerReconstructionMaterialEmptySpaceToolTip", Math.Round(BlockMinmumDistance, 2));
                valueSliderForWindowsFormsToolStrip.Unit        = "mm";
                valueSliderForWindowsFormsToolStrip.DefaultValue = BlockMinmumDistance;
                valueSliderForWindowsFormsToolStrip.MinWidth    = 250;
                valueSliderForWindowsFormsToolStrip.Width       = 250;
                valueSliderForWindowsFormsToolStrip.Decimals    = 1;
                valueSliderForWindowsFormsToolStrip.ConfigureSlider(minSlider, maxSlider, BlockMinmumDistance);
                // In a CNC file, for fixed reconstructions, or in CNC display mode, the slider
                // only displays the value. No ValueChanged handler is attached, so it cannot
                // change the distance.
                if (IsInCNCFile == true || this is FixedReconstructions || Nesting.NestingGUIMode == NestingGUIMode.ShowCNC)
                {
                    valueSliderForWindowsFormsToolStrip.IsEnabled = false;
                }
                else
                {
                    valueSliderForWindowsFormsToolStrip.ValueChanged += _contextMenu_BlockMinimumDistanceSlider_ValueChanged;
                }
                itemCreated = true;
                objectItem.Add(valueSliderForWindowsFormsToolStrip);
            }
            
            // The text label serves as a fallback when no slider was built, and as a warning when
            // the value lies outside the slider range. For example, with min 0.1, max 0.5 and a
            // value of 0.7, both the slider and a red label appear.
            if (!itemCreated || BlockMinmumDistance < minSlider || BlockMinmumDistance > maxSlider)
            {	// outside of min/max an additional text to give a hint to user. This prevents users giving auto correction bugreports, since the parameters do not seem to do their job.
                if (ApplicationSettings.NestingShowMaterialSpacePerReconstructionInContextMenuAsText)
                {
                    var restmaterial = new ToolStripLabel();

                    restmaterial.Tag = "DescriptionText";


                    restmaterial.Text = ConfigBase.Translation["Nesting.MaterialEmptySpace"] + ": " + BlockMinmumDistance;
                    if (BlockMinmumDistance < minSlider || BlockMinmumDistance > maxSlider)
                    {
                        restmaterial.ForeColor = System.Drawing.Color.Red;
                    }

                    objectItem.Add(restmaterial);
                }
            }

            // The entries are created with a null override, so no enabled state is forced on them.
            // A null or empty result adds nothing.
            if (Nesting.NestingClampHolderOpenAreaDefinitionAllowed && GetType() == typeof(Reconstruction)) // only plain reconstructions, not derived types
            {
                bool? overrideAllItemsEnabled = null;
                var res = HolderClampOpenArea_ContextMenuCreateEntries(overrideAllItemsEnabled);
                if (res != null && res.Count > 0)
                {
                    foreach (var item in res)
                    {
                        objectItem.Add(item);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Ignores null, NaN and non-positive values, so a cleared slider never writes a zero distance.
    /// The current angle is kept. Supports are then queued, an update is requested as soon as
    /// possible, and a redraw is forced so the change shows at once.
    /// </summary>
    void _contextMenu_BlockMinimumDistanceSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
    {
        if (e != null && e.NewValue.HasValue && !double.IsNaN(e.NewValue.Value) && e.NewValue.Value > 0)
        {
            SetMaterialEmptySpace(e.NewValue.Value, m_BlockMaterialSpaceAngle);
            Nesting.UpdateSupportsEnqueue(this, false);
            Nesting.UpdateSupportPendingASAP(true);
            Scene.EnforceDrawNow();
        }
    }

    /// <summary>
    /// Builds one message from the import type, the optional info text and the optional warning.
    /// The warning also switches the icon from Information to Error.
    /// </summary>
    public void ShowDataImportInfo_Click(object sender, EventArgs e)
    {
        var output = ConfigBase.Translation["NestingDataImportTypeContextMenu"] + " " + _NestingDataImportType + System.Environment.NewLine;
        if (!string.IsNullOrEmpty(_NestingDataImportInfo))
        {
            output += System.Environment.NewLine + _NestingDataImportInfo + System.Environment.NewLine;
        }
        var resultIconTypeCode = false;
        if (!string.IsNullOrEmpty(_NestingDataImportWarningString))
        {
            resultIconTypeCode = true;
            output += System.Environment.NewLine + ConfigBase.Translation["NestingDataImportWarningContextMenu"] + " " + System.Environment.NewLine + _NestingDataImportWarningString;
        }

        ExoMessageBox.Show(output, "Nesting", MessageBoxButton.OK, resultIconTypeCode ? MessageBoxImage.Error : MessageBoxImage.Information);
    }
    #endregion

    /// <summary>
    /// Chains to the two-argument constructor with null and then runs InitializeDefaults. Because
    /// InitializeDefaults is virtual, an override in a derived type runs here, before that type's
    /// own constructor body.
    /// </summary>
    public Reconstruction(Nesting nesting) : this(nesting, null) {

        InitializeDefaults();
    }

    /// <summary>
    /// For a temporary hidden nesting, nothing is changed, so FreeformingAllowed keeps its previous
    /// value. Freeforming is possible only in ArrangeObjects mode, and every other mode sets it to
    /// false.
    /// </summary>
    public virtual void UpdateFreeformFlag()
    {
        if (!Nesting.IsTemporaryHiddenNesting)
        {
            if (Nesting.NestingGUIMode == NestingGUIMode.ArrangeObjects)
            {
                // Fixed reconstructions and objects with a fixed position can never be freeformed.
                FreeformingAllowed = !(this is FixedReconstructions) && !IsPositionFixed;

                // On a limited 4-axis machine, a part whose milling axes are not all along machine
                // Z gets a yellow freeform material as a hint. In every other case, any earlier
                // hint material is cleared.
                if (FreeformingAllowed && Nesting.Limit4AxisMachineMovement && Nesting.Is4AxisMachine && FreeRotationPossibleOn4AxisMachines == false)
                {
                    var mat = RenderMaterial;
                    mat.ColorAmbient = System.Drawing.Color.Yellow;
                    mat.ColorSpecular = System.Drawing.Color.Yellow;
                    RenderMaterial_FreeformingAllowed = mat;
                }
                else
                {
                    if(RenderMaterial_FreeformingAllowed != null)
                    {
                        RenderMaterial_FreeformingAllowed = null;
                    }
                }
            }
            else
            {
                FreeformingAllowed = false;
            }
        }
    }

    /// <summary>
    /// Computes FindMillingAxesOfSubParts(false) on every read. Unknown axes, meaning a null list,
    /// count as free rotation.
    /// </summary>
    public bool FreeRotationPossibleOn4AxisMachines
    {
        get
        {
            List<Vec3> millingAxesOfSubPart = FindMillingAxesOfSubParts(false);
            if (millingAxesOfSubPart == null)
            { // unkown! return free
                return true;
            }
            var hasNonZaxisRotation = false;
            foreach (Vec3 millingAxisOfSubPart in millingAxesOfSubPart)
            {
                // The tolerance is 0.9999 on the dot product. For unit vectors, that allows an
                // angle of about 0.81 degrees from machine Z. An axis pointing opposite to Z (dot
                // -1) also counts as a non-Z rotation.
                if (millingAxisOfSubPart.Dot(Nesting.MachineAxisZ) < (1.0 - (1.0 * 0.0001)))
                {
                    hasNonZaxisRotation = true;
                    break;
                }
            }

            return !hasNonZaxisRotation;
        }
    }

    /// <summary>
    /// Der LoadNestingMatrix ohne die MatrixToWorld
    /// </summary>
	public DentalBaseDotNet.Matrix4 NestingMatrixWithoutMatrixToWorld
    {
        // Returns the first stored load matrix, over the parts in order, that is neither zero nor
        // NaN/infinite. A missing entry defaults to Zero, so it is skipped as well. With no usable
        // entry, the result is Identity.
        get
        {
            foreach (Part part in PartsInGlobalCS)
            {
                DentalBaseDotNet.Matrix4 loadMatrix = GetMeshData_Matrix4("SubObject_LoadNestingMatrix_" + part.SubObjectID).GetValueOrDefault(DentalBaseDotNet.Matrix4.Zero);
                if (loadMatrix.isNaN_Or_Infinity == false && loadMatrix.isZero == false)
                {
                    return loadMatrix;
                }
            }
            return DentalBaseDotNet.Matrix4.Identity;
        }
    }

    /// <summary>
    /// Der LoadNestingMatrix
    /// </summary>
    public DentalBaseDotNet.Matrix4 NestingMatrix
    {
        get
        {
            // Combines the stored load matrix with the current MatrixToWorld, in that operand
            // order.
            return NestingMatrixWithoutMatrixToWorld * MatrixToWorld;
        }
    }

    #region Coloring
    /// <summary>
    /// Anpassen der Objektfarbe an die relevanten Informationen für Nesting (z.B. Fixed, ImportFehler, CNCDateFehler etc.)
    /// </summary>
    public virtual void UpdateNestingColors() {

        // Material-block objects are left out of all nesting coloring, including the freeform flag
        // update.
        if (this is MaterialBlock || this is MaterialBlockBorderDummy || this is MaterialBlockBorderDummyTop)
            return;

        // The freeform flag is refreshed first, so the freeform hint material matches the current
        // mode before the colors are chosen.
        UpdateFreeformFlag();
        
        // The base material depends on the object kind. Fixed reconstructions and stabilizers have
        // their own materials. Other reconstructions use a plain, imported or
        // imported-with-warning material, following the same import fields as the context menu.
        if (this is FixedReconstructions) {
            RenderMaterial = ColorParams.GetRenderMaterial("Nesting.FixedReconstruction");
        } else {
            if(this is Stabilizer) {
                var stab = this as Stabilizer;
                RenderMaterial = ColorParams.GetRenderMaterial("Nesting.Stabilizer");
                IlluminationColorFreeformingAllowedAdd = System.Drawing.Color.FromArgb(0, 0, 0, 0); // Override Illumination Highlight for stabs              

                // Invalid stabilizers are drawn red. The distance marker later checks for this
                // exact color.
                if (stab.IsInvalidStabilizer)
                    stab.SetColorDiffuseAndSpecular(System.Drawing.Color.Red);
            } else { //RecoObj

                IlluminationColorFreeformingAllowedAdd = System.Drawing.Color.FromArgb(0, 0, 0, 0); // Override Illumination Highlight for reconstructions
                if (String.IsNullOrEmpty(_NestingDataImportType))
                {
                    RenderMaterial = ColorParams.GetRenderMaterial("Nesting.Reconstruction");
                }
                else
                {
                    if (String.IsNullOrEmpty(_NestingDataImportWarningString))
                    {
                        RenderMaterial = ColorParams.GetRenderMaterial("Nesting.ReconstructionImported");
                    }
                    else
                    {
                        RenderMaterial = ColorParams.GetRenderMaterial("Nesting.ReconstructionImportedWithWarning");
                    }
                }
            }

            if (IsPositionFixed)
            {
                //overriding colors for fixing -> should be last but before collider
                ColorDiffuse = System.Drawing.Color.PaleVioletRed;
            }
            else
            {
                //Nesting positioning helper
                if (Nesting != null && Nesting.NestingGUIMode == NestingGUIMode.DefineHolderClampOpenAreaDefinitionOnReconstructions && Nesting.NestingClampHolderOpenAreaDefinitionAllowed)
                {
                    // In the holder-clamp definition mode, this replaces the import-based
                    // material, showing whether the open-area definition is used on this
                    // reconstruction.
                    if (HolderClampOpenAreaDefinitionUsedInReconstruction)
                    {
                        RenderMaterial = ColorParams.GetRenderMaterial("Nesting.ReconstructionHolderClampOpenAreaDefinitionUsedInReconstructionEnabled");
                    }
                    else
                    {
                        RenderMaterial = ColorParams.GetRenderMaterial("Nesting.ReconstructionHolderClampOpenAreaDefinitionUsedInReconstructionDisabled");
                    }
                }
            }
        }

        // SUPER HIGH PRIORITY: cnc
        if (IsInCNCFile == true)
        {
            // The CNC state is applied last among the object's own colors, so it wins over fixed,
            // import and holder-clamp colors. Any listed problem selects the problem material.
            if (CNCFileInformationProblems != null && CNCFileInformationProblems.Count > 0)
            {
                RenderMaterial = ColorParams.GetRenderMaterial("Nesting.ReconstructionWithCNCProblems");
            }
            else
            {
                RenderMaterial = ColorParams.GetRenderMaterial("Nesting.ReconstructionInCNCFile");
            }
            // IMPORTANT - don't change IsVisible || //makes the Selection of next objects hard
            // don't change this to Interactable, because the user needs to see the shape to distinguish wrongly nested objects
        }

        // The stabilizer and the supports are recolored after this object, and the marker is
        // updated last, because it reads this object's final ColorDiffuse and RenderMaterial.
        if (Stabilizer != null)
        {
            Stabilizer.UpdateNestingColors();
        }

        foreach(var supporter in Supports){
            supporter.UpdateNestingColors();
        }

        UpdateNestingColorsForDistanceMarker();

        // When the nesting display is not allowed, a visible object is hidden. Objects that are
        // already hidden are not touched.
        if (Nesting != null && Nesting.NestingDisplayAllowed == false && Visible) {
            Visible = false;
        }
    }

    /// <summary>
    /// The marker copies the reconstruction's material when the setting asks for it, or when the
    /// object is in a CNC file or fixed. It also copies it when the diffuse color is one of the
    /// exact override colors, PaleVioletRed or Red. In all other cases it gets the collider
    /// material.
    /// </summary>
    public void UpdateNestingColorsForDistanceMarker() {
        if (m_DistanceMarker != null) { 
            System.Drawing.Color recoColor = ColorDiffuse;

            if (ApplicationSettings.NestingAlwaysShowDistanceMarkersWithReconstructionColor ||
                IsInCNCFile == true || 
                IsPositionFixed == true || 
                recoColor == System.Drawing.Color.PaleVioletRed  ||
                recoColor == System.Drawing.Color.Red 
                )
            {
                m_DistanceMarker.RenderMaterial = RenderMaterial;
            } else {
                m_DistanceMarker.RenderMaterial = ColorParams.GetRenderMaterial("Nesting.ReconstructionCollider");
            }
        }
    }
    #endregion

    /// <summary>
    /// Gets the value of the specified NestingParam. If the parameter does not exist
    /// in the current nesting it returns the default value.
    /// </summary>
    public virtual double GetNestingParameterOrDefault(NestingParam p) {
        // Without a Nesting, the call is reported through ErrorReporting and returns NaN. Callers
        // here treat NaN as "not set".
        if(Nesting != null)
        {
            double res = Nesting.GetNestingParameterOrDefault(p);
            // Only the material-space value and its two slider bounds are affected, and only for
            // gingiva designs. Every other parameter is returned as the nesting gives it.
            if (p == NestingParam.MaterialEmptySpace || p == NestingParam.MaterialEmptySpaceMinSlider || p == NestingParam.MaterialEmptySpaceMaxSlider)
            {
                if (HasVirtualGingivaDesign)
                {
                    // TreatmentPlanningParameterContainer->Nesting_Restauration_Minimum_Abstand_MM_Min/_Max use 0.5 in NestingParameters for full mouth for economy reason, but the scanned model has no gingiva so in this case the default should be 0.1 / 0.5
                    // The cleanest of all solution would be a new packet entry, but yesterday didn't contain enough time to upgrade the packets, also the async loading of this packet is not completed/tested.
                    // For this reason, we introduced new nesting parameters and override the defaults.
                    // the new nesting parameter values are only used if the reconstruction has gingiva
                    double mesialDistalMinSlider = Nesting.GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceMinSliderIfVirtualGingivaExists);
                    double mesialDistalMaxSlider = Nesting.GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceMaxSliderIfVirtualGingivaExists);

                    // The result is clamped into the gingiva-specific range, and NaN leaves that
                    // side open. For example, 0.5 with a range of 0.1 to 0.3 gives 0.3, and 0.05
                    // gives 0.1.
                    if (!double.IsNaN(mesialDistalMinSlider) && res < mesialDistalMinSlider)
                    {
                        res = mesialDistalMinSlider;
                    }

                    if (!double.IsNaN(mesialDistalMaxSlider) && res > mesialDistalMaxSlider)
                    {
                        res = mesialDistalMaxSlider;
                    }
                }
            }
            return res;
        }

        //Auch beim laden von NT wenn geladen ist (OK)
        DentalConfig.ErrorReporting.HandleException(new Exception("Nesting.Reconstruction.GetNestingParameterOrDefault had bad timing for this="+ToString()), true);

        return double.NaN;
    }

    /// <summary>
    /// Mostly used by Reconstruction's derived classes
    /// </summary>
    public virtual void InitializeDefaults()
    {
        // Load matrices are written only when they are absent, so matrices already stored in the
        // mesh data survive a reinitialization. Sub-objects use indexed keys. An object without a
        // sub-object count uses the single key with no suffix.
        Matrix4 matrixToWorld = this.MatrixToWorld;
        var count = GetMeshData_Int("SubObject_Count").GetValueOrDefault(0);
        if (count > 0)
        {
            for (var i = 0; i < count; ++i)
            {
                if (GetMeshData_Matrix4("SubObject_LoadNestingMatrix_" + i) == null)
                {
                    SetMeshData_Matrix4("SubObject_LoadNestingMatrix_" + i, matrixToWorld);
                }
            }
        }
        else
        {
            if (GetMeshData_Matrix4("SubObject_LoadNestingMatrix") == null)
            {
                SetMeshData_Matrix4("SubObject_LoadNestingMatrix", matrixToWorld);
            }
        }
        // Parameter defaults are set before the name and colors are updated, so the first coloring
        // already sees them.
        InitializeDefaultsFromNestingParametersThatDependOnMaterialDescriptor();

        // Initialize!
        UpdateNameShort();
        UpdateNestingColors();

        // Always Flat Shading
        FlatShadingOnly = DentalData.Config.ApplicationSettings.NestingReconstructionsAlwaysFlatShading;
        FlatShadingOnlyParameter = DentalData.Config.ApplicationSettings.NestingReconstructionsAlwaysFlatShadingParameter;
        FlatShadingOnlyParameterDisabledDuringDeformableMode = false;

        // Stabilizers skip the scale reset and the sub-object part extraction.
        if (!(this is Stabilizer))
        {
            __ScaleFactorCurrentlySetValueWithoutScaling(1);

            Reco_ExtractSubObjectParts(true);
        }

        IsConfidentialSetActivateByInputDataIfRequired();

        // Event registration runs last, after all defaults and colors are in place.
        ReconstructionRegisterEvents(true);
    }

    /// <summary>
    /// Forces the material empty space back to the nesting defaults, passing false. Derived types
    /// can override this to change what depends on the material descriptor.
    /// </summary>
    public virtual void InitializeDefaultsFromNestingParametersThatDependOnMaterialDescriptor()
    {
        ForceMaterialEmptySpaceToDefaults(false);
    }

}
