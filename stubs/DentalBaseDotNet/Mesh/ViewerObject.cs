// Replacement for DentalBaseDotNet's ViewerObject (the maker's mesh library): a triangle mesh with placement, queries and metadata; viewer state is kept, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalBaseDotNet
{
    /// <summary>
    /// A triangle mesh in local coordinates placed in the world by MatrixToWorld (row vectors: world = MatrixToWorld * local).
    /// Per vertex it keeps a position, feature labels, a surface type, a user number and a texture coordinate; per
    /// triangle three vertex indices (counter-clockwise seen from outside) and a 32-bit feature word. The parts of
    /// the class: this file (storage, placement, bounds, life time), .Edit (mesh editing and labels), .Query (ray and
    /// nearest-point queries), .Data (metadata), .Files (mesh files), .View (viewer and render state).
    /// </summary>
    [Serializable]
    public partial class ViewerObject : IDisposable, IComparable
    {
        // Orders objects by creation, as the module's sorted collections of parts (SortedDictionary<Reconstruction, ...>
        // with the default comparer) need.
        private static long lastSerial;
        private readonly long serial = System.Threading.Interlocked.Increment(ref lastSerial);

        public int CompareTo(object other)
        {
            if (ReferenceEquals(this, other)) return 0;
            if (!(other is ViewerObject o)) return 1;
            int c = serial.CompareTo(o.serial);
            return c != 0 ? c : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this).CompareTo(System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o));
        }

        internal List<Vec3> pos = new List<Vec3>();
        internal List<int> tri = new List<int>();
        internal List<long> vLabel = new List<long>();
        internal List<int> vSurface = new List<int>();
        internal List<int> vNumber = new List<int>();
        internal List<Vec3> vTex = new List<Vec3>();
        internal List<uint> tFeature = new List<uint>();

        private Matrix4 matrixToWorld = Matrix4.Identity, matrixFromWorld = Matrix4.Identity;
        private bool disposed;

        // Caches rebuilt on demand after a change; not saved.
        [NonSerialized] private List<int>[] vertexTriangles;
        [NonSerialized] private Vec3[] vertexNormals;
        [NonSerialized] internal MeshBvh bvh;

        /// <summary>An empty mesh; viewer is the viewer or scene it belongs to (kept, nothing is drawn).</summary>
        public ViewerObject(object viewer = null) { this.viewer = viewer; }

        /// <summary>Loads the mesh file (format by extension when format is 0) and keeps its name in FileName.</summary>
        public ViewerObject(object viewer, string fileName, bool addToViewer = false, bool secondFlag = false, MeshFileFormat format = 0) : this(viewer)
        {
            LoadFromFile(fileName, format);
            FileName = fileName;
            IsAddedToViewer = addToViewer;
        }

        /// <summary>A copy of a mesh read from memory (MeshFactoryDotNet.CreateIMesh).</summary>
        public ViewerObject(object viewer, MeshFactoryDotNet.MeshReference mesh, bool addToViewer = false, bool secondFlag = false) : this(viewer)
        {
            if (mesh?.Mesh != null) CopyMeshFrom(mesh.Mesh);
            IsAddedToViewer = addToViewer;
        }

        public int VertexCount => pos.Count;
        public int TriangleCount => tri.Count / 3;
        public Vertex GetVertexAt(int index) => new Vertex(this, index);
        public Triangle GetTriangleAt(int index) => new Triangle(this, index);
        /// <summary>Index of the vertex in its mesh.</summary>
        public int GetIndexInMesh(Vertex v) => v.Index;

        /// <summary>Milliseconds since 1970 at the last change of the mesh or its placement.</summary>
        public ulong LastChangedTimeInMs { get; private set; }

        #region placement

        public Matrix4 MatrixToWorld
        {
            get => matrixToWorld;
            set
            {
                if (value.isEqual(matrixToWorld)) return;
                Vec3 oldLocation = Origin;
                matrixToWorld = value;
                matrixFromWorld = value.Inverse();
                Touch(false, true);
                if (Origin != oldLocation) OnViewerObjectLocationChanged?.Invoke(this, oldLocation);
            }
        }

        public Matrix4 MatrixFromWorld => matrixFromWorld;

        private Vec3 Origin => new Vec3(matrixToWorld.m30, matrixToWorld.m31, matrixToWorld.m32);

        /// <summary>World position of the local origin; setting it moves the object, keeping its orientation.</summary>
        public virtual Vec3 Location
        {
            get => Origin;
            set { Vec3 d = value - Location; Matrix4 m = matrixToWorld; m.m30 += d.x; m.m31 += d.y; m.m32 += d.z; MatrixToWorld = m; } // moves so that the (possibly overridden) getter reads value
        }

        /// <summary>Moves the object in the world by m (applied after its current placement).</summary>
        public void Transform(Matrix4 m) => MatrixToWorld = matrixToWorld * m;

        /// <summary>
        /// Bakes MatrixToWorld into the vertices and resets it to identity, then raises OnApplyTransformationToMesh with
        /// the matrix that was applied (handlers find the mesh baked: a part that bakes itself again in its handler, as a
        /// Reconstruction re-reading its parts does, finds nothing left to do).
        /// </summary>
        public void ApplyTransformationToMesh()
        {
            Matrix4 m = matrixToWorld;
            if (m.isIdentity) return;
            TransformVertices(m);
            matrixToWorld = matrixFromWorld = Matrix4.Identity;
            Touch(true, true);
            OnApplyTransformationToMesh?.Invoke(this, m);
        }

        /// <summary>Moves the mesh by m given in world coordinates, keeping MatrixToWorld.</summary>
        public void ApplyTransformationToMeshRelative(Matrix4 m)
        {
            TransformVertices(matrixToWorld * m * matrixFromWorld);
            Touch(true, false);
        }

        /// <summary>Transforms the vertices by m in local coordinates; MatrixToWorld is neither used nor changed.</summary>
        public void ApplyThisTransformationDirectlyToMeshIgnoringMatrixToWorld(Matrix4 m)
        {
            TransformVertices(m);
            Touch(true, false);
        }

        private void TransformVertices(Matrix4 m)
        {
            for (int i = 0; i < pos.Count; i++) pos[i] = m * pos[i];
            TransformMeshData(m);
            if (m.Det3 < 0) InvertMeshOrientation();
        }

        internal Vec3 ToWorld(Vec3 local) => matrixToWorld * local;
        internal Vec3 ToLocal(Vec3 world) => matrixFromWorld * world;
        internal IEnumerable<Vec3> WorldPoints() => pos.Select(p => matrixToWorld * p);

        #endregion

        #region bounds

        [NonSerialized] private ABox3 boxCache;
        [NonSerialized] private Matrix4 boxCacheMatrix;
        [NonSerialized] private bool boxCacheValid;

        /// <summary>Axis-aligned box of the mesh in world coordinates (empty for an empty mesh).</summary>
        public ABox3 BoundingBox
        {
            get
            {
                if (!boxCacheValid || !boxCacheMatrix.isEqual(matrixToWorld))
                {
                    ABox3 b = ABox3.EmptyBox;
                    foreach (Vec3 p in WorldPoints()) b.ExtendBy(p);
                    boxCache = b; boxCacheMatrix = matrixToWorld; boxCacheValid = true;
                }
                return boxCache;
            }
        }

        /// <summary>Tight oriented box of the mesh in world coordinates.</summary>
        public OBox3 BoundingBoxO => new OBox3(WorldPoints());
        /// <summary>Oriented box with its third axis along world Z and the smallest footprint across it.</summary>
        public OBox3 BoundingBoxO_XY => GetBoundingBoxO_XY(Vec3.AxisZ);
        /// <summary>Oriented box with its third axis along axisZ: the smallest footprint across it, or its first axis along axisX when given.</summary>
        public OBox3 GetBoundingBoxO_XY(Vec3 axisZ) => new OBox3(WorldPoints(), axisZ);
        public OBox3 GetBoundingBoxO_XY(Vec3 axisZ, Vec3 axisX) => new OBox3(WorldPoints(), axisZ, axisX);

        /// <summary>World centre of the bounding box of the vertices carrying every bit of label (all vertices for 0).</summary>
        public Vec3 GetCenter(FeatureLabel label = 0)
        {
            ABox3 b = ABox3.EmptyBox;
            for (int i = 0; i < pos.Count; i++)
                if ((vLabel[i] & (long)label) == (long)label) b.ExtendBy(ToWorld(pos[i]));
            return b.IsEmpty ? Vec3.NaN : b.Center;
        }

        /// <summary>Area-weighted centre of the triangles, in world coordinates when global is set.</summary>
        public Vec3 GetCenterOfTriangleGravity(bool global = true)
        {
            Vec3 sum = Vec3.Zero; double area = 0;
            for (int t = 0; t < TriangleCount; t++)
            {
                Vec3 a = pos[tri[3 * t]], b = pos[tri[3 * t + 1]], c = pos[tri[3 * t + 2]];
                double w = (b - a).Cross(c - a).Length * 0.5;
                sum += (a + b + c) * (w / 3); area += w;
            }
            if (area <= 0) return Vec3.NaN;
            return global ? ToWorld(sum / area) : sum / area;
        }

        /// <summary>Extent of the mesh along direction in world coordinates (max - min of the vertex projections); the reference point and flag do not change an extent.</summary>
        public double GetSizeInDirection(Vec3 direction, Vec3 reference = default, bool flag = false)
        {
            Vec3 d = direction.GetNormalized();
            if (pos.Count == 0 || d.isZeroVector) return 0;
            double min = double.MaxValue, max = double.MinValue;
            foreach (Vec3 p in WorldPoints()) { double s = p.Dot(d); min = Math.Min(min, s); max = Math.Max(max, s); }
            return max - min;
        }

        /// <summary>Largest distance, measured along direction, from startFrom to a vertex (0 when none lies ahead).</summary>
        public double GetSpanMax(Vec3 direction, Vec3 startFrom, bool normalizeDirection = true)
        {
            Vec3 d = normalizeDirection ? direction.GetNormalized() : direction;
            double max = 0;
            foreach (Vec3 p in WorldPoints()) max = Math.Max(max, (p - startFrom).Dot(d));
            return max;
        }

        #endregion

        #region storage helpers

        internal int AddVertex(Vec3 p, long label = 0, int surface = 0, int number = -1, Vec3 tex = default)
        {
            pos.Add(p); vLabel.Add(label); vSurface.Add(surface); vNumber.Add(number); vTex.Add(tex);
            return pos.Count - 1;
        }

        internal int AddTriangle(int a, int b, int c, uint feature = 0)
        {
            tri.Add(a); tri.Add(b); tri.Add(c); tFeature.Add(feature);
            return tFeature.Count - 1;
        }

        internal int AddVertexFrom(ViewerObject src, int i, Vec3 p) => AddVertex(p, src.vLabel[i], src.vSurface[i], src.vNumber[i], src.vTex[i]);

        internal void ClearArrays()
        {
            pos.Clear(); tri.Clear(); vLabel.Clear(); vSurface.Clear(); vNumber.Clear(); vTex.Clear(); tFeature.Clear();
        }

        /// <summary>Records a change: drops the caches and queues a mesh-changed event for ProcessMeshChangedEvents.</summary>
        internal void Touch(bool geometry, bool placement, bool topology = false)
        {
            if (geometry || topology) { vertexNormals = null; bvh = null; boxCacheValid = false; }
            if (topology) vertexTriangles = null;
            pendingPlacement |= placement; pendingGeometry |= geometry; pendingTopology |= topology;
            LastChangedTimeInMs = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        internal List<int> TrianglesOfVertex(int v)
        {
            if (vertexTriangles == null || vertexTriangles.Length != pos.Count)
            {
                var vt = new List<int>[pos.Count];
                for (int i = 0; i < vt.Length; i++) vt[i] = new List<int>(6);
                for (int t = 0; t < tri.Count; t++) vt[tri[t]].Add(t / 3);
                vertexTriangles = vt;
            }
            return vertexTriangles[v];
        }

        internal Vec3 TriangleNormal(int t)
        {
            Vec3 a = pos[tri[3 * t]];
            return (pos[tri[3 * t + 1]] - a).Cross(pos[tri[3 * t + 2]] - a).GetNormalized();
        }

        /// <summary>Area-weighted normal of the triangles around vertex v, in local coordinates.</summary>
        internal Vec3 VertexNormal(int v)
        {
            if (vertexNormals == null || vertexNormals.Length != pos.Count)
            {
                var n = new Vec3[pos.Count];
                for (int t = 0; t < TriangleCount; t++)
                {
                    Vec3 a = pos[tri[3 * t]];
                    Vec3 fn = (pos[tri[3 * t + 1]] - a).Cross(pos[tri[3 * t + 2]] - a);
                    for (int k = 0; k < 3; k++) n[tri[3 * t + k]] += fn;
                }
                for (int i = 0; i < n.Length; i++) n[i] = n[i].GetNormalized();
                vertexNormals = n;
            }
            return vertexNormals[v];
        }

        #endregion

        #region life time

        public bool IsDisposedViewerObject => disposed;
        public bool IsDisposedViewerObjectIgnoreingViewerReference => disposed;
        public bool IsDisposedViewerObjectOrIsDisposalInProgress => disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>Frees the mesh and leaves the viewer; later overrides release their own parts first.</summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed) return;
            disposed = true;
            if (IsAddedToViewer) { IsAddedToViewer = false; OnRemoveObjectFromViewer?.Invoke(this); }
            ClearArrays();
            Touch(true, false, true);
        }

        #endregion
    }
}
