// Replacement for the CAD's DentalData.SwitchingValues (ConstructionType, GeometryType, PremillAbutmentType): the values the module uses.
namespace DentalData.SwitchingValues
{
    // Only InterOp/MDW/NestingToMDW.FixtureAndHolder.cs names these, and it imports this namespace.

    // Compared without a cast with the int Reconstruction.Part.recoType, so int constants; the duplicate copy
    // of the same code tests RecoType.PreManufacturedDenture in its place.
    public static class ConstructionType
    {
        public const int Saebelzahn = RecoType.PreManufacturedDenture;
    }

    // Used as a case label in a switch over MaterialBlockTypeDescriptor.GeometryType; Round has the number of
    // the round blank there (MaterialBlockGeometryType.Cylindrical = 0).
    public enum GeometryType
    {
        Round = 0,
    }

    // Only default(PremillAbutmentType) is used; no named value.
    public enum PremillAbutmentType
    {
    }
}
