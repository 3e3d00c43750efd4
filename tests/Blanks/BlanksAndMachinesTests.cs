using System;
using System.IO;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalNesting.InterOp;
using Xunit;

namespace DentalNesting.Tests.Blanks
{
    /// <summary>Issue 7: blanks and machines, from the example's start (Configure + CreateNesting) on the shipped data.</summary>
    [Collection("Nesting statics")]
    public class BlanksAndMachinesTests : IDisposable
    {
        static readonly string ConfigFolder = Path.Combine(Path.GetDirectoryName(typeof(BlanksAndMachinesTests).Assembly.Location), "config");
        readonly TestFiles files = new TestFiles();
        readonly StringWriter log = new StringWriter();
        readonly Nesting nesting;

        public BlanksAndMachinesTests()
        {
            DentalNestingExample.Program.Configure(ConfigFolder);
            Nesting.InitStaticReStartInitialization();
            nesting = DentalNestingExample.Program.CreateNesting(log);
        }

        public void Dispose() { nesting.Dispose(); files.Dispose(); }

        static MachineDescriptor Mill => RunCNCProcess.MachineDescriptors.Single(m => m.MachineNameGeneric == "GenericMill");
        string ShippedBlank => Path.Combine(ConfigFolder, "blanks", "Disc98x20.obj");

        // Job 1: the blank files load into MaterialBlock as LoadMaterialBlock does before it calls SetMaterialBlock.
        [Fact]
        public void ObjBlankReadsItsMeshDataAndStlOffBlanksEstimateTheirSize()
        {
            using (var obj = new MaterialBlock(nesting, ShippedBlank, false, false))
            {
                Assert.Equal("Disc98", obj.MaterialDescriptor);
                Assert.Equal("Disc98-20", obj.MaterialBlockID);
                Assert.Equal(98, obj.Diameter, 6);
                Assert.Equal(20, obj.Height, 6);
                string stl = Path.Combine(files.Dir, "blank.stl");
                obj.SaveToFile(MeshFileFormat.STL, stl);
                using (var fromStl = new MaterialBlock(nesting, stl, false, false))
                {
                    Assert.Equal(98, fromStl.Diameter, 1);
                    Assert.Equal(20, fromStl.Height, 1);
                }
            }
            // An OFF blank: an octagonal prism 40 mm across and 12 mm high, written by hand.
            var off = new System.Text.StringBuilder("OFF\n16 16 0\n");
            for (int z = 0; z <= 12; z += 12)
                for (int i = 0; i < 8; i++)
                    off.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0:R} {1:R} {2}\n", 20 * Math.Cos(i * Math.PI / 4), 20 * Math.Sin(i * Math.PI / 4), z);
            for (int i = 0; i < 8; i++)
                off.Append($"3 {i} {(i + 1) % 8} {8 + (i + 1) % 8}\n3 {i} {8 + (i + 1) % 8} {8 + i}\n");
            using (var fromOff = new MaterialBlock(nesting, files.Write("blank.off", off.ToString()), false, false))
            {
                Assert.InRange(fromOff.Diameter, 36.9, 40.1);
                Assert.Equal(12, fromOff.Height, 1);
            }
        }

        // Job 1 up to its blocker: LoadMaterialBlock reaches SetMaterialBlock, which names WPF types: no blank is set.
        [Fact]
        public void LoadMaterialBlockStopsAtSetMaterialBlock()
        {
            TextWriter stderr = Console.Error;
            var errors = new StringWriter();
            Console.SetError(errors);
            try { Assert.Null(nesting.LoadMaterialBlock(ShippedBlank, null, true)); }
            finally { Console.SetError(stderr); }
            Assert.Null(nesting.MaterialBlock);
            Assert.Contains("PresentationFramework", errors.ToString());
        }

        // Rule: a generic round blank is a cylinder of the given diameter and height; a cuboid starts at x = 0, a slot cuboid is centred.
        [Fact]
        public void GenericBlocksFollowTheirGeometryType()
        {
            using (var disc = new MaterialBlock(nesting, 98, double.NaN, 20, false, MaterialBlockGeometryType.Cylindrical))
            {
                Assert.Equal(98, disc.Diameter, 6);
                Assert.Equal(98, disc.BoundingBox.Max.x - disc.BoundingBox.Min.x, 1);
                Assert.Equal(20, disc.BoundingBox.Max.z - disc.BoundingBox.Min.z, 6);
            }
            using (var rod = new MaterialBlock(nesting, 10, double.NaN, 40, false, MaterialBlockGeometryType.CylindricalXRight))
                Assert.Equal(40, rod.BoundingBox.Max.x - rod.BoundingBox.Min.x, 6);
            using (var cube = new MaterialBlock(nesting, 40, 20, 15, false, MaterialBlockGeometryType.Cuboidal))
            {
                Assert.Equal(0, cube.BoundingBox.Min.x, 6);
                Assert.Equal(40, cube.Diameter, 6);
                Assert.Equal(15, cube.BoundingBox.Max.z - cube.BoundingBox.Min.z, 6);
            }
            using (var slotCube = new MaterialBlock(nesting, 40, 20, 15, false, MaterialBlockGeometryType.CuboidalSlot))
            {
                Assert.Equal(0, slotCube.BoundingBox.Center.x, 6);
                Assert.Equal(20, slotCube.BoundingBox.Max.y - slotCube.BoundingBox.Min.y, 6);
            }
        }

        // Error paths: no size at all, and a contour blank without or with a missing contour file.
        [Fact]
        public void GenericBlocksRejectMissingSizeAndContour()
        {
            Assert.Throws<Exception>(() => new MaterialBlock(nesting, double.NaN, double.NaN, 20, false, MaterialBlockGeometryType.Cuboidal));
            Assert.Throws<Exception>(() => new MaterialBlock(nesting, double.NaN, double.NaN, 20, false, MaterialBlockGeometryType.Disk));
            Assert.Throws<Exception>(() => new MaterialBlock(nesting, 10, 10, 20, false, MaterialBlockGeometryType.ContourFile));
            Assert.Contains("Missing ContourFile", Assert.Throws<Exception>(() =>
                new MaterialBlock(nesting, 10, 10, 20, false, MaterialBlockGeometryType.ContourFile, Path.Combine(files.Dir, "none.stl"))).Message);
        }

        // Job 2: choosing the machine on a nesting without blank raises the host's event; the slot jobs need a blank.
        [Fact]
        public void SetCurrentMachineDescriptorRaisesTheHostEvent()
        {
            nesting.SetCurrentMachineDescriptor(Mill, null);
            Assert.Same(Mill, nesting.CurrentMachineDescriptor);
            Assert.Contains("machine: GenericMill", log.ToString());
            Assert.Null(nesting.QueryCompatibleMachinesThatCanBeSwitchedTo());
            Assert.Null(nesting.UpdateMaterialBlockCoordinateSystemForMachine(true));
            nesting.SetCurrentMachineDescriptor(null, null);
            Assert.Null(nesting.CurrentMachineDescriptor);
        }

        // Rule behind QueryCompatibleMachinesThatCanBeSwitchedTo: the machines whose holders take the blank type.
        [Fact]
        public void CompatibleMachinesAreThoseWithAHolderForTheBlankType()
        {
            Assert.Equal(new[] { "GenericMill" }, Nesting.MaterialBlockTypeProvider.QueryCompatibleMachines("Disc98", null, true).Select(m => m.MachineNameGeneric));
            Assert.Empty(Nesting.MaterialBlockTypeProvider.QueryCompatibleMachines("Unknown", null, true) ?? new System.Collections.Generic.List<MachineDescriptor>());
        }

        // Job 3: the licence stand-in refuses: a machine without interop counts as licensed, an interop machine is locked.
        [Fact]
        public void MachineWithoutInteropIsLicensedAndInteropMachineIsLocked()
        {
            Assert.True(Mill.IsMachineFeatureKeyLicenseEnabled);
            var settings = new RunCNCSettings { CNCInteropSettings = new CNCInteropSettings() };
            var locked = new MachineDescriptor { MachineNameGeneric = "Locked", NestingInteropInterface = new NestingInterop1(IntPtr.Zero, settings) };
            Assert.False(locked.IsMachineFeatureKeyLicenseEnabled);
            Assert.False(new MachineDescriptor().IsMachineFeatureKeyLicenseEnabled && string.IsNullOrEmpty(new MachineDescriptor().MachineNameGeneric));
        }

        // Job 3: no CAM machine plug-in is configured: the query gives nothing.
        [Fact]
        public void QueryMachinesWithoutPlugInGivesNull()
        {
            Assert.Null(Mill.QueryMachines());
        }

        // Job 3: tool definition and script files are found in the descriptor's folder, placeholders expanded.
        [Fact]
        public void MachineFilesAreFoundBesideTheDescriptor()
        {
            var md = new MachineDescriptor { MachineNameGeneric = "Mill5", MachineDescriptorFileName = Path.Combine(files.Dir, "Mill5.xml") };
            Assert.Null(md.FindExistingMachineToolDefinitionFileName());
            string tools = TestFiles.WriteJoined(files.Dir, "Mill5.machineToolSet", "<Tools/>");
            Assert.Equal(tools, md.FindExistingMachineToolDefinitionFileName());
            string script = TestFiles.WriteJoined(files.Dir, "Mill5-post.txt", "script");
            Assert.Equal(script, md.FindMachineScriptFileNameAbsolute("%MACHINENAMEGENERIC-post.txt", null, out string expanded));
            Assert.Equal("Mill5-post.txt", expanded);
            Assert.Null(md.FindMachineScriptFileNameAbsolute("missing.txt", null));
            Assert.Throws<ArgumentNullException>(() => md.FindMachineScriptFileNameAbsolute("", null));
        }

        // Job 3: water cooling: a machine that opts out of the query gives no answer; a known result is kept.
        [Fact]
        public void WaterCoolingQueryFollowsTheMachineSettings()
        {
            var md = new MachineDescriptor { MachineNameGeneric = "Wet", HasWaterCoolingQueryCAMInterface = false };
            Assert.Null(md.QueryCAMMachineInterfaceWaterCooling(false, out _));
            md.HasWaterCoolingQueryCAMInterface = true;
            md.LastWaterCoolingQueryResult = true;
            Assert.True(md.QueryCAMMachineInterfaceWaterCooling(false, out _));
        }

        // Job 3: the machine's holder takes the shipped blank type and names it in the descriptor instance.
        [Fact]
        public void HolderOfTheMachineTakesTheBlankType()
        {
            MaterialBlockTypeDescriptor desc = Nesting.MaterialBlockTypeProvider.CreateMaterialDescriptorInstance(Mill, "Disc98", null, false);
            MachineMaterialHolderConfiguration holder = Mill.FindHolderOfMaterialBlockTypeDescriptorInstance(desc);
            Assert.NotNull(holder);
            Assert.Same(holder, Mill.FindHolderOfMaterialBlockTypeDescriptorInstanceByHolderConfigurationName("Disc98Holder"));
            Assert.False(Mill.IsMaterialDescriptorSettingsForbidden(desc, holder));
            Assert.Null(Nesting.MaterialBlockTypeProvider.CreateMaterialDescriptorInstance(Mill, "Unknown", null, false));
        }

        // Job 4: a second descriptor list file adds a blank type with slots and colours; slots give their matrices.
        [Fact]
        public void DescriptorListFileGivesSlotsAndColours()
        {
            File.Copy(Path.Combine(ConfigFolder, "nestingmaterialblocktypes.xml"), Path.Combine(files.Dir, "nestingmaterialblocktypes.xml"));
            files.Write("nestingmaterialblocktypes_slots.xml", @"<MaterialBlockTypeDescriptorList><MaterialBlockTypeDescriptor>
  <MaterialDescriptor>Block40</MaterialDescriptor><MaterialType>PMMA</MaterialType><Width>40</Width><Length>20</Length><Height>15</Height>
  <MaterialBlockSlots><Slot ID=""1"" X=""5"" Y=""0"" Z=""0"" /><Slot ID=""2"" X=""0"" Y=""-7"" Z=""0"" /></MaterialBlockSlots>
  <MaterialColors><Color Name=""A1"" /><Color Name=""B2"" /><Color Name=""C3"" /></MaterialColors>
</MaterialBlockTypeDescriptor></MaterialBlockTypeDescriptorList>");
            Config.ApplicationSettings.ConfigDir = files.Dir;
            var provider = new MaterialBlockTypeProvider();
            provider.Load(RunCNCProcess.MachineDescriptors);
            Config.ApplicationSettings.ConfigDir = Path.GetFullPath(ConfigFolder);
            Assert.NotNull(provider.GetMaterialDescriptorByName("Disc98"));
            MaterialBlockTypeDescriptor block = provider.GetMaterialDescriptorByName("Block40");
            Assert.Equal(new[] { "1", "2" }, block.Slots.Select(sl => sl.ID));
            Assert.True(block.HasMultipleSlots);
            Assert.Equal(new Vec3(5, 0, 0), block.CalculateSlotTransformationMatrix(block.Slots[0], false, true) * Vec3.Zero);
            Assert.Equal(new Vec3(0, -7, 0), block.CalculateSlotTransformationMatrix(block.Slots[1], false, true) * Vec3.Zero);
            Assert.True(block.CalculateSlotTransformationMatrix(null, false, true).isIdentity);
            // The default slot is the first; a holder restriction that no slot meets gives none.
            Assert.Equal("1", block.GetDefaultSlot().ID);
            Assert.Null(block.GetDefaultSlot("OtherHolder"));

            // Colours: the same name matches best; otherwise the list position ranks (first or last preferred).
            MaterialBlockColorType a1 = block.MaterialColorList[0], c3 = block.MaterialColorList[2];
            Assert.Equal(double.MaxValue, block.EstimateColorMatch("a1", a1, true));
            Assert.True(block.EstimateColorMatch("D4", a1, true) > block.EstimateColorMatch("D4", c3, true));
            Assert.True(block.EstimateColorMatch("D4", a1, false) < block.EstimateColorMatch("D4", c3, false));
            Assert.True(double.IsNaN(block.EstimateColorMatch("A1", null, true)));
        }
    }
}
