// Replacement for the CAD's DentalData.ConstructionParam enum: the kind of a construction parameter stored with a tooth in a construction-info file.
namespace DentalData
{
    // Stored by name in construction-info files (ConstructionInfoFileXML.Parameter.Type).
    public enum ConstructionParam
    {
        /// <summary>Number of axes of the milling machine the part was designed for.</summary>
        MillingMachineAxes = 0,
    }
}
