/*
 * Enumerates the setting keys of a nesting, covering blank size, supports and stabilizers, empty
 * space around parts, material removal offsets, scale and shrink input, break-off after milling,
 * display opacities and placement heights on load. Names are grouped by topic while numbers stay
 * fixed, so moving a name to another group never changes its key, but changing or reusing a number
 * does.
 */
using System;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Windows.Controls;

using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;
using ExoNetBinarySerialization;
using System.Windows.Forms;

namespace DentalNesting
{
    /// <summary>
    /// Keys are identified by their explicit numbers, not position. Members are grouped by topic,
    /// so numbers jump around. Every value from 1 to 124 is taken, so a new key takes 125.
    /// </summary>
    [Serializable]
    public enum NestingParam
    {
        /// <summary>
        /// Zero, so an unset NestingParam field reads as this key, which names no setting.
        /// </summary>
        UnknownParameter = 0, 

        /// <summary>
        /// Blank dimensions as diameter and height.
        /// </summary>
        BlockDiameter = 1,
        BlockHeight = 2,

        /// <summary>
        /// Empty space kept around parts, with bounds for its slider; the keys 79 to 81 repeat this
        /// set for the case where virtual gingiva exists.
        /// </summary>
        MaterialEmptySpace = 3,
        MaterialEmptySpaceMinSlider = 4,
        MaterialEmptySpaceMaxSlider = 5,
        MaterialEmptySpaceIfVirtualGingivaExists = 79,
        MaterialEmptySpaceMinSliderIfVirtualGingivaExists = 80,
        MaterialEmptySpaceMaxSliderIfVirtualGingivaExists = 81,

        /// <summary>
        /// Support diameters, plain and on a stabilizer, each with minimum and maximum keys
        /// numbered away from it.
        /// </summary>
        SupportDiameter = 6,
        SupportDiameterOnStabilizer = 7,
        SupportDiameterMinimum = 56,
        SupportDiameterMaximum = 61,
        SupportDiameterOnStabilizerMinimum = 64,
        SupportDiameterOnStabilizerMaximum = 65,
        
        /// <summary>
        /// Diameters of supports to the top and to the bottom; only the top one has bounds keys.
        /// </summary>
        SupportToTopDiameter = 26,
        SupportToTopDiameterMinimum = 62,
        SupportToTopDiameterMaximum = 63,
        SupportToBottomDiameter = 27,

        /// <summary>
        /// Angled counterpart of the empty space value and its slider bounds.
        /// </summary>
        MaterialEmptySpaceAngle = 8,
        MaterialEmptySpaceMinSliderAngled = 9,
        MaterialEmptySpaceMaxSliderAngled = 10,

        MillingAngleFromTop = 11,
        MillingAngleFromBottom = 12,

        WriteUndercutAngles = 13,

        StampOutAlgorithm3D = 14,

        MaterialBlockUntouchableBorder = 15,
        ScaleFactorOrShrinkPercentage = 16,

        /// <summary>
        /// Lot number and product code switches; the last two decide whether a missing code is
        /// generated and whether a material guid is always generated.
        /// </summary>
        MaterialBlockLotNrEnabled = 17,
        MaterialBlockProductCodeEnabled = 78,
        MaterialBlockProductCodeGenerateAutomaticallyIfMissing = 109,
        MaterialBlockProductCodeAlwaysGenerateMaterialGuid = 112,

        /// <summary>
        /// Blank display settings, plus the lowest and highest block ID.
        /// </summary>
        SupportMaterialBlockTexture3D = 18,
        MaterialBlockOpacity = 19,
        MaterialBlockWallsOpacity = 20,
        MaterialBlockBeforeStampOutOpacity = 21,
        MaterialBlockBackfaceCulling = 22,
        MaterialBlockIDMin = 23,
        MaterialBlockIDMax = 24,

        ColliderLineThickness = 25,

        SupportToTopConeAngle = 67,

        StabilizerMaxConnectingHeight = 28,
        StabilizerMinConnectingHeight = 77,
        
        /// <summary>
        /// Axis offsets for material removal, one key per feature kind; the keys 114 and 118 belong
        /// to this group too.
        /// </summary>
        RemoveMaterialAxisOffset_Default = 29,
        RemoveMaterialAxisOffset_Attachment = 30,
        RemoveMaterialAxisOffset_ScrewChannel = 31,
        RemoveMaterialAxisOffset_ImplantGeometry = 32,
        RemoveMaterialAxisOffset_Abutment = 33,
        RemoveMaterialAxisOffset_Telescope = 34,
        RemoveMaterialAxisOffset_CrownBottom = 35,
        RemoveMaterialAxisOffset_EmergenceProfile = 50,
        RemoveMaterialAxisOffset_ApplyStampOutDistanceMaxFactor = 51,
        RemoveMaterialAxisOffset_BiteSplint = 114,

        SupportDistanceToCrownBorderDefault = 36,
        SupportDistanceToCrownBorderMinimum = 106,

        /// <summary>
        /// Scale input comes in five parallel families sharing their names with
        /// NestingScaleFactorDisplayType: scale factor, scale percentage, shrink factor, shrink
        /// percentage and OEM customer code, each with decimals, minimum, maximum and slider step
        /// keys. Only scale factor adds a default, a display type and a hide-slider switch.
        /// </summary>
        ScaleFactorMinValue = 37,
        ScaleFactorMaxValue = 38,
        ScaleFactorDefaultValue = 45,
        ScaleFactorDisplayType = 46,
        ScaleFactorInputDecimals = 47,
        ScaleFactorHideUserSlider = 52,
        ScaleFactorSliderLargeChange = 82,
        ScaleFactorSliderSmallChange = 83,

        ScalePercentageInputDecimals = 84,
        ScalePercentageMinValue = 85,
        ScalePercentageMaxValue = 86,
        ScalePercentageSliderLargeChange = 87,
        ScalePercentageSliderSmallChange = 88,

        ShrinkFactorInputDecimals = 89,
        ShrinkFactorMinValue = 90,
        ShrinkFactorMaxValue = 91,
        ShrinkFactorSliderLargeChange = 92,
        ShrinkFactorSliderSmallChange = 93,

        ShrinkPercentageInputDecimals = 94,
        ShrinkPercentageMinValue = 95,
        ShrinkPercentageMaxValue = 96,
        ShrinkPercentageSliderLargeChange = 97,
        ShrinkPercentageSliderSmallChange = 98,

        OEMCustomerFCodeInputDecimals = 99,
        OEMCustomerFCodeMinValue = 100,
        OEMCustomerFCodeMaxValue = 101,
        OEMCustomerFCodeSliderLargeChange = 102,
        OEMCustomerFCodeSliderSmallChange = 103,

        /// <summary>
        /// Break-off after milling: a type key named like the DisconnectAfterMillingType enum, and
        /// a percentage with its own bounds.
        /// </summary>
        DisconnectAfterMillingType = 104,
        DisconnectAfterMillingPercentage = 39,
        DisconnectAfterMillingPercentageMin = 48,
        DisconnectAfterMillingPercentageMax = 49,

        SupportLengthToSupportIncrement = 40,

        UndercutMaxVisualizationDistance = 41,

        /// <summary>
        /// The same type and percentage pair for disconnecting from the support holder, without
        /// bounds keys.
        /// </summary>
        DisconnectFromSupportHolderType = 42,
        DisconnectFromSupportHolderPercentage = 43,

        MaterialBlockSupportHolderOpacity = 44,

        SupportToTopIsRound = 66,
        SupportToTopCylindricalLength = 68,

        /// <summary>
        /// Supports to the holder area: whether only that area is allowed, and the largest and
        /// smallest count.
        /// </summary>
        AllowSupportsOnlyToHolderArea = 53,
        SupportsToHolderAreaMaxNumber = 54,
        SupportsToHolderAreaMinNumber = 55,
        SupportToTopDistanceFromTop = 72,

        /// <summary>
        /// Opacities of machine orbit, collider orbit and collision border visuals.
        /// </summary>
        MachineOrbitDecoratorOpacity = 57,
        MachineOrbitColliderOpacity = 58,
        MaterialBlockColliderOrbitOpacity = 59,
        MaterialBlockCollisionBorderOpacity = 60,

        StabilizerDistanceFromTop = 69,

        SupportDiameterFromStabilizerToBridge = 70,
        SupportDiameterFromStabilizerFromLibraryToBridge = 71,

        AllowSupportToPreparationAreaByDefault = 105,

        MaterialEmptySpaceRestrictsSupportInSupportHolderCase = 107,

        /// <summary>
        /// Distances applied on load from top and bottom, kept apart for model parts and for
        /// reconstructions.
        /// </summary>
        ModelPartsDistanceFromTopOnLoad = 73,
        ModelPartsDistanceFromBottomOnLoad = 75,
        ReconstructionDistanceFromTopOnLoad = 74,
        ReconstructionDistanceFromBottomOnLoad = 76,

        ReconstructionInitialPlacementInHolderCaseOppositHolderSideMininimumDistancePlacementOffset = 108,

        /// <summary>
        /// Default number of supports for a single crown and for a bridge.
        /// </summary>
        DefaultSupportCountSingleCrown = 110,
        DefaultSupportCountBridgeCrown = 111,

        SupportMinDistanceOnReconstructions = 113,

        HolderClampOpenAreaDefinitionAllowed = 115,
        HolderClampOpenAreaDefinitionDistanceMarkerDefaultAngle = 116,

        NestingVisualizeCNCToolPathImplantScrewHoleDepthDeviationProblemMaxLimit = 117,

        RemoveMaterialAxisOffset_PreparationBorder = 118,

        /// <summary>
        /// Default placement height of a new part: its bottom above the blank bottom (Height), or
        /// its top below the blank top (BottomOnTopOfBlank), and the stock offset that forces the
        /// middle placement. NaN leaves the placement unchanged. The _ToolingAndModels keys apply
        /// to model builder parts.
        /// </summary>
        ReconstructionDefaultHeight = 119,
        ReconstructionDefaultHeight_ToolingAndModels = 120,
        ReconstructionDefaultBottomOnTopOfBlank = 121,
        ReconstructionDefaultBottomOnTopOfBlank_ToolingAndModels = 122,
        ReconstructionMaterialBlankStockOffsetAccordingToDefaultHeight = 123,
        ReconstructionMaterialBlankStockOffsetAccordingToDefaultHeight_ToolingAndModels = 124,
    }
}
