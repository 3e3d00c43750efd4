// Replacement for DentalBaseDotNet's OBox3 (the maker's geometry library): an oriented box with centre, unit axes and half lengths.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalBaseDotNet
{
    /// <summary>
    /// Oriented box: Center ± h0·u0 ± h1·u1 ± h2·u2 with a right-handed unit frame u0, u1, u2 and half
    /// lengths h0..h2. GetAxis(i) returns the half-axis vector h_i·u_i (twice its length is the size).
    /// The default value is the empty box. Partial so that builders over other DentalBaseDotNet types
    /// (such as a box around viewer objects) can live with those types.
    /// </summary>
    [Serializable]
    public partial struct OBox3
    {
        private Vec3 center, u0, u1, u2;
        private double h0, h1, h2;
        private bool isSet;

        /// <summary>Box around an axis-aligned box (empty when that is empty).</summary>
        public OBox3(ABox3 box) : this()
        {
            if (!box.IsEmpty) Set(box.Center, Vec3.AxisX, Vec3.AxisY, Vec3.AxisZ, box.Extends * 0.5);
        }

        /// <summary>Box from its centre and three half-axis vectors (edge direction times half the edge length).</summary>
        public OBox3(Vec3 center, Vec3 halfAxis0, Vec3 halfAxis1, Vec3 halfAxis2) : this()
        {
            Vec3 a0 = halfAxis0.GetNormalized(), a1 = halfAxis1.GetNormalized(), a2 = halfAxis2.GetNormalized();
            if (a0.isZeroVector) a0 = a1.Cross(a2).GetNormalized();
            if (a1.isZeroVector) a1 = a2.Cross(a0).GetNormalized();
            if (a2.isZeroVector) a2 = a0.Cross(a1).GetNormalized();
            if (a0.isZeroVector || a1.isZeroVector || a2.isZeroVector) { a0 = Vec3.AxisX; a1 = Vec3.AxisY; a2 = Vec3.AxisZ; }
            Set(center, a0, a1, a2, new Vec3(halfAxis0.Length, halfAxis1.Length, halfAxis2.Length));
        }

        /// <summary>
        /// Box around points: the principal-axis box and, for each principal axis, the box with the
        /// smallest footprint across that axis are compared, and the one of least volume is kept.
        /// </summary>
        public OBox3(IEnumerable<Vec3> points) : this()
        {
            List<Vec3> p = Valid(points);
            if (p.Count == 0) return;
            Vec3 mean = Vec3.Zero;
            foreach (Vec3 v in p) mean += v;
            mean /= p.Count;
            var cov = Matrix4.Zero;
            foreach (Vec3 v in p)
            {
                Vec3 d = v - mean;
                cov.m00 += d.x * d.x; cov.m01 += d.x * d.y; cov.m02 += d.x * d.z;
                cov.m11 += d.y * d.y; cov.m12 += d.y * d.z; cov.m22 += d.z * d.z;
            }
            cov.m10 = cov.m01; cov.m20 = cov.m02; cov.m21 = cov.m12;
            Matrix4.EigenSymmetric3(cov, out _, out Vec3[] e);
            Fit(p, e[0], e[1]);
            for (int k = 2; k >= 0; k--)
            {
                var b = new OBox3(p, e[k]);
                if (b.h0 * b.h1 * b.h2 < h0 * h1 * h2 - 1e-12 ||
                    (b.h0 * b.h1 * b.h2 <= h0 * h1 * h2 + 1e-12 && b.h0 * b.h1 + b.h1 * b.h2 + b.h0 * b.h2 < h0 * h1 + h1 * h2 + h0 * h2 - 1e-12))
                    this = b;
            }
        }

        /// <summary>Box around points with its third axis along axis and the smallest footprint across it.</summary>
        public OBox3(IEnumerable<Vec3> points, Vec3 axis) : this()
        {
            List<Vec3> p = Valid(points);
            if (p.Count == 0) return;
            Vec3 z = axis.GetNormalized();
            if (z.isZeroVector || z.isNaN_Or_Infinity) { this = new OBox3(p); return; }
            var plane = new CPlane(z);
            Vec3 e0 = plane.BasisVector0, e1 = plane.BasisVector1;
            Vec3 x = MinimumAreaDirection(p.Select(v => new Vec3(v.Dot(e0), v.Dot(e1), 0)).ToList());
            Vec3 a0 = e0 * x.x + e1 * x.y;
            Fit(p, a0, z.Cross(a0));
            if (h1 > h0) Set(center, u1, -u0, u2, new Vec3(h1, h0, h2));
        }

        /// <summary>Box around points in the frame with third axis axisZ and first axis axisX (made normal to axisZ).</summary>
        public OBox3(IEnumerable<Vec3> points, Vec3 axisZ, Vec3 axisX) : this()
        {
            List<Vec3> p = Valid(points);
            if (p.Count == 0) return;
            Vec3 z = axisZ.GetNormalized();
            if (z.isZeroVector || z.isNaN_Or_Infinity) z = Vec3.AxisZ;
            var plane = new CPlane(z);
            Vec3 x = plane.projectVector(axisX).GetNormalized();
            if (x.isZeroVector || x.isNaN_Or_Infinity) x = plane.BasisVector0;
            Fit(p, x, z.Cross(x));
        }

        /// <summary>Every axis-aligned box is an oriented box.</summary>
        public static implicit operator OBox3(ABox3 box) => new OBox3(box);

        public static OBox3 EmptyBox => new OBox3();
        public bool IsEmpty => !isSet;

        public Vec3 Center => center;
        /// <summary>Half lengths along axes 0, 1 and 2.</summary>
        public Vec3 AxisLengths => new Vec3(h0, h1, h2);

        /// <summary>Half-axis vector i (unit axis times half length).</summary>
        public Vec3 GetAxis(int i) => Unit(i) * Half(i);
        /// <summary>The half-axis vector most parallel to direction, pointing to its side.</summary>
        public Vec3 GetAxis(Vec3 direction)
        {
            int k = Closest(direction, out double sign);
            return GetAxis(k) * sign;
        }

        /// <summary>Maps the standard box [-1,1]^3 onto this box.</summary>
        public Matrix4 MatrixFromStandardBox => Matrix4.FromRows(u0 * h0, u1 * h1, u2 * h2, center);

        /// <summary>The 8 corners; bit 0 of the index selects +axis 0, bit 1 +axis 1, bit 2 +axis 2.</summary>
        public Vec3[] Corners
        {
            get
            {
                var c = new Vec3[8];
                for (int i = 0; i < 8; i++)
                    c[i] = center + u0 * ((i & 1) == 0 ? -h0 : h0) + u1 * ((i & 2) == 0 ? -h1 : h1) + u2 * ((i & 4) == 0 ? -h2 : h2);
                return c;
            }
        }

        /// <summary>The 12 edges between the corners.</summary>
        public LineSegment[] Edges
        {
            get
            {
                Vec3[] c = Corners;
                var e = new List<LineSegment>(12);
                for (int i = 0; i < 8; i++)
                    for (int bit = 1; bit < 8; bit <<= 1)
                        if ((i & bit) == 0) e.Add(new LineSegment(c[i], c[i | bit]));
                return e.ToArray();
            }
        }

        /// <summary>The face plane whose outward normal (±u0, ±u1 or ±u2) is closest to direction.</summary>
        public CPlane GetPlane(Vec3 direction)
        {
            int k = Closest(direction, out double sign);
            Vec3 n = Unit(k) * sign;
            return new CPlane(n, center + n * Half(k));
        }

        /// <summary>
        /// Nearest point of the box to p. A point inside is returned as it is, unless toSurface is set:
        /// then the nearest point on the boundary is returned.
        /// </summary>
        public Vec3 GetNearestPoint(Vec3 p, bool toSurface = false)
        {
            if (IsEmpty) return Vec3.NaN;
            Vec3 d = p - center, r = center;
            bool inside = true;
            int face = 0; double faceGap = double.MaxValue, faceSign = 1;
            for (int i = 0; i < 3; i++)
            {
                double t = d.Dot(Unit(i)), h = Half(i);
                if (t > h || t < -h) inside = false;
                double gap = h - Math.Abs(t);
                if (gap < faceGap) { faceGap = gap; face = i; faceSign = t >= 0 ? 1 : -1; }
                r += Unit(i) * Math.Max(-h, Math.Min(h, t));
            }
            if (inside && toSurface) r += Unit(face) * (faceSign * faceGap);
            return r;
        }

        /// <summary>Distance from p to GetNearestPoint(p, toSurface).</summary>
        public double DistanceTo(Vec3 p, bool toSurface = false) => GetNearestPoint(p, toSurface).distanceTo(p);

        /// <summary>Smallest and largest value of (q - origin)·direction over the box, direction normalised.</summary>
        public void GetSpan(Vec3 direction, out double min, out double max, Vec3 origin)
        {
            Vec3 d = direction.GetNormalized();
            double c = (center - origin).Dot(d);
            double r = Math.Abs(u0.Dot(d)) * h0 + Math.Abs(u1.Dot(d)) * h1 + Math.Abs(u2.Dot(d)) * h2;
            min = c - r;
            max = c + r;
        }

        /// <summary>
        /// Grows the box, keeping its axes. With relative set, v is a shift: the side the shift points to
        /// is pushed out by it (the box then holds itself and its copy moved by v). Otherwise v is a point to include.
        /// </summary>
        public void ExtendBy(Vec3 v, bool relative = false)
        {
            if (relative)
            {
                if (IsEmpty) return;
                Vec3 lo = -AxisLengths, hi = AxisLengths;
                for (int i = 0; i < 3; i++) { double s = v.Dot(Unit(i)); if (s > 0) hi[i] += s; else lo[i] += s; }
                SetRange(lo, hi);
                return;
            }
            if (IsEmpty) { Set(v, Vec3.AxisX, Vec3.AxisY, Vec3.AxisZ, Vec3.Zero); return; }
            Include(new[] { v });
        }

        /// <summary>Grows the box to hold box. The axes are kept unless recomputeAxes is set (then a new box is fitted around both boxes' corners).</summary>
        public void ExtendBy(OBox3 box, bool recomputeAxes = false)
        {
            if (box.IsEmpty) return;
            if (IsEmpty) { this = box; return; }
            if (recomputeAxes) this = new OBox3(Corners.Concat(box.Corners));
            else Include(box.Corners);
        }

        /// <summary>Adds offsets.x, .y and .z to the half lengths of axes 0, 1 and 2 (not below zero).</summary>
        public void ExtendAxisLengthOffset(Vec3 offsets)
        {
            if (IsEmpty) return;
            h0 = Math.Max(0, h0 + offsets.x); h1 = Math.Max(0, h1 + offsets.y); h2 = Math.Max(0, h2 + offsets.z);
        }
        public OBox3 GetExtendedAxisLengthOffset(double offset) => GetExtendedAxisLengthOffset(offset, offset, offset);
        public OBox3 GetExtendedAxisLengthOffset(double offset0, double offset1, double offset2)
        {
            OBox3 b = this;
            b.ExtendAxisLengthOffset(new Vec3(offset0, offset1, offset2));
            return b;
        }

        /// <summary>The box scaled about its centre.</summary>
        public OBox3 GetScaled(double factor) => GetScaled(new Vec3(factor, factor, factor));
        /// <summary>The box with half lengths 0, 1 and 2 scaled by factors.x, .y and .z about its centre.</summary>
        public OBox3 GetScaled(Vec3 factors)
        {
            OBox3 b = this;
            if (!IsEmpty) { b.h0 = Math.Abs(h0 * factors.x); b.h1 = Math.Abs(h1 * factors.y); b.h2 = Math.Abs(h2 * factors.z); }
            return b;
        }

        /// <summary>The box mapped by m (the half-axis vectors are transformed as directions).</summary>
        public OBox3 GetTransformed(Matrix4 m)
        {
            if (IsEmpty) return this;
            Vec3 a0 = m.MultDirMatrix(u0), a1 = m.MultDirMatrix(u1), a2 = m.MultDirMatrix(u2);
            OBox3 b = this;
            b.Set(m * center, a0.GetNormalized(), a1.GetNormalized(), a2.GetNormalized(), new Vec3(a0.Length * h0, a1.Length * h1, a2.Length * h2));
            return b;
        }

        /// <summary>True when the two boxes overlap (separating axis test; touching counts).</summary>
        public bool Intersect(OBox3 b)
        {
            if (IsEmpty || b.IsEmpty) return false;
            Vec3 d = b.center - center;
            var axes = new List<Vec3> { u0, u1, u2, b.u0, b.u1, b.u2 };
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    Vec3 c = Unit(i).Cross(b.Unit(j));
                    if (c.Length > 1e-9) axes.Add(c.GetNormalized());
                }
            foreach (Vec3 a in axes)
            {
                double ra = Math.Abs(u0.Dot(a)) * h0 + Math.Abs(u1.Dot(a)) * h1 + Math.Abs(u2.Dot(a)) * h2;
                double rb = Math.Abs(b.u0.Dot(a)) * b.h0 + Math.Abs(b.u1.Dot(a)) * b.h1 + Math.Abs(b.u2.Dot(a)) * b.h2;
                if (Math.Abs(d.Dot(a)) > ra + rb + 1e-12) return false;
            }
            return true;
        }

        /// <summary>
        /// Clips the ray parameter interval [tMin, tMax] (t along the unit ray direction) to the part inside
        /// the box; false (interval unchanged) when the ray misses the box within it.
        /// </summary>
        public bool IntersectRay(Ray ray, ref double tMin, ref double tMax)
        {
            if (IsEmpty) return false;
            double lo = tMin, hi = tMax;
            Vec3 o = ray.Origin - center;
            for (int i = 0; i < 3; i++)
            {
                double p = o.Dot(Unit(i)), dir = ray.Direction.Dot(Unit(i)), h = Half(i);
                if (Math.Abs(dir) < 1e-15)
                {
                    if (p < -h || p > h) return false;
                    continue;
                }
                double t1 = (-h - p) / dir, t2 = (h - p) / dir;
                if (t1 > t2) { double t = t1; t1 = t2; t2 = t; }
                lo = Math.Max(lo, t1); hi = Math.Min(hi, t2);
                if (lo > hi) return false;
            }
            tMin = lo; tMax = hi;
            return true;
        }

        /// <summary>
        /// Entry and exit parameters (t along the unit ray direction, from 0 on) of the ray in the box;
        /// false when it misses. maxT limits the search.
        /// </summary>
        public bool IntersectRay(Ray ray, out double tMin, out double tMax, double maxT = double.MaxValue)
        {
            tMin = 0; tMax = maxT;
            return IntersectRay(ray, ref tMin, ref tMax);
        }

        private Vec3 Unit(int i) => i == 0 ? u0 : i == 1 ? u1 : u2;
        private double Half(int i) => i == 0 ? h0 : i == 1 ? h1 : h2;

        private int Closest(Vec3 direction, out double sign)
        {
            int k = 0; double best = -1;
            for (int i = 0; i < 3; i++) { double a = Math.Abs(direction.Dot(Unit(i))); if (a > best) { best = a; k = i; } }
            sign = direction.Dot(Unit(k)) >= 0 ? 1 : -1;
            return k;
        }

        private void Set(Vec3 c, Vec3 a0, Vec3 a1, Vec3 a2, Vec3 half)
        {
            center = c; u0 = a0; u1 = a1; u2 = a2;
            h0 = Math.Abs(half.x); h1 = Math.Abs(half.y); h2 = Math.Abs(half.z);
            isSet = true;
        }

        /// <summary>Sets the box to the coordinate ranges lo..hi along the current axes, measured from the current centre.</summary>
        private void SetRange(Vec3 lo, Vec3 hi)
        {
            Vec3 mid = (lo + hi) * 0.5;
            Set(center + u0 * mid.x + u1 * mid.y + u2 * mid.z, u0, u1, u2, (hi - lo) * 0.5);
        }

        /// <summary>Grows the box along its current axes to hold the points.</summary>
        private void Include(IEnumerable<Vec3> points)
        {
            Vec3 lo = -AxisLengths, hi = AxisLengths;
            foreach (Vec3 p in points)
                for (int i = 0; i < 3; i++)
                {
                    double t = (p - center).Dot(Unit(i));
                    lo[i] = Math.Min(lo[i], t); hi[i] = Math.Max(hi[i], t);
                }
            SetRange(lo, hi);
        }

        /// <summary>Sets the box to hold points in the frame (a0, a1, a0 × a1).</summary>
        private void Fit(List<Vec3> points, Vec3 a0, Vec3 a1)
        {
            a0 = a0.GetNormalized();
            a1 = (a1 - a0 * a1.Dot(a0)).GetNormalized();
            Set(points[0], a0, a1, a0.Cross(a1), Vec3.Zero);
            Include(points);
        }

        private static List<Vec3> Valid(IEnumerable<Vec3> points) =>
            points == null ? new List<Vec3>() : points.Where(v => !v.isNaN_Or_Infinity).ToList();

        /// <summary>Unit direction (x, y) of the first edge of the smallest-area rectangle around 2D points (z ignored).</summary>
        private static Vec3 MinimumAreaDirection(List<Vec3> pts)
        {
            // convex hull (monotone chain)
            var s = pts.OrderBy(p => p.x).ThenBy(p => p.y).ToList();
            var hull = new List<Vec3>();
            for (int pass = 0; pass < 2; pass++)
            {
                int start = hull.Count;
                foreach (Vec3 p in s)
                {
                    while (hull.Count >= start + 2 && (hull[hull.Count - 1] - hull[hull.Count - 2]).Cross(p - hull[hull.Count - 2]).z <= 0)
                        hull.RemoveAt(hull.Count - 1);
                    hull.Add(p);
                }
                hull.RemoveAt(hull.Count - 1);
                s.Reverse();
            }
            Vec3 best = Vec3.AxisX;
            double bestArea = double.MaxValue;
            for (int i = 0; i < hull.Count; i++)
            {
                Vec3 e = (hull[(i + 1) % hull.Count] - hull[i]).GetNormalized();
                if (e.isZeroVector) continue;
                Vec3 n = new Vec3(-e.y, e.x, 0);
                double a0 = double.MaxValue, a1 = double.MinValue, b0 = double.MaxValue, b1 = double.MinValue;
                foreach (Vec3 p in hull)
                {
                    double a = p.Dot(e), b = p.Dot(n);
                    a0 = Math.Min(a0, a); a1 = Math.Max(a1, a); b0 = Math.Min(b0, b); b1 = Math.Max(b1, b);
                }
                double area = (a1 - a0) * (b1 - b0);
                if (area < bestArea - 1e-12) { bestArea = area; best = e; }
            }
            return best;
        }
    }
}
