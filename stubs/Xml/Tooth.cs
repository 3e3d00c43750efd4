// Replacement for the CAD's construction-info file schema (ConstructionInfoFileXML): a tooth with its axes, margins and implant data, as an XmlSerializer class.
using System.Collections.Generic;
using System.Xml.Serialization;
using DentalBaseDotNet;
using DentalData;

namespace ConstructionInfoFileXML
{
    /// <summary>
    /// A tooth of the case (FDI Number): its reconstruction and implant type, axes, margin curves and implant data.
    /// Conventions as in ConstuctionInfo.cs (absent points/axes NaN, absent matrices identity, XxxSpecified flags).
    /// </summary>
    public class Tooth
    {
        public int Number { get; set; }
        public ReconstructionType ReconstructionType { get; set; }
        public ImplantType ImplantType { get; set; }
        public string SuggestedStrategy { get; set; }
        public List<Parameter> ParametersUsed { get; set; } = new List<Parameter>();

        public Vec3 Center { get; set; } = Vec3.NaN;
        /// <summary>Insertion axis (pointing against the insertion direction, i.e. occlusal).</summary>
        public Vec3 Axis { get; set; } = Vec3.NaN;
        public Vec3 AxisMesial { get; set; } = Vec3.NaN;
        public Vec3 AxisBuccal { get; set; } = Vec3.NaN;
        public Vec3 AxisAbutmentTop { get; set; } = Vec3.NaN;
        public Vec3 AxisAttachment { get; set; } = Vec3.NaN;
        public Vec3 AxisOverpress { get; set; } = Vec3.NaN;
        public Vec3 AxisTelescope { get; set; } = Vec3.NaN;
        public Vec3 AxisImplantAsymetric { get; set; } = Vec3.NaN;
        public Vec3 ScrewCenter { get; set; } = Vec3.NaN;

        Vec3 axisImplant = Vec3.NaN;
        public Vec3 AxisImplant { get => axisImplant; set { axisImplant = value; AxisImplantSpecified = true; } }
        [XmlIgnore] public bool AxisImplantSpecified { get; set; }

        Vec3 axisScrew = Vec3.NaN;
        public Vec3 AxisScrew { get => axisScrew; set { axisScrew = value; AxisScrewSpecified = true; } }
        [XmlIgnore] public bool AxisScrewSpecified { get; set; }

        Vec3 axisWaxupBottom = Vec3.NaN;
        public Vec3 AxisWaxupBottom { get => axisWaxupBottom; set { axisWaxupBottom = value; AxisWaxupBottomSpecified = true; } }
        [XmlIgnore] public bool AxisWaxupBottomSpecified { get; set; }

        Vec3 axisThimbleCrownBottom = Vec3.NaN;
        public Vec3 AxisThimbleCrownBottom { get => axisThimbleCrownBottom; set { axisThimbleCrownBottom = value; AxisThimbleCrownBottomSpecified = true; } }
        [XmlIgnore] public bool AxisThimbleCrownBottomSpecified { get; set; }

        Vec3 axisEndoCrownPost = Vec3.NaN;
        public Vec3 AxisEndoCrownPost { get => axisEndoCrownPost; set { axisEndoCrownPost = value; AxisEndoCrownPostSpecified = true; } }
        [XmlIgnore] public bool AxisEndoCrownPostSpecified { get; set; }

        Vec3 axisBarTop = Vec3.NaN;
        public Vec3 AxisBarTop { get => axisBarTop; set { axisBarTop = value; AxisBarTopSpecified = true; } }
        [XmlIgnore] public bool AxisBarTopSpecified { get; set; }

        Vec3 axisBiteSplintTop = Vec3.NaN;
        public Vec3 AxisBiteSplintTop { get => axisBiteSplintTop; set { axisBiteSplintTop = value; AxisBiteSplintTopSpecified = true; } }
        [XmlIgnore] public bool AxisBiteSplintTopSpecified { get; set; }

        Vec3 axisProstheticBase = Vec3.NaN;
        public Vec3 AxisProstheticBase { get => axisProstheticBase; set { axisProstheticBase = value; AxisProstheticBaseSpecified = true; } }
        [XmlIgnore] public bool AxisProstheticBaseSpecified { get; set; }

        Vec3 axisProstheticBasePocket = Vec3.NaN;
        public Vec3 AxisProstheticBasePocket { get => axisProstheticBasePocket; set { axisProstheticBasePocket = value; AxisProstheticBasePocketSpecified = true; } }
        [XmlIgnore] public bool AxisProstheticBasePocketSpecified { get; set; }

        Vec3 axisOverpressScrewChannel = Vec3.NaN;
        public Vec3 AxisOverpressScrewChannel { get => axisOverpressScrewChannel; set { axisOverpressScrewChannel = value; AxisOverpressScrewChannelSpecified = true; } }
        [XmlIgnore] public bool AxisOverpressScrewChannelSpecified { get; set; }

        Vec3 screwCenterOverpress = Vec3.NaN;
        public Vec3 ScrewCenterOverpress { get => screwCenterOverpress; set { screwCenterOverpress = value; ScrewCenterOverpressSpecified = true; } }
        [XmlIgnore] public bool ScrewCenterOverpressSpecified { get; set; }

        Vec3 screwChannelStart = Vec3.NaN;
        public Vec3 ScrewChannelStart { get => screwChannelStart; set { screwChannelStart = value; ScrewChannelStartSpecified = true; } }
        [XmlIgnore] public bool ScrewChannelStartSpecified { get; set; }

        Vec3 screwChannelStartAngulated = Vec3.NaN;
        public Vec3 ScrewChannelStartAngulated { get => screwChannelStartAngulated; set { screwChannelStartAngulated = value; ScrewChannelStartAngulatedSpecified = true; } }
        [XmlIgnore] public bool ScrewChannelStartAngulatedSpecified { get; set; }

        Vec3 screwChannelEnd = Vec3.NaN;
        public Vec3 ScrewChannelEnd { get => screwChannelEnd; set { screwChannelEnd = value; ScrewChannelEndSpecified = true; } }
        [XmlIgnore] public bool ScrewChannelEndSpecified { get; set; }

        /// <summary>0 or absent: straight screw channel; above 0: angulated.</summary>
        public int? AngulatedScrewChannelType { get; set; }

        public Matrix4 ZRotationMatrixAbutment { get; set; } = Matrix4.Identity;
        public Matrix4 ZRotationMatrixOverpress { get; set; } = Matrix4.Identity;

        Matrix4 zRotationMatrix = Matrix4.Identity;
        public Matrix4 ZRotationMatrix { get => zRotationMatrix; set { zRotationMatrix = value; ZRotationMatrixSpecified = true; } }
        [XmlIgnore] public bool ZRotationMatrixSpecified { get; set; }

        Matrix4 matrixAttachment = Matrix4.Identity;
        public Matrix4 MatrixAttachment { get => matrixAttachment; set { matrixAttachment = value; MatrixAttachmentSpecified = true; } }
        [XmlIgnore] public bool MatrixAttachmentSpecified { get; set; }

        Matrix4 matrixImplantGeometry = Matrix4.Identity;
        public Matrix4 MatrixImplantGeometry { get => matrixImplantGeometry; set { matrixImplantGeometry = value; MatrixImplantGeometrySpecified = true; } }
        [XmlIgnore] public bool MatrixImplantGeometrySpecified { get; set; }

        Matrix4 prostheticToothBlankHolderAlignmentMatrix = Matrix4.Identity;
        public Matrix4 ProstheticToothBlankHolderAlignmentMatrix { get => prostheticToothBlankHolderAlignmentMatrix; set { prostheticToothBlankHolderAlignmentMatrix = value; ProstheticToothBlankHolderAlignmentMatrixSpecified = true; } }
        [XmlIgnore] public bool ProstheticToothBlankHolderAlignmentMatrixSpecified { get; set; }

        public List<Vec3> Margin { get; set; }
        [XmlIgnore] public bool MarginSpecified => Margin?.Count > 0;
        /// <summary>Kind of the margin's bottom, e.g. "WaxupBottom" or a name containing "ThimbleCrown".</summary>
        public string MarginBottomType { get; set; }
        [XmlIgnore] public bool MarginBottomTypeSpecified => MarginBottomType != null;
        public List<Vec3> MarginWaxupBottom { get; set; }
        [XmlIgnore] public bool MarginWaxupBottomSpecified => MarginWaxupBottom?.Count > 0;
        public List<Vec3> MarginThimbleCrown { get; set; }
        [XmlIgnore] public bool MarginThimbleCrownSpecified => MarginThimbleCrown?.Count > 0;
        public List<Vec3> MarginEndoCrownPost { get; set; }
        [XmlIgnore] public bool MarginEndoCrownPostSpecified => MarginEndoCrownPost?.Count > 0;
        public List<Vec3> MarginEmergenceProfile { get; set; }
        [XmlIgnore] public bool MarginEmergenceProfileSpecified => MarginEmergenceProfile?.Count > 0;
        public List<Vec3> MarginImplantGeometry { get; set; }
        [XmlIgnore] public bool MarginImplantGeometrySpecified => MarginImplantGeometry?.Count > 0;
        public List<Vec3> MarginScrewOnImplantGeometry { get; set; }
        [XmlIgnore] public bool MarginScrewOnImplantGeometrySpecified => MarginScrewOnImplantGeometry?.Count > 0;
        public List<Vec3> MarginScrewOnTop { get; set; }
        [XmlIgnore] public bool MarginScrewOnTopSpecified => MarginScrewOnTop?.Count > 0;
        public List<Vec3> MarginScrewAboveAngulatedBend { get; set; }
        [XmlIgnore] public bool MarginScrewAboveAngulatedBendSpecified => MarginScrewAboveAngulatedBend?.Count > 0;
        public List<Vec3> ProstheticBasePocketMargin { get; set; }
        [XmlIgnore] public bool ProstheticBasePocketMarginSpecified => ProstheticBasePocketMargin?.Count > 0;
        public List<Vec3> ProstheticBaseMargin { get; set; }
        [XmlIgnore] public bool ProstheticBaseMarginSpecified => ProstheticBaseMargin?.Count > 0;
        public List<Vec3> MarginOverpress { get; set; }

        public string CutBackToothModelFilename { get; set; }
        public string FileNameAttachment { get; set; }

        /// <summary>CAM descriptor of the implant library entry ("library:type:subtype").</summary>
        public string ImplantLibraryEntryDescriptor { get; set; }
        public string ImplantLibraryEntryDisplayInformation { get; set; }
        public bool? ImplantLibraryEntryWithInterface { get; set; }
        public bool? ImplantLibraryEntryWithPremillAbutmentCollider { get; set; }
        public string ImplantLibraryEntryAllowDirectMillingWithoutInterfaceInCAMKeywords { get; set; }
        [XmlIgnore] public bool ImplantLibraryEntryAllowDirectMillingWithoutInterfaceInCAMKeywordsSpecified => ImplantLibraryEntryAllowDirectMillingWithoutInterfaceInCAMKeywords != null;
        public string ImplantGeometryFileHashSHA { get; set; }
        [XmlIgnore] public bool ImplantGeometryFileHashSHASpecified => ImplantGeometryFileHashSHA != null;
        public ImplantLibraryCAMImportInformation ImplantLibraryCAMImportInformation { get; set; }
    }

    /// <summary>The implant as named and placed by a CAM import (e.g. a converted order of another CAD).</summary>
    public class ImplantLibraryCAMImportInformation
    {
        public string ID { get; set; }
        public string IDExternal { get; set; }
        public string System { get; set; }
        public string Name { get; set; }
        public string ImplantSystem { get; set; }
        public double BaseRotationAngle { get; set; }

        Matrix4 implantMatrix = Matrix4.Identity;
        public Matrix4 ImplantMatrix { get => implantMatrix; set { implantMatrix = value; ImplantMatrixSpecified = true; } }
        [XmlIgnore] public bool ImplantMatrixSpecified { get; set; }

        Vec3 implantDirection = Vec3.NaN;
        public Vec3 ImplantDirection { get => implantDirection; set { implantDirection = value; ImplantDirectionSpecified = true; } }
        [XmlIgnore] public bool ImplantDirectionSpecified { get; set; }
    }
}
