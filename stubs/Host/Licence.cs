// Stand-in for the CAD's licence and dongle checks (feature-dependent options, dongle access, the CAD window's feature check): they refuse every feature and every access.
using System;

namespace DentalConfig
{
    /// <summary>Makes the validator of options that depend on licensed features.</summary>
    public static class FeatureDependentOptionHelper
    {
        /// <summary>The validator; the stand-in grants no feature, so the check passed in is not asked.</summary>
        public static FeatureDependentOptionValidator Create(DentalData.FeatureEnabledCheckDelegate featureEnabledCheck) => new FeatureDependentOptionValidator();
    }

    /// <summary>Decides whether an option that depends on a feature may be shown.</summary>
    public class FeatureDependentOptionValidator
    {
        /// <summary>
        /// True only for an option that depends on no feature (both names empty). An option that names a feature, or
        /// an alternative one, is refused: the stand-in grants no feature.
        /// </summary>
        public bool ShowThisOption(string featureDependency, string featureDependencyAlternative) =>
            string.IsNullOrWhiteSpace(featureDependency) && string.IsNullOrWhiteSpace(featureDependencyAlternative);
    }

    /// <summary>
    /// Holds the dongle (DAccess) while the CNC calculation starts. There is no dongle here: creating one is refused
    /// with UnauthorizedAccessException.
    /// </summary>
    public sealed class DAccessSynchronizer : IDisposable
    {
        public DAccessSynchronizer() => throw new UnauthorizedAccessException("No dongle access: the DAccess stand-in refuses every access.");

        public void Dispose() { }
    }
}

namespace DentalData
{
    /// <summary>The CAD's main window with its licence check. No window here implements it, so no feature is granted through it.</summary>
    public interface ICADWindow
    {
        bool IsFeatureEnabled(string featureName, out DateTime? expiryDate);
    }
}

namespace DentalData
{
    /// <summary>
    /// The host's licence check as the host hands it to DentalData.Config.FeatureEnabledCheckDelegate. There is no
    /// licence server here: every feature is refused and no expiry date is given.
    /// </summary>
    public static class HostLicenceCheck
    {
        public static bool IsFeatureEnabled(string featureName, out DateTime? expiryDate)
        {
            expiryDate = null;
            return false;
        }
    }
}
