// Replacement for the CAD's construction-info file schema (ConstructionInfoFileXML): the root, its part list and part data, as XmlSerializer classes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using DentalBaseDotNet;

namespace ConstructionInfoFileXML
{
    // Conventions of these classes: element names are the member names; points and axes that are absent are NaN,
    // matrices that are absent are the identity. An optional value member Xxx has a flag XxxSpecified that its
    // setter raises and XmlSerializer honours (the element is written only when set); for strings and objects
    // XxxSpecified means "not null", for lists "not empty" (XmlSerializer reads an absent list as an empty one).

    /// <summary>
    /// The root of a .constructionInfo file (root element &lt;ConstuctionInfo&gt;, the class name, spelling included):
    /// the case, the parts (ConstructionFileList) and the teeth they are built on. Load and save with
    /// ConfigBase.GetXmlSerializer(typeof(ConstuctionInfo)).
    /// </summary>
    public class ConstuctionInfo
    {
        public string ProjectName { get; set; }
        public string ProductName { get; set; }
        /// <summary>Free text about the producing program's build.</summary>
        public string StaticInfo { get; set; }
        public string EngineBuildString { get; set; }

        int engineBuild;
        /// <summary>Build number of the program that wrote the file.</summary>
        public int EngineBuild { get => engineBuild; set { engineBuild = value; EngineBuildSpecified = true; } }
        [XmlIgnore] public bool EngineBuildSpecified { get; set; }

        /// <summary>Time of saving, formatted with ConstructionFile.DateTimeFormatForSaveTime.</summary>
        public string SaveTime { get; set; }
        public string ManufacturerId { get; set; }
        public string ManufacturingProcessID { get; set; }

        public int PracticeId { get; set; }
        public string PracticeName { get; set; }
        [XmlIgnore] public bool PracticeNameSpecified => PracticeName != null;
        public int PatientId { get; set; }
        public string PatientName { get; set; }
        [XmlIgnore] public bool PatientNameSpecified => PatientName != null;
        public string PatientNameFirst { get; set; }
        [XmlIgnore] public bool PatientNameFirstSpecified => PatientNameFirst != null;
        public int TechnicianId { get; set; }
        public string TechnicianName { get; set; }
        [XmlIgnore] public bool TechnicianNameSpecified => TechnicianName != null;
        public string TechnicianNameFirst { get; set; }
        [XmlIgnore] public bool TechnicianNameFirstSpecified => TechnicianNameFirst != null;

        /// <summary>The parts of the case, one per mesh file.</summary>
        public List<ConstructionFile> ConstructionFileList { get; set; } = new List<ConstructionFile>();

        public List<Tooth> Teeth { get; set; }

        /// <summary>File the info was loaded from (set by the loader, not stored in the file).</summary>
        [XmlIgnore] public string XmlLoaderConstructionInfoFileName { get; set; }
        /// <summary>Kind of import that made this info, e.g. a conversion from another format; null for a plain file.</summary>
        [XmlIgnore] public string XmlLoaderConstructionInfoImportType { get; set; }
        /// <summary>Name of the reader that made this info; null for the plain file reader.</summary>
        [XmlIgnore] public string XmlLoaderName { get; set; }
        /// <summary>Warnings collected while converting into this info, one per line.</summary>
        [XmlIgnore] public string XmlLoaderImportWarnings { get; set; }

        public Tooth GetToothByNumber(int number) => Teeth?.FirstOrDefault(t => t.Number == number);

        /// <summary>The part whose Filename has the file name of meshFile (ignoring case and folders).</summary>
        public ConstructionFile FindConstructionFileListEntry(string meshFile)
        {
            if (string.IsNullOrEmpty(meshFile))
                return null;
            string name = FileNameOf(meshFile);
            return ConstructionFileList?.FirstOrDefault(cf => cf?.Filename != null && string.Equals(FileNameOf(cf.Filename), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The last part of a path written with either kind of separator.</summary>
        static string FileNameOf(string path) => path.Replace('\\', '/').Split('/').Last();
    }

    /// <summary>One part of the case: its mesh file, part type, material and the teeth it covers.</summary>
    public class ConstructionFile
    {
        /// <summary>Format of ConstuctionInfo.SaveTime (invariant culture).</summary>
        public const string DateTimeFormatForSaveTime = "yyyy-MM-dd HH:mm:ss";

        /// <summary>The part's mesh file, usually a name relative to the info file's folder.</summary>
        public string Filename { get; set; }
        public int ConstructionFileIndex { get; set; }
        public string PartName { get; set; }
        /// <summary>Name of a DentalData.ToothPartType value.</summary>
        public string PartType { get; set; }
        public string Material { get; set; }
        public string MaterialName { get; set; }
        public string MaterialFamily { get; set; }
        public double Height { get; set; }

        /// <summary>FDI numbers of the teeth of the part.</summary>
        public List<int> ToothNumbers { get; set; } = new List<int>();
        public List<int> ThimbleToothNumbers { get; set; }
        [XmlIgnore] public bool ThimbleToothNumbersSpecified => ThimbleToothNumbers?.Count > 0;

        Vec3 axisInsertionForBridge = Vec3.NaN;
        public Vec3 AxisInsertionForBridge { get => axisInsertionForBridge; set { axisInsertionForBridge = value; AxisInsertionForBridgeSpecified = true; } }
        [XmlIgnore] public bool AxisInsertionForBridgeSpecified { get; set; }

        Vec3 bridgeSplitAxis = Vec3.NaN;
        public Vec3 BridgeSplitAxis { get => bridgeSplitAxis; set { bridgeSplitAxis = value; BridgeSplitAxisSpecified = true; } }
        [XmlIgnore] public bool BridgeSplitAxisSpecified { get; set; }

        Matrix4 zRotationMatrix = Matrix4.Identity;
        public Matrix4 ZRotationMatrix { get => zRotationMatrix; set { zRotationMatrix = value; ZRotationMatrixSpecified = true; } }
        [XmlIgnore] public bool ZRotationMatrixSpecified { get; set; }

        public bool? IsScrewRetained { get; set; }
        public bool? IsMergedWithWaxupBottom { get; set; }
        public bool? IsThimbleSubstructureDesign { get; set; }
        public bool? IsThimbleSuprastructureDesign { get; set; }
        public bool? IsOnAdaptedProstheticBase { get; set; }
        public bool? IsOnBarDesign { get; set; }
        public bool? IsBarDesignedWithSplitDentureFeature { get; set; }
        public bool? ProstheticBaseIsUnderBridge { get; set; }
        public bool? HasVirtualGingivaDesign { get; set; }

        public List<DrillHole> DrillHoles { get; set; }
        [XmlIgnore] public bool DrillHolesSpecified => DrillHoles?.Count > 0;

        public List<MergedAttachment> MergedAttachments { get; set; }

        public PartialFileInfo PartialFileInfo { get; set; }

        public bool HasProductionBlank { get; set; }
        public ProductionBlank ProductionBlank { get; set; }
    }

    /// <summary>A drill hole of a part (e.g. a screw hole for a part above an abutment).</summary>
    public class DrillHole
    {
        public int? ToothNumber { get; set; }
        /// <summary>Kind of hole, e.g. "ScrewHoleForPartAboveAbutment".</summary>
        public string HoleType { get; set; }
        public Vec3 Axis { get; set; } = Vec3.NaN;
        public Vec3 Center { get; set; } = Vec3.NaN;
        public Vec3 CenterOfTop { get; set; } = Vec3.NaN;
        public Vec3 CenterOfBottom { get; set; } = Vec3.NaN;
        public List<Vec3> CurveTop { get; set; }
        [XmlIgnore] public bool CurveTopSpecified => CurveTop?.Count > 0;
        public List<Vec3> CurveBottom { get; set; }
        [XmlIgnore] public bool CurveBottomSpecified => CurveBottom?.Count > 0;
    }

    /// <summary>Outline areas of a partial framework part.</summary>
    public class PartialFileInfo
    {
        public SubAreas SubAreas { get; set; }
    }

    public class SubAreas
    {
        public List<List<Vec3>> ConnectorAreas { get; set; }
        public List<List<Vec3>> ConnectorInnerAreas { get; set; }
    }

    /// <summary>The blank (and machine) a part was already placed in by an external nesting.</summary>
    public class ProductionBlank
    {
        public string MaterialDescriptor { get; set; }
        public string MaterialColor { get; set; }
        public string MaterialType { get; set; }
        public string MachineNameGeneric { get; set; }
        public string MachineNameTranslated { get; set; }
        public string MachineNameInterop { get; set; }
        public string MachineDescriptorLong { get; set; }
        public string SlotId { get; set; }
        public string HolderName { get; set; }
        public string BlankColorName { get; set; }
        public string BlankLotNr { get; set; }
        public string BlankGeometryType { get; set; }
        public string BlankProductionStrategy { get; set; }
        public Matrix4 MatrixGenericMaterialBlankToMachineCoordinateSystem { get; set; } = Matrix4.Identity;
        public Matrix4 BlankMatrix { get; set; } = Matrix4.Identity;
        public Vec3 BlankZero { get; set; } = Vec3.NaN;
        public Vec3 BlankAxisX { get; set; } = Vec3.NaN;
        public Vec3 BlankAxisY { get; set; } = Vec3.NaN;
        public Vec3 BlankAxisZ { get; set; } = Vec3.NaN;
        public OrientedBox? OrientedBlankBox { get; set; }
        [XmlIgnore] public bool OrientedBlankBoxSpecified => OrientedBlankBox.HasValue;
        public double BlankScaleFactor { get; set; } = 1;
        public bool? BlankScaleFactorWasEnteredByUser { get; set; }
        [XmlIgnore] public bool BlankScaleFactorWasEnteredByUserSpecified => BlankScaleFactorWasEnteredByUser.HasValue;
        public double BlankWidth { get; set; }
        public double BlankLength { get; set; }
        public double BlankHeight { get; set; }
        public List<ProductionBlankSupport> Supports { get; set; }
    }

    /// <summary>A support (pin) of a part in its production blank.</summary>
    public class ProductionBlankSupport
    {
        public Vec3 StartPoint { get; set; } = Vec3.NaN;
        public Vec3 EndPoint { get; set; } = Vec3.NaN;
        public double Diameter { get; set; }
        public double DisconnectAfterMillingPercentage { get; set; }
        public bool? BelowPreparation { get; set; }
    }

    /// <summary>An oriented box as stored in the file: its center and its three half axes.</summary>
    public struct OrientedBox
    {
        public Vec3 Center;
        public Vec3 HalfAxis0;
        public Vec3 HalfAxis1;
        public Vec3 HalfAxis2;

        public OBox3 GetOBox3() => new OBox3(Center, HalfAxis0, HalfAxis1, HalfAxis2);
    }

    /// <summary>One construction parameter of a tooth.</summary>
    public class Parameter
    {
        public DentalData.ConstructionParam Type { get; set; }
        public double Value { get; set; }
    }
}
