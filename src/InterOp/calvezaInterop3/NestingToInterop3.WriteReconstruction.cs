/*
 * Builds the output folder for one reconstruction and returns the path of the part definition XML
 * written into it. The folder gets a copy of the blank mesh, the reconstruction mesh, supports, a
 * merged stabilizer, fixture and holder output, a collision-check mesh cut from distance markers,
 * a text curves file and partdef.xml. A single PartDef holding one Part collects the filenames as
 * they are written, and a StringBuilder gathers the curve blocks as START_x/END_x pairs of points.
 * The process current directory is switched to the output folder for the whole run and restored in
 * finally blocks. Cancellation is polled through _KillReceived at several stages and raises
 * UserBreakException.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Forms;

using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using DentalConfig;
using DentalNesting.CNCFileInformation;
using File = System.IO.File;

namespace DentalNesting.InterOp.calvezaInterop3
{
	/// <summary>
	/// Writes dental interop files
	/// </summary>
    public partial class NestingToInterop3 : IDisposable
    {
        /// <summary>
        /// Write out new interop 3 format supporting prosthetics and so forth into folder outputDirectory 
        /// and return name of created part definition file.
		/// </summary>
		/// <param name="out_format">Something cryptic</param>
		/// <param name="mb">Material block to create for</param>
		/// <param name="blankSTL">Filename of blank geometry</param>
		/// <param name="recoName">Identifier of reconstruction</param>
		/// <param name="rec">Reconstruction instance to use as target</param>
		/// <param name="recIndexInThisCalculation">Index of reconstruction to write for</param>
		/// <param name="machineDescriptor">Target machine descriptor</param>
		/// <param name="materialBlockTypeDescriptor">Target material block type</param>
		/// <param name="outputDirectory">Directory to write stuff into</param>
		/// <param name="containmentCurve">Resulting containment curve</param>
		/// <param name="recoLogMessagePrefix">Log message prefix for sending interesting messages to UI</param>
		/// <param name="out_variables_generated">Output list to receive generated variables to pass to script</param>
		/// <param name="out_generatedPartDef">Output information to part def to pass information on what was generated</param>
		/// <param name="out_recoFileName">Output reconstruction filename</param>
		public string WriteReconstruction(string out_format, MaterialBlock mb, string blankSTL, string recoName,
										  Reconstruction rec, int recIndexInThisCalculation,
										  MachineDescriptor machineDescriptor,
										  MaterialBlockTypeDescriptor materialBlockTypeDescriptor,
										  string outputDirectory, out List<Vec3> containmentCurve, string recoLogMessagePrefix,
										  List<Variable> out_variables_generated, out PartDef out_generatedPartDef, out string out_recoFileName)
        {
            // Creates the folder if it is missing; it has to exist before the current directory is
            // switched to it and before any file is written.
            Directory.CreateDirectory(outputDirectory);

            //
            //	PART DEFINITION
            //
            var partdef = new PartDef();
            // Assigned before any other work because C# requires every out parameter to be set
            // before a normal return. The caller sees this same instance, which gets its Part
            // added near the end.
            out_generatedPartDef = partdef;

            //
            // Blank
            //
            partdef.BlankInformation = new Blank();
            // mb is dereferenced here and on the next line without a null check, so mb must be
            // non-null on entry, even though later code tests it for null.
            partdef.BlankInformation.SetBlank(mb);
            partdef.NestingMaterialBlockFileName = mb.FileName;

            // With no machine descriptor, the machine and CAM provider fields keep their PartDef
            // defaults.
            if (null != machineDescriptor)
            {
                partdef.NestingMachineNameInterop = machineDescriptor.MachineNameInterop;
                partdef.NestingMachineNameGeneric = machineDescriptor.MachineNameGeneric;
                partdef.NestingMachineNameForDisplay = machineDescriptor.MachineNameForDisplay;
                partdef.NestingMachineNameTranslated = machineDescriptor.MachineNameTranslated;
                partdef.NestingCAMProviderName = machineDescriptor.CamProviderName;
            }

            // Progress labels are sent at level 1 as the prefix plus a short stage word: blank,
            // mesh, pins, stabs, meta, dist calc, meta2, margin.
            SendTextMessage(string.Format("{0} blank", recoLogMessagePrefix), 1);

            // Stays null unless a distance marker yields a curve; the choice between the two
            // candidate curves is made after the canvas curve blocks are written.
            containmentCurve = null;
			

			// return directory relative to final directory to produce output file
			string returnDirectory = outputDirectory;

			// Save storage
			KillAllChildProcesses_AddWatchFolder(outputDirectory);
			// Saved so that both finally blocks can put the process current directory back,
			// whatever happens below.
			string origDir = System.IO.Directory.GetCurrentDirectory();
            try
            {
                // When the switch succeeds, outputDirectory becomes empty and every name built
                // below as outputDirectory + name is a bare relative name such as "reco" plus the
                // mesh extension, resolved against the output folder.
                System.IO.Directory.SetCurrentDirectory(outputDirectory);
                outputDirectory = "";
            }
            catch (Exception)
            {
                // If the switch fails, names are built as full paths instead, such as the folder +
                // "\" + "blank" + extension. returnDirectory still holds the folder without the
                // separator.
                outputDirectory += "\\";
            }
            // Everything that depends on the switched directory runs inside this try. Its finally
            // restores the directory for exceptions raised before the inner try begins.
            try
            {

			//
			//	PART
			//
			Part part = new Part();
            // The part name is the reconstruction identifier. It is also the stem of the
            // simulation file name when simulation output is enabled.
            part.name = recoName;
            SetPartInformationFromReco(part, mb, rec, recIndexInThisCalculation);

			// All three flags are false when no material block type descriptor is given.
			// useInvertedMerged later selects preform handling in the CAM information call and an
			// XY-only clamp for the milling axis.
			var createHolderSTL = (materialBlockTypeDescriptor != null && materialBlockTypeDescriptor.IsSupportHolderMaterial);
			var createColCheckSTL = (materialBlockTypeDescriptor != null && materialBlockTypeDescriptor.IsGrindingMaterial);
            
			var useInvertedMerged = (materialBlockTypeDescriptor != null && materialBlockTypeDescriptor.PreformPlacementUsed);
            // A support holder area mesh with at least one vertex forces holder output on,
            // whatever the descriptor says.
            if (null != this.Nesting.MaterialBlockSupportHolderArea && this.Nesting.MaterialBlockSupportHolderArea.VertexCount > 0 )
            {
                createHolderSTL = true;

                string filename = outputDirectory + "connector_holder" + this.MeshFileExtension;
                // The mesh's own FileName is backed up and put back after saving, so the nesting
                // object keeps its name whatever SaveToFile does to it.
                string fbackup = this.Nesting.MaterialBlockSupportHolderArea.FileName;
                if (RetVal.OK == this.Nesting.MaterialBlockSupportHolderArea.SaveToFile(this.MeshFileExtensionFormat, filename))
                {
                    part.connector_collcheck = filename;
                }
                else
                {
                    // If the holder mesh cannot be saved, the connector falls back to the
                    // descriptor's SupportConnector, as it does when there is no holder area.
                    part.connector_collcheck = (materialBlockTypeDescriptor != null) ? materialBlockTypeDescriptor.SupportConnector : null;
                }
                this.Nesting.MaterialBlockSupportHolderArea.FileName = fbackup;
            }
            else
            {
                part.connector_collcheck = (materialBlockTypeDescriptor != null) ? materialBlockTypeDescriptor.SupportConnector : null;
            }

            try
            {
                // The blank is copied into the output folder, overwriting any earlier copy. If the
                // copy throws, the exception is swallowed and blankSTL keeps its original path, so
                // part.blank still names the source file.
                string newBlankSTL = outputDirectory + "blank" + this.MeshFileExtension;
                File.Copy(blankSTL,newBlankSTL,true);
                blankSTL = newBlankSTL;
            }
            catch (Exception)
            {
            }

            // With simulation enabled, the simulation output is named recoName + ".simulation" +
            // the configured extension and takes the (possibly copied) blank as input.
            if (this.CreateSimulationFile)
            {
				var simulateInfo = new PartSimulateToSTL();
				simulateInfo.FillColorTableFromApplicationSettings();
                simulateInfo.stl_file = outputDirectory + recoName + ".simulation" + ApplicationSettings.NestingInterop3InternalSimulationExtension;
                simulateInfo.input_stl_file = blankSTL;
                part.SimulateToSTL = simulateInfo;
            }

			// createHolderSTL may have been forced true above by a non-empty support holder area,
			// even when the descriptor says otherwise.
			part.is_grinding_material = createColCheckSTL;
			part.is_support_holder = createHolderSTL;

            SendTextMessage(string.Format("{0} mesh", recoLogMessagePrefix), 1);

			// Its finally restores the original current directory. The outer finally does the same
			// again.
			try 
			{
                part.blank = blankSTL;
				// This name is also the stem of the derived outputs: with a ".stl" extension it
				// yields reco_stabilizer.stl, reco_holderclampopenareadetails.stl,
				// reco_colcheck.stl and reco_crowncaps.stl.
				string filename = outputDirectory + "reco" + this.MeshFileExtension;

				// see definition on this function for explanation
				GreenBody.WriteSTLTriangleOutputFlagsForImplantGeometryAndEmergenceProfile(rec);

				// A failed mesh write aborts the whole reconstruction output.
				if(RetVal.OK != rec.SaveToFile(MeshFileExtensionFormat, filename))
                {
					throw new Exception("Could not write to file:" + filename);
				}

                // Collects every stabilizer reached through supports, to be merged into one mesh
                // later.
                List<ViewerObject> stabilizers = new List<ViewerObject>();

                // Work list seeded with the reconstruction. Stabilizers reached through supports
                // are appended while the loop runs, and their supports are scanned in turn.
                List<Reconstruction> resolveSuppsRecos = new List<Reconstruction> { rec };

				// iii walks the list while it grows, which gives a breadth-first closure. Example:
				// rec supports to stabilizer S1, which supports to S2. The list becomes [rec, S1,
				// S2] and iii runs 0, 1, 2. The Contains checks add each entry once, so the loop
				// ends.
				int iii = 0;
                List<Support> supps = new List<Support>();	// currently only support to small support holder created by material block
                List<Support> resolveSupps = new List<Support>();	// we need to derive all supports from reconstructions for all features
                SendTextMessage(string.Format("{0} pins", recoLogMessagePrefix), 1);
                while (iii < resolveSuppsRecos.Count)
                {
                    // Cancellation is polled once per reconstruction scanned.
                    if (this._KillReceived)
                    {
                        throw new UserBreakException();
                    }

                    Reconstruction irec = resolveSuppsRecos[iii];
                    iii++;

					foreach (Support supp in irec.Supports) 
					{
                       // Every support met along the closure is kept once, whichever end it
                       // belongs to.
                       if (!resolveSupps.Contains(supp))
                        {
                            resolveSupps.Add(supp);
                        }

                        // A stabilizer on the From end is recorded and queued for scanning, unless
                        // it is also a MaterialBlock.
                        if (supp.FromReconstruction is Stabilizer && !stabilizers.Contains(supp.FromReconstruction))
                        {
                            if (!stabilizers.Contains(supp.FromReconstruction))
                            {
                                stabilizers.Add(supp.FromReconstruction);
                            }
                            if (!resolveSuppsRecos.Contains(supp.FromReconstruction) && !(supp.FromReconstruction is MaterialBlock))
                            {
                                resolveSuppsRecos.Add(supp.FromReconstruction);
                            }
                        }

                        // Same handling for a stabilizer on the To end of the support.
                        if (supp.ToReconstruction is Stabilizer && !stabilizers.Contains(supp.ToReconstruction))
                        {
                            if (!stabilizers.Contains(supp.ToReconstruction))
                            {
                                stabilizers.Add(supp.ToReconstruction);
                            }
                            if (!resolveSuppsRecos.Contains(supp.ToReconstruction) && !(supp.ToReconstruction is MaterialBlock))
                            {
                                resolveSuppsRecos.Add(supp.ToReconstruction);
                            }
                        }

                        // Supports touching the material block's top border dummy are also kept in
                        // their own list and passed separately to WriteSupports.
                        if (supp.FromReconstruction is MaterialBlockBorderDummyTop || supp.ToReconstruction is MaterialBlockBorderDummyTop)
                        {
                            if (!supps.Contains(supp))
                                supps.Add(supp);
                        }
                    }
                }

                // WriteSupports receives the full reconstruction set, all supports found and the
                // border supports.
                WriteSupports(part, null, outputDirectory, resolveSuppsRecos, resolveSupps, supps, recoLogMessagePrefix);

                // With no stabilizer found, part.stabilizer is left unset.
                if (stabilizers.Count > 0)
                {
                    SendTextMessage(string.Format("{0} stabs", recoLogMessagePrefix), 1);

                    // All stabilizers are merged into one mesh. The using block disposes the
                    // merged mesh after saving.
                    using (var mergedStablizer = GreenBody.MergeNestingParts(stabilizers))
                    {
                        var stabilizerFilename = outputDirectory + Path.GetFileNameWithoutExtension(filename) + "_stabilizer" + this.MeshFileExtension;
                        // A failed stabilizer write is fatal, like a failed reconstruction write.
                        if (RetVal.OK != mergedStablizer.SaveToFile(MeshFileExtensionFormat, stabilizerFilename))
                        {
							throw new Exception("Error writing stabilizer:" + stabilizerFilename);
						}
                        part.stabilizer = stabilizerFilename;
                    }
                }

                // The coping references the reconstruction mesh written above.
                part.coping = new Coping(filename, _stl);

                // GetFullPath resolves against the current directory, which is the output folder
                // when the switch succeeded, so the caller gets an absolute path in both cases.
                out_recoFileName = Path.GetFullPath(filename);

				//
				// Output holder is necessary
				//
				WriteFixtureAndHolder(outputDirectory, outputDirectory, machineDescriptor, materialBlockTypeDescriptor,
									  mb, resolveSuppsRecos, resolveSupps, partdef, part);

				//
				//	CURVES
				//
				var curves = new StringBuilder();

				// insertion axis
				var centerBridge = Vec3.Zero;

                // The CAM information call returns the center point used for the insertion axis
                // block, plus screw channel descriptors keyed by element index. The descriptors
                // are handed to WriteImplantScrewChannel for screw channel parts.
                SendTextMessage(string.Format("{0} meta", recoLogMessagePrefix), 1);
                Dictionary<int, ScrewChannelDescriptor> screwChannelDescriptorsByElementIndex = null;
                // A false result means no insertion axis could be found, and output stops.
                if (!rec.CalculateCAMKernelOutputBasicInformation(
						out centerBridge, 
						out screwChannelDescriptorsByElementIndex, 
						IsPreform: useInvertedMerged, 
		                alsoFetchMarginsInScrewChannelDescriptors: true))
				{
                    throw new Exception("CAMInvalid no insertion axis found for part");
				}	
						
				// A NaN or infinite center would produce unusable coordinates in the curves file,
				// so it is rejected.
				if (centerBridge.isNaN_Or_Infinity)
				{
					throw new Exception("CAMInvalid centerbridge");
				}

				// The milling axis is clamped to XY only for preform placement and to XYZ
				// otherwise. A zero or non-finite result is fatal.
				var axisInsertion = rec.CalculateMillingAxis(true, (useInvertedMerged ? ClampMachineAxisLimits.XYOnly : ClampMachineAxisLimits.XYZ));
				if (axisInsertion.isNaN_Or_Infinity || axisInsertion.isZeroVector)
				{
					throw new Exception("CalculateMillingAxis failed for Reconstruction");
				}

				// Output insertion axis
                if (this._KillReceived)
                {
                    throw new UserBreakException();
                }
                curves.AppendLine("START_I");
				curves.AppendLine(MDWPointString(centerBridge));
				curves.AppendLine(MDWPointString(centerBridge + MDWRoundAxis(axisInsertion)));
				curves.AppendLine("END_I");

                //
                // HolderClampOpenArea
                //
                if(rec.HolderClampOpenAreaDefinitionUsedInReconstruction && rec.Nesting.NestingClampHolderOpenAreaDefinitionAllowed)
                {
                    var holderClampOpenAreaDefinition = rec.HolderClampOpenArea_GetDefinitionUsedInReconstruction();
                    if (holderClampOpenAreaDefinition!=null)
                    {
                        part.UseOpenClampArea = true;

                        // The IV1 block holds the inner and outer middle points of the open area
                        // definition.
                        curves.AppendLine("START_IV1");
                        curves.AppendLine(MDWPointString(holderClampOpenAreaDefinition.InnerPointMiddle));
                        curves.AppendLine(MDWPointString(holderClampOpenAreaDefinition.OuterPointMiddle));
                        curves.AppendLine("END_IV1");

                        var holderClampOpenAreaDefinitionForCpp = rec.HolderClampOpenArea_GetDefinitionUsedInReconstructionForCpp();
                        if (holderClampOpenAreaDefinitionForCpp != null)
                        {
                            // Mesh points inside the allowed open area are extracted. The using
                            // block disposes the extracted mesh.
                            using (var meshHolderClampOpenAreaForCppOutput = holderClampOpenAreaDefinitionForCpp.ExtractPointsInMeshThatAreInAllowedOpenAreaAsForMillingOutput(rec))
                            {
                                // A non-empty mesh is saved as STL. If the save fails,
                                // UseOpenClampArea stays true without a surface mesh file name.
                                if (meshHolderClampOpenAreaForCppOutput!=null && meshHolderClampOpenAreaForCppOutput.TriangleCount!=0)
                                {
                                    var filenameSurfaceAreaMesh = outputDirectory + Path.GetFileNameWithoutExtension(filename) + "_holderclampopenareadetails" + this.MeshFileExtension;
                                    if (RetVal.OK == meshHolderClampOpenAreaForCppOutput.SaveToFile(MeshFileFormat.STL, filenameSurfaceAreaMesh))
                                    {
                                        part.UseOpenClampArea_SurfaceAreaMeshFileName = filenameSurfaceAreaMesh;
                                    }
                                }
                                else
                                {
                                    // A null or empty extraction turns UseOpenClampArea off again.
                                    // The IV1 block already written stays in the curves.
                                    part.UseOpenClampArea = false;
                                }
                            }
                        }

                    }
                }

                // containmentCurveExoscan comes from the first distance marker. containmentCurve1
                // comes from the merged marker and is produced only when there is more than one
                // marker.
                List<Vec3> containmentCurveExoscan = null;
                List<Vec3> containmentCurve1 = null;
                var materialBlockNonMirroredBoundingBoxForDistanceMarkerCreation = GetMaterialBlockBoxForDistanceMarkerCreation(mb);

                List<ViewerObject> distanceMarkers = new List<ViewerObject>();
                // Sum of every valid stamp-out axis found below. It is normalized and used as the
                // merged marker's axis when non-zero.
                Vec3 stampOutAxisWorld = Vec3.Zero;

                SendTextMessage(string.Format("{0} dist calc", recoLogMessagePrefix), 1);
                // Loops over the reconstruction and every stabilizer gathered in the support
                // closure.
                foreach (Reconstruction recox in resolveSuppsRecos)
                {
                    var additionalSurplusSpaceForCustomCurveModificationInMill = recox.GenerateRemoveMaterialProperties(false);
                    if (!additionalSurplusSpaceForCustomCurveModificationInMill.StampOutAxisWorld.isNaN_Or_Infinity &&
                        !additionalSurplusSpaceForCustomCurveModificationInMill.StampOutAxisWorld.isZeroVector)
                    {
                        // NaN, infinite and zero axes are left out of the sum.
                        stampOutAxisWorld += additionalSurplusSpaceForCustomCurveModificationInMill.StampOutAxisWorld;
                    }
                    
                    SendLogMessageForRemoveMaterialProperties(recox,additionalSurplusSpaceForCustomCurveModificationInMill);

                    // True unless mb is a premill abutment. It is passed by reference and logged
                    // afterwards, so the marker call can change it.
                    var loadedCurveFromExistingMarker = (null == mb || !mb.IsPremillAbutment);

                    ViewerObject dist = null;
                    try
                    {
                        dist = recox.CreateSeparatedDistanceMarker(ref additionalSurplusSpaceForCustomCurveModificationInMill,
                                                                         materialBlockNonMirroredBoundingBoxForDistanceMarkerCreation, GreenBody.CreateDMOption.HTMLog,
                                                                         false, ref loadedCurveFromExistingMarker);
                    }
                    catch (Exception ex)
                    {
                        // The original exception is kept as the inner exception of the rethrown
                        // one.
                        throw new Exception("CreateSeparatedDistanceMarker crashed", ex);
                    }

                    // part.materialEmptySpace keeps the smallest positive value, with 0 meaning
                    // unset. Example: values 0.3, 0, 0.2 give 0.3, then unchanged, then 0.2.
                    if (additionalSurplusSpaceForCustomCurveModificationInMill.MaterialEmptySpace > 0)
                    {
                        if (part.materialEmptySpace == 0 || additionalSurplusSpaceForCustomCurveModificationInMill.MaterialEmptySpace < part.materialEmptySpace)
                        {
                            part.materialEmptySpace = additionalSurplusSpaceForCustomCurveModificationInMill.MaterialEmptySpace;
                        }
                    }

                    string contourErrorAsHtml = "";
                    if (dist != null && dist.TriangleCount > 0)
                    {
                        // Invariant culture keeps '.' as the decimal separator in the logged
                        // smoothing parameters, whatever the locale.
                        var us = CultureInfo.InvariantCulture;
                        const string addSpaceForDisplay = ", NestingSmoothDistanceMarkerCurves(MaxSkipLength={0},MaxInteriorError={1},MaxExteriorError={2},SubdivisionLimit={3},MinEdgeLengthInit={4})";
                        contourErrorAsHtml += string.Format(us, addSpaceForDisplay,
                                               additionalSurplusSpaceForCustomCurveModificationInMill.NestingSmoothDistanceMarkerCurvesMaxSkipLength,
                                               additionalSurplusSpaceForCustomCurveModificationInMill.NestingSmoothDistanceMarkerCurvesMaxInteriorError,
                                               additionalSurplusSpaceForCustomCurveModificationInMill.NestingSmoothDistanceMarkerCurvesMaxExteriorError,
                                               additionalSurplusSpaceForCustomCurveModificationInMill.NestingSmoothDistanceMarkerCurvesSubdivisionLimit,
                                               additionalSurplusSpaceForCustomCurveModificationInMill.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit);
                    }

                    SendLogMessage("Containment curve created  for " + recox.Name + " MaterialEmptySpace=" + additionalSurplusSpaceForCustomCurveModificationInMill.MaterialEmptySpace + " Loaded from existing curve=" + loadedCurveFromExistingMarker + contourErrorAsHtml);
                    // Only markers with triangles are kept. The debug name uses the count before
                    // Add, so files are numbered 0, 1, 2 and so on.
                    if (dist != null && dist.TriangleCount > 0)
                    {
                        dist.__SaveToDebugFile(outputDirectory + "_debug_CreateDistanceMarker" + distanceMarkers.Count + ".eoff");

                        distanceMarkers.Add(dist);
                    }
                }

                // With no usable marker, no collision-check mesh and no canvas curves are
                // produced.
                if (distanceMarkers.Count > 0)
                {

                    var markersToMerge = new List<ViewerObject>();
                    foreach (var marker in distanceMarkers)
                    {
                        markersToMerge.Add(marker);
                    }

                    // Falls back to a default box when there is no material block.
                    OBox3 boxAsOBox3min = (null != mb) ? new OBox3(mb.BoundingBox) : new OBox3();

                    ViewerObject markerMerged = null;
                    if (markersToMerge.Count > 0)
                    {
                        // The first marker's curve is taken even when several markers exist. This
                        // happens before the markers are disposed in the merge branch.
                        containmentCurveExoscan = CreateCurveFromDistanceMarker(markersToMerge[0]);
                    }
                    if (markersToMerge.Count > 1)
                    {
                        // Two or more markers are merged into one mesh. That mesh becomes the
                        // material to remove for a new, overall distance marker.
                        ViewerObject materialBlockSurplusSpaceMerged = new ViewerObject(rec.Viewer);
                        materialBlockSurplusSpaceMerged.SetMeshByMerging(markersToMerge, true);

                        if (this._KillReceived)
                        {
                            throw new UserBreakException();
                        }

                        // The individual markers are disposed once merged; from here on, only the
                        // merged mesh is used.
                        foreach (ViewerObject m in distanceMarkers) m.Dispose();
                        distanceMarkers.Clear();

                        // Fresh properties are built from application settings instead of
                        // per-reconstruction values. Spacing is fixed at 0.1, and the axis
                        // defaults to Z.
                        var additionalSurplusSpaceForCustomCurveModificationInMill = new GreenBody.RemoveMaterialProperties();

                        additionalSurplusSpaceForCustomCurveModificationInMill.NestingSmoothDistanceMarkerCurves = ApplicationSettings.NestingSmoothDistanceMarkerCurves;
                        additionalSurplusSpaceForCustomCurveModificationInMill.NestingSmoothDistanceMarkerCurvesMaxSkipLength = ApplicationSettings.NestingSmoothDistanceMarkerCurvesMaxSkipLength;
                        additionalSurplusSpaceForCustomCurveModificationInMill.NestingSmoothDistanceMarkerCurvesMaxInteriorError = ApplicationSettings.NestingSmoothDistanceMarkerCurvesMaxInteriorError;
                        additionalSurplusSpaceForCustomCurveModificationInMill.NestingSmoothDistanceMarkerCurvesMaxExteriorError = ApplicationSettings.NestingSmoothDistanceMarkerCurvesMaxExteriorError;
                        additionalSurplusSpaceForCustomCurveModificationInMill.NestingSmoothDistanceMarkerCurvesSubdivisionLimit = ApplicationSettings.NestingSmoothDistanceMarkerCurvesSubdivisionLimit;
                        additionalSurplusSpaceForCustomCurveModificationInMill.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit = ApplicationSettings.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit;
                        additionalSurplusSpaceForCustomCurveModificationInMill.StampOutAxisWorld = Vec3.AxisZ;
                        
                        // The sum is zero when no valid axis was found, or when axes cancel out.
                        // Example: (0,0,1) plus (0,0,-1) gives zero, so Z is kept.
                        if (!stampOutAxisWorld.isZeroVector)
                        {
                            additionalSurplusSpaceForCustomCurveModificationInMill.StampOutAxisWorld = stampOutAxisWorld.GetNormalized();
                        }
              
                        additionalSurplusSpaceForCustomCurveModificationInMill.MaterialEmptySpace = 0.1;
                        additionalSurplusSpaceForCustomCurveModificationInMill.MaterialToRemove = materialBlockSurplusSpaceMerged;
                        string contourErrorAsHtml = "";
                        // Here the smoothing text is logged only when smoothing is enabled. The
                        // per-reconstruction log adds it whenever the marker has triangles.
                        if (additionalSurplusSpaceForCustomCurveModificationInMill.NestingSmoothDistanceMarkerCurves)
                        {
                            var us = CultureInfo.InvariantCulture;
                            const string addSpaceForDisplay = ", NestingSmoothDistanceMarkerCurves(MaxSkipLength={0},MaxInteriorError={1},MaxExteriorError={2},SubdivisionLimit={3},MinEdgeLengthInit={4})";
                            contourErrorAsHtml += string.Format(us, addSpaceForDisplay, 
                                               additionalSurplusSpaceForCustomCurveModificationInMill.NestingSmoothDistanceMarkerCurvesMaxSkipLength,
                                               additionalSurplusSpaceForCustomCurveModificationInMill.NestingSmoothDistanceMarkerCurvesMaxInteriorError,
                                               additionalSurplusSpaceForCustomCurveModificationInMill.NestingSmoothDistanceMarkerCurvesMaxExteriorError,
                                               additionalSurplusSpaceForCustomCurveModificationInMill.NestingSmoothDistanceMarkerCurvesSubdivisionLimit, 
                                               additionalSurplusSpaceForCustomCurveModificationInMill.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit);
                        } 

                        SendLogMessage("Additional overall containment curve created with additional spacing of " + additionalSurplusSpaceForCustomCurveModificationInMill.MaterialEmptySpace + contourErrorAsHtml);
                        markerMerged = GreenBody.CreateDistanceMarker(additionalSurplusSpaceForCustomCurveModificationInMill, 
                                                                      materialBlockNonMirroredBoundingBoxForDistanceMarkerCreation, 
                                                                      GreenBody.CreateDMOption.HTMLog);

                        additionalSurplusSpaceForCustomCurveModificationInMill.MaterialToRemove.__SaveToDebugFile(outputDirectory + "_debug_CreateDistanceMarker_final_source.eoff");
                        // The merged source mesh is disposed after its debug save. The new marker
                        // keeps its own mesh.
                        materialBlockSurplusSpaceMerged.Dispose();

                        markerMerged.__SaveToDebugFile(outputDirectory + "_debug_CreateDistanceMarker_final.eoff");

                        containmentCurve1 = CreateCurveFromDistanceMarker(markerMerged);
                    }
                    else if (markersToMerge.Count == 1)
                    {
                        // With a single marker, that marker itself is cut below and disposed at
                        // the end of the block.
                        markerMerged = markersToMerge[0];
                    }

                    if(null!=markerMerged)
                    {
                        // The marker's bounding box is shrunk inward on every side before cutting.
                        ABox3 boundingBoxShrunk = markerMerged.BoundingBox;
                        if (ApplicationSettings.MeshSaveToDebugFile)
                        {
                            var vox = MeshFactoryDotNet.CreateBox(markerMerged.Viewer, boundingBoxShrunk);
                            vox.__SaveToDebugFile(outputDirectory + "_debug_vo_markerbox.eoff");
                            vox.Dispose();
                            var vo = MeshFactoryDotNet.CreateBox(markerMerged.Viewer, boxAsOBox3min);
                            vo.__SaveToDebugFile(outputDirectory + "_debug_vo_mbox.eoff");
                            vo.Dispose();
                        }

                        // When the offset setting is not finite, each side moves in by 0.02.
                        // Example: min (0,0,0) and max (10,10,5) become (0.02,0.02,0.02) and
                        // (9.98,9.98,4.98).
                        if (ApplicationSettings.NestingInterop3ContainmentCurveOffset.isNaN_Or_Infinity)
                        {
                            double cut = 0.02;
                            boundingBoxShrunk = new ABox3(boundingBoxShrunk.Min + new Vec3(cut, cut, cut), boundingBoxShrunk.Max - new Vec3(cut, cut, cut));
                        }
                        else
                        {
                            // Otherwise the configured offset vector is added to the min corner
                            // and subtracted from the max corner.
                            boundingBoxShrunk = new ABox3(boundingBoxShrunk.Min + ApplicationSettings.NestingInterop3ContainmentCurveOffset, boundingBoxShrunk.Max - ApplicationSettings.NestingInterop3ContainmentCurveOffset);
                        }

                        if (ApplicationSettings.MeshSaveToDebugFile)
                        {
                            var vox = MeshFactoryDotNet.CreateBox(markerMerged.Viewer, boundingBoxShrunk);
                            vox.__SaveToDebugFile(outputDirectory + "_debug_vo_markerbox_smaller.eoff");
                            vox.Dispose();
                        }


                        // Intersecting with the material block box keeps the cut planes within the
                        // block as well as within the marker.
                        boundingBoxShrunk = ((ABox3)boxAsOBox3min).GetIntersection(boundingBoxShrunk);
                        if (ApplicationSettings.MeshSaveToDebugFile)
                        {
                            var vo = MeshFactoryDotNet.CreateBox(markerMerged.Viewer, boundingBoxShrunk);
                            vo.__SaveToDebugFile(outputDirectory + "_debug_vo_cutbox.eoff");
                            vo.Dispose();
                        }

                        markerMerged.__SaveToDebugFile(outputDirectory + "_debug_vo_precut.eoff");

                        // The marker is cut by the box's +Z plane and then by its -Z plane. If
                        // either cut returns null, no collision-check file is written and
                        // blank_collcheck stays unset.
                        ViewerObject cutUpPart = markerMerged.CutMeshByPlane(boundingBoxShrunk.GetPlane(Vec3.AxisZ));
                        if (null != cutUpPart)
                        {
                            cutUpPart.__SaveToDebugFile(outputDirectory + "_debug_voCut1.eoff");

                            ViewerObject cutUpPart2 = cutUpPart.CutMeshByPlane(boundingBoxShrunk.GetPlane(-Vec3.AxisZ));
                            if (null != cutUpPart2)
                            {
                                cutUpPart2.__SaveToDebugFile(outputDirectory + "_debug_voCut.eoff");

                                // The cut mesh is trimmed against the blank, with Z as the
                                // direction, when the trim function finds it necessary.
                                TrimColCheckToBlankIfRequired(cutUpPart2, mb, rec, Vec3.AxisZ);

                                string stlName = outputDirectory + Path.GetFileNameWithoutExtension(filename) + "_colcheck.stl";
                                // The save result is not checked; blank_collcheck is set to this
                                // name either way.
                                cutUpPart2.SaveToFile(MeshFileFormat.STL, stlName);

                                part.blank_collcheck = stlName;

                                cutUpPart2.Dispose();
                            }
                            cutUpPart.Dispose();
                        }
                        markerMerged.Dispose();
                    }
                }

                // Cancellation is checked after the costly marker work and before the curves are
                // finished.
                if (this._KillReceived)
                {
                    throw new UserBreakException();
                }

                SendTextMessage(string.Format("{0} meta2", recoLogMessagePrefix), 1);

                // canvas curve

                if (null != containmentCurveExoscan)
                {
                    // The B01 block lists the first marker's curve and closes it by repeating the
                    // first point. A non-null but empty list would throw at index 0.
                    curves.AppendLine("START_B01");
                    for (int i = 0; i < containmentCurveExoscan.Count; i++)
                    {
                        curves.AppendLine(MDWPointString(containmentCurveExoscan[i]));
                    }
                    curves.AppendLine(MDWPointString(containmentCurveExoscan[0]));
                    curves.AppendLine("END_B01");
                }

                if (null != containmentCurve1)
                {
                    // The STB01 block closes the merged marker's curve the same way.
                    curves.AppendLine("START_STB01");
                    for (int i = 0; i < containmentCurve1.Count; i++)
                    {
                        curves.AppendLine(MDWPointString(containmentCurve1[i]));
                    }
                    curves.AppendLine(MDWPointString(containmentCurve1[0]));
                    curves.AppendLine("END_STB01");
                }


                // The merged curve is preferred if non-empty; otherwise the first marker's curve
                // is used, which may be null.
                if (null != containmentCurve1 && containmentCurve1.Count > 0)
                {
                    containmentCurve = containmentCurve1;
                }
                else
                {
                    if (null != containmentCurveExoscan)
                    {
                        containmentCurve = containmentCurveExoscan;
                    }
                }


                // State shared across the part loop. screwChannelHandled is passed by reference to
                // the screw channel writer. crownCapsWritten tells later parts to merge into the
                // caps file. The nullable flag caches, for reference surfaces, whether a margin
                // was found, with null meaning not yet determined. gingivaCurveNumber is passed by
                // reference to the gingiva writer.
                var screwChannelHandled = false;
                var crownCapsWritten = false;
                bool? isCrownOpenToCrownMarginTop = null;
                var partsInGlobalCS = rec.PartsInGlobalCS;
                var gingivaCurveNumber = 1;
                //
                // Parts
                //
                for (int partIndex = 0; partIndex < partsInGlobalCS.Count; partIndex++)
                {

                    var out_dir = outputDirectory;
                    var pp = partsInGlobalCS[partIndex];
                    // The part index is the curve block suffix. Example: part 2 writes
                    // START_I2/END_I2, START_CP2/END_CP2 and START_C2/END_C2.
                    var curve_number_last = partIndex;

                    List<Vec3> margin = null;

                    bool area_as_ref_holder = ((pp.surfaceType == SurfaceType.STL_SURFACE_REF_ENVELOPE_HOLDER) || (pp.surfaceType == SurfaceType.STL_SURFACE_REF_ENVELOPE_HOLDER_AS_PREMADE));
                    bool area_is_prosthetic = ((pp.typeString == "ProstheticMonoblock") || (pp.typeString == "ProstheticBaseWithTeeth"));
                    // Locator circle parts are written by the denture writer. They still reach the
                    // secondary direction step, but write no C block because margin stays null.
                    if (pp.recoType == (int)RECO_TYPE.locatorCircle)
                    {
                        WritePreManufacturedDenture(out_dir, outputDirectory, part, rec, curve_number_last, curves, partIndex, pp);
                    }
                    else if (pp.surfaceType == SurfaceType.Prosthetic || pp.surfaceType == SurfaceType.Support || pp.surfaceType == SurfaceType.NestingMarking   ||
                        (pp.typeString != null && pp.typeString.ToLowerInvariant().Contains("overpress") && (pp.surfaceType != SurfaceType.ScrewChannel
                        && pp.surfaceType != SurfaceType.ProstheticOverpressedFinal)) ||
                        pp.surfaceType == SurfaceType.PrepToExtentOfIncominingScan ||
                        pp.surfaceType == SurfaceType.ProstheticOverpressedIntermediate ||
                        (pp.surfaceType == SurfaceType.BaseReference && !area_is_prosthetic) ||
                        area_as_ref_holder ||
                        pp.surfaceType == SurfaceType.DENTURE_WAX_WALL)
                    {
                        // Reference-type surfaces look up a margin once, across all parts of the
                        // same surface type, and cache the outcome.
                        if (pp.surfaceType == SurfaceType.PrepToExtentOfIncominingScan || pp.surfaceType == SurfaceType.BaseReference ||
                            area_as_ref_holder)
                        {
                            if (isCrownOpenToCrownMarginTop == null)
                            {
                                isCrownOpenToCrownMarginTop = false;
                                // The first part of this surface type with a non-empty margin sets
                                // the flag to true. Its margin is used for the current part.
                                for (int otherIndex = 0; otherIndex < partsInGlobalCS.Count; otherIndex++)
                                {
                                    var p2 = partsInGlobalCS[otherIndex];
                                    if (p2.surfaceType == pp.surfaceType)
                                    {
                                        margin = ExtractPreparationMargin(rec, ref p2, true);
                                        if (margin != null && margin.Count > 0)
                                        {
                                            isCrownOpenToCrownMarginTop = true;
                                            break;
                                        }
                                    }
                                }

                                // When no part gave a margin, extraction is retried on this part.
                                // Extent of the incoming scan is forced for premade holder
                                // envelopes and wax walls.
                                if (!isCrownOpenToCrownMarginTop.Value)
                                {
                                    var extractMarginForceExtentOfIncomingScan = ((area_as_ref_holder && 
                                                                                   pp.surfaceType == SurfaceType.STL_SURFACE_REF_ENVELOPE_HOLDER_AS_PREMADE) 
                                                                                  || pp.surfaceType == SurfaceType.DENTURE_WAX_WALL);
                                    margin = ExtractPreparationMargin(rec, ref pp, extractMarginForceExtentOfIncomingScan);
                                    // If extraction was not forced and still gave nothing, the
                                    // cache is reset to null so the next such part searches again.
                                    // This part is skipped with no curve blocks.
                                    if (!extractMarginForceExtentOfIncomingScan && (null == margin || margin.Count == 0))
                                    {
                                        isCrownOpenToCrownMarginTop = null;
                                        continue;
                                    }
                                }
                            }
                            else
                            {
                                // alles andere ist klar. reuse von bereits berechnetem
                                margin = ExtractPreparationMargin(rec, ref pp, true);
                            }
                        }
                        else
                        {
                            // Negative direction extraction is forced for intermediate overpressed
                            // surfaces and wax walls.
                            var forceExtractionOfPreparationMarginNegativeDirection = ((pp.surfaceType == SurfaceType.ProstheticOverpressedIntermediate));
                            if (pp.surfaceType == SurfaceType.DENTURE_WAX_WALL)
                            {
                                forceExtractionOfPreparationMarginNegativeDirection = true;
                                // Wax walls on monoblock crown or carve preview reconstructions
                                // are skipped entirely, including secondary directions.
                                if (pp.recoType == (int)RECO_TYPE.monoblockCrown || pp.recoType == (int)RECO_TYPE.surface_carve_model_preview)
                                {
                                    continue;
                                }
                            }
                            margin = ExtractPreparationMargin(rec, ref pp, forceExtractionOfPreparationMarginNegativeDirection);
                        }

                        // Without a margin, reference holders still get their secondary
                        // directions; other parts write nothing.
                        if (null == margin || margin.Count == 0)
                        {
							if(area_as_ref_holder)
							{
								StringWriteSecondaryOIDirectionsIfRequired(curves, rec, pp, curve_number_last);
							}
                            continue;
						}

						curves.AppendLine("START_I" + curve_number_last);

                        // A non-finite bottom center falls back to the margin centroid, and the
                        // margin is non-empty here. Example: (0,0,0), (2,0,0) and (1,3,0) give
                        // (1,1,0).
                        var centerBottom = pp.centerOfBottom;
                        if (centerBottom.isNaN_Or_Infinity)
                        {
                            centerBottom = Vec3.Zero;
                            foreach (Vec3 v in margin)
                            {
                                centerBottom += v;
                            }
                            centerBottom /= margin.Count;
                        }

                        curves.AppendLine(MDWPointString(centerBottom));
                        // The part's insertion axis is clamped to the machine axis, rounded, and
                        // then written as a segment from the bottom center.
                        curves.AppendLine(MDWPointString(centerBottom + MDWRoundAxis(ClampToMachineAxis(pp.axisInsertion))));
                        curves.AppendLine("END_I" + curve_number_last);



                        // The CP block holds the bottom center as a single point.
                        curves.AppendLine("START_CP" + curve_number_last);
                        curves.AppendLine(MDWPointString(centerBottom));
                        curves.AppendLine("END_CP" + curve_number_last);

						SendTextMessage(string.Format("{0} margin", recoLogMessagePrefix), 1);

						// Caps are made when forced for crowns or when holder output is on, and
						// always for base references and reference holders.
						var preparationSurfaceRequiresAdditionalCap = this.forceCreateCapingSurfacesForCrowns || createHolderSTL;
                        if (pp.surfaceType == SurfaceType.BaseReference || area_as_ref_holder)
                        {
                            preparationSurfaceRequiresAdditionalCap = true;
                        }

                        if (preparationSurfaceRequiresAdditionalCap && margin != null && margin.Count > 0)
                        {
							SendTextMessage(string.Format("{0} cape preps", recoLogMessagePrefix), 1);
                            // The using block disposes the cap surface after it is saved.
                            using (var colcheck_sol = GreenBody.CreateCapingSurface(rec.Viewer, margin, pp.axisInsertion, 0.05))
                            {
                                var capsSTLFilename = outputDirectory + Path.GetFileNameWithoutExtension(filename) + "_crowncaps.stl";
								// Once this call has written the caps file, its content is loaded
								// and copied into the new caps, so the file accumulates every
								// part's caps. A load failure is ignored, and then only the
								// current caps are written. The flag keeps a file left from an
								// earlier run from being merged.
								if (crownCapsWritten && File.Exists(capsSTLFilename))
                                {
                                    try
                                    {
										using (var capsSTLMesh = new ViewerObject(colcheck_sol.Viewer, capsSTLFilename, false, false))
										{
											colcheck_sol.CopyIntoMesh(capsSTLMesh, true);
										}
                                    }
                                    catch (Exception)
                                    {

                                    }
                                }

								// The flag and part.cap_preparation are set only after a
								// successful save.
								if (RetVal.OK == colcheck_sol.SaveToFile(MeshFileFormat.STL, capsSTLFilename))
                                {
									crownCapsWritten = true;
									part.cap_preparation = ConfigBase.MakePathRelativeToOrReturnOriginal(capsSTLFilename, out_dir);
                                }
                            }
                        }
                    }
                    else if (pp.surfaceType == SurfaceType.ScrewChannel)
                    {
						// Screw channel parts are handled by their own writer. It may set margin
						// by reference, so the C block below can still be written for them.
						WriteImplantScrewChannel(rec, outputDirectory, out_dir, recoLogMessagePrefix, part, filename, curves, screwChannelDescriptorsByElementIndex, ref screwChannelHandled, ref pp, curve_number_last, ref margin);
                    }


					// Runs for every part that was not skipped above.
					StringWriteSecondaryOIDirectionsIfRequired(curves, rec, pp, curve_number_last);

                    if (null != margin)
                    {
						// The C block lists the margin and closes it by repeating the first point.
						curves.AppendLine("START_C"+ curve_number_last);
						for (int i=0; i<margin.Count;i++)
						{
							curves.AppendLine(MDWPointString(margin[i]));
						}
						curves.AppendLine(MDWPointString(margin[0]));
						curves.AppendLine("END_C" + curve_number_last);
                    }
                }

                // as last note virtual gingiva aka pink ribbon aka gefaked gingivalinie
                WriteVirtualGingivaCurves(curves,rec,ref gingivaCurveNumber);

                // Attachment information goes into the curves, the part and the caller's variable
                // list. The list may be null.
                WriteMergedAttachmentInfos(curves,rec,part, out_variables_generated);

				// The curves file is written once, after all blocks are gathered. WriteLine adds
				// one trailing newline.
				string fcurves = outputDirectory + "curves.calvezaInterop3";
			    SendTextMessage(string.Format("{0}.", recoLogMessagePrefix), 1);

                // FileMode.Create overwrites an existing curves file, and FileShare.None keeps
                // others from opening it while it is written.
                using (FileStream fs = new FileStream(fcurves, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        sw.WriteLine(curves.ToString());
                        part.curve = fcurves;
                    }
                }

                // The last cancellation check comes before partdef.xml is written, so a cancelled
                // run leaves no part definition from this call.
                if (this._KillReceived)
                {
                    throw new UserBreakException();
                }

                // Each call adds exactly one part to the part definition.
                partdef.Parts.Add(part);
                string pdef = outputDirectory + "partdef.xml";
                // partdef.xml is written here. The variables gathered below reach the caller
                // through out_variables_generated.
                partdef.WriteToFile(pdef);

                FetchDentureToothScriptVariables(rec, part.variables);

                // MaterialEmptySpace is added unless a variable of that name, compared
                // case-insensitively, already came from the denture script variables.
                Variable mat = new Variable("MaterialEmptySpace", part.materialEmptySpace);
                if (!part.variables.Any(p => string.Equals(p.name,mat.name,StringComparison.InvariantCultureIgnoreCase)))
                {
                    part.variables.Add(mat);
                }

                if (null!=out_variables_generated)
                {
                    // Variables are appended to the caller's list, not replacing it, and a null
                    // list is allowed.
                    out_variables_generated.AddRange(part.variables);
                }

                // Built from the original folder, because outputDirectory may have been emptied.
                // The result is the folder, a backslash and partdef.xml.
                return returnDirectory + "\\" + System.IO.Path.GetFileName(pdef);
            }
			finally
			{
				// Restore
				System.IO.Directory.SetCurrentDirectory(origDir);
			}
            }
            finally
            {
                // Runs also for exceptions raised after the directory switch but before the inner
                // try.
                System.IO.Directory.SetCurrentDirectory(origDir);
            }
        }
    }
}
