/*
 * Maps a 3OX order's model-element XML onto objects for XmlSerializer: ModelElement holds the
 * element's scalar fields plus three nested parts, its Material, its TypeIDs and its CAMFiles.
 * TypeIDs and CAMFiles are wrapper elements whose repeated children fill arrays of TypeID and
 * CAMFile. The data is carried in child elements, while Material, Point3D and CAMFile carry theirs
 * in attributes.
 */
namespace DentalNesting.DentalCAMReaders.CAMReader3OX {
using System.Xml.Serialization;

/// <summary>
/// One designed element of a 3OX restoration order: its teeth (TypeIDs), material and the CAM
/// files that hold its meshes. Mapped with the same namespace as the rest of the order.
/// </summary>
public class ModelElement {
    /// <summary>
    /// Every mapped child element must carry this namespace, or the serializer does not bind it and
    /// the property keeps its default.
    /// </summary>
    const string ns = "http://schemas.3shape.com/3OX/OrderInterface/2011/01";

    [XmlElement("ModelElementIndex", Namespace = ns)] public int ModelElementIndex { get; set; }
    [XmlElement("DisplayName", Namespace = ns)] public string DisplayName { get; set; }
    [XmlElement("ModelFileName", Namespace = ns)] public string ModelFileName { get; set; }
    [XmlElement("ModelHeight", Namespace = ns)] public double ModelHeight { get; set; }
    [XmlElement("NoOfUnits", Namespace = ns)] public int NoOfUnits { get; set; }
    [XmlElement("LinkID", Namespace = ns)] public string LinkID { get; set; }
    [XmlElement("LinkTypeClass", Namespace = ns)] public string LinkTypeClass { get; set; }
    [XmlElement("DesignModule", Namespace = ns)] public string DesignModule { get; set; }
    [XmlElement("DesignModuleVersion", Namespace = ns)] public string DesignModuleVersion { get; set; }
    [XmlElement("ManufacturerID", Namespace = ns)] public string ManufacturerID { get; set; }
    [XmlElement("ManufacturingProcessID", Namespace = ns)] public string ManufacturingProcessID { get; set; }
    /// <summary>
    /// Read as an XML dateTime, so a value in another text format makes deserialization fail.
    /// </summary>
    [XmlElement("OrderDate", Namespace = ns)] public System.DateTime OrderDate { get; set; }
    /// <summary>
    /// Material's data comes from attributes of this element, not from child elements.
    /// </summary>
    [XmlElement("Material", Namespace = ns)] public ModelElementMaterial Material { get; set; }
    [XmlElement("TypeIDs", Namespace = ns)] public TypeIDs TypeIDs { get; set; }
    [XmlElement("CAMFiles", Namespace = ns)] public CAMFiles CAMFiles { get; set; }
}

public class ModelElementMaterial {
    /// <summary>
    /// Attributes are unqualified, so they are matched by name without the order's namespace.
    /// </summary>
    [XmlAttribute("value")] public string Value { get; set; }
    [XmlAttribute("displayName")] public string DisplayName { get; set; }
    [XmlAttribute("materialFamily")] public string MaterialFamily { get; set; }
}

public class TypeIDs {
    /// <summary>
    /// XmlElement on an array takes each TypeID child directly, with no extra wrapper level, so
    /// TypeIDs &gt; TypeID, TypeID maps to two entries.
    /// </summary>
    [XmlElement("TypeID", Namespace = "http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public TypeID[] TypeIDList { get; set; }
}

/// <summary>One tooth of a model element, by its UNN (universal) number.</summary>
public class TypeID {
    /// <summary>
    /// Must stay equal to the constant in ModelElement, or TypeID children stop binding.
    /// </summary>
    const string ns = "http://schemas.3shape.com/3OX/OrderInterface/2011/01";

    [XmlElement("UNN", Namespace = ns)] public int UNN { get; set; }
    [XmlElement("TypeClass", Namespace = ns)] public string TypeClass { get; set; }
    /// <summary>
    /// Position and both insertion directions share Point3D, and a missing x, y or z attribute
    /// reads as 0.
    /// </summary>
    [XmlElement("Position", Namespace = ns)] public Point3D Position { get; set; }
    [XmlElement("InsertionDirLower", Namespace = ns)] public Point3D InsertionDirLower { get; set; }
    [XmlElement("InsertionDirUpper", Namespace = ns)] public Point3D InsertionDirUpper { get; set; }
    [XmlElement("Implant_AbutmentKitID", Namespace = ns)] public string Implant_AbutmentKitID { get; set; }
    [XmlElement("Implant_AbutmentKitExternalID", Namespace = ns)] public string Implant_AbutmentKitExternalID { get; set; }
    [XmlElement("Implant_GlobalImplantID", Namespace = ns)] public string Implant_GlobalImplantID { get; set; }
}

public class Point3D {
    [XmlAttribute("x")] public double X { get; set; }
    [XmlAttribute("y")] public double Y { get; set; }
    [XmlAttribute("z")] public double Z { get; set; }
}

public class CAMFiles {
    [XmlElement("CAMFile", Namespace = "http://schemas.3shape.com/3OX/OrderInterface/2011/01")]
    public CAMFile[] CAMFileList { get; set; }
}

/// <summary>A mesh file of a model element; only its name counts, it is looked up beside the .3ox.</summary>
public class CAMFile {
    /// <summary>
    /// Taken from the path attribute of each CAMFile element.
    /// </summary>
    [XmlAttribute("path")] public string Path { get; set; }
}
}
