using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Windows.Forms;
using System.ComponentModel;
using DentalConfig;
using Forms = System.Windows.Forms;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace DentalNesting
{
	[Serializable, welnodor.GenerateXmlSerializerIncludeAttribute]
	public class MachineToolSlot
	{		
		private string _Id;
		/// <summary>
		/// Liest oder setzt die Identifikation-Nummer des Slots, abweichend von dem tatsächlichen Wert.
		/// Weitere Details <see cref="MachineTool.MachineSlotId"/>
		/// </summary>
		[XmlAttribute]
		public string Id
		{
			get
			{
				return this._Id;
			}
			set
			{
				this._Id = value;
			}
		}
		private string _Display;
		/// <summary>
		/// Liest oder setzt die Darstellung der Slot-Id. Wert wird aus der Id abgeleitet, falls nicht gesetzt.
		/// </summary>
		[XmlAttribute]
		public string Display
		{
			get
			{
				// An empty or null display value falls back to Id.
				if (!String.IsNullOrEmpty(_Display))
					return _Display;
				return Id;
			}
			set
			{
				this._Display = value;
			}
		}

		/// <summary>
		/// Equality depends only on Id. A string argument is compared directly with Id, and a null
		/// argument matches only a slot whose Id is null.
		/// </summary>
		public override bool Equals(object o)
		{
			MachineToolSlot mts = o as MachineToolSlot;
			if (mts != null)
				return String.Equals(mts.Id, this.Id);

			string mtss = o as string;
			if ( mtss == null)
				return this.Id == null;
			return String.Equals(mtss, this.Id);
		}
		public override int GetHashCode()
		{
			// A null Id hashes to 0, so the hash is based on Id just like Equals.
			if ( this.Id == null)
				return 0;
			return this.Id.GetHashCode();
		}
		public static bool operator ==(MachineToolSlot a, MachineToolSlot b)
		{
			// Both sides are cast to object so these checks compare references; using the typed
			// operands would call this operator again and recurse.
			if ( (object)a==(object)b)
				return true;
			if ( (object)a==null || (object)b==null)
				return false;
			return String.Equals(a.Id, b.Id);
		}
		public static bool operator!= (MachineToolSlot a, MachineToolSlot b)
		{
			return !(a==b);
		}
		public static MachineToolSlot Unknown
		{
			get
			{
				// A new instance is built on every call, so changing one result never alters
				// another. Results still compare equal through their Id.
				return new MachineToolSlot() { Id = "???" };
			}
		}

		internal MachineToolSlot Copy()
		{
			// A shallow copy is enough because the fields are strings.
			return (MachineToolSlot)this.MemberwiseClone();
		}
	}
	[Serializable, welnodor.GenerateXmlSerializerIncludeAttribute, XmlRoot("tool")]
	public class MachineTool : INotifyPropertyChanged
	{
		/// <summary>
		/// Subscribers are kept out of both binary and XML serialization.
		/// </summary>
		[field: NonSerialized]	// do not serialize!
		[field: XmlIgnore]
		public event PropertyChangedEventHandler PropertyChanged;
		public void NotifyPropertyChanged(string info)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(info));
			}
		}

		public object Clone()
		{
			MachineTool obj = (MachineTool)this.MemberwiseClone();
			// MemberwiseClone copies the event field too, so without this the copy would notify
			// the original's subscribers.
			obj.PropertyChanged = null;
			// The slot and both point lists are copied because MemberwiseClone would leave them
			// shared, and editing the copy would then change the original.
			if (this._MachineSlot != null)
				obj._MachineSlot = this._MachineSlot.Copy();
			obj.Arbor = CopySlicePoints(this.Arbor);
			obj.Holder = CopySlicePoints(this.Holder);

			return obj;
		}

		private static List<SlicePoint> CopySlicePoints(List<SlicePoint> points)
		{
			if (points == null)
				return null;
			// Null entries stay null. The new points start with no PropertyChanged subscribers.
			return points.Select(p => (object)p == null ? null : new SlicePoint() { Number = p.Number, Width = p.Width, Height = p.Height }).ToList();
		}

		[XmlIgnore]
		public string MachineToolFile;
		/// <summary>
		/// True, if MT-File is located in the project folder, which means it was
		/// created by customer to overwrite standard values. These tools should not
		/// be modified by MT-creator exo plug-ins, to ensure that customer changes are no
		/// automatically updated with MT catalog updates.
		/// If MT is new, IsCustomerUserConfigurableTool is true; if its file is located in the
		/// application folder, it is false.
		/// </summary>
		public bool IsCustomerUserConfigurableTool
		{
			get
			{
				// A tool with no file, or whose file does not exist, counts as editable.
				if (String.IsNullOrEmpty(MachineToolFile) || !System.IO.File.Exists(this.MachineToolFile)) //bei neuem Fräser wird null zurückgegeben, is kann angepasst werden
					return true;
				// An existing file with any other extension counts as not editable.
				if (Path.GetExtension(MachineToolFile).ToLowerInvariant() != ".machinetool")
					return false;

				// Full paths resolve relative parts so the prefix test is reliable. The test
				// ignores case. Example: "C:\App\Tools\a.machinetool" under AppDir "c:\app" is not
				// editable.
				string trfile = Path.GetFullPath(MachineToolFile);
				string appdir = Path.GetFullPath(((ApplicationSettingsProviderBase)DentalData.Config.ApplicationSettings).AppDir);
				if (trfile.ToLowerInvariant().StartsWith(appdir.ToLowerInvariant()))
					return false;
				return true;
			}
		}

		private string _Type;
		[XmlElement("type")]
		public string Type
		{
			get
			{
				return this._Type;
			}
			set
			{
				this._Type = value;
				this.NotifyPropertyChanged("Type");
			}
		}

		private double _Diameter;
		[XmlElement("diameter")]
		public double Diameter
		{
			get
			{
				return this._Diameter;
			}
			set
			{
				this._Diameter = value;
				this.NotifyPropertyChanged("Diameter");
			}
		}
		/// <summary>
		/// NaN marks the length as unset. Length treats NaN as 0 when it falls back.
		/// </summary>
		private double _FluteLength = Double.NaN;	// needs to be set manually
		[XmlElement("flute_length")]
		public double FluteLength
		{
			get
			{
				return this._FluteLength;
			}
			set
			{
				this._FluteLength = value;
				this.NotifyPropertyChanged("FluteLength");
			}
		}
		private double _ShaftLength = Double.NaN;
		[XmlElement("shaft_length")]
		public double ShaftLength
		{
			get
			{
				return this._ShaftLength;
			}
			set
			{
				this._ShaftLength = value;
				this.NotifyPropertyChanged("ShaftLength");
			}
		}
		private string _Name;
		[XmlElement("name")]
		public string Name
		{
			get
			{
				return this._Name;
			}
			set
			{
				this._Name = value;
				this.NotifyPropertyChanged("Name");
			}
		}
		private string _Description;
		[XmlElement("description")]
		public string Description
		{
			get
			{
				return this._Description;
			}
			set
			{
				this._Description = value;
				this.NotifyPropertyChanged("Description");
			}
		}

		private MachineToolSlot _MachineSlot;
		/// <summary>
		/// Referenzierte NC-Maschinen-Message. Kann in Ausnahmefällen null sein!
		/// Kann extern gesetzt werden, um einen anderen Sonderwert anzuzeigen.
		/// </summary>
		public MachineToolSlot MachineSlot
		{
			get
			{
				return this._MachineSlot;
			}
			set
			{
				this._MachineSlot = value;
				this.NotifyPropertyChanged("MachineSlot");
				// These properties are computed from the slot, so bound views must also be told
				// they changed.
				this.NotifyPropertyChanged("MachineSlotForDisplay");
				this.NotifyPropertyChanged("MachineSlotId");
			}
		}
		/// <summary>
		/// Liest oder setz die Identifikation-Nummer des Slots, abweichend von dem tatsächlichen Wert.
		/// Ist der MT einem an sich unbekannten Magazin zugeweisen, kann dies verwendet werden, um
		/// ein einheitliches Message-Template zu nutzen, welches für die gesuchte Message-Id kein
		/// spezielles Template definiert, welches aber für die im Xml angegebene Id das Schreiben eines
		/// Message erlaubt.
		/// </summary>
		[XmlElement("number")]
		public string MachineSlotId
		{
			get
			{
				if (this.MachineSlot != null)
					return this.MachineSlot.Id;
				// Without a slot this yields the placeholder id of Unknown.
				return DentalNesting.MachineToolSlot.Unknown.Id;
			}
			set
			{
				// A slot is created on demand, so reading "number" from XML also produces a slot.
				if (this._MachineSlot == null)
					this._MachineSlot = new MachineToolSlot();
				this._MachineSlot.Id = value;
			}
		}
		/// <summary>
		/// Darstellung der Slot-ID für den Benutzer, nur lesend, kann nicht für Batch-Konvertierung etc. verwendet werden.
		/// </summary>
		[XmlIgnore]
		public string MachineSlotForDisplay
		{
			get
			{
				if (this.MachineSlot != null)
					return this.MachineSlot.Display;
				return "???";
			}
		}

		private string _ArticleNumber;
		[XmlElement("article_number")]
		public string ArticleNumber
		{
			get
			{
				return this._ArticleNumber;
			}
			set
			{
				this._ArticleNumber = value;
				this.NotifyPropertyChanged("ArticleNumber");
			}
		}

		private double _ShaftDiameter;
		/// <summary>
		/// Defines the diameter of the shaft (i.e. the upper part of the MT). Defaults to 0 (= same as holder diameter)
		/// </summary>
		[XmlElement("shaft_diameter")]
		public double ShaftDiameter
		{
			get
			{
				return this._ShaftDiameter;
			}
			set
			{
				this._ShaftDiameter = value;
				this.NotifyPropertyChanged("ShaftDiameter");
			}
		}
	
		private double _Length;
		/// <summary>
		/// Returns the total MT length. Either explicitly set MT length, or fallback
		/// if unavailable: FluteLength + ShaftLength.
		/// </summary>
		[XmlElement("length")]
		public double Length
		{
			get
			{
				// Unset parts count as 0. Example: no explicit length, FluteLength 12 and
				// ShaftLength NaN give 12.
				if (!this.IsLengthDefined)
					return 0 + (Double.IsNaN(this.FluteLength) ? 0 : this.FluteLength) + (Double.IsNaN(this.ShaftLength) ? 0 : this.ShaftLength);
				else
					return this._Length;
			}
			set
			{
				// Storing 0, a negative value or NaN switches the getter back to the fallback sum.
				this._Length = value;
			}
		}

		/// <summary>
		/// Gets whether a valid _Length is set or whether the
		/// fallback length is to be used
		/// </summary>
		public bool IsLengthDefined
		{
			get
			{
				// The field defaults to 0, so a tool counts as having no explicit length until a
				// positive value is stored.
				if ( Double.IsNaN(this._Length) || this._Length <= 0.0)
					return false;
				return true;
			}
		}

		/// <summary>
		/// Definiert ob ein anderes machine tool gleich (evtl. bis auf die machine slot ID) ist.
		/// </summary>
		/// <param name="mt"></param>
		/// <param name="verifyName">Wenn true, findet nur übereinstimmung, falls auch der Name der gleiche ist.</param>
		/// <returns></returns>
		public bool IsSameMachineTool(MachineTool mt, bool verifyName)
		{
			if ( mt == null)
				return false;
			if ( ReferenceEquals(this, mt))
				return true;

			// With verifyName false, names are ignored. The slot id is never part of this
			// comparison.
			if ( verifyName && !String.Equals(this.Name, mt.Name))
				return false;

			//wenn hier abgezweigt wird, ist der name gleich oder soll nicht berücksichtigt werden
			if (this.Diameter != mt.Diameter )
				return false;
			if ( this.FluteLength != mt.FluteLength && !(Double.IsNaN(this.FluteLength) && Double.IsNaN(mt.FluteLength)))
				return false;
			if ( this.ShaftLength != mt.ShaftLength && !(Double.IsNaN(this.ShaftLength) && Double.IsNaN(mt.ShaftLength)))
				return false;
			// Length uses the fallback getter. An explicit length of 20 therefore matches a tool
			// with no length and flute 8 plus shaft 12.
			if ( this.Length != mt.Length)
				return false;
			if ( !String.Equals(this.Type, mt.Type))
				return false;

			if (this.Arbor == null )
			{
				if ( mt.Arbor != null)
					return false;
			}
			else
			{
				if ( mt.Arbor == null || mt.Arbor.Count != this.Arbor.Count)
					return false;
				// Points are compared by value through SlicePoint's == operator.
				for (int i = 0; i < mt.Arbor.Count; i++)
					if (mt.Arbor[i] != this.Arbor[i])
						return false;
			}
			return true;
		}

		/// <summary>
		/// SlicePoints defining an arbor. Number should start with 0. X-Axis --> distance of arbor slice to flute tip,
		/// Y-Axis --> radiues of the arbor at the given distance.
		/// </summary>
		[XmlArray("arbor"), XmlArrayItem("point")]
		public List<SlicePoint> Arbor = new List<SlicePoint>();
		/// <summary>
		/// SlicePoints defining an holder. Number should start with 0. X-Axis --> distance of holder slice to shaft end,
		/// Y-Axis --> radiues of the holder at the given distance.
		/// </summary>
		[XmlArray("holder"), XmlArrayItem("point")]
		public List<SlicePoint> Holder = new List<SlicePoint>();

		/// <summary>
		/// Slice point in 2D, used for defining the MT shape. Consists of an nummber, which hopefully starts at
		/// o  and is continues with 1, 2 ... up to Arbor.Count-1. Arbor with negative numbers mean that the cutter
		/// is turned upside down. Width is the distance from flute tip and Height is the radius of the MT.
		/// </summary>
		[Serializable]
		public class SlicePoint : INotifyPropertyChanged
		{
			[field: NonSerialized]	// do not serialize!
			[field: XmlIgnore]
			public event PropertyChangedEventHandler PropertyChanged;
			public void NotifyPropertyChanged(string info)
			{
				if (PropertyChanged != null)
				{
					PropertyChanged(this, new PropertyChangedEventArgs(info));
				}
			}

			private int _Number;
			[XmlAttribute("num")]
			public int Number
			{
				get
				{
					return this._Number;
				}
				set
				{
					// Notifications are raised only when the value actually changes.
					if (this._Number != value)
					{
						this._Number = value;
						NotifyPropertyChanged("Number");
					}
				}
			}
			private double _Width;
			[XmlAttribute("width")]
			public double Width
			{
				get
				{
					return this._Width;
				}
				set
				{
					if (this._Width != value)
					{
						this._Width = value;
						NotifyPropertyChanged("Width");
						// WidthString is derived from Width, so bindings to it must refresh too.
						NotifyPropertyChanged("WidthString");	// for bindings
					}
				}
			}
			private double _Height;
			[XmlAttribute("height")]
			public double Height
			{
				get
				{
					return this._Height;
				}
				set
				{
					if (this._Height != value)
					{
						this._Height = value;
						NotifyPropertyChanged("Height");
						NotifyPropertyChanged("HeightString");	// for bindings
					}
				}
			}

			public static bool operator == (SlicePoint u, SlicePoint v)
			{
				if ( u.Number != v.Number)
					return false;
				// Two NaN values count as equal here, which plain double comparison would not
				// allow.
				if ( u.Width != v.Width && !(Double.IsNaN(u.Width) && Double.IsNaN(v.Width)))
					return false;
				if ( u.Height != v.Height && !(Double.IsNaN(u.Height) && Double.IsNaN(v.Height)))
					return false;

				return true;
			}
			public static bool operator != (SlicePoint u, SlicePoint v)
			{
				return !(u == v);
			}
			/// <summary>
			/// Equality between points delegates to the value-based == operator.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (obj is SlicePoint)
					return obj as SlicePoint == this;
				else
					return base.Equals(obj);
			}
			public override int GetHashCode()
			{
				return base.GetHashCode();
			}

			[XmlIgnore]
			public string WidthString
			{
				get
				{
					// The value is rounded to 3 decimals and formatted in the current culture.
					// Example: 1.23456 becomes "1.235".
					return Math.Round(Width, 3).ToString();
				}
				set
				{
					// Parsing also uses the current culture, so text produced by the getter can be
					// read back.
					double width;
					if (String.IsNullOrEmpty(value) || !Double.TryParse(value, out width))
					{
						this.NotifyPropertyChanged("Width");	//damit die Änderung, die im Grid schon drinsthet, wieder überschrieben wird
						this.NotifyPropertyChanged("WidthString");	//damit die Änderung, die im Grid schon drinsthet, wieder überschrieben wird
					}
					else
						this._Width = width;
				}
			}
			[XmlIgnore]
			public string HeightString
			{
				get
				{
					return Math.Round(Height, 3).ToString();
				}
				set
				{
					double height;
					if (String.IsNullOrEmpty(value) || !Double.TryParse(value, out height))
					{
						this.NotifyPropertyChanged("Height");	//damit die Änderung, die im Grid schon drinsthet, wieder überschrieben wird
						this.NotifyPropertyChanged("HeightString");	//damit die Änderung, die im Grid schon drinsthet, wieder überschrieben wird
					}
					else
						this._Height = height;
				}
			}
		}
	}
}
