// Replacement for DentalBaseDotNet's Ray (the maker's geometry library): a half-line from an origin along a unit direction.
using System;

namespace DentalBaseDotNet
{
    /// <summary>Points Origin + t·Direction for t ≥ 0; the direction is normalised, so t is a distance.</summary>
    [Serializable]
    public struct Ray
    {
        public Vec3 Origin, Direction;

        public Ray(Vec3 origin, Vec3 direction) { Origin = origin; Direction = direction.GetNormalized(); }

        /// <summary>True for a finite origin and a finite, non-zero direction.</summary>
        public bool isValid => !Origin.isNaN_Or_Infinity && !Direction.isNaN_Or_Infinity && !Direction.isZeroVector;

        /// <summary>Where the ray meets plane (t ≥ 0); false, leaving intersection unchanged, when it runs parallel or away.</summary>
        public bool Intersect(CPlane plane, ref Vec3 intersection)
        {
            if (plane == null || !isValid) return false;
            double denom = plane.Normal.Dot(Direction);
            if (Math.Abs(denom) < 1e-15) return false;
            double t = -plane.GetDistance(Origin) / denom;
            if (t < 0 || double.IsNaN(t)) return false;
            intersection = Origin + Direction * t;
            return true;
        }
    }
}
