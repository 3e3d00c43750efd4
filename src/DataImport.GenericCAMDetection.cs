/*
 * Sets an integer flag enabling nesting generic CAM auto-detection on a reconstruction's mesh and
 * each indexed sub-object, optionally resetting surface labels to default first.
 */
using DentalData;
using DentalHelperLib;

namespace DentalNesting {
	public partial class DataImport {

		public static void ActivateNestingGenericCAMAutoDetection(Reconstruction rec, bool resetSurfaceTypesNow) {
			if (rec == null)
				return;
			if (resetSurfaceTypesNow)
				rec.SetSurfaceLabelToMesh(DentalBaseDotNet.SurfaceType.DEFAULT);
			rec.SetMeshData_Int("SubObject_NestingGenericCAMAutoDetection", 1);
			// A missing count means zero, so only the mesh-level flag gets set.
			int subobjectCount = rec.GetMeshData_Int("SubObject_Count") ?? 0;
			for (int i=0; i<subobjectCount; ++i)
				rec.SetMeshData_Int("SubObject_NestingGenericCAMAutoDetection_" + i.ToString(), 1);
		}
	}
} // namespace DentalNesting
