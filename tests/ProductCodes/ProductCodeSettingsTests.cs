/*
 * Deserializes ProductCodeSettings with XmlSerializer and checks how custom fields decide, from a
 * BlankInfo, whether they apply and whether they are mandatory. A field without conditions applies
 * to any info, and a direct condition gates applicability. MandatoryWhen gates the mandatory flag,
 * and AggregateCondition joins conditions with and or or.
 */
using System.IO;
using System.Xml.Serialization;
using DentalNesting.ProductCodeReaders;
using Xunit;

namespace DentalNesting.Tests.ProductCodes
{
    public class ProductCodeSettingsTests
    {
        /// <summary>
        /// Comparison names appear in both upper and lower case (GE, gt). The odd field also tests
        /// X, which no BlankInfo here sets.
        /// </summary>
        const string Xml = @"<ProductCodeSettings><CustomFields>
  <CustomField Id=""always""><ValidationRegex>^[0-9]+$</ValidationRegex></CustomField>
  <CustomField Id=""bulk"">
    <NumCondition Field=""V"" Exp=""GE"" Value=""10"" />
    <MandatoryWhen><AggregateCondition Op=""and""><NumCondition Field=""V"" Exp=""gt"" Value=""20"" /><NumCondition Field=""V"" Exp=""lt"" Value=""50"" /></AggregateCondition></MandatoryWhen>
  </CustomField>
  <CustomField Id=""odd""><AggregateCondition Op=""or""><NumCondition Field=""V"" Exp=""eq"" Value=""1"" /><NumCondition Field=""X"" Exp=""eq"" Value=""1"" /></AggregateCondition></CustomField>
</CustomFields></ProductCodeSettings>";

        [Fact]
        public void CustomFieldsApplyAndBecomeMandatoryByTheirConditions()
        {
            var settings = (ProductCodeSettings)new XmlSerializer(typeof(ProductCodeSettings)).Deserialize(new StringReader(Xml));
            Assert.True(settings.HasCustomFields);
            var always = settings.CustomFields[0];
            var bulk = settings.CustomFields[1];
            var odd = settings.CustomFields[2];
            var one = new BlankInfo();
            var thirty = new BlankInfo { PackagingQuantity = 30 };
            var sixty = new BlankInfo { PackagingQuantity = 60 };

            Assert.True(always.IsApplicable(one));
            Assert.False(always.IsMandatory(one));
            // bulk needs V of at least 10, so a new BlankInfo fails it and quantity 30 passes.
            Assert.False(bulk.IsApplicable(one));
            Assert.True(bulk.IsApplicable(thirty));
            // 30 lies between 20 and 50, so bulk is mandatory. 60 fails the lt 50 half of the and.
            Assert.True(bulk.IsMandatory(thirty));
            Assert.False(bulk.IsMandatory(sixty));
            // odd applies to a new BlankInfo but not to quantity 30, so one of its or-branches
            // matches the defaults.
            Assert.True(odd.IsApplicable(one));
            Assert.False(odd.IsApplicable(thirty));
            // A null BlankInfo makes the field not applicable instead of throwing.
            Assert.False(bulk.IsApplicable(null));
        }
    }
}
