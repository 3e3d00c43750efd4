// Replacement for DentalBaseDotNet's ViewerObject spatial queries (the maker's mesh library): ray casts and nearest points over a bounding-volume hierarchy.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalBaseDotNet
{
    public partial class ViewerObject
    {
        private MeshBvh Bvh => bvh ?? (bvh = new MeshBvh(pos, tri));

        /// <summary>Builds the search structures now (they are otherwise built by the first query); the flags change nothing here.</summary>
        public void InitMeshAccelerators(bool generateSmoothNormal = false, bool forceRebuild = false)
        {
            if (forceRebuild) bvh = null;
            _ = Bvh;
            if (generateSmoothNormal && pos.Count > 0) VertexNormal(0);
        }
        public void InitMeshAcceleratorsForRays() => InitMeshAccelerators();
        public void InitMeshAcceleratorsForPointSearch() => InitMeshAccelerators();

        /// <summary>The hit nearest to the ray origin with distance in [tMin, tMax] (world units), or null.</summary>
        public ObjectPartInfo findRayIntersection(Ray ray, double tMin = 0, double tMax = double.MaxValue) =>
            RayHits(ray, tMin, tMax, false).FirstOrDefault();

        /// <summary>All hits of the ray, nearest first.</summary>
        public List<ObjectPartInfo> findRayIntersections(Ray ray) => RayHits(ray, 0, double.MaxValue, true);

        private List<ObjectPartInfo> RayHits(Ray ray, double tMin, double tMax, bool all)
        {
            var res = new List<ObjectPartInfo>();
            if (!ray.isValid || TriangleCount == 0) return res;
            // The local ray keeps the world parameter: origin + t * direction maps point for point.
            Vec3 o = ToLocal(ray.Origin), d = matrixFromWorld.MultDirMatrix(ray.Direction);
            double last = double.NaN;
            foreach (var (t, dist) in Bvh.Raycast(o, d, tMin, tMax, all))
            {
                // A ray through a shared edge meets both triangles at the same point; it counts once.
                if (Math.Abs(dist - last) <= 1e-9 * Math.Max(1, Math.Abs(dist))) continue;
                last = dist;
                Vec3 local = o + d * dist;
                res.Add(Hit(t, local, ray.Origin + ray.Direction * dist, dist, ray));
            }
            return res;
        }

        /// <summary>Nearest point of the surface to p (world), within maxDistance; null when there is none.</summary>
        public ObjectPartInfo findNearestPoint(Vec3 p, double maxDistance = double.MaxValue) =>
            findNearestPoint(p, maxDistance, 0, 0, Vec3.Zero, null);

        /// <summary>Nearest vertex carrying all bits of required, within maxDistance.</summary>
        public ObjectPartInfo findNearestPoint(Vec3 p, double maxDistance, FeatureLabel required) =>
            findNearestPoint(p, maxDistance, 0, required, Vec3.Zero, null);

        /// <summary>
        /// Nearest point to p (world) within maxDistance. With a label filter the nearest vertex passing it is taken,
        /// else the nearest surface point. A non-zero direction keeps only candidates ahead of p along it; planes keep
        /// only candidates on their positive side.
        /// </summary>
        public ObjectPartInfo findNearestPoint(Vec3 p, double maxDistance, FeatureLabel excluded, FeatureLabel required, Vec3 direction = default, List<CPlane> planes = null)
        {
            if (pos.Count == 0 || p.isNaN_Or_Infinity) return null;
            bool Allowed(Vec3 world) =>
                (direction.isZeroVector || (world - p).Dot(direction) >= 0) && (planes == null || planes.All(pl => pl == null || pl.GetDistance(world) >= 0));
            bool restricted = !direction.isZeroVector || (planes != null && planes.Count > 0);
            if (excluded != 0 || required != 0 || (restricted && TriangleCount == 0))
            {
                int best = -1; double bestD = maxDistance;
                for (int v = 0; v < pos.Count; v++)
                {
                    if (!Accepts(v, excluded, required)) continue;
                    Vec3 w = ToWorld(pos[v]);
                    double dd = w.distanceTo(p);
                    if (dd <= bestD && (!restricted || Allowed(w))) { best = v; bestD = dd; }
                }
                if (best < 0) return null;
                var info = new ObjectPartInfo(this, best, pos[best], ToWorld(pos[best]), matrixToWorld.MultDirMatrix(VertexNormal(best)).GetNormalized());
                info.DistanceToRayOriginIfApplicable = bestD;
                return info;
            }
            Vec3 q = ToLocal(p);
            // A local radius that covers maxDistance in the world, also for scaled placements.
            double scale = Math.Max(matrixFromWorld.MaximumScaleFactor, 1e-12);
            double localMax = maxDistance >= double.MaxValue / 4 ? double.MaxValue : maxDistance * scale;
            ObjectPartInfo result = null;
            double resultD = maxDistance;
            if (!restricted)
            {
                if (Bvh.Nearest(q, localMax, out int t, out Vec3 local))
                {
                    Vec3 w = ToWorld(local);
                    if (w.distanceTo(p) <= maxDistance) result = Hit(t, local, w, w.distanceTo(p), null);
                }
                return result;
            }
            for (int t = 0; t < TriangleCount; t++)
            {
                Vec3 local = MeshBvh.ClosestPointOnTriangle(q, pos[tri[3 * t]], pos[tri[3 * t + 1]], pos[tri[3 * t + 2]]);
                Vec3 w = ToWorld(local);
                if (!Allowed(w))
                {
                    // Fall back to the triangle's corners that satisfy the restriction.
                    local = Vec3.NaN;
                    for (int k = 0; k < 3; k++)
                    {
                        Vec3 c = ToWorld(pos[tri[3 * t + k]]);
                        if (Allowed(c) && (local.isNaN_Or_Infinity || c.distanceTo(p) < w.distanceTo(p))) { local = pos[tri[3 * t + k]]; w = c; }
                    }
                    if (local.isNaN_Or_Infinity) continue;
                }
                double dd = w.distanceTo(p);
                if (dd <= resultD) { resultD = dd; result = Hit(t, local, w, dd, null); }
            }
            return result;
        }

        /// <summary>The pick record of a point on triangle t: its nearest corner is the vertex, the face normal the normal.</summary>
        private ObjectPartInfo Hit(int t, Vec3 local, Vec3 world, double distance, Ray? ray)
        {
            int v = tri[3 * t];
            for (int k = 1; k < 3; k++) if (pos[tri[3 * t + k]].distanceTo(local) < pos[v].distanceTo(local)) v = tri[3 * t + k];
            Vec3 n = matrixFromWorld.Transposed.MultDirMatrix(TriangleNormal(t)).GetNormalized();
            var info = new ObjectPartInfo(this, v, local, world, n) { TriangleID = t, DistanceToRayOriginIfApplicable = distance };
            if (ray.HasValue) info.RayGlobal = ray.Value;
            return info;
        }
    }

    /// <summary>Bounding-volume hierarchy over the triangles of a mesh (local coordinates), built once per mesh state.</summary>
    internal sealed class MeshBvh
    {
        private struct Node { public ABox3 Box; public int Left, Right, Start, Count; }

        private readonly List<Node> nodes = new List<Node>();
        private readonly int[] order;
        private readonly Vec3[] a, b, c, centre;
        private readonly double[] keys;

        public MeshBvh(List<Vec3> pos, List<int> tri)
        {
            int n = tri.Count / 3;
            a = new Vec3[n]; b = new Vec3[n]; c = new Vec3[n]; centre = new Vec3[n]; keys = new double[n];
            for (int t = 0; t < n; t++) { a[t] = pos[tri[3 * t]]; b[t] = pos[tri[3 * t + 1]]; c[t] = pos[tri[3 * t + 2]]; centre[t] = (a[t] + b[t] + c[t]) / 3; }
            order = Enumerable.Range(0, n).ToArray();
            if (n > 0) Build(0, n);
        }

        private int Build(int start, int count)
        {
            ABox3 box = ABox3.EmptyBox, centres = ABox3.EmptyBox;
            for (int i = start; i < start + count; i++)
            {
                int t = order[i];
                box.ExtendBy(a[t]); box.ExtendBy(b[t]); box.ExtendBy(c[t]);
                centres.ExtendBy(centre[t]);
            }
            int index = nodes.Count;
            nodes.Add(new Node { Box = box, Start = start, Count = count, Left = -1, Right = -1 });
            if (count <= 4) return index;
            // Split at the middle of the centres' extent along its longest axis; sort by centre when that leaves one side empty.
            int axis = centres.Extends.MaxCoord;
            double mid = centres.Center[axis];
            int half = start;
            for (int i = start; i < start + count; i++)
                if (centre[order[i]][axis] < mid) { int x = order[i]; order[i] = order[half]; order[half++] = x; }
            half -= start;
            if (half == 0 || half == count)
            {
                for (int i = start; i < start + count; i++) keys[i] = centre[order[i]][axis];
                Array.Sort(keys, order, start, count);
                half = count / 2;
            }
            int left = Build(start, half), right = Build(start + half, count - half);
            nodes[index] = new Node { Box = box, Left = left, Right = right };
            return index;
        }

        /// <summary>Entry and exit parameters of the ray in the box (false when it misses within [tMin, tMax]).</summary>
        private static bool RayBox(ABox3 box, Vec3 o, Vec3 d, double tMin, double tMax)
        {
            for (int k = 0; k < 3; k++)
            {
                if (Math.Abs(d[k]) < 1e-300) { if (o[k] < box.Min[k] || o[k] > box.Max[k]) return false; continue; }
                double t1 = (box.Min[k] - o[k]) / d[k], t2 = (box.Max[k] - o[k]) / d[k];
                if (t1 > t2) { double s = t1; t1 = t2; t2 = s; }
                tMin = Math.Max(tMin, t1); tMax = Math.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            return true;
        }

        /// <summary>Möller-Trumbore test, both faces; the ray parameter of the hit or NaN.</summary>
        private double RayTriangle(int t, Vec3 o, Vec3 d)
        {
            Vec3 e1 = b[t] - a[t], e2 = c[t] - a[t], p = d.Cross(e2);
            double det = e1.Dot(p);
            if (Math.Abs(det) < 1e-300) return double.NaN;
            double inv = 1 / det;
            Vec3 s = o - a[t];
            double u = s.Dot(p) * inv;
            if (u < -1e-12 || u > 1 + 1e-12) return double.NaN;
            Vec3 q = s.Cross(e1);
            double v = d.Dot(q) * inv;
            if (v < -1e-12 || u + v > 1 + 1e-12) return double.NaN;
            return e2.Dot(q) * inv;
        }

        /// <summary>Hits (triangle, parameter) with parameter in [tMin, tMax]: the nearest one, or all of them sorted.</summary>
        public List<(int tri, double t)> Raycast(Vec3 o, Vec3 d, double tMin, double tMax, bool all)
        {
            var hits = new List<(int, double)>();
            if (nodes.Count == 0) return hits;
            double best = tMax;
            var stack = new Stack<int>();
            stack.Push(0);
            while (stack.Count > 0)
            {
                Node n = nodes[stack.Pop()];
                if (!RayBox(n.Box, o, d, tMin, all ? tMax : best)) continue;
                if (n.Left >= 0) { stack.Push(n.Left); stack.Push(n.Right); continue; }
                for (int i = n.Start; i < n.Start + n.Count; i++)
                {
                    double t = RayTriangle(order[i], o, d);
                    if (double.IsNaN(t) || t < tMin || t > (all ? tMax : best)) continue;
                    if (!all) { hits.Clear(); best = t; }
                    hits.Add((order[i], t));
                }
            }
            hits.Sort((x, y) => x.Item2.CompareTo(y.Item2));
            return hits;
        }

        /// <summary>Nearest surface point to q within maxDistance.</summary>
        public bool Nearest(Vec3 q, double maxDistance, out int tri, out Vec3 point)
        {
            tri = -1; point = Vec3.NaN;
            if (nodes.Count == 0) return false;
            double best2 = maxDistance >= 1e150 ? double.MaxValue : maxDistance * maxDistance;
            var stack = new Stack<int>();
            stack.Push(0);
            while (stack.Count > 0)
            {
                Node n = nodes[stack.Pop()];
                if (BoxDistance2(n.Box, q) > best2) continue;
                if (n.Left >= 0)
                {
                    // Visit the nearer child first (it is pushed last).
                    bool leftFirst = BoxDistance2(nodes[n.Left].Box, q) <= BoxDistance2(nodes[n.Right].Box, q);
                    stack.Push(leftFirst ? n.Right : n.Left); stack.Push(leftFirst ? n.Left : n.Right);
                    continue;
                }
                for (int i = n.Start; i < n.Start + n.Count; i++)
                {
                    int t = order[i];
                    Vec3 p = ClosestPointOnTriangle(q, a[t], b[t], c[t]);
                    double d2 = (p - q).Dot(p - q);
                    if (d2 <= best2) { best2 = d2; tri = t; point = p; }
                }
            }
            return tri >= 0;
        }

        private static double BoxDistance2(ABox3 box, Vec3 q)
        {
            double s = 0;
            for (int k = 0; k < 3; k++)
            {
                double e = q[k] < box.Min[k] ? box.Min[k] - q[k] : q[k] > box.Max[k] ? q[k] - box.Max[k] : 0;
                s += e * e;
            }
            return s;
        }

        /// <summary>Closest point to p on the triangle abc (Voronoi regions of corners, edges and face).</summary>
        public static Vec3 ClosestPointOnTriangle(Vec3 p, Vec3 a, Vec3 b, Vec3 c)
        {
            Vec3 ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab.Dot(ap), d2 = ac.Dot(ap);
            if (d1 <= 0 && d2 <= 0) return a;
            Vec3 bp = p - b;
            double d3 = ab.Dot(bp), d4 = ac.Dot(bp);
            if (d3 >= 0 && d4 <= d3) return b;
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            Vec3 cp = p - c;
            double d5 = ab.Dot(cp), d6 = ac.Dot(cp);
            if (d6 >= 0 && d5 <= d6) return c;
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            double denom = va + vb + vc;
            if (Math.Abs(denom) < 1e-300) return a;
            return a + ab * (vb / denom) + ac * (vc / denom);
        }
    }
}
