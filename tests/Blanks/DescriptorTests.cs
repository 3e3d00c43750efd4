/*
 * Tests the blank type descriptors: compatibility entries, the construction materials a type
 * allows, nesting parameters per descriptor with base inheritance, load errors in the type list,
 * machine tool slots and tools, and refusal of a .dentalNesting file without a blank. xUnit builds
 * a new instance for each test. The constructor configures the module from the shipped config
 * folder, resets its statics and creates a nesting. Most tests read descriptors from the Types
 * list through D, which loads that list on first use via LoadTypes. Every test that changes a
 * shared static or setting puts it back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DentalData;
using Xunit;

namespace DentalNesting.Tests.Blanks
{
    /// <summary>Issue 7: blank type descriptors (compatibility, allowed materials, own parameters), machine tools, .dentalNesting blanks.</summary>
    [Collection("Nesting statics")]
    public class DescriptorTests : IDisposable
    {
        /// <summary>
        /// The "config" folder beside the test assembly; it is used to configure the module and to
        /// restore ConfigDir after LoadTypes changes it.
        /// </summary>
        static readonly string ConfigFolder = Path.Combine(Path.GetDirectoryName(typeof(DescriptorTests).Assembly.Location), "config");
        /// <summary>
        /// Holds this test's scratch files and folders; Dispose removes them after the nesting is
        /// disposed.
        /// </summary>
        readonly TestFiles files = new TestFiles();
        readonly Nesting nesting;

        /// <summary>
        /// Runs before each test: configure, then reset the statics, then create the nesting, the
        /// same order BlanksAndMachinesTests uses.
        /// </summary>
        public DescriptorTests()
        {
            DentalNestingExample.Program.Configure(ConfigFolder);
            Nesting.InitStaticReStartInitialization();
            // The host log goes to TextWriter.Null because no test here reads it.
            nesting = DentalNestingExample.Program.CreateNesting(TextWriter.Null);
        }

        public void Dispose() { nesting.Dispose(); files.Dispose(); }

        /// <summary>
        /// Three types the tests depend on. Disc98 has type HT, is 98 by 20, accepts Zr, and sets
        /// the empty-space minimum to 1 and the input decimals to 2. Disc98HT derives from Disc98,
        /// has the filter HT\d$, accepts Ti and sets the decimals to 3. Block40 is a 40 by 20 by 15
        /// cuboid whose filter "[" is not a valid regular expression.
        /// </summary>
        const string Types = @"<MaterialBlockTypeDescriptorList>
  <MaterialBlockTypeDescriptor><MaterialDescriptor>Disc98</MaterialDescriptor><MaterialType>HT</MaterialType><Width>98</Width><Height>20</Height>
    <ConstructionMaterialsAccepted><string>Zr</string></ConstructionMaterialsAccepted>
    <NestingParameters><Parameter><Type>MaterialEmptySpaceMinSlider</Type><Value>1</Value></Parameter>
      <Parameter><Type>ScaleFactorInputDecimals</Type><Value>2</Value></Parameter></NestingParameters></MaterialBlockTypeDescriptor>
  <MaterialBlockTypeDescriptor Base=""Disc98""><MaterialDescriptor>Disc98HT</MaterialDescriptor><ConstructionMaterialFilter>HT\d$</ConstructionMaterialFilter>
    <ConstructionMaterialsAccepted><string>Ti</string></ConstructionMaterialsAccepted>
    <NestingParameters><Parameter><Type>ScaleFactorInputDecimals</Type><Value>3</Value></Parameter></NestingParameters></MaterialBlockTypeDescriptor>
  <MaterialBlockTypeDescriptor><MaterialDescriptor>Block40</MaterialDescriptor><MaterialType>PMMA</MaterialType><GeometryType>Cuboidal</GeometryType>
    <Width>40</Width><Length>20</Length><Height>15</Height><ConstructionMaterialFilter>[</ConstructionMaterialFilter></MaterialBlockTypeDescriptor>
</MaterialBlockTypeDescriptorList>";

        // A provider read from one list file in a folder of its own, as MaterialBlockTypeProvider.Load reads it.
        MaterialBlockTypeProvider LoadTypes(string xml)
        {
            // A GUID folder name in "N" form gives each call its own folder, so this file is the
            // only list the provider finds there.
            string dir = files.Folder("types" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(Path.Combine(dir, "nestingmaterialblocktypes.xml"), xml);
            // Load reads its list files from ConfigDir. The finally block restores that setting
            // even when Load throws, which MissingOrCircularBaseStopsTheLoad relies on.
            Config.ApplicationSettings.ConfigDir = dir;
            try { var provider = new MaterialBlockTypeProvider(); provider.Load(new List<MachineDescriptor>()); return provider; }
            finally { Config.ApplicationSettings.ConfigDir = Path.GetFullPath(ConfigFolder); }
        }

        /// <summary>
        /// Returns what the action wrote to standard error. The old writer is put back in finally,
        /// and any exception from the action still reaches the caller.
        /// </summary>
        static string StdErrOf(Action action)
        {
            TextWriter stderr = Console.Error, errors = new StringWriter();
            Console.SetError(errors);
            try { action(); } finally { Console.SetError(stderr); }
            return errors.ToString();
        }

        /// <summary>
        /// Loaded once per test; a test may assign its own provider first, and D then reads from
        /// that one.
        /// </summary>
        MaterialBlockTypeProvider types;
        MaterialBlockTypeDescriptor D(string name) => (types ?? (types = LoadTypes(Types))).GetMaterialDescriptorByName(name);

        /// <summary>
        /// Single throws unless exactly one configured machine is named GenericMill.
        /// </summary>
        static MachineDescriptor Mill => RunCNCProcess.MachineDescriptors.Single(m => m.MachineNameGeneric == "GenericMill");

        // Job MaterialBlockTypeDescriptorCompatibility: name (any case), size within its range, geometry type.
        [Fact]
        public void CompatibilityComparesNameSizeAndGeometry()
        {
            MaterialBlockTypeDescriptor disc = D("Disc98"), block = D("Block40");
            // The lowercase name still matches Disc98, and a width of 98.05 passes against 98 with
            // no range set.
            var byName = new MaterialBlockTypeDescriptorCompatibility { MaterialBlockDescriptor = "disc98", MaterialBlockWidth = 98.05 };
            Assert.False(byName.IsMaterialDescriptorSettingsForbidden(null, disc));
            // Height 20.2 with no range is forbidden, so the default tolerance takes 0.05 but not
            // 0.2.
            Assert.True(byName.IsMaterialDescriptorSettingsForbidden(null, block) && new MaterialBlockTypeDescriptorCompatibility { MaterialBlockHeight = 20.2 }.IsMaterialDescriptorSettingsForbidden(null, disc));
            Assert.False(new MaterialBlockTypeDescriptorCompatibility { MaterialBlockHeight = 20.2, MaterialBlockHeightRange = 0.5 }.IsMaterialDescriptorSettingsForbidden(null, disc));
            var cuboid = new MaterialBlockTypeDescriptorCompatibility { MaterialBlockGeometryType = "cuboidal" };
            Assert.True(cuboid.IsMaterialDescriptorSettingsForbidden(null, disc) && !cuboid.IsMaterialDescriptorSettingsForbidden(null, block));
            // With no descriptor to compare, the entry forbids nothing.
            Assert.False(byName.IsMaterialDescriptorSettingsForbidden(null, null));
        }

        // Rule: a # prefix makes a case-insensitive regular expression; the prefix goes on first use, the regex stays.
        [Fact]
        public void CompatibilityRegexIsCompiledOnceFromTheHashPrefix()
        {
            var discs = new MaterialBlockTypeDescriptorCompatibility { MaterialBlockDescriptor = "#DISC\\d+", MaterialBlockGeometryType = "#cyl" };
            // Disc98HT passes although DISC\d+ covers only part of its name and "cyl" only part of
            // its geometry type, so a match anywhere in the text counts.
            Assert.False(discs.IsMaterialDescriptorSettingsForbidden(null, D("Disc98HT")));
            // The first call has removed the # from both properties.
            Assert.True(discs.MaterialBlockDescriptor == "DISC\\d+" && discs.MaterialBlockGeometryType == "cyl");
            Assert.True(discs.IsMaterialDescriptorSettingsForbidden(null, D("Block40")));
        }

        // Error path: an invalid regex is reported and the text, now without its #, is compared as a plain name.
        [Fact]
        public void InvalidCompatibilityRegexFallsBackToThePlainName()
        {
            // Renames Block40 to "Block[" so that a descriptor's name equals the text of the
            // invalid pattern.
            types = LoadTypes(Types.Replace("<MaterialDescriptor>Block40", "<MaterialDescriptor>Block["));
            var comp = new MaterialBlockTypeDescriptorCompatibility { MaterialBlockDescriptor = "#Block[" };
            // Starts at true so the assertion shows the call itself returned false.
            bool forbidden = true;
            Assert.Contains("Invalid regular expression: Block[", StdErrOf(() => forbidden = comp.IsMaterialDescriptorSettingsForbidden(Mill, D("Block["))));
            // In the fallback, "Block[" is compared as a plain name: Block[ passes and Disc98 is
            // forbidden.
            Assert.True(!forbidden && comp.IsMaterialDescriptorSettingsForbidden(Mill, D("Disc98")));
        }

        // Rule: a base entry takes the base and what derives from it; the list prefix counts only when the setting says so.
        [Fact]
        public void CompatibilityBaseTakesDerivedTypesAndPrefixNeedsTheSetting()
        {
            var onDisc = new MaterialBlockTypeDescriptorCompatibility { MaterialBlockDescriptorBase = "Disc98" };
            Assert.False(onDisc.IsMaterialDescriptorSettingsForbidden(null, D("Disc98HT")));
            Assert.True(onDisc.IsMaterialDescriptorSettingsForbidden(null, D("Block40")));
            // The descriptor is built in code with the prefix a list file name would add.
            var prefixed = new MaterialBlockTypeDescriptor { MaterialDescriptor = "Lab_Block40", MaterialBlockTypeListFileNameAddedPrefix = "Lab_", Width = 40, Height = 15 };
            var byName = new MaterialBlockTypeDescriptorCompatibility { MaterialBlockDescriptor = "Block40" };
            // By default the full name Lab_Block40 is compared, so the plain name Block40 forbids
            // it.
            Assert.True(byName.IsMaterialDescriptorSettingsForbidden(null, prefixed));
            // Config.ApplicationSettings is shared, so the finally block resets this flag for
            // later tests.
            Config.ApplicationSettings.NestingMachineCompatibilityIgnoreMaterialDescriptorPrefix = true;
            try { Assert.False(byName.IsMaterialDescriptorSettingsForbidden(null, prefixed)); }
            finally { Config.ApplicationSettings.NestingMachineCompatibilityIgnoreMaterialDescriptorPrefix = false; }
        }

        // Rule in the machine: an entry of its incompatible list forbids the blank types it matches.
        [Fact]
        public void MachineIncompatibleListForbidsMatchingBlankTypes()
        {
            var machine = new MachineDescriptor { MachineNameGeneric = "Lists" };
            machine.IncompatibleMaterialBlockTypeDescriptor.Add(new MaterialBlockTypeDescriptorCompatibility { MaterialBlockGeometryType = "Cuboidal" });
            // The second argument, the holder, is null here; only the geometry type of the list
            // entry decides.
            Assert.True(machine.IsMaterialDescriptorSettingsForbidden(D("Block40"), null) && !machine.IsMaterialDescriptorSettingsForbidden(D("Disc98"), null));
        }

        // Job allowed materials: own type and name, the accepted list (base entries added), the filter; unnamed passes.
        [Fact]
        public void AllowedMaterialsFollowTypeAcceptedListAndFilter()
        {
            MaterialBlockTypeDescriptor disc = D("Disc98"), ht = D("Disc98HT");
            // The name is used as both of the first two arguments; mat(null) gives an unnamed
            // material.
            Func<string, ConstructionMaterial> mat = s => new ConstructionMaterial(s, s, null, null);
            Assert.True(disc.IsConstructionMaterialAllowed(mat("HT25")));     // default filter "HT.*"
            Assert.True(disc.IsConstructionMaterialAllowed(mat("Zr")) && disc.IsConstructionMaterialAllowed(mat(null)));
            Assert.False(disc.IsConstructionMaterialAllowed(mat("PMMA")));
            // Ti comes from Disc98HT itself and Zr from its base, Disc98.
            Assert.Equal(new[] { "Ti", "Zr" }, ht.ConstructionMaterialsAccepted);
            Assert.True(ht.IsConstructionMaterialAllowed(mat("ht3")) && ht.IsConstructionMaterialAllowed(mat("Disc98HT")));  // own filter, any case; own name
            // HT25 fails HT\d$ because one digit must end the name. Disc98HT's own filter replaces
            // the base's default.
            Assert.False(ht.IsConstructionMaterialAllowed(mat("HT25")));
            // All materials must pass, so an empty list is allowed.
            Assert.True(ht.AreConstructionMaterialsAllowed(new List<ConstructionMaterial> { mat("Ti"), mat("Zr") }) && ht.AreConstructionMaterialsAllowed(new List<ConstructionMaterial>()));
            Assert.False(ht.AreConstructionMaterialsAllowed(new List<ConstructionMaterial> { mat("Ti"), mat("PMMA") }));
        }

        // Error path: an invalid filter is reported and allows only exact names; the next use builds the default filter.
        [Fact]
        public void InvalidMaterialFilterFallsBackToTheDefault()
        {
            MaterialBlockTypeDescriptor block = D("Block40");
            bool first = true;
            // PMMA2 is not an exact allowed name, so the first call refuses it and the message
            // quotes the bad filter.
            Assert.Contains("ConstructionMaterialFilterRegex=[", StdErrOf(() => first = block.IsConstructionMaterialAllowed(new ConstructionMaterial("PMMA2", null, null, null))));
            // The second call, with the default filter now built, allows PMMA2.
            Assert.True(!first && block.IsConstructionMaterialAllowed(new ConstructionMaterial("PMMA2", null, null, null)));
        }

        // Job per-descriptor parameters: own values win over the base's, the rest is inherited, unset ones use the defaults.
        [Fact]
        public void DescriptorParametersOverrideInheritAndFallBack()
        {
            MaterialBlockTypeDescriptor disc = D("Disc98"), ht = D("Disc98HT");
            // Expected values: Disc98's own 2, Disc98HT's own 3, and 1 for the empty-space
            // minimum, which Disc98HT inherits from Disc98.
            Assert.Equal(new double?[] { 2, 3, 1 }, new[] { disc.GetNestingParam(NestingParam.ScaleFactorInputDecimals),
                ht.GetNestingParam(NestingParam.ScaleFactorInputDecimals), ht.GetNestingParam(NestingParam.MaterialEmptySpaceMinSlider) });
            // Neither descriptor sets this parameter, so the plain getter gives null.
            Assert.Null(ht.GetNestingParam(NestingParam.RemoveMaterialAxisOffset_Abutment));
            Assert.Equal(Nesting.DefaultNestingParameters[NestingParam.RemoveMaterialAxisOffset_Abutment], ht.GetNestingParamOrDefault(NestingParam.RemoveMaterialAxisOffset_Abutment));
            // Clearing Disc98HT's own value with null leaves the module default as the result the
            // test expects.
            ht.OverwriteNestingParamForThisDescriptor(NestingParam.ScaleFactorInputDecimals, null);
            Assert.Equal(Nesting.DefaultNestingParameters[NestingParam.ScaleFactorInputDecimals], ht.GetNestingParamOrDefault(NestingParam.ScaleFactorInputDecimals));
        }

        // Job per-descriptor parameters as the module reads them: through the blank's type, with the axis offsets held at the empty-space minimum.
        [Fact]
        public void NestingReadsParametersThroughTheBlankType()
        {
            // MaterialBlockTypeProvider is static; the finally block puts the shipped provider
            // back.
            MaterialBlockTypeProvider shipped = Nesting.MaterialBlockTypeProvider;
            Nesting.MaterialBlockTypeProvider = LoadTypes(Types);
            try
            {
                using (var blank = new MaterialBlock(nesting, 98, double.NaN, 20, false, MaterialBlockGeometryType.Cylindrical))
                {
                    // A generic blank with no descriptor name reads the module default, not
                    // Disc98's 2.
                    Assert.Equal(Nesting.DefaultNestingParameters[NestingParam.ScaleFactorInputDecimals], Nesting.GetNestingParameterOrDefault(NestingParam.ScaleFactorInputDecimals, blank));
                    blank.MaterialDescriptor = "Disc98HT";
                    // Naming the descriptor switches the blank to Disc98HT's own value of 3.
                    Assert.Equal(3, Nesting.GetNestingParameterOrDefault(NestingParam.ScaleFactorInputDecimals, blank));
                    // No descriptor sets this offset, yet it reads 1, the empty-space minimum
                    // Disc98HT inherits.
                    Assert.Equal(1, Nesting.GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_Abutment, blank));
                    blank.MaterialDescriptorInstance.OverwriteNestingParamForThisDescriptor(NestingParam.RemoveMaterialAxisOffset_Abutment, 4);
                    // An own value of 4 is above that minimum and comes through as set.
                    Assert.Equal(4, Nesting.GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_Abutment, blank));
                }
            }
            finally { Nesting.MaterialBlockTypeProvider = shipped; }
        }

        // Error paths of the list: a missing base and a base cycle stop the load.
        [Fact]
        public void MissingOrCircularBaseStopsTheLoad()
        {
            Assert.Contains("missing base Nope", Assert.Throws<DentalNestingConfigurationException>(() => LoadTypes(Types.Replace(@"Base=""Disc98""", @"Base=""Nope"""))).Message);
            // Disc98 now derives from Disc98HT, which derives from Disc98, so the base chain
            // closes on itself.
            string cycle = Types.Replace("<MaterialBlockTypeDescriptor><MaterialDescriptor>Disc98<", @"<MaterialBlockTypeDescriptor Base=""Disc98HT""><MaterialDescriptor>Disc98<");
            Assert.Contains("is its own base", Assert.Throws<DentalNestingConfigurationException>(() => LoadTypes(cycle)).Message);
        }

        // Job HolderManager (its file holds the machine tools): slots are equal by id, display falls back to the id.
        [Fact]
        public void ToolSlotsCompareByIdAndShowTheIdWithoutDisplay()
        {
            var a = new MachineToolSlot { Id = "7" };
            // Display is ignored in equality, Equals accepts the id string, and without a Display
            // the slot shows its id.
            Assert.True(a == new MachineToolSlot { Id = "7", Display = "T7" } && a.Equals("7") && a.Display == "7");
            // A slot without an id equals null; one with an id does not.
            Assert.True(!a.Equals((object)null) && new MachineToolSlot().Equals((object)null));
            // Each read of Unknown gives a new instance, and these instances compare equal.
            Assert.True(!ReferenceEquals(MachineToolSlot.Unknown, MachineToolSlot.Unknown) && MachineToolSlot.Unknown == MachineToolSlot.Unknown);
        }

        // Job HolderManager: a tool read from XML gets its slot from <number>; a clone is deep and the same tool; length falls back.
        [Fact]
        public void ToolFromXmlClonesDeeplyAndComparesBySize()
        {
            const string xml = @"<tool><type>ball</type><diameter>2</diameter><flute_length>8</flute_length><shaft_length>12</shaft_length><name>B2</name>
<number>3</number><arbor><point num=""0"" width=""0"" height=""1"" /><point num=""1"" width=""8"" height=""1"" /></arbor></tool>";
            var tool = (MachineTool)new XmlSerializer(typeof(MachineTool)).Deserialize(new StringReader(xml));
            // The slot id comes from number. Length reads 20, which is flute_length 8 plus
            // shaft_length 12, while IsLengthDefined stays false because the XML gives no length.
            Assert.True(tool.MachineSlot.Id == "3" && tool.Length == 20 && !tool.IsLengthDefined);
            int notified = 0;
            // Counts change notifications on the original, so edits to the copy must not raise
            // them there.
            tool.PropertyChanged += (s, e) => notified++;
            var copy = (MachineTool)tool.Clone();
            copy.MachineSlotId = "4"; copy.Arbor[1].Height = 1.5; copy.Name = "other";
            // The original keeps its slot and its arbor point, so the clone holds its own arbor
            // list.
            Assert.True(notified == 0 && tool.MachineSlotId == "3" && tool.Arbor[1].Height == 1);
            Assert.False(copy.IsSameMachineTool(tool, false));
            // Puts the arbor back and sets the length explicitly; name and slot still differ.
            copy.Arbor[1].Height = 1; copy.Length = 20;
            // With the sizes equal, the loose comparison matches; passing true adds a check the
            // copy fails.
            Assert.True(copy.IsSameMachineTool(tool, false) && !copy.IsSameMachineTool(tool, true));
        }

        // Rule: a tool file under the program folder is the maker's; one elsewhere, or none, the customer's.
        [Fact]
        public void ToolFilesOutsideTheProgramFolderAreTheCustomers()
        {
            // The cast reaches the settable AppDir; the original value is restored in finally.
            var settings = (DentalConfig.ApplicationSettingsProviderBase)(object)Config.ApplicationSettings;
            string appDir = settings.AppDir;
            var tool = new MachineTool { MachineToolFile = files.Write("B2.machinetool", "<tool/>") };
            try
            {
                // The program folder becomes a subfolder the tool file is not in, so the tool is
                // the customer's, as is a tool with no file.
                settings.AppDir = Path.Combine(files.Dir, "app");
                Assert.True(tool.IsCustomerUserConfigurableTool && new MachineTool().IsCustomerUserConfigurableTool);
                // The scratch folder now is the program folder and holds the tool file, so the
                // tool is the maker's.
                settings.AppDir = files.Dir;
                Assert.False(tool.IsCustomerUserConfigurableTool);
                Assert.False(new MachineTool { MachineToolFile = files.Write("B2.xml", "<tool/>") }.IsCustomerUserConfigurableTool);
            }
            finally { settings.AppDir = appDir; }
        }

        // Job LoadMaterialBlock's .dentalNesting route: the scene is read; one without blank is refused with the module's message.
        [Fact]
        public void DentalNestingFileWithoutBlankIsRefused()
        {
            string file = Path.Combine(files.Dir, "empty.dentalNesting");
            // Saves the fresh nesting, which has no blank, as the file to load.
            new NestingFile(nesting).Serialize(file);
            // Starts as a string so the check below shows that LoadMaterialBlock returned null.
            object loaded = "not run";
            string errors = StdErrOf(() => loaded = nesting.LoadMaterialBlock(file, null, null));
            Assert.True(loaded == null && nesting.MaterialBlock == null);
            Assert.Contains("No Material Block found in " + file, errors);
        }
    }
}
