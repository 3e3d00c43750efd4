/*
 * Defines the data classes that XmlSerializer turns into the interop XML describing one part: its
 * files, tooth numbers, nesting placement, pins, drops, variables, simulation settings and
 * attached file information. Part is the root shape, and PartSimulateToSTL, its color table
 * entries and MergedAttachmentInfo are nested inside it. Most members come with an XmlIgnore'd
 * XxxSpecified property that XmlSerializer consults to leave an element out when it is null, empty
 * or unset, so the XML carries only filled values. The simulation block takes its tolerance, color
 * flag and deviations from application settings when it is constructed. It gets its color table
 * only once FillColorTableFromApplicationSettings is called.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;

using DentalBaseDotNet;
using DentalData;
using DentalNesting;

namespace DentalNesting.InterOp.calvezaInterop3
{
    /// <summary>
    /// One row of the simulation color table; all four values are written as XML attributes on a
    /// color_table element, and r, g and b come from a System.Drawing.Color, so each lies in 0 to
    /// 255.
    /// </summary>
    public class PartSimulateToSTLColorTableEntry
    {
        [XmlAttribute]
        public double deviation_factor;

        [XmlAttribute]
        public int r;

        [XmlAttribute]
        public int g;

        [XmlAttribute]
        public int b;
    }

    /// <summary>
    /// Settings for simulating the machined part into an STL mesh. The field initializers below run
    /// on every construction, including when XmlSerializer builds an instance before filling it, so
    /// values absent from the XML keep the application setting defaults.
    /// </summary>
    [Serializable]
    public class PartSimulateToSTL
    {
        public string input_stl_file;
        public string stl_file;
        /// <summary>
        /// Each entry is written as its own repeated color_table element directly under
        /// simulate_to_stl, with no wrapping array element.
        /// </summary>
        [XmlElement("color_table")]
        public PartSimulateToSTLColorTableEntry[] color_table;
        /// <summary>
        /// Builds color_table with one entry per configured deviation factor, pairing factor i with
        /// the color stored under the key prefix followed by i, and returns the entry count. With
        /// three factors the keys read are Nesting.CNCSimulationDeviationColor0, 1 and 2. When no
        /// factor array is configured, color_table is left as it was and 0 is returned; an empty
        /// array gives an empty table and also returns 0.
        /// </summary>
        public int FillColorTableFromApplicationSettings ()
        {
            const string keybase = "Nesting.CNCSimulationDeviationColor";

            double[] devs;
            devs = DentalData.Config.ApplicationSettings.NestingInterop3SimulationColorTableDeviationFactors;
            if (devs != null)
            {
                this.color_table = new PartSimulateToSTLColorTableEntry[devs.Length];
                for (int i = 0; i < this.color_table.Length; i++)
                {
                    System.Drawing.Color col;
                    // Invariant formatting keeps the index digits the same under every culture, so
                    // the built key matches the stored setting name.
                    col = DentalData.Config.ColorParams.GetColor(keybase + i.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
                    this.color_table[i] = new PartSimulateToSTLColorTableEntry() { deviation_factor = devs[i], r = col.R, g = col.G, b = col.B };
                }
                return this.color_table.Length;
            }
            else
                return 0;
        }

        /// <summary>
        /// These defaults are copied from application settings when the instance is created, so
        /// later changes to the settings do not alter existing instances.
        /// </summary>
        public double tolerance = DentalData.Config.ApplicationSettings.NestingInterop3SimulationTolerance;
        public bool use_color = DentalData.Config.ApplicationSettings.NestingInterop3SimulationUseColor;

        public double color_mesh_positive_deviation = DentalData.Config.ApplicationSettings.NestingInterop3SimulationUseColorPositiveDeviation;
        public double color_mesh_negative_deviation = DentalData.Config.ApplicationSettings.NestingInterop3SimulationUseColorNegativeDeviation;
    }


    /// <summary>
    /// Pairs a center point's name and its MWD value with a merged attachment; the attachment
    /// element is omitted when it is null.
    /// </summary>
    [Serializable]
    public class MergedAttachmentInfo
    {
        public string CenterPointName;
        public string CenterPointMWD;
        public ConstructionInfoFileXML.MergedAttachment MergedAttachment;
        [XmlIgnore]
        public bool MergedAttachmentSpecified { get { return this.MergedAttachment != null; } }
    }

    /// <summary>
    /// Root description of one part. Members with a Specified companion are written only when that
    /// companion returns true; the others are always written.
    /// </summary>
    [Serializable]
    public class Part
    {
        //---------------------
        // name:
        //---------------------
        string _name = null;
        /// <summary>
        /// Null and empty names are omitted, but a whitespace-only name is still written, unlike
        /// the members below that are tested with IsNullOrWhiteSpace.
        /// </summary>
        [XmlIgnore]
        public bool nameSpecified { get { return ((name != null) && (name != "")); } }
        public string name
        {
            get { return _name; }
            set { _name = value; }
        }

		[XmlIgnore]
	    public bool CADProjectNameSpecified { get { return !string.IsNullOrWhiteSpace(this.CADProjectName); } }
        public string CADProjectName;

		[XmlIgnore]
	    public bool CADSaveFileNameSpecified { get { return !string.IsNullOrWhiteSpace(this.CADSaveFileName); } }
        public string CADSaveFileName;

		[XmlIgnore]
	    public bool CADSaveFileNameForDisplaySpecified { get { return !string.IsNullOrWhiteSpace(this.CADSaveFileNameForDisplay); } }
        public string CADSaveFileNameForDisplay;

		/// <summary>
		/// Written as a ToothNumbers wrapper element with one ToothNumber child per entry, and
		/// omitted entirely when the list is null or empty.
		/// </summary>
		[XmlArray("ToothNumbers")]
		[XmlArrayItem("ToothNumber")]
        public List<int> ToothNumbers;

		[XmlIgnore]
	    public bool ToothNumbersSpecified { get { return ((this.ToothNumbers != null) && (this.ToothNumbers.Count > 0)); } }

		public int? RecoIDInCalculation;
		
		[XmlIgnore]
	    public bool RecoIDInCalculationSpecified { get { return this.RecoIDInCalculation.HasValue; } }

		public int? NestingPartIDInBlank;

		[XmlIgnore]
	    public bool NestingPartIDInBlankSpecified { get { return this.NestingPartIDInBlank.HasValue; } }

		public string NestingPartGUID;

		[XmlIgnore]
		public bool NestingPartGUIDSpecified { get { return !string.IsNullOrWhiteSpace(this.NestingPartGUID); } }
        
		public Matrix4? NestingMatrix;

		/// <summary>
		/// Omitted when there is no matrix, and also when the matrix's own isZero or
		/// isNaN_Or_Infinity check holds, so such a matrix never reaches the XML.
		/// </summary>
		[XmlIgnore]
		public bool NestingMatrixSpecified { get { return (this.NestingMatrix.HasValue && !this.NestingMatrix.Value.isZero && !this.NestingMatrix.Value.isNaN_Or_Infinity); } }
        
		public string NestingQueueFileName;

		[XmlIgnore]
		public bool NestingQueueFileNameSpecified { get { return !string.IsNullOrWhiteSpace(this.NestingQueueFileName); } }

		public string NestingMergePartsEngineBuild;

		[XmlIgnore]
		public bool NestingMergePartsEngineBuildSpecified { get { return !string.IsNullOrWhiteSpace(this.NestingMergePartsEngineBuild); } }
        
		public int? NestingMergePartsEngineBuildAsInteger;

		/// <summary>
		/// Only a positive build number is written; null, zero and negative values are all left
		/// out.
		/// </summary>
		[XmlIgnore]
		public bool NestingMergePartsEngineBuildAsIntegerSpecified { get { return (this.NestingMergePartsEngineBuildAsInteger.GetValueOrDefault(0) > 0); } }

		public int? ProstheticToothCAMTriangleFlagsForToothFlags;

		[XmlIgnore]
		public bool ProstheticToothCAMTriangleFlagsForToothFlagsSpecified { get { return this.ProstheticToothCAMTriangleFlagsForToothFlags.HasValue; } }

		public int? ProstheticToothCAMTriangleFlagsForToothVersion;

		[XmlIgnore]
		public bool ProstheticToothCAMTriangleFlagsForToothVersionSpecified { get { return this.ProstheticToothCAMTriangleFlagsForToothVersion.HasValue; } }

        // project_name
		[XmlElement("project_name")]
        public string ProjectName;

		[XmlIgnore]
        public bool ProjectNameSpecified { get { return !String.IsNullOrEmpty(this.ProjectName); } }

        //---------------------
        // curve:
        //---------------------
        string _curve = null;
        [XmlIgnore]
        public bool curveSpecified { get { return ((curve != null) && (curve != "")); } }
        public string curve
        {
            get { return _curve; }
            set { _curve = value; }
        }

		//---------------------
        // coping:
        //---------------------
        Coping _coping = null;
        /// <summary>
        /// Omitted when there is no coping or when its Name is the empty string.
        /// </summary>
        [XmlIgnore]
        public bool copingSpecified { get { return ((_coping != null) && (_coping.Name != "")); } }
		/// <summary>
		/// The coping is written under the element name PartFile rather than under its property
		/// name.
		/// </summary>
		[XmlElement("PartFile")]
        public Coping coping
        {
            get { return _coping; }
            set { _coping = value; }
        }

        //---------------------
        // stabilizer:
        //---------------------
        string _stabilizer = null;
        [XmlIgnore]
        public bool stabilizerSpecified { get { return ((stabilizer != null) && (stabilizer != "")); } }
        public string stabilizer
        {
            get { return _stabilizer; }
            set { _stabilizer = value; }
        }

        //---------------------
        // blank:
        //---------------------
        string _blank = null;
        [XmlIgnore]
        public bool blankSpecified { get { return ((_blank != null) && (_blank != "")); } }
        public string blank
        {
            get { return _blank; }
            set { _blank = value; }
        }

        /// <summary>
        /// Has no Specified companion, so it is always written, as 0 when never set.
        /// </summary>
        public double materialEmptySpace;

        //---------------------
        // blank_collcheck:
        //---------------------
        string _blank_collcheck = null;
        [XmlIgnore]
        public bool blank_collcheckSpecified { get { return ((_blank_collcheck != null) && (_blank_collcheck != "")); } }
        public string blank_collcheck
        {
            get { return _blank_collcheck; }
            set { _blank_collcheck = value; }
        }

        //---------------------
        // is_grinding_material:
        //---------------------
        bool? _is_grinding_material = null;

        /// <summary>
        /// Returns the flag itself, so the element is written only when the flag is true; unset and
        /// false both leave it out, and on reading an absent element the getter gives false.
        /// </summary>
        [XmlIgnore]
        public bool is_grinding_materialSpecified { get { return _is_grinding_material.GetValueOrDefault(false); } }

        public bool is_grinding_material
        {
            get { return _is_grinding_material.GetValueOrDefault(false); }
            set { _is_grinding_material = value; }
        }

        //---------------------
        // is_support_holder:
        //---------------------
        bool? _is_support_holder = null;

        /// <summary>
        /// Works like is_grinding_material: written only when true, and read back as false when
        /// absent.
        /// </summary>
        [XmlIgnore]
        public bool is_support_holderSpecified { get { return _is_support_holder.GetValueOrDefault(false); } }

        public bool is_support_holder
        {
            get { return _is_support_holder.GetValueOrDefault(false); }
            set { _is_support_holder = value; }
        }

		/// <summary>
		/// Left unset, the element is omitted; an explicit false is still written.
		/// </summary>
		public bool? UseOpenClampArea;

		public bool UseOpenClampAreaSpecified { get { return this.UseOpenClampArea.HasValue; } }

		public string UseOpenClampArea_SurfaceAreaMeshFileName;

		public bool UseOpenClampArea_SurfaceAreaMeshFileNameSpecified { get { return !string.IsNullOrWhiteSpace(this.UseOpenClampArea_SurfaceAreaMeshFileName); } }

        //---------------------
        // connector_collcheck:
        //---------------------
        string _connector_collcheck = null;
        [XmlIgnore]
        public bool connector_collcheckSpecified { get { return ((_connector_collcheck != null) && (_connector_collcheck != "")); } }
        public string connector_collcheck
        {
            get { return _connector_collcheck; }
            set { _connector_collcheck = value; }
        }

		//---------------------
		// cap_top:
		//---------------------
		string _cap_top = null;
		[XmlIgnore]
		public bool cap_top_planeSpecified { get { return ((_cap_top != null) && (_cap_top != "")); } }
		public string cap_top
		{
			get { return _cap_top; }
			set { _cap_top = value; }
		}

		//---------------------
		// cap_middle:
		//---------------------
		string _cap_middle = null;
		[XmlIgnore]
		public bool cap_middle_planeSpecified { get { return ((_cap_middle != null) && (_cap_middle != "")); } }
		public string cap_middle
		{
			get { return _cap_middle; }
			set { _cap_middle = value; }
		}

		//---------------------
		// cap_middle_angulated_bend:
		//---------------------
		string _cap_middle_angulated_bend = null;
		[XmlIgnore]
		public bool cap_middle_angulated_bendSpecified { get { return ((_cap_middle_angulated_bend != null) && (_cap_middle_angulated_bend != "")); } }
		public string cap_middle_angulated_bend
		{
			get { return _cap_middle_angulated_bend; }
			set { _cap_middle_angulated_bend = value; }
		}

		//---------------------
		// cap_bottom:
		//---------------------
		string _cap_bottom = null;
		[XmlIgnore]
		public bool cap_bottom_planeSpecified { get { return ((_cap_bottom != null) && (_cap_bottom != "")); } }
		public string cap_bottom
		{
			get { return _cap_bottom; }
			set { _cap_bottom = value; }
		}

		//---------------------
		// cap_preparation:
		//---------------------
		string _cap_preparation = null;
		[XmlIgnore]
		public bool cap_preparation_planeSpecified { get { return ((_cap_preparation != null) && (_cap_preparation != "")); } }
		public string cap_preparation
		{
			get { return _cap_preparation; }
			set { _cap_preparation = value; }
		}

		//---------------------
		// script_xml:
		//---------------------
		public string script_xml;
		[XmlIgnore]
		public bool script_xml_ignored
		{
			get { return !String.IsNullOrEmpty(this.script_xml); }
		}

		//---------------------
        // pins:
        //---------------------
        [XmlElement("pins")]
        public List<PinDef> pins = new List<PinDef>();

        //---------------------
        // pinstrimToSurface:
        //---------------------
        [XmlElement("pinstrimToSurface")]
        public List<PinDef> pinstrimToSurface = new List<PinDef>();

        //---------------------
        // drops:
        //---------------------
        [XmlElement("drops")]
        public List<DropDef> drops = new List<DropDef>();

        //---------------------
        // variable:
        //---------------------
        List<Variable> _Variables = new List<Variable>();
        /// <summary>
        /// Each Variable becomes its own repeated variable element. The list starts empty, so
        /// callers can add without a null check, and an empty list writes nothing.
        /// </summary>
        [XmlElement("variable")]
        public List<Variable> variables
        {
            get { return _Variables; }
            set { _Variables = value; }
        }

		//---------------------
		// SimulateToSTL:
		//---------------------
		[XmlElement("simulate_to_stl")]
        public PartSimulateToSTL SimulateToSTL;

		/// <summary>
		/// The whole simulation block is left out unless it names an output stl_file, even when its
		/// color table has entries.
		/// </summary>
		[XmlIgnore]
	    public bool SimulateToSTLSpecified { get { return ((this.SimulateToSTL != null) && !String.IsNullOrEmpty(this.SimulateToSTL.stl_file)); } }

		//---------------------
        // fixture_geometry:
        //---------------------
        [XmlElement("fixture_geometry")]
        public string FixtureGeometry;

        //---------------------
        // collider_geometry:
        //---------------------
        [XmlElement("collider_geometry")]
        public string ColliderGeometry;

		//---------------------
		// cover_prefab_teeth:
		//---------------------
		[XmlElement("cover_prefab_teeth")]
		public string cover_prefab_teeth;

		[XmlIgnore]
		public bool cover_prefab_teethSpecified { get { return !string.IsNullOrWhiteSpace(this.cover_prefab_teeth); } }

		/// <summary>
		/// Written in the CNCFileInformation XML namespace, so its element is qualified differently
		/// from the rest of the part.
		/// </summary>
		[XmlElement(Namespace = "CNCFileInformation")]
		public CNCFileInformation.Part PartInformation;

		[XmlIgnore]
		public bool PartInformationSpecified { get { return (this.PartInformation != null); } }

		/// <summary>
		/// Starts empty and is written only when it holds at least one entry.
		/// </summary>
		public List<CNCFileInformation.ImplantInfo> ImplantInfos = new List<CNCFileInformation.ImplantInfo>();

		[XmlIgnore]
		public bool ImplantInfosSpecified { get { return ((this.ImplantInfos != null) && (this.ImplantInfos.Count > 0)); } }

		/// <summary>
		/// Starts empty and, like ImplantInfos, is written only when it is non-empty.
		/// </summary>
		public List<MergedAttachmentInfo> MergedAttachmentInfos = new List<MergedAttachmentInfo>();

		[XmlIgnore]
		public bool MergedAttachmentInfosSpecified { get { return ((this.MergedAttachmentInfos != null) && (this.MergedAttachmentInfos.Count > 0)); } }
	}

}
