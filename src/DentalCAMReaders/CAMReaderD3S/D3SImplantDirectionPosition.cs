/*
 * Finds the D3S implant direction and position XML that belongs to a reconstruction STL and turns
 * each tooth entry into ImplantAxes. The file is chosen by the STL name's last underscore suffix,
 * with a generic file in the same folder as fallback. The small classes here are XmlSerializer
 * shapes: vectors and kit strings are read from attributes, and the container maps a "root"
 * element holding "ToothIndex" entries. The result pairs the XML path used with the axes list, or
 * is null when there is no file, no entries or an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DentalConfig;
using DentalBaseDotNet;
using System.Xml.Serialization;
using DentalNesting.DentalCAMReaders.Importer;
using System.Xml;

namespace DentalNesting.DentalCAMReaders.CAMReaderD3S
{
	/// <summary>
	/// Reads an element of the form &lt;Name value="..."/&gt;. ToString returns that attribute,
	/// which is null when the attribute is absent.
	/// </summary>
	public class D3SAttributeString
	{
		[XmlAttribute]
		public string value;

		public override string ToString()
		{
			return value;
		}
	}

	public class D3SKit
	{
		public D3SAttributeString System;
		public D3SAttributeString Name;
		public D3SAttributeString ID;

		/// <summary>
		/// Null members give empty text through the null-conditional calls, for example
		/// "D3SKit[System=A,Name=,ID=7]".
		/// </summary>
		public string GetCombined()
		{
			return "D3SKit[System=" + System?.ToString() + ",Name=" + Name?.ToString() + ",ID=" + ID?.ToString() + "]";
		}

		public override string ToString()
		{
			return GetCombined();
		}
	}


	public class D3SVector
	{
		[XmlAttribute] public double x;
		[XmlAttribute] public double y;
		[XmlAttribute] public double z;

		/// <summary>
		/// Lets a deserialised vector be used wherever a Vec3 is expected. A null vector throws
		/// here.
		/// </summary>
		public static implicit operator Vec3(D3SVector v)
		{
			return v.GetVec3();
		}
		public Vec3 GetVec3()
		{
			return new Vec3(x, y, z);
		}

		public override string ToString()
		{
			return GetVec3().ToString();
		}
	}

	public class D3SImplantDirectionPositionToothIndex
	{
		[XmlAttribute]
		public string unn;

		public D3SVector Xaxis;
		public D3SVector Yaxis;
		public D3SVector Zaxis;
		public D3SVector Position;

		public D3SKit Kit;
	}

	[welnodor.GenerateXmlSerializerIncludeAttribute]
	public class D3SImplantDirectionPositionContainer
	{
		/// <summary>
		/// The serializer expects the wrapped content to hold a "root" element whose "ToothIndex"
		/// children become the list entries.
		/// </summary>
		[XmlArray("root"), XmlArrayItem("ToothIndex")]
		public List<D3SImplantDirectionPositionToothIndex> Teeth = new List<D3SImplantDirectionPositionToothIndex>();

	}

	public class D3SImplantDirectionPosition
	{
		public static KeyValuePair<string, List<ImplantAxes>>? LoadForSTLFile(string forThisReconstructionFile)
		{
			string nameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(forThisReconstructionFile);
			// idx must be above 0, so a name with no underscore, or only a leading one, gives
			// null. The suffix keeps its underscore, so "Crown_12" looks for
			// "ImplantDirectionPosition_12.xml".
			int idx = nameWithoutExtension.LastIndexOf("_");
			if (idx <= 0)
				return null;

			string lastPart = nameWithoutExtension.Substring(idx);

			string prefix = "ImplantDirectionPosition";

			string fileName = "";
			if (!string.IsNullOrWhiteSpace(lastPart))
				fileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(forThisReconstructionFile), prefix + lastPart + ".xml");

			// Falls back to "ImplantDirectionPosition.xml" in the STL's folder when the suffixed
			// file is absent.
			if (string.IsNullOrWhiteSpace(fileName) || !File.Exists(fileName))
				fileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(forThisReconstructionFile), prefix + ".xml");


			if (string.IsNullOrWhiteSpace(fileName) || !File.Exists(fileName))
				return null;
			try
			{
				List<ImplantAxes> axesList = new List<ImplantAxes>();

				string content = File.ReadAllText(fileName);
				// The file content is wrapped in a container element so several top-level entries
				// deserialise as one document. An XML declaration may only stand first, so it is
				// dropped before the wrapping.
				content = "<D3SImplantDirectionPositionContainer>" + System.Text.RegularExpressions.Regex.Replace(content, @"^\s*<\?xml[^>]*\?>", "") + "</D3SImplantDirectionPositionContainer>";
				using (StringReader textReader = new StringReader(content))
				{
					var serializer = ConfigBase.GetXmlSerializer(typeof(D3SImplantDirectionPositionContainer));
					D3SImplantDirectionPositionContainer cad = serializer.Deserialize(textReader) as D3SImplantDirectionPositionContainer;

					if (cad == null)
						return null;

					// An empty list also gives null, so a returned pair always carries at least
					// one entry.
					if (cad.Teeth.Count == 0)
						return null;

					foreach (var t in cad.Teeth)
					{
						ImplantAxes ia = new ImplantAxes();
						ia.AxisX = t.Xaxis;
						ia.AxisY = t.Yaxis;
						ia.AxisZ = t.Zaxis;
						ia.Position = t.Position;
						ia.ToothDescriptor = t.unn;
						// Every entry needs a Kit element. Without one, this call throws and the
						// whole load falls through to the catch, returning null.
						ia.ImplantDescriptor = t.Kit.GetCombined();
						ia.ImplantAxesImportFileName = fileName;
						axesList.Add(ia);
					}
				}

				return new KeyValuePair<string, List<ImplantAxes>>(fileName, axesList);
			}
			catch (Exception exc)
			{
				// Errors go to the shared error handler rather than into a parse message, and null
				// is then returned.
				ErrorReporting.HandleException(new Exception("Error loading ImplantDirectionPosition:" + fileName, exc), true);
			}
			return null;
		}
	}
}
