// Replacement for DentalBaseDotNet's GreenBody (the maker's CAM kernel): mesh collisions, inside tests, colliders around the blank and checks of parts against it; stamping out, capping and segmenting are stand-ins.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace DentalBaseDotNet
{
    public partial class GreenBody
    {
        #region collision tests

        /// <summary>
        /// True when the surfaces of the two meshes meet in world coordinates (touching counts): triangle against
        /// triangle over both meshes' bounding-volume trees. A mesh lying wholly inside the other does not meet it.
        /// </summary>
        public static bool intersect(ViewerObject objA, ViewerObject objB) => KernelGeometry.MeshesIntersect(objA, objB);

        /// <summary>True when the ray starts inside the closed mesh: it crosses the surface an odd number of times.</summary>
        public static bool startsInside(Ray ray, ViewerObject obj) =>
            ray.isValid && obj != null && obj.TriangleCount > 0 && obj.findRayIntersections(ray).Count % 2 == 1;

        /// <summary>
        /// Counts the vertices of the marker (a distance marker) that are in collision, and stops counting once the
        /// count exceeds maxCount. A vertex is in collision when it lies inside one of the colliders (ray parity normal
        /// to the axis, which also closes bands open along the axis), or, with a blank given, when the vertex moved by
        /// axisOffset along the axis lies outside the blank's outline seen along the axis; an axisOffset of
        /// double.MaxValue (or any beyond 1e300) switches the blank test off. When no vertex collides, surfaces of
        /// marker and a collider that still cross count as one collision. With visualize 0 or above the colliding
        /// vertices get HighlightFeatureLabel (the others lose it); -1 leaves the marker untouched.
        /// </summary>
        public static int VisualizeFastAndLazyCollision(ViewerObject marker, Vec3 stampOutAxis, ViewerObject blank, double axisOffset,
                                                        List<ViewerObject> colliders = null, int visualize = 0, int maxCount = int.MaxValue)
        {
            if (marker == null || marker.VertexCount == 0) return 0;
            Vec3 axis = stampOutAxis.isZeroVector || stampOutAxis.isNaN_Or_Infinity ? Vec3.AxisZ : stampOutAxis.GetNormalized();
            Vec3 across = KernelGeometry.ParityDirection(axis);
            bool blankTest = blank != null && blank.TriangleCount > 0 && !double.IsNaN(axisOffset) && Math.Abs(axisOffset) < 1e300;
            ABox3 markerBox = marker.BoundingBox;
            List<ViewerObject> near = (colliders ?? new List<ViewerObject>())
                .Where(c => c != null && c != marker && !c.IsDisposedViewerObject && c.TriangleCount > 0 && markerBox.Intersect(c.BoundingBox)).ToList();
            int count = 0;
            for (int v = 0; v < marker.VertexCount && count <= maxCount; v++)
            {
                Vec3 p = marker.ToWorld(marker.pos[v]);
                bool hit = near.Any(c => KernelGeometry.IsInside(c, p, across));
                if (!hit && blankTest) hit = KernelGeometry.LineCrossings(blank, p + axis * axisOffset, axis).Count == 0;
                if (hit) count++;
                if (visualize >= 0)
                {
                    if (hit) marker.vLabel[v] |= (long)FeatureLabel.HighlightFeatureLabel;
                    else marker.vLabel[v] &= ~(long)FeatureLabel.HighlightFeatureLabel;
                }
            }
            if (count == 0 && near.Any(c => intersect(marker, c))) count = 1;
            return count;
        }

        /// <summary>
        /// Checks each part against the blank before stamping out and stores the result in its resultInt1
        /// (FARRemoveReconstructionMaterialFromBlockError bits): UnsupportedDistance for a vertex outside the blank's
        /// outline seen along the part's stamp-out axis or a part meeting the merged colliders; FreeSpace for a vertex
        /// beyond the blank along that axis or a part meeting the already used blank space. Bit 1 of flags switches the
        /// blank tests off; parts with ignoreMissingMaterial are not checked. The forbidden-area mask is not evaluated
        /// here (its mapping onto the blank is the viewer's). With visualize not 0 the part's vertices get texture
        /// coordinate x 0 (fine), 0.5 (free space) or 1 (unsupported). Returns 1 when any part has a problem, else 0.
        /// </summary>
        public static int VisualizePointsOutsideBlock(ViewerObject blank, int flags, List<RemoveMaterialProperties> parts, int visualize,
                                                      ViewerObject usedBlankSpace, ViewerObject mergedCollider, Bitmap forbiddenAreaMask, ViewerObject optionalErrorMarker)
        {
            if (parts == null) return 0;
            const int freeSpace = (int)FARRemoveReconstructionMaterialFromBlockError.FreeSpace, unsupported = (int)FARRemoveReconstructionMaterialFromBlockError.UnsupportedDistance;
            bool blankTests = (flags & 1) == 0 && blank != null && blank.TriangleCount > 0;
            int res = 0;
            foreach (RemoveMaterialProperties rmp in parts.Where(x => x != null))
            {
                rmp.resultInt1 = 0;
                ViewerObject part = rmp.MaterialToRemove;
                if (part == null || part.TriangleCount == 0 || rmp.ignoreMissingMaterial) continue;
                Vec3 axis = rmp.StampOutAxisWorld.isZeroVector || rmp.StampOutAxisWorld.isNaN_Or_Infinity ? Vec3.AxisZ : rmp.StampOutAxisWorld.GetNormalized();
                int result = 0;
                for (int v = 0; v < part.VertexCount; v++)
                {
                    int mark = 0;
                    if (blankTests)
                    {
                        List<double> t = KernelGeometry.LineCrossings(blank, part.ToWorld(part.pos[v]), axis);
                        if (t.Count == 0) mark = unsupported;
                        else if (0 < t[0] - KernelGeometry.Tolerance || 0 > t[t.Count - 1] + KernelGeometry.Tolerance) mark = freeSpace;
                    }
                    result |= mark;
                    if (visualize != 0) { Vertex vx = part.GetVertexAt(v); vx.TextureCoord = new Vec3(mark == 0 ? 0 : mark == freeSpace ? 0.5 : 1, 0, 0); }
                }
                if (mergedCollider != null && mergedCollider != part && intersect(part, mergedCollider)) result |= unsupported;
                if (usedBlankSpace != null && usedBlankSpace != part && intersect(part, usedBlankSpace)) result |= freeSpace;
                rmp.resultInt1 = result;
                if (result != 0) res = 1;
            }
            return res;
        }

        #endregion

        #region colliders

        /// <summary>
        /// The collision border of a round blank (radius, height along Z, centred at the origin): a closed ring from
        /// sizeInside inside the rim to sizeOutside outside it, over the blank's height.
        /// </summary>
        public static ViewerObject CreateCircularBorderCollider(object viewer, double radius, double height, double sizeInside, double sizeOutside, bool addToViewer = false)
        {
            double rIn = Math.Max(0, radius - (double.IsNaN(sizeInside) ? 0 : sizeInside)), rOut = radius + (double.IsNaN(sizeOutside) ? 0 : Math.Max(0, sizeOutside));
            if (!(rOut > rIn) || !(height > 0)) return null;
            var vo = new ViewerObject(viewer);
            var f = new KernelGeometry.Frame(Vec3.AxisZ);
            int n = RoundSegments(rOut);
            var outer = Enumerable.Range(0, n).Select(i => (rOut * Math.Cos(2 * Math.PI * i / n), rOut * Math.Sin(2 * Math.PI * i / n))).ToList();
            var (ob, ot) = KernelGeometry.AddWall(vo, outer, f, -height / 2, height / 2, FeatureLabel.Bottom, FeatureLabel.Top);
            if (rIn <= 0)
            {
                KernelGeometry.AddCap(vo, ob, false);
                KernelGeometry.AddCap(vo, ot, true);
            }
            else
            {
                // The inner wall runs clockwise, so it faces the centre; the annuli between the rings close the ring.
                var inner = Enumerable.Range(0, n).Select(i => (rIn * Math.Cos(-2 * Math.PI * i / n), rIn * Math.Sin(-2 * Math.PI * i / n))).ToList();
                var (ib, it) = KernelGeometry.AddWall(vo, inner, f, -height / 2, height / 2, FeatureLabel.Bottom, FeatureLabel.Top);
                for (int i = 0; i < n; i++)
                {
                    // Outer vertex i sits at angle +i, inner vertex (n - i) % n at the same angle.
                    int k = (i + 1) % n, ii = (n - i) % n, ik = (n - k) % n;
                    vo.AddTriangle(ot[i], ot[k], it[ik]); vo.AddTriangle(ot[i], it[ik], it[ii]);
                    vo.AddTriangle(ob[i], ib[ik], ob[k]); vo.AddTriangle(ob[i], ib[ii], ib[ik]);
                }
                vo.Touch(true, false, true);
            }
            vo.IsAddedToViewer = addToViewer;
            return vo;
        }

        /// <summary>
        /// The collision border of a blank of any shape: its outline seen along Z, from sizeInside inside it to
        /// sizeOutside outside it, as two walls over the blank's height (the outer one facing out, the inner one facing
        /// the blank's inside). The outline comes from a raster of the blank's footprint (cells of at most 1/600 of its
        /// size). Null when the blank is empty or nothing is left between the walls.
        /// </summary>
        public static ViewerObject CreateArbitraryBorderCollider(object viewer, ViewerObject blank, double sizeInside, double sizeOutside, bool addToViewer = false)
        {
            if (blank == null || blank.TriangleCount == 0) return null;
            var f = new KernelGeometry.Frame(Vec3.AxisZ);
            double inside = double.IsNaN(sizeInside) ? 0 : Math.Max(0, sizeInside), outside = double.IsNaN(sizeOutside) ? 0 : Math.Max(0, sizeOutside);
            if (inside + outside <= 0) return null;
            ABox3 box = blank.BoundingBox;
            List<List<(double u, double v)>> outer = KernelGeometry.FootprintOutlines(new[] { blank }, f, outside, 600);
            var vo = new ViewerObject(viewer);
            foreach (var loop in outer) KernelGeometry.AddWall(vo, loop, f, box.Min.z, box.Max.z, FeatureLabel.Bottom, FeatureLabel.Top);
            if (inside > 0)
            {
                List<List<(double u, double v)>> inner = KernelGeometry.FootprintOutlines(new[] { blank }, f, -inside, 600);
                foreach (var loop in inner)
                {
                    var reversed = loop.AsEnumerable().Reverse().ToList();
                    KernelGeometry.AddWall(vo, reversed, f, box.Min.z, box.Max.z, FeatureLabel.Bottom, FeatureLabel.Top);
                }
            }
            if (vo.TriangleCount == 0) { vo.Dispose(); return null; }
            vo.IsAddedToViewer = addToViewer;
            return vo;
        }

        /// <summary>A flat rectangle centred at origin facing along normal, sizeX along world X and sizeY across it (both projected into its plane).</summary>
        public static GreenBody CreateTopBorderColliderForGreenBody(object viewer, Vec3 origin, Vec3 normal, double sizeX, double sizeY)
        {
            Vec3 n = normal.isZeroVector || normal.isNaN_Or_Infinity ? Vec3.AxisZ : normal.GetNormalized();
            var plane = new CPlane(n);
            Vec3 ex = plane.projectVector(Vec3.AxisX).GetNormalized();
            if (ex.isZeroVector) ex = plane.BasisVector0;
            Vec3 ey = n.Cross(ex);
            var gb = new GreenBody(viewer);
            int a = gb.AddVertex(origin - ex * (sizeX / 2) - ey * (sizeY / 2)), b = gb.AddVertex(origin + ex * (sizeX / 2) - ey * (sizeY / 2));
            int c = gb.AddVertex(origin + ex * (sizeX / 2) + ey * (sizeY / 2)), d = gb.AddVertex(origin - ex * (sizeX / 2) + ey * (sizeY / 2));
            gb.AddTriangle(a, b, c);
            gb.AddTriangle(a, c, d);
            gb.Touch(true, false, true);
            return gb;
        }

        #endregion
    }
}
