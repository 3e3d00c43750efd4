using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;

using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;

using DentalConfig.Utils;
using DentalNesting.InterOp.calvezaInterop3;

using welnodor.Maintenance;


namespace DentalNesting.InterOp
{
  /// <summary>
  /// calvezaInterop<br/>
  /// 
  /// Calveza support fuer "calvezaInterop3-based" Interop.
  /// </summary>
  public class NestingInterop3 : NestingInteropInterface
  {
    /// <summary>
    /// Synchronization object
    /// </summary>
    public static object SyncObject = new object();

    /// <summary>
    /// DLL has been initialized
    /// </summary>
    private static bool _IsInitialized = false;
    /// <summary>
    /// DLL initialize has been tried
    /// </summary>
    private static bool _TriedInitialize = false;
    /// <summary>
    /// Library Pointer
    /// </summary>
    private static IntPtr _LibraryPointer = new IntPtr(0);
    /// <summary>
    /// Enables the interop to be available
    /// </summary>
    private bool _IsAvailable;

    #region Process Information IntPtr class

    /// <summary>
    /// Process information of one interop run
    /// </summary>
    public class NestingInterOpProcessInfo1 : NestingInterOpProcessInfo
    {
      /// <summary>
      /// process id
      /// </summary>
      public int process_id;

      /// <summary>
      /// Exception - if any
      /// </summary>
      public Exception _ErrorException;
      /// <summary>
      /// Thread id
      /// </summary>
      public int RunCNCThreadID;

      #region progress interface
      /// <summary>
      /// should we cancel any process - this will kill all processes
      /// </summary>
      public bool _cancelAllProgresses;
      /// <summary>
      /// current NestingToInterop3 object - if any
      /// </summary>
      public NestingToInterop3 NestingToInterop3;
      /// <summary>
      /// Exception - if any
      /// </summary>
      public override Exception ErrorException
      {
        get
        {
          return _ErrorException; 
        }
      }


      /// <summary>
      /// dispose of resources
      /// </summary>
      /// <param name="disposing"></param>
      protected override void Dispose(bool disposing)
      {
        // Disposing the info object also disposes the running module wrapper, so it must not be
        // disposed while Run is still using it.
        if (NestingToInterop3 != null)
        {
          NestingToInterop3.Dispose();
          NestingToInterop3 = null;
        }

        base.Dispose(disposing);
      }

      #endregion

      #region NestingToInterop3 Progress handlers

      /// <summary>
      /// Text message.
      /// </summary>
      /// <param name="NestingToInterop3"></param>
      /// <param name="line"></param>
      public void NestingToInterop3_OnTextMessageEvent(NestingToInterop3 NestingToInterop3, string line)
      {
        // nothing done here
      }

      /// <summary>
      /// Progress Handler
      /// </summary>
      /// <param name="NestingToInterop3"></param>
      /// <param name="NumberOfMainStepsToDo"></param>
      /// <param name="NumberOfMainStepsDone"></param>
      /// <param name="MainStepMessage"></param>
      /// <param name="CurrentPercentage"></param>
      /// <param name="progressMessage"></param>
      public void NestingToInterop3_OnProgressEvent(
        NestingToInterop3 NestingToInterop3, 
        int NumberOfMainStepsToDo, 
        int NumberOfMainStepsDone, 
        string MainStepMessage,
        int CurrentPercentage,
        string progressMessage
      )
      {
        // The raw values are kept as reported, even when CurrentPercentage is out of range; only
        // the display text below is corrected.
        _lastProgressString = MainStepMessage;
        _lastProgressStepCount = NumberOfMainStepsToDo;
        _lastProgressStepActive = NumberOfMainStepsDone;
        _lastProgressStepPercentage = CurrentPercentage;

        // A null message becomes empty so the percentage suffix can always be appended.
        if (progressMessage == null)
        {
          progressMessage = "";
        }

        // CurrentPercentage can be invalid - use calculated value
        var CalculatedPercentage = CurrentPercentage;
        // The step ratio is used whenever the step count is positive, for example 3 of 8 steps
        // gives round(37.5) = 38 percent; with no step count the reported percentage stays.
        if (NumberOfMainStepsToDo > 0 && NumberOfMainStepsDone >= 0)
        {
          CalculatedPercentage = (int)System.Math.Round((100.0 * NumberOfMainStepsDone) / NumberOfMainStepsToDo);	
        }

        // The shown value is clamped to 0..100, so a done count above the step count still shows
        // 100 percent.
        progressMessage += " ( "+System.Math.Min(100, System.Math.Max(0, CalculatedPercentage))+"% )";


        _lastProgressStepPercentageInfo = progressMessage;
      }
      #endregion

    }

    #endregion

    /// <summary>
    /// handle special case of NestingInterop3 requiring to run interop for sprue only - overridable
    /// </summary>
    public override bool RunInteropOnExistingNestingSupported
    {
      get
      {
        // default is false because 
        // interp2/mi10 can only run for whole restoration sets because of
        // internal generation of Cam-Files
        return false;
      }
    }
    /// <summary>
    /// function used to find out if this interop object is dll-based interop or exe-based
    /// </summary>
    public override bool InterOpIsDllBased
    {
      get
      {
        // The module is reached through the wrapper and not loaded in-process, so this interop
        // reports itself as not DLL-based.
        return false;
      }
    }

    /// <summary>
    /// Flag that indicates that the CAM system is able to disconnect the connectors between crowns
    /// that might be located inside of multicrown-bridges.
    /// When set to False, no support. Crown will always be connected to eachother.
    /// When set to True, support, means that connectors may be opend. 
    /// </summary>
    public override bool? DisconnectAfterMillingMultiType
    {
      get { return ApplicationSettings.NestingInterop3SupportConnectorMultiType; }
    }


    /// <summary>
    /// is this interop object really available
    /// 
    /// </summary>
    public override bool IsAvailable
    {
      get
      {
        return _IsAvailable;
      }
    }

    /// <summary>
    /// Determines if the CAM system is able to option a list of possible reconstruction strategies
    /// and to iterate over them until a valid result has been calculated. When set to True,
    /// the CAM system is always provided a comma separated list of strategies. This list is either
    /// the users strategy list or a predefined list based on the machine.
    /// When set to False, only the first strategy will be used. (default, not overridable)
    /// </summary>
    public override bool RunInteropWithMultipleStrategiesSupported
    {
      get
      {
        // Without an available module no strategy list is offered, whatever the application
        // setting says.
        if (!this.IsAvailable)
        {
          return false;
        }

        return ApplicationSettings.NestingCAMAllowReconstructionStrategies;
      }
    }


    /// <summary>
    /// Overriding this property shows the GUI whether strategyfile has been finally eligible for this interop or not.
    /// </summary>
    public override bool RunInteropRequiresStrategyFileEntry
    {
      get
      {
        return ApplicationSettings.NestingInterop3RequiresStrategyFileEntry;
      }
    }


    /// <summary>
    /// Async Kills run
    /// </summary>
    /// <param name="proc"></param>
    public override void KillProcessAsync(RunCNCProcess proc)
    {
      if (proc == null)
      {
        return;
      }

      // Only runs started by this interop carry this info type; any other info object is ignored.
      var interopInfo = proc.nip as NestingInterOpProcessInfo1;
      if (interopInfo == null)
      {
        return;
      }

      // error result - do not proceed
      if (
        interopInfo.NestingRunCNCRetVal == NestingRunCNCRetVal.CNCModule_InitializationError
        || interopInfo.RunCNCThreadID == 0
        )
      {
        return;
      }

      // we have been hurt and betrayed, lets kill it all
      interopInfo._cancelAllProgresses = true;

      // kill all pending processes
      var nestingToInterop3 = interopInfo.NestingToInterop3;

      // nothing to do - return
      if (nestingToInterop3 == null)
      {
        return;
      }

      // kill all child processes on any instance that has an alive one
      lock (nestingToInterop3)
      {
        nestingToInterop3.KillAllChildProcesses();
      }

      // wait 1000ms before troubles will arise
      System.Threading.Thread.Sleep(1000);

      // if the process is closed, return
      if (nestingToInterop3.IsRunning == false)
      {
        return;
      }

      // wait some seconds more and then throw exception
      try
      {
        // wait up to 30sec more
        for (int c = 0; c < 30; c++)
        {
          if (nestingToInterop3.IsRunning == false)
          {
            return;
          }

          System.Threading.Thread.Sleep(1000);
        }
      }
      finally
      {
        if (nestingToInterop3.IsRunning)
        {
          throw new Exception();
        }
      }
    }

    /// <summary>
    /// Import of external Files
    /// </summary>
    /// <param name="inputFileName"></param>
    /// <param name="outputFileName"></param>
    /// <param name="args"></param>
    /// <returns></returns>
    public override bool ImportExternalFile(string inputFileName, string outputFileName, ImportExternalToothFileParams args)
    {
      // The lock keeps this in step with other users of the shared sync object, although no import
      // is supported and false is always returned.
      lock (NestingInterop3.SyncObject)
      {
        // we do not know what to do here
        return false;
      }
    }


    /// <summary>
    /// Welnodor internal interop value that holds information whether any CNC system has to initially subtract mounting object (block).
    /// </summary>
    public override bool NeedOriginalMaterialBlock
    {
      get
      {
        return true; // we need the block
      }
    }

    /// <summary>
    /// Default display string of this interop.
    /// </summary>
    protected override string InteropDisplayStringDefault
    {
      get
      {
        return "calvezaInterop3";
      }
    }

    #region perform run
    /// <summary>
    /// perform run to generate NC-data with interop
    /// </summary>
    /// <param name="procInfo"></param>
    public override void RunCNCInterop(
      RunCNCProcess procInfo
    )
    {
      var nip = new NestingInterop3.NestingInterOpProcessInfo1();
      procInfo.nip = nip;
      // The result starts as an initialization error so that a kill request arriving before the
      // module is invoked is ignored.
      nip.NestingRunCNCRetVal = NestingRunCNCRetVal.CNCModule_InitializationError;
      // A non-zero thread id marks the run as started for KillProcessAsync.
      nip.RunCNCThreadID = GetCurrentThreadId();

      Trace.WriteLine(
        $"NestingInterop3.RunCNCInteropInitializing."
        + $"NestingInterOpProcessInfo("
        + $"RunCNCThreadID={nip.RunCNCThreadID}, "
        + $"InputFileName=\"{procInfo.InputFileName}\", "
        + $"OutputFileName=\"{procInfo.OutputFileName}\")"
        );

    try
      {
        bool allGenerateMultipartStrategies = false;
        // Multi-part strategies are used only when the setting allows them; the caller's
        // AllowMultiPartStrategy can then switch them off or on, but cannot enable them when the
        // setting is off.
        if (DentalData.Config.ApplicationSettings.NestingInterop3SupportMultiPart)
        {
          allGenerateMultipartStrategies = true;
          //check if the caller is NOT overriding the default
          if (procInfo.AllowMultiPartStrategy.HasValue)
          {
            allGenerateMultipartStrategies = procInfo.AllowMultiPartStrategy.Value;
          }
        }
        var nestingToInterop3 = allGenerateMultipartStrategies ? (NestingToInterop3)new NestingToInterop3MultiPart() : new NestingToInterop3();

        var args = new string[6];

        // A leftover output file is removed first, because the result state is later decided by
        // whether this file exists.
        if (File.Exists(procInfo.OutputFileName))
        {
          try
          {
            File.Delete(procInfo.OutputFileName);
          }
          catch (Exception exc)
          {
            // A locked old output file aborts the run and ends up reported as a communication
            // error by the catch block below.
            throw new Exception("Error: Could not delete existing output file:" + procInfo.OutputFileName, exc);
          }
        }

        if (procInfo.TryToCreateSimulationFile)
        {
          // try to create simulation file
          nestingToInterop3.CreateSimulationFile = true;
        }

        // The argument order, input, output, blank, strategy, machine and extra arguments, is
        // positional and must match what Run expects.
        args[0] = procInfo.InputFileName;
        args[1] = procInfo.OutputFileName;
        args[2] = procInfo.MaterialBlockBeforeStampOut;
        args[3] = procInfo.StrategyName;
        // A null machine descriptor gives a null machine argument here, and the machine statistics
        // call below is skipped for it.
        args[4] = procInfo.MachineDescriptor == null ? null : procInfo.MachineDescriptor.MachineNameInterop;

        var interop3Args = CNCInteropSettings.InterOpArguments;

        // Strategy parameters are appended after the configured interop arguments and separated by
        // a space; with no configured arguments the result starts with a space.
        if (procInfo.StrategyParameters != null)
        {
          if (interop3Args == null)
          {
            interop3Args = "";
          }

          interop3Args = interop3Args + " " + procInfo.StrategyParameters;
        }

        args[5] = interop3Args;

        nestingToInterop3.forceCreateCapingSurfacesForCrowns = ApplicationSettings.NestingInterop3AlwaysCreateCapingSurfacesForCrowns;

        // attach progress callbacks
        nestingToInterop3.OnProgressEvent += new NestingToInterop3.OnProgressEventHandler(((NestingInterOpProcessInfo1)procInfo.nip).NestingToInterop3_OnProgressEvent);
        // The handlers are attached to the info object before Run, so progress is reported during
        // the whole calculation.
        nestingToInterop3.OnTextMessageEvent += new NestingToInterop3.OnTextMessageEventHandler(((NestingInterOpProcessInfo1)procInfo.nip).NestingToInterop3_OnTextMessageEvent);

        // store as current interop
        nip.NestingToInterop3 = nestingToInterop3;

        ExoAppInfo.StatisticsLogUsage("Nesting.Interop3.RunCNC");
        // From here on the run counts as invoked, so KillProcessAsync will act on it.
        nip.NestingRunCNCRetVal = NestingRunCNCRetVal.CNCModule_InteropInvoked;
        if (procInfo.MachineDescriptor != null)
        {
          ExoAppInfo.StatisticsLogUsage("Nesting.Interop3.Machine." + procInfo.MachineDescriptor.MachineNameInterop);
        }

        procInfo.CNCFileInformation =
          nip.NestingToInterop3.Run(
            args,
            procInfo.RunCNCConstructions
          );

        // als es keine Exception wegen User-Break gab, aber wir das Flag gesetzt haben, Cancel als Resultwert setzen
        if (nip._cancelAllProgresses == true)
        {
          nip.NestingRunCNCRetVal = NestingRunCNCRetVal.CNCModule_UserBreak;
        }
        else
        {
          // Without a cancel, success is judged only by the presence of the output file, not by
          // any value Run returns.
          if (File.Exists(procInfo.OutputFileName))
          {
            nip.NestingRunCNCRetVal = NestingRunCNCRetVal.CNCModule_Ok;
          }
          else
          {
            nip.NestingRunCNCRetVal = NestingRunCNCRetVal.CNCModule_InternalError;
          }
        }
      }
      catch (Exception exc)
      {
        // After any failure a partial output file is removed so that it is never taken as a
        // result; errors while deleting are ignored.
        if (File.Exists(procInfo.OutputFileName))
        {
          try
          {
            File.Delete(procInfo.OutputFileName);
          }
          catch (Exception)
          {
            // ignore error
          }
        }

        // A user break is recognised directly or one level deep as an inner exception; deeper
        // nesting counts as a communication error.
        if (exc is UserBreakException)
        {
          // user break
          nip.NestingRunCNCRetVal = NestingRunCNCRetVal.CNCModule_UserBreak;
        }
        else if (exc != null && exc.InnerException is UserBreakException)
        {
          // wrapped user break
          nip.NestingRunCNCRetVal = NestingRunCNCRetVal.CNCModule_UserBreak;
        }
        else
        {
          // Something unknown happened
          nip.NestingRunCNCRetVal = NestingRunCNCRetVal.CNCModule_CommunicationError;
          // The module's collected text messages are added to the error text, so it shows what the
          // module printed before failing.
          nip._ErrorException = new RunCNCCalculationException(ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(exc)
            + Environment.NewLine
            + nip.NestingToInterop3?.TextMessagesCombinedAll, exc);
        }
      }
      finally
      {
        // The wrapper is always disposed and cleared here, so after the run KillProcessAsync finds
        // no wrapper and returns early.
        if (nip.NestingToInterop3 != null)
        {
          nip.NestingToInterop3.Dispose();
          nip.NestingToInterop3 = null;
        }
      }
    }
    #endregion

    /// <summary>
    /// determine whether this nestinginterop supports a work date configuration of a machine
    /// </summary>
    /// <param name="desc">machine config object</param>
    /// <param name="runConfigurationNow">if true, the configuration of the machine will be run now (depending on the state of the machine</param>
    /// <returns>true or false</returns>
    public override bool IsMachineConfigurable(MachineDescriptor desc, bool runConfigurationNow)
    {
      return false;
    }

    /// <summary>
    /// determine whether this nestinginterop supports a tool configuration of a machine
    /// </summary>
    /// <param name="desc">machine config object</param>
    /// <param name="runConfigurationNow">if true, the configuration of the machine will be run now (depending on the state of the machine</param>
    /// <returns>true or false</returns>
    public override bool IsMachineToolSetConfigurable(MachineDescriptor desc, bool runConfigurationNow)
    {
      // bad argument
      if (desc == null)
      {
        return false;
      }

      // machine is based onto a different interop object
      if (desc.NestingInteropInterface != this)
      {
        // A descriptor owned by another interop object is a configuration mismatch and throws
        // instead of returning false.
        throw new Exception("NestingInterop3-MachineDescriptorInconsistencies");
      }

      // no dll and no tool slot available
      if (this.IsAvailable == false || desc.ToolSlotCount <= 0)
      {
        return false;
      }

      // machine tool library not available or not shown
      if (
          this.SupportsCalvezaMachineToolLibrary == false
          || ApplicationSettings.NestingShowCalvezaMachineToolLibraryToUser == false
          || ApplicationSettings.NestingInterop3ShowCalvezaMachineToolLibraryToUser == false
        )
      {
        return false;
      }

      // for RunCNCNow
      if (runConfigurationNow)
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// InterOp supports WelnodorMachineToolLibrary
    /// </summary>
    public override bool SupportsCalvezaMachineToolLibrary
    {
      get
      {
        return DentalData.Config.ApplicationSettings.NestingInterop3SupportsCalvezaMachineToolLibrary;
      }
    }

    /// <summary>
    /// determain whether to run the CAM process if GUI is not available
    /// </summary>
    public override bool SupportRunCAMProcessWithoutGUI
    {
      get
      {
        return this._IsAvailable;
      }
    }

    /// <summary>
    /// Simulation file generator is available
    /// </summary>
    public override bool SimulationFileGeneratorAvailable
    {
      get
      {
        return DentalData.Config.ApplicationSettings.NestingInterop3SupportSimulation;
      }
    }

    /// <summary>
    /// Simulation file generator precision
    /// </summary>
    public override double SimulationFileGeneratorPrecision
    {
      get
      {
        return DentalData.Config.ApplicationSettings.NestingInterop3SimulationTolerance;
      }
      set
      {
        DentalData.Config.ApplicationSettings.NestingInterop3SimulationTolerance = value;
      }
    }

    /// <summary>
    /// SimulationFileGeneratorPrecisions
    /// </summary>
    public override List<double> SimulationFileGeneratorPrecisions
    {
      get
      {
        if (this.SimulationFileGeneratorAvailable == false)
        {
          return null;
        }

        var list = new List<double>();
        if (DentalData.Config.ApplicationSettings.NestingInterop3SimulationToleranceQualities != null)
        {
          foreach (var v in DentalData.Config.ApplicationSettings.NestingInterop3SimulationToleranceQualities)
          {
            // Duplicates, NaN and values of zero or less are dropped from the configured
            // qualities.
            if (list.Contains(v) == false && double.IsNaN(v) == false && v > 0)
            {
              list.Add(v);
            }
          }
        }

        // add current value if not available
        if (list.Contains(DentalData.Config.ApplicationSettings.NestingInterop3SimulationTolerance) == false
          && DentalData.Config.ApplicationSettings.NestingInterop3SimulationTolerance > 0)
        {
          list.Add(DentalData.Config.ApplicationSettings.NestingInterop3SimulationTolerance);
        }

        // Sorting then reversing gives descending order, for example 0.1, 0.05, 0.02.
        list.Sort();
        list.Reverse();
        return list;
      }
    }


    /// <summary>
    /// interop - constructor
    /// </summary>
    /// <param name="ownerWindowHandle"></param>
    /// <param name="interopSettings"></param>
    public NestingInterop3(IntPtr ownerWindowHandle, RunCNCSettings interopSettings)
      : base(ownerWindowHandle, interopSettings)
    {
      // With this interop disallowed, or with customer id 2, the module is never configured and
      // stays unavailable.
      if (DentalData.Config.ApplicationSettings.NestingCalvezaInterop3Allowed == false
        || Viewer.CustomerID == 2) // hard coded due to no user-mode neccessary
      {
        this._IsAvailable = false;
        return;
      }

      // Path and arguments are stored in static fields of the wrapper, so they apply to every
      // NestingToInterop3 created afterwards.
      NestingToInterop3.InteropPath = interopSettings.CNCInteropSettings.InterOpPath;
      NestingToInterop3.InteropArgs = interopSettings.CNCInteropSettings.InterOpArguments;

      // Availability is fixed when the object is built; later changes to the settings do not
      // change it.
      this._IsAvailable = NestingToInterop3.IsAvailable;

      if (this._IsAvailable)
      {
        // An empty configured path is filled with the wrapper's path, written back into the shared
        // settings object.
        if (string.IsNullOrEmpty(interopSettings.CNCInteropSettings.InterOpPath))
        {
          // copied from .exe-based path
          interopSettings.CNCInteropSettings.InterOpPath = NestingToInterop3.InteropPath;
        }

        if (string.IsNullOrEmpty(interopSettings.CNCInteropSettings.InterOpScriptDirectory))
        {
          // A missing script directory defaults to the relative name Scripts.
          interopSettings.CNCInteropSettings.InterOpScriptDirectory = @"Scripts";
        }
      }
    }

    /// <summary>
    /// gets the value from the application settings that is used
    /// for the ProductionProcessor's percentage simulation calculator as an int that represents a CustomPercentageCalculationMode enum value.
    /// </summary>
    public override int? ProductionProcessorCustomPercentageCalculationMode
    {
      get
      {
        return DentalData.Config.ApplicationSettings.NestingProductionProcessorCustomPercentageCalculationModeInterop3;
      }
    }


  }
}
