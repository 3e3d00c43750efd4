using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using Problem = DentalNesting.CNCFileInformation.Problem;
using ProblemType = DentalNesting.CNCFileInformation.ProblemType;
using DentalNesting.InterOp;
using Xunit;

namespace DentalNesting.Tests.Cnc
{
    /// <summary>
    /// Issues 12 and 18: the Interop 2 and 3 runs, run as RunCNCProcess runs them, on a nesting file with blank and
    /// crown, with the calculator stand-in (stubs/Calculator) found through the InterOpPath setting; Interop 2 stops
    /// at the dongle.
    /// </summary>
    [Collection("Nesting statics")]
    public class CalculationTests
    {
        static readonly string ConfigFolder = Path.Combine(Path.GetDirectoryName(typeof(CalculationTests).Assembly.Location), "config");

        /// <summary>
        /// The nesting file a host hands to the calculation: a crown at each of <paramref name="at"/> and the blank of the
        /// blank library. The blank is set only through SetMaterialBlock, which needs WPF, so its mesh is merged in
        /// first, as WriteNesting puts it.
        /// </summary>
        static string WriteNestingFile(TestFiles files, params Vec3[] at)
        {
            // Other tests start the module on other settings: it reads the shipped configuration again.
            DentalNestingExample.Program.Configure(ConfigFolder);
            Nesting.InitStaticReStartInitialization();
            using (var nesting = DentalNestingExample.Program.CreateNesting(TextWriter.Null))
            {
                string part = Path.Combine(files.Dir, "crown_16.obj"), job = Path.Combine(files.Dir, "job.nest");
                using (var info = Import.ImportSourceTests.LoadWithInfo(nesting, Start.StartTests.WriteCrown(files.Dir), out _))
                {
                    // The milling axis comes from the bottom insert, the type the CAD gives a crown's bottom.
                    info.SetMeshData_Int("SubObject_SurfaceType_0", (int)SurfaceType.rs_btminsert_bk);
                    info.SaveToFile(MeshFileFormat.OBJ, part);
                }
                foreach (Vec3 position in at)
                    nesting.AddReconstruction(new Reconstruction(nesting, part, false) { MatrixToWorld = Matrix4.Translation(position) }, false);
                Assert.True(nesting.WriteNesting(job));
                string input = Path.Combine(files.Dir, "in.nest");
                using (var blank = GreenBody.LoadFromFile(nesting.Scene, Path.Combine(ConfigFolder, "blanks", "Disc98x20.obj"), false, false))
                using (var written = GreenBody.LoadFromFile(nesting.Scene, job, false, false))
                using (var merged = GreenBody.MergeNestingParts(new List<ViewerObject> { blank, written }))
                    Assert.Equal(RetVal.OK, merged.SaveToFile(MeshFileFormat.OBJ, input));
                return input;
            }
        }

        /// <summary>Settings of a CAM provider whose calculator is stlpathcalc.exe, read from the config folder.</summary>
        static RunCNCSettings CalculatorSettings()
        {
            RunCNCSettings settings = CncTests.ReadSettings("<RunCNCSettings><CNCInteropSettings><InterOpPath64>stlpathcalc.exe</InterOpPath64></CNCInteropSettings></RunCNCSettings>");
            settings.CNCInteropSettings.CNCInteropSettingsFileName = Path.Combine(ConfigFolder, "runcncsettings.xml");
            return settings;
        }

        /// <summary>Runs the calculation of input for a machine of the interop, as the module's RunCNCProcess does.</summary>
        static RunCNCProcess Calculate(NestingInteropInterface interop, TestFiles files, string input, NestingRunCNCRetVal expected, List<RunCNCConstruction> constructions = null)
        {
            var machine = new MachineDescriptor { MachineNameGeneric = "GenericMill", NestingInteropInterface = interop };
            var proc = new RunCNCProcess(machine, input, Path.Combine(files.Dir, "out.nc")) { StrategyName = files.Write("strategy.xml", "<script/>"), RunCNCConstructions = constructions };
            NestingRunCNCRetVal result = proc.Run();
            Assert.True(expected == result, result + ": " + proc.nip?.ErrorException);
            return proc;
        }

        [Fact]
        public void Interop2StopsAtTheDongleBeforeTheCalculatorStarts()
        {
            using (var files = new TestFiles())
            {
                string input = WriteNestingFile(files, new Vec3(10, 0, 5));
                Config.ApplicationSettings.NestingCalvezaInterop2Allowed = true;
                try
                {
                    var interop = new NestingInterop2(IntPtr.Zero, CalculatorSettings());
                    Assert.True(interop.IsAvailable);
                    // The constructions of the file, as the host asks for them before choosing strategies.
                    List<RunCNCConstruction> constructions = RunCNCSettings.GetRunCNCConstructions(input);
                    Assert.Equal(1, Assert.Single(constructions).NID);
                    // The run takes the dongle to start the calculator; the stand-in refuses it, and no NC program is written.
                    RunCNCProcess proc = Calculate(interop, files, input, NestingRunCNCRetVal.CNCModule_CommunicationError, constructions);
                    Assert.IsType<UnauthorizedAccessException>(proc.nip.ErrorException.GetBaseException());
                    Assert.False(File.Exists(proc.OutputFileName));
                    Assert.Empty(Directory.GetFiles(files.Dir, "*.nc", SearchOption.AllDirectories));

                    // A part marked to be ignored is not calculated: with none left the run fails before the dongle.
                    constructions[0].IgnoreDuringCalculation = true;
                    proc = Calculate(interop, files, input, NestingRunCNCRetVal.CNCModule_CommunicationError, constructions);
                    Assert.Contains("No reconstruction selected", proc.nip.ErrorException.Message);
                    Assert.False(File.Exists(proc.OutputFileName));
                }
                finally
                {
                    Config.ApplicationSettings.NestingCalvezaInterop2Allowed = false;
                }
            }
        }
    
        [Fact]
        public void Interop3CalculatesAllPartsInOneRunAndReportsAPartOutsideTheBlankAsCollision()
        {
            using (var files = new TestFiles())
            {
                // The second crown, x 55 to 65, lies past the blank's rim at 49.
                string input = WriteNestingFile(files, new Vec3(-10, 0, 5), new Vec3(60, 0, 5));
                Config.ApplicationSettings.NestingCalvezaInterop3Allowed = true;
                Config.ApplicationSettings.NestingInterop3SupportMultiPart = true;
                // The host's limit for the job folder's path (0, the neutral value, leaves no room) and the calculator's NC extension.
                Config.ApplicationSettings.NestingInterop3TemporaryFolderMaxPathLength = 200;
                Config.ApplicationSettings.NestingInterop3CNCResultFileNameExtension = ".nc";
                try
                {
                    var interop = new NestingInterop3(IntPtr.Zero, CalculatorSettings());
                    Assert.True(interop.IsAvailable);
                    RunCNCProcess proc = Calculate(interop, files, input, NestingRunCNCRetVal.CNCModule_Ok);
                    // One part definition for both parts (NestingToInterop3MultiPart), one NC program.
                    string nc = File.ReadAllText(proc.OutputFileName);
                    Assert.Equal(2, nc.Split('\n').Count(l => l.StartsWith("(part ")));
                    Problem collision = Assert.Single(proc.CNCFileInformation.Problems);
                    Assert.Equal(ProblemType.GenericCollisionOrToolSizeProblem, collision.Type);
                    Assert.Equal((65.5, 5.0, 13.0), (collision.X, collision.Zmin, collision.Zmax));
                }
                finally
                {
                    Config.ApplicationSettings.NestingCalvezaInterop3Allowed = false;
                    Config.ApplicationSettings.NestingInterop3SupportMultiPart = false;
                    Config.ApplicationSettings.NestingInterop3TemporaryFolderMaxPathLength = 0;
                    Config.ApplicationSettings.NestingInterop3CNCResultFileNameExtension = null;
                }
            }
        }

        [Fact]
        public void AMachineWhoseInteropIsNotAllowedIsNotCalculated()
        {
            using (var files = new TestFiles())
            {
                var interop = new NestingInterop2(IntPtr.Zero, CalculatorSettings());
                Assert.False(interop.IsAvailable);
                Calculate(interop, files, files.Write("in.nest", ""), NestingRunCNCRetVal.CNCModule_CouldNotBeFound);
                Assert.False(File.Exists(Path.Combine(files.Dir, "out.nc")));
            }
        }
    }
}
