/*
 * Holds the settings of one nested construction for a CNC job, and links those settings to CNC
 * files on disk and to the mesh of a viewer object. Each instance carries production flags, an
 * identity (NID, nesting GUID and nesting matrix) and import diagnostics. It raises
 * PropertyChanged when the values a viewer shows change.
 * FindCNCFileInfosThatContainRunCNCConstructionsWithInfos matches constructions to the entries of
 * .cncInfo files by GUID and matrix, and the file-name list and the IgnoreDuringCalculation
 * marking are both built on that map. RemoveConstructionsFromRawFileThatAreNotInList uses NIDs to
 * strip from a viewer object the triangles of parts outside a given list, while keeping linked
 * supports, stabilizers and the material block.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Web;
using System.Windows.Forms;
using System.Linq;
using System.Xml.Serialization;
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using System.IO;
using DentalConfig;
namespace DentalNesting
{
    //
    //
    // this class encapsulates settings or parameters for a future cnc operation (providing the strategy again, as the name of a strategy, might become impossible in the future because of changed or single addition to recomputed)
    //
    //
    [Serializable]
    public class RunCNCConstruction : INotifyPropertyChanged
    {
        // nestingZahnKonstruktion eine zahnkonstruktion

        public string CNCInfoString;
        /// <summary>
        /// Backing fields for the Has* flags; their properties raise no PropertyChanged, so a bound
        /// view does not refresh when only a flag changes.
        /// </summary>
        bool _HasScrewChannels;
        bool _HasScrewChannelsForPartAboveAbutments; //implant abutment
        bool _HasTelescopes;
        bool _HasSecondaryTelescopes;
        bool _HasPostAndCore;
        bool _HasInlays;
        bool _HasVeneers;
        bool _HasPreform;
        bool _HasProstheticTeeth;
        bool _HasProstheticToothBridge;
        bool _HasProstheticBase;
        bool _HasProstheticBaseUnderBridge;
        bool _HasProstheticMonoblock;
        bool _HasPreManufacturedDenture;
        bool _HasWaxupBottom;
        bool _HasModelCreatorParts;
        bool _HasBiteSplints;
        bool _HasBiteSplintTooth;
        bool _HasMockupTooth;
        bool _HasVirtualGingiva;
        bool _HasCutbackLibrary;
        bool _HasPartialFramework;

        //
        // these are not worked on during deserialization
        //
        public List<ReconstructionParsedImplant> ConstructionImplantList; // text from anatomie
        /// <summary>
        /// Starts as an empty list, so a new instance has a non-null ToothNumbers; Clone does not
        /// copy it, so a clone gets its own empty list.
        /// </summary>
        List<int> _ToothNumbers = new List<int>();
        /// <summary>
        /// This set and _ToothPartTypes stay null until assigned through their properties, and
        /// Clone does not copy either of them.
        /// </summary>
        HashSet<string> _ConstructionTypes; //anatomic, veneer
        HashSet<ToothPartType> _ToothPartTypes; // full crown, partial crown, veneer

        // this is harddisc valid information needs to be checked with file ! for GUID
        public CNCStrategyDescriptor _CNCStrategyDescriptorCurrentlySelectedForCAM;
        /// <summary>
        /// -1 marks a construction without an NID: RemoveConstructionsFromRawFileThatAreNotInList
        /// skips negative NIDs, and DescriptionStringShortName appends the id only when it is above
        /// zero.
        /// </summary>
        public int _NID = -1;
        /// <summary>
        /// Together with _NestingMatrix this identifies the construction when matching against
        /// .cncInfo entries; a null GUID never produces a match.
        /// </summary>
        string _NestingConstructionGUID;
        /// <summary>
        /// Compared through Reconstruction.NestingMatrixEquals when matching, and starts as
        /// Matrix4.Zero.
        /// </summary>
        Matrix4 _NestingMatrix = Matrix4.Zero;
        public string _Name;
        /// <summary>
        /// When true, DescriptionStringShortName prefixes the name with "--";
        /// SetIgnoreDuringCalculationByCNCFilesFromDisc sets it for constructions found in existing
        /// CNC files.
        /// </summary>
        public bool _IgnoreDuringCalculation;

        /// <summary>
        /// NaN means no distance has been set; Clone copies the value as is.
        /// </summary>
        public double MaterialStampOutDistance = Double.NaN;
        public string ProductionStrategyHint; // use UnifyProductionStrategyHint to make this value

        // the only stuff that the viewer cares for

        int _InvalidSupportCount;
        /// <summary>
        /// Import diagnostics; ToString shows the info and warning strings only when
        /// _NestingDataImportType is non-empty.
        /// </summary>
        string _NestingDataImportWarningString;
        string _NestingDataImportType;
        string _NestingDataImportInfo;

        //
        ///
        /// all the stuff starts here
        /// 
        /// 
        [field: NonSerialized] public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name; most setters pass null, which data binding
        /// reads as all properties changed, while NestingConstructionGUID and NestingMatrix pass
        /// their own names.
        /// </summary>
        private void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
        /// <summary>
        /// Copies identity, most flags, import diagnostics and the implant flags into a new
        /// instance by assigning fields directly, so no event fires. Fields not assigned here keep
        /// a new instance's defaults: ToothNumbers, ConstructionTypes, ToothPartTypes,
        /// ConstructionImplantList, CNCInfoString, ProductionStrategyHint, the CAM keyword list,
        /// HasWaxupBottom, HasModelCreatorParts, HasBiteSplints, HasBiteSplintTooth,
        /// HasMockupTooth, HasAnatomy, HasPontics, HasCrownsOrCopings, HasOverpress and IsBridge.
        /// </summary>
        public RunCNCConstruction Clone(bool alsoCloneStrategy)
        {
            var result = new RunCNCConstruction();
            result._HasScrewChannels = _HasScrewChannels;
            result._HasScrewChannelsForPartAboveAbutments = _HasScrewChannelsForPartAboveAbutments;

            result._HasTelescopes = _HasTelescopes;
            result._HasSecondaryTelescopes = _HasSecondaryTelescopes;
            result._HasInlays = _HasInlays;
            result._HasPostAndCore = _HasPostAndCore;
            result._HasVeneers = _HasVeneers;

            // Shared by reference first; the branch below replaces it with CloneStrategy's result
            // only when alsoCloneStrategy is true and a strategy is set.
            result._CNCStrategyDescriptorCurrentlySelectedForCAM = _CNCStrategyDescriptorCurrentlySelectedForCAM;
            if (_CNCStrategyDescriptorCurrentlySelectedForCAM != null)
            {
                result._CNCStrategyDescriptorCurrentlySelectedForCAM = alsoCloneStrategy ? result._CNCStrategyDescriptorCurrentlySelectedForCAM.CloneStrategy() : result._CNCStrategyDescriptorCurrentlySelectedForCAM;
            }

            result._NID = _NID;
            result._IgnoreDuringCalculation = _IgnoreDuringCalculation;
            result._Name = _Name;
            result._NestingConstructionGUID = _NestingConstructionGUID;
            result._NestingMatrix = _NestingMatrix;

            result.MaterialStampOutDistance = MaterialStampOutDistance;

            result.Location = Location;

            result._NestingDataImportInfo = _NestingDataImportInfo;
            result._NestingDataImportType = _NestingDataImportType;
            result._NestingDataImportWarningString = _NestingDataImportWarningString;

            result._InvalidSupportCount = _InvalidSupportCount;

            result._HasPreform = _HasPreform;
            result._HasProstheticTeeth = _HasProstheticTeeth;
            result._HasProstheticToothBridge = _HasProstheticToothBridge;
            result._HasProstheticBase = _HasProstheticBase;
            result._HasProstheticBaseUnderBridge = _HasProstheticBaseUnderBridge;
            result._HasProstheticMonoblock = _HasProstheticMonoblock;
            result._HasPreManufacturedDenture = _HasPreManufacturedDenture;
            result._HasVirtualGingiva = _HasVirtualGingiva;
            result._HasCutbackLibrary = _HasCutbackLibrary;
            result._HasPartialFramework = _HasPartialFramework;

            result.HasAttachments = HasAttachments;
            result.HasTextAttachments = HasTextAttachments;
            // TextAttachmentTexts is a string, so both instances hold the same immutable text.
            result.TextAttachmentTexts = TextAttachmentTexts;


            // The nullable implant flags are copied including null, so a null value stays null in
            // the clone rather than becoming false.
            result.HasConstructionImplantGeometryWithoutInterface = HasConstructionImplantGeometryWithoutInterface;
            result.HasConstructionImplantGeometryWithInterface = HasConstructionImplantGeometryWithInterface;
            result.HasConstructionImplantPremillAbutments = HasConstructionImplantPremillAbutments;

            // das hier kann man zum überprüfen setzen (aber nur für die GUID prüfung, nicht für den Austauch von Daten!)
            return result;
        }

        /// <summary>
        /// Plain accessors over the backing fields; unlike NID or Name, none of the Has* setters
        /// raise PropertyChanged.
        /// </summary>
        public bool HasScrewChannels { get => _HasScrewChannels; set => _HasScrewChannels = value; }
        public bool HasScrewChannelsForPartAboveAbutments {

            get => _HasScrewChannelsForPartAboveAbutments; set => _HasScrewChannelsForPartAboveAbutments = value;
        }
        public bool HasTelescopes { get => _HasTelescopes; set => _HasTelescopes = value; }
        public bool HasSecondaryTelescopes { get => _HasSecondaryTelescopes; set => _HasSecondaryTelescopes = value; }
        public bool HasPostAndCore { get => _HasPostAndCore; set => _HasPostAndCore = value; }
        public bool HasInlays { get => _HasInlays; set => _HasInlays = value; }
        public bool HasVeneers { get => _HasVeneers; set => _HasVeneers = value; }
        public bool HasPreform { get => _HasPreform; set => _HasPreform = value; }
        public bool HasProstheticTeeth { get => _HasProstheticTeeth; set => _HasProstheticTeeth = value; }
        public bool HasProstheticToothBridge { get => _HasProstheticToothBridge; set => _HasProstheticToothBridge = value; }
        public bool HasProstheticBase { get => _HasProstheticBase; set => _HasProstheticBase = value; }
        public bool HasProstheticBaseUnderBridge { get => _HasProstheticBaseUnderBridge; set => _HasProstheticBaseUnderBridge = value; }
        public bool HasProstheticMonoblock { get => _HasProstheticMonoblock; set => _HasProstheticMonoblock = value; }
        public bool HasPreManufacturedDenture { get => _HasPreManufacturedDenture; set => _HasPreManufacturedDenture = value; }
        public bool HasWaxupBottom { get => _HasWaxupBottom; set => _HasWaxupBottom = value; }
        public bool HasModelCreatorParts { get => _HasModelCreatorParts; set => _HasModelCreatorParts = value; }
        public bool HasBiteSplints { get => _HasBiteSplints; set => _HasBiteSplints = value; }
        public bool HasBiteSplintTooth { get => _HasBiteSplintTooth; set => _HasBiteSplintTooth = value; }
        public bool HasMockupTooth { get => _HasMockupTooth; set => _HasMockupTooth = value; }
        public bool HasAnatomy { get; set; }
        public bool HasPontics { get; set; }
        public bool HasCrownsOrCopings { get; set; }
        public bool HasOverpress { get; set; }
        public bool HasVirtualGingiva { get => _HasVirtualGingiva; set => _HasVirtualGingiva = value; }
        public bool HasCutbackLibrary { get => _HasCutbackLibrary; set => _HasCutbackLibrary = value; }
        public bool HasPartialFramework { get => _HasPartialFramework; set => _HasPartialFramework = value; }
        public bool HasAttachments { get; set; }
        public bool HasTextAttachments { get; set; }
        public string TextAttachmentTexts { get; set; }
        public bool IsBridge { get; set; }
        /// <summary>
        /// Nullable, so null is kept separate from false; Clone preserves whichever is set.
        /// </summary>
        public bool? HasConstructionImplantPremillAbutments { get; set; }

        // when nested as a merged mesh implants can beed
        public bool? HasConstructionImplantGeometryWithInterface { get; set; }

        public bool? HasConstructionImplantGeometryWithoutInterface { get; set; }

        // this is now for advanced usage in that you provide keywords that any solution found in the central database has
        // we never expect for this value to be null !
        public List<string[]> HasConstructionImplantGeometryWithoutInterfaceCAMKeywords { get; set; }

        /// <summary>
        /// The setter replaces the list reference; passing null leaves ToothNumbers null, since
        /// nothing here substitutes an empty list.
        /// </summary>
        public List<int> ToothNumbers { get => _ToothNumbers; set => _ToothNumbers = value; }
        public HashSet<string> ConstructionTypes { get => _ConstructionTypes; set => _ConstructionTypes = value; }
        public HashSet<ToothPartType> ToothPartTypes { get => _ToothPartTypes; set => _ToothPartTypes = value; }



        //

        public CNCStrategyDescriptor CNCStrategyDescriptorCurrentlySelectedForCAM {
            get => _CNCStrategyDescriptorCurrentlySelectedForCAM;
            // Passing null to NotifyPropertyChanged signals that every property may have changed,
            // so bound views re-read all of them, DescriptionString included.
            set { _CNCStrategyDescriptorCurrentlySelectedForCAM = value; NotifyPropertyChanged(null); } }

        // the rest

        public int NID {
            get => _NID;
            set { _NID = value; NotifyPropertyChanged(null); }
        }
        public string NestingConstructionGUID {
            get => _NestingConstructionGUID;
            // Only this setter and the NestingMatrix setter notify under their own name, so
            // listeners filtering on a property name see just these two.
            set { _NestingConstructionGUID = value; NotifyPropertyChanged(nameof(NestingConstructionGUID)); }
        }
        public Matrix4 NestingMatrix {
            get => _NestingMatrix;
            set { _NestingMatrix = value; NotifyPropertyChanged(nameof(NestingMatrix)); }
        }
        public string Name {
            get => _Name;
            set { _Name = value; NotifyPropertyChanged(null); }
        }
        public bool IgnoreDuringCalculation {
            get => _IgnoreDuringCalculation;
            set { _IgnoreDuringCalculation = value; NotifyPropertyChanged(null); }
        }
        /// <summary>
        /// Same text as ToString, exposed as a property for binding.
        /// </summary>
        public string DescriptionString => ToString();

        public string DescriptionStringShortName {
            get
            {
                // Null or empty names become "Unknown". Example: Name "", NID 12 and
                // IgnoreDuringCalculation true give "Unknown", then "Unknown id(12)", then
                // "--Unknown id(12)".
                var nameToUse = Name; if (nameToUse == null || nameToUse == "") { nameToUse = "Unknown"; }

                // NID 0 and the -1 default are both left out of the text.
                if (NID > 0)
                {
                    nameToUse = $"{nameToUse} id({NID.ToString()})";
                }
                // Applied last, so the prefix also sits before the id text.
                if (IgnoreDuringCalculation)
                {
                    nameToUse = $"--{nameToUse}";
                }

                return nameToUse;
            }
        }
        /// <summary>
        /// Builds the display text in a fixed order: short name, CNC info in parentheses, optional
        /// attachment text, import diagnostics on new lines, then the invalid-support warning.
        /// Example: short name "Crown id(5)", CNCInfoString "workzone_34", no import type and no
        /// invalid supports give "Crown id(5) (workzone_34)".
        /// </summary>
        public override string ToString()
        {
            var result = DescriptionStringShortName;

            if (CNCInfoString != null)
            {
                if (CNCInfoString != null) { result = $"{result} ({CNCInfoString})"; }
            }

            // Attachment text is shown only when the application setting asks for it and both the
            // raw text and its translated form are non-blank.
            if (ApplicationSettings.NestingContentDocumentationIncludeAttachmentText == true)
            {
                var attachmentTextToShow = TextAttachmentTexts;
                if (string.IsNullOrWhiteSpace(attachmentTextToShow) == false)
                {
                    attachmentTextToShow = ConfigBase.Translation.StringFormat("Nesting.PreviewTextAttachmentText", attachmentTextToShow);
                    if ((string.IsNullOrWhiteSpace(attachmentTextToShow) == false))
                    {
                        result = $"{result} ({attachmentTextToShow})";
                    }
                }
            }

            // The import type gates the whole block, so the info and warning strings never appear
            // on their own while the type is empty.
            if (!string.IsNullOrEmpty(_NestingDataImportType))
            {
                string additionalText = null;
                additionalText = Environment.NewLine + ConfigBase.Translation["NestingDataImportTypeContextMenu"] + " " + _NestingDataImportType + Environment.NewLine;

                if (!string.IsNullOrEmpty(_NestingDataImportInfo))
                {
                    additionalText = additionalText + _NestingDataImportInfo + Environment.NewLine;
                }

                if (!string.IsNullOrEmpty(_NestingDataImportWarningString))
                {
                    additionalText = additionalText + ConfigBase.Translation["NestingDataImportWarningContextMenu"] + " " + Environment.NewLine + _NestingDataImportWarningString;
                }

                result += additionalText;
            }

            // Appended last, between line breaks, with the count in parentheses.
            if (InvalidSupportCount > 0)
            {
                result = result + Environment.NewLine + ConfigBase.Translation["Nesting.FoundInvalidSupportsReallyContinue"] + " (" + InvalidSupportCount.ToString() + ")" + Environment.NewLine;
            }

            return result;
        }
        /// <summary>
        /// Plain auto-property without notification; Clone copies it.
        /// </summary>
        public Vec3 Location { get; set; }

        public int InvalidSupportCount {
            get { return _InvalidSupportCount; }
            set { _InvalidSupportCount = value; NotifyPropertyChanged(null); }
        }
        public string NestingDataImportWarningString {
            get { return _NestingDataImportWarningString; }
            set { _NestingDataImportWarningString = value; NotifyPropertyChanged(null); }
        }
        public string NestingDataImportType {
            get { return _NestingDataImportType; }
            set { _NestingDataImportType = value; NotifyPropertyChanged(null); }
        }
        public string NestingDataImportInfo {
            get { return _NestingDataImportInfo; }
            set { _NestingDataImportInfo = value; NotifyPropertyChanged(null); }
        }

        /// <summary>
        /// Checks 
        ///     - if the cnc file exists
        ///     - if the material block has the same id (>number) as the cnc file
        ///     - if the constructions have all the infos that the CNCData construction has (bad code that the names are reversed)
        ///     
        /// Example: ["workzone_34.cnc", true]
        /// </summary>
        /// <param name="settings"></param>
        public static List<string> FindCNCFilesWithInfosThatContainRunCNCConstructions(List<RunCNCConstruction> settings, string MaterialBlockFileName, string MaterialBlockID,
            string MaterialDescriptor, IList<MachineDescriptor> restrictToTheseMachines)
        {
            // Returns the distinct CNC file names whose .cncInfo lists at least one of the given
            // constructions, ordered by construction and then by match. Example: A found in a.cnc
            // and b.cnc and B found in b.cnc give [a.cnc, b.cnc].
            var result = new List<string>();
            // Empty input returns an empty list, never null, whereas the lookup method returns
            // null in that case.
            if (settings == null || settings.Count == 0) { return result; }

            var lookupMapsCNCFileNameToConstructions = FindCNCFileInfosThatContainRunCNCConstructionsWithInfos(settings, MaterialBlockFileName, MaterialBlockID, MaterialDescriptor, restrictToTheseMachines);

            if (lookupMapsCNCFileNameToConstructions == null || lookupMapsCNCFileNameToConstructions.Count == 0)
            {
                return result; // empty list
            }

            foreach(var sett in settings)
            {
                List<RunCNCConstructionInCNCFileInformation> infos = null;
                // Constructions absent from the map had no GUID and matrix match and contribute
                // nothing.
                if(lookupMapsCNCFileNameToConstructions.TryGetValue(sett, out infos) && infos != null && infos.Count > 0)
                {
                    foreach(var info in infos)
                    {
                        // List.Contains keeps each file name once even when several constructions
                        // share a file.
                        if(!result.Contains(info.CNCFileName))
                        {
                            result.Add(info.CNCFileName);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Pairs a CNC file path with its parsed info and the one construction entry in it that
        /// matched. Because the match site fills a local of this struct field by field, every field
        /// must be assigned there before use, so a new field needs an assignment there too.
        /// </summary>
        public struct RunCNCConstructionInCNCFileInformation
        {
            public String CNCFileName;
            public CNCFileInformation.Information CNCInfo;
            public CNCFileInformation.Construction CNCInfoConstruction;
        }

        #region translation helpers
        /// <summary>
        /// Maps each construction that has a GUID to the .cncInfo entries whose GUID equals its
        /// NestingConstructionGUID and whose matrix passes Reconstruction.NestingMatrixEquals. Keys
        /// are the instances themselves and compare by reference, as this class overrides neither
        /// Equals nor GetHashCode, so look-ups must use the same objects. Returns null for null or
        /// empty settings and an empty map when nothing matches.
        /// </summary>
        public static Dictionary<RunCNCConstruction, List<RunCNCConstructionInCNCFileInformation>> FindCNCFileInfosThatContainRunCNCConstructionsWithInfos
            (List<RunCNCConstruction> settings, string MaterialBlockFileName, string MaterialBlockID, string MaterialDescriptor, IList<MachineDescriptor> restrictToTheseMachines)
        {
            if (settings == null || settings.Count == 0)
            {
                return null;
            }

            var cncInfos = new Dictionary<string, CNCFileInformation.Information>();

            // FindCNCFileNames receives cncInfos to fill; the loop below reads from it by file
            // name, so it relies on that call having added an entry for each name it returns.
            var cncFileNames = CNCFileInformation.Information.FindCNCFileNames(MaterialBlockFileName, MaterialBlockID, MaterialDescriptor, cncInfos, null, restrictToTheseMachines);

            var result = new Dictionary<RunCNCConstruction, List<RunCNCConstructionInCNCFileInformation>>();

            if (cncFileNames != null)
            {
                foreach (var possFile in cncFileNames)
                {
                    // Example: "workzone_34.cnc" maps to "workzone_34.cncInfo"; the dictionary
                    // read happens only when that sidecar exists on disk.
                    var cncInfo = Path.ChangeExtension(possFile, ".cncInfo");
                    if (cncInfo != null && File.Exists(cncInfo))
                    {
                        var info = cncInfos[possFile];
                        if (info != null && info.Constructions != null && info.Constructions.Count > 0)
                        {
                            cncInfos[possFile] = info;
                        }
                    }
                }

                // The matching walks every entry in cncInfos, not only those checked above, and
                // skips entries with a null info or a null construction list.
                if (cncInfos.Count > 0)
                {
                    // find per construction the one that has a matching NID and matrix
                    foreach (var sett in settings)
                    {
                        // Constructions with a null GUID are skipped, so they never appear as keys
                        // in the result.
                        if (sett.NestingConstructionGUID != null)
                        {
                            foreach (var kv in cncInfos)
                            {
                                var key = kv.Key;
                                var cncInfo = kv.Value;
                                if (cncInfo != null && cncInfo.Constructions != null)
                                {
                                    foreach (var cncInfoConstruction in cncInfo.Constructions)
                                    {
                                        // Both the GUID and the placement must match; the same
                                        // GUID at a different nesting matrix does not match.
                                        if (cncInfoConstruction.NestingConstructionGUID == sett.NestingConstructionGUID && Reconstruction.NestingMatrixEquals(cncInfoConstruction.NestingMatrix, sett.NestingMatrix))
                                        {
                                            RunCNCConstructionInCNCFileInformation item;
                                            item.CNCFileName = key;
                                            item.CNCInfo = cncInfo;
                                            item.CNCInfoConstruction = cncInfoConstruction;

                                            // A construction may match in several files or in
                                            // several entries of one file; each match adds one
                                            // item, and the list is created on the first match.
                                            List<RunCNCConstructionInCNCFileInformation> list = null;
                                            if (!result.TryGetValue(sett, out list))
                                            {
                                                list = new List<RunCNCConstructionInCNCFileInformation>();
                                                result[sett] = list;
                                            }
                                            list.Add(item);
                                        } // nid and matrix is the same
                                    } // all constructions in cnc file
                                } // cnc info file != null
                            } // all cnc files in folder
                        } // nesting construction guid != null
                    } // all constructions
                } // cnc file haa at least one info file
            }
            return result;
        }
        #endregion

        /// <summary>
        /// Sets IgnoreDuringCalculation false for all constructions in <paramref name="settings"/> and sets IgnoreDuringCalculation true
        ///     - if the cnc file exists
        ///     - if the material block has the same id (>number) as the cnc file
        ///     - if the constructions have all the infos that the CNCData construction has (bad code that the names are reversed)
        ///     
        /// Example: ["workzone_34.cnc", true]
        /// </summary>
        /// <param name="settings"></param>
        public static void SetIgnoreDuringCalculationByCNCFilesFromDisc(List<RunCNCConstruction> settings, string MaterialBlockFileName, string MaterialBlockID,
            string MaterialDescriptor, bool setCNCInfoStringToCNCFileName, IList<MachineDescriptor> restrictToTheseMachines)
        {
            // Null or empty input returns before any flag is touched.
            if (settings == null || settings.Count == 0) { return; }

            // Every construction is first reset to not ignored, with CNCInfoString cleared when
            // requested, so constructions with no CNC file on disk end in that state; each setter
            // call raises PropertyChanged.
            foreach (var sett in settings)
            {
                sett.IgnoreDuringCalculation = false;

                if (setCNCInfoStringToCNCFileName)
                {
                    sett.CNCInfoString = null;
                }
            }

            var lookupMapsCNCFileNameToConstructions = FindCNCFileInfosThatContainRunCNCConstructionsWithInfos(settings, MaterialBlockFileName, MaterialBlockID, MaterialDescriptor, restrictToTheseMachines);
            // With no matches, the reset above is the whole effect.
            if (lookupMapsCNCFileNameToConstructions == null || lookupMapsCNCFileNameToConstructions.Count == 0)
            {
                return;
            }

            foreach (var sett in settings)
            {
                List<RunCNCConstructionInCNCFileInformation> infos = null;
                if (lookupMapsCNCFileNameToConstructions.TryGetValue(sett, out infos) && infos != null && infos.Count > 0)
                {
                    if (setCNCInfoStringToCNCFileName)
                    {
                        // Uses the first match only. Example: "workzone_34.cnc" becomes
                        // "workzone_34"; the outer GetFileName leaves a name without a directory
                        // unchanged.
                        sett.CNCInfoString = Path.GetFileName(Path.GetFileNameWithoutExtension(infos[0].CNCFileName));
                    }
                    // Marks a construction already present in a CNC file on disk.
                    sett.IgnoreDuringCalculation = true;
                }
            }
        }


        /// <summary>
        /// Removes from a viewer object's mesh every triangle whose owner NID is not kept. The kept
        /// set starts with the non-negative NIDs in cons, minus ignored ones when
        /// alsoRemovePartsInListThatHaveIgnoreDuringCalculationFlag is true, then grows with linked
        /// stabilizers and supports and the material block. Returns true only when vertices were
        /// removed.
        /// </summary>
        public static bool RemoveConstructionsFromRawFileThatAreNotInList(ViewerObject vo, List<RunCNCConstruction> cons, bool alsoRemovePartsInListThatHaveIgnoreDuringCalculationFlag)
        {
            if(vo == null || cons == null || cons.Count == 0) { return false; }

            // Used as a set: only ContainsKey is read later, so the null values added for linked
            // parts count as kept just like list entries.
            var searchTable = new Dictionary<int, RunCNCConstruction>();
            foreach(var c in cons)
            {
                // Negative NIDs are left out and so never match a triangle's feature id.
                if(c.NID >= 0)
                {
                    if (alsoRemovePartsInListThatHaveIgnoreDuringCalculationFlag == false || c.IgnoreDuringCalculation == false) // > only if it should not be ignored
                    {
                        searchTable[c.NID] = c;
                    }
                }
            }

            // If every construction was filtered out, the method returns without changing the
            // mesh.
            if (searchTable.Count == 0) { return false; }

            // Part metadata parsed from the viewer object; each part id maps to key/value info
            // with entries such as NID, TypeString and the link ids read below.
            var infaInfos = Reconstruction.ParseProjectInfosFromFile(vo);
            if (infaInfos == null || infaInfos.PartIDs.Count == 0) { return false; }

            int matNID = -1;

            foreach (var infoID in infaInfos.PartIDs)
            {
                var info = infaInfos[infoID];

                // find parts with list NID
                int NID = -1;
                if (info.TryGetValue("NID", ref NID) && NID >= 0)
                {
                    // The checks inside do not depend on the key, so repeating them for each key
                    // gives the same outcome as running them once.
                    foreach (var key in info.Keys)
                    {
                        var val = info[key]; // just for < for debugging >
                        string PartType = null;
                        if (info.TryGetValue("TypeString", ref PartType) && PartType != null)
                        {
                            // A stabilizer is kept when the construction named by its
                            // Stabilizer_NID_Reco is kept.
                            if (PartType == "NestingStabilizer")
                            {
                                int stabilizerNIDreco = -1;
                                if (info.TryGetValue("Stabilizer_NID_Reco", ref stabilizerNIDreco) && stabilizerNIDreco >= 0 && searchTable.ContainsKey(stabilizerNIDreco) == true)
                                {
                                    searchTable[NID] = null; // delete id as well
                                }
                            }
                            else if(PartType.StartsWith("NestingSupport"))
                            {
                                // A support is kept when either end, Support_NID_From or
                                // Support_NID_To, is kept; the second lookup reuses the same
                                // variable.
                                int supportNIDfrom = -1;
                                if(info.TryGetValue("Support_NID_From", ref supportNIDfrom) && supportNIDfrom >= 0 && searchTable.ContainsKey(supportNIDfrom) == true)
                                {
                                    searchTable[NID] = null; //delete id as well
                                }

                                if (info.TryGetValue("Support_NID_To", ref supportNIDfrom) && supportNIDfrom >= 0 && searchTable.ContainsKey(supportNIDfrom) == true)
                                {
                                    searchTable[NID] = null; //delete id as well
                                }
                            }
                            else if(PartType.Contains("MaterialBlock"))
                            {
                                // Any part whose type contains MaterialBlock is remembered; if
                                // several exist, the last one parsed wins.
                                matNID = NID;
                            }
                        }
                    }
                }
            }

            // Second pass: clears the stored sub-object meshes of parts that will not be kept; the
            // material block is excluded here by its NID.
            foreach (var infoID in infaInfos.PartIDs)
            {
                var info = infaInfos[infoID];
                // find parts with list NID
                int NID = -1;
                if (info.TryGetValue("NID", ref NID) && NID >= 0 && NID != matNID && searchTable.ContainsKey(NID) == false)
                {
                    foreach (var key in info.Keys)
                    {
                        // remove part subobject data too > however, it will be recreated
                        var meshKey = $"SubObject_{key}_{infoID}";
                        vo.ClearMeshData(meshKey);
                    }
                }
            }
            var removedItemCount = 0;

            // never ever ever remove the construction for the material block >> for mft filters its even stupid to remove an empty construction but essentiel to keep foer the rest
            if (matNID >= 0)
            {
                // Added after the clearing pass and before the triangle pass, so the block's
                // triangles are never removed.
                searchTable[matNID] = null;
            }

            //---- removing parts that have been stored for the reconstructions that are removed (removing the meshes)

            vo.SetFeatureLabels(FeatureLabel.label_0, FeatureLabel.Realtime_DoNotProcess); // equals 0x02000000

            // Counts the triangles whose owner NID, taken from the upper 16 bits of the feature
            // value, is in the kept set.
            int countOfTrianglesToRemain = 0;

            for (int i = 0; i < vo.TriangleCount; i++)
            {
                var t = vo.GetTriangleAt(i);
                // Example: feature 0x00070003 shifted right by 16 and masked gives 7, which is
                // then looked up in the kept set.
                var triFeature = (t.Feature >> 16) & 0x0000ffff; // !!!!!!! was HIWORD
                if (searchTable.ContainsKey(triFeature))
                {
                    for (int iv = 0; iv < 3; iv++)
                    {
                        var v = (Vertex)t.GetVertex(iv);
                        // All three vertices of a kept triangle get the flag, so a vertex shared
                        // with a dropped triangle is flagged as well.
                        v.ActivateFeatureLabel(FeatureLabel.Realtime_DoNotProcess);
                    }

                    countOfTrianglesToRemain++;
                }
            }

            // RemoveVertices runs only when at least one triangle lies outside the kept set.
            if (countOfTrianglesToRemain < vo.TriangleCount)
            {
                removedItemCount = vo.RemoveVertices(FeatureLabel.label_0, FeatureLabel.Realtime_DoNotProcess, FeatureLabel.label_0);
                if (removedItemCount > 0)
                {
                    // Vertices left without triangles are cleared only when something was actually
                    // removed.
                    vo.RemoveSolitaryVertices();
                }
            }

            return removedItemCount > 0;
        }
    }
}
