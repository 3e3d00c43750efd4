using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

using DentalBaseDotNet;
using DentalConfig.Utils;
using DentalNesting.CNCFileInformation;
using welnodor.Maintenance;

using File = System.IO.File;
using Process = System.Diagnostics.Process;

namespace DentalNesting.InterOp
{
    /// <summary>
    /// Work shared by the MDW and calvezaInterop3 writers that does not depend on their own part
    /// types: the text form of curve points and axes, margins and boxes taken from a
    /// reconstruction, and the reading of what the external calculator leaves in its output
    /// folder (progress, collision status, statistics).
    /// </summary>
    internal static class CNCInteropTools
    {
        /// <summary>
        /// Digits written for curve coordinates and kept when rounding axes.
        /// </summary>
        private const int Decimals = 6;

        #region curve text

        /// <summary>
        /// One curve point as written in the curve files: "x y z" in invariant culture with up to
        /// six decimals, e.g. "1.5 -2 0.333333". A negative zero is written as "0".
        /// </summary>
        public static string PointString(Vec3 p)
        {
            return Number(p.x) + " " + Number(p.y) + " " + Number(p.z);
        }

        private static string Number(double d)
        {
            // Adding 0.0 turns a negative zero, also one produced by rounding, into +0.
            double r = Math.Round(d, Decimals) + 0.0;
            return r.ToString("0.######", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The unit axis as written after the center point of an axis block: normalized, with
        /// each coordinate rounded to six decimals and normalized again, so that axes that differ
        /// only by numeric noise are written alike. With removeNegatives an axis pointing away from
        /// upAxis (negative dot product) is turned round, so the calculator always gets the
        /// direction on the tool side. An invalid axis is returned unchanged.
        /// </summary>
        public static Vec3 RoundAxis(Vec3 axis, Vec3 upAxis, bool removeNegatives)
        {
            if (axis.isNaN_Or_Infinity || axis.isZeroVector)
            {
                return axis;
            }
            Vec3 a = axis.GetNormalized();
            if (removeNegatives && !upAxis.isNaN_Or_Infinity && !upAxis.isZeroVector && a.Dot(upAxis) < 0)
            {
                a = -a;
            }
            a = new Vec3(Math.Round(a.x, Decimals), Math.Round(a.y, Decimals), Math.Round(a.z, Decimals));
            if (a.isZeroVector)
            {
                return axis.GetNormalized();
            }
            a = a.GetNormalized();
            return new Vec3(Math.Round(a.x, Decimals) + 0.0, Math.Round(a.y, Decimals) + 0.0, Math.Round(a.z, Decimals) + 0.0);
        }

        /// <summary>
        /// Appends a closed curve block "START_tag", the points, the first point again, "END_tag".
        /// Nothing is written for fewer than two points.
        /// </summary>
        public static bool AppendClosedCurve(StringBuilder sb, string tag, List<Vec3> points)
        {
            if (sb == null || points == null || points.Count < 2)
            {
                return false;
            }
            sb.AppendLine("START_" + tag);
            foreach (Vec3 p in points)
            {
                sb.AppendLine(PointString(p));
            }
            sb.AppendLine(PointString(points[0]));
            sb.AppendLine("END_" + tag);
            return true;
        }

        #endregion

        #region geometry of reconstructions

        /// <summary>
        /// Mesh data keys of margins stored per sub object, in the order they are tried. The
        /// preparation margin comes first; the implant and screw margins are used when extraction
        /// is forced.
        /// </summary>
        private static readonly string[] ForcedMarginKeys = new string[]
        {
            "SubObject_MarginImplantGeometry_",
            "SubObject_MarginEmergenceProfile_",
            "SubObject_MarginScrewOnImplantGeometry_",
            "SubObject_MarginScrewAboveAngulatedBend_",
        };

        /// <summary>
        /// The preparation margin of one part in world coordinates, as an open list of at least
        /// three points (the curve writers close it by repeating the first point). The stored
        /// preparation margin of the part's sub object is used; with force the implant and screw
        /// margins of the sub object follow, and last the longest boundary of the mesh region of
        /// the part's surface type. Returns null when no margin is found. An invalid insertion
        /// axis of the part is replaced by its bridge insertion or occlusal axis, so the axis
        /// written next to the margin is usable.
        /// </summary>
        public static List<Vec3> ExtractPreparationMargin(Reconstruction rec, ref Reconstruction.Part part, bool force)
        {
            if (rec == null)
            {
                return null;
            }

            if (part.axisInsertion.isNaN_Or_Infinity || part.axisInsertion.isZeroVector)
            {
                if (!part.axisInsertionForBridge.isNaN_Or_Infinity && !part.axisInsertionForBridge.isZeroVector)
                {
                    part.axisInsertion = part.axisInsertionForBridge;
                }
                else if (!part.axisO.isNaN_Or_Infinity && !part.axisO.isZeroVector)
                {
                    part.axisInsertion = part.axisO;
                }
            }

            string id = part.SubObjectID.ToString(CultureInfo.InvariantCulture);
            List<Vec3> margin = CleanClosedCurve(rec.GetMeshData_PointArray("SubObject_MarginPreparation_" + id, true));
            if (margin != null || !force)
            {
                return margin;
            }

            foreach (string key in ForcedMarginKeys)
            {
                margin = CleanClosedCurve(rec.GetMeshData_PointArray(key + id, true));
                if (margin != null)
                {
                    return margin;
                }
            }

            return BoundaryOfSurfaceType(rec, part.surfaceType);
        }

        /// <summary>
        /// The longest boundary of the region of rec whose vertices carry surfaceType (the whole
        /// mesh for an open scan of that type), in world coordinates; null when the region is
        /// empty or closed.
        /// </summary>
        private static List<Vec3> BoundaryOfSurfaceType(Reconstruction rec, SurfaceType surfaceType)
        {
            if (rec.TriangleCount == 0)
            {
                return null;
            }
            try
            {
                rec.SetFeatureLabels(0, FeatureLabel.UserForViewer99);
                rec.SetFeatureLabels(FeatureLabel.UserForViewer99, 0, 0, surfaceType);
                using (ViewerObject region = rec.ExtractMeshPart(0, FeatureLabel.UserForViewer99))
                {
                    if (region == null || region.TriangleCount == 0)
                    {
                        return null;
                    }
                    MeshWay way = MeshWay.GetLongestBoundary(region);
                    if (way == null || way.Count < 3)
                    {
                        return null;
                    }
                    return CleanClosedCurve(way.Select(v => region.MatrixToWorld * v.Position).ToList());
                }
            }
            finally
            {
                rec.SetFeatureLabels(0, FeatureLabel.UserForViewer99);
            }
        }

        /// <summary>
        /// Drops repeated neighbours and a closing copy of the first point; null for fewer than
        /// three remaining points or any invalid point.
        /// </summary>
        private static List<Vec3> CleanClosedCurve(List<Vec3> points)
        {
            if (points == null)
            {
                return null;
            }
            var result = new List<Vec3>(points.Count);
            foreach (Vec3 p in points)
            {
                if (p.isNaN_Or_Infinity)
                {
                    return null;
                }
                if (result.Count > 0 && result[result.Count - 1].isEqual_SinglePrecision(p))
                {
                    continue;
                }
                result.Add(p);
            }
            while (result.Count > 1 && result[result.Count - 1].isEqual_SinglePrecision(result[0]))
            {
                result.RemoveAt(result.Count - 1);
            }
            return result.Count >= 3 ? result : null;
        }

        /// <summary>
        /// The region distance markers are created in: the box of the blank as it was before the
        /// first stamp out, extended by the current blank. Without a blank the box is empty.
        /// </summary>
        public static OBox3 MaterialBlockBoxForDistanceMarkerCreation(MaterialBlock mb, Nesting nesting)
        {
            OBox3 box = OBox3.EmptyBox;
            if (nesting == null && mb != null)
            {
                nesting = mb.Nesting;
            }
            MaterialBlock before = nesting != null ? nesting.MaterialBlockBeforeFirstStampOut : null;
            if (before != null && before.TriangleCount > 0)
            {
                box = new OBox3(before.BoundingBox);
            }
            if (mb != null && mb.TriangleCount > 0)
            {
                if (box.IsEmpty)
                {
                    box = new OBox3(mb.BoundingBox);
                }
                else
                {
                    box.ExtendBy(new OBox3(mb.BoundingBox), false);
                }
            }
            return box;
        }

        /// <summary>
        /// Appends the secondary direction of a part as block "OI&lt;index&gt;" (a point and the
        /// point moved along the rounded secondary axis), when secondary stamp out directions are
        /// enabled and the part has a valid secondary axis that differs from its insertion axis.
        /// The point is the center of the part's bottom, else its center of gravity. Returns
        /// whether a block was written.
        /// </summary>
        public static bool AppendSecondaryDirection(StringBuilder sb, Reconstruction rec, Reconstruction.Part part, int index, Vec3 upAxis)
        {
            if (sb == null || rec == null || !DentalData.Config.ApplicationSettings.NestingStampOutInSecondaryDirections)
            {
                return false;
            }
            Vec3 secondary = part.axisSecondary;
            if (secondary.isNaN_Or_Infinity || secondary.isZeroVector)
            {
                return false;
            }
            Vec3 insertion = part.axisInsertion;
            if (!insertion.isNaN_Or_Infinity && !insertion.isZeroVector &&
                Math.Abs(insertion.GetNormalized().Dot(secondary.GetNormalized()) - 1.0) <= 0.0001)
            {
                return false;
            }
            Vec3 center = part.centerOfBottom;
            if (center.isNaN_Or_Infinity)
            {
                center = part.centerOfGravity;
            }
            if (center.isNaN_Or_Infinity)
            {
                return false;
            }
            sb.AppendLine("START_OI" + index.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine(PointString(center));
            sb.AppendLine(PointString(center + RoundAxis(secondary, upAxis, false)));
            sb.AppendLine("END_OI" + index.ToString(CultureInfo.InvariantCulture));
            return true;
        }

        /// <summary>
        /// The nesting ID stored for the first part of a reconstruction; -1 without parts.
        /// </summary>
        public static int NestingIDOfReconstruction(Reconstruction rec)
        {
            if (rec == null || rec.PartsInGlobalCS.Count == 0)
            {
                return -1;
            }
            return rec.GetMeshData_Int("SubObject_NID_" + rec.PartsInGlobalCS[0].SubObjectID).GetValueOrDefault(0);
        }

        #endregion

        #region strategies

        /// <summary>
        /// Splits a strategy CNC parameter at each "-variable:" into name/value pairs. The value
        /// defaults to "1" when there is no '=' or nothing follows it; surrounding blanks and
        /// double quotes are removed. "-variable:Foo=2 -variable:Bar" gives Foo=2 and Bar=1.
        /// </summary>
        public static List<KeyValuePair<string, string>> ParseVariables(string cncParameter)
        {
            var result = new List<KeyValuePair<string, string>>();
            if (string.IsNullOrWhiteSpace(cncParameter))
            {
                return result;
            }
            foreach (string variableDefinition in Regex.Split(cncParameter, @"\-variable\:"))
            {
                if (variableDefinition.Trim().Length == 0)
                {
                    continue;
                }
                int indexOfEquals = variableDefinition.IndexOf('=');
                string variableName = variableDefinition;
                string variableValue = "1";
                if (indexOfEquals > 0)
                {
                    variableName = variableDefinition.Substring(0, indexOfEquals);
                    if (indexOfEquals < variableDefinition.Length - 1)
                    {
                        variableValue = variableDefinition.Substring(indexOfEquals + 1);
                    }
                }
                result.Add(new KeyValuePair<string, string>(variableName.Trim(), variableValue.Trim().Trim('"')));
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Writes value as indented UTF-8 XML, replacing an existing file. The text is built in
        /// memory first, so a serialization error leaves no half-written file behind.
        /// </summary>
        public static void WriteXmlFile(object value, string fileName)
        {
            XmlSerializer xs = DentalConfig.ConfigBase.GetXmlSerializer(value.GetType());

            string text;
            using (var sw = new MDW.StringWriterWithEncoding(Encoding.UTF8))
            {
                var settings = new System.Xml.XmlWriterSettings();
                settings.Indent = true;
                settings.Encoding = Encoding.UTF8;
                using (var xw = System.Xml.XmlWriter.Create(sw, settings))
                {
                    xs.Serialize(xw, value);
                }
                text = sw.ToString();
            }

            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
            File.WriteAllText(fileName, text, new UTF8Encoding(false));
        }

        #region calculator output

        /// <summary>
        /// Reads the percentage from a progress file of the form "...: 42%..." (the number between
        /// the first ':' and the first '%'), clamped to 0..100. False while the file is missing,
        /// locked or holds no such number.
        /// </summary>
        public static bool TryReadProgressPercentage(string progressPath, out int percentage)
        {
            percentage = 0;
            if (string.IsNullOrEmpty(progressPath) || !File.Exists(progressPath))
            {
                return false;
            }
            try
            {
                string s = DentalConfig.Utils.FileUtil.ReadAllText(progressPath);
                if (string.IsNullOrEmpty(s))
                {
                    return false;
                }
                int indexOfPercentage = s.IndexOf('%');
                int indexOfColon = s.IndexOf(':');
                if (indexOfPercentage < 0 || indexOfColon < 0 || indexOfColon > indexOfPercentage)
                {
                    return false;
                }
                int value;
                if (!int.TryParse(s.Substring(indexOfColon + 1, indexOfPercentage - indexOfColon - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    return false;
                }
                percentage = Math.Min(100, Math.Max(0, value));
                return true;
            }
            catch (Exception)
            {
                // the calculator may hold the file just now, try again later
                return false;
            }
        }

        /// <summary>
        /// Reads a collision status file. Each line containing "collisions=true" starts a problem
        /// of the given construction; later lines "&lt;key&gt; value:&lt;number&gt;" fill its
        /// coordinates, keys containing zmin, zmax, z, x, y in this order of precedence.
        /// </summary>
        public static List<Problem> ReadCollisionStatus(string fileName, int calculationID, Construction construction)
        {
            var problems = new List<Problem>();
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                return problems;
            }
            string collisionStatus = DentalConfig.Utils.FileUtil.ReadAllText(fileName);
            if (string.IsNullOrEmpty(collisionStatus))
            {
                return problems;
            }
            Problem problem = null;
            foreach (string line in collisionStatus.Split(new char[] { '\n', ';' }))
            {
                if (line.Contains("collisions=true"))
                {
                    if (problem != null)
                    {
                        problems.Add(problem);
                    }
                    problem = new Problem();
                    problem.Type = ProblemType.GenericCollisionOrToolSizeProblem;
                    problem.CalculationID = calculationID;
                    if (construction != null)
                    {
                        problem.MaterialLibraryBlockFile_NID = construction.MaterialLibraryBlockFile_NID;
                        problem.NestingConstructionGUID = construction.NestingConstructionGUID;
                        problem.NestingMatrix = construction.NestingMatrix;
                    }
                }
                if (problem == null || !line.Contains("value"))
                {
                    continue;
                }
                const string valuePrefix = " value:";
                int valueIndex = line.IndexOf(valuePrefix, StringComparison.Ordinal);
                if (valueIndex < 0)
                {
                    continue;
                }
                double value;
                if (!double.TryParse(line.Substring(valueIndex + valuePrefix.Length).Trim(new char[] { ' ', '\a', '\r', 'n', ';' }), NumberStyles.Number, NumberFormatInfo.InvariantInfo, out value))
                {
                    continue;
                }
                string key = line.Substring(0, valueIndex).ToLowerInvariant();
                if (key.Contains("zmin"))
                {
                    problem.Zmin = value;
                }
                else if (key.Contains("zmax"))
                {
                    problem.Zmax = value;
                }
                else if (key.Contains("z"))
                {
                    problem.Z = value;
                }
                else if (key.Contains("x"))
                {
                    problem.X = value;
                }
                else if (key.Contains("y"))
                {
                    problem.Y = value;
                }
            }
            if (problem != null)
            {
                problems.Add(problem);
            }
            return problems;
        }

        /// <summary>
        /// Reads a statistics file written by the calculator (root "fmNcInfo"). Throws when the
        /// file holds no tools.
        /// </summary>
        public static Information ReadStatistics(string fileName)
        {
            XmlSerializer xmlSerializer = Information.XmlSerializerFM;
            using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader rd = new StreamReader(file, Encoding.UTF8, true))
                {
                    Information xInfo = xmlSerializer.Deserialize(rd) as Information;
                    if (xInfo == null || xInfo.Tools == null || xInfo.Tools.Count == 0)
                    {
                        throw new RunCNCCalculationException("ERROR: NoXMLTools-Content in " + fileName + " ");
                    }
                    return xInfo;
                }
            }
        }

        /// <summary>
        /// Merges the statistics of one calculation into the information of the whole run: tools
        /// (a slot used twice must hold the same tool; new tools get the abrasion of the material),
        /// tool changes (one more between two calculations that both change tools), lengths,
        /// times, machined area, the first GUID and all deviations. Each deviation is handed to
        /// onDeviation before it is added, so the caller can attach it to its implant information.
        /// </summary>
        public static void MergeStatistics(Information target, Information source, MaterialBlockTypeDescriptor materialBlockTypeDescriptor, Action<Deviation> onDeviation)
        {
            if (target == null || source == null)
            {
                return;
            }

            bool hadMoreThanOneToolBefore = target.Tools.Count > 1 && target.Statistic.Toolchanges > 0;
            bool hasMoreThanOneToolNow = source.Tools.Count > 1 && source.Statistic.Toolchanges > 0;

            foreach (var tool in source.Tools)
            {
                var found = target.Tools.FirstOrDefault(t => t.id == tool.id);
                if (found != null)
                {
                    if ((found.name != tool.name) || (found.diameter != tool.diameter) || (found.type != tool.type))
                    {
                        throw new RunCNCCalculationException("Toolset incompatible for two different reconstructions in tool slot :" + tool.id, target);
                    }
                    continue;
                }
                if (materialBlockTypeDescriptor != null)
                {
                    tool.Abrasion = materialBlockTypeDescriptor.Abrasion;
                    if (materialBlockTypeDescriptor.ToolAbrasions != null)
                    {
                        var toolAbrasion = materialBlockTypeDescriptor.ToolAbrasions.FirstOrDefault(ab => ab.ToolID == tool.id);
                        if (toolAbrasion != null)
                        {
                            tool.Abrasion = toolAbrasion.Value;
                        }
                    }
                }
                target.Tools.Add(tool);
            }
            if (hadMoreThanOneToolBefore && hasMoreThanOneToolNow)
            {
                target.Statistic.Toolchanges++;
            }
            target.Statistic.Toolchanges += source.Statistic.Toolchanges;

            target.Statistic.G0Length += source.Statistic.G0Length;
            target.Statistic.G1Length += source.Statistic.G1Length;
            target.Statistic.G0TimeSpan += source.Statistic.G0TimeSpan;
            target.Statistic.G1TimeSpan += source.Statistic.G1TimeSpan;
            target.Statistic.TotalTimeSpan += source.Statistic.TotalTimeSpan;
            if (!double.IsNaN(source.Statistic.MachinedArea) && !double.IsInfinity(source.Statistic.MachinedArea))
            {
                target.Statistic.MachinedArea += source.Statistic.MachinedArea;
            }

            if (string.IsNullOrEmpty(target.GUID))
            {
                target.GUID = source.GUID;
            }

            if (source.Deviations != null && source.Deviations.Count > 0)
            {
                if (target.Deviations == null)
                {
                    target.Deviations = new List<Deviation>();
                }
                foreach (var d in source.Deviations)
                {
                    if (onDeviation != null)
                    {
                        onDeviation(d);
                    }
                    target.Deviations.Add(d);
                }
            }
        }

        /// <summary>
        /// Appends the bytes of source to target (creating target), used to join the NC programs
        /// of several calculations into one output file in calculation order.
        /// </summary>
        public static void AppendFile(string source, string target)
        {
            using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (FileStream output = new FileStream(target, FileMode.Append, FileAccess.Write, FileShare.None))
            {
                input.CopyTo(output);
            }
        }

        #endregion

        #region run steps

        /// <summary>
        /// True when the screw channel margin of the descriptor cannot form a cap (no descriptor,
        /// no screw channel geometry margin, or fewer than three points): the middle cap is then
        /// left out.
        /// </summary>
        public static bool ScrewChannelMarginCannotFormCap(ScrewChannelDescriptor sDesc)
        {
            if (sDesc == null || sDesc.SubObjectWithMargin == null)
            {
                return true;
            }
            ScrewChannelDescriptor.SubObject so;
            if (!sDesc.SubObjectWithMargin.TryGetValue(SurfaceType.ScrewChannelGeometry, out so))
            {
                return true;
            }
            return so.SubObjectMargin == null || so.SubObjectMargin.Count < 3;
        }

        /// <summary>
        /// Build number of the entry (else this) assembly for the debug log, "" when it cannot be
        /// read.
        /// </summary>
        public static string EntryAssemblyBuildVersion()
        {
            string version = "";
            try
            {
                Assembly entry = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                version = entry.GetName().Version.Build.ToString();
            }
            catch (Exception)
            {
            }
            return version;
        }

        /// <summary>
        /// The first lines of the debug log of a run, in the order they are logged: the log file
        /// with start time and version, the nesting file, the output folder.
        /// </summary>
        public static string[] DebugLogHeaderLines(string debugLogFileName, DateTime startTime, string version, string nestingFileName, string outputFolder)
        {
            return new[]
            {
                "Initialize DebugOutputLogFileNameForWelnodor: " + debugLogFileName + " on " + startTime.ToString() + " Version:" + version + " BuildInfo: " + BuildInfo.BuildSystemString,
                "NestingInputFile(" + nestingFileName + ")",
                "NestingOutputFolder(" + outputFolder + ")",
            };
        }

        /// <summary>
        /// Writes debug_cmdline.txt into the job folder: the arguments of the run, start time,
        /// version and files. Errors are ignored.
        /// </summary>
        public static void WriteDebugCommandLine(string outputFolder, string[] args, DateTime startTime, string version, string nestingFileName)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(outputFolder + "\\debug_cmdline.txt"))
                {
                    sw.WriteLine(string.Join(" ", args));
                    sw.WriteLine("Called on " + startTime.ToString());
                    sw.WriteLine("Version:" + version + " BuildInfo: " + BuildInfo.BuildSystemString);
                    sw.WriteLine("NestingInputfile:" + nestingFileName);
                    sw.WriteLine("NestingOutputfolder:" + outputFolder);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The machine for the run: the one the blank was written for, which must match the
        /// requested name; otherwise the configured machine matching the name by long name, machine
        /// name or interop name (in this order), else the first configured machine.
        /// </summary>
        public static MachineDescriptor FindMachineDescriptorForRun(MaterialBlock mb, string strMachineName)
        {
            MachineDescriptor mda = mb.MachineDescriptorOnWrite;
            if (mda != null)
            {
                if (String.IsNullOrEmpty(strMachineName) ||
                    string.Equals(strMachineName, mda.LongDescriptorName, StringComparison.InvariantCultureIgnoreCase) ||
                    string.Equals(strMachineName, mda.MachineNameInterop, StringComparison.InvariantCultureIgnoreCase) ||
                    string.Equals(strMachineName, mda.MachineName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return mda;
                }
                throw new NestingDataImportException("MachineType-Mismatch( MachineNameOnWrite=" + mda.ToString() + " cncMachineName=" + strMachineName);
            }

            if (string.IsNullOrEmpty(strMachineName))
            {
                return null;
            }
            try
            {
                List<MachineDescriptor> mds = RunCNCProcess.MachineDescriptors;
                return mds.FirstOrDefault(s => string.Equals(s.LongDescriptorName, strMachineName, StringComparison.InvariantCultureIgnoreCase))
                    ?? mds.FirstOrDefault(s => string.Equals(s.MachineName, strMachineName, StringComparison.InvariantCultureIgnoreCase))
                    ?? mds.FirstOrDefault(s => s.MachineNameInterop != null && string.Equals(s.MachineNameInterop, strMachineName, StringComparison.InvariantCultureIgnoreCase))
                    ?? mds.FirstOrDefault();
            }
            catch (Exception ex)
            {
                throw new RunCNCCalculationException("Could not find machine descriptor for machine:" + strMachineName, ex);
            }
        }

        /// <summary>
        /// Removes stabilizers and colliders (they are written with the reconstruction they hold)
        /// and, when constructions are given, every reconstruction whose nesting ID has none or
        /// one marked to be ignored. Returns the construction of each remaining reconstruction.
        /// </summary>
        public static Dictionary<Reconstruction, RunCNCConstruction> SelectReconstructionsToCalculate(List<Reconstruction> recos, List<RunCNCConstruction> runCNCConstructions)
        {
            var result = new Dictionary<Reconstruction, RunCNCConstruction>();
            for (int i = 0; i < recos.Count; i++)
            {
                Reconstruction r = recos[i];
                if (r is Stabilizer || r is ColliderReconstruction)
                {
                    recos.RemoveAt(i);
                    i--;
                    continue;
                }
                int nid = NestingIDOfReconstruction(r);
                RunCNCConstruction runCNCCon = null;
                if (nid >= 0 && runCNCConstructions != null && runCNCConstructions.Count > 0)
                {
                    runCNCCon = runCNCConstructions.FirstOrDefault(rco => rco.NID == nid);
                    if (runCNCCon == null || runCNCCon.IgnoreDuringCalculation)
                    {
                        recos.RemoveAt(i);
                        i--;
                        continue;
                    }
                }
                result[r] = runCNCCon;
            }
            return result;
        }

        /// <summary>
        /// Water cooling of one calculation: required by the material, switched off by the
        /// strategy, else the strategy's wish, else what the current machine of the nesting has. A
        /// strategy that needs water cooling on a machine without it stops the run.
        /// </summary>
        public static bool? DecideWaterCooling(MaterialBlockTypeDescriptor mbt, CNCStrategyDescriptor strategy, Nesting nesting)
        {
            bool? partWants = null;
            bool? strategyWants = null;
            if (mbt != null && mbt.WaterCoolingRequired.GetValueOrDefault(false))
            {
                partWants = true;
            }
            if (strategy != null)
            {
                strategyWants = strategy.WaterCooling;
                if (strategy.WaterCoolingAlwaysDisabled.GetValueOrDefault(false))
                {
                    partWants = false;
                    strategyWants = false;
                }
            }
            MachineDescriptor md = nesting != null ? nesting.CurrentMachineDescriptor : null;
            if (md != null && md.HasWaterCooling.HasValue)
            {
                if (strategyWants.GetValueOrDefault(false) && !md.HasWaterCooling.Value)
                {
                    throw new RunCNCCalculationException("Selected strategy needs water cooling, but water cooling is not supported by the selected Machine.");
                }
                if (!strategyWants.HasValue)
                {
                    strategyWants = md.HasWaterCooling.Value;
                }
            }
            return partWants ?? strategyWants;
        }

        /// <summary>
        /// The script of a calculation: the strategy file of the strategy if it has one, else the
        /// script given to Run; a relative name is looked up for the current machine of the
        /// nesting. Throws when the script does not exist.
        /// </summary>
        public static string ResolveScriptForRun(string scriptPath, CNCStrategyDescriptor strategy, Nesting nesting)
        {
            string script = scriptPath;
            if (strategy != null && !string.IsNullOrEmpty(strategy.StrategyFile))
            {
                script = strategy.StrategyFile.Trim('"');
            }
            MachineDescriptor md = nesting != null ? nesting.CurrentMachineDescriptor : null;
            if (!string.IsNullOrEmpty(script) && !Path.IsPathRooted(script) && md != null)
            {
                string fallback;
                string absolute = md.FindMachineScriptFileNameAbsolute(script, strategy, out fallback);
                script = (!string.IsNullOrEmpty(absolute) && File.Exists(absolute)) ? absolute : fallback;
            }
            if (string.IsNullOrEmpty(script) || !File.Exists(script))
            {
                throw new RunCNCCalculationException("Could not find script " + script);
            }
            return script;
        }

        /// <summary>
        /// Command line options of a calculation after the part definition: the configured
        /// arguments, the append mode of the statistics file, the blank holder, material and
        /// machine variables (blankParams), debug mode, tool and machine definition files of the
        /// current machine of the nesting, water cooling and, with writeApt, APT output. Options
        /// the configured arguments already set are not added again.
        /// </summary>
        public static string BuildCalculatorArguments(string interopArguments, string blankParams, bool debugMode, Nesting nesting, bool? waterCooling, bool writeApt)
        {
            string stlcalcparams = interopArguments ?? "";
            if (!stlcalcparams.ToLowerInvariant().Contains("-statsfilemode:"))
            {
                stlcalcparams += " -statsfilemode:1";
            }
            stlcalcparams += blankParams;
            if (debugMode)
            {
                stlcalcparams += " -mode:debug";
            }
            MachineDescriptor md = nesting != null ? nesting.CurrentMachineDescriptor : null;
            if (md != null)
            {
                string toolFile = md.FindExistingMachineToolDefinitionFileName();
                if (!string.IsNullOrEmpty(toolFile) && File.Exists(toolFile))
                {
                    stlcalcparams += " -tool:\"" + toolFile + "\" ";
                }
                string machineFile = md.FindExistingMachineInteropDefinitionFileName();
                if (!string.IsNullOrEmpty(machineFile) && File.Exists(machineFile))
                {
                    stlcalcparams += " -machine:\"" + machineFile + "\" ";
                }
            }
            if (waterCooling.GetValueOrDefault(false) && !stlcalcparams.ToLowerInvariant().Contains("variable:watercooling"))
            {
                stlcalcparams += " -variable:WaterCooling=1 ";
            }
            if (writeApt && !stlcalcparams.ToLowerInvariant().Contains("variable:writeapt"))
            {
                stlcalcparams += " -variable:writeapt=1";
            }
            return stlcalcparams;
        }

        /// <summary>
        /// Writes target as the files in order, one after the other (a single file is copied).
        /// </summary>
        public static void JoinFiles(List<string> files, string target)
        {
            DeleteExistingFile(target);
            try
            {
                if (files.Count == 1)
                {
                    File.Copy(files[0], target);
                }
                else
                {
                    foreach (string f in files)
                    {
                        AppendFile(f, target);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new RunCNCCalculationException("Could not open output file:" + string.Join(";", files) + " -> " + target, ex);
            }
        }

        /// <summary>
        /// Deletes the file if it exists; a failure stops the run.
        /// </summary>
        public static void DeleteExistingFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                return;
            }
            try
            {
                File.Delete(fileName);
            }
            catch (Exception ex)
            {
                throw new RunCNCCalculationException("Could not delete file:" + fileName, ex);
            }
        }

        /// <summary>
        /// Deletes the file if it exists; errors are ignored.
        /// </summary>
        public static void DeleteExistingFileQuietly(string fileName)
        {
            try
            {
                if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Takes the job folders out of the list and removes them with their content; errors are
        /// ignored.
        /// </summary>
        public static void DeleteTemporaryDirectories(List<string> temporaryDirectories)
        {
            List<string> dirs;
            lock (temporaryDirectories)
            {
                dirs = temporaryDirectories.ToList();
                temporaryDirectories.Clear();
            }
            foreach (string dir in dirs)
            {
                try
                {
                    FileUtil.RecursivelyTryToDeleteFiles(dir);
                }
                catch (Exception)
                {
                }
            }
        }

        #endregion

        #region child processes

        /// <summary>
        /// Name of the file written into every watched output folder when a run is stopped; the
        /// calculator ends its work when it finds it.
        /// </summary>
        public const string StopFileName = "stop";

        /// <summary>
        /// Asks the calculators to stop (stop file in every watched folder) and kills the processes
        /// that have not exited yet. Errors are ignored: a process may end at the same moment.
        /// </summary>
        public static void StopAndKill(List<string> watchFolders, List<Process> processes)
        {
            if (watchFolders != null)
            {
                List<string> folders;
                lock (watchFolders)
                {
                    folders = watchFolders.ToList();
                }
                foreach (string folder in folders)
                {
                    try
                    {
                        if (Directory.Exists(folder))
                        {
                            File.WriteAllText(Path.Combine(folder, StopFileName), "stop");
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            if (processes != null)
            {
                List<Process> running;
                lock (processes)
                {
                    running = processes.ToList();
                }
                foreach (Process p in running)
                {
                    try
                    {
                        if (!p.HasExited)
                        {
                            p.Kill();
                            p.WaitForExit(5000);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                lock (processes)
                {
                    processes.RemoveAll(p =>
                    {
                        try
                        {
                            return p.HasExited;
                        }
                        catch (Exception)
                        {
                            return true;
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Adds folder to the watched folders once (compared case-insensitively).
        /// </summary>
        public static void AddWatchFolder(List<string> watchFolders, string folder)
        {
            if (watchFolders == null || string.IsNullOrWhiteSpace(folder))
            {
                return;
            }
            lock (watchFolders)
            {
                if (!watchFolders.Any(f => string.Equals(f, folder, StringComparison.OrdinalIgnoreCase)))
                {
                    watchFolders.Add(folder);
                }
            }
        }

        /// <summary>
        /// The calculator process for one part definition: "-part:"partDefFileName" " followed by
        /// the options, run in workingDirectory without a window, its output redirected (the
        /// caller attaches the handlers). Not started yet.
        /// </summary>
        public static Process NewCalculatorProcess(string interopPath, string workingDirectory, string partDefFileName, string stlcalcparams)
        {
            Process p = new Process();
            p.StartInfo.FileName = interopPath;
            p.StartInfo.Arguments = "-part:\"" + partDefFileName + "\" " + stlcalcparams;
            p.StartInfo.WorkingDirectory = workingDirectory;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.CreateNoWindow = true;
            return p;
        }

        /// <summary>
        /// Writes stlcalc_cmdline.txt into the working directory: the command line of the process
        /// and the start time of the run. Errors are ignored.
        /// </summary>
        public static void WriteCalculatorCommandLine(string workingDirectory, Process p, DateTime startTime)
        {
            try
            {
                File.WriteAllText(Path.Combine(workingDirectory, "stlcalc_cmdline.txt"), p.StartInfo.FileName + " " + p.StartInfo.Arguments + Environment.NewLine + "Called on " + startTime.ToString() + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Starts the process and begins reading its error and standard output; a process that
        /// cannot start throws RunCNCCalculationException("Could not start process").
        /// </summary>
        public static void StartCalculatorProcess(Process p)
        {
            try
            {
                if (!p.Start())
                {
                    throw new RunCNCCalculationException("Could not start process");
                }
            }
            catch (RunCNCCalculationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new RunCNCCalculationException("Could not start process", ex);
            }
            p.BeginErrorReadLine();
            p.BeginOutputReadLine();
        }

        /// <summary>
        /// Stops reading the redirected output of the process; errors are ignored.
        /// </summary>
        public static void StopReadingOutput(Process p)
        {
            try
            {
                p.CancelErrorRead();
                p.CancelOutputRead();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// After the calculator ended: when it left its error file, reports "Calculation stopped
        /// with an error...:" and the file's text through reportError and throws it; when the
        /// result file is missing, throws. Otherwise returns the result file.
        /// </summary>
        public static string CheckCalculatorResult(string errorPath, string resultPath, Action<string> reportError)
        {
            if (File.Exists(errorPath))
            {
                string err = "Calculation stopped with an error...:" + FileUtil.ReadAllText(errorPath);
                reportError(err);
                throw new RunCNCCalculationException(err);
            }
            if (!File.Exists(resultPath))
            {
                throw new RunCNCCalculationException("Calculation stopped with unknown error (missing result): " + resultPath);
            }
            return resultPath;
        }

        #endregion
    }
}
