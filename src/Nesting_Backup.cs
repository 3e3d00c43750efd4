/*
 * Part of the Nesting class that puts dental reconstructions into a material-block scene and edits
 * the supports that join them. AddReconstruction prepares a reconstruction's mesh and per-part
 * metadata, adds it to the scene and to m_Reconstructions, then may position it and create
 * supports. ReconstructionTransferInstance swaps a reconstruction for an instance of another class
 * and moves its mesh, supports, stabilizer and list entry across. UpdateRenderEffects rebuilds the
 * material-block render effects for one or all reconstructions. The left mouse-up handler combines
 * the stored start point m_CreateSupportMarkerFrom, the GUI mode and the modifier keys to create,
 * modify, delete or toggle supports, and then resets the marker.
 */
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
    /// <summary>
    /// This is a counter, not a flag. With a count of 2 the property stays true after one decrement
    /// and only turns false when the count reaches 0.
    /// </summary>
    public bool IsLoadingMaterialBlockUpdateVisualsLocked
    {
      get
      {
        return _LoadingMaterialBlockUpdateVisualsLock > 0;
      }
    }

    /// <summary>
    /// Null means no discrete-layer value is set.
    /// </summary>
    public double? RenderEffect_discrete_layers
    {
      get
      {
        return _RenderEffect_discrete_layers;
      }
      set
      {
        // The setter treats null and NaN the same way: it clears the field and does not refresh
        // render effects.
        double val = value ?? double.NaN;
        if (double.IsNaN(val))
        {
          _RenderEffect_discrete_layers = null;
        }
        else
        {
          // A stored null becomes NaN here, and NaN compares unequal to every number. Setting 0.5
          // after null therefore stores 0.5 and calls UpdateRenderEffects, while setting 0.5 a
          // second time does nothing.
          if ((_RenderEffect_discrete_layers ?? double.NaN) != val)
          {
            _RenderEffect_discrete_layers = val;
            this.UpdateRenderEffects();
          }
        }
      }
    }

    /// <summary>
    /// The getter returns null when the settings allow render effects for constructions neither as
    /// supported nor as optional.
    /// </summary>
    public bool? RenderEffect_EnableOnDesignOnNextUpdate
    {
      get 
      { 
        if(!(DentalData.Config.ApplicationSettings.NestingRenderEffectsForConstructionsSupported || DentalData.Config.ApplicationSettings.NestingRenderEffectsForConstructionsOptional))
        {
          return null;
        }
        // In the clamp open-area definition mode, with the matching disable setting on, the getter
        // returns false and wipes the stored value. After that mode ends, the getter yields null
        // until a new value is assigned.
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

    /// <summary>
    /// Calls the configured check trigger at most once per 500 seconds of DateTime.Now time and
    /// never for temporary hidden nestings. Null means no check ran this time. Callers such as
    /// AddReconstruction abort only on an explicit false.
    /// </summary>
    Nullable<bool> DAccessCheckTimer()
    {
      if (this.IsTemporaryHiddenNesting)
      {
        return null;
      }

      int delaySeconds = 500;
      if ((DateTime.Now - this.m_DAccessCheckTimerTriggerLast).TotalSeconds > delaySeconds)
      {
        // The timestamp is written before the trigger, so a trigger that throws is not called
        // again until the interval has passed. It is written again afterwards, so a slow trigger
        // starts the next interval from the moment it finished.
        this.m_DAccessCheckTimerTriggerLast = DateTime.Now;
        Nullable<bool> ret = DentalData.Config.DAccessCheckTimerTrigger();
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

    /// <summary>
    /// Assigning the current value does nothing. Every real change ends with a visualizer update
    /// and an immediate redraw.
    /// </summary>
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
          // Only a change from false to true while a GUI mode is active goes down this path. The
          // mode is switched to None, manual-rotation axis limits are enforced if the setting asks
          // for it, and distance markers and all supports are refreshed. The finally block
          // restores the saved mode even when one of these steps throws.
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
      // Builds a plain Reconstruction owned by this nesting and moves the fixed reconstruction's
      // content into it. Null is returned when the transfer refuses, for example for a null or
      // already disposed source. On success the source instance is disposed by the transfer.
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
      // Mirror of the conversion above with a FixedReconstructions as target. AddReconstruction
      // skips clamping, placement and automatic support creation for that type.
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
      // Returns false and changes nothing when either side is null or rec is already disposed.
      // Returns true without doing any work when both arguments are the same instance.
      if (rec == null || rec.IsDisposedViewerObject || fi == null)
      {
        return false;
      }
      if (rec == fi)
      {
        return true;
      }

      // Render effects are removed while rec is still registered. The transform is then baked into
      // the mesh so fi receives vertices already in their world position, and the scale factor is
      // read after that step so it can be restored on fi.
      this.RemoveRenderEffects(rec);

      rec.ApplyTransformationToMesh();
      double sf_currently = rec.ScaleFactorCurrently;

      // rec is cut loose from the nesting before anything is copied: its context-menu and
      // mesh-changed handlers are removed, it is hidden, marked as not in the viewer, and its
      // events are unregistered.
      rec.GetContextMenuStripContent -= this.OnContextMenu;
      rec.Visible = false; // now invisible
      rec.IsAddedToViewer = false;
      rec.ReconstructionRegisterEvents(false);
      rec.OnMeshChanged -= rec_OnMeshChanged;
      // fi's events stay off until the list swap below. The scale factor is set without rescaling
      // both before the mesh copy and again after InitializeDefaults, so the value taken from rec
      // is the one that remains on fi.
      fi.ReconstructionRegisterEvents(false);
      fi.__ScaleFactorCurrentlySetValueWithoutScaling(sf_currently);
      fi.SetMeshFrom(rec, false, bypassMeshRepairCheck: true);
      fi.InitializeDefaults();
      fi.__ScaleFactorCurrentlySetValueWithoutScaling(sf_currently);
      // fi takes over rec's construction GUID, its written-file reconstruction ID and its CNC file
      // state.
      fi.NestingConstructionGUID = rec.NestingConstructionGUID;
      fi._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile = rec._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile;
      fi.IsInCNCFile = rec.IsInCNCFile;
      fi.CNCFileInformationProblems = rec.CNCFileInformationProblems;

      // Each support of rec is re-pointed. If its From end is rec, that end moves to fi; otherwise
      // its To end is set to fi. The support then moves from rec's registry to fi's and is
      // recoloured.
      Stabilizer s_o4 = rec.Stabilizer;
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
      // The stabilizer was captured before the loop and is handed to fi if there was one.
      // rec.Stabilizer is cleared in both cases.
      if (s_o4 != null)
      {
        fi.Stabilizer = s_o4;
        s_o4.Reconstruction = fi;
      }
      rec.Stabilizer = null;
      // Freeforming is switched off on the new instance whatever rec's setting was.
      fi.FreeformingAllowed = false;
      fi.UpdateNestingColors();

      fi.InitMeshAccelerators();
      // rec is removed and fi is appended, so fi ends up last in m_Reconstructions rather than at
      // rec's old index. Handlers, events, the distance marker and the visibility refresh are
      // attached only after this swap.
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

      // Listeners receive both instances before rec is disposed, so they can still read the old
      // object while they replace their references to it.
      if(this.OnChangeReconstructionInstance != null)
      {
        this.OnChangeReconstructionInstance(this, rec, fi);
      }

      rec.Dispose();
      fi.ShowFeatureLineVisualizer = rec.ShowFeatureLineVisualizer;
      fi.UpdateNestingColors();

      // The render effects removed at the start are rebuilt for fi alone.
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
      // Maps the bool to axis limits: true enforces UserInput limits, false enforces none.
      // Example: AddReconstruction(r, true, false) places r and creates its supports without
      // enforcing axis restrictions.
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
      // A null reconstruction is ignored. firstReconstruction is captured before rec is added; at
      // the end it decides whether the written status is invalidated a second time.
      if (rec == null)
      {
        return;
      }

      bool firstReconstruction = this.m_Reconstructions.Count == 0;

      // When NestingPlaceReconstructionsVisualizeAll is off, an UpdateRendereEffectsHolder wraps
      // the whole add. Otherwise the using statement receives null, which C# allows and which
      // disposes nothing. Collision detection acquisition is disabled for the whole add as well.
      using (!DentalData.Config.ApplicationSettings.NestingPlaceReconstructionsVisualizeAll ? new UpdateRendereEffectsHolder(this) : null)
      {
        using (new DisableCollisionDetectionAcquiration(this))
        {
          // Files ending in .sdfa, .drmsdfa or .csdfa are rejected, compared case-insensitively.
          // rec is disposed and an exception is thrown before anything else is changed, and the
          // enclosing holders are still disposed as the exception propagates.
          if (rec.FileName != null)
          {
            if (rec.FileName.ToLowerInvariant().EndsWith(".sdfa") || rec.FileName.ToLowerInvariant().EndsWith(".drmsdfa") || rec.FileName.ToLowerInvariant().EndsWith(".csdfa"))
            {
              rec.Dispose();
              throw new Exception("Unsupported File Format");
            }
          }

          using (new HourGlassHolder())
          {
            // Only an explicit false from the throttled check aborts the add. Null (no check this
            // time) and true both continue. On this return rec has not been changed or added.
            if (DAccessCheckTimer() == false)
            {
              return;
            }
            // Distance markers are suppressed while the add runs. They are set back to null at the
            // end for visible nestings.
            rec.ShowDistanceMarker = false;

            rec.GetContextMenuStripContent += OnContextMenu;

            // The matrix is captured before ApplyTransformationToMesh bakes it into the vertices.
            // It is stored below as the load matrix for parts that do not already have one.
            // Non-fixed reconstructions have their empty-space values clamped first.
            Matrix4 m4or = rec.MatrixToWorld;
            if (!(rec is FixedReconstructions))
            {
              rec.ClampMaterialEmptySpaceToAllowedRange();
            }
            rec.ApplyTransformationToMesh();
            // The nesting's ScalingFactor is applied as an absolute scale after the transform has
            // been baked. Mesh accelerators are then built on the final geometry.
            rec.ScaleAbsolute(this.ScalingFactor);
            rec.Nesting = this;

            rec.InitMeshAccelerators();
            // If the file lies under the configured nesting queue directory, its full path is
            // stored on the mesh: once for the whole object and once for each part.
            if (rec.FileName != null && rec.FileName != "")
            {
              try
              {
                string nestqueue = DentalData.Config.ApplicationSettings.NestingQueueDir;
                if (nestqueue != null && nestqueue != "")
                {
                  if (Directory.Exists(nestqueue))
                  {
                    if (File.Exists(rec.FileName))
                    {
                      // Both paths are made absolute and compared in lower case, so a relative
                      // file name inside the queue still matches. Any exception in this block is
                      // swallowed, so a path problem never stops the add.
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

            // Each part index gets its own keys. With 3 parts the keys end in _0, _1 and _2 and
            // all carry the same file name. A load matrix already stored on the mesh is kept, so
            // only parts without one receive m4or.
            if (rec.PartsInLocalCS.Count > 0)
            {
              string filename = rec.FileName;
              for (int i = 0; i < rec.PartsInLocalCS.Count; i++)
              {
                rec.SetMeshData_String("SubObject_LoadToNestingFileName_" + i.ToString(), filename);
                if (rec.GetMeshData_Matrix4("SubObject_LoadNestingMatrix_" + i.ToString()) == null)
                {
                  rec.SetMeshData_Matrix4("SubObject_LoadNestingMatrix_" + i.ToString(), m4or);
                }
              }
            }
            else
            {
              // Without parts, a single part 0 is described as an unknown nesting file carrying
              // the file name.
              string filename = rec.FileName;
              rec.SetMeshData_String("SubObject_Name_0", "UnknownNestingFile:" + filename);
              rec.SetMeshData_String("SubObject_TypeString_0", "UnknownNestingFile");
              rec.SetMeshData_String("SubObject_LoadToNestingFileName_0", filename);
              if (rec.GetMeshData_Matrix4("SubObject_LoadNestingMatrix_0") == null)
              {
                rec.SetMeshData_Matrix4("SubObject_LoadNestingMatrix_0", m4or);
              }
            }

            // Removing the handler before adding it leaves exactly one subscription even if rec
            // was already subscribed. It also means the handler is not attached while
            // Scene.AddObject runs.
            rec.OnMeshChanged -= rec_OnMeshChanged;
            this.Scene.AddObject(rec); // all subsequent adding paths use Nesting.AddReconstruction now, since the ViewerObject is registered in the nesting for trans/rotation events.
            rec.OnMeshChanged += rec_OnMeshChanged;

            // A reconstruction that is already in the list is treated as a caller error: the
            // debugger breaks and an exception is thrown.
            if (m_Reconstructions.Contains(rec) == false)
            {
              m_Reconstructions.Add(rec);
              rec.UpdateDistanceMarkerState(true);
              rec.UpdateReconstructionAfterVisibilityChanged();
            }
            else
            {
              Debugger.Break();
              throw new Exception("AddReconstruction duplicate");
            }

            // The file's written status is invalidated as soon as rec is in the list.
            this.NestingInvalidateWrittenStatus();

            // This self-assignment runs the NestingGUIMode setter again now that rec is part of
            // m_Reconstructions.
            this.NestingGUIMode = this.NestingGUIMode;

            // Positioning and support work apply only to non-fixed reconstructions whose position
            // is not fixed.
            if (!(rec is FixedReconstructions))
            {
              if (rec.IsPositionFixed == false)
              {
                if (fixAxesType != ClampMachineAxisLimits.None)
                {
                  // Axis limits are only enforced when a machine descriptor exists. On a 4-axis
                  // machine a best-fit rotation follows, with NaN passed as its angle argument.
                  if (CurrentMachineDescriptor != null)
                  {
                    this.EnforceNestingAxisRestrictions(rec, false, fixAxesType);
                    if (this.Is4AxisMachine)
                    {
                      this.BestFitRotationFor4AxisMachines(rec, false, double.NaN);
                    }
                  }
                }
                // With reposition, empty-space settings go to their defaults only if the blank
                // settings parameter changed. Without reposition they are just clamped, and only
                // when the material block has geometry.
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

                // createSupportsNow combines with reposition like this. Null or true with
                // reposition: place and create supports. False with reposition: place only. True
                // without reposition: place and create supports. Null or false without reposition:
                // neither.
                if (reposition || createSupportsNow == true)
                {
                  // z is set to the centre of the material block's bounding box, or to 0 without a
                  // block, before PlaceReconstruction runs. x and y are kept.
                  double minz = (this.MaterialBlock == null || this.MaterialBlock.TriangleCount <= 0) ? 0.0 : this.MaterialBlock.BoundingBox.Center.z;
                  rec.Location = new Vec3(rec.Location.x, rec.Location.y, minz); // move into center region as pivot for movement of the model aggregation
                  this.PlaceReconstruction(rec);
                  // Supports are only considered when CreateSupportsRequired is set and rec is not
                  // a stabilizer.
                  if (rec is Stabilizer == false && rec.CreateSupportsRequired) // don't try to create supports for stablizers
                  {
                    if (createSupportsNow ?? true)
                    {
                      rec.UpdateDistanceMarkerState(false);
                      // With the partial-framework setting on, a reconstruction that contains any
                      // partial framework part is allowed supports to the preparation area.
                      if (DentalData.Config.ApplicationSettings.NestingPartialFrameworkAlwaysAllowSupportsBelowMargin && rec.AllowSupportToPreparationArea == false)
                      {
                        if (rec.PartsInLocalCS.Any(p => p.IsPartialFrameworkPart))
                        {
                          rec.AllowSupportToPreparationArea = true;
                        }
                      }
                      // Automatic supports are created only for reconstructions that have no
                      // import type or are flagged NestingDataImportIsFromWelnodor.
                      if (string.IsNullOrEmpty(rec.NestingDataImportType) || rec.NestingDataImportIsFromWelnodor)
                      {
                        this.CreateSupports(rec, true, false, null, null, null, true);
                      }
                    }
                  }
                }
              }
            }
            // Visual finishing is skipped for temporary hidden nestings. MaterialBlockBorderDummy
            // objects are not zoomed to.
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

            rec.NestingConstructionGUID = rec.NestingConstructionGUID; // change notify for menu updates

            // Render effects are updated for rec alone once it is fully set up, and
            // OnAddReconstruction fires after that.
            UpdateRenderEffects(rec);

            if (OnAddReconstruction != null)
            {
              OnAddReconstruction(this, rec);
            }

            // The extra invalidation with (true, false) is skipped when rec was the first
            // reconstruction added to an empty nesting.
            if (firstReconstruction == false)
            {
              NestingInvalidateWrittenStatus(true, false);
            }
          }
        }
      }
    }

    /// <summary>
    /// Recolours every reconstruction. Does nothing when the list is null or the nesting is a
    /// temporary hidden one.
    /// </summary>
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
      // Null selects all reconstructions and all supports, and the existing effects are removed
      // before the rebuild.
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
      // The guards run in this order: feature switch, hidden nesting or uninitialised scene, then
      // an active UpdateRendereEffectsHolder count. Each one turns the call into a no-op.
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
      // Without a material block, or while render effects are disabled by a holder, all effects
      // are removed instead of rebuilt.
      if (this.MaterialBlock == null || this._DisableRenderEffectsHolder > 0)
      {
        RemoveRenderEffects();
        return;
      }

      // The blank's U and W axes default to X and Z. If the block has a machine-coordinate matrix
      // that is finite and non-zero, both axes are passed through it as directions and normalized.
      // A null matrix becomes Matrix4.Zero and so keeps the defaults.
      Vec3 axisW = Vec3.AxisZ;
      Vec3 axisU = Vec3.AxisX;

      Matrix4 matrixBlankInverseOCS = this.MaterialBlock.MatrixGenericMaterialBlankToMachineCoordinateSystem ?? Matrix4.Zero;
      if (!(matrixBlankInverseOCS.isNaN_Or_Infinity || matrixBlankInverseOCS.isZero))
      {
        axisU = matrixBlankInverseOCS.MultDirMatrix(axisU).GetNormalized();
        axisW = matrixBlankInverseOCS.MultDirMatrix(axisW).GetNormalized();
      }

      // The oriented XY bounding box is computed along these axes. It is stored on the block as
      // BlankOBox after being transformed into the block's local coordinates.
      OBox3 boundingBox_localCS = this.MaterialBlock.GetBoundingBoxO_XY(axisW, axisU);
      this.MaterialBlock.SetMeshData_OBox3("BlankOBox", boundingBox_localCS.GetTransformed(this.MaterialBlock.MatrixFromWorld));

      // With rec null, every reconstruction and every support is processed after the old effects
      // are removed. Otherwise only rec and its own supports are processed, and the effects of
      // other objects stay as they were.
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
      // The discrete-layer field is passed by ref, so the callee can write it directly without
      // going through the property setter, which can itself call UpdateRenderEffects.
      UpdateRenderEffectsForViewerObjects(objects, this.m_MaterialBlock, this.MaterialBlockAllowedNonCollisionAreaWhereMaterialSpaceDistanceWasTrimmedAway, this.m_MaterialBlock.MaterialDescriptor, this.m_MaterialBlock.MaterialColorType, supports, ref this._RenderEffect_discrete_layers, this.RenderEffect_EnableOnDesignOnNextUpdate, false, null);
    }

        //**************************************************************************************        
        private void m_scene_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Handles a left-button release in the nesting scene. Nothing happens while scene
            // mouse events are disabled, when the scene or block is missing, or for any other
            // button.
            if (TemporaryDisableSceneMouseDownMoveAndUpEvents)
                return;
            if ((m_scene == null) || (MaterialBlock == null))
                return;
            if ((e == null) || (e.Button != System.Windows.Forms.MouseButtons.Left)) return;
            NestingGUIMode nestingGuiMode = NestingGUIMode;
            // The clamp open-area mode ignores the release. ArrangeObjects mode only calls
            // SnapReconstructionInterativeNow.
            if (nestingGuiMode == NestingGUIMode.DefineHolderClampOpenAreaDefinitionOnReconstructions) return;
            if (nestingGuiMode == NestingGUIMode.ArrangeObjects)
            {
                SnapReconstructionInterativeNow();
                return;
            }
            // Ends an active freeform drag on a support. The reference is cleared first, so later
            // releases no longer reach that support. A support that is already disposed falls
            // through to the normal click handling below.
            if ((m_SupportThatIsCurrentlyFreeformedRef != null) && (m_SupportThatIsCurrentlyFreeformedRef.Target != null))
            {
                Support supp = m_SupportThatIsCurrentlyFreeformedRef.Target;
                m_SupportThatIsCurrentlyFreeformedRef = null;
                if ((supp != null) && (!supp.IsDisposedViewerObject))
                {
                    supp.FreeformDragArrowResetColor();

                    // When the disconnect settings changed, the user-defined marks are reset on
                    // the nesting and set on this support.
                    bool freeformChanged = supp.DisconnectAfterMillingSetFromNestingSettings(true, true);
                    if (freeformChanged)
                    {
                        DisconnectParamsWhereDefinedByUserReset = false;
                        supp.DisconnectParamsWhereDefinedByUserMark();
                    }

                    // The non-short-circuit | makes DiameterSetFromNestingSettings run even when
                    // the disconnect settings already changed. The support is only rebuilt, and
                    // the file only marked modified, when something changed or the freeform flag
                    // on its mesh was set; that flag is cleared here.
                    bool freeformDiameterChanged = freeformChanged | supp.DiameterSetFromNestingSettings();
                    if (freeformDiameterChanged | (supp.GetMeshData_Int("ViewerFreeformingChangedThisSupport").GetValueOrDefault(0) != 0))
                    {
                        supp.DiameterMinimumAllowed = GetNestingParameterOrDefault(NestingParam.SupportDiameterMinimum);
                        supp.SetMeshData_Int("ViewerFreeformingChangedThisSupport", null);
                        supp.Update(false);
                        NestingInvalidateWrittenStatus();
                    }
                    Scene.EnforceDrawSoon();
                    return;
                }
            }
            // supportHolderArea may be replaced by the material block itself when preform
            // placement needs interactive supports and no holder area exists.
            // materialBlockSupportHolderArea keeps the real area for identity checks.
            ViewerObject supportHolderArea = MaterialBlockSupportHolderArea;
            ViewerObject materialBlockSupportHolderArea = MaterialBlockSupportHolderArea;
            bool useTmpSupportHolderArea = false;
            // useTmpSupportHolderArea later suppresses the second ray test against a distance
            // marker once this substitute block has been hit.
            if (PreformPlacementUsed && PreformPlacementRequiresSupportInteractive && supportHolderArea == null)
            {
                useTmpSupportHolderArea = true;
                supportHolderArea = m_MaterialBlock;
            }
            using (var hourG = new HourGlassHolder())
            {
                // The hourglass holder covers all remaining work and is disposed on every return
                // below. A missed or non-finite hit ends the handler without resetting the support
                // marker.
                var d = CastMouseRay(false);
                if ((d == null) || d.LocationGlobal.isNaN_Or_Infinity) return;

                CPlane viewPlane = Scene.ViewPlane;
                // A release on the block or holder area within 500 ms of the last left press
                // counts as a click on the transponder collider, provided the mouse ray hits it.
                // The collider's handler runs when the collider is active or reactivation is
                // allowed. Processing carries on afterwards.
                if ((_TransponderCollider != null) && (d != null))
                {
                    if ((d.ViewerObject is MaterialBlock) || (d.ViewerObject == supportHolderArea))
                    {
                        var deltaLeftMouseDown = DateTime.Now - m_scene_LastMouseDownLeft;
                        if (deltaLeftMouseDown.TotalMilliseconds < 500.0)
                        {
                            if (_TransponderCollider.TriangleCount > 0)
                            {
                                if ((d.ViewerObject == null) || (d.ViewerObject != _TransponderCollider))
                                {
                                    var ipiNew = _TransponderCollider.findRayIntersection(Scene.MouseRay);
                                    if (ipiNew != null)
                                    {
                                        if (TransponderColliderActive || (!_TransponderColliderActiveDisallowReactivation))
                                        {
                                            _TransponderCollider_OnMouseUpObject(
                                                new ViewerMouseEventArgs(ipiNew));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }


                // This uses the real holder area, not the block that may have been substituted
                // above.
                bool supportHolderAreaExists = (MaterialBlockSupportHolderArea != null) && (MaterialBlockSupportHolderArea.TriangleCount > 0);
                // The combined create/modify/delete mode is resolved only in the local
                // nestingGuiMode. The NestingGUIMode property itself stays unchanged.
                if (nestingGuiMode == NestingGUIMode.CreateModifyDeleteSupports)
                {
                    //Wahlweise ohne Keypress (Erstellen)
                    //oder mit Ctrl (Ändern)
                    //oder mit Shift (Löschen)
                    //oder mit Ctrl+Shift (Entkopplung)
                    bool ctrlpressed = ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) != 0);
                    bool shiftpressed = ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) != 0);
                    if ((!ctrlpressed) && (!shiftpressed))
                    {
                        //Neue Stütze erstellen
                        nestingGuiMode = NestingGUIMode.CreateSupports;
                    }
                    else if ((ctrlpressed) && (!shiftpressed))
                    {
                        //Stütze ändern
                        nestingGuiMode = NestingGUIMode.ModifySupports;
                    }
                    else if ((!ctrlpressed) && (shiftpressed))
                    {
                        //Lösche die Stütze an dieser Stelle
                        nestingGuiMode = NestingGUIMode.DeleteSupports;
                    }
                    else if ((ctrlpressed) && (shiftpressed))
                    {
                        //Entkopplung umschalten
                        nestingGuiMode = NestingGUIMode.ToggleDisconnectSupportsFlag;
                    }
                }

                // Both flags record whether plain creation was chosen. createEdgesFinalFlag1 is
                // cleared later when a drag re-targets a support, and both flags are passed to
                // UpdateByOneSide.
                bool createSupportNormalMode = (nestingGuiMode == NestingGUIMode.CreateSupports);
                bool createEdgesFinalFlag1 = createSupportNormalMode;
                bool guiModeSaved = false;
                // Delete and toggle need a support under the cursor. When toggling elsewhere with
                // a positive, finite SupportToTopDiameter, the click becomes a support to the top.
                // Otherwise the marker is reset and the handler ends.
                if ((nestingGuiMode == NestingGUIMode.DeleteSupports) || (nestingGuiMode == NestingGUIMode.ToggleDisconnectSupportsFlag))
                {
                    if (!(d.ViewerObject is Support))
                    {
                        if (nestingGuiMode == NestingGUIMode.ToggleDisconnectSupportsFlag)
                        {
                            if ((SupportToTopDiameter > 0) && (!double.IsNaN(SupportToTopDiameter)))
                            {
                                nestingGuiMode = NestingGUIMode.CreateSupportToTopOrBottom;
                                guiModeSaved = true;
                            }
                        }
                        if (!guiModeSaved)
                        {
                            ResetCreateSupportMarker();
                            return;
                        }
                    }
                    if (nestingGuiMode == NestingGUIMode.ToggleDisconnectSupportsFlag)
                    {

                        // Toggling a support attached to a MaterialBlockBorderDummy at either end
                        // deletes it instead.
                        var spTmpD = d.ViewerObject as Support;
                        if ((spTmpD.ToReconstruction is MaterialBlockBorderDummy) || (spTmpD.FromReconstruction is MaterialBlockBorderDummy))
                        {
                            nestingGuiMode = NestingGUIMode.DeleteSupports;
                        }

                    }
                }

                ObjectPartInfo ipib = d;

                // The drag vector runs from the stored start point to the release point, flattened
                // onto the view plane.
                Vec3 normal = Vec3.Zero;
                if (m_CreateSupportMarkerFrom != null)
                { normal = viewPlane.projectVector(ipib.LocationGlobal - m_CreateSupportMarkerFrom.LocationGlobal); }

                double normalLength = normal.Length;
                var m = m_scene.ScreenMatrix;
                var normalScreenBasisLength = m.MultDirMatrix(normal).GetLengthXY();
                // The release counts as a plain click (createSupportMode) when there is no finite
                // start point, or the drag is under 10 screen-matrix units, or under 0.2 world
                // units. For example, a drag 3.0 long that spans only 8 screen units is still a
                // click. When createSupportMode is false, m_CreateSupportMarkerFrom is non-null
                // and finite, and later code relies on that.
                bool createSupportMode = (m_CreateSupportMarkerFrom == null) || m_CreateSupportMarkerFrom.LocationGlobal.isNaN_Or_Infinity || (normalScreenBasisLength < 10.0) || (normalLength < 0.2);

                Support supp = null;
                supp = ipib.ViewerObject as Support;
                // Radius for catching an existing support: 3 plus the larger of the two support
                // diameters. For example, 3 + max(2.5, 3.0) = 6.0.
                double supportConnectMin = 3.0 + Math.Max(SupportDiameter, SupportDiameterBetweenStabilizerAndMaterialBlock);
                double deltaToBorderMin = double.MaxValue;
                // A drag that started on the holder area, or on a reconstruction's distance
                // marker, is rebuilt so that it starts on a reconstruction.
                if ((m_CreateSupportMarkerFrom != null) &&
                    (m_CreateSupportMarkerFrom.ViewerObject != null) && (!(m_CreateSupportMarkerFrom.ViewerObject is Reconstruction)) &&
                    (!(m_CreateSupportMarkerFrom.ViewerObject is Support)))
                {
                    ObjectPartInfo ipi = null;
                    Reconstruction parentRecon = null;
                    if ((materialBlockSupportHolderArea != null) && (materialBlockSupportHolderArea == m_CreateSupportMarkerFrom.ViewerObject))
                    {
                        ipi = m_CreateSupportMarkerFrom;
                    }
                    else if ((m_CreateSupportMarkerFrom.ViewerObject != null) && (m_CreateSupportMarkerFrom.Tag != null) && (m_CreateSupportMarkerFrom.Tag is Reconstruction))
                    {
                        var recTmp = m_CreateSupportMarkerFrom.Tag as Reconstruction;
                        recTmp.UpdateDistanceMarkerState(false);
                        if (recTmp.DistanceMarker == m_CreateSupportMarkerFrom.ViewerObject)
                        {
                            ipi = m_CreateSupportMarkerFrom;
                            parentRecon = recTmp;
                        }
                    }

                    if (ipi != null)
                    {
                        if ((createSupportMode) || (ipib == null) || (ipib.ViewerObject == null) || (ipib.ViewerObject is MaterialBlock) || (ipib.ViewerObject == materialBlockSupportHolderArea) ||
                            (!(ipib.ViewerObject is Reconstruction)))
                        {
                            // Without a known parent, the nearest reconstruction is searched. Each
                            // findNearestPoint call is limited to the distance of the best hit so
                            // far, so every later hit is closer.
                            if (parentRecon == null)
                            {
                                double recentDistance = double.MaxValue;
                                foreach (Reconstruction r in Reconstructions)
                                {
                                    var ipRec = r.findNearestPoint(ipi.LocationGlobal, recentDistance);
                                    if (ipRec != null)
                                    {
                                        recentDistance = ipRec.DistanceToRayOriginIfApplicable;
                                        parentRecon = r;
                                    }
                                }
                            }
                            if (parentRecon != null)
                            {
                                var ipRec = parentRecon.findNearestPoint(ipi.LocationGlobal);
                                if (ipRec != null)
                                {
                                    // The nearest point is projected to the start's height along
                                    // MachineAxisZ. A ray towards it, allowed to reach the
                                    // straight distance plus 5 plus the height gap, may refine
                                    // that point.
                                    var recToStp = (new CPlane(MachineAxisZ, ipi.LocationGlobal)).projectPoint(ipRec.LocationGlobal);
                                    var ipRayIntersection = parentRecon.findRayIntersection(new Ray(ipi.LocationGlobal, recToStp - ipi.LocationGlobal),
                                        0.0, ipRec.LocationGlobal.distanceTo(ipi.LocationGlobal) + 5.0 + Math.Abs(ipi.LocationGlobal.z - ipRec.LocationGlobal.z));
                                    if (ipRayIntersection != null)
                                    {
                                        ipRec = ipRayIntersection;
                                    }
                                    // Start and end are swapped: the point on the reconstruction
                                    // becomes the start and the old start becomes the end. The
                                    // drag vector is recomputed without view-plane projection.
                                    createSupportMode = false;
                                    var cmfOld = m_CreateSupportMarkerFrom;
                                    m_CreateSupportMarkerFrom = ipRec;
                                    ipib = cmfOld;
                                    normal = ipib.LocationGlobal - m_CreateSupportMarkerFrom.LocationGlobal;
                                }
                            }
                        }
                    }
                }
                // Without a support under the cursor, supports near the start point (or near the
                // click) are searched, ignoring those joined to the top dummy.
                if (supp == null)
                {
                    if (nestingGuiMode != NestingGUIMode.CreateSupportToTopOrBottom)
                    {
                        var refPointForDist = ((m_CreateSupportMarkerFrom != null) && (!m_CreateSupportMarkerFrom.LocationGlobal.isNaN_Or_Infinity)) ? m_CreateSupportMarkerFrom.LocationGlobal : ipib.LocationGlobal;

                        deltaToBorderMin = supportConnectMin;

                        foreach (var suppTmp in Supports)
                        {
                            if ((suppTmp.TriangleCount > 0) && (!(suppTmp.FromReconstruction is MaterialBlockBorderDummyTop)) && (!(suppTmp.ToReconstruction is MaterialBlockBorderDummyTop)))
                            {
                                // Supports lying more than 10 along the mouse ray beyond the hit
                                // are skipped, unless they are within 10 of a line from the hit
                                // along the support's default axis.
                                var nearestSppPoint = suppTmp.GetBoundingBoxO_XY(suppTmp.SupportDirection).GetNearestPoint(refPointForDist);
                                if (ipib != null)
                                {
                                    if (((nearestSppPoint - ipib.LocationGlobal).Dot(m_scene.MouseRay.Direction) > 10.0))
                                    {
                                        var lns = new DentalBaseDotNet.LineSegment(ipib.LocationGlobal, ipib.LocationGlobal + suppTmp.CalculateDefaultSupportAxisZ());
                                        if (lns.distanceTo(nearestSppPoint) > 10.0)
                                        {
                                            continue;
                                        }
                                    }
                                }

                                // Only view-plane distances of at most 2.0 qualify. Since
                                // supportConnectMin is at least 3 for non-negative diameters, the
                                // check after the loop only fires when nothing qualified, and it
                                // then sets MaxValue to mean there is no nearby support.
                                double deltaToBorderTmp = viewPlane.projectVector(nearestSppPoint - refPointForDist).GetLength();

                                if (deltaToBorderTmp > 2.0)
                                {
                                    continue;
                                }

                                if (deltaToBorderTmp >= deltaToBorderMin) continue;
                                supp = suppTmp;
                                deltaToBorderMin = deltaToBorderTmp;
                            }
                        }

                        if (deltaToBorderMin >= supportConnectMin)
                        {
                            deltaToBorderMin = double.MaxValue;
                        }
                    }
                }
                else
                {
                    // A support under the cursor counts as distance 0. In create or modify mode,
                    // the other end point is taken from the start marker if it is not a support.
                    deltaToBorderMin = 0.0;
                    if ((nestingGuiMode == NestingGUIMode.CreateSupports) || (nestingGuiMode == NestingGUIMode.ModifySupports))
                    {
                        if ((m_CreateSupportMarkerFrom != null) && !(m_CreateSupportMarkerFrom.ViewerObject is Support))
                        {
                            ipib = m_CreateSupportMarkerFrom;
                        }
                        else
                        {
                            // Failing that, a CastMouseRay(true) hit that is not a support is
                            // used. Failing that, the nearer end reconstruction is used, with From
                            // winning a tie. The mode then becomes modify.
                            var d2 = CastMouseRay(true);
                            if ((d2 != null) && (!(d2.ViewerObject is Support)))
                            {
                                ipib = d2;
                            }
                            else
                            {
                                var dFrom = supp.FromReconstruction.findNearestPoint(ipib.LocationGlobal);
                                var dTo = supp.ToReconstruction.findNearestPoint(ipib.LocationGlobal);
                                if ((dFrom != null) && ((dTo == null) || (dTo.LocationGlobal.distanceTo(ipib.LocationGlobal) >= dFrom.LocationGlobal.distanceTo(ipib.LocationGlobal))))
                                {
                                    ipib = dFrom;
                                }
                                else if (dTo != null)
                                {
                                    ipib = dTo;
                                }
                            }
                        }
                        nestingGuiMode = NestingGUIMode.ModifySupports;
                    }
                }

                // Support to the top: a ray is cast straight down, from 100 above the click, onto
                // the start reconstruction or, failing that, the clicked one. The top dummy is
                // created on first use.
                if (nestingGuiMode == NestingGUIMode.CreateSupportToTopOrBottom)
                {
                    if (MaterialBlock != null)
                    {
                        var suppFromRec = (((m_CreateSupportMarkerFrom != null) && (m_CreateSupportMarkerFrom.ViewerObject is Reconstruction)) ?
                            (m_CreateSupportMarkerFrom.ViewerObject as Reconstruction) : (ipib.ViewerObject as Reconstruction));
                        var ipi2 = (suppFromRec == null) ? null : suppFromRec.findRayIntersection(new Ray(ipib.LocationGlobal + MachineAxisZ * 100.0, -MachineAxisZ));
                        if (ipi2 != null)
                        {
                            m_CreateSupportMarkerFrom = ipi2;
                            if (MaterialBlockBorderDummyTop == null)
                            {
                                MaterialBlockBorderDummyTop = new MaterialBlockBorderDummyTop(this, MaterialBlock);
                            }
                            ipib = new ObjectPartInfo(MaterialBlockBorderDummyTop);
                            // Fixed or non-connectable reconstructions are refused. Otherwise a
                            // support with SupportToTopDiameter and no offset is created. In every
                            // case the marker is reset and the handler ends.
                            if ((suppFromRec is FixedReconstructions) || (!suppFromRec.IsConnectable))
                            {
                                ResetCreateSupportMarker();
                                return;
                            }
                            CreateSupport(suppFromRec, ipi2.LocationGlobal, MaterialBlockBorderDummyTop, ipi2.LocationGlobal,
                                SupportToTopDiameter, 0.0, null, null);
                        }
                    }

                    ResetCreateSupportMarker();
                    return;
                }

                if (nestingGuiMode == NestingGUIMode.CreateSupports)
                {
                    Vec3 dirN = normal.GetNormalized();
                    // When the drag started on the clicked support itself, the start is moved onto
                    // a plane facing the viewer through the support-axis point nearest to it. Its
                    // depth along the view direction then matches the support's axis.
                    if ((m_CreateSupportMarkerFrom != null) && (supp != null) && (m_CreateSupportMarkerFrom.ViewerObject == supp))
                    {
                        var cPlaneAxisZProject = new CPlane(viewPlane.Normal, (new DentalBaseDotNet.LineSegment(supp.FromLocationGlobal, supp.ToLocationGlobal)).nearestPoint(m_CreateSupportMarkerFrom.LocationGlobal));
                        var cmExtTmp = new ObjectPartInfo(m_CreateSupportMarkerFrom.ViewerObject, true,
                            cPlaneAxisZProject.projectPoint(m_CreateSupportMarkerFrom.LocationGlobal),
                            m_CreateSupportMarkerFrom.NormalGlobal, -1, -1);
                        if (cmExtTmp != null)
                        {
                            m_CreateSupportMarkerFrom = cmExtTmp;
                            if (m_CreateSupportMarkerFrom == ipib)
                            {
                                ipib = cmExtTmp;
                            }
                        }
                    }
                    // For a click, or a zero or invalid drag direction, the direction is taken
                    // from the start surface: a smoothed normal around its vertex, or else the
                    // stored normal.
                    if (createSupportMode || (dirN.isNaN_Or_Infinity) || dirN.isZeroVector)
                    {
                        dirN = Vec3.Zero;
                        if ((m_CreateSupportMarkerFrom != null) && (m_CreateSupportMarkerFrom.ViewerObject != null) && !(m_CreateSupportMarkerFrom.ViewerObject is Support))
                        {
                            if (m_CreateSupportMarkerFrom.VertexID >= 0)
                            {
                                dirN = m_CreateSupportMarkerFrom.ViewerObject.CalculateSmoothedNormal(m_CreateSupportMarkerFrom.Vertex, 50, 1.0);
                            }
                            else
                            {
                                dirN = m_CreateSupportMarkerFrom.NormalGlobal;
                            }
                            // The direction is reversed when the start object is not the holder
                            // area and is tagged with a reconstruction. It is then flattened to
                            // the XY plane, and a flattened length of 0.05 or less gives no
                            // direction. For example, normal (0.02, 0.03, 0.99) flattens to about
                            // 0.036, so dirN stays zero.
                            if ((m_CreateSupportMarkerFrom.ViewerObject != supportHolderArea) && (m_CreateSupportMarkerFrom.Tag != null) && (m_CreateSupportMarkerFrom.Tag is Reconstruction))
                            {
                                dirN = -dirN;
                            }
                            dirN = CPlane.ZPlane.projectVector(dirN);
                            if (dirN.Length > 0.05)
                            {
                                dirN.Normalize();
                            }
                            else
                            {
                                dirN = Vec3.Zero;
                            }
                        }
                    }
                    // Rays search 10 units for a click, or the drag length plus 2 for a drag; for
                    // example, a 7.5 drag gives 9.5. ipir keeps this value for the later Math.Min.
                    double castRayDistance = createSupportMode ? 10 : (m_CreateSupportMarkerFrom.LocationGlobal.distanceTo(ipib.LocationGlobal) + 2.0);
                    var ipir = castRayDistance;
                    //
                    // if click not directly on anything, try to cast additional ray towards support holder area
                    //
                    ViewerObject supportHolderObject = null;
                    // supportHolderObject is the distance marker of the reconstruction the support
                    // would start from. That is the start reconstruction when the release is not
                    // on another reconstruction, or the clicked reconstruction when the start is
                    // not a reconstruction.
                    Reconstruction suppFromRec = null;
                    if ((m_CreateSupportMarkerFrom != null) && (m_CreateSupportMarkerFrom.ViewerObject is Reconstruction))
                    {
                        if ((ipib == null) || (ipib.ViewerObject == null) || (!(ipib.ViewerObject is Reconstruction)) || (ipib.ViewerObject == m_CreateSupportMarkerFrom.ViewerObject))
                        {
                            //
                            //try to find intersection only if click not on top of reconstruction
                            //
                            Reconstruction recStart = m_CreateSupportMarkerFrom.ViewerObject as Reconstruction;

                            recStart.UpdateDistanceMarkerState(false);
                            supportHolderObject = (recStart).DistanceMarker;
                            suppFromRec = recStart;
                        }
                    }
                    else if ((ipib != null) && (ipib.ViewerObject != null) && (ipib.ViewerObject is Reconstruction))
                    {
                        Reconstruction rec = ipib.ViewerObject as Reconstruction;
                        rec.UpdateDistanceMarkerState(false);
                        supportHolderObject = rec.DistanceMarker;
                        suppFromRec = rec;
                    }

                    // After a drag into empty space, a ray from the start along dirN is tested
                    // against the holder area. Its hit becomes the end point only if the surface
                    // faces against the ray, meaning normal·dir is below 0.1.
                    if (!createSupportMode)
                    {
                        if ((ipib == null) || (ipib.ViewerObject == null))
                        {
                            ObjectPartInfo ipi2 = null;

                            if (supportHolderArea != null)
                            {
                                ipi2 = supportHolderArea.findRayIntersection(new Ray(m_CreateSupportMarkerFrom.LocationGlobal, dirN), 0.0, castRayDistance);
                                if (ipi2 != null)
                                {
                                    if (ipi2.NormalGlobal.Dot(dirN) < 0.1)
                                    {                                            
                                        ipib = ipi2;
                                    }
                                }
                            }

                            if (supportHolderObject != null)
                            {
                                if ((ipi2 == null) || (!useTmpSupportHolderArea))
                                {
                                    var ipi3 = supportHolderObject.findRayIntersection(new Ray(m_CreateSupportMarkerFrom.LocationGlobal, dirN), 0.0, castRayDistance);
                                    if (ipi3 != null)
                                    {
                                        if ((ipi2 == null) || ((ipi3.DistanceToRayOriginIfApplicable < ipi2.DistanceToRayOriginIfApplicable)))
                                        {
                                            ipi2 = ipi3;
                                            ipi2.Tag = suppFromRec;
                                        }
                                    }

                                }
                            }
                        }
                    }

                    // createEdgesFinalFlag1 still holds its value from mode resolution, so in
                    // create mode this block is entered whatever was hit. Without a finite start
                    // there is nothing to connect, and the handler returns with the marker left as
                    // it is.
                    if ((ipib.ViewerObject == null) || (ipib.ViewerObject is Support) || ((nestingGuiMode == NestingGUIMode.CreateSupports) && (createEdgesFinalFlag1)))
                    {
                        if ((m_CreateSupportMarkerFrom == null) || m_CreateSupportMarkerFrom.LocationGlobal.isNaN_Or_Infinity)
                        {
                            return;
                        }
                        if (nestingGuiMode == NestingGUIMode.CreateSupports)
                        {
                            // A release on a different reconstruction becomes the target directly.
                            ObjectPartInfo ipiTarget = null;
                            if ((ipib != null) && (ipib.ViewerObject is Reconstruction) &&
                                ((m_CreateSupportMarkerFrom == null) || (m_CreateSupportMarkerFrom.ViewerObject != ipib.ViewerObject)))
                            {
                                ipiTarget = ipib;
                            }

                            // Between a stabilizer and its reconstruction, the target is found by
                            // a ray from the start along dirN onto the partner: from the
                            // stabilizer onto its reconstruction, or from the reconstruction onto
                            // its stabilizer.
                            if (m_CreateSupportMarkerFrom.ViewerObject is Reconstruction)
                            {
                                var recStart = m_CreateSupportMarkerFrom.ViewerObject as Reconstruction;
                                if ((!dirN.isZeroVector) && (!dirN.isNaN_Or_Infinity))
                                {
                                    var recEnd = suppFromRec;
                                    if (recEnd == null)
                                    {
                                        if ((m_CreateSupportMarkerFrom != null) && (m_CreateSupportMarkerFrom.ViewerObject is Reconstruction))
                                        {
                                            recEnd = m_CreateSupportMarkerFrom.ViewerObject as Reconstruction;
                                        }
                                    }
                                    if ((recEnd != null) && (m_CreateSupportMarkerFrom.ViewerObject != null))
                                    {
                                        if ((ipiTarget == null) || (ipiTarget.ViewerObject == null) || (ipiTarget.ViewerObject == materialBlockSupportHolderArea) || (ipiTarget.ViewerObject == recEnd))
                                        {
                                            Stabilizer st = recEnd as Stabilizer;
                                            if (st == null)
                                            {
                                                st = recEnd.Stabilizer;
                                            }
                                            if (st != null)
                                            {
                                                if (m_CreateSupportMarkerFrom.ViewerObject == st)
                                                {
                                                    ipiTarget = st.Reconstruction.findRayIntersection(new Ray(
                                                        m_CreateSupportMarkerFrom.LocationGlobal, dirN), 0.0, castRayDistance);
                                                }
                                                else if (recEnd == m_CreateSupportMarkerFrom.ViewerObject)
                                                {
                                                    ipiTarget = st.findRayIntersection(new Ray(
                                                        m_CreateSupportMarkerFrom.LocationGlobal, dirN), 0.0, castRayDistance);
                                                }
                                            }
                                        }
                                    }

                                    ViewerObject placementObject = supportHolderArea;

                                    // A target on the start object itself is dropped, so this path
                                    // does not join an object to itself.
                                    if ((ipiTarget != null) && (m_CreateSupportMarkerFrom != null) && (ipiTarget.ViewerObject == m_CreateSupportMarkerFrom.ViewerObject))
                                    {
                                        ipiTarget = null;
                                    }

                                    // Fallback target: the clicked block, holder area or marker if
                                    // one was hit. Otherwise, the nearer of the ray hits on the
                                    // holder area and on the distance marker is used.
                                    if (ipiTarget == null)
                                    {
                                        //
                                        if ((placementObject != null) || (supportHolderObject != null))
                                        {
                                            ObjectPartInfo ipiTmp = null;
                                            //
                                            // Somebody clicked at position
                                            //
                                            if ((ipib != null) &&
                                                ((ipib.ViewerObject is MaterialBlock) || ((ipib.ViewerObject == (placementObject)) || (ipib.ViewerObject == supportHolderObject))))
                                            {
                                                ipiTmp = ipib;
                                            }
                                            else
                                            {
                                                //
                                                if (placementObject != null)
                                                {
                                                    ipiTmp = placementObject.findRayIntersection(new Ray(m_CreateSupportMarkerFrom.LocationGlobal, dirN),
                                                        0.0, castRayDistance);
                                                }
                                                if (supportHolderObject != null)
                                                {
                                                    if ((ipiTmp == null) || (!useTmpSupportHolderArea))
                                                    {
                                                        var ipi3 = supportHolderObject.findRayIntersection(new Ray(m_CreateSupportMarkerFrom.LocationGlobal, dirN), 0.0, castRayDistance);
                                                        if (ipi3 != null)
                                                        {
                                                            if ((ipiTmp == null) || ((ipi3.DistanceToRayOriginIfApplicable < ipiTmp.DistanceToRayOriginIfApplicable)))
                                                            {
                                                                ipiTmp = ipi3;
                                                                ipiTmp.Tag = suppFromRec;
                                                            }
                                                        }

                                                    }
                                                }
                                            }
                                            if (ipiTmp != null)
                                            {
                                                ipiTarget = ipiTmp;
                                                // The ray limit shrinks to that hit. Any other
                                                // reconstruction hit between 0.5 and the limit then
                                                // wins, nearest first. Example: a holder hit at 8
                                                // and another reconstruction at 5 picks the
                                                // reconstruction; a reconstruction at 9 is ignored.
                                                castRayDistance = Math.Min(ipir, ipiTarget.DistanceToRayOriginIfApplicable);
                                            }
                                            var reconStormRecon = recStart;
                                            ObjectPartInfo ipiReconStorm = null;
                                            foreach (var r in Reconstructions)
                                            {
                                                if (reconStormRecon == r)
                                                {
                                                    continue;
                                                }
                                                var ipiStorm = r.findRayIntersection(new Ray(m_CreateSupportMarkerFrom.LocationGlobal, dirN), 0.5, castRayDistance);
                                                if (ipiStorm != null)
                                                {
                                                    if ((ipiReconStorm == null) || (ipiReconStorm.DistanceToRayOriginIfApplicable > ipiStorm.DistanceToRayOriginIfApplicable))
                                                    {
                                                        ipiReconStorm = ipiStorm;
                                                    }
                                                }
                                            }
                                            if (ipiReconStorm != null)
                                            {
                                                ipiTarget = ipiReconStorm;
                                            }
                                        }
                                    }
                                }

                                if (ipiTarget != null)
                                {
                                    // Holder area and distance marker hits both stand for the
                                    // material block as a support end. ppo2 records which
                                    // placement object the support should use.
                                    ViewerObject ppo2 = ((m_CreateSupportMarkerFrom.ViewerObject == supportHolderObject) || (ipiTarget.ViewerObject == supportHolderObject)) ? (supportHolderObject) : (supportHolderArea);

                                    ViewerObject objFrom = ((m_CreateSupportMarkerFrom.ViewerObject == supportHolderObject) || (m_CreateSupportMarkerFrom.ViewerObject == supportHolderArea)) ? (MaterialBlock) : m_CreateSupportMarkerFrom.ViewerObject;
                                    ViewerObject objTo = ((ipiTarget.ViewerObject == supportHolderObject) || (ipiTarget.ViewerObject == supportHolderArea)) ? (MaterialBlock) : ipiTarget.ViewerObject;

                                    // redirectType is 0 when the support starts at the block, 1
                                    // when it ends there, and -1 otherwise.
                                    bool redirectToSupportHolderArea = false;
                                    if (supportHolderAreaExists)
                                    {
                                        int redirectType = -1;
                                        Reconstruction redirectReconstruction = null;
                                        if (objFrom is MaterialBlock)
                                        {
                                            redirectType = 0;
                                            redirectReconstruction = objTo as Reconstruction;
                                        }
                                        else if (objTo is MaterialBlock)
                                        {
                                            redirectType = 1;
                                            redirectReconstruction = objFrom as Reconstruction;
                                        }

                                        // When the end opposite the block is not a reconstruction,
                                        // or that reconstruction already has
                                        // SupportsToHolderAreaMaxNumber supports (for example, a
                                        // maximum of 4 with 4 existing),
                                        // redirectToSupportHolderArea is set. No support is
                                        // created then, and the click becomes a modify.
                                        if (redirectReconstruction == null)
                                        {
                                            //dismiss supports to holder area
                                            redirectToSupportHolderArea = true;
                                        }
                                        else if ((redirectType < 0) && (GetNestingParameterOrDefault(NestingParam.AllowSupportsOnlyToHolderArea) > 0.0) && (m_MaterialBlockSupportHolderArea != null))
                                        {
                                            redirectToSupportHolderArea = true;
                                        }
                                        else if ((GetNestingParameterOrDefault(NestingParam.SupportsToHolderAreaMaxNumber) > 0.0) &&
                                            (GetNestingParameterOrDefault(NestingParam.SupportsToHolderAreaMaxNumber) <= redirectReconstruction.Supports.Count()))
                                        {
                                            redirectToSupportHolderArea = true;
                                        }
                                        else if ((GetNestingParameterOrDefault(NestingParam.AllowSupportsOnlyToHolderArea) > 0.0) &&
                                            (redirectType >= 0) && (m_MaterialBlockSupportHolderArea != null) && (m_MaterialBlockSupportHolderArea.TriangleCount > 0) && (supportHolderArea != null))
                                        {
                                            //
                                            //Endpunkte definieren
                                            //
                                            if (redirectType == 1)
                                            {
                                                objTo = m_MaterialBlockSupportHolderArea;
                                                ipiTarget = m_MaterialBlockSupportHolderArea.findNearestPoint(ipiTarget.LocationGlobal);
                                                ppo2 = supportHolderArea;
                                            }
                                            else if (redirectType == 0)
                                            {
                                                objFrom = m_MaterialBlockSupportHolderArea;
                                                m_CreateSupportMarkerFrom = m_MaterialBlockSupportHolderArea.findNearestPoint(m_CreateSupportMarkerFrom.LocationGlobal);
                                                ppo2 = supportHolderArea;
                                            }

                                        }

                                    }

                                    // Supports between a stabilizer and the block use their own
                                    // diameter. The catch radius is 0.7·d + 0.5, which is 2.6 for
                                    // d = 3.
                                    double suppDiameterAronud = SupportDiameter;

                                    if ((((objTo is Stabilizer) && (objFrom == MaterialBlock))) ||
                                        ((objFrom is Stabilizer) && (objTo == MaterialBlock)))
                                    {
                                        suppDiameterAronud = SupportDiameterBetweenStabilizerAndMaterialBlock;
                                    }

                                    double suppModifyDistanceToConnectAround = (suppDiameterAronud * 0.7) + 0.5;

                                    if (!redirectToSupportHolderArea)
                                    {
                                        // An existing support close to the release that already
                                        // joins the same two objects, with SupportDirection·(start
                                        // − target) ≤ 0, is modified instead of being duplicated.
                                        if ((supp != null) && (deltaToBorderMin < suppModifyDistanceToConnectAround) && ((supp.FromReconstruction == objFrom) && (supp.ToReconstruction == objTo) ||
                                            (supp.ToReconstruction == objFrom) && (supp.FromReconstruction == objTo)) && (supp.SupportDirection.Dot(m_CreateSupportMarkerFrom.LocationGlobal - ipiTarget.LocationGlobal) <= 0))
                                        {
                                            nestingGuiMode = NestingGUIMode.ModifySupports;
                                        }
                                        else
                                        {
                                            // No support is created to or from a fixed or
                                            // non-connectable reconstruction.
                                            if (
                                                ((objFrom is Reconstruction) && (((objFrom is FixedReconstructions) || (!(objFrom as Reconstruction).IsConnectable)))) ||
                                                ((objTo is Reconstruction) && (((objTo is FixedReconstructions) || (!(objTo as Reconstruction).IsConnectable)))))
                                            {
                                                ResetCreateSupportMarker();
                                                return;
                                            }
                                            // Only plain clicks get an offset: the catch radius
                                            // plus half the diameter, for example 2.6 + 1.5 = 4.1
                                            // for d = 3.
                                            double offsetFactor = 0;
                                            if (createSupportMode)
                                            {
                                                offsetFactor = suppModifyDistanceToConnectAround + (suppDiameterAronud * 0.5);
                                            }
                                            // A successfully created support ends the handler.
                                            // SupportTooCloseException turns the click into a
                                            // modify of the support it reports, or else of the one
                                            // found earlier.
                                            try
                                            {
                                                CreateSupport(objFrom, m_CreateSupportMarkerFrom.LocationGlobal, objTo, ipiTarget.LocationGlobal,
                                                    suppDiameterAronud, offsetFactor, null, ppo2, GetNestingParameterOrDefault(NestingParam.SupportDiameterMinimum));
                                                ResetCreateSupportMarker();
                                                return;
                                            }
                                            catch (SupportTooCloseException exc)
                                            {
                                                nestingGuiMode = NestingGUIMode.ModifySupports;
                                                if (exc.Support != null)
                                                {
                                                    supp = exc.Support;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        nestingGuiMode = NestingGUIMode.ModifySupports;
                                    }
                                }
                                else
                                {
                                    // Without any target, the click only continues, as a modify,
                                    // when a support was found nearby.
                                    if ((supp != null) && (deltaToBorderMin < supportConnectMin))
                                    {
                                        nestingGuiMode = NestingGUIMode.ModifySupports;
                                    }
                                    else
                                    {
                                        ResetCreateSupportMarker();
                                        return;
                                    }
                                }
                            }
                            else
                            {
                                // When the start is not a reconstruction, a found support is
                                // modified instead.
                                if (supp != null)
                                {
                                    nestingGuiMode = NestingGUIMode.ModifySupports;
                                }
                            }

                            // Modify by drag: the ray must cover both the drag and the support,
                            // max(normalLength + 5, support length + 5) + 5. For example, 4 and 10
                            // give max(9, 15) + 5 = 20.
                            if ((supp != null) && (!createSupportMode) && (!dirN.isZeroVector) && (!dirN.isNaN_Or_Infinity) && (nestingGuiMode == NestingGUIMode.ModifySupports))
                            {
                                //
                                // Auf-Schieben-Modus ermitteln
                                //

                                double castRayToleratedLength = (normalLength + 5.0);
                                var modifyRayLengthd = Math.Max(castRayToleratedLength, supp.ToLocationGlobal.distanceTo(supp.FromLocationGlobal) + 5) + 5;
                                // If the drag follows the support's direction, the ray runs from
                                // its From end onto the To object. Otherwise it runs from its To
                                // end backwards onto the From object. The holder area replaces the
                                // block in both cases, and a hit becomes the new end point.
                                if (supp.SupportDirection.Dot(dirN) >= 0)
                                {
                                    ViewerObject ipi3 = (supp.ToReconstruction is MaterialBlock) && (supportHolderArea != null) ?
                                        (supportHolderArea) : supp.ToReconstruction;
                                    ObjectPartInfo ipiRayIntersection = ipi3.findRayIntersection(new Ray(supp.FromLocationGlobal, dirN),
                                        0, modifyRayLengthd);
                                    if (ipiRayIntersection != null)
                                    {
                                        ipib = ipiRayIntersection;
                                        createEdgesFinalFlag1 = false;
                                    }
                                }
                                else
                                {
                                    ViewerObject ipi3 = (supp.FromReconstruction is MaterialBlock) && (supportHolderArea != null) ?
                                        (supportHolderArea) : supp.FromReconstruction;
                                    ObjectPartInfo ipiRayIntersection = ipi3.findRayIntersection(new Ray(supp.ToLocationGlobal, -dirN),
                                        0, modifyRayLengthd);
                                    if (ipiRayIntersection != null)
                                    {
                                        ipib = ipiRayIntersection;
                                        createEdgesFinalFlag1 = false;
                                    }
                                }
                            }
                        }
                    }
                }

                // A create that survived the steps above uses the marker's End point. The target
                // is the clicked object or, in empty space, the result of
                // FindNearestMaterialBlockForSupport along the horizontal part of the marker
                // vector.
                if (nestingGuiMode == NestingGUIMode.CreateSupports)
                {
                    if ((m_CreateSupportMarker != null) && (!m_CreateSupportMarker.IsDisposedViewerObject) && (m_CreateSupportMarkerFrom != null) && (!m_CreateSupportMarkerFrom.LocationGlobal.isNaN_Or_Infinity) && !(ipib.ViewerObject is Support))
                    {
                        ObjectPartInfo ipiTarget2 = null;
                        var projectToLocationMachineZ = new CPlane(MachineAxisZ, 0.0).projectVector(m_CreateSupportMarker.End - m_CreateSupportMarkerFrom.LocationGlobal);
                        if (ipib.ViewerObject != null)
                        {
                            ipiTarget2 = ipib;
                        }
                        else
                        {
                            ipiTarget2 = FindNearestMaterialBlockForSupport(m_CreateSupportMarkerFrom, projectToLocationMachineZ);
                        }
                        if (ipiTarget2 != null)
                        {

                            // A connection on the same object within
                            // Support.minSelfConnectDistance is skipped, and so is a
                            // block-to-block connection.
                            if (!((ipiTarget2.obj == m_CreateSupportMarkerFrom.obj) &&
                                (ipiTarget2.LocationGlobal.distanceTo(m_CreateSupportMarkerFrom.LocationGlobal) <= Support.minSelfConnectDistance)))
                            {
                                if ((!(ipiTarget2.obj is MaterialBlock)) || (!(m_CreateSupportMarkerFrom.obj is MaterialBlock)))
                                {
                                    if (m_CreateSupportMarkerFrom != null)
                                    {
                                        // From the block or holder area, the target point is
                                        // projected onto a plane perpendicular to MachineAxisZ.
                                        // That plane passes through a ray hit from the nearest
                                        // part's centre of gravity or, failing that, through the
                                        // start, so the support stays level.
                                        if (((m_CreateSupportMarkerFrom.ViewerObject is MaterialBlock) || (m_CreateSupportMarkerFrom.ViewerObject == supportHolderArea)))
                                        {
                                            var recTarget = ipiTarget2.ViewerObject as Reconstruction;
                                            Reconstruction.Part? partTargetNearest2 = null;
                                            partTargetNearest2 = (recTarget == null) ? (null) : (recTarget.GetNearestPartGlobalCS(ipiTarget2.LocationGlobal, false));
                                            ObjectPartInfo ipiTmp = null;
                                            if ((recTarget != null) && partTargetNearest2.HasValue && ((ipiTmp = recTarget.findRayIntersection(new Ray(partTargetNearest2.Value.centerOfGravity, projectToLocationMachineZ))) != null))
                                            {
                                                ipiTarget2 = new ObjectPartInfo(ipiTarget2.ViewerObject, true,
                                                        new CPlane(MachineAxisZ, ipiTmp.LocationGlobal).projectPoint(ipiTarget2.LocationGlobal),
                                                        projectToLocationMachineZ);
                                            }
                                            else
                                            {
                                                ipiTarget2 = new ObjectPartInfo(ipiTarget2.ViewerObject, true,
                                                        new CPlane(MachineAxisZ, m_CreateSupportMarkerFrom.LocationGlobal).projectPoint(ipiTarget2.LocationGlobal),
                                                        projectToLocationMachineZ);
                                            }
                                        }
                                    }
                                    // Fixed and non-connectable reconstructions are refused here
                                    // as well.
                                    if (((m_CreateSupportMarkerFrom.ViewerObject is Reconstruction) &&
                                        (((m_CreateSupportMarkerFrom.ViewerObject is FixedReconstructions) ||
                                        (!(m_CreateSupportMarkerFrom.ViewerObject as Reconstruction).IsConnectable))))
                                        ||
                                        ((ipiTarget2.ViewerObject is Reconstruction) &&
                                        (((ipiTarget2.ViewerObject is FixedReconstructions) ||
                                        (!(ipiTarget2.ViewerObject as Reconstruction).IsConnectable)))))
                                    {
                                        ResetCreateSupportMarker();
                                        return;
                                    }


                                    double suppDiameterAronud = SupportDiameter;

                                    if ((((m_CreateSupportMarkerFrom.ViewerObject is Stabilizer) && (ipiTarget2.ViewerObject == MaterialBlock))) ||
                                        ((ipiTarget2.ViewerObject is Stabilizer) && (m_CreateSupportMarkerFrom.ViewerObject == MaterialBlock)))
                                    {
                                        suppDiameterAronud = SupportDiameterBetweenStabilizerAndMaterialBlock;
                                    }


                                    CreateSupport(m_CreateSupportMarkerFrom.ViewerObject, m_CreateSupportMarkerFrom.LocationGlobal, ipiTarget2.ViewerObject, ipiTarget2.LocationGlobal,
                                        suppDiameterAronud, 0, null, GetNestingParameterOrDefault(NestingParam.SupportDiameterMinimum));
                                }
                            }
                        }
                    }
                    // The marker is reset whether or not a support was created.
                    ResetCreateSupportMarker();
                }
                else if (nestingGuiMode == NestingGUIMode.ModifySupports)
                {
                    // In modify mode, fixed connectors end the handler at once. The new end object
                    // is the block for holder-area hits, or for a hit tagged with a reconstruction
                    // that the support already joins.
                    ObjectPartInfo ipiTarget = ipib;

                    if ((ipiTarget != null) && (supp != null))
                    {
                        if (supp.IsFixedConnector) return;

                        var suppTmp = supp;
                        Reconstruction suppTargetRec = ((supportHolderArea == ipiTarget.ViewerObject) ? (MaterialBlock) : ipiTarget.ViewerObject as Reconstruction);
                        if ((suppTargetRec == null) && (ipiTarget.Tag != null) &&
                            (ipiTarget.Tag is Reconstruction) && suppTmp.IsConnectedTo(ipiTarget.Tag as Reconstruction))
                        {
                            suppTargetRec = MaterialBlock;
                        }

                        if (suppTargetRec != null)
                        {
                            // If the hit object is neither end of the support, the end nearer to
                            // the release point is moved. For example, From at distance 2 and To
                            // at distance 6 picks From.
                            if ((suppTargetRec != suppTmp.FromReconstruction) && (suppTargetRec != suppTmp.ToReconstruction))
                            {
                                if (suppTmp.FromLocationGlobal.distanceTo(ipiTarget.LocationGlobal) <
                                    suppTmp.ToLocationGlobal.distanceTo(ipiTarget.LocationGlobal))
                                {
                                    suppTargetRec = suppTmp.FromReconstruction;
                                }
                                else
                                {
                                    suppTargetRec = suppTmp.ToReconstruction;
                                }
                            }

                            // Nesting settings are applied again before the move. The mesh is only
                            // rebuilt when UpdateByOneSide reports ModifiedFromLastSave, but the
                            // written status is invalidated in every case.
                            suppTmp.DisconnectAfterMillingSetFromNestingSettings(true, true);
                            suppTmp.DiameterSetFromNestingSettings();
                            suppTmp.DiameterMinimumAllowed = GetNestingParameterOrDefault(NestingParam.SupportDiameterMinimum);
                            if (RetVal.ModifiedFromLastSave == suppTmp.UpdateByOneSide(suppTargetRec, ipiTarget.LocationGlobal, true, createEdgesFinalFlag1, createSupportNormalMode, null, null))
                            {
                                suppTmp.Update(false);
                            }
                            NestingInvalidateWrittenStatus();
                        }
                    }
                }
                else if (nestingGuiMode == NestingGUIMode.DeleteSupports)
                {
                    // Fixed connectors cannot be deleted.
                    if ((supp != null) && (!supp.IsFixedConnector))
                    {
                        RemoveSupport(supp);
                    }
                }
                else if ((nestingGuiMode == NestingGUIMode.ToggleDisconnectSupportsFlag) && (supp != null) && (!supp.IsFixedConnector))
                {
                    if (this == sender)
                    {
                        return; //disable doubled toggling by directly publish NestingGUIMode.ToggleDisconnectSupportsFlag to supports and re-affecting it from here
                    }
                    // Disconnection is forced to No when the nesting disallows it. Otherwise the
                    // settings are applied first and each click cycles the type. Default Middle
                    // with multiple types: No → Middle → OnReconstructionSurface → No. Default
                    // OnReconstructionSurface: No → OnReconstructionSurface → Middle → No. Single
                    // type: No → default → No.
                    bool chg = false;
                    if ((DisconnectAfterMillingType == DentalNesting.DisconnectAfterMillingType.No) || DisconnectAfterMillingForbidden)
                    {
                        if (supp.DisconnectAfterMillingType != DentalNesting.DisconnectAfterMillingType.No)
                        {
                            supp.DisconnectAfterMillingType = DentalNesting.DisconnectAfterMillingType.No;
                            chg = true;
                        }
                    }
                    else
                    {
                        supp.DisconnectAfterMillingSetFromNestingSettings(true, false);

                        if (supp.DisconnectAfterMillingType == DisconnectAfterMillingType.No)
                        {
                            supp.DisconnectAfterMillingType = DisconnectAfterMillingDefaultCuttingModeIfEnabled ?? (DentalNesting.DisconnectAfterMillingType.Middle);
                            chg = true;
                        }
                        else
                        {
                            chg = true;
                            if (DisconnectAfterMillingMultiType)
                            {
                                if ((DisconnectAfterMillingDefaultCuttingModeIfEnabled ?? DentalNesting.DisconnectAfterMillingType.Middle) == DentalNesting.DisconnectAfterMillingType.Middle)
                                {
                                    if (supp.DisconnectAfterMillingType == DentalNesting.DisconnectAfterMillingType.Middle)
                                    {
                                        supp.DisconnectAfterMillingType = DentalNesting.DisconnectAfterMillingType.OnReconstructionSurface;
                                    }
                                    else
                                    {
                                        supp.DisconnectAfterMillingType = DentalNesting.DisconnectAfterMillingType.No;
                                    }
                                }
                                else if ((DisconnectAfterMillingDefaultCuttingModeIfEnabled ?? DentalNesting.DisconnectAfterMillingType.Middle) == DentalNesting.DisconnectAfterMillingType.OnReconstructionSurface)
                                {
                                    if (supp.DisconnectAfterMillingType == DentalNesting.DisconnectAfterMillingType.OnReconstructionSurface)
                                    {
                                        supp.DisconnectAfterMillingType = DentalNesting.DisconnectAfterMillingType.Middle;
                                    }
                                    else
                                    {
                                        supp.DisconnectAfterMillingType = DentalNesting.DisconnectAfterMillingType.No;
                                    }
                                }
                                else
                                {
                                    supp.DisconnectAfterMillingType = DentalNesting.DisconnectAfterMillingType.No;
                                }
                            }
                            else
                            {
                                supp.DisconnectAfterMillingType = DentalNesting.DisconnectAfterMillingType.No;
                                chg = true;
                            }
                        }
                    }
                    // chg is set on every path except an unchanged No. That case falls through to
                    // the same reset and redraw below.
                    if (chg)
                    {
                        ResetCreateSupportMarker();
                        Scene.EnforceDrawSoon();
                        return;
                    }
                }
                // Common end for the modify, delete and fall-through paths.
                ResetCreateSupportMarker();
                Scene.EnforceDrawSoon();
            }
        }
  }
}
