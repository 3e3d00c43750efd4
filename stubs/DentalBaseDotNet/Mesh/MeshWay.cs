// Replacement for DentalBaseDotNet's MeshWay (the maker's mesh library): a curve on a mesh as a list of its vertices (boundaries, projected curves).
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalBaseDotNet
{
    /// <summary>An ordered list of vertices of one mesh. A closed way does not repeat its first vertex at the end.</summary>
    public class MeshWay : List<Vertex>
    {
        public MeshWay() { }

        /// <summary>
        /// The longest boundary of vo whose vertices pass the label filter (excluded, then required; 0 = no
        /// condition). The remaining flags of the library do not change the walk here.
        /// </summary>
        public MeshWay(ViewerObject vo, FeatureLabel excluded = 0, FeatureLabel required = 0, bool closed = true, bool secondFlag = true, object options = null)
        {
            MeshWay longest = vo == null ? null : Boundaries(vo, excluded, required).FirstOrDefault();
            if (longest != null) AddRange(longest);
        }

        private MeshWay(IEnumerable<Vertex> vertices) : base(vertices) { }

        /// <summary>The mesh the vertices belong to (null for an empty way).</summary>
        public ViewerObject Mesh => Count > 0 ? this[0].Mesh : null;

        /// <summary>Vertex positions in the mesh's local coordinates.</summary>
        public List<Vec3> Points => this.Select(v => v.Position).ToList();

        private IEnumerable<Vec3> WorldPoints => this.Select(v => v.Mesh.MatrixToWorld * v.Position);

        /// <summary>Length of the closed way in local units.</summary>
        public double Length
        {
            get
            {
                double l = 0;
                for (int i = 0; i < Count; i++) l += this[i].Position.distanceTo(this[(i + 1) % Count].Position);
                return l;
            }
        }

        /// <summary>Reverses the way if it runs clockwise seen from the tip of axis (world coordinates).</summary>
        public void AdoptCircleOrientation(Vec3 axis)
        {
            if (Count >= 3 && CPlane.CalculateProjectedPolygonOrientation(WorldPoints.ToList(), axis) < 0) Reverse();
        }

        /// <summary>Clears the bits of clear and then sets those of set on the way's vertices.</summary>
        public void SetFeatureLabels(FeatureLabel set, FeatureLabel clear = 0)
        {
            foreach (Vertex v in this) { v.DeactivateFeatureLabel(clear); v.ActivateFeatureLabel(set); }
        }

        /// <summary>Sets the user number of the way's vertices (see Vertex.Number).</summary>
        public void SetMeshVertexNumbers(int number)
        {
            foreach (Vertex v in this) { Vertex w = v; w.Number = number; }
        }

        /// <summary>Oriented box around the way in world coordinates.</summary>
        public OBox3 CalculateBoundingBoxO() => new OBox3(WorldPoints);
        /// <summary>Oriented box around the way in world coordinates with its third axis along axisZ.</summary>
        public OBox3 CalculateBoundingBoxO_XY(Vec3 axisZ) => new OBox3(WorldPoints, axisZ);

        /// <summary>
        /// Closes the hole this way surrounds in vo with a fan around a new centre vertex (every CloseHoleType is filled
        /// so). The centre is added to newVertices; the vertices of the new triangles get label.
        /// </summary>
        public bool CloseHole(ViewerObject vo, CloseHoleType type, int options, List<Vertex> newVertices, List<Triangle> newTriangles, FeatureLabel label)
        {
            if (vo == null || Count < 3 || this.Any(v => v.Mesh != vo)) return false;
            int firstTriangle = vo.TriangleCount;
            if (vo.FillHole(this.Select(v => v.Index).ToList(), label, newVertices) < 0) return false;
            for (int t = firstTriangle; t < vo.TriangleCount; t++) newTriangles?.Add(vo.GetTriangleAt(t));
            return true;
        }

        /// <summary>All boundaries of vo, longest first when sortByLength is set.</summary>
        public static List<MeshWay> GetAllBoundaries(ViewerObject vo, bool sortByLength = true)
        {
            List<MeshWay> all = vo == null ? new List<MeshWay>() : vo.BoundaryLoops().Select(l => new MeshWay(l.Select(vo.GetVertexAt))).ToList();
            return sortByLength ? all.OrderByDescending(w => w.Length).ToList() : all;
        }

        /// <summary>The longest boundary of vo whose vertices all carry label (any boundary for 0); null when there is none.</summary>
        public static MeshWay GetLongestBoundary(ViewerObject vo, FeatureLabel label, bool doNotLeaveClosedPath = false) =>
            vo == null ? null : Boundaries(vo, 0, label).FirstOrDefault();
        public static MeshWay GetLongestBoundary(ViewerObject vo, bool doNotLeaveClosedPath = false) => GetLongestBoundary(vo, 0, doNotLeaveClosedPath);

        private static IEnumerable<MeshWay> Boundaries(ViewerObject vo, FeatureLabel excluded, FeatureLabel required) =>
            GetAllBoundaries(vo, true).Where(w => w.All(v => vo.Accepts(v.Index, excluded, required)));

        /// <summary>
        /// The curve (points in vo's local coordinates) as the sequence of the mesh vertices nearest to its points, without
        /// inserting new vertices; repeated vertices are dropped. The remaining parameters do not change the result here.
        /// </summary>
        public static MeshWay ProjectMeshCurveWithoutSubdivision(ViewerObject vo, List<Vec3> curve, double tolerance, bool closed, bool flag1, bool flag2)
        {
            if (vo == null || curve == null || vo.VertexCount == 0) return null;
            var way = new MeshWay();
            foreach (Vec3 p in curve)
            {
                ObjectPartInfo hit = vo.findNearestPoint(vo.MatrixToWorld * p);
                if (hit == null || hit.Vertex.IsNull) continue;
                if (way.Count == 0 || way[way.Count - 1].Index != hit.Vertex.Index) way.Add(hit.Vertex);
            }
            if (way.Count > 1 && way[0].Index == way[way.Count - 1].Index) way.RemoveAt(way.Count - 1);
            return way;
        }
    }
}
