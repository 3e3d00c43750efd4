// Replacement for DentalBaseDotNet's GreenBody (the maker's CAM kernel): distance markers around parts and the free material of a blank, built from raster footprints; stamping out, capping and segmenting are stand-ins.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalBaseDotNet
{
    public partial class GreenBody
    {
        /// <summary>Cells along the longer side of a marker's footprint raster.</summary>
        private const int MarkerRasterCells = 500;

        /// <summary>
        /// The distance marker of rmp.MaterialToRemove: its footprint seen along rmp.StampOutAxisWorld, grown by
        /// rmp.MaterialEmptySpace, as a band (wall) along the axis. The band spans the box along the axis, or the
        /// part itself when the box is empty; it is open at both ends, its bottom ring carries HorzEdgeBot (and
        /// FeatureValue_DistanceMarkerBoundaryV0), its top ring HorzEdgeTop (and ...V1). The footprint is a raster with
        /// cells of 1/500 of its size (at least 0.01), so the band lies up to about a cell outside the exact offset.
        /// The marker carries the part's placement: its vertices are in the part's local coordinates. Side angle,
        /// Z offset, the sub-part directions and the smoothing settings do not change it here, nor do the type flags.
        /// Null when there is no part.
        /// </summary>
        public static ViewerObject CreateDistanceMarker(RemoveMaterialProperties rmp, OBox3 box, int typeOfMarkerFlags, bool addToViewer = false)
        {
            ViewerObject part = rmp?.MaterialToRemove;
            if (part == null || part.TriangleCount == 0) return null;
            Vec3 axis = rmp.StampOutAxisWorld.isZeroVector || rmp.StampOutAxisWorld.isNaN_Or_Infinity ? Vec3.AxisZ : rmp.StampOutAxisWorld;
            var f = new KernelGeometry.Frame(axis);
            double offset = double.IsNaN(rmp.MaterialEmptySpace) ? 0 : Math.Max(0, rmp.MaterialEmptySpace);
            double s0, s1;
            if (!box.IsEmpty) box.GetSpan(f.Axis, out s0, out s1, Vec3.Zero);
            else
            {
                s0 = double.MaxValue; s1 = double.MinValue;
                foreach (Vec3 w in part.WorldPoints()) { double s = f.S(w); s0 = Math.Min(s0, s); s1 = Math.Max(s1, s); }
            }
            if (!(s1 > s0)) { s0 -= 0.5; s1 += 0.5; }
            var marker = new ViewerObject(part.Viewer) { Name = "DistanceMarker" };
            marker.MatrixToWorld = part.MatrixToWorld;
            foreach (var loop in KernelGeometry.FootprintOutlines(new[] { part }, f, offset, MarkerRasterCells))
                KernelGeometry.AddWall(marker, loop, f, s0, s1, FeatureLabel.HorzEdgeBot | FeatureLabel.FeatureValue_DistanceMarkerBoundaryV0,
                                       FeatureLabel.HorzEdgeTop | FeatureLabel.FeatureValue_DistanceMarkerBoundaryV1);
            marker.SetMeshData_Direction("NestingDistanceMarker_StampOutAxis", f.Axis, true, true);
            marker.SetMeshData_Double("NestingDistanceMarker_OffsetXY", offset);
            marker.IsAddedToViewer = addToViewer;
            return marker;
        }

        /// <summary>
        /// A distance marker from stored containment curves (world coordinates): the band between the bottom and the
        /// top curve, both resampled to the same number of points by arc length (edges of at least minEdgeLength when
        /// that is positive), turned counter-clockwise about the axis and aligned at their nearest points. Labels as
        /// for CreateDistanceMarker; the marker is placed at identity. The box and the flags do not change it.
        /// </summary>
        public static ViewerObject CreateDistanceMarkerFromCurves(object viewer, List<Vec3> top, List<Vec3> bottom, Vec3 axis, OBox3 box, int typeOfMarkerFlags, bool addToViewer, double minEdgeLength)
        {
            List<Vec3> t = CleanCurve(top), b = CleanCurve(bottom);
            if (t.Count < 3 || b.Count < 3) return null;
            Vec3 ax = axis.isZeroVector || axis.isNaN_Or_Infinity ? Vec3.AxisZ : axis.GetNormalized();
            if (CPlane.CalculateProjectedPolygonOrientation(t, ax) < 0) t.Reverse();
            if (CPlane.CalculateProjectedPolygonOrientation(b, ax) < 0) b.Reverse();
            int n = Math.Max(t.Count, b.Count);
            if (minEdgeLength > 0) n = Math.Max(3, Math.Min(n, (int)(Math.Min(Perimeter(t), Perimeter(b)) / minEdgeLength)));
            t = Resample(t, n); b = Resample(b, n);
            int shift = 0; double best = double.MaxValue;
            for (int i = 0; i < n; i++) { double d = b[i].distanceTo(t[0]); if (d < best) { best = d; shift = i; } }
            b = b.Skip(shift).Concat(b.Take(shift)).ToList();
            var marker = new ViewerObject(viewer) { Name = "DistanceMarker" };
            var bottomLabel = (long)(FeatureLabel.HorzEdgeBot | FeatureLabel.FeatureValue_DistanceMarkerBoundaryV0);
            var topLabel = (long)(FeatureLabel.HorzEdgeTop | FeatureLabel.FeatureValue_DistanceMarkerBoundaryV1);
            foreach (Vec3 p in b) marker.AddVertex(p, bottomLabel);
            foreach (Vec3 p in t) marker.AddVertex(p, topLabel);
            // Bottom below top along the axis: the counter-clockwise rings then give an outward wall.
            bool flip = b.Sum(p => p.Dot(ax)) > t.Sum(p => p.Dot(ax));
            for (int i = 0; i < n; i++)
            {
                int k = (i + 1) % n;
                if (!flip) { marker.AddTriangle(i, k, n + k); marker.AddTriangle(i, n + k, n + i); }
                else { marker.AddTriangle(i, n + k, k); marker.AddTriangle(i, n + i, n + k); }
            }
            marker.Touch(true, false, true);
            marker.SetMeshData_Direction("NestingDistanceMarker_StampOutAxis", ax, true, true);
            marker.IsAddedToViewer = addToViewer;
            return marker;
        }

        private static List<Vec3> CleanCurve(List<Vec3> curve)
        {
            var res = new List<Vec3>();
            if (curve == null) return res;
            foreach (Vec3 p in curve)
                if (!p.isNaN_Or_Infinity && (res.Count == 0 || res[res.Count - 1].distanceTo(p) > 1e-9)) res.Add(p);
            if (res.Count > 1 && res[0].distanceTo(res[res.Count - 1]) <= 1e-9) res.RemoveAt(res.Count - 1);
            return res;
        }

        private static double Perimeter(List<Vec3> loop)
        {
            double l = 0;
            for (int i = 0; i < loop.Count; i++) l += loop[i].distanceTo(loop[(i + 1) % loop.Count]);
            return l;
        }

        /// <summary>n points at equal arc length along the closed curve, starting at its first point.</summary>
        private static List<Vec3> Resample(List<Vec3> loop, int n)
        {
            double total = Perimeter(loop), step = total / n;
            var res = new List<Vec3>(n) { loop[0] };
            int seg = 0; double segStart = 0;
            for (int k = 1; k < n; k++)
            {
                double at = k * step;
                while (seg < loop.Count - 1 && segStart + loop[seg].distanceTo(loop[seg + 1]) < at) { segStart += loop[seg].distanceTo(loop[seg + 1]); seg++; }
                Vec3 a = loop[seg], b = loop[(seg + 1) % loop.Count];
                double len = a.distanceTo(b);
                res.Add(len <= 0 ? a : a + (b - a) * ((at - segStart) / len));
            }
            return res;
        }

        /// <summary>
        /// Removes the triangles of the marker that lie wholly outside the blank's outline seen along axisZ (none of
        /// their corners has blank material on its line along the axis). The mode does not change it here. Returns the
        /// number of removed triangles.
        /// </summary>
        public static int TrimDistanceMarkerOpenCurveMeshIntoMaterialBlock(ViewerObject marker, ViewerObject blank, Vec3 axisZ, int mode)
        {
            if (marker == null || marker.TriangleCount == 0 || blank == null || blank.TriangleCount == 0) return 0;
            Vec3 axis = axisZ.isZeroVector || axisZ.isNaN_Or_Infinity ? Vec3.AxisZ : axisZ.GetNormalized();
            var over = new bool[marker.VertexCount];
            for (int v = 0; v < over.Length; v++) over[v] = KernelGeometry.LineCrossings(blank, marker.ToWorld(marker.pos[v]), axis).Count > 0;
            var keep = new bool[marker.TriangleCount];
            int removed = 0;
            for (int t = 0; t < keep.Length; t++)
            {
                keep[t] = over[marker.tri[3 * t]] || over[marker.tri[3 * t + 1]] || over[marker.tri[3 * t + 2]];
                if (!keep[t]) removed++;
            }
            if (removed > 0) marker.Compact(keep);
            return removed;
        }

        /// <summary>
        /// Free area (mm²) of the blank seen along the axis (Z when not given): the area of the blank's footprint,
        /// where stamped-out holes leave no material, less the footprints of the given parts and colliders. Estimated
        /// on a raster of at most 256 cells along a side. NaN for an empty blank.
        /// </summary>
        public static double EstimateFreeMaterial2D(ViewerObject blank, List<ViewerObject> parts = null, List<ViewerObject> colliders = null, Vec3? axis = null)
        {
            if (blank == null || blank.TriangleCount == 0) return double.NaN;
            Vec3 ax = axis ?? Vec3.AxisZ;
            var f = new KernelGeometry.Frame(ax.isZeroVector || ax.isNaN_Or_Infinity ? Vec3.AxisZ : ax);
            double uMin = double.MaxValue, uMax = double.MinValue, vMin = double.MaxValue, vMax = double.MinValue;
            foreach (Vec3 w in blank.WorldPoints())
            {
                double u = f.U(w), v = f.V(w);
                uMin = Math.Min(uMin, u); uMax = Math.Max(uMax, u); vMin = Math.Min(vMin, v); vMax = Math.Max(vMax, v);
            }
            var material = new KernelGeometry.Raster(uMin, uMax, vMin, vMax, 0, 256, 1e-6);
            material.MarkMesh(blank, f, false);
            var used = new KernelGeometry.Raster(uMin, uMax, vMin, vMax, 0, 256, 1e-6);
            foreach (ViewerObject o in (parts ?? new List<ViewerObject>()).Concat(colliders ?? new List<ViewerObject>()))
                if (o != null && o != blank && o.TriangleCount > 0) used.MarkMesh(o, f, false);
            int free = 0;
            for (int i = 0; i < material.Cells.Length; i++) if (material.Cells[i] && !used.Cells[i]) free++;
            return free * material.CellArea;
        }
    }
}
