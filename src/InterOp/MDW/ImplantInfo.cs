namespace DentalNesting.InterOp.MDW
{
    #region Imports
    using System;
    using System.Xml.Serialization;
    using DentalBaseDotNet;
    using System.Security.Cryptography;
    using DentalHelperLib;
    using DentalData;
    #endregion

    #region OLD MDW INTERFACE STRUCTS

    /// <summary>
    /// XmlSerializer uses these field names as XML element names, so renaming a field changes the
    /// exchanged format. Same fields as the calvezaInterop3 ImplantInfo.
    /// </summary>
    [Serializable()]
    public partial class ImplantInfo
    {

        public int? ElementIndexInBridge;
        public Vec3? CenterPoint;
        public String CenterPointMWD;
        public bool? IsAngulated;
        public String ImplantLibraryDescriptor;
        public String ImplantGeometryFileName;
        public String ImplantGeometryFileHashSHA;
        public Matrix4? ImplantGeometryMatrixFromFile;
        [XmlIgnore]
        public bool ImplantGeometryMatrixFromFileSpecified
        {
            get
            {
                // The matrix element is written only when the matrix is present, finite and not
                // all zero. Otherwise it is omitted.
                return ImplantGeometryMatrixFromFile.HasValue && !ImplantGeometryMatrixFromFile.Value.isNaN_Or_Infinity && !ImplantGeometryMatrixFromFile.Value.isZero;
            }
        }
    }
    #endregion
}
