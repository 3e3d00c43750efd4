using System;

namespace DentalNesting
{
    /// <summary>
    /// No is 0 and the default. The machine-decides option is the only negative value, -1.
    /// </summary>
    [Serializable]
    public enum DisconnectAfterMillingType
    {
        YesButMachineDecidesWhereToCut = -1,
        No = 0,
        DistanceFromStart = 1,
        DistanceFromEnd = 2,
        WeightFromStart = 3,
        WeightFromEnd = 4,
        Middle = 5,
        OnReconstructionSurface = 6,

        /// <summary>
        /// Default types when break-off is switched on: On for machines with a single break-off
        /// type (the machine decides where to cut), MultiTypeDisabled for machines with several
        /// types (Middle; the other types are chosen by the user).
        /// </summary>
        On = YesButMachineDecidesWhereToCut,
        MultiTypeDisabled = Middle,
    }
}
