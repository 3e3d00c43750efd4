// Replacement for the CAD's reconstruction-code constants (RecoType, DentalConversionLib.ComponentType, RECO_TYPE): the values the module uses.
namespace DentalData
{
    // All of these are compared with the int Reconstruction.Part.recoType, which holds (int)ReconstructionType
    // values. RecoType is compared without a cast (part.recoType == RecoType.X), so it is a class of int
    // constants, not an enum. Each constant is the ReconstructionType number that a duplicate copy of the same
    // code tests in its place, else the one of the same name; codes with no counterpart lie outside
    // ReconstructionType's numbers (1000..), so they match nothing by chance.
    public static class RecoType
    {
        public const int None = (int)ReconstructionType.None;
        public const int Undefined = (int)ReconstructionType.Undefined;
        public const int Bridge = (int)ReconstructionType.Bridge;
        public const int PartialFramework = (int)ReconstructionType.PARTIAL_FRAMEWORK;
        public const int PreManufacturedDenture = (int)ReconstructionType.PreManufacturedDenture;
        public const int Telescope = (int)ReconstructionType.ReconstructionType_SourceCustomScanTelescope;
        public const int Abutment = (int)ReconstructionType.ReconstructionType_Abutment;
        public const int ImplantLocator = (int)ReconstructionType.ReconstructionType_LigMold;
        public const int DBC = (int)ReconstructionType.ReconstructionType_BiteSplint;
        public const int ImplantBridge = (int)ReconstructionType.ReconstructionType_DiagnosticModel;
        public const int ImplantBaseShell = 1001;
        public const int ModelManager_Preform = 1002;
    }

    public static class DentalConversionLib
    {
        // The duplicate copy of the same code tests recoType == 61 and == 48 in these places.
        public enum ComponentType
        {
            cim_Cantilever = 48,
            doOpenSpace = 61,
        }
    }

    public enum RECO_TYPE
    {
        locatorCircle = RecoType.PreManufacturedDenture,
        monoblockCrown = 1101,
        surface_carve_model_preview = 1102,
    }

    public enum ImplantType
    {
        None = 0,
        Individualized = 1,
        AnatomicAbutment = 2,
        AbutmentForCutBack = 3,
        Bar = 4,
        HIGHLIGHT_PARTS_AROUND_ASYMETRICAL_IMPLANT = 5,
        IMPLANT_IS_POSITIONED_ON_IMPLANT_HEIGHT_AXIS_AND_MOVABLE_ALONG_Z_AXIS = 6,
        IMPLANT_WITH_GEOMETRY_INEXACT = 7,
    }
}
