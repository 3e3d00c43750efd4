/*
 * Exports one nesting reconstruction as a folder of files for a CAM step. It writes meshes (a copy
 * of the blank, the reconstruction, merged stabilizers, a collision-check containment and crown
 * caps) and a text file curves.mwd. That file holds tagged point blocks for the insertion axis,
 * containment curves and per-part margins. It fills a Part, adds it to a new PartDef and writes
 * partdef.xml, whose path it returns. While it runs, the process current directory points at the
 * output folder so that file names can stay relative, and a finally block restores it. Progress
 * goes out through SendTextMessage. Every _KillReceived check aborts with UserBreakException.
 */
using DentalBaseDotNet;
using DentalConfig;
using System;
using System.Collections.Generic;
using System.Text;

using System.IO;
using DentalData;
using System.Windows.Media.Media3D;
using ExoNetBinarySerialization;
using System.Globalization;
using Microsoft.Win32;
using WpfMatrix4x4 = System.Windows.Media.Matrix3D;
using GreenBody = DentalBaseDotNet.GreenBody;
using DentalNesting.CNCFileInformation;
using static DentalData.Config;
using System.Linq;

namespace DentalNesting.InterOp.MDW
{
  using TimeSpanSW = System.Diagnostics.Stopwatch;

  public partial class NestingToMDW : IDisposable
  {
    /// <summary>
    /// Returns the caller's output directory joined with "partdef.xml". The out parameters give the
    /// containment curve (null when none was built), the PartDef holding the single generated Part,
    /// and the full path of the written reconstruction mesh. It throws if the reconstruction or
    /// stabilizer mesh can't be saved, if the CAM basic information or milling axis can't be
    /// computed, if creating a distance marker fails, or on a kill request.
    /// </summary>
    public string WriteReconstruction(
    string out_format,
    MaterialBlock mb,
    string blankSTL,
    string recoName,
    Reconstruction rec,
    int recIndexInThisCalculation,
    MachineDescriptor machineDescriptor,
    MaterialBlockTypeDescriptor materialBlockTypeDescriptor,
    string outputDirectory,
    out List<Vec3> containmentCurve,
    string recoLogMessagePrefix,
    List<Variable> out_variables_generated,
    out PartDef out_generatedPartDef, //whole partdef file structure (xml data structure)
    out string out_recoFileName // full path to generated reconstruction file
    )
    {
      // Creates the folder and any missing parents. Nothing happens if it already exists. It must
      // exist before the watch-folder call and before the current directory is switched to it.
      Directory.CreateDirectory(outputDirectory);


      var genPartDef = new PartDef();
      // The same object is exposed through the out parameter and filled further below. The
      // finished Part is only added to it just before partdef.xml is written.
      out_generatedPartDef = genPartDef;


      // Blank information is attached only when the setting asks for it. Machine names are copied
      // only when a machine descriptor is given.
      if (ApplicationSettings.NestingInterop2ProvideBlankInformation)
      {
        genPartDef.BlankInformation = new Blank();
        genPartDef.BlankInformation.SetBlank(mb);
        genPartDef.NestingMaterialBlockFileName = mb.FileName;
        if (machineDescriptor != null)
        {
          genPartDef.NestingMachineNameInterop              = machineDescriptor.MachineNameInterop;
          genPartDef.NestingMachineNameGeneric              = machineDescriptor.MachineNameGeneric;
          genPartDef.NestingMachineNameForDisplay           = machineDescriptor.MachineNameForDisplay;
          genPartDef.NestingMachineNameTranslated           = machineDescriptor.MachineNameTranslated;
          genPartDef.NestingCAMProviderName                 = machineDescriptor.CamProviderName;
        }
      }
      SendTextMessage(recoLogMessagePrefix + " blank");
      // Stays null unless a margin line or an enlarged containment curve is built further down.
      containmentCurve = null;
      // Keeps the caller's path, because outputDirectory is cleared below. The return value is
      // built from it.
      var subDirectory = outputDirectory;
      KillAllChildProcesses_AddWatchFolder(outputDirectory);
      // Saved so that the finally block at the end can put the process current directory back,
      // even when an exception or a user break leaves early.
      var old = Directory.GetCurrentDirectory();


      try
      {
        {
          // After a successful switch, outputDirectory becomes empty, so names like "reco" +
          // extension resolve inside the output folder and are stored as relative names in the
          // part definition.
          Directory.SetCurrentDirectory(outputDirectory);
          outputDirectory = "";
        }
      }
      catch (Exception)
      {
        // When the switch fails, a trailing backslash is appended instead, so concatenation still
        // lands in the folder, e.g. "C:\out" becomes "C:\out\reco" + extension.
        outputDirectory += @"\";
      }
      try
      {
      var groupPart = new Part();
      groupPart.Out_Mode.format   = out_format;
      groupPart.name              = recoName;
      this.SetPartInformationFromReco(groupPart, mb, rec, recIndexInThisCalculation);
 
      // Both flags stay false when no block type descriptor is given. The reads of the descriptor
      // below and in the connector branches are guarded the same way.
      bool MBOSupportHolder         = materialBlockTypeDescriptor != null && materialBlockTypeDescriptor.IsSupportHolderMaterial;
      bool MBOGrindingMatrerial     = materialBlockTypeDescriptor != null && materialBlockTypeDescriptor.IsGrindingMaterial;

      // premill abutment case: preform placement
      bool bRemovePremillMeshSTLPath  = materialBlockTypeDescriptor != null && materialBlockTypeDescriptor.PreformPlacementUsed;

      // A non-empty support holder area in the nesting turns the support holder flag on, whatever
      // the block type descriptor says.
      if (this.Nesting.MaterialBlockSupportHolderArea != null && this.Nesting.MaterialBlockSupportHolderArea.VertexCount > 0)
      {
        MBOSupportHolder = true; // EXO API did not properly set support holder info, so we force it for mdw files and remains depreceated...

        //I should be able to use the same support connector as for the Main blank, but there was a bug where an array index was used that was not part of the connector array
        //for the file writing later on, so for now i am doing this the safe w
        string conformSTL       = outputDirectory + "connector_holder" + MeshFileExtension;
        // The area's FileName is put back after the save below, so exporting the connector leaves
        // the nesting object's file name as it was.
        string oldFileName      = this.Nesting.MaterialBlockSupportHolderArea.FileName;
        // If the holder mesh can't be saved, the connector falls back to the descriptor's
        // SupportConnector, which is null when no descriptor was given.
        if (this.Nesting.MaterialBlockSupportHolderArea.SaveToFile(MeshFileExtensionFormat, conformSTL) == RetVal.OK)
        {
          groupPart.connector_collcheck = conformSTL;
        }
        else
        {
          groupPart.connector_collcheck = materialBlockTypeDescriptor?.SupportConnector;
        }
        this.Nesting.MaterialBlockSupportHolderArea.FileName = oldFileName;
      }
      else
      {
        groupPart.connector_collcheck = materialBlockTypeDescriptor?.SupportConnector;
      }

      try
      {
        // copy rather than simply adding, as exo may be using this file in parallel
        string blankSTLIntoSubDir = outputDirectory + "blank" + MeshFileExtension;
        // Overwrites any earlier copy. If copying fails, the exception is swallowed and blankSTL
        // keeps the caller's path, so the part then refers to the original blank file.
        System.IO.File.Copy(blankSTL, blankSTLIntoSubDir, true);
        blankSTL = blankSTLIntoSubDir;
      }
      catch (Exception)
      {
      }

      if (this.CreateSimulationFile)
      {
        groupPart.SimulateToSTL = new PartSimulateToSTL();
        groupPart.SimulateToSTL.FillColorTableFromApplicationSettings();
        // For recoName "A" this gives "A.simulation" followed by the configured simulation
        // extension, relative to the output folder.
        groupPart.SimulateToSTL.stl_file = outputDirectory + recoName +
          ".simulation" + DentalData.Config.ApplicationSettings.NestingInterop2InternalSimulationExtension;
        groupPart.SimulateToSTL.input_stl_file = blankSTL;
      }
      groupPart.is_grinding_material = MBOGrindingMatrerial;
      groupPart.is_support_holder    = MBOSupportHolder;

      SendTextMessage(recoLogMessagePrefix + " mesh");
        groupPart.blank = blankSTL;

        // Fixed relative name, so every call writing into the same folder overwrites the same reco
        // mesh. A failed save aborts the whole export.
        var recoFileName = outputDirectory + "reco" + MeshFileExtension;
        if (ApplicationSettings.NestingInterop2ExportImplantGeometryFeatureLabelsToSTL)
        {
          GreenBody.WriteSTLTriangleOutputFlagsForImplantGeometryAndEmergenceProfile(rec);
        }
        if (rec.SaveToFile(MeshFileExtensionFormat, recoFileName) != RetVal.OK)
        {
          throw new Exception("Could not write to file:" + recoFileName);
        }

        // geomToMerge collects the stabilizer meshes. reconstructionsToEvalForSupports is a work
        // list that starts with rec and grows while it is scanned. seenSupportsOnBottom receives
        // every support met, and seenSupports only those touching the top border dummy.
        var geomToMerge   = new List<ViewerObject>();
        var reconstructionsToEvalForSupports    = new List<Reconstruction>();
        reconstructionsToEvalForSupports.Add(rec);
        var recosToEval   = 0;
        var seenSupports  = new List<Support>();
        var seenSupportsOnBottom = new List<Support>();

        SendTextMessage(recoLogMessagePrefix + " pins");
        // Work-list scan: each pass takes the next reconstruction and looks at its supports. A
        // stabilizer at either end of a support is queued, so the stabilizer's own supports are
        // scanned too. Example: rec supports S1 and S1 supports S2, giving the list [rec, S1, S2]
        // and geomToMerge [S1, S2]. The Contains checks add each stabilizer at most once.
        while (recosToEval < reconstructionsToEvalForSupports.Count)
        {
          if (_KillReceived)
          {
            throw new UserBreakException();
          }

          Reconstruction currentReco = reconstructionsToEvalForSupports[recosToEval];
          recosToEval++;
          foreach (Support spin in currentReco.Supports)
          {
            // Despite the list's name, every support of every scanned reconstruction ends up here,
            // without duplicates.
            if (!seenSupportsOnBottom.Contains(spin))
            {
              seenSupportsOnBottom.Add(spin);
            }
            if (spin.FromReconstruction is Stabilizer)
            {
              if (!geomToMerge.Contains(spin.FromReconstruction))
              {
                if (!geomToMerge.Contains(spin.FromReconstruction))
                {
                  // yes contais relies on reco.Reco rather than reco !!!!
                  // => nice because stabilizers take effect on the constraint plane... teoretically
                  geomToMerge.Add(spin.FromReconstruction);
                }
                if (!reconstructionsToEvalForSupports.Contains(spin.FromReconstruction) && !(spin.FromReconstruction is MaterialBlock))
                {
                  reconstructionsToEvalForSupports.Add(spin.FromReconstruction); // possible endless loop
                }
              }
            }
            if (spin.ToReconstruction is Stabilizer)
            {
              if (!geomToMerge.Contains(spin.ToReconstruction))
              {
                if (!geomToMerge.Contains(spin.ToReconstruction))
                {
                  geomToMerge.Add(spin.ToReconstruction);
                }
                if (!reconstructionsToEvalForSupports.Contains(spin.ToReconstruction) && !(spin.ToReconstruction is MaterialBlock))
                {
                  reconstructionsToEvalForSupports.Add(spin.ToReconstruction); // possible endless loop
                }
              }
            }
            // Only supports with the top border dummy at either end are gathered here.
            if (spin.FromReconstruction is MaterialBlockBorderDummyTop ||
                  spin.ToReconstruction is MaterialBlockBorderDummyTop)
            {
              if (!seenSupports.Contains(spin))
              {
                seenSupports.Add(spin);
              }

            }
          }
        }
        // Runs after the scan so that WriteSupports receives the complete work list and both
        // support lists.
        WriteSupports(groupPart, null, outputDirectory, reconstructionsToEvalForSupports, seenSupportsOnBottom, seenSupports, recoLogMessagePrefix);

        if (geomToMerge.Count > 0)
        {
          SendTextMessage(recoLogMessagePrefix + " stabs");
          // All stabilizers found are merged into one mesh, written as "reco_stabilizer" +
          // extension. A failed save throws.
          ViewerObject stabilizerCombinedMesh = GreenBody.MergeNestingParts(geomToMerge, false);
          var stabilizerCombinedMeshFile = outputDirectory + Path.GetFileNameWithoutExtension(recoFileName) + "_stabilizer" + MeshFileExtension;
          if (stabilizerCombinedMesh.SaveToFile(MeshFileExtensionFormat, stabilizerCombinedMeshFile) == RetVal.OK)
          {
            groupPart.stabilizer = stabilizerCombinedMeshFile;
          }
          else
          {
            throw new Exception("Error writing stabilizer:" + stabilizerCombinedMeshFile);
          }
          stabilizerCombinedMesh.Dispose();
        }

        groupPart.coping = new Coping(recoFileName, _stl);
        // Resolved against the current directory, which is the output folder when the switch above
        // succeeded.
        out_recoFileName = Path.GetFullPath(recoFileName);

        // Only the file names are set here, e.g. "reco_WT.stl". The suffix is always ".stl",
        // whatever MeshFileExtension is.
        groupPart.calc_wing_top = outputDirectory + Path.GetFileNameWithoutExtension(recoFileName) + "_WT.stl";
        groupPart.calc_wing_bottom = outputDirectory + Path.GetFileNameWithoutExtension(recoFileName) + "_WB.stl";
        groupPart.calc_pin_plane = outputDirectory + Path.GetFileNameWithoutExtension(recoFileName) + "_pin_plane.stl";
        if (ApplicationSettings.NestingInterop2ExportHolderAndFixture)
        {
          WriteFixtureAndHolder(outputDirectory, outputDirectory, machineDescriptor, materialBlockTypeDescriptor, mb, reconstructionsToEvalForSupports, seenSupportsOnBottom, genPartDef, groupPart);
        }
        // sb accumulates the curves.mwd text. Each block is a START_ tag line, one point per line
        // through MDWPointString, and a matching END_ tag line.
        var sb = new StringBuilder();
        Vec3 centerBridge = Vec3.Zero;

        SendTextMessage(recoLogMessagePrefix + " meta");
        Dictionary<int, ScrewChannelDescriptor> dictPosToChannel = null;
        // Supplies the bridge center and the map from element position to screw channel. The map
        // is used later for the screw-channel and emergence-profile output.
        if (!(rec.CalculateCAMKernelOutputBasicInformation(out centerBridge, out dictPosToChannel, bRemovePremillMeshSTLPath, true)))
        {
          throw new Exception("CAMInvalid no insertion axis found for part");
        }
        if (centerBridge.isNaN_Or_Infinity)
        {
          throw new Exception("CAMInvalid centerbridge");
        }


        // The clamping mode depends on whether preform placement is used for the block type.
        Vec3 millingAxis =
          rec.CalculateMillingAxis(true, //force recalculation to be sure
            bRemovePremillMeshSTLPath
              ? ClampMachineAxisLimits.PreMillAbutmentReplaceAndFinding
              : ClampMachineAxisLimits.CamMachine
            );
        // A zero or non-finite axis would make the START_I direction point meaningless, so the
        // export stops here.
        if (millingAxis.isNaN_Or_Infinity || millingAxis.isZeroVector)
        {
          throw new Exception("CalculateMillingAxis failed for Reconstruction");
        }

        if (_KillReceived)
        {
          throw new UserBreakException();
        }

        // The insertion axis is written as a segment: the bridge center, then the center moved by
        // the axis rounded through MDWRoundAxis.
        sb.AppendLine("START_I");
        sb.AppendLine(MDWPointString(centerBridge));
        sb.AppendLine(MDWPointString(centerBridge + MDWRoundAxis(millingAxis)));
        sb.AppendLine("END_I");

        // The open clamp area is exported only when the reconstruction uses one and the nesting
        // allows it. IV1 holds its inner and outer middle points.
        if (rec.HolderClampOpenAreaDefinitionUsedInReconstruction && rec.Nesting.NestingClampHolderOpenAreaDefinitionAllowed)
        {
          HolderClampOpenAreaDefinition usedOpenArea = rec.HolderClampOpenArea_GetDefinitionUsedInReconstruction();
          if (usedOpenArea != null)
          {
            groupPart.UseOpenClampArea = true;
            sb.AppendLine("START_IV1");
            sb.AppendLine(MDWPointString(usedOpenArea.InnerPointMiddle));
            sb.AppendLine(MDWPointString(usedOpenArea.OuterPointMiddle));
            sb.AppendLine("END_IV1");
            var usedSurfaceAreaDefinition = rec.HolderClampOpenArea_GetDefinitionUsedInReconstructionForCpp();
            if (usedSurfaceAreaDefinition != null)
            {
              // The flag set above is cleared again when the extracted surface is null or empty.
              // If the surface definition itself is null, the flag stays set and no surface mesh
              // is named.
              using (var clampSurface = usedSurfaceAreaDefinition.ExtractPointsInMeshThatAreInAllowedOpenAreaAsForMillingOutput(rec))
              {
                if (clampSurface != null && clampSurface.TriangleCount > 0)
                {
                  var openClampAreaFileName = outputDirectory + Path.GetFileNameWithoutExtension(recoFileName) + "_holderclampopenareadetails" + MeshFileExtension;
                  // If this save fails, the flag stays set but no surface file name is recorded.
                  if (clampSurface.SaveToFile(default(MeshFileFormat), openClampAreaFileName) == RetVal.OK)
                  {
                    groupPart.UseOpenClampArea_SurfaceAreaMeshFileName = openClampAreaFileName;
                  }
                }
                else
                {
                  groupPart.UseOpenClampArea = false;
                }
              }
            }
          }
        }

        // marginLine comes from the first containment mesh and enlargedContainmentCurve from the
        // merged one. millingAxes sums the valid stamp-out axes of all scanned reconstructions.
        List<Vec3> marginLine = null;
        List<Vec3> enlargedContainmentCurve = null;
        Vec3 millingAxes = Vec3.Zero;
        SendTextMessage(recoLogMessagePrefix + " dist calc");
        // The same block box is handed to every distance-marker creation below.
        OBox3 mbTightAABox = GetMaterialBlockBoxForDistanceMarkerCreation(mb);

        var geomsToRemoveWithMaterialSpacing = new List<ViewerObject>();
        foreach (var currentReconstruction in reconstructionsToEvalForSupports)
        {
          GreenBody.RemoveMaterialProperties args = currentReconstruction.GenerateRemoveMaterialProperties(false);
          if (!args.StampOutAxisWorld.isNaN_Or_Infinity && !args.StampOutAxisWorld.isZeroVector)
          {
            // The sum is normalized later as the stamp-out direction for the merged marker. For
            // example, (0,0,1) and (0,1,0) give about (0,0.707,0.707).
            millingAxes += args.StampOutAxisWorld;
          }
          this.SendLogMessageForRemoveMaterialProperties(currentReconstruction, args);

          // True unless the block is a premill abutment. It is passed by ref, and the value logged
          // below is whatever the call left in it.
          bool loadFromFileExistingCurve = mb == null || !mb.IsPremillAbutment;
          ViewerObject containmentMesh = null;
          try
          {
            containmentMesh = currentReconstruction.CreateSeparatedDistanceMarker(ref args, mbTightAABox, 0, false, ref loadFromFileExistingCurve);
          }
          catch (Exception e)
          {
            // Wrapped so that the failure names this step while the original exception stays as
            // the inner one.
            throw new Exception("CreateSeparatedDistanceMarker crashed", e);
          }



          // Keeps the smallest positive empty space over all reconstructions, with 0 meaning none
          // seen yet. For example, 0.3 and then 0.2 gives 0.2, and a 0 is ignored.
          if (args.MaterialEmptySpace > 0.0)
          {
            if (groupPart.materialEmptySpace == 0.0 || args.MaterialEmptySpace < groupPart.materialEmptySpace)
              groupPart.materialEmptySpace = args.MaterialEmptySpace;
          }

          string moreInfo = "";
          // Smoothing parameters are added to the log only when a non-empty marker mesh was
          // produced.
          if (containmentMesh != null && containmentMesh.TriangleCount > 0)
          {
            var smoothDistanceMarkerInfo = String.Format(CultureInfo.InvariantCulture,
                          ", NestingSmoothDistanceMarkerCurves(MaxSkipLength={0},MaxInteriorError={1},MaxExteriorError={2},SubdivisionLimit={3},MinEdgeLengthInit={4})",
                          args.NestingSmoothDistanceMarkerCurvesMaxSkipLength, args.NestingSmoothDistanceMarkerCurvesMaxInteriorError,
                          args.NestingSmoothDistanceMarkerCurvesMaxExteriorError, args.NestingSmoothDistanceMarkerCurvesSubdivisionLimit,
                          args.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit
                          );
            moreInfo = moreInfo + smoothDistanceMarkerInfo;
          }

          // log
          this.SendLogMessage("Containment curve created  for " + currentReconstruction.Name + " MaterialEmptySpace=" + args.MaterialEmptySpace.ToString() +
            " Loaded from existing curve=" + loadFromFileExistingCurve.ToString()
            + moreInfo
            );
          // Empty or null markers are dropped. The debug file index is the number of markers kept
          // so far.
          if (containmentMesh != null && containmentMesh.TriangleCount > 0)
          {
            containmentMesh.__SaveToDebugFile(outputDirectory + "_debug_CreateDistanceMarker" + geomsToRemoveWithMaterialSpacing.Count.ToString() + ".eoff");
            geomsToRemoveWithMaterialSpacing.Add(containmentMesh);
          }
        }

        if (geomsToRemoveWithMaterialSpacing.Count > 0)
        {
          var merges = new List<ViewerObject>();
          foreach (var reme in geomsToRemoveWithMaterialSpacing)
          {
            if (reme is ViewerObject)
              merges.Add((ViewerObject)reme);
          }
          // A default box is used when there is no material block.
          OBox3 cutMB = mb == null ? new OBox3() : new OBox3(mb.BoundingBox);
          ViewerObject containment = null;

          // at 2D marker can have a zero thicknes.... rethink interface...
          if (merges.Count > 0)
          {
            // The margin line always comes from the first kept marker. Because rec is first in the
            // work list, that is rec's marker whenever rec produced one.
            marginLine = CreateCurveFromDistanceMarker(merges[0]);
          }

          // With several markers, they are merged and then disposed. A second, overall marker is
          // built around the merged mesh, and its curve becomes the enlarged containment curve.
          // With exactly one marker, that mesh is used directly and no enlarged curve exists.
          if (merges.Count > 1)
          {
            var merged = new ViewerObject(rec.Viewer);
            merged.SetMeshByMerging((List<ViewerObject>)merges, true);
            if (_KillReceived)
            {
              throw new UserBreakException();
            }

            foreach (var merge in merges)
            {
              merge.Dispose();
            }
            merges.Clear();

            GreenBody.RemoveMaterialProperties rme = new GreenBody.RemoveMaterialProperties
            {
              NestingSmoothDistanceMarkerCurves = DentalData.Config.ApplicationSettings.NestingSmoothDistanceMarkerCurves,
              NestingSmoothDistanceMarkerCurvesMaxSkipLength = DentalData.Config.ApplicationSettings.NestingSmoothDistanceMarkerCurvesMaxSkipLength,
              NestingSmoothDistanceMarkerCurvesMaxInteriorError = DentalData.Config.ApplicationSettings.NestingSmoothDistanceMarkerCurvesMaxInteriorError,
              NestingSmoothDistanceMarkerCurvesMaxExteriorError = DentalData.Config.ApplicationSettings.NestingSmoothDistanceMarkerCurvesMaxExteriorError,
              NestingSmoothDistanceMarkerCurvesSubdivisionLimit = DentalData.Config.ApplicationSettings.NestingSmoothDistanceMarkerCurvesSubdivisionLimit,
              NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit = DentalData.Config.ApplicationSettings.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit,
              StampOutAxisWorld = Vec3.AxisZ
            };
            // Falls back to the +Z axis set above when no valid stamp-out axis was summed.
            if (!millingAxes.isZeroVector)
              rme.StampOutAxisWorld = millingAxes.GetNormalized();
            
            // Fixed extra spacing for the overall marker, independent of the per-reconstruction
            // values.
            rme.MaterialEmptySpace = 0.1;
            rme.MaterialToRemove = merged;

            string moreInfo = "";
            if (rme.NestingSmoothDistanceMarkerCurves)
            {
              var smoothDistanceMarkerInfo = String.Format(CultureInfo.InvariantCulture,
                ", NestingSmoothDistanceMarkerCurves(MaxSkipLength={0},MaxInteriorError={1},MaxExteriorError={2},SubdivisionLimit={3},MinEdgeLengthInit={4})",
                rme.NestingSmoothDistanceMarkerCurvesMaxSkipLength, rme.NestingSmoothDistanceMarkerCurvesMaxInteriorError,
                rme.NestingSmoothDistanceMarkerCurvesMaxExteriorError, rme.NestingSmoothDistanceMarkerCurvesSubdivisionLimit,
                rme.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit
              );
              moreInfo = moreInfo + smoothDistanceMarkerInfo;
            }
            SendLogMessage("Additional overall containment curve created with additional spacing of " + rme.MaterialEmptySpace.ToString() + moreInfo);
            containment = GreenBody.CreateDistanceMarker(rme, mbTightAABox, 0, false);

            // rme.MaterialToRemove is the merged mesh, so its debug save has to come before merged
            // is disposed.
            rme.MaterialToRemove.__SaveToDebugFile(outputDirectory + "_debug_CreateDistanceMarker_final_source.eoff");
            merged.Dispose();
            containment.__SaveToDebugFile(outputDirectory + "_debug_CreateDistanceMarker_final.eoff");
            enlargedContainmentCurve = CreateCurveFromDistanceMarker(containment);

          }
          else if (merges.Count == 1)
          {
            containment = merges[0];
          }
          if (containment != null)
          {
            var aaMBox = containment.BoundingBox;
            if (!ApplicationSettings.MeshSaveToDebugFile)
            {
            }
            else
            { 
              var tb = MeshFactoryDotNet.CreateBox(containment.Viewer, (OBox3)aaMBox); tb.__SaveToDebugFile(outputDirectory + "_debug_vo_markerbox.eoff"); tb.Dispose();
              var cb = MeshFactoryDotNet.CreateBox(containment.Viewer, cutMB); cb.__SaveToDebugFile(outputDirectory + "_debug_vo_mbox.eoff"); cb.Dispose();
            }
            // When no finite offset is configured, the box shrinks by 0.02 on each side of each
            // axis. For example, min (0,0,0) and max (10,10,5) become (0.02,0.02,0.02) and
            // (9.98,9.98,4.98). Otherwise the configured vector is used as the offset.
            if (ApplicationSettings.NestingInterop2ContainmentCurveOffset.isNaN_Or_Infinity)
            {
              // Adjust required 
              // distance marker parameterization
              // mb top and bottom connector
              // sizin relation  bottomCo > topCo > DistanceMarkerMaterilBorder ?= (0.1+otherStuff++)
              var prop = 0.02;

              aaMBox = new ABox3(aaMBox.Min + new Vec3(prop, prop, prop), aaMBox.Max - new Vec3(prop, prop, prop));
            }
            else
            {
              aaMBox = new ABox3(aaMBox.Min + ApplicationSettings.NestingInterop2ContainmentCurveOffset,
                aaMBox.Max - ApplicationSettings.NestingInterop2ContainmentCurveOffset);
            }
            if (!ApplicationSettings.MeshSaveToDebugFile)
            {
            }
            else
            {
              var ub = MeshFactoryDotNet.CreateBox(containment.Viewer, (OBox3)aaMBox); ub.__SaveToDebugFile(outputDirectory + "_debug_vo_markerbox_smaller.eoff"); ub.Dispose();
            }
            // helpes to obtain a curve with "original rotation", not containment rotation...
            // top connector may not be part of the containment cut
            aaMBox = ((ABox3)cutMB).GetIntersection(aaMBox);
            if (!ApplicationSettings.MeshSaveToDebugFile)
            {
            }
            else
            {
              var ob = MeshFactoryDotNet.CreateBox(containment.Viewer, (OBox3)aaMBox); ob.__SaveToDebugFile(outputDirectory + "_debug_vo_cutbox.eoff"); ob.Dispose();
            }
            {
              containment.__SaveToDebugFile(outputDirectory + "_debug_vo_precut.eoff");
              // Two successive cuts at the box's Z-facing planes, one per call. If either cut
              // returns null, blank_collcheck stays unset.
              var cix = containment.CutMeshByPlane(aaMBox.GetPlane(Vec3.AxisZ));
              if (cix != null)
              {
                cix.__SaveToDebugFile(outputDirectory + "_debug_voCut1.eoff");
                var cixx = cix.CutMeshByPlane(aaMBox.GetPlane(-Vec3.AxisZ));
                if (cixx != null)
                {
                  cixx.__SaveToDebugFile(outputDirectory + "_debug_voCut.eoff");
                  this.TrimColCheckToBlankIfRequired(cixx, mb, rec, Vec3.AxisZ);
                  // The trimmed result is saved as "reco_colcheck.stl" and used as the blank
                  // collision check. The save result isn't checked.
                  string outNobBlankColCheckFile = outputDirectory + Path.GetFileNameWithoutExtension(recoFileName) + "_colcheck.stl";
                  cixx.SaveToFile(default(MeshFileFormat), outNobBlankColCheckFile);
                  groupPart.blank_collcheck = outNobBlankColCheckFile;
                  cixx.Dispose();
                }

                cix.Dispose();
              }
            }
            // In the single-marker case this disposes the marker from the loop, since containment
            // refers to it.
            containment.Dispose();
          }
        }

        if (_KillReceived)
        {
          throw new UserBreakException();
        }

        SendTextMessage(recoLogMessagePrefix + " meta2");
        // The loop is closed by repeating the first point. Margin points p0, p1 and p2 are written
        // as p0, p1, p2, p0. The tag becomes SVB01 instead of B01 when the setting is on and an
        // open clamp area is used.
        if (marginLine != null)
        {
          // open holder clamp variant:
          if (ApplicationSettings.NestingInterop2OpenHolderClampCaseRenameBCurveToSVB01 && groupPart.UseOpenClampArea == true)
          {
            sb.AppendLine("START_SVB01");
          }
          else
          {
            sb.AppendLine("START_B01");
          }

          for (int inds = 0; inds < marginLine.Count; inds++)
          {
            sb.AppendLine(MDWPointString(marginLine[inds]));
          }
          sb.AppendLine(MDWPointString(marginLine[0]));

          if (ApplicationSettings.NestingInterop2OpenHolderClampCaseRenameBCurveToSVB01 && groupPart.UseOpenClampArea == true)
          {
            sb.AppendLine("END_SVB01");
          }
          else
          {
            sb.AppendLine("END_B01");
          }
        }
        if (enlargedContainmentCurve != null)
        {
          // The enlarged curve is written as a closed loop in the same way, under the STB01 tag.
          sb.AppendLine("START_STB01");
          for (int ind = 0; ind < enlargedContainmentCurve.Count; ind++)
          {
            sb.AppendLine(MDWPointString(enlargedContainmentCurve[ind]));
          }
          sb.AppendLine(MDWPointString(enlargedContainmentCurve[0]));
          sb.AppendLine("END_STB01");
        }
        // The caller gets the enlarged curve when it is non-empty, and otherwise the margin line,
        // if any.
        if (enlargedContainmentCurve != null && enlargedContainmentCurve.Count > 0)
        {
          containmentCurve = enlargedContainmentCurve;
        }
        else if (marginLine != null)
        {
          containmentCurve = marginLine;
        }

        var recoPartsInGlobalCS = rec.PartsInGlobalCS;
        bool hasWrittenScrew= false;
        bool capingSurfacesWritten= false;
        // Cached result of the shared margin search below: null means not searched yet, true means
        // found and false means not found. It is shared by all surface types that use it, not kept
        // per type.
        bool? marginFoundForSurfaceType = null;
        int iBlockCounter = 1;
        for (int ixrpi = 0; ixrpi < recoPartsInGlobalCS.Count; ixrpi++)
        {
          var subDir= outputDirectory;
          var part=recoPartsInGlobalCS[ixrpi];
          int partIndex=ixrpi;
          List<Vec3> capprep  = null;
          // Wax custom milled and titanium parts are treated alike in the margin handling below.
          bool bContainsbTi   = part.surfaceType == SurfaceType.WaxCustomMilled || part.surfaceType == SurfaceType.Titanium;
          bool bIsProsthetics = part.typeString=="ProstheticMonoblock" || part.typeString == "ProstheticBaseWithTeeth";

          /////////////////////////////////////////////////////
          // Pre Manufactured Denture 

          if (part.recoType == RecoType.PreManufacturedDenture)
          {
            // No margin is extracted here, so capprep stays null and no C block is written for
            // this part. The secondary directions below are still written.
            WritePreManufacturedDenture(subDir, outputDirectory, groupPart, rec, partIndex, sb, ixrpi, part);
          }
          else
          {
            // Bridges, bars, models, wax-ups, overpress parts (except the two excluded surface
            // types) and non-prosthetic partial dentures get margin handling.
            bool offIsGingivaCurve =
              (part.surfaceType == SurfaceType.AnteriorBridge ||
              part.surfaceType == SurfaceType.PosteriorBridge ||
              part.surfaceType == SurfaceType.Bar ||
              (part.typeString != null && part.typeString.ToLowerInvariant().Contains("overpress") && part.surfaceType != SurfaceType.JuvoraTWT_Screw && part.surfaceType != SurfaceType.OverpressingStructure) ||
              (part.surfaceType == SurfaceType.Model) ||
              (part.surfaceType == SurfaceType.WaxUp) ||
              (part.surfaceType == SurfaceType.PartialDenture && !bIsProsthetics)
              );

            if (offIsGingivaCurve || bContainsbTi || part.surfaceType == SurfaceType.Framework)
            {
              Vec3 centerOfBottom;
              // For partial dentures, models and Ti parts, the first such part searches every part
              // of the same surface type and takes the first non-empty margin. Once the cache
              // holds a result, later parts extract their own margin instead.
              if ((part.surfaceType == SurfaceType.PartialDenture || part.surfaceType == SurfaceType.Model) || bContainsbTi)
              {
                if (!marginFoundForSurfaceType.HasValue)
                {
                  marginFoundForSurfaceType = false;
                  for (int otherIndex = 0; otherIndex < recoPartsInGlobalCS.Count; otherIndex++)
                  {
                    var otherPart = recoPartsInGlobalCS[otherIndex];
                    if (otherPart.surfaceType == part.surfaceType)
                    {
                      capprep = ExtractPreparationMargin(rec, ref otherPart, true);
                      if (capprep != null && capprep.Count > 0)
                      {
                        marginFoundForSurfaceType = true;
                        break;
                      }
                    }
                  }
                  if (!marginFoundForSurfaceType.Value)
                  {
                    // && binds tighter than ||, so this reads as (Ti and titanium) or framework.
                    bool useMargin = (bContainsbTi && part.surfaceType == SurfaceType.Titanium || part.surfaceType == SurfaceType.Framework);
                    capprep = ExtractPreparationMargin(rec, ref part, useMargin);
                    if (!useMargin && (capprep == null || capprep.Count == 0))
                    {
                      // The cache is reset so that the next qualifying part searches again. The
                      // part itself is skipped, including the output at the end of the loop.
                      marginFoundForSurfaceType = null;
                      continue;
                    }
                  }
                }
                else
                {
                  capprep = ExtractPreparationMargin(rec, ref part, true);
                }
              }
              else
              {
                // For the remaining types, only wax-ups and frameworks ask for a margin. Framework
                // parts are skipped entirely when margin export is off, or when it is limited to
                // non-partial reconstruction types and this one is PartialFramework or None.
                bool useMargin = (part.surfaceType == SurfaceType.WaxUp);

                if (part.surfaceType == SurfaceType.Framework)
                {
                  useMargin = true;
                  if (ApplicationSettings.NestingInterop2ExportPartialFrameworkMargin == false ||
                    (ApplicationSettings.NestingInterop2ExportPartialFrameworkMarginButOnlyForNonPartialFrameworkReconstructionTypes == true &&
                     (part.recoType == RecoType.PartialFramework ||
                      part.recoType == RecoType.None))
                   )
                  {
                    continue;
                  }
                }
                capprep = ExtractPreparationMargin(rec, ref part, useMargin);
              }

              if (capprep != null && capprep.Count > 0)
              {
                sb.AppendLine("START_I" + partIndex);
                centerOfBottom = part.centerOfBottom;
                // If the part has no finite center, the mean of the margin points is used. For
                // example, (0,0,0), (2,0,0) and (0,2,0) give (0.667,0.667,0).
                if (centerOfBottom.isNaN_Or_Infinity)
                {
                  centerOfBottom = Vec3.Zero;
                  foreach (Vec3 p in capprep) centerOfBottom += p;
                  centerOfBottom /= (double)capprep.Count;
                }

                sb.AppendLine(MDWPointString(centerOfBottom));
                sb.AppendLine(MDWPointString(centerOfBottom + MDWRoundAxis(ClampToMachineAxis(part.axisInsertion))));
                sb.AppendLine("END_I" + partIndex);
                sb.AppendLine("START_CP" + partIndex);
                sb.AppendLine(MDWPointString(centerOfBottom));
                sb.AppendLine("END_CP" + partIndex);

                SendTextMessage(recoLogMessagePrefix + " margin");


                // Caps are made when forced, for support holders, for partial dentures and for Ti
                // parts.
                bool requestCrownCaps =
                  forceCreateCapingSurfacesForCrowns || MBOSupportHolder;
                if (part.surfaceType == SurfaceType.PartialDenture || bContainsbTi)
                  requestCrownCaps = true;
                if (requestCrownCaps && capprep != null && capprep.Count > 0 )
                {
                  SendTextMessage(recoLogMessagePrefix + " cape preps");
                  using (var prep = GreenBody.CreateCapingSurface(rec.Viewer, capprep, part.axisInsertion, 0.05))
                  {
                    var crowncaps = outputDirectory + Path.GetFileNameWithoutExtension(recoFileName) + "_crowncaps.stl";
                    // All caps share one file, "reco_crowncaps.stl". Once a cap has been written,
                    // the existing file is loaded into the new cap mesh before saving, so the file
                    // accumulates. If loading fails, that is ignored and the file is overwritten
                    // with just the current cap.
                    if (capingSurfacesWritten && File.Exists(crowncaps))
                    {
                      try
                      {
                        using (ViewerObject temp = new ViewerObject(prep.Viewer, crowncaps))
                        {
                          prep.CopyIntoMesh(temp);
                        }
                      }
                      catch (Exception)
                      {

                      }
                    }

                    if (prep.SaveToFile(default(MeshFileFormat), crowncaps) == RetVal.OK)
                    {
                      capingSurfacesWritten = true;
                      // The stored path is made relative to the output folder path when possible.
                      groupPart.cap_preparation = ConfigBase.MakePathRelativeToOrReturnOriginal(crowncaps, subDir);
                    }
                  }
                }
              }
              else
              {
                // With no margin found, Ti parts still get their secondary directions here,
                // because continue skips the shared call and the C block below.
                if (bContainsbTi)
                {
                  StringWriteSecondaryOIDirectionsIfRequired(sb, rec, part, partIndex);
                }
                continue;
              }
            }
            else if (part.surfaceType == SurfaceType.JuvoraTWT_Screw)
            {
              // The helper may fill capprep, passed by ref, so a screw part can still get a C
              // block below. hasWrittenScrew carries state across the parts.
              WriteImplantScrewChannel(rec, subDir, outputDirectory, recoLogMessagePrefix, groupPart, recoFileName, sb, dictPosToChannel, ref hasWrittenScrew, ref part, partIndex,ref capprep);
            }
            else
            {
              if (part.surfaceType == SurfaceType.EmergenceProfile && DentalData.Config.ApplicationSettings.NestingInterop2WriteEmergenceProfileBackwardCompatibility != NestingInteropEnum_DGN5_I1_69_EmergenceProfile.DoNotExport )  
              {
                // Old behaivor to write Emerge profile curves into MDW B curve output array
                SendTextMessage(recoLogMessagePrefix + " emergence");
                ScrewChannelDescriptor.SubObject objectPathMargin = null;
                // An SE block is written only when the channel map has an entry for this element
                // with more than two emergence-profile margin points. Like the other curves, it is
                // closed by repeating the first point.
                if( dictPosToChannel!=null && dictPosToChannel.ContainsKey(part.ElementIndexInBridge) &&  dictPosToChannel[part.ElementIndexInBridge].SubObjectWithMargin.TryGetValue(SurfaceType.EmergenceProfile, out objectPathMargin) && 
                  objectPathMargin.SubObjectMargin!=null && objectPathMargin.SubObjectMargin.Count>2 )
                {
                  sb.AppendLine("START_SE" + partIndex);
                  for (int ind = 0; ind < objectPathMargin.SubObjectMargin.Count; ind++)
                  {
                      sb.AppendLine(MDWPointString(objectPathMargin.SubObjectMargin[ind]));
                  }
                  sb.AppendLine(MDWPointString(objectPathMargin.SubObjectMargin[0]));
                  sb.AppendLine("END_SE" + partIndex);
                }
              }
            }
          }
          // Reached by every part not skipped by a continue.
          StringWriteSecondaryOIDirectionsIfRequired(sb, rec, part, partIndex);
          
          if (capprep != null)
          {
            // The C block is the part's margin or cap curve, closed by repeating the first point.
            sb.AppendLine("START_C" + partIndex);
            for (int i = 0; i < capprep.Count; i++)
            {
              sb.AppendLine(MDWPointString(capprep[i]));
            }
            sb.AppendLine(MDWPointString(capprep[0]));
            sb.AppendLine("END_C" + partIndex);
          }
        }
        // Gingiva curves and attachment information are appended once, after all parts.
        WriteVirtualGingivaCurves(sb, rec, ref iBlockCounter);

        WriteMergedAttachmentInfos(sb, rec, groupPart, groupPart.variables);

        string curvesFile = outputDirectory + "curves.mwd";
        SendTextMessage(recoLogMessagePrefix + ".");
        // FileMode.Create truncates any earlier curves.mwd, and the whole buffer is written in one
        // call.
        using (var fs = new FileStream(curvesFile, FileMode.Create, FileAccess.Write, FileShare.None))
        {
          using (var sw = new StreamWriter(fs))
          {
            sw.WriteLine(sb.ToString());
            groupPart.curve = curvesFile;
          }
        }
        if (_KillReceived)
        {
          throw new UserBreakException();
        }
        // The single Part is added and the XML is written. The variable collection below runs
        // after this write, and its results reach the caller through out_variables_generated.
        genPartDef.Parts.Add(groupPart);
        var outFile1 = outputDirectory + "partdef.xml";

        genPartDef.WriteToFile(outFile1);

        this.FetchDentureToothScriptVariables(rec, groupPart.variables);

        // special: mindestmaterialspalt
        Variable materialEmptySpaceVariable = new Variable("MaterialEmptySpace", groupPart.materialEmptySpace);
        // Added only if no variable of that name exists, compared case-insensitively. Its value is
        // the smallest positive empty space found, or 0 if none was found.
        if (!groupPart.variables.Any(p => string.Equals(p.name, materialEmptySpaceVariable.name, StringComparison.InvariantCultureIgnoreCase)))
          groupPart.variables.Add(materialEmptySpaceVariable);

        if (out_variables_generated!=null)
          out_variables_generated.AddRange(groupPart.variables);

        // Built from the caller's path, e.g. "C:\out" gives "C:\out\partdef.xml", not from the
        // relative name used while the current directory was switched.
        return subDirectory + @"\" + Path.GetFileName(outFile1);
      }
      finally
      {
        // Restores the directory saved before the switch, on success, on exceptions and on user
        // breaks alike.
        Directory.SetCurrentDirectory(old);
      }
    }

  }
}
