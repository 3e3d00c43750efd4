/*
 * Part of the Nesting class that handles scene mouse events, removes supports, reconstructions and
 * stabilizers, tears the object down, loads material blocks, and builds two meshes derived from
 * the material block. CreateSupportHolderConnectorMesh fills the support holder area from the
 * block type descriptor, either as a mesh file or as a cylinder. It also sets a force flag. The
 * next read of MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway
 * consumes that flag and rebuilds a trimmed copy of the block from the holder area and its axis.
 * Clear and Dispose depend on RemoveSupport and RemoveReconstruction to unregister objects before
 * they are disposed.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Windows.Forms;
using System.Windows.Threading;

using Microsoft.VisualBasic;
using System.Diagnostics.Contracts;

using DentalBaseDotNet;
using DentalHelperLib;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using System.Runtime.CompilerServices;
using System.Reflection.Metadata.Ecma335;

using static System.Collections.Specialized.BitVector32;
using ExoNetBinarySerialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using System.Xml.Linq;

namespace DentalNesting
{
	public partial class Nesting : IDisposable {

        private void m_scene_OnMouseDownObject(ViewerMouseEventArgs argsMayBeNull) {
			// The scene and the event wrapper may both be null. In either case nothing is done.
			if (m_scene == null || argsMayBeNull == null)
				return;
			
			MouseEventArgs m = argsMayBeNull.MouseEventArgs;
		}

		private void m_scene_OnMouseUpObject(ViewerMouseEventArgs argsMayBeNull) {
			if(m_scene == null || argsMayBeNull == null)
				return;
			if(argsMayBeNull.MouseEventArgs == null)
				return;
			// True only when the left button caused the event and, at the moment of the check, the
			// global button state is only left or nothing. Example: releasing left while the right
			// button is still held gives Control.MouseButtons == Right, so the value is false.
			bool isLeftWhileOtherKeysAreNotPressed = argsMayBeNull.MouseEventArgs.Button == MouseButtons.Left && (Control.MouseButtons == MouseButtons.Left || Control.MouseButtons == MouseButtons.None);

			if(m_scene.IsMouseViewIsActivated) {
				return;		//MouseView default action while mouse down - no clicking actions
			}

			// Clicks toggle a reconstruction only in the clamp open-area definition mode, only
			// while that definition is allowed, and only on a plain left click.
			if (NestingGUIMode == NestingGUIMode.DefineHolderClampOpenAreaDefinitionOnReconstructions && NestingClampHolderOpenAreaDefinitionAllowed && isLeftWhileOtherKeysAreNotPressed) {
                Reconstruction r = argsMayBeNull.ViewerObject as Reconstruction;
                if(r != null && !r.IsPositionFixed) {
                    // The exact type check excludes derived types. Stabilizer is one of them,
                    // since Clear passes stabilizers to RemoveReconstruction.
                    if(r.GetType() == typeof(Reconstruction)) {
                        // Flips the current flag of the clicked reconstruction, so each qualifying
                        // click alternates it on and off.
                        SetHolderClampOpenAreaDefinitionUsedInReconstruction(r, !r.HolderClampOpenAreaDefinitionUsedInReconstruction, true, true, true);
                    }	
				}
                // In this mode the handler ends here even if the clicked object was not a movable
                // reconstruction.
                return;
            }
        }

        /// <summary>
        /// Creates the dummy for the current MaterialBlock only when the property reads null. The
        /// result is read back through the getter, which yields null whenever m_Reconstructions is
        /// null.
        /// </summary>
        public MaterialBlockBorderDummyTop GetOrCreateMaterialBlockBorderDummyTop() {
            if(this.MaterialBlockBorderDummyTop == null)
                this.MaterialBlockBorderDummyTop = new MaterialBlockBorderDummyTop(this, this.MaterialBlock);
            return this.MaterialBlockBorderDummyTop;
        }
        /// <summary>
        /// The getter hides the stored instance while m_Reconstructions is null. The setter
        /// disposes the old instance when it is already disposed, when null is assigned, or when a
        /// different instance replaces it.
        /// </summary>
        public MaterialBlockBorderDummyTop MaterialBlockBorderDummyTop {
			get {
				if(m_Reconstructions == null)
					return null;
				return _MaterialBlockBorderDummyTop;
			}
			set {
				if(_MaterialBlockBorderDummyTop != null) {
					if(_MaterialBlockBorderDummyTop.IsDisposedViewerObject || value == null || _MaterialBlockBorderDummyTop != value)
						_MaterialBlockBorderDummyTop.Dispose();
					_MaterialBlockBorderDummyTop = null;
				}
				// The field is already null here whenever an old instance existed. Assigning the
				// same live instance therefore stores it again without disposing it.
				if(_MaterialBlockBorderDummyTop == value) return;
				_MaterialBlockBorderDummyTop = value;
			}
		}

        /// <summary>
        /// Removes and deletes support
        /// </summary>
        public void RemoveSupport(Support s) {
			if(s == null)
				return;

			Reconstruction from = s.FromReconstruction;
			Reconstruction to = s.ToReconstruction;

			// The support is unregistered from both of its reconstructions before it is disposed,
			// so neither keeps a reference to the disposed object.
			if(from != null) {
				from.UnregisterSupport(s);
			}
			if(to != null) {
				to.UnregisterSupport(s);
			}
			s.GetContextMenuStripContent -= OnContextMenu;

			RemoveRenderEffects(s);

			// modified is false when the support was not in the list. Disposal, the event and the
			// marker clearing still happen in that case.
			bool modified = m_Supports.Remove(s);
			s.Dispose();

			// Once the last support is gone, the support ID counter restarts at 0.
			if(m_Supports.Count == 0) {
				m_NextValidSupportID = 0;
			}

			// The event is raised after s.Dispose(), so handlers receive an already disposed
			// support.
			RaiseAddedOrRemovedSupportEvent(s, true);

			if(modified) {
				// The written status is invalidated only when the list really changed. The first
				// argument is true when no supports remain.
				NestingInvalidateWrittenStatus(m_Supports.Count == 0, false);
			}

			ClearCNCCollisionMarkers();
		}

        public void UpdateScaleFactorsOfReconstructionsIfMaterialBlockIsRemoved() {
            // Resets the scaling factor to 1 unconditionally.
            ScalingFactor = 1;
        }

        public void Clear(bool clearMaterialBlock) {
			Clear(clearMaterialBlock, null);
		}

		
        public void Clear(bool clearMaterialBlock, List<Reconstruction> neverRemoveTheseReconstructions) {
            // When a block exists and preform placement is used, the block is always removed,
            // overriding the caller's false.
            if(MaterialBlock != null && PreformPlacementUsed) {
                clearMaterialBlock = true;
            }

            // Every removal below runs inside the holder's scope. The scope ends after the support
            // ID reset.
            using(new UpdateRendereEffectsHolder(this)) {
				SnapReconstructionInterativeReset();
				RemoveRenderEffects();

				// The loop iterates over a copy, because RemoveReconstruction changes the live
				// collection during the loop.
				foreach(Reconstruction r in new List<Reconstruction>(Reconstructions)) {
					if(neverRemoveTheseReconstructions != null && neverRemoveTheseReconstructions.Contains(r))
						continue;
					RemoveReconstruction(r);
					r.Dispose();
				}

				ClearCNCCollisionMarkers();

				// All supports are removed, including those attached to reconstructions in the
				// keep list.
				foreach(Support s in new List<Support>(Supports)) {
					RemoveSupport(s);
					s.Dispose();
				}

				// Stabilizers live in their own collection. They are matched against the keep list
				// as reconstructions.
				foreach(Stabilizer st in new List<Stabilizer>(Stabilizers)) {
                    if(neverRemoveTheseReconstructions != null && neverRemoveTheseReconstructions.Contains(st))
						continue;
                    RemoveReconstruction(st);
					st.Dispose();
				}
				// If the block stays, the revert call runs on it instead of removing it.
				if(clearMaterialBlock)
					RemoveMaterialBlock();
				else {
					if(MaterialBlock != null)
                        RemoveReconstructionMaterialFromBlock_Revert();
                }

                m_NextValidSupportID = 0;
			}
		}

		public void Dispose() {
			// The finalizer does nothing. Suppressing it still spares the runtime a finalization
			// pass after an explicit Dispose.
			System.GC.SuppressFinalize(this);
			CNCFileSimulationObjectsDeleteAndCleanup();
            SnapReconstructionInterativeReset();
            ResetCreateSupportMarker();
			RemoveRenderEffects();
			UnloadCollisionObjects();
			if(_optional_error_marker != null) {
				_optional_error_marker.Dispose();
				_optional_error_marker = null;
			}
			if(m_Reconstructions != null) {
				// Only the list is emptied. The reconstruction objects themselves are not disposed
				// here.
				m_Reconstructions.Clear();
			}
			if(m_MaterialBlock != null) {
				m_MaterialBlock.Dispose();
				m_MaterialBlock = null;
			}
			if(m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway != null) {
				m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.Dispose();
				m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway = null;
			}
			ClearCNCCollisionMarkers();
			if(m_MaterialBlockBeforeFirstStampOut != null) {
				m_MaterialBlockBeforeFirstStampOut.Dispose();
				m_MaterialBlockBeforeFirstStampOut = null;
				// The transponder reactivation lock is released together with the pre-stamp-out
				// block. LoadMaterialBlock repeats the same pairing.
				_TransponderColliderActiveDisallowReactivation = false;
			}
			if(m_MaterialBlockSupportHolderArea != null) {
				m_MaterialBlockSupportHolderArea.Dispose();
				m_MaterialBlockSupportHolderArea = null;
			}
			// The scene is disposed last, after the viewer objects created on it have been
			// disposed.
			if(m_scene != null) {
                m_scene.Dispose();
                m_scene = null;
            }
		}

		~Nesting() {
			// Scene and viewer objects are managed and may be bound to the UI thread, so they are
			// not touched from the finalizer thread.
		}

		#region Loading / Adding objects
		/// <summary>
		/// Returns null for a null name or on any failure. A ".dentalnesting" ending, compared
		/// case-insensitively, reads the block out of a saved nesting. Any other name is passed to
		/// MaterialBlock as a mesh file path.
		/// </summary>
		public MaterialBlock LoadMaterialBlock(string fileName, MaterialBlockLibraryEntry additionalDescription, bool? changeMachineToTheOneOfblank) {
			if(fileName == null)
				return null;
			using(new HourGlassHolder()) {
                try {
                    MaterialBlock mb = null;
                    if(fileName.ToLowerInvariant().EndsWith(".dentalnesting")) {
                        NestingFile nf = NestingFile.Deserialize(fileName);
                        if(nf._nesting != null) {
                            // The deserialized nesting is disposed as soon as a new block, owned
                            // by this nesting, has been built from its block.
                            using(nf._nesting) {
                                mb = new MaterialBlock(this,
                                    nf._nesting.MaterialBlock,
                                    true);
                            }
                        }
                        // A file without a nesting or without a block throws. The catch below
                        // reports the error and returns null.
                        if(mb == null) {
                            throw new Exception("No Material Block found in " + fileName);
                        }
                    } else {
                        mb = new MaterialBlock(this, fileName, true, false, null);
                    }

                    // Library metadata is copied onto the block before it is installed: scale
                    // factor, ID, lot number and label serial number.
                    if(additionalDescription != null) {
                        mb.__ScaleFactorCurrentlySetValueWithoutScaling(additionalDescription.ScaleFactor);
                        mb.MaterialBlockID = additionalDescription.MaterialBlockID;
                        mb.MaterialBlockLotNr = additionalDescription.MaterialBlockLotNr;
                        mb.MaterialBlockLabelSN = additionalDescription.MaterialBlockLabelSN;
                    }
                    SetMaterialBlock(mb, changeMachineToTheOneOfblank, null);
                    // Installing a new block discards the snapshot from before the first
                    // stamp-out. It also discards the list of reconstructions stamped out since
                    // the last revert.
                    if(m_MaterialBlockBeforeFirstStampOut != null) {
                        m_MaterialBlockBeforeFirstStampOut.Dispose();
                        m_MaterialBlockBeforeFirstStampOut = null;
                        _TransponderColliderActiveDisallowReactivation = false;
						m_ReconstructionsStampedOutSinceLastRevert = null;
                    }
                    if( MaterialBlock != null && MaterialBlock._TransponderColliderActiveDuringLastWriting.GetValueOrDefault()) { //automatic initialisation of this value from the nesting file loaded from the cnc machine.
                       TransponderColliderActive = true;
                    }
                    return mb;
                } catch(Exception ex) {
                    ErrorReporting.HandleException(ex, true);
                    ExoMessageBox.Show("Error: " + ex);
                }
			}
			return null;
        }
        
        /// <summary>
        /// show load widget, load model with filter settings etc. and set it in the mb widget
        /// </summary>
        public MaterialBlock LoadMaterialBlock() {
            // Returns null without a scene or when the dialog is cancelled. Otherwise the chosen
            // file loads with no library entry and no machine change.
            if (this.Scene == null)
                return null;

            OpenFileDialog dialog = new OpenFileDialog();
            dialog.FileName = "*.off;*.stl;*.obj;*.dentalNesting;*.eoff;*.zzn;";
            dialog.DefaultExt = "eoff;off;stl;obj;dentalNesting;zzn";
            dialog.Filter = "*.*|*.*|.obj|*.obj|Dental Nesting Scene (.dentalNesting)|*.dentalNesting|.stl|*.stl|.off|*.off|.eoff|*.eoff|.zzn|*.zzn";
            if(dialog.ShowDialog() == DialogResult.OK) {
                return LoadMaterialBlock(dialog.FileName, null, null);
            }
            return null;
        }
        
        #endregion

        /// <summary>
        /// Scans every reconstruction except butNotThis and keeps the nearest point found. The
        /// strict comparison keeps the earlier one on ties. Example: distances 5, 2, 2 keep the
        /// second. Returns null when no reconstruction yields a point.
        /// </summary>
        public ObjectPartInfo FindNearestReconstruction(Vec3 position, Reconstruction butNotThis) {
			if(m_Reconstructions == null)
				return null;
			ObjectPartInfo ret = null;
			foreach(var r in m_Reconstructions) {
				if(r == butNotThis)
					continue;
				var pp = r.findNearestPoint(position);
				if(pp != null) {
					if(ret == null || ret.LocationGlobal.distanceTo(position) > pp.LocationGlobal.distanceTo(position))
						ret = pp;
				}
			}
			return ret;
		}

		public ViewerObject MaterialBlockSupportHolderArea {
			get {
				return m_MaterialBlockSupportHolderArea;
			}
		}

		/// <summary>
		/// NaN when the block or the holder area has no triangles. A usable configured axis is
		/// returned normalized. Otherwise the block-to-holder offset is flattened to the Z plane
		/// and snapped to the dominant signed X or Y axis.
		/// </summary>
		public Vec3 MaterialBlockSupportHolderAreaAxis {
			get {
                if(this.MaterialBlock == null || this.MaterialBlock.TriangleCount == 0)
                    return Vec3.NaN;
                if(MaterialBlockSupportHolderArea == null || MaterialBlockSupportHolderArea.TriangleCount == 0)
                    return Vec3.NaN;

                MaterialBlockTypeDescriptor ti = this.MaterialBlock.MaterialDescriptorInstance;
                if(ti != null) {
                    Vec3 supportConnectorAxis = ti.SupportConnectorAxis;
                    if(!supportConnectorAxis.isNaN_Or_Infinity && !supportConnectorAxis.isZeroVector)
                        return supportConnectorAxis.GetNormalized();
                }

                Vec3 z = CPlane.ZPlane.projectVector(MaterialBlockSupportHolderArea.Location - this.MaterialBlock.Location).GetNormalized();
                // Example: offset (3, -7, 2) flattens to (3, -7, 0). Since |y| > |x|, the result
                // is -AxisY. Equal magnitudes also choose Y.
                if(Math.Abs(z.x) > Math.Abs(z.y)) {
                    return Vec3.AxisX * Math.Sign(z.x);
                } else {
                    return Vec3.AxisY * Math.Sign(z.y);
                }
            }
		}
		private bool CreateSupportHolderConnectorMesh() {
			// The flag is set before any check, so the trimmed area is rebuilt on its next read
			// even when this method returns false.
			this.m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAwayForceRefresh = true;
            if(this.MaterialBlock == null || this.MaterialBlock.TriangleCount == 0)
				return false;
            MaterialBlockTypeDescriptor ti = this.MaterialBlock.MaterialDescriptorInstance;
            if(ti == null)
				return false;
			string holderMesh = ti.SupportConnector;
            var useCollider = false;
            // The collider orbit mesh is used only when there is no connector path and no positive
            // connector size.
            if(string.IsNullOrEmpty(holderMesh) && ti.SupportConnectorSize <= 0 && !string.IsNullOrEmpty(ti.ColliderOrbit)) {
                useCollider = true;
                holderMesh = ti.ColliderOrbit;
            }

            bool isSet = false;
			if(holderMesh != null && holderMesh != "") {
				try {
                    string tst = holderMesh;
                    // An unresolved path throws when a machine descriptor exists, and the catch
                    // below reports it. Without a machine descriptor the method returns false
                    // quietly.
                    if(false == MaterialBlockTypeProvider.ResolveFullConfigurationPathOfFile(ref tst, CurrentMachineDescriptor, ti)) {
						if(CurrentMachineDescriptor != null)
							throw new FileNotFoundException(tst);
						return false;
					}
                    holderMesh = tst;
                    // The temporary object is disposed at the end of this block. Its mesh is
                    // copied into the persistent holder area first.
                    using(ViewerObject tmp = new ViewerObject(this.Scene, holderMesh)) {
						// Writes the resolved connector path back into the descriptor; a collider orbit path is not stored there.
						if(!useCollider)
							ti.SupportConnector = holderMesh;
						MaterialBlockSlot ivs = this.m_MaterialBlock.MaterialBlockSlot;
						if(ivs != null && !useCollider) {
							// The slot transformation applies only to connector meshes, never to
							// the collider orbit.
							var m = ti.CalculateSlotTransformationMatrix(ivs, true, !ti.SupportConnectorInMachineCoordinates.GetValueOrDefault() && !useCollider);
							// An identity or zero matrix leaves the loaded mesh untouched.
							if(!m.isIdentity && !m.isZero) {
								tmp.MatrixToWorld = tmp.MatrixToWorld * m;
								tmp.ApplyTransformationToMesh();
							}
						}
						// The first build creates the holder object. Later builds copy into it, so
						// the same instance is kept.
						if(m_MaterialBlockSupportHolderArea == null) {
							m_MaterialBlockSupportHolderArea = new ViewerObject(this.Scene);
							m_MaterialBlockSupportHolderArea.SetMeshFrom(tmp, false, true);
						} else {
							m_MaterialBlockSupportHolderArea.CopyIntoMesh(tmp);
						}
						isSet = true;
					}
				} catch(Exception ex) {
					ErrorReporting.HandleException(new Exception(ConfigBase.Translation["Nesting.MaterialBlockType.InvalidSupportConnectorMesh"] + " : " + ti.SupportConnector, ex), false);
					// After a failure the descriptor's connector path is cleared, so later calls
					// no longer try that path.
					ti.SupportConnector = null;
				}
			}
            // The cylinder branch runs after the mesh branch. When both apply, its mesh overwrites
            // the one copied from the file.
            if(!double.IsNaN(ti.SupportConnectorSize) && ti.SupportConnectorSize > 0) {
                try {
                    Vec3 axis = Vec3.AxisX;
                    Vec3 ti2 = ti.SupportConnectorAxis;
                    if(!ti2.isNaN_Or_Infinity && !ti2.isZeroVector)
                        axis = ti2.GetNormalized();
                    Vec3 y = (MachineAxisZ.Cross(axis)).GetNormalized();
                    double height = 3;
                    {
                            // With height 3, the point passed in is the axis scaled by -1.5.
                            Vec3 point = -axis * height * 0.5;
                        using (ViewerObject tmp = MeshFactoryDotNet.CreateCylinder(this.Scene,
                            point, axis,
                            (float)ti.SupportConnectorSize, (float)height,
                            30, 5, 2)) {
                            // Building the cylinder clears the descriptor's connector path.
                            ti.SupportConnector = null;
                            MaterialBlockSlot ivs = this.m_MaterialBlock.MaterialBlockSlot;
                            if(ivs != null && !useCollider) {
                                var m = ti.CalculateSlotTransformationMatrix(ivs, true,  !ti.SupportConnectorInMachineCoordinates.GetValueOrDefault() &&  !useCollider);
                                if(!m.isIdentity && !m.isZero) {
                                    tmp.MatrixToWorld = tmp.MatrixToWorld * m;
                                    tmp.ApplyTransformationToMesh();
                                }
                            }
                            if(m_MaterialBlockSupportHolderArea == null) {
                                m_MaterialBlockSupportHolderArea = new ViewerObject(this.Scene);
                                m_MaterialBlockSupportHolderArea.SetMeshFrom(tmp, false, true);
                            } else {
                                m_MaterialBlockSupportHolderArea.CopyIntoMesh(tmp);
                            }
                            isSet = true;
                        }
                    }
                } catch(Exception ex) {
                    ErrorReporting.HandleException(new Exception(ConfigBase.Translation["Nesting.MaterialBlockType.InvalidSupportConnectorMesh"] + " : SupportConnectorSize=" + ti.SupportConnectorSize.ToString(), ex), false);
                    // Setting NaN makes the condition above fail on later calls, so a failed
                    // cylinder is not retried.
                    ti.SupportConnectorSize = double.NaN;
                }
            }
            return isSet;
		}
		public void RefreshMaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway(bool forceUpdate) {
			// The block's minimum distance is used when a block exists, otherwise the nesting
			// parameter.
			double space = (this.m_MaterialBlock == null ?
						this.GetNestingParameterOrDefault(NestingParam.MaterialEmptySpace):
						this.m_MaterialBlock.BlockMinmumDistance);
			
			Vec3 mrSupportAxis = MaterialBlockSupportHolderAreaAxis;
			// Example: space 0.5 with a zero setting gives 0.51 as the plane offset.
			double clampAreaMatSpace = space + 0.01 + DentalData.Config.ApplicationSettings.NestingMaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAwayAddDistance;
			// Any missing input counts as zero space: no block, space not positive or NaN, an
			// empty holder area, or an unusable axis.
			bool space_is_zero = this.m_MaterialBlock == null || space <= 0 || double.IsNaN(space) || m_MaterialBlockSupportHolderArea == null || m_MaterialBlockSupportHolderArea.TriangleCount == 0
                    || mrSupportAxis.isNaN_Or_Infinity || mrSupportAxis.isZeroVector;

            // A rebuild is forced by a missing or empty cache, the pending force flag, zero space,
            // or a cached "MaterialSpace" value that differs from the current space.
            if(this.m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway == null) {
				forceUpdate = true;
            } else {
				if(this.m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAwayForceRefresh.GetValueOrDefault()) {
					forceUpdate = true;
				} else if(space_is_zero) {
					forceUpdate = true;
				} else if(this.m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.TriangleCount == 0) {
					forceUpdate = true;
				} else if(this.m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.GetMeshData_Double("MaterialSpace") != space) {
					forceUpdate = true;
				}
				// A stale cache is disposed before the rebuild. With zero space the cache is
				// simply dropped.
				if(forceUpdate || space_is_zero) {
					this.m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.Dispose();
					this.m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway = null;
				}
			}
			if(space_is_zero || !forceUpdate)
				return;

            // Bounds the holder area in the XY plane, oriented by the support axis. The plane is
            // the box face toward -axis, moved a further clampAreaMatSpace along -axis.
            var obox = m_MaterialBlockSupportHolderArea.GetBoundingBoxO_XY(MachineAxisZ, mrSupportAxis);
			CPlane p = obox.GetPlane(-mrSupportAxis).GetTranslated(-mrSupportAxis * clampAreaMatSpace);

			// The copy of the block mesh is not added to the viewer and is excluded from
			// serialization. Its triangles are labelled before it is cut with the reversed plane.
			m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway = new ViewerObject(this.m_MaterialBlock.Viewer);
			m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.CopyMeshFrom(m_MaterialBlock);
			m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.IsAddedToViewer = false;
			m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.SerializationDisabled = true;
			m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.SetFeatureLabels(FeatureLabel.Base, FeatureLabel.Influence01);
			MeshFactoryDotNet.CutMeshByPlane(m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway, -p, true, FeatureLabel.Influence01);
			// An empty cut leaves no cache, so the next read tries again. The force flag also
			// stays set.
			if(m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.TriangleCount == 0) {
				m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.Dispose();
				m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway = null;
				return;
			}
			m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.SetFeatureLabels(FeatureLabel.Base, FeatureLabel.Influence02);
			m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.CloseHoles(FeatureLabel.Influence01, FeatureLabel.Base, CloseHoleType.Hybrid02_NoOptimisation, FeatureLabel.Influence02);
			
			// The block's world transform is applied after the cut. The block's mesh data is
			// copied, and the space value is stored for the staleness check.
			m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.ApplyTransformationToMeshRelative(m_MaterialBlock.MatrixToWorld);
			m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.SetMeshData_FromMesh(m_MaterialBlock, true);
			m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.SetMeshData_Double("MaterialSpace", space);

			// The force flag is cleared only after a successful build.
			this.m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAwayForceRefresh = false;
			return;
		}

		public ViewerObject MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway {
			get {
				// Each read runs the refresh. It rebuilds only when one of the rebuild conditions
				// holds.
				this.RefreshMaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway(false);
				return m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway;
			}
		}


		#region Events
        public delegate void OnMaterialBlockChangedEventHandler(Nesting sender, MaterialBlock obj, bool removed);

        /// <summary>
        /// Keeps subscribers out of the object's serialized state.
        /// </summary>
        [field: NonSerialized]
        public event OnMaterialBlockChangedEventHandler OnMaterialBlockChanged;

        public delegate void OnCreatedStabilizerEventHandler(Nesting sender, Stabilizer obj);

        [field: NonSerialized]
        public event OnCreatedStabilizerEventHandler OnCreatedStabilizer;
        #endregion

        public MaterialBlock MaterialBlock {
			get {
				return m_MaterialBlock;
			}
		}

		public void RemoveMaterialBlock() {
			// Removal is setting a null block, with no machine change and no further argument.
			SetMaterialBlock(null, null, null);
		}
	}
}
