/*
 * Decides which dropped or listed paths the nesting import accepts, and expands container files
 * into the individual files to load. The WinForms and WPF drag-drop handlers pull file names from
 * the drop data and filter each one through IsValidDragDropFileName. When asked to resolve, they
 * pass the result to the list overload of FetchFilesToLoad. That overload expands folders, project
 * files and constructionInfo or partialInfo files (via LoadConstructionInfoFileList), and CAM
 * exchange files (via CAMConstructionProvider), into concrete paths in input order. The permission
 * checks read ApplicationSettings flags on each call, including a semicolon-separated list of
 * allowed external data types parsed by the DataImportAllowed properties and
 * DataCAMReaderDescriptorAllowed.
 */
using DentalConfig;
using DentalNesting.DentalCAMReaders.Importer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Xml.Serialization;
using static DentalData.Config;

namespace DentalNesting
{
    public partial class DataImport
    {
        /// <summary>
        /// Check whether drag-dropped file should be imported
        /// </summary>
        /// <param name="fname">filename</param>
        public static bool IsValidDragDropFileName(string? fname)
        {
            // Null and empty names are rejected before any file-system access; the try below turns
            // any exception from path handling into a false result at the end.
            if (fname == null || fname == "")
            {
                return false;
            }
            try
            {
                // File.Exists is false for directories, so a dropped folder fails this check even
                // though the list overload of FetchFilesToLoad can expand folders.
                if (!File.Exists(fname))
                {
                    return false;
                }
                string? ext = Path.GetExtension(fname).ToLowerInvariant();
                // A file without an extension yields an empty string here and is rejected.
                if (ext == null || ext == "")
                {
                    return false;
                }

                //exposed drag-drop file types:
                if (ext == ".dentalcad" || ext == ".dentalnesting")
                {
                    // Native scene files are accepted whatever the import settings are.
                    return true;
                }
                else if (DentalData.Config.ApplicationSettings.NestingExternalSTLImportAllowed)
                {
                    // This branch comes before the type-specific ones, so when external STL import
                    // is enabled every existing file with an extension is accepted here; the
                    // checks below run only when that setting is off.
                    return true;
                }
                else if (ext == ".dentalproject" || ext == ".constructioninfo")
                {
                    return DentalData.Config.ApplicationSettings.NestingConstructionInfoImportAllowed;
                }
                else if (ext == ".partialinfo")
                {
                    // partialInfo needs both the constructionInfo and the partialInfo settings,
                    // the same pair DataImportAllowed_PartialInfo combines.
                    return DentalData.Config.ApplicationSettings.NestingConstructionInfoImportAllowed && DentalData.Config.ApplicationSettings.NestingPartialInfoImportAllowed;
                }
                else if (ext == ".inf")
                {
                    return DataImportAllowed_INF;
                }
                else if (ext == ".cam")
                {
                    return DataImportAllowed_CAM;
                }
                else if (ext == ".hdpp")
                {
                    return DataImportAllowed_HDPP;
                }
                else
                {
                    // Remaining extensions go to the nesting support check; the second argument is
                    // always true here, since the branch above has already returned whenever
                    // external STL import is enabled.
                    return Nesting.IsSupportedImportFileType(fname, !DentalData.Config.ApplicationSettings.NestingExternalSTLImportAllowed, true);
                }
            }
            catch (Exception)
            {
            }
            // Reached only when an exception was swallowed above.
            return false;
        }
        /// <summary>
        /// Collects valid file names from a WinForms drop; with resolveToMeshFiles set, the names
        /// are expanded by the list overload, otherwise the filtered drop names are returned as
        /// they are.
        /// </summary>
        public static List<string> FetchFilesToLoad(System.Windows.Forms.DragEventArgs? e, bool resolveToMeshFiles)
        {
            List<string> fis = new List<string>();
            try
            {
                if (e == null)
                {
                    return fis;
                }

                // FileDrop data arrives as an object array; entries that are null, not strings or
                // empty are skipped one by one rather than failing the whole drop.
                Array? drop_data_files = e.Data.GetData(System.Windows.Forms.DataFormats.FileDrop) as Array;
                if (drop_data_files != null)
                {
                    foreach (object? o in drop_data_files)
                    {
                        if (o == null)
                        {
                            continue;
                        }
                        string? fname = o as string;
                        if (fname == null || fname == "")
                        {
                            continue;
                        }
                        if (IsValidDragDropFileName(fname))
                        {
                            fis.Add(fname);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // On an exception the names gathered so far are returned unresolved, even if
                // resolveToMeshFiles was requested.
                return fis;
            }
            if (!resolveToMeshFiles)
            {
                return fis;
            }
            return FetchFilesToLoad(fis);
        }

        /// <summary>
        /// Handle WPF drag drop
        /// </summary>
        public static List<string> FetchFilesToLoad(System.Windows.DragEventArgs? e, bool resolveToMeshFiles)
        {
            List<string> fis = new List<string>();
            try
            {
                if (e == null)
                {
                    return fis;
                }
                // GetDataPresent filters out drops of other formats, which leave the list empty.
                if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
                {
                    string[]? arr = null;
                    try
                    {
                        // The autoconvert flag lets WPF convert compatible formats to a file list;
                        // a failure in this inner block is swallowed so the names already added
                        // still go through resolution below, unlike failures caught by the outer
                        // handler.
                        arr = e.Data.GetData(System.Windows.DataFormats.FileDrop, true) as string[];
                        if (arr != null)
                        {
                            foreach (string? fname in arr)
                            {
                                if (fname == null || fname == "")
                                {
                                    continue;
                                }
                                if (IsValidDragDropFileName(fname))
                                {
                                    fis.Add(fname);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
                return fis;
            }
            if (!resolveToMeshFiles)
            {
                return fis;
            }
            return FetchFilesToLoad(fis);
        }

        /// <summary>
        /// The type list is split on ';' and matched by exact, case-sensitive array lookup with no
        /// trimming: "WIZ4;D3S" gives true, while "wiz30" or " D3S" gives false.
        /// </summary>
        public static bool DataImportAllowed_INF
        {
            get
            {
                // External STL import acts as a master switch; without it the type list is not
                // read.
                if (!DentalData.Config.ApplicationSettings.NestingExternalSTLImportAllowed)
                {
                    return false;
                }
                string stlImportTypes = DentalData.Config.ApplicationSettings.NestingExternalSTLDataImportTypesAllowed;
                if (String.IsNullOrEmpty(stlImportTypes))
                {
                    return false;
                }
                string[] arr = stlImportTypes.Split(';');
                if (arr.Contains("*"))
                {
                    return true;
                }
                if (arr.Contains("WIZ30"))
                {
                    return true;
                }
                if (arr.Contains("D3S"))
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Both the external STL switch and the dedicated HDPP setting must be on.
        /// </summary>
        public static bool DataImportAllowed_HDPP
        {
            get
            {
                if (!DentalData.Config.ApplicationSettings.NestingExternalSTLImportAllowed)
                {
                    return false;
                }
                if (!DentalData.Config.ApplicationSettings.NestingDataImportAllowHDPP)
                {
                    return false;
                }
                return true;
            }
        }
        public static bool DataImportAllowed_ConstructionInfo
        {
            get
            {
                return DentalData.Config.ApplicationSettings.NestingConstructionInfoImportAllowed;
            }
        }

        public static bool DataImportAllowed_3OX
        {
            get
            {
                return ApplicationSettings.Nesting3OXImportAllowed;
            }
        }

        public static bool DataImportAllowed_PartialInfo
        {
            get
            {
                return DentalData.Config.ApplicationSettings.NestingConstructionInfoImportAllowed && DentalData.Config.ApplicationSettings.NestingPartialInfoImportAllowed;
            }
        }

        /// <summary>
        /// Same parsing as DataImportAllowed_INF, but only "*" or "WIZ4" enables .cam files.
        /// </summary>
        public static bool DataImportAllowed_CAM
        {
            get
            {
                if (!DentalData.Config.ApplicationSettings.NestingExternalSTLImportAllowed)
                {
                    return false;
                }
                string stlImportTypes = DentalData.Config.ApplicationSettings.NestingExternalSTLDataImportTypesAllowed;
                if (String.IsNullOrEmpty(stlImportTypes))
                {
                    return false;
                }
                string[] arr = stlImportTypes.Split(';');
                if (arr.Contains("*"))
                {
                    return true;
                }
                if (arr.Contains("WIZ4"))
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Matches a reader descriptor against the semicolon-separated type list without reading
        /// the external STL master switch; an empty descriptor or an empty list gives false, so the
        /// HDPP fallback below needs a non-empty list.
        /// </summary>
        public static bool DataCAMReaderDescriptorAllowed(string CAMReaderDescriptor)
        {
            if (String.IsNullOrEmpty(CAMReaderDescriptor))
            {
                return false;
            }
            string stlImportTypes = DentalData.Config.ApplicationSettings.NestingExternalSTLDataImportTypesAllowed;
            if (String.IsNullOrEmpty(stlImportTypes))
            {
                return false;
            }
            string[] arr = stlImportTypes.Split(';');
            if (arr.Contains("*"))
            {
                return true;
            }
            foreach (string s in arr)
            {
                string? s2 = s.ToUpperInvariant();
                // Entries compare case-insensitively here, unlike the exact lookups in the
                // DataImportAllowed properties; ix marks the first '*' for prefix matching.
                int ix = s2.IndexOf("*");
                if (s2.Equals(CAMReaderDescriptor.ToUpperInvariant()))
                {
                    return true;
                }
                else if (ix >= 0)
                {
                    // Only the text before the first star is compared and anything after it is
                    // ignored: for entry "camreader*" ix is 9, and descriptor "CAMReaderWIZ4" has
                    // the prefix "CAMReader", which upper-cases to "CAMREADER" and matches. The
                    // length check keeps Substring in range for shorter descriptors.
                    if (CAMReaderDescriptor.Length >= ix)
                    {
                        string? s3 = s2.Substring(0, ix);
                        string? crdSub = CAMReaderDescriptor.Substring(0, ix);
                        if (s3.Equals(crdSub.ToUpperInvariant()))
                        {
                            return true;
                        }
                    }
                }
            }
            // Descriptors starting with "CAMReaderHDPP" are also accepted when the HDPP setting is
            // on, even if the list does not name them.
            if (CAMReaderDescriptor.StartsWith("CAMReaderHDPP") && DentalData.Config.ApplicationSettings.NestingDataImportAllowHDPP)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Expands candidate paths into concrete files to load, appending results in input order
        /// without removing duplicates; a null or empty input gives an empty list, and entries that
        /// resolve to nothing add no files.
        /// </summary>
        public static List<string> FetchFilesToLoad(List<string>? originalFileList)
        {
            List<string> fis = new List<string>();

            if (originalFileList == null || originalFileList.Count == 0)
            {
                return fis;
            }
            foreach (string fi in originalFileList)
            {
                string? fiNext = fi;
                // A path with no extension is skipped here, including a directory whose name has
                // no dot, so only directory names that carry an extension reach the folder branch
                // below.
                string? ext = Path.GetExtension(fiNext).ToLowerInvariant();
                if (ext == null || ext == "")
                {
                    continue;
                }
                // resolve .dentalCAD and .dentalProject and .constructionInfo to multifile imports
                else if (ext == ".dentalcad" || ext == ".dentalnesting")
                {
                    // Scene files are passed through without an existence check.
                    fis.Add(fiNext);
                }
                else
                {
                    if (!File.Exists(fiNext))
                    {
                        Trace.WriteLine("Nesting.FetchFilesToLoadMissingFile:" + fiNext + ")");
                    }
                    else
                    {
                        Trace.WriteLine("Nesting.FetchFilesToLoadExistingFile:" + fiNext + ")");
                    }
                    // For a folder, the constructionInfo files at its top level are expanded
                    // first, and their listed names are taken relative to the folder.
                    if (Directory.Exists(fiNext) && !File.Exists(fiNext))
                    {
                        bool classicConstructionInfoImport = false;
                        if (DentalData.Config.ApplicationSettings.NestingConstructionInfoImportAllowed)
                        {
                            foreach (string f in Directory.GetFiles(fiNext, "*.constructionInfo", SearchOption.TopDirectoryOnly))
                            {
                                foreach (string? f2 in LoadConstructionInfoFileList(f, true) ?? new List<string>())
                                {
                                    // Listed names are appended to the folder path with a
                                    // backslash separator.
                                    string? f3 = fiNext + "\\" + f2;
                                    if (File.Exists(f3))
                                    {
                                        // The flag is set as soon as a listed file exists, even if
                                        // its type is unsupported, and that alone suppresses the
                                        // .dentalCAD fallback.
                                        classicConstructionInfoImport = true;
                                        if (Nesting.IsSupportedImportFileType(f3, false, true))
                                        {
                                            fis.Add(f3);
                                        }
                                    }
                                }
                            }
                        }
                        if (!classicConstructionInfoImport && !classicConstructionInfoImport)
                        {
                            // Without a constructionInfo listing that names an existing file,
                            // every .dentalCAD file at the folder's top level is taken instead;
                            // subfolders are not searched.
                            foreach (string fi2 in Directory.GetFiles(fiNext, "*.dentalCAD", SearchOption.TopDirectoryOnly))
                            {
                                fis.Add(fi2);
                            }
                        }
                    }
                    else
                    {
                        // Project files are redirected to the sibling constructionInfo with the
                        // same base name, so case.dentalProject becomes case.constructionInfo;
                        // with constructionInfo import off the entry is dropped.
                        if (fiNext.ToLowerInvariant().EndsWith(".prj") || fiNext.ToLowerInvariant().EndsWith(".dentalproject"))
                        {
                            if (!DentalData.Config.ApplicationSettings.NestingConstructionInfoImportAllowed)
                            {
                                continue;
                            }
                            fiNext = Path.ChangeExtension(fiNext, ".constructionInfo");
                        }

                        ext = Path.GetExtension(fiNext).ToLowerInvariant();
                        if (!File.Exists(fiNext))
                        {
                            // A missing file can be recovered only if it is a constructionInfo
                            // path, partialInfo import is on and a same-named partialInfo file
                            // exists: a missing case.constructionInfo with case.partialInfo
                            // present continues as case.partialInfo.
                            if (ext != ".constructioninfo" || !DentalData.Config.ApplicationSettings.NestingPartialInfoImportAllowed)
                            {
                                continue;
                            }
                            string? partialInfoFileName = Path.ChangeExtension(fiNext, ".partialInfo");
                            if (!File.Exists(partialInfoFileName))
                            {
                                continue;
                            }
                            ext = ".partialinfo";
                            fiNext = partialInfoFileName;
                        }
                        // From here on, fiNext names a file found to exist. Info files are
                        // expanded with each listed name resolved against the info file's
                        // directory; the continue below means an info file is never added itself,
                        // even when its list is empty or null.
                        if ((DentalData.Config.ApplicationSettings.NestingConstructionInfoImportAllowed && ext == ".constructioninfo") ||
                             (DentalData.Config.ApplicationSettings.NestingPartialInfoImportAllowed && ext == ".partialinfo"))
                        {
                            Trace.WriteLine("Nesting.FetchFilesToLoadLoadConstructionInfoFileList:" + fiNext + ")");
                            List<string>? fiinfo = LoadConstructionInfoFileList(fiNext, true);
                            if (fiinfo == null || fiinfo.Count == 0)
                            {
                                Trace.WriteLine("Nesting.FetchFilesToLoadLoadConstructionInfoFileList.Failed:" + fiNext + ")");
                            }
                            else
                            {
                                Trace.WriteLine("Nesting.FetchFilesToLoadLoadConstructionInfoFileList.Succeeded:" + fiNext + " with " + fiinfo.Count + " files)");
                            }
                            foreach (string fi3 in fiinfo ?? new List<string>())
                            {
                                string? fi4 = Path.GetDirectoryName(fiNext) + "\\" + fi3;
                                if (!File.Exists(fi4))
                                {
                                    Trace.WriteLine("Nesting.FetchFilesToLoadLoadConstructionInfoFileList.MissingFile:" + fi4 + ")");
                                }
                                else if (!Nesting.IsSupportedImportFileType(fi4, false, true))
                                {
                                    Trace.WriteLine("Nesting.FetchFilesToLoadLoadConstructionInfoFileList.UnsupportedFile:" + fi4 + ")");
                                }
                                else
                                {
                                    fis.Add(fi4);
                                }
                            }
                            continue;
                        }
                        // CAM exchange files are parsed by CAMConstructionProvider, and each
                        // construction with an allowed reader descriptor contributes at most one
                        // file: the first non-empty file name across its parts, in order.
                        if ((ext == ".cam" && DataImportAllowed_CAM) || (ext == ".inf" && DataImportAllowed_INF) || (ext == ".hdpp" && DataImportAllowed_HDPP))
                        {
                            try
                            {
                                DentalNesting.DentalCAMReaders.Importer.ParseMessageCollection messages1 = new();
                                DentalNesting.DentalCAMReaders.Importer.ParseMessageCollection messages2 = new();
                                // messages2 gathers the reader's own parse messages together with
                                // the critical messages added below.
                                List<CAMConstruction> l = CAMConstructionProvider.Load(fiNext, messages2);
                                int nGoodCAMConstructions = 0;
                                if (l != null && l.Count > 0)
                                {
                                    foreach (CAMConstruction? cc in l)
                                    {
                                        // A missing descriptor is reported but not fatal: the
                                        // empty descriptor then fails
                                        // DataCAMReaderDescriptorAllowed, and the construction is
                                        // skipped with a critical message.
                                        if (String.IsNullOrEmpty(cc.CAMReaderDescriptor))
                                        {
                                            ErrorReporting.HandleException(new Exception("CAMConstructionProvider.Load returned cc with cc.CAMReaderDescriptor not defined for " + cc.CAMReaderType?.ToString()), false);
                                        }
                                        if (!DataCAMReaderDescriptorAllowed(cc.CAMReaderDescriptor))
                                        {
                                            messages2.Add(new ParseMessage("CAMFormat not enabled for nesting: " + cc.CAMReaderDescriptor, ParseMessageType.Critical));
                                            continue;
                                        }

                                        bool usedFile = false;
                                        foreach (CAMPart cp in cc.Parts)
                                        {
                                            foreach (CAMFile cf in cp.CAMFiles)
                                            {
                                                string? fiSTL = cf.FileName;
                                                if (!String.IsNullOrEmpty(fiSTL))
                                                {
                                                    // Relative names are resolved against the folder of
                                                    // the CAM file being read.
                                                    if (!Path.IsPathRooted(fiSTL))
                                                    {
                                                        fiSTL = Path.GetDirectoryName(fiNext) + "\\" + fiSTL;
                                                    }
                                                    nGoodCAMConstructions++;
                                                    fis.Add(fiSTL);
                                                    usedFile = true;
                                                    break;
                                                }
                                            }
                                            if (usedFile)
                                            {
                                                break;
                                            }
                                        }
                                    }
                                }
                                // The collected parse messages, including rejected descriptors,
                                // are shown only when no construction yielded a file, so a partial
                                // success stays silent.
                                if (nGoodCAMConstructions == 0)
                                {
                                    messages2.Add(new ParseMessage("No CAMConstructions", ParseMessageType.Critical));
                                    string messageString = messages2.ToString();
                                    if (!String.IsNullOrEmpty(messageString))
                                    {
                                        ExoMessageBox.Show(ConfigBase.Translation["NestingDataImportWarning"] + " " + Path.GetFileNameWithoutExtension(fiNext) + " : " + Environment.NewLine +
                                            messageString, ConfigBase.Translation["Nesting"], System.Windows.MessageBoxButton.OK);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Reader exceptions are reported without rethrowing; files already
                                // added for this entry before the failure stay in the list.
                                ErrorReporting.HandleException(new Exception("CAMReaderImportException", ex), false);
                            }
                            continue;
                        }
                        // Any other existing file is kept if the nesting support check accepts it.
                        if (fiNext.ToLowerInvariant().EndsWith(".dentalcad") ||
                            Nesting.IsSupportedImportFileType(fiNext, false, true))
                        {
                            fis.Add(fiNext);
                        }
                    }
                }
            }
            return fis;
        }

        /// <summary>
        /// Read a constructionInfo file, including partialInfo files
        /// </summary>
        /// <param name="cInfoFileName">Name of the input file; fails if the file does not exist</param>
        /// <returns>null if failed</returns>
        public static List<string>? LoadConstructionInfoFileList(string? cInfoFileName, bool isCaseWhereWholeConstructionInfoFileIsEnqued)
        {
            // Returns null for a missing or unreadable file, and an empty list when import is
            // disabled or the file lists nothing, so callers can tell failure from an empty
            // result. The names are returned as stored, and the callers join them with the info
            // file's directory.
            Trace.WriteLine("LoadConstructionInfoFileList(" + cInfoFileName + ") ...");
            if (cInfoFileName == null || !File.Exists(cInfoFileName))
            {
                Trace.WriteLine("LoadConstructionInfoFileList(" + cInfoFileName + ") error, file not existing");
                return null;
            }
            // With constructionInfo import off, even partialInfo files yield an empty list,
            // matching the combined check in DataImportAllowed_PartialInfo.
            if (!DentalData.Config.ApplicationSettings.NestingConstructionInfoImportAllowed)
            {
                return new List<string>();
            }
            ConstructionInfoFileXML.ConstuctionInfo? cinfo = null;
            if (Path.GetExtension(cInfoFileName).ToLowerInvariant() == ".partialinfo")
            {
                // A partialInfo file with partialInfo import off leaves cinfo null, so the method
                // returns null rather than an empty list.
                if (DentalData.Config.ApplicationSettings.NestingPartialInfoImportAllowed)
                {
                    cinfo = DentalHelperLib.PartialInfoFileReader.LoadExistingConstructionInfo(cInfoFileName, true);
                }
            }
            else
            {
                // The encrypted-read setting routes reading through ConstructionInfoFileWriter;
                // otherwise the file is deserialized as plain XML, and a parse failure shows a
                // message and returns null.
                if (DentalData.Config.ApplicationSettings.NestingConstructionInfoImportAllowEncryptedRead)
                {
                    cinfo = DentalData.ConstructionInfoFileWriter.LoadExistingConstructionInfo(cInfoFileName, true);
                }
                else
                {
                    try
                    {
                        XmlSerializer serializer = ConfigBase.GetXmlSerializer(typeof(ConstructionInfoFileXML.ConstuctionInfo));
                        using (StreamReader sr = new StreamReader(cInfoFileName))
                        {
                            cinfo = serializer.Deserialize(sr) as ConstructionInfoFileXML.ConstuctionInfo;
                        }
                    }
                    catch (Exception)
                    {
                        ExoMessageBox.Show(ConfigBase.Translation["ErrorInvalidConstructionInfoFile"] + " : " + cInfoFileName);
                        return null;
                    }
                }
            }
            if (cinfo == null)
            {
                return null;
            }
            try
            {
                if (cinfo.ConstructionFileList != null && cinfo.ConstructionFileList.Count > 0)
                {
                    List<string> files = new List<string>();
                    foreach (ConstructionInfoFileXML.ConstructionFile cf in cinfo.ConstructionFileList)
                    {
                        // Parts that are not ProstheticTooth are always listed. A ProstheticTooth
                        // part is listed only when loading prosthetic teeth is enabled and the
                        // blank-holder rule does not exclude it. With that rule on, a part naming
                        // exactly one tooth is skipped if the construction's tooth list has that
                        // tooth with its blank holder alignment matrix specified. For example,
                        // ToothNumbers [11] with tooth 11 flagged is skipped, while ToothNumbers
                        // [11, 12] is kept.
                        if (cf.PartType != "ProstheticTooth" ||
                            (DentalData.Config.ApplicationSettings.TotalProsthesisNestingLoadProstheticTeethFromConstructionInfo &&
                                (!DentalData.Config.ApplicationSettings.TotalProsthesisNestingLoadProstheticTeethFromConstructionInfoUnlessTheyAreSingleToothWithBlankHolderMatrix ||
                                cf.ToothNumbers == null || cf.ToothNumbers.Count != 1 || cinfo.Teeth == null || !cinfo.Teeth.Any(t => cf.ToothNumbers.Contains(t.Number) && t.ProstheticToothBlankHolderAlignmentMatrixSpecified))))
                        {
                            // Material filtering needs a non-blank material, both 3D-print
                            // exclusion settings set to true and a non-blank regex; a part whose
                            // material matches is left out and a trace line is written.
                            if (!string.IsNullOrWhiteSpace(cf.Material) && DentalData.Config.ApplicationSettings.NestingNeverEnqueuePartsWhereMaterialMatchesMaterial3DPrintRegex == true && DentalData.Config.ApplicationSettings.NestingNeverEnqueuePartsWhereMaterialMatchesMaterial3DPrintAlsoInConstructionInfoImport == true && !string.IsNullOrWhiteSpace(DentalData.Config.ApplicationSettings.Material3DPrintRegex))
                            {
                                if (DentalData.Config.ApplicationSettings.IsMaterial3DPrintRegexMatch(cf.Material) == true)
                                {
                                    Trace.WriteLine("ConstructionFileList ignores part due to Material3DPrintRegex: " + cf.Filename);
                                    continue;
                                }
                            }
                            files.Add(cf.Filename);
                        }
                    }
                    Trace.WriteLine("LoadConstructionInfoFileList(" + cInfoFileName + ") resulted in " + files.Count + " entries.");
                    return files;
                }
                else
                {
                    // An empty or missing file list falls through to return an empty list rather
                    // than null.
                    Trace.WriteLine("LoadConstructionInfoFileList(" + cInfoFileName + ") failed because ConstructionFileList is empty");
                }
            }
            catch (Exception)
            {
                // An exception while building the list shows the invalid-file message and gives
                // null, discarding any names gathered so far.
                ExoMessageBox.Show(ConfigBase.Translation["ErrorInvalidConstructionInfoFile"] + " : " + cInfoFileName);
                return null;
            }
            return new List<string>();
        }
    }
}
