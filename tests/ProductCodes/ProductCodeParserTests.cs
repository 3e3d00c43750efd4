/*
 * Checks the product-code Parser. A code of exactly Code's length is accepted on its own, and may
 * be followed by a data part between $ signs whose #-prefixed fields fill a BlankInfo. The fields
 * read here are H height, M material, S shape, C colour, F factor, V packaging quantity and L lot.
 */
using System.Linq;
using DentalNesting.ProductCodeReaders.Mellenor;
using Xunit;

namespace DentalNesting.Tests.ProductCodes
{
    public class ProductCodeParserTests
    {
        /// <summary>
        /// Thirteen six-character groups plus three characters give an 81-character code.
        /// </summary>
        static readonly string Code = string.Concat(Enumerable.Repeat("ab1c2-", 13)) + "x9z";

        [Fact]
        public void BareCodeGivesOnlyTheProductCode()
        {
            Assert.True(Parser.CanBeAMatch(Code));
            var info = Parser.Parse(Code);
            Assert.Equal(Code, info.Productcode);
            Assert.True(info.ProductcodeOnly);
            Assert.Null(info.Height);
        }

        [Fact]
        public void PlainDataPartFillsTheBlankInfo()
        {
            // H accepts a comma as the decimal separator, so 14,5 gives 14.5. An F field also sets
            // the display type to OEMCustomerFCode.
            var info = Parser.Parse(Code + "$#H14,5#MZR#SA#CA2#F1.25#V10#LLOT7#Q1$");
            Assert.Equal(Code, info.Productcode);
            Assert.Equal(14.5, info.Height);
            Assert.Equal("ZR", info.MaterialId);
            Assert.Equal("A", info.ShapeId);
            Assert.Equal("A2", info.ColorId);
            Assert.Equal(1.25, info.Factor);
            Assert.Equal(NestingScaleFactorDisplayType.OEMCustomerFCode, info.ScaleFactorDisplayType);
            Assert.Equal(10u, info.PackagingQuantity);
            Assert.Equal("LOT7", info.Lotnumber);
            Assert.False(info.ProductcodeOnly);
        }

        [Fact]
        public void InvalidValuesInPlainDataAreSkipped()
        {
            // Unparsable H and F values leave Height and Factor null and the display type Unknown.
            // V0 leaves PackagingQuantity at 1.
            var info = Parser.Parse(Code + "$#Hx#V0#Fy$");
            Assert.Null(info.Height);
            Assert.Null(info.Factor);
            Assert.Equal(1u, info.PackagingQuantity);
            Assert.Equal(NestingScaleFactorDisplayType.Unknown, info.ScaleFactorDisplayType);
        }

        [Theory]
        [InlineData("ab1c2-ab1c2")]
        [InlineData("")]
        [InlineData(null)]
        public void CodeOfWrongLengthIsRefused(string code)
        {
            Assert.False(Parser.CanBeAMatch(code));
            Assert.Null(Parser.Parse(code));
            // Regardless of the theory data, one extra character fails the match, and an empty $$
            // data part makes Parse return null.
            Assert.False(Parser.CanBeAMatch(Code + "0"));
            Assert.Null(Parser.Parse(Code + "$$"));
        }
    }
}
