/*
 * Manages how reconstructions are added to the nesting, how they are swapped between plain and
 * fixed instances, and how render effects follow the material block. AddReconstruction runs inside
 * holders, then prepares the mesh, records per-sub-object file and matrix metadata, registers the
 * reconstruction with the scene and list, and optionally positions it and creates supports.
 * ReconstructionTransferInstance moves mesh, metadata, supports and stabilizer to a new instance,
 * swaps it into m_Reconstructions, rewires handlers and disposes the old one. UpdateRenderEffects
 * rebuilds effects for one reconstruction or all of them from the block's oriented box, and is
 * skipped while the nesting is hidden, the scene is uninitialized or a holder count is positive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;

namespace DentalNesting {
    /// <summary>
    /// Container class for the nesting application.
    /// </summary>
    public partial class Nesting:IDisposable {
        #region loading vs saving state switch
        /// <summary>
        /// lock object collision update acquiration while inside array action.
        /// </summary>
        public bool IsLoadingMaterialBlockUpdateVisualsLocked {
            // Locked means the counter is above zero, so the state only clears once the counter is
            // back to zero or below.
            get { return _LoadingMaterialBlockUpdateVisualsLock>0; }
        }
        #endregion

        #region port from GraphikDLL.MaterialBlock via MaterialBlock2
        /// <summary>
        /// set to true if z coordinate is fixed and must not be changed.<br />
        /// <b>Suggested default value=false</b>
        /// </summary>
        public bool RestrictPositioningToZ {
            get {
                return m_RestrictPositioningToZ;
            }
            set {
                // Only a real change does anything, so assigning the current value causes no mode
                // switch, support update or redraw.
                if ( m_RestrictPositioningToZ != value ) {
                    bool old = m_RestrictPositioningToZ;
                    m_RestrictPositioningToZ=value;
                    NestingGUIMode oldRealNestingGUIMode=this.NestingGUIMode;
                    // The full refresh runs only on a false-to-true change while a GUI mode is
                    // active. For example, ArrangeObjects with the value going false to true
                    // enters the try block, while true to false goes to the else branch.
                    if ( oldRealNestingGUIMode!=NestingGUIMode.None && old==false ) {
                        try {
                            if ( oldRealNestingGUIMode!=NestingGUIMode.None ) {
                                // The mode is set to None while axes and supports are recomputed,
                                // and the finally block restores the previous mode even if one of
                                // those steps throws.
                                this.NestingGUIMode=NestingGUIMode.None;
                            }
                            // Axis limits are re-enforced against the ManualRotation limits only
                            // when this application setting is on.
                            if ( DentalData.Config.ApplicationSettings.NestingCheckManualRotationAxesAfterRotateNonPlanar ) {
                                this.EnforceNestingAxisRestrictions(true,ClampMachineAxisLimits.ManualRotation);
                            }
                            // Each reconstruction's distance marker state is updated with false
                            // before supports of all reconstructions are recalculated, with
                            // collision checking off.
                            foreach ( var rec in m_Reconstructions ) {
                                rec.UpdateDistanceMarkerState(false);
                            }
                            this.UpdateSupports(updateAll:true,UpdateSupports:true,CollisionCheck:false);
                        } finally {
                            this.NestingGUIMode=oldRealNestingGUIMode;
                        }
                    } else {
                        // On the else path (no active mode, or a true-to-false change), only
                        // ArrangeObjects mode gets its freeform settings reset to defaults.
                        if ( oldRealNestingGUIMode==NestingGUIMode.ArrangeObjects ) {
                            this.SetFreeformSettingsDefault();
                        }
                    }
                    // Visualizers are refreshed and a redraw is forced in both branches.
                    this.UpdateVisualizers();
                    this.Scene.EnforceDrawNow();
                }
            }
        }

        /// <summary>
        /// Viewer event for add reconstruction handlers.
        /// </summary>
        public delegate void OnAddReconstructionEventHandler(Nesting nesting,Reconstruction rec);

        /// <summary>
        /// Viewer event for change reconstruction instance handlers.
        /// </summary>
        public delegate void OnChangeReconstructionInstanceEventHandler(Nesting nesting,Reconstruction oldRec,Reconstruction newRec);

        /// <summary>
        /// raised after a reconstruction was added.
        /// </summary>
        [field:NonSerialized]
        public event OnAddReconstructionEventHandler OnAddReconstruction;

        /// <summary>
        /// raised after a reconstruction was replaced by another instance.
        /// </summary>
        [field:NonSerialized]
        public event OnChangeReconstructionInstanceEventHandler OnChangeReconstructionInstance;

        /// <summary>
        /// Builds a new plain Reconstruction and moves the fixed one's state into it; returns null
        /// when the transfer reports false, for example for a null or disposed source.
        /// </summary>
        public Reconstruction ConvertReconstructionFromFixedReconstructionToUnfixed(FixedReconstructions fi) {
            Reconstruction rec=new Reconstruction(this);
            if ( !this.ReconstructionTransferInstance(fi,rec) ) {
                return null;
            }
            return rec;
        }

        /// <summary>
        /// Mirror of the conversion above: wraps a plain reconstruction into a new
        /// FixedReconstructions, or returns null when the transfer fails.
        /// </summary>
        public FixedReconstructions ConvertReconstructionToFixedReconstruction(Reconstruction rec) {
            FixedReconstructions fi=new FixedReconstructions(this);
            if ( !this.ReconstructionTransferInstance(rec,fi) ) {
                return null;
            }
            return fi;
        }


        /// <summary>
        /// Moves everything from rec into fi and replaces rec with fi in the nesting. Returns false
        /// for a null or disposed rec or a null fi, and returns true without work when both are the
        /// same instance. On success rec is disposed, so callers must continue with fi only.
        /// </summary>
        private bool ReconstructionTransferInstance(Reconstruction rec,Reconstruction fi) {
            if ( rec==null || rec.IsDisposedViewerObject || fi==null ) {
                return false;
            }
            if ( rec==fi ) {
                return true;
            }
            // Effects are removed from the outgoing instance first; fi gets its own at the end.
            this.RemoveRenderEffects(rec);

            // The transformation is baked into rec's mesh before its scale factor is read and the
            // mesh is copied.
            rec.ApplyTransformationToMesh();
            double scaleFactor=rec.ScaleFactorCurrently;
            // The old instance is detached from the context menu, viewer, its own events and
            // mesh-change handling, so it stops reacting while it is dismantled.
            rec.GetContextMenuStripContent-=this.OnContextMenu;
            rec.Visible=false;
            rec.IsAddedToViewer=false;
            rec.ReconstructionRegisterEvents(register:false);
            rec.OnMeshChanged-=this.rec_OnMeshChanged;
            // fi's events stay unregistered during setup so the copying and defaults below fire no
            // handlers; they are registered again once fi is in the list.
            fi.ReconstructionRegisterEvents(register:false);
            // Set both before the mesh copy and again after InitializeDefaults, so fi ends with
            // rec's scale factor whatever the intervening calls assign.
            fi.__ScaleFactorCurrentlySetValueWithoutScaling(scaleFactor);
            fi.SetMeshFrom(rec,noApplicationOfMatrixToWorld:false,writeNestingStandardMetaData:true);
            fi.InitializeDefaults();
            fi.__ScaleFactorCurrentlySetValueWithoutScaling(scaleFactor);
            // Identity and CNC bookkeeping are copied so fi stands for the same construction in
            // written data.
            fi.NestingConstructionGUID=rec.NestingConstructionGUID;
            fi._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile=rec._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile;
            fi.IsInCNCFile=rec.IsInCNCFile;
            fi.CNCFileInformationProblems=rec.CNCFileInformationProblems;
            // The stabilizer is read before the supports move and is linked to fi afterwards.
            Stabilizer stabilizer = rec.Stabilizer;
            foreach ( Support support in rec.Supports ) {
                // Whichever end of the support does not point from rec is taken to point to rec,
                // and that end is redirected to fi before the registration moves across.
                if ( support.FromReconstruction==rec ) {
                    support.FromReconstruction=fi;
                } else {
                    support.ToReconstruction=fi;
                }
                rec.UnregisterSupport(support);
                fi.RegisterSupport(support);
                support.UpdateNestingColors();
            }
            // The stabilizer is linked both ways when present, and rec's reference is cleared in
            // every case.
            if ( stabilizer!=null ) {
                fi.Stabilizer=stabilizer;
                stabilizer.Reconstruction=fi;
            }
            rec.Stabilizer=null;
            fi.FreeformingAllowed=false;
            fi.UpdateNestingColors();
            fi.InitMeshAccelerators();

            // Removal followed by Add puts fi at the end of the list, not at rec's former
            // position.
            m_Reconstructions.Remove(rec);
            m_Reconstructions.Add(fi);
            // fi is wired up the same way AddReconstruction wires a new reconstruction: nesting,
            // mesh handler, context menu, viewer flag and events.
            fi.Nesting=this;
            fi.OnMeshChanged+=this.rec_OnMeshChanged;
            fi.GetContextMenuStripContent+=this.OnContextMenu;
            fi.IsAddedToViewer=true;
            fi.ReconstructionRegisterEvents(register:true);
            fi.UpdateDistanceMarkerState(true);
            fi.UpdateReconstructionAfterVisibilityChanged();
            // Listeners are told about the swap while rec is not yet disposed, so they can still
            // read both instances.
            if ( this.OnChangeReconstructionInstance!=null ) {
                this.OnChangeReconstructionInstance.Invoke(this,rec,fi);
            }
            rec.Dispose();
            fi.ShowFeatureLineVisualizer=rec.ShowFeatureLineVisualizer;
            // Colors and render effects are refreshed for the new instance only.
            fi.UpdateNestingColors();
            this.UpdateRenderEffects(fi);
            return true;
        }

        public void ContextMenu_DumpData(object sender,EventArgs args) {
            try {
                int count = 1;
                foreach ( Reconstruction x in this.Reconstructions ) {
                    count++;
                }
                count=1;
                foreach ( Support x in this.Supports ) {
                    count++;
                }

            } catch ( Exception ) { }
        }

        /// <summary>
        /// Throttled trigger that returns null while the nesting is temporarily hidden or when no
        /// more than 500 seconds have passed since the last trigger. Otherwise it returns the
        /// result of DentalData.Config.DAccessCheckTimerTrigger. For example, 601 seconds after the
        /// last trigger it calls through, and at 300 seconds it returns null.
        /// </summary>
        private bool? DAccessCheckTimer() {
            if ( IsTemporaryHiddenNesting ) {
                return null;

            }
            DateTime now=System.DateTime.Now;
            int checkSpanDivider4=500;
            if ( ((System.TimeSpan)(now-m_DAccessCheckTimerTriggerLast)).TotalSeconds>checkSpanDivider4 ) {
                // The timestamp is written before and after the call, so the next 500-second
                // window is measured from when the call finished.
                m_DAccessCheckTimerTriggerLast=System.DateTime.Now;
                bool? retVal = DentalData.Config.DAccessCheckTimerTrigger();
                m_DAccessCheckTimerTriggerLast=System.DateTime.Now;
                return retVal;
            } else {
                return null;
            }
        }

        /// <summary>
        /// add a reconstruction.
        /// </summary>
        public void AddReconstruction(Reconstruction rec,bool reposition,bool fixAxes,bool? createSupportsNow=null) {
            // true maps to ManualRotation limits and false to None.
            this.AddReconstruction(rec,reposition,fixAxes ? ClampMachineAxisLimits.ManualRotation : ClampMachineAxisLimits.None,createSupportsNow);
        }
        /// <summary>
        /// Adds a reconstruction and leaves it attached to scene, list and handlers. A null rec is
        /// ignored; a duplicate throws after the scene add. The holders are disposed on every exit,
        /// including the early return and the exceptions.
        /// </summary>
        public void AddReconstruction(Reconstruction rec,bool reposition,ClampMachineAxisLimits fixAxesType,bool? createSupportsNow=null) {
            if ( rec==null ) {
                return;
            }


            // Captured before anything is added, so that loading into an empty nesting does not
            // mark it dirty at the end.
            bool isEmptyBlockFromStart=m_Reconstructions.Count==0;
            using ( new UpdateRendereEffectsHolder(this) ) {
                using ( new DisableCollisionDetectionAcquiration(this) ) {
                    if ( rec.FileName!=null) {
                        // Extensions are compared in lower case. rec is disposed before the throw,
                        // so the caller must not use it afterwards.
                        if ( rec.FileName.ToLowerInvariant().EndsWith(".sdfa") || rec.FileName.ToLowerInvariant().EndsWith(".drmsdfa") || rec.FileName.ToLowerInvariant().EndsWith(".csdfa")) {
                            rec.Dispose();
                            throw new Exception("Unsupported File Format");
                        }
                    }
                    using ( new DentalBaseDotNet.HourGlassHolder() ) {

                        // Only an explicit false cancels. Null, meaning throttled or hidden, and
                        // true both continue. The early return leaves rec undisposed and unadded.
                        var doAccessCheck=this.DAccessCheckTimer();
                        if ( doAccessCheck==false ) {
                            return;
                        }
                        rec.ShowDistanceMarker=false;
                        rec.GetContextMenuStripContent+=this.OnContextMenu;
                        // The placement from before the transformation is baked is kept as each
                        // sub-object's load matrix below.
                        Matrix4 origToWorld=rec.MatrixToWorld;

                        // Fixed reconstructions keep their material empty space unclamped.
                        if ( ! ( rec is FixedReconstructions ) ) {
                            rec.ClampMaterialEmptySpaceToAllowedRange();
                        }

                        rec.ApplyTransformationToMesh();
                        rec.ScaleAbsolute(this.ScalingFactor);
                        rec.Nesting=this;
                        rec.InitMeshAccelerators();

                        // When the file lies inside the configured queue directory, its full path
                        // is stored for the whole object and for each sub-object. The path check
                        // is a case-insensitive prefix test on full paths, and any exception here
                        // only leaves the metadata unset.
                        if ( rec.FileName!=null && rec.FileName!="" ) {
                            try {
                                string docNestingDir=DentalData.Config.ApplicationSettings.NestingQueueDir;
                                if ( docNestingDir!=null && docNestingDir!="" && System.IO.Directory.Exists(docNestingDir) && System.IO.File.Exists(rec.FileName) ) {
                                    string dirFullName=System.IO.Path.GetFullPath(docNestingDir);
                                    string fileFullName=System.IO.Path.GetFullPath(rec.FileName);

                                    if ( fileFullName.ToLowerInvariant().StartsWith(dirFullName.ToLowerInvariant())) {
                                        rec.SetMeshData_String("SubObject_NestingQueueFileName", fileFullName);
                                        if ( rec.PartsInLocalCS.Count>0 ) {
                                            for ( int i = 0; i<rec.PartsInLocalCS.Count; i++ ) {
                                                rec.SetMeshData_String("SubObject_NestingQueueFileName_"+i.ToString(), fileFullName);
                                            }
                                        }
                                    }
                                }
                            } catch ( Exception ) { }
                        }

                        // Each sub-object records the source file name, and gets a load matrix
                        // only if none is stored, so an existing matrix is kept.
                        if ( rec.PartsInLocalCS.Count>0 ) {
                            string ff=rec.FileName;
                            for ( int i = 0; i<rec.PartsInLocalCS.Count; i++ ) {
                                rec.SetMeshData_String("SubObject_LoadToNestingFileName_"+i.ToString(), ff);
                                if ( rec.GetMeshData_Matrix4("SubObject_LoadNestingMatrix_"+i.ToString())==null ) {
                                    rec.SetMeshData_Matrix4("SubObject_LoadNestingMatrix_"+i.ToString(), origToWorld);
                                }
                            }
                        } else { // add as non-subobject

                            // Without parts, the object is described as a single sub-object 0
                            // named "UnknownNestingFile:" followed by the file name.
                            var ff=rec.FileName;
                            rec.SetMeshData_String("SubObject_Name_0", "UnknownNestingFile:"+ff);
                            rec.SetMeshData_String("SubObject_TypeString_0", "UnknownNestingFile");
                            rec.SetMeshData_String("SubObject_LoadToNestingFileName_0",ff);
                            if ( rec.GetMeshData_Matrix4("SubObject_LoadNestingMatrix_0")==null ) {
                                rec.SetMeshData_Matrix4("SubObject_LoadNestingMatrix_0", origToWorld);
                            }

                        }
                        rec.OnMeshChanged -= this.rec_OnMeshChanged; // during initialization, do not update
                        this.Scene.AddObject(rec);
                        rec.OnMeshChanged += this.rec_OnMeshChanged; // enable for normal update
                        // A reconstruction already in the list throws after it was added to the
                        // scene.
                        if ( !m_Reconstructions.Contains(rec) ) {
                            m_Reconstructions.Add(rec);
                            rec.UpdateDistanceMarkerState(true);
                            rec.UpdateReconstructionAfterVisibilityChanged();
                        } else {
                            System.Diagnostics.Debugger.Break();
                            throw new Exception("AddReconstruction duplicate");

                        }
                        this.NestingInvalidateWrittenStatus();
                        // Reassigning the current mode runs the property's setter for the newly
                        // added reconstruction.
                        this.NestingGUIMode=this.NestingGUIMode;

                        // Axis fixing, clamping, placement and supports apply only to movable,
                        // non-fixed reconstructions.
                        if ( ! ( rec is FixedReconstructions ) && !rec.IsPositionFixed ) {
                            if ( fixAxesType!=ClampMachineAxisLimits.None && this.CurrentMachineDescriptor!=null ) {
                                EnforceNestingAxisRestrictions(rec,checkOnly:false,fixAxesType);
                                // On 4-axis machines a best-fit rotation follows the axis
                                // enforcement, and only when axes are fixed and a machine
                                // descriptor exists.
                                if ( Is4AxisMachine ) {
                                    BestFitRotationFor4AxisMachines(rec,false);
                                }
                            }
                            // Repositioning resets empty space to defaults; otherwise it is only
                            // clamped when a block with triangles exists.
                            if ( reposition ) {
                                rec.ForceMaterialEmptySpaceToDefaultsButOnlyIfBlankSettingsParameterChanged(this.MaterialBlock!=null);
                            } else {
                                if ( this.MaterialBlock!=null && MaterialBlock.TriangleCount>0 ) {
                                    rec.ClampMaterialEmptySpaceToAllowedRange();
                                }
                            }

                            if ( reposition || createSupportsNow==true ) {
                                // The reconstruction is moved to the block's center Z, or to Z 0
                                // without a usable block, before PlaceReconstruction positions it.
                                double blockZ=0;
                                if ( this.MaterialBlock!=null  && MaterialBlock.TriangleCount>0 ) {
                                    blockZ=MaterialBlock.BoundingBox.Center.z;
                                }
                                rec.Location=new Vec3(rec.Location.x,rec.Location.y,blockZ);
                                this.PlaceReconstruction(rec);
                                // A null createSupportsNow counts as true here, and stabilizers
                                // never receive supports.
                                if ( ! ( rec is Stabilizer ) && rec.CreateSupportsRequired && ( createSupportsNow ?? true ) ) {
                                    rec.UpdateDistanceMarkerState(false);
                                    // With this setting on, any part flagged as partial framework
                                    // allows supports into the preparation area.
                                    if ( DentalData.Config.ApplicationSettings.NestingPartialFrameworkAlwaysAllowSupportsBelowMargin ) {
                                        if ( !rec.AllowSupportToPreparationArea ) {
                                            if ( rec.PartsInLocalCS.Any((p)=> { return p.IsPartialFrameworkPart; }) ) {
                                                rec.AllowSupportToPreparationArea=true;
                                            }
                                        }
                                    }
                                    // Supports are created only when there is no import type, or
                                    // when the import is from Welnodor.
                                    if ( string.IsNullOrEmpty(rec.NestingDataImportType) || rec.NestingDataImportIsFromWelnodor ) {
                                        this.CreateSupports(rec,updateVisual:true,(DentalBaseDotNet.AsyncOperationWatchDog)null);
                                    }
                                }
                            }
                        }
                        // Visual finishing, such as markers, zoom, colors and feature lines, is
                        // skipped for a temporarily hidden nesting.
                        if ( !IsTemporaryHiddenNesting ) {
                            rec.ShowDistanceMarker=null;
                            if ( !( rec is MaterialBlockBorderDummy ) ) {
                                rec.ZoomOutUntilCompletelyVisible();
                            }
                            rec.UpdateNestingColors();
                            rec.ShowFeatureLineVisualizer=this.ShowFeatureLineVisualizer;
                            rec.InvokeOnVisibilityChangedEvent();
                        }
                        rec.NestingConstructionGUID=rec.NestingConstructionGUID;
                        this.UpdateRenderEffects(rec);
                        if ( this.OnAddReconstruction!=null ) {
                            this.OnAddReconstruction.Invoke(this,rec);
                        }
                        // Only adding into a nesting that already had reconstructions marks it
                        // dirty.
                        if ( !isEmptyBlockFromStart ) {
                            this.NestingInvalidateWrittenStatus(alsoDirty:true,ifOnlyMetaobjectsDirty:false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes colors of every reconstruction; does nothing when the list is null or the
        /// nesting is temporarily hidden.
        /// </summary>
        public void UpdateNestingColorsOfReconstructions() {
            var reconstructions = this.Reconstructions;
            if ( reconstructions==null ) {
                return;
            }
            if ( IsTemporaryHiddenNesting ) {
                return;
            }


            foreach ( var rec in reconstructions ) {
                rec.UpdateNestingColors();
            }
        }

        public void UpdateRenderEffects() {
            UpdateRenderEffects(null);
        }

        /// <summary>
        /// check render effects for this nesting are available.
        /// </summary>
        public bool NestingRenderEffectsSupported {
            get {
                return DentalData.Config.ApplicationSettings.NestingRenderEffectsSupported;
            }
        }

        /// <summary>
        /// A null rec rebuilds effects for all reconstructions and supports; a given rec updates
        /// only it and its supports. The guards run in order: feature support, hidden nesting,
        /// scene readiness, holder count.
        /// </summary>
        public void UpdateRenderEffects(Reconstruction? rec) {
            if ( !NestingRenderEffectsSupported ) {
                return;
            }
            if ( IsTemporaryHiddenNesting ) {
                return;
            }
            if ( Scene==null || !Scene.IsInitialized ) {
                return;
            }
            if ( this._UpdateRendereEffectsHolderCount>0 ) {
                return;
            }
            System.Diagnostics.Trace.WriteLine("UpdateRenderEffects: "+rec);
            // Without a block, or while the disable holder is active, all effects are removed
            // instead of rebuilt.
            if ( MaterialBlock==null || _DisableRenderEffectsHolder>0) {
                RemoveRenderEffects();
                return;
            }
            var direction=Vec3.AxisZ;
            var directionSecond=Vec3.AxisX;
            // A missing blank matrix becomes Zero, which keeps the default Z and X axes; a valid
            // matrix rotates both axes into the machine frame.
            var boundingBoxMatrix=MaterialBlock.MatrixGenericMaterialBlankToMachineCoordinateSystem ?? Matrix4.Zero;
            if ( !boundingBoxMatrix.isNaN_Or_Infinity && ! boundingBoxMatrix.isZero ) {
                directionSecond=boundingBoxMatrix.MultDirMatrix(directionSecond).GetNormalized();
                direction=boundingBoxMatrix.MultDirMatrix(direction).GetNormalized();
            }

            var obbMachineBlank = MaterialBlock.GetBoundingBoxO_XY(direction,directionSecond); // only the rotated box is relevant for milling machine position use.
            // The box is stored in the block's local coordinates by transforming it with
            // MatrixFromWorld.
            MaterialBlock.SetMeshData_OBox3("BlankOBox", obbMachineBlank.GetTransformed(MaterialBlock.MatrixFromWorld));

            // A full rebuild clears all effects first; a single-reconstruction update adds to the
            // existing ones.
            if ( rec==null ) {
                RemoveRenderEffects();
            }
            List<ViewerObject> viewerObjectsWithStandardPasses=new List<ViewerObject>();
            if ( rec==null ) {
                viewerObjectsWithStandardPasses.AddRange(this.Reconstructions.Cast<ViewerObject>());
            } else {
                viewerObjectsWithStandardPasses.Add(rec);
            }
            List<Support> supportsWithStandardPasses=new List<Support>();
            if ( rec==null ) {
                supportsWithStandardPasses=this.Supports;
            } else {
                supportsWithStandardPasses=rec.Supports;
            }
            // Discrete layers are passed by reference, so the callee may change the stored value.
            UpdateRenderEffectsForViewerObjects(viewerObjectsWithStandardPasses,m_MaterialBlock,MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway,m_MaterialBlock.MaterialDescriptor,m_MaterialBlock.MaterialColorType,supportsWithStandardPasses,ref _RenderEffect_discrete_layers,RenderEffect_EnableOnDesignOnNextUpdate);
        }

        /// <summary>
        /// Null and NaN both clear the value without a refresh. Other values refresh only when they
        /// differ: setting 0.2 over 0.1 updates, while 0.1 over 0.1 does nothing.
        /// </summary>
        public System.Nullable<double> RenderEffect_discrete_layers {
            get {
                return _RenderEffect_discrete_layers;
            }
            set {
                double valueDouble=value ?? double.NaN;
                if ( double.IsNaN(valueDouble) ) {
                    this._RenderEffect_discrete_layers=null;
                } else {
                    if ( ( _RenderEffect_discrete_layers ?? double.NaN )!=valueDouble ) {
                        _RenderEffect_discrete_layers=valueDouble;
                        UpdateRenderEffects();
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when construction render effects are neither supported nor optional. In the
        /// clamp open-area definition mode with the TruSmile-disable setting, it returns false and
        /// clears the stored value, so the value reads null after that mode ends.
        /// </summary>
        public bool? RenderEffect_EnableOnDesignOnNextUpdate {
            get {
                if ( !DentalData.Config.ApplicationSettings.NestingRenderEffectsForConstructionsSupported && !DentalData.Config.ApplicationSettings.NestingRenderEffectsForConstructionsOptional ) {
                    return null;
                }
                if ( DentalData.Config.ApplicationSettings.NestingClampHolderOpenAreaDefinitionDisableTruSmile ) {
                    if ( this.NestingGUIMode==NestingGUIMode.DefineHolderClampOpenAreaDefinitionOnReconstructions ) {
                        this._RenderEffect_EnableOnDesignOnNextUpdate=null;
                        return false;
                    }
                }
                return _RenderEffect_EnableOnDesignOnNextUpdate;
            }
            set {
                _RenderEffect_EnableOnDesignOnNextUpdate=value;
            }
        }
        #endregion
    }
}
