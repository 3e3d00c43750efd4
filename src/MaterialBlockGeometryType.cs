using System;

namespace DentalNesting
{
    [Serializable]
    public enum MaterialBlockGeometryType
    {
        //Negative values are not real geometries and are meant for GUI or internal usage
        MultiPreform = -2,
        ContourFile = -1,

        //Positive values mean actual geometries that are actually built with geometry functions
        Cylindrical = 0,
            /// <summary>
            /// A round disc given by its diameter (Width); its collision border is a circle.
            /// </summary>
            Disk = 1,
            CylindricalXLeft = 10,
            CylindricalXRight = 11,
            CylindricalYLeft = 12,
            CylindricalYRight = 13,
            CylindricalZLeft = 14,
            CylindricalZRight = 15,

        Cuboidal = 100,
            /// <summary>
            /// A cuboid centred on the origin, not moved onto x = 0 as Cuboidal is.
            /// </summary>
            CuboidalSlot = 101,

        //Shapes taken from the descriptor's blank file (MaterialBlockFile) as they are
        Pad = 200,
        Pins = 201,
        StructuredBlank = 202,
        BiteSplintBlank = 203,
        ArbitraryBlankShape = 204,
        ProducingBlank = 205,
    }
}
