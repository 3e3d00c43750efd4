// Replacement for the CAD's DentalData.ToothPart (a part of a design loaded into the scene): the data-model side of it.
using System.Collections.Generic;

namespace DentalData
{
    /// <summary>
    /// A part of a design (crown, bridge, abutment ...) with the teeth it is built on. In the CAD it is a scene object:
    /// its mesh, mesh data (GetMeshData_*) and disposal come from DentalBaseDotNet.ViewerObject, which this partial
    /// class takes as base once the mesh side is present (a one-line part "partial class ToothPart : ViewerObject").
    /// </summary>
    public partial class ToothPart
    {
        public ToothPartType PartType { get; set; }
        public List<Tooth> Teeth { get; set; } = new List<Tooth>();
        /// <summary>True when the part is screwed onto implants (it has screw channels).</summary>
        public bool IsScrewRetained { get; set; }
        /// <summary>SHA hash (hex) of the file the part was loaded from; null when not loaded from a file.</summary>
        public string HashFromFileOnLoad { get; set; }
    }
}
