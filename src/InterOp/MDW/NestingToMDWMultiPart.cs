/*
 * Converts a nested material-block file holding several reconstructions into one multi-part CAM
 * job and runs an external interop executable on it once. Run loads and filters the
 * reconstructions and picks a machine descriptor. It then calls AddReconstruction for each
 * remaining reconstruction. Each call writes meshes, supports, stabilizers, containment curves and
 * a curves.mwd text file into its own folder and appends one Part to a shared PartDef. That
 * PartDef must be complete before partdef.xml is written and passed to the process. After the
 * process exits, Run merges per-part statistics, collision reports and deviations into a single
 * Information object and writes the .cncInfo file. It then copies or encrypts the calculated
 * result to the requested output path. A kill flag is polled between stages, and the outer
 * handlers delete partial outputs and stop child processes on every exit.
 */
namespace DentalNesting.InterOp.MDW
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Runtime.CompilerServices;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Threading;
	using System.Xml.Serialization;
	using DentalBaseDotNet;
	using DentalNesting.CNCFileInformation;
	using DentalConfig;
	using DentalConfig.CAM;
	using DentalConfig.Utils;
	using welnodor.Maintenance;
	using GreenBody = DentalBaseDotNet.GreenBody;
	using static DentalData.Config;
	using File = System.IO.File;
	using Process = System.Diagnostics.Process;

	/// <summary>
	/// </summary>
	public class NestingToMDWMultiPart : NestingToMDW
	{
		/// <summary>
		/// </summary>
		/// <param name="args">Arguments: 1st=.vap/.v_proj file, 2nd=output.nc-file, 3rd=original blank, 4th=strategy file name, 5th=machine-name.</param>
		/// <returns>TRUE if the calculation finished successfully</returns>
		public override Information Run(string[] args, List<RunCNCConstruction> RunCNCConstructions)
		{
			// These four are declared outside the try so that the catch block can delete
			// half-written outputs and the finally block can release the synchronizer.
			// resInformation is also attached to several thrown exceptions, so callers get the
			// statistics gathered so far.
			Information resInformation = null;
			string cncInfoFilename = null;
			string resultFilename = null;
			string simulationMeshDefaultFilename = null;
			// Holds a DAccessSynchronizer only while the calculation process starts and begins
			// reporting progress. Every path that leaves the method disposes it, including the
			// outer finally.
			DAccessSynchronizer di = null;
			try
			{
				// _IsRunning is a counter, not a flag. It goes up here and down in the outer
				// finally, so it stays balanced even when a UserBreakException or calculation
				// error leaves early.
				_IsRunning++;
				// This is the first of many identical kill checks between stages. Each one throws
				// UserBreakException, which the outer catch logs before deleting partial output
				// files and rethrowing.
				if (_KillReceived)
				{
					throw new UserBreakException();
				}

				// These are placeholder progress totals of 0 of 1. The real budget can only be
				// computed after the reconstructions have been loaded and filtered.
				NumberOfMainStepsDone = 0;
				NumberOfMainStepsToDo = 1;

				// Fewer than five arguments abort before any file is deleted or created.
				if (args.Length < 5)
				{
					throw new RunCNCCalculationException("Invalid Program Arguments. 1st argument=.obj file, 2nd argument=output.cnc-file,3rd argument=materialBlock.obj, 4th argument=strategy file name, 5th argument=machine-name ");
				}

				// The interop executable must exist because it is started later as the calculation
				// process, with its directory also giving the default script location.
				string interopPath = InteropPath;
				if (interopPath == null || interopPath == "" || !File.Exists(interopPath))
				{
					throw new RunCNCCalculationException("Interop not found: " + interopPath);
				}

				// This is only the starting script. Each reconstruction copies it into
				// scriptPath2, which a strategy file may replace and which is then resolved
				// against the machine descriptor.
				string scriptPath = Path.GetDirectoryName(InteropPath) + @"\Scripts\welnodor.xml";
				// An empty fifth argument keeps "DefaultMachine", which then has to match a
				// descriptor by name or falls through to the first descriptor.
				string strMachineName = "DefaultMachine";
				if (args.Length >= 5 && args[4] != "")
				{
					strMachineName = args[4];
				}

				// use the first script (this one may be changed again in the loop below!):
				if (args.Length >= 4)
				{
					scriptPath = args[3];
				}
				
				if (_KillReceived)
				{
					throw new UserBreakException();
				}

				string nestingFileName = args[0];
				if (!File.Exists(nestingFileName))
				{
					throw new RunCNCCalculationException("Could not find file: " + nestingFileName);
				}
				
				this.SendTextMessage("Using file:" + nestingFileName, 1);

				// Old outputs are removed before any work starts, so a file left by an earlier run
				// can never be mistaken for this run's result. Any delete failure aborts the run.
				resultFilename = args[1];
				RunCNCProcess.DeleteCNCFile(resultFilename);
				// Built by plain concatenation. For example, "out.nc" becomes "out.nc.simulation"
				// followed by the configured extension. Every simulated part later writes into
				// this same file name.
				simulationMeshDefaultFilename = resultFilename + ".simulation" + DentalData.Config.ApplicationSettings.NestingInteropSimulationMeshExtension;
				if (File.Exists(resultFilename))
				{
					try
					{
						File.Delete(resultFilename);
					}
					catch (Exception ex)
					{
						throw new RunCNCCalculationException("Could not delete file:" + resultFilename, ex);
					}
				}
				// ChangeExtension swaps the last extension: "C:\jobs\a.nc" becomes
				// "C:\jobs\a.cncInfo". This file is rewritten after each part's statistics are
				// merged.
				cncInfoFilename = Path.ChangeExtension(resultFilename, ".cncInfo");
				if (File.Exists(cncInfoFilename))
				{
					try
					{
						File.Delete(cncInfoFilename);
					}
					catch (Exception ex)
					{
						throw new RunCNCCalculationException("Could not delete file:" + cncInfoFilename, ex);
					}
				}
				// The collision thumbnail sits beside the result as result + ".png". It is passed
				// by ref to thumbnail creation later, which may replace the name.
				string collisionThumbNail = resultFilename + ".png";
				if (File.Exists(collisionThumbNail))
				{
					try
					{
						File.Delete(collisionThumbNail);
					}
					catch (Exception ex)
					{
						throw new RunCNCCalculationException("Could not delete file:" + collisionThumbNail, ex);
					}
				}

				if (_KillReceived)
				{
					throw new UserBreakException();
				}

				// All intermediate files go under this folder: partdef.xml, per-part subfolders,
				// the result, stats, logs and the progress file. The calculation process also runs
				// with it as its working directory.
				string fnameEverythingOutputFolder = CreateOutputDirectory(nestingFileName);

				// These lists live on the instance, so they are cleared to keep entries from a
				// previous Run call out of this one.
				_CollisionOutputMeshFileNames.Clear();

				// Any error while preparing the debug log is swallowed so that logging can never
				// stop a calculation. When logging is off, the log file name is cleared.
				if (SendLogMessageShouldDoSomething)
				{
					_SendLogMessageAllLines.Clear();
					DebugOutputLogFileNameForWelnodor = fnameEverythingOutputFolder + "\\debug_NestingToMDW.log";
					try
					{
						if (File.Exists(DebugOutputLogFileNameForWelnodor))
						{
							File.Delete(DebugOutputLogFileNameForWelnodor);
						}
						SendLogMessage("Initialize DebugOutputLogFileNameForWelnodor: " + DebugOutputLogFileNameForWelnodor + " on " + StartTime.ToString() + " MULTIPART ENABLED Version:" + Assembly.GetEntryAssembly().GetName().Version.Build.ToString() + " BuildInfo: " + BuildInfo.BuildSystemString);
						SendLogMessage("NestingInputFile(" + nestingFileName + ")");
						SendLogMessage("NestingOutputFolder(" + fnameEverythingOutputFolder + ")");
					}
					catch (Exception)
					{
					}
				}
				else
				{
					DebugOutputLogFileNameForWelnodor = null;
				}

				if (_KillReceived)
				{
					throw new UserBreakException();
				}
				// The command line is written as the arguments joined by spaces, plus start time
				// and build information. Write errors are ignored.
				if (DentalData.Config.ApplicationSettings.NestingInterop2DebugFlags != 0)
				{
					try
					{
						using (StreamWriter sw = new StreamWriter(fnameEverythingOutputFolder + "\\debug_cmdline.txt"))
						{
							string str = "";
							foreach (string str1 in args)
							{
								str += str1 + " ";
							}
							sw.WriteLine(str);
							sw.WriteLine("Called on " + StartTime.ToString());
							sw.WriteLine("Version:" + Assembly.GetEntryAssembly().GetName().Version.Build.ToString() + " BuildInfo: " + BuildInfo.BuildSystemString);
							sw.WriteLine("NestingInputfile:" + nestingFileName);
							sw.WriteLine("NestingOutputfolder:" + fnameEverythingOutputFolder);
						}
					}
					catch (Exception)
					{
					}
				}
				
				if (_KillReceived)
				{
					throw new UserBreakException();
				}
				this.SendTextMessage("Creating temporary Nesting ... ", 1);
				// Creation failures are rewrapped so the caller always sees a
				// RunCNCCalculationException.
				try
				{
					_NestingOnDemand = new Nesting(true, null); 
				}
				catch (Exception ex)
				{
					throw new RunCNCCalculationException("Error creating Nesting()", ex);
				}

				if (_KillReceived)
				{
					throw new UserBreakException();
				}

				// Both lists are only used after the calculation, to render the collision or
				// reconstruction thumbnail. viewerObjects gets each part with its supports and
				// stabilizer, and the other list gets the containment curve meshes.
				var containmentCurveViewerObjects = new List<ViewerObject>();
				var viewerObjects = new List<ViewerObject>();

				this.SendTextMessage("Importing Reconstructions from file ... ", 1);
				if (_KillReceived)
				{
					throw new UserBreakException();
				}
				List<Reconstruction> recos = null;
				MaterialBlock mb = null;
				try
				{
					// The null and empty checks throw inside this try. The catch then rewraps them
					// with the input file name, so their text ends up as the inner exception.
					recos = FixedReconstructions.ImportReconstructionsFromMaterialBlockFile(Nesting, true, nestingFileName, out mb, false, false, true, true);

					if (recos == null)
					{
						throw new RunCNCCalculationException("recos==null");
					}
					if (recos.Count == 0)
					{
						throw new RunCNCCalculationException("recos empty");
					}
				}
				catch (Exception ex)
				{
					throw new RunCNCCalculationException("FixedReconstructions.ImportReconstructionsFromMaterialBlockFile failed for fnameobj:" + nestingFileName, ex);
				}
				if (mb != null)
				{
					// The block's file name is pointed at the nesting input so that PartDef blank
					// information and later consumers record where it came from.
					mb.FileName = nestingFileName;
				}

				// look for right machine descriptor
				MachineDescriptor machineDescriptor = null;
				// If the block records the descriptor it was written for, the requested machine
				// name must equal its long name, interop name or machine name, ignoring case, or
				// the import fails with a mismatch. Otherwise the installed descriptors are
				// searched.
				if (mb.MachineDescriptorOnWrite != null)
				{
					MachineDescriptor mda = mb.MachineDescriptorOnWrite;
					if (mda != null)
					{
						// The interop and machine names use null-conditional access, so a
						// descriptor without them simply fails that comparison instead of
						// throwing.
						if (String.IsNullOrEmpty(strMachineName) || strMachineName.ToLowerInvariant() == mda.LongDescriptorName.ToLowerInvariant() || strMachineName.ToLowerInvariant() == mda.MachineNameInterop?.ToLowerInvariant() || strMachineName.ToLowerInvariant() == mda.MachineName?.ToLowerInvariant())
						{
							machineDescriptor = mda;
						}
						else
						{
							throw new NestingDataImportException("MachineType-Mismatch( MachineNameOnWrite=" + mda?.ToString() + " cncMachineName=" + strMachineName);
						}
					}
				}
				else
				{
					if (strMachineName != null && strMachineName != "")
					{
						try
						{
							// This runs three passes in priority order: long descriptor name, then
							// machine name, then interop name, all compared case-insensitively,
							// with the first hit winning. For example, a request for "m5x" that
							// matches no long name but equals MachineName "M5X" is chosen in the
							// second pass.
							List<MachineDescriptor> mds = RunCNCProcess.MachineDescriptors;
							bool isFound = false;
							foreach (MachineDescriptor s in mds)
							{
								if (s.LongDescriptorName.ToLowerInvariant() == strMachineName.ToLowerInvariant())
								{
									isFound = true;
									machineDescriptor = s;
									break;
								}
							}
							if (!isFound)
							{
								foreach (MachineDescriptor s in mds)
								{
									if (s.MachineName.ToLowerInvariant() == strMachineName.ToLowerInvariant())
									{
										isFound = true;
										machineDescriptor = s;
										break;
									}
								}
							}
							if (!isFound)
							{
								foreach (MachineDescriptor s in mds)
								{
									if (s.MachineNameInterop != null && s.MachineNameInterop.ToLowerInvariant() == strMachineName.ToLowerInvariant())
									{
										isFound = true;
										machineDescriptor = s;
										break;
									}
								}
							}
							// When no name matches, the first installed descriptor is taken. With
							// an empty list, machineDescriptor stays null and the run continues
							// with a null descriptor.
							if (!isFound)
							{
								if (mds.Count > 0)
								{
									machineDescriptor = mds[0];
								}
							}

						}
						catch (Exception ex)
						{
							throw new RunCNCCalculationException("Could not find machine descriptor for machine:" + strMachineName, ex);
						}
					}
				}
				// MachineDescriptorOnWrite is only filled from the nesting's current descriptor
				// when it was not already set. Later code uses it for the encryption interface,
				// blank information and the result file extension.
				Nesting.SetCurrentMachineDescriptor(machineDescriptor, null);
				SendLogMessageForNestingParameters(Nesting);
				if (MachineDescriptorOnWrite == null)
				{
					MachineDescriptorOnWrite = Nesting.CurrentMachineDescriptor;
				}

				// Encryption is used only when the descriptor's CAM interface has this type. In
				// internal builds (CustomerID 0) its initialisation can be switched off by a
				// setting. A failed or crashing initialisation is reported but not fatal: the
				// interface is set to null, and the result later falls back to a plain file copy.
				CAMMachineEncryptDecryptCNCInterface camMachineInterface = null;
				if (MachineDescriptorOnWrite != null)
				{
					camMachineInterface = MachineDescriptorOnWrite.CAMMachineInterface as CAMMachineEncryptDecryptCNCInterface;
					if (camMachineInterface != null)
					{
						// Call init first
						if (Viewer.CustomerID != 0 || !ApplicationSettings.NestingInterop2DisableCAMMachineInterfaceEncryptionInInternalBuilds)
						{
							try
							{
								SendLogMessage("Init DCNCInterface...");
								if (!camMachineInterface.InitCAMMachineEncryptDecryptCNCInterface())
								{
									throw new Exception("InitCAMMachineEncryptDecryptCNCInterface returned false");
								}
								SendLogMessage("Init DCNCInterface succeded");
							}
							catch (Exception ex)
							{
								SendLogMessage("Init DCNCInterface crashed");
								camMachineInterface = null;
								// error occured
								HandleException(new Exception("InitCAMMachineEncryptDecryptCNCInterface crash", ex), false);
							}
						}
					}
				}
				// For CustomerID 8 the interface is mandatory, so the run stops here rather than
				// producing an unencrypted result.
				if (camMachineInterface == null && Viewer.CustomerID == 8)
				{
					throw new RunCNCCalculationException("CAMMachineEncryptDecryptCNCInterface missing");
				}
				// This becomes true only when statistics were read from the decrypted result
				// stream. Together with a tags stream, it is a precondition for writing the
				// encrypted output.
				bool statisticsCorrectlyAvailable = false;
				// Statistics on multipart info
				resInformation = new Information(Nesting.CurrentMachineDescriptor);

				// remove unused recos (collider, stabilizer)
				Dictionary<Reconstruction, RunCNCConstruction> recoToRunCNCConstruction = new Dictionary<Reconstruction, RunCNCConstruction>();

				// RemoveAt shifts the next element into slot i, so i is decremented to visit it.
				// Stabilizers and colliders always leave the list. Other reconstructions are kept
				// or dropped by matching their NID against RunCNCConstructions. That matching only
				// happens when a non-empty list was passed; otherwise every remaining
				// reconstruction stays and maps to null.
				for (int i = 0; i < recos.Count; i++)
				{
					Reconstruction r = recos[i];
					if (r is Stabilizer || r is ColliderReconstruction)
					{
						recos.RemoveAt(i);
						i--;
					}
					else
					{
						int NestingCalculationRequestID = -1;
						if (r.PartsInGlobalCS.Count > 0)
						{
							// The NID comes from mesh data keyed by the first global part's
							// SubObjectID. For example, SubObjectID 3 reads "SubObject_NID_3". A
							// missing value gives 0, which still takes part in matching, while a
							// reconstruction without parts keeps -1 and skips matching.
							NestingCalculationRequestID = r.GetMeshData_Int("SubObject_NID_" + r.PartsInGlobalCS[0].SubObjectID).GetValueOrDefault(0);
						}
						RunCNCConstruction runCNCCon = null;
						if (NestingCalculationRequestID >= 0 && RunCNCConstructions != null && RunCNCConstructions.Count > 0)
						{
							foreach (RunCNCConstruction rco in RunCNCConstructions)
							{
								if (rco.NID == NestingCalculationRequestID)
								{
									runCNCCon = rco;
									break;
								}
							}
							if (runCNCCon == null || runCNCCon.IgnoreDuringCalculation)
							{
								// not part of this calculation, just remove it
								recos.RemoveAt(i);
								i--;
								continue;
							}

						}
						// The mapping is stored even when runCNCCon is null, so the per-part loop
						// can read a strategy whenever one exists.
						recoToRunCNCConstruction[r] = runCNCCon;

					}
				}
				if (_KillReceived)
				{
					throw new UserBreakException();
				}

				this.SendTextMessage("----", 0);
				this.SendTextMessage("Sucessfully loaded " + recos.Count + " Reconstructions from:" + nestingFileName, 0);

				// Progress is budgeted in weighted steps. With 3 reconstructions, the total is 5 +
				// 3·6 + 2 + 100 + 5 = 130, and loading is marked half done at 2. The 100
				// calculation steps map one-to-one onto the percentage reported by the process.
				double numMainStepsNestingLoad = 5.0;
				double numMainStepsPerReco = 6.0;
				double numMainStepsWriteFile = 2.0;
				double numMainStepsCalculation = 100.0;
				double numMainStepsCompletelyPostProcessed = 5.0;
				NumberOfMainStepsToDo = (int)(numMainStepsNestingLoad + recos.Count * numMainStepsPerReco + numMainStepsWriteFile + numMainStepsCalculation + numMainStepsCompletelyPostProcessed);
				NumberOfMainStepsDone = (int)(numMainStepsNestingLoad * 0.5);
				CurrentPercentage = 0;


				// This holds the blank mesh path every part copies into its folder. Null means no
				// blank has been written yet.
				string mbBlankStlOrig = null;
				// In internal builds, a confidential block or reconstruction switches
				// MeshFileExtension to the crypto extension. That change affects every mesh file
				// written later in this run, including the blank and each part's reco mesh.
				if (Viewer.CustomerID == 0 &&
					mb != null &&
					(mb.IsConfidential ||
						recos.Any(r => r.IsConfidential)))
				{
					// internal confidential build mode: write crypto file
					if (!String.IsNullOrEmpty(ApplicationSettings.NestingCryptoExtension))
					{
						MeshFileExtension = ApplicationSettings.NestingCryptoExtension;
					}
				}

				// write original blank
				if (args.Length > 2)
				{
					// The assignment inside the call fixes the target path to "blank" plus the
					// extension in the output folder. If writing the pre-stamp-out blank fails,
					// the path is reset to null so that the current block is written below
					// instead.
					string fnameOriginalBlankSTL = args[2];
					if (!WriteOriginalMaterialBlankBeforeStampOut(Nesting, mb, fnameOriginalBlankSTL, mbBlankStlOrig = fnameEverythingOutputFolder + "\\blank" + MeshFileExtension))
					{
						mbBlankStlOrig = null;
					}
				}

				if (_KillReceived)
				{
					throw new UserBreakException();
				}

				// As a fallback, the current, already stamped-out block is saved to the same blank
				// path. A save failure here is fatal.
				if (mb != null && mbBlankStlOrig == null)
				{
					SendLogMessage("Warning: Original blank before all stamp outs is NOT used, instead the current blank is used.");
					if (mb.SaveToFile(MeshFileExtensionFormat, mbBlankStlOrig = fnameEverythingOutputFolder + "\\blank" + MeshFileExtension) != RetVal.OK)
					{
						throw new RunCNCCalculationException("Error Writing " + mbBlankStlOrig);
					}
				}
				// This collapses doubled separators. For example, a folder ending in "\" joined
				// with "\blank.stl" gives "out\\blank.stl", which becomes "out\blank.stl".
				if (mbBlankStlOrig != null)
				{
					mbBlankStlOrig = mbBlankStlOrig.Replace(@"\\", @"\");
				}

				// The merged Information is seeded with the blank, material GUID, holder and start
				// time before any part is processed. Per-part constructions and statistics are
				// then added to it.
				resInformation.Blank.SetBlank(mb);
				resInformation.GUIDMaterial = mb.MaterialBlockMaterialGuid;
				resInformation.BlankHolder.SetBlankHolder(mb);
				resInformation.File.SetFile(StartTime);
				if (mb != null && !string.IsNullOrWhiteSpace(mb.MaterialDescriptor))
				{
					ExoAppInfo.StatisticsLogUsage("Nesting.Interop2.MaterialBlock.Descriptor_" + mb.MaterialDescriptor);
					ExoAppInfo.StatisticsLogUsage("Nesting.Interop2.MaterialBlock.Type_" + mb.MaterialType);
					if (mb.IsPremillAbutment)
					{
						ExoAppInfo.StatisticsLogUsage("Nesting.Interop2.MaterialBlock.IsPremillAbutment");
					}
				}
				NumberOfMainStepsDone = (int)numMainStepsNestingLoad;



				// One PartDef collects one Part per reconstruction. It is serialised to
				// partdef.xml and handed to the calculation with -part:.
				PartDef partdef = new PartDef();
				// Get Blank-Info
				if (ApplicationSettings.NestingInterop2ProvideBlankInformation)
				{
					partdef.BlankInformation = new Blank();
					partdef.BlankInformation.SetBlank(mb);
					partdef.NestingMaterialBlockFileName = mb.FileName;
					MachineDescriptor MDOnWrite = MachineDescriptorOnWrite;
					if (MDOnWrite != null)
					{
						partdef.NestingMachineNameInterop = MDOnWrite.MachineNameInterop;
						partdef.NestingMachineNameGeneric = MDOnWrite.MachineNameGeneric;
						partdef.NestingMachineNameForDisplay = MDOnWrite.MachineNameForDisplay;
						partdef.NestingMachineNameTranslated = MDOnWrite.MachineNameTranslated;
						partdef.NestingCAMProviderName = MDOnWrite.CamProviderName;
					}
				}

				// "AllNC" is also the base name of the calculation result, the progress file and
				// the first part's fallback collision and stats files.
				partdef.ProjectName = "AllNC";

				// This tri-state is shared across parts. The first part with a definite preference
				// sets it, and a later part with the opposite preference aborts the run.
				bool? wantsToUseWaterCooling = null;

				// Every part uses this one material descriptor for grinding, cooling,
				// support-holder and abrasion decisions.
				MaterialBlockTypeDescriptor mbtAll = mb.MaterialDescriptorInstance; // the common material

				// All three maps are keyed by reconstruction. allParts and allConstructions are
				// read back after the calculation in the order of recos.
				// calculatedReconstructionStls feeds the optional reco STL embedded in encrypted
				// output.
				Dictionary<Reconstruction, Part> allParts = new Dictionary<Reconstruction, Part>();
				Dictionary<Reconstruction, Construction> allConstructions = new Dictionary<Reconstruction, Construction>();
				Dictionary<Reconstruction, string> calculatedReconstructionStls = new Dictionary<Reconstruction, string>();


				// isImmediateProduction is ORed over all strategies, so a single immediate
				// strategy enables the production queue files. partIsGrindingMaterial starts
				// unknown and can become true from the material or from a strategy.
				bool isImmediateProduction = false;
				bool? partIsGrindingMaterial = null;

				for (int i = 0; i < recos.Count; i++)
				{
					double startPartStep = NumberOfMainStepsDone;
					// Each part advances progress in fractions of its 6 steps. 5% gives 0.3, which
					// the int cast truncates, so progress only visibly moves when the part
					// completes.
					NumberOfMainStepsDone = (int)(startPartStep + numMainStepsPerReco * 0.05);

					Reconstruction actualReco = recos[i];
					if (di != null)
					{
						di.Dispose();
						di = null;
					}
					if (_KillReceived)
					{
						throw new UserBreakException();
					}

					this.CurrentPercentage = -1;
					// Parts are named "Reco_1", "Reco_2", and so on. The name serves as subfolder,
					// Part name and file prefix, which the calculation uses for per-part stats and
					// collision files. The display string shows "(2/3)" only when there is more
					// than one part.
					string fnameRecoNameAmbiguous = "Reco_" + (i + 1);
					CurrentRecoDisplayString = (recos.Count <= 1 ? "" : "(" + (i + 1) + "/" + recos.Count + ")");
					string recoLogMessagePrefix = "Writing " + fnameRecoNameAmbiguous + "...";
					SendTextMessage(recoLogMessagePrefix, 1);

					string fnameReco = fnameRecoNameAmbiguous;
					int actualRecoNID = -1;
					// The NID is derived the same way as in the filtering loop. It is stored on
					// the construction and on each implant info.
					if (actualReco.PartsInGlobalCS.Count > 0)
					{
						actualRecoNID = actualReco.GetMeshData_Int("SubObject_NID_" + actualReco.PartsInGlobalCS[0].SubObjectID).GetValueOrDefault(0);
					}

					if (!(actualReco is Stabilizer || actualReco is ColliderReconstruction))
					{
						RunCNCConstruction runCNCCon = null;
						recoToRunCNCConstruction.TryGetValue(actualReco, out runCNCCon);


						string scriptPath2 = scriptPath;

						// Water cooling is resolved in order. A material that requires cooling
						// sets the part preference. The strategy contributes its own value, and
						// its "always disabled" flag forces both to false. A machine with known
						// capability rejects a cooling strategy it cannot run, and otherwise fills
						// in an unknown strategy value.
						bool? partProductionWantsToUseWaterCooling = null;
						bool? strategyWantsToUseWaterCooling = null;

						if (mbtAll != null && mbtAll.IsGrindingMaterial)
						{
							partIsGrindingMaterial = true;
						}
						if (mbtAll != null && mbtAll.WaterCoolingRequired.GetValueOrDefault(false))
						{
							partProductionWantsToUseWaterCooling = true;
						}
						if (runCNCCon != null && runCNCCon.CNCStrategyDescriptorCurrentlySelectedForCAM != null)
						{
							strategyWantsToUseWaterCooling = runCNCCon.CNCStrategyDescriptorCurrentlySelectedForCAM.WaterCooling;
							if (runCNCCon.CNCStrategyDescriptorCurrentlySelectedForCAM.WaterCoolingAlwaysDisabled.GetValueOrDefault(false))
							{
								partProductionWantsToUseWaterCooling = false;
								strategyWantsToUseWaterCooling = false;
							}
						}
						if (Nesting.CurrentMachineDescriptor != null && Nesting.CurrentMachineDescriptor.HasWaterCooling.HasValue)
						{
							if (strategyWantsToUseWaterCooling.GetValueOrDefault(false) && !Nesting.CurrentMachineDescriptor.HasWaterCooling.Value)
							{
								throw new RunCNCCalculationException("Selected strategy needs water cooling, but water cooling is not supported by the selected Machine.");
							}
							if (!strategyWantsToUseWaterCooling.HasValue)
							{
								strategyWantsToUseWaterCooling = Nesting.CurrentMachineDescriptor.HasWaterCooling.Value;
							}
						}
						// The part falls back to the strategy preference. For example, with no
						// material requirement, no strategy value and a machine with
						// HasWaterCooling true, the strategy value becomes true and so does the
						// part.
						if (!partProductionWantsToUseWaterCooling.HasValue)
						{
							partProductionWantsToUseWaterCooling = strategyWantsToUseWaterCooling;
						}
						if (partProductionWantsToUseWaterCooling.HasValue)
						{
							if (!wantsToUseWaterCooling.HasValue)
							{
								wantsToUseWaterCooling = partProductionWantsToUseWaterCooling;
							}
							else if (partProductionWantsToUseWaterCooling.Value != wantsToUseWaterCooling.Value)
							{
								throw new RunCNCCalculationException("One selected strategy needs water cooling but the other does NOT need watercooling");
							}
						}

						List<DentalBaseDotNet.Vec3> containmentCurve = null;
						string generatedRecoFilename = null;
						// The machine name is passed as the output format, and the same name is
						// used for the part's folder and Part name. The call appends the Part to
						// partdef and returns the containment curve and the written reco mesh
						// path.
						Part currentPart = AddReconstruction(partdef, strMachineName, mb, mbBlankStlOrig, fnameReco, actualReco, i + 1, machineDescriptor, mbtAll, fnameEverythingOutputFolder, fnameReco, out containmentCurve, recoLogMessagePrefix, out generatedRecoFilename);
						if (currentPart != null)
						{
							currentPart.ProjectName = partdef.ProjectName;
							// The simulation output goes into the output folder under the part
							// name, with the simulation input being the shared original blank.
							if (CreateSimulationFile)
							{
								currentPart.SimulateToSTL = new PartSimulateToSTL();
								currentPart.SimulateToSTL.FillColorTableFromApplicationSettings();
								currentPart.SimulateToSTL.stl_file = fnameEverythingOutputFolder + fnameReco + ".simulation" + ApplicationSettings.NestingInterop2InternalSimulationExtension;
								currentPart.SimulateToSTL.input_stl_file = mbBlankStlOrig;
							}
							// Only a generated mesh that really exists on disk is recorded. A
							// missing file aborts, because the path may later be streamed into
							// encrypted output.
							if (!string.IsNullOrWhiteSpace(generatedRecoFilename))
							{
								calculatedReconstructionStls[actualReco] = generatedRecoFilename;
								Trace.WriteLine("NestingMDWCreateAddedRecoMultiPart(RecNum=" + (i + 1) + "/" + recos.Count + ", RecoFileName=" + generatedRecoFilename + ")");
								if (!File.Exists(generatedRecoFilename))
								{
									throw new Exception("NestingMDWCreateAddedRecoMultiPart created missing file:" + generatedRecoFilename);
								}
							}
						}
						// The Part is stored before strategy handling, so the post-calculation
						// loop finds an entry for every processed reconstruction.
						allParts[actualReco] = currentPart;

						if (runCNCCon != null)
						{
							if (runCNCCon.IgnoreDuringCalculation)
							{
								continue;
							}
							if (runCNCCon.CNCStrategyDescriptorCurrentlySelectedForCAM != null)
							{
								CNCStrategyDescriptor strategy = runCNCCon.CNCStrategyDescriptorCurrentlySelectedForCAM;
								// A strategy's grinding flag is only adopted while grinding is not
								// already known to be true, so neither material nor an earlier
								// strategy can be switched back to false.
								if (strategy.IsGrindingStrategy.HasValue && !partIsGrindingMaterial.GetValueOrDefault(false))
								{
									partIsGrindingMaterial = strategy.IsGrindingStrategy;
								}
								if (!string.IsNullOrEmpty(strategy.OverrideCAMOutputFormat))
								{
									// The token "%m" is replaced by the machine name. For example,
									// "%m_iso" with machine "M1" gives "M1_iso".
									currentPart.Out_Mode.format = strategy.OverrideCAMOutputFormat.Replace("%m", strMachineName);
								}
								if (strategy.StrategyFile != null && strategy.StrategyFile != "")
								{
									// Quotes around the strategy's script path are stripped before
									// it is resolved below.
									scriptPath2 = strategy.StrategyFile.Trim('"');
								}
								isImmediateProduction |= RunCNCSettings.IsRunCNCImmediateProduction(machineDescriptor, strategy);
								// Only selections whose collet type fits the machine, or all
								// selections when there is no descriptor, become script variables.
								// A selection still marked as required reaching this point is
								// treated as an error.
								foreach (CNCStrategyParameterSelection selection in strategy.StrategyParameterSelections)
								{
									if (machineDescriptor == null || selection.IsCNCStrategyParameterColletTypeValidForMachine(machineDescriptor, selection.LastSelection))
									{
										if (selection.LastSelection != null)
										{
											if (selection.LastSelection is CNCStrategyParameterSelectionRequired)
											{
												throw new Exception("NestingInterop2: CNCStrategyParameterSelectionRequired arrived in CAM kernel ( " + selection.Name + ") ");
											}
											// Splitting on "-variable:" turns "-variable:A=1
											// -variable:B=\"x y\"" into "", "A=1 ", "B=\"x y\"".
											// Blank pieces are skipped, and the rest become A=1
											// and B=x y. A piece without '=' gets the value "1". A
											// piece starting with '=' (such as "=5") keeps the
											// whole text as its name and gets the value "1".
											foreach (string variableDefinition in Regex.Split(selection.LastSelection.CNCParameter, @"\-variable\:"))
											{
												if (variableDefinition.Trim().Length != 0)
												{
													int indexOfEquals = variableDefinition.IndexOf('=');
													string variableName = variableDefinition;
													string variableValue = "1";
													if (indexOfEquals > 0)
													{
														variableName = variableDefinition.Substring(0, indexOfEquals);
														if (indexOfEquals < variableDefinition.Length - 1)
														{
															variableValue = variableDefinition.Substring(indexOfEquals + 1);
														}
													}
													variableName = variableName.Trim();
													variableValue = variableValue.Trim();
													variableValue = variableValue.Trim('"');
													currentPart.variables.Add(new Variable() { name = variableName, value = variableValue });
												}
											}
										}
									}
								}
							}
						}

						// The second axis is flagged when any local part is an implant bar,
						// abutment or implant bridge by reconstruction type, or has an angled
						// screw channel, abutment or implant bar surface.
						bool is2ndAxisUsed = false;
						foreach (Reconstruction.Part localPart in actualReco.PartsInLocalCS)
						{
							if (localPart.recoType == (int)hak_cnc.ReconstructionBase.ReconstructionType.RECO_IMPLANT_BAR ||
								localPart.recoType == (int)hak_cnc.ReconstructionBase.ReconstructionType.RECO_ABUTMENT ||
								localPart.recoType == (int)hak_cnc.ReconstructionBase.ReconstructionType.RECO_IMPLANT_BRIDGE ||
								localPart.surfaceType == SurfaceType.ST_ANGLED_SCREW_CHANNEL ||
								localPart.surfaceType == SurfaceType.ST_ABUTMENT ||
								localPart.surfaceType == SurfaceType.ST_PROSTHETICS_IMPLANT_BAR)
							{
								is2ndAxisUsed = true;
								break;
							}
						}
						// Is2ndAxUsed and MaterialEmptySpace are only added when no variable of
						// that name exists, ignoring case, so a value from a strategy parameter
						// wins. MaterialEmptySpace was set during AddReconstruction to the
						// smallest positive spacing found.
						Variable is2ndAxUsedVariable = new Variable() { name = "Is2ndAxUsed", value = is2ndAxisUsed ? "1" : "0" };
						if (!currentPart.variables.Any(existing => string.Equals(existing.name, is2ndAxUsedVariable.name, StringComparison.InvariantCultureIgnoreCase)))
						{
							currentPart.variables.Add(is2ndAxUsedVariable);
						}
						FetchDentureToothScriptVariables(actualReco, currentPart.variables);
						Variable materialEmptySpaceVariable = new Variable("MaterialEmptySpace", currentPart.materialEmptySpace);
						if (!currentPart.variables.Any(existing => string.Equals(existing.name, materialEmptySpaceVariable.name, StringComparison.InvariantCultureIgnoreCase)))
						{
							currentPart.variables.Add(materialEmptySpaceVariable);
						}

						// A relative script name is resolved through the machine descriptor. The
						// absolute path is used when that file exists, otherwise the returned
						// fallback. Whatever path results must exist on disk, or the run aborts.
						if (scriptPath2 != null && scriptPath2 != "" && !Path.IsPathRooted(scriptPath2) && Nesting.CurrentMachineDescriptor != null)
						{
							string scriptFileNameFallback;
							string scriptFileNameAbsolute = Nesting.CurrentMachineDescriptor.FindMachineScriptFileNameAbsolute(scriptPath2, runCNCCon?.CNCStrategyDescriptorCurrentlySelectedForCAM, out scriptFileNameFallback);
							if (!string.IsNullOrEmpty(scriptFileNameAbsolute) && File.Exists(scriptFileNameAbsolute))
							{
								scriptPath2 = scriptFileNameAbsolute;
							}
							else
							{
								scriptPath2 = scriptFileNameFallback;
							}
						}
						if (scriptPath2 == null || scriptPath2 == "" || !File.Exists(scriptPath2))
						{
							throw new RunCNCCalculationException("Could not find script " + scriptPath2);
						}
						currentPart.script_xml = scriptPath2;

						// The construction is registered on the merged Information. The part's
						// implant infos are then copied onto it, each stamped with this NID and
						// part name so that they can be traced back after merging.
						Construction construction = resInformation.AddConstruction(actualReco, runCNCCon, machineDescriptor, scriptPath2, actualRecoNID, i, true);
						if (construction != null && currentPart.ImplantInfos != null && currentPart.ImplantInfos.Count > 0)
						{
							if (construction.ImplantInfos == null)
							{
								construction.ImplantInfos = new List<DentalNesting.CNCFileInformation.ImplantInfo>();
							}
							foreach (DentalNesting.CNCFileInformation.ImplantInfo implantInfo in currentPart.ImplantInfos)
							{
								implantInfo.NID = actualRecoNID;
								implantInfo.RecoName = fnameReco;
								construction.ImplantInfos.Add(implantInfo);
							}
						}
						// These objects feed the thumbnail rendering after the calculation.
						// Stabilizer supports that touch this reconstruction are skipped here;
						// only those linking other objects are added.
						viewerObjects.Add(actualReco);
						foreach (Support support in actualReco.Supports)
						{
							viewerObjects.Add(support);
						}
						if (actualReco.Stabilizer != null)
						{
							viewerObjects.Add(actualReco.Stabilizer);
							foreach (Support support in actualReco.Stabilizer.Supports)
							{
								if (support.FromReconstruction != actualReco && support.ToReconstruction != actualReco)
								{
									viewerObjects.Add(support);
								}
							}
						}
						// The containment curve is stored on the construction and also turned into
						// a flat polygon mesh. That mesh is kept out of the viewer and only used
						// for the thumbnail.
						if (containmentCurve != null && containmentCurve.Count > 0)
						{
							construction.CalculatedContainmentCurve = containmentCurve;
							ViewerObject containmentCurveMesh = MeshFactoryDotNet.CreatePolygonMeshFrom2DContour(actualReco.Viewer, construction.CalculatedContainmentCurve);
							if (containmentCurveMesh != null)
							{
								containmentCurveMesh.IsAddedToViewer = false;
								containmentCurveViewerObjects.Add(containmentCurveMesh);
							}
						}
						allConstructions[actualReco] = construction;
						NumberOfMainStepsDone = (int)(startPartStep + numMainStepsPerReco * 1.0);
						if (_KillReceived)
						{
							throw new UserBreakException();
						}
					}
				}

				// Each AddReconstruction call appends exactly one Part, so a count different from
				// the reconstruction list means the export went wrong.
				double workingsteps = NumberOfMainStepsDone;
				NumberOfMainStepsDone = (int)(workingsteps + numMainStepsWriteFile * 0.1);
				if (partdef.Parts.Count != recos.Count)
				{
					throw new RunCNCCalculationException("Reco export failed");
				}

				KillAllChildProcesses_AddWatchFolder(fnameEverythingOutputFolder);

				// partdef.xml must be written after the loop because it has to contain every Part.
				// A write failure is fatal.
				string fnameScript = Path.Combine(fnameEverythingOutputFolder, "partdef.xml");
				try
				{
					partdef.WriteToFile(fnameScript);
				}
				catch (Exception ex)
				{
					throw new RunCNCCalculationException("WriteReconstruction failed for " + fnameScript, ex);
				}

				string fnameCAMOut = partdef.ProjectName;

				// The calculation writes its result as the project name plus the descriptor's
				// result extension in the output folder. An existing file is deleted first, so
				// finding the file afterwards means this run produced it.
				string resultPath = fnameEverythingOutputFolder + "\\" + fnameCAMOut + CNCResultFileNameExtension(MachineDescriptorOnWrite);
				// delete existing results file because it may indicate success when the production fails, which is not wanted, might be old outdated

				if (File.Exists(resultPath))
				{
					SendTextMessage("WARNING: Result File already exists; trying to delete ... " + resultPath, 0);
					File.Delete(resultPath);
				}

				SendTextMessage("Finished Writing Reco.", 1);

				SendTextMessage("Executing Calculation ...", 1);
				Process p = new Process();
				FileStream fs2 = null;
				long filelastlength2 = 0;

				if (_KillReceived)
				{
					throw new UserBreakException();
				}
				// =========================================================================================
				try
				{
					// The final arguments are -part:"<folder>\partdef.xml" followed by the
					// caller's interop arguments and the defaults appended below. A typical tail
					// is " -variable:MultipleNC=3 -statsfilemode:1" followed by blank, tool,
					// machine and cooling parameters.
					p.StartInfo.FileName = interopPath;
					string stlcalcparams = "";

					// Interop Parameters
					if (!String.IsNullOrEmpty(_InteropArgs))
					{
						stlcalcparams += _InteropArgs;
					}
					// Each default is added only when the caller's arguments do not already
					// contain the key, ignoring case, so explicit interop arguments take
					// precedence.
					if (!(stlcalcparams.ToLowerInvariant().Contains(("variable:MultipleNC").ToLowerInvariant())))
					{
						stlcalcparams += " -variable:MultipleNC=3";
					}
					if (!(stlcalcparams.ToLowerInvariant().Contains(("-statsfilemode:").ToLowerInvariant())))
					{
						stlcalcparams += " -statsfilemode:1"; // ==append
					}
					stlcalcparams += CreateBlankSTLCalcParams(resInformation.BlankHolder, mbtAll, machineDescriptor, partIsGrindingMaterial);

					if (DentalData.Config.ApplicationSettings.NestingInterop2DebugFlags != 0)
					{
						stlcalcparams += " -mode:debug";
					}


					if (Nesting.CurrentMachineDescriptor != null)
					{
						string toolFile = Nesting.CurrentMachineDescriptor.FindExistingMachineToolDefinitionFileName();
						if (!string.IsNullOrEmpty(toolFile) && File.Exists(toolFile))
						{
							stlcalcparams += " -tool:\"" + toolFile + "\" ";
						}
						string machineFile = Nesting.CurrentMachineDescriptor.FindExistingMachineInteropDefinitionFileName();
						if (!string.IsNullOrEmpty(machineFile) && File.Exists(machineFile))
						{
							stlcalcparams += " -machine:\"" + machineFile + "\" ";
						}
					}


					// The merged cooling decision is written both into the Information
					// (Process.method "1" or "0") and into the calculation arguments.
					if (wantsToUseWaterCooling.GetValueOrDefault(false))
					{
						resInformation.Process.method = "1";
						resInformation.WaterCooling = true;
						stlcalcparams += " -variable:WaterCooling=1 ";
					}
					else
					{
						resInformation.WaterCooling = false;
						resInformation.Process.method = "0";
					}



					// APT support:
					string fnameCAMOutApt = null;
					// When APT output is supported, the calculation is asked to write it next to
					// the result. That file is later copied to the output as ".apt_temp".
					if (ApplicationSettings.NestingInterop2SupportAPT)
					{
						if (!(stlcalcparams.ToLowerInvariant().Contains(("variable:writeapt").ToLowerInvariant())))
						{
							stlcalcparams += " -variable:writeapt=1";
						}
						fnameCAMOutApt = Path.ChangeExtension(resultPath, ".apt");
					}



					SendTextMessage("stlcalcparams:" + stlcalcparams, 0);

					// =========================================================================================


					p.StartInfo.Arguments = "-part:\"" + fnameScript + "\" " + stlcalcparams;


					SendTextMessage("p.StartInfo.FileName=" + p.StartInfo.FileName, 0);
					SendTextMessage("p.StartInfo.Arguments=" + p.StartInfo.Arguments, 0);
					NumberOfMainStepsDone = (int)(workingsteps + numMainStepsWriteFile * 0.5);
					try
					{
						if (DentalData.Config.ApplicationSettings.NestingInterop2DebugFlags != 0)
						{
							using (StreamWriter sw = new StreamWriter(fnameEverythingOutputFolder + "\\stlcalc_cmdline.txt"))
							{
								sw.WriteLine(p.StartInfo.FileName + " " + p.StartInfo.Arguments);
								sw.WriteLine(Environment.NewLine);
								sw.WriteLine("Called on " + StartTime.ToString());
								sw.WriteLine("Version:" + Assembly.GetEntryAssembly().GetName().Version.Build.ToString());
							}
						}
					}
					catch (Exception)
					{
					}
					// Output and error are redirected to the handlers, which only works with
					// UseShellExecute off. The process runs in the output folder, so relative
					// paths in partdef.xml resolve there.
					p.StartInfo.WorkingDirectory = fnameEverythingOutputFolder;
					p.StartInfo.ErrorDialog = true;
					p.StartInfo.UseShellExecute = false;
					p.StartInfo.RedirectStandardError = true;
					p.StartInfo.RedirectStandardOutput = true;
					p.StartInfo.CreateNoWindow = true;
					p.OutputDataReceived += new DataReceivedEventHandler(p_OutputDataReceived);
					p.ErrorDataReceived += new DataReceivedEventHandler(p_ErrorDataReceived);
					if (_KillReceived)
					{
						throw new UserBreakException();
					}
					// The process is registered in the shared child list under a lock on that
					// list. It stays listed until it has exited, so the outer finally can still
					// stop it.
					lock (childProcesses)
					{
						childProcesses.Add(p);
					}
					// The error, log and progress files are deleted before start, so their
					// contents reflect only this run. After the exit, the existence of the error
					// file alone marks the calculation as failed.
					string resultPathProcessError = fnameEverythingOutputFolder + @"\stlpathcalc.err";

					//check + remove the error file and logfile before starting 
					if (File.Exists(resultPathProcessError))
					{
						try
						{
							File.Delete(resultPathProcessError);
						}
						catch (Exception ex)
						{
							throw new RunCNCCalculationException("Could not delete existing error file:" + resultPathProcessError, ex);
						}
					}

					string logfile2 = fnameEverythingOutputFolder + @"\stlpathcalc.log";
					if (File.Exists(logfile2))
					{
						try
						{
							File.Delete(logfile2);
						}
						catch (Exception ex)
						{
							throw new RunCNCCalculationException("Could not delete existing log file:" + logfile2, ex);
						}
					}

					string progressPath = fnameEverythingOutputFolder + @"\" + fnameCAMOut + "_progress.txt";
					if (File.Exists(progressPath))
					{
						try
						{
							File.Delete(progressPath);
						}
						catch (Exception ex)
						{
							throw new RunCNCCalculationException("Could not delete existing progress file:" + progressPath, ex);
						}
					}

					try
					{
						if (di != null)
						{
							di.Dispose();
							di = null;
						};

						SendTextMessage("Calculation dsync ...", 1);
						// The synchronizer is taken immediately before Start. It is released on a
						// start failure, on a kill, once progress shows the calculation is
						// working, or in the finally blocks.
						di = new DAccessSynchronizer();

						NumberOfMainStepsDone = (int)(workingsteps + numMainStepsWriteFile * 0.8);
						if (!p.Start())
						{
							throw new RunCNCCalculationException("Could not start process");
						}
					}
					catch (Exception ex)
					{
						if (di != null)
						{
							di.Dispose();
							di = null;
						};
						SendTextMessage("Calculation invoke failed ...", 1);
						throw new RunCNCCalculationException("Could not start process", ex);
					}
					// Asynchronous reading can only begin after a successful Start.
					p.BeginErrorReadLine();
					p.BeginOutputReadLine();

					SendTextMessage("Calculation running ...", 1);
					if (_KillReceived)
					{
						if (di != null)
						{
							di.Dispose();
							di = null;
						};
						throw new UserBreakException();
					}

					// Write initial RunningOrPending In Queue
					double workingSteps2 = NumberOfMainStepsDone;
					// The queue entry is written as running or pending only for immediate
					// production with the setting enabled. The same entry is completed after a
					// successful calculation.
					if (isImmediateProduction && DentalData.Config.ApplicationSettings.NestingWriteProductionStatusFileToOriginalSaveFileName)
					{
						RunCNCProcess.WriteInProductionQueueFilesIfRequired(machineDescriptorToUse: machineDescriptor,
							createOrAddIntoRunningOrPendingQueue: true,
							createCompletedOrFailedFile: false,
							fnameCurrentCNCResultFileName: resultFilename,
							fnameCNCInfo: cncInfoFilename,
							information: resInformation);
					}
					try
					{
						try
						{
							DateTime firstTimeNonNullTruckProgress = DateTime.MinValue;

							NumberOfMainStepsDone = (int)(workingsteps + numMainStepsWriteFile * 1.0);
							// The process is polled every 100 ms. A kill request does not end this
							// loop; it is acted on after the process exits.
							while (!p.HasExited)
							{
								Thread.Sleep(100);

								// Log tailing runs only when the debug flags exceed 1000. Each
								// poll reads the bytes added since the last offset and sends them
								// as one message, with "LogFile: " prefixed to every line.
								if (ApplicationSettings.NestingInterop2DebugFlags > 1000)
								{
									if (File.Exists(logfile2))
									{
										try
										{
											using (fs2 = new FileStream(logfile2, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 8, true))
											{
												fs2.Seek(0, SeekOrigin.End);
												long l = fs2.Position;
												if ((l > filelastlength2))
												{
													// The offset advances only to just past the last
													// carriage return in the new bytes. For example, at
													// offset 100 with the file at 160 bytes and the last
													// CR at index 49, the next read starts at 150.
													// Without any CR, the offset stays put.
													fs2.Seek(filelastlength2, SeekOrigin.Begin);
													// ensure full lines are read from log file...
													byte[] rd = new byte[l - filelastlength2];
													if (fs2.Read(rd, 0, rd.Length) > 0)
													{
														int startidx = 0;
														startidx = rd.Length - 1;
														for (; startidx >= 0; startidx--)
														{
															if (rd[startidx] == 13/*'\r'*/)
															{
																break;
															}
														}
														if (startidx < 0)
														{
															l = filelastlength2;
														}
														else
														{
															l = filelastlength2 + startidx + 1;
															string ts = System.Text.Encoding.ASCII.GetString(rd);

															if (ts != "")
															{
																string prefix = "LogFile: ";
																ts = ts.Replace("\r", "");
																ts = ts.TrimEnd(new char[] { '\r', '\n', ' ' });
																ts = ts.TrimStart(new char[] { '\r', '\n' });
																ts = ts.Replace("\n", "\n" + prefix);
																ts = prefix + ts;
																this.SendTextMessage(ts, 0);

															}

														}
													}
													filelastlength2 = l;
												}
											}
										}
										catch (Exception)
										{
											// ignore this exception
											this.SendTextMessage("ERROR opening log file", 0);
											if (fs2 != null)
											{
												fs2.Dispose();
												fs2 = null;
											}
										}
									}
								}

								// The progress file is reopened on each poll with read-write
								// sharing because the calculation keeps writing it. Read or parse
								// errors are ignored and retried on the next poll.
								if (File.Exists(progressPath))
								{
									try
									{
										using (FileStream fs = new FileStream(progressPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 40, true))
										{
											using (StreamReader sr = new StreamReader(fs))
											{
												string s = sr.ReadToEnd();
												if (s != null && s != "")
												{
													int indexOfPercentage = s.IndexOf('%');
													if (indexOfPercentage >= 0)
													{
														// The first appearance of a '%' records a timestamp.
														// The synchronizer is released once more than one
														// second has passed since then, or after 500 ms as
														// soon as a positive percentage is seen.
														if (firstTimeNonNullTruckProgress == DateTime.MinValue)
														{
															firstTimeNonNullTruckProgress = DateTime.Now;
														}
														else if (di != null)
														{
															if ((DateTime.Now - firstTimeNonNullTruckProgress).TotalSeconds > 1)
															{
																di.Dispose();
																di = null;
															}
														}

														// The number between ':' and '%' is parsed and
														// clamped to 0–100. For example, "Progress: 42%"
														// gives " 42", which becomes 42. Progress is then
														// set to workingSteps2 + 42, and listeners are
														// notified only when the value changed.
														int o3 = s.IndexOf(':');
														if (o3 >= 0 && o3 < indexOfPercentage)
														{
															string sdd = s.Substring(o3 + 1, indexOfPercentage - o3 - 1);
															int dd = 0;
															if (int.TryParse(sdd, out dd))
															{
																dd = Math.Min(100, Math.Max(0, dd));

																if ((dd > 0) && (di != null))
																{
																	if ((DateTime.Now - firstTimeNonNullTruckProgress).TotalMilliseconds > 500)
																	{
																		di.Dispose();
																		di = null;
																	}
																}
																if (dd != CurrentPercentage)
																{
																	this.CurrentPercentage = dd;
																	NumberOfMainStepsDone = (int)(workingSteps2 + Math.Max(CurrentPercentage, 0));
																	RaiseUpdateProgress();
																}
															}
														}
													}
												}

											}
										}
									}
									catch (Exception)
									{
										// may happen often, just try again
									}

								}
							}
						}
						catch (Exception ex)
						{
							throw new RunCNCCalculationException("Could not wait for Process to finish", ex);
						}
					}
					finally
					{
						// The finally block removes the process from the child list only after it
						// has exited. A process still running stays there for the kill in the
						// outer finally.
						if (di != null)
						{
							di.Dispose();
							di = null;
						}
						if (fs2 != null)
						{
							fs2.Dispose();
						}
						try
						{
							if (p != null)
							{
								if (p.HasExited)
								{
									lock (childProcesses)
									{
										childProcesses.Remove(p);
									}
								}

							}
						}
						catch (Exception)
						{

						}
					}

					if (_KillReceived)
					{
						throw new UserBreakException();
					}

					// This cast truncates the progress position after the calculation before the
					// remaining 5 post-processing steps are spread over the merge and output
					// stages.
					double stepsAfterCalculation = (int)(workingSteps2 + numMainStepsCalculation);
					Stream tagsStream = null;
					NumberOfMainStepsDone = (int)(stepsAfterCalculation + numMainStepsCompletelyPostProcessed * 0.1);

					// Results are collected per part, in the same order as recos, from files named
					// after each Part. allParts and allConstructions must contain every remaining
					// reconstruction, or the lookups here throw.
					for (int recoIndex = 0; recoIndex < recos.Count; recoIndex++)
					{
						Reconstruction actualReco = recos[recoIndex];
						Part part = allParts[actualReco];
						Construction construction = allConstructions[actualReco];

						// collision status written by the calculation
						string fnameCollisionStatus = fnameEverythingOutputFolder + "\\" + part.name + "_coll_status.txt";
						// Only the first part falls back to the project-wide file, named like
						// "AllNC_coll_status.txt.nc".
						if (!File.Exists(fnameCollisionStatus) && recoIndex == 0)
						{
							fnameCollisionStatus = fnameEverythingOutputFolder + "\\" + partdef.ProjectName + "_coll_status.txt.nc";
						}
						if (File.Exists(fnameCollisionStatus))
						{
							try
							{
								string collisionStatus = FileUtil.ReadAllText(fnameCollisionStatus);
								if (collisionStatus != null && collisionStatus.Length > 0)
								{
									List<Problem> problems = new List<Problem>();
									// The text is split on newlines and semicolons. Each line
									// containing "collisions=true" closes the previous Problem and
									// starts a new one. Later lines with " value:" fill fields of
									// the current Problem, and value lines before any collision
									// line are ignored.
									string[] collisionStatusLines = collisionStatus.Split(new char[] { '\n', ';' });
									Problem problem = null;
									foreach (string line in collisionStatusLines)
									{
										if (line.Contains("collisions=true"))
										{
											if (problem != null)
											{
												problems.Add(problem);
											}
											problem = new Problem();
											problem.Type = ProblemType.GenericCollisionOrToolSizeProblem;
											problem.CalculationID = recoIndex;
											problem.MaterialLibraryBlockFile_NID = construction.MaterialLibraryBlockFile_NID;
											problem.NestingConstructionGUID = construction.NestingConstructionGUID;
											problem.NestingMatrix = construction.NestingMatrix;
										}
										if (problem != null && line.Contains("value"))
										{
											// The key before " value:" chooses the field. zmin and
											// zmax are tested before the plain z, then x, then y,
											// so "zmin value: -1.5" sets Zmin to -1.5 rather than
											// Z. Values are parsed with the invariant culture.
											string valuePrefix = " value:";
											int valueIndex = line.IndexOf(valuePrefix);
											if (valueIndex >= 0)
											{
												double value = 0;
												if (double.TryParse(line.Substring(valueIndex + valuePrefix.Length).Trim(new char[] { ' ', '\a', 'n', ';' }), NumberStyles.Number, NumberFormatInfo.InvariantInfo, out value))
												{
													string key = line.Substring(0, valueIndex).ToLowerInvariant();
													if (key.Contains("zmin"))
													{
														problem.Zmin = value;
													}
													else if (key.Contains("zmax"))
													{
														problem.Zmax = value;
													}
													else if (key.Contains("z"))
													{
														problem.Z = value;
													}
													else if (key.Contains("x"))
													{
														problem.X = value;
													}
													else if (key.Contains("y"))
													{
														problem.Y = value;
													}
												}
											}
										}
									}
									// The last open Problem is added after the loop, because only
									// a following "collisions=true" line would otherwise close it.
									if (problem != null)
									{
										problems.Add(problem);
									}
									if (problems != null && problems.Count > 0)
									{
										if (resInformation.Problems == null)
										{
											resInformation.Problems = problems;
										}
										else
										{
											resInformation.Problems.AddRange(problems);
										}
									}
								}
							}
							catch (Exception)
							{
								// Collision file errors are swallowed unless a debugger is
								// attached, so a bad status file never fails the production.
								if (Debugger.IsAttached)
								{
									throw;
								}
							}
						}

						try
						{
							// Stats come from the part's "_stats.xml" file, or for the first part
							// from "overall_stats.xml". Without such a file and with encryption
							// active, they are taken from the decrypted result instead. Stats
							// without any tools are treated as invalid.
							Information xInfo = null;
							string fnameStats = fnameEverythingOutputFolder + @"\" + part.name + "_stats.xml";
							if (!File.Exists(fnameStats) && recoIndex == 0)
							{
								fnameStats = fnameEverythingOutputFolder + @"\" + "overall_stats.xml";
							}
							if (File.Exists(fnameStats))
							{
								try
								{
									XmlSerializer xmlSerializer = Information.XmlSerializerFM;
									using (FileStream file = new FileStream(fnameStats, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
									{
										using (StreamReader rd = new StreamReader(file, System.Text.Encoding.UTF8, true))
										{
											xInfo = xmlSerializer.Deserialize(rd) as Information;
											if (xInfo == null || xInfo == null || xInfo.Tools == null || xInfo.Tools.Count == 0)
											{
												throw new RunCNCCalculationException("ERROR: NoXMLTools-Content in " + fnameStats + " ", resInformation);
											}
										}
									}
								}
								catch (Exception ex)
								{
									HandleException(new Exception("Could not read stats file: " + fnameStats, ex), false);
								}
							}
							else
							{
								// The decrypted result yields a statistics stream for every part.
								// The tags stream is only taken for the first part, because it is
								// later embedded once into the encrypted output.
								if (camMachineInterface != null && File.Exists(resultPath))
								{
									// Read encrypted
									if (Viewer.CustomerID != 0 || !ApplicationSettings.NestingInterop2DisableCAMMachineInterfaceEncryptionInInternalBuilds)
									{
										try
										{
											var dataFromMachineProducer = camMachineInterface.DecryptDataFromCAMKernel(resultPath, CAMMachineEncryptDecryptCNCInterfaceDataFromCAMKernelType.DentalDesignerCNCInterfaceProducerExportedData);
											Stream statsXmlStream = dataFromMachineProducer.Where(k => k.Key == CAMMachineEncryptDecryptCNCInterfaceDataFromCAMKernelType.CAM_STATISTICS_FILE).Select(k => k.Value).FirstOrDefault();

											if (recoIndex == 0)
											{
												// only read tagg data from first reco data
												tagsStream = dataFromMachineProducer.Where(k => k.Key == CAMMachineEncryptDecryptCNCInterfaceDataFromCAMKernelType.TAGS_FILE).Select(k => k.Value).FirstOrDefault();
											}
											if (statsXmlStream != null)
											{
												XmlSerializer xmlSerializer = Information.XmlSerializerFM;

												using (statsXmlStream)
												{
													// first a nice trace output
													if ((Viewer.CustomerID == 0))
													{
														statsXmlStream.Seek(0, SeekOrigin.Begin);
														// leaveOpen is true so that the stream survives this
														// trace copy, rewinds and can be read again for
														// deserialisation.
														using (StreamReader srt = new StreamReader(statsXmlStream, System.Text.Encoding.UTF8, true, 1205, true))
														{
															Trace.WriteLine(srt.ReadToEnd());
														}
													}

													statsXmlStream.Seek(0, SeekOrigin.Begin);

													using (StreamReader rd = new StreamReader(statsXmlStream, System.Text.Encoding.UTF8, true))
													{
														// The flag is set before deserialising, so it stays
														// true even if the content later proves to have no
														// tools.
														statisticsCorrectlyAvailable = true;
														xInfo = xmlSerializer.Deserialize(rd) as Information;
														if (xInfo == null || xInfo == null || xInfo.Tools == null || xInfo.Tools.Count == 0)
														{
															throw new RunCNCCalculationException("ERROR: NoXMLTools-Content in " + fnameStats + " ", resInformation);
														}
													}
												}
											}
										}
										catch (Exception ex)
										{
											// handle barely, not mission critical
											HandleException(new Exception("DecryptDataFromCAMKernel crash", ex), false);
										}
									}
								}
							}

							if (xInfo != null)
							{
								// Tools are merged by id. A slot already present must agree in
								// name, diameter and type, or the parts are incompatible and the
								// run fails. New tools take the material's abrasion value, which
								// is overridden by a per-tool entry with the same id.
								bool hadMoreThanOneToolBeforeMultipartaddition = resInformation.Tools.Count > 1 && resInformation.Statistic.Toolchanges > 0;


								// merge all information back into 1 merged informnation set
								#region TOOLS
								bool hadMoreThanOneToolInCurrentMultipartAdd = xInfo.Tools.Count > 1 && xInfo.Statistic.Toolchanges > 0;


								foreach (var tool in xInfo.Tools)
								{
									var found = resInformation.Tools.FirstOrDefault(t => t.id == tool.id);
									if (found != null)
									{
										if ((found.name != tool.name) || (found.diameter != tool.diameter) || (found.type != tool.type))
										{
											// this should not happen, because it is one production expectation if reco writing works correctly
											throw new RunCNCCalculationException("Toolset incompatible for two different reconstructions in tool slot :" + tool.id, resInformation);
										}
									}
									else
									{
										if (mbtAll != null)
										{
											// set the mbt based material abrasion according to the tool type
											tool.Abrasion = mbtAll.Abrasion;
											if (mbtAll.ToolAbrasions != null)
											{
												// search for tool specific abrasion values
												var toola = mbtAll.ToolAbrasions.FirstOrDefault(ab => ab.ToolID == tool.id);
												if (toola != null)
												{
													tool.Abrasion = toola.Value;
												}
											}
										}
										resInformation.Tools.Add(tool);
									}
								}
								// An extra tool change is counted when both the merged set and the
								// new part use several tools with changes. For example, merged 2
								// tools with 3 changes plus a part with 2 tools and 1 change gives
								// 3 + 1 + 1 = 5.
								if (hadMoreThanOneToolBeforeMultipartaddition && hadMoreThanOneToolInCurrentMultipartAdd)
								{
									// toolchanges between multiple parts count automatically because of durability calculations
									resInformation.Statistic.Toolchanges++;
								}
								resInformation.Statistic.Toolchanges += xInfo.Statistic.Toolchanges;
								#endregion

								#region STATISTIC
								// Lengths and times are summed across parts. A NaN or infinite
								// machined area counts as 0 so that one bad value cannot spoil the
								// total.
								resInformation.Statistic.G0Length += xInfo.Statistic.G0Length;
								resInformation.Statistic.G1Length += xInfo.Statistic.G1Length;
								resInformation.Statistic.G0TimeSpan += xInfo.Statistic.G0TimeSpan;
								resInformation.Statistic.G1TimeSpan += xInfo.Statistic.G1TimeSpan;
								resInformation.Statistic.TotalTimeSpan += xInfo.Statistic.TotalTimeSpan;
								if ((Double.IsNaN(xInfo.Statistic.MachinedArea)) || (Double.IsInfinity(xInfo.Statistic.MachinedArea)))
								{
									xInfo.Statistic.MachinedArea = 0;
								}
								resInformation.Statistic.MachinedArea += xInfo.Statistic.MachinedArea;
								#endregion

								// The GUID comes from the first part's stats that provide one.
								if (String.IsNullOrEmpty(resInformation.GUID))
								{
									resInformation.GUID = xInfo.GUID;
								}

								// A deviation with an implant direction index is attached to every
								// implant info of the part with the same name whose insertion axis
								// index matches as text. For example, " 2 " matches index 2, and
								// an info without an index compares as "-1". Every deviation is
								// added to the merged list regardless.
								if (xInfo.Deviations != null && xInfo.Deviations.Count > 0)
								{
									if (resInformation.Deviations == null)
									{
										resInformation.Deviations = new List<Deviation>();
									}
									foreach (var d in xInfo.Deviations)
									{
										if (d.implant_direction_index != null && !string.IsNullOrWhiteSpace(d.implant_direction_index.index))
										{
											foreach (var partWithImplants in allParts.Values)
											{
												if (partWithImplants.name == d.part && partWithImplants.ImplantInfosSpecified)
												{
													foreach (var ii in partWithImplants.ImplantInfos)
													{
														var si = ii.InsertionAxisIndex != null ? ii.InsertionAxisIndex.Value : -1;
														if (si.ToString() == d.implant_direction_index.index.Trim())
														{
															ii.Deviation = d;
														}
													}
												}
											}
										}
										resInformation.Deviations.Add(d);
									}
								}
							}
						}
						catch (Exception ex)
						{
							throw new RunCNCCalculationException("Could not handle cnc statistics meta file", ex);
						}

						// Write experience information into CNCInfo file
						if (DentalData.Config.ApplicationSettings.NestingInterop2CNCInfoContainsLog)
						{
							resInformation.LogMessages = this._SendLogMessageAllLines.ToString();
						}
						// The .cncInfo file is rewritten after each part, so the last write holds
						// the full merge. Write failures are reported but not fatal.
						try
						{
							resInformation.SaveToFile(cncInfoFilename, resultFilename, machineDescriptor);
						}
						catch (Exception ex)
						{
							HandleException(new Exception("Could not write stats file: " + cncInfoFilename, ex), false);
						}
					}

					NumberOfMainStepsDone = (int)(stepsAfterCalculation + numMainStepsCompletelyPostProcessed * 0.5);

					// A kill request takes precedence and turns either failure into a user break.
					// Otherwise an error file fails the run with its text, even if a result was
					// written, and a missing result also fails.
					if (File.Exists(resultPathProcessError))
					{
						if (_KillReceived)
						{
							throw new UserBreakException();
						}
						string err = "Calculation stopped with an error...:" + FileUtil.ReadAllText(resultPathProcessError);
						SendTextMessage(err, 1);
						throw new RunCNCCalculationException(err, resInformation);
					}

					if (!File.Exists(resultPath))
					{
						if (_KillReceived)
						{
							throw new UserBreakException();
						}
						throw new RunCNCCalculationException("Calculation stopped with unknown error (missing result): " + resultPath, resInformation);
					}
					SendTextMessage("Calculation internally finished successfully, copying nc-data to output file!", 1);

					// This completes the production queue entry created before the process
					// started.
					if (isImmediateProduction && DentalData.Config.ApplicationSettings.NestingWriteProductionStatusFileToOriginalSaveFileName)
					{
						RunCNCProcess.WriteInProductionQueueFilesIfRequired(machineDescriptorToUse: machineDescriptor,
							createOrAddIntoRunningOrPendingQueue: false,
							createCompletedOrFailedFile: true,
							fnameCurrentCNCResultFileName: resultFilename,
							fnameCNCInfo: cncInfoFilename,
							information: resInformation);
					}

					// The old output is removed because both the encryption call and File.Copy
					// expect to create it. File.Copy without an overwrite flag throws on an
					// existing target.
					if (File.Exists(resultFilename))
					{
						try
						{
							File.Delete(resultFilename);
						}
						catch (Exception)
						{
							// unexpected error, ignore
							if (Debugger.IsAttached)
							{
								throw;
							}
						}
					}

					bool collCollistionsDetected = false;
					bool recoThumbnailCreated = false;
					string recoThumbnailFileName = null;
					try
					{
						// The thumbnail is rendered from the collected viewer objects and
						// containment curve meshes. It reports whether collisions were marked and
						// whether a reconstruction thumbnail file was created. Failures are only
						// reported.
						MaterialBlockLibraryEntry.CreateThumbnailWithRemoveDistanceMarks_ExportRecoThumbnail(out collCollistionsDetected, out recoThumbnailCreated, out recoThumbnailFileName, ref collisionThumbNail, ref containmentCurveViewerObjects, resultFilename, mb, viewerObjects, fnameEverythingOutputFolder, partdef.ProjectName, true);
					}
					catch (Exception ex)
					{
						HandleException(ex, false);
					}

					bool encryptedResultWritten = false;
					// Encrypted output needs statistics from the decrypted stream, an existing
					// result and a tags stream. If any is missing, the plain copy below is used.
					if (statisticsCorrectlyAvailable && File.Exists(resultPath) && tagsStream != null)
					{
						try
						{
							using (FileStream fsc = new FileStream(cncInfoFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
							{
								// A reconstruction STL is embedded only when the descriptor asks
								// for it and exactly one mesh path was recorded; it is streamed
								// with the first reconstruction.
								bool storeRecoStl = machineDescriptor.NestingInterop2XNCStoreRecoSTLFile;
								string fnameToUseForRecoStlAsXNCOnlyOne = storeRecoStl && (calculatedReconstructionStls != null) && (calculatedReconstructionStls.Count == 1) ?
									calculatedReconstructionStls.First().Value : null;
								using (Stream recoStreamsAsXNC = storeRecoStl && !String.IsNullOrEmpty(fnameToUseForRecoStlAsXNCOnlyOne) ? NestingInterop2XNCStoreRecoSTLFileStream(
									recos.Count > 0 ? recos[0] : null
									, fnameToUseForRecoStlAsXNCOnlyOne) : null)
								{
									// A thumbnail stream is opened only when one exists. The
									// reconstruction thumbnail is preferred over the collision
									// thumbnail.
									using (FileStream collThumbFileStream = collCollistionsDetected || recoThumbnailCreated ? new FileStream(recoThumbnailCreated ? recoThumbnailFileName : collisionThumbNail, FileMode.Open, FileAccess.Read, FileShare.ReadWrite) : null)
									{
										Stream streamToExportForCamImageInterfaceExport = collThumbFileStream;
										// The image is rotated only when the sign setting is
										// neither NaN nor zero and the machine's view angle is
										// non-zero. The angle is multiplied by the sign, so 90
										// with sign -1 rotates by -90. The rotated copy is
										// disposed after use, while the file stream is closed by
										// its using block.
										if (!double.IsNaN(ApplicationSettings.NestingInterop2CAMImageExportRotationSign) &&
											ApplicationSettings.NestingInterop2CAMImageExportRotationSign != 0 && collThumbFileStream != null &&
											Nesting.CurrentMachineDescriptor != null)
										{
											double rotationAngle = Nesting.CurrentMachineDescriptor.ViewRotationAngle;
											if (!double.IsNaN(rotationAngle) && (rotationAngle != 0))
											{
												try
												{
													Stream rotatedStream = ImageUtils.CreateRotateImageMemoryStream(collThumbFileStream, rotationAngle * ApplicationSettings.NestingInterop2CAMImageExportRotationSign);
													if (rotatedStream != null)
													{
														rotatedStream.Seek(0, SeekOrigin.Begin);
														streamToExportForCamImageInterfaceExport = rotatedStream;
													}
												}
												catch (Exception ex)
												{
													ErrorReporting.HandleException(new Exception("Nesting error rotating fnamecncThumbNail", ex), true);
												}
											}
										}
										// EncryptDataForCAM must leave the output file on disk. If
										// it does not, the exception sends execution to the
										// fallback handler and the plain copy runs.
										camMachineInterface.EncryptDataForCAM(resultFilename, tagsStream, fsc, streamToExportForCamImageInterfaceExport, recoStreamsAsXNC); // thumbnail is rotated
										if ((streamToExportForCamImageInterfaceExport != null) && (streamToExportForCamImageInterfaceExport != collThumbFileStream))
										{
											streamToExportForCamImageInterfaceExport.Dispose();
										}
										if (!File.Exists(resultFilename))
										{
											throw new Exception("EncryptDataForCAM output missing");
										}
										encryptedResultWritten = true;
									}
								}
							}
						}
						catch (Exception exctest)
						{
							// this is a handled exception, we will continue producing the (legacy) output file in this case
							HandleException(new Exception("EncAppendData crash", exctest), false);
						}
					}
					#region Copy nesting to calculation file
					try
					{
						if (!encryptedResultWritten)
						{
							// legacy support, simply copy file to data ccfile
							File.Copy(resultPath, resultFilename);
						}
						// The intermediate result and the .cncInfo file receive the output file's
						// creation and write times, so all related files carry matching stamps.
						File.SetCreationTimeUtc(resultPath, File.GetCreationTimeUtc(resultFilename));
						File.SetLastWriteTimeUtc(resultPath, File.GetLastWriteTimeUtc(resultFilename));

						if (cncInfoFilename != null && File.Exists(cncInfoFilename))
						{
							File.SetCreationTimeUtc(cncInfoFilename, File.GetCreationTimeUtc(resultFilename));
							File.SetLastWriteTimeUtc(cncInfoFilename, File.GetLastWriteTimeUtc(resultFilename));
						}
					}
					catch (Exception ex)
					{
						throw new RunCNCCalculationException("Could not open output file:" + resultPath + " -> " + resultFilename, ex);
					}
					#endregion
					// The APT file is copied as the output name plus ".apt_temp" and also receives
					// the output's timestamps.
					if (!string.IsNullOrEmpty(fnameCAMOutApt) && File.Exists(fnameCAMOutApt))
					{
						string resultFilenameApt = resultFilename + ".apt_temp";
						try
						{
							File.Copy(fnameCAMOutApt, resultFilenameApt);
							File.SetCreationTimeUtc(resultFilenameApt, File.GetCreationTimeUtc(resultFilename));
							File.SetLastWriteTimeUtc(resultFilenameApt, File.GetLastWriteTimeUtc(resultFilename));
						}
						catch (Exception ex)
						{
							throw new RunCNCCalculationException("Could not open output file:" + fnameCAMOutApt + " -> " + resultFilenameApt, ex);
						}
					}
					if (collCollistionsDetected && collisionThumbNail != null && File.Exists(collisionThumbNail))
					{
						File.SetCreationTimeUtc(collisionThumbNail, File.GetCreationTimeUtc(resultFilename));
						File.SetLastWriteTimeUtc(collisionThumbNail, File.GetLastWriteTimeUtc(resultFilename));
					}
					if (recoThumbnailCreated && recoThumbnailFileName != null && File.Exists(recoThumbnailFileName))
					{
						File.SetCreationTimeUtc(recoThumbnailFileName, File.GetCreationTimeUtc(resultFilename));
						File.SetLastWriteTimeUtc(recoThumbnailFileName, File.GetLastWriteTimeUtc(resultFilename));
					}

					NumberOfMainStepsDone = (int)(stepsAfterCalculation + numMainStepsCompletelyPostProcessed * 0.8);

					// Every part is simulated into the same default simulation file name, handing
					// over its own simulation output path.
					if (CreateSimulationFile)
					{
						// Create simulation file, process and copy to target
						foreach (Reconstruction simulatedReco in allParts.Keys)
						{
							Part p2 = allParts[simulatedReco];
							ProcessNewSimulationFile(mb, p2.SimulateToSTL.stl_file, null, simulationMeshDefaultFilename);
						}
					}

					SendTextMessage("Calculation finished successfully for this part!", 1);
					NumberOfMainStepsDone = NumberOfMainStepsToDo;
				}
				finally
				{
					// Asynchronous reads are cancelled in separate try blocks because cancelling
					// throws if reading never started. The process is closed only after it has
					// exited.
					if (fs2 != null)
					{
						fs2.Dispose();
						fs2 = null;
					}
					if (p != null)
					{
						try
						{
							p.CancelErrorRead();
							p.CancelOutputRead();
						}
						catch (Exception)
						{

						}
						try
						{
							if (p.HasExited)
							{
								p.Close();
							}
						}
						catch (Exception)
						{

						}
					}
					RaiseUpdateProgress(); // write log lines
				}

				ExoAppInfo.StatisticsLogUsage("Nesting.Interop2.WithMultiPart");

				NestingInteropInterface.EmitStatisticsForReconstructions(recos, "Interop2", strMachineName);

				// End
				SendTextMessage("InteropMDW Finished", 1);
				if (!_KillReceived)
				{
					NumberOfMainStepsDone = NumberOfMainStepsToDo;
				}
			}
			catch (Exception ex)
			{
				// On any failure, the output and .cncInfo files are deleted so that no partial
				// result looks valid. The bare throw keeps the original stack trace.
				this.SendLogMessage("Exception occured:" + Environment.NewLine + ex?.ToString());

				if (resultFilename != null && File.Exists(resultFilename))
				{
					try
					{
						File.Delete(resultFilename);
					}
					catch (Exception)
					{
						// unexpected error, ignore
					}
				}
				if (cncInfoFilename != null && File.Exists(cncInfoFilename))
				{
					try
					{
						File.Delete(cncInfoFilename);
					}
					catch (Exception)
					{
						// unexpected error, ignore
					}
				}
				throw;
			}
			finally
			{
				// This runs on success, failure and user break. It stops any child process still
				// listed, deletes temporary files, releases the synchronizer and balances the
				// running counter.
				KillAllChildProcesses();
				DeleteTemporaryFiles();
				if (di != null)
				{
					di.Dispose();
					di = null;
				}
				_IsRunning--;
			}

			// The log text is attached again so that messages written after the last .cncInfo save
			// are included in the returned Information.
			if (DentalData.Config.ApplicationSettings.NestingInterop2CNCInfoContainsLog)
			{
				resInformation.LogMessages = this._SendLogMessageAllLines.ToString();
			}
			return resInformation;
		}

		/// <summary>
		/// Writes one reconstruction's calculation input into mainDirectory\recoDirectory and
		/// returns the filled Part, already appended to partdef. The folder receives the blank,
		/// reco mesh, supports, stabilizers, collision meshes and the curves.mwd text file, with
		/// paths stored relative to mainDirectory. containmentCurve returns the outer curve when
		/// several distance markers were merged, otherwise the inner one. Failed writes and invalid
		/// axes throw.
		/// </summary>
		public Part AddReconstruction(PartDef partdef, string out_format, MaterialBlock mb,
			string blankSTL, string recoName, Reconstruction rec, int recIndexInThisCalculation,
			MachineDescriptor machineDescriptor,
			MaterialBlockTypeDescriptor materialBlockTypeDescriptor,
			string mainDirectory,
			string recoDirectory,
			out List<DentalBaseDotNet.Vec3> containmentCurve, string recoLogMessagePrefix, out string out_generatedRecoFilenameOfPart)
		{
			string writeThisPartRootDir = Path.Combine(mainDirectory, recoDirectory);

			KillAllChildProcesses_AddWatchFolder(writeThisPartRootDir);

			Directory.CreateDirectory(writeThisPartRootDir);
			// A trailing separator is added because every later file name is built by plain
			// concatenation onto this folder.
			if (!writeThisPartRootDir.EndsWith(@"\"))
				writeThisPartRootDir += @"\";

			SendTextMessage(recoLogMessagePrefix + " blank", 1);
			containmentCurve = null;
			Part part = new Part();
			// Run passes the machine name here. A strategy may later override the format.
			part.Out_Mode.format = out_format;
			part.name = recoName;

			// Part information from the reconstruction is set before any files are written.
			SetPartInformationFromReco(part, mb, rec, recIndexInThisCalculation);

			// prepare file names
			bool isSupportHolderMaterial = (materialBlockTypeDescriptor != null) && materialBlockTypeDescriptor.IsSupportHolderMaterial;
			bool isGrindingMaterial = materialBlockTypeDescriptor != null && materialBlockTypeDescriptor.IsGrindingMaterial;
			
			#region write support holder and blank, store in part

			// Preform placement widens the milling axis limit later. The support holder flag can
			// also be forced by a non-empty holder area on the nesting.
			bool preformPlacementUsed = materialBlockTypeDescriptor != null && materialBlockTypeDescriptor.PreformPlacementUsed;
			// The holder area is saved as "connector_holder" in the part folder. If saving fails,
			// the material's SupportConnector path is used instead. The mesh's file name is
			// restored to what it had before saving.
			if (Nesting.MaterialBlockSupportHolderArea != null && Nesting.MaterialBlockSupportHolderArea.VertexCount > 0)
			{
				isSupportHolderMaterial = true;
				// save support_connector back to disk
				string supportConnectorFileName = writeThisPartRootDir + @"connector_holder" + MeshFileExtension;
				string collisionBlockFNameOrg = Nesting.MaterialBlockSupportHolderArea.FileName;
				if (Nesting.MaterialBlockSupportHolderArea.SaveToFile(MeshFileExtensionFormat, supportConnectorFileName) == RetVal.OK)
					part.connector_collcheck = ConfigBase.MakePathRelativeToOrReturnOriginal(supportConnectorFileName, mainDirectory);
				else
					// store supports with reco:
					part.connector_collcheck = ConfigBase.MakePathRelativeToOrReturnOriginal(materialBlockTypeDescriptor.SupportConnector, mainDirectory);
				Nesting.MaterialBlockSupportHolderArea.FileName = collisionBlockFNameOrg;
			}
			else
			{
				part.connector_collcheck = materialBlockTypeDescriptor != null ? materialBlockTypeDescriptor.SupportConnector : null;
			}


			try
			{
				// The shared blank is copied into the part folder. If the copy fails, the part
				// keeps pointing at the shared blank, and the error is ignored.
				string blankSTLFileName = writeThisPartRootDir + @"blank" + MeshFileExtension;
				File.Copy(blankSTL, blankSTLFileName, true);
				blankSTL = blankSTLFileName;
			}
			catch (Exception)
			{
			}

			part.is_grinding_material = isGrindingMaterial;
			part.is_support_holder = isSupportHolderMaterial;
			#endregion

			#region write reco
			SendTextMessage(recoLogMessagePrefix + " mesh", 1);

			part.blank = ConfigBase.MakePathRelativeToOrReturnOriginal(blankSTL, mainDirectory);
			string fnameMeshForWelnodor = writeThisPartRootDir + @"reco" + MeshFileExtension;

			// Feature label flags must be written onto the mesh before it is saved, so that they
			// end up in the reco file.
			if (ApplicationSettings.NestingInterop2ExportImplantGeometryFeatureLabelsToSTL)
			{
				GreenBody.WriteSTLTriangleOutputFlagsForImplantGeometryAndEmergenceProfile(rec);
			}
			if (rec.SaveToFile(MeshFileExtensionFormat, fnameMeshForWelnodor) != RetVal.OK)
			{
				throw new Exception("Could not write to file:" + fnameMeshForWelnodor);
			}
			#endregion

			// This is a breadth-first walk starting at rec. Supports are collected once each.
			// Stabilizers at either end are queued so that their own supports are collected too,
			// while material blocks are never queued. For example, rec with support s1 to
			// stabilizer A, and A with s2 to the top border dummy, gives queue [rec, A], supports
			// [s1, s2] and stabilizers [A]. s2 is also marked as already written.
			List<ViewerObject> stabilizers = new List<ViewerObject>();
			List<Reconstruction> recosToWrite = new List<Reconstruction>();
			recosToWrite.Add(rec);
			int i = 0;
			List<Support> supports = new List<Support>();
			List<Support> alreadyWrittenSupports = new List<Support>();


			// The gingiva curve counter is passed by ref so that curve blocks are numbered
			// consecutively across calls.
			int gingivaCurveNumber = 1;
			var message = new StringBuilder();

			SendTextMessage(recoLogMessagePrefix + " pins", 1);
			while (i < recosToWrite.Count)
			{
				if (_KillReceived)
				{
					throw new UserBreakException();
				}
				Reconstruction p = recosToWrite[i];
				i++;
				foreach (Support support in p.Supports)
				{
					if (!supports.Contains(support))
					{
						supports.Add(support);
					}
					if (support.FromReconstruction is Stabilizer)
					{
						if (!stabilizers.Contains(support.FromReconstruction))
						{
							stabilizers.Add(support.FromReconstruction);
						}
						if (!recosToWrite.Contains(support.FromReconstruction))
						{
							if (!(support.FromReconstruction is MaterialBlock))
								recosToWrite.Add(support.FromReconstruction);
						}
					}
					if (support.ToReconstruction is Stabilizer)
					{
						if (!stabilizers.Contains(support.ToReconstruction))
						{
							stabilizers.Add(support.ToReconstruction);
						}
						if (!recosToWrite.Contains(support.ToReconstruction))
						{
							if (!(support.ToReconstruction is MaterialBlock))
								recosToWrite.Add(support.ToReconstruction);
						}
					}
					if ((support.FromReconstruction is MaterialBlockBorderDummyTop) || (support.ToReconstruction is MaterialBlockBorderDummyTop))
					{
						if (!alreadyWrittenSupports.Contains(support))
						{
							alreadyWrittenSupports.Add(support);
						}
					}
				}
			}

			// Supports are written before the stabilizers. Those touching the top border dummy are
			// passed as already written.
			WriteSupports(part, mainDirectory, writeThisPartRootDir, recosToWrite, supports, alreadyWrittenSupports, recoLogMessagePrefix);
			if (stabilizers.Count > 0)
			{
				SendTextMessage(recoLogMessagePrefix + " stabs", 1);
				// All stabilizers reached from this part are merged into one "reco_stabilizer"
				// mesh. A failed save is fatal.
				using (ViewerObject mergedStabilizers = GreenBody.MergeNestingParts(stabilizers, false))
				{
					string fnameStabiliziers = writeThisPartRootDir + Path.GetFileNameWithoutExtension(fnameMeshForWelnodor) + "_stabilizer" + MeshFileExtension;
					if (mergedStabilizers.SaveToFile(MeshFileExtensionFormat, fnameStabiliziers) == RetVal.OK)
					{
						part.stabilizer = ConfigBase.MakePathRelativeToOrReturnOriginal(fnameStabiliziers, mainDirectory);
					}
					else
					{
						throw new Exception("Error writing stabilizer:" + fnameStabiliziers);
					}
				}
			}
			// The reco mesh path is returned as a full path for Run's existence check and the
			// optional embedded STL.
			part.coping = new Coping(ConfigBase.MakePathRelativeToOrReturnOriginal(fnameMeshForWelnodor, mainDirectory), _stl, fnameMeshForWelnodor);
			out_generatedRecoFilenameOfPart = Path.GetFullPath(fnameMeshForWelnodor);

			// The wing and pin plane entries are only paths derived from the reco name,
			// "reco_WT.stl", "reco_WB.stl" and "reco_pin_plane.stl". Nothing is written to them
			// here.
			part.calc_wing_top = ConfigBase.MakePathRelativeToOrReturnOriginal(writeThisPartRootDir + Path.GetFileNameWithoutExtension(fnameMeshForWelnodor) + "_WT.stl", mainDirectory);
			part.calc_wing_bottom = ConfigBase.MakePathRelativeToOrReturnOriginal(writeThisPartRootDir + Path.GetFileNameWithoutExtension(fnameMeshForWelnodor) + "_WB.stl", mainDirectory);
			part.calc_pin_plane = ConfigBase.MakePathRelativeToOrReturnOriginal(writeThisPartRootDir + Path.GetFileNameWithoutExtension(fnameMeshForWelnodor) + "_pin_plane.stl", mainDirectory);

			// Write fixture and clampholder
			if (DentalData.Config.ApplicationSettings.NestingInterop2ExportHolderAndFixture)
			{
				WriteFixtureAndHolder(mainDirectory: mainDirectory,
					outputDirectory: writeThisPartRootDir,
					machineDescriptor: machineDescriptor,
					materialBlockTypeDescriptor: materialBlockTypeDescriptor,
					mb: mb,
					recsAndStabs: recosToWrite,
					connectors: supports,
					partdef: partdef,
					part: part);
			}

			// write curves
			SendTextMessage(recoLogMessagePrefix + " meta", 1);

			// The screw channel dictionary filled here is reused below by the screw channel and
			// emergence profile branches. A false result or an invalid bridge centre aborts the
			// part.
			Dictionary<int, ScrewChannelDescriptor> actualReconstructionSubSurfaceTypeToScrewChannelAxisIndexDictionary = null;

			Vec3 centerBridge;
			if (!rec.CalculateCAMKernelOutputBasicInformation(
				out centerBridge,
				out actualReconstructionSubSurfaceTypeToScrewChannelAxisIndexDictionary,
				preformPlacementUsed, true))
			{
				throw new Exception("CAMInvalid no insertion axis found for part");
			}
			if (centerBridge.isNaN_Or_Infinity)
			{
				throw new Exception("CAMInvalid centerbridge");
			}
			// The milling axis is clamped to a wider range with preform placement than without. A
			// NaN or zero axis aborts.
			Vec3 millingAxis = rec.CalculateMillingAxis(true, preformPlacementUsed ?
															 ClampMachineAxisLimits.Limit0_30 :
															 ClampMachineAxisLimits.Limit0_20);
			if (millingAxis.isNaN_Or_Infinity || millingAxis.isZeroVector)
			{
				throw new Exception("CalculateMillingAxis failed for Reconstruction");
			}
			message.AppendLine("START_I");
			message.AppendLine(MDWPointString(centerBridge));
			message.AppendLine(MDWPointString(centerBridge + MDWRoundAxis(millingAxis)));
			message.AppendLine("END_I");

			// Append the open clamp area to the output for the test window :
			if (rec.HolderClampOpenAreaDefinitionUsedInReconstruction &&
				rec.Nesting.NestingClampHolderOpenAreaDefinitionAllowed)
			{
				// When an open clamp area is used, the IV1 block gets its inner and outer middle
				// points. The detail mesh is saved in Hak format; an empty mesh or failed save
				// turns the open area off again. If no detail definition exists, the flag stays on
				// without a mesh.
				var ol = rec.HolderClampOpenArea_GetDefinitionUsedInReconstruction();
				if (ol != null)
				{
					part.UseOpenClampArea = true;

					message.AppendLine("START_IV1");
					message.AppendLine(MDWPointString(ol.InnerPointMiddle));
					message.AppendLine(MDWPointString(ol.OuterPointMiddle));
					message.AppendLine("END_IV1");

					var crc = rec.HolderClampOpenArea_GetDefinitionUsedInReconstructionForCpp();
					if (crc != null)
					{
						using (var vo = crc.ExtractPointsInMeshThatAreInAllowedOpenAreaAsForMillingOutput(rec))
						{
							if (vo != null && vo.TriangleCount != 0)
							{
								string crcmeshfilename = writeThisPartRootDir + Path.GetFileNameWithoutExtension(fnameMeshForWelnodor) + "_holderclampopenareadetails" + MeshFileExtension;
								if (vo.SaveToFile(hak_cnc.Base_Object.MeshFileFormat.Hak, crcmeshfilename) == RetVal.OK)
								{
									part.UseOpenClampArea_SurfaceAreaMeshFileName = crcmeshfilename;
								}
								else
								{
									part.UseOpenClampArea = false;
								}
							}
							else
							{
								part.UseOpenClampArea = false;
							}
						}
					}
				}
			}


			// distance marker
			Vec3 containmentCurvesAxisCombined = Vec3.Zero;

			// innerCurve comes from the first distance marker. outerCurves is only produced when
			// several markers are merged.
			List<DentalBaseDotNet.Vec3> outerCurves = null;
			List<DentalBaseDotNet.Vec3> innerCurve = null;

			SendTextMessage(recoLogMessagePrefix + " dist calc", 1);


			// Each reconstruction and stabilizer gets its own distance marker. Valid stamp-out
			// axes are summed to orient the combined marker. The loaded-curve flag starts true
			// unless the block is a premill abutment.
			OBox3 materialBlockMaxExtent = GetMaterialBlockBoxForDistanceMarkerCreation(mb);
			List<ViewerObject> distanceMarkerViewerObjects = new List<ViewerObject>();
			foreach (Reconstruction rc in recosToWrite)
			{
				GreenBody.RemoveMaterialProperties cfg = rc.GenerateRemoveMaterialProperties(false);
				if (!cfg.StampOutAxisWorld.isNaN_Or_Infinity && !cfg.StampOutAxisWorld.isZeroVector)
					containmentCurvesAxisCombined.op_AdditionAssignment(cfg.StampOutAxisWorld);

				SendLogMessageForRemoveMaterialProperties(rc, cfg);
				SendLogMessage("Containment curve creation parameters for " + rc.Name + " MaterialEmptySpace=" +
					cfg.MaterialEmptySpace + " : StampOutAxisWorld = " + cfg.StampOutAxisWorld.ToString() + " additonalPartsCount(" + (cfg.additionalSubParts != null ? cfg.additionalSubParts.Count : 0).ToString() + ")");
				bool loadedCurveFromExistingMarker = mb == null || !mb.IsPremillAbutment;
				ViewerObject markerVOrc = null;
				try
				{
					markerVOrc = rc.CreateSeparatedDistanceMarker(ref cfg, materialBlockMaxExtent, 0 /*bs.NestingClusterIndex*/, false /*bs.NestingRemoveMaterialPropertiesContainmentCurveChordTolerance*/, ref loadedCurveFromExistingMarker);
				}
				catch (Exception ex)
				{
					throw new Exception("CreateSeparatedDistanceMarker crashed", ex);
				}
				// materialEmptySpace keeps the smallest positive spacing. For example, spacings
				// 0.2, 0 and 0.1 give 0.1, and zero never overwrites.
				if (cfg.MaterialEmptySpace > 0)
				{
					if ((part.materialEmptySpace == 0) || (cfg.MaterialEmptySpace < part.materialEmptySpace))
					{
						part.materialEmptySpace = cfg.MaterialEmptySpace;
					}
				}
				string sSmoothInfos = "";
				if (markerVOrc != null && markerVOrc.TriangleCount > 0)
				{
					CultureInfo ci = CultureInfo.InvariantCulture;
					string sSmoothInfosTemp = ", NestingSmoothDistanceMarkerCurves(MaxSkipLength={0},MaxInteriorError={1},MaxExteriorError={2},SubdivisionLimit={3},MinEdgeLengthInit={4})";
					sSmoothInfos += string.Format(ci, sSmoothInfosTemp, cfg.NestingSmoothDistanceMarkerCurvesMaxSkipLength, cfg.NestingSmoothDistanceMarkerCurvesMaxInteriorError, cfg.NestingSmoothDistanceMarkerCurvesMaxExteriorError, cfg.NestingSmoothDistanceMarkerCurvesSubdivisionLimit, cfg.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit);
				}
				SendLogMessage("Containment curve created  for " + rc.Name + " MaterialEmptySpace=" + cfg.MaterialEmptySpace + " Loaded from existing curve=" + loadedCurveFromExistingMarker + sSmoothInfos);
				if (markerVOrc != null && markerVOrc.TriangleCount > 0)
				{
					markerVOrc.__SaveToDebugFile(writeThisPartRootDir + "_debug_CreateDistanceMarker" + distanceMarkerViewerObjects.Count.ToString() + ".eoff");
					distanceMarkerViewerObjects.Add(markerVOrc);
				}


			}

			if (distanceMarkerViewerObjects.Count > 0)
			{
				List<ViewerObject> distanceMarkerViewerObjects_withvolume = new List<ViewerObject>();
				foreach (var vo in distanceMarkerViewerObjects)
				{
					distanceMarkerViewerObjects_withvolume.Add(vo);
				}

				OBox3 b2 = mb != null ? new OBox3(mb.BoundingBox) : new OBox3();

				// The inner B01 curve is always taken from the first marker, so with stabilizers
				// it follows the first object in recosToWrite, which is rec.
				if (distanceMarkerViewerObjects_withvolume.Count > 0)
				{
					// calc internal curves and dispose after processed
					innerCurve = CreateCurveFromDistanceMarker(distanceMarkerViewerObjects_withvolume[0]);
				}

				ViewerObject markerVOFinalCombined = null;

				// With several markers, they are merged and a new marker is created around them
				// with fixed 0.1 spacing. Its stamp-out axis is the normalised sum of the
				// individual axes, or Z when they cancel out. The source markers are disposed once
				// merged. With a single marker, that marker itself becomes the final one.
				if (distanceMarkerViewerObjects_withvolume.Count > 1)
				{
					ViewerObject voCombined = new ViewerObject(rec.Viewer);
					voCombined.SetMeshByMerging(distanceMarkerViewerObjects_withvolume, true);
					if (_KillReceived)
					{
						throw new UserBreakException();
					}

					// dispose all vobjects
					foreach (var vo in distanceMarkerViewerObjects)
					{
						vo.Dispose();
					}
					distanceMarkerViewerObjects.Clear();
					GreenBody.RemoveMaterialProperties dmrm = new GreenBody.RemoveMaterialProperties();

					dmrm.NestingSmoothDistanceMarkerCurves = ApplicationSettings.NestingSmoothDistanceMarkerCurves;
					dmrm.NestingSmoothDistanceMarkerCurvesMaxSkipLength = ApplicationSettings.NestingSmoothDistanceMarkerCurvesMaxSkipLength;
					dmrm.NestingSmoothDistanceMarkerCurvesMaxInteriorError = ApplicationSettings.NestingSmoothDistanceMarkerCurvesMaxInteriorError;
					dmrm.NestingSmoothDistanceMarkerCurvesMaxExteriorError = ApplicationSettings.NestingSmoothDistanceMarkerCurvesMaxExteriorError;
					dmrm.NestingSmoothDistanceMarkerCurvesSubdivisionLimit = ApplicationSettings.NestingSmoothDistanceMarkerCurvesSubdivisionLimit;
					dmrm.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit = ApplicationSettings.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit;

					dmrm.StampOutAxisWorld = Vec3.AxisZ;
					if (!containmentCurvesAxisCombined.isZeroVector)
					{
						dmrm.StampOutAxisWorld = containmentCurvesAxisCombined.GetNormalized();
					}

					dmrm.MaterialEmptySpace = 0.1;
					dmrm.MaterialToRemove = voCombined;
					string sSmoothInfos = "";
					if (dmrm.NestingSmoothDistanceMarkerCurves)
					{
						CultureInfo ci = CultureInfo.InvariantCulture;
						string sSmoothInfosTemp = ", NestingSmoothDistanceMarkerCurves(MaxSkipLength={0},MaxInteriorError={1},MaxExteriorError={2},SubdivisionLimit={3},MinEdgeLengthInit={4})";
						sSmoothInfos += string.Format(ci, sSmoothInfosTemp, dmrm.NestingSmoothDistanceMarkerCurvesMaxSkipLength, dmrm.NestingSmoothDistanceMarkerCurvesMaxInteriorError, dmrm.NestingSmoothDistanceMarkerCurvesMaxExteriorError, dmrm.NestingSmoothDistanceMarkerCurvesSubdivisionLimit, dmrm.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit);
					}
					SendLogMessage("Additional overall containment curve created with additional spacing of " + dmrm.MaterialEmptySpace.ToString() + sSmoothInfos);
					markerVOFinalCombined = GreenBody.CreateDistanceMarker(dmrm, materialBlockMaxExtent, 0 /*bs.NestingClusterIndex*/, false /*bs.NestingRemoveMaterialPropertiesContainmentCurveChordTolerance*/);
					dmrm.MaterialToRemove.__SaveToDebugFile(writeThisPartRootDir + "_debug_CreateDistanceMarker_final_source.eoff");
					voCombined.Dispose();
					markerVOFinalCombined.__SaveToDebugFile(writeThisPartRootDir + "_debug_CreateDistanceMarker_final.eoff");

					outerCurves = CreateCurveFromDistanceMarker(markerVOFinalCombined);
				}
				else if (distanceMarkerViewerObjects_withvolume.Count == 1)
				{
					markerVOFinalCombined = distanceMarkerViewerObjects_withvolume[0];
				}

				// The final marker is cut to a box and saved as the collision check mesh.
				if (markerVOFinalCombined != null)
				{
					ABox3 outBox = markerVOFinalCombined.BoundingBox;

					if (ApplicationSettings.MeshSaveToDebugFile)
					{
						// save debug info
						using (ViewerObject marker_bounding_box = MeshFactoryDotNet.CreateBox(markerVOFinalCombined.Viewer, outBox))
						{
							marker_bounding_box.__SaveToDebugFile(writeThisPartRootDir + "_debug_vo_markerbox.eoff");
						}

						using (ViewerObject vo_mbox = MeshFactoryDotNet.CreateBox(markerVOFinalCombined.Viewer, b2))
						{
							vo_mbox.__SaveToDebugFile(writeThisPartRootDir + "_debug_vo_mbox.eoff");
						}
					}

					// The marker's bounding box is shrunk by 0.02 on each side, or by the
					// configured offset vector when the setting is a valid vector. For example,
					// (0,0,0)–(10,10,5) becomes (0.02,0.02,0.02)–(9.98,9.98,4.98). The result is
					// then intersected with the block box.
					if (ApplicationSettings.NestingInterop2ContainmentCurveOffset.isNaN_Or_Infinity)
					{
						double dd = 0.02;
						outBox = new ABox3(outBox.Min + new Vec3(dd, dd, dd), outBox.Max - new Vec3(dd, dd, dd));
					}
					else
					{
						outBox = new ABox3(outBox.Min + ApplicationSettings.NestingInterop2ContainmentCurveOffset, outBox.Max - ApplicationSettings.NestingInterop2ContainmentCurveOffset);
					}

					if (ApplicationSettings.MeshSaveToDebugFile)
					{
						using (ViewerObject marker_bounding_box = MeshFactoryDotNet.CreateBox(markerVOFinalCombined.Viewer, outBox))
						{
							marker_bounding_box.__SaveToDebugFile(writeThisPartRootDir + "_debug_vo_markerbox_smaller.eoff");
						}
					}

					outBox = ((ABox3)b2).GetIntersection(outBox);
					if (ApplicationSettings.MeshSaveToDebugFile)
					{
						// save debug info
						using (ViewerObject marker_bounding_box = MeshFactoryDotNet.CreateBox(markerVOFinalCombined.Viewer, outBox))
						{
							marker_bounding_box.__SaveToDebugFile(writeThisPartRootDir + "_debug_vo_cutbox.eoff");
						}
					}

					markerVOFinalCombined.__SaveToDebugFile(writeThisPartRootDir + "_debug_vo_precut.eoff");

					// The marker is cut by the box's top and bottom planes along Z. The remainder
					// is trimmed to the blank and saved as "reco_colcheck.stl" in Hak format.
					// Without both cuts, no collision check mesh is set.
					ViewerObject resultCut = markerVOFinalCombined.CutMeshByPlane(outBox.GetPlane(Vec3.AxisZ));
					ViewerObject resultCut2 = null;
					if (resultCut != null)
					{
						resultCut.__SaveToDebugFile(writeThisPartRootDir + "_debug_voCut1.eoff");
						resultCut2 = resultCut.CutMeshByPlane(outBox.GetPlane(-Vec3.AxisZ));
					}
					if (resultCut2 != null)
					{
						resultCut2.__SaveToDebugFile(writeThisPartRootDir + "_debug_voCut.eoff");
						TrimColCheckToBlankIfRequired(resultCut2, mb, rec, (Vec3.AxisZ));
						string fnameMarkerFinal = writeThisPartRootDir + Path.GetFileNameWithoutExtension(fnameMeshForWelnodor) + "_colcheck.stl";
						resultCut2.SaveToFile(MeshFileFormat.Hak, fnameMarkerFinal);

						part.blank_collcheck = ConfigBase.MakePathRelativeToOrReturnOriginal(fnameMarkerFinal, mainDirectory);

						resultCut2.Dispose();
					}
					if (resultCut != null)
					{
						resultCut.Dispose();
					}
					// dispose
					markerVOFinalCombined.Dispose();
				}
			}

			if (_KillReceived)
			{
				throw new UserBreakException();
			}
			SendTextMessage(recoLogMessagePrefix + " meta2", 1);
			// write curves
			if (innerCurve != null)
			{
				// The inner curve is written as B01, or as SVB01 when the rename setting is on and
				// the open clamp area is used. The first point is repeated at the end to close the
				// loop.
				if (ApplicationSettings.NestingInterop2OpenHolderClampCaseRenameBCurveToSVB01 &&
					part.UseOpenClampArea == true)
				{
					message.AppendLine("START_SVB01");
				}
				else
				{
					message.AppendLine("START_B01");
				}
				for (int k = 0; k < innerCurve.Count; k++)
				{
					message.AppendLine(MDWPointString(innerCurve[k]));
				}
				message.AppendLine(MDWPointString(innerCurve[0]));
				if (ApplicationSettings.NestingInterop2OpenHolderClampCaseRenameBCurveToSVB01 &&
					part.UseOpenClampArea == true)
				{
					message.AppendLine("END_SVB01");
				}
				else
				{
					message.AppendLine("END_B01");
				}
			}

			// The outer curve from merged markers becomes the STB01 block, also closed by
			// repeating its first point.
			if (outerCurves != null)
			{
				message.AppendLine("START_STB01");
				for (int k = 0; k < outerCurves.Count; k++)
				{
					message.AppendLine(MDWPointString(outerCurves[k]));
				}
				message.AppendLine(MDWPointString(outerCurves[0]));
				message.AppendLine("END_STB01");

			}

			// The curve handed back to Run prefers the merged outer curve and falls back to the
			// inner one.
			if (outerCurves != null && outerCurves.Count > 0)
			{
				containmentCurve = outerCurves;
			}
			else if (innerCurve != null)
			{
				containmentCurve = innerCurve;
			}

			// writtenCrowns lets later subparts append their caps to the crown caps file written
			// by an earlier subpart within this same call.
			bool writtenCrowns = false;

			bool loadStlInsteadWriteOutput = false;
			bool? forceCreateCapingSurfacesForCrowns = null;

			// Each global subpart is written by surface type: dentures through their own writer,
			// preparation-like surfaces as margins with optional caps, screw channels and
			// emergence profiles. Block names carry the subpart index k, such as I2, CP2 and C2.
			List<Reconstruction.Part> allMergedStabs = rec.PartsInGlobalCS;
			for (int k = 0; k < allMergedStabs.Count; k++)
			{
				Reconstruction.Part subpart = allMergedStabs[k];
				int index = k;

				List<Vec3> margin = null;
				bool isOrthodonticsBiteElevation = subpart.surfaceType == SurfaceType.ST_ORTHODONTICS_CURVE_OF_OCCLUSION_RESTORATION_BITE_ELEVATION_INVISALIGN ||
					subpart.surfaceType == SurfaceType.ST_ORTHODONTICS_CURVE_OF_OCCLUSION_RESTORATION_BITE_ELEVATION_PREMILLED;

				if (subpart.recoType == (int)hak_cnc.ReconstructionBase.ReconstructionType.RECO_SUPRASTRUCTURE_DENTURE)
				{
					WritePreManufacturedDenture(mainDirectory: mainDirectory,
						outputDirectory: writeThisPartRootDir,
						part: part,
						rec: rec,
						iRec: k,
						mwdBuilder: message,
						iRecoPart: k,
						recoPart: subpart);
				}
				else if (subpart.surfaceType == SurfaceType.ST_CROWN_PREPARATION ||
					subpart.surfaceType == SurfaceType.ST_MODEL_RESTORATION ||
					subpart.surfaceType == SurfaceType.ST_PROSTHETICS_IMPLANT_ABUTMENT ||
					(subpart.typeString != null && subpart.typeString.ToLowerInvariant().Contains("overpress") && 
					subpart.surfaceType != SurfaceType.ST_PROSTHETICS_IMPLANT_SCREW_CHANNEL && 
					subpart.surfaceType != SurfaceType.ST_HEADER_OVER_PRESS_IMPLANT )
					|| ( 
					subpart.surfaceType == SurfaceType.ST_PROSTHETICS_PREMILLED_CROWN || 
					subpart.surfaceType == SurfaceType.ST_HEADER_OVER_PRESS_ABUTMENT
				    )
					|| subpart.surfaceType == SurfaceType.ST_PROSTHETICS_PREMILLED_ABUTMENT
					|| isOrthodonticsBiteElevation
					|| subpart.surfaceType == SurfaceType.ST_PROSTHETICS_FAUXROW_PONTIC
					)
				{
					// For premilled crowns, premilled abutments and bite elevations, the first
					// such subpart decides whether caps are forced. The decision depends on
					// whether any subpart of the same surface type yields a margin. If none does
					// and the subpart is not premilled, the decision is reset and this subpart
					// skipped, so the next one decides again.
					if (subpart.surfaceType == SurfaceType.ST_PROSTHETICS_PREMILLED_CROWN || subpart.surfaceType == SurfaceType.ST_PROSTHETICS_PREMILLED_ABUTMENT || isOrthodonticsBiteElevation)
					{
						if (!forceCreateCapingSurfacesForCrowns.HasValue)
						{
							forceCreateCapingSurfacesForCrowns = false;
							// check if a preparation curve already exists:
							for (int z = 0; z < allMergedStabs.Count; z++)
							{
								Reconstruction.Part subpartMargin = allMergedStabs[z];
								if (subpartMargin.surfaceType == subpart.surfaceType)
								{
									margin = ExtractPreparationMargin(rec, ref subpartMargin, true);
									if (margin != null && margin.Count > 0)
									{
										forceCreateCapingSurfacesForCrowns = true;
										break;
									}
								}
							}
							if (!forceCreateCapingSurfacesForCrowns.Value)
							{
								bool isPremilledCrown = subpart.surfaceType == SurfaceType.ST_ORTHODONTICS_CURVE_OF_OCCLUSION_RESTORATION_BITE_ELEVATION_PREMILLED || subpart.surfaceType == SurfaceType.ST_PROSTHETICS_FAUXROW_PONTIC;
								// we did not write a crown preparation... we will however write one
								margin = ExtractPreparationMargin(rec, ref subpart, isPremilledCrown);
								if (!isPremilledCrown && (margin == null || margin.Count == 0))
								{
									forceCreateCapingSurfacesForCrowns = null;
									continue;
								}
							}
						}
						else
						{
							margin = ExtractPreparationMargin(rec, ref subpart, true);
						}
					}
					else
					{
						// Faux-row pontics are handled like implant reconstructions. Their margin
						// is skipped when partial framework margin export is off, or when it is
						// limited to other types and this is a basic crown or framework.
						bool isImplantReco = (subpart.surfaceType == SurfaceType.ST_HEADER_OVER_PRESS_ABUTMENT) ;
						if (subpart.surfaceType == SurfaceType.ST_PROSTHETICS_FAUXROW_PONTIC)
						{
						    isImplantReco = true;
							if (!DentalData.Config.ApplicationSettings.NestingInterop2ExportPartialFrameworkMargin ||
							(DentalData.Config.ApplicationSettings.NestingInterop2ExportPartialFrameworkMarginButOnlyForNonPartialFrameworkReconstructionTypes &&
								(subpart.recoType == (int)hak_cnc.ReconstructionBase.ReconstructionType.RECO_BASIC_CROWN ||
								subpart.recoType == (int)hak_cnc.ReconstructionBase.ReconstructionType.RECO_FRAMEWORK)))
							{
								continue;
							}
						}

						margin = ExtractPreparationMargin(rec, ref subpart, isImplantReco);
					}

					// A subpart without a margin writes no blocks. A bite elevation still needs
					// its secondary directions, which are written before skipping.
					if (margin == null || margin.Count == 0)
					{
						if (isOrthodonticsBiteElevation)
						{
							// the secondary information is still required without margin
							StringWriteSecondaryOIDirectionsIfRequired(message, rec, subpart, k);
						}
						continue;
					}

					// If the subpart has no valid bottom centre, the mean of the margin points is
					// used. For example, (0,0,0), (2,0,0) and (2,2,0) give (4/3, 2/3, 0). The
					// insertion axis is clamped to the machine and rounded before being added.
					message.AppendLine("START_I" + k);
					Vec3 centerbottom = subpart.centerOfBottom;
					if (centerbottom.isNaN_Or_Infinity)
					{
						centerbottom = Vec3.Zero;
						foreach (var v2 in margin)
						{
							centerbottom.op_AdditionAssignment(v2);
						}
						centerbottom.op_DivisionAssignment(margin.Count);
					}
					message.AppendLine(MDWPointString(centerbottom));
					message.AppendLine(MDWPointString(centerbottom + MDWRoundAxis(ClampToMachineAxis(subpart.axisInsertion))));
					message.AppendLine("END_I" + k);

					// center point?
					message.AppendLine("START_CP" + k);
					message.AppendLine(MDWPointString(centerbottom));
					message.AppendLine("END_CP" + k);

					SendTextMessage(recoLogMessagePrefix + " margin", 1);

					// Caps are off by default, follow the forced decision when one was made, and
					// are always on for premilled abutments, bite elevations and support holder
					// material.
					bool createCAPplanesOnImplantBases = false; // this is the generic off setting for implant bases
					if (forceCreateCapingSurfacesForCrowns.HasValue)
					{
						createCAPplanesOnImplantBases = forceCreateCapingSurfacesForCrowns.Value;
					}
					if ((subpart.surfaceType == SurfaceType.ST_PROSTHETICS_PREMILLED_ABUTMENT) || 
						isOrthodonticsBiteElevation ||
						isSupportHolderMaterial)
					{
						createCAPplanesOnImplantBases = true;
					}
					if (createCAPplanesOnImplantBases && (margin != null) && (margin.Count > 0))
					{
						SendTextMessage(recoLogMessagePrefix + " cape preps", 1);
						using (ViewerObject vo = GreenBody.CreateCapingSurface(rec.Viewer, margin,
							subpart.axisInsertion,
							0.05))
						{
							string fnameVO = writeThisPartRootDir + Path.GetFileNameWithoutExtension(fnameMeshForWelnodor) + "_crowncaps.stl";
							
							// save-append crown pins, if this is an append operation!
							if (writtenCrowns && File.Exists(fnameVO))
							{
								// Once caps have been written in this call, the existing crowncaps
								// file is merged into the new mesh, so all subparts share one
								// file. A file that cannot be read is overwritten.
								try
								{
									using (ViewerObject voEx = new ViewerObject(vo.Viewer, fnameVO, false, false))
									{
										vo.CopyIntoMesh(voEx, true);
									}
								}
								catch (Exception)
								{
									// ignore these exceptions we simply overwrite the file. The file might be corrupt!
								}
							}

							if (vo.SaveToFile(MeshFileFormat.Hak, fnameVO) == RetVal.OK)
							{
								writtenCrowns = true;

								part.cap_preparation = ConfigBase.MakePathRelativeToOrReturnOriginal(fnameVO, mainDirectory);

							}
						}
					}
				}
				else if (subpart.surfaceType == SurfaceType.ST_PROSTHETICS_IMPLANT_SCREW_CHANNEL)
				{
					WriteImplantScrewChannel(rec, mainDirectory, writeThisPartRootDir,
						recoLogMessagePrefix, part,
						fnameMeshForWelnodor, message, actualReconstructionSubSurfaceTypeToScrewChannelAxisIndexDictionary, ref loadStlInsteadWriteOutput, ref subpart,
						index, ref margin);
				}
				else if (subpart.surfaceType == SurfaceType.ST_PROSTHETICS_ABUTMENT_MARGIN && ApplicationSettings.NestingInterop2WriteEmergenceProfileBackwardCompatibility != 0)
				{
					SendTextMessage(recoLogMessagePrefix + " emergence", 1);
					// The emergence profile is written only for backward compatibility. It needs a
					// screw channel entry for this bridge element whose abutment margin has more
					// than two points. It is closed by repeating its first point.
					if ((actualReconstructionSubSurfaceTypeToScrewChannelAxisIndexDictionary != null) && actualReconstructionSubSurfaceTypeToScrewChannelAxisIndexDictionary.ContainsKey(subpart.ElementIndexInBridge))
					{
						ScrewChannelDescriptor.SubObject so;
						if (actualReconstructionSubSurfaceTypeToScrewChannelAxisIndexDictionary[subpart.ElementIndexInBridge].SubObjectWithMargin.TryGetValue(SurfaceType.ST_PROSTHETICS_ABUTMENT_MARGIN, out so) && so.SubObjectMargin != null && so.SubObjectMargin.Count > 2)
						{
							message.AppendLine("START_SE" + k);
							for (int k2 = 0; k2 < so.SubObjectMargin.Count; k2++)
							{
								message.AppendLine(MDWPointString(so.SubObjectMargin[k2]));
							}
							message.AppendLine(MDWPointString(so.SubObjectMargin[0]));
							message.AppendLine("END_SE" + k);
						}
					}


				}

				// Secondary directions are written for every subpart that reaches this point,
				// whichever branch handled it.
				StringWriteSecondaryOIDirectionsIfRequired(message, rec, subpart, k);
				// The margin is written as C<k> and closed by repeating its first point, so C2
				// ends with the same point it started with.
				if (margin != null)
				{
					// position output
					message.AppendLine("START_C" + k);
					for (int l = 0; l < margin.Count; l++)
					{
						message.AppendLine(MDWPointString(margin[l]));
					}
					message.AppendLine(MDWPointString(margin[0]));
					message.AppendLine("END_C" + k);
				}
			}

			// Virtual gingiva curves and attachment data are appended last. Attachment handling
			// may also add script variables to the part.
			WriteVirtualGingivaCurves(message, rec, ref gingivaCurveNumber);
			WriteMergedAttachmentInfos(message, rec, part, part.variables);

			#region Writing to File
			string fnameOutputCurveMol = writeThisPartRootDir + "curves.mwd";

			SendTextMessage(recoLogMessagePrefix + ".", 1);

			// curves.mwd is created fresh in the part folder with all collected blocks. Only after
			// it is written is the Part appended to partdef, so a failure here leaves partdef
			// without this part.
			using (FileStream fs1 = new FileStream(fnameOutputCurveMol, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				using (StreamWriter sw = new StreamWriter(fs1))
				{
					sw.WriteLine(message.ToString());
					part.curve = ConfigBase.MakePathRelativeToOrReturnOriginal(fnameOutputCurveMol, mainDirectory);
				}
			}
			#endregion // write to file
			partdef.Parts.Add(part);
			return part;
		}

	}
}
