/*
 * Plain data holders for imported axis geometry: Axis pairs a source and a target point with a
 * tooth id and an identifier, and ImplantAxes holds a position, three direction vectors and
 * descriptive strings.
 */
using DentalBaseDotNet;

namespace DentalNesting.DentalCAMReaders.Importer
{
    public class Axis
    {
        public Vec3 SourcePoint { get; set; }
        public Vec3 TargetPoint { get; set; }
        public int ToothId { get; set; }
        public string Id { get; set; }
        public bool? NotAMillingAxis;

        public override string ToString()
        {
            // Returns only the identifier, so an Axis with a null Id prints as null.
            return Id;
        }
    }

    public class ImplantAxes
    {
        public Vec3 AxisX;
        public Vec3 AxisY;
        public Vec3 AxisZ;
        public Vec3 Position;
        public string ImplantDescriptor;
        public string ToothDescriptor;
        public string ImplantAxesImportFileName;
        public string ImplantKITName;
        public string ImplantKITID;
    }
}
