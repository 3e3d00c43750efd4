/*
 * Builds the cap meshes that close an implant screw channel, saves each one as an STL file and
 * records its path on the part, and appends point blocks to an MDW text builder.
 * CreateCapingSurfacesForImplant has two routes. When the screw-channel descriptor holds at least
 * two sub-object margins, it builds caps straight from those margin loops. Otherwise it finds the
 * channel faces on the reconstruction by feature labels, extracts them, and closes their boundary
 * loops with disks. ProcessNewSimulationFile merges a generated simulation mesh into a target STL,
 * and the two Write methods append START/END point blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows;
using System.Xml.Serialization;

using DentalNesting;
using DentalConfig;
using DentalData;
using DentalBaseDotNet;

namespace DentalNesting.InterOp.MDW
{
    public partial class NestingToMDW : System.IDisposable
    {
        #region Caps
        /// <summary>
        /// Returns false when the channel direction is unusable or a mesh lookup finds nothing. It
        /// throws when a cap saves badly or is empty, and throws UserBreakException once
        /// _KillReceived is set. The ref lists are outputs, and each is assigned only on the route
        /// and branch that builds its cap. Every file is named capFileNameBase + "_" + a two-letter
        /// suffix. The part is updated as the caps are written, so a thrown exception can leave the
        /// earlier cap paths already set.
        /// </summary>
        protected bool CreateCapingSurfacesForImplant(
            string mainDirectory,
            string outputDirectory,
            Part part,
            Reconstruction rec,
            ScrewChannelDescriptor sDesc,
            string capFileNameBase,
            ref List<Vec3> prepMargin,
            bool reloadExisting,
            ref List<Vec3> out_SB,
            ref List<Vec3> out_SM,
            ref List<Vec3> out_ST,
            ref List<Vec3> out_SE,
            ref List<Vec3> out_SA)
        {
            // The implant direction orients the bottom and middle caps and the old route's
            // bounding boxes, so a NaN, infinite or zero vector ends the method before anything is
            // written.
            Vec3 direction = sDesc.DirectionOfImplantGeometryScrewChannel;
            if (direction.isNaN_Or_Infinity || direction.isZeroVector)
                return false;

            // The angulated direction is used for the arrow-body cap, the top cap and the
            // top-margin rays. It falls back to the plain direction when the channel is not
            // angulated or the angulated vector is invalid.
            Vec3 directionAngulated = sDesc.IsAngulated ? sDesc.DirectionAngulated : direction;
            if (directionAngulated.isNaN_Or_Infinity || directionAngulated.isZeroVector)
            {
                directionAngulated = direction;
            }

            // The new route needs at least two margin entries; anything less goes to the
            // label-based route below.
            if (sDesc.SubObjectWithMargin != null && sDesc.SubObjectWithMargin.Count >= 2)
            {
                List<Vec3> marginBottom = null;
                if (sDesc.SubObjectWithMargin.ContainsKey(SurfaceType.ScrewChannelGeometryEmergenceGingiva))
                {
                    // The gingiva emergence loop is only handed back through out_SE and is not
                    // capped in this route.
                    marginBottom = sDesc.SubObjectWithMargin[SurfaceType.ScrewChannelGeometryEmergenceGingiva].SubObjectMargin;
                    out_SE = marginBottom;
                }

                // The ScrewChannelGeometry entry is read without a ContainsKey check, so this
                // route expects it to be present.
                List<Vec3> marginMiddle = sDesc.SubObjectWithMargin[SurfaceType.ScrewChannelGeometry].SubObjectMargin;
                // When there is no abutment emergence entry, marginMiddle2 is the same list object
                // as marginMiddle. The middle-cap test below relies on that reference equality.
                List<Vec3> marginMiddle2 = sDesc.SubObjectWithMargin.ContainsKey(SurfaceType.ScrewChannelGeometryEmergenceAbutment) ? sDesc.SubObjectWithMargin[SurfaceType.ScrewChannelGeometryEmergenceAbutment].SubObjectMargin : marginMiddle;

                string capFileNameBase2 = capFileNameBase + "_";

                // Stays NaN until a cap is built; each later cap overwrites it, so the last cap
                // built sets the centre used for the top-margin rays.
                Vec3 locationOfCylinders = Vec3.NaN;

                //bottom
                {
                    // The bottom cap faces along -direction, opposite to the middle cap, and uses
                    // the abutment emergence loop when one exists.
                    using (ViewerObject voCylBottom = GreenBody.CreateCapingSurface(rec.Viewer, marginMiddle2, -direction, 0.1))
                    {
                        locationOfCylinders = voCylBottom.Location;
                        // fileName is used as given for loading and saving, while the part stores
                        // the result of making it relative to mainDirectory.
                        string fileName = capFileNameBase2 + "CB.stl";
                        part.cap_bottom =  ConfigBase.MakePathRelativeToOrReturnOriginal(fileName, mainDirectory);
                        out_SB = marginMiddle2;

                        // With reloadExisting, an existing file's mesh is copied into the new cap
                        // so the earlier surface is carried into the file rewritten below. A load
                        // failure is swallowed, and the freshly built surface is saved instead.
                        if (reloadExisting && File.Exists(fileName))
                        {
                            try
                            {
                                using (ViewerObject voOld = new ViewerObject(voCylBottom.Viewer, fileName))
                                {
                                    voCylBottom.CopyIntoMesh(voOld, true);
                                }
                            }
                            catch (Exception) { }
                        }

                        // The cap path is already stored on the part when this throws, so callers
                        // that catch it should not trust cap_bottom.
                        if (voCylBottom.SaveToFile(MeshFileFormat.STL, fileName) != RetVal.OK || voCylBottom.TriangleCount == 0)
                        {
                            throw new Exception("Invalid Caping Surface:" + fileName);
                        }
                    }
                }

                //middle
                if (marginMiddle2 == marginMiddle || SkipMarinOnScrewChannelGeometry(part, rec,  sDesc))
                {
                    // No separate middle cap exists when the abutment loop is missing, which makes
                    // both lists the same object, or when SkipMarinOnScrewChannelGeometry returns
                    // true. cap_middle is cleared and out_SM keeps its incoming value.
                    part.cap_middle = null;
                }
                else
                {
                    // The middle cap is built on the ScrewChannelGeometry loop along +direction.
                    using (ViewerObject voCylMiddle = GreenBody.CreateCapingSurface(rec.Viewer, marginMiddle, direction, 0.1))
                    {
                        locationOfCylinders = voCylMiddle.Location;
                        string fileName = capFileNameBase2 + "CM.stl";
                        part.cap_middle = ConfigBase.MakePathRelativeToOrReturnOriginal(fileName, mainDirectory);
                        out_SM = marginMiddle;

                        if (reloadExisting && File.Exists(fileName))
                        {
                            try
                            {
                                using (ViewerObject voOld = new ViewerObject(voCylMiddle.Viewer, fileName))
                                {
                                    voCylMiddle.CopyIntoMesh(voOld, true);
                                }
                            }
                            catch (Exception) { }
                        }

                        if (voCylMiddle.SaveToFile(MeshFileFormat.STL, fileName) != RetVal.OK || voCylMiddle.TriangleCount == 0)
                        {
                            throw new Exception("Invalid Caping Surface:" + fileName);
                        }
                    }
                }

                //middle-angulated 
                List<Vec3> marginArrrowBody = null;
                // The arrow-body cap is built for angulated channels, and also for straight ones
                // when the NestingInterop2AngulatedScrewChannelRestrictOutput setting is off. In
                // both cases it additionally needs a non-empty ArrowBody margin.
                if (sDesc.IsAngulated || !DentalData.Config.ApplicationSettings.NestingInterop2AngulatedScrewChannelRestrictOutput)
                {
                    if (sDesc.SubObjectWithMargin.ContainsKey(SurfaceType.ScrewChannelGeometryArrowBody))
                    {
                        marginArrrowBody = sDesc.SubObjectWithMargin[SurfaceType.ScrewChannelGeometryArrowBody].SubObjectMargin;
                        if (marginArrrowBody != null && marginArrrowBody.Count > 0)
                        {
                            // out_SA is set before the cap is built, so it holds the loop even if
                            // saving then throws.
                            out_SA = marginArrrowBody;
                            {
                                using (ViewerObject voCylMiddle = GreenBody.CreateCapingSurface(rec.Viewer, marginArrrowBody, directionAngulated, 0.1))
                                {
                                    locationOfCylinders = voCylMiddle.Location;
                                    string fileName = capFileNameBase2 + "CA.stl";
                                    // cap_middle_angulated_bend is only assigned here; when this
                                    // branch is skipped the method leaves it unchanged.
                                    part.cap_middle_angulated_bend = ConfigBase.MakePathRelativeToOrReturnOriginal(fileName, mainDirectory);

                                    if (reloadExisting && File.Exists(fileName))
                                    {
                                        try
                                        {
                                            using (ViewerObject voOld = new ViewerObject(voCylMiddle.Viewer, fileName))
                                            {
                                                voCylMiddle.CopyIntoMesh(voOld, true);
                                            }
                                        }
                                        catch (Exception) { }
                                    }

                                    if (voCylMiddle.SaveToFile(MeshFileFormat.STL, fileName) != RetVal.OK || voCylMiddle.TriangleCount == 0)
                                    {
                                        throw new Exception("Invalid Caping Surface:" + fileName);
                                    }
                                }
                            }
                        }
                    }
                }

                // A NaN centre would make the radial offsets in the top-margin fallback
                // meaningless, so this is treated as a fatal geometry error.
                if (locationOfCylinders.isNaN_Or_Infinity)
                {
                    throw new Exception("Invalid ScrewChannelGeometryCenter");
                }

                //top
                {
                    List<Vec3> marginTop = null;
                    if (sDesc.SubObjectWithMargin.ContainsKey(SurfaceType.ScrewChannelGeometryEndConeProsthetic))
                    {
                        marginTop = sDesc.SubObjectWithMargin[SurfaceType.ScrewChannelGeometryEndConeProsthetic].SubObjectMargin;               
                    }
                    // With three or fewer prosthetic end-cone points, a top loop is built instead
                    // by casting one ray per middle-margin point along the angulated direction
                    // onto the reconstruction.
                    if (marginTop == null || marginTop.Count <= 3)
                    {
                        //create local marginTop by moving points down until the surface is hit
                        marginTop = new List<Vec3>(marginMiddle.Count);

                        // Must run before findRayIntersection is called in the loop below.
                        rec.InitMeshAcceleratorsForRays();

                        foreach (Vec3 p in marginMiddle)
                        {
                            // If no hit is found, the original point is used, so the top loop
                            // always has as many points as marginMiddle.
                            Vec3 p2 = p; //assume p is  on surface

                            // move to top
                            Vec3 dir = p - locationOfCylinders;
                            // Pushes the start point 0.02 outward from the cap centre. For
                            // example, a point 2 units from the centre along +x starts at x +
                            // 2.02, just outside the channel wall.
                            Vec3 pNew3 = p + dir.GetNormalized() * 0.02;
                            Ray ray = new Ray(pNew3, directionAngulated);
                            ObjectPartInfo oi = null;
                            double t1 = 0;
                            // t1 and t2 are passed by ref; after a hit, t2 is used as the far
                            // distance where the ray leaves the oriented bounding box.
                            double t2 = 10000;
                            OBox3 bo3 = rec.BoundingBoxO;
                            if (bo3.IntersectRay(ray, ref t1, ref t2))
                            {
                                //hit is inside the OBox: cast the ray back from the exit point
                                Ray ray2 = new Ray(ray.Origin + ray.Direction * t2, -ray.Direction);
                                // The reverse ray starts at the box exit point and searches back
                                // over the same length t2, so it meets the surface coming from
                                // outside the mesh along directionAngulated.
                                oi = rec.findRayIntersection(ray2, 0, t2);
                                if (oi != null)
                                {
                                    p2 = oi.LocationGlobal;
                                }
                            }
                            marginTop.Add(p2);
                        }
                    }

                    // The top cap uses the angulated direction, like the arrow-body cap.
                    using (ViewerObject voCylTop = GreenBody.CreateCapingSurface(rec.Viewer, marginTop, directionAngulated, 0.1))
                    {
                        string fileName = capFileNameBase2 + "CT.stl";
                        part.cap_top =  ConfigBase.MakePathRelativeToOrReturnOriginal(fileName, mainDirectory);
                        out_ST = marginTop;

                        if (reloadExisting && File.Exists(fileName))
                        {
                            try
                            {
                                using (ViewerObject voOld = new ViewerObject(voCylTop.Viewer, fileName))
                                {
                                    voCylTop.CopyIntoMesh(voOld, true);
                                }
                            }
                            catch (Exception) { }
                        }

                        if (voCylTop.SaveToFile(MeshFileFormat.STL, fileName) != RetVal.OK || voCylTop.TriangleCount == 0)
                        {
                            throw new Exception("Invalid Caping Surface:" + fileName);
                        }
                    }
                }
            }
            else
            {
                //old version

                rec.SetFeatureLabels(0, FeatureLabel.PreserveUser1 | FeatureLabel.PreserveUser2 | FeatureLabel.UserForViewer99);

                // The previous call clears the three working labels everywhere. These four calls
                // then tag every screw-channel surface type with UserForViewer99, so the following
                // searches and extraction see only channel faces.
                rec.SetFeatureLabels(FeatureLabel.UserForViewer99, 0, 0, SurfaceType.ScrewChannelGeometryEmergenceAbutment);
                rec.SetFeatureLabels(FeatureLabel.UserForViewer99, 0, 0, SurfaceType.ScrewChannelGeometry);
                rec.SetFeatureLabels(FeatureLabel.UserForViewer99, 0, 0, SurfaceType.ScrewChannelGeometryEndConeProsthetic);
                rec.SetFeatureLabels(FeatureLabel.UserForViewer99, 0, 0, SurfaceType.ScrewChannelGeometryEmergenceGingiva);

                // The bottom centre of the channel is the seed for every nearest-point search in
                // this route.
                Vec3 posOfFirstCylinder = sDesc.CenterOfBottom;

                // The seed vertex is the nearest vertex carrying UserForViewer99; without one
                // there is no channel surface and the method returns false.
                ObjectPartInfo oi = rec.findNearestPoint(posOfFirstCylinder, Double.MaxValue, 0, FeatureLabel.UserForViewer99);
                if (oi == null)
                    return false;
                Vertex v1 = oi.Vertex;
                v1.ActivateFeatureLabel(FeatureLabel.PreserveUser1);

                // Grows PreserveUser1 from the seed across connected UserForViewer99 vertices,
                // with no step or distance limit.
                rec.RegionGrowingOfFeatureLabels(FeatureLabel.PreserveUser1, Int32.MaxValue, 0, FeatureLabel.UserForViewer99, Double.MaxValue);

                // Cancellation is checked between the expensive mesh steps.
                if (_KillReceived)
                    throw new UserBreakException();

                // Extracts the faces labelled UserForViewer99 into a separate mesh that this using
                // block disposes.
                using (ViewerObject implantGeometries = rec.ExtractMeshPart(0, FeatureLabel.UserForViewer99))
                {
                    if (implantGeometries == null || implantGeometries.TriangleCount == 0)
                        return false;

                    // The debug path is plain string concatenation, so outputDirectory must end
                    // with a separator for the file to land inside it.
                    implantGeometries.__SaveToDebugFile(outputDirectory + "implantGeometries.eoff");

                    // An open channel mesh needs at least two boundary loops; fewer means the
                    // channel faces are closed or broken.
                    List<MeshWay> bounds = MeshWay.GetAllBoundaries(implantGeometries, true);

                    if (bounds.Count < 2)
                        return false;

                    Vec3 zAxis = direction;
                    // The box oriented along the implant axis supplies the two end planes that the
                    // minobox centre is projected onto further down.
                    OBox3 obox1 = implantGeometries.GetBoundingBoxO_XY(zAxis);

                    implantGeometries.SetFeatureLabels(0, FeatureLabel.PreserveUser1 | FeatureLabel.PreserveUser2 | FeatureLabel.UserForViewer99);

                    // Inside the extracted mesh, only abutment emergence faces are labelled, so
                    // the growth from the seed stays on that surface.
                    implantGeometries.SetFeatureLabels(FeatureLabel.UserForViewer99, 0, 0, SurfaceType.ScrewChannelGeometryEmergenceAbutment);
                    ObjectPartInfo opit2 = implantGeometries.findNearestPoint(posOfFirstCylinder, Double.MaxValue, 0, FeatureLabel.UserForViewer99);
                    if (opit2 == null)
                        return false;
                    v1 = opit2.Vertex;
                    v1.ActivateFeatureLabel(FeatureLabel.PreserveUser1);
                    implantGeometries.RegionGrowingOfFeatureLabels(FeatureLabel.PreserveUser1, Int32.MaxValue, 0, FeatureLabel.UserForViewer99, Double.MaxValue);
                    // implantSupport is the connected abutment emergence part that contains the
                    // seed.
                    using (ViewerObject implantSupport = implantGeometries.ExtractMeshPart(0, FeatureLabel.PreserveUser1))
                    {
                        implantSupport.__SaveToDebugFile(outputDirectory + "implantSupport.eoff");

                        implantSupport.SetFeatureLabels(0, FeatureLabel.Special3);
                        // Re-finds the seed in implantSupport, whose vertices differ from those of
                        // implantGeometries.
                        opit2 = implantSupport.findNearestPoint(opit2.LocationGlobal);
                        List<MeshWay> bounds2 = MeshWay.GetAllBoundaries(implantSupport, true);
                        if (bounds2 == null || bounds2.Count < 2)
                            return false;
                        // Setting every vertex number to -1 means that only vertices on the two
                        // tagged loops carry a loop index afterwards.
                        implantSupport.SetMeshVertexNumbers(-1);

                        OBox3 minobox;
                        // Only the first two boundaries are tagged and numbered 0 and 1; any
                        // further loops are ignored.
                        for (int i = 0; i < 2; i++)
                        {
                            bounds2[i].SetFeatureLabels(FeatureLabel.Special3, 0);
                            bounds2[i].SetMeshVertexNumbers(i);
                        }

                        // The boundary vertex nearest the seed tells which loop lies next to the
                        // bottom centre: its Number is that loop's index.
                        opit2 = implantSupport.findNearestPoint(opit2.LocationGlobal, Double.MaxValue, 0, FeatureLabel.Special3);
                        if (opit2 == null)
                            return false;
                        Vertex vvv = opit2.Vertex;
                        int idm = vvv.Number;
                        if (idm < 0)
                            return false;
                        // Picks the other loop: index 0 gives 1 and index 1 gives 0. So m1 is the
                        // loop near the seed and m2 the far one.
                        int idm2 = (idm + 1) % 2;

                        implantSupport.SetFeatureLabels(0, FeatureLabel.UserForViewer5 | FeatureLabel.UserForViewer10 | FeatureLabel.Special5);
                        var m1 = bounds2[idm];
                        var m2 = bounds2[idm2];

                        #region create margins

                        // minobox is the axis-aligned box of the far loop; its centre is projected
                        // onto the ends of obox1 to find the top and preparation loops.
                        minobox = m2.CalculateBoundingBoxO_XY(zAxis);
                        m2.SetFeatureLabels(FeatureLabel.UserForViewer5, 0);

                        // UserForViewer10 marks the loop near the seed, so the searches below can
                        // keep to or avoid it.
                        m1.SetFeatureLabels(FeatureLabel.UserForViewer10, 0);

                        #endregion create margins

                        implantGeometries.SetFeatureLabels(0, FeatureLabel.UserForViewer100 | FeatureLabel.Special2);
                        // Every vertex is reset to -1 and each boundary's vertices are then
                        // numbered with that boundary's index, so a vertex found below maps back
                        // to bounds through its Number.
                        implantGeometries.SetMeshVertexNumbers(-1);

                        if (_KillReceived)
                            throw new UserBreakException();

                        for (int i = 0; i < bounds.Count; i++)
                        {
                            bounds[i].SetMeshVertexNumbers(i);
                            bounds[i].SetFeatureLabels(FeatureLabel.Special2, 0);
                        }

                        implantGeometries.__SaveToDebugFile(outputDirectory + "implantGeometryEmergenceProfileAndTopSurface_A0.eoff");

                        implantGeometries.SetFeatureLabels(0, FeatureLabel.UserForViewer10, FeatureLabel.Special2, 0);

                        implantGeometries.__SaveToDebugFile(outputDirectory + "implantGeometryEmergenceProfileAndTopSurface_A.eoff");

                        // Takes the boundary vertex nearest the minobox centre projected onto
                        // obox1's +zAxis plane. Its loop, c1, becomes the source of the top cap.
                        oi = implantGeometries.findNearestPoint(obox1.GetPlane(zAxis).projectPoint(minobox.Center), Double.MaxValue, FeatureLabel.UserForViewer10, FeatureLabel.Special2);
                        if (oi == null || oi.Vertex.Number < 0)
                            return false;
                        MeshWay c1 = bounds[oi.Vertex.Number];
                        c1.SetFeatureLabels(FeatureLabel.UserForViewer100, 0);

                        implantGeometries.__SaveToDebugFile(outputDirectory + "implantGeometryEmergenceProfileAndTopSurface_B.eoff");

                        // Same search on the -zAxis plane, retried with a different label filter
                        // when the first finds no numbered vertex. The loop found gives
                        // prepMargin.
                        oi = implantGeometries.findNearestPoint(obox1.GetPlane(-zAxis).projectPoint(minobox.Center), Double.MaxValue, FeatureLabel.UserForViewer100, FeatureLabel.UserForViewer10);
                        if (oi == null || oi.Vertex.Number < 0)
                            oi = implantGeometries.findNearestPoint(obox1.GetPlane(-zAxis).projectPoint(minobox.Center), Double.MaxValue, FeatureLabel.UserForViewer100, FeatureLabel.Special2);
                        if (oi == null || oi.Vertex.Number < 0)
                            return false;

                        MeshWay c1b = bounds[oi.Vertex.Number];

                        prepMargin = new List<Vec3>();
                        // The loop's vertices are in mesh space and are turned into world
                        // coordinates with the reconstruction's matrix.
                        foreach (Vertex v in (List<Vertex>)c1b)
                            prepMargin.Add(rec.MatrixToWorld * v.Position);

                        if (_KillReceived)
                            throw new UserBreakException();

                        // Three passes: pass 0 closes m1 on implantSupport as CB, pass 1 closes m2
                        // on implantSupport as CM, and pass 2 closes c1 on implantGeometries as
                        // CT.
                        for (int i = 0; i < 3; i++)
                        {
                            ViewerObject part2 = i <= 1 ? implantSupport : implantGeometries;
                            MeshWay c2 = i == 0 ? m1 : (i == 1 ? m2 : c1);

                            if (_KillReceived)
                                throw new UserBreakException();
                            // Resetting the triangle features and clearing UserForViewer31 ensures
                            // that only the triangles added by CloseHole carry that label when the
                            // cap is extracted.
                            part2.SetTriangleFeatures(1);
                            part2.SetFeatureLabels(0, FeatureLabel.UserForViewer31);

                            List<Vertex> newVertices = new List<Vertex>();
                            // A failed fill, or one that adds no vertices, ends the method with
                            // false.
                            if (!c2.CloseHole(part2, CloseHoleType.Disk, 0, newVertices, null, FeatureLabel.UserForViewer31) || newVertices.Count == 0)
                                return false;

                            List<Vec3> newVertices2 = new List<Vec3>();
                            // The loop points are read after closing and mapped to world space
                            // with the matrix of the mesh they belong to.
                            foreach (Vertex v in (List<Vertex>)c2)
                                newVertices2.Add(part2.MatrixToWorld * v.Position);

                            using (ViewerObject capBottom = part2.ExtractMeshPart(0, FeatureLabel.UserForViewer31))
                            {
                                string fileName = capFileNameBase + "_";

                                if (i == 0)
                                {
                                    fileName += "CB.stl";
                                    // All three extracted disks are inverted before saving.
                                    capBottom.InvertMeshOrientation();
                                    part.cap_bottom =  ConfigBase.MakePathRelativeToOrReturnOriginal(fileName, mainDirectory);
                                    out_SB = newVertices2;
                                }
                                else if (i == 1)
                                {
                                    fileName += "CM.stl";
                                    capBottom.InvertMeshOrientation();
                                    // Unlike the bottom and top caps, the middle path is stored as
                                    // fileName without being made relative to mainDirectory.
                                    part.cap_middle = fileName;
                                    out_SM = newVertices2;
                                }
                                else if (i == 2)
                                {
                                    fileName += "CT.stl";
                                    capBottom.InvertMeshOrientation();
                                    part.cap_top =  ConfigBase.MakePathRelativeToOrReturnOriginal(fileName, mainDirectory);
                                    out_ST = newVertices2;
                                }


                                // Same reload-then-save rule as the new route: an old file's mesh
                                // is copied in when it exists, load errors are swallowed, and an
                                // empty or unsaved cap throws.
                                if (reloadExisting && File.Exists(fileName))
                                {
                                    try
                                    {
                                        using (ViewerObject voOld = new ViewerObject(part2.Viewer, fileName))
                                        {
                                            capBottom.CopyIntoMesh(voOld, true);
                                        }
                                    }
                                    catch (Exception) { }
                                }

                                if (capBottom.SaveToFile(MeshFileFormat.STL, fileName) != RetVal.OK || capBottom.TriangleCount == 0)
                                {
                                    throw new Exception("Invalid Caping Surface:" + fileName);
                                }
                            }
                        }
                    }
                }
            }


            return true;
        }
        #endregion

        /// <summary>
        /// Falls back to the second candidate file only when the first is missing and the second is
        /// non-blank, different and present. Does nothing when no file exists or mb is null. Any
        /// failure while loading, marking, merging or saving is rethrown as
        /// RunCNCCalculationException with the original as inner exception.
        /// </summary>
        public void ProcessNewSimulationFile(
            MaterialBlock mb,
            string simulationFileNowCreated,
            string simulationFileNowCreated2,
            string targetSimulationFileName)
        {
            if (!File.Exists(simulationFileNowCreated)
                && !String.IsNullOrWhiteSpace(simulationFileNowCreated2)
                && simulationFileNowCreated2!=simulationFileNowCreated
                && File.Exists(simulationFileNowCreated2))
            {
                simulationFileNowCreated = simulationFileNowCreated2;
            }

            if (File.Exists(simulationFileNowCreated))
            {
                if (mb != null)
                {
                    try
                    {

                        // mill marking via near vertices
                        using (ViewerObject newly = new ViewerObject(mb.Viewer, simulationFileNowCreated))
                        {
                            if (newly.TriangleCount == 0)
                                throw new Exception("No triangles");

                            if (mb != null)
                            {
                                // Special1 is cleared on the new mesh first, so only the marking
                                // pass that follows sets it.
                                newly.SetFeatureLabels(0, FeatureLabel.Special1);

                                // Vertices are marked with Special1 using a 0.3 distance against
                                // the material block, as the mill marking step.
                                Registration3D.MarkNearVertices(
                                    new List<ViewerObject>() { mb },
                                    new List<ViewerObject>() { newly },
                                    0.3,
                                    FeatureLabel.Special1,
                                    1
                                    );
                            }

                            // A missing MeshFileLoadedVertexColors entry counts as 0, meaning no
                            // vertex colours.
                            bool doUseVertexColors = newly.GetMeshData_Int("MeshFileLoadedVertexColors").GetValueOrDefault(0) != 0;

                            if (File.Exists(targetSimulationFileName))
                            {
                                using (ViewerObject voOld = new ViewerObject(mb.Viewer, targetSimulationFileName))
                                {
                                    // The output keeps vertex colours if either the new file or
                                    // the existing target had them.
                                    doUseVertexColors |= voOld.GetMeshData_Int("MeshFileLoadedVertexColors").GetValueOrDefault(0) != 0;

                                    // The old target is marked against both the block and the new
                                    // mesh before its data is copied into the new mesh.
                                    Registration3D.MarkNearVertices(
                                        new List<ViewerObject>() { mb, newly },
                                        new List<ViewerObject>() { voOld },
                                        0.3,
                                        FeatureLabel.Special1,
                                        1
                                        );

                                    newly.CopyIntoMesh(voOld, true);
                                }
                            }

                            if (doUseVertexColors)
                            {
                                newly.SetMeshData_Int("MeshFileLoadedVertexColors", 1);
                                newly.UseVertexColoring = true;
                            }

                            // The target file is overwritten with the merged mesh, in STL format.
                            newly.SaveToFile(MeshFileFormat.STL, targetSimulationFileName);
                        }
                    }
                    catch (Exception e)
                    {
                        throw new RunCNCCalculationException("Could not use generated simulation file", e);
                    }
                }
            }
        }

        /// <summary>
        /// Drill holes always produce a START_DL/END_DL block with bottom and top points. Other
        /// attachments are written only when the export setting is on and both centre and axis are
        /// finite and non-zero. Each such attachment gives a START_IE block with the centre and
        /// centre + axis, and an entry in part.MergedAttachmentInfos. Finally, a flag variable set
        /// to 1 is published for each kind that was written.
        /// </summary>
        public void WriteMergedAttachmentInfos(
            StringBuilder mwdBuilder, 
            Reconstruction rec, 
            Part part,
            List<Variable> out_variables_generated
            )
        {
            var merged = rec.MergedAttachmentsInGlobalCS;
            if (merged == null
                    || merged.Count == 0)
                return;

            // Drill holes are numbered on their own. IE blocks use attachmentCounter +
            // attachmentTextCounter, so text and non-text attachments share one sequence: plain,
            // text, plain gives IE0, IE1, IE2. Skipped attachments use up no number.
            int drillHoleCounter = 0;
            int attachmentCounter = 0;
            int attachmentTextCounter = 0;
            foreach (var a in merged)
            {
                var ma = a;
                if (ma.IsDrillHole)
                {
                    mwdBuilder.AppendLine("START_DL" + drillHoleCounter.ToString());
                    mwdBuilder.AppendLine(MDWPointString(ma.DrillHoleBottom));
                    mwdBuilder.AppendLine(MDWPointString(ma.DrillHoleTop));
                    mwdBuilder.AppendLine("END_DL" + drillHoleCounter.ToString());
                    drillHoleCounter++;
                }
                else if (DentalData.Config.ApplicationSettings.NestingInterop2ExportMergedAttachmentInfos)
                {
                    if (!ma.Center.isNaN_Or_Infinity && !ma.Center.isZeroVector
                        && !ma.AxisZ.isNaN_Or_Infinity && !ma.AxisZ.isZeroVector
                        )
                    {
                        string dir = ("START_IE" + (attachmentCounter + attachmentTextCounter).ToString());
                        mwdBuilder.AppendLine(dir);
                        string mwdPoint = "";
                        mwdBuilder.AppendLine(mwdPoint = MDWPointString(ma.Center));
                        mwdBuilder.AppendLine(MDWPointString(ma.Center + ma.AxisZ));
                        mwdBuilder.AppendLine("END_IE" + (attachmentCounter + attachmentTextCounter).ToString());
                        if (ma.IsTextAttachment == true)
                            attachmentTextCounter++;
                        else
                            attachmentCounter++;

                        MergedAttachmentInfo miNew = new MergedAttachmentInfo();
                        // The stored name is the full START_IE marker, and the stored point is the
                        // exact line written for the centre.
                        miNew.CenterPointName = dir;
                        miNew.CenterPointMWD = mwdPoint;
                        // The attachment data is extracted only when the attachment has a number,
                        // using the identity matrix because the attachments are already in the
                        // global system.
                        if (ma.Number != null)
                            miNew.MergedAttachment = DentalData.ConstructionInfoFileWriter.ExtractMergedAttachment(rec, Matrix4.Identity, ma.Number.Value, null);
                        part.MergedAttachmentInfos.Add(miNew);
                    }
                }
            }

            if (drillHoleCounter > 0)
            {
                string varName = "HasAttachmentDrillHoleInfo";
                if (out_variables_generated != null)
                {
                    // Existing entries with the same name, compared ignoring case, are removed
                    // first, so repeated calls leave a single flag.
                    out_variables_generated.RemoveAll(v => String.Equals(v.name, varName, StringComparison.InvariantCultureIgnoreCase));
                    out_variables_generated.Add(new Variable(varName, 1));
                }
            }

            if (attachmentCounter > 0)
            {
                string varName = "HasAttachmentInfo";
                if (out_variables_generated != null)
                {
                    out_variables_generated.RemoveAll(v => String.Equals(v.name, varName, StringComparison.InvariantCultureIgnoreCase));
                    out_variables_generated.Add(new Variable(varName, 1));
                }
            }

            if (attachmentTextCounter > 0)
            {
                string varName = "HasAttachmentTextInfo";
                if (out_variables_generated != null)
                {
                    out_variables_generated.RemoveAll(v => String.Equals(v.name, varName, StringComparison.InvariantCultureIgnoreCase));
                    out_variables_generated.Add(new Variable(varName, 1));
                }
            }
        }

        /// <summary>
        /// Writes one closed START_SG block per tooth margin loop of the prosthetic base, monoblock
        /// or base-with-teeth parts. The index is passed by ref, so numbering continues across
        /// calls and advances only when a block is written.
        /// </summary>
        public void WriteVirtualGingivaCurves(
            StringBuilder mwdBuilder,
            Reconstruction rec,
            ref int in_out_virtual_gingiva_margin_index)
        {
            foreach (Reconstruction.Part p in rec.PartsInGlobalCS)
            {
                Reconstruction.Part part = p;
                if (part.surfaceType == SurfaceType.ProstheticScanForVirtualGingiva
                    || part.typeString == "ProstheticMonoblock"
                    || part.typeString == "ProstheticBaseWithTeeth"
                    )
                {
                    // The tooth list is a comma-separated string stored under a key that ends in
                    // the part's SubObjectID; when it is missing or empty, the part is skipped.
                    string teethStr = rec.GetMeshData_String("SubObject_ProstheticBaseMargin_ToothNumbers_" + part.SubObjectID);
                    if (!String.IsNullOrEmpty(teethStr))
                    {
                        string[] splitt = teethStr.Split(',');
                        foreach (string s in splitt)
                        {
                            string maskName = "SubObject_ProstheticBaseMargin_Tooth" + s;
                            // Each tooth's loop is looked up by the tooth mask name plus the
                            // SubObjectID. Loops with fewer than two points are skipped.
                            List<Vec3> points = rec.GetMeshData_PointArray(maskName + "_" + part.SubObjectID, true);
                            if (points != null && points.Count > 1)
                            {
                                mwdBuilder.AppendLine("START_SG" + in_out_virtual_gingiva_margin_index.ToString());
                                for (int i = 0; i < points.Count; i++)
                                {
                                    mwdBuilder.AppendLine(MDWPointString(points[i]));
                                }
                                // Repeating the first point closes the loop: three stored points
                                // become four point lines between the markers.
                                mwdBuilder.AppendLine(MDWPointString(points[0]));
                                mwdBuilder.AppendLine("END_SG" + in_out_virtual_gingiva_margin_index.ToString());
                                in_out_virtual_gingiva_margin_index++;
                            }
                        }
                    }
                }
            }
        }
    }
}
