// Replacement for DentalBaseDotNet's MeshFactoryDotNet and Registration3D (the maker's mesh library): boxes, cylinders, polygons, plane cuts, meshes from memory; the mesh boolean is a stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DentalBaseDotNet
{
    /// <summary>Builds meshes. The viewer argument (a viewer or a scene) is handed to the new object; nothing is shown.</summary>
    public static class MeshFactoryDotNet
    {
        /// <summary>A mesh read from memory (see CreateIMesh).</summary>
        public sealed class MeshReference
        {
            internal ViewerObject Mesh;
            public bool HasRef() => Mesh != null;
        }

        /// <summary>Reads a mesh file held in memory; null when it cannot be read.</summary>
        public static MeshReference CreateIMesh(byte[] buffer, MeshFileFormat format)
        {
            if (buffer == null) return null;
            var vo = new ViewerObject();
            try { using (var ms = new MemoryStream(buffer)) vo.Read(ms, format == 0 ? MeshFileFormat.STL_BINARY : format); }
            catch (Exception e) when (e is IOException || e is FormatException || e is NotSupportedException || e is ArgumentException) { return null; }
            return new MeshReference { Mesh = vo };
        }

        public static ViewerObject CreateBox(object viewer, ABox3 box) => CreateBox(viewer, new OBox3(box));

        /// <summary>The 12 outward-facing triangles of the box, in world coordinates.</summary>
        public static ViewerObject CreateBox(object viewer, OBox3 box)
        {
            var vo = new ViewerObject(viewer);
            if (box.IsEmpty) return vo;
            Vec3 c = box.Center, a0 = box.GetAxis(0), a1 = box.GetAxis(1), a2 = box.GetAxis(2);
            for (int i = 0; i < 8; i++)
                vo.AddVertex(c + a0 * ((i & 1) == 0 ? -1 : 1) + a1 * ((i & 2) == 0 ? -1 : 1) + a2 * ((i & 4) == 0 ? -1 : 1));
            for (int k = 0; k < 3; k++)
                for (int side = 0; side < 2; side++)
                {
                    int fixedBit = 1 << k, b1 = 1 << ((k + 1) % 3), b2 = 1 << ((k + 2) % 3), f = side * fixedBit;
                    int[] q = { f, f | b1, f | b1 | b2, f | b2 };
                    Vec3 outward = vo.pos[q[0]] - c;
                    if ((vo.pos[q[1]] - vo.pos[q[0]]).Cross(vo.pos[q[2]] - vo.pos[q[0]]).Dot(outward) < 0) Array.Reverse(q);
                    vo.AddTriangle(q[0], q[1], q[2]);
                    vo.AddTriangle(q[0], q[2], q[3]);
                }
            vo.Touch(true, false, true);
            return vo;
        }

        /// <summary>
        /// A closed cylinder from basePoint along axis over length, with the given radius, segments around and stacks
        /// along it (the third count is not used); its side, bottom and top vertices get the three labels.
        /// </summary>
        public static ViewerObject CreateCylinder(object viewer, Vec3 basePoint, Vec3 axis, float radius, float length, int segments, int stacks, int capRings,
                                                  FeatureLabel sideLabel = 0, FeatureLabel bottomLabel = 0, FeatureLabel topLabel = 0)
        {
            var vo = new ViewerObject(viewer);
            Vec3 z = axis.GetNormalized();
            if (z.isZeroVector || z.isNaN_Or_Infinity) return vo;
            var plane = new CPlane(z);
            Vec3 x = plane.BasisVector0, y = plane.BasisVector1;
            int n = Math.Max(3, segments), m = Math.Max(1, stacks);
            for (int j = 0; j <= m; j++)
                for (int i = 0; i < n; i++)
                {
                    double a = 2 * Math.PI * i / n;
                    long label = (long)sideLabel | (j == 0 ? (long)bottomLabel : 0) | (j == m ? (long)topLabel : 0);
                    vo.AddVertex(basePoint + z * (length * (double)j / m) + (x * Math.Cos(a) + y * Math.Sin(a)) * radius, label);
                }
            for (int j = 0; j < m; j++)
                for (int i = 0; i < n; i++)
                {
                    int p = j * n + i, q = j * n + (i + 1) % n;
                    vo.AddTriangle(p, q, q + n);
                    vo.AddTriangle(p, q + n, p + n);
                }
            int bottom = vo.AddVertex(basePoint, (long)bottomLabel), top = vo.AddVertex(basePoint + z * length, (long)topLabel);
            for (int i = 0; i < n; i++)
            {
                vo.AddTriangle(bottom, (i + 1) % n, i);
                vo.AddTriangle(top, m * n + i, m * n + (i + 1) % n);
            }
            vo.Touch(true, false, true);
            return vo;
        }

        /// <summary>A flat mesh filling the closed contour (ear clipping in the contour's own plane); null for fewer than three points.</summary>
        public static ViewerObject CreatePolygonMeshFrom2DContour(object viewer, List<Vec3> contour)
        {
            if (contour == null) return null;
            List<Vec3> pts = contour.Where(p => !p.isNaN_Or_Infinity).ToList();
            if (pts.Count > 1 && pts[0] == pts[pts.Count - 1]) pts.RemoveAt(pts.Count - 1);
            if (pts.Count < 3) return null;
            Vec3 normal = Vec3.Zero;
            for (int i = 0; i < pts.Count; i++) normal += pts[i].Cross(pts[(i + 1) % pts.Count]);
            if (normal.isZeroVector) return null;
            var plane = new CPlane(normal);
            Vec3 e0 = plane.BasisVector0, e1 = plane.BasisVector1;
            var uv = pts.Select(p => (u: p.Dot(e0), v: p.Dot(e1))).ToList();
            var vo = new ViewerObject(viewer);
            foreach (Vec3 p in pts) vo.AddVertex(p);
            double Cross((double u, double v) a, (double u, double v) b, (double u, double v) c) => (b.u - a.u) * (c.v - a.v) - (b.v - a.v) * (c.u - a.u);
            var left = Enumerable.Range(0, pts.Count).ToList();
            int guard = 0;
            while (left.Count > 3 && guard++ < 10 * pts.Count)
            {
                bool clipped = false;
                for (int i = 0; i < left.Count && !clipped; i++)
                {
                    int a = left[(i + left.Count - 1) % left.Count], b = left[i], c = left[(i + 1) % left.Count];
                    if (Cross(uv[a], uv[b], uv[c]) <= 1e-15) continue;
                    bool inside = false;
                    foreach (int k in left)
                        if (k != a && k != b && k != c && Cross(uv[a], uv[b], uv[k]) >= 0 && Cross(uv[b], uv[c], uv[k]) >= 0 && Cross(uv[c], uv[a], uv[k]) >= 0) { inside = true; break; }
                    if (inside) continue;
                    vo.AddTriangle(a, b, c);
                    left.RemoveAt(i);
                    clipped = true;
                }
                if (!clipped) break;
            }
            for (int i = 1; i + 1 < left.Count; i++) vo.AddTriangle(left[0], left[i], left[i + 1]);
            vo.Touch(true, false, true);
            return vo;
        }

        /// <summary>Cuts vo in place by the world plane, keeping the part behind it; vertices on the cut get cutLabel.</summary>
        public static bool CutMeshByPlane(ViewerObject vo, CPlane plane, bool keepOpen, FeatureLabel cutLabel)
        {
            if (vo == null || plane == null) return false;
            vo.CutInPlace(plane, cutLabel);
            return true;
        }

        /// <summary>
        /// Stand-in for the kernel's mesh boolean: a union appends the other mesh to target (world positions kept,
        /// no intersection curves are computed); any other operation leaves target unchanged.
        /// </summary>
        public static bool BooleanOperationOnMesh(BooleanOperationType operation, ViewerObject target, ViewerObject other)
        {
            if (target == null || other == null) return false;
            if (operation == BooleanOperationType.UNITE) target.CopyIntoMesh(other, true);
            return true;
        }
    }

    public static class Registration3D
    {
        /// <summary>
        /// Gives label to the vertices of the targets that lie within maxDistance of the surface of any source (world
        /// coordinates); returns their number. The last argument of the library does not change the result here.
        /// </summary>
        public static int MarkNearVertices(List<ViewerObject> sources, List<ViewerObject> targets, double maxDistance, FeatureLabel label, int mode)
        {
            if (sources == null || targets == null) return 0;
            int marked = 0;
            foreach (ViewerObject t in targets.Where(t => t != null))
                for (int v = 0; v < t.VertexCount; v++)
                {
                    Vec3 w = t.MatrixToWorld * t.pos[v];
                    if (sources.Any(s => s != null && s != t && s.findNearestPoint(w, maxDistance) != null)) { t.vLabel[v] |= (long)label; marked++; }
                }
            return marked;
        }
    }
}
