/*
 * Turns a D3S .asc margin file into named margin point lists. The text is reshaped into an XML
 * document: tag lines lose their spaces, backslash closing tags become XML closing tags, decimal
 * commas become dots, and everything is wrapped in a root element. Each leaf element whose text
 * matches the coordinate pattern becomes one CAMMargin named after the element, with one point per
 * parsed line. A read or XML parse failure adds a Critical message and returns null instead of a
 * list.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DentalConfig;
using DentalConfig.Utils;
using DentalNesting.DentalCAMReaders.Importer;
using System.Xml.Linq;

namespace DentalNesting.DentalCAMReaders.CAMReaderD3S
{
	internal class D3SASCReader
	{
		/// <summary>
		/// With Multiline, a match on any single line is enough: either a line that begins with
		/// whitespace, or a line made only of numbers separated by single spaces, such as "1.5 -2
		/// 3".
		/// </summary>
		private static readonly Regex xyzRegex = new Regex(@"^(\s)|(((-)?[0-9]+(.[0-9]+)?)([ ]((-)?[0-9]+(.[0-9]+)?))+)$", RegexOptions.Multiline);

		internal static List<CAMMargin> ReadMargins(string ascFileName, ParseMessageCollection parseMessages)
		{
			var margins = new List<CAMMargin>();

			string[] temp = null;
			try
			{
				temp = FileUtil.ReadAllLines(ascFileName);
			}
			catch (Exception ex)
			{
				parseMessages.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.FileReadFailed", ascFileName, ex.Message), ParseMessageType.Critical, ex));
				return null;
			}
			string data = "";
			foreach (var s in temp)
			{
				// A tag line such as "<Margin 1>" becomes "<Margin1>", because a space inside the
				// tag would otherwise make XML read "1" as a malformed attribute.
				if (s.StartsWith("<"))
					data += s.Replace(" ", ""); // for XMl doc we have to remove whitespaces at beginning
				else
					data += s;
				data += Environment.NewLine;
			}

			// The root wrapper lets several top-level sections parse as one document, and
			// "<\Margin1>" becomes "</Margin1>". The comma swap covers the whole text, not only
			// the numbers.
			data = "<root>" + Environment.NewLine + data.Replace("<\\", "</").Replace(",", ".") + "</root>";

			XDocument xd = null;
			try
			{
				xd = XDocument.Parse(data);
			}
			catch (Exception ex)
			{
				parseMessages.Add(new ParseMessage(
					ConfigBase.Translation.StringFormat("CAMReader.D3SASC.ASCParseFailed", ascFileName, ex.Message), ParseMessageType.Critical, ex));
				return null;
			}



			var root = xd.Root;
			// Descendants includes nested elements; only elements without child elements are read,
			// so a parent does not duplicate its children's points.
			foreach (var node in root.Descendants())
			{
				if (node.NodeType == System.Xml.XmlNodeType.Element && !node.HasElements)
				{
					var val = node.Value;
					var match = xyzRegex.IsMatch(val);
					if (match)
					{
						val = val.Replace("\r\n", "\n");
						// Normalising to "\n" first lets one split handle both line endings, and
						// empty lines are dropped, so no point is attempted for them.
						string[] linesOfThisMargins = val.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

						CAMMargin m = new CAMMargin();
						m.Name = node.Name.LocalName;
						m.ToothId = -1;
						m.Type = MarginType.Undefined;
						m.Points = new List<DentalBaseDotNet.Vec3>();

						margins.Add(m);

						foreach (var l in linesOfThisMargins)
						{
							DentalBaseDotNet.Vec3 v = DentalBaseDotNet.Vec3.NaN;
							ParseMessage msg = null;
							bool b = Utils.StringToVec3(l, out v, out msg);
							// A line that fails to convert only adds the converter's message and
							// is skipped, so the margin keeps its other points.
							if (!b)
							{
								parseMessages.Add(msg);
								continue;
							}
							m.Points.Add(v);
						}
					}
					else
					{
						// Leaf text that does not look like coordinates is reported at Info level
						// and otherwise ignored.
						parseMessages.Add(
							new ParseMessage(
								ConfigBase.Translation.StringFormat("CAMReader.D3SASC.UnknownEntry", val),
								ParseMessageType.Info));
					}
				}
			}

			return margins;
		}

	}
}
