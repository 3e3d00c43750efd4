/*
 * Tests of scaling a reconstruction and of converting a scale factor to and from its display
 * types, such as shrink or scale percentage. Box builds a cube reconstruction at the origin, Near
 * compares a bounding box against one value for every minimum and one for every maximum, and
 * Descriptor registers a blank type with a display type. The tests trace absolute scaling, the
 * factor and percentage formulas, how the display type is chosen, the user's per-material
 * preference and the slider limits. Dispose clears the user's preferred display types, which live
 * in the registry rather than in the settings the base class resets.
 */
using System.Collections.Generic;
using DentalBaseDotNet;
using Xunit;
using T = DentalNesting.NestingScaleFactorDisplayType;

namespace DentalNesting.Tests.Parameters
{
    public class ScaleFactorTests : NestingStaticsTest
    {
        /// <summary>
        /// A cube from (0, 0, 0) to (size, size, size) as the only part.
        /// </summary>
        Reconstruction Box(double size) =>
            new Reconstruction(nesting, new List<ViewerObject> { MeshFactoryDotNet.CreateBox(nesting.Scene, new ABox3(Vec3.Zero, new Vec3(size, size, size))) });

        static void Near(double min, double max, ABox3 box)
        {
            // Compares all six coordinates to nine decimals.
            foreach (var (e, a) in new[] { (min, box.Min.x), (min, box.Min.y), (min, box.Min.z), (max, box.Max.x), (max, box.Max.y), (max, box.Max.z) })
                Assert.Equal(e, a, 9);
        }

        static MaterialBlockTypeDescriptor Descriptor(string name, T type, string materialType = null)
        {
            var desc = new MaterialBlockTypeDescriptor { MaterialDescriptor = name, MaterialType = materialType, ScaleFactorDisplayType = type };
            Nesting.MaterialBlockTypeProvider.AddTemporaryDescriptor(desc);
            return desc;
        }

        public override void Dispose()
        {
            Nesting.ClearAllUserPrefferedScaleFactorDisplayType();
            base.Dispose();
        }

        [Fact]
        public void ScaleAbsoluteScalesAboutTheLocationByTheStepFromTheLastFactor()
        {
            using (var rec = Box(10))
            {
                rec.ScaleAbsolute(1.25);
                // Trace: the 10 cube is scaled by 1.25 about its middle (5, 5, 5), so each side
                // spans 5 - 6.25 = -1.25 to 5 + 6.25 = 11.25.
                Near(-1.25, 11.25, rec.BoundingBox);
                Assert.Equal(1.25, rec.ScaleFactorCurrently);
                // The recorded shrink percentage is (1 - 1 / 1.25) * 100 = 20.
                Assert.Equal(20, rec.GetMeshData_Double("SubObject_MaterialShrinkPercentage").Value, 9);
                // Going back to 1 scales by the step 1 / 1.25, which restores 0..10 and records a
                // shrink percentage of 0.
                rec.ScaleAbsolute(1);
                Near(0, 10, rec.BoundingBox);
                Assert.Equal((1.0, (double?)0), (rec.ScaleFactorCurrently, rec.GetMeshData_Double("SubObject_MaterialShrinkPercentage")));
            }
        }

        [Fact]
        public void InvalidFactorsChangeNothingAndBlanksOnlyRecordTheirFactor()
        {
            using (var rec = Box(10))
            using (var blank = new MaterialBlock(nesting, 98.0, 98.0, 20.0, false, MaterialBlockGeometryType.Cylindrical))
            {
                // A factor of 0 and NaN are ignored: the box and the factor stay as they were.
                rec.ScaleAbsolute(0);
                rec.ScaleAbsolute(double.NaN);
                Near(0, 10, rec.BoundingBox);
                Assert.Equal(1.0, rec.ScaleFactorCurrently);
                var before = blank.BoundingBox;
                // A blank only records the factor; its bounding box keeps its size.
                blank.ScaleAbsolute(1.2);
                Assert.Equal((before.Min, before.Max, 1.2), (blank.BoundingBox.Min, blank.BoundingBox.Max, blank.ScaleFactorCurrently));
                // Setting 5000 without scaling is not taken up; the factor stays 1.
                rec.__ScaleFactorCurrentlySetValueWithoutScaling(5000);
                Assert.Equal(1.0, rec.ScaleFactorCurrently);
            }
        }

        [Fact]
        public void ShrinkPercentageAndScaleFactorConvertBothWays()
        {
            // Trace: shrink = (1 - 1 / f) * 100, so 1.25 gives 20 and 0.8 gives -25; back, f = 1 /
            // (1 - p / 100), so 20 gives 1.25.
            Assert.Equal(20, Reconstruction.ScaleFactorToShrinkPercentage(1.25), 9);
            Assert.Equal(1.25, Reconstruction.ShrinkPercentageToScaleFactor(20), 9);
            Assert.Equal(-25, Reconstruction.ScaleFactorToShrinkPercentage(0.8), 9);
            // A factor of 0 or NaN gives 0, and 100 percent shrink divides by zero and gives
            // infinity.
            Assert.Equal(new[] { 0.0, 0.0, double.PositiveInfinity }, new[] { Reconstruction.ScaleFactorToShrinkPercentage(0),
                Reconstruction.ScaleFactorToShrinkPercentage(double.NaN), Reconstruction.ShrinkPercentageToScaleFactor(100) });
        }

        [Fact]
        public void DisplayTypesConvertThroughTheScaleFactorAndUnknownTypesGiveNaN()
        {
            // Trace: a 20 percent shrink is factor 1.25, which is 125 percent scale.
            Assert.Equal(125, Nesting.ConvertBetweenNestingScaleFactorDisplayTypes(20, T.ShrinkPercentage, T.ScalePercentage), 9);
            Assert.Equal(21, Nesting.ConvertBetweenNestingScaleFactorDisplayTypes(1.18, T.ScaleFactor, T.OEMCustomerFCode), 9);
            // The shrink factor is the shrink percentage as a fraction: 20 becomes 0.2.
            Assert.Equal(0.2, Nesting.ConvertBetweenNestingScaleFactorDisplayTypes(20, T.ShrinkPercentage, T.ShrinkFactor), 9);
            Assert.True(double.IsNaN(Nesting.ConvertBetweenNestingScaleFactorDisplayTypes(1.2, T.ScaleFactor, T.Unknown)));
            // The error flag of the last call does not spill into the next one.
            Assert.Equal(1.28, Nesting.ConvertBetweenNestingScaleFactorDisplayTypes(1, T.OEMCustomerFCode, T.ScaleFactor), 9);
            // Display input must give a scale factor in [0.01, 100): 0.5 % is 0.005.
            Assert.True(double.IsNaN(Nesting.ConvertScaleFactorForDisplay(T.ScalePercentage, 0.5, true)));
            Assert.Equal("Nesting.ColumnHeaderShrinkFactor", Nesting.TranslateScaleFactorForDisplay(T.ShrinkFactor));
        }

        [Fact]
        public void TheBlankTypeElseTheDefaultParameterChoosesTheDisplayType()
        {
            // The blank type's own display type is used when converting by its name.
            Descriptor("TestShrink", T.ShrinkPercentage);
            Assert.Equal(20, Nesting.ConvertScaleFactorForDisplay("TestShrink", 1.25, false), 9);
            Assert.Equal(1.25, Nesting.ConvertScaleFactorForDisplay("TestShrink", 20, true), 9);
            // A null name uses the default display type, and the start-up default leaves 1.25 as
            // it is.
            Assert.Equal(1.25, Nesting.ConvertScaleFactorForDisplay((string)null, 1.25, false));
            Restart(NestingStatics.Params(("ScaleFactorDisplayType", (double)T.ScalePercentage)));
            // After the restart sets ScaleFactorDisplayType to ScalePercentage, the same 1.25
            // shows as 125.
            Assert.Equal(125, Nesting.ConvertScaleFactorForDisplay((string)null, 1.25, false), 9);
        }

        [Fact]
        public void TheUsersPreferredDisplayTypeIsKeptPerMaterialInTheRegistry()
        {
            var desc = Descriptor("TestZr", T.ShrinkPercentage, "TestZrMaterial");
            // Clears the registry first, so values left by another run cannot decide the first
            // asserts.
            Nesting.ClearAllUserPrefferedScaleFactorDisplayType();
            Assert.False(Nesting.IsUserPrefferedScaleFactorDispayTypeAvailable());
            Assert.Equal(T.ShrinkPercentage, desc.ScaleFactorDisplayTypeUserDefinedOrDefault);
            Nesting.UpdateUserPrefferedScaleFactorDisplayType("TestZrMaterial", T.ScalePercentage);
            // The preference is keyed by the material type, TestZrMaterial, not by the blank name
            // TestZr.
            Assert.Equal((T?)T.ScalePercentage, Nesting.GetUserPreferredSaleFactorDisplayType("TestZrMaterial"));
            Assert.Equal(T.ScalePercentage, desc.ScaleFactorDisplayTypeUserDefinedOrDefault);
            // Unknown, or a stored number that names no display type, leaves the blank type's own.
            Nesting.UpdateUserPrefferedScaleFactorDisplayType("TestZrMaterial", T.Unknown);
            Assert.Equal(T.ShrinkPercentage, desc.ScaleFactorDisplayTypeUserDefinedOrDefault);
            DentalConfig.RegistryEditorManager.Register(typeof(Nesting)).SetInt32("TestZrMaterial", 5);
            Assert.Null(Nesting.GetUserPreferredSaleFactorDisplayType("TestZrMaterial"));
            // The stored 5 still counts as an available preference although it names no display
            // type.
            Assert.True(Nesting.IsUserPrefferedScaleFactorDispayTypeAvailable());
        }

        [Fact]
        public void SliderLimitsComeFromTheBlankTypeElseTheParametersAndOnlyFullyConfiguredTypesAreActive()
        {
            Restart(NestingStatics.Params(NestingStatics.SliderOptions("ShrinkPercentage", 10, 30)));
            // Only ShrinkPercentage has all five slider options, so it is the single active type
            // and the other four are misconfigured.
            Assert.Equal("ShrinkPercentage", string.Join(",", NestingScalingTools.GetActiveScaleFactorDisplayTypes()));
            Assert.Equal("ScaleFactor,ShrinkFactor,OEMCustomerFCode,ScalePercentage", string.Join(",", NestingScalingTools.GetMisconfiguredScaleFactorDisplayTypes()));
            Settings.NestingScaleFactorDisplayTypes = new[] { (int)T.ScalePercentage, (int)T.ShrinkPercentage };
            // Once the settings list the types in use, only those are checked: ScalePercentage is
            // misconfigured, ShrinkPercentage is not.
            Assert.Equal("ScalePercentage", string.Join(",", NestingScalingTools.GetMisconfiguredScaleFactorDisplayTypes()));

            var desc = Descriptor("TestSlider", T.ShrinkPercentage);
            desc.OverwriteNestingParamForThisDescriptor(NestingParam.ShrinkPercentageMinValue, 15);
            desc.OverwriteNestingParamForThisDescriptor(NestingParam.ShrinkPercentageMaxValue, double.NaN);
            // Trace: the minimum 15 comes from the descriptor; its NaN maximum falls back to the
            // parameter 30; decimals 2 come from the parameters.
            Assert.Equal((15.0, 30.0, 2), (NestingScalingTools.GetSliderMinValue(desc, T.ShrinkPercentage), NestingScalingTools.GetSliderMaxValue(desc, T.ShrinkPercentage),
                NestingScalingTools.GetSliderDecimals(desc, T.ShrinkPercentage)));
            // Decimals left NaN fall back to the setting; a type without parameters has no limits.
            Settings.NestingMaterialBlockScaleFactorGUIDecimals = 3;
            Assert.Equal(3, NestingScalingTools.GetSliderDecimals(null, T.ScaleFactor));
            Assert.Throws<System.Exception>(() => NestingScalingTools.GetSliderMinValue(null, T.ShrinkFactor));
        }
    }
}
