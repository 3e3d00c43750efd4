using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

using DentalConfig;
using DentalNesting.InterOp;

using File = System.IO.File;

namespace DentalNesting
{
    /// <summary>
    /// One CNC (tool path) calculation of a nesting file on a machine, run through the machine's
    /// interop (see NestingInteropInterface.RunCNCInterop), and the machine configuration it
    /// draws on: the RunCNCSettings files of the CAM providers with their machines and interops.
    /// </summary>
    public class RunCNCProcess
    {
        #region one calculation

        /// <summary>
        /// State of the interop run, set by the interop when the run starts.
        /// </summary>
        public NestingInterOpProcessInfo nip;

        /// <summary>
        /// Nesting file to calculate.
        /// </summary>
        public string InputFileName;

        /// <summary>
        /// NC file to write; its .cncInfo file is written next to it.
        /// </summary>
        public string OutputFileName;

        /// <summary>
        /// Machine to calculate for; its interop does the calculation.
        /// </summary>
        public MachineDescriptor MachineDescriptor;

        /// <summary>
        /// The blank as it was before any reconstruction was stamped out, if known.
        /// </summary>
        public string MaterialBlockBeforeStampOut;

        /// <summary>
        /// Strategy (script) file used for reconstructions whose strategy names none.
        /// </summary>
        public string StrategyName;

        /// <summary>
        /// Arguments appended to the interop arguments of the machine.
        /// </summary>
        public string StrategyParameters;

        /// <summary>
        /// Strategy selection per reconstruction; null calculates every reconstruction with the
        /// default strategy.
        /// </summary>
        public List<RunCNCConstruction> RunCNCConstructions;

        /// <summary>
        /// Null leaves the choice between single and multi part calculation to the interop's
        /// setting; true or false overrides it where multi part calculation is allowed.
        /// </summary>
        public bool? AllowMultiPartStrategy;

        /// <summary>
        /// Asks the interop to write a simulation mesh next to the NC file.
        /// </summary>
        public bool TryToCreateSimulationFile;

        /// <summary>
        /// Information about the written NC file, set by the interop after the calculation.
        /// </summary>
        public DentalNesting.CNCFileInformation.Information CNCFileInformation;

        public RunCNCProcess()
        {
        }

        public RunCNCProcess(MachineDescriptor machineDescriptor, string inputFileName, string outputFileName)
        {
            this.MachineDescriptor = machineDescriptor;
            this.InputFileName = inputFileName;
            this.OutputFileName = outputFileName;
        }

        /// <summary>
        /// Runs the calculation through the interop of the machine and returns its result. A
        /// machine without an available interop gives CNCModule_CouldNotBeFound without running.
        /// </summary>
        public NestingRunCNCRetVal Run()
        {
            NestingInteropInterface interop = this.MachineDescriptor != null ? this.MachineDescriptor.NestingInteropInterface : null;
            if (interop == null || !interop.IsAvailable)
            {
                return NestingRunCNCRetVal.CNCModule_CouldNotBeFound;
            }
            interop.RunCNCInterop(this);
            return this.nip != null ? this.nip.NestingRunCNCRetVal : NestingRunCNCRetVal.Unknown;
        }

        #endregion

        #region machine configuration

        private static readonly object _SyncObject = new object();
        private static List<MachineDescriptor> _MachineDescriptors = null;
        private static List<RunCNCSettings> _RunCNCSettings = null;

        /// <summary>
        /// All configured machines, loaded once: every RunCNCSettings file (an XML file with root
        /// element RunCNCSettings) in the configuration folder, the CAM folder
        /// (NestingCalvezaDirectory) and the folders directly below it. Each settings file gets
        /// the interop named by its CNCInteropSettings.ClassName and brings its machines: those
        /// listed in it and those in the MachineDescriptor files of its MachineDirectory.
        /// Settings whose engine build limits exclude this build are skipped. Empty when nothing
        /// is configured.
        /// </summary>
        public static List<MachineDescriptor> MachineDescriptors
        {
            get
            {
                lock (_SyncObject)
                {
                    if (_MachineDescriptors == null)
                    {
                        LoadMachineConfiguration();
                    }
                    return _MachineDescriptors;
                }
            }
        }

        /// <summary>
        /// The interop that can import external files in-process: the first available DLL-based
        /// interop of the configured CAM providers, or null.
        /// </summary>
        public static NestingInteropInterface NestingInteropInterfacesWithFileImport
        {
            get
            {
                lock (_SyncObject)
                {
                    if (_MachineDescriptors == null)
                    {
                        LoadMachineConfiguration();
                    }
                    foreach (RunCNCSettings settings in _RunCNCSettings)
                    {
                        NestingInteropInterface nif = settings.NestingInteropInterface;
                        if (nif != null && nif.IsAvailable && nif.InterOpIsDllBased)
                        {
                            return nif;
                        }
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// The configured machine with this long descriptor name (ignoring case), or null.
        /// </summary>
        public static MachineDescriptor GetMachineDescriptorByLongDescriptorName(string longDescriptorName)
        {
            if (string.IsNullOrEmpty(longDescriptorName))
            {
                return null;
            }
            return MachineDescriptors.FirstOrDefault(m => string.Equals(m.LongDescriptorName, longDescriptorName, StringComparison.InvariantCultureIgnoreCase));
        }

        private static void LoadMachineConfiguration()
        {
            var settingsList = new List<RunCNCSettings>();
            var machines = new List<MachineDescriptor>();

            foreach (string fileName in FindRunCNCSettingsFiles())
            {
                RunCNCSettings settings = null;
                try
                {
                    settings = Deserialize<RunCNCSettings>(fileName);
                }
                catch (Exception ex)
                {
                    ErrorReporting.HandleException(new DentalNestingConfigurationException("Error loading RunCNCSettings " + fileName, ex), false);
                    continue;
                }
                if (settings == null)
                {
                    continue;
                }
                settings.FileName = fileName;
                if (string.IsNullOrEmpty(settings.Name))
                {
                    settings.NameInternal = Path.GetFileNameWithoutExtension(fileName);
                }
                int build = BuildInfo.BuildNumberDay;
                if ((settings.MinEngineBuild.GetValueOrDefault(0) > 0 && build < settings.MinEngineBuild.Value) ||
                    (settings.MaxEngineBuild.GetValueOrDefault(0) > 0 && build > settings.MaxEngineBuild.Value))
                {
                    Trace.WriteLine("RunCNCSettings " + fileName + " skipped for engine build " + build);
                    continue;
                }
                if (settings.CNCInteropSettings == null)
                {
                    settings.CNCInteropSettings = new CNCInteropSettings();
                }
                settings.CNCInteropSettings.CNCInteropSettingsFileName = fileName;
                settings.NestingInteropInterface = CreateInterop(settings);
                settingsList.Add(settings);

                var settingsMachines = new List<MachineDescriptor>();
                if (settings.Machines != null)
                {
                    settingsMachines.AddRange(settings.Machines.Where(m => m != null));
                }
                foreach (string machineFile in FindMachineDescriptorFiles(settings))
                {
                    try
                    {
                        MachineDescriptor md = Deserialize<MachineDescriptor>(machineFile);
                        if (md != null)
                        {
                            md.MachineDescriptorFileName = machineFile;
                            settingsMachines.Add(md);
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorReporting.HandleException(new DentalNestingConfigurationException("Error loading MachineDescriptor " + machineFile, ex), false);
                    }
                }
                if (settings.Machines == null)
                {
                    settings.Machines = new List<MachineDescriptor>();
                }
                foreach (MachineDescriptor md in settingsMachines)
                {
                    md.RunCNCSettings = settings;
                    md.NestingInteropInterface = settings.NestingInteropInterface;
                    if (!settings.Machines.Contains(md))
                    {
                        settings.Machines.Add(md);
                    }
                    machines.Add(md);
                }
            }

            _RunCNCSettings = settingsList;
            _MachineDescriptors = machines;
        }

        /// <summary>
        /// XML files with root element RunCNCSettings in the configuration folder, the CAM folder
        /// and the folders directly below the CAM folder.
        /// </summary>
        private static List<string> FindRunCNCSettingsFiles()
        {
            var dirs = new List<string>();
            string configDir = DentalData.Config.ApplicationSettings.ConfigDir;
            if (!string.IsNullOrWhiteSpace(configDir))
            {
                dirs.Add(configDir);
            }
            string camDir = DentalData.Config.ApplicationSettings.NestingCalvezaDirectory;
            if (!string.IsNullOrWhiteSpace(camDir) && Directory.Exists(camDir))
            {
                dirs.Add(camDir);
                try
                {
                    dirs.AddRange(Directory.GetDirectories(camDir));
                }
                catch (Exception)
                {
                }
            }

            var files = new List<string>();
            foreach (string dir in dirs)
            {
                if (!Directory.Exists(dir))
                {
                    continue;
                }
                try
                {
                    foreach (string f in Directory.GetFiles(dir, "*.xml").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                    {
                        string full = Path.GetFullPath(f);
                        if (!files.Contains(full, StringComparer.OrdinalIgnoreCase) && HasRootElement(full, "RunCNCSettings"))
                        {
                            files.Add(full);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return files;
        }

        /// <summary>
        /// XML files with root element MachineDescriptor in the machine folder of the settings
        /// (CNCInteropSettings.MachineDirectory, relative to BaseDirectory or else to the folder
        /// of the settings file).
        /// </summary>
        private static List<string> FindMachineDescriptorFiles(RunCNCSettings settings)
        {
            var files = new List<string>();
            CNCInteropSettings cis = settings.CNCInteropSettings;
            if (cis == null || string.IsNullOrWhiteSpace(cis.MachineDirectory))
            {
                return files;
            }
            string dir = cis.MachineDirectory;
            if (!Path.IsPathRooted(dir))
            {
                string baseDir = !string.IsNullOrWhiteSpace(cis.BaseDirectory) ? cis.BaseDirectory : Path.GetDirectoryName(settings.FileName);
                if (!Path.IsPathRooted(baseDir))
                {
                    baseDir = Path.Combine(Path.GetDirectoryName(settings.FileName), baseDir);
                }
                dir = Path.Combine(baseDir, dir);
            }
            if (!Directory.Exists(dir))
            {
                return files;
            }
            foreach (string f in Directory.GetFiles(dir, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                if (HasRootElement(f, "MachineDescriptor"))
                {
                    files.Add(Path.GetFullPath(f));
                }
            }
            return files;
        }

        private static bool HasRootElement(string fileName, string rootName)
        {
            try
            {
                using (XmlReader xr = XmlReader.Create(fileName, new XmlReaderSettings() { DtdProcessing = DtdProcessing.Ignore, IgnoreComments = true }))
                {
                    return xr.MoveToContent() == XmlNodeType.Element && xr.LocalName == rootName;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static T Deserialize<T>(string fileName) where T : class
        {
            XmlSerializer xs = ConfigBase.GetXmlSerializer(typeof(T));
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return xs.Deserialize(fs) as T;
            }
        }

        /// <summary>
        /// The interop named by ClassName (a type derived from NestingInteropInterface, named with
        /// or without its namespace), made with the settings; null without a class name or when it
        /// cannot be made.
        /// </summary>
        private static NestingInteropInterface CreateInterop(RunCNCSettings settings)
        {
            string className = settings.CNCInteropSettings != null ? settings.CNCInteropSettings.ClassName : null;
            if (string.IsNullOrWhiteSpace(className))
            {
                return null;
            }
            className = className.Trim();
            Assembly assembly = typeof(NestingInteropInterface).Assembly;
            Type type = assembly.GetType(className, false, true)
                ?? assembly.GetType(typeof(NestingInteropInterface).Namespace + "." + className, false, true)
                ?? Type.GetType(className, false, true);
            if (type == null || !typeof(NestingInteropInterface).IsAssignableFrom(type) || type.IsAbstract)
            {
                ErrorReporting.HandleException(new DentalNestingConfigurationException("Unknown interop class " + className + " in " + settings.FileName), false);
                return null;
            }
            try
            {
                return (NestingInteropInterface)Activator.CreateInstance(type, IntPtr.Zero, settings);
            }
            catch (Exception ex)
            {
                ErrorReporting.HandleException(new DentalNestingConfigurationException("Error creating interop " + className + " for " + settings.FileName, ex), false);
                return null;
            }
        }

        /// <summary>
        /// Interactive: lets the user pick one of the machines; a single machine is taken without
        /// asking. Returns null when there is none or the user cancels.
        /// </summary>
        public static MachineDescriptor AskUserToSelectACompatibleMachine(string reason, List<MachineDescriptor> possibleMachineDescriptors)
        {
            if (possibleMachineDescriptors == null || possibleMachineDescriptors.Count == 0)
            {
                return null;
            }
            if (possibleMachineDescriptors.Count == 1)
            {
                return possibleMachineDescriptors[0];
            }

            using (Form form = new Form())
            using (Label label = new Label())
            using (ListBox list = new ListBox())
            using (Button ok = new Button())
            using (Button cancel = new Button())
            {
                form.Text = ConfigBase.Translation["Nesting.SelectCompatibleMachine"];
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ClientSize = new Size(420, 300);

                label.Text = reason ?? "";
                label.SetBounds(10, 10, 400, 40);

                list.SetBounds(10, 55, 400, 195);
                foreach (MachineDescriptor md in possibleMachineDescriptors)
                {
                    list.Items.Add(MachineDisplayName(md));
                }
                list.SelectedIndex = 0;

                ok.Text = ConfigBase.Translation["OK"];
                ok.DialogResult = DialogResult.OK;
                ok.SetBounds(250, 260, 75, 28);
                cancel.Text = ConfigBase.Translation["Cancel"];
                cancel.DialogResult = DialogResult.Cancel;
                cancel.SetBounds(335, 260, 75, 28);
                list.DoubleClick += (s, e) => { form.DialogResult = DialogResult.OK; };

                form.Controls.AddRange(new Control[] { label, list, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;

                if (form.ShowDialog() != DialogResult.OK || list.SelectedIndex < 0)
                {
                    return null;
                }
                return possibleMachineDescriptors[list.SelectedIndex];
            }
        }

        private static string MachineDisplayName(MachineDescriptor md)
        {
            if (md == null)
            {
                return "";
            }
            string name = md.MachineNameForDisplay;
            if (string.IsNullOrWhiteSpace(name))
            {
                name = md.LongDescriptorName;
            }
            return name ?? md.ToString();
        }

        #endregion

        #region files of a calculation

        /// <summary>
        /// Deletes a CNC file with the files written with it: .cncInfo, material icon and logo,
        /// collision thumbnail, APT output and simulation mesh. Files that cannot be deleted are
        /// reported and left.
        /// </summary>
        public static void DeleteCNCFile(string fnameCNC)
        {
            if (string.IsNullOrWhiteSpace(fnameCNC))
            {
                return;
            }
            string cncInfo = Path.ChangeExtension(fnameCNC, ".cncInfo");
            string infoBase = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(cncInfo)), Path.GetFileNameWithoutExtension(cncInfo));
            var files = new List<string>()
            {
                fnameCNC,
                cncInfo,
                infoBase + "-materialicon.png",
                infoBase + "-manufacturerlogo.png",
                fnameCNC + ".png",
                fnameCNC + ".apt_temp",
            };
            string simulation = FindSimulationFileForCNCFile(fnameCNC);
            if (simulation != null)
            {
                files.Add(simulation);
            }
            foreach (string f in files)
            {
                try
                {
                    if (File.Exists(f))
                    {
                        File.Delete(f);
                    }
                }
                catch (Exception ex)
                {
                    ErrorReporting.HandleException(new Exception("Could not delete file:" + f, ex), false);
                }
            }
            DentalNesting.CNCFileInformation.Information.InvalidateCNCFileInformationCache(cncInfo);
        }

        /// <summary>
        /// The simulation mesh written with a CNC file ("&lt;file&gt;.simulation&lt;extension&gt;"
        /// with the configured extension, else .stl, .obj or .off), or null when there is none.
        /// </summary>
        public static string FindSimulationFileForCNCFile(string fnameCNC)
        {
            if (string.IsNullOrWhiteSpace(fnameCNC))
            {
                return null;
            }
            var extensions = new List<string>();
            string configured = DentalData.Config.ApplicationSettings.NestingInteropSimulationMeshExtension;
            if (!string.IsNullOrWhiteSpace(configured))
            {
                extensions.Add(configured);
            }
            extensions.AddRange(new[] { ".stl", ".obj", ".off" });
            foreach (string ext in extensions)
            {
                string candidate = fnameCNC + ".simulation" + ext;
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Status file suffixes written next to the nesting queue file of each construction.
        /// </summary>
        private const string ProductionStatusRunning = ".production_running";
        private const string ProductionStatusCompleted = ".production_completed";
        private const string ProductionStatusFailed = ".production_failed";

        /// <summary>
        /// Marks the production of the calculated constructions next to their nesting queue files
        /// (the files they were saved to): while running, the line of this calculation (time,
        /// machine, CNC and .cncInfo file) is added to "&lt;file&gt;.production_running"; at the end
        /// that line is taken out again (the file removed when empty) and
        /// "&lt;file&gt;.production_completed" or "&lt;file&gt;.production_failed" is written,
        /// depending on whether the CNC file exists. Errors are reported, not thrown.
        /// </summary>
        public static void WriteInProductionQueueFilesIfRequired(MachineDescriptor machineDescriptorToUse, bool createOrAddIntoRunningOrPendingQueue, bool createCompletedOrFailedFile, string fnameCurrentCNCResultFileName, string fnameCNCInfo, DentalNesting.CNCFileInformation.Information information)
        {
            if (information == null || information.Constructions == null || string.IsNullOrWhiteSpace(fnameCurrentCNCResultFileName))
            {
                return;
            }
            string machine = machineDescriptorToUse != null ? machineDescriptorToUse.LongDescriptorName : "";
            string line = "CNC=" + fnameCurrentCNCResultFileName + ";CNCInfo=" + fnameCNCInfo + ";Machine=" + machine;

            foreach (string queueFile in information.Constructions.Select(c => c.NestingQueueFileName).Where(f => !string.IsNullOrWhiteSpace(f)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    string dir = Path.GetDirectoryName(Path.GetFullPath(queueFile));
                    if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                    {
                        continue;
                    }
                    string running = queueFile + ProductionStatusRunning;
                    if (createOrAddIntoRunningOrPendingQueue)
                    {
                        File.AppendAllText(running, DateTime.Now.ToString("s") + ";" + line + Environment.NewLine, Encoding.UTF8);
                    }
                    if (createCompletedOrFailedFile)
                    {
                        if (File.Exists(running))
                        {
                            var remaining = File.ReadAllLines(running, Encoding.UTF8).Where(l => !l.EndsWith(line, StringComparison.Ordinal) && l.Trim().Length > 0).ToList();
                            if (remaining.Count == 0)
                            {
                                File.Delete(running);
                            }
                            else
                            {
                                File.WriteAllLines(running, remaining, Encoding.UTF8);
                            }
                        }
                        bool completed = File.Exists(fnameCurrentCNCResultFileName);
                        string status = queueFile + (completed ? ProductionStatusCompleted : ProductionStatusFailed);
                        string other = queueFile + (completed ? ProductionStatusFailed : ProductionStatusCompleted);
                        if (File.Exists(other))
                        {
                            File.Delete(other);
                        }
                        File.WriteAllText(status, DateTime.Now.ToString("s") + ";" + line + Environment.NewLine, Encoding.UTF8);
                    }
                }
                catch (Exception ex)
                {
                    ErrorReporting.HandleException(new Exception("Could not write production status for " + queueFile, ex), false);
                }
            }
        }

        /// <summary>
        /// Starts the production software of the machine without arguments unless a process of
        /// that program already runs, and waits up to 10 s until it is ready.
        /// </summary>
        public static void RunProductionSoftwareWithoutArgumentsWhenItsNotRunning(MachineDescriptor machineDescriptor)
        {
            if (machineDescriptor == null || !machineDescriptor.HasProductionExecutable)
            {
                return;
            }
            string exe = machineDescriptor.ProductionExecutable;
            try
            {
                string processName = Path.GetFileNameWithoutExtension(exe);
                Process[] running = Process.GetProcessesByName(processName);
                try
                {
                    if (running.Length > 0)
                    {
                        return;
                    }
                }
                finally
                {
                    foreach (Process p in running)
                    {
                        p.Dispose();
                    }
                }

                var psi = new ProcessStartInfo(exe)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(exe),
                };
                using (Process started = Process.Start(psi))
                {
                    if (started == null)
                    {
                        return;
                    }
                    try
                    {
                        started.WaitForInputIdle(10000);
                    }
                    catch (InvalidOperationException)
                    {
                        // no message loop (console program): give it a moment to start
                        started.WaitForExit(2000);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorReporting.HandleException(new Exception("Could not start production software " + exe, ex), true);
            }
        }

        #endregion
    }
}
