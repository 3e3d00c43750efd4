/*
 * Sets the static feature-check delegate and unit-test mode before building a Nesting with true,
 * then expects that nesting to report itself as a temporary hidden one.
 */
using DentalData;
using Xunit;

namespace DentalNesting.Tests.Core
{
    [Collection("Nesting statics")]
    public class NestingStartTests
    {
        [Fact]
        public void HiddenNestingIsCreatedWithoutWpfAndWithoutLicence()
        {
            Config.FeatureEnabledCheckDelegate = HostLicenceCheck.IsFeatureEnabled;
            Config.ApplicationSettings.UnitTestMode = true;
            using (var nesting = new Nesting(true))
            {
                Assert.True(nesting.IsTemporaryHiddenNesting);
            }
        }
    }
}
