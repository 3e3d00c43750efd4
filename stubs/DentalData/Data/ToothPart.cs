// Replacement for the CAD's DentalData.ToothPart (a part of a design loaded into the scene): a mesh with the data-model side of it.
using System.Collections.Generic;
using DentalBaseDotNet;

namespace DentalData
{
    /// <summary>A part of a design (crown, bridge, abutment ...) with the teeth it is built on; its mesh and mesh data come from ViewerObject.</summary>
    public partial class ToothPart : ViewerObject
    {
        public ToothPart(Viewer viewer = null) : base(viewer) { }

        /// <summary>Loads the mesh file (see ViewerObject).</summary>
        public ToothPart(Viewer viewer, string fileName) : base(viewer, fileName) { }

        public ToothPartType PartType { get; set; }
        public List<Tooth> Teeth { get; set; } = new List<Tooth>();
        /// <summary>True when the part is screwed onto implants (it has screw channels).</summary>
        public bool IsScrewRetained { get; set; }
        /// <summary>SHA-256 hash (hex) of the file the part was loaded from; null when not loaded from a file.</summary>
        public string HashFromFileOnLoad { get; set; }
    }
}
