/*
 * Builds the right-click context menu for one object in the nesting scene. The entries depend on
 * the object's type, the current GUI mode, application settings and the machine setup. The single
 * method first sorts the clicked object into flags (reconstruction, material block, abrasive
 * protection, locked), then walks through fixed sections in order: removal and stamp-out,
 * stabilizers, CNC and production, reactivation, inclination and 4-axis, supports, and expert
 * tools. Most entries carry the clicked object in Tag or capture it in a lambda, and run their
 * action only when clicked. The flags bHasStabilizers and isReadonly are shared across sections,
 * so the order of the sections matters.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;
using DentalConfig;
using static DentalData.Config;
using DentalBaseDotNet;
using DentalHelperLib;
using System.Runtime;
using System.IO;
using System.Windows.Controls;
using System.Linq;
using DentalData;
using System.Xml.Serialization;
using System.ComponentModel.Design;
using System.Drawing;
using System.Windows.Interop;
using System.Windows.Media.Effects;

using System.Windows.Threading;
using System.Windows.Input;

namespace DentalNesting
{
	public partial class Nesting : IDisposable, INesting
	{
		/// <summary>
		/// Appends entries to the WinForms item collection m for the object in p. It returns
		/// without adding anything when an argument or the viewer object is null, or when the
		/// object is a HolderClampOpenAreaUIElement. Nothing is removed from m; the method only
		/// adds items after the existing ones.
		/// </summary>
		private void OnContextMenu(System.Windows.Forms.ToolStripItemCollection m, ObjectPartInfo p)
		{
			// onlyViewMode is true when no GUI mode is active. Every editing entry below (delete, duplicate,
			// stamp out, stabilizer creation) requires !onlyViewMode.
			bool onlyViewMode = this.NestingGUIMode == NestingGUIMode.None;

			if (m == null || p == null || p.ViewerObject == null)
				return;

			// seperator
			if (m.Count > 0 && !(m[m.Count - 1] is System.Windows.Forms.ToolStripSeparator))
				m.Add(new System.Windows.Forms.ToolStripSeparator());

			// bHasStabilizers guards against a second "create stabilizers" entry: the
			// reconstruction section sets it, and the later stabilizer section checks it.
			bool bIsReconstruction = false,
				 bHasStabilizers = false,
				 bIsMaterialBlock = false,
				 isForcedModification = false;

			// cache for later
			bool isReadonly = false;

			// forRec is set inside the forced-modification branch below and stays null for any
			// other object type. Every later section keys off it.
			Reconstruction forRec = null;
			Stabilizer forStab;

			// ************** check item types
			if (p.ViewerObject is HolderClampOpenAreaUIElement)
				return;

			// The else-if chain takes the first matching type. Later checks such as `forRec is
			// Stabilizer` and `forRec is MaterialBlock` show that these types can also sit in
			// forRec. A stabilizer or material block therefore reaches forRec through the as-cast,
			// but never sets bIsReconstruction.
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
				bIsMaterialBlock = true;
			}
			else if (p.ViewerObject is Reconstruction)
			{
				isForcedModification = true;
				bIsReconstruction = true;
			}

			// The material block saved before the first stamp-out counts as a material block even
			// when its runtime type did not match above. This keeps the delete and create-supports
			// entries away from it.
			if (p.ViewerObject == m_MaterialBlockBeforeFirstStampOut)
				bIsMaterialBlock = true;

			bool isAbrasiveProtection = false;
			// Checked after the type chain, so it overrides whatever that chain set for a
			// collider.
			if (p.ViewerObject is AbrasiveProtectionCollider)
			{
				isAbrasiveProtection = true;
				isForcedModification = true;
				// Abrasive protection gets only the non-editing entries: forcing onlyViewMode and the lock
				// and clearing bIsReconstruction removes delete, duplicate, stabilizer and
				// inclination actions.
				onlyViewMode = true; // prevent editing operations
				bIsReconstruction = false;
			}

			// *********** rec and stab objects only ***********
			if (isForcedModification)
			{
				// forRec stays null for a plain Support, because it is not cast to Reconstruction.
				// Supports are handled in their own section further down.
				forRec = p.ViewerObject as Reconstruction;

				// do not allow if grid or other things are fixes
				if (onlyViewMode)
				{
					// isReadonly marks the object as locked and suppresses all later
					// editing sections. Outside of onlyViewMode, only a support that is not a fixed
					// connector, or a reconstruction whose position is not fixed, stays unlocked.
					isReadonly = true;
				}
				else if (!(p.ViewerObject is Support) || (p.ViewerObject as Support).IsFixedConnector)
				{
					// A forced-modification object in edit mode is locked when it is neither an
					// unfixed support nor a reconstruction whose IsPositionFixed is false. For
					// example, a reconstruction with IsPositionFixed false stays editable, while a
					// MaterialBlock always ends up locked.
					if (!(p.ViewerObject is Reconstruction) || (p.ViewerObject as Reconstruction).IsPositionFixed)
					{
						isReadonly = true;
					}
				}
				// Repeats the lock for abrasive protection, so the outcome does not depend on the
				// branches above.
				if (isAbrasiveProtection) isReadonly = true;

				// create info label
				if (forRec != null)
				{
					// The label's Tag "DescriptionText" marks it as a non-command text line. Its
					// text is the translated word for height plus the reconstruction's nesting
					// height string.
					System.Windows.Forms.ToolStripLabel tl = new System.Windows.Forms.ToolStripLabel();
					tl.Tag = "DescriptionText";
					tl.Text = ConfigBase.Translation["Height"] + ": " + forRec.NestingHeightString();

					m.Add(tl);
				}

				// #### Remove
				if (!onlyViewMode && p.ViewerObject != null && isForcedModification && !bIsMaterialBlock)
				{
					// The clicked object goes into Tag, so the shared handler
					// ContextMenu_DestroyObject can tell which object to delete.
					System.Windows.Forms.ToolStripMenuItem mi = new System.Windows.Forms.ToolStripMenuItem((p.ViewerObject is Support) ? "Nesting.DeleteSupport" : "Nesting.DeleteReconstruction", null, new EventHandler(this.ContextMenu_DestroyObject)); // hack: Support and Reconstruction must be named differently, since Nesting.DeleteReconstruction is used
					mi.Image = ConfigBase.Icon.GetBitmap("Nesting.DeleteSupport");
					mi.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
					mi.Tag = p.ViewerObject;
					m.Add(mi);
				}

				// This entry checks edit mode but not isReadonly, so a locked reconstruction can
				// still be stamped out. When the "only when in CNC file" setting is on,
				// IsInCNCFile must be exactly true.
				if (!ApplicationSettings.NestingStampOutReconstructionIrreversibleDisabled && !onlyViewMode && forRec != null)
				{
					if ((forRec is Stabilizer ||
						forRec != null) &&
						(forRec.IsInCNCFile == true || !ApplicationSettings.NestingStampOutReconstructionIrreversibleOnlyWhenInCNCFile))
					{
						// The lambda captures forRec. The irreversible removal runs only on click,
						// with true as the second argument.
						System.Windows.Forms.ToolStripMenuItem mi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.RemoveMaterialFromBlock"], null, (sender, args) =>
						{
							RemoveReconstructionFromBlockUnrevertable(forRec, true);
						});
						mi.Image = ConfigBase.Icon.GetBitmap("StampOutReconstructions");
						mi.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
						m.Add(mi);
					}
				}
			}

			// stabilizer creation
			bool callCreateStabilizer = forRec != null && bIsReconstruction && !isReadonly && this.StabilizerAllowed;
			if (callCreateStabilizer)
			{
				callCreateStabilizer = false;

				// single tooth waxups
				if (forRec.PartsInLocalCS.Select(rpt => rpt.ToothNumber).Distinct().Where(tn => tn != 0).Count() > 1)
				{
					callCreateStabilizer = true;
				}
				// or element index based bridges
				else if (forRec.PartsInLocalCS.Select(rpt => rpt.ElementIndexInBridge).Distinct().Where(tn => tn != 0).Count() > 1)
				{
					callCreateStabilizer = true;
				}
				// or if it is a small STL
				else
				{
					// The last test uses the oriented XY bounding box. Creation is offered when
					// twice the longer of the two axis lengths exceeds 20. For example, lengths 6
					// and 9 give 18 (not offered), while 6 and 11 give 22 (offered).
					OBox3 bb = forRec.BoundingBoxO_XY;
					if (2 * Math.Max(bb.GetAxis(0).GetLength(), bb.GetAxis(1).GetLength()) > 20)
						callCreateStabilizer = true;
				}
			}

			// Only objects that matched the Reconstruction branch reach this point. Stabilizers,
			// material blocks and abrasive protection colliders are left out.
			if (bIsReconstruction)
			{
				// #### Duplicate
				if (!onlyViewMode)
				{
					System.Windows.Forms.ToolStripMenuItem mi = new System.Windows.Forms.ToolStripMenuItem("Nesting.Duplicate", null, this.ContextMenu_Duplicate);
					mi.Tag = p.ViewerObject;
					m.Add(mi);
				}

				// Enqueue is offered whether or not the object is locked, as long as the setting
				// allows it and a queue delegate is set. The click wraps forRec in a one-element
				// list.
				if (ApplicationSettings.NestingAllowEnqueueNestedConstruction &&
					EnqueueToNestingQueueDelegate != null)
				{
					// #### add to queue
					System.Windows.Forms.ToolStripMenuItem mi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.Enqueue"], null, (s, e) =>
					{
						EnqueueToNestingQueueDelegate(new List<Reconstruction> { forRec }, true);
					}, "Nesting.Enqueue");
					mi.Tag = p.ViewerObject;
					m.Add(mi);
				}

				// #### import external nesting information
				if (!isReadonly &&
					!onlyViewMode)
				{
					if (ApplicationSettings.NestingAllowImportOfExternalPlacement &&
						forRec != null)
					{
						// Placement from external nesting data is offered only when an imported
						// blank matrix is present. The entry is drawn in the bold headline font to
						// stand out.
						if (forRec.ExternalNestingInformationBlankMatrix != null)
						{
							var mi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.ReconstructionPlacementByExternalNesting"], null, (sender, args) =>
							{
								// Places the reconstruction from the imported data, passing false
								// and the current 4-axis movement limit, then forces a redraw of
								// the scene that owns the reconstruction.
								PlaceReconstructionAccordingToExternalImportedNestingInformation(forRec, false, Limit4AxisMachineMovement);
								forRec.Scene.EnforceDrawNow();
							});

							mi.Font = ExoToolStripRenderer.DefaultMenuItemFontHeadlineBold;
							m.Add(mi);
						}
					}

					// #### stabilizers
					if (callCreateStabilizer &&
						forRec != null &&
						!bHasStabilizers)
					{
						// These two flags choose between a single "create stabilizers" entry and a
						// submenu with library and dynamic variants.
						bool stabilizerLibraryOnly = false;
						bool stabilizerAutoLibraryOnly = false;

						if (this.CreateStabilizerDelegate != null)
						{
							// materialblock settings
							if (MaterialBlock != null)
							{
								MaterialBlockTypeDescriptor mbtd = MaterialBlock.MaterialDescriptorInstance;
								// When the block has a material descriptor, its
								// UseStabilizerLibrary flag decides. Without a descriptor, the
								// application setting decides.
								if ((mbtd == null && ApplicationSettings.NestingUseStabilizerLibrary) || (mbtd != null && mbtd.UseStabilizerLibrary))
									stabilizerLibraryOnly = true;

								if (mbtd != null)
								{
									// stabilizerAutoLibraryOnly becomes true whenever library use
									// is not forced to "only", either by the descriptor or by the
									// setting when there is no descriptor.
									if (!mbtd.UseStabilizerLibraryOnly)
										stabilizerAutoLibraryOnly = true;
								}
								else if (!ApplicationSettings.NestingUseStabilizerLibraryOnly)
									stabilizerAutoLibraryOnly = true;
							}
							else
							{
								if (ApplicationSettings.NestingUseStabilizerLibraryOnly)
									stabilizerLibraryOnly = true;
							}
						}
						else
						{
							// Without a CreateStabilizerDelegate only the auto flag is set.
							// Because stabilizerLibraryOnly stays false, the single dynamic entry
							// is shown.
							stabilizerAutoLibraryOnly = true;
						}

						// dynamic stabilizers
						if (!stabilizerAutoLibraryOnly || !stabilizerLibraryOnly) // if library only then no dynamic stabilizers are allowed
						{
							var mi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.CreateStabilizers"], null, (sender, args) =>
							{
								// Shift is read when the item is clicked, not when the menu is
								// built, so holding Shift during the click changes the call.
								bool SHIFT = (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) != 0;
								this.CreateStabilizer(forRec, SHIFT);
								Scene.EnforceDrawNow();
							});
							mi.Tag = p.ViewerObject;
							// The item's Name is used only when icons are not hidden by the
							// setting, so Name is left empty otherwise.
							if (!ApplicationSettings.NestingCreateStabilizerContextMenuHideIcon) mi.Name = "Nesting.CreateStabilizers";
							m.Add(mi);
						}
						else
						{
							var subMenu = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.CreateStabilizers"]);
							if (!ApplicationSettings.NestingCreateStabilizerContextMenuHideIcon) subMenu.Name = "Nesting.CreateStabilizers";

							// library stabilizers
							{
								var mi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.CreateStabilizer.FromLibrary"], null, (sender, args) =>
								{
									bool SHIFT = (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) != 0;
									// The trailing flags select library-only creation here and
									// dynamic-only creation in the sibling entry below.
									this.CreateStabilizer(forRec, SHIFT, true, false);
									Scene.EnforceDrawNow();
								});
								mi.Tag = p.ViewerObject;
								if (!ApplicationSettings.NestingCreateStabilizerContextMenuHideIcon) mi.Name = "Nesting.CreateStabilizer.FromLibrary";
								subMenu.DropDownItems.Add(mi);
							}

							// dynamic stabilizers
							{
								var mi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.CreateStabilizer.Dynamic"], null, (sender, args) =>
								{
									bool SHIFT = (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) != 0;
									this.CreateStabilizer(forRec, SHIFT, false, true);
									Scene.EnforceDrawNow();
								});
								mi.Tag = p.ViewerObject;
								if (!ApplicationSettings.NestingCreateStabilizerContextMenuHideIcon) mi.Name = "Nesting.CreateStabilizer.Dynamic";
								subMenu.DropDownItems.Add(mi);
							}

							m.Add(subMenu);
						}
						// Marks the entry as added, so the stabilizer section below does not add a
						// second create entry for the same click.
						bHasStabilizers = true;
					}
				}
			}

			// ************** Stabilizers
			forStab = forRec as Stabilizer;
			if (forStab == null &&
				forRec != null)
			{
				forStab = forRec.Stabilizer;
			}

			// All stabilizer entries need a stabilizer with geometry, attached to a reconstruction
			// with geometry, on an object that is not locked. An empty mesh on either side hides
			// the whole section.
			if (forStab != null &&
				forStab.TriangleCount > 0 &&
				forStab.Reconstruction != null &&
				forStab.Reconstruction.TriangleCount > 0 &&
				!isReadonly)
			{
				// stabilizer creation
				if (!isReadonly && !bHasStabilizers)
				{
					System.Windows.Forms.ToolStripMenuItem mi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.CreateStabilizers"], null, (sender, args) =>
					{
						bool SHIFT = (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) != 0;
						// Regeneration passes StabilizerLoadedFromLibrary, so it uses the same
						// source (library or not) as the existing stabilizer.
						this.CreateStabilizer(forStab.Reconstruction, SHIFT, forStab.StabilizerLoadedFromLibrary);
						Scene.EnforceDrawNow();
					});
					mi.Tag = p.ViewerObject;
					if (!ApplicationSettings.NestingCreateStabilizerContextMenuHideIcon) mi.Name = "Nesting.CreateStabilizers";
					// A red label flags an invalid stabilizer without blocking regeneration.
					if (forStab.IsInvalidStabilizer)
						mi.ForeColor = System.Drawing.Color.Red;
					m.Add(mi);
					bHasStabilizers = true;
				}

				var recoOfStab = forStab.Reconstruction;
				if (recoOfStab != null)
				{
					// toggle
					{
						System.Windows.Forms.ToolStripMenuItem mi = new(ConfigBase.Translation["Nesting.ToggleStabilizerSide"], null, (sender, args) =>
						{
							foreach (var s in recoOfStab.Supports)
							{
								// Because ^ binds tighter than ??, an explicitly stored value is
								// negated as it stands. Otherwise the estimate XOR the current
								// toggle state is negated. For example, with no stored value,
								// estimate true and toggle false, the support gets false. The
								// stabilizer is then rebuilt, with StabilizerToggledBuccalSide
								// passed where other entries pass the Shift state.
								s.IsSupportUsedForNextStabilizer = !(s.IsSupportUsedForNextStabilizer ?? s.IsSupportUsedForNextStabilizerEstimate ^ forStab.StabilizerToggledBuccalSide);
							}
							this.CreateStabilizer(forStab.Reconstruction, forStab.StabilizerToggledBuccalSide);
							Scene.EnforceDrawNow();
						});
						mi.Image = ConfigBase.Icon.GetBitmap("Nesting.ToggleStabilizerSide");
						mi.Tag = p.ViewerObject;
						m.Add(mi);
					}
				}

				// delete
				if (!isReadonly)
				{
					// Deleting goes through RemoveReconstruction with the stabilizer object
					// itself. The reconstruction is not affected.
					System.Windows.Forms.ToolStripMenuItem mi2 = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.DeleteStabilizer"], null, (sender, args) =>
					{
						this.RemoveReconstruction(forStab);
						Scene.EnforceDrawNow();
					});
					mi2.Image = ConfigBase.Icon.GetBitmap("Nesting.DestroyObject");
					mi2.Tag = p.ViewerObject;
					m.Add(mi2);
				}

				// When a reconstruction was clicked and its stabilizer is hidden (opacity at or
				// below zero), this offers to show the stabilizer. When the stabilizer was
				// clicked, the else branch offers to show its hidden reconstruction instead.
				if (forRec != null && forStab != null && forRec != forStab && forStab.OpacitySignedWithVisibility <= 0)
				{
					var mi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["ShowAll"] + " : " + ConfigBase.Translation["Nesting.Stabilizer"], null,
						(sender, args) =>
						{
							forStab.OpacitySignedWithVisibility = 1;
							Scene.EnforceDrawNow();
						});
					mi.Image = ConfigBase.Icon.GetBitmap("Nesting.ShowBlock");
					mi.Tag = p.ViewerObject;
					m.Add(mi);
				}
				else if (forRec == forStab && forStab != null && forStab.Reconstruction != null && forStab.Reconstruction.OpacitySignedWithVisibility <= 0)
				{
					// show corresponding material block
					var mi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["ShowAll"] + " : " + ConfigBase.Translation["Nesting.Reconstruction"], null,
						(sender, args) =>
						{
							// Setting the signed opacity to 1 makes the object visible again at
							// full opacity.
							forStab.Reconstruction.OpacitySignedWithVisibility = 1;
							Scene.EnforceDrawNow();
						});
					mi.Image = ConfigBase.Icon.GetBitmap("Nesting.ShowAllReconstructions");
					mi.Tag = p.ViewerObject;
					m.Add(mi);
				}

			}

			// #### CNC backup kram
			if (forRec != null && !(forRec is Stabilizer) && !(forRec is MaterialBlock))
			{
				// show CNC
				if (forRec.IsInCNCFile == true)
				{
					if (!ApplicationSettings.NestingShowCNCButtonsHiddenInGUIEverywhere)
					{
						var mi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.ShowCNC"], null, (s, e) =>
						{
							// The second argument selects the plain CNC view here and the
							// simulation in the next entry.
							ShowCNCFileForConstruction(forRec, false);
						});
						mi.Tag = p.ViewerObject;
						m.Add(mi);
					}

					// show simulation
					if (ApplicationSettings.NestingShowSimulationButtonInContextMenu &&
						ApplicationSettings.NestingShowSimulationButtonAllowed &&
						!string.IsNullOrWhiteSpace(forRec.IsInCNCFileAndHasSimulationFileName))
					{
						var mi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["NestingContextMenu.ShowSimulation"], null, (s, e) =>
						{
							ShowCNCFileForConstruction(forRec, true);
						});
						mi.ToolTipText = ConfigBase.Translation["NestingContextMenu.ShowSimulation.ToolTip"];
						mi.Tag = p.ViewerObject;
						m.Add(mi);
					}

					// Shows the last CNC file found during refresh, as a disabled label holding
					// only the file name. If Path.GetFileName throws, the exception is ignored and
					// the full stored string is shown.
					string filename = forRec.IsInCNCFileLastFoundFileDuringRefresh;
					if (!string.IsNullOrEmpty(filename))
					{
						try
						{
							filename = Path.GetFileName(filename);
						}
						catch (Exception) { }

						var ti = new System.Windows.Forms.ToolStripLabel("(" + filename + ")");
						ti.Enabled = false;
						m.Add(ti);
					}

					// Production entries need the setting, a machine descriptor with a non-empty
					// copy target, and a delegate to run production.
					if (ApplicationSettings.NestingShowEnqueueToProductionInContextMenu &&
						CurrentMachineDescriptor != null &&
						!string.IsNullOrEmpty(CurrentMachineDescriptor.ProductionCopyTarget) &&
						NestingRunProductionDelegate != null)
					{
						// check if actual file still exists
						var ttspath = forRec.IsInCNCFileLastFoundFileDuringRefresh;
						// The file is checked on disk each time the menu opens, so no production
						// entry is offered once the file has been moved or deleted.
						if (!string.IsNullOrEmpty(ttspath) &&
							System.IO.File.Exists(ttspath))
						{
							bool bExec = CurrentMachineDescriptor.HasProductionExecutable;
							bool bQueue = CurrentMachineDescriptor.HasProductionQueue;
							System.Windows.Forms.ToolStripMenuItem ti1 = null;
							System.Windows.Forms.ToolStripMenuItem ti2 = null;

							if (bQueue)
							{
								ti1 = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["NestingBlock.EnqueueForProduction"], null, (s, e) =>
								{
									// The third argument is true for enqueueing and null for
									// direct invocation (see the next entry).
									NestingRunProductionDelegate(this, forRec, true);
								});
							}

							if (bExec)
							{
								ti2 = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["NestingBlock.InvokeProduction"], null, (s, e) =>
								{
									NestingRunProductionDelegate(this, forRec, null);
								});
							}

							// With both queue and executable available, the two entries go into a
							// submenu that uses the invoke label. With only one available, that
							// entry is added directly.
							if (bExec && bQueue)
							{
								System.Windows.Forms.ToolStripMenuItem ti3 = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["NestingBlock.InvokeProduction"]);
								ti3.DropDownItems.Add(ti1);
								ti3.DropDownItems.Add(ti2);
								m.Add(ti3);
							}
							else if (bExec)
							{
								m.Add(ti2);
							}
							else if (bQueue)
							{
								m.Add(ti1);
							}
						}
					}
				}
			}

			// #### Reactivate fixed constructions
			if (forRec != null && !(forRec is Stabilizer) && !isAbrasiveProtection && !(forRec is MaterialBlock))
			{
				// Reactivation is offered even when editing is otherwise disabled by onlyViewMode or the
				// lock.
				if (forRec.IsInCNCFile == true || forRec is FixedReconstructions)
				{
					var mi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.ReactivateFixedConstruction"], null, (sender, args) =>
					{
						var frec = forRec;
						// The ref argument goes through a separate local, so if the call replaces
						// the reference, the forRec captured by the other menu lambdas stays
						// unchanged.
						ReactivateToAllowChanges(ref frec, true, true);
					});
					mi.Tag = p.ViewerObject;
					m.Add(mi);
				}
			}

			// #### non connection settigns
			if (!isReadonly)
			{
				// #### reset inclination
				if (forRec != null)
				{
					if (bIsReconstruction || p.ViewerObject is Stabilizer)
					{
						// Compares the current milling axis with the one from the default
						// inclination limits. The entry appears only when the default axis is
						// finite, non-zero and differs noticeably. For unit vectors, a dot product
						// below 0.9999 means an angle of more than about 0.8 degrees.
						Vec3 currentAxis = forRec.CalculateMillingAxis(true);
						Vec3 defaultAxis = forRec.CalculateMillingAxis(true, ClampMachineAxisLimits.DefaultInclination);

						// overwrite when there is no optimum
						if (!defaultAxis.isNaN_Or_Infinity &&
							!defaultAxis.isZeroVector &&
							currentAxis != defaultAxis &&
							currentAxis.Dot(defaultAxis) < 0.9999)
						{
							// recalculate machine axis
							System.Windows.Forms.ToolStripMenuItem mi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.ResetInclination"], null, ContextMenu_ResetNestAxes);
							mi.Tag = p.ViewerObject;
							mi.ToolTipText = ConfigBase.Translation["Nesting.ResetInclination.Description"];
							m.Add(mi);
						}
					}
				}

				// update inclination
				if (ApplicationSettings.NestingShowCorrectInclinationInContextMenu &&
					forRec != null)
				{
					if (bIsReconstruction || p.ViewerObject is Stabilizer)
					{
						// Same test as above against the manual-rotation limits, behind its own
						// setting, leading to ContextMenu_FixNestAxes.
						Vec3 currentAxis = forRec.CalculateMillingAxis(true);
						Vec3 newAxis = forRec.CalculateMillingAxis(true, ClampMachineAxisLimits.ManualRotation);

						// overwrite when there is no optimum
						if (!newAxis.isNaN_Or_Infinity &&
							!newAxis.isZeroVector &&
							currentAxis != newAxis &&
							currentAxis.Dot(newAxis) < 0.9999)
						{
							// recalculate machine axis
							System.Windows.Forms.ToolStripMenuItem mi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.CorrectInclination"], null, ContextMenu_FixNestAxes);
							mi.Tag = p.ViewerObject;
							mi.ToolTipText = ConfigBase.Translation["Nesting.CorrectInclination.Description"];
							m.Add(mi);
						}
					}
				}

				// #### Resetting of 4 axis
				if (bIsReconstruction &&
					!(p.ViewerObject is Stabilizer) &&
					!forRec.IsPositionFixed)
				{
					// Rotate 4 axis
					if (Is4AxisMachine)
					{
						System.Windows.Forms.ToolStripMenuItem mi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.Reset4Axis"], null, ContextMenu_BestFitRotationFor4AxisMachines);
						mi.Tag = p.ViewerObject;
						mi.ToolTipText = ConfigBase.Translation["Nesting.Reset4Axis.Description"];
						m.Add(mi);

						// The 180-degree turn is offered only when
						// FreeRotationPossibleOn4AxisMachines is exactly false. A null value hides
						// it.
						if (forRec.FreeRotationPossibleOn4AxisMachines == false)
						{
							System.Windows.Forms.ToolStripMenuItem mi2 = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.Rotate4Axis180"], null, (sender, args) =>
							{
								// Builds a half-turn about Z through the reconstruction's location
								// and appends it to the world matrix. The attached stabilizer gets
								// the same matrix, so it moves with the reconstruction.
								var m4 = Matrix4.Rotation(Vec3.AxisZ, Math.PI, forRec.Location);
								forRec.MatrixToWorld = forRec.MatrixToWorld * m4;
								if (forRec.Stabilizer != null)
								{
									forRec.Stabilizer.MatrixToWorld = forRec.Stabilizer.MatrixToWorld * m4;
								}
								forRec.Viewer.EnforceDrawNow();
							});
							mi2.Tag = p.ViewerObject;
							mi2.ToolTipText = ConfigBase.Translation["Nesting.Rotate4Axis180.Description"];
							m.Add(mi2);
						}
					}

					// #### Move down
					if (forRec != null &&
						ApplicationSettings.NestingMinimizeHeightButtonAllowed)
					{
						// Height minimization is offered when positioning is not restricted to Z.
						// Under that restriction, it is offered only if the "only when lock
						// inclination is off" setting is not set.
						if (!RestrictPositioningToZ || (!ApplicationSettings.NestingMinimizeHeightButtonAllowedOnlyWhenLockInclinationIsOff))
						{
							System.Windows.Forms.ToolStripMenuItem mi2 = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.MinimizeHeightInContextMenu"], null, (sender, args) =>
							{
								MinimizeReconstructionHeight(new List<Reconstruction>() { forRec });
							});
							mi2.Tag = p.ViewerObject;
							mi2.ToolTipText = ConfigBase.Translation["Nesting.MinimizeHeightButton.ToolTip"];
							mi2.Image = ConfigBase.Icon.GetBitmap("Nesting.MinimizeHeightInContextMenu");
							mi2.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
							m.Add(mi2);
						}
					}
				}

				// #### supports
				if (forRec != null)
				{
					// The support submenu needs at least one support and a connectable
					// reconstruction.
					if (forRec.Supports.Count > 0 && forRec.IsConnectable)
					{
						var submenu = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.UpdateSupports"]);
						submenu.Image = ConfigBase.Icon.GetBitmap("Nesting.UpdateSupports");
						submenu.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;

						System.Windows.Forms.ToolStripMenuItem mi2 = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.SupportPosition"], null, (sender, args) =>
						{
							// forRec was captured non-null at build time, so the redraw after the
							// guarded update does not fail.
							if (forRec != null)
								forRec.UpdateSupports(false, false, false);
							forRec.Viewer.EnforceDrawNow();
						});
						mi2.Image = ConfigBase.Icon.GetBitmap("Nesting.SupportPinPosition");
						mi2.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
						mi2.Tag = p.ViewerObject;
						submenu.DropDownItems.Add(mi2);

						System.Windows.Forms.ToolStripMenuItem mi3 = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.SupportDiameter"], null, (sender, args) =>
						{
							if (forRec != null)
								forRec.UpdateSupports(true);
							forRec.Viewer.EnforceDrawNow();
						});
						mi3.Image = ConfigBase.Icon.GetBitmap("Nesting.SupportPinDiameter");
						mi3.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
						mi3.Tag = p.ViewerObject;
						submenu.DropDownItems.Add(mi3);



						System.Windows.Forms.ToolStripMenuItem mi5 = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.SupportDisconnectAfterMilling"], null, (sender, args) =>
						{
							if (forRec != null)
							{
								foreach (var s in forRec.Supports)
								{
									// Resets each support's disconnect setting from the nesting
									// settings, then marks the written status as invalid so the
									// change is noticed for output.
									s.DisconnectAfterMillingSetFromNestingSettings(true);
								}
								forRec.Viewer.EnforceDrawNow();
								NestingInvalidateWrittenStatus();
							}
						}, "Nesting.SupportDisconnectAfterMilling");

						mi5.Tag = p.ViewerObject;
						submenu.DropDownItems.Add(mi5);



						System.Windows.Forms.ToolStripMenuItem mi4 = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.DeleteSupports"], null, (sender, args) =>
						{
							if (forRec != null)
							{
								forRec.DeleteSupports();
							}
						});
						mi4.Image = ConfigBase.Icon.GetBitmap("Nesting.DeleteSupport");
						mi4.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
						mi4.Tag = p.ViewerObject;
						submenu.DropDownItems.Add(mi4);

						// ### show
						var hidden = forRec.Supports.Exists(s => s.OpacitySignedWithVisibility <= 0);
						// hidden is computed when the menu is built. On click, if any support was
						// hidden, all supports are shown at opacity 1. Otherwise all are hidden
						// through Visible. For example, three supports with one hidden become
						// three visible supports.
						System.Windows.Forms.ToolStripMenuItem mi6 = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["ShowHideObjects"], null, (sender, args) =>
						{
							if (forRec != null && forRec.Supports.Count > 0)
							{
								foreach (var supp in forRec.Supports)
								{
									if (!hidden)
										supp.Visible = false;
									else
										supp.OpacitySignedWithVisibility = 1f;
								}

								forRec.Viewer.EnforceDrawNow();
							}

						});
						mi6.Image = ConfigBase.Icon.GetBitmap("Nesting.ShowHideObjects");
						mi6.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
						mi6.Tag = p.ViewerObject;
						// Bold marks that the click will show supports rather than hide them.
						if (hidden)
							mi6.Font = ExoToolStripRenderer.DefaultMenuItemFontHeadlineBold;
						submenu.DropDownItems.Add(mi6);
						m.Add(submenu);
					}
				}

				// #### allow toperation
				if (forRec != null)
				{
					if (forRec.IsConnectable)
					{
						// The preparation-area toggle appears when there are no supports yet, when
						// the setting always shows it, or when the reconstruction or part type
						// overrides it. A material block must also be present.
						if (forRec.Supports.Count == 0 || ApplicationSettings.NestingAllowSupportToPreparationAreaAlwaysShowInContextMenu || forRec.AllowSupportToPreparationAreaIsOverriddenByRecoOrPartType == true)
						{
							if (MaterialBlock != null)
							{
								if (ApplicationSettings.NestingAllowSupportToPreparationArea || (forRec.AllowSupportToPreparationAreaIsOverriddenByRecoOrPartType == true || ApplicationSettings.NestingAllowSupportToPreparationAreaAlwaysShowInContextMenu))
								{
									System.Windows.Forms.ToolStripMenuItem mi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.AllowSupportToPreparationArea"], null, (sender, args) =>
									{
										if (forRec != null)
										{
											// Flips the flag and then rebuilds supports. New ones
											// are created when none exist, and existing ones are
											// updated otherwise. The written status is then
											// invalidated.
											forRec.AllowSupportToPreparationArea = !forRec.AllowSupportToPreparationArea;
											if (forRec.Supports.Count == 0)
												CreateSupports(forRec);
											else
												forRec.UpdateSupports();

											NestingInvalidateWrittenStatus(true, false);
											forRec.Viewer.EnforceDrawNow();
										}
									});
									mi.Tag = p.ViewerObject;
									// The check mark mirrors the flag at build time. The click
									// handler reads the live value, so flipping it stays correct.
									mi.Checked = forRec.AllowSupportToPreparationArea;

									m.Add(mi);
								}
							}
						}
					}
				}

				// #### create supports
				if (forRec != null)
				{
					// Create supports is offered when none exist or when the reconstruction
					// reports that they are required, and never for material blocks.
					if (forRec.Supports.Count == 0 || forRec.CreateSupportsRequired)
					{
						if (forRec.IsConnectable && !(forRec is MaterialBlock) && !bIsMaterialBlock)
						{
							System.Windows.Forms.ToolStripMenuItem mi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.CreateSupports"], null, (sender, args) =>
							{
								if (forRec != null)
									this.CreateSupports(forRec);
							});
							mi.Tag = p.ViewerObject;
							mi.Image = ConfigBase.Icon.GetBitmap("Nesting.CreateSupports");
							mi.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
							m.Add(mi);
						}
					}
				}

				// ####################################################
				if (p.ViewerObject is Support)
				{
					// Entries for a clicked support. The outer !isReadonly means only supports
					// that are not fixed connectors get here, and only in an editing GUI mode.
					Support thisSupport = p.ViewerObject as Support;

					// Offers to show each end of the support on its own, but only when that end
					// has geometry and is currently hidden.
					if (thisSupport.FromReconstruction != null && thisSupport.FromReconstruction.OpacitySignedWithVisibility <= 0 && thisSupport.FromReconstruction.TriangleCount > 0)
					{
						var mi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["ShowAll"] + " : " + thisSupport.FromReconstruction.Name, null, (sender, args) =>
						{
							thisSupport.FromReconstruction.OpacitySignedWithVisibility = 1;
							Scene.EnforceDrawNow();
						});
						mi.Image = ConfigBase.Icon.GetBitmap("Nesting.ShowAllReconstructions");
						mi.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
						mi.Tag = p.ViewerObject;
						m.Add(mi);

					}

					if (thisSupport.ToReconstruction != null && thisSupport.ToReconstruction.OpacitySignedWithVisibility <= 0 && thisSupport.ToReconstruction.TriangleCount > 0)
					{
						var mi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["ShowAll"] + " : " + thisSupport.ToReconstruction.Name, null, (sender, args) =>
						{
							thisSupport.ToReconstruction.OpacitySignedWithVisibility = 1;
							Scene.EnforceDrawNow();
						});
						mi.Image = ConfigBase.Icon.GetBitmap("Nesting.ShowBlock");
						mi.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
						mi.Tag = p.ViewerObject;
						m.Add(mi);
					}

					// The update and disconnect options need both ends of the support to be
					// connectable. forRec is always null for a support, so the MaterialBlock test
					// never excludes it.
					if (thisSupport.FromReconstruction != null &&
						thisSupport.FromReconstruction.IsConnectable &&
						thisSupport.ToReconstruction != null &&
						thisSupport.ToReconstruction.IsConnectable &&
						!(forRec is MaterialBlock))
					{
						System.Windows.Forms.ToolStripMenuItem mi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.UpdateSupports"], null, (sender, args) =>
						{
							// The update uses UpdateAndColorOnFail, and the red text below shows
							// that the support is already invalid.
							thisSupport.UpdateAndColorOnFail(true);
						});
						mi.Image = ConfigBase.Icon.GetBitmap("Nesting.UpdateSupportPins");
						mi.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
						if (thisSupport.IsInvalid)
							mi.ForeColor = System.Drawing.Color.Red;
						m.Add(mi);

						// ### support disconnect
						if (DisconnectAfterMillingMultiType && !DisconnectAfterMillingForbidden)
						{
							System.Windows.Forms.ToolStripMenuItem submenu = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.SupportDisconnectAfterMilling"], null, null, "Nesting.SupportDisconnectAfterMilling");

							System.Windows.Forms.ToolStripMenuItem mi2 = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["No"], null, this.ContextMenu_SupportDisconnectAfterMillingNo);
							mi2.Checked = thisSupport.DisconnectAfterMillingType == DisconnectAfterMillingType.No;
							mi2.Tag = p.ViewerObject;
							submenu.DropDownItems.Add(mi2);

							System.Windows.Forms.ToolStripMenuItem mi3 = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.CutSupportInMiddle"], null, this.ContextMenu_SupportDisconnectAfterMillingMiddle);
							mi3.Checked = thisSupport.DisconnectAfterMillingType == DisconnectAfterMillingType.Middle;
							mi3.Tag = p.ViewerObject;
							submenu.DropDownItems.Add(mi3);

							System.Windows.Forms.ToolStripMenuItem mi4 = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.CutSupportOnReconstruction"], null, this.ContextMenu_SupportDisconnectAfterMillingOnReconstruction);
							mi4.Checked = thisSupport.DisconnectAfterMillingType == DisconnectAfterMillingType.OnReconstructionSurface;
							mi4.Tag = p.ViewerObject;
							submenu.DropDownItems.Add(mi4);

							m.Add(submenu);
						}
						else
						{
							// disabling disconnections for a reconstruction is common in automatic nestings,
							// so if no disconnection was yet specified then the user still must be able to create them if dynamic generation is chosen in menu
							if (!DisconnectAfterMillingForbidden || thisSupport.DisconnectAfterMillingType != DisconnectAfterMillingType.No)
							{
								// The single toggle's check state shows whether any disconnect
								// type other than No is set.
								System.Windows.Forms.ToolStripMenuItem mi4 = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.SupportDisconnectAfterMilling"], null, this.ContextMenu_SupportDisconnectAfterMillingToggle);
								mi4.Checked = thisSupport.DisconnectAfterMillingType != DisconnectAfterMillingType.No;
								mi4.Tag = p.ViewerObject;
								m.Add(mi4);
							}
						}

						// ### support disconnect percentage
						if (thisSupport.DisconnectAfterMillingType != DisconnectAfterMillingType.No &&
							CurrentMachineDescriptor != null &&
							CurrentMachineDescriptor != null && CurrentMachineDescriptor.RunCNCSettings.DisconnectAfterMillingPercentageSupported)
						{
							// The allowed values are fixed, from 0 to 100 in steps of 10.
							List<int> allowedPercentages = new List<int> { 0, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 };

							// apply fallback
							double percentage = double.IsNaN(thisSupport.DisconnectAfterMillingPercentage) || 
								double.IsInfinity(thisSupport.DisconnectAfterMillingPercentage) ? 0 : thisSupport.DisconnectAfterMillingPercentage;

							// find nearest value in allowed percentages
							int closestPercentage = allowedPercentages[0];
							// Strict greater-than keeps the earlier, lower value on a tie. For
							// example, 35 stays at 30 (both are 5 away), 37 moves to 40, 140
							// clamps to 100, and NaN or infinity counts as 0.
							foreach (var p2 in allowedPercentages)
							{
								if (Math.Abs(percentage - closestPercentage) > Math.Abs(percentage - p2)) closestPercentage = p2;
							}

							// create submenu for percentages
							System.Windows.Forms.ToolStripMenuItem submenu = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.SupportDisconnectPercentage"]);
							m.Add(submenu);

							foreach (int p2 in allowedPercentages)
							{
								var mi9 = new System.Windows.Forms.ToolStripMenuItem(p2.ToString() + "%", null, this.ContextMenu_SupportDisconnectAfterMillingPercentage);
								mi9.Checked = p2 == closestPercentage;
								mi9.Font = ExoToolStripRenderer.DefaultMenuItemFontHeadlineBold;
								// The Tag pairs the support with the chosen percentage, so one
								// shared handler serves all eleven entries.
								mi9.Tag = new KeyValuePair<Support, int>(p.ViewerObject as Support, p2);
								submenu.DropDownItems.Add(mi9);
							}
						}

					}

					// toggle isusedfornextstabilizer
					{
						// The current value, or the estimate when none is stored, is captured at
						// build time. The click stores its negation as an explicit value.
						var old = thisSupport.IsSupportUsedForNextStabilizer ?? thisSupport.IsSupportUsedForNextStabilizerEstimate;
						var mi = new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.IsSupportUsedForNextStabilizer"], null, (sender, args) =>
						{
							thisSupport.IsSupportUsedForNextStabilizer = !old;
						}, "Nesting.IsSupportUsedForNextStabilizer");
						// Bold marks a support whose value is explicitly stored, or one where
						// either connected reconstruction has a stabilizer.
						if (thisSupport.IsSupportUsedForNextStabilizer.HasValue || thisSupport.IsStabilizerOnOneOfBothReconstructions)
							mi.Font = ExoToolStripRenderer.DefaultMenuItemFontHeadlineBold;
						// CheckOnClick flips the check mark in the menu, in step with the value
						// the handler stores.
						mi.CheckOnClick = true;
						mi.CheckState = old ? System.Windows.Forms.CheckState.Checked : System.Windows.Forms.CheckState.Unchecked;
						if (thisSupport.IsInvalid)
							mi.ForeColor = System.Drawing.Color.Red;
						m.Add(mi);
					}
				}
			}

			// free access
			if (ApplicationSettings.ShowExpertMenu)
			{
				// The data dump entry depends only on the expert-menu setting, so it appears even
				// for locked objects and in view-only mode.
				m.Add(new System.Windows.Forms.ToolStripMenuItem(ConfigBase.Translation["Nesting.DumpData"], null, ContextMenu_DumpData));
			}
		}
	}
}
