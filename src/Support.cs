/*
 * Generates and maintains one nesting support: a connector mesh between two reconstructions, or
 * between a reconstruction and the material block, a stabilizer or a material-block border dummy.
 * Each end is held either as a reconstruction plus a global point or as an ObjectPartInfo, and the
 * FromReconstruction/ToReconstruction setters keep each reconstruction's support registration in
 * step. Update rebuilds the mesh through NestConnector, often against temporary colliders made
 * from distance markers and a shifted holder area. It then rewrites the mesh metadata and always
 * finishes with _UpdateDisconnectParams, which relabels surfaces, stores the disconnect position,
 * recolors and rebuilds the disconnect visualizer. Static helpers pick the support axis, find
 * border check points, plan automatic supports and create a single support to the holder with a
 * spiral retry search.
 */
using System;
using System.Linq;

using System.Collections.Generic;
using System.Drawing;
using DentalBaseDotNet;
using static DentalData.Config;
using System.Runtime.Serialization;

namespace DentalNesting
{
	/// <summary>
	/// The mesh of this ViewerObject is the connector geometry itself. The drag arrow and
	/// disconnect visualizer are NonSerialized, so after deserialization OnDeserialized reruns
	/// _UpdateDisconnectParams to rebuild the derived metadata, colors and visualizer.
	/// </summary>
	[Serializable]
	public class Support : ViewerObject
	{
		/// <summary>
		/// Unregistration has to happen before the endpoint fields are cleared, because
		/// FromReconstruction and ToReconstruction resolve through those fields and would return
		/// null afterwards.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if(disposing)
			{
				Reconstruction rfrom = this.FromReconstruction;
				if(rfrom != null)
					rfrom.UnregisterSupport(this);
				Reconstruction rto = this.ToReconstruction;
				if(rto != null)
					rto.UnregisterSupport(this);
			}
			// The fields are cleared even when disposing is false. With m_fromReco and m_toReco
			// null, the following UpdateDisconnectVisualizer disposes any existing visualizer and
			// creates none, unless the nesting is temporarily hidden, in which case it only
			// adjusts visibility and returns.
			m_from = null;
			m_fromReco = null;
			m_to = null;
			m_toReco = null;
			this.UpdateDisconnectVisualizer();
			if(_FreeformUpDownArrow != null)
			{
				_FreeformUpDownArrow.Dispose();
				_FreeformUpDownArrow = null;
			}
			base.Dispose(disposing);
		}


		public override string ToString()
		{
			// Both ends use the null-conditional operator, so a support with an unresolved end
			// still prints; the missing part becomes an empty string in the concatenation.
			return this.NameShort + " from " + this.FromReconstruction?.ToString() + " to " + this.ToReconstruction?.ToString() + ":" + base.ToString();
		}

		/// <summary>
		/// m_Nesting is assigned only in the constructor, so this stays fixed for the object's
		/// lifetime.
		/// </summary>
		public Nesting Nesting
		{
			get
			{
				return m_Nesting;
			}
		}

		public void InitMeshAccelerators()
		{
			this.InitMeshAcceleratorsForRays();
		}

		/// <summary>
		/// Compares references against the resolved ends. Passing null returns true whenever either
		/// end is currently unresolved.
		/// </summary>
		public bool IsConnectedTo(Reconstruction rec)
		{
			return rec == this.FromReconstruction || rec == this.ToReconstruction;
		}

		/// <summary>
		/// Returns the zero vector when the reconstruction or its nesting is missing. Callers such
		/// as the two-argument overload use that zero vector as the signal to fall back to the
		/// other side's axis.
		/// </summary>
		public static Vec3 CalculateDefaultSupportAxisZ(Reconstruction rec)
		{
			if(rec == null || rec.Nesting == null)
				return Vec3.Zero;
			Vec3 axisZ = rec.Nesting.MachineAxisZ;
			// A NaN, infinite or zero machine axis falls back to world Z, so a valid nesting
			// always yields a unit vector.
			if(axisZ.isNaN_Or_Infinity || axisZ.isZeroVector)
				axisZ = Vec3.AxisZ;
			return axisZ.GetNormalized();
		}
		/// <summary>
		/// Chooses the support's up axis from both ends. If the From side has no axis, or is a
		/// material block or stabilizer, the To side's axis is used. If only the To side is a block
		/// or stabilizer, the From axis is used. Otherwise the normalized sum is used: (0,0,1) on
		/// both sides gives (0,0,2), which normalizes back to (0,0,1), and a zero axis on one side
		/// leaves the other axis unchanged.
		/// </summary>
		public static Vec3 CalculateDefaultSupportAxisZ(Reconstruction FromReconstruction, Reconstruction ToReconstruction)
		{
			Vec3 axisZFrom = CalculateDefaultSupportAxisZ(FromReconstruction);
			Vec3 axisZTo = CalculateDefaultSupportAxisZ(ToReconstruction);
			Vec3 ret = axisZFrom;
			if(ret.isZeroVector
				|| FromReconstruction is MaterialBlock
				|| FromReconstruction is Stabilizer
				)
			{
				ret = axisZTo;
			}
			else if(ToReconstruction is MaterialBlock
				|| ToReconstruction is Stabilizer
			  )
			{
				if(!axisZFrom.isZeroVector)
					ret = axisZFrom;
				else
					ret = ((axisZFrom + axisZTo)).GetNormalized();
			}
			else
			{
				ret = ((axisZFrom + axisZTo)).GetNormalized();
			}
			return ret;
		}
		public Vec3 CalculateDefaultSupportAxisZ()
		{
			return CalculateDefaultSupportAxisZ(this.FromReconstruction, this.ToReconstruction);
		}


		/// <summary>
		/// Finds a docking height on the reconstruction that keeps a support of the given diameter
		/// clear of the preparation margin. It first snaps to the nearest Preparation or Margin
		/// labelled point and then walks along axisZ in 0.5 steps until the border is found. The
		/// returned point is a new ObjectPartInfo raised by half the diameter above the reached
		/// height.
		/// </summary>
		public static ObjectPartInfo FindBorderCheckPoint(Reconstruction reco, Vec3 startPoint, Vec3 nestingSupportDir, double diameter, Vec3? knownAxisZOrNull = null)
		{
			using(new BenchmarkToken("FindBorderCheckPoint"))
			{
				// Returns null with no search for a missing reconstruction, a stabilizer, or a
				// reconstruction with partial-framework parts when the application setting says
				// margins are never considered for them.
				if(
					reco == null
					|| reco is Stabilizer
					|| (reco.PartsInLocalCS.Exists(p => p.IsPartialFrameworkPart) && DentalData.Config.ApplicationSettings.NestingPartialFrameworkNeverConsiderMarginForSupportHeight)
					)
					return null;

				// A null, NaN or zero axis argument is replaced by the reconstruction's default
				// support axis.
				Vec3 axisZ = knownAxisZOrNull.GetValueOrDefault(Vec3.Zero);
				if(axisZ.isNaN_Or_Infinity || axisZ.isZeroVector)
					axisZ = CalculateDefaultSupportAxisZ(reco);
				using(new BenchmarkToken("FindBorderCheckPointPrepare"))
				{
					// The native prepare step can veto the search; when it fails, no check point
					// is produced at all.
					if(!NestConnector.FindBorderCheckPointPrepare(reco, startPoint, nestingSupportDir, axisZ))
						return null;
				}
				CPlane plane = new CPlane(axisZ, 0.0);
				Vec3 nSupportDir = plane.projectVector(nestingSupportDir);
				Vec3 supportDir = nSupportDir.GetNormalized();
				Vec3 vTmp = (supportDir).Cross(axisZ); vTmp.GetNormalized();
				// The offset points half the diameter against axisZ; for a diameter of 2 and axis
				// (0,0,1) it is (0,0,-1). The second probe uses it, and it is subtracted again at
				// the end to lift the result.
				Vec3 offset = -axisZ * diameter * 0.5;

				// Searches within radius 20 and only among Preparation or Margin labelled
				// geometry. Without any such point nearby, the search gives up with null.
				ObjectPartInfo ret = reco.findNearestPoint(startPoint, 20.0, FeatureLabel.Preparation, FeatureLabel.Margin);
				if(ret == null)
					return null;
				// Moves startPoint onto the horizontal plane through the hit, keeping its lateral
				// position and taking the hit's height along axisZ.
				plane = new CPlane(axisZ, ret.LocationGlobal);
				startPoint = plane.projectPoint(startPoint);

				// Probes again half a diameter lower. If nothing is found there, the first hit is
				// returned unchanged, without the lift by half the diameter.
				ObjectPartInfo ret2 = reco.findNearestPoint(startPoint + offset, 20.0, FeatureLabel.Preparation, FeatureLabel.Margin);
				if(ret2 == null)
					return ret;
				plane = new CPlane(axisZ, ret2.LocationGlobal);
				startPoint = plane.projectPoint(startPoint);
				ret = ret2;
				// If the lower probe already lies on a crown or preparation border, the walk goes
				// upward to find the top of the border zone; otherwise it goes downward toward it.
				if(ret.Vertex.SurfaceType == SurfaceType.CrownBorder || ret.Vertex.SurfaceType == SurfaceType.PreparationBorder)
				{
					// The walk is capped at 100 steps. Each step re-levels startPoint to the last
					// accepted hit before probing.
					for(int i = 0; i < 100; i++)
					{
						plane = new CPlane(axisZ, ret.LocationGlobal);
						startPoint = plane.projectPoint(startPoint);
						// Probes 0.5 above the current level and stops as soon as the hit leaves
						// the border surface types.
						ObjectPartInfo retNew = reco.findNearestPoint(startPoint + axisZ * 0.5, 20.0, FeatureLabel.Preparation, FeatureLabel.Margin);
						if(retNew == null || (retNew.Vertex.SurfaceType != SurfaceType.CrownBorder && retNew.Vertex.SurfaceType != SurfaceType.PreparationBorder))
							break;

						Vec3 dirToNewDisplacementFromDesiredLine = retNew.LocationGlobal - startPoint;
						double tmp = dirToNewDisplacementFromDesiredLine.Dot(axisZ);
						// The new hit must lie more than 0.01 higher along axisZ than the current
						// level; otherwise there is no upward progress and the walk stops.
						if(tmp <= 0.01)
							break;

						// After six steps, two consecutive hits closer than 0.005 count as
						// converged. The new hit is accepted and the loop ends. The variable is
						// reused here to hold the previous location.
						if(i > 5)
						{
							dirToNewDisplacementFromDesiredLine = ret.LocationGlobal;
							if(dirToNewDisplacementFromDesiredLine.distanceTo(retNew.LocationGlobal) < 0.005)
							{
								ret = retNew;
								break;
							}
						}
						ret = retNew;
					}
				}
				else
				{
					// Mirror of the upward walk: it descends in 0.5 steps over non-border surface
					// until it reaches a crown or preparation border.
					for(int i = 0; i < 100; i++)
					{
						plane = new CPlane(axisZ, ret.LocationGlobal);
						startPoint = plane.projectPoint(startPoint);
						// Probes 0.5 below the current level. Reaching either border type stops
						// the descent, and the current level is kept.
						ObjectPartInfo retNew = reco.findNearestPoint(startPoint - axisZ * 0.5, 20.0, FeatureLabel.Preparation, FeatureLabel.Margin);
						if(retNew == null)
							break;
						if(retNew.Vertex.SurfaceType == SurfaceType.CrownBorder)
							break;
						if(retNew.Vertex.SurfaceType == SurfaceType.PreparationBorder)
							break;

						Vec3 dirToNewDisplacementFromDesiredLine = retNew.LocationGlobal - startPoint;
						double tmp = dirToNewDisplacementFromDesiredLine.Dot(axisZ);
						// The new hit must lie more than 0.01 lower; a flat or rising hit ends the
						// walk.
						if(tmp >= -0.01)
							break;

						if(i > 5)
						{
							dirToNewDisplacementFromDesiredLine = ret.LocationGlobal;
							if(dirToNewDisplacementFromDesiredLine.distanceTo(retNew.LocationGlobal) < 0.005)
							{
								ret = retNew;
								break;
							}
						}
						ret = retNew;
					}
				}
				// startPoint still has the height of the plane it was last projected onto.
				// Subtracting the negative offset lifts it by half the diameter: a level of z=4
				// with a diameter of 1.6 returns z=4.8 when axisZ is (0,0,1).
				return new ObjectPartInfo(reco, true, startPoint - offset);
			}
		}


		/// <summary>
		/// Raw stored percentage. The public getter overrides it according to the disconnect type,
		/// and a NaN here reads as 100.
		/// </summary>
		double _DisconnectAfterMillingPercentage;
		/// <summary>
		/// Only stored; changing it through the property triggers the same metadata refresh as the
		/// other disconnect settings.
		/// </summary>
		double _DisconnectParameter;
		DisconnectAfterMillingType _DisconnateAfterMillingTypePlaceholder_unused;

		/// <summary>
		/// The effective percentage depends on the type first. OnReconstructionSurface always reads
		/// 100 and No always reads 0; the other types use the stored value, or 100 when it is NaN.
		/// A Middle type with 40 stored reads 40, while type No with 40 stored reads 0.
		/// </summary>
		public double DisconnectAfterMillingPercentage
		{
			get
			{
				if(this.DisconnectAfterMillingType == DisconnectAfterMillingType.OnReconstructionSurface)
					return 100;
				if(this.DisconnectAfterMillingType == DisconnectAfterMillingType.No)
					return 0;
				if(!double.IsNaN(_DisconnectAfterMillingPercentage))
					return _DisconnectAfterMillingPercentage;
				return 100;
			}
			set
			{
				// Refreshes only on a real change. Since NaN never equals anything, assigning NaN
				// always counts as a change.
				if(_DisconnectAfterMillingPercentage != value)
				{
					_DisconnectAfterMillingPercentage = value;
					_UpdateDisconnectParams();
					// Any change to the disconnect settings marks the nesting's written output as
					// stale.
					if(this.Nesting != null)
						this.Nesting.NestingInvalidateWrittenStatus();
				}
			}
		}
		public double DisconnectParameter
		{
			get
			{
				return _DisconnectParameter;
			}
			set
			{
				if(_DisconnectParameter != value)
				{
					_DisconnectParameter = value;
					_UpdateDisconnectParams();
					if(this.Nesting != null)
						this.Nesting.NestingInvalidateWrittenStatus();
				}
			}
		}

		DisconnectAfterMillingType _DisconnectAfterMillingType;
		/// <summary>
		/// Changing the type relabels the mesh and rebuilds the visualizer through
		/// _UpdateDisconnectParams, and it marks the nesting output stale.
		/// </summary>
		public DisconnectAfterMillingType DisconnectAfterMillingType
		{
			get
			{
				return _DisconnectAfterMillingType;
			}
			set
			{
				if(_DisconnectAfterMillingType != value)
				{
					_DisconnectAfterMillingType = value;
					_UpdateDisconnectParams();
					if(this.Nesting != null)
						this.Nesting.NestingInvalidateWrittenStatus();
				}
			}
		}

		/// <summary>
		/// Removes metadata that must not carry over into a written support. A nonzero
		/// SubObject_Count throws when a debugger is attached; otherwise it is silently reset to 0.
		/// </summary>
		public void ClearReconstructionMetaDataBeforeWriting()
		{
			this.ClearMeshData("SubObject_NestingSupport_Info");
			this.ClearMeshData("SubObject_SecondaryStrategy_ID");
			if(this.GetMeshData_Int("SubObject_Count").GetValueOrDefault(0) > 0)
			{
				if(System.Diagnostics.Debugger.IsAttached)
					throw new SupportCreationException("SubObject_Count should be 0 for a support");
				this.SetMeshData_Int("SubObject_Count", 0);
			}
		}

		/// <summary>
		/// Writes the identifying metadata for output. It clears first, so stale info strings from
		/// earlier writes do not survive.
		/// </summary>
		public void UpdateReconstructionMetaDataBeforeWriting(int myNestingID, int nestingIDFrom, int nestingIDTo)
		{
			ClearReconstructionMetaDataBeforeWriting();

			// The low 16 bits of the nesting ID go into the upper 16 bits of every triangle
			// feature value, with the full mask; ID 3 gives 0x00030000.
			SetTriangleFeatures((uint)((myNestingID & 0xFFFF) << 16), uint.MaxValue);
			// Then bits 8 to 15 alone are set to 150 (150 << 8 is 0x9600) through the 0xFF00 mask,
			// leaving the ID bits from the previous call intact.
			SetTriangleFeatures((uint)150 << 8, 0xFF00);

			// The percentage is cast to int, so 37.8 is written as 37. The points are the global
			// endpoint locations at write time.
			SetMeshData_String("SubObject_NestingSupport_Info", "NID(" + myNestingID.ToString() + "), NID_From(" + nestingIDFrom.ToString() + "), Point_From(" + this.FromLocationGlobal.ToString() + "), NID_To(" + nestingIDTo.ToString() + "), Point_To(" + this.ToLocationGlobal.ToString() + "), DisconnectType(" + ((int)this.DisconnectAfterMillingType).ToString() + "), DisconnectPercentage(" + ((int)(this.DisconnectAfterMillingPercentage)).ToString() + ")");
			SetMeshData_Int("SubObject_NID", myNestingID);
			SetMeshData_Int("SubObject_Support_NID_From", nestingIDFrom);
			SetMeshData_Int("SubObject_Support_NID_To", nestingIDTo);
			// The tri-state flag is written as 1 or 0 when known; when no decision exists, null is
			// passed for the key.
			if(IsSupportUsedForNextStabilizer != null)
				SetMeshData_Int("SubObject_NestingSupport_IsSupportUsedForNextStabilizer", IsSupportUsedForNextStabilizer.Value ? 1 : 0);
			else
				SetMeshData_Int("SubObject_NestingSupport_IsSupportUsedForNextStabilizer", null);

			if(IsInvalid)
				SetMeshData_Int("SubObject_NestingSupportIsInvalid", 1);
			else
				SetMeshData_Int("SubObject_NestingSupportIsInvalid", null);
		}
		/// <summary>
		/// Null means neither Mark nor Reset has ever been called. _UpdateDisconnectParams encodes
		/// that state as -1 in the mesh metadata.
		/// </summary>
		bool? _DisconnectParamsWhereDefinedByUser = null;
		public bool? DisconnectParamsWhereDefinedByUser
		{
			get
			{
				return _DisconnectParamsWhereDefinedByUser;
			}
		}
		/// <summary>
		/// Sets the flag and its metadata immediately, without the full disconnect refresh.
		/// </summary>
		public void DisconnectParamsWhereDefinedByUserMark()
		{
			_DisconnectParamsWhereDefinedByUser = true;
			this.SetMeshData_Int("SubObject_NestingSupport_DisconnectParamsWhereDefinedByUser", 1);
		}
		public void DisconnectParamsWhereDefinedByUserReset()
		{
			_DisconnectParamsWhereDefinedByUser = false;
			this.SetMeshData_Int("SubObject_NestingSupport_DisconnectParamsWhereDefinedByUser", 0);
		}
		/// <summary>
		/// Central refresh of everything derived from the disconnect settings. Property setters,
		/// DisconnectAfterMillingSetFromNestingSettings, the finally block of Update and
		/// OnDeserialized all call it. It disposes the old visualizer, rewrites labels, type string
		/// and disconnect position, and finally recolors and rebuilds the visualizer.
		/// </summary>
		void _UpdateDisconnectParams()
		{
			if(_DisconnectVisualizer != null)
			{
				_DisconnectVisualizer.Dispose();
				_DisconnectVisualizer = null;
			}

			if(_DisconnectParamsWhereDefinedByUser == null)
				this.SetMeshData_Int("SubObject_NestingSupport_DisconnectParamsWhereDefinedByUser", -1);
			else
				this.SetMeshData_Int("SubObject_NestingSupport_DisconnectParamsWhereDefinedByUser", _DisconnectParamsWhereDefinedByUser.Value ? 1 : 0);

			//Reset meta data
			if(this.DisconnectAfterMillingType == DisconnectAfterMillingType.No || this.TriangleCount == 0 || this.DisconnectAfterMillingPercentage <= 0)
			{
				// A plain support: the type is No, the mesh is empty, or the effective percentage
				// is not positive. The disconnect position and parameters are removed so no stale
				// values remain in the metadata.
				this.SetSurfaceLabelToMesh(SurfaceType.NestingSupport);
				this.SetMeshData_String("SubObject_TypeString", "NestingSupport");
				this.ClearMeshData("SubObject_NestingSupport_DisconnectPosition");
				// Drops reuse the plain path but get the top/bottom surface label and their own
				// type string, which replace the values just written.
				if(IsDrop)
				{
					this.SetSurfaceLabelToMesh(SurfaceType.NestingSupportTopOrBottom);
					this.SetMeshData_String("SubObject_TypeString", "NestingSupport_TopHolder");
					this.ClearMeshData("SubObject_NestingSupport_DisconnectPosition");
				}
				this.ClearMeshData("SubObject_NestingSupport_DisconnectPercentage");
				this.ClearMeshData("SubObject_NestingSupport_DisconnectType");
			}
			else
			{
				// The disconnect case labels the whole mesh as disconnect-after-milling and stores
				// the type as its integer value.
				this.SetSurfaceLabelToMesh(SurfaceType.NestingSupportDisconnectAfterMilling);
				this.SetMeshData_String("SubObject_TypeString", "NestingSupport_DisconnectAfterMilling");
				this.ClearMeshData("SubObject_NestingSupport_DisconnectPosition");
				this.SetMeshData_Int("SubObject_NestingSupport_DisconnectType", (int)(this.DisconnectAfterMillingType));
				if(!double.IsNaN(this.DisconnectAfterMillingPercentage) && this.DisconnectAfterMillingPercentage > 0)
					this.SetMeshData_Double("SubObject_NestingSupport_DisconnectPercentage", this.DisconnectAfterMillingPercentage);
				else
				{
					this.ClearMeshData("SubObject_NestingSupport_DisconnectPercentage");
					this.ClearMeshData("SubObject_NestingSupport_DisconnectType");
				}
				// A drop keeps the disconnect label but overrides the type string.
				if(IsDrop)
				{
					this.SetMeshData_String("SubObject_TypeString", "NestingSupport_TopHolder");
				}
				Vec3 dp;
				// The Middle type, when the nesting asks it to respect material space, moves the
				// disconnect point toward the non-block end instead of using the object location.
				if(this.DisconnectAfterMillingType == DisconnectAfterMillingType.Middle
					&& !IsDrop
					&& Nesting != null
					&& Nesting.SupportPinTrimMiddlePositionRespectMaterialSpaceDistance
					)
				{
					dp = Location;
					Vec3 from = FromLocationGlobal;
					Vec3 to = ToLocationGlobal;
					Vec3 connectorAxis = to - from;
					if(!connectorAxis.isNaN_Or_Infinity)
					{
						bool isFromRecoMaterialBlock = FromReconstruction is MaterialBlock;
						bool isToRecoMaterialBlock = ToReconstruction is MaterialBlock;
						// The distance is measured from the From end unless only the From end is a
						// material block; then it is measured from the To end.
						if(isToRecoMaterialBlock || !isFromRecoMaterialBlock)
						{
							// Only the horizontal part of the connector counts, taken in the plane
							// normal to the machine axis. If it exceeds the reconstruction's block
							// minimum distance, the far end is pulled back onto the plane through
							// the point at that distance. Example: from (0,0,0), to (10,0,0), Z up
							// and distance 2 pull the far end to (2,0,0), so the midpoint is
							// (1,0,0). A connector 1.5 long keeps its plain midpoint.
							double requiredDistToMaterialBlockOnBoth = FromReconstruction.BlockMinmumDistance;
							CPlane guidePlane = new CPlane(Nesting.MachineAxisZ, from);
							Vec3 direction3DOnFrom = guidePlane.projectVector(connectorAxis);
							double directionLength3D = direction3DOnFrom.Length;
							if(directionLength3D > requiredDistToMaterialBlockOnBoth)
							{
								Vec3 conPos = from + direction3DOnFrom * (requiredDistToMaterialBlockOnBoth / directionLength3D);
								to = new CPlane(connectorAxis, conPos).projectPoint(to);
							}
						}
						else
						{
							double requiredDistToMaterialBlockOnBoth = ToReconstruction.BlockMinmumDistance;
							CPlane guidePlane = new CPlane(Nesting.MachineAxisZ, to);
							Vec3 direction3DOnTo = guidePlane.projectVector(-connectorAxis);
							double directionLength3D = direction3DOnTo.Length;
							if(directionLength3D > requiredDistToMaterialBlockOnBoth)
							{
								Vec3 conPos = to + direction3DOnTo * (requiredDistToMaterialBlockOnBoth / directionLength3D);
								from = new CPlane(-connectorAxis, conPos).projectPoint(from);
							}
						}
						// A NaN connector axis skips the trimming, so the position stays at
						// Location.
						dp = (to + from) * 0.5;
					}
					// The metadata stores the position in local coordinates, so the global point
					// is transformed by MatrixFromWorld before it is saved.
					dp = MatrixFromWorld * dp;
				}
				else
				{
					dp = MatrixFromWorld * Location;
				}
				if(this.DisconnectAfterMillingType == DisconnectAfterMillingType.Middle)
					this.SetMeshData_Point("SubObject_NestingSupport_DisconnectPosition", dp, false); //setting local position
				else
				{
					// For types other than Middle, the position is the average of vertices
					// carrying both the DisconnectOrDrop and Highlight labels; Update prepares the
					// highlight flags. With no matching vertex, the zero vector is stored.
					int verts = 0;
					dp = Vec3.Zero;
					for(int i = 0; i < VertexCount; i++)
					{
						Vertex v = GetVertexAt(i);
						if(v.FeatureLabelExists(FeatureLabel.DisconnectOrDrop) && v.FeatureLabelExists(FeatureLabel.HighlightFeatureLabel))
						{
							v.ActivateFeatureLabel(FeatureLabel.HighlightFeatureLabel);
							verts++;
							dp += v.Position;
						}
					}
					if(verts > 0)
						dp = dp * (1.0 / (double)verts);
					this.SetMeshData_Point("SubObject_NestingSupport_DisconnectPosition", dp, false);
				}
			}
			// Colors and visualizer are refreshed last so they read the metadata written above.
			UpdateNestingColors();
			UpdateDisconnectVisualizer();
		}
		/// <summary>
		/// Sets the render material by precedence. Plain or drop support colors come first, then
		/// the disconnect color; an end in a CNC file, a fixed connector and a stabilizer relation
		/// each override in that order. An invalid support is then tinted red, and the object is
		/// hidden when the nesting forbids display.
		/// </summary>
		public virtual void UpdateNestingColors()
		{
			// The freeform flag comes first because later overrides depend on IsFixedConnector and
			// IsInCNCFile, the same inputs that govern freeforming.
			UpdateFreeformFlag();
			if(this.DisconnectAfterMillingType == DisconnectAfterMillingType.No || this.TriangleCount == 0 || this.DisconnectAfterMillingPercentage <= 0)
			{
				this.RenderMaterial = ColorParams.GetRenderMaterial("Nesting.Support");

				if(IsDrop)
				{
					this.RenderMaterial = ColorParams.GetRenderMaterial("Nesting.SupportToTopOrBottom");
				}
			}
			else
			{
				this.RenderMaterial = ColorParams.GetRenderMaterial("Nesting.SupportDisconnectAfterMilling");
			}
			if(this.IsInCNCFile)
			{
				this.RenderMaterial = ColorParams.GetRenderMaterial("Nesting.ReconstructionInCNCFile");
			}
			else if(this.IsFixedConnector)
			{
				this.RenderMaterial = ColorParams.GetRenderMaterial("Nesting.FixedReconstruction");
			}
			else if(this.IsStabilizerOnOneOfBothReconstructions || DentalData.Config.ApplicationSettings.NestingSupportsAlwaysShowStabilizerEstimate)
			{
				// An explicit IsSupportUsedForNextStabilizer value wins; null falls back to the
				// estimate.
				if(IsSupportUsedForNextStabilizer.GetValueOrDefault(IsSupportUsedForNextStabilizerEstimate))
					this.RenderMaterial = ColorParams.GetRenderMaterial("Nesting.Stabilizer");
			}

			this.IlluminationColorFreeformingAllowedAdd = Color.FromArgb(10, 20, 20, 10);
			this.UseVertexColoring = false;
			if(this.IsInvalid)
			{
				this.ColorDiffuse = Color.Red;
				this.ColorSpecular = Color.Red;
			}
			if(!Nesting.NestingDisplayAllowed && this.Visible) this.Visible = false;
		}
		bool _IsInvalid;
		public bool IsInvalid
		{
			get { return _IsInvalid; }
			// Recolors only on change, so setting the same value twice costs nothing.
			set
			{
				if(_IsInvalid != value)
				{
					_IsInvalid = value;
					UpdateNestingColors();
				}
			}
		}

		/// <summary>
		/// Decides whether the user may drag this support and keeps the up/down drag arrow in step.
		/// Nothing changes while the nesting is temporarily hidden.
		/// </summary>
		public virtual void UpdateFreeformFlag()
		{
			if(Nesting.IsTemporaryHiddenNesting)
				return; //nothing to do

			// Freeforming is off in the Default, ArrangeObjects and holder-clamp definition GUI
			// modes and for an empty mesh; otherwise it is allowed unless the support is fixed or
			// already written to a CNC file.
			if(this.Nesting.NestingGUIMode == NestingGUIMode.Default ||
				this.Nesting.NestingGUIMode == NestingGUIMode.ArrangeObjects ||
				this.TriangleCount == 0 ||
				this.Nesting.NestingGUIMode == NestingGUIMode.DefineHolderClampOpenAreaDefinitionOnReconstructions
				)
				this.FreeformingAllowed = false; 
			else 
				this.FreeformingAllowed = !this.IsFixedConnector && !this.IsInCNCFile;

			// Drops never get an arrow, even when freeforming is allowed.
			if(this.FreeformingAllowed && !this.IsDrop)
			{
				#region FreeformingAllowed arrow
				// An arrow disposed elsewhere is dropped here so that a fresh one is created
				// below.
				if(_FreeformUpDownArrow != null && _FreeformUpDownArrow.IsDisposedViewerObject)
					_FreeformUpDownArrow = null;
				double arrowlength = 3.0;
				Vec3 startPoint = this.Location;
				// The arrow starts where a ray from the object location along the machine axis
				// meets this mesh, or at the location itself when there is no hit. It is 3 units
				// long.
				ObjectPartInfo hitinfo = this.findRayIntersection(new Ray(startPoint, this.Nesting.MachineAxisZ));
				if(hitinfo != null)
					startPoint = hitinfo.LocationGlobal;
				LineSegment ls = new LineSegment(startPoint, startPoint + this.Nesting.MachineAxisZ * arrowlength);
				if(_FreeformUpDownArrow == null)
				{
					// The arrow holds only a WeakReferenceT to its support. It is excluded from
					// serialization, is not itself freeformable, and acts as a hollow mouse
					// collider that refers back to its parent.
					_FreeformUpDownArrow = new DragArrow(this, this.Viewer, ls);
					_FreeformUpDownArrow.RenderMaterial = RenderMaterial.GetDefaultRenderMaterial(Color.Green);
					_FreeformUpDownArrow.IsAddedToViewer = true;
					_FreeformUpDownArrow.SerializationDisabled = true;
					_FreeformUpDownArrow.IsMouseCollider = MouseColliderState.HollowObjectWithParentReferenceForExport;
					_FreeformUpDownArrow.FreeformingAllowed = false;
					_FreeformUpDownArrow.DrawStyle3D = DrawStyle3D.Default;
				}
				else
				{
					_FreeformUpDownArrow.LineSegment = ls;
				}
				// The arrow's diffuse and specular colors are reset after both creation and reuse.
				FreeformDragArrowResetColor();
				#endregion
			}
			else
			{
				// Whenever the arrow is not wanted, it is disposed so no orphan stays in the
				// viewer.
				if(_FreeformUpDownArrow != null)
				{
					_FreeformUpDownArrow.Dispose();
					_FreeformUpDownArrow = null;
				}
			}

		}
		#region DragArrow class

		/// <summary>
		/// Arrow handle used for dragging a support. It reaches its support through a
		/// WeakReferenceT, and Dispose clears that reference.
		/// </summary>
		[Serializable]
		public class DragArrow : ArrowObject
		{
			WeakReferenceT<Support> supRef;

			public DragArrow(Support sup, Viewer viewer, LineSegment ls)
				: base(viewer, ls)
			{
				this.supRef = new WeakReferenceT<Support>(sup);
			}
			protected override void Dispose(bool disposing)
			{
				this.supRef = null;
				base.Dispose(disposing);
			}
			public Support Support
			{
				get
				{
					// After Dispose the reference is null and this returns null.
					if(this.supRef != null)
						return this.supRef.Target;
					return null;
				}
			}
		}
		/// <summary>
		/// NonSerialized, so it is null after deserialization until UpdateFreeformFlag recreates
		/// it.
		/// </summary>
		[NonSerialized]
		DragArrow _FreeformUpDownArrow;
		public DragArrow FreeformUpDownArrow
		{
			get
			{
				return _FreeformUpDownArrow;
			}
		}
		public void FreeformDragArrowResetColor()
		{
			if(_FreeformUpDownArrow != null)
			{
				_FreeformUpDownArrow.SetColorDiffuseAndSpecular(Color.LightGreen);
			}
		}
		#endregion

		#region visualization of the support surface for "disconnect after milling" feature
		/// <summary>
		/// NonSerialized; it is rebuilt by UpdateDisconnectVisualizer after the disconnect metadata
		/// is refreshed.
		/// </summary>
		[NonSerialized]
		DisconnectVisualizer _DisconnectVisualizer;

		/// <summary>
		/// Rebuilds the marker objects for the disconnect position. It needs both reconstructions,
		/// a type other than No, a non-empty mesh and a valid stored disconnect position. A
		/// temporarily hidden nesting only gets a visibility update, and the existing visualizer is
		/// left as is.
		/// </summary>
		public void UpdateDisconnectVisualizer()
		{
			if(this.Nesting.IsTemporaryHiddenNesting)
			{
				if(!this.Nesting.NestingDisplayAllowed && this.Visible)
					this.Visible = false;
				return;
			}
			if(_DisconnectVisualizer != null)
			{
				_DisconnectVisualizer.Dispose();
				_DisconnectVisualizer = null;
			}
			if(m_fromReco == null
				|| m_toReco == null
				|| this.DisconnectAfterMillingType == DisconnectAfterMillingType.No
				|| this.TriangleCount == 0
				|| this.GetMeshData_Point("SubObject_NestingSupport_DisconnectPosition", true).GetValueOrDefault(Vec3.NaN).isNaN_Or_Infinity)
				return;
			_DisconnectVisualizer = new DisconnectVisualizer(this);
		}

		/// <summary>
		/// Owns the box and text markers it adds to the viewer. Dispose disposes each of them and
		/// nulls the list, so a second Dispose does nothing.
		/// </summary>
		public class DisconnectVisualizer : IDisposable
		{
			List<ViewerObject> objs;
			public void Dispose()
			{
				this.Clear();
			}
			void Clear()
			{
				if(objs != null)
				{
					foreach(ViewerObject vo in objs)
						vo.Dispose();
					objs = null;
				}
			}

			public DisconnectVisualizer(Support s)
			{
				// The percentage becomes a fraction in [0.1, 1], with NaN or infinity treated as
				// 1. For example, 35 gives 0.35, 5 gives 0.1 and 150 gives 1.
				double p = s.DisconnectAfterMillingPercentage / 100.0;

				if(double.IsNaN(p) || double.IsInfinity(p))
					p = 1;
				else if(p <= 0.1)
					p = 0.1;
				else if(p > 1.0)
					p = 1.0;

				// Reads the local disconnect position that _UpdateDisconnectParams stored. Without
				// a valid one, no markers are made and objs stays null.
				Vec3 posOfDisc = s.GetMeshData_Point("SubObject_NestingSupport_DisconnectPosition", true).GetValueOrDefault(Vec3.NaN);


				if(!(p > 0) || posOfDisc.isNaN_Or_Infinity)
					return;
				objs = new List<ViewerObject>();
				Vec3 supDirection = s.SupportDirection.GetNormalized();

				// Builds a frame around the support: its direction, the default up axis projected
				// perpendicular to it, and their cross product as the side axis.
				Vec3 tmpDir = new CPlane(supDirection, 0.0).projectVector(s.CalculateDefaultSupportAxisZ()).GetNormalized();
				Vec3 topDir = (supDirection).Cross(tmpDir).GetNormalized();

				// A full disconnect (p at least 0.99) shows one pink slab across the support. A
				// partial one shows two slabs offset by 0.6 of the diameter either side, with
				// widths scaled by p and a false color for p. For p=0.5 and diameter 2, each slab
				// is centered 1.2 from the position with cross extent 0.6.
				if(p >= 0.99)
				{
					OBox3 obb = new OBox3(posOfDisc, supDirection * 0.01, tmpDir * s.Diameter * 0.7 * p, topDir * s.Diameter * 0.7);
					objs.Add(s.Viewer.AddBoxMarker(obb, p >= 0.99 ? Color.Pink : DentalBaseNatives.FalseColor(p, 0.0, 1.0)));
				}
				else
				{
					OBox3 obb = new OBox3(posOfDisc + tmpDir * s.Diameter * 0.6, supDirection * 0.01, tmpDir * s.Diameter * 0.6 * p, topDir * s.Diameter * 0.7);
					objs.Add(s.Viewer.AddBoxMarker(obb, p >= 0.99 ? Color.Pink : DentalBaseNatives.FalseColor(p, 0.0, 1.0)));
					OBox3 obb2 = new OBox3(posOfDisc - tmpDir * s.Diameter * 0.6, supDirection * 0.01, tmpDir * s.Diameter * 0.6 * p, topDir * s.Diameter * 0.7);
					objs.Add(s.Viewer.AddBoxMarker(obb2, p >= 0.99 ? Color.Pink : DentalBaseNatives.FalseColor(p, 0.0, 1.0)));
				}
				// A yellow label at 1.2 diameters to the side shows the clamped fraction rounded
				// to a percent, for example "50%".
				var mark = s.Viewer.AddTextMarker(posOfDisc + tmpDir * s.Diameter * 1.2, (((int)Math.Round(p * 100))).ToString() + "%", 1.5, Color.Yellow);
				objs.Add(mark);
			}
		}
		#endregion

		public int SupportID
		{
			// The constructor already assigns an ID; this lazy path only covers a negative ID with
			// a nesting present. Once assigned, the ID is never changed.
			get
			{
				if(m_SupportID < 0 && this.Nesting != null)
					m_SupportID = this.Nesting.AcquireNextValidSupportID();
				return m_SupportID;
			}
		}
		int m_SupportID = -1; //unique id that will be never changed during the life time of this object

		/// <summary>
		/// Changed only through Diameter or the stabilizer defaults in Update; a new value needs a
		/// call to Update to affect the mesh.
		/// </summary>
		double m_Diameter;
		public static double minSelfConnectDistance = 10;

		/// <summary>
		/// Each end is either an explicit reconstruction with a global point, or an ObjectPartInfo.
		/// The getters prefer the explicit fields, and a NaN location means the part info supplies
		/// the point.
		/// </summary>
		Reconstruction m_fromReco = null;
		Reconstruction m_toReco = null;
		ObjectPartInfo m_from;
		ObjectPartInfo m_to;
		Vec3 m_fromLocationGlobal = Vec3.NaN;
		Vec3 m_toLocationGlobal = Vec3.NaN;
		Nesting m_Nesting;

		/// <summary>
		/// Stores both ends, the diameter and the limits, then builds the mesh through Update,
		/// which may copy a given mesh instead. On failure the object is disposed and throws,
		/// unless the no-throw flag is set; then the caller receives the disposed object and must
		/// check it, as CreateOrUpdateSingleSupportToHolder does through TriangleCount.
		/// </summary>
		public Support(Nesting nesting, Reconstruction fromReco, Vec3 FromLocationGlobal, Reconstruction toReco, Vec3 ToLocationGlobal, double diameter, bool addToViewer, ViewerObject copyTHisMeshInsteadOfUpdate, ViewerObject MaterialBlockColliderIncludingDistanceMarker, double? allowSmallerDiameterMinimum, double? diameterIncreaseAllowed = null, AsyncOperationWatchDog asyncOperationWatchDog = null, bool doNotThrowExceptionsButReturnEmptyMeshInsteadForPerformanceReasons = false, ViewerObject MaterialBlockSupportHolderAreaTemporary = null)
			: base(nesting.Scene)
		{
			m_SupportID = nesting.AcquireNextValidSupportID();
			this.m_Nesting = nesting;
			// The ends are written to fields rather than through the setters, so registration with
			// the reconstructions happens only after Update succeeds.
			this.m_fromReco = fromReco;
			this.m_fromLocationGlobal = FromLocationGlobal;
			this.m_toLocationGlobal = ToLocationGlobal;

			this.m_toReco = toReco;

			this.m_Diameter = diameter;
			this.DiameterIncreaseAllowed = diameterIncreaseAllowed;
			NameShort = DentalConfig.ConfigBase.Translation["Nesting.Support"];

			this.DiameterMinimumAllowed = allowSmallerDiameterMinimum;

			if(this.Update(false, copyTHisMeshInsteadOfUpdate, MaterialBlockColliderIncludingDistanceMarker, MaterialBlockSupportHolderAreaTemporary, asyncOperationWatchDog) != RetVal.OK)
			{
				this.Dispose();
				if(!doNotThrowExceptionsButReturnEmptyMeshInsteadForPerformanceReasons)
					throw new SupportCreationException("Could not create nesting-support!");
				return;
			}
			// Registering only after a successful Update keeps failed supports out of the
			// reconstructions' support lists.
			this.FromReconstruction.RegisterSupport(this);
			this.ToReconstruction.RegisterSupport(this);

			if(addToViewer)
				IsAddedToViewer = true;
		}


		/// <summary>
		/// Moves one end to newPosition, optionally re-aims the opposite end, and rebuilds through
		/// Update. Temporary colliders are built here only when none are supplied, and the finally
		/// block disposes only what was built here.
		/// </summary>
		public RetVal UpdateByOneSide(
		Reconstruction onThisReconstruction
		, Vec3 newPosition
		, bool makePlanarOnToMaterialBlockOrStabilizerIfPossible
		, bool makeOrthogonalIfPossible
		, bool makePlanarOnOtherSide
		, ViewerObject MaterialBlockColliderIncludingDistanceMarker = null
		, ViewerObject MaterialBlockSupportHolderAreaTemporary = null
		)
		{
			bool createdTemp = false;

			bool HolderAreaTempOK = false;
			if(MaterialBlockColliderIncludingDistanceMarker == null)
			{
				// The temporary holder area is built only while no collider was supplied and none
				// was passed in that has triangles.
				if(MaterialBlockSupportHolderAreaTemporary == null || MaterialBlockSupportHolderAreaTemporary.TriangleCount == 0)
				{
					// If the From end is the holder area, the collider or the pre-stamp-out block,
					// the holder area is shifted relative to the To reconstruction, and the axis
					// is negated so it still points from the reconstruction toward the holder.
					bool useFromReco = FromReconstruction == Nesting.MaterialBlockSupportHolderArea || FromReconstruction == MaterialBlockColliderIncludingDistanceMarker || FromReconstruction == Nesting.MaterialBlockBeforeFirstStampOut;
					MaterialBlockSupportHolderAreaTemporary = CreateMaterialBlockSupportHolderAreaTemporary(Nesting, useFromReco ? ToReconstruction : FromReconstruction, (ToLocationGlobal - FromLocationGlobal) * (useFromReco ? -1 : 1));
					if(MaterialBlockSupportHolderAreaTemporary != null)
						HolderAreaTempOK = true;
				}
				MaterialBlockColliderIncludingDistanceMarker = CreateMaterialBlockIncludingDistanceMarkersTemporary(Nesting, Nesting.MaterialBlockSupportHolderArea, FromReconstruction, ToReconstruction, MaterialBlockSupportHolderAreaTemporary);
				if(MaterialBlockColliderIncludingDistanceMarker != null)
					createdTemp = true;
			}

			try
			{
				// With preform placement, a nesting that needs no support refuses the edit. A
				// non-interactive preform rebuilds in place and ignores the new position.
				if(this.Nesting != null && this.Nesting.PreformPlacementUsed)
				{
					if(!this.Nesting.PreformPlacementRequiresSupport)
						return RetVal.NO_SUCCESS;
					if(!this.Nesting.PreformPlacementRequiresSupportInteractive)
						return Update(false, null, MaterialBlockColliderIncludingDistanceMarker, MaterialBlockSupportHolderAreaTemporary);
				}
				// A NaN position or an empty or missing target reconstruction is rejected before
				// any end is touched.
				if(newPosition.isNaN_Or_Infinity
					|| onThisReconstruction == null
					|| onThisReconstruction.TriangleCount == 0
					)
					return RetVal.ERROR;
				Vec3 axisZ = CalculateDefaultSupportAxisZ(onThisReconstruction);
				CPlane plane = new CPlane(axisZ, 0.0);

				// With a border dummy on one end, no end is moved here and the support is only
				// rebuilt by Update; dummies on both ends are an error.
				if(FromReconstruction is MaterialBlockBorderDummy || ToReconstruction is MaterialBlockBorderDummy)
				{
					if(FromReconstruction is MaterialBlockBorderDummy && ToReconstruction is MaterialBlockBorderDummy)
						return RetVal.ERROR;
				}
				else if(
					onThisReconstruction == FromReconstruction
					|| (ToReconstruction != onThisReconstruction && newPosition.distanceTo(ToLocationGlobal) > newPosition.distanceTo(FromLocationGlobal))
					)
				{
					// The From end is moved when it is the given reconstruction, or when the
					// target is not the To end and newPosition is closer to From. For example,
					// distances 3 to From and 8 to To move From.
					this.m_fromLocationGlobal = newPosition;
					// Re-aiming only applies when the opposite To end is a material block or
					// stabilizer and the two ends differ.
					if(makePlanarOnToMaterialBlockOrStabilizerIfPossible 
						&& this.ToReconstruction != null 
						&& this.FromReconstruction != null 
						&& this.ToReconstruction != this.FromReconstruction)
					{
						if(
							ToReconstruction is MaterialBlock
							|| ToReconstruction is Stabilizer
							)
						{
							Vec3 dirPlane = plane.projectVector(this.m_toLocationGlobal - this.m_fromLocationGlobal);
							bool testGoodIfSuccessful = false;
							// First tries a ray along the From surface's smoothed normal,
							// flattened into the horizontal plane. It searches up to 1.6 times the
							// current horizontal length plus 5, so a length of 10 searches 21. A
							// hit is accepted only if its normal's dot product with the ray is
							// below 0.2.
							if(makeOrthogonalIfPossible)
							{
								ObjectPartInfo pointOnFrom = FromReconstruction.findNearestPoint(this.FromLocationGlobal);
								if(pointOnFrom != null)
								{
									if(!pointOnFrom.Vertex.IsNull)
									{
										Vec3 normOnFromNoZ = plane.projectVector(FromReconstruction.CalculateSmoothedNormal(pointOnFrom.Vertex, 20, 1.0));
										if(!normOnFromNoZ.isNaN_Or_Infinity && normOnFromNoZ.Length > 0.1)
										{
											Vec3 normOnFromNoZ_Normalized = normOnFromNoZ.GetNormalized();
											Ray ray = new Ray(FromLocationGlobal, normOnFromNoZ_Normalized);
											// A material block is tested through the
											// distance-marker collider when one exists, so the end
											// lands outside the required empty space.
											ObjectPartInfo testHitPt = (ToReconstruction is MaterialBlock && MaterialBlockColliderIncludingDistanceMarker != null
												? MaterialBlockColliderIncludingDistanceMarker
												: ToReconstruction).findRayIntersection(ray, 0, dirPlane.Length * 1.6 + 5);
											if(testHitPt != null)
											{
												if(testHitPt.NormalGlobal.Dot(ray.Direction) < 0.2)
												{
													this.m_toLocationGlobal = testHitPt.LocationGlobal;
													testGoodIfSuccessful = true;
												}
											}
										}
									}
								}
							}
							// Fallback: a horizontal ray along the current connector direction
							// with range 1.6 times its length plus 1. It is skipped when the
							// horizontal length is 0.1 or less.
							if(!testGoodIfSuccessful)
							{
								Vec3 dirPlane2 = dirPlane;
								if(dirPlane2.Length > 0.1)
								{
									Ray ray = new Ray(this.m_fromLocationGlobal, dirPlane2);
									ObjectPartInfo testHitPt = (ToReconstruction is MaterialBlock && MaterialBlockColliderIncludingDistanceMarker != null
										? MaterialBlockColliderIncludingDistanceMarker
										: ToReconstruction).findRayIntersection(ray, 0, dirPlane2.Length * 1.6 + 1);
									if(testHitPt != null)
									{
										if(testHitPt.NormalGlobal.Dot(ray.Direction) < 0.2)
											this.m_toLocationGlobal = testHitPt.LocationGlobal;
									}
								}
							}
						}
					}
					// Moves the To end to the nearest point of the To object (or collider) from
					// the To end projected onto the horizontal plane through From. This makes the
					// support roughly level.
					if(makePlanarOnOtherSide && this.ToReconstruction != null)
					{
						ObjectPartInfo toTst = (ToReconstruction is MaterialBlock && MaterialBlockColliderIncludingDistanceMarker != null
							? MaterialBlockColliderIncludingDistanceMarker
							: ToReconstruction).findNearestPoint(new CPlane(axisZ, m_fromLocationGlobal).projectPoint(this.m_toLocationGlobal));
						if(toTst != null)
							this.m_toLocationGlobal = toTst.LocationGlobal;
					}
				}
				else if(onThisReconstruction == this.ToReconstruction)
				{
					// Mirror of the From case, with the roles of the two ends swapped: To is moved
					// and From is re-aimed or levelled.
					this.m_toLocationGlobal = newPosition;
					if(makePlanarOnToMaterialBlockOrStabilizerIfPossible 
						&& this.ToReconstruction != null 
						&& this.FromReconstruction != null 
						&& this.ToReconstruction != this.FromReconstruction)
					{
						if(
							FromReconstruction is MaterialBlock
							|| FromReconstruction is Stabilizer
							)
						{
							Vec3 dirPlane = new CPlane(axisZ, 0.0).projectVector(this.m_fromLocationGlobal - this.m_toLocationGlobal);
							bool testGoodIfSuccessful = false;
							if(makeOrthogonalIfPossible)
							{
								ObjectPartInfo pointOnTo = ToReconstruction.findNearestPoint(this.ToLocationGlobal);
								if(pointOnTo != null)
								{
									if(!pointOnTo.Vertex.IsNull)
									{
										Vec3 normOnFromNoZ = plane.projectVector(ToReconstruction.CalculateSmoothedNormal(pointOnTo.Vertex, 20, 1.0));
										if(!normOnFromNoZ.isNaN_Or_Infinity && normOnFromNoZ.Length > 0.1)
										{
											Vec3 normOnFromNoZ_Normalized = normOnFromNoZ.GetNormalized();
											Ray ray = new Ray(ToLocationGlobal, normOnFromNoZ_Normalized);
											ObjectPartInfo testHitPt = (FromReconstruction is MaterialBlock && MaterialBlockColliderIncludingDistanceMarker != null
												? MaterialBlockColliderIncludingDistanceMarker
												: FromReconstruction).findRayIntersection(ray, 0, dirPlane.Length * 1.6 + 5);
											if(testHitPt != null)
											{
												if(testHitPt.NormalGlobal.Dot(ray.Direction) < 0.2)
												{
													this.m_fromLocationGlobal = testHitPt.LocationGlobal;
													testGoodIfSuccessful = true;
												}
											}
										}
									}
								}
							}
							if(!testGoodIfSuccessful)
							{
								Vec3 dirPlane2 = dirPlane;
								if(dirPlane2.Length > 0.1)
								{
									Ray ray = new Ray(this.m_toLocationGlobal, dirPlane2);
									ObjectPartInfo testHitPt = (FromReconstruction is MaterialBlock && MaterialBlockColliderIncludingDistanceMarker != null
										? MaterialBlockColliderIncludingDistanceMarker
										: FromReconstruction).findRayIntersection(ray, 0, dirPlane2.Length * 1.6 + 1);
									if(testHitPt != null)
									{
										if(testHitPt.NormalGlobal.Dot(ray.Direction) < 0.2)
											this.m_fromLocationGlobal = testHitPt.LocationGlobal;
									}
								}
							}
						}
					}
					if(makePlanarOnOtherSide && this.FromReconstruction != null)
					{
						ObjectPartInfo fromTst = (FromReconstruction is MaterialBlock && MaterialBlockColliderIncludingDistanceMarker != null
							? MaterialBlockColliderIncludingDistanceMarker
							: FromReconstruction).findNearestPoint(new CPlane(axisZ, m_toLocationGlobal).projectPoint(this.m_fromLocationGlobal));
						if(fromTst != null)
							this.m_fromLocationGlobal = fromTst.LocationGlobal;
					}
				}
				else
				{
					// The target reconstruction is neither end, and the distance rule did not
					// select From.
					return RetVal.ERROR;
				}
				// Always rebuilds with large changes allowed and without a mesh to copy.
				return this.Update(false, null, MaterialBlockColliderIncludingDistanceMarker, MaterialBlockSupportHolderAreaTemporary);
			}
			finally
			{
				// Only disposes colliders this call created; colliders supplied by the caller
				// remain owned by the caller.
				if(createdTemp && MaterialBlockColliderIncludingDistanceMarker != null)
					MaterialBlockColliderIncludingDistanceMarker.Dispose();
				if(HolderAreaTempOK && MaterialBlockSupportHolderAreaTemporary != null)
					MaterialBlockSupportHolderAreaTemporary.Dispose();
			}
		}

		public double Diameter
		{
			get
			{
				return this.m_Diameter;
			}
			// Stores the value without rebuilding; the mesh keeps its old thickness until Update
			// runs.
			set
			{
				this.m_Diameter = value;
			}
		}

		double? _DiameterMinimumAllowed;
		/// <summary>
		/// NaN is normalized to null, so consumers only need to check for null.
		/// </summary>
		public double? DiameterMinimumAllowed
		{
			get { return this._DiameterMinimumAllowed; }
			set
			{
				if(value != null && double.IsNaN(value.Value))
				{
					this._DiameterMinimumAllowed = null;
					return;
				}
				this._DiameterMinimumAllowed = value;
			}
		}
		double? _DiameterIncreaseAllowed;
		/// <summary>
		/// Same NaN-to-null rule as DiameterMinimumAllowed. Update halves this value into the
		/// radius increase allowed on failure.
		/// </summary>
		public double? DiameterIncreaseAllowed
		{
			get { return this._DiameterIncreaseAllowed; }
			set
			{
				if(value != null && double.IsNaN(value.Value))
				{
					this._DiameterIncreaseAllowed = null;
					return;
				}
				this._DiameterIncreaseAllowed = value;
			}
		}



		/// <summary>
		/// Returns false when the straight segment from one point to the other hits any non-empty
		/// reconstruction, any of their supports or the material block. A null nesting also returns
		/// false.
		/// </summary>
		public static bool IsSupportPossible(Nesting nesting, ObjectPartInfo from, ObjectPartInfo to)
		{
			if(nesting == null)
				return false;
			bool conn = false;

			List<ViewerObject> check = new List<ViewerObject>();
			foreach(Reconstruction rec in nesting.Reconstructions)
			{
				if(rec == null || rec.TriangleCount == 0)
					continue;
				check.Add(rec);
				foreach(Support s in rec.Supports)
					check.Add(s);
			}
			if(nesting.MaterialBlock != null)
				check.Add(nesting.MaterialBlock);

			foreach(ViewerObject obj in check)
			{
				double startDist = 0;
				// On the start object the test begins 1 unit along the ray, and on the end object
				// it stops 1 unit short, so the surfaces being connected do not count as hits. For
				// a length of 12, the start object is tested over [1,12] and the end object over
				// [0,11].
				double maxDist = from.LocationGlobal.distanceTo(to.LocationGlobal);

				// A material block also counts as the start object when the start lies on a block
				// or on the holder area. The else means an object that is both start and end only
				// gets the start offset.
				if(obj == from.ViewerObject || (
					obj is MaterialBlock && (from.ViewerObject is MaterialBlock || (from.ViewerObject == nesting.MaterialBlockSupportHolderArea))
					))
					startDist++;
				else if(obj == to.ViewerObject || (
					obj is MaterialBlock && (to.ViewerObject is MaterialBlock || (to.ViewerObject == nesting.MaterialBlockSupportHolderArea))
					))
					maxDist--;

				Ray ray = new Ray(from.LocationGlobal, to.LocationGlobal - from.LocationGlobal);
				ObjectPartInfo tst = obj.findRayIntersection(ray, startDist, maxDist);
				if(tst != null)
				{
					tst.LocationGlobal.distanceTo(from.LocationGlobal);
					conn = true;
					break;
				}
			}
			return !conn;
		}

		public Vec3 SupportDirection
		{
			get
			{
				// A NaN or infinite vector is returned as is, without normalizing.
				Vec3 r = this.SupportVector;
				if(r.isNaN_Or_Infinity)
					return r;
				return r.GetNormalized();
			}
		}

		public Vec3 SupportVector
		{
			get
			{
				return ToLocationGlobal - FromLocationGlobal;
			}
		}
		/// <summary>
		/// Convenience overload: no mesh to copy, and the colliders are built internally.
		/// </summary>
		public RetVal Update(bool dontAllowLargeChanges)
		{
			return Update(dontAllowLargeChanges, null, null, null);
		}

		/// <summary>
		/// On failure the support is tinted red, and optionally each connectable end reconstruction
		/// is queued for a later support update. On success the normal colors are reapplied.
		/// </summary>
		public bool UpdateAndColorOnFail(bool dontAllowLargeChanges, bool enqueueToPendingSupportsOnFail = false)
		{
			if(this.Update(dontAllowLargeChanges) != RetVal.OK)
			{
				this.ColorDiffuse = Color.Red;
				this.ColorSpecular = Color.Red;
				if(enqueueToPendingSupportsOnFail)
				{
					if(this.FromReconstruction.IsConnectable)
						this.Nesting.UpdateSupportsEnqueue(this.FromReconstruction, true);
					if(this.ToReconstruction.IsConnectable)
						this.Nesting.UpdateSupportsEnqueue(this.ToReconstruction, true);
				}
				return false;
			}
			UpdateNestingColors();
			return true;
		}




		/// <summary>
		/// Rebuilds the support mesh and its metadata from the current ends. Exceptions in the main
		/// block turn into NO_SUCCESS and UserBreakException into CANCELLED. The inner finally
		/// always runs _UpdateDisconnectParams, and the outer finally disposes the temporary
		/// colliders made here.
		/// </summary>
		public RetVal Update(bool dontAllowLargeChanges, ViewerObject copyFromTHisMeshInsteadOfUpdate, ViewerObject MaterialBlockColliderIncludingDistanceMarker, ViewerObject MaterialBlockSupportHolderAreaAdjusted, AsyncOperationWatchDog asyncOperationWatchDog = null)
		{
			// Supports on FixedReconstructions may only be filled by copying a mesh; recalculation
			// is refused.
			if(copyFromTHisMeshInsteadOfUpdate == null
				&& (ToReconstruction is FixedReconstructions || FromReconstruction is FixedReconstructions)
				)
			{
				return RetVal.AccessDenied;
			}
			// A missing From end returns NO_SUCCESS. AccessDenied is returned only for a disposed
			// end that is a material block.
			if(FromReconstruction == null || FromReconstruction.IsDisposedViewerObject)
			{
				if(FromReconstruction is MaterialBlock)
					return RetVal.AccessDenied;
				return RetVal.NO_SUCCESS;
			}
			if(ToReconstruction == null || ToReconstruction.IsDisposedViewerObject)
			{
				if(ToReconstruction is MaterialBlock)
					return RetVal.AccessDenied;
				return RetVal.NO_SUCCESS;
			}
			if(asyncOperationWatchDog != null && asyncOperationWatchDog.CancellationPending)
				return RetVal.CANCELLED;
			// Set for a non-interactive preform. It skips collider creation and selects the
			// screw-channel construction further down.
			bool callerPostProcessWarningTemporaryHackDontRecalculateSupport = false;
			if(this.Nesting != null && this.Nesting.PreformPlacementUsed)
			{
				if(!this.Nesting.PreformPlacementRequiresSupport)
					return RetVal.NO_SUCCESS;
				if(!this.Nesting.PreformPlacementRequiresSupportInteractive)
					callerPostProcessWarningTemporaryHackDontRecalculateSupport = true;
			}

			bool createdTemp = false;
			bool HolderAreaTempOK = false;

			if(copyFromTHisMeshInsteadOfUpdate == null
				&& !callerPostProcessWarningTemporaryHackDontRecalculateSupport
				)
			{
				// A supplied non-empty holder area is used as is; otherwise a shifted copy is made
				// relative to the reconstruction side.
				if(MaterialBlockSupportHolderAreaAdjusted == null || MaterialBlockSupportHolderAreaAdjusted.TriangleCount == 0)
				{
					bool useFromReco = FromReconstruction == Nesting.MaterialBlockSupportHolderArea || FromReconstruction == MaterialBlockColliderIncludingDistanceMarker || FromReconstruction == Nesting.MaterialBlockBeforeFirstStampOut;
					MaterialBlockSupportHolderAreaAdjusted = CreateMaterialBlockSupportHolderAreaTemporary(Nesting, useFromReco ? ToReconstruction : FromReconstruction, (ToLocationGlobal - FromLocationGlobal) * (useFromReco ? -1 : 1));
					if(MaterialBlockSupportHolderAreaAdjusted != null)
						HolderAreaTempOK = true;
				}
				if(MaterialBlockColliderIncludingDistanceMarker == null)
				{
					MaterialBlockColliderIncludingDistanceMarker = CreateMaterialBlockIncludingDistanceMarkersTemporary(Nesting, Nesting.MaterialBlockSupportHolderArea, FromReconstruction, ToReconstruction, MaterialBlockSupportHolderAreaAdjusted);
					if(MaterialBlockColliderIncludingDistanceMarker != null)
						createdTemp = true;
				}
			}

			// In the screw-channel mode, any supplied collider is ignored as well.
			if(callerPostProcessWarningTemporaryHackDontRecalculateSupport)
				MaterialBlockColliderIncludingDistanceMarker = null;

			try
			{
				Vec3 axisZ = CalculateDefaultSupportAxisZ(FromReconstruction, ToReconstruction);
				using(new BenchmarkToken("Support.Update"))
				{
					if(Nesting.NestingShowDebugArrows)
					{
						this.Nesting.Scene.AddDebugArrow(this.FromLocationGlobal + axisZ * 0.5, this.ToLocationGlobal + axisZ * 0.5, Color.Goldenrod);
					}
					// Guarantees an ID before it is used in metadata keys below.
					if(m_SupportID < 0)
						m_SupportID = this.Nesting.AcquireNextValidSupportID();

					ViewerObject uu = null;

					try
					{
						// A support without a mesh is new, so it is always built at the requested
						// size.
						if(this.TriangleCount <= 0)
							dontAllowLargeChanges = false; //if this support is new create a new one with the desired size

						// Captured to compare with the box after the rebuild; only a real
						// geometric change marks the nesting output stale.
						OBox3 boundingBoxBefore = this.GetBoundingBoxO_XY(axisZ);
						Vec3 delta = this.SupportVector;

						if(FromReconstruction == null || ToReconstruction == null)
							throw new SupportCreationException("Invalid Support");

						// Ends pointing at the holder area, the collider or the pre-stamp-out
						// block are rebound to the nesting's material block through the setters,
						// which also move the registration.
						if(FromReconstruction == this.Nesting.MaterialBlockSupportHolderArea
							|| FromReconstruction == MaterialBlockColliderIncludingDistanceMarker
							|| FromReconstruction == this.Nesting.MaterialBlockBeforeFirstStampOut
							)
						{
							FromReconstruction = this.Nesting.MaterialBlock;
						}
						if(ToReconstruction == this.Nesting.MaterialBlockSupportHolderArea
							|| ToReconstruction == MaterialBlockColliderIncludingDistanceMarker
							|| ToReconstruction == this.Nesting.MaterialBlockBeforeFirstStampOut
							)
						{
							ToReconstruction = this.Nesting.MaterialBlock;
						}


						#region create the support
						bool materialBlockFrom = false;
						bool materialBlockTo = false;
						bool meshCopied = false;
						// Copy path: used when a different source mesh is given that has
						// triangles, or when either end has no vertices. The mesh and matrix are
						// taken over and the metadata cleared. An empty copy returns OK at once,
						// and the finally block still refreshes the disconnect data.
						if(copyFromTHisMeshInsteadOfUpdate != this && copyFromTHisMeshInsteadOfUpdate != null)
						{
							if(copyFromTHisMeshInsteadOfUpdate.TriangleCount > 0
								|| ToReconstruction.VertexCount == 0 || FromReconstruction.VertexCount == 0)
							{
								this.ApplyTransformationToMesh();
								this.CopyMeshFrom(copyFromTHisMeshInsteadOfUpdate);
								this.ClearMeshData();
								this.MatrixToWorld = copyFromTHisMeshInsteadOfUpdate.MatrixToWorld;
								this.ApplyTransformationToMesh();
								if(this.TriangleCount == 0)
								{
									SetMeshData_Int("ViewerFreeformingChangedThisSupport", null);
									return RetVal.OK;
								}
								// The block flags come from the stored ends rather than the local
								// variables, because the copied mesh was not built here.
								if(m_fromReco != null)
									materialBlockFrom = m_fromReco is MaterialBlock;
								else
									materialBlockFrom = m_from != null && m_from.ViewerObject is MaterialBlock;

								if(m_toReco != null)
									materialBlockTo = m_toReco is MaterialBlock;
								else
									materialBlockTo = m_to != null && m_to.ViewerObject is MaterialBlock;

								meshCopied = true;
							}
						}

						if(!meshCopied)
						{
							#region calculate support diameter to stab or holder (hack)
							// Default diameters for stabilizer supports apply only to new, empty
							// supports, so user-edited diameters survive. The minimum diameter is
							// replaced only when one is already set.
							Stabilizer connectedStab = this.IsConnectedToStabilizer;
							if(connectedStab != null && !this.IsDrop)
							{
								if(FromReconstruction is MaterialBlock || ToReconstruction is MaterialBlock)
								{
									if(this.TriangleCount == 0) //only for new created supports, otherwise we would modify user data!
										m_Diameter = this.Nesting.SupportDiameterBetweenStabilizerAndMaterialBlock;
									if(_DiameterMinimumAllowed != null)
										this._DiameterMinimumAllowed = this.Nesting.GetNestingParameterOrDefault(NestingParam.SupportDiameterOnStabilizer);
								}
								else
								{
									// Stabilizer to reconstruction uses the bridge parameter,
									// which the library-stabilizer parameter overrides when the
									// stabilizer came from a library. A positive value also clears
									// the minimum to NaN.
									double defDia = this.Nesting.GetNestingParameterOrDefault(NestingParam.SupportDiameterFromStabilizerToBridge);
									if(!double.IsNaN(defDia) && defDia > 0 && this.TriangleCount == 0) //only for new created supports, otherwise we would modify user data!
									{
										m_Diameter = defDia;
										if(_DiameterMinimumAllowed != null)
											this._DiameterMinimumAllowed = double.NaN;
									}

									if(connectedStab.StabilizerLoadedFromLibrary)
									{
										defDia = this.Nesting.GetNestingParameterOrDefault(NestingParam.SupportDiameterFromStabilizerFromLibraryToBridge);
										if(!double.IsNaN(defDia) && defDia > 0 && this.TriangleCount == 0) //only for new created supports, otherwise we would modify user data!
										{
											m_Diameter = defDia;
											if(_DiameterMinimumAllowed != null)
												this._DiameterMinimumAllowed = double.NaN;
										}
									}
								}
							}

							#endregion

							this.ApplyTransformationToMesh(); //must be done because create methods ignore the object matrix so far

							// Working copies of the ends; the material-block branches below may
							// move them onto the collider.
							ObjectPartInfo from = new ObjectPartInfo(FromReconstruction, true, this.FromLocationGlobal);
							ObjectPartInfo to = new ObjectPartInfo(ToReconstruction, true, this.ToLocationGlobal);

							Vec3 supportDir = ToLocationGlobal - FromLocationGlobal;
							double supportDist = supportDir.GetLength();
							Vec3 supportDirOnlyXY = new Vec3(supportDir.x, supportDir.y, 0);
							double supportDistOnlyXY = supportDirOnlyXY.GetLength();
							// Collider precedence for the block end: the distance-marker collider,
							// then the adjusted holder area, then the nesting's holder area.
							ViewerObject MaterialBlockSupportHolderAreaColliderAdjusted = MaterialBlockColliderIncludingDistanceMarker != null ? MaterialBlockColliderIncludingDistanceMarker : MaterialBlockSupportHolderAreaAdjusted != null ? MaterialBlockSupportHolderAreaAdjusted : this.Nesting.MaterialBlockSupportHolderArea;

							// A block From end is snapped onto the collider. The nearest point
							// within 2 is tried first, then a ray along the support direction up
							// to its length plus 3, then a ray backwards up to 10.
							if(FromReconstruction is MaterialBlock)
							{
								materialBlockFrom = true;
								if(MaterialBlockSupportHolderAreaColliderAdjusted == null)
									MaterialBlockSupportHolderAreaColliderAdjusted = FromReconstruction;
								else
									from = new ObjectPartInfo(from, MaterialBlockSupportHolderAreaColliderAdjusted, false);
								if(!callerPostProcessWarningTemporaryHackDontRecalculateSupport)
								{
									ObjectPartInfo tstFrom = MaterialBlockSupportHolderAreaColliderAdjusted.findNearestPoint(from.LocationGlobal, 2);
									if(tstFrom == null)
									{
										tstFrom = MaterialBlockSupportHolderAreaColliderAdjusted.findRayIntersection(new Ray(FromLocationGlobal, supportDir), 0, supportDist + 3);
										if(tstFrom != null)
										{
											from = tstFrom;
										}
										else
										{
											tstFrom = MaterialBlockSupportHolderAreaColliderAdjusted.findRayIntersection(new Ray(FromLocationGlobal, -supportDir), 0, 10);
											if(tstFrom != null)
												from = tstFrom;
										}
										tstFrom = MaterialBlockSupportHolderAreaColliderAdjusted.findNearestPoint(new Vec3(from.LocationGlobal.x, from.LocationGlobal.y, to.LocationGlobal.z), 20);
										if(tstFrom == null)
											tstFrom = from;
									}
									else
									{
										from = tstFrom;
									}
								}
							}
							else if(ToReconstruction is MaterialBlock)
							{
								// Mirror for a block To end. The first ray is cast against the
								// block itself, and the final nearest point within 20 at the From
								// end's height replaces the To end when found.
								materialBlockTo = true;
								if(MaterialBlockSupportHolderAreaColliderAdjusted == null)
									MaterialBlockSupportHolderAreaColliderAdjusted = ToReconstruction;
								else
									to = new ObjectPartInfo(to, MaterialBlockSupportHolderAreaColliderAdjusted, false);

								if(!callerPostProcessWarningTemporaryHackDontRecalculateSupport)
								{
									ObjectPartInfo tstTo = MaterialBlockSupportHolderAreaColliderAdjusted.findNearestPoint(to.LocationGlobal, 2);
									if(tstTo == null)
									{
										tstTo = ToReconstruction.findRayIntersection(new Ray(ToLocationGlobal, -supportDir), 0, supportDist + 3);
										if(tstTo != null)
										{
											to = tstTo;
										}
										else
										{
											tstTo = MaterialBlockSupportHolderAreaColliderAdjusted.findRayIntersection(new Ray(ToLocationGlobal, supportDir), 0, 10);
											if(tstTo != null)
												to = tstTo;
										}
										tstTo = MaterialBlockSupportHolderAreaColliderAdjusted.findNearestPoint(new Vec3(to.LocationGlobal.x, to.LocationGlobal.y, from.LocationGlobal.z), 20);
										if(tstTo == null)
											tstTo = to;
										else
											to = tstTo;
									}
									else
									{
										to = tstTo;
									}
								}
							}
							if(asyncOperationWatchDog != null && asyncOperationWatchDog.CancellationPending)
								return RetVal.CANCELLED;
							// Mode 1 is the default per end. A border-dummy end becomes mode -1
							// after it is replaced by the dummy's hit toward the other end; no hit
							// fails the update.
							int modeFrom = 1;
							int modeTo = 1;
							if(from.ViewerObject is MaterialBlockBorderDummy)
							{
								var dummyborder = from.ViewerObject as MaterialBlockBorderDummy;
								dummyborder.Update(Nesting.MaterialBlock);
								from = dummyborder.GetHit(to.LocationGlobal);
								if(from == null)
								{
									return RetVal.NO_SUCCESS;
								}
								else
									modeFrom = -1;
							}
							else if(to.ViewerObject is MaterialBlockBorderDummy)
							{
								var dummyborder = to.ViewerObject as MaterialBlockBorderDummy;
								dummyborder.Update(Nesting.MaterialBlock);
								to = dummyborder.GetHit(from.LocationGlobal);
								if(to == null)
								{
									return RetVal.NO_SUCCESS;
								}
								else
									modeTo = -1;
							}

							// For a non-stabilizer, non-block end that does not allow supports on
							// the preparation area, the tooth-area and fluorosis labels are passed
							// so the connector can compensate. They are cleared when the nearest
							// part is temporary support or a border. When both ends qualify,
							// tryCompensateOnReconstruction ends up as To.
							Reconstruction tryCompensateOnReconstruction = null;
							FeatureLabel tryCompensatePreMarkAsReconstructableSinceWithinSubRecoBorders =0;
							if(FromReconstruction != null && !(FromReconstruction is Stabilizer) && !materialBlockFrom)
							{
								tryCompensateOnReconstruction = FromReconstruction;
								if(!FromReconstruction.AllowSupportToPreparationArea && !callerPostProcessWarningTemporaryHackDontRecalculateSupport)
								{
									tryCompensatePreMarkAsReconstructableSinceWithinSubRecoBorders = FeatureLabel.IDs_ToothArea | FeatureLabel.FluorosisOrWhiteish;
									var tstret = FromReconstruction.GetNearestPartGlobalCS(from.LocationGlobal, false, true);
									if(tstret != null)
									{
										if(tstret.Value.surfaceType == SurfaceType.SupportTemp
											|| tstret.Value.surfaceType == SurfaceType.CrownBorder
											|| tstret.Value.surfaceType == SurfaceType.CrownBorderLower
											|| tstret.Value.surfaceType == SurfaceType.CrownBorderUpper
											|| tstret.Value.surfaceType == SurfaceType.PreparationBorder)
										{
											tryCompensatePreMarkAsReconstructableSinceWithinSubRecoBorders = 0;
										}
									}
								}
							}

							FeatureLabel tryCompensateToPreMarkAsReconstructableSinceWithinSubRecoBorders = 0;
							if(ToReconstruction != null && !(ToReconstruction is Stabilizer) && !materialBlockTo)
							{
								tryCompensateOnReconstruction = ToReconstruction;
								if(!ToReconstruction.AllowSupportToPreparationArea && !callerPostProcessWarningTemporaryHackDontRecalculateSupport)
								{
									tryCompensateToPreMarkAsReconstructableSinceWithinSubRecoBorders = FeatureLabel.IDs_ToothArea | FeatureLabel.FluorosisOrWhiteish;
									var tstret = ToReconstruction.GetNearestPartGlobalCS(to.LocationGlobal, false, true);
									if(tstret != null)
									{
										if(tstret.Value.surfaceType == SurfaceType.SupportTemp
											|| tstret.Value.surfaceType == SurfaceType.CrownBorder
											|| tstret.Value.surfaceType == SurfaceType.CrownBorderLower
											|| tstret.Value.surfaceType == SurfaceType.CrownBorderUpper
											|| tstret.Value.surfaceType == SurfaceType.PreparationBorder)
										{
											tryCompensateToPreMarkAsReconstructableSinceWithinSubRecoBorders = 0;
										}
									}
								}
							}

							// Interactive preform placement resets both modes and both label sets
							// to 0.
							if(Nesting != null
								&& Nesting.PreformPlacementUsed
								&& Nesting.PreformPlacementRequiresSupportInteractive
								)
							{
								modeFrom = 0;
								modeTo = 0;
								tryCompensatePreMarkAsReconstructableSinceWithinSubRecoBorders = 0;
								tryCompensateToPreMarkAsReconstructableSinceWithinSubRecoBorders = 0;
							}

							// Screw-channel construction. It requires premill abutment mode and a
							// material flagged for supports around the screw channel; otherwise
							// the exception below is caught as NO_SUCCESS.
							if(Nesting != null
								&& callerPostProcessWarningTemporaryHackDontRecalculateSupport
								)
							{
								MaterialBlockTypeDescriptor material = Nesting.MaterialBlock.MaterialDescriptorInstance;
								if(!Nesting.InPremillAbutmentMode
									|| material == null
									|| !material.IsPremillAbutmentWithSupportAroundScrewChannel)
								{
									throw new Exception("Invalid mode for PreformPlacementRequiresSupportInteractive");
								}
								if(tryCompensateOnReconstruction == null)
									return RetVal.NO_SUCCESS;
								List<Vec3> polyOfThePartThatShouldBeConnected = null;
								Reconstruction.Part? parttt = null;
								Vec3 axisMOfTheScrew = Vec3.NaN;

								// Searches the parts for a screw margin polyline, trying the top
								// curve first when the setting asks for it, then the
								// implant-geometry curve. The first part with a non-empty polyline
								// wins.
								for(int tryTopFirst = (DentalData.Config.ApplicationSettings.NestingPremillSupportAroundScrewChannelTryTopCurve ? 1 : 0); tryTopFirst >= 0; tryTopFirst--)
								{
									string searchName = tryTopFirst > 0 ? "SubObject_MarginScrewOnTop" : "SubObject_MarginScrewOnImplantGeometry";
									foreach(Reconstruction.Part p in tryCompensateOnReconstruction.PartsInGlobalCS)
									{
										int rid = p.SubObjectID;
										polyOfThePartThatShouldBeConnected = tryCompensateOnReconstruction.GetMeshData_PointArray(searchName + "_" + rid.ToString(), true);
										if(polyOfThePartThatShouldBeConnected != null
											&& polyOfThePartThatShouldBeConnected.Count > 0
											)
										{
											parttt = p;
											if(DentalData.Config.ApplicationSettings.NestingPremillSupportAroundScrewChannelUseScrewChannelDirectionInsteadOfImplantDirection)
											{
												Vec3? yOrNull = tryCompensateOnReconstruction.GetMeshData_Direction("SubObject_ImplantScrewDirection_" + rid.ToString(), true);
												axisMOfTheScrew = yOrNull == null ? Vec3.NaN : yOrNull.Value;
											}
											break;
										}
									}
									if(parttt != null)
										break;
								}
								if(parttt == null || polyOfThePartThatShouldBeConnected == null || polyOfThePartThatShouldBeConnected.Count == 0)
									throw new Exception("Support generation for premill not possible because implant geometry boundary meta data missing ");
								// The screw axis falls back from stored metadata to the part's
								// insertion axis, then to axisO. With none valid, the update
								// fails.
								if(axisMOfTheScrew.isNaN_Or_Infinity || axisMOfTheScrew.isZeroVector)
									axisMOfTheScrew = parttt.Value.axisInsertion.GetNormalized();
								if(axisMOfTheScrew.isNaN_Or_Infinity || axisMOfTheScrew.isZeroVector)
									axisMOfTheScrew = parttt.Value.axisO.GetNormalized();
								if(axisMOfTheScrew.isNaN_Or_Infinity || axisMOfTheScrew.isZeroVector)
									throw new Exception("Support generation for premill not possible because screw axis is missing ");

								using(BenchmarkToken mainBM = new BenchmarkToken("Support.Update.con around screwchannel"))
								{
									if(Nesting.NestingShowDebugArrows)
									{
										this.Nesting.Scene.AddDebugArrow(from.LocationGlobal, to.LocationGlobal, Color.Gold);
									}


									double defDiah = DiameterMinimumAllowed == null ? double.NaN : DiameterMinimumAllowed.Value * 0.5;
									// Without a material-block end there is nothing to anchor to;
									// uu stays null and the support is marked invalid below.
									if(!materialBlockFrom && !materialBlockTo)
										uu = null;
									else
									{
										// Swaps the ends so that From is the reconstruction and To
										// the block for the construction call.
										if(materialBlockFrom)
										{
											ObjectPartInfo tmp = from;
											from = to;
											to = tmp;
										}

										// The polyline centroid: a square with corners (0,0),
										// (2,0), (2,2), (0,2) gives (1,1). The block end becomes
										// the nearest block point to it.
										Vec3 vtmp = Vec3.Zero;
										for(int i = 0; i < polyOfThePartThatShouldBeConnected.Count; i++)
											vtmp += polyOfThePartThatShouldBeConnected[i];
										vtmp /= (double)polyOfThePartThatShouldBeConnected.Count;

										to = to.ViewerObject.findNearestPoint(vtmp);
										// The reconstruction end is the centroid moved along the
										// screw axis to the height of the nearest reconstruction
										// point to the centroid's projection onto the bounding-box
										// face.
										OBox3 boxToFindBaseFrom = tryCompensateOnReconstruction.GetBoundingBoxO_XY(axisMOfTheScrew);
										CPlane pToFindBaseFrom = boxToFindBaseFrom.GetPlane(axisMOfTheScrew);
										ObjectPartInfo fromTmp = tryCompensateOnReconstruction.findNearestPoint(pToFindBaseFrom.projectPoint(vtmp));
										if(fromTmp != null)
										{
											CPlane pMarginLd = new CPlane(axisMOfTheScrew, fromTmp.LocationGlobal);
											Vec3 fromTmpLoc = pMarginLd.projectPoint(vtmp);
											from = new ObjectPartInfo(tryCompensateOnReconstruction, true, fromTmpLoc, axisMOfTheScrew, -1, -1);
										}
										if(Nesting.NestingShowDebugArrows)
										{
											this.Nesting.Scene.AddDebugArrow(from.LocationGlobal, to.LocationGlobal, Color.Beige);
										}

										uu = DentalBaseDotNet.NestConnector.CreateCircularAroundCylindricalCurve(from, polyOfThePartThatShouldBeConnected, axisMOfTheScrew, 0.5, to, (this.Diameter) * 0.5, false);

									}
								}
							}
							else if(DentalData.Config.ApplicationSettings.NestingSupportDropsInConfigurableStyle
								&& (FromReconstruction is MaterialBlockBorderDummyTop || ToReconstruction is MaterialBlockBorderDummyTop)
								&& (!double.IsNaN(Nesting.GetNestingParameterOrDefault(NestingParam.SupportToTopIsRound)))
								)
							{
								#region support with to top plane
								// Drop construction toward the top plane, used when the setting is
								// on and the round-shape parameter is a number. A From top dummy
								// with CustomerID 0 throws, and the exception is caught as
								// NO_SUCCESS.
								if(FromReconstruction is MaterialBlockBorderDummyTop && Viewer.CustomerID == 0)
									throw new Exception("Drops shall always have ToReconstruction as Material Block");
								using(BenchmarkToken mainBM = new BenchmarkToken("Support.Update.conTopBottom"))
								{
									if(Nesting.NestingShowDebugArrows)
									{
										this.Nesting.Scene.AddDebugArrow(from.LocationGlobal, to.LocationGlobal, Color.Gold);
									}

									// A parameter of zero or less selects toPlaneIsFromTop; the
									// cylinder length and cone angle come from the nesting
									// parameters.
									bool toPlaneIsFromTop = Nesting.GetNestingParameterOrDefault(NestingParam.SupportToTopIsRound) <= 0;
									double cylinderSidesLength = this.Nesting.GetNestingParameterOrDefault(NestingParam.SupportToTopCylindricalLength);
									double angle = this.Nesting.GetNestingParameterOrDefault(NestingParam.SupportToTopConeAngle);

									uu = DentalBaseDotNet.NestConnector.CreateDropToTopPlane(from, tryCompensatePreMarkAsReconstructableSinceWithinSubRecoBorders, modeFrom, to, tryCompensateToPreMarkAsReconstructableSinceWithinSubRecoBorders, modeTo, this.Diameter * 0.5, false, false, toPlaneIsFromTop, cylinderSidesLength, angle);
								}
								#endregion
							}
							else
							{
								#region create circle from support holder area
								// With a holder area, the flag is 5 for a block From end and 3 for
								// a block To end. The other end additionally gets the
								// MaterialBlock label when it disallows supports on the
								// preparation area.
								int mode = 0;
								bool holderAreaExists = this.Nesting.MaterialBlockSupportHolderArea != null && this.Nesting.MaterialBlockSupportHolderArea.TriangleCount > 0;
								if(holderAreaExists)
								{
									FeatureLabel materialBlockPreMarkId = FeatureLabel.MaterialBlock;
									if(FromReconstruction is MaterialBlock)
									{
										mode = 5;
										if(!this.ToReconstruction.AllowSupportToPreparationArea)
											tryCompensateToPreMarkAsReconstructableSinceWithinSubRecoBorders |= materialBlockPreMarkId;
									}
									else if(ToReconstruction is MaterialBlock)
									{
										mode = 3;
										if(!this.FromReconstruction.AllowSupportToPreparationArea)
											tryCompensatePreMarkAsReconstructableSinceWithinSubRecoBorders |= materialBlockPreMarkId;
									}
								}

								// When large changes are not allowed and the setting asks for it,
								// the support is recreated with
								// CreateOrUpdateSingleSupportToHolder from the non-block side, and
								// that temporary support's mesh is taken. Errors are reported and
								// swallowed so the circular path below can still run.
								if(dontAllowLargeChanges)
								{
									if(holderAreaExists
										&& DentalData.Config.ApplicationSettings.NestingSupportHolderUpdateOneSidedAlwaysRecreateForBetterConstraints
										)
									{
										Reconstruction thisSideMayUseHolderArea = materialBlockFrom ? ToReconstruction : FromReconstruction;
										if(!thisSideMayUseHolderArea.IsDisposedViewerObject && thisSideMayUseHolderArea.TriangleCount > 0)
										{
											using(BenchmarkToken mainBM = new BenchmarkToken("Support.Update.con.CreateOrUpdateSingleSupportToHolder"))
											{
												int ok_nConnectorTries;
												bool ok_oneTooth;
												List<Reconstruction.Part> ok_partsToConnect;
												FeatureLabel ok_voTempMarkedTopBottom;
												ViewerObject ok_voTempToBeDisposedAfterwards;
												if(CalculateCreateSupportInformation(thisSideMayUseHolderArea, out ok_nConnectorTries, out ok_oneTooth, out ok_partsToConnect, out ok_voTempToBeDisposedAfterwards, out ok_voTempMarkedTopBottom, asyncOperationWatchDog))
												{
													try
													{
														Support newTempSupport = CreateOrUpdateSingleSupportToHolder(thisSideMayUseHolderArea, ok_partsToConnect, ok_oneTooth, this.Diameter, asyncOperationWatchDog);
														if(newTempSupport != null)
														{
															// An empty temporary support is disposed at once; a
															// non-empty one becomes uu and is disposed after its
															// mesh is copied.
															if(newTempSupport.TriangleCount == 0)
															{
																newTempSupport.Dispose();
															}
															else
															{
																uu = newTempSupport;
															}
														}
													}
													catch(Exception exi)
													{
														DentalConfig.ErrorReporting.HandleException(new Exception("NestingSupportHolderUpdateOneSidedAlwaysRecreateForBetterConstraints", exi), true);
													}
													finally
													{
														if(ok_voTempToBeDisposedAfterwards != null)
															ok_voTempToBeDisposedAfterwards.Dispose();
													}
												}
											}
										}
									}
								}
								#endregion

								if(uu == null)
								{
									using(BenchmarkToken mainBM = new BenchmarkToken("Support.Update.con"))
									{
										if(Nesting.NestingShowDebugArrows)
										{
											this.Nesting.Scene.AddDebugArrow(from.LocationGlobal, to.LocationGlobal, Color.Gold);
										}

										// Radii are half the diameters. Example: minimum 1.2,
										// increase 0.4 and a block From end give a given radius of
										// 0.6 on both sides and a radius increase on failure of
										// 0.2. Without an increase, the block side gets NaN and
										// the other side 0.6.
										double defDiah = DiameterMinimumAllowed == null ? double.NaN : DiameterMinimumAllowed.Value * 0.5;

										double defDian = defDiah;
										if(DiameterIncreaseAllowed != null && DiameterIncreaseAllowed.Value > 0)
										{
											if(double.IsNaN(defDian))
												defDian = this.Diameter * 0.5;
										}
										double diahGiven = defDian;
										double dianGiven = defDian;
										double tryRadiusIncreaseOnFail = double.NaN;
										if(DiameterIncreaseAllowed != null && DiameterIncreaseAllowed.Value > 0)
											tryRadiusIncreaseOnFail = defDian;
										if(materialBlockFrom)
											diahGiven = tryRadiusIncreaseOnFail;
										if(materialBlockTo)
											dianGiven = tryRadiusIncreaseOnFail;
										NestConnector.CreateParameters extCreateParams = new NestConnector.CreateParameters();
										extCreateParams.tryRadiusIncreaseOnFail = DiameterIncreaseAllowed == null ? double.NaN : DiameterIncreaseAllowed.Value * 0.5;
										extCreateParams.Flags = mode;
										extCreateParams.MachineAxisZ = this.Nesting.MachineAxisZ;
										if(FromReconstruction != null || ToReconstruction != null)
										{
											// For a block end with a holder area, the block
											// endpoint is kept within the maximum distances from
											// the holder center. The center point is the clamp-box
											// center projected onto its face on the negative
											// holder-axis side, and the clamp runs sideways along
											// box axis 1 and vertically along machine Z.
											if((materialBlockFrom || materialBlockTo) && this.Nesting.MaterialBlockSupportHolderArea != null)
											{
												var MaterialBlockSupportHolderAreaAdjustedX = MaterialBlockSupportHolderAreaAdjusted != null ? MaterialBlockSupportHolderAreaAdjusted : this.Nesting.MaterialBlockSupportHolderArea;

												double singleHolderMaxCenterDistanceX = double.NaN;
												double singleHolderMaxCenterDistanceY = double.NaN;
												GetSupportToHolderMaxDistanceToHolderCenter(Nesting, out singleHolderMaxCenterDistanceX, out singleHolderMaxCenterDistanceY);

												extCreateParams.SingleHolderMaxCenterDistanceX = singleHolderMaxCenterDistanceX;
												extCreateParams.SingleHolderMaxCenterDistanceY = singleHolderMaxCenterDistanceY;
												extCreateParams.SingleHolderFromOrToCase = materialBlockFrom ? -1 : 1;
												Vec3 axisInsertDir = this.Nesting.MaterialBlockSupportHolderAreaAxis;
												CPlane guidePlane = new CPlane(extCreateParams.MachineAxisZ, 0.0);
												axisInsertDir = guidePlane.projectVector(axisInsertDir).GetNormalized();
												extCreateParams.SingleHolderDirection = axisInsertDir;

												OBox3 clampAreaBox = MaterialBlockSupportHolderAreaAdjustedX.GetBoundingBoxO_XY(this.Nesting.MachineAxisZ, axisInsertDir);
												guidePlane = clampAreaBox.GetPlane(-axisInsertDir);
												Vec3 guidePlaneBackwardLimitation = guidePlane.projectPoint(clampAreaBox.Center);
												extCreateParams.SingleHolderMaxCenterPoint = guidePlaneBackwardLimitation;



												Vec3 direction = clampAreaBox.GetAxis(1).GetNormalized();
												Vec3 precVec = materialBlockFrom ? from.LocationGlobal : to.LocationGlobal;
												Vec3 newPrecVec = precVec;
												if(singleHolderMaxCenterDistanceX >= 0)
													newPrecVec.ClampToMaximumDistanceFromInDirection(direction, guidePlaneBackwardLimitation, singleHolderMaxCenterDistanceX);
												if(singleHolderMaxCenterDistanceY >= 0)
													newPrecVec.ClampToMaximumDistanceFromInDirection(this.Nesting.MachineAxisZ, guidePlaneBackwardLimitation, singleHolderMaxCenterDistanceY);
												// If clamping moved the point, it is re-hit on the
												// holder area along the negative holder axis, then
												// the positive one, and the block end takes the hit.
												if(precVec.distanceTo(newPrecVec) > 0)
												{
													ObjectPartInfo intersect = MaterialBlockSupportHolderAreaAdjustedX.findRayIntersection(new Ray(newPrecVec, -axisInsertDir));
													if(intersect == null)
														intersect = MaterialBlockSupportHolderAreaAdjustedX.findRayIntersection(new Ray(newPrecVec, axisInsertDir));
													if(intersect != null)
													{
														if(materialBlockFrom)
															from = intersect;
														else
															to = intersect;
													}
												}
											}
										}
										uu = DentalBaseDotNet.NestConnector.CreateCircular(from, tryCompensatePreMarkAsReconstructableSinceWithinSubRecoBorders, modeFrom, to, tryCompensateToPreMarkAsReconstructableSinceWithinSubRecoBorders, modeTo, this.Diameter * 0.5, diahGiven, dianGiven, false, from.ViewerObject is Stabilizer || to.ViewerObject is Stabilizer, extCreateParams, asyncOperationWatchDog);
									}
								}
							}

							// Cancellation after construction disposes the candidate mesh before
							// returning.
							if(asyncOperationWatchDog != null && asyncOperationWatchDog.CancellationPending)
							{
								if(uu != null)
									uu.Dispose();
								return RetVal.CANCELLED;
							}
							else if(uu == null || uu.TriangleCount == 0)
							{
								// An empty result marks the support invalid and red, but leaves
								// the previous mesh in place.
								if(uu != null)
									uu.Dispose();

								this.ColorDiffuse = Color.Red;
								this.ColorSpecular = Color.Red;
								SetMeshData_Int("SubObject_NestingSupportIsInvalid", 1);
								IsInvalid = true;
								return RetVal.NO_SUCCESS;
							}
							SetMeshFrom(uu, false, true);

							SetMeshData_Int("ViewerFreeformingChangedThisSupport", null);
							uu.Dispose();
						}
						#endregion

						// The ends are re-derived from the new mesh as the centers of vertices
						// flagged ExtraFlag1 (From) and ExtraFlag2 (To). NaN centers, or centers
						// at most 0.0001 apart, throw, which the catch turns into NO_SUCCESS.
						Vec3 fromVec = GetCenter(FeatureLabel.Reconstruction3DExtraFlag1);
						Vec3 toVec = GetCenter(FeatureLabel.Reconstruction3DExtraFlag2);
						if(fromVec.isNaN_Or_Infinity || toVec.isNaN_Or_Infinity)
							throw new SupportCreationException("Invalid Support");
						Vec3 checkDir = toVec - fromVec;
						if(checkDir.GetLength() <= 0.0001)
							throw new SupportCreationException("Invalid Support");

						m_fromLocationGlobal = fromVec;
						m_toLocationGlobal = toVec;

						// Block ends are excluded from highlighting; only when neither end is a
						// block are stabilizer ends excluded.
						bool prepareDisconnectParamsFrom = materialBlockFrom;
						bool prepareDisconnectParamsTo = materialBlockTo;
						if(!prepareDisconnectParamsFrom && !prepareDisconnectParamsTo)
						{
							prepareDisconnectParamsFrom |= FromReconstruction is Stabilizer;
							prepareDisconnectParamsTo |= ToReconstruction is Stabilizer;
						}

						//Prepare HighlightFeatureLabel information (=what vertices are near connection)
						for(int vi = 0; vi < this.VertexCount; vi++)
						{
							// Vertices at an end that is not excluded get HighlightFeatureLabel;
							// _UpdateDisconnectParams later averages such vertices for the
							// disconnect position. For a reconstruction-to-block support, only the
							// reconstruction-side vertices are highlighted.
							Vertex v = GetVertexAt(vi);
							v.DeactivateFeatureLabel(FeatureLabel.HighlightFeatureLabel);
							if(v.FeatureLabelExists(FeatureLabel.Reconstruction3DExtraFlag1))
							{
								if(prepareDisconnectParamsFrom)
									v.DeactivateFeatureLabel(FeatureLabel.HighlightFeatureLabel);
								else
									v.ActivateFeatureLabel(FeatureLabel.HighlightFeatureLabel);
							}
							if(v.FeatureLabelExists(FeatureLabel.Reconstruction3DExtraFlag2))
							{
								if(prepareDisconnectParamsTo)
									v.DeactivateFeatureLabel(FeatureLabel.HighlightFeatureLabel);
								else
									v.ActivateFeatureLabel(FeatureLabel.HighlightFeatureLabel);
							}
						}
						// Stores on both reconstructions, keyed by SupportID, an identity matrix,
						// their current MatrixFromWorld and the end locations.
						FromReconstruction.SetMeshData_Matrix4("NestingSupport_" + this.SupportID.ToString() + "_MatrixDuringUpdate_FromIdentity", Matrix4.Identity);
						ToReconstruction.SetMeshData_Matrix4("NestingSupport_" + this.SupportID.ToString() + "_MatrixDuringUpdate_ToIdentity", Matrix4.Identity);

						FromReconstruction.SetMeshData_Matrix4("NestingSupport_" + this.SupportID.ToString() + "_MatrixDuringUpdate_From", FromReconstruction.MatrixFromWorld);
						ToReconstruction.SetMeshData_Matrix4("NestingSupport_" + this.SupportID.ToString() + "_MatrixDuringUpdate_To", ToReconstruction.MatrixFromWorld);

						FromReconstruction.SetMeshData_Point("NestingSupport_" + this.SupportID.ToString() + "_MatrixDuringUpdate_FromLocation", fromVec, true);
						ToReconstruction.SetMeshData_Point("NestingSupport_" + this.SupportID.ToString() + "_MatrixDuringUpdate_ToLocation", toVec, true);

						SetMeshData_Matrix4("NestingSupport_" + this.SupportID.ToString() + "_MatrixDuringUpdate", Matrix4.Identity);

						SetMeshData_Int("SubObject_NestingSupportIsInvalid", null);
						SetMeshData_Int("SubObject_NestingSupportID", SupportID);
						SetMeshData_Double("SubObject_NestingSupportDiameter", this.Diameter);
						SetMeshData_Double("SubObject_NestingSupportDiamMinimumAllowed", DiameterMinimumAllowed);
						SetMeshData_String("SubObject_TypeString", "NestingSupport");
						SetMeshData_Point("SubObject_NestingSupportFromPoint", fromVec, true);
						SetMeshData_Point("SubObject_NestingSupportToPoint", toVec, true);
						SetMeshData_Direction("SubObject_NestingSupportDirection", checkDir, false, true);
						SetMeshData_Direction("SubObject_AxisB", checkDir, false, true);
						// Block and stabilizer ends are described by the end object's name with
						// fixed CNC type and surface strings. Reconstruction ends use the nearest
						// part's name and type, trying the first flag variant and then the second,
						// or empty strings when no named part is found.
						if(materialBlockFrom || FromReconstruction is Stabilizer)
						{
							SetMeshData_String("SubObject_NestingSupportFrom", this.FromReconstruction.NameShort);
							if(FromReconstruction is Stabilizer)
							{
								SetMeshData_String("SubObject_NestingSupportFrom_CncTy", "F");
								SetMeshData_String("SubObject_NestingSupportFrom_SurfaceType", ((int)SurfaceType.StabilizerTopOrBottom).ToString());
								SetMeshData_String("SubObject_NestingSupportFrom_TypeString", "NestingStabilizer");
							}
							else
							{
								SetMeshData_String("SubObject_NestingSupportFrom_CncTy", "B");
								SetMeshData_String("SubObject_NestingSupportFrom_SurfaceType", "400");
								SetMeshData_String("SubObject_NestingSupportFrom_TypeString", "NestingMaterialBlock");
							}
						}
						else
						{
							Reconstruction.Part? tst = FromReconstruction.GetNearestPartGlobalCS(fromVec, false, true);
							if(tst == null)
								tst = FromReconstruction.GetNearestPartGlobalCS(fromVec, false, false);
							if(tst != null && tst.Value.name != null)
							{
								SetMeshData_String("SubObject_NestingSupportFrom", tst.Value.name);
								SetMeshData_String("SubObject_NestingSupportFrom_TypeString", tst.Value.typeString);
								SetMeshData_String("SubObject_NestingSupportFrom_CncTy", "A");
								SetMeshData_String("SubObject_NestingSupportFrom_SurfaceType", ((int)SurfaceType.Bridge).ToString());
							}
							else
							{
								SetMeshData_String("SubObject_NestingSupportFrom", null);
								SetMeshData_String("SubObject_NestingSupportFrom_TypeString", "");
								SetMeshData_String("SubObject_NestingSupportFrom_CncTy", "");
								SetMeshData_String("SubObject_NestingSupportFrom_SurfaceType", "");
							}
						}
						if(materialBlockTo || ToReconstruction is Stabilizer)
						{
							SetMeshData_String("SubObject_NestingSupportTo", ToReconstruction.NameShort);
							if(ToReconstruction is Stabilizer)
							{
								SetMeshData_String("SubObject_NestingSupportTo_CncTy", "F");
								SetMeshData_String("SubObject_NestingSupportTo_SurfaceType", ((int)SurfaceType.StabilizerTopOrBottom).ToString());
								SetMeshData_String("SubObject_NestingSupportTo_TypeString", "NestingStabilizer");
							}
							else
							{
								SetMeshData_String("SubObject_NestingSupportTo_CncTy", "B");
								SetMeshData_String("SubObject_NestingSupportTo_SurfaceType", "400");
								SetMeshData_String("SubObject_NestingSupportTo_TypeString", "NestingMaterialBlock");
							}
						}
						else
						{
							Reconstruction.Part? tst = ToReconstruction.GetNearestPartGlobalCS(toVec, false, true);
							if(tst == null)
								tst = ToReconstruction.GetNearestPartGlobalCS(toVec, false, false);
							if(tst != null && tst.Value.name != null)
							{
								SetMeshData_String("SubObject_NestingSupportTo", tst.Value.name);
								SetMeshData_String("SubObject_NestingSupportTo_TypeString", tst.Value.typeString);
								SetMeshData_String("SubObject_NestingSupportTo_CncTy", "A");
								SetMeshData_String("SubObject_NestingSupportTo_SurfaceType", ((int)SurfaceType.Bridge).ToString());
							}
							else
							{
								SetMeshData_String("SubObject_NestingSupportTo", null);
								SetMeshData_String("SubObject_NestingSupportTo_TypeString", "");
								SetMeshData_String("SubObject_NestingSupportTo_CncTy", "");
								SetMeshData_String("SubObject_NestingSupportTo_SurfaceType", "");
							}
						}
						// The display name includes diameter and length rounded to two decimals,
						// for example "[d=1.5mm, l=7.32mm]".
						NameShort = DentalConfig.ConfigBase.Translation["Nesting.Support"] + " [d=" + Math.Round(this.Diameter, 2) + "mm, l=" + Math.Round(this.FromLocationGlobal.distanceTo(this.ToLocationGlobal), 2) + "mm]";

						SetTriangleFeatures((uint)(150));
						SetMeshData_Int("ViewerFreeformingChangedThisSupport", null);

						UpdateFreeformFlag(); //sets flag FreeformingAllowed which is serialized
						IsInvalid = false;
						// Output is marked stale only for a recalculated mesh whose oriented box
						// changed.
						OBox3 boundingBoxAfter = this.GetBoundingBoxO_XY(axisZ);
						if(copyFromTHisMeshInsteadOfUpdate == null)
						{
							if(!boundingBoxBefore.MatrixFromStandardBox.isAlmostEqual(boundingBoxAfter.MatrixFromStandardBox))
								this.Nesting.NestingInvalidateWrittenStatus();
						}
						return RetVal.OK;
					}
					catch(UserBreakException)
					{
						if(uu != null)
							uu.Dispose();
						return RetVal.CANCELLED;
					}
					catch(Exception)
					{
						if(uu != null)
							uu.Dispose();
						return RetVal.NO_SUCCESS;
					}
					finally
					{
						// Runs on every exit of the inner try, including early returns and caught
						// exceptions, so labels, colors and visualizer always match the current
						// state.
						this._UpdateDisconnectParams();
					}
				}
			}
			finally
			{
				// Disposes only the colliders created in this call; supplied ones stay with the
				// caller.
				if(createdTemp && MaterialBlockColliderIncludingDistanceMarker != null)
					MaterialBlockColliderIncludingDistanceMarker.Dispose();
				if(HolderAreaTempOK && MaterialBlockSupportHolderAreaAdjusted != null)
					MaterialBlockSupportHolderAreaAdjusted.Dispose();
			}
		}

		/// <summary>
		/// Returns From unless it is the ignored one, then To; null only when both ends equal it.
		/// Passing an object that is neither end returns From.
		/// </summary>
		public Reconstruction GetOtherReconstruction(Reconstruction ignoreThis)
		{
			if(this.FromReconstruction != ignoreThis)
				return this.FromReconstruction;
			if(this.ToReconstruction != ignoreThis)
				return this.ToReconstruction;
			return null;
		}

		public Reconstruction FromReconstruction
		{
			get
			{
				// The explicit reconstruction field wins; otherwise the part info's object is used
				// if it is a Reconstruction.
				if(m_fromReco != null)
					return m_fromReco;
				return m_from?.ViewerObject as Reconstruction;
			}
			set
			{
				// Switching to the explicit form clears m_from, with the old reconstruction taken
				// from it when needed. Only a real change unregisters the old reconstruction and
				// registers the new one.
				var old = this.m_fromReco;
				if(m_from != null)
				{
					if(old == null)
						old = m_from.ViewerObject as Reconstruction;
					m_from = null;
				}

				if(old == value)
					return;
				if(old != null)
					old.UnregisterSupport(this);
				m_fromReco = value;
				if(m_fromReco != null)
					m_fromReco.RegisterSupport(this);
			}
		}

		public Reconstruction ToReconstruction
		{
			get
			{
				if(m_toReco != null)
					return m_toReco;
				return m_to?.ViewerObject as Reconstruction;
			}
			set
			{
				var old = this.m_toReco;
				if(m_to != null)
				{
					if(old == null)
						old = m_to.ViewerObject as Reconstruction;
					m_to = null;
				}
				if(old == value)
					return;
				if(old != null)
					old.UnregisterSupport(this);
				m_toReco = value;
				if(m_toReco != null)
					m_toReco.RegisterSupport(this);
			}
		}


		public Vec3 FromLocationGlobal
		{
			get
			{
				// A finite stored point wins; otherwise the part info supplies it, and NaN means
				// neither is available.
				if(!m_fromLocationGlobal.isNaN_Or_Infinity)
					return m_fromLocationGlobal;
				if(m_from != null)
					return m_from.LocationGlobal;
				return Vec3.NaN;
			}
			set
			{
				// Assigning a point converts a part-info end into the explicit form, keeping its
				// reconstruction.
				m_fromLocationGlobal = value;
				if(m_from != null)
				{
					if(m_fromReco == null)
						m_fromReco = m_from.ViewerObject as Reconstruction;
					m_from = null;
				}
			}
		}
		public Vec3 ToLocationGlobal
		{
			get
			{
				if(!m_toLocationGlobal.isNaN_Or_Infinity)
					return m_toLocationGlobal;
				if(m_to != null)
					return m_to.LocationGlobal;
				return Vec3.NaN;
			}
			set
			{
				m_toLocationGlobal = value;
				if(m_to != null)
				{
					if(m_toReco == null)
						m_toReco = m_to.ViewerObject as Reconstruction;
					m_to = null;
				}
			}
		}

		public bool IsFixedConnector
		{
			get
			{
				// True if either end is a non-empty reconstruction that is not connectable, or is
				// a FixedReconstructions.
				return
					this.FromReconstruction != null && this.FromReconstruction.TriangleCount > 0 && !this.FromReconstruction.IsConnectable
					|| this.FromReconstruction is FixedReconstructions
					|| this.ToReconstruction != null && this.ToReconstruction.TriangleCount > 0 && !this.ToReconstruction.IsConnectable
					|| this.ToReconstruction is FixedReconstructions;
			}
		}

		public virtual bool IsInCNCFile
		{
			get
			{
				// Only non-empty ends count, and an unknown CNC state counts as not written.
				if(this.FromReconstruction != null && this.FromReconstruction.TriangleCount > 0)
				{
					if(this.FromReconstruction.IsInCNCFile.GetValueOrDefault(false))
						return true;
				}
				if(this.ToReconstruction != null && this.ToReconstruction.TriangleCount > 0)
				{
					if(this.ToReconstruction.IsInCNCFile.GetValueOrDefault(false))
						return true;
				}
				return false;
			}
		}

		public bool IsDrop
		{
			get
			{
				return this.FromReconstruction is MaterialBlockBorderDummyTop || this.ToReconstruction is MaterialBlockBorderDummyTop;
			}
		}

		/// <summary>
		/// Resets the diameter from the nesting settings and reports whether it changed: the top
		/// diameter for drops, the stabilizer-to-block diameter for that pairing, otherwise the
		/// general support diameter. The mesh is not rebuilt here.
		/// </summary>
		public bool DiameterSetFromNestingSettings()
		{
			if(IsDrop)
			{
				if(this.Diameter != this.Nesting.SupportToTopDiameter)
				{
					this.Diameter = this.Nesting.SupportToTopDiameter;
					return true;
				}
				return false;
			}
			if((FromReconstruction is Stabilizer || ToReconstruction is Stabilizer)
				&& (FromReconstruction is MaterialBlock || ToReconstruction is MaterialBlock))
			{
				if(this.Diameter == this.Nesting.SupportDiameterBetweenStabilizerAndMaterialBlock)
					return false;
				this.Diameter = this.Nesting.SupportDiameterBetweenStabilizerAndMaterialBlock;
				return true;
			}
			if(this.Diameter != this.Nesting.SupportDiameter)
			{
				this.Diameter = this.Nesting.SupportDiameter;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Copies the disconnect settings from the nesting and returns whether anything changed.
		/// Drops with fixed parameters, and calls that request neither percentage nor type, do
		/// nothing.
		/// </summary>
		public bool DisconnectAfterMillingSetFromNestingSettings(bool applyPercetange, bool? applyCurrentNestingDisonnectType = null)
		{
			if(IsDrop && DentalData.Config.ApplicationSettings.NestingSupportDropsFixedDisconnectParameters)
				return false;
			if(!applyPercetange && applyCurrentNestingDisonnectType == null)
				return false;
			// If the nesting forbids disconnecting, the type is forced to No through the field,
			// followed by one refresh.
			if(this.Nesting.DisconnectAfterMillingForbidden)
			{
				if(_DisconnectAfterMillingType != DisconnectAfterMillingType.No)
				{
					_DisconnectAfterMillingType = DisconnectAfterMillingType.No;
					_UpdateDisconnectParams();
					return true;
				}
				return false;
			}
			bool changed = false;
			// Compares the raw stored percentage, not the effective one from the getter.
			if(applyPercetange && _DisconnectAfterMillingPercentage != this.Nesting.DisconnectAfterMillingPercentage)
			{
				changed = true;
				this.DisconnectAfterMillingPercentage = this.Nesting.DisconnectAfterMillingPercentage;
			}
			if(applyCurrentNestingDisonnectType == null)
			{
				// With no explicit choice, the nesting's type is applied when a positive stored
				// percentage sits on type No, or when exactly one of nesting and support uses No.
				// A nesting Middle against support No therefore becomes Middle.
				if((_DisconnectAfterMillingPercentage > 0 && this.DisconnectAfterMillingType == DisconnectAfterMillingType.No)
					|| ((this.Nesting.DisconnectAfterMillingType == DisconnectAfterMillingType.No) != (_DisconnectAfterMillingType == DisconnectAfterMillingType.No)))
					applyCurrentNestingDisonnectType = true;
			}
			if(applyCurrentNestingDisonnectType.GetValueOrDefault(false) && _DisconnectAfterMillingType != this.Nesting.DisconnectAfterMillingType)
			{
				this.DisconnectAfterMillingType = this.Nesting.DisconnectAfterMillingType;
				changed = true;
			}
			// A support never marked by the user takes the nesting's preference for the
			// user-defined flag once something changed.
			if(changed && this.Nesting.DisconnectParamsWhereDefinedByUserReset != null && this.DisconnectParamsWhereDefinedByUser == null)
			{
				if(this.Nesting.DisconnectParamsWhereDefinedByUserReset.Value)
					DisconnectParamsWhereDefinedByUserReset();
				else
					DisconnectParamsWhereDefinedByUserMark();
			}
			if(changed)
				_UpdateDisconnectParams();
			return changed;
		}

		public Stabilizer IsConnectedToStabilizer
		{
			get
			{
				// The From end is checked first, so with stabilizers on both ends From is
				// returned.
				if(FromReconstruction != null && FromReconstruction is Stabilizer)
					return FromReconstruction as Stabilizer;
				if(ToReconstruction != null && ToReconstruction is Stabilizer)
					return ToReconstruction as Stabilizer;
				return null;
			}
		}

		public bool IsStabilizerOnOneOfBothReconstructions
		{
			get
			{
				// Checks whether either end reconstruction has a stabilizer, rather than whether
				// an end is one.
				if(FromReconstruction != null && FromReconstruction.Stabilizer != null)
					return true;
				if(ToReconstruction != null && ToReconstruction.Stabilizer != null)
					return true;
				return false;
			}
		}



		/// <summary>
		/// Warning entirely unstable algorithm - use it only for colorize outpu based on UpdateNestingColors during creation steps
		/// </summary>
		public bool IsSupportUsedForNextStabilizerEstimate
		{
			// The anchor is a stabilizer end, else a material-block end, with From checked before
			// To. The other end's side is compared with the estimated stabilizer center. Example:
			// end c=(0,0,0), anchor s=(5,0,0), center (-3,0,0) gives c-s=(-5,0,0) and
			// c-center=(3,0,0), a dot product of -15, so false.
			get
			{
				Reconstruction stabilizer = null;
				if(stabilizer == null)
					stabilizer = this.FromReconstruction as Stabilizer;
				if(stabilizer == null)
					stabilizer = this.ToReconstruction as Stabilizer;

				if(stabilizer == null)
					stabilizer = this.FromReconstruction as MaterialBlock;
				if(stabilizer == null)
					stabilizer = this.ToReconstruction as MaterialBlock;
				if(stabilizer == null)
					return false;

				Reconstruction myRec = stabilizer == this.FromReconstruction ? this.ToReconstruction : this.FromReconstruction;

				// Anchor-to-anchor supports and reconstructions with two or fewer supports default
				// to true.
				if(myRec is Stabilizer || myRec is MaterialBlock)
					return true;
				if(myRec == null)
					return false;

				if(myRec.Supports.Count <= 2)
					return true; //we dont have enough info to calculate

				Vec3 c = (myRec == this.FromReconstruction ? FromLocationGlobal : ToLocationGlobal);
				Vec3 s = (stabilizer == this.FromReconstruction ? FromLocationGlobal : ToLocationGlobal);
				Vec3 s_minus_c = s - c;
				if(s_minus_c.Length <= 0)
					return false;
				s_minus_c.Normalize();

				Vec3 axisZ = Support.CalculateDefaultSupportAxisZ(myRec);
				CPlane guidePlane = new CPlane(axisZ, 0.0);

				// When the reconstruction's import flag and the setting are on, the nearest part's
				// axisB decides: pointing toward the anchor (positive dot product) means false.
				if(myRec.NestingDataImportIsFromExocad && DentalData.Config.ApplicationSettings.NestingSupportsStabilizerEstimateUseAxisB)
				{

					Reconstruction.Part? partOfSideVec = myRec.GetNearestPartGlobalCS(c, true, true); //we are interested in its axisB
					if(partOfSideVec != null)
					{
						Vec3 imaginedDirection = partOfSideVec.Value.axisB;
						if(!imaginedDirection.isNaN_Or_Infinity && !imaginedDirection.isZeroVector)
						{
							double dotDirMin = 0.0;
							if(s_minus_c.Dot(imaginedDirection) > dotDirMin)
								return false;
							return true;
						}
					}
				}

				Vec3 stabilizerCenter;
				Vec3 axisStabilizer;
				Vec3 otherSideDir;
				// Without an estimate of the stabilizer center, the result is false.
				if(!Stabilizer.EstimateInitialStabilizerCenter(myRec, out stabilizerCenter, out axisStabilizer, out otherSideDir))
					return false;

				Vec3 axisProj = guidePlane.projectVector(c - s);
				Vec3 axisTo = guidePlane.projectVector(c - stabilizerCenter);
				return (axisProj.Dot (axisTo) >= 0);
			}
		}

		/// <summary>
		/// Warning entirely unstable algorithm - use it only for colorize outpu based on UpdateNestingColors during creation steps
		/// </summary>
		public bool? IsSupportUsedForNextStabilizer
		{
			get
			{
				return _IsSupportUsedForNextStabilizer;
			}
			// Every assignment recolors, even when the value is unchanged.
			set
			{
				this._IsSupportUsedForNextStabilizer = value;
				UpdateNestingColors();
			}
		}
		/// <summary>
		/// Null means no explicit decision; UpdateNestingColors then uses the estimate.
		/// </summary>
		bool? _IsSupportUsedForNextStabilizer = null;

		#region temporary colliders
		/// <summary>
		/// Returns a copy of the holder area pushed back so it keeps the reconstruction's block
		/// minimum distance plus the increment. It returns null unless the holder area has
		/// triangles and the restriction parameter is greater than 1. The caller owns and disposes
		/// the copy.
		/// </summary>
		static ViewerObject CreateMaterialBlockSupportHolderAreaTemporary(Nesting Nesting, Reconstruction rec, Vec3 axis)
		{
			bool recoUseHolderArea = Nesting.MaterialBlockSupportHolderArea != null
				&& Nesting.MaterialBlockSupportHolderArea.TriangleCount > 0
				&& Nesting.GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceRestrictsSupportInSupportHolderCase) > 0;
			bool HolderAreaWillBeAdjustedTemp = Nesting.GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceRestrictsSupportInSupportHolderCase) > 1;
			if(!recoUseHolderArea || !HolderAreaWillBeAdjustedTemp)
				return null;

			double _currReconstructionBlockMinimumDistance = rec.BlockMinmumDistance + Nesting.GetNestingParameterOrDefault(NestingParam.SupportLengthToSupportIncrement);
			Vec3 axisZ = Nesting.MachineAxisZ;
			CPlane guidePlane = new CPlane(axisZ, 0.0);
			ViewerObject holderArea = Nesting.MaterialBlockSupportHolderArea;
			Vec3 holderAreaAxis = Nesting.MaterialBlockSupportHolderAreaAxis;
			if(holderArea == null || holderArea.TriangleCount == 0)
				return null;

			// A NaN or zero axis, or the setting, replaces the axis with the holder-area axis
			// flattened into the horizontal plane.
			if(DentalData.Config.ApplicationSettings.NestingSingleSupportModeAlwaysUseSupportHolderAreaDirectionAndCenter
				|| axis.isNaN_Or_Infinity || axis.isZeroVector)
			{
				if(!holderAreaAxis.isNaN_Or_Infinity && !holderAreaAxis.isZeroVector)
					axis = guidePlane.projectVector(holderAreaAxis).GetNormalized();
			}

			OBox3 recoBB = rec.GetBoundingBoxO_XY(axisZ, axis);
			OBox3 holderBB = holderArea.GetBoundingBoxO_XY(axisZ, axis);
			// The reference is the holder box center projected onto its face on the negative axis
			// side. The limit plane is the reconstruction box face on the axis side, moved along
			// the axis by the required distance.
			Vec3 holderReference = holderBB.GetPlane(-axis).projectPoint(holderBB.Center);
			CPlane limitPlane = recoBB.GetPlane(axis);
			limitPlane = limitPlane.GetTransformed(Matrix4.Translation(axis * _currReconstructionBlockMinimumDistance));
			// The signed distance of the reference from the limit plane. If it is zero or
			// negative, no shift is needed and null is returned. A distance of 3 translates the
			// copy by -3 along the axis.
			double shift = limitPlane.GetDistance(holderReference);
			if(shift <= 0)
				return null;

			ViewerObject adjustedHolderArea = new ViewerObject(holderArea.Viewer);
			adjustedHolderArea.SetMeshFrom(holderArea, true);
			adjustedHolderArea.MatrixToWorld = holderArea.MatrixToWorld;
			adjustedHolderArea.MatrixToWorld = adjustedHolderArea.MatrixToWorld * Matrix4.Translation(axis * -shift);
			adjustedHolderArea.ApplyTransformationToMesh();
			adjustedHolderArea.__SaveToDebugFile("Support_CreateOrUpdateSingleSupportToHolder_tempObjectHolderArea.eoff");
			return adjustedHolderArea;
		}

		/// <summary>
		/// Builds one collider that merges the distance markers of the non-block ends, the shifted
		/// holder area, the holder area itself and the given block collider. It is null unless an
		/// end is a material block other than the holder area. The caller owns and disposes it.
		/// </summary>
		static ViewerObject CreateMaterialBlockIncludingDistanceMarkersTemporary(Nesting Nesting, ViewerObject m_MaterialBlockCollider, Reconstruction recoFrom, Reconstruction recoTo, ViewerObject materialBlockSupportHolderAreaTemporaryIfAlreadyExists)
		{
			ViewerObject collider = null;
			if(Nesting == null)
				return null;
			if(recoFrom == null && recoTo == null)
				return null;
			bool fromIsMaterialBlock = recoFrom is MaterialBlock && recoFrom != Nesting.MaterialBlockSupportHolderArea;
			bool toIsMaterialBlock = recoTo is MaterialBlock && recoTo != Nesting.MaterialBlockSupportHolderArea;
			if(!fromIsMaterialBlock && !toIsMaterialBlock)
				return null;

			bool holderAreaExists = Nesting.MaterialBlockSupportHolderArea != null && Nesting.MaterialBlockSupportHolderArea.TriangleCount > 0;
			bool recoUseHolderArea = holderAreaExists && Nesting.GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceRestrictsSupportInSupportHolderCase) > 0;
			for(int side = 0; side < 2; side++)
			{
				Reconstruction reco = side == 0 ? recoFrom : recoTo;
				if(reco == null || reco is MaterialBlock)
					continue;
				if(Nesting.MaterialBlockBeforeFirstStampOut == reco || Nesting.MaterialBlockSupportHolderArea == reco)
					continue;

				ViewerObject distanceMarker = null;
				// Empty space per end: its block minimum distance plus the support length
				// increment.
				double materialEmptySpace = reco.BlockMinmumDistance + Nesting.GetNestingParameterOrDefault(NestingParam.SupportLengthToSupportIncrement);
				if(holderAreaExists)
				{
					// With a holder area, an end overlapping the block's bounding box is skipped
					// unless the holder-area restriction is active.
					if(Nesting.MaterialBlock != null && reco.BoundingBox.Intersect(Nesting.MaterialBlock.BoundingBox) && !recoUseHolderArea)
						continue;
					try
					{
						// A fresh marker is made through GreenBody; failures are reported and that
						// end is skipped. Without a holder area, the reconstruction's own updated
						// distance marker is used instead.
						OBox3 boundingBoxBefore = new OBox3(Nesting.MaterialBlockBeforeFirstStampOut == null ? ABox3.EmptyBox : Nesting.MaterialBlockBeforeFirstStampOut.BoundingBox);
						GreenBody.RemoveMaterialProperties rmProps = new GreenBody.RemoveMaterialProperties();
						rmProps.MaterialEmptySpace = materialEmptySpace;
						rmProps.MaterialToRemove = reco;
						rmProps.NestingSmoothDistanceMarkerCurves = DentalData.Config.ApplicationSettings.NestingSmoothDistanceMarkerCurves;
						rmProps.NestingSmoothDistanceMarkerCurvesMaxSkipLength = DentalData.Config.ApplicationSettings.NestingSmoothDistanceMarkerCurvesMaxSkipLength;
						rmProps.NestingSmoothDistanceMarkerCurvesMaxInteriorError = DentalData.Config.ApplicationSettings.NestingSmoothDistanceMarkerCurvesMaxInteriorError;
						rmProps.NestingSmoothDistanceMarkerCurvesMaxExteriorError = DentalData.Config.ApplicationSettings.NestingSmoothDistanceMarkerCurvesMaxExteriorError;
						rmProps.NestingSmoothDistanceMarkerCurvesSubdivisionLimit = DentalData.Config.ApplicationSettings.NestingSmoothDistanceMarkerCurvesSubdivisionLimit;
						rmProps.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit = DentalData.Config.ApplicationSettings.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit;
						distanceMarker = GreenBody.CreateDistanceMarker(rmProps, boundingBoxBefore, 1, false);
					}
					catch(Exception ex)
					{
						DentalConfig.ErrorReporting.HandleException(new SupportCreationException("NestingSupportGenerationMarkerError", ex), false);
					}
				}
				else
				{
					reco.UpdateDistanceMarkerState(false);
					distanceMarker = reco.DistanceMarker;
				}
				if(distanceMarker == null)
					continue;

				// The first marker is copied with its transform applied into the mesh; later ones
				// are appended.
				if(collider == null)
				{
					collider = new ViewerObject(reco.Viewer);
					collider.IsAddedToViewer = false;
					collider.SetMeshFrom(distanceMarker, true, true);
					collider.MatrixToWorld = distanceMarker.MatrixToWorld;
					collider.ApplyTransformationToMesh();
				}
				else
				{
					collider.CopyIntoMesh(distanceMarker, true, 0, 0);
				}
				// Only markers created here are disposed; the reconstruction's own DistanceMarker
				// stays with it.
				if(holderAreaExists)
					distanceMarker.Dispose();

				bool holderAreaCreatedHere = false;
				// A holder area shifted here is copied into the collider and disposed at once.
				// Because the variable is reset, the next end shifts its own copy.
				if(materialBlockSupportHolderAreaTemporaryIfAlreadyExists == null)
				{
					materialBlockSupportHolderAreaTemporaryIfAlreadyExists = CreateMaterialBlockSupportHolderAreaTemporary(Nesting, reco, Vec3.Zero);
					if(materialBlockSupportHolderAreaTemporaryIfAlreadyExists != null)
						holderAreaCreatedHere = true;
				}
				if(materialBlockSupportHolderAreaTemporaryIfAlreadyExists != null)
				{
					collider.CopyIntoMesh(materialBlockSupportHolderAreaTemporaryIfAlreadyExists, true, 0, 0);
					if(holderAreaCreatedHere)
					{
						materialBlockSupportHolderAreaTemporaryIfAlreadyExists.Dispose();
						materialBlockSupportHolderAreaTemporaryIfAlreadyExists = null;
					}
				}
				if(holderAreaExists && recoUseHolderArea && Nesting.MaterialBlockSupportHolderArea != m_MaterialBlockCollider)
					collider.CopyIntoMesh(Nesting.MaterialBlockSupportHolderArea, true, 0, 0);
			}
			if(collider != null)
			{
				if(m_MaterialBlockCollider != null)
					collider.CopyIntoMesh(m_MaterialBlockCollider, true, 0, 0);
				// Accelerators are initialized once after merging, so ray and nearest-point
				// queries on the collider work.
				collider.InitMeshAccelerators(true, true);
			}
			return collider;
		}
		#endregion

		#region calculate automatic support information (creation automation)
		/// <summary>
		/// Gets information about support requirement
		/// </summary>
		/// <param name="nConnectorTries"></param>
		/// <param name="oneTooth"></param>
		/// <param name="partsToConnect"></param>
		/// <returns></returns>
		public static bool CalculateCreateSupportInformation(Reconstruction rec, out int nConnectorTries, out bool oneTooth, out List<Reconstruction.Part> partsToConnect, out ViewerObject voTempToBeDisposedAfterwards, out FeatureLabel voTempMarkedTopBottom, AsyncOperationWatchDog asyncOperationWatchDog)
		{
			// Plans automatic supports for one reconstruction. It returns the parts to connect in
			// order, the attempt count and the single-tooth flag, plus a distance-marker collider
			// the caller must dispose. The result is false for a null reconstruction or on
			// cancellation.
			nConnectorTries = 1;
			partsToConnect = null;
			oneTooth = false;
			voTempToBeDisposedAfterwards = null;
			voTempMarkedTopBottom = 0;

			if(rec == null)
				return false;
			Nesting nesting = rec.Nesting;
			List<Reconstruction.Part> parts = rec.PartsInGlobalCS;
			Vec3 axisZ = Support.CalculateDefaultSupportAxisZ(rec);
			CPlane tmpPlane = new CPlane(axisZ, 0.0);
			// Classifies the parts. Implant parts, bite splints, partial frameworks and similar
			// types count as the implant case, and with the waxup-margin setting a waxup does as
			// well.
			bool hasImplantPart = parts.Exists(p => p.surfaceType == SurfaceType.ImplantPartTop || p.surfaceType == SurfaceType.ImplantPartCollar || p.surfaceType == SurfaceType.ImplantPartBottom);
			bool isToJustBiteSplint = parts.Exists(p => p.recoType == (int)DentalData.ReconstructionType.BiteSplint);
			bool isWithWaxup = parts.Exists(p => p.HasWaxupBottom == true);
			bool isWithImplants = parts.Exists(p => p.surfaceType == SurfaceType.ImplantPart || p.recoType == (int)DentalData.ReconstructionType.ImplantCrown ||
																			p.recoType == (int)DentalData.ReconstructionType.ImplantBridge ||
																			p.recoType == (int)DentalData.ReconstructionType.ImplantOverdenture ||
																			p.surfaceType == SurfaceType.PartialFramework ||
																			p.recoType == (int)DentalData.ReconstructionType.Embrace
																			) || isToJustBiteSplint;
			if(isWithWaxup && DentalData.Config.ApplicationSettings.NestingDefaultSupportOnWaxupBottomAlongMargin)
				isWithImplants = true;

			OBox3 boundingBoxBefore = new OBox3(nesting.MaterialBlockBeforeFirstStampOut == null ? ABox3.EmptyBox : nesting.MaterialBlockBeforeFirstStampOut.BoundingBox);
			ViewerObject distanceMarkerColliderIncludingReconstruction = null;

			try
			{
				GreenBody.RemoveMaterialProperties rmProps = new GreenBody.RemoveMaterialProperties();
				// The collider uses a 0.5 empty-space margin and is handed out through
				// voTempToBeDisposedAfterwards; a creation error is reported and leaves it null.
				rmProps.MaterialEmptySpace = 0.5 * 1.0;
				rmProps.MaterialToRemove = rec;
				rmProps.NestingSmoothDistanceMarkerCurves = DentalData.Config.ApplicationSettings.NestingSmoothDistanceMarkerCurves;
				rmProps.NestingSmoothDistanceMarkerCurvesMaxSkipLength = DentalData.Config.ApplicationSettings.NestingSmoothDistanceMarkerCurvesMaxSkipLength;
				rmProps.NestingSmoothDistanceMarkerCurvesMaxInteriorError = DentalData.Config.ApplicationSettings.NestingSmoothDistanceMarkerCurvesMaxInteriorError;
				rmProps.NestingSmoothDistanceMarkerCurvesMaxExteriorError = DentalData.Config.ApplicationSettings.NestingSmoothDistanceMarkerCurvesMaxExteriorError;
				rmProps.NestingSmoothDistanceMarkerCurvesSubdivisionLimit = DentalData.Config.ApplicationSettings.NestingSmoothDistanceMarkerCurvesSubdivisionLimit;
				rmProps.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit = DentalData.Config.ApplicationSettings.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit;
				OBox3 boundingBox = boundingBoxBefore;
				boundingBox.ExtendBy(rec.BoundingBoxO_XY, false);
				distanceMarkerColliderIncludingReconstruction = GreenBody.CreateDistanceMarker(rmProps, boundingBoxBefore, 1, false);
				voTempToBeDisposedAfterwards = distanceMarkerColliderIncludingReconstruction;
			}
			catch(Exception ex)
			{
				DentalConfig.ErrorReporting.HandleException(new Exception("NestingSupportGenerationMarkerError", ex), false);
			}

			List<Vec3> marginOfImpromvisedPrepTopCurveForGingivals = null;
			// For implant parts, a separated marker with almost no empty space yields a gingival
			// curve. A curve of more than 3 points switches to the waxup handling.
			if(hasImplantPart)
			{
				GreenBody.RemoveMaterialProperties rmProps = rec.GenerateRemoveMaterialProperties(false); //not ignoring waxup
				if(rmProps.additionalSubParts != null)
					rmProps.additionalSubParts.Clear();
				rmProps.MaterialEmptySpace = 0.01;
				bool created = false;
				using(ViewerObject onlyDistMarker = rec.CreateSeparatedDistanceMarker(ref rmProps, boundingBoxBefore, 0, false, ref created))
				{
					if(onlyDistMarker != null && onlyDistMarker.TriangleCount > 0)
					{
						marginOfImpromvisedPrepTopCurveForGingivals = Reconstruction.CreateCurveFromDistanceMarker(onlyDistMarker);
						if(marginOfImpromvisedPrepTopCurveForGingivals != null && marginOfImpromvisedPrepTopCurveForGingivals.Count > 3)
							isWithWaxup = true; //simulate this case to use the correct parameters (separate editing in settings)
					}
				}
			}

			partsToConnect = new List<Reconstruction.Part>();
			if(!isWithWaxup)
			{
				Dictionary<int, List<int>> pairsOfPartIndexes = new Dictionary<int, List<int>>();
				int smin = int.MaxValue;
				int smax = int.MinValue;
				List<int> orderOfToothPositions = new List<int>();
				// The first round keeps preparation parts and parts with a nonzero tooth index; if
				// that finds nothing, the second round takes every part. Fly-zone parts and parts
				// with NaN centers are always skipped.
				for(int round = 1; round >= 0; round--)
				{
					for(int i = 0; i < parts.Count; i++)
					{
						Reconstruction.Part p = parts[i];
						Vec3 center = p.centerOfGravity;
						if(center.isNaN_Or_Infinity)
							continue;
						if(p.surfaceType == SurfaceType.FlyZone)
							continue;

						if(round > 0 && p.surfaceType != SurfaceType.Preparation && p.surfaceType != SurfaceType.PreparationBorder && p.ToothIndexOnJaw == 0)
							continue;
						if(!orderOfToothPositions.Contains(p.ToothIndexOnJaw))
						{
							pairsOfPartIndexes[p.ToothIndexOnJaw] = new List<int>();
							orderOfToothPositions.Add(p.ToothIndexOnJaw);
						}
						pairsOfPartIndexes[p.ToothIndexOnJaw].Add(i);
						smin = Math.Min(smin, p.ToothIndexOnJaw);
						smax = Math.Max(smax, p.ToothIndexOnJaw);
					}
					if(smin <= smax)
						break;
				}
				if(smin < int.MaxValue)
				{
					List<KeyValuePair<double, int>> list = new List<KeyValuePair<double, int>>();
					for(int i = 0; i < orderOfToothPositions.Count; i++)
					{
						list.Add(new KeyValuePair<double, int>(orderOfToothPositions[i], orderOfToothPositions[i]));
					}
					List<KeyValuePair<double, int>> listEval = new List<KeyValuePair<double, int>>();

					// PREPARING ORDER OF CURVES
					while(true)
					{
						// Orders the teeth by spreading: first, last, then repeatedly the tooth
						// farthest from all chosen ones, where the earlier tooth wins a tie. Teeth
						// listed as 11 to 15 give 11, 15, 13, 12, 14.
						if(list.Count == 1)
						{
							listEval.Add(list[0]);
							list.RemoveAt(0);
							break;
						}
						else if(listEval.Count == 0)
						{
							listEval.Add(list[0]);
							list.RemoveAt(0);
						}
						else if(listEval.Count == 1)
						{
							listEval.Add(list[list.Count - 1]);
							list.RemoveAt(list.Count - 1);
						}
						else
						{
							double bestDistance = 0;
							int bestIndex = list.Count % 2 == 0 ? list.Count - 1 : 0;
							for(int k = 0; k < list.Count; k++)
							{
								double minForStep = double.MaxValue;
								for(int j = 0; j < listEval.Count; j++)
								{
									double d = Math.Abs(listEval[j].Key - list[k].Key);
									if(d < minForStep)
										minForStep = d;
								}
								if(minForStep > bestDistance)
								{
									bestDistance = minForStep;
									bestIndex = k;
								}
							}
							listEval.Add(list[bestIndex]);
							list.RemoveAt(bestIndex);
						}
					}

					// CHECK IF ORDER WORKED
					if(listEval.Count != orderOfToothPositions.Count)
					{
						// A mismatch in count throws only when a debugger is attached; otherwise
						// the partial order is used.
						if(System.Diagnostics.Debugger.IsAttached)
							throw new Exception();
					}

					// ADD
					for(int k = 0; k < listEval.Count; k++)
					{
						var q = listEval[k].Value;
						foreach(var w in pairsOfPartIndexes[q])
						{
							partsToConnect.Add(parts[w]);
						}
					}
				}


				// With no part found, smin stays at int.MaxValue and smax at int.MinValue, so
				// oneTooth is true. More than one tooth number on the reconstruction turns it
				// false afterwards, but the count was already chosen.
				oneTooth = (smin >= smax);

				if(oneTooth)
				{
					// The count comes from application settings, overridden by the nesting
					// parameter when it is a non-negative number (rounded).
					nConnectorTries = DentalData.Config.ApplicationSettings.NestingDefaultSupportCountSingleCrown;
					double test = nesting.GetNestingParameterOrDefault(NestingParam.DefaultSupportCountSingleCrown);
					if(!double.IsNaN(test) && test >= 0)
						nConnectorTries = (int)Math.Round(test);
				}
				else
				{
					nConnectorTries = DentalData.Config.ApplicationSettings.NestingDefaultSupportCountBridgeCrown;
					double test = nesting.GetNestingParameterOrDefault(NestingParam.DefaultSupportCountBridgeCrown);
					if(!double.IsNaN(test) && test >= 0)
						nConnectorTries = (int)Math.Round(test);
				}
				if(oneTooth && rec.ToothNumbers != null && rec.ToothNumbers.Length > 1)
				{
					oneTooth = false;
				}
				if(asyncOperationWatchDog != null && asyncOperationWatchDog.CancellationPending)
				{
					return false;
				}
			}
			else
			{
				nConnectorTries = 1;
				{

					// Samples the gingival curve. It is oriented by its projected orientation, and
					// for each point the tangent runs between neighbours more than 5 apart,
					// searching at most half the points each way. The outward direction is the
					// tangent crossed with the axis.
					if(marginOfImpromvisedPrepTopCurveForGingivals != null && marginOfImpromvisedPrepTopCurveForGingivals.Count > 3)
					{
						nConnectorTries = 1; //no extra arcs required
						partsToConnect.Clear();
						List<Vec3> points = marginOfImpromvisedPrepTopCurveForGingivals;
						if(points != null && points.Count > 3)
						{
							if(CPlane.CalculateProjectedPolygonOrientation(points.ToArray(), axisZ) < 0)
								points.Reverse();

							double maxDiff = DentalData.Config.ApplicationSettings.NestingDefaultSupportOnBiteSplintDistanceMin;
							double maxDiffSameDir = DentalData.Config.ApplicationSettings.NestingDefaultSupportOnBiteSplintDistanceMinSameDir;
							double minZOffset = 0.0;
							if(hasImplantPart)
							{
								maxDiff = DentalData.Config.ApplicationSettings.NestingDefaultSupportOnModelPartDistanceMin;
								maxDiffSameDir = DentalData.Config.ApplicationSettings.NestingDefaultSupportOnModelPartDistanceMinSameDir;
								minZOffset = DentalData.Config.ApplicationSettings.NestingDefaultSupportOnModelPartUpwards;
							}
							CPlane tmpPlaneA = new CPlane(axisZ, 0.0);
							for(int i = 0; i < points.Count; i++)
							{
								Vec3 tooth = points[i];
								Vec3 f1 = tooth, f2 = tooth;
								for(int j = 1; j < points.Count / 2; j++)
								{
									f1 = tmpPlaneA.projectPoint(points[(i - j + points.Count) % points.Count]);
									if(f1.distanceTo(tooth) > 5)
										break;
								}
								for(int j = 1; j < points.Count / 2; j++)
								{
									f2 = tmpPlaneA.projectPoint(points[(i + j + points.Count) % points.Count]);
									if(f2.distanceTo(tooth) > 5)
										break;
								}
								Vec3 d_a = tmpPlaneA.projectVector(f1 - f2);
								Vec3 d = d_a.Cross(axisZ);
								double dl = d.Length;
								if(dl < 0.001)
									continue;

								d /= dl;
								bool exists = false;
								foreach(var pe in partsToConnect)
								{
									Vec3 connCenter = pe.centerOfGravity;
									double distanceFromCurrentCenterToNewCenter = connCenter.distanceTo(tooth);
									// A point is rejected when it is within maxDiff of an existing
									// part, or, for parts facing the same way, within
									// maxDiffSameDir·dot + maxDiff·(1-dot). For example, 4, 10 and
									// a dot of 0.5 give 7.
									if(distanceFromCurrentCenterToNewCenter < maxDiff)
									{
										exists = true;
										break;
									}
									Vec3 connAxisB = pe.axisB;
									double dotDir = ((connAxisB.Dot(d)));
									if(dotDir >= 0)
									{
										double distOther = maxDiffSameDir * dotDir + maxDiff * (1.0 - dotDir);
										if(distanceFromCurrentCenterToNewCenter < distOther)
										{
											exists = true;
											break;
										}
									}
								}
								if(!exists)
								{
									Reconstruction.Part part = new Reconstruction.Part();
									// A new synthetic part is placed 0.5 plus the upward offset
									// above the curve point, with axisB set to the outward
									// direction.
									part.centerOfGravity = tooth + axisZ * (0.5 + minZOffset);
									part.axisB = d;
									partsToConnect.Add(part);
								}
							}
						}
					}
					else
					{
						// Otherwise each part's stored preparation margin polyline is sampled. An
						// implant bottom or collar without one uses the longest per-tooth base
						// margin listed for it.
						partsToConnect.Clear();
						foreach(Reconstruction.Part p in parts)
						{
							CPlane tmpPlaneA = new CPlane(axisZ, 0.0);
							var tst = p;

							bool isImplantPartBottom = tst.surfaceType == SurfaceType.ImplantPartBottom || tst.surfaceType == SurfaceType.ImplantPartCollar;
							var tryget = rec.GetMeshData_PointArray("SubObject_MarginPreparation_" + p.SubObjectID.ToString(), true);
							if(tryget == null && isImplantPartBottom)
							{//USE SUBOBJECT COMBINATION!
								string toothNumbers = rec.GetMeshData_String("SubObject_ProstheticBaseMargin_ToothNumbers_" + p.SubObjectID.ToString());
								if(!string.IsNullOrEmpty(toothNumbers))
								{
									foreach(string toothNumber in toothNumbers.Split(','))
									{
										var tmp = rec.GetMeshData_PointArray("SubObject_ProstheticBaseMargin_Tooth" + toothNumber + "_" + p.SubObjectID.ToString(), true);
										if(tmp != null)
										{
											if(tryget == null || tryget.Count < tmp.Count)
											{
												tryget = tmp;
												isImplantPartBottom = true;
											}
										}
									}
								}
							}
							if(tryget != null && tryget.Count > 3)
							{
								List<Vec3> p0 = tryget;
								if(CPlane.CalculateProjectedPolygonOrientation(p0.ToArray(), axisZ) < 0)
									p0.Reverse();

								// The spacing limits depend on the case: bite splint, denture
								// base, or waxup with positive configured values; otherwise the
								// bite-splint defaults apply.
								double maxDiff = DentalData.Config.ApplicationSettings.NestingDefaultSupportOnBiteSplintDistanceMin;
								double maxDiffSameDir = DentalData.Config.ApplicationSettings.NestingDefaultSupportOnBiteSplintDistanceMinSameDir;
								if(isToJustBiteSplint)
								{
									maxDiff = DentalData.Config.ApplicationSettings.NestingDefaultSupportOnPreManufacturedDentureDistanceMin;
									maxDiffSameDir = DentalData.Config.ApplicationSettings.NestingDefaultSupportOnPreManufacturedDentureDistanceMinSameDir;
								}
								else if(isImplantPartBottom)
								{
									maxDiff = DentalData.Config.ApplicationSettings.NestingDefaultSupportOnDentureBaseDistanceMin;
									maxDiffSameDir = DentalData.Config.ApplicationSettings.NestingDefaultSupportOnDentureBaseDistanceMinSameDir;
								}
								else if(isWithWaxup && DentalData.Config.ApplicationSettings.NestingDefaultSupportOnWaxupBottomAlongMargin)
								{
									if(!double.IsNaN(DentalData.Config.ApplicationSettings.NestingDefaultSupportOnWaxupBottomDistanceMin) && DentalData.Config.ApplicationSettings.NestingDefaultSupportOnWaxupBottomDistanceMin > 0)
										maxDiff = DentalData.Config.ApplicationSettings.NestingDefaultSupportOnWaxupBottomDistanceMin;
									if(!double.IsNaN(DentalData.Config.ApplicationSettings.NestingDefaultSupportOnWaxupBottomMinSameDir) && DentalData.Config.ApplicationSettings.NestingDefaultSupportOnWaxupBottomMinSameDir > 0)
										maxDiffSameDir = DentalData.Config.ApplicationSettings.NestingDefaultSupportOnWaxupBottomMinSameDir;
								}
								for(int i = 0; i < p0.Count; i++)
								{
									Vec3 tooth = p0[i];
									Vec3 f1 = tooth, f2 = tooth;
									for(int j = 1; j < p0.Count / 2; j++)
									{
										f1 = tmpPlaneA.projectPoint(p0[(i - j + p0.Count) % p0.Count]);
										if(f1.distanceTo(tooth) > 5)
											break;
									}
									for(int j = 1; j < p0.Count / 2; j++)
									{
										f2 = tmpPlaneA.projectPoint(p0[(i + j + p0.Count) % p0.Count]);
										if(f2.distanceTo(tooth) > 5)
											break;
									}
									Vec3 d_a = tmpPlaneA.projectVector(f1 - f2);
									Vec3 d = d_a.Cross(axisZ);
									double dl = d.Length;
									if(dl < 0.001)
										continue;

									d /= dl;
									bool exists = false;
									foreach(var pe in partsToConnect)
									{
										Vec3 connCenter = pe.centerOfGravity;
										double distanceFromCurrentCenterToNewCenter = connCenter.distanceTo(tooth);
										if(distanceFromCurrentCenterToNewCenter < maxDiff)
										{
											exists = true;
											break;
										}
										Vec3 connAxisB = pe.axisB;
										double dotDir = ((connAxisB.Dot(d)));
										if(dotDir >= 0)
										{
											double distOther = maxDiffSameDir * dotDir + maxDiff * (1.0 - dotDir);
											if(distanceFromCurrentCenterToNewCenter < distOther)
											{
												exists = true;
												break;
											}
										}
									}
									if(!exists)
									{
										// New entries copy the source part and only override its
										// center (0.5 above the margin point) and axisB.
										var part = tst;
										part.centerOfGravity = tooth + axisZ * 0.5;
										part.axisB = d;
										partsToConnect.Add(part);
										if(asyncOperationWatchDog != null && asyncOperationWatchDog.CancellationPending)
											return false;
									}
								}
							}
						}
					}
				}
			}
			return true;
		}
		#endregion

		#region CreateOrUpdateSingleSupportToHolder
		static bool GetSupportToHolderMaxDistanceToHolderCenter(Nesting Nesting, out double maxDistanceX, out double maxDistanceY)
		{
			// Limits per axis come from the material descriptor, then the machine descriptor, then
			// the application settings, each used only while the value is still NaN. The result is
			// true when at least one limit is set.
			double hackClampAreaRecoCenterMaxDistanceX = double.NaN;
			double hackClampAreaRecoCenterMaxDistanceY = double.NaN;
			if(Nesting.MaterialBlock != null && Nesting.MaterialBlock.MaterialDescriptorInstance != null)
			{
				hackClampAreaRecoCenterMaxDistanceX = Nesting.MaterialBlock.MaterialDescriptorInstance.SupportToHolderMaxDistanceToHolderCenterX;
				hackClampAreaRecoCenterMaxDistanceY = Nesting.MaterialBlock.MaterialDescriptorInstance.SupportToHolderMaxDistanceToHolderCenterY;
			}
			if(Nesting.CurrentMachineDescriptor != null)
			{
				if(double.IsNaN(hackClampAreaRecoCenterMaxDistanceX))
					hackClampAreaRecoCenterMaxDistanceX = Nesting.CurrentMachineDescriptor.SupportToHolderMaxDistanceToHolderCenterX;
				if(double.IsNaN(hackClampAreaRecoCenterMaxDistanceY))
					hackClampAreaRecoCenterMaxDistanceY = Nesting.CurrentMachineDescriptor.SupportToHolderMaxDistanceToHolderCenterY;
			}
			if(double.IsNaN(hackClampAreaRecoCenterMaxDistanceX))
				hackClampAreaRecoCenterMaxDistanceX = DentalData.Config.ApplicationSettings.NestingCreateSupportToHolderMaxDistanceToHolderCenterX;
			if(double.IsNaN(hackClampAreaRecoCenterMaxDistanceY))
				hackClampAreaRecoCenterMaxDistanceY = DentalData.Config.ApplicationSettings.NestingCreateSupportToHolderMaxDistanceToHolderCenterY;


			maxDistanceX = hackClampAreaRecoCenterMaxDistanceX;
			maxDistanceY = hackClampAreaRecoCenterMaxDistanceY;
			if(!double.IsNaN(hackClampAreaRecoCenterMaxDistanceX) || !double.IsNaN(hackClampAreaRecoCenterMaxDistanceY))
				return true;


			return false;
		}

		/// <summary>
		/// Creates a support from the reconstruction to the holder area of the material block.
		/// </summary>
		/// <param name="rec"></param>
		/// <param name="partsToConnect"></param>
		/// <param name="oneTooth"></param>
		/// <param name="SupportDiameter"></param>
		/// <param name="asyncOperationWatchDog"></param>
		/// <returns></returns>
		static public Support CreateOrUpdateSingleSupportToHolder(Reconstruction rec, List<Reconstruction.Part> partsToConnect, bool oneTooth, double SupportDiameter, AsyncOperationWatchDog asyncOperationWatchDog, Vec3? SupportDockingPointOnReconstruction = null, CreateSupportBackgroundProcessInformation createSupportBackgroundProcessInformation = null)
		{
			// Tries to connect the reconstruction to the holder side of the material block. It
			// makes up to two passes, the second with the side axis reversed, and each pass runs a
			// spiral search of docking offsets. It returns the first non-empty support, or null.
			if(rec == null || rec.IsDisposedViewerObject)
				return null;
			Nesting Nesting = rec.Nesting;
			MaterialBlock MaterialBlock = Nesting.MaterialBlock;
			Vec3 MachineAxisZ = Nesting.MachineAxisZ;
			Vec3 axisZ = MachineAxisZ;
			CPlane guidePlane = new CPlane(axisZ, 0.0);
			ViewerObject MaterialBlockSupportHolderArea = Nesting.MaterialBlockSupportHolderArea;
			Vec3 MaterialBlockSupportHolderAreaAxis = Nesting.MaterialBlockSupportHolderAreaAxis;
			bool recoUseHolderArea = Nesting.GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceRestrictsSupportInSupportHolderCase) > 0;
			bool HolderAreaWillBeAdjustedTemp = Nesting.GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceRestrictsSupportInSupportHolderCase) > 1;
			double _currReconstructionBlockMinimumDistance = rec.BlockMinmumDistance + Nesting.GetNestingParameterOrDefault(NestingParam.SupportLengthToSupportIncrement);
			if(MaterialBlock != null)
				MaterialBlock.__SaveToDebugFile("Support_CreateOrUpdateSingleSupportToHolder_MaterialBlock.eoff");
			if(MaterialBlockSupportHolderArea != null)
				MaterialBlockSupportHolderArea.__SaveToDebugFile("Support_CreateOrUpdateSingleSupportToHolder_MaterialBlockSupportHolderArea.eoff");
			rec.__SaveToDebugFile("Support_CreateOrUpdateSingleSupportToHolder_Reco.eoff");

			for(int externHackRightAwayForIrregularHolder = 0; externHackRightAwayForIrregularHolder < 2; externHackRightAwayForIrregularHolder++)
			{
				if(asyncOperationWatchDog != null && asyncOperationWatchDog.CancellationPending)
					return null;
				Vec3 hackHolderSideAxis = Vec3.Zero;
				foreach(Reconstruction.Part p in partsToConnect)
				{
					// The side axis is the sum of the parts' axisM, or of -axisB for a single
					// tooth, flattened horizontally. A zero result falls back to the machine X
					// axis.
					Vec3 yAxis = (p.axisM);
					if(oneTooth)
						yAxis = -p.axisB;
					if(yAxis.isNaN_Or_Infinity)
						continue;
					hackHolderSideAxis += yAxis;
				}
				hackHolderSideAxis = guidePlane.projectVector(hackHolderSideAxis);
				hackHolderSideAxis.Normalize();
				if(hackHolderSideAxis.isZeroVector)
					hackHolderSideAxis = Nesting.MachineAxisX;

				if(externHackRightAwayForIrregularHolder == 1)
					hackHolderSideAxis = -hackHolderSideAxis;


				// With the setting and a valid holder axis, that axis is used and the counter
				// jumps to 1, so only one pass runs.
				if(DentalData.Config.ApplicationSettings.NestingSingleSupportModeAlwaysUseSupportHolderAreaDirectionAndCenter
					&& !MaterialBlockSupportHolderAreaAxis.isNaN_Or_Infinity && !MaterialBlockSupportHolderAreaAxis.isZeroVector
					)
				{
					if(externHackRightAwayForIrregularHolder == 0)
						externHackRightAwayForIrregularHolder = 1;

					hackHolderSideAxis = MaterialBlockSupportHolderAreaAxis;
					hackHolderSideAxis = guidePlane.projectVector(hackHolderSideAxis).GetNormalized();
				}


				ViewerObject tempHolderAreaReconstruction = null;
				ViewerObject holderArea = MaterialBlockSupportHolderArea;
				ViewerObject specialHackCollider = null; bool disposeCollider = false;
				try
				{
					OBox3 recoBB = rec.GetBoundingBoxO_XY(axisZ, hackHolderSideAxis);
					OBox3 holderBB = holderArea.GetBoundingBoxO_XY(axisZ, hackHolderSideAxis);
					Vec3 recoReference = holderBB.GetPlane(-hackHolderSideAxis).projectPoint(holderBB.Center); //point on line with center of the holder area but far away from reconstruction (and the material-block)

					// A shifted holder area is built only when the side axis points along the
					// holder axis and the restriction parameter is greater than 1.
					if(recoUseHolderArea && hackHolderSideAxis.Dot(MaterialBlockSupportHolderAreaAxis) > 0 && HolderAreaWillBeAdjustedTemp)
					{
						tempHolderAreaReconstruction = CreateMaterialBlockSupportHolderAreaTemporary(Nesting, rec, hackHolderSideAxis);
						if(tempHolderAreaReconstruction == null)
							holderArea = Nesting.MaterialBlockSupportHolderArea;
						else
						{
							holderArea = tempHolderAreaReconstruction;
							holderBB = holderArea.GetBoundingBoxO_XY(axisZ, hackHolderSideAxis);
							recoReference = holderBB.GetPlane(-hackHolderSideAxis).projectPoint(holderBB.Center); //point on line with center of the holder area but far away from reconstruction (and the material-block)
							tempHolderAreaReconstruction.__SaveToDebugFile("Support_CreateOrUpdateSingleSupportToHolder_tempObjectHolderArea.eoff");
						}
					}
					if(specialHackCollider == null)
					{
						specialHackCollider = CreateMaterialBlockIncludingDistanceMarkersTemporary(Nesting, Nesting.MaterialBlockSupportHolderArea, rec, MaterialBlock, tempHolderAreaReconstruction);
						if(specialHackCollider != null)
						{
							specialHackCollider.__SaveToDebugFile("Support_CreateOrUpdateSingleSupportToHolder_MaterialBlockColliderIncludingDistanceMarker.eoff");
							disposeCollider = true;
						}
					}

					Vec3 recoCenter = recoBB.GetPlane(hackHolderSideAxis).projectPoint(recoBB.Center); //point on line with center of the reconstruction but near to the holder area(!!!)

					double recoReferenceRadiusLimit = double.NaN;
					double recoReferenceHeightLimit = double.NaN;
					GetSupportToHolderMaxDistanceToHolderCenter(Nesting, out recoReferenceRadiusLimit, out recoReferenceHeightLimit);
					Vec3 recoModificationDir = holderBB.GetAxis(1).GetNormalized();

					// The reconstruction reference is kept within the configured sideways and
					// vertical distances from the holder reference point.
					if(recoReferenceRadiusLimit >= 0)
						recoCenter.ClampToMaximumDistanceFromInDirection(recoModificationDir, recoReference, recoReferenceRadiusLimit);
					if(recoReferenceHeightLimit >= 0)
						recoCenter.ClampToMaximumDistanceFromInDirection(MachineAxisZ, recoReference, recoReferenceHeightLimit);

					bool allowSupportToPreparationArea = rec.AllowSupportToPreparationArea;


					rec.InitMeshAccelerators();
					holderArea.InitMeshAccelerators();
					// The docking point is the nearest reconstruction point to the clamped center,
					// or to the given docking point when it is finite.
					ObjectPartInfo receiver = rec.findNearestPoint(recoCenter);
					if(SupportDockingPointOnReconstruction != null)
					{
						if(!SupportDockingPointOnReconstruction.Value.isNaN_Or_Infinity)
						{
							receiver = rec.findNearestPoint(SupportDockingPointOnReconstruction.Value);
						}
					}
					// The support should reach at least the block minimum distance plus the
					// increment from the docking point along the side axis.
					Vec3 target_wants = receiver.LocationGlobal + hackHolderSideAxis * _currReconstructionBlockMinimumDistance;

					ObjectPartInfo limitToBorderPoint = FindBorderCheckPoint(rec, receiver.LocationGlobal, target_wants - receiver.LocationGlobal, SupportDiameter, axisZ);
					// The border snap height is NaN when snapping is disabled for this
					// reconstruction.
					var valueOrNothingBorderSnap = rec.Nesting.GetNestingParameterOrDefault(NestingParam.SupportDistanceToCrownBorderDefault);
					if(rec.SupportDisableSnapToBorder)
					{
						valueOrNothingBorderSnap = double.NaN;
					}

					var borderDistDef = rec.Nesting.GetNestingParameterOrDefault(NestingParam.SupportDistanceToCrownBorderMinimum);
					var minimumAllowedDiameter = Nesting.GetNestingParameterOrDefault(NestingParam.SupportDiameterMinimum);
					SupportCreationException SupportCreationExceptionSTORED = null;
					try
					{
						// Parameters of an Archimedean spiral of retry offsets; the radius grows
						// by maxDist/(coils·2π) per radian. For maxDist 6, 3 coils and point
						// spacing 0.5, the first retry is at angle 1.571 with radius 0.5, and the
						// next at 2.571 with radius 0.818.
						double tryOSReCalcMaxDist = DentalData.Config.ApplicationSettings.NestingCreateSupportToHolderRetryMaxDistance;
						double tryOSReCalcMaxRot = (DentalData.Config.ApplicationSettings.NestingCreateSupportToHolderRetryMaxCoils * 2 * Math.PI);
						double tryOSReCalcStepping = tryOSReCalcMaxDist / tryOSReCalcMaxRot;
						double tryOSReCalcStepKeeping = DentalData.Config.ApplicationSettings.NestingCreateSupportToHolderRetryPointDistance;

						double largesDistanceStepsAccount = 0;
						Support targetSupport = null;
						Vec3 extraInsertPointOffset = Vec3.Zero;
						bool doIt = true;

						while(doIt)
						{
							doIt = false;
							if(asyncOperationWatchDog != null && asyncOperationWatchDog.CancellationPending)
								return null;
							try
							{
								Vec3 insertPosAbstract;
								// The insert point is the border point raised by the snap height
								// when both exist, otherwise the docking point, plus the current
								// spiral offset.
								if(!double.IsNaN(valueOrNothingBorderSnap) && !double.IsInfinity(valueOrNothingBorderSnap) && limitToBorderPoint != null)
								{
									insertPosAbstract = limitToBorderPoint.LocationGlobal + extraInsertPointOffset + (axisZ * valueOrNothingBorderSnap);
								}
								else
								{
									insertPosAbstract = receiver.LocationGlobal + extraInsertPointOffset;
								}
								// On retries, when supports on the preparation area are not
								// allowed, the border is re-found from the shifted point and the
								// insert point is only ever raised to stay above it.
								if(!allowSupportToPreparationArea && limitToBorderPoint != null && largesDistanceStepsAccount > 0)
								{
									ObjectPartInfo limitToBorderPoint2 = FindBorderCheckPoint(rec, insertPosAbstract, target_wants - insertPosAbstract, SupportDiameter, axisZ);
									if(limitToBorderPoint2 != null)
									{

										if(!double.IsNaN(valueOrNothingBorderSnap) && !double.IsInfinity(valueOrNothingBorderSnap) && limitToBorderPoint2 != null)
										{
											double valZ = (limitToBorderPoint2.LocationGlobal + (axisZ * valueOrNothingBorderSnap) - insertPosAbstract).Dot(MachineAxisZ);
											if(valZ > 0)
											{
												insertPosAbstract += MachineAxisZ * valZ;
											}
										}
										else
										{
											double valZ = (limitToBorderPoint2.LocationGlobal - insertPosAbstract).Dot(MachineAxisZ);
											if(valZ > 0)
											{
												insertPosAbstract += MachineAxisZ * valZ;
											}
										}
									}
								}
								if(!double.IsNaN(borderDistDef) && !double.IsInfinity(borderDistDef))
								{
									if(limitToBorderPoint != null)
									{
										// The minimum border distance is enforced. With the border
										// at z=3, a minimum of 0.8 and the insert point at z=3.5,
										// the error is -0.3 and the point rises to z=3.8.
										double errDiff = (insertPosAbstract - limitToBorderPoint.LocationGlobal).Dot(axisZ) - borderDistDef;
										if(errDiff < 0)
											insertPosAbstract -= axisZ * errDiff;
									}
								}
								Vec3 target = target_wants + extraInsertPointOffset;

								// Two passes over the target; the second clamps it to the
								// holder-center limits before re-hitting the holder area, and its
								// result is the one kept.
								for(int hackMaxClampForJustOneSide = 0; hackMaxClampForJustOneSide < 2; hackMaxClampForJustOneSide++)
								{
									if(hackMaxClampForJustOneSide > 0)
									{
										if(recoReferenceRadiusLimit >= 0)
											target.ClampToMaximumDistanceFromInDirection(recoModificationDir, recoReference, recoReferenceRadiusLimit);
										if(recoReferenceHeightLimit >= 0)
											target.ClampToMaximumDistanceFromInDirection(MachineAxisZ, recoReference, recoReferenceHeightLimit);
									}

									if(holderArea != null)
									{
										//testGuide - direction vector to holder area edge
										Vec3 testGuide = new CPlane(axisZ, 0.0).projectVector(target - insertPosAbstract);
										// A backward hit or a missed forward ray snaps the target
										// to the nearest holder point. Otherwise the forward hit
										// is used, or a closer hit on the combined collider.
										ObjectPartInfo t1 = holderArea.findRayIntersection(new Ray(insertPosAbstract, testGuide * (-1.0)));
										ObjectPartInfo t2 = holderArea.findRayIntersection(new Ray(insertPosAbstract, testGuide));
										if(t1 != null || t2 == null)
										{
											ObjectPartInfo t = holderArea.findNearestPoint(target);
											if(t != null)
												target = t.LocationGlobal;
										}
										else
										{
											target = t2.LocationGlobal;

											if(recoUseHolderArea && specialHackCollider != null && specialHackCollider.TriangleCount > 0)
											{
												ObjectPartInfo t1_2 = specialHackCollider.findRayIntersection(new Ray(insertPosAbstract, testGuide));
												if(t1_2 != null && t1_2.DistanceToRayOriginIfApplicable < target.distanceTo(insertPosAbstract))
												{
													target = t1_2.LocationGlobal;
												}
											}
										}

									}
								}

								// A diameter below the configured minimum is reported as a
								// configuration error and raised to that minimum.
								if(SupportDiameter < minimumAllowedDiameter)
								{
									DentalConfig.ErrorReporting.HandleException(new DentalNestingConfigurationException("SupportDiameterMinimum=" + minimumAllowedDiameter.ToString() + " is larger than SupportDiameter=" + SupportDiameter.ToString()), false);

									SupportDiameter = minimumAllowedDiameter;
								}
								if(createSupportBackgroundProcessInformation != null)
								{
									// The first attempt's values fill empty fields once; success
									// below overwrites them.
									if(createSupportBackgroundProcessInformation.TestedBestSupportCreationDockingPointOnReconstruction == null)
										createSupportBackgroundProcessInformation.TestedBestSupportCreationDockingPointOnReconstruction = insertPosAbstract;
									if(createSupportBackgroundProcessInformation.TestedBestSupportCreationDockingPointOnTarget == null)
										createSupportBackgroundProcessInformation.TestedBestSupportCreationDockingPointOnTarget = insertPosAbstract;
									if(createSupportBackgroundProcessInformation.TestedBestSupportDiameter == null)
										createSupportBackgroundProcessInformation.TestedBestSupportDiameter = SupportDiameter;
								}
								// The no-throw flag returns a disposed support on failure instead
								// of throwing, so TriangleCount decides success.
								targetSupport = new Support(Nesting, rec, insertPosAbstract, MaterialBlock, target, SupportDiameter, true, null, specialHackCollider, minimumAllowedDiameter, DentalData.Config.ApplicationSettings.NestingCreateSupportToHolderMaxDiameterIncrease, asyncOperationWatchDog, true, tempHolderAreaReconstruction);

								if(targetSupport.TriangleCount > 0)
								{
									// When limits exist and the reject distance is in [0,1000),
									// the sum of absolute clamp amounts for the To end, projected
									// onto the reconstruction box face, is compared against it. A
									// larger sum discards the support.
									if(recoReferenceRadiusLimit > 0 || recoReferenceHeightLimit > 0)
									{
										if(DentalData.Config.ApplicationSettings.NestingCreateSupportToHolderMaxDistanceToHolderResultRejectDistance >= 0 && DentalData.Config.ApplicationSettings.NestingCreateSupportToHolderMaxDistanceToHolderResultRejectDistance < 1000)
										{
											Vec3 checkThresholdOutside = recoBB.GetPlane(hackHolderSideAxis).projectPoint(targetSupport.ToLocationGlobal);
											Vec3 checkValw = checkThresholdOutside;
											double checkVal = 0;
											if(recoReferenceRadiusLimit >= 0)
												checkVal += ((Math.Abs(checkValw.ClampToMaximumDistanceFromInDirection(recoModificationDir, recoReference, recoReferenceRadiusLimit))));
											if(recoReferenceHeightLimit >= 0)
												checkVal += ((Math.Abs(checkValw.ClampToMaximumDistanceFromInDirection(MachineAxisZ, recoReference, recoReferenceHeightLimit))));

											if(checkVal > DentalData.Config.ApplicationSettings.NestingCreateSupportToHolderMaxDistanceToHolderResultRejectDistance)
											{
												targetSupport.Dispose();
											}
										}
									}
								}
								// An empty or rejected support triggers the next spiral step.
								if(targetSupport.TriangleCount == 0)
								{
									targetSupport.Dispose();
									doIt = true;
								}
								else
								{
									if(holderArea != null && holderArea.TriangleCount > 0)
									{
										// Aligns the result with the holder axis by rotating the
										// reconstruction and the support together about the
										// reconstruction location. This happens when their dot
										// product differs from 1 by more than 0.0001 and is
										// skipped with preform placement.
										hackHolderSideAxis = guidePlane.projectVector(targetSupport.SupportDirection).GetNormalized();
										Vec3 desiredAxis = MaterialBlockSupportHolderAreaAxis;

										if(!desiredAxis.isNaN_Or_Infinity && !desiredAxis.isZeroVector && Math.Abs(hackHolderSideAxis.Dot(desiredAxis) - 1) > 0.0001)
										{
											Matrix4 rot = Matrix4.Rotation(hackHolderSideAxis, desiredAxis, rec.Location);
											if(!Nesting.PreformPlacementUsed)
											{
												rec.MatrixToWorld = rec.MatrixToWorld * rot;
												targetSupport.MatrixToWorld = targetSupport.MatrixToWorld * rot;
											}
										}
									}
									if(createSupportBackgroundProcessInformation != null)
									{
										createSupportBackgroundProcessInformation.TestedBestSupportCreationDockingPointOnReconstruction = insertPosAbstract;
										createSupportBackgroundProcessInformation.TestedBestSupportCreationDockingPointOnTarget = target;
										createSupportBackgroundProcessInformation.TestedBestSupportDiameter = SupportDiameter;
									}
									return targetSupport;
								}
							}
							catch(SupportCreationException ste)
							{
								// With a disabled spiral the exception propagates to the outer
								// catch, which ends this pass. Otherwise the first failure is kept
								// for later reporting and the search continues.
								if(tryOSReCalcMaxRot <= 0 || tryOSReCalcMaxDist <= 0 || tryOSReCalcStepping <= 0 || tryOSReCalcStepKeeping <= 0) throw;
								if(SupportCreationExceptionSTORED == null)
									SupportCreationExceptionSTORED = ste;
								doIt = true;
							}
							if(doIt)
							{
								// A disabled spiral rethrows the stored failure, or reports that
								// the initial try failed.
								if(tryOSReCalcMaxRot <= 0 || tryOSReCalcMaxDist <= 0 || tryOSReCalcStepping <= 0 || tryOSReCalcStepKeeping <= 0)
								{
									if(SupportCreationExceptionSTORED != null)
										throw SupportCreationExceptionSTORED;
									throw new SupportCreationException("InitialTryFailed");
								}
								// The first retry starts at the angle where the spiral radius
								// equals the point spacing.
								if(largesDistanceStepsAccount == 0)
								{
									largesDistanceStepsAccount = tryOSReCalcStepKeeping / tryOSReCalcStepping;
								}

								double radiusDist = tryOSReCalcStepping * largesDistanceStepsAccount;
								double offsetAlongHolderAxis = (Math.Cos(largesDistanceStepsAccount) * radiusDist);
								double offsetAlongZ = (Math.Sin(largesDistanceStepsAccount) * radiusDist);
								// The angle grows by spacing divided by radius, keeping the retry
								// points about one spacing apart along the spiral.
								largesDistanceStepsAccount += (tryOSReCalcStepKeeping / radiusDist);
								extraInsertPointOffset = (recoModificationDir * offsetAlongHolderAxis) + (MachineAxisZ * offsetAlongZ);
								// The search ends when the angle passes the coil limit or the
								// offset exceeds the maximum distance.
								if(largesDistanceStepsAccount > tryOSReCalcMaxRot || extraInsertPointOffset.Length > tryOSReCalcMaxDist)
								{
									throw new SupportCreationException("FinalSearchFailed");
								}
							}
						}
						continue;
					}
					catch(SupportTooCloseException)
					{
						// Creation failures end only the current pass; the next pass tries the
						// reversed side axis.
						System.Diagnostics.Trace.WriteLine("SupportTooCloseException");
						continue;
					}
					catch(SupportCreationException)
					{
						System.Diagnostics.Trace.WriteLine("SupportCreationException");
						continue;
					}
					catch(Exception ex)
					{
						DentalConfig.ErrorReporting.HandleException(new Exception("NestingUnknownSupportCreationException", ex), false);
						continue;
					}
				}
				finally
				{
					// The temporary holder area and the collider built for this pass are disposed
					// before the next pass or return.
					if(tempHolderAreaReconstruction != null)
					{
						tempHolderAreaReconstruction.Dispose();
						tempHolderAreaReconstruction = null;
					}
					if(specialHackCollider != null && disposeCollider)
					{
						specialHackCollider.Dispose();
						specialHackCollider = null;
					}
				}
			}
			return null;
		}
		#endregion

		/// <summary>
		/// Rebinds material-block ends to the nesting's current block or top dummy, creating the
		/// dummy when needed. A null end matches neither type check and is left unchanged.
		/// </summary>
		public void UpdateReferencesToCurrentMaterialBlocks()
		{
			if(this.FromReconstruction == null || this.FromReconstruction is MaterialBlock)
			{
				if(this.FromReconstruction is MaterialBlockBorderDummyTop
					&& Nesting.GetOrCreateMaterialBlockBorderDummyTop() != null
					)
					this.FromReconstruction = Nesting.MaterialBlockBorderDummyTop;
				else if(this.FromReconstruction is MaterialBlock && Nesting.MaterialBlock != null)
					this.FromReconstruction = Nesting.MaterialBlock;
			}
			if(this.ToReconstruction == null || this.ToReconstruction is MaterialBlock)
			{
				if(this.ToReconstruction is MaterialBlockBorderDummyTop
					&& Nesting.GetOrCreateMaterialBlockBorderDummyTop() != null
					)
					this.ToReconstruction = Nesting.MaterialBlockBorderDummyTop;
				else if(this.ToReconstruction is MaterialBlock && Nesting.MaterialBlock != null)
					this.ToReconstruction = Nesting.MaterialBlock;
			}
		}

		/// <summary>
		/// Rebuilds the labels, disconnect metadata, colors and visualizer that depend on the
		/// deserialized fields.
		/// </summary>
		[OnDeserialized]
		void OnDeserialized(StreamingContext context)
		{
			this._UpdateDisconnectParams();
		}
	}
}
