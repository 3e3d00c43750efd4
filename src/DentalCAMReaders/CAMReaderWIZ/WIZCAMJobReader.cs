/*
 * Parses a line-based job description file into JobDescriptor objects, one for each block that
 * opens with a Job header line and closes with a JobEnd line. Read loads every line and pulls the
 * file-wide SoftwareManufacturer, SoftwareVersion and Date values. It then repeatedly asks
 * GetJobInfos for the next block, resuming the search at the previous block's JobEnd index.
 * ParseJobInfos reads key=value lines, curve lines and file references out of each block. Missing
 * or inconsistent data is reported as warnings in the shared ParseMessageCollection, and parsing
 * carries on rather than failing.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DentalConfig.Utils;
using DentalConfig;
using DentalNesting.DentalCAMReaders.Importer;
using DentalNesting.DentalCAMReaders.CAMReaderWIZ.Model;
using Curve = DentalNesting.DentalCAMReaders.CAMReaderWIZ.Model.Curve;

namespace DentalNesting.DentalCAMReaders.CAMReaderWIZ
{
    internal class WIZCAMJobReader
    {
        private static readonly List<string> requiredJobProperties = new List<string> { "Jobname", "BlankId", "Worked/on", "Material", "BoxHigh", "WinkelA", "WinkelB", "Curve", "KennungJob", "DirektKennung" };
        private static readonly List<string> optionalProperties = new List<string> { "Curve" };
        /// <summary>
        /// "^([0-9]{2})(-[0-9]{2})*$"
        /// </summary>
        private static readonly Regex regexToothId = new Regex(@"^([0-9]{2})(-[0-9]{2})*$");
        /// <summary>
        /// "^Job([0-9]+|[ ])?$"
        /// </summary>
        private static readonly Regex regexJob = new Regex(@"^Job([0-9]+|[ ])?$");

        /// <summary>
        /// Returns null only when the file cannot be read, and an empty list for an empty file.
        /// Otherwise it returns one descriptor for each complete block that ParseJobInfos accepts;
        /// a block without its JobEnd line is not returned.
        /// </summary>
        internal static List<JobDescriptor> Read(string camFileName, ParseMessageCollection parseMessages)
        {
            // A null collection is replaced by a local one so the parsing code can add messages
            // unconditionally, but those messages are then not visible to the caller.
            if (parseMessages == null)
                parseMessages = new ParseMessageCollection();
            List<JobDescriptor> jobDescriptors = new List<JobDescriptor>();
            //1. schritt die jobs aus der datei ziehen
            string[] lines = null;
            int jobPositionEnd;
            string[] jobInfos;
            int startPosition;
            string softwareManufacturer;
            string softwareVersion;
            string dateString;
            string fileNameProject;
            JobDescriptor jobDescriptor;
            try
            {
                lines = FileUtil.ReadAllLines(camFileName);
            }
            catch (Exception ex)
            {
                parseMessages.Add(new ParseMessage(String.Format(ConfigBase.Translation["CAMReader.FileReadFailed"], camFileName, ex.Message), ParseMessageType.Critical, ex));
                return null;
            }
            if (lines.Length == 0)
                return jobDescriptors;
            jobPositionEnd = -1;
            jobInfos = null;
            startPosition = 0;
            // Header values come from the first matching line anywhere in the file, so every job
            // shares them; a key with nothing after it yields null.
            softwareManufacturer = GetValueFromKey(lines, "SoftwareManufacturer=");
            softwareVersion = GetValueFromKey(lines, "SoftwareVersion=");
            dateString = GetValueFromKey(lines, "Date=");
            fileNameProject = Path.GetFileNameWithoutExtension(camFileName);
            while ((jobInfos = GetJobInfos(lines, startPosition, out jobPositionEnd)) != null)
            {
                // Resuming at the JobEnd index is enough to make progress, because "JobEnd" does
                // not match the Job header pattern and the next search moves past it. The loop
                // stops once GetJobInfos finds no further complete block.
                startPosition = jobPositionEnd;
                jobDescriptor = ParseJobInfos(fileNameProject, jobInfos, parseMessages);
                if (jobDescriptor != null)
                {
                    jobDescriptor.JobFileName = camFileName;
                    jobDescriptor.SoftwareManufacturer = softwareManufacturer;
                    jobDescriptor.SoftwareVersion = softwareVersion;
                    jobDescriptor.DateString = dateString;
                    jobDescriptors.Add(jobDescriptor);
                }
            }
            return jobDescriptors;
        }

        /// <summary>
        /// Does a case-insensitive prefix lookup and returns the text after the key. For example,
        /// key "SoftwareVersion=" and line "softwareversion=3.1" give "3.1". It returns null when
        /// no line starts with the key or when the line holds nothing after it.
        /// </summary>
        private static string GetValueFromKey(string[] lines, string key)
        {
            string line = lines.FirstOrDefault(a => a.StartsWith(key, StringComparison.InvariantCultureIgnoreCase));
            if (line != null)
                if (key.Length < line.Length)
                    return line.Substring(key.Length);
            return null;
        }

        /// <summary>
        /// lines[0] is the block header from GetJobInfos. For each key only the first matching line
        /// is used, and an absent key leaves its property at the default unless a fallback is set
        /// below.
        /// </summary>
        private static JobDescriptor ParseJobInfos(string projectName, string[] lines, ParseMessageCollection parseMessages)
        {
            if (!lines[0].StartsWith(@"Job", StringComparison.InvariantCultureIgnoreCase))
                return null;
            JobDescriptor jobDescriptor = new JobDescriptor();
            // The header minus "Job" becomes the Id, so "Job12" gives "12" and a bare "Job" gives
            // an empty Id.
            jobDescriptor.Id = lines[0].Replace(@"Job", "");
            List<string> propertyLine = lines.Where(a => a.StartsWith("Jobname=", StringComparison.InvariantCultureIgnoreCase)).ToList();
            if (propertyLine.Count > 0)
                jobDescriptor.JobName = propertyLine[0].Replace(@"Jobname=", "");
            propertyLine = lines.Where(a => a.StartsWith("BlankId=", StringComparison.InvariantCultureIgnoreCase)).ToList();
            if (propertyLine.Count > 0)
                jobDescriptor.BlankId = propertyLine[0].Substring("BlankId=".Length);
            propertyLine = lines.Where(a => a.StartsWith("Worked/on=", StringComparison.InvariantCultureIgnoreCase)).ToList();
            // WorkedOn is true only for the value "yes" in any letter case; any other value gives
            // false.
            if (propertyLine.Count > 0)
                jobDescriptor.WorkedOn = propertyLine[0].Replace(@"Worked/on=", "").Equals("yes", StringComparison.InvariantCultureIgnoreCase);
            propertyLine = lines.Where(a => a.StartsWith("Material=", StringComparison.InvariantCultureIgnoreCase)).ToList();
            if (propertyLine.Count > 0)
                jobDescriptor.Material = propertyLine[0].Replace(@"Material=", "");
            propertyLine = lines.Where(a => a.StartsWith("BoxHigh=", StringComparison.InvariantCultureIgnoreCase)).ToList();
            if (propertyLine.Count > 0)
                jobDescriptor.BoxHigh = Utils.StringToDouble(propertyLine[0].Replace(@"BoxHigh=", ""));
            // Missing angles are stored as NaN rather than 0, so later code can tell an absent
            // angle from a zero one.
            propertyLine = lines.Where(a => a.StartsWith("WinkelA=", StringComparison.InvariantCultureIgnoreCase)).ToList();
            if (propertyLine.Count > 0)
                jobDescriptor.AngleA = Utils.StringToDouble(propertyLine[0].Replace(@"WinkelA=", ""));
            else
                jobDescriptor.AngleA = Double.NaN;
            propertyLine = lines.Where(a => a.StartsWith("WinkelB=", StringComparison.InvariantCultureIgnoreCase)).ToList();
            if (propertyLine.Count > 0)
                jobDescriptor.AngleB = Utils.StringToDouble(propertyLine[0].Replace(@"WinkelB=", ""));
            else
                jobDescriptor.AngleB = Double.NaN;
            // KennungJob takes precedence, and JobType is read only as a fallback when KennungJob
            // is absent.
            propertyLine = lines.Where(a => a.StartsWith("KennungJob=", StringComparison.InvariantCultureIgnoreCase)).ToList();
            if (propertyLine.Count > 0)
            {
                jobDescriptor.JobId = propertyLine[0].Replace(@"KennungJob=", "");
            }
            else
            {
                propertyLine = lines.Where(a => a.StartsWith("JobType=", StringComparison.InvariantCultureIgnoreCase)).ToList();
                if (propertyLine.Count > 0)
                    jobDescriptor.JobId = propertyLine[0].Replace(@"JobType=", "");
            }
            propertyLine = lines.Where(a => a.StartsWith("DirektKennung=", StringComparison.InvariantCultureIgnoreCase)).ToList();
            // Curves is created up front so it is a non-null, possibly empty list even when the
            // block has no Curve lines or they are rejected.
            jobDescriptor.Curves = new List<Curve>();
            if (propertyLine.Count > 0)
            {
                jobDescriptor.JobDirectId = propertyLine[0].Replace(@"DirektKennung=", "");
                // A direct id made of two-digit numbers joined by dashes is split into tooth ids,
                // so "11-12-21" gives [11, 12, 21]. Values such as "1-2" or "11-" fail the pattern
                // and leave PossibleToothIds unset.
                if (regexToothId.IsMatch(jobDescriptor.JobDirectId))
                {
                    int d = -1;
                    string[] splitArrayTooth = jobDescriptor.JobDirectId.Split('-');
                    List<int> atoothIds = new List<int>();
                    foreach (string s in splitArrayTooth)
                    {
                        if (Int32.TryParse(s, out d))
                            atoothIds.Add(d);
                    }
                    jobDescriptor.PossibleToothIds = atoothIds;
                }
            }
            propertyLine = lines.Where(a => a.StartsWith("Curve=", StringComparison.InvariantCultureIgnoreCase)).ToList();
            if (propertyLine.Count > 0)
            {
                // Curve lines are expected in pairs, two per curve. An odd count yields one
                // warning and no curves for this job.
                if (propertyLine.Count % 2 != 0)
                {
                    parseMessages.Add(new ParseMessage(ConfigBase.Translation["CAMReader.WIZ.CurveCountMismatch"], ParseMessageType.Warning));
                }
                else
                {
                    // With N Curve lines the loop looks for curves C1 to CN/2. For example, four
                    // lines look for C1 and C2, and each curve collects every line that carries
                    // its prefix.
                    for (int i = 1; i <= propertyLine.Count / 2; i++)
                    {
                        // This prefix match is case-sensitive and must not be followed by a digit,
                        // so "Curve=C1" does not match "Curve=C10".
                        string curvePrefix = "Curve=C" + i.ToString();
                        List<string> cLines = propertyLine.Where(a => a.StartsWith(curvePrefix) && (a.Length == curvePrefix.Length || !char.IsDigit(a[curvePrefix.Length]))).ToList();
                        if (cLines.Count > 0)
                        {
                            Curve curve = new Curve();
                            curve.AngleA = double.NaN;
                            curve.AngleB = double.NaN;
                            curve.Id = i;
                            curve.Name = "C" + i.ToString();
                            foreach (string curveLine in cLines)
                            {
                                // Each curve line is split on spaces and its AngleA= and AngleB=
                                // tokens are read. So "Curve=C1 AngleA=10" and "Curve=C1 AngleB=5"
                                // give C1 with AngleA 10 and AngleB 5. A later token for the same
                                // angle overwrites an earlier one.
                                foreach (string line in curveLine.Split(' '))
                                {
                                    if (line.StartsWith("AngleA=", StringComparison.InvariantCultureIgnoreCase))
                                        curve.AngleA = Utils.StringToDouble(line.Replace(@"AngleA=", ""));
                                    if (line.StartsWith("AngleB=", StringComparison.InvariantCultureIgnoreCase))
                                        curve.AngleB = Utils.StringToDouble(line.Replace(@"AngleB=", ""));
                                }
                            }
                            jobDescriptor.Curves.Add(curve);
                            // Double.NaN.Equals is used because it returns true for NaN, whereas
                            // NaN == NaN is false. A curve lacking an angle is still added, but
                            // with a warning.
                            if (Double.NaN.Equals(curve.AngleA))
                                parseMessages.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.WIZ.CurveAngleDataNotFound", "AngleA"), ParseMessageType.Warning));
                            if (Double.NaN.Equals(curve.AngleB))
                                parseMessages.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.WIZ.CurveAngleDataNotFound", "AngleB"), ParseMessageType.Warning));
                        }
                        else
                        {
                            // A missing Ci is reported and skipped, so the curve ids in Curves can
                            // have gaps.
                            parseMessages.Add(new ParseMessage(ConfigBase.Translation.StringFormat("CAMReader.WIZ.CurveNotFound", "C" + i.ToString()), ParseMessageType.Warning));
                        }
                    }
                }
            }
            //3 stl file name und pol Datei
            propertyLine = lines.Where(a => a.EndsWith(".stl")).ToList();
            // Every line ending in .stl (case-sensitive) is kept as mesh data, while only the
            // first .pol line and the first .jpg or .png line are used. Missing mesh or margin
            // files only produce warnings, and the descriptor is still returned.
            if (propertyLine.Count > 0)
            {
                jobDescriptor.STLData = propertyLine;
            }
            else
            {
                parseMessages.Add(new ParseMessage(ConfigBase.Translation["CAMReader.WIZ.MeshDataNotFound"], ParseMessageType.Warning));
            }
            propertyLine = lines.Where(a => a.EndsWith(".pol")).ToList();
            if (propertyLine.Count > 0)
            {
                jobDescriptor.MarginDescriptorFile = propertyLine[0];
            }
            else
            {
                parseMessages.Add(new ParseMessage(ConfigBase.Translation["CAMReader.WIZ.MarginDataNotFound"], ParseMessageType.Warning));
            }
            //4. bild datei
            propertyLine = lines.Where(a => a.EndsWith(".jpg") || a.EndsWith(".png")).ToList();
            if (propertyLine.Count > 0)
            {
                jobDescriptor.ImageFile = propertyLine[0];
            }
            return jobDescriptor;
        }

        /// <summary>
        /// Finds the next block at or after startPosition. The block starts at the first line
        /// matching the Job header pattern and runs up to, but not including, the first later line
        /// that is exactly "JobEnd". jobPositionEnd receives the JobEnd index. For example,
        /// ["X","Job1","Jobname=A","JobEnd"] searched from 0 returns ["Job1","Jobname=A"] with
        /// jobPositionEnd 3.
        /// </summary>
        private static string[] GetJobInfos(string[] lines, int startPosition, out int jobPositionEnd)
        {
            jobPositionEnd = -1;
            int lenghtLines = lines.Length;
            int i = startPosition;
            //start
            for (; i < lenghtLines && !regexJob.IsMatch(lines[i]); i++)
            {
            }
            // When no further header exists, jobPositionEnd stays -1 and null ends the caller's
            // loop.
            if (i == lenghtLines)
                return null;
            int startLine = i;
            //ende
            for (; i < lenghtLines && !lines[i].Equals(@"JobEnd"); i++)
            {
            }
            // A header with no closing JobEnd also returns null, so that trailing block is
            // dropped.
            if (i == lenghtLines)
                return null;
            jobPositionEnd = i;
            string[] jobInfos = lines.ToList().GetRange(startLine, i - startLine).ToArray();
            if (jobInfos.Length > 0)
                return jobInfos;
            return null;
        }


    }
}
