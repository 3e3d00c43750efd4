// Replacement for DentalBaseDotNet's ObjectPartInfo and TriangleIntersection (the maker's mesh library): the record of a picked or found point on a viewer object.
using System;

namespace DentalBaseDotNet
{
    /// <summary>A point found on a triangle; ObjectPartInfo adds the object, the vertex and the rest.</summary>
    [Serializable]
    public class TriangleIntersection
    {
        /// <summary>Index of the triangle the point lies on (-1 when unknown).</summary>
        public int TriangleID { get; set; } = -1;
    }

    /// <summary>
    /// A point on (or given for) a viewer object, as ray casts, nearest-point searches and picks return it. LocationLocal
    /// is in the object's coordinates, the other locations in the world.
    /// </summary>
    [Serializable]
    public class ObjectPartInfo : TriangleIntersection
    {
        public ViewerObject ViewerObject { get; set; }
        /// <summary>The same object as ViewerObject.</summary>
        public ViewerObject obj { get => ViewerObject; set => ViewerObject = value; }
        public Vec3 LocationGlobal { get; set; } = Vec3.NaN;
        public Vec3 LocationLocal { get; set; } = Vec3.NaN;
        public Vec3 NormalGlobal { get; set; } = Vec3.Zero;
        /// <summary>The ray that found the point (default for other searches).</summary>
        public Ray RayGlobal { get; set; }
        /// <summary>Distance from the ray origin, or from the query point of a nearest-point search; NaN otherwise.</summary>
        public double DistanceToRayOriginIfApplicable { get; set; } = double.NaN;
        /// <summary>The mesh vertex nearest to the point (the null vertex when there is none).</summary>
        public Vertex Vertex { get; set; }
        public int VertexID { get; set; } = -1;
        public object Tag { get; set; }

        /// <summary>The object as a whole, without a point.</summary>
        public ObjectPartInfo(ViewerObject obj) { ViewerObject = obj; }

        /// <summary>The given vertex of the object.</summary>
        public ObjectPartInfo(ViewerObject obj, Vertex vertex) : this(obj)
        {
            if (vertex.IsNull) return;
            Vertex = vertex; VertexID = vertex.Index;
            LocationLocal = vertex.Position;
            LocationGlobal = vertex.Mesh.MatrixToWorld * vertex.Position;
            NormalGlobal = vertex.Mesh.MatrixFromWorld.Transposed.MultDirMatrix(vertex.Normal).GetNormalized();
        }

        /// <summary>A point given in world (isGlobal) or local coordinates of obj, with an optional normal (world), vertex and triangle.</summary>
        public ObjectPartInfo(ViewerObject obj, bool isGlobal, Vec3 location, Vec3 normalGlobal = default, int vertexID = -1, int triangleID = -1) : this(obj)
        {
            Matrix4 toWorld = obj?.MatrixToWorld ?? Matrix4.Identity;
            LocationGlobal = isGlobal ? location : toWorld * location;
            LocationLocal = isGlobal ? toWorld.Inverse() * location : location;
            NormalGlobal = normalGlobal;
            VertexID = vertexID;
            TriangleID = triangleID;
            if (obj != null && vertexID >= 0 && vertexID < obj.VertexCount) Vertex = obj.GetVertexAt(vertexID);
        }

        /// <summary>
        /// The point of other seen on obj: the same world location (moved to the nearest point of obj when
        /// projectOntoObject is set), with obj's nearest vertex.
        /// </summary>
        public ObjectPartInfo(ObjectPartInfo other, ViewerObject obj, bool projectOntoObject = false) : this(obj)
        {
            if (other == null) return;
            LocationGlobal = other.LocationGlobal; NormalGlobal = other.NormalGlobal; RayGlobal = other.RayGlobal;
            DistanceToRayOriginIfApplicable = other.DistanceToRayOriginIfApplicable; Tag = other.Tag;
            ObjectPartInfo near = obj == null || LocationGlobal.isNaN_Or_Infinity ? null : obj.findNearestPoint(LocationGlobal);
            if (near != null)
            {
                if (projectOntoObject) { LocationGlobal = near.LocationGlobal; NormalGlobal = near.NormalGlobal; }
                Vertex = near.Vertex; VertexID = near.VertexID; TriangleID = near.TriangleID;
            }
            LocationLocal = obj == null ? other.LocationLocal : obj.MatrixFromWorld * LocationGlobal;
        }

        internal ObjectPartInfo(ViewerObject obj, int vertex, Vec3 local, Vec3 world, Vec3 normalGlobal) : this(obj)
        {
            Vertex = obj.GetVertexAt(vertex); VertexID = vertex;
            LocationLocal = local; LocationGlobal = world; NormalGlobal = normalGlobal;
        }

        public override string ToString() => "ObjectPartInfo " + ViewerObject?.Name + " at " + LocationGlobal;
    }
}
