/*
 * Records what a CNC output file was made from and writes it as an XML sidecar file next to that
 * output. It holds the machine, collet, material blank, blank holder, tools, problems,
 * constructions and per-tooth parts. An instance is filled from a machine descriptor, then from a
 * viewer object or reconstructions. SaveToFile writes it with one of two XML root names, plus PNG
 * material images. Load reads it back through a process-wide cache keyed by the lower-cased path,
 * and SaveToFile and InvalidateCNCFileInformationCache keep that cache current. Static helpers
 * locate the CNC files in a folder that belong to one material block, match reconstructions of a
 * nesting against a saved file, and turn stored problems or implant deviations into translated
 * text.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using EnumerableExtensions;
using ExoNetBinarySerialization;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Serialization;

namespace DentalNesting.CNCFileInformation
{
    /// <summary>
    /// Serialized with the root element "CNCInformation" by the standard serializer. The static
    /// constructor builds a second serializer for the same fields with the root "fmNcInfo", and
    /// Load and SaveToFile choose between the two.
    /// </summary>
    [System.SerializableAttribute()]
    [welnodor.GenerateXmlSerializerInclude]
    [System.Xml.Serialization.XmlRootAttribute("CNCInformation", Namespace = "", IsNullable = false)]
    public class Information
    {
        /// <summary>
        /// Nullable so the element can be left out. WaterCoolingSpecified is false while this is
        /// null, so no element is written.
        /// </summary>
        public bool? WaterCooling;
        public string MachineArticleNumber;
        public string MachineOEMID;
        [System.Xml.Serialization.XmlElementAttribute("machine")]
        public Machine Machine;
        public int? MachineTypeId;
        public int? ColletTypeIndex;
        public string ColletTypeKeyword;
        public string GUIDMaterial;
        public string GUID;
        [System.Xml.Serialization.XmlArrayAttribute("problems")]
        [System.Xml.Serialization.XmlArrayItemAttribute("problem")]
        public List<Problem> Problems;
        public string LogMessages;

        /// <summary>
        /// XmlSerializer checks a bool member named after a field plus "Specified" before writing
        /// that field. These get-only properties work that value out from the field itself, so
        /// callers never have to keep a flag in step.
        /// </summary>
        [XmlIgnore]
        public bool WaterCoolingSpecified
        {
            get { return WaterCooling.HasValue; }
        }

        [XmlIgnore]
        public bool GUIDMaterialSpecified
        {
            get { return GUIDMaterial != null; }
        }

        [XmlIgnore]
        public bool GUIDSpecified
        {
            get { return GUID != null; }
        }

        /// <summary>
        /// These initializers run every time an instance is built, including when XmlSerializer
        /// builds one to deserialize into. Values found in a loaded file then overwrite them.
        /// DentalCAD_SaveTime is the local time as a twelve-digit year-month-day-hour-minute string
        /// in the invariant culture.
        /// </summary>
        public string DentalCAD_StaticInfo = DentalConfig.ErrorReporting.GetMetaData("ErrorReportingStaticInfo");
        public string DentalCAD_ProductName = DentalConfig.ErrorReporting.GetMetaData("ProductName");
        public string DentalCAD_EngineBuildString = DentalConfig.ErrorReporting.GetMetaData("EngineBuildString");
        public string DentalCAD_SaveTime = DateTime.Now.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture);
        /// <summary>
        /// The machine names default to empty strings rather than null, so an instance built
        /// without a descriptor still writes these elements, empty.
        /// </summary>
        public string MachineNameInterop = "";
        public string MachineNameGeneric = "";
        public string MachineNameDescriptorLong = "";
        [System.Xml.Serialization.XmlElementAttribute("statistic")]
        public Statistic Statistic = new Statistic();
        [System.Xml.Serialization.XmlArrayAttribute("tools")]
        [System.Xml.Serialization.XmlArrayItemAttribute("tool")]
        public List<Tool> Tools = new List<Tool>();
        [System.Xml.Serialization.XmlArrayAttribute("deviations")]
        [System.Xml.Serialization.XmlArrayItemAttribute("deviation")]
        public List<Deviation> Deviations = new List<Deviation>();
        [System.Xml.Serialization.XmlElementAttribute("blank")]
        public Blank Blank = new Blank();
        [System.Xml.Serialization.XmlElementAttribute("blankholder")]
        public BlankHolder BlankHolder = new BlankHolder();
        /// <summary>
        /// No array attribute here, so the list is written under its field name.
        /// PreformBlanksSpecified leaves it out when it is empty. CreateReconstructionPartList adds
        /// entries to this list and numbers them by their position.
        /// </summary>
        public List<PreformBlank> PreformBlanks = new List<PreformBlank>();
        [System.Xml.Serialization.XmlElementAttribute("process")]
        public Process Process = new Process();
        [System.Xml.Serialization.XmlArrayAttribute("parts")]
        [System.Xml.Serialization.XmlArrayItemAttribute("part")]
        public List<Part> Parts = new List<Part>();
        [System.Xml.Serialization.XmlArrayAttribute("Constructions")]
        [System.Xml.Serialization.XmlArrayItemAttribute("Construction")]
        public List<Construction> Constructions = new List<Construction>();
        [System.Xml.Serialization.XmlElementAttribute("file")]
        public File File = new File();

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor. It also runs the field
        /// initializers above.
        /// </summary>
        public Information()
        {
        }

        /// <summary>
        /// Copies the machine identity from the descriptor. A null descriptor leaves every machine
        /// field at its default.
        /// </summary>
        public Information(MachineDescriptor mdesc)
            : this()
        {
            if (mdesc != null)
            {
                this.MachineNameInterop = mdesc.MachineNameInterop;
                this.MachineNameGeneric = mdesc.MachineNameGeneric;
                this.MachineNameDescriptorLong = mdesc.LongDescriptorName;
                this.MachineArticleNumber = mdesc.MachineArticleNumber;
                this.MachineOEMID = mdesc.OEMID;
                this.MachineTypeId = mdesc.MachineTypeId;
                // The Machine element is built only when the type id is known. It repeats the type
                // id and the interop name.
                if (mdesc.MachineTypeId.HasValue)
                {
                    Machine = new Machine();
                    Machine.type = mdesc.MachineTypeId.Value;
                    Machine.nameInterop = mdesc.MachineNameInterop;
                }
                // A null ColletTypes makes the lifted comparison false, just as an empty list
                // does. In both cases ColletTypeIndex and ColletTypeKeyword stay null.
                if (mdesc.ColletTypes?.Count > 0)
                {
                    this.ColletTypeIndex = mdesc.ColletTypeSelectedIndex;
                    if (this.ColletTypeIndex.HasValue)
                    {
                        // The keyword is read from the collet entry at the selected index. With no
                        // selected index the keyword stays null.
                        this.ColletTypeKeyword = mdesc.ColletTypes[this.ColletTypeIndex.Value].Keyword;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one line per tool, in list order, as the id, " : ", the name, a space and an
        /// optional "(diameter mm)". It returns null rather than an empty string when there are no
        /// tools. For example, id -1 with a NaN diameter and the name X gives "?? : X " and a
        /// newline; the trailing space is left by the empty diameter part.
        /// </summary>
        public string ToolsTextBoxString
        {
            get
            {
                if (Tools == null || Tools.Count == 0)
                    return null;
                string str = "";
                foreach (var tool in Tools)
                {
                    string floatToToolString = "??";
                    if (tool.id >= 0)
                    {
                        floatToToolString = tool.id.ToString() ?? "";
                    }
                    // A NaN, zero or negative diameter gives an empty diameter text. It is then
                    // left out, brackets and unit included.
                    string diaString = double.IsNaN(tool.diameter) || tool.diameter <= 0 ? "" : UserInputFloat.ToString(tool.diameter, 1, false);
                    if (diaString != "")
                    {
                        diaString = "(" + diaString + "mm)";
                    }
                    str = str + floatToToolString + " : " + tool.name + " " + diaString + System.Environment.NewLine;
                }
                return str;
            }
        }

        [XmlIgnore]
        public bool PreformBlanksSpecified
        {
            get { return PreformBlanks != null && PreformBlanks.Count > 0; }
        }



        /// <summary>
        /// A null viewer object leaves the instance unchanged. Otherwise a temporary MaterialBlock
        /// built from the viewer object fills Blank, the material GUID and BlankHolder. After that,
        /// one Construction is appended for each run record not flagged IgnoreDuringCalculation.
        /// Existing constructions are kept, not cleared.
        /// </summary>
        public void SetFromRawViewerObject(ViewerObject vo, List<RunCNCConstruction> runCNCs, MachineDescriptor currentMachineDescriptor, string defaultStrategyName, int CalculationID)
        {
            if (vo == null)
                return;

            //
            // Fill the basic Blank/BlankHolder information
            //

            using (MaterialBlock mb = new MaterialBlock(MaterialBlockLibraryEntry.tempNesting, vo, false, false, true, null))
            {
                // SetBlank and SetBlankHolder read from the block inside the using scope, before
                // the block is disposed.
                this.Blank.SetBlank(mb);
                this.GUIDMaterial = mb.MaterialBlockMaterialGuid;
                this.BlankHolder.SetBlankHolder(mb);
            }

            //
            // Fill the construction specific information
            //

            if (runCNCs != null)
            {
                // A null run list still fills the blank data but adds no constructions.
                foreach (RunCNCConstruction runcnc in runCNCs)
                {
                    if (!runcnc.IgnoreDuringCalculation)
                    {
                        Construction infoCon = new Construction();
                        infoCon.SetByConstruction(runcnc, currentMachineDescriptor, defaultStrategyName, CalculationID);
                        this.Constructions.Add(infoCon);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one Construction from a reconstruction and its run record and appends it to
        /// Constructions, creating the list if it is null. When alsoReconstructionParts is set, it
        /// also appends the parts of that reconstruction. Returns the new construction so the
        /// caller can use its identifiers.
        /// </summary>
        public Construction AddConstruction(Reconstruction rec, RunCNCConstruction RunCNCConstruction, MachineDescriptor currentMachineDescriptor, string defaultStrategyName, int NID, int CalculationID, bool alsoReconstructionParts)
        {
            Construction infoCon = new Construction();

            infoCon.SetByConstruction(rec, RunCNCConstruction, currentMachineDescriptor, defaultStrategyName, NID, CalculationID);
            if (this.Constructions == null)
            {
                this.Constructions = new List<Construction>();
            }
            this.Constructions.Add(infoCon);

            // This must come after SetByConstruction. The parts copy the construction's
            // NestingConstructionGUID and MaterialLibraryBlockFile_NID, which that call sets.
            if (alsoReconstructionParts)
            {
                AddReconstructionPartsOnly(infoCon, rec, CalculationID);

            }

            return infoCon;
        }

        /// <summary>
        /// Builds the part list for one reconstruction, tagged with the construction's GUID and
        /// block NID, and appends it to Parts. this.PreformBlanks is passed in so preform entries
        /// build up across calls. Returns the list, which is null when no part qualified.
        /// </summary>
        public List<Part> AddReconstructionPartsOnly(Construction infoCon, Reconstruction rec, int CalculationID)
        {
            List<Part> listOfParts = CreateReconstructionPartList(rec,
                infoCon.NestingConstructionGUID,
                infoCon.MaterialLibraryBlockFile_NID,
                CalculationID,
                this.PreformBlanks);

            if (listOfParts != null && listOfParts.Count > 0)
            {
                if (this.Parts == null)
                {
                    this.Parts = new List<Part>();
                }
                this.Parts.AddRange(listOfParts);
            }

            return listOfParts;
        }

        /// <summary>
        /// Turns each reconstruction part into a Part record. A part is kept only if it passes the
        /// type filter and its file name plus indication has not been seen before. Parts with no
        /// save file name get only tooth numbers, ids and type strings. Parts with a file name also
        /// get file, colour, preform, practice, patient, technician, name and type data. Returns
        /// null when no part is kept.
        /// </summary>
        public static List<Part> CreateReconstructionPartList(Reconstruction rec, String NestingConstructionGUID, int MaterialLibraryBlockFile_NID, int CalculationID, List<PreformBlank> PreformBlanks)
        {
            List<Part> list = null;

            // A reconstruction with no parts gets a placeholder part with no file name added to
            // its own list. That changes rec itself, so later callers also see that part, and the
            // caller still gets one record.
            if (rec.PartsInGlobalCS.Count == 0)
            {
                rec.PartsInGlobalCS.Add(new Reconstruction.Part() { saveFileName = null });
            }

            List<String> saveFileNames = new List<string>();

            // True as soon as any part has a reconstruction type or a type string. For example, if
            // every part has type None and an empty string, this is false and every part passes
            // the check below even though its type text is empty.
            bool recoTypeStringHasToBeUsed = rec.PartsInGlobalCS.Exists(p => p.recoType != (int)ReconstructionType.None || !String.IsNullOrEmpty(p.recoTypeString));

            foreach (Reconstruction.Part part in rec.PartsInGlobalCS)
            {
                Part p = new Part();
                // A set reconstruction type is translated from its enum name. Otherwise the part's
                // raw type string is used as it is.
                string reconstructiontypeTranslatedString = part.recoType != (int)ReconstructionType.None ? ConfigBase.Translation[((DentalData.ReconstructionType)part.recoType).ToString()] : part.recoTypeString;
                if (!String.IsNullOrEmpty(reconstructiontypeTranslatedString) || !recoTypeStringHasToBeUsed)
                {

                    // The tooth number array is preferred. A single ToothNumber is used only when
                    // it is positive. Otherwise ToothNumbers keeps its default.
                    if (part.ToothNumbers != null && part.ToothNumbers.Length > 0)
                    {
                        p.ToothNumbers = part.ToothNumbers.ToList<int>();
                    }
                    else if (part.ToothNumber > 0)
                    {
                        p.ToothNumbers = new List<int>() { part.ToothNumber };
                    }
                    // Stored one higher than the calculation id, so calculation 0 gives 1.
                    p.RecoIDInCalculation = CalculationID + 1;
                    p.NestingConstructionGUID = NestingConstructionGUID;
                    p.MaterialLibraryBlockFile_NID = MaterialLibraryBlockFile_NID;

                    string saveFileName = part.saveFileName;
                    // Parts without a file name share a marker prefix in the key below. For
                    // example, two such parts with the indication "Crown" both give
                    // ">NoSaveFileName<?Crown", so the second one is skipped.
                    string saveFileName2 = (string.IsNullOrEmpty(saveFileName) ? ">NoSaveFileName<?" : saveFileName) ?? "";


                    // A merged display name stored in the mesh data for this sub-object takes
                    // priority over the translated type for Indication.
                    string partDisplayName = rec.GetMeshData_String("SubObject_MergedPartDisplayName_" + part.SubObjectID.ToString());
                    p.Indication = !String.IsNullOrEmpty(partDisplayName) ? partDisplayName : reconstructiontypeTranslatedString;

                    p.reconstructiontype = reconstructiontypeTranslatedString;


                    saveFileName2 = saveFileName2 + p.Indication;

                    if (!saveFileNames.Contains(saveFileName2))
                    {

                        saveFileNames.Add(saveFileName2);
                        // Everything from here to the element type is filled only for parts with a
                        // file name. Parts without one are still added to the list below with
                        // their basic fields.
                        if (saveFileName != null && saveFileName != "")
                        {
                            String directoryName = null;
                            // Splits the path into folder and name. If splitting throws,
                            // saveFileName keeps the full path and directoryName stays null, so
                            // filefolder is not set.
                            try
                            {
                                directoryName = Path.GetDirectoryName(saveFileName);
                                saveFileName = Path.GetFileName(saveFileName);
                            }
                            catch (Exception ex)
                            {
                            }
                            p.filename = saveFileName;
                            if (directoryName != null && directoryName != "")
                            {
                                p.filefolder = directoryName;
                            }

                            try
                            {
                                // The timestamp is the UTC last-write time formatted
                                // yyyy-MM-dd_HH-mm-ss. If the file is not found or the call
                                // throws, filenameTimeStamp is left unset.
                                if (System.IO.File.Exists(saveFileName))
                                {
                                    p.filenameTimeStamp = String.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd_HH-mm-ss}", System.IO.File.GetLastWriteTimeUtc(saveFileName));
                                }
                            }
                            catch
                            {
                            }

                            // Each colour field fills in the other when it is empty. When both are
                            // empty, both stay empty.
                            p.ToothColor = rec.ToothColor;
                            p.ToothColorSelection = rec.ToothColorSelection;
                            if (String.IsNullOrEmpty(p.ToothColor))
                            {
                                p.ToothColor = p.ToothColorSelection;
                            }
                            else
                            if (String.IsNullOrEmpty(p.ToothColorSelection))
                            {
                                p.ToothColorSelection = p.ToothColor;
                            }



                            //
                            //  preform blanks
                            //

                            string ProstheticToothSetUniqueIdentifier = rec.GetMeshData_String("SubObject_ProstheticToothSetUniqueIdentifier_0");
                            // The tooth-set identifier and name are always read from sub-object 0,
                            // whatever this part's SubObjectID is. The name comes from the mesh
                            // data first and from a library lookup by identifier second.
                            if (!String.IsNullOrEmpty(ProstheticToothSetUniqueIdentifier))
                            {
                                string ProstheticToothSetNameForDisplay = rec.GetMeshData_String("SubObject_ProstheticToothSetNameForDisplay_0"); ;
                                if (string.IsNullOrEmpty(ProstheticToothSetNameForDisplay))
                                {
                                    var pts = ProstheticToothSet.GetToothSetByIdentifier(ProstheticToothSetUniqueIdentifier, null);
                                    if (pts != null)
                                        ProstheticToothSetNameForDisplay = pts.ProstheticToothSetNameForDisplay;
                                }

                                // Preform entries are matched by display name. A new entry is
                                // numbered with the current list count, so numbers run 0, 1, 2 in
                                // order of first appearance. It takes its colour from the part
                                // that first created it.
                                if (!string.IsNullOrEmpty(ProstheticToothSetNameForDisplay))
                                {
                                    var pbk = PreformBlanks.FirstOrDefault(p => p.PreformBlankDisplayName == ProstheticToothSetNameForDisplay);
                                    if (pbk == null)
                                    {
                                        pbk = new PreformBlank();
                                        pbk.PreformBlankDisplayName = ProstheticToothSetNameForDisplay;
                                        pbk.PreformBlankType = "ProstheticToothSet";
                                        pbk.PreformBlankNumber = PreformBlanks.Count;
                                        pbk.PreformBlankColor = p.ToothColorSelection;
                                        PreformBlanks.Add(pbk);
                                    }
                                    p.PreformBlankNumber = pbk.PreformBlankNumber;
                                }
                            }

                            // These personal fields are read per sub-object using the same key
                            // pattern with the SubObjectID appended. A missing key may leave a
                            // field null.
                            p.PracticeName = rec.GetMeshData_String("SubObject_PracticeName_" + part.SubObjectID.ToString());
                            p.PracticeId = rec.GetMeshData_String("SubObject_PracticeId_" + part.SubObjectID.ToString()); ;
                            p.PatientId = rec.GetMeshData_String("SubObject_PatientId_" + part.SubObjectID.ToString());
                            p.PatientName = rec.GetMeshData_String("SubObject_PatientName_" + part.SubObjectID.ToString());
                            p.PatientNameFirst = rec.GetMeshData_String("SubObject_PatientNameFirst_" + part.SubObjectID.ToString());

                            // Combines surname and first name as "Last, First". The first name is
                            // left off when it equals the surname. A null surname with a first
                            // name gives ", First".
                            p.Patient = p.PatientName == null ? "" : p.PatientName;
                            if (p.PatientNameFirst != null && p.PatientNameFirst != "" && p.PatientNameFirst != p.Patient)
                            {
                                p.Patient = p.Patient + ", " + p.PatientNameFirst;
                            }

                            p.TechnicianId = rec.GetMeshData_String("SubObject_TechnicianId_" + part.SubObjectID.ToString()); ;
                            p.TechnicianName = rec.GetMeshData_String("SubObject_TechnicianName_" + part.SubObjectID.ToString());
                            p.TechnicianNameFirst = rec.GetMeshData_String("SubObject_TechnicianNameFirst_" + part.SubObjectID.ToString());

                            // Technician is combined the same way as Patient, from the technician
                            // surname and first name.
                            p.Technician = p.TechnicianName == null ? "" : p.TechnicianName;
                            if (p.TechnicianNameFirst != null && p.TechnicianNameFirst != "" && p.TechnicianNameFirst != p.Technician)
                            {
                                p.Technician = p.Technician + ", " + p.TechnicianNameFirst;
                            }


                            //
                            //  part name
                            //
                            if (partDisplayName == null || partDisplayName == "")
                            {
                                // When no merged display name exists, the part is named after its
                                // file name, which by now has no folder. With no file name it
                                // falls back to the reconstruction part's own name.
                                if (String.IsNullOrEmpty(saveFileName))
                                {
                                    partDisplayName = part.name;
                                }
                                else
                                {
                                    partDisplayName = saveFileName;
                                }
                            }
                            // p.name always follows this fallback, while p.Indication uses the
                            // merged display name or the type text.
                            p.name = partDisplayName;

                            //
                            //  part->constructiontype
                            //

                            int mergedPartTypeInt = rec.GetMeshData_Int("SubObject_MergedPartType_" + part.SubObjectID.ToString()) ?? 0;
                            // Zero means no merged part type is stored. Otherwise the value is
                            // cast to ToothPartType and its translation becomes constructiontype.
                            // Any exception here is swallowed and constructiontype stays unset.
                            if (mergedPartTypeInt != 0)
                            {
                                try
                                {
                                    ToothPartType mergedPartType = (ToothPartType)mergedPartTypeInt;

                                    string mergedPartTypeString = ConfigBase.Translation[mergedPartType.ToString()];

                                    if (!String.IsNullOrEmpty(mergedPartTypeString))
                                    {
                                        p.constructiontype = mergedPartTypeString;
                                    }
                                }
                                catch (System.Exception)
                                {
                                }
                            }


                            //
                            //  part->elementtype
                            //

                            // find all parts with the same filename

                            List<Reconstruction.Part> otherSameFilesParts = new List<Reconstruction.Part>();

                            // Collects every reconstruction part whose save file name equals this
                            // one, including the part itself. Two null names also count as equal.
                            foreach (Reconstruction.Part listPart in rec.PartsInGlobalCS)
                            {
                                if (part.saveFileName == listPart.saveFileName)
                                {
                                    otherSameFilesParts.Add(listPart);
                                }
                            }

                            // Calculate the combined element type for construction information
                            List<string> elementTypes = new List<string>();
                            String combinedElementTypesString = "";
                            // Skips parts with tooth number 0. It keeps merged crown-border
                            // surfaces, and otherwise only parts that are neither bottom-mill nor
                            // crown-border parts. Each distinct converted type is added once, in
                            // order, separated by spaces; for example, the types A, A, B give "A
                            // B".
                            foreach (Reconstruction.Part elementtypeCandidate in otherSameFilesParts)
                            {
                                if (elementtypeCandidate.ToothNumber != 0)
                                {
                                    if (elementtypeCandidate.surfaceType == SurfaceType.CrownBorderMerged
                                        || (!elementtypeCandidate.IsBottomMillPart && !elementtypeCandidate.IsCrownBorderPart))
                                    {
                                        string elementtyp = ConvertSurfaceTypeToElementTypeString(elementtypeCandidate.recoTypeString, elementtypeCandidate.surfaceType);
                                        if (!elementTypes.Contains(elementtyp))
                                        {
                                            elementTypes.Add(elementtyp);
                                            if (combinedElementTypesString.Length > 0)
                                            {
                                                combinedElementTypesString += " ";
                                            }
                                            combinedElementTypesString += elementtyp;
                                        }
                                    }
                                }
                            }

                            if (combinedElementTypesString != null && combinedElementTypesString != "")
                            {
                                p.elementtype = combinedElementTypesString;
                            }
                        }

                        // The result list is created only when the first part is kept, so callers
                        // must handle a null return.
                        if (list == null)
                        {
                            list = new List<Part>();
                        }
                        list.Add(p);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the surface type's enum name unchanged unless conversion is on. When it is on,
        /// an inlay-family surface whose reconstruction type string mentions a veneer or an overlay
        /// crown has "INLAY" replaced in its upper-case name. For example, Inlay with "Veneer" in
        /// the type string gives "VENEER". Unconverted names keep their original casing, while
        /// converted ones are upper case.
        /// </summary>
        public static string ConvertSurfaceTypeToElementTypeString(string recoTypeString, SurfaceType surfaceType, bool? forceOverrideApplicationSettingToForceConvert = null)
        {
            var elementtype = surfaceType.ToString();
            // Lifted operators: a null override gives null, so the application setting decides. An
            // override of true goes on to convert, and false returns the plain name.
            if (!forceOverrideApplicationSettingToForceConvert ?? !DentalData.Config.ApplicationSettings.NestingCNCInformationElementTypeInlayToVeneer)
            {
                return elementtype;
            }

            // these surfacetypes are linked with inlay into the configuration

            if (!(surfaceType == SurfaceType.Inlay
                  || surfaceType == SurfaceType.MOD3D
                  || surfaceType == SurfaceType.InlayOnlay))
            {
                return elementtype;
            }

            if (string.IsNullOrWhiteSpace(recoTypeString))
            {
                return elementtype;
            }

            // Matched in lower case. "veneer" is checked first, so a string containing both words
            // gives VENEER.
            string rc = recoTypeString.ToLowerInvariant();
            String replacementSurfaceType = null;
            if (rc.Contains("veneer"))
            {
                replacementSurfaceType = "VENEER";
            }
            else if (rc.Contains("overlaycrown"))
            {
                replacementSurfaceType = "OVERLAYCROWN";
            }

            if (replacementSurfaceType == null)
            {
                return elementtype;
            }

            Trace.Assert(elementtype.ToUpperInvariant().Contains("INLAY"));
            return elementtype.ToUpperInvariant().Replace("INLAY", replacementSurfaceType);
        }
        /// <summary>
        /// Merges several Part records into the first one, which is changed in place and returned.
        /// Each field that is null or whitespace on the first record takes the value of the
        /// earliest later record that has one. A null or empty list gives null, and a single record
        /// is returned as it is.
        /// </summary>
        public static Part CreateReconstructionPartConsolidated(Reconstruction rec, List<Part> list)
        {
            if (list == null || list.Count == 0)
            {
                return null;
            }
            if (list.Count == 1)
            {
                return list[0];
            }

            Part info0 = list[0];
            foreach (Part part in list)
            {
                if (!String.IsNullOrWhiteSpace(part.constructiontype) && String.IsNullOrWhiteSpace(info0.constructiontype))
                {
                    info0.constructiontype = part.constructiontype;
                }

                if (!String.IsNullOrWhiteSpace(part.elementtype) && String.IsNullOrWhiteSpace(info0.elementtype))
                {
                    info0.elementtype = part.elementtype;
                }

                if (!String.IsNullOrWhiteSpace(part.filefolder) && String.IsNullOrWhiteSpace(info0.filefolder))
                {
                    info0.filefolder = part.filefolder;
                }

                if (!String.IsNullOrWhiteSpace(part.filename) && String.IsNullOrWhiteSpace(info0.filename))
                {
                    info0.filename = part.filename;
                    // The timestamp is copied together with the file name, even when empty, so the
                    // pair always describes the same file.
                    info0.filenameTimeStamp = part.filenameTimeStamp;
                }

                if (!String.IsNullOrWhiteSpace(part.Indication) && String.IsNullOrWhiteSpace(info0.Indication))
                {
                    info0.Indication = part.Indication;
                }

                if (!String.IsNullOrWhiteSpace(part.name) && String.IsNullOrWhiteSpace(info0.name))
                {
                    info0.name = part.name;
                }

                if (!String.IsNullOrWhiteSpace(part.PatientNameFirst) && String.IsNullOrWhiteSpace(info0.PatientNameFirst))
                {
                    info0.PatientNameFirst = part.PatientNameFirst;
                }

                if (!String.IsNullOrWhiteSpace(part.PatientName) && String.IsNullOrWhiteSpace(info0.PatientName))
                {
                    info0.PatientName = part.PatientName;
                }

                if (!String.IsNullOrWhiteSpace(part.PatientId) && String.IsNullOrWhiteSpace(info0.PatientId))
                {
                    info0.PatientId = part.PatientId;
                }

                if (!String.IsNullOrWhiteSpace(part.Patient) && String.IsNullOrWhiteSpace(info0.Patient))
                {
                    info0.Patient = part.Patient;
                }

                if (!String.IsNullOrWhiteSpace(part.PracticeId) && String.IsNullOrWhiteSpace(info0.PracticeId))
                {
                    info0.PracticeId = part.PracticeId;
                }

                if (!String.IsNullOrWhiteSpace(part.PracticeName) && String.IsNullOrWhiteSpace(info0.PracticeName))
                {
                    info0.PracticeName = part.PracticeName;
                }

                if (!String.IsNullOrWhiteSpace(part.Technician) && String.IsNullOrWhiteSpace(info0.Technician))
                {
                    info0.Technician = part.Technician;
                }

                if (!String.IsNullOrWhiteSpace(part.TechnicianId) && String.IsNullOrWhiteSpace(info0.TechnicianId))
                {
                    info0.TechnicianId = part.TechnicianId;
                }

                if (!String.IsNullOrWhiteSpace(part.TechnicianName) && String.IsNullOrWhiteSpace(info0.TechnicianName))
                {
                    info0.TechnicianName = part.TechnicianName;
                }

                if (!String.IsNullOrWhiteSpace(part.TechnicianNameFirst) && String.IsNullOrWhiteSpace(info0.TechnicianNameFirst))
                {
                    info0.TechnicianNameFirst = part.TechnicianNameFirst;
                }

                if (!String.IsNullOrWhiteSpace(part.ToothColor) && String.IsNullOrWhiteSpace(info0.ToothColor))
                {
                    info0.ToothColor = part.ToothColor;
                }

                if (!String.IsNullOrWhiteSpace(part.ToothColorSelection) && String.IsNullOrWhiteSpace(info0.ToothColorSelection))
                {
                    info0.ToothColorSelection = part.ToothColorSelection;
                }



            }
            return info0;
        }

        /// <summary>
        /// Works out the info file path: the name as given when it is already the XML, otherwise
        /// the same name with a .cncInfo extension. For example, "job.nc" gives "job.cncInfo". It
        /// returns null for an empty name, a missing file, a failed load or no problems, and
        /// swallows exceptions. Load deletes a file whose XML will not parse.
        /// </summary>
        public static String CreateCNCProblemString(String fnameCNC, bool fnameIsXML, bool includeDetailString)
        {
            if (fnameCNC == null || fnameCNC == "")
            {
                return null;
            }
            String fnameInfo = fnameIsXML ? fnameCNC : Path.ChangeExtension(fnameCNC, ".cncInfo");
            if (System.IO.File.Exists(fnameInfo))
            {
                try
                {
                    Information info = CNCFileInformation.Information.Load(fnameInfo, true);
                    if (info != null)
                    {
                        return info.CreateCNCProblemString(includeDetailString);
                    }
                }
                catch (Exception ex)
                {

                }
            }
            return null;
        }
        /// <summary>
        /// One line per problem followed by its translated solution. A problem type without its own
        /// text falls back to the generic collision/tool-size text, and then to nothing. With
        /// includePointDetails each problem text carries its coordinates.
        /// </summary>
        public String CreateCNCProblemString(bool includePointDetails)
        {
            String problems = null;
            // Null, not an empty string, means there is no problem list, so callers can tell
            // "nothing stored" apart from a list of problems.
            if (Problems != null && Problems.Count > 0)
            {
                if (problems == null)
                {
                    problems = "";
                }
                foreach (var problem in Problems)
                {
                    string solution = null;
                    // Translation keys are "CNCProblemSolution." followed by the problem type's
                    // enum name. The fallback uses the generic collision key.
                    if (!ConfigBase.Translation.TryTranslate("CNCProblemSolution." + problem.Type.ToString(), ref solution))
                    {
                        ConfigBase.Translation.TryTranslate("CNCProblemSolution." + ProblemType.GenericCollisionOrToolSizeProblem.ToString(), ref solution);
                    }
                    if (solution == null)
                    {
                        solution = "";
                    }

                    problems +=
                        problem.ToString(includePointDetails)
                        + " " + solution
                        + System.Environment.NewLine;
                }
            }
            return problems;
        }

        /// <summary>
        /// Resolves the info file the same way as the static CreateCNCProblemString and passes the
        /// limit to the instance method below. Any failure gives null.
        /// </summary>
        public static String CreateCNCProblemStringForImplantScrewHoleDepthDeviationProblems(String fnameCNC, bool fnameIsXML, double NestingVisualizeCNCToolPathImplantScrewHoleDepthDeviationProblemsMaxLimit)
        {
            if (fnameCNC == null || fnameCNC == "")
            {
                return null;
            }
            String fnameInfo = fnameIsXML ? fnameCNC : Path.ChangeExtension(fnameCNC, ".cncInfo");
            if (System.IO.File.Exists(fnameInfo))
            {
                try
                {
                    Information info = CNCFileInformation.Information.Load(fnameInfo, true);
                    if (info != null)
                    {
                        return info.CreateCNCProblemStringForImplantScrewHoleDepthDeviationProblems(NestingVisualizeCNCToolPathImplantScrewHoleDepthDeviationProblemsMaxLimit);
                    }
                }
                catch (Exception ex)
                {

                }
            }
            return null;
        }
        /// <summary>
        /// Returns null when there are no constructions and an empty string when none goes over the
        /// limit. Each implant whose maximum deviation is at or above the limit adds one translated
        /// line. The comparison uses the unrounded values; rounding to the configured number of
        /// digits is only for display. For example, a limit of 0.1 and a deviation of exactly 0.1
        /// is reported.
        /// </summary>
        public String CreateCNCProblemStringForImplantScrewHoleDepthDeviationProblems(double NestingVisualizeCNCToolPathImplantScrewHoleDepthDeviationProblemsMaxLimit)
        {
            String problems = null;
            if (Constructions?.Count > 0)
            {
                if (problems == null)
                {
                    problems = "";
                }
                foreach (var con in Constructions)
                {
                    if (con.ImplantInfos.IsNullOrEmpty() == false)
                    {
                        foreach (var implantInfo in con.ImplantInfos)
                        {
                            if (implantInfo.Deviation != null
                                && implantInfo.Deviation.max_deviation >= NestingVisualizeCNCToolPathImplantScrewHoleDepthDeviationProblemsMaxLimit)
                            {
                                var decimalsForRounding = DentalData.Config.ApplicationSettings.NestingShowCNCProblemWarningMessageBoxesImplantScrewHoleDepthDeviationProblemsRoundDigits;
                                problems +=
                                    ConfigBase.Translation.StringFormat("NestingCNCProblemImplantScrewHoleDepthDeviationLimitReached"
                                                              , implantInfo.RecoName
                                                              , implantInfo.ToothNumber
                                                              , implantInfo.ImplantLibraryDescriptor
                                                              , System.Math.Round(implantInfo.Deviation.max_deviation, decimalsForRounding)
                                                              , System.Math.Round(NestingVisualizeCNCToolPathImplantScrewHoleDepthDeviationProblemsMaxLimit, decimalsForRounding))
                                    + System.Environment.NewLine;
                            }
                        }
                    }
                }
            }
            return problems;
        }






        //----- cache -----

        private static Dictionary<string, Information> _CNCFileInformationCache = new Dictionary<string, Information>();
        /// <summary>
        /// The cache maps a lower-cased file path to the Information instance that Load returns.
        /// Callers therefore share that one instance. Every access locks on the dictionary. An
        /// empty or null name is ignored here.
        /// </summary>
        public static void InvalidateCNCFileInformationCache(String fileNameXML)
        {
            if (string.IsNullOrEmpty(fileNameXML))
            {
                return;
            }
            lock (_CNCFileInformationCache)
            {
                _CNCFileInformationCache.Remove(fileNameXML.ToLowerInvariant());
            }
        }

        /// <summary>
        /// fileNameXML must not be null, because it is lower-cased before any check. A cached entry
        /// is returned without touching the disk. A missing file drops any cache entry and gives
        /// null. Otherwise the file is read as UTF-8 with byte-order-mark detection, sharing read
        /// and write access, and the result is cached.
        /// </summary>
        public static Information Load(String fileNameXML, bool ignoreDeserializationErrors)
        {
            lock (_CNCFileInformationCache)
            {
                Information cachedValue = null;
                if (_CNCFileInformationCache.TryGetValue(fileNameXML.ToLowerInvariant(), out cachedValue))
                {
                    return cachedValue;
                }
            }
            if (!System.IO.File.Exists(fileNameXML))
            {
                lock (_CNCFileInformationCache)
                {
                    _CNCFileInformationCache.Remove(fileNameXML.ToLowerInvariant());
                }
                return null;
            }

            Information CNCFileInformation = null;

            try
            {
                XmlSerializer xs = ConfigBase.GetXmlSerializer(typeof(Information));
                using (System.IO.FileStream fs = new System.IO.FileStream(fileNameXML, System.IO.FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (System.IO.StreamReader sr = new StreamReader(fs, System.Text.Encoding.UTF8, true))
                    {
                        XmlReader xr = XmlReader.Create(sr);

                        // The setting decides which root name is tried first. CanDeserialize looks
                        // at the root element. The other serializer is the fallback, and if that
                        // root also does not match, Deserialize throws into the general catch
                        // below.
                        if (!DentalData.Config.ApplicationSettings.NestingCNCInformationXmlRootNameFM)
                        {
                            if (xs.CanDeserialize(xr))
                            {
                                CNCFileInformation = xs.Deserialize(xr) as Information;
                            }
                            else
                            {
                                CNCFileInformation = XmlSerializerFM.Deserialize(xr) as Information;
                            }
                        }
                        else
                        {
                            if (XmlSerializerFM.CanDeserialize(xr))
                            {
                                CNCFileInformation = XmlSerializerFM.Deserialize(xr) as Information;
                            }
                            else
                            {
                                CNCFileInformation = xs.Deserialize(xr) as Information;
                            }
                        }
                    }
                }

                lock (_CNCFileInformationCache)
                {
                    _CNCFileInformationCache[fileNameXML.ToLowerInvariant()] = CNCFileInformation;
                }

                return CNCFileInformation;
            }
            catch (System.Xml.XmlException ex)
            {
                // Malformed XML deletes the file if it can and returns null without caching
                // anything. The next Load then sees a missing file.
                try
                {
                    System.IO.File.Delete(fileNameXML);
                }
                catch (Exception)
                {
                }
                return null;
            }
            catch (Exception ex)
            {
                // Other failures are rethrown, wrapped with the path, unless the caller asked to
                // ignore them. In that case the cache entry is removed and null is returned.
                if (!ignoreDeserializationErrors)
                {
                    throw new Exception("Error in CNCFileInformation : " + fileNameXML, ex);
                }
            }

            lock (_CNCFileInformationCache)
            {
                _CNCFileInformationCache.Remove(fileNameXML.ToLowerInvariant());
            }

            return null;
        }
        /// <summary>
        /// A null descriptor passes a null list, so only the extension from the application setting
        /// can be returned.
        /// </summary>
        public static List<string> CNCFileNameExtensionsPossible(MachineDescriptor restrictToTheseMachine)
        {
            return CNCFileNameExtensionsPossible(restrictToTheseMachine == null ? null : new List<MachineDescriptor>() { restrictToTheseMachine });
        }
        /// <summary>
        /// Collects the distinct non-empty extensions, the machines' ones first in list order and
        /// the application's one last. The duplicate check is case-sensitive. Order matters,
        /// because FindCNCFileNames uses the first extension whose file exists.
        /// </summary>
        public static List<string> CNCFileNameExtensionsPossible(IList<MachineDescriptor> restrictToTheseMachines)
        {
            var exts = new List<string>();
            if (restrictToTheseMachines != null)
            {
                foreach (var mach in restrictToTheseMachines)
                {
                    var ext = mach.CNCFileNameExtension;
                    if (!string.IsNullOrEmpty(ext))
                    {
                        if (!exts.Contains(ext))
                        {
                            exts.Add(ext);
                        }
                    }
                }
            }
            var applicationConfiguredExtension = DentalData.Config.ApplicationSettings.NestingCNCFileNameExtension;
            if (!string.IsNullOrEmpty(applicationConfiguredExtension) && !string.IsNullOrEmpty(applicationConfiguredExtension))
            {
                if (!exts.Contains(applicationConfiguredExtension))
                {
                    exts.Add(applicationConfiguredExtension);
                }
            }
            return exts;
        }

        /// <summary>
        /// Builds the "fmNcInfo"-rooted serializer once per process. XmlSerializer constructors
        /// that take a custom root are not cached by the framework, so one instance is kept instead
        /// of building a new serializer on each use.
        /// </summary>
        static Information()
        {
            if (Information._XmlSerializerFM == null)
            {
                XmlRootAttribute xmlRoot = new XmlRootAttribute("fmNcInfo");
                Information._XmlSerializerFM = new XmlSerializer(typeof(Information), xmlRoot);

            }
        }

        /// <summary>
        /// Lists top-level files whose lower-cased extension starts with ".cnc", which covers .cnc
        /// and .cncInfo, or equals one of the possible extensions. Any exception, such as a missing
        /// folder, gives null.
        /// </summary>
        internal static List<String> GetCNCFileNamesFromDirectoryNameDirectlyIncludingCNCInfo(string myDir, IList<MachineDescriptor> restrictToTheseMachines)
        {
            try
            {
                List<string> pext = CNCFileNameExtensionsPossible(restrictToTheseMachines).Select(ext => ext.ToLowerInvariant()).ToList(); //exists filter
                return Directory.GetFiles(myDir, "*.*", SearchOption.TopDirectoryOnly).Where(f => Path.GetExtension(f).ToLowerInvariant().StartsWith(".cnc") || pext.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList(); //exists filter
            }
            catch (System.Exception ex)
            {
            }
            return null;
        }

        /// <summary>
        /// Finds CNC files in the block file's folder. The primary file shares the block file's
        /// base name, using the first possible extension that exists, or ".cnc". It is listed
        /// first, without a material check. Every other file with a sibling .cncInfo is added only
        /// when that info's blank has the same MaterialBlockID and MaterialDescriptor. An optional
        /// dictionary receives the loaded info per file, null for a primary without one.
        /// </summary>
        public static List<String> FindCNCFileNames(String blockFullPath, String MaterialBlockID, String MaterialDescriptor, Dictionary<string, Information> optionalFileInformationRetrieval, List<string> optional_fileListCacheOrNull, IList<MachineDescriptor> restrictToTheseMachines)
        {

            List<String> cncFileNames = new List<string>();

            if (blockFullPath == null)
                return cncFileNames;
            String fNameXML = blockFullPath;


            String myDir = Path.GetDirectoryName(fNameXML);


            // A caller that checks many blocks in one folder can pass a listing from
            // GetCNCFileNamesFromDirectoryNameDirectlyIncludingCNCInfo so the folder is scanned
            // only once.
            var fileListCache = optional_fileListCacheOrNull;
            if (fileListCache == null)
            {
                fileListCache = GetCNCFileNamesFromDirectoryNameDirectlyIncludingCNCInfo(myDir, restrictToTheseMachines);
            }

            if (fileListCache == null || fileListCache.Count == 0)
            {
                return cncFileNames;
            }

            String fNameInfo = fNameXML;
            try
            {
                if (fNameInfo == null || fNameInfo == "")
                {
                    return cncFileNames;
                }

                string primaryCNC = null;
                // Takes the first extension whose file actually exists on disk. If none exists,
                // the loop leaves primaryCNC null.
                foreach (string cncExt in CNCFileNameExtensionsPossible(restrictToTheseMachines))
                {
                    primaryCNC = Path.ChangeExtension(fNameInfo, cncExt);
                    if (!System.IO.File.Exists(primaryCNC))
                    {
                        primaryCNC = null;
                    }
                    else
                    {
                        break;
                    }
                }

                if (primaryCNC == null)
                {
                    primaryCNC = Path.ChangeExtension(fNameInfo, ".cnc");
                }

                // The primary file is listed only if the folder listing contains it, compared
                // without regard to case.
                if (fileListCache.Exists(p => string.Equals(p, primaryCNC, StringComparison.InvariantCultureIgnoreCase)))
                {
                    cncFileNames.Add(primaryCNC);
                    if (optionalFileInformationRetrieval != null)
                    {
                        var primaryCNCInfo = Path.ChangeExtension(primaryCNC, ".cncInfo");
                        Information ifo = null;
                        if (fileListCache.Exists(p => string.Equals(p, primaryCNCInfo, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            ifo = CNCFileInformation.Information.Load(primaryCNCInfo, true);
                        }
                        optionalFileInformationRetrieval[primaryCNC] = ifo;
                    }
                }

                // .cncInfo files are skipped as candidates. Every other file needs a matching
                // .cncInfo in the same listing to be considered.
                foreach (var f in fileListCache)
                {

                    if (!f.ToLowerInvariant().EndsWith(".cncinfo"))
                    {
                        var cncInfoName = Path.ChangeExtension(f, ".cncInfo");
                        if (fileListCache.Exists(p => string.Equals(p, cncInfoName, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            // The primary file was already added at the front, so it is excluded
                            // here by file name, without regard to case, to avoid listing it
                            // twice.
                            if (!Path.GetFileName(f).Equals(Path.GetFileName(primaryCNC), StringComparison.OrdinalIgnoreCase)) // the primaryCNC has to added at pos 1.
                            {
                                Information fi = CNCFileInformation.Information.Load(cncInfoName, true);
                                // The material match uses exact, case-sensitive string equality on
                                // both ids.
                                if (fi != null
                                    && fi.Blank != null
                                    && fi.Blank.MaterialBlockID == MaterialBlockID
                                    && fi.Blank.MaterialDescriptor == MaterialDescriptor)
                                {
                                    if (optionalFileInformationRetrieval != null)
                                    {
                                        optionalFileInformationRetrieval[f] = fi;
                                    }
                                    cncFileNames.Add(f);
                                }
                            }
                        }
                    }
                }

            }
            catch (System.Exception ex)
            {
                // Errors are reported but not rethrown, so the caller gets whatever names were
                // collected before the failure.
                DentalConfig.ErrorReporting.HandleException(new System.Exception("FindCNCFileNames error", ex), false);
            }
            return cncFileNames;
        }

        // ---

        public static List<Reconstruction> FindReconstructionsInNestingThatWasJustWrittenToTheCorrespondingFile(Nesting nesting, String fileNameXML)
        {
            // Overload for callers that don't need the loaded Information.
            CNCFileInformation.Information info = null;
            return FindReconstructionsInNestingThatWasJustWrittenToTheCorrespondingFile(nesting, fileNameXML, out info);
        }

        /// <summary>
        /// Sets info to null first, so it is null on every early return. Returns null for a null
        /// nesting, null reconstructions or a missing file. After a load, the list of matching
        /// reconstructions is returned, or null when the load fails.
        /// </summary>
        public static List<Reconstruction> FindReconstructionsInNestingThatWasJustWrittenToTheCorrespondingFile(Nesting nesting, String fileNameXML, out CNCFileInformation.Information info)
        {
            info = null;
            if (nesting == null || nesting.Reconstructions == null)
            {
                return null;
            }
            if (!System.IO.File.Exists(fileNameXML))
            {
                return null;
            }
            info = CNCFileInformation.Information.Load(fileNameXML, true);

            return info?.FindReconstructionsInNestingThatWasJustWrittenToTheCorrespondingFile(nesting);
        }

        /// <summary>
        /// A reconstruction counts as contained when a stored construction has the same
        /// NestingConstructionGUID and an equal nesting matrix as judged by NestingMatrixEquals.
        /// The GUID alone is not enough. A null reconstruction is never contained.
        /// </summary>
        public bool ContainsReconstruction(Reconstruction rec)
        {
            if (rec == null)
            {
                return false;
            }
            if (Constructions != null)
            {
                var recNestingMatrix = rec.NestingMatrix;
                foreach (CNCFileInformation.Construction comparedInfoCon in Constructions)
                {
                    if (rec.NestingConstructionGUID == comparedInfoCon.NestingConstructionGUID)
                    {
                        if (Reconstruction.NestingMatrixEquals(recNestingMatrix, comparedInfoCon.NestingMatrix))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The nesting and its Reconstructions must not be null; the static overload checks this
        /// before calling. The result is empty when there are no constructions.
        /// </summary>
        public List<Reconstruction> FindReconstructionsInNestingThatWasJustWrittenToTheCorrespondingFile(Nesting nesting)
        {
            List<Reconstruction> foundList = new List<Reconstruction>();

            if (this.Constructions != null)
            {
                foreach (Reconstruction rec in nesting.Reconstructions)
                {
                    if (this.ContainsReconstruction(rec))
                    {
                        foundList.Add(rec);
                    }
                }
            }

            return foundList;
        }

        // ---

        public static XmlSerializer XmlSerializerFM
        {
            get { return Information._XmlSerializerFM; }
        }
        private static XmlSerializer _XmlSerializerFM = null;

        private static XmlSerializer _serFM = null;

        /// <summary>
        /// Deletes the old file and its cache entry, then picks the serializer. The machine
        /// descriptor's root-name choice, when it has one, overrides the application setting. It
        /// writes indented UTF-8 XML, then the PNG images, then copies the CNC file's creation and
        /// last-write times. Errors while writing the XML are not caught. Errors while writing
        /// images are reported and do not stop the save.
        /// </summary>
        public void SaveToFile(string fnamecncInfo, string fnamecnc, MachineDescriptor MachineDescriptorIfKnown)
        {
            if (System.IO.File.Exists(fnamecncInfo))
            {
                System.IO.File.Delete(fnamecncInfo);
            }

            lock (_CNCFileInformationCache)
            {
                _CNCFileInformationCache.Remove(fnamecncInfo.ToLowerInvariant());
            }



            XmlSerializer xs = ConfigBase.GetXmlSerializer(typeof(CNCFileInformation.Information));

            var cncInformationXmlRootNameFM = DentalData.Config.ApplicationSettings.NestingCNCInformationXmlRootNameFM;


            if (MachineDescriptorIfKnown != null)
            {
                if (MachineDescriptorIfKnown.CNCInformationXmlRootNameFM.HasValue)
                {
                    cncInformationXmlRootNameFM = MachineDescriptorIfKnown.CNCInformationXmlRootNameFM.Value;
                }
            }

            if (cncInformationXmlRootNameFM)
            {

                xs = Information.XmlSerializerFM;
            }


            if (System.IO.File.Exists(fnamecncInfo))
            {
                System.IO.File.Delete(fnamecncInfo);
            }
            // With the old file deleted, OpenOrCreate always starts a new file here.
            using (System.IO.FileStream fs = new System.IO.FileStream(fnamecncInfo, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite))
            {
                using (System.Xml.XmlTextWriter xmlTextWriter = new System.Xml.XmlTextWriter(fs, System.Text.Encoding.UTF8))
                {
                    xmlTextWriter.Formatting = System.Xml.Formatting.Indented;

                    xs.Serialize(xmlTextWriter, this);
                }
            }

            // Both images are 300 by 300 and come from the blank's material descriptor and colour.
            // A null image means that PNG is not written.
            BitmapSource bsIconMaterial = Nesting.MaterialBlockTypeProvider.GetIconBitmapSource(this.Blank.MaterialDescriptor, this.Blank.MaterialColor, 300, 300);

            BitmapSource bsLogoMaterial = Nesting.MaterialBlockTypeProvider.GetLogoBitmapSource(this.Blank.MaterialDescriptor, this.Blank.MaterialColor, 300, 300);

            // Base path for the images. For example, "out/job.cncInfo" gives
            // "out/job-materialicon.png" and "out/job-manufacturerlogo.png".
            String fname2 = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(fnamecncInfo), System.IO.Path.GetFileNameWithoutExtension(fnamecncInfo));

            if (bsIconMaterial != null)
            {
                try
                {
                    using (System.IO.FileStream fs = new System.IO.FileStream(fname2 + "-materialicon.png", System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite))
                    {
                        PngBitmapEncoder encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(bsIconMaterial));
                        encoder.Save(fs);
                    }
                }
                catch (Exception ex)
                {
                    DentalConfig.ErrorReporting.HandleException(ex, true);
                }
            }

            if (bsLogoMaterial != null)
            {
                try
                {
                    using (System.IO.FileStream fs = new System.IO.FileStream(fname2 + "-manufacturerlogo.png", System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite))
                    {
                        PngBitmapEncoder encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(bsLogoMaterial));
                        encoder.Save(fs);
                    }
                }
                catch (Exception ex)
                {
                    DentalConfig.ErrorReporting.HandleException(ex, true);
                }
            }

            // Gives the info file the CNC file's UTC creation and last-write times, so the two
            // files carry the same times. A null or missing CNC path leaves the info file's own
            // times.
            if (fnamecnc != null && System.IO.File.Exists(fnamecnc))
            {
                System.IO.File.SetCreationTimeUtc(fnamecncInfo, System.IO.File.GetCreationTimeUtc(fnamecnc));
                System.IO.File.SetLastWriteTimeUtc(fnamecncInfo, System.IO.File.GetLastWriteTimeUtc(fnamecnc));
            }

            lock (_CNCFileInformationCache)
            {
                // The saved instance itself goes into the cache, so a later Load of this path
                // returns this object without reading the file.
                _CNCFileInformationCache[fnamecncInfo.ToLowerInvariant()] = this;
            }
        }

    }
}
