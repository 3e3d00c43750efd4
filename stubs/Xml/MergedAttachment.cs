// Replacement for the CAD's construction-info file schema (ConstructionInfoFileXML): an attachment merged into a part, as an XmlSerializer class.
using System.Collections.Generic;
using System.Xml.Serialization;
using DentalBaseDotNet;

namespace ConstructionInfoFileXML
{
    /// <summary>
    /// An attachment merged into a part: its library file, placement (axes, center, zero, matrix, size) and, for text
    /// or profile attachments, their descriptors. Conventions as in ConstuctionInfo.cs.
    /// </summary>
    public class MergedAttachment
    {
        public int? Number { get; set; }
        [XmlIgnore] public bool NumberSpecified => Number.HasValue;

        public string Filename { get; set; }
        public string FileHashSHA { get; set; }
        public string Signature { get; set; }
        /// <summary>True when the attachment is subtracted from the part instead of added.</summary>
        public bool Subtract { get; set; }
        public int? AllowScaling { get; set; }
        public bool? AllowedToChangeAnything { get; set; }
        public Matrix4 Matrix { get; set; } = Matrix4.Identity;

        Vec3 axisX = Vec3.NaN;
        public Vec3 AxisX { get => axisX; set { axisX = value; AxisXSpecified = true; } }
        [XmlIgnore] public bool AxisXSpecified { get; set; }

        Vec3 axisY = Vec3.NaN;
        public Vec3 AxisY { get => axisY; set { axisY = value; AxisYSpecified = true; } }
        [XmlIgnore] public bool AxisYSpecified { get; set; }

        Vec3 axisZ = Vec3.NaN;
        public Vec3 AxisZ { get => axisZ; set { axisZ = value; AxisZSpecified = true; } }
        [XmlIgnore] public bool AxisZSpecified { get; set; }

        Vec3 center = Vec3.NaN;
        public Vec3 Center { get => center; set { center = value; CenterSpecified = true; } }
        [XmlIgnore] public bool CenterSpecified { get; set; }

        Vec3 zero = Vec3.NaN;
        public Vec3 Zero { get => zero; set { zero = value; ZeroSpecified = true; } }
        [XmlIgnore] public bool ZeroSpecified { get; set; }

        Vec3 axisSize = Vec3.NaN;
        /// <summary>Full edge lengths of the attachment's box along AxisX, AxisY, AxisZ, centered at CenterForAxisSize.</summary>
        public Vec3 AxisSize { get => axisSize; set { axisSize = value; AxisSizeSpecified = true; } }
        [XmlIgnore] public bool AxisSizeSpecified { get; set; }
        public Vec3 CenterForAxisSize { get; set; } = Vec3.NaN;

        public TextDescriptor TextDescriptor { get; set; }
        [XmlIgnore] public bool TextDescriptorSpecified => TextDescriptor != null;
        public ProfileDescriptor ProfileDescriptor { get; set; }
        [XmlIgnore] public bool ProfileDescriptorSpecified => ProfileDescriptor != null;
    }

    /// <summary>The text of a text attachment and the box of each character.</summary>
    public class TextDescriptor
    {
        public string Text { get; set; }
        public List<OrientedBox> CharacterBoundingBoxes { get; set; }
    }

    /// <summary>A profile attachment (a cross-section swept along a curve).</summary>
    public class ProfileDescriptor
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string ClassType { get; set; }
        public string StandardType { get; set; }
        public string ExternalTypeDescriptor { get; set; }
        public string PluginName { get; set; }
        public double Length { get; set; }
        public double Extrusion { get; set; }
        public bool Rotational { get; set; }
        public bool AlongCurveCircular { get; set; }
        public bool AlongCurveUpsideDown { get; set; }
        public bool AlongCurveMakePlanar { get; set; }
        public double AlongCurveHeightAbove { get; set; }
        public List<ProfileParameter> Parameters { get; set; }
        [XmlIgnore] public bool ParametersSpecified => Parameters?.Count > 0;
    }

    /// <summary>A named value of a profile attachment.</summary>
    public class ProfileParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
