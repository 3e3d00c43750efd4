/*
 * Places reconstructions interactively in the nesting scene: it wires scene and object events,
 * sets up freeform dragging for 4-axis machines, and snaps a dragged reconstruction against
 * neighbours, supports and the material block. When a drag begins,
 * m_scene_OnViewerFreeformMovementBegin calls SnapReconstructionInterativeUpdateMarker. That
 * method uses SnapReconstructionInterativeEstimation to find the closest snap pair within the
 * configured distance and stores it, with an arrow, in _SnapReconstructionInterativeCurrent.
 * SnapReconstructionInterativeNow consumes that shared state: it moves the reconstruction toward
 * the target by a step-halving collision search, keeps the configured spacing, pushes it out of
 * the collision objects and clears the state in every case.
 */
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace DentalNesting
{
    #region DRATEDEX-Series.cs

    public partial class Nesting : IDisposable, INesting
    {
        /// <summary>
        /// Makes left-button freeform dragging rotate about the Z axis around a custom center
        /// point, starting from the default settings rather than the scene's current ones.
        /// </summary>
        public void SetFreeformSettingsRotate()
        {
            FreeformSettings o = FreeformSettings.GetDefaultSettings();
            o.type = FreeformType.ROTATE;
            o.Direction = Vec3.AxisZ;
            o.DirectionType = FreeformDirectionType.CustomVector;
            o.CenterPointType = FreeformCenterPointType.customPoint;
            m_scene.FreeformSettings = o;
            m_scene.FreeformButtons = ViewerMouseButtons.Left;
        }

        /// <summary>
        /// Creates the scene lazily and then (re)attaches every event handler. Each handler is
        /// removed before it is added, so repeated calls never register it twice.
        /// </summary>
        public void UpdateScene()
        {
            if (m_scene == null)
            {
                // A usable external scene takes precedence; a disposed one is treated like none
                // and dropped, so a new scene is created.
                if (_useThisExternalScene == null || _useThisExternalScene.IsDisposed)
                {
                    // Hidden or temporary nestings get the lightweight scene type and skip all
                    // menu styling and mouse wiring below.
                    if (IsTemporaryHiddenNesting)
                    {
                        m_scene = new DentalData.TemporaryOrBackgroundThreadScene();
                    }
                    else
                    {
                        m_scene = new Scene();
                    }
                    _useThisExternalScene = null;
                }
                else
                {
                    m_scene = _useThisExternalScene;
                }

                if (!IsTemporaryHiddenNesting)
                {
                    m_scene.ContextMenuToolStripRenderer = DentalHelperLib.ExoToolStripRenderer.Instance;
                }
            }

            // This block runs on every call, even when the scene already existed, so supports,
            // reconstructions and blocks added since the last call also get their handlers.
            if (!IsTemporaryHiddenNesting)
            {
                SetFreeformSettingsDefault();

                if (m_Supports != null)
                {
                    foreach (Support sup in m_Supports)
                    {
                        sup.GetContextMenuStripContent -= OnContextMenu;
                        sup.GetContextMenuStripContent += OnContextMenu;
                    }
                }
                if (m_Reconstructions != null)
                {
                    foreach (Reconstruction rec in m_Reconstructions)
                    {
                        rec.OnMeshChanged -= new OnMeshChangedEvent(rec_OnMeshChanged);
                        rec.OnMeshChanged += new OnMeshChangedEvent(rec_OnMeshChanged);
                        rec.GetContextMenuStripContent -= OnContextMenu;
                        rec.GetContextMenuStripContent += OnContextMenu;
                    }
                }
                // The plain mouse handlers are detached here and re-attached further down, so the
                // remove/add pairing still holds for them.
                m_scene.MouseUp -= new System.Windows.Forms.MouseEventHandler(m_scene_MouseUp);
                m_scene.MouseDown -= new System.Windows.Forms.MouseEventHandler(m_scene_MouseDown);
                m_scene.OnMouseDownObject -= new OnMouseDownObjectEvent(m_scene_OnMouseDownObject);
                m_scene.OnMouseUpObject -= new OnMouseUpObjectEvent(m_scene_OnMouseUpObject);
                m_scene.MouseMove -= new System.Windows.Forms.MouseEventHandler(m_scene_MouseMove);
                if (m_MaterialBlock != null)
                {
                    m_MaterialBlock.OnMouseDownObject -= new OnMouseDownObjectEvent(m_MaterialBlock_OnMouseDownObject);
                    m_MaterialBlock.OnMouseDownObject += new OnMouseDownObjectEvent(m_MaterialBlock_OnMouseDownObject);
                    m_MaterialBlock.GetContextMenuStripContent -= OnContextMenu;
                    m_MaterialBlock.GetContextMenuStripContent += OnContextMenu;
                }
                if (m_MaterialBlockSupportHolderArea != null)
                {
                    m_MaterialBlockSupportHolderArea.GetContextMenuStripContent -= OnContextMenu;
                    m_MaterialBlockSupportHolderArea.GetContextMenuStripContent += OnContextMenu;
                }
                if (_TransponderCollider != null)
                {
                    _TransponderCollider.OnMouseUpObject -= new OnMouseUpObjectEvent(_TransponderCollider_OnMouseUpObject);
                    _TransponderCollider.OnMouseUpObject += new OnMouseUpObjectEvent(_TransponderCollider_OnMouseUpObject);
                }
                m_scene.GetContextMenuStripContent -= new GetContextMenuStripContentEvent(OnContextMenuTuner);
                m_scene.GetContextMenuStripContent += new GetContextMenuStripContentEvent(OnContextMenuTuner);
                m_scene.OnContextMenuImmediatlyBeforeShow -= ToolStripHelper.OnContextMenuImmediatlyBeforeShowApplyMinimalStyling;
                m_scene.OnContextMenuImmediatlyBeforeShow += ToolStripHelper.OnContextMenuImmediatlyBeforeShowApplyMinimalStyling;
                m_scene.OnContextMenuBeforePerformLayout -= m_scene_OnCreateContextMenuTranslateAndApplySkinAndLayout;
                m_scene.OnContextMenuBeforePerformLayout += m_scene_OnCreateContextMenuTranslateAndApplySkinAndLayout;

                // Counterparts of the removals above; the two blocks must stay matched or handlers
                // pile up on each call.
                m_scene.MouseDown += new System.Windows.Forms.MouseEventHandler(m_scene_MouseDown);
                m_scene.MouseUp += new System.Windows.Forms.MouseEventHandler(m_scene_MouseUp);
                m_scene.OnMouseDownObject += new OnMouseDownObjectEvent(m_scene_OnMouseDownObject);
                m_scene.OnMouseUpObject += new OnMouseUpObjectEvent(m_scene_OnMouseUpObject);
                m_scene.MouseMove += new System.Windows.Forms.MouseEventHandler(m_scene_MouseMove);
                m_scene.OnViewerFreeformMovement -= new OnViewerFreeformMovementEventHandler(m_scene_OnViewerFreeformMovement);
                m_scene.OnViewerFreeformMovement += new OnViewerFreeformMovementEventHandler(m_scene_OnViewerFreeformMovement);
                m_scene.OnViewerFreeformMovementBegin -= new OnViewerFreeformMovementBeginEventHandler(m_scene_OnViewerFreeformMovementBegin);
                m_scene.OnViewerFreeformMovementBegin += new OnViewerFreeformMovementBeginEventHandler(m_scene_OnViewerFreeformMovementBegin);
            }
        }

        /// <summary>
        /// Translates and styles a scene context menu before layout. Setting the ref flag tells the
        /// scene that layout has already been handled, and the menu is styled at the position where
        /// it will appear.
        /// </summary>
        private void m_scene_OnCreateContextMenuTranslateAndApplySkinAndLayout(object sender, System.Windows.Forms.ContextMenuStrip contextMenu, ref System.Drawing.Point in_out_point_where_it_will_be_shown, ref bool performLayoutHasBeenDoneByAnEventHandler)
        {
            if (contextMenu == null)
            {
                return;
            }
            performLayoutHasBeenDoneByAnEventHandler = true;
            ToolStripHelper.ApplyStyleIconsAndTextTranslations(contextMenu, true, in_out_point_where_it_will_be_shown);
        }

        /// <summary>
        /// Adjusts drag behaviour at the start of a freeform move, but only when 4-axis limiting is
        /// enabled and the dragged object is a Reconstruction. Outside ArrangeObjects mode the drag
        /// is cancelled. On machines that are not 4-axis, the settings are left unchanged.
        /// </summary>
        private void m_scene_OnViewerFreeformMovementBegin(ViewerObject vobj, ref bool cancelFreeforming, ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
        {
            if (!_Limit4AxisMachineMovement)
            {
                return;
            }
            Reconstruction rec = vobj as Reconstruction;
            if (rec == null)
            {
                return;
            }
            if (NestingGUIMode != NestingGUIMode.ArrangeObjects)
            {
                cancelFreeforming = true;
                return;
            }
            if (!Is4AxisMachine)
            {
                return;
            }
            // Prepares the snap marker for this drag before the movement mode is chosen, so that
            // SnapReconstructionInterativeNow has a pending snap to use later.
            this.SnapReconstructionInterativeUpdateMarker(rec);

            FreeformSettings freefSett = rec.Scene.FreeformSettings;

            // The 4-axis rotation axis follows the machine angles: Y when angle A is smaller than
            // angle B, otherwise X.
            Vec3 dir = CurrentMachineDescriptor.MachineAngleA < CurrentMachineDescriptor.MachineAngleB ? Vec3.AxisY : Vec3.AxisX;

            // With positioning restricted to Z, a reconstruction that allows free rotation turns
            // about Z. Any other reconstruction is moved as a mesh along Z.
            if (RestrictPositioningToZ)
            {
                if (rec.FreeRotationPossibleOn4AxisMachines)
                {
                    freefSett.type = FreeformType.ROTATE4AXIS;
                    freefSett.Direction = new Vec3(0, 0, 1);
                    freefSett.DirectionType = FreeformDirectionType.CustomVector;
                    freefSett.CenterPointType = FreeformCenterPointType.customPoint;
                }
                else
                {
                    freefSett.type = FreeformType.TRIMESH;
                    freefSett.Direction = new Vec3(0, 0, 1);
                    freefSett.DirectionType = FreeformDirectionType.CustomVector;
                    freefSett.CenterPointType = FreeformCenterPointType.customPoint;
                }
            }
            else
            {
                // Holding Ctrl or Shift switches to rotation about the machine axis; without
                // either, the object moves freely in its local coordinate system.
                if ((Control.ModifierKeys & (Keys.Control | Keys.Shift)) != Keys.None)
                {
                    freefSett.type = FreeformType.ROTATE4AXIS;
                    freefSett.Direction = dir;
                    freefSett.DirectionType = FreeformDirectionType.CustomVector;
                    freefSett.CenterPointType = FreeformCenterPointType.customPoint;
                }
                else
                {
                    freefSett.type = FreeformType.TRIMESH;
                    freefSett.DirectionType = FreeformDirectionType.CoordinateSystemLocal;
                    freefSett.CenterPointType = FreeformCenterPointType.customPoint;
                }
            }
            // The modified settings are written back to the scene so the drag that is starting
            // uses them.
            rec.Scene.FreeformSettings = freefSett;
        }

        /// <summary>
        /// Returns the offset that would move vobj out of collision with the merged collision
        /// objects along the direction toward the material block, plus the block spacing. It
        /// returns zero if there is no block, no collision, or no exit found. vobj's matrix is
        /// changed only temporarily and restored before returning, so the caller applies the
        /// offset.
        /// </summary>
        private Vec3 SnapObjToMaterialInterior(ViewerObject vobj)
        {
            if (vobj == null || MaterialBlock == null)
            {
                return Vec3.Zero;
            }
            if (!GreenBody.intersect(vobj, CollisionObjectsMerged))
            {
                return Vec3.Zero;
            }
            // Search direction: from the object's location toward the material block's location.
            Vec3 collVec = (MaterialBlock.Location - vobj.Location).GetNormalized();
            Vec3 locBackUp = vobj.Location;
            Matrix4 matBk = vobj.MatrixToWorld;
            double acc = 0.02;
            double moveLength = 3;
            double moveLengthSum = 0;
            // The object's extent along the search direction bounds how far the search may go
            // before it gives up.
            vobj.BoundingBoxO.GetSpan(collVec, out double min, out double max, Vec3.Zero);
            double dCheckLength = max - min;
            int prevent = 0;
            bool isInCollisionStart = true;
            // Step-halving search. The object starts in collision. Each time the collision state
            // flips, the step reverses and halves: 3, -1.5, 0.75, -0.375 and so on. After eight
            // flips the step is about 0.0117, which is below 0.02, so the loop ends near the
            // collision boundary.
            while (Math.Abs(moveLength) > acc)
            {
                // Gives up and restores the original matrix if the summed steps reach the object's
                // span or after 200 iterations.
                if (Math.Abs(moveLengthSum) >= dCheckLength || prevent >= 200)
                {
                    vobj.MatrixToWorld = matBk;
                    return Vec3.Zero;
                }
                vobj.MatrixToWorld *= Matrix4.Translation(collVec * moveLength);

                bool isInCollisionInLoop = GreenBody.intersect(vobj, CollisionObjectsMerged);
                if (isInCollisionInLoop != isInCollisionStart)
                {
                    isInCollisionStart = !isInCollisionStart;
                    moveLength *= -0.5;
                }
                moveLengthSum += moveLength;
                prevent++;
            }
            // Adds the configured block spacing in the search direction on top of the boundary
            // position.
            vobj.MatrixToWorld *= Matrix4.Translation(collVec * DentalData.Config.ApplicationSettings.NestingSnapReconstructionSpacingToMaterialBlock);

            // The offset is read as the change in Location before the matrix is restored.
            Vec3 locnew = vobj.Location;
            vobj.MatrixToWorld = matBk;
            return locnew - locBackUp;
        }

        /// <summary>
        /// Applies the snap prepared by SnapReconstructionInterativeUpdateMarker and returns true
        /// if a move was made. Shift without Ctrl, a mode other than ArrangeObjects, or a start or
        /// target that is missing, disposed or no longer listed returns false. The finally block
        /// always disposes the pending snap, so each prepared snap is used at most once.
        /// </summary>
        private bool SnapReconstructionInterativeNow()
        {
            if (_SnapReconstructionInterativeCurrent == null)
            {
                return false;
            }
            bool holdShiftKey = (Control.ModifierKeys & Keys.Shift) != Keys.None;
            bool holdCtrlKey = (Control.ModifierKeys & Keys.Control) != Keys.None;
            if (holdShiftKey && !holdCtrlKey)
            {
                return false;
            }
            try
            {
                if (NestingGUIMode != NestingGUIMode.ArrangeObjects)
                {
                    return false;
                }
                Reconstruction presentStart = _SnapReconstructionInterativeCurrent.snapStart;
                ViewerObject presentTarget = _SnapReconstructionInterativeCurrent.snapTarget;

                if (presentStart == null || presentStart.IsDisposedViewerObject || !Reconstructions.Contains(presentStart))
                {
                    return false;
                }
                if (presentTarget == null)
                {
                    return false;
                }

                // In direct-connect mode the reconstruction's own mesh is tested; otherwise its
                // distance marker is tested. A target reconstruction is likewise replaced by its
                // distance marker when it has one.
                ViewerObject presentStartObj = _SnapReconstructionInterativeCurrent.directConnect ? presentStart : presentStart.DistanceMarker;
                if (presentTarget is Reconstruction)
                {
                    presentTarget = (presentTarget as Reconstruction).DistanceMarker ?? presentTarget;
                }

                double acc = 0.02;

                // The snap vector runs from the source point to the target point. Its length is
                // the first jump, and its normalized form is the search direction.
                Vec3 collVec = _SnapReconstructionInterativeCurrent.snapTargetPoint - _SnapReconstructionInterativeCurrent.snapSourcePoint;
                double moveLength = collVec.GetLength();
                collVec = collVec.GetNormalized();
                // Rays cast from each snap point toward the other object tell whether either point
                // already lies inside the other object. This decides the sign of the spacing and
                // the direction of the search.
                bool presentStartInsideTarget = GreenBody.startsInside(new Ray(_SnapReconstructionInterativeCurrent.snapSourcePoint, collVec), presentTarget);
                bool presentTargetInsideStart = GreenBody.startsInside(new Ray(_SnapReconstructionInterativeCurrent.snapTargetPoint, -collVec), presentStartObj);
                bool presentStartIsInCollisionObjects = GreenBody.intersect(presentStartObj, CollisionObjectsMerged);
                if (presentStart is Stabilizer && _SnapReconstructionInterativeCurrent.snapStart == presentStart)
                {//but do the check for the stabilizer reconstruction itself when stabilizer is snapping to reconstruction
                    presentStartIsInCollisionObjects = false;
                }
                // The reconstruction's stabilizer (its marker when not direct-connecting) also
                // counts for the collision check. If either one already collides with the
                // collision objects, the approach search is skipped.
                ViewerObject presentStabObj = presentStart.Stabilizer;
                if (presentStabObj != null)
                {
                    if (presentStart.Stabilizer.DistanceMarker != null && !_SnapReconstructionInterativeCurrent.directConnect)
                    {
                        presentStabObj = presentStart.Stabilizer.DistanceMarker;
                    }
                    presentStartIsInCollisionObjects |= GreenBody.intersect(presentStabObj, CollisionObjectsMerged);
                }
                // By default the spacing pulls back against the search direction: block spacing
                // when the target is the merged collision objects, otherwise the reconstruction
                // spacing. With a spacing of 0.1, the final step moves 0.1 back from contact.
                double endToCollisionSpacingCorrector = 0;
                if (presentTarget == CollisionObjectsMerged)
                {//reconstruction snaps to material block
                    endToCollisionSpacingCorrector = -DentalData.Config.ApplicationSettings.NestingSnapReconstructionSpacingToMaterialBlock;
                }
                else
                {
                    endToCollisionSpacingCorrector = -DentalData.Config.ApplicationSettings.NestingSnapReconstructionSpacing;
                }
                // When either object starts inside the other, the approach runs from inside
                // outward, so the spacing is applied forward instead of backward.
                if (presentStartInsideTarget | presentTargetInsideStart)
                {
                    endToCollisionSpacingCorrector = -endToCollisionSpacingCorrector;
                }

                bool moveInOneStepTheOtherObject = false;
                // If only the target point is inside the start object, the search runs in the
                // opposite direction.
                if (presentTargetInsideStart && !presentStartInsideTarget)
                {
                    collVec = -collVec;
                    moveInOneStepTheOtherObject = true;
                }

                if (!presentStartIsInCollisionObjects)
                {//move close to the target object
                    // First jumps the full snap distance toward the target, then refines the
                    // position from there.
                    AdjustReconstructionPositionFine(presentStart, Matrix4.Translation(collVec * moveLength));
                    moveLength = Math.Min(moveLength, 5); // do not use interactive snapping if something has changed objects in between
                    bool isinCollStart = GreenBody.intersect(presentStartObj, presentTarget);
                    // Flips the first refining step when the collision state right after the jump
                    // shows that the objects have already passed the contact point in the current
                    // direction.
                    if (isinCollStart && !moveInOneStepTheOtherObject && !(presentStartInsideTarget & presentTargetInsideStart))
                    {//necessary for objects that are too close at start
                        moveLength *= -1;
                    }
                    else if (!(isinCollStart) && (presentStartInsideTarget & presentTargetInsideStart))
                    {//necessary for objects that are too close at start
                        moveLength *= -1;
                    }
                    
                    // The search is bounded by the larger of the start's and the target's extent
                    // along the snap direction. For the merged collision objects only the start's
                    // extent is used.
                    presentStartObj.BoundingBoxO.GetSpan(collVec, out double pobjmin, out double pobjmax, Vec3.Zero);
                    double dCheckLength = pobjmax - pobjmin;
                    if (presentTarget != CollisionObjectsMerged)
                    {//this interferes with snapping to the range of the collision object - do this first and then the clearance setter (below)
                        presentTarget.BoundingBoxO.GetSpan(collVec, out pobjmin, out pobjmax, Vec3.Zero);
                        dCheckLength = Math.Max(dCheckLength, pobjmax - pobjmin);
                    }
                    double moveLengthSum = 0;
                    int prevent;
                    // Same step-halving search as in SnapObjToMaterialInterior, here on the real
                    // reconstruction: each change of the collision state against the target
                    // reverses and halves the step, until it falls below 0.02, the summed steps
                    // reach the bound, or 200 iterations pass.
                    for (prevent = 0; Math.Abs(moveLength) > acc && (Math.Abs(moveLengthSum) < dCheckLength && prevent < 200); moveLengthSum += moveLength, prevent++)
                    {
                        AdjustReconstructionPositionFine(presentStart, Matrix4.Translation(collVec * moveLength));
                        bool isinCollEnd = GreenBody.intersect(presentStartObj, presentTarget);
                        if (isinCollEnd != isinCollStart)
                        {
                            isinCollStart = !isinCollStart;
                            moveLength *= -0.5;
                        }
                    }
                    AdjustReconstructionPositionFine(presentStart, Matrix4.Translation(collVec * endToCollisionSpacingCorrector));
                }
                // Skipped only when the start is a Stabilizer that is also the dragged
                // reconstruction. In every other case, the start is then pushed out of the
                // collision objects if it ended up inside them.
                if (!(presentStart is Stabilizer) || presentStart != _SnapReconstructionInterativeCurrent.Reconstruction)
                {
                    AdjustReconstructionPositionFine(presentStart, Matrix4.Translation(SnapObjToMaterialInterior(presentStartObj)));
                }
                // The attached stabilizer is separately pushed out of the collision objects, using
                // its own test object.
                if (presentStabObj != null)
                {
                    AdjustReconstructionPositionFine(presentStart.Stabilizer, Matrix4.Translation(SnapObjToMaterialInterior(presentStabObj)));
                }
                return true;
            }
            finally
            {
                SnapReconstructionInterativeReset();
            }
        }

        /// <summary>
        /// Moves rec and its distance marker by matMove, together with one linked object, and then
        /// lets the support holder area push rec away if needed. For a Stabilizer it reads
        /// _SnapReconstructionInterativeCurrent, so it relies on a pending snap still being set.
        /// </summary>
        private void AdjustReconstructionPositionFine(Reconstruction rec, Matrix4 matMove)
        {
            if (rec != null)
            {
                Reconstruction indirectChange = null;
                Stabilizer stabInside = rec as Stabilizer;
                // A stabilizer drags its parent reconstruction along, unless that parent is the
                // snap target. A reconstruction with a stabilizer drags the stabilizer along.
                if (stabInside != null && _SnapReconstructionInterativeCurrent.snapTarget != stabInside.Reconstruction)
                {
                    indirectChange = stabInside.Reconstruction;
                }
                else if (rec.Stabilizer != null)
                {
                    indirectChange = rec.Stabilizer;
                }

                if (indirectChange != null)
                {
                    // The linked object's distance marker is moved with it, so markers stay
                    // aligned for later collision tests.
                    indirectChange.MatrixToWorld *= matMove;
                    if (indirectChange.DistanceMarker != null)
                    {
                        indirectChange.DistanceMarker.MatrixToWorld *= matMove;
                    }
                }
                rec.MatrixToWorld *= matMove;
                if (rec.DistanceMarker != null)
                {
                    rec.DistanceMarker.MatrixToWorld *= matMove;
                }
                MoveReconstructionAwayFromMaterialBlockSupportHolderAreaIfRequired(rec, false);
            }
        }

        /// <summary>
        /// Disposes the pending snap information, including its arrow object, and clears it.
        /// Calling it when nothing is pending does nothing.
        /// </summary>
        private void SnapReconstructionInterativeReset()
        {
            if (_SnapReconstructionInterativeCurrent != null)
            {
                _SnapReconstructionInterativeCurrent.Dispose();
                _SnapReconstructionInterativeCurrent = null;
            }
        }

        /// <returns>target object</returns>
        private ViewerObject SnapReconstructionInterativeUpdateMarker(Reconstruction rec)
        {
            // Any earlier marker is discarded first, so each drag start begins without a pending
            // snap.
            SnapReconstructionInterativeReset();

            // Snapping is only prepared in ArrangeObjects mode with positioning restricted to Z.
            if ((NestingGUIMode != NestingGUIMode.ArrangeObjects) || !m_RestrictPositioningToZ)
            {
                return null;
            }

            bool holdShiftKey = (Control.ModifierKeys & (Keys.Shift | Keys.LShiftKey | Keys.RShiftKey)) != Keys.None;
            bool holdCtrlKey = (Control.ModifierKeys & (Keys.Control | Keys.LControlKey | Keys.RControlKey)) != Keys.None;
            // Ctrl alone or Shift alone means no snapping. With neither key the snap uses distance
            // markers; with both it is a direct connect of the meshes themselves.
            if (holdCtrlKey && !holdShiftKey)
            {//user has used "Rotate by fixed Z"
                return null;
            }
            if (!holdCtrlKey && holdShiftKey)
            {
                return null;
            }
            bool directConnect = holdCtrlKey & holdShiftKey;


            Vec3 colSource = Vec3.NaN;
            Vec3 colTarget = Vec3.NaN;
            Matrix4 relative = Matrix4.Identity;
            ViewerObject target = null;

            Reconstruction startRec = rec;
            // The estimation may replace startRec with the dragged reconstruction's stabilizer,
            // and it may change directConnect.
            if (!SnapReconstructionInterativeEstimation(rec, ref startRec, ref target, ref colSource, ref colTarget, ref relative, ref directConnect))
            {
                return null;
            }

            // Unset or infinite snap points mean that no usable pair was found.
            if (colSource.isNaN_Or_Infinity || colTarget.isNaN_Or_Infinity)
            {
                return null;
            }

            ArrowObject eo;
            Vec3 tmpDir = colSource - colTarget;
            tmpDir = tmpDir.GetNormalized(); //normalize

            // Skips the marker when the snap direction lies close to the view direction: a dot
            // product above 0.8 means less than about 36.9 degrees between the two unit vectors.
            if (Math.Abs(tmpDir.Dot(m_scene.ViewDirection)) > 0.8)
            {//prevent visible "bouncing" when looking from z - result is also not nice when looking along y a little too
                return null;
            }
            // The arrow from source to target shows the pending snap. It is drawn unlit, is not
            // serialized, and is orange for direct connect and yellow otherwise.
            eo = new ArrowObject(m_scene, new LineSegment(colSource, colTarget));
            eo.DrawStyle3D = DrawStyle3D.Default;
            eo.SerializationDisabled = true;
            eo.IsAddedToViewer = true;
            eo.Lighting = false;
            eo.SetColorDiffuseAndSpecular(directConnect ? System.Drawing.Color.Orange : System.Drawing.Color.Yellow);

            // Everything SnapReconstructionInterativeNow needs is stored here. It is shared state
            // between the drag start and the snap.
            _SnapReconstructionInterativeCurrent = new SnapReconstructionInterativeUpdateMarkerInformation();
            _SnapReconstructionInterativeCurrent.snapTargetPoint = colTarget;
            _SnapReconstructionInterativeCurrent.snapSourcePoint = colSource;
            _SnapReconstructionInterativeCurrent.relative = relative;
            _SnapReconstructionInterativeCurrent._ArrowObject = eo;
            _SnapReconstructionInterativeCurrent.Reconstruction = rec;
            _SnapReconstructionInterativeCurrent.snapStart = startRec;
            _SnapReconstructionInterativeCurrent.directConnect = directConnect;
            _SnapReconstructionInterativeCurrent.snapTarget = target;

            return target;
        }

        /// <summary>
        /// Finds the closest snap pair near the grab point and returns true if one lies within the
        /// configured snap distance. It writes the chosen start part, target, points and
        /// direct-connect flag through the ref parameters. A distance of zero or less turns
        /// snapping off.
        /// </summary>
        private bool SnapReconstructionInterativeEstimation(Reconstruction rec, ref Reconstruction startRec, ref ViewerObject nearestRec, ref Vec3 colSource, ref Vec3 colTarget, ref Matrix4 relative, ref bool directConnect)
        {
            if (rec == null || !NestingSnapReconstructionEnabledPossibleAtAllForThisBlank)
            {
                return false;
            }
            // Starts from the caller's flag: with Ctrl+Shift held, start points are taken from the
            // mesh itself instead of the distance marker.
            bool startRecHasStabilizerSnapping = directConnect;
            double dist = DentalData.Config.ApplicationSettings.NestingSnapReconstructionDistance;
            if (dist > 0)
            {//not OFF
                if (rec.DistanceMarker == null || rec.DistanceMarker.VertexCount == 0)
                {
                    return false;
                }
                Stabilizer stabsnap = rec.Stabilizer;
                // The dragged reconstruction and its stabilizer are both candidate start parts.
                // They are also excluded as targets, so an object never snaps to itself.
                List<Reconstruction> recAndSnaps = new List<Reconstruction>();
                recAndSnaps.Add(rec); //for snapping between the reconstruction parts of the same object
                if (stabsnap != null && stabsnap.DistanceMarker != null && stabsnap.DistanceMarker.VertexCount != 0)
                {
                    recAndSnaps.Add(stabsnap); //for snapping between the reconstruction parts of the same object
                }
                // The grab point is where the mouse ray hits rec. Its local coordinates are
                // cached, so when the ray misses, the same point is rebuilt from rec's current
                // matrix and stays attached to the object while it moves.
                var foi = rec.findRayIntersection(rec.Viewer.MouseRay);
                Vec3 colNext;
                if (foi is object)
                {
                    colNext = foi.LocationGlobal;
                    lastUsedSnapEstimateClickPoint = foi.LocationLocal;
                    lastUsedSnapEstimateRec = rec;
                }
                else
                {
                    colNext = rec.MatrixToWorld * lastUsedSnapEstimateClickPoint;
                }
                // The cached point belongs to one reconstruction only; for any other
                // reconstruction nothing is estimated.
                if (lastUsedSnapEstimateRec == rec)
                {
                    double mindist = double.MaxValue;
                    List<Reconstruction> reconstructionList = Reconstructions;
                    Stabilizer stabInside = rec as Stabilizer;
                    // A stabilizer may only snap to its own reconstruction, always as a direct
                    // mesh connection.
                    if (stabInside != null && stabInside.Reconstruction != null)
                    {
                        reconstructionList = new List<Reconstruction>();
                        reconstructionList.Add(stabInside.Reconstruction);
                        startRecHasStabilizerSnapping = true;
                        directConnect = true; //whole reconstruction used at stabilizer break snapping
                    }
                    foreach (Reconstruction recstart in recAndSnaps)
                    {
                        foreach (Reconstruction rectarget in reconstructionList)
                        {
                            if (recAndSnaps.Contains(rectarget))
                            {
                                continue;
                            }
                            if (rectarget.DistanceMarker == null || rectarget.DistanceMarker.VertexCount == 0)
                            {
                                continue;
                            }

                            // For each target, the target point nearest the grab point is found
                            // first, then the start point nearest that target point.
                            var fo = rectarget.DistanceMarker.findNearestPoint(colNext);
                            if (fo != null)
                            {
                                var fs = startRecHasStabilizerSnapping ? recstart.findNearestPoint(fo.LocationGlobal) : recstart.DistanceMarker.findNearestPoint(fo.LocationGlobal);
                                // Only the horizontal part of the gap counts. For a start point at
                                // (0,0,5) and a target point at (3,4,1), the XY projection is
                                // (3,4,0), so the deviation is 5. The pair is accepted if 5 is
                                // below both the snap distance and the best deviation so far.
                                Vec3 dirgravdev = new CPlane(Vec3.AxisZ, 0).projectVector(fo.LocationGlobal - fs.LocationGlobal);
                                double deviationGravdir = dirgravdev.Length;
                                if (deviationGravdir < dist && deviationGravdir < mindist)
                                {
                                    startRec = recstart;
                                    nearestRec = rectarget;
                                    directConnect = startRecHasStabilizerSnapping;
                                    colSource = fs.LocationGlobal;
                                    // The target point is moved to the start point's height, here
                                    // (3,4,5), so the snap moves the reconstruction only
                                    // horizontally.
                                    colTarget = new CPlane(Vec3.AxisZ, colSource).projectPoint(fo.LocationGlobal);
                                    mindist = deviationGravdir;
                                    
                                }
                            }
                        }
                        if (stabInside == null)
                        {//only allow snapping to supports and material block
                            List<ViewerObject> obsnaptargets = new List<ViewerObject>();
                            // Supports, the merged collision objects and the border target become
                            // targets unless the reconstruction uses an open holder clamp area and
                            // the nesting allows that definition.
                            if (!rec.HolderClampOpenAreaDefinitionUsedInReconstruction /* purpose: open snapping inside a closed holder clamp area */ || !rec.Nesting.NestingClampHolderOpenAreaDefinitionAllowed)
                            {
                                if (m_StampOutSnappingTargets != null)
                                {
                                    obsnaptargets.AddRange(m_StampOutSnappingTargets);
                                }
                                if (CollisionObjectsMerged != null)
                                {
                                    obsnaptargets.Add(CollisionObjectsMerged);
                                }
                                if (m_SnapCollisionBorderTarget != null)
                                {
                                    obsnaptargets.Add(m_SnapCollisionBorderTarget);
                                }
                            }
                            foreach (ViewerObject ob in obsnaptargets)
                            {
                                if (ob == null || ob.VertexCount == 0)
                                {
                                    continue;
                                }
                                // The nearest point is searched within the snap distance plus 10;
                                // the horizontal-deviation test below still decides acceptance.
                                var fo = ob.findNearestPoint(colNext, dist + 10);
                                if (fo != null)
                                {
                                    var fs = recstart.DistanceMarker.findNearestPoint(fo.LocationGlobal);
                                    Vec3 dirgravdev = new CPlane(Vec3.AxisZ, 0).projectVector(fo.LocationGlobal - fs.LocationGlobal);
                                    double deviationGravdir = dirgravdev.Length;
                                    if (deviationGravdir < dist && deviationGravdir < mindist)
                                    {
                                        mindist = deviationGravdir;
                                        startRec = recstart;
                                        nearestRec = ob;
                                        // Snaps to these targets always use the start's distance
                                        // marker, so direct connect is turned off.
                                        directConnect = false;
                                        colSource = fs.LocationGlobal;
                                        colTarget = new CPlane(Vec3.AxisZ, colSource).projectPoint(fo.LocationGlobal);
                                    }
                                }
                            }
                        }
                    }

                    // mindist only drops below its initial value when some pair passed the
                    // distance test.
                    if (mindist < double.MaxValue)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }

    #endregion

    }
