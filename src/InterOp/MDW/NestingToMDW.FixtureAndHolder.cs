/*
 * Exports the fixture, collider and prefabricated-tooth cover meshes that a nesting job hands to
 * an MDW script step, and builds the script variables and command-line arguments that go with
 * them. Written mesh file names are cached in _CollisionOutputMeshFileNames, keyed by the resolved
 * source path or by a composed key, so later parts with the same inputs reuse one file instead of
 * writing it again. The other methods fill a Part's bookkeeping fields from its Reconstruction,
 * trim a collision-check mesh to the material block, and open a stream on a generated
 * reconstruction file. That stream is exported from memory as binary STL when the file on disk is
 * an encrypted format.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalData.SwitchingValues;
using DentalHelperLib;
using DentalNesting.CNCFileInformation;
using File = System.IO.File;
using DentalNesting.InterOp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace DentalNesting.InterOp.MDW
{
    public partial class NestingToMDW : IDisposable
    {
        #region events
        /// <summary>
        /// Signature for progress callbacks. It passes the sender, the number of main steps planned
        /// and done with a message for the current main step, and a percentage with its own
        /// message.
        /// </summary>
        public delegate void OnProgressEventHandler(NestingToMDW NestingToMDW, int NumberOfMainStepsToDo, int NumberOfMainStepsDone, string MainStepMessage, int CurrentPercentage , string progressMessage);

        /// <summary>
        /// Signature for callbacks that pass one text line together with the sender.
        /// </summary>
        public delegate void OnTextMessageEventHandler(NestingToMDW NestingToMDW, string line);

        #endregion events

        /// <summary>
        /// Returns false without writing anything unless the reconstruction part is of type
        /// Saebelzahn; otherwise it returns true, even when neither a cover nor a shell block was
        /// written. For crown or premill surfaces it saves the reconstruction's single abrasive
        /// protection collider and stores its path in part.cover_prefab_teeth. Then, for any
        /// surface type, it appends the margin shell polyline of iRecoPart to mwdBuilder as a
        /// START_SCT/END_SCT block.
        /// </summary>
        public bool WritePreManufacturedDenture(string mainDirectory, string outputDirectory, Part part, Reconstruction rec, int iRec, StringBuilder mwdBuilder, int iRecoPart, Reconstruction.Part recoPart)
        {
            if (!(recoPart.recoType == ConstructionType.Saebelzahn))
            {
                return false;
            }

            if (recoPart.surfaceType == SurfaceType.ProstheticToothCrown || recoPart.surfaceType == SurfaceType.Premill)
            {
                // A null or empty collider list skips the cover export. More than one collider
                // throws out of this method, because the throw sits outside the try that reports
                // write errors.
                IReadOnlyList<AbrasiveProtectionCollider> colliders = rec.AbrasiveProtectionCollider;
                if ((colliders != null) && (colliders.Count > 0))
                {
                    if (colliders.Count > 1)
                    {
                        throw new RunCNCCalculationException("more than one AbrasiveProtectionCollider is not possible");
                    }
                    AbrasiveProtectionCollider apc = colliders[0];
                    // Default name, used when the collider has no usable source name. A source
                    // name "a.stl" gives outputDirectory + "\cover_prefab_teeth-a.stl" instead.
                    string fn = outputDirectory + "\\cover_prefab_teeth.stl";
                    try
                    {
                        // "uninitialized_string" counts as no name. Any path error from
                        // GetFileNameWithoutExtension is swallowed, which leaves the default name
                        // in place.
                        if (!string.IsNullOrWhiteSpace(apc.FileName) && apc.FileName != "uninitialized_string")
                        {
                            try
                            {
                                string inputFileNameWithoutAnyExtension = Path.GetFileNameWithoutExtension(apc.FileName);
                                inputFileNameWithoutAnyExtension = "cover_prefab_teeth-" + inputFileNameWithoutAnyExtension;
                                fn = outputDirectory + "\\" + inputFileNameWithoutAnyExtension + ".stl";
                            }
                            catch
                            {
                            }
                        }
                        // Leading backslashes are stripped, so an empty outputDirectory turns
                        // "\cover_prefab_teeth.stl" into the relative "cover_prefab_teeth.stl"
                        // rather than a root path.
                        fn = fn.TrimStart('\\');
                        bool isConf = apc.IsConfidential;
                        // A confidential collider gets the crypto extension when one is
                        // configured. A non-confidential one gets ".stl" when the STL conversion
                        // setting is on. In every other case the extension already in the name
                        // stays.
                        if (isConf &&
                            !string.IsNullOrEmpty(Config.ApplicationSettings.NestingCryptoExtension))
                        {
                            fn = Path.ChangeExtension(fn, Config.ApplicationSettings.NestingCryptoExtension);
                        }
                        else if (Config.ApplicationSettings.NestingInterop2ExportHolderAndFixtureThenConvertToSTL && !isConf)
                        {
                            fn = Path.ChangeExtension(fn, ".stl");
                        }
                        if (File.Exists(fn))
                        {
                            File.Delete(fn);
                        }

                        RetVal rv = apc.SaveToFile(MeshFileFormat.DXF, fn);

                        if (RetVal.OK == rv)
                        {
                            // On success the stored path is made relative to mainDirectory where
                            // possible. A failed save throws into the catch below, which reports
                            // through ErrorReporting instead of propagating, so the shell block is
                            // still written afterwards.
                            fn = ConfigBase.MakePathRelativeToOrReturnOriginal(fn, mainDirectory);
                            part.cover_prefab_teeth = fn;
                        }
                        else
                        {
                            throw new RunCNCCalculationException("Error writing mesh file:" + fn + " rv=" + rv.ToString());
                        }
                    }
                    catch (Exception e)
                    {
                        ErrorReporting.HandleException(new RunCNCCalculationException("AbrasiveProtectionCollider write problem: " + fn, e));
                    }
                }
            }

            // Shell points are keyed by the part index; for example, iRecoPart 2 reads
            // "SubObject_MarginProstheticTeethShell_2". Null means there is no shell, and no block
            // is written.
            var data = rec.GetMeshData_PointArray("SubObject_MarginProstheticTeethShell_" + iRecoPart, true);
            if (data != null)
            {
                // The section number is normally iRec. For a non-crown part whose index equals
                // iRec, it moves to the first crown or premill part in PartsInGlobalCS. For
                // example, with parts [crown, other] and iRec = iRecoPart = 1, the block becomes
                // START_SCT0. If no such part exists, the number stays iRec.
                int indexForStr = iRec;
                if (recoPart.surfaceType != SurfaceType.ProstheticToothCrown)
                {
                    if (iRec == iRecoPart)
                    {
                        for (int ir = 0; ir < rec.PartsInGlobalCS.Count; ir++)
                        {
                            if (rec.PartsInGlobalCS[ir].surfaceType == SurfaceType.ProstheticToothCrown ||
                                rec.PartsInGlobalCS[ir].surfaceType == SurfaceType.Premill)
                            {
                                indexForStr = ir;
                                break;
                            }
                        }
                    }
                }

                mwdBuilder.AppendLine("START_SCT" + indexForStr);
                // Every point is written, and then the first point again to close the loop. The
                // list must therefore hold at least one point, since data[0] is read.
                for (int dataindex = 0; dataindex < data.Count; dataindex++)
                {
                    mwdBuilder.AppendLine(MDWPointString(data[dataindex]));
                }
                mwdBuilder.AppendLine(MDWPointString(data[0]));
                mwdBuilder.AppendLine("END_SCT" + indexForStr);
            }
            return true;
        }
        /// <summary>
        /// Does nothing unless the cut mesh, the block and the reconstruction all exist and both
        /// meshes have triangles. At most one trim runs. Mode 1 is used when the open holder-clamp
        /// setting, the reconstruction and the nesting all allow the open-area definition. Mode 0
        /// is used otherwise, when a Saebelzahn part exists and the denture trim setting is on. A
        /// failed trim is rethrown wrapped in RunCNCCalculationException.
        /// </summary>
        public void TrimColCheckToBlankIfRequired(ViewerObject voCut, MaterialBlock mb, Reconstruction rec, Vec3 axisZ)
        {
            if (voCut != null && mb != null && rec != null && mb.TriangleCount > 0 && voCut.TriangleCount > 0)
            {
                // For Material Block > material Block Type descriptor with HolderClampOpenAreaDefinition

                if (Config.ApplicationSettings.NestingInterop2OpenHolderClampCaseCutColCheck && rec.HolderClampOpenAreaDefinitionUsedInReconstruction && rec.Nesting.NestingClampHolderOpenAreaDefinitionAllowed)
                {
                    try
                    {
                        GreenBody.TrimDistanceMarkerOpenCurveMeshIntoMaterialBlock(voCut, mb, axisZ, 1);
                    }
                    catch (Exception e)
                    {
                        throw new RunCNCCalculationException("TrimColCheckToBlankIfRequired failed with cutting operation", e);
                    }
                }
                else if (rec.PartsInGlobalCS.Any(p => (p.recoType == ConstructionType.Saebelzahn) && Config.ApplicationSettings.NestingInterop2PreManufacturedDentureTrimColcheckToBlank))
                {

                    try
                    {
                        GreenBody.TrimDistanceMarkerOpenCurveMeshIntoMaterialBlock(voCut, mb, axisZ, 0);
                    }
                    catch (Exception e)
                    {
                        throw new RunCNCCalculationException("TrimColCheckToBlankIfRequired failed", e);
                    }
                }
                return;
            }
        }

        /// <summary>
        /// Folds per-part mesh-data flags of the ProstheticTooth parts into one list of script
        /// variables. Each lookup tries the key suffixed with the part's SubObjectID first and
        /// falls back to the unsuffixed key; a value missing from both counts as -1. The list is
        /// returned and, when out_append_to_these_variables is given, merged into it. Entries
        /// already there by name win.
        /// </summary>
        public List<Variable> FetchDentureToothScriptVariables(Reconstruction rec, List<Variable> out_append_to_these_variables = null)
        {
            bool requireMachining = false;
            bool wasScaled_requireMachining = false;
            bool hasAnatomicalAreaChanges_requireMachining = false;
            bool basalAdaptations = false;
            bool? requireMachining_from_library = null;
            string boxHolderIdentifier = null;
            string boxStrategyHint = null;
            string toothIDs = null;
            List<string> toothNumbers = new List<string>();

            foreach (var part in rec.PartsInGlobalCS)
            {
                if (part.surfaceType != SurfaceType.ProstheticTooth)
                {
                    continue;
                }
                int? iReq;

                iReq = rec.GetMeshData_Int("SubObject_ProstheticToothHasBasalAdaptions_" + part.SubObjectID);
                // The fallback argument is always evaluated but used only when the per-part value
                // is null. For example, per-part null with global 1 sets the flag, while per-part
                // 0 with global 1 does not.
                if (iReq.GetValueOrDefault(rec.GetMeshData_Int("SubObject_ProstheticToothHasBasalAdaptions")??-1) > 0)
                {
                    basalAdaptations = true;
                }

                iReq = rec.GetMeshData_Int("SubObject_ProstheticToothRequireMachining_" + part.SubObjectID);
                // The freeform-changed flag is consulted only when the require-machining value is
                // not positive; either one sets requireMachining.
                if (iReq.GetValueOrDefault(rec.GetMeshData_Int("SubObject_ProstheticToothRequireMachining")??-1) > 0)
                {
                    requireMachining = true;
                }
                else
                {
                    iReq = rec.GetMeshData_Int("SubObject_ProstheticToothWasChangedInFreeformAtLeastOnce_" + part.SubObjectID);
                    if (iReq.GetValueOrDefault(rec.GetMeshData_Int("SubObject_ProstheticToothWasChangedInFreeformAtLeastOnce")??-1) > 0)
                    {
                        requireMachining = true;
                    }
                }

                // Scaling and anatomical-area changes also force requireMachining, and each also
                // sets its own flag for a separate variable.
                iReq = rec.GetMeshData_Int("SubObject_ProstheticToothWasScaled_" + part.SubObjectID);
                if (iReq.GetValueOrDefault(rec.GetMeshData_Int("SubObject_ProstheticToothWasScaled")??-1) > 0)
                {
                    requireMachining = true;
                    wasScaled_requireMachining = true;
                }

                iReq = rec.GetMeshData_Int("SubObject_ProstheticToothHasAnatomicalAreaChanges_" + part.SubObjectID);
                if (iReq.GetValueOrDefault(rec.GetMeshData_Int("SubObject_ProstheticToothHasAnatomicalAreaChanges")??-1) > 0)
                {
                    requireMachining = true;
                    hasAnatomicalAreaChanges_requireMachining = true;
                }

                // A negative value, meaning missing, leaves the library flag unchanged. Once any
                // part yields true, the flag stays true; before that, the last non-negative part
                // decides. For example, parts giving 0, 1, 0 leave it true.
                iReq = rec.GetMeshData_Int("SubObject_ProstheticToothSetLibraryRequiredMachining_" + part.SubObjectID);
                int? tmp_rlm=iReq.GetValueOrDefault(rec.GetMeshData_Int("SubObject_ProstheticToothSetLibraryRequiredMachining")??-1);
                if (tmp_rlm>=0 && !requireMachining_from_library.GetValueOrDefault(false))
                {
                    requireMachining_from_library = tmp_rlm>0;
                }

                // The holder identifier and the strategy hint each keep the first non-empty hit
                // across parts. The hint is looked up only once an identifier exists. An
                // identifier of only whitespace stops further identifier lookups but does not
                // enable the hint.
                if (string.IsNullOrEmpty(boxHolderIdentifier))
                {
                    boxHolderIdentifier = rec.GetMeshData_String("SubObject_ProstheticToothBlankHolderIdentifier_" + part.SubObjectID);
                    if (string.IsNullOrEmpty(boxHolderIdentifier))
                    {
                        boxHolderIdentifier = rec.GetMeshData_String("SubObject_ProstheticToothBlankHolderIdentifier");
                    }
                }

                if (!string.IsNullOrWhiteSpace(boxHolderIdentifier) && string.IsNullOrWhiteSpace(boxStrategyHint))
                {
                    boxStrategyHint = rec.GetMeshData_String("SubObject_ProstheticToothBlankHolderMillingStrategyHint_" + part.SubObjectID);
                    if (string.IsNullOrEmpty(boxStrategyHint))
                    {
                        boxStrategyHint = rec.GetMeshData_String("SubObject_ProstheticToothBlankHolderMillingStrategyHint");
                    }
                }

                // Tooth numbers are collected without duplicates, using the per-part key first and
                // then the global key.
                string toothNumber = rec.GetMeshData_String("SubObject_ToothNumber_" + part.SubObjectID);
                if (string.IsNullOrEmpty(toothNumber))
                {
                    toothNumber = rec.GetMeshData_String("SubObject_ToothNumber");
                }
                if (!string.IsNullOrEmpty(toothNumber))
                {
                    if (!toothNumbers.Contains(toothNumber))
                    {
                        toothNumbers.Add(toothNumber);
                    }
                }
            }

            List<Variable> result = new List<Variable>();

            if (toothNumbers.Count > 0)
            {
                // Numbers are sorted as strings, not numerically, and joined with "-". The holder
                // identifier is then prefixed without a separator: holder "BH" with teeth ["21",
                // "11"] gives "BH11-21".
                if (toothNumbers.Count > 1)
                    toothNumbers.Sort();
                toothIDs = toothNumbers[0];
                for (int it = 1; it < toothNumbers.Count; it++)
                {
                    toothIDs += "-" + toothNumbers[it];
                }

                if (!string.IsNullOrEmpty(boxHolderIdentifier))
                {
                    toothIDs = boxHolderIdentifier + toothIDs;
                }
            }

            // Each numeric flag is added as 1 only when set. The library variable is added as 0 or
            // 1 whenever any part supplied a non-negative value. String values are wrapped in
            // single quotes.
            if (basalAdaptations)
                result.Add(new Variable("DentureTeethAdaptationBasal", 1));
            if (requireMachining)
                result.Add(new Variable("DentureTeethAdaptationEverywhere", 1));
            if (hasAnatomicalAreaChanges_requireMachining)
                result.Add(new Variable("DentureTeethAnatomicalAreaChanges", 1));
            if (wasScaled_requireMachining)
                result.Add(new Variable("DentureTeethWasScaled", 1));
            if (requireMachining_from_library.HasValue)
                result.Add(new Variable("DentureTeethLibraryRequiredMachining", requireMachining_from_library.Value ? 1 : 0));

            if (!string.IsNullOrEmpty(toothIDs))
                result.Add(new Variable("ToothID", "'" + toothIDs + "'"));

            if (!string.IsNullOrWhiteSpace(boxStrategyHint))
                result.Add(new Variable("DentureTeethBlankHolderMillingStrategyHint", "'" + boxStrategyHint + "'"));

            // Only variables whose name is not yet in the caller's list are appended, so a name
            // the caller already holds keeps its value.
            if (result.Count > 0 && out_append_to_these_variables != null)
            {
                foreach (var v in result)
                {
                    if (!out_append_to_these_variables.Any(v2 => string.Equals(v2.name, v.name)))
                    {
                        out_append_to_these_variables.Add(v);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds a command-line fragment of -variable: arguments, each preceded by a space. It
        /// returns null without a holder, and an empty string when nothing applies. Holder ID 0 is
        /// omitted. Text values are wrapped as "'…'", while MaterialTypeID and MachineTypeId get
        /// double quotes only. Holder 108 with slot X alone gives " -variable:BlankHolderID=108
        /// -variable:BlankSlotID="'X'"".
        /// </summary>
        public string CreateBlankSTLCalcParams(DentalNesting.CNCFileInformation.BlankHolder bh, MaterialBlockTypeDescriptor mbdesc, MachineDescriptor mdesc, bool? IsGrindingStrategy)
        {
            if (bh == null)
            {
                return null;
            }
            // -variable:BlankHolderID=108 -variable:BlankHolderRotation=0|1|2|... [im mdw Blank-yyy.MVSC vorhandene Slot-ID wird überschrieben]-variable:BlankSlotID="'hsi BD72 01'" -variable:BlankHolderConfiguration="'BD72'"-variable:MaterialType="'HFC'" -variable:MaterialTypeID=6
            //
            string result = "";

            if (bh.BlankHolderID != default(int))
            {
                result += " -variable:BlankHolderID=" + bh.BlankHolderID;
            }
            if (!String.IsNullOrWhiteSpace(bh.BlankHolderRotation))
            {
                result += " -variable:BlankHolderRotation=" + bh.BlankHolderRotation;
            }
            if (!String.IsNullOrWhiteSpace(bh.BlankSlotID))
            {
                result += " -variable:BlankSlotID=\"'" + bh.BlankSlotID + "'\"";
            }
            if (!String.IsNullOrWhiteSpace(bh.BlankHolderConfiguration))
            {
                result += " -variable:BlankHolderConfiguration=\"'" + bh.BlankHolderConfiguration + "'\"";
            }
            if (mbdesc != null)
            {
                if (!String.IsNullOrWhiteSpace(mbdesc.MaterialType))
                {
                    result += " -variable:MaterialType=\"'" + mbdesc.MaterialType + "'\"";
                }
                if (!String.IsNullOrWhiteSpace(mbdesc.MaterialTypeID))
                {
                    result += " -variable:MaterialTypeID=\"" + mbdesc.MaterialTypeID + "\"";
                }
            }
            if (mdesc != null)
            {
                if (mdesc.MachineTypeId.HasValue)
                {
                    result += " -variable:MachineTypeId=\"" + mdesc.MachineTypeId + "\"";
                }
                // MachineName is added whenever a machine descriptor is present, even when its
                // interop name is empty.
                result += " -variable:MachineName=\"'" + mdesc.MachineNameInterop + "'\"";
            }
            // A null grinding flag is omitted. Otherwise a setting chooses between a bare 1/0 and
            // a double-quoted "1"/"0".
            if (IsGrindingStrategy.HasValue)
            {
                if (Config.ApplicationSettings.NestingInterop2ExportIsGrindingStrategyAsNumber)
                {
                    result += " -variable:IsGrindingStrategy=" + (IsGrindingStrategy.Value ? "1" : "0");
                }
                else
                {
                    result += " -variable:IsGrindingStrategy=\"" + ((IsGrindingStrategy.Value ? "1" : "0")) + "\"";
                }
            }
            return result;
        }

        /// <summary>
        /// Clears FixtureGeometry and returns at once when there are no reconstructions;
        /// ColliderGeometry is not reset here. The fixture is the orbit decorator written as one
        /// mesh. The collider merges the border collider, the collider orbit, a generated collision
        /// border and the support holder area into one mesh. Both outputs are cached, and errors
        /// are reported through ErrorReporting rather than thrown.
        /// </summary>
        protected void WriteFixtureAndHolder(string mainDirectory, string outputDirectory, MachineDescriptor machineDescriptor, MaterialBlockTypeDescriptor materialBlockTypeDescriptor, MaterialBlock mb, List<Reconstruction> recsAndStabs, List<Support> connectors, PartDef partdef, Part part)
        {
            part.FixtureGeometry = "";

            if (recsAndStabs == null || recsAndStabs.Count == 0)
            {
                // Stock request without reconstructions results in empty recoAndStabs list
                return;
            }

            // Empty directories fall back to the process's current directory.
            if (string.IsNullOrEmpty(outputDirectory))
            {
                outputDirectory = Directory.GetCurrentDirectory();
            }
            if (string.IsNullOrEmpty(mainDirectory))
            {
                mainDirectory = Directory.GetCurrentDirectory();
            }
            // Only the first reconstruction supplies the viewer, scene and nesting settings for
            // both exports.
            Reconstruction rec = recsAndStabs[0];

            if (machineDescriptor != null)
            {
                // Note if the material block descriptor has no orbit decorator, the
                // orbit decorator of the MachineDescriptor is used
                MachineDescriptor mdesc = machineDescriptor;
                MaterialBlockTypeDescriptor mbdesc = materialBlockTypeDescriptor;

                // The block's own descriptor instance replaces the passed descriptor. Its
                // MachineOrbitDecorator, when non-null, overrides the machine's, and an empty
                // override skips the fixture export.
                string orbitDec = mdesc.OrbitDecorator;
                if (mb != null)
                {
                    if (mb.MaterialDescriptorInstance != null)
                    {
                        mbdesc = mb.MaterialDescriptorInstance;
                    }
                    if (mbdesc != null && mbdesc.MachineOrbitDecorator != null)
                    {
                        orbitDec = mbdesc.MachineOrbitDecorator;
                    }
                }

                if (!string.IsNullOrEmpty(orbitDec))
                {
                    // after here orbitDec is filled expanded and holds a File.Exists(true) value otherwise an empty string
                    if (MaterialBlockTypeProvider.ResolveFullConfigurationPathOfFile(ref orbitDec, mdesc, mbdesc))
                    {

                        string outputMeshFileName = null;
                        // The cache is keyed by the resolved path, and the key is set to "" before
                        // the export is tried. A failed export is therefore not retried, and later
                        // parts with the same decorator get an empty FixtureGeometry.
                        if (_CollisionOutputMeshFileNames.TryGetValue(orbitDec, out outputMeshFileName))
                        {
                            part.FixtureGeometry = outputMeshFileName;
                        }
                        else
                        {
                            _CollisionOutputMeshFileNames[orbitDec] = "";
                            try
                            {
                                // Output is named "OrbitDecorator_" plus the source file name,
                                // with the same extension rules as the cover mesh.
                                using (ViewerObject voOrbitDec = new ViewerObject(rec.Viewer, orbitDec))
                                {
                                    voOrbitDec.SerializationDisabled = true;
                                    outputMeshFileName = outputDirectory + "\\OrbitDecorator_" + Path.GetFileName(orbitDec);
                                    bool isConf = voOrbitDec.IsConfidential;
                                    if (isConf &&
                                        !string.IsNullOrEmpty(Config.ApplicationSettings.NestingCryptoExtension))
                                    {
                                        outputMeshFileName = Path.ChangeExtension(outputMeshFileName, Config.ApplicationSettings.NestingCryptoExtension);
                                    }
                                    else if (Config.ApplicationSettings.NestingInterop2ExportHolderAndFixtureThenConvertToSTL && !isConf)
                                    {
                                        outputMeshFileName = Path.ChangeExtension(outputMeshFileName, ".stl");
                                    }
                                    RetVal rv = voOrbitDec.SaveToFile(MeshFileFormat.DXF, outputMeshFileName);

                                    if (RetVal.OK == rv)
                                    {
                                        outputMeshFileName = ConfigBase.MakePathRelativeToOrReturnOriginal(outputMeshFileName, mainDirectory);
                                        _CollisionOutputMeshFileNames[orbitDec] = outputMeshFileName;
                                        part.FixtureGeometry = outputMeshFileName;
                                    }
                                    else
                                    {
                                        throw new RunCNCCalculationException("Error writing mesh file:" + outputMeshFileName + " rv=" + rv.ToString());
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // On any error, including a failed save, FixtureGeometry and the
                                // cache entry both stay "".
                                ErrorReporting.HandleException(new RunCNCCalculationException("FixtureGeometry problem: " + orbitDec, e));
                            }
                        }
                    }
                }
            }

            // This phase uses the passed descriptor, not the block's descriptor instance that the
            // fixture phase may have picked.
            if (materialBlockTypeDescriptor != null)
            {
                MaterialBlockTypeDescriptor mbdesc = materialBlockTypeDescriptor;
                MachineDescriptor mdesc = machineDescriptor;

                // The descriptor's own border wins. Without one, the machine supplies it:
                // PremillCollisionBorder in premill abutment mode, otherwise CollisionBorder.
                string borderCollider = mbdesc.MachineCollisionBorder;
                if (borderCollider == null && mdesc != null)
                {
                    if (rec.Nesting.InPremillAbutmentMode)
                    {
                        if (mbdesc.PremillAbutmentType.GetValueOrDefault() == (int)default(PremillAbutmentType)
                            ||
                            mbdesc.MachineCollisionBorder == null)
                        {
                            borderCollider = mdesc.PremillCollisionBorder;
                        }
                    }
                    else
                    {
                        borderCollider = mdesc.CollisionBorder;
                    }
                }

                List<string> colliderOrbits = new List<string>();

                // The cache key is built from everything that shapes the collider mesh: the slot,
                // the resolved border and orbit paths, the border width and whether a support
                // holder area exists. For example, slot 3, border b.stl and width 1.5 give
                // "Slot_3…b.stl" followed by "CollisionBorder=1.5".
                string matchingString = "";
                // The slot is part of the key only when mb is given.
                if (mb != null && mb.MaterialBlockSlotID != null)
                {
                    matchingString += "Slot_" + mb.MaterialBlockSlotID;
                }
                if (!string.IsNullOrEmpty(borderCollider))
                {
                    // after here borderCollider is filled expanded and holds a File.Exists(true) value otherwise an empty string
                    if (MaterialBlockTypeProvider.ResolveFullConfigurationPathOfFile(ref borderCollider, mdesc, mbdesc))
                    {
                        colliderOrbits.Add(borderCollider);
                        matchingString += borderCollider;
                    }
                }
                if (mbdesc.ColliderOrbit != null && mbdesc.ColliderOrbit != "")
                {
                    // after here colliderOrbit is filled expanded and holds a File.Exists(true) value otherwise an empty string
                    string colliderOrbit = mbdesc.ColliderOrbit;
                    if (MaterialBlockTypeProvider.ResolveFullConfigurationPathOfFile(ref colliderOrbit, mdesc, mbdesc))
                    {
                        colliderOrbits.Add(colliderOrbit);
                        matchingString += colliderOrbit;
                    }
                }
                // INRAW: CollisionBorder
                if (!double.IsNaN(mbdesc.CollisionBorder) && mbdesc.CollisionBorder != 0.0 && mb != null && mb.TriangleCount > 0)
                {
                    matchingString += "CollisionBorder=" + mbdesc.CollisionBorder;
                }

                bool addSupportHolderAreaColliderAsCollider = false;
                if (rec.Nesting.MaterialBlockSupportHolderArea != null && rec.Nesting.MaterialBlockSupportHolderArea.TriangleCount > 0)
                {
                    // The application setting gives the default, and the descriptor's
                    // IsSupportHolderACollider overrides it. The key suffix is added whenever the
                    // area has triangles, whether or not it is used.
                    addSupportHolderAreaColliderAsCollider = Config.ApplicationSettings.NestingSupportHolderAreaIsCollider;
                    if (mbdesc != null)
                    {
                        addSupportHolderAreaColliderAsCollider = mbdesc.IsSupportHolderACollider;
                    }
                    matchingString += "_IsSupportHolderACollider";
                }

                string outputMeshFileName = null;
                // The key is set to null before building, so a failed or empty build makes later
                // parts with the same key get a null ColliderGeometry.
                if (_CollisionOutputMeshFileNames.TryGetValue(matchingString, out outputMeshFileName))
                {
                    part.ColliderGeometry = outputMeshFileName;
                }
                else
                {
                    // The file name grows piece by piece: "Collider_", then a border tag, then the
                    // support holder name, then each collider name, and finally MeshFileExtension.
                    outputMeshFileName = outputDirectory + "\\Collider_";
                    _CollisionOutputMeshFileNames[matchingString] = null;
                    try
                    {
                        // Merged mesh that collects every collider source; it is not added to the
                        // viewer.
                        using (var voColliderOrbit = new ViewerObject(rec.Viewer))
                        {
                            voColliderOrbit.IsAddedToViewer = false;
                            voColliderOrbit.SerializationDisabled = true;
                            Scene scene = rec.Scene;

                            // INRAW: CollisionBorder
                            if (!double.IsNaN(mbdesc.CollisionBorder) && mbdesc.CollisionBorder != 0.0 && mb != null && mb.TriangleCount > 0)
                            {
                                double w = mbdesc.Width;
                                double h = mbdesc.Height;
                                ViewerObject circularBorder = null;
                                double cellResolution = 7;
                                // Round blocks get a circular border with radius 0.5 × width and
                                // the block height. Other geometry types derive the border from
                                // the block mesh itself. The cell resolution is fixed at 7, and
                                // the tag records the values used.
                                switch (mbdesc.GeometryType)
                                {
                                    case (MaterialBlockGeometryType)GeometryType.Round:
                                        {
                                            // INRAW Circular CollisionBorder 
                                            circularBorder = GreenBody.CreateCircularBorderCollider(scene, 0.5 * w, h, mbdesc.CollisionBorder, cellResolution, false);
                                            outputMeshFileName += "CircBorder(" + UserInputFloat.ToString(w, 2, false, false) + "," + UserInputFloat.ToString(h, 2, false, false) + "," + UserInputFloat.ToString(mbdesc.CollisionBorder, 2, false, false) + "," + UserInputFloat.ToString(cellResolution, 2, false, false) + ")";
                                        }
                                        break;
                                    default:
                                        {
                                            outputMeshFileName += "ABorder(" + UserInputFloat.ToString(mbdesc.CollisionBorder, 2, false, false) + "," + UserInputFloat.ToString(cellResolution, 2, false, false) + ")";
                                            circularBorder = GreenBody.CreateArbitraryBorderCollider(scene, mb, mbdesc.CollisionBorder, cellResolution, false);
                                        }
                                        break;
                                }
                                if (null != circularBorder)
                                {
                                    voColliderOrbit.CopyIntoMesh(circularBorder, true, FeatureLabel.None, FeatureLabel.None);
                                }
                            }

                            if (addSupportHolderAreaColliderAsCollider && rec.Nesting.MaterialBlockSupportHolderArea !=null && rec.Nesting.MaterialBlockSupportHolderArea.TriangleCount > 0)
                            {
                                var fn = rec.Nesting.MaterialBlockSupportHolderArea.FileName;
                                if (!string.IsNullOrEmpty(fn)
                                    && fn != "uninitialized_string"
                                    )
                                {
                                    try
                                    {
                                        // The support holder's extension is taken first, and each
                                        // loaded collider overwrites it. The output therefore uses
                                        // the extension of the last source, or whatever
                                        // MeshFileExtension already held if there is none.
                                        MeshFileExtension = Path.GetExtension(fn);
                                        outputMeshFileName += Path.GetFileNameWithoutExtension(fn);
                                    }
                                    catch (Exception)
                                    {

                                    }
                                }
                                else
                                {
                                    outputMeshFileName += "SupportHolder_";
                                }

                                voColliderOrbit.CopyIntoMesh(rec.Nesting.MaterialBlockSupportHolderArea, true, FeatureLabel.None, FeatureLabel.None);
                                // Any confidential source marks the merged mesh confidential,
                                // which changes the output extension below.
                                if (rec.Nesting.MaterialBlockSupportHolderArea.IsConfidential)
                                    voColliderOrbit.IsConfidentialActivateNow();
                            }

                            foreach (string colliderOrbit in colliderOrbits)
                            {
                                try
                                {
                                    using (ViewerObject voCollider = new ViewerObject(rec.Viewer, colliderOrbit))
                                    {
                                        // Empty collider files add nothing to the mesh or the
                                        // name. A load failure is reported for that file only, and
                                        // the remaining files are still merged.
                                        if (voCollider.TriangleCount == 0)
                                        {
                                            continue;
                                        }
                                        MeshFileExtension = Path.GetExtension(colliderOrbit);
                                        outputMeshFileName += Path.GetFileNameWithoutExtension(colliderOrbit);
                                        voColliderOrbit.CopyIntoMesh(voCollider, true, FeatureLabel.None, FeatureLabel.None);
                                        if (voCollider.IsConfidential)
                                            voColliderOrbit.IsConfidentialActivateNow();
                                    }
                                }
                                catch (Exception e)
                                {
                                    ErrorReporting.HandleException(new RunCNCCalculationException("FixtureGeometry problem: " + colliderOrbit, e));
                                }
                            }

                            // A file is written only when the merged mesh has triangles. Unlike
                            // the fixture, only the crypto extension rule applies here, with no
                            // ".stl" option.
                            if (voColliderOrbit.TriangleCount > 0)
                            {
                                outputMeshFileName += MeshFileExtension;
                                bool isConf = voColliderOrbit.IsConfidential;
                                if (isConf &&
                                    !string.IsNullOrEmpty(Config.ApplicationSettings.NestingCryptoExtension))
                                {
                                    outputMeshFileName = Path.ChangeExtension(outputMeshFileName, Config.ApplicationSettings.NestingCryptoExtension);
                                }
                                RetVal rv = voColliderOrbit.SaveToFile(MeshFileFormat.DXF, outputMeshFileName);

                                if (RetVal.OK == rv)
                                {
                                    outputMeshFileName = ConfigBase.MakePathRelativeToOrReturnOriginal(outputMeshFileName, mainDirectory);
                                    _CollisionOutputMeshFileNames[matchingString] = outputMeshFileName;
                                    part.ColliderGeometry = outputMeshFileName;
                                }
                                else
                                {
                                    throw new RunCNCCalculationException("Error writing mesh file:" + outputMeshFileName + " rv=" + rv.ToString());
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ErrorReporting.HandleException(new RunCNCCalculationException("ColliderGeometry problem", e));
                    }
                }
            }
        }

        /// <summary>
        /// Copies identification fields from the reconstruction into the part. CADSaveFileName
        /// falls back from the first non-blank save name, to the display name, to the nesting queue
        /// file name. The display name falls back to the queue name without its extension. The
        /// project name falls back from the first project name to the display name, and is checked
        /// again after the queue fallback.
        /// </summary>
        public void SetPartInformationFromReco(Part part, MaterialBlock mb, Reconstruction rec, int recIndexInThisCalculation)
        {
            part.CADSaveFileName = null;
            foreach (var fn in rec.SaveFileNames)
            {
                if (!string.IsNullOrWhiteSpace(fn))
                {
                    part.CADSaveFileName = fn;
                    break;
                }
            }

            part.CADSaveFileNameForDisplay = rec.SaveFileNameForDisplay;
            if (string.IsNullOrWhiteSpace(part.CADSaveFileName)) { part.CADSaveFileName = part.CADSaveFileNameForDisplay; }

            int[] toothNumbers = rec.ToothNumbers;
            if (toothNumbers != null)
            {
                // An array of all zeros leaves part.ToothNumbers unchanged.
                if (toothNumbers.Any(t => t != 0))
                {
                    part.ToothNumbers = toothNumbers.ToList();
                }
            }

            part.RecoIDInCalculation = recIndexInThisCalculation;

            if ((rec.ProjectNames == null) || (rec.ProjectNames.Count == 0))
            {
                part.CADProjectName = part.CADSaveFileNameForDisplay;
            }
            else
            {
                part.CADProjectName = rec.ProjectNames[0];
            }
            // Taken from the first part's NID mesh data: 0 when that value is missing, -1 when the
            // reconstruction has no parts.
            int nesting_part_id_in_blank = -1;
            if (rec.PartsInGlobalCS.Count > 0)
            {
                nesting_part_id_in_blank = rec.GetMeshData_Int("SubObject_NID_" + rec.PartsInGlobalCS[0].SubObjectID).GetValueOrDefault(0);
            }
            part.NestingPartIDInBlank = nesting_part_id_in_blank;
            part.NestingPartGUID = rec.NestingConstructionGUID;

            // Improved for new preformMack file name template and not set FileName (from nesting queue) pro part
            string nestingQueueFileName = rec.FileName;
            // The first part with a non-blank queue file name overrides rec.FileName.
            foreach (var part_in_rec in rec.PartsInGlobalCS)
            {
                if (!string.IsNullOrWhiteSpace(part_in_rec.NestingQueueFileName))
                {
                    nestingQueueFileName = part_in_rec.NestingQueueFileName;
                    break;
                }
            }
            part.NestingQueueFileName = nestingQueueFileName;
            if (!string.IsNullOrWhiteSpace(nestingQueueFileName))
            {
                if (string.IsNullOrWhiteSpace(part.CADSaveFileName))
                {
                    part.CADSaveFileName = nestingQueueFileName;
                }

                if (string.IsNullOrWhiteSpace(part.CADSaveFileNameForDisplay))
                {
                    try
                    {
                        part.CADSaveFileNameForDisplay = Path.GetFileNameWithoutExtension(nestingQueueFileName);
                    }
                    catch
                    {

                    }
                }
            }
            if (string.IsNullOrWhiteSpace(part.CADProjectName))
            {
                part.CADProjectName = part.CADSaveFileNameForDisplay;
            }

            part.NestingMatrix = rec.NestingMatrix;
            part.NestingMergePartsEngineBuild = rec.MergePartsEngineBuild;
            part.NestingMergePartsEngineBuildAsInteger = rec.MergePartsEngineBuildAsInteger;

            // finding this mesh data only once is required for interop with MDW script
            part.ProstheticToothCAMTriangleFlagsForToothFlags = rec.GetMeshData_Int("SubObject_ProstheticToothCAMTriangleFlagsForToothFlags_0");
            // The "_0" key is tried first, then the unsuffixed key; null remains when neither
            // exists.
            if (part.ProstheticToothCAMTriangleFlagsForToothFlags == null)
            {
                part.ProstheticToothCAMTriangleFlagsForToothFlags = rec.GetMeshData_Int("SubObject_ProstheticToothCAMTriangleFlagsForToothFlags");
            }
            part.ProstheticToothCAMTriangleFlagsForToothVersion = rec.GetMeshData_Int("SubObject_ProstheticToothCAMTriangleFlagsForToothVersion_0");
            if (part.ProstheticToothCAMTriangleFlagsForToothVersion == null)
            {
                part.ProstheticToothCAMTriangleFlagsForToothVersion = rec.GetMeshData_Int("SubObject_ProstheticToothCAMTriangleFlagsForToothVersion");
            }

            if (Config.ApplicationSettings.NestingInterop2ProvidePartInformation)
            {
                List<PreformBlank> preformBlanks = new List<PreformBlank>();
                string constructionGuid = rec.NestingConstructionGUID;
                int nestingPartIDInBlank = -1;
                if (rec.PartsInGlobalCS.Count > 0)
                {
                    nestingPartIDInBlank = rec.GetMeshData_Int("SubObject_NID_" + rec.PartsInGlobalCS[0].SubObjectID).GetValueOrDefault(0);
                }
                // Passes recIndexInThisCalculation - 1, one below the value stored in
                // RecoIDInCalculation, together with a new empty preform list.
                List<CNCFileInformation.Part> partList = Information.CreateReconstructionPartList(rec, constructionGuid, nestingPartIDInBlank, recIndexInThisCalculation - 1, preformBlanks);
                part.PartInformation = Information.CreateReconstructionPartConsolidated(rec, partList);
            }
        }

        /// <summary>
        /// Returns null for a blank or missing file. When decryption is required, the mesh format
        /// is encrypted STL and the file ends in the nesting crypto extension (case-insensitive),
        /// the file is not read. Instead the reconstruction is exported to binary STL in memory.
        /// Otherwise the file is opened read-only and shared for read and write. The caller
        /// disposes whichever stream is returned.
        /// </summary>
        public virtual Stream NestingInterop2XNCStoreRecoSTLFileStream(Reconstruction rec, string generatedRecoFilename)
        {
            if (!string.IsNullOrWhiteSpace(generatedRecoFilename) && File.Exists(generatedRecoFilename))
            {
                if (Config.ApplicationSettings.NestingInterop2XNCStoreRecoSTLFileRequireDecrypt && MeshFileExtensionFormat == MeshFileFormat.STLTextFormatEncrypted)
                {
                    string generatedRecoFileExt = Path.GetExtension(generatedRecoFilename);
                    string nid2CryptoExtension = DentalBaseNatives.CryptoMeshExtension_NestingInterop;
                    if (!string.IsNullOrWhiteSpace(nid2CryptoExtension))
                    {
                        if (string.Equals(generatedRecoFileExt, nid2CryptoExtension, StringComparison.InvariantCultureIgnoreCase) || generatedRecoFilename.ToLowerInvariant().EndsWith(nid2CryptoExtension.ToLowerInvariant()))
                        {
                            Trace.WriteLine("NestingInterop2XNCStoreRecoSTLFileStreamD(GeneratedRecoFilename=\"" + generatedRecoFilename + "\")");
                            // An empty or confidential reconstruction yields null rather than the
                            // encrypted file's contents.
                            if (rec == null || rec.TriangleCount == 0)
                            {
                                Trace.WriteLine("NestingInterop2XNCStoreRecoSTLFileStreamDRecoEmptyError(GeneratedRecoFilename=\"" + generatedRecoFilename + "\")");
                                return null;
                            }
                            else if (rec.IsConfidential)
                            {
                                Trace.WriteLine("NestingInterop2XNCStoreRecoSTLFileStreamDRecoConfFailed(GeneratedRecoFilename=\"" + generatedRecoFilename + "\")");
                                return null;
                            }

                            byte[] bytesReco = rec.SaveToBuffer(MeshFileFormat.STLBinaryFormat);
                            // A binary STL begins with an 80-byte header, so a buffer of 80 bytes
                            // or fewer carries no triangles and yields null.
                            if (bytesReco != null && bytesReco.Length > 80)
                            {
                                Trace.WriteLine("NestingInterop2XNCStoreRecoSTLFileStreamDRecoExported(GeneratedRecoFilename=\"" + generatedRecoFilename + "\")");
                                return new MemoryStream(bytesReco, false);
                            }
                            Trace.WriteLine("NestingInterop2XNCStoreRecoSTLFileStreamDRecoBufferFailed(GeneratedRecoFilename=\"" + generatedRecoFilename + "\")");
                            return null;
                        }
                    }
                }
                Trace.WriteLine("NestingInterop2XNCStoreRecoSTLFileStream(GeneratedRecoFilename=\"" + generatedRecoFilename + "\")");
                return new FileStream(generatedRecoFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            return null;
        }
        /// <summary>
        /// These fields are static, so every NestingToMDW instance in the process shares them.
        /// </summary>
        protected static string _InteropArgs = null;
        protected static string _InteropPath = null;
        protected static DateTime LastNestingInterop2DeleteTemporaryFilesAfterHoursCheckDone = DateTime.MinValue;

        public partial class SupportWriteSameParameterInfo
        {
            /// <summary>
            /// Only trimToSurface, DisconectAfterMillingPercentage and DiameterMicrons decide
            /// equality; the Diameter double below is ignored by both Equals and GetHashCode.
            /// </summary>
            public bool trimToSurface;
            public int DisconectAfterMillingPercentage;
            public int DiameterMicrons;
            public double Diameter;
            /// <summary>
            /// The hash is the sum of the same three fields that Equals compares, so equal
            /// instances always hash alike.
            /// </summary>
            public override int GetHashCode()
            {
                return trimToSurface.GetHashCode() + DisconectAfterMillingPercentage.GetHashCode() + DiameterMicrons.GetHashCode();
            }
            public override bool Equals(object obj) {
                var o = obj as SupportWriteSameParameterInfo;
                if (o == null) {
                    return false;
                }

                return (o.trimToSurface == trimToSurface &&
                        o.DisconectAfterMillingPercentage == DisconectAfterMillingPercentage &&
                        o.DiameterMicrons == DiameterMicrons);
            }
        }
        protected static string _stl = "coping";
    }
}
