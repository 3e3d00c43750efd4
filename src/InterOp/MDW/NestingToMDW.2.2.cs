/*
 * Generates screw-channel cap meshes for an implant part, folds a freshly generated CNC simulation
 * mesh into a target file, and appends drill-hole, attachment and virtual gingiva blocks to an MDW
 * text builder. CreateCapingSurfacesForImplant takes one of two paths. If the screw channel
 * descriptor carries at least two margin curves, it builds caps straight from those curves.
 * Otherwise it segments the implant geometry out of the reconstruction mesh with feature labels
 * and region growing, picks boundary loops and closes them into caps. Every cap is saved as Eoff
 * under a name ending in CB, CM, CA or CT plus ".stl", and its path is stored on the Part. The two
 * MDW writers emit numbered START_/END_ blocks of points, and the attachment writer also records
 * generated variables and MergedAttachmentInfo entries on the part.
 */
using DentalConfig;
using DentalData;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DentalBaseDotNet;
using DentalHelperLib;

namespace DentalNesting.InterOp.MDW
{
	public partial class NestingToMDW : IDisposable
	{
		/// <summary>
		/// Returns false when the channel axis is unusable or the fallback segmentation cannot find
		/// the needed regions or boundaries. It throws when a cap cannot be saved or is empty, and
		/// UserBreakException when _KillReceived is set. prepMargin is assigned only on the
		/// fallback path, and out_SE only when an entrance curve exists.
		/// </summary>
		protected bool CreateCapingSurfacesForImplant(
			string mainDirectory, string outputDirectory
			, Part part
			, Reconstruction rec, ScrewChannelDescriptor sDesc
			, string capFileNameBase
			, ref List<Vec3> prepMargin
			, bool reloadExisting
			, ref List<Vec3> out_SB
			, ref List<Vec3> out_SM
		    , ref List<Vec3> out_ST
			, ref List<Vec3> out_SE
			, ref List<Vec3> out_SA)
		{
			// A NaN, infinite or zero axis gives no usable cap orientation, so no caps are
			// produced.
			Vec3 _dAxis = sDesc.DirectionOfImplantGeometryScrewChannel;
			if (_dAxis.isNaN_Or_Infinity || _dAxis.isZeroVector)
				return false;

			// The angulated direction orients the angulated and top caps and casts the top-curve
			// rays. An invalid angulated direction falls back to the straight axis.
			Vec3 _dAxisA = sDesc.IsAngulated ? sDesc.DirectionAngulated : _dAxis;
			if (_dAxisA.isNaN_Or_Infinity || _dAxisA.isZeroVector)
				_dAxisA = _dAxis;

			// Direct path. The middle curve is read without a key check, so this branch needs a
			// ScrewChannelMiddle entry.
			if (sDesc.SubObjectWithMargin != null && sDesc.SubObjectWithMargin.Count >= 2)
			{
				List<Vec3> _sE = null;
				if (sDesc.SubObjectWithMargin.ContainsKey(SurfaceType.ScrewChannelEntrance))
				{
					_sE = sDesc.SubObjectWithMargin[SurfaceType.ScrewChannelEntrance].SubObjectMargin;
					out_SE = _sE;
				}

				List<Vec3> _sm = sDesc.SubObjectWithMargin[SurfaceType.ScrewChannelMiddle].SubObjectMargin;
				// Without a bottom entry, _sb is the very same list instance as _sm, which the
				// reference comparison before the middle cap relies on.
				List<Vec3> _sb = sDesc.SubObjectWithMargin.ContainsKey(SurfaceType.ScrewChannelBottom) ? sDesc.SubObjectWithMargin[SurfaceType.ScrewChannelBottom].SubObjectMargin : _sm;

				string capFileName = capFileNameBase + "_";

				// Starts as NaN and takes the Location of each cap built afterwards. The last cap
				// built supplies the centre used for the top curve.
				Vec3 scrCenter = Vec3.NaN;
				// The bottom cap is oriented along the negated axis, opposite to the middle cap.
				using (ViewerObject VO = GreenBody.CreateCapingSurface(rec.Viewer, _sb, -_dAxis))
				{
					scrCenter = VO.Location;

					string vo_file = capFileName + "CB.stl";
					// The Part gets a path relative to mainDirectory where possible, while the
					// file itself is written to vo_file as given.
					part.cap_bottom = ConfigBase.MakePathRelativeToOrReturnOriginal(vo_file, mainDirectory);
					out_SB = _sb;

					// With reloadExisting, a mesh already on disk is copied into the generated cap
					// before saving. Load errors are swallowed and the save still goes ahead.
					if (reloadExisting)
					{
						if (System.IO.File.Exists(vo_file))
						{
							try
							{
								using (ViewerObject exist_VO = new ViewerObject(VO.Viewer, vo_file, false, false))
								{
									VO.CopyIntoMesh(exist_VO, true);
								}
							}
							catch (Exception)
							{ }
						}
					}

					// The file is written in Eoff format despite the .stl name. A failed save or
					// an empty mesh aborts the whole method with an exception.
					if (VO.SaveToFile(MeshFileFormat.Eoff, vo_file) != RetVal.OK || VO.TriangleCount == 0)
					{
						throw new Exception("Invalid Caping Surface:" + vo_file);
					}
				}

				// The middle cap is skipped when there is no separate bottom curve or
				// SkipMarinOnScrewChannelGeometry says so, and cap_middle is then cleared.
				if (!object.ReferenceEquals(_sb, _sm) && !SkipMarinOnScrewChannelGeometry(part, rec, sDesc))
				{
					using (ViewerObject VO = GreenBody.CreateCapingSurface(rec.Viewer, _sm, _dAxis))
					{
						scrCenter = VO.Location;

						string vo_file = capFileName + "CM.stl";
						part.cap_middle = ConfigBase.MakePathRelativeToOrReturnOriginal(vo_file, mainDirectory);
						out_SM = _sm;

						if (reloadExisting)
						{
							if (System.IO.File.Exists(vo_file))
							{
								try
								{
									using (ViewerObject exist_VO = new ViewerObject(VO.Viewer, vo_file, false, false))
									{
										VO.CopyIntoMesh(exist_VO, true);
									}
								}
								catch (Exception)
								{ }
							}
						}

						if (VO.SaveToFile(MeshFileFormat.Eoff, vo_file) != RetVal.OK || VO.TriangleCount == 0)
						{
							throw new Exception("Invalid Caping Surface:" + vo_file);
						}
					}
				}
				else
					part.cap_middle = null;
						
				List<Vec3> _sa = null;
				// The angulated cap is produced for angulated channels, and also for straight ones
				// when the application setting does not restrict output. It also needs a non-empty
				// angulated-middle curve.
				if (sDesc.IsAngulated || DentalData.Config.ApplicationSettings.NestingInterop2AngulatedScrewChannelRestrictOutput == false)
				{
					if (sDesc.SubObjectWithMargin.ContainsKey(SurfaceType.ScrewChannelAngulated_Middle))
					{
						_sa = sDesc.SubObjectWithMargin[SurfaceType.ScrewChannelAngulated_Middle].SubObjectMargin;
						if (_sa != null && _sa.Count > 0)
						{
							out_SA = _sa;
							using (ViewerObject VO = GreenBody.CreateCapingSurface(rec.Viewer, _sa, _dAxisA))
							{
								scrCenter = VO.Location;

								string vo_file = capFileName + "CA.stl";
								part.cap_middle_angulated_bend = ConfigBase.MakePathRelativeToOrReturnOriginal(vo_file, mainDirectory);

								if (reloadExisting)
								{
									if (System.IO.File.Exists(vo_file))
									{
										try
										{
											using (ViewerObject exist_VO = new ViewerObject(VO.Viewer, vo_file, false, false))
											{
												VO.CopyIntoMesh(exist_VO, true);
											}
										}
										catch (Exception)
										{ }
									}
								}

								if (VO.SaveToFile(MeshFileFormat.Eoff, vo_file) != RetVal.OK || VO.TriangleCount == 0)
								{
									throw new Exception("Invalid Caping Surface:" + vo_file);
								}
							}
						}
					}
				}

				// The top-curve synthesis below pushes points away from this centre, so the centre
				// must be finite.
				if (scrCenter.isNaN_Or_Infinity)
				{
					throw new Exception("Invalid ScrewChannelGeometryCenter");
				}

				{
					List<Vec3> st = null;
					if (sDesc.SubObjectWithMargin.ContainsKey(SurfaceType.ScrewChannelTop))
					{
						st = sDesc.SubObjectWithMargin[SurfaceType.ScrewChannelTop].SubObjectMargin;
					}

					// A missing top curve, or one with three or fewer points, is rebuilt from the
					// middle curve and keeps the same point count.
					if (st == null || st.Count <= 3)
					{
						st = new List<Vec3>(_sm.Count);
						// The ray accelerators must be initialised before findRayIntersection is
						// used in the loop.
						rec.InitMeshAcceleratorsForRays();
						foreach (Vec3 v in _sm)
						{
							Vec3 p = v;
							// Each point is nudged 0.02 outward from the centre. With a centre at
							// (0,0,0), the point (1,0,0) becomes (1.02,0,0).
							Vec3 p0 = v + (v - scrCenter).GetNormalized() * 0.02;
							Ray r = new Ray(p0, _dAxisA);
							ObjectPartInfo OPNearest = null;
							double dMin = 0;
							double dMax = 10000;
							OBox3 __oBox = rec.BoundingBoxO;
							if (__oBox.IntersectRay(r, out dMin, out dMax))
							{
								// The ray is restarted at the far exit of the oriented bounding
								// box and cast back over the same span. The hit it finds is the
								// one nearest that far side. With no box hit or no mesh hit, the
								// middle point itself is kept.
								Ray r2 = new Ray(r.Origin + r.Direction * dMax, -r.Direction);
								OPNearest = rec.findRayIntersection(r2, 0, dMax);
								if (OPNearest != null)
									p = OPNearest.LocationGlobal;
							}
							st.Add(p);
						}
					}

					using (ViewerObject VO = GreenBody.CreateCapingSurface(rec.Viewer, st, _dAxisA))
					{
						string vo_file = capFileName + "CT.stl";
						part.cap_top = ConfigBase.MakePathRelativeToOrReturnOriginal(vo_file, mainDirectory);
						out_ST = st;

						if (reloadExisting)
						{
							if (System.IO.File.Exists(vo_file))
							{
								try
								{
									using (ViewerObject exist_VO = new ViewerObject(VO.Viewer, vo_file, false, false))
									{
										VO.CopyIntoMesh(exist_VO, true);
									}
								}
								catch (Exception)
								{ }
							}
						}

						if (VO.SaveToFile(MeshFileFormat.Eoff, vo_file) != RetVal.OK || VO.TriangleCount == 0)
						{
							throw new Exception("Invalid Caping Surface:" + vo_file);
						}
					}
				}

			}
			else
			{
				// Fallback path. It clears the Implant, Feature_28 and Selected labels, then
				// applies the Implant label per screw-channel surface type (bottom, middle, top,
				// entrance).
				rec.SetFeatureLabels(FeatureLabel.None, FeatureLabel.Implant | FeatureLabel.Feature_28 | FeatureLabel.Selected);
				rec.SetFeatureLabels(FeatureLabel.Implant, FeatureLabel.None, SurfaceType.None, SurfaceType.ScrewChannelBottom);
				rec.SetFeatureLabels(FeatureLabel.Implant, FeatureLabel.None, SurfaceType.None, SurfaceType.ScrewChannelMiddle);
				rec.SetFeatureLabels(FeatureLabel.Implant, FeatureLabel.None, SurfaceType.None, SurfaceType.ScrewChannelTop);
				rec.SetFeatureLabels(FeatureLabel.Implant, FeatureLabel.None, SurfaceType.None, SurfaceType.ScrewChannelEntrance);


				Vec3 center = sDesc.CenterOfBottom;

				// The seed is the Implant-labelled vertex nearest the bottom centre. Without one,
				// nothing can be segmented.
				ObjectPartInfo OP = rec.findNearestPoint(
					center
					, double.MaxValue
					, FeatureLabel.None, FeatureLabel.Implant);
				if (OP == null)
					return false;

				Vertex v = OP.Vertex;
				v.ActivateFeatureLabel(FeatureLabel.Feature_28);

				// Grows Feature_28 from the seed with unlimited step count and distance, so it
				// covers the seed's connected labelled region.
				rec.RegionGrowingOfFeatureLabels(FeatureLabel.Feature_28
					, int.MaxValue
					, FeatureLabel.None, FeatureLabel.Implant
                    , double.MaxValue
					);

				if (_KillReceived)
					throw new UserBreakException();

				// The Implant-labelled part becomes the separate mesh mp, which needs at least two
				// boundary loops to yield caps.
				using (ViewerObject mp = rec.ExtractMeshPart(FeatureLabel.None, FeatureLabel.Implant))
				{
					if (mp == null || mp.TriangleCount == 0)
						return false;

					mp.__SaveToDebugFile(outputDirectory + "implantGeometries.eoff");

					List<MeshWay> boundaries = MeshWay.GetAllBoundaries(mp, true);
					if (boundaries.Count < 2)
						return false;

					Vec3 dScrewChannelDir = _dAxis;
					// An oriented box across the channel axis. Its end planes later serve to
					// project the other support boundary's centre.
					OBox3 mpO_XY = mp.GetBoundingBoxO_XY(dScrewChannelDir);

					// Inside mp, only the bottom surface type keeps the Implant label, and growing
					// from the bottom-centre seed isolates the support region as mp_support.
					mp.SetFeatureLabels(FeatureLabel.None, FeatureLabel.Implant | FeatureLabel.Feature_28 | FeatureLabel.Selected);
					mp.SetFeatureLabels(FeatureLabel.Implant, FeatureLabel.None, SurfaceType.None, SurfaceType.ScrewChannelBottom);
					OP = mp.findNearestPoint(
						center
						, double.MaxValue
						, FeatureLabel.None, FeatureLabel.Implant);
					if (OP == null)
						return false;
					v = OP.Vertex;
					v.ActivateFeatureLabel(FeatureLabel.Feature_28);

					mp.RegionGrowingOfFeatureLabels(FeatureLabel.Feature_28, int.MaxValue, FeatureLabel.None, FeatureLabel.Implant, double.MaxValue);
					using (ViewerObject mp_support = mp.ExtractMeshPart(FeatureLabel.None, FeatureLabel.Feature_28))
					{
						mp_support.__SaveToDebugFile(outputDirectory + "implantSupport.eoff");
						mp_support.SetFeatureLabels(FeatureLabel.None, FeatureLabel.Feature_11);

						OP = mp_support.findNearestPoint(OP.LocationGlobal);
						List<MeshWay> supportBoundaries = MeshWay.GetAllBoundaries(mp_support, true);
						if (supportBoundaries == null || supportBoundaries.Count < 2)
							return false;

						// Every vertex is numbered -1 and each of the first two support boundaries
						// gets its own index as number. A nearest Feature_11 vertex's Number then
						// tells which boundary it lies on. Any further boundaries are ignored.
						mp_support.SetMeshVertexNumbers(-1);
						for (int i = 0; i < 2; i++)
						{
							supportBoundaries[i].SetFeatureLabels(FeatureLabel.Feature_11, FeatureLabel.None);
							supportBoundaries[i].SetMeshVertexNumbers(i);
						}
						OP = mp_support.findNearestPoint(OP.LocationGlobal, double.MaxValue, FeatureLabel.None, FeatureLabel.Feature_11);
						if (OP == null)
							return false;

						Vertex vOnSupportBoundary = OP.Vertex;
						if (vOnSupportBoundary.Number < 0)
							return false;

						// The support boundary nearest the seed is treated as the emergence
						// profile. (i+1)%2 picks the other one: 0 maps to 1, and 1 maps to 0.
						int iEmergenceProfile = vOnSupportBoundary.Number;
						int iOtherSB = (iEmergenceProfile + 1) % 2;

						mp_support.SetFeatureLabels(FeatureLabel.None, FeatureLabel.Feature_10 | FeatureLabel.Feature_13 | FeatureLabel.Feature_18);

						MeshWay boundaryEmergenceProfile = supportBoundaries[iEmergenceProfile];
						MeshWay boundaryOther = supportBoundaries[iOtherSB];

						boundaryOther.SetFeatureLabels(FeatureLabel.Feature_10, FeatureLabel.None);
						boundaryEmergenceProfile.SetFeatureLabels(FeatureLabel.Feature_13, FeatureLabel.None);

						OBox3 oBoxMeshOther = boundaryOther.CalculateBoundingBoxO_XY(dScrewChannelDir);

						mp.SetFeatureLabels(FeatureLabel.None, FeatureLabel.Feature_29 | FeatureLabel.Feature_30);

						// Each boundary of mp is numbered with its list index and labelled
						// Feature_29, so a vertex hit later maps straight back to
						// boundaries[Number].
						mp.SetMeshVertexNumbers(-1);
						if (_KillReceived)
							throw new UserBreakException();

						for (int i = 0; i < boundaries.Count; i++)
						{
							boundaries[i].SetMeshVertexNumbers(i);
							boundaries[i].SetFeatureLabels(FeatureLabel.Feature_29, FeatureLabel.None);
						}


						mp.__SaveToDebugFile(outputDirectory + "implantGeometryEmergenceProfileAndTopSurface_A0.eoff");

						mp.SetFeatureLabels(FeatureLabel.None, FeatureLabel.Feature_13, FeatureLabel.Feature_29, FeatureLabel.None);
						mp.__SaveToDebugFile(outputDirectory + "implantGeometryEmergenceProfileAndTopSurface_A.eoff");


						ObjectPartInfo OPNearestEmergProfOrTop;
						// Projects the centre of the other support boundary onto the box plane on
						// the +axis side. The labelled vertex nearest that point selects a
						// boundary, which is marked Feature_30.
						OPNearestEmergProfOrTop = mp.findNearestPoint(mpO_XY.GetPlane(dScrewChannelDir).projectPoint(oBoxMeshOther.Center), double.MaxValue, FeatureLabel.Feature_13, FeatureLabel.Feature_29);
						if (OPNearestEmergProfOrTop == null || OPNearestEmergProfOrTop.Vertex.Number < 0)
						{
							return false;
						}



						MeshWay boundaryEmergeOrTop = boundaries[OPNearestEmergProfOrTop.Vertex.Number];
						boundaryEmergeOrTop.SetFeatureLabels(FeatureLabel.Feature_30, FeatureLabel.None);

						mp.__SaveToDebugFile(outputDirectory + "implantGeometryEmergenceProfileAndTopSurface_B.eoff");

						// A second lookup from the plane on the −axis side, first with the
						// Feature_13 filter and then with Feature_29. The boundary found becomes
						// the top boundary.
						OPNearestEmergProfOrTop = mp.findNearestPoint(mpO_XY.GetPlane(-dScrewChannelDir).projectPoint(oBoxMeshOther.Center), double.MaxValue, FeatureLabel.Feature_30, FeatureLabel.Feature_13);
						if (OPNearestEmergProfOrTop == null || OPNearestEmergProfOrTop.Vertex.Number < 0)
							OPNearestEmergProfOrTop = mp.findNearestPoint(mpO_XY.GetPlane(-dScrewChannelDir).projectPoint(oBoxMeshOther.Center), double.MaxValue, FeatureLabel.Feature_30, FeatureLabel.Feature_29);
						if (OPNearestEmergProfOrTop == null || OPNearestEmergProfOrTop.Vertex.Number < 0)
						{
							return false;
						}
						boundaryEmergeOrTop = boundaries[OPNearestEmergProfOrTop.Vertex.Number];
						prepMargin = new List<Vec3>();
						foreach (var item in boundaryEmergeOrTop)
						{
							// Margin points are converted to world coordinates with the
							// reconstruction's matrix.
							prepMargin.Add(rec.MatrixToWorld * item.Position);
						}
						if (_KillReceived) throw new UserBreakException();
						// Three caps are built: 0 closes the emergence profile on mp_support (CB),
						// 1 closes the other support boundary on mp_support (CM), and 2 closes the
						// top boundary on mp (CT).
						for (int ki = 0; ki < 3; ki++)
						{
							ViewerObject VO = (ki <= 1) ? mp_support : mp;
							MeshWay mw;
							switch (ki)
							{
								case 0: mw = boundaryEmergenceProfile; break;
								case 1: mw = boundaryOther; break;
								default: mw = boundaryEmergeOrTop; break;
							}

							if (_KillReceived) throw new UserBreakException();

							VO.SetTriangleFeatures(1);
							VO.SetFeatureLabels(FeatureLabel.None, FeatureLabel.Feature_31);
							List<Vertex> vOuter = new List<Vertex>();
							// The hole filling labels its new triangles Feature_31, and those
							// triangles are then extracted as the cap. No outer vertices means the
							// fill failed.
							if (!mw.CloseHole(VO, CloseHoleType.PropagateBeginningAndEndAtStep, 0, vOuter, null, FeatureLabel.Feature_31) || vOuter.Count == 0)
							{
								return false;
							}

							List<Vec3> capM = new List<Vec3>();
							// The boundary points are taken in world coordinates and become the
							// matching out_ curve.
							foreach (Vertex v0 in mw)
							{
								capM.Add(VO.MatrixToWorld * v0.Position);
							}

							using (ViewerObject VO_CAP = VO.ExtractMeshPart(FeatureLabel.None, FeatureLabel.Feature_31))
							{
								string capFile = capFileNameBase + "_";
								if (ki == 0)
								{
									capFile += "CB.stl";
									// All three closed-hole caps are inverted before saving.
									VO_CAP.InvertMeshOrientation();
									part.cap_bottom = ConfigBase.MakePathRelativeToOrReturnOriginal(capFile, mainDirectory);
									out_SB = capM;
								}
								else if (ki == 1)
								{
									capFile += "CM.stl";
									VO_CAP.InvertMeshOrientation();
									// Unlike the other two caps, cap_middle is stored without the
									// relative-path conversion.
									part.cap_middle = capFile;
									out_SM = capM;
								}
								else if (ki == 2)
								{
									capFile += "CT.stl";
									VO_CAP.InvertMeshOrientation();
									part.cap_top = ConfigBase.MakePathRelativeToOrReturnOriginal(capFile, mainDirectory);
									out_ST = capM;
								}

								if (reloadExisting)
								{
									if (System.IO.File.Exists(capFile))
									{
										try
										{
											using (ViewerObject exist_VO = new ViewerObject(VO.Viewer, capFile, false, false))
											{
												VO_CAP.CopyIntoMesh(exist_VO, true);
											}
										}
										catch (Exception)
										{ }
									}
								}


								if (VO_CAP.SaveToFile(MeshFileFormat.Eoff, capFile) != RetVal.OK || VO_CAP.TriangleCount == 0)
								{
									throw new Exception("Invalid Caping Surface:" + capFile);
								}
							}
						}
						return true;
					}
				}
			}
			return true;
		}



		/// <exception cref="RunCNCCalculationException"></exception>
		public void ProcessNewSimulationFile(MaterialBlock mb, string simulationFileNowCreated, string simulationFileNowCreated2, string targetSimulationFileName)
		{
			// The second file name is used only when the first is missing and the second is
			// non-blank, different and present.
			if (!System.IO.File.Exists(simulationFileNowCreated) && !string.IsNullOrWhiteSpace(simulationFileNowCreated2) && simulationFileNowCreated2 != simulationFileNowCreated && System.IO.File.Exists(simulationFileNowCreated2))
				simulationFileNowCreated = simulationFileNowCreated2;

			// Nothing happens if neither file exists or mb is null.
			if (System.IO.File.Exists(simulationFileNowCreated) && mb != null)
			{
				try
				{
					using (ViewerObject VO = new ViewerObject(mb.Viewer, simulationFileNowCreated, false, false))
					{
						if (VO.TriangleCount == 0)
							throw new Exception("No triangles");

						if (mb != null)
						{
							// Feature_24 is cleared, then MarkNearVertices is run against the
							// material block with a 0.3 distance and Feature_24.
							VO.SetFeatureLabels(FeatureLabel.None, FeatureLabel.Feature_24);
							Registration3D.MarkNearVertices(new List<ViewerObject>(new ViewerObject[] { mb }), new List<ViewerObject>(new[] { VO }), 0.3, FeatureLabel.Feature_24, 1);
						}

						// The output is vertex-coloured if either the new mesh or the existing
						// target was loaded with vertex colours.
						bool _hasColoredMesh = (VO.GetMeshData_Int("MeshFileLoadedVertexColors") ?? 0) != 0;

						if (System.IO.File.Exists(targetSimulationFileName))
						{
							using (ViewerObject tmpVO = new ViewerObject(mb.Viewer, targetSimulationFileName, false, false))
							{
								_hasColoredMesh |= (tmpVO.GetMeshData_Int("MeshFileLoadedVertexColors") ?? 0) != 0;

								// An existing target is marked against both the block and the new
								// mesh, then copied into the new mesh, so earlier simulation
								// content is carried over.
								Registration3D.MarkNearVertices(new List<ViewerObject>(new ViewerObject[] { mb, VO }), new List<ViewerObject>(new[] { tmpVO }), 0.3, FeatureLabel.Feature_24, 1);
								VO.CopyIntoMesh(tmpVO, true);
							}
						}

						if (_hasColoredMesh)
						{
							VO.SetMeshData_Int("MeshFileLoadedVertexColors", 1);
							VO.UseVertexColoring = true;
						}

						// The save result is not checked, but any exception in the block is
						// rethrown wrapped in RunCNCCalculationException.
						VO.SaveToFile(MeshFileFormat.Eoff, targetSimulationFileName);
					}
				}
				catch (Exception ex)
				{
					throw new RunCNCCalculationException("Could not use generated simulation file", ex);
				}
			}
		}

		/// <summary>
		///		Writes the merged attachment infos, if wanted by app settings
		/// </summary>
		public void WriteMergedAttachmentInfos(StringBuilder mwdBuilder, Reconstruction rec, Part part, List<Variable> out_variables_generated)
		{
			// Drill holes are always written. Other attachments are written only when the export
			// setting is on and both centre and Z axis are finite and non-zero.
			List<Reconstruction.MergedAttachment> mas = rec.MergedAttachmentsInGlobalCS;
			if (mas?.Count > 0)
			{
				int iDL = 0, iIE = 0, iIT = 0;
				foreach (var item in mas)
				{
					var ma = item;
					if (ma.IsDrillHole)
					{
						// A DL block holds two points, the drill-hole bottom then top, numbered by
						// its own counter.
						mwdBuilder.AppendLine("START_DL" + iDL.ToString());
						mwdBuilder.AppendLine(MDWPointString(ma.DrillHoleBottom));
						mwdBuilder.AppendLine(MDWPointString(ma.DrillHoleTop));
						mwdBuilder.AppendLine("END_DL" + iDL.ToString());
						iDL++;
					}
					else if (DentalData.Config.ApplicationSettings.NestingInterop2ExportMergedAttachmentInfos)
					{
						if (ma.Center.isNaN_Or_Infinity == false && ma.Center.isZeroVector == false && ma.AxisZ.isNaN_Or_Infinity == false && ma.AxisZ.isZeroVector == false)
						{
							// IE blocks share one sequence across text and non-text attachments.
							// For a plain, text, plain order the blocks are IE0, IE1, IE2, while
							// iIE ends at 2 and iIT at 1.
							var pointNameB = "START_IE" + (iIE + iIT).ToString();
							mwdBuilder.AppendLine(pointNameB);
							var pointB_mwdString = "";
							mwdBuilder.AppendLine(pointB_mwdString = MDWPointString(ma.Center));
							// The second point is the centre offset by the Z axis vector.
							mwdBuilder.AppendLine(MDWPointString(ma.Center + ma.AxisZ));
							mwdBuilder.AppendLine("END_IE" + (iIE + iIT).ToString());
							if (ma.IsTextAttachment ?? false)
								iIT++;
							else
								iIE++;

							MergedAttachmentInfo mai = new MergedAttachmentInfo();
							mai.CenterPointName = pointNameB;
							mai.CenterPointMWD = pointB_mwdString;

							// The merged attachment is extracted only when a number exists, but
							// the info entry is added to the part either way.
							if (ma.Number.HasValue)
								mai.MergedAttachment = ConstructionInfoFileWriter.ExtractMergedAttachment(rec, Matrix4.Identity, ma.Number.Value, null);
							part.MergedAttachmentInfos.Add(mai);
						}
					}
				}

				if (iDL > 0)
				{
					// Each flag variable replaces any existing one with the same name, compared
					// case-insensitively, and is set to 1. A null list skips it.
					var varName = "HasAttachmentDrillHoleInfo";
					if (out_variables_generated != null)
					{
						out_variables_generated.RemoveAll(v => string.Equals(v.name, varName, StringComparison.InvariantCultureIgnoreCase));
						out_variables_generated.Add(new Variable(varName, 1));
					}
				}

				if (iIE > 0)
				{
					var varName = "HasAttachmentInfo";
					if (out_variables_generated != null)
					{
						out_variables_generated.RemoveAll(v => string.Equals(v.name, varName, StringComparison.InvariantCultureIgnoreCase));
						out_variables_generated.Add(new Variable(varName, 1));
					}
				}
				if (iIT > 0)
				{
					var varName = "HasAttachmentTextInfo";
					if (out_variables_generated != null)
					{
						out_variables_generated.RemoveAll(v => string.Equals(v.name, varName, StringComparison.InvariantCultureIgnoreCase));
						out_variables_generated.Add(new Variable(varName, 1));
					}
				}

			}

		}
		/// <summary>
		///		Writes the simulated gingiva margin curves found in objects of type prosthesis
		/// </summary>
		/// <param name="in_out_virtual_gingiva_margin_index">this param will be set to the value of gingiva margin written, so that subsequent calls to this function will keep index counting correctly</param>
		public void WriteVirtualGingivaCurves(StringBuilder mwdBuilder, Reconstruction rec, ref int in_out_virtual_gingiva_margin_index)
		{
			// Only parts with the base-margin surface type, or the two prosthetic type strings,
			// are scanned.
			foreach (var item in rec.PartsInGlobalCS)
			{
				var p = item;
				if ((p.surfaceType == SurfaceType.ProstheticBaseMargin) || (p.typeString == "ProstheticMonoblock") || (p.typeString == "ProstheticBaseWithTeeth"))
				{
					// Mesh data keyed by sub-object ID holds a comma-separated tooth list. Each
					// entry names a point-array key for one margin curve.
					var bmString = rec.GetMeshData_String("SubObject_ProstheticBaseMargin_ToothNumbers_" + p.SubObjectID.ToString());
					if (!string.IsNullOrEmpty(bmString))
					{
						foreach (string bmtxt in bmString.Split(','))
						{
							var bmCurveMeshData = "SubObject_ProstheticBaseMargin_Tooth" + bmtxt;
							var bmMargin = rec.GetMeshData_PointArray(bmCurveMeshData + "_" + p.SubObjectID.ToString(), true);
							// Curves with fewer than two points are skipped and do not use up an
							// index.
							if (bmMargin != null && bmMargin.Count > 1)
							{
								mwdBuilder.AppendLine("START_SG" + in_out_virtual_gingiva_margin_index.ToString());
								for (int poi = 0; poi < bmMargin.Count; poi++)
								{
									mwdBuilder.AppendLine(MDWPointString(bmMargin[poi]));
								}
								// The first point is repeated to close the loop, so a 3-point
								// curve writes 4 point lines.
								mwdBuilder.AppendLine(MDWPointString(bmMargin[0]));
								mwdBuilder.AppendLine("END_SG" + in_out_virtual_gingiva_margin_index.ToString());
								// The shared ref index advances once per curve written, so
								// numbering stays continuous across parts and calls.
								in_out_virtual_gingiva_margin_index++;
							}
						}
					}
				}
			}
		}
	


	}
}
