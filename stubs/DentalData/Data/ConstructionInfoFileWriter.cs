// Replacement for the CAD's DentalData.ConstructionInfoFileWriter: reading, finding and writing construction-info files (ConstructionInfoFileXML.ConstuctionInfo as XML).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ConstructionInfoFileXML;
using DentalBaseDotNet;

namespace DentalData
{
    public static class ConstructionInfoFileWriter
    {
        /// <summary>The two kinds of info files next to saved parts.</summary>
        public enum InfoType
        {
            /// <summary>A .constructionInfo file (the whole case).</summary>
            ConstructionInfo,
            /// <summary>A .partialInfo file (part of a case); read with the same XML form.</summary>
            PartialInfo,
        }

        static string Extension(InfoType type) => type == InfoType.PartialInfo ? ".partialInfo" : ".constructionInfo";

        /// <summary>
        /// Reads an info file. Returns null if it is missing or is not a plain XML construction info (the CAD's encrypted
        /// form is not readable here); with catchExceptions a read error is reported and gives null, else it is thrown.
        /// The result remembers the file in XmlLoaderConstructionInfoFileName.
        /// </summary>
        public static ConstuctionInfo LoadExistingConstructionInfo(string fileName, bool catchExceptions)
        {
            try
            {
                if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
                    return null;
                ConstuctionInfo info;
                using (var reader = new StreamReader(fileName))
                    info = (ConstuctionInfo)DentalConfig.ConfigBase.GetXmlSerializer(typeof(ConstuctionInfo)).Deserialize(reader);
                if (info != null)
                    info.XmlLoaderConstructionInfoFileName = fileName;
                return info;
            }
            catch (Exception ex) when (catchExceptions)
            {
                DentalConfig.ErrorReporting.HandleException(new Exception("Could not read construction info " + fileName, ex), false);
                return null;
            }
        }

        /// <summary>Writes info as XML to fileName, replacing the file.</summary>
        public static void SaveConstructionInfo(ConstuctionInfo info, string fileName)
        {
            using (var writer = new StreamWriter(fileName, false))
                DentalConfig.ConfigBase.GetXmlSerializer(typeof(ConstuctionInfo)).Serialize(writer, info);
        }

        /// <summary>
        /// Finds the info file of the given type that lists savedFile as a part, and loads it. Tried in this order: the
        /// file already in infoFileName, then the info files in savedFile's folder whose name is contained in savedFile's
        /// name, then the other info files of that folder. infoFileName receives the file found; null if there is none.
        /// </summary>
        public static ConstuctionInfo FindConstructionInfoFileForSavedFile(string savedFile, ref string infoFileName, InfoType type, bool catchExceptions)
        {
            if (string.IsNullOrEmpty(savedFile))
                return null;
            string dir = Path.GetDirectoryName(Path.GetFullPath(savedFile));
            string savedName = Path.GetFileNameWithoutExtension(savedFile);
            var candidates = new List<string>();
            if (!string.IsNullOrEmpty(infoFileName))
                candidates.Add(infoFileName);
            if (Directory.Exists(dir))
                candidates.AddRange(Directory.GetFiles(dir)
                    .Where(f => string.Equals(Path.GetExtension(f), Extension(type), StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => savedName.IndexOf(Path.GetFileNameWithoutExtension(f), StringComparison.OrdinalIgnoreCase) >= 0 ? 0 : 1)
                    .ThenBy(f => f, StringComparer.OrdinalIgnoreCase));
            foreach (string candidate in candidates.Distinct())
            {
                var info = LoadExistingConstructionInfo(candidate, catchExceptions);
                if (info?.FindConstructionFileListEntry(savedFile) != null)
                {
                    infoFileName = candidate;
                    return info;
                }
            }
            return null;
        }

        /// <summary>
        /// The merged attachment number as the import stored it on obj (the "MergedAttachment_{number}_..." mesh data):
        /// points, directions and the size box in world coordinates, then mapped by transform. The stored matrix is
        /// taken to be relative to the part's place at import and is followed by the part's MatrixToWorld and transform.
        /// Null when obj holds no such attachment. The last argument is not used (null in all calls).
        /// </summary>
        public static MergedAttachment ExtractMergedAttachment(DentalBaseDotNet.ViewerObject obj, Matrix4 transform, int number, object unused)
        {
            string pre = "MergedAttachment_" + number + "_";
            Vec3? axisZ = obj?.GetMeshData_Direction(pre + "AxisZOnLoad", true);
            if (!axisZ.HasValue)
                return null;
            Vec3? Dir(string key) { var d = obj.GetMeshData_Direction(pre + key, true); return d.HasValue ? transform.MultDirMatrix(d.Value) : (Vec3?)null; }
            Vec3? Point(string key) { var p = obj.GetMeshData_Point(pre + key, true); return p.HasValue ? transform * p.Value : (Vec3?)null; }

            var ma = new MergedAttachment
            {
                Number = number,
                AxisZ = transform.MultDirMatrix(axisZ.Value),
                Subtract = obj.GetMeshData_Int(pre + "Subtract") == 1,
                Filename = obj.GetMeshData_String(pre + "Filename"),
                FileHashSHA = obj.GetMeshData_String(pre + "FileHashSHA"),
                Signature = obj.GetMeshData_String(pre + "Signature"),
                AllowScaling = obj.GetMeshData_Int(pre + "AllowScaling"),
            };
            if (Dir("AxisXOnLoad") is Vec3 x) ma.AxisX = x;
            if (Dir("AxisYOnLoad") is Vec3 y) ma.AxisY = y;
            if (Point("CenterOnLoad") is Vec3 c) ma.Center = c;
            if (Point("ZeroOnLoad") is Vec3 z) ma.Zero = z;
            if (obj.GetMeshData_Matrix4(pre + "MatrixOnLoad") is Matrix4 m) ma.Matrix = m * obj.MatrixToWorld * transform;
            int? allowed = obj.GetMeshData_Int(pre + "AllowedToChangeAnything");
            if (allowed.HasValue) ma.AllowedToChangeAnything = allowed.Value != 0;

            OBox3 Global(OBox3 local) => local.GetTransformed(obj.MatrixToWorld * transform);
            if (obj.GetMeshData_OBox3(pre + "OBoxOnLoad") is OBox3 box && !box.IsEmpty)
            {
                OBox3 g = Global(box);
                ma.CenterForAxisSize = g.Center;
                ma.AxisSize = new Vec3(g.GetAxis(0).Length * 2, g.GetAxis(1).Length * 2, g.GetAxis(2).Length * 2);
            }

            if (obj.GetMeshData_Int(pre + "IsTextAttachment") == 1)
            {
                var text = new TextDescriptor { Text = obj.GetMeshData_String(pre + "Text"), CharacterBoundingBoxes = new List<OrientedBox>() };
                for (int i = 0; obj.GetMeshData_OBox3(pre + "CharacterBox" + i) is OBox3 cb; i++)
                {
                    OBox3 g = Global(cb);
                    text.CharacterBoundingBoxes.Add(new OrientedBox { Center = g.Center, HalfAxis0 = g.GetAxis(0), HalfAxis1 = g.GetAxis(1), HalfAxis2 = g.GetAxis(2) });
                }
                ma.TextDescriptor = text;
            }

            if (obj.GetMeshData_Double(pre + "ProfileLength").HasValue)
            {
                var profile = new ProfileDescriptor
                {
                    Length = obj.GetMeshData_Double(pre + "ProfileLength") ?? 0,
                    Extrusion = obj.GetMeshData_Double(pre + "ProfileExtrusion") ?? 0,
                    Rotational = obj.GetMeshData_Int(pre + "ProfileRotational") == 1,
                    ExternalTypeDescriptor = obj.GetMeshData_String(pre + "ProfileExternalTypeDescriptor"),
                    Type = obj.GetMeshData_String(pre + "ProfileType"),
                    ClassType = obj.GetMeshData_String(pre + "ProfileClassType"),
                    Name = obj.GetMeshData_String(pre + "ProfileName"),
                    StandardType = obj.GetMeshData_String(pre + "ProfileStandardType"),
                    PluginName = obj.GetMeshData_String(pre + "ProfilePluginName"),
                    AlongCurveCircular = obj.GetMeshData_Int(pre + "ProfileAlongCurveCircular") == 1,
                    AlongCurveUpsideDown = obj.GetMeshData_Int(pre + "ProfileAlongCurveUpsideDown") == 1,
                    AlongCurveMakePlanar = obj.GetMeshData_Int(pre + "ProfileAlongCurveMakePlanar") == 1,
                    AlongCurveHeightAbove = obj.GetMeshData_Double(pre + "ProfileAlongCurveHeightAbove") ?? 0,
                };
                string parameters = obj.GetMeshData_String(pre + "ProfileParameters");
                if (!string.IsNullOrEmpty(parameters))
                    profile.Parameters = parameters.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(p => { int eq = p.IndexOf('='); return eq < 0 ? new ProfileParameter { Name = p } : new ProfileParameter { Name = p.Substring(0, eq), Value = p.Substring(eq + 1) }; })
                        .ToList();
                ma.ProfileDescriptor = profile;
            }
            return ma;
        }
    }
}
