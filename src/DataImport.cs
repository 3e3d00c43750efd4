/*
 * Decides which dropped or listed files may be imported for nesting, and expands them into a flat
 * list of geometry file paths. The WinForms and WPF drag-drop overloads of FetchFilesToLoad pull
 * file names from the event data and filter each one through IsValidDragDropFileName. If asked,
 * they hand the list to the List<string> overload, which resolves folders and project,
 * construction info, partial info, 3OX and CAM/INF/HDPP files into the files they reference. The
 * permission properties and DataCAMReaderDescriptorAllowed read ApplicationSettings, including a
 * semicolon-separated list of allowed import types in which "*" opens every type.
 * LoadConstructionInfoFileList reads a construction info file and filters its entries by
 * prosthetic tooth and 3D-print material rules. Most failures are swallowed, traced or shown in a
 * message box, and they yield false, null or a shorter list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Xml.Serialization;
using ConstructionInfoFileXML;
using DentalNesting.DentalCAMReaders.Importer;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using DentalNesting.DentalCAMReaders.CAMReader3OX;
namespace DentalNesting
{
    public partial class DataImport
    {
        /// <summary>
        /// Returns true only for an existing file whose extension passes the permission checks
        /// below. File.Exists is false for a directory, so a dropped folder path yields false here.
        /// The order of checks matters: once NestingExternalSTLImportAllowed is on, every existing
        /// file with an extension is accepted before the per-type checks run, so those checks only
        /// decide anything when that setting is off.
        /// </summary>
        public static bool IsValidDragDropFileName(string fname)
        {
            if (fname == null || fname == "")
                return false;
            // Exceptions from the path and file calls are caught below, and the method then
            // returns false.
            try
            {
                if (!File.Exists(fname))
                    return false;
                string ext = Path.GetExtension(fname).ToLowerInvariant();
                // GetExtension returns "" for a path like "C:\data\case" with no dot in its last
                // segment, so such files are rejected.
                if (ext == null || ext == "")
                    return false;
                // These native formats are accepted whatever the settings are.
                if (ext == ".dentalcad" || ext == ".dentalnesting")
                    return true;
                if (ApplicationSettings.NestingExternalSTLImportAllowed)
                    return true;
                // A .dentalproject file is accepted here, but FetchFilesToLoad later swaps it for
                // the .constructionInfo file beside it.
                if (ext == ".dentalproject" || ext == ".constructioninfo")
                    return ApplicationSettings.NestingConstructionInfoImportAllowed;
                if (ext == ".3ox")
                    return ApplicationSettings.Nesting3OXImportAllowed;
                // Partial info needs both flags, the same rule as DataImportAllowed_PartialInfo.
                if (ext == ".partialinfo")
                    return (ApplicationSettings.NestingConstructionInfoImportAllowed && ApplicationSettings.NestingPartialInfoImportAllowed);
                if (ext == ".inf")
                    return DataImportAllowed_INF;
                if (ext == ".cam")
                    return DataImportAllowed_CAM;
                if (ext == ".hdpp")
                    return DataImportAllowed_HDPP;
                // Every other extension is left to Nesting.IsSupportedImportFileType. The second
                // argument is always true at this point, because the check on
                // NestingExternalSTLImportAllowed above has already returned when that setting is
                // on.
                return Nesting.IsSupportedImportFileType(fname, !ApplicationSettings.NestingExternalSTLImportAllowed, true);
            }
            catch (Exception) { }
            // Reached only when an exception was caught.
            return false;
        }

        /// <summary>
        /// WinForms overload. It reads the FileDrop data, keeps each non-empty string that passes
        /// IsValidDragDropFileName, and resolves the result through the List&lt;string&gt; overload
        /// only when resolveToMeshFiles is set. If an exception is thrown, the names collected so
        /// far are returned without resolution.
        /// </summary>
        public static List<string> FetchFilesToLoad(System.Windows.Forms.DragEventArgs e, bool resolveToMeshFiles)
        {
            List<string> list = new List<string>();
            try
            {
                if (e == null)
                    return list;

                // The "as" cast gives null when the data is missing or is not an array, so the
                // list then stays empty.
                Array ar = e.Data.GetData(System.Windows.Forms.DataFormats.FileDrop) as Array;
                if (ar != null)
                {
                    foreach (object o in ar)
                    {
                        string fstring = o as string;
                        if (fstring != null && fstring != "" && IsValidDragDropFileName(fstring))
                            list.Add(fstring);
                    }
                }
            }
            catch (Exception) { return list; }
            if (!resolveToMeshFiles)
                return list;
            else // (resolveToMeshFiles)
                return FetchFilesToLoad(list);
        }

        /// <summary>
        /// WPF overload with the same filtering. It checks GetDataPresent first, and its inner
        /// catch swallows a failed cast or read, so resolution still runs on whatever was gathered
        /// before the failure.
        /// </summary>
        public static List<string> FetchFilesToLoad(System.Windows.DragEventArgs e, bool resolveToMeshFiles)
        {
            List<string> list = new List<string>();
            try
            {
                if (e == null)
                    return list;
                if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
                {
                    string[] ar = null;
                    try
                    {
                        // The explicit cast throws when the data is not a string array. The inner
                        // catch handles that and leaves the list as it was.
                        ar = (string[])(e.Data.GetData(System.Windows.DataFormats.FileDrop, true));
                        if (ar != null)
                        {
                            foreach (object o in ar)
                            {
                                string fstring = o as string;
                                if (fstring != null && fstring != "" && IsValidDragDropFileName(fstring))
                                    list.Add(fstring);
                            }
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { return list; }
            if (!resolveToMeshFiles)
                return list;
            else // (resolveToMeshFiles)
                return FetchFilesToLoad(list);
        }

        /// <summary>
        /// Needs external STL import switched on and the allowed-type list to hold "*", "WIZ30" or
        /// "D3S" as a whole entry. Entries are compared exactly and case-sensitively, with no
        /// trimming. For example, "WIZ4;D3S" gives true, while "wiz30" or "WIZ30 ;X" gives false.
        /// </summary>
        public static bool DataImportAllowed_INF
        {
            get
            {
                if (!ApplicationSettings.NestingExternalSTLImportAllowed)
                    return false;

                string txt = ApplicationSettings.NestingExternalSTLDataImportTypesAllowed;
                if (string.IsNullOrEmpty(txt))
                    return false;

                string[] importAllowedTypeNames = txt.Split(';');
                if (importAllowedTypeNames.Contains("*"))
                    return true;
                else if (importAllowedTypeNames.Contains("WIZ30"))
                    return true;
                else if (importAllowedTypeNames.Contains("D3S"))
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// HDPP needs both external STL import and the HDPP-specific setting.
        /// </summary>
        public static bool DataImportAllowed_HDPP
        {
            get
            {
                if (!ApplicationSettings.NestingExternalSTLImportAllowed)
                    return false;

                if (!ApplicationSettings.NestingDataImportAllowHDPP)
                    return false;

                return true;
            }
        }

        public static bool DataImportAllowed_ConstructionInfo
        {
            get
            {
                return ApplicationSettings.NestingConstructionInfoImportAllowed;
            }
        }

        public static bool DataImportAllowed_3OX
        {
            get
            {
                return ApplicationSettings.Nesting3OXImportAllowed;
            }
        }

        /// <summary>
        /// Same two-flag rule that IsValidDragDropFileName applies to .partialinfo.
        /// </summary>
        public static bool DataImportAllowed_PartialInfo
        {
            get
            {
                return (ApplicationSettings.NestingConstructionInfoImportAllowed && ApplicationSettings.NestingPartialInfoImportAllowed);
            }
        }

        /// <summary>
        /// Same scheme as DataImportAllowed_INF, but only "*" or "WIZ4" opens CAM files.
        /// </summary>
        public static bool DataImportAllowed_CAM
        {
            get
            {
                if (!ApplicationSettings.NestingExternalSTLImportAllowed)
                    return false;

                string txt = ApplicationSettings.NestingExternalSTLDataImportTypesAllowed;
                if (string.IsNullOrEmpty(txt))
                    return false;

                string[] importAllowedTypeNames = txt.Split(';');
                if (importAllowedTypeNames.Contains("*"))
                    return true;
                else if (importAllowedTypeNames.Contains("WIZ4"))
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Check if the given CAM reader descriptor is enabled/allowed for nesting import.
        /// </summary>
        public static bool DataCAMReaderDescriptorAllowed(string CAMReaderDescriptor)
        {
            // Unlike the properties above, this does not check NestingExternalSTLImportAllowed.
            // Each entry is compared case-insensitively with the whole descriptor. An entry that
            // contains an asterisk matches when the text before its first asterisk equals the
            // descriptor's prefix of the same length, and any text after the asterisk is ignored.
            // For example, entry "abc*" gives iDotStar 3, and descriptor "ABC12" has prefix "ABC",
            // so it matches. The length check skips descriptors shorter than that prefix, which
            // keeps Substring from throwing.
            if (string.IsNullOrEmpty(CAMReaderDescriptor))
                return false;
            string txt = ApplicationSettings.NestingExternalSTLDataImportTypesAllowed;
            if (string.IsNullOrEmpty(txt))
                return false;

            string[] importAllowedTypeNames = txt.Split(';');
            if (importAllowedTypeNames.Contains("*"))
                return true;

            foreach (string requestedVersionLogic in importAllowedTypeNames)
            {
                string requestedUpper = requestedVersionLogic.ToUpperInvariant();
                int iDotStar = requestedUpper.IndexOf('*');
                if (requestedUpper.Equals(CAMReaderDescriptor.ToUpperInvariant()))
                {
                    // Exact (current) version request hit:
                    return true;
                }
                else if (iDotStar >= 0 && CAMReaderDescriptor.Length >= iDotStar)
                {
                    // Requested type - when reduced to name version, less the asterisk, 
                    // fully matches the substring portion at the truncated length:
                    string left = requestedUpper.Substring(0, iDotStar);
                    string test = CAMReaderDescriptor.Substring(0, iDotStar);
                    if (left.Equals(test.ToUpperInvariant()))
                        return true;
                }
            }

            // Not explicitly cleared - check for defaults:
            if (CAMReaderDescriptor.StartsWith("CAMReaderHDPP") && ApplicationSettings.NestingDataImportAllowHDPP)
                return true;

            return false;
        }


        /// <summary>
        /// Turns each input path into zero or more file paths, in input order and without removing
        /// duplicates. Native .dentalcad and .dentalnesting paths pass straight through. Folders
        /// are scanned. Project files are mapped to construction info. Construction info, partial
        /// info and 3OX files are expanded into the files they list. CAM/INF/HDPP files contribute
        /// one geometry file per construction. Anything else is kept only if it is a supported
        /// import type.
        /// </summary>
        public static List<string> FetchFilesToLoad(List<string> originalFileList)
        {
            List<string> list = new List<string>();
            if (originalFileList == null || originalFileList.Count == 0) return list;

            foreach (string fname in originalFileList)
            {
                string f = fname;
                // Paths without an extension are skipped here. This includes folder paths whose
                // last segment has no dot, so the folder branch below only sees folder names that
                // contain a dot.
                string ext = Path.GetExtension(f).ToLowerInvariant();
                if (ext == null || ext == "")
                    continue;
                else if (ext == ".dentalcad" || ext == ".dentalnesting")
                    list.Add(f);
                else
                {
                    // These traces only log whether the path exists, and they do not change the
                    // result.
                    if (!File.Exists(f))
                        Trace.WriteLine("Nesting.FetchFilesToLoadMissingFile:" + f + ")");
                    else
                        Trace.WriteLine("Nesting.FetchFilesToLoadExistingFile:" + f + ")");

                    // Drop a folder containing at least a single .3OX?...
                    if (Directory.Exists(f) && !File.Exists(f))
                    {
                        // Set as soon as any referenced file exists, even if its type is
                        // unsupported, and it then suppresses the 3OX and .dentalCAD scans.
                        bool loadedFrom3OX = false;
                        if (ApplicationSettings.NestingConstructionInfoImportAllowed)
                        {
                            foreach (string file in Directory.GetFiles(f, "*.constructionInfo", SearchOption.TopDirectoryOnly))
                            {
                                // A null result (a missing or unreadable file) is treated as an
                                // empty list.
                                List<string> files = LoadConstructionInfoFileList(file, true) ?? new List<string>();
                                foreach (string relative in files)
                                {
                                    // Entries are joined to the folder path with a backslash, as
                                    // stored and without normalization.
                                    string test = f + "\\" + relative;
                                    if (File.Exists(test))
                                    {
                                        loadedFrom3OX = true;
                                        if (Nesting.IsSupportedImportFileType(test, false, true))
                                        {
                                            list.Add(test);
                                        }

                                    }
                                }

                            }
                        }

                        // 3OX files are read only when construction info produced no existing
                        // file.
                        if (!loadedFrom3OX && ApplicationSettings.Nesting3OXImportAllowed)
                        {
                            foreach (string file in Directory.GetFiles(f, "*.3ox", SearchOption.TopDirectoryOnly))
                            {
                                List<string> files = ConstructionInfoImportFrom3OX.LoadFileNamesFrom3OX(file, true);
                                foreach (string relative in files)
                                {
                                    string test = f + "\\" + relative;
                                    if (File.Exists(test))
                                    {
                                        loadedFrom3OX = true;
                                        if (Nesting.IsSupportedImportFileType(test, false, true))
                                        {
                                            list.Add(test);
                                        }

                                    }
                                }

                            }
                        }

                        // Drop a folder containing at least a single .dentalCAD ?...
                        if (!loadedFrom3OX)
                        {
                            // Last resort for a folder: every top-level .dentalCAD file is added
                            // without further checks.
                            foreach (string file in Directory.GetFiles(f, "*.dentalCAD", SearchOption.TopDirectoryOnly))
                            {
                                list.Add(file);
                            }
                        }
                    }

                    // Drop a .constructionInfo file, or .prj file
                    else
                    {
                        // A .prj or .dentalproject path is replaced by its sibling
                        // .constructionInfo path, for example "case.prj" becomes
                        // "case.constructionInfo". It is skipped entirely when construction info
                        // import is off.
                        if (f.ToLowerInvariant().EndsWith(".prj") || f.ToLowerInvariant().EndsWith(".dentalproject"))
                        {
                            if (!ApplicationSettings.NestingConstructionInfoImportAllowed)
                                continue;
                            else
                                f = Path.ChangeExtension(f, ".constructionInfo");
                        }

                        string ext0 = Path.GetExtension(f).ToLowerInvariant();
                        // When the file is missing, only a construction info path may fall back to
                        // the .partialInfo file beside it, for example "case.constructionInfo" to
                        // "case.partialInfo". Any other missing path is skipped.
                        if (!File.Exists(f))
                        {
                            if (ext0 != ".constructioninfo" || !ApplicationSettings.NestingPartialInfoImportAllowed)
                                continue;
                            string f2 = Path.ChangeExtension(f, ".partialInfo");
                            if (!File.Exists(f2))
                                continue;
                            ext0 = ".partialinfo";
                            f = f2;
                        }

                        // ext0 is lower case, so mixed-case extensions match. The branches are
                        // tried in order, and a construction info or 3OX file whose import is
                        // switched off falls through to the final else, where it is kept only if
                        // Nesting.IsSupportedImportFileType accepts it.
                        if ((ApplicationSettings.NestingConstructionInfoImportAllowed && ext0 == ".constructioninfo") ||
                            (ApplicationSettings.NestingPartialInfoImportAllowed && ext0 == ".partialinfo"))
                        {
                            // .constructionInfo file found!  Get the relative filenames, sub-construct the abs pathname and Enqueue one at a time:
                            List<string> rFiles = null;
                            Trace.WriteLine("Nesting.FetchFilesToLoadLoadConstructionInfoFileList:" + f + ")");
                            // A null result is traced as a failure and then iterated as an empty
                            // list.
                            rFiles = LoadConstructionInfoFileList(f, true);

                            if (rFiles == null || rFiles.Count == 0)
                                Trace.WriteLine("Nesting.FetchFilesToLoadLoadConstructionInfoFileList.Failed:" + f + ")");
                            else
                                Trace.WriteLine("Nesting.FetchFilesToLoadLoadConstructionInfoFileList.Succeeded:" + f + " with " + rFiles.Count.ToString() + " files)");

                            foreach (string relativeFileName in rFiles ?? new List<string>())
                            {
                                // Listed names are taken relative to the folder of the
                                // construction info file. Missing or unsupported files are traced
                                // and left out.
                                string absFileName = Path.GetDirectoryName(f) + "\\" + relativeFileName;
                                if (!File.Exists(absFileName))
                                    Trace.WriteLine("Nesting.FetchFilesToLoadLoadConstructionInfoFileList.MissingFile:" + absFileName + ")");
                                else if (!Nesting.IsSupportedImportFileType(absFileName, false, true))
                                    Trace.WriteLine("Nesting.FetchFilesToLoadLoadConstructionInfoFileList.UnsupportedFile:" + absFileName + ")");
                                else
                                    list.Add(absFileName);
                            }

                        }

                        else if (ApplicationSettings.Nesting3OXImportAllowed && ext0 == ".3ox")
                        {
                            List<string> rFiles = null;
                            Trace.WriteLine("Nesting.FetchFilesToLoadLoad3OXFileList:" + f + ")");
                            rFiles = ConstructionInfoImportFrom3OX.LoadFileNamesFrom3OX(f, true);

                            if (rFiles == null || rFiles.Count == 0)
                                Trace.WriteLine("Nesting.FetchFilesToLoadLoad3OXFileList.Failed:" + f + ")");
                            else
                                Trace.WriteLine("Nesting.FetchFilesToLoadLoad3OXFileList.Succeeded:" + f + " with " + rFiles.Count.ToString() + " files)");

                            foreach (string relativeFileName in rFiles)
                            {
                                if (string.IsNullOrWhiteSpace(relativeFileName)) continue;
                                // Only the file-name part of each 3OX entry is kept, so the
                                // referenced files must sit beside the 3OX file. Blank entries are
                                // skipped above.
                                string absFileName = Path.GetDirectoryName(f) + "\\" + Path.GetFileName(relativeFileName);
                                if (!File.Exists(absFileName))
                                    Trace.WriteLine("Nesting.FetchFilesToLoadLoad3OXFileList.MissingFile:" + absFileName + ")");
                                else if (!Nesting.IsSupportedImportFileType(absFileName, false, true))
                                    Trace.WriteLine("Nesting.FetchFilesToLoadLoad3OXFileList.UnsupportedFile:" + absFileName + ")");
                                else
                                    list.Add(absFileName);
                            }
                        }

                        else if ((ext0 == ".cam" && DataImportAllowed_CAM) ||
                                  (ext0 == ".inf" && DataImportAllowed_INF) ||
                                  (ext0 == ".hdpp" && DataImportAllowed_HDPP))
                        {
                            try
                            {
                                // The message collection gathers parser messages plus the
                                // rejection notes added below, and it is shown to the user only
                                // when nothing was enqueued.
                                ParseMessageCollection messages = null;
                                messages = new ParseMessageCollection();

                                List<CAMConstruction> l = CAMConstructionProvider.Load(f, messages);
                                int numLoaded = 0;
                                if (l != null && l.Count > 0)
                                {
                                    foreach (CAMConstruction cc in l)
                                    {
                                        // A construction without a descriptor is reported but not
                                        // dropped here. DataCAMReaderDescriptorAllowed then
                                        // returns false for the empty string, so the construction
                                        // is skipped with a critical message.
                                        if (string.IsNullOrEmpty(cc.CAMReaderDescriptor))
                                            ErrorReporting.HandleException(new Exception("CAMConstructionProvider.Load returned cc with cc.CAMReaderDescriptor not defined for " + cc.CAMReaderType?.ToString()), false);

                                        if (!DataCAMReaderDescriptorAllowed(cc.CAMReaderDescriptor))
                                        {
                                            messages.Add(new ParseMessage("CAMFormat not enabled for nesting: " + cc.CAMReaderDescriptor, ParseMessageType.Critical));
                                            continue;
                                        }

                                        // At most one file is taken per construction: the first
                                        // non-empty file name in the first part that has one.
                                        bool enqueued = false;
                                        // Normally, just firse file/first part is relevant for using 
                                        // the CAMReaders to automatically import geometry files during nesting:
                                        foreach (CAMPart part in cc.Parts)
                                        {
                                            foreach (CAMFile file in part.CAMFiles)
                                            {
                                                string fname = file.FileName;
                                                if (!string.IsNullOrEmpty(fname))
                                                {
                                                    // file name adjustment to actual path name:
                                                    if (!Path.IsPathRooted(fname))
                                                    {
                                                        // A relative CAM file name is resolved against the
                                                        // folder of the CAM file. Its existence is not
                                                        // checked before it is added.
                                                        fname = Path.GetDirectoryName(f) + "\\" + fname;
                                                    }

                                                    numLoaded++;
                                                    list.Add(fname);
                                                    enqueued = true;
                                                    break;
                                                }
                                            }
                                            if (enqueued)
                                                break;  // Break out of the parts loop.
                                        }
                                    }
                                }
                                // Zero happens when loading returned nothing, every descriptor was
                                // rejected, or no part had a file name. The user then sees the
                                // collected messages, headed by the translated warning and the
                                // file name.
                                if (numLoaded == 0)
                                {
                                    messages.Add(new ParseMessage("No CAMConstructions", ParseMessageType.Critical));
                                    string txt = messages.ToString();
                                    if (!string.IsNullOrEmpty(txt))
                                        SolverenMessageBox.Show(ConfigBase.Translation["NestingDataImportWarning"] + " " + Path.GetFileNameWithoutExtension(f) + " : " + Environment.NewLine + txt, ConfigBase.Translation["Nesting"], MessageBoxButton.OK);
                                }
                            }
                            catch (Exception ex)
                            {
                                // The exception is wrapped and reported with a user message, and
                                // the files added to the list so far are kept.
                                ErrorReporting.HandleException(new Exception("CAMReaderImportException", ex), suppressUserInterfaceMessage: false);
                            }
                        }

                        else if (f.ToLowerInvariant().EndsWith(".dentalcad") || Nesting.IsSupportedImportFileType(f, false, true))
                                list.Add(f);
                            // else: ignore
                        }

                }
            }
            return list;
        }

        /// <summary>
        /// Returns null when the file is missing or unreadable, or when no ConstuctionInfo was
        /// obtained. Returns an empty list when construction info import is off or the file lists
        /// no parts. Otherwise returns the filtered Filename values exactly as stored, which
        /// callers join to the folder of the file.
        /// </summary>
        public static List<string> LoadConstructionInfoFileList(string cInfoFileName, bool isCaseWhereWholeConstructionInfoFileIsEnqued)
        {
            // Translate one .constructionInfo file into a set of smaller file (.dentalCAD) names...
            Trace.WriteLine("LoadConstructionInfoFileList(" + cInfoFileName + ") ...");
            // Callers treat the null returned here as an empty list.
            if (cInfoFileName == null || !File.Exists(cInfoFileName))
            {
                Trace.WriteLine("LoadConstructionInfoFileList(" + cInfoFileName + ") error, file not existing");
                return null;
            }

            // An empty list, not null, so callers just enqueue nothing.
            if (!ApplicationSettings.NestingConstructionInfoImportAllowed)
                return new List<string>();

            ConstuctionInfo ci = null;

            // A .partialinfo file is read only when partial info import is allowed. Otherwise ci
            // stays null and the method returns null.
            if (Path.GetExtension(cInfoFileName).ToLowerInvariant() == ".partialinfo")
            {
                if (ApplicationSettings.NestingPartialInfoImportAllowed)
                    ci = PartialInfoFileReader.LoadExistingConstructionInfo(cInfoFileName, true);
            }
            else 
            {
                // Depending on the setting, the file is read either by ConstructionInfoFileWriter
                // or as plain XML through the configured serializer. A plain XML read that throws
                // shows an error box and returns null.
                if (ApplicationSettings.NestingConstructionInfoImportAllowEncryptedRead)
                    ci = ConstructionInfoFileWriter.LoadExistingConstructionInfo(cInfoFileName, true);
                else
                {
                    try
                    {
                        XmlSerializer formatter = ConfigBase.GetXmlSerializer(typeof(ConstuctionInfo));
                        using (StreamReader stream = new StreamReader(cInfoFileName))
                        {
                            ci = formatter.Deserialize(stream) as ConstuctionInfo;
                        }
                    }
                    catch (Exception)
                    {
                        SolverenMessageBox.Show(ConfigBase.Translation["ErrorInvalidConstructionInfoFile"] + " : " + cInfoFileName);
                        return null;
                    }
                }
            }

            if (ci == null)
                return null;

            try
            {
                if (ci.ConstructionFileList != null && ci.ConstructionFileList.Count > 0)
                {
                    List<string> localFileList = new List<string>();
                    foreach (ConstructionFile cf in ci.ConstructionFileList)
                    {
                        // Prosthetic tooth entries are kept only when loading them from
                        // construction info is on. When the "unless single tooth with blank holder
                        // matrix" option is also on, an entry is still skipped if it has exactly
                        // one tooth number and a matching tooth in ci.Teeth has a blank holder
                        // alignment matrix. For example, ToothNumbers [11] with tooth 11 flagged
                        // is skipped, while [11, 12] is kept. PartType is compared
                        // case-sensitively.
                        if (cf.PartType == "ProstheticTooth" && !(ApplicationSettings.TotalProsthesisNestingLoadProstheticTeethFromConstructionInfo && !(ApplicationSettings.TotalProsthesisNestingLoadProstheticTeethFromConstructionInfoUnlessTheyAreSingleToothWithBlankHolderMatrix
                            && cf.ToothNumbers != null
                               && cf.ToothNumbers.Count == 1
                               && ci.Teeth != null
                               && ci.Teeth.Any(t => cf.ToothNumbers.Contains(t.Number) && t.ProstheticToothBlankHolderAlignmentMatrixSpecified))))
                            continue;
                        // Entries are dropped when their material is not blank, both never-enqueue
                        // flags are on, the 3D-print regex setting is not blank, and
                        // IsMaterial3DPrintRegexMatch returns true.
                        if (!string.IsNullOrWhiteSpace(cf.Material) && ApplicationSettings.NestingNeverEnqueuePartsWhereMaterialMatchesMaterial3DPrintRegex && ApplicationSettings.NestingNeverEnqueuePartsWhereMaterialMatchesMaterial3DPrintAlsoInConstructionInfoImport
                            && !string.IsNullOrWhiteSpace(ApplicationSettings.Material3DPrintRegex)
                            && ApplicationSettings.IsMaterial3DPrintRegexMatch(cf.Material)==true)
                        {
                            Trace.WriteLine("ConstructionFileList ignores part due to Material3DPrintRegex: " + cf.Filename);
                            continue;
                        }
                        // The file name is added without any existence or type check.
                        // FetchFilesToLoad does those checks after joining it to the folder.
                        localFileList.Add(cf.Filename);
                    }
                    Trace.WriteLine("LoadConstructionInfoFileList(" + cInfoFileName + ") resulted in " + localFileList.Count.ToString() + " entries.");
                    return localFileList;
                }
                else
                    Trace.WriteLine("LoadConstructionInfoFileList(" + cInfoFileName + ") failed because ConstructionFileList is empty");
            }
            catch (Exception)
            {
                // An exception while filtering the entries shows the invalid-file message and
                // returns null, so no partial list escapes.
                SolverenMessageBox.Show(ConfigBase.Translation["ErrorInvalidConstructionInfoFile"] + " : " + cInfoFileName);
                return null;
            }

            // Valid ConstructionInfo file, but empty...?
            return new List<string>();
        }

    }
}
