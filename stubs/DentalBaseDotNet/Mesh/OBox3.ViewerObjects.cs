// Replacement for DentalBaseDotNet's OBox3 constructor over viewer objects (the maker's geometry library): the box around several meshes.
using System.Collections.Generic;
using System.Linq;

namespace DentalBaseDotNet
{
    public partial struct OBox3
    {
        /// <summary>Box around the world vertices of the objects, with third axis axisZ and first axis axisX.</summary>
        public OBox3(List<ViewerObject> objects, Vec3 axisZ, Vec3 axisX)
            : this((objects ?? new List<ViewerObject>()).Where(o => o != null).SelectMany(o => o.WorldPoints()), axisZ, axisX) { }
    }
}
