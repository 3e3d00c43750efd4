// Stand-in for the maker's usage telemetry (welnodor.Maintenance: ExoAppInfo, ElneNex): records nothing.
namespace welnodor.Maintenance
{
    /// <summary>Stand-in for the maker's usage telemetry: the CAD counts feature uses; here nothing is recorded or sent.</summary>
    public static class ExoAppInfo
    {
        public static void StatisticsLogUsage(string feature) { }
    }

    /// <summary>Stand-in for the maker's usage telemetry (a second entry point of it): records nothing.</summary>
    public static class ElneNex
    {
        public static void StatisticsLogUsage(string feature) { }

        public static void StatisticsLogUsageWithCount(string feature, uint count) { }
    }
}
