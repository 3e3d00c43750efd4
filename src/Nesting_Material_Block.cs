/*
 * Switches the nesting's current material blank and keeps machine, slot and coordinate data in
 * step with it. SetMaterialBlock tears down the old blank, its holder walls and its simulation and
 * collision objects. It may move to the machine the blank was written for, or ask the user to pick
 * a compatible one, then attaches and configures the new blank. Its finally block resets the
 * disconnect settings, prunes reconstructions and raises OnMaterialBlockChanged.
 * UpdateMaterialBlockCoordinateSystemForMachine first calls
 * UpdateMaterialBlockToFirstMatchingMachineSlotIfRequired to settle the slot, then moves the
 * blank, free reconstructions and supports by one delta matrix into the machine's slot system.
 * UpdateMaterialBlockSupportConnectorAreas rebuilds the holder-wall object held in
 * m_MaterialBlockSupportHolderArea, a field that SetMaterialBlock also disposes and reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalConfig;
using System.Windows.Forms;
using DentalData;
using static DentalData.Config;
using DentalData.ConfigTypes;
using DentalGUIHelper;
using System.Windows;


using DentalBaseDotNet;



namespace DentalNesting
{
    public partial class Nesting
    {
        /// <summary>
        /// Replaces the current blank with newBlock, where null clears it. A null
        /// changeMachineDescriptorToTheOneOfBlank counts as true. tryChangeToThisMachine is applied
        /// when no blank remains, or when the compatibility queries list it for the blank. Returns
        /// true only if the blank in place at the end is the same instance that was passed in, so a
        /// user cancel or a dropped incompatible type gives false. Passing null and ending with no
        /// blank gives true.
        /// </summary>
        public bool SetMaterialBlock(MaterialBlock newBlock,
                                     bool? changeMachineDescriptorToTheOneOfBlank = null,
                                     MachineDescriptor tryChangeToThisMachine = null)
        {
            // Both helpers are scoped to the whole call and are disposed on every exit, including
            // the early return and exceptions.
            using (new HourGlassHolder())
            using (var holder = new UpdateRendereEffectsHolder(this))
            {
                // A null result counts as passing. A false result returns before the try, so
                // nothing is torn down and the finally block does not run.
                if (!DAccessCheckTimer().GetValueOrDefault(true)) return false;

                var lastReconstructions = new List<Reconstruction>(Reconstructions);

                string oldCNCFileName = CNCFileObjectName;
                var oldBlock = MaterialBlock;
                // Three states: null when there was no old blank, otherwise whether holder walls
                // existed. The finally block compares this with the walls that exist at the end.
                // With no old blank, null never equals a bool, so the disconnect settings are
                // always recomputed in that case.
                var oldBlockHadABottomHolderArea = MaterialBlock != null ? m_MaterialBlockSupportHolderArea != null : (bool?)null;



                var newBlockInstance = newBlock;
                try
                {
                    // in case one side is null while the other one is not null, or if both objects are not same instance
                    if ((oldBlock == null && newBlockInstance != null) ||
                        (oldBlock != null && newBlockInstance == null) ||
                        (oldBlock != newBlockInstance))
                    {
                        // Reassigning the same instance leaves the written status untouched; any
                        // real change, including to or from null, invalidates it.
                        NestingInvalidateWrittenStatus();
                    }

                    // Captured before any machine switch, so the rebinding logic below can go back
                    // to this machine if the blank's type supports it.
                    var oldMachineDescriptor = CurrentMachineDescriptor;

                    RemoveRenderEffects();

                    // The old blank is disposed only when a different one replaces it. The same
                    // instance passed again stays alive and is set up once more below.
                    if (m_MaterialBlock != newBlockInstance)
                        if (m_MaterialBlock != null)
                        {
                            m_MaterialBlock.Dispose();
                        }

                    // Handlers are removed even when the instance is kept, because they are added
                    // again during setup. Skipping this would subscribe the same instance twice.
                    if (m_MaterialBlock != null)
                    {
                        m_MaterialBlock.GetContextMenuStripContent -= OnContextMenu;
                        m_MaterialBlock.OnMouseDownObject -= m_MaterialBlock_OnMouseDownObject;
                    }

                    if (m_MaterialBlockSupportHolderArea != null)
                    {
                        m_MaterialBlockSupportHolderArea.Dispose();
                        m_MaterialBlockSupportHolderArea = null;
                    }


                    // Simulation, collision markers and collision objects of the old blank are
                    // cleared before the new one is attached; collision objects are reloaded only
                    // once a blank is set up again.
                    CNCFileSimulationObjectsDeleteAndCleanup();

                    m_MaterialBlock = null;

                    ClearCNCCollisionMarkers();
                    UnloadCollisionObjects();


                    if (m_MaterialBlockSupportHolderArea != null)
                    {
                        m_MaterialBlockSupportHolderArea.Dispose();
                        m_MaterialBlockSupportHolderArea = null;
                    }

                    MaterialBlockBeforeFirstStampOut = null;


                    m_MaterialBlock = null;
                    if (newBlockInstance != null)
                    {
                        // Only a positive scale factor is taken. Zero or a negative value leaves
                        // the nesting's current ScalingFactor as it is.
                        if (newBlockInstance.ScaleFactorCurrently > 0)
                        {
                            ScalingFactor = newBlockInstance.ScaleFactorCurrently;
                        }

                        // Moves to the machine the blank was written for, unless the caller passed
                        // false. This runs while m_MaterialBlock is still null, and only when that
                        // machine differs from the one active before the call.
                        if ((newBlockInstance.MachineDescriptorOnWrite != null) &&
                            (newBlockInstance.MachineDescriptorOnWrite != oldMachineDescriptor) &&
                            (changeMachineDescriptorToTheOneOfBlank.GetValueOrDefault(true)))
                        {
                            SetCurrentMachineDescriptor(newBlockInstance.MachineDescriptorOnWrite,
                                                        forceChangeEvenIfMachineNotInList: false);
                        }
                    }
                    // From here on, later steps may set m_MaterialBlock back to null to reject the
                    // blank; the return value checks for that.
                    m_MaterialBlock = newBlockInstance;

                    // update machine - generic matrix to machine matrix if required
                    if (m_MaterialBlock != null &&
                        newBlockInstance.MachineDescriptorOnWrite == CurrentMachineDescriptor &&
                        CurrentMachineDescriptor != null)
                    {
                        var matrInstance = m_MaterialBlock.MaterialDescriptorInstance;
                        if (matrInstance != null)
                        {
                            // A missing matrix is read as Zero. Zero, NaN or infinite entries are
                            // replaced by identity, stored together with the blank's own written
                            // machine name, slot ID and descriptor.
                            var toM = this.m_MaterialBlock.MatrixGenericMaterialBlankInMachineCoordinateSystem ?? Matrix4.Zero;
                            if (toM.isNaN_Or_Infinity || toM.isZero)
                            {
                                m_MaterialBlock.SetGenericMaterialBlankInMachineCoordinateSystemMatrix(Matrix4.Identity,
                                                                                                       m_MaterialBlock.MachineLongDescriptorNameOnWrite,
                                                                                                       m_MaterialBlock.MaterialBlockSlotID,
                                                                                                       m_MaterialBlock.MaterialDescriptor);
                            }

                            // If the to-machine matrix is missing or invalid, it is derived from
                            // the blank's slot for the tool side. It is stored only when the
                            // result is valid, and an identity result is stored as exact
                            // Matrix4.Identity.
                            var fromM = this.m_MaterialBlock.MatrixGenericMaterialBlankToMachineCoordinateSystem ?? Matrix4.Zero;
                            if (fromM.isNaN_Or_Infinity || fromM.isZero)
                            {
                                var otherMatrix = matrInstance.CalculateSlotTransformationMatrix(m_MaterialBlock.MaterialBlockSlot, forBack: false, forTool: true);
                                if (!otherMatrix.isNaN_Or_Infinity && !otherMatrix.isZero)
                                {
                                    // Note: this update is done not to repair existing errors/wrong matrices but for upgrading against older CNCFEngineMetaData versions that diod not hav the matrix but just slot descriptor
                                    if (otherMatrix.isIdentity)
                                    {
                                        this.m_MaterialBlock.MatrixGenericMaterialBlankToMachineCoordinateSystem = Matrix4.Identity;
                                    }
                                    else
                                    {
                                        this.m_MaterialBlock.MatrixGenericMaterialBlankToMachineCoordinateSystem = otherMatrix;
                                    }
                                }
                            }
                        }
                    }

                    // With no blank left, the requested machine is applied without any
                    // compatibility check.
                    if ((m_MaterialBlock == null) &&
                        (tryChangeToThisMachine != null))
                    {
                        SetCurrentMachineDescriptor(tryChangeToThisMachine,
                                                    forceChangeEvenIfMachineNotInList: false);
                    }

                    // With a blank, the requested machine is applied if either query lists it: the
                    // broad one, or the one limited to machine-blank relations. If both list it,
                    // it is set twice with the same value.
                    if ((m_MaterialBlock != null) &&
                        (tryChangeToThisMachine != null))
                    {
                        var compatibleMachine1 = MaterialBlockTypeProvider.QueryCompatibleMachines(m_MaterialBlock.MaterialDescriptor,
                                                                                                   m_MaterialBlock.MaterialBlockSlotID,
                                                                                                   onlyConsiderMachineBlankRelation: false);

                        if (compatibleMachine1 != null && compatibleMachine1.Contains(tryChangeToThisMachine))
                        {
                            SetCurrentMachineDescriptor(tryChangeToThisMachine,
                                                        forceChangeEvenIfMachineNotInList: false);
                        }

                        var compatibleMachine2 = MaterialBlockTypeProvider.QueryCompatibleMachines(m_MaterialBlock.MaterialDescriptor,
                                                                                                   m_MaterialBlock.MaterialBlockSlotID,
                                                                                                   onlyConsiderMachineBlankRelation: true);

                        if (compatibleMachine2 != null && compatibleMachine2.Contains(tryChangeToThisMachine))
                        {
                            SetCurrentMachineDescriptor(tryChangeToThisMachine,
                                                        forceChangeEvenIfMachineNotInList: false);
                        }
                    }


                    if (m_MaterialBlock != null)
                    {
                        //if the material blank type was not found in material DB and still is not known but the materialblocktype is set - then switch it to the known materialblanktype.

                        bool blockMaterialBlockTypeWasEmptyString = string.IsNullOrEmpty(m_MaterialBlock.MaterialDescriptor);
                        // Reached when the blank names a type the provider knows, but no instance
                        // exists for it on the current machine. An empty type name is handled
                        // separately below.
                        if (!blockMaterialBlockTypeWasEmptyString &&
                            m_MaterialBlock.MaterialDescriptorInstance == null &&
                            MaterialBlockTypeProvider.GetMaterialDescriptorByName(m_MaterialBlock.MaterialDescriptor) != null)
                        {
                            // The message is built up step by step: the type name, then the slot
                            // ID and the old machine name in parentheses when they are present. It
                            // is shown later to the user.
                            string messageRebinding = ConfigBase.Translation["Nesting.LoadedMaterialBlockTypeNotCompatibleWithMachineAnyMore"] + " : " + m_MaterialBlock.MaterialDescriptor;
                            if (!string.IsNullOrEmpty(m_MaterialBlock.MaterialBlockSlotID))
                            {
                                messageRebinding = messageRebinding + " (" + ConfigBase.Translation["Nesting.MaterialBlockSlotID"] + " " + m_MaterialBlock.MaterialBlockSlotID + ") ";
                            }
                            if (!string.IsNullOrEmpty(m_MaterialBlock.MachineLongDescriptorNameOnWrite))
                            {
                                messageRebinding = messageRebinding + " (" + ConfigBase.Translation["Nesting.OldMachineDescriptor"] + " " + m_MaterialBlock.MachineLongDescriptorNameOnWrite + ") ";
                            }

                            // Machine rebinding happens only when the caller allows it. Otherwise
                            // the block goes straight to the slot update and the keep-or-drop
                            // prompt.
                            if (changeMachineDescriptorToTheOneOfBlank.GetValueOrDefault(true))
                            {

                                // The broad query is tried first. If it gives null or an empty
                                // list, the query limited to machine-blank relations is tried as a
                                // fallback.
                                var compatibleMachines1 = MaterialBlockTypeProvider.QueryCompatibleMachines(m_MaterialBlock.MaterialDescriptor, m_MaterialBlock.MaterialBlockSlotID, onlyConsiderMachineBlankRelation: false);
                                if (compatibleMachines1 == null || compatibleMachines1.Count == 0)
                                {
                                    compatibleMachines1 = MaterialBlockTypeProvider.QueryCompatibleMachines(m_MaterialBlock.MaterialDescriptor, m_MaterialBlock.MaterialBlockSlotID, onlyConsiderMachineBlankRelation: true);
                                }

                                // Three outcomes. With no candidates, a note is added to the
                                // message. If the machine active before the call is a candidate,
                                // it is restored. Otherwise the user picks one, and a null choice
                                // drops the blank.
                                if (compatibleMachines1 == null || compatibleMachines1.Count == 0)
                                {
                                    messageRebinding += Environment.NewLine + ConfigBase.Translation["Nesting.NoMachineIsCompatibleWithTheGivenBlank"];
                                }
                                else if ((oldMachineDescriptor != null) && (compatibleMachines1.Contains(oldMachineDescriptor)))
                                {
                                    SetCurrentMachineDescriptor(oldMachineDescriptor,
                                                                forceChangeEvenIfMachineNotInList: false);
                                }
                                else
                                {

                                    MachineDescriptor newMachine = AskUserToSelectACompatibleMachine(
                                                                            displayMessageToUser: messageRebinding,
                                                                            candidateMachines: compatibleMachines1);

                                    if (newMachine != null)
                                    {
                                       SetCurrentMachineDescriptor(newMachine,
                                                                    forceChangeEvenIfMachineNotInList: false);
                                    }
                                    else
                                    {
                                        m_MaterialBlock = null;
                                    }
                                }

                            }

                            // After a machine change, the blank may still lack an instance; the
                            // slot update can create one for the current machine.
                            if ((m_MaterialBlock != null) && (m_MaterialBlock.MaterialDescriptorInstance == null))
                            {
                                UpdateMaterialBlockToFirstMatchingMachineSlotIfRequired();
                            }

                            // still unknown blank type? : ask user if he wants to continue
                            if ((m_MaterialBlock != null) && (m_MaterialBlock.MaterialDescriptorInstance == null))
                            {

                                // Cancel is the default, so any result other than OK drops the
                                // blank. A setting of null or true lets the user keep it; false
                                // only informs the user and then drops it.
                                var result = MessageBoxResult.Cancel;
                                if (ApplicationSettings.NestingAllowUnknownMaterialBlockDescriptors == null ||
                                    ApplicationSettings.NestingAllowUnknownMaterialBlockDescriptors.Value == true)
                                {

                                    result = ExoMessageBox.Show(messageRebinding, ConfigBase.Translation["Nesting"], MessageBoxButton.OKCancel, MessageBoxImage.Warning);

                                }
                                else
                                {
                                    ExoMessageBox.Show(messageRebinding, ConfigBase.Translation["Nesting"], MessageBoxButton.OK, MessageBoxImage.Warning);
                                    result = MessageBoxResult.Cancel;
                                }

                                if (result != MessageBoxResult.OK)
                                {
                                    m_MaterialBlock = null;
                                }
                            }
                        }
                        //if the material descriptor is an empty string - then ask user if he wants to continue or not...

                        if (ApplicationSettings.NestingAllowUnknownMaterialBlockDescriptors != true &&
                            blockMaterialBlockTypeWasEmptyString)
                        {
                            string unknownMaterialBlockTypeMessage = ConfigBase.Translation["Nesting.LoadedUnknownMaterialBlockType"] + " : " + m_MaterialBlock.MaterialDescriptor;
                            MessageBoxResult result = MessageBoxResult.Cancel;
                            if (ApplicationSettings.NestingAllowUnknownMaterialBlockDescriptors == null)
                            {
                                result = ExoMessageBox.Show(unknownMaterialBlockTypeMessage, ConfigBase.Translation["Nesting"], MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                            }
                            else
                            {
                                ExoMessageBox.Show(unknownMaterialBlockTypeMessage, ConfigBase.Translation["Nesting"], MessageBoxButton.OK, MessageBoxImage.Warning);
                                result = MessageBoxResult.Cancel;
                            }

                            if (result != MessageBoxResult.OK)
                            {
                                m_MaterialBlock = null;
                            }
                        }
                    }



                    // Setup of the accepted blank. The transform is applied to the mesh before the
                    // mesh accelerators are built, so they are built on the transformed mesh.
                    if (m_MaterialBlock != null)
                    {
                        m_MaterialBlock.ClearNonMaterialBlockFeatureLabels();

                        m_MaterialBlock.EstimateBlockSizeIfNeeded();

                        m_MaterialBlock.GetContextMenuStripContent += OnContextMenu;
                        m_MaterialBlock.ApplyTransformationToMesh();
                        m_MaterialBlock.InitMeshAccelerators();

                        // The texture update is skipped for a temporarily hidden nesting.
                        if (!IsTemporaryHiddenNesting) m_MaterialBlock.UpdateTexture();

                        m_MaterialBlock.OnMouseDownObject += m_MaterialBlock_OnMouseDownObject;

                        m_MaterialBlock.IsMouseCollider = MouseColliderState.TriangleMeshCollider;

                        // The opacity comes from the nesting parameter. Backface culling is on
                        // only for a parameter value above zero.
                        m_MaterialBlock.Opacity = GetNestingParameterOrDefault(NestingParam.MaterialBlockOpacity);

                        m_MaterialBlock.TriangleBackfaceCulling = GetNestingParameterOrDefault(NestingParam.MaterialBlockBackfaceCulling) > 0;

                        m_MaterialBlock.IsAddedToViewer = true;
                        m_MaterialBlock.FlatShadingOnly = true;
                        m_MaterialBlock.FlatShadingOnlyParameter = ViewerObject.FlatShadingParameter.OnMouseDownFadeInOut;

                        // The view is pointed along -Z before ZoomToObject runs, so the zoom
                        // frames the blank from that direction.
                        m_MaterialBlock.Scene.ViewDirection = new Vec3(0, 0, -1);
                        m_MaterialBlock.ZoomToObject();
                        m_MaterialBlock.UpdateNestingColors();

                        // clearExisting is false because the holder walls were already disposed
                        // during teardown above.
                        UpdateMaterialBlockSupportConnectorAreas(clearExisting: false);

                        if (m_Supports != null)
                        {
                            // A copy of the list is iterated, so changes to m_Supports during the
                            // update calls do not break the enumeration.
                            foreach (var item in new List<DentalNesting.Support>(m_Supports))
                            {
                                item.UpdateReferencesToCurrentMaterialBlocks();
                            }
                        }

                        // Collision objects unloaded during teardown are loaded again for the new
                        // blank.
                        ReloadCollisionObjects(collidingOnly: false);
                    }
                    else
                    {
                        // With no blank, supports still get the update, so they refresh their
                        // references against a nesting that has no blank.
                        if (m_Supports != null)
                        {
                            foreach (var item in new List<DentalNesting.Support>(m_Supports))
                            {
                                item.UpdateReferencesToCurrentMaterialBlocks();
                            }
                        }
                    }

                }
                finally
                {
                    // Runs only when holder walls appeared or vanished compared with the old
                    // blank, or when there was no old blank.
                    if (oldBlockHadABottomHolderArea != (m_MaterialBlockSupportHolderArea != null))
                    {
                        if (m_MaterialBlockSupportHolderArea != null)
                        {
                            // With walls present, the support-holder parameters are used. The type
                            // is rounded, for example 2.6 becomes 3, and must lie in 0 to 5.
                            // Otherwise a message is shown and the previous type stays.
                            m_DisconnectAfterMillingPercentage = GetNestingParameterOrDefault(NestingParam.DisconnectFromSupportHolderPercentage);
                            int setdisconnectType = (int)System.Math.Round(GetNestingParameterOrDefault(NestingParam.DisconnectFromSupportHolderType));
                            if (setdisconnectType >= 0 && setdisconnectType < 6)
                            {
                                m_DisconnectAfterMillingType = (DisconnectAfterMillingType)(setdisconnectType);
                            }
                            else
                            {
                                ExoMessageBox.Show("Invalid NestingParam: DisconnectFromSupportHolderType=" + setdisconnectType);
                            }
                        }
                        else
                        {
                            // Without walls, the after-milling parameters are used. A value of 0,
                            // NaN or one outside 0 to 5 sets the type to No; for example, 4.7
                            // truncates to 4.
                            m_DisconnectAfterMillingPercentage = GetNestingParameterOrDefault(NestingParam.DisconnectAfterMillingPercentage);
                            double setdisconnectType = GetNestingParameterOrDefault(NestingParam.DisconnectAfterMillingType);
                            if (setdisconnectType != 0 && !double.IsNaN(setdisconnectType) && setdisconnectType >= 0 && setdisconnectType < 6)
                            {
                                m_DisconnectAfterMillingType = (DisconnectAfterMillingType)((int)setdisconnectType);
                            }
                            else
                            {
                                m_DisconnectAfterMillingType = DisconnectAfterMillingType.No;
                            }

                        }
                    }


                    // Runs even when setup failed. Position-fixed entries, and
                    // FixedReconstructions not tied to the blank now in place, are removed. Every
                    // other entry gets its written-file ID reset to -1.
                    if (Reconstructions != null)
                    {
                        // A copy is iterated because RemoveReconstruction changes Reconstructions
                        // during the loop.
                        foreach (var obj in new List<Reconstruction>(Reconstructions))
                        {
                            var fixedRec = obj as FixedReconstructions;
                            if (obj.IsPositionFixed ||
                                (fixedRec != null && (this.MaterialBlock == null || fixedRec.MaterialBlock != this.MaterialBlock || fixedRec.MaterialBlock == null)))
                            {
                                RemoveReconstruction(fixedRec);
                            }
                            else
                            {
                                obj._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile = -1;
                            }

                            obj.UpdateDistanceMarkerState(false);
                        }
                    }

                    try
                    {
                        // The old CNC file name is kept when the new blank's file matches it apart
                        // from the extension. For example, an old "job.nc" and a blank file
                        // "job.blk" match, because ChangeExtension turns "job.nc" into "job.blk".
                        if (oldCNCFileName != null &&
                            oldCNCFileName != "" &&
                            MaterialBlock != null &&
                            MaterialBlock.FileName != null &&
                            ArePathsEqual(MaterialBlock.FileName, Path.ChangeExtension(oldCNCFileName, Path.GetExtension(MaterialBlock.FileName))))
                        {
                            CNCFileObjectName = oldCNCFileName;
                        }
                    }
                    catch (Exception exc)
                    {
                        // A failure in the path comparison is reported and does not stop the rest
                        // of the finally block.
                        ErrorReporting.HandleException(exc);
                    }

                    // The event fires only when the blank instance actually changed, after a
                    // rejected blank has been reset to null and the file name restored.
                    if (OnMaterialBlockChanged != null && (oldBlock != MaterialBlock))
                    {
                        OnMaterialBlockChanged(this, MaterialBlock, oldBlock);
                    }

                    // Marks the written status invalid again once all changes are done, this time
                    // with explicit arguments.
                    NestingInvalidateWrittenStatus(true, false);

                    this.UpdateRenderEffects();
                }


                // Assigning the property to itself runs its setter again with the current mode,
                // after the new blank is in place.
                NestingGUIMode = NestingGUIMode;
            }
            // Compares the final blank with the argument, not with the local copy. A blank dropped
            // by the user or by the settings makes this false.
            return m_MaterialBlock == newBlock;
        }

        /// <summary>
        /// Rebuilds the holder-wall object for the current blank. With clearExisting false,
        /// existing walls are not disposed before CreateSupportHolderConnectorMesh runs, which the
        /// setup in SetMaterialBlock relies on. With no blank, any walls are disposed and the
        /// method returns.
        /// </summary>
        public void UpdateMaterialBlockSupportConnectorAreas(bool clearExisting)
        {
            if ((m_MaterialBlock == null) || (clearExisting))
            {
                if (m_MaterialBlockSupportHolderArea != null)
                {
                    m_MaterialBlockSupportHolderArea.Dispose();
                    m_MaterialBlockSupportHolderArea = null;
                }

                if (m_MaterialBlock == null) return;
            }

            var materialBlockType = MaterialBlock.MaterialDescriptorInstance;

            // If mesh creation reports failure, any partly built walls are disposed, so the
            // configuration below is skipped.
            if (!CreateSupportHolderConnectorMesh())
            {
                if (m_MaterialBlockSupportHolderArea != null)
                {
                    m_MaterialBlockSupportHolderArea.Dispose();
                    m_MaterialBlockSupportHolderArea = null;
                }
            }

            if (m_MaterialBlockSupportHolderArea != null)
            {
                // The walls get the blank's render material and smooth normals, and their own
                // opacity parameter. Their short name is the blank's short name plus " Walls".
                m_MaterialBlockSupportHolderArea.GetContextMenuStripContent += OnContextMenu;
                m_MaterialBlockSupportHolderArea.RenderMaterial = MaterialBlock.RenderMaterial;
                m_MaterialBlockSupportHolderArea.InitMeshAccelerators(generateSmoothNormal: true);

                m_MaterialBlockSupportHolderArea.Opacity = GetNestingParameterOrDefault(NestingParam.MaterialBlockSupportHolderOpacity);
                m_MaterialBlockSupportHolderArea.IsAddedToViewer = true;
                m_MaterialBlockSupportHolderArea.Visible = true;
                m_MaterialBlockSupportHolderArea.NameShort = MaterialBlock.NameShort + " Walls";
                m_MaterialBlockSupportHolderArea.FlatShadingOnly = true;
                m_MaterialBlockSupportHolderArea.FlatShadingOnlyParameter = ViewerObject.FlatShadingParameter.OnMouseDownFadeInOut;
                m_MaterialBlockSupportHolderArea.IsMouseCollider = MouseColliderState.Enabled;
                if (NestingRenderEffectsSupported && !IsTemporaryHiddenNesting)
                {
                    // The blank type's own render effect wins over the application default. An
                    // empty result leaves the walls without an effect.
                    var renderEffect = materialBlockType.BlankHolderRenderEffect ?? ApplicationSettings.NestingRenderEffectBlankHolder;
                    if (!string.IsNullOrEmpty(renderEffect))
                    {
                        m_MaterialBlockSupportHolderArea.SetRenderEffect(renderEffect);
                    }
                }
            }
            // An existing top border object is updated to the current blank. A disposed one is
            // dropped by setting the field to null.
            if (MaterialBlockBorderDummyTop != null && (MaterialBlockBorderDummyTop.IsDisposedViewerObject == false))
            {
                MaterialBlockBorderDummyTop.Update(m_MaterialBlock);
            }
            else
            {
                MaterialBlockBorderDummyTop = null;
            }
        }

        /// <summary>
        /// Returns null with no blank or no current machine, false when no type instance can be
        /// found, and true otherwise. When the type instance is missing, or the blank has an empty
        /// slot ID while its type has slots, a slot is chosen for the current machine. A
        /// notification is shown when the slot changed between several choices.
        /// </summary>
        public bool? UpdateMaterialBlockToFirstMatchingMachineSlotIfRequired()
        {
            var machineInstance = this.CurrentMachineDescriptor;
            if (MaterialBlock == null || machineInstance == null)
            {
                return null;
            }

     

            string oldSlotId = MaterialBlock.MaterialBlockSlotID;
            var oldSlot = MaterialBlock.MaterialBlockSlot;
            // If the slot ID no longer resolves, the last history entry with that ID supplies the
            // old slot, so the notification can still show its display name.
            if (oldSlot == null)
            {
                if (MaterialBlock.MaterialBlockSlotIDHistory != null)
                {
                    oldSlot = MaterialBlock.MaterialBlockSlotIDHistory.LastOrDefault(s => s.ID == oldSlotId);
                }
            }

            // if the material blank type has multiple compatible slots - and we were identical with one of them - then go into the same one - or if it has no  slot and empty slot id then also get in...
            string newSlotId = MaterialBlock.MaterialBlockSlotID;
            var blockMaterialDescriptorInstance = MaterialBlock.MaterialDescriptorInstance;

            if (blockMaterialDescriptorInstance == null ||
                (blockMaterialDescriptorInstance != null &&
                  blockMaterialDescriptorInstance.Slots != null &&
                  blockMaterialDescriptorInstance.Slots.Count > 0 && string.IsNullOrEmpty(oldSlotId)))
            {
                // A slot can only be chosen for a blank that names its type. Without a type name
                // and no instance, this ends in the error below.
                if (!string.IsNullOrEmpty(MaterialBlock.MaterialDescriptor))
                {
                    // A deep-copied instance is created for the current machine, with no fallback
                    // to the old machine version. It is used only to pick the slot: null when the
                    // type has no slots, otherwise the default slot given the blank's slot
                    // history.
                    blockMaterialDescriptorInstance =
                        MaterialBlockTypeProvider.CreateMaterialDescriptorInstance(machineInstance,
                                                                                   MaterialBlock.MaterialDescriptor,
                                                                                   MaterialBlock.MaterialBlockSlotID,
                                                                                   keepOldMachineVesrionAsFallback: false,
                                                                                   forMillingVisualization: false,
                                                                                   deepCopy: true);
                    if (blockMaterialDescriptorInstance != null)
                    {
                        if (blockMaterialDescriptorInstance.Slots == null || blockMaterialDescriptorInstance.Slots.Count == 0)
                        {
                            MaterialBlock.MaterialBlockSlotID = null;
                        }
                        else
                        {
                            MaterialBlock.MaterialBlockSlotID = blockMaterialDescriptorInstance.GetDefaultSlot(MaterialBlock.MaterialBlockSlotIDHistory).ID;
                        }
                    }
                    // The check below uses the blank's own instance, read again after the slot ID
                    // change, not the one created above.
                    blockMaterialDescriptorInstance = MaterialBlock.MaterialDescriptorInstance;
                }

                if (blockMaterialDescriptorInstance == null)
                {
                    // After this point the instance is non-null; if it is null here, the method
                    // returns false.
                    ExoNotification.Show("Nesting.ErrorMachineDescriptorProblem", "Nesting", MessageBoxImage.Error);
                    return false;
                }
            }

            newSlotId = MaterialBlock.MaterialBlockSlotID;
            // Display names replace the raw IDs when slots resolve, and empty values become "?".
            // For example, an empty old ID and slot "B" compare as "?" against "B", which counts
            // as a change.
            if (oldSlot != null) oldSlotId = oldSlot.DisplayIDLongTranslation;

            var newSlot = MaterialBlock.MaterialBlockSlot;
            if (newSlot != null) newSlotId = newSlot.DisplayIDLongTranslation;


            if (string.IsNullOrEmpty(newSlotId)) newSlotId = "?";
            if (string.IsNullOrEmpty(oldSlotId)) oldSlotId = "?";

            // The saved copy from before the first stamp-out takes the same slot ID whenever it is
            // a separate object.
            if (m_MaterialBlockBeforeFirstStampOut != null && m_MaterialBlockBeforeFirstStampOut != this.MaterialBlock)
            {
                m_MaterialBlockBeforeFirstStampOut.MaterialBlockSlotID = this.MaterialBlock.MaterialBlockSlotID;
            }

            // The notice is shown only when the setting is on, the type has more than one slot,
            // and the old and new names differ.
            if (DentalData.Config.ApplicationSettings.NestingMaterialBlockTranslateBetweenMachinesShowSlotWarning &&
                blockMaterialDescriptorInstance.Slots != null &&
                blockMaterialDescriptorInstance.Slots.Count > 1 &&
                (!string.Equals(oldSlotId, newSlotId)))
            {
                ExoNotification.Show(ConfigBase.Translation.StringFormat("Nesting.WarningMachineSlotIdChanged", oldSlotId, newSlotId),
                                     "Nesting", MessageBoxImage.Information);
            }
            return true;
        }

        /// <summary>
        /// Returns null when a precondition fails, the slot update returns false, translation
        /// between machines is off, or a matrix is missing or invalid. It returns Identity without
        /// changing anything when the blank already sits in the slot system and forceUpdate is
        /// false. Otherwise it returns the delta matrix applied to the blank, free reconstructions,
        /// free supports and the view.
        /// </summary>
        public Matrix4? UpdateMaterialBlockCoordinateSystemForMachine(bool forceUpdateEvenIfMatrixIsIdentity)
        {
            var machine = CurrentMachineDescriptor;
            if (MaterialBlock == null || machine == null) return null;

            // update slot of material blank first
            if (!UpdateMaterialBlockToFirstMatchingMachineSlotIfRequired().GetValueOrDefault(true))
            {
                return null;
            }

            // this implements the feature: stamp your blank once, then say "now I want to stamp it on another machine - it adapts the matrix used by the machine
            if (!DentalData.Config.ApplicationSettings.NestingMaterialBlockTranslateBetweenMachines)
            {
                return null;
            }

            var materialDescriptorInstance = MaterialBlock.MaterialDescriptorInstance;
            if (materialDescriptorInstance == null)
            {
                return null;
            }

            var newMatrix = MaterialBlock.MatrixGenericMaterialBlankInMachineCoordinateSystem ?? Matrix4.Zero;
            if (newMatrix.isNaN_Or_Infinity || newMatrix.isZero)
            {
                return null;
            }

            // get current matrix
            var oldMatrix = MaterialBlock.MatrixGenericMaterialBlankToMachineCoordinateSystem ?? Matrix4.Zero;
            if (oldMatrix.isNaN_Or_Infinity || oldMatrix.isZero)
            {
                return null;
            }

            // calculate current matrix for this machine
            var inverseNewMatrix = newMatrix.isIdentity ? Matrix4.Identity : newMatrix.Inverse();

            
            var blockSlot = MaterialBlock.MaterialBlockSlot;

            // The slot's tool-side matrix is the target. If it is invalid, identity is used.
            var defaultMatrix = materialDescriptorInstance.CalculateSlotTransformationMatrix(blockSlot, forBack: false, forTool: true);
            if (defaultMatrix.isNaN_Or_Infinity || defaultMatrix.isZero)
            {
                defaultMatrix = Matrix4.Identity;
            }

            if (m_MaterialBlockBeforeFirstStampOut != null && m_MaterialBlockBeforeFirstStampOut != this.MaterialBlock)
            {
                m_MaterialBlockBeforeFirstStampOut.MaterialBlockSlotID = this.MaterialBlock.MaterialBlockSlotID;
            }

            // The blank counts as already in the machine system when the old matrix, undone by the
            // in-machine matrix, almost equals the target, or when the exact delta is identity.
            bool switchToMachineSpecificCoordinateSystem = false;
            if (newMatrix.isIdentity)
            {
                if (oldMatrix.isAlmostEqual(defaultMatrix))
                {
                    switchToMachineSpecificCoordinateSystem = true;
                }
            }
            else
            {
                // matrix is compatible?
                if ((inverseNewMatrix * oldMatrix).isAlmostEqual(defaultMatrix))
                {
                    switchToMachineSpecificCoordinateSystem = true;
                }
            }

            // Delta equals the old matrix's inverse times the target. For example, an old
            // translation by +5 in x and an identity target give a translation by -5 in x. That
            // moves the blank back onto the slot.
            var n = oldMatrix.Inverse() * defaultMatrix;
            if (n.isIdentity)
            {
                switchToMachineSpecificCoordinateSystem = true;
            }

            // calculate the delta matrix that brings the current block into the machine coordinate system
            Matrix4 deltaMatrix = n;

            
            if (switchToMachineSpecificCoordinateSystem)
            {
                // Without force, nothing is changed. With force, the update still runs, but with
                // an identity delta, so only the stored matrices and objects are refreshed.
                if (!forceUpdateEvenIfMatrixIsIdentity) return Matrix4.Identity;
                deltaMatrix = Matrix4.Identity;
            }

            using (new HourGlassHolder())
            using (new UpdateRendereEffectsHolder(this))
            {

                // If the setting is null, stabilizers and connectors already in the CNC file are
                // removed only when an actual move happens. A set value decides this on its own.
                if (DentalData.Config.ApplicationSettings.NestingShowMachineSelectorChangeToMachineWithToolPathesForceStampoutOfPartsWithCNC ?? !switchToMachineSpecificCoordinateSystem)
                {
                    var reconstructionsThatHaveCNCPathesWithHard = Reconstructions.Where(rec => (rec is Stabilizer || rec is Connector) && rec.IsInCNCFile == true).ToList();
                    if (reconstructionsThatHaveCNCPathesWithHard != null && reconstructionsThatHaveCNCPathesWithHard.Count() > 0)
                    {
                        RemoveReconstructionFromBlockUnrevertable(reconstructionsThatHaveCNCPathesWithHard);
                    }
                }
                MaterialBlock.MatrixToWorld = deltaMatrix;
                MaterialBlock.ApplyTransformationToMesh();


                // After the move, the blank sits directly in this machine's system, so identity is
                // stored with this machine's name and the current slot.
                MaterialBlock.SetGenericMaterialBlankInMachineCoordinateSystemMatrix(Matrix4.Identity,
                                                                                     machine.LongDescriptorName,
                                                                                     MaterialBlock.MaterialBlockSlotID,
                                                                                     MaterialBlock.MaterialDescriptor);

                if (m_MaterialBlockBeforeFirstStampOut != null && m_MaterialBlockBeforeFirstStampOut != this.m_MaterialBlock)
                {
                    // The saved copy from before the first stamp-out is moved by the same delta,
                    // so it stays aligned with the blank.
                    m_MaterialBlockBeforeFirstStampOut.MatrixToWorld *= deltaMatrix;
                    m_MaterialBlockBeforeFirstStampOut.ApplyTransformationToMesh();
                    m_MaterialBlockBeforeFirstStampOut.MaterialBlockSlotID = this.MaterialBlock.MaterialBlockSlotID;
                }

                UpdateMaterialBlockSupportConnectorAreas(true);

                ReloadCollisionObjects(collidingOnly: false);

                // dont update colldiing objects - these are allready done by resetting the matrices of all block and reconstructions.
                var savedForUpdateReconstructions = m_UpdateSupports;
                // m_UpdateSupports is cleared during the matrix loops and restored afterwards, so
                // mesh-change events raised there do not trigger support updates.
                m_UpdateSupports = null;

                List<Reconstruction> reconstructionsWithUpdatedMatrices = new List<Reconstruction>();
                foreach (var recon in this.Reconstructions)
                {
                    if (!recon.IsPositionFixed)
                    {
                        reconstructionsWithUpdatedMatrices.Add(recon);

                        // Position-fixed reconstructions keep their place; all others get the
                        // delta.
                        recon.MatrixToWorld *= deltaMatrix;
                        recon.ApplyTransformationToMesh();
                        recon.ProcessMeshChangedEvents(true);
                    }
                }


                foreach (var support in this.Supports)
                {
                    // A support attached to a reconstruction that was just moved is skipped, so it
                    // is not moved twice. Fixed connectors are skipped as well.
                    if (!support.IsFixedConnector &&
                        !reconstructionsWithUpdatedMatrices.Contains(support.FromReconstruction) &&
                        !reconstructionsWithUpdatedMatrices.Contains(support.ToReconstruction))
                    {
                        support.MatrixToWorld *= deltaMatrix;
                        support.ApplyTransformationToMesh();
                        support.ProcessMeshChangedEvents(true);
                    }
                }

                m_UpdateSupports = savedForUpdateReconstructions;

                NestingInvalidateWrittenStatus();

                UpdateRenderEffects();

                // The camera position is moved by the same delta, so the view keeps the same part
                // of the scene in sight.
                this.Scene.ViewPosition = deltaMatrix * this.Scene.ViewPosition;
            }

            return deltaMatrix;
        }

        /// <summary>
        /// Returns null when there is no blank, no current machine, or no type instance. Otherwise
        /// it returns the machines listed by the query limited to machine-blank relations for the
        /// blank's type and slot.
        /// </summary>
        public List<MachineDescriptor> QueryCompatibleMachinesThatCanBeSwitchedTo()
        {
            if (this.MaterialBlock == null || CurrentMachineDescriptor == null)
                return null;

            var materialType = this.MaterialBlock.MaterialDescriptorInstance;
            if (this.MaterialBlock.MaterialDescriptorInstance == null)
                return null;

            var candidates = MaterialBlockTypeProvider.QueryCompatibleMachines(this.MaterialBlock.MaterialDescriptor, this.MaterialBlock.MaterialBlockSlotID, onlyConsiderMachineBlankRelation: true,
                                                                               materialType);

            return candidates;
        }

        /// <summary>
        /// Exposes the machine list of RunCNCProcess directly, without copying or filtering.
        /// </summary>
        public List<MachineDescriptor> VisualizeCNCMachineDescriptors => RunCNCProcess.MachineDescriptors;
    }
}
