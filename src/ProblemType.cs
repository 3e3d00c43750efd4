/*
 * Kinds of problem recorded for CNC file information, numbered explicitly from Unknown at zero to
 * implant screw hole depth deviation at three.
 */
using System;
using System.Xml.Serialization;
using DentalBaseDotNet;
using DentalHelperLib;
using ExoNetBinarySerialization;

namespace DentalNesting
{
    namespace CNCFileInformation
    {
        [Serializable]
        public enum ProblemType
        {
            Unknown=0,
            GenericCollisionOrToolSizeProblem=1,
            Collision = 2,
            ImplantScrewHoleDepthDeviation = 3,

        }
    }
}
