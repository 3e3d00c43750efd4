/*
 * Provides the disposable scope objects that nested operations on a Nesting use to suspend and
 * later resume visual work: collision-detection visual updates, automatic support generation,
 * per-reconstruction visual refreshes while a material block loads, and render effects. Each
 * holder raises a counter on the Nesting when it is built and lowers it on Dispose, and only the
 * holder that brings a counter back to zero runs the deferred update. Holders stay live until
 * Dispose, so creation and disposal have to be paired, usually through using blocks. The file also
 * holds the pre-stamp-out material block property, a snap-marker data holder and the Nesting event
 * delegate types.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;

namespace DentalNesting
{
    /// <summary>
    /// The Nesting holds all information concerning a Nesting process.
    /// Furthermore it can be used for storing the Nesting to a file and loading it later on.
    /// </summary>
    public partial class Nesting : IDisposable, INesting
    {
        /// <summary>
        /// Scope during which collision-detection visual updates are deferred; when the last open
        /// scope is disposed, the Nesting's visualizers are refreshed once.
        /// </summary>
        public class DisableCollisionDetectionAcquiration : IDisposable
        {
            /// <summary>
            /// Weak so that an undisposed scope does not keep the Nesting alive; it stays null when
            /// the constructor gets a null Nesting, which turns Dispose into a no-op.
            /// </summary>
            WeakReference nRef;

            public DisableCollisionDetectionAcquiration(Nesting n)
            {
                if (n != null)
                {
                    nRef = new WeakReference(n);
                    // Plain increment rather than Interlocked, so scopes are expected to be opened
                    // and closed on one thread.
                    n._DisableCollisionDetectionAcquirationCount++;
                }
            }

            public void Dispose()
            {
                if (nRef != null)
                {
                    Nesting n = nRef.Target as Nesting;

                    // Cleared before the counter is touched, so a second Dispose on the same
                    // instance does nothing.
                    nRef = null;

                    if (n != null)
                    {
                        n._DisableCollisionDetectionAcquirationCount--;
                        if (n._DisableCollisionDetectionAcquirationCount <= 0)
                        {
                            // Clamped to zero so an extra decrement cannot leave the counter
                            // negative; UpdateVisualizers then runs for every dispose that finds
                            // the count at or below zero.
                            n._DisableCollisionDetectionAcquirationCount = 0;
                            n.UpdateVisualizers();
                        }
                    }
                }
            }
        }

        #region MaterialBlock

        /// <summary>
        /// Returns the separate pre-stamp-out block only when it is usable, meaning not null, not
        /// disposed as a viewer object and with at least one triangle; otherwise it falls back to
        /// the current MaterialBlock, so callers always get some block.
        /// </summary>
        public MaterialBlock MaterialBlockBeforeFirstStampOut
        {
            get
            {
                if (m_MaterialBlockBeforeFirstStampOut == null || m_MaterialBlockBeforeFirstStampOut.IsDisposedViewerObject || m_MaterialBlockBeforeFirstStampOut.TriangleCount <= 0)
                    return m_MaterialBlock;
                else
                    return m_MaterialBlockBeforeFirstStampOut;
            }
            set
            {
                // Setting the same instance again changes nothing, except that assigning null
                // while already null still clears the transponder-collider reactivation flag.
                if (m_MaterialBlockBeforeFirstStampOut == value)
                {
                    if (m_MaterialBlockBeforeFirstStampOut == null)
                        _TransponderColliderActiveDisallowReactivation = false;
                    return;
                }

                // Any new assignment discards the list of reconstructions stamped out since the
                // last revert.
                m_ReconstructionsStampedOutSinceLastRevert = null;

                if (m_MaterialBlockBeforeFirstStampOut != null)
                {
                    // The property owns the block it holds, so the previous block is disposed here
                    // and must not be used by the caller afterwards.
                    m_MaterialBlockBeforeFirstStampOut.Dispose();
                    m_MaterialBlockBeforeFirstStampOut = null;
                    _TransponderColliderActiveDisallowReactivation = false;
                }

                m_MaterialBlockBeforeFirstStampOut = null;

                // Passing the current MaterialBlock leaves the field null, so the getter falls
                // back to MaterialBlock instead of holding the same object twice.
                if (value == this.MaterialBlock)
                    return;

                m_MaterialBlockBeforeFirstStampOut = value;

                if (m_MaterialBlockBeforeFirstStampOut != null)
                {
                    // Shows the pre-stamp-out block as an unlit, flat, gray overlay with
                    // configured opacity and depth offset, excluded from mouse picking so it
                    // cannot be selected.
                    m_MaterialBlockBeforeFirstStampOut.Opacity = GetNestingParameterOrDefault(NestingParam.MaterialBlockBeforeStampOutOpacity);
                    m_MaterialBlockBeforeFirstStampOut.TriangleBackfaceCulling = true;
                    m_MaterialBlockBeforeFirstStampOut.ColorDiffuse = System.Drawing.Color.Gray;
                    m_MaterialBlockBeforeFirstStampOut.ColorSpecular = m_MaterialBlockBeforeFirstStampOut.ColorDiffuse;
                    m_MaterialBlockBeforeFirstStampOut.ColorAmbient = m_MaterialBlockBeforeFirstStampOut.ColorDiffuse;
                    m_MaterialBlockBeforeFirstStampOut.Lighting = false;
                    m_MaterialBlockBeforeFirstStampOut.IsAddedToViewer = true;
                    m_MaterialBlockBeforeFirstStampOut.Visible = true;
                    m_MaterialBlockBeforeFirstStampOut.IsMouseCollider = MouseColliderState.Disabled;
                    m_MaterialBlockBeforeFirstStampOut.RenderDepthOffset = DentalData.Config.ApplicationSettings.NestingRenderDepthOffsetMaterialBlockBeforeFirstStampOut;
                    m_MaterialBlockBeforeFirstStampOut.FlatShadingOnly = true;
                    m_MaterialBlockBeforeFirstStampOut.FlatShadingOnlyParameter = ViewerObject.FlatShadingParameter.NoDepth;
                }
            }
        }

        #endregion

        #region Scene

        /// <summary>
        /// Gets the scene.
        /// </summary>
        /// <value>
        /// The scene.
        /// </value>
        public Scene Scene
        {
            get
            {
                return m_scene;
            }
        }

        #endregion

        #region SaveFileName

        /// <summary>
        /// Gets or sets the name of the save file.
        /// </summary>
        /// <value>
        /// The name of the save file.
        /// </value>
        public String SaveFileName
        {
            get
            {
                return m_SaveFileName;
            }
            set
            {
                m_SaveFileName = value;
            }
        }

        #endregion

        /// <summary>
        /// Counts open scopes that suspend automatic support generation; the counter is changed
        /// with Interlocked, so scopes may be opened and closed on different threads.
        /// </summary>
        public class AutomaticSupportGenerationTemporarilyDisabledLock : IDisposable
        {
            WeakReference nestingRef;

            public AutomaticSupportGenerationTemporarilyDisabledLock(Nesting nesting)
            {
                if (nesting == null)
                    return;

                nestingRef = new WeakReference(nesting);

                Interlocked.Increment(ref nesting._AutomaticSupportGenerationTemporarilyDisabledLockCount);
            }

            public void Dispose()
            {
                // A null or collected reference makes Dispose a no-op, and clearing nestingRef
                // afterwards keeps a second Dispose from decrementing again.
                var nesting = nestingRef != null ? nestingRef.Target as Nesting : null;

                nestingRef = null;

                if (nesting != null)
                {
                    Interlocked.Decrement(ref nesting._AutomaticSupportGenerationTemporarilyDisabledLockCount);
                }
            }
        }

        /// <summary>
        /// Keeps the state of one interactive snap between reconstructions: source and target
        /// objects, both points, a relative transform and the arrow that shows it. The points start
        /// as NaN to mark them as not yet set.
        /// </summary>
        class SnapReconstructionInterativeUpdateMarkerInformation : IDisposable
        {
            [NonSerialized]
            public DentalBaseDotNet.ArrowObject _ArrowObject;
            public Reconstruction Reconstruction;
            public Reconstruction snapStart;
            public ViewerObject snapTarget;
            public Vec3 snapTargetPoint = Vec3.NaN;
            public Vec3 snapSourcePoint = Vec3.NaN;
            public Matrix4 relative = Matrix4.Identity;
            public bool directConnect;

            /// <summary>
            /// Disposes only the arrow, which this holder owns; the reconstruction and viewer
            /// references are just dropped.
            /// </summary>
            public void Dispose()
            {
                if (_ArrowObject != null)
                {
                    _ArrowObject.Dispose();
                    _ArrowObject = null;
                }
                Reconstruction = null;
                snapStart = null;
                snapTarget = null;
            }

        }

        /// <summary>
        /// Scope used while a material block loads. It defers per-reconstruction visual updates
        /// and, through an inner UpdateRendereEffectsHolder, also defers render effects and
        /// suppresses scene drawing. The constructor dereferences the nesting, so it needs a
        /// non-null argument.
        /// </summary>
        public class LoadingMaterialBlockUpdateVisualsLock : IDisposable
        {
            private Nesting _nesting;
            private UpdateRendereEffectsHolder _UpdateRendereEffectsHolder;

            public LoadingMaterialBlockUpdateVisualsLock(Nesting nesting)
            {
                _nesting = nesting;
                nesting._LoadingMaterialBlockUpdateVisualsLock++;
                _UpdateRendereEffectsHolder = new UpdateRendereEffectsHolder(nesting);
            }

            /// <summary>
            /// Lowers the counter and clears _nesting first, so the following Dispose skips the
            /// reconstruction refresh but still releases the inner render-effects holder, which may
            /// run UpdateRenderEffects.
            /// </summary>
            public void DisposeWithoutTriggeringUpdate()
            {
                var n = _nesting;
                _nesting = null;

                if (n != null)
                {
                    n._LoadingMaterialBlockUpdateVisualsLock--;
                }

                Dispose();
            }

            public void Dispose()
            {
                var n = _nesting;
                _nesting = null;

                if (n != null)
                {
                    n._LoadingMaterialBlockUpdateVisualsLock--;
                    // At zero, every reconstruction refreshes its visualizers and distance-marker
                    // state before the inner holder is released, so render effects are rebuilt
                    // after the reconstructions and drawing resumes last.
                    if (n._LoadingMaterialBlockUpdateVisualsLock == 0)
                    {
                        foreach (var rec in n.Reconstructions)
                        {
                            rec.UpdateVisualizers();
                            rec.UpdateDistanceMarkerState(false);
                        }
                    }
                }

                var u = _UpdateRendereEffectsHolder;
                _UpdateRendereEffectsHolder = null;
                if (u != null)
                    u.Dispose();
            }
        }

        /// <summary>
        /// A disposable class that triggers <see cref="Nesting.UpdateRenderEffects"/> when disposed.
        /// </summary>
        public class UpdateRendereEffectsHolder : IDisposable
        {
            /// <summary>
            /// Gets or sets an instance of <see cref="Nesting"/>.
            /// </summary>
            /// <value>The nesting.</value>
            private Nesting Nesting
            {
                get;
                set;
            }

            private DentalBaseDotNet.Viewer.SuppressDrawLock _SuppressDrawLock;

            /// <summary>
            /// Initializes a new instance of the <see cref="Nesting.UpdateRendereEffectsHolder"/> class.
            /// </summary>
            /// <param name="nesting">An instance of <see cref="Nesting"/>. May be <c>null</c>.</param>
            public UpdateRendereEffectsHolder(Nesting nesting)
            {
                Nesting = nesting;

                if (nesting != null)
                {
                    // Counter changed with Interlocked; only the holder that brings it back to
                    // exactly zero triggers UpdateRenderEffects.
                    Interlocked.Increment(ref nesting._UpdateRendereEffectsHolderCount);

                    if (nesting.Scene != null)
                    {
                        // Drawing is also suppressed until this holder is disposed, so nothing is
                        // drawn in between; with no Scene, only the counter is used.
                        _SuppressDrawLock = nesting.Scene.GetSuppressDrawLock();
                    }
                }
            }

            /// <summary>
            /// Calls <see cref="Nesting.UpdateRenderEffects"/> if it's the last considered lock.
            /// </summary>
            public void Dispose()
            {
                var n = Nesting;
                Nesting = null;

                if (n != null)
                {
                    // For example, two nested holders raise the count to 2; disposing the inner
                    // one lowers it to 1 and does nothing, and disposing the outer one lowers it
                    // to 0 and updates render effects once.
                    if (Interlocked.Decrement(ref n._UpdateRendereEffectsHolderCount) == 0)
                    {
                        n.UpdateRenderEffects();
                    }
                }

                // Released after UpdateRenderEffects, so the rebuilt effects are in place before
                // drawing resumes.
                var h = _SuppressDrawLock;
                _SuppressDrawLock = null;
                if (h != null)
                {
                    h.Dispose();
                }
            }
        }

        /// <summary>
        /// Removes render effects as soon as it is built and keeps them off until the last such
        /// holder is disposed, which then restores them with UpdateRenderEffects.
        /// </summary>
        public class DisableRenderEffectsHolder : IDisposable
        {
// ReSharper disable once InconsistentNaming
            private Nesting Nesting;

            public DisableRenderEffectsHolder(Nesting nesting)
            {
                Nesting = nesting;

                if (nesting != null)
                {
                    Interlocked.Increment(ref nesting._DisableRenderEffectsHolder);

                    nesting.RemoveRenderEffects();

                    if (nesting.MaterialBlock != null)
                    {
                        // The CAM block render effect is removed from the material block for both
                        // values of the flag, so neither variant remains while effects are off.
                        GreenBody.RemoveCAMBlockRenderEffect(nesting.MaterialBlock, false);
                        GreenBody.RemoveCAMBlockRenderEffect(nesting.MaterialBlock, true);
                    }

                }
            }

            public void Dispose()
            {
                var n = Nesting;
                Nesting = null;

                if (n != null){
                    if (Interlocked.Decrement(ref n._DisableRenderEffectsHolder) == 0)
                    {
                        n.UpdateRenderEffects();
                    }
                }
            }
        }

        /// <summary>
        /// Delegate and event signatures used by Nesting members; the changed-instance handler
        /// receives the new reconstruction only when the instance was replaced.
        /// </summary>
        public delegate List<NestingQueueEntry> EnqueueToNestingQueueHelperDelegate(List<Reconstruction> recos, bool askUser);
        public delegate void OnMaterialBlockChangedEventHandler(Nesting nesting, MaterialBlock newMaterialBlock, MaterialBlock oldMaterialBlock);
        public delegate void OnChangeReconstructionInstanceEventHandler(Nesting nesting, Reconstruction rec, Reconstruction recNewIfInstanceChanged);
        public delegate void OnAddReconstructionEventHandler(Nesting nesting, Reconstruction rec);
        public delegate void OnCreatedStabilizerEventHandler(Nesting nesting, Stabilizer stab);
        public delegate void OnRemoveReconstructionEventHandler(Nesting nesting, Reconstruction rec);
    }

    public class NestingForEnqueueOnly : Nesting
    {
        public NestingForEnqueueOnly() : base(true, null)
        {
        }
    }
}
