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
            CylindricalXLeft = 10,
            CylindricalXRight = 11,
            CylindricalYLeft = 12,
            CylindricalYRight = 13,
            CylindricalZLeft = 14,
            CylindricalZRight = 15,

        Cuboidal = 100,
            /// <summary>
            /// Same value 100 as Cuboidal: the two names compare equal, ToString may return either,
            /// and a switch cannot list both.
            /// </summary>
            CuboidalSlot = 100,
    }
}
