/*
 * Handles part of the nesting logic: switching a reconstruction's holder clamp open area on or
 * off, building supports between two picked points, and turning scene mouse presses into support
 * creation, freeform dragging or deletion. CreateSupport moves both endpoints through border
 * snapping and material block adjustment. It then builds a Support and registers it through
 * AddSupport and with each connected Reconstruction. The mouse-down handler uses CastMouseRay to
 * find the nearest hit. It keeps state across clicks in m_CreateSupportMarker,
 * m_CreateSupportMarkerFrom, their start time and a weak reference to the support being
 * freeformed, and ResetCreateSupportMarker clears all four together.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using DentalBaseDotNet;
using DentalBaseDotNet.Transactions;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalData.Data.Nesting;
using DentalGUIHelper;
using DentalHelperLib;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;

namespace DentalNesting
    {
	public partial class Nesting : IDisposable, INesting
	{
		/// <summary>
		/// Get if the nesting allows Xaxis tilt (only for some specific machine types)
		/// </summary>
		public bool Is4AxisMachine
		{
			get
			{
				// null -> no 4 axis machine
				// if rotation angle A == rotation angle B -> no 4 axis machine
				if (this.CurrentMachineDescriptor == null || this.CurrentMachineDescriptor.MachineAngleA == this.CurrentMachineDescriptor.MachineAngleB) { return false; }
				return true;
			}
		}

		/// <summary>
		/// Switches the holder clamp open area on one reconstruction and refreshes its colours,
		/// distance marker, surface mode, UI elements and, when asked, its supports. Enabling only
		/// holds if NestingClampHolderOpenAreaDefinitionAllowed is set and marking finds points in
		/// the allowed area. If the setting is not allowed, the call falls through to the disable
		/// branch. If marking finds nothing, the method calls itself to disable. Either way it
		/// returns false. A null reconstruction returns false with no side effects.
		/// </summary>
		public bool SetHolderClampOpenAreaDefinitionUsedInReconstruction(Reconstruction rec, bool enable, bool interactivityMode, bool? updateSupports, bool askUser = false)
		{
			// return value
			//   This function returns true if the clamp open area was enabled for the reconstruction false if not (either because user disabled it or does not have been possible)

			if (rec == null) { return false; }
			using (new HourGlassHolder()) // show hour glass for short actions
			{
				// A null updateSupports follows interactivityMode, so interactive calls rebuild
				// supports and non-interactive calls leave them unless told otherwise.
				bool updateSupports_value = updateSupports ?? interactivityMode;
				// Questions are asked only for a real state change: enabling a reconstruction that
				// does not use the area yet, or disabling one that does.
				if (askUser && this.NestingClampHolderOpenAreaDefinitionAllowed)
				{
					if( enable==true && rec.HolderClampOpenAreaDefinitionUsedInReconstruction==false)
					{
						if (ApplicationSettings.NestingClampHolderOpenAreaDefinitionAskUserToEnable)
						{
							int retVal = MultiMessageBox.Show("Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.EnableQuestion.Title", "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.EnableQuestion",
								null, MessageBoxImage.Question, "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.EnableQuestion.Yes", "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.EnableQuestion.No" );
							// Only the first button (index 0, Yes) lets the change go on; No, or a
							// negative result, returns false with the reconstruction untouched.
							if( retVal<0 || retVal>=1) { return false; }
						}
					}
					else if (enable == false && rec.HolderClampOpenAreaDefinitionUsedInReconstruction == true && ApplicationSettings.NestingClampHolderOpenAreaDefinitionAskUserToDisable)
					{
						int retVal = MultiMessageBox.Show("Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.DisableQuestion.Title", "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.DisableQuestion",
							null, MessageBoxImage.Question, "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.DisableQuestion.Yes", "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.DisableQuestion.No" );
						// Same rule as the enable question: anything other than index 0 cancels.
						if( retVal<0 || retVal>=1) { return false; }
					}
				}
				if( enable==true && this.NestingClampHolderOpenAreaDefinitionAllowed)
				{
					// The flag is set before marking; if marking finds nothing, the recursive
					// disable call below clears it again.
					rec.HolderClampOpenAreaDefinitionUsedInReconstruction = true;

					// The Key of the returned pair is read as the number of marked mesh points, so
					// zero or less means no vertex lies inside the allowed open area.
					var marking = rec.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea(true);
					if (marking.Key<=0) // no points have been marked
					{
						// show notification that clamp open area definition is disabled with notification 
						if( interactivityMode)
						{
							SolverenNotification.Show("Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.DisabledNotificationBecauseNotPossible", "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.DisabledNotificationBecauseNotPossible.Title", MessageBoxImage.Error, true);
						}

						// call this function again to disable the clamp open area definition in this reconstruction
						this.SetHolderClampOpenAreaDefinitionUsedInReconstruction(rec,false,false,false,false);
						return false;
					}

					// The written status is invalidated first, then colours, distance marker and
					// surface mode are refreshed, in the same order as the disable branch.
					NestingInvalidateWrittenStatus(true);
					rec.UpdateNestingColors();
					rec.UpdateDistanceMarkerState(true);
					rec.UpdateSurfaceVisualizationModeIfNeeded(true);

					rec.HolderClampOpenArea_ShowUIElements();

					// Supports are deleted and rebuilt only when the reconstruction already has
					// some, so enabling never adds supports to an unsupported part.
					if (rec.Supports != null && rec.Supports.Count > 0 && updateSupports_value)
					{
						rec.DeleteSupports();
						this.CreateSupports(rec);
					}
					if (interactivityMode)
					{
						SolverenNotification.Show("Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.EnabledNotification", "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.EnabledNotification.Title", MessageBoxImage.Information, true);
					}
					// Non-interactive calls skip the immediate redraw.
					if (interactivityMode) { rec.Viewer.EnforceDrawNow(); }
					return true;
				}
				else
				{
					// Reached when disabling, and also when enabling is requested but the nesting
					// does not allow the area; both cases return false.
					rec.HolderClampOpenAreaDefinitionUsedInReconstruction = false;

					rec.HolderClampOpenArea_HideUIElements();

					NestingInvalidateWrittenStatus(true);
                    rec.UpdateNestingColors();
                    rec.UpdateDistanceMarkerState(true);
                    rec.UpdateSurfaceVisualizationModeIfNeeded(true);

					// Supports are rebuilt through CreateSupports only when some exist and
					// updateSupports_value is true.
					if (rec.Supports != null && rec.Supports.Count > 0 && updateSupports_value)
					{
						this.CreateSupports(rec);
					}
					if (interactivityMode)
					{
						SolverenNotification.Show("Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.DisabledNotification", "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.DisabledNotification.Title", MessageBoxImage.Information, true);
					}
					if (interactivityMode) { rec.Viewer.EnforceDrawNow(); }
					return false;
				}
			}
		}

		/// <summary>
		/// Support object with tool diameter (normal) and material attached where correct to free surfaces or borders
		/// If allowSmallerDiameterMinimum is defined it allows use a reduced diameter of the normal diameter if it is necessary to connect a support to an free surface/border
		/// In this case the result maybe have a smaller diameter compared to the 'diameter' parameter. 
		/// </summary>
		/// <param name="fromobj"></param>
		/// <param name="_fromLocationGlobal"></param>
		/// <param name="toObj"></param>
		/// <param name="_toLocationGlobal"></param>
		/// <param name="diameter"></param>
		/// <param name="autoFixHeightMaxDistance"></param>
		/// <param name="copyThisMeshInsteadOfUpdate"></param>
		/// <param name="allowSmallerDiameterMinimum"></param>
		/// <returns></returns>
		public Support CreateSupport(ViewerObject fromobj, Vec3 _fromLocationGlobal, ViewerObject toObj, Vec3 _toLocationGlobal, double diameter, double autoFixHeightMaxDistance, ViewerObject copyThisMeshInsteadOfUpdate, double? allowSmallerDiameterMinimum)
		{
			// Delegates to the full overload with no material block collider.
			return CreateSupport(fromobj, _fromLocationGlobal, toObj, _toLocationGlobal, diameter, autoFixHeightMaxDistance, copyThisMeshInsteadOfUpdate, null, allowSmallerDiameterMinimum);
		}

		/// <summary>
		/// Support object with tool diameter (normal) and material attached where correct to free surfaces or borders
		/// If allowSmallerDiameterMinimum is defined it allows use a reduced diameter of the normal diameter if it is necessary to connect a support to an free surface/border
		/// In this case the result maybe have a smaller diameter compared to the 'diameter' parameter. 
		/// </summary>
		/// <param name="fromobj"></param>
		/// <param name="_fromLocationGlobal"></param>
		/// <param name="toObj"></param>
		/// <param name="_toLocationGlobal"></param>
		/// <param name="diameter"></param>
		/// <param name="autoFixHeightMaxDistance"></param>
		/// <param name="copyThisMeshInsteadOfUpdate"></param>
		/// <param name="m_MaterialBlockCollider"></param>
		/// <param name="allowSmallerDiameterMinimum"></param>
		/// <returns></returns>
		public Support CreateSupport(ViewerObject fromobj, Vec3 _fromLocationGlobal, ViewerObject toObj, Vec3 _toLocationGlobal, double diameter, double autoFixHeightMaxDistance, ViewerObject copyThisMeshInsteadOfUpdate, ViewerObject m_MaterialBlockCollider, double? allowSmallerDiameterMinimum)
		{
			// A missing endpoint object yields null before any benchmark or snapping work.
			if (fromobj == null || toObj == null)
			{
				return null;
			}

			using (new BenchmarkToken("Support.CreateSupport"))
			{
				var fromObjPartInfo = new ObjectPartInfo(fromobj, true, _fromLocationGlobal);
				var toObjPartInfo = new ObjectPartInfo(toObj, true, _toLocationGlobal);

				// do not use support between support holder area BUT only if there is no other object which can handle it

				bool from_isMaterialBlock = (fromObjPartInfo.ViewerObject is MaterialBlock | fromObjPartInfo.ViewerObject == m_MaterialBlockCollider | fromObjPartInfo.ViewerObject == this.m_MaterialBlockSupportHolderArea);
				bool to_isMaterialBlock = (toObjPartInfo.ViewerObject is MaterialBlock | toObjPartInfo.ViewerObject == m_MaterialBlockCollider | toObjPartInfo.ViewerObject == this.m_MaterialBlockSupportHolderArea);
				if (from_isMaterialBlock & to_isMaterialBlock)
				{
					return null;
				}

                // Snapping and the material block adjustment further down run only for new
                // supports (no mesh to copy) with a positive autoFixHeightMaxDistance; copies keep
                // their endpoints as given.
                bool snapping = autoFixHeightMaxDistance > 0;
				if (snapping && copyThisMeshInsteadOfUpdate == null)
				{
                    // The default distance is the height above the crown border that up snapping
                    // moves an endpoint to. The minimum distance is the least height that down
                    // snapping enforces. A missing, NaN or infinite value switches that kind of
                    // snap off.
                    double? upSnap = GetNestingParameterOrDefault(NestingParam.SupportDistanceToCrownBorderDefault);
                    double? downSnap = GetNestingParameterOrDefault(NestingParam.SupportDistanceToCrownBorderMinimum);

                    bool upSnapValid = upSnap.HasValue && !double.IsNaN(upSnap.Value) && !double.IsInfinity(upSnap.Value);
                    bool downSnapValid = downSnap.HasValue && !double.IsNaN(downSnap.Value) && !double.IsInfinity(downSnap.Value);
                    // only if enabled
                    if (downSnapValid || upSnapValid)
                    {
                        // min height
                        if (!to_isMaterialBlock && !(toObjPartInfo.obj is Stabilizer))
                        {
                            // The to endpoint is treated as a Reconstruction here. Its default
                            // support axis measures height, and the border check point is searched
                            // from the endpoint along the from-to direction using the support
                            // diameter.
                            Vec3 axisZ = Support.CalculateDefaultSupportAxisZ(toObjPartInfo.obj as Reconstruction);
                            ObjectPartInfo border = Support.FindBorderCheckPoint(toObjPartInfo.obj as Reconstruction, toObjPartInfo.LocationGlobal, toObjPartInfo.LocationGlobal - fromObjPartInfo.LocationGlobal, diameter, axisZ);
                            if (upSnapValid)
                            {
                                if (border != null)
                                {
                                    Vec3 diff = border.LocationGlobal - toObjPartInfo.LocationGlobal;
                                    // Up snapping applies when the border lies less than
                                    // autoFixHeightMaxDistance ahead along axisZ, which includes
                                    // points already above the border (negative dot product). It
                                    // is skipped when the reconstruction disables border snapping.
                                    // Example: with a max distance of 1.0, a border 0.4 above the
                                    // point snaps and one 1.5 above does not.
                                    if (diff.Dot(axisZ) < autoFixHeightMaxDistance && !(toObjPartInfo.obj as Reconstruction).SupportDisableSnapToBorder)
                                    {
                                        // Check this point to all other support which are on this reconstruction
                                        foreach (var existingSupport1 in (toObjPartInfo.obj as Reconstruction).Supports)
                                        {
                                            var supportoboxsingle1 = existingSupport1.GetBoundingBoxO_XY(existingSupport1.SupportDirection);
                                            diff = supportoboxsingle1.GetNearestPoint(border.LocationGlobal, false);
                                            // This throw happens outside the try further down, so
                                            // the caller receives a SupportTooCloseException
                                            // carrying the blocking support. Example: diameter 2.0
                                            // gives a limit of 1.1 between the border point and
                                            // the nearest point of an existing support's XY
                                            // bounding box.
                                            if (diff.distanceTo(border.LocationGlobal) < diameter * 0.5 + 0.1)
                                            {

                                                // Too close to a support
                                                throw new SupportTooCloseException(existingSupport1);
                                            }
                                        }

                                        if (NestingShowDebugArrows)
										{
											Scene.AddDebugArrow(toObjPartInfo.LocationGlobal, border.LocationGlobal, System.Drawing.Color.Green);
                                        }
                                        // Projecting onto the plane with normal axisZ through
                                        // border + axisZ*upSnap moves the endpoint only along
                                        // axisZ. With a unit axisZ it ends exactly upSnap above
                                        // the border: a border height of 3.0 and an upSnap of 0.5
                                        // give 3.5.
                                        CPlane plane = new CPlane(axisZ, border.LocationGlobal + axisZ * upSnap.Value);
                                        toObjPartInfo = new ObjectPartInfo(toObjPartInfo.obj, true, plane.projectPoint(toObjPartInfo.LocationGlobal));

                                        // A block or stabilizer at the other end is brought to the
                                        // same height, so the support stays level with the snapped
                                        // point.
                                        if (from_isMaterialBlock || (fromObjPartInfo.obj is Stabilizer))
                                        {
                                            fromObjPartInfo = new ObjectPartInfo(fromObjPartInfo.obj, true, new CPlane(axisZ, toObjPartInfo.LocationGlobal).projectPoint(fromObjPartInfo.LocationGlobal));
										}

										if (NestingShowDebugArrows)
										{
											Scene.AddDebugArrow(fromObjPartInfo.LocationGlobal, toObjPartInfo.LocationGlobal, System.Drawing.Color.Red);
										}
									}
                                }
                            }

                            // Down snapping is skipped when the reconstruction allows supports
                            // into the preparation area. It uses the endpoint as possibly moved by
                            // the up snap, measured against the same border point.
                            if (downSnapValid && border != null && !(toObjPartInfo.obj as Reconstruction).AllowSupportToPreparationArea)
                            {
                                Vec3 pt = toObjPartInfo.LocationGlobal;
                                Vec3 diff = pt - border.LocationGlobal;
                                // dist is the height above the border minus the minimum. For
                                // example, 0.2 above with a downSnap of 0.5 gives -0.3, and
                                // subtracting axisZ*dist lifts the point by 0.3 to exactly the
                                // minimum. Points at or above the minimum are left alone.
                                double dist = diff.Dot(axisZ) - downSnap.Value;
                                // For now: only snap to underside if collides with border
                                if (dist < 0)
                                {
                                    // below down limit
                                    pt -= axisZ * dist; // snap up, so it is no longer colliding
                                    toObjPartInfo = new ObjectPartInfo(toObjPartInfo.obj, true, new CPlane(axisZ, pt).projectPoint(toObjPartInfo.LocationGlobal));

                                    if (from_isMaterialBlock || (fromObjPartInfo.obj is Stabilizer))
                                    {
                                        fromObjPartInfo = new ObjectPartInfo(fromObjPartInfo.obj, true, new CPlane(axisZ, toObjPartInfo.LocationGlobal).projectPoint(fromObjPartInfo.LocationGlobal));
									}

									if (NestingShowDebugArrows)
									{
										Scene.AddDebugArrow(toObjPartInfo.LocationGlobal, border.LocationGlobal, System.Drawing.Color.PaleVioletRed);
									}
								}
                            }
                        }

                        // The same up and down snapping is applied to the from endpoint, with the
                        // border searched along the same from-to direction and the to endpoint as
                        // already adjusted above.
                        if (!from_isMaterialBlock && !(fromObjPartInfo.obj is Stabilizer))
                        {
                            Vec3 axisZ = Support.CalculateDefaultSupportAxisZ(fromObjPartInfo.obj as Reconstruction);
                            ObjectPartInfo border = Support.FindBorderCheckPoint(fromObjPartInfo.obj as Reconstruction, fromObjPartInfo.LocationGlobal, toObjPartInfo.LocationGlobal - fromObjPartInfo.LocationGlobal, diameter, axisZ);

                            if (upSnapValid)
                            {
                                if (border != null)
                                {
                                    Vec3 diff = border.LocationGlobal - fromObjPartInfo.LocationGlobal;
                                    if (diff.Dot(axisZ) < autoFixHeightMaxDistance && !(fromObjPartInfo.obj as Reconstruction).SupportDisableSnapToBorder)
                                    {
                                        // Check this point to all other support which are on this reconstruction
                                        foreach (var existingSupport2 in (fromObjPartInfo.obj as Reconstruction).Supports)
                                        {
                                            var supportoboxsingle1 = existingSupport2.GetBoundingBoxO_XY(existingSupport2.SupportDirection);
                                            diff = supportoboxsingle1.GetNearestPoint(border.LocationGlobal, false);
                                            if (diff.distanceTo(border.LocationGlobal) < diameter * 0.5 + 0.1)
                                            {

                                                // Too close to a support
                                                throw new SupportTooCloseException(existingSupport2);
                                            }
                                        }

                                        if (NestingShowDebugArrows)
										{
											Scene.AddDebugArrow(fromObjPartInfo.LocationGlobal, border.LocationGlobal, System.Drawing.Color.Green);
                                        }
                                        CPlane plane = new CPlane(axisZ, border.LocationGlobal + axisZ * upSnap.Value);
                                        fromObjPartInfo = new ObjectPartInfo(fromObjPartInfo.obj, true, plane.projectPoint(fromObjPartInfo.LocationGlobal));

                                        if (to_isMaterialBlock || (toObjPartInfo.obj is Stabilizer))
                                        {
                                            toObjPartInfo = new ObjectPartInfo(toObjPartInfo.obj, true, new CPlane(axisZ, fromObjPartInfo.LocationGlobal).projectPoint(toObjPartInfo.LocationGlobal));
                                        }

                                        if (NestingShowDebugArrows)
                                        {
                                            Scene.AddDebugArrow(fromObjPartInfo.LocationGlobal, toObjPartInfo.LocationGlobal, System.Drawing.Color.Red);
                                        }
                                    }
                                }
                            }

                            if (downSnapValid && border != null && !(fromObjPartInfo.obj as Reconstruction).AllowSupportToPreparationArea)
                            {
                                Vec3 pt = fromObjPartInfo.LocationGlobal;
                                Vec3 diff = pt - border.LocationGlobal;
                                double dist = diff.Dot(axisZ) - downSnap.Value;
                                // For now snap to underside if collisionline within border
                                if (dist < 0)
                                {
                                    // below down limit
                                    pt -= axisZ * dist; // snap up, so out of the prepartion area
                                    fromObjPartInfo = new ObjectPartInfo(fromObjPartInfo.obj, true, new CPlane(axisZ, pt).projectPoint(fromObjPartInfo.LocationGlobal));

                                    if (to_isMaterialBlock || (toObjPartInfo.obj is Stabilizer))
                                    {
                                        toObjPartInfo = new ObjectPartInfo(toObjPartInfo.obj, true, new CPlane(axisZ, fromObjPartInfo.LocationGlobal).projectPoint(toObjPartInfo.LocationGlobal));
									}

									if (NestingShowDebugArrows)
									{
										Scene.AddDebugArrow(fromObjPartInfo.LocationGlobal, toObjPartInfo.LocationGlobal, System.Drawing.Color.PaleVioletRed);
									}
								}
                            }
                        }
                    }
                }

                // When a material block exists, the block-like end keeps the x and y of its hit
                // but takes the z of the other end, giving a support that is level in world z.
                // Only one end can be block-like here, because two block-like ends returned
                // earlier.
                if (this.MaterialBlock != null && copyThisMeshInsteadOfUpdate == null)
				{
					// check if automatic adjustments for material block are required
					if (snapping)
					{
						// Connecting with material block freeforms to the border
						if (from_isMaterialBlock)
						{
							fromObjPartInfo = new ObjectPartInfo(MaterialBlock, true, new Vec3(fromObjPartInfo.LocationGlobal.x, fromObjPartInfo.LocationGlobal.y, toObjPartInfo.LocationGlobal.z), fromObjPartInfo.NormalGlobal, -1, -1);
							// With a collider and endpoints more than 0.5 apart, the block end is
							// replaced by where a ray from the other endpoint toward it meets the
							// collider. A null result is caught by the check below and ends the
							// method with null.
							if (m_MaterialBlockCollider != null)
							{
								if (fromObjPartInfo.LocationGlobal.distanceTo(toObjPartInfo.LocationGlobal) > 0.5)
								{
									fromObjPartInfo = m_MaterialBlockCollider.findRayIntersection(new Ray(toObjPartInfo.LocationGlobal, fromObjPartInfo.LocationGlobal - toObjPartInfo.LocationGlobal));
								}

							}
						}
						else if (to_isMaterialBlock)
						{
							toObjPartInfo = new ObjectPartInfo(MaterialBlock, true, new Vec3(toObjPartInfo.LocationGlobal.x, toObjPartInfo.LocationGlobal.y, fromObjPartInfo.LocationGlobal.z), fromObjPartInfo.NormalGlobal, -1, -1);
							if (m_MaterialBlockCollider != null)
							{
								if (fromObjPartInfo.LocationGlobal.distanceTo(toObjPartInfo.LocationGlobal) > 0.5)
								{
									toObjPartInfo = m_MaterialBlockCollider.findRayIntersection(new Ray(fromObjPartInfo.LocationGlobal, toObjPartInfo.LocationGlobal - fromObjPartInfo.LocationGlobal));
								}
							}
						}
					}
				}

				if (toObjPartInfo == null || fromObjPartInfo == null)
				{
					return null;
				}

				// Hits on the collider or the holder area are rewritten as points on MaterialBlock
				// itself, keeping location and normal, so the support connects to the block
				// object.
				if (m_MaterialBlockCollider != null)
				{
                    if (fromObjPartInfo.ViewerObject == m_MaterialBlockCollider || fromObjPartInfo.ViewerObject == this.m_MaterialBlockSupportHolderArea)
					{
						fromObjPartInfo = new ObjectPartInfo(MaterialBlock, true, fromObjPartInfo.LocationGlobal, fromObjPartInfo.NormalGlobal, -1, -1);
					}

					if (toObjPartInfo.ViewerObject == m_MaterialBlockCollider || toObjPartInfo.ViewerObject == this.m_MaterialBlockSupportHolderArea)
					{
						toObjPartInfo = new ObjectPartInfo(MaterialBlock, true, toObjPartInfo.LocationGlobal, toObjPartInfo.NormalGlobal, -1, -1);
					}
				}

				using (new HourGlassHolder())
				{
					// support with the same object must have minimum length
					// Exception -> fixed reconstructions which are freeformed
					// this is done by packing adding together geometry from different points
					// the check is removed in this case
					if (fromObjPartInfo != null && toObjPartInfo != null && fromObjPartInfo.ViewerObject != null && toObjPartInfo.ViewerObject != null)
					{
						if (!fromObjPartInfo.LocationGlobal.isNaN_Or_Infinity)
						{
							if (!toObjPartInfo.LocationGlobal.isNaN_Or_Infinity)
							{
								// Connecting an object to itself is allowed only for
								// FixedReconstructions or when the endpoints are at least
								// Support.minSelfConnectDistance apart; otherwise the method ends
								// with null.
								if (fromObjPartInfo.ViewerObject != toObjPartInfo.ViewerObject || fromObjPartInfo.ViewerObject is FixedReconstructions || fromObjPartInfo.LocationGlobal.distanceTo(toObjPartInfo.LocationGlobal) >= Support.minSelfConnectDistance)
								{
									Support res = null;
									try
									{
										// Reconstructions marked as not connectable reject the
										// support before anything is built.
										if (fromObjPartInfo.ViewerObject is Reconstruction && !(fromObjPartInfo.ViewerObject as Reconstruction).IsConnectable)
										{
											return null;
										}
										if (toObjPartInfo.ViewerObject is Reconstruction && !(toObjPartInfo.ViewerObject as Reconstruction).IsConnectable)
										{
											return null;
										}

										using (new BenchmarkToken("new Support"))
										{
											// Endpoints are passed as Reconstruction casts, so an
											// endpoint object that is not a Reconstruction reaches
											// the constructor as null.
											res = new Support(this, fromObjPartInfo.ViewerObject as Reconstruction, fromObjPartInfo.LocationGlobal, toObjPartInfo.ViewerObject as Reconstruction, toObjPartInfo.LocationGlobal, diameter, true, copyThisMeshInsteadOfUpdate, m_MaterialBlockCollider, allowSmallerDiameterMinimum);
                                            // Disconnect-after-milling values are taken from the
                                            // nesting settings only for new supports, not when a
                                            // mesh is copied.
                                            if (copyThisMeshInsteadOfUpdate == null) { res.DisconnectAfterMillingSetFromNestingSettings(true, true); }
                                        }
										AddSupport(res);

										// With a material block present and
										// DisconnectParamsWhereDefinedByUserReset not false, the
										// support's disconnect parameters follow the nesting
										// settings. Otherwise they are marked as defined per user.
										if (copyThisMeshInsteadOfUpdate == null)
                                        {
                                            // to preserve the values also in tray change we add a per user definition when the support is created
                                            // value is always reset from scene (from user settings) except you call DisconnectParamsWhereDefinedByUserSet()
                                            if ( this.MaterialBlock!=null && this.DisconnectParamsWhereDefinedByUserReset!=false)
                                            {
                                                res.DisconnectParamsWhereDefinedByUserReset(); // all disconnect params are defined by the nesting settings (read from config)
                                            }
                                            else
                                            {
                                                res.DisconnectParamsWhereDefinedByUserMark(); // all disconnect params are initialized and marked for a later custom config per user
                                            }
                                        }


                                      
                                        NestingInvalidateWrittenStatus();

										// Each connected reconstruction registers the support, so
										// a support between two reconstructions appears in both.
										if (fromObjPartInfo.ViewerObject is Reconstruction)
										{
											(fromObjPartInfo.ViewerObject as Reconstruction).RegisterSupport(res);
										}
										if (toObjPartInfo.ViewerObject is Reconstruction)
										{
											(toObjPartInfo.ViewerObject as Reconstruction).RegisterSupport(res);
										}

										return res;
									}
									catch (Exception)
									{
										// Any exception while building or registering shows a
										// yellow debug arrow when enabled, disposes the partly
										// built support and returns null. Errors inside this try
										// never reach the caller, unlike the too-close exceptions
										// thrown earlier.
										if (NestingShowDebugArrows)
										{
											Scene.AddDebugArrow(fromObjPartInfo.LocationGlobal, toObjPartInfo.LocationGlobal, System.Drawing.Color.Yellow);
										}
										if (res != null) { res.Dispose(); res = null; }
										return null;
									}
								}
							}
						}
					}
				}
			}

			// Reached when an endpoint object is null, a location is NaN or infinite, or the
			// self-connection rule fails.
			return null;
		}

		/// <summary>
		/// Adds a support once; null and already listed supports are ignored. firstSupport is read
		/// before the add, so the invalidation call learns whether the list was empty. Removing the
		/// handler before adding it keeps OnContextMenu attached exactly once.
		/// </summary>
		public void AddSupport(Support s)
		{
			bool firstSupport = m_Supports.Count == 0;
			if (s != null)
			{
				if (!m_Supports.Contains(s))
				{
					m_Supports.Add(s);
					s.GetContextMenuStripContent -= OnContextMenu;
					s.GetContextMenuStripContent += OnContextMenu;
					UpdateRenderEffectForSupport(s);
					RaiseAddedOrRemovedSupportEvent(s, false);
					NestingInvalidateWrittenStatus(firstSupport, false);
				}
			}
		}

		/// <summary>
		/// Clears all click-to-click state together: disposes the arrow marker, drops the start
		/// hit, resets the start time to DateTime.MinValue and forgets the support being
		/// freeformed. With no marker set, only the remaining fields are cleared.
		/// </summary>
		public void ResetCreateSupportMarker()
		{
			if (m_CreateSupportMarker != null)
			{
				m_CreateSupportMarker.Dispose();
				m_CreateSupportMarker = null;
			}
			m_CreateSupportMarkerFrom = null;
			_CreateSupportMarkerFromStartTime = DateTime.MinValue;

			m_SupportThatIsCurrentlyFreeformedRef = null;
		}

		/// <summary>
		/// Returns the nearest hit under the mouse in priority order. Reconstructions come first,
		/// then supports, then the support holder area and distance markers (only if nothing was
		/// hit yet), and finally the ground plane z = 0. Null means the scene or mouse ray is
		/// missing, or not even the ground is hit.
		/// </summary>
		private ObjectPartInfo CastMouseRay(bool ignoreSupportsAtFirst)
		{
			if (m_scene == null) { return null; }
			Ray ray = m_scene.MouseRay;
			if (!ray.isValid)
			{
				return null;
			}

			

			ObjectPartInfo info = null;
			foreach (Reconstruction r in Reconstructions)
			{
				if(r is MaterialBlockBorderDummyTop) { continue; } // skip these...
				// The current best distance is passed as the limit, so a non-null result replaces
				// the hit as a closer one. For example, after a hit at 40 a reconstruction behind
				// it at 55 is not taken.
				ObjectPartInfo infocurr = r.findRayIntersection(ray, 0, info != null ? info.DistanceToRayOriginIfApplicable : double.MaxValue);
				if (infocurr != null) { info = infocurr; };
			}

			// With ignoreSupportsAtFirst, supports are tested only when no reconstruction was hit,
			// so a reconstruction wins even when a support lies in front of it.
			if (!ignoreSupportsAtFirst || info == null)
            {
                foreach (Support s in Supports)
                {
                    ObjectPartInfo infocurr = s.findRayIntersection(ray, 0, info != null ? info.DistanceToRayOriginIfApplicable : double.MaxValue);
                    if (infocurr != null) { info = infocurr; };
                }
            }

			if (info == null)
			{
				if (MaterialBlockSupportHolderArea != null)
				{
					var infocurrA = m_MaterialBlockSupportHolderArea.findRayIntersection(ray, 0, info != null ? info.DistanceToRayOriginIfApplicable : double.MaxValue);
					if (infocurrA != null)
					{
						// do not use backside of the holder like material block object
						if (info == null || infocurrA.NormalGlobal.Dot(ray.Direction) < 0) { info = infocurrA; };
					}

					foreach (Reconstruction r in Reconstructions)
					{
						var m = r.DistanceMarker;
						if (m != null)
						{
							// test for distance
							var infocurrB = m.findRayIntersection(ray, 0, info != null ? info.DistanceToRayOriginIfApplicable : double.MaxValue);
							if (infocurrB != null)
							{
								// do not use backside of the distance object like material block object
								if (info == null || infocurrB.NormalGlobal.Dot(ray.Direction) < 0)
								{
									info = infocurrB;
									// The owning reconstruction is stored in Tag, so callers can
									// find which reconstruction the hit distance marker belongs
									// to.
									info.Tag = r; // set the relation marker relation in here
								}
							}
						}
					}
				}
			}

			// material block does not interact with the mouse ray cast...
			// find on ground (sufficient for buddle)
			if (info == null)
			{
				// Last resort: intersect with the plane z = 0. The result has no ViewerObject and
				// a normal opposite to the ray direction.
				CPlane cPlane = new CPlane(Vec3.AxisZ, 0);
				Vec3 v = Vec3.Zero;
				if (m_scene.MouseRay.Intersect(cPlane, ref v))
				{
					info = new ObjectPartInfo(null, true, v, -m_scene.MouseRay.Direction, -1, -1);
				}
			}

			return info;
		}

		
		/// <summary>
		/// A left click starts freeform dragging of a support, starts a new support from a
		/// Ctrl-clicked support, or places or extends the red create-support arrow. A right click
		/// deletes the supports being freeformed. Any other button, or a left click that hits
		/// nothing, clears the marker state.
		/// </summary>
		private void m_scene_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (TemporaryDisableSceneMouseDownMoveAndUpEvents) { return; }


			if (this.NestingGUIMode == DentalNesting.NestingGUIMode.Disabled)
			{
				return;
			}

			if (e != null && e.Button == System.Windows.Forms.MouseButtons.Left)
			{
				// The time is stored before the ArrangeObjects check, so it is kept even for
				// clicks ignored below.
				m_scene_LastMouseDownLeft = DateTime.Now;

				// you cannot use clicks
				// click on objects is used to select the object
				// you cannot create supports or move objects in this mode
				if (this.NestingGUIMode == DentalNesting.NestingGUIMode.ArrangeObjects) { return; }


				// Refreshes ObjectsUnderCursor for this event before the drag arrow search reads
				// it.
				m_scene.UpdateObjectsUnderMouseCursor(false, e);

				// test if there is a support which is free, marked and can be drago away (short click)
				bool started_dragging_already_mode = false;
				ObjectPartInfo info_immediated_dragging = null;
				// The first drag arrow under the cursor whose support can be freeformed and is not
				// disposed starts the drag at once and turns orange. The hit becomes a point on
				// the support itself with a zero normal, converted to local coordinates for
				// FreeformRestartNow.
				foreach (ObjectPartInfo item in m_scene.ObjectsUnderCursor)
				{
					if (item.ViewerObject is Support.DragArrow)
					{
						var doFreeformArrow = item.ViewerObject as Support.DragArrow;
						if (doFreeformArrow.Support != null && doFreeformArrow.Support.FreeformingAllowed && !doFreeformArrow.Support.IsDisposedViewerObject)
						{
							info_immediated_dragging = new ObjectPartInfo(doFreeformArrow.Support, true, item.LocationGlobal, Vec3.Zero, -1, -1);
							doFreeformArrow.SetColorDiffuseAndSpecular(System.Drawing.Color.Orange);
							started_dragging_already_mode = true;
							// movement without the CTRL key can be done directly
							m_scene.FreeformRestartNow(doFreeformArrow.Support, doFreeformArrow.Support.MatrixFromWorld * item.LocationGlobal, true);
							break;

						}
					}
				}
				// Without a drag arrow hit, the normal ray cast decides, with supports taking
				// part.
				if (info_immediated_dragging == null) { info_immediated_dragging = CastMouseRay(false); }

				// A ground-plane hit has no ViewerObject, so clicking empty space also clears the
				// marker state.
				if (info_immediated_dragging == null || info_immediated_dragging.LocationGlobal.isNaN_Or_Infinity || info_immediated_dragging.ViewerObject == null)
				{
					ResetCreateSupportMarker();


					return;
				}
                                

                var def = m_scene.FreeformSettings;
                // Ctrl is read from the global keyboard state, not from the event.
                bool ctrlPressed = (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) != System.Windows.Forms.Keys.None;

                // Drag-arrow moves are held to the machine Z axis; all other moves have a free
                // direction.
                if (started_dragging_already_mode)
                {
                    def.DirectionType = FreeformDirectionType.Constant;
                    def.Direction = MachineAxisZ;
                    def.type = FreeformType.ReconstructionObjectMove;
                }
                else
                {
                    def.DirectionType = FreeformDirectionType.Freeform;
                    def.Direction = Vec3.Zero;
                    def.type = FreeformType.ReconstructionObjectMove;
                }


                // Drag-arrow hits also land here, since their ViewerObject was replaced by the
                // support.
                if (info_immediated_dragging.ViewerObject is Support)
				{
					Support support = info_immediated_dragging.ViewerObject as Support;

					if (!ctrlPressed)
					{
						// modification
						Vec3 endp = support.GetCenter(FeatureLabel.Top);
						Vec3 startp = support.GetCenter(FeatureLabel.Bottom);

						if (endp.isNaN_Or_Infinity == false && startp.isNaN_Or_Infinity == false)
						{


							// The pivot is the end farther from the click. Example: distances of 1
							// to the top and 4 to the bottom give hitTopHalf, so the support turns
							// about its bottom centre.
							bool hitTopHalf = info_immediated_dragging.LocationLocal.distanceTo(endp) < info_immediated_dragging.LocationLocal.distanceTo(startp);

							if (hitTopHalf)
							{
								def.CenterPoint = startp;
							}
							else
							{
								def.CenterPoint = endp;
							}
							def.CenterPointType = FreeformCenterPointType.Point;
						}
						else
						{
							// Without valid end centres the drag has no pivot point.
							def.CenterPointType = FreeformCenterPointType.None;
						}

						m_scene.FreeformSettings = def;
                        // Only a weak reference is kept, so this field does not keep the support
                        // alive; a right click reads it to delete that support.
                        m_SupportThatIsCurrentlyFreeformedRef = new WeakReferenceT<Support>(support);
                    }
                    else
                    {
                        // Ctrl on a support makes it the start of a new support. The hit is stored
                        // as the start, freeforming is restarted and set to ignore events until
                        // mouse up, and the mouse-up handler is called at once with this event.
                        ResetCreateSupportMarker();
                        m_CreateSupportMarkerFrom = info_immediated_dragging;
                        m_scene.FreeformRestartNow();
                        m_scene.FreeformSetIgnoreEventsUntilNextMouseUp();
                        m_scene_MouseUp(this, e);
                    }


                    return;
				}

                // Hits on anything other than a support get a move with no pivot point.
                def.CenterPointType = FreeformCenterPointType.None;
                m_scene.FreeformSettings = def;
                // update objects
                Vec3 g1 = info_immediated_dragging.LocationGlobal;
				

                // only do this mode OUTSIDE the arrange objects mode...
   
                if (this.NestingGUIMode!=DentalNesting.NestingGUIMode.ArrangeObjects)
                {
                    // The first click, with no live marker, starts a zero-length red arrow at the
                    // hit and records the start hit and time. Later clicks while the marker exists
                    // only move its end.
                    if (m_CreateSupportMarker == null || m_CreateSupportMarker.IsDisposedViewerObject)
                    {
                        _CreateSupportMarkerFromStartTime = DateTime.Now;
                        m_CreateSupportMarkerFrom = info_immediated_dragging;
                        m_CreateSupportMarker = m_scene.AddArrowMarker(g1, g1, System.Drawing.Color.Red);
                        m_CreateSupportMarker.LineThickness = 10;
                    }
                    else
                    {
                        m_CreateSupportMarker.End = info_immediated_dragging.LocationGlobal;
                    }
                }
                else 
                {
                    ResetCreateSupportMarker();
                }
            }
            else if (e != null && e.Button == System.Windows.Forms.MouseButtons.Right)
            {
				// Each Support among the active freeform objects, plus the support held by the
				// weak reference if it is still alive, is removed. Freeform objects that are not
				// supports are left in place.
				if (this.NestingGUIMode != DentalNesting.NestingGUIMode.ArrangeObjects)
				{ 
					// delete all free formed items 
					List<ViewerObject> currFF_objs = m_scene.FreeformObjectsCurrentlyActive;
					if (m_SupportThatIsCurrentlyFreeformedRef != null)
					{
						ViewerObject freeformed_at_begin = m_SupportThatIsCurrentlyFreeformedRef.Target;
						if (freeformed_at_begin != null && freeformed_at_begin.IsDisposedViewerObject == false)
						{
							currFF_objs.Add(freeformed_at_begin);
						}
					}
					foreach (var obj1 in currFF_objs)
					{
						var supp = obj1 as Support;
						if (supp != null)
						{
							this.RemoveSupport(supp); // this is also undo able
						}
					}
				}
				// The marker state is cleared after a right click in every mode.
				ResetCreateSupportMarker();
			}
            else
			{
				// Other buttons, or a null event, only clear the marker state.
				ResetCreateSupportMarker();
			}
		}
    }
}
