/*
 * Sets up the nesting scene and its event wiring, and snaps reconstructions interactively in
 * arrange mode. UpdateScene creates or adopts the scene once and re-registers handlers on each
 * call. When freeform movement begins on a 4-axis machine, a freeform mode is chosen, and
 * SnapReconstructionInterativeUpdateMarker uses SnapReconstructionInterativeEstimation to find the
 * closest distance-marker or collision target near the mouse; the result and an arrow are kept in
 * _SnapReconstructionInterativeCurrent. SnapReconstructionInterativeNow later reads that shared
 * state, moves the object by bisection against the target, pulls it toward the material block with
 * SnapObjToMaterialInterior and applies each move through AdjustReconstructionPositionFine.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DentalNesting
{
    public partial class Nesting : IDisposable
    {

        /// <summary>
        /// Creates the scene only once. An absent or disposed external scene is replaced by a new
        /// one (a background-capable scene for hidden nestings); otherwise the external scene is
        /// adopted. Later calls reuse m_scene and only redo the event wiring, which hidden nestings
        /// skip entirely.
        /// </summary>
        public void UpdateScene()
        {
            if (m_scene == null)
            {
                if (_useThisExternalScene == null || _useThisExternalScene.IsDisposed)
                {
                    if (IsTemporaryHiddenNesting)
                    {
                        m_scene = new TemporaryOrBackgroundThreadScene();
                    }
                    else
                    {
                        m_scene = new DentalData.Scene();
                    }
                    _useThisExternalScene = null;
                }
                else
                {
                    m_scene = _useThisExternalScene;
                }
                if (!IsTemporaryHiddenNesting)
                {
                    m_scene.ContextMenuToolStripRenderer = DentalHelperLib.SolverenToolStripRenderer.Instance;                    // main
                }
            }

            if (!IsTemporaryHiddenNesting)
            {
                SetFreeformSettingsDefault();                                                            // main


                #region Easy assign events when object list construction is required
                // Every subscription below is removed before it is added, so repeated calls to
                // UpdateScene leave each handler registered once instead of stacking duplicates.
                if (m_Supports != null)
                {
                    foreach (Support o in m_Supports)
                    {
                        o.GetContextMenuStripContent -= OnContextMenu;                                                                       // main
                        o.GetContextMenuStripContent += OnContextMenu;                                                                       // main
                    }
                }

                if (m_Reconstructions != null)
                {
                    foreach (Reconstruction o in m_Reconstructions)
                    {
                        o.OnMeshChanged -= rec_OnMeshChanged;
                        o.OnMeshChanged += rec_OnMeshChanged;
                        o.GetContextMenuStripContent -= OnContextMenu;                                                                       // main
                        o.GetContextMenuStripContent += OnContextMenu;                                                                       // main
                    }
                }
                #endregion
                #region Define events when scene construction is required (GL-Context is initialized) (do not add more scene events further below)
                // The scene mouse handlers are only removed here. They are re-added further below,
                // after the context-menu handlers.
                m_scene.MouseUp -= m_scene_MouseUp;
                m_scene.MouseDown -= m_scene_MouseDown;
                m_scene.OnMouseDownObject -= m_scene_OnMouseDownObject;
                m_scene.OnMouseUpObject -= m_scene_OnMouseUpObject;
                m_scene.MouseMove -= m_scene_MouseMove;
                if (m_MaterialBlock != null)
                {
                    m_MaterialBlock.OnMouseDownObject -= new DentalBaseDotNet.OnMouseDownObjectEvent(m_MaterialBlock_OnMouseDownObject);
                    m_MaterialBlock.OnMouseDownObject += new DentalBaseDotNet.OnMouseDownObjectEvent(m_MaterialBlock_OnMouseDownObject);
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
                    _TransponderCollider.OnMouseUpObject -= _TransponderCollider_OnMouseUpObject;                                                        // main
                    _TransponderCollider.OnMouseUpObject += _TransponderCollider_OnMouseUpObject;                                                        // main
                }
                #endregion
                #region Define events when Scene construction is finished (do not add more scene events further below)
                m_scene.GetContextMenuStripContent -= OnContextMenuTuner;                                             // main
                m_scene.GetContextMenuStripContent += OnContextMenuTuner;                                             // main


                m_scene.OnContextMenuImmediatlyBeforeShow -= ToolStripHelper.OnContextMenuImmediatlyBeforeShowApplyMinimalStyling;
                m_scene.OnContextMenuImmediatlyBeforeShow += ToolStripHelper.OnContextMenuImmediatlyBeforeShowApplyMinimalStyling;


                #region DEMO FILTER CONTEXT MENU (translate + style)
                m_scene.OnContextMenuBeforePerformLayout -= m_scene_OnCreateContextMenuTranslateAndApplySkinAndLayout;
                m_scene.OnContextMenuBeforePerformLayout += m_scene_OnCreateContextMenuTranslateAndApplySkinAndLayout;
                #endregion

                #region Define mouse and viewer operation events when scene construction is finished (order is important!)
                // Please note: changes here should be coordinated with ToothViewer.cs
                m_scene.MouseDown += m_scene_MouseDown;                                                           // main
                m_scene.MouseUp += m_scene_MouseUp;                                                               // main
                m_scene.OnMouseDownObject += m_scene_OnMouseDownObject;
                m_scene.OnMouseUpObject += m_scene_OnMouseUpObject;
                m_scene.MouseMove += m_scene_MouseMove;                                                           // main
                // Unlike the mouse handlers, the freeform events were not removed earlier, so they
                // are removed and re-added in place here.
                m_scene.OnViewerFreeformMovement -= m_scene_OnViewerFreeformMovement;                             // main
                m_scene.OnViewerFreeformMovement += m_scene_OnViewerFreeformMovement;                             // main
                m_scene.OnViewerFreeformMovementBegin -= m_scene_OnViewerFreeformMovementBegin;                   // main
                m_scene.OnViewerFreeformMovementBegin += m_scene_OnViewerFreeformMovementBegin;                   // main
                #endregion
                #endregion

            }

        }

        // PERFORM LAYOUT (translate + style)
        private void m_scene_OnCreateContextMenuTranslateAndApplySkinAndLayout(object sender, ContextMenuStrip contextMenu, ref Point in_out_point_where_it_will_be_shown, ref bool performLayoutHasBeenDoneByAnEventHandler)
        {
            // A null menu is ignored and the layout flag is left as it was passed in.
            if (contextMenu == null)
                return;
            // Setting the ref flag reports that layout was handled here. The helper then styles
            // and translates the menu and places it at the given point.
            performLayoutHasBeenDoneByAnEventHandler = true;
            ToolStripHelper.ApplyStyleIconsAndTextTranslations(contextMenu, true, new Point?(in_out_point_where_it_will_be_shown), false);
        }

        /// <summary>
        /// Acts only when _Limit4AxisMachineMovement is set and the moved object is a
        /// Reconstruction. Outside ArrangeObjects mode the movement is cancelled. On machines that
        /// are not 4-axis the settings stay as they are. Otherwise it refreshes the snap marker and
        /// picks one of three freeform modes.
        /// </summary>
        private void m_scene_OnViewerFreeformMovementBegin(DentalBaseDotNet.ViewerObject vobj, ref bool cancelFreeforming, DentalBaseDotNet.ViewerObject vobjThatWasOriginallyMovedByMouseIfDifferent)
        {
        	// Precondition + candidate restriction
        	if (!_Limit4AxisMachineMovement)
        		return;
        	Reconstruction rec = vobj as Reconstruction;
        	if (rec == null)
        		return;
        	// The cancel comes before the 4-axis check, so reconstructions are refused freeform
        	// movement outside arrange mode on any machine.
        	if (this.NestingGUIMode != DentalNesting.NestingGUIMode.ArrangeObjects)
        	{
        		cancelFreeforming = true;
        		return;
        	}
        	if (!this.Is4AxisMachine)
        		return;
        	// do update, because freeform movement is about to use ray based final positioning
        	this.SnapReconstructionInterativeUpdateMarker(rec);
        	// get settings, and establish 4Axis mode realy all over
        	DentalBaseDotNet.FreeformSettings freeformSettings = rec.Scene.FreeformSettings;
        	// default angle free rotation mode
        	var freeAngleRota = this.CurrentMachineDescriptor.MachineAngleA < this.CurrentMachineDescriptor.MachineAngleB ? Vec3.AxisY : Vec3.AxisX;
        	// freeAngleRota is the Y axis when MachineAngleA is below MachineAngleB, otherwise X
        	// (equal angles give X); only the modifier-key branch uses it. With positioning
        	// restricted to Z, motion is always about the Z axis, as a rotation or a twist
        	// depending on whether the reconstruction allows free rotation.
        	if (this.RestrictPositioningToZ)
			{
	        	if (rec.FreeRotationPossibleOn4AxisMachines)
	        	{
			        	freeformSettings.type = DentalBaseDotNet.FreeformType.cnRotation;
			        	// Set direction into which then shift key flips
			        	freeformSettings.Direction = new Vec3(0, 0, 1);
			        	freeformSettings.DirectionType = DentalBaseDotNet.FreeformDirectionType.fdCustom_pull_rotation_direction_object_front_view;
			        	freeformSettings.CenterPointType = DentalBaseDotNet.FreeformCenterPointType.ObjectMassCenter;
	        	}
	        	else
	        	{
			        	// Without free rotation the object can only twist about Z, using the same
			        	// direction and mass-center pivot as the rotation case.
			        	freeformSettings.type = DentalBaseDotNet.FreeformType.cnTwist;
			        	freeformSettings.Direction = new Vec3(0, 0, 1);
			        	freeformSettings.DirectionType = DentalBaseDotNet.FreeformDirectionType.fdCustom_pull_rotation_direction_object_front_view;
			        	freeformSettings.CenterPointType = DentalBaseDotNet.FreeformCenterPointType.ObjectMassCenter;
	        	}
	        }
	        else if ((Control.ModifierKeys & (Keys.Shift | Keys.Control)) != 0)
	        {
	        	// When Z positioning is not restricted, holding Shift or Control switches to
	        	// rotation about the machine's free axis.
	        	freeformSettings.type = DentalBaseDotNet.FreeformType.cnRotation;
	        	// Set direction into which then shift key flips
	        	freeformSettings.Direction = freeAngleRota;
	        	freeformSettings.DirectionType = DentalBaseDotNet.FreeformDirectionType.fdCustom_pull_rotation_direction_object_front_view;
	        	freeformSettings.CenterPointType = DentalBaseDotNet.FreeformCenterPointType.ObjectMassCenter;
	        }
	        else
	        {
	
			        // With no modifier the object twists with the default direction type;
			        // Direction is not assigned here, so its existing value is kept.
			        freeformSettings.type = DentalBaseDotNet.FreeformType.cnTwist;
			        freeformSettings.DirectionType = default(DentalBaseDotNet.FreeformDirectionType);
			        freeformSettings.CenterPointType = DentalBaseDotNet.FreeformCenterPointType.ObjectMassCenter;
	        }

		        // Every branch reaches this store, so the chosen mode is on the scene before the
		        // movement starts.
		        rec.Scene.FreeformSettings = freeformSettings;

		}

		/// <summary>
		/// Computes the translation that moves vobj toward the MaterialBlock location until it no
		/// longer intersects the merged collision objects, plus the configured spacing.
		/// vobj.MatrixToWorld is restored before every return, so the caller applies the offset
		/// itself. Returns Vec3.Zero when there is no object, no block, no collision or no boundary
		/// found.
		/// </summary>
		private DentalBaseDotNet.Vec3 SnapObjToMaterialInterior(DentalBaseDotNet.ViewerObject vobj)
		{
			if (vobj == null || this.MaterialBlock == null)
				return Vec3.Zero;

			// An object already clear of the collision objects needs no correction.
			if (!GreenBody.intersect(vobj, this.CollisionObjectsMerged))
			{
				return Vec3.Zero;
			}

			ViewerObject pickCollider = (ViewerObject)this.CollisionObjectsMerged;

			// Determine search direction
			// ==========================

			var searchStep = (this.MaterialBlock.Location - vobj.Location).GetNormalized();

			var before = vobj.Location;

			// The original matrix is kept so that every exit, including the failure path, can
			// restore vobj.
			Matrix4 orig = vobj.MatrixToWorld;
			const double eps = 0.02;
			// Bisection: steps start at 3.0 along searchStep, and each change of the intersection
			// state halves and reverses the step. The loop stops once a step is no larger than
			// eps. From 3.0 this takes eight flips: 3/128 ≈ 0.023 is still above 0.02, while 3/256
			// ≈ 0.0117 is not.
			double dir = 3.0;
			double dirPos = 0;
			double bx, ex;
			// span is the object's own extent along the search direction and limits how far the
			// summed steps may go.
			vobj.BoundingBoxO.GetSpan(searchStep, out bx, out ex, Vec3.Zero);
			double span = ex - bx;
			int ct = 0;
			// Starts true because the intersect test above already found vobj colliding.
			bool lastisIn = true;
			while (Math.Abs(dir) > eps)
			{
				// Going beyond span or past 200 steps means no boundary was found, so vobj is
				// restored and no offset is returned.
				if (Math.Abs(dirPos) >= span || ct >= 200)
				{
					vobj.MatrixToWorld = orig;
					return Vec3.Zero;
				}

				vobj.MatrixToWorld *= DentalBaseDotNet.Matrix4.Translation(searchStep * dir);
				var isIn = DentalBaseDotNet.GreenBody.intersect(vobj, pickCollider);
				if (isIn != lastisIn)
				{
					lastisIn = !lastisIn;
					dir *= -0.5;
				}
				dirPos += dir;
				ct++;
			}
			// After converging on the boundary, the material-block spacing from the application
			// settings is added along the same direction. The net move is then measured and vobj
			// is put back.
			vobj.MatrixToWorld *= DentalBaseDotNet.Matrix4.Translation(searchStep * DentalData.Config.ApplicationSettings.NestingSnapReconstructionSpacingToMaterialBlock);
			var after = (vobj.Location);
			vobj.MatrixToWorld = orig;
			return after - before;
		}

		// This one can't connect to scene events, because it can be invoked from the context
		// menu.
		// Normally this is an object inner snapping (for example stamping out) or a like action.
		private bool SnapReconstructionInterativeNow()
		{
			// Reads the state built by SnapReconstructionInterativeUpdateMarker; without it there
			// is nothing to snap.
			if (_SnapReconstructionInterativeCurrent == null)
				return false;

			// Shift without Control returns before the try block, so in that case the stored
			// marker state is kept.
			bool objInnerSnap = (Control.ModifierKeys & Keys.Shift) != 0;
			bool objInnerSnapAlternative = (Control.ModifierKeys & Keys.Control) != 0;

			if (objInnerSnap && !objInnerSnapAlternative)
				return false;

			// From here on the finally block resets the snap state on every exit, so one marker
			// state yields at most one snap attempt.
			try
			{
				if (this.NestingGUIMode != DentalNesting.NestingGUIMode.ArrangeObjects)
					return false;
				Reconstruction inflateObj = _SnapReconstructionInterativeCurrent.snapStart;
				DentalBaseDotNet.ViewerObject inflateTargetObj = _SnapReconstructionInterativeCurrent.snapTarget;
				if (inflateObj == null || inflateObj.IsDisposedViewerObject || !this.Reconstructions.Contains(inflateObj) || inflateTargetObj == null)
					return false;
				// directConnect measures from the object itself, otherwise from its distance
				// marker. A Reconstruction target is likewise replaced by its marker when it has
				// one.
				DentalBaseDotNet.ViewerObject nearestRec = (_SnapReconstructionInterativeCurrent.directConnect) ? (ViewerObject)inflateObj : (ViewerObject)inflateObj.DistanceMarker;
				if (inflateTargetObj is Reconstruction)
					inflateTargetObj = (((Reconstruction)inflateTargetObj).DistanceMarker) ?? inflateTargetObj;

				const double EPS = 0.02;

				// snap warp direction
				Vec3 snapWarpDir;
				// Example: a source of (0,0,5) and a target of (3,4,5) give a distance of 5 and a
				// unit direction of (0.6,0.8,0).
				snapWarpDir = _SnapReconstructionInterativeCurrent.snapTargetPoint - _SnapReconstructionInterativeCurrent.snapSourcePoint;
				double snapWarpDist = snapWarpDir.GetLength();
				snapWarpDir = snapWarpDir.GetNormalized();
				// These two tests check whether the source point starts inside the target along
				// the warp direction and whether the target point starts inside the moved shape
				// looking back. They decide the sign of the final spacing and whether the
				// direction is reversed.
				bool startRecIsInside = DentalBaseDotNet.GreenBody.startsInside(new DentalBaseDotNet.Ray(_SnapReconstructionInterativeCurrent.snapSourcePoint, snapWarpDir), inflateTargetObj);
				bool targetRecIsInside = DentalBaseDotNet.GreenBody.startsInside(new DentalBaseDotNet.Ray(_SnapReconstructionInterativeCurrent.snapTargetPoint, -snapWarpDir), nearestRec);
				// If the moved shape, or the Stabilizer shape checked below, already intersects
				// the merged collision objects, the bisection is skipped and only the move into
				// the material block runs.
				bool intersection = DentalBaseDotNet.GreenBody.intersect(nearestRec, this.CollisionObjectsMerged);
				// For a Stabilizer start object, its own collision does not block the bisection.
				if (inflateObj is Stabilizer && object.ReferenceEquals(_SnapReconstructionInterativeCurrent.snapStart, inflateObj))
					intersection = false;
				ViewerObject nearestRecStabi = inflateObj.Stabilizer;
				if (nearestRecStabi != null)
				{
					if (inflateObj.Stabilizer.DistanceMarker != null && !_SnapReconstructionInterativeCurrent.directConnect)
						nearestRecStabi = (ViewerObject)inflateObj.Stabilizer.DistanceMarker;
					intersection |= DentalBaseDotNet.GreenBody.intersect(nearestRecStabi, this.CollisionObjectsMerged);
				}

				// Uses the material-block spacing when snapping to the merged collision objects,
				// otherwise the reconstruction spacing. The value is negative, backing off against
				// the direction, unless either point starts inside; then it pushes forward.
				double relativeWarpBackPlacementDistance = 0;
				if ((object)inflateTargetObj == (object)this.CollisionObjectsMerged)
					relativeWarpBackPlacementDistance = -DentalData.Config.ApplicationSettings.NestingSnapReconstructionSpacingToMaterialBlock;
				else
					relativeWarpBackPlacementDistance = -DentalData.Config.ApplicationSettings.NestingSnapReconstructionSpacing;
				if (startRecIsInside || targetRecIsInside)
					relativeWarpBackPlacementDistance = -relativeWarpBackPlacementDistance;

				bool overlap = false;
				bool targetRecIsInsideExclusively = (false || targetRecIsInside);
				// Only the target point being inside means the shapes overlap, so the direction is
				// reversed to search them apart.
				if (targetRecIsInsideExclusively && !startRecIsInside)
				{
					snapWarpDir = -snapWarpDir;
					overlap = true;
				}

				if (!intersection)
				{
					// First jumps the full measured distance, then refines around the contact with
					// steps of at most 5 units.
					this.AdjustReconstructionPositionFine(inflateObj, DentalBaseDotNet.Matrix4.Translation(snapWarpDir * snapWarpDist));

					snapWarpDist = Math.Min(snapWarpDist, 5.0);

					// prevention of doing whole solution right, because previous warping could have fixed collision.
					// which means no further unnecessary work must be done
					bool nearestRecOrMarkerIsIn = DentalBaseDotNet.GreenBody.intersect(nearestRec, inflateTargetObj);
					// The first refining step goes backward when the jump already made contact in
					// the plain case. It also goes backward when both points started inside and
					// the jump made no contact.
					if (nearestRecOrMarkerIsIn && !overlap && !(startRecIsInside && targetRecIsInside))
						snapWarpDist *= -1;
					else if (!nearestRecOrMarkerIsIn && (startRecIsInside && targetRecIsInside))
						snapWarpDist *= -1;

					double recBBXBegin, recBBXEnd;
					nearestRec.BoundingBoxO.GetSpan(snapWarpDir, out recBBXBegin, out recBBXEnd, Vec3.Zero);
					// The loop may travel no farther than the larger of two extents along the
					// direction: the moved shape's and, unless it is the merged collision objects,
					// the target's.
					double allowedWarpSpan = recBBXEnd - recBBXBegin;
					if ((object)inflateTargetObj != this.CollisionObjectsMerged)
					{
						inflateTargetObj.BoundingBoxO.GetSpan(snapWarpDir, out recBBXBegin, out recBBXEnd, Vec3.Zero);
						allowedWarpSpan = Math.Max(allowedWarpSpan, recBBXEnd - recBBXBegin);
					};

					double warpProcessUsedDistanceSoFar = 0;
					int ct;
					// Same bisection as in SnapObjToMaterialInterior: reverse and halve on every
					// change of contact, stopping below EPS, at the span limit or after 200 steps.
					// Example: a first step of 5 shrinks to 2.5, 1.25 and so on, ending after
					// eight flips at about 0.0195; the configured spacing is applied after the
					// loop.
					for (ct = 0; (Math.Abs(snapWarpDist) > EPS && Math.Abs(warpProcessUsedDistanceSoFar) < allowedWarpSpan && ct < 200); warpProcessUsedDistanceSoFar += snapWarpDist, ct++)
					{
						this.AdjustReconstructionPositionFine(inflateObj, DentalBaseDotNet.Matrix4.Translation(snapWarpDir * snapWarpDist));

						if (DentalBaseDotNet.GreenBody.intersect(nearestRec, inflateTargetObj) != nearestRecOrMarkerIsIn)
						{
							nearestRecOrMarkerIsIn = !nearestRecOrMarkerIsIn;
							snapWarpDist *= -0.5;
						}
					}

					// Correct position
					this.AdjustReconstructionPositionFine(inflateObj, DentalBaseDotNet.Matrix4.Translation(snapWarpDir * relativeWarpBackPlacementDistance));
				}

				// enter MaterialBlock for selected object correctly
				if (!(inflateObj is Stabilizer) || !object.ReferenceEquals(inflateObj, _SnapReconstructionInterativeCurrent.Reconstruction))
				{
					// main relation: _SnapReconstructionInterativeCurrent.snapSourcePoint
					this.AdjustReconstructionPositionFine(inflateObj, DentalBaseDotNet.Matrix4.Translation(SnapObjToMaterialInterior(nearestRec)));
				}
				// The Stabilizer is moved into the material separately, using the marker shape
				// chosen for it above.
				if (nearestRecStabi != null)
					this.AdjustReconstructionPositionFine(inflateObj.Stabilizer, DentalBaseDotNet.Matrix4.Translation(this.SnapObjToMaterialInterior(nearestRecStabi)));

				// true means a snap was applied, even when the bisection was skipped because of a
				// collision.
				return true;
			}
			finally
			{
				this.SnapReconstructionInterativeReset();
			}
		}

		/// <summary>
		/// Moves rec and its distance marker by matMove, together with one linked object. That
		/// object is the owning Reconstruction when rec is a Stabilizer not attached to the snap
		/// target, otherwise rec's own Stabilizer if it has one. It reads
		/// _SnapReconstructionInterativeCurrent whenever rec is a Stabilizer, so it must run while
		/// that state is set, as in SnapReconstructionInterativeNow before its finally block. A
		/// null rec does nothing.
		/// </summary>
		private void AdjustReconstructionPositionFine(Reconstruction rec, DentalBaseDotNet.Matrix4 matMove)
		{
			if (rec != null)
			{
				Reconstruction indirectChange = null;
				Stabilizer stab = rec as Stabilizer;
				// A Stabilizer snapping onto its own Reconstruction does not drag that
				// Reconstruction along, so the pair can close in on each other.
				if (stab != null && !Object.ReferenceEquals(_SnapReconstructionInterativeCurrent.snapTarget, stab.Reconstruction))
				{
					indirectChange = (rec as Stabilizer).Reconstruction;
				}
				else if (rec.Stabilizer != null)
				{
					indirectChange = rec.Stabilizer;
				}
				if (indirectChange != null)
				{
					indirectChange.MatrixToWorld *= matMove;
					if (indirectChange.DistanceMarker != null)
						indirectChange.DistanceMarker.MatrixToWorld *= matMove;
				}
				rec.MatrixToWorld *= matMove;
				if (rec.DistanceMarker != null)
					rec.DistanceMarker.MatrixToWorld *= matMove;
				// After each move only rec, not the linked object, goes through the
				// support-holder-area check.
				this.MoveReconstructionAwayFromMaterialBlockSupportHolderAreaIfRequired(rec, false, double.NaN);
			}
		}

		/// <summary>
		/// Disposes and forgets the stored marker state. It does nothing when no state is held, so
		/// it can run both before new state is built and in a finally block.
		/// </summary>
		private void SnapReconstructionInterativeReset()
		{
			if (_SnapReconstructionInterativeCurrent != null)
			{
				_SnapReconstructionInterativeCurrent.Dispose();
				_SnapReconstructionInterativeCurrent = null;
			}
		}

				/// <summary>
				/// Rebuilds the marker state for rec and returns the snap target, or null when no
				/// marker is made. The previous state is always cleared first. A new one is made
				/// only in arrange mode with Z-restricted positioning, with either no modifier or
				/// both Shift and Control held, and only when the estimation finds a pair; an arrow
				/// is then drawn from source to target.
				/// </summary>
				private ViewerObject SnapReconstructionInterativeUpdateMarker(Reconstruction rec)
		{
			this.SnapReconstructionInterativeReset();

			// Precondition
			if (this.NestingGUIMode != DentalNesting.NestingGUIMode.ArrangeObjects)
				return null;
			if (!this.RestrictPositioningToZ)
				return null;

			// Switch settings
			bool directConnect = ((Control.ModifierKeys & Keys.Shift) != 0);
			bool objInnerSnap = ((Control.ModifierKeys & Keys.Control) != 0);
			// Holding exactly one of Shift or Control aborts. Holding both selects the
			// direct-connect variant, and holding neither selects the marker-based one.
			if (objInnerSnap && !directConnect)
				return null;
			if (directConnect && !objInnerSnap)
				return null;
			bool objInnerSnapAlternative = directConnect && objInnerSnap;

			// Preparation
			// snap warp direction
			Vec3 snapWarpPoint = Vec3.NaN, deformMarker = Vec3.NaN;
			Matrix4 relativeSnapWarpPoint = Matrix4.Identity;
			ViewerObject nearestRec = null;
			Reconstruction startRec = rec;
			// The estimation may replace startRec with rec's Stabilizer and may change
			// objInnerSnapAlternative by ref, so the stored directConnect reflects its result.
			if (!this.SnapReconstructionInterativeEstimation(rec, ref startRec, ref nearestRec, ref deformMarker, ref snapWarpPoint, ref relativeSnapWarpPoint, ref objInnerSnapAlternative))
			{
				return null;
			}

			if (snapWarpPoint.isNaN_Or_Infinity || deformMarker.isNaN_Or_Infinity)
			{
				return null;
			}

			// Arrow rendering
			Vec3 direc;
			direc = deformMarker - snapWarpPoint;
			direc = direc.GetNormalized();
			// When the arrow direction is within about 37 degrees of the view direction (|cos|
			// above 0.8), neither the arrow nor any snap state is created.
			if (Math.Abs(direc.Dot(this.Scene.ViewDirection)) > 0.8)
			{
				return null;
			}

			var arrowObject = new DentalBaseDotNet.ArrowObject(this.Scene, new DentalBaseDotNet.LineSegment(deformMarker, snapWarpPoint));
			arrowObject.DrawStyle3D = DentalBaseDotNet.DrawStyle3D.Blended;
			arrowObject.SerializationDisabled = true;
			arrowObject.IsAddedToViewer = true;
			arrowObject.Lighting = false; // must not have lighting, else glsl-picking (color picking) fails
			// Orange marks a direct connection, yellow a marker-to-marker snap.
			arrowObject.SetColorDiffuseAndSpecular(objInnerSnapAlternative ? Color.Orange : Color.Yellow);
			// SnapReconstructionInterativeNow reads this stored state later.
			_SnapReconstructionInterativeCurrent = new SnapReconstructionInterativeUpdateMarkerInformation();
			_SnapReconstructionInterativeCurrent.snapTargetPoint = snapWarpPoint;
			_SnapReconstructionInterativeCurrent.snapSourcePoint = deformMarker;
			_SnapReconstructionInterativeCurrent.relative = relativeSnapWarpPoint;
			_SnapReconstructionInterativeCurrent._ArrowObject = arrowObject;
			_SnapReconstructionInterativeCurrent.Reconstruction = rec;
			_SnapReconstructionInterativeCurrent.snapStart = startRec;
			_SnapReconstructionInterativeCurrent.directConnect = objInnerSnapAlternative;
			_SnapReconstructionInterativeCurrent.snapTarget = nearestRec;
			return nearestRec;
		}
		// lastUsedSnapEstimateClickPoint, lastUsedSnapEstimateRec
		private bool SnapReconstructionInterativeEstimation(Reconstruction rec, ref Reconstruction startRec, ref ViewerObject nearestRec, ref Vec3 snapSourcePoint, ref Vec3 snapTargetPoint, ref Matrix4 relativeTransformation, ref bool directConnect)
		{
			// Finds the closest point pair in the XY plane between rec (or its Stabilizer) and
			// another object near the mouse, and writes it into the ref parameters. The refs are
			// written only when a pair within NestingSnapReconstructionDistance is found. It
			// returns false when snapping is off for this blank, the distance is not positive, rec
			// has no distance marker with vertices, or no pair is found.
			if ((rec == null) || !NestingSnapReconstructionEnabledPossibleAtAllForThisBlank)
				return false;
			// When target_is_marker is true, the subject's own surface is measured rather than its
			// distance marker.
			bool target_is_marker = directConnect;
			double snapDist = DentalData.Config.ApplicationSettings.NestingSnapReconstructionDistance;
			if (snapDist > 0)
			{
				if (rec.DistanceMarker == null || rec.DistanceMarker.VertexCount == 0)
					return false;
				Stabilizer stabi = rec.Stabilizer;
				List<Reconstruction> tslist = new List<Reconstruction>();
				tslist.Add(rec);
				if (stabi != null && stabi.DistanceMarker != null && stabi.DistanceMarker.VertexCount != 0)
					tslist.Add(stabi);

				Vec3 mousePoint;
				// A ray hit records the local click point for rec. A miss reuses the last recorded
				// point, moved by rec's current matrix, so the point follows the object while it
				// is dragged.
				ObjectPartInfo mousePointInfo = rec.findRayIntersection(rec.Viewer.MouseRay);
				if (mousePointInfo != null)
				{
					mousePoint = mousePointInfo.LocationGlobal;
					this.lastUsedSnapEstimateClickPoint = mousePointInfo.LocationLocal;
					this.lastUsedSnapEstimateRec = rec;
				}
				else
				{
					mousePoint = rec.MatrixToWorld * this.lastUsedSnapEstimateClickPoint;
				}
				// Without an earlier hit on this same rec there is no usable mouse point, so the
				// search stops.
				if (this.lastUsedSnapEstimateRec != rec)
				{
					return false;
				}
				double bestVal = double.MaxValue;
				List<Reconstruction> candidateList = this.Reconstructions;
				Stabilizer mainStabi = rec as Stabilizer;
				// A Stabilizer snaps only to its own Reconstruction, always measured from its own
				// surface and with directConnect set.
				if (mainStabi != null && mainStabi.Reconstruction != null)
				{
					candidateList = new List<Reconstruction>();
					candidateList.Add(mainStabi.Reconstruction);
					target_is_marker = true;
					directConnect = true;
				}
				foreach (Reconstruction subjRec in tslist)
				{
					foreach (Reconstruction candidateRec in candidateList)
					{
						// rec and its Stabilizer are never candidates themselves, and candidates
						// whose markers have no vertices are skipped.
						if (!tslist.Contains(candidateRec) && candidateRec.DistanceMarker != null && candidateRec.DistanceMarker.VertexCount != 0)
						{
							ObjectPartInfo foundTargetPoint;
							foundTargetPoint = candidateRec.DistanceMarker.findNearestPoint(mousePoint);
							if (foundTargetPoint != null)
							{
								ObjectPartInfo snapWarpPoint;
								if (target_is_marker)
									snapWarpPoint = subjRec.findNearestPoint(foundTargetPoint.LocationGlobal);
								else
									snapWarpPoint = subjRec.DistanceMarker.findNearestPoint(foundTargetPoint.LocationGlobal);

								// Only the horizontal offset counts, since projecting onto the
								// plane with normal Z drops the Z part. Example: a found point of
								// (3,4,9) and a source of (0,0,5) give (3,4,0), length 5, which is
								// accepted when snapDist is above 5. The target then becomes
								// (3,4,5), level with the source.
								Vec3 proj = new CPlane(Vec3.AxisZ, 0).projectVector(foundTargetPoint.LocationGlobal - snapWarpPoint.LocationGlobal);
								double dist = proj.Length; // distance should be measured on the plane.
								if (dist < snapDist)
								{
									if (dist < bestVal)
									{
										startRec = subjRec;
										nearestRec = candidateRec;
										directConnect = target_is_marker;
										snapSourcePoint = snapWarpPoint.LocationGlobal;
										snapTargetPoint = new CPlane(Vec3.AxisZ, snapSourcePoint).projectPoint(foundTargetPoint.LocationGlobal);
										bestVal = dist;
									}
								}
							}
						}
					}

					// A rec that is not a Stabilizer may also snap to stamp-out targets, the
					// merged collision objects and the border target, always from its distance
					// marker. These are left out when rec uses a holder-clamp open-area definition
					// that the nesting allows.
					if (mainStabi == null)
					{
						List<ViewerObject> vol = new List<ViewerObject>();
						if (!rec.HolderClampOpenAreaDefinitionUsedInReconstruction || !rec.Nesting.NestingClampHolderOpenAreaDefinitionAllowed)
						{
							if (m_StampOutSnappingTargets != null)
								vol.AddRange(m_StampOutSnappingTargets);
							if (this.CollisionObjectsMerged != null)
								vol.Add(this.CollisionObjectsMerged);
							if (m_SnapCollisionBorderTarget != null)
								vol.Add(m_SnapCollisionBorderTarget);
						}
						foreach (ViewerObject vo in vol)
						{
							if (vo != null && vo.VertexCount != 0)
							{
								ObjectPartInfo foundTargetPoint;
								foundTargetPoint = vo.findNearestPoint(mousePoint, snapDist + 10);
								if (foundTargetPoint != null)
								{
									ObjectPartInfo snapWarpPoint = subjRec.DistanceMarker.findNearestPoint(foundTargetPoint.LocationGlobal);
									Vec3 proj = new CPlane(Vec3.AxisZ, 0).projectVector(foundTargetPoint.LocationGlobal - snapWarpPoint.LocationGlobal);
									double dist = proj.Length; // distance should be measured on the plane.
									if (dist < snapDist)
									{
										if (dist < bestVal)
										{
											startRec = subjRec;
											nearestRec = vo;
											directConnect = false;
											snapSourcePoint = snapWarpPoint.LocationGlobal;
											snapTargetPoint = new CPlane(Vec3.AxisZ, snapSourcePoint).projectPoint(foundTargetPoint.LocationGlobal);
											bestVal = dist;
										}
									}
								}
							}
						}
					}
				}
				// bestVal falls below double.MaxValue only when some pair was accepted, so true
				// means the ref outputs were written.
				if (bestVal < double.MaxValue)
				{
					return true;
				}
			}
			return false;
		}
    }
}
