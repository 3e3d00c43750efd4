// Replacement for the CAD's DentalData.BuildInfo: the build day of the data model, which the module compares with its own.
namespace DentalData
{
    public static class BuildInfo
    {
        /// <summary>Build day counter; the module refuses to start when it differs from DentalNesting.BuildInfo.BuildNumberDay by more than one.</summary>
        public static readonly int BuildNumberDay = 8820;
    }
}
