/*
 * Holds the serializable CNC setup (product name and version, interop settings, strategies,
 * machine list and defaults copied from application settings), and derives from reconstructions or
 * production units a RunCNCConstruction that records which kinds of dental parts a job contains.
 * The path, Nesting and list overloads of GetRunCNCConstructions all end in the list overload.
 * That overload walks the parts of each reconstruction, reads per-part mesh data keyed by
 * sub-object id, and sets flags, type names, tooth numbers and a mean location.
 * GetRunCNCConstructionForProductionUnit sends a single merged part through the same path, and
 * otherwise derives the flags from part and tooth types.
 * DefaultMachineWithToolPathCalculationPossible picks a machine, and IsRunCNCImmediateProduction
 * decides from a machine flag and strategy parameter selections whether immediate production
 * applies.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DentalBaseDotNet;
using DentalData;
using DentalNesting.InterOp;
using System.Collections.Generic;

namespace DentalNesting
{
    /// <summary>
    /// This class describes the CNC equipment the selection which CNC device should be used
    /// </summary>
    [Serializable]
    [welnodor.GenerateXmlSerializerIncludeAttribute]
    public class RunCNCSettings
    {
        /// <summary>
        /// Runtime-only fallback name: excluded from both binary and XML serialization, so it is
        /// lost on a round trip and must be set again after loading.
        /// </summary>
        [NonSerialized]
        [XmlIgnore]
        public string NameInternal;
        /// <summary>
        /// Explicitly assigned name; when it is non-null it takes precedence over NameInternal.
        /// </summary>
        public string _Name;
        /// <summary>
        /// Returns _Name when it is set and NameInternal otherwise, so assigning null through this
        /// setter makes the fallback visible again.
        /// </summary>
        public string Name
        {
            get
            {
                if (_Name != null) return _Name;
                return NameInternal;
            }
            set
            {
                _Name = value;
            }
        }

        /// <summary>
        /// Zero -> no minimum requirement, otherwise minimum requirement for welnodor.TraceToFile.Build; print in log file with e.g. "WelnodorEngineBuild: 12345" and this PNP must have this or a higher build to use this machine, otherwise the machine description is ignored
        /// </summary>
        public int? MinEngineBuild { get; set; }
        /// <summary>
        /// Follows the XmlSerializer ...Specified convention, so the MinEngineBuild element is
        /// written only when a value is present.
        /// </summary>
        public bool MinEngineBuildSpecified { get { return MinEngineBuild != null; } }

        /// <summary>
        /// Zero -> no maximum requirement, otherwise maximum requirement for welnodor.TraceToFile.Build; print in log file with e.g. "WelnodorEngineBuild: 12345" and this PNP must have this or a lower build to use this machine, otherwise the machine description is ignored
        /// </summary>
        public int? MaxEngineBuild { get; set; }
        /// <summary>
        /// Same ...Specified pattern as above: a null MaxEngineBuild is left out of the XML.
        /// </summary>
        public bool MaxEngineBuildSpecified { get { return MaxEngineBuild != null; } }
        public string CNCProductName;
        public string CNCProductVersion;
        /// <summary>
        /// Serialized interop configuration object; its contents are defined by CNCInteropSettings.
        /// </summary>
        public CNCInteropSettings CNCInteropSettings;
        /// <summary>
        /// Backing field for the interop interface; it is runtime state and is excluded from both
        /// serializers.
        /// </summary>
        [XmlIgnore]
        [NonSerialized]
        NestingInteropInterface _NestingInteropInterface;
        /// <summary>
        /// Marked XmlIgnore as well, so only code can attach the interface to a loaded settings
        /// object.
        /// </summary>
        [XmlIgnore]
        public NestingInteropInterface NestingInteropInterface
        {
            get
            {
                return this._NestingInteropInterface;
            }
            set
            {
                this._NestingInteropInterface = value;
            }
        }
        /// <summary>
        /// Initial value is read from the application settings when the instance is constructed; an
        /// XML file that contains this element overrides it after deserialization.
        /// </summary>
        public bool NestingInterOpImportUnknownMachines = DentalData.Config.ApplicationSettings.NestingInterOpImportUnknownMachines;
        /// <summary>
        /// Serialized as a MachineToolTypes element with one type child per entry; a new instance
        /// starts with the two listed defaults.
        /// </summary>
        [XmlArray("MachineToolTypes")]
        [XmlArrayItem("type")]
        public List<string> MachineToolTypes = new List<string>() { "Undefined", "Sphere" };

        public bool VeneersAreInlays = true;
        /// <summary>
        /// Defaults to a fixed dispatch name only when the viewer customer id is 2 and to null
        /// otherwise; the id is read at construction time.
        /// </summary>
        public string CNCProductFunc = ((DentalBaseDotNet.Viewer.CustomerID == 2) ? "ZZ1" : null); // Name to dispatch multiple files
        public ProcessWindowStyle WindowStyle;
        /// <summary>
        /// This flag and the next one take their defaults from application settings when the object
        /// is created, like the other setting-initialised fields below.
        /// </summary>
        public bool ShowMachineConfigurator = DentalData.Config.ApplicationSettings.NestingShowMachineConfigurator;
        public bool ShowMachineToolSetConfigurator = DentalData.Config.ApplicationSettings.NestingShowMachineToolSetConfigurator;
        /// <summary>
        /// Written under the element name Strategies rather than the field name.
        /// </summary>
        [XmlArray("Strategies")]
        public List<CNCStrategyDescriptor> StrategiesFromXmlForAll = new List<CNCStrategyDescriptor>(); //used for xml serialization only
        public List<MachineDescriptor> Machines = new List<MachineDescriptor>();

        /// <summary>
        /// These capability flags start as false and are only true when a loaded configuration sets
        /// them.
        /// </summary>
        public bool SimulationFileGeneratorAvailable = false;
        public bool DisconnectAfterMillingPercentageSupported = false;
        public bool DisconnectAfterMillingMultiType = false;
        /// <summary>
        /// Default taken from application settings at construction; deserialized XML replaces it
        /// only if the element is present.
        /// </summary>
        public bool UseShellExecute = DentalData.Config.ApplicationSettings.NestingCAMSoftwareUseExecutableUseShellExecute;
        public string DefaultArguments = DentalData.Config.ApplicationSettings.NestingCAMSoftwareExecutableArguments;
        public string FileName;

        /// <summary>
        /// Returns constructions with reconstruction parts allocated as best as possible for the current nesting data
        /// </summary>
        /// <returns></returns>
        public static List<RunCNCConstruction> GetRunCNCConstructions(string fname)
        {
            // A missing file gives null rather than an empty list, so callers must check for null.
            if (!File.Exists(fname))
            {
                return null;
            }

            // A temporary Nesting is created only to host the import and is disposed when the
            // block ends; the returned constructions are built before disposal.
            using (Nesting nest = new Nesting(true, null))
            {
                MaterialBlock sourceBlock = null;
                // The material block out value is not used further here; only the imported
                // reconstruction list goes on to the list overload.
                return GetRunCNCConstructions(FixedReconstructions.ImportReconstructionsFromMaterialBlockFile(nest, true, fname, out sourceBlock, false, true, true, true, null, null, null));
            }
        }

        /// <summary>
        /// Returns constructions with reconstruction parts allocated as best as possible for the current nesting data
        /// </summary>
        /// <returns></returns>
        public static List<RunCNCConstruction> GetRunCNCConstructions(Nesting nest)
        {
            // Null input gives null, matching the other overloads.
            if (nest == null)
            {
                return null;
            }
            return GetRunCNCConstructions(nest.Reconstructions);
        }

        /// <summary>
        /// returns valid CNC constructions for the given reconstructions
        /// </summary>
        /// <param name="recos"></param>
        /// <returns></returns>
        public static List<RunCNCConstruction> GetRunCNCConstructions(List<Reconstruction> recos)
        {
            // Null or empty input returns null, but a non-empty list whose reconstructions all
            // have no parts returns an empty list, because those reconstructions are skipped
            // below.
            if (recos == null || recos.Count == 0)
            {
                return null;
            }

            List<RunCNCConstruction> resultList = new List<RunCNCConstruction>();

            // Builds one RunCNCConstruction per reconstruction that has at least one part; the
            // output order follows the input order.
            foreach (Reconstruction currentReconstruction in recos)
            {
                // NID and the fallback reconstruction type are both read from mesh data keyed by
                // the first part's sub-object id; a missing NID value becomes 0.
                int nid = 0;
                if (currentReconstruction.PartsInGlobalCS.Count == 0)
                {
                    continue;
                }
                nid = currentReconstruction.GetMeshData_Int("SubObject_NID_" + currentReconstruction.PartsInGlobalCS[0].SubObjectID).GetValueOrDefault(0);

                // The stamp-out distance is the larger of the two minimum distances, e.g. block
                // 0.5 and reconstruction 1.2 give 1.2.
                RunCNCConstruction tmp = new RunCNCConstruction
                {
                    NID = nid,
                    Name = currentReconstruction.Name,
                    MaterialStampOutDistance = Math.Max(currentReconstruction.BlockMinmumDistance, currentReconstruction.ReconstructionMinimumDistance)
                };

                //Execute direct in case of elements info stored in the meshs.
                ReconstructionType originalConstructionType = ReconstructionType.Nothing;
                // Fallback type for parts that carry no type of their own; any exception during
                // the lookup is swallowed and leaves ReconstructionType.Nothing.
                try
                {
                    originalConstructionType = (ReconstructionType)currentReconstruction.GetMeshData_Int("SubObject_ReconstructionType_" + currentReconstruction.PartsInGlobalCS[0].SubObjectID).GetValueOrDefault(0);
                }
                catch (Exception) { }

                tmp.NestingDataImportInfo = currentReconstruction.NestingDataImportInfo;
                tmp.NestingDataImportType = currentReconstruction.NestingDataImportType;
                tmp.NestingDataImportWarningString = currentReconstruction.NestingDataImportWarningString;
                tmp.InvalidSupportCount = currentReconstruction.InvalidSupportCount;
                tmp.NestingConstructionGUID = currentReconstruction.NestingConstructionGUID;
                tmp.NestingMatrix = currentReconstruction.NestingMatrix;

                // Fresh collections per construction; ToothNumbers is replaced later by the
                // deduplicated tooth number list.
                tmp.ConstructionTypes = new HashSet<string>();
                tmp.ToothPartTypes = new HashSet<ToothPartType>();
                tmp.ToothNumbers = new List<int>(); 
                // Running sum and count for the mean location; divided after the part loop.
                Vec3 centerPoint = Vec3.Zero;
                int centerPointCounter = 0;
                int occlusalPartCount = 0;
                List<int> bridgeNrList = new List<int>();
                List<int> toothNrList = new List<int>();
                // Set by model creator and adapted base parts; when true it disables the
                // count-based bridge rule after the loop.
                bool hasModelFormerParts = false;

                // Computed once for the whole reconstruction before the loop, so a prosthetic
                // tooth part is reclassified as MergedBridge even if the Bridge part comes after
                // it.
                bool hasMergedBridgeOrWaxupOrPonticOrToothWithoutPartialDenture = currentReconstruction.PartsInGlobalCS.Any(part => part.ToothPartType == ToothPartType.Bridge);
                foreach (Reconstruction.Part currentPart in currentReconstruction.PartsInGlobalCS)
                {
                    // Prefers the bottom centre and falls back to the centre of gravity; a part
                    // where both are NaN or infinite adds nothing to the mean.
                    Vec3 loc = currentPart.centerOfBottom;
                    if (loc.isNaN_Or_Infinity)
                        loc = currentPart.centerOfGravity;
                    if (!loc.isNaN_Or_Infinity)
                    {
                        centerPoint += loc;
                        centerPointCounter++;
                    }
                    // Only positive tooth numbers and bridge indices count, and each is stored
                    // once; e.g. parts with teeth 11, 11 and 21 give the list [11, 21].
                    if (currentPart.ToothNumber > 0 && toothNrList.Contains(currentPart.ToothNumber) == false)
                        toothNrList.Add(currentPart.ToothNumber);
                    if (currentPart.ElementIndexInBridge > 0 && bridgeNrList.Contains(currentPart.ElementIndexInBridge) == false)
                        bridgeNrList.Add(currentPart.ElementIndexInBridge);
                    if (currentPart.surfaceType == SurfaceType.Occlusial)
                        occlusalPartCount++;
                    // Starts from the part's own numeric type; cts is the part's type string and
                    // may be replaced below by a normalised name.
                    ReconstructionType currentType = (ReconstructionType)currentPart.recoType;
                    if (currentPart.ToothPartType.HasValue)
                    {
                        tmp.ToothPartTypes.Add(currentPart.ToothPartType.Value);
                    }

                    string cts = currentPart.typeString;
                    // Resolution order for an untyped part: the part's own mesh type, then the
                    // reconstruction fallback type; in the fallback case cts is overwritten only
                    // when it is empty. Exceptions keep whatever was resolved so far.
                    if (currentType == ReconstructionType.Nothing)
                    {
                        try
                        {
                            currentType = (ReconstructionType)currentReconstruction.GetMeshData_Int("SubObject_ReconstructionType_" + currentPart.SubObjectID).GetValueOrDefault(0);
                            if (currentType != ReconstructionType.Nothing)
                            {
                                cts = currentType.ToString();
                            }
                            else
                            {
                                currentType = originalConstructionType;
                                if (string.IsNullOrEmpty(cts))
                                {
                                    cts = currentType.ToString();
                                }
                            }
                        }
                        catch (Exception) { }
                    }
                    // Checked on the resolved type, so a mockup type found through mesh data also
                    // counts.
                    if (ReconstructionType.ReconstructedMockupTooth == currentType)
                    {
                        tmp.HasMockupTooth = true;
                    }
                    //Read the save file name and strip path info.
                    if (currentPart.saveFileName != null && currentPart.saveFileName != "")
                    {
                        // Each part with a save file name overwrites the construction name, so the
                        // last such part wins; if extracting the file name throws, the raw value
                        // is used.
                        try
                        {
                            tmp.Name = Path.GetFileName(currentPart.saveFileName);
                        }
                        catch (Exception)
                        {
                            tmp.Name = currentPart.saveFileName;
                        }
                    }

                    // Attachment and gingiva flags are sticky: once any part sets them they stay
                    // true for the construction.
                    if (currentPart.IsAttachment)
                    {
                        tmp.HasAttachments = true;
                    }
                    if (currentPart.HasVirtualGingivaDesign)
                    {
                        tmp.HasVirtualGingiva = true;
                    }
                    // The per-part strategy hint is preferred; the external-import key is used
                    // only when the first is blank. Only a non-blank hint is stored, so the last
                    // part with a hint wins.
                    string _ProductionStrategyHint = currentReconstruction.GetMeshData_String("SubObject_BlankProductionStrategy_" + currentPart.SubObjectID);
                    if (string.IsNullOrWhiteSpace(_ProductionStrategyHint))
                    {
                        _ProductionStrategyHint = currentReconstruction.GetMeshData_String("SubObject_ExternalImportedNesting_BlankProductionStrategy_" + currentPart.SubObjectID);
                    }
                    if (!string.IsNullOrWhiteSpace(_ProductionStrategyHint))
                    {
                        tmp.ProductionStrategyHint = _ProductionStrategyHint;
                    }

                    // Any part with a stored pre-reduced tooth file name marks the construction as
                    // having a cutback library.
                    if (!string.IsNullOrEmpty(currentReconstruction.GetMeshData_String("SubObject_PreReducedToothFileName_" + currentPart.SubObjectID)))
                        tmp.HasCutbackLibrary = true;

                    // Either a positive mesh flag or the part's own nullable flag is enough; both
                    // missing count as no waxup bottom.
                    int? iWaxupBottom = currentReconstruction.GetMeshData_Int("SubObject_IsWaxupBottom_" + currentPart.SubObjectID);
                    if (iWaxupBottom.GetValueOrDefault(0) > 0 || currentPart.HasWaxupBottom.GetValueOrDefault(false))
                    {
                        tmp.HasWaxupBottom = true;
                    }

                    //determine part type with respect to grouping parts into multi parts to be produced with one bur (for example bridge frames and partial framework - which are 2 construction and 1 part)
                    if (currentPart.recoType == (int)ReconstructionType.Bridge && (ToothPartTypeCollection.MergedBridgesOrWaxupsOrPonticsOrTeethExcludingSubstructuresAndOtherAppliances.Contains(currentPart.ToothPartType ?? 0)
                        || currentPart.ToothPartType == ToothPartType.Bridge))
                    {
                        // A Bridge-typed part counts as a prosthetic tooth bridge when its part
                        // type is Bridge or one of the merged bridge types; a null part type is
                        // checked as enum value 0.
                        tmp.HasProstheticToothBridge = true;
                        tmp.IsBridge = true;
                    }
                    else if (currentPart.ToothPartType == ToothPartType.Bridge)
                    {
                        tmp.IsBridge = true;
                        // Under-bridge lookup: the per-part value is used first, then the
                        // reconstruction-wide value, then -1. E.g. per-part missing and global 1
                        // gives 1 > 0, so true; both missing give -1, so false.
                        if (((int?)currentReconstruction.GetMeshData_Int("SubObject_AdaptedProstheticBaseIsUnderBridge_" + currentPart.SubObjectID).GetValueOrDefault(currentReconstruction.GetMeshData_Int("SubObject_AdaptedProstheticBaseIsUnderBridge").GetValueOrDefault(-1))).GetValueOrDefault(0) > 0)
                        {
                            tmp.HasProstheticToothBridge = true;
                        }
                    }
                    // Each part enters only one branch of this chain, in the order written. Model
                    // creator parts are matched by a surface type between Substructure and Jig
                    // inclusive, or by a model builder part type.
                    if (((int)currentPart.surfaceType >= (int)ProcessingOps.IncludingPartTypes.Substructure && (int)currentPart.surfaceType <= (int)ProcessingOps.IncludingPartTypes.Jig) || (currentPart.ToothPartType.HasValue && ToothPartTypeCollection.ModelBuilderResults.Contains(currentPart.ToothPartType.Value)))
                    {
                        // Marking model former parts stops several teeth or occlusal parts from
                        // turning the construction into a bridge after the loop.
                        tmp.HasModelCreatorParts = true;
                        if (string.IsNullOrWhiteSpace(cts) && currentPart.ToothPartType.HasValue)
                        {
                            // A blank type string falls back to the part type name, so the
                            // construction type set still gets a name.
                            cts = currentPart.ToothPartType.Value.ToString();
                        }
                        hasModelFormerParts = true;
                        tmp.ConstructionTypes.Add(cts);
                    }
                    else if ((!string.IsNullOrEmpty(cts) && string.Equals(cts, "PreManufacturedDenture", StringComparison.InvariantCultureIgnoreCase)) || currentPart.recoType == (int)ReconstructionType.PreManufacturedDenture)
                    {
                        // Matched either by name, case-insensitively, or by numeric type; the
                        // stored name is normalised to the canonical spelling.
                        tmp.HasPreManufacturedDenture = true;
                        cts = "PreManufacturedDenture";
                        tmp.ConstructionTypes.Add(cts);
                    }
                    else if ((int)currentPart.surfaceType == (int)ProcessingOps.IncludingPartTypes.ProstheticTooth || (!string.IsNullOrEmpty(cts) && string.Equals(cts, "ProstheticTooth", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // Depends on part order: a tooth part is ignored only if an earlier part
                        // has already set the base or monoblock flag, so a tooth before its base
                        // is still recorded.
                        if (!tmp.HasProstheticBase && !tmp.HasProstheticMonoblock)
                        {
                            if (hasMergedBridgeOrWaxupOrPonticOrToothWithoutPartialDenture)
                            {
                                // With a Bridge part anywhere in the reconstruction, prosthetic
                                // teeth are treated as one merged bridge instead of single teeth.
                                tmp.HasProstheticToothBridge = true;
                                tmp.IsBridge = true;
                                cts = "MergedBridge";
                            }
                            else
                            {
                                tmp.HasProstheticTeeth = true;
                                // A missing alignment matrix falls back to Matrix4.Zero, so only a
                                // stored matrix with a positive Det3 marks the tooth as a preform.
                                var mat = currentReconstruction.GetMeshData_Matrix4("SubObject_ProstheticToothBlankHolderAlignmentMatrix_" + currentPart.SubObjectID).GetValueOrDefault(Matrix4.Zero);
                                if (mat.Det3 > 0)
                                {
                                    tmp.HasPreform = true;
                                }
                                cts = "ProstheticTooth";
                            }
                            tmp.ConstructionTypes.Add(cts);
                        }
                    }
                    else if (!string.IsNullOrEmpty(cts) && string.Equals(cts, "ProstheticMonoblock", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Monoblock and base-with-teeth set the same flag but keep different type
                        // names in ConstructionTypes.
                        tmp.HasProstheticMonoblock = true;
                        cts = "ProstheticMonoblock";
                        tmp.ConstructionTypes.Add(cts);
                    }
                    else if (!string.IsNullOrEmpty(cts) && string.Equals(cts, "ProstheticBaseWithTeeth", StringComparison.InvariantCultureIgnoreCase))
                    {
                        tmp.HasProstheticMonoblock = true;
                        cts = "ProstheticBaseWithTeeth";
                        tmp.ConstructionTypes.Add(cts);
                    }
                    else if ((int)currentPart.surfaceType == (int)ProcessingOps.IncludingPartTypes.AdaptedProstheticBase || (!string.IsNullOrEmpty(cts) && string.Equals(cts, "AdaptedProstheticBase", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // Like model creator parts, an adapted base sets hasModelFormerParts; its
                        // under-bridge flag uses the same per-part, then global, then -1 lookup as
                        // above.
                        tmp.HasProstheticBase = true;
                        if (((int?)currentReconstruction.GetMeshData_Int("SubObject_AdaptedProstheticBaseIsUnderBridge_" + currentPart.SubObjectID).GetValueOrDefault(currentReconstruction.GetMeshData_Int("SubObject_AdaptedProstheticBaseIsUnderBridge").GetValueOrDefault(-1))).GetValueOrDefault(0) > 0)
                        {
                            tmp.HasProstheticBaseUnderBridge = true;
                        }
                        hasModelFormerParts = true;
                        tmp.ConstructionTypes.Add(cts);
                    }
                    else if ((int)currentPart.surfaceType == (int)ProcessingOps.IncludingPartTypes.AdaptedProstheticBasePocket)
                    {
                        // nothing to do - just mill the base and make a hole at the right position
                    }
                    else if (!string.IsNullOrEmpty(cts) && string.Equals(cts, "ProstheticBasePocket", StringComparison.InvariantCultureIgnoreCase))
                    {
                    }
                    else
                    {
                        // Remaining parts: partial framework first, then overpress, then the
                        // general crown, inlay, splint and channel rules.
                        if (currentPart.IsPartialFrameworkPart)
                        {
                            tmp.HasPartialFramework = true;
                            cts = "PartialFramework";
                            tmp.ConstructionTypes.Add(cts);
                        }
                        else if ((int)currentPart.surfaceType == (int)ProcessingOps.IncludingPartTypes.BridgeOverPressLevel1 || (int)currentPart.surfaceType == (int)ProcessingOps.IncludingPartTypes.MergedBridgeOverPressLevel1 || (int)currentPart.surfaceType == (int)ProcessingOps.IncludingPartTypes.ClippingOverPressChannelLevel1 || (int)currentPart.surfaceType == (int)ProcessingOps.IncludingPartTypes.ClippingOverPressFrameLevel1 || (cts != null && cts.StartsWith("Overpress")))
                        {
                            // We only want to mill the frame and the channel
                            tmp.HasOverpress = true;
                            // Overpress parts leave the loop body early, so the screw channel,
                            // telescope and secondary telescope checks below never run for them; a
                            // blank name is not added.
                            if (string.IsNullOrWhiteSpace(cts))
                                continue;
                            tmp.ConstructionTypes.Add(cts);
                            continue;
                        }
                        else
                        {

                            // Marks the occlusal bottom of a crown or inlay, which sets the crown
                            // and anatomy flags but adds no construction type name.
                            bool ctsEqualsCrownBottom = currentPart.surfaceType == SurfaceType.Occlusial && (string.Equals(cts, "CrownBottom", StringComparison.InvariantCultureIgnoreCase) || string.Equals(cts, "InlayBottom", StringComparison.InvariantCultureIgnoreCase));
                            // Names containing bottom or border are not treated as construction
                            // types; they go to the bottom branch or only to the surface checks
                            // further down.
                            if (cts != null && cts != "" && cts.ToLowerInvariant().Contains("bottom") == false && cts.ToLowerInvariant().Contains("border") == false)
                            {
                                // cts is known - determine part groups
                                if (cts.ToUpperInvariant().Contains("PONTIC") || ReconstructionTypeCollection.Pontics.Contains(currentType))
                                {
                                    tmp.HasPontics = true;
                                }
                                // A bar name or bar abutment type forces bridge handling.
                                if (cts.ToUpperInvariant() == "BAR" || currentType == ReconstructionType.BarAbutmentFw || currentType == ReconstructionType.BarAbutmentVn || currentType == ReconstructionType.BarAbutmentFw)
                                {
                                    tmp.IsBridge = true;
                                }
                                if (cts.ToUpperInvariant().Contains("ANATOMIC") || ReconstructionTypeCollection.Anatomic.Contains(currentType))
                                {
                                    tmp.HasAnatomy = true;
                                }
                                if (cts.ToUpperInvariant().Contains("POSTANDCORE"))
                                {
                                    // Post-and-core parts set only their flag and skip the rest of
                                    // the loop body, so their name is not added to
                                    // ConstructionTypes.
                                    tmp.HasPostAndCore = true;
                                    continue;
                                }
                                // currentType is maybe not correctly set - AdditiveFit for example
                                if (cts.ToUpperInvariant().Contains("INLAY") || ReconstructionTypeCollection.Inlays.Contains(currentType) || currentPart.surfaceType == SurfaceType.MarginalSeat || currentPart.surfaceType == SurfaceType.RetentionSeat || currentPart.surfaceType == SurfaceType.VestibularSeat)
                                {
                                    if (currentType == ReconstructionType.Veneer)
                                    {
                                        tmp.HasVeneers = true;
                                    }
                                    else
                                    {
                                        tmp.HasInlays = true;

                                        // A name without inlay in it is normalised, e.g.
                                        // AdditiveFit becomes InlayUnknown; veneer parts keep
                                        // their name. The continue below skips the channel and
                                        // telescope checks.
                                        if (!cts.ToLowerInvariant().Contains("inlay"))
                                        {
                                            cts = "InlayUnknown";
                                        }
                                    }
                                    tmp.ConstructionTypes.Add(cts);
                                    continue;
                                }
                                // Crown detection by type first and only then by name text; waxup
                                // names are counted as crowns here.
                                if (currentType == ReconstructionType.Coping
                                    || currentType == ReconstructionType.ReconstructedCrown
                                    || currentType == ReconstructionType.AnatomicCrown
                                    || currentType == ReconstructionType.AnatomicCoping
                                    || currentType == ReconstructionType.ReducedCrown
                                    )
                                {
                                    tmp.HasCrownsOrCopings = true;
                                }
                                else if (cts.ToUpperInvariant().Contains("COPING")
                                    || cts.ToUpperInvariant().Contains("ANATOMICCROWN")
                                    || cts.ToUpperInvariant().Contains("REDUCEDCROWN")
                                    || cts.ToUpperInvariant().Contains("WAXUP")
                                    )
                                {
                                    tmp.HasCrownsOrCopings = true;
                                }
                                // Surgical guides and bite splint teeth are grouped with bite
                                // splints; the tooth variant also sets its own flag.
                                if (cts.ToUpperInvariant().Contains("BITESPLINT") || ReconstructionType.BiteSplint == currentType || ReconstructionType.SurgicalGuide == currentType || ReconstructionType.BiteSplintTooth == currentType)
                                {
                                    tmp.HasBiteSplints = true;
                                    if (ReconstructionType.BiteSplintTooth == currentType)
                                    {
                                        tmp.HasBiteSplintTooth = true;
                                    }
                                }
                                tmp.ConstructionTypes.Add(cts);
                            }
                            else if (ctsEqualsCrownBottom)
                            {
                                // The bottom part sets flags only; its name is intentionally not
                                // added because it is a sub-surface of another construction.
                                if (ReconstructionTypeCollection.Anatomic.Contains(currentType))
                                {
                                    tmp.HasAnatomy = true;
                                }
                                if (currentType == ReconstructionType.ReconstructedCrown
                                        || currentType == ReconstructionType.AnatomicCrown
                                        || currentType == ReconstructionType.Crown
                                        || currentType == ReconstructionType.Coping
                                        || currentType == ReconstructionType.AnatomicCoping
                                        || currentType == ReconstructionType.ReducedCrown)
                                {
                                    tmp.HasCrownsOrCopings = true;
                                }
                            }
                            // Reached by every part in this branch that did not continue,
                            // including blank or bottom names. Channels for parts above an
                            // abutment set the general channel flag only when the application
                            // setting does not treat them separately.
                            if (currentPart.surfaceType == SurfaceType.ScrewChannel || currentPart.surfaceType == SurfaceType.ContourBaseBar)
                            {
                                if (currentReconstruction.GetMeshData_Int("SubObject_IsScrewChannelForPartAboveAbutment_" + currentPart.SubObjectID).GetValueOrDefault(0) > 0)
                                {
                                    tmp.HasScrewChannelsForPartAboveAbutments = true;
                                    if (!DentalData.Config.ApplicationSettings.NestingStrategyIsScrewChannelForPartAboveAbutmentTreatSeparate)
                                    {
                                        tmp.HasScrewChannels = true;
                                    }
                                }
                                else
                                {
                                    tmp.HasScrewChannels = true;
                                }
                            }
                            else if (currentPart.surfaceType == SurfaceType.Telescope || currentType == ReconstructionType.Telescope)
                            {
                                // A telescope also counts as a crown or coping for strategy
                                // matching.
                                tmp.HasTelescopes = true;
                                tmp.HasCrownsOrCopings = true;
                            }
                            else if (currentPart.surfaceType == SurfaceType.MarginalSeat || currentPart.surfaceType == SurfaceType.VestibularSeat || currentPart.surfaceType == SurfaceType.RetentionSeat || ReconstructionTypeCollection.Inlays.Contains(currentType))
                            {
                                if (currentType == ReconstructionType.Veneer)
                                {
                                    tmp.HasVeneers = true;
                                }
                                else
                                {
                                    tmp.HasInlays = true;
                                }
                            }
                        }
                    }
                    // Runs for every part that did not continue; HasCrownsOrCopings may come from
                    // an earlier part, so a ReconstructedCrown part in such a construction marks
                    // secondary telescopes.
                    if (tmp.HasCrownsOrCopings && currentType == ReconstructionType.ReconstructedCrown)
                    {
                        tmp.HasSecondaryTelescopes = true;
                    }
                }
                // The property pattern also checks for null, so a missing attachment list is
                // skipped without an exception.
                if (currentReconstruction.MergedAttachmentsInLocalCS is { } atts && atts.Count > 0)
                {
                    tmp.HasAttachments = true;
                    foreach (var attObj in atts)
                    {
                        var att = attObj;
                        if (att.IsTextAttachment.GetValueOrDefault(false))
                        {
                            tmp.HasTextAttachments = true;
                            if (!string.IsNullOrWhiteSpace(att.Text))
                            {
                                if (tmp.TextAttachmentTexts is null)
                                    tmp.TextAttachmentTexts = "";
                                // Texts are joined with "; " and skipped when already contained as
                                // a substring, e.g. "AB" then "A" keeps only "AB".
                                if (!tmp.TextAttachmentTexts.Contains(att.Text))
                                {
                                    if (!string.IsNullOrEmpty(tmp.TextAttachmentTexts))
                                        tmp.TextAttachmentTexts += "; ";
                                    tmp.TextAttachmentTexts += att.Text;
                                }
                            }
                        }
                    }
                }

                // Without model former parts, more than one distinct tooth number, bridge index or
                // occlusal part makes a bridge; e.g. teeth 11 and 21 give a count of 2.
                if (!hasModelFormerParts)
                {
                    if ((toothNrList.Count > 1) || (bridgeNrList.Count > 1) || (occlusalPartCount > 1))
                    {
                        tmp.IsBridge = true;
                    }
                }

                // Mean of the valid part locations, e.g. bottoms (0,0,0) and (2,4,0) give (1,2,0);
                // with no valid location the result is NaN rather than the origin.
                if (centerPointCounter > 0)
                    centerPoint /= centerPointCounter;
                else
                    centerPoint = Vec3.NaN;
                tmp.ToothNumbers = toothNrList;
                tmp.Location = centerPoint;

                if (tmp.HasScrewChannels)
                {
                    List<ReconstructionParsedImplant> cil = new List<ReconstructionParsedImplant>();
                    // The parser fills cil with the parsed implants and returns a nullable flag;
                    // the with-interface flag is set only when that result has a value.
                    tmp.HasConstructionImplantGeometryWithoutInterface = ReconstructionParser.HasConstructionImplantGeometryWithoutInterface(currentReconstruction, null, cil, false);
                    if (tmp.HasConstructionImplantGeometryWithoutInterface.HasValue)
                    {
                        tmp.HasConstructionImplantGeometryWithInterface = !tmp.HasConstructionImplantGeometryWithoutInterface.Value;
                    }
                    tmp.ConstructionImplantList = cil;

                    // Any implant with a premill abutment sets true; otherwise the flag becomes
                    // false only when implants exist and are known to have no interface, and in
                    // every other case it stays null.
                    if (cil.Any(k => k.ImplantLibraryEntryWithPremillAbutment.GetValueOrDefault(false))) // any
                    {
                        tmp.HasConstructionImplantPremillAbutments = true;
                    }
                    else if (cil.Count > 0)
                    {
                        if (tmp.HasConstructionImplantGeometryWithoutInterface.GetValueOrDefault(false))
                        {
                            if (!tmp.HasConstructionImplantPremillAbutments.HasValue)
                            {
                                tmp.HasConstructionImplantPremillAbutments = false;
                            }
                        }
                    }
                    // A null parser result counts as without interface here, so keywords are still
                    // collected.
                    if (tmp.HasConstructionImplantGeometryWithoutInterface.GetValueOrDefault(true))
                    {
                        if (tmp.HasConstructionImplantGeometryWithoutInterfaceCAMKeywords == null)
                        {
                            tmp.HasConstructionImplantGeometryWithoutInterfaceCAMKeywords = new List<string[]>();
                        }
                        foreach (var ci in cil)
                        {
                            var _ci = ci;
                            // Implants whose interface flag is false or null contribute one
                            // keyword array each; a blank keyword string becomes Undefined.
                            if (!_ci.ImplantLibraryEntryWithInterface.GetValueOrDefault(false))
                            {
                                var camkeys = _ci.ImplantLibraryEntryAllowDirectMillingWithoutInterfaceInCAMKeywords;
                                if (string.IsNullOrWhiteSpace(camkeys))
                                {
                                    camkeys = "Undefined";
                                }
                                // Keywords are trimmed, lowercased and split on ';' with empty
                                // entries dropped, e.g. " Foo;;Bar " gives ["foo", "bar"].
                                var camKeyWordsList = camkeys.Trim().ToLowerInvariant().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                tmp.HasConstructionImplantGeometryWithoutInterfaceCAMKeywords.Add(camKeyWordsList);
                            }
                        }
                    }
                }

                resultList.Add(tmp);
            }

            return resultList;
        }

        /// <summary>
        /// Builds one construction summary for a production unit of tooth parts; null or empty
        /// input gives null.
        /// </summary>
        public static RunCNCConstruction GetRunCNCConstructionForProductionUnit (List<ToothPart> pu)
        {
            if (pu == null || pu.Count == 0)
                return null;
            // A single merged part is wrapped in a temporary reconstruction and sent through the
            // reconstruction-based overload, whose first result is returned.
            if (pu.Count == 1 && ToothPartTypeCollection.MergedParts.Contains(pu[0].PartType))
            {
                using (Nesting nest = new Nesting(true, null))
                {
                    Reconstruction reconstruction = new Reconstruction(nest, pu.ToList<ViewerObject>());
                    List<RunCNCConstruction> constructions = GetRunCNCConstructions(new List<Reconstruction>() { reconstruction });
                    if (constructions == null || constructions.Count == 0)
                        return null;
                    return constructions[0];
                }
            }
            // Otherwise the flags come straight from part and tooth types; the collections are
            // created lazily, so lists stay null when nothing adds to them.
            RunCNCConstruction result = new RunCNCConstruction();
            ToothList teeth = new ToothList(pu);
            foreach (ToothPart part in pu)
            {
                if (part.GetMeshData_Int("MergedAttachment_Count").GetValueOrDefault(0) > 0)
                {
                    result.HasAttachments = true;
                }
                if (part.PartType == ToothPartType.VirtualGingiva)
                {
                    result.HasVirtualGingiva = true;
                }
                // Bridge when a part is itself a bridge, or when the unit spans more than one
                // tooth and the part is not a bridge element.
                if (part.PartType == ToothPartType.Bridge || (teeth.Count > 1 && part.PartType != ToothPartType.BridgeElement))
                {
                    result.IsBridge = true;
                }
                if (result.ConstructionTypes == null)
                {
                    result.ConstructionTypes = new HashSet<string>();
                }
                result.ConstructionTypes.Add(part.PartType.ToString());

                if (result.ToothPartTypes == null)
                {
                    result.ToothPartTypes = new HashSet<ToothPartType>();
                }
                result.ToothPartTypes.Add(part.PartType);

                if (part.PartType == ToothPartType.BridgeElement)
                {
                    result.HasProstheticTeeth = true;
                }
                // Once any part has set HasProstheticTeeth, this and every later part are checked
                // for an alignment matrix: first the sub-object 0 key, then the unkeyed one. Any
                // non-zero Det3 marks a preform.
                if (result.HasProstheticTeeth)
                {
                    var mat = part.GetMeshData_Matrix4("SubObject_ProstheticToothBlankHolderAlignmentMatrix_0").GetValueOrDefault(Matrix4.Zero);
                    if (mat.Det3 == 0 && (mat = part.GetMeshData_Matrix4("ProstheticToothBlankHolderAlignmentMatrix").GetValueOrDefault(Matrix4.Zero)).Det3 == 0)
                    {
                        // nothing to do
                    }
                    else
                    {
                        result.HasPreform = true;
                    }
                }
                if (part.PartType == ToothPartType.ProstheticMonoblock)
                {
                    result.HasProstheticMonoblock = true;
                }
                if (part.PartType == ToothPartType.AbutmentBase || part.PartType == ToothPartType.AbutmentMonolithic)
                {
                    result.HasProstheticBase = true;
                }
                // A jig part is recorded as a waxup bottom.
                if (part.PartType == ToothPartType.Jig)
                {
                    result.HasWaxupBottom = true;
                }
                // Type flags come from every tooth of the part, so a bridge part with mixed tooth
                // types can set several flags.
                foreach (Tooth tooth in part.Teeth)
                {
                    ReconstructionType currentType = tooth.ReconstructionType;
                    if (ReconstructionTypeCollection.Anatomic.Contains(currentType))
                    {
                        result.HasAnatomy = true;
                    }
                    if (tooth.ReconstructionType == ReconstructionType.Veneer)
                    {
                        result.HasVeneers = true;
                    }
                    if (ReconstructionTypeCollection.Inlays.Contains(currentType))
                    {
                        result.HasInlays = true;
                    }
                    if (currentType == ReconstructionType.CubonBar)
                    {
                        result.HasAttachments = true;
                    }
                    if (currentType == ReconstructionType.Crown
                        || currentType == ReconstructionType.Coping
                        || currentType == ReconstructionType.ReconstructedCrown
                        || currentType == ReconstructionType.AnatomicCrown
                        || currentType == ReconstructionType.AnatomicCoping
                        || currentType == ReconstructionType.ReducedCrown)
                    {
                        result.HasCrownsOrCopings = true;
                    }
                    if (ReconstructionTypeCollection.Pontics.Contains(currentType))
                    {
                        result.HasPontics = true;
                    }
                    if (part.PartType == ToothPartType.Telescope)
                    {
                        result.HasTelescopes = true;
                    }
                    // Unlike the reconstruction path, a ReconstructedCrown tooth sets secondary
                    // telescopes without requiring a crown flag first.
                    if (currentType == ReconstructionType.ReconstructedCrown)
                    {
                        result.HasSecondaryTelescopes = true;
                    }
                    if (ReconstructionTypeCollection.BiteSplints.Contains(currentType))
                    {
                        result.HasBiteSplints = true;
                    }
                    if (ReconstructionType.BiteSplintTooth == currentType)
                    {
                        result.HasBiteSplintTooth = true;
                    }
                    if (ReconstructionType.ReconstructedMockupTooth == currentType)
                    {
                        result.HasMockupTooth = true;
                    }
                }
                if (ToothPartTypeCollection.OverPressed.Contains(part.PartType))
                {
                    result.HasOverpress = true;
                }
                // Only screw-retained parts build the implant list; teeth without an implant
                // config or a selected CAM descriptor are skipped.
                if (part.IsScrewRetained)
                {
                    result.HasScrewChannels = true;
                    foreach (Tooth tooth in part.Teeth)
                    {
                        ImplantConfig implantConfig = tooth.ImplantConfig;
                        if (implantConfig == null || implantConfig.CAMDescriptorForSelected == null)
                        {
                            continue;
                        }
                        if (result.ConstructionImplantList == null)
                        {
                            result.ConstructionImplantList = new List<ReconstructionParsedImplant>();
                        }
                        ReconstructionParsedImplant cip = new ReconstructionParsedImplant();
                        cip.ImplantDescriptor = implantConfig.CAMDescriptorForSelected;
                        cip.ImplantLibraryEntryAllowDirectMillingWithoutInterfaceInCAMKeywords = implantConfig.SelectedOEMAllowDirectMillingWithoutInterfaceInCAMKeywords;
                        cip.ImplantLibraryEntryWithInterface = implantConfig.SelectedIsWithInterface;
                        cip.ImplantLibraryEntryWithPremillAbutment = !string.IsNullOrEmpty(implantConfig.SelectedPremillAbutmentColliderFilename);
                        // -1 marks an entry that was not parsed from a reconstruction sub-object.
                        cip.iSubObject = -1;
                        result.ConstructionImplantList.Add(cip);

                        // A null interface flag sets neither geometry flag; keywords are added
                        // only when not blank, with no Undefined fallback as in the reconstruction
                        // path.
                        if (cip.ImplantLibraryEntryWithInterface.HasValue)
                        {
                            if (!cip.ImplantLibraryEntryWithInterface.Value)
                            {
                                result.HasConstructionImplantGeometryWithoutInterface = true;
                                if (!string.IsNullOrWhiteSpace(cip.ImplantLibraryEntryAllowDirectMillingWithoutInterfaceInCAMKeywords))
                                {
                                    var camKeyWordsList4 = cip.ImplantLibraryEntryAllowDirectMillingWithoutInterfaceInCAMKeywords.Trim().ToLowerInvariant().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                    if (result.HasConstructionImplantGeometryWithoutInterfaceCAMKeywords == null)
                                    {
                                        result.HasConstructionImplantGeometryWithoutInterfaceCAMKeywords = new List<string[]>();
                                    }
                                    result.HasConstructionImplantGeometryWithoutInterfaceCAMKeywords.Add(camKeyWordsList4);
                                }
                            }
                            else
                            {
                                result.HasConstructionImplantGeometryWithInterface = true;
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// best fit for external (script) usage - uses last selected machine
        /// </summary>
        public MachineDescriptor DefaultMachineWithToolPathCalculationPossible
        {
            // Among machines that allow tool path calculation, picks the highest IsDefaultMachine
            // value; ties keep the earlier entry, e.g. values 0, 2, 2 select the first machine
            // with 2. Null when none qualifies.
            get
            {
                if (Machines == null || Machines.Count == 0)
                {
                    return null;
                }
                MachineDescriptor retValue = null;
                foreach (var entry in Machines)
                {
                    if (entry.ToolPathCalculationPossible)
                    {
                        if (retValue == null || (retValue.IsDefaultMachine < entry.IsDefaultMachine))
                        {
                            retValue = entry;
                        }
                    }
                }
                return retValue;
            }
        }

        /// <summary>
        /// best fit for production immediate from configurator framework
        /// </summary>
        public static bool IsRunCNCImmediateProduction(MachineDescriptor machine, CNCStrategyDescriptor strat)
        {
            // Null machine or strategy gives false.
            if (machine == null || strat == null)
            {
                return false;
            }

            // Only an explicit false on the machine stops here; a null value lets the strategy
            // parameters decide.
            if (!machine.ProductionIsToolPathCalculation.GetValueOrDefault(true))
            {
                return false;
            }

            // The first parameter named ImmediateMilling or ProductionIsToolPathCalculation that
            // is valid for the machine and has a selection decides the result.
            foreach (var pa in strat.StrategyParameterSelections)
            {
                if (machine == null || pa.IsCNCStrategyParameterColletTypeValidForMachine(machine, pa.LastSelection))
                {
                    if (pa.LastSelection != null)
                    {
                        if (string.Equals(pa.Name, "ImmediateMilling", StringComparison.InvariantCultureIgnoreCase) || string.Equals(pa.Name, "ProductionIsToolPathCalculation", StringComparison.InvariantCultureIgnoreCase))
                        {
                            var ln = pa.LastSelection.Name;
                            // Selection names are compared case-insensitively: No, Off or False
                            // give false, Yes, True or On give true, and any other value throws a
                            // configuration exception carrying the value.
                            if (string.Equals(ln, "No", StringComparison.InvariantCultureIgnoreCase) || string.Equals(ln, "Off", StringComparison.InvariantCultureIgnoreCase) || string.Equals(ln, "False", StringComparison.InvariantCultureIgnoreCase))
                            {
                                return false;
                            }
                            if (string.Equals(ln, "Yes", StringComparison.InvariantCultureIgnoreCase) || string.Equals(ln, "True", StringComparison.InvariantCultureIgnoreCase) || string.Equals(ln, "On", StringComparison.InvariantCultureIgnoreCase))
                            {
                                return true;
                            }
                            throw new DentalNestingConfigurationException("ProductionIsToolPathCalculation=" + ln);
                        }
                    }
                }
            }

            // With no deciding parameter, a null machine flag counts as false here, although it
            // passed the earlier check as true.
            return machine.ProductionIsToolPathCalculation.GetValueOrDefault(false);
        }
    }
}
