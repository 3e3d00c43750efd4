/*
 * Decides whether a reconstruction's implant can be milled from a premill abutment blank on the
 * current machine, and builds that nesting. It reads the implant descriptor, matrix and
 * support-file hash stored in the reconstruction's SubObject mesh data. It resolves them through
 * the implant library and the material block type provider, loads the blank mesh and computes a
 * matrix that maps the implant axes onto the machine's blank axes. The blank is then installed as
 * the nesting's material block, and the reconstruction is moved into it.
 * IsPremillAbutmentLibrarySupported mirrors most checks of CreateNestingForPremillAbutment, which
 * throws for several cases the check would have rejected, so callers should run the check first.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DentalNesting
{
    public class PremillAbutments
    {
        /// <summary>
        /// Scans the SubObject_Count indexed sub-objects of obj for one implant descriptor. Every
        /// non-empty descriptor must equal the last accepted one, or the method returns null. A
        /// sub-object whose file matrix is zero or NaN/infinite is skipped and never becomes the
        /// accepted descriptor. The last accepted sub-object supplies the hash and the file matrix.
        /// On a null obj the ref arguments are left untouched. When no sub-object is accepted, the
        /// result is null and out_ImplantMatrix is MatrixToWorld times Matrix4.Zero.
        /// </summary>
        private static string ImplantDescriptorFromObject(ViewerObject obj, ref Matrix4 out_ImplantMatrix, ref string out_AbutmentSupportFileHashSHA)
        {
            if (obj == null)
                return null;
            // A missing count entry yields 0, so the loop is skipped and the method returns null.
            int numberOfAbutmentSupport = obj.GetMeshData_Int("SubObject_Count") ?? 0;
            string implantDescriptor = null;
            var matrixFromFile = Matrix4.Zero;
            for (int i = 0; i < numberOfAbutmentSupport; i++)
            {
                var it = obj.GetMeshData_String("SubObject_ImplantDescriptor_" + i);
                if (!string.IsNullOrEmpty(it))
                {
                    // Two sub-objects naming different implants make the object ambiguous, so no
                    // descriptor is reported at all.
                    if (!string.IsNullOrEmpty(implantDescriptor) && !string.Equals(implantDescriptor, it))
                    {
                        return null;
                    }

                    var tmp = obj.GetMeshData_Matrix4("SubObject_ImplantMatrixFromFile_" + i) ?? Matrix4.Zero;
                    if (tmp.isZero || tmp.isNaN_Or_Infinity)
                        continue;

                    out_AbutmentSupportFileHashSHA = obj.GetMeshData_String("SubObject_ImplantGeometryFileHashSHA_" + i);
                    matrixFromFile = tmp;
                    implantDescriptor = it;
                }
            }
            // The implant frame in world space: the object's world matrix applied after the matrix
            // read from the sub-object's file data.
            out_ImplantMatrix = obj.MatrixToWorld * matrixFromFile;
            return implantDescriptor;
        }

        /// <summary>
        /// Convenience overload for callers that only need the descriptor; the matrix and hash
        /// results are discarded.
        /// </summary>
        private static string ImplantDescriptorFromObject(ViewerObject obj)
        {
            Matrix4 mat = Matrix4.Zero;
            string hash = null;
            return ImplantDescriptorFromObject(obj, ref mat, ref hash);
        }

        /// <summary>
        /// Same check as the overload below, for callers that do not need the error reason.
        /// </summary>
        public static bool IsPremillAbutmentLibrarySupported(Nesting nesting, Reconstruction rec)
        {
            string errorReason = null;
            return IsPremillAbutmentLibrarySupported(nesting, rec, ref errorReason);
        }

        /// <summary>
        /// Runs the premill preconditions in a fixed order and stops at the first that fails. Each
        /// failure leaves a fixed key such as ErrorNoInterfaceFileName in errorReason and returns
        /// false; on success errorReason keeps its incoming value, or "" if it was null. The
        /// settings check runs before the argument checks, so a disabled feature returns false even
        /// for null arguments.
        /// </summary>
        public static bool IsPremillAbutmentLibrarySupported(Nesting nesting, Reconstruction rec, ref string errorReason)
        {
            errorReason = errorReason??"";
            if (!Config.ApplicationSettings.NestingSupportPremillAbutments)
            {
                errorReason = "ErrorNestingSupportPremillAbutmentsDisabled";
                return false;
            }

            if (nesting == null)
                throw new NullReferenceException("nesting");
            if (rec == null)
                throw new NullReferenceException("rec");
            if (rec.Nesting != nesting)
                throw new Exception("nesting mismatch");

            MachineDescriptor machine = nesting.CurrentMachineDescriptor;
            if (machine == null)
            {
                errorReason = "ErrorNestingMachineNotSelected";
                return false;
            }
            if (!machine.IsPremillAbutmentSupportInThisMachineOrAnyOfItsHolders)
            {
                errorReason = "ErrorIsPremillAbutmentSupportInThisMachineOrAnyOfItsHolders";
                return false;
            }

            ImplantConfig ifc = null;
            var desc = ImplantDescriptorFromObject(rec);
            if (string.IsNullOrEmpty(desc))
            {
                errorReason = "ErrorNoImplantDescriptorFromObject";
                return false;
            }

            ifc = ImplantLibrary.CAMDescriptorForSelectedToImplantConfig(desc);
            if (ifc == null)
            {
                errorReason = "ErrorNoCAMDescriptorForSelectedToImplantConfig";
                return false;
            }

            // Null when the library entry has no interface file name or the file does not exist on
            // disk; see ImplantConfigSelectedInterfaceFileNameFullPath.
            var fullInterfaceFileName = ImplantConfigSelectedInterfaceFileNameFullPath(ifc);

            if (Config.ApplicationSettings.NestingSupportPremillAbutmentsOnlyIfImplantLibraryHasInterfaceFileName
                || Config.ApplicationSettings.NestingSupportPremillAbutmentsOnlyUseImplantLibraryInterfaceFileName)
            { 
                if (fullInterfaceFileName == null)
                {
                    errorReason = "ErrorNoInterfaceFileName";
                    return false;
                }
            }

            if (!IsPremillAbutmentLibrarySupportedInThisImplantConfig(machine, ifc.SelectedSubTypeOrTypeOrLibraryEntry))
            {
                errorReason = "ErrorIsPremillAbutmentLibrarySupportedInThisImplantConfig";
                return false;
            }

            var mdesc = Nesting.MaterialBlockTypeProvider.CreatePremillAbutmentMaterialDescriptorInstanceForImplantDescriptor(machine, desc, ifc.SelectedIsWithInterface);
            if (mdesc == null)
            {
                errorReason = "ErrorCreatePremillAbutmentMaterialDescriptorInstanceForImplantDescriptor";
                return false;
            }

            // The material descriptor's type overrides the machine's. Zero means no premill type
            // is defined, and the sign matters later: negative flips the occlusal axis in
            // CreateNestingForPremillAbutment.
            int premillAbutmentType = mdesc.PremillAbutmentType ?? machine.PremillAbutmentType;
            if (premillAbutmentType == 0)
            {
                errorReason = "ErrorPremillAbutmentTypeIsZero";
                return false;
            }
            // A negative type with no premill height from the implant library needs a blank height
            // from the material descriptor. Otherwise CreateNestingForPremillAbutment would have
            // no height to translate by.
            if (premillAbutmentType < 0 && double.IsNaN(ifc.SelectedPremillHeight))
            {
                if (double.IsNaN(mdesc.PremillAbutmentBlankHeight ?? double.NaN))
                {
                    errorReason = "ErrorPremillAbutmentTypeRequiredPremillAbutmentBlankHeightButMissing";
                    return false;
                }
            }

            // Without a blank file of its own, the blank geometry can only come from the library's
            // interface file, and only when the settings allow that.
            if (string.IsNullOrEmpty(mdesc.MaterialBlockFile))
            {
                if (string.IsNullOrEmpty(fullInterfaceFileName) || !Config.ApplicationSettings.NestingSupportPremillAbutmentsAllowUseImplantLibraryInterfaceFileName)
                {
                    errorReason = "ErrorPremillAbutmentNoBlankFileFound";
                    return false;
                }
                // IsPremillAbutmentToOverrideImplantLibraries wins when set; when it is null, the
                // library's SelectedIsWithInterface decides. A true result rejects the
                // interface-file fallback.
                if (mdesc.IsPremillAbutmentToOverrideImplantLibraries ?? ifc.SelectedIsWithInterface)
                { 
                    errorReason = "ErrorIsSelectedIsWithInterface";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds the full interface path as the library entry's directory plus "\\" plus the
        /// selected file name. The result is null when the name is empty, the file does not exist,
        /// or anything throws while building it, for example a null SelectedLibraryEntry.
        /// </summary>
        private static string ImplantConfigSelectedInterfaceFileNameFullPath(ImplantConfig ifc)
        {
            if (ifc == null)
                return null;
            var fullInterfaceFileName = ifc.SelectedInterfaceFilename;
            try 
            { 

                if (!string.IsNullOrEmpty(fullInterfaceFileName))
                {
                    fullInterfaceFileName = ifc.SelectedLibraryEntry.FullDirectoryName + "\\" + fullInterfaceFileName;
                    if (!System.IO.File.Exists(fullInterfaceFileName))
                    {
                        fullInterfaceFileName = null; //not found
                    }
                }
                else
                {
                    fullInterfaceFileName = null; //no name or not known
                }
            }
            catch (Exception) 
            {
                fullInterfaceFileName = null;
            }
            return fullInterfaceFileName;
        }

        /// <summary>
        /// Lazily computed cache for the property below; null until first computed.
        /// </summary>
        static bool? _MaterialBlockLibraryHasAnyPremillBlanksWithSelectedPremillHeight;
        /// <summary>
        /// True if any premill blank known to the material block type provider has a non-NaN blank
        /// height. The setting check comes before the cache, so while that setting is on the result
        /// is false without computing anything. Once computed, the value is reused; nothing in this
        /// class clears it.
        /// </summary>
        static bool MaterialBlockLibraryHasAnyPremillBlanksWithSelectedPremillHeight
        {
            get
            {
                if (Config.ApplicationSettings.NestingSupportPremillAbutmentsOppositTypeOnlyIfPremillHeightComesFromInplantLibrary)
                {
                    return false;
                }

                if (!_MaterialBlockLibraryHasAnyPremillBlanksWithSelectedPremillHeight.HasValue)
                {
                    _MaterialBlockLibraryHasAnyPremillBlanksWithSelectedPremillHeight = Nesting.MaterialBlockTypeProvider.PremillAbutmentMaterialBlanks.Any(p => !double.IsNaN(p.PremillAbutmentBlankHeight ?? double.NaN));
                }
                return _MaterialBlockLibraryHasAnyPremillBlanksWithSelectedPremillHeight.Value;
            }
        }

        /// <summary>
        /// Checks a library entry against the machine and the settings-gated requirements; each
        /// active requirement must be met by the entry or by an entry it contains. Unlike
        /// IsPremillAbutmentLibrarySupported, it needs no reconstruction, so it can judge a library
        /// entry on its own.
        /// </summary>
        public static bool IsPremillAbutmentLibrarySupportedInThisImplantConfig(MachineDescriptor machineDescriptor, IImplantLibraryEntry SelectedImplantLibraryEntry)
        {
            var machine = machineDescriptor;
            if (machine == null || !machine.IsPremillAbutmentSupportInThisMachineOrAnyOfItsHolders)
            {
                return false;
            }

            if (SelectedImplantLibraryEntry == null)
            {
                return false;
            }

            if (Config.ApplicationSettings.NestingSupportPremillAbutmentsOnlyIfImplantLibraryHasIsWithInterfaceEqualToFalse)
            {
                // must be able do create full abutment mesh so we must be looking at something that does not have an interface support
                if (!SelectedImplantLibraryEntry.IsOrContainsEntryWithCondition(e => !e.SelectedIsWithInterface))
                {
                    return false;
                }
            }

            // A usable asymmetric axis is a premill axis that is neither NaN/infinite nor zero.
            if (Config.ApplicationSettings.NestingSupportPremillAbutmentsOnlyIfImplantLibraryHasPremillAxisAsymmetric)
            {
                // must be able do determine rotation-Z based on PremillAxisAsymmetric in implant library
                if (!SelectedImplantLibraryEntry.IsOrContainsEntryWithCondition(e => !e.SelectedPremillAxisAsymmetric.isNaN_Or_Infinity && !e.SelectedPremillAxisAsymmetric.isZeroVector))
                {
                    return false;
                }
            }

            // With this setting, the entry must provide a Superstructure part.
            if (Config.ApplicationSettings.NestingSupportPremillAbutmentsOnlyIfImplantLibraryHasInterfaceFileName &&
                !SelectedImplantLibraryEntry.IsOrContainsEntryWithRequiredParts(ToothPartType.Superstructure))
            {
                return false;
            }

            // When the machine only supports known premill heights, a height must come from the
            // library entry or from at least one blank in the material block library.
            if (machine.IsPremillAbutmentSupportInThisMachineOrAnyOfItsHoldersOnlyPossibleWithKnownPremillHeight ?? false)
            {
                if (!SelectedImplantLibraryEntry.IsOrContainsEntryWithCondition(e => !double.IsNaN(e.SelectedPremillHeight))
                    && !MaterialBlockLibraryHasAnyPremillBlanksWithSelectedPremillHeight)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Replaces the nesting's material block with a premill abutment blank for rec and places
        /// rec inside it. Returns true only if the nesting ends up with a block and rec as its
        /// single reconstruction. It returns false when the feature, machine or library lookup is
        /// unavailable, when the user cancels the hash warning, or when loading or placement fails.
        /// Cases that IsPremillAbutmentLibrarySupported should have rejected throw instead. The old
        /// material block is removed before any of these exits.
        /// </summary>
        public static bool CreateNestingForPremillAbutment(Nesting nesting, Reconstruction rec)
        {
            if (!Config.ApplicationSettings.NestingSupportPremillAbutments)
                return false;
            var machine = nesting.CurrentMachineDescriptor;
            if (machine == null || !machine.IsPremillAbutmentSupportInThisMachineOrAnyOfItsHolders)
                return false;

            if (nesting == null)
                throw new NullReferenceException("nesting");
            if (rec == null)
                throw new NullReferenceException("rec");
            if (rec.Nesting != nesting)
                throw new Exception("nesting mismatch");
            // Both helpers are disposed at the end of the using block, so visual updates and
            // collision detection are suspended during the whole rebuild, including the early
            // returns.
            using (new Nesting.LoadingMaterialBlockUpdateVisualsLock(nesting))
            using (new Nesting.DisableCollisionDetectionAcquiration(nesting))
            {
                // store reference + remove material block
                List<MaterialBlockSlot> preset = null;
                if (nesting.MaterialBlock != null)
                {
                    // The previous block's slot history is kept so the new descriptor and its
                    // default slot can follow the same slot choice.
                    preset = nesting.MaterialBlock.MaterialBlockSlotIDHistory;
                }
                nesting.RemoveMaterialBlock();

                // get implant library information and related material block file path
                Matrix4 rmat = Matrix4.Zero;
                string fileHashSHA = null;
                var desc = ImplantDescriptorFromObject(rec, ref rmat, ref fileHashSHA);
                if (string.IsNullOrEmpty(desc))
                    throw new Exception("CreateNestingForPremillAbutment was called on part where IsPremillAbutmentLibrarySupported returns false (e.g. ImplantDescriptorFromObject is empty)");
                var ifc = ImplantLibrary.CAMDescriptorForSelectedToImplantConfig(desc);
                if (ifc == null)
                    return false;
                // A zero or NaN/infinite implant matrix means no sub-object had a valid file
                // matrix, so there is no frame to place the blank against.
                if (ifc == null || rmat.isNaN_Or_Infinity || rmat.isZero)
                    throw new Exception("CreateNestingForPremillAbutment was called on part where IsPremillAbutmentLibrarySupported returns false");

                var fullInterfaceFileName = ImplantConfigSelectedInterfaceFileNameFullPath(ifc);

                if (Config.ApplicationSettings.NestingSupportPremillAbutmentsOnlyIfImplantLibraryHasInterfaceFileName
                    || Config.ApplicationSettings.NestingSupportPremillAbutmentsOnlyUseImplantLibraryInterfaceFileName)
                { 
                    if (string.IsNullOrEmpty(fullInterfaceFileName))
                    { 
                        throw new Exception("CreateNestingForPremillAbutment was called on part where IsPremillAbutmentLibrarySupported returns false ( fullInterfaceFileName == null)");
                    }
                }

                // Unlike the check in IsPremillAbutmentLibrarySupported, this call passes the
                // saved slot history.
                var mdesc = Nesting.MaterialBlockTypeProvider.CreatePremillAbutmentMaterialDescriptorInstanceForImplantDescriptor(machine, desc, ifc.SelectedIsWithInterface, preset);
                if (mdesc == null)
                {
                    throw new Exception("MaterialBlockTypeProvider.CreatePremillAbutmentMaterialDescriptorInstanceForImplantDescriptor failed");
                }

                // A custom abutment is forced when there is no interface file on disk, or when the
                // library entry has an interface and the override flag (defaulting to
                // SelectedIsWithInterface) is set. In that case the interface-file fallback
                // further below is refused.
                bool forceCustomAbutment = string.IsNullOrEmpty(fullInterfaceFileName);
                if (ifc.SelectedIsWithInterface && (mdesc.IsPremillAbutmentToOverrideImplantLibraries ?? ifc.SelectedIsWithInterface))
                {
                    forceCustomAbutment = true;
                }

                bool wasFullConfigPath = false;

                string fullBlockFile = null;
                // Picks the blank geometry file. The library interface file is used when the
                // descriptor has no block file or the settings demand the library file. Otherwise
                // the descriptor's file is resolved against the machine configuration. If it
                // cannot be resolved, the interface file is used only when both fallback settings
                // allow it and no custom abutment is forced.
                if (string.IsNullOrEmpty(mdesc.MaterialBlockFile) || Config.ApplicationSettings.NestingSupportPremillAbutmentsOnlyUseImplantLibraryInterfaceFileName)
                {
                    // if material block has no filename associated OR library wants to use the interace support supplied by the implant file
                    if (!Config.ApplicationSettings.NestingSupportPremillAbutmentsAllowUseImplantLibraryInterfaceFileName)
                    {
                        throw new Exception("CreateNestingForPremillAbutment was called on part where IsPremillAbutmentLibrarySupported returns false ( mdesc.MaterialBlockFile == null and NestingSupportPremillAbutmentsAllowUseImplantLibraryInterfaceFileName = false )");
                    }
                    if (string.IsNullOrEmpty(fullInterfaceFileName))
                    {
                        throw new Exception("CreateNestingForPremillAbutment was called on part where IsPremillAbutmentLibrarySupported returns false ( fullInterfaceFileName == null and mdesc.MaterialBlockFile == null)");
                    }
                    fullBlockFile = fullInterfaceFileName;
                }
                else
                {
                    var mbFileOrConn = mdesc.MaterialBlockFile;
                    if (MaterialBlockTypeProvider.ResolveFullConfigurationPathOfFile(ref mbFileOrConn, machine, mdesc))
                    {
                        fullBlockFile = mbFileOrConn;
                        // Only blanks resolved from the configuration can count as already stored
                        // in machine coordinates, see
                        // isPremillBlankAlreadyStoredInMachineCoordinates below.
                        wasFullConfigPath = true;
                    }
                    else if (!Config.ApplicationSettings.NestingSupportPremillAbutmentsFallBackToImplantLibraryInterfaceFileName ||
                         !Config.ApplicationSettings.NestingSupportPremillAbutmentsAllowUseImplantLibraryInterfaceFileName || forceCustomAbutment)
                    {
                        throw new Exception("CreateNestingForPremillAbutment was called on part where MaterialBlockFile from implant library is missing, path = " + mbFileOrConn);
                    }
                    else
                    {
                        fullBlockFile = fullInterfaceFileName;
                    }
                }

                // Compares the hash recorded with the reconstruction's abutment support against
                // the hash of the support part the library loads now. Any failure while loading
                // counts as a mismatch. On a mismatch, the user is warned and Cancel aborts with
                // false.
                if (!string.IsNullOrEmpty(ifc.SelectedSupportFilename) && !string.IsNullOrEmpty(fileHashSHA))
                {
                    // it is the setup we expect to can check if object has same content (avoid showing up warning when using wrong otherwise (cast of relative path fails etc.)
                    bool IsSameHash = false;
                    try
                    {
                        using (var part = ifc.LoadImplantPart(nesting.Scene, DentalData.ToothPartType.AbutmentSupport))
                        {
                            if (string.Equals(part.HashFromFileOnLoad, fileHashSHA, StringComparison.InvariantCultureIgnoreCase))
                            {
                                IsSameHash = true;
                            }
                        }
                    }
                    catch (Exception) {}
                    if (!IsSameHash)
                    { 
                        if (ExoMessageBox.Show(ConfigBase.Translation.StringFormat("Nesting.ImplantLibraryAbutmentSupportHashMismatch", ifc.DisplayInformationDescriptorForSelected), ConfigBase.Translation["Nesting"], System.Windows.MessageBoxButton.OKCancel) == System.Windows.MessageBoxResult.Cancel)
                            return false;
                    }
                }

                ViewerObject VMesh = null;

                // Load source mesh into this scenes object
                try
                {
                    // A load failure is reported through ErrorReporting and ends the method with
                    // false. At this point the old material block is already removed.
                    VMesh = new ViewerObject(nesting.Scene, fullBlockFile, true, true);
                }
                catch (Exception ex)
                {
                    ErrorReporting.HandleException(new Exception("Error loading blank:" + fullBlockFile, ex), true);
                    return false;
                }

                using (VMesh)
                {
                    // cleanup basic information
                    VMesh.SetSurfaceLabelToMesh((DentalBaseDotNet.SurfaceType)DentalData.SurfaceType.AbutmentSupportRoughBaseMesh);
                    // Clearing the file name detaches the mesh from the file it was loaded from.
                    VMesh.FileName = null;

                    var matrix = Matrix4.Identity;
                    // occlusal main axis, depends on library and/or library entry
                    var SelectedAxisOcclusal = ifc.SelectedAxisOcclusal;
                    // The library's occlusal axis must be a valid nonzero vector; it is normalized
                    // so the coordinate-system matrices below get unit axes.
                    if (SelectedAxisOcclusal.isZeroVector || SelectedAxisOcclusal.isNaN_Or_Infinity)
                        throw new Exception("ifc.SelectedAxisOcclusal is invalid for ImplantDescriptor=" + desc);

                    SelectedAxisOcclusal.Normalize();

                    // asymmetric axis, depends on library and/or library entry
                    var SelectedPremillAxisAsymmetric = ifc.SelectedPremillAxisAsymmetric;
                    if (SelectedPremillAxisAsymmetric.isNaN_Or_Infinity || SelectedPremillAxisAsymmetric.isZeroVector)
                    { 
                        SelectedPremillAxisAsymmetric = ifc.SelectedAxisAsymmetric;
                    }

                    if (SelectedPremillAxisAsymmetric.isNaN_Or_Infinity || SelectedPremillAxisAsymmetric.isZeroVector)
                    {
                        CPlane pl = new CPlane(SelectedAxisOcclusal);
                        SelectedPremillAxisAsymmetric = pl.BasisVector0;
                    }

                    var imse = new CPlane(SelectedAxisOcclusal);
                    // Projecting onto the plane of the occlusal axis removes any occlusal
                    // component. This keeps the asymmetric axis perpendicular to it. An axis
                    // parallel to the occlusal axis projects to zero and is rejected below.
                    Vec3 asymAxisX = imse.projectVector(SelectedPremillAxisAsymmetric);

                    SelectedPremillAxisAsymmetric = asymAxisX.GetNormalized();

                    if (SelectedPremillAxisAsymmetric.isZeroVector)
                    {
                        throw new Exception("ifc.SelectedPremillAxisAsymmetric is invalid for ImplantDescriptor=" + desc);
                    }

                    // Machine-side axes and offset: the material descriptor's value wins, then the
                    // machine's, then the default. The occlusal default is Z; the asymmetric
                    // default is zero, which triggers the plane basis fallback below.
                    var axisOcclusal = mdesc.PremillAbutment_AxisOcclusal ?? machine.PremillAbutment_AxisOcclusal ?? Vec3.AxisZ;
                    var axisAsymmetric = mdesc.PremillAbutment_AxisAsymmetric ?? machine.PremillAbutment_AxisAsymmetric ?? Vec3.Zero;

                    var premillAbutmentType = mdesc.PremillAbutmentType ?? machine.PremillAbutmentType;
                    var offsetOfOrigin = mdesc.PremillAbutment_Offset ?? machine.PremillAbutment_Offset ?? Vec3.Zero;

                    if (axisOcclusal.isNaN_Or_Infinity || axisOcclusal.isZeroVector)
                        throw new Exception("PremillAbutment_AxisOcclusal not defined in Machine descriptor");

                    // Without a usable asymmetric axis the second basis vector of the occlusal
                    // plane is used. Otherwise the given axis is projected into that plane and
                    // normalized, as on the library side.
                    if (axisAsymmetric.isNaN_Or_Infinity || axisAsymmetric.isZeroVector)
                    {
                        CPlane pl = new CPlane(axisOcclusal);
                        axisAsymmetric = pl.BasisVector1;
                    }
                    else
                    {
                        imse = new CPlane(axisOcclusal);
                        asymAxisX = imse.projectVector(axisAsymmetric);
                        axisAsymmetric = asymAxisX.GetNormalized();
                    }

                    if (axisAsymmetric.isNaN_Or_Infinity || axisAsymmetric.isZeroVector)
                        throw new Exception("PremillAbutment_AxisAsymmetric not defined in Machine descriptor");

                    if (premillAbutmentType == 0)
                        throw new Exception("PremillAbutmentType not defined in Machine descriptor");

                    bool isPremillBlankAlreadyStoredInMachineCoordinates = false;
                    // A negative premill type flips the target occlusal axis, so the blank points
                    // the opposite way, and also sets the direction of the height translation
                    // below. For example, type -1 gives sign -1 and a height of 5 shifts the
                    // matrix by 5 along the flipped axis.
                    double signWithAxisOcclusal = premillAbutmentType < 0 ? -1 : 1;
                    if (wasFullConfigPath && mdesc.PremillBlankIsAlreadyInMachineCoordinateSystem)
                    {
                        isPremillBlankAlreadyStoredInMachineCoordinates = true;
                    }
                    // transform from coordinate system of source to part/object to target (machine = premill abutment blank, which we want in machine coordinates when exporting or .dcsn files)
                    matrix = Matrix4.TransformationFromCoordinateSystem(SelectedPremillAxisAsymmetric, Vec3.Zero, SelectedAxisOcclusal) *
                             Matrix4.TransformationToCoordinateSystem(axisAsymmetric.GetNormalized(), Vec3.Zero, axisOcclusal.GetNormalized() * signWithAxisOcclusal);

                    // Both frames use unit axes, so the combined matrix should be a proper
                    // rotation with determinant 1; a mirror or scale would fail this assertion.
                    System.Diagnostics.Trace.Assert(Math.Abs(matrix.Det3 - 1) < 0.001);
                    var psoltmp = mdesc.GetDefaultSlot(preset);

                    // transform from blank coordinate system to predrilled hole coordinate system
                    if (psoltmp != null)
                    {
                        // When the descriptor has a default slot for the saved history, its slot
                        // transformation is appended. The last argument is true unless the blank
                        // is already stored in machine coordinates. A zero or NaN/infinite slot
                        // matrix is ignored.
                        Matrix4 matTransformPreform = mdesc.CalculateSlotTransformationMatrix(psoltmp, false, isPremillBlankAlreadyStoredInMachineCoordinates == false);
                        if (!matTransformPreform.isNaN_Or_Infinity && !matTransformPreform.isZero)
                        {
                            matrix *= matTransformPreform;
                        }
                    }

                    // The library axes are carried through the full matrix so the height
                    // translation below runs along the occlusal axis as it lies after rotation and
                    // slot transform.
                    asymAxisX = matrix.MultDirMatrix(SelectedAxisOcclusal);
                    SelectedAxisOcclusal = asymAxisX.GetNormalized();
                    asymAxisX = matrix.MultDirMatrix(SelectedPremillAxisAsymmetric);
                    SelectedPremillAxisAsymmetric = asymAxisX.GetNormalized();

                    // Only type -1 gets a height shift. For blanks not resolved from the
                    // configuration, the library's premill height is tried before the blank
                    // height. For configuration-resolved blanks the blank height comes first. A
                    // NaN or zero height adds no translation.
                    if (premillAbutmentType == -1)
                    {
                        double height = double.NaN;
                        if (!wasFullConfigPath)
                        {
                            if (double.IsNaN(height))
                            {
                                height = ifc.SelectedPremillHeight;
                            }
                            if (double.IsNaN(height))
                            {
                                height = mdesc.PremillAbutmentBlankHeight ?? /*not supposed to happen due to above checks*/ double.NaN;
                            }
                        }
                        else
                        {
                            if (double.IsNaN(height))
                            {
                                height = mdesc.PremillAbutmentBlankHeight ?? double.NaN;
                            }
                            if (double.IsNaN(height))
                            {
                                height = ifc.SelectedPremillHeight;
                            }
                        }
                        if (!double.IsNaN(height) && height != 0)
                        {
                            matrix *= Matrix4.Translation(SelectedAxisOcclusal * height * signWithAxisOcclusal);
                        }
                    }

                    // The machine offset is applied last, after rotation, slot transform and
                    // height shift.
                    if (!offsetOfOrigin.isNaN_Or_Infinity)
                    {
                        matrix *= Matrix4.Translation(offsetOfOrigin);
                    }
                    // The matrix is only composed onto the mesh when it changes something and is
                    // valid. The stored SubObject matrix below is the computed matrix in every
                    // case.
                    if (!matrix.isAlmostEqual(Matrix4.Identity) && !matrix.isNaN_Or_Infinity && !matrix.isZero)
                    {
                        VMesh.MatrixToWorld *= matrix;
                    }
                    
                    VMesh.ApplyTransformationToMesh();

                    // Records the placement matrix and the library identification in the blank's
                    // mesh data; the display text falls back to the CAM descriptor when the
                    // keyword-free description is blank.
                    VMesh.SetMeshData_Matrix4("SubObject_PremillAbutmentMaterialBlockMatrix", matrix);
                    if (!string.IsNullOrWhiteSpace(ifc.DisplayInformationDescriptorForSelectedWithoutKeywords))
                        VMesh.SetMeshData_String("SubObject_PremillAbutmentImplantLibraryDisplayInformation", ifc.DisplayInformationDescriptorForSelectedWithoutKeywords);
                    else
                        VMesh.SetMeshData_String("SubObject_PremillAbutmentImplantLibraryDisplayInformation", ifc.CAMDescriptorForSelected);
                    VMesh.SetMeshData_String("SubObject_PremillAbutmentImplantLibraryCAMDescriptor", ifc.CAMDescriptorForSelected);

                    var block = new MaterialBlock(nesting, VMesh, true, true, false) { MaterialDescriptor = mdesc.MaterialDescriptor };

                    // The block ID starts with the configured prefix and gets the library's
                    // display description or, failing that, a name derived from the interface or
                    // support file path or the CAM descriptor.
                    string file_Title = Config.ApplicationSettings.NestingPremillAbutmentPrefix;

                    block.MaterialBlockSlotID = psoltmp == null ? null : psoltmp.ID;

                    if (!string.IsNullOrEmpty(ifc.DisplayInformationDescriptorForSelectedWithoutKeywords))
                    {
                        // Round-tripping the text through Encoding.Default replaces characters
                        // that code page cannot hold before MakeValidFileName runs with '-' as its
                        // replacement character.
                        file_Title += DentalConfig.Utils.FileUtil.MakeValidFileName(Encoding.Default.GetString(Encoding.Convert(Encoding.Unicode, Encoding.Default, Encoding.Unicode.GetBytes(ifc.DisplayInformationDescriptorForSelectedWithoutKeywords))), '-');
                    }
                    else
                    {
                        var interFileFullPath = fullInterfaceFileName;
                        if (string.IsNullOrEmpty(interFileFullPath))
                            interFileFullPath = ifc.SelectedSupportFilename;
                        if (string.IsNullOrEmpty(interFileFullPath))
                        {
                            // Colons in the CAM descriptor are replaced with underscores for the
                            // file title.
                            file_Title += "_" + ifc.CAMDescriptorForSelected.Replace(":", "_");
                        }
                        else
                        {
                            // The path is made relative to the library directory, a leading
                            // "implant\\" is dropped, the extension removed, and backslashes
                            // become underscores. For example "implant\\LibA\\Type3\\support.stl"
                            // becomes "_LibA_Type3_support", subject to Nesting.GetNormalizedPath.
                            // Errors while shortening are ignored and the title stays as it was.
                            if (Config.ApplicationSettings.LibDir_MakePathRelativeTo(ref interFileFullPath, null))
                            {
                                if (interFileFullPath.StartsWith("implant\\"))
                                {
                                    interFileFullPath = interFileFullPath.Substring("implant\\".Length);
                                }
                                try
                                {
                                    interFileFullPath = System.IO.Path.GetDirectoryName(interFileFullPath) + "\\" + System.IO.Path.GetFileNameWithoutExtension(interFileFullPath);
                                    file_Title += "_" + Nesting.GetNormalizedPath(interFileFullPath).Replace("\\", "_");
                                }
                                catch (Exception) {}
                            }
                            else
                            {
                                throw new Exception("LibDir_MakePathRelativeTo failed");
                            }
                        }
                    }

                    // When the title is shortened to the maximum ID length, the full title can
                    // still be kept as the display name if the setting asks for it.
                    var file_TitleTmp = TrimPremillAbutmentFileNameString(file_Title, Config.ApplicationSettings.NestingSupportPremillAbutmentsMaxMaterialBlockIDLength);
                    if (file_Title != file_TitleTmp)
                    {
                        if (Config.ApplicationSettings.NestingSupportPremillAbutmentsMaxMaterialBlockIDStoreAsDisplayName)
                        {
                            block.MaterialBlockIDForDisplay = file_Title;
                        }

                        file_Title = file_TitleTmp;
                    }
                    block.MaterialBlockID = file_Title;


                    try
                    {
                        // Exceptions from file naming are rethrown wrapped, with
                        // PathTooLongException reported together with the block's file name.
                        MaterialBlockLibrary.ApplyWriteNestingDefaultFileNameWithIndexInDuplicateCases(block, true, DateTime.Now);
                    }
                    catch (System.IO.PathTooLongException ex2)
                    {
                        throw new Exception("CreateNestingForPremillAbutment failed because of PathTooLongException for FileName: " + block.FileName, ex2);
                    }
                    catch (Exception ex2)
                    {
                        throw new Exception("CreateNestingForPremillAbutment failed because ApplyWriteNestingDefaultFileNameWithIndexInDuplicateCases failed", ex2);
                    }
                    var info = block.MaterialDescriptorInstance;
                    // If the block has no descriptor instance, the error is reported and a
                    // temporary multi-preform descriptor with preform placement is registered for
                    // the block's material. The nesting can still proceed with it.
                    if (info == null)
                    {
                        ErrorReporting.HandleException(new Exception("PremillPlacement-MaterialDescriptorInstance was null "), true);
                        info = new MaterialBlockTypeDescriptor();
                        info.MaterialDescriptor = block.MaterialDescriptor;
                        Nesting.MaterialBlockTypeProvider.AddTemporaryDescriptor(info);
                        info.GeometryType = MaterialBlockGeometryType.MultiPreform;
                        info.PreformPlacementUsed = true;
                    }

                    nesting.SetMaterialBlock(block);

                    // Distance markers are deleted before rec is placed. The interface cut and
                    // marker recreation run later, outside this method.
                    rec.DeleteDistanceMarker();

                    // remove interface because of premill abutment blank , CutFlatSiteObjectsAndMakeDistanceMarker called afterwards so not here already
                    if (rec.IsInCNCFile != true)
                    {
                        rec._DeleteDistanceMarkerIsGeneratedFromStoredCurves(false);
                    }

                    bool IsAlreadyInNesting = false;
                    // IsAlreadyInNesting decides the rollback: only a reconstruction added here is
                    // removed again when placement fails.
                    if (!rec.IsAddedToNesting)
                    {
                        nesting.AddReconstruction(rec, false, false, null);
                    }
                    else
                    {
                        IsAlreadyInNesting = true;
                    }


                    // Moves rec into the blank; if that fails, the new material block stays set
                    // but the method returns false.
                    if (!UpdatePreformPlacementInCurrentBlock(rec))
                    {
                        if (!IsAlreadyInNesting)
                        {
                            nesting.RemoveReconstruction(rec);
                        }
                        return false;
                    }
                }

                return nesting.MaterialBlock != null && nesting.ReconstructionCount == 1 && nesting.Reconstructions[0] == rec;
            }
        }

        /// <summary>
        /// Moves rec so its implant frame matches the block's stored premill matrix, then rebuilds
        /// its supports. The new world matrix is the inverse of the implant matrix from
        /// ImplantDescriptorFromObject times the block matrix. It returns false, without changing
        /// anything, when rec is null or disposed, has no nesting, the nesting has no block, or
        /// either matrix is zero or NaN/infinite.
        /// </summary>
        public static bool UpdatePreformPlacementInCurrentBlock(Reconstruction rec)
        {
            if (rec == null || rec.IsDisposedViewerObject)
                return false;

            var nesting = rec.Nesting;
            if (nesting == null)
                return false;

            var block = nesting.MaterialBlock;
            if (block == null)
                return false;

            // get toolchange relative matrix
            Matrix4 matr = block.PremillAbutmentMaterialBlockMatrix ?? Matrix4.Zero;
            if (matr.isNaN_Or_Infinity || matr.isZero)
                return false;

            // get implantlibrary matrix
            Matrix4 matIv = Matrix4.Zero;
            string fileHashSHA = null;
            ImplantDescriptorFromObject(rec, ref matIv, ref fileHashSHA);
            if (matIv.isZero || matIv.isNaN_Or_Infinity)
                return false;
            
            // transform rec
            rec.MatrixToWorld = matIv.Inverse() * matr;
            rec.ApplyTransformationToMesh();

            // make sure support is also updated if applicable
            nesting.NestingInvalidateWrittenStatus();
            foreach (var support in rec.Supports)
            {
                if (support.Update(false) != 0)
                {
                    nesting.RemoveSupport(support);
                }
            }

            nesting.CreateSupports(rec);
            return true;
        }

        /// <summary>
        /// Shortens a material block ID to about maxLength characters, cutting at a separator and
        /// keeping a trailing number of up to four digits. IDs no longer than maxLength are only
        /// trimmed of whitespace, and null or empty input is returned as is.
        /// </summary>
        public static string TrimPremillAbutmentFileNameString(string MaterialBlockIDToUse, int maxLength)
        {
            if (string.IsNullOrEmpty(MaterialBlockIDToUse))
                return MaterialBlockIDToUse;

            if (MaterialBlockIDToUse.Length <= maxLength)
                return MaterialBlockIDToUse.Trim();

            string prefixTmp = MaterialBlockIDToUse.Substring(0, maxLength);
            // A cut point before position cutoffIndex (half of maxLength, at least 30) is ignored,
            // so the kept prefix is never shortened below that. A " - " is preferred; otherwise
            // the last '_', ' ' or '-'.
            int cutoffIndex = Math.Max(maxLength / 2, 30);
            int index = prefixTmp.LastIndexOf(" - ");
            if (index < cutoffIndex)
            {
                index = Math.Max(Math.Max(prefixTmp.LastIndexOf('_'), prefixTmp.LastIndexOf(' ')), prefixTmp.LastIndexOf('-'));
            }
            if (index >= cutoffIndex)
                prefixTmp = prefixTmp.Substring(0, index);

            prefixTmp = prefixTmp.Trim();

            // try to keep the index number if present (and relevant then append it to the end while trimming the new index so that it fits in the name)
            string postfixTmp = "";
            // Walks back from the end, keeping the longest trailing part of at most four
            // characters that int.TryParse accepts. For example, with maxLength 40 and
            // "AAAAAAAAAA_BBBBBBBBBB_CCCCCCCCCC_DDDDDDDDDD_0003" (48 characters), the prefix is
            // cut at the '_' at index 32. The postfix becomes "0003", giving
            // "AAAAAAAAAA_BBBBBBBBBB_CCCCCCCCCC_0003".
            for (int i = MaterialBlockIDToUse.Length - 1; i >= 0; i--)
            {
                var strPart = MaterialBlockIDToUse.Substring(i);
                int nr = 0;
                if (strPart.Length > 4 || !int.TryParse(strPart, out nr))
                {
                    break;
                }
                postfixTmp = strPart;
                if (i <= prefixTmp.Length) // now off by one and out of range of prexifTmp - cut of postfixTmp at its right side from this position on, otherwise do fixup further below
                {
                    break;
                }
            }

            // The preserved number is joined with "_" even if the cut prefix already ended in one.
            if (postfixTmp.Length > 0)
            {
                prefixTmp = prefixTmp + "_" + postfixTmp;
            }

            System.Diagnostics.Trace.WriteLine("Warning: Nesting PremillAbutment file name generation is trimming MaterialBlockIDToUse to " + prefixTmp + " due to maxLength=" + maxLength);
            MaterialBlockIDToUse = prefixTmp.Trim();
            return MaterialBlockIDToUse;
        }
    }
}
