// Replacement for DentalBaseDotNet's 3D-viewer enums (the maker's library): the values the module uses.
namespace DentalBaseDotNet
{
    // 0 = not a mouse collider (the module tests IsMouseCollider != 0); duplicate copies of the same code use
    // None, NONE, Nothing, Off, False and Disabled in the same places.
    public enum MouseColliderState
    {
        None = 0,
        NONE = 0,
        Nothing = 0,
        Off = 0,
        False = 0,
        Disabled = 0,

        Active = 1,
        Visual = 2,
        Enabled = 3,
        enabled = 4,
        Partwise = 5,
        TriangleMeshCollider = 6,
        SolidColliderMode = 7,
        ConvexColliderMode = 8,
        IsMouseColliderNormal = 9,
        IsMouseColliderPassiveHack = 10,
        CollidesWithRayCast = 11,
        CollidesWithZoom = 12,
        REAL_COLLIDER = 13,
        VIRTUAL_COLLIDER = 14,
        IgnoreDepth = 15,
        EnablePoint = 16,
        HollowObjectWithParentReferenceForExport = 17,
    }

    // Solid is the default: a duplicate copy of the same code writes default(DrawStyle3D) where the other writes Solid.
    public enum DrawStyle3D
    {
        Solid = 0,
        Default = 0,
        Blended = 1,
        NoneBlurry = 2,
        Edges_PointCloudSkipped = 3,
    }

    public enum ViewerMouseButtons
    {
        None = 0,
        Left = 1,
    }

    public enum FreeformType
    {
        ReconstructionObjectMove = 0,
        FreeformCanMoveAnyDirection = 1,
        FreeformCanMoveFormAndRotateAnyDirection = 2,
        FreeformCanMoveOnlyAsSurfaceAttachedObject = 3,
        FreeformSpinFixedAnyDirection = 4,
        MouseCollider_FreeformImplicit_MouseConstraint = 5,
        MouseCollider_FreeformImplicit_MouseRotConstraint = 6,
        MouseCollider_FreeformImplicit_SpecialSupport2_Hack = 7,
        ROTATE = 8,
        ROTATE4AXIS = 9,
        TRIMESH = 10,
        SpringDown = 11,
        cnRotation = 12,
        cnTwist = 13,
    }

    public enum FreeformDirectionType
    {
        fdCustom_pull_rotation_direction_object_front_view = 0,
        Constant = 1,
        CoordinateSystemLocal = 2,
        CustomVector = 3,
        Direction_Virtual = 4,
        Direction_Z = 5,
        Freeform = 6,
        FreeformNormal = 7,
        FreeformTranslationOfXYAxisAboutPointDirectionY = 8,
        NormalOfMeshPart = 9,
        UserDefined = 10,
    }

    // None and NoSpecialCenterPoint stand in the same place in duplicate copies of the same code.
    public enum FreeformCenterPointType
    {
        None = 0,
        NoSpecialCenterPoint = 0,
        Point = 1,
        UseGivenCenterPoint = 2,
        customPoint = 3,
        ObjectMassCenter = 4,
        CameraDolly_CenterOfBoundingBox = 5,
        FreeformCenterPointEyePointNormal = 6,
    }
}
