/*
 * Handles the release of the left mouse button in the nesting scene and turns it into one support
 * edit. The active GUI mode, the Shift and Control keys and what lies under the cursor pick the
 * action: finish freeforming a support, snap arranged objects, create a support, modify one end of
 * a support, delete a support, or cycle its disconnect-after-milling type. Creation reads the
 * start point stored in m_CreateSupportMarkerFrom and the preview m_CreateSupportMarker, and the
 * same fields are cleared by ResetCreateSupportMarker on most exits. Support settings come from
 * the nesting parameters, and edits call NestingInvalidateWrittenStatus and ask the scene to
 * redraw.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using System.Security.Cryptography;
using DentalBaseDotNet;
using DentalConfig;
using System.Windows.Input;

namespace DentalNesting
{
	public partial class Nesting : IDisposable, INesting
	{
		/// <summary>
		/// Each early return before the HourGlassHolder block leaves m_CreateSupportMarkerFrom
		/// unchanged, because ResetCreateSupportMarker is only called further down. The mode is
		/// read into a local so that the modifier keys and the hover state can narrow it without
		/// changing the NestingGUIMode property.
		/// </summary>
		void m_scene_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (TemporaryDisableSceneMouseDownMoveAndUpEvents)
			{
				return;
			}
			if ((m_scene == null) || (MaterialBlock == null))
			{
				return;
			}
			// Only a left-button release is handled, so right or middle releases never edit
			// supports.
			if ((e == null) || (e.Button != System.Windows.Forms.MouseButtons.Left))
			{
				return;
			}

			NestingGUIMode nestingGUIModeToUse = NestingGUIMode;
			if (nestingGUIModeToUse == NestingGUIMode.NoGUIModeMode)
			{
				return;
			}
			if (nestingGUIModeToUse == NestingGUIMode.DefineHolderClampOpenAreaDefinitionOnReconstructions)
			{
				return;
			}

			// In arrange mode the release only snaps the reconstructions, and no support logic
			// runs.
			if (nestingGUIModeToUse == NestingGUIMode.ArrangeObjects)
			{
				SnapReconstructionInterativeNow();
				return;
			}

			// The freeform reference is cleared before its target is used, so a second release
			// cannot handle the same support again. This branch returns, so a release that ends
			// freeforming never also creates or modifies a support.
			if ((m_SupportThatIsCurrentlyFreeformedRef != null) && (m_SupportThatIsCurrentlyFreeformedRef.Target != null))
			{
				Support freeformedSupport = m_SupportThatIsCurrentlyFreeformedRef.Target;
				m_SupportThatIsCurrentlyFreeformedRef = null;
				if ((freeformedSupport != null) && !freeformedSupport.IsDisposedViewerObject)
				{
					freeformedSupport.FreeformDragArrowResetColor();

					bool changed = freeformedSupport.DisconnectAfterMillingSetFromNestingSettings(true, true);

					// Marking the parameters as user-defined happens only when the disconnect
					// settings actually changed the support.
					if (changed)
					{
						DisconnectParamsWhereDefinedByUserReset = false;
						freeformedSupport.DisconnectParamsWhereDefinedByUserMark();
					}
					changed |= freeformedSupport.DiameterSetFromNestingSettings();
					// The support is rebuilt when the settings changed it or when dragging set the
					// "ViewerFreeformingChangedThisSupport" mesh flag. Clearing the flag to null
					// means the next release does not rebuild it again for the same drag.
					if (changed || freeformedSupport.GetMeshData_Int("ViewerFreeformingChangedThisSupport").GetValueOrDefault(0) != 0)
					{
						freeformedSupport.DiameterMinimumAllowed = GetNestingParameterOrDefault(NestingParam.SupportDiameterMinimum);
						freeformedSupport.SetMeshData_Int("ViewerFreeformingChangedThisSupport", null);
						freeformedSupport.Update(false);
						NestingInvalidateWrittenStatus();
					}

					Scene.EnforceDrawSoon();
					return;
				}
			}


			// holderClampArea is the surface that supports may end on. When preform placement
			// needs interactive supports and no holder area exists, the material block itself
			// takes that role, and considerMaterialBlockWhenHandlingHolderClampArea records this.
			// holderClampAreaAndMaterialBlockPreview keeps the real holder area, which may be
			// null.
			ViewerObject holderClampArea = MaterialBlockSupportHolderArea;
			ViewerObject holderClampAreaAndMaterialBlockPreview = MaterialBlockSupportHolderArea;
			bool considerMaterialBlockWhenHandlingHolderClampArea = false;
			if ((PreformPlacementUsed == true) && (PreformPlacementRequiresSupportInteractive == true) && (holderClampArea == null))
			{
				considerMaterialBlockWhenHandlingHolderClampArea = true;
				holderClampArea = m_MaterialBlock;
			}

			// The using block disposes the hourglass on every return inside it as well as at the
			// end.
			using (HourGlassHolder hourGlassHolder = new DentalBaseDotNet.HourGlassHolder())
			{

				// A release that hits nothing, or hits at a NaN or infinite location, ends
				// handling with no change.
				ObjectPartInfo closestPoint = CastMouseRay(false);
				if ((closestPoint == null) || (closestPoint.LocationGlobal.isNaN_Or_Infinity))
				{
					return;
				}

				CPlane viewPlane;
				viewPlane = ((Viewer)Scene).ViewPlane;
				// A quick click on the material block or holder area is passed on to the
				// transponder collider. The collider is ray-cast with the scene mouse ray, and a
				// hit is forwarded as a mouse-up on it when it is active or may be reactivated.
				// For example, a release 300 ms after the last left mouse-down is forwarded and
				// one after 600 ms is not. Processing continues after the forward.
				if ((_TransponderCollider != null) && (closestPoint != null))
				{
					if ((closestPoint.ViewerObject is MaterialBlock) || (closestPoint.ViewerObject == holderClampArea))
					{
						TimeSpan ts = DateTime.Now - m_scene_LastMouseDownLeft;
						if (ts.TotalMilliseconds < 500)
						{
							if (_TransponderCollider.TriangleCount > 0)
							{
								if ((closestPoint.ViewerObject == null) || (closestPoint.ViewerObject != _TransponderCollider))
								{
									ObjectPartInfo opi = _TransponderCollider.findRayIntersection(Scene.MouseRay);
									if (opi != null)
									{
										if ((TransponderColliderActive) || (!_TransponderColliderActiveDisallowReactivation))
										{
											_TransponderCollider_OnMouseUpObject(new ViewerMouseEventArgs(opi));
										}
									}
								}
							}
						}
					}
				}
				// This is true only when a holder area exists and has triangles. It later gates
				// the rules that restrict where supports may connect.
				bool materialBlockHolderClampAreaExistsAndIsConsidered = ((MaterialBlockSupportHolderArea != null) && (MaterialBlockSupportHolderArea.TriangleCount > 0));

				// In the combined mode the keys choose the action. No key means create, Shift
				// means modify, Control means delete, and Shift with Control means toggle the
				// disconnect flag.
				if (nestingGUIModeToUse == NestingGUIMode.CreateModifyDeleteSupports)
				{
					bool modifyingInProgress = ((Control.ModifierKeys & Keys.Shift) != 0);
					bool deletingInProgress = ((Control.ModifierKeys & Keys.Control) != 0);
					if ((!modifyingInProgress) && (!deletingInProgress))
					{
						nestingGUIModeToUse = NestingGUIMode.CreateSupports;
					}
					else if ((modifyingInProgress) && (!deletingInProgress))
					{
						nestingGUIModeToUse = NestingGUIMode.ModifySupports;
					}
					else if ((!modifyingInProgress) && (deletingInProgress))
					{
						nestingGUIModeToUse = NestingGUIMode.DeleteSupports;
					}
					else if ((modifyingInProgress) && (deletingInProgress))
					{
						nestingGUIModeToUse = NestingGUIMode.ToggleDisconnectSupportsFlag;
					}
				}

				// This is captured before hovering can switch the mode to modify. It later keeps
				// the creation branch active and is passed to UpdateByOneSide.
				bool creatingInProgress = (nestingGUIModeToUse == NestingGUIMode.CreateSupports);

				// Starts true when creating, and is cleared only when the modify search below
				// finds a new end point along the drag direction.
				bool forceCreateSupportPlaneCombination = creatingInProgress;
				// Delete and toggle need a support under the cursor. A toggle over empty space
				// turns into a support to the top when SupportToTopDiameter is a positive number,
				// and otherwise the marker is reset. A toggle on a support connected to a
				// MaterialBlockBorderDummy deletes that support instead.
				if ((nestingGUIModeToUse == NestingGUIMode.DeleteSupports) || (nestingGUIModeToUse == NestingGUIMode.ToggleDisconnectSupportsFlag))
				{
					if (!(closestPoint.ViewerObject is Support))
					{
						if ((nestingGUIModeToUse == NestingGUIMode.ToggleDisconnectSupportsFlag) && (SupportToTopDiameter > 0) && (!double.IsNaN(SupportToTopDiameter)))
						{
							nestingGUIModeToUse = NestingGUIMode.CreateSupportToTopOrBottom;
						}
						else
						{
							ResetCreateSupportMarker();
							return;
						}
					}
					else
					{
						if (nestingGUIModeToUse == NestingGUIMode.ToggleDisconnectSupportsFlag)
						{
							Support tmpSupportToToggleActive = closestPoint.ViewerObject as Support;

							if ((tmpSupportToToggleActive.ToReconstruction is MaterialBlockBorderDummy) || (tmpSupportToToggleActive.FromReconstruction is MaterialBlockBorderDummy))
							{
								nestingGUIModeToUse = NestingGUIMode.DeleteSupports;
							}
						}
					}
				}

				// distance is the drag from the start marker to the current hit, projected into
				// the view plane. distLenXY is its length after the screen matrix. A release
				// counts as a plain click (maxSpreadXY) when there is no valid start, the screen
				// length is below 10, or the world length is below 0.2. For example, a drag of 50
				// screen units and 3 mm is a drag, and one of 6 screen units is a click.
				Vec3 distance = Vec3.Zero;
				if (m_CreateSupportMarkerFrom != null)
				{
					distance = viewPlane.projectVector(closestPoint.LocationGlobal - m_CreateSupportMarkerFrom.LocationGlobal);
				}
				double distLen = distance.Length;
				double distLenXY = m_scene.ScreenMatrix.MultDirMatrix(distance).GetLengthXY();
				bool maxSpreadXY = ((m_CreateSupportMarkerFrom == null) || (m_CreateSupportMarkerFrom.LocationGlobal.isNaN_Or_Infinity) || (distLenXY < 10)) ? true : ((distLen < 0.2) ? true : false);

				Support overSupport = null;
				overSupport = closestPoint.ViewerObject as Support;
				// This is the search radius for a support near the cursor, and also the distance
				// under which a nearby support is modified instead of a new one being refused. For
				// diameters 1.5 and 2.0 it is 3 + 2.0 = 5.0.
				double selfConnectMinDist = 3 + Math.Max(SupportDiameter, SupportDiameterBetweenStabilizerAndMaterialBlock);
				// MaxValue means that no nearby support was found.
				double distAlerady = double.MaxValue;

				// determine nearest point
				if ((m_CreateSupportMarkerFrom != null) && (m_CreateSupportMarkerFrom.ViewerObject != null) && (!(m_CreateSupportMarkerFrom.ViewerObject is Reconstruction)) && (!(m_CreateSupportMarkerFrom.ViewerObject is Support)))
				{
					ObjectPartInfo baseObjectDetected = null;
					Reconstruction neededReconstruction = null;
					// The start counts as a base when it lies on the holder area. It also counts
					// when it lies on the distance marker of the reconstruction stored in its Tag,
					// and that reconstruction is then the one to connect.
					if ((holderClampAreaAndMaterialBlockPreview != null) && (holderClampAreaAndMaterialBlockPreview == (m_CreateSupportMarkerFrom.ViewerObject)))
					{
						baseObjectDetected = m_CreateSupportMarkerFrom;
					}
					else if ((m_CreateSupportMarkerFrom.ViewerObject != null) && (m_CreateSupportMarkerFrom.Tag != null) && (m_CreateSupportMarkerFrom.Tag is Reconstruction))
					{
						Reconstruction compareToBase = m_CreateSupportMarkerFrom.Tag as Reconstruction;
						compareToBase.UpdateDistanceMarkerState(false);
						if (compareToBase.DistanceMarker == m_CreateSupportMarkerFrom.ViewerObject)
						{
							baseObjectDetected = m_CreateSupportMarkerFrom;
							neededReconstruction = m_CreateSupportMarkerFrom.Tag as Reconstruction;
						}
					}

					if (baseObjectDetected != null)
					{
						// The swap happens for a plain click, or when the current hit is not on a
						// reconstruction. A drag onto another reconstruction keeps its own end
						// point.
						if ((maxSpreadXY == true) || (closestPoint == null) || (closestPoint.ViewerObject == null) || (closestPoint.ViewerObject is MaterialBlock) || (closestPoint.ViewerObject == holderClampAreaAndMaterialBlockPreview) || (!(closestPoint.ViewerObject is Reconstruction)))
						{
							if (neededReconstruction == null)
							{
								// With no known reconstruction, the one with the nearest point to
								// the base is chosen. Each non-null result lowers minDist, which
								// is passed as the bound of the next search.
								double minDist = double.MaxValue;
								foreach (Reconstruction reconstruction in Reconstructions)
								{
									ObjectPartInfo nearestPoint = reconstruction.findNearestPoint(baseObjectDetected.LocationGlobal, minDist);
									if (nearestPoint != null)
									{
										minDist = nearestPoint.DistanceToRayOriginIfApplicable;
										neededReconstruction = reconstruction;
									}
								}
							}
							if (neededReconstruction != null)
							{
								ObjectPartInfo closestToBase = neededReconstruction.findNearestPoint(baseObjectDetected.LocationGlobal);
								if (closestToBase != null)
								{
									// The nearest point is first flattened onto the horizontal
									// plane (normal MachineAxisZ) through the base, and a
									// horizontal ray is cast toward it. The ray length is the
									// direct distance + 5 + the height difference. A base 4 away
									// and 3 lower gives 4 + 5 + 3 = 12. A hit on that ray replaces
									// the nearest point.
									Vec3 spdir = new CPlane(MachineAxisZ, baseObjectDetected.LocationGlobal).projectPoint(closestToBase.LocationGlobal);
									ObjectPartInfo closestToBaseMoreRestricted = neededReconstruction.findRayIntersection(new Ray(baseObjectDetected.LocationGlobal, spdir - baseObjectDetected.LocationGlobal), 0, closestToBase.LocationGlobal.distanceTo(baseObjectDetected.LocationGlobal) + 5 + Math.Abs(baseObjectDetected.LocationGlobal.z - closestToBase.LocationGlobal.z));
									if (closestToBaseMoreRestricted != null)
									{
										closestToBase = closestToBaseMoreRestricted;
									}

									// After the swap the release is treated as a drag. distance is
									// recomputed as the plain 3D difference of the new ends,
									// without the view-plane projection.
									maxSpreadXY = false;
									ObjectPartInfo swapWithPrevInfo = m_CreateSupportMarkerFrom;
									m_CreateSupportMarkerFrom = closestToBase;
									closestPoint = swapWithPrevInfo;

									distance = closestPoint.LocationGlobal - m_CreateSupportMarkerFrom.LocationGlobal;
								}
							}
						}
					}
				}

				// With no support directly under the cursor, the supports near the start marker,
				// or near the hit when there is no start, are searched. Empty supports and
				// supports to MaterialBlockBorderDummyTop are skipped.
				if (overSupport == null)
				{
					if (nestingGUIModeToUse != NestingGUIMode.CreateSupportToTopOrBottom)
					{
						// Searching for support close to current mouse position
						Vec3 mouseMarkerPosition = ((m_CreateSupportMarkerFrom != null) && (!m_CreateSupportMarkerFrom.LocationGlobal.isNaN_Or_Infinity)) ? m_CreateSupportMarkerFrom.LocationGlobal : closestPoint.LocationGlobal;

						distAlerady = selfConnectMinDist;
						foreach (Support supportNear in Supports)
						{
							if ((supportNear.TriangleCount == 0) || (supportNear.FromReconstruction is MaterialBlockBorderDummyTop) || (supportNear.ToReconstruction is MaterialBlockBorderDummyTop))
							{
								continue;
							}

							// Distance is measured to the support's XY bounding box, oriented
							// along its direction, and not to its axis.
							Vec3 nearestPointOnSupport = supportNear.GetBoundingBoxO_XY(supportNear.SupportDirection).GetNearestPoint(mouseMarkerPosition);

							if (closestPoint != null)
							{
								Vec3 dir = nearestPointOnSupport - (closestPoint.LocationGlobal);
								// A support more than 10 behind the hit along the view ray is
								// skipped, unless it lies within 10 of a segment from the hit
								// along the default support axis. This stops supports hidden
								// behind the surface from being picked.
								if (dir.Dot(m_scene.MouseRay.Direction) > 10)
								{
									if (new LineSegment((closestPoint.LocationGlobal), (closestPoint.LocationGlobal + supportNear.CalculateDefaultSupportAxisZ())).distanceTo(nearestPointOnSupport, true) > 10)
									{
										continue;
									}
								}
							}

							Vec3 distanceToSupport = viewPlane.projectVector(nearestPointOnSupport - (mouseMarkerPosition));
							double distAlreadyActualSupport = distanceToSupport.GetLength();
							// Only supports within 2 in the view plane qualify, and the closest
							// one wins. With candidates at 1.5 and 0.8, the one at 0.8 is chosen.
							if (distAlreadyActualSupport > 2)
							{
								continue;
							}

							if (distAlreadyActualSupport < distAlerady)
							{
								overSupport = supportNear;
								distAlerady = distAlreadyActualSupport;
							}
						}
						// If distAlerady still equals the starting radius, no support was found,
						// so it is set back to MaxValue.
						if (distAlerady == selfConnectMinDist)
						{
							distAlerady = double.MaxValue;
						}
					}
				}
				else
				{
					// Immediately when hovering over support, actualize the mouse position (snap. position) to be over center of support (to be usre user will hit the support; if he is hovering over it, it doesn't matter his mouse will be slightly outside; we are activating actions when overing not when clicking)
					distAlerady = 0;
					// When creating or modifying over a support, the end point must not lie on the
					// support itself. The start marker is used if it is not a support. Otherwise a
					// second mouse ray is cast with true, and its hit is used if it is not a
					// support.
					if ((nestingGUIModeToUse == NestingGUIMode.CreateSupports) || (nestingGUIModeToUse == NestingGUIMode.ModifySupports))
					{
						// Disposition for case when not hovering over reconstruction instead of support but from support was connected to support (recreate-case)
						if ((m_CreateSupportMarkerFrom != null) && (!(m_CreateSupportMarkerFrom.ViewerObject is Support)))
						{
							closestPoint = m_CreateSupportMarkerFrom;
						}
						else
						{
							ObjectPartInfo supportHoveringClearedPoint = CastMouseRay(true);
							if ((supportHoveringClearedPoint != null) && (!(supportHoveringClearedPoint.ViewerObject is Support)))
							{
								closestPoint = supportHoveringClearedPoint;
							}
							else
							{
								// Case when indeed hovering over support; readditional setting of point
								ObjectPartInfo nearest0 = overSupport.FromReconstruction.findNearestPoint(closestPoint.LocationGlobal);
								ObjectPartInfo nearest1 = overSupport.ToReconstruction.findNearestPoint(closestPoint.LocationGlobal);
								if ((nearest0 != null) && ((nearest1 == null) || ((nearest1.LocationGlobal).distanceTo(closestPoint.LocationGlobal) >= nearest0.LocationGlobal.distanceTo(closestPoint.LocationGlobal))))
								{
									closestPoint = nearest0;
								}
								else
								{
									if (nearest1 != null)
									{
										closestPoint = nearest1;
									}
								}
							}
						}

						nestingGUIModeToUse = NestingGUIMode.ModifySupports;
					}
				}


				// A support to the top is built from the reconstruction at the start, or under the
				// cursor. A ray is cast straight down along -MachineAxisZ from 100 above the hit
				// to find its top point. The MaterialBlockBorderDummyTop end is created once on
				// first use. This branch always resets the marker and returns.
				if (nestingGUIModeToUse == NestingGUIMode.CreateSupportToTopOrBottom)
				{
					if (this.MaterialBlock != null)
					{
						Reconstruction reconstr = ((m_CreateSupportMarkerFrom != null) && (m_CreateSupportMarkerFrom.ViewerObject is Reconstruction)) ? m_CreateSupportMarkerFrom.ViewerObject as Reconstruction : closestPoint.ViewerObject as Reconstruction;
						ObjectPartInfo topPoint = (reconstr == null) ? null : reconstr.findRayIntersection(new Ray(closestPoint.LocationGlobal + MachineAxisZ * 100, -1 * MachineAxisZ), 0, double.MaxValue);
						if (topPoint != null)
						{
							m_CreateSupportMarkerFrom = topPoint;
							if (MaterialBlockBorderDummyTop == null)
							{
								MaterialBlockBorderDummyTop = new DentalNesting.MaterialBlockBorderDummyTop(this, this.MaterialBlock);
							}
							closestPoint = new ObjectPartInfo(MaterialBlockBorderDummyTop);
							// reconstr cannot be null here, because a null reconstruction yields
							// no topPoint. Fixed or unconnectable reconstructions get no support.
							if ((reconstr is FixedReconstructions) || (reconstr.IsConnectable == false))
							{
								ResetCreateSupportMarker();
								return;
							}

							// Both end locations are the top point. The support length comes from
							// the MaterialBlockBorderDummyTop end and the code that creates the
							// support.
							CreateSupport(reconstr, topPoint.LocationGlobal, MaterialBlockBorderDummyTop, topPoint.LocationGlobal, SupportToTopDiameter, 0);
						}
					}
					ResetCreateSupportMarker();
					return;
				}

				if (nestingGUIModeToUse == NestingGUIMode.CreateSupports)
				{
					Vec3 normalDir = distance.GetNormalized();

					double stopSupplyLen;
					// When the drag starts on the hovered support, the start is moved onto the
					// plane with the view normal through the nearest point on that support's axis.
					// This puts it at the depth of the support axis.
					if ((m_CreateSupportMarkerFrom != null) && (overSupport != null) && (m_CreateSupportMarkerFrom.ViewerObject == overSupport))
					{
						ObjectPartInfo opi = new ObjectPartInfo(m_CreateSupportMarkerFrom.ViewerObject, true, new CPlane(viewPlane.Normal, new LineSegment(overSupport.FromLocationGlobal, overSupport.ToLocationGlobal).nearestPoint(m_CreateSupportMarkerFrom.LocationGlobal, true)).projectPoint(m_CreateSupportMarkerFrom.LocationGlobal), m_CreateSupportMarkerFrom.NormalGlobal, -1, -1);
						if (opi != null)
						{
							m_CreateSupportMarkerFrom = opi;
							if (m_CreateSupportMarkerFrom == closestPoint)
							{
								closestPoint = opi;
							}
						}
					}
					// For a click, or a drag with no usable direction, the direction comes from
					// the surface normal at the start. A smoothed vertex normal is used when a
					// vertex is known. It is reversed when the start is tagged with a
					// reconstruction and is not the holder area, and then flattened onto the Z
					// plane.
					if ((maxSpreadXY == true) || (normalDir.isNaN_Or_Infinity) || (normalDir.isZeroVector))
					{
						normalDir = Vec3.Zero;
						if ((m_CreateSupportMarkerFrom != null) && (m_CreateSupportMarkerFrom.ViewerObject != null) && (!(m_CreateSupportMarkerFrom.ViewerObject is Support)))
						{
							if (m_CreateSupportMarkerFrom.VertexID >= 0)
							{
								normalDir = m_CreateSupportMarkerFrom.ViewerObject.CalculateSmoothedNormal(m_CreateSupportMarkerFrom.Vertex, 50, 1.0);
							}
							else
							{
								normalDir = m_CreateSupportMarkerFrom.NormalGlobal;
							}

							if ((m_CreateSupportMarkerFrom.ViewerObject != holderClampArea) && (m_CreateSupportMarkerFrom.Tag != null) && (m_CreateSupportMarkerFrom.Tag is Reconstruction))
							{
								normalDir = -normalDir;
							}
							normalDir = CPlane.ZPlane.projectVector(normalDir);
							// A flattened normal shorter than 0.05 is treated as having no
							// horizontal direction. For example, (0.03, 0.02, 0.99) flattens to a
							// length of about 0.036 and becomes the zero vector.
							if (normalDir.Length > 0.05)
							{
								normalDir.Normalize();
							}
							else
							{
								normalDir = Vec3.Zero;
							}
						}
					}

					// The search length along the direction is the drag length plus 2, so a 7 mm
					// drag searches 9. A click searches a fixed 10. A drag here implies a valid
					// start marker.
					if (maxSpreadXY == false)
					{
						stopSupplyLen = (m_CreateSupportMarkerFrom.LocationGlobal).distanceTo(closestPoint.LocationGlobal) + 2;
					}
					else
					{
						stopSupplyLen = 10;
					}

					// pointToReconstruction is the distance marker of the relevant reconstruction,
					// and pointToReconstructionSupportAssoc is the reconstruction itself. They
					// come from the start reconstruction, unless the cursor is on a different
					// reconstruction, or else from the reconstruction under the cursor.
					Reconstruction pointToReconstruction = null;
					Reconstruction pointToReconstructionSupportAssoc = null;
					if ((m_CreateSupportMarkerFrom != null) && (m_CreateSupportMarkerFrom.ViewerObject is Reconstruction))
					{
						if ((closestPoint != null) && (closestPoint.ViewerObject != null) && (closestPoint.ViewerObject is Reconstruction) && (closestPoint.ViewerObject != m_CreateSupportMarkerFrom.ViewerObject))
						{
						}
						else
						{
							Reconstruction tmpRec0 = m_CreateSupportMarkerFrom.ViewerObject as Reconstruction;
							tmpRec0.UpdateDistanceMarkerState(false);
							pointToReconstruction = tmpRec0.DistanceMarker;
							pointToReconstructionSupportAssoc = tmpRec0;
						}
					}
					else if ((closestPoint != null) && (closestPoint.ViewerObject != null) && (closestPoint.ViewerObject is Reconstruction))
					{
						Reconstruction tmpRec1 = closestPoint.ViewerObject as Reconstruction;
						tmpRec1.UpdateDistanceMarkerState(false);
						pointToReconstruction = tmpRec1.DistanceMarker;
						pointToReconstructionSupportAssoc = tmpRec1;
					}
					// For a drag that ends on empty space, the end snaps to the holder area hit
					// along the direction. The hit is kept only when its surface normal does not
					// face along the ray, which means a dot product below 0.1.
					if ((maxSpreadXY == false) && (closestPoint.ViewerObject == null))
					{
						ObjectPartInfo closestPointByPlaneDirection = null;
						if (holderClampArea != null)
						{
							closestPointByPlaneDirection = holderClampArea.findRayIntersection(new Ray(m_CreateSupportMarkerFrom.LocationGlobal, normalDir), 0, stopSupplyLen);
							if (closestPointByPlaneDirection != null)
							{
								if ((closestPointByPlaneDirection.NormalGlobal).Dot(normalDir) < 0.1)
								{
									closestPoint = closestPointByPlaneDirection;
								}
							}
						}
						if (pointToReconstruction != null)
						{
							if ((closestPointByPlaneDirection == null) || (!considerMaterialBlockWhenHandlingHolderClampArea))
							{
								ObjectPartInfo closestPointByPlaneDirectionRec = pointToReconstruction.findRayIntersection(new Ray(m_CreateSupportMarkerFrom.LocationGlobal, normalDir), 0, stopSupplyLen);
								if (closestPointByPlaneDirectionRec != null)
								{
									if ((closestPointByPlaneDirection == null) || (closestPointByPlaneDirectionRec.DistanceToRayOriginIfApplicable < closestPointByPlaneDirection.DistanceToRayOriginIfApplicable))
									{
										closestPointByPlaneDirection = closestPointByPlaneDirectionRec;
										closestPointByPlaneDirection.Tag = pointToReconstructionSupportAssoc;
									}
								}
							}
						}
					}


					// The & evaluates both sides. The branch runs when the hit is empty or a
					// support, or when the mode is still create and the gesture began as a create.
					if ((closestPoint.ViewerObject == null) || (closestPoint.ViewerObject is Support) || (nestingGUIModeToUse == NestingGUIMode.CreateSupports & creatingInProgress))
					{
						if ((m_CreateSupportMarkerFrom == null) || (m_CreateSupportMarkerFrom.LocationGlobal.isNaN_Or_Infinity))
						{
							return;
						}

						if (nestingGUIModeToUse == NestingGUIMode.CreateSupports)
						{
							// try find clinical reconstructio

							ObjectPartInfo clinicalRecClosestPoint = null;

							// A different reconstruction under the cursor is taken as the end
							// candidate.
							if ((closestPoint != null) && (closestPoint.ViewerObject is Reconstruction))
							{
								if ((m_CreateSupportMarkerFrom == null) || (m_CreateSupportMarkerFrom.ViewerObject != closestPoint.ViewerObject))
								{
									clinicalRecClosestPoint = closestPoint;
								}
							}

							if (m_CreateSupportMarkerFrom.ViewerObject is Reconstruction)
							{
								Reconstruction rec0 = m_CreateSupportMarkerFrom.ViewerObject as Reconstruction;
								if ((normalDir.isZeroVector == false) && (normalDir.isNaN_Or_Infinity == false))
								{
									Reconstruction tmpRec1 = pointToReconstructionSupportAssoc;
									if ((tmpRec1 == null) && (m_CreateSupportMarkerFrom != null) && (m_CreateSupportMarkerFrom.ViewerObject is Reconstruction))
									{
										tmpRec1 = m_CreateSupportMarkerFrom.ViewerObject as Reconstruction;
									}


									if ((tmpRec1 != null) && (m_CreateSupportMarkerFrom.ViewerObject != null))
									{
										// With no distinct end candidate, a support between a
										// reconstruction and its stabilizer is tried. A start on
										// the stabilizer casts toward its reconstruction, and a
										// start on the reconstruction casts toward its stabilizer.
										if ((clinicalRecClosestPoint == null) || (clinicalRecClosestPoint.ViewerObject == null) || (clinicalRecClosestPoint.ViewerObject == holderClampAreaAndMaterialBlockPreview) || (clinicalRecClosestPoint.ViewerObject == tmpRec1))
										{
											Stabilizer stab = tmpRec1 as Stabilizer;
											if (stab == null)
											{
												stab = (tmpRec1.Stabilizer);
											}
											if (stab != null)
											{
												if (m_CreateSupportMarkerFrom.ViewerObject == stab)
												{
													clinicalRecClosestPoint = stab.Reconstruction.findRayIntersection(new Ray(m_CreateSupportMarkerFrom.LocationGlobal, normalDir), 0, stopSupplyLen);
												}
												else if (tmpRec1 == m_CreateSupportMarkerFrom.ViewerObject)
												{
													clinicalRecClosestPoint = stab.findRayIntersection(new Ray(m_CreateSupportMarkerFrom.LocationGlobal, normalDir), 0, stopSupplyLen);
												}
											}
										}
									}

									ViewerObject holderArea = holderClampArea;
									// An end on the start object itself is dropped, so a support
									// never connects an object to itself here.
									if ((clinicalRecClosestPoint != null) && (m_CreateSupportMarkerFrom != null) && (clinicalRecClosestPoint.ViewerObject == m_CreateSupportMarkerFrom.ViewerObject))
									{
										clinicalRecClosestPoint = null;
									}

									// Otherwise the end is the nearer of the holder area and
									// distance marker hits. The search length is then cut to the
									// distance of that hit. Any other reconstruction hit closer
									// along the direction, from 0.5 out, takes precedence. For
									// example, with a border at 6 and a limit of 10, a
									// reconstruction at 4 wins and one at 7 is out of range.
									if (clinicalRecClosestPoint == null)
									{
										if ((holderArea != null) || (pointToReconstruction != null))
										{
											ObjectPartInfo closestBorderPoint = null;
											if ((closestPoint != null) && ((closestPoint.ViewerObject is MaterialBlock) || (closestPoint.ViewerObject == holderArea) || (closestPoint.ViewerObject == pointToReconstruction)))
											{
												closestBorderPoint = closestPoint;
											}
											else
											{
												if (holderArea != null)
												{
													closestBorderPoint = holderArea.findRayIntersection(new Ray(m_CreateSupportMarkerFrom.LocationGlobal, normalDir), 0, stopSupplyLen);
												}

												if (pointToReconstruction != null)
												{
													if ((considerMaterialBlockWhenHandlingHolderClampArea == false) || (closestBorderPoint == null))
													{
														ObjectPartInfo closestBorderPointAlt = pointToReconstruction.findRayIntersection(new Ray(m_CreateSupportMarkerFrom.LocationGlobal, normalDir), 0, stopSupplyLen);
														if (closestBorderPointAlt != null)
														{
															if ((closestBorderPoint == null) || (closestBorderPointAlt.DistanceToRayOriginIfApplicable < closestBorderPoint.DistanceToRayOriginIfApplicable))
															{
																closestBorderPoint = closestBorderPointAlt;
																closestBorderPoint.Tag = pointToReconstructionSupportAssoc;
															}
														}
													}
												}
											}

											if (closestBorderPoint != null)
											{
												clinicalRecClosestPoint = closestBorderPoint;
												stopSupplyLen = Math.Min(stopSupplyLen, clinicalRecClosestPoint.DistanceToRayOriginIfApplicable);
											}

											ObjectPartInfo closestPointByPlaneDirectionRecFind = null;
											foreach (Reconstruction tmpRec0 in Reconstructions)
											{
												if (rec0 != tmpRec0)
												{
													ObjectPartInfo closestPointByPlaneDirectionRec = tmpRec0.findRayIntersection(new Ray(m_CreateSupportMarkerFrom.LocationGlobal, normalDir), 0.5, stopSupplyLen);
													if (closestPointByPlaneDirectionRec != null)
													{
														if ((closestPointByPlaneDirectionRecFind == null) || (closestPointByPlaneDirectionRecFind.DistanceToRayOriginIfApplicable > closestPointByPlaneDirectionRec.DistanceToRayOriginIfApplicable))
														{
															closestPointByPlaneDirectionRecFind = closestPointByPlaneDirectionRec;
														}
													}
												}
											}
											if (closestPointByPlaneDirectionRecFind != null)
											{
												clinicalRecClosestPoint = closestPointByPlaneDirectionRecFind;
											}
										}
									}
								}
								if (clinicalRecClosestPoint != null)
								{
									// The end object is the distance marker when either side lies
									// on it, and the holder area otherwise. Both sides are then
									// named logically, with the holder area and distance marker
									// both counting as the material block.
									ViewerObject createSupportsEndObject = ((m_CreateSupportMarkerFrom.ViewerObject == pointToReconstruction) || (clinicalRecClosestPoint.ViewerObject == pointToReconstruction)) ? pointToReconstruction : holderClampArea;
									ViewerObject clinicalReconstructionAssocObject = m_CreateSupportMarkerFrom.ViewerObject;
									if ((clinicalReconstructionAssocObject == holderClampArea) || (clinicalReconstructionAssocObject == pointToReconstruction))
									{
										clinicalReconstructionAssocObject = this.MaterialBlock;
									}
									ViewerObject clinicalReconstruction = clinicalRecClosestPoint.ViewerObject;
									if ((clinicalReconstruction == holderClampArea) || (clinicalReconstruction == pointToReconstruction))
									{
										clinicalReconstruction = this.MaterialBlock;
									}

									bool clinicalSupportedRestricted = false;

									// With a holder area present, side 0 means the start is the
									// material block and side 1 means the end is. A support is
									// restricted when neither side is the block, or when the other
									// side is not a reconstruction. It is also restricted when
									// that reconstruction already has
									// SupportsToHolderAreaMaxNumber supports, for example 3 of a
									// maximum of 3.
									if (materialBlockHolderClampAreaExistsAndIsConsidered)
									{
										int holderClampNumber = -1;
										Reconstruction rec = null;
										if (clinicalReconstructionAssocObject is MaterialBlock)
										{
											holderClampNumber = 0;
											rec = clinicalReconstruction as Reconstruction;
										}
										else if (clinicalReconstruction is MaterialBlock)
										{
											holderClampNumber = 1;
											rec = clinicalReconstructionAssocObject as Reconstruction;
										}

										if (rec == null)
										{
											clinicalSupportedRestricted = true;
										}
										else if ((holderClampNumber < 0) && (GetNestingParameterOrDefault(NestingParam.AllowSupportsOnlyToHolderArea) > 0) && (MaterialBlockSupportHolderArea != null))
										{
											clinicalSupportedRestricted = true;
										}
										else if ((GetNestingParameterOrDefault(NestingParam.SupportsToHolderAreaMaxNumber) > 0) && (GetNestingParameterOrDefault(NestingParam.SupportsToHolderAreaMaxNumber) <= rec.Supports.Count))
										{
											clinicalSupportedRestricted = true;
										}
										else if ((GetNestingParameterOrDefault(NestingParam.AllowSupportsOnlyToHolderArea) > 0) && (holderClampNumber >= 0) && (MaterialBlockSupportHolderArea != null) && (MaterialBlockSupportHolderArea.TriangleCount > 0))
										{
											if (holderClampArea != null)
											{
												if (holderClampNumber == 1)
												{
													clinicalReconstruction = MaterialBlockSupportHolderArea;
													clinicalRecClosestPoint = (MaterialBlockSupportHolderArea.findNearestPoint(clinicalRecClosestPoint.LocationGlobal));
													createSupportsEndObject = holderClampArea;
												}
												else if (holderClampNumber == 0)
												{
													clinicalReconstructionAssocObject = (MaterialBlockSupportHolderArea);
													m_CreateSupportMarkerFrom = (MaterialBlockSupportHolderArea.findNearestPoint(m_CreateSupportMarkerFrom.LocationGlobal));
													createSupportsEndObject = holderClampArea;
												}
											}
										}
									}


									// Supports between a stabilizer and the material block use
									// their own diameter. endPointMoveAlongNormalDir = 0.7 ×
									// diameter + 0.5, so a diameter of 2 gives 1.9.
									double supportDiameter = SupportDiameter;
									if (((clinicalReconstruction is Stabilizer) && (clinicalReconstructionAssocObject == MaterialBlock)) || (((clinicalReconstructionAssocObject is Stabilizer)) && (clinicalReconstruction == MaterialBlock)))
									{
										supportDiameter = SupportDiameterBetweenStabilizerAndMaterialBlock;
									}
									double endPointMoveAlongNormalDir = supportDiameter * 0.7 + 0.5;
									if (!clinicalSupportedRestricted)
									{
										// When a hovered support within that distance already
										// joins the same two objects in either order, and points
										// against the new start-to-end direction, it is modified
										// instead of a second one being created.
										if ((overSupport != null) && (distAlerady < endPointMoveAlongNormalDir) && (((overSupport.FromReconstruction == clinicalReconstructionAssocObject) && (overSupport.ToReconstruction == clinicalReconstruction)) || ((overSupport.ToReconstruction == clinicalReconstructionAssocObject) && (overSupport.FromReconstruction == clinicalReconstruction)))
											&& ((overSupport.SupportDirection).Dot(m_CreateSupportMarkerFrom.LocationGlobal - (clinicalRecClosestPoint.LocationGlobal)) <= 0))
										{
											nestingGUIModeToUse = NestingGUIMode.ModifySupports;
										}
										else
										{
											// Fixed or unconnectable reconstructions on either
											// side cancel creation entirely.
											if (((((clinicalReconstructionAssocObject as Reconstruction) != null) && ((clinicalReconstructionAssocObject is FixedReconstructions) || ((clinicalReconstructionAssocObject as Reconstruction)).IsConnectable == false)) || (((clinicalReconstruction as Reconstruction) != null) && ((clinicalReconstruction is FixedReconstructions) || ((clinicalReconstruction as Reconstruction)).IsConnectable == false))))
											{
												// should then be not supplyied
												ResetCreateSupportMarker();
												return;
											}

											double endPointMoveAlongNormalDirToCreate = 0;
											// A click extends the end by a further half diameter,
											// so a diameter of 2 gives 1.9 + 1.0 = 2.9.
											if (maxSpreadXY)
											{
												endPointMoveAlongNormalDirToCreate = endPointMoveAlongNormalDir + supportDiameter * 0.5;
											}

											try
											{
												CreateSupport(clinicalReconstructionAssocObject, m_CreateSupportMarkerFrom.LocationGlobal, clinicalReconstruction, clinicalRecClosestPoint.LocationGlobal, supportDiameter, endPointMoveAlongNormalDirToCreate, null, createSupportsEndObject, GetNestingParameterOrDefault(NestingParam.SupportDiameterMinimum));
												ResetCreateSupportMarker();
												return;
											}
											catch (SupportTooCloseException supportTooCloseException)
											{
												nestingGUIModeToUse = NestingGUIMode.ModifySupports;
												if (supportTooCloseException.Support != null)
												{
													overSupport = supportTooCloseException.Support;
												}
											}
										}
									}
									else
									{
										nestingGUIModeToUse = NestingGUIMode.ModifySupports;
									}
								}
								else
								{
									// With no end candidate, a support within selfConnectMinDist
									// is modified. Otherwise nothing is created and the marker is
									// cleared.
									if ((overSupport != null) && (distAlerady < selfConnectMinDist))
									{
										nestingGUIModeToUse = NestingGUIMode.ModifySupports;
									}
									else
									{
										// Also some clinical surface or holder clamp area should be clicked, just support and nothing should be hovered
										ResetCreateSupportMarker();
										return;
									}
								}
							}
							else if (overSupport != null)
							{
								nestingGUIModeToUse = NestingGUIMode.ModifySupports;
							}
						}

						if (overSupport != null)
						{
							// When modifying after a drag with a valid direction, the end is
							// re-aimed along the drag. The search length is max(drag + 5, support
							// length + 5) + 5, so a 3 mm drag on an 8 mm support gives 18.
							if ((maxSpreadXY == false) && (!normalDir.isZeroVector) && (!normalDir.isNaN_Or_Infinity))
							{
								if ((nestingGUIModeToUse == NestingGUIMode.ModifySupports))
								{
									double tmp = distLen + 5;
									double modSearchLen = Math.Max(tmp, (overSupport.ToLocationGlobal).distanceTo(overSupport.FromLocationGlobal) + 5) + 5;

									// The ray starts at the end of the support facing away from
									// the drag and looks for the opposite reconstruction. The
									// holder area replaces a material-block end when one exists. A
									// hit becomes the new end and disables the forced plane
									// combination.
									if ((overSupport.SupportDirection).Dot(normalDir) >= 0)
									{
										ObjectPartInfo overSupportClosest = (((overSupport.ToReconstruction is MaterialBlock) && (holderClampArea != null)) ? holderClampArea : overSupport.ToReconstruction).findRayIntersection(new Ray(overSupport.FromLocationGlobal, normalDir), 0, modSearchLen);
										if (overSupportClosest != null)
										{
											closestPoint = overSupportClosest;
											forceCreateSupportPlaneCombination = false;
										}
									}
									else
									{
										ObjectPartInfo overSupportClosest = (((overSupport.FromReconstruction is MaterialBlock) && (holderClampArea != null)) ? holderClampArea : overSupport.FromReconstruction).findRayIntersection(new Ray(overSupport.ToLocationGlobal, -normalDir), 0, modSearchLen);
										if (overSupportClosest != null)
										{
											closestPoint = overSupportClosest;
											forceCreateSupportPlaneCombination = false;
										}
									}
								}
							}
						}
					}
				}
				// A create that reaches this point uses the preview marker. The direction is the
				// horizontal component from the start to the preview end, and the end is the hit
				// object or the nearest material block found along that direction.
				if (nestingGUIModeToUse == NestingGUIMode.CreateSupports)
				{
					if ((m_CreateSupportMarker != null) && (!m_CreateSupportMarker.IsDisposedViewerObject))
					{
						if ((m_CreateSupportMarkerFrom != null) && (!m_CreateSupportMarkerFrom.LocationGlobal.isNaN_Or_Infinity) && (!(closestPoint.ViewerObject is Support)))
						{
							ObjectPartInfo std = null;
							Vec3 tmpDir = new CPlane(MachineAxisZ, 0).projectVector(m_CreateSupportMarker.End - (m_CreateSupportMarkerFrom.LocationGlobal));
							if (closestPoint.ViewerObject != null)
							{
								std = closestPoint;
							}
							else
							{
								std = FindNearestMaterialBlockForSupport(m_CreateSupportMarkerFrom, tmpDir);
							}


							if (std != null)
							{
								// The two ends must be different objects, or lie more than
								// Support.minSelfConnectDistance apart, and they must not both be
								// the material block.
								if ((std.obj != m_CreateSupportMarkerFrom.obj) || ((std.LocationGlobal).distanceTo(m_CreateSupportMarkerFrom.LocationGlobal)) > Support.minSelfConnectDistance)
								{
									if ((!(std.obj is MaterialBlock) || (!(m_CreateSupportMarkerFrom.obj is MaterialBlock))))
									{
										double supportDiameter4 = SupportDiameter;
										// A support from the material block or holder area is kept
										// level. The end is moved to the height where a ray from
										// the center of gravity of the nearest reconstruction part
										// meets the surface, or else to the start's height.
										if ((m_CreateSupportMarkerFrom != null) && ((m_CreateSupportMarkerFrom.ViewerObject is MaterialBlock) || (m_CreateSupportMarkerFrom.ViewerObject == holderClampArea)))
										{
											Reconstruction tmpRec0 = std.ViewerObject as Reconstruction;
											Reconstruction.Part? rpart = null;
											ObjectPartInfo part = null;
											if (tmpRec0 != null)
											{
												rpart = tmpRec0.GetNearestPartGlobalCS(std.LocationGlobal, false, true);
												if (rpart != null)
												{
													part = tmpRec0.findRayIntersection(new Ray(rpart.Value.centerOfGravity, tmpDir));
													if (part != null)
													{
														std = new ObjectPartInfo(std.ViewerObject, true, new CPlane(MachineAxisZ, part.LocationGlobal).projectPoint(std.LocationGlobal), tmpDir);
													}
													else
													{
														std = new ObjectPartInfo(std.ViewerObject, true, new CPlane(MachineAxisZ, m_CreateSupportMarkerFrom.LocationGlobal).projectPoint(std.LocationGlobal), tmpDir);
													}
												}
												else
												{
													std = new ObjectPartInfo(std.ViewerObject, true, new CPlane(MachineAxisZ, m_CreateSupportMarkerFrom.LocationGlobal).projectPoint(std.LocationGlobal), tmpDir);
												}
											}
											else
											{
												std = new ObjectPartInfo(std.ViewerObject, true, new CPlane(MachineAxisZ, m_CreateSupportMarkerFrom.LocationGlobal).projectPoint(std.LocationGlobal), tmpDir);
											}
										}

										if (((((m_CreateSupportMarkerFrom.ViewerObject as Reconstruction) != null) && ((m_CreateSupportMarkerFrom.ViewerObject is FixedReconstructions) || ((m_CreateSupportMarkerFrom.ViewerObject as Reconstruction)).IsConnectable == false)) || (((std.ViewerObject as Reconstruction) != null) && ((std.ViewerObject is FixedReconstructions) || ((std.ViewerObject as Reconstruction)).IsConnectable == false))))
										{
											// should then be not supplyied
											ResetCreateSupportMarker();
											return;
										}
										if ((m_CreateSupportMarkerFrom.ViewerObject is Stabilizer) && ((std.ViewerObject) == MaterialBlock) || ((std.ViewerObject is Stabilizer)) && ((m_CreateSupportMarkerFrom.ViewerObject) == MaterialBlock))
										{
											supportDiameter4 = SupportDiameterBetweenStabilizerAndMaterialBlock;
										}
										CreateSupport(m_CreateSupportMarkerFrom.ViewerObject, m_CreateSupportMarkerFrom.LocationGlobal, std.ViewerObject, std.LocationGlobal, supportDiameter4, 0, null, GetNestingParameterOrDefault(NestingParam.SupportDiameterMinimum));
									}
								}
							}
						}
					}
					// The preview is cleared after a create, whether or not a support was made.
					ResetCreateSupportMarker();
				}
				else if (nestingGUIModeToUse == NestingGUIMode.ModifySupports)
				{
					// Modify moves one end of the hovered support to the hit point. Fixed
					// connectors are left alone, and that path returns without resetting the
					// marker or redrawing.
					ObjectPartInfo red = closestPoint;
					if (red != null)
					{
						if (overSupport != null)
						{
							if (overSupport.IsFixedConnector)
							{
								return;
							}
							Support newMod = overSupport;
							// A hit on the holder area, or on an object tagged with a
							// reconstruction the support already joins, means the material block.
							// If the new object is neither end of the support, the end nearer to
							// the hit is moved instead.
							Reconstruction newReconstruction = (holderClampArea == red.ViewerObject) ? MaterialBlock : (red.ViewerObject as Reconstruction);
							if ((newReconstruction == null) && (red.Tag != null) && (red.Tag is Reconstruction) && (newMod.IsConnectedTo(red.Tag as Reconstruction)))
							{
								newReconstruction = this.MaterialBlock;
							}

							if (newReconstruction != null)
							{
								if ((newReconstruction != newMod.FromReconstruction) && (newReconstruction != newMod.ToReconstruction))
								{
									if (((newMod.FromLocationGlobal).distanceTo(red.LocationGlobal)) < ((newMod.ToLocationGlobal).distanceTo(red.LocationGlobal)))
									{
										newReconstruction = newMod.FromReconstruction;
									}
									else
									{
										newReconstruction = newMod.ToReconstruction;
									}
								}

								// The nesting settings are reapplied before the move. The support
								// is rebuilt only when UpdateByOneSide returns Ok, but the written
								// status is invalidated either way.
								newMod.DisconnectAfterMillingSetFromNestingSettings(true, true);
								newMod.DiameterSetFromNestingSettings();
								newMod.DiameterMinimumAllowed = GetNestingParameterOrDefault(NestingParam.SupportDiameterMinimum);
								if (RetVal.Ok == newMod.UpdateByOneSide(newReconstruction, red.LocationGlobal, true, forceCreateSupportPlaneCombination, creatingInProgress))
								{
									newMod.Update(false);
								}



								NestingInvalidateWrittenStatus();
							}
						}
					}
				}
				else if (nestingGUIModeToUse == NestingGUIMode.DeleteSupports)
				{
					// Fixed connectors are never removed.
					if ((overSupport != null) && (!overSupport.IsFixedConnector))
					{
						RemoveSupport(overSupport);
					}
				}
				else if (nestingGUIModeToUse == NestingGUIMode.ToggleDisconnectSupportsFlag)
				{
					if ((overSupport != null) && (!overSupport.IsFixedConnector))
					{
						if (this == sender)
						{
							return;
						}

						// When disconnecting is off or forbidden, the support is forced to No.
						// Otherwise the settings are applied first and the type then cycles: No
						// goes to the default (Middle when unset). With multiple types and a
						// Middle default, the order is No → Middle → OnReconstructionSurface → No.
						// With an OnReconstructionSurface default, that value goes to Middle and
						// anything else goes to No.
						bool changed = false;
						if (this.DisconnectAfterMillingType == DisconnectAfterMillingType.No || DisconnectAfterMillingForbidden)
						{
							if (overSupport.DisconnectAfterMillingType != DisconnectAfterMillingType.No)
							{
								overSupport.DisconnectAfterMillingType = DisconnectAfterMillingType.No;
								changed = true;
							}
						}
						else
						{
							overSupport.DisconnectAfterMillingSetFromNestingSettings(true, false);

							if (overSupport.DisconnectAfterMillingType == DisconnectAfterMillingType.No)
							{
								overSupport.DisconnectAfterMillingType = DisconnectAfterMillingDefaultCuttingModeIfEnabled ?? DisconnectAfterMillingType.Middle;
								changed = true;
							}
							else
							{
								changed = true;
								if (DisconnectAfterMillingMultiType)
								{
									if (((DisconnectAfterMillingDefaultCuttingModeIfEnabled ?? DisconnectAfterMillingType.Middle) == DisconnectAfterMillingType.Middle))
									{
										if (overSupport.DisconnectAfterMillingType == DisconnectAfterMillingType.Middle)
										{
											overSupport.DisconnectAfterMillingType = DisconnectAfterMillingType.OnReconstructionSurface;
										}
										else
										{
											overSupport.DisconnectAfterMillingType = DisconnectAfterMillingType.No;
										}
									}
									else if (((DisconnectAfterMillingDefaultCuttingModeIfEnabled ?? DisconnectAfterMillingType.Middle) == DisconnectAfterMillingType.OnReconstructionSurface))
									{
										if (overSupport.DisconnectAfterMillingType == DisconnectAfterMillingType.OnReconstructionSurface)
										{
											overSupport.DisconnectAfterMillingType = DisconnectAfterMillingType.Middle;
										}
										else
										{
											overSupport.DisconnectAfterMillingType = DisconnectAfterMillingType.No;
										}
									}
									else
									{
										overSupport.DisconnectAfterMillingType = DisconnectAfterMillingType.No;
									}
								}
								else
								{
									overSupport.DisconnectAfterMillingType = DisconnectAfterMillingType.No;
									changed = true;
								}
							}
						}
						// Both outcomes redraw. A change returns here, and no change falls through
						// to the same reset and redraw below.
						if (changed)
						{
							ResetCreateSupportMarker();
							Scene.EnforceDrawSoon();
							return;
						}
					}
				}

				// Every path that reaches the end clears the create marker and asks the scene to
				// redraw.
				ResetCreateSupportMarker();



				Scene.EnforceDrawSoon();
			}
		}
	}
}
