/*
 * Resolves where a nesting CAM interop lives on disk and provides a base interop class whose
 * overridable queries describe what an interop can do. CNCInteropSettings is read from XML; its
 * InterOpPath getter picks a 64- or 32-bit path, falls back to the plain path and then to the
 * application setting, expands placeholders, and probes a list of directories when the path is
 * relative. NestingInteropInterface holds a RunCNCSettings, creates its CNCInteropSettings if
 * missing, and stamps it with the interface's own DLL-based flag, which the path getter then
 * reads. Most capability members answer with a neutral constant (false, null or NaN). Icons are
 * loaded relative to the settings file's folder, and a static helper logs usage statistics for
 * reconstructions.
 */
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using EnumerableExtensions;
using welnodor;
using welnodor.Maintenance;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using System.Runtime.InteropServices;
using System.IO;
using DentalConfig.Utils;

namespace DentalNesting.InterOp
{
    /// <summary>
    /// XML-persisted interop description: public fields and public get/set properties are
    /// serialized, while the XmlIgnore fields are filled at runtime and only steer how a relative
    /// interop path is searched.
    /// </summary>
    [Serializable]
    public class CNCInteropSettings
    {
        /// <summary>
        /// Unresolved path given to the InterOpPath setter; the getter uses it only when the
        /// bit-specific path for the current platform is empty.
        /// </summary>
        private string _InterOpPath;
        /// <summary>
        /// Starts false, but constructing a NestingInteropInterface overwrites it with that
        /// interface's InterOpIsDllBased value.
        /// </summary>
        private bool? _InterOpIsDllBased = false;

        /// <summary>
        /// Path of the settings file; when no CAM provider path is set, its folder and that
        /// folder's parent are searched for a relative interop path.
        /// </summary>
        [XmlIgnore]
        public string CNCInteropSettingsFileName;


        /// <summary>
        /// When set, takes precedence in the search: this value and its parent directory are tried
        /// instead of the settings-file folders.
        /// </summary>
        [XmlIgnore]
        public string CNCInteropSettingsCamProviderPath;

        /// <summary>
        /// Bit-specific interop paths; InterOpPath prefers the matching one over the plain fallback
        /// path.
        /// </summary>
        public string InterOpPath64;
        public string InterOpPath32;

        public string BaseDirectory;

        public string MachineDirectory;

        public string InterOpScriptDirectory;

        public string Icon32;

        public string IconMachine;

        public string Icon64;

        public string Logo;

        public string InteropDisplayString;

        /// <summary>
        /// Initialized from application settings when the object is constructed; a value present in
        /// the XML replaces it during deserialization.
        /// </summary>
        public string ClassName = ApplicationSettings.NestingCAMInterOpClassName;

        public string InterOpArguments = ApplicationSettings.NestingCAMInterOpArguments;

        public CNCInteropSettings()
        {

        }

        

        public bool? InterOpIsDllBased
        {
            get
            {
                return _InterOpIsDllBased;
            }
            set
            {
                _InterOpIsDllBased = value;
            }
        }

        /// <summary>
        /// Being public with get and set, this property is also handled by XmlSerializer, so
        /// serializing the settings runs the whole resolution below.
        /// </summary>
        public string InterOpPath
        {
            get
            {

                string uncheckedInterOpPath = null;
                // Records which source supplied the path; used only in the error messages.
                string interOpPathInfo = "";
                // The 64-bit path applies to a 64-bit process, or to a 64-bit OS when the interop
                // is not DLL-based (null counts as not DLL-based here). Example: a 32-bit process
                // on a 64-bit OS with a DLL-based interop gets InterOpPath32.
                if (DentalConfig.ConfigBase.Is64Bit || (DentalConfig.ConfigBase.Is64BitOperatingSystem && !InterOpIsDllBased.GetValueOrDefault(false)))
                {
                    uncheckedInterOpPath = this.InterOpPath64;
                    if (string.IsNullOrEmpty(uncheckedInterOpPath))
                    {
                        // fallback to std (32 bit) interop if a 64 bit interop is not available
                        if (!string.IsNullOrWhiteSpace(_InterOpPath))
                        {
                            uncheckedInterOpPath = _InterOpPath;
                            interOpPathInfo = "InterOpPath(InterOpPath=" + _InterOpPath + ")";
                        }

                    }
                    else
                    {
                        interOpPathInfo = "InterOpPath(InterOpPath64=" + InterOpPath64 +")";
                    }
                }
                else
                {

                    uncheckedInterOpPath = this.InterOpPath32;
                    if (string.IsNullOrEmpty(uncheckedInterOpPath))
                    {
                        // fallback to std interop if a 32 bit interop is not available
                        if (!string.IsNullOrWhiteSpace(_InterOpPath))
                        {
                            uncheckedInterOpPath = _InterOpPath;
                            interOpPathInfo = "InterOpPath(InterOpPath=" + _InterOpPath + ")";
                        }
                    }
                    else
                    {
                        interOpPathInfo = "InterOpPath(InterOpPath32=" + InterOpPath32 + ")";
                    }
                }
                // Last fallback when neither the bit-specific nor the plain path is set: the
                // application-wide setting.
                if (string.IsNullOrEmpty(uncheckedInterOpPath))
                {
                    uncheckedInterOpPath = ApplicationSettings.NestingCAMInterOpPath;
                    if (!string.IsNullOrWhiteSpace(uncheckedInterOpPath))
                    {
                        interOpPathInfo = "InterOpPath(SettingNestingCAMInterOpPath=" + uncheckedInterOpPath + ")";
                    } else
                    {
                        interOpPathInfo = "InterOpPath(Empty)";
                    }
                }


                if (string.IsNullOrEmpty(uncheckedInterOpPath))
                {
                    // GetValueOrDefault(true) treats an unknown flag as DLL-based, so only an
                    // explicitly non-DLL interop reports the missing path; either way the caller
                    // gets null.
                    if (!InterOpIsDllBased.GetValueOrDefault(true))
                    {
                        // we throw a handled exception here to let the crash reports as well as ErrorReports generated by ViewModelDialogProvider (if we are called within MessageBox context) know that
                        DentalConfig.ErrorReporting.HandleException(new Exception("InterOpPath(" + GetType().Name + ") is NOT defined"), true);
                    }
                    return null;
                }
                // Placeholders are expanded before the rooted test, so a placeholder that yields
                // an absolute path skips the directory search.
                uncheckedInterOpPath = DentalConfig.ConfigBase.ApplicationSettings.ReplaceEnvironmentPlaceHoldersInPath(uncheckedInterOpPath, false, "Invalid InterOpPath");
                // Normalizes to backslashes so the Path calls and the double-backslash handling
                // below see one separator style.
                uncheckedInterOpPath = uncheckedInterOpPath.Replace("/", "\\");


                // Relative paths are searched in order: the CAM provider path and its folder, or
                // else the settings file's folder and its parent; then AppDir, the startup folder
                // and the program-files folders. The first existing file wins.
                if (!Path.IsPathRooted(uncheckedInterOpPath))
                {
                    bool found = false;
                    List<string> dirsToTest = new List<string>();
                    if (!string.IsNullOrWhiteSpace(CNCInteropSettingsCamProviderPath))
                    {
                        dirsToTest.Add(CNCInteropSettingsCamProviderPath);
                        dirsToTest.Add(Path.GetDirectoryName(CNCInteropSettingsCamProviderPath));
                    }
                    else if(!string.IsNullOrWhiteSpace(CNCInteropSettingsFileName))
                    {
                        dirsToTest.Add(Path.GetDirectoryName(CNCInteropSettingsFileName));
                        dirsToTest.Add(Path.GetDirectoryName(Path.GetDirectoryName(CNCInteropSettingsFileName)));
                    }
                    dirsToTest.Add(((DentalConfig.ApplicationSettingsProviderBase)ApplicationSettings).AppDir);
                    dirsToTest.Add(System.Windows.Forms.Application.StartupPath);

                    dirsToTest.AddRange(DentalConfig.ConfigBase.ApplicationSettings.ProgramFilesFolders);

                    

                    string checkedDirs = "";
                    foreach (var dir in dirsToTest)
                    {
                        try
                        {
                            // GetFullPath collapses '..' segments; if Combine or GetFullPath
                            // throws, the directory is reported and skipped, and because the
                            // append below has not run it is left out of checkedDirs.
                            var testPath = Path.GetFullPath(Path.Combine(dir, uncheckedInterOpPath));
                            checkedDirs = checkedDirs + dir + Environment.NewLine;
                            if (File.Exists(testPath))
                            {
                                uncheckedInterOpPath = testPath;
                                found = true;
                                break;
                            }
                        }
                        catch (Exception e)
                        {
                            // skip: use next directory
                            DentalConfig.ErrorReporting.HandleException(new Exception("InterOpPath(" + GetType().Name + ") testPath Error for  " + dir + " (" + interOpPathInfo + ")", e), true);
                        }
                    }

                    // No candidate exists: report every directory that was checked and return
                    // null.
                    if (!found)
                    {

                        DentalConfig.ErrorReporting.HandleException(new Exception("InterOpPath(" + this.GetType().Name + ") Error could not find  " + interOpPathInfo + " anywhere here:" + Environment.NewLine + checkedDirs), true);
                        return null;
                    }
                }
                // Collapses doubled backslashes while keeping a UNC prefix. Example:
                // \\srv\a\\b.dll becomes \srv\a\b.dll, then the restored leading backslash gives
                // \\srv\a\b.dll.
                bool isNetworkSharePath = uncheckedInterOpPath.StartsWith("\\\\");
                uncheckedInterOpPath = uncheckedInterOpPath.Replace("\\\\", "\\");
                if (isNetworkSharePath)
                {
                    uncheckedInterOpPath = "\\" + uncheckedInterOpPath;
                }
                return uncheckedInterOpPath;
            }
            set
            {
                // Stores the raw value; nothing is resolved until the getter runs.
                this._InterOpPath = value;
            }
        }

    }




    public partial class NestingInteropInterface
    {
        /// <summary>
        /// Options for ImportExternalFile; being a struct, each read of Default returns an
        /// independent copy that callers can change freely.
        /// </summary>
        public struct ImportExternalToothFileParams
        {

            public bool createPrepLine;
            public double prepLineRadius;
            public bool createCons;
            public double scaleKoeff;
            public double prepConDist;
            public double holeConDist;
            public double maxAngleOptimization;

            public static ImportExternalToothFileParams Default
            {
                get
                {
                    return new ImportExternalToothFileParams()
                    {
                        createPrepLine = true,
                        prepLineRadius = 0.1,
                        createCons = false,
                        scaleKoeff = 1.0,
                        prepConDist = 0.1,
                        holeConDist = 0.1,
                        maxAngleOptimization = 0
                    };
                }
            }

            /// <summary>
            /// Alias of Default with identical values.
            /// </summary>
            public static ImportExternalToothFileParams DefaultToothParams
            {
                get
                {
                    return Default;
                }
            }
        }


        /// <summary>
        /// Assigned only in the constructor; CNCInteropSettings and the icon lookups read through
        /// it.
        /// </summary>
        private RunCNCSettings _RunCNCSettings;
        private IntPtr _ownerWindowHandle = new IntPtr(0);



        /// <summary>
        /// Win32 call returning the calling thread's id, available to subclasses.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        protected static extern int GetCurrentThreadId();

        public virtual bool SupportsCalvezaMachineToolLibrary
        {
            get
            {
                return false;
            }
        }

        public virtual bool InteropInterfaceWritesGenericCNCFiles
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Returns an existing file path or null. Rooted names are only checked for existence;
        /// relative names are joined to the folder of RunCNCSettings.FileName, e.g. icons\m.png
        /// with settings at C:\cfg\x.xml gives C:\cfg\icons\m.png.
        /// </summary>
        private string IconFindFileName(string fname)
        {
            if (string.IsNullOrEmpty(fname))
            {
                return null;
            }

            // If filename is relative, find in 
            if (!System.IO.Path.IsPathRooted(fname))
            {
                // Relative names also need CNCInteropSettings to exist, even though only the
                // settings file name is used to resolve them.
                if (this.RunCNCSettings == null || this.RunCNCSettings.CNCInteropSettings == null)
                {
                    return null;
                }

                // xml interop file location
                if (!string.IsNullOrEmpty(this.RunCNCSettings.FileName))
                    fname = Path.GetDirectoryName(this.RunCNCSettings.FileName) + @"\" + fname;
                else
                    return null;
            }

            if (!File.Exists(fname))
            {
                return null;
            }
            return fname;
        }


        public virtual bool? DisconnectAfterMillingMultiType
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Relies on the constructor having created CNCInteropSettings; returns null when the icon
        /// file cannot be found.
        /// </summary>
        public BitmapSource Icon32
        {
            get
            {
                var icon = IconFindFileName(this.CNCInteropSettings.Icon32);
                if (string.IsNullOrEmpty(icon))
                    return null;
                return DentalConfig.IconProvider.LoadIconByFileName(icon);
            }
        }

        protected virtual string InteropDisplayStringDefault
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// A configured display string wins even when empty, since only null triggers the fallback
        /// to InteropDisplayStringDefault.
        /// </summary>
        public virtual string InteropDisplayString
        {
            get
            {
                if (this.CNCInteropSettings != null && this.CNCInteropSettings.InteropDisplayString != null)
                {
                    return this.CNCInteropSettings.InteropDisplayString;
                }

                return InteropDisplayStringDefault;
            }
        }

        /// <summary>
        /// Tries Logo, then Icon64, Icon32 and IconMachine, loading the first that resolves to an
        /// existing file, or returns null if none does.
        /// </summary>
        public BitmapSource Logo
        {
            get
            {
                var icon = IconFindFileName(this.CNCInteropSettings.Logo);
                if (string.IsNullOrEmpty(icon))
                {
                    icon = IconFindFileName(this.CNCInteropSettings.Icon64);
                }
                if (string.IsNullOrEmpty(icon))
                {
                    icon = IconFindFileName(this.CNCInteropSettings.Icon32);
                }
                if (string.IsNullOrEmpty(icon))
                {
                    icon = IconFindFileName(this.CNCInteropSettings.IconMachine);
                }
                if (string.IsNullOrEmpty(icon))
                    return null;
                return DentalConfig.IconProvider.LoadIconByFileName(icon);
            }
        }

        public BitmapSource IconMachine
        {
            get
            {
                var icon = IconFindFileName(this.CNCInteropSettings.IconMachine);
                if (string.IsNullOrEmpty(icon))
                    return null;
                return DentalConfig.IconProvider.LoadIconByFileName(icon);
            }
        }

        public IntPtr OwnerWindowHandle
        {
            get { return _ownerWindowHandle; }
        }

        /// <summary>
        /// Yields NestingInterop(name,full type name), with Unknown when the settings name is
        /// empty.
        /// </summary>
        public override string ToString()
        {
            string rs = "Unknown";
            if (this.RunCNCSettings != null & !string.IsNullOrEmpty(this.RunCNCSettings.Name))
            {
                rs = this.RunCNCSettings.Name;
            }
            return "NestingInterop(" + rs + "," + GetType().ToString() + ")";
        }

        public virtual bool HasOwnFeatureDetector
        {
            get { return false; }
        }

        /// <summary>
        /// Null only when no RunCNCSettings is held; after construction it is the object the
        /// constructor ensured.
        /// </summary>
        public CNCInteropSettings CNCInteropSettings
        {
            get
            {
                if (_RunCNCSettings != null)
                {
                    return _RunCNCSettings.CNCInteropSettings;
                }
                return null;
            }
        }

        public RunCNCSettings RunCNCSettings
        {
            get
            {
                return _RunCNCSettings;
            }
        }

        /// <summary>
        /// runCNCSettings must not be null, as it is dereferenced at once. The virtual
        /// InterOpIsDllBased is read here, so a subclass override decides the flag that InterOpPath
        /// later uses to pick the 64- or 32-bit path.
        /// </summary>
        public NestingInteropInterface(IntPtr ownerWindowHandle, RunCNCSettings runCNCSettings)
        {
            _RunCNCSettings = runCNCSettings;
            if (_RunCNCSettings.CNCInteropSettings == null)
            {
                _RunCNCSettings.CNCInteropSettings = new CNCInteropSettings();
            }
            _RunCNCSettings.CNCInteropSettings.InterOpIsDllBased = InterOpIsDllBased;
            this._ownerWindowHandle = ownerWindowHandle;
        }

        /// <summary>
        /// Logs usage counters for a batch of reconstructions; a null or empty list logs nothing,
        /// and any exception is turned into a session event instead of propagating to the caller.
        /// </summary>
        public static void EmitStatisticsForReconstructions(List<Reconstruction> recs, string InteropName, string machineName)
        {
            try
            {
                if (recs.IsNullOrEmpty())
                {
                    return;
                }
                // Normalizes the counter prefix: blank becomes InteropUnknown, Foo becomes
                // InteropFoo, and InteropFoo stays unchanged.
                if (string.IsNullOrWhiteSpace(InteropName))
                {
                    InteropName = "InteropUnknown";
                }
                else if (!InteropName.StartsWith("Interop"))
                {
                    InteropName = "Interop" + InteropName;
                }
                // Buckets the count for the histogram name: 347 gives 300, 47 gives 40, 7 stays 7,
                // and exactly 100 takes the tens branch and stays 100. The exact count is logged
                // separately below.
                var recCount = recs.Count;
                if (recCount > 100)
                {
                    recCount = (recCount / 100) * 100;
                }
                else if (recCount > 10)
                {
                    recCount = (recCount / 10) * 10;
                }
                ElneNex.StatisticsLogUsage("Nesting." + InteropName + ".RecoCountHistogram_" + recCount.ToString());
                ElneNex.StatisticsLogUsageWithCount("Nesting." + InteropName + ".RecoCount", (uint)recs.Count);
                // Each reconstruction logs exactly one import-source counter, with the welnodor
                // flag checked before the 3OX flag.
                foreach (var reco in recs)
                {
                    if (reco.NestingDataImportIsFromWelnodor)
                    {
                        ElneNex.StatisticsLogUsage("Nesting." + InteropName + ".ImportFromWelnodor");
                    }
                    else if (reco.NestingDataImportIsFrom3OX)
                    {
                        ElneNex.StatisticsLogUsage("Nesting." + InteropName + ".ImportFrom3OX");
                    }
                    else
                    {
                        ElneNex.StatisticsLogUsage("Nesting." + InteropName + ".ImportFromExternal");
                    }
                    if (!string.IsNullOrWhiteSpace(reco.NestingDataImportType))
                    {
                        ElneNex.StatisticsLogUsage("Nesting." + InteropName + ".ImportType_" + reco.NestingDataImportType);
                    }
                    // Within one reconstruction each distinct reco type and non-zero part type is
                    // logged once; the sets are recreated per reconstruction, so the same type is
                    // counted again for the next one.
                    var recoTypes = new HashSet<string>();
                    var partTypeSets = new HashSet<ToothPartType>();
                    foreach (var part in reco.PartsInLocalCS)
                    {
                        var p = part;
                        if (!string.IsNullOrWhiteSpace(p.recoTypeString))
                        {
                            if (recoTypes.Add(p.recoTypeString))
                            {
                                ElneNex.StatisticsLogUsage("Nesting." + InteropName + ".RecoTypeDistinct_" + p.recoTypeString);
                            }
                        }
                        // A null part type counts as 0 and is skipped.
                        if ((p.ToothPartType ?? 0) != 0)
                        {
                            if (partTypeSets.Add(p.ToothPartType ?? 0))
                            {
                                ElneNex.StatisticsLogUsage("Nesting." + InteropName + ".PartTypeDistinct_" + (p.ToothPartType ?? 0).ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DentalConfig.ErrorReporting.AddSessionEvent("EmitStatisticsForReconstructionsFailed(Exception=" + DentalConfig.Utils.ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex) + ")");
            }
        }

        /// <summary>
        /// Base implementation knows no machines and returns null.
        /// </summary>
        public virtual List<MachineDescriptor> QueryMachineDescriptors()
        {
            return null;
        }


        /// <summary>
        /// Imports many formats into proper configuration.
        /// Also possible preprocessed to one format, what the welnodor expects
        /// (here possible not mandatory, because no validation here)
        /// If there are certain expectations on the import format (for example stl-mesh needed, or point-cloud, etc...)
        /// the external interop should specify them somehow (e.g..: supporteExtensions or not - minimal failure if not)
        /// </summary>
        public virtual bool ImportExternalFile(string inputFileName, string outputFileName, ImportExternalToothFileParams args)
        {
            // Base implementation imports nothing and reports false.
            return false;
        }


        public virtual bool IsMachineConfigurable(MachineDescriptor desc, bool runConfigurationNow)
        {
            return false;
        }

        public virtual bool IsMachineToolSetConfigurable(MachineDescriptor desc, bool runConfigurationNow)
        {
            return false;
        }

        public virtual bool IsAvailable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Defaults to the application-wide CAM executable setting unless overridden.
        /// </summary>
        public virtual string NestingCAMSoftwareExecutable
        {
            get
            {
                return ApplicationSettings.NestingCAMSoftwareExecutable;
            }
        }

        public virtual string NestingCAMSoftwareExecutableArguments
        {
            get
            {
                return ApplicationSettings.NestingCAMSoftwareExecutableArguments;
            }
        }

        public virtual bool SupportRunCAMProcessWithoutGUI
        {
            get
            {
                return false;
            }
        }

        public virtual void KillProcessAsync(RunCNCProcess proc)
        {
            
        }

        public virtual bool NeedOriginalMaterialBlock
        {
            get
            {
                return false;
            }
        }


        public virtual bool RunInteropOnExistingNestingSupported
        {
            get
            {
                return false;
            }
        }

        public virtual bool RunInteropWithMultipleStrategiesSupported
        {
            get
            {
                return false;
            }
        }

        public virtual bool RunInteropRequiresStrategyFileEntry
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike the constant flags around it, this default comes from RunCNCSettings, so it needs
        /// a non-null settings object.
        /// </summary>
        public virtual bool SimulationFileGeneratorAvailable
        {
            get
            {
                return this.RunCNCSettings.SimulationFileGeneratorAvailable;
            }
        }

        /// <summary>
        /// NaN means no precision is known; the setter ignores values in this base class.
        /// </summary>
        public virtual double SimulationFileGeneratorPrecision
        {
            get
            {
                return double.NaN;
            }
            set
            {

            }
        }

        public virtual List<double> SimulationFileGeneratorPrecisions
        {
            get
            {
                return null;
            }
        }


        /// <summary>
        /// Read by the base constructor, so an override runs before the subclass constructor body
        /// and must not depend on state that body sets.
        /// </summary>
        public virtual bool InterOpIsDllBased
        {
            get
            {
                return false;
            }
        }


        /// <summary>
        /// Throws InvalidOperationException unless a subclass overrides it.
        /// </summary>
        public virtual void RunCNCInterop(RunCNCProcess procInfo)
        {
            throw new InvalidOperationException("Unsupported CNC-Call Operation");
        }

        /// <summary>
        /// Possibility to define how progress information is calculated (Progress steps as percent value)
        ///  null => use default based on ToothShapeHandler.UseLongRunningLastStepPercentageVariant
        ///  0 => use new standard variant
        ///  1 => use new ToothShapeHandler.UseLongRunningLastStepPercentageVariant == false
        ///  2 => use new ToothShapeHandler.UseLongRunningLastStepPercentageVariant == true
        ///  3 => use old DentalNesting.Strategies.DentalStrategy.ShowProductionStatus3HalfStepPercentage
        /// </summary>
        public virtual int? ProductionProcessorCustomPercentageCalculationMode
        {
            get
            {
                return null;
            }
        }
    }
}
