using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DentalBaseDotNet;

namespace DentalNesting
{
	public partial class Nesting : IDisposable, INesting
	{
    public bool IsLoadingMaterialBlockUpdateVisualsLocked
    {
      get
      {
        return _LoadingMaterialBlockUpdateVisualsLock > 0;
      }
    }

    public double? RenderEffect_discrete_layers
    {
      get
      {
        return _RenderEffect_discrete_layers;
      }
      set
      {
        // Null and NaN both clear the value without updating effects. Setting the current value
        // again does nothing.
        double val = value ?? double.NaN;
        if (double.IsNaN(val))
        {
          _RenderEffect_discrete_layers = null;
        }
        else
        {
          // When the field is null, NaN compares unequal, so the first real value always triggers
          // an update.
          if ((_RenderEffect_discrete_layers ?? double.NaN) != val)
          {
            _RenderEffect_discrete_layers = val;
            this.UpdateRenderEffects();
          }
        }
      }
    }

    public bool? RenderEffect_EnableOnDesignOnNextUpdate
    {
      get 
      { 
        // Null means effects on constructions are neither supported nor optional. In the
        // clamp-holder open-area mode with that setting on, the stored choice is cleared and false
        // is returned.
        if(!(DentalData.Config.ApplicationSettings.NestingRenderEffectsForConstructionsSupported || DentalData.Config.ApplicationSettings.NestingRenderEffectsForConstructionsOptional))
        {
          return null;
        }
        if (DentalData.Config.ApplicationSettings.NestingClampHolderOpenAreaDefinitionDisableTruSmile && this.NestingGUIMode == NestingGUIMode.DefineHolderClampOpenAreaDefinitionOnReconstructions)
        {
          this._RenderEffect_EnableOnDesignOnNextUpdate = null;
          return false;
        }

        return _RenderEffect_EnableOnDesignOnNextUpdate; 
      }
      set
      {
        this._RenderEffect_EnableOnDesignOnNextUpdate = value;
      }
    }

    Nullable<bool> DAccessCheckTimer()
    {
      if (this.IsTemporaryHiddenNesting)
      {
        return null;
      }

      int delaymillisec = 500;
      // Null means no check was run, either because the last check was too recent or because the
      // nesting is hidden. Only an explicit false stops AddReconstruction.
      if ((DateTime.Now - this.m_DAccessCheckTimerTriggerLast).TotalSeconds > delaymillisec)
      {
        this.m_DAccessCheckTimerTriggerLast = DateTime.Now;
        Nullable<bool> ret = DentalData.Config.DAccessCheckTimerTrigger();
        // The timestamp is set both before and after the check, so the interval counts from when
        // the check ends.
        this.m_DAccessCheckTimerTriggerLast = DateTime.Now;
        return ret;
      }

      return null;
    }

    public void ContextMenu_DumpData(object sender, EventArgs args)
    {
      try
      {
        int number;

        number = 1;
        foreach (Reconstruction ited_o in Reconstructions)
        {
          number++;
        }

        number = 1;
        foreach (Support ited_d in Supports)
        {
          number++;
        }
      }
      catch (Exception exc)
      {
      }
    }

    public bool RestrictPositioningToZ
    {
      get
      {
        return m_RestrictPositioningToZ;
      }
      set
      {
        if (m_RestrictPositioningToZ != value)
        {
          bool valueOld = m_RestrictPositioningToZ;
          m_RestrictPositioningToZ = value;
          // Only a switch from off to on while a GUI mode is active does the full update. The mode
          // is set to None during the update and restored in finally, even if the update throws.
          if(this.NestingGUIMode != NestingGUIMode.None && valueOld == false)
          {
            var nguimod = this.NestingGUIMode;
            try
            {
              if(this.NestingGUIMode != NestingGUIMode.None)
              {
                this.NestingGUIMode = NestingGUIMode.None;
              }
              if (DentalData.Config.ApplicationSettings.NestingCheckManualRotationAxesAfterRotateNonPlanar)
              {
                EnforceNestingAxisRestrictions(true, ClampMachineAxisLimits.ManualRotation);
              }

              foreach (Reconstruction ited_o in this.m_Reconstructions)
              {
                ited_o.UpdateDistanceMarkerState(false);
              }
              this.UpdateSupports(true, true, false, null);
            }
            finally
            {
              this.NestingGUIMode = nguimod;
            }
          }
          else if (this.NestingGUIMode == NestingGUIMode.ArrangeObjects)
          {
            this.SetFreeformSettingsDefault();
          }
          UpdateVisualizers();
          Scene.EnforceDrawNow();
        }
      }
    }

    /// <summary>
    /// Assign to EventHandler OnAddReconstruction to be notified when a new construction was added.
    /// </summary>
    [field: NonSerialized]
    public event OnAddReconstructionEventHandler OnAddReconstruction;
    /// <summary>
    /// Assign to EventHandler OnChangeReconstructionInstance to be notified when a reconstruction was replaced by a cloned instance for whatever reason.
    /// </summary>
    [field: NonSerialized]
    public event OnChangeReconstructionInstanceEventHandler OnChangeReconstructionInstance;

    /// <summary>
    /// Creates a deep copy of the reconstruction. Implmentation deep copying are not ideal at the time. Therefore the implementation looks cumbersome and awkward. I know, but there was no time to implement.
    /// </summary>
    /// <param name="fi"></param>
    /// <returns></returns>
    public Reconstruction ConvertReconstructionFromFixedReconstructionToUnfixed(FixedReconstructions fi)
    {
      Reconstruction r = new Reconstruction(this);
      if (ReconstructionTransferInstance(fi, r) == false)
      {
        return null;
      }

      return r;
    }

    /// <summary>
    /// Creates a deep copy of the reconstruction. Implmentation deep copying are not ideal at the time. Therefore the implementation looks cumbersome and awkward. I know, but there was no time to implement.
    /// </summary>
    /// <param name="rec"></param>
    /// <returns></returns>
    public FixedReconstructions ConvertReconstructionToFixedReconstruction(Reconstruction rec)
    {
      FixedReconstructions f = new FixedReconstructions(this);
      if (ReconstructionTransferInstance(rec, f) == false)
      {
        return null;
      }

      return f;
    }

    /// <summary>
    /// Creates a deep copy of the reconstruction. Implmentation deep copying are not ideal at the time. Therefore the implementation looks cumbersome and awkward. I know, but there was no time to implement.
    /// </summary>
    /// <param name="fi"></param>
    /// <returns></returns>
    private bool ReconstructionTransferInstance(Reconstruction rec, Reconstruction fi)
    {
      // Moves a reconstruction into another instance and puts that instance in its place. Returns
      // false for a null or disposed source or a null target; the same instance returns true with
      // no change. On success the source is disposed, so callers must switch to the target.
      if (rec == null || rec.IsDisposedViewerObject || fi == null)
      {
        return false;
      }
      if (rec == fi)
      {
        return true;
      }

      this.RemoveRenderEffects(rec);

      // The transformation is baked into the mesh before copying, so the target gets the mesh in
      // its current placement.
      rec.ApplyTransformationToMesh();
      double sf_currently = rec.ScaleFactorCurrently;

      rec.GetContextMenuStripContent -= this.OnContextMenu;
      rec.Visible = false; // now invisible
      rec.IsAddedToViewer = false;
      rec.ReconstructionRegisterEvents(false);
      rec.OnMeshChanged -= rec_OnMeshChanged;
      fi.ReconstructionRegisterEvents(false);
      fi.__ScaleFactorCurrentlySetValueWithoutScaling(sf_currently);
      fi.SetMeshFrom(rec, false, bypassMeshRepairCheck: true);
      fi.InitializeDefaults();
      // Set again after InitializeDefaults so that call cannot leave a different scale factor on
      // the target.
      fi.__ScaleFactorCurrentlySetValueWithoutScaling(sf_currently);
      fi.NestingConstructionGUID = rec.NestingConstructionGUID;
      fi._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile = rec._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile;
      fi.IsInCNCFile = rec.IsInCNCFile;
      fi.CNCFileInformationProblems = rec.CNCFileInformationProblems;

      Stabilizer s_o4 = rec.Stabilizer;
      // Each support links to rec at one end. Any support whose FromReconstruction is not rec is
      // taken to have rec as its ToReconstruction.
      foreach (Support ited_o3 in rec.Supports)
      {
        if(ited_o3.FromReconstruction == rec)
        {
          ited_o3.FromReconstruction = fi;
        }
        else
        {
          ited_o3.ToReconstruction = fi;
        }
        rec.UnregisterSupport(ited_o3);
        fi.RegisterSupport(ited_o3);
        ited_o3.UpdateNestingColors();
      }
      if (s_o4 != null)
      {
        fi.Stabilizer = s_o4;
        s_o4.Reconstruction = fi;
      }
      rec.Stabilizer = null;
      fi.FreeformingAllowed = false;
      fi.UpdateNestingColors();

      fi.InitMeshAccelerators();
      // Remove then Add, so the new instance ends up last in the list, not at the old index.
      m_Reconstructions.Remove(rec);
      m_Reconstructions.Add(fi);
      fi.Nesting = this;
      fi.OnMeshChanged += rec_OnMeshChanged;
      fi.GetContextMenuStripContent += OnContextMenu;
      fi.IsAddedToViewer = true;
      Debug.Assert(m_Reconstructions.Contains(fi));
      fi.ReconstructionRegisterEvents(true);
      fi.UpdateDistanceMarkerState(true);
      fi.UpdateReconstructionAfterVisibilityChanged();

      // Raised before rec is disposed, so handlers can still read the old instance.
      if(this.OnChangeReconstructionInstance != null)
      {
        this.OnChangeReconstructionInstance(this, rec, fi);
      }

      rec.Dispose();
      fi.ShowFeatureLineVisualizer = rec.ShowFeatureLineVisualizer;
      fi.UpdateNestingColors();

      UpdateRenderEffects(fi);

      return true;
    }

    /// <summary>
    /// Add a reconstruction into the scene.
    /// </summary>
    /// <param name="rec"></param>
    /// <param name="reposition"></param>
    /// <param name="fixAxes"></param>
    /// <param name="createSupportsNow"></param>
    public void AddReconstruction(Reconstruction rec, bool reposition, bool fixAxes, bool? createSupportsNow = null)
    {
      // True maps to UserInput limits and false to None.
      AddReconstruction(rec, reposition, fixAxes ? ClampMachineAxisLimits.UserInput : ClampMachineAxisLimits.None, createSupportsNow);
    }

    /// <summary>
    /// Add a reconstruction into the scene.
    /// </summary>
    /// <param name="rec"></param>
    /// <param name="reposition"></param>
    /// <param name="fixAxesType"></param>
    /// <param name="createSupportsNow"></param>
    public void AddReconstruction(Reconstruction rec, bool reposition, ClampMachineAxisLimits fixAxesType, bool? createSupportsNow = null)
    {
      if (rec == null)
      {
        return;
      }

      // Read before rec is added. The final written-status invalidation is skipped for the first
      // reconstruction.
      bool firstReconstruction = this.m_Reconstructions.Count == 0;

      // Using accepts a null resource, so the holder exists only when not every placement is
      // visualized.
      using (!DentalData.Config.ApplicationSettings.NestingPlaceReconstructionsVisualizeAll ? new UpdateRendereEffectsHolder(this) : null)
      {
        using (new DisableCollisionDetectionAcquiration(this))
        {
          if (rec.FileName != null)
          {
            // rec is disposed before the throw, so the caller must not reuse it.
            if (rec.FileName.ToLowerInvariant().EndsWith(".sdfa") || rec.FileName.ToLowerInvariant().EndsWith(".drmsdfa") || rec.FileName.ToLowerInvariant().EndsWith(".csdfa"))
            {
              rec.Dispose();
              throw new Exception("Unsupported File Format");
            }
          }

          using (new HourGlassHolder())
          {
            if (DAccessCheckTimer() == false)
            {
              return;
            }
            rec.ShowDistanceMarker = false;

            rec.GetContextMenuStripContent += OnContextMenu;

            // Taken before ApplyTransformationToMesh bakes the placement in, and stored below as
            // the load matrix.
            Matrix4 m4or = rec.MatrixToWorld;
            if (!(rec is FixedReconstructions))
            {
              rec.ClampMaterialEmptySpaceToAllowedRange();
            }
            rec.ApplyTransformationToMesh();
            rec.ScaleAbsolute(this.ScalingFactor);
            rec.Nesting = this;

            rec.InitMeshAccelerators();
            if (rec.FileName != null && rec.FileName != "")
            {
              // Failures here are ignored, so a missing queue path never blocks adding. The prefix
              // test ignores case.
              try
              {
                string nestqueue = DentalData.Config.ApplicationSettings.NestingQueueDir;
                if (nestqueue != null && nestqueue != "")
                {
                  if (Directory.Exists(nestqueue))
                  {
                    if (File.Exists(rec.FileName))
                    {
                      string nestqueue_full = Path.GetFullPath(nestqueue);
                      string filename_full = Path.GetFullPath(rec.FileName);
                      if (filename_full.ToLowerInvariant().StartsWith(nestqueue_full.ToLowerInvariant()))
                      {
                        rec.SetMeshData_String("SubObject_NestingQueueFileName", filename_full);
                        if (rec.PartsInLocalCS.Count > 0)
                        {
                          for (int i = 0; i < rec.PartsInLocalCS.Count; i++)
                          {
                            rec.SetMeshData_String("SubObject_NestingQueueFileName_" + i.ToString(), filename_full);
                          }
                        }
                      }
                    }
                  }
                }
              }
              catch(Exception exc)
              {
              }
            }

            if (rec.PartsInLocalCS.Count > 0)
            {
              string filename = rec.FileName;
              for (int i = 0; i < rec.PartsInLocalCS.Count; i++)
              {
                rec.SetMeshData_String("SubObject_LoadToNestingFileName_" + i.ToString(), filename);
                // An existing load matrix is kept, so a part that is loaded again keeps its first
                // placement.
                if (rec.GetMeshData_Matrix4("SubObject_LoadNestingMatrix_" + i.ToString()) == null)
                {
                  rec.SetMeshData_Matrix4("SubObject_LoadNestingMatrix_" + i.ToString(), m4or);
                }
              }
            }
            else
            {
              // With no parts, index 0 keys are filled so later code always finds one sub-object
              // entry.
              string filename = rec.FileName;
              rec.SetMeshData_String("SubObject_Name_0", "UnknownNestingFile:" + filename);
              rec.SetMeshData_String("SubObject_TypeString_0", "UnknownNestingFile");
              rec.SetMeshData_String("SubObject_LoadToNestingFileName_0", filename);
              if (rec.GetMeshData_Matrix4("SubObject_LoadNestingMatrix_0") == null)
              {
                rec.SetMeshData_Matrix4("SubObject_LoadNestingMatrix_0", m4or);
              }
            }

            // Unsubscribing first stops the handler from being attached twice. Subscribing only
            // after AddObject means events raised while adding are not handled.
            rec.OnMeshChanged -= rec_OnMeshChanged;
            this.Scene.AddObject(rec); // all subsequent adding paths use Nesting.AddReconstruction now, since the ViewerObject is registered in the nesting for trans/rotation events.
            rec.OnMeshChanged += rec_OnMeshChanged;

            if (m_Reconstructions.Contains(rec) == false)
            {
              m_Reconstructions.Add(rec);
              rec.UpdateDistanceMarkerState(true);
              rec.UpdateReconstructionAfterVisibilityChanged();
            }
            else
            {
              // Adding the same instance twice throws, but by then it has already been added to
              // the scene.
              Debugger.Break();
              throw new Exception("AddReconstruction duplicate");
            }

            this.NestingInvalidateWrittenStatus();

            // Assigning the mode to itself runs the setter again, so the current mode also covers
            // the new object.
            this.NestingGUIMode = this.NestingGUIMode;

            // Axis limits, placement and supports apply only to movable reconstructions whose
            // position is not fixed.
            if (!(rec is FixedReconstructions))
            {
              if (rec.IsPositionFixed == false)
              {
                if (fixAxesType != ClampMachineAxisLimits.None)
                {
                  if (CurrentMachineDescriptor != null)
                  {
                    this.EnforceNestingAxisRestrictions(rec, false, fixAxesType);
                    if (this.Is4AxisMachine)
                    {
                      this.BestFitRotationFor4AxisMachines(rec, false, double.NaN);
                    }
                  }
                }
                if (reposition)
                {
                  rec.ForceMaterialEmptySpaceToDefaultsButOnlyIfBlankSettingsParameterChanged(this.MaterialBlock != null);
                }
                else
                {
                  if (this.MaterialBlock != null && this.MaterialBlock.TriangleCount > 0)
                  {
                    rec.ClampMaterialEmptySpaceToAllowedRange();
                  }
                }

                if (reposition || createSupportsNow == true)
                {
                  // Example: if the block's bounding box runs from z 0 to 20, the model goes to z
                  // 10. With no block or no triangles it goes to z 0. x and y are kept.
                  double minz = (this.MaterialBlock == null || this.MaterialBlock.TriangleCount <= 0) ? 0.0 : this.MaterialBlock.BoundingBox.Center.z;
                  rec.Location = new Vec3(rec.Location.x, rec.Location.y, minz); // move into center region as pivot for movement of the model aggregation
                  this.PlaceReconstruction(rec);
                  if (rec is Stabilizer == false && rec.CreateSupportsRequired) // don't try to create supports for stablizers
                  {
                    // Null counts as true here. The outer test already requires reposition or an
                    // explicit true.
                    if (createSupportsNow ?? true)
                    {
                      rec.UpdateDistanceMarkerState(false);
                      if (DentalData.Config.ApplicationSettings.NestingPartialFrameworkAlwaysAllowSupportsBelowMargin && rec.AllowSupportToPreparationArea == false)
                      {
                        if (rec.PartsInLocalCS.Any(p => p.IsPartialFrameworkPart))
                        {
                          rec.AllowSupportToPreparationArea = true;
                        }
                      }
                      if (string.IsNullOrEmpty(rec.NestingDataImportType) || rec.NestingDataImportIsFromWelnodor)
                      {
                        this.CreateSupports(rec, true, false, null, null, null, true);
                      }
                    }
                  }
                }
              }
            }
            if (!this.IsTemporaryHiddenNesting)
            {
              rec.ShowDistanceMarker = null;
              if (!(rec is MaterialBlockBorderDummy))
              {
                rec.ZoomOutUntilCompletelyVisible();
              }
              rec.UpdateNestingColors();
              rec.ShowFeatureLineVisualizer = this.ShowFeatureLineVisualizer;
              rec.InvokeOnVisibilityChangedEvent();
            }

            // Assigning the value to itself raises the change notification used for menu updates.
            rec.NestingConstructionGUID = rec.NestingConstructionGUID; // change notify for menu updates

            UpdateRenderEffects(rec);

            if (OnAddReconstruction != null)
            {
              OnAddReconstruction(this, rec);
            }

            if (firstReconstruction == false)
            {
              NestingInvalidateWrittenStatus(true, false);
            }
          }
        }
      }
    }

    public void UpdateNestingColorsOfReconstructions()
    {
      List<Reconstruction> reconstructions = this.Reconstructions;
      if (reconstructions == null)
      {
        return;
      }
      if (this.IsTemporaryHiddenNesting)
      {
        return;
      }
      foreach (Reconstruction r in reconstructions)
      {
        r.UpdateNestingColors();
      }
    }
    /// <summary>
    /// Update render effects to reflect reconstruction changes update render effects. To achevive this, either render for each construction for material cavity or a subspace that needs to be cleared.
    /// </summary>
    public void UpdateRenderEffects()
    {
      UpdateRenderEffects(null);
    }

    public bool NestingRenderEffectsSupported
    {
      get { return DentalData.Config.ApplicationSettings.NestingRenderEffectsSupported; }
    }

    /// <summary>
    /// Update render effects to reflect reconstruction changes. To achevive this, either render for each construction for material cavity or a subspace that needs to be cleared.
    /// </summary>
    public void UpdateRenderEffects(Reconstruction rec)
    {
      if (!NestingRenderEffectsSupported)
      {
        return;
      }

      if (this.IsTemporaryHiddenNesting || this.Scene == null || !this.Scene.IsInitialized)
      {
        return;
      }

      if (this._UpdateRendereEffectsHolderCount > 0)
      {
        return;
      }

      Trace.WriteLine("UpdateRenderEffects: " + rec);
      if (this.MaterialBlock == null || this._DisableRenderEffectsHolder > 0)
      {
        RemoveRenderEffects();
        return;
      }

      Vec3 axisW = Vec3.AxisZ;
      Vec3 axisU = Vec3.AxisX;

      // With no usable blank-to-machine matrix, Zero makes the test fail and the world X and Z
      // axes are used.
      Matrix4 matrixBlankInverseOCS = this.MaterialBlock.MatrixGenericMaterialBlankToMachineCoordinateSystem ?? Matrix4.Zero;
      if (!(matrixBlankInverseOCS.isNaN_Or_Infinity || matrixBlankInverseOCS.isZero))
      {
        axisU = matrixBlankInverseOCS.MultDirMatrix(axisU).GetNormalized();
        axisW = matrixBlankInverseOCS.MultDirMatrix(axisW).GetNormalized();
      }

      OBox3 boundingBox_localCS = this.MaterialBlock.GetBoundingBoxO_XY(axisW, axisU);
      // The box is stored in the block's own coordinate system.
      this.MaterialBlock.SetMeshData_OBox3("BlankOBox", boundingBox_localCS.GetTransformed(this.MaterialBlock.MatrixFromWorld));

      // A null rec means a full rebuild: every effect is removed, then all reconstructions and all
      // supports are rendered. A given rec only adds itself and its own supports to the existing
      // effects.
      if (rec == null)
      {
        RemoveRenderEffects();
      }

      List<ViewerObject> objects = new List<ViewerObject>();
      if (rec == null)
      {
        objects.AddRange(this.Reconstructions.Cast<ViewerObject>());
      }
      else
      {
        objects.Add(rec);
      }

      List<Support> supports = new List<Support>();
      if (rec == null)
      {
        supports = this.Supports;
      }
      else
      {
        supports = rec.Supports;
      }
      // The discrete layer value is passed by ref, so the callee can write the backing field
      // directly without going through the property setter, which would call UpdateRenderEffects
      // again.
      this.UpdateRenderEffectsForViewerObjects(objects, this.m_MaterialBlock, this.MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway, this.m_MaterialBlock.MaterialDescriptor, this.m_MaterialBlock.MaterialColorType, supports, ref this._RenderEffect_discrete_layers, this.RenderEffect_EnableOnDesignOnNextUpdate, false, null);
    }
  }
}
