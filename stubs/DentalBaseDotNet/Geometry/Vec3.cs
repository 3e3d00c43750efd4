// Replacement for DentalBaseDotNet's Vec3 (the maker's geometry library): a 3D vector with real arithmetic.
using System;
using System.Globalization;

namespace DentalBaseDotNet
{
    [Serializable]
    public struct Vec3
    {
        /// <summary>Lengths at or below this count as zero (isZeroVector; normalising leaves such vectors unchanged).</summary>
        internal const double ZeroLength = 1e-12;

        public double x, y, z;

        public Vec3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

        public static Vec3 Zero => new Vec3(0, 0, 0);
        public static Vec3 AxisX => new Vec3(1, 0, 0);
        public static Vec3 AxisY => new Vec3(0, 1, 0);
        public static Vec3 AxisZ => new Vec3(0, 0, 1);
        public static Vec3 NaN => new Vec3(double.NaN, double.NaN, double.NaN);

        public double this[int i]
        {
            get { switch (i) { case 0: return x; case 1: return y; case 2: return z; default: throw new IndexOutOfRangeException(); } }
            set { switch (i) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new IndexOutOfRangeException(); } }
        }

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vec3 operator +(Vec3 a, double d) => new Vec3(a.x + d, a.y + d, a.z + d);
        public static Vec3 operator -(Vec3 a, double d) => new Vec3(a.x - d, a.y - d, a.z - d);
        public static Vec3 operator -(Vec3 a) => new Vec3(-a.x, -a.y, -a.z);
        public static Vec3 operator *(Vec3 a, double s) => new Vec3(a.x * s, a.y * s, a.z * s);
        public static Vec3 operator *(double s, Vec3 a) => new Vec3(a.x * s, a.y * s, a.z * s);
        public static Vec3 operator /(Vec3 a, double s) => new Vec3(a.x / s, a.y / s, a.z / s);
        public static bool operator ==(Vec3 a, Vec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vec3 a, Vec3 b) => !(a == b);

        // Compound assignments spelled as method calls by some callers.
        public void op_AdditionAssignment(Vec3 v) => this += v;
        public void op_DivisionAssignment(double s) => this /= s;

        public override bool Equals(object obj) => obj is Vec3 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() * 397) ^ (z.GetHashCode() * 7919);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", x, y, z);

        public double Dot(Vec3 v) => x * v.x + y * v.y + z * v.z;
        public Vec3 Cross(Vec3 v) => new Vec3(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x);

        public double Length => Math.Sqrt(x * x + y * y + z * z);
        public double GetLength() => Length;
        public double LengthXY => Math.Sqrt(x * x + y * y);
        public double GetLengthXY() => LengthXY;
        public double distanceTo(Vec3 p) => (this - p).Length;

        /// <summary>Scales this vector to unit length; a zero vector stays zero.</summary>
        public void Normalize()
        {
            double l = Length;
            if (l > ZeroLength) { x /= l; y /= l; z /= l; }
        }
        public Vec3 GetNormalized() { Vec3 v = this; v.Normalize(); return v; }
        /// <summary>The unit vector, with the original length in length.</summary>
        public Vec3 GetNormalized(out double length) { length = Length; return GetNormalized(); }

        public bool isZeroVector => x * x + y * y + z * z <= ZeroLength * ZeroLength;
        public bool isNaN_Or_Infinity => double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(z) || double.IsInfinity(x) || double.IsInfinity(y) || double.IsInfinity(z);

        public bool isEqual(Vec3 v) => this == v;
        public bool isEqual_SinglePrecision(Vec3 v) => IsNear(v, 1e-6);
        public bool isAlmostEqual_SinglePrecision(Vec3 v) => IsNear(v, 1e-4);
        private bool IsNear(Vec3 v, double relTol)
        {
            double tol = relTol * Math.Max(1.0, Math.Max(Math.Max(Math.Abs(x), Math.Abs(y)), Math.Max(Math.Abs(z), Math.Max(Math.Max(Math.Abs(v.x), Math.Abs(v.y)), Math.Abs(v.z)))));
            return Math.Abs(x - v.x) <= tol && Math.Abs(y - v.y) <= tol && Math.Abs(z - v.z) <= tol;
        }

        public Vec3 Abs => new Vec3(Math.Abs(x), Math.Abs(y), Math.Abs(z));
        /// <summary>Index (0..2) of the largest coordinate.</summary>
        public int MaxCoord => x >= y ? (x >= z ? 0 : 2) : (y >= z ? 1 : 2);
        /// <summary>Index (0..2) of the smallest coordinate.</summary>
        public int MinCoord => x <= y ? (x <= z ? 0 : 2) : (y <= z ? 1 : 2);

        public static Vec3 Copy(Vec3 v) => v;

        /// <summary>Component of this vector perpendicular to the given normal.</summary>
        public Vec3 ProjectThisVectorOnPlaneWithGivenNormal(Vec3 normal)
        {
            Vec3 n = normal.GetNormalized();
            return this - n * Dot(n);
        }

        /// <summary>
        /// Limits this point so that its offset from reference, measured along direction, lies within
        /// [-maxDistance, maxDistance]; the other components are kept. Returns the signed distance the
        /// point was moved along direction (0 when it was within the limit).
        /// </summary>
        public double ClampToMaximumDistanceFromInDirection(Vec3 direction, Vec3 reference, double maxDistance)
        {
            Vec3 d = direction.GetNormalized();
            if (d.isZeroVector || d.isNaN_Or_Infinity || double.IsNaN(maxDistance)) return 0;
            double t = (this - reference).Dot(d);
            double c = Math.Max(-maxDistance, Math.Min(maxDistance, t));
            this += d * (c - t);
            return c - t;
        }

        /// <summary>
        /// Angle in radians (-pi..pi) that turns this vector onto other about axis, both first flattened
        /// into the plane normal to axis; positive when the turn is counter-clockwise seen from the tip of axis.
        /// </summary>
        public double CalculateInnerAngleRightHandedSigned(Vec3 other, Vec3 axis)
        {
            Vec3 n = axis.GetNormalized();
            Vec3 a = this - n * Dot(n), b = other - n * other.Dot(n);
            return Math.Atan2(a.Cross(b).Dot(n), a.Dot(b));
        }
    }
}
