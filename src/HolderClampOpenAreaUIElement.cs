/*
 * Keeps a draggable start or end marker on a reconstruction's surface and records its position in
 * that reconstruction's mesh metadata. Enabling editing subscribes to viewer freeform events. Drag
 * begin sets a pending flag, and each drag step re-projects the marker onto a plane through the
 * mouse ray's surface hit. Once a drawing pass follows the end of freeforming, the marker snaps to
 * the nearest surface point and into the allowed open area, is stored, and triggers visualization,
 * nesting and distance-marker refreshes. Static helpers reuse one element per type and
 * reconstruction in a caller-owned list and compute snapped or seeded positions.
 */
using DentalBaseDotNet;
using static DentalBaseDotNet.GreenBody;
using DentalConfig;
using DentalData;
using DentalGUIHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace DentalNesting
{
    [Serializable()]
    public class HolderClampOpenAreaUIElement : ViewerObject
    {
        /// <summary>
        /// Set to true when this element begins a drag or makes a drag step, false when another
        /// object does, and null when interactivity is switched off.
        /// </summary>
        private bool? _IWasLastFreeformObject = false;
        /// <summary>
        /// Pending state of the surface projection: true from drag begin until the final snap is
        /// stored, false after storing, and null while editing is off. Null counts as not pending
        /// everywhere it is read.
        /// </summary>
        private bool? _ProjectBackToSurfacePending;

        public HolderClampOpenAreaUIElement(Reconstruction rec, HolderClampOpenAreaUIElementType elementType, string meshMetaDataNameInReco = null)
          : base(rec.Viewer)
        {

            Reconstruction = rec;

            this.SerializationDisabled = true;

            ElementType = elementType;

            MeshMetaDataNameInReco = meshMetaDataNameInReco;
            // The display name key is the fixed prefix plus the enum name, e.g. the prefix
            // followed by StartPoint.
            this.NameShort = DentalConfig.ConfigBase.Translation["Nesting.ReconstructionHolderClampOpenAreaUIElement" + elementType];
            this.GetContextMenuStripContent += OnGetContextMenuStripContent;
        }


        public HolderClampOpenAreaUIElementType ElementType { get; set; }
        public Reconstruction Reconstruction { get; set; }
        public string MeshMetaDataNameInReco { get; set; }

        /// <summary>
        /// Remembers whether handlers are attached, so Dispose detaches them only when needed.
        /// </summary>
        private bool _SetInteractivityEventHandlers = false;
        /// <summary>
        /// Every handler is removed before it is re-added, so repeated calls with true never stack
        /// duplicate subscriptions. A disposed or disposing element is always switched off, and
        /// without a viewer only the location handler is toggled.
        /// </summary>
        public void SetInteractivityEventHandlers(bool onOff)
        {
            if (IsDisposedViewerObject || IsDisposedViewerObjectOrIsDisposalInProgress)
                onOff = false;

            if (!onOff)
            {
                _IWasLastFreeformObject = null;
            }

            var viewer = this.Viewer;
            this.OnViewerObjectLocationChanged -= onViewerObjectLocationChanged;
            if (onOff)
            {
                this.OnViewerObjectLocationChanged += onViewerObjectLocationChanged;
            }
            if (viewer != null)
            {
                viewer.OnViewerFreeformMovementBegin -= Viewer_OnViewerFreeformMovementBegin;
                if (onOff)
                {
                    viewer.OnViewerFreeformMovementBegin += Viewer_OnViewerFreeformMovementBegin;
                }
                viewer.OnViewerFreeformMovement -= Viewer_OnViewerFreeformMovement;
                if (onOff)
                {
                    viewer.OnViewerFreeformMovement += Viewer_OnViewerFreeformMovement;
                }
                viewer.OnViewerDrawingAfterFreeform -= Viewer_OnViewerDrawingAfterFreeform;
                if (onOff)
                {
                    viewer.OnViewerDrawingAfterFreeform += Viewer_OnViewerDrawingAfterFreeform;
                }
            }

            _SetInteractivityEventHandlers = onOff;
        }
        /// <summary>
        /// False once disposed or not in the viewer; otherwise follows FreeformingAllowed.
        /// </summary>
        public bool IsEditableHolderClampOpenAreaUIElement
        {
            get
            {
                if (IsDisposedViewerObject || !IsAddedToViewer)
                    return false;
                return this.FreeformingAllowed;
            }
            set
            {
                bool val = value;
                if (IsDisposedViewerObject || IsDisposedViewerObjectOrIsDisposalInProgress)
                    val = false;
                // The flush runs before FreeformingAllowed changes because
                // RepairAndStoreCurrentPositionIfPending checks editability through it. Switching
                // off first would leave the last dragged position unstored.
                if (FreeformingAllowed && (_ProjectBackToSurfacePending ?? false))
                    RepairAndStoreCurrentPositionIfPending();
                if (!val)
                {
                    _IWasLastFreeformObject = null;
                    _ProjectBackToSurfacePending = null;
                }
                SetInteractivityEventHandlers(val);
                this.FreeformingAllowed = val;
            }
        }
        /// <summary>
        /// Reacts only when this element is the moved one, is editable, and its reconstruction is
        /// alive with triangles. While freeforming is reported as ongoing, the immediate call only
        /// re-projects the marker and leaves storage for later.
        /// </summary>
        private void Viewer_OnViewerFreeformMovement(ViewerObject vobj, Matrix4 relativeMatrix, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
        {
            if (ReferenceEquals(vobj, this) && IsEditableHolderClampOpenAreaUIElement && this.Reconstruction != null && !this.Reconstruction.IsDisposedViewerObject && this.Reconstruction.TriangleCount > 0)
            {
                _IWasLastFreeformObject = true;
                _ProjectBackToSurfacePending = true;
                RepairAndStoreCurrentPositionIfPending();
            }
            else
            {
                _IWasLastFreeformObject = false;
            }
        }
        /// <summary>
        /// Marks the projection pending at drag start, so the position is stored after the drag
        /// even if no movement step qualifies.
        /// </summary>
        private void Viewer_OnViewerFreeformMovementBegin(ViewerObject vobj, ref bool cancelFreeforming, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
        {
            if (ReferenceEquals(vobj, this) && IsEditableHolderClampOpenAreaUIElement)
            {
                _IWasLastFreeformObject = true;
                _ProjectBackToSurfacePending = true;
            }
            else
            {
                _IWasLastFreeformObject = false;
            }
        }
        private void onViewerObjectLocationChanged(ViewerObject objThatChanged, Vec3 oldLocation)
        {

        }
        /// <summary>
        /// Finishes a pending projection on the first drawing pass after the viewer reports that
        /// freeforming has stopped.
        /// </summary>
        private void Viewer_OnViewerDrawingAfterFreeform(Viewer viewer, RetVal freeformRetVal)
        {
            if (_ProjectBackToSurfacePending ?? false)
            {
                if (!viewer.IsFreeformingGoingOnRightNow())
                {
                    RepairAndStoreCurrentPositionIfPending();
                }
            }
        }
        /// <summary>
        /// force skips the editability and pending checks but not the visibility or reconstruction
        /// checks. A forced call with nothing pending writes the metadata without the refresh steps
        /// below.
        /// </summary>
        public void RepairAndStoreCurrentPositionIfPending(bool force = false)
        {
            if (!IsEditableHolderClampOpenAreaUIElement && !force)
                return;

            if (!Visible)
                return;


            if (!(_ProjectBackToSurfacePending ?? false) && !force)
                return;
            string name = this.MeshMetaDataNameInReco;

            var reco = this.Reconstruction;
            // Needs a non-blank metadata name and a reconstruction that is not position-fixed, not
            // disposed and has triangles; otherwise nothing happens.
            if (!string.IsNullOrWhiteSpace(name) && reco != null && !reco.IsPositionFixed && !reco.IsDisposedViewerObject && reco.TriangleCount > 0)
            {
                Vec3 currPos = this.Location;
                if (!currPos.isNaN_Or_Infinity)
                {
                    // During a drag, the marker is projected onto a plane built from the hit's ray
                    // direction and hit location. The method then returns, so the metadata stays
                    // unwritten and the pending flag stays set.
                    if (reco.Viewer.IsFreeformingGoingOnRightNow())
                    {
                        ObjectPartInfo rayPart = reco.findRayIntersection(reco.Viewer.MouseRay); //Ignores mouse collider state
                        if (rayPart != null)
                        {
                            CPlane plane = new CPlane(rayPart.RayGlobal.Direction, rayPart.LocationGlobal);
                            var projected = plane.projectPoint(currPos);

                            // Relocates only when the distance exceeds 0.05; e.g. a marker 0.03
                            // away from the projected point keeps its location.
                            if (currPos.distanceTo(projected) > 0.05)
                            {
                                currPos = projected;
                                this.Location = projected;
                            }
                        }
                        return;
                    }

                    // After the drag, the target is the nearest surface point with no distance
                    // limit. The open-area snap replaces it when that snap yields a finite point.
                    var partInfo = reco.findNearestPoint(currPos, double.MaxValue);  //Ignores mouse collider state
                    if (partInfo != null)
                    {
                        if (!partInfo.LocationGlobal.isNaN_Or_Infinity)
                        {
                            Vec3 updatedPos = partInfo.LocationGlobal;
                            Vec3? snappedPos = SnapPointToAllowedOpenArea(reco, updatedPos);

                            if (snappedPos != null && !snappedPos.Value.isNaN_Or_Infinity)
                                updatedPos = snappedPos.Value;

                            if (currPos.distanceTo(updatedPos) > 0.05)
                            {
                                currPos = updatedPos;
                                this.Location = updatedPos;
                            }
                        }
                    }

                    // The current position is written under the element's metadata name even when
                    // it did not move.
                    reco.SetMeshData_Point(MeshMetaDataNameInReco, currPos, true);

                    // This follow-up runs once per completed drag. It refreshes the active area
                    // visualization behind an hourglass, invalidates a written nesting, schedules
                    // distance markers, clears the flag and requests a redraw.
                    if (_ProjectBackToSurfacePending ?? false)
                    {
                        if (reco.HolderClampOpenArea_VisualizeAreasIsActive)
                        {
                            using (new BackgroundHourGlassHolder())
                                reco.HolderClampOpenArea_VisualizeAreas(true);
                        }

                        if (reco.Nesting.NestingWasWritten)
                            reco.Nesting.NestingInvalidateWrittenStatus();
                        reco.UpdateDistanceMarkerStateForceUpdateSoon();
                        _ProjectBackToSurfacePending = false;
                        reco.Viewer.EnforceDrawSoon();
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when there is no reconstruction or no open-area definition; otherwise the
        /// definition decides the snapped point.
        /// </summary>
        public static Vec3? SnapPointToAllowedOpenArea(Reconstruction rec, Vec3 p)
        {
            if (rec == null)
                return null;
            var cppHolderClampOpenAreaDefinition = rec.HolderClampOpenArea_GetDefinitionUsedInReconstructionForCpp();
            if (cppHolderClampOpenAreaDefinition == null)
                return null;
            return cppHolderClampOpenAreaDefinition.SnapPointToAllowedOpenArea(rec, p);
        }

        /// <summary>
        /// Starts from the surface point nearest the seed, and returns null when there is none or
        /// that point is not finite.
        /// </summary>
        public static Vec3? GeneratePositionFromSeedPosition(Reconstruction rec, Vec3 p, Vec3 forwardDir)
        {
            var partInfo = rec.findNearestPoint(p, double.MaxValue);

            if (partInfo != null)
            {
                if (!partInfo.LocationGlobal.isNaN_Or_Infinity)
                {
                    var currPos = partInfo.LocationGlobal;

                    // The last hit along forwardDir replaces the nearest point, and a successful
                    // snap below moves it into the allowed open area.
                    var forwardCheck = rec.findRayIntersections(new Ray(currPos, forwardDir));
                    if (forwardCheck != null && forwardCheck.Count > 0)
                    {
                        currPos = forwardCheck.Last().LocationGlobal;
                    }

                    Vec3? snappedPos = SnapPointToAllowedOpenArea(rec, currPos);

                    if (snappedPos != null && !snappedPos.Value.isNaN_Or_Infinity)
                        currPos = snappedPos.Value;

                    return currPos;
                }
            }
            return null;
        }


        /// <summary>
        /// Drops null and disposed entries, then reuses the first element with the same type and
        /// reconstruction. position is used only when creating, so a reused element keeps its
        /// location. New elements get a sphere and render material from settings, and creating any
        /// type other than start or end point throws.
        /// </summary>
        public static HolderClampOpenAreaUIElement CreateOrUpdateElementInList(Reconstruction rec, HolderClampOpenAreaUIElementType elementType, Vec3 position, string meshMetaDataNameInReco, List<HolderClampOpenAreaUIElement> list)
        {
            var viewer = rec.Viewer;
            if (list == null)
                throw new ArgumentNullException("list");

            list.RemoveAll(x => x == null || x.IsDisposedViewerObject);

            var elem = list.FirstOrDefault(e => e != null && e.ElementType == elementType && e.Reconstruction == rec);

            if (elem == null)
            {
                var mat = DentalData.Config.ColorParams.GetRenderMaterial("Nesting.ReconstructionHolderClampOpenAreaUIElement" + elementType.ToString());
                elem = new HolderClampOpenAreaUIElement(rec, elementType, meshMetaDataNameInReco);
                list.Add(elem);

                if (elementType == HolderClampOpenAreaUIElementType.StartPoint || elementType == HolderClampOpenAreaUIElementType.EndPoint)
                {
                    SphereObject obj = new SphereObject(viewer, position, DentalData.Config.ApplicationSettings.NestingClampHolderOpenAreaDefinitionStartEndPointRadius, DentalData.Config.ApplicationSettings.NestingClampHolderOpenAreaDefinitionStartEndPointRadiusRelativeToView);
                    obj.ColorDiffuse = mat.ColorDiffuse;
                    elem.SetObject3D(obj);

                    elem.IsAddedToViewer = true;
                }
                else
                {
                    throw new NotImplementedException("elementType:" + elementType);
                }
                elem.RenderMaterial = mat;
            }
            else
            {
                // A reused element that had left the viewer is re-added and takes the new metadata
                // name; one still in the viewer keeps its old name.
                if (!elem.IsAddedToViewer)
                {
                    elem.IsAddedToViewer = true;
                    elem.MeshMetaDataNameInReco = meshMetaDataNameInReco;
                }
            }
            elem.Visible = true;

            return elem;
        }

        /// <summary>
        /// Detaches the viewer event handlers before base disposal, so viewer events stop reaching
        /// this element.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_SetInteractivityEventHandlers)
                SetInteractivityEventHandlers(false);

            base.Dispose(disposing);
        }

        /// <summary>
        /// False for a start point, true for an end point, and null for any other type; the context
        /// menu passes it to the reconstruction to build its entries.
        /// </summary>
        public bool? IsStartPointThenFalseOrIsEndPointThenTrue
        {
            get
            {
                if (this.ElementType == HolderClampOpenAreaUIElementType.StartPoint)
                {
                    return false;
                }
                if (this.ElementType == HolderClampOpenAreaUIElementType.EndPoint)
                {
                    return true;
                }
                return null;
            }
        }

        /// <summary>
        /// Adds the reconstruction's open-area menu entries only when the element is in the viewer,
        /// visible, and has a nonzero mouse collider value.
        /// </summary>
        public virtual void OnGetContextMenuStripContent(ToolStripItemCollection objectItem, ObjectPartInfo objPart)
        {
            var rec = this.Reconstruction;
            if (IsAddedToViewer && Visible && IsMouseCollider != 0)
            {

                var isStartPointThenFalseOrIsEndPointThenTrue = this.IsStartPointThenFalseOrIsEndPointThenTrue;
                var stripItems = rec.HolderClampOpenArea_ContextMenuCreateEntries(isStartPointThenFalseOrIsEndPointThenTrue); ;
                if (stripItems != null && stripItems.Count > 0)
                {
                    foreach (var item in stripItems)
                        objectItem.Add(item);
                }
            }
        }
    }
}
