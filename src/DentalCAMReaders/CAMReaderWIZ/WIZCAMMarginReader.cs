/*
 * Reads a margin point file into MarginCollection objects grouped by margin type. Each block opens
 * with a BEGIN_ line naming a type letter and an optional number. It closes with an end_ line that
 * repeats the same key, compared case-insensitively, and every line in between is parsed as a 3D
 * point. Blocks are gathered in a dictionary keyed by STLType, so all blocks of one type end up in
 * a single collection. A missing or unreadable file returns null after an Error message.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DentalConfig;
using DentalConfig.Utils;
using DentalNesting.DentalCAMReaders.Importer;
using DentalBaseDotNet;
using DentalNesting.DentalCAMReaders.CAMReaderWIZ.Model;

namespace DentalNesting.DentalCAMReaders.CAMReaderWIZ
{
    internal class WIZCAMMarginReader
    {
        internal static List<MarginCollection> Read(String polFileName, ParseMessageCollection parseMessages)
        {
            if (!File.Exists(polFileName))
            {
                parseMessages.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.WIZ.MarginDataNotFound", polFileName), ParseMessageType.Error));
                return null;
            }
            Dictionary<STLType, MarginCollection> margins = new Dictionary<STLType, MarginCollection>();
            string[] lines = null;
            try
            {
                lines = FileUtil.ReadAllLines(polFileName);
            }
            catch (Exception ex)
            {
                parseMessages.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.FileReadFailed", polFileName, ex.Message), ParseMessageType.Error, ex));
                return null;
            }
            int j = 0;
            while (j < lines.Length)
            {
                while ((j < lines.Length) && (!_regex.IsMatch(lines[j])))
                    j++;
                if (j < lines.Length)
                {
                    try
                    {
                        // The text after the six-character "BEGIN_" is the key, so "BEGIN_a12"
                        // gives key "a12", type letter "a" and number 12. Without digits the
                        // number stays -1, and digits too large for an int give 0 because TryParse
                        // fails.
                        string key = lines[j].Substring(6);
                        string sType = lines[j].Substring(6, 1);
                        int number = -1;
                        if (lines[j].Length > 7)
                            Int32.TryParse(lines[j].Substring(7), out number);
                        j++;
                        List<Vec3> points = new List<Vec3>();
                        // Without a matching end_ line this loop consumes the rest of the file.
                        // Points that fail to parse are reported and left out.
                        for (; j < lines.Length && !(lines[j].Equals("end_" + key, StringComparison.InvariantCultureIgnoreCase)); j++)
                        {
                            Vec3 p = Vec3.NaN;
                            ParseMessage parseMessage = null;
                            if (Utils.StringToVec3(lines[j], out p, out parseMessage))
                                points.Add(p);
                            else
                                parseMessages.Add(parseMessage);
                        }
                        j++;
                        Margin mdPoints = new Margin();
                        STLType marginType = STLType.Undefined;
                        try
                        {
                            // A letter that is not an STLType name leaves the type Undefined and
                            // keeps the raw letter in STLTypeString, so all such blocks share the
                            // Undefined collection.
                            marginType = (STLType)Enum.Parse(typeof(STLType), sType, true);
                        }
                        catch (Exception)
                        {
                            mdPoints.STLTypeString = sType;
                        }
                        mdPoints.STLType = marginType;
                        mdPoints.Number = number;
                        mdPoints.Id = key;
                        mdPoints.Points = points;
                        if (!margins.ContainsKey(marginType))
                            margins.Add(marginType, new MarginCollection(marginType));
                        margins[marginType].Add(mdPoints);
                    }
                    catch (Exception ex)
                    {
                        // A failure inside one block is reported and parsing resumes one line
                        // further on, so later blocks are still read.
                        parseMessages.Add(new ParseMessage(@"WIZCAMMarginReader error near text-file-line:" + j.ToString(), ParseMessageType.Error, ex));
                        j++;
                    }
                }
            }
            return margins.Values.ToList();
        }

        /// <summary>
        /// Matches an upper-case BEGIN_ followed by one letter from a to h or m, in either case,
        /// and optional digits, such as "BEGIN_M" or "BEGIN_c3".
        /// </summary>
        private static readonly Regex _regex = new Regex(@"^BEGIN_[a-hA-HmM]([0-9]+)?$");

    }
}
