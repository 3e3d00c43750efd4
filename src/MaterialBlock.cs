/*
 * Models a material blank for nesting as a mesh-backed Reconstruction. It carries the block's
 * size, material descriptor, slot, lot and product data and mirrors them into per-mesh key/value
 * metadata under "SubObject_" keys. Blocks are built from a file, from another viewer object, from
 * an existing block, or from nominal sizes plus a geometry type; every path ends in InitBlock,
 * which runs UpdateDescriptors to rewrite that metadata. Most property setters also call
 * UpdateDescriptors, and that call drops the descriptor cache that MaterialDescriptorInstance
 * rebuilds lazily, keyed on machine, descriptor name and slot ID. Before a file write,
 * UpdateReconstructionMetaDataBeforeWriting adds machine, transponder and nesting-ID data.
 * RemoveReconstructionMaterialFromBlock cuts reconstructions out of the mesh and then refreshes
 * metadata, texture and colors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using System.IO;
using System.Xml.Serialization;
using DentalConfig;
using System.Runtime.Serialization;
using System.Windows.Forms;
using System.Windows.Controls;
using static DentalData.Config;

namespace DentalNesting
{
    [Serializable()]
    public class MaterialBlock : Reconstruction
    {
        /// <summary>
        /// Three-state flag: null means unknown, which the loading constructor sets before parsing
        /// the file. It is written as "1"/"0" or removed in
        /// UpdateReconstructionMetaDataBeforeWriting.
        /// </summary>
        public bool? _TransponderColliderActiveDuringLastWriting = false;

        /// <summary>
        /// The construction GUID is derived from MaterialBlockID, so changing the ID changes the
        /// GUID; a null ID yields just "GUID_".
        /// </summary>
        public override string NestingConstructionGUID { get { return "GUID_" + MaterialBlockID; } }

        /// <summary>
        /// A material block is never free-formed, so the flag is forced off regardless of
        /// base-class state.
        /// </summary>
        public override void UpdateFreeformFlag()
        {
            FreeformingAllowed = false;
        }

        #region "Write-Meta-Data"
        /// <summary>
        /// Explicit display-type override; null means the getter falls back to the descriptor and
        /// then to the application default.
        /// </summary>
        NestingScaleFactorDisplayType? _ScaleFactorDisplayType = null;
        /// <summary>
        /// Long machine descriptor name captured at the last write or read from the loaded file;
        /// MachineDescriptorOnWrite and CurrentMachineDescriptorOfNesting resolve a machine from
        /// it.
        /// </summary>
        string _MachineLongDescriptorNameOnWrite = null;
        /// <summary>
        /// Resets write-time metadata: base reconstruction data, then feature labels and surface
        /// type, then removes the "SubObject_Count" entry so a stale count is not written with the
        /// block.
        /// </summary>
        public override void ClearReconstructionMetaDataBeforeWriting()
        {
            base.ClearReconstructionMetaDataBeforeWriting();
            ClearNonMaterialBlockFeatureLabels();
            ClearMeshData("SubObject_Count");
        }
        /// <summary>
        /// Runs before each file write with the block's index in that file; it clears old write
        /// metadata first so values from a previous write never leak into this one.
        /// </summary>
        public override void UpdateReconstructionMetaDataBeforeWriting(int CurrentReconstructionIDInWrittenFile)
        {
            ClearReconstructionMetaDataBeforeWriting();

            // The free-material estimate is recomputed only when the application asks for it;
            // UpdateFreeMaterialEstimate also ends with UpdateDescriptors, which rewrites all
            // descriptor metadata.
            if (ApplicationSettings.NestingNeedFreeMaterialEstimate)
                UpdateFreeMaterialEstimate();
            SetMeshData_Double("SubObject_MaterialStampOutDistance", this.BlockMinmumDistance);
            // Stored for use by base-class code that handles the written nesting ID.
            _UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile = CurrentReconstructionIDInWrittenFile;
            SetSurfaceLabelToMesh(SurfaceType.MaterialBlock);
            // The file ID is reduced to its low 16 bits and shifted into the upper half of the
            // feature word; for ID 70000 that is 70000 & 65535 = 4464, then 4464 << 16. The first
            // argument evaluates to 0xFFFF0000, the same upper 16 bits.
            SetTriangleFeatures(unchecked((uint)((int)0xffffffff - 65535)), (uint)(((uint)CurrentReconstructionIDInWrittenFile) & 65535) << 16);
            SetMeshData_Int(MetaDataBeforeWriting_strNestingID, CurrentReconstructionIDInWrittenFile);
            // With a live machine its names are written and the long name is cached in
            // _MachineLongDescriptorNameOnWrite in the same assignment; without one all three keys
            // and the cache are cleared to null.
            if (this.Nesting != null && this.Nesting.CurrentMachineDescriptor != null)
            {
                SetMeshData_String("SubObject_MaterialBlockMachineLongDescriptorName", _MachineLongDescriptorNameOnWrite = this.Nesting.CurrentMachineDescriptor.LongDescriptorName);
                SetMeshData_String("SubObject_MaterialBlockMachineName", this.Nesting.CurrentMachineDescriptor.MachineName);
                SetMeshData_String("SubObject_MaterialBlockMachineNameInterop", this.Nesting.CurrentMachineDescriptor.MachineNameInterop);
            }
            else
            {
                SetMeshData_String("SubObject_MaterialBlockMachineLongDescriptorName", _MachineLongDescriptorNameOnWrite = null);
                SetMeshData_String("SubObject_MaterialBlockMachineName", null);
                SetMeshData_String("SubObject_MaterialBlockMachineNameInterop", null);
            }
            // Written as the string "1" or "0"; the loading constructor accepts "1…" or "true" as
            // true, so both sides agree.
            if (_TransponderColliderActiveDuringLastWriting.HasValue)
                SetMeshData_String("SubObject_MaterialBlockTransponderActive", (_TransponderColliderActiveDuringLastWriting.Value ? 1 : 0).ToString());
            else
                SetMeshData_String("SubObject_MaterialBlockTransponderActive", null);

            SetMeshData_String("SubObject_MaterialBlockFileNameAfterLoading", FileNameAfterLoading);
            SetMeshData_String("SubObject_MaterialBlockFileNameBeforeStampOut", FileNameBeforeStampOut);

            // The getter's resolved value is written, so the descriptor or application default is
            // persisted even without an explicit override.
            SetMeshData_Int("SubObject_MaterialBlockScaleFactorDisplayType", (int)ScaleFactorDisplayType);
        }
        /// <summary>
        /// Resolution order: explicit override, then the material descriptor's display type, then
        /// the application-wide default cast to the enum.
        /// </summary>
        public NestingScaleFactorDisplayType ScaleFactorDisplayType
        {
            get
            {
                if (_ScaleFactorDisplayType != null)
                    return _ScaleFactorDisplayType.Value;

                var desc = MaterialDescriptorInstance;
                if (desc != null)
                    return desc.ScaleFactorDisplayType;
                return (NestingScaleFactorDisplayType)ApplicationSettings.NestingScaleFactorDisplayTypeDefault;
            }
            set
            {
                // Unknown means "no override": the field goes back to null and the mesh key is
                // removed, so later reads fall back to descriptor or default.
                if (value == NestingScaleFactorDisplayType.Unknown)
                {
                    _ScaleFactorDisplayType = null;
                    SetMeshData_Int("SubObject_MaterialBlockScaleFactorDisplayType", null);
                }
                else
                {
                    _ScaleFactorDisplayType = value;
                    SetMeshData_Int("SubObject_MaterialBlockScaleFactorDisplayType", (int)value);
                }
            }
        }
        /// <summary>
        /// Applies a fixed feature-label pattern across the mesh and re-marks every surface as
        /// MaterialBlock, so labels carried over from other objects don't stay on the block.
        /// </summary>
        public void ClearNonMaterialBlockFeatureLabels()
        {
            SetFeatureLabels(0, unchecked((FeatureLabel)0xfffdefff));
            SetSurfaceLabelToMesh(SurfaceType.MaterialBlock);
        }
        /// <summary>
        /// Returns the first existing file obtained by swapping the extension of the nesting's
        /// material block file for each extension the current machine allows, in list order; any
        /// exception, for example a null Nesting or file name, yields null.
        /// </summary>
        public string CNCFileNameIfExists
        {
            get
            {
                try
                {
                    List<string> extensions = DentalNesting.CNCFileInformation.Information.CNCFileNameExtensionsPossible(Nesting != null ? Nesting.CurrentMachineDescriptor : null);
                    foreach (string extension in extensions)
                    {
                        string cncFN = Path.ChangeExtension(this.Nesting.MaterialBlock.FileName, extension);
                        if (File.Exists(cncFN))
                            return cncFN;
                    }
                }
                catch (Exception)
                {
                }
                return null;
            }
        }
        /// <summary>
        /// Looks the machine up by the long descriptor name recorded at write/load time; null when
        /// no name is recorded.
        /// </summary>
        public MachineDescriptor MachineDescriptorOnWrite
        {
            get
            {
                if (MachineLongDescriptorNameOnWrite == null)
                    return null;
                return RunCNCProcess.GetMachineDescriptorByLongDescriptorName(MachineLongDescriptorNameOnWrite);
            }
        }
        public String MachineLongDescriptorNameOnWrite
        {
            get { return _MachineLongDescriptorNameOnWrite; }
            set { _MachineLongDescriptorNameOnWrite = value; }
        }
        /// <summary>
        /// Reports whether a file is a nested material block file and what it holds; false for
        /// empty names, missing files, unsupported extensions, a zero result or any exception, and
        /// the out flags then stay false.
        /// </summary>
        public static bool QueryMaterialBlockFile(string str,
                                                  out bool hasSupports,
                                                  out bool hasBlock)
        {
            hasSupports = false;
            hasBlock = false;
            if (String.IsNullOrEmpty(str))
            {
                return false;
            }
            if (!File.Exists(str))
            {
                return false;
            }
            try
            {
                // Extension check is case-insensitive because it is lower-cased before comparing
                // with the lower-case supported list.
                String strFileExtension = Path.GetExtension(str).ToLowerInvariant();
                if (MaterialBlockLibrary.SupportedFileExtensionsLowerCase.Contains(strFileExtension))
                {
                    // The result is a bit set: bit 0 means a block, bit 1 means supports; for n =
                    // 3 both flags are true, for n = 2 only hasSupports.
                    int n = DentalBaseDotNet.GreenBody.IsNestedFileType(str);
                    if (n == 0)
                        return false;
                    hasBlock = (n & 1) != 0;
                    hasSupports = (n & 2) != 0;
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }
        #endregion

        #region "Add-MetaData"
        /// <summary>
        /// Not serialized, so after deserialization the cache starts empty;
        /// OnReconstructionDeserialized also resets it explicitly.
        /// </summary>
        [NonSerialized]
        Tuple<MaterialBlockTypeDescriptor, MachineDescriptor, string, string> _MaterialBlockTypeDescriptorCache = null;

        /// <summary>
        /// Valid only when a descriptor name is set, a cache exists, and the cached descriptor,
        /// machine (by reference), name and slot ID all still match the current state.
        /// </summary>
        bool _MaterialBlockTypeDescriptorCacheIsValid
        {
            get
            {
                if (String.IsNullOrEmpty(MaterialDescriptor))
                    return false;

                if (_MaterialBlockTypeDescriptorCache == null)
                    return false;
                if (_MaterialBlockTypeDescriptorCache != null)
                {
                    if (_MaterialBlockTypeDescriptorCache.Item1 == null || !string.Equals(_MaterialBlockTypeDescriptorCache.Item1.MaterialDescriptor, MaterialDescriptor) ||
                        _MaterialBlockTypeDescriptorCache.Item2 != CurrentMachineDescriptorOfNesting ||
                        !string.Equals(_MaterialBlockTypeDescriptorCache.Item3, MaterialDescriptor) ||
                        !string.Equals(_MaterialBlockTypeDescriptorCache.Item4, MaterialBlockSlotID)
                        )
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Lazily creates and caches the descriptor instance for the current name, machine and
        /// slot; returns null when the name is empty, the provider returns nothing, or the cache
        /// fails validation after creation.
        /// </summary>
        public MaterialBlockTypeDescriptor MaterialDescriptorInstance
        {
            get
            {
                if (String.IsNullOrEmpty(MaterialDescriptor))
                {
                    _MaterialBlockTypeDescriptorCache = null;
                    return null;
                }

                if (_MaterialBlockTypeDescriptorCacheIsValid == false)
                {
                    _MaterialBlockTypeDescriptorCache = null;
                }
                if (_MaterialBlockTypeDescriptorCache == null)
                {
                    // Looked up by name first only for diagnostics and name correction; the
                    // instance actually returned comes from CreateMaterialDescriptorInstance
                    // below.
                    var matByName = Nesting.MaterialBlockTypeProvider.GetMaterialDescriptorByName(MaterialDescriptor);
                    if (matByName == null)
                    {
                        System.Diagnostics.Trace.WriteLine(
                            "Nesting: Warning MaterialBlockTypeDescriptor is missing even by name for MaterialDescriptor=" + MaterialDescriptor +
                            " MaterialBlockSlotID=" + MaterialBlockSlotID +
                            " with CurrentMachineDescriptorOfNesting=" + (CurrentMachineDescriptorOfNesting != null ? CurrentMachineDescriptorOfNesting.LongDescriptorName : "null") +
                            " for Filename: " + FileNameAfterLoading
                            );
                    }
                    else if (matByName.MaterialDescriptor != this.MaterialDescriptor)
                    {
                        System.Diagnostics.Trace.WriteLine(
                            "Nesting: Warning MaterialBlockTypeDescriptor by name has a slight mismatch to prototype MaterialDescriptor='" + matByName.MaterialDescriptor +
                            "'  MaterialDescriptor ='" + MaterialDescriptor +
                            "' MaterialBlockSlotID=" + MaterialBlockSlotID + " which now will be corrected. With CurrentMachineDescriptorOfNesting=" +
                            (CurrentMachineDescriptorOfNesting != null ? CurrentMachineDescriptorOfNesting.LongDescriptorName : "null") +
                            " for Filename: " + FileNameAfterLoading
                            );

                        // Written to the field, not the property, so UpdateDescriptors (which
                        // clears this cache) and the default re-initialisation don't run in the
                        // middle of this lookup; only the descriptor metadata key is refreshed.
                        this.m_MaterialDescriptor = matByName.MaterialDescriptor;
                        SetMeshData_String("SubObject_MaterialDescriptor", MaterialDescriptor ?? "");
                    }

                    // Created for the current machine, name and slot; a null result is logged only
                    // when a by-name match and a machine both exist, and null is returned without
                    // caching.
                    var desc = Nesting.MaterialBlockTypeProvider.CreateMaterialDescriptorInstance(CurrentMachineDescriptorOfNesting,
                                                                                                  MaterialDescriptor, MaterialBlockSlotID,
                                                                                                  false, false, false, null);
                    if (desc == null)
                    {
                        if (matByName != null && CurrentMachineDescriptorOfNesting != null)
                        {
                            System.Diagnostics.Trace.WriteLine(
                                "Nesting: Warning MaterialDescriptorInstance returned null for MaterialDescriptor=" + MaterialDescriptor +
                                " MaterialBlockSlotID=" + MaterialBlockSlotID +
                                " with CurrentMachineDescriptorOfNesting=" + (CurrentMachineDescriptorOfNesting != null ? CurrentMachineDescriptorOfNesting.LongDescriptorName : "null") +
                                " for Filename: " + FileNameAfterLoading
                                );
                        }
                        return null;
                    }
                    // The key is built from the same properties the validity check reads, so the
                    // check right after is expected to pass; failure is reported and null
                    // returned.
                    _MaterialBlockTypeDescriptorCache = new Tuple<MaterialBlockTypeDescriptor, MachineDescriptor, string, string>(desc, CurrentMachineDescriptorOfNesting,
                                                                                                                                  MaterialDescriptor,
                                                                                                                                  MaterialBlockSlotID);
                    if (_MaterialBlockTypeDescriptorCacheIsValid == false)
                    {
                        System.Diagnostics.Trace.WriteLine(
                            "Nesting: Error MaterialBlockTypeDescriptorCacheIsValid failed after MaterialDescriptorInstance returned valid value for MaterialDescriptor=" + MaterialDescriptor +
                            " MaterialBlockSlotID=" + MaterialBlockSlotID +
                            " with CurrentMachineDescriptorOfNesting=" + (CurrentMachineDescriptorOfNesting != null ? CurrentMachineDescriptorOfNesting.LongDescriptorName : "null") +
                            " for Filename: " + FileNameAfterLoading
                            );

                        ErrorReporting.HandleException(new Exception("MaterialBlockTypeDescriptorCacheIsValid failed right after creating"), true);
                        return null;
                    }

                    // Updating the slot history reads MaterialBlockSlot, which re-enters
                    // MaterialDescriptorInstance; with the cache already filled that returns the
                    // cached value, and the second check guards that nothing changed during the
                    // call.
                    UpdateMaterialBlockSlotHistory();
                    if (_MaterialBlockTypeDescriptorCacheIsValid == false)
                    {
                        System.Diagnostics.Trace.WriteLine(
                            "Nesting: Error MaterialBlockTypeDescriptorCacheIsValid failed after MaterialDescriptorInstance returned valid value and then UpdateMaterialBlockSlotHistory was executed for MaterialDescriptor=" + MaterialDescriptor +
                            " MaterialBlockSlotID=" + MaterialBlockSlotID +
                            " with CurrentMachineDescriptorOfNesting=" + (CurrentMachineDescriptorOfNesting != null ? CurrentMachineDescriptorOfNesting.LongDescriptorName : "null") +
                            " for Filename: " + FileNameAfterLoading
                            );

                        ErrorReporting.HandleException(new Exception("MaterialBlockTypeDescriptorCacheIsValid failed right after creating but after UpdateMaterialBlockSlotHistory"), true);
                        return null;
                    }
                }

                return _MaterialBlockTypeDescriptorCache.Item1;
            }
        }
        /// <summary>
        /// Prefers the nesting's live machine and falls back to the machine recorded when the block
        /// was last written or loaded.
        /// </summary>
        public MachineDescriptor CurrentMachineDescriptorOfNesting
        {
            get
            {
                if (Nesting != null && Nesting.CurrentMachineDescriptor != null)
                    return Nesting.CurrentMachineDescriptor;
                return MachineDescriptorOnWrite;
            }
        }

        /// <summary>
        /// Rebuilds all descriptor metadata on the mesh from the fields; it is called from most
        /// setters and from InitBlock, and it drops the descriptor cache first so the next lookup
        /// sees the new state.
        /// </summary>
        void UpdateDescriptors()
        {
            _MaterialBlockTypeDescriptorCache = null;
            // Both matrices are read before ClearMeshData below, because their getters prefer the
            // mesh-data copy, which would be gone afterwards.
            var mtblank = MatrixGenericMaterialBlankToMachineCoordinateSystem;
            var mgbinmcs = MatrixGenericMaterialBlankInMachineCoordinateSystem;
            if (this.VertexCount > 0)
            {
                // Missing dimensions are filled from the oriented bounding box: twice the axis
                // length, rounded to 0.1, e.g. an axis of length 7.25 gives 14.5. Length and width
                // take the diameter when it is known, and the diameter then becomes the larger of
                // width and length.
                if (double.IsNaN(m_height) || double.IsNaN(m_length) || double.IsNaN(m_width) || double.IsNaN(m_diameter))
                {
                    if (this.TriangleCount > 0)
                    {
                        var bbx = BoundingBoxO_XY;
                        if (double.IsNaN(m_height))
                            m_height = Math.Round(bbx.GetAxis(2).GetLength() * 2, 1);
                        if (double.IsNaN(m_length))
                            m_length = !double.IsNaN(m_diameter) ? m_diameter : Math.Round(bbx.GetAxis(1).GetLength() * 2, 1);
                        if (double.IsNaN(m_width))
                            m_width = !double.IsNaN(m_diameter) ? m_diameter : Math.Round(bbx.GetAxis(0).GetLength() * 2, 1);
                        if (double.IsNaN(m_diameter))
                            m_diameter = Math.Max(m_width, m_length);
                    }
                }
            }
            // A confidential mesh without an available encrypted nesting format is rejected when a
            // customer ID is set or the debug switch is on the command line; the mesh is cleared
            // before the exception is thrown.
            if (VertexCount > 0 && IsConfidential && Nesting.IsEncryptedNestingFileFormatAvailable == false)
            {
                if (DentalBaseDotNet.Viewer.CustomerID != 0 ||
                    System.Environment.CommandLine.Contains("/DebugSaveMeshCryptoOnlyCheck")
                    )
                {
                    this.ClearMesh();
                    throw new NestingDataImportException("ConfidentialFileCannotBeUsedAsMaterialBlock");
                }
            }


            // All mesh metadata is cleared and then rewritten below from the fields, so keys not
            // rewritten here are lost.
            if (TriangleCount > 0)
                ClearMeshData();
            SetMeshData_String("SubObject_TypeString", "NestingMaterialBlock");
            NameShort = ConfigBase.Translation["Nesting.MaterialBlock"];

            __ScaleFactorCurrentlySetValueWithoutScaling(ScaleFactorCurrently);
            SetMeshData_String("SubObject_MaterialBlockCode", MaterialBlockCode ?? "");

            // Dimensions use the invariant culture so the stored text always uses a dot as decimal
            // separator, e.g. 98.5 stays "98.5".
            SetMeshData_String("SubObject_MaterialDiameter", Diameter.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
            SetMeshData_String("SubObject_MaterialHeight", Height.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
            SetMeshData_String("SubObject_MaterialWidth", Width.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
            SetMeshData_String("SubObject_MaterialLength", Length.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
            SetMeshData_String("SubObject_MaterialBlockID", MaterialBlockID ?? "");
            // Blank or whitespace-only values remove the key instead of storing an empty string.
            if (MaterialBlockLotNr != null && MaterialBlockLotNr.Trim() != "")
                SetMeshData_String("SubObject_MaterialBlockLotNr", MaterialBlockLotNr ?? "");
            else
                SetMeshData_String("SubObject_MaterialBlockLotNr", null);
            if (MaterialBlockProductCode != null && MaterialBlockProductCode.Trim() != "")
                SetMeshData_String("SubObject_MaterialBlockProductCode", MaterialBlockProductCode ?? "");
            else
                SetMeshData_String("SubObject_MaterialBlockProductCode", null);
            // The packaging size is stored as an int; null removes the key.
            if (m_MaterialBlockProductCodePackagingSize != null)
                SetMeshData_Int("SubObject_MaterialBlockProductCodePackagingSize", (int)m_MaterialBlockProductCodePackagingSize);
            else
                SetMeshData_Int("SubObject_MaterialBlockProductCodePackagingSize", null);
            // Stored as 1 or 0 when known; null removes the key.
            if (m_MaterialBlockProductCodeIsFromLibraryMappingOnly != null)
                SetMeshData_Int("SubObject_MaterialBlockProductCodeIsFromLibraryMappingOnly", m_MaterialBlockProductCodeIsFromLibraryMappingOnly.GetValueOrDefault(false) ? 1 : 0);
            else
                SetMeshData_Int("SubObject_MaterialBlockProductCodeIsFromLibraryMappingOnly", null);

            SetMeshData_String("SubObject_MaterialBlockProductCodeRawFromLibraryMapping", m_MaterialBlockProductCodeRawFromLibraryMapping);
            SetMeshData_String("SubObject_MaterialBlockProductCodeRawFromLibraryMapping_ItemNbrOEM", m_MaterialBlockProductCodeRawFromLibraryMapping_ItemNbrOEM);
            SetMeshData_String("SubObject_MaterialBlockProductCodeRawFromLibraryMapping_LICOEM", m_MaterialBlockProductCodeRawFromLibraryMapping_LICOEM);
            SetMeshData_String("SubObject_MaterialBlockCustomUserInformation", m_MaterialBlockCustomUserInformation);

            if (MaterialBlockSlotID != null && MaterialBlockSlotID.Trim() != "")
                SetMeshData_String("SubObject_MaterialBlockSlotID", MaterialBlockSlotID ?? "");
            else
                SetMeshData_String("SubObject_MaterialBlockSlotID", null);

            if (MaterialBlockLabelSN != null && MaterialBlockLabelSN.Trim() != "")
                SetMeshData_String("SubObject_MaterialBlockLabelSN", MaterialBlockLabelSN ?? "");
            else
                SetMeshData_String("SubObject_MaterialBlockLabelSN", null);

            if (!String.IsNullOrWhiteSpace(MaterialBlockMaterialGuid))
                SetMeshData_String("SubObject_MaterialBlockMaterialGuid", MaterialBlockMaterialGuid ?? "");
            else
                SetMeshData_String("SubObject_MaterialBlockMaterialGuid", null);

            SetMeshData_String("SubObject_MaterialDescriptor", MaterialDescriptor ?? "");
            SetMeshData_String("SubObject_MaterialType", MaterialType ?? "");
            SetMeshData_String("SubObject_MaterialColor", MaterialColor ?? "");

            // Both free-material figures are written; FreeMaterialEstimate falls back to the full
            // cylinder volume when no estimate exists.
            SetMeshData_String("SubObject_MaterialFreeEstimate", FreeMaterialEstimate.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) ?? "");
            SetMeshData_String("SubObject_MaterialFreeEstimateOfOriginalBlock", FreeMaterialOfOriginalBlock.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) ?? "");


            SetMeshData_Int("SubObject_SurfaceType", (int)SurfaceType.MaterialBlock);
            SetMeshData_String("SubObject_MaterialBlockFileNameAfterLoading", FileNameAfterLoading);
            SetMeshData_String("SubObject_MaterialBlockFileNameBeforeStampOut", FileNameBeforeStampOut);

            SetMeshData_String("SubObject_MaterialColor", MaterialColor);

            SetMeshData_String("SubObject_PremillAbutmentImplantLibraryCAMDescriptor", _PremillAbutmentImplantLibraryCAMDescriptor);
            SetMeshData_String("SubObject_PremillAbutmentImplantLibraryDisplayInformation", _PremillAbutmentImplantLibraryDisplayInformation);

            SetMeshData_Matrix4("SubObject_PremillAbutmentMaterialBlockMatrix", _PremillAbutmentMaterialBlockMatrix);
            SetMeshData_Matrix4("SubObject_MatrixGenericMaterialBlankToMachineCoordinateSystem", mtblank);
            SetMeshData_Matrix4("SubObject_MatrixGenericMaterialBlankInMachineCoordinateSystem", mgbinmcs);
            SetMeshData_String("SubObject_GenericMaterialBlankInMachineCoordinateSystemIdentifier", _GenericMaterialBlankInMachineCoordinateSystemIdentifier);

            // The resolved display type is persisted here as well as before writing.
            SetMeshData_Int("SubObject_MaterialBlockScaleFactorDisplayType", (int)ScaleFactorDisplayType);

            // A loaded file whose extension contains "sdfa" marks the block confidential; path
            // errors are ignored.
            if (!String.IsNullOrWhiteSpace(FileNameAfterLoading))
            {
                try
                {
                    string extl = Path.GetExtension(FileNameAfterLoading.ToLowerInvariant());
                    if (extl.Contains("sdfa"))
                    {
                        IsConfidentialActivateNow();
                    }
                }
                catch
                {
                }
            }
        }
        #endregion

        #region "GenericMaterialBlank"
        /// <summary>
        /// Values parsed from the file or set in code; the public getters prefer the mesh-data copy
        /// and fall back to these.
        /// </summary>
        Matrix4? _MatrixGenericMaterialBlankToMachineCoordinateSystem;
        Matrix4? _MatrixGenericMaterialBlankInMachineCoordinateSystem;
        string _GenericMaterialBlankInMachineCoordinateSystemIdentifier;

        /// <summary>
        /// Returns the mesh-data matrix unless it is missing, zero, NaN or infinite, in which case
        /// the stored field is returned.
        /// </summary>
        public Matrix4? MatrixGenericMaterialBlankToMachineCoordinateSystem
        {
            get
            {
                Matrix4 mm = GetMeshData_Matrix4("SubObject_MatrixGenericMaterialBlankToMachineCoordinateSystem") ?? Matrix4.Zero;
                if (mm.isNaN_Or_Infinity || mm.isZero)
                    return _MatrixGenericMaterialBlankToMachineCoordinateSystem;
                else
                    return mm;
            }
            // Setting updates both the field and the mesh-data copy, so the getter returns the new
            // value.
            set
            {
                _MatrixGenericMaterialBlankToMachineCoordinateSystem = value;
                SetMeshData_Matrix4("SubObject_MatrixGenericMaterialBlankToMachineCoordinateSystem", value);
            }
        }
        /// <summary>
        /// Same precedence as the previous matrix; it is set only through
        /// SetGenericMaterialBlankInMachineCoordinateSystemMatrix.
        /// </summary>
        public Matrix4? MatrixGenericMaterialBlankInMachineCoordinateSystem
        {
            get
            {
                Matrix4 mm = GetMeshData_Matrix4("SubObject_MatrixGenericMaterialBlankInMachineCoordinateSystem") ?? Matrix4.Zero;
                if (mm.isNaN_Or_Infinity || mm.isZero)
                    return _MatrixGenericMaterialBlankInMachineCoordinateSystem;
                else
                    return mm;
            }
        }
        /// <summary>
        /// Mesh-data value wins unless it is null or empty.
        /// </summary>
        public String GenericMaterialBlankInMachineCoordinateSystemIdentifier
        {
            get
            {
                String sts = GetMeshData_String("SubObject_GenericMaterialBlankInMachineCoordinateSystemIdentifier");
                if (String.IsNullOrEmpty(sts))
                    return _GenericMaterialBlankInMachineCoordinateSystemIdentifier;
                else
                    return sts;
            }
        }

        /// <summary>
        /// Concatenates the parts without separators after an "MCSI_" prefix; a missing machine
        /// name becomes "UnknownMachine" and missing slot or material names are dropped, e.g.
        /// ("M1", null, "Zr") gives "MCSI_M1Zr".
        /// </summary>
        public static String GenerateGenericMaterialBlankInMachineCoordinateSystemIdentifier(String MachineDescriptorLongName, string MachineDescriptorSlotName, string MaterialDescriptorName)
        {
            if (String.IsNullOrEmpty(MachineDescriptorLongName))
                MachineDescriptorLongName = "UnknownMachine";
            if (String.IsNullOrEmpty(MachineDescriptorSlotName))
                MachineDescriptorSlotName = "";
            if (String.IsNullOrEmpty(MaterialDescriptorName))
                MaterialDescriptorName = "";
            return "MCSI_" + MachineDescriptorLongName + MachineDescriptorSlotName + MaterialDescriptorName;
        }

        /// <summary>
        /// A null matrix clears both matrix and identifier; otherwise the identifier is built from
        /// the given names. Both are then mirrored into mesh data, which removes the keys when
        /// null.
        /// </summary>
        public void SetGenericMaterialBlankInMachineCoordinateSystemMatrix(Matrix4? matrix, string MachineDescriptorLongName, string MachineDescriptorSlotName, string MaterialDescriptorName)
        {
            if (matrix == null)
            {
                _GenericMaterialBlankInMachineCoordinateSystemIdentifier = null;
                _MatrixGenericMaterialBlankInMachineCoordinateSystem = null;
            }
            else
            {
                _GenericMaterialBlankInMachineCoordinateSystemIdentifier = GenerateGenericMaterialBlankInMachineCoordinateSystemIdentifier(MachineDescriptorLongName, MachineDescriptorSlotName, MaterialDescriptorName);
                _MatrixGenericMaterialBlankInMachineCoordinateSystem = matrix;
            }
            SetMeshData_Matrix4("SubObject_MatrixGenericMaterialBlankInMachineCoordinateSystem", _MatrixGenericMaterialBlankInMachineCoordinateSystem);
            SetMeshData_String("SubObject_GenericMaterialBlankInMachineCoordinateSystemIdentifier", _GenericMaterialBlankInMachineCoordinateSystemIdentifier);
        }
        #endregion

        #region "Texture"

        /// <summary>
        /// The square of a value is NaN only when the value itself is NaN, so this returns the
        /// stored estimate unless it was never computed.
        /// </summary>
        public double FreeMaterialEstimate
        {
            get
            {
                if (!double.IsNaN(_freeMaterialEstimate * _freeMaterialEstimate))
                    return _freeMaterialEstimate;

                return FreeMaterialOfOriginalBlock;
            }
        }
        /// <summary>
        /// Volume of a full cylinder of Diameter and Height, π·d²/4·h; for d = 98 and h = 20 that
        /// is 2401 · 20 · π ≈ 150,859. It is NaN while either size is unknown.
        /// </summary>
        public double FreeMaterialOfOriginalBlock
        {
            get
            {
                return Diameter * Diameter / 4 * Height * Math.PI;
            }
        }

        /// <summary>
        /// Computes per-vertex texture coordinates around the block's vertical axis; skipped for an
        /// empty mesh, and skipped when the descriptor has no 3D texture unless the application
        /// setting forces coordinates.
        /// </summary>
        public void UpdateTexture()
        {
            if (this.VertexCount == 0)
                return;
            var mbd = Nesting.MaterialBlockTypeProvider.GetMaterialDescriptorByName(this.MaterialDescriptor);
            if (ApplicationSettings.NestingMaterialBlockAlwaysDefineTextureCoordinates == false)
            {
                if (mbd == null || String.IsNullOrEmpty(mbd.Texture3D))
                    return;
            }
            // Transformation is baked into the vertices first so positions and the bounding box
            // are in the same frame.
            ApplyTransformationToMesh();
            int nrOfVertices = this.VertexCount;
            var bbx = GetBoundingBoxO_XY(Vec3.AxisZ);
            Vec3 center = bbx.Center;
            LineSegment topDownLine = new LineSegment(center - bbx.GetAxis(2), center + bbx.GetAxis(2));
            // half_length is twice the Z axis length of the box and diameter the X axis length;
            // both set the scale for the mapping below.
            double half_length = bbx.GetAxis(2).Length * 2;
            double diameter = bbx.GetAxis(0).GetLength();
            try
            {
                for (int i = 0; i < nrOfVertices; i++)
                {
                    Vertex v = GetVertexAt(i);
                    v.DeactivateFeatureLabel(FeatureLabel.MaterialBlockTexture3dExtensionUsed);

                    Vec3 pos = v.Position;
                    // Radial offset from the central line, with Z dropped, is clamped to diameter
                    // − 1, so outlying vertices land on the rim instead of outside the texture.
                    Vec3 closestpoint = topDownLine.nearestPoint(pos, true);
                    Vec3 dirToEdge = pos - closestpoint;
                    dirToEdge.z = 0;
                    double dirToEdgeLength = dirToEdge.Length;
                    double diameterWallLenth = diameter - 1;
                    if (dirToEdgeLength > diameterWallLenth)
                    {
                        dirToEdge = dirToEdge.GetNormalized() * diameterWallLenth;
                    }

                    dirToEdge.y = -dirToEdge.y;

                    // The offset is scaled by the diameter and shifted from −1..1 into 0..1: with
                    // diameter 10 and x offset 5, 5/10 = 0.5, (0.5 + 1) · 0.5 = 0.75. Y is
                    // mirrored first.
                    Vec3 uvpos = dirToEdge / diameter;
                    uvpos = uvpos + new Vec3(1, 1, 1);
                    uvpos = uvpos * 0.5;
                    uvpos.z = 0;
                    //clamp UV-Coordinates
                    const double clampConstant = 0.001;
                    // Clamped to 0.001–0.999 so coordinates never touch the exact texture border.
                    for (int uvi = 0; uvi < 3; uvi++)
                    {
                        if (uvpos[uvi] < clampConstant)
                            uvpos[uvi] = clampConstant;
                        else if (uvpos[uvi] > 1 - clampConstant)
                            uvpos[uvi] = 1 - clampConstant;
                    }
                    //clamp Vertical-Coordinates
                    double mdh = Math.Max(half_length * 0.5 - (pos.z - center.z), 0); //distance to top of block
                    // Depth coordinate: 0 at the top face and 1 at the bottom; with half_length
                    // 20, a vertex 10 above the centre gives 0, one at the centre 0.5, one 10
                    // below gives 1.
                    uvpos.z = Math.Min(mdh / half_length, 1);

                    v.TextureCoord = uvpos;
                }
                // Pushes the edited per-vertex coordinates to the mesh before any texture is
                // bound.
                RefreshTextureCoordinates();

                // A 3D texture is bound only when this nesting parameter is positive; otherwise
                // the coordinates are set but the existing texture slot is left as it is.
                if (GetNestingParameterOrDefault(NestingParam.SupportMaterialBlockTexture3D) > 0)
                {
                    ITexture tex = null;
                    if (MaterialDescriptorInstance != null && TriangleCount > 0)
                    {
                        var m = MaterialDescriptorInstance;
                        if (m != null && m.Texture3D != null)
                        {
                            tex = ITexture.LoadFromFile(Viewer, m.Texture3D, false);
                        }
                    }

                    if (tex != null)
                    {
                        // Slot 0 is enabled with the loaded texture, or disabled and emptied when
                        // none could be loaded.
                        this.SetTexture(0, true, tex);
                    }
                    else
                    {
                        this.SetTexture(0, false, null);
                    }
                    // Opacity is set to 0 and back to the previous value, leaving it unchanged but
                    // passing through the setter twice after the texture change.
                    double od = this.Opacity;
                    this.Opacity = 0;
                    this.Opacity = od;
                }
            }
            catch (Exception ex)
            {
                // Errors during texturing are reported and swallowed, so a failed texture never
                // aborts the caller.
                ErrorReporting.HandleException(ex, false);
            }
        }
        #endregion

        #region "Material"
        /// <summary>
        /// Backing fields for material data; the loading constructor fills many of them directly
        /// through TryGetValue without running the setters.
        /// </summary>
        string _MaterialColor;
        string m_materialBlockSlotID;
        /// <summary>
        /// Slots this block has been assigned to, most recent last, with no duplicate IDs;
        /// maintained by UpdateMaterialBlockSlotHistory.
        /// </summary>
        List<MaterialBlockSlot> _MaterialBlockSlotIDHistory;
        string m_MaterialBlockLotNr;
        public string m_materialBlockLabelSN;
        public string m_materialBlockMaterialGuid;
        string m_MaterialBlockProductCode;
        uint? m_MaterialBlockProductCodePackagingSize;
        bool? m_MaterialBlockProductCodeIsFromLibraryMappingOnly;
        string m_MaterialBlockProductCodeRawFromLibraryMapping;
        string m_MaterialBlockProductCodeRawFromLibraryMapping_ItemNbrOEM;
        string m_MaterialBlockProductCodeRawFromLibraryMapping_LICOEM;
        string m_MaterialBlockCustomUserInformation;
        string m_MaterialDescriptor;
        Matrix4? _PremillAbutmentMaterialBlockMatrix;
        string _PremillAbutmentImplantLibraryDisplayInformation;
        string _PremillAbutmentImplantLibraryCAMDescriptor;
        string m_MaterialBlockID;
        string m_MaterialBlockIDForDisplay;

        /// <summary>
        /// When no colour is stored the descriptor's colour is adopted, cached in the field and
        /// written to mesh data; an empty descriptor colour leaves the result null or empty.
        /// </summary>
        public String MaterialColor
        {
            get
            {
                if (String.IsNullOrEmpty(_MaterialColor))
                {
                    MaterialBlockTypeDescriptor desc = this.MaterialDescriptorInstance;
                    if (desc != null && String.IsNullOrEmpty(desc.MaterialColor)==false)
                    {
                        _MaterialColor = desc.MaterialColor;
                        SetMeshData_String("SubObject_MaterialColor", MaterialColor);
                    }
                }
                return _MaterialColor;
            }
            set
            {
                _MaterialColor = value;
                SetMeshData_String("SubObject_MaterialColor", MaterialColor);
            }
        }
        /// <summary>
        /// Resolves the colour name through the descriptor; null without a descriptor.
        /// </summary>
        public MaterialBlockColorType MaterialColorType
        {
            get
            {
                MaterialBlockTypeDescriptor desc = this.MaterialDescriptorInstance;
                if (desc != null)
                {
                    return desc.GetMaterialColorType(MaterialColor, true);
                }
                return null;
            }
        }
        /// <summary>
        /// Configurable only when the descriptor offers more than one colour; one or zero colours
        /// mean a fixed colour.
        /// </summary>
        public Boolean MaterialColorTypeIsConfigurable
        {
            get
            {
                MaterialBlockTypeDescriptor desc = this.MaterialDescriptorInstance;
                if (desc != null)
                {
                    return desc.MaterialColorList != null && desc.MaterialColorList.Count > 1;
                }
                return false;
            }
        }
        public string MaterialType
        {
            get
            {
                MaterialBlockTypeDescriptor desc = this.MaterialDescriptorInstance;
                if (desc != null)
                    return desc.MaterialType;
                return null;
            }
        }
        /// <summary>
        /// Setting a slot updates the history first and then UpdateDescriptors, which also drops
        /// the descriptor cache since the slot is part of its key.
        /// </summary>
        public string MaterialBlockSlotID
        {
            get { return m_materialBlockSlotID; }
            set
            {
                m_materialBlockSlotID = value;
                UpdateMaterialBlockSlotHistory();
                UpdateDescriptors();
            }
        }
        /// <summary>
        /// Finds the descriptor's slot with a matching ID; null when no slot ID is set, no
        /// descriptor exists, or no slot matches.
        /// </summary>
        public MaterialBlockSlot MaterialBlockSlot
        {
            get
            {
                if (String.IsNullOrEmpty(this.MaterialBlockSlotID))
                    return null;
                MaterialBlockTypeDescriptor desc = this.MaterialDescriptorInstance;
                if (desc == null)
                    return null;
                return desc.Slots.FirstOrDefault(s => s.ID == MaterialBlockSlotID);
            }
        }
        /// <summary>
        /// The holder descriptor needs both a resolved slot and a machine; either missing yields
        /// null.
        /// </summary>
        public MaterialBlockTypeDescriptor MaterialBlockSlotHolderDescriptor
        {
            get
            {
                var slot = this.MaterialBlockSlot;
                if (slot == null)
                    return null;
                var machine = this.CurrentMachineDescriptorOfNesting;
                if (machine == null)
                    return null;
                return slot.FindHolderConfigurationTypeDescriptor(machine);
            }
        }
        /// <summary>
        /// Moves the current slot to the end of the history: for history [A, B] and slot A again, A
        /// is removed and re-added, giving [B, A]. Nothing changes when the slot is already last or
        /// cannot be resolved.
        /// </summary>
        void UpdateMaterialBlockSlotHistory()
        {
            var slot = this.MaterialBlockSlot;
            if (slot != null)
            {
                if (_MaterialBlockSlotIDHistory == null)
                    _MaterialBlockSlotIDHistory = new List<MaterialBlockSlot>();
                if (_MaterialBlockSlotIDHistory.Count == 0)
                {
                    _MaterialBlockSlotIDHistory.Add(slot);
                }
                else
                {
                    if (_MaterialBlockSlotIDHistory[_MaterialBlockSlotIDHistory.Count - 1] != slot)
                    {
                        _MaterialBlockSlotIDHistory.Remove(slot);
                        // Entries are removed both by reference and by ID, so a different slot
                        // object with the same ID does not stay as a duplicate.
                        _MaterialBlockSlotIDHistory.RemoveAll(s => s.ID == slot.ID);
                        _MaterialBlockSlotIDHistory.Add(slot);
                    }
                }
            }
        }
        public List<MaterialBlockSlot> MaterialBlockSlotIDHistory { get { return _MaterialBlockSlotIDHistory; } }
        /// <summary>
        /// These setters rewrite descriptor metadata on every assignment, even when the value is
        /// unchanged.
        /// </summary>
        public string MaterialBlockLotNr
        {
            get { return m_MaterialBlockLotNr; }
            set { m_MaterialBlockLotNr = value; UpdateDescriptors(); }
        }
        public string MaterialBlockLabelSN
        {
            get { return m_materialBlockLabelSN; }
            set { m_materialBlockLabelSN = value; UpdateDescriptors(); }
        }
        public string MaterialBlockMaterialGuid
        {
            get { return m_materialBlockMaterialGuid; }
            set { m_materialBlockMaterialGuid = value; UpdateDescriptors(); }
        }
        public string MaterialBlockProductCode
        {
            get { return m_MaterialBlockProductCode; }
            set { m_MaterialBlockProductCode = value; UpdateDescriptors(); }
        }
        public uint? MaterialBlockProductCodePackagingSize
        {
            get { return m_MaterialBlockProductCodePackagingSize; }
            set { m_MaterialBlockProductCodePackagingSize = value; UpdateDescriptors(); }
        }
        /// <summary>
        /// The following setters run UpdateDescriptors only when the value actually changes.
        /// </summary>
        public bool? MaterialBlockProductCodeIsFromLibraryMappingOnly
        {
            get { return m_MaterialBlockProductCodeIsFromLibraryMappingOnly; }
            set
            {
                if (m_MaterialBlockProductCodeIsFromLibraryMappingOnly != value)
                {
                    m_MaterialBlockProductCodeIsFromLibraryMappingOnly = value;
                    UpdateDescriptors();
                }
            }
        }
        public string MaterialBlockProductCodeRawFromLibraryMapping
        {
            get { return m_MaterialBlockProductCodeRawFromLibraryMapping; }
            set
            {
                if (m_MaterialBlockProductCodeRawFromLibraryMapping != value)
                {
                    m_MaterialBlockProductCodeRawFromLibraryMapping = value;
                    UpdateDescriptors();
                }
            }
        }
        public string MaterialBlockProductCodeRawFromLibraryMapping_ItemNbrOEM
        {
            get { return m_MaterialBlockProductCodeRawFromLibraryMapping_ItemNbrOEM; }
            set
            {
                if (m_MaterialBlockProductCodeRawFromLibraryMapping_ItemNbrOEM != value)
                {
                    m_MaterialBlockProductCodeRawFromLibraryMapping_ItemNbrOEM = value;
                    UpdateDescriptors();
                }
            }
        }
        public string MaterialBlockProductCodeRawFromLibraryMapping_LICOEM
        {
            get { return m_MaterialBlockProductCodeRawFromLibraryMapping_LICOEM; }
            set
            {
                if (m_MaterialBlockProductCodeRawFromLibraryMapping_LICOEM != value)
                {
                    m_MaterialBlockProductCodeRawFromLibraryMapping_LICOEM = value;
                    UpdateDescriptors();
                }
            }
        }
        public string MaterialBlockCustomUserInformation
        {
            get { return m_MaterialBlockCustomUserInformation; }
            set
            {
                if (m_MaterialBlockCustomUserInformation != value)
                {
                    m_MaterialBlockCustomUserInformation = value;
                    UpdateDescriptors();
                }
            }
        }
        /// <summary>
        /// Null without a descriptor; otherwise the descriptor's code, or the descriptor name when
        /// the code is null.
        /// </summary>
        public string MaterialBlockCode
        {
            get
            {
                MaterialBlockTypeDescriptor desc = this.MaterialDescriptorInstance;
                if (desc == null)
                    return null;
                if (desc != null && desc.MaterialBlockCode != null)
                    return desc.MaterialBlockCode;
                else
                    return MaterialDescriptor;
            }
        }
        /// <summary>
        /// The change flag is taken before assignment; metadata is always rebuilt, but parameter
        /// defaults tied to the descriptor are re-initialised only on a real change.
        /// </summary>
        public String MaterialDescriptor
        {
            get { return m_MaterialDescriptor; }
            set
            {
                bool changed = false;
                if (m_MaterialDescriptor != value)
                {
                    changed = true;
                }

                m_MaterialDescriptor = value;
                UpdateDescriptors();

                if (changed)
                {
                    InitializeDefaultsFromNestingParametersThatDependOnMaterialDescriptor();
                }
            }
        }
        /// <summary>
        /// Display name from the descriptor; falls back to the raw descriptor name.
        /// </summary>
        public String MaterialDescriptorForDisplay
        {
            get
            {
                MaterialBlockTypeDescriptor desc = this.MaterialDescriptorInstance;
                if (desc != null)
                    return desc.MaterialDescriptorForDisplay;
                return MaterialDescriptor;
            }
        }
        public bool IsPremillAbutment
        {
            get
            {
                var desc = MaterialDescriptorInstance;
                if (desc == null)
                    return false;
                return desc.IsPremillAbutment;
            }
        }
        /// <summary>
        /// Unlike other descriptor-based properties, this falls back to a plain by-name lookup when
        /// the descriptor instance can't be created for the current machine and slot.
        /// </summary>
        public bool PreformPlacementUsed
        {
            get
            {
                var desc = MaterialDescriptorInstance;
                if (desc == null)
                {
                    desc = Nesting.MaterialBlockTypeProvider.GetMaterialDescriptorByName(MaterialDescriptor);
                    if (desc == null)
                        return false;
                }
                return desc.PreformPlacementUsed;
            }
        }
        public Matrix4? PremillAbutmentMaterialBlockMatrix
        {
            get
            {
                return _PremillAbutmentMaterialBlockMatrix;
            }
            set
            {
                _PremillAbutmentMaterialBlockMatrix = value;
                UpdateDescriptors();
            }
        }

        public String PremillAbutmentImplantLibraryDisplayInformation
        {
            get
            {
                return _PremillAbutmentImplantLibraryDisplayInformation;
            }
            set
            {
                if (_PremillAbutmentImplantLibraryDisplayInformation != value)
                {
                    _PremillAbutmentImplantLibraryDisplayInformation = value;
                    UpdateDescriptors();
                }
            }
        }
        public String PremillAbutmentImplantLibraryCAMDescriptor
        {
            get
            {
                return _PremillAbutmentImplantLibraryCAMDescriptor;
            }
            set
            {
                if (_PremillAbutmentImplantLibraryCAMDescriptor != value)
                {
                    _PremillAbutmentImplantLibraryCAMDescriptor = value;
                    UpdateDescriptors();
                }
            }
        }
        public String MaterialBlockID
        {
            get { return m_MaterialBlockID; }
            set { m_MaterialBlockID = value; UpdateDescriptors(); }
        }
        /// <summary>
        /// Display ID falls back to MaterialBlockID when the display value is null or whitespace;
        /// MaterialBlockIDForDisplayRaw exposes the stored value without that fallback.
        /// </summary>
        public String MaterialBlockIDForDisplay
        {
            get { return String.IsNullOrWhiteSpace(m_MaterialBlockIDForDisplay) ? MaterialBlockID : m_MaterialBlockIDForDisplay; }
            set { m_MaterialBlockIDForDisplay = value; UpdateDescriptors(); }
        }
        public String MaterialBlockIDForDisplayRaw
        {
            get { return m_MaterialBlockIDForDisplay; }
        }
        #endregion
        #region "IContextMenuStrip"
        public override string ToString()
        {
            return NameShort + ":" + base.ToString();
        }
        #endregion
        #region ViewerObject Implementation
        /// <summary>
        /// After the base copies the mesh, a source MaterialBlock also passes on its free-material
        /// estimate; UpdateDescriptors then rewrites metadata onto the new mesh.
        /// </summary>
        public override void SetMeshFrom(ViewerObject vobj, bool copyMesh, bool? deleteOldMesh)
        {
            base.SetMeshFrom(vobj, copyMesh, deleteOldMesh);
            if (vobj != null && vobj is MaterialBlock)
            {
                MaterialBlock mb = vobj as MaterialBlock;
                _freeMaterialEstimate = mb._freeMaterialEstimate;
            }
            UpdateDescriptors();
        }

        #endregion

        #region Nesting
        /// <summary>
        /// Null means "not set", in which case the getter falls back to the current FileName.
        /// </summary>
        string _FileNameAfterLoading = null;
        public string FileNameAfterLoading
        {
            get
            {
                if (_FileNameAfterLoading == null)
                    return this.FileName;
                return _FileNameAfterLoading;
            }
            set
            {
                _FileNameAfterLoading = value;
            }
        }
        String _FileNameBeforeStampOut = null;
        public string FileNameBeforeStampOut
        {
            get { return _FileNameBeforeStampOut; }
            set { _FileNameBeforeStampOut = value; }
        }
        /// <summary>
        /// The pre-stamp-out file is used only when a name is set and the file still exists on
        /// disk; otherwise the loaded file name.
        /// </summary>
        public string FileNameBeforeStampOutOrLoaded
        {
            get
            {
                if (FileNameBeforeStampOut != null && FileNameBeforeStampOut != "" && File.Exists(FileNameBeforeStampOut))
                {
                    return FileNameBeforeStampOut;
                }
                return FileNameAfterLoading;
            }
        }
        /// <summary>
        /// The first non-empty file name assigned is kept as FileNameAfterLoading and is not
        /// overwritten by later names.
        /// </summary>
        public override String FileName
        {
            get
            {
                return base.FileName;
            }
            set
            {
                base.FileName = value;
                if (value != null && value != "")
                    if (_FileNameAfterLoading == null || _FileNameAfterLoading == "")
                        _FileNameAfterLoading = value;
            }
        }
        /// <summary>
        /// Returns null; when a debugger is attached it first breaks there.
        /// </summary>
        public override List<string> SaveFileNames
        {
            get
            {
                if (System.Diagnostics.Debugger.IsAttached)
                    System.Diagnostics.Debugger.Break();
                return null;
            }
        }
        public override List<string> SaveFileNamesInProjectDir
        {
            get
            {
                if (System.Diagnostics.Debugger.IsAttached)
                    System.Diagnostics.Debugger.Break();
                return null;
            }
        }

        /// <summary>
        /// A copy of the block that is not added to the viewer.
        /// </summary>
        public MaterialBlock(Nesting nesting, MaterialBlock oldMaterialBlock) : this(nesting, oldMaterialBlock, false)
        {
        }

        /// <summary>
        /// Copies identity, sizes and descriptor data through the property setters, each of which
        /// rebuilds metadata, then copies mesh and mesh data, the scale factor, a new project-info
        /// collection and the transponder flag before InitBlock.
        /// </summary>
        public MaterialBlock(Nesting nesting, MaterialBlock oldMaterialBlock, bool addToViewer) : base(nesting)
        {
            this.NameShort = oldMaterialBlock.NameShort;
            this.RenderMaterial = oldMaterialBlock.RenderMaterial;
            this.FileName = oldMaterialBlock.FileName;
            this.m_diameter = oldMaterialBlock.m_diameter;
            this.m_height = oldMaterialBlock.m_height;
            this.m_width = oldMaterialBlock.m_width;
            this.m_length = oldMaterialBlock.m_length;
            // The descriptor is assigned before the slot ID, so the slot setter's history update
            // can resolve the slot through the descriptor.
            this.MaterialBlockID = oldMaterialBlock.MaterialBlockID;
            this.MaterialDescriptor = oldMaterialBlock.MaterialDescriptor;
            this.MaterialBlockLotNr = oldMaterialBlock.MaterialBlockLotNr;
            this.MaterialBlockProductCode = oldMaterialBlock.MaterialBlockProductCode;
            this.MaterialBlockProductCodeIsFromLibraryMappingOnly = oldMaterialBlock.MaterialBlockProductCodeIsFromLibraryMappingOnly;
            this.MaterialBlockProductCodeRawFromLibraryMapping = oldMaterialBlock.MaterialBlockProductCodeRawFromLibraryMapping;
            this.MaterialBlockProductCodeRawFromLibraryMapping_ItemNbrOEM = oldMaterialBlock.MaterialBlockProductCodeRawFromLibraryMapping_ItemNbrOEM;
            this.MaterialBlockProductCodeRawFromLibraryMapping_LICOEM = oldMaterialBlock.MaterialBlockProductCodeRawFromLibraryMapping_LICOEM;
            this.MaterialBlockCustomUserInformation = oldMaterialBlock.MaterialBlockCustomUserInformation;

            this.MaterialBlockMaterialGuid = oldMaterialBlock.MaterialBlockMaterialGuid;
            this.MaterialBlockLabelSN = oldMaterialBlock.MaterialBlockLabelSN;
            this.MaterialBlockSlotID = oldMaterialBlock.MaterialBlockSlotID;

            // Copied through the field because the estimate has no setter.
            this._freeMaterialEstimate = oldMaterialBlock._freeMaterialEstimate;
            // Mesh and its metadata are copied after the property setters, so the source's
            // metadata is what remains until InitBlock rebuilds descriptor keys.
            base.SetMeshFrom(oldMaterialBlock, true);
            SetMeshData_FromMesh(oldMaterialBlock, true);
            this.__ScaleFactorCurrentlySetValueWithoutScaling(oldMaterialBlock.ScaleFactorCurrently);
            if (oldMaterialBlock._ProjectInfosOnFileLoad == null)
                this._ProjectInfosOnFileLoad = null;
            else
                this._ProjectInfosOnFileLoad = new PartOfProjectInfoCollection(oldMaterialBlock._ProjectInfosOnFileLoad);

            this._TransponderColliderActiveDuringLastWriting = oldMaterialBlock._TransponderColliderActiveDuringLastWriting;
            InitBlock();
        }

        /// <summary>
        /// Loads the file into a temporary object and hands it to the extracting constructor, which
        /// moves its mesh and disposes it; the file name is then recorded as the loaded name.
        /// </summary>
        public MaterialBlock(Nesting nesting, string FileName, bool addToViewer, bool onlyLoadMetaData, MaterialBlockTypeDescriptor descForFurtherMissingInformation = null)
            : this(nesting, DentalBaseDotNet.GreenBody.LoadFromFile(nesting.Scene, FileName, false, onlyLoadMetaData), true, addToViewer, onlyLoadMetaData, descForFurtherMissingInformation)
        {
            this._FileNameAfterLoading = FileName;
        }
        /// <summary>
        /// Builds a block from another viewer object: reads the transponder flag, then parses
        /// project info parts for IDs, sizes and descriptors, applies descriptor defaults, takes
        /// over the mesh, and estimates any size still missing.
        /// </summary>
        public MaterialBlock(Nesting nesting, ViewerObject extract_FromThisViewerObject, bool dispose_extract_object, bool addToViewer, bool onlyLoadMetaData, MaterialBlockTypeDescriptor descForFurtherMissingInformation = null)
            : base(nesting)
        {
            bool foundMaterialBlockIDs = false;

            ViewerObject nbvo = extract_FromThisViewerObject;
            this._FileNameAfterLoading = null;
            this._FileNameBeforeStampOut = null;
            this._TransponderColliderActiveDuringLastWriting = null;
            // The key without suffix is tried first, then the "_0" variant; a value starting with
            // "1" or equal to "true" in any case means active, any other value inactive, and no
            // value leaves the flag null.
            string setting = nbvo.GetMeshData_String("SubObject_MaterialBlockTransponderActive");
            if (setting == null)
                setting = nbvo.GetMeshData_String("SubObject_MaterialBlockTransponderActive_0");
            if (setting != null)
            {
                if (setting.StartsWith("1") || setting.ToLowerInvariant() == "true")
                    this._TransponderColliderActiveDuringLastWriting = true;
                else
                    this._TransponderColliderActiveDuringLastWriting = false;
            }

            this._PremillAbutmentMaterialBlockMatrix = null;

            this._ProjectInfosOnFileLoad = Reconstruction.ParseProjectInfosFromFile(nbvo);
            double materialStampOutDistance = double.NaN;
            this.FileName = nbvo.FileName;
            // Sizes start as NaN so that only values found in the file, descriptor defaults, or
            // the geometry estimate below replace them.
            m_diameter = double.NaN;
            m_height = double.NaN;
            m_width = double.NaN;
            m_length = double.NaN;
            double scaleFactorCurrently = double.NaN;

            this._MachineLongDescriptorNameOnWrite = null;

            // Parts are scanned in order until one contains a lot number, block ID or descriptor;
            // that part is the last one read, and earlier parts can pre-fill values it lacks.
            foreach (int n in this.ProjectInfosOnFileLoad.PartIDs)
            {
                PartOfProjectInfo pPart = this.ProjectInfosOnFileLoad[n];
                // Per-part transponder lookup runs only if the mesh keys did not already decide
                // the flag, and the first part with the value wins.
                if (_TransponderColliderActiveDuringLastWriting == null)
                {
                    String subSettingValue = null;
                    if (pPart.TryGetValue("MaterialBlockTransponderActive", ref subSettingValue))
                    {
                        if (subSettingValue != null)
                        {
                            if (subSettingValue.StartsWith("1") || subSettingValue.ToLowerInvariant() == "true")
                                this._TransponderColliderActiveDuringLastWriting = true;
                            else
                                this._TransponderColliderActiveDuringLastWriting = false;
                        }
                    }
                }

                // The non-short-circuit | makes all three lookups run, so lot number, ID and
                // descriptor are all read from the same part even when the first one succeeds.
                foundMaterialBlockIDs |= pPart.TryGetValue("MaterialBlockLotNr", ref m_MaterialBlockLotNr)
                              | pPart.TryGetValue("MaterialBlockID", ref m_MaterialBlockID)
                              | pPart.TryGetValue("MaterialDescriptor", ref m_MaterialDescriptor);
                pPart.TryGetValue("MaterialBlockLabelSN", ref m_materialBlockLabelSN);
                pPart.TryGetValue("MaterialBlockMaterialGuid", ref m_materialBlockMaterialGuid);
                pPart.TryGetValue("MaterialBlockProductCode", ref m_MaterialBlockProductCode);
                pPart.TryGetValue("MaterialBlockProductCodeRawFromLibraryMapping", ref m_MaterialBlockProductCodeRawFromLibraryMapping);
                pPart.TryGetValue("MaterialBlockProductCodeRawFromLibraryMapping_ItemNbrOEM", ref m_MaterialBlockProductCodeRawFromLibraryMapping_ItemNbrOEM);
                pPart.TryGetValue("MaterialBlockProductCodeRawFromLibraryMapping_LICOEM", ref m_MaterialBlockProductCodeRawFromLibraryMapping_LICOEM);
                pPart.TryGetValue("MaterialBlockCustomUserInformation", ref m_MaterialBlockCustomUserInformation);
                int tmpInt = -1;
                // The flag is set only for non-negative values: 0 gives false, any positive value
                // true; a missing or negative value leaves it null.
                if (pPart.TryGetValue("MaterialBlockProductCodeIsFromLibraryMappingOnly", ref tmpInt) && tmpInt >= 0)
                    this.m_MaterialBlockProductCodeIsFromLibraryMappingOnly = tmpInt > 0;
                pPart.TryGetValue("MaterialBlockSlotID", ref m_materialBlockSlotID);
                pPart.TryGetValue("MaterialFreeMaterialEstimate", ref _freeMaterialEstimate);
                pPart.TryGetValue("MaterialDiameter", ref m_diameter);
                pPart.TryGetValue("MaterialHeight", ref m_height);
                pPart.TryGetValue("MaterialWidth", ref m_width);
                pPart.TryGetValue("MaterialLength", ref m_length);
                Matrix4 mmTmp = Matrix4.Zero;
                // Implant-library data is read only when the part carries a premill abutment
                // matrix.
                if (pPart.TryGetValue("PremillAbutmentMaterialBlockMatrix", ref mmTmp))
                {
                    this._PremillAbutmentMaterialBlockMatrix = mmTmp;
                    pPart.TryGetValue("PremillAbutmentImplantLibraryCAMDescriptor", ref this._PremillAbutmentImplantLibraryCAMDescriptor);
                    pPart.TryGetValue("PremillAbutmentImplantLibraryDisplayInformation", ref this._PremillAbutmentImplantLibraryDisplayInformation);

                }
                mmTmp = Matrix4.Zero;
                if (pPart.TryGetValue("MatrixGenericMaterialBlankToMachineCoordinateSystem", ref mmTmp))
                {
                    this._MatrixGenericMaterialBlankToMachineCoordinateSystem = mmTmp;
                }
                mmTmp = Matrix4.Zero;
                if (pPart.TryGetValue("MatrixGenericMaterialBlankInMachineCoordinateSystem", ref mmTmp))
                {
                    this._MatrixGenericMaterialBlankInMachineCoordinateSystem = mmTmp;
                }
                string stsTmp = null;
                if (pPart.TryGetValue("GenericMaterialBlankInMachineCoordinateSystemIdentifier", ref stsTmp))
                {
                    this._GenericMaterialBlankInMachineCoordinateSystemIdentifier = stsTmp;
                }
                int intV = -1;
                // Negative or missing values keep the override null, so the descriptor or default
                // decides.
                if (pPart.TryGetValue("MaterialBlockScaleFactorDisplayType", ref intV) && intV >= 0)
                {
                    this._ScaleFactorDisplayType = (NestingScaleFactorDisplayType)intV;
                }

                pPart.TryGetValue("MaterialColor", ref this._MaterialColor);

                pPart.TryGetValue("MaterialBlockFileNameAfterLoading", ref this._FileNameAfterLoading);
                pPart.TryGetValue("MaterialBlockFileNameBeforeStampOut", ref this._FileNameBeforeStampOut);
                // The long machine name is preferred; the short name and then the interop name are
                // used as fallbacks when it is absent.
                if (!pPart.TryGetValue("MaterialBlockMachineLongDescriptorName", ref this._MachineLongDescriptorNameOnWrite))
                {
                    if (!pPart.TryGetValue("MaterialBlockMachineName", ref this._MachineLongDescriptorNameOnWrite))
                        pPart.TryGetValue("MaterialBlockMachineNameInterop", ref this._MachineLongDescriptorNameOnWrite);
                }


                pPart.TryGetValue("MaterialScaleFactor", ref scaleFactorCurrently);
                //update value from new tag
                if (foundMaterialBlockIDs)
                    if (double.IsNaN(materialStampOutDistance))
                        if (pPart.TryGetValue("MaterialStampOutDistance", ref materialStampOutDistance))
                            SetMaterialEmptySpace(materialStampOutDistance, 0);
                if (foundMaterialBlockIDs)
                    break;
            }

            //Apply defaults if needed
            if (descForFurtherMissingInformation != null)
            {
                // Descriptor defaults fill only sizes still NaN and only with positive values; the
                // descriptor name is filled only when empty, and all of this only when the library
                // setting allows it.
                if (ApplicationSettings.NestingMaterialBlockLibraryUseBlankSizeFromXML == true)
                {
                    if (double.IsNaN(m_diameter) && descForFurtherMissingInformation.Diameter > 0)
                        m_diameter = descForFurtherMissingInformation.Diameter;
                    if (double.IsNaN(m_width) && descForFurtherMissingInformation.Width > 0)
                        m_width = descForFurtherMissingInformation.Width;
                    if (double.IsNaN(m_height) && descForFurtherMissingInformation.Height > 0)
                        m_height = descForFurtherMissingInformation.Height;
                    if (double.IsNaN(m_length) && descForFurtherMissingInformation.Length > 0)
                        m_length = descForFurtherMissingInformation.Length;

                    if (String.IsNullOrEmpty(m_MaterialDescriptor))
                        m_MaterialDescriptor = descForFurtherMissingInformation.MaterialDescriptor;
                }
            }

            // The source's file name is read before the source may be disposed below.
            string presetFileName = nbvo.FileName;
            if (dispose_extract_object)
            {
                // Disposing extraction moves the mesh without copying; otherwise the mesh is
                // copied and the source's mesh metadata copied too.
                SetMeshFrom(nbvo, false, true);//move old mesh into nesting file
                nbvo.Dispose();
            }
            else
            {
                SetMeshFrom(nbvo, true, true);//copy old mesh into nesting file from other object
                SetMeshData_FromMesh(nbvo, false);
            }

            // The source's file name overrides any loaded-name value parsed from the file, when
            // non-empty.
            if (presetFileName != null && presetFileName != "")
                _FileNameAfterLoading = presetFileName;
            this.FileName = presetFileName;

            // Non-block surface types are stripped only for full loads; metadata-only loads keep
            // the mesh as loaded.
            if (onlyLoadMetaData == false)
                DentalBaseDotNet.GreenBody.RemoveNonMaterialBlockSurfaceTypesIfNeeded(this, true);

            // A scale factor from the file is applied as a value only, without rescaling the mesh.
            if (double.IsNaN(scaleFactorCurrently) == false)
            {
                this.__ScaleFactorCurrentlySetValueWithoutScaling(scaleFactorCurrently);
            }
            EstimateBlockSizeIfNeeded();
            InitBlock();
        }

        /// <summary>
        /// For meshes with more than five vertices and a missing or non-positive height or
        /// diameter, height is the rounded Z span and diameter twice the largest XY distance from
        /// Location; a vertex 7 mm off-axis gives diameter 14.0.
        /// </summary>
        public void EstimateBlockSizeIfNeeded()
        {
            if (this.VertexCount > 5)
            {
                if (double.IsNaN(m_height) || double.IsNaN(m_diameter) || m_diameter <= 0 || m_height <= 0)
                {
                    // Transformation is baked in first so vertex positions and Location share one
                    // frame.
                    this.ApplyTransformationToMesh();
                    // Z range starts at the location, so an object whose vertices all lie above it
                    // still measures height from the location.
                    double minZ = this.Location.z;
                    double maxZ = minZ;
                    double maxRadiusXY = 0;
                    Vec3 mpos = this.Location;
                    for (int n = 0; n < this.VertexCount; n++)
                    {
                        Vertex v = this.GetVertexAt(n);
                        Vec3 rad = v.Position - mpos;
                        minZ = Math.Min(minZ, v.Position.z);
                        maxZ = Math.Max(maxZ, v.Position.z);
                        rad.z = 0;
                        maxRadiusXY = Math.Max(maxRadiusXY, rad.GetLength());
                    }
                    m_height = Math.Round(maxZ - minZ, 1);
                    m_diameter = Math.Round(maxRadiusXY * 2, 1);
                }
            }
        }
        #endregion
        #region "Events"
        /// <summary>
        /// Adds read-only block details to the object's context menu, inserted from index 1 onward
        /// in a fixed order; it does nothing unless this block is the nesting's current material
        /// block.
        /// </summary>
        public void MB_GetContextMenuStripContentEvent(ToolStripItemCollection objectItem, ObjectPartInfo objPart)
        {
            if (objectItem == null)
                return;
            if (this.Nesting == null || this.Nesting.MaterialBlock != this)
                return;
            String curMaterialDescriptor = this.MaterialDescriptor;

            int curInd = 1;
            objectItem.Insert(curInd++, new ToolStripLabel(ConfigBase.Translation["Nesting.ChooseMaterialBlockGeometry.Diameter"] + " " + Math.Round(this.Diameter, 2).ToString() + "mm"));
            objectItem.Insert(curInd++, new ToolStripLabel(ConfigBase.Translation["Nesting.ChooseMaterialBlockGeometry.Height"] + ": " + Math.Round(this.Height, 2).ToString() + "mm"));
            if (Nesting.HideScaleFactors == false)
                objectItem.Insert(curInd++, new ToolStripLabel(Nesting.TranslateScaleFactorForDisplay(ScaleFactorDisplayType) + " " + Nesting.ConvertScaleFactorForDisplayString(this)));
            objectItem.Insert(curInd++, new ToolStripLabel(ConfigBase.Translation["Nesting.MaterialBlockID"] + ": " + MaterialBlockID));
            objectItem.Insert(curInd++, new ToolStripLabel(ConfigBase.Translation["Nesting.MaterialDescriptor"] + " " + curMaterialDescriptor));

            {
                String type = this.MaterialType;
                // TryTranslate replaces the type with its translation only when one exists;
                // otherwise the raw type name is shown.
                ConfigBase.Translation.TryTranslate("MaterialType." + type, ref type);
                objectItem.Insert(curInd++, new ToolStripLabel(ConfigBase.Translation["Nesting.MaterialType"] + " " + type));
            }
            {
                String col = this.MaterialColor;
                var desc = MaterialDescriptorInstance;
                bool MaterialColorTypeIsConfigurable = desc != null && desc.MaterialColorList != null && desc.MaterialColorList.Count > 1;
                // A colour line appears when a colour is set or the descriptor offers a choice; a
                // configurable colour with no value shows the translated "assign" prompt.
                if (String.IsNullOrEmpty(col) == false || MaterialColorTypeIsConfigurable == true)
                {
                    if (String.IsNullOrEmpty(col) == false)
                        DentalConfig.ConfigBase.Translation.TryTranslate("MaterialColor." + col, ref col);
                    else
                        col = ConfigBase.Translation["Nesting.AssignMaterialColor"];
                    if (MaterialColorTypeIsConfigurable == false)
                        objectItem.Insert(curInd++, new ToolStripLabel(ConfigBase.Translation["Nesting.MaterialColor"] + ": " + col));
                    else
                    {
                        ToolStripMenuItem item = new ToolStripMenuItem(ConfigBase.Translation["Nesting.MaterialColor"] + ": " + col);
                        foreach (var ct in desc.MaterialColorList)
                        {
                            // A local copy is captured so each button's click handler applies its
                            // own colour.
                            MaterialBlockColorType ctt = ct;
                            ToolStripButton newBtn = new ToolStripButton(ctt.ToString(), null,
                            (sender, args) =>
                            {
                                // Selecting a different colour marks the nesting as unwritten,
                                // re-assigns this block to the nesting, then refreshes colours and
                                // render effects; choosing the current colour does nothing.
                                if (String.Equals(this.MaterialColor, ctt.ColorName) == false)
                                {
                                    this.MaterialColor = ctt.ColorName;
                                    this.Nesting.NestingInvalidateWrittenStatus(true, false);
                                    this.Nesting.SetMaterialBlock(this, null, null);
                                    UpdateNestingColors();
                                    this.Nesting.UpdateRenderEffects();
                                }
                            });
                            item.DropDownItems.Add(newBtn);
                        }
                        if (MaterialColorTypeIsConfigurable)
                        {
                            item.Font = DentalHelperLib.SolverenToolStripRenderer.DefaultMenuItemFontHeadlineBold;
                            // The colour entry turns red when no colour is set or the set colour
                            // is not in the descriptor's list.
                            if (String.IsNullOrEmpty(this.MaterialColor) || desc.GetMaterialColorType(this.MaterialColor, false) == null)
                                item.ForeColor = System.Drawing.Color.Red;
                        }
                        objectItem.Insert(curInd++, item);
                    }
                }
            }
            if (MaterialBlockLotNr != null && MaterialBlockLotNr.Trim() != "")
                objectItem.Insert(curInd++, new ToolStripLabel(ConfigBase.Translation["Nesting.MaterialBlockLotNr"] + ": " + MaterialBlockLotNr));

            if (MaterialBlockSlotID != null && MaterialBlockSlotID.Trim() != "")
                objectItem.Insert(curInd++, new ToolStripLabel(ConfigBase.Translation["Nesting.MaterialBlockSlotID"] + ": " + MaterialBlockSlotID));
            // The block code is shown only when it differs from the descriptor name already listed
            // above.
            if (MaterialBlockCode != null && MaterialBlockCode != curMaterialDescriptor)
                objectItem.Insert(curInd++, new ToolStripLabel(ConfigBase.Translation["Nesting.MaterialBlockCode"] + ": " + MaterialBlockCode));

            if (String.IsNullOrWhiteSpace(MaterialBlockLabelSN) == false)
                objectItem.Insert(curInd++, new ToolStripLabel(ConfigBase.Translation["Nesting.MaterialBlockLabelSN"] + ": " + MaterialBlockLabelSN));
        }
        /// <summary>
        /// Starts from the configured material block colour and, when the descriptor defines a 3D
        /// colour for the current material colour, takes that RGB while keeping the configured
        /// alpha.
        /// </summary>
        public override void UpdateNestingColors()
        {
            var m = this.RenderMaterial;
            System.Drawing.Color matColor = ColorParams.GetColor("Nesting.MaterialBlock");
            {
                var desc = MaterialDescriptorInstance;
                if (desc != null)
                {
                    var col = desc.GetMaterialColorType(MaterialColor, true).ColorForMaterialBlock3D;
                    if (col != null)
                        matColor = System.Drawing.Color.FromArgb(matColor.A, col.Value);
                }
            }
            m.ColorDiffuse = matColor;
            m.ColorSpecular = ColorDiffuse;
            m.ColorAmbient = System.Drawing.Color.FromArgb(255, 20, 20, 20);
            m.ColorEmissive = System.Drawing.Color.FromArgb(255, 0, 0, 0);
            m.BackSideColorScaling = 1;
            m.ColorShininess = 0;
            this.RenderMaterial = m;
            // The pre-stamp-out block copy gets the same render material, with its own signed
            // opacity saved and restored so it keeps its visibility.
            if (this.Nesting.MaterialBlockBeforeFirstStampOut != null && this.Nesting.MaterialBlockBeforeFirstStampOut != this)
            {
                var opac = this.Nesting.MaterialBlockBeforeFirstStampOut.OpacitySignedWithVisibility;
                this.Nesting.MaterialBlockBeforeFirstStampOut.RenderMaterial = this.RenderMaterial;
                this.Nesting.MaterialBlockBeforeFirstStampOut.OpacitySignedWithVisibility = opac;
            }

            // When nesting display is not allowed the block is hidden; it is not made visible
            // again here.
            if (this.Nesting.NestingDisplayAllowed == false)
            {
                if (this.Visible == true)
                    this.Visible = false;
            }
        }
        /// <summary>
        /// Only an exact MaterialBlock uses the nesting-level lookup with itself as context;
        /// derived types go through the base implementation.
        /// </summary>
        public override double GetNestingParameterOrDefault(NestingParam p)
        {
            if (GetType() == typeof(MaterialBlock))
                return DentalNesting.Nesting.GetNestingParameterOrDefault(p, this);
            else
                return base.GetNestingParameterOrDefault(p);
        }

        /// <summary>
        /// Nesting queue is blocked only for confidential blocks that actually have vertices.
        /// </summary>
        public override bool IsNestingQueueForbiddenDueToConfidentialReasons { get { if (VertexCount > 0 && this.IsConfidential) return true; return false; } }
        #endregion

        #region "Functions"
        /// <summary>
        /// Common finishing step for every constructor: rebuilds metadata, mesh accelerators and
        /// visualizers, forces flat shading, and subscribes the context menu handler.
        /// </summary>
        private void InitBlock()
        {
            UpdateDescriptors();
            InitMeshAccelerators();
            if (this.Nesting != null)
            {
                this.Nesting.UpdateVisualizers();
            }

            FlatShadingOnly = true;
            FlatShadingOnlyParameter = 1;

            // Removing before adding keeps at most one subscription, because delegates to the same
            // method on the same instance compare equal.
            this.GetContextMenuStripContent -= new GetContextMenuStripContentEvent(MB_GetContextMenuStripContentEvent);
            this.GetContextMenuStripContent += new GetContextMenuStripContentEvent(MB_GetContextMenuStripContentEvent);
        }
        /// <summary>
        /// Deserialization skips constructors, so the menu handler is re-attached and metadata
        /// rebuilt here; the descriptor cache is non-serialized and reset to be sure.
        /// </summary>
        [OnDeserialized()]
        private void OnReconstructionDeserialized(StreamingContext context)
        {
            this.GetContextMenuStripContent -= new GetContextMenuStripContentEvent(MB_GetContextMenuStripContentEvent);
            this.GetContextMenuStripContent += new GetContextMenuStripContentEvent(MB_GetContextMenuStripContentEvent);

            _MaterialBlockTypeDescriptorCache = null;
            UpdateDescriptors();
        }

        #endregion
        #region Constructors
        private double m_diameter = double.NaN;
        public double Diameter { get { return m_diameter; } }

        public double Height
        {
            get { return m_height; }
        }

        /// <summary>
        /// Height reduced by the descriptor's filter tolerance when positive; e.g. height 20 with
        /// tolerance 0.5 gives 19.5.
        /// </summary>
        public double HeightForMaterialFilter
        {
            get
            {
                var materialDescriptor = this.MaterialDescriptorInstance;
                if (materialDescriptor != null && materialDescriptor.MaterialFilterHeightTolerance > 0)
                {
                    return Height - materialDescriptor.MaterialFilterHeightTolerance;
                }
                return Height;
            }
        }

        private double m_height = double.NaN;
        public double Length { get { return m_length; } }
        private double m_length = double.NaN;
        public double Width { get { return m_width; } }
        private double m_width = double.NaN;
        #region Dimension
        /// <summary>
        /// True only for a rectangular block: both sizes valid, positive and different; a square
        /// like 98.5 × 98.5 counts as round and is shown by diameter.
        /// </summary>
        public bool HasWidthAndLength
        {
            get
            {
                return !(
                          double.IsNaN(m_width)
                          || double.IsNaN(m_length)
                          || m_width <= 0
                          || m_length <= 0
                          || m_width == m_length
                      );
            }
        }

        /// <summary>
        /// The descriptor's display text wins; otherwise "LxWxH" or "DxH" with up to two decimals,
        /// e.g. 40, 19, 15.5 gives "40x19x15.5" followed by the translated unit.
        /// </summary>
        public string Dimension
        {
            get
            {
                var materialDescriptor = this.MaterialDescriptorInstance;
                if (materialDescriptor != null && materialDescriptor.DimensionForDisplay != null)
                {
                    return materialDescriptor.DimensionForDisplay;
                }

                if (HasWidthAndLength)
                    return string.Format("{0:0.##}x{1:0.##}x{2:0.##}{3}", Length, Width, Height, DentalConfig.ConfigBase.Translation["mm"]);
                else
                    return string.Format("{0:0.##}x{1:0.##}{2}", Diameter, Height, DentalConfig.ConfigBase.Translation["mm"]);
            }
        }
        /// <summary>
        /// Builds translated dimension names in the same order as Dimension, joined by the
        /// translated separator.
        /// </summary>
        public string DimensionUnit
        {
            get
            {
                var materialDescriptor = this.MaterialDescriptorInstance;
                if (materialDescriptor != null && materialDescriptor.DimensionUnitForDisplay != null)
                {
                    return materialDescriptor.DimensionUnitForDisplay;
                }
                IEnumerable<string> materialBlockDimensions = null;
                if (this.HasWidthAndLength)
                {
                    materialBlockDimensions = new[] { nameof(Length), nameof(Width), nameof(Height) };
                }
                else
                {
                    materialBlockDimensions = new[] { nameof(Diameter), nameof(Height) };
                }
                return string.Join(DentalConfig.ConfigBase.Translation[$"Nesting.MaterialBlock.Dimension.Separator"],
                    materialBlockDimensions.Select(e =>
                        DentalConfig.ConfigBase.Translation[$"Nesting.MaterialBlock.Dimension.{e}"]));


            }
        }

        #endregion
        /// <summary>
        /// NaN sizes count as 0, so the result is the largest known of diameter, length and width,
        /// or 0 when none is known.
        /// </summary>
        public double MaxDiameterWidthOrLength { get { return Math.Max(double.IsNaN(m_diameter) ? 0 : m_diameter, Math.Max(double.IsNaN(m_length) ? 0 : m_length, double.IsNaN(m_width) ? 0 : m_width)); } }

        /// <summary>
        /// Creates a block from nominal sizes; diameter starts as the width and is adjusted per
        /// geometry type. Contour files are extruded to the height, cuboids built from width and
        /// length, and other types built as a cylinder rotated by the type.
        /// </summary>
        public MaterialBlock(Nesting nesting, double width, double length, double height, bool addToViewer, MaterialBlockGeometryType geomType, string geometryFileName = null) : base(nesting)
        {
            this.m_diameter = width;
            this.m_length = length;
            this.m_width = width;
            this.m_height = height;

            if (geomType == MaterialBlockGeometryType.ContourFile)
            {
                // Relative contour paths are resolved under the library's nesting folder; a
                // missing parameter, file or resulting mesh throws.
                if (String.IsNullOrEmpty(geometryFileName))
                    throw new Exception("ContourFile-Parameter not set");
                string cflnm = geometryFileName;
                if (Path.IsPathRooted(cflnm) == false)
                {
                    cflnm = ApplicationSettings.LibDir + "\\nesting\\" + cflnm;
                }
                if (File.Exists(cflnm) == false)
                    throw new Exception("Missing ContourFile: " + cflnm);
                using (DentalBaseDotNet.ViewerObject tmpObj = new DentalBaseDotNet.ViewerObject(this.Scene, cflnm, false, false))
                {
                    GreenBody gb = GreenBody.CreateFromContour(this.Scene, tmpObj, Height, false);
                    if (gb == null || gb.TriangleCount == 0)
                        throw new Exception("Could not create contour mesh");
                    OBox3 bbx = gb.GetBoundingBoxO_XY(Vec3.AxisZ, Vec3.AxisX);
                    // Missing sizes come from the contour's box, rounded to 0.5: an axis of length
                    // 9.87 gives 9.87 · 4 = 39.48 → 39 → 19.5.
                    if (double.IsNaN(m_width) || double.IsInfinity(m_width))
                        m_width = Math.Round(bbx.GetAxis(0).GetLength() * 4) / 2;
                    if (double.IsNaN(m_length) || double.IsInfinity(m_length))
                        m_length = Math.Round(bbx.GetAxis(1).GetLength() * 4) / 2;
                    m_diameter = Math.Max(Width, Length);
                    SetMeshFrom(gb, false, true);
                    if (addToViewer) this.Scene.AddObject(this);
                    InitBlock();
                }
            }
            else if (geomType == MaterialBlockGeometryType.Cuboidal || geomType == MaterialBlockGeometryType.CuboidalSlot)
            {
                // Cuboid width falls back to the diameter, then the length, and throws when
                // neither is known; length then defaults to width.
                if (double.IsNaN(m_width))
                {
                    if (!double.IsNaN(m_diameter))
                        m_width = m_diameter;
                    else if (!double.IsNaN(m_length))
                        m_width = m_length;
                    else
                        throw new Exception("Invalid Material Block Size in Configuration File!");
                }
                if (double.IsNaN(m_length))
                    m_length = m_width;
                GreenBody gb = GreenBody.CreateCuboidal(this.Scene, Width, Length, Height, false);
                // Plain cuboids are shifted so the centre's projection onto the −X face plane
                // lands at the origin; slot cuboids keep their generated position.
                if (geomType == MaterialBlockGeometryType.Cuboidal)
                {
                    ABox3 bb = gb.BoundingBox;
                    DentalBaseDotNet.Vec3 proj_zto0 = bb.GetPlane(-Vec3.AxisX).projectPoint(bb.Center);
                    gb.Transform(Matrix4.Translation(-proj_zto0));
                    gb.ApplyTransformationToMesh();
                }
                m_diameter = Math.Max(Width, Length);
                SetMeshFrom(gb, false, true);
                if (addToViewer) this.Scene.AddObject(this);
                InitBlock();
            }
            else
            {
                // Cylinder diameter falls back to width, then length, and throws when none is
                // known; width and length are then set equal to the diameter.
                if (double.IsNaN(m_diameter))
                {
                    if (!double.IsNaN(m_width))
                        m_diameter = m_width;
                    else if (!double.IsNaN(m_length))
                        m_diameter = m_length;
                    else
                        throw new Exception("Invalid Material Block Size in Configuration File!");
                }
                m_width = m_diameter;
                m_length = m_diameter;

                // Built from radius = diameter/2; the switch rotates its Z axis onto the axis
                // named by the geometry type, and the rotation is baked into the mesh.
                var gb = GreenBody.CreateCircular(this.Scene, m_diameter * 0.5, height, false);
                if (gb != null)
                {
                    switch (geomType)
                    {
                        case MaterialBlockGeometryType.CylindricalXRight:
                            gb.MatrixToWorld *= Matrix4.Rotation(Vec3.AxisZ, Vec3.AxisX);
                            break;
                        case MaterialBlockGeometryType.CylindricalXLeft:
                            gb.MatrixToWorld *= Matrix4.Rotation(Vec3.AxisZ, -Vec3.AxisX);
                            break;
                        case MaterialBlockGeometryType.CylindricalYRight:
                            gb.MatrixToWorld *= Matrix4.Rotation(Vec3.AxisZ, Vec3.AxisY);
                            break;
                        case MaterialBlockGeometryType.CylindricalYLeft:
                            gb.MatrixToWorld *= Matrix4.Rotation(Vec3.AxisZ, -Vec3.AxisY);
                            break;
                        case MaterialBlockGeometryType.CylindricalZRight:
                            gb.MatrixToWorld *= Matrix4.Rotation(Vec3.AxisZ, Vec3.AxisZ);
                            break;
                        case MaterialBlockGeometryType.CylindricalZLeft:
                            gb.MatrixToWorld *= Matrix4.Rotation(Vec3.AxisZ, -Vec3.AxisZ);
                            break;
                    }
                    gb.ApplyTransformationToMesh();
                }
                if (gb != null)
                {
                    SetMeshFrom(gb, false, true);
                }
            }
            if (addToViewer)
                this.Scene.AddObject(this);
            InitBlock();

            // Written after InitBlock, so UpdateDescriptors' metadata clear does not remove it.
            SetMeshData_Matrix4("MaterialBlockGenerationMatrix", Matrix4.Identity);
        }

        /// <summary>
        /// Uses the nearest surface point: within 0.001 of it counts as inside; otherwise inside
        /// when the offset points against the surface normal.
        /// </summary>
        public bool containsPoint(Vec3 p)
        {
            ObjectPartInfo ni = findNearestPoint(p);
            if (ni == null) return false;
            Vec3 d = p - ni.LocationGlobal;
            if (d.Length <= 0.001)
                return true;
            if (ni.NormalGlobal.Dot(d) < 0) return true;
            return false;
        }

        /// <summary>
        /// A box is contained when all corners and the centre are inside and no edge hits the
        /// surface, ignoring 0.01 at each edge end so touching corners don't count as hits. An
        /// empty box counts as contained.
        /// </summary>
        public bool containsBox(DentalBaseDotNet.OBox3 box)
        {
            if (box.IsEmpty) return true;

            foreach (Vec3 corner in box.Corners)
            {
                if (this.containsPoint(corner) == false)
                    return false;
            }
            foreach (LineSegment edge in box.Edges)
            {
                Ray ray = new Ray(edge.Start, edge.End - edge.Start);
                if (findRayIntersection(ray, 0.01, edge.Length - 0.01) != null)
                    return false;
            }
            if (containsPoint(box.Center) == false) return false;
            return true;
        }

        /// <summary>
        /// Tests the object's oriented box scaled to half height; a null object counts as
        /// contained.
        /// </summary>
        public bool containsObject(ViewerObject obj)
        {
            if (obj == null) return true;

            return containsBox(obj.BoundingBoxO.GetScaled(new Vec3(1, 1, 0.5)));
        }
        #endregion
        #region FreeMaterial

        /// <summary>
        /// NaN until an estimate is computed; FreeMaterialEstimate falls back to the full block
        /// volume while it is NaN.
        /// </summary>
        double _freeMaterialEstimate = double.NaN;

        /// <summary>
        /// Estimates free material as a 2D area times Height, when Height is finite and positive;
        /// an empty mesh resets to NaN. Metadata is rebuilt afterwards so the new value is stored.
        /// </summary>
        public void UpdateFreeMaterialEstimate()
        {
            if (ApplicationSettings.NestingNeedFreeMaterialEstimate == false)
                return;
            if (this.TriangleCount == 0)
            {
                _freeMaterialEstimate = double.NaN;
            }
            else
            {
                _freeMaterialEstimate = GreenBody.EstimateFreeMaterial2D(this, null, null, null);
                double f = Height;
                if (double.IsNaN(f) == false && !double.IsInfinity(f) && f > 0)
                {
                    _freeMaterialEstimate *= f;
                }
            }
            UpdateDescriptors();
        }
        #endregion
        #region Material Image Mask

        /// <summary>
        /// Loads a new Bitmap from the descriptor's mask file on each call, so the caller owns and
        /// should dispose it; null when there is no descriptor or file, or loading fails.
        /// </summary>
        public System.Drawing.Bitmap ForbiddenAreaImageMaskGeneral
        {
            get
            {
                MaterialBlockTypeDescriptor desc = this.MaterialDescriptorInstance;
                if (desc != null)
                {
                    if (desc.ImpossibleAreaMask != null && File.Exists(desc.ImpossibleAreaMask))
                    {
                        try
                        {
                            return new System.Drawing.Bitmap(desc.ImpossibleAreaMask);
                        }
                        catch (System.Exception ex)
                        {
                            ErrorReporting.HandleException(ex, false);
                        }
                    }
                }
                return null;
            }
        }
        #endregion
        #region Nesting
        /// <summary>
        /// Cuts the given reconstructions out of the block, then rebuilds metadata, visualizers,
        /// texture and colours; it returns without change for an empty list or empty mesh.
        /// </summary>
        public void RemoveReconstructionMaterialFromBlock(List<Reconstruction> recs, NestingCollisionObject mergedCollider)
        {
            if (recs == null || recs.Count == 0 || this.TriangleCount == 0) return;
            double maxA = 0;
            double maxB = 0;
            if (Nesting != null && Nesting.CurrentMachineDescriptor != null)
            {
                // Machine stamp-out angles, limited by material parameters, are converted from
                // degrees to radians.
                maxA = Nesting.LimitMachineAngleByMaterialParametersA(Nesting.CurrentMachineDescriptor.MaxStampOutAngleA) / 180 * Math.PI;
                maxB = Nesting.LimitMachineAngleByMaterialParametersB(Nesting.CurrentMachineDescriptor.MaxStampOutAngleB) / 180 * Math.PI;
            }

            double maxAngle = Math.Max(maxA, maxB);

            // A single pass along world Z is used without a nesting or machine, when the larger
            // angle is at most 0.001 rad, or when the machine does not stamp out in bridge
            // direction.
            if (Nesting == null || maxAngle <= 0.001 || Nesting.CurrentMachineDescriptor == null || !Nesting.CurrentMachineDescriptor.StampOutInBridgeDirection)
            {
                List<DentalBaseDotNet.GreenBody.RemoveMaterialProperties> lstProps;
                lstProps = new List<DentalBaseDotNet.GreenBody.RemoveMaterialProperties>(recs.Count);
                foreach (Reconstruction rec in recs)
                {
                    // Fixed reconstructions are skipped both when collecting cut properties and
                    // when notifying completion.
                    if(rec is FixedReconstructions == false)
                        lstProps.Add(rec.GenerateRemoveMaterialProperties(true));
                }
                if (lstProps.Count == 0) return;

                try
                {
                    DentalBaseDotNet.GreenBody.RemoveMaterial(this, Vec3.AxisZ,
                        lstProps, mergedCollider, null, this.GetNestingParameterOrDefault(NestingParam.StampOutAlgorithm3D) == 1);
                    foreach (Reconstruction rec in recs)
                    {
                        if (rec is FixedReconstructions == false)
                            rec.OnRemoveReconstructionMaterialFromBlockDone(this, Vec3.AxisZ);
                    }
                }
                catch (Exception ex)
                {
                    ErrorReporting.HandleException(ex, false);
                    // On failure the error is reported and the method returns before the refresh
                    // steps at the end.
                    return;
                }
            }
            else
            {
                // Tilted stamp-out: each reconstruction is cut separately along its own stamp-out
                // axis, with the mesh transformation baked in before each cut.
                HashSet<Reconstruction> recs_done = new HashSet<Reconstruction>();
                for (int i = 0; i < recs.Count; i++)
                {
                    Reconstruction rec = recs[i];

                    if (rec is MaterialBlock == false && !recs_done.Contains(rec) && rec is FixedReconstructions == false)
                    {
                        List<DentalBaseDotNet.GreenBody.RemoveMaterialProperties> lstProps;
                        lstProps = new List<DentalBaseDotNet.GreenBody.RemoveMaterialProperties>(recs.Count);
                        Vec3 recAxisZ = rec.CalculateStampOutAxis();
                        lstProps.Add(rec.GenerateRemoveMaterialProperties(true));

                        try
                        {
                            this.ApplyTransformationToMesh();
                            DentalBaseDotNet.GreenBody.RemoveMaterial(this, recAxisZ,
                                lstProps, mergedCollider, null, this.GetNestingParameterOrDefault(NestingParam.StampOutAlgorithm3D) == 1);
                            rec.OnRemoveReconstructionMaterialFromBlockDone(this, recAxisZ);
                        }
                        catch (Exception ex)
                        {
                            ErrorReporting.HandleException(ex, false);
                            return;
                        }
                    }
                }
            }
            InitBlock();
            if (this.Nesting != null)
                this.Nesting.UpdateVisualizers();
            UpdateTexture();

            UpdateNestingColors();
        }

        /// <summary>
        /// Convenience overload that wraps a single reconstruction in a list.
        /// </summary>
        public void RemoveReconstructionMaterialFromBlock(Reconstruction rec, NestingCollisionObject mergedCollider)
        {
            List<Reconstruction> tmp = new List<Reconstruction>();
            tmp.Add(rec);
            RemoveReconstructionMaterialFromBlock(tmp, mergedCollider);
        }

        /// <summary>
        /// Material blocks do nothing here; their confidentiality is set in UpdateDescriptors from
        /// the file extension.
        /// </summary>
        internal override void IsConfidentialSetActivateByInputDataIfRequired()
        {
        }
        #endregion
    }
}
