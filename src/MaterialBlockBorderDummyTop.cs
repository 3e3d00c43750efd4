/*
 * Builds a collider for the top side of a material block and rebuilds it when the assigned block
 * changes. Update takes a plane origin at the top of the block's bounding box and lowers it by the
 * support-to-top distance. It then builds a green-body collider there, copies its mesh and
 * rebuilds the mesh accelerators. GetHit finds hits by casting a ray upward.
 */
namespace DentalNesting
{
    using System;
    using DentalBaseDotNet;

    [Serializable]
    public class MaterialBlockBorderDummyTop : MaterialBlockBorderDummy
    {

        public MaterialBlockBorderDummyTop(Nesting nesting, MaterialBlock mb) : base(nesting, mb)
        {
        }

        public override bool IsNestingCollider
        {
            get { return false; }
        }

        public override ObjectPartInfo GetHit(Vec3 from)
        {
            // The ray starts 1000 units below the point and searches the full range, so hits above
            // and below the point are both found.
            return this.findRayIntersection(new Ray(from - Vec3.AxisZ * 1000, 
                                Vec3.AxisZ), 0, double.MaxValue);
        }

        public override void InitializeDefaults()
        {
            base.InitializeDefaults();
            this.NameShort = "MaterialBlockBorderDummy_Top";
            SetMeshData_String("SubObject_TypeString", "MaterialBlockBorderDummy_Top");
        }

        public override void Update(MaterialBlock mb)
        {
            // The previous block is captured before base.Update, so the comparison uses the
            // earlier assignment.
            MaterialBlock oldMB = this.MaterialBlock;

            base.Update(mb);

            if(mb == oldMB)
            {
                return;
            }

            Vec3 o = Vec3.Zero;
            Vec3 d = Vec3.AxisZ;
            // The 300 by 300 size and the zero origin are used when the block is null or has no
            // triangles.
            double x = 300;
            double y = 300;

            if(mb != null && mb.TriangleCount > 0)
            {
                ABox3 bbox = mb.BoundingBox;
                x = bbox.Extends.x;
                y = bbox.Extends.y;
                // For example, a center z of 10 and an Extends.z of 20 give an origin z of 20.
                o = bbox.Center + Vec3.AxisZ * (bbox.Extends.z * 0.5);
            }

            double supp_top_from_top = GetNestingParameterOrDefault(NestingParam.SupportToTopDistanceFromTop);
            // A NaN parameter is treated as no offset.
            if (double.IsNaN(supp_top_from_top))
                supp_top_from_top = 0;
            if (supp_top_from_top != 0)
            {
                o = o - d * supp_top_from_top;
            }

            GreenBody green = GreenBody.CreateTopBorderColliderForGreenBody(Nesting.Scene, o, d, x, y);

            SetMeshFrom(green, true, true);
            green.Dispose();
            // This re-applies the short name and type string after the mesh is replaced.
            InitializeDefaults();

            InitMeshAccelerators();
        }
    }
}
