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
    }
}
