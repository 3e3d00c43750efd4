/*
 * Tests of the premill abutment checks. They check whether a part's implant can be milled from a
 * premill blank, how a CAM descriptor or an imported name is matched to an implant configuration,
 * and how a remembered CAM import mapping is kept in the registry. The constructor adds a one-type
 * library to the shared ImplantLibrary, with subtypes s1 (with interface) and s2 (no interface,
 * premill height 4), plus a machine with one premill holder. Dispose removes that entry, clears
 * the registry value and resets each premill setting before the base reset. Part builds a box
 * carrying an imported part's mesh data, Rec wraps it in a Reconstruction, and Reason expects the
 * library check to fail and returns its reason key.
 */
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalNesting.Tests.Parameters
{
    public class PremillAbutmentTests : NestingStaticsTest
    {
        /// <summary>
        /// Registry key of the CAM import mapping and the value name written under it; Dispose
        /// writes null there to clear it.
        /// </summary>
        const string MappingKey = @"Software\DentalCAD\CAMMachinePropertyCache\CAMImportPremillMapping", CamImport = "Vendor 4.1";
        /// <summary>
        /// Kept so Dispose can remove exactly this entry from the static library list.
        /// </summary>
        readonly ImplantLibraryEntry lib;
        /// <summary>A machine whose one holder takes premill blanks of negative type (these need a known premill height).</summary>
        readonly MachineDescriptor machine = new MachineDescriptor();

        public PremillAbutmentTests()
        {
            // The keywords sysA, t1, s1 and s2 join with colons into the CAM descriptors the tests
            // use, such as sysA:t1:s2.
            var type = new ImplantTypeConfig { Keyword = "t1", DisplayInformation = "Type 1" };
            type.PartFileNames[ToothPartType.JuntionGeometry1] = "t1.stl";
            type.SubtypeConfig.Add(new ImplantSubtypeConfig { Keyword = "s1", DisplayInformation = "Short", IsWithInterface = true });
            type.SubtypeConfig.Add(new ImplantSubtypeConfig { Keyword = "s2", DisplayInformation = "Long", IsWithInterface = false, PremillHeight = 4 });
            // The library folder is the test's temporary folder, so t1.stl exists there only after
            // WriteInterfaceFile.
            lib = new ImplantLibraryEntry { Keyword = "sysA", DisplayInformation = "System A", FullDirectoryName = Files.Dir, AxisOcclusal = Vec3.AxisZ, PremillAbutmentColliderFilename = "collider.stl" };
            lib.TypeConfig.Add(type);
            ImplantLibrary.Entries.Add(lib);
            machine.MaterialHolderDescriptors.Add(new MachineMaterialHolderConfiguration { MachineHolderConfigurationName = "Premill", PremillAbutmentType = -1 });
            // Without this setting every check stops at its first step.
            Settings.NestingSupportPremillAbutments = true;
        }

        public override void Dispose()
        {
            ImplantLibrary.Entries.Remove(lib);
            new DentalConfig.RegistryEditorBase(MappingKey).SetString(CamImport, null);
            // Each chained assignment sets both settings of the pair to false.
            Settings.NestingSupportPremillAbutments = Settings.NestingPremillAutoSelectFirstSubtypeIfMissingOrDoesntMatch = false;
            Settings.NestingSupportPremillAbutmentsOnlyIfImplantLibraryHasIsWithInterfaceEqualToFalse = Settings.NestingSupportPremillAbutmentsOnlyIfImplantLibraryHasInterfaceFileName = false;
            Settings.NestingSupportPremillAbutmentsAllowCAMImportHistoryMapping = Settings.NestingSupportPremillAbutmentsAllowCAMImportHistoryMappingPrefer = false;
            base.Dispose();
        }

        /// <summary>An imported part as the readers leave it: one sub-object with its implant data.</summary>
        ViewerObject Part(string implantDescriptor, string camDescriptor = null, string camName = null)
        {
            // A 4 x 4 x 8 box from the origin; the preform test expects its top corner (4, 4, 8)
            // to stay put.
            var box = MeshFactoryDotNet.CreateBox(nesting.Scene, new ABox3(Vec3.Zero, new Vec3(4, 4, 8)));
            // Keys ending in _0 belong to sub-object 0 of the single sub-object declared here.
            box.SetMeshData_Int("SubObject_Count", 1);
            box.SetMeshData_String("SubObject_ImplantDescriptor_0", implantDescriptor);
            // The implant matrix sits at (2, 2, 0), the centre of the box's bottom face.
            box.SetMeshData_Matrix4("SubObject_ImplantMatrixFromFile_0", Matrix4.Translation(new Vec3(2, 2, 0)));
            box.SetMeshData_String("SubObject_CAMImportImplant_ImplantDescriptor_0", camDescriptor);
            box.SetMeshData_String("SubObject_CAMImportImplant_ImplantDescriptorName_0", camName);
            return box;
        }

        Reconstruction Rec(string implantDescriptor) => new Reconstruction(nesting, new List<ViewerObject> { Part(implantDescriptor) });

        /// <summary>
        /// Uses the machine-descriptor overload, so no machine has to be selected on the nesting.
        /// </summary>
        static string Reason(MachineDescriptor md, Reconstruction rec)
        {
            string reason = null;
            Assert.False(PremillAbutments.IsPremillAbutmentLibrarySupported(md, rec, ref reason));
            return reason;
        }

        /// <summary>
        /// A minimal ASCII STL that gives type t1's JuntionGeometry1 part a file on disk.
        /// </summary>
        void WriteInterfaceFile() => TestFiles.WriteJoined(Files.Dir, "t1.stl", "solid t1\nendsolid t1\n");

        /// <summary>
        /// The reason given once every earlier check has passed.
        /// </summary>
        const string NoBlankType = "ErrorCreatePremillAbutmentMaterialDescriptorInstanceForImplantDescriptor";

        [Fact]
        public void ThePartPassesTheNestingsMachineAndTheLibraryAndStopsAtTheBlankTypes()
        {
            using (var rec = Rec("sysA:t1:s2"))
            {
                string reason = null;
                // The nesting overload first needs a machine selected on the nesting.
                Assert.False(PremillAbutments.IsPremillAbutmentLibrarySupported(nesting, rec, ref reason));
                Assert.Equal("ErrorNestingMachineNotSelected", reason);
                nesting.SetCurrentMachineDescriptor(machine, false);
                // No premill blank type can be loaded here (README), so the search for one is the last step.
                Assert.False(PremillAbutments.IsPremillAbutmentLibrarySupported(nesting, rec, ref reason));
                Assert.Equal(NoBlankType, reason);
            }
        }

        [Fact]
        public void TheSettingTheMachineAndThePartsImplantDescriptorAreCheckedFirst()
        {
            // plain has no implant descriptor, and sysB names no library entry.
            using (var plain = Rec(null))
            using (var unknown = Rec("sysB:t1"))
            {
                Settings.NestingSupportPremillAbutments = false;
                // Each failure hides the later ones, so this pins the order: setting, machine
                // holders, part descriptor, then library lookup.
                Assert.Equal("ErrorNestingSupportPremillAbutmentsDisabled", Reason(machine, plain));
                Settings.NestingSupportPremillAbutments = true;
                Assert.Equal("ErrorIsPremillAbutmentSupportInThisMachineOrAnyOfItsHolders", Reason(new MachineDescriptor(), plain));
                Assert.Equal("ErrorNoImplantDescriptorFromObject", Reason(machine, plain));
                Assert.Equal("ErrorNoCAMDescriptorForSelectedToImplantConfig", Reason(machine, unknown));
            }
        }

        [Fact]
        public void LibraryRulesAskForAPremillHeightAndWhereSetForNoInterfaceAndAnInterfaceFile()
        {
            using (var rec = Rec("sysA:t1:s1"))
            {
                // s1 has no premill height and the library has none, which the negative holder
                // type needs; a library height of 3 fills the gap.
                Assert.Equal("ErrorIsPremillAbutmentLibrarySupportedInThisImplantConfig", Reason(machine, rec));
                lib.PremillHeight = 3;
                Assert.Equal(NoBlankType, Reason(machine, rec));
                Settings.NestingSupportPremillAbutmentsOnlyIfImplantLibraryHasIsWithInterfaceEqualToFalse = true;
                // The no-interface rule rejects s1 because its IsWithInterface is true.
                Assert.Equal("ErrorIsPremillAbutmentLibrarySupportedInThisImplantConfig", Reason(machine, rec));
                Settings.NestingSupportPremillAbutmentsOnlyIfImplantLibraryHasIsWithInterfaceEqualToFalse = false;
                Settings.NestingSupportPremillAbutmentsOnlyIfImplantLibraryHasInterfaceFileName = true;
                // The interface-file rule fails until t1.stl exists in the library folder.
                Assert.Equal("ErrorNoInterfaceFileName", Reason(machine, rec));
                WriteInterfaceFile();
                Assert.Equal(NoBlankType, Reason(machine, rec));
            }
        }

        [Fact]
        public void CamDescriptorsFindTheirSelectionAndIncompleteOnesTakeTheFirstSubtypeTheMachineSupports()
        {
            // An exact descriptor finds its subtype. Without auto-select, a descriptor lacking its
            // subtype finds nothing.
            Assert.Equal("sysA:t1:s1", PremillAbutments.FindImplantConfigByCAMDescriptor("sysA:t1:s1", machine).CAMDescriptorForSelected);
            Assert.Null(PremillAbutments.FindImplantConfigByCAMDescriptor("sysA:t1", machine));
            Settings.NestingPremillAutoSelectFirstSubtypeIfMissingOrDoesntMatch = true;
            // With auto-select, sysA:t1 takes s2, the first subtype the machine's negative holder
            // type accepts because it has a premill height. With no machine, the unmatched s9
            // takes the first subtype, s1.
            Assert.Equal("sysA:t1:s2", PremillAbutments.FindImplantConfigByCAMDescriptor("sysA:t1", machine).CAMDescriptorForSelected);
            Assert.Equal("sysA:t1:s1", PremillAbutments.FindImplantConfigByCAMDescriptor("sysA:t1:s9", null).CAMDescriptorForSelected);
            // An unknown library gives null even with auto-select.
            Assert.Null(PremillAbutments.FindImplantConfigByCAMDescriptor("sysB:t1", machine));
        }

        [Fact]
        public void SuggestionTakesTheImplantDescriptorElseAUniqueDisplayNameWithAnInterfaceFile()
        {
            using (var direct = Part("sysA:t1:s2"))
            using (var imported = Part(null, CamImport, " long "))
            {
                // A part carrying its implant descriptor is matched directly.
                Assert.Equal("sysA:t1:s2", PremillAbutments.SuggestImplantConfigForPremillReconstructionMatching(direct, machine).CAMDescriptorForSelected);
                // The imported name " long " matches subtype Long with spaces and case ignored,
                // but only once the interface file exists.
                Assert.Null(PremillAbutments.SuggestImplantConfigForPremillReconstructionMatching(imported, machine));
                WriteInterfaceFile();
                Assert.Equal("sysA:t1:s2", PremillAbutments.SuggestImplantConfigForPremillReconstructionMatching(imported, machine).CAMDescriptorForSelected);
            }
        }

        [Fact]
        public void TheRememberedMappingIsUsedWhenNamesDoNotDecideOrWhenPreferred()
        {
            // The configuration the mapping will remember, looked up by its descriptor.
            var s1 = ImplantLibrary.CAMDescriptorForSelectedToImplantConfig("sysA:t1:s1");
            var mapping = new DentalConfig.RegistryEditorBase(MappingKey);
            using (var unnamed = Part(null, CamImport))
            using (var named = Part(null, CamImport, "Long"))
            {
                // With mapping disallowed, nothing is written to the registry.
                PremillAbutments.SetCAMImportHistoryMapping(unnamed, s1);
                Assert.Null(mapping.GetString(CamImport));
                Settings.NestingSupportPremillAbutmentsAllowCAMImportHistoryMapping = true;
                PremillAbutments.SetCAMImportHistoryMapping(unnamed, s1);
                Assert.Equal("sysA:t1:s1", mapping.GetString(CamImport));
                // The stored mapping decides for a part with no implant descriptor and no name.
                Assert.Equal("sysA:t1:s1", PremillAbutments.SuggestImplantConfigForPremillReconstructionMatching(unnamed, machine).CAMDescriptorForSelected);
                WriteInterfaceFile();
                // A name that matches, now that the interface file exists, wins over the mapping
                // unless the prefer setting is on.
                Assert.Equal("sysA:t1:s2", PremillAbutments.SuggestImplantConfigForPremillReconstructionMatching(named, machine).CAMDescriptorForSelected);
                Settings.NestingSupportPremillAbutmentsAllowCAMImportHistoryMappingPrefer = true;
                Assert.Equal("sysA:t1:s1", PremillAbutments.SuggestImplantConfigForPremillReconstructionMatching(named, machine).CAMDescriptorForSelected);
            }
        }

        [Fact]
        public void PreformPlacementNeedsAPartAndABlankInItsNesting()
        {
            using (var rec = Rec("sysA:t1:s2"))
            {
                // Fails for a null part and for a part with no blank in its nesting, and in the
                // second case the box keeps its place.
                Assert.False(PremillAbutments.UpdatePreformPlacementInCurrentBlock(null));
                Assert.False(PremillAbutments.UpdatePreformPlacementInCurrentBlock(rec));
                Assert.Equal(new Vec3(4, 4, 8), rec.BoundingBox.Max);
            }
        }
    }
}
