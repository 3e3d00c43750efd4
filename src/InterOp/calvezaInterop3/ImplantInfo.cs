/*
 * Holds one implant's placement data as public fields that XmlSerializer writes as XML elements,
 * and leaves out the matrix unless it is usable.
 */
namespace DentalNesting.InterOp.calvezaInterop3
{
    using DentalBaseDotNet;
    using DentalData;
    using System;
    using System.Xml.Serialization;

    [Serializable()]
    public  class ImplantInfo
    {
        public int? ElementIndexInBridge;
        public Vec3? CenterPoint;
        public string CenterPointMWD;
        public bool? IsAngulated;
        public string ImplantLibraryDescriptor;
        public string ImplantGeometryFileName;
        public string ImplantGeometryFileHashSHA;
        public Matrix4? ImplantGeometryMatrixFromFile;

        [XmlIgnore]
        public bool ImplantGeometryMatrixFromFileSpecified
        { get
            {
                // A null, NaN or infinite, or all-zero matrix gives false, so the serializer skips
                // the matrix element.
                return this.ImplantGeometryMatrixFromFile.HasValue && !this.ImplantGeometryMatrixFromFile.Value.isNaN_Or_Infinity && !this.ImplantGeometryMatrixFromFile.Value.isZero;
            } }
    }
}
