// Replacement for the CAD's DentalData.Config (settings and the host's feature check): plain properties with neutral defaults.
using System;

namespace DentalData
{
    /// <summary>Answers whether the host's licence holds a feature; dt receives its expiry date, if any.</summary>
    public delegate bool FeatureEnabledCheckDelegate(string featureName, out DateTime? dt);

    public static partial class Config
    {
        public static ApplicationSettingsValues ApplicationSettings { get; } = new ApplicationSettingsValues();

        /// <summary>Set by the host; the module throws when it is missing.</summary>
        public static FeatureEnabledCheckDelegate FeatureEnabledCheckDelegate;

        public static bool IsFeatureEnabled(string featureName) => IsFeatureEnabled(featureName, out _);

        public static bool IsFeatureEnabled(string featureName, out DateTime? dt)
        {
            dt = null;
            var check = FeatureEnabledCheckDelegate;
            return check != null && check(featureName, out dt);
        }
    }

    /// <summary>The CAD's application settings, as plain properties.</summary>
    public partial class ApplicationSettingsValues
    {
    }
}
