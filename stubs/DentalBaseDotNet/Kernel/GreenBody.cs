// Replacement for DentalBaseDotNet's GreenBody (the maker's CAM kernel): the blank body, its parameter bags, blank files and the sub-object bookkeeping of nesting parts; stamping out, capping and segmenting are stand-ins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DentalBaseDotNet
{
    /// <summary>
    /// A blank (green body) mesh and the kernel routines of the nesting on meshes. The parts of the class: this file
    /// (parameter bags, blanks, files, nesting parts), .Collision (mesh collisions, colliders, checks against the
    /// blank), .Markers (distance markers, free material), .Axes (axis estimates), .StandIns (the CAM routines that
    /// are not rebuilt), .HolderClamp (the open area of a holder clamp).
    /// </summary>
    [Serializable]
    public partial class GreenBody : ViewerObject
    {
        public GreenBody(object viewer = null) : base(viewer) { }

        /// <summary>Loads the mesh file (format by extension when format is 0).</summary>
        public GreenBody(object viewer, string fileName, bool addToViewer = false, MeshFileFormat format = 0) : base(viewer, fileName, addToViewer, false, format) { }

        #region parameter bags

        /// <summary>What is stamped out of the blank for one part and how its distance marker is built.</summary>
        [Serializable]
        public class RemoveMaterialProperties
        {
            /// <summary>The part (or merged parts) whose material is removed.</summary>
            public ViewerObject MaterialToRemove;
            /// <summary>Stamp-out direction in world coordinates.</summary>
            public Vec3 StampOutAxisWorld = Vec3.AxisZ;
            /// <summary>Free space kept around the part (mm): the offset of its distance marker.</summary>
            public double MaterialEmptySpace;
            public double SideAngle;
            public double ZOffset;
            public int typeFlag;
            public bool ignoreMissingMaterial;
            /// <summary>Further stamp-out directions of single sub-parts.</summary>
            public List<RemoveMaterialPropertiesPart> additionalSubParts;
            public ViewerObject optionalExistingDistanceMarkerOpenWithTwoConnectionCurvesMarked;

            public bool HolderClampOpenAreaDefinitionActive;
            public HolderClampOpenAreaDefinition HolderClampOpenAreaDefinition;
            public ViewerObject HolderCollisionObject;
            public double GreenBodyHolderClampOpenAreaDefinition_StartAngle = double.NaN;
            public double GreenBodyHolderClampOpenAreaDefinition_EndAngle = double.NaN;

            public bool NestingSmoothDistanceMarkerCurves;
            public double NestingSmoothDistanceMarkerCurvesMaxSkipLength;
            public double NestingSmoothDistanceMarkerCurvesMaxInteriorError;
            public double NestingSmoothDistanceMarkerCurvesMaxExteriorError;
            public double NestingSmoothDistanceMarkerCurvesSubdivisionLimit;
            public double NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit;
            public int NestingSmoothDistanceMarkerCurvesIterations;
            public double NestingSmoothDistanceMarkerCurvesNeighbourThreshold;
            public double ConstructionCoreSizeIncrease;
            public BUGRepairGreenStateType BUGRepairGreenState = BUGRepairGreenStateType.Ok;

            /// <summary>Result of the last check for this part: FARRemoveReconstructionMaterialFromBlockError bits (0 = no problem).</summary>
            public int resultInt1;
        }

        /// <summary>A further stamp-out direction for the surface of one sub-part (or for the area inside a margin).</summary>
        [Serializable]
        public class RemoveMaterialPropertiesPart
        {
            public SurfaceType surfaceTypeRestriction;
            public Vec3 surfaceTypeRestrictionCenter = Vec3.NaN;
            /// <summary>A margin curve (world) that takes the place of the surface type restriction when given.</summary>
            public List<Vec3> partMarginInsteadOfSurfaceType;
            public Vec3 partAxis = Vec3.NaN;
            /// <summary>-1, 0 or 1: only the negative side, both sides, only the positive side of the axis.</summary>
            public int partAxisSignRestriction;
            public double additionalOffset;
        }

        /// <summary>Flags of CreateDistanceMarker beyond the marker type numbers 0, 1 and 2.</summary>
        public static class CreateDMOption
        {
            /// <summary>The kernel writes an HTML log of the construction (nothing is written here).</summary>
            public const int HTMLog = 4;
        }

        #endregion

        #region blanks and files

        /// <summary>A box blank of width (X), length (Y) and height (Z) centred at the origin.</summary>
        public static GreenBody CreateCuboidal(object viewer, double width, double length, double height, bool addToViewer)
        {
            var gb = new GreenBody(viewer);
            using (ViewerObject box = MeshFactoryDotNet.CreateBox(viewer, new ABox3(new Vec3(-width / 2, -length / 2, -height / 2), new Vec3(width / 2, length / 2, height / 2))))
                gb.CopyMeshFrom(box);
            gb.IsAddedToViewer = addToViewer;
            return gb;
        }

        /// <summary>A round blank (disk) of the radius and height along Z, centred at the origin.</summary>
        public static GreenBody CreateCircular(object viewer, double radius, double height, bool addToViewer)
        {
            if (!(radius > 0) || !(height > 0)) return null;
            var gb = new GreenBody(viewer);
            using (ViewerObject cyl = MeshFactoryDotNet.CreateCylinder(viewer, new Vec3(0, 0, -height / 2), Vec3.AxisZ, (float)radius, (float)height, RoundSegments(radius), 1, 0))
                gb.CopyMeshFrom(cyl);
            gb.IsAddedToViewer = addToViewer;
            return gb;
        }

        /// <summary>Segments around a circle so that the chord error stays below about 5 µm (at least 32).</summary>
        internal static int RoundSegments(double radius) =>
            radius > 0 ? Math.Max(32, Math.Min(1024, (int)Math.Ceiling(Math.PI / Math.Acos(Math.Max(-1, 1 - 0.005 / radius))))) : 32;

        /// <summary>
        /// A blank of the given height (Z, centred at z = 0) over the outline of the contour mesh seen along Z: its
        /// longest boundary when it is an open mesh, else the outline of its footprint. Null when no outline is found.
        /// </summary>
        public static GreenBody CreateFromContour(object viewer, ViewerObject contour, double height, bool addToViewer)
        {
            if (contour == null || contour.VertexCount < 3 || !(height > 0)) return null;
            var f = new KernelGeometry.Frame(Vec3.AxisZ);
            List<(double u, double v)> loop = null;
            MeshWay boundary = contour.TriangleCount > 0 ? MeshWay.GetLongestBoundary(contour) : null;
            if (boundary != null && boundary.Count >= 3)
                loop = boundary.Select(v => { Vec3 w = contour.ToWorld(v.Position); return (f.U(w), f.V(w)); }).ToList();
            else if (contour.TriangleCount > 0)
                loop = KernelGeometry.FootprintOutlines(new[] { contour }, f, 0, 600).OrderByDescending(KernelGeometry.Area).FirstOrDefault();
            else
                loop = contour.WorldPoints().Select(w => (f.U(w), f.V(w))).ToList();
            if (loop == null || loop.Count < 3 || Math.Abs(KernelGeometry.Area(loop)) <= 0) return null;
            if (KernelGeometry.Area(loop) < 0) loop.Reverse();
            var gb = new GreenBody(viewer);
            var (bottom, top) = KernelGeometry.AddWall(gb, loop, f, -height / 2, height / 2, FeatureLabel.Bottom, FeatureLabel.Top);
            KernelGeometry.AddCap(gb, bottom, false);
            KernelGeometry.AddCap(gb, top, true);
            gb.IsAddedToViewer = addToViewer;
            return gb;
        }

        /// <summary>
        /// Loads a blank or nesting file. The whole mesh is read also when only the metadata is asked for (the file
        /// formats here keep both together).
        /// </summary>
        public static GreenBody LoadFromFile(object viewer, string fileName, bool addToViewer, bool onlyLoadMetaData) =>
            new GreenBody(viewer, fileName, addToViewer);

        private static bool IsSupportSurface(int s) =>
            s == (int)SurfaceType.NestingSupport || s == (int)SurfaceType.NestingSupportDisconnectAfterMilling ||
            s == (int)SurfaceType.NestingSupportTopOrBottom || s == (int)SurfaceType.Support;

        /// <summary>
        /// What a nesting file holds: bit 1 a blank, bit 2 supports; 0 when the file cannot be read or holds neither.
        /// A blank is recognised by vertices of the blank surface type or by the blank's metadata, supports by
        /// vertices of a support surface type or by sub-objects of such a type.
        /// </summary>
        public static int IsNestedFileType(string fileName)
        {
            ViewerObject vo;
            // Any failure to read the file means it is no nesting file.
            try { vo = new ViewerObject(null, fileName); }
            catch (Exception) { return 0; }
            using (vo)
            {
                int res = 0;
                if (vo.vSurface.Any(s => s == (int)SurfaceType.MaterialBlock)) res |= 1;
                if (vo.vSurface.Any(IsSupportSurface)) res |= 2;
                foreach (KeyValuePair<string, string> kv in vo.GetMeshDataAsStrings())
                {
                    if (kv.Key.StartsWith("SubObject_MaterialBlockID", StringComparison.OrdinalIgnoreCase) ||
                        kv.Key.StartsWith("SubObject_MaterialDescriptor", StringComparison.OrdinalIgnoreCase) ||
                        kv.Key.StartsWith("SubObject_MaterialBlockLotNr", StringComparison.OrdinalIgnoreCase)) res |= 1;
                    if (kv.Key.StartsWith("SubObject_SurfaceType", StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(kv.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int s))
                    {
                        if (s == (int)SurfaceType.MaterialBlock) res |= 1;
                        if (IsSupportSurface(s)) res |= 2;
                    }
                }
                return res;
            }
        }

        /// <summary>
        /// When the mesh holds blank vertices (surface type MaterialBlock) beside others, as a nesting file does,
        /// removes the triangles that are not wholly blank, and with removeUnusedVertices the vertices left without
        /// triangles. Returns the number of removed triangles.
        /// </summary>
        public static int RemoveNonMaterialBlockSurfaceTypesIfNeeded(ViewerObject mb, bool removeUnusedVertices)
        {
            if (mb == null || mb.TriangleCount == 0) return 0;
            const int blank = (int)SurfaceType.MaterialBlock;
            if (!mb.vSurface.Any(s => s == blank) || mb.vSurface.All(s => s == blank)) return 0;
            var keep = new bool[mb.TriangleCount];
            int removed = 0;
            for (int t = 0; t < keep.Length; t++)
            {
                keep[t] = mb.vSurface[mb.tri[3 * t]] == blank && mb.vSurface[mb.tri[3 * t + 1]] == blank && mb.vSurface[mb.tri[3 * t + 2]] == blank;
                if (!keep[t]) removed++;
            }
            if (removed == 0) return 0;
            mb.Compact(keep, removeUnusedVertices ? null : Enumerable.Repeat(true, mb.VertexCount).ToArray());
            return removed;
        }

        #endregion

        #region nesting parts

        /// <summary>The index of a "SubObject_Name_N" key (N within the last four characters, as the module parses them), else -1.</summary>
        private static int SubObjectIndex(string key, out string stem)
        {
            stem = key;
            if (key == null || !key.StartsWith("SubObject_", StringComparison.OrdinalIgnoreCase)) return -1;
            int idx = key.LastIndexOf('_');
            if (idx < 10 || idx < key.Length - 5) return -1;
            if (!int.TryParse(key.Substring(idx + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int n)) return -1;
            stem = key.Substring(0, idx);
            return n;
        }

        /// <summary>The highest index among the numbered sub-object keys (-1 for none); unnumbered tells whether unnumbered ones exist.</summary>
        private static int HighestSubObjectIndex(ViewerObject vo, out bool unnumbered)
        {
            int highest = -1;
            unnumbered = false;
            foreach (string key in vo.GetMeshDataKeys())
            {
                if (key == "SubObject_Count") continue;
                int n = SubObjectIndex(key, out _);
                if (n >= 0) highest = Math.Max(highest, n);
                else if (key.StartsWith("SubObject_", StringComparison.OrdinalIgnoreCase)) unnumbered = true;
            }
            return highest;
        }

        /// <summary>
        /// Writes "SubObject_Count" when it is missing (or, with raiseTooSmallCount, smaller than the sub-object keys
        /// show): one more than the highest sub-object index among the keys, or 1 for an object with only unnumbered
        /// sub-object keys. Returns the count now stored (0 when there is none).
        /// </summary>
        public static int RecapitulateMissingSubObjectCount(ViewerObject vo, bool raiseTooSmallCount = false)
        {
            if (vo == null) return 0;
            int? stored = vo.GetMeshData_Int("SubObject_Count");
            int highest = HighestSubObjectIndex(vo, out bool unnumbered);
            int found = highest >= 0 ? highest + 1 : unnumbered ? 1 : 0;
            if ((!stored.HasValue || (raiseTooSmallCount && stored.Value < found)) && found > 0)
            {
                vo.SetMeshData_Int("SubObject_Count", found);
                return found;
            }
            return stored ?? 0;
        }

        /// <summary>
        /// One mesh from the parts, placed as in the world (identity placement), on the viewer of the first part. The
        /// metadata is taken over: numbered sub-object keys are renumbered after those of the parts before, so the
        /// sub-objects of all parts stay apart, and "SubObject_Count" is the sum of the parts' counts (stored, or
        /// found from the numbered keys); other keys come from the first part that has them. Null for no parts.
        /// </summary>
        public static ViewerObject MergeNestingParts(List<ViewerObject> parts, bool addToViewer = false)
        {
            List<ViewerObject> list = parts?.Where(p => p != null && !p.IsDisposedViewerObject).ToList();
            if (list == null || list.Count == 0) return null;
            var merged = new ViewerObject(list[0].Viewer);
            int offset = 0;
            foreach (ViewerObject part in list)
            {
                // A copy baked into world coordinates: its metadata points and directions move along.
                using (var copy = new ViewerObject())
                {
                    copy.CopyMeshFrom(part);
                    copy.MatrixToWorld = part.MatrixToWorld;
                    copy.ApplyTransformationToMesh();
                    int count = Math.Max(copy.GetMeshData_Int("SubObject_Count") ?? 0, HighestSubObjectIndex(copy, out _) + 1);
                    foreach (string key in copy.GetMeshDataKeys())
                    {
                        if (key == "SubObject_Count") continue;
                        int n = SubObjectIndex(key, out string stem);
                        string target = n >= 0 ? stem + "_" + (n + offset).ToString(CultureInfo.InvariantCulture) : key;
                        if (n >= 0 || !merged.meshData.ContainsKey(key)) merged.SetMeshData_FromMesh_For_Name(copy, key, target);
                    }
                    offset += count;
                    merged.Append(copy, false);
                }
            }
            if (offset > 0) merged.SetMeshData_Int("SubObject_Count", offset);
            merged.IsAddedToViewer = addToViewer;
            return merged;
        }

        /// <summary>Scales the part's mesh by factor about its location (world coordinates); the placement stays.</summary>
        public static void ScaleNestingPart(ViewerObject part, double factor)
        {
            if (part == null || !(factor > 0) || double.IsInfinity(factor) || factor == 1 || part.Location.isNaN_Or_Infinity) return;
            part.ApplyTransformationToMeshRelative(Matrix4.Scaling(factor, part.Location));
        }

        private static (Vec3, Vec3, Vec3) SortedCorners(Vec3 a, Vec3 b, Vec3 c)
        {
            int Cmp(Vec3 p, Vec3 q) => p.x != q.x ? p.x.CompareTo(q.x) : p.y != q.y ? p.y.CompareTo(q.y) : p.z.CompareTo(q.z);
            if (Cmp(a, b) > 0) { var t = a; a = b; b = t; }
            if (Cmp(b, c) > 0) { var t = b; b = c; c = t; }
            if (Cmp(a, b) > 0) { var t = a; a = b; b = t; }
            return (a, b, c);
        }

        /// <summary>
        /// Removes from mesh the triangles whose three corners (world positions, exactly) are those of a triangle of
        /// reference or of an earlier triangle of mesh itself. Returns the number of removed triangles.
        /// </summary>
        public static int RemoveExactlyDuplicateTriangles(ViewerObject reference, ViewerObject mesh)
        {
            if (mesh == null || mesh.TriangleCount == 0) return 0;
            var seen = new HashSet<(Vec3, Vec3, Vec3)>();
            if (reference != null && reference != mesh)
                for (int t = 0; t < reference.TriangleCount; t++)
                    seen.Add(SortedCorners(reference.ToWorld(reference.pos[reference.tri[3 * t]]), reference.ToWorld(reference.pos[reference.tri[3 * t + 1]]), reference.ToWorld(reference.pos[reference.tri[3 * t + 2]])));
            var keep = new bool[mesh.TriangleCount];
            int removed = 0;
            for (int t = 0; t < keep.Length; t++)
            {
                keep[t] = seen.Add(SortedCorners(mesh.ToWorld(mesh.pos[mesh.tri[3 * t]]), mesh.ToWorld(mesh.pos[mesh.tri[3 * t + 1]]), mesh.ToWorld(mesh.pos[mesh.tri[3 * t + 2]])));
                if (!keep[t]) removed++;
            }
            if (removed > 0) mesh.Compact(keep);
            return removed;
        }

        /// <summary>
        /// Grows the triangle marks in the low byte of the triangle features (margin numbers) by one ring: an
        /// unmarked triangle that shares an edge with marked ones takes the smallest of their marks. Returns the
        /// number of newly marked triangles.
        /// </summary>
        public static int TriangleFeatureGrowing(ViewerObject mesh)
        {
            if (mesh == null || mesh.TriangleCount == 0) return 0;
            int n = mesh.TriangleCount;
            var edgeOwners = new Dictionary<(int, int), List<int>>();
            for (int t = 0; t < n; t++)
                for (int k = 0; k < 3; k++)
                {
                    int a = mesh.tri[3 * t + k], b = mesh.tri[3 * t + (k + 1) % 3];
                    var e = (Math.Min(a, b), Math.Max(a, b));
                    if (!edgeOwners.TryGetValue(e, out List<int> l)) edgeOwners[e] = l = new List<int>(2);
                    l.Add(t);
                }
            byte Low(int t) => (byte)(mesh.tFeature[t] & 0xFF);
            var grown = new Dictionary<int, byte>();
            foreach (List<int> owners in edgeOwners.Values)
                foreach (int t in owners)
                {
                    if (Low(t) != 0) continue;
                    foreach (int o in owners)
                    {
                        byte m = Low(o);
                        if (m != 0 && (!grown.TryGetValue(t, out byte g) || m < g)) grown[t] = m;
                    }
                }
            foreach (var kv in grown) mesh.tFeature[kv.Key] = (mesh.tFeature[kv.Key] & 0xFFFFFF00u) | kv.Value;
            return grown.Count;
        }

        /// <summary>
        /// Marks the triangles for mesh output in the low byte of their features: 1 where all corners are of an
        /// implant geometry surface type, 2 where all are emergence profile (surface type or label); other triangles
        /// keep their value. Returns the number of marked triangles.
        /// </summary>
        public static int WriteSTLTriangleOutputFlagsForImplantGeometryAndEmergenceProfile(ViewerObject mesh)
        {
            if (mesh == null) return 0;
            bool Implant(int v)
            {
                var s = (SurfaceType)mesh.vSurface[v];
                return s == SurfaceType.ImplantGeometry || s == SurfaceType.ImplantGeometryAbstract || s == SurfaceType.ImplantGeometryFull || s == SurfaceType.TwoPieceImplantGeometry;
            }
            bool Emergence(int v) => mesh.vSurface[v] == (int)SurfaceType.EmergenceProfile || (mesh.vLabel[v] & (long)FeatureLabel.EmergenceProfile) != 0;
            int marked = 0;
            for (int t = 0; t < mesh.TriangleCount; t++)
            {
                int a = mesh.tri[3 * t], b = mesh.tri[3 * t + 1], c = mesh.tri[3 * t + 2];
                byte flag = Implant(a) && Implant(b) && Implant(c) ? (byte)1 : Emergence(a) && Emergence(b) && Emergence(c) ? (byte)2 : (byte)0;
                if (flag == 0) continue;
                mesh.tFeature[t] = (mesh.tFeature[t] & 0xFFFFFF00u) | flag;
                marked++;
            }
            return marked;
        }

        #endregion
    }
}
