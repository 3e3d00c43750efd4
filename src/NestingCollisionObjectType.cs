namespace DentalNesting
{
    /// <summary>
    /// What a blank collider (NestingCollisionObject) stands for; kept in its mesh data
    /// "NestingCollisionObjectType". Values above 0 are parts of the holder (orbit, clamp border,
    /// preform holder, support holder area), which are left out of the collision checks when the
    /// blank type disables holder collisions; untagged colliders (0) and the negative ones stay.
    /// </summary>
    public enum NestingCollisionObjectType
    {
        MaterialBlockUsableHeightLimitColliderForPremillBox = -2,
        MaterialBlockTransponderCollider = -1,
        None = 0,
        MaterialBlockOrbitCollisionBorder = 1,
        MaterialBlockOrbitCollider = 2,
        MaterialBlockGeneratedCollisionBorder = 3,
        MaterialBlockMultiPreformCollider = 4,
        MaterialBlockHolderSupportArea = 5,
    }
}
