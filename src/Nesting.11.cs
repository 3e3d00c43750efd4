/*
 * Finds the point on the material block where a support starting at a given surface point should
 * attach. The direction's vertical part is dropped, and a horizontal ray is cast from the start
 * point into the block. When that horizontal part is too short, it falls back to the block's
 * nearest point and re-casts toward it. A hit is accepted only if its vertex carries the block's
 * feature label and it lies horizontally apart from the start point.
 */
namespace DentalNesting
{
    using System;
    using System.Windows.Forms;
    using DentalBaseDotNet;
    using ExoNet;
    using DentalHelper = DentalHelperLib.DentalHelperLib;
    using DentalHelperLib;

    using Color = System.Drawing.Color;

    public partial class Nesting
        : System.IDisposable
        , INesting
    {
        /// <summary>
        /// Finds the point on the material block that a support starting at the given location should attach to.
        /// </summary>
        private DentalBaseDotNet.ObjectPartInfo FindNearestMaterialBlockForSupport(DentalBaseDotNet.ObjectPartInfo from, DentalBaseDotNet.Vec3 dir)
        {
            // Null is the failure result throughout, so callers must treat null as "no attachment
            // point".
            if (this.MaterialBlock == null || from == null || from.LocationGlobal.isNaN_Or_Infinity || from.NormalGlobal.isNaN_Or_Infinity) return null;

            DentalBaseDotNet.ViewerObject vo = from.ViewerObject;
            // Points already on the block get no support target.
            if (vo == this.MaterialBlock || vo is MaterialBlock) 
                return null;

            DentalBaseDotNet.Vertex Vertex = from.Vertex; 
            if (Vertex.IsNull) return null;

            DentalBaseDotNet.Vec3 _dir = dir;
            DentalBaseDotNet.Vec3 globVertLoca = from.LocationGlobal;

            // Only the horizontal part of dir is kept, e.g. dir (3,4,5) gives (3,4,0), length 5.
            DentalBaseDotNet.Vec3 flatDir = new DentalBaseDotNet.Vec3(_dir.x, _dir.y, 0);
            DentalBaseDotNet.CPlane plane = new DentalBaseDotNet.CPlane(new DentalBaseDotNet.Vec3(0, 0, 1), globVertLoca);
            DentalBaseDotNet.ObjectPartInfo materialBlock = null;

            // A vertical or invalid dir, e.g. (0,0,1) with flat length 0, cannot aim horizontally,
            // so this branch is taken.
            if (_dir.isNaN_Or_Infinity || flatDir.Length < 0.01) 
            {
                // -------------------------
                // fallback: nearest material block point first
                // -------------------------
                materialBlock = this.MaterialBlock.findNearestPoint(globVertLoca, double.MaxValue, (DentalBaseDotNet.FeatureLabel)(0), (DentalBaseDotNet.FeatureLabel)(4096)); // MaterialBlock FeatureLabel

                if (materialBlock == null) 
                    return null;

                DentalBaseDotNet.Vec3 d = materialBlock.LocationGlobal - globVertLoca;

                // If the nearest point is within 0.01, the nearest-point result is kept without
                // casting a ray.
                if (d.Length > 0.01) 
                {
                    DentalBaseDotNet.Ray ray0 = new DentalBaseDotNet.Ray(globVertLoca, d);
                    materialBlock = this.MaterialBlock.findRayIntersection(ray0, 0, 40);
                }
            }
            else 
            {
                // For example, (3,4,0) normalizes to (0.6,0.8,0), and the ray starts 0.1 along it.
                flatDir.Normalize();
                DentalBaseDotNet.Ray ray = new DentalBaseDotNet.Ray(globVertLoca + flatDir * 0.1, flatDir);
                materialBlock = this.MaterialBlock.findRayIntersection(ray, 0, 40);
            }

            if (materialBlock == null || materialBlock.Vertex.IsNull || !materialBlock.Vertex.FeatureLabelExists((DentalBaseDotNet.FeatureLabel)4096) // MaterialBlock FeatureLabel
            ) 
            {
                return null;
            }

            // Projecting onto the horizontal plane drops the height difference, so a hit straight
            // above or below the start point gives length near zero and is rejected.
            DentalBaseDotNet.Vec3 proj_onPlane = plane.projectVector(globVertLoca - materialBlock.LocationGlobal);
            if (proj_onPlane.Length <= +0.0001) return null;

            return materialBlock;
        }
    }
}
