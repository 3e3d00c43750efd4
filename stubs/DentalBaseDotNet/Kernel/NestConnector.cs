// Replacement for DentalBaseDotNet's NestConnector (the maker's CAM kernel): support connectors as cylinders between two points; the kernel's collision-aware shaping (narrowing, drops, holder limits) is not rebuilt.
using System;
using System.Collections.Generic;

namespace DentalBaseDotNet
{
    /// <summary>
    /// Builds the pin (support connector) between two objects. Every connector is a closed cylinder from the start
    /// point to the end point (world coordinates, identity placement); the vertices of its start end carry
    /// Reconstruction3DExtraFlag1, those of its far end Reconstruction3DExtraFlag2, which is how the module finds
    /// the ends again. Null when the ends are missing, equal or the radius is not positive.
    /// </summary>
    public static class NestConnector
    {
        /// <summary>Settings of CreateCircular kept for the kernel's shaping; they do not change the cylinder here.</summary>
        [Serializable]
        public class CreateParameters
        {
            public double tryRadiusIncreaseOnFail = double.NaN;
            public int Flags;
            public Vec3 MachineAxisZ = Vec3.AxisZ;
            public double SingleHolderMaxCenterDistanceX = double.NaN;
            public double SingleHolderMaxCenterDistanceY = double.NaN;
            /// <summary>-1 when the start, 1 when the end lies on the single holder, 0 for neither.</summary>
            public int SingleHolderFromOrToCase;
            public Vec3 SingleHolderDirection = Vec3.NaN;
            public Vec3 SingleHolderMaxCenterPoint = Vec3.NaN;
        }

        /// <summary>Segments around a connector.</summary>
        private const int Segments = 24;

        private static ViewerObject Cylinder(ObjectPartInfo from, ObjectPartInfo to, double radius)
        {
            if (from == null || to == null || !(radius > 0) || double.IsInfinity(radius)) return null;
            Vec3 a = from.LocationGlobal, b = to.LocationGlobal;
            if (a.isNaN_Or_Infinity || b.isNaN_Or_Infinity) return null;
            double length = a.distanceTo(b);
            if (length <= 1e-6) return null;
            object viewer = from.ViewerObject?.Viewer ?? to.ViewerObject?.Viewer;
            return MeshFactoryDotNet.CreateCylinder(viewer, a, b - a, (float)radius, (float)length, Segments, 1, 0, 0,
                                                    FeatureLabel.Reconstruction3DExtraFlag1, FeatureLabel.Reconstruction3DExtraFlag2);
        }

        /// <summary>
        /// A connector of the radius from from to to. The labels and modes of the ends, the smaller radii allowed at
        /// each end, the stabilizer case and the parameters are the kernel's shaping and do not change it here.
        /// </summary>
        public static ViewerObject CreateCircular(ObjectPartInfo from, FeatureLabel fromPreMark, int modeFrom, ObjectPartInfo to, FeatureLabel toPreMark, int modeTo,
                                                  double radius, double smallerRadiusAllowedFrom, double smallerRadiusAllowedTo, bool flag, bool isStabilizerConnection,
                                                  CreateParameters parameters, AsyncOperationWatchDog watchDog = null)
        {
            if (watchDog != null && watchDog.CancellationPending) return null;
            return Cylinder(from, to, radius);
        }

        /// <summary>A connector of the radius from the point on the cylindrical part's curve (from) to to; the curve and its axis do not change it here.</summary>
        public static ViewerObject CreateCircularAroundCylindricalCurve(ObjectPartInfo from, List<Vec3> curve, Vec3 curveAxis, double stepLength, ObjectPartInfo to, double radius, bool flag) =>
            Cylinder(from, to, radius);

        /// <summary>A connector of the radius from from up to the point on the top border (to); the cone and cylinder lengths of the drop do not change it here.</summary>
        public static ViewerObject CreateDropToTopPlane(ObjectPartInfo from, FeatureLabel fromPreMark, int modeFrom, ObjectPartInfo to, FeatureLabel toPreMark, int modeTo,
                                                        double radius, bool flag1, bool flag2, bool toPlaneIsFromTop, double cylinderSidesLength, double coneAngle) =>
            Cylinder(from, to, radius);

        /// <summary>
        /// Prepares the border search on the part (its search structures) and tells whether there is a border to find:
        /// a vertex with the Margin label that is not Preparation, and usable start point and directions.
        /// </summary>
        public static bool FindBorderCheckPointPrepare(ViewerObject part, Vec3 startPoint, Vec3 supportDirection, Vec3 axisZ)
        {
            if (part == null || part.VertexCount == 0 || startPoint.isNaN_Or_Infinity || axisZ.isNaN_Or_Infinity || axisZ.isZeroVector || supportDirection.isNaN_Or_Infinity) return false;
            part.InitMeshAccelerators();
            for (int v = 0; v < part.VertexCount; v++)
                if (part.Accepts(v, FeatureLabel.Preparation, FeatureLabel.Margin)) return true;
            return false;
        }
    }
}
