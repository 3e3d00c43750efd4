/*
 * Tests of the nesting parameter file and the start-up path that reads it. They run in one serial
 * xUnit collection because they change process-wide statics. NestingStatics builds parameter XML,
 * and NestingStaticsTest gives each test a Nesting built after the feature check and unit-test
 * mode are set. Its Restart writes a file into a temporary cfg folder and starts the statics
 * again. Dispose resets each touched setting and restarts with no config folder, so the next test
 * starts from the defaults. The tests cover loading, the signature rule, per-blank overrides,
 * crown-border distances and start failures.
 */
using System;
using System.Globalization;
using System.Linq;
using DentalData;
using Xunit;

namespace DentalNesting.Tests.Parameters
{
    /// <summary>Tests that change the module's statics, the settings or the registry run alone, one after another.</summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class NestingStatics
    {
        /// <summary>
        /// The CollectionDefinition and every Collection attribute use this one name; if they
        /// differ, xUnit no longer runs these classes one after another.
        /// </summary>
        public const string Name = "Nesting statics";

        /// <summary>
        /// Writes one Parameter per pair in the given order, so duplicates stay as written and the
        /// loader decides which wins. Values use the invariant culture, so a comma-decimal locale
        /// still writes 0.1; ("MillingAngleFromTop", 20) gives
        /// &lt;Type&gt;MillingAngleFromTop&lt;/Type&gt;&lt;Value&gt;20&lt;/Value&gt;.
        /// </summary>
        public static string Params(params (string name, double value)[] ps) => "<ArrayOfParameter>" + string.Concat(ps.Select(p =>
            $"<Parameter><Type>{p.name}</Type><Value>{p.value.ToString(CultureInfo.InvariantCulture)}</Value></Parameter>")) + "</ArrayOfParameter>";

        /// <summary>The five slider options that make a scale factor display type usable.</summary>
        public static (string, double)[] SliderOptions(string type, double min, double max) =>
            new[] { (type + "InputDecimals", 2.0), (type + "MinValue", min), (type + "MaxValue", max), (type + "SliderLargeChange", 1.0), (type + "SliderSmallChange", 0.1) };
    }

    /// <summary>
    /// Starts as the host does: the feature check and a hidden <c>new Nesting(true)</c> (to be replaced by the example's
    /// host method once it lands); afterwards puts back every setting the tests change and the start-up defaults.
    /// </summary>
    [Collection(NestingStatics.Name)]
    public abstract class NestingStaticsTest : IDisposable
    {
        /// <summary>
        /// Owns the test's temporary folders; Dispose frees it last, once the statics no longer
        /// point into it.
        /// </summary>
        protected readonly TestFiles Files = new TestFiles();
        protected readonly Nesting nesting;
        /// <summary>
        /// The settings object is static and shared, so every value written through it must be put
        /// back in Dispose.
        /// </summary>
        protected static ApplicationSettingsValues Settings => Config.ApplicationSettings;

        protected NestingStaticsTest()
        {
            // Both the feature check and unit-test mode are set before the Nesting is built,
            // because its constructor runs with whatever they hold.
            Config.FeatureEnabledCheckDelegate = HostLicenceCheck.IsFeatureEnabled;
            Settings.UnitTestMode = true;
            nesting = new Nesting(true);
        }

        /// <summary>Writes nestingparameters.xml where InitStatic reads it (ConfigDir + "\" + name) and starts the statics again.</summary>
        protected void Restart(string xml, bool unitTestMode = true)
        {
            string cfg = Files.Folder("cfg");
            TestFiles.WriteJoined(cfg, "nestingparameters.xml", xml);
            // ConfigDir must point at the new folder before the restart, since InitStatic reads
            // the file from there.
            Settings.ConfigDir = cfg;
            Settings.UnitTestMode = unitTestMode;
            Nesting.InitStaticReStartInitialization();
        }

        /// <summary>
        /// The order matters: the nesting is released first, then the settings are reset, then the
        /// statics restart with ConfigDir null so the defaults are rebuilt without the test's file,
        /// and only then are the files deleted.
        /// </summary>
        public virtual void Dispose()
        {
            nesting.Dispose();
            Settings.DigitalSignatureForNestingConfigurationFilesType = 0;
            // NaN means no setting, so a blank's own crown-border default applies.
            Settings.NestingSupportDistanceToCrownBorderDefault = double.NaN;
            Settings.NestingScaleFactorDisplayTypes = null;
            Settings.NestingScaleFactorDisplayTypeDefault = 0;
            Settings.NestingMaterialBlockScaleFactorGUIDecimals = 0;
            Settings.ConfigDir = null;
            Settings.UnitTestMode = true;
            Nesting.InitStaticReStartInitialization();
            Files.Dispose();
        }
    }

    public class NestingParametersTests : NestingStaticsTest
    {
        /// <summary>
        /// Registers a temporary blank type whose overrides apply only to blanks that name it
        /// through MaterialDescriptor.
        /// </summary>
        static MaterialBlockTypeDescriptor Descriptor(string name, params (NestingParam p, double v)[] overrides)
        {
            var desc = new MaterialBlockTypeDescriptor { MaterialDescriptor = name };
            foreach (var (p, v) in overrides)
                desc.OverwriteNestingParamForThisDescriptor(p, v);
            Nesting.MaterialBlockTypeProvider.AddTemporaryDescriptor(desc);
            return desc;
        }

        /// <summary>
        /// A 98 x 98 x 20 cylindrical blank whose parameters come from the named descriptor.
        /// </summary>
        MaterialBlock Blank(string descriptor) =>
            new MaterialBlock(nesting, 98.0, 98.0, 20.0, false, MaterialBlockGeometryType.Cylindrical) { MaterialDescriptor = descriptor };

        [Fact]
        public void LoadOverridesTheNamedDefaultsAndAddsNewOnesTheLastEntryWinning()
        {
            // A fresh set already holds the named defaults (both milling angles 30) but has no
            // ShrinkFactorMinValue, so TryGetValue gives null.
            var np = new NestingParameters();
            Assert.Null(np.TryGetValue(NestingParam.ShrinkFactorMinValue));
            np.Load(Files.Write("np.xml", NestingStatics.Params(("MillingAngleFromTop", 20), ("ShrinkFactorMinValue", 0.1), ("MillingAngleFromTop", 25))));
            // Trace: the two MillingAngleFromTop entries end at the last one, 25;
            // MillingAngleFromBottom keeps 30; ShrinkFactorMinValue is added as 0.1.
            Assert.Equal((25.0, 30.0, (double?)0.1), (np[NestingParam.MillingAngleFromTop], np[NestingParam.MillingAngleFromBottom], np.TryGetValue(NestingParam.ShrinkFactorMinValue)));
        }

        [Fact]
        public void WhereSignedFilesAreRequiredTheUnsignedFileIsNotRead()
        {
            string file = Files.Write("np.xml", NestingStatics.Params(("MillingAngleFromTop", 20)));
            // Type 1 requires signed files, so Load skips this unsigned one and the default 30
            // stays instead of 20.
            Settings.DigitalSignatureForNestingConfigurationFilesType = 1;
            var np = new NestingParameters();
            np.Load(file);
            Assert.Equal(30.0, np[NestingParam.MillingAngleFromTop]);
        }

        [Fact]
        public void UnknownNamesFailTheLoadAndMissingParametersFailTheLookup()
        {
            var np = new NestingParameters();
            string file = Files.Write("bad.xml", NestingStatics.Params(("NoSuchParameter", 1)));
            Assert.Throws<InvalidOperationException>(() => np.Load(file));
            // The indexer throws a plain Exception naming the missing parameter, while TryGetValue
            // would give null.
            Assert.Contains("ShrinkFactorMinValue is missing", Assert.Throws<Exception>(() => np[NestingParam.ShrinkFactorMinValue]).Message);
            // The failed load has let go of the file: it can be mended and read.
            Files.Write("bad.xml", NestingStatics.Params(("ShrinkFactorMinValue", 0.2)));
            np.Load(file);
            Assert.Equal(0.2, np[NestingParam.ShrinkFactorMinValue]);
        }

        [Fact]
        public void BlankDescriptorOverridesTheDefaultsAndAxisOffsetsStayAtLeastTheMinimumSpace()
        {
            // The descriptor sets the angle to 12, the minimum space slider to 0.8 and the
            // abutment offset to 0.1.
            Descriptor("TestZr", (NestingParam.MillingAngleFromTop, 12), (NestingParam.MaterialEmptySpaceMinSlider, 0.8), (NestingParam.RemoveMaterialAxisOffset_Abutment, 0.1));
            // Without a blank: the defaults, the abutment offset (0.5) raised to the minimum space slider (2.5).
            Assert.Equal((30.0, 2.5), (nesting.GetNestingParameterOrDefault(NestingParam.MillingAngleFromTop), nesting.GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_Abutment)));
            using (var blank = Blank("TestZr"))
            {
                // With the blank the descriptor wins: angle 12, and the abutment offset 0.1 is
                // raised to the descriptor's 0.8. The screw-channel offset, not overridden, reads
                // 0.5.
                Assert.Equal((12.0, 0.8, 0.5), (blank.GetNestingParameterOrDefault(NestingParam.MillingAngleFromTop),
                    blank.GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_Abutment), blank.GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_ScrewChannel)));
            }
        }

        [Fact]
        public void CrownBorderDistanceSettingWinsButNotBelowTheBlankMinimum()
        {
            Descriptor("TestBorder", (NestingParam.SupportDistanceToCrownBorderDefault, 0.7), (NestingParam.SupportDistanceToCrownBorderMinimum, 0.3));
            using (var blank = Blank("TestBorder"))
            {
                double Border(double setting)
                {
                    Settings.NestingSupportDistanceToCrownBorderDefault = setting;
                    return blank.GetNestingParameterOrDefault(NestingParam.SupportDistanceToCrownBorderDefault);
                }
                // Trace: NaN gives the descriptor default 0.7; 0.2 is below the minimum 0.3 and
                // gives 0.3; 0.4 is kept; -1 counts as unset and gives 0.7.
                Assert.Equal(new[] { 0.7, 0.3, 0.4, 0.7 }, new[] { Border(double.NaN), Border(0.2), Border(0.4), Border(-1) });
            }
        }

        [Fact]
        public void ReStartReadsTheParametersOfTheConfigFolderAgain()
        {
            Restart(NestingStatics.Params(("MillingAngleFromTop", 21)));
            Assert.Equal(21.0, nesting.GetNestingParameterOrDefault(NestingParam.MillingAngleFromTop));
            Restart(NestingStatics.Params(("MillingAngleFromBottom", 22)));
            // Each restart rebuilds the defaults from scratch: the second file lacks
            // MillingAngleFromTop, so it falls back to 30 instead of keeping 21.
            Assert.Equal((30.0, 22.0), (nesting.GetNestingParameterOrDefault(NestingParam.MillingAngleFromTop), nesting.GetNestingParameterOrDefault(NestingParam.MillingAngleFromBottom)));
        }

        [Fact]
        public void OutsideUnitTestModeABrokenFileOrNoUsableDefaultScaleTypeStopsTheStart()
        {
            // With unitTestMode false, a malformed file throws
            // DentalNestingConfigurationException. So does a file with no usable default display
            // type, or one whose only configured type is not the default.
            Assert.Throws<DentalNestingConfigurationException>(() => Restart("<ArrayOfParameter><Parameter>", false));
            Assert.Throws<DentalNestingConfigurationException>(() => Restart(NestingStatics.Params(("MillingAngleFromTop", 21)), false));
            string shrinkOnly = NestingStatics.Params(NestingStatics.SliderOptions("ShrinkPercentage", 10, 30));
            Assert.Throws<DentalNestingConfigurationException>(() => Restart(shrinkOnly, false));
            // With the default display type usable, the other misconfigured types only warn.
            Settings.NestingScaleFactorDisplayTypeDefault = (int)NestingScaleFactorDisplayType.ShrinkPercentage;
            Restart(shrinkOnly, false);
            // Once ShrinkPercentage is the default the start goes through, and the loaded maximum
            // 30 is visible in DefaultNestingParameters.
            Assert.Equal(30.0, Nesting.DefaultNestingParameters[NestingParam.ShrinkPercentageMaxValue]);
        }
    }
}
