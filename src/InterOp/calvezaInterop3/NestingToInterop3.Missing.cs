/*
 * Turns a nesting file into NC data by driving an external calculator process, and writes the
 * meshes and curve blocks that calculator reads. Run loads the blank and its reconstructions into
 * a temporary Nesting and writes each reconstruction with its part definition. It then groups them
 * through the virtual CombineCalculationUnits, runs RunCalculator per group and merges the
 * collision status, statistics and simulation meshes into one Information. Instance state ties the
 * steps together: _KillReceived is polled between steps and makes them throw UserBreakException,
 * childProcesses and the watched folders let KillAllChildProcesses reach a running calculator, and
 * _CollisionOutputMeshFileNames caches fixture and collider files for the run.
 * NumberOfMainStepsDone and NumberOfMainStepsToDo carry the progress from loading through writing
 * and calculating to the output, and every Run ends by stopping child processes and removing its
 * job folders unless debug flags are set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Utils;
using DentalData;
using DentalData.SwitchingValues;
using DentalHelperLib;
using DentalNesting.CNCFileInformation;
using welnodor.Maintenance;
using static DentalData.Config;

using File = System.IO.File;
using Process = System.Diagnostics.Process;

namespace DentalNesting.InterOp.calvezaInterop3
{
    /// <summary>
    /// The parts of the calvezaInterop3 writer that run the external calculator: Run writes every
    /// reconstruction into its own folder (see WriteReconstruction), groups the written parts
    /// into calculations (one per reconstruction here, one for all in
    /// NestingToInterop3MultiPart), starts the calculator per calculation and collects its
    /// NC output, statistics and collision status. The writer helpers below produce the same
    /// files and curve blocks as the MDW writer, for the calvezaInterop3 part types; the export
    /// options they read are the shared NestingInterop2 ones.
    /// </summary>
    public partial class NestingToInterop3 : IDisposable
    {
        #region state

        /// <summary>
        /// Calculator arguments used when Run gets no sixth argument, that is when args[5] is
        /// missing or null.
        /// </summary>
        protected static string _InteropArgs = null;
        protected static string _InteropPath = null;
        protected static DateTime LastNestingInterop3DeleteTemporaryFilesAfterHoursCheckDone = DateTime.MinValue;

        /// <summary>
        /// Checksum key written with the reconstruction file (see Coping).
        /// </summary>
        protected static string _stl = "coping";

        /// <summary>
        /// True while a Run is in progress on this instance.
        /// </summary>
        public bool IsRunning
        {
            // A counter rather than a flag: Run raises it on entry and lowers it in its finally
            // block, so it stays above zero until every Run started on this instance has returned.
            get { return _IsRunning > 0; }
        }

        #endregion

        #region child processes

        /// <summary>
        /// Stops the run: marks the kill, writes the stop file into every watched output folder and
        /// kills the calculator processes still running.
        /// </summary>
        public void KillAllChildProcesses()
        {
            // The flag is set before anything is stopped, so a loop in Run, WriteSupports or
            // RunCalculator that checks it next throws UserBreakException instead of starting new
            // work while the processes are being killed.
            _KillReceived = true;
            CNCInteropTools.StopAndKill(KillAllChildProcesses_Folders_for_Stop_File, childProcesses);
        }

        /// <summary>
        /// Registers an output folder that gets a stop file when the run is killed.
        /// </summary>
        public void KillAllChildProcesses_AddWatchFolder(string folder)
        {
            // RunCalculator registers each working folder here before its calculator starts, so a
            // kill during the calculation puts the stop file into the folder of the running
            // calculation.
            CNCInteropTools.AddWatchFolder(KillAllChildProcesses_Folders_for_Stop_File, folder);
        }

        private void p_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // A process sends a null Data line at the end of its stream; null and empty lines are
            // skipped, and the rest goes only to the log with a prefix that tells calculator
            // output apart from this writer's own messages.
            if (!string.IsNullOrEmpty(e.Data))
            {
                SendTextMessage("Calculation: " + e.Data, (int)MessageType.LogOnly);
            }
        }

        private void p_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                // Error output is handled like normal output and only logged, so text on the error
                // stream does not fail the run by itself; the result is judged after the process
                // ends, in RunCalculator.
                SendTextMessage("Calculation ERROR: " + e.Data, (int)MessageType.LogOnly);
            }
        }

        /// <summary>
        /// Removes the job folders of this instance. With debug flags set they are kept for
        /// inspection.
        /// </summary>
        protected void DeleteTemporaryFiles()
        {
            // Any nonzero debug flag value keeps every job folder, so the written meshes, part
            // definitions and calculator output stay on disk after the run.
            if (ApplicationSettings.NestingInterop3DebugFlags != 0)
            {
                return;
            }
            CNCInteropTools.DeleteTemporaryDirectories(this.temporaryDirectories);
        }

        #endregion

        #region curves

        /// <summary>
        /// One point of the curves file: "x y z", invariant culture, up to six decimals.
        /// </summary>
        public static string MDWPointString(Vec3 p)
        {
            return CNCInteropTools.PointString(p);
        }

        /// <summary>
        /// The axis written after a center point, normalized and rounded to six decimals. With
        /// ClampToMachineAxisRemoveNegatives an axis pointing away from the machine's Z axis is
        /// turned round.
        /// </summary>
        public Vec3 MDWRoundAxis(Vec3 axis, bool ClampToMachineAxisRemoveNegatives = false)
        {
            // Without a Nesting the global Z axis is used as the machine axis, so the clamp then
            // turns round axes that point away from global Z.
            Vec3 up = Nesting != null ? Nesting.MachineAxisZ : Vec3.AxisZ;
            return CNCInteropTools.RoundAxis(axis, up, ClampToMachineAxisRemoveNegatives);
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
        /// The outline of a distance marker as containment curve, or null.
        /// </summary>
        protected List<Vec3> CreateCurveFromDistanceMarker(ViewerObject distanceMarker)
        {
            // Null and empty markers give null here before the reconstruction helper is called, so
            // callers need only one null check.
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
        protected void StringWriteSecondaryOIDirectionsIfRequired(StringBuilder curves, Reconstruction rec, Reconstruction.Part part, int index)
        {
            // Same axis choice as in MDWRoundAxis: the machine Z axis of the nesting, else the
            // global Z axis.
            Vec3 up = Nesting != null ? Nesting.MachineAxisZ : Vec3.AxisZ;
            CNCInteropTools.AppendSecondaryDirection(curves, rec, part, index, up);
        }

        #endregion

        #region screw channels

        /// <summary>
        /// The middle cap is left out when the screw channel margin of the descriptor cannot form a
        /// cap (fewer than three points).
        /// </summary>
        protected bool SkipMarinOnScrewChannelGeometry(Part part, Reconstruction rec, ScrewChannelDescriptor sDesc)
        {
            // The decision rests on the descriptor alone. CreateCapingSurfacesForImplant asks this
            // before building the middle cap, so a true result leaves cap_middle null and the SM
            // curve unset.
            return CNCInteropTools.ScrewChannelMarginCannotFormCap(sDesc);
        }

        /// <summary>
        /// Writes the screw channel of one implant part: the cap meshes (see
        /// CreateCapingSurfacesForImplant), the implant axis as block I&lt;index&gt; with center
        /// point CP&lt;index&gt;, the cap outlines as blocks SB, SM, ST, SE and SA, and the implant
        /// information of the part. The part references one file per cap kind, so the caps of all
        /// its implants go into the same files: capsWrittenBefore makes a further implant add to
        /// them and is set once caps were written. The implant margin is returned in margin, so
        /// the caller writes it as C&lt;index&gt;.
        /// </summary>
        protected void WriteImplantScrewChannel(Reconstruction rec, string mainDirectory, string outputDirectory, string recoLogMessagePrefix, Part part, string recoFileName, StringBuilder curves, Dictionary<int, ScrewChannelDescriptor> screwChannelDescriptors, ref bool capsWrittenBefore, ref Reconstruction.Part recoPart, int index, ref List<Vec3> margin)
        {
            // Shown as the current main step, so the progress display names the reconstruction
            // whose screw channel is being written.
            SendTextMessage(recoLogMessagePrefix + " screw", (int)MessageType.MainStepMessage);

            ScrewChannelDescriptor sDesc;
            // Descriptors are keyed by the element index of the part in its bridge. A missing
            // dictionary, a missing key or a null entry only logs and skips this implant, so the
            // part is still written, without screw channel blocks.
            if (screwChannelDescriptors == null || !screwChannelDescriptors.TryGetValue(recoPart.ElementIndexInBridge, out sDesc) || sDesc == null)
            {
                SendLogMessage("No screw channel descriptor for element " + recoPart.ElementIndexInBridge + " of " + rec.Name);
                return;
            }
            Vec3 direction = sDesc.DirectionOfImplantGeometryScrewChannel;
            // A NaN, infinite or zero direction can orient neither the caps nor the axis block, so
            // the implant is skipped with a log line, as above.
            if (direction.isNaN_Or_Infinity || direction.isZeroVector)
            {
                SendLogMessage("Invalid screw channel direction for element " + recoPart.ElementIndexInBridge + " of " + rec.Name);
                return;
            }

            List<Vec3> prepMargin = null;
            List<Vec3> curveSB = null, curveSM = null, curveST = null, curveSE = null, curveSA = null;
            // The output folder is joined by plain concatenation, so it must end with a separator.
            // Example: recoFileName "Reco_1.stl" and outputDirectory "out\\" give the base
            // "out\\Reco_1_screw", to which "_CB.stl", "_CM.stl", "_CT.stl" and "_CA.stl" are
            // appended.
            string capFileNameBase = outputDirectory + Path.GetFileNameWithoutExtension(recoFileName) + "_screw";
            // capsWrittenBefore is passed as reloadExisting. When an earlier implant of the same
            // part already wrote these files, their meshes are merged into the new caps before
            // saving, so all implants of the part end up in one file per cap kind.
            if (!CreateCapingSurfacesForImplant(mainDirectory, outputDirectory, part, rec, sDesc, capFileNameBase, ref prepMargin, capsWrittenBefore, ref curveSB, ref curveSM, ref curveST, ref curveSE, ref curveSA))
            {
                SendLogMessage("Screw channel caps could not be created for element " + recoPart.ElementIndexInBridge + " of " + rec.Name);
                return;
            }
            // Set only after the caps were written, so a later implant of this part merges only
            // into files that this part's caps went into.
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

            // Block numbers are formatted with the invariant culture, so the index text does not
            // depend on the user's locale.
            string k = index.ToString(CultureInfo.InvariantCulture);
            string centerMWD = null;
            if (!center.isNaN_Or_Infinity)
            {
                centerMWD = MDWPointString(center);
                curves.AppendLine("START_I" + k);
                curves.AppendLine(centerMWD);
                curves.AppendLine(MDWPointString(center + MDWRoundAxis(direction, ClampToMachineAxisRemoveNegatives: true)));
                curves.AppendLine("END_I" + k);

                // CP repeats the center alone. centerMWD keeps the exact text written here, so the
                // implant information below records the same string that the calculator reads.
                curves.AppendLine("START_CP" + k);
                curves.AppendLine(centerMWD);
                curves.AppendLine("END_CP" + k);
            }

            // The five cap outlines are appended under the same index. Outlines that
            // CreateCapingSurfacesForImplant did not set are passed as null; for example SA is
            // unset when the channel has no arrow-body margin.
            CNCInteropTools.AppendClosedCurve(curves, "SB" + k, curveSB);
            CNCInteropTools.AppendClosedCurve(curves, "SM" + k, curveSM);
            CNCInteropTools.AppendClosedCurve(curves, "ST" + k, curveST);
            CNCInteropTools.AppendClosedCurve(curves, "SE" + k, curveSE);
            CNCInteropTools.AppendClosedCurve(curves, "SA" + k, curveSA);

            // Margin choice: the preparation margin from the mesh-labeling path of
            // CreateCapingSurfacesForImplant if it has more than two points, else the stored or
            // forced margin of the part, else the SE outline if it has more than two points. If
            // none qualifies, margin keeps the caller's value.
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

            // The list is created on first use, so a part without implants keeps it null, and one
            // entry is added for each implant written.
            if (part.ImplantInfos == null)
            {
                part.ImplantInfos = new List<DentalNesting.CNCFileInformation.ImplantInfo>();
            }
            // InsertionAxisIndex ties this entry to its I<index> block, and
            // AttachDeviationToImplant later matches calculator deviations by this index. A tooth
            // number of 0 in the descriptor falls back to the tooth number of the part.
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
        /// Writes every support as its own pin mesh with its end points, the parts it joins and
        /// its cut, trimming and diameter (trimmed ones into pinstrimToSurface); supports to the
        /// top border dummy of the blank (drops) are merged into one drop mesh. Paths are stored
        /// relative to mainDirectory when it is given, else as written.
        /// </summary>
        protected void WriteSupports(Part part, string mainDirectory, string outputDirectory, List<Reconstruction> recos, List<Support> supports, List<Support> drops, string recoLogMessagePrefix)
        {
            // A null part writes and logs nothing. A null output folder becomes empty, so the file
            // names are then relative to the current directory.
            if (part == null)
            {
                return;
            }
            if (outputDirectory == null)
            {
                outputDirectory = "";
            }

            // written holds the write parameters and end points of each support already written.
            // pinCount counts only the pins actually written, so the file names run pin_0, pin_1
            // and so on without gaps.
            var written = new HashSet<SupportWriteSameParameterInfo>();
            int pinCount = 0;
            if (supports != null)
            {
                foreach (Support s in supports)
                {
                    if (_KillReceived)
                    {
                        throw new UserBreakException();
                    }
                    // Null and empty supports are skipped, and so are drops, whether they are in
                    // the drops list or flagged IsDrop; drops are merged and written below.
                    if (s == null || s.TriangleCount == 0 || (drops != null && drops.Contains(s)) || s.IsDrop)
                    {
                        continue;
                    }
                    // With a reconstruction list, a support is written only when at least one of
                    // its ends lies on a listed reconstruction; a null list writes the supports of
                    // every reconstruction.
                    if (recos != null && !recos.Contains(s.FromReconstruction) && !recos.Contains(s.ToReconstruction))
                    {
                        continue;
                    }
                    // DiameterMicrons is the diameter times 1000, rounded, so 0.65 gives 650. The
                    // percentage is rounded to a whole number with Math.Round, which rounds halves
                    // to even: 33.5 gives 34 and 32.5 gives 32.
                    var key = new SupportWriteSameParameterInfo()
                    {
                        trimToSurface = s.DisconnectAfterMillingType == DisconnectAfterMillingType.OnReconstructionSurface,
                        DisconectAfterMillingPercentage = (int)Math.Round(s.DisconnectAfterMillingPercentage),
                        DiameterMicrons = (int)Math.Round(s.Diameter * 1000.0),
                        Diameter = s.Diameter,
                        StartPoint = s.FromLocationGlobal,
                        EndPoint = s.ToLocationGlobal,
                    };
                    // the same support reached twice is written once
                    if (!written.Add(key))
                    {
                        continue;
                    }

                    // The mesh extension and format come from the instance, so when Run has
                    // switched to the crypto extension for a confidential job, the pin files are
                    // named with it too.
                    string fileName = outputDirectory + "pin_" + pinCount.ToString(CultureInfo.InvariantCulture) + this.MeshFileExtension;
                    pinCount++;
                    if (s.SaveToFile(this.MeshFileExtensionFormat, fileName) != RetVal.OK)
                    {
                        throw new RunCNCCalculationException("Error writing support:" + fileName);
                    }
                    // Without mainDirectory the path is stored as written; otherwise it goes
                    // through the helper that makes it relative to mainDirectory or returns it
                    // unchanged.
                    string stored = string.IsNullOrEmpty(mainDirectory) ? fileName : ConfigBase.MakePathRelativeToOrReturnOriginal(fileName, mainDirectory);
                    // The third argument is the string "true" for trimmed pins and null for all
                    // others. The end IDs are null for the blank and the top border dummy (see
                    // NestingIDOrNull).
                    var pin = new PinDef(stored, key.DisconectAfterMillingPercentage, key.trimToSurface ? "true" : null, key.Diameter)
                    {
                        StartPoint = key.StartPoint,
                        EndPoint = key.EndPoint,
                        PinFileName = stored,
                        StartNestingPartGUID = s.FromReconstruction != null ? s.FromReconstruction.NestingConstructionGUID : null,
                        EndNestingPartGUID = s.ToReconstruction != null ? s.ToReconstruction.NestingConstructionGUID : null,
                        StartNestingPartIDInBlank = NestingIDOrNull(s.FromReconstruction),
                        EndNestingPartIDInBlank = NestingIDOrNull(s.ToReconstruction),
                        StartPartType = s.FromReconstruction != null ? s.FromReconstruction.GetType().Name : null,
                        EndPartType = s.ToReconstruction != null ? s.ToReconstruction.GetType().Name : null,
                    };
                    if (key.trimToSurface)
                    {
                        part.pinstrimToSurface.Add(pin);
                    }
                    else
                    {
                        part.pins.Add(pin);
                    }
                }
            }

            // Drops are filtered to non-empty ones and merged into one mesh, so each call adds at
            // most one drop entry to the part. An empty merge result or a failed save ends the run
            // with an exception.
            List<Support> dropList = drops != null ? drops.Where(s => s != null && s.TriangleCount > 0).ToList() : new List<Support>();
            if (dropList.Count > 0)
            {
                string fileName = outputDirectory + "drops" + this.MeshFileExtension;
                using (ViewerObject merged = GreenBody.MergeNestingParts(dropList.Cast<ViewerObject>().ToList(), false))
                {
                    if (merged == null || merged.TriangleCount == 0 || merged.SaveToFile(this.MeshFileExtensionFormat, fileName) != RetVal.OK)
                    {
                        throw new RunCNCCalculationException("Error writing supports:" + fileName);
                    }
                }
                part.drops.Add(new DropDef(string.IsNullOrEmpty(mainDirectory) ? fileName : ConfigBase.MakePathRelativeToOrReturnOriginal(fileName, mainDirectory)));
            }

            // The logged counts are the pins actually written and the non-empty drops, not the
            // sizes of the input lists.
            SendLogMessage(recoLogMessagePrefix + " supports written: " + pinCount + " pins, " + dropList.Count + " drops");
        }

        private static int? NestingIDOrNull(Reconstruction rec)
        {
            // The blank and the top border dummy get no ID, and a negative ID from the helper also
            // becomes null.
            if (rec == null || rec is MaterialBlock || rec is MaterialBlockBorderDummyTop)
            {
                return null;
            }
            int nid = CNCInteropTools.NestingIDOfReconstruction(rec);
            return nid >= 0 ? nid : (int?)null;
        }

        #endregion

        #region run

        /// <summary>
        /// One start of the calculator: the part definition it reads, the folder it runs in (the
        /// paths in the definition are relative to it), the project name its output files are
        /// named by, and the reconstructions whose parts it holds.
        /// </summary>
        protected class CalculationUnit
        {
            public string WorkingDirectory;
            public string PartDefFileName;
            public string ProjectName;
            public PartDef PartDef;
            /// <summary>
            /// Positions in Run's recos list. They index the lists parts, constructions,
            /// waterCoolings and grindings, which Run fills once per reconstruction in the same
            /// order.
            /// </summary>
            public List<int> RecoIndices = new List<int>();
            /// <summary>
            /// Appended unchanged after the common calculator arguments, so any value must begin
            /// with a space.
            /// </summary>
            public string AdditionalArguments = "";
        }

        /// <summary>
        /// Groups the reconstructions, each written into its own folder, into calculations. Here
        /// every reconstruction is calculated on its own.
        /// </summary>
        protected virtual List<CalculationUnit> CombineCalculationUnits(string mainDirectory, List<CalculationUnit> writtenPerReconstruction)
        {
            // Returns the written list unchanged, one unit per reconstruction. An override may
            // merge units; the progress split and the usage statistic in Run follow the count
            // returned.
            return writtenPerReconstruction;
        }

        /// <summary>
        /// Calculates the NC data of a nesting file. Each reconstruction is written into its own
        /// folder "Reco_n" of the job folder; the calculations (see CombineCalculationUnits) run one
        /// after the other and their NC programs are joined in order into the output file. The
        /// statistics of all calculations are merged into the returned information, which is also
        /// saved as .cncInfo next to it.
        /// </summary>
        /// <param name="args">1st=nesting file, 2nd=output NC file, 3rd=original blank, 4th=strategy (script) file, 5th=machine name, optional 6th=calculator arguments.</param>
        /// <param name="RunCNCConstructions">Strategies per nesting ID; reconstructions without one, or marked to be ignored, are not calculated. Null calculates all.</param>
        public virtual Information Run(string[] args, List<RunCNCConstruction> RunCNCConstructions)
        {
            // The result and info file names are declared outside the try because the catch block
            // deletes those files.
            Information resInformation = null;
            string cncInfoFilename = null;
            string resultFilename = null;
            try
            {
                // Raised first, so IsRunning reads true even while the arguments are being
                // checked; the finally block lowers it on every path.
                _IsRunning++;
                if (_KillReceived)
                {
                    throw new UserBreakException();
                }

                // A provisional step count gives the progress a defined value until the real count
                // is known after loading.
                NumberOfMainStepsDone = 0;
                NumberOfMainStepsToDo = 1;

                // Fewer than five arguments are rejected before any file is touched.
                if (args == null || args.Length < 5)
                {
                    throw new RunCNCCalculationException("Invalid Program Arguments. 1st argument=nesting file, 2nd argument=output.cnc-file, 3rd argument=original blank, 4th argument=strategy file name, 5th argument=machine-name ");
                }

                // The calculator path must exist; otherwise the run ends before anything is
                // written.
                string interopPath = InteropPath;
                if (string.IsNullOrEmpty(interopPath) || !File.Exists(interopPath))
                {
                    throw new RunCNCCalculationException("Interop not found: " + interopPath);
                }

                string scriptPath = args[3];
                // An empty machine name becomes "DefaultMachine". args[5] replaces the static
                // default arguments even when it is an empty string, but not when it is null.
                string strMachineName = string.IsNullOrEmpty(args[4]) ? "DefaultMachine" : args[4];
                string interopArguments = (args.Length > 5 && args[5] != null) ? args[5] : _InteropArgs;

                string nestingFileName = args[0];
                // The nesting file must exist before any output is deleted or created.
                if (!File.Exists(nestingFileName))
                {
                    throw new RunCNCCalculationException("Could not find file: " + nestingFileName);
                }
                SendTextMessage("Using file:" + nestingFileName, (int)MessageType.MainStepMessage);

                // An old result and its .cncInfo are removed first, so a run that fails later
                // leaves no output of an earlier run behind. Example: "job.cnc" gives
                // "job.cncInfo" and the simulation target "job.cnc.simulation" plus the configured
                // extension.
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

                // All job files go below this folder. The collision mesh cache is cleared here, so
                // fixture and collider files from an earlier run are not referenced.
                string fnameEverythingOutputFolder = CreateOutputDirectory(nestingFileName);
                _CollisionOutputMeshFileNames.Clear();
                StartDebugLog(fnameEverythingOutputFolder, nestingFileName, args);

                SendTextMessage("Creating temporary Nesting ... ", (int)MessageType.MainStepMessage);
                try
                {
                    // Failures while creating the Nesting are wrapped, so callers see a
                    // calculation error with the cause attached.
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
                    // The import returns the reconstructions and, through mb, the blank they were
                    // nested in. Both must be present, and the blank gets the nesting file name as
                    // its file name.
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

                // The descriptor for the named machine becomes the current one of the Nesting. The
                // first descriptor seen by this instance is kept in MachineDescriptorOnWrite,
                // which RunCalculator uses to name the result file.
                MachineDescriptor machineDescriptor = CNCInteropTools.FindMachineDescriptorForRun(mb, strMachineName);
                Nesting.SetCurrentMachineDescriptor(machineDescriptor, null);
                SendLogMessageForNestingParameters(Nesting);
                if (MachineDescriptorOnWrite == null)
                {
                    MachineDescriptorOnWrite = Nesting.CurrentMachineDescriptor;
                }

                resInformation = new Information(Nesting.CurrentMachineDescriptor);

                // Maps each reconstruction to its strategy entry. The count is checked again
                // afterwards, and every later loop and step count uses recos as it stands after
                // this call.
                Dictionary<Reconstruction, RunCNCConstruction> recoToRunCNCConstruction = CNCInteropTools.SelectReconstructionsToCalculate(recos, RunCNCConstructions);
                if (recos.Count == 0)
                {
                    throw new RunCNCCalculationException("No reconstruction selected for calculation in " + nestingFileName);
                }
                SendTextMessage("Sucessfully loaded " + recos.Count + " Reconstructions from:" + nestingFileName, (int)MessageType.LogOnly);

                // 5 steps for loading, 6 per reconstruction for writing, 100 per calculation (at
                // most one per reconstruction), 5 for the output.
                const double stepsLoad = 5.0;
                const double stepsWrite = 6.0;
                const double stepsCalculationsAll = 100.0;
                const double stepsOutput = 5.0;
                // Example with three reconstructions: 5 + 3 * (6 + 100) + 5 = 328 steps. The done
                // count starts at 2 (half of 5, truncated), reaches 5 after loading and 23 after
                // writing.
                NumberOfMainStepsToDo = (int)(stepsLoad + recos.Count * (stepsWrite + stepsCalculationsAll) + stepsOutput);
                NumberOfMainStepsDone = (int)(stepsLoad * 0.5);
                CurrentPercentage = 0;

                // With customer ID 0, a confidential blank or reconstruction switches every mesh
                // written from here on, blank and pins included, to the crypto extension when one
                // is configured.
                if (Viewer.CustomerID == 0 && (mb.IsConfidential || recos.Any(r => r.IsConfidential)))
                {
                    if (!String.IsNullOrEmpty(ApplicationSettings.NestingCryptoExtension))
                    {
                        MeshFileExtension = ApplicationSettings.NestingCryptoExtension;
                    }
                }

                // the blank before any stamp out, else the current blank
                string mbBlankStlOrig = fnameEverythingOutputFolder + "\\blank" + MeshFileExtension;
                // The current blank is used when the original blank cannot be written; only a
                // failure of that fallback write ends the run.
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
                // Loading is complete: the first 5 steps are done.
                NumberOfMainStepsDone = (int)stepsLoad;

                MaterialBlockTypeDescriptor mbtAll = mb.MaterialDescriptorInstance;

                // One strategy that counts as immediate production for this machine is enough to
                // enter the job into the production queue now and to write the completed file at
                // the end.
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

                // write every reconstruction into its own folder
                var parts = new List<Part>();
                var recoFolders = new List<string>();
                var constructions = new List<Construction>();
                var waterCoolings = new List<bool?>();
                var grindings = new List<bool?>();
                var written = new List<CalculationUnit>();
                // Each pass appends exactly once to parts, recoFolders, constructions,
                // waterCoolings, grindings and written, so position i in every list belongs to
                // recos[i].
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
                    // Shown only with more than one reconstruction, for example "(2/3)" for the
                    // second of three.
                    CurrentRecoDisplayString = (recos.Count <= 1 ? "" : "(" + (i + 1) + "/" + recos.Count + ")");
                    string recoLogMessagePrefix = "Writing " + recoName + "...";
                    SendTextMessage(recoLogMessagePrefix, (int)MessageType.MainStepMessage);
                    this.CurrentPercentage = -1;

                    waterCoolings.Add(CNCInteropTools.DecideWaterCooling(mbtAll, strategy, Nesting));
                    // A grinding material forces grinding; otherwise the strategy decides, and
                    // without a strategy the value stays null.
                    grindings.Add(mbtAll != null && mbtAll.IsGrindingMaterial ? true : (strategy != null ? strategy.IsGrindingStrategy : null));

                    string recoFolder = Path.Combine(fnameEverythingOutputFolder, recoName);
                    List<Vec3> containmentCurve;
                    PartDef partdef;
                    string generatedRecoFilename;
                    var generatedVariables = new List<Variable>();
                    // Writes the meshes and curves into the Reco_<n> folder and returns the path
                    // of the part definition file; the definition object is completed below and
                    // then written to that path.
                    string partdefFile = WriteReconstruction(strMachineName, mb, mbBlankStlOrig, recoName, actualReco, i + 1, machineDescriptor, mbtAll, recoFolder, out containmentCurve, recoLogMessagePrefix, generatedVariables, out partdef, out generatedRecoFilename);
                    if (partdef == null || partdef.Parts.Count == 0)
                    {
                        throw new RunCNCCalculationException("Reco export failed for " + recoName);
                    }
                    // Only the last part of the definition gets the variables and the script, and
                    // that part is the one stored for this reconstruction in the lists below.
                    Part part = partdef.Parts[partdef.Parts.Count - 1];
                    partdef.ProjectName = recoName;
                    part.ProjectName = recoName;

                    if (strategy != null)
                    {
                        foreach (CNCStrategyParameterSelection selection in strategy.StrategyParameterSelections)
                        {
                            // Selections without a chosen value, or whose collet type does not fit
                            // the machine, add nothing. A selection that is still marked as
                            // required at this point stops the run.
                            if (selection.LastSelection == null || (machineDescriptor != null && !selection.IsCNCStrategyParameterColletTypeValidForMachine(machineDescriptor, selection.LastSelection)))
                            {
                                continue;
                            }
                            if (selection.LastSelection is CNCStrategyParameterSelectionRequired)
                            {
                                throw new Exception("NestingInterop3: CNCStrategyParameterSelectionRequired arrived in CAM kernel ( " + selection.Name + ") ");
                            }
                            // Each parsed name/value pair becomes a variable of the part. Pairs
                            // from several selections are added in selection order, and earlier
                            // variables of the same name are not removed.
                            foreach (var v in CNCInteropTools.ParseVariables(selection.LastSelection.CNCParameter))
                            {
                                part.variables.Add(new Variable() { name = v.Key, value = v.Value });
                            }
                        }
                    }

                    // The script is resolved per reconstruction from the run's script path and its
                    // strategy, and is stored in the part before the definition file is written.
                    string script = CNCInteropTools.ResolveScriptForRun(scriptPath, strategy, Nesting);
                    part.script_xml = script;
                    partdef.WriteToFile(partdefFile);

                    int nid = CNCInteropTools.NestingIDOfReconstruction(actualReco);
                    // i is the position in recos and nid the nesting ID. A null construction skips
                    // copying the implant information and the containment curve.
                    Construction construction = resInformation.AddConstruction(actualReco, runCNCCon, machineDescriptor, script, nid, i, true);
                    if (construction != null)
                    {
                        if (part.ImplantInfos != null && part.ImplantInfos.Count > 0)
                        {
                            if (construction.ImplantInfos == null)
                            {
                                construction.ImplantInfos = new List<DentalNesting.CNCFileInformation.ImplantInfo>();
                            }
                            // The entries are shared objects: NID and reco name are set on the
                            // part's entries, and those same entries are added to the
                            // construction, so deviations attached to the part later also reach
                            // the construction.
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

                    parts.Add(part);
                    recoFolders.Add(recoFolder);
                    constructions.Add(construction);
                    // Each unit starts with one reconstruction and its own folder;
                    // CombineCalculationUnits may regroup them.
                    var unit = new CalculationUnit() { WorkingDirectory = recoFolder, PartDefFileName = partdefFile, ProjectName = recoName, PartDef = partdef };
                    unit.RecoIndices.Add(i);
                    written.Add(unit);
                    NumberOfMainStepsDone = (int)(startStep + stepsWrite);
                }

                List<CalculationUnit> units = CombineCalculationUnits(fnameEverythingOutputFolder, written);

                // run the calculations
                var ncFiles = new List<string>();
                var simulationFiles = new List<string>();
                bool anyWaterCooling = false;
                // The total budget of recos.Count * 100 steps is split evenly over the units: 3
                // reconstructions in 1 unit give that unit 300 steps, and in 3 units each gets
                // 100.
                double stepsPerCalculation = recos.Count * stepsCalculationsAll / Math.Max(1, units.Count);
                foreach (CalculationUnit unit in units)
                {
                    if (_KillReceived)
                    {
                        throw new UserBreakException();
                    }
                    double startStep = NumberOfMainStepsDone;
                    // Shows the unit's position, for example "(1/2)", only when there is more than
                    // one unit.
                    CurrentRecoDisplayString = units.Count <= 1 ? "" : "(" + (units.IndexOf(unit) + 1) + "/" + units.Count + ")";

                    bool? waterCooling = null;
                    bool? isGrinding = null;
                    // Water cooling must agree among the reconstructions of a unit that state it:
                    // true and null give true, while true and false stop the run. Grinding becomes
                    // true as soon as one reconstruction states true, else false if any states
                    // false, else it stays null.
                    foreach (int i in unit.RecoIndices)
                    {
                        if (waterCoolings[i].HasValue)
                        {
                            if (waterCooling.HasValue && waterCooling.Value != waterCoolings[i].Value)
                            {
                                throw new RunCNCCalculationException("One selected strategy needs water cooling but the other does NOT need watercooling");
                            }
                            waterCooling = waterCoolings[i];
                        }
                        if (grindings[i].HasValue && !isGrinding.GetValueOrDefault(false))
                        {
                            isGrinding = grindings[i];
                        }
                    }
                    // The information reports water cooling when any unit used it.
                    anyWaterCooling |= waterCooling.GetValueOrDefault(false);

                    // The command line is the base arguments with the blank holder, material,
                    // machine and grinding variables, followed by the unit's own additional
                    // arguments unchanged.
                    string stlcalcparams = CNCInteropTools.BuildCalculatorArguments(interopArguments, CreateBlankSTLCalcParams(resInformation.BlankHolder, mbtAll, machineDescriptor, isGrinding), ApplicationSettings.NestingInterop3DebugFlags != 0, Nesting, waterCooling, false) + unit.AdditionalArguments;
                    SendTextMessage("Executing Calculation ...", (int)MessageType.MainStepMessage);
                    // NC files are collected in unit order, which is also the order in which they
                    // are joined into the output file.
                    ncFiles.Add(RunCalculator(interopPath, unit.WorkingDirectory, unit.PartDefFileName, unit.ProjectName, stlcalcparams, startStep, stepsPerCalculation));

                    // Only the first reconstruction of a unit may fall back to the unit-wide
                    // collision status and statistics files, so the overall files of a combined
                    // calculation are merged once and not once per part.
                    bool firstOfUnit = true;
                    foreach (int i in unit.RecoIndices)
                    {
                        Part part = parts[i];
                        if (CreateSimulationFile && part.SimulateToSTL != null && !string.IsNullOrEmpty(part.SimulateToSTL.stl_file))
                        {
                            // A simulation mesh given by a relative name is taken from the unit's
                            // working folder.
                            simulationFiles.Add(Path.IsPathRooted(part.SimulateToSTL.stl_file) ? part.SimulateToSTL.stl_file : Path.Combine(unit.WorkingDirectory, part.SimulateToSTL.stl_file));
                        }

                        // Example: part "P1" in unit "Reco_1" reads "P1_coll_status.txt"; if that
                        // file is missing and P1 is the first part of the unit,
                        // "Reco_1_coll_status.txt.nc" is read instead.
                        string fnameCollisionStatus = Path.Combine(unit.WorkingDirectory, part.name + "_coll_status.txt");
                        if (!File.Exists(fnameCollisionStatus) && firstOfUnit)
                        {
                            fnameCollisionStatus = Path.Combine(unit.WorkingDirectory, unit.ProjectName + "_coll_status.txt.nc");
                        }
                        // A collision status that cannot be read is reported but does not fail the
                        // run. Problems found are collected into one list across all units.
                        try
                        {
                            var problems = CNCInteropTools.ReadCollisionStatus(fnameCollisionStatus, i, constructions[i]);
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

                        // Statistics follow the same rule: the part's own file, else
                        // overall_stats.xml for the first part. A missing file is skipped, and a
                        // file that cannot be read is reported without stopping.
                        string fnameStats = Path.Combine(unit.WorkingDirectory, part.name + "_stats.xml");
                        if (!File.Exists(fnameStats) && firstOfUnit)
                        {
                            fnameStats = Path.Combine(unit.WorkingDirectory, "overall_stats.xml");
                        }
                        if (File.Exists(fnameStats))
                        {
                            try
                            {
                                Information xInfo = CNCInteropTools.ReadStatistics(fnameStats);
                                // Deviations in the statistics are attached to the part's implant
                                // entries, which the construction shares, so they reach the saved
                                // information.
                                CNCInteropTools.MergeStatistics(resInformation, xInfo, mbtAll, d => AttachDeviationToImplant(part, d));
                            }
                            catch (Exception ex)
                            {
                                HandleException(new Exception("Could not read stats file: " + fnameStats, ex), false);
                            }
                        }
                        firstOfUnit = false;
                    }
                    // The step count jumps to the unit's full share whatever percentage was read
                    // last, for example 23 + 100 = 123 after the first of three units.
                    NumberOfMainStepsDone = (int)(startStep + stepsPerCalculation);
                }

                resInformation.WaterCooling = anyWaterCooling;
                resInformation.Process.method = anyWaterCooling ? "1" : "0";

                SendTextMessage("Calculation internally finished successfully, copying nc-data to output file!", (int)MessageType.MainStepMessage);
                // The result file is written only after every calculation has succeeded; a failure
                // before this point leaves no result file.
                CNCInteropTools.JoinFiles(ncFiles, resultFilename);

                // The collected log goes into the information only when the setting asks for it.
                if (ApplicationSettings.NestingInterop2CNCInfoContainsLog)
                {
                    resInformation.LogMessages = this._SendLogMessageAllLines.ToString();
                }
                try
                {
                    // A failure to save .cncInfo is reported but does not end the run; the NC
                    // output is kept.
                    resInformation.SaveToFile(cncInfoFilename, resultFilename, machineDescriptor);
                }
                catch (Exception ex)
                {
                    HandleException(new Exception("Could not write stats file: " + cncInfoFilename, ex), false);
                }

                // Every simulation mesh is merged into the same target file, so with several units
                // the target ends up holding all of them.
                if (CreateSimulationFile)
                {
                    foreach (string simulationFile in simulationFiles)
                    {
                        ProcessNewSimulationFile(mb, simulationFile, null, simulationMeshDefaultFilename);
                    }
                }

                // The completed file is written after the output and the information exist,
                // matching the queue entry written before the calculations.
                if (isImmediateProduction && ApplicationSettings.NestingWriteProductionStatusFileToOriginalSaveFileName)
                {
                    RunCNCProcess.WriteInProductionQueueFilesIfRequired(machineDescriptorToUse: machineDescriptor,
                        createOrAddIntoRunningOrPendingQueue: false,
                        createCompletedOrFailedFile: true,
                        fnameCurrentCNCResultFileName: resultFilename,
                        fnameCNCInfo: cncInfoFilename,
                        information: resInformation);
                }

                // The usage label uses the unit count to tell whether reconstructions were
                // combined.
                ExoAppInfo.StatisticsLogUsage(units.Count == recos.Count ? "Nesting.Interop3.WithoutMultiPart" : "Nesting.Interop3.WithMultiPart");
                NestingInteropInterface.EmitStatisticsForReconstructions(recos, "Interop3", strMachineName);

                SendTextMessage("Interop3 Finished", (int)MessageType.MainStepMessage);
                // After a kill the progress is not shown as complete.
                if (!_KillReceived)
                {
                    NumberOfMainStepsDone = NumberOfMainStepsToDo;
                }
            }
            catch (Exception ex)
            {
                // Any failure, a user break included, is logged with its full text and rethrown to
                // the caller unchanged.
                this.SendLogMessage("Exception occured:" + Environment.NewLine + ex?.ToString());
                // A failed or broken run leaves no output that could look complete.
                CNCInteropTools.DeleteExistingFileQuietly(resultFilename);
                CNCInteropTools.DeleteExistingFileQuietly(cncInfoFilename);
                throw;
            }
            finally
            {
                // Runs on success and on failure: it stops the calculators still running, removes
                // the job folders unless debug flags keep them, and lowers the running count.
                KillAllChildProcesses();
                DeleteTemporaryFiles();
                _IsRunning--;
            }

            // The log is taken again after the cleanup, so the stored log holds every line logged
            // up to the return.
            if (ApplicationSettings.NestingInterop2CNCInfoContainsLog)
            {
                resInformation.LogMessages = this._SendLogMessageAllLines.ToString();
            }
            return resInformation;
        }

        /// <summary>
        /// Starts the debug log of a run in the job folder, logging start time, version and
        /// files; with debug flags the arguments are also written to debug_cmdline.txt.
        /// </summary>
        private void StartDebugLog(string fnameEverythingOutputFolder, string nestingFileName, string[] args)
        {
            string version = CNCInteropTools.EntryAssemblyBuildVersion();

            // The log is cleared and restarted only when logging is active; otherwise no log file
            // name is set.
            if (SendLogMessageShouldDoSomething)
            {
                _SendLogMessageAllLines.Clear();
                // The log file sits in the job folder and an old one is removed first, so each
                // run's log starts empty.
                DebugOutputLogFileNameForWelnodor = fnameEverythingOutputFolder + "\\debug_NestingToInterop3.log";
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

            // Debug flags also save the arguments in the job folder, whether or not logging is
            // active.
            if (ApplicationSettings.NestingInterop3DebugFlags != 0)
            {
                CNCInteropTools.WriteDebugCommandLine(fnameEverythingOutputFolder, args, StartTime, version, nestingFileName);
            }
        }

        /// <summary>
        /// Blank holder, material and machine variables for the calculator command line, each
        /// option starting with a space; null without blank holder.
        /// </summary>
        private static string CreateBlankSTLCalcParams(BlankHolder bh, MaterialBlockTypeDescriptor mbdesc, MachineDescriptor mdesc, bool? IsGrindingStrategy)
        {
            // A null holder gives null rather than an empty string, and that value is passed on to
            // BuildCalculatorArguments.
            if (bh == null)
            {
                return null;
            }
            // Each option starts with a space. Text values are quoted twice, a single-quoted
            // string inside double quotes, while numbers stand bare: holder ID 3 and slot "A1"
            // give " -variable:BlankHolderID=3 -variable:BlankSlotID=\"'A1'\"". An ID of 0 and
            // blank strings are left out.
            string result = "";
            if (bh.BlankHolderID != default(int))
            {
                result += " -variable:BlankHolderID=" + bh.BlankHolderID;
            }
            if (!String.IsNullOrWhiteSpace(bh.BlankHolderRotation))
            {
                result += " -variable:BlankHolderRotation=" + bh.BlankHolderRotation;
            }
            if (!String.IsNullOrWhiteSpace(bh.BlankSlotID))
            {
                result += " -variable:BlankSlotID=\"'" + bh.BlankSlotID + "'\"";
            }
            if (!String.IsNullOrWhiteSpace(bh.BlankHolderConfiguration))
            {
                result += " -variable:BlankHolderConfiguration=\"'" + bh.BlankHolderConfiguration + "'\"";
            }
            if (mbdesc != null)
            {
                if (!String.IsNullOrWhiteSpace(mbdesc.MaterialType))
                {
                    result += " -variable:MaterialType=\"'" + mbdesc.MaterialType + "'\"";
                }
                if (!String.IsNullOrWhiteSpace(mbdesc.MaterialTypeID))
                {
                    // MaterialTypeID and MachineTypeId are wrapped in double quotes only, without
                    // the inner single quotes.
                    result += " -variable:MaterialTypeID=\"" + mbdesc.MaterialTypeID + "\"";
                }
            }
            if (mdesc != null)
            {
                if (mdesc.MachineTypeId.HasValue)
                {
                    result += " -variable:MachineTypeId=\"" + mdesc.MachineTypeId + "\"";
                }
                // The machine name is added whenever a machine descriptor is given, even when that
                // name is empty.
                result += " -variable:MachineName=\"'" + mdesc.MachineNameInterop + "'\"";
            }
            if (IsGrindingStrategy.HasValue)
            {
                // Grinding is written as 1 or 0, and only when it was decided; null leaves it out.
                result += " -variable:IsGrindingStrategy=" + (IsGrindingStrategy.Value ? "1" : "0");
            }
            return result;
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
            // Registered first, so a kill during the rest of this method can reach this folder
            // with a stop file.
            KillAllChildProcesses_AddWatchFolder(workingDirectory);

            // The result is named by the project name plus the NC extension of the machine. Old
            // result, error, progress and stop files are removed, so none of them can be read as
            // output of this run.
            string resultPath = Path.Combine(workingDirectory, projectName + CNCResultFileNameExtension(MachineDescriptorOnWrite));
            string errorPath = Path.Combine(workingDirectory, "stlpathcalc.err");
            string progressPath = Path.Combine(workingDirectory, projectName + "_progress.txt");
            CNCInteropTools.DeleteExistingFile(resultPath);
            CNCInteropTools.DeleteExistingFile(errorPath);
            CNCInteropTools.DeleteExistingFile(progressPath);
            CNCInteropTools.DeleteExistingFile(Path.Combine(workingDirectory, CNCInteropTools.StopFileName));

            using (Process p = CNCInteropTools.NewCalculatorProcess(interopPath, workingDirectory, partDefFileName, stlcalcparams))
            {
                // Both handlers only log (see p_OutputDataReceived).
                p.OutputDataReceived += new DataReceivedEventHandler(p_OutputDataReceived);
                p.ErrorDataReceived += new DataReceivedEventHandler(p_ErrorDataReceived);

                SendTextMessage("p.StartInfo.FileName=" + p.StartInfo.FileName, (int)MessageType.LogOnly);
                SendTextMessage("p.StartInfo.Arguments=" + p.StartInfo.Arguments, (int)MessageType.LogOnly);
                // With debug flags, the exact command line is also saved in the working folder.
                if (ApplicationSettings.NestingInterop3DebugFlags != 0)
                {
                    CNCInteropTools.WriteCalculatorCommandLine(workingDirectory, p, StartTime);
                }

                // Checked before the process is registered and started, so a kill that arrived
                // during preparation starts no calculator.
                if (_KillReceived)
                {
                    throw new UserBreakException();
                }

                // registered before the start, so a kill reaches it at any time
                lock (childProcesses)
                {
                    childProcesses.Add(p);
                }
                try
                {
                    CNCInteropTools.StartCalculatorProcess(p);
                    SendTextMessage("Calculation running ...", (int)MessageType.MainStepMessage);

                    // Polls every 100 ms. Progress is updated only when the percentage read
                    // differs from the last one; for example 40 with startStep 23 and 100 steps
                    // sets 63 steps done.
                    while (!p.WaitForExit(100))
                    {
                        int percentage;
                        if (CNCInteropTools.TryReadProgressPercentage(progressPath, out percentage) && percentage != CurrentPercentage)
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
                    // The process is removed from childProcesses however the wait ends, so a later
                    // kill does not reach a process that the using block has disposed.
                    CNCInteropTools.StopReadingOutput(p);
                    lock (childProcesses)
                    {
                        childProcesses.Remove(p);
                    }
                }
            }

            // A kill that arrived during the calculation takes precedence over any result the
            // process may have left.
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
            // Nothing is attached without an index text, or when the part has no implant entries.
            if (part == null || d == null || d.implant_direction_index == null || string.IsNullOrWhiteSpace(d.implant_direction_index.index) || !part.ImplantInfosSpecified)
            {
                return;
            }
            // A deviation that names another part is ignored; one without a part name applies to
            // this part.
            if (!string.IsNullOrEmpty(d.part) && d.part != part.name)
            {
                return;
            }
            foreach (var ii in part.ImplantInfos)
            {
                // Indices are compared as text: a missing index becomes -1, and " 2 " from the
                // file matches index 2 after trimming. Every entry with that index gets the
                // deviation.
                int index = ii.InsertionAxisIndex.HasValue ? ii.InsertionAxisIndex.Value : -1;
                if (index.ToString(CultureInfo.InvariantCulture) == d.implant_direction_index.index.Trim())
                {
                    ii.Deviation = d;
                }
            }
        }

        #endregion

        #region writers shared with the MDW format

        /// <summary>
        /// Handles only parts whose recoType is Saebelzahn and returns false for all others without
        /// writing anything. For a tooth crown or premill part it writes the single abrasive
        /// protection collider as cover mesh, then appends the stored margin shell of the part as a
        /// closed SCT block. Returns true for handled parts even when no block was written.
        /// </summary>
        public bool WritePreManufacturedDenture(string mainDirectory, string outputDirectory, Part part, Reconstruction rec, int iRec, StringBuilder mwdBuilder, int iRecoPart, Reconstruction.Part recoPart)
        {
            if (!(recoPart.recoType == ConstructionType.Saebelzahn))
            {
                return false;
            }

            if (recoPart.surfaceType == SurfaceType.ProstheticToothCrown || recoPart.surfaceType == SurfaceType.Premill)
            {
                IReadOnlyList<AbrasiveProtectionCollider> colliders = rec.AbrasiveProtectionCollider;
                if ((colliders != null) && (colliders.Count > 0))
                {
                    // More than one collider throws to the caller, while any failure in writing
                    // the single collider is only reported below.
                    if (colliders.Count > 1)
                    {
                        throw new RunCNCCalculationException("more than one AbrasiveProtectionCollider is not possible");
                    }
                    AbrasiveProtectionCollider apc = colliders[0];
                    // Default name. It is replaced by "cover_prefab_teeth-" plus the source file
                    // name when the collider has a source name other than "uninitialized_string";
                    // for example a source "tooth.dxf" gives "cover_prefab_teeth-tooth.stl".
                    string fn = outputDirectory + "\\cover_prefab_teeth.stl";
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(apc.FileName) && apc.FileName != "uninitialized_string")
                        {
                            try
                            {
                                string inputFileNameWithoutAnyExtension = Path.GetFileNameWithoutExtension(apc.FileName);
                                inputFileNameWithoutAnyExtension = "cover_prefab_teeth-" + inputFileNameWithoutAnyExtension;
                                fn = outputDirectory + "\\" + inputFileNameWithoutAnyExtension + ".stl";
                            }
                            catch
                            {
                            }
                        }
                        // A leading backslash is removed. With an empty outputDirectory the name
                        // would otherwise start with "\\" and point at the root of the current
                        // drive.
                        fn = fn.TrimStart('\\');
                        bool isConf = apc.IsConfidential;
                        // Confidential colliders take the crypto extension when one is configured;
                        // otherwise the conversion setting forces .stl. An existing file is
                        // deleted before writing.
                        if (isConf &&
                            !string.IsNullOrEmpty(Config.ApplicationSettings.NestingCryptoExtension))
                        {
                            fn = Path.ChangeExtension(fn, Config.ApplicationSettings.NestingCryptoExtension);
                        }
                        else if (Config.ApplicationSettings.NestingInterop2ExportHolderAndFixtureThenConvertToSTL && !isConf)
                        {
                            fn = Path.ChangeExtension(fn, ".stl");
                        }
                        if (File.Exists(fn))
                        {
                            File.Delete(fn);
                        }

                        RetVal rv = apc.SaveToFile(MeshFileFormat.DXF, fn);

                        if (RetVal.OK == rv)
                        {
                            // Stored relative to mainDirectory, so the part definition refers to
                            // it from the calculator's folder.
                            fn = ConfigBase.MakePathRelativeToOrReturnOriginal(fn, mainDirectory);
                            part.cover_prefab_teeth = fn;
                        }
                        else
                        {
                            throw new RunCNCCalculationException("Error writing mesh file:" + fn + " rv=" + rv.ToString());
                        }
                    }
                    catch (Exception e)
                    {
                        // Reported through ErrorReporting without stopping the write of the part;
                        // this call then does not set cover_prefab_teeth.
                        ErrorReporting.HandleException(new RunCNCCalculationException("AbrasiveProtectionCollider write problem: " + fn, e));
                    }
                }
            }

            // The shell margin is read with the part index iRecoPart in its key. Its points are
            // written in order, and the first point is repeated to close the loop.
            var data = rec.GetMeshData_PointArray("SubObject_MarginProstheticTeethShell_" + iRecoPart, true);
            if (data != null)
            {
                // Block number: the reconstruction index, except for a part that is not a crown
                // and whose index equals iRec, which takes the index of the first crown or premill
                // part of the reconstruction, if there is one. Example: part 0 is neither crown
                // nor premill and part 2 is a crown, so the block is SCT2.
                int indexForStr = iRec;
                if (recoPart.surfaceType != SurfaceType.ProstheticToothCrown)
                {
                    if (iRec == iRecoPart)
                    {
                        for (int ir = 0; ir < rec.PartsInGlobalCS.Count; ir++)
                        {
                            if (rec.PartsInGlobalCS[ir].surfaceType == SurfaceType.ProstheticToothCrown ||
                                rec.PartsInGlobalCS[ir].surfaceType == SurfaceType.Premill)
                            {
                                indexForStr = ir;
                                break;
                            }
                        }
                    }
                }

                mwdBuilder.AppendLine("START_SCT" + indexForStr);
                for (int dataindex = 0; dataindex < data.Count; dataindex++)
                {
                    mwdBuilder.AppendLine(MDWPointString(data[dataindex]));
                }
                mwdBuilder.AppendLine(MDWPointString(data[0]));
                mwdBuilder.AppendLine("END_SCT" + indexForStr);
            }
            return true;
        }

        /// <summary>
        /// Hands voCut to the blank-trimming helper in two cases: open holder clamp areas, when the
        /// setting, the reconstruction and its nesting all allow them, or else reconstructions with
        /// a Saebelzahn part when that setting is on. Missing or empty meshes leave voCut
        /// untouched, and a failed cut becomes a calculation exception.
        /// </summary>
        public void TrimColCheckToBlankIfRequired(ViewerObject voCut, MaterialBlock mb, Reconstruction rec, Vec3 axisZ)
        {
            if (voCut != null && mb != null && rec != null && mb.TriangleCount > 0 && voCut.TriangleCount > 0)
            {
                // For Material Block > material Block Type descriptor with HolderClampOpenAreaDefinition

                if (Config.ApplicationSettings.NestingInterop2OpenHolderClampCaseCutColCheck && rec.HolderClampOpenAreaDefinitionUsedInReconstruction && rec.Nesting.NestingClampHolderOpenAreaDefinitionAllowed)
                {
                    try
                    {
                        GreenBody.TrimDistanceMarkerOpenCurveMeshIntoMaterialBlock(voCut, mb, axisZ, 1);
                    }
                    catch (Exception e)
                    {
                        throw new RunCNCCalculationException("TrimColCheckToBlankIfRequired failed with cutting operation", e);
                    }
                }
                else if (rec.PartsInGlobalCS.Any(p => (p.recoType == ConstructionType.Saebelzahn) && Config.ApplicationSettings.NestingInterop2PreManufacturedDentureTrimColcheckToBlank))
                {

                    try
                    {
                        GreenBody.TrimDistanceMarkerOpenCurveMeshIntoMaterialBlock(voCut, mb, axisZ, 0);
                    }
                    catch (Exception e)
                    {
                        throw new RunCNCCalculationException("TrimColCheckToBlankIfRequired failed", e);
                    }
                }
                return;
            }
        }

        /// <summary>
        /// Collects script variables from the mesh data of every ProstheticTooth part. Each flag is
        /// read by the key with the part's SubObjectID, else by the key without that suffix, else
        /// as -1; a value above 0 sets the flag, and flags stay set across parts. The variables are
        /// returned and, when a list is given, added to it unless a variable of the same name is
        /// already there.
        /// </summary>
        public List<Variable> FetchDentureToothScriptVariables(Reconstruction rec, List<Variable> out_append_to_these_variables = null)
        {
            bool requireMachining = false;
            bool wasScaled_requireMachining = false;
            bool hasAnatomicalAreaChanges_requireMachining = false;
            bool basalAdaptations = false;
            bool? requireMachining_from_library = null;
            string boxHolderIdentifier = null;
            string boxStrategyHint = null;
            string toothIDs = null;
            List<string> toothNumbers = new List<string>();

            foreach (var part in rec.PartsInGlobalCS)
            {
                if (part.surfaceType != SurfaceType.ProstheticTooth)
                {
                    continue;
                }
                int? iReq;

                // GetValueOrDefault uses the unsuffixed value only when the suffixed one is
                // missing: a suffixed 0 with an unsuffixed 1 gives 0, so the flag is not set.
                iReq = rec.GetMeshData_Int("SubObject_ProstheticToothHasBasalAdaptions_" + part.SubObjectID);
                if (iReq.GetValueOrDefault(rec.GetMeshData_Int("SubObject_ProstheticToothHasBasalAdaptions")??-1) > 0)
                {
                    basalAdaptations = true;
                }

                iReq = rec.GetMeshData_Int("SubObject_ProstheticToothRequireMachining_" + part.SubObjectID);
                // A tooth changed in freeform also needs machining, but that key is read only when
                // the machining flag itself is not set for this part.
                if (iReq.GetValueOrDefault(rec.GetMeshData_Int("SubObject_ProstheticToothRequireMachining")??-1) > 0)
                {
                    requireMachining = true;
                }
                else
                {
                    iReq = rec.GetMeshData_Int("SubObject_ProstheticToothWasChangedInFreeformAtLeastOnce_" + part.SubObjectID);
                    if (iReq.GetValueOrDefault(rec.GetMeshData_Int("SubObject_ProstheticToothWasChangedInFreeformAtLeastOnce")??-1) > 0)
                    {
                        requireMachining = true;
                    }
                }

                // Scaling and anatomical changes each set their own flag and also the general
                // machining flag.
                iReq = rec.GetMeshData_Int("SubObject_ProstheticToothWasScaled_" + part.SubObjectID);
                if (iReq.GetValueOrDefault(rec.GetMeshData_Int("SubObject_ProstheticToothWasScaled")??-1) > 0)
                {
                    requireMachining = true;
                    wasScaled_requireMachining = true;
                }

                iReq = rec.GetMeshData_Int("SubObject_ProstheticToothHasAnatomicalAreaChanges_" + part.SubObjectID);
                if (iReq.GetValueOrDefault(rec.GetMeshData_Int("SubObject_ProstheticToothHasAnatomicalAreaChanges")??-1) > 0)
                {
                    requireMachining = true;
                    hasAnatomicalAreaChanges_requireMachining = true;
                }

                iReq = rec.GetMeshData_Int("SubObject_ProstheticToothSetLibraryRequiredMachining_" + part.SubObjectID);
                // The library value counts only when it is 0 or above. The first such value sets
                // it, a later positive one can still raise false to true, and true is never reset:
                // parts giving 0, then 1, then 0 end with true.
                int? tmp_rlm=iReq.GetValueOrDefault(rec.GetMeshData_Int("SubObject_ProstheticToothSetLibraryRequiredMachining")??-1);
                if (tmp_rlm>=0 && !requireMachining_from_library.GetValueOrDefault(false))
                {
                    requireMachining_from_library = tmp_rlm>0;
                }

                // The holder identifier and the strategy hint come from the first part that has
                // them, and the hint is read only once an identifier exists.
                if (string.IsNullOrEmpty(boxHolderIdentifier))
                {
                    boxHolderIdentifier = rec.GetMeshData_String("SubObject_ProstheticToothBlankHolderIdentifier_" + part.SubObjectID);
                    if (string.IsNullOrEmpty(boxHolderIdentifier))
                    {
                        boxHolderIdentifier = rec.GetMeshData_String("SubObject_ProstheticToothBlankHolderIdentifier");
                    }
                }

                if (!string.IsNullOrWhiteSpace(boxHolderIdentifier) && string.IsNullOrWhiteSpace(boxStrategyHint))
                {
                    boxStrategyHint = rec.GetMeshData_String("SubObject_ProstheticToothBlankHolderMillingStrategyHint_" + part.SubObjectID);
                    if (string.IsNullOrEmpty(boxStrategyHint))
                    {
                        boxStrategyHint = rec.GetMeshData_String("SubObject_ProstheticToothBlankHolderMillingStrategyHint");
                    }
                }

                // Each tooth number is collected once, from the per-part key first.
                string toothNumber = rec.GetMeshData_String("SubObject_ToothNumber_" + part.SubObjectID);
                if (string.IsNullOrEmpty(toothNumber))
                {
                    toothNumber = rec.GetMeshData_String("SubObject_ToothNumber");
                }
                if (!string.IsNullOrEmpty(toothNumber))
                {
                    if (!toothNumbers.Contains(toothNumber))
                    {
                        toothNumbers.Add(toothNumber);
                    }
                }
            }

            List<Variable> result = new List<Variable>();

            if (toothNumbers.Count > 0)
            {
                // Sorted as text and joined with "-", then prefixed by the holder identifier:
                // "21", "11" and identifier "B" give "B11-21", which is written as ToothID in
                // single quotes.
                if (toothNumbers.Count > 1)
                    toothNumbers.Sort();
                toothIDs = toothNumbers[0];
                for (int it = 1; it < toothNumbers.Count; it++)
                {
                    toothIDs += "-" + toothNumbers[it];
                }

                if (!string.IsNullOrEmpty(boxHolderIdentifier))
                {
                    toothIDs = boxHolderIdentifier + toothIDs;
                }
            }

            if (basalAdaptations)
                result.Add(new Variable("DentureTeethAdaptationBasal", 1));
            if (requireMachining)
                result.Add(new Variable("DentureTeethAdaptationEverywhere", 1));
            if (hasAnatomicalAreaChanges_requireMachining)
                result.Add(new Variable("DentureTeethAnatomicalAreaChanges", 1));
            if (wasScaled_requireMachining)
                result.Add(new Variable("DentureTeethWasScaled", 1));
            // The library variable is written as 1 or 0 whenever any part gave a value, while the
            // other flags appear only when set.
            if (requireMachining_from_library.HasValue)
                result.Add(new Variable("DentureTeethLibraryRequiredMachining", requireMachining_from_library.Value ? 1 : 0));

            if (!string.IsNullOrEmpty(toothIDs))
                result.Add(new Variable("ToothID", "'" + toothIDs + "'"));

            if (!string.IsNullOrWhiteSpace(boxStrategyHint))
                result.Add(new Variable("DentureTeethBlankHolderMillingStrategyHint", "'" + boxStrategyHint + "'"));

            // Names are compared exactly; an existing variable keeps its value, and the new
            // variable of that name is dropped.
            if (result.Count > 0 && out_append_to_these_variables != null)
            {
                foreach (var v in result)
                {
                    if (!out_append_to_these_variables.Any(v2 => string.Equals(v2.name, v.name)))
                    {
                        out_append_to_these_variables.Add(v);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Writes the fixture mesh and the collider mesh of the blank for a part and sets
        /// FixtureGeometry and ColliderGeometry to their paths, relative to mainDirectory. Both are
        /// cached in _CollisionOutputMeshFileNames under a key, so later parts of the same run
        /// reuse the written file. An empty reconstruction list leaves FixtureGeometry empty and
        /// writes nothing.
        /// </summary>
        protected void WriteFixtureAndHolder(string mainDirectory, string outputDirectory, MachineDescriptor machineDescriptor, MaterialBlockTypeDescriptor materialBlockTypeDescriptor, MaterialBlock mb, List<Reconstruction> recsAndStabs, List<Support> connectors, PartDef partdef, Part part)
        {
            part.FixtureGeometry = "";

            if (recsAndStabs == null || recsAndStabs.Count == 0)
            {
                // Stock request without reconstructions results in empty recoAndStabs list
                return;
            }

            // Empty folder names default to the current directory.
            if (string.IsNullOrEmpty(outputDirectory))
            {
                outputDirectory = Directory.GetCurrentDirectory();
            }
            if (string.IsNullOrEmpty(mainDirectory))
            {
                mainDirectory = Directory.GetCurrentDirectory();
            }
            // The first reconstruction supplies the viewer, the nesting and the scene for every
            // mesh built here.
            Reconstruction rec = recsAndStabs[0];

            if (machineDescriptor != null)
            {
                // Note if the material block descriptor has no orbit decorator, the
                // orbit decorator of the MachineDescriptor is used
                MachineDescriptor mdesc = machineDescriptor;
                MaterialBlockTypeDescriptor mbdesc = materialBlockTypeDescriptor;

                // The fixture comes from the machine unless the material descriptor names its own.
                // The blank's material descriptor, when set, replaces the one passed in for this
                // choice.
                string orbitDec = mdesc.OrbitDecorator;
                if (mb != null)
                {
                    if (mb.MaterialDescriptorInstance != null)
                    {
                        mbdesc = mb.MaterialDescriptorInstance;
                    }
                    if (mbdesc != null && mbdesc.MachineOrbitDecorator != null)
                    {
                        orbitDec = mbdesc.MachineOrbitDecorator;
                    }
                }

                if (!string.IsNullOrEmpty(orbitDec))
                {
                    // after here orbitDec is filled expanded and holds a File.Exists(true) value otherwise an empty string
                    if (MaterialBlockTypeProvider.ResolveFullConfigurationPathOfFile(ref orbitDec, mdesc, mbdesc))
                    {

                        string outputMeshFileName = null;
                        // The resolved path is the cache key. The entry is set to "" before
                        // writing, so if the write fails, later parts find "" and get an empty
                        // FixtureGeometry instead of trying again.
                        if (_CollisionOutputMeshFileNames.TryGetValue(orbitDec, out outputMeshFileName))
                        {
                            part.FixtureGeometry = outputMeshFileName;
                        }
                        else
                        {
                            _CollisionOutputMeshFileNames[orbitDec] = "";
                            try
                            {
                                using (ViewerObject voOrbitDec = new ViewerObject(rec.Viewer, orbitDec))
                                {
                                    voOrbitDec.SerializationDisabled = true;
                                    // Example: a fixture file "holder.dxf" becomes
                                    // "OrbitDecorator_holder.dxf" in the output folder, with the
                                    // crypto extension when it is confidential, or with .stl when
                                    // the conversion setting is on.
                                    outputMeshFileName = outputDirectory + "\\OrbitDecorator_" + Path.GetFileName(orbitDec);
                                    bool isConf = voOrbitDec.IsConfidential;
                                    if (isConf &&
                                        !string.IsNullOrEmpty(Config.ApplicationSettings.NestingCryptoExtension))
                                    {
                                        outputMeshFileName = Path.ChangeExtension(outputMeshFileName, Config.ApplicationSettings.NestingCryptoExtension);
                                    }
                                    else if (Config.ApplicationSettings.NestingInterop2ExportHolderAndFixtureThenConvertToSTL && !isConf)
                                    {
                                        outputMeshFileName = Path.ChangeExtension(outputMeshFileName, ".stl");
                                    }
                                    RetVal rv = voOrbitDec.SaveToFile(MeshFileFormat.DXF, outputMeshFileName);

                                    if (RetVal.OK == rv)
                                    {
                                        outputMeshFileName = ConfigBase.MakePathRelativeToOrReturnOriginal(outputMeshFileName, mainDirectory);
                                        _CollisionOutputMeshFileNames[orbitDec] = outputMeshFileName;
                                        part.FixtureGeometry = outputMeshFileName;
                                    }
                                    else
                                    {
                                        throw new RunCNCCalculationException("Error writing mesh file:" + outputMeshFileName + " rv=" + rv.ToString());
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // Failures are reported, and the part keeps the empty fixture
                                // value.
                                ErrorReporting.HandleException(new RunCNCCalculationException("FixtureGeometry problem: " + orbitDec, e));
                            }
                        }
                    }
                }
            }

            if (materialBlockTypeDescriptor != null)
            {
                MaterialBlockTypeDescriptor mbdesc = materialBlockTypeDescriptor;
                MachineDescriptor mdesc = machineDescriptor;

                // Border collider: the material descriptor's own; else, with a machine, the
                // machine's premill border in premill abutment mode (when the material's premill
                // type is the default one or it names no border), or the machine's normal border
                // otherwise.
                string borderCollider = mbdesc.MachineCollisionBorder;
                if (borderCollider == null && mdesc != null)
                {
                    if (rec.Nesting.InPremillAbutmentMode)
                    {
                        if (mbdesc.PremillAbutmentType.GetValueOrDefault() == (int)default(PremillAbutmentType)
                            ||
                            mbdesc.MachineCollisionBorder == null)
                        {
                            borderCollider = mdesc.PremillCollisionBorder;
                        }
                    }
                    else
                    {
                        borderCollider = mdesc.CollisionBorder;
                    }
                }

                List<string> colliderOrbits = new List<string>();

                // The cache key collects what shapes the collider: the slot, the resolved border
                // path, the resolved collider orbit, the CollisionBorder value and the support
                // holder suffix. For example slot 2 with a border file gives "Slot_2" followed by
                // the resolved path.
                string matchingString = "";
                // The slot is part of the key only when mb is given.
                if (mb != null && mb.MaterialBlockSlotID != null)
                {
                    matchingString += "Slot_" + mb.MaterialBlockSlotID;
                }
                if (!string.IsNullOrEmpty(borderCollider))
                {
                    // after here borderCollider is filled expanded and holds a File.Exists(true) value otherwise an empty string
                    if (MaterialBlockTypeProvider.ResolveFullConfigurationPathOfFile(ref borderCollider, mdesc, mbdesc))
                    {
                        colliderOrbits.Add(borderCollider);
                        matchingString += borderCollider;
                    }
                }
                if (mbdesc.ColliderOrbit != null && mbdesc.ColliderOrbit != "")
                {
                    // after here colliderOrbit is filled expanded and holds a File.Exists(true) value otherwise an empty string
                    string colliderOrbit = mbdesc.ColliderOrbit;
                    if (MaterialBlockTypeProvider.ResolveFullConfigurationPathOfFile(ref colliderOrbit, mdesc, mbdesc))
                    {
                        colliderOrbits.Add(colliderOrbit);
                        matchingString += colliderOrbit;
                    }
                }
                // INRAW: CollisionBorder
                if (!double.IsNaN(mbdesc.CollisionBorder) && mbdesc.CollisionBorder != 0.0 && mb != null && mb.TriangleCount > 0)
                {
                    // Only a set, nonzero value with a non-empty blank adds to the key; the same
                    // test decides below whether the border mesh is built.
                    matchingString += "CollisionBorder=" + mbdesc.CollisionBorder;
                }

                bool addSupportHolderAreaColliderAsCollider = false;
                // With a non-empty support holder area the key always gets the suffix. Whether the
                // area is added as a collider comes from the material descriptor when there is
                // one, else from the setting.
                if (rec.Nesting.MaterialBlockSupportHolderArea != null && rec.Nesting.MaterialBlockSupportHolderArea.TriangleCount > 0)
                {
                    addSupportHolderAreaColliderAsCollider = Config.ApplicationSettings.NestingSupportHolderAreaIsCollider;
                    if (mbdesc != null)
                    {
                        addSupportHolderAreaColliderAsCollider = mbdesc.IsSupportHolderACollider;
                    }
                    matchingString += "_IsSupportHolderACollider";
                }

                string outputMeshFileName = null;
                // The entry is set to null before writing, so a failed or empty collider gives
                // later parts a null ColliderGeometry from the cache.
                if (_CollisionOutputMeshFileNames.TryGetValue(matchingString, out outputMeshFileName))
                {
                    part.ColliderGeometry = outputMeshFileName;
                }
                else
                {
                    // The file name is built from the pieces added below: "Collider_", the border
                    // part such as "CircBorder(...)" with width, height, border and resolution,
                    // the base name of each source file, and finally the extension.
                    outputMeshFileName = outputDirectory + "\\Collider_";
                    _CollisionOutputMeshFileNames[matchingString] = null;
                    try
                    {
                        using (var voColliderOrbit = new ViewerObject(rec.Viewer))
                        {
                            voColliderOrbit.IsAddedToViewer = false;
                            voColliderOrbit.SerializationDisabled = true;
                            Scene scene = rec.Scene;

                            // INRAW: CollisionBorder
                            if (!double.IsNaN(mbdesc.CollisionBorder) && mbdesc.CollisionBorder != 0.0 && mb != null && mb.TriangleCount > 0)
                            {
                                double w = mbdesc.Width;
                                double h = mbdesc.Height;
                                ViewerObject circularBorder = null;
                                // Round blanks pass half the width together with the height and
                                // the border value; other shapes build the border from the blank
                                // mesh itself.
                                double cellResolution = 7;
                                switch (mbdesc.GeometryType)
                                {
                                    case (MaterialBlockGeometryType)GeometryType.Round:
                                        {
                                            // INRAW Circular CollisionBorder 
                                            circularBorder = GreenBody.CreateCircularBorderCollider(scene, 0.5 * w, h, mbdesc.CollisionBorder, cellResolution, false);
                                            outputMeshFileName += "CircBorder(" + UserInputFloat.ToString(w, 2, false, false) + "," + UserInputFloat.ToString(h, 2, false, false) + "," + UserInputFloat.ToString(mbdesc.CollisionBorder, 2, false, false) + "," + UserInputFloat.ToString(cellResolution, 2, false, false) + ")";
                                        }
                                        break;
                                    default:
                                        {
                                            outputMeshFileName += "ABorder(" + UserInputFloat.ToString(mbdesc.CollisionBorder, 2, false, false) + "," + UserInputFloat.ToString(cellResolution, 2, false, false) + ")";
                                            circularBorder = GreenBody.CreateArbitraryBorderCollider(scene, mb, mbdesc.CollisionBorder, cellResolution, false);
                                        }
                                        break;
                                }
                                if (null != circularBorder)
                                {
                                    voColliderOrbit.CopyIntoMesh(circularBorder, true, FeatureLabel.None, FeatureLabel.None);
                                }
                            }

                            if (addSupportHolderAreaColliderAsCollider && rec.Nesting.MaterialBlockSupportHolderArea !=null && rec.Nesting.MaterialBlockSupportHolderArea.TriangleCount > 0)
                            {
                                var fn = rec.Nesting.MaterialBlockSupportHolderArea.FileName;
                                if (!string.IsNullOrEmpty(fn)
                                    && fn != "uninitialized_string"
                                    )
                                {
                                    try
                                    {
                                        // Assigning MeshFileExtension changes the instance's
                                        // extension for every later write of the run, and the
                                        // collider file takes the extension of the last source
                                        // added.
                                        MeshFileExtension = Path.GetExtension(fn);
                                        outputMeshFileName += Path.GetFileNameWithoutExtension(fn);
                                    }
                                    catch (Exception)
                                    {

                                    }
                                }
                                else
                                {
                                    outputMeshFileName += "SupportHolder_";
                                }

                                voColliderOrbit.CopyIntoMesh(rec.Nesting.MaterialBlockSupportHolderArea, true, FeatureLabel.None, FeatureLabel.None);
                                // Confidentiality of any source carries over to the combined
                                // collider.
                                if (rec.Nesting.MaterialBlockSupportHolderArea.IsConfidential)
                                    voColliderOrbit.IsConfidentialActivateNow();
                            }

                            foreach (string colliderOrbit in colliderOrbits)
                            {
                                try
                                {
                                    using (ViewerObject voCollider = new ViewerObject(rec.Viewer, colliderOrbit))
                                    {
                                        // Empty collider files add nothing, not even to the file
                                        // name.
                                        if (voCollider.TriangleCount == 0)
                                        {
                                            continue;
                                        }
                                        MeshFileExtension = Path.GetExtension(colliderOrbit);
                                        outputMeshFileName += Path.GetFileNameWithoutExtension(colliderOrbit);
                                        voColliderOrbit.CopyIntoMesh(voCollider, true, FeatureLabel.None, FeatureLabel.None);
                                        if (voCollider.IsConfidential)
                                            voColliderOrbit.IsConfidentialActivateNow();
                                    }
                                }
                                catch (Exception e)
                                {
                                    ErrorReporting.HandleException(new RunCNCCalculationException("FixtureGeometry problem: " + colliderOrbit, e));
                                }
                            }

                            // Only a non-empty combined mesh is written. Unlike the fixture, no
                            // .stl conversion is applied here; only confidential content takes the
                            // crypto extension.
                            if (voColliderOrbit.TriangleCount > 0)
                            {
                                outputMeshFileName += MeshFileExtension;
                                bool isConf = voColliderOrbit.IsConfidential;
                                if (isConf &&
                                    !string.IsNullOrEmpty(Config.ApplicationSettings.NestingCryptoExtension))
                                {
                                    outputMeshFileName = Path.ChangeExtension(outputMeshFileName, Config.ApplicationSettings.NestingCryptoExtension);
                                }
                                RetVal rv = voColliderOrbit.SaveToFile(MeshFileFormat.DXF, outputMeshFileName);

                                if (RetVal.OK == rv)
                                {
                                    outputMeshFileName = ConfigBase.MakePathRelativeToOrReturnOriginal(outputMeshFileName, mainDirectory);
                                    _CollisionOutputMeshFileNames[matchingString] = outputMeshFileName;
                                    part.ColliderGeometry = outputMeshFileName;
                                }
                                else
                                {
                                    throw new RunCNCCalculationException("Error writing mesh file:" + outputMeshFileName + " rv=" + rv.ToString());
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ErrorReporting.HandleException(new RunCNCCalculationException("ColliderGeometry problem", e));
                    }
                }
            }
        }

        /// <summary>
        /// Copies identifying data of a reconstruction into a part: CAD save file and display name,
        /// tooth numbers, project name, nesting ID and GUID, nesting queue file, matrix and engine
        /// build, tooth flag mesh data and, when enabled, the consolidated part information. Each
        /// name falls back to the next one available, so blank values are filled wherever any
        /// source exists.
        /// </summary>
        public void SetPartInformationFromReco(Part part, MaterialBlock mb, Reconstruction rec, int recIndexInThisCalculation)
        {
            // The first non-blank save file name is used, else the display name.
            part.CADSaveFileName = null;
            foreach (var fn in rec.SaveFileNames)
            {
                if (!string.IsNullOrWhiteSpace(fn))
                {
                    part.CADSaveFileName = fn;
                    break;
                }
            }

            part.CADSaveFileNameForDisplay = rec.SaveFileNameForDisplay;
            if (string.IsNullOrWhiteSpace(part.CADSaveFileName)) { part.CADSaveFileName = part.CADSaveFileNameForDisplay; }

            int[] toothNumbers = rec.ToothNumbers;
            if (toothNumbers != null)
            {
                // Tooth numbers are kept only if at least one is nonzero; all zeros leave the
                // part's list as it was.
                if (toothNumbers.Any(t => t != 0))
                {
                    part.ToothNumbers = toothNumbers.ToList();
                }
            }

            part.RecoIDInCalculation = recIndexInThisCalculation;

            if ((rec.ProjectNames == null) || (rec.ProjectNames.Count == 0))
            {
                part.CADProjectName = part.CADSaveFileNameForDisplay;
            }
            else
            {
                part.CADProjectName = rec.ProjectNames[0];
            }
            // The nesting ID is read from the first part's mesh data: -1 without parts, 0 when the
            // data is missing.
            int nesting_part_id_in_blank = -1;
            if (rec.PartsInGlobalCS.Count > 0)
            {
                nesting_part_id_in_blank = rec.GetMeshData_Int("SubObject_NID_" + rec.PartsInGlobalCS[0].SubObjectID).GetValueOrDefault(0);
            }
            part.NestingPartIDInBlank = nesting_part_id_in_blank;
            part.NestingPartGUID = rec.NestingConstructionGUID;

            // Improved for new preformMack file name template and not set FileName (from nesting queue) pro part
            string nestingQueueFileName = rec.FileName;
            // The first part with a nesting queue file name overrides the reconstruction's file
            // name. The result fills the save file name, and as a name without extension the
            // display name, when those are blank.
            foreach (var part_in_rec in rec.PartsInGlobalCS)
            {
                if (!string.IsNullOrWhiteSpace(part_in_rec.NestingQueueFileName))
                {
                    nestingQueueFileName = part_in_rec.NestingQueueFileName;
                    break;
                }
            }
            part.NestingQueueFileName = nestingQueueFileName;
            if (!string.IsNullOrWhiteSpace(nestingQueueFileName))
            {
                if (string.IsNullOrWhiteSpace(part.CADSaveFileName))
                {
                    part.CADSaveFileName = nestingQueueFileName;
                }

                if (string.IsNullOrWhiteSpace(part.CADSaveFileNameForDisplay))
                {
                    try
                    {
                        part.CADSaveFileNameForDisplay = Path.GetFileNameWithoutExtension(nestingQueueFileName);
                    }
                    catch
                    {

                    }
                }
            }
            if (string.IsNullOrWhiteSpace(part.CADProjectName))
            {
                part.CADProjectName = part.CADSaveFileNameForDisplay;
            }

            part.NestingMatrix = rec.NestingMatrix;
            part.NestingMergePartsEngineBuild = rec.MergePartsEngineBuild;
            part.NestingMergePartsEngineBuildAsInteger = rec.MergePartsEngineBuildAsInteger;

            // finding this mesh data only once is required for interop with MDW script
            part.ProstheticToothCAMTriangleFlagsForToothFlags = rec.GetMeshData_Int("SubObject_ProstheticToothCAMTriangleFlagsForToothFlags_0");
            // The keys with the suffix _0 are read first, then the plain keys.
            if (part.ProstheticToothCAMTriangleFlagsForToothFlags == null)
            {
                part.ProstheticToothCAMTriangleFlagsForToothFlags = rec.GetMeshData_Int("SubObject_ProstheticToothCAMTriangleFlagsForToothFlags");
            }
            part.ProstheticToothCAMTriangleFlagsForToothVersion = rec.GetMeshData_Int("SubObject_ProstheticToothCAMTriangleFlagsForToothVersion_0");
            if (part.ProstheticToothCAMTriangleFlagsForToothVersion == null)
            {
                part.ProstheticToothCAMTriangleFlagsForToothVersion = rec.GetMeshData_Int("SubObject_ProstheticToothCAMTriangleFlagsForToothVersion");
            }

            if (Config.ApplicationSettings.NestingInterop2ProvidePartInformation)
            {
                List<PreformBlank> preformBlanks = new List<PreformBlank>();
                string constructionGuid = rec.NestingConstructionGUID;
                int nestingPartIDInBlank = -1;
                if (rec.PartsInGlobalCS.Count > 0)
                {
                    nestingPartIDInBlank = rec.GetMeshData_Int("SubObject_NID_" + rec.PartsInGlobalCS[0].SubObjectID).GetValueOrDefault(0);
                }
                // The list builder gets recIndexInThisCalculation minus one, so 1 becomes 0.
                List<CNCFileInformation.Part> partList = Information.CreateReconstructionPartList(rec, constructionGuid, nestingPartIDInBlank, recIndexInThisCalculation - 1, preformBlanks);
                part.PartInformation = Information.CreateReconstructionPartConsolidated(rec, partList);
            }
        }

        /// <summary>
        /// Builds the cap meshes of a screw channel, saves them as STL under capFileNameBase, sets
        /// cap_bottom, cap_middle, cap_top and cap_middle_angulated_bend on the part and returns
        /// the outlines the caps close. With at least two margins in the descriptor the caps come
        /// from those margins; otherwise the screw channel surfaces of the mesh are labeled and
        /// their boundaries closed, which also fills prepMargin. Returns false when the geometry is
        /// not found, and throws when a cap cannot be saved or is empty.
        /// </summary>
        protected bool CreateCapingSurfacesForImplant(
            string mainDirectory,
            string outputDirectory,
            Part part,
            Reconstruction rec,
            ScrewChannelDescriptor sDesc,
            string capFileNameBase,
            ref List<Vec3> prepMargin,
            bool reloadExisting,
            ref List<Vec3> out_SB,
            ref List<Vec3> out_SM,
            ref List<Vec3> out_ST,
            ref List<Vec3> out_SE,
            ref List<Vec3> out_SA)
        {
            Vec3 direction = sDesc.DirectionOfImplantGeometryScrewChannel;
            if (direction.isNaN_Or_Infinity || direction.isZeroVector)
                return false;

            // The angulated direction is used only for angulated channels and falls back to the
            // straight direction when it is invalid; it orients the angulated cap and the top cap.
            Vec3 directionAngulated = sDesc.IsAngulated ? sDesc.DirectionAngulated : direction;
            if (directionAngulated.isNaN_Or_Infinity || directionAngulated.isZeroVector)
            {
                directionAngulated = direction;
            }

            if (sDesc.SubObjectWithMargin != null && sDesc.SubObjectWithMargin.Count >= 2)
            {
                List<Vec3> marginBottom = null;
                // The emergence gingiva margin is only returned as SE; no cap is built from it.
                if (sDesc.SubObjectWithMargin.ContainsKey(SurfaceType.ScrewChannelGeometryEmergenceGingiva))
                {
                    marginBottom = sDesc.SubObjectWithMargin[SurfaceType.ScrewChannelGeometryEmergenceGingiva].SubObjectMargin;
                    out_SE = marginBottom;
                }

                List<Vec3> marginMiddle = sDesc.SubObjectWithMargin[SurfaceType.ScrewChannelGeometry].SubObjectMargin;
                // Without an abutment emergence margin, marginMiddle2 is the same list object as
                // marginMiddle, and that identity decides below that no separate middle cap is
                // written.
                List<Vec3> marginMiddle2 = sDesc.SubObjectWithMargin.ContainsKey(SurfaceType.ScrewChannelGeometryEmergenceAbutment) ? sDesc.SubObjectWithMargin[SurfaceType.ScrewChannelGeometryEmergenceAbutment].SubObjectMargin : marginMiddle;

                string capFileNameBase2 = capFileNameBase + "_";

                Vec3 locationOfCylinders = Vec3.NaN;

                //bottom
                {
                    // The bottom cap faces against the channel direction. The location of the last
                    // cap built becomes the reference point for the projected top margin.
                    using (ViewerObject voCylBottom = GreenBody.CreateCapingSurface(rec.Viewer, marginMiddle2, -direction, 0.1))
                    {
                        locationOfCylinders = voCylBottom.Location;
                        string fileName = capFileNameBase2 + "CB.stl";
                        part.cap_bottom =  ConfigBase.MakePathRelativeToOrReturnOriginal(fileName, mainDirectory);
                        out_SB = marginMiddle2;

                        // With reloadExisting, a cap already in the file is merged into the new
                        // one before saving, so several implants of one part share the file. A
                        // file that cannot be loaded is ignored and overwritten.
                        if (reloadExisting && File.Exists(fileName))
                        {
                            try
                            {
                                using (ViewerObject voOld = new ViewerObject(voCylBottom.Viewer, fileName))
                                {
                                    voCylBottom.CopyIntoMesh(voOld, true);
                                }
                            }
                            catch (Exception) { }
                        }

                        // A failed save or an empty cap throws, and WriteImplantScrewChannel
                        // passes the exception on to its caller.
                        if (voCylBottom.SaveToFile(MeshFileFormat.STL, fileName) != RetVal.OK || voCylBottom.TriangleCount == 0)
                        {
                            throw new Exception("Invalid Caping Surface:" + fileName);
                        }
                    }
                }

                //middle
                if (marginMiddle2 == marginMiddle || SkipMarinOnScrewChannelGeometry(part, rec,  sDesc))
                {
                    part.cap_middle = null;
                }
                else
                {
                    using (ViewerObject voCylMiddle = GreenBody.CreateCapingSurface(rec.Viewer, marginMiddle, direction, 0.1))
                    {
                        locationOfCylinders = voCylMiddle.Location;
                        string fileName = capFileNameBase2 + "CM.stl";
                        part.cap_middle = ConfigBase.MakePathRelativeToOrReturnOriginal(fileName, mainDirectory);
                        out_SM = marginMiddle;

                        if (reloadExisting && File.Exists(fileName))
                        {
                            try
                            {
                                using (ViewerObject voOld = new ViewerObject(voCylMiddle.Viewer, fileName))
                                {
                                    voCylMiddle.CopyIntoMesh(voOld, true);
                                }
                            }
                            catch (Exception) { }
                        }

                        if (voCylMiddle.SaveToFile(MeshFileFormat.STL, fileName) != RetVal.OK || voCylMiddle.TriangleCount == 0)
                        {
                            throw new Exception("Invalid Caping Surface:" + fileName);
                        }
                    }
                }

                //middle-angulated 
                List<Vec3> marginArrrowBody = null;
                // The angulated cap is written for angulated channels, and for all channels when
                // the restricting setting is off, provided there is an arrow-body margin with
                // points.
                if (sDesc.IsAngulated || !DentalData.Config.ApplicationSettings.NestingInterop2AngulatedScrewChannelRestrictOutput)
                {
                    if (sDesc.SubObjectWithMargin.ContainsKey(SurfaceType.ScrewChannelGeometryArrowBody))
                    {
                        marginArrrowBody = sDesc.SubObjectWithMargin[SurfaceType.ScrewChannelGeometryArrowBody].SubObjectMargin;
                        if (marginArrrowBody != null && marginArrrowBody.Count > 0)
                        {
                            out_SA = marginArrrowBody;
                            {
                                using (ViewerObject voCylMiddle = GreenBody.CreateCapingSurface(rec.Viewer, marginArrrowBody, directionAngulated, 0.1))
                                {
                                    locationOfCylinders = voCylMiddle.Location;
                                    string fileName = capFileNameBase2 + "CA.stl";
                                    part.cap_middle_angulated_bend = ConfigBase.MakePathRelativeToOrReturnOriginal(fileName, mainDirectory);

                                    if (reloadExisting && File.Exists(fileName))
                                    {
                                        try
                                        {
                                            using (ViewerObject voOld = new ViewerObject(voCylMiddle.Viewer, fileName))
                                            {
                                                voCylMiddle.CopyIntoMesh(voOld, true);
                                            }
                                        }
                                        catch (Exception) { }
                                    }

                                    if (voCylMiddle.SaveToFile(MeshFileFormat.STL, fileName) != RetVal.OK || voCylMiddle.TriangleCount == 0)
                                    {
                                        throw new Exception("Invalid Caping Surface:" + fileName);
                                    }
                                }
                            }
                        }
                    }
                }

                // No cap gave a valid location, so the top margin could not be projected.
                if (locationOfCylinders.isNaN_Or_Infinity)
                {
                    throw new Exception("Invalid ScrewChannelGeometryCenter");
                }

                //top
                {
                    List<Vec3> marginTop = null;
                    if (sDesc.SubObjectWithMargin.ContainsKey(SurfaceType.ScrewChannelGeometryEndConeProsthetic))
                    {
                        marginTop = sDesc.SubObjectWithMargin[SurfaceType.ScrewChannelGeometryEndConeProsthetic].SubObjectMargin;               
                    }
                    // A stored top margin is used only with more than three points; otherwise one
                    // is built from the middle margin.
                    if (marginTop == null || marginTop.Count <= 3)
                    {
                        //create local marginTop by moving points down until the surface is hit
                        marginTop = new List<Vec3>(marginMiddle.Count);

                        rec.InitMeshAcceleratorsForRays();

                        // Each point is nudged 0.02 away from the cap location. A ray along the
                        // angulated direction is then clipped by the reconstruction's oriented box
                        // and cast back from its far end, so the search starts from the far side
                        // of the box; without a hit the point is kept unchanged.
                        foreach (Vec3 p in marginMiddle)
                        {
                            Vec3 p2 = p; //assume p is  on surface

                            // move to top
                            Vec3 dir = p - locationOfCylinders;
                            Vec3 pNew3 = p + dir.GetNormalized() * 0.02;
                            Ray ray = new Ray(pNew3, directionAngulated);
                            ObjectPartInfo oi = null;
                            double t1 = 0;
                            double t2 = 10000;
                            OBox3 bo3 = rec.BoundingBoxO;
                            if (bo3.IntersectRay(ray, ref t1, ref t2))
                            {
                                //hit is inside the OBox: cast the ray back from the exit point
                                Ray ray2 = new Ray(ray.Origin + ray.Direction * t2, -ray.Direction);
                                oi = rec.findRayIntersection(ray2, 0, t2);
                                if (oi != null)
                                {
                                    p2 = oi.LocationGlobal;
                                }
                            }
                            marginTop.Add(p2);
                        }
                    }

                    // The top cap uses the angulated direction, and its outline is the stored or
                    // the projected top margin.
                    using (ViewerObject voCylTop = GreenBody.CreateCapingSurface(rec.Viewer, marginTop, directionAngulated, 0.1))
                    {
                        string fileName = capFileNameBase2 + "CT.stl";
                        part.cap_top =  ConfigBase.MakePathRelativeToOrReturnOriginal(fileName, mainDirectory);
                        out_ST = marginTop;

                        if (reloadExisting && File.Exists(fileName))
                        {
                            try
                            {
                                using (ViewerObject voOld = new ViewerObject(voCylTop.Viewer, fileName))
                                {
                                    voCylTop.CopyIntoMesh(voOld, true);
                                }
                            }
                            catch (Exception) { }
                        }

                        if (voCylTop.SaveToFile(MeshFileFormat.STL, fileName) != RetVal.OK || voCylTop.TriangleCount == 0)
                        {
                            throw new Exception("Invalid Caping Surface:" + fileName);
                        }
                    }
                }
            }
            else
            {
                //old version

                rec.SetFeatureLabels(0, FeatureLabel.PreserveUser1 | FeatureLabel.PreserveUser2 | FeatureLabel.UserForViewer99);

                // The mesh-labeling path marks each screw channel surface kind with one label,
                // then grows a region from the vertex nearest to the bottom center, so that only
                // the connected channel of this implant is picked.
                rec.SetFeatureLabels(FeatureLabel.UserForViewer99, 0, 0, SurfaceType.ScrewChannelGeometryEmergenceAbutment);
                rec.SetFeatureLabels(FeatureLabel.UserForViewer99, 0, 0, SurfaceType.ScrewChannelGeometry);
                rec.SetFeatureLabels(FeatureLabel.UserForViewer99, 0, 0, SurfaceType.ScrewChannelGeometryEndConeProsthetic);
                rec.SetFeatureLabels(FeatureLabel.UserForViewer99, 0, 0, SurfaceType.ScrewChannelGeometryEmergenceGingiva);

                Vec3 posOfFirstCylinder = sDesc.CenterOfBottom;

                // Without a labeled vertex there is no channel geometry, and false is returned.
                ObjectPartInfo oi = rec.findNearestPoint(posOfFirstCylinder, Double.MaxValue, 0, FeatureLabel.UserForViewer99);
                if (oi == null)
                    return false;
                Vertex v1 = oi.Vertex;
                v1.ActivateFeatureLabel(FeatureLabel.PreserveUser1);

                rec.RegionGrowingOfFeatureLabels(FeatureLabel.PreserveUser1, Int32.MaxValue, 0, FeatureLabel.UserForViewer99, Double.MaxValue);

                if (_KillReceived)
                    throw new UserBreakException();

                using (ViewerObject implantGeometries = rec.ExtractMeshPart(0, FeatureLabel.UserForViewer99))
                {
                    if (implantGeometries == null || implantGeometries.TriangleCount == 0)
                        return false;

                    // Meshes of the intermediate steps are saved as debug files in the output
                    // folder.
                    implantGeometries.__SaveToDebugFile(outputDirectory + "implantGeometries.eoff");

                    List<MeshWay> bounds = MeshWay.GetAllBoundaries(implantGeometries, true);

                    // The channel needs at least two open boundaries, one for each end.
                    if (bounds.Count < 2)
                        return false;

                    Vec3 zAxis = direction;
                    OBox3 obox1 = implantGeometries.GetBoundingBoxO_XY(zAxis);

                    implantGeometries.SetFeatureLabels(0, FeatureLabel.PreserveUser1 | FeatureLabel.PreserveUser2 | FeatureLabel.UserForViewer99);

                    implantGeometries.SetFeatureLabels(FeatureLabel.UserForViewer99, 0, 0, SurfaceType.ScrewChannelGeometryEmergenceAbutment);
                    // Within the channel, the abutment emergence surface connected to the point
                    // nearest the bottom center is extracted as the support part.
                    ObjectPartInfo opit2 = implantGeometries.findNearestPoint(posOfFirstCylinder, Double.MaxValue, 0, FeatureLabel.UserForViewer99);
                    if (opit2 == null)
                        return false;
                    v1 = opit2.Vertex;
                    v1.ActivateFeatureLabel(FeatureLabel.PreserveUser1);
                    implantGeometries.RegionGrowingOfFeatureLabels(FeatureLabel.PreserveUser1, Int32.MaxValue, 0, FeatureLabel.UserForViewer99, Double.MaxValue);
                    using (ViewerObject implantSupport = implantGeometries.ExtractMeshPart(0, FeatureLabel.PreserveUser1))
                    {
                        implantSupport.__SaveToDebugFile(outputDirectory + "implantSupport.eoff");

                        implantSupport.SetFeatureLabels(0, FeatureLabel.Special3);
                        opit2 = implantSupport.findNearestPoint(opit2.LocationGlobal);
                        List<MeshWay> bounds2 = MeshWay.GetAllBoundaries(implantSupport, true);
                        if (bounds2 == null || bounds2.Count < 2)
                            return false;
                        // Vertex numbers are reset to -1 and the first two boundaries are numbered
                        // 0 and 1, so the number of the vertex found next tells which boundary is
                        // nearest; -1 means the vertex lies on neither.
                        implantSupport.SetMeshVertexNumbers(-1);

                        OBox3 minobox;
                        for (int i = 0; i < 2; i++)
                        {
                            bounds2[i].SetFeatureLabels(FeatureLabel.Special3, 0);
                            bounds2[i].SetMeshVertexNumbers(i);
                        }

                        opit2 = implantSupport.findNearestPoint(opit2.LocationGlobal, Double.MaxValue, 0, FeatureLabel.Special3);
                        if (opit2 == null)
                            return false;
                        Vertex vvv = opit2.Vertex;
                        int idm = vvv.Number;
                        if (idm < 0)
                            return false;
                        // m1 is the nearest boundary and m2 the other: 0 gives 1, and 1 gives 0.
                        int idm2 = (idm + 1) % 2;

                        implantSupport.SetFeatureLabels(0, FeatureLabel.UserForViewer5 | FeatureLabel.UserForViewer10 | FeatureLabel.Special5);
                        var m1 = bounds2[idm];
                        var m2 = bounds2[idm2];

                        #region create margins

                        minobox = m2.CalculateBoundingBoxO_XY(zAxis);
                        m2.SetFeatureLabels(FeatureLabel.UserForViewer5, 0);

                        m1.SetFeatureLabels(FeatureLabel.UserForViewer10, 0);

                        #endregion create margins

                        implantGeometries.SetFeatureLabels(0, FeatureLabel.UserForViewer100 | FeatureLabel.Special2);
                        implantGeometries.SetMeshVertexNumbers(-1);

                        if (_KillReceived)
                            throw new UserBreakException();

                        // All boundaries of the channel are numbered by their list index in the
                        // same way, so the Number of a vertex found later indexes bounds.
                        for (int i = 0; i < bounds.Count; i++)
                        {
                            bounds[i].SetMeshVertexNumbers(i);
                            bounds[i].SetFeatureLabels(FeatureLabel.Special2, 0);
                        }

                        implantGeometries.__SaveToDebugFile(outputDirectory + "implantGeometryEmergenceProfileAndTopSurface_A0.eoff");

                        implantGeometries.SetFeatureLabels(0, FeatureLabel.UserForViewer10, FeatureLabel.Special2, 0);

                        implantGeometries.__SaveToDebugFile(outputDirectory + "implantGeometryEmergenceProfileAndTopSurface_A.eoff");

                        // The center of m2's box is projected onto the box face plane in the
                        // channel direction, and the nearest boundary vertex there picks c1. The
                        // projection onto the opposite face picks c1b, whose points become
                        // prepMargin in world coordinates.
                        oi = implantGeometries.findNearestPoint(obox1.GetPlane(zAxis).projectPoint(minobox.Center), Double.MaxValue, FeatureLabel.UserForViewer10, FeatureLabel.Special2);
                        if (oi == null || oi.Vertex.Number < 0)
                            return false;
                        MeshWay c1 = bounds[oi.Vertex.Number];
                        c1.SetFeatureLabels(FeatureLabel.UserForViewer100, 0);

                        implantGeometries.__SaveToDebugFile(outputDirectory + "implantGeometryEmergenceProfileAndTopSurface_B.eoff");

                        oi = implantGeometries.findNearestPoint(obox1.GetPlane(-zAxis).projectPoint(minobox.Center), Double.MaxValue, FeatureLabel.UserForViewer100, FeatureLabel.UserForViewer10);
                        // When no vertex with the first label set is found, the search is repeated
                        // with the other boundary label.
                        if (oi == null || oi.Vertex.Number < 0)
                            oi = implantGeometries.findNearestPoint(obox1.GetPlane(-zAxis).projectPoint(minobox.Center), Double.MaxValue, FeatureLabel.UserForViewer100, FeatureLabel.Special2);
                        if (oi == null || oi.Vertex.Number < 0)
                            return false;

                        MeshWay c1b = bounds[oi.Vertex.Number];

                        prepMargin = new List<Vec3>();
                        foreach (Vertex v in (List<Vertex>)c1b)
                            prepMargin.Add(rec.MatrixToWorld * v.Position);

                        if (_KillReceived)
                            throw new UserBreakException();

                        // Three holes are closed in turn: m1 and m2 on the support part, c1 on the
                        // whole channel. Each new disk is labeled, extracted, turned inside out
                        // and saved as CB, CM or CT, and the outline returned is its boundary in
                        // world coordinates.
                        for (int i = 0; i < 3; i++)
                        {
                            ViewerObject part2 = i <= 1 ? implantSupport : implantGeometries;
                            MeshWay c2 = i == 0 ? m1 : (i == 1 ? m2 : c1);

                            if (_KillReceived)
                                throw new UserBreakException();
                            part2.SetTriangleFeatures(1);
                            part2.SetFeatureLabels(0, FeatureLabel.UserForViewer31);

                            List<Vertex> newVertices = new List<Vertex>();
                            if (!c2.CloseHole(part2, CloseHoleType.Disk, 0, newVertices, null, FeatureLabel.UserForViewer31) || newVertices.Count == 0)
                                return false;

                            List<Vec3> newVertices2 = new List<Vec3>();
                            foreach (Vertex v in (List<Vertex>)c2)
                                newVertices2.Add(part2.MatrixToWorld * v.Position);

                            using (ViewerObject capBottom = part2.ExtractMeshPart(0, FeatureLabel.UserForViewer31))
                            {
                                string fileName = capFileNameBase + "_";

                                if (i == 0)
                                {
                                    fileName += "CB.stl";
                                    capBottom.InvertMeshOrientation();
                                    part.cap_bottom =  ConfigBase.MakePathRelativeToOrReturnOriginal(fileName, mainDirectory);
                                    out_SB = newVertices2;
                                }
                                else if (i == 1)
                                {
                                    fileName += "CM.stl";
                                    capBottom.InvertMeshOrientation();
                                    part.cap_middle = fileName;
                                    out_SM = newVertices2;
                                }
                                else if (i == 2)
                                {
                                    fileName += "CT.stl";
                                    capBottom.InvertMeshOrientation();
                                    part.cap_top =  ConfigBase.MakePathRelativeToOrReturnOriginal(fileName, mainDirectory);
                                    out_ST = newVertices2;
                                }


                                if (reloadExisting && File.Exists(fileName))
                                {
                                    try
                                    {
                                        using (ViewerObject voOld = new ViewerObject(part2.Viewer, fileName))
                                        {
                                            capBottom.CopyIntoMesh(voOld, true);
                                        }
                                    }
                                    catch (Exception) { }
                                }

                                if (capBottom.SaveToFile(MeshFileFormat.STL, fileName) != RetVal.OK || capBottom.TriangleCount == 0)
                                {
                                    throw new Exception("Invalid Caping Surface:" + fileName);
                                }
                            }
                        }
                    }
                }
            }


            return true;
        }

        /// <summary>
        /// Merges a simulation mesh written by the calculator into targetSimulationFileName. The
        /// second file name is used when the first file is missing; vertices near the blank are
        /// marked, an existing target is marked the same way and merged in, and the result is saved
        /// as STL. Nothing happens without a file or without a blank, and other failures become a
        /// calculation exception.
        /// </summary>
        protected void ProcessNewSimulationFile(
            MaterialBlock mb,
            string simulationFileNowCreated,
            string simulationFileNowCreated2,
            string targetSimulationFileName)
        {
            if (!File.Exists(simulationFileNowCreated)
                && !String.IsNullOrWhiteSpace(simulationFileNowCreated2)
                && simulationFileNowCreated2!=simulationFileNowCreated
                && File.Exists(simulationFileNowCreated2))
            {
                simulationFileNowCreated = simulationFileNowCreated2;
            }

            if (File.Exists(simulationFileNowCreated))
            {
                if (mb != null)
                {
                    try
                    {

                        // mill marking via near vertices
                        using (ViewerObject newly = new ViewerObject(mb.Viewer, simulationFileNowCreated))
                        {
                            if (newly.TriangleCount == 0)
                                throw new Exception("No triangles");

                            if (mb != null)
                            {
                                // Labels are cleared, then vertices within 0.3 of the blank get
                                // Special1; the old target is marked against the blank and the new
                                // mesh with the same distance.
                                newly.SetFeatureLabels(0, FeatureLabel.Special1);

                                Registration3D.MarkNearVertices(
                                    new List<ViewerObject>() { mb },
                                    new List<ViewerObject>() { newly },
                                    0.3,
                                    FeatureLabel.Special1,
                                    1
                                    );
                            }

                            // The color flag is read from mesh data set when the file was loaded,
                            // and the old target can also switch it on.
                            bool doUseVertexColors = newly.GetMeshData_Int("MeshFileLoadedVertexColors").GetValueOrDefault(0) != 0;

                            if (File.Exists(targetSimulationFileName))
                            {
                                using (ViewerObject voOld = new ViewerObject(mb.Viewer, targetSimulationFileName))
                                {
                                    doUseVertexColors |= voOld.GetMeshData_Int("MeshFileLoadedVertexColors").GetValueOrDefault(0) != 0;

                                    Registration3D.MarkNearVertices(
                                        new List<ViewerObject>() { mb, newly },
                                        new List<ViewerObject>() { voOld },
                                        0.3,
                                        FeatureLabel.Special1,
                                        1
                                        );

                                    // The old target's mesh is added to the new one, so repeated
                                    // calls gather all simulations in one file.
                                    newly.CopyIntoMesh(voOld, true);
                                }
                            }

                            if (doUseVertexColors)
                            {
                                newly.SetMeshData_Int("MeshFileLoadedVertexColors", 1);
                                newly.UseVertexColoring = true;
                            }

                            newly.SaveToFile(MeshFileFormat.STL, targetSimulationFileName);
                        }
                    }
                    catch (Exception e)
                    {
                        throw new RunCNCCalculationException("Could not use generated simulation file", e);
                    }
                }
            }
        }

        /// <summary>
        /// Writes drill holes as DL blocks, bottom point then top point, and, when the export
        /// setting is on, other attachments as IE blocks with the center and the center plus the
        /// axis, also recording them on the part. Drill holes are written whatever the setting. For
        /// each kind written, a Has... variable replaces any variable of the same name, compared
        /// ignoring case.
        /// </summary>
        public void WriteMergedAttachmentInfos(
            StringBuilder mwdBuilder, 
            Reconstruction rec, 
            Part part,
            List<Variable> out_variables_generated
            )
        {
            var merged = rec.MergedAttachmentsInGlobalCS;
            if (merged == null
                    || merged.Count == 0)
                return;

            int drillHoleCounter = 0;
            int attachmentCounter = 0;
            int attachmentTextCounter = 0;
            foreach (var a in merged)
            {
                var ma = a;
                if (ma.IsDrillHole)
                {
                    mwdBuilder.AppendLine("START_DL" + drillHoleCounter.ToString());
                    mwdBuilder.AppendLine(MDWPointString(ma.DrillHoleBottom));
                    mwdBuilder.AppendLine(MDWPointString(ma.DrillHoleTop));
                    mwdBuilder.AppendLine("END_DL" + drillHoleCounter.ToString());
                    drillHoleCounter++;
                }
                else if (DentalData.Config.ApplicationSettings.NestingInterop2ExportMergedAttachmentInfos)
                {
                    // Attachments with a missing or zero center or axis are left out and use up no
                    // number.
                    if (!ma.Center.isNaN_Or_Infinity && !ma.Center.isZeroVector
                        && !ma.AxisZ.isNaN_Or_Infinity && !ma.AxisZ.isZeroVector
                        )
                    {
                        // Plain and text attachments share one IE numbering, the sum of both
                        // counters: a text attachment after two plain ones is IE2, and the next
                        // attachment of either kind is IE3.
                        string dir = ("START_IE" + (attachmentCounter + attachmentTextCounter).ToString());
                        mwdBuilder.AppendLine(dir);
                        string mwdPoint = "";
                        mwdBuilder.AppendLine(mwdPoint = MDWPointString(ma.Center));
                        mwdBuilder.AppendLine(MDWPointString(ma.Center + ma.AxisZ));
                        mwdBuilder.AppendLine("END_IE" + (attachmentCounter + attachmentTextCounter).ToString());
                        if (ma.IsTextAttachment == true)
                            attachmentTextCounter++;
                        else
                            attachmentCounter++;

                        MergedAttachmentInfo miNew = new MergedAttachmentInfo();
                        miNew.CenterPointName = dir;
                        miNew.CenterPointMWD = mwdPoint;
                        // Attachment details are extracted only when the attachment has a number.
                        if (ma.Number != null)
                            miNew.MergedAttachment = DentalData.ConstructionInfoFileWriter.ExtractMergedAttachment(rec, Matrix4.Identity, ma.Number.Value, null);
                        part.MergedAttachmentInfos.Add(miNew);
                    }
                }
            }

            if (drillHoleCounter > 0)
            {
                string varName = "HasAttachmentDrillHoleInfo";
                if (out_variables_generated != null)
                {
                    out_variables_generated.RemoveAll(v => String.Equals(v.name, varName, StringComparison.InvariantCultureIgnoreCase));
                    out_variables_generated.Add(new Variable(varName, 1));
                }
            }

            if (attachmentCounter > 0)
            {
                string varName = "HasAttachmentInfo";
                if (out_variables_generated != null)
                {
                    out_variables_generated.RemoveAll(v => String.Equals(v.name, varName, StringComparison.InvariantCultureIgnoreCase));
                    out_variables_generated.Add(new Variable(varName, 1));
                }
            }

            if (attachmentTextCounter > 0)
            {
                string varName = "HasAttachmentTextInfo";
                if (out_variables_generated != null)
                {
                    out_variables_generated.RemoveAll(v => String.Equals(v.name, varName, StringComparison.InvariantCultureIgnoreCase));
                    out_variables_generated.Add(new Variable(varName, 1));
                }
            }
        }

        /// <summary>
        /// Writes a closed SG block for each tooth margin of every virtual gingiva, monoblock or
        /// base-with-teeth part. The tooth list is a comma separated string in the part's mesh
        /// data, each tooth's points are read under their own key, and margins with fewer than two
        /// points are skipped. The index is shared through the ref parameter, so numbering
        /// continues across calls: a call starting at 3 that writes two margins leaves it at 5.
        /// </summary>
        public void WriteVirtualGingivaCurves(
            StringBuilder mwdBuilder,
            Reconstruction rec,
            ref int in_out_virtual_gingiva_margin_index)
        {
            foreach (Reconstruction.Part p in rec.PartsInGlobalCS)
            {
                Reconstruction.Part part = p;
                if (part.surfaceType == SurfaceType.ProstheticScanForVirtualGingiva
                    || part.typeString == "ProstheticMonoblock"
                    || part.typeString == "ProstheticBaseWithTeeth"
                    )
                {
                    string teethStr = rec.GetMeshData_String("SubObject_ProstheticBaseMargin_ToothNumbers_" + part.SubObjectID);
                    if (!String.IsNullOrEmpty(teethStr))
                    {
                        // Entries are used exactly as split, without trimming: "11,12" gives the
                        // keys SubObject_ProstheticBaseMargin_Tooth11_<id> and
                        // SubObject_ProstheticBaseMargin_Tooth12_<id>.
                        string[] splitt = teethStr.Split(',');
                        foreach (string s in splitt)
                        {
                            string maskName = "SubObject_ProstheticBaseMargin_Tooth" + s;
                            List<Vec3> points = rec.GetMeshData_PointArray(maskName + "_" + part.SubObjectID, true);
                            if (points != null && points.Count > 1)
                            {
                                mwdBuilder.AppendLine("START_SG" + in_out_virtual_gingiva_margin_index.ToString());
                                for (int i = 0; i < points.Count; i++)
                                {
                                    mwdBuilder.AppendLine(MDWPointString(points[i]));
                                }
                                // The first point is repeated to close the margin.
                                mwdBuilder.AppendLine(MDWPointString(points[0]));
                                mwdBuilder.AppendLine("END_SG" + in_out_virtual_gingiva_margin_index.ToString());
                                in_out_virtual_gingiva_margin_index++;
                            }
                        }
                    }
                }
            }
        }

        #endregion
    }
}
