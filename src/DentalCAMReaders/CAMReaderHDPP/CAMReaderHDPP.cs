/*
 * Reads an HDPP XML restoration description into at most one CAM construction. The file is
 * deserialised into HDDPFilePart, and creator data, blank data and one preform-denture part
 * pointing at the same-named STL are copied over. Margin point strings are converted by
 * Vec3FromString into margins whose type comes from the margin's type text. Centroids of each
 * margin and of all margin points anchor the direction axes: one per margin, plus a primary and a
 * secondary axis for the whole construction. A missing file or bad XML gives null, and an absent
 * restoration gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Globalization;
using System.Xml.Serialization;
using DentalConfig;
using DentalNesting.DentalCAMReaders.Importer;
using DentalBaseDotNet;


namespace DentalNesting.DentalCAMReaders.CAMReaderHDPP
{
	public class CAMReaderHDPP
	{

		/// <summary>
		/// Commas become dots, so "1,5 -2 3" reads as (1.5, -2, 3). Each value is parsed with the
		/// invariant culture. Empty input, no match or any unparseable value gives Vec3.NaN, which
		/// callers test with isNaN_Or_Infinity.
		/// </summary>
		public static Vec3 Vec3FromString(string str)
		{
			if (string.IsNullOrWhiteSpace(str))
				return Vec3.NaN;
			str = str.Replace(",", ".").Trim();
			var m = vec3RegEx.Match(str);
			if (m.Success)
			{

				double x;
				if (!double.TryParse(m.Groups["xvalue"].Value, NumberStyles.Number, NumberFormatInfo.InvariantInfo, out x))
					return Vec3.NaN;
				double y;
				if (!double.TryParse(m.Groups["yvalue"].Value, NumberStyles.Number, NumberFormatInfo.InvariantInfo, out y))
					return Vec3.NaN;
				double z;
				if (!double.TryParse(m.Groups["zvalue"].Value, NumberStyles.Number, NumberFormatInfo.InvariantInfo, out z))
					return Vec3.NaN;

				return new Vec3(x, y, z);
			}
			else
				return Vec3.NaN;
		}


		/// <summary>
		/// Matches three numbers separated by single spaces. The pattern is not anchored, so the
		/// first such triple anywhere in the string is used.
		/// </summary>
		static readonly Regex vec3RegEx = new Regex(
			@"(?<xvalue>-?[0-9]+.?[0-9]*) (?<yvalue>-?[0-9]+.?[0-9]*) (?<zvalue>-?[0-9]+.?[0-9]*)",
			RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase);




		/// <summary>
		/// messages is passed by ref so that a null argument is replaced by a new collection the
		/// caller can see. A blank name throws, while the name of a missing file returns null
		/// without a message.
		/// </summary>
		public static List<CAMConstruction> Read(string hdppfilename, ref ParseMessageCollection messages)
		{
			if (messages == null)
				messages = new ParseMessageCollection();

			if (string.IsNullOrWhiteSpace(hdppfilename))
				throw new ArgumentNullException(nameof(hdppfilename));
			if (!File.Exists(hdppfilename))
				return null;

			HDDPFilePart filePart = null;
			try
			{
				using (var fs = File.Open(hdppfilename, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					var serializer = ConfigBase.GetXmlSerializer(typeof(HDDPFilePart));
					filePart = serializer.Deserialize(fs) as HDDPFilePart;
				}
			}
			catch (Exception ex)
			{
				messages.Add(new ParseMessage("XML-Read-Error", ParseMessageType.Critical, ex));
				return null;
			}

			if (filePart == null)
				return null;

			var camConstructions = new List<CAMConstruction>();

			// A file without a restauration section yields an empty list, which differs from the
			// null returned for read failures.
			if (filePart.restauration == null)
				return camConstructions;
			var prestoration = filePart.restauration;

			CAMConstruction cc = new CAMConstruction();
			camConstructions.Add(cc);
			cc.CAMReaderType = typeof(CAMReaderHDPP);
			// Only the base name is stored here, while the part's STL path below is built from the
			// full file name.
			cc.CAMProjectFileName = Path.GetFileNameWithoutExtension(hdppfilename);

			if (filePart.creator != null)
			{
				cc.SoftwareVersion = filePart.creator.version;
				cc.SoftwareManufacturer = filePart.creator.system;
			}
			cc.CAMFileFormatDescriptor = "HDDP1";
			cc.CAMReaderDescriptor = "CAMReaderHDPP1";

			if (filePart.partdata != null && filePart.partdata.blanktype != null)
			{
				cc.BlankName = filePart.partdata.blanktype.Blank;
				cc.BlankCoverName = filePart.partdata.covertype;
				cc.BlankMaterial = filePart.partdata.material;
				cc.BlankMap = filePart.partdata.blanktype.map;
			}

			cc.Parts = new List<CAMPart>();
			CAMPart cp = new CAMPart();
			cp.Type = CAMPartType.PreformBlankDenture;
			cp.ToothIdList = new List<int>();
			cp.Id = 1;
			cp.CAMFiles = new List<CAMFile>();
			var camFile = new CAMFile(CAMFileType.Complete, Path.ChangeExtension(hdppfilename, ".stl"));
			cp.CAMFiles.Add(camFile);
			cc.Parts.Add(cp);

			// Margins and construction axes are created only inside this branch. With no margins,
			// they keep whatever CAMConstruction sets by default.
			if (prestoration.margins.Count > 0)
			{
				Vec3 shiftAlleMargins = Vec3.Zero;
				int alleMarginsCount = 0;
				cc.Margins = new List<CAMMargin>();
				cc.Axes = new List<Axis>();
				foreach (var restaurationMargins in prestoration.margins)
				{
					Vec3 shiftPerMargin = Vec3.Zero;
					var marginCam = new CAMMargin();

					bool? notAMillingAxis = null;
					if (!string.IsNullOrWhiteSpace(restaurationMargins.type))
					{
						// Matching is case-insensitive. An empty or unknown type leaves the
						// margin's Type at its default and its axis flag null.
						switch (restaurationMargins.type.ToLowerInvariant())
						{
							case "alveolarridge":
								marginCam.Type = MarginType.ProstheticAlveolarRidge;
								notAMillingAxis = true;
								// Alveolar ridge margins are added like the others, but their
								// direction axis is marked as not a milling axis.
								break;
							case "baseplate":
								marginCam.Type = MarginType.ProstheticBasePlate;
								break;
							case "teethshell":
								marginCam.Type = MarginType.ProstheticTeethShell;
								break;
						}
					}

					marginCam.Points = new List<Vec3>();
					// Point strings that do not convert are dropped without a message. Each valid
					// point feeds both the per-margin sum and the sum over all margins.
					foreach (var s in restaurationMargins.pointstrings)
					{
						var v = Vec3FromString(s);
						if (!v.isNaN_Or_Infinity)
						{
							marginCam.Points.Add(v);
							shiftPerMargin += v;
							shiftAlleMargins += v;
							alleMarginsCount++;
						}
					}
					// A margin with no valid points keeps Vec3.Zero as its centroid, so its axis
					// starts at the origin.
					if (marginCam.Points.Count > 0)
						shiftPerMargin /= (double)marginCam.Points.Count;

					marginCam.Axes = new List<Axis>();


					Vec3 directionMargin = Vec3FromString(restaurationMargins.direction);
					// prestoration is this same restauration object, so a non-empty restoration
					// direction replaces every margin's own direction.
					if (!string.IsNullOrEmpty(filePart.restauration.direction))
						directionMargin = Vec3FromString(filePart.restauration.direction);

					if (!directionMargin.isNaN_Or_Infinity && !directionMargin.isZeroVector)
					{
						var camAx = new Axis();
						camAx.Id = "Direction";
						camAx.SourcePoint = shiftPerMargin;
						camAx.TargetPoint = shiftPerMargin + directionMargin;
						camAx.NotAMillingAxis = notAMillingAxis;
						marginCam.Axes.Add(camAx);
					}

					cc.Margins.Add(marginCam);
				}
				// The overall centroid weights each point equally, not each margin. Example: one
				// margin has two points summing to (2,0,0) and another has one point at (4,0,0).
				// The result is (6,0,0)/3 = (2,0,0), not the mean of the centroids, which would be
				// (2.5,0,0).
				if (alleMarginsCount > 0)
					shiftAlleMargins /= (double)alleMarginsCount;


				var directionRestauration = Vec3FromString(prestoration.direction);
				if (!string.IsNullOrEmpty(filePart.restauration.direction))
					directionRestauration = Vec3FromString(filePart.restauration.direction);

				// The axis target is the centroid plus the raw direction, so the axis length
				// equals the direction vector's length, with no normalising here.
				if (!directionRestauration.isNaN_Or_Infinity
					&& !directionRestauration.isZeroVector)
				{
					var camAx = new Axis();
					camAx.SourcePoint = shiftAlleMargins;
					camAx.TargetPoint = shiftAlleMargins + directionRestauration;
					camAx.Id = "Direction";

					cc.Axes.Add(camAx);
				}

				// Built like the primary axis and sharing its source point, but stored under the
				// id "SecondaryDirection".
				var secDirectionRestauration = Vec3FromString(prestoration.secondarydirection);
				if (!string.IsNullOrEmpty(filePart.restauration.secondarydirection))
					secDirectionRestauration = Vec3FromString(filePart.restauration.secondarydirection);

				if (!secDirectionRestauration.isNaN_Or_Infinity &&
					!secDirectionRestauration.isZeroVector)
				{
					var camAx = new Axis();
					camAx.SourcePoint = shiftAlleMargins;
					camAx.TargetPoint = shiftAlleMargins + secDirectionRestauration;
					camAx.Id = "SecondaryDirection";
					cc.Axes.Add(camAx);
				}
			}
			return camConstructions;
		}
	}
}
