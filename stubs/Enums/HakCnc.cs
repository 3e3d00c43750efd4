// Replacement for the CAM kernel's hak_cnc.ReconstructionBase / hak_cnc.Base_Object nested enums: the values the module uses.
namespace hak_cnc
{
    public static class ReconstructionBase
    {
        // Compared as (int) with Reconstruction.Part.recoType, which holds DentalData.ReconstructionType
        // numbers; each code takes the number of the ReconstructionType it stands for (the denture code the
        // one a duplicate copy of the same code tests in its place).
        public enum ReconstructionType
        {
            RECO_BASIC_CROWN = (int)DentalData.ReconstructionType.Crown,
            RECO_FRAMEWORK = (int)DentalData.ReconstructionType.BridgeStructure,
            RECO_ABUTMENT = (int)DentalData.ReconstructionType.ABUTMENT,
            RECO_IMPLANT_BRIDGE = (int)DentalData.ReconstructionType.ImplantBridge,
            RECO_IMPLANT_BAR = (int)DentalData.ReconstructionType.BAR_ON_ABUTMENTS,
            RECO_SUPRASTRUCTURE_DENTURE = DentalData.RecoType.PreManufacturedDenture,
        }
    }

    public static class Base_Object
    {
        // Passed to ViewerObject.SaveToFile, which takes DentalBaseDotNet.MeshFileFormat: the names forward
        // to those values.
        public static class MeshFileFormat
        {
            public const DentalBaseDotNet.MeshFileFormat Hak = DentalBaseDotNet.MeshFileFormat.Hak;
        }
    }
}
