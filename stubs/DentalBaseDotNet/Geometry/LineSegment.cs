// Replacement for DentalBaseDotNet's LineSegment (the maker's geometry library): the segment between two points.
using System;

namespace DentalBaseDotNet
{
    [Serializable]
    public struct LineSegment
    {
        public Vec3 Start, End;

        public LineSegment(Vec3 start, Vec3 end) { Start = start; End = end; }

        public double Length => Start.distanceTo(End);

        /// <summary>Nearest point to p on the segment, or on the whole line through Start and End when infiniteLine is set.</summary>
        public Vec3 nearestPoint(Vec3 p, bool infiniteLine = false)
        {
            Vec3 d = End - Start;
            double len2 = d.Dot(d);
            if (len2 == 0) return Start;
            double t = (p - Start).Dot(d) / len2;
            if (!infiniteLine) t = Math.Max(0, Math.Min(1, t));
            return Start + d * t;
        }

        /// <summary>Distance from p to the segment (or to the whole line when infiniteLine is set).</summary>
        public double distanceTo(Vec3 p, bool infiniteLine = false) => nearestPoint(p, infiniteLine).distanceTo(p);
    }
}
