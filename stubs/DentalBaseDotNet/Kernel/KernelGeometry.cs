// Replacement for DentalBaseDotNet's GreenBody (the maker's CAM kernel): the geometry under it (triangle-triangle tests, mesh trees, footprint rasters, outlines, bands); stamping out, capping and segmenting are stand-ins.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DentalBaseDotNet
{
    /// <summary>Geometry shared by the GreenBody and NestConnector replacements.</summary>
    internal static class KernelGeometry
    {
        /// <summary>Distances (mm) up to which points count as touching.</summary>
        internal const double Tolerance = 1e-9;

        #region triangle tests

        /// <summary>True when the segment pq meets the triangle abc (touching counts); false when it runs parallel to it.</summary>
        internal static bool SegmentTriangle(Vec3 p, Vec3 q, Vec3 a, Vec3 b, Vec3 c)
        {
            Vec3 d = q - p, e1 = b - a, e2 = c - a, h = d.Cross(e2);
            double det = e1.Dot(h);
            if (Math.Abs(det) <= 1e-15 * d.Length * e1.Length * e2.Length) return false;
            double f = 1 / det;
            Vec3 s = p - a;
            double u = f * s.Dot(h);
            if (u < -1e-12 || u > 1 + 1e-12) return false;
            Vec3 k = s.Cross(e1);
            double v = f * d.Dot(k);
            if (v < -1e-12 || u + v > 1 + 1e-12) return false;
            double t = f * e2.Dot(k);
            return t >= -1e-12 && t <= 1 + 1e-12;
        }

        /// <summary>True when the triangles a0a1a2 and b0b1b2 share a point (touching counts).</summary>
        internal static bool TrianglesIntersect(Vec3 a0, Vec3 a1, Vec3 a2, Vec3 b0, Vec3 b1, Vec3 b2)
        {
            Vec3 na = (a1 - a0).Cross(a2 - a0).GetNormalized(), nb = (b1 - b0).Cross(b2 - b0).GetNormalized();
            if (!na.isZeroVector)
            {
                double d0 = na.Dot(b0 - a0), d1 = na.Dot(b1 - a0), d2 = na.Dot(b2 - a0);
                if ((d0 > Tolerance && d1 > Tolerance && d2 > Tolerance) || (d0 < -Tolerance && d1 < -Tolerance && d2 < -Tolerance)) return false;
                if (Math.Abs(d0) <= Tolerance && Math.Abs(d1) <= Tolerance && Math.Abs(d2) <= Tolerance)
                    return CoplanarTrianglesIntersect(na, a0, a1, a2, b0, b1, b2);
            }
            if (!nb.isZeroVector)
            {
                double d0 = nb.Dot(a0 - b0), d1 = nb.Dot(a1 - b0), d2 = nb.Dot(a2 - b0);
                if ((d0 > Tolerance && d1 > Tolerance && d2 > Tolerance) || (d0 < -Tolerance && d1 < -Tolerance && d2 < -Tolerance)) return false;
            }
            // Not coplanar: the two triangles meet exactly when an edge of one passes through the other.
            return SegmentTriangle(a0, a1, b0, b1, b2) || SegmentTriangle(a1, a2, b0, b1, b2) || SegmentTriangle(a2, a0, b0, b1, b2)
                || SegmentTriangle(b0, b1, a0, a1, a2) || SegmentTriangle(b1, b2, a0, a1, a2) || SegmentTriangle(b2, b0, a0, a1, a2);
        }

        private static bool CoplanarTrianglesIntersect(Vec3 n, Vec3 a0, Vec3 a1, Vec3 a2, Vec3 b0, Vec3 b1, Vec3 b2)
        {
            // Drop the coordinate along which the normal is largest.
            int k = n.Abs.MaxCoord, i = (k + 1) % 3, j = (k + 2) % 3;
            (double, double) P(Vec3 v) => (v[i], v[j]);
            var a = new[] { P(a0), P(a1), P(a2) };
            var b = new[] { P(b0), P(b1), P(b2) };
            for (int s = 0; s < 3; s++)
                for (int t = 0; t < 3; t++)
                    if (SegmentsIntersect2D(a[s], a[(s + 1) % 3], b[t], b[(t + 1) % 3])) return true;
            return PointInTriangle2D(a[0], b[0], b[1], b[2]) || PointInTriangle2D(b[0], a[0], a[1], a[2]);
        }

        private static double Orient((double x, double y) a, (double x, double y) b, (double x, double y) c) =>
            (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);

        private static bool SegmentsIntersect2D((double x, double y) p, (double x, double y) q, (double x, double y) r, (double x, double y) s)
        {
            double o1 = Orient(p, q, r), o2 = Orient(p, q, s), o3 = Orient(r, s, p), o4 = Orient(r, s, q);
            const double e = 1e-18;
            if (((o1 > e && o2 < -e) || (o1 < -e && o2 > e)) && ((o3 > e && o4 < -e) || (o3 < -e && o4 > e))) return true;
            bool On((double x, double y) a, (double x, double y) b, (double x, double y) c, double o) =>
                Math.Abs(o) <= e && Math.Min(a.x, b.x) - 1e-12 <= c.x && c.x <= Math.Max(a.x, b.x) + 1e-12 && Math.Min(a.y, b.y) - 1e-12 <= c.y && c.y <= Math.Max(a.y, b.y) + 1e-12;
            return On(p, q, r, o1) || On(p, q, s, o2) || On(r, s, p, o3) || On(r, s, q, o4);
        }

        private static bool PointInTriangle2D((double x, double y) p, (double x, double y) a, (double x, double y) b, (double x, double y) c)
        {
            double d1 = Orient(a, b, p), d2 = Orient(b, c, p), d3 = Orient(c, a, p);
            return !((d1 < 0 || d2 < 0 || d3 < 0) && (d1 > 0 || d2 > 0 || d3 > 0));
        }

        #endregion

        #region mesh against mesh

        /// <summary>A bounding-volume hierarchy over a mesh's triangles in its local coordinates.</summary>
        internal sealed class MeshTree
        {
            internal struct Node { public ABox3 Box; public int Left, Right, Start, Count; }

            internal readonly List<Node> Nodes = new List<Node>();
            internal readonly int[] Order;
            internal readonly int[] Corners;
            internal readonly Vec3[] Points;
            private readonly Vec3[] centres;
            private readonly double[] keys;

            internal MeshTree(ViewerObject vo)
            {
                Points = vo.pos.ToArray();
                Corners = vo.tri.ToArray();
                int n = Corners.Length / 3;
                Order = Enumerable.Range(0, n).ToArray();
                centres = new Vec3[n];
                keys = new double[n];
                for (int t = 0; t < n; t++) centres[t] = (Points[Corners[3 * t]] + Points[Corners[3 * t + 1]] + Points[Corners[3 * t + 2]]) / 3;
                if (n > 0) Build(0, n);
            }

            private int Build(int start, int count)
            {
                ABox3 box = ABox3.EmptyBox, centreBox = ABox3.EmptyBox;
                for (int i = start; i < start + count; i++)
                {
                    int t = Order[i];
                    for (int k = 0; k < 3; k++) box.ExtendBy(Points[Corners[3 * t + k]]);
                    centreBox.ExtendBy(centres[t]);
                }
                int index = Nodes.Count;
                Nodes.Add(new Node { Box = box, Start = start, Count = count, Left = -1, Right = -1 });
                if (count <= 4) return index;
                int axis = centreBox.Extends.MaxCoord;
                for (int i = start; i < start + count; i++) keys[i] = centres[Order[i]][axis];
                Array.Sort(keys, Order, start, count);
                int half = count / 2;
                int left = Build(start, half), right = Build(start + half, count - half);
                Nodes[index] = new Node { Box = box, Left = left, Right = right, Start = start, Count = count };
                return index;
            }

            internal bool IsLeaf(int node) => Nodes[node].Left < 0;
        }

        // One tree per state of a mesh: the mesh drops its own search structure (bvh) on every change of its
        // vertices, so a tree kept for that structure is current as long as the structure is.
        private static readonly ConditionalWeakTable<object, MeshTree> trees = new ConditionalWeakTable<object, MeshTree>();

        internal static MeshTree TreeOf(ViewerObject vo)
        {
            vo.InitMeshAccelerators();
            object key = vo.bvh;
            return key == null ? new MeshTree(vo) : trees.GetValue(key, _ => new MeshTree(vo));
        }

        /// <summary>Axis-aligned box around box mapped by m (row vectors).</summary>
        internal static ABox3 Transform(ABox3 box, Matrix4 m)
        {
            if (box.IsEmpty) return box;
            Vec3 c = m * box.Center, e = box.Extends * 0.5;
            var r = new Vec3(
                e.x * Math.Abs(m.m00) + e.y * Math.Abs(m.m10) + e.z * Math.Abs(m.m20),
                e.x * Math.Abs(m.m01) + e.y * Math.Abs(m.m11) + e.z * Math.Abs(m.m21),
                e.x * Math.Abs(m.m02) + e.y * Math.Abs(m.m12) + e.z * Math.Abs(m.m22));
            return new ABox3(c - r, c + r);
        }

        private static bool Overlap(ABox3 a, ABox3 b) =>
            a.Min.x <= b.Max.x + Tolerance && b.Min.x <= a.Max.x + Tolerance && a.Min.y <= b.Max.y + Tolerance &&
            b.Min.y <= a.Max.y + Tolerance && a.Min.z <= b.Max.z + Tolerance && b.Min.z <= a.Max.z + Tolerance;

        /// <summary>
        /// True when a triangle of a meets a triangle of b in world coordinates (touching counts). Both trees are
        /// walked together; a's boxes are mapped into b's coordinates, so neither tree is rebuilt when the objects move.
        /// </summary>
        internal static bool MeshesIntersect(ViewerObject a, ViewerObject b)
        {
            if (a == null || b == null || a.TriangleCount == 0 || b.TriangleCount == 0) return false;
            if (!Overlap(a.BoundingBox, b.BoundingBox)) return false;
            MeshTree ta = TreeOf(a), tb = TreeOf(b);
            Matrix4 m = a.MatrixToWorld * b.MatrixFromWorld;
            var mapped = new Vec3[ta.Points.Length];
            var done = new bool[ta.Points.Length];
            Vec3 Mapped(int v)
            {
                if (!done[v]) { mapped[v] = m * ta.Points[v]; done[v] = true; }
                return mapped[v];
            }
            var stack = new Stack<(int, int)>();
            stack.Push((0, 0));
            while (stack.Count > 0)
            {
                var (ia, ib) = stack.Pop();
                var na = ta.Nodes[ia]; var nb = tb.Nodes[ib];
                ABox3 boxA = Transform(na.Box, m);
                if (!Overlap(boxA, nb.Box)) continue;
                bool leafA = na.Left < 0, leafB = nb.Left < 0;
                if (leafA && leafB)
                {
                    for (int i = na.Start; i < na.Start + na.Count; i++)
                    {
                        int t = ta.Order[i];
                        Vec3 p0 = Mapped(ta.Corners[3 * t]), p1 = Mapped(ta.Corners[3 * t + 1]), p2 = Mapped(ta.Corners[3 * t + 2]);
                        for (int j = nb.Start; j < nb.Start + nb.Count; j++)
                        {
                            int s = tb.Order[j];
                            if (TrianglesIntersect(p0, p1, p2, tb.Points[tb.Corners[3 * s]], tb.Points[tb.Corners[3 * s + 1]], tb.Points[tb.Corners[3 * s + 2]])) return true;
                        }
                    }
                    continue;
                }
                Vec3 ea = boxA.Extends, eb = nb.Box.Extends;
                if (!leafA && (leafB || ea.x * ea.y * ea.z + ea.Dot(ea) >= eb.x * eb.y * eb.z + eb.Dot(eb)))
                {
                    stack.Push((na.Left, ib)); stack.Push((na.Right, ib));
                }
                else
                {
                    stack.Push((ia, nb.Left)); stack.Push((ia, nb.Right));
                }
            }
            return false;
        }

        /// <summary>Inside test by ray parity: the number of surface crossings of the ray from p along direction is odd.</summary>
        internal static bool IsInside(ViewerObject vo, Vec3 p, Vec3 direction)
        {
            if (vo == null || vo.TriangleCount == 0 || p.isNaN_Or_Infinity) return false;
            ABox3 box = vo.BoundingBox;
            if (p.x < box.Min.x - Tolerance || p.y < box.Min.y - Tolerance || p.z < box.Min.z - Tolerance ||
                p.x > box.Max.x + Tolerance || p.y > box.Max.y + Tolerance || p.z > box.Max.z + Tolerance) return false;
            return vo.findRayIntersections(new Ray(p, direction)).Count % 2 == 1;
        }

        /// <summary>
        /// A direction normal to axis that lies on no world axis plane, so that parity rays rarely run along edges; rays
        /// normal to the milling axis also see open bands along that axis as closed.
        /// </summary>
        internal static Vec3 ParityDirection(Vec3 axis)
        {
            var frame = new Frame(axis);
            return (frame.E0 * 0.8191520442889918 + frame.E1 * 0.5735764363510461).GetNormalized();
        }

        /// <summary>Ray parameters of all crossings of the line through p along axis with vo, sorted (p at 0).</summary>
        internal static List<double> LineCrossings(ViewerObject vo, Vec3 p, Vec3 axis)
        {
            var res = new List<double>();
            if (vo == null || vo.TriangleCount == 0) return res;
            ABox3 box = vo.BoundingBox;
            double reach = box.Extends.Length + box.Center.distanceTo(p) + 1;
            Vec3 d = axis.GetNormalized();
            foreach (ObjectPartInfo hit in vo.findRayIntersections(new Ray(p - d * reach, d)))
                res.Add(hit.DistanceToRayOriginIfApplicable - reach);
            return res;
        }

        #endregion

        #region frames, rasters and outlines

        /// <summary>A right-handed frame (E0, E1, Axis) with Axis normalised; (u, v, s) are the coordinates along them.</summary>
        internal struct Frame
        {
            public readonly Vec3 E0, E1, Axis;

            public Frame(Vec3 axis)
            {
                Axis = axis.GetNormalized();
                if (Axis.isZeroVector || Axis.isNaN_Or_Infinity) Axis = Vec3.AxisZ;
                var plane = new CPlane(Axis);
                E0 = plane.BasisVector0;
                E1 = plane.BasisVector1;
            }

            public double U(Vec3 p) => p.Dot(E0);
            public double V(Vec3 p) => p.Dot(E1);
            public double S(Vec3 p) => p.Dot(Axis);
            public Vec3 Point(double u, double v, double s) => E0 * u + E1 * v + Axis * s;
        }

        /// <summary>A square grid of cells in the (u, v) plane of a frame; a cell is set when material lies there.</summary>
        internal sealed class Raster
        {
            public readonly double U0, V0, H;
            public readonly int NU, NV;
            public bool[] Cells;

            /// <summary>A grid covering [uMin, uMax] x [vMin, vMax] plus pad on every side, with at most maxCells cells along a side.</summary>
            public Raster(double uMin, double uMax, double vMin, double vMax, double pad, int maxCells, double minCell = 0.01)
            {
                double span = Math.Max(uMax - uMin, vMax - vMin) + 2 * pad;
                H = Math.Max(span / maxCells, minCell);
                U0 = uMin - pad - 2 * H;
                V0 = vMin - pad - 2 * H;
                NU = (int)Math.Ceiling((uMax - uMin + 2 * pad) / H) + 4;
                NV = (int)Math.Ceiling((vMax - vMin + 2 * pad) / H) + 4;
                Cells = new bool[NU * NV];
            }

            public bool this[int i, int j] => i >= 0 && j >= 0 && i < NU && j < NV && Cells[i * NV + j];
            public double CellArea => H * H;
            public int Count => Cells.Count(c => c);
            public (double u, double v) Centre(int i, int j) => (U0 + (i + 0.5) * H, V0 + (j + 0.5) * H);

            private void Set(double u, double v)
            {
                int i = (int)Math.Floor((u - U0) / H), j = (int)Math.Floor((v - V0) / H);
                if (i >= 0 && j >= 0 && i < NU && j < NV) Cells[i * NV + j] = true;
            }

            /// <summary>Sets the cells whose centre lies in the triangle; with outline set also the cells its corners and edges pass.</summary>
            public void MarkTriangle((double u, double v) a, (double u, double v) b, (double u, double v) c, bool outline)
            {
                if (outline)
                {
                    MarkSegment(a, b); MarkSegment(b, c); MarkSegment(c, a);
                }
                double area = (b.u - a.u) * (c.v - a.v) - (b.v - a.v) * (c.u - a.u);
                if (Math.Abs(area) < 1e-300) return;
                int i0 = Math.Max(0, (int)Math.Floor((Math.Min(a.u, Math.Min(b.u, c.u)) - U0) / H));
                int i1 = Math.Min(NU - 1, (int)Math.Floor((Math.Max(a.u, Math.Max(b.u, c.u)) - U0) / H));
                int j0 = Math.Max(0, (int)Math.Floor((Math.Min(a.v, Math.Min(b.v, c.v)) - V0) / H));
                int j1 = Math.Min(NV - 1, (int)Math.Floor((Math.Max(a.v, Math.Max(b.v, c.v)) - V0) / H));
                double sign = area > 0 ? 1 : -1;
                for (int i = i0; i <= i1; i++)
                    for (int j = j0; j <= j1; j++)
                    {
                        var p = Centre(i, j);
                        double w0 = ((b.u - a.u) * (p.v - a.v) - (b.v - a.v) * (p.u - a.u)) * sign;
                        double w1 = ((c.u - b.u) * (p.v - b.v) - (c.v - b.v) * (p.u - b.u)) * sign;
                        double w2 = ((a.u - c.u) * (p.v - c.v) - (a.v - c.v) * (p.u - c.u)) * sign;
                        if (w0 >= 0 && w1 >= 0 && w2 >= 0) Cells[i * NV + j] = true;
                    }
            }

            public void MarkSegment((double u, double v) a, (double u, double v) b)
            {
                double len = Math.Sqrt((b.u - a.u) * (b.u - a.u) + (b.v - a.v) * (b.v - a.v));
                int steps = Math.Max(1, (int)Math.Ceiling(2 * len / H));
                for (int k = 0; k <= steps; k++) Set(a.u + (b.u - a.u) * k / steps, a.v + (b.v - a.v) * k / steps);
            }

            /// <summary>The projected footprint of the mesh's triangles (world coordinates) along the frame's axis.</summary>
            public void MarkMesh(ViewerObject vo, Frame f, bool outline)
            {
                if (vo == null) return;
                var uv = vo.pos.Select(p => { Vec3 w = vo.ToWorld(p); return (f.U(w), f.V(w)); }).ToArray();
                for (int t = 0; t < vo.TriangleCount; t++) MarkTriangle(uv[vo.tri[3 * t]], uv[vo.tri[3 * t + 1]], uv[vo.tri[3 * t + 2]], outline);
                if (outline) foreach (var p in uv) Set(p.Item1, p.Item2);
            }

            /// <summary>Sets every cell within distance r (grid units are mm) of a set cell; with r below zero, clears every cell within -r of a clear one.</summary>
            public void Grow(double r)
            {
                if (r == 0 || double.IsNaN(r)) return;
                bool grow = r > 0;
                int R = (int)Math.Floor(Math.Abs(r) / H);
                double r2 = (Math.Abs(r) / H) * (Math.Abs(r) / H);
                bool[] src = Cells, dst = (bool[])Cells.Clone();
                for (int i = 0; i < NU; i++)
                    for (int j = 0; j < NV; j++)
                    {
                        if (src[i * NV + j] != grow) continue;
                        // Only cells at the border of their kind spread.
                        bool border = false;
                        for (int k = 0; k < 4 && !border; k++)
                        {
                            int ni = i + (k == 0 ? 1 : k == 1 ? -1 : 0), nj = j + (k == 2 ? 1 : k == 3 ? -1 : 0);
                            bool other = ni < 0 || nj < 0 || ni >= NU || nj >= NV ? false : src[ni * NV + nj];
                            if (other != grow) border = true;
                        }
                        if (!border) continue;
                        for (int di = -R; di <= R; di++)
                            for (int dj = -R; dj <= R; dj++)
                            {
                                int ni = i + di, nj = j + dj;
                                if (di * di + dj * dj > r2 || ni < 0 || nj < 0 || ni >= NU || nj >= NV) continue;
                                dst[ni * NV + nj] = grow;
                            }
                    }
                Cells = dst;
            }

            /// <summary>
            /// The borders of the set region along cell edges as closed loops in (u, v): outer borders run
            /// counter-clockwise, holes clockwise. Straight runs are merged and the loops simplified within tolerance.
            /// </summary>
            public List<List<(double u, double v)>> Outlines(double tolerance)
            {
                // Directed edges with the set cell on their left, keyed by their start corner.
                int W = NV + 1;
                var next = new Dictionary<int, List<int>>();
                void Edge(int i0, int j0, int i1, int j1)
                {
                    int a = i0 * W + j0;
                    if (!next.TryGetValue(a, out List<int> l)) next[a] = l = new List<int>(2);
                    l.Add(i1 * W + j1);
                }
                for (int i = 0; i < NU; i++)
                    for (int j = 0; j < NV; j++)
                    {
                        if (!this[i, j]) continue;
                        if (!this[i, j - 1]) Edge(i, j, i + 1, j);
                        if (!this[i + 1, j]) Edge(i + 1, j, i + 1, j + 1);
                        if (!this[i, j + 1]) Edge(i + 1, j + 1, i, j + 1);
                        if (!this[i - 1, j]) Edge(i, j + 1, i, j);
                    }
                var loops = new List<List<(double, double)>>();
                foreach (int start in next.Keys.ToList())
                    while (next[start].Count > 0)
                    {
                        var corners = new List<int> { start };
                        int cur = start, dirI = 0, dirJ = 0, guard = 0;
                        while (guard++ < 4 * Cells.Length)
                        {
                            List<int> outs = next[cur];
                            if (outs.Count == 0) break;
                            int pick = 0;
                            if (outs.Count > 1)
                            {
                                // At a corner touched diagonally, turn left: the set cells stay joined.
                                for (int k = 0; k < outs.Count; k++)
                                {
                                    int di = outs[k] / W - cur / W, dj = outs[k] % W - cur % W;
                                    if (dirI * dj - dirJ * di > 0) { pick = k; break; }
                                }
                            }
                            int nx = outs[pick];
                            outs.RemoveAt(pick);
                            dirI = nx / W - cur / W; dirJ = nx % W - cur % W;
                            cur = nx;
                            if (cur == start) break;
                            corners.Add(cur);
                        }
                        if (corners.Count < 4) continue;
                        var pts = corners.Select(c => (U0 + (c / W) * H, V0 + (c % W) * H)).ToList();
                        loops.Add(Simplify(pts, tolerance));
                    }
                return loops.Where(l => l.Count >= 3).ToList();
            }
        }

        /// <summary>Signed area of a closed (u, v) loop; positive when it runs counter-clockwise.</summary>
        internal static double Area(IList<(double u, double v)> loop)
        {
            double a = 0;
            for (int i = 0; i < loop.Count; i++)
            {
                var p = loop[i]; var q = loop[(i + 1) % loop.Count];
                a += p.u * q.v - q.u * p.v;
            }
            return a / 2;
        }

        /// <summary>Closed-loop Douglas-Peucker simplification: no point of the loop lies farther than tolerance from the result.</summary>
        internal static List<(double u, double v)> Simplify(List<(double u, double v)> loop, double tolerance)
        {
            int n = loop.Count;
            if (n <= 4) return loop;
            // Split at the point farthest from the first one, simplify both chains.
            int far = 0; double best = -1;
            for (int i = 1; i < n; i++)
            {
                double d = Dist2(loop[i], loop[0]);
                if (d > best) { best = d; far = i; }
            }
            var keep = new bool[n];
            keep[0] = keep[far] = true;
            var stack = new Stack<(int, int)>();
            stack.Push((0, far)); stack.Push((far, n));
            while (stack.Count > 0)
            {
                var (a, b) = stack.Pop();
                var pa = loop[a]; var pb = loop[b % n];
                int idx = -1; double dmax = tolerance;
                for (int i = a + 1; i < b; i++)
                {
                    double d = SegmentDistance(loop[i], pa, pb);
                    if (d > dmax) { dmax = d; idx = i; }
                }
                if (idx < 0) continue;
                keep[idx] = true;
                stack.Push((a, idx)); stack.Push((idx, b));
            }
            var res = new List<(double, double)>();
            for (int i = 0; i < n; i++) if (keep[i]) res.Add(loop[i]);
            return res;
        }

        private static double Dist2((double u, double v) a, (double u, double v) b) => (a.u - b.u) * (a.u - b.u) + (a.v - b.v) * (a.v - b.v);

        private static double SegmentDistance((double u, double v) p, (double u, double v) a, (double u, double v) b)
        {
            double du = b.u - a.u, dv = b.v - a.v, l2 = du * du + dv * dv;
            double t = l2 <= 0 ? 0 : Math.Max(0, Math.Min(1, ((p.u - a.u) * du + (p.v - a.v) * dv) / l2));
            return Math.Sqrt(Dist2(p, (a.u + t * du, a.v + t * dv)));
        }

        /// <summary>Point in a closed (u, v) polygon (even-odd rule).</summary>
        internal static bool PointInPolygon(IList<(double u, double v)> poly, (double u, double v) p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var a = poly[i]; var b = poly[j];
                if ((a.v > p.v) != (b.v > p.v) && p.u < (b.u - a.u) * (p.v - a.v) / (b.v - a.v) + a.u) inside = !inside;
            }
            return inside;
        }

        #endregion

        #region meshes from loops

        /// <summary>
        /// Adds the wall of a closed (u, v) loop between the heights s0 and s1 (frame coordinates, world) to vo, given in
        /// vo's local coordinates. The wall faces outward for a counter-clockwise loop; the bottom and top rings get
        /// the two labels. Returns the indices of the bottom ring and of the top ring.
        /// </summary>
        internal static (int[] bottom, int[] top) AddWall(ViewerObject vo, IList<(double u, double v)> loop, Frame f, double s0, double s1, FeatureLabel bottomLabel, FeatureLabel topLabel)
        {
            int n = loop.Count;
            var bottom = new int[n]; var top = new int[n];
            for (int i = 0; i < n; i++) bottom[i] = vo.AddVertex(vo.ToLocal(f.Point(loop[i].u, loop[i].v, s0)), (long)bottomLabel);
            for (int i = 0; i < n; i++) top[i] = vo.AddVertex(vo.ToLocal(f.Point(loop[i].u, loop[i].v, s1)), (long)topLabel);
            for (int i = 0; i < n; i++)
            {
                int k = (i + 1) % n;
                vo.AddTriangle(bottom[i], bottom[k], top[k]);
                vo.AddTriangle(bottom[i], top[k], top[i]);
            }
            vo.Touch(true, false, true);
            return (bottom, top);
        }

        /// <summary>Adds a flat cap over the ring (vertex indices of vo, a counter-clockwise loop seen from the frame axis), facing up or down.</summary>
        internal static void AddCap(ViewerObject vo, int[] ring, bool up)
        {
            List<Vec3> pts = ring.Select(i => vo.pos[i]).ToList();
            ViewerObject cap = MeshFactoryDotNet.CreatePolygonMeshFrom2DContour(null, pts);
            if (cap == null || cap.VertexCount != ring.Length) return;
            // The cap's triangles face along the loop's own normal; flip them for the wanted side.
            Vec3 loopNormal = Vec3.Zero;
            for (int i = 0; i < pts.Count; i++) loopNormal += pts[i].Cross(pts[(i + 1) % pts.Count]);
            for (int t = 0; t < cap.TriangleCount; t++)
            {
                int a = ring[cap.tri[3 * t]], b = ring[cap.tri[3 * t + 1]], c = ring[cap.tri[3 * t + 2]];
                Vec3 n = (vo.pos[b] - vo.pos[a]).Cross(vo.pos[c] - vo.pos[a]);
                bool facesLoopNormal = n.Dot(loopNormal) >= 0;
                if (facesLoopNormal == up) vo.AddTriangle(a, b, c); else vo.AddTriangle(a, c, b);
            }
            cap.Dispose();
            vo.Touch(true, false, true);
        }

        /// <summary>The outer loops of the projected footprint of meshes along f's axis, grown by offset (mm).</summary>
        internal static List<List<(double u, double v)>> FootprintOutlines(IEnumerable<ViewerObject> meshes, Frame f, double offset, int maxCells)
        {
            List<ViewerObject> list = meshes.Where(m => m != null && m.TriangleCount > 0).ToList();
            if (list.Count == 0) return new List<List<(double, double)>>();
            double uMin = double.MaxValue, uMax = double.MinValue, vMin = double.MaxValue, vMax = double.MinValue;
            foreach (ViewerObject m in list)
                foreach (Vec3 w in m.WorldPoints())
                {
                    double u = f.U(w), v = f.V(w);
                    uMin = Math.Min(uMin, u); uMax = Math.Max(uMax, u); vMin = Math.Min(vMin, v); vMax = Math.Max(vMax, v);
                }
            var r = new Raster(uMin, uMax, vMin, vMax, Math.Max(0, offset), maxCells);
            foreach (ViewerObject m in list) r.MarkMesh(m, f, true);
            r.Grow(offset);
            return r.Outlines(0.75 * r.H).Where(l => Area(l) > 0).ToList();
        }

        #endregion
    }
}
