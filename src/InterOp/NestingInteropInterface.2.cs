/*
 * Serves as the base class for CNC/CAM interop adapters. Nearly every capability is a virtual
 * member that reports "not supported" (false, null or NaN), or throws, until a subclass overrides
 * it. The constructor binds the adapter to a RunCNCSettings and keeps it. It makes sure that
 * RunCNCSettings has a CNCInteropSettings, and it pushes the adapter's DLL-based flag into it.
 * Icon and logo properties resolve file names relative to the settings file through
 * IconFindFileName and load them through IconProvider. RunCNCInterop is the entry point that
 * subclasses must implement.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using DentalBase;
using DentalBase.Constants;
using DentalConfig;
using DentalData;
using DentalNesting.InterOp;
using ThreadPriority = System.Threading.ThreadPriority;

namespace DentalNesting.InterOp
{
  public class NestingInteropInterface
  {
    private IntPtr _ownerWindowHandle = new IntPtr(0);
    private RunCNCSettings _RunCNCSettings;

    /// <summary>
    /// Win32 call that returns the native ID of the calling thread.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    protected static extern int GetCurrentThreadId();

    /// <summary>
    /// Options handed to ImportExternalFile; Default gives the standard values.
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

      /// <summary>
      /// Builds a new value on each call, so changing the returned copy does not affect later
      /// callers.
      /// </summary>
      public static ImportExternalToothFileParams Default
      {
        get
        {
          ImportExternalToothFileParams p = new ImportExternalToothFileParams();
          p.createPrepLine = true;
          p.prepLineRadius = 0.1;
          p.createCons = false;
          p.scaleKoeff = 1;
          p.prepConDist = 0.1;
          p.holeConDist = 0.1;
          p.maxAngleOptimization = 0.0;
          return p;
        }
      }
      /// <summary>
      /// Same values as Default.
      /// </summary>
      public static ImportExternalToothFileParams DefaultToothParams
      {
        get
        {
          return Default;
        }
      }
    }

    public virtual bool SupportsCalvezaMachineToolLibrary => false;

    /// <summary>
    /// runCNCSettings must not be null, because it is dereferenced at once.
    /// </summary>
    public NestingInteropInterface(IntPtr ownerWindowHandle, RunCNCSettings runCNCSettings)
    {
      this._RunCNCSettings = runCNCSettings;
      if (this._RunCNCSettings.CNCInteropSettings == null)
        this._RunCNCSettings.CNCInteropSettings = new CNCInteropSettings();
      // InterOpIsDllBased is virtual, so the subclass override runs here before the subclass
      // constructor body; that override must not depend on fields the subclass constructor sets.
      this._RunCNCSettings.CNCInteropSettings.InterOpIsDllBased = this.InterOpIsDllBased;
      this._ownerWindowHandle = ownerWindowHandle;
    }


    public virtual bool InteropInterfaceWritesGenericCNCFiles => false;

    /// <summary>
    /// Returns an existing full path, or null. A relative name is joined to the folder of
    /// RunCNCSettings.FileName: "icons\m.png" with FileName "C:\cfg\m.xml" gives
    /// "C:\cfg\icons\m.png". Null is also returned when there is no settings file name.
    /// </summary>
    private string IconFindFileName(string fname)
    {
      if (string.IsNullOrEmpty(fname)) return null;
      if (!Path.IsPathRooted(fname))
      {
        if (RunCNCSettings == null || RunCNCSettings.CNCInteropSettings == null) return null;
        if (!string.IsNullOrEmpty(RunCNCSettings.FileName))
        {
          fname = Path.GetDirectoryName(RunCNCSettings.FileName) + @"\" + fname;
        }
        else
        {
          return null;
        }
      }
      if (!File.Exists(fname)) return null;

      return fname;
    }

    public virtual bool? DisconnectAfterMillingMultiType => null;

    public BitmapSource Icon32
    {
      get
      {
        string fname = IconFindFileName(CNCInteropSettings.Icon32);
        if (string.IsNullOrEmpty(fname)) return null;
        return IconProvider.LoadIconByFileName(fname);
      }
    }

    /// <summary>
    /// Throws in the base class, so a subclass whose settings give no InteropDisplayString must
    /// override this.
    /// </summary>
    protected virtual string InteropDisplayStringDefault
    {
      get { throw new NotImplementedException(); }
    }

    public virtual string InteropDisplayString
    {
      get
      {
        // A configured string, even an empty one, wins over the default; only null falls through.
        if (CNCInteropSettings != null && CNCInteropSettings.InteropDisplayString != null) return CNCInteropSettings.InteropDisplayString;
        return InteropDisplayStringDefault;
      }
    }

    /// <summary>
    /// Falls back through Logo, Icon64, Icon32 and IconMachine, and loads the first file that
    /// exists.
    /// </summary>
    public BitmapSource Logo
    {
      get
      {
        string fname = IconFindFileName(CNCInteropSettings.Logo);
        if (string.IsNullOrEmpty(fname)) fname = IconFindFileName(CNCInteropSettings.Icon64);
        if (string.IsNullOrEmpty(fname)) fname = IconFindFileName(CNCInteropSettings.Icon32);
        if (string.IsNullOrEmpty(fname)) fname = IconFindFileName(CNCInteropSettings.IconMachine);
        if (string.IsNullOrEmpty(fname)) return null;
        return IconProvider.LoadIconByFileName(fname);
      }
    }

    public BitmapSource IconMachine
    {
      get
      {
        string fname = IconFindFileName(CNCInteropSettings.IconMachine);
        if (string.IsNullOrEmpty(fname)) return null;
        return IconProvider.LoadIconByFileName(fname);
      }
    }

    /// <summary>
    /// The handle of the window that is used as owner,needed for file dialogs
    /// </summary>
    public IntPtr OwnerWindowHandle
    {
      get
      {
        return this._ownerWindowHandle;
      }
    }

    public override string ToString()
    {
      string s = "Unknown";
      // Gives "NestingInterop(name,type)", with "Unknown" when the name is empty.
      if (RunCNCSettings != null & (!string.IsNullOrEmpty(RunCNCSettings.Name)))
      {
        s = RunCNCSettings.Name;
      }
      return "NestingInterop(" + s + "," + this.GetType().ToString() + ")";
    }

    public virtual bool HasOwnFeatureDetector => false;

    /// <summary>
    /// Null when no RunCNCSettings is bound; otherwise the same instance the constructor made sure
    /// exists.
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
    /// The base class reports no machines; adapters that can list machines override this.
    /// </summary>
    public virtual System.Collections.Generic.List<MachineDescriptor> QueryMachineDescriptors()
    {
      return null;
    }

    /// <summary>
    /// The base class imports nothing and reports failure.
    /// </summary>
    public virtual bool ImportExternalFile(string inputFileName, string outputFileName, ImportExternalToothFileParams args)
    {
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

    public virtual bool IsAvailable => false;

    public virtual string NestingCAMSoftwareExecutable
    {
      get { return DentalData.Config.ApplicationSettings.NestingCAMSoftwareExecutable; }
    }

    public virtual string NestingCAMSoftwareExecutableArguments
    {
      get { return DentalData.Config.ApplicationSettings.NestingCAMSoftwareExecutableArguments; }
    }

    public virtual bool SupportRunCAMProcessWithoutGUI => false;

    public virtual void KillProcessAsync(RunCNCProcess proc)
    {
    }

    public virtual bool NeedOriginalMaterialBlock => false;

    public virtual bool RunInteropOnExistingNestingSupported => false;

    public virtual bool RunInteropWithMultipleStrategiesSupported => false;

    public virtual bool RunInteropRequiresStrategyFileEntry => false;

    /// <summary>
    /// Unlike most capabilities, this one defaults to the settings value and not to false.
    /// </summary>
    public virtual bool SimulationFileGeneratorAvailable => this.RunCNCSettings.SimulationFileGeneratorAvailable;

    /// <summary>
    /// NaN means no precision is supported; the base setter discards the value.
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

    public virtual System.Collections.Generic.List<double> SimulationFileGeneratorPrecisions => null;

    /// <summary>
    /// Read once by the constructor and copied into CNCInteropSettings, where the InterOpPath
    /// resolution uses it.
    /// </summary>
    public virtual bool InterOpIsDllBased => false;

    /// <summary>
    /// Main entry-Point to call from the NestingCAM to start Milling etc.
    /// </summary>
    /// <param name="procInfo">Process object which contains production info like the number of workdone the name of the Block or the .stl files for production</param>
    public virtual void RunCNCInterop(RunCNCProcess procInfo)
    {
      // Any adapter that can really run must override this; the base class always throws.
      throw new System.InvalidOperationException("Unsupported CNC-Call Operation");
    }

    public virtual int? ProductionProcessorCustomPercentageCalculationMode => null;
  }
}
