/*
 * Exports one reconstruction, together with the stabilizers reached through its supports, into an
 * output directory as mesh files, a curves.mwd text file of START_/END_ sections, and a
 * partdef.xml; it returns the path of the partdef.xml. While it runs, the process working
 * directory is switched to the output directory, so most file names are built relative to it, and
 * the finally block restores the old directory. The supports are walked breadth-first to collect
 * stabilizers and support lists for WriteSupports. The insertion axis and any clamp open area go
 * into a text buffer. Per-reco distance markers, plus a merged marker when there are several,
 * provide the containment curves and a collision-check mesh cut to the block box. Per-part margin,
 * screw and emergence sections follow, and the kill flag is checked between stages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using DentalNesting.CNCFileInformation;
using File = System.IO.File;

namespace DentalNesting.InterOp.MDW
{
	//####################################
	//####################################
	//####################################
	//####################################
	
	public partial class NestingToMDW:IDisposable
	{
		//#################################################################################
		public string WriteReconstruction(string out_format, MaterialBlock mb, string blankSTL, string recoName, Reconstruction rec, int recIndexInThisCalculation, MachineDescriptor machineDescriptor, MaterialBlockTypeDescriptor materialBlockTypeDescriptor, string outputDirectory, out List<Vec3> containmentCurve, string recoLogMessagePrefix, List<Variable> out_variables_generated, out PartDef out_generatedPartDef, out string out_recoFileName)
		{
			// Makes sure the output directory exists before anything is written into it; a
			// directory that already exists is left as it is.
			DirectoryInfo dri = Directory.CreateDirectory(outputDirectory);
			// The PartDef goes out through out_generatedPartDef before any other work, so the
			// caller holds the same object that the single Part is added to near the end.
			PartDef pd = new PartDef();

			out_generatedPartDef = pd;

			// Blank data and machine names are copied into the PartDef only when this setting is
			// on; the machine fields stay unset when machineDescriptor is null.
			if(ApplicationSettings.NestingInterop2ProvideBlankInformation)
			{
				pd.BlankInformation = new Blank();
				pd.BlankInformation.SetBlank(mb);
				pd.NestingMaterialBlockFileName = mb.FileName;

				if(machineDescriptor != null)
				{
					pd.NestingMachineNameInterop = machineDescriptor.MachineNameInterop;
					pd.NestingMachineNameGeneric = machineDescriptor.MachineNameGeneric;
					pd.NestingMachineNameForDisplay = machineDescriptor.MachineNameForDisplay;
					pd.NestingMachineNameTranslated = machineDescriptor.MachineNameTranslated;

					pd.NestingCAMProviderName = machineDescriptor.CamProviderName;
				}

				
			}

			// Each status message is the caller's prefix plus a short stage tag such as blank,
			// mesh, pins or meta, so progress can be followed per reconstruction.
			SendTextMessage(recoLogMessagePrefix + " blank", NestingTextMessage.eTextMessageType.Status);

			// The out parameter must be set on every path; it stays null when no distance marker
			// produces a curve.
			containmentCurve = null;

			// Keeps the original directory text, because outputDirectory is rewritten below; the
			// partdef file name is appended to it before returning.
			string result = outputDirectory;
			KillAllChildProcesses_AddWatchFolder(outputDirectory);

			// Saved so that the finally block can restore the process working directory whatever
			// happens below.
			var currentDirectory = System.IO.Directory.GetCurrentDirectory();

			try
			{
				// When the switch works, outputDirectory becomes empty and every file name built
				// from it below, such as "reco" plus the mesh extension, lands in the output
				// directory through the relative working path.
				Directory.SetCurrentDirectory(outputDirectory);
				outputDirectory = "";
			}
			catch(Exception)
			{
				// When the switch fails, a backslash is appended so that concatenations like
				// outputDirectory + "blank" still form a path inside the directory, e.g. "out"
				// becomes "out\blank" plus the extension.
				outputDirectory = outputDirectory + "\\";
			}

			try
			{
			// One Part is built per call; its format and name come from the arguments, and the
			// reconstruction-specific fields come from SetPartInformationFromReco.
			Part part = new Part();
			part.Out_Mode.format = out_format;
			part.name = recoName;

			SetPartInformationFromReco(part, mb, rec, recIndexInThisCalculation);

			// A missing descriptor counts as neither support holder, grinding material nor preform
			// placement.
			bool is_supportholder = materialBlockTypeDescriptor != null ? materialBlockTypeDescriptor.IsSupportHolderMaterial : false;
			bool is_grindingBlank = materialBlockTypeDescriptor != null ? materialBlockTypeDescriptor.IsGrindingMaterial : false;
            bool hasPerformPlacement = materialBlockTypeDescriptor != null && materialBlockTypeDescriptor.PreformPlacementUsed;
            // A non-empty support holder area in the nesting forces the support-holder flag even
            // if the descriptor says otherwise, and its mesh is written locally for the connector
            // collision check.
            if (Nesting.MaterialBlockSupportHolderArea != null && Nesting.MaterialBlockSupportHolderArea.VertexCount > 0)
			{
				is_supportholder = true;
				//save mesh explicitly
				string holderpath = outputDirectory + "connector_holder" + MeshFileExtension;
				// The mesh's FileName is saved here and put back after SaveToFile, so writing the
				// local copy does not leave the shared nesting mesh carrying the new name.
				string fn = Nesting.MaterialBlockSupportHolderArea.FileName;
				// A return value of 0 means the save worked; otherwise the descriptor's
				// SupportConnector is used, which is null when there is no descriptor.
				if (Nesting.MaterialBlockSupportHolderArea.SaveToFile(MeshFileExtensionFormat, holderpath) == 0)
				{
					part.connector_collcheck = holderpath;
				}
				else
				{
					part.connector_collcheck = materialBlockTypeDescriptor?.SupportConnector;
				}
				Nesting.MaterialBlockSupportHolderArea.FileName = fn;
			}
			else
			{
				part.connector_collcheck = materialBlockTypeDescriptor?.SupportConnector;
			}

			try
			{
				//copy blank a local directory
				string localStoredBlankPath = (outputDirectory + "blank" + NestingToMDW.MeshFileExtension);
				// The blank is copied into the output directory, overwriting any earlier copy. If
				// the copy throws, the exception is swallowed and blankSTL keeps the caller's
				// path, which part.blank and the simulation input then use.
				File.Copy(blankSTL, localStoredBlankPath, true);
				blankSTL = localStoredBlankPath;
			}
			catch(Exception)
			{
			}


			// The simulation output is set up only when CreateSimulationFile is set; its input is
			// the blank path resolved above, so the copy step has to come first.
			if(this.CreateSimulationFile)
			{
				part.SimulateToSTL = new PartSimulateToSTL();
				part.SimulateToSTL.FillColorTableFromApplicationSettings();

				part.SimulateToSTL.stl_file = outputDirectory + recoName + ".simulation" + DentalData.Config.ApplicationSettings.NestingInterop2InternalSimulationExtension;
				part.SimulateToSTL.input_stl_file = blankSTL;
			}
			part.is_grinding_material = is_grindingBlank;
			part.is_support_holder = is_supportholder;

			SendTextMessage(recoLogMessagePrefix + " mesh", NestingTextMessage.eTextMessageType.Status);

				part.blank = blankSTL;

				string recostlPath = outputDirectory + "reco" + NestingToMDW.MeshFileExtension;

				// Runs before the reconstruction is saved below, so any triangle flags it sets are
				// in place when the mesh is written.
				if(DentalData.Config.ApplicationSettings.NestingInterop2ExportImplantGeometryFeatureLabelsToSTL)
				{
					GreenBody.WriteSTLTriangleOutputFlagsForImplantGeometryAndEmergenceProfile(rec);
				}

				//save mesh explicitly
				if(rec.SaveToFile(NestingToMDW.MeshFileExtensionFormat, recostlPath) != 0)
				{
					// Unlike the holder and blank steps, a failed reco save aborts the whole
					// export, since every later section refers to this file.
					throw new Exception("Could not write to file:" + recostlPath);
				}

				// Breadth-first walk: parentrecos starts with rec and grows while parentrecoIndex
				// runs over it, so each stabilizer reached through a support is visited once and
				// its own supports are scanned as well. The Contains checks keep every list free
				// of duplicates, which also stops the walk on cycles.
				List<ViewerObject> stabilizers = new List<ViewerObject>();
				List<Reconstruction> parentrecos = new List<Reconstruction>();
				parentrecos.Add(rec);
				int parentrecoIndex = 0;

				List<Support> supportsToTopBorderDummy = new List<Support>(); //supports to the top border dummy of the material block
				List<Support> all_supports = new List<Support>(); //all supports
				//find all supports in stabilizers as well
				SendTextMessage(recoLogMessagePrefix + " pins", NestingTextMessage.eTextMessageType.Status);

				while(parentrecoIndex < parentrecos.Count)
				{
					// The kill flag is checked once per visited reconstruction, so a long chain of
					// stabilizers can still be stopped.
					if(_KillReceived)
					{
						throw new UserBreakException();
					}

					Reconstruction recoTmp = parentrecos[parentrecoIndex];
					parentrecoIndex++;

					foreach(Support support in recoTmp.Supports)
					{
						if(!all_supports.Contains(support))
						{
							all_supports.Add(support);
						}

						// A stabilizer end that is also a MaterialBlock is collected into
						// stabilizers but not followed, so the walk never continues into the
						// block.
						if(support.FromReconstruction is Stabilizer)
						{
							if(!stabilizers.Contains(support.FromReconstruction))
							{
								stabilizers.Add(support.FromReconstruction);
							}
							if(!parentrecos.Contains(support.FromReconstruction) && !(support.FromReconstruction is MaterialBlock))
							{
								//automatically follow this reconstruction for stabilizer objects
								parentrecos.Add(support.FromReconstruction);
							}
						}
						if(support.ToReconstruction is Stabilizer)
						{
							if(!stabilizers.Contains(support.ToReconstruction))
							{
								stabilizers.Add(support.ToReconstruction);
							}
							if(!parentrecos.Contains(support.ToReconstruction) && !(support.ToReconstruction is MaterialBlock))
							{
								//automatically follow this reconstruction for stabilizer objects
								parentrecos.Add(support.ToReconstruction);
							}
						}

						// Supports touching the top border dummy of the block are kept in a
						// separate list as well as in all_supports, for WriteSupports.
						if(support.FromReconstruction is MaterialBlockBorderDummyTop || support.ToReconstruction is MaterialBlockBorderDummyTop)
						{
							if(!supportsToTopBorderDummy.Contains(support))
							{
								supportsToTopBorderDummy.Add(support);
							}
						}
					}
				}

				// WriteSupports receives the full reconstruction list, including the stabilizers
				// the walk followed.
				WriteSupports(part, preCalculatedSupports: null, outputDirectory, parentrecos, all_supports, supportsToTopBorderDummy, recoLogMessagePrefix);

				// All the stabilizers found are merged into one mesh named after the reco file
				// with "_stabilizer". A write failure throws here, and the using block disposes of
				// the merged mesh either way.
				if(stabilizers.Count > 0)
				{
					SendTextMessage(recoLogMessagePrefix + " stabs", NestingTextMessage.eTextMessageType.Status);
					
					//write stabilizer
					using(ViewerObject stab = GreenBody.MergeNestingParts(stabilizers))
					{
						string stabOut = (outputDirectory + Path.GetFileNameWithoutExtension(recostlPath) + "_stabilizer" + NestingToMDW.MeshFileExtension);
						var retVal = stab.SaveToFile(MeshFileExtensionFormat, stabOut);
						if(retVal == 0)
						{
							part.stabilizer = stabOut;
						}
						else
						{
							throw new Exception("Error writing stabilizer:" + stabOut);
						}
					}
				}

				part.coping = new Coping(recostlPath, _stl);
				// GetFullPath resolves against the current working directory, which is the output
				// directory when the switch above succeeded.
				out_recoFileName = Path.GetFullPath(recostlPath);

				// Only the names are assigned here; this method writes no files at these three
				// paths.
				part.calc_wing_top = outputDirectory + Path.GetFileNameWithoutExtension(recostlPath) + "_WT.stl";
				part.calc_wing_bottom = outputDirectory + Path.GetFileNameWithoutExtension(recostlPath) + "_WB.stl";
				part.calc_pin_plane = outputDirectory + Path.GetFileNameWithoutExtension(recostlPath) + "_pin_plane.stl";

				if(ApplicationSettings.NestingInterop2ExportHolderAndFixture)
				{
					// Optional fixture and holder export; the same directory is passed for both
					// directory arguments.
					WriteFixtureAndHolder(outputDirectory, outputDirectory, machineDescriptor, materialBlockTypeDescriptor, mb, parentrecos, all_supports, pd, part);
				}

				// Collects every MDW section as START_x and END_x lines with one point per line;
				// it is written to curves.mwd in a single step near the end.
				StringBuilder sb = new StringBuilder();

				//print insertion axis
				Vec3 insertionCenter = Vec3.Zero;
				SendTextMessage(recoLogMessagePrefix + " meta", NestingTextMessage.eTextMessageType.Status);
				Dictionary<int, ScrewChannelDescriptor> screwChannelDescriptorForEmergenceProfileExport = null;
				// Besides the insertion center, this yields the screw channel descriptors per
				// element that the screw channel and emergence profile sections use later; a false
				// result or a non-finite center aborts the export.
				if(!rec.CalculateCAMKernelOutputBasicInformation(out insertionCenter, out screwChannelDescriptorForEmergenceProfileExport, hasPerformPlacement, true))
				{
					throw new Exception("CAMInvalid no insertion axis found for part");
				};
				if(insertionCenter.isNaN_Or_Infinity)
				{
					throw new Exception("CAMInvalid centerbridge");
				}


				// With preform placement the axis is clamped with YMinusZPlus, otherwise with
				// YMinusZOrYPlus; a zero or non-finite result aborts the export.
				Vec3 convertedInsertionAxis = rec.CalculateMillingAxis(true, hasPerformPlacement ? ClampMachineAxisLimits.YMinusZPlus : ClampMachineAxisLimits.YMinusZOrYPlus);
				if((convertedInsertionAxis.isNaN_Or_Infinity) || convertedInsertionAxis.isZeroVector)
				{
					throw new Exception("CalculateMillingAxis failed for Reconstruction");
				}

				if(_KillReceived)
				{
					throw new UserBreakException();
				}

				// The insertion axis is written as two points, the center and the center plus the
				// rounded axis with negative components removed.
				sb.AppendLine("START_I");
				sb.AppendLine(MDWPointString(insertionCenter));
				sb.AppendLine(MDWPointString(insertionCenter + MDWRoundAxis(convertedInsertionAxis, ClampToMachineAxisRemoveNegatives: true)));
				sb.AppendLine("END_I");




				// The open clamp area is exported only when the reconstruction used it and the
				// nesting allows it; the IV1 section carries its inner and outer middle points.
				if(rec.HolderClampOpenAreaDefinitionUsedInReconstruction && rec.Nesting.NestingClampHolderOpenAreaDefinitionAllowed)
				{
					var hcd = rec.HolderClampOpenArea_GetDefinitionUsedInReconstruction();

					if(hcd != null)
					{
						// The flag stays true when the C++ definition is null or the mesh save
						// fails. It is reset to false only when the extracted open-area mesh is
						// null or has no triangles.
						part.UseOpenClampArea = true;

						sb.AppendLine("START_IV1");
						sb.AppendLine(MDWPointString(hcd.InnerPointMiddle));
						sb.AppendLine(MDWPointString(hcd.OuterPointMiddle));
						sb.AppendLine("END_IV1");

						var hcdCpp = rec.HolderClampOpenArea_GetDefinitionUsedInReconstructionForCpp();
						if(hcdCpp != null)
						{
							using(var openarea = hcdCpp.ExtractPointsInMeshThatAreInAllowedOpenAreaAsForMillingOutput(rec))
							{
								if(openarea != null && openarea.TriangleCount != 0)
								{
									string openAreaPath = outputDirectory + Path.GetFileNameWithoutExtension(recostlPath) + "_holderclampopenareadetails" + NestingToMDW.MeshFileExtension;
									var retVal = openarea.SaveToFile(MeshFileFormat.Undetermined, openAreaPath);
									if(retVal == 0)
									{
										part.UseOpenClampArea_SurfaceAreaMeshFileName = openAreaPath;
									}
								}
								else
								{
									part.UseOpenClampArea = false;
								}
							}
						}



					}
				}



				// curve comes from the first per-reco distance marker; curveST comes from the
				// merged overall marker and is built only when there is more than one marker.
				List<Vec3> curve = null;

				List<Vec3> curveST = null;


				// Sum of every finite, non-zero stamp-out axis. For example, (0,0,1) plus (0,1,0)
				// gives (0,1,1), which becomes about (0,0.707,0.707) after normalizing for the
				// merged marker.
				Vec3 stampOutoutAxisRecoSum = Vec3.Zero;

				SendTextMessage(recoLogMessagePrefix + " dist calc", NestingTextMessage.eTextMessageType.Status);


                // Computed once and reused for every per-reco marker and for the merged marker.
                var boxForDistanceMarkerCreation = GetMaterialBlockBoxForDistanceMarkerCreation(mb);


				List<ViewerObject> listDistanceMarkerList = new List<ViewerObject>();


                foreach (var reco in parentrecos)
				{
					var removeprop = reco.GenerateRemoveMaterialProperties(useExistingVisualizationDistanceMarker: false);

					if(!removeprop.StampOutAxisWorld.isNaN_Or_Infinity && !removeprop.StampOutAxisWorld.isZeroVector)
					{
						stampOutoutAxisRecoSum += removeprop.StampOutAxisWorld; //stampOutoutAxisRecoSum is the insertion axis for postprocess machinen, or the sum of the reco axis with prepmanufactured
					}

					SendLogMessageForRemoveMaterialProperties(reco, removeprop);


					bool localLoadFromExistingDM = (mb == null || !mb.IsPremillAbutment);  // old mdw does not fallback on loading existing one in CreateSeparatedDistanceMarker


					ViewerObject distanceMarkerOfReco = null;
					try
                    {
                        // The original exception is kept as the inner exception, so the cause
                        // survives the rethrow.
                        distanceMarkerOfReco = reco.CreateSeparatedDistanceMarker(ref removeprop, boxForDistanceMarkerCreation, typeOfMarkerFlags: 0, false, ref localLoadFromExistingDM);
                    }
                    catch (Exception x)
                    {
                        throw new Exception("CreateSeparatedDistanceMarker crashed", x);
                    }


					// part.materialEmptySpace keeps the smallest positive spacing across
					// reconstructions, with 0 meaning unset; for example, 0.3 then 0.2 gives 0.2,
					// and zero or negative values are ignored.
					if(removeprop.MaterialEmptySpace > 0)
					{
						if(part.materialEmptySpace == 0 || removeprop.MaterialEmptySpace < part.materialEmptySpace)
						{
							part.materialEmptySpace = removeprop.MaterialEmptySpace;
						}
					}

					string strMsg = "";

                    // The smoothing parameters are added to the log only when a non-empty marker
                    // was produced.
                    if (distanceMarkerOfReco != null && distanceMarkerOfReco.TriangleCount > 0)
                    {
                        strMsg += string.Format(CultureInfo.InvariantCulture, ", NestingSmoothDistanceMarkerCurves(MaxSkipLength={0},MaxInteriorError={1},MaxExteriorError={2},SubdivisionLimit={3},MinEdgeLengthInit={4})", removeprop.NestingSmoothDistanceMarkerCurvesMaxSkipLength, removeprop.NestingSmoothDistanceMarkerCurvesMaxInteriorError, removeprop.NestingSmoothDistanceMarkerCurvesMaxExteriorError, removeprop.NestingSmoothDistanceMarkerCurvesSubdivisionLimit, removeprop.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit);
                    }

					// localLoadFromExistingDM is passed by ref, so the log shows the value left by
					// CreateSeparatedDistanceMarker, not the initial choice.
					SendLogMessage("Containment curve created  for " + reco.Name + " MaterialEmptySpace=" + removeprop.MaterialEmptySpace + " Loaded from existing curve="+ localLoadFromExistingDM+ strMsg);







					// Only non-empty markers are kept; the debug file index is the list count
					// before adding, so the files are numbered 0, 1, 2 and so on.
					if(distanceMarkerOfReco != null && distanceMarkerOfReco.TriangleCount > 0)
					{
						distanceMarkerOfReco.__SaveToDebugFile(outputDirectory + "_debug_CreateDistanceMarker" + listDistanceMarkerList.Count + ".eoff");
						listDistanceMarkerList.Add(distanceMarkerOfReco);
					}
				}

                
				if(listDistanceMarkerList.Count > 0)
				{
					// This copies the references only; both lists point to the same mesh objects.
					List<ViewerObject> listAutomaticDM = new List<ViewerObject>();
					foreach (var distanceMarkerOfReco in listDistanceMarkerList)
					{
						listAutomaticDM.Add(distanceMarkerOfReco);
					}

					// When there is no material block, the default box is used for the cut below.
					OBox3 boxTotalNesting;
					if (mb   != null)
					{
						boxTotalNesting = new OBox3(mb.BoundingBox);
					}
					else
					{
						boxTotalNesting = default(OBox3);
					}

					ViewerObject finalDistanceMarker = null;
					if (listAutomaticDM.Count > 0)
					{
						// Whenever any marker exists, the first one always supplies the B01
						// containment curve.
						curve = CreateCurveFromDistanceMarker(listAutomaticDM[0]);
					}


					// With several markers they are merged into one source mesh first, and only
					// then are the per-reco meshes disposed; listAutomaticDM is not read again in
					// this branch.
					if (listAutomaticDM.Count > 1)
					{
						//merge source data

						ViewerObject mergedSourceForFinalDistanceMarker = new ViewerObject(rec.Viewer);
						mergedSourceForFinalDistanceMarker.SetMeshByMerging(listAutomaticDM, true);

						if (_KillReceived)
						{
							throw new UserBreakException();
						}


						//clean up listAutomaticDM to force GC to delete them
						foreach (var dm in listDistanceMarkerList)
						{
							dm.Dispose();
						}
						listDistanceMarkerList.Clear();




						//create 2nd level overall containment curve in an oversize sense
						var removeprop = new GreenBody.RemoveMaterialProperties()
						{
                            NestingSmoothDistanceMarkerCurves = ApplicationSettings.NestingSmoothDistanceMarkerCurves,
                            NestingSmoothDistanceMarkerCurvesMaxSkipLength = ApplicationSettings.NestingSmoothDistanceMarkerCurvesMaxSkipLength,
                            NestingSmoothDistanceMarkerCurvesMaxInteriorError = ApplicationSettings.NestingSmoothDistanceMarkerCurvesMaxInteriorError,
                            NestingSmoothDistanceMarkerCurvesMaxExteriorError = ApplicationSettings.NestingSmoothDistanceMarkerCurvesMaxExteriorError,
                            NestingSmoothDistanceMarkerCurvesSubdivisionLimit = ApplicationSettings.NestingSmoothDistanceMarkerCurvesSubdivisionLimit,
                            NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit = ApplicationSettings.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit,

                            StampOutAxisWorld = Vec3.AxisZ,
						};

						// Without a usable axis sum the merged marker keeps the Z axis set in the
						// initializer.
						if(!stampOutoutAxisRecoSum.isZeroVector)
						{
							removeprop.StampOutAxisWorld = stampOutoutAxisRecoSum.GetNormalized();
						}

						removeprop.MaterialEmptySpace = 0.1; //add overall small empty space between all distance markers and bb of mb
						

						removeprop.MaterialToRemove = mergedSourceForFinalDistanceMarker;

						string strMsg = "";
						if (removeprop.NestingSmoothDistanceMarkerCurves)
						{
							strMsg += string.Format(CultureInfo.InvariantCulture, ", NestingSmoothDistanceMarkerCurves(MaxSkipLength={0},MaxInteriorError={1},MaxExteriorError={2},SubdivisionLimit={3},MinEdgeLengthInit={4})", removeprop.NestingSmoothDistanceMarkerCurvesMaxSkipLength, removeprop.NestingSmoothDistanceMarkerCurvesMaxInteriorError, removeprop.NestingSmoothDistanceMarkerCurvesMaxExteriorError, removeprop.NestingSmoothDistanceMarkerCurvesSubdivisionLimit, removeprop.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit);
						}
						SendLogMessage("Additional overall containment curve created with additional spacing of " + removeprop.MaterialEmptySpace + strMsg);
						// The merged marker is built with the fixed 0.1 spacing; its merged source
						// is disposed right after the debug save.
						finalDistanceMarker = GreenBody.CreateDistanceMarker(removeprop, boxForDistanceMarkerCreation, 0, false);

						removeprop.MaterialToRemove.__SaveToDebugFile(outputDirectory + "_debug_CreateDistanceMarker_final_source.eoff");
						//delete source
						mergedSourceForFinalDistanceMarker.Dispose();


						finalDistanceMarker.__SaveToDebugFile(outputDirectory + "_debug_CreateDistanceMarker_final.eoff");



						// This curve goes into the STB01 section and is preferred as the returned
						// containment curve.
						curveST = CreateCurveFromDistanceMarker(finalDistanceMarker);
					}
					else if (listAutomaticDM.Count == 1)
					{
						// With a single marker, that same mesh becomes the final marker and is
						// disposed of at the end of this block; its curve was already taken above.
						finalDistanceMarker = listAutomaticDM[0];
					}

					if (finalDistanceMarker != null)
					{
						// The collision-check box starts as the marker's bounding box and is then
						// shrunk on every side.
						ABox3 mcbb = finalDistanceMarker.BoundingBox;

						if(DentalData.Config.ApplicationSettings.MeshSaveToDebugFile)
						{
							var bb2 = MeshFactoryDotNet.CreateBox(finalDistanceMarker.Viewer, mcbb);
							bb2.__SaveToDebugFile(outputDirectory + "_debug_vo_markerbox.eoff");
							bb2.Dispose();

							var bbOrig = MeshFactoryDotNet.CreateBox(finalDistanceMarker.Viewer, boxTotalNesting);
							bbOrig.__SaveToDebugFile(outputDirectory + "_debug_vo_mbox.eoff");
							bbOrig.Dispose();
						}


						//cut the distance marker the user _might_ have created in the media at top end bottom

						if(ApplicationSettings.NestingInterop2ContainmentCurveOffset.isNaN_Or_Infinity)
						{
							// The default inset is 0.02 per side; for example, a z range of 0 to
							// 20 becomes 0.02 to 19.98. A finite configured offset vector is used
							// instead when set.
							double shrink = 0.02;
							mcbb = new ABox3(mcbb.Min + new Vec3(shrink, shrink, shrink), mcbb.Max - new Vec3(shrink, shrink, shrink));
						}
						else
						{
							mcbb = new ABox3(mcbb.Min + ApplicationSettings.NestingInterop2ContainmentCurveOffset, mcbb.Max - ApplicationSettings.NestingInterop2ContainmentCurveOffset);
						}


						if(DentalData.Config.ApplicationSettings.MeshSaveToDebugFile)
						{
							var bb3 = MeshFactoryDotNet.CreateBox(finalDistanceMarker.Viewer, mcbb);
							bb3.__SaveToDebugFile(outputDirectory + "_debug_vo_markerbox_smaller.eoff");
							bb3.Dispose();
						}


						// The shrunk box is then limited to the material block box, so the cut
						// never reaches beyond the block.
						mcbb = ((ABox3)boxTotalNesting).GetIntersection(mcbb);

						if(DentalData.Config.ApplicationSettings.MeshSaveToDebugFile)
						{
							var bb4 = MeshFactoryDotNet.CreateBox(finalDistanceMarker.Viewer, mcbb);
							bb4.__SaveToDebugFile(outputDirectory + "_debug_vo_cutbox.eoff");
							bb4.Dispose();
						}



						finalDistanceMarker.__SaveToDebugFile(outputDirectory + "_debug_vo_precut.eoff");
						// The marker is cut at the box's +Z and then -Z planes; the second cut
						// runs only if the first one returns a mesh, and each mesh is disposed
						// once it has been used.
						var cut1 = finalDistanceMarker.CutMeshByPlane(mcbb.GetPlane(Vec3.AxisZ));
						if(cut1 != null)
						{
							cut1.__SaveToDebugFile(outputDirectory + "_debug_voCut1.eoff");

							var cut2 = cut1.CutMeshByPlane(mcbb.GetPlane(-Vec3.AxisZ));
							if(cut2 != null)
							{
								cut2.__SaveToDebugFile(outputDirectory + "_debug_voCut.eoff");

							
								//collision check stl exists?
								TrimColCheckToBlankIfRequired(cut2, mb, rec, Vec3.AxisZ);

								// The save result is not checked; blank_collcheck is set to this
								// path either way.
								string path = outputDirectory + Path.GetFileNameWithoutExtension(recostlPath) + "_colcheck.stl";
								cut2.SaveToFile(MeshFileFormat.Undetermined, path);
								part.blank_collcheck = path;


								cut2.Dispose();
							}

							cut1.Dispose();
						}

						// This also disposes the single per-reco marker when only one existed.
						finalDistanceMarker.Dispose();
					}
				}




				if(_KillReceived)
				{
					throw new UserBreakException();
				}
				//write curves

				SendTextMessage(recoLogMessagePrefix + " meta2", NestingTextMessage.eTextMessageType.Status);

				//write curve

				if(curve != null)
				{
					// The section is named SVB01 instead of B01 only when the rename setting is on
					// and the open clamp area is in use.
					if(ApplicationSettings.NestingInterop2OpenHolderClampCaseRenameBCurveToSVB01 && part.UseOpenClampArea.GetValueOrDefault())
					{
						sb.AppendLine("START_SVB01");
					}
					else
					{
						sb.AppendLine("START_B01");
					}
					for(int n = 0; n < curve.Count; n++)
					{
						sb.AppendLine(MDWPointString(curve[n]));
					}
					// The first point is repeated to close the loop; for example, 3 curve points
					// give 4 point lines.
					sb.AppendLine(MDWPointString(curve[0]));

					if(ApplicationSettings.NestingInterop2OpenHolderClampCaseRenameBCurveToSVB01 && part.UseOpenClampArea.GetValueOrDefault())
					{
						sb.AppendLine("END_SVB01");
					}
					else
					{
						sb.AppendLine("END_B01");
					}
				}

				if(curveST != null)
				{
					// The overall curve is closed the same way, by repeating its first point.
					sb.AppendLine("START_STB01");
					for(int n = 0; n < curveST.Count; n++)
					{
						sb.AppendLine(MDWPointString(curveST[n]));
					}
					sb.AppendLine(MDWPointString(curveST[0]));
					sb.AppendLine("END_STB01");
				}

				// The returned curve prefers the overall curve when it is non-empty, otherwise the
				// first per-reco curve.
				if(curveST != null && curveST.Count > 0)
				{
					containmentCurve = curveST;
				}
				else if(curve != null)
				{
					containmentCurve = curve;
				}

				// Passed by ref to WriteImplantScrewChannel, which updates it.
				bool bCreateImplantScrew = false;

				// Records whether the crowncaps file was already written in this call, so later
				// caps get merged with it instead of simply replacing it.
				bool bExportedCapingSurfaces = false;

				//null: not yet searched, false: searched but not found, true: found in a part of the same type
				bool? sharedMarginFound = null;


				// The loop index of each part is the element index used in the section tags, e.g.
				// START_I2 and START_C2 for the third part.
				var resLayout = rec.PartsInGlobalCS;



				//write parts

				int imaginaryFeatureIndex = 1;

				for(int resIndex = 0; resIndex < resLayout.Count; resIndex++)
				{
					string lDirectory = outputDirectory;

					var r = resLayout[resIndex];
					int elementIndexInBridge = resIndex;
					List<Vec3> curveMarginTmp = null;




                    // Both over-structure scan abutment surface types go through the same margin
                    // and cap handling.
                    bool isTypeOverStructureOrRibbon = (r.surfaceType == SurfaceType.overStructureScanAbutment || r.surfaceType == SurfaceType.overStructureBasisogGewebeScanAbutment);

                    // These two typeString values keep individual crowns out of bWrite.
                    bool isProstheticTypeBase = (r.typeString == "ProstheticMonoblock" || r.typeString == "ProstheticBaseWithTeeth");
                    
					// Pre-manufactured dentures are handled entirely by
					// WritePreManufacturedDenture; they still get secondary directions below.
					if(r.recoType == RecoType.PreManufacturedDenture)
					{
						WritePreManufacturedDenture(lDirectory, outputDirectory, part, rec, elementIndexInBridge, sb, resIndex, r);
					}
					else
					{
						// For example, a part whose typeString contains "overpress" in any case,
						// and whose surface is not an implant screw, counts as bWrite.
						bool bWrite = r.surfaceType == SurfaceType.hybridFramework ||
							r.surfaceType == SurfaceType.hybridAbutment ||
							r.surfaceType == SurfaceType.hybrid_Validation_Scan ||

							(r.typeString != null && r.typeString.ToLowerInvariant().Contains("overpress") && r.surfaceType != SurfaceType.implantScrew && r.surfaceType != SurfaceType.implantScrewMagnetic) ||
							r.surfaceType == SurfaceType.hybridBasisogewebeFramework ||
							r.surfaceType == SurfaceType.implantAbutment ||
							(r.surfaceType == SurfaceType.individualCrowns && !isProstheticTypeBase);

						if(bWrite || isTypeOverStructureOrRibbon || r.surfaceType == SurfaceType.partialframework)
						{
							// The first part of these types triggers a search over all parts of
							// the same surface type and uses the first non-empty margin found.
							// There is one flag for all these types, so later parts extract their
							// own margin with the abutment flag set.
							if(r.surfaceType == SurfaceType.hybridBasisogewebeFramework || r.surfaceType == SurfaceType.individualCrowns || isTypeOverStructureOrRibbon)
							{
								if(!sharedMarginFound.HasValue)
								{
									sharedMarginFound = false;

									//search the margin in all parts of the same type
									for(int partIndex = 0; partIndex < resLayout.Count; partIndex++)
									{
										var otherPart = resLayout[partIndex];
										if(otherPart.surfaceType == r.surfaceType)
										{
											curveMarginTmp = ExtractPreparationMargin(rec, ref otherPart, true);
											if(curveMarginTmp != null && curveMarginTmp.Count > 0)
											{
												sharedMarginFound = true;
												break;
											}
										}
									}

									if(!sharedMarginFound.Value)
									{
										// Evaluates as (over-structure and
										// overStructureBasisogGewebeScanAbutment) or
										// partialframework, because && binds tighter than ||.
										bool bAbutmentMargin = isTypeOverStructureOrRibbon && r.surfaceType == SurfaceType.overStructureBasisogGewebeScanAbutment || r.surfaceType == SurfaceType.partialframework;
										curveMarginTmp = ExtractPreparationMargin(rec, ref r, bAbutmentMargin);
										if(!bAbutmentMargin && (curveMarginTmp == null || curveMarginTmp.Count == 0))
										{
											// Resetting to null lets the next part run the shared
											// search again; continue skips this part entirely,
											// including secondary directions and its C section.
											sharedMarginFound = null;
											continue;
										}
									}
								}
								else
								{
									curveMarginTmp = ExtractPreparationMargin(rec, ref r, true);
								}
							}
							else
							{
								// Implant abutments and partial frameworks extract their margin as
								// abutment margins.
								bool bAbutment = r.surfaceType == SurfaceType.implantAbutment;

								if(r.surfaceType == SurfaceType.partialframework)
								{
									bAbutment = true;

									//it is only useful to export partial framework margins for partial frameworks
									//the exported margin for pontics could definitly cause problems like the pontic beeing positioned to high where it would hit the groundmass ridge
									if(!ApplicationSettings.NestingInterop2ExportPartialFrameworkMargin || (ApplicationSettings.NestingInterop2ExportPartialFrameworkMarginButOnlyForNonPartialFrameworkReconstructionTypes) && (r.recoType == RecoType.Bridge||r.recoType== RecoType.Undefined))
									{
										// Partial frameworks are skipped when the export is off,
										// or when the restricting setting is on and the
										// reconstruction is a Bridge or Undefined.
										continue;
									}
								}

								curveMarginTmp = ExtractPreparationMargin(rec, ref r, bAbutment);
							}


							// A part without a margin writes no I, CP or C section;
							// over-structures still get their secondary directions before
							// continuing.
							if(curveMarginTmp == null || curveMarginTmp.Count == 0)
							{
								if(!isTypeOverStructureOrRibbon)
								{
									//skip Print out of direction only 

									continue;
								}
								else
								{
									StringWriteSecondaryOIDirectionsIfRequired(sb, rec, r, elementIndexInBridge);

									continue;
								}
							}
							sb.AppendLine("START_I" + elementIndexInBridge);

							var tempcenter = r.centerOfBottom; //centercurve of margin
							// If the bottom center is not finite, the average of the margin points
							// is used; for example, (0,0,0), (2,0,0) and (1,3,0) give (1,1,0).
							if(tempcenter.isNaN_Or_Infinity)
							{
								tempcenter = Vec3.Zero;
								foreach(var crvElement in curveMarginTmp)
								{
									tempcenter += crvElement;
								}
								tempcenter /= curveMarginTmp.Count;
							}

							sb.AppendLine(MDWPointString(tempcenter));
							sb.AppendLine(MDWPointString(tempcenter + MDWRoundAxis(ClampToMachineAxis(r.axisInsertion), ClampToMachineAxisRemoveNegatives: true)));


							sb.AppendLine("END_I" + elementIndexInBridge);


							// The CP section repeats the same center point.
							sb.AppendLine("START_CP" + elementIndexInBridge);
							sb.AppendLine(MDWPointString(tempcenter));
							sb.AppendLine("END_CP" + elementIndexInBridge);

							SendTextMessage(recoLogMessagePrefix + " margin", NestingTextMessage.eTextMessageType.Status);
							// Caps are written when forced, for support holders, or always for
							// crowns and over-structures.
							bool localWriteCapingSurfaceForNonFullReco = this.forceCreateCapingSurfacesForCrowns || is_supportholder;

							if(r.surfaceType == SurfaceType.individualCrowns || isTypeOverStructureOrRibbon)
							{
								localWriteCapingSurfaceForNonFullReco = true;
							}

							if (localWriteCapingSurfaceForNonFullReco && curveMarginTmp != null && curveMarginTmp.Count > 0)
							{
								SendTextMessage(recoLogMessagePrefix + " cape preps", NestingTextMessage.eTextMessageType.Status);

								// Every part writes to the same _crowncaps file; once one exists
								// from this call, it is loaded and combined through CopyIntoMesh,
								// and if loading throws, the save below proceeds with the new cap
								// alone.
								using(ViewerObject cap = GreenBody.CreateCapingSurface(rec.Viewer, curveMarginTmp, r.axisInsertion))
								{
									string recoCapPath = outputDirectory + Path.GetFileNameWithoutExtension(recostlPath) + "_crowncaps.stl";

									//check for overwrite
									if(bExportedCapingSurfaces && File.Exists(recoCapPath))
									{
										try
										{
											//open parent mesh - check if error happens
											using(ViewerObject parentVO = new ViewerObject(cap.Viewer,recoCapPath,false,false))
											{
												cap.CopyIntoMesh(parentVO, true, 0, 0);
											}
										}
										catch(Exception)
										{
										}
									}


									if(cap.SaveToFile(MeshFileFormat.Undetermined, recoCapPath) == 0)
									{
										bExportedCapingSurfaces = true;
										// Stored relative to lDirectory when possible.
										part.cap_preparation = ConfigBase.MakePathRelativeToOrReturnOriginal(recoCapPath, lDirectory);
									}
								}
							}
						}
                        else if (r.surfaceType == SurfaceType.implantScrew)
						{
							// curveMarginTmp is passed by ref, so a margin set there is written as
							// this part's C section below.
							WriteImplantScrewChannel(rec, outputDirectory, outputDirectory, recoLogMessagePrefix, part, recostlPath, sb, screwChannelDescriptorForEmergenceProfileExport, ref bCreateImplantScrew, ref r,elementIndexInBridge, ref curveMarginTmp);
						}
						else if(r.surfaceType == SurfaceType.emergenceProfile && DentalData.Config.ApplicationSettings.NestingInterop2WriteEmergenceProfileBackwardCompatibility != 0)
						{
							SendTextMessage(recoLogMessagePrefix + " emergence", NestingTextMessage.eTextMessageType.Status);

							ScrewChannelDescriptor.SubObject so;

							// Written only when the descriptor map has an entry for the part's
							// ElementIndexInBridge with an emergence margin of more than two
							// points; the tag uses the loop index.
							if(screwChannelDescriptorForEmergenceProfileExport != null && screwChannelDescriptorForEmergenceProfileExport.ContainsKey(r.ElementIndexInBridge) && screwChannelDescriptorForEmergenceProfileExport[r.ElementIndexInBridge].SubObjectWithMargin.TryGetValue(SurfaceType.emergenceProfile, out so))
							{
								if(so.SubObjectMargin != null && so.SubObjectMargin.Count > 2)
								{
									sb.AppendLine("START_SE" + elementIndexInBridge);

									for(var index = 0; index < so.SubObjectMargin.Count; index++)
									{
										sb.AppendLine(MDWPointString(so.SubObjectMargin[index]));
									}
									sb.AppendLine(MDWPointString(so.SubObjectMargin[0]));
									sb.AppendLine("END_SE" + elementIndexInBridge);
								}
							}
						}




					}

					// Runs for every part that reaches this point, including dentures and parts
					// with no margin section.
					StringWriteSecondaryOIDirectionsIfRequired(sb, rec, r, elementIndexInBridge);


					// The margin is closed by repeating its first point, like the other curve
					// sections.
					if(curveMarginTmp != null)
					{
						sb.AppendLine("START_C" + elementIndexInBridge);
						for(int n = 0; n < curveMarginTmp.Count; n++)
						{
							sb.AppendLine(MDWPointString(curveMarginTmp[n]));
						}
						sb.AppendLine(MDWPointString(curveMarginTmp[0]));
						sb.AppendLine("END_C" + elementIndexInBridge);
					}
				}

				
				// imaginaryFeatureIndex is passed by ref and updated there.
				WriteVirtualGingivaCurves(sb, rec, ref imaginaryFeatureIndex);

				// Runs after all parts; it receives part.variables, so it may add entries to them.
				WriteMergedAttachmentInfos(sb, rec, part, part.variables);

				//write files

				string curvePath = outputDirectory + "curves.mwd";

				SendTextMessage(recoLogMessagePrefix + ".", NestingTextMessage.eTextMessageType.Status);

				// Any existing curves.mwd is replaced; part.curve is set only after the text has
				// been written.
				using(FileStream fs = new FileStream(curvePath, System.IO.FileMode.Create, FileAccess.Write, FileShare.None))
				{
					using(StreamWriter sw = new StreamWriter(fs))
					{
						sw.WriteLine(sb.ToString());
						part.curve = curvePath;
					}
				}
			

				if(_KillReceived)
				{
					throw new UserBreakException();
				}


				//write partdef


				pd.Parts.Add(part);



				string pdpath = outputDirectory + "partdef.xml";
				// The part is added before the write, but the variables added below come after it,
				// so they are not in this partdef.xml.
				pd.WriteToFile(pdpath);
				
				// Built from the original directory text, so the caller gets the directory plus
				// the partdef.xml file name.
				result = result + "\\" + Path.GetFileName(pdpath); //return generated _FILE_ path


				FetchDentureToothScriptVariables(rec, part.variables);



				// MaterialEmptySpace
				Variable varMaterialEmptySpace = new Variable("MaterialEmptySpace", part.materialEmptySpace);
				// MaterialEmptySpace is added only when no variable of that name exists, ignoring
				// case; it is 0 when no reconstruction had positive spacing.
				if(!part.variables.Any(p => string.Equals(p.name, varMaterialEmptySpace.name, StringComparison.InvariantCultureIgnoreCase)))
				{
					part.variables.Add(varMaterialEmptySpace);			
				}

				// A null list is allowed; the variables then stay only on the part.
				if(out_variables_generated != null)
				{
					out_variables_generated.AddRange(part.variables);
				}




				return result;
			}
			finally
			{
				// The working directory is restored on success and on every exception, including
				// UserBreakException.
				System.IO.Directory.SetCurrentDirectory(currentDirectory);
			}
		}


		//##############################
	}


}
