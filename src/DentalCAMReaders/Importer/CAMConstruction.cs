/*
 * Turns a file or directory path into a list of CAMConstruction objects by dispatching on the file
 * extension to format-specific readers, reporting problems as ParseMessage entries in one shared
 * collection instead of throwing. Load chooses between LoadFromFile and LoadFromDir. LoadFromFile
 * switches on the lower-cased extension: margin files (.pol, some .asc) are turned into one
 * construction here from their margin points plus the same-named .stl, and a bare .stl is first
 * resolved to a project file in its folder and then loaded recursively through LoadFromFile.
 * LoadFromDir walks its search patterns in a fixed order and remembers every project and part file
 * already covered, so later patterns skip them. A failed load ends in a null result, usually with
 * a Critical message.
 */
using DentalBaseDotNet;
using DentalConfig;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DentalNesting.DentalCAMReaders.Importer
{
    /// <summary>
    /// Result of one import: the project file it came from, its parts with their files, margins and
    /// axes, and descriptive strings; CreateCAMConstructionFromMarginFile fills only the
    /// descriptors, project file name, margins and one part, leaving the rest at their defaults.
    /// </summary>
    public class CAMConstruction
    {
        public string Name { get; set; }
        public string CAMProjectFileName { get; set; }
        [SuppressMessage("Design", "CA1002:Do not expose generic lists", Justification = "<Pending>")]
        public List<int> PossibleToothIds { get; set; }
        [SuppressMessage("Design", "CA1002:Do not expose generic lists", Justification = "<Pending>")]
        public List<CAMPart> Parts { get; set; }
        [SuppressMessage("Design", "CA1002:Do not expose generic lists", Justification = "<Pending>")]
        public List<CAMMargin> Margins { get; set; }
        [SuppressMessage("Design", "CA1002:Do not expose generic lists", Justification = "<Pending>")]
        public List<Axis> Axes { get; set; }
        public CurveCollection WIZ_MarginAngles { get; set; }
        public double? WIZ_AngleA { get; set; }
        public double? WIZ_AngleB { get; set; }

        /// <summary>
        /// The nullable angle and direction values stay null unless the reader that built the
        /// construction sets them.
        /// </summary>
        public Vec3? D3S_InsertionDir { get; set; }
        public double? D3S_TeleskopAngle { get; set; }
        public double? D3S_DivergenzAngle { get; set; }
        public Type CAMReaderType;
        public string CAMReaderDescriptor { get; set; }
        public string CAMFileFormatDescriptor { get; set; }
        public string SoftwareManufacturer { get; set; }
        public string SoftwareVersion { get; set; }
        public string DateString { get; set; }
        public bool IsWIZ { get; set; }
        public string BlankName { get; set; }
        public string BlankMap { get; set; }
        public string BlankCoverName { get; set; }
        public string BlankMaterial { get; set; }

        /// <summary>
        /// Formats as reader-format: path, e.g. a construction made from a margin file x.pol prints
        /// as DWSPOL-DWSPOL: x.pol.
        /// </summary>
        public override string ToString()
        {
            return CAMReaderDescriptor + "-" + CAMFileFormatDescriptor + ": " + CAMProjectFileName;
        }
    }

    /// <summary>
    /// Transposes CAM information collection to CAMConstruction.
    /// </summary>
    [SuppressMessage("Design", "CA1021:Avoid out parameters", Justification = "<Pending>")]
    public class CAMConstructionProvider
    {
        /// <summary>
        /// Tries to get a CAMConstruction.
        /// </summary>
        public static List<CAMConstruction> Load(string locationFileOrDir, ParseMessageCollection parseMessages = null)
        {
            // Without a collection from the caller, messages are still recorded but the caller
            // cannot see why null came back; pass one to read them.
            if (parseMessages == null)
            {
                parseMessages = new ParseMessageCollection();
            }

            if (locationFileOrDir == null)
            {
                parseMessages.Add(new ParseMessage(ConfigBase.Translation["CAMReader.Load.NullArgument"], ParseMessageType.Critical));
                return null;
            }

            // A path is checked as a file before it is checked as a directory; a path that is
            // neither gives null plus a Critical message naming the path.
            if (File.Exists(locationFileOrDir))
            {
                return LoadFromFile(locationFileOrDir, parseMessages);
            }
            if (Directory.Exists(locationFileOrDir))
            {
                return LoadFromDir(locationFileOrDir, parseMessages);
            }

            parseMessages.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.Load.LocationNotResolvable", locationFileOrDir), ParseMessageType.Critical));
            return null;
        }

        /// <summary>
        /// Tries to get the CAMConstruction for the given filename.
        /// </summary>
        /// <param name="fullFileName"></param>
        /// <param name="parseMessages"></param>
        /// <returns></returns>
        private static List<CAMConstruction> LoadFromFile(string fullFileName, ParseMessageCollection parseMessages)
        {
            string ext = null;
            // Each path step is guarded on its own, so the Critical message says whether the
            // extension, the directory or the project name could not be taken from the path.
            try
            {
                // Lower-casing makes the switch below ignore case, so A.PTS and a.pts take the
                // same branch.
                ext = Path.GetExtension(fullFileName).ToLowerInvariant();
            }
            catch (Exception ex)
            {
                parseMessages.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.Load.CannotResolveExtension", fullFileName, ex.Message), ParseMessageType.Critical, ex));
                return null;
            }

            string directory = null;
            try
            {
                directory = Path.GetDirectoryName(fullFileName);
            }
            catch (Exception ex)
            {
                parseMessages.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.Load.ErrorResolvingDirectory", fullFileName, ex.Message), ParseMessageType.Critical, ex));
                return null;
            }

            string camProjectName = null;
            try
            {
                camProjectName = Path.GetFileNameWithoutExtension(fullFileName);
            }
            catch (Exception ex)
            {
                parseMessages.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.Load.ErrorResolvingProjectName", fullFileName, ex.Message), ParseMessageType.Critical, ex));
                return null;
            }

            // Holds the expected companion .stl path, which only the .asc and .pol branches use.
            string camFileName = null;

            switch (ext)
            {
                case ".pts":
                    return DentalCAMReaders.CAMReaderD3S.D3SPTSCAMJobReader.Read(fullFileName, parseMessages);

                case ".cam":
                    return DentalCAMReaders.CAMReaderWIZ.WIZCAMReader.Read(fullFileName, parseMessages);

                case ".hdpp":
                    return DentalCAMReaders.CAMReaderHDPP.CAMReaderHDPP.Read(fullFileName, ref parseMessages);

                case ".inf":
                    // Both readers run on every .inf file, so messages from both land in the
                    // collection; the first non-empty result wins, the WIZ030 reader's before the
                    // D3S reader's.
                    List<CAMConstruction> resultInf = DentalCAMReaders.CAMReaderWIZ030.WIZ030CAMReader.Read(fullFileName, ref parseMessages);
                    List<CAMConstruction> resultTwoInf = DentalCAMReaders.CAMReaderD3S.D3SInfCAMJobReader.Read(fullFileName, ref parseMessages);
                    if (resultInf != null && resultInf.Count > 0)
                    {
                        return resultInf;
                    }
                    else if (resultTwoInf != null && resultTwoInf.Count > 0)
                    {
                        return resultTwoInf;
                    }
                    
                    // Reached when both readers return null or an empty list.
                    parseMessages.Add(new ParseMessage(ConfigBase.Translation["CAMReader.CannotResolveProjectType"], ParseMessageType.Critical));
                    return null;

                case ".asc":
                    camFileName = Path.ChangeExtension(fullFileName, ".stl");
                    string[] allAscFiles = null;
                    // Finds STL files whose names start with the project name in the same folder,
                    // e.g. project job finds job.stl and job_1.stl but not other.stl.
                    string searchStringAllAsc = camProjectName + "*.stl";
                    try
                    {
                        allAscFiles = Directory.GetFiles(directory, searchStringAllAsc, SearchOption.TopDirectoryOnly);
                    }
                    catch (Exception ex)
                    {
                        parseMessages.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.CannotGetAdditionalFiles", directory, searchStringAllAsc, ex.Message), ParseMessageType.Critical, ex));
                        return null;
                    }

                    //File alone
                    if (allAscFiles.Length == 0)
                    {
                        parseMessages.Add(new ParseMessage(ConfigBase.Translation["CAMReader.Load.IncompleteData"], ParseMessageType.Critical));
                        return null;
                    }
                    //full STL file; max write file? - No margins here
                    else if (allAscFiles.Length == 1)
                    {
                        // A single STL only counts when it is exactly the same-named file,
                        // compared ignoring case; a lone job_1.stl without job.stl goes to the
                        // incomplete-data branch.
                        if (allAscFiles[0].Equals(camFileName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            string ascContent = null;
                            try
                            {
                                ascContent = DentalConfig.Utils.FileUtil.ReadAllText(fullFileName);
                            }
                            catch (Exception ex)
                            {
                                parseMessages.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.FileReadFailed", fullFileName, ex.Message), ParseMessageType.Critical, ex));
                                return null;
                            }
                            // Text with a closing tag '</' and no '<\' sequence is read as a
                            // tagged margin file of the kind MarginFileReader parses; any other
                            // content goes to the full-job ASC reader.
                            if (!ascContent.Contains("<\\") && ascContent.Contains("</"))
                            {
                                CAMConstruction resConstruction = CreateCAMConstructionFromMarginFile(fullFileName, parseMessages);
                                if (resConstruction != null)
                                {
                                    return new List<CAMConstruction> { resConstruction };
                                }
                             
                                return null;
                            }
                            else
                            {
                                return DentalCAMReaders.CAMReaderD3S.D3SAscFullCAMJobReader.Read(fullFileName, parseMessages);
                            }
                        }
                        else
                        {
                            parseMessages.Add(new ParseMessage(ConfigBase.Translation["CAMReader.Load.IncompleteData"], ParseMessageType.Critical));
                            return null;
                        }
                    }
                    else //multiple STL files; max split file
                    {
                        // Several STLs are read as a split job, but only when the same-named STL
                        // is one of them.
                        if (allAscFiles.Contains(camFileName, StringComparer.InvariantCultureIgnoreCase))
                        {
                            return DentalCAMReaders.CAMReaderD3S.D3SAscSplitCAMJobReader.Read(fullFileName, parseMessages);
                        }
                        else
                        {
                            parseMessages.Add(new ParseMessage(ConfigBase.Translation["CAMReader.Load.IncompleteData"], ParseMessageType.Critical));
                            return null;
                        }
                    }

                case ".pol":
                    // A .pol file with a same-named .stl beside it is loaded as a standalone
                    // margin file.
                    camFileName = Path.ChangeExtension(fullFileName, ".stl");

                    if (File.Exists(camFileName))
                    {
                        CAMConstruction resConstruction = CreateCAMConstructionFromMarginFile(fullFileName, parseMessages);
                        if (resConstruction != null)
                        {
                            return new List<CAMConstruction> { resConstruction };
                        }
                     
                        parseMessages.Add(new ParseMessage(ConfigBase.Translation["CAMReader.Load.IncompleteData"], ParseMessageType.Critical));
                        return null;
                    }

                    // Otherwise the name must fit polRegex; e.g. job_b12.pol gives group 1 job,
                    // and the load recurses into LoadFromFile with job.cam, returning that result,
                    // or null plus an extra message.
                    if (polRegex.IsMatch(fullFileName))
                    {
                        Match match = polRegex.Match(fullFileName);
                        if (match != null && match.Groups != null && match.Groups.Count > 3)
                        {
                            List<CAMConstruction> ctFromPol = LoadFromFile(match.Groups[1]?.ToString() + ".cam", parseMessages);
                            if (ctFromPol == null)
                            {
                                parseMessages.Add(new ParseMessage(ConfigBase.Translation["CAMReader.Pol.ResolveTo_cam_failed"], ParseMessageType.Critical));
                            }
                            return ctFromPol;
                        }
                        else
                        {
                            parseMessages.Add(new ParseMessage(ConfigBase.Translation["CAMReader.ProjectNotFound"], ParseMessageType.Critical));
                        }
                    }
                    // Reached when no same-named .stl exists and the file name does not fit
                    // polRegex.
                    parseMessages.Add(new ParseMessage(ConfigBase.Translation["CAMReader.Load.IncompleteData"], ParseMessageType.Critical));
                    return null;

                case ".stl":
                    // Gives the path of the project file the STL belongs to, or null when none is
                    // found or the lookup failed.
                    string camJobName = ResolveCAMProjectFromSTL(fullFileName, parseMessages);
                    // A critical message only stops here when the lookup itself failed, so earlier
                    // messages in the collection do not stop this file.
                    if (camJobName == null && parseMessages.HasCritical)
                    {
                        return null;
                    }

                    // Null without a Critical message means no project file matched; this returns
                    // null without adding a message.
                    if (camJobName == null)
                    {
                        return null;
                    }

                    // Only a non-STL project path is loaded; its constructions are then narrowed
                    // to those having at least one part file whose name equals the imported STL's
                    // file name, ignoring case and folders, e.g. job_1.stl keeps only
                    // constructions that list job_1.stl.
                    if (!camJobName.ToLowerInvariant().EndsWith(".stl"))
                    {
                        List<CAMConstruction> camData = LoadFromFile(camJobName, parseMessages);
                        if (camData == null)
                        {
                            return null;
                        }
                        string name = Path.GetFileName(fullFileName);
                        return camData.Where(c => c.Parts != null && c.Parts.Where(
                            p => p.CAMFiles.FirstOrDefault(f => Path.GetFileName(f.FileName).Equals(Path.GetFileName(name), StringComparison.InvariantCultureIgnoreCase)) != null).Count() > 0).ToList();
                    }

                    // Reached when the resolved project path itself ends in .stl.
                    parseMessages.Add(new ParseMessage(ConfigBase.Translation["CAMReader.Load.IncompleteData"], ParseMessageType.Critical));
                    return null;

                default:
                    // Any other extension, including none, is rejected with a message that names
                    // it.
                    parseMessages.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.CannotResolveCAMProjectTypeFromExtension", ext), ParseMessageType.Critical));
                    return null;
            }
        }

        /// <summary>
        /// Creates a CAMConstruction based on margin file properties.
        /// </summary>
        /// <param name="marginFileName"></param>
        /// <param name="parseMessages"></param>
        /// <returns></returns>
        private static CAMConstruction CreateCAMConstructionFromMarginFile(string marginFileName, ParseMessageCollection parseMessages)
        {
            // The geometry is expected in the .stl beside the margin file, e.g. a.pol pairs with
            // a.stl.
            string stlFileName = Path.ChangeExtension(marginFileName, ".stl");

            // Reads every margin in the file, without a name filter, as Preparation margins; read
            // and parse errors only add messages and give an empty list, and the construction is
            // still built, so this method never returns null.
            List<CAMMargin> margins = MarginFileReader.GetMarginsFromFile(marginFileName, MarginType.Preparation, null, parseMessages);

            CAMConstruction resConstruction = new CAMConstruction()
            {
                CAMFileFormatDescriptor = "DWSPOL",
                CAMReaderDescriptor = "DWSPOL",
                CAMProjectFileName = marginFileName,
                Margins = margins,
                Parts = new List<CAMPart>()
            };

            CAMPart part = new CAMPart();
            // One Mixed part carries the whole STL as its Complete file; LoadFromDir later marks
            // that STL as already read.
            part.Type = CAMPartType.Mixed;
            part.CAMFiles = new List<CAMFile>();
            part.CAMFiles.Add(new CAMFile(CAMFileType.Complete, stlFileName));
            resConstruction.Parts.Add(part);
            return resConstruction;
        }

        /// <summary>
        /// Resolves a CAM Project from an STL file.
        /// </summary>
        /// <param name="stlFullFileName"></param>
        /// <returns></returns>
        private static string ResolveCAMProjectFromSTL(string stlFullFileName, ParseMessageCollection parseMessages)
        {
            string directory = null;
            try
            {
                directory = Path.GetDirectoryName(stlFullFileName);
            }
            catch (Exception ex)
            {
                parseMessages.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.Load.ErrorResolvingDirectory", stlFullFileName, ex.Message), ParseMessageType.Critical, ex));
                return null;
            }

            string stlFileName = null;
            try
            {
                stlFileName = Path.GetFileNameWithoutExtension(stlFullFileName);
            }
            catch (Exception ex)
            {
                parseMessages.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.Load.ErrorResolvingProjectName", stlFullFileName, ex.Message), ParseMessageType.Critical, ex));
                return null;
            }

            // With the HDPP import setting on, a same-named .hdpp file takes priority over every
            // other project type.
            if (DentalData.Config.ApplicationSettings.NestingDataImportAllowHDPP)
            {
                string hdppPath = Path.ChangeExtension(stlFullFileName, ".hdpp");
                if (File.Exists(hdppPath))
                {
                    return hdppPath;
                }
            }

            // Extensions are tried in this order, and the first project file whose name is a
            // case-insensitive prefix of the STL's name wins, e.g. job_3.stl resolves to job.pts
            // before job.cam; within one extension the order Directory.GetFiles returns decides.
            foreach (string projectExtension in new string[] { ".pts", ".cam", ".inf", ".asc" })
            {
                string[] allFiles = null;
                string searchStr = "*" + projectExtension;
                try
                {
                    allFiles = Directory.GetFiles(directory, searchStr, SearchOption.TopDirectoryOnly);
                }
                catch (Exception ex)
                {
                    parseMessages.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.CannotGetAdditionalFiles", directory, searchStr, ex.Message), ParseMessageType.Critical, ex));
                    // A listing failure stops the search with a Critical message, which makes the
                    // .stl branch of LoadFromFile return null.
                    return null;
                }

                if (allFiles.Length > 0)
                {
                    foreach (string camJobPath in allFiles)
                    {
                        string camJobFileName = Path.GetFileNameWithoutExtension(camJobPath);
                        if (stlFileName.StartsWith(camJobFileName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return camJobPath;
                        }
                    }
                }
            }

            // No project file matched: null without any message.
            return null;
        }

        /// <summary>
        /// The greedy first group takes everything before the last underscore suffix, e.g.
        /// a_1_2.pol gives group 1 a_1, group 2 _2 and group 3 .pol; a suffix may carry b or B
        /// before its digits, as in _b12.
        /// </summary>
        [SuppressMessage("Globalization", "CA1303:Do not pass literals as localized parameters", Justification = "<Pending>")]
        private static readonly Regex polRegex = new Regex(@"(.+)(_[bB]?[0-9]+)(.pol)$");

        /// <summary>
        /// Tries to read all CAMConstructions from a certain directory. All CAM-related files in that directory will be imported.
        /// </summary>
        /// <param name="directoryName"></param>
        /// <param name="parseMessages"></param>
        /// <returns></returns>
        private static List<CAMConstruction> LoadFromDir(string directoryName, ParseMessageCollection parseMessages)
        {
            // Results of every file in the folder are gathered here; a file whose load returns
            // null adds nothing, and its messages stay in the shared collection.
            List<CAMConstruction> res = new List<CAMConstruction>();

            string[] searchPatterns = new string[] { "*.pts", ".cam", ".inf", ".asc", ".stl" };
            // Holds the lower-cased paths of every project file and part file already imported, so
            // a file named here is skipped; because .stl comes last in the pattern order, an STL
            // already listed by a project read earlier is not imported a second time.
            List<string> alreadyRead = new List<string>();
            foreach (string sPattern in searchPatterns)
            {
                string[] allfiles = null;
                string searchString = "*" + sPattern;
                try
                {
                    allfiles = Directory.GetFiles(directoryName, searchString, SearchOption.TopDirectoryOnly);
                }
                catch (Exception ex)
                {
                    parseMessages.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.CannotGetAdditionalFiles", directoryName, searchString, ex.Message), ParseMessageType.Critical, ex));
                    // A listing failure drops the results already gathered and returns null.
                    return null;
                }
                foreach (string file in allfiles)
                {
                    if (!alreadyRead.Contains(file.ToLowerInvariant()))
                    {
                        List<CAMConstruction> projectsFromFile = LoadFromFile(file, parseMessages);
                        if (projectsFromFile != null)
                        {
                            res.AddRange(projectsFromFile);
                            foreach (CAMConstruction constr in projectsFromFile)
                            {
                                // The project file is recorded too, so a later pattern that finds
                                // it again does not load it a second time.
                                alreadyRead.Add(constr.CAMProjectFileName.ToLowerInvariant());
                                if (constr.Parts != null)
                                {
                                    foreach (CAMPart part in constr.Parts)
                                    {
                                        if (part.CAMFiles != null)
                                        {
                                            alreadyRead.AddRange(part.CAMFiles.Select(a => a.FileName.ToLowerInvariant()));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return res;
        }


        /// <summary>
        /// Tries to load an axis data file by finding it by an originating reconstruction file.
        /// </summary>
        /// <param name="forThisReconstructionFile"></param>
        /// <returns></returns>
        public static KeyValuePair<string, List<ImplantAxes>>? LoadImplantDirectionPositionFile(string forThisReconstructionFile)
        {
            // Delegates the lookup for the given reconstruction file to the D3S reader and returns
            // its result as is, null when it has no value.
            KeyValuePair<string, List<ImplantAxes>>? res = CAMReaderD3S.D3SImplantDirectionPosition.LoadForSTLFile(forThisReconstructionFile);
            if (res.HasValue)
            {
                return res;
            }
            return null;
        }
    }

    /// <summary>
    /// Pairs a file path with its role in a part; LoadFromDir and the .stl branch of LoadFromFile
    /// compare imported files against FileName.
    /// </summary>
    public class CAMFile
    {
        public string FileName { get; set; }
        public CAMFileType Type { get; set; }

        /// <summary>
        /// Basic constructor with FileName and type.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="fileName"></param>
        public CAMFile(CAMFileType type, string fileName)
        {
            Type = type;
            FileName = fileName;
        }

        public override string ToString()
        {
            // Prints type and path, e.g. Complete - a.stl.
            return Type.ToString() + " - " + FileName;
        }
    }
}
