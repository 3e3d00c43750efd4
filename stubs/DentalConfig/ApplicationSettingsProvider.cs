// Replacement for the CAD's DentalConfig.ApplicationSettingsProviderBase/-CAD: the base classes of the settings object (DentalData.ApplicationSettingsValues).
namespace DentalConfig
{
    public abstract class ApplicationSettingsProviderBase
    {
        /// <summary>Folder of the CAD program; set by the host.</summary>
        public string AppDir { get; set; }
    }

    public class ApplicationSettingsProviderCAD : ApplicationSettingsProviderBase
    {
        /// <summary>Build variant of the CAD; 0 is the maker's own build.</summary>
        public static int CustomerID { get; set; }
    }
}
