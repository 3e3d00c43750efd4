using System;
using System.Collections.Generic;
using DentalData;
using DentalBaseDotNet;
using DentalBaseDotNet.Rendering;
using static DentalData.Config;
using System.Threading;
using DentalHelperLib;
using System.Xml.Serialization;
using DentalBaseDotNet.Log;

namespace DentalNesting
{
  public partial class Nesting : IDisposable
  {

    public delegate void OnChangeReconstructionInstanceEventHandler(Nesting nesting, Reconstruction rec, Reconstruction recNewIfInstanceChanged);
    public delegate void OnAddReconstructionEventHandler(Nesting nesting, Reconstruction rec);
    public delegate void OnCreatedStabilizerEventHandler(Nesting nesting, Stabilizer stab);
    public delegate void OnRemoveReconstructionEventHandler(Nesting nesting, Reconstruction rec);
    public delegate void OnMaterialBlockChangedEventHandler(Nesting nesting, MaterialBlock newMaterialBlock, MaterialBlock oldMaterialBlock);

    /// <summary>
    /// While it exists, <see cref="Nesting.UpdateRenderEffects()"/> is supressed.
    /// If disposed while <see cref="Nesting"/> is still alive, then
    /// <see cref="Nesting.UpdateRenderEffects()"/> is called.
    /// </summary>
    public class DisableRenderEffectsHolder : IDisposable
    {

      private Nesting Nesting;

      public DisableRenderEffectsHolder(Nesting nesting)
      {

        Nesting = nesting;
        if (nesting != null)
        {
          // The count is raised before the effects are removed, so the holder already counts as
          // active while removal runs.
          Interlocked.Increment(ref nesting._DisableRenderEffectsHolder);
          // Disable for sure.
          nesting.RemoveRenderEffects();
          if (nesting.MaterialBlock != null)
          {
            // The block effect is removed for both values of the flag, so none stays on the block
            // while the holder exists.
            GreenBody.RemoveCAMBlockRenderEffect(nesting.MaterialBlock, false, null);
            GreenBody.RemoveCAMBlockRenderEffect(nesting.MaterialBlock, true, null);
          }
        }
      }

      public void Dispose()
      {
        // The reference is taken and cleared first, so a second Dispose neither decrements the
        // count again nor refreshes again.
        Nesting nesting = Nesting;
        Nesting = null;
        if (nesting != null)
        {
          // Only the last holder to be disposed refreshes; with nested holders the effects stay
          // off until the outermost one goes.
          if (Interlocked.Decrement(ref nesting._DisableRenderEffectsHolder) == 0)
          {
            nesting.UpdateRenderEffects();
          }
        }
      }

    }

    /// <summary>
    /// While it exists, <see cref="Nesting.UpdateRenderEffects()"/> is deferred.
    /// When disposed, <see cref="Nesting.UpdateRenderEffects()"/> is called.
    /// Since the holder uses <see cref="DentalBaseDotNet.Viewer.SuppressDrawLock"/>, this
    /// will only suppress auto-rendering. A user initiated drawing call will
    /// see and thus render the changes.
    /// </summary>
    public partial class UpdateRendereEffectsHolder : IDisposable
    {

      public void Dispose()
      {
        Nesting nesting = Nesting;
        Nesting = null;
        if (nesting != null)
        {
          // Only the last holder to be disposed refreshes, so nested holders cause a single
          // update.
          if (Interlocked.Decrement(ref nesting._UpdateRendereEffectsHolderCount) == 0)
          {
            nesting.UpdateRenderEffects();
          }
        }
        // The draw lock is released after the refresh, and even when the nesting reference was
        // already cleared; clearing the field first keeps a repeated Dispose from disposing it
        // twice.
        DentalBaseDotNet.Viewer.SuppressDrawLock suppressDrawLock = _SuppressDrawLock;
        _SuppressDrawLock = null;
        if (suppressDrawLock != null) { suppressDrawLock.Dispose(); }
      }

    }

    #region static functions

    public delegate List<NestingQueueEntry> EnqueueToNestingQueueHelperDelegate(List<Reconstruction> recos, bool askUser);

    #endregion

  }

  /// <summary>
  /// A nesting with the associated properties that is only used for enqueuing.
  /// </summary>
  public class NestingForEnqueueOnly : Nesting
  {
    public NestingForEnqueueOnly() : base(true, null)
    {
    }
  }

}
