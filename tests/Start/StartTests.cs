using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ConstructionInfoFileXML;
using DentalBaseDotNet;
using DentalData;
using Tooth = ConstructionInfoFileXML.Tooth;
using Xunit;

namespace DentalNesting.Tests.Start
{
    /// <summary>The start of the host example (example/Program.cs), run in-process on a crown the test writes.</summary>
    [Collection("Nesting statics")]
    public class StartTests
    {
        /// <summary>The shipped data folder, copied next to the tests as next to the example.</summary>
        static readonly string ConfigFolder = Path.Combine(Path.GetDirectoryName(typeof(StartTests).Assembly.Location), "config");

        /// <summary>A crown for tooth 16 (a closed 10 mm cylinder with a cone on top) and its construction info.</summary>
        public static string WriteCrown(string dir)
        {
            var margin = Enumerable.Range(0, 16).Select(i => new Vec3(5 * Math.Cos(i * Math.PI / 8), 5 * Math.Sin(i * Math.PI / 8), 0)).ToList();
            var stl = new StringBuilder("solid crown\n");
            void Facet(Vec3 a, Vec3 b, Vec3 c) =>
                stl.Append("facet normal 0 0 0\nouter loop\n").Append(string.Concat(new[] { a, b, c }.Select(v =>
                    string.Format(CultureInfo.InvariantCulture, "vertex {0:R} {1:R} {2:R}\n", v.x, v.y, v.z)))).Append("endloop\nendfacet\n");
            for (int i = 0; i < 16; i++)
            {
                Vec3 b0 = margin[i], b1 = margin[(i + 1) % 16], t0 = b0 + new Vec3(0, 0, 6), t1 = b1 + new Vec3(0, 0, 6);
                Facet(b0, b1, t1);
                Facet(b0, t1, t0);
                Facet(Vec3.Zero, b1, b0);
                Facet(new Vec3(0, 0, 8), t0, t1);
            }
            string file = Path.Combine(dir, "crown_16.stl");
            File.WriteAllText(file, stl.Append("endsolid crown\n").ToString());
            var info = new ConstuctionInfo { ProjectName = "Crown16" };
            info.ConstructionFileList.Add(new ConstructionFile { Filename = "crown_16.stl", PartName = "Crown 16", PartType = "Crown", Material = "Zirconia", ToothNumbers = { 16 } });
            info.Teeth = new List<Tooth> { new Tooth { Number = 16, ReconstructionType = ReconstructionType.CROWN_FULL_CONTOUR, Center = new Vec3(0, 0, 3), Axis = Vec3.AxisZ, Margin = margin } };
            ConstructionInfoFileWriter.SaveConstructionInfo(info, Path.ChangeExtension(file, ".constructionInfo"));
            return file;
        }

        [Fact]
        public void AMovedPartIsBakedOnceAsWriteNestingDoes()
        {
            DentalNestingExample.Program.Configure(ConfigFolder);
            using (var files = new TestFiles())
            using (var nesting = new Nesting(true))
            using (var crown = new Reconstruction(nesting, WriteCrown(files.Dir), false))
            {
                crown.MatrixToWorld = Matrix4.Translation(new Vec3(0, 0, 5));
                crown.ApplyTransformationToMesh();
                Assert.True(crown.MatrixToWorld.isIdentity);
                Assert.Equal(5, crown.BoundingBox.Min.z, 6);
                Assert.Equal(13, crown.BoundingBox.Max.z, 6);
            }
        }

        [Fact]
        public void StartReadsTheShippedDataAndStopsWhereTheModuleNeedsWpf()
        {
            using (var files = new TestFiles())
            {
                string crown = WriteCrown(files.Dir), output = Path.Combine(files.Dir, "out.nest");
                string config = ConfigFolder;
                var log = new StringWriter();
                var moduleErrors = new StringWriter();
                TextWriter stderr = Console.Error;
                Console.SetError(moduleErrors);
                int result;
                try
                {
                    // One process holds one module: a test that made a Nesting earlier started it on other settings,
                    // so it reads its configuration again, as after a change of settings.
                    DentalNestingExample.Program.Configure(config);
                    Nesting.InitStaticReStartInitialization();
                    result = DentalNestingExample.Program.Run(config, new[] { crown }, output, log);
                }
                finally
                {
                    Console.SetError(stderr);
                }

                // The module read the shipped data: nesting parameters, machine, blank type.
                Assert.Equal(2, Nesting.DefaultNestingParameters[NestingParam.DefaultSupportCountSingleCrown]);
                MachineDescriptor machine = Assert.Single(RunCNCProcess.MachineDescriptors);
                Assert.Equal("GenericMill", machine.MachineNameGeneric);
                Assert.Equal("Disc98Holder", Nesting.MaterialBlockTypeProvider.CreateMaterialDescriptorInstance(machine, "Disc98", null, false).HolderConfigurationName);

                // Setting the blank (Nesting.SetMaterialBlock) and importing (DataImport.ImportReconstruction) name
                // WPF types, which do not load here: the start stops there, and nothing is written.
                Assert.Equal(new[] { "blank not loaded: Disc98x20.obj (Disc98)", "not imported: " + crown, "parts: 0, supports: 0",
                                     "not written: WriteNesting called for EmptyNesting" },
                             log.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
                Assert.Contains("'PresentationFramework", moduleErrors.ToString());
                Assert.Equal(1, result);
                Assert.False(File.Exists(output));
            }
        }
    }
}
