// Stand-in for DentalBaseDotNet's ViewerObject viewer and render side (the maker's 3D viewer): the state the module sets and reads back, and its events; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DentalBaseDotNet
{
    /// <summary>Raised by ProcessMeshChangedEvents after the mesh or its placement changed.</summary>
    public delegate void OnMeshChangedEvent(ViewerObject objThatChanged, bool MeshCoordinateSystemTransformationChanged, bool VertexPositionDataChanged,
                                            bool TriangleIndexDataChanged, int MeshChangeIdentifier, ref bool sendLaterAgainPlease);

    /// <summary>Lets an object add entries to the viewer's context menu for the picked point.</summary>
    public delegate void GetContextMenuStripContentEvent(ToolStripItemCollection objectItem, ObjectPartInfo objPart);

    public partial class ViewerObject
    {
        [NonSerialized] private object viewer;
        [NonSerialized] private bool pendingPlacement, pendingGeometry, pendingTopology;
        [NonSerialized] private int meshChangeIdentifier;
        private bool visible = true;
        private SavedMaterial renderMaterial = RenderMaterial.Default;
        private SavedMaterial? renderMaterialFreeforming;
        private readonly Dictionary<string, double> renderEffectParameters = new Dictionary<string, double>();
        [NonSerialized] private Dictionary<int, (bool enabled, ITexture texture)> textures;
        private Dictionary<int, (bool enabled, ITexture texture)> Textures => textures ?? (textures = new Dictionary<int, (bool, ITexture)>());
        [NonSerialized] private List<IlluminationAcquiration> illuminations = new List<IlluminationAcquiration>();

        private bool isAddedToViewer;

        /// <summary>The viewer or scene the object belongs to (not saved).</summary>
        public Viewer Viewer { get => viewer as Viewer; set => viewer = value; }

        /// <summary>Whether the object is shown; setting it adds the object to its viewer's object list or removes it.</summary>
        public bool IsAddedToViewer
        {
            get => isAddedToViewer;
            set
            {
                if (isAddedToViewer == value) return;
                isAddedToViewer = value;
                if (value) Viewer?.AddObject(this); else Viewer?.RemoveObject(this);
            }
        }
        public string Name { get; set; }
        public string NameShort { get; set; }
        [field: NonSerialized] public object Tag { get; set; }
        /// <summary>Set for helper objects that must not be written into scene files (the flag only is kept here).</summary>
        public bool SerializationDisabled { get; set; }

        public bool Visible
        {
            get => visible;
            set { if (visible == value) return; visible = value; InvokeOnVisibilityChangedEvent(); }
        }
        public void InvokeOnVisibilityChangedEvent() => OnVisibilityChanged?.Invoke(this);

        public double Opacity { get; set; } = 1.0;
        /// <summary>Opacity, negative while the object is hidden; setting it sets both.</summary>
        public double OpacitySignedWithVisibility
        {
            get => Visible ? Opacity : -Opacity;
            set { Opacity = Math.Abs(value); Visible = value >= 0; }
        }

        public RenderMaterial RenderMaterial { get => renderMaterial; set => renderMaterial = value; }
        public Color ColorAmbient { get => renderMaterial.Ambient; set => renderMaterial.Ambient = value; }
        public Color ColorDiffuse { get => renderMaterial.Diffuse; set => renderMaterial.Diffuse = value; }
        public Color ColorSpecular { get => renderMaterial.Specular; set => renderMaterial.Specular = value; }
        public void SetColorDiffuseAndSpecular(Color color) { renderMaterial.Diffuse = color; renderMaterial.Specular = color; }
        /// <summary>Material shown while the object may be dragged; null for none.</summary>
        public RenderMaterial? RenderMaterial_FreeformingAllowed { get => renderMaterialFreeforming; set => renderMaterialFreeforming = value; }
        public Color IlluminationColorBusyAdd { get; set; }
        public Color IlluminationColorFreeformingAllowedAdd { get; set; }

        public DrawStyle3D DrawStyle3D { get; set; }
        /// <summary>Draw the vertices only.</summary>
        public bool PointCloud { get; set; }
        public bool Lighting { get; set; } = true;
        public double LineThickness { get; set; } = 1;
        public bool TriangleBackfaceCulling { get; set; }
        public bool UseVertexColoring { get; set; }
        public double RenderDepthOffset { get; set; }
        public bool FlatShadingOnly { get; set; }
        /// <summary>One of the FlatShadingParameter values (the module also writes them as plain numbers).</summary>
        public int FlatShadingOnlyParameter { get; set; }
        public bool FlatShadingOnlyParameterDisabledDuringDeformableMode { get; set; }
        public MouseColliderState IsMouseCollider { get; set; }
        /// <summary>Whether the user may drag the object in the viewer.</summary>
        public bool FreeformingAllowed { get; set; }

        public string RenderEffectName { get; private set; }
        public bool RenderEffectEnabled => !string.IsNullOrEmpty(RenderEffectName);
        /// <summary>Selects a render effect by name (null switches it off); its parameters are kept, nothing is rendered.</summary>
        public void SetRenderEffect(string renderEffectName) => RenderEffectName = renderEffectName;
        public void SetRenderEffectParameter(string name, double value) { if (name != null) renderEffectParameters[name] = value; }
        /// <summary>The value last set for the parameter; false (value unchanged) when none was set.</summary>
        public bool GetRenderEffectParameter(string name, ref double value)
        {
            if (name == null || !renderEffectParameters.TryGetValue(name, out double v)) return false;
            value = v;
            return true;
        }
        /// <summary>Viewer only: the renderer would rebuild the effect; nothing to do here.</summary>
        public void ReapplyRenderEffectOnNextDraw() { }

        public void SetTexture(int diffuseIndexAndRest, bool enabled, ITexture texture = null) => Textures[diffuseIndexAndRest] = (enabled, texture);
        public ITexture GetTexture(int diffuseIndexAndRest) => Textures.TryGetValue(diffuseIndexAndRest, out var t) ? t.texture : null;
        public bool IsTextureEnabled(int diffuseIndexAndRest) => Textures.TryGetValue(diffuseIndexAndRest, out var t) && t.enabled;
        /// <summary>Viewer only: the renderer would reload the texture coordinates; they are read from the vertices here.</summary>
        public void RefreshTextureCoordinates() { }

        /// <summary>Viewer only: no camera to move.</summary>
        public void ZoomToObject() { }
        /// <summary>Viewer only: no camera to move.</summary>
        public void ZoomOutUntilCompletelyVisible() { }
        /// <summary>Viewer only: the weights of interactive deformation are not kept.</summary>
        public void ResetMeshDeformationWeights(int value) { }
        /// <summary>Viewer only: the renderer's undo copies of the triangle arrays are not kept.</summary>
        public void URDeleteTriangleArrays() { }
        /// <summary>Viewer only: the renderer's undo copies of the triangle arrays are not kept.</summary>
        public void URRefreshTriangleArrays() { }

        /// <summary>Shows the given object's mesh for this one: its geometry and placement are taken over.</summary>
        public void SetObject3D(ViewerObject obj)
        {
            if (obj == null) return;
            CopyMeshFrom(obj);
            MatrixToWorld = obj.MatrixToWorld;
        }

        /// <summary>The colours of a RenderMaterial in a form scene files can hold.</summary>
        [Serializable]
        private struct SavedMaterial
        {
            public Color Ambient, Diffuse, Specular, Emissive;
            public double BackSideColorScaling;
            public static implicit operator SavedMaterial(RenderMaterial m) =>
                new SavedMaterial { Ambient = m.ColorAmbient, Diffuse = m.ColorDiffuse, Specular = m.ColorSpecular, Emissive = m.ColorEmissive, BackSideColorScaling = m.BackSideColorScaling };
            public static implicit operator RenderMaterial(SavedMaterial m) =>
                new RenderMaterial { ColorAmbient = m.Ambient, ColorDiffuse = m.Diffuse, ColorSpecular = m.Specular, ColorEmissive = m.Emissive, BackSideColorScaling = m.BackSideColorScaling };
        }

        #region events

        [field: NonSerialized] public event OnMeshChangedEvent OnMeshChanged;
        [field: NonSerialized] public event OnMouseDownObjectEvent OnMouseDownObject;
        [field: NonSerialized] public event OnMouseUpObjectEvent OnMouseUpObject;
        [field: NonSerialized] public event OnMouseObjectEvent OnMouseEnterObject;
        [field: NonSerialized] public event OnMouseObjectEvent OnMouseLeaveObject;
        [field: NonSerialized] public event GetContextMenuStripContentEvent GetContextMenuStripContent;
        [field: NonSerialized] public event Action<ViewerObject> OnVisibilityChanged;
        [field: NonSerialized] public event Action<ViewerObject> OnRemoveObjectFromViewer;
        /// <summary>Raised before ApplyTransformationToMesh bakes the matrix into the vertices.</summary>
        [field: NonSerialized] public event Action<ViewerObject, Matrix4> OnApplyTransformationToMesh;
        /// <summary>Raised when the placement moves the object; the second argument is the old location.</summary>
        [field: NonSerialized] public event Action<ViewerObject, Vec3> OnViewerObjectLocationChanged;

        // Raised by the viewer (Viewer.RaiseMouseDown/Up/Move, Viewer.RaiseContextMenu) for the object under the mouse.
        public void RaiseOnMouseDownObject(ViewerMouseEventArgs args) => OnMouseDownObject?.Invoke(args);
        public void RaiseOnMouseUpObject(ViewerMouseEventArgs args) => OnMouseUpObject?.Invoke(args);
        public void RaiseOnMouseEnterObject(ViewerMouseEventArgs args) => OnMouseEnterObject?.Invoke(args);
        public void RaiseOnMouseLeaveObject(ViewerMouseEventArgs args) => OnMouseLeaveObject?.Invoke(args);
        public void RaiseGetContextMenuStripContent(ToolStripItemCollection items, ObjectPartInfo picked) => GetContextMenuStripContent?.Invoke(items, picked);

        /// <summary>
        /// Sends the queued mesh-changed event (the viewer would send it before its next draw). Without a queued
        /// change nothing is sent unless force is set. A handler that asks to be called again keeps the change queued.
        /// </summary>
        public void ProcessMeshChangedEvents(bool force = false)
        {
            if (!(pendingPlacement || pendingGeometry || pendingTopology) && !force) return;
            bool placement = pendingPlacement, geometry = pendingGeometry, topology = pendingTopology, again = false;
            pendingPlacement = pendingGeometry = pendingTopology = false;
            OnMeshChanged?.Invoke(this, placement, geometry, topology, ++meshChangeIdentifier, ref again);
            if (again) { pendingPlacement |= placement; pendingGeometry |= geometry; pendingTopology |= topology; }
        }

        #endregion

        #region illumination

        public enum IlluminationAcquirationType
        {
            duringOngoingOperation,
            nMinus,
            PaintSolid,
            Marking,
            FlatIllumination,
        }

        /// <summary>
        /// Values of FlatShadingOnlyParameter. Copies of the same code write the plain number 1 where others name
        /// these, so each is 1.
        /// </summary>
        public static class FlatShadingParameter
        {
            public const int NoDepth = 1;
            public const int OnMouseDownFadeInOut = 1;
            public const int FlatShadingFlippedInsideOutFacing = 1;
        }

        /// <summary>A temporary highlight of an object while an operation runs; disposing it ends the highlight.</summary>
        public sealed class IlluminationAcquiration : IDisposable
        {
            public ViewerObject Object { get; private set; }
            public IlluminationAcquirationType Type { get; }

            internal IlluminationAcquiration(ViewerObject obj, IlluminationAcquirationType type) { Object = obj; Type = type; }

            public void Dispose()
            {
                Object?.illuminations?.Remove(this);
                Object = null;
            }
        }

        /// <summary>Starts a highlight of the given kind (only recorded; nothing is drawn).</summary>
        public IlluminationAcquiration AcquireIllumination(IlluminationAcquirationType type = IlluminationAcquirationType.duringOngoingOperation)
        {
            var a = new IlluminationAcquiration(this, type);
            (illuminations ?? (illuminations = new List<IlluminationAcquiration>())).Add(a);
            return a;
        }

        #endregion
    }
}
