// Replacement for DentalBaseDotNet's ViewerObject mesh files (the maker's mesh library): STL (binary and ASCII), OBJ, OFF, EOFF and DXF, with the metadata kept.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DentalBaseDotNet
{
    // Files hold world coordinates (the placement is applied on writing; a loaded mesh has identity placement).
    // EOFF is OFF with per-vertex label, surface type and number, a feature word per face and the metadata in
    // "#meshdata" comment lines; OBJ carries the metadata in the same comments and the feature words in "#feature" ones; the other formats put it in a
    // sidecar file "<name>.meshdata" when there is any. Encrypted formats are not supported here.
    public partial class ViewerObject
    {
        private const string MeshDataTag = "#meshdata ";
        private const string SidecarExtension = ".meshdata";
        // OBJ comment that sets the feature word of the faces after it (nesting IDs live in its upper 16 bits).
        private const string FeatureTag = "#feature ";
        // The library has no name for plain OFF; this value stands for it inside this file.
        private const MeshFileFormat PlainOff = (MeshFileFormat)(-1);

        /// <summary>The file the mesh was loaded from or belongs to.</summary>
        public virtual string FileName { get; set; }

        /// <summary>True when the file name ends with the configured crypto extension (ApplicationSettings.NestingCryptoExtension).</summary>
        public static bool HasConfidentialFileNameExtension(string fileName)
        {
            string ext = DentalData.Config.ApplicationSettings.NestingCryptoExtension;
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(ext)) return false;
            return fileName.EndsWith(ext.StartsWith(".") ? ext : "." + ext, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsConfidential => GetMeshData_Int("IsConfidentialActivated").GetValueOrDefault(0) > 0;
        public void IsConfidentialActivateNow() => SetMeshData_Int("IsConfidentialActivated", 1);
        /// <summary>Marks the mesh to be written only as a forged (non-original) mesh; kept as metadata.</summary>
        public bool OutputAsForgedMeshOnly => GetMeshData_Int("OutputAsForgedMeshOnly").GetValueOrDefault(0) > 0;
        public void OutputAsForgedMeshOnlyEnforceNow() => SetMeshData_Int("OutputAsForgedMeshOnly", 1);
        /// <summary>Marks the mesh to be saved only in an encrypted format; kept as metadata.</summary>
        public void SaveMeshToFileAllowCryptoOnlyEnforceNow() => SetMeshData_Int("SaveMeshToFileAllowCryptoOnly", 1);

        private static MeshFileFormat FormatOf(string path, MeshFileFormat format)
        {
            if (format != 0) return format;
            switch (Path.GetExtension(path ?? "").ToLowerInvariant())
            {
                case ".obj": return MeshFileFormat.OBJ;
                case ".off": return PlainOff;
                case ".eoff": return MeshFileFormat.Eoff;
                case ".dxf": return MeshFileFormat.DXF;
                default: return MeshFileFormat.STL_BINARY;
            }
        }

        /// <summary>Writes the mesh in world coordinates; RetVal.NOT_SUPPORTED for encrypted formats.</summary>
        public RetVal SaveToFile(MeshFileFormat format, string path) => SaveToFile(format, path, Matrix4.Identity);

        /// <summary>Writes the mesh in world coordinates, further transformed by extraTransform (world to file).</summary>
        public RetVal SaveToFile(MeshFileFormat format, string path, Matrix4 extraTransform)
        {
            if (string.IsNullOrEmpty(path)) return RetVal.FILE_ACCESS_ERROR;
            format = FormatOf(path, format);
            if (format == MeshFileFormat.ENCRYPTED || format == MeshFileFormat.STLTextFormatEncrypted) return RetVal.NOT_SUPPORTED;
            try
            {
                using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write)) Write(fs, format, matrixToWorld * extraTransform);
                string sidecar = path + SidecarExtension;
                bool embedded = format == MeshFileFormat.OBJ || format == MeshFileFormat.Eoff;
                if (!embedded && meshData.Count > 0) File.WriteAllLines(sidecar, MeshDataLines(matrixToWorld * extraTransform));
                else if (File.Exists(sidecar)) File.Delete(sidecar);
                return RetVal.OK;
            }
            catch (IOException) { return RetVal.FILE_ACCESS_ERROR; }
            catch (UnauthorizedAccessException) { return RetVal.AccessDenied; }
        }

        /// <summary>The file content of the mesh in the format (metadata only where the format holds it).</summary>
        public byte[] SaveToBuffer(MeshFileFormat format)
        {
            format = format == 0 ? MeshFileFormat.STL_BINARY : format;
            if (format == MeshFileFormat.ENCRYPTED || format == MeshFileFormat.STLTextFormatEncrypted) return null;
            using (var ms = new MemoryStream()) { Write(ms, format, matrixToWorld); return ms.ToArray(); }
        }

        /// <summary>Writes the mesh to a debug file when ApplicationSettings.MeshSaveToDebugFile is set.</summary>
        public void __SaveToDebugFile(string path)
        {
            if (DentalData.Config.ApplicationSettings.MeshSaveToDebugFile) SaveToFile(0, path);
        }

        internal void LoadFromFile(string path, MeshFileFormat format = 0)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("No mesh file name given");
            format = FormatOf(path, format);
            using (var fs = File.OpenRead(path))
            {
                // Other extensions (.nest ...) may hold OBJ text: the first bytes tell.
                if (format == MeshFileFormat.STL_BINARY && !path.EndsWith(".stl", StringComparison.OrdinalIgnoreCase))
                {
                    var head = new byte[2];
                    fs.Read(head, 0, 2);
                    fs.Position = 0;
                    if ((head[0] == '#' || head[0] == 'v') && (head[1] == 'm' || head[1] == ' ')) format = MeshFileFormat.OBJ;
                }
                Read(fs, format);
            }
            if (meshData.Count == 0 && File.Exists(path + SidecarExtension)) ReadMeshDataLines(File.ReadAllLines(path + SidecarExtension));
        }

        internal void Read(Stream s, MeshFileFormat format)
        {
            ClearArrays();
            meshData.Clear();
            MatrixToWorld = Matrix4.Identity;
            if (format == MeshFileFormat.ENCRYPTED || format == MeshFileFormat.STLTextFormatEncrypted) throw new NotSupportedException("Encrypted mesh files are not supported");
            if (format == MeshFileFormat.OBJ) ReadObj(s);
            else if (format == MeshFileFormat.Eoff || format == PlainOff) ReadOff(s);
            else if (format == MeshFileFormat.DXF) throw new NotSupportedException("Reading DXF meshes is not supported");
            else ReadStl(s);
            Touch(true, false, true);
        }

        private void Write(Stream s, MeshFileFormat format, Matrix4 m)
        {
            Vec3[] w = pos.Select(p => m * p).ToArray();
            bool flip = m.Det3 < 0;
            int[] Corners(int t) => flip ? new[] { tri[3 * t], tri[3 * t + 2], tri[3 * t + 1] } : new[] { tri[3 * t], tri[3 * t + 1], tri[3 * t + 2] };
            Vec3 Normal(int[] c) => (w[c[1]] - w[c[0]]).Cross(w[c[2]] - w[c[0]]).GetNormalized();
            string N(double d) => d.ToString("R", Inv);
            string P(Vec3 v) => N(v.x) + " " + N(v.y) + " " + N(v.z);
            if (format == MeshFileFormat.OBJ || format == MeshFileFormat.Eoff || format == PlainOff || format == MeshFileFormat.DXF || format == MeshFileFormat.MeshSTL)
            {
                var tw = new StreamWriter(s, new UTF8Encoding(false));
                if (format == MeshFileFormat.OBJ)
                {
                    foreach (string l in MeshDataLines(m)) tw.WriteLine(MeshDataTag + l);
                    foreach (Vec3 v in w) tw.WriteLine("v " + P(v));
                    for (int t = 0; t < TriangleCount; t++)
                    {
                        if (tFeature[t] != (t == 0 ? 0u : tFeature[t - 1])) tw.WriteLine(FeatureTag + tFeature[t].ToString(Inv));
                        tw.WriteLine("f " + string.Join(" ", Corners(t).Select(i => (i + 1).ToString(Inv))));
                    }
                }
                else if (format == MeshFileFormat.DXF)
                {
                    tw.WriteLine("0\nSECTION\n2\nENTITIES");
                    for (int t = 0; t < TriangleCount; t++)
                    {
                        int[] c = Corners(t);
                        tw.WriteLine("0\n3DFACE\n8\n0");
                        for (int k = 0; k < 4; k++)
                        {
                            Vec3 v = w[c[Math.Min(k, 2)]];
                            tw.WriteLine((10 + k) + "\n" + N(v.x) + "\n" + (20 + k) + "\n" + N(v.y) + "\n" + (30 + k) + "\n" + N(v.z));
                        }
                    }
                    tw.WriteLine("0\nENDSEC\n0\nEOF");
                }
                else if (format == MeshFileFormat.MeshSTL)
                {
                    tw.WriteLine("solid mesh");
                    for (int t = 0; t < TriangleCount; t++)
                    {
                        int[] c = Corners(t);
                        tw.WriteLine("  facet normal " + P(Normal(c)) + "\n    outer loop");
                        foreach (int i in c) tw.WriteLine("      vertex " + P(w[i]));
                        tw.WriteLine("    endloop\n  endfacet");
                    }
                    tw.WriteLine("endsolid mesh");
                }
                else
                {
                    bool extended = format == MeshFileFormat.Eoff;
                    tw.WriteLine(extended ? "EOFF" : "OFF");
                    if (extended) foreach (string l in MeshDataLines(m)) tw.WriteLine(MeshDataTag + l);
                    tw.WriteLine(w.Length + " " + TriangleCount + " 0");
                    for (int i = 0; i < w.Length; i++)
                        tw.WriteLine(P(w[i]) + (extended ? " " + vLabel[i].ToString(Inv) + " " + vSurface[i].ToString(Inv) + " " + vNumber[i].ToString(Inv) : ""));
                    for (int t = 0; t < TriangleCount; t++)
                        tw.WriteLine("3 " + string.Join(" ", Corners(t).Select(i => i.ToString(Inv))) + (extended ? " " + tFeature[t].ToString(Inv) : ""));
                }
                tw.Flush();
                return;
            }
            // Binary STL (every other format, the CAM kernel's own one included, is written so here).
            var bw = new BinaryWriter(s);
            var header = new byte[80];
            Encoding.ASCII.GetBytes("binary STL").CopyTo(header, 0);
            bw.Write(header);
            bw.Write((uint)TriangleCount);
            for (int t = 0; t < TriangleCount; t++)
            {
                int[] c = Corners(t);
                Vec3 n = Normal(c);
                bw.Write((float)n.x); bw.Write((float)n.y); bw.Write((float)n.z);
                foreach (int i in c) { bw.Write((float)w[i].x); bw.Write((float)w[i].y); bw.Write((float)w[i].z); }
                bw.Write((ushort)0);
            }
            bw.Flush();
        }

        private void ReadStl(Stream s)
        {
            var data = new MemoryStream();
            s.CopyTo(data);
            byte[] bytes = data.ToArray();
            var weld = new Dictionary<Vec3, int>();
            int Weld(Vec3 p) { if (!weld.TryGetValue(p, out int i)) weld[p] = i = AddVertex(p); return i; }
            void Face(Vec3 a, Vec3 b, Vec3 c)
            {
                int ia = Weld(a), ib = Weld(b), ic = Weld(c);
                if (ia != ib && ib != ic && ia != ic) AddTriangle(ia, ib, ic);
            }
            bool binary = bytes.Length >= 84 && 84 + 50L * BitConverter.ToUInt32(bytes, 80) == bytes.Length;
            string head = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 512)).TrimStart();
            if (!binary && head.StartsWith("solid", StringComparison.OrdinalIgnoreCase))
            {
                var corners = new List<Vec3>();
                foreach (string raw in Encoding.ASCII.GetString(bytes).Split('\n'))
                {
                    string[] f = raw.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (f.Length >= 4 && f[0].Equals("vertex", StringComparison.OrdinalIgnoreCase))
                    {
                        corners.Add(new Vec3(double.Parse(f[1], NumberStyles.Float, Inv), double.Parse(f[2], NumberStyles.Float, Inv), double.Parse(f[3], NumberStyles.Float, Inv)));
                        if (corners.Count == 3) { Face(corners[0], corners[1], corners[2]); corners.Clear(); }
                    }
                }
                return;
            }
            if (bytes.Length < 84) throw new InvalidDataException("Not an STL file");
            uint n = BitConverter.ToUInt32(bytes, 80);
            if (84 + 50L * n > bytes.Length) throw new InvalidDataException("Truncated binary STL file");
            for (int t = 0; t < n; t++)
            {
                int o = 84 + 50 * t + 12;
                Vec3 V(int k) => new Vec3(BitConverter.ToSingle(bytes, o + 12 * k), BitConverter.ToSingle(bytes, o + 12 * k + 4), BitConverter.ToSingle(bytes, o + 12 * k + 8));
                Face(V(0), V(1), V(2));
            }
        }

        private void ReadObj(Stream s)
        {
            var tex = new List<Vec3>();
            var lines = new List<string>();
            using (var r = new StreamReader(s)) { string l; while ((l = r.ReadLine()) != null) lines.Add(l); }
            ReadMeshDataLines(lines.Where(l => l.StartsWith(MeshDataTag)).Select(l => l.Substring(MeshDataTag.Length)));
            uint feature = 0;
            foreach (string raw in lines)
            {
                if (raw.StartsWith(FeatureTag)) feature = uint.Parse(raw.Substring(FeatureTag.Length).Trim(), Inv);
                string[] f = raw.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0) continue;
                double D(int i) => i < f.Length ? double.Parse(f[i], NumberStyles.Float, Inv) : 0;
                if (f[0] == "v" && f.Length >= 4) AddVertex(new Vec3(D(1), D(2), D(3)));
                else if (f[0] == "vt" && f.Length >= 2) tex.Add(new Vec3(D(1), D(2), D(3)));
                else if (f[0] == "f" && f.Length >= 4)
                {
                    var ids = new List<int>();
                    foreach (string c in f.Skip(1))
                    {
                        string[] parts = c.Split('/');
                        int vi = int.Parse(parts[0], Inv);
                        vi = vi < 0 ? pos.Count + vi : vi - 1;
                        if (parts.Length > 1 && parts[1].Length > 0)
                        {
                            int ti = int.Parse(parts[1], Inv);
                            ti = ti < 0 ? tex.Count + ti : ti - 1;
                            if (ti >= 0 && ti < tex.Count) vTex[vi] = tex[ti];
                        }
                        ids.Add(vi);
                    }
                    for (int k = 1; k + 1 < ids.Count; k++) AddTriangle(ids[0], ids[k], ids[k + 1], feature);
                }
            }
        }

        private void ReadOff(Stream s)
        {
            var lines = new List<string>();
            using (var r = new StreamReader(s)) { string l; while ((l = r.ReadLine()) != null) lines.Add(l); }
            ReadMeshDataLines(lines.Where(l => l.StartsWith(MeshDataTag)).Select(l => l.Substring(MeshDataTag.Length)));
            var tokens = new List<string[]>();
            foreach (string raw in lines)
            {
                int hash = raw.IndexOf('#');
                string l = (hash >= 0 ? raw.Substring(0, hash) : raw).Trim();
                if (l.Length > 0) tokens.Add(l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
            }
            int line = 0;
            if (tokens.Count > 0 && tokens[0][0].EndsWith("OFF", StringComparison.OrdinalIgnoreCase))
            {
                if (tokens[0].Length > 1) tokens[0] = tokens[0].Skip(1).ToArray(); else line++;
            }
            if (line >= tokens.Count) throw new InvalidDataException("Not an OFF file");
            int nv = int.Parse(tokens[line][0], Inv), nf = int.Parse(tokens[line][1], Inv);
            line++;
            for (int i = 0; i < nv; i++, line++)
            {
                string[] f = tokens[line];
                double D(int k) => double.Parse(f[k], NumberStyles.Float, Inv);
                AddVertex(new Vec3(D(0), D(1), D(2)), f.Length > 3 ? long.Parse(f[3], Inv) : 0, f.Length > 4 ? int.Parse(f[4], Inv) : 0, f.Length > 5 ? int.Parse(f[5], Inv) : -1);
            }
            for (int i = 0; i < nf; i++, line++)
            {
                string[] f = tokens[line];
                int n = int.Parse(f[0], Inv);
                uint feature = f.Length > n + 1 && uint.TryParse(f[n + 1], NumberStyles.Integer, Inv, out uint u) ? u : 0;
                for (int k = 2; k < n; k++) AddTriangle(int.Parse(f[1], Inv), int.Parse(f[k], Inv), int.Parse(f[k + 1], Inv), feature);
            }
        }

        /// <summary>The metadata as lines "kind key TAB text", its geometric values taken to the file's coordinates by m.</summary>
        private IEnumerable<string> MeshDataLines(Matrix4 m)
        {
            var copy = meshData.ToDictionary(kv => kv.Key, kv => new MeshDataEntry(kv.Value.Kind, kv.Value.Text));
            TransformMeshData(copy, m);
            return copy.Select(kv => kv.Value.Kind + " " + Escape(kv.Key) + "\t" + Escape(kv.Value.Text));
        }

        private void ReadMeshDataLines(IEnumerable<string> lines)
        {
            foreach (string l in lines)
            {
                int tab = l.IndexOf('\t');
                if (l.Length < 3 || tab < 2) continue;
                meshData[Unescape(l.Substring(2, tab - 2))] = new MeshDataEntry(l[0], Unescape(l.Substring(tab + 1)));
            }
        }

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 't' ? '\t' : c == 'r' ? '\r' : c == 'n' ? '\n' : c);
            }
            return sb.ToString();
        }
    }
}
