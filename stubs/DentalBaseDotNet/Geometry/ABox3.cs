// Replacement for DentalBaseDotNet's ABox3 (the maker's geometry library): an axis-aligned box given by its min and max corners.
using System;

namespace DentalBaseDotNet
{
    /// <summary>Axis-aligned box [Min, Max]; it is empty when Min exceeds Max in any coordinate.</summary>
    [Serializable]
    public struct ABox3
    {
        public Vec3 Min, Max;

        public ABox3(Vec3 min, Vec3 max) { Min = min; Max = max; }

        public static ABox3 EmptyBox => new ABox3(new Vec3(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity),
                                                  new Vec3(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity));

        public bool IsEmpty => !(Min.x <= Max.x && Min.y <= Max.y && Min.z <= Max.z);
        public Vec3 Center => (Min + Max) * 0.5;
        /// <summary>Full size along X, Y and Z (Max - Min).</summary>
        public Vec3 Extends => Max - Min;

        /// <summary>The 8 corners; bit 0 of the index selects Max.x, bit 1 Max.y, bit 2 Max.z.</summary>
        public Vec3[] Corners
        {
            get
            {
                var c = new Vec3[8];
                for (int i = 0; i < 8; i++) c[i] = new Vec3((i & 1) == 0 ? Min.x : Max.x, (i & 2) == 0 ? Min.y : Max.y, (i & 4) == 0 ? Min.z : Max.z);
                return c;
            }
        }

        /// <summary>The face plane whose outward normal (±X, ±Y or ±Z) is closest to direction.</summary>
        public CPlane GetPlane(Vec3 direction)
        {
            int k = direction.Abs.MaxCoord;
            var n = Vec3.Zero;
            n[k] = direction[k] >= 0 ? 1 : -1;
            return new CPlane(n, n[k] > 0 ? Max : Min);
        }

        /// <summary>True when the two boxes overlap (touching counts).</summary>
        public bool Intersect(ABox3 b) =>
            !IsEmpty && !b.IsEmpty && Min.x <= b.Max.x && b.Min.x <= Max.x && Min.y <= b.Max.y && b.Min.y <= Max.y && Min.z <= b.Max.z && b.Min.z <= Max.z;

        /// <summary>The common part of both boxes (empty when they do not overlap).</summary>
        public ABox3 GetIntersection(ABox3 b) =>
            new ABox3(new Vec3(Math.Max(Min.x, b.Min.x), Math.Max(Min.y, b.Min.y), Math.Max(Min.z, b.Min.z)),
                      new Vec3(Math.Min(Max.x, b.Max.x), Math.Min(Max.y, b.Max.y), Math.Min(Max.z, b.Max.z)));

        /// <summary>Axis-aligned box around the transformed corners.</summary>
        public ABox3 GetTransformed(Matrix4 m)
        {
            if (IsEmpty) return this;
            ABox3 r = EmptyBox;
            foreach (Vec3 c in Corners) r.ExtendBy(m * c);
            return r;
        }

        /// <summary>The box grown by offset on every side.</summary>
        public ABox3 GetExtendedAxisLengthOffset(double offset) =>
            IsEmpty ? this : new ABox3(Min - new Vec3(offset, offset, offset), Max + new Vec3(offset, offset, offset));

        public void ExtendBy(Vec3 p)
        {
            Min = new Vec3(Math.Min(Min.x, p.x), Math.Min(Min.y, p.y), Math.Min(Min.z, p.z));
            Max = new Vec3(Math.Max(Max.x, p.x), Math.Max(Max.y, p.y), Math.Max(Max.z, p.z));
        }
        public void ExtendBy(ABox3 b)
        {
            if (b.IsEmpty) return;
            ExtendBy(b.Min);
            ExtendBy(b.Max);
        }

        /// <summary>Axis-aligned box around an oriented box.</summary>
        public static explicit operator ABox3(OBox3 b)
        {
            ABox3 r = EmptyBox;
            if (!b.IsEmpty) foreach (Vec3 c in b.Corners) r.ExtendBy(c);
            return r;
        }
    }
}
