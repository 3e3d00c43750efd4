/*
 * Turns a reconstruction and its nesting data into the files and values a CNC calculation
 * consumes. It writes meshes into the output directory: the prefab teeth cover, the orbit
 * decorator fixture and one combined collider. Each saved mesh is stored on the Part as a path
 * relative to the main directory. It also appends closed margin outlines to an MDW text builder,
 * gathers denture tooth script variables and builds "-variable:" parameter strings for the blank.
 * SetPartInformationFromReco copies file names, ids and matrices into a Part. Fixture and collider
 * writes share the _CollisionOutputMeshFileNames cache, so each distinct configuration is written
 * once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using DentalBaseDotNet;
using DentalBaseDotNet.UserInput;
using DentalConfig;
using DentalData;
using DentalConfig.DentalUserAccessModule;
using DentalHelper;
using DentalNesting.CNCFileInformation;

using static DentalConfig.ConfigBase;
using static DentalData.Config.Configuration;
using static DentalConfig.ErrorReporting; //add also for HandleException
using static DentalNesting.Utils.Stringtools;
using System.Xml.Serialization;
using System.Text.Json;
using System.Security.Cryptography;
using System.Data.Common;


namespace DentalNesting.InterOp.MDW {
    public partial class NestingToMDW : IDisposable {

        /// <summary>
        /// Progress callback signature: the count of main steps, how many are done, a message for
        /// the main step, and a percentage with its own message.
        /// </summary>
        public delegate void OnProgressEventHandler(NestingToMDW NestingToMDW, int NumberOfMainStepsToDo, int NumberOfMainStepsDone, string MainStepMessage, int CurrentPercentage, string progressMessage);
        public delegate void OnTextMessageEventHandler(NestingToMDW NestingToMDW, string line);


        #region creation

        // Set LastNestingInterop2DeleteTemporaryFilesAfterHoursCheckDone to minimum value //
        protected static DateTime LastNestingInterop2DeleteTemporaryFilesAfterHoursCheckDone=DateTime.MinValue;
        protected static string _stl="coping";

        #endregion

        #region public methods

        /// <summary>
        /// Does nothing and returns false unless recoPart is a PreManufacturedDenture. Otherwise it
        /// may save the abrasive protection collider for teeth or pre-tooth corona surfaces, and it
        /// appends the margin outline section when that mesh data exists. It returns true even when
        /// the mesh write failed, because such failures only go to HandleException.
        /// </summary>
        public bool WritePreManufacturedDenture(string mainDirectory, string outputDirectory, Part part, DentalData.Reconstruction rec, int iRec , System.Text.StringBuilder mwdBuilder, int iRecoPart, Reconstruction.Part recoPart ) {
            if ((recoPart.recoType != RecoType.PreManufacturedDenture)) return false;
            if ((((recoPart.surfaceType == SurfaceType.SurfaceTeeth) || (recoPart.surfaceType == SurfaceType.SurfacePreToothCorona))) ) {
                var abc = rec.AbrasiveProtectionCollider;
                if ((abc != null) && (abc.Count > 0)) {
                    // This throw sits outside the try below, so it reaches the caller instead of
                    // HandleException.
                    if (abc.Count > 1) throw new RunCNCCalculationException("more than one AbrasiveProtectionCollider is not possible");
                    var ac_test = abc[0];
                    // Default name, kept when the collider has no usable file name.
                    var outFile = outputDirectory + "\\cover_prefab_teeth.stl";
                    try {
                        // The literal "uninitialized_string" counts as no name. For example, a
                        // collider file "guard.ply" gives
                        // "<outputDirectory>\cover_prefab_teeth-guard.stl". If Path throws, the
                        // default name stays.
                        if ((!string.IsNullOrWhiteSpace(ac_test.FileName)) && (ac_test.FileName!= "uninitialized_string")) {
                            try {
                                var filenameNoPath = Path.GetFileNameWithoutExtension(ac_test.FileName);
                                filenameNoPath = "cover_prefab_teeth-"+filenameNoPath;
                                outFile = outputDirectory + "\\" + filenameNoPath + ".stl";
                            } catch { }
                        }
                        // When outputDirectory is empty, the name starts with a backslash.
                        // Trimming it turns "\cover_prefab_teeth.stl" into a relative
                        // "cover_prefab_teeth.stl".
                        outFile = outFile.TrimStart('\\');

                        // A confidential mesh gets the crypto extension when one is configured;
                        // without one it keeps ".stl". A non-confidential mesh is forced to ".stl"
                        // only when the convert-to-STL setting is on.
                        var confi = ac_test.IsConfidential;
                        if (confi && !string.IsNullOrEmpty(DentalData.Config.ApplicationSettings.NestingCryptoExtension)) {
                            outFile = Path.ChangeExtension(outFile, DentalData.Config.ApplicationSettings.NestingCryptoExtension); }
                        else if (DentalData.Config.ApplicationSettings.NestingInterop2ExportHolderAndFixtureThenConvertToSTL && !confi) {
                            outFile = Path.ChangeExtension(outFile, ".stl"); }
                    
                        // An older output with the same name is removed first, so it cannot stay
                        // behind under this name.
                        if (File.Exists(outFile)) File.Delete(outFile);
                        // The mesh is always written as binary STL, whatever extension the name
                        // ended up with.
                        var rc = ac_test.SaveToFile(MeshFileFormat.MF_Binary_STL, outFile);

                        if (rc== DentalBaseDotNet.RetVal.S_OK) {
                            // The Part gets the path relative to mainDirectory where that is
                            // possible, not the absolute output path.
                            outFile = MakePathRelativeToOrReturnOriginal(outFile, mainDirectory);
                            part.cover_prefab_teeth = outFile;
                        } else throw new RunCNCCalculationException("Error writing mesh file:" + outFile + " rv=" + rc.ToString());
                    }
                    catch (Exception ex) {
                        // This also catches the "Error writing mesh file" throw above. It is
                        // wrapped with the output name and handed to HandleException.
                        HandleException(new RunCNCCalculationException("AbrasiveProtectionCollider write problem: " + outFile, ex));
                    }
                }
            }
            // The margin shell points are looked up by a key that ends with the reco part index,
            // so each reco part has its own outline.
            var mergedPoints = rec.GetMeshData_PointArray("SubObject_MarginProstheticTeethShell_" + iRecoPart, autoCorrectCounter: true); //should be sorted last in file!
            if (mergedPoints != null) {
                var part_i = iRec;
                // The section number is normally iRec. When a non-teeth part has iRec equal to
                // iRecoPart, the number of the first teeth or pre-tooth corona part is used
                // instead. Example: iRec=0, iRecoPart=0, parts [gingiva, teeth] gives part_i=1 and
                // "START_SCT1". With no such part, iRec stays.
                if ((recoPart.surfaceType != SurfaceType.SurfaceTeeth) && (iRec == iRecoPart)) {
                    //temp fix for revized sort direction of parts (Teeth should be last in this case):
                    for (int i = 0; i < rec.PartsInGlobalCS.Count; i++) {
                        if ((rec.PartsInGlobalCS[i].surfaceType == SurfaceType.SurfaceTeeth) || (rec.PartsInGlobalCS[i].surfaceType == SurfaceType.SurfacePreToothCorona)) {
                            part_i = i;
                            break;
                        }
                    }
                }
                // A section block is START_SCT<n>, one line per point, then END_SCT<n>.
                mwdBuilder.AppendLine("START_SCT" + part_i);
                for (int i = 0; i < mergedPoints.Count; i++) mwdBuilder.AppendLine(MDWPointString(mergedPoints[i]));
                // Repeating the first point closes the outline, so N points produce N+1 point
                // lines.
                mwdBuilder.AppendLine(MDWPointString(mergedPoints[0]));  //close line back to origin                  
                mwdBuilder.AppendLine("END_SCT" + part_i);
            }

            return true;
        }

        /// <summary>
        /// Returns without action when any argument is null or either mesh has no triangles. The
        /// open-area trim (mode 1) wins over the premanufactured denture trim (mode 0). If neither
        /// case applies, voCut is left untouched. Trim failures come back as
        /// RunCNCCalculationException with the original exception as inner.
        /// </summary>
        public void TrimColCheckToBlankIfRequired(DentalBaseDotNet.ViewerObject voCut, MaterialBlock mb, Reconstruction rec, Vec3 axisZ) {
            if ((voCut == null) || (mb == null) || (rec == null) || (mb.TriangleCount == 0) || (voCut.TriangleCount == 0)) return;
            // All three must hold: the application setting, use of the open-area definition in
            // this reconstruction, and permission from its nesting.
            bool openAreaUse = DentalData.Config.ApplicationSettings.NestingInterop2OpenHolderClampCaseCutColCheck &&
                        rec.HolderClampOpenAreaDefinitionUsedInReconstruction && rec.Nesting.NestingClampHolderOpenAreaDefinitionAllowed;
            if (openAreaUse) {
                try {
                    GreenBody.TrimDistanceMarkerOpenCurveMeshIntoMaterialBlock(voCut, mb, axisZ, 1);
                } catch (Exception ex) {
                    throw new RunCNCCalculationException("TrimColCheckToBlankIfRequired failed with cutting operation", ex);
                }
                return;
            }
            // The setting is read inside the lambda, so the result equals "setting enabled and at
            // least one part is a PreManufacturedDenture".
            bool trimPMDCol = rec.PartsInGlobalCS.Any(p => (p.recoType == RecoType.PreManufacturedDenture) && DentalData.Config.ApplicationSettings.NestingInterop2PreManufacturedDentureTrimColcheckToBlank);
            if (trimPMDCol) {
                try {
                    GreenBody.TrimDistanceMarkerOpenCurveMeshIntoMaterialBlock(voCut, mb, axisZ, 0);
                } catch (Exception ex) {
                    throw new RunCNCCalculationException("TrimColCheckToBlankIfRequired failed", ex);
                }
                return;
            }
        }


        /// <summary>
        /// Looks only at SurfaceTeethDenture parts. Each flag is read first under the key with the
        /// part's SubObjectID, then under the key without suffix, and defaults to -1. Values above
        /// 0 set the flag. Flags are ORed across parts, so one part is enough. The variables built
        /// are returned and, when a list is given, merged into it.
        /// </summary>
        public List<Variable> FetchDentureToothScriptVariables(Reconstruction rec, List<Variable> out_append_to_these_variables=null) {
            bool anyVar3 = false, anyVar1 = false, anyVar5 = false, anyVarScale = false;
            // This is tri-state. It stays null when no part sets the library value (all -1). It
            // becomes true once any part has a value above 0 and then stays true. It is false only
            // when every value that was set is 0.
            bool? anyVar2 = null;
            string toothID = null;
            var toothIDUsedVarsList = new List<string>();
            string blankSlotUsedForBlankHolderVariable = null, blankHolderMillingStrategyHint = "";
            foreach (var part2 in rec.PartsInGlobalCS) {
                var part = part2;
                if (part.surfaceType != SurfaceType.SurfaceTeethDenture) continue;
                if ((rec.GetMeshData_Int("SubObject_ProstheticToothHasBasalAdaptions_" + part.SubObjectID) ?? rec.GetMeshData_Int("SubObject_ProstheticToothHasBasalAdaptions") ?? -1) > 0) anyVar1 = true;
                // Machining everywhere is set when machining is required or the tooth changed in
                // freeform. Scaling and anatomical area changes set it too.
                if ((rec.GetMeshData_Int("SubObject_ProstheticToothRequireMachining_" + part.SubObjectID) ?? rec.GetMeshData_Int("SubObject_ProstheticToothRequireMachining") ?? -1) > 0) anyVar3 = true;
                else if ((rec.GetMeshData_Int("SubObject_ProstheticToothWasChangedInFreeformAtLeastOnce_" + part.SubObjectID) ?? rec.GetMeshData_Int("SubObject_ProstheticToothWasChangedInFreeformAtLeastOnce") ?? -1) > 0) anyVar3 = true;
                // Scaling sets both the general machining flag and its own scale flag.
                if ((rec.GetMeshData_Int("SubObject_ProstheticToothWasScaled_" + part.SubObjectID) ?? rec.GetMeshData_Int("SubObject_ProstheticToothWasScaled") ?? -1) > 0) {anyVar3 = true; anyVarScale = true;}
                if ((rec.GetMeshData_Int("SubObject_ProstheticToothHasAnatomicalAreaChanges_" + part.SubObjectID) ?? rec.GetMeshData_Int("SubObject_ProstheticToothHasAnatomicalAreaChanges") ?? -1) > 0) {
                    anyVar3 = true;
                    anyVar5 = true;
                }
                var tooth_lib_required_machning = (rec.GetMeshData_Int("SubObject_ProstheticToothSetLibraryRequiredMachining_" + part.SubObjectID) ?? rec.GetMeshData_Int("SubObject_ProstheticToothSetLibraryRequiredMachining") ?? -1);
                // Once anyVar2 is true, later parts with 0 cannot reset it to false.
                if (tooth_lib_required_machning >= 0) //a value of -1 means, NOT set
                    if (anyVar2 != true)
                        anyVar2 = tooth_lib_required_machning > 0;

                // The blank holder identifier comes from the first part that yields one. Later
                // parts never replace it.
                if (string.IsNullOrEmpty(blankSlotUsedForBlankHolderVariable)) {
                    blankSlotUsedForBlankHolderVariable=rec.GetMeshData_String("SubObject_ProstheticToothBlankHolderIdentifier_" + part.SubObjectID);
                    if (string.IsNullOrEmpty(blankSlotUsedForBlankHolderVariable))
                        blankSlotUsedForBlankHolderVariable = rec.GetMeshData_String("SubObject_ProstheticToothBlankHolderIdentifier");
                }
                // The milling strategy hint is looked up only after a holder identifier exists,
                // and only until a non-blank hint has been found.
                if ((!string.IsNullOrWhiteSpace(blankSlotUsedForBlankHolderVariable)) && (string.IsNullOrWhiteSpace(blankHolderMillingStrategyHint))) {
                    blankHolderMillingStrategyHint = rec.GetMeshData_String("SubObject_ProstheticToothBlankHolderMillingStrategyHint_" + part.SubObjectID);
                    if (string.IsNullOrEmpty(blankHolderMillingStrategyHint))
                        blankHolderMillingStrategyHint = rec.GetMeshData_String("SubObject_ProstheticToothBlankHolderMillingStrategyHint");

                }
                // Tooth numbers are gathered without duplicates, the per-subobject key first, then
                // the generic one.
                var toothNumb = rec.GetMeshData_String("SubObject_ToothNumber_" + part.SubObjectID);
                if (string.IsNullOrEmpty(toothNumb)) toothNumb = rec.GetMeshData_String("SubObject_ToothNumber");
                if ((!string.IsNullOrEmpty(toothNumb)) && (!toothIDUsedVarsList.Contains(toothNumb))) toothIDUsedVarsList.Add(toothNumb);
            }
            var resultListVariables = new List<Variable>();
            if (toothIDUsedVarsList.Count > 0) {
                // Sorting uses string comparison, not numeric order. Example: "21","11" sort to
                // "11","21" and join as "11-21". With holder identifier "Var23" the result is
                // "Var2311-21".
                if (toothIDUsedVarsList.Count > 1) toothIDUsedVarsList.Sort();
                toothID = toothIDUsedVarsList[0];
                for (int i = 1; i < toothIDUsedVarsList.Count; i++) {
                    toothID = toothID + "-" + toothIDUsedVarsList[i];
                }
                if (!string.IsNullOrEmpty(blankSlotUsedForBlankHolderVariable))  // if so then ensure for example Var23 to be end in string after Tooth prefix in ncz code in machine...
                    toothID = blankSlotUsedForBlankHolderVariable + toothID;
            }

            //Where:
            //   AnanticalDataChanges	0 or 1 //because of use of anatomical areas, also MachiningRequired overridden to 1
            //   Scale						  0 or 1 //because scale lib has been applied (width,height or lenghtwise.. maybe other things) also MachiningRequired overridden to 1
            //   ToothID					  sorted tooth IDs combined with '-' between, prefixed by the blank holder identifier if set
            //   MachiningRequiered: is not mandatory, could be set, if the selected lib/tooth has it set.
            //							if not set, then default handling of machine machining selection should proceed -> in the other word, deactivate line 

            if (anyVar1) resultListVariables.Add(new Variable("DentureTeethAdaptationBasal", 1));
            if (anyVar3) resultListVariables.Add(new Variable("DentureTeethAdaptationEverywhere", 1));
            if (anyVar5) resultListVariables.Add(new Variable("DentureTeethAnatomicalAreaChanges", 1));
            if (anyVarScale) resultListVariables.Add(new Variable("DentureTeethWasScaled", 1));
            if (anyVar2.HasValue) resultListVariables.Add(new Variable("DentureTeethLibraryRequiredMachining", ((anyVar2==true)?1:0)));
            // String values are wrapped in single quotes; flag values are the integer 1, or 0/1
            // for the library flag.
            if (!string.IsNullOrEmpty(toothID)) resultListVariables.Add(new Variable("ToothID", "'"+toothID+"'"));
            if (!string.IsNullOrWhiteSpace(blankHolderMillingStrategyHint)) resultListVariables.Add(new Variable("DentureTeethBlankHolderMillingStrategyHint", "'" + blankHolderMillingStrategyHint + "'"));
            // A variable is added only if no entry with the same name (case-sensitive) is already
            // in the caller's list, so existing entries win. The full result list is returned
            // either way.
            if ((resultListVariables.Count > 0) && (out_append_to_these_variables!=null)) {
                foreach(var v in resultListVariables) {
                    if (!out_append_to_these_variables.Any(v2 => string.Equals(v2.name, v.name))) out_append_to_these_variables.Add(v);
                }
            }
            return resultListVariables;

        }


        /// <summary>
        /// Returns null without a holder. Otherwise it joins " -variable:Name=Value" pieces, each
        /// with a leading space. Text values are written as "'x'", ids as "x" or bare. Example:
        /// holder id 5, rotation "90", no descriptors, grinding true with the number setting gives
        /// " -variable:BlankHolderID=5 -variable:BlankHolderRotation=90
        /// -variable:IsGrindingStrategy=1".
        /// </summary>
        public string CreateBlankSTLCalcParams(BlankHolder bh, MaterialBlockTypeDescriptor mbdesc, MachineDescriptor mdesc, bool? IsGrindingStrategy) {
            if (bh == null) return null;
            string calcParams = "";
            // A BlankHolderID of 0 is left out.
            if (bh.BlankHolderID != 0) calcParams += " -variable:BlankHolderID=" + bh.BlankHolderID.ToString();
            if (!string.IsNullOrWhiteSpace(bh.BlankHolderRotation)) calcParams += " -variable:BlankHolderRotation=" + bh.BlankHolderRotation;
            if (!string.IsNullOrWhiteSpace(bh.BlankSlotID)) calcParams += " -variable:BlankSlotID=\"'" + bh.BlankSlotID + "'\"";
            if (!string.IsNullOrWhiteSpace(bh.BlankHolderConfiguration)) calcParams += " -variable:BlankHolderConfiguration=\"'" + bh.BlankHolderConfiguration + "'\"";
            if (mbdesc != null) {
                if (!string.IsNullOrWhiteSpace(mbdesc.MaterialType)) calcParams += " -variable:MaterialType=\"'" + mbdesc.MaterialType + "'\"";
                if (!string.IsNullOrWhiteSpace(mbdesc.MaterialTypeID)) calcParams += " -variable:MaterialTypeID=\"" + mbdesc.MaterialTypeID + "\"";
            }
            if (mdesc != null) {
                if (mdesc.MachineTypeId.HasValue) calcParams += " -variable:MachineTypeId=\"" + mdesc.MachineTypeId.ToString() + "\"";
                // MachineName is added whenever a machine descriptor is given, even if its interop
                // name is empty.
                calcParams += " -variable:MachineName=\"'" + mdesc.MachineNameInterop + "'\"";
            }
            // A null grinding flag adds nothing. Otherwise 1/0 is written bare or double-quoted,
            // depending on the setting.
            if (IsGrindingStrategy.HasValue) {
                var grindingValue = IsGrindingStrategy.Value ? "1" : "0";
                if (DentalData.Config.ApplicationSettings.NestingInterop2ExportIsGrindingStrategyAsNumber)
                    calcParams += " -variable:IsGrindingStrategy=" + grindingValue;
                else
                    calcParams += " -variable:IsGrindingStrategy=\"" + grindingValue + "\"";
            }
            return calcParams;
        }


        #region calc save params

        /// <summary>
        /// Ignore file writes between calls made with the same support radius and tip parameters
        /// </summary>
        public class SupportWriteSameParameterInfo {
            /// <summary>
            /// These fields, apart from Diameter, make up the identity used by Equals and
            /// GetHashCode.
            /// </summary>
            public bool trimToSurface = false;
            public int DisconectAfterMillingPercentage, DiameterMicrons;
            public double Diameter;
            /// <summary>
            /// The sum of the three field hashes keeps equal objects on equal hashes, as Dictionary
            /// and HashSet require. Diameter is left out on purpose to match Equals.
            /// </summary>
            public override int GetHashCode() {
                return trimToSurface.GetHashCode() + DisconectAfterMillingPercentage.GetHashCode() + DiameterMicrons.GetHashCode();
            }
            /// <summary>
            /// Null or an object of another type is never equal. Two instances that differ only in
            /// Diameter count as equal.
            /// </summary>
            public override bool Equals(object obj) {
                SupportWriteSameParameterInfo other = obj as SupportWriteSameParameterInfo;
                if (other == null) return false;
                return ((other.trimToSurface == trimToSurface) && (other.DisconectAfterMillingPercentage == DisconectAfterMillingPercentage) && (other.DiameterMicrons == DiameterMicrons));
            }
        }


        #endregion


        /// <summary>
        /// </summary>
        public void SetPartInformationFromReco(Part part, MaterialBlock mb, DentalData.Reconstruction rec, int recIndexInThisCalculation) {
            // Cleared first so a value from an earlier reconstruction cannot survive when this one
            // has no save names.
            part.CADSaveFileName = null;

            //New method: files are now fetched in the order
            foreach (var w in rec.SaveFileNames) {
                if (!string.IsNullOrWhiteSpace(w)) {
                    part.CADSaveFileName = w;
                    break;
                }
            }
            part.CADSaveFileNameForDisplay = rec.SaveFileNameForDisplay;
            // With no save name, the display name is used instead.
            if (string.IsNullOrWhiteSpace(part.CADSaveFileName)) part.CADSaveFileName = part.CADSaveFileNameForDisplay;

            var toothnums = rec.ToothNumbers;
            // Tooth numbers are copied only if at least one is non-zero. Otherwise
            // part.ToothNumbers keeps whatever it held.
            if ((toothnums != null) && (toothnums.Any(t => t != 0))) part.ToothNumbers = toothnums.ToList();

            part.RecoIDInCalculation = recIndexInThisCalculation;
            var projname = rec.ProjectNames;
            // Uses the first project name; with none, the display name.
            if ((projname == null) || (projname.Count == 0)) part.CADProjectName = part.CADSaveFileNameForDisplay;
            else part.CADProjectName = rec.ProjectNames[0];

            // This is -1 when the reconstruction has no parts, and 0 when the first part has no
            // NID entry. Only the first part's NID is read.
            int nestingpartid_recoindexbased = -1;
            if (rec.PartsInGlobalCS.Count > 0) nestingpartid_recoindexbased = rec.GetMeshData_Int("SubObject_NID_" + rec.PartsInGlobalCS[0].SubObjectID) ?? 0;
            part.NestingPartIDInBlank = nestingpartid_recoindexbased;


            part.NestingPartGUID = rec.NestingConstructionGUID;
            var nestqueussfilename = rec.FileName;
            // The queue file name is the first non-blank one among the parts. If there is none, it
            // falls back to the reconstruction's FileName.
            foreach (var p in rec.PartsInGlobalCS) {
                if (!string.IsNullOrWhiteSpace(p.NestingQueueFileName)) { nestqueussfilename = p.NestingQueueFileName; break; }
            }

            part.NestingQueueFileName = nestqueussfilename;
            // Fallback order matters. The queue file fills an empty save name, and its name
            // without extension fills an empty display name. Only then can the project name below
            // fall back to that display name.
            if (!string.IsNullOrWhiteSpace(nestqueussfilename)&&string.IsNullOrWhiteSpace(part.CADSaveFileName)) part.CADSaveFileName = nestqueussfilename;
            if (!string.IsNullOrWhiteSpace(nestqueussfilename) && string.IsNullOrWhiteSpace(part.CADSaveFileNameForDisplay)) try {
                    part.CADSaveFileNameForDisplay = (Path.GetFileNameWithoutExtension(nestqueussfilename));
                } catch { };
            if (string.IsNullOrWhiteSpace(part.CADProjectName)) part.CADProjectName = part.CADSaveFileNameForDisplay;


            part.NestingMatrix = rec.NestingMatrix;
            part.NestingMergePartsEngineBuild = rec.MergePartsEngineBuild;
            part.NestingMergePartsEngineBuildAsInteger = rec.MergePartsEngineBuildAsInteger;

            // Read under the "_0" key first, then the generic key. It stays null when neither
            // exists.
            part.ProstheticToothCAMTriangleFlagsForToothFlags = rec.GetMeshData_Int("SubObject_ProstheticToothCAMTriangleFlagsForToothFlags_0");
            if (part.ProstheticToothCAMTriangleFlagsForToothFlags == null) part.ProstheticToothCAMTriangleFlagsForToothFlags = rec.GetMeshData_Int("SubObject_ProstheticToothCAMTriangleFlagsForToothFlags");
            part.ProstheticToothCAMTriangleFlagsForToothVersion = rec.GetMeshData_Int("SubObject_ProstheticToothCAMTriangleFlagsForToothVersion_0");
            if (part.ProstheticToothCAMTriangleFlagsForToothVersion == null) part.ProstheticToothCAMTriangleFlagsForToothVersion = rec.GetMeshData_Int("SubObject_ProstheticToothCAMTriangleFlagsForToothVersion");


            // Backward compatible line where new information is provided
            if (DentalData.Config.ApplicationSettings.NestingInterop2ProvidePartInformation) {
                var optimizationBlankList = new List<PreformBlank>();
                var nestingGUID_thisReco = rec.NestingConstructionGUID; // safer than rec.GlobalID...
                // Built only when the setting is on. It passes the nesting GUID, the NID read
                // above, the calculation index minus one and a new empty blank list.
                part.PartInformation = Information.CreateReconstructionPartConsolidated(
                                            rec,
                                            Information.CreateReconstructionPartList(rec, nestingGUID_thisReco, nestingpartid_recoindexbased, recIndexInThisCalculation - 1, optimizationBlankList));
            }
        }


        #endregion


        /// <summary>
        /// Sets part.FixtureGeometry to "" first, so it stays empty when nothing is written.
        /// Returns early when there are no reconstructions and leaves ColliderGeometry as it was.
        /// Only the first reconstruction's viewer, scene and nesting are used. The fixture (orbit
        /// decorator) and the combined collider are separate steps, and each is cached.
        /// </summary>
        protected void WriteFixtureAndHolder(string mainDirectory, string outputDirectory, MachineDescriptor machineDescriptor, MaterialBlockTypeDescriptor materialBlockTypeDescriptor, MaterialBlock mb, List<DentalData.Reconstruction> recsAndStabs, List<DentalData.Support> connectors, PartDef partdef, Part part) {
            part.FixtureGeometry = "";
            if ((recsAndStabs == null) || (recsAndStabs.Count == 0)) return;
            // Empty directories fall back to the process's current directory.
            if (string.IsNullOrEmpty(outputDirectory)) outputDirectory = Directory.GetCurrentDirectory();
            if (string.IsNullOrEmpty(mainDirectory)) mainDirectory = Directory.GetCurrentDirectory();
            DentalData.Reconstruction rec=recsAndStabs[0];

            if (machineDescriptor != null) {
                var machine = machineDescriptor;
                MaterialBlockTypeDescriptor mbd = materialBlockTypeDescriptor;
                // The machine's decorator is overridden by the descriptor's MachineOrbitDecorator.
                // The block's own descriptor instance takes the place of the passed one for this.
                String orbitDecorator = machine.OrbitDecorator;
                if (mb != null) {
                    if (mb.MaterialDescriptorInstance != null) mbd = mb.MaterialDescriptorInstance;
                    if ((mbd != null) && (mbd.MachineOrbitDecorator != null)) orbitDecorator = mbd.MachineOrbitDecorator;
                }
                // The resolve call rewrites orbitDecorator to its full configured path. That full
                // path is the cache key, and nothing is written when it does not resolve.
                if ((!string.IsNullOrEmpty(orbitDecorator)) && (MaterialBlockTypeProvider.ResolveFullConfigurationPathOfFile(ref orbitDecorator, machine, mbd))) {
                    string outf = null;
                    // A cached value is reused as is. This includes "" from an earlier attempt
                    // that failed, so a failed write is not retried.
                    if (_CollisionOutputMeshFileNames.TryGetValue(orbitDecorator, out outf)) {
                        part.FixtureGeometry = outf;
                    }
                    else {
                        // prevent repeated calls to RunCNCCalculationException...
                        _CollisionOutputMeshFileNames[orbitDecorator] = "";
                        try {
                            using (DentalBaseDotNet.ViewerObject vo = new ViewerObject(rec.Viewer, orbitDecorator, false, false)) {
                                vo.SerializationDisabled = true;
                                // The output name is "OrbitDecorator_" plus the source file name.
                                // The extension may then change below.
                                outf = outputDirectory + "\\OrbitDecorator_" + Path.GetFileName(orbitDecorator);
                                var confi = vo.IsConfidential;
                                if (confi && !string.IsNullOrEmpty(DentalData.Config.ApplicationSettings.NestingCryptoExtension)) {
                                    outf = Path.ChangeExtension(outf, DentalData.Config.ApplicationSettings.NestingCryptoExtension);
                                }
                                else if (DentalData.Config.ApplicationSettings.NestingInterop2ExportHolderAndFixtureThenConvertToSTL && !confi) {
                                    outf = Path.ChangeExtension(outf, ".stl");
                                }
                                // Always binary STL, as with the other mesh writes.
                                var rc = vo.SaveToFile(MeshFileFormat.MF_Binary_STL, outf);

                                if (rc== DentalBaseDotNet.RetVal.S_OK) {
                                    outf = MakePathRelativeToOrReturnOriginal(outf, mainDirectory);
                                    // The cache keeps the relative path so later parts get the
                                    // same FixtureGeometry.
                                    _CollisionOutputMeshFileNames[orbitDecorator] = outf;
                                    part.FixtureGeometry = outf;
                                }
                                else throw new RunCNCCalculationException("Error writing mesh file:" + outf + " rv=" + rc.ToString());
                            }
                        }
                        catch (Exception ex) {
                            HandleException(new RunCNCCalculationException("FixtureGeometry problem: " + orbitDecorator, ex));
                        }
                    }
                }
            }
            //Collider
            if (materialBlockTypeDescriptor != null) {
                MaterialBlockTypeDescriptor mbd = materialBlockTypeDescriptor;
                MachineDescriptor md = machineDescriptor;

                // check for col border and holder
                //
                // due to reason of usability of collision information when creating a MaterialBlockTypeDescriptor, the Element in XML for CollisionBorder
                // may not be there, thus it is set to NaN, anyway the machine may have it now defined...
                String orbitBorder = mbd.MachineCollisionBorder;
                // This branch runs only when MachineCollisionBorder is null. In premill abutment
                // mode the machine's premill border is used; otherwise its CollisionBorder.
                if ((orbitBorder == null) && (md != null)) {
                    if (rec.Nesting.InPremillAbutmentMode) {
                        if ((mbd.PremillAbutmentType ?? MaterialBlockTypeDescriptor.PremillAbutmentTypeEnum.Undefined) == MaterialBlockTypeDescriptor.PremillAbutmentTypeEnum.Undefined ||
                            (mbd.MachineCollisionBorder==null)) {
                            orbitBorder = md.PremillCollisionBorder;
                        }
                    } else {
                        orbitBorder = md.CollisionBorder;
                    }
                }
                List<string> pathsToColliderFiles = new List<string>();
                // This string is the cache key. It is built from the slot, each resolved collider
                // path, the border value and a support holder suffix, so parts with the same
                // inputs share one collider file. Example: slot "A" and border file "b.stl" give
                // "Slot_A" plus the resolved path.
                string nameForCollisionFile = "";
                if ((mb != null) && (mb.MaterialBlockSlotID != null)) nameForCollisionFile += "Slot_" + mb.MaterialBlockSlotID;

                if (!string.IsNullOrEmpty(orbitBorder)) {
                    string orbitBorderPath = orbitBorder;
                    if (MaterialBlockTypeProvider.ResolveFullConfigurationPathOfFile(ref orbitBorderPath, md, mbd)) {
                        pathsToColliderFiles.Add(orbitBorderPath);
                        nameForCollisionFile += orbitBorderPath;
                    }
                }

                if ((mbd.ColliderOrbit != null) && (mbd.ColliderOrbit != "")) {
                    string colliderPath = mbd.ColliderOrbit;
                    if (MaterialBlockTypeProvider.ResolveFullConfigurationPathOfFile(ref colliderPath, md, mbd)) {
                        pathsToColliderFiles.Add(colliderPath);
                        nameForCollisionFile += colliderPath;
                    }
                }

                // The same condition decides below whether a border collider is built, so the key
                // matches what gets written.
                if (!double.IsNaN(mbd.CollisionBorder) && (mbd.CollisionBorder != 0) && (mb!=null) && (mb.TriangleCount>0)) {
                    nameForCollisionFile += "CollisionBorder=" + mbd.CollisionBorder.ToString();
                }


                var BOOLsupportHolderAsCollider = false;

                // The support holder counts as collider when the setting says so, but the
                // descriptor's flag overrides it. The key suffix is added whenever the area has
                // triangles, even if it is not used as collider.
                if ((rec.Nesting.MaterialBlockSupportHolderArea != null) && (rec.Nesting.MaterialBlockSupportHolderArea.TriangleCount > 0)) {
                    BOOLsupportHolderAsCollider = DentalData.Config.ApplicationSettings.NestingSupportHolderAreaIsCollider;
                    if (mbd != null) BOOLsupportHolderAsCollider = mbd.IsSupportHolderACollider;
                    nameForCollisionFile += "_IsSupportHolderACollider";
                }

                string outf = null;
                // On a hit, the cached path is reused. A prior attempt that wrote nothing cached
                // null, which is then assigned.
                if (_CollisionOutputMeshFileNames.TryGetValue(nameForCollisionFile, out outf)) {
                    part.ColliderGeometry = outf;
                    return;
                }
                // outf collects a descriptive name: this prefix, then border text, support holder
                // name, collider file names and finally an extension.
                outf = outputDirectory + "\\Collider_";

                //Write it out:
                _CollisionOutputMeshFileNames[nameForCollisionFile] = null;
                try {
                    using (DentalBaseDotNet.ViewerObject voTotCol = new ViewerObject(rec.Viewer)) {
                        voTotCol.IsAddedToViewer = false;
                        voTotCol.SerializationDisabled = true;
                        var recScene = rec.Scene;


                        // Add CollisionBorder to overall collider if not null
                        if (!double.IsNaN(mbd.CollisionBorder) && (mbd.CollisionBorder != 0) && (mb != null) && (mb.TriangleCount > 0)) {
                            double blankDiam = mbd.Width, blankHeight = mbd.Height;
                            DentalBaseDotNet.ViewerObject borderCollider = null;
                            // This value is passed to both border collider creators and is also
                            // embedded in the file name.
                            double wkDir = 7.0;
                            if (mbd.GeometryType == MaterialBlockTypeDescriptor.MaterialBlockGeometryType.Cylinder) {
                                // A cylindrical blank uses half its Width as radius. The name
                                // records width, height, border and the value above.
                                borderCollider = GreenBody.CreateCircularBorderCollider(recScene, blankDiam / 2.0, blankHeight, mbd.CollisionBorder, wkDir, false);
                                outf = outf + "CircBorder(" + mbd.Width.ToString(2) + "," + mbd.Height.ToString(2) + "," + mbd.CollisionBorder.ToString(2) + "," + wkDir.ToString(2) + ")";
                            } else {
                                outf = outf+ "ABorder(" + mbd.CollisionBorder.ToString(2) + "," + wkDir.ToString(2) + ")";
                                borderCollider = GreenBody.CreateArbitraryBorderCollider(recScene, mb, mbd.CollisionBorder, wkDir, false);
                            }
                            if (borderCollider != null) voTotCol.CopyIntoMesh(borderCollider, true);
                        }

                        // The Collider Support (glue) holder if available
                        if (BOOLsupportHolderAsCollider && (rec.Nesting.MaterialBlockSupportHolderArea != null) && (rec.Nesting.MaterialBlockSupportHolderArea.TriangleCount > 0)) {
                           var glfile = rec.Nesting.MaterialBlockSupportHolderArea.FileName;
                            if ((!string.IsNullOrEmpty(glfile)) && (glfile != "uninitialized_string")) { 
                                try {
                                    // MeshFileExtension is reused below as the extension of the
                                    // combined file. The last assignment wins, so a later collider
                                    // file overrides it.
                                    MeshFileExtension = Path.GetExtension(glfile);
                                    var filenameNoPath = Path.GetFileNameWithoutExtension(glfile);
                                    outf = outf+ filenameNoPath;
                                }
                                catch (Exception) {
                                }
                            }
                            else outf = outf+ "SupportHolder_";
                            voTotCol.CopyIntoMesh(rec.Nesting.MaterialBlockSupportHolderArea, true);
                            // One confidential source makes the whole combined collider
                            // confidential.
                            if (rec.Nesting.MaterialBlockSupportHolderArea.IsConfidential) voTotCol.IsConfidentialActivateNow();
                        }


                        foreach (string path in pathsToColliderFiles) {
                            try {
                                using (DentalBaseDotNet.ViewerObject submol = new ViewerObject(rec.Viewer, path, false, false)) {
                                    // Skipping an empty mesh leaves its name out of outf. The
                                    // using block still disposes it.
                                    if (submol.TriangleCount == 0) continue;
                                    MeshFileExtension = Path.GetExtension(path);
                                    var filenameNoPath = Path.GetFileNameWithoutExtension(path);
                                    outf = outf+ filenameNoPath;
                                    voTotCol.CopyIntoMesh(submol, true);
                                    if (submol.IsConfidential) voTotCol.IsConfidentialActivateNow();       
                                }
                            }
                            catch (Exception ex) {
                                // Failures are reported per file, and the loop goes on with the
                                // remaining colliders.
                                HandleException(new RunCNCCalculationException("FixtureGeometry problem: " + path, ex));
                            }
                        }
                        // Nothing is saved when the combined mesh is empty. The cache entry then
                        // stays null and ColliderGeometry is not set.
                        if (voTotCol.TriangleCount > 0) {
                            // If no extension was assigned in this call, MeshFileExtension still
                            // holds its earlier value. Unlike the fixture, a non-confidential
                            // collider is not forced to ".stl", though the data is still written
                            // as binary STL.
                            outf = outf+ MeshFileExtension;
                            if (voTotCol.IsConfidential && !string.IsNullOrEmpty(DentalData.Config.ApplicationSettings.NestingCryptoExtension)) {
                                outf = Path.ChangeExtension(outf, DentalData.Config.ApplicationSettings.NestingCryptoExtension);
                            }
                            var rc = voTotCol.SaveToFile(MeshFileFormat.MF_Binary_STL, outf);
                            if (rc== DentalBaseDotNet.RetVal.S_OK) {
                                outf = MakePathRelativeToOrReturnOriginal(outf, mainDirectory);
                                _CollisionOutputMeshFileNames[nameForCollisionFile] = outf;
                                part.ColliderGeometry = outf;
                            }
                            else throw new RunCNCCalculationException("Error writing mesh file:" + outf + " rv=" + rc.ToString());
                        }
                    }
                }
                catch (Exception ex) {
                    // Any failure in building or saving, including the write-error throw above, is
                    // wrapped and passed to HandleException.
                    HandleException(new RunCNCCalculationException("ColliderGeometry problem", ex));
                }
            }
        }

        #region protected methods

        protected static string _InteropArgs = null, _InteropPath = null;

        #endregion
    }


}
