/*
 * Display forms of the scale value, with fixed sparse numbers and Unknown at -1.
 */
using System;

namespace DentalNesting
{
    [Serializable]
    public enum NestingScaleFactorDisplayType
    {
        Unknown = -1,

        ScaleFactor = 0,
        ShrinkPercentage = 1,
        ShrinkFactor = 2,

        OEMCustomerFCode = 8,

        ScalePercentage = 100,
    }
}
