// Replacement for the CAD's enums of setting values that the module compares settings with.
namespace DentalData
{
    /// <summary>How Interop2 writes the emergence profile for older readers (ApplicationSettings.NestingInterop2WriteEmergenceProfileBackwardCompatibility).</summary>
    public enum NestingInteropEnum_DGN5_I1_69_EmergenceProfile
    {
        DoNotExport = 0,
    }
}
