// Replacement for DentalBaseDotNet's mesh- and CAM-kernel enums (the maker's library): the values the module uses.
using System;

namespace DentalBaseDotNet
{
    public enum CloseHoleType
    {
        Disk = 0,
        PropagateBeginningAndEndAtStep = 1,
        Hybrid02_NoOptimisation = 2,
        ClosedTubeCentralBottomPoint = 3,
    }

    public enum BooleanOperationType
    {
        UNITE = 0,
        Intersection = 1,
    }

    // The module compares these with (int)part.surfaceType. They get a band of their own (5000..) that no
    // SurfaceType uses, so they match only codes written as such.
    public enum TypeOfCrowdSurface
    {
        ConnectorSurface = 5000,
        InternalSurface = 5001,
        AttCircle = 5002,
        AttLoop = 5003,
        AttFlapInternal = 5004,
    }

    // Stored in the ulong setting NestingStabilizerFlags; bit 4 (value 4) is read there as "no pedestal", so
    // these two keep clear of it.
    [Flags]
    public enum StabilizerFlags : ulong
    {
        CIRCUMFERENTIAL_SUPPORT = 1,
        USE_ATTACHMENTS = 2,
    }

    // The same setting as StabilizerFlags, spelled so in a duplicate copy of that code (same two bits).
    [Flags]
    public enum MaterialBlockStabilizerFlags : ulong
    {
        BaseEnabled = 1,
        ParallelGridEnabled = 2,
    }

    // Combined with | & ~ in an int of error bits.
    [Flags]
    public enum FARRemoveReconstructionMaterialFromBlockError
    {
        FreeSpace = 1,
        MaskViolation = 2,
        UnsupportedDistance = 4,
    }

    public enum BUGRepairGreenStateType
    {
        Ok = 0,
        Improved = 1,
    }

    // ProcessingOps.IncludingPartTypes: compared with (int)part.surfaceType. A duplicate copy of the same code
    // compares with these SurfaceType values in the same places, so they carry their numbers.
    public static class ProcessingOps
    {
        public enum IncludingPartTypes
        {
            Substructure = (int)SurfaceType.IMG3DSurfaceStart,
            Jig = (int)SurfaceType.BridgeSurfaceNT_Top,
            ProstheticTooth = (int)SurfaceType.ProstheticBaseWithTeeth,
            AdaptedProstheticBase = (int)SurfaceType.ProstheticBase,
            AdaptedProstheticBasePocket = (int)SurfaceType.ProstheticBasePocket,
            BridgeOverPressLevel1 = (int)SurfaceType.Surface0,
            MergedBridgeOverPressLevel1 = (int)SurfaceType.Surface1,
            ClippingOverPressChannelLevel1 = (int)SurfaceType.Surface2,
            ClippingOverPressFrameLevel1 = (int)SurfaceType.Surface3,
        }
    }
}
