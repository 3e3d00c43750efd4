/*
 * Defines the XML-serializable types for the "calvezaInterop3" stream: pin, drop, coping file and
 * variable entries. They follow the same Specified convention, in which a companion flag property
 * hides empty or invalid members from XmlSerializer. PinDef carries its name and cut attributes
 * plus optional endpoint data, and each endpoint member has its own flag. Coping reads its file
 * once when it is built, to derive a salted MD5 key.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Xml.Serialization;

using DentalData;
using DentalConfig;
using DentalConfig.Utils;

using DentalBaseDotNet;

namespace DentalNesting.InterOp.calvezaInterop3
{
	[Serializable()]
	[System.Xml.Serialization.XmlRootAttribute("PartPin", Namespace = "calvezaInterop3", IsNullable = false)]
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

		public PinDef(string Name, double cut, string trimToSurface = null, double PinDiameter = 0.0)
		{
			this.Name = Name;
			this.cut = cut;
			this.trimToSurface = trimToSurface;
			this.PinDiameter = PinDiameter;
		}


		/// <summary>
		/// Even the name text can be left out here, when it is null, empty or whitespace.
		/// </summary>
		[XmlIgnore()]
		public bool NameSpecified
		{
			get{ return (!string.IsNullOrWhiteSpace(this.Name));}
		}

		[XmlIgnore()]
		public bool trimToSurfaceSpecified
		{
			get{ return (!string.IsNullOrWhiteSpace(this.trimToSurface));}
		}

		[XmlIgnore()]
		public bool PinDiameterSpecified
		{
			get{ return ((!double.IsNaN(this.PinDiameter)) && (this.PinDiameter > 0.0));}
		}


		/// <summary>
		/// The endpoints are nullable, and an unset point is not written. A point whose coordinates
		/// include NaN or infinity is also left out, by the flags below.
		/// </summary>
		public Vec3? StartPoint;
		public Vec3? EndPoint;

		public string StartNestingPartGUID;

		public string EndNestingPartGUID;

		/// <summary>
		/// The IDs use HasValue, so an explicit 0 is still written, unlike a null ID.
		/// </summary>
		public int? StartNestingPartIDInBlank;

		public int? EndNestingPartIDInBlank;

		public string StartPartType;

		public string EndPartType;

		public string PinFileName;

		[XmlIgnore()]
		public bool StartPointSpecified { get { return ((StartPoint.HasValue) && (!StartPoint.Value.isNaN_Or_Infinity)); } }

		[XmlIgnore()]
		public bool EndPointSpecified { get { return ((EndPoint.HasValue) && (!EndPoint.Value.isNaN_Or_Infinity)); } }

		[XmlIgnore()]
		public bool StartNestingPartGUIDSpecified { get { return !String.IsNullOrWhiteSpace(StartNestingPartGUID); } }

		[XmlIgnore()]
		public bool EndNestingPartGUIDSpecified { get { return !String.IsNullOrWhiteSpace(EndNestingPartGUID); } }

		[XmlIgnore()]
		public bool StartNestingPartIDInBlankSpecified { get { return StartNestingPartIDInBlank.HasValue; } }

		[XmlIgnore()]
		public bool EndNestingPartIDInBlankSpecified { get { return EndNestingPartIDInBlank.HasValue; } }

		[XmlIgnore()]
		public bool StartPartTypeSpecified { get { return !String.IsNullOrWhiteSpace(StartPartType); } }

		[XmlIgnore()]
		public bool EndPartTypeSpecified { get { return !String.IsNullOrWhiteSpace(EndPartType); } }

		[XmlIgnore()]
		public bool PinFileNameSpecified { get { return !String.IsNullOrWhiteSpace(PinFileName); } }

	}

	[Serializable()]
	[System.Xml.Serialization.XmlRootAttribute("PartDrop", Namespace = "calvezaInterop3", IsNullable = false)]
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
	[System.Xml.Serialization.XmlRootAttribute("PartFile", Namespace = "calvezaInterop3", IsNullable = false)]
	public class Coping
	{
		[XmlText]
		public string Name;
		[XmlAttribute()]
		public string key;

		public Coping ()
		{ }

		public Coping(string Name, string hKey)
			: this(Name, hKey, null)
		{ }

		/// <summary>
		/// Builds the same key as the MDW coping. The file contents, 4 random bytes, the ASCII
		/// password and the same 4 bytes are hashed with MD5. The 40-character key is the 32 hex
		/// digits of the hash followed by the 8 hex digits of the random bytes. A null hKey skips
		/// the file entirely and leaves key null. A missing file throws FileNotFoundException.
		/// </summary>
		public Coping(string Name, string hKey, string fullFileName)
		{
			this.Name = Name;
			this.key = null;
			if(hKey != null)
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
					using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create())
						rng.GetBytes(aRnd);

					// combine data stream
					byte[] aData = new byte[fs.Length + aPasswd.Length + aRnd.Length*2];
					// For a 100-byte file and a 6-character hKey, the buffer is 100 + 6 + 4 * 2 =
					// 114 bytes. The first 100 bytes are read from the file, and the tail is
					// filled by the three copies below.
					StreamUtils.ReadAtLeast(fs, aData, 0, (int)fs.Length);

					aRnd.CopyTo(aData, fs.Length);
					aPasswd.CopyTo(aData, fs.Length + aRnd.Length);
					aRnd.CopyTo(aData, fs.Length + aRnd.Length + aPasswd.Length);

					// md5 checksum for data + passwd + random key part
					string key = BitConverter.ToString(System.Security.Cryptography.MD5.Create().ComputeHash(aData)).Replace("-", "").ToLowerInvariant();

					// append random part to checksum
					key += BitConverter.ToString(aRnd).Replace("-", "").ToLowerInvariant();

					this.key = key;
				}
			}
		}

		/// <summary>
		/// With no key, the key attribute is left out of the XML.
		/// </summary>
		[XmlIgnore()]
		public bool keySpecified
		{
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
		/// Values that do not start with a quote are wrapped in double quotes, and null or empty
		/// values become "". For example, abc is stored as "abc", while 'abc' is kept as it is.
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
		/// The numeric constructors use the invariant culture, so 2.5 is always stored as "2.5".
		/// </summary>
		public Variable(string Name, int ValueAsInteger)// Integer or Double or Boolean
		{
			this.name  = Name;
			this.value = ValueAsInteger.ToString( System.Globalization.NumberFormatInfo.InvariantInfo );
		}

		public Variable(string Name, double ValueAsDouble)
		{
			this.name  = Name;
			this.value = ValueAsDouble.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
		}

		/// <summary>
		/// Turns a fully single-quoted value into a double-quoted one, so 'abc' becomes "abc".
		/// Empty gives "", and other values are returned unchanged.
		/// </summary>
		[XmlIgnore()]
		public string ValueForCommandLine
		{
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
}
