/*
 * Builds the right-click menu for one picked object in the nesting view by appending WinForms
 * items to the collection it is given. OnContextMenu first sorts the object by type (Stabilizer,
 * Support, MaterialBlock, Reconstruction, AbrasiveProtectionCollider) and turns that, the GUI mode
 * and fixed-position flags into local flags such as isReadonly, isBridge and noMoveButtons. Those
 * flags, application settings and the machine descriptor then decide which later sections add
 * items. Click handlers are mostly lambdas that capture rec, stab or supp, call Nesting methods
 * and then force a redraw. Named handlers instead read the picked object from each item's Tag.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Input;
using SolverenNetBinarySerialization;
using Microsoft.Win32;
using System.Xml.Serialization;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Security.Policy;
using System.ComponentModel.Design;
using GalaSoft.MvvmLight.Command;
using System.Windows.Media.Media3D;
using System.Data.SqlTypes;
using System.Drawing.Design;
using DentalBaseDotNet;
using DentalConfig;
using AppConfig = DentalData.Config;

namespace DentalNesting
{
    public partial class Nesting : IDisposable
    {
        /// <summary>
        /// Appends commands for the picked object to m, which may already hold items. Nothing is
        /// added when m, p or p.ViewerObject is null, or when the object is a
        /// HolderClampOpenAreaUIElement. The expert "Dump Data" entry at the end is the only item
        /// added whatever the object type.
        /// </summary>
        private void OnContextMenu(System.Windows.Forms.ToolStripItemCollection m, ObjectPartInfo p)
        {
            // Set only inside the isForcedModification block; the sections that read rec and stab
            // all sit inside that block.
            Reconstruction rec;
            Stabilizer stab;
            // NestingGUIMode.None means the view is for looking only, so edit commands are held
            // back; the collider branch below also forces this flag on.
            bool onlyViewMode = this.NestingGUIMode == NestingGUIMode.None;
            // These early returns run before anything is added, so a bad call leaves m unchanged,
            // not even a separator.
            if ((m == null) || (p == null) || (p.ViewerObject == null))
                return;

            // Adds a separator only when m already has items and its last item is not a separator.
            // This keeps the new items apart from earlier ones without doubling separators or
            // starting the menu with one.
            if ((m.Count > 0) && ((m[m.Count - 1] is System.Windows.Forms.ToolStripSeparator) == false))
                m.Add(new System.Windows.Forms.ToolStripSeparator());

            // isBridge is true only for objects that fall into the plain Reconstruction branch
            // below. Duplicate, enqueue, stabilizer creation and the axis commands depend on it.
            bool isBridge = false;
            // Set once a "create stabilizer" item is added, so the recreate section further down
            // does not add a second item with the same caption.
            bool stabilizerCommandShown = false;
            // When true, the delete command and the "Create Supports" command are left out.
            bool noMoveButtons = false;
            // Only objects of the types tested below get any object-specific commands; any other
            // type gets at most the separator and the expert entry.
            bool isForcedModification = false;

            // Clamp open-area elements get no items, not even the expert entry.
            if (p.ViewerObject is HolderClampOpenAreaUIElement)
                return;

            // The order of these tests matters. A Stabilizer is tested before Reconstruction, so
            // it gets isForcedModification without isBridge. A MaterialBlock is also tested before
            // Reconstruction and, in addition, suppresses move buttons.
            if (p.ViewerObject is Stabilizer)
            {
                isForcedModification = true;
            }
            else if (p.ViewerObject is Support)
            {
                isForcedModification = true;
            }
            else if (p.ViewerObject is MaterialBlock)
            {
                isForcedModification = true;
                noMoveButtons = true;
            }
            else if (p.ViewerObject is Reconstruction)
            {
                isForcedModification = true;
                isBridge = true;
            }
            // The material block kept from before the first stamp-out also loses the delete and
            // create-support commands, whatever its type.
            if (p.ViewerObject == this.m_MaterialBlockBeforeFirstStampOut)
                noMoveButtons = true;

            System.Windows.Forms.ToolStripMenuItem msi;
            bool isAbrasiveProtectColliderRemoveCommand = false;
            // A collider is forced into view-only, read-only and non-bridge state. Of the edit
            // commands, only those that check neither flag can still appear.
            if (p.ViewerObject is AbrasiveProtectionCollider)
            {
                isAbrasiveProtectColliderRemoveCommand = true;
                isForcedModification = true;
                onlyViewMode = true;
                isBridge = false;
            }

            if (isForcedModification)
            {
                // rec is null unless the object is a Reconstruction or derives from one. Most
                // later sections test rec before using it.
                rec = p.ViewerObject as Reconstruction;

                // A Support is editable only when it is not a fixed connector. A Reconstruction is
                // editable only when its position is not fixed. Any other object, and any object
                // in view-only mode, is read-only. Example: a Support with IsFixedConnector false
                // skips the outer test and stays editable.
                bool isReadonly = false;
                if (onlyViewMode)
                    isReadonly = true;
                else if (((p.ViewerObject is Support) == false) || ((p.ViewerObject as Support).IsFixedConnector == true))
                {
                    if (((p.ViewerObject is Reconstruction) == false) || ((p.ViewerObject as Reconstruction).IsPositionFixed == true))
                        isReadonly = true;
                }
                if (isAbrasiveProtectColliderRemoveCommand)
                    isReadonly = true;



                // The first item for a reconstruction is a label with its translated height; the
                // tag string "DescriptionText" marks it as a description, not a command.
                if (rec != null)
                {
                    System.Windows.Forms.ToolStripLabel msiLabelHeight = new System.Windows.Forms.ToolStripLabel();
                    msiLabelHeight.Tag = "DescriptionText";
                    msiLabelHeight.Text = ConfigBase.Translation["Height"] + ": " + rec.NestingHeightString();
                    m.Add(msiLabelHeight);
                }


                //# Context Command : Delete Reconstruction / Support
                // Always allow removal of objects.
                if ((onlyViewMode == false) && (p.ViewerObject != null) && isForcedModification && (noMoveButtons == false))
                {
                    // The first argument is a key string, picked by whether the object is a
                    // Support; the item's Tag carries the object to ContextMenu_DestroyObject.
                    msi = new System.Windows.Forms.ToolStripMenuItem(
                        ((p.ViewerObject is Support) ? "Nesting.DeleteSupport" : "Nesting.DeleteReconstruction"),
                        null, ContextMenu_DestroyObject);
                    msi.Image = (System.Drawing.Image)ConfigBase.Icon.GetBitmap("Nesting.DeleteSupport");
                    msi.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
                    msi.Tag = p.ViewerObject;
                    m.Add(msi);
                }

                //# Context Command : Remove Reconstruction from Nesting.
                if ((AppConfig.ApplicationSettings.NestingStampOutReconstructionIrreversibleDisabled == false) && (onlyViewMode == false) && (rec != null))
                {
                    if ((rec is Stabilizer) || (rec != null))
                    {
                        if ((rec.IsInCNCFile == true) || (AppConfig.ApplicationSettings.NestingStampOutReconstructionIrreversibleOnlyWhenInCNCFile == false))
                        {
                            msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.RemoveMaterialFromBlock"],
                                null, (sender, args) =>
                                {
                                    // The lambda captures rec, so the click acts on the object the
                                    // menu was built for, even if the selection changes before the
                                    // click.
                                    this.RemoveReconstructionFromBlockUnrevertable(rec, true);
                                });
                            msi.Image = (System.Drawing.Image)ConfigBase.Icon.GetBitmap("StampOutReconstructions");
                            msi.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
                            m.Add(msi);
                        }
                    }
                }

                // Stabilizer creation is considered only for an editable bridge-type
                // reconstruction when stabilizers are allowed; the checks below then decide
                // whether the part is large or multi-part enough.
                bool callCreateStabilizer = (((rec != null) && isBridge) && (isReadonly == false) && (this.StabilizerAllowed));

                if (callCreateStabilizer)
                {
                    callCreateStabilizer = false;
                    // Needs more than one distinct nonzero tooth number, or else more than one
                    // distinct nonzero bridge element index; zeros are ignored in both counts.
                    // Example: tooth numbers {0, 14, 15} count as 2, which is enough.
                    if (rec.PartsInLocalCS.Select(rpt => rpt.ToothNumber).Distinct().Where(tn => tn != 0).Count() > 1)
                        callCreateStabilizer = true;
                    else if (rec.PartsInLocalCS.Select(rpt => rpt.ElementIndexInBridge).Distinct().Where(tn => tn != 0).Count() > 1)
                        callCreateStabilizer = true;
                    else
                    {
                        // Single-element parts qualify by size. Twice the longer of the two XY box
                        // axis lengths must exceed 20; lengths 6 and 11 give 22, which passes,
                        // while 6 and 9 give 18, which fails.
                        OBox3 bb = rec.BoundingBoxO_XY;

                        if ((2 * Math.Max(bb.GetAxis(0).GetLength(), bb.GetAxis(1).GetLength())) > 20)
                            callCreateStabilizer = true;
                    }
                }

                // Duplicate, enqueue, external placement and stabilizer creation are offered only
                // for the plain Reconstruction case.
                if (isBridge)
                {
                    //# Context Command : Duplicate Reconstruction
                    if (onlyViewMode == false)
                    {
                        msi = new System.Windows.Forms.ToolStripMenuItem("Nesting.Duplicate",
                            null, ContextMenu_Duplicate);
                        msi.Tag = p.ViewerObject;
                        m.Add(msi);
                    }

                    //# Cmd: Enqueue
                    if ((AppConfig.ApplicationSettings.NestingAllowEnqueueNestedConstruction == true) && (this.EnqueueToNestingQueueDelegate != null))
                    {
                        // Enqueue is offered only when the setting allows it and a delegate is
                        // attached. The reconstruction is passed as a one-item list with true as
                        // the second argument, and the fourth constructor argument sets the item's
                        // Name.
                        msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.Enqueue"],
                            null, (s, e) => { EnqueueToNestingQueueDelegate(new List<Reconstruction>() { rec }, true); }, "Nesting.Enqueue");
                        msi.Tag = p.ViewerObject;
                        m.Add(msi);
                    }

                    if ((isReadonly == false) && (onlyViewMode == false))
                    {
                        #region PlacementByExternalImport
                        if (AppConfig.ApplicationSettings.NestingAllowImportOfExternalPlacement == true)
                        {
                            if (rec != null)
                            {
                                // Placement by external nesting is offered only when imported
                                // blank matrix data is present for this reconstruction. The item
                                // is shown in bold.
                                if (rec.ExternalNestingInformationBlankMatrix.HasValue)
                                {
                                    msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.ReconstructionPlacementByExternalNesting"],
                                        null, (sender, args) =>
                                        {
                                            // The import is applied first, then the scene of the
                                            // reconstruction is redrawn at once so the new
                                            // placement shows.
                                            this.PlaceReconstructionAccordingToExternalImportedNestingInfromation(rec, false);
                                            rec.Scene.EnforceDrawNow();
                                        });
                                    msi.Font = DentalHelperLib.SolverenToolStripRenderer.DefaultMenuItemFontHeadlineBold;
                                    m.Add(msi);
                                }
                            }
                        }
                        #endregion

                        #region StabilizerCreate
                        //# Context Command : --
                        if (callCreateStabilizer && (stabilizerCommandShown == false))
                        {
                            // Two flags set from the material descriptor when one is present, else
                            // from the application settings. Without a CreateStabilizerDelegate,
                            // only the disable flag is set.
                            bool enableDynamicStabilizerCreation = false;
                            bool disableDynamicStabilizerCreation = false;
                            if (this.CreateStabilizerDelegate != null)
                            {
                                if (this.MaterialBlock != null)
                                {
                                    MaterialBlockTypeDescriptor mbtd = this.MaterialBlock.MaterialDescriptorInstance;
                                    // The enable flag follows UseStabilizerLibrary, taken from the
                                    // descriptor if there is one and from
                                    // NestingUseStabilizerLibrary if not.
                                    if (((mbtd == null) && (AppConfig.ApplicationSettings.NestingUseStabilizerLibrary == true))
                                        || ((mbtd != null) && (mbtd.UseStabilizerLibrary == true)))
                                        enableDynamicStabilizerCreation = true;
                                    // The disable flag is set when library-only use is off, again
                                    // from the descriptor or, without one, from the global
                                    // setting.
                                    if (mbtd != null)
                                    {
                                        if (mbtd.UseStabilizerLibraryOnly == false)
                                            disableDynamicStabilizerCreation = true;
                                    }
                                    else
                                    {
                                        if (AppConfig.ApplicationSettings.NestingUseStabilizerLibraryOnly == false)
                                            disableDynamicStabilizerCreation = true;
                                    }

                                }
                                else
                                {
                                    // Without a material block, only the global library-only
                                    // setting can set the enable flag.
                                    if (AppConfig.ApplicationSettings.NestingUseStabilizerLibraryOnly == true)
                                        enableDynamicStabilizerCreation = true;
                                }
                            }
                            else
                            {
                                disableDynamicStabilizerCreation = true;
                            }

                            // A single item is shown unless both flags are true. Only when enable
                            // and disable are both set does the branch below build a submenu with
                            // the library and dynamic choices.
                            if (disableDynamicStabilizerCreation == false || enableDynamicStabilizerCreation == false)
                            {
                                msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.CreateStabilizers"],
                                    null, (sender, args) =>
                                    {
                                        // The Ctrl key state is read when the item is clicked, not
                                        // when the menu is built, so holding Ctrl while clicking
                                        // changes the call.
                                        bool ctrlDown = ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) != 0);
                                        CreateStabilizer(rec, ctrlDown);
                                        this.Scene.EnforceDrawNow();
                                    });
                                msi.Tag = p.ViewerObject;
                                // The key is set as the item's Name only when
                                // NestingCreateStabilizerContextMenuHideIcon is false; the same
                                // rule is used for every stabilizer item below.
                                if (AppConfig.ApplicationSettings.NestingCreateStabilizerContextMenuHideIcon == false)
                                    msi.Name = "Nesting.CreateStabilizers";

                                m.Add(msi);
                            }
                            else
                            {
                                // The parent item has no click handler; it only groups the "from
                                // library" and "dynamic" items, which pass opposite values in the
                                // last two CreateStabilizer arguments.
                                System.Windows.Forms.ToolStripMenuItem parentItm = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.CreateStabilizers"]);
                                if (AppConfig.ApplicationSettings.NestingCreateStabilizerContextMenuHideIcon == false)
                                    parentItm.Name = "Nesting.CreateStabilizers";
                                {
                                    msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.CreateStabilizer.FromLibrary"],
                                        null, (sender, args) =>
                                        {
                                            bool ctrlDown = ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) != 0);
                                            CreateStabilizer(rec, ctrlDown, true, false);
                                            this.Scene.EnforceDrawNow();
                                        });
                                    msi.Tag = p.ViewerObject;
                                    if (AppConfig.ApplicationSettings.NestingCreateStabilizerContextMenuHideIcon == false)
                                        msi.Name = "Nesting.CreateStabilizer.FromLibrary";
                                    parentItm.DropDownItems.Add(msi);
                                }

                                msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.CreateStabilizer.Dynamic"],
                                    null, (sender, args) =>
                                    {
                                        bool ctrlDown = ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) != 0);
                                        CreateStabilizer(rec, ctrlDown, false, true);
                                        this.Scene.EnforceDrawNow();
                                    });
                                msi.Tag = p.ViewerObject;
                                if (AppConfig.ApplicationSettings.NestingCreateStabilizerContextMenuHideIcon == false)
                                    msi.Name = "Nesting.CreateStabilizer.Dynamic";
                                parentItm.DropDownItems.Add(msi);

                                m.Add(parentItm);
                            }

                            stabilizerCommandShown = true; // Wenn wir schon einen zeigen ist Ausreichend.
                        }
                        #endregion
                    }
                }

                // When rec is itself a Stabilizer it is used directly; otherwise the stabilizer
                // attached to the reconstruction is used, so both the part and its stabilizer lead
                // to the same commands.
                stab = (rec as Stabilizer);
                if ((stab == null) && (rec != null))
                    stab = rec.Stabilizer;

                #region RecreateStabilizer
                //# Context Command : --
                if ((stab != null) && (stab.TriangleCount > 0) && (stab.Reconstruction != null) && (stab.Reconstruction.TriangleCount > 0) && (isReadonly == false))
                {
                    // Skipped when the creation block above already added an item, so the menu
                    // never shows the create caption twice. This version rebuilds for the linked
                    // reconstruction and keeps the stabilizer's library origin.
                    if ((isReadonly == false) && (stabilizerCommandShown == false))
                    {
                        msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.CreateStabilizers"],
                            null, (sender, args) =>
                            {
                                bool ctrlDown = ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) != 0);
                                CreateStabilizer(stab.Reconstruction, ctrlDown, stab.StabilizerLoadedFromLibrary, true);
                                this.Scene.EnforceDrawNow();
                            });
                        msi.Tag = p.ViewerObject;
                        if (AppConfig.ApplicationSettings.NestingCreateStabilizerContextMenuHideIcon == false)
                            msi.Name = "Nesting.CreateStabilizers";
                        // A red caption marks a stabilizer flagged as invalid, so the rebuild
                        // command stands out.
                        if (stab.IsInvalidStabilizer == true)
                            msi.ForeColor = System.Drawing.Color.Red;
                        m.Add(msi);
                        stabilizerCommandShown = true; // Wenn wir schon einen zeigen ist Ausreichend.
                    }

                    Reconstruction recoOfStab = stab.Reconstruction;
                    if (recoOfStab != null)
                    {
                        msi = new System.Windows.Forms.ToolStripMenuItem(
                            ConfigBase.Translation["Nesting.ToggleStabilizerSide"], null, (sender, args) =>
                            {
                                // Flips each support's explicit flag. A support without one starts
                                // from its estimate XOR the stabilizer's buccal toggle. The
                                // stabilizer is then rebuilt with that toggle value as the second
                                // argument.
                                foreach (Support supp in recoOfStab.Supports)
                                    supp.IsSupportUsedForNextStabilizer = !supp.IsSupportUsedForNextStabilizer.GetValueOrDefault(supp.IsSupportUsedForNextStabilizerEstimate ^ stab.StabilizerToggledBuccalSide);
                                this.CreateStabilizer(stab.Reconstruction, stab.StabilizerToggledBuccalSide);
                                this.Scene.EnforceDrawNow();
                            });
                        msi.Image = (System.Drawing.Image)ConfigBase.Icon.GetBitmap("Nesting.ToggleStabilizerSide");
                        msi.Tag = p.ViewerObject;
                        m.Add(msi);
                    }


                    // Removes only the stabilizer, through RemoveReconstruction, and then redraws
                    // the scene.
                    msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.DeleteStabilizer"],
                        null, (sender, args) =>
                        {
                            this.RemoveReconstruction(stab);
                            this.Scene.EnforceDrawNow();
                        });
                    msi.Image = (System.Drawing.Image)ConfigBase.Icon.GetBitmap("Nesting.DestroyObject");
                    msi.Tag = p.ViewerObject;
                    m.Add(msi);

                    // When the menu is for the reconstruction and its stabilizer is hidden (signed
                    // opacity zero or below), an item is offered to make the stabilizer visible
                    // again.
                    if ((rec != null) && (stab != null) && (rec != stab) && ((stab.OpacitySignedWithVisibility) <= 0))
                    {
                        msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["ShowAll"] + " : " + ConfigBase.Translation["Nesting.Stabilizer"],
                            null, (sender, args) =>
                            {
                                stab.OpacitySignedWithVisibility = 1;
                                this.Scene.EnforceDrawNow();
                            });
                        msi.Image = (System.Drawing.Image)ConfigBase.Icon.GetBitmap("Nesting.ShowBlock");
                        msi.Tag = p.ViewerObject;
                        m.Add(msi);
                    }
                    else if ((rec == stab) && (stab != null) && (stab.Reconstruction != null) && ((stab.Reconstruction.OpacitySignedWithVisibility) <= 0))
                    {
                        msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["ShowAll"] + " : " + ConfigBase.Translation["Nesting.Reconstruction"],
                            null, (sender, args) =>
                            {
                                stab.Reconstruction.OpacitySignedWithVisibility = 1;
                                this.Scene.EnforceDrawNow();
                            });
                        msi.Image = (System.Drawing.Image)ConfigBase.Icon.GetBitmap("Nesting.ShowAllReconstructions");
                        msi.Tag = p.ViewerObject;
                        m.Add(msi);
                    }
                }

                #endregion

                #region CNCShow
                //# Context Command : Show in CNC
                if ((rec != null) && ((rec is Stabilizer) == false) && (rec is MaterialBlock == false))
                {
                    if (rec.IsInCNCFile == true)
                    {
                        if (AppConfig.ApplicationSettings.NestingShowCNCButtonsHiddenInGUIEverywhere == false)
                        {
                            // The same handler serves both CNC items; false opens the CNC file
                            // view and true, below, the simulation.
                            msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.ShowCNC"],
                                null, (s, e) => { ShowCNCFileForConstruction(rec, false); });
                            msi.Tag = p.ViewerObject;
                            m.Add(msi);
                        }

                        // The simulation item needs two settings and a nonblank simulation file
                        // name on the reconstruction.
                        if ((AppConfig.ApplicationSettings.NestingShowSimulationButtonInContextMenu == true) && (AppConfig.ApplicationSettings.NestingShowSimulationButtonAllowed == true) && (string.IsNullOrWhiteSpace(rec.IsInCNCFileAndHasSimulationFileName) == false))
                        {
                            msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["NestingContextMenu.ShowSimulation"],
                                null, (s, e) => { ShowCNCFileForConstruction(rec, true); });
                            msi.ToolTipText = ConfigBase.Translation["NestingContextMenu.ShowSimulation.ToolTip"];
                            msi.Tag = p.ViewerObject;
                            m.Add(msi);
                        }

                        if (string.IsNullOrEmpty(rec.IsInCNCFileLastFoundFileDuringRefresh) == false)
                        {
                            // Shows the file found during the last refresh as a disabled label. If
                            // GetFileName throws, the label keeps the full stored string.
                            string fileName = rec.IsInCNCFileLastFoundFileDuringRefresh;
                            try
                            {
                                // If this is a path, extract name
                                fileName = System.IO.Path.GetFileName(fileName);
                            }
                            catch (Exception)
                            {
                            }
                            var msl = new System.Windows.Forms.ToolStripLabel("(" + fileName + ")") { Enabled = false };
                            m.Add(msl);
                        }

                        // Production commands need the setting, a machine descriptor with a copy
                        // target and an attached delegate. The file found during the last refresh
                        // must still exist on disk.
                        if ((AppConfig.ApplicationSettings.NestingShowEnqueueToProductionInContextMenu) && (CurrentMachineDescriptor != null) && ((string.IsNullOrEmpty(CurrentMachineDescriptor.ProductionCopyTarget) == false)) && (NestingRunProductionDelegate != null))
                        {
                            string fileName = rec.IsInCNCFileLastFoundFileDuringRefresh;
                            if ((String.IsNullOrEmpty(fileName) == false) && (File.Exists(fileName) == true))
                            {
                                bool allowExecute = CurrentMachineDescriptor.HasProductionExecutable;
                                bool allowQueue = CurrentMachineDescriptor.HasProductionQueue;

                                System.Windows.Forms.ToolStripMenuItem queueItm = null;
                                System.Windows.Forms.ToolStripMenuItem execItm = null;
                                // Each item is built only when the machine supports that action.
                                // Enqueue passes true to the delegate and direct execution passes
                                // null.
                                if (allowQueue == true)
                                    queueItm = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["NestingBlock.EnqueueForProduction"],
                                                                                    null, (sender, args) => { NestingRunProductionDelegate(this, rec, true); });
                                if (allowExecute == true)
                                    execItm = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["NestingBlock.InvokeProduction"],
                                                                                    null, (sender, args) => { NestingRunProductionDelegate(this, rec, null); });

                                // With both actions available, they are grouped under one parent
                                // item; with one, that item goes straight into the menu, and with
                                // neither nothing is added.
                                if ((allowExecute == true) && (allowQueue == true))
                                {
                                    System.Windows.Forms.ToolStripMenuItem itmSingle = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["NestingBlock.InvokeProduction"]
                                                                                                                        );
                                    itmSingle.DropDownItems.Add(queueItm);
                                    itmSingle.DropDownItems.Add(execItm);
                                    m.Add(itmSingle);
                                }
                                else if (allowExecute == true)
                                {
                                    m.Add(execItm);
                                }
                                else if (allowQueue == true)
                                {
                                    m.Add(queueItm);
                                }
                            }
                        }
                    }
                }
                #endregion

                #region ChangePosition
                //# Context Command : Remove From CNC
                if ((rec != null) && ((rec is Stabilizer) == false) && ((isAbrasiveProtectColliderRemoveCommand) == false) && (rec is MaterialBlock == false))
                {
                    // Reactivation is offered for reconstructions in a CNC file and for
                    // FixedReconstructions, but never for a stabilizer, a material block or a
                    // collider.
                    if ((rec.IsInCNCFile == true) || (rec is FixedReconstructions))
                    {
                        msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.ReactivateFixedConstruction"],
                            null, (sender, args) =>
                            {
                                // ReactivateToAllowChanges takes a ref argument. Passing a local
                                // copy means any object it returns through the ref does not
                                // replace the captured rec.
                                Reconstruction recLocal = rec;
                                ReactivateToAllowChanges(ref recLocal, true, true);
                            });
                        msi.Tag = p.ViewerObject;
                        m.Add(msi);
                    }
                }
                #endregion

            #region EditPosition
            // Everything from here to the end of the isForcedModification block, support commands
            // included, appears only for editable objects.
            if (isReadonly == false)
            {
                if (rec != null)
                {
                    if (isBridge || (p.ViewerObject is Stabilizer))
                    {
                        // Compares the milling axis without limits to the axis under default
                        // inclination limits. Reset is offered only when the limited axis is valid
                        // and the two differ noticeably.
                        Vec3 newNestAxis = rec.CalculateMillingAxis(true, ClampMachineAxisLimits.None);
                        Vec3 origNestAxis = rec.CalculateMillingAxis(true, ClampMachineAxisLimits.DefaultInclination);

                        if ((origNestAxis.isNaN_Or_Infinity == false) && (origNestAxis.isZeroVector == false))
                        {
                            // For unit vectors, a dot product below 0.9999 means an angle of about
                            // 0.81 degrees or more, so tiny differences do not bring up the reset
                            // item.
                            if ((newNestAxis != origNestAxis) && (newNestAxis.Dot(origNestAxis) < 0.9999))
                            {
                                msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.ResetInclination"],
                                    null, ContextMenu_ResetNestAxes);
                                msi.Tag = p.ViewerObject;
                                msi.ToolTipText = ConfigBase.Translation["Nesting.ResetInclination.Description"];
                                m.Add(msi);
                            }
                        }
                    }
                }

                // Same comparison as above, but against the axis under manual-rotation limits. The
                // item is shown only when the setting enables it.
                if (AppConfig.ApplicationSettings.NestingShowCorrectInclinationInContextMenu == true)
                {
                    if (rec != null)
                    {
                        if (isBridge || (p.ViewerObject is Stabilizer))
                        {
                            Vec3 newNestAxis = rec.CalculateMillingAxis(true, ClampMachineAxisLimits.None);
                            Vec3 fixNestAxis = rec.CalculateMillingAxis(true, ClampMachineAxisLimits.ManualRotation);

                            if ((fixNestAxis.isNaN_Or_Infinity == false) && (fixNestAxis.isZeroVector == false))
                            {
                                if ((newNestAxis != fixNestAxis) && (newNestAxis.Dot(fixNestAxis) < 0.9999))
                                {
                                    msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.CorrectInclination"],
                                        null, ContextMenu_FixNestAxes);
                                    msi.Tag = p.ViewerObject;
                                    msi.ToolTipText = ConfigBase.Translation["Nesting.CorrectInclination.Description"];
                                    m.Add(msi);
                                }
                            }
                        }
                    }
                }

                // Offered only on 4-axis machines, for bridge reconstructions whose position is
                // not fixed. isBridge already rules out stabilizers and ensures rec is not null
                // here.
                if (isBridge && (p.ViewerObject is Stabilizer == false) && (rec.IsPositionFixed == false) && this.Is4AxisMachine)
                {
                    msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.Reset4Axis"],
                        null, ContextMenu_BestFitRotationFor4AxisMachines);
                    msi.Tag = p.ViewerObject;
                    msi.ToolTipText = ConfigBase.Translation["Nesting.Reset4Axis.Description"];
                    m.Add(msi);

                    // The extra 180 degree turn is offered only when free rotation is not possible
                    // on 4-axis machines.
                    if (rec.FreeRotationPossibleOn4AxisMachines == false)
                    {
                        msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.Rotate4Axis180"],
                            null, (sender, args) =>
                            {
                                // Rotates by pi about the Z axis through the reconstruction's
                                // location. The same matrix is applied to the attached stabilizer
                                // so both stay aligned.
                                Matrix4 m2 = Matrix4.Rotation(Vec3.AxisZ, Math.PI, rec.Location);
                                rec.MatrixToWorld *= m2;
                                if (rec.Stabilizer != null)
                                    rec.Stabilizer.MatrixToWorld *= m2;
                                rec.Viewer.EnforceDrawNow();
                            });
                        msi.Tag = p.ViewerObject;
                        msi.ToolTipText = ConfigBase.Translation["Nesting.Rotate4Axis180.Description"];
                        m.Add(msi);
                    }
                }
            #endregion

            #region Support
            // The support submenu needs existing supports and a connectable reconstruction. It
            // bundles position update, diameter update, disconnect, delete and show/hide.
            if ((rec != null) && (rec.Supports.Count > 0) && (rec.IsConnectable == true))
            {
                System.Windows.Forms.ToolStripMenuItem miSupport = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.UpdateSupports"]);
                miSupport.Image = (System.Drawing.Image)ConfigBase.Icon.GetBitmap("Nesting.UpdateSupports");
                miSupport.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;

                msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.SupportPosition"],
                    null, (sender, args) =>
                    {
                        if (rec != null)
                        {
                            // Position and diameter updates call UpdateSupports with different
                            // argument lists; both then redraw through the reconstruction's
                            // viewer.
                            rec.UpdateSupports(false, false, false);
                        }

                        rec.Viewer.EnforceDrawNow();
                    });
                msi.Image = (System.Drawing.Image)ConfigBase.Icon.GetBitmap("Nesting.SupportPinPosition");
                msi.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
                msi.Tag = p.ViewerObject;
                miSupport.DropDownItems.Add(msi);

                msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.SupportDiameter"],
                    null, (sender, args) =>
                    {
                        if (rec != null)
                        {
                            rec.UpdateSupports(true, false);
                        }

                        rec.Viewer.EnforceDrawNow();
                    });
                msi.Image = (System.Drawing.Image)ConfigBase.Icon.GetBitmap("Nesting.SupportPinDiameter");
                msi.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
                msi.Tag = p.ViewerObject;
                miSupport.DropDownItems.Add(msi);

                msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.SupportDisconnectAfterMilling"],
                    null, (sender, args) =>
                    {
                        if (rec != null)
                        {
                            // Applies the disconnect-after-milling settings to every support, then
                            // marks the written nesting status as invalid.
                            foreach (Support support in rec.Supports)
                                support.DisconnectAfterMillingSetFromNestingSettings(true);
                            rec.Viewer.EnforceDrawNow();
                            this.NestingInvalidateWrittenStatus();
                        }
                    }, "Nesting.SupportDisconnectAfterMilling");
                msi.Tag = p.ViewerObject;
                miSupport.DropDownItems.Add(msi);

                msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.DeleteSupports"],
                    null, (sender, args) =>
                    {
                        if (rec != null)
                        {
                            rec.DeleteSupports();
                        }
                    });
                msi.Image = (System.Drawing.Image)ConfigBase.Icon.GetBitmap("Nesting.DeleteSupport");
                msi.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
                msi.Tag = p.ViewerObject;
                miSupport.DropDownItems.Add(msi);

                // hasHidden is fixed when the menu is built. On click, if no support was hidden
                // all are hidden; otherwise every support is made visible. The item is bold when
                // some are hidden.
                bool hasHidden = rec.Supports.Exists(s => { return s.OpacitySignedWithVisibility <= 0; });
                msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["ShowHideObjects"],
                    null, (sender, args) =>
                    {
                        if (rec != null)
                        {
                            if (rec.Supports.Count > 0)
                            {
                                foreach (Support support in rec.Supports)
                                {
                                    if (hasHidden == false)
                                        support.Visible = false;
                                    else
                                        support.OpacitySignedWithVisibility = 1;
                                }
                                rec.Viewer.EnforceDrawNow();
                            }
                        }
                    });
                msi.Image = (System.Drawing.Image)ConfigBase.Icon.GetBitmap("Nesting.ShowHideObjects");
                msi.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
                msi.Tag = p.ViewerObject;
                if (hasHidden == true)
                    msi.Font = DentalHelperLib.SolverenToolStripRenderer.DefaultMenuItemFontHeadlineBold;
                miSupport.DropDownItems.Add(msi);

                m.Add(miSupport);
            }


            if ((rec != null) && (rec.IsConnectable == true))
            {
                // The preparation-area toggle needs a connectable reconstruction and a material
                // block. It is shown when the reconstruction has no supports, when a setting or an
                // override forces it, or when the feature is allowed.
                if ((rec.Supports.Count == 0) || (AppConfig.ApplicationSettings.NestingAllowSupportToPreparationAreaAlwaysShowInContextMenu == true) || (rec.AllowSupportToPreparationAreaIsOverriddenByRecoOrPartType == true))
                {
                    if (this.MaterialBlock != null)
                    {
                        if ((AppConfig.ApplicationSettings.NestingAllowSupportToPreparationArea == true) || (rec.AllowSupportToPreparationAreaIsOverriddenByRecoOrPartType == true) || (AppConfig.ApplicationSettings.NestingAllowSupportToPreparationAreaAlwaysShowInContextMenu == true))
                        {
                            msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.AllowSupportToPreparationArea"],
                                null, (sender, args) =>
                                {
                                    if (rec != null)
                                    {
                                        // Flips the flag, then creates supports if none exist or
                                        // updates the existing ones, so they follow the new rule.
                                        // Last, it invalidates the written status and redraws.
                                        rec.AllowSupportToPreparationArea = (rec.AllowSupportToPreparationArea == false);
                                        if (rec.Supports.Count == 0)
                                            this.CreateSupports(rec);
                                        else
                                            rec.UpdateSupports();
                                        this.NestingInvalidateWrittenStatus(true);
                                        rec.Viewer.EnforceDrawNow();
                                    }
                                });
                            msi.Tag = p.ViewerObject;
                            msi.Checked = rec.AllowSupportToPreparationArea;
                            m.Add(msi);
                        }
                    }
                }
            }

            //# Context Command : Create Supports
            if ((rec != null) && ((rec.Supports.Count == 0) || (rec.CreateSupportsRequired == true)))
            {
                if ((rec.IsConnectable == true) && (rec is MaterialBlock == false) && (noMoveButtons == false))
                {
                    msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.CreateSupports"],
                        null, (sender, args) =>
                        {
                            if (rec != null)
                                this.CreateSupports(rec);
                        });
                    msi.Tag = p.ViewerObject;
                    msi.Image = (System.Drawing.Image)ConfigBase.Icon.GetBitmap("Nesting.CreateSupports");
                    msi.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
                    m.Add(msi);
                }
            }


            // Commands for one picked support: show hidden end objects, update, disconnect type,
            // disconnect percentage and stabilizer use.
            if (p.ViewerObject is Support)
            {
                Support supp = p.ViewerObject as Support;
                if (supp.FromReconstruction != null)
                {
                    // An end reconstruction is offered for showing only when it is hidden and has
                    // triangles; the menu text uses its name.
                    if ((supp.FromReconstruction.OpacitySignedWithVisibility) <= 0 && (supp.FromReconstruction.TriangleCount > 0))
                    {
                        msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["ShowAll"] + " : " + supp.FromReconstruction.Name,
                            null, (sender, args) =>
                            {
                                supp.FromReconstruction.OpacitySignedWithVisibility = 1;
                                this.Scene.EnforceDrawNow();
                            });
                        msi.Image = (System.Drawing.Image)ConfigBase.Icon.GetBitmap("Nesting.ShowAllReconstructions");
                        msi.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
                        msi.Tag = p.ViewerObject;
                        m.Add(msi);
                    }
                }
                if (supp.ToReconstruction != null)
                {
                    if ((supp.ToReconstruction.OpacitySignedWithVisibility) <= 0 && (supp.ToReconstruction.TriangleCount > 0))
                    {
                        msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["ShowAll"] + " : " + supp.ToReconstruction.Name,
                            null, (sender, args) =>
                            {
                                supp.ToReconstruction.OpacitySignedWithVisibility = 1;
                                this.Scene.EnforceDrawNow();
                            });
                        msi.Image = (System.Drawing.Image)ConfigBase.Icon.GetBitmap("Nesting.ShowBlock");
                        msi.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
                        msi.Tag = p.ViewerObject;
                        m.Add(msi);
                    }
                }

                // Support-level edits need both ends present and connectable.
                if ((supp.FromReconstruction != null) && (supp.FromReconstruction.IsConnectable == true)
                    && (supp.ToReconstruction != null) && (supp.ToReconstruction.IsConnectable == true)
                    && (rec is MaterialBlock == false))
                {

                    msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.UpdateSupports"],
                        null, (sender, args) =>
                        {
                            // Updates this one support; per the method name, it is colored when
                            // the update fails. The caption is red when the support is already
                            // invalid.
                            supp.UpdateAndColorOnFail();
                        });
                    msi.Image = (System.Drawing.Image)ConfigBase.Icon.GetBitmap("Nesting.UpdateSupportPins");
                    msi.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
                    if (supp.IsInvalid == true)
                        msi.ForeColor = System.Drawing.Color.Red;
                    m.Add(msi);

                    // With multiple disconnect types allowed and not forbidden, a submenu offers
                    // No, Middle and OnReconstructionSurface, with the current type checked.
                    // Otherwise a single checked toggle is used.
                    if (DisconnectAfterMillingMultiType && !DisconnectAfterMillingForbidden)
                    {
                        System.Windows.Forms.ToolStripMenuItem miStickDisconnects = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.SupportDisconnectAfterMilling"], null, null, "Nesting.SupportDisconnectAfterMilling");
                        msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["No"],
                                null, ContextMenu_SupportDisconnectAfterMillingNo);
                        msi.Checked = (supp.DisconnectAfterMillingType == DisconnectAfterMillingType.No);
                        msi.Tag = p.ViewerObject;
                        miStickDisconnects.DropDownItems.Add(msi);

                        msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.CutSupportInMiddle"],
                                null, ContextMenu_SupportDisconnectAfterMillingMiddle);
                        msi.Checked = (supp.DisconnectAfterMillingType == DisconnectAfterMillingType.Middle);
                        msi.Tag = p.ViewerObject;
                        miStickDisconnects.DropDownItems.Add(msi);

                        msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.CutSupportOnReconstruction"],
                                null, ContextMenu_SupportDisconnectAfterMillingOnReconstruction);
                        msi.Checked = (supp.DisconnectAfterMillingType == DisconnectAfterMillingType.OnReconstructionSurface);
                        msi.Tag = p.ViewerObject;
                        miStickDisconnects.DropDownItems.Add(msi);

                        m.Add(miStickDisconnects);
                    }
                    else if ((DisconnectAfterMillingForbidden == false) || (supp.DisconnectAfterMillingType != DisconnectAfterMillingType.No))
                    {
                        msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.SupportDisconnectAfterMilling"],
                                null, ContextMenu_SupportDisconnectAfterMillingToggle);
                        msi.Checked = (supp.DisconnectAfterMillingType != DisconnectAfterMillingType.No);
                        msi.Tag = p.ViewerObject;
                        m.Add(msi);
                    }

                    if (supp.DisconnectAfterMillingType != DisconnectAfterMillingType.No)
                    {
                        if ((this.CurrentMachineDescriptor != null)
                            && (this.CurrentMachineDescriptor != null)
                            && (this.CurrentMachineDescriptor.RunCNCSettings.DisconnectAfterMillingPercentageSupported == true))
                        {
                            // Snaps the stored percentage to the nearest tenth step for the check
                            // mark; NaN or infinity counts as 0. The strict comparison keeps the
                            // lower step on ties: 37 checks 40, while 35 checks 30.
                            List<int> vals = new List<int>() { 0, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 };
                            double x = Double.IsNaN(supp.DisconnectAfterMillingPercentage) || Double.IsInfinity(supp.DisconnectAfterMillingPercentage) ? 0 : supp.DisconnectAfterMillingPercentage;
                            int nearest = vals[0];
                            foreach (var v in vals)
                                if (Math.Abs(x - nearest) > Math.Abs(x - v))
                                    nearest = v;

                            System.Windows.Forms.ToolStripMenuItem miPercentageRoot = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.SupportDisconnectPercentage"]);
                            m.Add(miPercentageRoot);

                            foreach (var v in vals)
                            {
                                msi = new System.Windows.Forms.ToolStripMenuItem(v.ToString() + "%",
                                    null, ContextMenu_SupportDisconnectAfterMillingPercentage);
                                msi.Checked = (v == nearest);
                                // The Tag carries the support and the step value together, so the
                                // shared percentage handler knows both.
                                msi.Tag = new KeyValuePair<Support, int>(p.ViewerObject as Support, v);
                                msi.Font = DentalHelperLib.SolverenToolStripRenderer.DefaultMenuItemFontHeadlineBold;
                                miPercentageRoot.DropDownItems.Add(msi);
                            }
                        }
                    }
                }


                #region Stabilizer
                {
                    // The effective value, explicit flag or else the estimate, is captured when
                    // the menu is built. A click stores its inverse as an explicit value.
                    bool oldValue = supp.IsSupportUsedForNextStabilizer.GetValueOrDefault(supp.IsSupportUsedForNextStabilizerEstimate);
                    msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.IsSupportUsedForNextStabilizer"],
                        null, (sender, args) =>
                        {
                            supp.IsSupportUsedForNextStabilizer = !oldValue;
                        }, "Nesting.IsSupportUsedForNextStabilizer");
                    // Bold marks a support with an explicit choice, or one where either end
                    // reconstruction carries a stabilizer.
                    if (supp.IsSupportUsedForNextStabilizer.HasValue || supp.IsStabilizerOnOneOfBothReconstructions)
                        msi.Font = DentalHelperLib.SolverenToolStripRenderer.DefaultMenuItemFontHeadlineBold;
                    msi.CheckOnClick = true;
                    msi.CheckState = oldValue ? System.Windows.Forms.CheckState.Checked : System.Windows.Forms.CheckState.Unchecked;
                }
                #endregion
                // msi here is the stabilizer-use item just built, so an invalid support also gets
                // a red caption on it.
                if (supp.IsInvalid == true)
                    msi.ForeColor = System.Drawing.Color.Red;
                m.Add(msi);
            }
            #endregion
            }
            }

            //# Context Command : Dump Data

            if (AppConfig.ApplicationSettings.ShowExpertMenu == true)
            {
                // The expert dump command is added for any object that passed the early checks,
                // whatever its type or the read-only state.
                msi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.DumpData"],
                    null, ContextMenu_DumpData);
                m.Add(msi);
            }
        }
    }

}
