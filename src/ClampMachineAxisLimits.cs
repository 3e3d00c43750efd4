using System;

namespace DentalNesting
{
    /// <summary>
    /// Explicit, serializable values. None = 0 is also what unset fields hold.
    /// </summary>
    [Serializable]
    public enum ClampMachineAxisLimits
    {
        None = 0,
        AxisZ = 1,
        Machine = 2,
        StampOut = 3,
        ManualRotation = 4,
        DefaultInclination = 5,
        /// <summary>
        /// The manual rotation limits of the machine (same limits as ManualRotation).
        /// </summary>
        ManualRotationLimits = 6,
        /// <summary>
        /// Axes given by the user, kept within the manual rotation limits.
        /// </summary>
        UserInput = 7,
        /// <summary>
        /// Insertion axes for CAM output: XYZ may tilt in every direction up to the machine
        /// limits; XYOnly in addition keeps the axis on the upper side of the XY plane.
        /// </summary>
        XYZ = 8,
        XYOnly = 9,
        /// <summary>
        /// Machine limits, then the axis may not lean to +Y and must point to +Z (YMinusZPlus),
        /// or may lean to -Y only while it points to +Z (YMinusZOrYPlus). Taken in the frame of
        /// the machine axis Z.
        /// </summary>
        YMinusZPlus = 10,
        YMinusZOrYPlus = 11,
        /// <summary>
        /// Fixed limits of 20 and 30 degrees for both machine angles.
        /// </summary>
        Limit0_20 = 12,
        Limit0_30 = 13,
    }
}
