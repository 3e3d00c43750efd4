/*
 * Holds the serializable settings that describe an external CNC/CAM program, and reduces nesting
 * data to RunCNCConstruction summaries made of flags, tooth numbers, type names and implant
 * details. Data can enter as a material block file, a Nesting, or a list of reconstructions, and
 * each path ends in the list overload, which classifies every part of every reconstruction. A
 * production unit either becomes a temporary Reconstruction and goes through that same list path,
 * or is classified directly from part types and the reconstruction types of its teeth. Two more
 * members pick the default machine that can calculate tool paths and decide whether production is
 * immediate, from a machine and a strategy's parameter selections. Many field initializers read
 * ApplicationSettings each time an instance is constructed.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using DentalNesting.InterOp;
using welnodor;

namespace DentalNesting
{
    /// <summary>
    /// Information about a customer CNC software
    /// </summary>
    [System.Serializable]
    [GenerateXmlSerializerIncludeAttribute]
	public class RunCNCSettings
    {
		/// <summary>
		/// Excluded from both binary and XML serialization, and used by Name only as a fallback
		/// when _Name is null.
		/// </summary>
		[System.NonSerialized]
		[System.Xml.Serialization.XmlIgnore]
		public string NameInternal;
		/// <summary>
		/// Public so that XML serialization writes the name; a null value makes Name return
		/// NameInternal instead.
		/// </summary>
		public string _Name;

		public int? MinEngineBuild { get; set; }
		/// <summary>
		/// XmlSerializer's Specified pattern: MinEngineBuild is written only when this returns
		/// true, so an unset build number is left out of the XML rather than written as an empty
		/// element.
		/// </summary>
		public bool MinEngineBuildSpecified => MinEngineBuild.HasValue;
		public int? MaxEngineBuild { get; set; }
		/// <summary>
		/// Same Specified pattern for MaxEngineBuild; a null value is omitted from the output.
		/// </summary>
		public bool MaxEngineBuildSpecified => MaxEngineBuild.HasValue;

		// Textual description to choose a Type
		public string Name
		{
			// The fallback applies only to null: an empty _Name is returned as it is and hides
			// NameInternal.
			get { return _Name ?? NameInternal; }
			set { _Name = value; }
		}

		/// <summary>
		/// The interop interface is never serialized, so after deserialization it is null until
		/// something assigns it through the property below.
		/// </summary>
		[System.NonSerialized]
		private NestingInteropInterface _NestingInteropInterface;

		/// <summary>
		/// XmlIgnore keeps the live interop object out of the XML form; the property only wraps the
		/// non-serialized field.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public NestingInteropInterface NestingInteropInterface
		{
			get { return _NestingInteropInterface; }
			set { _NestingInteropInterface = value; }
		}

		
		public string CNCProductName;

		
		public string CNCProductVersion;

		public CNCInteropSettings CNCInteropSettings;

		
		public ProcessWindowStyle WindowStyle;


		public bool SimulationFileGeneratorAvailable;

		/// <summary>
		/// If true, the nesting expects the disconnect percentage to be parsed by the CAM,
		/// That means not to send the disconnect percentage to the Export Executable!
		/// </summary>
		public bool DisconnectAfterMillingPercentageSupported;

		/// <summary>
		/// If true, the nesting expects multitype disconnect lines
		/// </summary>
		public bool DisconnectAfterMillingMultiType;

		public string FileName;

		/// <summary>
		/// If true, and the Interop engine can not find a machine definition for a machinetype imported it will import it and create a new machine for it.
		/// Then the machines must be validated in the dialog,.
		/// Otherwise warnings and suggestions are logged in ConsoleOutput.
		/// </summary>
		public bool NestingInterOpImportUnknownMachines = ApplicationSettings.NestingInterOpImportUnknownMachines; 

        /// <summary>
        /// The Machine tool types.
        /// </summary>
        [System.Xml.Serialization.XmlArray("MachineToolTypes")]
		[System.Xml.Serialization.XmlArrayItem("type")]
		public List<string> MachineToolTypes = new List<string> { "Undefined", "Sphere" };

        /// <summary>
        /// The Veneers is inlays
        /// </summary>
        public bool VeneersAreInlays = true;

        /// <summary>
        /// Set only when Viewer.CustomerID equals 2 at construction time; otherwise the field
        /// starts as null unless deserialization supplies a value.
        /// </summary>
        public string CNCProductFunc = DentalBaseDotNet.Viewer.CustomerID == 2 ? "ZZ1" : null;
		/// <summary>
		/// This value and the next are taken from ApplicationSettings when the object is built; XML
		/// deserialization overwrites them only when the element is present in the file.
		/// </summary>
		public bool ShowMachineConfigurator = ApplicationSettings.NestingShowMachineConfigurator;
		public bool ShowMachineToolSetConfigurator = ApplicationSettings.NestingShowMachineToolSetConfigurator;
		/// <summary>
		/// Serialized under the element name "Strategies", so the XML name differs from the field
		/// name.
		/// </summary>
		[System.Xml.Serialization.XmlArray("Strategies")]
		public List<CNCStrategyDescriptor> StrategiesFromXmlForAll = new List<CNCStrategyDescriptor>();
		/// <summary>
		/// Read by DefaultMachineWithToolPathCalculationPossible; a null or empty list makes that
		/// property return null.
		/// </summary>
		public List<MachineDescriptor> Machines = new List<MachineDescriptor>();

		/// <summary>
		/// Default comes from the application settings at construction time, like DefaultArguments
		/// below.
		/// </summary>
		public bool UseShellExecute = ApplicationSettings.NestingCAMSoftwareUseExecutableUseShellExecute;

		public string DefaultArguments = ApplicationSettings.NestingCAMSoftwareExecutableArguments;

		/// <summary>
		/// Gets the run cnc constructions.
		/// </summary>
		/// <param name="fname"> The fname<see cref="string"/>.</param>
		/// <returns>The <see cref="List{RunCNCConstruction}"/>.</returns>
		public static List<RunCNCConstruction> GetRunCNCConstructions(string fname)
        {
            // A missing file gives null rather than an empty list, so callers must check for null.
            if (!File.Exists(fname))
            {
                return null;
            }

            // The temporary Nesting is disposed when the method returns, after the conversion
            // below has already read its reconstructions.
            using var nest = new DentalNesting.Nesting();
            // The import is forced and its out value is discarded; the imported reconstructions go
            // straight to the list overload, which returns null for a null or empty list.
            return GetRunCNCConstructions(DentalNesting.FixedReconstructions.ImportReconstructionsFromMaterialBlockFile(nest, forceImport: true, fname, out _));
        }

		/// <summary>
		/// Gets the run cnc constructions.
		/// </summary>
		/// <param name="nest"> The nest<see cref="Nesting"/>.</param>
		/// <returns>The <see cref="List{RunCNCConstruction}"/>.</returns>
		public static List<RunCNCConstruction> GetRunCNCConstructions(Nesting nest)
        {
            // A null nesting gives null; otherwise the work is delegated to the list overload.
            if (nest == null)
            {
                return null;
            }

            return GetRunCNCConstructions(nest.Reconstructions);
        }

		/// <summary>
		/// Gets the run cnc constructions.
		/// </summary>
		/// <param name="recos"> The recos<see cref="List{Reconstruction}"/>.</param>
		/// <returns>The <see cref="List{RunCNCConstruction}"/>.</returns>
		public static List<RunCNCConstruction> GetRunCNCConstructions(List<Reconstruction> recos)
        {
            // Null or empty input gives null, while a list whose reconstructions all lack parts
            // gives an empty list.
            if (recos == null || recos.Count == 0)
            {
                return null;
            }

            var run = new List<RunCNCConstruction>();

            // Each reconstruction that has parts yields exactly one RunCNCConstruction, so output
            // positions can differ from input positions when some reconstructions are skipped.
            foreach (var r in recos)
            {
                // A reconstruction without parts in global coordinates is skipped entirely,
                // because the lookups below need the first part's SubObjectID.
                if (r.PartsInGlobalCS.Count == 0)
                {
                    continue;
                }

                // The key is built from the first part's SubObjectID, e.g. SubObjectID 3 gives
                // "SubObject_NID_3"; a missing entry gives 0.
                int nid = r.GetMeshData_Int("SubObject_NID_" + r.PartsInGlobalCS[0].SubObjectID.ToString()) ?? 0;

                // The stamp-out distance is the larger of the two minimum distances, e.g. block
                // 1.5 and reconstruction 2.0 give 2.0.
                var cntc = new RunCNCConstruction
                {
                    NID = nid,
                    Name = r.Name,
                    MaterialStampOutDistance = System.Math.Max(r.BlockMinmumDistance, r.ReconstructionMinimumDistance),
                };

                // Reconstruction-wide fallback type, read from the first part's sub-object; parts
                // whose own type is Undefined may inherit it below.
                var mainReconstructionType = DentalData.ReconstructionType.Undefined;

                // Any exception from the lookup or cast is swallowed, and the main type stays
                // Undefined.
                try
                {
                    mainReconstructionType = (DentalData.ReconstructionType)(r.GetMeshData_Int("SubObject_ReconstructionType_" + r.PartsInGlobalCS[0].SubObjectID.ToString()) ?? 0);
                }
                catch (System.Exception) { /* nothing to do */ }

                // Import metadata and the nesting matrix are copied unchanged from the
                // reconstruction.
                cntc.NestingDataImportInfo = r.NestingDataImportInfo;
                cntc.NestingDataImportType = r.NestingDataImportType;
                cntc.NestingDataImportWarningString = r.NestingDataImportWarningString;
                cntc.InvalidSupportCount = r.InvalidSupportCount;
                cntc.NestingConstructionGUID = r.NestingConstructionGUID;
                cntc.NestingMatrix = r.NestingMatrix;
                // Fresh collections for each reconstruction; ToothNumbers is later replaced by the
                // accumulated tooth list.
                cntc.ConstructionTypes = new HashSet<string>();
                cntc.ToothPartTypes = new HashSet<ToothPartType>();
                cntc.ToothNumbers = new List<int>();

                // Accumulators for the average location, the distinct tooth numbers and bridge
                // element indices, and the count of bottom surfaces; all feed the bridge test and
                // Location after the loop.
                Vec3 location = Vec3.Zero;
                var locationCount = 0;
                int surfaceTypeCountBottom = 0;
                List<int> bridgeElementIndexInBridge = new List<int>();
                var bridgeTeethNumber = new List<int>();
                // Once set by a model-creator or prosthetic-base part, this suppresses the
                // count-based bridge detection after the loop.
                var bridgeRecognizedAsSpecialOnlyFromToothPartTypeStringItself = false;
                // Computed over all parts before the loop, so a MergedBridge anywhere in the
                // reconstruction affects how earlier prosthetic-tooth parts are classified.
                bool consideredAsBridge = System.Linq.Enumerable.Any(r.PartsInGlobalCS, part => part.ToothPartType.GetValueOrDefault() == ToothPartType.MergedBridge);

                foreach (var part in r.PartsInGlobalCS)
                {
                    var mainPart = part;

                    // Location is the average of all bottoms (center of bottom are the partings between crown and bridge)
                    var localLocation = mainPart.centerOfBottom;

                    // The center of gravity is used when the bottom center is NaN or infinite.
                    if (localLocation.isNaN_Or_Infinity)
                        localLocation = mainPart.centerOfGravity;

                    // A part whose two candidate points are both invalid does not count toward the
                    // average.
                    if (!localLocation.isNaN_Or_Infinity)
                    {

                        location += localLocation;
                        ++locationCount;
                    }

                    // Only positive tooth numbers count, each once, in order of first appearance;
                    // two distinct numbers later mark the construction as a bridge.
                    if (mainPart.ToothNumber > 0 && !bridgeTeethNumber.Contains(mainPart.ToothNumber))
                        bridgeTeethNumber.Add(mainPart.ToothNumber);

                    // Distinct positive element indices; more than one also marks a bridge after
                    // the loop.
                    if (mainPart.ElementIndexInBridge > 0 && !bridgeElementIndexInBridge.Contains(mainPart.ElementIndexInBridge))
                        bridgeElementIndexInBridge.Add(mainPart.ElementIndexInBridge);

                    // Counts parts whose surface is StampOutBoresBottom; more than one marks a
                    // bridge.
                    if (mainPart.surfaceType == SurfaceType.StampOutBoresBottom)
                        surfaceTypeCountBottom++;

                    // The part's integer recoType is cast to the enum; the block below may replace
                    // it when it is Undefined.
                    var recoType = (DentalData.ReconstructionType)mainPart.recoType;

                    if (mainPart.ToothPartType.HasValue)
                        cntc.ToothPartTypes.Add(mainPart.ToothPartType.Value);

                    // pTypeStr starts as the part's type string; the branches below may rewrite
                    // it, and the final value is what goes into ConstructionTypes.
                    string pTypeStr = mainPart.typeString;

                    // Only for an undefined part type: the per-sub-object type is tried first and,
                    // when defined, also replaces pTypeStr with its enum name; otherwise the main
                    // type is used and pTypeStr is filled only when empty.
                    if (recoType == DentalData.ReconstructionType.Undefined)
                    {
                        try
                        {
                            recoType = (DentalData.ReconstructionType)(r.GetMeshData_Int("SubObject_ReconstructionType_" + mainPart.SubObjectID.ToString()) ?? 0);
                            if (recoType != DentalData.ReconstructionType.Undefined)
                            {
                                pTypeStr = recoType.ToString();
                            }
                            else
                            {
                                recoType = mainReconstructionType;

                                if (string.IsNullOrEmpty(pTypeStr))
                                    pTypeStr = recoType.ToString();
                            }
                        }
                        catch (System.Exception) { /* nothing to do */ }
                    }

                    // Any part that resolves to MockupTooth, including through the fallback types
                    // above, sets the flag.
                    if (DentalData.ReconstructionType.MockupTooth == recoType)
                    {
                        cntc.HasMockupTooth = true;
                    }

                    // Each part with a save file name overwrites Name, so the last such part wins;
                    // when GetFileName throws, the raw name is used.
                    if (mainPart.saveFileName != null && mainPart.saveFileName != "")
                    {
                        try
                        {
                            cntc.Name = System.IO.Path.GetFileName(mainPart.saveFileName);
                        }
                        catch (System.Exception)
                        {
                            cntc.Name = mainPart.saveFileName;
                        }
                    }

                    // Attachment and virtual gingiva flags are only ever set to true here, never
                    // cleared.
                    if (mainPart.IsAttachment)
                        cntc.HasAttachments = true;
                    if (mainPart.HasVirtualGingivaDesign)
                        cntc.HasVirtualGingiva = true;

                    // The blank production strategy key is tried first and the externally imported
                    // key second; later parts with a non-blank value overwrite earlier hints.
                    var strat = r.GetMeshData_String("SubObject_BlankProductionStrategy_" + mainPart.SubObjectID.ToString());
                    if (string.IsNullOrWhiteSpace(strat))
                    {
                        strat = r.GetMeshData_String("SubObject_ExternalImportedNesting_BlankProductionStrategy_" + mainPart.SubObjectID.ToString());
                    }
                    if (!string.IsNullOrWhiteSpace(strat))
                    {
                        cntc.ProductionStrategyHint = strat;
                    }

                    // Any non-empty pre-reduced tooth file name marks the construction as having a
                    // cutback library.
                    if (!string.IsNullOrEmpty(r.GetMeshData_String("SubObject_PreReducedToothFileName_" + mainPart.SubObjectID.ToString())))
                        cntc.HasCutbackLibrary = true;

                    // Waxup bottom comes from either the sub-object mesh flag (missing counts as
                    // 0) or the part's own nullable flag.
                    if ((r.GetMeshData_Int("SubObject_IsWaxupBottom_" + mainPart.SubObjectID.ToString()) ?? 0) > 0 || (mainPart.HasWaxupBottom.GetValueOrDefault(false)))
                        cntc.HasWaxupBottom = true;

                    // A BridgeStructure part whose tooth part type is in the merged-bridge, waxup,
                    // pontic or tooth collection, or is MergedBridge, counts as a prosthetic tooth
                    // bridge.
                    if (mainPart.recoType == (int)DentalData.ReconstructionType.BridgeStructure && (ToothPartTypeCollection.MergedBridgesOrWaxupsOrPonticsOrTeethExcludingSubstructuresAndOtherAppliances.Contains(mainPart.ToothPartType.GetValueOrDefault(ToothPartType.Undefined)) || mainPart.ToothPartType.GetValueOrDefault() == ToothPartType.MergedBridge))
                    {
                        cntc.HasProstheticToothBridge = true;
                        cntc.IsBridge = true;
                    }
                    else if (mainPart.ToothPartType.GetValueOrDefault() == ToothPartType.MergedBridge)
                    {
                        // A MergedBridge that is not a BridgeStructure is still a bridge; it is a
                        // prosthetic tooth bridge only if the per-sub-object or the global
                        // under-bridge value is positive, and a missing value counts as -1.
                        cntc.IsBridge = true;
                        
                        if ((r.GetMeshData_Int("SubObject_AdaptedProstheticBaseIsUnderBridge_" + mainPart.SubObjectID.ToString()) ?? r.GetMeshData_Int("SubObject_AdaptedProstheticBaseIsUnderBridge") ?? -1) > 0)
                        {
                            cntc.HasProstheticToothBridge = true;
                        }
                    }

                    // Start of an else-if chain in which only the first matching branch runs.
                    // Model-creator parts are matched by an inclusive surface-type range, which
                    // depends on enum ordering, or by the ModelBuilderResults collection.
                    if ((mainPart.surfaceType >= SurfaceType.IMG3DSurfaceStart && mainPart.surfaceType <= SurfaceType.BridgeSurfaceNT_Top) || (mainPart.ToothPartType.HasValue && DentalData.ToothPartTypeCollection.ModelBuilderResults.Contains(mainPart.ToothPartType.Value)))
                    {
                        cntc.HasModelCreatorParts = true;

                        // A blank type string falls back to the tooth part type's name, so the
                        // added construction type is not blank whenever a tooth part type exists.
                        if (string.IsNullOrWhiteSpace(pTypeStr) && mainPart.ToothPartType.HasValue)
                        {
                            pTypeStr = mainPart.ToothPartType.ToString();
                        }

                        // Model-creator parts exclude the construction from the tooth-count bridge
                        // detection after the loop.
                        bridgeRecognizedAsSpecialOnlyFromToothPartTypeStringItself = true;
                        cntc.ConstructionTypes.Add(pTypeStr);
                    }
                    else if (!string.IsNullOrEmpty(pTypeStr) && string.Equals(pTypeStr, DentalData.ToothPartType.PreManufacturedDenture.ToString(), System.StringComparison.InvariantCultureIgnoreCase) || mainPart.recoType == (int)DentalData.ReconstructionType.PreManufacturedDenture)
                    {
                        // Because && binds tighter than ||, a PreManufacturedDenture recoType
                        // reaches this branch even when the type string is empty or different.
                        cntc.HasPreManufacturedDenture = true;
                        pTypeStr = DentalData.ToothPartType.PreManufacturedDenture.ToString();
                        cntc.ConstructionTypes.Add(pTypeStr);
                    }
                    else if (mainPart.surfaceType == SurfaceType.ProstheticBaseWithTeeth || (!string.IsNullOrEmpty(pTypeStr) && (string.Equals(pTypeStr, DentalData.ToothPartType.ProstheticTooth.ToString(), System.StringComparison.InvariantCultureIgnoreCase))))
                    {
                        // Order dependent: once an earlier part has set the prosthetic base or
                        // monoblock flag, prosthetic teeth add neither a flag nor a construction
                        // type, but a base found later does not undo teeth already counted.
                        if (!cntc.HasProstheticBase && !cntc.HasProstheticMonoblock)
                        {
                            // With a MergedBridge anywhere in the reconstruction, the prosthetic
                            // tooth is recorded as a MergedBridge type instead of a single tooth.
                            if (consideredAsBridge)
                            {
                                cntc.HasProstheticToothBridge = true;
                                cntc.IsBridge = true;
                                pTypeStr = DentalData.ToothPartType.MergedBridge.ToString();
                            }
                            else {
                                cntc.HasProstheticTeeth = true;
                                    
                                // A missing blank-holder alignment matrix becomes Matrix4.Zero,
                                // whose Det3 is 0; only a positive Det3 sets HasPreform on this
                                // path.
                                Matrix4 preformAlignmentMatrix = r.GetMeshData_Matrix4("SubObject_ProstheticToothBlankHolderAlignmentMatrix_" + mainPart.SubObjectID.ToString()) ?? Matrix4.Zero;
                                if (preformAlignmentMatrix.Det3 > 0)
                                    cntc.HasPreform = true;
                                pTypeStr = DentalData.ToothPartType.ProstheticTooth.ToString();
                            }

                            cntc.ConstructionTypes.Add(pTypeStr);
                        }
                    }
                    else if (!string.IsNullOrEmpty(pTypeStr) && string.Equals(pTypeStr, DentalData.ToothPartType.ProstheticMonoblock.ToString(), System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Monoblock parts normalize pTypeStr to the enum name so that case
                        // variants collapse to one entry.
                        cntc.HasProstheticMonoblock = true;
                        pTypeStr = DentalData.ToothPartType.ProstheticMonoblock.ToString();
                        cntc.ConstructionTypes.Add(pTypeStr);
                    }
                    else if (!string.IsNullOrEmpty(pTypeStr) && string.Equals(pTypeStr, DentalData.ToothPartType.ProstheticBaseWithTeeth.ToString(), System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        // ProstheticBaseWithTeeth sets the monoblock flag rather than the base
                        // flag on this path.
                        cntc.HasProstheticMonoblock = true;
                        pTypeStr = DentalData.ToothPartType.ProstheticBaseWithTeeth.ToString();
                        cntc.ConstructionTypes.Add(pTypeStr);
                    }
                    else if (mainPart.surfaceType == SurfaceType.ProstheticBase || (!string.IsNullOrEmpty(pTypeStr) && string.Equals(pTypeStr, "AdaptedProstheticBase", System.StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // Base parts match by surface type or by the literal
                        // "AdaptedProstheticBase"; the under-bridge value falls back to the global
                        // key and then to -1, so only a positive stored value counts.
                        cntc.HasProstheticBase = true;
                        if ((r.GetMeshData_Int("SubObject_AdaptedProstheticBaseIsUnderBridge_" + mainPart.SubObjectID.ToString()) ?? r.GetMeshData_Int("SubObject_AdaptedProstheticBaseIsUnderBridge") ?? -1) > 0)
                        {
                            cntc.HasProstheticBaseUnderBridge = true;
                        }

                        // Prosthetic bases also suppress the count-based bridge test, since
                        // several teeth on one base are not a bridge.
                        bridgeRecognizedAsSpecialOnlyFromToothPartTypeStringItself = true;

                        cntc.ConstructionTypes.Add(pTypeStr);
                    }
                    else if (mainPart.surfaceType == SurfaceType.ProstheticBasePocket)
                    {
                    }
                    else if (!string.IsNullOrEmpty(pTypeStr) && string.Equals(pTypeStr, DentalData.ToothPartType.ProstheticBasePocket.ToString(), System.StringComparison.InvariantCultureIgnoreCase))
                    {
                    }
                    else if (mainPart.IsPartialFrameworkPart)
                    {
                        // Pocket parts, matched by the two empty branches above, set nothing and
                        // stop the chain before this partial framework test.
                        cntc.HasPartialFramework = true;
                        pTypeStr = DentalData.ToothPartType.PartialFramework.ToString();
                        cntc.ConstructionTypes.Add(pTypeStr);
                    }
                    else if ((mainPart.surfaceType == SurfaceType.Surface0) || (mainPart.surfaceType == SurfaceType.Surface1) || (mainPart.surfaceType == SurfaceType.Surface2) || (mainPart.surfaceType == SurfaceType.Surface3) || ((pTypeStr != null) && pTypeStr.StartsWith("Overpress")))
                    {
                        // Overpress matches surfaces 0 to 3 or a type string starting with
                        // "Overpress" (case-sensitive); continue skips the secondary telescope
                        // check at the end of the loop body.
                        cntc.HasOverpress = true;
                        if (!string.IsNullOrWhiteSpace(pTypeStr))
                        {
                            cntc.ConstructionTypes.Add(pTypeStr);
                        }
                        continue;
                    }
                    else
                    {
                        // True only for StampOutBoresBottom surfaces typed CrownBottom or
                        // InlayBottom; those parts skip the keyword branch below and contribute
                        // crown and anatomy flags only.
                        bool crownStructureRecognizedAsSpecialOnlyFromBottomSurfaceType = mainPart.surfaceType == SurfaceType.StampOutBoresBottom && (string.Equals(pTypeStr, DentalData.ToothPartType.CrownBottom.ToString(), System.StringComparison.InvariantCultureIgnoreCase) || string.Equals(pTypeStr, DentalData.ToothPartType.InlayBottom.ToString(), System.StringComparison.InvariantCultureIgnoreCase));

                        // The keyword tests run only for non-empty type strings not containing
                        // "bottom" or "border" in any case; the pontic, bar and anatomic tests
                        // below are not exclusive and can all fire for one part.
                        if (pTypeStr != null && pTypeStr != "" && !pTypeStr.ToLowerInvariant().Contains("bottom") && !pTypeStr.ToLowerInvariant().Contains("border"))
                        {
                            if (pTypeStr.ToUpperInvariant().Contains("PONTIC") || DentalData.ReconstructionTypeCollection.Pontics.Contains(recoType))
                            {
                                cntc.HasPontics = true;
                            }
                            // Bar or Rim, by type string or reconstruction type, makes the
                            // construction a bridge on its own.
                            if (pTypeStr.ToUpperInvariant() == "BAR" || recoType == DentalData.ReconstructionType.Bar || recoType == DentalData.ReconstructionType.Rim)
                            {
                                cntc.IsBridge = true;
                            }
                            if (pTypeStr.ToUpperInvariant().Contains("ANATOMIC") || DentalData.ReconstructionTypeCollection.Anatomic.Contains(recoType))
                            {
                                cntc.HasAnatomy = true;
                            }

                            // Post-and-core parts set only their flag and continue, so they add no
                            // construction type and skip the attachment and telescope checks.
                            if (pTypeStr.ToUpperInvariant().Contains("POSTANDCORE"))
                            {
                                cntc.HasPostAndCore = true;
                                continue;
                            }
                            else if (pTypeStr.ToUpperInvariant().Contains("INLAY") || DentalData.ReconstructionTypeCollection.Inlays.Contains(recoType) || (mainPart.surfaceType == SurfaceType.Inlay2_5D) || (mainPart.surfaceType == SurfaceType.Inlay2_5DWithBottomSecantFlat) || (mainPart.surfaceType == SurfaceType.Inlay3D))
                            {
                                // Veneers count as veneers, not inlays; any other inlay-like part
                                // whose string lacks "inlay" is renamed, e.g. surface Inlay3D with
                                // type string "Crown" is added as "InlayUnknown".
                                if (recoType == DentalData.ReconstructionType.Veneer)
                                {
                                    cntc.HasVeneers = true;  // Veneer is not an inlay
                                }
                                else
                                {
                                    cntc.HasInlays = true;

                                    if (!pTypeStr.ToLowerInvariant().Contains("inlay"))
                                        pTypeStr = "InlayUnknown";
                                }

                                cntc.ConstructionTypes.Add(pTypeStr);
                                continue;
                            }
                            else
                            {
                                // Crown or coping is decided by reconstruction type first; for
                                // other types, substrings such as "COPING" or "WAXUP" in the
                                // upper-cased type string decide.
                                switch (recoType)
                                {
                                    case ReconstructionType.ProstheticTooth:
                                    case ReconstructionType.ProstheticMonoblock:
                                    case ReconstructionType.Coping:
                                    case ReconstructionType.Anatomic_Crown:
                                    case ReconstructionType.Reduced_Crown:

                                        cntc.HasCrownsOrCopings = true;
                                        break;

                                    default:

                                        if (pTypeStr.ToUpperInvariant().Contains("COPING") || pTypeStr.ToUpperInvariant().Contains("ANATOMICCROWN") || pTypeStr.ToUpperInvariant().Contains("REDUCEDCROWN") || pTypeStr.ToUpperInvariant().Contains("WAXUP"))
                                        {
                                            cntc.HasCrownsOrCopings = true;
                                        }

                                        break;
                                }

                                // A bite splint matches by substring or by any of three
                                // reconstruction types; only BiteSplintTooth also sets the tooth
                                // flag.
                                if (pTypeStr.ToUpperInvariant().Contains("BITESPLINT") || ReconstructionType.BiteSplint == recoType || ReconstructionType.BiteSplint3D == recoType || ReconstructionType.BiteSplintTooth == recoType)
                                {
                                    cntc.HasBiteSplints = true;
                                    if (ReconstructionType.BiteSplintTooth == recoType)
                                    {
                                        cntc.HasBiteSplintTooth = true;
                                    }
                                }

                                // Every part reaching this point adds its possibly rewritten type
                                // string, whatever flags it set.
                                cntc.ConstructionTypes.Add(pTypeStr);
                            }
                        }
                        else if (crownStructureRecognizedAsSpecialOnlyFromBottomSurfaceType)
                        {
                            // Bottom parts recognized by surface type contribute only anatomy and
                            // crown/coping flags and add no construction type.
                            if (DentalData.ReconstructionTypeCollection.Anatomic.Contains(recoType))
                            {
                                cntc.HasAnatomy = true;
                            }
                            if (recoType == DentalData.ReconstructionType.ProstheticTooth || recoType == DentalData.ReconstructionType.ProstheticMonoblock || recoType == DentalData.ReconstructionType.Coping || recoType == DentalData.ReconstructionType.Anatomic_Crown || recoType == DentalData.ReconstructionType.Secondary_Telescope || recoType == DentalData.ReconstructionType.Reduced_Crown)
                            {
                                cntc.HasCrownsOrCopings = true;
                            }
                        }

                        // This check also runs for parts that failed the keyword test, e.g. blank
                        // or bottom type strings; attachment surfaces mean screw channels.
                        if (mainPart.surfaceType == SurfaceType.Attachment || mainPart.surfaceType == SurfaceType.AttachmentFlat)
                        {
                            if ((r.GetMeshData_Int("SubObject_IsScrewChannelForPartAboveAbutment_" + mainPart.SubObjectID.ToString()) ?? 0) > 0)
                            {
                                // A screw channel for a part above an abutment sets its own flag,
                                // and sets HasScrewChannels too unless the setting says to treat
                                // it separately.
                                cntc.HasScrewChannelsForPartAboveAbutments = true;
                                if (!DentalData.Config.ApplicationSettings.NestingStrategyIsScrewChannelForPartAboveAbutmentTreatSeparate)
                                {
                                    cntc.HasScrewChannels = true;
                                }
                            }
                            else
                            {
                                cntc.HasScrewChannels = true;
                            }
                        }
                        else if (mainPart.surfaceType == SurfaceType.StampOutSecondaryTelescope || recoType == DentalData.ReconstructionType.Secondary_Telescope)
                        {
                            // Secondary telescopes, by surface or reconstruction type, count as
                            // telescopes and also as crowns or copings.
                            cntc.HasTelescopes = true;
                            cntc.HasCrownsOrCopings = true;
                        }
                        else if (mainPart.surfaceType == SurfaceType.Inlay2_5D || mainPart.surfaceType == SurfaceType.Inlay2_5DWithBottomSecantFlat || mainPart.surfaceType == SurfaceType.Inlay3D || DentalData.ReconstructionTypeCollection.Inlays.Contains(recoType))
                        {
                            // Inlay surfaces or types reaching here, e.g. from bottom parts, set
                            // the veneer flag for Veneer and the inlay flag otherwise, without
                            // adding a type.
                            if (recoType == DentalData.ReconstructionType.Veneer)
                            {
                                cntc.HasVeneers = true;
                            }
                            else
                            {
                                cntc.HasInlays = true;
                            }
                        }
                    }

                    // Runs only for parts that did not hit a continue above and needs the crown
                    // flag, which may have been set by an earlier part.
                    if (cntc.HasCrownsOrCopings && recoType == DentalData.ReconstructionType.Secondary_Telescope)
                    {
                        cntc.HasSecondaryTelescopes = true;
                    }
                }

                // Merged attachments in local coordinates set HasAttachments even when no part was
                // an attachment.
                var nestingMergedAttachments = r.MergedAttachmentsInLocalCS;
                if (nestingMergedAttachments != null && nestingMergedAttachments.Count > 0)
                {
                    cntc.HasAttachments = true;

                    foreach (var ma in nestingMergedAttachments)
                    {
                        var mergedAttachment = ma;

                        if (mergedAttachment.IsTextAttachment.GetValueOrDefault(false))
                        {
                            cntc.HasTextAttachments = true;

                            if (!string.IsNullOrWhiteSpace(mergedAttachment.Text))
                            {
                                // Texts are joined with "; " and skipped when already contained as
                                // a substring, e.g. "AB" then "A" leaves "AB" because "A" is
                                // already in it.
                                if (cntc.TextAttachmentTexts == null)
                                    cntc.TextAttachmentTexts = "";
                                if (!cntc.TextAttachmentTexts.Contains(mergedAttachment.Text))
                                {
                                    if (!string.IsNullOrEmpty(cntc.TextAttachmentTexts))
                                        cntc.TextAttachmentTexts += "; ";

                                    cntc.TextAttachmentTexts += mergedAttachment.Text;
                                }
                            }
                        }
                    }
                }
                // Count-based bridge detection, used only when no model-creator or base part was
                // seen: e.g. tooth numbers 11 and 12 give two distinct numbers and mark a bridge.
                if (!bridgeRecognizedAsSpecialOnlyFromToothPartTypeStringItself)
                {
                    if (bridgeTeethNumber.Count > 1 || bridgeElementIndexInBridge.Count > 1 || surfaceTypeCountBottom > 1)
                    {
                        cntc.IsBridge = true;
                    }
                }
                // The location is the mean of the valid points, e.g. two points at x=2 and x=4
                // give x=3; with no valid point it is NaN.
                if (locationCount > 0)
                {
                    location /= locationCount;
                }
                else
                {
                    location = Vec3.NaN;
                }

                // ToothNumbers receives the distinct positive tooth numbers in order of first
                // appearance.
                cntc.ToothNumbers = bridgeTeethNumber;
                cntc.Location = location;

                // Implant analysis runs only when screw channels were found; the parser fills the
                // list and returns a nullable result.
                if (cntc.HasScrewChannels)
                {
                    var cntcParsedImplatList = new List<ReconstructionParsedImplant>();
                    // The with-interface flag is set to the negation only when the parser's result
                    // is known; otherwise it stays unset.
                    cntc.HasConstructionImplantGeometryWithoutInterface = ReconstructionParser.HasConstructionImplantGeometryWithoutInterface(r, null, cntcParsedImplatList);
                    if (cntc.HasConstructionImplantGeometryWithoutInterface.HasValue)
                        cntc.HasConstructionImplantGeometryWithInterface = !cntc.HasConstructionImplantGeometryWithoutInterface;
                    cntc.ConstructionImplantList = cntcParsedImplatList;

                    // Premill abutments are true if any implant has one; they are set to false
                    // only when implants exist, none has one, and geometry without interface is
                    // true; in all other cases the value stays unset.
                    if (cntcParsedImplatList.Any(k => k.ImplantLibraryEntryWithPremillAbutment.GetValueOrDefault(false)))
                    {
                        cntc.HasConstructionImplantPremillAbutments = true;
                    }
                    else if (cntcParsedImplatList.Count > 0)
                    {
                        if (cntc.HasConstructionImplantGeometryWithoutInterface.GetValueOrDefault(false))
                        {
                            if (!cntc.HasConstructionImplantPremillAbutments.HasValue)
                                cntc.HasConstructionImplantPremillAbutments = false;
                        }
                    }

                    // An unknown result counts as without interface here; each implant not marked
                    // with interface adds a keyword array, and a blank keyword list becomes
                    // "Undefined".
                    if (cntc.HasConstructionImplantGeometryWithoutInterface.GetValueOrDefault(true))
                    {
                        if (cntc.HasConstructionImplantGeometryWithoutInterfaceCAMKeywords == null)
                        {
                            cntc.HasConstructionImplantGeometryWithoutInterfaceCAMKeywords = new List<string[]>();
                        }

                        foreach (var ssImpl in cntcParsedImplatList)
                        {
                            var subScrewChannelImplant = ssImpl;
                            if (!subScrewChannelImplant.ImplantLibraryEntryWithInterface.GetValueOrDefault(false))
                            {
                                string csvScchChCAMKeywords = subScrewChannelImplant.ImplantLibraryEntryAllowDirectMillingWithoutInterfaceInCAMKeywords;
                                if (string.IsNullOrWhiteSpace(csvScchChCAMKeywords))
                                {
                                    csvScchChCAMKeywords = "Undefined";
                                }
                                // Only the whole string is trimmed and lower-cased before the
                                // split, so "ABC; def" gives "abc" and " def" with its leading
                                // space.
                                var arrScchChCAMKeywords = (csvScchChCAMKeywords).Trim().ToLowerInvariant().Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
                                cntc.HasConstructionImplantGeometryWithoutInterfaceCAMKeywords.Add(arrScchChCAMKeywords);
                            }
                        }
                    }
                }

                // Only reconstructions that had parts reach this point, one entry each.
                run.Add(cntc);
            }
            return run;
        }


		
		/// <summary>
		/// Builds one summary for a production unit; null or empty input gives null.
		/// </summary>
		public static RunCNCConstruction GetRunCNCConstructionForProductionUnit(List<ToothPart> pu)
        {
            if (pu == null || pu.Count == 0)
            {
                return null;
            }

            // A single merged part is wrapped in a temporary Nesting and Reconstruction and
            // classified by the list method, which yields at most one result; that Nesting is
            // disposed on return.
            if (pu.Count == 1 && DentalData.ToothPartTypeCollection.MergedParts.Contains(pu[0].PartType))
            {
                using var nest = new DentalNesting.Nesting(true, null);
                var r = new DentalNesting.Reconstruction(nest, pu.ToList<ViewerObject>());
                var runUnderConstructionsTmp = GetRunCNCConstructions(new List<Reconstruction>() { r });
                if (runUnderConstructionsTmp == null || runUnderConstructionsTmp.Count == 0)
                {
                    return null;
                }

                return runUnderConstructionsTmp[0];
            }
            else
            {
                // Otherwise the parts are classified directly, so fields this branch never sets,
                // such as Location and ToothNumbers, keep whatever a new RunCNCConstruction starts
                // with.
                var cntc = new RunCNCConstruction();
                // The tooth list's count drives the bridge rule below.
                var teeth = new ToothList(pu);

                foreach (var part in pu)
                {
                    if ((part.GetMeshData_Int("MergedAttachment_Count") ?? 0) > 0)
                        cntc.HasAttachments = true;

                    if (part.PartType == DentalData.ToothPartType.VirtualGingiva)
                        cntc.HasVirtualGingiva = true;

                    // A unit is a bridge when any part is a MergedBridge, or when it spans more
                    // than one tooth and this part is not a ProstheticTooth; e.g. two prosthetic
                    // teeth alone do not make a bridge.
                    if (part.PartType == DentalData.ToothPartType.MergedBridge || (teeth.Count > 1 && part.PartType != ToothPartType.ProstheticTooth))
                        cntc.IsBridge = true;

                    // The type sets are created on the first part and then reused, so each
                    // distinct part type name appears once.
                    if (cntc.ConstructionTypes == null)
                        cntc.ConstructionTypes = new HashSet<string>();
                    cntc.ConstructionTypes.Add(part.PartType.ToString());
					if (cntc.ToothPartTypes == null)
						cntc.ToothPartTypes = new HashSet<ToothPartType>();
					cntc.ToothPartTypes.Add(part.PartType);

					if (part.PartType == DentalData.ToothPartType.ProstheticTooth)
                        cntc.HasProstheticTeeth = true;

                    // This tests the flag, not the current part's type, so once a prosthetic tooth
                    // is seen every later part is also checked for a blank-holder matrix, first
                    // under the sub-object 0 key and then under the plain key.
                    if (cntc.HasProstheticTeeth)
                    {
                        Matrix4 preformAlignmentMatrix = part.GetMeshData_Matrix4("SubObject_ProstheticToothBlankHolderAlignmentMatrix_0") ?? Matrix4.Zero;
                        if (preformAlignmentMatrix.Det3 == 0)
                        {
                            preformAlignmentMatrix = part.GetMeshData_Matrix4("ProstheticToothBlankHolderAlignmentMatrix") ?? Matrix4.Zero;
                        }

                        // Any non-zero Det3 counts as a preform here, negative values included.
                        if (preformAlignmentMatrix.Det3 != 0)
                            cntc.HasPreform = true;
                    }

                    if (part.PartType == DentalData.ToothPartType.ProstheticMonoblock)
                        cntc.HasProstheticMonoblock = true;
                    // On this path ProstheticBaseWithTeeth sets the base flag, not the monoblock
                    // flag.
                    if (part.PartType == DentalData.ToothPartType.ProstheticBase || part.PartType == DentalData.ToothPartType.ProstheticBaseWithTeeth)
                        cntc.HasProstheticBase = true;

                    // A CrownBottom part counts as a waxup bottom.
                    if (part.PartType == DentalData.ToothPartType.CrownBottom)
                        cntc.HasWaxupBottom = true;
                    // Per-tooth reconstruction types set the remaining flags, so a part with no
                    // teeth contributes only the part-type flags above.
                    foreach (var tooth in part.Teeth)
                    {
                        ReconstructionType recoType = tooth.ReconstructionType;
                        if (DentalData.ReconstructionTypeCollection.Anatomic.Contains(recoType))
                        {
                            cntc.HasAnatomy = true;
                        }
                        if (tooth.ReconstructionType == DentalData.ReconstructionType.Veneer)
                        {
                            cntc.HasVeneers = true;
                        }
                        if (DentalData.ReconstructionTypeCollection.Inlays.Contains(recoType))
                        {
                            cntc.HasInlays = true;
                        }
                        if (recoType == DentalData.ReconstructionType.Attachment)
                        {
                            cntc.HasAttachments = true;
                        }
                        if (recoType == DentalData.ReconstructionType.ProstheticTooth || recoType == DentalData.ReconstructionType.ProstheticMonoblock || recoType == DentalData.ReconstructionType.Coping || recoType == DentalData.ReconstructionType.Anatomic_Crown || recoType == DentalData.ReconstructionType.Secondary_Telescope || recoType == DentalData.ReconstructionType.Reduced_Crown)
                        {
                            cntc.HasCrownsOrCopings = true;
                        }
                        if (DentalData.ReconstructionTypeCollection.Pontics.Contains(recoType))
                        {
                            cntc.HasPontics = true;
                        }
                        // Telescopes is a part-type check, but it sits in the tooth loop and fires
                        // only when the part has at least one tooth.
                        if (part.PartType == ToothPartType.Telescopes)
                        {
                            cntc.HasTelescopes = true;
                        }
                        if (recoType == DentalData.ReconstructionType.Secondary_Telescope)
                        {
                            cntc.HasSecondaryTelescopes = true;
                        }
                        if (DentalData.ReconstructionTypeCollection.BiteSplints.Contains(recoType))
                        {
                            cntc.HasBiteSplints = true;
                        }
                        if (DentalData.ReconstructionType.BiteSplintTooth == recoType)
                        {
                            cntc.HasBiteSplintTooth = true;
                        }
                        if (DentalData.ReconstructionType.MockupTooth == recoType)
                        {
                            cntc.HasMockupTooth = true;
                        }
                    }
                    // Overpress is decided by membership of the part type in the OverPressed
                    // collection.
                    if (DentalData.ToothPartTypeCollection.OverPressed.Contains(part.PartType))
                        cntc.HasOverpress = true;

                    // Screw-retained parts mark screw channels, and each tooth whose implant
                    // config has a selected CAM descriptor adds one parsed implant entry built
                    // from that config.
                    if (part.IsScrewRetained)
                    {
                        cntc.HasScrewChannels = true;
                        foreach (var tooth in part.Teeth)
                        {
                            var toothImplantConfig = tooth.ImplantConfig;
                            if (toothImplantConfig != null && toothImplantConfig.CAMDescriptorForSelected != null)
                            {
                                if (cntc.ConstructionImplantList == null)
                                {
                                    cntc.ConstructionImplantList = new List<ReconstructionParsedImplant>();
                                }

                                var subScrewChannelImplant = new ReconstructionParsedImplant();
                                subScrewChannelImplant.ImplantDescriptor = toothImplantConfig.CAMDescriptorForSelected;
                                subScrewChannelImplant.ImplantLibraryEntryAllowDirectMillingWithoutInterfaceInCAMKeywords = toothImplantConfig.SelectedOEMAllowDirectMillingWithoutInterfaceInCAMKeywords;
                                subScrewChannelImplant.ImplantLibraryEntryWithInterface = toothImplantConfig.SelectedIsWithInterface;
                                // A premill abutment is assumed whenever the selected collider
                                // file name is non-empty.
                                subScrewChannelImplant.ImplantLibraryEntryWithPremillAbutment = !string.IsNullOrEmpty(toothImplantConfig.SelectedPremillAbutmentColliderFilename);
                                subScrewChannelImplant.iSubObject = -1;

                                cntc.ConstructionImplantList.Add(subScrewChannelImplant);
                                // When the with-interface value is null, neither geometry flag is
                                // set; keywords are added only when non-blank, with no "Undefined"
                                // default as on the reconstruction path.
                                if (subScrewChannelImplant.ImplantLibraryEntryWithInterface.HasValue)
                                {
                                    if (!subScrewChannelImplant.ImplantLibraryEntryWithInterface.Value)
                                    {
                                        cntc.HasConstructionImplantGeometryWithoutInterface = true;
                                        if (!string.IsNullOrWhiteSpace(subScrewChannelImplant.ImplantLibraryEntryAllowDirectMillingWithoutInterfaceInCAMKeywords))
                                        {
                                            var arrScchChCAMKeywords = (subScrewChannelImplant.ImplantLibraryEntryAllowDirectMillingWithoutInterfaceInCAMKeywords).Trim().ToLowerInvariant().Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
                                            if (cntc.HasConstructionImplantGeometryWithoutInterfaceCAMKeywords == null)
                                            {
                                                cntc.HasConstructionImplantGeometryWithoutInterfaceCAMKeywords = new List<string[]>();
                                            }

                                            cntc.HasConstructionImplantGeometryWithoutInterfaceCAMKeywords.Add(arrScchChCAMKeywords);
                                        }
                                    }
                                    else
                                    {
                                        cntc.HasConstructionImplantGeometryWithInterface = true;
                                    }
                                }
                            }
                        }
                    }
                }
                return cntc;
            }
        }
				
		/// <summary>
		/// Among machines that can calculate tool paths, returns the one with the highest
		/// IsDefaultMachine; ties keep the earlier machine because the comparison is strict, and
		/// null is returned when none qualifies.
		/// </summary>
		public MachineDescriptor DefaultMachineWithToolPathCalculationPossible
		{
			get
			{
				if (Machines == null || Machines.Count == 0)
				{
					return null;
				}
				else 
				{
					MachineDescriptor defimd = null;
					foreach (var imd in Machines)
					{
						if (imd.ToolPathCalculationPossible)
						{
							if (defimd == null || defimd.IsDefaultMachine < imd.IsDefaultMachine)
							{
								defimd = imd;
							}
						}
					}
					return defimd;
				}
			}
		}
		
		/// <summary>
		/// Null machine or strategy gives false, and an explicit false on the machine also gives
		/// false, while an unset machine value lets the strategy decide.
		/// </summary>
		public static bool IsRunCNCImmediateProduction(MachineDescriptor machine, CNCStrategyDescriptor strat)
        {
            if (machine == null || strat == null)
            {
                return false;
            }
            
			if (!machine.ProductionIsToolPathCalculation.GetValueOrDefault(true))
            {
                // This machine does not support production (it is surely a simulation machine for id creation or so)
                return false;
            }

			// The first parameter named ImmediateMilling or ProductionIsToolPathCalculation (any
			// case) that has a selection and a collet type valid for the machine decides the
			// result.
			foreach (var isp in strat.StrategyParameterSelections)
			{
				if (machine == null || isp.IsCNCStrategyParameterColletTypeValidForMachine(machine, isp.LastSelection))
				{
					if (isp.LastSelection != null)
					{
						if (string.Equals(isp.Name, "ImmediateMilling", System.StringComparison.InvariantCultureIgnoreCase) || string.Equals(isp.Name, "ProductionIsToolPathCalculation", System.StringComparison.InvariantCultureIgnoreCase))
						{
							var val = isp.LastSelection.Name;
							// Yes, True or On give true and No, Off or False give false, in any
							// case; any other selection name throws a configuration exception
							// carrying that value.
							if (string.Equals(val, "No", System.StringComparison.InvariantCultureIgnoreCase) || string.Equals(val, "Off", System.StringComparison.InvariantCultureIgnoreCase) || string.Equals(val, "False", System.StringComparison.InvariantCultureIgnoreCase))
							{
								return false;
							}
							else if (string.Equals(val, "Yes", System.StringComparison.InvariantCultureIgnoreCase) || string.Equals(val, "True", System.StringComparison.InvariantCultureIgnoreCase) || string.Equals(val, "On", System.StringComparison.InvariantCultureIgnoreCase))
							{
								return true;
							}
							else
                            {
                                throw new DentalNestingConfigurationException("ProductionIsToolPathCalculation=" + val);
                            }
						}
					}
				}
			}
			// Without a deciding parameter, the machine's own value is used and an unset value
			// counts as false here, e.g. an unset machine value with no matching parameter gives
			// false.
			return machine.ProductionIsToolPathCalculation.GetValueOrDefault(false);
        }
    }
}
