// Replacement for DentalBaseDotNet's GreenBody (the maker's CAM kernel): the open area of a holder clamp and the mesh points that lie in it; stamping out, capping and segmenting are stand-ins.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace DentalBaseDotNet
{
    public partial class GreenBody
    {
        /// <summary>
        /// The area a holder clamp leaves open for milling: the polygon through the inner points (start, middle, end)
        /// and back through the outer points (end, middle, start), seen along the machine Z axis. A mesh point lies in
        /// the area when its projection does. The filter sizes, the distance marker offset of the outer points and the
        /// additional start and end points on the part are kept but do not change the area here.
        /// </summary>
        [Serializable]
        public class HolderClampOpenAreaDefinition
        {
            public Vec3 InnerPointStart = Vec3.NaN, InnerPointMiddle = Vec3.NaN, InnerPointEnd = Vec3.NaN;
            public Vec3 OuterPointStart = Vec3.NaN, OuterPointMiddle = Vec3.NaN, OuterPointEnd = Vec3.NaN;
            public Vec3 MachineAxisZ = Vec3.AxisZ;
            public ViewerObject HolderCollisionObject;
            public ViewerObject MaterialBlock;
            /// <summary>The label MarkPointsInMeshThatAreInAllowedOpenArea gave last (kept by the module).</summary>
            public FeatureLabel CachedFeatureLabelToMarkPointsInMeshThatAreInAllowedOpenArea;
            public Vec3 AdditionalStartPointOnRecoOrNaN = Vec3.NaN, AdditionalEndPointOnRecoOrNaN = Vec3.NaN;
            public bool AdditionalStartOrEndPointConsidered;
            public double FilterSizeA, FilterSizeB, FilterSizeC;
            public double OuterPointDistanceMarkerOffset;

            private KernelGeometry.Frame Frame => new KernelGeometry.Frame(MachineAxisZ);

            /// <summary>The area's polygon in the frame of the machine Z axis; null when a point is missing.</summary>
            private List<(double u, double v)> Polygon()
            {
                Vec3[] pts = { InnerPointStart, InnerPointMiddle, InnerPointEnd, OuterPointEnd, OuterPointMiddle, OuterPointStart };
                if (pts.Any(p => p.isNaN_Or_Infinity)) return null;
                KernelGeometry.Frame f = Frame;
                var poly = pts.Select(p => (f.U(p), f.V(p))).ToList();
                return Math.Abs(KernelGeometry.Area(poly)) > 0 ? poly : null;
            }

            /// <summary>Per vertex of mesh: whether it lies in the open area (world coordinates); null without an area.</summary>
            private bool[] Inside(ViewerObject mesh)
            {
                List<(double u, double v)> poly = Polygon();
                if (poly == null || mesh == null) return null;
                KernelGeometry.Frame f = Frame;
                var res = new bool[mesh.VertexCount];
                for (int v = 0; v < res.Length; v++)
                {
                    Vec3 w = mesh.ToWorld(mesh.pos[v]);
                    res[v] = KernelGeometry.PointInPolygon(poly, (f.U(w), f.V(w)));
                }
                return res;
            }

            /// <summary>
            /// Gives label to the vertices of mesh in the open area (clearing it elsewhere when clearFirst is set);
            /// returns their number, or -1 without a complete area. The last flag does not change the marking here.
            /// </summary>
            public int MarkPointsInMeshThatAreInAllowedOpenArea(ViewerObject mesh, FeatureLabel label, bool clearFirst, bool visualize)
            {
                bool[] inside = Inside(mesh);
                if (inside == null) return -1;
                int count = 0;
                for (int v = 0; v < inside.Length; v++)
                {
                    if (inside[v]) { mesh.vLabel[v] |= (long)label; count++; }
                    else if (clearFirst) mesh.vLabel[v] &= ~(long)label;
                }
                CachedFeatureLabelToMarkPointsInMeshThatAreInAllowedOpenArea = label;
                return count;
            }

            /// <summary>The vertex of mesh in the open area nearest to p (world); null when none lies in it.</summary>
            public Vec3? SnapPointToAllowedOpenArea(ViewerObject mesh, Vec3 p)
            {
                bool[] inside = Inside(mesh);
                if (inside == null || p.isNaN_Or_Infinity) return null;
                Vec3? best = null; double bestD = double.MaxValue;
                for (int v = 0; v < inside.Length; v++)
                {
                    if (!inside[v]) continue;
                    Vec3 w = mesh.ToWorld(mesh.pos[v]);
                    double d = w.distanceTo(p);
                    if (d < bestD) { bestD = d; best = w; }
                }
                return best;
            }

            /// <summary>The triangles of mesh whose corners all lie in the open area, as a new object placed like mesh; null without an area.</summary>
            public ViewerObject ExtractPointsInMeshThatAreInAllowedOpenAreaAsForMillingOutput(ViewerObject mesh)
            {
                bool[] inside = Inside(mesh);
                if (inside == null) return null;
                var part = new ViewerObject(mesh.Viewer);
                part.MatrixToWorld = mesh.MatrixToWorld;
                var map = new Dictionary<int, int>();
                int Map(int v) => map.TryGetValue(v, out int n) ? n : (map[v] = part.AddVertexFrom(mesh, v, mesh.pos[v]));
                for (int t = 0; t < mesh.TriangleCount; t++)
                {
                    int a = mesh.tri[3 * t], b = mesh.tri[3 * t + 1], c = mesh.tri[3 * t + 2];
                    if (inside[a] && inside[b] && inside[c]) part.AddTriangle(Map(a), Map(b), Map(c), mesh.tFeature[t]);
                }
                part.Touch(true, false, true);
                return part;
            }

            /// <summary>
            /// Shows the area on mesh through texture coordinates (x 1 in the area, 0 outside); the renderer that would
            /// colour them is not there, so the colours are not used. NOTHING_TO_DO without a complete area.
            /// </summary>
            public RetVal VisualizePointsInMeshThatAreInAllowedOpenArea(ViewerObject mesh, bool flag1, bool flag2, Color impossibleArea, Color possibleAreaAndUsed, Color possibleAreaButAvoided)
            {
                bool[] inside = Inside(mesh);
                if (inside == null) return RetVal.NOTHING_TO_DO;
                for (int v = 0; v < inside.Length; v++) mesh.vTex[v] = new Vec3(inside[v] ? 1 : 0, 0, 0);
                return RetVal.OK;
            }
        }
    }
}
