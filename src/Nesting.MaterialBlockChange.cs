/*
 * Replaces the nesting's material block (the blank) and keeps the current machine, the slot
 * transforms and the dependent scene objects in step with it. SetMaterialBlock tears down
 * everything tied to the old block, resolves machine and material-type conflicts (asking the user
 * where needed), and sets up the new block for display. Its finally block recomputes the
 * disconnect settings, prunes reconstructions and raises OnMaterialBlockChanged.
 * UpdateMaterialBlockToFirstMatchingMachineSlotIfRequired repairs the block's slot for the current
 * machine; UpdateMaterialBlockCoordinateSystemForMachine calls it and then moves the block,
 * reconstructions and supports by the offset between the old and new slot matrices. The
 * holder-area field and the stamp-out copy are state that several of these methods share.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows.Forms;

using System.Windows.Media.Media3D;

using System.Windows;


using DentalData;

using System.Drawing;
using DentalBaseDotNet;


using DentalConfig;
using ExoNetBinarySerialization;
using DentalGUIHelper;

namespace DentalNesting
{
    public partial class Nesting : IDisposable
    {
        /// <summary>
        /// Returns true when the requested block is the one installed at the end, so passing null
        /// returns true once the old block is gone. Passing false for
        /// changeMachineDescriptorToTheOneOfBlank keeps the current machine; null behaves like
        /// true. tryChangeToThisMachine is a fallback machine to switch to when no block remains or
        /// when it is compatible with the block.
        /// </summary>
        public bool SetMaterialBlock(MaterialBlock newBlock, bool? changeMachineDescriptorToTheOneOfBlank = null, MachineDescriptor tryChangeToThisMachine = null)
        {
            // Both holders span the whole exchange, including the finally block, so the hourglass
            // and the deferred render-effect updates cover every step.
            using (new DentalBaseDotNet.HourGlassHolder())
            {
                using (new UpdateRendereEffectsHolder(this))
                {
                    // A null result counts as a pass; only an explicit false aborts, before any
                    // state has changed, and the method returns false.
                    if (!DAccessCheckTimer().GetValueOrDefault(true))
                        return false;

                    new List<Reconstruction>(Reconstructions);

                    // Captured before the cleanup below, so the finally block can restore the CNC
                    // object name when the new block's file matches it.
                    string machineObjectName = CNCFileObjectName;
                    var oldMaterialBlock = MaterialBlock;

                    // Three states: null means there was no previous block; otherwise it records
                    // whether a holder area existed. The finally block compares it with the state
                    // at the end to decide whether the disconnect settings must be recomputed.
                    bool? bMaterialBlockSupportHolderArea_Exists = null;

                    if (MaterialBlock != null)
                        bMaterialBlockSupportHolderArea_Exists = m_MaterialBlockSupportHolderArea != null;


                    var reqNewMaterialBlock = newBlock;
                    try
                    {
                        // We need to invalidate CNC file with complete conversion
                        if ((oldMaterialBlock == null && reqNewMaterialBlock != null) ||
                            (oldMaterialBlock != null && reqNewMaterialBlock == null) ||
                            oldMaterialBlock != reqNewMaterialBlock)
                        {
                           // For non-null operands the three-part condition comes down to
                           // reference inequality, so re-setting the same block does not
                           // invalidate the written status here; the finally block still calls the
                           // invalidation with other arguments.
                           NestingInvalidateWrittenStatus();
                        }

                        // remember for try again on failure
                        MachineDescriptor oldMachineDescriptor = CurrentMachineDescriptor;

                        // Render effects are removed for the whole exchange and rebuilt by
                        // UpdateRenderEffects at the end of the finally block.
                        RemoveRenderEffects();

                        // The old block is disposed only when a different block replaces it;
                        // re-installing the same instance keeps it alive so it can be set up again
                        // below.
                        if (m_MaterialBlock != reqNewMaterialBlock && m_MaterialBlock != null)
                        {
                            m_MaterialBlock.Dispose();
                        }

                        // Handlers are detached even when the same block is being re-installed,
                        // because the setup further down attaches them again; without this, each
                        // re-set would add one more handler per event.
                        if (m_MaterialBlock != null)
                        {
                            m_MaterialBlock.GetContextMenuStripContent -= OnContextMenu;
                            m_MaterialBlock.OnMouseDownObject   -= m_MaterialBlock_OnMouseDownObject ;
                        }
                        
                        if (m_MaterialBlockSupportHolderArea != null)
                        {
                            m_MaterialBlockSupportHolderArea.Dispose();
							m_MaterialBlockSupportHolderArea = null;
                        }

                        // Simulation objects, collision markers and collision objects are cleared
                        // while no block is installed; collision objects are reloaded only after a
                        // new block has been set up.
                        CNCFileSimulationObjectsDeleteAndCleanup();
                        m_MaterialBlock = null;
                        ClearCNCCollisionMarkers();

                        UnloadCollisionObjects();

                        if (m_MaterialBlockSupportHolderArea != null)
                        {
                            m_MaterialBlockSupportHolderArea.Dispose();
                            m_MaterialBlockSupportHolderArea = null;
                        }

                        // The stamp-out copy belongs to the old block, so it is dropped here.
                        MaterialBlockBeforeFirstStampOut = null;

        
                        // hard code empty it
                        m_MaterialBlock = null;

                        if (reqNewMaterialBlock != null)
                        {
                            // Only a positive scale factor is adopted; zero or a negative value
                            // leaves the current ScalingFactor unchanged.
                            if (reqNewMaterialBlock.ScaleFactorCurrently > 0)
                            {
                                ScalingFactor = reqNewMaterialBlock.ScaleFactorCurrently;
                            }

                            // The machine follows the blank's write machine unless the caller
                            // passed false explicitly; null and true both allow the switch.
                            // SetCurrentMachineDescriptor can still leave a different machine
                            // current, which is why the next check compares again.
                            if (reqNewMaterialBlock.MachineDescriptorOnWrite != null && reqNewMaterialBlock.MachineDescriptorOnWrite != oldMachineDescriptor && ( changeMachineDescriptorToTheOneOfBlank != false ))
                            {
                                SetCurrentMachineDescriptor(reqNewMaterialBlock.MachineDescriptorOnWrite, false);
                            }
                        }

                        m_MaterialBlock = reqNewMaterialBlock;



                        // Matrix repair runs only when the block was written for the machine that
                        // is now current, so the slot matrices are computed for that same machine.
                        if (m_MaterialBlock != null && reqNewMaterialBlock.MachineDescriptorOnWrite == CurrentMachineDescriptor && CurrentMachineDescriptor != null )
                        {
                            MaterialBlockTypeDescriptor materialBlockTypeDescriptor = m_MaterialBlock.MaterialDescriptorInstance;
                            if (materialBlockTypeDescriptor != null)
                            {
                                Matrix4 blankInMachineMatrix = m_MaterialBlock.MatrixGenericMaterialBlankInMachineCoordinateSystem.GetValueOrDefault(Matrix4.Zero);
                                // A missing in-machine matrix becomes Matrix4.Zero through
                                // GetValueOrDefault and, like a NaN or infinite one, is reset to
                                // identity together with the block's machine name, slot ID and
                                // material descriptor.
                                if (blankInMachineMatrix.isNaN_Or_Infinity || blankInMachineMatrix.isZero)
								{
                                    m_MaterialBlock.SetGenericMaterialBlankInMachineCoordinateSystemMatrix(Matrix4.Identity, m_MaterialBlock.MachineLongDescriptorNameOnWrite ,m_MaterialBlock.MaterialBlockSlotID, m_MaterialBlock.MaterialDescriptor);                                                                       
								}

                                Matrix4 blankToMachineMatrix = m_MaterialBlock.MatrixGenericMaterialBlankToMachineCoordinateSystem.GetValueOrDefault(Matrix4.Zero);
                                // A missing, NaN or zero to-machine matrix is recomputed from the
                                // block's slot; the result is stored only if it is valid itself,
                                // otherwise the broken value stays.
                                if (blankToMachineMatrix.isNaN_Or_Infinity || blankToMachineMatrix.isZero)
								{
                                    var correctMatrixToMachine = materialBlockTypeDescriptor.CalculateSlotTransformationMatrix(m_MaterialBlock.MaterialBlockSlot, false, true);
                                    if (!correctMatrixToMachine.isNaN_Or_Infinity && !correctMatrixToMachine.isZero)
                                    {
                                        if (correctMatrixToMachine.isIdentity)
                                            m_MaterialBlock.MatrixGenericMaterialBlankToMachineCoordinateSystem = Matrix4.Identity;
                                        else
                                            m_MaterialBlock.MatrixGenericMaterialBlankToMachineCoordinateSystem = correctMatrixToMachine;
                                    }
								}
                            }
                        }
                      
                        // m_MaterialBlock is null here only when null was requested, so the
                        // fallback machine is set directly without a compatibility check.
                        if (m_MaterialBlock == null && null != tryChangeToThisMachine)
                        {
                            // if material block could not be set, because of a machine conflict, try it again, when the previous machine is set
                            // and the changeMachineDescriptorToTheOneOfBlank would say fail, otherwise we see the block with an incompatible color, which never should
                            // work
                            SetCurrentMachineDescriptor(tryChangeToThisMachine, false);                  
                        }
                        
                        // If machine of blank does not fit, but alternatives are available
                        if (m_MaterialBlock != null && null != tryChangeToThisMachine)
                        {
                            // (DENTAL-1339) make visualize to cnc work
                            List<MachineDescriptor> compatibleMachinesCNC = MaterialBlockTypeProvider.QueryCompatibleMachines(m_MaterialBlock.MaterialDescriptor, m_MaterialBlock.MaterialBlockSlotID, false);
                            // Two queries are made, the second with the last argument true; a
                            // match in either switches to the fallback machine, and a match in
                            // both just sets it twice.
                            if (compatibleMachinesCNC != null && compatibleMachinesCNC.Contains(tryChangeToThisMachine))
                            {
                                SetCurrentMachineDescriptor(tryChangeToThisMachine, false);
                            }

                            // if it is not able to visualize, try with the machine configs
                            List<MachineDescriptor> compatibleMachinesVisualize = MaterialBlockTypeProvider.QueryCompatibleMachines(m_MaterialBlock.MaterialDescriptor, m_MaterialBlock.MaterialBlockSlotID, true);
                            if (compatibleMachinesVisualize != null && compatibleMachinesVisualize.Contains(tryChangeToThisMachine))
                            {
                                SetCurrentMachineDescriptor(tryChangeToThisMachine, false);
                            }
                        }

                        if ( ( m_MaterialBlock != null))
                        {                     
                            // 19.09.2016: material type must fit to the machine
                   
                            bool noMaterialDescriptorGivenInBlock = string.IsNullOrEmpty(m_MaterialBlock.MaterialDescriptor);

                            // This case means the block names a material type the provider knows,
                            // but no descriptor instance exists for the current machine and slot,
                            // i.e. the type no longer fits the machine. The message is built up
                            // step by step and only shown further down if no fix succeeds.
                            if ( ( !noMaterialDescriptorGivenInBlock && m_MaterialBlock.MaterialDescriptorInstance == null && MaterialBlockTypeProvider.GetMaterialDescriptorByName( m_MaterialBlock.MaterialDescriptor ) != null ) )
                            {
                                string msg2 = ConfigBase.Translation["Nesting.LoadedMaterialBlockTypeNotCompatibleWithMachineAnyMore"] + " : " + m_MaterialBlock.MaterialDescriptor;
                                
                                if (!string.IsNullOrEmpty(m_MaterialBlock.MaterialBlockSlotID))
                                    msg2 += " (" + ConfigBase.Translation["Nesting.MaterialBlockSlotID"] + " " + m_MaterialBlock.MaterialBlockSlotID + ") ";

                                if (!string.IsNullOrEmpty(m_MaterialBlock.MachineLongDescriptorNameOnWrite))
                                    msg2 += " (" + ConfigBase.Translation["Nesting.OldMachineDescriptor"] + " " + m_MaterialBlock.MachineLongDescriptorNameOnWrite + ") ";

                                // A null argument counts as true here too. The first query runs
                                // with the last argument false; only when it returns nothing is it
                                // repeated with true.
                                if (changeMachineDescriptorToTheOneOfBlank.GetValueOrDefault(true))
                                {
                                    var compatibleMachines = MaterialBlockTypeProvider.QueryCompatibleMachines(m_MaterialBlock.MaterialDescriptor, m_MaterialBlock.MaterialBlockSlotID, false);
                                    if( compatibleMachines == null || compatibleMachines.Count == 0 )
                                        compatibleMachines = MaterialBlockTypeProvider.QueryCompatibleMachines(m_MaterialBlock.MaterialDescriptor, m_MaterialBlock.MaterialBlockSlotID, true);

                                    if (compatibleMachines == null || compatibleMachines.Count == 0)
                                        msg2 += Environment.NewLine + ConfigBase.Translation["Nesting.NoMachineIsCompatibleWithTheGivenBlank"];
                                    else
                                    {
                                        // Staying on the previous machine wins when it is
                                        // compatible; the user is asked only when it is not, and
                                        // cancelling that choice drops the block.
                                        if (oldMachineDescriptor != null && compatibleMachines.Contains(oldMachineDescriptor))
                                        {
                                            SetCurrentMachineDescriptor(oldMachineDescriptor, false);
                                        }
                                        else
                                        {
                                            // - if there are several aviable, ask user which one to choose
                                            // - set machine + material block + material block type
                                            var newMachineDescriptor = AskUserToSelectACompatibleMachine(msg2, compatibleMachines);

                                            if (newMachineDescriptor != null)
                                            {
                                                SetCurrentMachineDescriptor(newMachineDescriptor, false);
                                            }
                                            else
                                            {
                                                m_MaterialBlock = null;
                                            }
                                        }
                                    }
                                }

                                

                                if( m_MaterialBlock != null && m_MaterialBlock.MaterialDescriptorInstance == null )
                                {
                                    // Even after a machine switch the instance can still be
                                    // missing, so the slot is re-chosen for the current machine
                                    // before the final check.
                                    UpdateMaterialBlockToFirstMatchingMachineSlotIfRequired();
                                }

                                // - if loading failed,ask if we should continue loading the material block
                                if (m_MaterialBlock != null && m_MaterialBlock.MaterialDescriptorInstance == null)
                                {
                                    var result = MessageBoxResult.Cancel;
                                    // A null or true NestingAllowUnknownMaterialBlockDescriptors
                                    // lets the user keep the block with OK. With false only an OK
                                    // button is shown and result stays Cancel, so the block is
                                    // always dropped.
                                    if (DentalData.Config.ApplicationSettings.NestingAllowUnknownMaterialBlockDescriptors == null || DentalData.Config.ApplicationSettings.NestingAllowUnknownMaterialBlockDescriptors.Value == true)
                                        result = ExoMessageBox.Show(msg2, ConfigBase.Translation["Nesting"], MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                                    else
										ExoMessageBox.Show(msg2, ConfigBase.Translation["Nesting"], MessageBoxButton.OK, MessageBoxImage.Warning);

                                    if (result != MessageBoxResult.OK)
                                    {
                                        m_MaterialBlock = null;
                                    }
                                }
                            }

                            // This branch and the one above cannot both run, since the first needs
                            // a descriptor name and this one needs none, so m_MaterialBlock is
                            // still set here. A setting of true skips it; null asks with
                            // OK/Cancel; false only informs, and result stays Cancel, which drops
                            // the block.
                            if (!DentalData.Config.ApplicationSettings.NestingAllowUnknownMaterialBlockDescriptors.GetValueOrDefault(false) && noMaterialDescriptorGivenInBlock)
                            {
                                string msg2 = ConfigBase.Translation["Nesting.LoadedUnknownMaterialBlockType"] + " : " + m_MaterialBlock.MaterialDescriptor;


                                var result = MessageBoxResult.Cancel;
                                if (DentalData.Config.ApplicationSettings.NestingAllowUnknownMaterialBlockDescriptors == null)
                                    result = ExoMessageBox.Show(msg2, ConfigBase.Translation[ "Nesting" ], MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                                else
                                    ExoMessageBox.Show(msg2, ConfigBase.Translation["Nesting"], MessageBoxButton.OK, MessageBoxImage.Warning);

                                if (result != MessageBoxResult.OK)
                                {
                                    m_MaterialBlock = null;
                                }
                            }
                        }

                        // The setup order matters: labels and size come first, then the mesh
                        // transform, and the accelerators are built from the transformed mesh.
                        if (m_MaterialBlock != null)
                        {
                            m_MaterialBlock.ClearNonMaterialBlockFeatureLabels();


                            m_MaterialBlock.EstimateBlockSizeIfNeeded();


                            m_MaterialBlock.GetContextMenuStripContent += OnContextMenu;                            

                            // important to apply after new mesh object added, so that the automatic init of transformation matrix in BlankCenter is preserved 
                            m_MaterialBlock.ApplyTransformationToMesh();


                            m_MaterialBlock.InitMeshAccelerators();
                            
                            if (!IsTemporaryHiddenNesting)
                            {
                                m_MaterialBlock.UpdateTexture(); // recreates the basic material ( needed to colorize with nesting colors ), it needs engine so only do it for non hidden case! is called later anyway too
                            }                         
                            
                            m_MaterialBlock.OnMouseDownObject += m_MaterialBlock_OnMouseDownObject;
                            m_MaterialBlock.IsMouseCollider = MouseColliderState.SolidColliderMode;
                            // Backface culling is on only when the parameter is greater than zero,
                            // so 0 or a negative value turns it off.
                            m_MaterialBlock.Opacity = GetNestingParameterOrDefault(NestingParam.MaterialBlockOpacity);
                            m_MaterialBlock.TriangleBackfaceCulling = GetNestingParameterOrDefault(NestingParam.MaterialBlockBackfaceCulling) > 0;
                            m_MaterialBlock.IsAddedToViewer = true;

                            m_MaterialBlock.FlatShadingOnly = true;
                            m_MaterialBlock.FlatShadingOnlyParameter = 1;
                            
                            // The view is set to look along -Z before zooming, so ZoomToObject
                            // frames the block from that direction.
                            m_MaterialBlock.Scene.ViewDirection = new Vec3(0, 0, -1);

                            m_MaterialBlock.ZoomToObject();
                            m_MaterialBlock.UpdateNestingColors();
                        
                            // The holder area was disposed earlier in this method, so false is
                            // enough here; the mesh is rebuilt for the new block.
                            UpdateMaterialBlockSupportConnectorAreas(false);
                            
                            // A copy of the support list is iterated. Supports refresh their block
                            // references in both branches, so they always match the final outcome,
                            // including the case with no block.
                            if( m_Supports != null)
                            { 
                                var supports = new List<Support>(m_Supports);
                                foreach (var s in supports)
                                {                                    
                                    s.UpdateReferencesToCurrentMaterialBlocks();
                                }
							}
                        
                            // Collision objects unloaded earlier are loaded again, now for the new
                            // block.
                            ReloadCollisionObjects( false );
                        }
  
                        else
                        {
                            if (m_Supports != null)
                            {
                                List<Support> supports = new List<Support>(m_Supports);

                                foreach (var s in supports)
                                {
                                    s.UpdateReferencesToCurrentMaterialBlocks();
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Disconnect settings are recomputed when there was no previous block or
                        // when a holder area appeared or vanished, and are kept otherwise. With a
                        // holder area the type parameter is rounded, e.g. 2.6 becomes 3; without
                        // one it is truncated, e.g. 2.6 becomes 2, and 0 or NaN falls back to No.
                        if (!bMaterialBlockSupportHolderArea_Exists.HasValue || bMaterialBlockSupportHolderArea_Exists.Value != (m_MaterialBlockSupportHolderArea != null))
                        {
                            if (m_MaterialBlockSupportHolderArea != null)
                            {
                                m_DisconnectAfterMillingPercentage = GetNestingParameterOrDefault(NestingParam.DisconnectFromSupportHolderPercentage);
                                var d = (int)Math.Round(GetNestingParameterOrDefault(NestingParam.DisconnectFromSupportHolderType));
                                // Only values 0 to 5 are accepted as a disconnect type; any other
                                // value keeps the previous type and shows a message naming the
                                // rejected number.
                                if (d >= 0 && d < 6)
                                {
                                    m_DisconnectAfterMillingType = (DisconnectAfterMillingType)d;
                                }
                                else
                                {
                                    ExoMessageBox.Show("Invalid NestingParam: DisconnectFromSupportHolderType=" + d);
                                }
                            }
                            else
                            {
                                m_DisconnectAfterMillingPercentage = GetNestingParameterOrDefault(NestingParam.DisconnectAfterMillingPercentage);
                                var d = GetNestingParameterOrDefault(NestingParam.DisconnectAfterMillingType);
                                if (d != 0d && !Double.IsNaN(d) && d >= 0d && d < 6d)
                                {
                                    m_DisconnectAfterMillingType = (DisconnectAfterMillingType)(int)d;
                                }
                                else
                                {
                                    // default: No separation
                                    m_DisconnectAfterMillingType = DisconnectAfterMillingType.No;
                                }
                            }
                        }



                        // This runs even when the exchange threw. A reconstruction is removed when
                        // its position is fixed, or when it is a FixedReconstructions whose block
                        // is missing or differs from the current block. Every other reconstruction
                        // gets its written-file reconstruction ID reset to -1.
                        if (Reconstructions != null)
                        {
                            var allReconstructions = new List<Reconstruction>(Reconstructions);

                            foreach (var reconstruction in allReconstructions)
                            {
                                var fixedRec = reconstruction as FixedReconstructions;


                                if (reconstruction.IsPositionFixed || (fixedRec != null && (MaterialBlock == null || (fixedRec.MaterialBlock != MaterialBlock || fixedRec.MaterialBlock == null))))
                                {
                                    RemoveReconstruction(fixedRec);
                                }
                                else
                                {
                                    // To stop consuming the whole transmit box bandwidth: If this reconstruction hasn't been transmitted (send and accepted),
                                    // don't transmit it and don't treat it like a doctor-transferred (fully processed) reconstruction
                                    reconstruction._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile = -1;
                                }
                            
                                // Distance markers are refreshed for every reconstruction in the
                                // snapshot, including those just removed.
                                reconstruction.UpdateDistanceMarkerState(false);
                            }
                        }

                        // The saved name is restored only when it matches the new block's file
                        // name once its extension is swapped for the block file's extension; e.g.
                        // a.x and a.y match. Any exception from the path handling is reported and
                        // does not stop the finally block.
                        if (machineObjectName != null && machineObjectName != "" && MaterialBlock != null && MaterialBlock.FileName != null)
                        {
                            try
                            {
                                if (ArePathsEqual(MaterialBlock.FileName, System.IO.Path.ChangeExtension(machineObjectName, System.IO.Path.GetExtension(MaterialBlock.FileName))))
                                {
                                    CNCFileObjectName = machineObjectName;
                                }
                            }
                            catch (Exception ex)
                            {
                                ErrorReporting.HandleException(ex, false);
                            }

                        }

                        // The event fires only when the block reference actually changed, passing
                        // the new and the old block.
                        if (OnMaterialBlockChanged != null && oldMaterialBlock != MaterialBlock)
                            OnMaterialBlockChanged(this, MaterialBlock, oldMaterialBlock);

                        NestingInvalidateWrittenStatus(true, false);

                        UpdateRenderEffects();
                    }
                    // Assigning the property its own value runs its setter again with the current
                    // mode, after the block change is complete.
                    NestingGUIMode = NestingGUIMode;
                }
            }
            return m_MaterialBlock == newBlock;
        }

        // it's possible to move the blank holder accordingly to the machine
        // the color of it is changeable too
        public void UpdateMaterialBlockSupportConnectorAreas(bool clearExisting)
        {
            if (m_MaterialBlock == null || clearExisting == true)
            {
                if (m_MaterialBlockSupportHolderArea != null)
                {
                    m_MaterialBlockSupportHolderArea.Dispose();
                    m_MaterialBlockSupportHolderArea = null;
                }
                if (m_MaterialBlock == null)
                    return;
            }

            MaterialBlockTypeDescriptor materialBlockTypeDescriptor = MaterialBlock.MaterialDescriptorInstance;


            // build mesh considering up to two connectors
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
                m_MaterialBlockSupportHolderArea.GetContextMenuStripContent += OnContextMenu;

                // The holder area takes its render material from the block, and it has to be set
                // before the accelerators and the opacity are applied.
                m_MaterialBlockSupportHolderArea.RenderMaterial = m_MaterialBlock.RenderMaterial;

                m_MaterialBlockSupportHolderArea.InitMeshAccelerators(true, true);
                m_MaterialBlockSupportHolderArea.Opacity = GetNestingParameterOrDefault(NestingParam.MaterialBlockSupportHolderOpacity);
                m_MaterialBlockSupportHolderArea.IsAddedToViewer = true;
                m_MaterialBlockSupportHolderArea.Visible = true;
                m_MaterialBlockSupportHolderArea.NameShort = MaterialBlock.NameShort + " Walls";

                // performance:
                m_MaterialBlockSupportHolderArea.FlatShadingOnly = true;
                m_MaterialBlockSupportHolderArea.FlatShadingOnlyParameter = 1;

                m_MaterialBlockSupportHolderArea.IsMouseCollider = MouseColliderState.ConvexColliderMode;

                
                // The render effect comes from the material type and falls back to the application
                // setting; an empty result sets no effect. Nothing is applied for hidden nestings
                // or when render effects are not supported.
                if (NestingRenderEffectsSupported && !IsTemporaryHiddenNesting)
                {
                    string materialBlockSupportHolderRenderEffect = materialBlockTypeDescriptor.BlankHolderRenderEffect;
                    if (materialBlockSupportHolderRenderEffect == null)
                        materialBlockSupportHolderRenderEffect = DentalData.Config.ApplicationSettings.NestingRenderEffectBlankHolder;

                    if (!string.IsNullOrEmpty(materialBlockSupportHolderRenderEffect))
                    {
                        m_MaterialBlockSupportHolderArea.SetRenderEffect( materialBlockSupportHolderRenderEffect );
                    }
                }
            }

            // A top border object that has been disposed is dropped instead of updated.
            if (this.MaterialBlockBorderDummyTop != null && !this.MaterialBlockBorderDummyTop.IsDisposedViewerObject)
            {
                this.MaterialBlockBorderDummyTop.Update(m_MaterialBlock);
            }
            else
            {
                this.MaterialBlockBorderDummyTop = null;
            }
        }

        /// <summary>
        /// True: Changed Machine settings
        /// False: No need to save (Machine settings same as Blank settings)
        /// Null: Failed
        /// </summary>
        /// <returns>True: Changed Machine settings False: No need to save (Machine settings same as Blank settings) Null: Failed</returns>
        public bool? UpdateMaterialBlockToFirstMatchingMachineSlotIfRequired()
        {
            MachineDescriptor machineDescriptor = CurrentMachineDescriptor;

            if (MaterialBlock == null || machineDescriptor == null)
            {
                return null;
            }


            string oldSlotId = MaterialBlock.MaterialBlockSlotID;

            MaterialBlockSlot oldSlot = MaterialBlock.MaterialBlockSlot;
            // When the slot ID no longer resolves, the last history entry with the same ID stands
            // in for it, so the message below can still show the old slot's name.
            if (oldSlot == null)
            {
                // since 2018 it's possible to remove a slot of the machine config without automatically killing all blanks built for that machine
                // for that it needs a slot id history now
                var slotIdHistory = this.MaterialBlock.MaterialBlockSlotIDHistory;
                if (slotIdHistory != null)
                    oldSlot = slotIdHistory.LastOrDefault(s => s.ID == oldSlotId);
            }

            MaterialBlockTypeDescriptor materialBlockTypeDescriptor = MaterialBlock.MaterialDescriptorInstance;

            // The instance is rebuilt when none exists, or when the type has slots but the block
            // has no slot ID. The slot ID then becomes null for a type without slots, or else the
            // type's default slot chosen with the block's slot history.
            if (materialBlockTypeDescriptor == null || (materialBlockTypeDescriptor != null && materialBlockTypeDescriptor.Slots != null && materialBlockTypeDescriptor.Slots.Count > 0 && string.IsNullOrEmpty(oldSlotId)))
            {
                // Without a blank type name, no instance is created, and a missing instance ends
                // in the error below.
                if (!string.IsNullOrEmpty(MaterialBlock.MaterialDescriptor))
                {
                    materialBlockTypeDescriptor = MaterialBlockTypeProvider.CreateMaterialDescriptorInstance(machineDescriptor, MaterialBlock.MaterialDescriptor, MaterialBlock.MaterialBlockSlotID, false);

                    if (materialBlockTypeDescriptor != null)
                    {
                        if (materialBlockTypeDescriptor.Slots == null || materialBlockTypeDescriptor.Slots.Count == 0)
                        {
                            // nothing to fix...
                            MaterialBlock.MaterialBlockSlotID = null;
                        }
                        else
                        {
                            // the relevant part of the fix
                            MaterialBlock.MaterialBlockSlotID = materialBlockTypeDescriptor.GetDefaultSlot(MaterialBlock.MaterialBlockSlotIDHistory).ID;
                        }
                    }

                    // The instance is read back from the block so that it reflects the slot ID
                    // that was just written.
                    materialBlockTypeDescriptor = MaterialBlock.MaterialDescriptorInstance;
                }


                if (materialBlockTypeDescriptor == null)
                {
                    ExoNotification.Show("Nesting.ErrorMachineDescriptorProblem", "Nesting", MessageBoxImage.Error, true);

                    return false;
				}
            }

            string newSlotId = MaterialBlock.MaterialBlockSlotID;

            if (oldSlot != null)
            {
                // From here on both IDs hold display names, used only for the message; "?"
                // replaces an empty name.
                oldSlotId = oldSlot.DisplayIDLongTranslation;
            }

            var actSlot = MaterialBlock.MaterialBlockSlot;
            if (actSlot != null)
            {
                newSlotId = actSlot.DisplayIDLongTranslation;
            }

            if (string.IsNullOrEmpty(newSlotId))
                newSlotId = "?";

            if (string.IsNullOrEmpty(oldSlotId))
                oldSlotId = "?";

            // The stamp-out copy, when it is a separate object, follows the block's slot ID.
            if (this.m_MaterialBlockBeforeFirstStampOut != null && this.m_MaterialBlockBeforeFirstStampOut != this.MaterialBlock)
                this.m_MaterialBlockBeforeFirstStampOut.MaterialBlockSlotID = this.MaterialBlock.MaterialBlockSlotID;

            // The warning appears only when the setting is on, the type has more than one slot and
            // the old and new display names differ.
            if (DentalData.Config.ApplicationSettings.NestingMaterialBlockTranslateBetweenMachinesShowSlotWarning && materialBlockTypeDescriptor.Slots != null && materialBlockTypeDescriptor.Slots.Count > 1 && !string.Equals(oldSlotId, newSlotId))
            {
                ExoNotification.Show(ConfigBase.Translation.StringFormat("Nesting.WarningMachineSlotIdChanged", oldSlotId, newSlotId), "Nesting", MessageBoxImage.Information, true);
            }

            return true;

        }


        /// <summary>
        /// On Success: Returns identity nor the relative offset matrix between old and new material blank. Additional returns null on error
        /// </summary>
        /// <returns></returns>
        public Matrix4? UpdateMaterialBlockCoordinateSystemForMachine( bool forceUpdateEvenIfMatrixIsIdentity )
        {
            MachineDescriptor machineDescriptor = CurrentMachineDescriptor;

            if (MaterialBlock == null || machineDescriptor == null)
            {
                return null;
            }

            // A null result from the slot update counts as success here; only an explicit false
            // stops the method.
            if (!UpdateMaterialBlockToFirstMatchingMachineSlotIfRequired().GetValueOrDefault(true))
            {
                return null;
            }

            if (!DentalData.Config.ApplicationSettings.NestingMaterialBlockTranslateBetweenMachines)
                return null;

            MaterialBlockTypeDescriptor materialBlockTypeDescriptor = MaterialBlock.MaterialDescriptorInstance;

            if (materialBlockTypeDescriptor == null)
                return null;

            Matrix4 old_blank_BlankMatrix = MaterialBlock.MatrixGenericMaterialBlankInMachineCoordinateSystem.GetValueOrDefault(Matrix4.Zero);
            if (old_blank_BlankMatrix.isNaN_Or_Infinity || old_blank_BlankMatrix.isZero)
            {
                return null;
            }
            
            Matrix4 old_machine_MachineCoordsMatrix = MaterialBlock.MatrixGenericMaterialBlankToMachineCoordinateSystem.GetValueOrDefault(Matrix4.Zero);
            if (old_machine_MachineCoordsMatrix.isNaN_Or_Infinity || old_machine_MachineCoordsMatrix.isZero)
            {
                return null;
            }
		   
            // The inverse of the blank's in-machine matrix is used only for the identity test
            // below; an identity matrix skips the inversion.
            var old_machine_BlankMatrix = old_blank_BlankMatrix.isIdentity ? Matrix4.Identity : old_blank_BlankMatrix.Inverse();

            var slot = MaterialBlock.MaterialBlockSlot;
            var new_machine_MachineCoordsMatrix = materialBlockTypeDescriptor.CalculateSlotTransformationMatrix(slot, false, true);

            // An invalid slot matrix for the new slot falls back to identity, so the move is then
            // computed against an unshifted machine frame.
            if (new_machine_MachineCoordsMatrix.isNaN_Or_Infinity || new_machine_MachineCoordsMatrix.isZero)
                new_machine_MachineCoordsMatrix = Matrix4.Identity;

            if (m_MaterialBlockBeforeFirstStampOut != null && m_MaterialBlockBeforeFirstStampOut != MaterialBlock)
                m_MaterialBlockBeforeFirstStampOut.MaterialBlockSlotID = MaterialBlock.MaterialBlockSlotID;

            // test, if the matrix should be identity
            bool isIdentity = false;
            // The move counts as a no-op when the old to-machine matrix, corrected by the blank's
            // inverse when that is not identity, nearly equals the new slot matrix, or when the
            // exact difference is identity.
            if (old_blank_BlankMatrix.isIdentity)
            {
                if (old_machine_MachineCoordsMatrix.isAlmostEqual(new_machine_MachineCoordsMatrix))
                {
                    isIdentity = true;
                }
            }
            else
            {
                if ((old_machine_BlankMatrix * old_machine_MachineCoordsMatrix).isAlmostEqual(new_machine_MachineCoordsMatrix))
                {
                    isIdentity = true;
                }
            }

            // The move is the inverse of the old slot matrix times the new one; e.g. translations
            // by (10,0,0) and (15,0,0) give a move by (5,0,0).
            var machineDiff = old_machine_MachineCoordsMatrix.Inverse() * new_machine_MachineCoordsMatrix;

            if (machineDiff.isIdentity)
                isIdentity = true;

            
            // happens when activate the machine after restoring the nesting without going to it


            if (isIdentity)
            {
                if (!forceUpdateEvenIfMatrixIsIdentity)
                    return Matrix4.Identity;


                // A forced update on a no-op move still runs all the steps below, but with an
                // identity move, so only the matrices are reset and the objects rebuilt.
                machineDiff = Matrix4.Identity;
            }

            using (new DentalBaseDotNet.HourGlassHolder())
            {
                
                using (new UpdateRendereEffectsHolder(this))
                {
                    // A null setting defaults to removing CNC parts only when the scene really
                    // moves; true or false decides regardless of the move.
                    if (DentalData.Config.ApplicationSettings.NestingShowMachineSelectorChangeToMachineWithToolPathesForceStampoutOfPartsWithCNC ?? !isIdentity)
                    {
                        var reconstructionsWithCNC = Reconstructions.Where(rec => { return (rec is Stabilizer || rec is Reconstruction) && rec.IsInCNCFile.GetValueOrDefault(false); }).ToList();
                        if (reconstructionsWithCNC != null && reconstructionsWithCNC.Count > 0)
						{
							RemoveReconstructionFromBlockUnrevertable(reconstructionsWithCNC, false);
						}
					}

                    // The block's matrix is replaced by the move, while the other objects below
                    // multiply it into their current matrix.
                    m_MaterialBlock.MatrixToWorld = machineDiff;
                    m_MaterialBlock.ApplyTransformationToMesh();

                    // after changing the material block, the generic matrix can be set
                    m_MaterialBlock.SetGenericMaterialBlankInMachineCoordinateSystemMatrix(Matrix4.Identity, machineDescriptor.LongDescriptorName, this.MaterialBlock.MaterialBlockSlotID, this.MaterialBlock.MaterialDescriptor);

                    if (m_MaterialBlockBeforeFirstStampOut != null && m_MaterialBlockBeforeFirstStampOut != m_MaterialBlock)
                    {
                        m_MaterialBlockBeforeFirstStampOut.MatrixToWorld *= machineDiff;
                        m_MaterialBlockBeforeFirstStampOut.ApplyTransformationToMesh();
                        m_MaterialBlockBeforeFirstStampOut.MaterialBlockSlotID = m_MaterialBlock.MaterialBlockSlotID;
                    }

                    UpdateMaterialBlockSupportConnectorAreas(true);

                    ReloadCollisionObjects(false);


                    // The support update list is set aside while objects move and is restored
                    // afterwards, even when it was null.
                    var tmpUpdateSupports = m_UpdateSupports;
                    m_UpdateSupports = null;

                    // This list collects the reconstructions that are moved here, that is,
                    // those whose position is not fixed.
                    var movedReconstructions = new List<Reconstruction>();

                    // change reconstruction orientation
                    foreach (Reconstruction recon in Reconstructions)
                    {
                        if (!recon.IsPositionFixed)
                        {
                            movedReconstructions.Add(recon);

                            recon.MatrixToWorld *= machineDiff;
                            recon.ApplyTransformationToMesh();
                            recon.ProcessMeshChangedEvents(true);
                        }
                    }
                    foreach (var support in Supports)
                    {
                        if (!support.IsFixedConnector)
                        {
                            // Non-fixed supports are moved here only when neither of their end
                            // reconstructions was moved in the loop above.
                            if (!movedReconstructions.Contains(support.FromReconstruction) && !movedReconstructions.Contains(support.ToReconstruction))
                            {
                                support.MatrixToWorld *= machineDiff;
                                support.ApplyTransformationToMesh();
                                support.ProcessMeshChangedEvents(true);
                            }
                        }
                    }


                    m_UpdateSupports = tmpUpdateSupports;



                    NestingInvalidateWrittenStatus();

                    UpdateRenderEffects();

                    // The camera position gets the same move, so the view keeps the same place
                    // relative to the moved scene.
                    Scene.ViewPosition = machineDiff * Scene.ViewPosition;
                }
			}
            return machineDiff;
        }
        /// <summary>
        /// Returns null without a block, a current machine or a material type instance; otherwise
        /// it queries with the last flag true and the block's own type instance.
        /// </summary>
        public List<MachineDescriptor> QueryCompatibleMachinesThatCanBeSwitchedTo()
        { 
            if (this.MaterialBlock == null || CurrentMachineDescriptor == null)
                return null;

            MaterialBlockTypeDescriptor blankMaterialBlockTypeDescriptor = this.MaterialBlock.MaterialDescriptorInstance;

            if (this.MaterialBlock.MaterialDescriptorInstance == null)
               return null;

            var machines = MaterialBlockTypeProvider.QueryCompatibleMachines(this.MaterialBlock.MaterialDescriptor, this.MaterialBlock.MaterialBlockSlotID, true, blankMaterialBlockTypeDescriptor);

            return machines;
        }

        /// <summary>
        /// Returns the machine list of RunCNCProcess.
        /// </summary>
        public List<MachineDescriptor> VisualizeCNCMachineDescriptors
        {
            get
            {
                return RunCNCProcess.MachineDescriptors;
            }
        }
    }
}
