/*
 * Part of a class that prepares and drives an external nesting interop process. It holds the mesh
 * file settings, progress and message state, and the lists of child processes and temporary
 * folders it owns. Text flows through SendTextMessage into SendLogMessage, which feeds a buffer,
 * Trace and an optional log file, then into TextMessages and the two events. CreateOutputDirectory
 * builds a per-input working folder of bounded path length, and
 * WriteOriginalMaterialBlankBeforeStampOut re-saves an earlier blank, moved into the current slot
 * coordinate system when needed. Defining TRACE keeps the System.Diagnostics.Trace calls compiled
 * in.
 */
#define TRACE

using Path = System.IO.Path;
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

using static DentalData.Config;
using DentalConfig.Utils;

using DentalBaseDotNet;
using static DentalBaseDotNet.GreenBody;

namespace DentalNesting.InterOp.calvezaInterop3
{
    public partial class NestingToInterop3 : IDisposable
    {
        /// <summary>
        /// Left at the enum's default unless the constructor selects ENCRYPTED;
        /// WriteOriginalMaterialBlankBeforeStampOut saves blanks in this format.
        /// </summary>
        public MeshFileFormat MeshFileExtensionFormat;
        /// <summary>
        /// Default extension, replaced by the constructor whenever an encrypted interop extension
        /// applies.
        /// </summary>
        public string MeshFileExtension = ".stl";
        /// <summary>
        /// Suffix that SendTextMessage adds to every message except progress messages, so stored
        /// and broadcast lines carry it.
        /// </summary>
        public string CurrentRecoDisplayString = "";

        /// <summary>
        /// Exposed read-only through Nesting; Dispose disposes it and resets it to null.
        /// </summary>
        protected Nesting _NestingOnDemand = null;

        public MachineDescriptor MachineDescriptorOnWrite = null;

        /// <summary>
        /// Kills child processes first and then disposes the nesting. A failure while killing is
        /// swallowed, except under an attached debugger, where it is rethrown and the nesting is
        /// then left undisposed.
        /// </summary>
        public virtual void Dispose()
        {
            // protect against some exceptions caused by environment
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
            // dispose nesting afterwards 
            if (_NestingOnDemand != null)
            {
                _NestingOnDemand.Dispose();
                // Resetting to null makes a second Dispose call skip the nesting instead of
                // disposing it twice.
                _NestingOnDemand = null;
            }
        }
        public Vec3 ClampToMachineAxis(Vec3 v)
        {
            // Limits the vector with the machine-level axis limits of Nesting.ClampAxis.
            return Nesting.ClampAxis(v, ClampMachineAxisLimits.Machine);
        }

        public Nesting Nesting
        {
            get { return _NestingOnDemand; }
        }

        /// <summary>
        /// Taken once, when the instance is constructed, by the field initializer.
        /// </summary>
        protected DateTime StartTime = DateTime.Now;
        public List<string> TextMessages = new List<string>();
        /// <summary>
        /// Passed to OnProgressEvent together with NumberOfMainStepsDone, so listeners can show
        /// steps as "done of total".
        /// </summary>
        protected int NumberOfMainStepsToDo;
        /// <summary>
        /// Only change this through the NumberOfMainStepsDone property, which is what raises the
        /// progress event.
        /// </summary>
        private int _NumberOfMainStepsDone = 0;
        protected string MainStepMessage;
        /// <summary>
        /// Forwarded to progress listeners unchanged.
        /// </summary>
        protected int CurrentPercentage = 0;
        protected string ProgressMessage = null;

        // To log debug messages to file if asked for
        protected bool SendLogMessageShouldDoSomething = true;
        /// <summary>
        /// Holds every line logged while SendLogMessageShouldDoSomething is true, one line per
        /// entry.
        /// </summary>
        protected StringBuilder _SendLogMessageAllLines = new StringBuilder();
        /// <summary>
        /// Target file for SendLogMessage; an empty value turns file logging off.
        /// </summary>
        protected string DebugOutputLogFileNameForWelnodor = "";
        /// <summary>
        /// Filled by CreateOutputDirectory under a lock on this list, with duplicates skipped, so
        /// each folder appears once.
        /// </summary>
        public List<string> temporaryDirectories = new List<string>();   //too many processes going on concurrently, using a static here is not a good idea. And its only used in combination with one class...  
        public List<Process> childProcesses = new List<Process>(); 
        /// <summary>
        /// Re-entry guard: it stays true while HandleException is logging, so a nested call skips
        /// the logging step.
        /// </summary>
        private bool _HandleExceptionCalledSendLogMessage = false;
        public List<string> KillAllChildProcesses_Folders_for_Stop_File = new List<string>();

        public bool forceCreateCapingSurfacesForCrowns = false;

        protected Dictionary<string, string> _CollisionOutputMeshFileNames = new Dictionary<string, string>();

        /// <summary>
        /// The configured encrypted interop extension takes priority and selects the ENCRYPTED
        /// format. Otherwise, when the viewer's CustomerID is 8, the format becomes ENCRYPTED and
        /// ".stl.encrypted" is written into the shared setting as well, so later instances take the
        /// first branch. In every other case ".stl" and the default format stay.
        /// </summary>
        public NestingToInterop3()
        {
            String env_extension = DentalBaseDotNet.DentalBaseNatives.CryptoMeshExtension_NestingInterop;
            if (!String.IsNullOrEmpty(env_extension))
            {

                MeshFileExtension = env_extension;
                MeshFileExtensionFormat = MeshFileFormat.ENCRYPTED;
            }
            else if (DentalBaseDotNet.Viewer.CustomerID == 8)
            {
                // welmera always crypto for nesting interop!
                MeshFileExtensionFormat = MeshFileFormat.ENCRYPTED;
                MeshFileExtension = DentalBaseDotNet.DentalBaseNatives.CryptoMeshExtension_NestingInterop = ".stl.encrypted";
            }
        }

        /// <summary>
        /// Progress is raised only on a real change, so setting the value to 3 twice fires the
        /// event once.
        /// </summary>
        protected int NumberOfMainStepsDone
        {
            get
            {
                return _NumberOfMainStepsDone;
            }
            set
            {
                if (_NumberOfMainStepsDone != value)
                {
                    _NumberOfMainStepsDone = value;
                    RaiseUpdateProgress();
                }
            }
        }

        protected static void RecursivelyTryToDeleteFiles(String dir)
        {
            FileUtil.RecursivelyTryToDeleteFiles(dir);
        }

        protected volatile int _IsRunning = 0;
        protected bool _KillReceived = false;

        public bool CreateSimulationFile = false;

        #region checks and availability
        /// <summary>
        /// True only when InteropPath holds a non-blank path and a file exists there; a blank path
        /// comes back as null and yields false.
        /// </summary>
        public static bool IsAvailable
        {
            get
            {          
                var p = InteropPath;

                if (p == null || p == "" || !File.Exists(p))
                {
                    return false;
                }
                return true;
            }
        }
        #endregion

        #region Run nesting interop3
        // static settings to configure
        public static String InteropArgs
        {
            get { return _InteropArgs; }
            set { _InteropArgs = value; }
        }
        /// <summary>
        /// Null, empty or whitespace-only values are all reported as null, so callers need only a
        /// null check.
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

        #region message event
        /// <summary>
        /// Writes one summary line for the reconstruction, then one line for each additional sub
        /// part, numbered from 1, such as "(2/3)" for the second of three. Nothing is logged for a
        /// null reconstruction or when logging is switched off.
        /// </summary>
        public void SendLogMessageForRemoveMaterialProperties( Reconstruction rec, RemoveMaterialProperties rmp )
        {
            if (rec == null)
            {
                return;
            }

            if (SendLogMessageShouldDoSomething)
            {
                String rmpInterior = "";
                // Smoothing parameters are added only when marker-curve smoothing is enabled, and
                // are formatted with the invariant culture.
                if (rmp.NestingSmoothDistanceMarkerCurves)
                {
                    rmpInterior = String.Format( 
                        CultureInfo.InvariantCulture, 
                        ", NestingSmoothDistanceMarkerCurves(MaxSkipLength={0},MaxInteriorError={1},MaxExteriorError={2},SubdivisionLimit={3},MinEdgeLengthInit={4})",
                        rmp.NestingSmoothDistanceMarkerCurvesMaxSkipLength,
                        rmp.NestingSmoothDistanceMarkerCurvesMaxInteriorError,
                        rmp.NestingSmoothDistanceMarkerCurvesMaxExteriorError,
                        rmp.NestingSmoothDistanceMarkerCurvesSubdivisionLimit,
                        rmp.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit                        
                    );
                    
                }

                SendLogMessage("Containment curve creation parameters for " + rec.Name + " MaterialEmptySpace=" + rmp.MaterialEmptySpace.ToString() + " : StampOutAxisWorld = " + rmp.StampOutAxisWorld.ToString() + " additonalPartsCount(" + ((rmp.additionalSubParts != null) ? rmp.additionalSubParts.Count : 0).ToString() + ")" + rmpInterior);
                if (rmp.additionalSubParts != null && rmp.additionalSubParts.Count>0)
                {
                    for(int i=0;i<rmp.additionalSubParts.Count;i++)
                    {
                        RemoveMaterialPropertiesPart part = rmp.additionalSubParts[i];
                        SendLogMessage(
                            "Containment curve creation parameters for part of " + rec.Name + 
                            " MaterialEmptySpace=" + rmp.MaterialEmptySpace.ToString() + " : StampOutAxisWorld = " + rmp.StampOutAxisWorld.ToString() +
                            " additonalPartId(" + (i + 1).ToString() + "/" + rmp.additionalSubParts.Count.ToString() + "): " +
                            "st=" + part.surfaceTypeRestriction.ToString() + " sign=" + part.partAxisSignRestriction.ToString() + 
                            " space=" + part.additionalOffset.ToString() + " marginPoints=" + ((part.partMarginInsteadOfSurfaceType != null) ? part.partMarginInsteadOfSurfaceType.Count : 0).ToString() +
                            " axis=" + part.partAxis.ToString() +
                            " center=" + part.surfaceTypeRestrictionCenter.ToString()
                        );
                    }
                }
            }
        }
        /// <summary>
        /// Logs the machine descriptor's name and angle limits and the nesting's machine axes. A
        /// missing descriptor is logged once, and the method stops there.
        /// </summary>
        public void SendLogMessageForNestingParameters(Nesting Nesting)
        {
            if (Nesting == null)
            {
                return;
            }

            if (SendLogMessageShouldDoSomething)
            {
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
        }
        /// <summary>
        /// Two independent outputs are used. The buffer and Trace are written only while
        /// SendLogMessageShouldDoSomething is true. The file append depends only on the debug flags
        /// or the always-write setting and on a non-empty file name, so it can happen even when the
        /// first output is off.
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

                System.Diagnostics.Trace.WriteLine(line);            
            }

            if (ApplicationSettings.NestingInterop3DebugFlags != 0 || ApplicationSettings.NestingInterop3AlwaysWriteLogFile)
            {
                String fileName = DebugOutputLogFileNameForWelnodor;

                if (!String.IsNullOrEmpty(fileName))
                {
                    // Add Try Catch because welnodor erstwhile did not allow creation of log files within its log directory (i.e. caused exception)
                    try
                    {
                        // The file is opened per line in append mode and shares read and write
                        // access, so other readers and writers can keep it open. Any failure is
                        // swallowed so that logging never breaks the run.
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
        /// Order matters: the suffix is added first, then the line is logged with a timestamp and
        /// type, stored in TextMessages and sent to OnTextMessageEvent. After that the main-step
        /// and progress text are updated, and finally progress is raised unless the type is
        /// LogOnly.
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
                SendLogMessage("NestingToexocamInterop3Log on " + DateTime.Now.ToString() + " (" + messageType.ToString() + ") :" + line);
            }

            TextMessages.Add(line);

            if (this.OnTextMessageEvent != null)
            {
                this.OnTextMessageEvent(this, line);
            }

            if (messageType == (int)MessageType.MainStepMessage)
            {
                this.MainStepMessage = line;
                // A new main step clears the old sub-step text, so listeners do not show stale
                // progress beside the new step.
                this.ProgressMessage = null;
            }
            else if (messageType == (int)MessageType.ProgressMessage)
            {
                this.ProgressMessage = line;
            }

            if (messageType != (int)MessageType.LogOnly)
            {
                RaiseUpdateProgress(); //progress in percentage
            }
        }
        
        public event OnTextMessageEventHandler OnTextMessageEvent;

        /// <summary>
        /// Joins all stored messages, each followed by a newline; a null or empty list gives "".
        /// </summary>
        public string TextMessagesCombinedAll
        {
            get 
            {
                if (this.TextMessages == null)
                    return "";

                if(this.TextMessages.Count == 0)
                    return "";
 
                StringBuilder allMessages = new StringBuilder();
                foreach(var msg in this.TextMessages)
                {
                    allMessages.Append(msg + System.Environment.NewLine);
                }
                return allMessages.ToString();
            }
        }

        #endregion

        #region progress event

        public event OnProgressEventHandler OnProgressEvent;

        /// <summary>
        /// Sends a snapshot of the step counts, percentage and current texts; nothing happens when
        /// no handler is attached.
        /// </summary>
        protected void RaiseUpdateProgress()
        {
            if (this.OnProgressEvent != null)
            {
                this.OnProgressEvent(this, this.NumberOfMainStepsToDo, this.NumberOfMainStepsDone, this.MainStepMessage, CurrentPercentage, this.ProgressMessage);
            }
        }

        #endregion

        public void Run(string[] args)
        {
            // Forwards to the two-argument overload with null as the second argument.
            Run(args, null);
        }

        #region handling properties for different file extensions
        /// <summary>
        /// Order of precedence: first the customized CNC extension, when its per-interop flag says
        /// so. When that flag is unset, it falls back to the application setting. Next comes the
        /// trimmed interop extension, where "", "." or "*.*" fall back to CNCFileNameExtension.
        /// Last comes the application default, which is also used for a null descriptor. Example: "
        /// .nc " returns ".nc".
        /// </summary>
        internal String CNCResultFileNameExtension(MachineDescriptor mdesc)
        {
            if (mdesc != null)
            {
                if (mdesc.CNCFileNameExtensionIsCustomized)
                {            
                    // GetValueOrDefault means an unset per-descriptor flag follows the
                    // application-wide setting.
                    if (mdesc.CNCFileNameExtensionIsCustomizedForInterop3.GetValueOrDefault(ApplicationSettings.NestingInterop3CNCResultFileNameExtensionFromCustomizedMachineExtensions))
                    {
                        return mdesc.CNCFileNameExtension;
                    }
                }

  
                var s = mdesc.CNCResultFileNameExtensionForInterop3;
                if( s != null )
                {
                    String _s = s.Trim();
                    if( _s == "" || _s == "." || _s == "*.*")
                    {
                        return mdesc.CNCFileNameExtension;
                    }

                    return _s;
                }

            }

            return ApplicationSettings.NestingInterop3CNCResultFileNameExtension;
        }
        #endregion

        #region file actions

        /// <summary>
        /// Returns true only when blankOrig exists, loads with at least one triangle and is saved
        /// to blankSTL. It returns false when the current blank is forced, when the file is
        /// missing, when the descriptor is unknown, when a mismatch has no usable transform, or
        /// after any exception, which is reported through HandleException.
        /// </summary>
        protected bool WriteOriginalMaterialBlankBeforeStampOut(Nesting Nesting, MaterialBlock currentBlankWithReconstructions, String blankOrig, String blankSTL)
        {
            if (ApplicationSettings.NestingInterop3AlwaysUseCurrentBlank)
                return false;

            try
            {
                if (File.Exists(blankOrig))
                {
                    using (MaterialBlock oldOriginalBlockToStampIn = new MaterialBlock(Nesting, blankOrig, false, false))
                    {
                        if (oldOriginalBlockToStampIn.TriangleCount > 0)
                        {
                            // for stamping problems in welnodor v3 cases: check whether current original nesting block from jobmgr and original blank file are identical,
                            // if not recoordinate into old/original coordinate system 

                            if (currentBlankWithReconstructions != null)
                            {
                                // The mismatch flags only change the outcome when the current
                                // blank has no usable slot transform; otherwise they just produce
                                // warnings.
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
                                if (!String.Equals(oldOriginalBlockToStampIn.GenericMaterialBlankInMachineCoordinateSystemIdentifier, currentBlankWithReconstructions.GenericMaterialBlankInMachineCoordinateSystemIdentifier))
                                {
                                    somethingMismatch = true;
                                    SendLogMessage("Warning: Original blank GenericMaterialBlankInMachineCoordinateSystemIdentifier mismatch old=" + oldOriginalBlockToStampIn.GenericMaterialBlankInMachineCoordinateSystemIdentifier + " new=" + currentBlankWithReconstructions.GenericMaterialBlankInMachineCoordinateSystemIdentifier);
                                }

                                // A missing matrix becomes Zero, and a Zero or NaN/infinite matrix
                                // counts as "no slot transform".
                                Matrix4 fromBlankSTLTrafoGenericNsdc = currentBlankWithReconstructions.MatrixGenericMaterialBlankToMachineCoordinateSystem.GetValueOrDefault(Matrix4.Zero);

                                if (!fromBlankSTLTrafoGenericNsdc.isNaN_Or_Infinity && !fromBlankSTLTrafoGenericNsdc.isZero)
                                {
                                    Matrix4 toOriginalSTLTrafoNsdc = oldOriginalBlockToStampIn.MatrixGenericMaterialBlankToMachineCoordinateSystem.GetValueOrDefault(Matrix4.Zero);

                                    // no material slot coodinate system on original
                                    if (toOriginalSTLTrafoNsdc.isNaN_Or_Infinity || toOriginalSTLTrafoNsdc.isZero)
                                    {
                                        // The old blank stored no slot transform, so a default one
                                        // is rebuilt from its stored machine, material and slot
                                        // IDs.
                                        MaterialBlockTypeDescriptor newTypeDescriptorOfOriginalNsdc = DentalNesting.Nesting.MaterialBlockTypeProvider.CreateMaterialDescriptorInstance(
                                            oldOriginalBlockToStampIn.MachineDescriptorOnWrite,
                                            oldOriginalBlockToStampIn.MaterialDescriptor,
                                            oldOriginalBlockToStampIn.MaterialBlockSlotID,
                                            false,
                                            false,
                                            false,
                                            null
                                        );

                                        if (newTypeDescriptorOfOriginalNsdc == null)
                                        {
                                            SendLogMessage("Error: Unknown or incompatible original MaterialDescriptorInstance  MachineDescriptorOnWrite=" + oldOriginalBlockToStampIn.MachineLongDescriptorNameOnWrite + " MaterialDescriptor=" + oldOriginalBlockToStampIn.MaterialDescriptor + " MaterialBlockSlotID=" + oldOriginalBlockToStampIn.MaterialBlockSlotID);
                                            SendLogMessage("Error: The previous error might lead to incompatible slot or machine coordinate systems of the original blank");
                                            return false;
                                        }

                                        // wherher work or not (maybe due to calibration differences etc ) it is the "standard by definition" 
                                        // fallback if no transformation passed
                                        if (newTypeDescriptorOfOriginalNsdc != null)
                                        {
                                            toOriginalSTLTrafoNsdc = newTypeDescriptorOfOriginalNsdc.CalculateSlotTransformationMatrix(oldOriginalBlockToStampIn.MaterialBlockSlot, false, true);    // zero translate == true calculate default SlotTransformationMatrix in MachineCoordinateSystem
                                        }   
                                        else
                                        {
                                            toOriginalSTLTrafoNsdc = fromBlankSTLTrafoGenericNsdc;
                                        }
                                    }

                                    if (!fromBlankSTLTrafoGenericNsdc.isAlmostEqual(toOriginalSTLTrafoNsdc))
                                    {
                                        // inverse(original) times current maps between the two
                                        // slot systems. Example: if the original is a translation
                                        // by (0,0,5) and the current one is a translation by
                                        // (0,0,2), the result is a translation by (0,0,-3).
                                        Matrix4 recoordinateTrafo = toOriginalSTLTrafoNsdc.Inverse() * fromBlankSTLTrafoGenericNsdc;

                                        SendLogMessage("Warning: Changing original blank coordinate system to new one with this matrix : " + recoordinateTrafo.ToString());
                                        // The change is applied on the right of MatrixToWorld, and
                                        // the mesh vertices are rewritten so that the saved file
                                        // holds the moved geometry.
                                        oldOriginalBlockToStampIn.MatrixToWorld = oldOriginalBlockToStampIn.MatrixToWorld * recoordinateTrafo;
                                        oldOriginalBlockToStampIn.ApplyTransformationToMesh();
                                    }
                                    else
                                    {
                                        SendLogMessage("Warning: Changing original blank coordinate system not required because old and new seem to be equal");
                                    }
                                }
                                else if (somethingMismatch)
                                {
                                    SendLogMessage("Warning: Changing original blank coordinate system failed after mismatch");
                                    return false;
                                }
                            }

                            // The blank is saved in this instance's MeshFileExtensionFormat. A
                            // failed save throws, the catch below reports it, and the method
                            // returns false.
                            RetVal rv = oldOriginalBlockToStampIn.SaveToFile(MeshFileExtensionFormat, blankSTL);
                            if (rv != RetVal.OK)
                            {
                                throw new RunCNCCalculationException("Error Writing " + blankSTL + " rv=" + rv.ToString());
                            }
                            return true;
                        }
                        else
                            throw new RunCNCCalculationException("Error Reading blankOrig = " + blankOrig);
                    }
                }
            }
            catch (Exception e)
            {
                // *** no disposing any close of STL files necessary

                // only when exceptions (Disposal of all resources at the end otherwise)
                HandleException(new RunCNCCalculationException("calvezaInterop3Export Problems in WriteOriginalMaterialBlankBeforeStampOut" + " blankOrig=" + blankOrig + " blankSTL=" + blankSTL, e), false);
            }

            // No swap occured or caused exception, do nothing
            return false;
        }
        #endregion       


        /// <summary>
        /// The guard flag stops recursion if logging itself leads back here, and it is always reset
        /// in finally. Reporting happens in every case, and exceptions of any other type are
        /// wrapped in RunCNCCalculationException first.
        /// </summary>
        protected void HandleException(Exception e, bool wasHandled = false)
        {
            if (!_HandleExceptionCalledSendLogMessage)
            {
                try
                {
                    this._HandleExceptionCalledSendLogMessage = true;
                    SendLogMessage("ERROR: NestingToexocamInterop3 Exception (internal=" + wasHandled.ToString() + ") :" + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e) + " Stack=" + e.StackTrace);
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
                DentalConfig.ErrorReporting.HandleException(new RunCNCCalculationException("NestingToexocamInterop3 crash", e), wasHandled);
            }
        }

        /// <summary>
        /// Picks the temporary root, ensures the base folder exists and builds a bounded folder
        /// name. It prunes stale sibling folders at most hourly, clears or creates the target
        /// folder, registers it in temporaryDirectories and returns its path.
        /// </summary>
        public string CreateOutputDirectory(string fnameobjFullPath)
        {
            Trace.WriteLine("NestingexocamInterop3CreateOutputDirectory for fnameobjFullPath=" + fnameobjFullPath + "...");

            String tempDriveRoot = ApplicationSettings.NestingInterop3TemporaryFolder;
            if (!string.IsNullOrWhiteSpace(tempDriveRoot))
            {
                try
                {
                    if (!Directory.Exists(tempDriveRoot))
                    {
                        Directory.CreateDirectory(tempDriveRoot);
                    }
                }
                catch (Exception e)
                {
                    throw new RunCNCCalculationException("Invalid NestingInterop3TemporaryFolder " + tempDriveRoot + " (Error: " + e.Message.ToString() + " ) ");
                }
            }

            // Without a configured folder, the application TEMP setting is used as the root.
            if (string.IsNullOrWhiteSpace(tempDriveRoot))
            {
                tempDriveRoot = ApplicationSettings.TEMP;
            }

            string outputPathBase = Path.Combine(tempDriveRoot, "DentalNestingObjToexocamInterop3");

            try
            {
                if (!Directory.Exists(outputPathBase))
                {
                    Directory.CreateDirectory(outputPathBase);
                }
            }
            catch (Exception e)
            {
                throw new RunCNCCalculationException("Invalid OutputPathBase " + outputPathBase + " (Error: " + e.Message.ToString() + " ) ");
            }

            // full path to fname
            String outputPathTemp = outputPathBase + "\\" + "calvezaInterop3Temp_";

            // The budget for the name part is the maximum path length minus the prefix length. For
            // example, a limit of 200 with a 60-character prefix leaves 140 characters.
            int maxAllowedTemporaryFolderNameLongth = ApplicationSettings.NestingInterop3TemporaryFolderMaxPathLength - outputPathTemp.Length;

            // With two characters or fewer left, no readable or hashed name fits, so the method
            // fails early.
            if (maxAllowedTemporaryFolderNameLongth <= 2)
            {
                throw new RunCNCCalculationException("Error temporary folder is configured too long, either change windows temporary path or set NestingInterop3TemporaryFolder to a shorter path. "
                    + " ( Path = " + outputPathTemp + ", maxAllowed=" + ApplicationSettings.NestingInterop3TemporaryFolderMaxPathLength.ToString() + ")");
            }

            // Example Oberkiefer Stegmodell Dm4D\\ISO\\CNC_Draft03__Oberkiefer_Draft01__0_ce58bd1b3469ce6b3cedcb1aa5eb8a55
            // strlen 119 < 256 while loading Dm4D files ; reconstructed(acticated) STL file 

            string fnameobjWithoutPath = string.IsNullOrWhiteSpace(fnameobjFullPath) ? "" : Path.GetFileNameWithoutExtension(fnameobjFullPath);

            // The plain file name is used when it fits the budget and hashing is not forced.
            // Otherwise a lowercase hex SHA-256 prefix of NestingInterop3TemporaryHashLength
            // characters keeps distinct long names apart.
            if (fnameobjWithoutPath.Length <= maxAllowedTemporaryFolderNameLongth && !ApplicationSettings.NestingInterop3TemporaryAlwaysUseHash)
            {
                outputPathTemp += fnameobjWithoutPath;
            }
            else
            {
                string sHash = BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(new System.Text.ASCIIEncoding().GetBytes(fnameobjWithoutPath)))
                    .ToLowerInvariant().Replace("-", "")
                    .Substring(0, ApplicationSettings.NestingInterop3TemporaryHashLength);

                // Only the hash is used when it alone fills the budget or hashing is forced.
                // Otherwise the name is cut so that name plus hash fill the budget exactly: with a
                // budget of 40 and a hash length of 16, the first 24 name characters are followed
                // by 16 hex characters.
                if (maxAllowedTemporaryFolderNameLongth <= ApplicationSettings.NestingInterop3TemporaryHashLength || ApplicationSettings.NestingInterop3TemporaryAlwaysUseHash)
                {
                    outputPathTemp += sHash;
                }
                else
                {
                    // all hash and part of input file name
                    outputPathTemp += fnameobjWithoutPath.Substring(0, maxAllowedTemporaryFolderNameLongth - ApplicationSettings.NestingInterop3TemporaryHashLength) + sHash;
                }
            }

            // Cleanup runs only when an age limit is set and at least an hour has passed since the
            // last check. The timestamp is updated before scanning, so a failing scan is not
            // retried within the hour.
            if (Directory.Exists(outputPathBase) && ApplicationSettings.NestingInterop3DeleteTemporaryFilesAfterHours > 0)
            {
                var ts = DateTime.Now - LastNestingInterop3DeleteTemporaryFilesAfterHoursCheckDone;
                if (ts.TotalHours >= 1)
                {
                    LastNestingInterop3DeleteTemporaryFilesAfterHoursCheckDone = DateTime.Now;

                    foreach (var dirx in Directory.GetDirectories(outputPathBase, "calvezaInterop3Temp_*.*"))
                    {
                        try
                        {
                            // Folders whose last write is older than the limit are deleted
                            // recursively; a folder that cannot be read or deleted is skipped. A
                            // deleted target folder is created again below.
                            DateTime lastDirectoryWrite = File.GetLastWriteTime(dirx);
                            ts = DateTime.Now - lastDirectoryWrite;
                            if (ts.TotalHours > ApplicationSettings.NestingInterop3DeleteTemporaryFilesAfterHours)
                            {
                                Directory.Delete(dirx, true);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            SendTextMessage("Using Temporary Output Directory:" + outputPathTemp, (int)MessageType.MainStepMessage);
            // An existing folder is emptied and registered, so results from an earlier run with
            // the same input cannot mix with new ones.
            if (Directory.Exists(outputPathTemp))
            {
                // already exists
                SendTextMessage("Clearing existing Output Directory", (int)MessageType.MainStepMessage);
                try
                {
                    RecursivelyTryToDeleteFiles(outputPathTemp);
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
                    throw new RunCNCCalculationException("Could clear directory:" + outputPathTemp + " ( Error: " + e.Message.ToString() + ")");
                }
            }
            else
            {
                SendTextMessage("Creating Output Directory", (int)MessageType.MainStepMessage);
            }

            try
            {
                // CreateDirectory also succeeds when the folder already exists, so both branches
                // above end here. The path is registered only once.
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
                throw new RunCNCCalculationException("Could not create directory:" + outputPathTemp + " ( Error: " + e.Message.ToString() + ")");
            }

            Trace.WriteLine("NestingexocamInterop3CreateOutputDirectory for fnameobjFullPath=" + fnameobjFullPath + " Result= " + outputPathTemp);
            return outputPathTemp;
        }
    }
}
