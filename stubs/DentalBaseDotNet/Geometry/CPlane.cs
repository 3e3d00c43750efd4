// Replacement for DentalBaseDotNet's CPlane (the maker's geometry library): a plane with projection of points and vectors.
using System;
using System.Collections.Generic;

namespace DentalBaseDotNet
{
    /// <summary>The plane of points p with Normal·p = Distance; Normal is of unit length.</summary>
    [Serializable]
    public class CPlane
    {
        private Vec3 normal;
        private double distance;

        /// <summary>The plane z = 0.</summary>
        public CPlane() : this(Vec3.AxisZ, 0.0) { }
        /// <summary>The plane through the origin normal to normal.</summary>
        public CPlane(Vec3 normal) : this(normal, 0.0) { }
        /// <summary>The plane normal to normal at signed distance distance from the origin.</summary>
        public CPlane(Vec3 normal, double distance) { this.normal = normal.GetNormalized(); this.distance = distance; }
        /// <summary>The plane normal to normal through point.</summary>
        public CPlane(Vec3 normal, Vec3 point) { this.normal = normal.GetNormalized(); distance = this.normal.Dot(point); }

        public static CPlane ZPlane => new CPlane(Vec3.AxisZ, 0.0);

        public Vec3 Normal => normal;

        /// <summary>First in-plane unit vector: the world axis least aligned with Normal, projected into the plane (X for the z plane).</summary>
        public Vec3 BasisVector0
        {
            get
            {
                Vec3 a = normal.Abs;
                Vec3 axis = a.x <= a.y && a.x <= a.z ? Vec3.AxisX : (a.y <= a.z ? Vec3.AxisY : Vec3.AxisZ);
                return projectVector(axis).GetNormalized();
            }
        }
        /// <summary>Second in-plane unit vector, Normal × BasisVector0 (Y for the z plane).</summary>
        public Vec3 BasisVector1 => normal.Cross(BasisVector0);

        public Vec3 projectPoint(Vec3 p) => p - normal * (normal.Dot(p) - distance);
        public Vec3 projectVector(Vec3 v) => v - normal * normal.Dot(v);

        /// <summary>Signed distance of p, positive on the side Normal points to.</summary>
        public double GetDistance(Vec3 p) => normal.Dot(p) - distance;

        public CPlane GetTranslated(Vec3 t) => new CPlane(normal, distance + normal.Dot(t));

        public CPlane GetTransformed(Matrix4 m)
        {
            Vec3 n = m.Inverse().Transposed.MultDirMatrix(normal);
            return new CPlane(n, m * (normal * distance));
        }

        /// <summary>The same plane with the opposite normal.</summary>
        public static CPlane operator -(CPlane p) => new CPlane(-p.normal, -p.distance);

        /// <summary>
        /// Signed area of the closed polygon projected onto the plane normal to axis: positive when the
        /// points run counter-clockwise seen from the tip of axis.
        /// </summary>
        public static double CalculateProjectedPolygonOrientation(IList<Vec3> points, Vec3 axis)
        {
            if (points == null || points.Count < 3) return 0;
            Vec3 sum = Vec3.Zero, o = points[0];
            for (int i = 1; i + 1 < points.Count; i++) sum += (points[i] - o).Cross(points[i + 1] - o);
            return 0.5 * sum.Dot(axis.GetNormalized());
        }
    }
}
