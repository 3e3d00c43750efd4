/*
 * Exercises the CNC interop classes and the calculation-preparation helpers of RunCNCSettings,
 * CNCStrategyDescriptor, RunCNCConstruction and Nesting, all with no material blank loaded. Most
 * tests first call the example program's Configure with the config folder beside the test
 * assembly, and later reads such as RunCNCProcess.MachineDescriptors depend on that call. Because
 * that state is static, the "Nesting statics" collection keeps these tests from running in
 * parallel with the other classes that share it. ReadSettings builds settings from inline XML,
 * Strategy builds strategy descriptors from name pairs, and TestFiles supplies a temporary
 * directory that is disposed when each test ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DentalBaseDotNet;
using DentalData;
using DentalNesting.InterOp;
using Xunit;

namespace DentalNesting.Tests.Cnc
{
    /// <summary>Issue 12: the interop base services and the preparation of a CNC calculation, where they run without a blank.</summary>
    [Collection("Nesting statics")]
    public class CncTests
    {
        /// <summary>
        /// The config folder sits in the build output next to the compiled test assembly, not in
        /// the source tree, so the configuration the tests see is the copy placed there.
        /// </summary>
        static readonly string ConfigFolder = Path.Combine(Path.GetDirectoryName(typeof(CncTests).Assembly.Location), "config");

        /// <summary>
        /// Deserializes through the serializer that the configuration base hands out for this type.
        /// Results such as the InterOpPath cleanup checked below therefore match what that
        /// serializer gives, not what a plain XmlSerializer would give.
        /// </summary>
        internal static RunCNCSettings ReadSettings(string xml)
        {
            XmlSerializer xs = DentalConfig.ConfigBase.GetXmlSerializer(typeof(RunCNCSettings));
            using (var r = new StringReader(xml)) return (RunCNCSettings)xs.Deserialize(r);
        }

        /// <summary>
        /// Configure must run before CreateNesting so the nesting is built on the example's
        /// settings. The log writer goes to CreateNesting, and the caller owns and disposes the
        /// returned nesting.
        /// </summary>
        static Nesting HostNesting(TextWriter log)
        {
            DentalNestingExample.Program.Configure(ConfigFolder);
            return DentalNestingExample.Program.CreateNesting(log);
        }

        /// <summary>
        /// Adds one parameter selection per pair. The tuple's first item names the selection and
        /// the second names its only parameter, which also becomes LastSelection. For example,
        /// Strategy(("ImmediateMilling", "on")) gives a selection "ImmediateMilling" whose last
        /// selection is a parameter named "on". Strategy() gives a descriptor with no selections.
        /// </summary>
        static CNCStrategyDescriptor Strategy(params (string selection, string value)[] sels)
        {
            var s = new CNCStrategyDescriptor { StrategyName = "S" };
            foreach (var (name, value) in sels)
            {
                var p = new CNCStrategyParameter { Name = value };
                var sel = new CNCStrategyParameterSelection { Name = name };
                sel.StrategyParameters.Add(p);
                // LastSelection is the very object placed in StrategyParameters, so later tests
                // can compare selections by reference with Assert.Same.
                sel.LastSelection = p;
                s.StrategyParameterSelections.Add(sel);
            }
            return s;
        }

        // --- Interop base services ---

        [Fact]
        public void ShippedMachineHasNoInteropAndTheBaseInteropOffersNoService()
        {
            DentalNestingExample.Program.Configure(ConfigFolder);
            // Assert.Single fails unless the shipped configuration describes exactly one machine.
            MachineDescriptor machine = Assert.Single(RunCNCProcess.MachineDescriptors);
            Assert.Null(machine.NestingInteropInterface);            // runcncsettings.xml names no interop class
            Assert.Null(RunCNCProcess.NestingInteropInterfacesWithFileImport);

            var settings = ReadSettings("<RunCNCSettings><Name>I1</Name></RunCNCSettings>");
            // The interop is built with a zero handle and settings whose XML has no
            // CNCInteropSettings element.
            var interop = new NestingInterop1(IntPtr.Zero, settings);
            // The constructor gives settings without interop part one and copies the DLL flag into it.
            Assert.Same(settings.CNCInteropSettings, interop.CNCInteropSettings);
            Assert.True(interop.CNCInteropSettings.InterOpIsDllBased);
            // Each query on this interop returns null or false, and IsAvailable is false.
            Assert.Null(interop.QueryMachineDescriptors());
            Assert.False(interop.ImportExternalFile("in.stl", "out.stl", NestingInteropInterface.ImportExternalToothFileParams.Default));
            Assert.False(interop.IsMachineConfigurable(machine, true));
            Assert.False(interop.IsMachineToolSetConfigurable(machine, true));
            Assert.False(interop.IsAvailable);
            // Killing a run that was never started returns without throwing. Starting a run
            // instead throws InvalidOperationException.
            interop.KillProcessAsync(new RunCNCProcess());
            Assert.Throws<InvalidOperationException>(() => interop.RunCNCInterop(new RunCNCProcess()));
        }

        [Fact]
        public void Interop2KillIgnoresRunsItDidNotStartAndToolSetCheckRejectsForeignMachines()
        {
            var interop = new NestingInterop2(IntPtr.Zero, ReadSettings("<RunCNCSettings/>"));
            // Both a null process and one this interop did not start are accepted without an
            // exception.
            interop.KillProcessAsync(null);
            interop.KillProcessAsync(new RunCNCProcess());
            // A null machine yields false rather than an exception.
            Assert.False(interop.IsMachineToolSetConfigurable(null, false));
            var foreign = new MachineDescriptor { NestingInteropInterface = new NestingInterop1(IntPtr.Zero, ReadSettings("<RunCNCSettings/>")) };
            // A machine bound to a different interop instance makes the check throw a plain
            // Exception whose message is this key, not return false.
            Assert.Equal("NestingInterop2-MachineDescriptorInconsistencies", Assert.Throws<Exception>(() => interop.IsMachineToolSetConfigurable(foreign, false)).Message);
            // When the machine is bound to this same interop, the consistency check passes and
            // availability decides the result.
            var own = new MachineDescriptor { NestingInteropInterface = interop };
            Assert.False(interop.IsMachineToolSetConfigurable(own, false));    // not available
        }

        // A share path from the settings keeps its leading double backslash; doubled ones inside are collapsed.
        [Fact]
        public void InterOpPathKeepsTheLeadingDoubleBackslashOfASharePath()
        {
            // The verbatim string keeps the backslashes literal: "\\srv\share\\calc.exe" comes
            // back as "\\srv\share\calc.exe". The first pair stays and the pair before calc.exe
            // becomes one.
            var settings = ReadSettings(@"<RunCNCSettings><CNCInteropSettings><InterOpPath>\\srv\share\\calc.exe</InterOpPath></CNCInteropSettings></RunCNCSettings>");
            Assert.Equal(@"\\srv\share\calc.exe", settings.CNCInteropSettings.InterOpPath);
        }

        [Fact]
        public void StatisticsNeverThrow()
        {
            // There are no asserts: the test passes as long as none of these calls throws, whether
            // the list is null, empty, or holds a null entry, and with a null, plain or named
            // second argument.
            NestingInteropInterface.EmitStatisticsForReconstructions(null, null, "M");
            NestingInteropInterface.EmitStatisticsForReconstructions(new List<Reconstruction>(), "2", "M");
            NestingInteropInterface.EmitStatisticsForReconstructions(new List<Reconstruction> { null }, "Interop3", "M");
        }

        // --- Preparing the calculation ---

        [Fact]
        public void ConstructionsOfTheHostNestingAndOfAMissingFile()
        {
            var log = new StringWriter();
            using (Nesting nesting = HostNesting(log))
            {
                Assert.Null(RunCNCSettings.GetRunCNCConstructions(nesting));          // no parts: nothing imports here
                // The cast selects the Nesting overload. A bare null would be ambiguous, because
                // string and List<Reconstruction> overloads also exist.
                Assert.Null(RunCNCSettings.GetRunCNCConstructions((Nesting)null));
                // A path to a file that does not exist also gives null rather than throwing.
                Assert.Null(RunCNCSettings.GetRunCNCConstructions(Path.Combine(ConfigFolder, "missing.nest")));
                // An empty part list gives null as well.
                Assert.Null(RunCNCSettings.GetRunCNCConstructionForProductionUnit(new List<ToothPart>()));
            }
        }

        [Fact]
        public void AReconstructionWithoutPartsGivesNoConstruction()
        {
            DentalNestingExample.Program.Configure(ConfigFolder);
            using (var files = new TestFiles())
            using (var nesting = new Nesting(true))
            using (var crown = new Reconstruction(nesting, Start.StartTests.WriteCrown(files.Dir), false))
            {
                // A mesh read from a file has no parts (they come with the import, which names WPF types):
                // it is skipped, and the result is an empty list, not null.
                Assert.Empty(crown.PartsInGlobalCS);
                // Unlike the Nesting overload above, this overload returns an empty list when no
                // reconstruction contributes a construction.
                Assert.Empty(RunCNCSettings.GetRunCNCConstructions(new List<Reconstruction> { crown }));
            }
        }

        [Fact]
        public void ImmediateProductionFollowsMachineThenStrategyParameter()
        {
            var machine = new MachineDescriptor();
            // With a null machine the answer is false whatever the strategy holds.
            Assert.False(RunCNCSettings.IsRunCNCImmediateProduction(null, Strategy()));
            Assert.False(RunCNCSettings.IsRunCNCImmediateProduction(machine, Strategy()));         // unset machine value: no
            // When the machine value is unset, the strategy's "ImmediateMilling" selection
            // decides, and "on" counts as true.
            Assert.True(RunCNCSettings.IsRunCNCImmediateProduction(machine, Strategy(("ImmediateMilling", "on"))));
            // A "Yes" on an unrelated selection does not make production immediate when
            // ProductionIsToolPathCalculation says "No".
            Assert.False(RunCNCSettings.IsRunCNCImmediateProduction(machine, Strategy(("Finish", "Yes"), ("ProductionIsToolPathCalculation", "No"))));
            // A value that is neither a yes nor a no word is a configuration error, not false.
            Assert.Throws<DentalNestingConfigurationException>(() => RunCNCSettings.IsRunCNCImmediateProduction(machine, Strategy(("ImmediateMilling", "Maybe"))));
            machine.ProductionIsToolPathCalculation = false;
            // Once the machine value is set, it overrides the strategy: false wins over the
            // strategy's "Yes"…
            Assert.False(RunCNCSettings.IsRunCNCImmediateProduction(machine, Strategy(("ImmediateMilling", "Yes"))));
            machine.ProductionIsToolPathCalculation = true;
            // …and true gives true even for a strategy with no selections at all.
            Assert.True(RunCNCSettings.IsRunCNCImmediateProduction(machine, Strategy()));
        }

        [Fact]
        public void SettingsXmlReadsProductStrategiesAndMachines()
        {
            var s = ReadSettings("<RunCNCSettings><Name>Cam</Name><CNCProductName>Mill CAM</CNCProductName><CNCProductVersion>3.1</CNCProductVersion>"
                + "<CNCInteropSettings><ClassName>NestingInterop1</ClassName></CNCInteropSettings>"
                + "<Strategies><CNCStrategyDescriptor><StrategyName>Zr</StrategyName><MaterialType>Zirc*</MaterialType>"
                + "<ToothPartTypes>Crown</ToothPartTypes><ToothPartTypes>Crown</ToothPartTypes><ToothPartTypes>Foo</ToothPartTypes></CNCStrategyDescriptor></Strategies>"
                + "<Machines><MachineDescriptor><MachineNameGeneric>M1</MachineNameGeneric></MachineDescriptor></Machines></RunCNCSettings>");
            // Tuple equality compares all four read values in one assert.
            Assert.Equal(("Cam", "Mill CAM", "3.1", "NestingInterop1"), (s.Name, s.CNCProductName, s.CNCProductVersion, s.CNCInteropSettings.ClassName));
            Assert.Equal("M1", Assert.Single(s.Machines).MachineNameGeneric);
            CNCStrategyDescriptor zr = Assert.Single(s.StrategiesFromXmlForAll);
            // After FinishXmlDeserialization, the three XML entries Crown, Crown and Foo come out
            // as a single Crown.
            zr.FinishXmlDeserialization();
            Assert.Equal(ToothPartType.Crown, Assert.Single(zr.ToothPartTypes));   // duplicate and unknown names dropped
            // The material type "Zirc*" acts as a pattern: "Zirconia" matches and "PMMA" does not,
            // while an empty material name is accepted.
            Assert.True(zr.IsValidMaterialType("Zirconia"));
            Assert.False(zr.IsValidMaterialType("PMMA"));
            Assert.True(zr.IsValidMaterialType(""));
        }

        [Fact]
        public void StrategyValidityForMachineMaterialAndPartTypes()
        {
            var s = new CNCStrategyDescriptor { StrategyName = "Wet", WaterCooling = true, ToothPartTypes = new List<ToothPartType> { ToothPartType.Crown } };
            // A null machine gives null, meaning undecided, rather than false.
            Assert.Null(s.IsValidForMachine(null, null));
            // A strategy that needs water cooling is invalid on a machine without it and valid on
            // one that has it.
            Assert.False(s.IsValidForMachine(new MachineDescriptor { HasWaterCooling = false }, null));
            Assert.True(s.IsValidForMachine(new MachineDescriptor { HasWaterCooling = true }, null));
            // A null material descriptor is not guarded and surfaces as a NullReferenceException.
            Assert.Throws<NullReferenceException>(() => s.IsValidMaterialDescriptor(null));
            // Every requested part type must be in the strategy's list. {Crown} passes, and
            // {Crown, Bridge} fails because Bridge is not listed.
            Assert.True(s.IsCompatibleToothPartTypeList(new HashSet<ToothPartType> { ToothPartType.Crown }));
            Assert.False(s.IsCompatibleToothPartTypeList(new HashSet<ToothPartType> { ToothPartType.Crown, ToothPartType.Bridge }));
            // An empty set is rejected, yet a null set on a descriptor with no part types is
            // accepted.
            Assert.False(s.IsCompatibleToothPartTypeList(new HashSet<ToothPartType>()));
            Assert.True(new CNCStrategyDescriptor().IsCompatibleToothPartTypeList(null));
        }

        [Fact]
        public void ParameterSelectionIsRestoredByName()
        {
            // The strategy's "Finish" selection starts on "Fine" and gains a second parameter
            // "Coarse".
            var s = Strategy(("Finish", "Fine"));
            var sel = s.StrategyParameterSelections[0];
            var coarse = new CNCStrategyParameter { Name = "Coarse" };
            sel.StrategyParameters.Add(coarse);
            var old = Strategy(("Finish", "Coarse"), ("Other", "x"));
            // The older selections choose "Coarse" as a default only, and also include "Other",
            // which the new strategy lacks.
            old.StrategyParameterSelections[0].LastSelectionIsDefaultOnly = true;
            // Matching goes by name. "Finish" picks up this strategy's own "Coarse" object (not
            // the one from the old list) together with the default-only flag, and the unmatched
            // "Other" is skipped without an error.
            s.SelectCNCStrategyParameterSelectionByReferenceOrName(old.StrategyParameterSelections);
            Assert.Same(coarse, sel.LastSelection);
            Assert.True(sel.LastSelectionIsDefaultOnly);
            // A null list leaves the current selection as it is.
            s.SelectCNCStrategyParameterSelectionByReferenceOrName(null);
            Assert.Same(coarse, sel.LastSelection);
        }

        // With constructions given, a parameter needing a collet the machine has not selected is not the default.
        [Fact]
        public void DefaultForConstructionsSkipsAParameterWhoseColletDoesNotFitTheMachine()
        {
            // Collet A is the machine's default (IsDefault = 1), and B is merely listed.
            var machine = new MachineDescriptor { ColletTypes = { new MachineColletType { Keyword = "A", IsDefault = 1 }, new MachineColletType { Keyword = "B" } } };
            var onB = new CNCStrategyParameter { Name = "OnB", ColletTypeKeywordRequired = "B" };
            var onA = new CNCStrategyParameter { Name = "OnA", ColletTypeKeywordRequired = "A" };
            var sel = new CNCStrategyParameterSelection { StrategyParameters = { onB, onA } };
            // OnB comes first in the list, but OnA is returned because its collet A matches the
            // machine's default.
            Assert.Same(onA, sel.GetDefault(new List<RunCNCConstruction> { new RunCNCConstruction() }, machine));
        }

        // --- RunCNCConstruction helpers on the CNC files of a blank ---

        [Fact]
        public void CncFilesOnDiscMarkTheirConstructionsAsDone()
        {
            using (var files = new TestFiles())
            {
                // The block path names a file that is never written. Only its directory and the
                // blank identifiers take part in the lookup.
                string block = Path.Combine(files.Dir, "case.xml");
                string cnc = files.Write("same.cnc", "G0");
                // The .cncInfo shares the base name "same" with the .cnc file. It describes blank
                // type Zr with block B1 and lists construction g1.
                files.Write("same.cncInfo", "<?xml version=\"1.0\" encoding=\"utf-8\"?><CNCInformation><blank><type>Zr</type><MaterialBlockID>B1</MaterialBlockID></blank>"
                    + "<Constructions><Construction><NestingConstructionGUID>g1</NestingConstructionGUID></Construction></Constructions></CNCInformation>");
                var done = new RunCNCConstruction { NestingConstructionGUID = "g1", CNCInfoString = "old" };
                var open = new RunCNCConstruction { NestingConstructionGUID = "g2", IgnoreDuringCalculation = true, CNCInfoString = "old" };
                var list = new List<RunCNCConstruction> { done, open };
                // Because g1 is in the info and B1/Zr match, same.cnc is found. Block B2 finds
                // nothing, and a null list gives an empty result, not null.
                Assert.Equal(new[] { cnc }, RunCNCConstruction.FindCNCFilesWithInfosThatContainRunCNCConstructions(list, block, "B1", "Zr", null));
                Assert.Empty(RunCNCConstruction.FindCNCFilesWithInfosThatContainRunCNCConstructions(list, block, "B2", "Zr", null));
                Assert.Empty(RunCNCConstruction.FindCNCFilesWithInfosThatContainRunCNCConstructions(null, block, "B1", "Zr", null));

                // The flag and info string are set from the files found for B1/Zr.
                RunCNCConstruction.SetIgnoreDuringCalculationByCNCFilesFromDisc(list, block, "B1", "Zr", true, null);
                // g1 is in the file, so it is marked as done and gets the .cnc base name "same" as
                // its info string.
                Assert.Equal((true, "same"), (done.IgnoreDuringCalculation, done.CNCInfoString));
                // g2 is in no file, so its earlier true flag and "old" string are reset to false
                // and null.
                Assert.Equal((false, (string)null), (open.IgnoreDuringCalculation, open.CNCInfoString));
            }
        }

        [Fact]
        public void RemovingConstructionsNeedsAMeshAndAUsableNid()
        {
            // Each call hits a case the test expects to return false: a null object, an empty
            // list, NID -1, a construction that is ignored while the last argument is true, and an
            // object without parts.
            Assert.False(RunCNCConstruction.RemoveConstructionsFromRawFileThatAreNotInList(null, new List<RunCNCConstruction> { new RunCNCConstruction() }, false));
            using (var vo = new ViewerObject())
            {
                Assert.False(RunCNCConstruction.RemoveConstructionsFromRawFileThatAreNotInList(vo, new List<RunCNCConstruction>(), false));
                Assert.False(RunCNCConstruction.RemoveConstructionsFromRawFileThatAreNotInList(vo, new List<RunCNCConstruction> { new RunCNCConstruction { NID = -1 } }, false));
                Assert.False(RunCNCConstruction.RemoveConstructionsFromRawFileThatAreNotInList(vo, new List<RunCNCConstruction> { new RunCNCConstruction { NID = 1, IgnoreDuringCalculation = true } }, true));
                Assert.False(RunCNCConstruction.RemoveConstructionsFromRawFileThatAreNotInList(vo, new List<RunCNCConstruction> { new RunCNCConstruction { NID = 1 } }, false)); // no parts in it
            }
        }

        // --- The nesting's CNC flags without a blank ---

        [Fact]
        public void WithoutABlankTheCncFlagsClearAndNoCncFileIsShown()
        {
            var log = new StringWriter();
            using (Nesting nesting = HostNesting(log))
            using (var files = new TestFiles())
            using (var crown = new Reconstruction(nesting, Start.StartTests.WriteCrown(files.Dir), false))
            using (var sim = new ViewerObject())
            {
                Assert.Null(nesting.MaterialBlock);
                // Without a blank, refreshing the flags and clearing the markers must not throw,
                // and clearing twice shows that a second clear on already-clear state is harmless.
                nesting.RefreshIsInCNCFileFlags();
                nesting.ClearCNCCollisionMarkers();
                nesting.ClearCNCCollisionMarkers();
                // With no blank there is no CNC file to show for the crown.
                Assert.False(nesting.ShowCNCFileForConstruction(crown, false));
                // Registration succeeds once. A second registration of the same crown and a null
                // viewer object both give false.
                Assert.True(nesting.CNCFileSimulationRegisterReconstruction(sim, crown));
                Assert.False(nesting.CNCFileSimulationRegisterReconstruction(sim, crown));
                Assert.False(nesting.CNCFileSimulationRegisterReconstruction(null, crown));
            }
        }
    }
}
