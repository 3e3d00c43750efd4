using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Utils;
using DentalNesting.CNCFileInformation;
using welnodor.Maintenance;
using static DentalData.Config;

using File = System.IO.File;
using Process = System.Diagnostics.Process;

namespace DentalNesting.InterOp.MDW
{
	/// <summary>
	/// Writes a nesting for the external MDW calculator and runs it: every reconstruction is
	/// written into its own folder (blank, meshes, curves.mwd, partdef.xml), the calculator is
	/// started on it, its progress file is polled, and its statistics, collision status and NC
	/// output are collected into one CNC file with its .cncInfo file.
	/// </summary>
	public partial class NestingToMDW : IDisposable
	{
		#region mesh file format

		/// <summary>
		/// Format of the meshes written for the calculator. It stays Undetermined (format from the
		/// file extension) unless a crypto extension is configured for nesting interops.
		/// </summary>
		public static MeshFileFormat MeshFileExtensionFormat = MeshFileFormat.Undetermined;

		/// <summary>
		/// Extension of the meshes written for the calculator. Shared by all instances: a run in
		/// confidential mode switches it to the crypto extension for every mesh written afterwards.
		/// </summary>
		public static string MeshFileExtension = ".stl";

		/// <summary>
		/// A crypto extension configured for nesting interops switches all meshes to the
		/// encrypted format.
		/// </summary>
		static NestingToMDW()
		{
			string env_extension = DentalBaseNatives.CryptoMeshExtension_NestingInterop;
			if (!string.IsNullOrEmpty(env_extension))
			{
				MeshFileExtension = env_extension;
				MeshFileExtensionFormat = MeshFileFormat.STLTextFormatEncrypted;
			}
		}

		#endregion

		#region state

		public string CurrentRecoDisplayString = "";

		protected Nesting _NestingOnDemand = null;

		public MachineDescriptor MachineDescriptorOnWrite = null;

		/// <summary>
		/// The temporary nesting the reconstructions are imported into during Run.
		/// </summary>
		public Nesting Nesting
		{
			get { return _NestingOnDemand; }
		}

		protected DateTime StartTime = DateTime.Now;
		public List<string> TextMessages = new List<string>();
		protected int NumberOfMainStepsToDo;
		private int _NumberOfMainStepsDone = 0;
		protected string MainStepMessage;
		protected int CurrentPercentage = 0;
		protected string ProgressMessage = null;

		// To log debug messages to file if asked for
		protected bool SendLogMessageShouldDoSomething = true;
		protected StringBuilder _SendLogMessageAllLines = new StringBuilder();
		protected string DebugOutputLogFileNameForWelnodor = "";
		public List<string> temporaryDirectories = new List<string>();
		public List<Process> childProcesses = new List<Process>();
		private bool _HandleExceptionCalledSendLogMessage = false;
		public List<string> KillAllChildProcesses_Folders_for_Stop_File = new List<string>();

		public bool forceCreateCapingSurfacesForCrowns = false;

		/// <summary>
		/// Fixture and collider meshes already written in this run, keyed by what they were made
		/// from, so parts sharing them reference one file.
		/// </summary>
		protected Dictionary<string, string> _CollisionOutputMeshFileNames = new Dictionary<string, string>();

		protected volatile int _IsRunning = 0;
		protected volatile bool _KillReceived = false;

		public bool CreateSimulationFile = false;

		protected int NumberOfMainStepsDone
		{
			get
			{
				return _NumberOfMainStepsDone;
			}
			set
			{
				// Only a real change notifies the progress listeners.
				if (_NumberOfMainStepsDone != value)
				{
					_NumberOfMainStepsDone = value;
					RaiseUpdateProgress();
				}
			}
		}

		/// <summary>
		/// True while a Run is in progress on this instance.
		/// </summary>
		public bool IsRunning
		{
			get { return _IsRunning > 0; }
		}

		/// <summary>
		/// Child processes are stopped before the nesting is disposed. Failures while stopping them
		/// are swallowed, except under a debugger.
		/// </summary>
		public virtual void Dispose()
		{
			try
			{
				KillAllChildProcesses();
			}
			catch (Exception)
			{
				if (Debugger.IsAttached)
				{
					throw;
				}
			}
			if (_NestingOnDemand != null)
			{
				_NestingOnDemand.Dispose();
				_NestingOnDemand = null;
			}
		}

		#endregion

		#region checks and availability

		/// <summary>
		/// The calculator counts as available when its path points at an existing file.
		/// </summary>
		public static bool IsAvailable
		{
			get
			{
				var p = InteropPath;
				return !string.IsNullOrEmpty(p) && File.Exists(p);
			}
		}

		/// <summary>
		/// Arguments passed to the calculator in front of the ones a run adds.
		/// </summary>
		public static String InteropArgs
		{
			get { return _InteropArgs; }
			set { _InteropArgs = value; }
		}

		/// <summary>
		/// Path of the calculator executable; blank values read as null.
		/// </summary>
		public static String InteropPath
		{
			get
			{
				if (!String.IsNullOrWhiteSpace(_InteropPath))
				{
					return _InteropPath;
				}
				return null;
			}
			set
			{
				_InteropPath = value;
			}
		}

		#endregion

		#region messages

		public event OnTextMessageEventHandler OnTextMessageEvent;

		public event OnProgressEventHandler OnProgressEvent;

		/// <summary>
		/// Logs the distance marker parameters of a reconstruction and of each of its sub parts.
		/// Does nothing for a null reconstruction.
		/// </summary>
		public void SendLogMessageForRemoveMaterialProperties(Reconstruction rec, GreenBody.RemoveMaterialProperties rmp)
		{
			if (rec == null || rmp == null || !SendLogMessageShouldDoSomething)
			{
				return;
			}
			string smoothing = "";
			if (rmp.NestingSmoothDistanceMarkerCurves)
			{
				smoothing = String.Format(CultureInfo.InvariantCulture,
					", NestingSmoothDistanceMarkerCurves(MaxSkipLength={0},MaxInteriorError={1},MaxExteriorError={2},SubdivisionLimit={3},MinEdgeLengthInit={4})",
					rmp.NestingSmoothDistanceMarkerCurvesMaxSkipLength,
					rmp.NestingSmoothDistanceMarkerCurvesMaxInteriorError,
					rmp.NestingSmoothDistanceMarkerCurvesMaxExteriorError,
					rmp.NestingSmoothDistanceMarkerCurvesSubdivisionLimit,
					rmp.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit);
			}
			int subParts = rmp.additionalSubParts != null ? rmp.additionalSubParts.Count : 0;
			SendLogMessage("Containment curve creation parameters for " + rec.Name + " MaterialEmptySpace=" + rmp.MaterialEmptySpace.ToString(CultureInfo.InvariantCulture) + " : StampOutAxisWorld = " + rmp.StampOutAxisWorld.ToString() + " additonalPartsCount(" + subParts.ToString() + ")" + smoothing);
			for (int i = 0; i < subParts; i++)
			{
				GreenBody.RemoveMaterialPropertiesPart part = rmp.additionalSubParts[i];
				SendLogMessage("Containment curve creation parameters for part of " + rec.Name +
					" additonalPartId(" + (i + 1).ToString() + "/" + subParts.ToString() + "): " +
					"st=" + part.surfaceTypeRestriction.ToString() + " sign=" + part.partAxisSignRestriction.ToString() +
					" space=" + part.additionalOffset.ToString(CultureInfo.InvariantCulture) +
					" marginPoints=" + ((part.partMarginInsteadOfSurfaceType != null) ? part.partMarginInsteadOfSurfaceType.Count : 0).ToString() +
					" axis=" + part.partAxis.ToString() +
					" center=" + part.surfaceTypeRestrictionCenter.ToString());
			}
		}

		/// <summary>
		/// Logs the machine limits and axes the nesting works with.
		/// </summary>
		public void SendLogMessageForNestingParameters(Nesting Nesting)
		{
			if (Nesting == null || !SendLogMessageShouldDoSomething)
			{
				return;
			}
			if (Nesting.CurrentMachineDescriptor == null)
			{
				SendLogMessage("Nesting.CurrentMachineDescriptor == null");
				return;
			}
			SendLogMessage("Nesting.CurrentMachineDescriptor.LongDescriptorName = " + Nesting.CurrentMachineDescriptor.LongDescriptorName);
			SendLogMessage("Nesting.MachineAngleA = " + Nesting.CurrentMachineDescriptor.MachineAngleA.ToString());
			SendLogMessage("Nesting.MachineAngleB = " + Nesting.CurrentMachineDescriptor.MachineAngleB.ToString());
			SendLogMessage("Nesting.MaxStampOutAngleA = " + Nesting.CurrentMachineDescriptor.MaxStampOutAngleA.ToString());
			SendLogMessage("Nesting.MaxStampOutAngleB = " + Nesting.CurrentMachineDescriptor.MaxStampOutAngleB.ToString());
			SendLogMessage("Nesting.MaxUserManualRotationAngleA = " + Nesting.CurrentMachineDescriptor.MaxUserManualRotationAngleA.ToString());
			SendLogMessage("Nesting.MaxUserManualRotationAngleB = " + Nesting.CurrentMachineDescriptor.MaxUserManualRotationAngleB.ToString());
			SendLogMessage("Nesting.MachineAxisX= " + Nesting.MachineAxisX.ToString());
			SendLogMessage("Nesting.MachineAxisY= " + Nesting.MachineAxisY.ToString());
			SendLogMessage("Nesting.MachineAxisZ= " + Nesting.MachineAxisZ.ToString());
		}

		/// <summary>
		/// Keeps the line for the .cncInfo log and traces it; with debug flags set the line is also
		/// appended to the debug log file of the run. I/O errors never stop a calculation.
		/// </summary>
		public void SendLogMessage(string line)
		{
			if (line == null)
			{
				return;
			}
			if (SendLogMessageShouldDoSomething)
			{
				this._SendLogMessageAllLines.AppendLine(line);
				Trace.WriteLine(line);
			}
			if (ApplicationSettings.NestingInterop2DebugFlags != 0)
			{
				string fileName = DebugOutputLogFileNameForWelnodor;
				if (!String.IsNullOrEmpty(fileName))
				{
					try
					{
						using (FileStream fs = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
						using (StreamWriter outfile = new StreamWriter(fs))
						{
							outfile.WriteLine(line);
						}
					}
					catch (Exception)
					{
					}
				}
			}
		}

		/// <summary>
		/// Stores and forwards a message of the given MessageType. Main step and progress messages
		/// update the texts shown with the progress; every kind but LogOnly raises a progress
		/// update.
		/// </summary>
		public void SendTextMessage(string line, int messageType)
		{
			if (line == null)
			{
				return;
			}
			if (CurrentRecoDisplayString != null && messageType != (int)MessageType.ProgressMessage)
			{
				line = line + this.CurrentRecoDisplayString;
			}
			if (this.SendLogMessageShouldDoSomething)
			{
				SendLogMessage("NestingToMDWLog on " + DateTime.Now.ToString() + " (" + messageType.ToString() + ") :" + line);
			}
			TextMessages.Add(line);
			if (this.OnTextMessageEvent != null)
			{
				this.OnTextMessageEvent(this, line);
			}
			if (messageType == (int)MessageType.MainStepMessage)
			{
				this.MainStepMessage = line;
				this.ProgressMessage = null;
			}
			else if (messageType == (int)MessageType.ProgressMessage)
			{
				this.ProgressMessage = line;
			}
			if (messageType != (int)MessageType.LogOnly)
			{
				RaiseUpdateProgress();
			}
		}

		public void SendTextMessage(string line, NestingTextMessage.eTextMessageType messageType)
		{
			SendTextMessage(line, (int)messageType);
		}

		/// <summary>
		/// All messages of this instance, each followed by a line break.
		/// </summary>
		public string TextMessagesCombinedAll
		{
			get
			{
				if (this.TextMessages == null || this.TextMessages.Count == 0)
				{
					return "";
				}
				StringBuilder allMessages = new StringBuilder();
				foreach (var msg in this.TextMessages)
				{
					allMessages.Append(msg + System.Environment.NewLine);
				}
				return allMessages.ToString();
			}
		}

		protected void RaiseUpdateProgress()
		{
			if (this.OnProgressEvent != null)
			{
				this.OnProgressEvent(this, this.NumberOfMainStepsToDo, this.NumberOfMainStepsDone, this.MainStepMessage, CurrentPercentage, this.ProgressMessage);
			}
		}

		/// <summary>
		/// Reports the exception through the error reporting (as RunCNCCalculationException) and
		/// logs it once; a failure while logging cannot recurse.
		/// </summary>
		protected void HandleException(Exception e, bool wasHandled = false)
		{
			if (!_HandleExceptionCalledSendLogMessage)
			{
				try
				{
					this._HandleExceptionCalledSendLogMessage = true;
					SendLogMessage("ERROR: NestingToMDW Exception (internal=" + wasHandled.ToString() + ") :" + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e) + " Stack=" + e.StackTrace);
				}
				catch (Exception)
				{
				}
				finally
				{
					this._HandleExceptionCalledSendLogMessage = false;
				}
			}
			if (e is RunCNCCalculationException)
			{
				DentalConfig.ErrorReporting.HandleException(e, wasHandled);
			}
			else
			{
				DentalConfig.ErrorReporting.HandleException(new RunCNCCalculationException("NestingToMDW crash", e), wasHandled);
			}
		}

		#endregion

		#region child processes

		/// <summary>
		/// Stops the run: marks the kill, writes the stop file into every watched output folder and
		/// kills the calculator processes still running.
		/// </summary>
		public void KillAllChildProcesses()
		{
			_KillReceived = true;
			CNCInteropTools.StopAndKill(KillAllChildProcesses_Folders_for_Stop_File, childProcesses);
		}

		/// <summary>
		/// Registers an output folder that gets a stop file when the run is killed.
		/// </summary>
		public void KillAllChildProcesses_AddWatchFolder(string folder)
		{
			CNCInteropTools.AddWatchFolder(KillAllChildProcesses_Folders_for_Stop_File, folder);
		}

		/// <summary>
		/// Standard output of the calculator goes to the log.
		/// </summary>
		protected void p_OutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			if (!string.IsNullOrEmpty(e.Data))
			{
				SendTextMessage("Calculation: " + e.Data, (int)MessageType.LogOnly);
			}
		}

		/// <summary>
		/// Error output of the calculator goes to the log, marked as error.
		/// </summary>
		protected void p_ErrorDataReceived(object sender, DataReceivedEventArgs e)
		{
			if (!string.IsNullOrEmpty(e.Data))
			{
				SendTextMessage("Calculation ERROR: " + e.Data, (int)MessageType.LogOnly);
			}
		}

		#endregion

		#region files and folders

		/// <summary>
		/// Age after which job folders left in the temporary root are removed.
		/// </summary>
		protected const double DeleteTemporaryFilesAfterHours = 24;

		/// <summary>
		/// Longest job part of a temporary folder name; longer names are cut and get a hash.
		/// </summary>
		private const int TemporaryFolderNameMaxLength = 64;

		/// <summary>
		/// Creates (or empties) the job folder "MDWTemp_&lt;name&gt;" below
		/// TEMP\DentalNestingObjToMDW for the given nesting file and returns it. Long names are cut
		/// and made unique with a hash of the full name. Job folders older than a day are removed,
		/// at most once an hour.
		/// </summary>
		public string CreateOutputDirectory(string fnameobjFullPath)
		{
			Trace.WriteLine("NestingMDWCreateOutputDirectory for fnameobjFullPath=" + fnameobjFullPath + "...");

			string tempDriveRoot = ApplicationSettings.TEMP;
			if (string.IsNullOrWhiteSpace(tempDriveRoot))
			{
				tempDriveRoot = Path.GetTempPath();
			}
			string outputPathBase = Path.Combine(tempDriveRoot, "DentalNestingObjToMDW");
			try
			{
				if (!Directory.Exists(outputPathBase))
				{
					Directory.CreateDirectory(outputPathBase);
				}
			}
			catch (Exception e)
			{
				throw new RunCNCCalculationException("Invalid OutputPathBase " + outputPathBase + " (Error: " + e.Message + " ) ");
			}

			string fnameobjWithoutPath = string.IsNullOrWhiteSpace(fnameobjFullPath) ? "" : Path.GetFileNameWithoutExtension(fnameobjFullPath);
			if (fnameobjWithoutPath.Length > TemporaryFolderNameMaxLength)
			{
				string sHash;
				using (var sha = System.Security.Cryptography.SHA256.Create())
				{
					sHash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(fnameobjWithoutPath))).Replace("-", "").ToLowerInvariant().Substring(0, 16);
				}
				fnameobjWithoutPath = fnameobjWithoutPath.Substring(0, TemporaryFolderNameMaxLength - sHash.Length) + sHash;
			}
			string outputPathTemp = outputPathBase + "\\" + "MDWTemp_" + fnameobjWithoutPath;

			if ((DateTime.Now - LastNestingInterop2DeleteTemporaryFilesAfterHoursCheckDone).TotalHours >= 1)
			{
				LastNestingInterop2DeleteTemporaryFilesAfterHoursCheckDone = DateTime.Now;
				try
				{
					foreach (var dirx in Directory.GetDirectories(outputPathBase, "MDWTemp_*"))
					{
						try
						{
							if ((DateTime.Now - Directory.GetLastWriteTime(dirx)).TotalHours > DeleteTemporaryFilesAfterHours)
							{
								Directory.Delete(dirx, true);
							}
						}
						catch (Exception)
						{
							// still in use by a concurrent job
						}
					}
				}
				catch (Exception)
				{
				}
			}

			SendTextMessage("Using Temporary Output Directory:" + outputPathTemp, (int)MessageType.MainStepMessage);
			if (Directory.Exists(outputPathTemp))
			{
				SendTextMessage("Clearing existing Output Directory", (int)MessageType.MainStepMessage);
				FileUtil.RecursivelyTryToDeleteFiles(outputPathTemp);
			}
			else
			{
				SendTextMessage("Creating Output Directory", (int)MessageType.MainStepMessage);
			}

			try
			{
				Directory.CreateDirectory(outputPathTemp);
				lock (this.temporaryDirectories)
				{
					if (!this.temporaryDirectories.Contains(outputPathTemp))
					{
						this.temporaryDirectories.Add(outputPathTemp);
					}
				}
			}
			catch (Exception e)
			{
				throw new RunCNCCalculationException("Could not create directory:" + outputPathTemp + " ( Error: " + e.Message + ")");
			}

			Trace.WriteLine("NestingMDWCreateOutputDirectory for fnameobjFullPath=" + fnameobjFullPath + " Result= " + outputPathTemp);
			return outputPathTemp;
		}

		/// <summary>
		/// Removes the job folders of this instance. With debug flags set they are kept for
		/// inspection.
		/// </summary>
		protected void DeleteTemporaryFiles()
		{
			if (ApplicationSettings.NestingInterop2DebugFlags != 0)
			{
				return;
			}
			CNCInteropTools.DeleteTemporaryDirectories(this.temporaryDirectories);
		}

		/// <summary>
		/// Extension of the NC file the calculator writes: the machine's own CNC extension when it
		/// is customized for this interop, else the machine's interop2 result extension ("", "."
		/// and "*.*" meaning the machine's CNC extension), else ".nc".
		/// </summary>
		protected String CNCResultFileNameExtension(MachineDescriptor mdesc)
		{
			if (mdesc != null)
			{
				if (mdesc.CNCFileNameExtensionIsCustomized && mdesc.CNCFileNameExtensionIsCustomizedForInterop2.GetValueOrDefault(false))
				{
					return mdesc.CNCFileNameExtension;
				}
				var s = mdesc.CNCResultFileNameExtensionForInterop2;
				if (s != null)
				{
					String _s = s.Trim();
					if (_s == "" || _s == "." || _s == "*.*")
					{
						return mdesc.CNCFileNameExtension;
					}
					return _s;
				}
			}
			return ".nc";
		}

		/// <summary>
		/// Writes the blank as it was before any reconstruction was stamped out (blankOrig) to
		/// blankSTL, moved into the slot coordinate system of the current blank when the two
		/// differ. Returns false, so that the caller uses the current blank, when the original
		/// does not exist, cannot be read or cannot be placed; errors are reported, not thrown.
		/// </summary>
		protected bool WriteOriginalMaterialBlankBeforeStampOut(Nesting Nesting, MaterialBlock currentBlankWithReconstructions, String blankOrig, String blankSTL)
		{
			try
			{
				if (string.IsNullOrEmpty(blankOrig) || !File.Exists(blankOrig))
				{
					return false;
				}
				using (MaterialBlock oldOriginalBlockToStampIn = new MaterialBlock(Nesting, blankOrig, false, false))
				{
					if (oldOriginalBlockToStampIn.TriangleCount == 0)
					{
						throw new RunCNCCalculationException("Error Reading blankOrig = " + blankOrig);
					}

					if (currentBlankWithReconstructions != null)
					{
						bool somethingMismatch = false;
						if (!String.Equals(oldOriginalBlockToStampIn.MachineLongDescriptorNameOnWrite, currentBlankWithReconstructions.MachineLongDescriptorNameOnWrite))
						{
							somethingMismatch = true;
							SendLogMessage("Warning: Original blank machine mismatch old=" + oldOriginalBlockToStampIn.MachineLongDescriptorNameOnWrite + " new=" + currentBlankWithReconstructions.MachineLongDescriptorNameOnWrite);
						}
						if (!String.Equals(oldOriginalBlockToStampIn.MaterialBlockSlotID, currentBlankWithReconstructions.MaterialBlockSlotID))
						{
							somethingMismatch = true;
							SendLogMessage("Warning: Original blank SlotID mismatch old=" + oldOriginalBlockToStampIn.MaterialBlockSlotID + " new=" + currentBlankWithReconstructions.MaterialBlockSlotID);
						}
						if (!String.Equals(oldOriginalBlockToStampIn.MaterialDescriptor, currentBlankWithReconstructions.MaterialDescriptor))
						{
							somethingMismatch = true;
							SendLogMessage("Warning: Original blank MaterialDescriptor mismatch old=" + oldOriginalBlockToStampIn.MaterialDescriptor + " new=" + currentBlankWithReconstructions.MaterialDescriptor);
						}

						Matrix4 fromCurrent = currentBlankWithReconstructions.MatrixGenericMaterialBlankToMachineCoordinateSystem.GetValueOrDefault(Matrix4.Zero);
						if (!fromCurrent.isNaN_Or_Infinity && !fromCurrent.isZero)
						{
							Matrix4 toOriginal = oldOriginalBlockToStampIn.MatrixGenericMaterialBlankToMachineCoordinateSystem.GetValueOrDefault(Matrix4.Zero);
							if (toOriginal.isNaN_Or_Infinity || toOriginal.isZero)
							{
								MaterialBlockTypeDescriptor originalType = DentalNesting.Nesting.MaterialBlockTypeProvider.CreateMaterialDescriptorInstance(
									oldOriginalBlockToStampIn.MachineDescriptorOnWrite,
									oldOriginalBlockToStampIn.MaterialDescriptor,
									oldOriginalBlockToStampIn.MaterialBlockSlotID,
									false,
									false,
									false,
									null);
								if (originalType == null)
								{
									SendLogMessage("Error: Unknown or incompatible original MaterialDescriptorInstance  MachineDescriptorOnWrite=" + oldOriginalBlockToStampIn.MachineLongDescriptorNameOnWrite + " MaterialDescriptor=" + oldOriginalBlockToStampIn.MaterialDescriptor + " MaterialBlockSlotID=" + oldOriginalBlockToStampIn.MaterialBlockSlotID);
									return false;
								}
								toOriginal = originalType.CalculateSlotTransformationMatrix(oldOriginalBlockToStampIn.MaterialBlockSlot, false, true);
							}

							if (!fromCurrent.isAlmostEqual(toOriginal))
							{
								Matrix4 recoordinateTrafo = toOriginal.Inverse() * fromCurrent;
								SendLogMessage("Warning: Changing original blank coordinate system to new one with this matrix : " + recoordinateTrafo.ToString());
								oldOriginalBlockToStampIn.MatrixToWorld = oldOriginalBlockToStampIn.MatrixToWorld * recoordinateTrafo;
								oldOriginalBlockToStampIn.ApplyTransformationToMesh();
							}
						}
						else if (somethingMismatch)
						{
							SendLogMessage("Warning: Changing original blank coordinate system failed after mismatch");
							return false;
						}
					}

					RetVal rv = oldOriginalBlockToStampIn.SaveToFile(MeshFileExtensionFormat, blankSTL);
					if (rv != RetVal.OK)
					{
						throw new RunCNCCalculationException("Error Writing " + blankSTL + " rv=" + rv.ToString());
					}
					return true;
				}
			}
			catch (Exception e)
			{
				HandleException(new RunCNCCalculationException("NestingToMDW Problems in WriteOriginalMaterialBlankBeforeStampOut blankOrig=" + blankOrig + " blankSTL=" + blankSTL, e), false);
			}
			return false;
		}

		#endregion

		#region curves

		/// <summary>
		/// One point of curves.mwd: "x y z", invariant culture, up to six decimals.
		/// </summary>
		public static string MDWPointString(Vec3 p)
		{
			return CNCInteropTools.PointString(p);
		}

		/// <summary>
		/// The axis written after a center point, normalized and rounded to six decimals. With
		/// ClampToMachineAxisRemoveNegatives an axis pointing away from the machine's Z axis is
		/// turned round, so the written direction is always on the tool side.
		/// </summary>
		public Vec3 MDWRoundAxis(Vec3 axis, bool ClampToMachineAxisRemoveNegatives = false)
		{
			Vec3 up = Nesting != null ? Nesting.MachineAxisZ : Vec3.AxisZ;
			return CNCInteropTools.RoundAxis(axis, up, ClampToMachineAxisRemoveNegatives);
		}

		/// <summary>
		/// Limits an axis to the angles the machine can mill.
		/// </summary>
		public Vec3 ClampToMachineAxis(Vec3 v)
		{
			if (Nesting == null)
			{
				return v;
			}
			return Nesting.ClampAxis(v, ClampMachineAxisLimits.Machine);
		}

		/// <summary>
		/// The preparation margin of a part in world coordinates (open list, at least three
		/// points), or null. With force the implant margins of the part and, last, the boundary of
		/// its surface region are used when no preparation margin is stored.
		/// </summary>
		protected List<Vec3> ExtractPreparationMargin(Reconstruction rec, ref Reconstruction.Part part, bool force)
		{
			return CNCInteropTools.ExtractPreparationMargin(rec, ref part, force);
		}

		/// <summary>
		/// The outline of a distance marker as containment curve (points close along the milling
		/// axis merged), or null.
		/// </summary>
		protected List<Vec3> CreateCurveFromDistanceMarker(ViewerObject distanceMarker)
		{
			if (distanceMarker == null || distanceMarker.TriangleCount == 0)
			{
				return null;
			}
			return Reconstruction.CreateCurveFromDistanceMarker(distanceMarker);
		}

		/// <summary>
		/// The box distance markers are created in: the blank before its first stamp out, extended
		/// by the current blank.
		/// </summary>
		protected OBox3 GetMaterialBlockBoxForDistanceMarkerCreation(MaterialBlock mb)
		{
			return CNCInteropTools.MaterialBlockBoxForDistanceMarkerCreation(mb, Nesting);
		}

		/// <summary>
		/// Writes block "OI&lt;index&gt;" with the secondary direction of the part when secondary
		/// stamp out directions are used and the part has one.
		/// </summary>
		protected void StringWriteSecondaryOIDirectionsIfRequired(StringBuilder mwdBuilder, Reconstruction rec, Reconstruction.Part part, int index)
		{
			Vec3 up = Nesting != null ? Nesting.MachineAxisZ : Vec3.AxisZ;
			CNCInteropTools.AppendSecondaryDirection(mwdBuilder, rec, part, index, up);
		}

		#endregion

		#region screw channels

		/// <summary>
		/// The middle cap is left out when the screw channel margin of the descriptor cannot form a
		/// cap (fewer than three points).
		/// </summary>
		protected bool SkipMarinOnScrewChannelGeometry(Part part, Reconstruction rec, ScrewChannelDescriptor sDesc)
		{
			return CNCInteropTools.ScrewChannelMarginCannotFormCap(sDesc);
		}

		/// <summary>
		/// Writes the screw channel of one implant part: the cap meshes (bottom, middle, angulated,
		/// top; see CreateCapingSurfacesForImplant), the implant axis as block I&lt;index&gt; with
		/// center point CP&lt;index&gt;, the cap outlines as blocks SB, SM, ST, SE and SA, and the
		/// implant information of the part. The part references one file per cap kind, so the caps
		/// of all its implants go into the same files: capsWrittenBefore makes a further implant add
		/// to them and is set once caps were written. The implant margin is returned in margin, so
		/// the caller writes it as C&lt;index&gt;. Nothing is written when the part has no screw
		/// channel descriptor or no valid direction.
		/// </summary>
		protected void WriteImplantScrewChannel(Reconstruction rec, string mainDirectory, string outputDirectory, string recoLogMessagePrefix, Part part, string recoFileName, StringBuilder mwdBuilder, Dictionary<int, ScrewChannelDescriptor> screwChannelDescriptors, ref bool capsWrittenBefore, ref Reconstruction.Part recoPart, int index, ref List<Vec3> margin)
		{
			SendTextMessage(recoLogMessagePrefix + " screw", (int)MessageType.MainStepMessage);

			ScrewChannelDescriptor sDesc;
			if (screwChannelDescriptors == null || !screwChannelDescriptors.TryGetValue(recoPart.ElementIndexInBridge, out sDesc) || sDesc == null)
			{
				SendLogMessage("No screw channel descriptor for element " + recoPart.ElementIndexInBridge + " of " + rec.Name);
				return;
			}
			Vec3 direction = sDesc.DirectionOfImplantGeometryScrewChannel;
			if (direction.isNaN_Or_Infinity || direction.isZeroVector)
			{
				SendLogMessage("Invalid screw channel direction for element " + recoPart.ElementIndexInBridge + " of " + rec.Name);
				return;
			}

			List<Vec3> prepMargin = null;
			List<Vec3> curveSB = null, curveSM = null, curveST = null, curveSE = null, curveSA = null;
			string capFileNameBase = outputDirectory + Path.GetFileNameWithoutExtension(recoFileName) + "_screw";
			if (!CreateCapingSurfacesForImplant(mainDirectory, outputDirectory, part, rec, sDesc, capFileNameBase, ref prepMargin, capsWrittenBefore, ref curveSB, ref curveSM, ref curveST, ref curveSE, ref curveSA))
			{
				SendLogMessage("Screw channel caps could not be created for element " + recoPart.ElementIndexInBridge + " of " + rec.Name);
				return;
			}
			capsWrittenBefore = true;

			Vec3 center = sDesc.CenterOfBottom;
			if (center.isNaN_Or_Infinity)
			{
				center = sDesc.CenterOfImplantGeometryScrewChannel;
			}
			if (center.isNaN_Or_Infinity)
			{
				center = recoPart.centerOfBottom;
			}

			string k = index.ToString(CultureInfo.InvariantCulture);
			string centerMWD = null;
			if (!center.isNaN_Or_Infinity)
			{
				centerMWD = MDWPointString(center);
				mwdBuilder.AppendLine("START_I" + k);
				mwdBuilder.AppendLine(centerMWD);
				mwdBuilder.AppendLine(MDWPointString(center + MDWRoundAxis(direction, ClampToMachineAxisRemoveNegatives: true)));
				mwdBuilder.AppendLine("END_I" + k);

				mwdBuilder.AppendLine("START_CP" + k);
				mwdBuilder.AppendLine(centerMWD);
				mwdBuilder.AppendLine("END_CP" + k);
			}

			CNCInteropTools.AppendClosedCurve(mwdBuilder, "SB" + k, curveSB);
			CNCInteropTools.AppendClosedCurve(mwdBuilder, "SM" + k, curveSM);
			CNCInteropTools.AppendClosedCurve(mwdBuilder, "ST" + k, curveST);
			CNCInteropTools.AppendClosedCurve(mwdBuilder, "SE" + k, curveSE);
			CNCInteropTools.AppendClosedCurve(mwdBuilder, "SA" + k, curveSA);

			if (prepMargin != null && prepMargin.Count > 2)
			{
				margin = prepMargin;
			}
			else
			{
				List<Vec3> partMargin = ExtractPreparationMargin(rec, ref recoPart, true);
				if (partMargin != null)
				{
					margin = partMargin;
				}
				else if (curveSE != null && curveSE.Count > 2)
				{
					margin = curveSE;
				}
			}

			if (part.ImplantInfos == null)
			{
				part.ImplantInfos = new List<DentalNesting.CNCFileInformation.ImplantInfo>();
			}
			part.ImplantInfos.Add(new DentalNesting.CNCFileInformation.ImplantInfo()
			{
				ElementIndexInBridge = sDesc.ElementIndexInBridge,
				ToothNumber = sDesc.ToothNumber != 0 ? sDesc.ToothNumber : recoPart.ToothNumber,
				CenterPoint = center.isNaN_Or_Infinity ? (Vec3?)null : center,
				CenterPointMWD = centerMWD,
				InsertionAxisIndex = index,
				IsAngulated = sDesc.IsAngulated,
				ImplantLibraryDescriptor = sDesc.ImplantLibraryDescriptor,
				ImplantGeometryFileName = sDesc.ImplantGeometryFileName,
				ImplantGeometryFileHashSHA = sDesc.ImplantGeometryFileHashSHA,
				ImplantGeometryMatrixFromFile = sDesc.ImplantGeometryMatrixFromFile,
				ImplantLibraryEntryWithPremillAbutment = sDesc.IsPremillAbutment,
				ImplantLibraryEntryWithInterface = sDesc.ImplantGeometryWithInterface,
			});
		}

		#endregion

		#region supports

		/// <summary>
		/// Writes the supports: those to the top border dummy of the blank (drops) as one merged
		/// drop mesh, all others merged per group of equal cut, trimming and diameter as pin meshes
		/// (trimmed ones into pinstrimToSurface). preCalculatedSupports gives these groups when the
		/// caller has them already. Paths are stored as written (relative to the current folder).
		/// </summary>
		protected void WriteSupports(Part part, Dictionary<SupportWriteSameParameterInfo, List<Support>> preCalculatedSupports, string outputDirectory, List<Reconstruction> recos, List<Support> supports, List<Support> drops, string recoLogMessagePrefix)
		{
			WriteSupports(part, preCalculatedSupports, null, outputDirectory, recos, supports, drops, recoLogMessagePrefix);
		}

		/// <summary>
		/// As above, with the paths stored relative to mainDirectory, the folder the calculator
		/// runs in.
		/// </summary>
		protected void WriteSupports(Part part, string mainDirectory, string outputDirectory, List<Reconstruction> recos, List<Support> supports, List<Support> drops, string recoLogMessagePrefix)
		{
			WriteSupports(part, null, mainDirectory, outputDirectory, recos, supports, drops, recoLogMessagePrefix);
		}

		private void WriteSupports(Part part, Dictionary<SupportWriteSameParameterInfo, List<Support>> groups, string mainDirectory, string outputDirectory, List<Reconstruction> recos, List<Support> supports, List<Support> drops, string recoLogMessagePrefix)
		{
			if (part == null)
			{
				return;
			}
			if (outputDirectory == null)
			{
				outputDirectory = "";
			}

			if (groups == null)
			{
				groups = new Dictionary<SupportWriteSameParameterInfo, List<Support>>();
				if (supports != null)
				{
					foreach (Support s in supports)
					{
						if (s == null || s.TriangleCount == 0 || (drops != null && drops.Contains(s)) || s.IsDrop)
						{
							continue;
						}
						// Supports that touch none of the written reconstructions belong to another part.
						if (recos != null && !recos.Contains(s.FromReconstruction) && !recos.Contains(s.ToReconstruction))
						{
							continue;
						}
						var key = new SupportWriteSameParameterInfo()
						{
							trimToSurface = s.DisconnectAfterMillingType == DisconnectAfterMillingType.OnReconstructionSurface,
							DisconectAfterMillingPercentage = (int)Math.Round(s.DisconnectAfterMillingPercentage),
							DiameterMicrons = (int)Math.Round(s.Diameter * 1000.0),
							Diameter = s.Diameter,
						};
						List<Support> list;
						if (!groups.TryGetValue(key, out list))
						{
							groups[key] = list = new List<Support>();
						}
						list.Add(s);
					}
				}
			}

			int pinFileIndex = 0;
			foreach (var group in groups)
			{
				if (_KillReceived)
				{
					throw new UserBreakException();
				}
				if (group.Value == null || group.Value.Count == 0)
				{
					continue;
				}
				string fileName = outputDirectory + "pins_" + pinFileIndex.ToString(CultureInfo.InvariantCulture) + MeshFileExtension;
				pinFileIndex++;
				SaveMerged(group.Value, fileName);
				var pin = new PinDef(StoredPath(fileName, mainDirectory), group.Key.DisconectAfterMillingPercentage, group.Key.trimToSurface ? "true" : null, group.Key.Diameter);
				if (group.Key.trimToSurface)
				{
					part.pinstrimToSurface.Add(pin);
				}
				else
				{
					part.pins.Add(pin);
				}
			}

			List<Support> dropList = drops != null ? drops.Where(s => s != null && s.TriangleCount > 0).ToList() : new List<Support>();
			if (dropList.Count > 0)
			{
				string fileName = outputDirectory + "drops" + MeshFileExtension;
				SaveMerged(dropList, fileName);
				part.drops.Add(new DropDef(StoredPath(fileName, mainDirectory)));
			}

			SendLogMessage(recoLogMessagePrefix + " supports written: " + groups.Values.Sum(g => g == null ? 0 : g.Count) + " pins in " + pinFileIndex + " files, " + dropList.Count + " drops");
		}

		private static void SaveMerged(List<Support> supports, string fileName)
		{
			using (ViewerObject merged = GreenBody.MergeNestingParts(supports.Cast<ViewerObject>().ToList(), false))
			{
				if (merged == null || merged.TriangleCount == 0 || merged.SaveToFile(MeshFileExtensionFormat, fileName) != RetVal.OK)
				{
					throw new RunCNCCalculationException("Error writing supports:" + fileName);
				}
			}
		}

		private static string StoredPath(string fileName, string mainDirectory)
		{
			return string.IsNullOrEmpty(mainDirectory) ? fileName : ConfigBase.MakePathRelativeToOrReturnOriginal(fileName, mainDirectory);
		}

		#endregion

		#region run

		public void Run(string[] args)
		{
			Run(args, null);
		}

		/// <summary>
		/// Calculates the NC data of a nesting file. Each reconstruction is written into its own
		/// folder "Reco_n" of the job folder and calculated on its own; the NC programs are joined
		/// in reconstruction order into the output file, and the statistics of all calculations
		/// are merged into the returned information, which is also saved as .cncInfo next to it.
		/// </summary>
		/// <param name="args">1st=nesting file, 2nd=output NC file, 3rd=original blank, 4th=strategy (script) file, 5th=machine name, optional 6th=calculator arguments.</param>
		/// <param name="RunCNCConstructions">Strategies per nesting ID; reconstructions without one, or marked to be ignored, are not calculated. Null calculates all.</param>
		public virtual Information Run(string[] args, List<RunCNCConstruction> RunCNCConstructions)
		{
			Information resInformation = null;
			string cncInfoFilename = null;
			string resultFilename = null;
			try
			{
				_IsRunning++;
				if (_KillReceived)
				{
					throw new UserBreakException();
				}

				NumberOfMainStepsDone = 0;
				NumberOfMainStepsToDo = 1;

				if (args == null || args.Length < 5)
				{
					throw new RunCNCCalculationException("Invalid Program Arguments. 1st argument=nesting file, 2nd argument=output.cnc-file, 3rd argument=original blank, 4th argument=strategy file name, 5th argument=machine-name ");
				}

				string interopPath = InteropPath;
				if (string.IsNullOrEmpty(interopPath) || !File.Exists(interopPath))
				{
					throw new RunCNCCalculationException("Interop not found: " + interopPath);
				}

				string scriptPath = args[3];
				string strMachineName = string.IsNullOrEmpty(args[4]) ? "DefaultMachine" : args[4];
				string interopArguments = (args.Length > 5 && args[5] != null) ? args[5] : _InteropArgs;

				string nestingFileName = args[0];
				if (!File.Exists(nestingFileName))
				{
					throw new RunCNCCalculationException("Could not find file: " + nestingFileName);
				}
				SendTextMessage("Using file:" + nestingFileName, (int)MessageType.MainStepMessage);

				resultFilename = args[1];
				RunCNCProcess.DeleteCNCFile(resultFilename);
				cncInfoFilename = Path.ChangeExtension(resultFilename, ".cncInfo");
				CNCInteropTools.DeleteExistingFile(resultFilename);
				CNCInteropTools.DeleteExistingFile(cncInfoFilename);
				string simulationMeshDefaultFilename = resultFilename + ".simulation" + ApplicationSettings.NestingInteropSimulationMeshExtension;

				if (_KillReceived)
				{
					throw new UserBreakException();
				}

				string fnameEverythingOutputFolder = CreateOutputDirectory(nestingFileName);
				_CollisionOutputMeshFileNames.Clear();
				StartDebugLog(fnameEverythingOutputFolder, nestingFileName, args);

				SendTextMessage("Creating temporary Nesting ... ", (int)MessageType.MainStepMessage);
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

				SendTextMessage("Importing Reconstructions from file ... ", (int)MessageType.MainStepMessage);
				List<Reconstruction> recos = null;
				MaterialBlock mb = null;
				try
				{
					recos = FixedReconstructions.ImportReconstructionsFromMaterialBlockFile(Nesting, true, nestingFileName, out mb, false, false, true, true);
				}
				catch (Exception ex)
				{
					throw new RunCNCCalculationException("FixedReconstructions.ImportReconstructionsFromMaterialBlockFile failed for fnameobj:" + nestingFileName, ex);
				}
				if (recos == null || recos.Count == 0)
				{
					throw new RunCNCCalculationException("No reconstructions in " + nestingFileName);
				}
				if (mb == null)
				{
					throw new RunCNCCalculationException("No material block in " + nestingFileName);
				}
				mb.FileName = nestingFileName;

				MachineDescriptor machineDescriptor = CNCInteropTools.FindMachineDescriptorForRun(mb, strMachineName);
				Nesting.SetCurrentMachineDescriptor(machineDescriptor, null);
				SendLogMessageForNestingParameters(Nesting);
				if (MachineDescriptorOnWrite == null)
				{
					MachineDescriptorOnWrite = Nesting.CurrentMachineDescriptor;
				}

				resInformation = new Information(Nesting.CurrentMachineDescriptor);

				Dictionary<Reconstruction, RunCNCConstruction> recoToRunCNCConstruction = CNCInteropTools.SelectReconstructionsToCalculate(recos, RunCNCConstructions);
				if (recos.Count == 0)
				{
					throw new RunCNCCalculationException("No reconstruction selected for calculation in " + nestingFileName);
				}
				SendTextMessage("Sucessfully loaded " + recos.Count + " Reconstructions from:" + nestingFileName, (int)MessageType.LogOnly);

				// 5 steps for loading, per reconstruction 6 for writing and 100 for its calculation,
				// 5 for the output.
				const double stepsLoad = 5.0;
				const double stepsWrite = 6.0;
				const double stepsCalculation = 100.0;
				const double stepsOutput = 5.0;
				NumberOfMainStepsToDo = (int)(stepsLoad + recos.Count * (stepsWrite + stepsCalculation) + stepsOutput);
				NumberOfMainStepsDone = (int)(stepsLoad * 0.5);
				CurrentPercentage = 0;

				if (Viewer.CustomerID == 0 && (mb.IsConfidential || recos.Any(r => r.IsConfidential)))
				{
					if (!String.IsNullOrEmpty(ApplicationSettings.NestingCryptoExtension))
					{
						MeshFileExtension = ApplicationSettings.NestingCryptoExtension;
					}
				}

				// the blank before any stamp out, else the current blank
				string mbBlankStlOrig = fnameEverythingOutputFolder + "\\blank" + MeshFileExtension;
				if (!WriteOriginalMaterialBlankBeforeStampOut(Nesting, mb, args[2], mbBlankStlOrig))
				{
					SendLogMessage("Warning: Original blank before all stamp outs is NOT used, instead the current blank is used.");
					if (mb.SaveToFile(MeshFileExtensionFormat, mbBlankStlOrig) != RetVal.OK)
					{
						throw new RunCNCCalculationException("Error Writing " + mbBlankStlOrig);
					}
				}

				resInformation.Blank.SetBlank(mb);
				resInformation.GUIDMaterial = mb.MaterialBlockMaterialGuid;
				resInformation.BlankHolder.SetBlankHolder(mb);
				resInformation.File.SetFile(StartTime);
				NumberOfMainStepsDone = (int)stepsLoad;

				MaterialBlockTypeDescriptor mbtAll = mb.MaterialDescriptorInstance;

				bool isImmediateProduction = false;
				foreach (var runCNCCon in recoToRunCNCConstruction.Values)
				{
					if (runCNCCon != null && runCNCCon.CNCStrategyDescriptorCurrentlySelectedForCAM != null)
					{
						isImmediateProduction |= RunCNCSettings.IsRunCNCImmediateProduction(machineDescriptor, runCNCCon.CNCStrategyDescriptorCurrentlySelectedForCAM);
					}
				}
				if (isImmediateProduction && ApplicationSettings.NestingWriteProductionStatusFileToOriginalSaveFileName)
				{
					RunCNCProcess.WriteInProductionQueueFilesIfRequired(machineDescriptorToUse: machineDescriptor,
						createOrAddIntoRunningOrPendingQueue: true,
						createCompletedOrFailedFile: false,
						fnameCurrentCNCResultFileName: resultFilename,
						fnameCNCInfo: cncInfoFilename,
						information: resInformation);
				}

				var ncFiles = new List<string>();
				var aptFiles = new List<string>();
				var simulationFiles = new List<string>();
				bool anyWaterCooling = false;

				for (int i = 0; i < recos.Count; i++)
				{
					if (_KillReceived)
					{
						throw new UserBreakException();
					}
					double startStep = NumberOfMainStepsDone;
					Reconstruction actualReco = recos[i];
					RunCNCConstruction runCNCCon = null;
					recoToRunCNCConstruction.TryGetValue(actualReco, out runCNCCon);
					CNCStrategyDescriptor strategy = runCNCCon != null ? runCNCCon.CNCStrategyDescriptorCurrentlySelectedForCAM : null;

					string recoName = "Reco_" + (i + 1);
					CurrentRecoDisplayString = (recos.Count <= 1 ? "" : "(" + (i + 1) + "/" + recos.Count + ")");
					string recoLogMessagePrefix = "Writing " + recoName + "...";
					SendTextMessage(recoLogMessagePrefix, (int)MessageType.MainStepMessage);
					this.CurrentPercentage = -1;

					bool? waterCooling = CNCInteropTools.DecideWaterCooling(mbtAll, strategy, Nesting);
					anyWaterCooling |= waterCooling.GetValueOrDefault(false);
					bool? isGrinding = mbtAll != null && mbtAll.IsGrindingMaterial ? true : (strategy != null ? strategy.IsGrindingStrategy : null);

					string outFormat = strMachineName;
					if (strategy != null && !string.IsNullOrEmpty(strategy.OverrideCAMOutputFormat))
					{
						outFormat = strategy.OverrideCAMOutputFormat.Replace("%m", strMachineName);
					}

					string recoFolder = Path.Combine(fnameEverythingOutputFolder, recoName);
					List<Vec3> containmentCurve;
					PartDef partdef;
					string generatedRecoFilename;
					var generatedVariables = new List<Variable>();
					string partdefFile = WriteReconstruction(outFormat, mb, mbBlankStlOrig, recoName, actualReco, i + 1, machineDescriptor, mbtAll, recoFolder, out containmentCurve, recoLogMessagePrefix, generatedVariables, out partdef, out generatedRecoFilename);
					if (partdef == null || partdef.Parts.Count == 0)
					{
						throw new RunCNCCalculationException("Reco export failed for " + recoName);
					}
					Part part = partdef.Parts[partdef.Parts.Count - 1];
					partdef.ProjectName = recoName;
					part.ProjectName = recoName;

					if (strategy != null)
					{
						foreach (CNCStrategyParameterSelection selection in strategy.StrategyParameterSelections)
						{
							if (selection.LastSelection == null || (machineDescriptor != null && !selection.IsCNCStrategyParameterColletTypeValidForMachine(machineDescriptor, selection.LastSelection)))
							{
								continue;
							}
							if (selection.LastSelection is CNCStrategyParameterSelectionRequired)
							{
								throw new Exception("NestingInterop2: CNCStrategyParameterSelectionRequired arrived in CAM kernel ( " + selection.Name + ") ");
							}
							foreach (var v in CNCInteropTools.ParseVariables(selection.LastSelection.CNCParameter))
							{
								part.variables.Add(new Variable() { name = v.Key, value = v.Value });
							}
						}
					}

					string script = CNCInteropTools.ResolveScriptForRun(scriptPath, strategy, Nesting);
					part.script_xml = script;
					partdef.WriteToFile(partdefFile);

					int nid = CNCInteropTools.NestingIDOfReconstruction(actualReco);
					Construction construction = resInformation.AddConstruction(actualReco, runCNCCon, machineDescriptor, script, nid, i, true);
					if (construction != null)
					{
						if (part.ImplantInfos != null && part.ImplantInfos.Count > 0)
						{
							if (construction.ImplantInfos == null)
							{
								construction.ImplantInfos = new List<DentalNesting.CNCFileInformation.ImplantInfo>();
							}
							foreach (var implantInfo in part.ImplantInfos)
							{
								implantInfo.NID = nid;
								implantInfo.RecoName = recoName;
								construction.ImplantInfos.Add(implantInfo);
							}
						}
						if (containmentCurve != null && containmentCurve.Count > 0)
						{
							construction.CalculatedContainmentCurve = containmentCurve;
						}
					}
					NumberOfMainStepsDone = (int)(startStep + stepsWrite);

					// calculation of this reconstruction
					string stlcalcparams = CNCInteropTools.BuildCalculatorArguments(interopArguments, CreateBlankSTLCalcParams(resInformation.BlankHolder, mbtAll, machineDescriptor, isGrinding), ApplicationSettings.NestingInterop2DebugFlags != 0, Nesting, waterCooling, ApplicationSettings.NestingInterop2SupportAPT);
					SendTextMessage("Executing Calculation ...", (int)MessageType.MainStepMessage);
					string ncFile = RunCalculator(interopPath, recoFolder, partdefFile, recoName, stlcalcparams, NumberOfMainStepsDone, stepsCalculation);
					ncFiles.Add(ncFile);
					if (ApplicationSettings.NestingInterop2SupportAPT)
					{
						string apt = Path.ChangeExtension(ncFile, ".apt");
						if (File.Exists(apt))
						{
							aptFiles.Add(apt);
						}
					}
					if (CreateSimulationFile && part.SimulateToSTL != null && !string.IsNullOrEmpty(part.SimulateToSTL.stl_file))
					{
						simulationFiles.Add(Path.IsPathRooted(part.SimulateToSTL.stl_file) ? part.SimulateToSTL.stl_file : Path.Combine(recoFolder, part.SimulateToSTL.stl_file));
					}

					// collision status and statistics written by the calculation
					string fnameCollisionStatus = Path.Combine(recoFolder, part.name + "_coll_status.txt");
					if (!File.Exists(fnameCollisionStatus))
					{
						fnameCollisionStatus = Path.Combine(recoFolder, recoName + "_coll_status.txt.nc");
					}
					try
					{
						var problems = CNCInteropTools.ReadCollisionStatus(fnameCollisionStatus, i, construction);
						if (problems.Count > 0)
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
					catch (Exception ex)
					{
						HandleException(new Exception("Could not read collision status: " + fnameCollisionStatus, ex), true);
					}

					string fnameStats = Path.Combine(recoFolder, part.name + "_stats.xml");
					if (!File.Exists(fnameStats))
					{
						fnameStats = Path.Combine(recoFolder, "overall_stats.xml");
					}
					if (File.Exists(fnameStats))
					{
						try
						{
							Information xInfo = CNCInteropTools.ReadStatistics(fnameStats);
							CNCInteropTools.MergeStatistics(resInformation, xInfo, mbtAll, d => AttachDeviationToImplant(part, d));
						}
						catch (Exception ex)
						{
							HandleException(new Exception("Could not read stats file: " + fnameStats, ex), false);
						}
					}

					NumberOfMainStepsDone = (int)(startStep + stepsWrite + stepsCalculation);
				}

				resInformation.WaterCooling = anyWaterCooling;
				resInformation.Process.method = anyWaterCooling ? "1" : "0";

				// join the NC programs into the output file
				SendTextMessage("Calculation internally finished successfully, copying nc-data to output file!", (int)MessageType.MainStepMessage);
				CNCInteropTools.JoinFiles(ncFiles, resultFilename);
				if (aptFiles.Count > 0)
				{
					CNCInteropTools.JoinFiles(aptFiles, resultFilename + ".apt_temp");
				}

				if (ApplicationSettings.NestingInterop2CNCInfoContainsLog)
				{
					resInformation.LogMessages = this._SendLogMessageAllLines.ToString();
				}
				try
				{
					resInformation.SaveToFile(cncInfoFilename, resultFilename, machineDescriptor);
				}
				catch (Exception ex)
				{
					HandleException(new Exception("Could not write stats file: " + cncInfoFilename, ex), false);
				}

				if (CreateSimulationFile)
				{
					foreach (string simulationFile in simulationFiles)
					{
						ProcessNewSimulationFile(mb, simulationFile, null, simulationMeshDefaultFilename);
					}
				}

				if (isImmediateProduction && ApplicationSettings.NestingWriteProductionStatusFileToOriginalSaveFileName)
				{
					RunCNCProcess.WriteInProductionQueueFilesIfRequired(machineDescriptorToUse: machineDescriptor,
						createOrAddIntoRunningOrPendingQueue: false,
						createCompletedOrFailedFile: true,
						fnameCurrentCNCResultFileName: resultFilename,
						fnameCNCInfo: cncInfoFilename,
						information: resInformation);
				}

				ExoAppInfo.StatisticsLogUsage("Nesting.Interop2.WithoutMultiPart");
				NestingInteropInterface.EmitStatisticsForReconstructions(recos, "Interop2", strMachineName);

				SendTextMessage("InteropMDW Finished", (int)MessageType.MainStepMessage);
				if (!_KillReceived)
				{
					NumberOfMainStepsDone = NumberOfMainStepsToDo;
				}
			}
			catch (Exception ex)
			{
				this.SendLogMessage("Exception occured:" + Environment.NewLine + ex?.ToString());
				// A failed or broken run leaves no output that could look complete.
				CNCInteropTools.DeleteExistingFileQuietly(resultFilename);
				CNCInteropTools.DeleteExistingFileQuietly(cncInfoFilename);
				throw;
			}
			finally
			{
				KillAllChildProcesses();
				DeleteTemporaryFiles();
				_IsRunning--;
			}

			if (ApplicationSettings.NestingInterop2CNCInfoContainsLog)
			{
				resInformation.LogMessages = this._SendLogMessageAllLines.ToString();
			}
			return resInformation;
		}

		/// <summary>
		/// Starts the debug log of a run in the job folder (and, with debug flags, the command line
		/// file), logging start time, version and files.
		/// </summary>
		private void StartDebugLog(string fnameEverythingOutputFolder, string nestingFileName, string[] args)
		{
			string version = CNCInteropTools.EntryAssemblyBuildVersion();

			if (SendLogMessageShouldDoSomething)
			{
				_SendLogMessageAllLines.Clear();
				DebugOutputLogFileNameForWelnodor = fnameEverythingOutputFolder + "\\debug_NestingToMDW.log";
				CNCInteropTools.DeleteExistingFileQuietly(DebugOutputLogFileNameForWelnodor);
				foreach (string line in CNCInteropTools.DebugLogHeaderLines(DebugOutputLogFileNameForWelnodor, StartTime, version, nestingFileName, fnameEverythingOutputFolder))
				{
					SendLogMessage(line);
				}
			}
			else
			{
				DebugOutputLogFileNameForWelnodor = null;
			}

			if (ApplicationSettings.NestingInterop2DebugFlags != 0)
			{
				CNCInteropTools.WriteDebugCommandLine(fnameEverythingOutputFolder, args, StartTime, version, nestingFileName);
			}
		}

		/// <summary>
		/// Runs the calculator on one part definition in workingDirectory and waits for it, polling
		/// "&lt;projectName&gt;_progress.txt" for the percentage (moving the progress from
		/// startStep over stepsCalculation steps). Returns the NC file it wrote; throws when it
		/// could not run, left "stlpathcalc.err" or wrote no result, and UserBreakException when the
		/// run was killed.
		/// </summary>
		private string RunCalculator(string interopPath, string workingDirectory, string partDefFileName, string projectName, string stlcalcparams, double startStep, double stepsCalculation)
		{
			KillAllChildProcesses_AddWatchFolder(workingDirectory);

			string resultPath = Path.Combine(workingDirectory, projectName + CNCResultFileNameExtension(MachineDescriptorOnWrite));
			string errorPath = Path.Combine(workingDirectory, "stlpathcalc.err");
			string progressPath = Path.Combine(workingDirectory, projectName + "_progress.txt");
			CNCInteropTools.DeleteExistingFile(resultPath);
			CNCInteropTools.DeleteExistingFile(errorPath);
			CNCInteropTools.DeleteExistingFile(progressPath);
			CNCInteropTools.DeleteExistingFile(Path.Combine(workingDirectory, CNCInteropTools.StopFileName));

			using (Process p = CNCInteropTools.NewCalculatorProcess(interopPath, workingDirectory, partDefFileName, stlcalcparams))
			{
				p.OutputDataReceived += new DataReceivedEventHandler(p_OutputDataReceived);
				p.ErrorDataReceived += new DataReceivedEventHandler(p_ErrorDataReceived);

				SendTextMessage("p.StartInfo.FileName=" + p.StartInfo.FileName, (int)MessageType.LogOnly);
				SendTextMessage("p.StartInfo.Arguments=" + p.StartInfo.Arguments, (int)MessageType.LogOnly);
				if (ApplicationSettings.NestingInterop2DebugFlags != 0)
				{
					CNCInteropTools.WriteCalculatorCommandLine(workingDirectory, p, StartTime);
				}

				if (_KillReceived)
				{
					throw new UserBreakException();
				}

				// registered before the start, so a kill reaches it at any time
				lock (childProcesses)
				{
					childProcesses.Add(p);
				}
				// the dongle is held while the calculator starts, until it reports progress
				DAccessSynchronizer di = null;
				try
				{
					SendTextMessage("Calculation dsync ...", (int)MessageType.MainStepMessage);
					di = new DAccessSynchronizer();
					CNCInteropTools.StartCalculatorProcess(p);
					SendTextMessage("Calculation running ...", (int)MessageType.MainStepMessage);

					while (!p.WaitForExit(100))
					{
						int percentage;
						bool progress = CNCInteropTools.TryReadProgressPercentage(progressPath, out percentage);
						if (progress && di != null)
						{
							di.Dispose();
							di = null;
						}
						if (progress && percentage != CurrentPercentage)
						{
							CurrentPercentage = percentage;
							NumberOfMainStepsDone = (int)(startStep + stepsCalculation * percentage / 100.0);
							RaiseUpdateProgress();
						}
					}
					// drains the redirected output
					p.WaitForExit();
				}
				finally
				{
					di?.Dispose();
					CNCInteropTools.StopReadingOutput(p);
					lock (childProcesses)
					{
						childProcesses.Remove(p);
					}
				}
			}

			if (_KillReceived)
			{
				throw new UserBreakException();
			}
			return CNCInteropTools.CheckCalculatorResult(errorPath, resultPath, err => SendTextMessage(err, (int)MessageType.MainStepMessage));
		}

		/// <summary>
		/// Attaches a deviation reported by the calculator to the implant information of the part
		/// whose insertion axis index it names.
		/// </summary>
		private static void AttachDeviationToImplant(Part part, Deviation d)
		{
			if (part == null || d == null || d.implant_direction_index == null || string.IsNullOrWhiteSpace(d.implant_direction_index.index) || !part.ImplantInfosSpecified)
			{
				return;
			}
			if (!string.IsNullOrEmpty(d.part) && d.part != part.name)
			{
				return;
			}
			foreach (var ii in part.ImplantInfos)
			{
				int index = ii.InsertionAxisIndex.HasValue ? ii.InsertionAxisIndex.Value : -1;
				if (index.ToString(CultureInfo.InvariantCulture) == d.implant_direction_index.index.Trim())
				{
					ii.Deviation = d;
				}
			}
		}

		#endregion
	}
}
