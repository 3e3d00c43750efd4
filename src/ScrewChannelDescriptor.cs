using DentalBaseDotNet;
using DentalConfig;
using ExoNetBinarySerialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;


namespace DentalNesting
{
    /// <summary>
    /// descripes a laser channel in an implant for reading the implant type from the geometry (laser writing).
    /// 2013-06-21 also used to collect information for coping of prosthetic components by implant libraries
    /// </summary>
    [Serializable()]
    public class ScrewChannelDescriptor
    {
        /// <summary>
        /// Points and directions are stored without any stated normalization or coordinate frame.
        /// The Angulated fields are meaningful only when IsAngulated is true.
        /// </summary>
        public Vec3 CenterOfBottom;
        public Vec3 CenterOfImplantGeometryScrewChannel;
        public Vec3 DirectionOfImplantGeometryScrewChannel;
        public bool IsAngulated;
        public Vec3 ScrewChannelStart;
        public Vec3 ScrewChannelStartAngulated;
        public Vec3 DirectionAngulated;

        public int ElementIndexInBridge;
        public int ToothNumber;
        public string ImplantLibraryDescriptor;
        public string ImplantGeometryFileName;
        public string ImplantGeometryFileHashSHA;
        /// <summary>
        /// The nullable fields use null to mean "not set", which is separate from false or the
        /// identity matrix.
        /// </summary>
        public Matrix4? ImplantGeometryMatrixFromFile = null;
        public bool? ImplantGeometryWithInterface = null;
        public bool? IsPremillAbutment = null;

        /// <summary>
        /// sub Objects (normaly the cement gap) of the actual implant.
        /// Important for coping the abutment/crown in the implant library.
        /// </summary>
        public Dictionary<SurfaceType, SubObject> SubObjectWithMargin = new Dictionary<SurfaceType, SubObject>();

        /// <summary>
        /// A value type, so a copy read from the dictionary is independent: changing it does not
        /// change the stored entry unless it is written back.
        /// </summary>
        public struct SubObject
        {
            public SurfaceType SurfaceType;
            /// <summary>
            /// index of the Subobject. this is not unique. but since the <see cref="SurfaceType"/> is currently only <see cref="SurfaceType.CementGap"/> this will work
            /// </summary>
            public int iSubObject;
            /// <summary>
            /// This may be null when no contour was recorded.
            /// </summary>
            public List<Vec3>? SubObjectMargin; //contour
        }
    }
}
