/*
 * Handles several jobs of the nesting scene: toggling the clamp-holder open-area flag on
 * reconstructions by mouse, removing supports and clearing or disposing the whole nesting, loading
 * a material block from a file or a file dialog, and finding the nearest reconstruction to a
 * point. It also builds the support-holder connector mesh and a trimmed copy of the material block
 * that depends on it. A loaded block goes through SetMaterialBlock.
 * CreateSupportHolderConnectorMesh raises a force-refresh flag. The next read of
 * MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway then rebuilds the
 * trimmed mesh from the holder area and MaterialBlockSupportHolderAreaAxis.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DentalBaseDotNet;

namespace DentalNesting
{
    public partial class Nesting : System.IDisposable, INesting
    {
        /// <summary>
        /// The field-targeted NonSerialized attribute keeps the event's backing delegate, and with
        /// it every subscriber, out of binary serialization of the nesting.
        /// </summary>
        [field:System.NonSerialized]
        public event OnMaterialBlockChangedEventHandler OnMaterialBlockChanged;

        private void m_scene_OnMouseDownObject(ViewerMouseEventArgs argsMayBeNull)
        {
            if (m_scene == null || argsMayBeNull == null)
                return;
        }
        /// <summary>
        /// Toggles the clamp-holder open-area flag on a clicked reconstruction. This happens only
        /// on a left-button release, outside mouse-view mode, while that definition mode is active
        /// and allowed.
        /// </summary>
        private void m_scene_OnMouseUpObject(ViewerMouseEventArgs argsMayBeNull)
        {
            if (m_scene == null || argsMayBeNull == null)
                return;
            if (argsMayBeNull.MouseEventArgs == null)
                return;
            // The released button must be Left, and the global button state must be only Left or
            // none. A release while another button is still held down is therefore not treated as
            // a left click.
            bool leftButton = argsMayBeNull.MouseEventArgs.Button == MouseButtons.Left
                && (System.Windows.Forms.Control.MouseButtons == MouseButtons.Left
                || System.Windows.Forms.Control.MouseButtons == MouseButtons.None);
            if (m_scene.IsMouseViewIsActivated)
                return;
            if (((NestingGUIMode == NestingGUIMode.DefineHolderClampOpenAreaDefinitionOnReconstructions
                && NestingClampHolderOpenAreaDefinitionAllowed) && leftButton))
            {
                // The exact-type comparison excludes every subclass of Reconstruction, such as
                // Stabilizer. Position-fixed reconstructions are skipped as well. The new flag
                // value is the negation of the current one.
                Reconstruction o = argsMayBeNull.ViewerObject as Reconstruction;
                if (o != null && o.IsPositionFixed == false && o.GetType() == typeof(Reconstruction))
                    this.SetHolderClampOpenAreaDefinitionUsedInReconstruction(o, !o.HolderClampOpenAreaDefinitionUsedInReconstruction, true, true, true);
            }
        }

        /// <summary>
        /// Creates the dummy only on first use. Later calls return the same instance until the
        /// property is set to another value or to null.
        /// </summary>
        public MaterialBlockBorderDummyTop GetOrCreateMaterialBlockBorderDummyTop()
        {
            if (this.MaterialBlockBorderDummyTop == null)
                this.MaterialBlockBorderDummyTop = new MaterialBlockBorderDummyTop(this, this.MaterialBlock);
            return this.MaterialBlockBorderDummyTop;
        }

        public MaterialBlockBorderDummyTop MaterialBlockBorderDummyTop
        {
            // Returns null whenever the reconstruction list is null, even if a dummy is still
            // stored in the backing field.
            get
            {
                if (m_Reconstructions == null)
                    return null;
                return _MaterialBlockBorderDummyTop;
            }
            set
            {
                // The old instance is disposed when it is already disposed, when null is assigned
                // or when a different object is assigned. The field is cleared in every one of
                // these cases. Re-assigning the same live instance skips the dispose and stores it
                // again.
                if (_MaterialBlockBorderDummyTop != null)
                {
                    if (_MaterialBlockBorderDummyTop.IsDisposedViewerObject || (value == null || _MaterialBlockBorderDummyTop != value))
                        _MaterialBlockBorderDummyTop.Dispose();
                    _MaterialBlockBorderDummyTop = null;
                }
                // The field is always null at this point, so this returns only when null was
                // assigned.
                if (_MaterialBlockBorderDummyTop == value)
                    return;
                _MaterialBlockBorderDummyTop = value;
            }
        }
        /// <summary>
        /// Detaches the support from both reconstructions, its context menu and its render effects,
        /// then drops it from the list and disposes it. Handlers of the removal event therefore
        /// receive an already disposed support. The event is raised even when the support was not
        /// in the list, but the written status is invalidated only if it was.
        /// </summary>
        public void RemoveSupport(Support s)
        {
            if (s == null)
                return;
            Reconstruction r = s.FromReconstruction;
            Reconstruction r2 = s.ToReconstruction;
            if (r != null)
                r.UnregisterSupport(s);
            if (r2 != null)
                r2.UnregisterSupport(s);
            s.GetContextMenuStripContent -= OnContextMenu;
            RemoveRenderEffects(s);
            bool modified = m_Supports.Remove(s);
            s.Dispose();
            // Support IDs restart at zero once the last support is gone.
            if (m_Supports.Count == 0)
                m_NextValidSupportID = 0;
            RaiseAddedOrRemovedSupportEvent(s, true);
            if (modified)
                NestingInvalidateWrittenStatus((m_Supports.Count == 0), false);
            ClearCNCCollisionMarkers();
        }

        public void UpdateScaleFactorsOfReconstructionsIfMaterialBlockIsRemoved()
        {
            // Only the nesting's ScalingFactor is reset to 1. No reconstruction is visited here.
            this.ScalingFactor = 1;
        }

        public void Clear(bool clearMaterialBlock)
        {
            // Passing null means no reconstruction or stabilizer is protected, so all of them are
            // removed.
            this.Clear(clearMaterialBlock, null);
        }

        public void Clear(bool clearMaterialBlock, List<Reconstruction> neverRemoveTheseReconstructions)
        {
            // With preform placement in use, an existing block is always removed, whatever the
            // caller passed.
            if (this.MaterialBlock != null && this.PreformPlacementUsed)
                clearMaterialBlock = true;
            // All removals run inside the scope of an UpdateRendereEffectsHolder on this nesting.
            // The holder is disposed on leaving the block, even on an exception.
            using (new UpdateRendereEffectsHolder(this))
            {
                SnapReconstructionInterativeReset();
                RemoveRenderEffects();
                // Each loop walks a copy of its collection, because the Remove calls change the
                // underlying list during iteration.
                foreach (Reconstruction rec in new List<Reconstruction>(Reconstructions))
                {
                    if (neverRemoveTheseReconstructions != null && neverRemoveTheseReconstructions.Contains(rec))
                        continue;
                    RemoveReconstruction(rec);
                    rec.Dispose();
                }
                ClearCNCCollisionMarkers();
                // Supports are removed unconditionally, including those attached to protected
                // reconstructions.
                foreach (Support supp in new List<Support>(Supports))
                {
                    RemoveSupport(supp);
                    supp.Dispose();
                }
                foreach (Stabilizer s in new List<Stabilizer>(Stabilizers))
                {
                    if (neverRemoveTheseReconstructions != null && neverRemoveTheseReconstructions.Contains(s))
                        continue;
                    RemoveReconstruction(s);
                    s.Dispose();
                }
                // A kept block is not left as it is. RemoveReconstructionMaterialFromBlock_Revert
                // is called on it instead.
                if (clearMaterialBlock)
                    RemoveMaterialBlock();
                else if (this.MaterialBlock != null)
                    this.RemoveReconstructionMaterialFromBlock_Revert();
                m_NextValidSupportID = 0;
            }
        }

        public void Dispose()
        {
            // Finalization is suppressed first. The finalizer deliberately does nothing, so only
            // this explicit call releases the viewer objects.
            System.GC.SuppressFinalize(this);
            this.CNCFileSimulationObjectsDeleteAndCleanup();
            SnapReconstructionInterativeReset();
            ResetCreateSupportMarker();
            RemoveRenderEffects();
            UnloadCollisionObjects();
            if (_optional_error_marker != null)
            {
                _optional_error_marker.Dispose();
                _optional_error_marker = null;
            }
            // The reconstruction list is only emptied here. Its entries are not disposed by this
            // method.
            if (m_Reconstructions != null)
                m_Reconstructions.Clear();
            if (m_MaterialBlock != null)
            {
                m_MaterialBlock.Dispose();
                m_MaterialBlock = null;
            }
            if (m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway != null)
            {
                m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.Dispose();
                m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway = null;
            }
            ClearCNCCollisionMarkers();
            // Discarding the pre-stamp-out block copy also re-allows transponder collider
            // reactivation, the same pairing used in LoadMaterialBlock.
            if (m_MaterialBlockBeforeFirstStampOut != null)
            {
                m_MaterialBlockBeforeFirstStampOut.Dispose();
                m_MaterialBlockBeforeFirstStampOut = null;
                this._TransponderColliderActiveDisallowReactivation = false;
            }
            if (m_MaterialBlockSupportHolderArea != null)
            {
                m_MaterialBlockSupportHolderArea.Dispose();
                m_MaterialBlockSupportHolderArea = null;
            }
            // The scene is disposed last, after every viewer object this method disposes.
            if (m_scene != null)
            {
                m_scene.Dispose();
                m_scene = null;
            }
        }

        ~Nesting()
        {
            // Scene and viewer objects are managed and may be bound to the UI thread, so they are
            // not touched from the finalizer thread.
        }

        /// <summary>
        /// Loads a block from a file. A null name returns null. Every exception, including a
        /// failure inside SetMaterialBlock, is reported and shown in a message box, and the method
        /// then returns null.
        /// </summary>
        public MaterialBlock LoadMaterialBlock(string fileName, MaterialBlockLibraryEntry additionalDescription, bool? changeMachineToTheOneOfblank)
        {
            if (fileName == null)
                return null;
            using (new HourGlassHolder())
                try
                {
                    MaterialBlock mb = null;
                    // The extension test ignores case. For a nesting scene file, the whole nesting
                    // is deserialized and its block is copied into a new MaterialBlock owned by
                    // this nesting. The deserialized nesting is disposed right after the copy.
                    if (fileName.ToLowerInvariant().EndsWith(".dentalnesting"))
                    {

                        NestingFile nf = NestingFile.Deserialize(fileName);
                        if (nf._nesting != null)
                        {
                            using (nf._nesting)
                                mb = nf._nesting.MaterialBlock == null ? null : new MaterialBlock(this, nf._nesting.MaterialBlock, true);
                        }
                        // A scene file without a block raises an exception, which the catch below
                        // reports; the method then returns null.
                        if (mb == null)
                            throw new Exception("No Material Block found in " + fileName);
                    }
                    else
                    {
                        mb = new MaterialBlock(this, fileName, true, false);
                    }
                    // Library entry values override the scale factor, the block ID, the lot number
                    // and the label serial number read from the file.
                    if (additionalDescription != null)
                    {
                        mb.__ScaleFactorCurrentlySetValueWithoutScaling(additionalDescription.ScaleFactor);
                        mb.MaterialBlockID = additionalDescription.MaterialBlockID;
                        mb.MaterialBlockLotNr = additionalDescription.MaterialBlockLotNr;
                        mb.MaterialBlockLabelSN = additionalDescription.MaterialBlockLabelSN;
                    }
                    SetMaterialBlock(mb, changeMachineToTheOneOfblank);
                    // A new block invalidates any saved pre-stamp-out copy and the list of
                    // reconstructions stamped out since the last revert.
                    if (m_MaterialBlockBeforeFirstStampOut != null)
                    {
                        m_MaterialBlockBeforeFirstStampOut.Dispose();
                        m_MaterialBlockBeforeFirstStampOut = null;
                        this._TransponderColliderActiveDisallowReactivation = false;
                        m_ReconstructionsStampedOutSinceLastRevert = null;
                    }
                    // A null flag counts as false. The transponder collider is only ever switched
                    // on here, never off.
                    if (this.MaterialBlock != null && this.MaterialBlock._TransponderColliderActiveDuringLastWriting.GetValueOrDefault(false))
                    {
                        TransponderColliderActive = true;
                    }

                    return mb;
                }
                catch (Exception exc)
                {
                    DentalConfig.ErrorReporting.HandleException(exc, true);
                    DentalConfig.SolverenMessageBox.Show("Error: " + exc);
                }
            return null;
        }
        /// <summary>
        /// Lets the user pick a block file. Nothing happens without a scene. The chosen file is
        /// loaded with no library entry and a null machine-change flag.
        /// </summary>
        public MaterialBlock LoadMaterialBlock()
        {
            if (this.Scene == null)
                return null;
            var dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.FileName = "*.off;*.stl;*.obj;*.dentalNesting;*.eoff;*.zzn;";
            dlg.DefaultExt = "eoff;off;stl;obj;dentalNesting;zzn";
            dlg.Filter = "*.*|*.*|.obj|*.obj|Dental Nesting Scene (.dentalNesting)|*.dentalNesting|.stl|*.stl|.off|*.off|.eoff|*.eoff|.zzn|*.zzn";
            // If the main window cannot be cast to IWin32Window, the dialog is shown with a null
            // owner.
            System.Windows.Forms.IWin32Window w32window = System.Windows.Application.Current?.MainWindow as System.Windows.Forms.IWin32Window;
            var res = dlg.ShowDialog(w32window);
            if (res == System.Windows.Forms.DialogResult.OK)
                return this.LoadMaterialBlock(dlg.FileName,null,null);
            return null;
        }

        /// <summary>
        /// Scans every reconstruction except butNotThis and keeps the point with the smallest
        /// global distance to the position. The strict comparison keeps the first of several
        /// equally near points. The result is null when the list is null or no reconstruction
        /// returns a point.
        /// </summary>
        public ObjectPartInfo FindNearestReconstruction(Vec3 position, Reconstruction butNotThis)
        {
            if (m_Reconstructions == null)
                return null;
            ObjectPartInfo result = null;
            foreach (Reconstruction reconstruction in m_Reconstructions)
            {
                if (reconstruction != butNotThis)
                {
                    ObjectPartInfo pointInfo = reconstruction.findNearestPoint(position);
                    if (pointInfo != null && (result == null || result.LocationGlobal.distanceTo(position) > pointInfo.LocationGlobal.distanceTo(position)))
                        result = pointInfo;
                }
            }
            return result;
        }


        [field:NonSerialized()]
        public event OnCreatedStabilizerEventHandler OnCreatedStabilizer;

        public ViewerObject MaterialBlockSupportHolderArea
        {
            get
            {
                return m_MaterialBlockSupportHolderArea;
            }
        }
        /// <summary>
        /// The axis is NaN when either the block or the holder area is missing or has no triangles.
        /// A valid descriptor axis wins and is normalized.
        /// </summary>
        public Vec3 MaterialBlockSupportHolderAreaAxis
        {
            get
            {
                if (this.MaterialBlock == null || this.MaterialBlock.TriangleCount == 0)
                    return Vec3.NaN;
                if (this.MaterialBlockSupportHolderArea == null || this.MaterialBlockSupportHolderArea.TriangleCount == 0)
                    return Vec3.NaN;
                MaterialBlockTypeDescriptor des = this.MaterialBlock.MaterialDescriptorInstance;
                if (des != null && !des.SupportConnectorAxis.isNaN_Or_Infinity && !des.SupportConnectorAxis.isZeroVector)
                    return des.SupportConnectorAxis.GetNormalized();

                // Otherwise the direction from block to holder area is flattened onto the Z plane
                // and snapped to the dominant horizontal axis, keeping its sign. For example,
                // block at (0,0,0) and holder at (-10,3,5) give about (-0.96,0.29,0), so the
                // result is -AxisX. Equal absolute x and y fall through to the Y axis.
                Vec3 dir = CPlane.ZPlane.projectVector(this.MaterialBlockSupportHolderArea.Location - this.MaterialBlock.Location).GetNormalized();
                if (System.Math.Abs(dir.x) > System.Math.Abs(dir.y))
                    return Vec3.AxisX * System.Math.Sign(dir.x);
                return Vec3.AxisY * System.Math.Sign(dir.y);
            }
        }
        /// <summary>
        /// The force-refresh flag is set before any early return, so the trimmed block mesh is
        /// rebuilt on its next read even if this method fails.
        /// </summary>
        protected bool CreateSupportHolderConnectorMesh()
        {
            m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAwayForceRefresh = true;
            if (this.MaterialBlock == null || this.MaterialBlock.TriangleCount == 0)
                return false;
            MaterialBlockTypeDescriptor des = this.MaterialBlock.MaterialDescriptorInstance;
            if (des == null)
                return false;
            string supportConnector = des.SupportConnector;
            bool allFromOrbitDeclaration = false;
            // The collider orbit file is used as the connector mesh only when there is no
            // connector path and the size is zero or negative. A NaN size fails the <= 0 test, so
            // the orbit fallback is then skipped.
            if (string.IsNullOrEmpty(supportConnector) && des.SupportConnectorSize <= 0 && !string.IsNullOrEmpty(des.ColliderOrbit))
            {
                allFromOrbitDeclaration = true;
                supportConnector = des.ColliderOrbit;
            }
            bool res = false;
            if (supportConnector != null && supportConnector != "")
            {
                try
                {
                    string supportConnectorPathUsed = supportConnector;
                    // On an unresolved path, an exception is thrown when a machine descriptor
                    // exists; the catch then reports it and clears the connector path. Without a
                    // machine descriptor the method returns false at once, and the size-based
                    // cylinder below is never tried.
                    if (DentalNesting.MaterialBlockTypeProvider.ResolveFullConfigurationPathOfFile(ref supportConnectorPathUsed, this.CurrentMachineDescriptor, des) == false)
                    {
                        if (this.CurrentMachineDescriptor != null)
                            throw new System.IO.FileNotFoundException(supportConnectorPathUsed);
                        return false;
                    }
                    // The loaded object is temporary. Its mesh is copied into the persistent
                    // holder-area object and the temporary object is disposed afterwards.
                    using (ViewerObject vo = new ViewerObject(this.Scene, supportConnectorPathUsed))
                    {
                        // The descriptor keeps the resolved connector path from here on; a collider
                        // orbit path is not stored there.
                        if (!allFromOrbitDeclaration)
                            des.SupportConnector = supportConnectorPathUsed;
                        MaterialBlockSlot slot = this.m_MaterialBlock.MaterialBlockSlot;
                        if (slot != null && !allFromOrbitDeclaration)
                        {
                            // The third argument is true unless
                            // SupportConnectorInMachineCoordinates is true; null counts as false.
                            // An identity or zero matrix is not applied.
                            Matrix4 m = des.CalculateSlotTransformationMatrix(slot, true, des.SupportConnectorInMachineCoordinates.GetValueOrDefault(false) == false && !allFromOrbitDeclaration);
                            if (!m.isIdentity && !m.isZero)
                            {
                                vo.MatrixToWorld = vo.MatrixToWorld * m;
                                vo.ApplyTransformationToMesh();
                            }
                        }
                        if (m_MaterialBlockSupportHolderArea == null)
                        {
                            m_MaterialBlockSupportHolderArea = new ViewerObject(Scene);
                            m_MaterialBlockSupportHolderArea.SetMeshFrom(vo, false, true);
                        }
                        else
                            m_MaterialBlockSupportHolderArea.CopyIntoMesh(vo, false, FeatureLabel.None, FeatureLabel.None);
                        res = true;
                    }
                }
                catch (Exception exc)
                {
                    // After a failure the connector path is cleared on the descriptor, so later
                    // calls no longer try that file.
                    DentalConfig.ErrorReporting.HandleException(new Exception(
                        DentalConfig.ConfigBase.Translation["Nesting.MaterialBlockType.InvalidSupportConnectorMesh"] + " : " + des.SupportConnector, exc), false);
                    des.SupportConnector = null;
                }
            }
            // When a positive size is set, a cylinder is built as well. Its mesh replaces any file
            // mesh loaded above, and the connector path is cleared, so later calls use only the
            // cylinder.
            if (!double.IsNaN(des.SupportConnectorSize) && des.SupportConnectorSize > 0)
            {
                try
                {
                    Vec3 ax = Vec3.AxisX;
                    if (!des.SupportConnectorAxis.isNaN_Or_Infinity && !des.SupportConnectorAxis.isZeroVector)
                        ax = des.SupportConnectorAxis.GetNormalized();

                    // With length 3, the cylinder's position argument is ax2*0.5, which equals
                    // -1.5 times the axis.
                    double len = 3;
                    Vec3 ax2 = -ax * len;
                    using (var vo = DentalBaseDotNet.MeshFactoryDotNet.CreateCylinder(
                       Scene,
                       ax2 * 0.5,
                       ax, (float)des.SupportConnectorSize, (float)len, 30, 5, 2, FeatureLabel.None, FeatureLabel.None, FeatureLabel.None
                       ))
                    {
                        des.SupportConnector = null;
                        MaterialBlockSlot slot = this.m_MaterialBlock.MaterialBlockSlot;
                        // The size branch requires a size above zero, while the orbit fallback
                        // requires a size of zero or less. allFromOrbitDeclaration is therefore
                        // always false here.
                        if (slot != null && !allFromOrbitDeclaration)
                        {
                            Matrix4 m = des.CalculateSlotTransformationMatrix(slot, true, des.SupportConnectorInMachineCoordinates.GetValueOrDefault(false) == false && !allFromOrbitDeclaration);
                            if (!m.isIdentity && !m.isZero)
                            {
                                vo.MatrixToWorld = vo.MatrixToWorld * m;
                                vo.ApplyTransformationToMesh();
                            }
                        }
                        if (m_MaterialBlockSupportHolderArea == null)
                        {
                            m_MaterialBlockSupportHolderArea = new ViewerObject(Scene);
                            m_MaterialBlockSupportHolderArea.SetMeshFrom(vo, false, true);
                        }
                        else
                            m_MaterialBlockSupportHolderArea.CopyIntoMesh(vo, false, FeatureLabel.None, FeatureLabel.None);
                        res = true;
                    }
                }
                catch (Exception exc)
                {
                    DentalConfig.ErrorReporting.HandleException(new Exception(
                        DentalConfig.ConfigBase.Translation["Nesting.MaterialBlockType.InvalidSupportConnectorMesh"] + " : SupportConnectorSize="
                        + des.SupportConnectorSize.ToString(), exc), false);
                    // A failed cylinder sets the size to NaN, which disables this branch on later
                    // calls.
                    des.SupportConnectorSize = double.NaN;
                }
            }
            return res;
        }

        public void RefreshMaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway(bool forceUpdate)
        {
            // The clearance is the block's BlockMinmumDistance, or the nesting's
            // MaterialEmptySpace parameter when no block is loaded.
            double spaceBetweenMaterialBlockAndOtherObjects = this.m_MaterialBlock == null ? this.GetNestingParameterOrDefault(NestingParam.MaterialEmptySpace) : this.m_MaterialBlock.BlockMinmumDistance;
            Vec3 axisOObject = MaterialBlockSupportHolderAreaAxis;

            // No trimmed mesh is kept when any of these holds: no block, a zero, negative or NaN
            // clearance, a missing or empty holder area, or an invalid axis.
            bool isNoAllowedNonCollisionMeshActivated = this.m_MaterialBlock == null || spaceBetweenMaterialBlockAndOtherObjects <= 0
                || double.IsNaN(spaceBetweenMaterialBlockAndOtherObjects)
                || this.m_MaterialBlockSupportHolderArea == null || this.m_MaterialBlockSupportHolderArea.TriangleCount == 0
                    || axisOObject.isNaN_Or_Infinity || axisOObject.isZeroVector
                    ;

            // The cached mesh is rebuilt when it is absent, when the force flag is set, when
            // trimming is disabled, when it is empty, or when its stored "MaterialSpace" value
            // differs from the current clearance.
            if (m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway == null)
                forceUpdate = true;
            else if (this.m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAwayForceRefresh == true)
                forceUpdate = true;
            else if (isNoAllowedNonCollisionMeshActivated || m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.TriangleCount == 0)
                forceUpdate = true;
            else if (m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.GetMeshData_Double("MaterialSpace").GetValueOrDefault() != spaceBetweenMaterialBlockAndOtherObjects)
                forceUpdate = true;
            // The cache is dropped on every rebuild and whenever trimming is disabled. The method
            // then returns, keeping a still-valid cache, or leaving none when disabled.
            if (forceUpdate | isNoAllowedNonCollisionMeshActivated)
            {
                this.m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway?.Dispose();
                this.m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway = null;
            }
            if (isNoAllowedNonCollisionMeshActivated || !forceUpdate)
                return;

            OBox3 oObject = this.m_MaterialBlockSupportHolderArea.GetBoundingBoxO_XY(this.MachineAxisZ, axisOObject);
            // The cut plane is the oriented box's plane for -axis, moved further along -axis by
            // the clearance plus 0.01 plus the application setting. For example, a clearance of 2
            // and a setting of 0.5 move it by 2.51.
            CPlane cutPlazne = oObject.GetPlane(-axisOObject).GetTranslated(-axisOObject * (spaceBetweenMaterialBlockAndOtherObjects + 0.01 + DentalData.Config.ApplicationSettings.NestingMaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAwayAddDistance));

            // The copy of the block stays out of the viewer and out of serialization. Its labels
            // are set to NoMeshCollision_2 before the cut so that label can be given to the cut.
            m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway = new ViewerObject(this.m_MaterialBlock.Viewer);
            this.m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.CopyMeshFrom(this.m_MaterialBlock);
            this.m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.IsAddedToViewer = false;
            this.m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.SerializationDisabled = true;
            this.m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.SetFeatureLabels(FeatureLabel.None, FeatureLabel.NoMeshCollision_2);
            MeshFactoryDotNet.CutMeshByPlane(this.m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway
                , -cutPlazne, true, (FeatureLabel.NoMeshCollision_2));

            // If nothing remains after the cut, no trimmed mesh is kept.
            if (this.m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.TriangleCount == 0)
            {
                this.m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.Dispose();
                this.m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway = null;
                return;
            }

            this.m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.SetFeatureLabels(FeatureLabel.None, FeatureLabel.SmartSupport_0);
            // The open cut is closed with a central bottom point. Then the block's world matrix
            // and mesh data are applied, and the clearance is stored under "MaterialSpace" for the
            // cache test above.
            this.m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.CloseHoles(FeatureLabel.NoMeshCollision_2, FeatureLabel.None, CloseHoleType.ClosedTubeCentralBottomPoint, FeatureLabel.SmartSupport_0);
            this.m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.ApplyTransformationToMeshRelative(this.m_MaterialBlock.MatrixToWorld);
            this.m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.SetMeshData_FromMesh(this.m_MaterialBlock, true);
            this.m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway.SetMeshData_Double("MaterialSpace", spaceBetweenMaterialBlockAndOtherObjects);
            this.m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAwayForceRefresh = false;
        }

        /// <summary>
        /// Every read runs the refresh check, so the result may be rebuilt, reused or null.
        /// </summary>
        public ViewerObject MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway
        {
            get
            {
                this.RefreshMaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway(false);
                return m_MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway;
            }
        }

        #region MaterialBlock

        public MaterialBlock MaterialBlock
        {
            get
            {
                return m_MaterialBlock;
            }
        }
        #endregion

        #region placeclampholder

        /// <summary>
        /// Delegates to SetMaterialBlock with null. Clear uses this method when the block has to
        /// go.
        /// </summary>
        public void RemoveMaterialBlock()
        {
            this.SetMaterialBlock(null);
        }

        #endregion

    }
}
