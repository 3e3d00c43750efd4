/*
 * Builds the right-click menu for a nestable reconstruction, sets its render colors and freeform
 * permission from the nesting state, and initializes a newly loaded object. The menu builder adds
 * entries in sections: import information, a surface-visualization reset, details about the
 * sub-part nearest the clicked point, and controls for the empty space left around the object. A
 * menu slider writes its value back through a handler that reapplies the material space and
 * refreshes the supports. UpdateNestingColors calls UpdateFreeformFlag first and then sets colors
 * for supports, the stabilizer and the distance marker. InitializeDefaults stores the load
 * matrices that NestingMatrixWithoutMatrixToWorld later reads, then sets up colors, shading, parts
 * and events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using DentalGUIHelper;
using DentalHelperLib;
using DentalConfig;
using DentalBaseDotNet;
using DentalData;

namespace DentalNesting{
    public partial class Reconstruction : ViewerObject
    {
        #region Nesting Manipulation Basics

        /// <summary>
        /// Appends menu entries in a fixed section order, so the order of the code is the order of
        /// the menu. Each section checks its own conditions and is skipped on its own, so any
        /// subset of entries can appear, including none.
        /// </summary>
        public virtual void Reconstruction_GetContextMenuStripContentEvent(ToolStripItemCollection objectItem, ObjectPartInfo objPart) 
        { 
            // With no target collection there is nowhere to add entries, so nothing else runs.
            if (objectItem == null) return;

            //-------------------------------------------------------------------------------------
            if (!string.IsNullOrEmpty(_NestingDataImportType)) {
                // The label joins a translated prefix with the import type string. Clicking it
                // opens the detail dialog built by ShowDataImportInfo_Click.
                ToolStripMenuItem info = new ToolStripMenuItem(ConfigBase.Translation["NestingDataImportTypeContextMenu"] + " " + _NestingDataImportType);
                info.Tag = this;
                info.Image = ConfigBase.Icon.GetBitmap("NestingDataImportTypeContextMenu");
                info.ImageScaling = ToolStripItemImageScaling.None;
                info.Click += new EventHandler(ShowDataImportInfo_Click);

                // Red text marks a warning recorded during import. The same warning text appears
                // in the dialog opened by this entry.
                if (!string.IsNullOrEmpty(_NestingDataImportWarningString)) {
                    info.ForeColor = Color.Red;
                }
                objectItem.Add(info);
            }

            //-------------------------------------------------------------------------------------
            if (Nesting != null && Nesting.SurfaceVisualizationMode != SurfaceVisualizationMode.NoVisualization) {
                ToolStripMenuItem info = new ToolStripMenuItem(ConfigBase.Translation["Nesting.SurfaceVisualizationModeContextMenu"]);
                info.Tag = this;
                info.Click += delegate(object sender, EventArgs args) {
                    UpdateSurfaceVisualizationModeIfNeeded(true);
                };
                info.Font = SolverenToolStripRenderer.DefaultMenuItemFontHeadlineBold;
                objectItem.Add(info);
            }

            //-------------------------------------------------------------------------------------
            if (m_Parts != null && m_Parts.Count > 0) {
                // The clicked point (objPart.LocationGlobal) is matched to the nearest part in
                // global coordinates. If objPart is null or no part is found, the info submenu is
                // skipped, but the visualize toggle below is still considered.
                var p = objPart != null ? GetNearestPartGlobalCS(objPart.LocationGlobal, false, false) : null;
                if (p != null) {
                    ToolStripMenuItem subpartInfo = new ToolStripMenuItem("Nesting.SubObjectInfo");

                    // The cast requires the nearest item to be a Part; any other type would throw
                    // here.
                    Part part = (Part)p;
                    if (part.name != null) {
                        subpartInfo.DropDownItems.Add(new ToolStripLabel(part.name));
                    }
                    // The type string is shown only when it differs from the name, so the same
                    // text is not listed twice.
                    if (part.typeString != null && !string.Equals(part.typeString, part.name)) {
                        subpartInfo.DropDownItems.Add(new ToolStripLabel(part.typeString));
                    }
                    if (part.projectName != null) {
                        subpartInfo.DropDownItems.Add(new ToolStripLabel(part.projectName));
                    }
                    if (part.projectDir != null) {
                        subpartInfo.DropDownItems.Add(new ToolStripLabel(part.projectDir));
                    }
                    if (part.surfaceType != SurfaceType.NONE) {
                        subpartInfo.DropDownItems.Add(new ToolStripLabel("ST:" + part.surfaceType.ToString()));
                    }
                    // If no build string is stored, the label shows "Unknown", so this label is
                    // always added and the submenu is never empty.
                    string mergePartsEngineBuild = MergePartsEngineBuild;
                    if (string.IsNullOrEmpty(mergePartsEngineBuild)) {
                        mergePartsEngineBuild = "Unknown";
                    }
                    {
                        var l = new ToolStripLabel(ConfigBase.Translation["NestingMergePartEngineBuildLabel"] + "" + mergePartsEngineBuild);
                        subpartInfo.DropDownItems.Add(l);
                    }
                    {
                        Part part_ = part;
                        var reconstruction = this;

                        // Per-part mesh data keys end in the part's SubObjectID. For ID 3 the
                        // patient key is "SubObject_PatientName_3".
                        reconstruction.GetMeshData_String("SubObject_PracticeName_" + part_.SubObjectID.ToString());
                        reconstruction.GetMeshData_String("SubObject_PracticeId_" + part_.SubObjectID.ToString());
                        reconstruction.GetMeshData_String("SubObject_PatientId_" + part_.SubObjectID.ToString());
                        string data_Patient0 = reconstruction.GetMeshData_String("SubObject_PatientName_" + part_.SubObjectID.ToString());
                        string data_Patient1 = reconstruction.GetMeshData_String("SubObject_PatientNameFirst_" + part_.SubObjectID.ToString());
                        // The first value comes first, and the second is appended after ", " only
                        // when it is non-empty and different. With values A and B the result is
                        // "A, B". With only B it is ", B". With only A it is "A".
                        string patient = ((data_Patient0 == null) ? "" : data_Patient0);
                        if (data_Patient1 != null && data_Patient1 != "" && data_Patient1 != patient) {
                            patient = patient + ", " + data_Patient1;
                        }

                        reconstruction.GetMeshData_String("SubObject_TechnicianId_" + part_.SubObjectID.ToString());
                        string data_Technician0 = reconstruction.GetMeshData_String("SubObject_TechnicianName_" + part_.SubObjectID.ToString());
                        string data_Technician1 = reconstruction.GetMeshData_String("SubObject_TechnicianNameFirst_" + part_.SubObjectID.ToString());
                        // The technician text is combined by the same rule as the patient text
                        // above.
                        string technician = ((data_Technician0 == null) ? "" : data_Technician0);
                        if (data_Technician1 != null && data_Technician1 != "" && data_Technician1 != technician) {
                            technician = technician + ", " + data_Technician1;
                        }

                        // An empty combined string means neither value was stored, and the label
                        // is left out.
                        if (!string.IsNullOrEmpty(patient)) {
                            var pName = new ToolStripLabel(ConfigBase.Translation.StringFormat("Nesting.PatientNameContextMenu", patient));
                            subpartInfo.DropDownItems.Add(pName);
                        }
                        if (!string.IsNullOrEmpty(technician)) {
                            var pName = new ToolStripLabel(ConfigBase.Translation.StringFormat("Nesting.TechnicianNameContextMenu", technician));
                            subpartInfo.DropDownItems.Add(pName);
                        }
                    }
                    {
                        // Both import values are read by this part's SubObjectID.
                        string importTypeString = GetMeshData_String("SubObject_ConstructionInfoImport_" + part.SubObjectID.ToString());
                        string importSTLFile = GetMeshData_String("SubObject_ConstructionInfoImportSTLFile_" + part.SubObjectID.ToString());

                        // One non-blank value is enough to add the label. Both values are passed
                        // to the format string even if one of them is blank.
                        if (!string.IsNullOrWhiteSpace(importTypeString) || !string.IsNullOrWhiteSpace(importSTLFile)) {
                            var ttt = new ToolStripLabel(ConfigBase.Translation.StringFormat("Nesting.ConstructionInfoImportContextMenu", importTypeString, importSTLFile));
                            subpartInfo.DropDownItems.Add(ttt);
                        }
                    }
                    // NaN and values of zero or less count as unset and are not shown. The value
                    // is displayed in millimetres with one decimal.
                    if (!Double.IsNaN(m_BlockMinmumDistance) && m_BlockMinmumDistance > 0) {
                        var ttt = new ToolStripLabel($"{ConfigBase.Translation["Nesting.MaterialEmptySpace"]}: {UserInputFloat.ToString(m_BlockMinmumDistance, 1)}mm");
                        subpartInfo.DropDownItems.Add(ttt);
                    }
                    if (!Double.IsNaN(m_ReconstructionMinimumDistance) && m_ReconstructionMinimumDistance > 0) {
                        // The reconstruction-specific distance is listed only if it differs from
                        // the block distance, or if the block distance is NaN. For example, block
                        // 1.0 and reconstruction 1.0 give only the first line, while 1.0 and 1.5
                        // give both.
                        if (Double.IsNaN(m_BlockMinmumDistance) || m_BlockMinmumDistance != m_ReconstructionMinimumDistance) {
                            var ttt = new ToolStripLabel($"{ConfigBase.Translation["Nesting.MaterialEmptySpace"]}: {UserInputFloat.ToString(m_ReconstructionMinimumDistance, 1)}mm ({ConfigBase.Translation["NestedReconstructions"]}) ");
                            subpartInfo.DropDownItems.Add(ttt);
                        }
                    }
                    if (!Double.IsNaN(m_BlockMaterialSpaceAngle) && m_BlockMaterialSpaceAngle > 0) {
                        // The angle is shown in degrees with one decimal, and only when it is a
                        // positive number.
                        var ttt = new ToolStripLabel($"{ConfigBase.Translation["Nesting.MaterialEmptySpaceAngle"]}: {UserInputFloat.ToString(m_BlockMaterialSpaceAngle, 1)}°");
                        subpartInfo.DropDownItems.Add(ttt);
                    }
                    {
                        // We need to special case, because this is a Reconstruction, not a MaterialBlock

                        // Read from this specific part
                        string materialNameCAD = GetMeshData_String("SubObject_MaterialNameCAD_" + part.SubObjectID.ToString());
                        // The display name is read with the same SubObjectID suffix as the short
                        // name.
                        string materialNameCADForDisplay = GetMeshData_String("SubObject_MaterialNameCADForDisplay_" + part.SubObjectID.ToString());

                        // If we dont have any material data in the current part, try to read from a different part in the Project
                        if (String.IsNullOrWhiteSpace(materialNameCAD) && String.IsNullOrWhiteSpace(materialNameCADForDisplay)) {
                            // The fallback takes the first project-file material whose display
                            // name is non-blank, and copies both its short name and its display
                            // name. If no entry qualifies, both values stay blank and no material
                            // label is added.
                            if (_ConstructionMaterialTypesFromProjectFile != null && _ConstructionMaterialTypesFromProjectFile.Count > 0) {
                                foreach (ConstructionMaterial cm in _ConstructionMaterialTypesFromProjectFile) {
                                    if (!string.IsNullOrWhiteSpace(cm.MaterialDisplayName)) {
                                        materialNameCAD = cm.MaterialShort;
                                        materialNameCADForDisplay = cm.MaterialDisplayName;
                                        break;
                                    }
                                }
                            }
                        }

                        // When both names exist and differ, the display name comes first with the
                        // short name in parentheses: short "X" and display "Y" give "Y (X)".
                        // Otherwise whichever name exists is used.
                        string constructionMaterialName = "";
                        if (!String.IsNullOrWhiteSpace(materialNameCAD)) {
                            if (!String.IsNullOrWhiteSpace(materialNameCADForDisplay) && !String.Equals(materialNameCAD, materialNameCADForDisplay)) {
                                constructionMaterialName = materialNameCADForDisplay + " (" + materialNameCAD + ")";
                            } else {
                                constructionMaterialName = materialNameCAD;
                            }
                        } else {
                            constructionMaterialName = materialNameCADForDisplay;
                        }

                        if (!String.IsNullOrWhiteSpace(constructionMaterialName)) {
                            // Zero or one project material gives a plain label. More than one
                            // gives a menu item ending in "..." whose dropdown lists every project
                            // material, each formatted by the same rule.
                            if (_ConstructionMaterialTypesFromProjectFile == null || _ConstructionMaterialTypesFromProjectFile.Count <= 1) {
                                var ttt = new ToolStripLabel($"{ConfigBase.Translation["Nesting.RecoCADMaterialName"]}: {constructionMaterialName}") { ToolTipText = ConfigBase.Translation["Nesting.RecoCADMaterialName.ToolTip"] };
                                subpartInfo.DropDownItems.Add(ttt);
                            } else {
                                var ttt = new ToolStripMenuItem($"{ConfigBase.Translation["Nesting.RecoCADMaterialName"]}: {constructionMaterialName} ...") { ToolTipText = ConfigBase.Translation["Nesting.RecoCADMaterialName.ToolTip"] };
                                foreach (ConstructionMaterial cm in _ConstructionMaterialTypesFromProjectFile) {
                                    // The variable is reset for each material, so an entry that is
                                    // blank in both fields does not inherit the previous entry's
                                    // text and is skipped.
                                    constructionMaterialName = "";
                                    if (!string.IsNullOrWhiteSpace(cm.MaterialShort)) {
                                        if (!string.IsNullOrWhiteSpace(cm.MaterialDisplayName) && !String.Equals(cm.MaterialShort, cm.MaterialDisplayName)) {
                                            constructionMaterialName = cm.MaterialDisplayName + " (" + cm.MaterialShort + ")";
                                        } else {
                                            constructionMaterialName = cm.MaterialShort;
                                        }
                                    } else {
                                        constructionMaterialName = cm.MaterialDisplayName;
                                    }
                                    if (!String.IsNullOrWhiteSpace(constructionMaterialName)) {
                                        var tttt = new ToolStripLabel($"{ConfigBase.Translation["Nesting.RecoCADMaterialName"]}: {constructionMaterialName}") { ToolTipText = ConfigBase.Translation["Nesting.RecoCADMaterialName.ToolTip"] };
                                        ttt.DropDownItems.Add(tttt);
                                    }
                                }
                                subpartInfo.DropDownItems.Add(ttt);
                            }
                        }
                    }
                    objectItem.Add(subpartInfo);
                }
                {
                    // The button's checked state starts from VisualizeParts. Each state change
                    // flips the property instead of reading Checked, so both stay in step only
                    // while nothing else changes VisualizeParts.
                    ToolStripButton visualize = new ToolStripButton(ConfigBase.Translation["Nesting.SubObjectVisualize"]);
                    visualize.CheckOnClick = true;
                    visualize.Checked = VisualizeParts;
                    visualize.CheckStateChanged += delegate (object sender, EventArgs args) {
                        VisualizeParts = !VisualizeParts;
                    };
                    // The button is created in every case, but it reaches the menu only when
                    // internal commands or CAM output visualization are enabled in the settings.
                    if (Config.ApplicationSettings.ActivateInternalUnsupportedCommands || Config.ApplicationSettings.NestingVisualizeCAMOutput) {
                        objectItem.Add(visualize);
                    }
                }
            }

            //-------------------------------------------------------------------------------------
            if (Config.ApplicationSettings.NestingShowHasVirtualGingivaFlagInContextMenu && HasVirtualGingivaDesign) {
                // This label is informational only and is tagged "DescriptionText", like the
                // distance text further down.
                var ttt = new ToolStripLabel(ConfigBase.Translation["Nesting.ReconstructionHasGingivaInfo"]);
                ttt.ToolTipText = ConfigBase.Translation["Nesting.ReconstructionHasGingivaInfo.ToolTip"];
                ttt.Tag = "DescriptionText";
                objectItem.Add(ttt);
            }

            //-------------------------------------------------------------------------------------
            if (Nesting != null && Nesting.MaterialBlock != null && Nesting.MaterialBlock.TriangleCount > 0) {

                // The material space controls need a material block with at least one triangle,
                // and they apply only to objects already added to the nesting.
                if (IsAddedToNesting) {

                    // The slider range comes from the nesting parameters. With a virtual gingiva
                    // design, each bound is replaced by its gingiva-specific value when that value
                    // is a positive number.
                    double materialEmptySpaceMin = GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceMinSlider);
                    double materialEmptySpaceMax = GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceMaxSlider);

                    if (HasVirtualGingivaDesign) {
                        double mm = GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceMinSliderIfVirtualGingivaExists);
                        if (!double.IsNaN(mm) && mm > 0) {
                            materialEmptySpaceMin = mm;
                        }
                        double xx = GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceMaxSliderIfVirtualGingivaExists);
                        if (!double.IsNaN(xx) && xx > 0) {
                            materialEmptySpaceMax = xx;
                        }
                    }

                    // Records whether a slider was placed, so the text fallback below knows
                    // whether it is needed.
                    bool slideradded = false;

                    //----------------------------------------------------
                    if (Config.ApplicationSettings.NestingShowMaterialSpacePerReconstructionInContextMenuAsSlider &&
                        !Double.IsNaN(m_BlockMinmumDistance) && m_BlockMinmumDistance > 0 &&
                        (GetType() == typeof(Reconstruction) || GetType() == typeof(Stabilizer) || GetType() == typeof(FixedReconstructions))) {
                        // The range must be wider than the configured threshold. For example, min
                        // 0.5 and max 3.0 give a width of 2.5, which must exceed the setting.
                        if (materialEmptySpaceMax - materialEmptySpaceMin > Config.ApplicationSettings.NestingShowRemoveMaterialPanelButOnlyIfMaxMinusMinIsAtLeast) {
                            var _contextMenu_BlockMinimumDistanceSlider = new ValueSliderForWindowsFormsToolStrip();
                            _contextMenu_BlockMinimumDistanceSlider.Description = ConfigBase.Translation["Nesting.MaterialEmptySpace"];
                            _contextMenu_BlockMinimumDistanceSlider.ToolTipText = ConfigBase.Translation.StringFormat("Nesting.PerReconstructionMaterialEmptySpaceToolTip", Math.Round(BlockMinmumDistance, 2));
                            _contextMenu_BlockMinimumDistanceSlider.Unit = "mm";
                            _contextMenu_BlockMinimumDistanceSlider.DefaultValue = BlockMinmumDistance;
                            _contextMenu_BlockMinimumDistanceSlider.MinWidth = 250;
                            _contextMenu_BlockMinimumDistanceSlider.Width = 250;
                            _contextMenu_BlockMinimumDistanceSlider.Decimals = 1;
                            _contextMenu_BlockMinimumDistanceSlider.ConfigureSlider(materialEmptySpaceMin, materialEmptySpaceMax, BlockMinmumDistance);
                            // The slider is read-only for objects in a CNC file, for fixed
                            // reconstructions and in production mode. Only otherwise is
                            // ValueChanged attached, so a disabled slider cannot change the
                            // distance.
                            if (IsInCNCFile.GetValueOrDefault(false) || this is FixedReconstructions || Nesting.NestingGUIMode == NestingGUIMode.Production) {
                                _contextMenu_BlockMinimumDistanceSlider.IsEnabled = false;
                            } else {
                                _contextMenu_BlockMinimumDistanceSlider.ValueChanged += _contextMenu_BlockMinimumDistanceSlider_ValueChanged;
                            }
                            slideradded = true;
                            objectItem.Add(_contextMenu_BlockMinimumDistanceSlider);
                        }
                    }
                    //----------------------------------------------------
                    if (!slideradded || BlockMinmumDistance < materialEmptySpaceMin || BlockMinmumDistance > materialEmptySpaceMax) {
                        if (Config.ApplicationSettings.NestingShowMaterialSpacePerReconstructionInContextMenuAsText) {
                            // Without slider, just text
                            // Show it only if outside of the expected range
                            var _BlockMinimumDistanceText = new ToolStripLabel();
                            _BlockMinimumDistanceText.Tag = "DescriptionText";
                            _BlockMinimumDistanceText.Text = $"{ConfigBase.Translation["Nesting.MaterialEmptySpace"]}: {BlockMinmumDistance.ToString()}";
                            // An out-of-range value is shown in red. For example, min 0.5, max 3.0
                            // and distance 4.0 give red text.
                            if (BlockMinmumDistance < materialEmptySpaceMin || BlockMinmumDistance > materialEmptySpaceMax) {
                                _BlockMinimumDistanceText.ForeColor = Color.Red;
                            }
                            objectItem.Add(_BlockMinimumDistanceText);
                        }
                    }


                    //----------------------------------------------------
                    if (Nesting.NestingClampHolderOpenAreaDefinitionAllowed && GetType() == typeof(Reconstruction)) {
                        List<ToolStripItem> classOpenArea = this.HolderClampOpenArea_ContextMenuCreateEntries(null);
                        if (classOpenArea != null && classOpenArea.Count > 0) {
                            foreach (ToolStripItem item in classOpenArea) {
                                objectItem.Add(item);
                            }
                        }
                    }

                }
            }

        }

        /// <summary>
        /// Applies a slider value. Null, NaN and non-positive values are ignored. The current angle
        /// is kept, the supports of this object are queued for an update, pending support updates
        /// are forced to run, and the scene is redrawn at once.
        /// </summary>
        private void _contextMenu_BlockMinimumDistanceSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e) {
            if (e != null && e.NewValue.HasValue && !Double.IsNaN(e.NewValue.Value) && e.NewValue.Value > 0) {
                SetMaterialEmptySpace(e.NewValue.Value, m_BlockMaterialSpaceAngle);
                Nesting.UpdateSupportsEnqueue(this, false);
                Nesting.UpdateSupportPendingASAP(false); // This forces execution directly when updates were already stopped!
                Scene.EnforceDrawNow();
            }
        }

        public void ShowDataImportInfo_Click(object sender, EventArgs e) {
            // The dialog text is the import type line, then the optional info block, then the
            // optional warning block, with each block separated by blank lines.
            string info = ConfigBase.Translation["NestingDataImportTypeContextMenu"] + " " + _NestingDataImportType + Environment.NewLine;
            if (!string.IsNullOrEmpty(_NestingDataImportInfo)) {
                info = info + Environment.NewLine + _NestingDataImportInfo + Environment.NewLine;
            }

            bool isWarning = false;
            if (!string.IsNullOrEmpty(_NestingDataImportWarningString)) {
                isWarning = true;
                info = info + Environment.NewLine + ConfigBase.Translation["NestingDataImportWarningContextMenu"] + " " + Environment.NewLine + _NestingDataImportWarningString;
            }

            // The Error icon is used whenever a warning string exists; otherwise the Information
            // icon is shown.
            SolverenMessageBox.Show(info, "Nesting", MessageBoxButton.OK, isWarning ? MessageBoxImage.Error : MessageBoxImage.Information);
        }


        /// <summary>
        /// Creates an empty Reconstruction
        /// </summary>
        public Reconstruction(Nesting nesting) : this(nesting, null) { 
            // The chained constructor runs first with null as its second argument, and the
            // defaults are applied after it.
            InitializeDefaults();
        }
        //___________________________________________________________________________________________________________________________________________

        /// <summary>
        /// Switches freeforming on and off depending on the nesting GUI mode.
        /// </summary>
        public virtual void UpdateFreeformFlag() {
            // Nothing changes for a temporary hidden nesting. In ArrangeObjects mode freeforming
            // is allowed unless the object is a fixed reconstruction or has a fixed position; in
            // every other mode it is switched off.
            if (Nesting.IsTemporaryHiddenNesting == false) {
                if (Nesting.NestingGUIMode == NestingGUIMode.ArrangeObjects) {
                    FreeformingAllowed = !(this is FixedReconstructions) && !IsPositionFixed;

                    // On a 4-axis machine with limited movement, an object whose part axes are not
                    // aligned with the machine Z axis gets a yellow ambient and specular material
                    // for the freeforming state. In all other cases that material is cleared.
                    if (FreeformingAllowed && Nesting.Limit4AxisMachineMovement && Nesting.Is4AxisMachine && !FreeRotationPossibleOn4AxisMachines) {
                        var mat = RenderMaterial;
                        mat.ColorAmbient = Color.Yellow;
                        mat.ColorSpecular = Color.Yellow;
                        RenderMaterial_FreeformingAllowed = mat;
                    } else {
                        if (RenderMaterial_FreeformingAllowed != null) {
                            RenderMaterial_FreeformingAllowed = null; 
                        }
                    }
                } else {
                    FreeformingAllowed = false;
                }
            }
        }

        /// <summary>
        /// Returns true when no axes are found, or when every milling axis has a dot product of at
        /// least 0.9999 with the machine Z axis. One axis at 0.98, for example, makes the result
        /// false.
        /// </summary>
        public bool FreeRotationPossibleOn4AxisMachines {
            get {
                var lst = FindMillingAxesOfSubParts(false);
                if (lst == null) { return true; }
                bool res = false;
                foreach (var item in lst) {
                    if (item.Dot(Nesting.MachineAxisZ) < 0.9999) {
                        res = true;
                        break;
                    }
                }
                return !res;
            }
        }

        /// <summary>
        /// Returns the first per-part load matrix that is stored, finite and non-zero. A missing
        /// matrix becomes Zero and is skipped. If no part qualifies, the identity matrix is
        /// returned.
        /// </summary>
        public Matrix4 NestingMatrixWithoutMatrixToWorld {
            get {
                foreach (var part in PartsInGlobalCS) {
                    var m = GetMeshData_Matrix4("SubObject_LoadNestingMatrix_" + part.SubObjectID.ToString()) ?? Matrix4.Zero;
                    if (m.isNaN_Or_Infinity == false && m.isZero == false) { return m; }
                }
                return Matrix4.Identity;
            }
        }
        /// <summary>
        /// The stored load matrix is multiplied by the current MatrixToWorld, with the load matrix
        /// on the left.
        /// </summary>
        public Matrix4 NestingMatrix {
            get { 
                // The nesting operation will add up our original position with the transformation given by the algorithm. 
                return NestingMatrixWithoutMatrixToWorld * MatrixToWorld; 
            } 
        }

        /// <summary>
        /// Material blocks and their border dummies are never recolored here. UpdateFreeformFlag
        /// runs first so the freeform state is current before colors are chosen. Later assignments
        /// override earlier ones: the type-based material, then the fixed-position or open-area
        /// choice, then the CNC-file material.
        /// </summary>
        public virtual void UpdateNestingColors() {

            if (this is MaterialBlock || this is MaterialBlockBorderDummy || this is MaterialBlockBorderDummyTop) {
                return;
            }

            UpdateFreeformFlag();

            if (this is FixedReconstructions) {
                // A reconstruction without any freeforming options at all
                RenderMaterial = Config.ColorParams.GetRenderMaterial("Nesting.FixedReconstruction");
            } else {
                if (this is Stabilizer) {
                    Stabilizer t = this as Stabilizer;
                    RenderMaterial = Config.ColorParams.GetRenderMaterial("Nesting.Stabilizer");
                    // A fully transparent black adds no extra illumination color.
                    IlluminationColorFreeformingAllowedAdd = Color.FromArgb(0, 0, 0, 0);
                    if (t.IsInvalidStabilizer) {
                        t.SetColorDiffuseAndSpecular(Color.Red);
                    }
                } else {
                    IlluminationColorFreeformingAllowedAdd = Color.FromArgb(0, 0, 0, 0);
                    // The material depends on the import state: not imported, imported without a
                    // warning, or imported with a warning.
                    if (string.IsNullOrEmpty(_NestingDataImportType)) {
                        RenderMaterial = Config.ColorParams.GetRenderMaterial("Nesting.Reconstruction");
                    } else if (string.IsNullOrEmpty(_NestingDataImportWarningString)) {
                        RenderMaterial = Config.ColorParams.GetRenderMaterial("Nesting.ReconstructionImported");
                    } else {
                        RenderMaterial = Config.ColorParams.GetRenderMaterial("Nesting.ReconstructionImportedWithWarning");
                    }
                }

                if (IsPositionFixed) {
                    // This diffuse color is also checked by UpdateNestingColorsForDistanceMarker,
                    // which then gives the marker the reconstruction's material.
                    ColorDiffuse = Color.PaleVioletRed;                               // "Holder"
                } else if (Nesting != null && Nesting.NestingGUIMode == NestingGUIMode.DefineHolderClampOpenAreaDefinitionOnReconstructions && Nesting.NestingClampHolderOpenAreaDefinitionAllowed) {
                    if (HolderClampOpenAreaDefinitionUsedInReconstruction) {
                        RenderMaterial = Config.ColorParams.GetRenderMaterial("Nesting.ReconstructionHolderClampOpenAreaDefinitionUsedInReconstructionEnabled");
                    } else {
                        RenderMaterial = Config.ColorParams.GetRenderMaterial("Nesting.ReconstructionHolderClampOpenAreaDefinitionUsedInReconstructionDisabled");
                    }
                }
            }
            // The CNC-file check runs last, so it overrides every earlier material choice. Any
            // recorded CNC problems select the problem material.
            if (IsInCNCFile.GetValueOrDefault(false)) {
                if (CNCFileInformationProblems != null && CNCFileInformationProblems.Count > 0) {
                    RenderMaterial = Config.ColorParams.GetRenderMaterial("Nesting.ReconstructionWithCNCProblems");
                } else {
                    RenderMaterial = Config.ColorParams.GetRenderMaterial("Nesting.ReconstructionInCNCFile");
                }
            }

            // The stabilizer and each support recolor themselves after this object's material is
            // final.
            if (Stabilizer != null) {
                Stabilizer.UpdateNestingColors();
            }
            foreach (Support i in Supports) {
                i.UpdateNestingColors();
            }

            UpdateNestingColorsForDistanceMarker();

            // Hiding happens only when display is not allowed; this method never sets Visible back
            // to true.
            if (!Nesting.NestingDisplayAllowed) {
                if (Visible) {
                    Visible = false;
                }
            }
        }

        /// <summary>
        /// The marker takes the reconstruction's material when the setting demands it, when the
        /// object is in a CNC file or has a fixed position, or when its diffuse color is
        /// PaleVioletRed or Red. Otherwise the marker gets the collider material. It must run after
        /// ColorDiffuse is final.
        /// </summary>
        public void UpdateNestingColorsForDistanceMarker() {
            if (m_DistanceMarker != null) {
                Color cd = ColorDiffuse;
                if (Config.ApplicationSettings.NestingAlwaysShowDistanceMarkersWithReconstructionColor ||
                    IsInCNCFile.GetValueOrDefault(false) || IsPositionFixed || cd == Color.PaleVioletRed || cd == Color.Red) {
                    m_DistanceMarker.RenderMaterial = RenderMaterial;
                } else {
                    m_DistanceMarker.RenderMaterial = Config.ColorParams.GetRenderMaterial("Nesting.ReconstructionCollider");
                }
            }
        }

        /// <summary>
        /// Reads the value from the nesting. For the three empty-space parameters on a design with
        /// virtual gingiva, the value is clamped to the gingiva min and max. For example, a value
        /// of 0.3 with a minimum of 0.5 becomes 0.5. A NaN value stays NaN because both comparisons
        /// are false. Without a nesting, a minor issue is reported and NaN is returned.
        /// </summary>
        public virtual double GetNestingParameterOrDefault(NestingParam p) {
            if (Nesting != null) {
                double res = Nesting.GetNestingParameterOrDefault(p);

                // Some parameters can change if the reconstruction has a virtual gingiva design
                if (p == NestingParam.MaterialEmptySpace ||
                    p == NestingParam.MaterialEmptySpaceMinSlider ||
                    p == NestingParam.MaterialEmptySpaceMaxSlider) {
                    if (HasVirtualGingivaDesign) {
                        double mm = Nesting.GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceMinSliderIfVirtualGingivaExists);
                        double xx = Nesting.GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceMaxSliderIfVirtualGingivaExists);
                        if (!double.IsNaN(mm) && res < mm) {
                            res = mm;
                        }
                        if (!double.IsNaN(xx) && res > xx) {
                            res = xx;
                        }
                    }
                }

                return res;
            } else {
                ErrorReporting.HandleException(new Exception("Nesting.Reconstruction.GetNestingParameterOrDefault had bad timing for this=" + ToString()), assumeMinorIssue: true);
            }
            return double.NaN;
        }


        /// <summary>
        /// give a new reconstruction file some init-possibilities 
        /// </summary>
        public virtual void InitializeDefaults() {

            //Users might move Objects away before starting Nesting. 
            //Store all axis movement states.
            Matrix4 m = MatrixToWorld;
            // The current MatrixToWorld is stored as the load matrix only where none exists yet,
            // so matrices already stored are kept. A count of 3 fills keys ending in 0, 1 and 2.
            // With no count, a single key without a suffix is used.
            int? sub_ObjectCount = GetMeshData_Int("SubObject_Count");
            if (sub_ObjectCount.GetValueOrDefault(0) > 0) {
                for (int i = 0; i < sub_ObjectCount.Value; i++) {
                    if (GetMeshData_Matrix4("SubObject_LoadNestingMatrix_" + i.ToString()) == null) {
                        SetMeshData_Matrix4("SubObject_LoadNestingMatrix_" + i.ToString(), m);
                    }
                }
            } else {
                if (GetMeshData_Matrix4("SubObject_LoadNestingMatrix") == null) {
                    SetMeshData_Matrix4("SubObject_LoadNestingMatrix", m);
                }
            }

            //-----------------------------------------------------------
            InitializeDefaultsFromNestingParametersThatDependOnMaterialDescriptor();
            // The short name is updated before UpdateNestingColors runs.
            UpdateNameShort();

            //-----------------------------------------------------------
            // Update color due to change of state 
            UpdateNestingColors();

            //-----------------------------------------------------------
            FlatShadingOnly = Config.ApplicationSettings.NestingReconstructionsAlwaysFlatShading;
            // The flat-shading settings come from the application settings, and the
            // deformable-mode exception is switched off.
            FlatShadingOnlyParameter = Config.ApplicationSettings.NestingReconstructionsAlwaysFlatShadingParameter;
            FlatShadingOnlyParameterDisabledDuringDeformableMode = false;

            // Stabilizers skip the scale reset and the sub-part extraction.
            if (!(this is Stabilizer)) {
                this.__ScaleFactorCurrentlySetValueWithoutScaling(1);
                Reco_ExtractSubObjectParts(true);
            }


            // The confidential flag is activated from the input data where required, and then
            // events are registered with true as the last step.
            IsConfidentialSetActivateByInputDataIfRequired();

            ReconstructionRegisterEvents(true);
        }

        /// <summary>
        /// Resets the material empty space to its defaults, passing false. The method is virtual,
        /// so subclasses can add their own material-dependent defaults.
        /// </summary>
        public virtual void InitializeDefaultsFromNestingParametersThatDependOnMaterialDescriptor() {
            ForceMaterialEmptySpaceToDefaults(false);
        }
        #endregion
    }
}
