using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DentalNesting.InterOp.MDW
{
	/// <summary>
	/// Part definition file ("partdef.xml") read by the MDW calculator: the parts to machine with
	/// their meshes, curves, pins and variables, plus optional information about the blank and the
	/// machine the nesting was written for.
	/// </summary>
	[Serializable()]
	[System.Xml.Serialization.XmlRootAttribute("partdef", Namespace = "calvezaInteropMDW", IsNullable = false)]
	public class PartDef
	{
		[XmlElement("project_name")]
		public string ProjectName;
		[XmlIgnore()]
		public bool ProjectNameSpecified { get { return !string.IsNullOrEmpty(ProjectName); } }

		[XmlElement(Namespace = "CNCFileInformation")]
		public DentalNesting.CNCFileInformation.Blank BlankInformation;
		[XmlIgnore()]
		public bool BlankInformationSpecified { get { return BlankInformation != null; } }

		public string NestingMaterialBlockFileName;
		[XmlIgnore()]
		public bool NestingMaterialBlockFileNameSpecified { get { return !string.IsNullOrWhiteSpace(NestingMaterialBlockFileName); } }

		public string NestingMachineNameInterop;
		[XmlIgnore()]
		public bool NestingMachineNameInteropSpecified { get { return !string.IsNullOrWhiteSpace(NestingMachineNameInterop); } }

		public string NestingMachineNameGeneric;
		[XmlIgnore()]
		public bool NestingMachineNameGenericSpecified { get { return !string.IsNullOrWhiteSpace(NestingMachineNameGeneric); } }

		public string NestingMachineNameForDisplay;
		[XmlIgnore()]
		public bool NestingMachineNameForDisplaySpecified { get { return !string.IsNullOrWhiteSpace(NestingMachineNameForDisplay); } }

		public string NestingMachineNameTranslated;
		[XmlIgnore()]
		public bool NestingMachineNameTranslatedSpecified { get { return !string.IsNullOrWhiteSpace(NestingMachineNameTranslated); } }

		public string NestingCAMProviderName;
		[XmlIgnore()]
		public bool NestingCAMProviderNameSpecified { get { return !string.IsNullOrWhiteSpace(NestingCAMProviderName); } }

		[XmlElement("part")]
		public List<Part> Parts = new List<Part>();

		/// <summary>
		/// Writes the definition as indented UTF-8 XML, replacing an existing file.
		/// </summary>
		public void WriteToFile(string fileName)
		{
			CNCInteropTools.WriteXmlFile(this, fileName);
		}
	}
}
