/*
 * Defines the classes that XmlSerializer turns into the per-part XML for the "calvezaInteropMDW"
 * stream. Part is the root object and collects pins, drops, a coping, scripting variables, an
 * output mode and a simulation block. Most optional members have a companion bool property named
 * after the member plus "Specified". XmlSerializer reads that property while writing, so empty,
 * null, zero or invalid values are left out of the XML instead of being written as empty elements.
 * Coping is the only class that does I/O: it reads a file when it is built, to compute its key
 * attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Xml.Serialization;

using DentalData;
using DentalConfig;
using DentalConfig.Utils;

using DentalBaseDotNet;

namespace DentalNesting.InterOp.MDW
{
	/// <summary>
	/// One pin reference. The name is the element text, and cut, trimToSurface and PinDiameter are
	/// attributes on that element.
	/// </summary>
	[Serializable()]
	[System.Xml.Serialization.XmlRootAttribute("pins", Namespace = "calvezaInteropMDW", IsNullable = false)]
	public class PinDef
	{
		[XmlText]
		public string Name;
		[XmlAttribute()]
		public double cut;
		[XmlAttribute()]
		public string trimToSurface;
		[XmlAttribute()]
		public double PinDiameter;

		public PinDef()
		{ }

		/// <summary>
		/// With the default arguments (null surface, 0.0 diameter), the two optional attributes are
		/// not written, because of the Specified properties below.
		/// </summary>
		public PinDef(string Name, double cut, string trimToSurface = null, double PinDiameter = 0.0)
		{
			this.Name = Name;
			this.cut = cut;
			this.trimToSurface = trimToSurface;
			this.PinDiameter = PinDiameter;
		}

		/// <summary>
		/// XmlIgnore keeps this flag itself out of the XML. The serializer still reads it to decide
		/// whether to write trimToSurface, so a blank or whitespace-only value is left out.
		/// </summary>
		[XmlIgnore]
		public bool trimToSurfaceSpecified
		{
			get{ return (!string.IsNullOrWhiteSpace(this.trimToSurface));}
		}

		[XmlIgnore]
		public bool PinDiameterSpecified
		{
			// NaN, zero and negative diameters are all left out. For example, the default 0.0
			// writes no attribute, while 1.2 writes PinDiameter="1.2".
			get{ return ((!double.IsNaN(this.PinDiameter)) && (this.PinDiameter > 0.0));}
		}
	}

	[Serializable()]
	[System.Xml.Serialization.XmlRootAttribute("drops", Namespace = "calvezaInteropMDW", IsNullable = false)]
	public class DropDef
	{
		[XmlText]
		public string Name;

		public DropDef()
		{ }

		public DropDef(string Name)
		{
			this.Name = Name;
		}
	}

	[Serializable()]
	[System.Xml.Serialization.XmlRootAttribute("coping", Namespace = "calvezaInteropMDW", IsNullable = false)]
	public class Coping
	{
		[XmlText]
		public string Name;
		[XmlAttribute()]
		public string key;

		public Coping()
		{ }

		public Coping(string Name, string hKey)
			: this(Name, hKey, null)
		{ }

		/// <summary>
		/// When hKey is null, key stays null and no file is touched. Otherwise the file at
		/// fullFileName is read, and Name is used as that path when fullFileName is null or empty.
		/// A missing file throws FileNotFoundException before any stream is opened.
		/// </summary>
		public Coping(string Name, string hKey, string fullFileName)
		{
			this.Name = Name;
			this.key = null;
			if (hKey != null)
			{
				if (string.IsNullOrEmpty(fullFileName))
					fullFileName = Name;

				if (File.Exists(fullFileName) == false)
					throw new System.IO.FileNotFoundException(fullFileName);

				// file stream
				using (FileStream fs = new FileStream(fullFileName,
					System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
				{
					// passwd
					byte[] aPasswd = System.Text.Encoding.ASCII.GetBytes(hKey);

					// random key part
					byte[] aRnd = new byte[sizeof(int)];
					// Four random bytes make each key different, even for the same file and
					// password.
					using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create())
						rng.GetBytes(aRnd);

					// combine data stream
					byte[] aData = new byte[fs.Length + aPasswd.Length + aRnd.Length * 2];
					// The buffer holds the file contents, then the random bytes, the password and
					// the random bytes again. For example, a 100-byte file with a 6-character hKey
					// gives 100 + 4 + 6 + 4 = 114 bytes. Only the first fs.Length bytes come from
					// the file, and the tail is filled by the three copies below.
					StreamUtils.ReadAtLeast(fs, aData, 0, (int)fs.Length);

					// The offsets must follow the size computation above, or the copies would
					// overlap or run past the end of the buffer.
					aRnd.CopyTo(aData, fs.Length);
					aPasswd.CopyTo(aData, fs.Length + aRnd.Length);
					aRnd.CopyTo(aData, fs.Length + aRnd.Length + aPasswd.Length);

					// md5 checksum for data + passwd + random key part
					string key = BitConverter.ToString(System.Security.Cryptography.MD5.Create().ComputeHash(aData)).Replace("-", "").ToLowerInvariant();

					// append random part to checksum
					key += BitConverter.ToString(aRnd).Replace("-", "").ToLowerInvariant();

					// The key is 32 lowercase hex characters from the MD5 hash, followed by the 8
					// hex characters of the random bytes. That gives 40 characters, so the random
					// part can be recovered from the end of the key.
					this.key = key;
				}
			}
		}

		[XmlIgnore]
		public bool keySpecified
		{
			// With no key, for example when hKey was null, the key attribute is left out.
			get{ return ((key != null) && (key != ""));}
		}
	}

	public class Variable
	{
		[XmlAttribute()]
		public string name;
		[XmlAttribute()]
		public string value;

		public Variable()
		{ }

		/// <summary>
		/// String values are stored already quoted. An empty or null value becomes "", and abc
		/// becomes "abc". A value that already starts with a double or a single quote is kept
		/// unchanged, even if it is not closed.
		/// </summary>
		public Variable(string Name, string ValueAsString)
		{
			this.name = Name;
			if(string.IsNullOrEmpty(ValueAsString))
				this.value = "\"\"";
			else if((ValueAsString.StartsWith("\"") == false) && (ValueAsString.StartsWith("'") == false))
				this.value = "\"" + ValueAsString + "\"";
			else
				this.value = ValueAsString;
		}

		/// <summary>
		/// The invariant culture keeps the text free of culture-specific formatting.
		/// </summary>
		public Variable(string Name, int ValueAsInteger)// Integer or Double or Boolean
		{
			this.name  = Name;
			this.value = ValueAsInteger.ToString( System.Globalization.NumberFormatInfo.InvariantInfo );
		}

		/// <summary>
		/// The invariant culture always writes a dot, so 2.5 is stored as "2.5", even on a system
		/// whose culture uses a decimal comma.
		/// </summary>
		public Variable(string Name, double ValueAsDouble)
		{
			this.name  = Name;
			this.value = ValueAsDouble.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
		}

		[XmlIgnore()]
		public string ValueForCommandLine
		{
			// Converts the stored value into a double-quoted form. Empty becomes "", 'abc' becomes
			// "abc", and anything else passes through unchanged. Trim removes every leading and
			// trailing single quote, so ''x'' also becomes "x".
			get
			{
				if(string.IsNullOrEmpty(value))
					return "\"\"";
				if(value.StartsWith("'") && value.EndsWith("'"))
					return "\"" + value.Trim('\'') + "\"";
				return value;
			}
		}
	}


	//Entry for a single mapping of a deviation factor to a color 
	public class PartSimulateToSTLColorTableEntry
	{
		/// <summary>
		/// The color channels are copied from System.Drawing.Color bytes, so each lies between 0
		/// and 255.
		/// </summary>
		[XmlAttribute()] public double deviation_factor;
		[XmlAttribute()] public int r;
		[XmlAttribute()] public int g;
		[XmlAttribute()] public int b;
	}

	[Serializable()]
	public class PartSimulateToSTL
	{
		public string input_stl_file;
		public string stl_file;
		[XmlElement("color_table")]
		public PartSimulateToSTLColorTableEntry[] color_table;
		//This is a convenience function to allow an entire table to be populated from 'standard' configuration
		//It copies the color table from the application settings into the current structure
		public int FillColorTableFromApplicationSettings()
		{
			// Builds one table entry per configured deviation factor, in the same order. If the
			// factors are null, the method returns 0 and leaves color_table as it was.
			double[] df = DentalData.Config.ApplicationSettings.NestingInterop3SimulationColorTableDeviationFactors;

			if (df != null)
			{
				color_table = new PartSimulateToSTLColorTableEntry[df.Length];

				for (int j = 0; j < color_table.Length; j++)
				{
					// Color i is looked up by index. With 3 factors, the keys end in Color0,
					// Color1 and Color2, so each factor pairs with the color of the same index.
					// The cast throws InvalidCastException if ColorParams is not a ColorProvider.
					ColorProvider colorProvider = (ColorProvider)DentalData.Config.ColorParams;

					//We set up a simple generator for writing the names
					//This will create: "Nesting.CNCSimulationDeviationColor0" .. "Nesting.CNCSimulationDeviationColor{N-1}"
					var colorkey = "Nesting.CNCSimulationDeviationColor" + j.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);

					System.Drawing.Color col = colorProvider.GetColor(colorkey);

					color_table[j] = new PartSimulateToSTLColorTableEntry { 
						deviation_factor = df[j],
						r = col.R,
						g = col.G,
						b = col.B
					};
				}

				// Returns the number of entries written, which equals the number of factors. An
				// empty factor array gives an empty table and returns 0.
				return color_table.Length;
			}

			return 0;
		}

		/// <summary>
		/// These initializers read the application settings each time an instance is created, so
		/// every new object takes the current values. During deserialization they run first and are
		/// then overwritten by any values present in the XML.
		/// </summary>
		public double tolerance = DentalData.Config.ApplicationSettings.NestingInterop2SimulationTolerance;
		public bool use_color = DentalData.Config.ApplicationSettings.NestingInterop2SimulationUseColor;
		public double color_mesh_positive_deviation = DentalData.Config.ApplicationSettings.NestingInterop2SimulationUseColorPositiveDeviation;
		public double color_mesh_negative_deviation = DentalData.Config.ApplicationSettings.NestingInterop2SimulationUseColorNegativeDeviation;
	}

	[Serializable()]
	public class MergedAttachmentInfo
	{
		public string CenterPointName;
		public string CenterPointMWD;
		public ConstructionInfoFileXML.MergedAttachment MergedAttachment;

		/// <summary>
		/// The merged-attachment element is written only when one is set. The two name strings have
		/// no flag and are always written.
		/// </summary>
		[XmlIgnore]
		public bool MergedAttachmentSpecified { get { return (MergedAttachment != null); } }
	}

	/// <summary>
	/// Root object for one part. The pairs of private fields and properties behave like plain
	/// fields. Each string flag below treats both null and "" as absent.
	/// </summary>
	[Serializable()]
	public class Part
	{
		[System.Xml.Serialization.XmlElement(Namespace = "CNCFileInformation")]
		public DentalNesting.CNCFileInformation.Part PartInformation;


		/// <summary>
		/// Every Part starts with an Out_Mode holding its defaults, so out_mode is written even
		/// when nobody set it.
		/// </summary>
		private Out_Mode _Out_Mode = new Out_Mode();
		[System.Xml.Serialization.XmlElement("out_mode")]
		public Out_Mode Out_Mode
		{
			get
			{
				return _Out_Mode;
			}
			set
			{
				_Out_Mode = value;
			}
		}

		private string _name;
		[XmlIgnore()]
		public bool nameSpecified
		{
			get { return ((name != null) && (name != "")); }
		}
		public string name
		{
			get
			{
				return _name;
			}
			set
			{
				_name = value;
			}
		}

		public string CADProjectName;

		public string CADSaveFileName;

		public string CADSaveFileNameForDisplay;

		/// <summary>
		/// Written as a ToothNumbers wrapper with one ToothNumber child per entry. A null or empty
		/// list writes nothing.
		/// </summary>
		[XmlArray("ToothNumbers"), XmlArrayItem("ToothNumber")]
		public List<int> ToothNumbers;

		[XmlIgnore()]
		public bool CADProjectNameSpecified { get { return !string.IsNullOrWhiteSpace(CADProjectName); } }
		[XmlIgnore()]
		public bool CADSaveFileNameSpecified { get { return !string.IsNullOrWhiteSpace(CADSaveFileName); } }
		[XmlIgnore()]
		public bool CADSaveFileNameForDisplaySpecified { get { return !string.IsNullOrWhiteSpace(CADSaveFileNameForDisplay); } }
		[XmlIgnore()]
		public bool ToothNumbersSpecified { get { return ((ToothNumbers != null) && (ToothNumbers.Count > 0)); } }


		
		/// <summary>
		/// This ID and the next one include the center point ID.
		/// </summary>
		public int? RecoIDInCalculation;		//ID includes center point ID

		public int? NestingPartIDInBlank;		//ID includes center point ID

		public string NestingPartGUID;

		public System.Nullable<Matrix4> NestingMatrix;


		public string NestingQueueFileName;

		public string NestingMergePartsEngineBuild;

		public int? NestingMergePartsEngineBuildAsInteger;

		public int? ProstheticToothCAMTriangleFlagsForToothFlags;
		public int? ProstheticToothCAMTriangleFlagsForToothVersion;

		[XmlIgnore()]
		public bool RecoIDInCalculationSpecified { get { return RecoIDInCalculation.HasValue; } }

		[XmlIgnore()]
		public bool NestingPartIDInBlankSpecified { get { return NestingPartIDInBlank.HasValue; } }

		[XmlIgnore()]
		public bool NestingPartGUIDSpecified { get { return !String.IsNullOrWhiteSpace(NestingPartGUID); } }

		[XmlIgnore()]
		public bool NestingMatrixSpecified { get { return ((NestingMatrix.HasValue) && (!NestingMatrix.Value.isZero) && (!NestingMatrix.Value.isNaN_Or_Infinity)); } }

		[XmlIgnore()]
		public bool NestingQueueFileNameSpecified { get { return !string.IsNullOrWhiteSpace(NestingQueueFileName); } }

		[XmlIgnore()]
		public bool NestingMergePartsEngineBuildSpecified { get { return !string.IsNullOrWhiteSpace(NestingMergePartsEngineBuild); } }

		[XmlIgnore()]
		public bool NestingMergePartsEngineBuildAsIntegerSpecified { get { return (NestingMergePartsEngineBuildAsInteger.GetValueOrDefault(0) > 0); } }

		[XmlIgnore()]
		public bool ProstheticToothCAMTriangleFlagsForToothFlagsSpecified { get { return ProstheticToothCAMTriangleFlagsForToothFlags.HasValue; } }

		[XmlIgnore()]
		public bool ProstheticToothCAMTriangleFlagsForToothVersionSpecified { get { return ProstheticToothCAMTriangleFlagsForToothVersion.HasValue; } }



		[XmlIgnore()]
		public bool ProjectNameSpecified { get { return !String.IsNullOrEmpty(ProjectName); } }
		[XmlElement("project_name")]
		public string ProjectName;


		/// <summary>
		/// The lists start empty rather than null. Because of XmlElement, each entry is written as
		/// its own pins, pinstrimToSurface or drops element, with no wrapping list element.
		/// </summary>
		[XmlElement("pins")]
		public List<PinDef> pins = new List<PinDef>();
		[XmlElement("pinstrimToSurface")]
		public List<PinDef> pinstrimToSurface = new List<PinDef>();

		[XmlElement("drops")]
		public List<DropDef> drops = new List<DropDef>();

		private string _curve;
		[XmlIgnore()]
		public bool curveSpecified { get { return ((curve != null) && (curve != "")); } }
		public string curve
		{
			get
			{
				return _curve;
			}
			set
			{
				_curve = value;
			}
		}

		private Coping _coping = null;
		[XmlIgnore()]
		public bool copingSpecified { get { return ((_coping != null) && (_coping.Name != "")); } }
		public Coping coping
		{
			get
			{
				return _coping;
			}
			set
			{
				_coping = value;
			}
		}

		private string _stabilizer;
		[XmlIgnore()]
		public bool stabilizerSpecified { get { return ((stabilizer != null) && (stabilizer != "")); } }
		public string stabilizer
		{
			get
			{
				return _stabilizer;
			}
			set
			{
				_stabilizer = value;
			}
		}

		private string _calc_wing_top;
		[XmlIgnore()]
		public bool calc_wing_topSpecified { get { return ((calc_wing_top != null) && (calc_wing_top != "")); } }
		public string calc_wing_top
		{
			get
			{
				return _calc_wing_top;
			}
			set
			{
				_calc_wing_top = value;
			}
		}


		private string _calc_wing_bottom;
		[XmlIgnore()]
		public bool calc_wing_bottomSpecified { get { return ((calc_wing_bottom != null) && (calc_wing_bottom != "")); } }
		public string calc_wing_bottom
		{
			get
			{
				return _calc_wing_bottom;
			}
			set
			{
				_calc_wing_bottom = value;
			}
		}

		private string _calc_pin_plane;
		[XmlIgnore()]
		public bool calc_pin_planeSpecified { get { return ((calc_pin_plane != null) && (calc_pin_plane != "")); } }
		public string calc_pin_plane
		{
			get
			{
				return _calc_pin_plane;
			}
			set
			{
				_calc_pin_plane = value;
			}
		}



		private string _blank;
		[XmlIgnore()]
		public bool blankSpecified { get { return ((_blank != null) && (_blank != "")); } }
		public string blank
		{
			get
			{
				return _blank;
			}
			set
			{
				_blank = value;
			}
		}

		/// <summary>
		/// Has no Specified flag, so it is always written, as 0 by default.
		/// </summary>
		public double materialEmptySpace;

		private string _blank_collcheck;
		[XmlIgnore()]
		public bool blank_collcheckSpecified { get { return ((_blank_collcheck != null) && (_blank_collcheck != "")); } }
		public string blank_collcheck
		{
			get
			{
				return _blank_collcheck;
			}
			set
			{
				_blank_collcheck = value;
			}
		}


		/// <summary>
		/// The nullable backing field means "never set", but the flag only looks at the value.
		/// false and unset both leave the element out, so it appears only when true. The same
		/// applies to is_support_holder.
		/// </summary>
		private bool? _is_grinding_material;
		[XmlIgnore()]
		public bool is_grinding_materialSpecified { get { return (_is_grinding_material.GetValueOrDefault(false)); } }
		public bool is_grinding_material
		{
			get
			{
				return _is_grinding_material.GetValueOrDefault(false);
			}
			set
			{
				_is_grinding_material = value;
			}
		}

		private bool? _is_support_holder;
		[XmlIgnore()]
		public bool is_support_holderSpecified { get { return (_is_support_holder.GetValueOrDefault(false)); } }
		public bool is_support_holder
		{
			get
			{
				return _is_support_holder.GetValueOrDefault(false);
			}
			set
			{
				_is_support_holder = value;
			}
		}

		/// <summary>
		/// Unlike the booleans above, this flag is true for an explicit false as well, so false is
		/// written when it has been set.
		/// </summary>
		public bool? UseOpenClampArea;
		public bool UseOpenClampAreaSpecified { get { return UseOpenClampArea.HasValue; } }
		public string UseOpenClampArea_SurfaceAreaMeshFileName;
		public bool UseOpenClampArea_SurfaceAreaMeshFileNameSpecified { get { return !String.IsNullOrWhiteSpace(UseOpenClampArea_SurfaceAreaMeshFileName); } }



		private string _connector_collcheck;
		[XmlIgnore()]
		public bool connector_collcheckSpecified { get { return ((_connector_collcheck != null) && (_connector_collcheck != "")); } }
		public string connector_collcheck
		{
			get
			{
				return _connector_collcheck;
			}
			set
			{
				_connector_collcheck = value;
			}
		}

		private string _cap_top;
		[XmlIgnore()]
		public bool cap_top_planeSpecified { get { return ((_cap_top != null) && (_cap_top != "")); } }
		public string cap_top
		{
			get
			{
				return _cap_top;
			}
			set
			{
				_cap_top = value;
			}
		}

		private string _cap_middle;
		[XmlIgnore()]
		public bool cap_middle_planeSpecified { get { return ((_cap_middle != null) && (_cap_middle != "")); } }
		public string cap_middle
		{
			get
			{
				return _cap_middle;
			}
			set
			{
				_cap_middle = value;
			}
		}

		private string _cap_middle_angulated_bend;
		[XmlIgnore()]
		public bool cap_middle_angulated_bendSpecified { get { return ((_cap_middle_angulated_bend != null) && (_cap_middle_angulated_bend != "")); } }
		public string cap_middle_angulated_bend
		{
			get
			{
				return _cap_middle_angulated_bend;
			}
			set
			{
				_cap_middle_angulated_bend = value;
			}
		}

		private string _cap_bottom;
		[XmlIgnore()]
		public bool cap_bottom_planeSpecified { get { return ((_cap_bottom != null) && (_cap_bottom != "")); } }
		public string cap_bottom
		{
			get
			{
				return _cap_bottom;
			}
			set
			{
				_cap_bottom = value;
			}
		}

		private string _cap_preparation;
		[XmlIgnore()]
		public bool cap_preparation_planeSpecified { get { return ((_cap_preparation != null) && (_cap_preparation != "")); } }
		public string cap_preparation
		{
			get
			{
				return _cap_preparation;
			}
			set
			{
				_cap_preparation = value;
			}
		}


		/// <summary>
		/// Each entry is written as a repeated variable element. Assigning null here replaces the
		/// initial empty list.
		/// </summary>
		private List<Variable> _Variables = new List<Variable>();
		[XmlElement("variable")]
		public List<Variable> variables
		{
			get
			{
				return _Variables;
			}
			set
			{
				_Variables = value;
			}
		}

		public string script_xml;
		[XmlIgnore]
		public bool script_xml_ignored { get { return (!string.IsNullOrEmpty(script_xml)); } }


		[XmlElement("simulate_to_stl")]
		public PartSimulateToSTL SimulateToSTL;
		/// <summary>
		/// The simulation block is written only when it names an output stl_file. A block with only
		/// settings or a color table is left out.
		/// </summary>
		[XmlIgnore]
		public bool SimulateToSTLSpecified { get { return (SimulateToSTL != null) && (!string.IsNullOrEmpty(SimulateToSTL.stl_file)); } }

		[XmlElement("fixture_geometry")]
		public string FixtureGeometry;

		[XmlElement("collider_geometry")]
		public string ColliderGeometry;

		[XmlElement("cover_prefab_teeth")]
		public string cover_prefab_teeth;

		[XmlIgnore()]
		public bool cover_prefab_teethSpecified { get { return !String.IsNullOrWhiteSpace(cover_prefab_teeth); } }

		/// <summary>
		/// These lists start empty, and their flags leave out lists that are empty or null.
		/// </summary>
		public List<DentalNesting.CNCFileInformation.ImplantInfo> ImplantInfos = new List<DentalNesting.CNCFileInformation.ImplantInfo>();
		public List<MergedAttachmentInfo> MergedAttachmentInfos = new List<MergedAttachmentInfo>();

		[XmlIgnore()]
		public bool ImplantInfosSpecified { get { return ((ImplantInfos != null) && (ImplantInfos.Count > 0)); } }
		[XmlIgnore()]
		public bool MergedAttachmentInfosSpecified { get { return ((MergedAttachmentInfos != null) && (MergedAttachmentInfos.Count > 0)); } }
		[XmlIgnore()]
		public bool PartInformationSpecified { get { return PartInformation != null; } }
	}

	[Serializable()]
	public class Out_Mode
	{
		/// <summary>
		/// Defaults for the output mode. The format is "5AxTableTable", nc and onefile are on, sim
		/// is off and slot is 1. None of them has a Specified flag, so all five attributes are
		/// always written.
		/// </summary>
		private string _format = "5AxTableTable";
		[XmlAttribute()]
		public string format
		{
			get { return _format; }
			set { _format = value; }
		}

		private string _nc = "true";
		[XmlAttribute()]
		public string nc
		{
			get { return _nc; }
			set { _nc = value; }
		}

		private string _onefile = "true";
		[XmlAttribute()]
		public string onefile
		{
			get { return _onefile; }
			set { _onefile = value; }
		}

		private string _sim = "false";
		[XmlAttribute()]
		public string sim
		{
			get { return _sim; }
			set { _sim = value; }
		}

		private string _slot = "1";
		[XmlAttribute()]
		public string slot
		{
			get { return _slot; }
			set { _slot = value; }
		}
	}
}
