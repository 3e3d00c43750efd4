// Replacement for the CAD's MaterialColors: the names of the colour table entries (DentalData.Config.ColorParams) the module asks for.
namespace DentalData
{
    public enum MaterialColors
    {
        AbutmentScrewChannel,
    }
}
