/*
 * Turns a .3ox order exchange XML file into the application's construction-info model for one mesh
 * file of a dental construction. Load3OXFile deserializes the order and records its path.
 * FindAllCAMFileNamesAndTheirSource walks the order requests, their restoration model elements and
 * CAM files, and rebases each file name onto the order's folder. FindAndLoad3OXForConstruction
 * scans the mesh file's folder for the first order that lists that mesh.
 * ImportAsConstuctionInfoForConstruction requires exactly one matching model element, builds teeth
 * with axes and reconstruction and part types, then in two passes attaches margin curves from .pts
 * files and implant placement from ImplantDirectionPosition .xml files. Most problems during
 * conversion become newline-prefixed warnings on the result, and application settings steer type
 * mapping, matching strictness and logging.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using EnumerableExtensions;
using welnodor.Maintenance;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace DentalNesting.DentalCAMReaders.CAMReader3OX
{
    /// <summary>
    /// Every member is static and instances hold no state, so the only shared inputs are
    /// Config.ApplicationSettings and the OrderExchangeMessage passed between the methods.
    /// </summary>
    public class ConstructionInfoImportFrom3OX
    {
        /// <summary>
        /// Written into XmlLoaderConstructionInfoImportType of the ConstuctionInfo built by
        /// ImportAsConstuctionInfoForConstruction, so consumers can tell which importer produced
        /// the record.
        /// </summary>
        public static readonly string XmlLoaderConstructionInfoImportType = "3OXImport";
        /// <summary>
        /// Written into XmlLoaderName of the same result, next to the import type.
        /// </summary>
        public static readonly string XmlLoaderName = "welnodor.Nesting3OXImport";

        public ConstructionInfoImportFrom3OX()
        {

        }

        /// <summary>
        /// Decides by extension alone, lower-cased first, so "Crown.STL" counts. .stl, .obj and
        /// .ply are always accepted, and .dcm only when both Nesting3OXImportAllowForeignDataType1
        /// and AllowForeignDataType1 are on. Null, empty or whitespace names return false before
        /// Path is used. The order search uses the same test to filter CAM file names, so changing
        /// it changes which files an order is seen to contain.
        /// </summary>
        public static bool IsSupportedImportMeshFileType(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return false;
            string fileExt = Path.GetExtension(fileName).ToLowerInvariant();
            if (fileExt == ".stl" || fileExt == ".obj" || fileExt == ".ply")
                return true;
            if (fileExt == ".dcm" && (Config.ApplicationSettings.Nesting3OXImportAllowForeignDataType1 && Config.ApplicationSettings.AllowForeignDataType1))
                return true;

            return false;
        }

        /**
         * Loads the .3ox file, and searches for CAMFiles in its order requests
         * Returns a list of file names from the CAMFile objects
         */
        public static List<string> LoadFileNamesFrom3OX(string fileName, bool isCaseWhereWholeConstructionInfoFileIsEnqued)
        {
            // A blank or nonexistent path, a failed load (Load3OXFile returns null) and a null
            // name list each yield a new empty list, so callers get a list rather than null.
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
                return new List<string>();

            OrderExchangeMessage order = Load3OXFile(fileName);
            if (order == null)
                return new List<string>();

            List<string> filenames = FindAllCAMFileNames(order);
            if (filenames == null)
                return new List<string>();

            // Keeps only names whose extension IsSupportedImportMeshFileType accepts. The names
            // are full paths in the .3ox file's folder, built by the search.
            filenames = filenames.Where(x => IsSupportedImportMeshFileType(x)).ToList();

            return filenames;
        }

        /**
         * Assumes that the order has been loaded from 3ox
         */
        public static List<string> FindAllCAMFileNames(OrderExchangeMessage order3OX, string filterForThisSpecificFile = null)
        {
            // Projects the richer search result down to its keys: the rebased full paths, in the
            // order found, with the same optional filtering by filterForThisSpecificFile.
            return FindAllCAMFileNamesAndTheirSource(order3OX, filterForThisSpecificFile)
                .Select(x => x.Key).ToList();
        }

        /**
         * Assumes that the order has been loaded from 3ox
         */
        public static List<KeyValuePair<string, Tuple<OrderExchangeMessage, OrderRequest, ModelElement, CAMFile>>> FindAllCAMFileNamesAndTheirSource(OrderExchangeMessage order3OX, string filterForThisSpecificFile = null)
        {
            // Each entry pairs the rebased path (key) with its source: order, order request, model
            // element and CAMFile. The CAMFile is null when the path came from the element's
            // ModelFileName. The list also serves as the duplicate guard, because a path already
            // present is not added again.
            List<KeyValuePair<string, Tuple<OrderExchangeMessage, OrderRequest, ModelElement, CAMFile>>> list = new List<KeyValuePair<string, Tuple<OrderExchangeMessage, OrderRequest, ModelElement, CAMFile>>>();
            foreach (OrderRequest orderRequest in order3OX?.OrderRequests)
            {
                // Only restoration orders are searched. A request without Order, InnerOrder,
                // RestorationOrder or ModelElements adds nothing.
                ModelElements restorationModelElements = orderRequest.Order?.InnerOrder?.RestorationOrder?.ModelElements;
                if (restorationModelElements != null)
                {
                    if (restorationModelElements.ModelElementList != null)
                    {
                        foreach (ModelElement modelElement in restorationModelElements.ModelElementList)
                        {
                            // Elements without any type IDs are skipped entirely, including their
                            // ModelFileName fallback. As a result, the element chosen later by
                            // ImportAsConstuctionInfoForConstruction has at least one type ID when
                            // it reads TypeIDList.Length.
                            if (EnumerableExtensions.EnumerableExtensions.IsNullOrEmpty(modelElement.TypeIDs?.TypeIDList))
                                continue;

                            // Records whether this element produced at least one CAM file entry.
                            // If none did, the element's ModelFileName is tried below as a
                            // fallback.
                            bool anyAdded = false;

                            if (modelElement.CAMFiles?.CAMFileList != null)
                            {
                                foreach (CAMFile camFile in modelElement.CAMFiles.CAMFileList)
                                {
                                    string filename = camFile.Path;
                                    // Blank paths are skipped, and so are names whose rebased path
                                    // is already listed. For example, CAM paths "D:\x\Bridge.stl"
                                    // and "E:\y\Bridge.stl" both map to the same path in the
                                    // order's folder, so only the first is kept.
                                    if (string.IsNullOrWhiteSpace(filename)
                                        || list.Any(x => x.Key == Path.Combine(Path.GetDirectoryName(order3OX.XmlLoaderFullFilePath), Path.GetFileName(filename))))
                                        continue;

                                    string fileNameOnly = Path.GetFileName(filename);
                                    // For example, an order loaded from "C:\cases\Order1.3ox" with
                                    // a CAM path "D:\lab\Bridge.stl" produces the key
                                    // "C:\cases\Bridge.stl".
                                    filename = Path.Combine(Path.GetDirectoryName(order3OX.XmlLoaderFullFilePath), fileNameOnly); //ignore original path, and guess by fileName that belongs to the order. It is possible that the loaded order has different path.
                                    var camFileExt = Path.GetExtension(fileNameOnly);
                                    // Non-mesh CAM files such as .pts or .xml never enter this
                                    // list. The import passes read them later straight from the
                                    // element's CAMFileList.
                                    if (IsSupportedImportMeshFileType(fileNameOnly))
                                    {
                                        // With a filter, base names are compared without extension
                                        // and ignoring case. A filter "C:\x\bridge.stl" therefore
                                        // keeps "Bridge.stl", "Bridge.ply" and "BRIDGE.obj" alike;
                                        // the final step below narrows them by extension.
                                        if (!string.IsNullOrWhiteSpace(filterForThisSpecificFile))
                                        {
                                            var fileNameOfTheConstructionWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(fileNameOnly);
                                            if (!string.Equals(Path.GetFileNameWithoutExtension(filterForThisSpecificFile), fileNameOfTheConstructionWithoutExtension, StringComparison.OrdinalIgnoreCase))
                                            {
                                                continue;
                                            }
                                        }
                                        // Set only for entries that pass both the type check and
                                        // the filter, so an element whose meshes were all filtered
                                        // out still lets the ModelFileName fallback run.
                                        anyAdded = true;
                                        list.Add(new KeyValuePair<string, Tuple<OrderExchangeMessage, OrderRequest, ModelElement, CAMFile>>(filename, new Tuple<OrderExchangeMessage, OrderRequest, ModelElement, CAMFile>(order3OX, orderRequest, modelElement, camFile)));
                                    }
                                }
                            }
                            {
                                // Fallback source is the element's own model file name. It is used
                                // only when no CAM file of this element was added and its rebased
                                // path is not already listed.
                                string filename = modelElement.ModelFileName;

                                if (!anyAdded
                                && !string.IsNullOrWhiteSpace(filename)
                                && !list.Any(x => x.Key == Path.Combine(Path.GetDirectoryName(order3OX.XmlLoaderFullFilePath), Path.GetFileName(filename))))
                                {

                                    string fileNameOnly = Path.GetFileName(filename);
                                    // Rebased onto the order's folder in the same way as the CAM
                                    // file paths above.
                                    filename = Path.Combine(Path.GetDirectoryName(order3OX.XmlLoaderFullFilePath), fileNameOnly); //ignore original path, and guess by fileName that belongs to the order. It is possible that the loaded order has different path.
                                    var camFileExt = Path.GetExtension(fileNameOnly);
                                    if (IsSupportedImportMeshFileType(fileNameOnly))
                                    {
                                        if (!string.IsNullOrWhiteSpace(filterForThisSpecificFile))
                                        {
                                            var fileNameOfTheConstructionWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(fileNameOnly);
                                            if (!string.Equals(Path.GetFileNameWithoutExtension(filterForThisSpecificFile), fileNameOfTheConstructionWithoutExtension, StringComparison.OrdinalIgnoreCase))
                                            {
                                                // This continue applies to the model element loop
                                                // and moves on to the next element. Because this
                                                // block is the last statement of that loop, the
                                                // effect equals skipping the add.
                                                continue;
                                            }
                                        }
                                        // The null CAMFile slot marks this entry as coming from
                                        // ModelFileName rather than from a CAM file.
                                        list.Add(new KeyValuePair<string, Tuple<OrderExchangeMessage, OrderRequest, ModelElement, CAMFile>>(filename, new Tuple<OrderExchangeMessage, OrderRequest, ModelElement, CAMFile>(order3OX, orderRequest, modelElement, null)));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // When a filter matched several files sharing its base name, the list is narrowed to
            // the one with the filter's extension, but only if exactly one has it. Example: filter
            // "Bridge.stl" with Bridge.stl and Bridge.ply leaves Bridge.stl. With Bridge.ply and
            // Bridge.obj nothing matches, both stay, and the importer then rejects them as not
            // unique.
            if (!string.IsNullOrWhiteSpace(filterForThisSpecificFile) && list.Count > 1)
            {
                var listTypeFiltered = list.Where(x => string.Equals(Path.GetExtension(x.Key), Path.GetExtension(filterForThisSpecificFile), StringComparison.OrdinalIgnoreCase)).ToList();
                if (listTypeFiltered.Count == 1)
                {
                    list = listTypeFiltered;
                }
            }
            return list;
        }

        /// <summary>
        /// Deserializes the whole file into an OrderExchangeMessage. Any exception from opening,
        /// reading or parsing is reported through ErrorReporting and turns into a null result,
        /// which each caller in this class checks.
        /// </summary>
        public static OrderExchangeMessage Load3OXFile(string filePath)
        {
            try
            {
                // The session event and usage statistics are written before the file is opened, so
                // a failing load still leaves a trace of the attempt.
                ErrorReporting.AddSessionEvent($"Nesting.CAMReader.Load3OXFile(FileName=\"{filePath}\")");
                ExoAppInfo.StatisticsLogUsage("Nesting.CAMReader.Load3OXFile");

                XmlSerializer serializer = DentalConfig.ConfigBase.GetXmlSerializer(typeof(OrderExchangeMessage));
                // FileShare.ReadWrite lets the read succeed while another process still holds the
                // file open for writing.
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    OrderExchangeMessage retval = (OrderExchangeMessage)serializer.Deserialize(fileStream);
                    // Must be set before FindAllCAMFileNames runs, because the search rebases
                    // every CAM file onto the directory of this path.
                    retval.XmlLoaderFullFilePath = filePath;
                    // Only for orders with at least one request, the CAM names found are logged as
                    // bare file names joined with ";", or as "No CAM files found". The list is
                    // used only for this log line.
                    if (retval.OrderRequests?.Count > 0)
                    {
                        var camFileNames = FindAllCAMFileNames(retval);
                        string camFileNameInfoString = camFileNames.Count > 0 ? string.Join(";", camFileNames.Select(x => string.IsNullOrWhiteSpace(x) ? x : Path.GetFileName(x))) : "No CAM files found";
                        ErrorReporting.AddSessionEvent($"Nesting.CAMReader.Load3OXFileDone(FileName=\"{filePath}\", OrderSections={retval.OrderRequests.Count}, CAMFileNameCount={camFileNames.Count}, CAMFileNameList=\"{camFileNameInfoString}\")");
                    }
                    return retval;
                }
            }
            catch (Exception ex)
            {
                ErrorReporting.HandleException(new Exception("NestingDataImport.3OXReaderException", ex), true, "FileName: \"" + filePath + "\"");
            }
            return null;
        }

        /**
         * Searches for a .3ox file in the directory of the given fileName,
         * and returns a .3ox whose order includes fileName among its named CAM files.
         */
        public static KeyValuePair<string, OrderExchangeMessage>? FindAndLoad3OXForConstruction(string fileNameOfTheConstruction)
        {
            // A blank or missing construction path returns null without scanning any folder.
            if (string.IsNullOrWhiteSpace(fileNameOfTheConstruction) || !System.IO.File.Exists(fileNameOfTheConstruction))
                return null;

            try
            {
                string fileNameOfTheConstructionWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(fileNameOfTheConstruction);
                // Searches only the construction's own folder, not subfolders. Each .3ox found is
                // fully loaded, and a file that fails to load is reported by Load3OXFile and
                // skipped.
                foreach (string file in System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(fileNameOfTheConstruction), "*.3ox", System.IO.SearchOption.TopDirectoryOnly))
                {
                    OrderExchangeMessage order = Load3OXFile(file);
                    if (order != null)
                    {
                        // The construction path acts as the filter. An order matches when it lists
                        // a supported mesh with the same base name as the construction, whatever
                        // that mesh's extension.
                        var camFiles = FindAllCAMFileNames(order, fileNameOfTheConstruction);
                        if (camFiles?.Count > 0)
                        {
                            // The first matching order wins and ends the scan, so the result
                            // depends on the order in which Directory.GetFiles returns names. The
                            // pair holds the .3ox path and the already loaded order.
                            return new KeyValuePair<string, OrderExchangeMessage>(file, order);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure of the directory scan itself is reported and leads to null, the same
                // result as finding no order.
                ErrorReporting.HandleException(new Exception("NestingDataImport.FindAndLoad3OXForConstruction", ex), true, "FileName: \"" + fileNameOfTheConstruction + "\"");
            }

            return null;
        }

        /// <summary>
        /// Builds a ConstuctionInfo for one construction mesh file from the .3ox order beside it.
        /// Returns null when the file is missing, no order lists it, the match is ambiguous, or an
        /// unexpected exception escapes. Steps run in a fixed order: locate order and element, fill
        /// header fields, build teeth and axes, then import .pts margins before implant .xml data,
        /// which reads margins the .pts pass wrote.
        /// </summary>
        public static ConstructionInfoFileXML.ConstuctionInfo ImportAsConstuctionInfoForConstruction(string fileNameOfTheConstruction)
        {
            if (string.IsNullOrWhiteSpace(fileNameOfTheConstruction) || !System.IO.File.Exists(fileNameOfTheConstruction))
                return null;

            try
            {
                KeyValuePair<string, OrderExchangeMessage>? result = FindAndLoad3OXForConstruction(fileNameOfTheConstruction);
                if (result == null)
                    return null;
                string filename3ox = result.Value.Key;
                OrderExchangeMessage file3ox = result.Value.Value;
                // The .3ox base name, for example "Order1" for "C:\cases\Order1.3ox", is later
                // passed as the prefix stripped from CAM file names when their tag is read.
                string file3oxwoe = System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetFileName(filename3ox));

                // Repeats the filtered search on the loaded order to get the source tuples. An
                // empty result throws, and through the outer catch the whole import returns null.
                var camFilesFor3OX = FindAllCAMFileNamesAndTheirSource(file3ox, fileNameOfTheConstruction);
                if (camFilesFor3OX == null || camFilesFor3OX.Count == 0)
                    throw new Exception("FindAllCAMFileNamesAndTheirSourceMismatch");
                string fileNameOfTheConstructionWithoutPath = System.IO.Path.GetFileName(fileNameOfTheConstruction);
                string fileNameOfTheConstructionWOE = System.IO.Path.GetFileNameWithoutExtension(fileNameOfTheConstructionWithoutPath);
                ErrorReporting.AddSessionEvent($"Nesting.CAMReader.Convert3OXFileToConstructionInfoInMemory(FileName=\"{filename3ox}\", ForConstructionFileName=\"{fileNameOfTheConstructionWithoutPath}\")");
                ExoAppInfo.StatisticsLogUsage("Nesting.CAMReader.Convert3OXFileToConstructionInfoInMemory");
                // More than one candidate also aborts through the outer catch, for example two
                // model elements that both list "Bridge.stl". Every later field is copied from one
                // element, so that element must be unique.
                if (camFilesFor3OX.Count > 1)
                    throw new Exception("FindAllCAMFileNamesAndTheirSourceNotUnique");

                var mainCAMFileDesc = camFilesFor3OX.First();
                // Order info may be missing; ProjectName then stays null below.
                OrderInfo orderInfo = mainCAMFileDesc.Value.Item2?.Order?.InnerOrder?.RestorationOrder?.OrderInfo;
                // Item3 is the model element that listed the construction. All tooth data and the
                // CAM files read in the later passes come from it.
                ModelElement modelElement = mainCAMFileDesc.Value.Item3;

                ConstructionInfoFileXML.ConstuctionInfo retval = new ConstructionInfoFileXML.ConstuctionInfo();
                retval.XmlLoaderConstructionInfoFileName = filename3ox;
                retval.XmlLoaderConstructionInfoImportType = XmlLoaderConstructionInfoImportType;
                retval.XmlLoaderName = XmlLoaderName;
                // Starts empty. Each warning below is appended with a leading newline, so the
                // finished text begins with a line break whenever a warning exists.
                retval.XmlLoaderImportWarnings = "";

                retval.ProjectName = orderInfo?.ThreeShapeOrderNo;

                ConstructionInfoFileXML.ConstructionFile constructionFile = new ConstructionInfoFileXML.ConstructionFile();
                constructionFile.Filename = fileNameOfTheConstructionWithoutPath;
                // The index equals the list's count just before the add. It is overwritten near
                // the end with the model element's own index.
                constructionFile.ConstructionFileIndex = retval.ConstructionFileList.Count;
                retval.ConstructionFileList.Add(constructionFile);

                // Part name and material details come straight from the element; the material
                // fields stay null when Material is absent.
                constructionFile.PartName = modelElement.DisplayName;
                constructionFile.Material = modelElement.Material?.Value;
                constructionFile.MaterialName = modelElement.Material?.DisplayName;
                constructionFile.MaterialFamily = modelElement.Material?.MaterialFamily;

                // More than one type ID, or NoOfUnits above 1, marks a multi-unit construction,
                // which changes the part type chosen for each type class below.
                bool constructionHasMultipleTeethInSingleConstruction = modelElement.TypeIDs.TypeIDList.Length > 1 || modelElement.NoOfUnits > 1;
                // && binds tighter than ||, so this reads as (LinkID starts with "BarPrimary") or
                // (LinkTypeClass is "Bar"). Either one makes the construction linked, which turns
                // the default part type into Link and several reconstruction types into
                // BarConnection.
                bool constructionHasLink = modelElement.LinkID != null && modelElement.LinkID.StartsWith("BarPrimary") || modelElement.LinkTypeClass == "Bar";

                // Maps each UNN that created a tooth to that tooth. The .pts curves (ToothId) and
                // the implant .xml entries (unn) are matched against these UNN keys, not against
                // FDI numbers. A second UNN converting to an FDI number that already has a tooth
                // gets no key.
                Dictionary<int, ConstructionInfoFileXML.Tooth> toothKeyList = new Dictionary<int, ConstructionInfoFileXML.Tooth>();
                // Running sum of the normalized axes of non-pontic teeth, averaged into the bridge
                // insertion axis after the loop.
                Vec3 generalInsertionAxisFromTeeth = Vec3.Zero;
                // Separate sum for teeth classed Pontic, Gingiva or CrownPontic. It is used only
                // when the main sum gives no direction.
                Vec3 generalInsertionAxisFromTeethInsertionAxis = Vec3.Zero;

                foreach (var elementType in modelElement.TypeIDs.TypeIDList)
                {
                    int unnNumber = elementType.UNN;

                    // The UNN from the file is converted to an FDI number. Each FDI number is
                    // added to the construction file only once.
                    int toothNumber = DentalConfig.I18nProvider.GetToothNumberFDI(unnNumber);

                    if(!constructionFile.ToothNumbers.Contains(toothNumber))
                        constructionFile.ToothNumbers.Add(toothNumber);

                    if(retval.Teeth == null)
                        retval.Teeth = new List<ConstructionInfoFileXML.Tooth>();
                    // Teeth are shared by FDI number, so two type IDs with the same tooth number
                    // update one tooth. A later type ID overwrites fields such as Center or Axis
                    // that an earlier one set.
                    var toothResult = retval.Teeth.FirstOrDefault(ct => ct.Number == toothNumber);

                    if (toothResult == null)
                    {
                        // A new tooth starts without an implant. The type class switch and the
                        // later passes may raise its ImplantType.
                        toothResult = new ConstructionInfoFileXML.Tooth() { Number = toothNumber, ImplantType = ImplantType.None };
                        toothKeyList[elementType.UNN] = toothResult;
                        retval.Teeth.Add(toothResult);
                    }

                    // A position becomes the tooth center only when it is finite and non-zero;
                    // otherwise the center is left as it was.
                    if (elementType.Position != null)
                    {
                        var position = new Vec3(elementType.Position.X, elementType.Position.Y, elementType.Position.Z);
                        if (!position.isNaN_Or_Infinity && !position.isZeroVector)
                        {
                            toothResult.Center = position;
                        }
                    }
                    // InsertionDirLower is used negated if present, finite and non-zero; otherwise
                    // InsertionDirUpper is used as is if finite and non-zero. Failing both, the
                    // axis stays zero, or NaN when the lower vector was NaN, and the tooth gets no
                    // axis. Example: a lower direction (0,0,-1) gives the axis (0,0,1).
                    Vec3 axis = Vec3.Zero;
                    if (elementType.InsertionDirLower != null)
                    {
                        axis = new Vec3(elementType.InsertionDirLower.X, elementType.InsertionDirLower.Y, elementType.InsertionDirLower.Z);
                    }
                    if (!axis.isNaN_Or_Infinity && !axis.isZeroVector)
                    {
                        axis = -(axis); // ConstructionInfoFileXML.Tooth.Axis is generated in DentalCAD-Lib as the opposite of InsertionDirLower, and InsertionDirUpper, which are similar (which one is used depends if the jaw is the lower or upper jaw). Since, this dll is using the constructioninfofilexml.tooth objects, it should also be treated as the direction is the opposite of InsertionDirLower/Upper
                    }
                    else if (elementType.InsertionDirUpper != null)
                    {
                        var projX = new Vec3(elementType.InsertionDirUpper.X, elementType.InsertionDirUpper.Y, elementType.InsertionDirUpper.Z);
                        if (!projX.isNaN_Or_Infinity && !projX.isZeroVector)
                        {
                            axis = projX;
                        }
                    }
                    // This value cast from -1 remains on the tooth when the type class is empty or
                    // matches no case below.
                    toothResult.ReconstructionType = (ReconstructionType)(-1);
                    // Set for pontic-like classes so their axis is kept out of the main insertion
                    // average.
                    bool isGingivaTypeClass = false;
                    if (!string.IsNullOrWhiteSpace(elementType.TypeClass))
                    {
                        // Settings may remap the raw class first. For example, the switch sees
                        // "Pontic" for a class the user listed under
                        // Nesting3OXImportClassTypeMapToPontic.
                        string typeClass = GeneralizeTypeClassBySettings(elementType.TypeClass);
                        // Used for multi-unit or linked constructions: Link when linked, Crown
                        // otherwise. Single-unit unlinked constructions get a class-specific part
                        // type instead.
                        ToothPartType defaultToothPartType = constructionHasLink ? ToothPartType.Link : ToothPartType.Crown;
                        // Each known case overwrites constructionFile.PartType, so with several
                        // type IDs the last one with a known class decides. Example: "Crown" gives
                        // MergedPartMain for a single unlinked unit, Crown in a three-unit bridge,
                        // and Link when linked.
                        switch (typeClass)
                        {
                            case "Crown":
                                toothResult.ReconstructionType = ReconstructionType.Crown;
                                constructionFile.PartType = (constructionHasMultipleTeethInSingleConstruction || constructionHasLink ? defaultToothPartType.ToString() : ToothPartType.MergedPartMain.ToString());
                                break;
                            case "Coping":
                                // With a link the coping becomes a bar connection instead of a
                                // plain coping. Its part type follows the same multi-unit-or-link
                                // rule as crowns.
                                toothResult.ReconstructionType = constructionHasLink ? ReconstructionType.BarConnection : ReconstructionType.Coping;
                                constructionFile.PartType = (constructionHasMultipleTeethInSingleConstruction || constructionHasLink ? defaultToothPartType.ToString() : ToothPartType.MergedPartMain.ToString());
                                break;
                            case "Inlay":
                                toothResult.ReconstructionType = ReconstructionType.Inlay;
                                // Inlays and veneers ignore the link flag when choosing the part
                                // type; only multiple units switch them to the default type, which
                                // is still Link for a linked construction.
                                constructionFile.PartType = (constructionHasMultipleTeethInSingleConstruction ? defaultToothPartType.ToString() : ToothPartType.MergedPartMain.ToString());
                                break;
                            case "Veneer":
                                toothResult.ReconstructionType = ReconstructionType.Laminate;
                                constructionFile.PartType = (constructionHasMultipleTeethInSingleConstruction ? defaultToothPartType.ToString() : ToothPartType.MergedPartMain.ToString());
                                break;
                            case "Splints":
                                toothResult.ReconstructionType = ReconstructionType.BiteSplint;
                                // Bite splints always get the BiteSplint part type, whatever the
                                // unit count or link. The fallback axis below is tied to this
                                // value.
                                constructionFile.PartType = ToothPartType.BiteSplint.ToString();
                                break;
                            case "Pontic":
                            case "Gingiva":
                            case "CrownPontic": // crown on implant. the implant part will be treated vie the already imported implant library data
                                // These classes become pontics, and the flag keeps their axis from
                                // steering the bridge insertion axis.
                                toothResult.ReconstructionType = ReconstructionType.Pontic;
                                constructionFile.PartType = (constructionHasMultipleTeethInSingleConstruction || constructionHasLink ? defaultToothPartType.ToString() : ToothPartType.MergedPartMain.ToString());
                                isGingivaTypeClass = true;
                                break;
                            case "Abutment":
                                // Abutments default to cut-back abutments, or to bar connections
                                // when linked. ImplantType becomes Bar only when LinkTypeClass is
                                // "Bar"; a LinkID starting with "BarPrimary" alone leaves
                                // AbutmentForCutBack. Single-unit unlinked abutments get the
                                // ImplantIndividualized part type.
                                toothResult.ReconstructionType = constructionHasLink ? ReconstructionType.BarConnection : ReconstructionType.AbutmentForCutback;
                                constructionFile.PartType = (constructionHasMultipleTeethInSingleConstruction || constructionHasLink ? defaultToothPartType.ToString() : ToothPartType.ImplantIndividualized.ToString());
                                toothResult.ImplantType = ImplantType.AbutmentForCutBack;
                                if (constructionHasLink && modelElement.LinkTypeClass == "Bar")
                                {
                                    toothResult.ImplantType = ImplantType.Bar;
                                }
                                // Assigned before the validity check and normalization further
                                // down, so it holds the raw vector chosen above.
                                toothResult.AxisAbutmentTop = axis;
                                break;
                            case "AbutmentAnatomical":
                            case "AbutmentScrewRetainedCrown":
                                // Anatomical and screw-retained crown abutments count as crowns
                                // for reconstruction but as anatomic abutments for the implant
                                // type. They also take the raw axis as their top axis.
                                toothResult.ReconstructionType = ReconstructionType.Crown;
                                constructionFile.PartType = (constructionHasMultipleTeethInSingleConstruction || constructionHasLink ? defaultToothPartType.ToString() : ToothPartType.MergedPartMain.ToString());
                                toothResult.ImplantType = ImplantType.AnatomicAbutment;
                                toothResult.AxisAbutmentTop = axis;
                                break;
                            default:
                                // An unknown class leaves the tooth unclassified and adds a
                                // warning naming the class. The value logged as ToothUNN is the
                                // FDI number.
                                retval.XmlLoaderImportWarnings += System.Environment.NewLine + $"NestingDataImport.3OXFileUnknownTypeClass(FileName: \"{fileNameOfTheConstructionWithoutPath}\", ToothUNN={toothNumber}, TypeClass={elementType.TypeClass})";
                                break;
                        }
                    }
                    else
                    {
                        // An empty class has the same outcome as an unknown one, with its own
                        // warning.
                        retval.XmlLoaderImportWarnings += System.Environment.NewLine + $"NestingDataImport.3OXFileEmptyTypeClass(FileName: \"{fileNameOfTheConstructionWithoutPath}\", ToothUNN={toothNumber})";
                    }
                    // Only a finite non-zero axis is normalized, stored on the tooth and added to
                    // one of the two sums, so each tooth weighs equally. Example: axes (0,0,1) and
                    // (0,1,0) sum to (0,1,1), which normalizes to about (0,0.707,0.707).
                    if (!axis.isNaN_Or_Infinity && !axis.isZeroVector)
                    {
                        axis.Normalize();
                        toothResult.Axis = axis;
                        if (!isGingivaTypeClass) // isGingivaTypeClass=true, because do not use the axis of the gingipontic, it is not the real direction of the insertion an will spoil e.g. AxisInsertionForBridge.
                            generalInsertionAxisFromTeeth += axis;
                        else
                            generalInsertionAxisFromTeethInsertionAxis += axis;
                    }
                }
                // Both sums are normalized. The pontic sum replaces the main one only when the
                // main one came out zero and the pontic one did not, for example when every tooth
                // with an axis is a pontic.
                generalInsertionAxisFromTeeth.Normalize();
                generalInsertionAxisFromTeethInsertionAxis.Normalize();
                if (generalInsertionAxisFromTeeth.isZeroVector && !generalInsertionAxisFromTeethInsertionAxis.isZeroVector)
                    generalInsertionAxisFromTeeth = generalInsertionAxisFromTeethInsertionAxis;

                // If there is still no usable direction, bite splints get the Z axis, written onto
                // every tooth, with an optional warning. Other part types keep the invalid axis
                // and get a warning. The check sees the PartType set by the last known type class.
                if (generalInsertionAxisFromTeeth.isNaN_Or_Infinity || generalInsertionAxisFromTeeth.isZeroVector)                
                {
                    if (constructionFile.PartType == ToothPartType.BiteSplint.ToString())
                    {
                        generalInsertionAxisFromTeeth = Vec3.AxisZ;
                        if (Config.ApplicationSettings.Nesting3OXImportFallbackAxisForBiteSplintsWithWarning)
                            retval.XmlLoaderImportWarnings += System.Environment.NewLine + $"NestingDataImport.3OXFileAxisInsertionFallBackUsedForBiteSplint(FileName: \"{fileNameOfTheConstructionWithoutPath}\")";
                        foreach (var tooth in retval.Teeth)
                        {
                            tooth.Axis = generalInsertionAxisFromTeeth;
                        }
                    }
                    else
                    {
                        retval.XmlLoaderImportWarnings += System.Environment.NewLine + $"NestingDataImport.3OXFileAxisInsertionNotFound(FileName: \"{fileNameOfTheConstructionWithoutPath}\")";
                    }
                }
                // Whatever was found, even an invalid vector, becomes the bridge insertion axis.
                // The .pts pass also uses it to orient the boxes from which missing tooth centers
                // are derived.
                constructionFile.AxisInsertionForBridge = generalInsertionAxisFromTeeth;


                // Replaces the index assigned when the file was added to the list.
                constructionFile.ConstructionFileIndex = modelElement.ModelElementIndex;
                constructionFile.Height = modelElement.ModelHeight; // heights aren't set in this format, which we probably don't use any way

                // The engine and product fields record the element's design module and its
                // version. EngineBuild is set to -1 and StaticInfo to empty.
                retval.EngineBuildString = "3OXDesignModule: " + modelElement.DesignModule + " Version" + modelElement.DesignModuleVersion;
                retval.ProductName = modelElement.DesignModule;
                retval.StaticInfo = "";
                retval.EngineBuild = -1;
                // OrderDate is formatted with the construction file's save-time format under the
                // invariant culture, so the text does not depend on the machine locale.
                retval.SaveTime = modelElement.OrderDate.ToString(ConstructionInfoFileXML.ConstructionFile.DateTimeFormatForSaveTime, System.Globalization.CultureInfo.InvariantCulture);
                retval.ManufacturerId = modelElement.ManufacturerID;
                retval.ManufacturingProcessID = modelElement.ManufacturingProcessID;


                // import cam files
                for (int iCamTypeFileMatching = 0; iCamTypeFileMatching <= 1; iCamTypeFileMatching++)
                {
                    // Outer pass 0 imports .pts margin files and pass 1 imports
                    // ImplantDirectionPosition .xml files. Margins come first because the implant
                    // pass reads MarginScrewOnTop and MarginScrewOnImplantGeometry to shape
                    // angulated screw channels. importedMargin is reset for each pass and records
                    // whether that pass changed any tooth.
                    bool importedMargin = false;
                    // Inner round 1 takes only CAM files whose base name starts with the
                    // construction's base name. Round 0 then retries all of the element's CAM
                    // files.
                    for (int iRoundFileNameMatch = 1; iRoundFileNameMatch >= 0; iRoundFileNameMatch--)
                    { 
                        // Round 0 is skipped when round 1 already imported something. In the .pts
                        // pass it is also skipped when Nesting3OXImportCAMFileNameStrictMatch is
                        // on. Because most margin fields are filled only while empty, files
                        // matched by name in round 1 take precedence.
                        if (iRoundFileNameMatch == 0 && (importedMargin || (Config.ApplicationSettings.Nesting3OXImportCAMFileNameStrictMatch && iCamTypeFileMatching == 0)))
                            break;
                        // A model element without CAM files yields an empty sequence, so both
                        // rounds do nothing.
                        foreach (CAMFile camFile in modelElement.CAMFiles?.CAMFileList ?? Enumerable.Empty<CAMFile>())
                        {
                            if(!string.IsNullOrWhiteSpace(camFile.Path))
                            {
                                try
                                {
                                    string camFileName = Path.GetFileName(camFile.Path);
                                    string camFileNameWOE = Path.GetFileNameWithoutExtension(camFileName);
                                    // The file is resolved in the construction's folder. That is
                                    // the folder the .3ox was found in, so this matches the
                                    // rebasing done by the search.
                                    string camFileFilePath = Path.Combine(Path.GetDirectoryName(fileNameOfTheConstruction), camFileName); //ignore original path, and guess by fileName that belongs to the construction. It is possible that the loaded order has different path.
                                    // Lower-cased so that ".PTS" and ".XML" match the comparisons
                                    // below.
                                    var camFileExt = Path.GetExtension(camFile.Path.ToLowerInvariant());

                                    // Example: for construction "Bridge.stl",
                                    // "bridge_Default_11.pts" passes in round 1, while
                                    // "Order1_Default_11.pts" waits for round 0.
                                    if (iRoundFileNameMatch == 1 && !camFileNameWOE.StartsWith(fileNameOfTheConstructionWOE, StringComparison.OrdinalIgnoreCase))
                                    {
                                        continue;
                                    }

                                    // The tag decides what a file holds: for .pts the margin kind,
                                    // and for .xml whether it is an ImplantDirectionPosition file.
                                    string importedUnderscoreTagValue = ParseUnderscoreTagFromCAMFileName(file3oxwoe, fileNameOfTheConstructionWOE, camFileNameWOE);

                                    // The .pts branch runs only in pass 0 and the .xml branch only
                                    // in pass 1. Anything else, including a .pts file in pass 1,
                                    // falls into the ignore branch below.
                                    if (camFileExt == ".pts" && iCamTypeFileMatching == 0)
                                    {

                                        try
                                        {
                                            // The tag is matched case-insensitively against
                                            // MarginType names, skipping Undefined and the member
                                            // whose numeric value is 0. An empty tag means
                                            // Default, and any other unmatched tag leaves
                                            // Undefined.
                                            MarginType types = MarginType.Undefined;
                                            foreach (MarginType marginType in Enum.GetValues(typeof(MarginType)))
                                            {
                                                if (marginType == MarginType.Undefined || (int)marginType == 0/* MergedPart, no its not the default*/)
                                                    continue;
                                                string camFileTag = marginType.ToString();
                                                if (string.Equals(importedUnderscoreTagValue, camFileTag, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    types = marginType;
                                                    break;
                                                }
                                            }
                                            if (types == MarginType.Undefined && string.IsNullOrWhiteSpace(importedUnderscoreTagValue))
                                                types = MarginType.Default;
                                            // Unknown tags and the Outer and ContactAreas kinds
                                            // are not imported. They are only logged, and only
                                            // when Nesting3OXImportLogUnknownOrIgnoredCAMFiles is
                                            // set.
                                            if (types == MarginType.Undefined ||
                                                types == MarginType.Outer || types == MarginType.ContactAreas)
                                            {
                                                if (Config.ApplicationSettings.Nesting3OXImportLogUnknownOrIgnoredCAMFiles)
                                                    ErrorReporting.AddSessionEvent($"Nesting.CAMReader.Convert3OXFileToConstructionInfoInMemoryIgnoringPts(FileName=\"{filename3ox}\", ForConstructionFileName=\"{fileNameOfTheConstructionWithoutPath}\", PTSFileName: \"{camFileName}\")");
                                                continue;
                                            }
                                            // A listed but absent file is thrown here, so the
                                            // catch below turns it into a PTSImportError warning
                                            // for this file only.
                                            if(!File.Exists(camFileFilePath))
                                            {
                                                throw new FileNotFoundException();
                                            }

                                            ErrorReporting.AddSessionEvent($"Nesting.CAMReader.Convert3OXFileToConstructionInfoInMemoryLoadingPts(FileName=\"{filename3ox}\", ForConstructionFileName=\"{fileNameOfTheConstructionWithoutPath}\", PTSFileName: \"{camFileName}\")");
                                            DentalNesting.DentalCAMReaders.Importer.ParseMessageCollection allParseMessagesThatOccurred = new DentalNesting.DentalCAMReaders.Importer.ParseMessageCollection();
                                            // The .pts file is parsed by the shared reader. Its
                                            // parse messages become warnings, but the
                                            // constructions it returns are still used.
                                            List<DentalNesting.DentalCAMReaders.Importer.CAMConstruction> results = DentalNesting.DentalCAMReaders.CAMReaderD3S.D3SPTSCAMJobReader.Read(camFileFilePath, allParseMessagesThatOccurred);
                                            if (results == null)
                                                throw new Exception("PTSImportFailed");
                                            if (allParseMessagesThatOccurred.Count > 0)
                                            {
                                                foreach (var message in allParseMessagesThatOccurred)
                                                    retval.XmlLoaderImportWarnings += System.Environment.NewLine + $"NestingDataImport.3OXReaderExceptionForFileNameOfConstruction.PTSImportWarning(FileName: \"{fileNameOfTheConstructionWithoutPath}\", PTSFileName: \"{camFileName}\", Error={message})";
                                            }

                                            foreach (var camConstruction in results)
                                            {
                                                if (camConstruction.Margins?.Count > 0)
                                                {
                                                    foreach (var finishLine in camConstruction.Margins)
                                                    {
                                                        // A curve is used only when it has points and its
                                                        // ToothId is a UNN key created above. Curves for
                                                        // other teeth are dropped without a warning.
                                                        if (!finishLine.Points.IsNullOrEmpty() && toothKeyList.ContainsKey(finishLine.ToothId))
                                                        {
                                                            var toothResult = toothKeyList[finishLine.ToothId];
                                                            // A Default curve fills Margin only while Margin is
                                                            // empty and only with at least six points, so later
                                                            // curves for the same tooth do not replace it. If
                                                            // the tooth center is NaN or infinite, it is taken
                                                            // from an oriented box around the margin along the
                                                            // insertion axis.
                                                            if (types == MarginType.Default)
                                                            {
                                                                if (toothResult.Margin.IsNullOrEmpty() && finishLine.Points.Count > 5)
                                                                {
                                                                    importedMargin = true;
                                                                    toothResult.Margin = finishLine.Points;
                                                                    if(toothResult.Center.isNaN_Or_Infinity)
                                                                        toothResult.Center = new OBox3(toothResult.Margin, generalInsertionAxisFromTeeth).Center;
                                                                }
                                                                // For implant teeth the margin doubles as the
                                                                // emergence profile. This runs for every Default
                                                                // curve of the tooth, even one rejected above, so
                                                                // the two stay equal.
                                                                if (toothResult.ImplantType != ImplantType.None)
                                                                {
                                                                    toothResult.MarginEmergenceProfile = toothResult.Margin;
                                                                }
                                                                ErrorReporting.AddSessionEvent($"Nesting.CAMReader.Convert3OXFileToConstructionInfoInMemoryLoadingPtsImportedMargin(FileName=\"{filename3ox}\", ForConstructionFileName=\"{fileNameOfTheConstructionWithoutPath}\", PTSFileName: \"{camFileName}\", ToothUNN={finishLine.ToothId})");
                                                            }
                                                            else if (types == MarginType.AbutmentBase)
                                                            {
                                                                // The abutment base curve fills
                                                                // MarginImplantGeometry once, needs at least six
                                                                // points, and can supply the center in the same way
                                                                // as the default margin.
                                                                if (toothResult.MarginImplantGeometry.IsNullOrEmpty() && finishLine.Points.Count > 5)
                                                                {
                                                                    importedMargin = true;
                                                                    toothResult.MarginImplantGeometry = finishLine.Points;
                                                                    if(toothResult.Center.isNaN_Or_Infinity)
                                                                        toothResult.Center = new OBox3(toothResult.MarginImplantGeometry, generalInsertionAxisFromTeeth).Center;
                                                                }
                                                                // Counts as an import even when the base curve
                                                                // itself was rejected above.
                                                                if (toothResult.Margin != null && toothResult.MarginEmergenceProfile == null)
                                                                {
                                                                    importedMargin = true;
                                                                    toothResult.MarginEmergenceProfile = toothResult.Margin; // else it will use the artificial margin that was calculated because its missing which would not create a proper marginline
                                                                }
                                                                ErrorReporting.AddSessionEvent($"Nesting.CAMReader.Convert3OXFileToConstructionInfoInMemoryLoadingPtsImportedMarginEmergenceProfile(FileName=\"{filename3ox}\", ForConstructionFileName=\"{fileNameOfTheConstructionWithoutPath}\", PTSFileName: \"{camFileName}\", ToothUNN={finishLine.ToothId})");
                                                            }
                                                            else if (types == MarginType.BottomScrewHole)
                                                            {
                                                                // One bottom screw hole curve fills up to three
                                                                // fields: the screw-on-implant margin, the margin
                                                                // above the angulated bend and the implant geometry
                                                                // margin. Each is filled only while still empty and
                                                                // only by a curve of at least six points. The tooth
                                                                // becomes Individualized unless another implant type
                                                                // is already set.
                                                                if (toothResult.MarginScrewOnImplantGeometry.IsNullOrEmpty() && finishLine.Points.Count > 5)
                                                                {
                                                                    importedMargin = true;
                                                                    toothResult.MarginScrewOnImplantGeometry = finishLine.Points;
                                                                }
                                                                if (toothResult.MarginScrewAboveAngulatedBend.IsNullOrEmpty() && finishLine.Points.Count > 5)
                                                                {
                                                                    importedMargin = true;
                                                                    toothResult.MarginScrewAboveAngulatedBend = finishLine.Points;
                                                                }
                                                                if (toothResult.MarginImplantGeometry.IsNullOrEmpty() && finishLine.Points.Count > 5) // missing emergence profile (=> 3shape 3ox does this automatically => must gen it from margin)
                                                                {
                                                                    importedMargin = true;
                                                                    toothResult.MarginImplantGeometry = finishLine.Points;
                                                                }
                                                                if (toothResult.ImplantType == ImplantType.None)
                                                                {
                                                                    toothResult.ImplantType = ImplantType.Individualized;
                                                                }
                                                                ErrorReporting.AddSessionEvent($"Nesting.CAMReader.Convert3OXFileToConstructionInfoInMemoryLoadingPtsImportedMarginImplantScrewOnGeometry(FileName=\"{filename3ox}\", ForConstructionFileName=\"{fileNameOfTheConstructionWithoutPath}\", PTSFileName: \"{camFileName}\", ToothUNN={finishLine.ToothId})");
                                                            }
                                                            else if (types == MarginType.TopScrewHole)
                                                            {
                                                                // The top screw hole curve fills MarginScrewOnTop
                                                                // once. The implant pass later uses it to rebuild
                                                                // the bend curve when the screw channel is
                                                                // angulated.
                                                                if (toothResult.MarginScrewOnTop.IsNullOrEmpty() && finishLine.Points.Count > 5)
                                                                {
                                                                    importedMargin = true;
                                                                    toothResult.MarginScrewOnTop = finishLine.Points;
                                                                }
                                                                if (toothResult.ImplantType == ImplantType.None)
                                                                {
                                                                    toothResult.ImplantType = ImplantType.Individualized;
                                                                }
                                                                ErrorReporting.AddSessionEvent($"Nesting.CAMReader.Convert3OXFileToConstructionInfoInMemoryLoadingPtsImportedMarginScrewOnTop(FileName=\"{filename3ox}\", ForConstructionFileName=\"{fileNameOfTheConstructionWithoutPath}\", PTSFileName: \"{camFileName}\", ToothUNN={finishLine.ToothId})");
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // Any failure for this .pts file adds a warning with
                                            // all inner messages and is reported, then the loop
                                            // goes on with the next CAM file. Teeth already
                                            // updated from this file keep their changes.
                                            retval.XmlLoaderImportWarnings += System.Environment.NewLine + $"NestingDataImport.3OXReaderExceptionForFileNameOfConstruction.PTSImportError(FileName: \"{fileNameOfTheConstructionWithoutPath}\", PTSFileName: \"{camFileName}\", Error={DentalConfig.Utils.ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex)})";
                                            ErrorReporting.HandleException(new Exception("NestingDataImport.3OXReaderExceptionForFileNameOfConstruction.PTSImportError", ex), true, $"FileName: \"{fileNameOfTheConstructionWithoutPath}\", PTSFileName: \"{camFileName}\"");
                                        }
                                    }
                                    else if (camFileExt == ".xml" && string.Equals(importedUnderscoreTagValue, "ImplantDirectionPosition", StringComparison.OrdinalIgnoreCase) && iCamTypeFileMatching == 1)
                                    {
                                        try
                                        {
                                            // Only .xml files tagged ImplantDirectionPosition
                                            // reach here, and only in pass 1. A null load result
                                            // or an empty tooth list aborts this file with a
                                            // warning.
                                            var implantDirectionCollection = DentalCAMReaders.CAMReaderD3S.D3SImplantDirectionPosition.LoadD3SImplantDirectionPositionContainer(camFileFilePath);
                                            if (implantDirectionCollection == null)
                                                throw new Exception("ImplantDirectionPosition could not be loaded");
                                            if (implantDirectionCollection.Teeth.IsNullOrEmpty())
                                                throw new Exception("Teeth is empty");
                                            bool anyImplant = false;
                                            foreach (var toothImplantData in implantDirectionCollection.Teeth)
                                            {
                                                // A missing or non-numeric unn aborts the rest of
                                                // the file, while teeth updated earlier from it keep
                                                // their changes.
                                                if (string.IsNullOrWhiteSpace(toothImplantData.unn) || !int.TryParse(toothImplantData.unn, out int toothNumberUNN))
                                                    throw new Exception("CouldNotParseToothNumber");
                                                // Entries for teeth not created from this element
                                                // are skipped. If no entry matches, the file is
                                                // reported as NoMatchingToothNumber after the loop.
                                                if (toothKeyList.ContainsKey(toothNumberUNN))
                                                {
                                                    // Set as soon as a tooth matches, before Direction
                                                    // and Position are checked. A file that then fails
                                                    // still counts as imported and suppresses the
                                                    // name-fallback round.
                                                    importedMargin = true;
                                                    // The matching type ID, when present, supplies the
                                                    // kit IDs and the implant system.
                                                    var typeID = modelElement.TypeIDs?.TypeIDList?.FirstOrDefault(x => x.UNN == toothNumberUNN);
                                                    var toothResult = toothKeyList[toothNumberUNN];
                                                    anyImplant = true;

                                                    if (toothResult.ImplantType == ImplantType.None)
                                                    {
                                                        toothResult.ImplantType = ImplantType.Individualized;
                                                    }

                                                    // A fresh record replaces any earlier one, so when
                                                    // several files describe the same tooth, the last
                                                    // one read decides.
                                                    toothResult.ImplantLibraryCAMImportInformation = new ConstructionInfoFileXML.ImplantLibraryCAMImportInformation();
                                                    toothResult.ImplantLibraryEntryDisplayInformation = "3Shape-ImplantLibrary";
                                                    // The interface flag starts from the global setting.
                                                    // The regex settings below can only clear it or mark
                                                    // premill, and only when kit data is present.
                                                    if (Config.ApplicationSettings.Nesting3OXImportAbutmentsAssumeWithInterface)
                                                    {
                                                        toothResult.ImplantLibraryEntryWithInterface = true;
                                                    }
                                                    if (typeID != null)
                                                    {
                                                        toothResult.ImplantLibraryCAMImportInformation.ID = typeID.Implant_AbutmentKitID;
                                                        toothResult.ImplantLibraryCAMImportInformation.IDExternal = typeID.Implant_AbutmentKitExternalID;
                                                        toothResult.ImplantLibraryCAMImportInformation.ImplantSystem = typeID.Implant_GlobalImplantID;
                                                    }
                                                    if (toothImplantData.Kit != null)
                                                    {
                                                        // Kit values take priority over the type ID's
                                                        // values. A kit without an ID overwrites the type
                                                        // ID's ID with null.
                                                        toothResult.ImplantLibraryCAMImportInformation.ID = toothImplantData.Kit.ID?.value;
                                                        toothResult.ImplantLibraryCAMImportInformation.System = toothImplantData.Kit.System?.value;
                                                        toothResult.ImplantLibraryCAMImportInformation.Name = toothImplantData.Kit.Name?.value;
                                                        // Both regex settings are matched case-insensitively
                                                        // against this "System : Name : ID" descriptor,
                                                        // which is built from the kit members. Example: with
                                                        // a premill pattern "premill", a descriptor
                                                        // containing "Premill" sets the premill collider and
                                                        // clears the interface flag.
                                                        toothResult.ImplantLibraryEntryDescriptor = toothImplantData.Kit.System + " : " + toothImplantData.Kit.Name + " : " + toothImplantData.Kit.ID;
                                                        toothResult.ImplantLibraryEntryDisplayInformation = $"3Shape-ImplantLibrary-Kit: System={toothImplantData.Kit.System}, Name={toothImplantData.Kit.Name}, ID={toothImplantData.Kit.ID}";

                                                        if (!string.IsNullOrWhiteSpace(Config.ApplicationSettings.Nesting3OXImportAbutmentsAssumeWithoutInterfaceImplantLibraryRegex))
                                                        {
                                                            try
                                                            {
                                                                if (Regex.IsMatch(toothResult.ImplantLibraryEntryDescriptor, Config.ApplicationSettings.Nesting3OXImportAbutmentsAssumeWithoutInterfaceImplantLibraryRegex, RegexOptions.IgnoreCase))
                                                                {
                                                                    toothResult.ImplantLibraryEntryWithInterface = false;
                                                                }
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                // An invalid pattern is reported without aborting
                                                                // the import, and the flag keeps the value set so
                                                                // far.
                                                                DentalConfig.ErrorReporting.HandleException(new Exception("Nesting3OXImportAbutmentsAssumeWithoutInterfaceImplantLibraryRegex is invalid", ex), false);
                                                            }
                                                        }
                                                        if (!string.IsNullOrWhiteSpace(Config.ApplicationSettings.Nesting3OXImportAbutmentsAssumePremillImplantLibraryRegex))
                                                        {
                                                            try
                                                            {
                                                                if (Regex.IsMatch(toothResult.ImplantLibraryEntryDescriptor, Config.ApplicationSettings.Nesting3OXImportAbutmentsAssumePremillImplantLibraryRegex, RegexOptions.IgnoreCase))
                                                                {
                                                                    toothResult.ImplantLibraryEntryWithPremillAbutmentCollider = true;
                                                                    toothResult.ImplantLibraryEntryWithInterface = false;
                                                                }
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                DentalConfig.ErrorReporting.HandleException(new Exception("Nesting3OXImportAbutmentsAssumePremillImplantLibraryRegex is invalid", ex), false);
                                                            }
                                                        }
                                                    }

                                                    // Direction and Position are required. A missing,
                                                    // zero or non-finite direction, or a missing or
                                                    // non-finite position, aborts the rest of the file
                                                    // with a warning. A zero position is accepted.
                                                    if (toothImplantData.Direction == null)
                                                        throw new Exception("Direction is missing");
                                                    var implantDirection = toothImplantData.Direction.GetVec3();
                                                    if (implantDirection.isNaN_Or_Infinity || implantDirection.isZeroVector)
                                                        throw new Exception("Direction is Zero or NaN");
                                                    if(toothImplantData.Position == null)
                                                        throw new Exception("Position is missing");
                                                    var implantPosition = toothImplantData.Position.GetVec3();
                                                    if (implantPosition.isNaN_Or_Infinity)
                                                        throw new Exception("Position is Zero or NaN");

                                                    // Implant and screw axes start equal and the screw
                                                    // sits at the implant position. The screw hole data
                                                    // below may override both.
                                                    toothResult.AxisImplant = implantDirection;
                                                    toothResult.AxisScrew = implantDirection;
                                                    toothResult.ScrewCenter = implantPosition;
                                                    if (toothImplantData.ScrewHoleDirection != null)
                                                    {
                                                        var screwDirection = toothImplantData.ScrewHoleDirection.GetVec3();
                                                        // A finite non-zero screw direction replaces the
                                                        // screw axis. If it differs from the implant
                                                        // direction at single precision, the channel is
                                                        // marked as angulated (type 1).
                                                        if (!screwDirection.isNaN_Or_Infinity && !screwDirection.isZeroVector)
                                                        {
                                                            toothResult.AxisScrew = screwDirection;
                                                            if (!screwDirection.isAlmostEqual_SinglePrecision(implantDirection))
                                                            {
                                                                toothResult.AngulatedScrewChannelType = 1;
                                                            }
                                                        }
                                                    }
                                                    if (toothImplantData.ScrewHolePosition != null)
                                                    {
                                                        var screwHolePosition = toothImplantData.ScrewHolePosition.GetVec3();
                                                        if (!screwHolePosition.isNaN_Or_Infinity)
                                                        {
                                                            toothResult.ScrewCenter = screwHolePosition;
                                                            // The bend curve is rebuilt only for angulated
                                                            // channels with the setting on, a top screw curve
                                                            // from the .pts pass and a specified screw axis. It
                                                            // is also rebuilt only when no bend curve exists or
                                                            // the existing one equals the screw-on-implant
                                                            // curve, which a bottom screw hole curve fills with
                                                            // the same points.
                                                            if (toothResult.AngulatedScrewChannelType > 0
                                                                && Config.ApplicationSettings.Nesting3OXImportAbutmentAngulatedBendByScrewHoleCenterAndTopCurve
                                                                && !toothResult.MarginScrewOnTop.IsNullOrEmpty()
                                                                && toothResult.AxisScrewSpecified)
                                                            {
                                                                if (toothResult.MarginScrewAboveAngulatedBend.IsNullOrEmpty() || toothResult.MarginScrewAboveAngulatedBend.SequenceEqual(toothResult.MarginScrewOnImplantGeometry))
                                                                {
                                                                    // project the toothResult.MarginScrewOnTop to a cplane defined by toothResult.ScrewCenter and its normal toothResult.AxisScrew.
                                                                    // with this method the sharpness of the bend could be design by the ImplantLibrary position of the ScrewHole.
                                                                    var camPlane = new CPlane(toothResult.AxisScrew, toothResult.ScrewCenter);
                                                                    // Works on a copy, so MarginScrewOnTop itself keeps
                                                                    // its original points while each copied point is
                                                                    // replaced by its projection.
                                                                    toothResult.MarginScrewAboveAngulatedBend = new List<Vec3>(toothResult.MarginScrewOnTop);
                                                                    for (int iPoint = 0; iPoint < toothResult.MarginScrewAboveAngulatedBend.Count; iPoint++)
                                                                    {
                                                                        var pointI = toothResult.MarginScrewAboveAngulatedBend[iPoint];
                                                                        var projectedP = camPlane.projectPoint(pointI);
                                                                        toothResult.MarginScrewAboveAngulatedBend[iPoint] = projectedP;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }


                                                    if (toothImplantData.BaseRotationAngle != null)
                                                    {
                                                        // Parsed with the invariant culture, so "12.5" means
                                                        // 12.5 on any machine. Thousands separators are
                                                        // allowed, and unparseable text leaves the angle
                                                        // unset.
                                                        if (double.TryParse(toothImplantData.BaseRotationAngle.value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var val))
                                                        {
                                                            toothResult.ImplantLibraryCAMImportInformation.BaseRotationAngle = val;
                                                        }
                                                    }

                                                    if (toothImplantData.TransformMatrix != null)
                                                    {
                                                        var transformMatrix = toothImplantData.TransformMatrix.GetMatrix4();
                                                        // A given matrix is used only when finite and not
                                                        // all zero; the implant direction is then stored
                                                        // alongside it.
                                                        if (!transformMatrix.isNaN_Or_Infinity && !transformMatrix.isZero)
                                                        {
                                                            toothResult.ImplantLibraryCAMImportInformation.ImplantMatrix = transformMatrix;
                                                            toothResult.ImplantLibraryCAMImportInformation.ImplantDirection = implantDirection;
                                                        }
                                                    }
                                                    // Without a usable matrix, one is built from the
                                                    // entry's X, Y and Z axes and its position.
                                                    if (!toothResult.ImplantLibraryCAMImportInformation.ImplantMatrixSpecified)
                                                    {
                                                        toothResult.ImplantLibraryCAMImportInformation.ImplantMatrix = Matrix4.TransformationToCoordinateSystem(toothImplantData.Xaxis, toothImplantData.Yaxis, toothImplantData.Zaxis, toothImplantData.Position);
                                                    }
                                                    // implant - margin => toothResult.MatrixImplantGeometry
                                                    // emergence - margin => toothResult.MatrixEmergenceProfils
                                                    toothResult.MatrixImplantGeometry = toothResult.ImplantLibraryCAMImportInformation.ImplantMatrix;
                                                }
                                            }
                                            // Reached only when no entry matched a tooth of this
                                            // element. The exception becomes an
                                            // ImplantXmlImportError warning in the catch below.
                                            if (!anyImplant)
                                                throw new Exception("NoMatchingToothNumber");
                                        }
                                        catch (Exception ex)
                                        {
                                            // As with .pts files, the failure becomes a warning
                                            // plus a report, and the next CAM file is processed.
                                            retval.XmlLoaderImportWarnings += System.Environment.NewLine + $"NestingDataImport.3OXReaderExceptionForFileNameOfConstruction.ImplantXmlImportError(FileName: \"{fileNameOfTheConstructionWithoutPath}\", XmlFileName: \"{camFileName}\", Error={DentalConfig.Utils.ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex)})";
                                            ErrorReporting.HandleException(new Exception("NestingDataImport.3OXReaderExceptionForFileNameOfConstruction.ImplantXmlImportError", ex), true, $"FileName: \"{fileNameOfTheConstructionWithoutPath}\", XmlFileName: \"{camFileName}\"");
                                        }
                                    }
                                    else
                                    {
                                        // Files of other types, tags or passes are skipped. With
                                        // logging on, the same file can be logged once per pass
                                        // and round.
                                        if (Config.ApplicationSettings.Nesting3OXImportLogUnknownOrIgnoredCAMFiles)
                                            ErrorReporting.AddSessionEvent($"Nesting.CAMReader.Convert3OXFileToConstructionInfoInMemoryIgnoringCamFile(FileName=\"{filename3ox}\", ForConstructionFileName=\"{fileNameOfTheConstructionWithoutPath}\", CamFileName: \"{camFileName}\")");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Failures outside the type-specific handlers, such as path
                                    // errors, are caught for each CAM file so one bad entry does
                                    // not stop the rest. The warning shows the CAMFile object's
                                    // text.
                                    retval.XmlLoaderImportWarnings += System.Environment.NewLine + $"NestingDataImport.3OXReaderExceptionForFileNameOfConstruction.CAMFileImportError(FileName: \"{camFile}\", Error={DentalConfig.Utils.ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex)})";
                                    ErrorReporting.HandleException(new Exception("NestingDataImport.3OXReaderExceptionForFileNameOfConstruction.CAMFileImportError", ex), true, $"FileName: \"{camFile}\"");
                                }
                            }
                        }
                    }
                }

                // Optional side output: the result is serialized beside the construction as the
                // full construction name plus ".constructionInfo", e.g.
                // "C:\cases\Bridge.stl.constructionInfo". An existing file is deleted first, and
                // write errors are reported without changing the returned object.
                if (Config.ApplicationSettings.Nesting3OXImportWriteConvertedConstructionInfo)
                {
                    string constructionInfoFileName = fileNameOfTheConstruction + ".constructionInfo";
                    try
                    {
                        ErrorReporting.AddSessionEvent("NestingDataImport.3OXReader.WriteConstructionInfoFile(FileName=\"" + constructionInfoFileName + "\")");
                        XmlSerializer ser = DentalConfig.ConfigBase.GetXmlSerializer(retval.GetType());
                        if (File.Exists(constructionInfoFileName))
                        {
                            File.Delete(constructionInfoFileName);
                        }

                        using (StreamWriter fs = new StreamWriter(constructionInfoFileName))
                        {
                            ser.Serialize(fs, retval);
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorReporting.HandleException(new Exception("NestingDataImport.3OXReaderExceptionForFileNameOfConstruction.PTSImportError", ex), true, "FileName: \"" + constructionInfoFileName + "\"");
                    }
                }
                return retval;
            }
            catch (Exception ex)
            {
                // Any exception not handled for a single file, including the ambiguity checks, is
                // reported and makes the method return null.
                ErrorReporting.HandleException(new Exception("NestingDataImport.3OXReaderExceptionForFileNameOfConstruction", ex), true, "FileName: \"" + fileNameOfTheConstruction + "\"");
            }
            return null;
        }

        /**
        Extract any "[something]_Tag_*" Tag from the itemToParse
        "Prefix_Tag_110" = Tag
        "Prefix_110" = ""
        */
        private static string ParseUnderscoreTagFromCAMFileName(string projectName, string fileNameOfTheConstructionWithoutPathWithoutExtension, string fileNameWithoutExtension)
        {
            // Returns the tag word before a trailing unit number, or "" when there is none.
            // Example: project "Order1" and file "Order1_AbutmentBase_11" strip to
            // "_AbutmentBase_11", the trailing "11" is removed, and "AbutmentBase" is returned.
            if (string.IsNullOrWhiteSpace(fileNameWithoutExtension))
                return "";
            // remove project name
            // and then parse "Tag" from random text
            // "..._..._Tag_110"

            if (!string.IsNullOrWhiteSpace(projectName))
            {
                // Strips the longest leading part of the project name that the file name starts
                // with, ignoring case; even a one-character match is removed. Example: project
                // "Order1" with file "Or_Default_11" leaves "_Default_11".
                for (int i = projectName.Length; i > 0; i--)
                {
                    var part = projectName.Substring(0, i);
                    if (fileNameWithoutExtension.StartsWith(part, StringComparison.OrdinalIgnoreCase))
                    {
                        fileNameWithoutExtension = fileNameWithoutExtension.Substring(i, fileNameWithoutExtension.Length - i);
                        break;
                    }
                }
            }

            // grab Tag from [Tag]_110
            int underscoreTagIndex = fileNameWithoutExtension.LastIndexOf("_");
            // With no underscore left after stripping, no tag is returned.
            if (underscoreTagIndex >= 0)
            {
                // The text after the last underscore is the candidate. If it is a number it is
                // treated as a unit and dropped, and the segment before it is examined.
                string checkForUnit = fileNameWithoutExtension.Substring(underscoreTagIndex + 1);
                if (int.TryParse(checkForUnit, out _)) // we have found a number at the end of the filename.
                {
                    checkForUnit = "";
                    fileNameWithoutExtension = fileNameWithoutExtension.Substring(0, underscoreTagIndex);

                    // Example: "_Margin_12_11" drops "11", then finds "12" is numeric as well, so
                    // the result is "".
                    int underscoreTagRandom = fileNameWithoutExtension.LastIndexOf("_");
                    if (underscoreTagRandom >= 0)
                    {
                        checkForUnit = fileNameWithoutExtension.Substring(underscoreTagRandom + 1);
                        if (int.TryParse(checkForUnit, out _)) // YY or FDI have been matched. Existence of UNN is checked later.
                        {
                            // a second number => no tag
                            checkForUnit = "";
                        }
                        // no second number -> remove Prefix_Tag_110 -> Tag_110 -> Tag
                    }
                    else if (string.Equals(fileNameWithoutExtension, "ImplantDirectionPosition", StringComparison.OrdinalIgnoreCase))
                    {
                        // With no underscore left, only the exact name ImplantDirectionPosition is
                        // kept. "ImplantDirectionPosition_11" yields it, while "Margin_11" without
                        // a leading underscore yields "".
                        checkForUnit = fileNameWithoutExtension;
                    }
                }
                checkForUnit = checkForUnit.Trim();
                // Candidates made only of digits and hyphens, such as "11-13", are rejected. A
                // last segment that was not a number is returned as is, so "Order1_Default" gives
                // "Default".
                if (string.IsNullOrWhiteSpace(checkForUnit) || Regex.IsMatch(checkForUnit, "^[\\d-]+$"))
                    return ""; // not a valid tag => return no tag
                return checkForUnit;
            }
            return "";
        }

        /// <summary>
        /// Generalize the more special type classes to a more general one.The input string value of the function is the digital information that we can read out from the 30x files.
        /// This function applies the user settings to the input type class, which may result in a different type class being returned. 
        /// </summary>
        /// <param name="typeClass">The input from the 3ox file</param>
        /// <returns>What type class we use finally.</returns>
        private static string GeneralizeTypeClassBySettings(string typeClass)
        {
            // Each setting is a semicolon-separated list matched by whole entries,
            // case-sensitively. Wrapping both sides in ';' makes "Bridge" match
            // ";Telescope;Bridge;" but not ";BridgeX;". The checks run in order on the value
            // mapped so far, so a later list can remap an earlier result: "Pontic" listed under
            // the crown setting turns every class mapped to Pontic into Crown.
            if (Config.ApplicationSettings.Nesting3OXImportClassTypeMapToPontic != null && (";" + Config.ApplicationSettings.Nesting3OXImportClassTypeMapToPontic + ";").Contains(";" + typeClass + ";"))
            {
                typeClass = "Pontic";
            }
            if (Config.ApplicationSettings.Nesting3OXImportClassTypeMapToCrown != null && (";" + Config.ApplicationSettings.Nesting3OXImportClassTypeMapToCrown + ";").Contains(";" + typeClass + ";"))
            {
                typeClass = "Crown";
            }
            if (Config.ApplicationSettings.Nesting3OXImportClassTypeMapToAbutment != null && (";" + Config.ApplicationSettings.Nesting3OXImportClassTypeMapToAbutment + ";").Contains(";" + typeClass + ";"))
            {
                typeClass = "Abutment";
            }
            if (Config.ApplicationSettings.Nesting3OXImportClassTypeMapToAbutmentScrewRetainedCrown != null && (";" + Config.ApplicationSettings.Nesting3OXImportClassTypeMapToAbutmentScrewRetainedCrown + ";").Contains(";" + typeClass + ";"))
            {
                typeClass = "AbutmentScrewRetainedCrown";
            }
            if (Config.ApplicationSettings.Nesting3OXImportClassTypeMapToBiteSplint != null && (";" + Config.ApplicationSettings.Nesting3OXImportClassTypeMapToBiteSplint + ";").Contains(";" + typeClass + ";"))
            {
                typeClass = "Splints";
            }
            if (Config.ApplicationSettings.Nesting3OXImportClassTypeMapToInlay != null && (";" + Config.ApplicationSettings.Nesting3OXImportClassTypeMapToInlay + ";").Contains(";" + typeClass + ";"))
            {
                typeClass = "Inlay";
            }
            if (Config.ApplicationSettings.Nesting3OXImportClassTypeMapToVeneer != null && (";" + Config.ApplicationSettings.Nesting3OXImportClassTypeMapToVeneer + ";").Contains(";" + typeClass + ";"))
            {
                typeClass = "Veneer";
            }
            // Unlisted classes pass through unchanged to the switch, where an unknown one produces
            // a warning.
            return typeClass;
        }
    }
}
