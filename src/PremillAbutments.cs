/*
 * Decides whether a reconstruction that carries an implant descriptor in its mesh data can be
 * milled from a premill abutment blank, and if so replaces the nesting's material block with that
 * blank, placed to match the implant. The descriptor and implant matrix are read from
 * per-subobject mesh data, and the descriptor is resolved to an ImplantConfig through the implant
 * library, with a keyword fallback. IsPremillAbutmentLibrarySupported runs the checks that
 * CreateNestingForPremillAbutment expects to have passed already; where one of them fails during
 * creation, it throws. CreateNestingForPremillAbutment builds the blank's world matrix and then
 * calls UpdatePreformPlacementInCurrentBlock, which moves the reconstruction onto the block's
 * premill matrix. A registry mapping from CAM import descriptors to implant configs is written by
 * SetCAMImportHistoryMapping and read by SuggestImplantConfigForPremillReconstructionMatching.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DentalConfig;

using DentalData;


using DentalConfig.Utils;

using EnumerableExtensions;

using Matrix4 = DentalBaseDotNet.Matrix4;
using CPlane = DentalBaseDotNet.CPlane;
using Vec3 = DentalBaseDotNet.Vec3;

namespace DentalNesting
{
    public class PremillAbutments
    {
        /// <summary>
        /// Lazily filled cache for
        /// MaterialBlockLibraryHasAnyPremillBlanksWithSelectedPremillHeight; null means not yet
        /// computed. Because it is static and nothing in this class resets it, the first computed
        /// answer is kept for the life of the process.
        /// </summary>
        static bool? _MaterialBlockLibraryHasAnyPremillBlanksWithSelectedPremillHeight = null;

        /// <summary>
        /// Scans SubObject_Count subobjects. Every non-empty descriptor must match the one already
        /// recorded, otherwise the result is null and the ref outputs are left untouched. A
        /// descriptor is recorded only when its subobject also has a finite, non-zero matrix, and a
        /// later valid subobject overwrites the matrix and hash of an earlier one. Example:
        /// subobject 0 has "A" with a zero matrix and subobject 1 has "B" with a valid matrix, so
        /// "B" is returned. If no subobject is valid, null is returned and the out matrix is the
        /// world matrix times Matrix4.Zero.
        /// </summary>
        static string ImplantDescriptorFromObject(DentalBaseDotNet.ViewerObject obj, ref Matrix4 out_ImplantMatrix, ref string out_AbutmentSupportFileHashSHA)
        {
            if (obj == null) { return null; }
            // A missing count reads as 0, so the loop is skipped and null is returned.
            var i = obj.GetMeshData_Int("SubObject_Count") ?? 0;
            string ImplantDescriptorFromObject = null;
            Matrix4 ImplantMatrix = Matrix4.Zero;
            for (int j = 0; j < i; j++)
            {
                string impliantDescriptor = obj.GetMeshData_String("SubObject_ImplantDescriptor_" + j);
                if (!string.IsNullOrEmpty(impliantDescriptor))
                {
                    // Only a descriptor that was recorded earlier (one with a valid matrix) takes
                    // part in this comparison, so a differing descriptor seen earlier with an
                    // invalid matrix does not cause a rejection.
                    if (!string.IsNullOrEmpty(ImplantDescriptorFromObject) && !string.Equals(ImplantDescriptorFromObject, impliantDescriptor))
                    {
                        return null;
                    }
                    var mat = obj.GetMeshData_Matrix4("SubObject_ImplantMatrixFromFile_" + j) ?? Matrix4.Zero;
                    if (!mat.isNaN_Or_Infinity && !mat.isZero)
                    {
                        // The geometry hash is taken from the same subobject as the matrix.
                        // CreateNestingForPremillAbutment later compares it with the hash of the
                        // library's abutment support file.
                        out_AbutmentSupportFileHashSHA = obj.GetMeshData_String("SubObject_ImplantGeometryFileHashSHA_" + j);
                        ImplantMatrix = mat;
                        ImplantDescriptorFromObject = impliantDescriptor;
                    }
                }
            }
            // Turns the subobject's file-relative implant matrix into world space by composing it
            // with the object's current MatrixToWorld.
            out_ImplantMatrix = obj.MatrixToWorld * ImplantMatrix;
            return ImplantDescriptorFromObject;
        }

        /// <summary>
        /// Descriptor-only overload: the matrix and hash outputs are discarded.
        /// </summary>
        static string ImplantDescriptorFromObject(DentalBaseDotNet.ViewerObject obj)
        {
            Matrix4 out_ImplantMatrix = Matrix4.Zero; string out_AbutmentSupportFileHashSHA = null; 
            return ImplantDescriptorFromObject(obj, ref out_ImplantMatrix, ref out_AbutmentSupportFileHashSHA);
        }


        /// <summary>
        /// Convenience overload for callers that do not need the reason string.
        /// </summary>
        public static bool IsPremillAbutmentLibrarySupported(Nesting nesting, Reconstruction rec)
        {
            string errorReason = null;
            return IsPremillAbutmentLibrarySupported(nesting, rec, ref errorReason);
        }


        /// <summary>
        /// Requires a non-null nesting that owns rec, then checks against that nesting's current
        /// machine descriptor.
        /// </summary>
        public static bool IsPremillAbutmentLibrarySupported(Nesting nesting, Reconstruction rec, ref string errorReason)
        {
            if (nesting == null) throw new NullReferenceException(nameof(nesting));
            if (rec.Nesting != nesting) throw new Exception("nesting mismatch");
            return IsPremillAbutmentLibrarySupported(nesting?.CurrentMachineDescriptor, rec, ref errorReason);
        }


        /// <summary>
        /// Runs the checks in a fixed order and stops at the first failure, writing an identifier
        /// string for that check into errorReason. A null errorReason is normalised to "" first.
        /// When forThisHolderConfiguration is given, the blank descriptor must belong to that
        /// holder configuration; that mismatch returns false without setting a reason. On success
        /// it logs a usage statistic and returns true.
        /// </summary>
        public static bool IsPremillAbutmentLibrarySupported(MachineDescriptor mdesc, Reconstruction rec, ref string errorReason, MachineMaterialHolderConfiguration forThisHolderConfiguration = null)
        {
            errorReason = errorReason ?? "";
            // The global feature switch is tested before the null check on rec, so with the
            // feature off a null rec returns false instead of throwing.
            if (!DentalData.Config.ApplicationSettings.NestingSupportPremillAbutments) { errorReason = "ErrorNestingSupportPremillAbutmentsDisabled"; return false; }
            if (rec == null) throw new NullReferenceException(nameof(rec));
            if (mdesc == null) { errorReason = "ErrorNestingMachineNotSelected"; return false; }
            if (!mdesc.IsPremillAbutmentSupportInThisMachineOrAnyOfItsHolders) { errorReason = "ErrorIsPremillAbutmentSupportInThisMachineOrAnyOfItsHolders"; return false; }
            ImplantConfig SelectedImplantConfig = null;
            // An empty descriptor covers both "no implant subobject" and "subobjects with
            // conflicting descriptors".
            string implantDescriptor = ImplantDescriptorFromObject(rec);
            if (string.IsNullOrEmpty(implantDescriptor)) { errorReason = "ErrorNoImplantDescriptorFromObject"; return false; }
            SelectedImplantConfig = FindImplantConfigByCAMDescriptor(implantDescriptor, mdesc);
            if (SelectedImplantConfig == null) { errorReason = "ErrorNoCAMDescriptorForSelectedToImplantConfig"; return false; }
            string fullInterfaceFileName = ImplantConfigSelectedInterfaceFileNameFullPath(SelectedImplantConfig);
            // With either setting on, the library interface file must exist on disk; the helper
            // returns null for a missing file.
            if (DentalData.Config.ApplicationSettings.NestingSupportPremillAbutmentsOnlyIfImplantLibraryHasInterfaceFileName ||
                DentalData.Config.ApplicationSettings.NestingSupportPremillAbutmentsOnlyUseImplantLibraryInterfaceFileName)
            {
                if (fullInterfaceFileName == null) { errorReason = "ErrorNoInterfaceFileName"; return false; }
            }
            // The check is applied to the most specific selection available: the subtype, else the
            // type, else the library entry.
            if (!IsPremillAbutmentLibrarySupportedInThisImplantConfig(mdesc, SelectedImplantConfig.SelectedSubTypeOrTypeOrLibraryEntry))
            { errorReason = "ErrorIsPremillAbutmentLibrarySupportedInThisImplantConfig"; return false; }
            // For a holder-configuration check, only that configuration's first slot is passed as
            // the slot hint.
            var mdescForImplant = Nesting.MaterialBlockTypeProvider.CreatePremillAbutmentMaterialDescriptorInstanceForImplantDescriptor(
                mdesc, implantDescriptor, SelectedImplantConfig.SelectedIsWithInterface,
                forThisHolderConfiguration?.Slots?.FirstOrDefault(), forThisMachine: null);
            if (mdescForImplant == null) { errorReason = "ErrorCreatePremillAbutmentMaterialDescriptorInstanceForImplantDescriptor"; return false; }
            if (forThisHolderConfiguration != null && (mdescForImplant.HolderConfigurationName != forThisHolderConfiguration.HolderConfigurationName))
            { return false; }
            // A type set on the implant-specific blank descriptor overrides the machine's. Zero
            // means the type is undefined. A negative type needs a premill height, which comes
            // from the implant config or, failing that, from the blank descriptor.
            var pat = mdescForImplant.PremillAbutmentType ?? mdesc.PremillAbutmentType;
            if (pat == 0) { errorReason = "ErrorPremillAbutmentTypeIsZero"; return false; }
            if (pat < 0 && double.IsNaN(SelectedImplantConfig.SelectedPremillHeight))
            {
                if (double.IsNaN(mdescForImplant.PremillAbutmentBlankHeight ?? double.NaN))
                {
                    errorReason = "ErrorPremillAbutmentTypeRequiredPremillAbutmentBlankHeightButMissing"; return false;
                }
            }
            // Without a blank file, the implant library's interface file is the only possible
            // geometry. It must exist and be allowed by settings, and the entry must not count as
            // "with interface". Example: if IsPremillAbutmentToOverrideImplantLibraries is null
            // and SelectedIsWithInterface is true, the check fails.
            if (string.IsNullOrEmpty(mdescForImplant.MaterialBlockFile))
            {
                if (string.IsNullOrEmpty(fullInterfaceFileName) || !DentalData.Config.ApplicationSettings.NestingSupportPremillAbutmentsAllowUseImplantLibraryInterfaceFileName)
                { errorReason = "ErrorPremillAbutmentNoBlankFileFound"; return false; }
                if ((mdescForImplant.IsPremillAbutmentToOverrideImplantLibraries ?? SelectedImplantConfig.SelectedIsWithInterface))
                { errorReason = "ErrorIsSelectedIsWithInterface"; return false; }
            }
            welnodor.Maintenance.ExoAppInfo.StatisticsLogUsage(nameof(Nesting) + ".CreatePremillAbutmentMaterialDescriptorInstanceForImplantDescriptor");
            return true;
        }


        /// <summary>
        /// Holder-specific check that discards the reason string.
        /// </summary>
        public static bool IsPremillAbutmentLibrarySupportedForHolder(MachineDescriptor mdesc, Reconstruction rec, MachineMaterialHolderConfiguration forThisHolderConfiguration)
        {
            string dummyReason = "";
            return IsPremillAbutmentLibrarySupported(mdesc, rec, ref dummyReason, forThisHolderConfiguration);
        }


        /// <summary>
        /// Joins the library entry's directory and the selected interface filename with a
        /// backslash. It returns null when the filename is empty, when the file does not exist, or
        /// when building the path throws (for example, a null SelectedLibraryEntry).
        /// </summary>
        static string ImplantConfigSelectedInterfaceFileNameFullPath(ImplantConfig ifc)
        {
            if (ifc == null) return null;
            string fullInterfaceFileName = ifc.SelectedInterfaceFilename;
            try
            {
                if (!string.IsNullOrEmpty(fullInterfaceFileName))
                { fullInterfaceFileName = ifc.SelectedLibraryEntry.FullDirectoryName + "\\" + fullInterfaceFileName; if (!System.IO.File.Exists(fullInterfaceFileName)) fullInterfaceFileName = null; }
                else { fullInterfaceFileName = null; }
            }
            catch (Exception) { fullInterfaceFileName = null; }
            return fullInterfaceFileName;
        }


        /// <summary>
        /// True when any premill blank in the material block library has a numeric blank height,
        /// where a null height counts as NaN. The setting checked first forces false without
        /// reading or filling the cache.
        /// </summary>
        static bool MaterialBlockLibraryHasAnyPremillBlanksWithSelectedPremillHeight
        {
            get
            {
                if (DentalData.Config.ApplicationSettings.NestingSupportPremillAbutmentsOppositTypeOnlyIfPremillHeightComesFromInplantLibrary) { return false; }
                if (!_MaterialBlockLibraryHasAnyPremillBlanksWithSelectedPremillHeight.HasValue)
                    _MaterialBlockLibraryHasAnyPremillBlanksWithSelectedPremillHeight = Nesting.MaterialBlockTypeProvider.PremillAbutmentMaterialBlanks.Any(p => !double.IsNaN(p.PremillAbutmentBlankHeight ?? double.NaN));
                return _MaterialBlockLibraryHasAnyPremillBlanksWithSelectedPremillHeight.Value;
            }
        }


        /// <summary>
        /// Checks a library entry, or any entry it contains, against the feature settings that are
        /// enabled. A null machine descriptor skips the machine-specific checks but not the
        /// library-entry checks. A null entry is never supported.
        /// </summary>
        public static bool IsPremillAbutmentLibrarySupportedInThisImplantConfig(MachineDescriptor machineDescriptor, IImplantLibraryEntry SelectedImplantLibraryEntry)
        {
            var mdesc = machineDescriptor;
            if ((mdesc != null) && !mdesc.IsPremillAbutmentSupportInThisMachineOrAnyOfItsHolders) { return false; }
            if (SelectedImplantLibraryEntry == null) return false;
            if (DentalData.Config.ApplicationSettings.NestingSupportPremillAbutmentsOnlyIfImplantLibraryHasIsWithInterfaceEqualToFalse)
            { if (!SelectedImplantLibraryEntry.IsOrContainsEntryWithCondition(e => !e.SelectedIsWithInterface)) return false; }
            if (DentalData.Config.ApplicationSettings.NestingSupportPremillAbutmentsOnlyIfImplantLibraryHasPremillAxisAsymmetric)
            { if (!SelectedImplantLibraryEntry.IsOrContainsEntryWithCondition(e => !e.SelectedPremillAxisAsymmetric.isNaN_Or_Infinity && !e.SelectedPremillAxisAsymmetric.isZeroVector)) return false; }
            if (DentalData.Config.ApplicationSettings.NestingSupportPremillAbutmentsOnlyIfImplantLibraryHasInterfaceFileName)
            { if (!SelectedImplantLibraryEntry.IsOrContainsEntryWithRequiredParts(ToothPartType.JuntionGeometry1)) return false; }
            if (mdesc != null)
            {
                // When the machine needs a known premill height, that height can come either from
                // the implant library or from at least one blank in the material block library
                // that carries a height.
                if (mdesc.IsPremillAbutmentSupportInThisMachineOrAnyOfItsHoldersOnlyPossibleWithKnownPremillHeight ?? false)
                {
                    if (!SelectedImplantLibraryEntry.IsOrContainsEntryWithCondition(e => !double.IsNaN(e.SelectedPremillHeight)))
                    {
                        if (!MaterialBlockLibraryHasAnyPremillBlanksWithSelectedPremillHeight) return false;
                    }
                }
            }
            return true;
        }




        /// <summary>
        /// Replaces the nesting's material block with a premill blank matching rec's implant,
        /// places rec on it, and returns true only when rec ends up as the single reconstruction.
        /// Conditions that IsPremillAbutmentLibrarySupported should have rejected cause exceptions
        /// here. Other failures, such as a config that cannot be resolved, a user cancel, a blank
        /// that fails to load or a failed placement, return false.
        /// </summary>
        public static bool CreateNestingForPremillAbutment(Nesting nesting, Reconstruction rec, MaterialBlockSlot preferredMachineSlot)
        {
            if (!DentalData.Config.ApplicationSettings.NestingSupportPremillAbutments) { return false; }
            var mdesc = nesting.CurrentMachineDescriptor;
            if ((mdesc == null) || !mdesc.IsPremillAbutmentSupportInThisMachineOrAnyOfItsHolders) { return false; }
            if (nesting == null) throw new NullReferenceException(nameof(nesting));
            if (rec == null) throw new NullReferenceException(nameof(rec));
            if (rec.Nesting != nesting) throw new Exception("nesting mismatch");
            // Both guards stay active for the whole build and are released by using-disposal, even
            // when an exception is thrown.
            using (new Nesting.LoadingMaterialBlockUpdateVisualsLock(nesting))
            using (new Nesting.DisableCollisionDetectionAcquiration(nesting))
            {
                // The slot history lets the new blank's default slot follow earlier choices. The
                // slot to use (the preferred slot, else the current block's slot) is appended
                // unless it is already the last entry. Example: [S1,S2] plus S2 stays the same;
                // [S1,S2] plus S3 becomes [S1,S2,S3].
                List<MaterialBlockSlot> materialBlockSlotIDHistory = null;
                if (nesting.MaterialBlock != null) materialBlockSlotIDHistory = nesting.MaterialBlock.MaterialBlockSlotIDHistory;
                var mbSlotForPremill = preferredMachineSlot ?? nesting.MaterialBlock?.MaterialBlockSlot;
                if (mbSlotForPremill != null)
                {
                    if (materialBlockSlotIDHistory == null) materialBlockSlotIDHistory = new List<MaterialBlockSlot>();
                    if (materialBlockSlotIDHistory.Count == 0 || materialBlockSlotIDHistory[materialBlockSlotIDHistory.Count - 1] != mbSlotForPremill) materialBlockSlotIDHistory.Add(mbSlotForPremill);
                }
                // The old block is removed before any of the later checks, so an early false
                // return from this point on leaves the nesting without a material block.
                rec.DeleteVisualizersAndUIElements();
                nesting.RemoveMaterialBlock();
                Matrix4 ImplantMatrix = Matrix4.Zero;
                string impliantDescriptorFileHashSHA = null;
                string implantDescriptor = ImplantDescriptorFromObject(rec, ref ImplantMatrix, ref impliantDescriptorFileHashSHA);
                if (string.IsNullOrEmpty(implantDescriptor)) { throw new Exception(nameof(CreateNestingForPremillAbutment) + " was called on part where IsPremillAbutmentLibrarySupported returns false (e.g. ImplantDescriptorFromObject is empty)"); }
                ImplantConfig SelectedImplantConfig = FindImplantConfigByCAMDescriptor(implantDescriptor, mdesc);
                if (SelectedImplantConfig == null) { return false; }
                // The matrix check repeats the validity rule of ImplantDescriptorFromObject: a
                // zero or non-finite world implant matrix means no usable subobject was found.
                if (SelectedImplantConfig == null || ImplantMatrix.isNaN_Or_Infinity || ImplantMatrix.isZero) { throw new Exception(nameof(CreateNestingForPremillAbutment) + " was called on part where IsPremillAbutmentLibrarySupported returns false"); }
                string fullInterfaceFileName = null;
                fullInterfaceFileName = ImplantConfigSelectedInterfaceFileNameFullPath(SelectedImplantConfig);
                if (DentalData.Config.ApplicationSettings.NestingSupportPremillAbutmentsOnlyIfImplantLibraryHasInterfaceFileName ||
                    DentalData.Config.ApplicationSettings.NestingSupportPremillAbutmentsOnlyUseImplantLibraryInterfaceFileName)
                {
                    if (string.IsNullOrEmpty(fullInterfaceFileName)) { throw new Exception(nameof(CreateNestingForPremillAbutment) + " was called on part where IsPremillAbutmentLibrarySupported returns false ( fullInterfaceFileName == null)"); }
                }
                // Unlike the support check, this call passes the preferred slot and the slot
                // history to the provider.
                var mdescForImplant = Nesting.MaterialBlockTypeProvider.CreatePremillAbutmentMaterialDescriptorInstanceForImplantDescriptor(mdesc, implantDescriptor, SelectedImplantConfig.SelectedIsWithInterface, preferredMachineSlot, materialBlockSlotIDHistory);
                if (mdescForImplant == null) { throw new Exception("MaterialBlockTypeProvider.CreatePremillAbutmentMaterialDescriptorInstanceForImplantDescriptor failed"); }
                // Marks cases where a premill blank file is mandatory and the library interface
                // file may not be used as a fallback. That applies when there is no interface
                // file, or when the entry is "with interface" and the override flag, which
                // defaults to that same value, is true.
                bool isPremillAbutmentToCreate = string.IsNullOrEmpty(fullInterfaceFileName);
                if (SelectedImplantConfig.SelectedIsWithInterface && (mdescForImplant.IsPremillAbutmentToOverrideImplantLibraries ?? SelectedImplantConfig.SelectedIsWithInterface))
                {
                    isPremillAbutmentToCreate = true;
                }
                bool IsPremillBlankPremill = false;
                string fileNameIncludingPath = null;
                // Chooses the blank geometry. The library interface file is used when the
                // descriptor has no blank file or a setting forces it. Otherwise the descriptor's
                // blank file is resolved, and on success IsPremillBlankPremill is set. If
                // resolving fails, the interface file is used only when both fallback settings are
                // on and no premill blank is mandatory.
                if (string.IsNullOrEmpty(mdescForImplant.MaterialBlockFile) || DentalData.Config.ApplicationSettings.NestingSupportPremillAbutmentsOnlyUseImplantLibraryInterfaceFileName)
                {
                    if (!DentalData.Config.ApplicationSettings.NestingSupportPremillAbutmentsAllowUseImplantLibraryInterfaceFileName)
                    { throw new Exception(nameof(CreateNestingForPremillAbutment) + " was called on part where IsPremillAbutmentLibrarySupported returns false ( mdesc.MaterialBlockFile == null and NestingSupportPremillAbutmentsAllowUseImplantLibraryInterfaceFileName = false )"); }
                    if (string.IsNullOrEmpty(fullInterfaceFileName)) { throw new Exception(nameof(CreateNestingForPremillAbutment) + " was called on part where IsPremillAbutmentLibrarySupported returns false ( fullInterfaceFileName == null and mdesc.MaterialBlockFile == null)"); }
                    fileNameIncludingPath = fullInterfaceFileName;
                }
                else
                {
                    // mdesc.MaterialBlockFile = blank in Machine Descriptor
                    string dummyConfigurationPath = mdescForImplant.MaterialBlockFile;
                    var hasValidFile = MaterialBlockTypeProvider.ResolveFullConfigurationPathOfFile(ref dummyConfigurationPath, mdesc, mdescForImplant);
                    if (hasValidFile)
                    { fileNameIncludingPath = dummyConfigurationPath; IsPremillBlankPremill = true; }
                    else { if (!(DentalData.Config.ApplicationSettings.NestingSupportPremillAbutmentsFallBackToImplantLibraryInterfaceFileName && DentalData.Config.ApplicationSettings.NestingSupportPremillAbutmentsAllowUseImplantLibraryInterfaceFileName) || isPremillAbutmentToCreate)
                        { throw new Exception(nameof(CreateNestingForPremillAbutment) + " was called on part where MaterialBlockFile from implant library is missing, path = " + dummyConfigurationPath); }
                      fileNameIncludingPath = fullInterfaceFileName; }
                }
                // Runs only when both a support filename and a subobject hash exist. A load error
                // counts as a mismatch. On a mismatch the user can cancel, which returns false
                // after the old block has already been removed.
                if (!string.IsNullOrEmpty(SelectedImplantConfig.SelectedSupportFilename) && !string.IsNullOrEmpty(impliantDescriptorFileHashSHA))
                {
                    bool equalHashInSupportFile = false;
                    try
                    {
                        using (var toothPart = SelectedImplantConfig.LoadImplantPart(nesting.Scene,ToothPartType.AbutmentSupport))
                        {
                            if (string.Equals(toothPart.HashFromFileOnLoad, impliantDescriptorFileHashSHA, StringComparison.InvariantCultureIgnoreCase))
                            { equalHashInSupportFile = true; }
                        }
                    }
                    catch (Exception) { }
                    if (!equalHashInSupportFile)
                    {
                        var res = ExoMessageBox.Show(ConfigBase.Translation.StringFormat("Nesting.ImplantLibraryAbutmentSupportHashMismatch", SelectedImplantConfig.DisplayInformationDescriptorForSelected), ConfigBase.Translation["Nesting"], System.Windows.MessageBoxButton.OKCancel);
                        if (res == System.Windows.MessageBoxResult.Cancel) { return false; }
                    }
                }
                DentalBaseDotNet.ViewerObject tempStlAbutment = null;
                // A load failure is reported and ends the method with false instead of throwing.
                try { tempStlAbutment = new DentalBaseDotNet.ViewerObject(nesting.Scene, fileNameIncludingPath, true, true); }
                catch (Exception ex) { ErrorReporting.HandleException(new Exception("Error loading blank:" + fileNameIncludingPath, ex)); return false; }
                using (tempStlAbutment)
                {
                    var stlAbutment = tempStlAbutment;
                    tempStlAbutment.SetSurfaceLabelToMesh(DentalBaseDotNet.SurfaceType.PremillAbutment);
                    tempStlAbutment.FileName = null;

                    // Builds the rotation that carries the implant frame (occlusal axis plus a
                    // horizontal reference axis) onto the machine's premill frame. It then appends
                    // the slot transform, an optional height shift and the machine offset.
                    var premillAbutmentMatrixInWorld = Matrix4.Identity;
                    MaterialBlockSlot premillAbutmentSlotNowUsed = null;
                    {
                        // The implant's occlusal axis is required and is normalised so it can act
                        // as a unit basis vector.
                        Vec3 axisVertical = SelectedImplantConfig.SelectedAxisOcclusal;
                        if (axisVertical.isZeroVector || axisVertical.isNaN_Or_Infinity) { throw new Exception("ifc.SelectedAxisOcclusal is invalid for ImplantDescriptor" + string.Concat("=", implantDescriptor)); }
                        axisVertical.Normalize();
                        // Horizontal axis priority: premill asymmetric axis, then asymmetric axis,
                        // then a basis vector of the plane normal to the vertical axis.
                        Vec3 axisHorizontal = SelectedImplantConfig.SelectedPremillAxisAsymmetric;
                        if (axisHorizontal.isNaN_Or_Infinity || axisHorizontal.isZeroVector)
                        {
                            axisHorizontal = SelectedImplantConfig.SelectedAxisAsymmetric;
                        }
                        if (axisHorizontal.isNaN_Or_Infinity || axisHorizontal.isZeroVector)
                        {
                            var cplane = new CPlane(axisVertical, 0.0);
                            axisHorizontal = cplane.BasisVector0;
                        }
                        {
                            // Projecting onto the plane normal to the vertical axis removes any
                            // vertical component, so the two axes used for the frame are
                            // perpendicular.
                            var cplane = new CPlane(axisVertical, 0.0);
                            var vecProj = cplane.projectVector(axisHorizontal);
                            axisHorizontal = vecProj.GetNormalized();
                        }
                        if (axisHorizontal.isZeroVector) { throw new Exception("ifc.SelectedPremillAxisAsymmetric is invalid for ImplantDescriptor" + string.Concat("=", implantDescriptor)); }


                        // Each machine value is looked up first on the implant-specific blank
                        // descriptor, then on the machine descriptor, then falls back to a
                        // default: Z for vertical, zero for horizontal and offset.
                        var pabMachineAxisVertical = mdescForImplant.PremillAbutment_AxisOcclusal ?? mdesc.PremillAbutment_AxisOcclusal ?? Vec3.AxisZ;
                        var pabMachineAxisHorizontal = mdescForImplant.PremillAbutment_AxisAsymmetric ?? mdesc.PremillAbutment_AxisAsymmetric ?? Vec3.Zero;
                        var premillAbutmentTypeMachine = mdescForImplant.PremillAbutmentType ?? mdesc.PremillAbutmentType;
                        var pabMachineOffset = mdescForImplant.PremillAbutment_Offset ?? mdesc.PremillAbutment_Offset ?? Vec3.Zero;
                        if (pabMachineAxisVertical.isNaN_Or_Infinity || pabMachineAxisVertical.isZeroVector) { throw new Exception(nameof(MachineDescriptor.PremillAbutment_AxisOcclusal) + " not defined in Machine descriptor"); }
                        // A missing machine horizontal axis falls back to BasisVector1 of the
                        // plane; the implant side above uses BasisVector0. A given axis is
                        // projected into the plane and normalised, like the implant axis.
                        if (pabMachineAxisHorizontal.isNaN_Or_Infinity || pabMachineAxisHorizontal.isZeroVector)
                        {
                            var cplane = new CPlane(pabMachineAxisVertical, 0.0);
                            pabMachineAxisHorizontal = cplane.BasisVector1;
                        }
                        else
                        {
                            var cplane = new CPlane(pabMachineAxisVertical, 0.0);
                            var vecProj = cplane.projectVector(pabMachineAxisHorizontal);
                            pabMachineAxisHorizontal = vecProj.GetNormalized();
                        }
                        if (pabMachineAxisHorizontal.isNaN_Or_Infinity || pabMachineAxisHorizontal.isZeroVector) { throw new Exception(nameof(MachineDescriptor.PremillAbutment_AxisAsymmetric) + " not defined in Machine descriptor"); }
                        if (premillAbutmentTypeMachine == 0)
                        {
                            throw new Exception(nameof(MachineDescriptor.PremillAbutmentType) + " not defined in Machine descriptor");
                        }
                        bool pabIsAlreadyInMachineCoordinateSystemWhenPremillBlank = false;
                        // A negative premill type flips the machine vertical axis in the frame
                        // below, and also flips the direction of the height shift.
                        double premillAbutmentDirectionModifier = premillAbutmentTypeMachine < 0 ? -1 : 1;
                        if (IsPremillBlankPremill)
                        {
                            // A blank already in machine coordinates makes the slot matrix
                            // calculation receive false as its third argument instead of true.
                            if (mdescForImplant.PremillBlankIsAlreadyInMachineCoordinateSystem)
                                pabIsAlreadyInMachineCoordinateSystemWhenPremillBlank = true;
                        }

                        // The first factor leaves the implant's own frame and the second enters
                        // the machine frame, so the two implant axes map onto the machine axes.
                        // Example: identical axes and a positive type give a rotation equal to the
                        // identity.
                        premillAbutmentMatrixInWorld =
                            Matrix4.TransformationFromCoordinateSystem(axisHorizontal, Vec3.Zero, axisVertical) *
                            Matrix4.TransformationToCoordinateSystem(pabMachineAxisHorizontal.GetNormalized(), Vec3.Zero, pabMachineAxisVertical.GetNormalized() * premillAbutmentDirectionModifier);


                        // The rotation part must keep a determinant of 1 within 0.001, which rules
                        // out scaling or mirroring from non-unit or mismatched axes.
                        System.Diagnostics.Trace.Assert(Math.Abs(premillAbutmentMatrixInWorld.Det3 - 1.0) < 0.001);
                        // The slot is chosen from the history. Its transform is appended only when
                        // it is finite and non-zero, so with no slot or an invalid slot matrix the
                        // blank stays at the origin-based frame.
                        premillAbutmentSlotNowUsed = mdescForImplant.GetDefaultSlot(materialBlockSlotIDHistory);
                        if (premillAbutmentSlotNowUsed != null)
                        {
                            var slotMat = mdescForImplant.CalculateSlotTransformationMatrix(premillAbutmentSlotNowUsed, false, !pabIsAlreadyInMachineCoordinateSystemWhenPremillBlank);
                            if (!slotMat.isNaN_Or_Infinity && !slotMat.isZero)
                            {
                                premillAbutmentMatrixInWorld = premillAbutmentMatrixInWorld * slotMat;
                            }
                        }
                        // The implant axes are carried into the transformed frame so the height
                        // shift below runs along the placed vertical axis.
                        axisVertical = premillAbutmentMatrixInWorld.MultDirMatrix(axisVertical).GetNormalized();
                        axisHorizontal = premillAbutmentMatrixInWorld.MultDirMatrix(axisHorizontal).GetNormalized();
                        // Only type exactly -1 applies a height shift, although every negative
                        // type flips direction. With a library interface file, the implant
                        // config's height comes first; with a blank file, the descriptor's blank
                        // height comes first. Example: height 5, vertical (0,0,1) and modifier -1
                        // append a translation of (0,0,-5).
                        if (premillAbutmentTypeMachine == -1)
                        {
                            double premillHeight = double.NaN;
                            if (!IsPremillBlankPremill)
                            {
                                if (double.IsNaN(premillHeight)) premillHeight = SelectedImplantConfig.SelectedPremillHeight;
                                if (double.IsNaN(premillHeight)) premillHeight = mdescForImplant.PremillAbutmentBlankHeight ?? double.NaN;
                            }
                            else
                            {
                                if (double.IsNaN(premillHeight)) premillHeight = mdescForImplant.PremillAbutmentBlankHeight ?? double.NaN;
                                if (double.IsNaN(premillHeight)) premillHeight = SelectedImplantConfig.SelectedPremillHeight;
                            }
                            if (!double.IsNaN(premillHeight) && premillHeight != 0.0)
                            {
                                premillAbutmentMatrixInWorld = premillAbutmentMatrixInWorld * Matrix4.Translation(axisVertical * premillHeight * premillAbutmentDirectionModifier);
                            }
                        }
                        // A finite machine offset is always appended; the zero default adds
                        // nothing.
                        if (!pabMachineOffset.isNaN_Or_Infinity)
                        {
                            premillAbutmentMatrixInWorld = premillAbutmentMatrixInWorld * Matrix4.Translation(pabMachineOffset);
                        }
                        // The matrix is applied only when it is a non-identity, finite, non-zero
                        // transform.
                        if (!premillAbutmentMatrixInWorld.isAlmostEqual(Matrix4.Identity) && !premillAbutmentMatrixInWorld.isNaN_Or_Infinity && !premillAbutmentMatrixInWorld.isZero)
                        {
                            stlAbutment.MatrixToWorld = stlAbutment.MatrixToWorld * premillAbutmentMatrixInWorld;
                        }
                        stlAbutment.ApplyTransformationToMesh();
                    }
                    // Records the final world matrix of the blank under this mesh-data key,
                    // together with display and CAM descriptor strings, on the blank geometry.
                    stlAbutment.SetMeshData_Matrix4("SubObject_PremillAbutmentMaterialBlockMatrix", premillAbutmentMatrixInWorld);
                    // The display information falls back to the CAM descriptor when the
                    // keyword-free display string is blank.
                    if (!string.IsNullOrWhiteSpace(SelectedImplantConfig.DisplayInformationDescriptorForSelectedWithoutKeywords))
                    {
                        stlAbutment.SetMeshData_String("SubObject_PremillAbutmentImplantLibraryDisplayInformation",
                            SelectedImplantConfig.DisplayInformationDescriptorForSelectedWithoutKeywords);
                    }
                    else
                    {
                        stlAbutment.SetMeshData_String("SubObject_PremillAbutmentImplantLibraryDisplayInformation",
                            SelectedImplantConfig.CAMDescriptorForSelected);
                    }
                    stlAbutment.SetMeshData_String("SubObject_PremillAbutmentImplantLibraryCAMDescriptor", SelectedImplantConfig.CAMDescriptorForSelected);
                    var materialBlockPremillAbutment = new MaterialBlock(nesting, stlAbutment, true, true, false, null) { MaterialDescriptor = mdescForImplant.MaterialDescriptor };
                    // The block ID starts with the configured prefix. With display information,
                    // that text is converted from Unicode to the system default code page and made
                    // filename-safe using '-'. Otherwise the interface or support file's path
                    // relative to the library is used, or the CAM descriptor when there is no
                    // file.
                    string MaterialBlockIDToUse = DentalData.Config.ApplicationSettings.NestingPremillAbutmentPrefix;
                    if (premillAbutmentSlotNowUsed == null)
                    {
                        materialBlockPremillAbutment.MaterialBlockSlotID = null;
                    }
                    else
                    {
                        materialBlockPremillAbutment.MaterialBlockSlotID = premillAbutmentSlotNowUsed.ID;
                    }
                    if (!string.IsNullOrEmpty(SelectedImplantConfig.DisplayInformationDescriptorForSelectedWithoutKeywords))
                    {
                        // The Unicode-to-Default round trip replaces characters that the default
                        // code page cannot represent before MakeValidFileName runs.
                        MaterialBlockIDToUse = MaterialBlockIDToUse + FileUtil.MakeValidFileName(System.Text.Encoding.Default.GetString(System.Text.Encoding.Convert(System.Text.Encoding.Unicode, System.Text.Encoding.Default, System.Text.Encoding.Unicode.GetBytes(SelectedImplantConfig.DisplayInformationDescriptorForSelectedWithoutKeywords))), '-');
                    }
                    else
                    {
                        string fileName = fullInterfaceFileName;
                        if (string.IsNullOrEmpty(fileName)) { fileName = SelectedImplantConfig.SelectedSupportFilename; }
                        if (string.IsNullOrEmpty(fileName))
                        {
                            // Example: CAM descriptor "lib:type:sub" gives prefix +
                            // "_lib_type_sub".
                            MaterialBlockIDToUse = MaterialBlockIDToUse + "_" + SelectedImplantConfig.CAMDescriptorForSelected.Replace(":", "_");
                        }
                        else
                        {
                            // Example: the relative path "implant\vendor\set\part.stl" becomes
                            // "vendor\set\part" and then prefix + "_vendor_set_part". An exception
                            // inside this block leaves the ID as the prefix alone, while a failed
                            // relative conversion throws.
                            if (DentalData.Config.ApplicationSettings.LibDir_MakePathRelativeTo(ref fileName))
                            {
                                if (fileName.StartsWith("implant\\")) { fileName = fileName.Substring("implant\\".Length); }
                                try
                                {
                                    fileName = System.IO.Path.GetDirectoryName(fileName) + "\\" + System.IO.Path.GetFileNameWithoutExtension(fileName);
                                    MaterialBlockIDToUse = MaterialBlockIDToUse + "_" + Nesting.GetNormalizedPath(fileName).Replace("\\", "_");
                                }
                                catch (Exception) { }
                            }
                            else { throw new Exception("LibDir_MakePathRelativeTo failed"); }
                        }
                    }
                    // If the ID had to be trimmed and the setting allows it, the untrimmed ID is
                    // kept as the display name while the trimmed one becomes the actual ID.
                    var MaterialBlockIDToUseTrimmed = TrimPremillAbutmentFileNameString(MaterialBlockIDToUse, DentalData.Config.ApplicationSettings.NestingSupportPremillAbutmentsMaxMaterialBlockIDLength);
                    if (MaterialBlockIDToUse != MaterialBlockIDToUseTrimmed) 
                    {
                        if (DentalData.Config.ApplicationSettings.NestingSupportPremillAbutmentsMaxMaterialBlockIDStoreAsDisplayName)
                        { materialBlockPremillAbutment.MaterialBlockIDForDisplay = MaterialBlockIDToUse; }
                        MaterialBlockIDToUse = MaterialBlockIDToUseTrimmed; 
                    }
                    materialBlockPremillAbutment.MaterialBlockID = MaterialBlockIDToUse;
                    // Assigns the block's file name and adds an index when the name is a
                    // duplicate. Any failure is rethrown with context, and path-length errors get
                    // their own message.
                    try { MaterialBlockLibrary.ApplyWriteNestingDefaultFileNameWithIndexInDuplicateCases(materialBlockPremillAbutment, true, DateTime.Now); }
                    catch(System.IO.PathTooLongException pathLong) 
                    { throw new Exception("CreateNestingForPremillAbutment failed because of PathTooLongException for FileName: " + materialBlockPremillAbutment.FileName, pathLong); }
                    catch(Exception exWrite) 
                    { throw new Exception("CreateNestingForPremillAbutment failed because ApplyWriteNestingDefaultFileNameWithIndexInDuplicateCases failed", exWrite); }
                    // When no descriptor instance is found, the problem is reported and a
                    // temporary multi-preform descriptor with preform placement enabled is
                    // registered for the block's material, so the process can continue.
                    var materialDescriptorInstance = materialBlockPremillAbutment.MaterialDescriptorInstance;
                    if (materialDescriptorInstance == null)
                    {
                        ErrorReporting.HandleException(new Exception("PremillPlacement-MaterialDescriptorInstance was null "));
                        materialDescriptorInstance = new MaterialBlockTypeDescriptor() { MaterialDescriptor = materialBlockPremillAbutment.MaterialDescriptor };
                        Nesting.MaterialBlockTypeProvider.AddTemporaryDescriptor(materialDescriptorInstance);
                        materialDescriptorInstance.GeometryType = MaterialBlockGeometryType.MultiPreform;
                        materialDescriptorInstance.PreformPlacementUsed = true;
                    }
                    // Once the block is set, rec's distance markers are cleared. The stored-curves
                    // flag is reset only when rec is not marked as being in a CNC file.
                    nesting.SetMaterialBlock(materialBlockPremillAbutment);
                    rec.DeleteDistanceMarker();
                    if (rec.IsInCNCFile != true)
                    {
                        rec._DeleteDistanceMarkerIsGeneratedFromStoredCurves(false);
                    }
                    // On a placement failure, the rec is removed from the nesting only if this
                    // call added it, so an existing membership is kept.
                    bool wasAddedToNestingAlready = false;
                    if (!rec.IsAddedToNesting)
                    {
                        nesting.AddReconstruction(rec);
                    }
                    else
                    {
                        wasAddedToNestingAlready = true;
                    }
                    if (!UpdatePreformPlacementInCurrentBlock(rec))
                    {
                        if (!wasAddedToNestingAlready)
                        { nesting.RemoveReconstruction(rec); }
                        return false;
                    }
                    // Success means a block is present and rec is the nesting's only
                    // reconstruction.
                    return nesting.MaterialBlock != null && nesting.ReconstructionCount == 1 && nesting.Reconstructions[0] == rec;
                }
            }
        }


        /// <summary>
        /// Moves rec so that its world implant matrix lands on the block's premill matrix. It sets
        /// MatrixToWorld to the inverse of the current implant-in-world matrix composed with the
        /// premill matrix, then applies it to the mesh. It returns false without changes when rec
        /// is null or disposed, has no nesting or block, or when either matrix is zero or
        /// non-finite.
        /// </summary>
        public static bool UpdatePreformPlacementInCurrentBlock(Reconstruction rec)
        {
            if (rec == null || rec.IsDisposedViewerObject) return false;
            var nesting = rec.Nesting;
            if (nesting == null) return false;
            MaterialBlock mbPremillAbutment = nesting.MaterialBlock;
            if (mbPremillAbutment == null) return false;
            var premillAbutmentMatrixInWorld = mbPremillAbutment.PremillAbutmentMaterialBlockMatrix ?? Matrix4.Zero;
            if (premillAbutmentMatrixInWorld.isNaN_Or_Infinity || premillAbutmentMatrixInWorld.isZero) { return false; }
            Matrix4 implantMatrix = Matrix4.Zero;
            string impliantDescriptorFileHashSHA = null;
            string implantDescriptor = ImplantDescriptorFromObject(rec, ref implantMatrix, ref impliantDescriptorFileHashSHA);
            if (implantMatrix.isZero || implantMatrix.isNaN_Or_Infinity) { return false; }
            rec.MatrixToWorld = implantMatrix.Inverse() * premillAbutmentMatrixInWorld;
            rec.ApplyTransformationToMesh();
            // The nesting's written status is invalidated after the move, so whatever was written
            // before is marked as no longer matching.
            nesting.NestingInvalidateWrittenStatus();
            // Existing supports are updated for the new position, and those that cannot be updated
            // are removed before new supports are generated.
            foreach (var supp in rec.Supports)
            {
                if (supp.Update(false) != DentalBaseDotNet.RetVal.Success)
                { nesting.RemoveSupport(supp); }
            }
            nesting.CreateSupports(rec, false, true, null, null, null);
            rec.UpdateReconstructionAfterVisibilityChanged();
            return true;
        }


        /// <summary>
        /// Shortens an ID to maxLength. It prefers to cut at the last " - ", and otherwise at the
        /// last '_', ' ' or '-', but only if that cut position is at least max(maxLength/2, 30); if
        /// not, the hard cut is kept. A numeric suffix of up to 4 characters from the original is
        /// then re-appended with '_', and that suffix is not counted against maxLength. Null, empty
        /// or short input is returned unchanged except for trimming.
        /// </summary>
        public static string TrimPremillAbutmentFileNameString(string MaterialBlockIDToUse, int maxLength)
        {
            if (string.IsNullOrEmpty(MaterialBlockIDToUse)) { return MaterialBlockIDToUse; }
            if (MaterialBlockIDToUse.Length <= maxLength) { return MaterialBlockIDToUse.Trim(); }
            String res = MaterialBlockIDToUse.Substring(0, maxLength);
            int maxIndex = Math.Max(maxLength / 2, 30);
            int trimStartIndex = res.LastIndexOf(" - ", StringComparison.Ordinal);
            if (trimStartIndex < maxIndex)
            {
                trimStartIndex = Math.Max(Math.Max(res.LastIndexOf('_'), res.LastIndexOf(' ')), res.LastIndexOf('-'));
            }
            if (trimStartIndex >= maxIndex)
            { res = res.Substring(0, trimStartIndex); }
            res = res.Trim();
            String strNumberTail = "";
            // Grows a tail from the end of the original while it parses as an int and has at most
            // 4 characters. It stops once the tail reaches back into the part already kept.
            // Example: an ID ending "_12" yields "12", because "_12" fails to parse.
            for (int i = MaterialBlockIDToUse.Length - 1; i >= 0; i--)
            {
                var tail = MaterialBlockIDToUse.Substring(i);
                int parseResInt;
                if (tail.Length > 4 || !(int.TryParse(tail, out parseResInt))) { break; }
                strNumberTail = tail;
                if (i <= res.Length) { break; }
            }
            if (strNumberTail.Length > 0) { res = res + '_' + strNumberTail; }
            System.Diagnostics.Trace.WriteLine("Warning: Nesting PremillAbutment file name generation is trimming MaterialBlockIDToUse to " + res + " due to maxLength=" + maxLength);
            MaterialBlockIDToUse = res.Trim();
            return MaterialBlockIDToUse;
        }


        /// <summary>
        /// Clears remembered holder selections for the named machine descriptor, or for all
        /// machines when the name is null.
        /// </summary>
        public static void LastPremillAbutmentHolderSelectionForMachineClearAll(string LongDescriptorNameOrNullForAll = null)
        {
            MachineDescriptor.LastPremillAbutmentHolderSelectionForMachineClearAll(LongDescriptorNameOrNullForAll);
        }

        /// <summary>
        /// Suggests a config for an imported object. A direct descriptor lookup on any subobject
        /// returns at once. Otherwise it collects a registry-remembered mapping and library entries
        /// whose display name matches the CAM import name and which have an existing interface
        /// file. The history result wins when preferred or when the number of name matches is not
        /// exactly one; otherwise a single name match is returned, else null.
        /// </summary>
        public static ImplantConfig SuggestImplantConfigForPremillReconstructionMatching(DentalBaseDotNet.ViewerObject obj, MachineDescriptor machineDescriptor)
        {
            if (obj == null) return null;
            var sceneObject = obj;
            int cnt = sceneObject.GetMeshData_Int("SubObject_Count") ?? 0;
            ImplantConfig suggestedFromHistory = null;
            List<ImplantConfig> allMatchesFromLibraryByName = new List<ImplantConfig>();
            for (int i = 0; i < cnt; i++)
            {
                var implantDescriptor = sceneObject.GetMeshData_String("SubObject_ImplantDescriptor_" + i);
                // The CAM import descriptor, or its name when the descriptor is blank, is the
                // registry key; SetCAMImportHistoryMapping writes under the same key.
                string camDescriptor1 = sceneObject.GetMeshData_String("SubObject_CAMImportImplant_ImplantDescriptor_" + i);
                if (string.IsNullOrWhiteSpace(camDescriptor1))
                    camDescriptor1 = sceneObject.GetMeshData_String("SubObject_CAMImportImplant_ImplantDescriptorName_" + i);
                string camDescriptor = implantDescriptor;
                if (string.IsNullOrWhiteSpace(camDescriptor)) camDescriptor = camDescriptor1;
                if (!string.IsNullOrWhiteSpace(camDescriptor))
                {
                    var found = FindImplantConfigByCAMDescriptor(camDescriptor, machineDescriptor);
                    if (found != null) return found;
                    var impDispDesc = sceneObject.GetMeshData_String("SubObject_CAMImportImplant_ImplantDescriptorName_" + i);
                    if (DentalData.Config.ApplicationSettings.NestingSupportPremillAbutmentsAllowCAMImportHistoryMapping && !string.IsNullOrWhiteSpace(camDescriptor1))
                    {
                        // We have a default for this CAM descriptor
                        try
                        {
                            string strFromReg = new RegistryEditorBase(@"Software\DentalCAD\CAMMachinePropertyCache\CAMImportPremillMapping").GetString(camDescriptor1, "");
                            if (!string.IsNullOrWhiteSpace(strFromReg))
                            {
                                var found2 = FindImplantConfigByCAMDescriptor(strFromReg, machineDescriptor);
                                if (found2 != null)
                                {
                                    // The first mapping found is kept. With the prefer setting on,
                                    // it is returned immediately without checking later
                                    // subobjects.
                                    if (suggestedFromHistory == null) suggestedFromHistory = found2;
                                    if (DentalData.Config.ApplicationSettings.NestingSupportPremillAbutmentsAllowCAMImportHistoryMappingPrefer) { return found2; }
                                }
                            }
                        }
                        catch (Exception exCachWrite)
                        {
                            ErrorReporting.HandleException(new Exception("CAMMachinePropertyCache CAMImportPremillMapping write error", exCachWrite));
                        }
                    }
                    foreach (var libEntry in ImplantLibrary.EntriesWithPremills)
                    {
                        foreach (var entry in libEntry.ChildsRecursively)
                        {
                            bool match = false;
                            // Matching is a trimmed, case-insensitive comparison of display names
                            // across every nested entry of the libraries that have premills.
                            // Matches from all subobjects go into one list, so two hits anywhere
                            // prevent a unique name match.
                            if (!string.IsNullOrWhiteSpace(impDispDesc) && !string.IsNullOrWhiteSpace(entry.DisplayInformation))
                            {
                                if (string.Equals(entry.DisplayInformation.Trim(), impDispDesc.Trim(), StringComparison.OrdinalIgnoreCase))
                                { match = true; }
                            }
                            if (match)
                            {
                                var ifCfg = new ImplantConfig(); ifCfg.SetSelectedRecursive(entry);
                                if (!string.IsNullOrWhiteSpace(ImplantConfigSelectedInterfaceFileNameFullPath(ifCfg)))
                                { allMatchesFromLibraryByName.Add(ifCfg); }
                            }
                        }
                    }
                }
            }
            if (suggestedFromHistory != null)
            { if (DentalData.Config.ApplicationSettings.NestingSupportPremillAbutmentsAllowCAMImportHistoryMappingPrefer || allMatchesFromLibraryByName.Count != 1) return suggestedFromHistory; }
            if (allMatchesFromLibraryByName.Count == 1) { return allMatchesFromLibraryByName[0]; }
            return null;
        }


        /// <summary>
        /// Resolves a CAM descriptor with the library's direct lookup. If that fails and the
        /// setting allows it, the descriptor is split on ':' into library, type and subtype
        /// keywords. Any exception leads to null.
        /// </summary>
        public static ImplantConfig FindImplantConfigByCAMDescriptor(string camDescriptor, MachineDescriptor mdesc)
        {
            if (string.IsNullOrWhiteSpace(camDescriptor)) return null;
            var res = ImplantLibrary.CAMDescriptorForSelectedToImplantConfig(camDescriptor);
            if (res != null) return res;
            if (DentalData.Config.ApplicationSettings.NestingPremillAutoSelectFirstSubtypeIfMissingOrDoesntMatch)
            {
                string cpath = camDescriptor;
                try
                {
                    var segments = cpath.Split(':');
                    ImplantLibraryEntry libraryEntry = null;
                    ImplantTypeConfig type = null;
                    ImplantSubtypeConfig subtype = null;
                    if (segments.Length == 0) { libraryEntry = ImplantLibrary.GetByKeyword(cpath.Trim()); }
                    else
                    {
                        libraryEntry = ImplantLibrary.GetByKeyword(segments[0].Trim());

                        if (libraryEntry != null && segments.Length > 1)
                        {
                            type = libraryEntry.GetByKeyword(segments[1].Trim());
                            if (type != null && segments.Length > 2)
                            { subtype = type.GetByKeyword(segments[2].Trim()); }
                        }
                    }
                    if (libraryEntry == null) return null;
                    var ifCfg = new ImplantConfig()
                    {
                        SelectedLibraryEntry = libraryEntry,
                        SelectedType = type,
                        SelectedSubtype = subtype
                    };
                    // If the selection is invalid, for example when "lib:type:missing" leaves the
                    // subtype null, each subtype of the type is tried. The first subtype that is
                    // valid and supported on this machine is used. If none fits, the config is
                    // returned as it is, with the last tried subtype selected.
                    if (!ifCfg.IsSelectionValid())
                    {
                        if (type != null && !type.SubtypeConfig.IsNullOrEmpty())
                        {
                            foreach (var subt in type.SubtypeConfig)
                            {
                                ifCfg.SelectedSubtype = subt;
                                if (ifCfg.IsSelectionValid() && IsPremillAbutmentLibrarySupportedInThisImplantConfig(mdesc, subt))
                                {
                                    return ifCfg;
                                }
                            }
                        }
                    }
                    return ifCfg;
                }
                catch (Exception) { return null; }
            }
            return null;
        }


        /// <summary>
        /// Remembers the chosen config for each subobject's CAM import descriptor, or its name, so
        /// that a later suggestion for the same import can find it. The first registry write
        /// failure is reported and stops the loop.
        /// </summary>
        public static void SetCAMImportHistoryMapping(DentalBaseDotNet.ViewerObject obj, DentalData.ImplantConfig cfg)
        {
            if (!DentalData.Config.ApplicationSettings.NestingSupportPremillAbutmentsAllowCAMImportHistoryMapping) { return; }
            if (cfg == null || string.IsNullOrWhiteSpace(cfg.CAMDescriptorForSelected)) { return; }
            var sceneObject = obj;
            int cnt = sceneObject.GetMeshData_Int("SubObject_Count") ?? 0;
            for (int i = 0; i < cnt; i++)
            {
                string camDescriptor = sceneObject.GetMeshData_String("SubObject_CAMImportImplant_ImplantDescriptor_" + i);
                if (string.IsNullOrWhiteSpace(camDescriptor))
                    camDescriptor = sceneObject.GetMeshData_String("SubObject_CAMImportImplant_ImplantDescriptorName_" + i);
                if (!string.IsNullOrWhiteSpace(camDescriptor))
                {
                    try
                    {
                        new RegistryEditorBase(@"Software\DentalCAD\CAMMachinePropertyCache\CAMImportPremillMapping").SetString(camDescriptor, cfg.CAMDescriptorForSelected);
                    }
                    catch (Exception exCachWrite)
                    {
                        ErrorReporting.HandleException(new Exception("CAMMachinePropertyCache CAMImportPremillMapping write error", exCachWrite));
                        break;
                    }
                }
            }
        }

    }
}
