// Replacement for DentalBaseDotNet's ViewerObject mesh metadata (the maker's mesh library): typed key/value data stored on the mesh.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DentalBaseDotNet
{
    public partial class ViewerObject
    {
        /// <summary>One metadata value: its text and its kind, so that geometric values follow vertex transformations.</summary>
        [Serializable]
        internal sealed class MeshDataEntry
        {
            public char Kind;   // s string, i int, d double, p point, n direction, a point array, m matrix, o OBox3, b ABox3
            public string Text;
            public MeshDataEntry(char kind, string text) { Kind = kind; Text = text; }
        }

        // Points, directions and boxes are kept in local coordinates, so they move with the mesh.
        internal Dictionary<string, MeshDataEntry> meshData = new Dictionary<string, MeshDataEntry>();

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static string F(double d) => d.ToString("R", Inv);
        private static string F(Vec3 v) => F(v.x) + " " + F(v.y) + " " + F(v.z);
        private static double[] Numbers(string s) =>
            s.Split(new[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => double.Parse(x, NumberStyles.Float, Inv)).ToArray();
        private static Vec3 V(double[] n, int i) => new Vec3(n[i], n[i + 1], n[i + 2]);

        private void Put(string key, char kind, string text)
        {
            if (key == null) return;
            if (text == null) meshData.Remove(key); else meshData[key] = new MeshDataEntry(kind, text);
        }

        private string Text(string key) => key != null && meshData.TryGetValue(key, out MeshDataEntry e) ? e.Text : null;

        private T? Parse<T>(string key, Func<string, T> parse) where T : struct
        {
            string s = Text(key);
            if (string.IsNullOrEmpty(s)) return null;
            try { return parse(s); } catch (FormatException) { return null; } catch (IndexOutOfRangeException) { return null; } catch (OverflowException) { return null; }
        }

        // A null value removes the key.
        public void SetMeshData_String(string key, string value) => Put(key, 's', value);
        public string GetMeshData_String(string key) => Text(key);

        public void SetMeshData_Int(string key, int? value) => Put(key, 'i', value?.ToString(Inv));
        public int? GetMeshData_Int(string key) => Parse(key, s => int.Parse(s, NumberStyles.Integer, Inv));

        public void SetMeshData_Double(string key, double? value) => Put(key, 'd', value.HasValue ? F(value.Value) : null);
        public double? GetMeshData_Double(string key) => Parse(key, s => double.Parse(s, NumberStyles.Float, Inv));

        /// <summary>Stores a point; global means it is given in world coordinates (it is kept in local ones either way).</summary>
        public void SetMeshData_Point(string key, Vec3? point, bool global = false) =>
            Put(key, 'p', point.HasValue ? F(global ? ToLocal(point.Value) : point.Value) : null);
        public Vec3? GetMeshData_Point(string key, bool global = false)
        {
            Vec3? p = Parse(key, s => V(Numbers(s), 0));
            return p.HasValue && global ? ToWorld(p.Value) : p;
        }

        public void SetMeshData_Direction(string key, Vec3? direction, bool global = false, bool normalize = false)
        {
            if (!direction.HasValue) { Put(key, 'n', null); return; }
            Vec3 d = global ? matrixFromWorld.MultDirMatrix(direction.Value) : direction.Value;
            Put(key, 'n', F(normalize ? d.GetNormalized() : d));
        }
        public Vec3? GetMeshData_Direction(string key, bool global = false)
        {
            Vec3? d = Parse(key, s => V(Numbers(s), 0));
            return d.HasValue && global ? matrixToWorld.MultDirMatrix(d.Value) : d;
        }

        public void SetMeshData_PointArray(string key, IEnumerable<Vec3> points, bool global = false) =>
            Put(key, 'a', points == null ? null : string.Join(";", points.Select(p => F(global ? ToLocal(p) : p))));
        /// <summary>The stored points (null when the key is missing).</summary>
        public List<Vec3> GetMeshData_PointArray(string key, bool global = false)
        {
            string s = Text(key);
            if (s == null) return null;
            double[] n = Numbers(s);
            var res = new List<Vec3>(n.Length / 3);
            for (int i = 0; i + 2 < n.Length; i += 3) res.Add(global ? ToWorld(V(n, i)) : V(n, i));
            return res;
        }
        public bool GetMeshData_PointArray(string key, out Vec3[] points)
        {
            points = GetMeshData_PointArray(key)?.ToArray();
            return points != null;
        }
        public int? GetMeshData_PointArraySize(string key) => GetMeshData_PointArray(key)?.Count;

        /// <summary>Stores a matrix; without one (or with null) the key is removed.</summary>
        public void SetMeshData_Matrix4(string key, Matrix4? value = null) => Put(key, 'm', value?.ToString());
        public Matrix4? GetMeshData_Matrix4(string key) => Parse(key, Matrix4.FromString);

        private static string OBoxText(OBox3 b) => b.IsEmpty ? "empty" : F(b.Center) + ";" + F(b.GetAxis(0)) + ";" + F(b.GetAxis(1)) + ";" + F(b.GetAxis(2));
        private static string ABoxText(ABox3 b) => F(b.Min) + ";" + F(b.Max);

        public void SetMeshData_OBox3(string key, OBox3? box) => Put(key, 'o', box.HasValue ? OBoxText(box.Value) : null);
        public OBox3? GetMeshData_OBox3(string key) =>
            Parse(key, s => { if (s == "empty") return OBox3.EmptyBox; double[] n = Numbers(s); return new OBox3(V(n, 0), V(n, 3), V(n, 6), V(n, 9)); });

        public void SetMeshData_ABox3(string key, ABox3? box) => Put(key, 'b', box.HasValue ? ABoxText(box.Value) : null);
        public ABox3? GetMeshData_ABox3(string key) => Parse(key, s => { double[] n = Numbers(s); return new ABox3(V(n, 0), V(n, 3)); });

        /// <summary>Removes all metadata (overrides keep their own flags).</summary>
        public virtual void ClearMeshData() => meshData.Clear();
        public void ClearMeshData(string key) { if (key != null) meshData.Remove(key); }

        /// <summary>A copy of the keys, so the caller may remove keys while iterating.</summary>
        public List<string> GetMeshDataKeys() => meshData.Keys.ToList();
        /// <summary>A copy of all values as text.</summary>
        public Dictionary<string, string> GetMeshDataAsStrings() => meshData.ToDictionary(kv => kv.Key, kv => kv.Value.Text);

        /// <summary>Copies the metadata of other into this mesh; keys this mesh already has are replaced only when overwrite is set.</summary>
        public void SetMeshData_FromMesh(ViewerObject other, bool overwrite)
        {
            if (other == null || other == this) return;
            foreach (var kv in other.meshData)
                if (overwrite || !meshData.ContainsKey(kv.Key)) meshData[kv.Key] = new MeshDataEntry(kv.Value.Kind, kv.Value.Text);
        }

        /// <summary>Copies the value of other's key sourceKey to this mesh's key targetKey (removes targetKey when other has none).</summary>
        public void SetMeshData_FromMesh_For_Name(ViewerObject other, string sourceKey, string targetKey)
        {
            if (other == null || targetKey == null) return;
            if (sourceKey != null && other.meshData.TryGetValue(sourceKey, out MeshDataEntry e)) meshData[targetKey] = new MeshDataEntry(e.Kind, e.Text);
            else meshData.Remove(targetKey);
        }

        /// <summary>Moves the stored points, directions and boxes along when the vertices are transformed by m.</summary>
        private void TransformMeshData(Matrix4 m) => TransformMeshData(meshData, m);

        private static void TransformMeshData(Dictionary<string, MeshDataEntry> data, Matrix4 m)
        {
            foreach (MeshDataEntry e in data.Values)
            {
                if (e.Kind != 'p' && e.Kind != 'n' && e.Kind != 'a' && e.Kind != 'o' && e.Kind != 'b') continue;
                try
                {
                    double[] n = e.Text == "empty" ? null : Numbers(e.Text);
                    switch (e.Kind)
                    {
                        case 'p': e.Text = F(m * V(n, 0)); break;
                        case 'n': Vec3 d = V(n, 0); e.Text = F(m.MultDirMatrix(d).GetNormalized() * d.Length); break;
                        case 'a':
                            var pts = new List<string>();
                            for (int i = 0; i + 2 < n.Length; i += 3) pts.Add(F(m * V(n, i)));
                            e.Text = string.Join(";", pts); break;
                        case 'o': if (n != null) e.Text = OBoxText(new OBox3(V(n, 0), V(n, 3), V(n, 6), V(n, 9)).GetTransformed(m)); break;
                        case 'b': e.Text = ABoxText(new ABox3(V(n, 0), V(n, 3)).GetTransformed(m)); break;
                    }
                }
                catch (FormatException) { }
                catch (IndexOutOfRangeException) { }
            }
        }
    }
}
