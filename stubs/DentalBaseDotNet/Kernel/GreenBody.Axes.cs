// Replacement for DentalBaseDotNet's GreenBody (the maker's CAM kernel): estimates of machining and screw-channel axes from the geometry; stamping out, capping and segmenting are stand-ins.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalBaseDotNet
{
    public partial class GreenBody
    {
        /// <summary>
        /// The turn about world Z (through the origin) that lets a machine reach all the axes: a tilt of an axis within
        /// the XZ plane is made by the B axis (limit maxAngleB, radians), within the YZ plane by the A axis (maxAngleA),
        /// each limit less a safety of 0.5°. Turns are tried in steps of 0.5° from the smallest on; the first with the
        /// least excess of any tilt over its limit wins, so an already reachable set of axes is not turned. With
        /// preferSmallTurn a larger turn must be better by more than rounding noise. Matrix4.Zero when no axis is usable.
        /// </summary>
        public static Matrix4 TransformAxesForOptimalMachining(Vec3[] axes, double maxAngleB, double maxAngleA, bool preferSmallTurn)
        {
            List<Vec3> list = (axes ?? new Vec3[0]).Where(a => !a.isZeroVector && !a.isNaN_Or_Infinity).Select(a => a.GetNormalized()).ToList();
            if (list.Count == 0) return Matrix4.Zero;
            const double safety = 0.5 * Math.PI / 180;
            double limB = Math.Max(0, Math.Abs(maxAngleB) - safety), limA = Math.Max(0, Math.Abs(maxAngleA) - safety);
            double Excess(double turn)
            {
                double c = Math.Cos(turn), s = Math.Sin(turn), worst = 0;
                foreach (Vec3 a in list)
                {
                    double x = a.x * c - a.y * s, y = a.x * s + a.y * c;
                    worst = Math.Max(worst, Math.Max(Math.Abs(Math.Atan2(x, a.z)) - limB, Math.Abs(Math.Atan2(y, a.z)) - limA));
                }
                return Math.Max(0, worst);
            }
            double bestTurn = 0, bestExcess = Excess(0), noise = preferSmallTurn ? 1e-9 : 0;
            for (int step = 1; step < 720 && bestExcess > 0; step++)
            {
                // Turns ordered by size: +0.5°, -0.5°, +1°, -1°, ...
                double turn = (step + 1) / 2 * (Math.PI / 360) * (step % 2 == 1 ? 1 : -1);
                double excess = Excess(turn);
                if (excess < bestExcess - noise) { bestExcess = excess; bestTurn = turn; }
            }
            return Matrix4.Rotation(Vec3.AxisZ, bestTurn);
        }

        /// <summary>
        /// The direction of a screw channel (world, unit), turned to agree with reference when that is given. With the
        /// margin on the top and the one on the implant geometry it runs from the centre of the latter to the centre of
        /// the former; with one margin it is the normal of the margin's best-fit plane. Null when the margins are too
        /// short or degenerate.
        /// </summary>
        public static Vec3? EstimateScrewChannelDirection(ViewerObject mesh, Vec3 reference, MeshWay marginScrewOnTop, MeshWay marginScrewOnImplantGeometry = null)
        {
            List<Vec3> top = WayPoints(marginScrewOnTop), bottom = WayPoints(marginScrewOnImplantGeometry);
            Vec3 dir;
            if (top.Count >= 3 && bottom.Count >= 3) dir = Mean(top) - Mean(bottom);
            else if (top.Count >= 3) dir = PlaneNormal(top);
            else return null;
            if (dir.isZeroVector || dir.isNaN_Or_Infinity) return null;
            dir = dir.GetNormalized();
            if (!reference.isZeroVector && !reference.isNaN_Or_Infinity && dir.Dot(reference) < 0) dir = -dir;
            return dir;
        }

        private static List<Vec3> WayPoints(MeshWay way) =>
            way == null ? new List<Vec3>() : way.Where(v => !v.IsNull).Select(v => v.Mesh.ToWorld(v.Position)).ToList();

        private static Vec3 Mean(List<Vec3> pts)
        {
            Vec3 m = Vec3.Zero;
            foreach (Vec3 p in pts) m += p;
            return m / pts.Count;
        }

        /// <summary>Normal of the best-fit plane: the direction of least spread of the points.</summary>
        private static Vec3 PlaneNormal(List<Vec3> pts)
        {
            Vec3 mean = Mean(pts);
            var cov = Matrix4.Zero;
            foreach (Vec3 p in pts)
            {
                Vec3 d = p - mean;
                cov.m00 += d.x * d.x; cov.m01 += d.x * d.y; cov.m02 += d.x * d.z;
                cov.m11 += d.y * d.y; cov.m12 += d.y * d.z; cov.m22 += d.z * d.z;
            }
            cov.m10 = cov.m01; cov.m20 = cov.m02; cov.m21 = cov.m12;
            Matrix4.EigenSymmetric3(cov, out double[] values, out Vec3[] vectors);
            // A straight or point-like margin has no plane.
            return values[1] <= 1e-12 * Math.Max(values[0], 1e-300) ? Vec3.Zero : vectors[2];
        }
    }
}
