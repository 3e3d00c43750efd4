/*
 * Turns one file name into a Reconstruction by trying several importers in a fixed order and
 * keeping the first result that has triangles. The result is a mesh that carries its per-part
 * metadata as SubObject_* mesh-data entries, numbered from 0 to SubObject_Count − 1. The local rec
 * and the flag skipFallbackImport are shared between the try block and its finally block. The try
 * block fills rec or returns early. The finally block discards an empty rec, runs a raw or interop
 * import when rec is still null and no early return asked to skip it, and then gives any surviving
 * result a generic sub-object entry and its edit preparation. The longest path reads an external
 * CAM construction from an .stl file: it filters margins, derives axes, loads part meshes and
 * implant discs, sorts, labels and copies the components into rec, then writes one or four
 * sub-object entries per kept margin and shows the collected parse messages, which the user can
 * cancel.
 */
using DentalConfig;
using DentalConfig.CAM;
using DentalData;
using DentalBaseDotNet;
using welnodor.Maintenance;
using DentalGUIHelper;
using DentalHelperLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using DentalNesting.DentalCAMReaders;
using DentalNesting.DentalCAMReaders.Importer;
using System.Diagnostics;


namespace DentalNesting
{
    public partial class DataImport
    {
        /// <summary>
        /// Tries native load, construction info, 3OX, XNC decryption and CAM construction readers
        /// in that order; the last two run only for matching extensions. Whatever leaves rec null
        /// or empty without an early return falls to the raw import in the finally block, and the method returns null when
        /// nothing loads. doNotTryToImportRawData tells the caller that a reader claimed the file
        /// without producing a result.
        /// </summary>
        public static Reconstruction ImportReconstruction(Nesting Nesting, string fname, out bool doNotTryToImportRawData)
        {
            // An out parameter must be assigned before any return, so it starts at false here.
            // Only a reader that claims the file later in the method turns it on.
            doNotTryToImportRawData = false;

            // Returns before the try, so the fallback import in the finally block does not run for
            // a missing file.
            if (string.IsNullOrEmpty(fname) || !File.Exists(fname))
                return null;

            // Declared outside the try so the finally block can inspect, dispose or replace it. On
            // an early return inside the try, the returned value is fixed before the finally block
            // runs, so reassigning this local afterwards no longer reaches the caller.
            Reconstruction rec = null;
            // Every early return of null inside the try sets this first. Without it, the finally
            // block would still run the fallback import, and whatever that built would not reach
            // the caller, because the null return value is already fixed.
            bool skipFallbackImport = false;
            try
            {
                // The extension includes the dot and is lower-cased: "Case.CAM" gives ".cam".
                string ext = Path.GetExtension(fname).ToLowerInvariant();
                // A .cam file is never imported here. The method returns null, and the fallback
                // import in the finally block is skipped as well.
                if (ext.EndsWith(".cam"))
                {
                    // Set before the return so that the finally block sees it and leaves rec null.
                    skipFallbackImport = true;
                    return null;
                }

                // An .inf file gets the same treatment: no reader runs, and neither does the
                // fallback import.
                if (ext.EndsWith(".inf"))
                {
                    skipFallbackImport = true;
                    return null;
                }


                // Native formats come first. An empty mesh is discarded. With external STL import
                // off, a mesh without stored sub-objects is discarded too, and later readers get
                // their turn.
                if (MaterialBlockLibrary.SupportedFileExtensionsLowerCase.Contains(ext))
                {
                    // Errors from the native loader are caught here, so the construction-info and
                    // 3OX readers below still get a chance whenever rec is still null afterwards.
                    try
                    {
                        // Loads the file directly as a reconstruction. Any exception from the
                        // constructor leaves rec null and goes to the catch below.
                        rec = new Reconstruction(Nesting, fname, false);
                        // A file that loads but holds no triangles is treated the same as a file
                        // that did not load.
                        if (rec.TriangleCount == 0)
                        {
                            // Dispose is called before the reference is dropped, so the rejected
                            // mesh releases its resources at once instead of waiting for
                            // collection.
                            rec.Dispose();
                            rec = null;
                        }
                        else
                        {
                            if (!Config.ApplicationSettings.NestingExternalSTLImportAllowed)
                            {
                                // The null-coalescing operator reads a missing SubObject_Count as
                                // 0, so a missing count and a stored count of 0 both reject the
                                // mesh when external STL import is off.
                                if ((rec.GetMeshData_Int("SubObject_Count") ?? 0) == 0)
                                {
                                    //we have no nesting meta data . do not import !
                                    rec.Dispose();
                                    rec = null;
                                }
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        // The inner exception is wrapped under a fixed message name and passed to
                        // the error reporter. The catch does not rethrow, so the method goes on to
                        // the next reader.
                        ErrorReporting.HandleException(new Exception("Nesting.ImportReconstructionException", exc), false);
                    }
                }


                // Runs only when nothing has loaded yet and the setting allows it. The out
                // argument overwrites doNotTryToImportRawData with whatever this loader reports,
                // whether or not it returns a reconstruction.
                if (rec == null && Config.ApplicationSettings.NestingConstructionInfoImportAllowed)
                {
                    rec = TryLoadFileWithConstructionInfoDataForReconstruction(Nesting, fname, out doNotTryToImportRawData);
                }


                // The 3OX reader builds construction info that the same loader then uses. Warnings
                // are shown but do not stop the import.
                if (rec == null && Config.ApplicationSettings.Nesting3OXImportAllowed)
                {
                    // An exception from the 3OX reader, or from the loader it feeds, is reported
                    // the same way as for the native loader. Because the assignment to rec does
                    // not complete, rec keeps its earlier value.
                    try
                    {
                        // A null construction info skips the load, and rec stays null for the
                        // readers below.
                        var ci = DentalCAMReaders.CAMReader3OX.ConstructionInfoImportFrom3OX.ImportAsConstuctionInfoForConstruction(fname);
                        if (ci != null)
                        {
                            // Hands the 3OX construction info to the same loader as above. Its out
                            // argument overwrites the flag left by the first loader call.
                            rec = TryLoadFileWithConstructionInfoDataForReconstruction(Nesting, fname, out doNotTryToImportRawData, ci);
                            if (rec != null)
                            {
                                // An import without warnings is only logged as a session event. An
                                // import with warnings is also shown to the user in a warning
                                // notification.
                                if (string.IsNullOrEmpty(ci.XmlLoaderImportWarnings))
                                    ErrorReporting.AddSessionEvent($"Nesting.CAMReader.LoadedReconstructionWith3OXFile(FileName=\"{fname}\")");
                                else
                                {
                                    // The warning text is embedded unchanged in the quoted
                                    // Warnings field of the session event.
                                    ErrorReporting.AddSessionEvent($"Nesting.CAMReader.LoadedReconstructionWith3OXFileWithWarnings(FileName=\"{fname}\", Warnings=\"{ci.XmlLoaderImportWarnings}\")");
                                    DentalGUIHelper.ExoNotification.Show(ConfigBase.Translation.StringFormat("Nesting.DataImport3OX.WarningsDuringImport", ci.XmlLoaderImportWarnings), "Nesting.DataImport3OX.Title",
                                                                  MessageBoxImage.Warning, true);
                                }
                                // Usage is counted for every successful 3OX load, with or without
                                // warnings.
                                ExoAppInfo.StatisticsLogUsage("Nesting.CAMReader.LoadedReconstructionWith3OXFile");
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        ErrorReporting.HandleException(new Exception("Nesting.ImportReconstructionException", exc), false);
                    }
                }


                if (rec == null)
                {
                    // Stops only when an earlier reader asked to skip raw data and external STL
                    // import is off.
                    if (doNotTryToImportRawData && !Config.ApplicationSettings.NestingExternalSTLImportAllowed)
                    {
                        skipFallbackImport = true;
                        return null;
                    }
                }
                // Called with false here and with true for the fallback import in the finally
                // block.
                ActivateNestingGenericCAMAutoDetection(rec, false);



                // Only files that none of the native, construction-info and 3OX readers loaded
                // reach the XNC and CAM construction readers.
                if (rec == null)
                {
                    //try to load as encrypted reconstruction
                    if (ext == ".xnc" && Config.ApplicationSettings.NestingExternalSTLImportAllowedFromXNC && Config.ApplicationSettings.NestingExternalSTLImportAllowed)
                    {
                        // Needs both XNC settings. The first machine whose decryptor yields a mesh
                        // returns the import. Any throw stops the search over all machines,
                        // because the catch sits outside the loop.
                        try
                        {
                            // Machines are tried in the order in which
                            // RunCNCProcess.MachineDescriptors yields them. The first machine that
                            // produces a mesh ends the loop with a return.
                            foreach (var x in RunCNCProcess.MachineDescriptors)
                            {
                                // Refreshes the interface before it is read.
                                x.UpdateCAMMachineInterface(true);
                                // A machine that still has no interface after the refresh is
                                // skipped without error.
                                if (x.CAMMachineInterface != null)
                                {
                                    // The as cast yields null for interfaces that cannot decrypt,
                                    // and those machines are skipped without error. Only machines
                                    // that can decrypt take part in the search.
                                    var enc = x.CAMMachineInterface as CAMMachineEncryptDecryptCNCInterface;
                                    if (enc != null)
                                    {
                                        // Requests the mesh, the XNC metadata XML and ASCII STL
                                        // geometry in one call by combining the flag values. The
                                        // result is read below as pairs of one flag value and one
                                        // stream.
                                        var data = enc.DecryptDataFromCAMKernel(fname, CAMMachineEncryptDecryptCNCInterfaceDataFromCAMKernelType.Mesh | CAMMachineEncryptDecryptCNCInterfaceDataFromCAMKernelType.MetaDataXML_XNCWithXMLMetaData | CAMMachineEncryptDecryptCNCInterfaceDataFromCAMKernelType.GeometryDataSTLASCII);
                                        // A decrypting machine that returns null or no entries
                                        // counts as a failure. It throws from the else branch
                                        // below, which ends the search over the remaining
                                        // machines.
                                        if (data != null && data.Any())
                                        {
                                            // A default pair means there is no XML entry, and the
                                            // key comparison below rejects it.
                                            var xmlmetadata = data.FirstOrDefault(x => x.Key == CAMMachineEncryptDecryptCNCInterfaceDataFromCAMKernelType.MetaDataXML_XNCWithXMLMetaData);
                                            // The XML is written to the trace only when the
                                            // logging setting is on and the decrypted data
                                            // actually contains an XML entry. A null stream in
                                            // that entry is skipped.
                                            if (Config.ApplicationSettings.NestingExternalSTLImportAllowedFromXNCLogXML && xmlmetadata.Key == CAMMachineEncryptDecryptCNCInterfaceDataFromCAMKernelType.MetaDataXML_XNCWithXMLMetaData)
                                                if (xmlmetadata.Value != null)
                                                {
                                                    System.Diagnostics.Trace.WriteLine("XNC-XML-Content:");
                                                    // StreamReader disposes the XML stream when done, so
                                                    // this entry is read only for the trace log.
                                                    using (var ms = new StreamReader(xmlmetadata.Value, System.Text.Encoding.UTF8))
                                                    {
                                                        // ReadToEnd returns all text from the current
                                                        // position onward. The null-coalescing fallback
                                                        // writes an empty line instead of null.
                                                        System.Diagnostics.Trace.WriteLine(ms.ReadToEnd() ?? "");
                                                    }
                                                    System.Diagnostics.Trace.WriteLine("XNC-XML-Content ended.");
                                                }
                                            // Only the Mesh and ASCII STL geometry entries are
                                            // used here. The XML metadata entry and any other keys
                                            // are passed over.
                                            foreach (var d in data)
                                            {
                                                // Every path inside this branch either returns the
                                                // reconstruction or throws, so at most one geometry
                                                // entry of one machine is ever processed.
                                                if ((d.Key == CAMMachineEncryptDecryptCNCInterfaceDataFromCAMKernelType.Mesh || d.Key == CAMMachineEncryptDecryptCNCInterfaceDataFromCAMKernelType.GeometryDataSTLASCII))
                                                {
                                                    // A geometry entry with a null stream throws
                                                    // "null-stream" from the else branch instead of
                                                    // being skipped.
                                                    if (d.Value != null)
                                                    {
                                                        // Any other stream type is copied into a new
                                                        // MemoryStream from its current position. GetBuffer
                                                        // below needs a MemoryStream whose buffer is
                                                        // exposed.
                                                        var ms = d.Value as MemoryStream;
                                                        if (ms == null)
                                                        {
                                                            ms = new MemoryStream();
                                                            d.Value.CopyTo(ms);
                                                        }
                                                        // Rewinds to the start. For a MemoryStream that is
                                                        // used as is, the rewind also brings back any bytes
                                                        // that lay before its original position.
                                                        ms.Seek(0, SeekOrigin.Begin);
                                                        // A zero-length stream throws "empty stream" from
                                                        // the else branch, which ends the machine search.
                                                        if (ms.Length > 0)
                                                        {
                                                            // A binary STL starts with an 80-byte header and a
                                                            // 4-byte triangle count, so a shorter stream cannot
                                                            // hold one.
                                                            if (ms.Length < 80)
                                                                throw new Exception("too small stream");
                                                            // The ASCII STL key selects the text STL format, and
                                                            // the Mesh key is read as binary STL. The error
                                                            // messages below name STL_BINARY in both cases.
                                                            var meshRef = DentalBaseDotNet.MeshFactoryDotNet.CreateIMesh(ms.GetBuffer(), d.Key == CAMMachineEncryptDecryptCNCInterfaceDataFromCAMKernelType.GeometryDataSTLASCII ? DentalBaseDotNet.MeshFileFormat.STL : DentalBaseDotNet.MeshFileFormat.STL_BINARY);
                                                            // A null result and a result without a reference
                                                            // throw the same message.
                                                            if (meshRef != null)
                                                            {
                                                                if (meshRef.HasRef())
                                                                {
                                                                    // The temporary viewer object is disposed when this
                                                                    // using block ends, so the mesh has to be handed to
                                                                    // rec inside the block.
                                                                    using (DentalBaseDotNet.ViewerObject vo = new DentalBaseDotNet.ViewerObject(Nesting.Scene, meshRef, false, false))
                                                                    {
                                                                        // A parsed mesh without triangles counts as a
                                                                        // failure and throws, which ends the machine search.
                                                                        if (vo.TriangleCount == 0)
                                                                        {
                                                                            throw new Exception("MeshFactoryDotNet.CreateIMesh generated empty mesh with MeshFileFormat.STL_BINARY");
                                                                        }
                                                                        else
                                                                        {
                                                                            // A new, empty reconstruction receives the decrypted
                                                                            // mesh through SetMeshFrom instead of being read
                                                                            // from disk.
                                                                            rec = new DentalNesting.Reconstruction(Nesting);
                                                                            rec.SetMeshFrom(vo, true);
                                                                            rec.SaveMeshToFileAllowCryptoOnlyEnforceNow();
                                                                            // Example: "case.xnc" becomes "case.xnc.stl".
                                                                            rec.FileName = fname + ".stl";

                                                                            // Returning here still runs the finally block. That
                                                                            // block adds the generic sub-object data when no
                                                                            // count is stored and runs the edit preparation on
                                                                            // this same object. The debug save after the finally
                                                                            // block is skipped on this path.
                                                                            return rec;
                                                                        }
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    throw new Exception("MeshFactoryDotNet.CreateIMesh failed with MeshFileFormat.STL_BINARY");
                                                                }
                                                            }
                                                            else
                                                                throw new Exception("MeshFactoryDotNet.CreateIMesh failed with MeshFileFormat.STL_BINARY");
                                                        }
                                                        else
                                                        {
                                                            throw new Exception("empty stream");
                                                        }
                                                    }
                                                    else
                                                        throw new Exception("null-stream");
                                                }
                                            }
                                        }
                                        else
                                            throw new Exception("DecryptDataFromCAMKernel failed for machine: " + x.LongDescriptorName);
                                    }
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            // Reported without rethrowing. rec stays null, the .stl check below
                            // does not match an .xnc file, and the fallback import in the finally
                            // block runs next.
                            ErrorReporting.HandleException(new Exception("XNC CAMMachineEncryptDecryptCNCInterface decryption Error", exc), false);
                        }
                    }
                    // trying to load the reconstruction as external CAM construction
                    if (ext == ".stl")
                    {
                        // With external STL import off, an .stl file gets neither the construction
                        // reader nor the fallback import.
                        if (!Config.ApplicationSettings.NestingExternalSTLImportAllowed)
                        {
                            skipFallbackImport = true;
                            return null;
                        }
                        // Exceptions that escape the construction import are caught at the end of
                        // this block, where rec is disposed and the error is reported.
                        try
                        {
                            // Collects warnings and critical messages from the loader and from
                            // every step below. At the end they are shown to the user as one text.
                            ParseMessageCollection messages = new ParseMessageCollection();
                            // One file may yield several constructions. A null or empty list, or a
                            // disallowed reader, leaves rec null, and the finally block then tries
                            // the fallback import.
                            var ccList = CAMConstructionProvider.Load(fname, messages);
                            // Only the first construction is imported; more than one is reported
                            // but not fatal. A reader rejected by DataCAMReaderDescriptorAllowed
                            // leaves rec null.
                            if (ccList != null && ccList.Count > 0 && DataCAMReaderDescriptorAllowed(ccList[0].CAMReaderDescriptor))
                            {
                                // Set as soon as a reader claims the file, telling the caller not
                                // to fall back to raw data if this import fails.
                                doNotTryToImportRawData = true;
                                // Having more than one construction is reported with the first
                                // reader descriptor in the text. Only ccList[0] is used.
                                if (ccList.Count != 1)
                                    ErrorReporting.HandleException(new Exception("ccListCount  must be one in DataImport.ImportReconstruction: " + ccList[0].CAMReaderDescriptor), false);
                                var cc = ccList[0];
                                // A missing reader descriptor is reported but does not stop the
                                // import. With CustomerID 0, a null descriptor throws later in the
                                // stamping loop, provided at least one sub-object exists.
                                if (string.IsNullOrEmpty(cc.CAMReaderDescriptor))
                                {
                                    ErrorReporting.HandleException(new Exception("CAMConstructionProvider.Load returned cc with cc.CAMReaderDescriptor not defined for " + cc.CAMReaderType), false);
                                }

                                // Becomes true as soon as one kept margin writes its sub-object
                                // entries. It only decides whether the "No Valid Meta Data loaded"
                                // warning is added at the end.
                                bool validMetaData = false;
                                // The reconstruction starts empty. Part components are copied into
                                // it below.
                                rec = new Reconstruction(Nesting);
                                // Sets the sub-object count to 0 before any component or entry is
                                // written.
                                rec.SetMeshData_Int("SubObject_Count", 0);
                                // Owns the implant-geometry disc components from their creation
                                // until the finally block of this import disposes them. Each key
                                // is a synthetic margin holding the disc boundary and a tooth id.
                                Dictionary<CAMMargin, ViewerObject> MarginImplantDisc = new Dictionary<CAMMargin, ViewerObject>();
                                // Any exception in this block disposes rec and lets the method
                                // continue toward the fallback path. The finally block disposes
                                // the discs in every case.
                                try
                                {
                                    // Missing margins only add a warning. The parts are still
                                    // loaded.
                                    if (cc.Margins == null || cc.Margins.Count == 0)
                                    {
                                        messages.Add(new ParseMessage("Non margins could be loaded!", ParseMessageType.Warning));
                                    }

                                    // Holds the kept margins. A margin's position in this list
                                    // becomes its marginIndex, which is used for the triangle
                                    // feature bytes and for SubObject_ElementIndexInBridge.
                                    List<CAMMargin> margins = new List<CAMMargin>();
                                    // Remembers implant geometry file names across all parts, so a
                                    // file listed by several parts is loaded once.
                                    HashSet<string> loadedImplantGeometryFileNames = new HashSet<string>();

                                    if (cc.Margins != null && cc.Margins.Count > 0)
                                    {
                                        // These presence flags look at all margins, including
                                        // those with too few points to be kept.
                                        bool hasPreparation = (cc.Margins.FirstOrDefault(p => p.Type == MarginType.Preparation) != null);
                                        bool hasCrownBorder = (cc.Margins.FirstOrDefault(p => p.Type == MarginType.CrownBorder) != null);
                                        bool hasCementGap = (cc.Margins.FirstOrDefault(p => p.Type == MarginType.CementGap) != null);
                                        foreach (CAMMargin margin in cc.Margins)
                                        {
                                            if (margin.Points != null && margin.Points.Count > 2)
                                            {
                                                // The priority is Preparation, then CrownBorder,
                                                // then CementGap, and only the highest type present
                                                // counts as preferred. A non-preferred margin is
                                                // dropped only when a CementGap or CrownBorder
                                                // margin exists. Example: Preparation + CrownBorder
                                                // + ImplantGeometry keeps only the Preparation
                                                // margins, while Preparation + ImplantGeometry keeps
                                                // both. Margins with 2 or fewer points never get
                                                // this far.
                                                bool preferredMargin = (hasPreparation && margin.Type == MarginType.Preparation)
                                                    || (!hasPreparation && hasCrownBorder && margin.Type == MarginType.CrownBorder)
                                                    || (!hasCrownBorder && !hasPreparation && hasCementGap && margin.Type == MarginType.CementGap);
                                                if (!preferredMargin && (hasCementGap || hasCrownBorder))
                                                {
                                                    continue;
                                                }
                                                // Kept margins stay in the order of cc.Margins.
                                                margins.Add(margin);
                                            }
                                        }
                                    }

                                    if (cc.Parts != null && cc.Parts.Count > 0)
                                    {
                                        // Vec3.Zero means there is no target axis. Every later use
                                        // checks for a zero or non-finite vector before relying on
                                        // it.
                                        Vec3 forcedTargetAxis = Vec3.Zero;
                                        // Either WIZ angle being present, even with the value 0,
                                        // makes Z the default target axis.
                                        if (cc.WIZ_AngleA != null || cc.WIZ_AngleB != null)
                                        {
                                            forcedTargetAxis = Vec3.AxisZ;
                                            // A missing angle counts as 0.
                                            var alpha = cc.WIZ_AngleA ?? 0;
                                            var beta = cc.WIZ_AngleB ?? 0;
                                            if (double.IsNaN(alpha))
                                                alpha = 0;
                                            if (double.IsNaN(beta))
                                                beta = 0;
                                            if (alpha != 0 || beta != 0)
                                            {
                                                // The angles are in degrees and negated: 30 becomes
                                                // −30/180·π ≈ −0.524 rad. The B rotation about Y is
                                                // applied to Z first, then the A rotation about X.
                                                // NaN counts as 0, and both angles at 0 leave the
                                                // axis at Z.
                                                var rotAlpha = Matrix4.Rotation(Vec3.AxisX, -alpha / 180 * Math.PI);
                                                var rotBeta = Matrix4.Rotation(Vec3.AxisY, -beta / 180 * Math.PI);
                                                var rotZ = (rotAlpha).MultDirMatrix(rotBeta.MultDirMatrix(Vec3.AxisZ));
                                                forcedTargetAxis = rotZ.GetNormalized();

                                                // The B angle is still applied; the warning only
                                                // reports it.
                                                if (beta != 0)
                                                    messages.Add(new ParseMessage("Non-zero WinkelB are not supported!", ParseMessageType.Warning));
                                            }
                                        }
                                        // Without axes, the target axis keeps its WIZ-derived or
                                        // zero value.
                                        if (cc.Axes != null)
                                        {
                                            // A valid axis with a negative ToothId overrides any
                                            // axis from the WIZ angles. The first one that
                                            // normalises to a nonzero vector wins.
                                            foreach (var ax in cc.Axes)
                                            {
                                                if (ax.ToothId < 0)
                                                {
                                                    // The axis direction runs from the source point to
                                                    // the target point.
                                                    var dir = ax.TargetPoint - ax.SourcePoint;
                                                    // Non-finite differences are skipped before
                                                    // normalising, and a zero vector after normalising
                                                    // is skipped too, so coincident source and target
                                                    // points never become the axis.
                                                    if (!dir.isNaN_Or_Infinity)
                                                    {
                                                        dir.Normalize();
                                                        if (!dir.isZeroVector)
                                                        {
                                                            forcedTargetAxis = dir;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // Collects every part component loaded below. The
                                        // components are sorted, labelled and copied into rec, and
                                        // the finally block disposes every entry.
                                        List<ViewerObject> allLoadedComponents = new List<ViewerObject>();
                                        // Vec3.Zero means there is no secondary direction. It
                                        // stays zero when there is neither a usable target axis
                                        // nor a Direction axis.
                                        Vec3 forcedSecondaryDir = Vec3.Zero;
                                        if (!forcedTargetAxis.isNaN_Or_Infinity && !forcedTargetAxis.isZeroVector)
                                        {
                                            // Snaps the target axis to its dominant world axis,
                                            // keeping the sign. Example: (0.2, −0.9, 0.3) has its
                                            // largest magnitude at index 1, giving (0, −1, 0).
                                            var v = forcedTargetAxis.Abs;
                                            // MaxCoord gives the index of the largest absolute
                                            // component, which is the index used on the next line.
                                            var c = v.MaxCoord;
                                            forcedSecondaryDir = Vec3.Zero;
                                            // The snapped vector always has length 1, because the
                                            // largest component of a nonzero vector cannot be 0.
                                            forcedSecondaryDir[c] = 1 * Math.Sign(forcedTargetAxis[c]);
                                        }

                                        // A "Direction" axis is used only when no target axis gave
                                        // a secondary direction.
                                        if (forcedSecondaryDir.isZeroVector && cc.Axes != null)
                                        {
                                            // Only reached without a snapped target axis. The
                                            // first matching Direction axis wins.
                                            foreach (var ax in cc.Axes)
                                            {
                                                // Unlike the target-axis search, axes with ToothId 0
                                                // count here as well.
                                                if (ax.ToothId < 0 || ax.ToothId == 0)
                                                {
                                                    var dir = ax.TargetPoint - ax.SourcePoint;
                                                    if (!dir.isNaN_Or_Infinity)
                                                    {
                                                        dir.Normalize();
                                                        if (!dir.isZeroVector)
                                                        {
                                                            // Only an axis whose Id equals "Direction" exactly
                                                            // is used. It is taken as given, without snapping to
                                                            // a world axis.
                                                            if (ax.Id == "Direction")
                                                            {
                                                                forcedSecondaryDir = dir;
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        // The finally of this try disposes the loaded components
                                        // even if loading, sorting or copying throws.
                                        try
                                        {
                                            // Maps each part file to its part and to the list of
                                            // components loaded from it.
                                            Dictionary<CAMFile, KeyValuePair<CAMPart, List<ViewerObject>>> loadedComponents = new Dictionary<CAMFile, KeyValuePair<CAMPart, List<ViewerObject>>>();
                                            List<ViewerObject> loadedContactFiles = new List<ViewerObject>();
                                            List<ViewerObject> loadedBorderFiles = new List<ViewerObject>();
                                            // Reverse lookup from a component to the part file it
                                            // came from. The sort and the labelling loop both read
                                            // it.
                                            Dictionary<ViewerObject, CAMFile> loadedComponentCAMFiles = new Dictionary<ViewerObject, CAMFile>();


                                            // Parts are visited in construction order, and each
                                            // part's files in their own order. This is the
                                            // component order before sorting.
                                            foreach (CAMPart camPart in cc.Parts)
                                            {
                                                foreach (CAMFile file in camPart.CAMFiles)
                                                {
                                                    var fileName = file.FileName;
                                                    // Files without a name are skipped without a
                                                    // message.
                                                    if (!string.IsNullOrEmpty(fileName))
                                                    {

                                                        // Implant geometry names are used as given, without
                                                        // the folder join applied to other parts, and each
                                                        // name is loaded only once.
                                                        if (camPart.Type == CAMPartType.ImplantGeometry)
                                                        {
                                                            // The name is recorded before the existence check,
                                                            // so a missing implant file is not retried for a
                                                            // later part. It also produces no warning.
                                                            if (!loadedImplantGeometryFileNames.Contains(fileName))
                                                            {
                                                                loadedImplantGeometryFileNames.Add(fileName);
                                                                // File.Exists with a relative name resolves it
                                                                // against the process's current directory, not the
                                                                // construction file's folder.
                                                                if (File.Exists(fileName))
                                                                {
                                                                    // An implant part is skipped when any
                                                                    // ImplantGeometry margin with a real tooth id
                                                                    // belongs to one of its teeth.
                                                                    if (cc.Margins == null || !cc.Margins.Exists(m => (m.Type == MarginType.ImplantGeometry && m.ToothId >= 0 && camPart.ToothIdList != null && camPart.ToothIdList.Contains(m.ToothId))))
                                                                    {
                                                                        //only if parts has no margin with toothId
                                                                        try
                                                                        {
                                                                            // The whole implant file is read into a temporary
                                                                            // viewer object. The object is disposed after its
                                                                            // components have been split off.
                                                                            using (ViewerObject vo = new ViewerObject(Nesting.Scene, fileName, false, false))
                                                                            {
                                                                                // An implant file without triangles only adds a
                                                                                // warning.
                                                                                if (vo.TriangleCount > 0)
                                                                                {
                                                                                    // Each connected component becomes its own disc. A
                                                                                    // component whose longest boundary has 2 or fewer
                                                                                    // points is ignored.
                                                                                    foreach (var v in vo.GetMeshComponents())
                                                                                    {
                                                                                        v.IsAddedToViewer = false;
                                                                                        try
                                                                                        {
                                                                                            // A null boundary, or one with 2 or fewer points,
                                                                                            // skips the component, and the component is then
                                                                                            // disposed below.
                                                                                            var longestBoundary = MeshWay.GetLongestBoundary(v, true);
                                                                                            if (longestBoundary != null && longestBoundary.Count > 2)
                                                                                            {
                                                                                                // Z is the default orientation axis.
                                                                                                var z = DentalBaseDotNet.Vec3.AxisZ;
                                                                                                if (!forcedSecondaryDir.isNaN_Or_Infinity && !forcedSecondaryDir.isZeroVector)
                                                                                                    z = forcedSecondaryDir;
                                                                                                // The boundary is oriented around the snapped
                                                                                                // secondary direction, or around Z when there is
                                                                                                // none.
                                                                                                longestBoundary.AdoptCircleOrientation(z);

                                                                                                // The disc and its boundary get the same two user
                                                                                                // labels, passed in swapped argument order.
                                                                                                v.SetFeatureLabels(FeatureLabel.UserLabelD, FeatureLabel.UserLabelF);
                                                                                                longestBoundary.SetFeatureLabels(FeatureLabel.UserLabelF, FeatureLabel.UserLabelD);
                                                                                                // Prepares the ray queries used on this disc here
                                                                                                // and in the sub-object loop.
                                                                                                v.InitMeshAcceleratorsForRays();


                                                                                                // Stays null unless a cement-gap margin lines up
                                                                                                // with this disc.
                                                                                                CAMMargin toothmarginfile = null;
                                                                                                // Refers to the disc under test during the
                                                                                                // cement-gap search.
                                                                                                ViewerObject viewerImplMarginDisc = v;
                                                                                                // A construction without margins is treated as an
                                                                                                // empty list. No tooth id is then found, and the
                                                                                                // disc gets a fictive id.
                                                                                                foreach (var margin in cc.Margins ?? new List<CAMMargin>())
                                                                                                {
                                                                                                    // Only cement-gap margins with more than 3 points
                                                                                                    // are tested. The first whose box centre lies on a
                                                                                                    // line hitting the disc supplies the tooth id.
                                                                                                    if (margin.Points != null && margin.Points.Count > 3)
                                                                                                    {
                                                                                                        if (margin.Type == MarginType.CementGap)
                                                                                                        {
                                                                                                            // The oriented box of the margin points gives the
                                                                                                            // centre for the ray test. Its plane chosen with z
                                                                                                            // gives the ray direction.
                                                                                                            var bbox = new OBox3(margin.Points);
                                                                                                            var center = bbox.Center;
                                                                                                            var normal = bbox.GetPlane(z).Normal;
                                                                                                            // Each ray starts 0.1 behind the centre, and the two
                                                                                                            // run in opposite directions, so a disc anywhere on
                                                                                                            // the normal line through the centre is found.
                                                                                                            var d = (viewerImplMarginDisc.findRayIntersection(new Ray(center - normal * 0.1, normal), 0, double.MaxValue) != null)
                                                                                                            || (viewerImplMarginDisc.findRayIntersection(new Ray(center + normal * 0.1, -normal), 0, double.MaxValue) != null);

                                                                                                            if (d)
                                                                                                            {
                                                                                                                toothmarginfile = margin;
                                                                                                                break;
                                                                                                            }
                                                                                                        }
                                                                                                    }
                                                                                                }

                                                                                                CAMMargin marginfile = new CAMMargin();
                                                                                                marginfile.Type = MarginType.ImplantGeometry;
                                                                                                // A disc without a matching cement gap gets a
                                                                                                // fictive id that never clashes with real tooth ids
                                                                                                // (0 or more). MarginImplantDisc.Count counts every
                                                                                                // stored disc, so with two stored the next fictive
                                                                                                // id is −(1 + 2) = −3.
                                                                                                marginfile.ToothId = (toothmarginfile != null && toothmarginfile.ToothId >= 0) ? toothmarginfile.ToothId : -(1 + MarginImplantDisc.Count);//fictive margin number
                                                                                                // The synthetic margin's points are the disc's
                                                                                                // longest boundary. They later serve as obb's points
                                                                                                // when no cement gap of the same tooth is found.
                                                                                                marginfile.Points = longestBoundary.Points;
                                                                                                // The implant file name becomes the synthetic
                                                                                                // margin's name.
                                                                                                marginfile.Name = fileName;
                                                                                                // Each key is a new CAMMargin, so every boundary
                                                                                                // gets its own entry even when tooth ids repeat.
                                                                                                MarginImplantDisc[marginfile] = v;

                                                                                            }
                                                                                        }
                                                                                        catch (Exception)
                                                                                        {
                                                                                            // A failing component adds a warning, and the next
                                                                                            // component is tried.
                                                                                            messages.Add(new ParseMessage("BorderProblem in ImplantGeometry:" + file.FileName + ". ", ParseMessageType.Warning));
                                                                                        }

                                                                                        // Components not stored as discs are disposed here
                                                                                        // at once. This covers those with short boundaries
                                                                                        // and those whose processing threw before they were
                                                                                        // stored.
                                                                                        if (!MarginImplantDisc.ContainsValue(v))
                                                                                            v.Dispose();
                                                                                    }
                                                                                }
                                                                                else
                                                                                    messages.Add(new ParseMessage("No Triangles in ImplantGeometry:" + file.FileName + ". ", ParseMessageType.Warning));
                                                                            }
                                                                        }
                                                                        catch (Exception exc)
                                                                        {
                                                                            // A failing implant file is reported and also listed
                                                                            // as a critical message, which turns the final
                                                                            // dialog into the error version. The other files are
                                                                            // still loaded.
                                                                            ErrorReporting.HandleException(new Exception("Nesting.DataImport.GetMeshComponentError.ImplantGeometry", exc), false);
                                                                            messages.Add(new ParseMessage("ExceptionError in ImplantGeometry:" + file.FileName + ". " + exc.ToString(), ParseMessageType.Critical));
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Relative part names resolve against the
                                                            // construction file's folder: "part.stl" next to
                                                            // "D:\jobs\a.xml" becomes "D:\jobs\part.stl".
                                                            if (!Path.IsPathRooted(fileName))
                                                            {
                                                                fileName = Path.GetDirectoryName(fname) + "\\" + fileName;
                                                            }

                                                            // A missing part file is only a warning. The import
                                                            // continues with the other files.
                                                            if (!File.Exists(fileName))
                                                            {
                                                                messages.Add(new ParseMessage("Missing file:" + fileName, ParseMessageType.Warning));
                                                            }
                                                            else
                                                            {
                                                                try
                                                                {
                                                                    // The file mesh lives only inside this using block.
                                                                    // The components and the preform copy are separate
                                                                    // objects that outlive it.
                                                                    using (var viewerObject = new ViewerObject(Nesting.Scene, fileName, false, false))
                                                                    {
                                                                        if (viewerObject.TriangleCount > 0)
                                                                        {
                                                                            List<ViewerObject> vos = null;
                                                                            // A preform denture is kept as one piece: it is
                                                                            // copied into a new viewer object that takes the
                                                                            // file name.
                                                                            if (camPart.Type == CAMPartType.PreformBlankDenture)
                                                                            {
                                                                                // only one mesh - dont try to get components
                                                                                ViewerObject vo_complate_PreformBlankDenture = new ViewerObject(Nesting.Scene);
                                                                                vo_complate_PreformBlankDenture.FileName = fileName;
                                                                                vo_complate_PreformBlankDenture.SetMeshFrom(viewerObject, false);
                                                                                vos = new List<ViewerObject>() { vo_complate_PreformBlankDenture };
                                                                            }
                                                                            else
                                                                            {
                                                                                // Other part types are split into connected
                                                                                // components, and each component is sorted and
                                                                                // labelled on its own.
                                                                                vos = viewerObject.GetMeshComponents();
                                                                            }

                                                                            // When there are no components, a warning is added
                                                                            // and nothing from this file is kept.
                                                                            if (vos == null || (vos.Count == 0))
                                                                            {
                                                                                messages.Add(new ParseMessage("Invalid Mesh Components in:" + file.FileName, ParseMessageType.Warning));
                                                                            }
                                                                            else
                                                                            {
                                                                                // From here on, allLoadedComponents owns these
                                                                                // objects for disposal.
                                                                                allLoadedComponents.AddRange(vos);
                                                                                // Keeps one list per CAMFile, stored with its part,
                                                                                // so the sort and labelling can find the part from
                                                                                // the file.
                                                                                if (!loadedComponents.ContainsKey(file))
                                                                                    loadedComponents[file] = new KeyValuePair<CAMPart, List<ViewerObject>>(camPart, new List<ViewerObject>());
                                                                                foreach (var v in vos)
                                                                                {
                                                                                    // Every component is registered in both maps. The
                                                                                    // sort and the labelling loop depend on both
                                                                                    // lookups.
                                                                                    loadedComponents[file].Value.Add(v);
                                                                                    loadedComponentCAMFiles[v] = file;

                                                                                    // The border and contact-surface lists are filled
                                                                                    // only for these four part types.
                                                                                    if (camPart.Type == CAMPartType.Coping || camPart.Type == CAMPartType.Inlay || camPart.Type == CAMPartType.Mixed || camPart.Type == CAMPartType.Undefined)
                                                                                    {
                                                                                        if (file.Type == CAMFileType.Border)
                                                                                            loadedBorderFiles.Add(v);
                                                                                        if (file.Type == CAMFileType.ContactSurface)
                                                                                            loadedContactFiles.Add(v);
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                        else
                                                                            messages.Add(new ParseMessage("No Triangles found in:" + file.FileName, ParseMessageType.Warning));

                                                                    }
                                                                }
                                                                catch (Exception exc)
                                                                {
                                                                    // Any failure while reading a part file is reported
                                                                    // and listed as critical. The loop continues with
                                                                    // the next file.
                                                                    ErrorReporting.HandleException(new Exception("Nesting.DataImport.GetMeshComponentError", exc), false);
                                                                    messages.Add(new ParseMessage("ExceptionError in:" + file.FileName + ". " + exc.ToString(), ParseMessageType.Critical));
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                // loadedComponents accumulates over all parts, so
                                                // the warning appears only while no part so far has
                                                // produced components. Example: the first part loads
                                                // nothing and warns; the second loads and does not
                                                // warn; a third that loads nothing does not warn
                                                // either, because the count is already nonzero.
                                                if (loadedComponents.Count == 0)
                                                {
                                                    messages.Add(new ParseMessage("No CAMcomponents in CAMPart" + camPart.Id + " of type" + camPart.Type.ToString() + ".", ParseMessageType.Warning));
                                                }
                                            }

                                            // The sort uses these lists by position. Inserting a
                                            // type shifts the threshold of 3 that separates
                                            // pontic, connector and undefined parts from the rest.
                                            var CAMPartTypeLoadOrderForCrownImport = new List<CAMPartType>() { CAMPartType.Coping, CAMPartType.Inlay, CAMPartType.Mixed, CAMPartType.Pontic, CAMPartType.Connector, CAMPartType.Undefined };
                                            var CAMPartFileTypeLoadOrderForCrownImport = new List<CAMFileType>() { CAMFileType.Complete, CAMFileType.Border, CAMFileType.ContactSurface, CAMFileType.Inner, CAMFileType.Outer, CAMFileType.Undefined };

                                            #region SortCAMPart
                                            if (rec != null)
                                            {
                                                // Sets the order in which components reach rec. When
                                                // either part is a Pontic, Connector or Undefined
                                                // (index 3 or more) and the part types differ, part
                                                // type decides first. Otherwise file type decides,
                                                // and part type only breaks ties. Example: a Coping
                                                // Inner file and an Inlay Complete file sort with
                                                // the Inlay first, because Complete (0) precedes
                                                // Inner (3). A Coping Complete file sorts before a
                                                // Pontic Complete file. Part types missing from the
                                                // list get index -1, which puts them first wherever
                                                // part type decides. Components of the same CAMFile
                                                // compare equal, and List.Sort is not stable, so
                                                // their relative order is not kept.
                                                allLoadedComponents.Sort((a, b) =>
                                                {
                                                    // An element must compare equal to itself for
                                                    // List.Sort, so this case returns 0 before any
                                                    // lookup.
                                                    if (object.ReferenceEquals(a, b))
                                                        return 0;

                                                    // Every component in allLoadedComponents has an
                                                    // entry here and in loadedComponents, so these
                                                    // lookups find their keys. Adding a component to the
                                                    // list without registering it would make the sort
                                                    // throw.
                                                    var camfile_a = loadedComponentCAMFiles[a];
                                                    var camfile_b = loadedComponentCAMFiles[b];

                                                    if (object.ReferenceEquals(camfile_a, camfile_b))
                                                        return 0;


                                                    var part_a = loadedComponents[camfile_a].Key;
                                                    var part_b = loadedComponents[camfile_b].Key;

                                                    var partTypeLoadIndex_a = CAMPartTypeLoadOrderForCrownImport.IndexOf(part_a.Type);
                                                    var partTypeLoadIndex_b = CAMPartTypeLoadOrderForCrownImport.IndexOf(part_b.Type);
                                                    // Example: Coping (0) against Connector (4) differ
                                                    // and involve an index of 3 or more, so the Coping
                                                    // sorts first whatever the file types.
                                                    if (partTypeLoadIndex_a >= 3 || partTypeLoadIndex_b >= 3)
                                                    {
                                                        if (partTypeLoadIndex_a != partTypeLoadIndex_b)
                                                        {
                                                            if (partTypeLoadIndex_a < partTypeLoadIndex_b)
                                                                return -1;
                                                            else
                                                                return +1;
                                                        }
                                                    }

                                                    var fileLoadIndex_a = CAMPartFileTypeLoadOrderForCrownImport.IndexOf(camfile_a.Type);
                                                    var fileLoadIndex_b = CAMPartFileTypeLoadOrderForCrownImport.IndexOf(camfile_b.Type);

                                                    // Example: two Coping parts with Border (1) against
                                                    // Inner (3) sort the Border file first.
                                                    if (fileLoadIndex_a != fileLoadIndex_b)
                                                    {
                                                        if (fileLoadIndex_a < fileLoadIndex_b)
                                                            return -1;
                                                        else
                                                            return +1;
                                                    }

                                                    // Reached only when the file types match. Example:
                                                    // Coping Complete sorts before Inlay Complete,
                                                    // because Coping has index 0 and Inlay has index 1.
                                                    if (partTypeLoadIndex_a != partTypeLoadIndex_b)
                                                    {
                                                        if (partTypeLoadIndex_a < partTypeLoadIndex_b)
                                                            return -1;
                                                        else
                                                            return +1;
                                                    }

                                                    // Files with the same part type and file type stay
                                                    // unordered relative to each other.
                                                    return 0;
                                                });
                                            }
                                            #endregion

                                            // Iterates a copy of the list. The finally block below
                                            // disposes every entry of the original.
                                            foreach (var l in new List<ViewerObject>(allLoadedComponents))
                                            {
                                                // Both lookups succeed, because every component was
                                                // registered in both maps when it was loaded.
                                                var camfile = loadedComponentCAMFiles[l];
                                                var campart = loadedComponents[camfile].Key;

                                                //set to UserLabelD in order not get confused with FeatureLabel.BoundaryMeshTriangle
                                                l.SetFeatureLabels(FeatureLabel.UserLabelD, ~FeatureLabel.UserLabelD);
                                                // Crown is the default surface type.
                                                var surfaceType = SurfaceType.Crown;

                                                // Without a secondary direction every component
                                                // becomes CrownWithoutAbutment. Pontic and connector
                                                // parts override either value.
                                                if (forcedSecondaryDir.isNaN_Or_Infinity || forcedSecondaryDir.isZeroVector)
                                                {
                                                    //without abutment
                                                    surfaceType = SurfaceType.CrownWithoutAbutment;
                                                }

                                                // Part types other than Pontic and Connector keep
                                                // the value chosen above.
                                                switch (campart.Type)
                                                {
                                                    case CAMPartType.Pontic:
                                                        surfaceType = SurfaceType.Pontic;
                                                        break;
                                                    case CAMPartType.Connector:
                                                        surfaceType = SurfaceType.Connector;
                                                        break;
                                                }


                                                // Components from Undefined file types get no
                                                // UserLabelA. Inner adds the intaglio label and
                                                // ContactSurface adds the contact label.
                                                if (camfile.Type != CAMFileType.Undefined)
                                                {
                                                    FeatureLabel featureLabelToSet = FeatureLabel.UserLabelA;//mark as CrownFileComponent

                                                    if (camfile.Type == CAMFileType.Inner)
                                                        featureLabelToSet |= FeatureLabel.ConstructionIntaglio;

                                                    if (camfile.Type == CAMFileType.ContactSurface)
                                                        featureLabelToSet |= FeatureLabel.ContactSurface;

                                                    // Every case, including the default, makes the same
                                                    // call, so the file type matters only through the
                                                    // labels combined above.
                                                    switch (camfile.Type)
                                                    {
                                                        case CAMFileType.Complete:
                                                            l.SetFeatureLabels(featureLabelToSet, FeatureLabel.UserLabelA);
                                                            break;
                                                        case CAMFileType.Border:
                                                            l.SetFeatureLabels(featureLabelToSet, FeatureLabel.UserLabelA);
                                                            break;
                                                        case CAMFileType.ContactSurface:
                                                            l.SetFeatureLabels(featureLabelToSet, FeatureLabel.UserLabelA);
                                                            break;
                                                        case CAMFileType.Inner:
                                                            l.SetFeatureLabels(featureLabelToSet, FeatureLabel.UserLabelA);
                                                            break;
                                                        case CAMFileType.Outer:
                                                            l.SetFeatureLabels(featureLabelToSet, FeatureLabel.UserLabelA);
                                                            break;
                                                        default:
                                                            l.SetFeatureLabels(featureLabelToSet, FeatureLabel.UserLabelA);
                                                            break;
                                                    }
                                                }

                                                // Writes the surface type chosen above to the whole
                                                // component mesh.
                                                l.SetSurfaceLabelToMesh(surfaceType);


                                                // Starts every triangle's feature value at 0, the
                                                // "no margin" value for the indices written below.
                                                l.SetTriangleFeatures(0);

                                                // rec holds the components copied so far. A
                                                // component left with no triangles after removing
                                                // duplicates is skipped and never copied.
                                                int duplicatesRemoved = GreenBody.RemoveExactlyDuplicateTriangles(rec, l);
                                                if (duplicatesRemoved > 0)
                                                {
                                                    // Removed duplicates are only traced. The component
                                                    // is still copied while it has triangles left.
                                                    Trace.WriteLine("CAM Import removed " + duplicatesRemoved.ToString() + " duplicate triangles");
                                                    if (l.TriangleCount == 0)
                                                    {
                                                        Trace.WriteLine("CAM Import cleaned complete duplicate mesh.");
                                                        continue;
                                                    }

                                                }

                                                // Projecting margins onto the components depends on
                                                // this application setting.
                                                bool importMarginsAsProjectionCurves = Config.ApplicationSettings.NestingDataImportProjectMargins;
                                                // Preform dentures never get projected margins,
                                                // whatever the setting.
                                                if (campart.Type == CAMPartType.PreformBlankDenture)
                                                {
                                                    importMarginsAsProjectionCurves = false;	// preforms have always margins  
                                                }
                                                // projections are problematic if the mesh has overlapping parts (e.g. holding pins as an extension to the mesh)
                                                if (margins.Count > 0 & importMarginsAsProjectionCurves)
                                                {
                                                    // Records whether any margin was projected onto this
                                                    // component, which decides whether the growing step
                                                    // runs.
                                                    bool projectedMargins = false;
                                                    foreach (var mf in margins)
                                                    {
                                                        // IndexOf finds the first entry equal to mf. The
                                                        // sub-object loop below uses the same lookup, so the
                                                        // feature byte written here and
                                                        // SubObject_ElementIndexInBridge there refer to the
                                                        // same margin.
                                                        int marginIndex = margins.IndexOf(mf);
                                                        // Only margins with more than 3 points are
                                                        // projected. Shorter kept margins still get their
                                                        // sub-object entries below.
                                                        if (mf.Points != null && mf.Points.Count > 3)
                                                        {
                                                            {
                                                                {
                                                                    int ptCount = mf.Points.Count;
                                                                    // Samples margin points to check that the margin
                                                                    // lies on this component within 0.3. With up to 10
                                                                    // points, steps equals the count, so only the first
                                                                    // point is tested. With 12 points, indices 0, 3, 6
                                                                    // and 9 are tested; with 40 points, 0, 10, 20 and
                                                                    // 30; with 200 points, every tenth point.
                                                                    int steps = (ptCount <= 10 ? ptCount : Math.Min(ptCount / 4, 10));
                                                                    bool mfOnComponent = true;
                                                                    // The loop starts at index 0, so the first point is
                                                                    // always tested. One sampled point with no component
                                                                    // point within the 0.3 limit rejects the whole
                                                                    // margin for this component.
                                                                    for (int i = 0; i < ptCount; i += steps)
                                                                    {
                                                                        if (l.findNearestPoint(mf.Points[i], 0.3) == null)
                                                                        {
                                                                            mfOnComponent = false;
                                                                            break;
                                                                        }
                                                                    }
                                                                    if (mfOnComponent)
                                                                    {
                                                                        try
                                                                        {
                                                                            // A failing projection only leaves this margin
                                                                            // unmarked on this component.
                                                                            var prj = MeshWay.ProjectMeshCurveWithoutSubdivision(l, mf.Points, 1, true, true, true);
                                                                            if (prj != null && prj.Count > 0)
                                                                            {
                                                                                prj.SetFeatureLabels(FeatureLabel.UserLabelD | FeatureLabel.BoundaryMeshTriangle, 0);
                                                                                for (int k = 0; k < prj.Count; k++)
                                                                                {
                                                                                    var v = prj[k];
                                                                                    // The triangle count is read once into t before the
                                                                                    // loop starts.
                                                                                    for (int t = v.TriangleCount, ti = 0; ti < t; ++ti)
                                                                                    {
                                                                                        var tri = v.GetTriangleAt(ti);
                                                                                        // FeatureLowByte holds marginIndex + 1, so 0 stays
                                                                                        // "no margin" and the first margin writes 1. In an
                                                                                        // unchecked context the byte cast keeps only the low
                                                                                        // 8 bits, so a 256th margin would write 0.
                                                                                        tri.FeatureLowByte = (byte)(marginIndex + 1);
                                                                                    }
                                                                                }

                                                                                projectedMargins = true;
                                                                            }
                                                                        }
                                                                        catch (Exception)
                                                                        {
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    // Growing runs only after at least one margin was
                                                    // projected onto this component.
                                                    if (projectedMargins)
                                                        GreenBody.TriangleFeatureGrowing(l);

                                                }
                                                // Components are appended to rec in sorted order,
                                                // each after its labels, surface type and margin
                                                // features have been set.
                                                rec.CopyIntoMesh(l, false, 0, 0);
                                            }
                                        }
                                        finally
                                        {
                                            //free
                                            if (allLoadedComponents != null)
                                            {
                                                // Disposes every loaded component, copied or
                                                // skipped. The implant discs in MarginImplantDisc
                                                // are not in this list.
                                                foreach (var x in allLoadedComponents)
                                                    x.Dispose();
                                                allLoadedComponents = null;
                                            }
                                        }

                                        // The sub-object entries below are written on cleared mesh
                                        // data. With no stored count, the counter starts at 0.
                                        rec.ClearMeshData();
                                        // Without kept margins, this block writes nothing. If the
                                        // count then reads 0 or is missing, the finally block of
                                        // the method adds one generic sub-object.
                                        if (margins.Count > 0)
                                        {
                                            // The counter continues from any stored count. Every
                                            // entry below is written under the counter's current
                                            // value.
                                            int subObjectCounter = rec.GetMeshData_Int("SubObject_Count") ?? 0;
                                            foreach (CAMMargin cm in margins)
                                            {
                                                // Example: the third kept margin has marginIndex 2
                                                // and writes 3 to SubObject_ElementIndexInBridge.
                                                int marginIndex = margins.IndexOf(cm);

                                                // A single margin makes the metadata valid, even if
                                                // it yields no axis.
                                                validMetaData = true;

                                                // Stays zero when neither the WIZ margin curves nor
                                                // the margin's axes give an insertion axis. In that
                                                // case no insertion-axis entry is written.
                                                Vec3 insertionAxis = Vec3.Zero;
                                                bool insertionAxisDefined = false;

                                                // A WIZ angle curve matches the margin by name,
                                                // ignoring case, and the first match defines the
                                                // axis.
                                                if (cc.WIZ_MarginAngles != null && cc.WIZ_MarginAngles.Count > 0)
                                                {
                                                    foreach (Curve ang in cc.WIZ_MarginAngles)
                                                    {
                                                        if (ang.Name != null && ang.Name.Equals(cm.Name, StringComparison.OrdinalIgnoreCase))
                                                        {
                                                            var alpha = ang.AngleA;
                                                            var beta = ang.AngleB;
                                                            if (double.IsNaN(alpha))
                                                                alpha = 0;
                                                            if (double.IsNaN(beta))
                                                                beta = 90;

                                                            // rotBeta turns by B about Z and rotAlpha by A
                                                            // about Y, with B defaulting to 90 when NaN.
                                                            // Rotating Z about Z changes nothing, so with A = 0
                                                            // the insertion axis is Z whatever B is. B matters
                                                            // only when A is nonzero.
                                                            var rotBeta = Matrix4.Rotation(Vec3.AxisZ, beta / 180 * Math.PI);
                                                            // These angles are in degrees and used unnegated,
                                                            // unlike the construction-wide WIZ angles above,
                                                            // which are negated.
                                                            var rotAlpha = Matrix4.Rotation(Vec3.AxisY, alpha / 180 * Math.PI);
                                                            var rotZ = (rotBeta).MultDirMatrix(rotAlpha.MultDirMatrix(Vec3.AxisZ));
                                                            insertionAxis = rotZ.GetNormalized();
                                                            insertionAxisDefined = true;
                                                            break;
                                                        }
                                                    }
                                                    // "2" marks an axis taken from the WIZ margin
                                                    // angles, and "1" below marks one taken from the
                                                    // margin's own axes. An axis found from the angles
                                                    // skips the axis search.
                                                    if (insertionAxisDefined)
                                                        rec.SetMeshData_String("SubObject_DataImportOfMarginAxis_" + subObjectCounter, "2");
                                                }

                                                // Runs when no WIZ curve matched this margin, or
                                                // when there are no WIZ curves.
                                                if (!insertionAxisDefined)
                                                {
                                                    if (cm.Axes != null)
                                                    {
                                                        foreach (var ax in cm.Axes)
                                                        {
                                                            // Only axes of this margin's tooth that are not
                                                            // flagged as non-milling axes count. The first that
                                                            // normalises to a nonzero vector wins.
                                                            if (ax.ToothId == cm.ToothId && !ax.NotAMillingAxis.GetValueOrDefault(false))
                                                            {
                                                                var dir = ax.TargetPoint - ax.SourcePoint;
                                                                if (!dir.isNaN_Or_Infinity)
                                                                {
                                                                    dir.Normalize();
                                                                    if (!dir.isZeroVector)
                                                                    {
                                                                        insertionAxis = dir;
                                                                        insertionAxisDefined = true;
                                                                        break;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    if (insertionAxisDefined)
                                                        rec.SetMeshData_String("SubObject_DataImportOfMarginAxis_" + subObjectCounter, "1");
                                                }
                                                // Starts at zero. It is filled from the target axis
                                                // or from a SecondaryDirection axis.
                                                Vec3 socket_axis = Vec3.Zero;
                                                if (!forcedTargetAxis.isNaN_Or_Infinity && !forcedTargetAxis.isZeroVector)
                                                {
                                                    // When the target axis is exactly a world axis, it
                                                    // equals its snapped form and no secondary axis is
                                                    // stored. socket_axis then comes from a
                                                    // "SecondaryDirection" axis, if there is one.
                                                    // Example: WIZ angles both zero, with no overriding
                                                    // axis, leave the target axis at (0, 0, 1).
                                                    if (forcedTargetAxis != forcedSecondaryDir)
                                                    {
                                                        // The target axis is stored as this sub-object's
                                                        // secondary axis and reused as its socket axis.
                                                        rec.SetMeshData_Direction("SubObject_AxisSecondary_" + subObjectCounter, forcedTargetAxis, true);
                                                        socket_axis = forcedTargetAxis;
                                                    }
                                                }
                                                // Without a secondary axis, the first valid
                                                // "SecondaryDirection" axis with ToothId 0 or below
                                                // becomes the socket axis.
                                                if (socket_axis.isNaN_Or_Infinity || socket_axis.isZeroVector)
                                                {
                                                    if (cc.Axes != null)
                                                    {
                                                        foreach (var ax in cc.Axes)
                                                        {
                                                            if (ax.ToothId < 0 || ax.ToothId == 0)
                                                            {
                                                                var dir = ax.TargetPoint - ax.SourcePoint;
                                                                if (!dir.isNaN_Or_Infinity)
                                                                {
                                                                    dir.Normalize();
                                                                    if (!dir.isZeroVector)
                                                                    {
                                                                        // Id must equal "SecondaryDirection" exactly. Other
                                                                        // axes with ToothId 0 or below are passed over.
                                                                        if (ax.Id == "SecondaryDirection")
                                                                        {
                                                                            socket_axis = dir;
                                                                            break;
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                // Set only when this margin lies over an implant
                                                // disc. It switches the margin to the implant
                                                // branches below.
                                                CAMMargin marginProstheticDiscOverImplantGeometry = null;
                                                {
                                                    // Holds the matched disc for the preparation-margin
                                                    // search further down, or null when no disc matched.
                                                    ViewerObject viewerImplMarginDisc = null;
                                                    // Matching needs at least 3 margin points and at
                                                    // least one stored disc.
                                                    if (cm.Points != null && (cm.Points.Count > 2) && MarginImplantDisc != null && MarginImplantDisc.Count > 0)
                                                    {
                                                        // The centre of the margin's box is the start point
                                                        // for the ray tests against the discs.
                                                        var o = new OBox3(cm.Points);
                                                        var center = o.Center;
                                                        // The ray direction falls back in this order: socket
                                                        // axis, target axis, snapped secondary direction,
                                                        // then Z.
                                                        var prepAxes = socket_axis;
                                                        if (prepAxes.isNaN_Or_Infinity || prepAxes.isZeroVector)
                                                            prepAxes = forcedTargetAxis;
                                                        if (prepAxes.isNaN_Or_Infinity || prepAxes.isZeroVector)
                                                            prepAxes = forcedSecondaryDir;
                                                        if (prepAxes.isNaN_Or_Infinity || prepAxes.isZeroVector)
                                                            prepAxes = Vec3.AxisZ;

                                                        CAMMargin matchedDiscMargin = null;
                                                        // A disc with a real tooth id matches only a margin
                                                        // with the same tooth id. A disc with a fictive
                                                        // negative id matches when a ray through the
                                                        // margin's box centre along prepAxes hits it. The
                                                        // first match ends the search.
                                                        foreach (var e in MarginImplantDisc.Keys)
                                                        {
                                                            viewerImplMarginDisc = MarginImplantDisc[e];
                                                            // Each stored disc must still hold triangles. A
                                                            // disposed or empty one throws, and the catch around
                                                            // the construction import then discards the whole
                                                            // result.
                                                            if (viewerImplMarginDisc.IsDisposedViewerObject || viewerImplMarginDisc.TriangleCount == 0)
                                                                throw new Exception("voImplantMarginDisc got disposed");

                                                            // A disc's real id comes either from a cement gap
                                                            // when the disc was loaded, or from an earlier
                                                            // margin that was bound to it below.
                                                            if (e.ToothId >= 0)
                                                            {
                                                                // A disc with a different real id never matches,
                                                                // even when it lies directly under this margin.
                                                                if (e.ToothId == cm.ToothId)
                                                                {
                                                                    matchedDiscMargin = e;
                                                                    break;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                //find in center+-z
                                                                if ((viewerImplMarginDisc.findRayIntersection(new Ray(center - prepAxes * 0.1, prepAxes), 0, double.MaxValue) != null)
                                                                || (viewerImplMarginDisc.findRayIntersection(new Ray(center + prepAxes * 0.1, -prepAxes), 0, double.MaxValue) != null))
                                                                {
                                                                    matchedDiscMargin = e;
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                        // When nothing matched, viewerImplMarginDisc still
                                                        // holds the last disc inspected. Clearing it keeps
                                                        // the preparation-margin search below limited to a
                                                        // disc that actually matched.
                                                        if (matchedDiscMargin != null)
                                                        {
                                                            // Binds the matched disc to this margin's tooth id.
                                                            // A later margin with the same tooth id then finds
                                                            // it by id instead of by ray test, and the
                                                            // cement-gap lookup below can search by that id.
                                                            matchedDiscMargin.ToothId = cm.ToothId;
                                                            marginProstheticDiscOverImplantGeometry = matchedDiscMargin;
                                                        }
                                                        else
                                                            viewerImplMarginDisc = null;
                                                    }

                                                    // Example: a Preparation margin named "A" gets
                                                    // "Margin_Preparation_A".
                                                    rec.SetMeshData_String("SubObject_Name_" + subObjectCounter, ("Margin_" + cm.Type.ToString() + "_" + cm.Name));

                                                    // Implant axes from the reader are copied as
                                                    // separate axis, position, matrix and descriptor
                                                    // entries under this sub-object's index.
                                                    if (cm.ImplantAxes != null)
                                                    {
                                                        rec.SetMeshData_Direction("SubObject_CAMImportImplant_AxisX_" + subObjectCounter, cm.ImplantAxes.AxisX, true);
                                                        rec.SetMeshData_Direction("SubObject_CAMImportImplant_AxisY_" + subObjectCounter, cm.ImplantAxes.AxisY, true);
                                                        rec.SetMeshData_Direction("SubObject_CAMImportImplant_AxisZ_" + subObjectCounter, cm.ImplantAxes.AxisZ, true);
                                                        rec.SetMeshData_Point("SubObject_CAMImportImplant_Position_" + subObjectCounter, cm.ImplantAxes.Position);
                                                        // The matrix is built from the same three axes and
                                                        // the same position that are stored separately
                                                        // above.
                                                        rec.SetMeshData_Matrix4("SubObject_CAMImportImplant_Matrix_" + subObjectCounter, Matrix4.TransformationToCoordinateSystem(cm.ImplantAxes.AxisX, cm.ImplantAxes.AxisY, cm.ImplantAxes.AxisZ, cm.ImplantAxes.Position));
                                                        rec.SetMeshData_String("SubObject_CAMImportImplant_ImplantDescriptorName_" + subObjectCounter, cm.ImplantAxes.ImplantKITName);
                                                        rec.SetMeshData_String("SubObject_CAMImportImplant_ImplantDescriptorID_" + subObjectCounter, cm.ImplantAxes.ImplantKITID);
                                                        rec.SetMeshData_String("SubObject_CAMImportImplant_ImplantDescriptor_" + subObjectCounter, cm.ImplantAxes.ImplantDescriptor);
                                                        rec.SetMeshData_String("SubObject_CAMImportImplant_ToothDescriptor_" + subObjectCounter, cm.ImplantAxes.ToothDescriptor);
                                                        rec.SetMeshData_String("SubObject_CAMImportImplant_ImplantAxesImportFileName_" + subObjectCounter, cm.ImplantAxes.ImplantAxesImportFileName);
                                                    }



                                                    // Stays null unless a prosthetic margin or an
                                                    // implant disc sets it.
                                                    ToothPartType? useReconstructionPartType = null;

                                                    // The default type is Copy when
                                                    // NestingDataImportDefaultTypeToCoping is set, and
                                                    // None otherwise.
                                                    ReconstructionType? useReconstructionType = Config.ApplicationSettings.NestingDataImportDefaultTypeToCoping ? ReconstructionType.Copy : ReconstructionType.None;
                                                    {
                                                        // Prosthetic margin types make a ProstheticPart of
                                                        // the collected denture. Each stores its points
                                                        // under a key named after its type.
                                                        if (cm.Type == MarginType.ProstheticTeethShell || cm.Type == MarginType.ProstheticBasePlate || cm.Type == MarginType.ProstheticAlveolarRidge)
                                                        {
                                                            // Prosthetic margins replace the default
                                                            // reconstruction type.
                                                            useReconstructionType = ReconstructionType.ProstheticPart;
                                                            useReconstructionPartType = ToothPartType.CollectedDigitalDenture;
                                                            if (cm.Type == MarginType.ProstheticBasePlate)
                                                            {
                                                                // A base plate stores its points under the
                                                                // preparation key, with surface type Preparation.
                                                                rec.SetMeshData_PointArray("SubObject_MarginPreparation_" + subObjectCounter, cm.Points);
                                                                rec.SetMeshData_Int("SubObject_SurfaceType_" + subObjectCounter, (int)SurfaceType.Preparation);
                                                            }
                                                            else if (cm.Type == MarginType.ProstheticTeethShell)
                                                            {
                                                                rec.SetMeshData_PointArray("SubObject_MarginProstheticTeethShell_" + subObjectCounter, cm.Points);
                                                                rec.SetMeshData_Int("SubObject_SurfaceType_" + subObjectCounter, (int)SurfaceType.ProstheticTeethShell);
                                                            }
                                                            else if (cm.Type == MarginType.ProstheticAlveolarRidge)
                                                            {
                                                                rec.SetMeshData_PointArray("SubObject_MarginAlveolarRidge_" + subObjectCounter, cm.Points);
                                                                rec.SetMeshData_Int("SubObject_SurfaceType_" + subObjectCounter, (int)SurfaceType.ProstheticAlveolarRidge);
                                                            }

                                                        }
                                                        else if (marginProstheticDiscOverImplantGeometry != null)
                                                        {
                                                            // A margin over a matched implant disc stores no
                                                            // preparation points here. Its points go to the
                                                            // emergence-profile entry written below.
                                                            rec.SetMeshData_Int("SubObject_SurfaceType_" + subObjectCounter, (int)SurfaceType.ImplantPrepMarginDisc);
                                                            // Without a prosthetic type, the part type becomes
                                                            // PreparationRadial.
                                                            if (!useReconstructionPartType.HasValue)
                                                            {
                                                                // The implant-disc branch sets PreparationRadial as
                                                                // the part type.
                                                                useReconstructionPartType = ToothPartType.PreparationRadial;
                                                            }
                                                            if (!useReconstructionType.HasValue)
                                                            {
                                                                useReconstructionType = ReconstructionType.ImplantSubstructure;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Every other margin counts as a preparation margin.
                                                            rec.SetMeshData_PointArray("SubObject_MarginPreparation_" + subObjectCounter, cm.Points);
                                                            rec.SetMeshData_Int("SubObject_SurfaceType_" + subObjectCounter, (int)SurfaceType.Preparation);
                                                        }



                                                        // The same box centre serves as both the bottom
                                                        // centre and the gravity centre of the sub-object.
                                                        var markerbox = new OBox3(cm.Points);
                                                        Vec3 markerCenter = markerbox.Center;

                                                        // The part type wins when set. Otherwise the type is
                                                        // Inlay for reconstruction types in the inlay
                                                        // collection and Crown for all others.
                                                        rec.SetMeshData_String("SubObject_TypeString_" + subObjectCounter, (useReconstructionPartType ?? (ReconstructionTypeCollection.Inlays.Contains(useReconstructionType ?? ReconstructionType.None) ? ToothPartType.Inlay : ToothPartType.Crown)).ToString());
                                                        // The reconstruction type is stored both as its name
                                                        // and as its integer value.
                                                        rec.SetMeshData_String("SubObject_ReconstructionTypeString_" + subObjectCounter, (useReconstructionType ?? ReconstructionType.None).ToString());
                                                        rec.SetMeshData_Int("SubObject_ReconstructionType_" + subObjectCounter, (int)(useReconstructionType ?? ReconstructionType.None));
                                                        rec.SetMeshData_Point("SubObject_CenterOfBottom_" + subObjectCounter, markerCenter);
                                                        rec.SetMeshData_Point("SubObject_CenterOfGravity_" + subObjectCounter, markerCenter);
                                                        rec.SetMeshData_OBox3("SubObject_OBox_" + subObjectCounter, markerbox);


                                                        // Axes are stored only when valid, so a missing key
                                                        // means no axis was found.
                                                        if (!socket_axis.isNaN_Or_Infinity && !socket_axis.isZeroVector)
                                                            rec.SetMeshData_Direction("SubObject_AxisO_" + subObjectCounter, socket_axis, true);
                                                        if (!insertionAxis.isNaN_Or_Infinity && !insertionAxis.isZeroVector)
                                                            rec.SetMeshData_Direction("SubObject_AxisInsertion_" + subObjectCounter, insertionAxis, true);

                                                        // The index is 1-based: the first margin in the list
                                                        // gets 1, and the implant sub-objects of a margin
                                                        // share its index.
                                                        rec.SetMeshData_Int("SubObject_ElementIndexInBridge_" + subObjectCounter, marginIndex + 1);


                                                        // The count is rewritten after every entry, so it
                                                        // matches the number of fully written sub-objects.
                                                        subObjectCounter++;
                                                        rec.SetMeshData_Int("SubObject_Count", subObjectCounter);



                                                        // Only margins over a matched disc get the three
                                                        // implant sub-objects.
                                                        if (marginProstheticDiscOverImplantGeometry != null)
                                                        {
                                                            // obb prefers a cement-gap margin with the disc's
                                                            // tooth id. Without one it is the disc's own
                                                            // synthetic margin, whose points are the disc's
                                                            // longest boundary.
                                                            CAMMargin obb = marginProstheticDiscOverImplantGeometry;

                                                            // cc.Margins cannot be null here, because the kept
                                                            // margins were taken from it.
                                                            foreach (var v in cc.Margins)
                                                            {
                                                                if (v.Points != null && (v.Points.Count > 3))
                                                                {
                                                                    // The disc's tooth id now equals this margin's, so
                                                                    // this search finds a cement gap of the same tooth.
                                                                    if (v.Type == MarginType.CementGap && v.ToothId == marginProstheticDiscOverImplantGeometry.ToothId)
                                                                    {
                                                                        obb = v;
                                                                        break;
                                                                    }
                                                                }
                                                            }

                                                            // Box of obb's points. Only its plane normal is
                                                            // used.
                                                            var axToPrepPlane_0 = new OBox3(obb.Points);
                                                            // Flips the normal of obb's box so that its dot
                                                            // product with socket_axis is not negative. All axes
                                                            // of the implant sub-objects use this outward
                                                            // normal. With a zero socket_axis the dot product is
                                                            // zero, so the normal keeps its original sign.
                                                            Vec3 axToPrepPlane_N_prepRefOut = axToPrepPlane_0.GetPlane(socket_axis).Normal;
                                                            if (axToPrepPlane_N_prepRefOut.Dot(socket_axis) < 0)
                                                                axToPrepPlane_N_prepRefOut = -axToPrepPlane_N_prepRefOut;


                                                            // gOuter is built from obb's points, which are
                                                            // either the cement gap or the disc boundary. gInner
                                                            // is built from this margin's points. Both are
                                                            // aligned to the outward normal.
                                                            var gOuter = new OBox3(obb.Points, axToPrepPlane_N_prepRefOut);
                                                            var gInner = new OBox3(cm.Points, axToPrepPlane_N_prepRefOut);
                                                            // The inner centre is the default bottom centre, and
                                                            // it is the gravity centre of all three implant
                                                            // sub-objects.
                                                            Vec3 implantGeometryTypeBorderCenterPoint = gInner.Center;
                                                            Vec3 surfaceCenter = implantGeometryTypeBorderCenterPoint;
                                                            // Both start as the inner box. obbMargEmergProf is
                                                            // replaced when a preparation margin is accepted,
                                                            // while obbMargImplGeo stays the inner box.
                                                            var obbMargEmergProf = gInner;
                                                            var obbMargImplGeo = gInner;

                                                            var surface_toothPartCenter = implantGeometryTypeBorderCenterPoint;
                                                            // All three implant sub-objects use
                                                            // ImplantSubstructure as their reconstruction type.
                                                            var su_recType = ReconstructionType.ImplantSubstructure;
                                                            CAMMargin margPrepPartToGetC0fromGap = null;

                                                            {
                                                                // check for a preparation margin
                                                                if (viewerImplMarginDisc != null)
                                                                {
                                                                    // Searches all construction margins, not only the
                                                                    // kept ones, for preparation or crown-border curves
                                                                    // that lie over the matched disc.
                                                                    foreach (var margin in cc.Margins)
                                                                    {
                                                                        if (margin.Points != null && (margin.Points.Count > 3))
                                                                        {
                                                                            if (margin.Type == MarginType.Preparation || margin.Type == MarginType.CrownBorder)
                                                                            {
                                                                                // Each candidate's box is aligned to the same
                                                                                // outward normal, so the box centres can be compared
                                                                                // along it.
                                                                                var ob_margin = new OBox3(margin.Points, axToPrepPlane_N_prepRefOut);
                                                                                Vec3 c = ob_margin.Center;
                                                                                // Both rays start 0.1 behind the centre and run in
                                                                                // opposite directions. Together they test the whole
                                                                                // line through the centre along the normal,
                                                                                // including a disc lying exactly at the centre.
                                                                                var n = viewerImplMarginDisc.findRayIntersection(new Ray(c - axToPrepPlane_N_prepRefOut * 0.1, axToPrepPlane_N_prepRefOut), 0, double.MaxValue);
                                                                                var n2 = viewerImplMarginDisc.findRayIntersection(new Ray(c + axToPrepPlane_N_prepRefOut * 0.1, -axToPrepPlane_N_prepRefOut), 0, double.MaxValue);

                                                                                if (n != null || n2 != null)
                                                                                {
                                                                                    // d points from this margin's centre to the current
                                                                                    // reference centre, which is obb first and then the
                                                                                    // last accepted margin. A margin is accepted only
                                                                                    // when the reference lies further along the outward
                                                                                    // normal, so the result is the lowest overlapping
                                                                                    // margin below the gap, whatever the order. Example
                                                                                    // with heights along the normal: gap at 5, margin A
                                                                                    // at 3 is accepted; B at 4 is then rejected (3 − 4 =
                                                                                    // −1); C at 1 is accepted (3 − 1 = 2). Equal heights
                                                                                    // are rejected.
                                                                                    var d = new OBox3((margPrepPartToGetC0fromGap == null ? obb.Points : margPrepPartToGetC0fromGap.Points), axToPrepPlane_N_prepRefOut).Center - c;

                                                                                    if (d.Dot(axToPrepPlane_N_prepRefOut) > 0)
                                                                                    {
                                                                                        // The accepted margin's centre becomes the bottom
                                                                                        // centre, and its box becomes the implant-geometry
                                                                                        // box.
                                                                                        margPrepPartToGetC0fromGap = margin;
                                                                                        surfaceCenter = c;
                                                                                        obbMargEmergProf = ob_margin;
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            // When no preparation or crown-border margin was
                                                            // accepted, obb serves as the reference margin.
                                                            if (margPrepPartToGetC0fromGap == null)
                                                                margPrepPartToGetC0fromGap = obb;
                                                            // Grows the selected margin's box to take in the gap
                                                            // centre, so the implant-geometry box spans both.
                                                            obbMargEmergProf.ExtendBy(gOuter.Center);
                                                            // Writes three sub-objects per matched disc: i = 0
                                                            // implant geometry, i = 1 emergence profile, i = 2
                                                            // screw on implant. Their point sets are, in that
                                                            // order, the selected preparation margin or obb,
                                                            // this margin, and obb. Their boxes are
                                                            // obbMargEmergProf, gInner and gOuter. Example: a
                                                            // margin with a matched disc adds four sub-objects
                                                            // in total, taking the count from 0 to 4.
                                                            for (int i = 0; i < 3; i++)
                                                            {
                                                                // The screw entry always takes obb's points.
                                                                var margProstheticDiscOverImplantGeometry = obb;
                                                                // i = 1 fails both tests and becomes
                                                                // EmergenceProfile.
                                                                SurfaceType useSurfaceType = ((i == 0)) ? SurfaceType.CrownProstheticImplantGeometry : (i == 2) ? SurfaceType.CrownProstheticImplantScrewOnImplant : SurfaceType.EmergenceProfile;

                                                                rec.SetMeshData_Int("SubObject_SurfaceType_" + subObjectCounter, (int)useSurfaceType);
                                                                if (useSurfaceType == SurfaceType.CrownProstheticImplantGeometry)
                                                                {
                                                                    // Takes the accepted preparation margin's points, or
                                                                    // obb's points when none was accepted.
                                                                    rec.SetMeshData_PointArray("SubObject_MarginImplantGeometry_" + subObjectCounter, (margPrepPartToGetC0fromGap ?? margProstheticDiscOverImplantGeometry).Points);
                                                                }
                                                                else if (useSurfaceType == SurfaceType.CrownProstheticImplantScrewOnImplant)
                                                                {
                                                                    rec.SetMeshData_PointArray("SubObject_MarginScrewOnImplantGeometry_" + subObjectCounter, margProstheticDiscOverImplantGeometry.Points);
                                                                }
                                                                else if (useSurfaceType == SurfaceType.EmergenceProfile)
                                                                {
                                                                    rec.SetMeshData_PointArray("SubObject_MarginEmergenceProfile_" + subObjectCounter, cm.Points);
                                                                }

                                                                // The type names are the screw for i = 2, the
                                                                // implant geometry for i = 0, and the abutment for
                                                                // the emergence profile.
                                                                rec.SetMeshData_String("SubObject_TypeString_" + subObjectCounter, (useSurfaceType == SurfaceType.CrownProstheticImplantScrewOnImplant) ? ToothPartType.ProstheticPartScrew.ToString() : (useSurfaceType == SurfaceType.CrownProstheticImplantGeometry) ? ToothPartType.ProstheticPartImplantGeometry.ToString() : (ToothPartType.ProstheticPartAbutment.ToString()));
                                                                rec.SetMeshData_String("SubObject_ReconstructionTypeString_" + subObjectCounter, su_recType.ToString());
                                                                rec.SetMeshData_Int("SubObject_ReconstructionType_" + subObjectCounter, (int)su_recType);

                                                                // All three entries share the same bottom centre and
                                                                // the same gravity centre.
                                                                rec.SetMeshData_Point("SubObject_CenterOfBottom_" + subObjectCounter, surfaceCenter);
                                                                rec.SetMeshData_Point("SubObject_CenterOfGravity_" + subObjectCounter, surface_toothPartCenter);

                                                                // For these entries, the socket axis and the
                                                                // insertion axis are both the outward normal instead
                                                                // of the margin-level axes.
                                                                rec.SetMeshData_Direction("SubObject_AxisO_" + subObjectCounter, axToPrepPlane_N_prepRefOut, true);
                                                                rec.SetMeshData_Direction("SubObject_AxisInsertion_" + subObjectCounter, axToPrepPlane_N_prepRefOut, true);

                                                                rec.SetMeshData_Int("SubObject_ElementIndexInBridge_" + subObjectCounter, marginIndex + 1);
                                                                // Example: a margin named "A" yields
                                                                // "ImplantGeometryType_EmergenceProfile of A" for i
                                                                // = 1.
                                                                rec.SetMeshData_String("SubObject_Name_" + subObjectCounter, "ImplantGeometryType_" + useSurfaceType.ToString() + " of " + cm.Name);

                                                                rec.SetMeshData_OBox3("SubObject_OBox_" + subObjectCounter, (useSurfaceType == SurfaceType.CrownProstheticImplantScrewOnImplant) ? gOuter : (useSurfaceType == SurfaceType.CrownProstheticImplantGeometry) ? obbMargEmergProf : obbMargImplGeo);
                                                                if (useSurfaceType == SurfaceType.CrownProstheticImplantScrewOnImplant)
                                                                {
                                                                    rec.SetMeshData_Point("SubObject_ImplantScrewCenterBottom_" + subObjectCounter, surfaceCenter);
                                                                    // The top is the inner (cm) box centre projected
                                                                    // onto the plane of obb's box. The bottom is the
                                                                    // selected preparation centre, or the inner centre
                                                                    // when none was selected.
                                                                    rec.SetMeshData_Point("SubObject_ImplantScrewCenterTop_" + subObjectCounter, gOuter.GetPlane(axToPrepPlane_N_prepRefOut).projectPoint(implantGeometryTypeBorderCenterPoint));
                                                                    // The screw direction is the same outward normal.
                                                                    rec.SetMeshData_Direction("SubObject_ImplantScrewDirection_" + subObjectCounter, axToPrepPlane_N_prepRefOut, true);
                                                                }
                                                                subObjectCounter++;
                                                                rec.SetMeshData_Int("SubObject_Count", subObjectCounter);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        {
                                            {


                                                // Stamps reader, blank and file data on every
                                                // sub-object, including the implant entries.
                                                int subObjectCounter = rec.GetMeshData_Int("SubObject_Count") ?? 0;
                                                // Runs over every entry, from the first margin to
                                                // the last implant entry, so these keys exist for
                                                // all of them.
                                                for (int subObjectItem = 0; subObjectItem < subObjectCounter; subObjectItem++)
                                                {

                                                    // The construction name is stored as the job name.
                                                    rec.SetMeshData_String("SubObject_CAMReaderImportJobName_" + subObjectItem, cc.Name);
                                                    // A null reader descriptor is written as "Unknown".
                                                    // An empty descriptor stays empty after the prefix.
                                                    rec.SetMeshData_String("SubObject_DataImportType_" + subObjectItem, "DentalCAMReader." + (cc.CAMReaderDescriptor == null ? "Unknown" : cc.CAMReaderDescriptor));
                                                    // The blank data are copied from the construction as
                                                    // given.
                                                    rec.SetMeshData_String("SubObject_CAMReaderBlankMap_" + subObjectItem, cc.BlankMap);
                                                    rec.SetMeshData_String("SubObject_CAMReaderBlankName_" + subObjectItem, cc.BlankName);
                                                    rec.SetMeshData_String("SubObject_CAMReaderBlankCoverName_" + subObjectItem, cc.BlankCoverName);
                                                    rec.SetMeshData_String("SubObject_CAMReaderBlankMaterial_" + subObjectItem, cc.BlankMaterial);

                                                    // With CustomerID 0, a missing reader or format
                                                    // descriptor throws, and the catch below then
                                                    // discards the whole construction import.
                                                    if (ApplicationSettingsProviderCAD.CustomerID == 0)
                                                    {
                                                        if (cc.CAMReaderDescriptor == null)
                                                        {
                                                            throw new Exception("CAMReaderDescriptor not defined");
                                                        }
                                                        if (cc.CAMFileFormatDescriptor == null)
                                                        {
                                                            throw new Exception("CAMFileFormatDescriptor not defined");
                                                        }
                                                    }
                                                    // Example: reader "R" with a null format gives
                                                    // "Reader=R, Format=Unknown".
                                                    rec.SetMeshData_String("SubObject_DataImportInfo_" + subObjectItem, "Reader=" + (cc.CAMReaderDescriptor == null ? "Unknown" : cc.CAMReaderDescriptor) + ", Format=" + (cc.CAMFileFormatDescriptor == null ? "Unknown" : cc.CAMFileFormatDescriptor));

                                                    // The file name and load matrix are filled only when
                                                    // not already set. The matrix falls back to the
                                                    // shared SubObject_LoadNestingMatrix entry and then
                                                    // to identity.
                                                    if (string.IsNullOrEmpty(rec.GetMeshData_String("SubObject_SaveFileName_" + subObjectItem)))
                                                    {
                                                        rec.SetMeshData_String("SubObject_SaveFileName_" + subObjectItem, fname);
                                                        var value = rec.GetMeshData_Matrix4("SubObject_LoadNestingMatrix_" + subObjectItem) ?? rec.GetMeshData_Matrix4("SubObject_LoadNestingMatrix");
                                                        rec.SetMeshData_Matrix4("SubObject_LoadNestingMatrix_" + subObjectItem, value ?? Matrix4.Identity);
                                                    }

                                                    //import file
                                                    rec.SetMeshData_String("SubObject_CAMReaderImportCAMProjectFileName_" + subObjectItem, cc.CAMProjectFileName);
                                                    // The import file name and the CAM project file name
                                                    // are rewritten on every pass, unlike the save file
                                                    // name and the project name.
                                                    rec.SetMeshData_String("SubObject_CAMReaderImportFileName_" + subObjectItem, fname);
                                                    // Project name and directory both take the source
                                                    // folder; "D:\jobs\a.xml" gives "D:\jobs".
                                                    if (string.IsNullOrEmpty(rec.GetMeshData_String("SubObject_ProjectName_" + subObjectItem)))
                                                    {
                                                        rec.SetMeshData_String("SubObject_ProjectName_" + subObjectItem, Path.GetDirectoryName(fname));
                                                        rec.SetMeshData_String("SubObject_ProjectDir_" + subObjectItem, Path.GetDirectoryName(fname));
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A construction without parts throws and is discarded by
                                        // the catch below.
                                        throw new Exception("cc.Parts empty.");
                                    }


                                    // Missing triangles count as critical, while missing metadata
                                    // is only a warning.
                                    if (rec.TriangleCount == 0)
                                        messages.Add(new ParseMessage("No Mesh-TriangleData loaded", ParseMessageType.Critical));
                                    if (!validMetaData)
                                        messages.Add(new ParseMessage("No Valid Meta Data loaded", ParseMessageType.Warning));

                                    if (rec != null)
                                    {
                                        rec.FileName = fname;
                                    }
                                    // When the text is empty, no dialog is shown and the import is
                                    // kept.
                                    string msg = messages.ToString();
                                    if (!string.IsNullOrEmpty(msg))
                                    {
                                        // Reader and format descriptors are appended to the text
                                        // shown in the dialog.
                                        msg += Environment.NewLine + "CAMReaderDescriptor:" + cc.CAMReaderDescriptor;
                                        msg += Environment.NewLine + "CAMFileFormatDescriptor:" + cc.CAMFileFormatDescriptor;

                                        // Critical messages and warnings both offer OK or Cancel.
                                        // Cancel disposes the import and returns null.
                                        if (messages.HasCritical)
                                        {
                                            // Both dialogs use the Error icon. Only the leading
                                            // translated text differs.
                                            if (MessageBoxResult.OK != ExoMessageBox.Show(ConfigBase.Translation["NestingDataImportError"] + " " + Environment.NewLine + Path.GetFileName(fname) + " : " + Environment.NewLine + msg, ConfigBase.Translation["Nesting"], MessageBoxButton.OKCancel, MessageBoxImage.Error))
                                            {
                                                // Also skips the fallback import, so cancelling ends
                                                // the whole import with null.
                                                rec.Dispose();
                                                rec = null;
                                                skipFallbackImport = true;
                                                return null;
                                            }
                                        }
                                        else
                                        {
                                            if (MessageBoxResult.OK != ExoMessageBox.Show(ConfigBase.Translation["NestingDataImportWarning"] + " " + Environment.NewLine + Path.GetFileName(fname) + " : " + Environment.NewLine + msg, ConfigBase.Translation["Nesting"], MessageBoxButton.OKCancel, MessageBoxImage.Error))
                                            {
                                                rec.Dispose();
                                                rec = null;
                                                skipFallbackImport = true;
                                                return null;
                                            }
                                            // Confirming the warning dialog also clears the
                                            // raw-data flag.
                                            doNotTryToImportRawData = false;

                                            int subObjectCounter = rec.GetMeshData_Int("SubObject_Count") ?? 0;
                                            for (int subObjectItem = 0; subObjectItem < subObjectCounter; subObjectItem++)
                                            {
                                                // Line breaks become '#' and carriage returns are
                                                // dropped, so "a\r\nb" becomes "a#b".
                                                rec.SetMeshData_String("SubObject_DataImportWarnings_" + subObjectItem, msg.Replace('\n', '#').Replace("\r", ""));
                                            }

                                        }
                                    }
                                    // The flag stays true only when an exception leaves this block
                                    // early after the reader claimed the file.
                                    doNotTryToImportRawData = false;

                                }
                                catch (Exception)
                                {
                                    // Reached for any exception in the construction import,
                                    // including the deliberate throws above. rec is dropped, and
                                    // because skipFallbackImport is still false, the finally block
                                    // of the method tries the fallback import even though
                                    // doNotTryToImportRawData stays true.
                                    if (rec != null)
                                    {
                                        rec.Dispose();
                                        rec = null;
                                    }
                                }
                                finally
                                {
                                    // Discs are disposed on success too. In this method they are
                                    // used only for matching margins.
                                    foreach (var disc in MarginImplantDisc.Values)
                                        disc.Dispose();
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            // Catches exceptions from outside the inner try, such as those from
                            // the loader or the inner finally. They are reported as a CAM
                            // construction import error.
                            if (rec != null)
                            {
                                rec.Dispose();
                                rec = null;
                            }
                            ErrorReporting.HandleException(new Exception("CAMConstruction-DataImportError", exc), false);
                        }
                    }
                }
            }
            finally
            {
                // An empty reconstruction counts as failed and lets the fallback import run.
                if (rec != null && rec.TriangleCount == 0)
                {
                    rec.Dispose();
                    rec = null;
                }

                // Runs after every path that did not set skipFallbackImport, including a return
                // rec from the XNC path, for which rec is not null.
                if (rec == null && !skipFallbackImport)
                {
                    // as a fall back try to import as an external tooth if enabled
                    if (Nesting.IsSupportedImportFileType(fname, false, false))
                    {
                        try
                        {

                            // The fallback loads the file directly, the same way as the native
                            // loader near the top of the try block.
                            rec = new Reconstruction(Nesting, fname, false);
                            if (rec.TriangleCount == 0)
                            {
                                rec.Dispose();
                                rec = null;
                            }
                            ActivateNestingGenericCAMAutoDetection(rec, true);
                            rec.FileName = fname;

                        }

                        catch (Exception)
                        {
                        }
                    }
                    else if (Config.ApplicationSettings.NestingExternalSTLImportAllowed && Nesting.IsSupportedImportFileType(fname, false, true))
                    {

                        // Interop conversion is used only when the direct type check rejects the
                        // file but the check with its last argument set to true accepts it.
                        var nestingInterOp = RunCNCProcess.NestingInteropInterfacesWithFileImport;

                        if (nestingInterOp != null)
                        {
                            try
                            {
                                // The converted OBJ goes to a temp file named after the source.
                                // The finally block below deletes it whether or not loading
                                // succeeded.
                                var convertedObjFileName = Path.GetTempPath() + "\\" + Path.GetFileName(fname) + "_dentalcad_import.obj";

                                // A failed conversion or a missing output file throws, and the
                                // catch below shows the error in a message box.
                                if (nestingInterOp == null || !nestingInterOp.ImportExternalFile(fname, convertedObjFileName, InterOp.NestingInteropInterface.ImportExternalToothFileParams.DefaultToothParams) || !File.Exists(convertedObjFileName))
                                {
                                    throw new Exception("ImportExternalFile failed!");
                                }

                                try
                                {
                                    // The converted OBJ is loaded, but FileName then points back
                                    // at the source file.
                                    rec = new Reconstruction(Nesting, convertedObjFileName, false);
                                    if (rec.TriangleCount == 0)
                                    {
                                        throw new Exception("Invalid Rec file");
                                    }
                                    rec.FileName = fname;

                                    // These keys make the generic block below keep this import
                                    // type instead of writing "RawSTLImport".
                                    rec.SetMeshData_String("SubObject_DataImportType_0", "NestingInteropImport." + Path.GetExtension(fname));
                                    rec.SetMeshData_String("SubObject_DataImportInfo_0", "Reader=" + nestingInterOp.GetType().ToString() + "_" + nestingInterOp.InteropDisplayString);
                                    rec.SetMeshData_String("SubObject_DataImportWarnings_0", "ImportWithoutMetaData");
                                }
                                finally
                                {
                                    if (File.Exists(convertedObjFileName))
                                        File.Delete(convertedObjFileName);
                                }
                            }
                            catch (Exception exc)
                            {
                                ExoMessageBox.Show("DataImport with Nesting Interface failed : " + exc);
                            }

                        }
                    }
                }


                // Every reconstruction that reaches this point passes through here, whatever
                // reader or fallback produced it.
                if (rec != null)
                {
                    // A missing count reads as −1, so both missing and zero counts get one
                    // sub-object covering the whole mesh.
                    if ((rec.GetMeshData_Int("SubObject_Count") ?? -1) <= 0)
                    {
                        // try to create some meshdata

                        rec.SetMeshData_Int("SubObject_Count", 1);
                        // Data-import type, info and warnings are written together, and only when
                        // no import type has been stored yet.
                        if (string.IsNullOrEmpty(rec.GetMeshData_String("SubObject_DataImportType_0")))
                        {
                            rec.SetMeshData_String("SubObject_DataImportType_0", "RawSTLImport");
                            rec.SetMeshData_String("SubObject_DataImportInfo_0", "Reader=Unknown");
                            rec.SetMeshData_String("SubObject_DataImportWarnings_0", "ImportWithoutMetaData");
                        }
                        rec.SetMeshData_String("SubObject_TypeString_0", "E"); //unspecified - it helps if type is not defined, e.g. for STL based bar import
                        rec.SetMeshData_String("SubObject_CncTy_0", "E"); //unspecified - it helps if type is not defined, e.g. for STL based bar import
                        rec.SetMeshData_Int("SubObject_SurfaceType_0", (int)SurfaceType.Undefined);
                        rec.SetMeshData_String("SubObject_ToothNumber_0", "0");//unspecified   - it helps if type is not defined, e.g. for STL based bar import
                        // Both the axis-aligned box and the oriented box of the whole mesh are
                        // stored.
                        rec.SetMeshData_ABox3("SubObject_ABox_0", rec.BoundingBox);
                        rec.SetMeshData_OBox3("SubObject_OBox_0", rec.BoundingBoxO);
                        rec.SetMeshData_Point("SubObject_CenterOfGravity_0", rec.GetCenterOfTriangleGravity(true), true);
                        // Example: "C:\in\a.stl" gives "External File: 'C:\in\a.stl'".
                        rec.SetMeshData_String("SubObject_Name_0", "External File: '" + fname + "'");
                        rec.SetMeshData_String("SubObject_SaveFileName_0", fname);
                        rec.SetMeshData_String("SubObject_ProjectName_0", Path.GetDirectoryName(fname));
                        rec.SetMeshData_String("SubObject_ProjectDir_0", Path.GetDirectoryName(fname));
                    }


                    // create/add automatic meta data

                    if (!rec.NestingDataImportIsFromWelnodor)
                    {
                        // Edit preparation runs on every result unless its
                        // NestingDataImportIsFromWelnodor flag is set.
                        PrepareEditReconstruction(rec);
                    }
                }
            }
            if (rec != null)
            {
                // Reached only when the try block falls through. Returns from inside the try block
                // skip this save.
                rec.__SaveToDebugFile("nesting_imported_reconstruction.eoff");
            }
            // Null when every reader and the fallback failed, or when the user cancelled the
            // dialog.
            return rec;
        }




    }
}
