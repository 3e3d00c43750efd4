// Replacement for DentalBaseDotNet's GreenBody (the maker's CAM kernel): plain stand-ins for the CAM routines that are not rebuilt and for the render-effect helpers; stamping out, capping and segmenting are stand-ins.
using System.Collections.Generic;
using System.Drawing;

namespace DentalBaseDotNet
{
    // Each routine here stands in for a CAM kernel routine that is not rebuilt (mesh booleans, capping surfaces,
    // segmentation, stabilizer bodies, undercut analysis) or for the renderer. It changes nothing, returns an
    // empty result or NOT_SUPPORTED (NOTHING_TO_DO for the renderer, which draws nothing), so callers take their
    // own failure or fallback paths.
    public partial class GreenBody
    {
        /// <summary>Stand-in for the CAM kernel's stamping out (boolean subtraction of the parts along the axis): the blank stays unchanged.</summary>
        public static RetVal RemoveMaterial(ViewerObject blank, Vec3 stampOutAxis, List<RemoveMaterialProperties> parts, ViewerObject mergedCollider,
                                            List<ViewerObject> additionalColliders, bool algorithm3D) => RetVal.NOT_SUPPORTED;

        /// <summary>Stand-in for the CAM kernel's extraction of the stamped-out holes of a blank: none are found.</summary>
        public static List<ViewerObject> ExtractStampOuts(object viewer, ViewerObject blank, Vec3 topNormal) => new List<ViewerObject>();

        /// <summary>Stand-in for the CAM kernel's capping surface over a margin curve: an empty mesh on the viewer.</summary>
        public static ViewerObject CreateCapingSurface(object viewer, List<Vec3> curve, Vec3 axis, double tolerance = 0.1) => new ViewerObject(viewer);

        /// <summary>Stand-in for the CAM kernel's segmentation of an implant geometry: nothing is segmented, the ways and boxes stay as given.</summary>
        public static RetVal SegmentImplantGeometry(ViewerObject mesh, Vec3 screwCenter, Vec3 screwAxis, Vec3 implantAxis, List<Vec3> marginImplantGeometry,
                                                    List<Vec3> marginScrewOnImplantGeometry, List<Vec3> marginEmergenceProfile, bool flag,
                                                    MeshWay projectionOfImplantGeometry, MeshWay projectionOfScrewOnImplantGeometry, MeshWay projectionOfEmergenceProfile,
                                                    ref OBox3 implantBox, ref OBox3 occlusalBoxForScrew, ref OBox3 occlusalBoxForImplant) => RetVal.NOT_SUPPORTED;

        /// <summary>Stand-in for the CAM kernel's stabilizer body between the parts: none is built (null), so the caller takes its box.</summary>
        public static ViewerObject CreateStabilizer(ViewerObject reconstruction, Vec3 estimatedDirection, Vec3 directionSum, ViewerObject blank,
                                                    List<RemoveMaterialProperties> parts, Vec3 axis, double blockMinimumDistance, double maxConnectingHeight,
                                                    double minConnectingHeight, List<KeyValuePair<ViewerObject, ViewerObject>> supports, List<Vec3> innerPoints, ulong flags) => null;

        /// <summary>Stand-in for the CAM kernel's undercut analysis along the milling axis: nothing is analysed or shown.</summary>
        public static RetVal VisualizeUndercuts(ViewerObject reconstruction, Vec3 millingAxis, int direction, double maxDistance, RemoveMaterialProperties rmp,
                                                Color color, List<ViewerObject> ignoreObjects) => RetVal.NOT_SUPPORTED;

        /// <summary>Stand-in for the CAM kernel's undercut analysis by reachable angles: nothing is analysed or shown.</summary>
        public static RetVal VisualizeUndercutAngles(ViewerObject reconstruction, Vec3 axis, double anglesAllowedFromTop, int fourAxisAngleCorrection,
                                                     double anglesAllowedFromBottom, double maxDistance, Color color, List<ViewerObject> ignoreObjects) => RetVal.NOT_SUPPORTED;

        #region render effects (the renderer draws nothing here)

        public static RetVal UpdateCAMBlockRenderEffect(ViewerObject blank, List<ViewerObject> objects, List<ViewerObject> additional = null, int? contourFileEmbossingFlag = null) => RetVal.NOTHING_TO_DO;

        public static RetVal RemoveCAMBlockRenderEffect(ViewerObject blank, bool onlyForObjects, List<ViewerObject> objects = null) => RetVal.NOTHING_TO_DO;

        public static RetVal RemoveConstructionRenderEffect(ViewerObject blank, List<ViewerObject> objects) => RetVal.NOTHING_TO_DO;

        public static RetVal UpdateConstructionRenderEffectMaterialBlock(ViewerObject blank, ViewerObject blankMinusCollisionAreas, List<ViewerObject> objects,
                                                                        List<ViewerObject> additional, int outsideTextureWidth) => RetVal.NOTHING_TO_DO;

        #endregion
    }
}
