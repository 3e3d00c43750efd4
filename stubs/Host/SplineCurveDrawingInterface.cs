// Stand-in for DentalBaseDotNet's SplineCurveDrawingInterface (an interactive spline in the viewer): the curve through the control points is computed (Catmull-Rom), nothing is shown.
using System;
using System.Collections.Generic;

namespace DentalBaseDotNet
{
    /// <summary>
    /// A curve through control points, sampled into render points. The stand-in has one curve (index 0): a Catmull-Rom
    /// spline through the points in the order added, closed when asked.
    /// </summary>
    public class SplineCurveDrawingInterface : IDisposable
    {
        const int PointsPerSegment = 16;

        private readonly List<Vec3> controlPoints = new List<Vec3>();
        private readonly List<Vec3> controlNormals = new List<Vec3>();
        private readonly List<Vec3> renderPoints = new List<Vec3>();

        /// <summary>viewer: where it would be drawn; closed: the curve returns to its first point; editable: the user may move points; degree is kept only.</summary>
        public SplineCurveDrawingInterface(Viewer viewer, bool closed, bool editable, int degree)
        {
            Viewer = viewer;
            Closed = closed;
            Editable = editable;
            Degree = degree;
        }

        public Viewer Viewer { get; private set; }
        public bool Closed { get; }
        public bool Editable { get; }
        public int Degree { get; }
        public IReadOnlyList<Vec3> ControlPoints => controlPoints;
        public IReadOnlyList<Vec3> RenderPoints => renderPoints;

        public void AddControlPoint(Vec3 point, Vec3 normal)
        {
            controlPoints.Add(point);
            controlNormals.Add(normal);
        }

        /// <summary>Samples the curve again from the control points.</summary>
        public void RecomputeRenderPoints()
        {
            renderPoints.Clear();
            int n = controlPoints.Count;
            if (n < 2)
            {
                renderPoints.AddRange(controlPoints);
                return;
            }
            int segments = Closed ? n : n - 1;
            Vec3 P(int i) => Closed ? controlPoints[((i % n) + n) % n] : controlPoints[Math.Max(0, Math.Min(n - 1, i))];
            for (int s = 0; s < segments; s++)
            {
                Vec3 p0 = P(s - 1), p1 = P(s), p2 = P(s + 1), p3 = P(s + 2);
                for (int k = 0; k < PointsPerSegment; k++)
                {
                    double t = (double)k / PointsPerSegment, t2 = t * t, t3 = t2 * t;
                    renderPoints.Add((p1 * 2 + (p2 - p0) * t + (p0 * 2 - p1 * 5 + p2 * 4 - p3) * t2 + (p1 * 3 - p0 - p2 * 3 + p3) * t3) * 0.5);
                }
            }
            if (!Closed) renderPoints.Add(controlPoints[n - 1]);
        }

        /// <summary>The render point nearest to point; both indexes stay -1 when there is none.</summary>
        public void GetNearestRenderPoint(Vec3 point, ref int curveIndex, ref int renderPointIndex)
        {
            double best = double.MaxValue;
            for (int i = 0; i < renderPoints.Count; i++)
            {
                double d = renderPoints[i].distanceTo(point);
                if (d < best) { best = d; curveIndex = 0; renderPointIndex = i; }
            }
        }

        /// <summary>The unit direction of the curve at a render point, from its neighbours; NaN when unknown.</summary>
        public Vec3 GetRenderPointTangentEstimation(int curveIndex, int renderPointIndex)
        {
            int n = renderPoints.Count;
            if (curveIndex != 0 || renderPointIndex < 0 || renderPointIndex >= n || n < 2) return Vec3.NaN;
            int before = renderPointIndex - 1, after = renderPointIndex + 1;
            if (Closed) { before = (before + n) % n; after %= n; }
            else { before = Math.Max(0, before); after = Math.Min(n - 1, after); }
            Vec3 d = renderPoints[after] - renderPoints[before];
            return d.isZeroVector ? Vec3.NaN : d.GetNormalized();
        }

        public void Dispose()
        {
            controlPoints.Clear();
            controlNormals.Clear();
            renderPoints.Clear();
            Viewer = null;
        }
    }
}
