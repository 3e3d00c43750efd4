// Stand-in for DentalBaseDotNet's Viewer (the CAD's 3D viewer window): it keeps the objects, camera and mouse state the module sets and reads back, raises its events on request, and draws nothing.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;

namespace DentalBaseDotNet
{
    public delegate void OnMouseDownObjectEvent(ViewerMouseEventArgs argsMayBeNull);
    public delegate void OnMouseUpObjectEvent(ViewerMouseEventArgs argsMayBeNull);
    /// <summary>Mouse entering or leaving an object.</summary>
    public delegate void OnMouseObjectEvent(ViewerMouseEventArgs argsMayBeNull);
    /// <summary>An object was dragged; relativeMatrix is the move just applied to it.</summary>
    public delegate void OnViewerFreeformMovementEventHandler(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent);
    /// <summary>A drag is about to start; a handler may cancel it.</summary>
    public delegate void OnViewerFreeformMovementBeginEventHandler(ViewerObject vobj, ref bool cancelFreeforming, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent);
    /// <summary>Raised after the first draw that follows a drag, with the drag's result.</summary>
    public delegate void OnViewerDrawingAfterFreeformEventHandler(Viewer viewer, RetVal freeformRetVal);
    /// <summary>Called right before a context menu is shown.</summary>
    public delegate void OnContextMenuImmediatlyBeforeShowEventHandler(object sender, ContextMenuStrip contextMenu);
    /// <summary>Called before the context menu's layout; a handler that did the layout itself sets performLayoutHasBeenDoneByAnEventHandler.</summary>
    public delegate void OnContextMenuBeforePerformLayoutEventHandler(object sender, ContextMenuStrip contextMenu, ref Point in_out_point_where_it_will_be_shown, ref bool performLayoutHasBeenDoneByAnEventHandler);

    /// <summary>Customer builds of the CAD, as values of Viewer.CustomerID (the numbers the module's other copy of the same code writes: Nesting.3.cs).</summary>
    public enum CustomerIDEnum
    {
        DENTALDOT = 0,
        RALVALIX_NED001 = 1,
        DENTALDOT__CHINA_NORNEVIK = 2,
    }

    /// <summary>What a mouse event on an object carries: the picked point and the Windows Forms mouse data, if any.</summary>
    public class ViewerMouseEventArgs : EventArgs
    {
        public ViewerMouseEventArgs(ObjectPartInfo objectPartInfo, MouseEventArgs mouseEventArgs = null)
        {
            ObjectPartInfo = objectPartInfo;
            MouseEventArgs = mouseEventArgs;
        }

        public ObjectPartInfo ObjectPartInfo { get; }
        public ViewerObject ViewerObject => ObjectPartInfo?.ViewerObject;
        public MouseEventArgs MouseEventArgs { get; }
        /// <summary>The button of the mouse event; None without one.</summary>
        public MouseButtons Button => MouseEventArgs?.Button ?? MouseButtons.None;
    }

    /// <summary>A viewer object whose mesh the viewer's modifiers can rework (no object here implements it).</summary>
    public interface IViewerObjectModifier
    {
        /// <summary>Starts a relaxed quadric-error decimation towards targetFaceCount triangles with edges between minEdgeLength and maxEdgeLength.</summary>
        void QEMDecimateBaseMeshModifierRelaxedInit(float relaxation, double wantedEdgeLength, bool keepBoundary, bool keepFeatureLabels, bool smooth,
                                                    int iterations, int targetFaceCount, float maxEdgeLength, double minEdgeLength);
    }

    /// <summary>How the viewer lets the user drag ("freeform") objects.</summary>
    [Serializable]
    public struct FreeformSettings
    {
        public FreeformType type;
        public FreeformDirectionType DirectionType;
        public Vec3 Direction;
        public FreeformCenterPointType CenterPointType;
        public Vec3 CenterPoint;

        /// <summary>Move in any direction about the object's own center.</summary>
        public static FreeformSettings GetDefaultSettings() => new FreeformSettings
        {
            type = FreeformType.FreeformCanMoveAnyDirection,
            DirectionType = FreeformDirectionType.Freeform,
            Direction = Vec3.AxisZ,
            CenterPointType = FreeformCenterPointType.NoSpecialCenterPoint,
            CenterPoint = Vec3.Zero,
        };
    }

    /// <summary>
    /// The 3D viewer. A test or host drives it: it sets <see cref="MouseRay"/> (the ray under the cursor) and calls the
    /// Raise... methods, which pick the objects under the ray and raise the same events as a real mouse would.
    /// </summary>
    [Serializable]
    public class Viewer : ISynchronizeInvoke, IDisposable
    {
        private List<ViewerObject> objects = new List<ViewerObject>();
        [NonSerialized] private List<ViewerObject> objectsWhileSerializing;
        [NonSerialized] private List<ObjectPartInfo> objectsUnderCursor = new List<ObjectPartInfo>();
        [NonSerialized] private List<ViewerObject> freeformObjectsCurrentlyActive = new List<ViewerObject>();
        [NonSerialized] private Dictionary<MouseButtons, DateTime> lastMouseDown = new Dictionary<MouseButtons, DateTime>();
        [NonSerialized] private int suppressDrawCount;
        private Ray? mouseRay;

        /// <summary>The customer build of the CAD (0 = the maker's own build); the same value as ApplicationSettingsProviderCAD.CustomerID.</summary>
        public static int CustomerID => DentalConfig.ApplicationSettingsProviderCAD.CustomerID;

        /// <summary>Writes a line to the viewer's log (here: the trace).</summary>
        public static void LogPrintf(string text) => System.Diagnostics.Trace.WriteLine(text);

        /// <summary>The binder the viewer uses for its scene files: it finds a type by assembly and name among the loaded assemblies.</summary>
        public static SerializationBinder GetSerializationBinder() => new ViewerSerializationBinder();

        #region objects

        /// <summary>The objects shown (the scene list); objects join it with AddObject or IsAddedToViewer = true, and leave it with RemoveObject, IsAddedToViewer = false or Dispose.</summary>
        public IReadOnlyList<ViewerObject> Objects => objects;

        public void AddObject(ViewerObject obj)
        {
            if (obj == null) return;
            if (obj.Viewer != this) { obj.Viewer?.RemoveObject(obj); obj.Viewer = this; }
            if (!objects.Contains(obj)) objects.Add(obj);
            if (!obj.IsAddedToViewer) obj.IsAddedToViewer = true;
        }

        public void RemoveObject(ViewerObject obj)
        {
            if (obj == null) return;
            objects.Remove(obj);
            if (obj.IsAddedToViewer) obj.IsAddedToViewer = false;
        }

        /// <summary>An arrow from start to end, added to the viewer.</summary>
        public ArrowObject AddArrowMarker(Vec3 start, Vec3 end, Color color, bool lighted = false)
        {
            var arrow = new ArrowObject(this, new LineSegment(start, end)) { Lighting = lighted };
            arrow.SetColorDiffuseAndSpecular(color);
            AddObject(arrow);
            return arrow;
        }

        /// <summary>A text at location, size in scene units, added to the viewer.</summary>
        public TextObject AddTextMarker(Vec3 location, string text, double size, Color color)
        {
            var marker = new TextObject(this, text, size) { Location = location };
            marker.SetColorDiffuseAndSpecular(color);
            AddObject(marker);
            return marker;
        }

        /// <summary>A sphere (a real mesh) around center, added to the viewer.</summary>
        public SphereObject AddSphereMarker(Vec3 center, double radius, Color color, bool lighted = false)
        {
            var sphere = new SphereObject(this, center, radius) { Lighting = lighted };
            sphere.SetColorDiffuseAndSpecular(color);
            AddObject(sphere);
            return sphere;
        }

        /// <summary>The box as a mesh, added to the viewer.</summary>
        public ViewerObject AddBoxMarker(OBox3 box, Color color)
        {
            ViewerObject marker = MeshFactoryDotNet.CreateBox(this, box);
            marker.SetColorDiffuseAndSpecular(color);
            AddObject(marker);
            return marker;
        }

        #endregion

        #region drawing and camera

        /// <summary>Number of draw requests so far (nothing is drawn).</summary>
        public int DrawRequestCount { get; private set; }

        public void EnforceDrawSoon() => DrawRequestCount++;

        public void EnforceDrawNow() => DrawRequestCount++;

        /// <summary>While a lock lives, automatic drawing is suppressed (counted only here).</summary>
        public SuppressDrawLock GetSuppressDrawLock() => new SuppressDrawLock(this);

        public bool IsDrawSuppressed => suppressDrawCount > 0;

        public sealed class SuppressDrawLock : IDisposable
        {
            private Viewer viewer;

            internal SuppressDrawLock(Viewer viewer) { this.viewer = viewer; viewer.suppressDrawCount++; }

            public void Dispose()
            {
                if (viewer == null) return;
                viewer.suppressDrawCount--;
                viewer = null;
            }
        }

        /// <summary>Camera position (the eye) in the scene.</summary>
        public Vec3 ViewPosition { get; set; } = new Vec3(0, 0, 100);
        /// <summary>Direction the camera looks in.</summary>
        public Vec3 ViewDirection { get; set; } = new Vec3(0, 0, -1);
        public Vec3 ViewUp { get; set; } = Vec3.AxisY;
        public Vec3 ViewRight { get; set; } = Vec3.AxisX;

        /// <summary>Sets the camera axes (right, up and viewing direction).</summary>
        public void SetViewAxes(Vec3 right, Vec3 up, Vec3 direction)
        {
            ViewRight = right;
            ViewUp = up;
            ViewDirection = direction;
        }

        /// <summary>The plane through the camera position facing the viewing direction.</summary>
        public CPlane ViewPlane => new CPlane(ViewDirection, ViewPosition);

        /// <summary>World to screen rotation (rows: right, up, viewing direction); scale 1 screen unit per scene unit.</summary>
        public Matrix4 ScreenMatrix => Matrix4.TransformationFromCoordinateSystem(ViewRight, ViewUp, -ViewDirection, ViewPosition);

        [NonSerialized] private List<ViewerObject> lastZoomedObjects;

        /// <summary>The objects the camera was last asked to show (not saved).</summary>
        public List<ViewerObject> LastZoomedObjects => lastZoomedObjects ?? (lastZoomedObjects = new List<ViewerObject>());

        public void ZoomToObjects(IEnumerable<ViewerObject> objs) => lastZoomedObjects = objs?.Where(o => o != null).ToList() ?? new List<ViewerObject>();

        public void ZoomToFullScene() => lastZoomedObjects = objects.ToList();

        /// <summary>Set when the window and its render context exist; a stand-in viewer counts as initialized at once.</summary>
        public bool IsInitialized { get; set; } = true;
        public bool IsDisposed { get; private set; }
        /// <summary>Null: unknown whether the graphics card has shaders (nothing is rendered here).</summary>
        public bool? HasShaderSupport { get; set; }
        /// <summary>True while the viewer idles (no continuous redraw).</summary>
        public bool IdleMode { get; set; }

        #endregion

        #region mouse

        /// <summary>The ray under the mouse cursor; set by a test or host. Without one: the camera's viewing ray.</summary>
        public Ray MouseRay
        {
            get => mouseRay ?? new Ray(ViewPosition, ViewDirection);
            set => mouseRay = value;
        }

        /// <summary>True while the user rotates or pans the view with the mouse.</summary>
        public bool IsMouseViewIsActivated { get; set; }
        public bool IsMouseDirectlyAboveThisViewerRightNow { get; set; }
        /// <summary>Buttons that drag objects.</summary>
        public ViewerMouseButtons FreeformButtons { get; set; }
        public FreeformSettings FreeformSettings { get; set; } = FreeformSettings.GetDefaultSettings();

        /// <summary>Objects hit by the mouse ray at the last UpdateObjectsUnderMouseCursor, nearest first.</summary>
        public List<ObjectPartInfo> ObjectsUnderCursor => objectsUnderCursor ?? (objectsUnderCursor = new List<ObjectPartInfo>());

        /// <summary>Casts MouseRay against the visible mouse colliders of the viewer (all visible objects when includeAll).</summary>
        public void UpdateObjectsUnderMouseCursor(bool includeAll, MouseEventArgs e)
        {
            Ray ray = MouseRay;
            var hits = new List<ObjectPartInfo>();
            foreach (var obj in objects.ToList())
            {
                if (obj == null || obj.IsDisposedViewerObject || !obj.Visible || obj.TriangleCount == 0) continue;
                if (!includeAll && obj.IsMouseCollider == MouseColliderState.None) continue;
                var hit = obj.findRayIntersection(ray);
                if (hit != null) hits.Add(hit);
            }
            ObjectsUnderCursor.Clear();
            ObjectsUnderCursor.AddRange(hits.OrderBy(h => double.IsNaN(h.DistanceToRayOriginIfApplicable) ? double.MaxValue : h.DistanceToRayOriginIfApplicable));
        }

        /// <summary>Place of obj in ObjectsUnderCursor (0 = nearest); -1 when it is not under the cursor.</summary>
        public int IsObjectUnderCursor(ViewerObject obj) => ObjectsUnderCursor.FindIndex(p => p.ViewerObject == obj);

        public DateTime GetLastMouseDownTime(MouseButtons button) =>
            lastMouseDown != null && lastMouseDown.TryGetValue(button, out DateTime t) ? t : DateTime.MinValue;

        /// <summary>The objects being dragged right now.</summary>
        public List<ViewerObject> FreeformObjectsCurrentlyActive => freeformObjectsCurrentlyActive ?? (freeformObjectsCurrentlyActive = new List<ViewerObject>());

        public bool IsFreeformingGoingOnRightNow(bool includeStartPending = true) => FreeformObjectsCurrentlyActive.Count > 0;

        /// <summary>Starts dragging obj at once (grabbed at the local point); without an object the current drag restarts.</summary>
        public void FreeformRestartNow(ViewerObject obj = null, Vec3? grabPointLocal = null, bool withoutKey = false)
        {
            if (obj == null) return;
            FreeformObjectsCurrentlyActive.Clear();
            FreeformObjectsCurrentlyActive.Add(obj);
        }

        /// <summary>Ends the current drag.</summary>
        public void FreeformStop() => FreeformObjectsCurrentlyActive.Clear();

        /// <summary>Time until which drag events are ignored.</summary>
        public DateTime FreeformIgnoreEventsUntil { get; private set; }
        public bool FreeformIgnoreEventsUntilNextMouseUp { get; private set; }

        public void FreeformSetIgnoreEventsForThisNumberOfMilliSeconds(int milliseconds) => FreeformIgnoreEventsUntil = DateTime.Now.AddMilliseconds(milliseconds);

        public void FreeformSetIgnoreEventsUntilNextMouseUp() => FreeformIgnoreEventsUntilNextMouseUp = true;

        #endregion

        #region events and how to raise them

        [field: NonSerialized] public event MouseEventHandler MouseDown;
        [field: NonSerialized] public event MouseEventHandler MouseUp;
        [field: NonSerialized] public event MouseEventHandler MouseMove;
        [field: NonSerialized] public event OnMouseDownObjectEvent OnMouseDownObject;
        [field: NonSerialized] public event OnMouseUpObjectEvent OnMouseUpObject;
        [field: NonSerialized] public event OnViewerFreeformMovementEventHandler OnViewerFreeformMovement;
        [field: NonSerialized] public event OnViewerFreeformMovementBeginEventHandler OnViewerFreeformMovementBegin;
        [field: NonSerialized] public event GetContextMenuStripContentEvent GetContextMenuStripContent;
        [field: NonSerialized] public event OnContextMenuImmediatlyBeforeShowEventHandler OnContextMenuImmediatlyBeforeShow;
        [field: NonSerialized] public event OnContextMenuBeforePerformLayoutEventHandler OnContextMenuBeforePerformLayout;
        [field: NonSerialized] public event OnViewerDrawingAfterFreeformEventHandler OnViewerDrawingAfterFreeform;

        /// <summary>
        /// A mouse press: picks the objects under MouseRay, raises MouseDown, then OnMouseDownObject for the nearest object
        /// hit (nothing when no object is hit).
        /// </summary>
        public void RaiseMouseDown(MouseEventArgs e)
        {
            if (e != null) (lastMouseDown ?? (lastMouseDown = new Dictionary<MouseButtons, DateTime>()))[e.Button] = DateTime.Now;
            UpdateObjectsUnderMouseCursor(false, e);
            MouseDown?.Invoke(this, e);
            var args = ObjectArgs(e);
            if (args != null) RaiseOnMouseDownObject(args);
        }

        /// <summary>A mouse release: raises MouseUp, then OnMouseUpObject for the nearest object under MouseRay; a drag ends.</summary>
        public void RaiseMouseUp(MouseEventArgs e)
        {
            UpdateObjectsUnderMouseCursor(false, e);
            FreeformIgnoreEventsUntilNextMouseUp = false;
            MouseUp?.Invoke(this, e);
            var args = ObjectArgs(e);
            if (args != null) RaiseOnMouseUpObject(args);
            FreeformStop();
        }

        /// <summary>Raises OnMouseDownObject of the viewer and of the object in args.</summary>
        public void RaiseOnMouseDownObject(ViewerMouseEventArgs args)
        {
            OnMouseDownObject?.Invoke(args);
            args?.ViewerObject?.RaiseOnMouseDownObject(args);
        }

        /// <summary>Raises OnMouseUpObject of the viewer and of the object in args.</summary>
        public void RaiseOnMouseUpObject(ViewerMouseEventArgs args)
        {
            OnMouseUpObject?.Invoke(args);
            args?.ViewerObject?.RaiseOnMouseUpObject(args);
        }

        /// <summary>A mouse move: raises MouseMove and OnMouseEnterObject / OnMouseLeaveObject when the nearest object under MouseRay changes.</summary>
        public void RaiseMouseMove(MouseEventArgs e)
        {
            ViewerObject before = ObjectsUnderCursor.FirstOrDefault()?.ViewerObject;
            UpdateObjectsUnderMouseCursor(false, e);
            var args = ObjectArgs(e);
            if (before != args?.ViewerObject)
            {
                before?.RaiseOnMouseLeaveObject(new ViewerMouseEventArgs(new ObjectPartInfo(before), e));
                args?.ViewerObject?.RaiseOnMouseEnterObject(args);
            }
            MouseMove?.Invoke(this, e);
        }

        /// <summary>Raises OnViewerFreeformMovementBegin; true when a handler cancelled the drag.</summary>
        public bool RaiseOnViewerFreeformMovementBegin(ViewerObject vobj, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent = null)
        {
            bool cancel = false;
            OnViewerFreeformMovementBegin?.Invoke(vobj, ref cancel, vobjThatWasOriginallyMovedByMouseIfDifferent);
            return cancel;
        }

        /// <summary>Raises OnViewerFreeformMovement for a move the caller has applied to vobj (the viewer moves the object first).</summary>
        public void RaiseOnViewerFreeformMovement(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent = null) =>
            OnViewerFreeformMovement?.Invoke(vobj, relativeMatrix, vobjThatWasOriginallyMovedByMouseIfDifferent);

        public void RaiseOnViewerDrawingAfterFreeform(RetVal freeformRetVal = RetVal.OK) => OnViewerDrawingAfterFreeform?.Invoke(this, freeformRetVal);

        [NonSerialized] private ToolStripRenderer contextMenuToolStripRenderer;

        /// <summary>Renderer given to the context menus the viewer builds (not saved).</summary>
        public ToolStripRenderer ContextMenuToolStripRenderer { get => contextMenuToolStripRenderer; set => contextMenuToolStripRenderer = value; }

        /// <summary>
        /// Builds the context menu for the picked point as the viewer does on a right click: the picked object's
        /// GetContextMenuStripContent, then the viewer's, then OnContextMenuBeforePerformLayout (layout unless a handler
        /// did it) and OnContextMenuImmediatlyBeforeShow. The menu is returned, not shown.
        /// </summary>
        public ContextMenuStrip RaiseContextMenu(ObjectPartInfo picked, Point where = default)
        {
            var menu = new ContextMenuStrip();
            if (ContextMenuToolStripRenderer != null) menu.Renderer = ContextMenuToolStripRenderer;
            picked?.ViewerObject?.RaiseGetContextMenuStripContent(menu.Items, picked);
            GetContextMenuStripContent?.Invoke(menu.Items, picked);
            bool layoutDone = false;
            OnContextMenuBeforePerformLayout?.Invoke(this, menu, ref where, ref layoutDone);
            if (!layoutDone) menu.PerformLayout();
            OnContextMenuImmediatlyBeforeShow?.Invoke(this, menu);
            return menu;
        }

        private ViewerMouseEventArgs ObjectArgs(MouseEventArgs e)
        {
            var hit = ObjectsUnderCursor.FirstOrDefault();
            return hit == null ? null : new ViewerMouseEventArgs(hit, e);
        }

        #endregion

        #region threads

        /// <summary>False: the stand-in has no window thread; callers run on their own thread.</summary>
        public bool InvokeRequired => false;

        /// <summary>Runs the call at once on the calling thread (the stand-in has no window thread).</summary>
        public IAsyncResult BeginInvoke(Delegate method, params object[] args) => new CompletedCall(method?.DynamicInvoke(args));

        public object EndInvoke(IAsyncResult result) => result?.AsyncState;

        public object Invoke(Delegate method, params object[] args) => method?.DynamicInvoke(args);

        private sealed class CompletedCall : IAsyncResult
        {
            public CompletedCall(object result) { AsyncState = result; }
            public object AsyncState { get; }
            public System.Threading.WaitHandle AsyncWaitHandle { get; } = new System.Threading.ManualResetEvent(true);
            public bool CompletedSynchronously => true;
            public bool IsCompleted => true;
        }

        #endregion

        // Scene files keep the objects except helpers marked SerializationDisabled.
        [OnSerializing]
        private void OnSerializing(StreamingContext context)
        {
            objectsWhileSerializing = objects;
            objects = objects.Where(o => o != null && !o.SerializationDisabled && !o.IsDisposedViewerObject).ToList();
        }

        [OnSerialized]
        private void OnSerialized(StreamingContext context)
        {
            if (objectsWhileSerializing != null) objects = objectsWhileSerializing;
            objectsWhileSerializing = null;
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            foreach (var obj in objects)
                if (obj != null) obj.Viewer = this;
        }

        public virtual void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            foreach (var obj in objects.ToList()) RemoveObject(obj);
        }
    }

    /// <summary>Binds a type by its assembly's simple name and its full name among the loaded assemblies; null if none.</summary>
    internal sealed class ViewerSerializationBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            string simpleName = new AssemblyName(assemblyName).Name;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name != simpleName) continue;
                Type t = assembly.GetType(typeName, false);
                if (t != null) return t;
            }
            return Type.GetType(typeName + ", " + assemblyName, false);
        }
    }
}
