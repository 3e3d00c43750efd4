/*
 * Describes one milling machine for nesting and tool-path work; an instance is filled by
 * XmlSerializer or by code, and most properties fall back to DentalData.Config.ApplicationSettings
 * while their backing field is unset. Each setter that calls NotifyPropertyChanged also records
 * the property name, and FetchUndefinedProperties and UpdateCAMMachineInterface use that record to
 * tell explicitly set values from defaults. Lazy getters cache license state, CAM query results
 * and resolved file paths per instance, while two static dictionaries share CAM machine interface
 * plugins and their query results across descriptors that request a single instance.
 * NestingInteropInterface, RunCNCSettings and MachineDescriptorFileName are assigned from outside
 * and should be in place before the license is first read or InitializeStrategies runs, which may
 * happen only once per instance.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using DentalConfig.Utils;
using DentalNesting.InterOp;
using System.Diagnostics;
using DentalConfig;
using System.Xml;
using System.ComponentModel;
using System.Reflection;
using System.IO;
using System.Threading;
using System.Windows.Media;
using DentalNesting;
using System.Windows.Media.Imaging;
using welnodor;
using DentalBaseDotNet;
using DentalConfig.CAM;
using DentalData;
using EnumerableExtensions;
using Environment = System.Environment;

namespace DentalNesting
{

    /// <summary>
    /// Machine description object
    /// </summary>
    [Serializable]
    [GenerateXmlSerializerInclude]
    public class MachineDescriptor : INotifyPropertyChanged
    {
        /// <summary>
        /// Win32 print spooler entry point used only by the MachineConPrintAvailable probe; a zero
        /// return or a zero handle means the printer queue name could not be opened.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinter", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        /// <summary>
        /// Releases the spooler handle that the availability probe opened; the probe calls it right
        /// after a successful open so no printer handle is held beyond the check.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// Sequential layout of the Win32 printer defaults record (data type pointer, device mode
        /// pointer, access mask); the probe passes IntPtr.Zero as the defaults argument.
        /// </summary>
        private struct PRINTER_DEFAULTS
        {
            public IntPtr pDatatype;
            public IntPtr pDevMode;
            public int DesiredAccess;
        }

        /// <summary>
        /// Builds a one-line diagnostic text from the four identifying names; because
        /// LongDescriptorName is itself composed of the generic name, interop name and provider,
        /// the same names appear twice in the output.
        /// </summary>
        public override string ToString()
        {
            if (this == null)
            {
                return "MachineDescriptorNullReference";
            }
            // A null CamProviderName (no RunCNCSettings) concatenates as an empty string here,
            // while LongDescriptorName substitutes "unknown" for it, so the two parts of the
            // output can differ for the provider.
            return "MachineDescriptor(MachineNameGeneric=\"" + MachineNameGeneric + "\", MachineNameInterop=\"" + MachineNameInterop +"\", CamProviderName=\""+ CamProviderName + "\", LongDescriptorName=\""+ LongDescriptorName + "\")";
        }

        /// <summary>
        /// Product Code Help Information
        /// </summary>
        public ProductCodeSettings ProductCodeSettings { get; set; }

        /// <summary>
        /// Built by the static initializer, so its field initializers read the application settings
        /// at the moment the type is first used; it holds the defaults of a descriptor that nothing
        /// was set on.
        /// </summary>
        public static MachineDescriptor MachineDescriptorWithDefaultSettings = new MachineDescriptor();

        /// <summary>
        /// Plugin instances shared by all descriptors whose MachineInterfaceSingleInstance is on,
        /// keyed by interface name; UpdateCAMMachineInterface locks this dictionary itself with
        /// Monitor while reading or filling it, and a stored null marks a name whose load failed.
        /// </summary>
        private static Dictionary<string, CAMMachineInterface> m_CAMMachineInterfaceSingleInstances = new Dictionary<string, CAMMachineInterface>();

        /// <summary>
        /// Last QueryMachines outcome per interface name with its timestamp; a null list records a
        /// failed query, and an entry without a value (set after a plugin load) means nothing is
        /// cached yet. Access happens while the shared plugin instance is locked in QueryMachines.
        /// </summary>
        private static Dictionary<string, KeyValuePair<DateTime, List<CAMMachine>>?> m_CAMMachineInterfaceQueryMachineCache = new Dictionary<string, KeyValuePair<DateTime, List<CAMMachine>>?>();

        /// <summary>
        /// User Preferences backend
        /// </summary>
        private DentalData.NestingMachineUserSetting _UserSettings;
        /// <summary>
        /// User Preferences
        /// </summary>
        public DentalData.NestingMachineUserSetting UserSettings
        {
            get
            {
                // Lazy lookup: the first read picks the application-wide user setting whose
                // MachineName equals MachineNameGeneric; when none exists a new object carrying
                // that name is created and kept only on this descriptor.
                if (_UserSettings == null)
                {
                    #pragma warning disable CS0618 // Type or member is obsolete
                    DentalData.NestingMachineUserSetting us = DentalData.Config.ApplicationSettings.NestingMachineUserSettings.FirstOrDefault(x => x.MachineName == this.MachineNameGeneric);
                    // MachineNameGeneric already falls back through interop name, machine name and
                    // the configured default, so the lookup key is empty only when all of those
                    // are empty. Only the setter subscribes to PropertyChanged, so an object
                    // obtained here is not hooked to _UserSettings_PropertyChanged.
                    _UserSettings = us == null ? new DentalData.NestingMachineUserSetting() { MachineName = this.MachineNameGeneric } : us;
                    #pragma warning restore CS0618 // Type or member is obsolete
                }
                return _UserSettings;
            }
            set
            {
                // Detaches the handler from the previous settings object first, so changes made
                // later to that old object no longer raise notifications on this descriptor.
                if (_UserSettings != null)
                {
                    _UserSettings.PropertyChanged -= _UserSettings_PropertyChanged;
                }
                _UserSettings = value;
                // The new value is dereferenced to subscribe, so assigning null throws here;
                // callers must pass an instance.
                _UserSettings.PropertyChanged += _UserSettings_PropertyChanged;
                // Besides informing bindings, this records UserSettings as explicitly defined, so
                // FetchUndefinedProperties will not overwrite _UserSettings from another
                // descriptor.
                this.NotifyPropertyChanged("UserSettings");
            }
        }

        /// <summary>
        /// Propagate Settings Changed Events to GUI
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void _UserSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the user's water-cooling choice is forwarded, because HasWaterCooling reads
            // WaterCoolingEnabledByUser when cooling is optional; the notification is raised only
            // when HasWaterCooling, read after the change, still has no value.
            if (e.PropertyName == "WaterCoolingEnabledByUser")
            {
                if (!HasWaterCooling.HasValue)
                {
                    NotifyPropertyChanged("HasWaterCooling");
                }
            }
        }

        /// <summary>
        /// If Machine is usable with tool path calculation
        /// </summary>
        public bool IsMachineFeatureKeyLicenseEnabled
        {
            // Computed once and cached in _IsMachineFeatureKeyLicenseEnabled; the evaluation also
            // fills _IsMachineFeatureKeyLicenseEnabledAxisCount and the expiry date, and may force
            // machine angles to zero. Feature names are probed in a fixed order (axis-suffixed
            // machine names, plain machine name, interop name, generic and chairside keys, two
            // fixed names, interop1 fallback) and the first success stops further probing.
            get
            {
                //lazy initialize property
                if (!_IsMachineFeatureKeyLicenseEnabled.HasValue)
                {
                    // MachineNameGeneric and MachineNameInterop both fall back to other names and
                    // the configured default, so this branch is reached only when every name
                    // source, including NestingMachineNameDefault, is empty; the result is cached
                    // as unlicensed.
                    if (string.IsNullOrEmpty(this.MachineNameGeneric) && string.IsNullOrEmpty(this.MachineNameInterop))
                    {
                        _IsMachineFeatureKeyLicenseEnabled = false;
                        // no machine configured
                        return false;
                    }

                    // When this debug setting is on, every probed feature name is written to the
                    // trace, which is the way to see which name finally granted or denied the
                    // license.
                    bool dbgNfec = DentalData.Config.ApplicationSettings.DebugSFKD;

                    // Base of every feature name probed below; an interop-specific suffix is
                    // appended next, e.g. "calveza" becomes "calveza-mdw" for an interop2
                    // interface.
                    string featurespace = "calveza";
                    // The interface is identified only by a substring of its lowercased runtime
                    // type name, so renaming an interop class changes which feature names are
                    // probed.
                    string lowerInterpName = (this.NestingInteropInterface == null) ? null : this.NestingInteropInterface.GetType().ToString().ToLowerInvariant();

                    _IsMachineFeatureKeyLicenseEnabled = false;

                    // Set only for interop1; it enables the final fallback that can grant a
                    // license without any matching feature key.
                    bool callForAllInterconWithoutInterface = false;
                    if (dbgNfec)
                    {
                        Trace.WriteLine("nfec MI=" + this.MachineNameInterop + " MG=" + this.MachineNameGeneric + " MN=" + this.MachineName + " SI=" + lowerInterpName + " FB=" + featurespace);
                    }

                    // Without an interop interface the machine counts as licensed and no axis
                    // count is recorded, so no angle limit is applied. If NestingInteropInterface
                    // is assigned after this first read, the cached true is kept.
                    if (string.IsNullOrEmpty(lowerInterpName))
                    {
                        if (dbgNfec)
                        {
                            Trace.WriteLine("nfec->no interop");
                        }
                        _IsMachineFeatureKeyLicenseEnabled = true;
                        return true; // no interop
                    }

                    // Chooses the feature-space suffix from the interop type: interop1, interop2
                    // and interop3 get fixed suffixes (interop3 depends on CamProviderName), and
                    // any other type embeds its full lowercased type name, e.g. "calveza-interop_"
                    // followed by that name.
                    if (lowerInterpName.Contains("interop1"))
                    {
                        featurespace += "-sum";
                        callForAllInterconWithoutInterface = true;
                    }
                    else if (lowerInterpName.Contains("interop2"))
                    {
                        featurespace += "-mdw";
                    }
                    else if (lowerInterpName.Contains("interop3"))
                    {
                        if (this.CamProviderName != null && this.CamProviderName.ToLowerInvariant().Contains("hpd"))
                        {
                            featurespace += "-hpd";
                        }
                        else
                        {
                            featurespace += "-igen";
                        }
                    }
                    else
                    {
                        featurespace = featurespace + "-interop_" + lowerInterpName;
                    }

                    _IsMachineFeatureKeyLicenseEnabled = false;

                    string featureName = null;
                    // Name used by the plain probe and the fixed-name check further down; e.g.
                    // space "calveza-mdw" and generic name "m1" give "calveza-mdw-machine-m1", and
                    // the interop name is used only when the generic name is empty.
                    string standardMachineFeatureName = featurespace + "-machine-" + (string.IsNullOrEmpty(this.MachineNameGeneric) ? this.MachineNameInterop : this.MachineNameGeneric);

                    // The three axis-suffixed probes run from 5 down to 3; each is skipped when
                    // the interop name already ends with that suffix, since the plain standard
                    // name then already carries it. A hit stores the matching axis count.
                    if (!_IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault() && !MachineNameInterop.ToLowerInvariant().EndsWith("-5ax"))
                    {
                        featureName = featurespace + "-machine-" + (string.IsNullOrEmpty(this.MachineNameGeneric) ? this.MachineNameInterop : this.MachineNameGeneric) + "-5ax";
                        if (dbgNfec)
                        {
                            Trace.WriteLine("nfec->featureNameax: " + featureName);
                        }
                        // IsFeatureEnabled writes the expiry date on every probe, so the date kept
                        // afterwards belongs to the last feature name tried, whether it succeeded
                        // or not.
                        _IsMachineFeatureKeyLicenseEnabled = Nesting.IsFeatureEnabled(featureName , out _IsMachineFeatureKeyLicenseEnabled_ExpiringDate);
                        if (_IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault()) _IsMachineFeatureKeyLicenseEnabledAxisCount = 5;
                    }

                    if (!_IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault() && !MachineNameInterop.ToLowerInvariant().EndsWith("-4ax"))
                    {
                        featureName = featurespace + "-machine-" + (string.IsNullOrEmpty(this.MachineNameGeneric) ? this.MachineNameInterop : this.MachineNameGeneric) + "-4ax";
                        if (dbgNfec)
                        {
                            Trace.WriteLine("nfec->featureNameax: " + featureName);
                        }
                        _IsMachineFeatureKeyLicenseEnabled = Nesting.IsFeatureEnabled(featureName, out _IsMachineFeatureKeyLicenseEnabled_ExpiringDate);
                        if (_IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault()) _IsMachineFeatureKeyLicenseEnabledAxisCount = 4;
                    }

                    if (!_IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault() && !MachineNameInterop.ToLowerInvariant().EndsWith("-3ax"))
                    {
                        featureName = featurespace + "-machine-" + (string.IsNullOrEmpty(this.MachineNameGeneric) ? this.MachineNameInterop : this.MachineNameGeneric) + "-3ax";
                        if (dbgNfec)
                        {
                            Trace.WriteLine("nfec->featureNameax: " + featureName);
                        }
                        _IsMachineFeatureKeyLicenseEnabled = Nesting.IsFeatureEnabled(featureName, out _IsMachineFeatureKeyLicenseEnabled_ExpiringDate);
                        if (_IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault()) _IsMachineFeatureKeyLicenseEnabledAxisCount = 3;
                    }

                    // Plain machine-name probe; if it fails and generic and interop names differ,
                    // the interop name is tried as well, e.g. "calveza-mdw-machine-m1" and then
                    // "calveza-mdw-machine-m1x".
                    if (!_IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault())
                    {
                        // standard machine name
                        featureName = standardMachineFeatureName;
                        if (dbgNfec)
                        {
                            Trace.WriteLine("nfec->featureName0: " + featureName);
                        }
                        _IsMachineFeatureKeyLicenseEnabled = Nesting.IsFeatureEnabled(featureName, out _IsMachineFeatureKeyLicenseEnabled_ExpiringDate);
                        if (!_IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault() && !string.IsNullOrEmpty(this.MachineNameGeneric) && !string.IsNullOrEmpty(this.MachineNameInterop) && (this.MachineNameGeneric != this.MachineNameInterop))
                        {
                            // also try interop name (not only generic name)
                            featureName = featurespace + "-machine-" + (MachineNameInterop);
                            if (dbgNfec)
                            {
                                Trace.WriteLine("nfec->featureName2: " + featureName);
                            }
                            _IsMachineFeatureKeyLicenseEnabled = Nesting.IsFeatureEnabled(featureName, out _IsMachineFeatureKeyLicenseEnabled_ExpiringDate);
                        }
                    }

                    // Read once here; when false the three chairside probes below are skipped and
                    // only the generic keys are tried.
                    bool chairsideAllowed = DentalData.Config.ApplicationSettings.NestingAllowChairsideMachineKeys;

                    // Generic and chairside keys alternate from 5 axes down: generic-5ax,
                    // chairside-5ax, generic-4ax, chairside-4ax, generic-3ax, chairside-3ax; the
                    // first key found decides the axis count, so a generic 4-axis key wins over a
                    // chairside 3-axis key.
                    if (!_IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault())
                    {
                        // standard generic machine license?
                        featureName = featurespace + "-machine-generic-5ax";
                        if (dbgNfec)
                        {
                            Trace.WriteLine("nfec->featureName3: " + featureName);
                        }
                        _IsMachineFeatureKeyLicenseEnabled = Nesting.IsFeatureEnabled(featureName, out _IsMachineFeatureKeyLicenseEnabled_ExpiringDate);
                        if (_IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault()) _IsMachineFeatureKeyLicenseEnabledAxisCount = 5;
                    }
                    if (chairsideAllowed && (!_IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault()))
                    {
                        featureName = featurespace + "-machine-chairside-5ax";
                        if (dbgNfec)
                        {
                            Trace.WriteLine("nfec->featureName3: " + featureName);
                        }
                        _IsMachineFeatureKeyLicenseEnabled = Nesting.IsFeatureEnabled(featureName, out _IsMachineFeatureKeyLicenseEnabled_ExpiringDate);
                        if (_IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault()) _IsMachineFeatureKeyLicenseEnabledAxisCount = 5;
                    }

                    if (!_IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault())
                    {
                        featureName = featurespace + "-machine-generic-4ax";
                        if (dbgNfec)
                        {
                            Trace.WriteLine("nfec->featureName4: " + featureName);
                        }
                        _IsMachineFeatureKeyLicenseEnabled = Nesting.IsFeatureEnabled(featureName, out _IsMachineFeatureKeyLicenseEnabled_ExpiringDate);
                        if (_IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault()) _IsMachineFeatureKeyLicenseEnabledAxisCount = 4;
                    }
                    if (chairsideAllowed && (!_IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault()))
                    {
                        featureName = featurespace + "-machine-chairside-4ax";
                        if (dbgNfec)
                        {
                            Trace.WriteLine("nfec->featureName3: " + featureName);
                        }
                        _IsMachineFeatureKeyLicenseEnabled = Nesting.IsFeatureEnabled(featureName, out _IsMachineFeatureKeyLicenseEnabled_ExpiringDate);
                        if (_IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault()) _IsMachineFeatureKeyLicenseEnabledAxisCount = 4;
                    }
                    if (!_IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault())
                    {
                        featureName = featurespace + "-machine-generic-3ax";
                        if (dbgNfec)
                        {
                            Trace.WriteLine("nfec->featureName5: " + featureName);
                        }
                        _IsMachineFeatureKeyLicenseEnabled = Nesting.IsFeatureEnabled(featureName, out _IsMachineFeatureKeyLicenseEnabled_ExpiringDate);
                        if (_IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault()) _IsMachineFeatureKeyLicenseEnabledAxisCount = 3;
                    }
                    if (chairsideAllowed && (!_IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault()))
                    {
                        featureName = featurespace + "-machine-chairside-3ax";
                        if (dbgNfec)
                        {
                            Trace.WriteLine("nfec->featureName5: " + featureName);
                        }
                        _IsMachineFeatureKeyLicenseEnabled = Nesting.IsFeatureEnabled(featureName, out _IsMachineFeatureKeyLicenseEnabled_ExpiringDate);
                        if (_IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault()) _IsMachineFeatureKeyLicenseEnabledAxisCount = 3;
                    }

                    // predefined (standard) machines
                    if (!_IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault())
                    {
                        featureName = standardMachineFeatureName;
                        if (featureName.ToLowerInvariant().Equals("calveza-mdw-machine-roland-50"))
                        {
                            // alias of roland for premill HC400F
                            featureName = "calveza-mdw-machine-roland-dwx50";
                            if (dbgNfec)
                            {
                                Trace.WriteLine("nfec->featureNameStandard: " + featureName);
                            }
                            _IsMachineFeatureKeyLicenseEnabled = Nesting.IsFeatureEnabled(featureName, out _IsMachineFeatureKeyLicenseEnabled_ExpiringDate);
                            if (_IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault()) _IsMachineFeatureKeyLicenseEnabledAxisCount = 5;
                        }
                        else if (featureName.ToLowerInvariant().Equals("calveza-mdw-icm-mach5"))
                        {
                            if (dbgNfec)
                            {
                                Trace.WriteLine("nfec->featureNameStandard: " + featureName);
                            }
                            _IsMachineFeatureKeyLicenseEnabled = Nesting.IsFeatureEnabled(featureName, out _IsMachineFeatureKeyLicenseEnabled_ExpiringDate);
                            if (_IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault()) _IsMachineFeatureKeyLicenseEnabledAxisCount = 5;
                        }
                    }

                    // Fallback for interop1 when the setting allows it: a license with five axes
                    // is granted if the descriptor was not loaded from a file, if the interop name
                    // lacks the listed substrings, or if the descriptor's directory no longer
                    // exists. The three tests run independently and any one suffices.
                    if (callForAllInterconWithoutInterface && !_IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault() && DentalData.Config.ApplicationSettings.NestingInterop1AllowForAnyMachineConfiguration)
                    {
                        if (!IsCalvezaConfigured)
                        {
                            if (dbgNfec)
                            {
                                Trace.WriteLine("nfec->sdwo");
                            }
                            _IsMachineFeatureKeyLicenseEnabled = true;
                            _IsMachineFeatureKeyLicenseEnabledAxisCount = 5;
                        }
                        if (!string.IsNullOrEmpty(this.MachineNameInterop) &&
                            !MachineNameInterop.ToLowerInvariant().Contains("calveza")
                            && !MachineNameInterop.ToLowerInvariant().Contains("-exo")
                            && !MachineNameInterop.ToLowerInvariant().Contains("exo-")
                            )
                        {
                            if (dbgNfec)
                            {
                                Trace.WriteLine("nfec->sdwoem");
                            }
                            _IsMachineFeatureKeyLicenseEnabled = true;
                            _IsMachineFeatureKeyLicenseEnabledAxisCount = 5;
                        }
                        // IsCalvezaConfigured guarantees a non-empty MachineDescriptorFileName,
                        // which Path.GetFullPath needs here.
                        if (IsCalvezaConfigured && !Directory.Exists(Path.GetFullPath(Path.GetDirectoryName(Path.GetFullPath(MachineDescriptorFileName)))))
                        {
                            if (dbgNfec)
                            {
                                Trace.WriteLine("nfec->sdwoem2");
                            }
                            _IsMachineFeatureKeyLicenseEnabled = true;
                            _IsMachineFeatureKeyLicenseEnabledAxisCount = 5;
                        }
                    }

                    // When a probe succeeded without recording an axis count (the plain,
                    // interop-name or fixed-name probes), the count is read from the suffix of the
                    // last feature name, e.g. "...-machine-x-4ax" gives 4; a few fixed model
                    // suffixes map to known counts and any other name leaves the count unset.
                    if (!_IsMachineFeatureKeyLicenseEnabledAxisCount.HasValue && _IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault() && !string.IsNullOrEmpty(featureName))
                    {
                        //postprocessing: get status axis suffix
                        if (featureName.ToLowerInvariant().EndsWith("-3ax"))
                        {
                            _IsMachineFeatureKeyLicenseEnabledAxisCount = 3;
                        }
                        else if (featureName.ToLowerInvariant().EndsWith("-4ax"))
                        {
                            _IsMachineFeatureKeyLicenseEnabledAxisCount = 4;
                        }
                        else if (featureName.ToLowerInvariant().EndsWith("-5ax"))
                        {
                            _IsMachineFeatureKeyLicenseEnabledAxisCount = 5;
                        }
                        //predefined 5ax>4ax>3ax machines (statically known)
                        else if (featureName.ToLowerInvariant().EndsWith("roland-dwx50"))
                        {
                            _IsMachineFeatureKeyLicenseEnabledAxisCount = 5;
                        }
                        else if (featureName.ToLowerInvariant().EndsWith("roland-dwx30"))
                        {
                            _IsMachineFeatureKeyLicenseEnabledAxisCount = 3;
                        }
                        else if (featureName.ToLowerInvariant().EndsWith("vhf-402") || featureName.ToLowerInvariant().EndsWith("vhf-k2"))
                        {
                            _IsMachineFeatureKeyLicenseEnabledAxisCount = 4;
                        }
                        else if (featureName.ToLowerInvariant().EndsWith("vhf-502"))
                        {
                            _IsMachineFeatureKeyLicenseEnabledAxisCount = 5;
                        }
                    }

                    //Apply axis limitations defined by license:
                    if (_IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault())
                    {
                        if (_IsMachineFeatureKeyLicenseEnabledAxisCount.HasValue) 
                        {
                            if (_IsMachineFeatureKeyLicenseEnabledAxisCount.GetValueOrDefault()<=3)
                            {
                                Trace.WriteLine("Nesting IsMachineFeatureKeyLicenseEnabledAxisCount for "+featureName+":"+_IsMachineFeatureKeyLicenseEnabledAxisCount.Value.ToString()+" --> both angles forced to zero.");
                                // Backing fields are written directly, so no PropertyChanged is
                                // raised and the angles are not recorded as defined;
                                // FetchUndefinedProperties may later overwrite them with another
                                // descriptor's values.
                                this._MachineAngleA = 0;
                                this._MachineAngleB = 0;
                            }
                            else if (_IsMachineFeatureKeyLicenseEnabledAxisCount.GetValueOrDefault() <= 4 && this.MachineAngleA > 0 && this.MachineAngleB > 0)
                            {
                                if (!this._MachineAngleA.HasValue)
                                {
                                    Trace.WriteLine("Nesting IsMachineFeatureKeyLicenseEnabledAxisCount for " + featureName + ":" + _IsMachineFeatureKeyLicenseEnabledAxisCount.Value.ToString() + " --> angle A forced to zero.");
                                    this._MachineAngleA = 0;
                                }
                                else if (!this._MachineAngleB.HasValue)
                                {
                                    Trace.WriteLine("Nesting IsMachineFeatureKeyLicenseEnabledAxisCount for " + featureName + ":" + _IsMachineFeatureKeyLicenseEnabledAxisCount.Value.ToString() + " --> angle B forced to zero.");
                                    this._MachineAngleB = 0;
                                }
                                else if (this.MachineAngleA >= this._MachineAngleB.Value)
                                {
                                    if (this.MachineAngleB > 0)
                                    {
                                        Trace.WriteLine("Nesting IsMachineFeatureKeyLicenseEnabledAxisCount for " + featureName + ":" + _IsMachineFeatureKeyLicenseEnabledAxisCount.Value.ToString() + " --> angle B forced to zero.");
                                    }
                                    this._MachineAngleB = 0;
                                }
                                else
                                {
                                    if (this.MachineAngleA > 0)
                                    {
                                        Trace.WriteLine("Nesting IsMachineFeatureKeyLicenseEnabledAxisCount for " + featureName + ":" + _IsMachineFeatureKeyLicenseEnabledAxisCount.Value.ToString() + " --> angle A forced to zero.");
                                    }
                                    this._MachineAngleA = 0;
                                } 
                            }
                        } else
                        {
                            // No axis count means no axis restriction, which is the outcome for
                            // the no-interop case and the interop1 fallback is never this case
                            // because it sets 5.
                            Trace.WriteLine("Nesting IsMachineFeatureKeyLicenseEnabledAxisCount for " + featureName + " is unrestricted.");
                        }
                    }
                }
                // Returns the cached result; everything above runs only on the first read of each
                // instance.
                return _IsMachineFeatureKeyLicenseEnabled.GetValueOrDefault(true);
            }
        }

        /// <summary>
        /// The field behind the event is excluded from binary serialization, so subscribers such as
        /// UI bindings are not carried along with a serialized descriptor.
        /// </summary>
        [field: NonSerialized]
        public virtual event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Names passed to NotifyPropertyChanged; because XmlSerializer assigns through setters,
        /// after loading it lists the properties the XML file set. Setters that do not notify
        /// (IsDemoMachineOnly, UseForNestingInCAD, RunCNCSettings, the XML list properties) never
        /// appear here.
        /// </summary>
        private HashSet<string> _definedProperties = new HashSet<string>();

        /// <summary>
        /// Raises PropertyChanged and remembers the property as explicitly defined
        /// </summary>
        /// <param name="info"></param>
        private void NotifyPropertyChanged(string info)
        {
            // The delegate is copied first so that an unsubscribe on another thread between the
            // null check and the call cannot leave a null delegate to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (!string.IsNullOrEmpty(info))
            {
                // The set is locked because setters may run on different threads and
                // DidNotifyPropertyChangedEventEverOccurForThisProperty reads it under the same
                // lock; a duplicate name is ignored by HashSet.Add.
                lock (_definedProperties)
                {
                    _definedProperties.Add(info);
                }
            }
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(info));
            }
        }

        /// <summary>
        /// Tells whether a setter for the given property ever ran on this instance;
        /// UpdateCAMMachineInterface uses it to search plugin directories only when
        /// MachineInterfaceName was explicitly set. Blank names answer false.
        /// </summary>
        public bool DidNotifyPropertyChangedEventEverOccurForThisProperty(string info)
        {
            if (string.IsNullOrWhiteSpace(info))
            {
                return false;
            }
            // Guards against an instance whose field initializers did not run, as happens with
            // binary deserialization of a [Serializable] type.
            if (_definedProperties == null)
            {
                return false;
            }
            lock (_definedProperties)
            {
                return _definedProperties.Contains(info);
            }
        }

        /// <summary>
        /// Unique machine key made of generic name, interop name and cam provider
        /// </summary>
        public string LongDescriptorName
        {
            // Key in the form "CalvezaMachine##generic##interop##provider", also used for registry
            // key names; e.g. only _MachineNameInterop "m1" and no RunCNCSettings gives
            // "CalvezaMachine##m1##m1##unknown", or "CalvezaMachine####m1##unknown" when the
            // setting ignores the empty generic field.
            get
            {
                string camProvider = this.CamProviderName;
                if (string.IsNullOrEmpty(camProvider))
                {
                    camProvider = "unknown";
                }
                string generic = "";
                // With this setting the raw field is used, so an empty generic name stays empty
                // instead of taking the interop or machine name through the MachineNameGeneric
                // fallback.
                if (DentalData.Config.ApplicationSettings.NestingMachineLongDescriptorNameIgnoresEmptyMachineNameGenericFromXml)
                {
                    generic = this._MachineNameGeneric;
                }
                else
                {
                    generic = this.MachineNameGeneric;
                }
                if (generic == null)
                {
                    generic = "";
                }
                return "CalvezaMachine##" + generic + "##" + this.MachineNameInterop + "##" + camProvider;
            }
        }

        /// <summary>
        /// Matches case-insensitively after trimming; name must not be null. The second test also
        /// accepts the key built with the fallback generic name, so a key stored before the
        /// ignore-empty-generic setting was switched on still matches.
        /// </summary>
        public bool IsMachineDescriptorByLongDescriptorName(string name)
        {
            if (this.LongDescriptorName.ToLowerInvariant().Trim() == name.ToLowerInvariant().Trim())
            {
                return true;
            }
            // That alternative key uses CamProviderName unchanged, so it can only match when a
            // provider name exists; with none the current key holds "unknown" and the alternative
            // form would not be comparable.
            if (DentalData.Config.ApplicationSettings.NestingMachineLongDescriptorNameIgnoresEmptyMachineNameGenericFromXml
                && string.IsNullOrEmpty(this._MachineNameGeneric)
                && !string.IsNullOrEmpty(this.CamProviderName)
                && ("CalvezaMachine##" + this.MachineNameGeneric + "##" + this.MachineNameInterop + "##" + this.CamProviderName).ToLowerInvariant().Trim() == name.ToLowerInvariant().Trim())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// copies all values from mdesc which were not explicitly set on this descriptor
        /// </summary>
        /// <param name="mdesc"></param>
        /// <returns></returns>
        internal bool FetchUndefinedProperties(MachineDescriptor mdesc)
        {
            // Returns false, copying nothing, for a null source or the same instance; true
            // otherwise, even if no field was copied.
            if (mdesc == null)
            {
                return false;
            }
            if (ReferenceEquals(mdesc, this))
            {
                return false;
            }
            // For every public property not explicitly set on this instance, the backing field
            // found by naming convention ("_" or "m_" plus the property name) is copied raw from
            // mdesc; reference-type values such as lists end up shared between both descriptors.
            // Copied values bypass setters, so they are not recorded as defined.
            foreach (PropertyInfo prop in this.GetType().GetProperties())
            {
                if (_definedProperties.Contains(prop.Name))
                    continue;

                // backing field by naming convention
                FieldInfo field = this.GetType().GetField("_" + prop.Name, BindingFlags.Instance | BindingFlags.NonPublic);
                if (field == null)
                {
                    field = this.GetType().GetField("m_" + prop.Name, BindingFlags.Instance | BindingFlags.NonPublic);
                }
                // The XmlIgnore test is made on the field, not on the property, so runtime-only
                // fields marked XmlIgnore (license cache, regex cache, CAM interface) keep their
                // own values.
                if (field != null && !field.IsDefined(typeof(XmlIgnoreAttribute), false))
                {
                    field.SetValue(this, field.GetValue(mdesc));
                }
            }
            // Runs after the loop: the getter resolves a path from the names when no file name was
            // set, and only if that still finds nothing is the other descriptor's resolved icon
            // taken; the setter then marks IconFileName as defined.
            if (string.IsNullOrEmpty(this.IconFileName))
            {
                this.IconFileName = mdesc.IconFileName;
            }
            return true;
        }

        /// <summary>
        /// Expiry date returned by the last license probe; the tooltip shows it as expired or
        /// expiring depending on the license result.
        /// </summary>
        [NonSerialized]
        [XmlIgnore]
        public DateTime? _IsMachineFeatureKeyLicenseEnabled_ExpiringDate = null;
        /// <summary>
        /// Null until IsMachineFeatureKeyLicenseEnabled runs its evaluation; afterwards it holds
        /// the cached result.
        /// </summary>
        [NonSerialized]
        [XmlIgnore]
        private bool? _IsMachineFeatureKeyLicenseEnabled = null;
        /// <summary>
        /// Axis count granted by the license, 3 to 5, or null for unrestricted.
        /// </summary>
        [NonSerialized]
        [XmlIgnore]
        private int? _IsMachineFeatureKeyLicenseEnabledAxisCount = null;

        /// <summary>
        /// Null means the getter falls through to the global and per-interop settings.
        /// </summary>
        private bool? _SupportPinTrimMiddlePositionRespectMaterialSpaceDistanceOnSupportHolder = null;
        //rotation angles
        bool _StampOutInBridgeDirection = DentalData.Config.ApplicationSettings.NestingStampOutInBridgeDirectionOnAllMachines;
        /// <summary>
        /// The rotation and stamp-out limits below start from application settings read when the
        /// instance is constructed, not when the property is read.
        /// </summary>
        private double _MaxUserManualRotationAngleA = DentalData.Config.ApplicationSettings.NestingDefaultMaxUserManualRotationAngleA;
        private double _MaxUserManualRotationAngleB = DentalData.Config.ApplicationSettings.NestingDefaultMaxUserManualRotationAngleB;
        private double _MaxStampOutAngleA = DentalData.Config.ApplicationSettings.NestingStampOutInBridgeDirectionAngleA;
        private double _MaxStampOutAngleB = DentalData.Config.ApplicationSettings.NestingStampOutInBridgeDirectionAngleB;
        /// <summary>
        /// Undefined (NaN) until configured; the X and Y limits are independent.
        /// </summary>
        private double _SupportToHolderMaxDistanceToHolderCenterX = double.NaN;
        private double _SupportToHolderMaxDistanceToHolderCenterY = double.NaN; // NaN = undefined
        /// <summary>
        /// Null means MachineAngleA uses the configured default at each read; the license
        /// evaluation may set it to 0 without raising PropertyChanged.
        /// </summary>
        private double? _MachineAngleA = null;

        /// <summary>
        /// Stamp out in bridge direction, only if both stamp out angles are set
        /// </summary>
        public bool StampOutInBridgeDirection
        {
            // Reads the raw stamp-out fields instead of MaxStampOutAngleA/B, because those getters
            // call this property and would recurse. Both raw angles must be positive, e.g. A=15,
            // B=0 disables stamp-out even when the flag is true.
            get
            {
                return _StampOutInBridgeDirection && (_MaxStampOutAngleA > 0 && _MaxStampOutAngleB > 0);
            }
            set
            {
                _StampOutInBridgeDirection = value;
                this.NotifyPropertyChanged("StampOutInBridgeDirection");
            }
        }

        public double MaxUserManualRotationAngleA
        {
            get
            {
                // The cap is the stamp-out angle while stamping out in bridge direction, otherwise
                // the machine angle; a NaN user value means no user cap. E.g. user 40 and machine
                // 30 gives 30; a NaN limit makes Math.Min return NaN.
                double limit = this.StampOutInBridgeDirection ? this.MaxStampOutAngleA : this.MachineAngleA;
                if (!double.IsNaN(_MaxUserManualRotationAngleA))
                {
                    return Math.Min(_MaxUserManualRotationAngleA, limit);
                }
                return limit;
            }
            set
            {
                _MaxUserManualRotationAngleA = value;
                this.NotifyPropertyChanged("MaxUserManualRotationAngleA");
            }
        }

        public double MaxUserManualRotationAngleB
        {
            get
            {
                // Same rule as axis A: user value 10 with stamp-out angle 20 gives 10.
                double limit = this.StampOutInBridgeDirection ? this.MaxStampOutAngleB : this.MachineAngleB;
                if (!double.IsNaN(_MaxUserManualRotationAngleB))
                {
                    return Math.Min(_MaxUserManualRotationAngleB, limit);
                }
                return limit;
            }
            set
            {
                _MaxUserManualRotationAngleB = value;
                this.NotifyPropertyChanged("MaxUserManualRotationAngleB");
            }
        }

        public double MaxStampOutAngleA
        {
            get
            {
                // Zero whenever stamping out is off, otherwise the configured angle capped by the
                // machine angle, e.g. machine 25 and configured 30 gives 25.
                if (!this.StampOutInBridgeDirection)
                {
                    return 0;
                }
                return Math.Min(this.MachineAngleA, _MaxStampOutAngleA);
            }
            set
            {
                _MaxStampOutAngleA = value;
                this.NotifyPropertyChanged("MaxStampOutAngleA");
            }
        }

        public double MaxStampOutAngleB
        {
            get
            {
                if (!this.StampOutInBridgeDirection)
                {
                    return 0;
                }
                return Math.Min(this.MachineAngleB, _MaxStampOutAngleB);
            }
            set
            {
                _MaxStampOutAngleB = value;
                this.NotifyPropertyChanged("MaxStampOutAngleB");
            }
        }

        public double MachineAngleA
        {
            get
            {
                // An unset angle reads the application default at every access, so changing the
                // setting affects every descriptor that never set this angle.
                return _MachineAngleA ?? DentalData.Config.ApplicationSettings.NestingDefaultMachineAngleA;
            }
            set
            {
                _MachineAngleA = value;
                this.NotifyPropertyChanged("MachineAngleA");
            }
        }
        private double? _MachineAngleB = null;
        public double MachineAngleB
        {
            get
            {
                return _MachineAngleB ?? DentalData.Config.ApplicationSettings.NestingDefaultMachineAngleB;
            }
            set
            {
                _MachineAngleB = value;
                this.NotifyPropertyChanged("MachineAngleB");
            }
        }
        /// <summary>
        /// Null means unknown; only a true value adds the "from interop" note to the tooltip.
        /// </summary>
        private bool? _MachineAnglesFromCAM = null;
        public bool? MachineAnglesFromCAM
        {
            get
            {
                return _MachineAnglesFromCAM;
            }
            set
            {
                _MachineAnglesFromCAM = value;
                this.NotifyPropertyChanged("MachineAnglesFromCAM");
            }
        }

        /// <summary>
        /// Axis count derived from the machine angles
        /// </summary>
        public int AxisType
        {
            // Counts an axis as present only when its angle is a number above 0.5 degrees: A=30,
            // B=0 gives 4, both 0 gives 3, both positive gives 5. The result is compared with CAM
            // machine axis counts in the availability and water-cooling queries.
            get
            {
                double angleA = this.MachineAngleA;
                double angleB = this.MachineAngleB;
                bool noAxisA = double.IsNaN(angleA) || angleA <= 0.5;
                bool noAxisB = double.IsNaN(angleB) || angleB <= 0.5;
                if (noAxisA && noAxisB)
                {
                    return 3;
                }
                if (noAxisA || noAxisB)
                {
                    return 4;
                }
                return 5;
            }
        }

        //strategies
        private string _ImplantStrategySelectorName = null;
        /// <summary>
        /// Unset: returns MachineNameInterop, else MachineName, when a rule file exists for it,
        /// otherwise null, recomputed on each read. Set but unknown to the selector: a message box
        /// is shown and the field is cleared, so that read returns null and later reads use the
        /// name lookup.
        /// </summary>
        public string ImplantStrategySelectorName
        {
            get
            {
                //if not set, lookup by name:
                if (_ImplantStrategySelectorName == null)
                {
                    if ((this.MachineNameInterop != null) && (null != ImplantStrategySelector.GetRuleFileNameForMachine(this.MachineNameInterop)))
                    {
                        return this.MachineNameInterop;
                    }
                    if ((this.MachineName != null) && (null != ImplantStrategySelector.GetRuleFileNameForMachine(this.MachineName)))
                    {
                        return this.MachineName;
                    }
                }
                else
                {
                    if (null == ImplantStrategySelector.GetRuleFileNameForMachine(_ImplantStrategySelectorName))
                    {
                        //specified name invalid, take other means
                        DentalConfig.ExoMessageBox.Show("ImplantStrategySelectorName is invalid for a Machine " + this.MachineName + " -> " + _ImplantStrategySelectorName);
                        // Clearing the field makes the message appear only once per instance; the
                        // UI side effect happens inside a getter, so reading this property can
                        // open a dialog.
                        _ImplantStrategySelectorName = null;
                    }
                }
                return _ImplantStrategySelectorName;
            }
            set
            {
                _ImplantStrategySelectorName = value;
                this.NotifyPropertyChanged("ImplantStrategySelectorName");
            }
        }

        //files

        [NonSerializedAttribute]
        [XmlIgnore]
        public string MachineDescriptorFileName;

        /// <summary>
        /// Three states: null means the registry cache has not been read, an empty string means it
        /// was read and gave no usable file, a path is the cached value.
        /// </summary>
        private string _ToolDefinitionFileNameFromRegistry = null;
        private string _ToolDefinitionFileName = null;
        private string _MachineInteropDefinitionFileName = null;
        private bool? _IsShowCNCSupported = null;
        private bool? _IsShowCNCSupportedWithAPTFileOnly = null;

        /// <summary>
        /// Connection to Machine Software for Tool Path Calculation
        /// </summary>
        [NonSerializedAttribute]
        DentalNesting.InterOp.NestingInteropInterface _NestingInteropInterface = null;

        [NonSerializedAttribute]
        RunCNCSettings _RunCNCSettings = null;

        [NonSerializedAttribute]
        List<CNCStrategyDescriptor> _Strategies = null;

        /// <summary>
        /// Nullable XML-configured switches; null leaves the decision to the code that reads them.
        /// </summary>
        public bool? StrategySelectionOnlyShowHighestPriorityStrategy;

        public bool? StrategyAllowMaterialFilterDisable;

        public bool? CNCInformationXmlRootNameFM;

        /// <summary>
        /// Set at the start of InitializeStrategies so a second call throws even if the first one
        /// returned early.
        /// </summary>
        [NonSerializedAttribute]
        bool _InitializeStrategiesDone = false;

        /// <summary>
        /// Is This a demo machine?
        /// </summary>
        private bool? _IsDemoMachineOnly = null;

        private bool? _UseForNestingInCAD = null;

        private bool? _DisconnectAfterMillingMultiType = null;


        // CAMMachineInterface
        /// <summary>
        /// Result of CAMInterfaceAxisTypeNotAvailable query if axis type matches
        /// </summary>
        private bool? _CAMInterfaceAxisTypeNotAvailableResult = null;
        /// <summary>
        /// Indicator that CAMInterfaceAxisTypeNotAvailable evaluation is done
        /// </summary>
        private bool _CAMInterfaceAxisTypeNotAvailableDone = false;
        /// <summary>
        /// Machine Interface must provide a machine of right axis type
        /// </summary>
        private bool? _CAMInterfaceAxisTypeRequired = null;
        /// <summary>
        /// Machine Interface: MachineID
        /// </summary>
        private int? _MachineTypeId = null;
        /// <summary>
        /// Machine Interface: ArticleNumber
        /// </summary>
        private string _MachineArticleNumber = null;
        /// <summary>
        /// Machine Interface: OEM-ID
        /// </summary>
        private string _OEMID = null;
        /// <summary>
        /// Result of CAMInterfaceMachineTypeIdNotAvailable query if axis type matches
        /// </summary>
        private bool? _CAMInterfaceMachineTypeIdNotAvailableResult = null;
        /// <summary>
        /// Indicator that CAMInterfaceMachineTypeIdNotAvailable evaluation is done
        /// </summary>
        private bool _CAMInterfaceMachineTypeIdNotAvailableDone = false;
        /// <summary>
        /// Machine Interface must provide a machine of right Machine ID
        /// </summary>
        private bool? _CAMInterfaceMachineTypeIdRequired = null;

        [NonSerialized]
        [XmlIgnore]
        private CAMMachineInterface _CAMMachineInterface = null;
        /// <summary>
        /// Interface name for which a plugin load was last attempted; with the reuse setting on, a
        /// repeated call for the same name returns without loading again.
        /// </summary>
        private string _CAMMachineInterface_MachineInterfaceName = null;
        private bool? _LastWaterCoolingQueryResult = null;
        private string _IconFileName = null;
        private string _MachineNameGeneric = null;
        private string _MachineName = null;
        /// <summary>
        /// Default shaft diameter 4.0 with a range of 0 accepts only tools whose shaft diameter is
        /// exactly 4.0.
        /// </summary>
        private double _ToolShaftDiameter = 4.0;
        private double _ToolShaftDiameterRange = 0.0;
        /// <summary>
        /// NaN disables the length limits, because any comparison with NaN is false and
        /// IsToolCompatible then rejects nothing on length.
        /// </summary>
        private double _ToolMaxLength = double.NaN;
        private double _ToolMinLength = double.NaN;
        /// <summary>
        /// Only consulted when no explicit slot list exists; ToolSlots then synthesizes that many
        /// slots.
        /// </summary>
        private int? _ToolSlotCount = null;
        private List<MachineToolSlot> _ToolSlots = new List<MachineToolSlot>();
        /// <summary>
        /// A relative name is resolved by the MachineConPrintExecutable getter, which replaces it
        /// with the full path on success or with null.
        /// </summary>
        private string _MachineConPrintExecutable = "conprn.exe";
        private string _MachineConPrinterDeviceName = null;
        [NonSerialized]
        [XmlIgnore]
        private bool? _MachineConPrintAvailable = null;
        private string _MachineNameInterop = null;
        private string _ConfigurationFile = null;
        private bool? _IsMachineToolSetConfigurable = null;
        private bool _AllowConfiguration = true;

        /// <summary>
        /// Built lazily from a filter starting with "#"; not serialized, so it is rebuilt after
        /// loading.
        /// </summary>
        [NonSerialized]
        [XmlIgnore]
        private Regex _ConstructionMaterialFilterRegExp = null;
        private string _ConstructionMaterialFilter = null;
        /// <summary>
        /// Raw sort priority; IsDefaultMachine lowers it for machines not loaded from a file.
        /// </summary>
        private int _IsDefaultMachine = 0;
        private string _CollisionBorder = null;
        private string _OrbitDecorator = null;
        private string _OrbitDecoratorRenderEffect = null;

        /// <summary>
        /// Set from outside; ToolPathCalculationPossible accepts the interop interface only while
        /// this is true.
        /// </summary>
        [NonSerialized]
        [XmlIgnore]
        public bool _InternalInteropPossible = false;

        //production
        private string _ProductionCopyTarget = null;
        private string _ProductionCopyTargetSubfolderTemplate = null;
        private bool? _ProductionCopyTargetAlsoToProjectFolder = null;
        private string _CNCFileNameExtension = null;
        /// <summary>
        /// Public nullable fields with matching properties; the properties notify, direct field
        /// writes do not.
        /// </summary>
        public bool? _CNCFileNameExtensionIsCustomizedForInterop2 = null;
        private string _CNCResultFileNameExtensionForInterop2 = null;
        public bool? _CNCFileNameExtensionIsCustomizedForInterop3 = null;
        private string _CNCResultFileNameExtensionForInterop3 = null;
        private bool? _NestingInterop2XNCStoreRecoSTLFile = null;
        private string _ProductionCopyExtension = null;
        private string _ProductionCopyExtensionCNCInfo = null;
        private bool? _ProductionCopyCNCInfoDisabled = null;
        private bool? _ProductionCopyCNCPNGDisabled = null;
        private string _ProductionExecutable = null;
        private bool? _ProductionIsToolPathCalculation = null;
        private int? _ProductionWaitForInputIdleInsteadOfExit = null;
        private int? _ProductionExecutableExpectedSuccessCode = null;
        private bool? _ProductionOpenContainingFolderAndSelectFile = null;
        private string _ProductionExecutableArguments = null;

        //view
        private double _ViewRotationAngle = 0;
        /// <summary>
        /// Null means unknown; only true adds the "from interop" note after the view rotation in
        /// the tooltip.
        /// </summary>
        private bool? _ViewRotationAngleFromCAM = null;
        private bool _ViewZAxisInverted = false;

        private bool? _HasWaterCoolingQueryCAMInterface = null;

        /// <summary>
        /// [NonSerialized] affects binary serialization only; XmlSerializer still reads and writes
        /// these public lists under the given element names.
        /// </summary>
        [NonSerialized]
        [XmlArray("CompatibleBlockTypes")]
        [XmlArrayItem("CompatibleBlockType")]
        public List<MaterialBlockTypeDescriptorCompatibility> CompatibleMaterialBlockTypeDescriptor = new List<MaterialBlockTypeDescriptorCompatibility>();

        [NonSerialized]
        [XmlArray("IncompatibleBlockTypes")]
        [XmlArrayItem("IncompatibleBlockType")]
        public List<MaterialBlockTypeDescriptorCompatibility> IncompatibleMaterialBlockTypeDescriptor = new List<MaterialBlockTypeDescriptorCompatibility>();

        /// <summary>
        /// Holder configurations searched by IsMaterialDescriptorSettingsForbiddenInternal and the
        /// holder lookup methods below, in list order.
        /// </summary>
        [XmlArray("HolderConfigurations")]
        [XmlArrayItem("HolderConfiguration")]
        public List<MachineMaterialHolderConfiguration> MaterialHolderDescriptors = new List<MachineMaterialHolderConfiguration>();

        [XmlArray("ColletTypes")]
        [XmlArrayItem("ColletType")]
        public List<MachineColletType> ColletTypes = new List<MachineColletType>();

        /// <summary>
        /// Per-instance cache of IsMaterialDescriptorSettingsForbidden results keyed by material
        /// descriptor; internal so other classes in the assembly can reach it, and locked on itself
        /// while read or written.
        /// </summary>
        [NonSerialized]
        [XmlIgnore] /* maybe it does serialize, so ignore*/
        internal Dictionary<MaterialBlockTypeDescriptor, bool> _IsMaterialDescriptorSettingsForbiddenCache = new Dictionary<MaterialBlockTypeDescriptor, bool>();

        /// <summary>
        /// The interface name and single-instance flag start from application settings read at
        /// construction time.
        /// </summary>
        private string _MachineInterfaceName = DentalData.Config.ApplicationSettings.DefaultCAMMachineInterfaceName;

        private bool _MachineInterfaceSingleInstance = DentalData.Config.ApplicationSettings.DefaultCAMMachineInterfaceSingleInstance;

        //machine properties:
        private bool? _HasWaterCooling = DentalData.Config.ApplicationSettings.NestingMachineHasWaterCoolingByDefault;
        private bool? _HasWaterCoolingOptional = DentalData.Config.ApplicationSettings.NestingMachineHasWaterCoolingOptionalByDefault;

        /// <summary>
        /// true if this is an welnodor configured machine descriptor. false if it is a machine descriptor created from interop plugin for unknown,welnodor Nesting configured machines
        /// </summary>
        public bool IsCalvezaConfigured
        {
            // Anything loaded from a descriptor file gets MachineDescriptorFileName assigned;
            // descriptors created without one count as not configured, which affects licensing,
            // sort priority and plugin search.
            get
            {
                return !string.IsNullOrEmpty(this.MachineDescriptorFileName);
            }
        }

        /// <summary>
        /// Tool Assignment File to use for Machine; empty means no machine supported or no user configuration; auto query requested means ".machineToolSet"
        /// </summary>
        public string ToolDefinitionFileName
        {
            // Without an explicit file, the registry cache is read once; the stored path is
            // returned and cached only if the file still exists, otherwise the empty-string marker
            // prevents further registry reads. Registry errors are rethrown wrapped with the
            // machine's key.
            get
            {
                if (string.IsNullOrEmpty(this._ToolDefinitionFileName) && (null == _ToolDefinitionFileNameFromRegistry))
                {
                    try
                    {
                        // Spaces and percent signs become underscores in the key, e.g.
                        // "CalvezaMachine##m 1##m%1##unknown" becomes
                        // "CalvezaMachine##m_1##m_1##unknown"; the key uses LongDescriptorName at
                        // the time of the call.
                        string key = this.LongDescriptorName.Replace(' ', '_').Replace('%', '_');
                        RegistryEditorBase reg = new RegistryEditorBase("Software\\DentalCAD\\CAMMachinePropertyCache\\" + key);
                        _ToolDefinitionFileNameFromRegistry = reg.GetString("CurrentMachineToolSet", null);
                        if (string.IsNullOrEmpty(_ToolDefinitionFileNameFromRegistry))
                        {
                            return null;
                        }
                        if (!File.Exists(_ToolDefinitionFileNameFromRegistry))
                        {
                            _ToolDefinitionFileNameFromRegistry = "";
                            return null;
                        }
                        return this._ToolDefinitionFileName = _ToolDefinitionFileNameFromRegistry;

                    }
                    catch (Exception x)
                    {
                        throw new Exception("Registry CAMMachinePropertyCache for Machine: " + this.LongDescriptorName, x);
                    }
                }
                return this._ToolDefinitionFileName;
            }
            set
            {
                // Acts only on a real change: writes the path to the registry cache or clears it
                // for an empty value, updates the in-memory marker so the getter does not read the
                // registry again, and notifies last.
                if (!string.Equals(this._ToolDefinitionFileName, value))
                {
                    this._ToolDefinitionFileName = value;
                    //store registry cache, too
                    try
                    {
                        string key = this.LongDescriptorName.Replace(' ', '_').Replace('%', '_');
                        RegistryEditorBase reg = new RegistryEditorBase("Software\\DentalCAD\\CAMMachinePropertyCache\\" + key);
                        if (string.IsNullOrEmpty(this._ToolDefinitionFileName))
                        {
                            reg.ClearKey("CurrentMachineToolSet");
                        }
                        else
                        {
                            reg.SetString("CurrentMachineToolSet", this._ToolDefinitionFileName);
                        }
                        _ToolDefinitionFileNameFromRegistry = this._ToolDefinitionFileName;
                    }
                    catch (Exception x)
                    {
                        throw new Exception("Registry CAMMachinePropertyCache for Machine: " + this.LongDescriptorName, x);
                    }

                    this.NotifyPropertyChanged("ToolDefinitionFileName");
                }
            }
        }

        /// <summary>
        /// Pre-mill abutment holding supported in this machine;
        /// </summary>
        public int PremillAbutmentType
        {
            // Null uses the configured default type; a value of 0 means no pre-mill abutment
            // support, as checked by the properties below.
            get {
                return _PremillAbutmentType ?? DentalData.Config.ApplicationSettings.NestingPremillAbutmentDefaultMachineType;
            }
            set {
                _PremillAbutmentType = value;
                NotifyPropertyChanged("PremillAbutmentType");
            }
        }
        private int? _PremillAbutmentType = null;
        /// <summary>
        /// True when the machine type is non-zero or any holder has a non-zero type; a holder
        /// without a type counts as 0.
        /// </summary>
        public bool IsPremillAbutmentSupportInThisMachineOrAnyOfItsHolders
        {
            get {
                if (this.PremillAbutmentType != 0)
                    return true;

                if (this.MaterialHolderDescriptors != null && this.MaterialHolderDescriptors.Count > 0)
                {
                    foreach (var h in this.MaterialHolderDescriptors)
                    {
                        if ((h.PremillAbutmentType.GetValueOrDefault(0)) != 0)
                            return true;
                    }
                }
                return false;
            }
        } 
        /// <summary>
        /// Three states: false as soon as the machine or any holder has a positive type, null when
        /// there is no support at all, true when support exists only through negative types. E.g.
        /// machine -1 with no holders gives true; machine 0 with a holder of type 2 gives false.
        /// </summary>
        public bool? IsPremillAbutmentSupportInThisMachineOrAnyOfItsHoldersOnlyPossibleWithKnownPremillHeight
        {
            get {
                if (this.MaterialHolderDescriptors != null && this.MaterialHolderDescriptors.Count > 0)
                {
                    foreach (var h in this.MaterialHolderDescriptors)
                    {
                        if ((h.PremillAbutmentType.GetValueOrDefault(0)) > 0)
                            return false;
                    }
                }
                if (this.PremillAbutmentType > 0)
                    return false;
                if (!this.IsPremillAbutmentSupportInThisMachineOrAnyOfItsHolders)
                    return null;
                return true;
            }
        }
        /// <summary>
        /// Pre-mill abutment additional offset expected to be used with this machine
        /// </summary>
        public Vec3? PremillAbutment_Offset
        {
            get { return _PremillAbutment_Offset; }
            set { _PremillAbutment_Offset = value;
                this.NotifyPropertyChanged("PremillAbutment_Offset");
            }
        }
        private Vec3? _PremillAbutment_Offset = null;

        /// <summary>
        /// Pre-mill abutment usable (removable, reusable) axis for asymmetric locking type
        /// only for PremillAbutmentType==2 (qwt)
        /// </summary>
        public Vec3? PremillAbutment_AxisAsymmetric
        {
            get { return _PremillAbutment_AxisAsymmetric; }
            set
            {
                _PremillAbutment_AxisAsymmetric = value;
                this.NotifyPropertyChanged("PremillAbutment_AxisAsymmetric");
            }
        }
        private Vec3? _PremillAbutment_AxisAsymmetric = null;

        /// <summary>
        /// Pre-mill abutment usable (removable, reusable) axis for occlusal locking type
        /// Not supported in Pre-Mill
        /// </summary>
        public Vec3? PremillAbutment_AxisOcclusal
        {
            get { return _PremillAbutment_AxisOcclusal; }
            set
            {
                _PremillAbutment_AxisOcclusal = value;
                this.NotifyPropertyChanged("PremillAbutment_AxisOcclusal");
            }
        }
        private Vec3? _PremillAbutment_AxisOcclusal;

        /// <summary>
        /// Override PremillAbutment-Collision-Border from Interop
        /// </summary>
        public string PremillCollisionBorder
        {
            // Only null falls back to CollisionBorder; an empty string is returned as an explicit
            // value.
            get
            {
                if (this._PremillCollisionBorder == null)
                    return this.CollisionBorder; // fall back to regular collision border of machine
                return this._PremillCollisionBorder;
            }
            set
            {
                _PremillCollisionBorder = value;
                this.NotifyPropertyChanged("PremillCollisionBorder");
            }
        }
        private string _PremillCollisionBorder = null;

        /// <summary>
        /// Usable Height Limit below Conical Wall, Distance from Core Border, in mm
        /// </summary>
        public double PremillAbutments_UsableHeightLimitFromTop
        {
            get
            {
                return this._PremillAbutments_UsableHeightLimitFromTop ?? DentalData.Config.ApplicationSettings.PremillAbutmentsUsableHeightLimitFromTop;
            }
            set
            {
                this._PremillAbutments_UsableHeightLimitFromTop = value;
                this.NotifyPropertyChanged("PremillAbutments_UsableHeightLimitFromTop");
            }
        }
        private double? _PremillAbutments_UsableHeightLimitFromTop = null;

        /// <summary>
        /// Usable Height Limit below conical wall, Height of Collision Test, in mm
        /// </summary>
        public double PremillAbutments_UsableHeightLimitColliderHeight
        {
            get
            {
                return this._PremillAbutments_UsableHeightLimitColliderHeight ?? DentalData.Config.ApplicationSettings.PremillAbutmentsUsableHeightLimitColliderHeight;
            }
            set
            {
                this._PremillAbutments_UsableHeightLimitColliderHeight = value;
                this.NotifyPropertyChanged("PremillAbutments_UsableHeightLimitColliderHeight");
            }
        }
        private double? _PremillAbutments_UsableHeightLimitColliderHeight = null;


        /// <summary>
        /// Override Global, With NestingAllowImplantConstructionsWithoutInterface, Settings with machine specific settings
        /// </summary>
        public bool? AllowImplantConstructionsWithoutInterface
        {
            // An explicit value wins; otherwise non-blank CAM keywords yield true when the global
            // keyword setting allows it, and null leaves the decision to the caller's global
            // setting.
            get
            {
                if (this._AllowImplantConstructionsWithoutInterface.HasValue)
                    return this._AllowImplantConstructionsWithoutInterface.Value;
                if (!string.IsNullOrWhiteSpace(this.AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords))
                {
                    // allow if machine has strategy interface keyword that would allow us to do the interop without a pre-mill interface
                    if (DentalData.Config.ApplicationSettings.NestingAllowImplantConstructionsWithoutInterfaceWithoutPremillWhenCAMKeywordsExist)
                    {
                        return true;
                    }
                }
                return null;
            }
            set
            {
                _AllowImplantConstructionsWithoutInterface = value;
                this.NotifyPropertyChanged("AllowImplantConstructionsWithoutInterface");
            }
        }
        /// <summary>
        /// Overrides AllowImplantConstructionsWithoutInterface if not empty with machine specific settings
        /// </summary>
        public string AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords
        {
            get
            {
                return this._AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords;
            }
            set
            {
                _AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords = value;
                this.NotifyPropertyChanged("AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords");
            }
        }
        public bool? _AllowImplantConstructionsWithoutInterface = null;
        private string _AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords = null;

        

        #region Holder Support

        /// <summary>
        /// does the material block type fit the machine at all? even if its a holder type, this function tests
        /// if a material block holder of this type exists.
        /// </summary>
        /// <param name="mdesc"></param>
        /// <returns></returns>
        public bool IsMaterialDescriptorSettingsForbidden(MaterialBlockTypeDescriptor mdesc)
        {
            // Convenience overload without a holder pre-selection, so the result can come from the
            // cache.
            return IsMaterialDescriptorSettingsForbidden(mdesc, null);
        }

        /// <summary>
        /// same as above, with a pre-selected holder candidate
        /// </summary>
        /// <param name="mdesc"></param>
        /// <param name="checkThisSpecificHolderCompatibility"></param>
        /// <returns></returns>
        public bool IsMaterialDescriptorSettingsForbidden(MaterialBlockTypeDescriptor mdesc, MachineMaterialHolderConfiguration checkThisSpecificHolderCompatibility)
        {
            // A null descriptor is never forbidden. The cache is bypassed when caching is switched
            // off or a specific holder is given, since the result then depends on that holder.
            if (mdesc == null)
            {
                return false;
            }
            if (!DentalData.Config.ApplicationSettings.NestingMachineCacheIsMaterialDescriptorSettingsForbidden || checkThisSpecificHolderCompatibility != null)
            {
                return IsMaterialDescriptorSettingsForbiddenInternal(mdesc, checkThisSpecificHolderCompatibility);
            }
            // Recreates the cache for instances whose field initializers did not run.
            if (_IsMaterialDescriptorSettingsForbiddenCache == null)
            {
                _IsMaterialDescriptorSettingsForbiddenCache = new Dictionary<MaterialBlockTypeDescriptor, bool>();
            }
            lock (_IsMaterialDescriptorSettingsForbiddenCache)
            {
                // Lookup and insert happen under the same lock, so concurrent callers compute a
                // given descriptor at most once each.
                if (!_IsMaterialDescriptorSettingsForbiddenCache.TryGetValue(mdesc, out bool res))
                {
                    res = IsMaterialDescriptorSettingsForbiddenInternal(mdesc, checkThisSpecificHolderCompatibility);
                    _IsMaterialDescriptorSettingsForbiddenCache[mdesc] = res;
                }
                return res;
            }
        }

        /// <summary>
        /// does the material block type fit the machine at all? even if its a holder type, this function tests
        /// if a material block holder of this type exists.
        /// </summary>
        /// <param name="mdesc"></param>
        /// <param name="checkThisSpecificHolderCompatibility"></param>
        /// <returns></returns>
        public bool IsMaterialDescriptorSettingsForbiddenInternal(MaterialBlockTypeDescriptor mdesc, MachineMaterialHolderConfiguration checkThisSpecificHolderCompatibility)
        {
            //handle null
            if (mdesc == null)
            {
                // Returns true for forbidden; a null descriptor is treated as allowed.
                return false;
            }

            // A pre-mill abutment block needs pre-mill support on the machine or one of its
            // holders before any other test.
            if (mdesc.IsPremillAbutment)
            {
                if (!IsPremillAbutmentSupportInThisMachineOrAnyOfItsHolders)
                    return true; // no preAbutment support ==> descriptor not compatible.
            }

            // The descriptor's own association decides first: false forbids, while null (no
            // statement) and true both continue with the holder and list checks.
            bool? hasSupport = mdesc.IsMachineDescriptorAssociated(this);
            if (!hasSupport.GetValueOrDefault(true))
                return true; // this machine directly forbidden

            //initialize nullable "allowed material" with "not allowed" ==> forbidden
            bool? hasSuccessfullyCompatibilityTested = null;

            // also preventing zero-height holder blocks here
            bool hasForinbyditHolderAssociatedToMachine = false;
            // Holder pass: a holder the block derives from, a holder listing a matching
            // alternative configuration, or a holder with no such list whose name and shape
            // ranking is at least 2 makes the block allowed immediately.
            if (this.MaterialHolderDescriptors != null && this.MaterialHolderDescriptors.Count > 0 && !hasSuccessfullyCompatibilityTested.HasValue)
            {
                foreach (MachineMaterialHolderConfiguration holderDesc in this.MaterialHolderDescriptors)
                {
                    // With a pre-selected holder only that holder (by reference equality) is
                    // examined, so other holders cannot allow the block.
                    if (checkThisSpecificHolderCompatibility == null || holderDesc == checkThisSpecificHolderCompatibility) // pre-selection condition
                    {
                        //is this a (qualified) holder of the right type
                        if (mdesc.IsDerivedFrom(holderDesc))
                        {
                            return false; // machine specific holder matches exactly!
                        }
                        else
                        {
                            //check if its named in the list of holder types
                            if ((holderDesc.OtherPossibleHolderConfigurations != null) && (holderDesc.OtherPossibleHolderConfigurations.Count > 0))
                            {
                                foreach (var ht in holderDesc.OtherPossibleHolderConfigurations)
                                {
                                    if (mdesc.IsDerivedFrom(ht))
                                    {
                                        return false; // machine specific holder matches exactly!
                                    }
                                }
                            }
                            else
                            {
                                //fall back to canonical name comparison
                                if (holderDesc.MatchesMaterialDescriptorRanking(this, mdesc) >= 2) // canonical match? higher than 2 means that name+shape were compatible.
                                {
                                    return false; // machine specific holder matches exactly!
                                }
                            }
                        }

                        // has this holder incompatibility defined
                        bool holderForbidden = false;
                        if (holderDesc.IncompatibleMaterialBlockTypeDescriptor != null && holderDesc.IncompatibleMaterialBlockTypeDescriptor.Count > 0)
                        {
                            foreach (MaterialBlockTypeDescriptorCompatibility comp in holderDesc.IncompatibleMaterialBlockTypeDescriptor)
                            {
                                if (!comp.IsMaterialDescriptorSettingsForbidden(this, mdesc))
                                {
                                    holderForbidden = true;
                                    break;
                                }
                            }
                            if (holderForbidden)
                                continue; // holder forbidden
                        }

                        // A holder with a compatible list sets the outcome to "not allowed" and
                        // flips it to allowed on the first matching entry; the loop continues so
                        // another holder can still allow the block.
                        if (holderDesc.CompatibleMaterialBlockTypeDescriptor != null && holderDesc.CompatibleMaterialBlockTypeDescriptor.Count > 0)
                        {
                            if (!hasSuccessfullyCompatibilityTested.HasValue)
                            {
                                hasSuccessfullyCompatibilityTested = false;
                            }
                            foreach (MaterialBlockTypeDescriptorCompatibility comp in holderDesc.CompatibleMaterialBlockTypeDescriptor)
                            {
                                if (!comp.IsMaterialDescriptorSettingsForbidden(this, mdesc))
                                {
                                    hasSuccessfullyCompatibilityTested = true;
                                    break;
                                }
                            }
                            continue; // handle compatible holders exclusively, no need to test other holders
                        }
                        else
                        {
                            // also preventing zero-height holder blocks here, only for holders non-fitting
                            hasForinbyditHolderAssociatedToMachine = true;
                        }
                    }
                }
            }

            // lower priority than holders; test for holder specific attributes
            if (this.CompatibleMaterialBlockTypeDescriptor != null && this.CompatibleMaterialBlockTypeDescriptor.Count > 0)
            {
                // The machine's compatible list is used only when a holder without a compatible
                // list was seen or a holder list already matched; it then replaces the holder
                // result, so a match is required here. With no holders at all, this list is not
                // consulted.
                if (hasForinbyditHolderAssociatedToMachine || (hasSuccessfullyCompatibilityTested ?? false))
                {
                    // test machine settings only if required by holder settings (for blocks which cannot be associated to machine but machine has a holder for blocks)
                    hasSuccessfullyCompatibilityTested = false; // machine settings override previous holder settings
                    foreach (MaterialBlockTypeDescriptorCompatibility comp in this.CompatibleMaterialBlockTypeDescriptor)
                    {
                        if (!comp.IsMaterialDescriptorSettingsForbidden(this, mdesc))
                        {
                            hasSuccessfullyCompatibilityTested = true;
                            break;
                        }
                    }
                }
            }

            //check if forbidden    
            if (this.IncompatibleMaterialBlockTypeDescriptor != null && this.IncompatibleMaterialBlockTypeDescriptor.Count > 0)
            {
                // Any match in the machine's incompatible list forbids the block regardless of the
                // holder results.
                foreach (MaterialBlockTypeDescriptorCompatibility comp in this.IncompatibleMaterialBlockTypeDescriptor)
                {
                    if (!comp.IsMaterialDescriptorSettingsForbidden(this, mdesc))
                    {
                        return true;
                    }
                }
            }
            // No compatibility test performed means allowed; otherwise forbidden unless a match
            // was found. E.g. one holder with compatible list [C1], block not derived from it and
            // C1 not matching: outcome false, so forbidden.
            if (hasSuccessfullyCompatibilityTested.HasValue)
                return !hasSuccessfullyCompatibilityTested.Value;
            return false;
        }

        /// <summary>
        /// The Current Slot was queried from a different extension module, this function matches the slot to a valid machine slot
        /// not all extension modules support slot.id for matching
        /// </summary>
        /// <param name="mdesc"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        public MaterialBlockSlot FindSlotByNamesOrIDs(MaterialBlockTypeDescriptor mdesc, MaterialBlockSlot slot)
        {
            // Null slot or descriptor gives null. A descriptor explicitly associated with this
            // machine accepts the slot unchanged; otherwise the same slot by equality is returned,
            // then the first slot with an equal ID, else null, and null also when the descriptor
            // has no slots.
            if (slot == null)
                return null;
            if (mdesc == null)
                return null;
            bool? compatTest = mdesc.IsMachineDescriptorAssociated(this);
            if (compatTest.GetValueOrDefault(false)) //ignore default associability settings
                return slot;

            if (mdesc.Slots != null)
            {
                if (mdesc.Slots.Contains(slot))
                    return slot;

                return mdesc.Slots.FirstOrDefault(s => s.ID == slot.ID);
            }
            return null;
        }

        /// <summary>
        /// finds the holder configuration of this machine with the given name
        /// </summary>
        /// <param name="HolderConfigurationName"></param>
        /// <returns></returns>
        public MachineMaterialHolderConfiguration FindHolderOfMaterialBlockTypeDescriptorInstanceByHolderConfigurationName(string HolderConfigurationName)
        {
            // Exact, case-sensitive name comparison; the first holder with that name wins, and an
            // empty name or empty holder list gives null.
            if (this.MaterialHolderDescriptors == null || this.MaterialHolderDescriptors.Count == 0)
                return null;
            if (string.IsNullOrEmpty(HolderConfigurationName))
                return null;

            return this.MaterialHolderDescriptors.FirstOrDefault(h => h.HolderConfigurationName == HolderConfigurationName);
        }
        /// <summary>
        /// Looks up the holder named by the descriptor's HolderConfigurationName; a descriptor
        /// without that name gives null.
        /// </summary>
        public MachineMaterialHolderConfiguration FindHolderOfMaterialBlockTypeDescriptorInstance(MaterialBlockTypeDescriptor desc)
        {
            if (this.MaterialHolderDescriptors == null || this.MaterialHolderDescriptors.Count == 0)
                return null;
            if (desc == null)
                return null;

            if (string.IsNullOrEmpty(desc.HolderConfigurationName))
                return null;
            
            return FindHolderOfMaterialBlockTypeDescriptorInstanceByHolderConfigurationName(desc.HolderConfigurationName);
        }
        /// <summary>
        /// Same lookup using the slot's HolderName.
        /// </summary>
        public MachineMaterialHolderConfiguration FindHolderOfMaterialBlockTypeDescriptorInstance(MaterialBlockSlot slot)
        {
            if (this.MaterialHolderDescriptors == null || this.MaterialHolderDescriptors.Count == 0)
                return null;
            if (slot == null)
                return null;

            string name = slot.HolderName;
            if (string.IsNullOrEmpty(name))
                return null;

            return FindHolderOfMaterialBlockTypeDescriptorInstanceByHolderConfigurationName(name);
        }
        #endregion

        public bool ColletTypesAreSelectable
        {
            get
            {
                // A null list compares as false, so a selection is offered only with two or more
                // collet types.
                return (ColletTypes?.Count > 1);
            }
        }

        /// <summary>
        /// Derived from user settings and the list, so it is not written to XML.
        /// </summary>
        [XmlIgnore]
        public int? ColletTypeSelectedIndex
        {
            get
            {
                if (ColletTypes.IsNullOrEmpty()) return null;
                // The user's stored index wins only while it lies inside the list; a stale index
                // from a longer list is ignored.
                if (UserSettings?.ColletTypeIndex != null && UserSettings.ColletTypeIndex >= 0 && UserSettings.ColletTypeIndex < ColletTypes.Count)
                {
                    return UserSettings.ColletTypeIndex;
                }
                // Otherwise the first collet with the highest IsDefault value is chosen, e.g.
                // values 0, 2, 2 give index 1.
                return ColletTypes.FindIndex(x => x.IsDefault == ColletTypes.Max(x2 => x2.IsDefault));
            }
        }
        public MachineColletType ColletTypeSelected
        {
            get {
                // Null when the list is empty or the index falls outside it.
                if (ColletTypes.IsNullOrEmpty()) return null;
                int ind = ColletTypeSelectedIndex ?? -1;
                if (ind < 0 || ind >= ColletTypes.Count)
                    return null;
                return ColletTypes[ind];
            }
        }

        /// <summary>
        /// Null when either index is unknown, so callers can tell "no information" from a mismatch.
        /// </summary>
        public bool? ColletTypeSelectedIndexMatch(int? ColletTypeIndexRequired)
        {
            if (ColletTypeIndexRequired == null)
                return null;
            if (ColletTypeSelectedIndex == null)
                return null;
            return ColletTypeIndexRequired.Value == ColletTypeSelectedIndex.Value;
        }
        /// <summary>
        /// Case-sensitive comparison of the selected collet's keyword; null when no collet is
        /// selected.
        /// </summary>
        public bool? ColletTypeKeywordSelectedMatch(string keyword)
        {
            if (ColletTypeSelected == null)
                return null;
            return string.Equals(ColletTypeSelected.Keyword, keyword);
        }

        /// <summary>
        /// Machine Configuration Expert File
        /// </summary>
        public string ConfigurationFile
        {
            // Only null falls back to the configured default file; an empty string stays empty.
            get
            {
                if (this._ConfigurationFile == null)
                {
                    return DentalData.Config.ApplicationSettings.NestingMachineConfigurationFileDefault;
                }
                return this._ConfigurationFile;
            }
            set
            {
                this._ConfigurationFile = value;
                this.NotifyPropertyChanged("ConfigurationFile");
            }
        }

        /// <summary>
        /// checks if the machine can be configured (if any UI Element should handle this)
        /// </summary>
        public bool AllowConfiguration
        {
            get
            {
                return this._AllowConfiguration;
            }
            set
            {
                this._AllowConfiguration = value;
                this.NotifyPropertyChanged("AllowConfiguration");
            }
        }
        public bool IsConfigurable
        {
            get
            {
                // Needs an available interop interface; the interface decides the rest.
                if (this.NestingInteropInterface == null || !this.NestingInteropInterface.IsAvailable)
                {
                    return false;
                }
                return this.NestingInteropInterface.IsMachineConfigurable(this, false);
            }
        }

        /// <summary>
        /// Machine Tool Sets Configurable to Machine
        /// </summary>
        public bool IsMachineToolSetConfigurable
        {
            get
            {
                // An explicit false vetoes, but an explicit true does not force anything: the
                // interop interface must still exist and agree.
                if (this._IsMachineToolSetConfigurable.HasValue)
                {
                    if (!this._IsMachineToolSetConfigurable.Value)
                    {
                        return false;
                    }
                }
                if (this.NestingInteropInterface == null)
                {
                    return false;
                }
                return this.NestingInteropInterface.IsMachineToolSetConfigurable(this, false);
            }
            set
            {
                this._IsMachineToolSetConfigurable = value;
                this.NotifyPropertyChanged("IsMachineToolSetConfigurable");
            }
        }

        /// <summary>
        /// find a slot in a list, supporting free slots only here
        /// Id Exists in Free Slots Only?
        /// </summary>
        /// <param name="slotId"></param>
        /// <returns></returns>
        public MachineToolSlot ToolSlotById(string slotId)
        {
            // Searches ToolSlots, which may synthesize numbered slots from ToolSlotCount or throw
            // on a count mismatch; IDs compare case-sensitively.
            if (string.IsNullOrEmpty(slotId))
                return null;

            return this.ToolSlots.FirstOrDefault(p => string.Equals(p.Id, slotId));
        }
        public bool ToolSlotIdExists(string slotId)
        {
            return this.ToolSlotById(slotId) != null;
        }

        public bool IsDemoMachineOnly
        {
            get
            {
                // Unset: a case-insensitive "demo" anywhere in the generic-or-interop name marks a
                // demo machine. The setter does not notify, so an explicit value is not recorded
                // as defined.
                if (!_IsDemoMachineOnly.HasValue)
                {
                    return (this.MachineNameGeneric != null) && (this.MachineNameGenericOrInterop.ToLowerInvariant().Contains("demo"));
                }
                return _IsDemoMachineOnly.Value;
            }
            set
            {
                _IsDemoMachineOnly = value;
            }
        }

        /// <summary>
        /// Counts X and Y distance from holder bounding box to calculate if support pin is outside
        /// </summary>
        public double SupportToHolderMaxDistanceToHolderCenterX
        {
            get
            {
                // NaN means no limit has been configured.
                return _SupportToHolderMaxDistanceToHolderCenterX;
            }
            set
            {
                _SupportToHolderMaxDistanceToHolderCenterX = value;
                this.NotifyPropertyChanged("SupportToHolderMaxDistanceToHolderCenterX");
            }
        }
        /// <summary>
        /// Counts X and Y distance from holder bounding box to calculate if support pin is outside
        /// </summary>
        public double SupportToHolderMaxDistanceToHolderCenterY
        {
            get
            {
                return _SupportToHolderMaxDistanceToHolderCenterY;
            }
            set
            {
                _SupportToHolderMaxDistanceToHolderCenterY = value;
                this.NotifyPropertyChanged("SupportToHolderMaxDistanceToHolderCenterY");
            }
        }

        /// <summary>
        /// Supports Position of a support jaw for trimming in the middle instead of clamping in the middle when pin outside holder area
        /// </summary>
        public bool? SupportPinTrimMiddlePositionRespectMaterialSpaceDistanceOnSupportHolder
        {
            get
            {
                // An explicit value wins; otherwise the global switch gives true, then each
                // per-interop switch gives true when the interface type name contains "interop1",
                // "interop2" or "interop3" respectively, and null remains when none applies.
                if (this._SupportPinTrimMiddlePositionRespectMaterialSpaceDistanceOnSupportHolder.HasValue)
                {
                    return new bool?(this._SupportPinTrimMiddlePositionRespectMaterialSpaceDistanceOnSupportHolder.Value);
                }
                if ((DentalData.Config.ApplicationSettings.NestingSupportPinTrimMiddlePositionRespectMaterialSpaceDistanceOnSupportHolder))
                {
                    return true;
                }
                if ((DentalData.Config.ApplicationSettings.NestingSupportPinTrimMiddlePositionRespectMaterialSpaceDistanceOnSupportHolderInterop1))
                {
                    if (this._NestingInteropInterface != null && this._NestingInteropInterface.GetType().ToString().ToLowerInvariant().Contains("interop1"))
                    {
                        return true;
                    }
                }
                if ((DentalData.Config.ApplicationSettings.NestingSupportPinTrimMiddlePositionRespectMaterialSpaceDistanceOnSupportHolderInterop2))
                {
                    if (this._NestingInteropInterface != null && this._NestingInteropInterface.GetType().ToString().ToLowerInvariant().Contains("interop2"))
                    {
                        return true;
                    }
                }
                if ((DentalData.Config.ApplicationSettings.NestingSupportPinTrimMiddlePositionRespectMaterialSpaceDistanceOnSupportHolderInterop3))
                {
                    if (this._NestingInteropInterface != null && this._NestingInteropInterface.GetType().ToString().ToLowerInvariant().Contains("interop3"))
                    {
                        return true;
                    }
                }
                return _SupportPinTrimMiddlePositionRespectMaterialSpaceDistanceOnSupportHolder;
            }
            set
            {
                _SupportPinTrimMiddlePositionRespectMaterialSpaceDistanceOnSupportHolder = value;
                this.NotifyPropertyChanged("SupportPinTrimMiddlePositionRespectMaterialSpaceDistanceOnSupportHolder");
            }
        }


        #region Strategies, CNCStrategyDescriptors

        /// <summary>
        /// Binary serialization skips this field; XmlSerializer fills it through the property below
        /// under the "Strategies" element.
        /// </summary>
        [NonSerialized]
        private MachineSpecificStrategies _MachineSpecificStrategiesFromXml = new MachineSpecificStrategies();
        /// <summary>
        /// Null means not configured; InitializeStrategies switches it on when any strategy defines
        /// reconstruction filters.
        /// </summary>
        public bool? FilterStrategiesByReconstructions = DentalData.Config.ApplicationSettings.NestingFilterStrategiesByReconstructions;        
        [XmlArray("Strategies")]
        [XmlArrayItem("CNCStrategyDescriptor")]
        public MachineSpecificStrategies MachineSpecificStrategiesFromXml
        {
            get
            {
                return _MachineSpecificStrategiesFromXml;
            }
            set
            {
                _MachineSpecificStrategiesFromXml = value;
            }
        }

        /// <summary>
        /// Must run once per instance after RunCNCSettings and NestingInteropInterface are
        /// assigned; a second call throws. Builds the strategy list from shared and
        /// machine-specific entries, validates names, resolves base-strategy inheritance, and drops
        /// ignored, feature-disabled and, optionally, file-less strategies.
        /// </summary>
        public void InitializeStrategies()
        {
            //collect strategies
            if (_InitializeStrategiesDone)
            {
                throw new Exception("InitializeStrategies called twice");
            }
            // Set before any work, so a run that stops early on a configuration error cannot be
            // repeated on the same instance.
            _InitializeStrategiesDone = true;

            //clear strategy list
            var strdesc = new List<CNCStrategyDescriptor>();
            // strdesc and _Strategies are the same list object, so validation and the removal of
            // abstract bases below act directly on the published list.
            this._Strategies = strdesc;

            //collect cncstrategy entries
            if (this.RunCNCSettings != null)
            {
                if (this.RunCNCSettings.StrategiesFromXmlForAll != null && this.RunCNCSettings.StrategiesFromXmlForAll.Count > 0)
                {
                    // Shared strategies are taken unless the machine has its own entries and asks
                    // to ignore the shared ones.
                    if (null == this._MachineSpecificStrategiesFromXml || this._MachineSpecificStrategiesFromXml.Count == 0 || !this._MachineSpecificStrategiesFromXml.IgnoreExistingStrategies)
                    {
                        foreach (var o in this.RunCNCSettings.StrategiesFromXmlForAll)
                        {
                            if (o.StrategyName == null || o.StrategyName == "")
                            {
                                DentalConfig.ExoMessageBox.Show("ERROR Nesting: Invalid Configuration file: CNCStrategy without empty name found");
                            }
                            else
                            {
                                // Shared strategies are cloned so inheritance and default
                                // selection below do not change the objects shared by other
                                // machines; machine-specific entries are added without cloning.
                                var o_clone = o.CloneStrategy();
                                _Strategies.Add(o_clone);
                            }
                        }
                    }
                }
            }
            if (null != _MachineSpecificStrategiesFromXml && _MachineSpecificStrategiesFromXml.Count > 0)
            {
                foreach (var desc in _MachineSpecificStrategiesFromXml)
                {
                    if (desc.StrategyName == null || desc.StrategyName == "")
                    {
                        DentalConfig.ExoMessageBox.Show("ERROR Nesting: Invalid Configuration file: CNCStrategy without empty name found");
                    }
                    else
                    {
                        // A machine-specific strategy replaces the first shared one with the same
                        // name.
                        var found = _Strategies.FirstOrDefault(d => d.StrategyName == desc.StrategyName);
                        if (found != null)
                        {
                            //machine specific strategy replaces the common one with the same name
                            _Strategies.Remove(found);
                        }
                        this._Strategies.Add(desc);
                    }
                }
            }

            //modify strategy descriptors with values from assigned CNCStrategyDescriptorBase
            if (strdesc != null && strdesc.Count > 0)
            {
                var nameUniquenessCheckHashset = new HashSet<string>();
                foreach (var desc in strdesc)
                {
                    // Must run before the checks below read fields that depend on the deserialized
                    // enum values.
                    desc.FinishXmlDeserialization(); //needed for Forbidden... enum deserialization
                    if (desc.StrategyName == null || desc.StrategyName == "")
                    {
                        DentalConfig.ExoMessageBox.Show("ERROR Nesting: Invalid Configuration file: CNCStrategy without empty name found");
                    }
                    else
                    {
                        // A duplicate name, an empty parameter selection or parameter name, a
                        // duplicate parameter name or an unknown default stops initialization,
                        // shows an error and disables CNC control application-wide; the list keeps
                        // whatever state it had at that point.
                        if (nameUniquenessCheckHashset.Contains(desc.StrategyName))
                        {
                            DentalConfig.ExoMessageBox.Show("ERROR Nesting: Invalid Configuration file: CNCStrategy without duplicate name found (names must be unique!) " + desc.StrategyName);
                            DentalData.Config.ApplicationSettings.NestingCNCControlEnabled = false;
                            return;
                        }
                        nameUniquenessCheckHashset.Add(desc.StrategyName);

                        #region Check StrategyParameterSelections

                        var parEnum = desc.StrategyParameterSelections;
                        var paramSelectionNameUniquenessCheckHashset = new HashSet<string>();

                        if (parEnum != null)
                        {
                            foreach (var seldesc in parEnum)
                            {
                                if (seldesc.Name == null || seldesc.Name == "")
                                {
                                    DentalConfig.ExoMessageBox.Show("ERROR Nesting: Invalid Configuration file: CNCStrategy with name " + desc.StrategyName + " has CNCStrateParameter with empty name !");
                                    DentalData.Config.ApplicationSettings.NestingCNCControlEnabled = false;
                                    return;
                                }
                                if (paramSelectionNameUniquenessCheckHashset.Contains(seldesc.Name))
                                {
                                    DentalConfig.ExoMessageBox.Show("ERROR Nesting: Invalid Configuration file: CNCStrategy with name " + desc.StrategyName + " has CNCStrateParameter with duplicate name (names must be unique!) " + seldesc.Name);
                                    DentalData.Config.ApplicationSettings.NestingCNCControlEnabled = false;
                                    return;
                                }
                                paramSelectionNameUniquenessCheckHashset.Add(seldesc.Name);

                                //cross-check CNCStrategyParameterSelection Defaults (+selected):
                                //check CNC Strategy Parameter Selection List Uniqueness
                                var CNCStrategyParameters = seldesc.StrategyParameters;
                                var CNCStrategyParameterUniquenessCheckHashset = new HashSet<string>();
                                foreach (var param in CNCStrategyParameters)
                                {
                                    if (param.Name == null || param.Name == "")
                                    {
                                        DentalConfig.ExoMessageBox.Show("ERROR Nesting: Invalid Configuration file: CNCStrategy with name " + desc.StrategyName + " and CNCStrateParameter with name=" + seldesc.Name + " has empty CNCStrategyParameter name !");
                                        DentalData.Config.ApplicationSettings.NestingCNCControlEnabled = false;
                                        return;
                                    }
                                    if (CNCStrategyParameterUniquenessCheckHashset.Contains(param.Name))
                                    {
                                        DentalConfig.ExoMessageBox.Show("ERROR Nesting: Invalid Configuration file: CNCStrategy with name " + desc.StrategyName + " has CNCStrateParameter with name=" + seldesc.Name + " has duplicate CNCStrategyParameter name (names must be unique!) " + param.Name);
                                        DentalData.Config.ApplicationSettings.NestingCNCControlEnabled = false;
                                        return;
                                    }
                                    CNCStrategyParameterUniquenessCheckHashset.Add(param.Name);
                                }

                                // The default parameter name must exist in the selection's list;
                                // "*" skips that check.
                                if (seldesc.StrategyParameterDefaultName != null && seldesc.StrategyParameterDefaultName != "" && !CNCStrategyParameterUniquenessCheckHashset.Contains(seldesc.StrategyParameterDefaultName))
                                {
                                    bool ignoreDefaultNames = "*" == seldesc.StrategyParameterDefaultName;
                                    if (!ignoreDefaultNames)
                                    {
                                        DentalConfig.ExoMessageBox.Show("ERROR Nesting: Invalid Configuration file: CNCStrategy with name " + desc.StrategyName + " has CNCStrateParameter with name=" + seldesc.Name + " has non-existing StrategyParameterDefaultName: " + seldesc.StrategyParameterDefaultName);
                                        DentalData.Config.ApplicationSettings.NestingCNCControlEnabled = false;
                                        return;
                                    }
                                }
                                // Runs only after the selection passed all checks, so defaults are
                                // chosen from a validated parameter list.
                                seldesc.SelectCNCStrategyParameterDefault(true, null, this);
                            }
                        }
                        #endregion                        
                    }
                }

                //process inheritance chains
                var abstractBaseClasses = new List<CNCStrategyDescriptor>();
                foreach (var desc in strdesc)
                {
                    //activate FilterStrategiesByReconstructions switch for backward compatibilty
                    if ((!FilterStrategiesByReconstructions.HasValue) && desc.HasReconstructionFilterDefinitions) {
                        this.FilterStrategiesByReconstructions = true;
                    }

                    if (desc._IsAbstract == true)
                    {
                        if (!abstractBaseClasses.Contains(desc))
                            abstractBaseClasses.Add(desc);
                    }

                    // A strategy naming another one as its base copies that base's values; a base
                    // without an explicit abstract flag becomes abstract, and a strategy naming
                    // itself is ignored.
                    if (desc.CNCStrategyDescriptorBaseName != null && desc.CNCStrategyDescriptorBaseName != "" && desc.CNCStrategyDescriptorBaseName != desc.StrategyName)
                    {
                        bool found = false;
                        foreach (var desc2 in strdesc)
                        {
                            if (desc2.StrategyName == desc.CNCStrategyDescriptorBaseName)
                            {
                                if (!(desc2._IsAbstract.HasValue))
                                {
                                    desc2.IsAbstract = true;

                                    if (!abstractBaseClasses.Contains(desc2))
                                        abstractBaseClasses.Add(desc2);
                                }
                                found = true;
                                desc._SetValuesFromCNCStrategyDescriptorBase(desc2);
                            }
                        }

                        // A missing base is reported but the strategy remains in the list without
                        // inherited values.
                        if (!found)
                        {
                            DentalConfig.ExoMessageBox.Show("CNCStrategyDescriptorBaseName not found:" + desc.CNCStrategyDescriptorBaseName);
                        }

                    }
                }

                //remove abstract base classes from strategy class list
                foreach (var desc in abstractBaseClasses)
                {
                    // Abstract bases only provide values and are removed, so only concrete
                    // strategies remain.
                    strdesc.Remove(desc);
                }
            }

            List<CNCStrategyDescriptor> installedStrategies = new List<CNCStrategyDescriptor>();
            List<CNCStrategyDescriptor> removedStrategies = new List<CNCStrategyDescriptor>();

            foreach (CNCStrategyDescriptor strdes in _Strategies)
            {
                string FB = strdes.StrategyFile;
                if (!string.IsNullOrWhiteSpace(FB))
                {
                    //accept optional deprecation of StrategyFile for convenience for all strategies
                    if (FB.Equals("Forbidden",StringComparison.InvariantCultureIgnoreCase) || FB.Equals("None", StringComparison.InvariantCultureIgnoreCase) || FB.Equals("Disabled", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if(strdes.ForbiddenStrategyType == ForbiddenStrategyType.Unknown)
                            strdes.ForbiddenStrategyType = ForbiddenStrategyType.IgnoreThisStrategy;
                    }
                    else
                    {
                        if (Enum.TryParse<ForbiddenStrategyType>(FB, out ForbiddenStrategyType newForb))
                        {
                            if (strdes.ForbiddenStrategyType == ForbiddenStrategyType.Unknown)
                                strdes.ForbiddenStrategyType = newForb;
                        }
                    }
                }

                //none/forbidden -> split by property
                if (strdes.ForbiddenStrategyType == ForbiddenStrategyType.IgnoreThisStrategy)
                {
                    removedStrategies.Add(strdes);
                }
                else
                {
                    try
                    {
                        // Strategies whose feature dependency is not met are dropped; if resolving
                        // the dependency throws, the strategy is kept and the failure is only
                        // traced.
                        var dep = Nesting.FeatureDependentOptionValidator.ShowThisOption(strdes.FeatureDependency, strdes.FeatureDependencyAlternative);
                        if (dep)
                        {
                            installedStrategies.Add(strdes);
                        }
                        else
                        {
                            Trace.WriteLine("FeatureDepenedency not fulfiled for strategy: " + strdes.StrategyName);
                            removedStrategies.Add(strdes);
                        }
                    }
                    catch (Exception fex)
                    {
                        Trace.WriteLine("FeatureDependencyResolutionFailed:" + fex.Message + ";" + strdes.FeatureDependency + (string.IsNullOrWhiteSpace(strdes.FeatureDependencyAlternative)  ? "" : " or " + strdes.FeatureDependencyAlternative));  
                        installedStrategies.Add(strdes);
                    }
                }
            }

            // The file check runs only when the setting asks for it and the interop needs a
            // strategy file entry. Strategies without a file name or already ignored are skipped;
            // relative names are resolved with FindMachineScriptFileNameAbsolute.
            if (DentalData.Config.ApplicationSettings.NestingStrategyCheckFileExistOnLoad && (this.NestingInteropInterface!=null && this.NestingInteropInterface.RunInteropRequiresStrategyFileEntry))
            {
                var missingFilesFilenames = new HashSet<string>();
                var foundFilesFilenames = new HashSet<string>();
                foreach (CNCStrategyDescriptor strdes in _Strategies)
                {
                    bool fileFound = false;
                    string protocolStratScript = null;
                    string protocolStratScriptFound = null;
                    string protocolStratScriptExpanded = null;
                    try
                    {
                        protocolStratScript = strdes.StrategyFile;
                        if (protocolStratScript != null)
                            protocolStratScript = protocolStratScript.Trim('"', ' ');
                        if (!string.IsNullOrWhiteSpace(protocolStratScript))
                        {
                            if (strdes.ForbiddenStrategyType == ForbiddenStrategyType.IgnoreThisStrategy)
                            {
                                //no file missing, ignore it, known missing file
                                continue;
                            }
                            if (!Path.IsPathRooted(protocolStratScript))
                            {
                                //try to find it:                                
                                var fname = FindMachineScriptFileNameAbsolute(protocolStratScript, strdes,out protocolStratScriptExpanded);
                                if (!string.IsNullOrEmpty(fname) && Path.IsPathRooted(fname) && File.Exists(fname))
                                {
                                    fileFound = true;
                                    protocolStratScriptFound = fname;
                                    //found script file
                                } else
                                {
                                    //enabled logging for different filename if available
                                    if (!string.IsNullOrWhiteSpace(protocolStratScriptExpanded) && protocolStratScriptExpanded.Trim(' ', '"') != protocolStratScript.Trim(' ', '"'))
                                    {
                                        // The expanded name is added only for the trace text, so a
                                        // log line shows both the configured and the expanded
                                        // name.
                                        protocolStratScript += "(ExpandedTo: " + protocolStratScriptExpanded + ")";
                                    }
                                }
                            }
                            else
                            {
                                if (File.Exists(protocolStratScript))
                                {
                                    fileFound = true;
                                    protocolStratScriptFound = protocolStratScript;
                                }
                            }
                        }
                        else
                        {
                            // no file missing, no script in protocol means not a problem
                            continue;
                        }

                        if (!fileFound)
                        {
                            // A strategy whose type forbids continuing is kept even without its
                            // file, since matching it stops processing rather than running the
                            // script.
                            if (strdes.ForbiddenStrategyType == ForbiddenStrategyType.ForbidToContinueIfThisStrategyMatchesWithAnyPriority ||
                               strdes.ForbiddenStrategyType == ForbiddenStrategyType.ForbidToContinueIfThisStrategyMatchesWithHighestPriority)
                            {
                                //if forbidden, offering a protocol color is an easy solution.
                                if (DentalData.Config.ApplicationSettings.NestingStrategyCheckFileExistOnLoadTraceOutputMissingStrategies)
                                    Trace.WriteLine("NestingStrategyCheckFileExistOnLoadKeepsStrategyEvenWithMissingFileDueToForbiddenStrategyType(StrategyName=" + strdes.StrategyName + ", StrategyFile=" + protocolStratScript + ", ForbiddenStrategyType=" + strdes.ForbiddenStrategyType + ")");
                                continue;
                            }
                            if (DentalData.Config.ApplicationSettings.NestingStrategyCheckFileExistOnLoadTraceOutputMissingStrategies)
                                Trace.WriteLine("NestingStrategyCheckFileExistOnLoadDiscardsStrategyDueToMissingFile(StrategyName=" + strdes.StrategyName + ", StrategyFile=" + protocolStratScript + ")");
                            removedStrategies.Add(strdes);
                        }
                        else
                        {
                            if (DentalData.Config.ApplicationSettings.NestingStrategyCheckFileExistOnLoadTraceOutputFoundStrategies)
                                if (foundFilesFilenames.Add(protocolStratScript))
                                    Trace.WriteLine("NestingStrategyCheckFileExistFoundFile(StrategyName=" + strdes.StrategyName + ", StrategyFile=" + protocolStratScript+ ", FoundFileName=" + protocolStratScriptFound + ")");
                        }
                    }
                    catch (Exception exc)
                    {
                        // Any failure during the check drops the strategy and traces it; with the
                        // show-exception setting it is also reported to the user.
                        removedStrategies.Add(strdes);
                        Trace.WriteLine("NestingStrategyCheckFileExistOnLoad check failed for strategy=" + strdes.StrategyName + " with Exception: " + exc.GetExceptionMessageIncludingInnerExceptions());
                        if (DentalData.Config.ApplicationSettings.NestingStrategyCheckFileExistOnLoadShowException)
                        {
                            DentalConfig.ErrorReporting.HandleException(new Exception("NestingStrategyCheckFileExistOnLoadFailed", exc), false, "NestingStrategyCheckFileExistOnLoadDiscardsStrategyDueToMissingFile(StrategyName=" + strdes.StrategyName + ", StrategyFile=" + protocolStratScript + ")");
                        }
                    }
                }
                if (DentalData.Config.ApplicationSettings.NestingStrategyCheckFileExistOnLoadShowException)
                {
                    if (missingFilesFilenames.Count > 0)
                        DentalConfig.ErrorReporting.HandleException(new DentalNestingConfigurationException("NestingStrategyCheckFileExistOnLoadCheckFailed"), false, "(MissingScriptFiles = " + missingFilesFilenames.ToList().ToString() + ")");
                }
            }

            //reduce forbidden ones
            foreach (CNCStrategyDescriptor strdes in removedStrategies)
            {
                // Removal happens after both passes because removing from a list while it is
                // enumerated throws; a strategy listed twice is removed once, and the second
                // Remove simply returns false.
                _Strategies.Remove(strdes);
            }
        }

        public bool SimulationFileCalculationPossible
        {
            get
            {
                // Needs an interop interface that reports a simulation file generator.
                return this.NestingInteropInterface != null && this.NestingInteropInterface.SimulationFileGeneratorAvailable;
            }
        }

        /// <summary>
        /// Hidden flag from user settings
        /// </summary>
        public bool? HiddenByUser
        {
            get
            {
                // Null means unknown; the UserSettings getter creates settings lazily.
                if (this.UserSettings == null)
                {
                    return null;
                }
                return this.UserSettings.HiddenByUser;
            }
        }

        public bool ToolPathCalculationPossible
        {
            // Demo machines never calculate. Otherwise an available interop interface flagged by
            // _InternalInteropPossible or an existing CAM executable is required; when
            // HiddenByUser is true or unknown, a CAM query answering false for the machine type ID
            // or the axis type blocks it, while an unknown (null) answer does not.
            get
            {
                if (this.IsDemoMachineOnly)
                {
                    return false;
                }
                string camSoftware = DentalData.Config.ApplicationSettings.NestingCAMSoftwareExecutable;
                if ((this.NestingInteropInterface != null && this.NestingInteropInterface.IsAvailable && this._InternalInteropPossible)
                    || (!string.IsNullOrEmpty(camSoftware) && File.Exists(camSoftware)))
                {
                    if (this.HiddenByUser.GetValueOrDefault(true))
                    {
                        if (this.MachineTypeId.HasValue)
                        {
                            if (!this.CAMInterfaceMachineTypeIdNotAvailable.GetValueOrDefault(true))
                            {
                                return false;
                            }
                        }
                        if (!this.CAMInterfaceAxisTypeNotAvailable.GetValueOrDefault(true))
                        {
                            return false;
                        }
                    }
                    return true;
                }
                return false;
            }
        }

        public bool ToolPathCalculationWithMultipleStrategiesPossible
        {
            get
            {
                // Requires an available interface that supports running several strategies in one
                // call.
                return this.NestingInteropInterface != null && this.NestingInteropInterface.IsAvailable && this.NestingInteropInterface.RunInteropWithMultipleStrategiesSupported;
            }
        }

        /// <summary>
        /// All Strategies, only valid if cnc control is enabled.
        /// </summary>
        [XmlIgnore]
        public List<CNCStrategyDescriptor> Strategies
        {
            // Null while RunCNCSettings is unset, even if InitializeStrategies already built a
            // list; before that call the list itself is null.
            get
            {
                if (this.RunCNCSettings == null)
                {
                    return null; // cnc control disabled
                }
                return _Strategies;
            }
        }

        /// <summary>
        /// Connection to Machine Software for Tool Path Calculation
        /// </summary>
        [XmlIgnore]
        public DentalNesting.InterOp.NestingInteropInterface NestingInteropInterface
        {
            // Assigned from outside; license, tooltips, script search paths and tool-path checks
            // read it, and the license result computed before assignment stays cached.
            get
            {
                return _NestingInteropInterface;
            }
            set
            {
                _NestingInteropInterface = value;
                this.NotifyPropertyChanged("NestingInteropInterface");
            }
        }

        /// <summary>
        /// Name of Current CAM Software/CNC Controller
        /// </summary>
        public String CamProviderName
        {
            // Null without RunCNCSettings; LongDescriptorName then substitutes "unknown".
            get
            {
                if (this.RunCNCSettings == null)
                {
                    return null; // cnc control disabled
                }
                return this.RunCNCSettings.Name;
            }
        }

        /// <summary>
        /// not serialized
        /// </summary>
        [XmlIgnore]
        public RunCNCSettings RunCNCSettings
        {
            // Not written to XML and the setter does not notify, so it is never recorded as
            // defined.
            get
            {
                return _RunCNCSettings;
            }
            set
            {
                _RunCNCSettings = value;
            }
        }

        #endregion

        /// <summary>
        /// Generic machine name, falls back to interop name, machine name or default name
        /// </summary>
        public string MachineNameGeneric
        {
            // Fallback order: own value, interop field, machine name field, configured default;
            // e.g. only _MachineName "A" set makes generic, interop and machine name all "A".
            get
            {
                if (!string.IsNullOrEmpty(this._MachineNameGeneric))
                {
                    return this._MachineNameGeneric;
                }
                if (!string.IsNullOrEmpty(this._MachineNameInterop))
                {
                    return this._MachineNameInterop;
                }
                if (!string.IsNullOrEmpty(this._MachineName))
                {
                    return this._MachineName;
                }
                return DentalData.Config.ApplicationSettings.NestingMachineNameDefault;
            }
            set
            {
                this._MachineNameGeneric = value;
                this.NotifyPropertyChanged("MachineNameGeneric");
            }
        }

        public string MachineNameGenericOrInterop
        {
            // MachineNameGeneric already falls back, so the interop and machine name branches are
            // reached only when the configured default name is also empty.
            get
            {
                if (!string.IsNullOrEmpty(this.MachineNameGeneric))
                {
                    return this.MachineNameGeneric;
                }
                if (!string.IsNullOrEmpty(this.MachineNameInterop))
                {
                    return this.MachineNameInterop;
                }
                return this.MachineName;
            }
        }

        /// <summary>
        /// Machine name, falls back to generic name, interop name or default name
        /// </summary>
        public string MachineName
        {
            // Same sources as the generic name in a different order: own value, generic field,
            // interop field, default.
            get
            {
                if (!string.IsNullOrEmpty(this._MachineName))
                {
                    return this._MachineName;
                }
                if (!string.IsNullOrEmpty(this._MachineNameGeneric))
                {
                    return this._MachineNameGeneric;
                }
                if (!string.IsNullOrEmpty(this._MachineNameInterop))
                {
                    return this._MachineNameInterop;
                }
                return DentalData.Config.ApplicationSettings.NestingMachineNameDefault;
            }
            set
            {
                this._MachineName = value;
                this.NotifyPropertyChanged("MachineName");
            }
        }

        public double ToolShaftDiameter
        {
            get
            {
                return _ToolShaftDiameter;
            }
            set
            {
                _ToolShaftDiameter = value;
                this.NotifyPropertyChanged("ToolShaftDiameter");
            }
        }

        public double ToolShaftDiameterRange
        {
            get
            {
                return _ToolShaftDiameterRange;
            }
            set
            {
                _ToolShaftDiameterRange = value;
                this.NotifyPropertyChanged("ToolShaftDiameterRange");
            }
        }

        /// <summary>
        /// Tool Length which can still be milled, Maximum Length Limit
        /// </summary>
        public double ToolMaxLength
        {
            get
            {
                return _ToolMaxLength;
            }
            set
            {
                _ToolMaxLength = value;
                this.NotifyPropertyChanged("ToolMaxLength");
            }
        }
        /// <summary>
        /// Tool Length which can still be milled, Minimum Length Limit
        /// </summary>
        public double ToolMinLength
        {
            get
            {
                return _ToolMinLength;
            }
            set
            {
                _ToolMinLength = value;
                this.NotifyPropertyChanged("ToolMinLength");
            }
        }



        /// <summary>
        /// Is the tool compatible to the machine ?
        /// </summary>
        /// <param name="tool"></param>
        /// <returns></returns>
        public bool IsToolCompatible(MachineTool tool)
        {
            if (tool == null)
                return false;

            //not usable by default
            if (tool is FreeMachineToolSlot)
                return false;

            // NaN limits pass every tool, because comparisons with NaN are false.
            if (tool.Length > this.ToolMaxLength)
                return false;

            if (tool.Length < this.ToolMinLength)
                return false;

            // A negative or NaN range is treated as 0. E.g. diameter 4.0 with range 0.1 accepts
            // shafts from 3.9 to 4.1, so 3.95 passes and 4.2 fails.
            double shaftDev = this.ToolShaftDiameterRange;
            if (double.IsNaN(shaftDev) || shaftDev < 0.0)
            {
                shaftDev = 0;
            }
            if (tool.ShaftDiameter < this.ToolShaftDiameter - shaftDev)
                return false;

            if (tool.ShaftDiameter > this.ToolShaftDiameter + shaftDev)
                return false;

            return true;
        }

        /// <summary>
        /// the number of tools in the machine equipment
        /// </summary>
        public int ToolSlotCount
        {
            get
            {
                // An explicit slot list wins over the configured count.
                if ((this._ToolSlots != null) && (this._ToolSlots.Count > 0))
                    return this._ToolSlots.Count;

                return this._ToolSlotCount ?? 0;
            }
            set
            {
                this._ToolSlotCount = value;
                this.NotifyPropertyChanged("ToolSlotCount");
            }
        }
        /// <summary>
        /// Slot Config Summary (for Xml configuration)
        /// </summary>
        [XmlArray("ToolSlotList")]
        [XmlArrayItem("Slot")]
        public List<MachineToolSlot> ToolSlotsXml
        {
            // Raw list for XML only: no slot synthesis, no count check and no notification.
            get
            {
                return this._ToolSlots;
            }
            set
            {
                this._ToolSlots = value;
            }
        }
        /// <summary>
        /// Fill ToolSlotCountByName if ToolSlots is null and return empty list
        /// </summary>
        [XmlIgnore]
        public List<MachineToolSlot> ToolSlots
        {
            get
            {
                // Without a slot list, slots are synthesized from ToolSlotCount and stored, with
                // IDs zero-padded to two digits, e.g. count 12 gives "01" to "12"; a count of 0 or
                // less returns null.
                if ((this._ToolSlots == null) || (this._ToolSlots.Count <= 0))
                {
                    int cnt = ToolSlotCount;
                    if (cnt <= 0)
                        return null;
                    this._ToolSlots = new List<MachineToolSlot>();
                    for (int i = 0; i < cnt; i++)
                    {
                        // Single-digit numbers get a leading zero so IDs sort and compare as two
                        // characters; from 10 on the plain number is used.
                        string id = (i + 1).ToString() ?? "";
                        if (id.Length == 1)
                            id = "0" + id;

                        MachineToolSlot mts = new MachineToolSlot();
                        mts.Id = id;

                        this._ToolSlots.Add(mts);
                    }
                    return this._ToolSlots;
                }
                else
                {
                    // check data
                    if (this._ToolSlotCount.HasValue && this._ToolSlotCount.Value > 0)
                    {
                        // An existing list must agree with an explicitly configured count; a
                        // mismatch shows the machine key and throws, so the error appears on every
                        // read until the data is fixed.
                        if (this._ToolSlots.Count != this._ToolSlotCount)
                        {
                            DentalConfig.ExoMessageBox.Show("MachineDescriptor has tool count and tool name mismatch: " + this.LongDescriptorName);
                            throw new Exception("MachineDescriptor-ConfigurationError");
                        }
                    }
                }
                return this._ToolSlots;
            }
            set
            {
                this._ToolSlots = value;
                this.NotifyPropertyChanged("ToolSlots");
                this.NotifyPropertyChanged("ToolSlotsXml");

                // update slot counter
                if (value != null && value.Count > 0)
                {
                    // A non-empty list clears the configured count so ToolSlotCount follows the
                    // list size from then on.
                    this._ToolSlotCount = null;
                    this.NotifyPropertyChanged("ToolSlotCount");
                }
            }
        }


        /// <summary>
        /// PrinterName for conprn.exe (refers to printer queue name)
        /// </summary>
        public string MachineConPrinterDeviceName
        {
            get
            {
                return this._MachineConPrinterDeviceName;
            }
            set
            {
                _MachineConPrinterDeviceName = value;
                this.NotifyPropertyChanged("MachineConPrinterDeviceName");
            }
        }

        /// <summary>
        /// Full Path to conprn.exe or conprn.exe (SYLOG PrintIf), x86 or x64 tool, welnodor\generic\bin is first search dir, or local directory if path is not rooted
        /// otherwise no compatible bit ness is searched
        /// </summary>
        public string MachineConPrintExecutable
        {
            get
            {
                // A relative name is searched in the configured directory, its "generic" and
                // "generic\bin" subfolders and the application startup folder; the first hit
                // replaces the field with the full path, so later reads skip the search.
                if (string.IsNullOrEmpty(this._MachineConPrintExecutable))
                    return null;
                if (!Path.IsPathRooted(this._MachineConPrintExecutable))
                {
                    List<string> search = new List<string>();
                    search.Add(DentalData.Config.ApplicationSettings.NestingCalvezaDirectory);
                    search.Add(DentalData.Config.ApplicationSettings.NestingCalvezaDirectory + @"\generic");
                    search.Add(DentalData.Config.ApplicationSettings.NestingCalvezaDirectory + @"\generic\bin");
                    search.Add(System.Windows.Forms.Application.StartupPath);
                    foreach (string path in search)
                    {
                        string fullpath = path + @"\" + this._MachineConPrintExecutable;
                        if (File.Exists(fullpath))
                        {
                            return this._MachineConPrintExecutable = fullpath;
                        }
                    }
                }
                // A name that cannot be found is set to null for good, so later reads return null
                // without searching again until the setter runs.
                if (!File.Exists(this._MachineConPrintExecutable))
                    this._MachineConPrintExecutable = null;
                return this._MachineConPrintExecutable;
            }
            set
            {
                // Environment placeholders are expanded when the value is assigned, not when it is
                // read.
                this._MachineConPrintExecutable = DentalData.Config.ApplicationSettings.ReplaceEnvironmentPlaceHoldersInPath(value, false, "Invalid MachineConPrintExecutable in Machine" + this.MachineName);
                NotifyPropertyChanged("MachineConPrintExecutable");
            }
        }
        /// <summary>
        /// Is supported/fully configured?
        /// </summary>
        [XmlIgnore]
        public bool MachineConPrintAvailable
        {
            get
            {
                // The result is cached; false is stored before probing, so every early exit and
                // any exception leave false cached. Available means a printer queue name is set,
                // the executable exists and the spooler opens the queue; the handle is closed at
                // once.
                if (_MachineConPrintAvailable.HasValue)
                    return _MachineConPrintAvailable.Value;
                this._MachineConPrintAvailable = false;
                try
                {
                    string devname = this.MachineConPrinterDeviceName;
                    if (string.IsNullOrEmpty(devname))
                        return false;
                    string app = this.MachineConPrintExecutable;
                    if (string.IsNullOrEmpty(app))
                        return false;
                    if (!File.Exists(app))
                        return false;
                    IntPtr pHandle = IntPtr.Zero;
                    IntPtr a = IntPtr.Zero;
                    if (OpenPrinter(devname, out pHandle, a) == 0 || pHandle == IntPtr.Zero)
                    {
                        return false;
                    }
                    ClosePrinter(pHandle);
                    this._MachineConPrintAvailable = true;
                    return this._MachineConPrintAvailable.Value;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            set
            {
                this._MachineConPrintAvailable = value;
            }
        }


        /// <summary>
        /// Association to Interop Settings for Cut-File-Computation. Defaults to MachineName
        /// </summary>
        public string MachineNameInterop
        {
            get
            {
                // Null or empty falls back to MachineName, which itself prefers the generic name,
                // e.g. only _MachineNameGeneric "G" set makes this return "G".
                if (this._MachineNameInterop != null && this._MachineNameInterop != "")
                {
                    return this._MachineNameInterop;
                }
                else
                {
                    return this.MachineName;
                }
            }
            set
            {
                this._MachineNameInterop = value;
                this.NotifyPropertyChanged("MachineNameInterop");
            }
        }

        /// <summary>
        /// toString: What to call the machine?
        /// </summary>
        public string MachineNameForDisplay
        {
            get
            {
                String mn = this.MachineNameTranslated;
                // Reading the display name triggers the license evaluation on first use, including
                // any forced angle changes.
                if (!this.IsMachineFeatureKeyLicenseEnabled)
                {
                    mn += "* [locked]";
                }
                return mn;
            }
        }

        /// <summary>
        /// Name of the translated Machine Name
        /// </summary>
        public string MachineNameTranslated
        {
            get
            {
                String mn = this.MachineName;
                // The translation key is "MachineName." plus the machine name; the name passed by
                // reference is the fallback when no translation exists.
                DentalConfig.ConfigBase.Translation.TryTranslate("MachineName." + mn, ref mn);
                return mn;
            }
        }

        /// <summary>
        /// Interop-Display-String with CAM Brand Name
        /// </summary>
        public string InteropDisplayString
        {
            get
            {
                string infoStr = "";
                // An interface without display text yields an empty string; otherwise the text is
                // wrapped with the translated "calculated by" prefix.
                if (this.NestingInteropInterface != null)
                {
                    infoStr = this.NestingInteropInterface.InteropDisplayString;
                    if (infoStr == null || infoStr == "")
                    {
                        return "";
                    }
                    infoStr = "( " + DentalConfig.ConfigBase.Translation["NestingMachineToolPathCalculationBy"] + " " + infoStr + ") ";
                }
                return infoStr;
            }
        }
        /// <summary>
        /// Machine Tip-Extension: CAM Logo
        /// </summary>
        public FrameworkElement DescriptorForToolTip
        {
            // Builds new WPF elements on every read, so it must be read on a thread that can
            // create WPF objects; returns null when there is neither text nor logo.
            get
            {
                //add camLogo to text
                string label = DescriptorForToolTipText;
                Image imageObj = null;

                if (this.NestingInteropInterface != null)
                {
                    BitmapSource bm = this.NestingInteropInterface.Logo;
                    if (bm != null)
                    {
                        imageObj = new Image();
                        imageObj.Source = bm;
                        imageObj.SnapsToDevicePixels = true;

                        // The logo is sized to its pixel dimensions.
                        imageObj.Height = bm.PixelHeight;
                        imageObj.Width = bm.PixelWidth;
                    }
                }
                if (string.IsNullOrWhiteSpace(label) && (imageObj == null))
                {
                    return null;
                }

                StackPanel sp = new StackPanel();
                sp.Orientation = Orientation.Horizontal;
                if (!string.IsNullOrWhiteSpace(label))
                {
                    Label l = new Label();
                    l.Content = label;
                    sp.Children.Add(l);
                }
                if (imageObj != null)
                {
                    sp.Children.Add(imageObj);
                }
                return sp;
            }
        }
        /// <summary>
        /// Machine Tip-Extension: Text
        /// </summary>
        public string DescriptorForToolTipText
        {
            // Assembles the tooltip line by line: axis type and angles (angles only beyond 3 axes)
            // unless details are hidden, water cooling, collet type, CAM provider name and license
            // state; trailing line breaks are trimmed and an all-blank text gives null.
            get
            {
                String label = "";

                if (!DentalData.Config.ApplicationSettings.NestingHideMachineDetailsInGUI)
                {
                    label = DentalConfig.ConfigBase.Translation["AxisType"] + " : " + this.AxisType.ToString();
                    if (this.AxisType > 3)
                    {
                        label += " " +
                        DentalConfig.ConfigBase.Translation["Angle"] + "-A:" + this.MachineAngleA.ToString() + " Angle-B:" + this.MachineAngleB.ToString() + " " +
                        DentalConfig.ConfigBase.Translation["StampOutAngle"] + "-A :" + this.MaxStampOutAngleA.ToString() + " " +
                        DentalConfig.ConfigBase.Translation["StampOutAngle"] + "-B :" + this.MaxStampOutAngleB.ToString();
                    }
                    if (this.MachineAnglesFromCAM.HasValue)
                    {
                        if (this.MachineAnglesFromCAM.HasValue)
                        {
                            if (this.MachineAnglesFromCAM.Value)
                            {
                                label += " " + DentalConfig.ConfigBase.Translation["Angle"] + "-" + DentalConfig.ConfigBase.Translation["NestingValueFromInterop"];
                            }
                        }
                    }
                    label += Environment.NewLine;
                    label += " " + this.ViewRotationAngle.ToString() + " " + DentalConfig.ConfigBase.Translation["NestingViewRotationAngle"];
                    if (this.ViewRotationAngleFromCAM.HasValue)
                    {
                        if (this.ViewRotationAngleFromCAM.HasValue)
                        {
                            if (this.ViewRotationAngleFromCAM.Value)
                            {
                                label += " " + DentalConfig.ConfigBase.Translation["NestingValueFromInterop"];
                            }
                        }
                    }
                    label += Environment.NewLine;
                }
                
                if (DentalData.Config.ApplicationSettings.NestingMachineWaterCoolingShowInMachineToolTip)
                {
                    // For optional cooling, the hint says whether the shown state came from the
                    // user or is only suggested; an unknown state is shown only when the
                    // corresponding setting asks for it.
                    if (this.HasWaterCoolingOptional.GetValueOrDefault(false))
                    {
                        //optional
                        if (this.HasWaterCooling.HasValue)
                        {
                            string msg = "";
                            if (this.UserSettings != null)
                            {
                                if (this.UserSettings.WaterCoolingEnabledByUser.HasValue)
                                {
                                    msg = DentalConfig.ConfigBase.Translation["Nesting.WaterCoolingUnitUserDefined"];
                                }
                                else
                                {
                                    msg = DentalConfig.ConfigBase.Translation["Nesting.WaterCoolingUnitOptionalHint"];
                                }
                            }
                            else
                            {
                                msg = DentalConfig.ConfigBase.Translation["Nesting.WaterCoolingUnitOptionalHint"];
                            }
                            if (this.HasWaterCooling.GetValueOrDefault(false))
                            {
                                label += " " + DentalConfig.ConfigBase.Translation["Nesting.WaterCoolingUnit"] + " " + msg + Environment.NewLine;
                            }
                            else
                            {
                                label += " " + DentalConfig.ConfigBase.Translation["Nesting.NoWaterCoolingUnit"] + " " + msg + Environment.NewLine;
                            }
                        } 
                        else
                        {
                            if (DentalData.Config.ApplicationSettings.NestingMachineWaterCoolingShowInMachineToolTipAlsoUnknown)
                            {
                                label += " " + DentalConfig.ConfigBase.Translation["Nesting.WaterCoolingUnitUnknownStatus"] + Environment.NewLine;
                            }
                        }
                    } 
                    else
                    {
                        //not optional:
                        if (this.HasWaterCooling.GetValueOrDefault(false))
                        {
                            label += " " + DentalConfig.ConfigBase.Translation["Nesting.WaterCoolingUnit"] + " " + DentalConfig.ConfigBase.Translation["Nesting.WaterCoolingUnitAndNotOptionalHint"]+ Environment.NewLine;
                        } 
                        else
                        {
                            if (DentalData.Config.ApplicationSettings.NestingMachineWaterCoolingShowInMachineToolTipAlsoNotOptionalButDisabled)
                            {
                                if (!this.HasWaterCooling.GetValueOrDefault(false))
                                {
                                    label += " " + DentalConfig.ConfigBase.Translation["Nesting.NoWaterCoolingUnit"] + Environment.NewLine;
                                }
                            }
                        }
                    }
                }

                if (this.ColletTypes?.Count > 0)
                {
                    // An out-of-range selected index is reported and replaced by the first collet,
                    // so the tooltip still shows a keyword.
                    var ind = this.ColletTypeSelectedIndex ?? 0;
                    if (ind < 0 || ind >= this.ColletTypes.Count)
                    {
                        DentalConfig.ErrorReporting.HandleException(new ArgumentOutOfRangeException("ColletTypeSelectedIndex=" + ind.ToString()));
                        ind = 0; // recovery
                    }
                    label += " " + DentalConfig.ConfigBase.Translation["Nesting.CNCControl.ColletType"] + ": " + this.ColletTypes[ind].Keyword + Environment.NewLine;
                }

                if (!DentalData.Config.ApplicationSettings.NestingHideCAMProviderName && (this.RunCNCSettings != null && !String.IsNullOrEmpty(this.RunCNCSettings.Name)))
                {
                    label += "  (" + this.RunCNCSettings.Name + ") ";
                    label += Environment.NewLine;
                }
                #region License Handling
                
                // Reading IsMachineFeatureKeyLicenseEnabled evaluates the license on first use;
                // the expiry date from the last probe is labelled as expired or as the upcoming
                // expiry depending on the result.
                if (!this.IsMachineFeatureKeyLicenseEnabled)
                {
                    label += " [locked] " + DentalConfig.ConfigBase.Translation["CalvezaMachineNotLicensed"];
                    if (this._IsMachineFeatureKeyLicenseEnabled_ExpiringDate != null)
                    {
                        label += " " + DentalConfig.ConfigBase.Translation["LicenseFeatureKeyExpiredMessage"] + " : " + this._IsMachineFeatureKeyLicenseEnabled_ExpiringDate.Value.ToShortDateString() + "";
                    }
                    label += Environment.NewLine;
                }
                else
                {
                    if (this._IsMachineFeatureKeyLicenseEnabled_ExpiringDate != null)
                    {
                        label += " " + DentalConfig.ConfigBase.Translation["LicenseFeatureKeyWillExpireOn"] + " : " + this._IsMachineFeatureKeyLicenseEnabled_ExpiringDate.Value.ToShortDateString() + "";
                        label += Environment.NewLine;
                    }
                }
                #endregion
                if (String.IsNullOrWhiteSpace(label))
                {
                    return null;
                }
                label = label.TrimEnd(new char[] { '\n', '\r' });
                return label;
            }
        }

        public bool UseForNestingInCADIsConfigurable
        {
            get
            {
                // True unless the field was explicitly set, in which case the explicit value is
                // returned.
                return this._UseForNestingInCAD ?? true;
            }
        }

        /// <summary>
        /// Use This Machine from Implant Nesting ShowCAD
        /// </summary>
        public bool? UseForNestingInCAD
        {
            get
            {
                // An explicit false vetoes; otherwise the user's choice wins, and without one the
                // explicit true or null is returned. The setter does not notify, so the value is
                // not recorded as defined.
                if (this._UseForNestingInCAD.HasValue)
                {
                    if (!this._UseForNestingInCAD.Value)
                        return new bool?(false);
                }
                if (UserSettings != null)
                {
                    if (UserSettings.UseForNestingInCAD.HasValue)
                        return new bool?(UserSettings.UseForNestingInCAD.Value);
                }
                return this._UseForNestingInCAD;
            }
            set
            {
                _UseForNestingInCAD = value;
            }
        }

        /// <summary>
        /// If milling multiple blocks of different type, after finishing one block type, 
        /// disconnect cam connection (true, default) or keep it open (false).
        /// </summary>
        public bool DisconnectAfterMillingMultiType
        {
            get
            {
                // An interface asking to keep the connection open wins over the machine setting;
                // otherwise the machine value applies, defaulting to true.
                if (this.NestingInteropInterface != null)
                {
                    if (this.NestingInteropInterface.DisconnectAfterMillingMultiType == false)
                        return false;
                }
                return (this._DisconnectAfterMillingMultiType ?? true);
            }
            set
            {
                this._DisconnectAfterMillingMultiType = value;
                NotifyPropertyChanged("DisconnectAfterMillingMultiType");
            }
        }

        /// <summary>
        /// Interop Machines may be unnamed, hidden, configurable with a subset of axis types. Self Determines if the interface is available
        /// returns null for no restriction
        /// </summary>
        public bool? CAMInterfaceAxisTypeNotAvailable
        {
            // Evaluated once per instance: the done flag is set before querying, so an exception
            // leaves null for the rest of the instance's life. True means a queried CAM machine
            // (with the same type ID, if one is set) reports this descriptor's axis count or a
            // negative count.
            get
            {
                if (_CAMInterfaceAxisTypeNotAvailableDone)
                {
                    return _CAMInterfaceAxisTypeNotAvailableResult;
                }
                _CAMInterfaceAxisTypeNotAvailableDone = true;
                //poll:
                if (this.CAMInterfaceAxisTypeRequired)
                {
                    const string RegKeyRoot = @"Software\DentalCAD\CAMMachinePropertyCache\AxisTypeAvailable";
                    // Key built from machine and interop names with spaces and percent signs
                    // replaced, e.g. "M 1" and "m1" give "M_1_m1".
                    string machineProviderKey = (this.MachineName + "_" + this.MachineNameInterop).Replace(' ', '_').Replace('%', '_');

                    try
                    {
                        var q = this.QueryMachines();
                        if (q != null && q.Count > 0)
                        {
                            bool e = false;
                            foreach (var o in q)
                            {
                                if (MachineTypeId.HasValue)
                                {
                                    if (!o.MachineTypeId.HasValue)
                                        continue;
                                    if (!(o.MachineTypeId.Value == MachineTypeId.Value))
                                        continue;
                                }

                                int axis = o.AxisCount;
                                if (axis < 0)
                                    e = true;

                                // E.g. AxisType 5 against queried counts 3 and 5 gives true;
                                // counts 3 and 4 give false.
                                if (axis ==this.AxisType)
                                    e = true;

                                if (e)
                                {
                                    break;
                                }
                            }
                            _CAMInterfaceAxisTypeNotAvailableResult = e;
                            // A definite answer is written to the registry so a later start can
                            // reuse it when the CAM software returns no machines.
                            if (DentalData.Config.ApplicationSettings.NestingCAMInterfaceAxisTypeRequiredQueryCache)
                            {
                                RegistryEditorBase reg = new RegistryEditorBase(RegKeyRoot);
                                reg.SetBoolean(machineProviderKey, e);
                            }
                            return e;
                        }
                        else
                        {
                            // No machines returned: the force setting answers false, otherwise a
                            // cached registry answer is used, and without one the result stays
                            // null (unknown).
                            if (DentalData.Config.ApplicationSettings.NestingCAMInterfaceAxisTypeRequiredQueryForce)
                            {
                                //Additional settings to force this for one machine:
                                _CAMInterfaceAxisTypeNotAvailableResult = false;
                                return _CAMInterfaceAxisTypeNotAvailableResult.Value;
                            }
                            if (DentalData.Config.ApplicationSettings.NestingCAMInterfaceAxisTypeRequiredQueryCache)
                            {
                                RegistryEditorBase reg = new RegistryEditorBase(RegKeyRoot);
                                bool? qc = reg.GetBoolean(machineProviderKey);
                                if (qc.HasValue)
                                {
                                    _CAMInterfaceAxisTypeNotAvailableResult = (bool)qc;
                                    return _CAMInterfaceAxisTypeNotAvailableResult.Value;
                                }
                            }
                            _CAMInterfaceAxisTypeNotAvailableResult = null;
                            return _CAMInterfaceAxisTypeNotAvailableResult;
                        }
                    }
                    catch (Exception ex)
                    {
                        DentalConfig.ErrorReporting.HandleException(new Exception("CAMInterfaceAxisTypeRequired QueryMachines exception", ex), false);
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
        }
        public bool CAMInterfaceAxisTypeRequired
        {
            get
            {
                // Explicit value, else the application default.
                return this._CAMInterfaceAxisTypeRequired ?? DentalData.Config.ApplicationSettings.NestingCAMInterfaceAxisTypeRequired;
            }
            set
            {
                _CAMInterfaceAxisTypeRequired = value;
                NotifyPropertyChanged("CAMInterfaceAxisTypeRequired");
            }
        }

        /// <summary>
        /// Machine Interface must provide Machine ID (if desired)
        /// </summary>
        public int? MachineTypeId
        {
            get
            {
                return _MachineTypeId;
            }
            set
            {
                _MachineTypeId = value;
                NotifyPropertyChanged("MachineTypeId");
            }
        }

        /// <summary>
        /// Machine Interface must provide Machine ArticleNumber (if desired)
        /// </summary>
        public string MachineArticleNumber
        {
            get
            {
                return _MachineArticleNumber;
            }
            set
            {
                _MachineArticleNumber = value;
                NotifyPropertyChanged("MachineArticleNumber");
            }
        }

        /// <summary>
        /// Machine Interface must provide Machine OEM-ID (if desired)
        /// </summary>
        public string OEMID
        {
            get
            {
                return _OEMID;
            }
            set
            {
                _OEMID = value;
                NotifyPropertyChanged("OEMID");
            }
        }

        /// <summary>
        /// Machine Interfaces matching machine MachineTypeId return true if not-found.
        /// </summary>
        public bool? CAMInterfaceMachineTypeIdNotAvailable
        {
            // Null without a machine type ID. Otherwise evaluated once, like the axis query: true
            // when any queried CAM machine reports the same type ID, with the same fallbacks for
            // an empty result; it reuses the axis-type cache and force settings.
            get
            {
                if (null == MachineTypeId)
                    return null;
                    
                if (_CAMInterfaceMachineTypeIdNotAvailableDone)
                {
                    return _CAMInterfaceMachineTypeIdNotAvailableResult;
                }
                _CAMInterfaceMachineTypeIdNotAvailableDone = true;
                //poll:
                if (this.CAMInterfaceMachineTypeIdRequired)
                {
                    const string RegKeyRoot = @"Software\DentalCAD\CAMMachinePropertyCache\MachineTypeId";
                    string machineProviderKey = (this.MachineName + "_" + this.MachineNameInterop).Replace(' ', '_').Replace('%', '_');

                    try
                    {
                        var q = this.QueryMachines();
                        if (q != null && q.Count > 0)
                        {
                            bool e = false;
                            foreach (var o in q)
                            {
                                if (o.MachineTypeId.HasValue)
                                {
                                    if (this.MachineTypeId.Value == (o.MachineTypeId.Value))
                                    {
                                        e = true;
                                        break;
                                    }
                                }
                            }
                            _CAMInterfaceMachineTypeIdNotAvailableResult = e;
                            if (DentalData.Config.ApplicationSettings.NestingCAMInterfaceAxisTypeRequiredQueryCache)
                            {
                                RegistryEditorBase reg = new RegistryEditorBase(RegKeyRoot);
                                reg.SetBoolean(machineProviderKey, e);
                            }
                            return e;
                        }
                        else
                        {
                            if (DentalData.Config.ApplicationSettings.NestingCAMInterfaceAxisTypeRequiredQueryForce)
                            {
                                //Additional settings to force this for one machine:
                                _CAMInterfaceMachineTypeIdNotAvailableResult = false;
                                return _CAMInterfaceMachineTypeIdNotAvailableResult.Value;
                            }
                            if (DentalData.Config.ApplicationSettings.NestingCAMInterfaceAxisTypeRequiredQueryCache)
                            {
                                RegistryEditorBase reg = new RegistryEditorBase(RegKeyRoot);
                                bool? qc = reg.GetBoolean(machineProviderKey);
                                if (qc.HasValue)
                                {
                                    _CAMInterfaceMachineTypeIdNotAvailableResult = (bool)qc;
                                    return _CAMInterfaceMachineTypeIdNotAvailableResult.Value;
                                }
                            }
                            _CAMInterfaceMachineTypeIdNotAvailableResult = null;
                            return _CAMInterfaceMachineTypeIdNotAvailableResult;
                        }
                    }
                    catch (Exception ex)
                    {
                        DentalConfig.ErrorReporting.HandleException(new Exception("CAMInterfaceMachineTypeIdRequired QueryMachines exception", ex), false);
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
        }

        public bool CAMInterfaceMachineTypeIdRequired
        {
            get
            {
                return this._CAMInterfaceMachineTypeIdRequired ?? DentalData.Config.ApplicationSettings.NestingCAMInterfaceMachineTypeIdRequired;
            }
            set
            {
                _CAMInterfaceMachineTypeIdRequired = value;
                NotifyPropertyChanged("CAMInterfaceMachineTypeIdRequired");
            }
        }

        /// <summary>
        /// The CAM Machine "Interface" which provides additional machine data for this machine
        /// </summary>
        public CAMMachineInterface CAMMachineInterface
        {
            get
            {
                return _CAMMachineInterface;
            }
        }

        /// <summary>
        /// Loads the plugin if needed and returns null without one. With a single shared instance,
        /// the query runs while that instance is locked, so descriptors sharing it do not query in
        /// parallel, and the result may come from the static cache.
        /// </summary>
        public List<CAMMachine> QueryMachines()
        {
            this.UpdateCAMMachineInterface(false);
            var camMachineInterface = this._CAMMachineInterface;
            if (null == camMachineInterface)
                return null;
            bool singleInstanceRequested = this.MachineInterfaceSingleInstance;
            try
            {
                if (singleInstanceRequested)
                {
                    Monitor.Enter(camMachineInterface);

                    #region Try QueryMachine Cache
                    KeyValuePair<DateTime, List<CAMMachine>>? queryMachineCacheEntry;
                    // A negative timeout disables the cache. Timeout 0 keeps entries forever;
                    // otherwise an entry is fresh while younger than the timeout. A failure entry
                    // (null list) is returned only while younger than the error limit; e.g.
                    // timeout 60, error limit 10 and a failure 15 seconds old query again, while a
                    // success 15 seconds old is reused.
                    if (DentalData.Config.ApplicationSettings.CAMMachineInterfaceSingleInstanceQueryMachineCacheTimeout >= 0
                        && MachineDescriptor.m_CAMMachineInterfaceQueryMachineCache.TryGetValue(this.MachineInterfaceName, out queryMachineCacheEntry)
                        && queryMachineCacheEntry.HasValue)
                    {
                        double timedelta = (DateTime.Now - queryMachineCacheEntry.Value.Key).TotalSeconds;

                        if ((DentalData.Config.ApplicationSettings.CAMMachineInterfaceSingleInstanceQueryMachineCacheTimeout == 0) || (timedelta < DentalData.Config.ApplicationSettings.CAMMachineInterfaceSingleInstanceQueryMachineCacheTimeout))
                        {
                            // value is fresh
                            if ((queryMachineCacheEntry.Value.Value != null) ||
                                (timedelta < DentalData.Config.ApplicationSettings.CAMMachineInterfaceSingleInstanceQueryMachineCacheTimeoutOnErrorsMax))
                                // Return Cached Value
                                return queryMachineCacheEntry.Value.Value;
                        }
                    }
                    #endregion
                }

                var result = camMachineInterface.QueryMachines();

                if (singleInstanceRequested && DentalData.Config.ApplicationSettings.CAMMachineInterfaceSingleInstanceQueryMachineCacheTimeout >= 0)
                {
                    // Successful and empty results are cached with the current time, keyed by
                    // interface name.
                    MachineDescriptor.m_CAMMachineInterfaceQueryMachineCache[this.MachineInterfaceName] = new KeyValuePair<DateTime, List<CAMMachine>>(DateTime.Now, result);
                }

                return result;
            }
            catch (Exception ex)
            {
                if (singleInstanceRequested && DentalData.Config.ApplicationSettings.CAMMachineInterfaceSingleInstanceQueryMachineCacheTimeout >= 0)
                {
                    // A failure is cached as a null list so the short error limit applies before
                    // the next attempt; the failure is reported and null returned.
                    MachineDescriptor.m_CAMMachineInterfaceQueryMachineCache[this.MachineInterfaceName] = new KeyValuePair<DateTime, List<CAMMachine>>?(new KeyValuePair<DateTime, List<CAMMachine>>(DateTime.Now, null));
                }
                DentalConfig.ErrorReporting.HandleException(new DentalNestingConfigurationException("CAMMachineInterface.QueryMachines failed",ex), true);
                return null;
            }
            finally
            {
                // Releases the lock taken on the shared instance in every outcome, including the
                // cached-result returns.
                if (singleInstanceRequested)
                    Monitor.Exit(camMachineInterface);
            }
        }
  
        /// <summary>
        /// Deserialize CAM Machine Interface Driver Plugin
        /// </summary>
        /// <param name="allowThrowError"></param>
        /// <returns></returns>
        public bool UpdateCAMMachineInterface(bool allowThrowError = false)
        {
            // An empty interface name yields false. With the reuse setting, a repeated call for
            // the same name answers from the previous attempt, and the name is recorded before
            // loading so a failed load is not retried for that name.
            string MCI = this.MachineInterfaceName;
            if (MCI != null && MCI != "")
            {

                // The static plugin table is used only when the machine asks for a single instance
                // and the reuse setting is on.
                bool singleInstanceRequested = this.MachineInterfaceSingleInstance && DentalData.Config.ApplicationSettings.CAMMachineInterfaceReuseExistingInstance;
                if (DentalData.Config.ApplicationSettings.CAMMachineInterfaceReuseExistingInstance)
                {
                    if (_CAMMachineInterface_MachineInterfaceName == MCI)
                        return _CAMMachineInterface != null;
                    _CAMMachineInterface_MachineInterfaceName = MCI;
                }
                try
                {
                    CAMMachineInterface globalPlugin = null;

                    if (singleInstanceRequested)
                    {
                        // Monitor.Enter and Exit are paired by hand: the lock is released when a
                        // table entry is found, after publishing a new plugin, or in the catch
                        // block. Any new return between them must release it too.
                        Monitor.Enter(m_CAMMachineInterfaceSingleInstances);

                        // An existing entry is reused even when it is null, so a failed load is
                        // not repeated by other descriptors using the same name.
                        if (m_CAMMachineInterfaceSingleInstances.TryGetValue(MCI, out globalPlugin))
                        {
                            Monitor.Exit(m_CAMMachineInterfaceSingleInstances);

                            _CAMMachineInterface = globalPlugin;
                            return _CAMMachineInterface != null;
                        }
                    }

                    // Only a descriptor loaded from a file with an explicitly set interface name
                    // searches for a plugin file named "CAMMachine" + name + "*.dll", e.g.
                    // "CAMMachineFoo*.dll", first in the descriptor's folder and then in its
                    // parent; the first file found is loaded.
                    if (!string.IsNullOrWhiteSpace(this.MachineDescriptorFileName) && !string.IsNullOrWhiteSpace(_MachineInterfaceName) && DidNotifyPropertyChangedEventEverOccurForThisProperty("MachineInterfaceName"))
                    {
                        //search in extension plugins directory too, so that _MachineInterfaceName is respected
                        string mci = MCI;
                        string nameMask = @"CAMMachine" + mci + "*.dll";
                        string subPath = Path.GetDirectoryName(MachineDescriptorFileName);
                        IList<CAMPluginInfo> plugins = CAMMachinePluginServices.GetAvailableCAMMachinePlugins(subPath, nameMask, true, allowThrowError);
                        if (plugins == null || plugins.Count == 0)
                        {
                            subPath = Path.GetDirectoryName(subPath);
                            plugins = CAMMachinePluginServices.GetAvailableCAMMachinePlugins(subPath, nameMask, true, allowThrowError);
                        }
                        if (plugins != null && plugins.Count > 0)
                        {
                            globalPlugin = CAMMachinePluginServices.GetCAMMachinePluginByAssemblyPath(plugins[0].FileName);
                        }
                    }
                    if (null == globalPlugin)
                    {
                        // Otherwise, or when no file was found, the plugin is looked up by name
                        // alone.
                        globalPlugin = CAMMachinePluginServices.GetCAMMachinePlugin(MCI);
                    }
                    // A failed lookup leaves any previously loaded plugin on this descriptor in
                    // place, and the return value reports whether one is present.
                    if (null != globalPlugin)
                    {
                        _CAMMachineInterface = globalPlugin;
                        _CAMMachineInterface_MachineInterfaceName = MCI;
                    }

                    if (singleInstanceRequested)
                    {
                        // A newly loaded plugin invalidates the cached query result for this name,
                        // so the next QueryMachines asks the new instance.
                        if (DentalData.Config.ApplicationSettings.CAMMachineInterfaceSingleInstanceQueryMachineCacheTimeout >= 0)
                            MachineDescriptor.m_CAMMachineInterfaceQueryMachineCache[MCI] = null; 
                        MachineDescriptor.m_CAMMachineInterfaceSingleInstances[MCI] = globalPlugin;
                        Monitor.Exit(m_CAMMachineInterfaceSingleInstances);
                    }
                    return _CAMMachineInterface != null;
                }
                catch (Exception ex)
                {
                    // On failure the name is stored with a null plugin and the lock released; the
                    // error is then rethrown wrapped or only reported, depending on
                    // allowThrowError.
                    if (singleInstanceRequested)
                    {
                        MachineDescriptor.m_CAMMachineInterfaceSingleInstances[MCI] = null;
                        Monitor.Exit(m_CAMMachineInterfaceSingleInstances);
                    }
                    if (allowThrowError)
                    {
                        throw new Exception("Nesting Query CAMMachineInterface error for : " + this.MachineName + " Interface:" + MCI, ex);
                    }
                    else
                    {
                        DentalConfig.ErrorReporting.HandleException(new Exception("Nesting Query CAMMachineInterface error for : " + this.MachineName + " Interface:" + MCI, ex), false);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Specifies if user must handle cooling manually
        /// </summary>
        public bool? LastWaterCoolingQueryResult
        {
            // Per-instance answer from the last water-cooling query or user prompt; null means not
            // yet known.
            get
            {
                return this._LastWaterCoolingQueryResult;
            }
            set
            {
                this._LastWaterCoolingQueryResult = value;
                NotifyPropertyChanged("LastWaterCoolingQueryResult");
            }
        }

        /// <summary>
        /// Specifies if user must handle cooling manually
        /// optionally queries entrys in user or system prefs.
        /// </summary>
        /// <param name="askUserOnFail"></param>
        /// <returns></returns>
        public bool? QueryCAMMachineInterfaceWaterCooling(bool askUserOnFail, out string queryInfo)
        {
            // Decides water cooling in this order: disabled query gives null, the user's stored
            // choice, the last answer, a non-optional unit gives the last answer, the registry
            // cache, then the CAM machine query, with optional prompts. queryInfo receives a list
            // of the queried machines or "NoMachinesFound".
            queryInfo = null;
            if (this.HasWaterCoolingQueryCAMInterface.HasValue)
            {
                if (!this.HasWaterCoolingQueryCAMInterface.Value)
                {
                    return null; // nothing to do
                }
            }
            // user settings
            if (DentalData.Config.ApplicationSettings.NestingMachineWaterCoolingQueryUserSettings)
            {
                var userSettings = this.UserSettings;
                if (userSettings != null && userSettings.WaterCoolingEnabledByUser.HasValue)
                {
                    return userSettings.WaterCoolingEnabledByUser;
                }
            }
            if (this.LastWaterCoolingQueryResult.HasValue)
            {
                return this.LastWaterCoolingQueryResult;
            }
            // passive:

            MachineDescriptor mdesc = this;
            // Only optional units are queried; a machine explicitly marked non-optional returns
            // the last answer, which is null at this point because a known answer already returned
            // above.
            if (null == mdesc || !(mdesc._HasWaterCoolingOptional ?? true))
            {
                //only process machines which optionally have water cooling. E.g. hide OS messages for chairside machines.
                return this.LastWaterCoolingQueryResult;
            }

            const string RegKeyRoot = @"Software\DentalCAD\CAMMachinePropertyCache\WaterCooling";
            // Registry key built from machine and interop names with spaces and percent signs
            // replaced, the same scheme as the CAM availability caches.
            string machineProviderKey = (this.MachineName + "_" + this.MachineNameInterop).Replace(' ', '_').Replace('%', '_');

            // result = true if and only if the CAM Machine (at least one of those connected) report water cooling - and result is reproducible after an app start
            bool? queryResult = null;
            
            //query result from last query (only machines supporting water cooling are processed)
            if (!this.LastWaterCoolingQueryResult.HasValue)
            {
                //registry cache
                if (DentalData.Config.ApplicationSettings.NestingMachineWaterCoolingQueryCache)
                {
                    try
                    {
                        RegistryEditorBase reg = new RegistryEditorBase(RegKeyRoot);
                        bool? qc = reg.GetBoolean(machineProviderKey);
                        if (qc.HasValue)
                        {
                            // A cached registry answer suppresses user prompts, so if the CAM
                            // query below fails, the cached value is returned silently.
                            queryResult = qc;
                            askUserOnFail = false;
                        }
                    }
                    catch (Exception)
                    {
                        if (System.Diagnostics.Debugger.IsAttached)
                        {
                            throw;
                        }
                    }
                }
            }
            else
            {
                queryResult = this.LastWaterCoolingQueryResult;
            }

            // With CAM queries allowed, a plugin that cannot be loaded ends the query with the
            // cached value or null.
            if (!DentalData.Config.ApplicationSettings.NestingMachineWaterCoolingDisableCAMInterfaces && (this.HasWaterCoolingQueryCAMInterface.GetValueOrDefault(true)))
            {
                //continue even if query result was not false/null, due to to ambigous results or non-existend registry entry
                if (!this.UpdateCAMMachineInterface(false))
                {
                    return queryResult; //ok, query not possible.
                }
            }
            else
            {
                // With CAM queries disabled, a non-optional unit answers from its configuration;
                // an optional one asks the user with Yes/No when user settings are active, stores
                // the answer in both LastWaterCoolingQueryResult and the user settings, and
                // returns it.
                if (!this.HasWaterCoolingOptional.GetValueOrDefault(false))
                {
                    // probably set in nesting configuration, but not by user
                    return this.HasWaterCooling;
                }
                else
                {
                    if (DentalData.Config.ApplicationSettings.NestingMachineWaterCoolingQueryUserSettings)
                    {
                        // ask user with yes/no question and store result
                        int result = DentalConfig.MultiMessageBox.Show("Nesting.WaterCoolingFlagQuestion", new string[] { "Yes", "No" });

                        if (result == 0)
                        {
                            this.LastWaterCoolingQueryResult = true;
                        }
                        else if (result == 1)
                        {
                            this.LastWaterCoolingQueryResult = false;
                        }
                        else
                        {
                            return null; // abort (Cancel-Option not available)
                        }
                        if (this.UserSettings != null)
                        {
                            //set user setting flag accordingly 
                            this.UserSettings.WaterCoolingEnabledByUser = this.LastWaterCoolingQueryResult;
                        }
                        return this.LastWaterCoolingQueryResult;
                    }
                }
            }

            if (this.LastWaterCoolingQueryResult.HasValue)
            {
                //query result from last query (only machines supporting water cooling are processed)
                askUserOnFail = false;
                queryResult = this.LastWaterCoolingQueryResult;
            }

            bool okcache=false;
            bool loopTest = true;
            // The loop repeats only when the user chose to start the CAM software and query again.
            while (loopTest)
            {
                loopTest = false;
                List<CAMMachine> queryMachines = null;
                using (HourGlassHolder hgh = new HourGlassHolder())
                {
                    queryMachines = this.QueryMachines();
                }
                // Cleared before evaluating, so only this query's machines decide the answer.
                LastWaterCoolingQueryResult = null;

                // ambiguous?
                bool ambigResults = false;
                bool onlineMachineFound = false;

                if (queryMachines != null && queryMachines.Count > 0)
                {
                    queryInfo = "Machines: " + Environment.NewLine;
                    foreach (var m in queryMachines)
                    {
                        // Machines with a different axis count or, when a type ID is set, a
                        // different or missing type ID are skipped; the first remaining machine
                        // sets the answer and any later disagreement makes it ambiguous.
                        if (this.AxisType > 0)
                        {
                            //filter axis type
                            if (m.AxisCount != this.AxisType)
                            {
                                continue;
                            }
                        }

                        if (MachineTypeId.HasValue)
                        {
                            if (!m.MachineTypeId.HasValue)
                            {
                                continue;
                            }
                            if (!(m.MachineTypeId.Value == MachineTypeId.Value))
                            {
                                continue;
                            }
                        }

                        bool waterCooling = m.CoolingType == CoolingType.StandardCooling_WaterCooling;
                        string machineQueryDetails = m.Name + " ( Online=" + m.IsOnline.ToString() + " WaterCooling=" + (waterCooling ? "yes" : "no") + " ) ";
                        onlineMachineFound |= m.IsOnline;

                        queryInfo += machineQueryDetails + Environment.NewLine;

                        if (this.LastWaterCoolingQueryResult.HasValue)
                        {
                            //check if consistent
                            if (!(waterCooling == this.LastWaterCoolingQueryResult))
                            {
                                ambigResults = true;
                            }
                        } else
                        {
                            this.LastWaterCoolingQueryResult = waterCooling;
                        }
                    }
                    if (ambigResults)
                    {
                        this.LastWaterCoolingQueryResult = null;
                    }

                    //no results or no water cooling by interface?
                    okcache = (this.LastWaterCoolingQueryResult.HasValue && !ambigResults);
                }
                else
                {
                    queryInfo = "NoMachinesFound";
                }
                if (!this.LastWaterCoolingQueryResult.HasValue)
                {
                    //result inexistend or not seen compatible

                    if (askUserOnFail && DentalData.Config.ApplicationSettings.NestingCAMSoftwareExecutableRunOnStartAllowedAtCurrentProcessStage)
                    {
                        int res = 0;
                        //result inexistend or not seen compatible due to a bug in CAM software or user must modify manually
                        if (DentalData.Config.ApplicationSettings.NestingMachineWaterCoolingDisableCAMInterfaces)
                        {   
                            res = 1 + DentalConfig.MultiMessageBox.Show("Nesting.WaterCoolingFlagQuestion", new string[] {"Yes", "No" }); //no retry
                        }
                        else
                        {
                            if (this.HasWaterCoolingQueryCAMInterface.GetValueOrDefault(true))
                            {
                                //only proceed if interface exists
                                if (this.CAMMachineInterface != null)
                                {
                                    if (ambigResults)
                                    {
                                        res = 1 + DentalConfig.MultiMessageBox.Show("Nesting.WaterCoolingFlagQuestionAmbiguous", new string[] { "Nesting.WaterCoolingFlagQuestionAmbiguous.Yes", "Nesting.WaterCoolingFlagQuestionAmbiguous.No" });
                                    }
                                    else
                                    {
                                        //answer 0 means: query the machine software again
                                        if (!DentalData.Config.ApplicationSettings.NestingMachineWaterCoolingQueryForce)
                                        {
                                            res = DentalConfig.MultiMessageBox.Show("Nesting.WaterCoolingFlagQuestion", new string[] { "Nesting.WaterCoolingFlagQuestion.QueryMachineSoftware", "Yes", "No" });
                                        }
                                        else
                                        {
                                            // In force mode only querying again or cancelling is
                                            // offered; cancelling throws UserBreakException
                                            // because nesting cannot continue without an answer.
                                            res = DentalConfig.MultiMessageBox.Show("Nesting.WaterCoolingFlagQuestion", new string[] { "Nesting.WaterCoolingFlagQuestion.QueryMachineSoftware","Cancel"});
                                            if (res == 1)
                                            {
                                                //user aborted this operation
                                                throw new UserBreakException(); //nesting can only continue with valid data
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    //no camMachineInterface defined
                                    res = 1+ DentalConfig.MultiMessageBox.Show("Nesting.WaterCoolingFlagQuestion", new string[] { "Yes", "No" });
                                }
                            }
                            else
                            {
                                //requery disabled by machine settings
                                res = 1 + DentalConfig.MultiMessageBox.Show("Nesting.WaterCoolingFlagQuestion", new string[] {"Yes", "No" }); //no retry
                            }
                        }
                        if (res==0)
                        {
                            using (var hgh = new HourGlassHolder())
                            {
                                // Starts the production software if it is not running, then the
                                // loop queries the machines again.
                                RunCNCProcess.RunProductionSoftwareWithoutArgumentsWhenItsNotRunning(this);
                            }

                            if (askUserOnFail)
                            {
                                loopTest = true;
                            }
                            else
                            {
                                return queryResult;
                            }
                        }
                        else if (res==1)
                        {
                            this.LastWaterCoolingQueryResult = true;
                        } 
                        else if (res==2)
                        {
                            this.LastWaterCoolingQueryResult = false;
                        } 
                        else
                        {
                            // Any other dialog result leaves the loop without an answer, so the
                            // cached value or null is returned.
                            break; // no question by user -> return queryResult
                        }
                    }
                    else
                    {
                        return queryResult;
                    }
                }
            }
            //user answered the query successfully, store it:
            if (!this.LastWaterCoolingQueryResult.HasValue)
            {
                return queryResult; //query result from caminterface or false if the user disabled cooling as advised 
            }

            queryResult = this.LastWaterCoolingQueryResult;
        
            // Persisted only for a consistent CAM answer, so the next start can answer without
            // querying; registry errors are ignored unless a debugger is attached.
            if (DentalData.Config.ApplicationSettings.NestingMachineWaterCoolingQueryCache && okcache)
            {
                try
                {
                    RegistryEditorBase reg = new RegistryEditorBase(RegKeyRoot);
                    reg.SetBoolean(machineProviderKey, this.LastWaterCoolingQueryResult.Value);
                }
                catch (Exception)
                {
                    if (System.Diagnostics.Debugger.IsAttached)
                    {
                        throw;
                    }
                }
            }

            if (!this.LastWaterCoolingQueryResult.HasValue)
            {
                return queryResult;
            }

            return this.LastWaterCoolingQueryResult;
        }

        /// <summary>
        /// Machine Icon
        /// </summary>
        public ImageSource IconMachineInteropProvider
        {
            get
            {
                try
                {
                    // Only when interop icons are enabled and the interface is available; any
                    // error gives null.
                    if (DentalData.Config.ApplicationSettings.NestingShowInteropIcons && this.NestingInteropInterface != null && this.NestingInteropInterface.IsAvailable)
                    {
                        return this.NestingInteropInterface.IconMachine;
                    }
                }
                catch (Exception)
                {
                    //ignore.
                }
                return null;
            }
        }
        /// <summary>
        /// Machine Icon
        /// </summary>
        public ImageSource Icon
        {
            get
            {
                try
                {
                    // Loads the file resolved by IconFileName; load errors are reported without
                    // interrupting and give null.
                    string icofname = this.IconFileName;
                    if (string.IsNullOrEmpty(icofname))
                        return null;
                    if (!File.Exists(icofname))
                        return null;
                    return IconProvider.LoadIconByFileName(icofname);
                }
                catch (Exception ex)
                {
                    ErrorReporting.HandleException(ex, false);
                }
                return null;
            }
        }
        /// <summary>
        /// Machine Icon File Name (may specify machined name instead of exact file name, may also be a png)
        /// </summary>
        public string IconFileName
        {
            // Resolves an explicit name or, when none is set, the generic (else interop) name:
            // first as given, then next to the application, next to the descriptor file, in the
            // application icons folder and in the machine search folders with .jpg, .png and .xaml
            // variants. Returns the first existing path, else null.
            get
            {
                string fileName = this._IconFileName;
                bool isDefName = false;
                if (string.IsNullOrEmpty(fileName))
                {
                    isDefName = true;
                    fileName = this.MachineNameGeneric;
                    if (string.IsNullOrEmpty(fileName))
                        fileName = this.MachineNameInterop;
                }
                if (string.IsNullOrEmpty(fileName))
                    return null;
                
                // Checked relative to the current working directory before any search folder.
                if (File.Exists(fileName))
                    return fileName;
                
                if (!Path.IsPathRooted(fileName))
                {
                    //try app directory:
                    {
                        string filePath = DentalData.Config.ApplicationSettings.AppDir + @"\" + fileName;
                        if (File.Exists(filePath))
                            return filePath;
                    }

                    // also consult with machine pref file

                    if (!string.IsNullOrEmpty(this.MachineDescriptorFileName))
                    {
                        try
                        {
                            string machineConfigurationSubPath = Path.GetDirectoryName(Path.GetFullPath(this.MachineDescriptorFileName));
                            if (Directory.Exists(machineConfigurationSubPath))
                            {
                                // For a name taken from the machine name, "<name>-icon.png" is
                                // tried first and ".png" is then appended to fileName, so every
                                // later search in this getter uses the name with that suffix.
                                if (isDefName)
                                {
                                    // a generic icon name not specified in machine.xml
                                    string filePath = machineConfigurationSubPath + @"\" + fileName + "-icon.png";
                                    if (File.Exists(filePath))
                                        return filePath;
                                    fileName += ".png";
                                }
                                {
                                    string filePath = machineConfigurationSubPath + @"\" + fileName;
                                    if (File.Exists(filePath))
                                        return filePath;
                                }
                                {
                                    //also try icons folder:
                                    string filePath = DentalData.Config.ApplicationSettings.AppDir + @"\icons\"+ fileName;
                                    if (File.Exists(filePath))
                                        return filePath;
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }

                    }

                    //search in installation directories
                    var x = ResolveLocalFileForMachine(fileName);
                    if (!string.IsNullOrEmpty(x))
                        return x;
                    x = ResolveLocalFileForMachine(fileName + ".jpg");
                    if (!string.IsNullOrEmpty(x))
                        return x;
                    x = ResolveLocalFileForMachine(fileName + ".png");
                    if (!string.IsNullOrEmpty(x))
                        return x;
                    x = ResolveLocalFileForMachine(fileName + ".xaml");
                    if (!string.IsNullOrEmpty(x))
                        return x;

                    {
                        //try icons folder:
                        string filePath = DentalData.Config.ApplicationSettings.AppDir + @"\icons\" + fileName;
                        if (File.Exists(filePath))
                            return filePath;
                    }
                }

                // Handle rooted filenames last:
                if (File.Exists(fileName))
                    return fileName;

                return null;
            }
            set
            {
                // Both Icon and IconFileName are notified because the icon is derived from the
                // file name.
                this._IconFileName = value;
                NotifyPropertyChanged("IconFileName");
                NotifyPropertyChanged("Icon");
            }
        }

        /// <summary>
        /// Searches a file next to the machine descriptor, the configuration file and the installation directories
        /// </summary>
        /// <param name="fname"></param>
        /// <returns></returns>
        private string ResolveLocalFileForMachine(string fname)
        {
            // Returns the first existing file among: the descriptor's folder, the configuration
            // file's folder, the folder containing the configured CAM directory, the nesting
            // library folder, and the folders containing the application and startup directories.
            // A blank name gives null.
            if (string.IsNullOrWhiteSpace(fname))
                return null;

            // Takes the folder as a delegate so that path errors while computing it are swallowed
            // and treated as "not found" instead of aborting the search.
            string LookIn(Func<string> directoryProvider)
            {
                try
                {
                    string dir = directoryProvider();
                    if (Directory.Exists(dir))
                    {
                        string candidate = Path.Combine(dir, fname);
                        if (File.Exists(candidate))
                            return candidate;
                    }
                }
                catch
                {
                }
                return null;
            }

            try
            {
                string result = null;
                if (!string.IsNullOrEmpty(this.MachineDescriptorFileName))
                {
                    result = LookIn(() => Path.GetDirectoryName(Path.GetFullPath(this.MachineDescriptorFileName)));
                    if (result != null)
                        return result;
                }
                if (!string.IsNullOrEmpty(this.ConfigurationFile))
                {
                    result = LookIn(() => Path.GetDirectoryName(Path.GetFullPath(this.ConfigurationFile)));
                    if (result != null)
                        return result;
                }
                string camDirectory = DentalData.Config.ApplicationSettings.NestingCalvezaDirectory;
                if (!string.IsNullOrEmpty(camDirectory))
                {
                    // Path.GetDirectoryName returns the containing folder, e.g. "C:\x\cam" gives
                    // "C:\x", while "C:\x\cam\" with a trailing separator gives "C:\x\cam".
                    result = LookIn(() => Path.GetDirectoryName(Path.GetFullPath(camDirectory)));
                    if (result != null)
                        return result;
                }
                result = LookIn(() => Path.Combine(DentalData.Config.ApplicationSettings.LibDir, "nesting"));
                if (result != null)
                    return result;
                result = LookIn(() => Path.GetDirectoryName(DentalData.Config.ApplicationSettings.AppDir));
                if (result != null)
                    return result;
                return LookIn(() => Path.GetDirectoryName(DentalData.Config.ApplicationSettings.AppStartupDir));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Targets calveza\Nesting subfolders where script content may be found (=search paths)
        /// </summary>
        private string[] _DetectedMachineScriptPathes
        {
            // Rebuilt on every access from the descriptor folder, the CNC settings file's folder
            // (if the file exists) and the interop script folder, in that order; the order decides
            // which of several equally named files wins.
            get
            {
                List<string> sp = new List<string>();

                if (!string.IsNullOrEmpty(this.MachineDescriptorFileName))
                {
                    sp.Add(Path.GetDirectoryName(this.MachineDescriptorFileName));
                }
                if (this.RunCNCSettings != null)
                {
                    if (!string.IsNullOrEmpty(this.RunCNCSettings.FileName))
                    {
                        if (File.Exists(this.RunCNCSettings.FileName))
                        {
                            sp.Add(Path.GetDirectoryName(this.RunCNCSettings.FileName));
                        }
                    }
                }
                if (this.NestingInteropInterface != null)
                {
                    if (this.NestingInteropInterface.CNCInteropSettings != null)
                    {
                        string ss = this.NestingInteropInterface.CNCInteropSettings.InterOpScriptDirectory;
                        bool iop = ((this.NestingInteropInterface.CNCInteropSettings.InterOpPath != null) && File.Exists(this.NestingInteropInterface.CNCInteropSettings.InterOpPath));
                        // A rooted script folder is used as is; a relative one is joined to the
                        // interop executable's folder only when that executable exists.
                        if (!string.IsNullOrEmpty(ss))
                        {
                            if (Path.IsPathRooted(ss))
                            {
                                sp.Add(ss);
                            }
                            else
                            {
                                if (iop)
                                {
                                    sp.Add(Path.GetDirectoryName(this.NestingInteropInterface.CNCInteropSettings.InterOpPath) + @"\" + ss);
                                }
                            }
                        }
                        else
                        {
                            // Without a configured script folder, the interop executable's folder
                            // is searched with its "Scripts" variants.
                            if (iop)
                            {
                                sp.Add(Path.GetDirectoryName(this.NestingInteropInterface.CNCInteropSettings.InterOpPath) + @"\Scripts");
                                sp.Add(Path.GetDirectoryName(this.NestingInteropInterface.CNCInteropSettings.InterOpPath) + @"..\Scripts");
                                sp.Add(Path.GetDirectoryName(this.NestingInteropInterface.CNCInteropSettings.InterOpPath));
                            }
                        }
                    }
                }
                return sp.ToArray();
            }
        }

        /// <summary>
        /// Machine Tool Assignment File Name (full path, after search ) is State Variable
        /// </summary>
        /// <returns></returns>
        public string FindExistingMachineToolDefinitionFileName()
        {
            // An explicit rooted name is returned without checking it exists; a relative explicit
            // name is searched in the script folders and gives null if absent, without trying the
            // defaults.
            string fn = this.ToolDefinitionFileName;
            if (string.IsNullOrEmpty(fn))
                fn = ".machineToolSet";
            else
            {
                if (Path.IsPathRooted(fn))
                    return fn;

                foreach (string smp in this._DetectedMachineScriptPathes)
                {
                    string sfn = smp + @"\" + fn;
                    if (File.Exists(sfn))
                    {
                        return sfn;
                    }
                }
                return null;
            }
            // Without an explicit name, "<interop>.machineToolSet" and "<generic>.machineToolSet"
            // are tried per folder, e.g. "P\m1.machineToolSet", then "ToolDefinition.xml" plain
            // and prefixed with interop or generic name.
            foreach (string smp in this._DetectedMachineScriptPathes)
            {
                string sfn = smp + @"\" + this.MachineNameInterop + fn;
                if (File.Exists(sfn))
                {
                    return sfn;
                }
                sfn = smp + @"\" + this.MachineNameGeneric + fn;
                if (File.Exists(sfn))
                {
                    return sfn;
                }
            }
            fn = @"ToolDefinition.xml";
            foreach (string smp in this._DetectedMachineScriptPathes)
            {
                string sfn = smp + @"\" + fn;
                if (File.Exists(sfn))
                {
                    return sfn;
                }
                sfn = smp + @"\" + this.MachineNameInterop + "-" + fn;
                if (File.Exists(sfn))
                {
                    return sfn;
                }
                sfn = smp + @"\" + this.MachineNameGeneric + "-" + fn;
                if (File.Exists(sfn))
                {
                    return sfn;
                }
            }
            return null;
        }
        public string MachineInteropDefinitionFileName
        {
            get
            {
                return this._MachineInteropDefinitionFileName;
            }
            set
            {
                this._MachineInteropDefinitionFileName = value;
                this.NotifyPropertyChanged("MachineInteropDefinitionFileName");
            }
        }



        /// <summary>
        /// Machine Interop Definition File Name (full path, after search )
        /// </summary>
        /// <returns></returns>
        public string FindExistingMachineInteropDefinitionFileName()
        {
            // Defaults to "MachineDef.xml"; per folder the plain name, then "<interop>-" and
            // "<generic>-" prefixed names are tried. An explicit rooted name is returned without
            // an existence check.
            string fn = this.MachineInteropDefinitionFileName;
            if (string.IsNullOrEmpty(fn))
            {
                fn = "MachineDef.xml";
            } else
            {
                if (Path.IsPathRooted(fn))
                    return fn;
            }
            foreach (string smp in this._DetectedMachineScriptPathes)
            {
                string sfn = smp + @"\" + fn;
                if (File.Exists(sfn))
                {
                    return sfn;
                }
                sfn = smp + @"\" + this.MachineNameInterop + "-" + fn;
                if (File.Exists(sfn))
                {
                    return sfn;
                }
                sfn = smp + @"\" + this.MachineNameGeneric + "-" + fn;
                if (File.Exists(sfn))
                {
                    return sfn;
                }
            }
            return null;
        }

        /// <summary>
        /// Convenience overload that discards the expanded name.
        /// </summary>
        public string FindMachineScriptFileNameAbsolute(string ScriptName, CNCStrategyDescriptor cncStrategyOrNull)
        {
            string expanded;
            return FindMachineScriptFileNameAbsolute(ScriptName, cncStrategyOrNull, out expanded);
        }

        /// <summary>
        /// Expands placeholders in a script name and searches it in the machine script paths
        /// </summary>
        /// <param name="ScriptName"></param>
        /// <param name="cncStrategyOrNull"></param>
        /// <param name="ScriptNameExpanded"></param>
        /// <returns></returns>
        public string FindMachineScriptFileNameAbsolute(string ScriptName, CNCStrategyDescriptor cncStrategyOrNull, out string ScriptNameExpanded)
        {
            // Expands placeholders, optionally appends the collet keyword, then searches: an
            // existing rooted path first, then per folder the name prefixed with the generic name
            // (only when it differs from the interop name), then prefixed with the interop name,
            // then plain. E.g. "%MACHINENAMEINTEROP.prg" with interop "m1" and generic "G" tries
            // "P\G-m1.prg", "P\m1-m1.prg", "P\m1.prg".
            if (string.IsNullOrEmpty(ScriptName))
            {
                // An empty script name is a caller error and throws.
                throw new ArgumentNullException("FindMachineScriptFileNameAbsolute:ScriptName");
            }
            string descriptorDir = "";
            if (!string.IsNullOrEmpty(this.MachineDescriptorFileName))
            {
                descriptorDir = Path.GetDirectoryName(this.MachineDescriptorFileName);
            }

            //expand placeholders
            ScriptName = ScriptName.Replace("%MACHINENAMEINTEROP", this.MachineNameInterop);
            ScriptName = ScriptName.Replace("%MACHINENAMEGENERIC", this.MachineNameGeneric);
            // The longer "...DIRROOT" token must be replaced before "...DIR", because the shorter
            // token is its prefix and replacing it first would leave "ROOT" behind. ROOT is the
            // descriptor folder's parent.
            ScriptName = ScriptName.Replace("%MACHINEDESCRIPTORDIRROOT", string.IsNullOrEmpty(descriptorDir) ? "" : Path.GetDirectoryName(descriptorDir));
            ScriptName = ScriptName.Replace("%MACHINEDESCRIPTORDIR", descriptorDir);

            if (this.ColletTypes?.Count > 0)
            {
                // Checked before replacing, because "%MACHINECOLLET" is the common prefix of both
                // collet placeholders; an explicit placeholder stops the automatic keyword suffix.
                bool hasColletPlaceholder = ScriptName.Contains("%MACHINECOLLET");
                // An out-of-range selection is reported and the first collet is used instead.
                int ind = this.ColletTypeSelectedIndex ?? 0;
                if (ind < 0 || ind >= this.ColletTypes.Count)
                {
                    DentalConfig.ErrorReporting.HandleException(new ArgumentOutOfRangeException("ColletTypeSelectedIndex=" + ind.ToString()));
                    ind = 0; // recovery
                }
                MachineColletType collet = this.ColletTypes[ind];
                ScriptName = ScriptName.Replace("%MACHINECOLLETTYPEKEYWORD", collet.Keyword);
                ScriptName = ScriptName.Replace("%MACHINECOLLETTYPEINDEX", ind.ToString());

                // The suffix is wanted when the collet asks for it or the strategy does; a
                // strategy without its own setting uses the global default.
                bool appendKeyword = collet.StrategyFileAppendKeyword
                    || (cncStrategyOrNull != null && cncStrategyOrNull.StrategyFileAppendColletType.GetValueOrDefault(DentalData.Config.ApplicationSettings.NestingStrategyAppendColletType));
                if (!hasColletPlaceholder && appendKeyword && !collet.StrategyFileIgnoreKeyword && !string.IsNullOrWhiteSpace(collet.Keyword))
                {
                    // append collet keyword to the file name, e.g. name-keyword.ext
                    string baseName = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(ScriptName));
                    if (!baseName.ToLowerInvariant().EndsWith("-" + collet.Keyword.ToLowerInvariant()))
                    {
                        string scriptDir = Path.GetDirectoryName(ScriptName);
                        ScriptName = baseName + "-" + collet.Keyword.ToLowerInvariant() + Path.GetExtension(ScriptName);
                        if (!string.IsNullOrWhiteSpace(scriptDir))
                        {
                            ScriptName = scriptDir + @"\" + ScriptName;
                        }
                    }
                }
            }
            else
            {
                // Without collet types both collet placeholders are removed.
                ScriptName = ScriptName.Replace("%MACHINECOLLETTYPEKEYWORD", "");
                ScriptName = ScriptName.Replace("%MACHINECOLLETTYPEINDEX", "");
            }
            // Reported before searching, so callers can log the expanded name even when no file is
            // found.
            ScriptNameExpanded = ScriptName;

            if (Path.IsPathRooted(ScriptName) && File.Exists(ScriptName))
            {
                return ScriptName;
            }

            if (!string.IsNullOrEmpty(this.MachineNameGeneric) && this.MachineNameGeneric != this.MachineNameInterop)
            {
                foreach (string smp in this._DetectedMachineScriptPathes)
                {
                    string sfn = smp + @"\" + this.MachineNameGeneric + "-" + ScriptName;
                    if (File.Exists(sfn))
                    {
                        return sfn;
                    }
                }
            }
            foreach (string smp in this._DetectedMachineScriptPathes)
            {
                string sfn = smp + @"\" + this.MachineNameInterop + "-" + ScriptName;
                if (File.Exists(sfn))
                {
                    return sfn;
                }
            }
            foreach (string smp in this._DetectedMachineScriptPathes)
            {
                string sfn = smp + @"\" + ScriptName;
                if (File.Exists(sfn))
                {
                    return sfn;
                }
            }
            return null;
        }

        /// <summary>
        /// Prefix of registry value names that store the last chosen pre-mill holder per holder
        /// combination.
        /// </summary>
        private static readonly string RegistryPremillAbutmentHolderSelectionPrefix = "PremillAbutmentHolderSelection_";

        /// <summary>
        /// Scans every machine subkey of the property cache (or those whose name contains the given
        /// text) and clears the values with the holder selection prefix. Stored key names have
        /// spaces and percent signs replaced, so the text should use the same form.
        /// </summary>
        public static void LastPremillAbutmentHolderSelectionForMachineClearAll(string LongDescriptorNameOrNullForAll=null)
        {
            try
            {
                RegistryEditorBase k = new RegistryEditorBase(@"Software\DentalCAD\CAMMachinePropertyCache\");
                string errors = "";
                var keys = k.GetSubKeys();
                if (keys == null)
                    return;
                var len= keys.Length;
                if (len==0)
                    return;
                foreach (string key in keys)
                {
                    if (LongDescriptorNameOrNullForAll == null || key.Contains(LongDescriptorNameOrNullForAll))
                    {
                        try
                        {
                            RegistryEditorBase editor = new RegistryEditorBase(@"Software\DentalCAD\CAMMachinePropertyCache\" + key);
                            var valuenames = editor.GetValueNames();
                            if (valuenames == null)
                                continue;
                            var len2 = valuenames.Length;
                            if (len2 == 0)
                                continue;
                            foreach (var prop in valuenames)
                            {
                                if (prop.StartsWith(RegistryPremillAbutmentHolderSelectionPrefix))
                                {
                                    ErrorReporting.AddSessionEvent($"NestingPremillAbutmentHolderSelectionForMachineClear(Key=\"{key}\", Value=\"{prop}\")");
                                    // Each cleared value is logged as a session event; per-key
                                    // failures are collected and reported together once.
                                    editor.SetString(prop, null);
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            errors += exc.GetExceptionMessageIncludingInnerExceptions();
                        }
                    }
                }
                if (!string.IsNullOrWhiteSpace(errors))
                {
                    ErrorReporting.HandleException(new Exception("LastPremillAbutmentHolderSelectionForMachineClearAllErrors:" + errors));
                }
            }
            catch(Exception exc)
            {
                ErrorReporting.HandleException(new Exception("LastPremillAbutmentHolderSelectionForMachineClearAll", exc));
            }
        }
        /// <summary>
        /// Returns the holder index last stored for this machine and this exact set of holders, or
        /// null. The value name joins holder names with "-", e.g. holders "A B" and "C" give
        /// "PremillAbutmentHolderSelection_A_B-C".
        /// </summary>
        public static int? LastPremillAbutmentHolderSelectionForMachine(MachineDescriptor mdesc, List<MachineMaterialHolderConfiguration> holderSelectionsAvailable, int? setThisAsNewDefaultSelection=null)
        {
            if (mdesc == null)
            {
                throw new ArgumentNullException("mdesc");
            }
            if (holderSelectionsAvailable == null || holderSelectionsAvailable.Count == 0)
            {
                return null;
            }
            string machineProviderKey = mdesc.LongDescriptorName;

            try
            {
                string key = machineProviderKey.Replace(' ', '_').Replace('%', '_');
                RegistryEditorBase reg = new RegistryEditorBase(@"Software\DentalCAD\CAMMachinePropertyCache\" + key);

                // pick the profile submenu last selected
                string s2 = RegistryPremillAbutmentHolderSelectionPrefix + string.Join("-", holderSelectionsAvailable.Select(x => x.HolderConfigurationName)).Replace(' ', '_').Replace('%', '_');
                var res = reg.GetInt32(s2);
                if (res != null)
                {
                    // A stored index outside the current holder list is removed and treated as
                    // unknown.
                    if (res.Value < 0 || res.Value >= holderSelectionsAvailable.Count)
                    {
                        reg.SetInt32(s2, null);
                        res = null;
                    }
                }
                if (setThisAsNewDefaultSelection != null)
                {
                    // The new default is written, but the previously stored value is returned, so
                    // callers receive the old choice.
                    reg.SetInt32(s2, setThisAsNewDefaultSelection);
                }
                return res;
            }
            catch (Exception exc)
            {
                ErrorReporting.HandleException(new Exception("Registry CAMMachinePropertyCache for Machine with LastPremillAbutmentHolderSelectionForMachine: " + machineProviderKey, exc));
            }
            return null;
        }

        /// <summary>
        /// Allow Showing CNC Control Controls for unknown Interops
        /// </summary>
        public bool IsShowCNCSupported
        {
            get
            {
                // An explicit value wins; otherwise an interface that writes generic CNC files
                // enables it, and the configured default decides the rest.
                if (this._IsShowCNCSupported.HasValue)
                {
                    return this._IsShowCNCSupported.Value;
                }
                if (this._NestingInteropInterface != null)
                {
                    if (this._NestingInteropInterface.InteropInterfaceWritesGenericCNCFiles)
                    {
                        return true;
                    }
                }
                return this._IsShowCNCSupported ?? DentalData.Config.ApplicationSettings.NestingMachineDescriptorIsShowCNCSupportedDefault;
            }
            set
            {
                this._IsShowCNCSupported = value;
                this.NotifyPropertyChanged("IsShowCNCSupported");
            }
        }

        /// <summary>
        /// Allow Showing CNC Control Controls for unknown Interops where only an APT file is written
        /// </summary>
        public bool IsShowCNCSupportedWithAPTFileOnly
        {
            get
            {
                // Explicit value, else the configured default.
                if (this._IsShowCNCSupportedWithAPTFileOnly.HasValue)
                {
                    return this._IsShowCNCSupportedWithAPTFileOnly.Value;
                }
                return this._IsShowCNCSupportedWithAPTFileOnly ?? DentalData.Config.ApplicationSettings.NestingMachineDescriptorIsShowCNCSupportedWithAPTFileOnly;
            }
            set
            {
                this._IsShowCNCSupportedWithAPTFileOnly = value;
                this.NotifyPropertyChanged("IsShowCNCSupportedWithAPTFileOnly");
            }
        }

        #region Construction Material

        /// <summary>
        /// Material prefix filter, a leading '#' marks a regular expression
        /// </summary>
        public string ConstructionMaterialFilter
        {
            get
            {
                return this._ConstructionMaterialFilter;
            }
            set
            {
                this._ConstructionMaterialFilter = value;
                this.NotifyPropertyChanged("ConstructionMaterialFilter");
            }
        }

        public bool HasConstructionMaterialSettings
        {
            get
            {
                return !string.IsNullOrEmpty(this.ConstructionMaterialFilter);
            }
        }

        public bool IsForbiddenConstructionMaterial(ConstructionMaterial cm)
        {
            // An empty filter or empty material code allows everything. A filter starting with "#"
            // is a case-insensitive regular expression; otherwise it is a case-insensitive prefix,
            // e.g. filter "zr" allows "ZrO2" and forbids "PMMA".
            if (string.IsNullOrEmpty(this._ConstructionMaterialFilter))
                return false;
            if (string.IsNullOrEmpty(cm.MaterialShort))
                return false;

            if (this._ConstructionMaterialFilterRegExp != null)
            {
                if (!this._ConstructionMaterialFilterRegExp.IsMatch(cm.MaterialShort))
                    return true;
            }
            else if (this.ConstructionMaterialFilter.StartsWith("#"))
            {
                // On first use the "#" is removed through the setter, which notifies and marks the
                // filter as defined, and the compiled regex is cached. If compiling fails, later
                // calls treat the remaining text as a plain prefix, since the "#" is already gone.
                this.ConstructionMaterialFilter = this.ConstructionMaterialFilter.Substring(1);
                try
                {
                    this._ConstructionMaterialFilterRegExp = new Regex(MaterialBlockTypeDescriptor.RegexAddWordBoundaryIfRequired(this.ConstructionMaterialFilter), RegexOptions.IgnoreCase);
                }
                catch (Exception)
                {
                    DentalConfig.ExoMessageBox.Show("Invalid regular expression: " + this.ConstructionMaterialFilter + " in Machine " + this.MachineName);
                }
                if (this._ConstructionMaterialFilterRegExp != null && !this._ConstructionMaterialFilterRegExp.IsMatch(cm.MaterialShort))
                    return true;
            }
            else if (!cm.MaterialShort.ToLowerInvariant().StartsWith(this.ConstructionMaterialFilter.ToLowerInvariant()))
            {
                return true;
            }
            return false;
        }

        #endregion

        /// <summary>
        /// Sort priority of the machine, machines not configured locally are sorted lower
        /// </summary>
        public int IsDefaultMachine
        {
            get
            {
                // Machines not loaded from a file are lowered by the configured amount, e.g.
                // priority 10 with a decrement of 5 sorts as 5.
                if (!this.IsCalvezaConfigured)
                {
                    return this._IsDefaultMachine - DentalData.Config.ApplicationSettings.NestingInteropUnknownMachineSortDec;
                }
                return this._IsDefaultMachine;
            }
            set
            {
                this._IsDefaultMachine = value;
                this.NotifyPropertyChanged("IsDefaultMachine");
            }
        }

        public string CollisionBorder
        {
            get
            {
                return this._CollisionBorder;
            }
            set
            {
                this._CollisionBorder = value;
                this.NotifyPropertyChanged("CollisionBorder");
            }
        }

        public string OrbitDecorator
        {
            get
            {
                return this._OrbitDecorator;
            }
            set
            {
                this._OrbitDecorator = value;
                this.NotifyPropertyChanged("OrbitDecorator");
            }
        }

        public string OrbitDecoratorRenderEffect
        {
            get
            {
                return this._OrbitDecoratorRenderEffect;
            }
            set
            {
                this._OrbitDecoratorRenderEffect = value;
                this.NotifyPropertyChanged("OrbitDecoratorRenderEffect");
            }
        }

        #region Production

        public bool HasProductionQueue
        {
            get
            {
                // A target of only whitespace counts as no queue.
                return this.ProductionCopyTarget != null && this.ProductionCopyTarget.Trim() != "";
            }
        }

        public string ProductionCopyTarget
        {
            get
            {
                // Only null falls back to the global target; an explicit empty string disables the
                // queue for this machine.
                if (this._ProductionCopyTarget != null)
                    return this._ProductionCopyTarget;
                return DentalData.Config.ApplicationSettings.NestingProductionSoftwareCopyTarget;
            }
            set
            {
                this._ProductionCopyTarget = value;
                this.NotifyPropertyChanged("ProductionCopyTarget");
            }
        }

        public string ProductionCopyTargetSubfolderTemplate
        {
            get
            {
                // A blank template falls back to the global template.
                if (string.IsNullOrWhiteSpace(this._ProductionCopyTargetSubfolderTemplate))
                    return DentalData.Config.ApplicationSettings.NestingProductionSoftwareCopyTargetSubFolderTemplate;
                return this._ProductionCopyTargetSubfolderTemplate;
            }
            set
            {
                this._ProductionCopyTargetSubfolderTemplate = value;
                this.NotifyPropertyChanged("ProductionCopyTargetSubfolderTemplate");
            }
        }

        public bool ProductionCopyTargetAlsoToProjectFolder
        {
            get
            {
                if (this._ProductionCopyTargetAlsoToProjectFolder.HasValue)
                    return this._ProductionCopyTargetAlsoToProjectFolder.Value;
                return DentalData.Config.ApplicationSettings.NestingProductionSoftwareCopyTargetAlsoCopyToProjectFolder;
            }
            set
            {
                this._ProductionCopyTargetAlsoToProjectFolder = value;
                this.NotifyPropertyChanged("ProductionCopyTargetAlsoToProjectFolder");
            }
        }

        public bool CNCFileNameExtensionIsCustomized
        {
            get
            {
                // True only for a machine-specific extension; the global default does not count.
                return !string.IsNullOrEmpty(this._CNCFileNameExtension);
            }
        }

        public string CNCFileNameExtension
        {
            get
            {
                if (!string.IsNullOrEmpty(this._CNCFileNameExtension))
                    return this._CNCFileNameExtension;
                return DentalData.Config.ApplicationSettings.NestingCNCFileNameExtension;
            }
            set
            {
                this._CNCFileNameExtension = value;
                this.NotifyPropertyChanged("CNCFileNameExtension");
            }
        }

        public bool? CNCFileNameExtensionIsCustomizedForInterop2
        {
            get
            {
                return this._CNCFileNameExtensionIsCustomizedForInterop2;
            }
            set
            {
                this._CNCFileNameExtensionIsCustomizedForInterop2 = value;
                this.NotifyPropertyChanged("CNCFileNameExtensionIsCustomizedForInterop2");
            }
        }

        public string CNCResultFileNameExtensionForInterop2
        {
            get
            {
                return this._CNCResultFileNameExtensionForInterop2;
            }
            set
            {
                this._CNCResultFileNameExtensionForInterop2 = value;
                this.NotifyPropertyChanged("CNCResultFileNameExtensionForInterop2");
            }
        }

        public bool? CNCFileNameExtensionIsCustomizedForInterop3
        {
            get
            {
                return this._CNCFileNameExtensionIsCustomizedForInterop3;
            }
            set
            {
                this._CNCFileNameExtensionIsCustomizedForInterop3 = value;
                this.NotifyPropertyChanged("CNCFileNameExtensionIsCustomizedForInterop3");
            }
        }

        public string CNCResultFileNameExtensionForInterop3
        {
            get
            {
                return this._CNCResultFileNameExtensionForInterop3;
            }
            set
            {
                this._CNCResultFileNameExtensionForInterop3 = value;
                this.NotifyPropertyChanged("CNCResultFileNameExtensionForInterop3");
            }
        }

        public bool NestingInterop2XNCStoreRecoSTLFile
        {
            get
            {
                return this._NestingInterop2XNCStoreRecoSTLFile ?? DentalData.Config.ApplicationSettings.NestingInterop2XNCStoreRecoSTLFile;
            }
            set
            {
                this._NestingInterop2XNCStoreRecoSTLFile = value;
                this.NotifyPropertyChanged("NestingInterop2XNCStoreRecoSTLFile");
            }
        }

        public string ProductionCopyExtension
        {
            get
            {
                // With the "extension from machine" setting and no own copy extension, the CNC
                // extension is used when the machine customizes it or the global one differs from
                // ".cnc", e.g. global ".nc" gives ".nc"; otherwise the own value, then the global
                // copy extension.
                if (string.IsNullOrEmpty(this._ProductionCopyExtension) && DentalData.Config.ApplicationSettings.NestingProductionSoftwareCopyTargetFileExtensionCNCFromMachineByDefault)
                {
                    if (this.CNCFileNameExtensionIsCustomized || (DentalData.Config.ApplicationSettings.NestingCNCFileNameExtension != null && DentalData.Config.ApplicationSettings.NestingCNCFileNameExtension != ".cnc"))
                    {
                        return this.CNCFileNameExtension;
                    }
                }
                if (this._ProductionCopyExtension != null)
                    return this._ProductionCopyExtension;
                return DentalData.Config.ApplicationSettings.NestingProductionSoftwareCopyTargetFileExtensionCNC;
            }
            set
            {
                this._ProductionCopyExtension = value;
                this.NotifyPropertyChanged("ProductionCopyExtension");
            }
        }

        public string ProductionCopyExtensionCNCInfo
        {
            get
            {
                if (this._ProductionCopyExtensionCNCInfo != null)
                    return this._ProductionCopyExtensionCNCInfo;
                return DentalData.Config.ApplicationSettings.NestingProductionSoftwareCopyTargetFileExtensionCNCInfo;
            }
            set
            {
                this._ProductionCopyExtensionCNCInfo = value;
                this.NotifyPropertyChanged("ProductionCopyExtensionCNCInfo");
            }
        }

        public bool ProductionCopyCNCInfoDisabled
        {
            get
            {
                return this._ProductionCopyCNCInfoDisabled ?? DentalData.Config.ApplicationSettings.NestingProductionSoftwareCopyTargetCNCInfoDisabled;
            }
            set
            {
                this._ProductionCopyCNCInfoDisabled = value;
                this.NotifyPropertyChanged("ProductionCopyCNCInfoDisabled");
            }
        }

        public bool ProductionCopyCNCPNGDisabled
        {
            get
            {
                return this._ProductionCopyCNCPNGDisabled ?? DentalData.Config.ApplicationSettings.NestingProductionSoftwareCopyTargetCNCPNGDisabled;
            }
            set
            {
                this._ProductionCopyCNCPNGDisabled = value;
                this.NotifyPropertyChanged("ProductionCopyCNCPNGDisabled");
            }
        }

        public bool HasProductionExecutable
        {
            get
            {
                // Requires the resolved executable to exist on disk.
                return this.ProductionExecutable != null && this.ProductionExecutable != "" && File.Exists(this.ProductionExecutable);
            }
        }

        /// <summary>
        /// Production software, conprn.exe if a printer device is configured
        /// </summary>
        public string ProductionExecutable
        {
            get
            {
                // A working printer setup takes precedence over any configured production
                // software; otherwise a relative name is resolved through the machine search
                // folders, falling back to the raw value and then to the global executable.
                if (this.MachineConPrintAvailable)
                {
                    string conPrint = this.MachineConPrintExecutable;
                    if (!string.IsNullOrEmpty(conPrint))
                        return conPrint;
                }
                if (!string.IsNullOrEmpty(this._ProductionExecutable))
                {
                    try
                    {
                        if (!Path.IsPathRooted(this._ProductionExecutable))
                        {
                            string resolved = ResolveLocalFileForMachine(this._ProductionExecutable);
                            if (!string.IsNullOrEmpty(resolved))
                                return resolved;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                if (this._ProductionExecutable != null)
                    return this._ProductionExecutable;
                return DentalData.Config.ApplicationSettings.NestingProductionSoftwareExecutable;
            }
            set
            {
                // Environment placeholders are expanded when assigned.
                this._ProductionExecutable = DentalData.Config.ApplicationSettings.ReplaceEnvironmentPlaceHoldersInPath(value, false, "Invalid ProductionExecutable in Machine " + this.MachineName);
                this.NotifyPropertyChanged("ProductionExecutable");
            }
        }

        public bool? ProductionIsToolPathCalculation
        {
            get
            {
                return this._ProductionIsToolPathCalculation;
            }
            set
            {
                this._ProductionIsToolPathCalculation = value;
                this.NotifyPropertyChanged("ProductionIsToolPathCalculation");
            }
        }

        public int ProductionWaitForInputIdleInsteadOfExit
        {
            get
            {
                // Explicit value, else the application default.
                if (this._ProductionWaitForInputIdleInsteadOfExit.HasValue)
                    return this._ProductionWaitForInputIdleInsteadOfExit.Value;
                return DentalData.Config.ApplicationSettings.NestingProductionExecutableWaitForInputIdleInsteadOfExit;
            }
            set
            {
                this._ProductionWaitForInputIdleInsteadOfExit = value;
                this.NotifyPropertyChanged("ProductionWaitForInputIdleInsteadOfExit");
            }
        }

        public int? ProductionExecutableExpectedSuccessCode
        {
            get
            {
                return this._ProductionExecutableExpectedSuccessCode;
            }
            set
            {
                this._ProductionExecutableExpectedSuccessCode = value;
                this.NotifyPropertyChanged("ProductionExecutableExpectedSuccessCode");
            }
        }

        public bool ProductionOpenContainingFolderAndSelectFile
        {
            get
            {
                if (!this._ProductionOpenContainingFolderAndSelectFile.HasValue)
                    return DentalData.Config.ApplicationSettings.NestingProductionOpenContainingFolderAndSelectFile;
                return this._ProductionOpenContainingFolderAndSelectFile.Value;
            }
            set
            {
                this._ProductionOpenContainingFolderAndSelectFile = value;
                this.NotifyPropertyChanged("ProductionOpenContainingFolderAndSelectFile");
            }
        }

        public bool ProductionOpenContainingFolderAllowed
        {
            get
            {
                // Returns the same value as ProductionOpenContainingFolderAndSelectFile, without a
                // setter.
                if (!this._ProductionOpenContainingFolderAndSelectFile.HasValue)
                    return DentalData.Config.ApplicationSettings.NestingProductionOpenContainingFolderAndSelectFile;
                return this._ProductionOpenContainingFolderAndSelectFile.Value;
            }
        }

        public string ProductionExecutableArguments
        {
            get
            {
                // In printer mode the quoted queue name is passed, followed by the "%f"
                // placeholder, replacing any configured arguments.
                if (this.MachineConPrintAvailable && !string.IsNullOrEmpty(this.MachineConPrintExecutable))
                {
                    return "\"" + this.MachineConPrinterDeviceName + "\" %f";
                }
                if (this._ProductionExecutableArguments != null)
                    return this._ProductionExecutableArguments;
                return DentalData.Config.ApplicationSettings.NestingProductionSoftwareExecutableArguments;
            }
            set
            {
                this._ProductionExecutableArguments = value;
                this.NotifyPropertyChanged("ProductionExecutableArguments");
            }
        }

        #endregion

        /// <summary>
        /// Name of the CAM machine interface plugin
        /// </summary>
        public string MachineInterfaceName
        {
            get
            {
                return this._MachineInterfaceName;
            }
            // Setting this marks the name as explicitly defined, which enables the plugin file
            // search next to the descriptor in UpdateCAMMachineInterface; with the reuse setting,
            // a changed name triggers a new load.
            set
            {
                this._MachineInterfaceName = value;
                this.NotifyPropertyChanged("MachineInterfaceName");
            }
        }

        public bool MachineInterfaceSingleInstance
        {
            get
            {
                return this._MachineInterfaceSingleInstance;
            }
            set
            {
                this._MachineInterfaceSingleInstance = value;
                this.NotifyPropertyChanged("MachineInterfaceSingleInstance");
            }
        }

        public double ViewRotationAngle
        {
            get
            {
                return this._ViewRotationAngle;
            }
            set
            {
                this._ViewRotationAngle = value;
                this.NotifyPropertyChanged("ViewRotationAngle");
            }
        }

        public bool? ViewRotationAngleFromCAM
        {
            get
            {
                return this._ViewRotationAngleFromCAM;
            }
            set
            {
                this._ViewRotationAngleFromCAM = value;
                this.NotifyPropertyChanged("ViewRotationAngleFromCAM");
            }
        }

        public bool ViewZAxisInverted
        {
            get
            {
                return this._ViewZAxisInverted;
            }
            set
            {
                this._ViewZAxisInverted = value;
                this.NotifyPropertyChanged("ViewZAxisInverted");
            }
        }

        /// <summary>
        /// Water cooling, for optional units the user setting wins
        /// </summary>
        public bool? HasWaterCooling
        {
            // For optional cooling the user's choice, when present, wins over the configured
            // value; otherwise the configured value is returned, possibly null.
            get
            {
                if (this.HasWaterCoolingOptional.GetValueOrDefault(false) && this.UserSettings != null)
                {
                    if (this.UserSettings.WaterCoolingEnabledByUser.HasValue)
                        return this.UserSettings.WaterCoolingEnabledByUser;
                }
                return this._HasWaterCooling;
            }
            set
            {
                this._HasWaterCooling = value;
                this.NotifyPropertyChanged("HasWaterCooling");
            }
        }

        public bool? HasWaterCoolingInternal
        {
            // The configured value, ignoring any user choice.
            get
            {
                return this._HasWaterCooling;
            }
        }

        public bool? HasWaterCoolingOptional
        {
            get
            {
                return this._HasWaterCoolingOptional;
            }
            set
            {
                this._HasWaterCoolingOptional = value;
                this.NotifyPropertyChanged("HasWaterCoolingOptional");
            }
        }

        public bool? HasWaterCoolingQueryCAMInterface
        {
            get
            {
                // Null is treated as enabled by most callers; only an explicit false disables the
                // CAM water-cooling query.
                return this._HasWaterCoolingQueryCAMInterface;
            }
            set
            {
                this._HasWaterCoolingQueryCAMInterface = value;
                this.NotifyPropertyChanged("HasWaterCoolingQueryCAMInterface");
            }
        }

        /// <summary>
        /// Compares only identity and names: the same instance, equal LongDescriptorName, or equal
        /// interop and generic names answer true; a null argument gives false. Limits and block
        /// lists are not examined.
        /// </summary>
        public bool CanNestingsFromTheGivenMachineAlwaysBeMilledOnThisMachineBecauseThisMachineHasBiggerLimitsAndSameBlocks(MachineDescriptor mdesc)
        {
            if (mdesc == null)
                return false;
            if (ReferenceEquals(mdesc, this))
                return true;
            if (this.LongDescriptorName == mdesc.LongDescriptorName)
                return true;
            if (this.MachineNameInterop == mdesc.MachineNameInterop && this.MachineNameGeneric == mdesc.MachineNameGeneric)
                return true;
            return false;
        }
    }
}
