// Replacement for DentalBaseDotNet's ViewerObject mesh editing (the maker's mesh library): copying, merging, extracting, cutting, hole filling and labels.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalBaseDotNet
{
    // Label filters follow the library's order: first the labels a vertex must not carry, then those it must carry
    // (all bits); 0 means no condition.
    public partial class ViewerObject
    {
        internal bool Accepts(int v, FeatureLabel excluded, FeatureLabel required) =>
            (vLabel[v] & (long)required) == (long)required && (vLabel[v] & (long)excluded) == 0;

        private bool TriangleAccepted(int t, FeatureLabel excluded, FeatureLabel required) =>
            Accepts(tri[3 * t], excluded, required) && Accepts(tri[3 * t + 1], excluded, required) && Accepts(tri[3 * t + 2], excluded, required);

        /// <summary>An empty object on the same viewer with the same placement.</summary>
        internal ViewerObject NewSibling()
        {
            var o = new ViewerObject(viewer);
            o.MatrixToWorld = matrixToWorld;
            return o;
        }

        /// <summary>Appends the triangles of src that pass the filter; with mapToThis their world position is kept, else their local coordinates are taken over.</summary>
        internal void Append(ViewerObject src, bool mapToThis, FeatureLabel excluded = 0, FeatureLabel required = 0)
        {
            if (src == null) return;
            Matrix4 m = mapToThis ? src.matrixToWorld * matrixFromWorld : Matrix4.Identity;
            var map = new Dictionary<int, int>();
            int Map(int v)
            {
                if (!map.TryGetValue(v, out int n)) map[v] = n = AddVertexFrom(src, v, m * src.pos[v]);
                return n;
            }
            bool all = excluded == 0 && required == 0;
            if (all) for (int v = 0; v < src.pos.Count; v++) Map(v);
            int first = TriangleCount;
            for (int t = 0; t < src.TriangleCount; t++)
                if (all || src.TriangleAccepted(t, excluded, required))
                    AddTriangle(Map(src.tri[3 * t]), Map(src.tri[3 * t + 1]), Map(src.tri[3 * t + 2]), src.tFeature[t]);
            if (m.Det3 < 0) for (int t = first; t < TriangleCount; t++) { int a = tri[3 * t + 1]; tri[3 * t + 1] = tri[3 * t + 2]; tri[3 * t + 2] = a; }
            Touch(true, false, true);
        }

        /// <summary>Removes all vertices and triangles (the metadata stays).</summary>
        public void ClearMesh()
        {
            ClearArrays();
            Touch(true, false, true);
        }

        /// <summary>Takes over the local geometry, labels and metadata of src; the placement stays.</summary>
        public void CopyMeshFrom(ViewerObject src)
        {
            if (src == null || src == this) return;
            ClearArrays();
            Append(src, false);
            meshData.Clear();
            SetMeshData_FromMesh(src, true);
        }

        public void SetMeshFrom(ViewerObject vobj) => SetMeshFrom(vobj, true, null);
        public void SetMeshFrom(ViewerObject vobj, bool copyMesh) => SetMeshFrom(vobj, copyMesh, null);

        /// <summary>
        /// The form with the library's extra switches: there is no mesh repair check and no automatic metadata
        /// update here, so both are accepted and change nothing.
        /// </summary>
        public void SetMeshFrom(ViewerObject vobj, bool copyMesh = true, bool? deleteOldMesh = null,
            bool bypassMeshRepairCheck = false, bool disableAutoMeshDataUpdate = false) => SetMeshFrom(vobj, copyMesh, deleteOldMesh);

        /// <summary>
        /// Replaces this mesh by the one of vobj, including its metadata and placement. With copyMesh unset the
        /// geometry is moved (vobj is left empty); with deleteOldMesh false it is appended to the current mesh.
        /// Virtual because Reconstruction and its subclasses override it (the short overloads call it, since the
        /// overrides declare no default values).
        /// </summary>
        public virtual void SetMeshFrom(ViewerObject vobj, bool copyMesh, bool? deleteOldMesh)
        {
            if (vobj == null || vobj == this) return;
            if (deleteOldMesh == false) { Append(vobj, true); return; }
            if (copyMesh) CopyMeshFrom(vobj);
            else
            {
                pos = vobj.pos; tri = vobj.tri; vLabel = vobj.vLabel; vSurface = vobj.vSurface; vNumber = vobj.vNumber; vTex = vobj.vTex; tFeature = vobj.tFeature;
                meshData.Clear();
                SetMeshData_FromMesh(vobj, true);
                vobj.pos = new List<Vec3>(); vobj.tri = new List<int>(); vobj.vLabel = new List<long>(); vobj.vSurface = new List<int>();
                vobj.vNumber = new List<int>(); vobj.vTex = new List<Vec3>(); vobj.tFeature = new List<uint>();
                vobj.Touch(true, false, true);
                Touch(true, false, true);
            }
            MatrixToWorld = vobj.MatrixToWorld;
        }

        /// <summary>Replaces this mesh by the union of the given meshes, placed as in the world unless preventTransformations is set.</summary>
        public void SetMeshByMerging(List<ViewerObject> objects, bool preventTransformations = false)
        {
            ClearArrays();
            if (objects != null) foreach (ViewerObject o in objects) if (o != null && o != this) Append(o, !preventTransformations);
            Touch(true, false, true);
        }

        /// <summary>Appends the triangles of src whose vertices pass the label filter, keeping their world position when keepWorldPosition is set.</summary>
        public void CopyIntoMesh(ViewerObject src, bool keepWorldPosition = true, FeatureLabel excluded = 0, FeatureLabel required = 0)
        {
            if (src != null && src != this) Append(src, keepWorldPosition, excluded, required);
        }

        /// <summary>A new object with the triangles whose three vertices pass the label filter (same placement).</summary>
        public ViewerObject ExtractMeshPart(FeatureLabel excluded, FeatureLabel required)
        {
            ViewerObject o = NewSibling();
            o.Append(this, false, excluded, required);
            return o;
        }

        /// <summary>The connected components (triangles sharing vertices), largest first, each a new object with the same placement.</summary>
        public List<ViewerObject> GetMeshComponents(bool addToViewer = true)
        {
            int n = TriangleCount;
            var parent = Enumerable.Range(0, pos.Count).ToArray();
            int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
            for (int t = 0; t < n; t++)
            {
                int a = Find(tri[3 * t]);
                for (int k = 1; k < 3; k++) { int b = Find(tri[3 * t + k]); if (a != b) parent[b] = a; }
            }
            var groups = new Dictionary<int, List<int>>();
            for (int t = 0; t < n; t++)
            {
                int r = Find(tri[3 * t]);
                if (!groups.TryGetValue(r, out List<int> g)) groups[r] = g = new List<int>();
                g.Add(t);
            }
            var res = new List<ViewerObject>();
            foreach (List<int> g in groups.Values.OrderByDescending(g => g.Count))
            {
                ViewerObject o = NewSibling();
                var map = new Dictionary<int, int>();
                foreach (int t in g)
                {
                    int[] v = new int[3];
                    for (int k = 0; k < 3; k++)
                    {
                        int s = tri[3 * t + k];
                        if (!map.TryGetValue(s, out v[k])) map[s] = v[k] = o.AddVertexFrom(this, s, pos[s]);
                    }
                    o.AddTriangle(v[0], v[1], v[2], tFeature[t]);
                }
                o.IsAddedToViewer = addToViewer;
                res.Add(o);
            }
            return res;
        }

        /// <summary>The separate pieces of the mesh (its connected components).</summary>
        public List<ViewerObject> ExtractViewerObjectSegments(bool addToViewer) => GetMeshComponents(addToViewer);

        /// <summary>Keeps the marked triangles and the vertices they use (or that keepVertex marks); returns the number of removed vertices.</summary>
        internal int Compact(bool[] keepTriangle, bool[] keepVertex = null)
        {
            int[] newIndex = Enumerable.Repeat(-1, pos.Count).ToArray();
            bool[] used = new bool[pos.Count];
            for (int t = 0; t < TriangleCount; t++) if (keepTriangle[t]) for (int k = 0; k < 3; k++) used[tri[3 * t + k]] = true;
            var old = (pos, tri, vLabel, vSurface, vNumber, vTex, tFeature);
            pos = new List<Vec3>(); tri = new List<int>(); vLabel = new List<long>(); vSurface = new List<int>(); vNumber = new List<int>(); vTex = new List<Vec3>(); tFeature = new List<uint>();
            for (int v = 0; v < used.Length; v++)
                if (used[v] || (keepVertex != null && keepVertex[v])) newIndex[v] = AddVertex(old.pos[v], old.vLabel[v], old.vSurface[v], old.vNumber[v], old.vTex[v]);
            for (int t = 0; t < keepTriangle.Length; t++)
                if (keepTriangle[t]) AddTriangle(newIndex[old.tri[3 * t]], newIndex[old.tri[3 * t + 1]], newIndex[old.tri[3 * t + 2]], old.tFeature[t]);
            Touch(true, false, true);
            return used.Length - pos.Count;
        }

        /// <summary>
        /// Removes the vertices that carry all of mustHave and none of mustNotHave, with their triangles; the
        /// remaining vertices of removed triangles get borderLabel. Returns the number of removed vertices.
        /// </summary>
        public int RemoveVertices(FeatureLabel mustHave, FeatureLabel mustNotHave, FeatureLabel borderLabel)
        {
            bool[] remove = new bool[pos.Count];
            for (int v = 0; v < pos.Count; v++) remove[v] = Accepts(v, mustNotHave, mustHave);
            if (!remove.Any(r => r)) return 0;
            bool[] keepT = new bool[TriangleCount];
            for (int t = 0; t < keepT.Length; t++)
            {
                keepT[t] = !(remove[tri[3 * t]] || remove[tri[3 * t + 1]] || remove[tri[3 * t + 2]]);
                if (!keepT[t]) for (int k = 0; k < 3; k++) if (!remove[tri[3 * t + k]]) vLabel[tri[3 * t + k]] |= (long)borderLabel;
            }
            bool[] keepV = remove.Select(r => !r).ToArray();
            return Compact(keepT, keepV);
        }

        /// <summary>Removes the vertices no triangle uses; returns their number.</summary>
        public int RemoveSolitaryVertices() => Compact(Enumerable.Repeat(true, TriangleCount).ToArray());

        /// <summary>Turns every triangle over (reverses the orientation of the surface).</summary>
        public void InvertMeshOrientation()
        {
            for (int t = 0; t < TriangleCount; t++) { int a = tri[3 * t + 1]; tri[3 * t + 1] = tri[3 * t + 2]; tri[3 * t + 2] = a; }
            Touch(true, false);
        }

        /// <summary>A new object with the part of the mesh behind the plane (given in world coordinates, opposite its normal); null when nothing remains.</summary>
        public ViewerObject CutMeshByPlane(CPlane plane, int mode = 0, FeatureLabel cutLabel = 0)
        {
            ViewerObject o = NewSibling();
            o.Append(this, false);
            o.meshData = new Dictionary<string, MeshDataEntry>();
            o.CutInPlace(plane, cutLabel);
            if (o.TriangleCount > 0) return o;
            o.Dispose();
            return null;
        }

        /// <summary>Keeps the part behind the world plane; vertices made on (or lying on) the plane get cutLabel.</summary>
        internal void CutInPlace(CPlane plane, FeatureLabel cutLabel)
        {
            if (plane == null) return;
            double[] d = pos.Select(p => plane.GetDistance(ToWorld(p))).ToArray();
            for (int v = 0; v < d.Length; v++) if (Math.Abs(d[v]) < 1e-12) { d[v] = 0; vLabel[v] |= (long)cutLabel; }
            var edgePoint = new Dictionary<long, int>();
            int Cut(int a, int b)
            {
                long key = Math.Min(a, b) * (long)int.MaxValue + Math.Max(a, b);
                if (!edgePoint.TryGetValue(key, out int n))
                {
                    double s = d[a] / (d[a] - d[b]);
                    int keep = d[a] <= 0 ? a : b;
                    edgePoint[key] = n = AddVertex(pos[a] + (pos[b] - pos[a]) * s, vLabel[keep] | (long)cutLabel, vSurface[keep], vNumber[keep], vTex[a] + (vTex[b] - vTex[a]) * s);
                }
                return n;
            }
            int count = TriangleCount;
            var keepT = new bool[count];
            for (int t = 0; t < count; t++)
            {
                int[] v = { tri[3 * t], tri[3 * t + 1], tri[3 * t + 2] };
                int inside = v.Count(x => d[x] <= 0);
                keepT[t] = inside == 3;
                if (inside == 3 || inside == 0) continue;
                // Polygon of the kept part, in the triangle's order.
                var poly = new List<int>();
                for (int k = 0; k < 3; k++)
                {
                    int a = v[k], b = v[(k + 1) % 3];
                    if (d[a] <= 0) poly.Add(a);
                    if ((d[a] < 0 && d[b] > 0) || (d[a] > 0 && d[b] < 0)) poly.Add(Cut(a, b));
                }
                for (int k = 1; k + 1 < poly.Count; k++)
                    if (poly[0] != poly[k] && poly[k] != poly[k + 1] && poly[0] != poly[k + 1]) AddTriangle(poly[0], poly[k], poly[k + 1], tFeature[t]);
            }
            Compact(keepT.Concat(Enumerable.Repeat(true, TriangleCount - count)).ToArray());
        }

        /// <summary>
        /// Closes the holes whose rim vertices all carry boundaryLabel and none of excluded, each with a fan around
        /// its centre (every CloseHoleType is filled this way); the new triangles' vertices get newLabel.
        /// </summary>
        public int CloseHoles(FeatureLabel boundaryLabel, FeatureLabel excluded, CloseHoleType type, FeatureLabel newLabel)
        {
            int closed = 0;
            foreach (List<int> loop in BoundaryLoops())
                if (loop.All(v => Accepts(v, excluded, boundaryLabel)) && FillHole(loop, newLabel, null) >= 0) closed++;
            return closed;
        }

        /// <summary>
        /// Boundary loops: chains of edges used by one triangle only, in the direction they run in their triangle.
        /// </summary>
        internal List<List<int>> BoundaryLoops()
        {
            var edges = new Dictionary<(int, int), int>();
            for (int t = 0; t < TriangleCount; t++)
                for (int k = 0; k < 3; k++)
                {
                    var e = (tri[3 * t + k], tri[3 * t + (k + 1) % 3]);
                    edges[e] = edges.TryGetValue(e, out int c) ? c + 1 : 1;
                }
            var next = new Dictionary<int, List<int>>();
            foreach (var e in edges.Keys)
                if (!edges.ContainsKey((e.Item2, e.Item1)))
                {
                    if (!next.TryGetValue(e.Item1, out List<int> l)) next[e.Item1] = l = new List<int>();
                    l.Add(e.Item2);
                }
            var loops = new List<List<int>>();
            foreach (int start in next.Keys.ToList())
                while (next.TryGetValue(start, out List<int> outs) && outs.Count > 0)
                {
                    var loop = new List<int> { start };
                    int cur = start;
                    while (next.TryGetValue(cur, out List<int> o) && o.Count > 0)
                    {
                        int nx = o[o.Count - 1];
                        o.RemoveAt(o.Count - 1);
                        if (nx == start) break;
                        loop.Add(nx);
                        cur = nx;
                    }
                    if (loop.Count >= 3) loops.Add(loop);
                }
            return loops;
        }

        /// <summary>Fan-fills the loop of vertex indices around a new centre vertex, turned to match the neighbouring triangles; returns the centre's index.</summary>
        internal int FillHole(List<int> loop, FeatureLabel newLabel, List<Vertex> newVertices)
        {
            if (loop == null || loop.Count < 3) return -1;
            // A boundary edge a->b that already runs so in a triangle is closed by b->a.
            bool reverse = false;
            for (int t = 0; t < TriangleCount && !reverse; t++)
                for (int k = 0; k < 3; k++)
                    if (tri[3 * t + k] == loop[0] && tri[3 * t + (k + 1) % 3] == loop[1]) { reverse = true; break; }
            Vec3 c = Vec3.Zero;
            foreach (int v in loop) c += pos[v];
            c /= loop.Count;
            int centre = AddVertex(c, (long)newLabel, vSurface[loop[0]]);
            newVertices?.Add(new Vertex(this, centre));
            for (int i = 0; i < loop.Count; i++)
            {
                int a = loop[i], b = loop[(i + 1) % loop.Count];
                vLabel[a] |= (long)newLabel;
                if (reverse) AddTriangle(b, a, centre); else AddTriangle(a, b, centre);
            }
            Touch(true, false, true);
            return centre;
        }

        #region labels

        private IEnumerable<int> LabelTargets(FeatureLabel excluded, FeatureLabel required) => Enumerable.Range(0, pos.Count).Where(v => Accepts(v, excluded, required));

        private void ChangeLabels(IEnumerable<int> vertices, FeatureLabel set, FeatureLabel clear)
        {
            foreach (int v in vertices) vLabel[v] = (vLabel[v] & ~(long)clear) | (long)set;
        }

        /// <summary>Clears the bits of clear and then sets those of set on every vertex (passing the filter, when given).</summary>
        public void SetFeatureLabels(FeatureLabel set, FeatureLabel clear) => ChangeLabels(Enumerable.Range(0, pos.Count), set, clear);
        public void SetFeatureLabels(FeatureLabel set, FeatureLabel clear, FeatureLabel excluded, FeatureLabel required) =>
            ChangeLabels(LabelTargets(excluded, required).ToList(), set, clear);
        /// <summary>As above, for the vertices of surface type requiredSurface (any when 0) other than excludedSurface (none when 0).</summary>
        public void SetFeatureLabels(FeatureLabel set, FeatureLabel clear, SurfaceType excludedSurface, SurfaceType requiredSurface) =>
            ChangeLabels(Enumerable.Range(0, pos.Count).Where(v => (requiredSurface == 0 || vSurface[v] == (int)requiredSurface) &&
                                                                  (excludedSurface == 0 || vSurface[v] != (int)excludedSurface)).ToList(), set, clear);

        /// <summary>Number of vertices carrying all bits of label (any bit when anyBit is set).</summary>
        public int CountFeatureLabelVertices(FeatureLabel label, bool anyBit = false) =>
            vLabel.Count(l => anyBit ? (l & (long)label) != 0 : (l & (long)label) == (long)label);

        /// <summary>Sets the bits of mask in every triangle's feature word to those of value.</summary>
        public void SetTriangleFeatures(uint value, uint mask = uint.MaxValue)
        {
            for (int t = 0; t < tFeature.Count; t++) tFeature[t] = (tFeature[t] & ~mask) | (value & mask);
        }

        /// <summary>Gives every vertex the surface type.</summary>
        public void SetSurfaceLabelToMesh(SurfaceType surfaceType)
        {
            for (int v = 0; v < vSurface.Count; v++) vSurface[v] = (int)surfaceType;
        }

        /// <summary>Sets every vertex's user number (see Vertex.Number).</summary>
        public void SetMeshVertexNumbers(int number)
        {
            for (int v = 0; v < vNumber.Count; v++) vNumber[v] = number;
        }

        /// <summary>
        /// Spreads label from the vertices that carry it over mesh edges to neighbours passing the filter, at most
        /// maxSteps edges and maxDistance (local units) from the vertex it started at; returns the number of newly labelled vertices.
        /// </summary>
        public int RegionGrowingOfFeatureLabels(FeatureLabel label, int maxSteps, FeatureLabel excluded, FeatureLabel required, double maxDistance)
        {
            var queue = new Queue<(int v, int seed, int step)>();
            for (int v = 0; v < pos.Count; v++) if ((vLabel[v] & (long)label) == (long)label && label != 0) queue.Enqueue((v, v, 0));
            int added = 0;
            while (queue.Count > 0)
            {
                var (v, seed, step) = queue.Dequeue();
                if (step >= maxSteps) continue;
                foreach (int n in NeighboursOf(v))
                {
                    if ((vLabel[n] & (long)label) == (long)label || !Accepts(n, excluded, required) || pos[n].distanceTo(pos[seed]) > maxDistance) continue;
                    vLabel[n] |= (long)label;
                    added++;
                    queue.Enqueue((n, seed, step + 1));
                }
            }
            return added;
        }

        /// <summary>The vertices joined to v by an edge, in the order met.</summary>
        internal List<int> NeighboursOf(int v)
        {
            var res = new List<int>();
            foreach (int t in TrianglesOfVertex(v))
                for (int k = 0; k < 3; k++) { int n = tri[3 * t + k]; if (n != v && !res.Contains(n)) res.Add(n); }
            return res;
        }

        /// <summary>World normal at the vertex, averaged over the vertex normals within rings edges and radius (local units).</summary>
        public Vec3 CalculateSmoothedNormal(Vertex vertex, int rings, double radius)
        {
            if (vertex.IsNull || vertex.Index >= pos.Count) return Vec3.NaN;
            var seen = new HashSet<int> { vertex.Index };
            var front = new List<int> { vertex.Index };
            Vec3 sum = VertexNormal(vertex.Index);
            for (int r = 0; r < rings && front.Count > 0; r++)
            {
                var nextFront = new List<int>();
                foreach (int v in front)
                    foreach (int n in NeighboursOf(v))
                        if (seen.Add(n) && pos[n].distanceTo(pos[vertex.Index]) <= radius) { sum += VertexNormal(n); nextFront.Add(n); }
                front = nextFront;
            }
            return matrixToWorld.MultDirMatrix(sum).GetNormalized();
        }

        #endregion
    }
}
