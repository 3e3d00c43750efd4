// Replacement for DentalData's predefined ReconstructionTypeCollection / ToothPartTypeCollection sets (the CAD's data model): the sets the module uses.
using System.Collections.Generic;

namespace DentalData
{
    // The module only calls .Contains on these. Membership is chosen from the names (see each line).
    public static class ReconstructionTypeCollection
    {
        public static readonly HashSet<ReconstructionType> Inlays = new HashSet<ReconstructionType>
        {
            ReconstructionType.Inlay, ReconstructionType.INLAY, ReconstructionType.ONLAY,
            ReconstructionType.INLAY_CUTBACK_OR_ONE_EIGTH_CROWN,
        };

        public static readonly HashSet<ReconstructionType> Overpress = new HashSet<ReconstructionType>
        {
            ReconstructionType.OVERPRESS, ReconstructionType.OVERPRESS_ONLAY, ReconstructionType.OVERPRESS_REDUCED,
        };

        public static readonly HashSet<ReconstructionType> Telescopes = new HashSet<ReconstructionType>
        {
            ReconstructionType.Telescope, ReconstructionType.TELESCOPE, ReconstructionType.Secondary_Telescope,
            ReconstructionType.ReconstructionType_SourceCustomScanTelescope,
        };

        public static readonly HashSet<ReconstructionType> Anatomic = new HashSet<ReconstructionType>
        {
            ReconstructionType.AnatomicCrown, ReconstructionType.Anatomic_Crown, ReconstructionType.AnatomicCoping,
        };

        public static readonly HashSet<ReconstructionType> Pontics = new HashSet<ReconstructionType>
        {
            ReconstructionType.Pontic,
        };

        // The module sets HasBiteSplintTooth inside its BiteSplints branch, so BiteSplintTooth belongs here.
        public static readonly HashSet<ReconstructionType> BiteSplints = new HashSet<ReconstructionType>
        {
            ReconstructionType.BiteSplint, ReconstructionType.BiteSplint3D, ReconstructionType.BiteSplintTooth,
            ReconstructionType.BITE_SPLINT, ReconstructionType.BITE_SPLINT_UPPER, ReconstructionType.BITE_SPLINT_LOWER,
            ReconstructionType.ReconstructionType_BiteSplint, ReconstructionType.SurgicalGuide,
        };

        public static readonly HashSet<ReconstructionType> Bars = new HashSet<ReconstructionType>
        {
            ReconstructionType.Bar, ReconstructionType.BAR, ReconstructionType.BAR_ON_ABUTMENTS,
            ReconstructionType.BarConnection, ReconstructionType.CubonBar,
        };
    }

    public static class ToothPartTypeCollection
    {
        // ReplaceablePontic is the only pontic among the part types the module names.
        public static readonly HashSet<ToothPartType> Pontics = new HashSet<ToothPartType>
        {
            ToothPartType.ReplaceablePontic,
        };

        public static readonly HashSet<ToothPartType> ReducedParts = new HashSet<ToothPartType>
        {
            ToothPartType.CrownReduced, ToothPartType.WaxupReduced, ToothPartType.WaxupReducedOnImplant,
        };

        public static readonly HashSet<ToothPartType> OverPressed = new HashSet<ToothPartType>
        {
            ToothPartType.Overpress, ToothPartType.IMPLANT_BASE_PART_TERMINAL_OVERPRESS,
        };

        public static readonly HashSet<ToothPartType> AnatomicParts = new HashSet<ToothPartType>
        {
            ToothPartType.ANATOMY, ToothPartType.CROWN, ToothPartType.Crown, ToothPartType.EndoCrown,
        };

        public static readonly HashSet<ToothPartType> BarPartsWithMerged = new HashSet<ToothPartType>
        {
            ToothPartType.Bar, ToothPartType.BarOnImplant, ToothPartType.BarSegment,
        };

        public static readonly HashSet<ToothPartType> MergedParts = new HashSet<ToothPartType>
        {
            ToothPartType.MergedPartMain, ToothPartType.MergedBridge,
        };

        // The module tests ANATOMY and FRIENDS_WAX_UP next to this set, so they are not in it.
        public static readonly HashSet<ToothPartType> MergedBridgesOrWaxups = new HashSet<ToothPartType>
        {
            ToothPartType.MergedBridge, ToothPartType.WAX_UP, ToothPartType.WaxupOnImplant,
            ToothPartType.WaxupReduced, ToothPartType.WaxupReducedOnImplant,
        };

        // DentureTooth and Bridge are tested next to this set, so they are not in it.
        public static readonly HashSet<ToothPartType> MergedBridgesOrWaxupsOrPonticsOrTeethExcludingSubstructuresAndOtherAppliances = new HashSet<ToothPartType>(MergedBridgesOrWaxups)
        {
            ToothPartType.ReplaceablePontic,
            ToothPartType.ANATOMY, ToothPartType.CROWN, ToothPartType.Crown, ToothPartType.CrownReduced,
            ToothPartType.EndoCrown, ToothPartType.ProstheticTooth,
        };

        // Checked before the prosthetic and denture types, so only the model/gingiva designs.
        public static readonly HashSet<ToothPartType> ModelBuilderResults = new HashSet<ToothPartType>
        {
            ToothPartType.GingivaModelDesign100, ToothPartType.VirtualGingivaDesign, ToothPartType.VirtualGingivaMatrix,
        };

        // Part types of a reconstruction proper; a base whose part type is not in here counts as partial framework.
        public static readonly HashSet<ToothPartType> Reconstructions = new HashSet<ToothPartType>
        {
            ToothPartType.Crown, ToothPartType.CROWN, ToothPartType.CrownReduced, ToothPartType.Coping,
            ToothPartType.EndoCrown, ToothPartType.Inlay, ToothPartType.Onlay, ToothPartType.Veneer,
            ToothPartType.Telescope, ToothPartType.Telescopes, ToothPartType.Bridge, ToothPartType.BridgeElement,
            ToothPartType.MergedBridge, ToothPartType.MergedPartMain, ToothPartType.Overpress,
            ToothPartType.ANATOMY, ToothPartType.WAX_UP, ToothPartType.WaxupOnImplant, ToothPartType.WaxupReduced,
            ToothPartType.WaxupReducedOnImplant, ToothPartType.ProstheticTooth, ToothPartType.DentureTooth,
            ToothPartType.ReplaceablePontic,
        };
    }
}
