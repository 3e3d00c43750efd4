/*
 * Reads a .pts point file into one CAMConstruction holding a preparation margin for each
 * "begin_<n>" ... "end_<n>" block. Each line inside a block is parsed as a Vec3 point; lines that
 * fail to parse add a message and are skipped. Implant axes loaded for the same file are attached
 * to each margin, by matching tooth descriptor or else the first entry. The construction ends with
 * one mixed part that points at "<job>.stl" beside the file and lists every tooth ID found.
 */
using DentalBaseDotNet;
using DentalConstants=DentalNesting.DentalCAMReaders.Constants;
using DentalConfig;
using DentalHelperLib;
using DentalNesting.DentalCAMReaders.Importer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalConfig.Utils;
using System.Text.RegularExpressions;

using Types = DentalNesting.DentalCAMReaders.Constants.DescriptionMaterial.MTL;

namespace DentalNesting.DentalCAMReaders.CAMReaderD3S
{
    /// <summary>
    /// D3S
    /// </summary>
    internal class D3SPTSCAMJobReader
    {
        /// <summary>
        /// Matches a whole line "begin_" followed by a number that does not start with 0, ignoring
        /// case: "BEGIN_11" matches, while "begin_0" and "begin_" do not.
        /// </summary>
        private static Regex regexBeginMarker = new Regex(@"^begin_(?<toothId>[1-9]{1}([0-9]*))$", RegexOptions.IgnoreCase);

        internal static List<CAMConstruction> Read(string ptsFileName, ParseMessageCollection messageList)
        {
            // A null collection is replaced by a local one, so the messages gathered in that case
            // are not returned to the caller.
            if (messageList == null)
            {
                messageList = new ParseMessageCollection();
            }

            ParseMessage msg = null;
            if (!File.Exists(ptsFileName))
            {
                messageList.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.FileNotFoundError", ptsFileName), ParseMessageType.Critical));
                return null;
            }

            List<CAMConstruction> cc = new List<CAMConstruction>();

            string directory = null;
            try
            {
                directory = Path.GetDirectoryName(ptsFileName);
            }
            catch (Exception ex)
            {
                msg = new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.Load.ErrorResolvingDirectory", ptsFileName, ex.Message), ParseMessageType.Critical, ex);
                messageList.Add(msg);
                return null;
            }

            string jobName = Path.GetFileNameWithoutExtension(ptsFileName);

            CAMConstruction c = new CAMConstruction();
            c.CAMReaderDescriptor = "D3S";
            c.CAMReaderType = typeof(D3SInfCAMJobReader);
            c.CAMFileFormatDescriptor = "D3SJOBPTS";
            cc.Add(c);

            c.CAMProjectFileName = ptsFileName;
            c.Name = jobName;
            c.Margins = new List<CAMMargin>();
            Vec3 insDir = Vec3.NaN;

            ParseMessage msg0 = null;

            string[] ptsLines = null;
            try
            {
                ptsLines = FileUtil.ReadAllLines(ptsFileName);
            }
            catch (Exception ex)
            {
                msg = new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.FileReadFailed", ptsFileName, ex.Message), ParseMessageType.Critical, ex);
                messageList.Add(msg);
                return null;
            }

            // A null result from ReadAllLines returns null without adding any message.
            if (ptsLines == null)
            {
                return null;
            }

            int toothId = -1;

            int toothEndIdx = ptsLines.Length;
            int idx = 0;

            Vec3 v;
            List<int> toothIdList = new List<int>();

            var implantDirs = D3SImplantDirectionPosition.LoadForSTLFile(ptsFileName);


            // Each pass skips ahead to the next begin marker, reads that block up to its end
            // marker, and leaves idx just past it; the loop stops when no further begin marker
            // exists.
            while (idx < toothEndIdx) // Loop over all begin_ blocks
            {
                string line = ptsLines[idx];

                while (idx < toothEndIdx && !regexBeginMarker.IsMatch(ptsLines[idx]))
                {
                    idx++;
                }
                if (idx >= toothEndIdx)
                {
                    break;
                }
                line = ptsLines[idx];

                string toothDescriptor = null; ;
                try
                {
                    toothDescriptor = regexBeginMarker.Match(line).Groups["toothId"].Value;
                }
                catch (Exception ex)
                {
                    msg = new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.ParseError", ptsFileName, line), ParseMessageType.Critical, ex);
                    messageList.Add(msg);
                    return null;
                }

                // The regex guarantees only digits here, so TryParse fails only on a number too
                // large for int; that stops the whole read with a Critical message.
                if (!int.TryParse(toothDescriptor, out toothId))
                {
                    msg = new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.ParseError", ptsFileName, toothDescriptor), ParseMessageType.Critical);
                    messageList.Add(msg);
                    return null;
                }
                // Tooth IDs are added in file order, and a tooth that appears in two blocks is
                // listed twice.
                toothIdList.Add(toothId);


                CAMMargin marg = new CAMMargin();
                string endMarker = "end_" + toothDescriptor;
                {
                    marg.Name = toothDescriptor;
                    marg.ToothId = toothId;
                    marg.Type = MarginType.Preparation;
                    marg.Points = new List<Vec3>();

                    // Implant axes go to every margin when any are loaded: the entry whose
                    // ToothDescriptor matches (ignoring case), or else the first entry, so a tooth
                    // without its own entry gets the first tooth's axes.
                    if (implantDirs != null)
                    {
                        var implValues = implantDirs.Value.Value;
                        if (implValues != null && implValues.Count > 0)
                        {
                            ImplantAxes impl = implValues.FirstOrDefault(f => string.Equals(f.ToothDescriptor, toothDescriptor, StringComparison.InvariantCultureIgnoreCase));
                            if (impl == null)
                            {
                                impl = implValues.First();
                            }
                            if (impl != null)
                            {
                                marg.ImplantAxes = impl;
                            }
                        }

                    }

                    // Steps past the begin line so that the marker itself is not parsed as a
                    // point.
                    idx++;

                    // The end marker is compared against the lower-cased line, so "END_11" also
                    // closes block 11. If the marker is missing, points are read to the end of the
                    // file and the margin is still added.
                    while (idx < toothEndIdx && (!endMarker.Equals(ptsLines[idx].ToLowerInvariant()))) // read points until the end marker of the block
                    {
                        line = ptsLines[idx];
                        if (!Utils.StringToVec3(line, out v, out msg0))
                        {
                            messageList.Add(msg0);
                        }
                        else
                        {
                            marg.Points.Add(v); // Add points to the margin
                        }
                        idx++; // increase pointer
                    }
                    c.Margins.Add(marg); // Add margin to construction

                    // Skips the end marker line so that the next outer pass starts searching after
                    // it.
                    idx++;
                }
            }
            // PossibleToothIds and the part's ToothIdList below refer to the same list object.
            c.PossibleToothIds = toothIdList;


            c.Parts = new List<CAMPart>();
            // Example: for "C:\jobs\A.pts" the part file is "C:\jobs\A.stl"; a part is added even
            // when no block was found.
            string matNamePTS = directory + @"\" + jobName + ".stl";
            CAMPart prt = new CAMPart();
            prt.Id = 0;
            prt.Type = CAMPartType.Mixed;
            prt.CAMFiles = new List<CAMFile>() { new CAMFile(CAMFileType.Complete, matNamePTS) };
            prt.ToothIdList = toothIdList;
            c.Parts.Add(prt);

            return cc;
        }
    }
}
