// Stand-in for DentalBaseDotNet's CNCFileObject (the viewer object that shows and simulates a CNC tool path): it keeps the file name and the settings; no tool path is read or simulated.
using System;

namespace DentalBaseDotNet
{
    /// <summary>A CNC file shown in the viewer. The stand-in reads nothing: its mesh stays empty.</summary>
    [Serializable]
    public class CNCFileObject : ViewerObject
    {
        /// <summary>Precision of the milling simulation for new objects (set by the module from its settings).</summary>
        public static double SimulateMillingDefaultPrecision { get; set; }

        /// <summary>Keeps the name of the CNC file (the tool path itself is not loaded).</summary>
        public CNCFileObject(Viewer viewer, string fileName) : base(viewer)
        {
            FileName = fileName;
            SimulateMillingPrecision = SimulateMillingDefaultPrecision;
        }

        public double SimulateMillingPrecision { get; set; }
        /// <summary>Diameter of the tool shaft drawn along the path.</summary>
        public double ToolShaftDiameter { get; set; }
        /// <summary>Draw the path as lines.</summary>
        public bool Wireframe { get; set; }
        /// <summary>The blank the simulation mills from.</summary>
        public OBox3 AvailableMaterialBoundingBox { get; set; } = OBox3.EmptyBox;
    }
}
