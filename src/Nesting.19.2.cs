/*
 * Places reconstructions in free space of the material block, keeps their distance markers
 * current, decides which files can be imported, and builds reconstructions from files or from
 * viewer objects. PlaceReconstruction first checks its preconditions and lets external nesting
 * information set a position. It then takes one of three paths: centering over a support holder
 * area, a lazy grid search using box overlap tests, or a slow search over rotations and a grid
 * that scores each candidate with distance-marker collision tests. The fields
 * _PlaceReconstructionRandom, _PlaceReconstructionIgnoreObjects and
 * _PlaceReconstructionRunningObject carry state across and during these searches.
 * ImportReconstructionFromFile relies on IsSupportedImportFileType before it hands the file to
 * DataImport.
 */
namespace DentalNesting;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using DentalBaseDotNet;
using DentalData;



public partial class Nesting : IDisposable
{
  #region public methods

  /// <summary>
  /// Places a reconstruction inside an unused area IN the material block by testing
  /// various positions for free space until the reconstruction can
  /// be put into a good position without collisions.
  /// If the material block is used up an nothing was found. The method returns false.
  /// </summary>
  public bool PlaceReconstruction(Reconstruction rec, bool lazy)
  {
    // Null input, material blocks, stabilizers and reconstructions with a fixed position are never
    // moved here; each of these cases returns false.
    if (rec == null || rec is MaterialBlock || rec is Stabilizer || rec.IsPositionFixed)
      return false;

    // The block as it stood before the first stamp-out is the reference for every ray and box test
    // below. The plane at 53 instead uses the current MaterialBlock's center.
    MaterialBlock mBlock = MaterialBlockBeforeFirstStampOut;
    if (this.IsTemporaryHiddenNesting)
      return false;
    if (mBlock == null)
      return false;
    // A block that uses preform placement skips all searching. Only in premill abutment mode does
    // the preform logic decide the result; otherwise the call returns false.
    if (mBlock.PreformPlacementUsed)
    {
      if (InPremillAbutmentMode)
      {
        return PremillAbutments.UpdatePreformPlacementInCurrentBlock(rec);
      }
      else
      {
        return false;
      }
    }

    // Builds a plane through the block's bounding-box center, normal to the machine Z axis, and
    // projects the location onto it. The reconstruction therefore starts at the block's center
    // height. If the block has no triangles, the plane passes through the origin.
    Vec3 materialBlockAxisZ = this.MachineAxisZ;
    Vec3 materialBlockCenter = Vec3.Zero;
    if (this.MaterialBlock != null && this.MaterialBlock.TriangleCount > 0)
    {
      var bb = this.MaterialBlock.BoundingBox;
      materialBlockCenter = bb.Center;
    }
    CPlane pln = new CPlane(materialBlockAxisZ, materialBlockCenter);
    rec.Location = pln.projectPoint(rec.Location);

    // Once external information has set the final position, this flag stops every later call to
    // PlaceReconstructionDefaultHeight in this method.
    bool MovedToDefaultHeight = false;

    //check if we apply the PlaceReconstruction....
    // in a way that uses the external information
    //eg dll module - if present
    bool? applyResults = PlaceReconstructionAccordingToExternalImportedNestingInfromation(rec);
    // A null or false result means no external information was applied. If it was applied and at
    // most one reconstruction exists, no collision can occur, so the call succeeds. Otherwise the
    // placement continues, and the configuration switch just below can still end the call with
    // false.
    if ((applyResults != null) && ((bool)applyResults == true))
    {
      MovedToDefaultHeight = true;
      Trace.WriteLine("Nesting PlaceReconstruction applied PlaceReconstructionAccordingToExternalImportedNestingInfromation");
      if (ReconstructionCount <= 1)
        return true;
    }

    //the following routine is slow and can be
    //can be avoided - if the final nesting position will be
    //determined from place-routines in an external file

    if (!Config.ApplicationSettings.NestingPlaceReconstructions)
      return false;

    //create hg-lazy is slow
    DentalBaseDotNet.HourGlassHolder hg = null;


    // Seed 0 makes the random fallback positions at 409 follow the same sequence each time the
    // program runs. The field keeps the generator between calls once it has been created.
    if (_PlaceReconstructionRandom == null)
      _PlaceReconstructionRandom = new Random(0);


    // A holder area counts only when it has triangles. This flag selects the centering branch at
    // 134 over both search branches.
    bool materialBlockSupportHolderAreaImplemented =
         (MaterialBlockSupportHolderArea != null) &&
         (MaterialBlockSupportHolderArea.TriangleCount > 0);

    MaterialBlockTypeDescriptor materialBlockTypeDescriptor =
      mBlock.MaterialDescriptorInstance;

    Vec3 materialBlockSupportHolderAreaAxis =
      this.MaterialBlockSupportHolderAreaAxis;

    Vec3 materialBlockAxis = MachineAxisZ;

    // Falls back to world Z when the machine axis is unusable, and to machine Y for the holder
    // axis, so that the plane and cross products below stay defined.
    if (materialBlockAxis.isNaN_Or_Infinity || materialBlockAxis.isZeroVector)
    {
      materialBlockAxis = Vec3.AxisZ;
    }

    if (materialBlockSupportHolderAreaAxis.isNaN_Or_Infinity ||
        materialBlockSupportHolderAreaAxis.isZeroVector
       )
    {
      materialBlockSupportHolderAreaAxis = this.MachineAxisY;
    }


    //build projection
    CPlane bPln =
      new CPlane(materialBlockAxis, 0.0);

    // Removes the block-axis component so the holder axis lies in the block's XY plane. If the
    // holder axis is parallel to the block axis, for example both (0,0,1), the projection is zero
    // and normalizing it fails. In that case the plane's first basis vector is used instead.
    Vec3 v1 = bPln.projectVector(materialBlockSupportHolderAreaAxis);
    materialBlockSupportHolderAreaAxis = v1.GetNormalized();

    if (materialBlockSupportHolderAreaAxis.isNaN_Or_Infinity ||
        materialBlockSupportHolderAreaAxis.isZeroVector)
    {
      //take revert plane
      bPln = new CPlane(materialBlockAxis, 0.0);
      materialBlockSupportHolderAreaAxis = bPln.BasisVector1;
    }

    // The oriented box of the block, aligned to the block axis and the holder axis. It serves as
    // the centering target at 143 and as the bounds for the distance markers at 457.
    OBox3 bbOBoxOnMaterialBlockZ =
          mBlock.GetBoundingBoxO_XY(
            materialBlockAxis, materialBlockSupportHolderAreaAxis);

    // The world-aligned box of the block defines the search rectangles of both grid searches.
    ABox3 bbWorldAlignedMaterialBlock = mBlock.BoundingBox;

    // The in-plane axis perpendicular to the holder axis. For example, holder Y crossed with Z
    // gives X.
    Vec3 materialBlockAxisX = materialBlockSupportHolderAreaAxis.Cross(materialBlockAxis);
    v1 = materialBlockAxisX.GetNormalized();

    // With a holder area present there is no search. The reconstruction's XY box is centered on
    // the block's oriented box, pushed clear of the holder area, and the call returns true.
    if (materialBlockSupportHolderAreaImplemented == true)
    {
      using (hg = new DentalBaseDotNet.HourGlassHolder())
      {
        if (MovedToDefaultHeight == false)
        {
          OBox3 recOBox =
               rec.GetBoundingBoxO_XY(
                 materialBlockAxis, materialBlockSupportHolderAreaAxis);
          // Example: a block box center at (10,0,0) and a reconstruction box center at (2,1,0)
          // give a move of (8,-1,0).
          Vec3 theMove = (bbOBoxOnMaterialBlockZ.Center -
                                      recOBox.Center);
          rec.Location = rec.Location + theMove;
          MoveReconstructionAwayFromMaterialBlockSupportHolderAreaIfRequired(rec, true);
        }
        else
        {
          MoveReconstructionAwayFromMaterialBlockSupportHolderAreaIfRequired(rec, true);
        }

        rec.Scene.EnforceDrawNow();

        if (MovedToDefaultHeight == false)
          PlaceReconstructionDefaultHeight(rec);

        return true;
      }
    }
    else
    {
      MoveReconstructionAwayFromMaterialBlockSupportHolderAreaIfRequired(rec, true);

      //lagzy placement is useful iff it is to solve non-linear problems
      //(-> the object does not "slide" straight to the
      //proper position, it has to be traversed through the
      //material block area (into holes)) in order to get to the right position (
      //(a good example is: pt19.nst  if the fixed iblocks
      //are not hndled on other places first!).

      //so lazy placement is neccesary sometimes, but thereby takes a lot of time
      //(especially with large objects)..

      if (lazy)
      {
        using (hg = new DentalBaseDotNet.HourGlassHolder())
        {
          // The illumination handle acquired here is disposed by the using block when the lazy
          // search ends, whichever return path is taken.
          DentalBaseDotNet.ViewerObject.IlluminationAcquiration illumination =
            rec.AcquireIllumination(ViewerObject.IlluminationAcquirationType.nMinus);

          using (illumination)
          {
            //create distance markers for all reconstructions to prepare checks
            //for conflicts
            rec.UpdateDistanceMarkerState(false);
            // The reconstruction's padded box is its distance marker's box extended by 1.0 or,
            // without a marker, its own bounding box extended by the larger 3.0.
            ABox3 recExtWorldBox = (rec.DistanceMarker == null) ?
              rec.BoundingBox.GetExtendedAxisLengthOffset(3.0) :
              rec.DistanceMarker.BoundingBox.GetExtendedAxisLengthOffset(1.0);

            // The search rectangle is the block's width and height minus half the padded extent,
            // clamped at zero and centered on the block. Example: a block 98 wide with a 20-wide
            // box gives a width of 88, so x runs from center-44 to center+44.
            double bbSearchWidth = Math.Max(0, bbWorldAlignedMaterialBlock.Extends.x
                                       - recExtWorldBox.Extends.x * 0.5);
            double bbSearchHeight = Math.Max(0, bbWorldAlignedMaterialBlock.Extends.y
                                       - recExtWorldBox.Extends.y * 0.5);

            double bbSearchMinX = bbWorldAlignedMaterialBlock.Center.x - bbSearchWidth * 0.5;
            double bbSearchMaxX = bbWorldAlignedMaterialBlock.Center.x + bbSearchWidth * 0.5;
            double bbSearchMinY = bbWorldAlignedMaterialBlock.Center.y - bbSearchHeight * 0.5;
            double bbSearchMaxY = bbWorldAlignedMaterialBlock.Center.y + bbSearchHeight * 0.5;

            List<Vec3> collisionTestPoints = new List<Vec3>();

            // The test points are the world positions of each part's center of gravity, taken only
            // from parts that report a meaningful center.
            foreach (Reconstruction.Part part in rec.PartsInLocalCS)
            {
              if (part.HasMeaningFullCenter)
                collisionTestPoints.Add(rec.MatrixToWorld * part.centerOfGravity);
            }

            // Without usable part centers, the box corners at or above the box's center height act
            // as test points instead.
            if (collisionTestPoints.Count == 0)
            {
              for (int c = 0; c < 8; c++)
              {
                Vec3 corner = recExtWorldBox.Corners[c];
                if (corner.z >= recExtWorldBox.Center.z)
                  collisionTestPoints.Add(corner);
              }
            }


            //we create the distance marker data here, since there
            //we also decide if we can elimiate reconstructions too far away
            rec.Scene.EnforceDrawNow();


            // Distance markers and mesh accelerators are prepared for every reconstruction outside
            // the ignore set, rec included, before any overlap tests read them.
            foreach (Reconstruction otherRec in this.Reconstructions)
            {
              if ((_PlaceReconstructionIgnoreObjects == null) ||
                  (!_PlaceReconstructionIgnoreObjects.Contains(otherRec)))
              {
                otherRec.UpdateDistanceMarkerState(false);
                otherRec.InitMeshAccelerators();
              }
            }

            bool isPointWithinMaterialBlock = true;
            foreach (Vec3 point in collisionTestPoints)
            {
              // Each ray starts 100 units above the point and points down world Z. A point is
              // valid only if the ray hits the block and misses the merged collision objects. A
              // single failing point invalidates the whole position.
              Vec3 pointOntoBlock = point + Vec3.AxisZ * 100;

              Ray testRay =
                    new Ray(pointOntoBlock, -Vec3.AxisZ);

              //let the rays start high above the block, something
              //near the center from where it can be gradually shifted
              //until a hit is found
              TriangleIntersection tsInsertionMaterialBlock =
                mBlock.findRayIntersection(testRay);

              TriangleIntersection tsInsertionAdditionalCollisionVolume = null;
              if (CollisionObjectsMerged != null)
                tsInsertionAdditionalCollisionVolume = CollisionObjectsMerged.findRayIntersection(testRay);

              //strange intersections with rays without querying the ray-
              //bbox first ... ?
              if ((tsInsertionMaterialBlock == null) ||
                  (tsInsertionAdditionalCollisionVolume != null))
              {
                isPointWithinMaterialBlock = false;
                break;
              }
            }



            // If the current position already lies over the block and its padded box overlaps no
            // other reconstruction's box, the reconstruction stays where it is.
            if (isPointWithinMaterialBlock == true)
            {
              bool collisionFound = false;
              //check objects that are within the bb grid area first
              //if no collisions with other objects can be found within the nesting
              //area (tested with defined points of the reconstruction)
              //use the default place algorithm
              foreach (Reconstruction otherRec in this.Reconstructions)
              {
                if (otherRec == rec)
                  continue;
                else if ((_PlaceReconstructionIgnoreObjects != null) &&
                  (_PlaceReconstructionIgnoreObjects.Contains(otherRec)))
                {
                  continue;
                }

                // The other reconstruction's marker box is used when it exists; otherwise its
                // oriented box extended by 3.0.
                OBox3 otherRecExtWorldBox = otherRec.DistanceMarker == null ?
                  otherRec.BoundingBoxO.GetExtendedAxisLengthOffset(3.0) :
                  otherRec.DistanceMarker.BoundingBoxO;

                if (otherRecExtWorldBox.Intersect(recExtWorldBox))
                {
                  collisionFound = true;
                }

                if (collisionFound == true)
                {
                  break;
                }
              }

              if (collisionFound == false)
              {
                if (MovedToDefaultHeight == false)
                  PlaceReconstructionDefaultHeight(rec);
                return true;
              }
            }

            // Every candidate uses the block center height found at 51, which is zero if the block
            // had no triangles.
            double currentHeight = materialBlockCenter.z;
            double steps = Config.ApplicationSettings.NestingPlaceReconstructionSteps;

            bool found = false;
            // Scans columns of x and then rows of y at the configured step size. The first
            // candidate that passes both tests is taken.
            for (double x = bbSearchMinX;
                    x <= bbSearchMaxX;
                    x += steps)
            {
              if (found)
                break;

              // Drawing is suppressed for each column so that the many candidate tests do not
              // trigger redraws.
              using (Scene.GetSuppressDrawLock())
              {
                for (double y = bbSearchMinY;
                        y <= bbSearchMaxY;
                        y += steps)
                {
                  if (found)
                    break;

                  // A translation carries the location to (x, y, currentHeight). Test points and
                  // the padded box are moved by it to evaluate the candidate without moving the
                  // reconstruction.
                  Matrix4 absolutCenterMove =
                    Matrix4.Translation(
                      new Vec3(x, y, currentHeight) - rec.Location);

                  bool collisionFound = false;

                  //check if one object sample point
                  //is already in a collision with the block...?
                  isPointWithinMaterialBlock = true;
                  foreach (Vec3 point in collisionTestPoints)
                  {
                    Vec3 pointOntoBlock =
                      absolutCenterMove * point + Vec3.AxisZ * 100;

                    Ray testRay =
                      new Ray(pointOntoBlock, -Vec3.AxisZ);

                    //let the rays start high above the block, something
                    //near the center from where it can be gradually shifted
                    //until a hit is found
                    TriangleIntersection tsInsertionMaterialBlock =
                      mBlock.findRayIntersection(testRay);

                    TriangleIntersection tsInsertionAdditionalCollisionVolume = null;
                    if (CollisionObjectsMerged != null)
                      tsInsertionAdditionalCollisionVolume = CollisionObjectsMerged.findRayIntersection(testRay);

                    //strange intersections with rays without querying the ray-
                    //bbox first ... ?
                    if ((tsInsertionMaterialBlock == null) ||
                        (tsInsertionAdditionalCollisionVolume != null))
                    {
                      isPointWithinMaterialBlock = false;
                      break;
                    }
                  }

                  if (isPointWithinMaterialBlock == false)
                  {
                    continue;
                  }



                  // The padded box moved to the candidate, tested against every non-ignored
                  // neighbor exactly as at 282.
                  ABox3 tA = recExtWorldBox.GetTransformed(absolutCenterMove);


                  foreach (Reconstruction otherRec in this.Reconstructions)
                  {
                    if (otherRec == rec)
                      continue;
                    else if ((_PlaceReconstructionIgnoreObjects != null) &&
                      (_PlaceReconstructionIgnoreObjects.Contains(otherRec)))
                    {
                      continue;
                    }

                    OBox3 otherRecExtWorldBox = otherRec.DistanceMarker == null ?
                      otherRec.BoundingBoxO.GetExtendedAxisLengthOffset(3.0) :
                      otherRec.DistanceMarker.BoundingBoxO;

                    if (otherRecExtWorldBox.Intersect(tA))
                    {
                      collisionFound = true;
                    }

                    if (collisionFound == true)
                    {
                      break;
                    }
                  }

                  if (collisionFound == false)
                  {
                    // Only a passing candidate changes the location.
                    rec.Location = absolutCenterMove * rec.Location;
                    found = true;
                    break;
                  }
                }
              }
            }

            // When no grid position passes, a random point inside the search rectangle is used and
            // found is set true. The lazy branch therefore returns true on every path.
            if (found == false)
            {
              rec.Location = new Vec3(
                                   bbSearchMinX + _PlaceReconstructionRandom.NextDouble() * bbSearchWidth,
                                   bbSearchMinY + _PlaceReconstructionRandom.NextDouble() * bbSearchHeight,
                                   currentHeight);
              found = true;
            }


            if (found == true)
            {
              // A second push away from the holder area, this time with false, applied after the
              // search has chosen a position.
              MoveReconstructionAwayFromMaterialBlockSupportHolderAreaIfRequired(rec, false);
            }

            rec.Scene.EnforceDrawNow();

            // The default height is applied last, unless external information already set it.
            if (MovedToDefaultHeight == false)
              PlaceReconstructionDefaultHeight(rec);

            return found;
          }
        }
      }

      //not lazy .. very slow
      Dictionary<Reconstruction, ViewerObject> motherObjectMarkers =
        new Dictionary<Reconstruction, ViewerObject>();



      // Two markers are kept per non-ignored reconstruction. The rec lookups at 576 require rec to
      // be in Reconstructions and outside the ignore set.
      Dictionary<Reconstruction, ViewerObject> sonObjectMarkers =
        new Dictionary<Reconstruction, ViewerObject>();

      bool success = false;
      try
      {
        DentalBaseDotNet.ViewerObject.IlluminationAcquiration illumination =
          rec.AcquireIllumination(ViewerObject.IlluminationAcquirationType.nMinus);
        using (illumination)
        {
          //build distance markers
          foreach (Reconstruction curRec in Reconstructions)
          {
            DentalBaseDotNet.GreenBody.RemoveMaterialProperties props =
              curRec.GenerateRemoveMaterialProperties(false);

            if ((_PlaceReconstructionIgnoreObjects == null) ||
                (_PlaceReconstructionIgnoreObjects.Contains(curRec) == false))
            {
              // The mother marker is built with the reconstruction's own material empty space. The
              // son marker is then built from the same properties with the empty space set to
              // zero, so the two differ only in that spacing.
              motherObjectMarkers[curRec] = DentalBaseDotNet.GreenBody.CreateDistanceMarker(props, bbOBoxOnMaterialBlockZ, 2, true);
              props.MaterialEmptySpace = 0;
              sonObjectMarkers[curRec] = DentalBaseDotNet.GreenBody.CreateDistanceMarker(props, bbOBoxOnMaterialBlockZ, 2, true);
            }
          }

          // The mother markers of every other reconstruction, which include their spacing, serve
          // as targets for the soft score at 637.
          List<ViewerObject> motherObjectMarkersList =
            new List<ViewerObject>(500);
          foreach (Reconstruction motherRec in motherObjectMarkers.Keys)
          {
            if (motherRec == rec)
              continue;

            motherObjectMarkersList.Add(motherObjectMarkers[motherRec]);
          }

          // The son markers of the others plus the merged collision objects serve as targets for
          // the hard test at 608.
          List<ViewerObject> sonObjectMarkersList =
            new List<ViewerObject>();
          foreach (Reconstruction sonRec in sonObjectMarkers.Keys)
          {
            if (sonRec == rec)
              continue;

            sonObjectMarkersList.Add(sonObjectMarkers[sonRec]);
          }

          sonObjectMarkersList.Add(CollisionObjectsMerged);

          rec.Viewer.EnforceDrawNow();

          // Marks rec as the object being placed until the finally block clears it, even if an
          // exception occurs.
          _PlaceReconstructionRunningObject = rec;

          using (hg = new DentalBaseDotNet.HourGlassHolder())
          {
            mBlock.InitMeshAccelerators();
            // The search starts from the block's location; each rotation then restarts from the
            // transform saved at 512.
            rec.Location = mBlock.Location;

            Vec3 relocationDir = materialBlockAxisX;

            Vec3 recLoc = rec.Location;
            Vec3 recCenter = rec.EstimateMaterialBlockCenterDirectionForPlacementRoutines();
            relocationDir = recCenter;

            relocationDir.Normalize();
            if (relocationDir.isNaN_Or_Infinity || relocationDir.isZeroVector)
            {
              relocationDir = Vec3.AxisX;
            }

            Vec3 materialBlockCenter2 =
              mBlock.GetCenter();

            OBox3 recBBOX = rec.GetBoundingBoxO_XY(Vec3.AxisZ);
            OBox3 materialBlockScaled = recBBOX.GetScaled(new Vec3(1, 1, 0.01));

            Matrix4 origRecTransform = rec.MatrixToWorld;
            Matrix4 bestRecTransform = origRecTransform;


            // The lowest collision score seen so far. A score of zero sets bestFitZero, which ends
            // every loop at once.
            double bestFitValue = double.MaxValue;
            bool bestFitZero = false;

            double GridWidth;
            double stepSize;
            // Rotation runs from -0.3 up to just below 2π in 0.3 radian steps, about 22 angles.
            // Each angle is followed by a 0.3 mm grid in x and y.
            GridWidth = 0.3; //in radians
            stepSize = 0.3; //in mm

            // The probe points are local part centers. Without any, the reconstruction's location
            // converted to local coordinates is used.
            List<Vec3> probeMovePoints = new List<Vec3>();
            foreach (Reconstruction.Part part in rec.PartsInLocalCS)
              if (part.HasMeaningFullCenter)
                  probeMovePoints.Add(part.centerOfGravity);

            if (probeMovePoints.Count == 0)
              probeMovePoints.Add(rec.MatrixFromWorld * rec.Location);

            for (double rot = -GridWidth; rot < 2 * Math.PI + 0;
                rot += GridWidth)
            {
              if (bestFitZero)
              {
                break;
              }
              rec.MatrixToWorld = origRecTransform;
              // Rotates about world Z through the reconstruction's location, on top of the
              // original transform.
              Matrix4 recRotMove = Matrix4.Rotation(Vec3.AxisZ, rot, rec.Location);
              rec.MatrixToWorld *= recRotMove;

              Matrix4 recFixedRotTransform =
                rec.MatrixToWorld; //including the rot

              // The rotated bounding box bounds the grid so that the box stays inside the block's
              // world box. Example: block x from -49 to 49 with a 10-wide box gives posX from -44
              // to 44, about 294 steps.
              ABox3 fixRecBBOX = rec.BoundingBox;

              Vec3 localReconstructionAxisZ = rec.CalculateStampOutAxis();

              // Half the rotated height, negated, is the z offset passed to every collision
              // visualization for this angle.
              double zMove = -fixRecBBOX.Extends.z * 0.5;

              double currentStartPosX = bbWorldAlignedMaterialBlock.Min.x + fixRecBBOX.Extends.x * 0.5;
              double currentStartPosY = bbWorldAlignedMaterialBlock.Min.y + fixRecBBOX.Extends.y * 0.5;
              double maxPosX = bbWorldAlignedMaterialBlock.Max.x - fixRecBBOX.Extends.x * 0.5;
              double maxPosY = bbWorldAlignedMaterialBlock.Max.y - fixRecBBOX.Extends.y * 0.5;

              for (double posX = currentStartPosX; posX <= maxPosX; posX += stepSize)
              {
                if (bestFitZero)
                  break;

                using (Scene.GetSuppressDrawLock())
                {
                  for (double posY = currentStartPosY; posY <= maxPosY; posY += stepSize)
                  {
                    if (bestFitZero)
                      break;

                    //variable pos data only
                    Matrix4 absolutePosMove =
                      Matrix4.Translation(
                        new Vec3(posX, posY, 0) - fixRecBBOX.Center);
                    // Moves the box center to (posX, posY, 0). The reconstruction and both of its
                    // markers get the same transform so the marker tests below match the
                    // candidate.
                    Matrix4 fixRecPosTransform =
                      recFixedRotTransform * absolutePosMove;
                    rec.MatrixToWorld = fixRecPosTransform;
                    motherObjectMarkers[rec].MatrixToWorld =
                      fixRecPosTransform;
                    sonObjectMarkers[rec].MatrixToWorld =
                      fixRecPosTransform;


                    // now check obj markers, if some area around
                    // the object points is free. return if yes..
                    bool intersectionFound = false;

                    // Rays start one unit above each moved probe point and point down. If any ray
                    // misses the block, intersectionFound is set and the candidate is skipped.
                    foreach (Vec3 probePoint in probeMovePoints)
                    {
                      TriangleIntersection tsWorldIntersection =
                        mBlock.findRayIntersection(
                          new Ray(fixRecPosTransform * probePoint + Vec3.AxisZ,
                            -Vec3.AxisZ));

                      if (tsWorldIntersection == null)
                      {
                        intersectionFound = true;
                        break;
                      }
                    }

                    if (intersectionFound == true)
                      continue;


                    rec.Viewer.EnforceDrawNow();

                    using (var sonGreenBodyComputationBenchmarkToken = new DentalBaseDotNet.BenchmarkToken("VisualizeFastAndLazyCollisionPlacementHard"))
                    {
                      // Hard test: the reconstruction's mother marker against the others' son
                      // markers and the merged collision objects. Any positive count rejects the
                      // candidate.
                      if (DentalBaseDotNet.GreenBody.VisualizeFastAndLazyCollision(
                          motherObjectMarkers[rec], localReconstructionAxisZ,
                          null,
                          zMove,
                          sonObjectMarkersList,
                          -1, 1) > 0)
                      {
                        continue;
                      }
                    }

                    ViewerObject sonObject = sonObjectMarkers[rec];

                    using (var motherGreenBodyComputationBenchmarkToken = new DentalBaseDotNet.BenchmarkToken("VisualizeFastAndLazyCollisionPlacementMat"))
                    {
                      // Second hard test: the reconstruction's son marker against the block
                      // itself. A positive count rejects the candidate.
                      if (DentalBaseDotNet.GreenBody.VisualizeFastAndLazyCollision(
                          sonObject, localReconstructionAxisZ,
                          mBlock,
                          zMove, null, -1, 1) > 0)
                      {
                        continue; //impossible
                      }
                    }

                    //now check all other objects
                    double cResult = 0;
                    // The soft score measures the son marker against the other mothers' spacing,
                    // with a limit based on vertex count. Example: 600 vertices gives 600/6+10 =
                    // 110.
                    int maxCollisionCount = sonObject.VertexCount / 6 + 10;
                    using (var motherVerticesBenchmarkToken = new DentalBaseDotNet.BenchmarkToken("VisualizeFastAndLazyCollisionPlacementSoft"))
                    {
                      cResult = DentalBaseDotNet.GreenBody.VisualizeFastAndLazyCollision(
                                                  sonObject, localReconstructionAxisZ, null, zMove,
                                                  motherObjectMarkersList, -1, maxCollisionCount);
                    }


                    // The strict comparison keeps the earliest candidate for equal scores. A score
                    // within the limit marks success, and a score of zero ends the search.
                    if (cResult < bestFitValue)
                    {
                      bestFitValue = cResult;
                      bestRecTransform = fixRecPosTransform;

                      if (cResult <= maxCollisionCount)
                      {
                        success = true;
                      }

                      if (cResult <= 0)
                      {
                        bestFitZero = true;
                      }
                    }

                    rec.Viewer.EnforceDrawNow();
                    continue;
                  }

                  // Restores the original transform after each column; the next candidate
                  // overwrites it again.
                  rec.MatrixToWorld = origRecTransform;
                }
              }
            }

            //restore old state, then set
            rec.MatrixToWorld = bestRecTransform;
            Scene.EnforceDrawNow();
          }
        }
      }
      finally
      {
        // Clears the running object and disposes every marker even when the search throws.
        _PlaceReconstructionRunningObject = null;
        foreach (Reconstruction curRec in motherObjectMarkers.Keys)
        {
          ViewerObject markerObject = motherObjectMarkers[curRec];
          if (markerObject != null)
            markerObject.Dispose();
        }
        foreach (Reconstruction curRec in sonObjectMarkers.Keys)
        {
          ViewerObject markerObject = sonObjectMarkers[curRec];
          if (markerObject != null)
            markerObject.Dispose();
        }
      }

      // Applies the default height and refreshes the distance markers of all reconstructions after
      // the temporary markers are gone.
      if (MovedToDefaultHeight == false)
        PlaceReconstructionDefaultHeight(rec);

      UpdateDistanceMarkerState(false);

      return success;
    }
  }

  /// <summary>
  /// Updates or creates if the state demands it the distance marker of
  /// all reconstructions in this nesting. A distance marker is a copy
  /// of the original reconstruction only containing degenerated data
  /// for distance computation (saves memory and computation time).
  /// </summary>
  public void UpdateDistanceMarkerState(bool forceRecreate)
  {
    // A missing list is a no-op. Without forceRecreate, each reconstruction decides for itself
    // whether its marker needs rebuilding.
    if (m_Reconstructions == null)
      return;

    foreach (Reconstruction rec in m_Reconstructions)
    {
      rec.UpdateDistanceMarkerState(forceRecreate);
    }
  }

  public static bool IsSupportedImportFileType(string fname, bool requireMetaData, bool tryInteropLibraries)
  {
    try
    {
      // Null, empty and missing paths, along with any exception thrown by the existence check,
      // return false.
      if ((fname == null) || (fname == "") || (File.Exists(fname) == false))
        return false;
    }
    catch (Exception ex)
    {
      return false;
    }

    string ext = Path.GetExtension(fname).ToLowerInvariant();

    // Formats are checked in order: material block files, then the two native extensions, and each
    // match returns true at once.
    if (MaterialBlockLibrary.IsSupportedMaterialBlockFileName(fname))
      return true;

    if ((ext.EndsWith(".dentalnesting")) ||
        (ext.EndsWith(".dentalcad")))
    {
      return true;
    }

    // An .stl file is accepted when a .constructioninfo file in the same folder has a name
    // contained in the .stl name, compared case-insensitively. Example: case12.constructioninfo
    // matches case12_upper.stl.
    if (Config.ApplicationSettings.NestingConstructionInfoImportAllowed)
    {
      if (ext.EndsWith(".stl"))
      {
        //check if a constuctioninfo that is inside the
        //same folder is pointing to this file..
        try
        {
          string directory = Path.GetDirectoryName(fname);
          var constructionInfoFiles =
            Directory.GetFiles(directory, "*.constructioninfo");

          foreach (string currentConstructionInfoFile in constructionInfoFiles)
          {
            string constructionFnWithoutExt =
              Path.GetFileNameWithoutExtension(currentConstructionInfoFile);

            string selectedFileName =
              Path.GetFileNameWithoutExtension(fname);

            if (selectedFileName.ToLowerInvariant().
                       Contains(constructionFnWithoutExt.ToLowerInvariant()))
            {
              return true;
            }
          }
        }
        catch (Exception ex)
        {
          //possibly an invalide file name, no valid case then...
        }
      }
    }

    // When metadata is required, only the checks above can succeed.
    if (requireMetaData)
    {
      return false;
    }

    if (Config.ApplicationSettings.NestingExternalSTLImportAllowed == false)
      return false;

    try
    {
      // A file is supported if any CAM layout loaded from it uses an allowed reader descriptor. A
      // loader exception falls through to the extension checks.
      List<DentalNesting.DentalCAMReaders.Importer.CAMConstruction> camBlockLayouts =
        DentalNesting.DentalCAMReaders.Importer.CAMConstructionProvider.Load(fname);

      if ((camBlockLayouts != null) && (camBlockLayouts.Count() > 0))
      {
        foreach (DentalNesting.DentalCAMReaders.Importer.CAMConstruction camBlockLayout in camBlockLayouts)
        {
          //if any of those reports back as suported... we are supported
          if (DataImport.DataCAMReaderDescriptorAllowed(
                camBlockLayout.CAMReaderDescriptor) == true)
          {
            return true;
          }
        }
      }
    }
    catch (Exception e)
    {
    }

    // Plain mesh extensions are accepted only when external STL import is allowed, because that
    // switch is checked at 779.
    if ((ext.EndsWith(".stl")) ||
        (ext.EndsWith(".obj")) ||
        (ext.EndsWith(".off")) ||
        (ext.EndsWith(".zzn")))
    {
      return true;
    }

    // As a last resort, the presence of interop import interfaces is enough to report support.
    if (tryInteropLibraries == true)
    {
      if (RunCNCProcess.NestingInteropInterfacesWithFileImport != null)
        return true;
    }

    return false;
  }

  /// <summary>
  /// create one construction out of a single objects,
  /// which are fixed together relative to each other..  ..
  /// </summary>
  public Reconstruction ImportReconstructionFromFile(string fname,
    bool addToNesting)
  {
    if (string.IsNullOrEmpty(fname))
      return null;

    try
    {
      string ext = Path.GetExtension(fname).ToLowerInvariant();
      // .cam and .inf files are rejected before the support check, since that check could accept
      // them through the CAM readers.
      if ((ext.EndsWith(".cam")) ||
          (ext.EndsWith(".inf")))
      {
        return null; //protect agains the dta import
      }

      Reconstruction newReconstruction =
        null;

      // The support check runs without requiring metadata and with interop libraries allowed.
      if (Nesting.IsSupportedImportFileType(fname, false, true))
      {
        try
        {
          bool overrideMaterialBlockFromNesting = false;
          newReconstruction =
            DataImport.ImportReconstruction(this, fname, out overrideMaterialBlockFromNesting);

          if (newReconstruction == null)
            return null;
        }
        catch (Exception exception)
        {
          // Import exceptions are reported without being rethrown.
          DentalConfig.ErrorReporting.HandleException(new Exception("Nesting.ImportReconstructionException", exception), false);
        }
      }
      else
        return null;

      // Defaults are set before the reconstruction is optionally added with the default
      // inclination.
      newReconstruction.InitializeDefaults();

      if (addToNesting == true)
      {
        AddReconstruction(newReconstruction, true, ClampMachineAxisLimits.DefaultInclination);
      }

      if (newReconstruction != null)
        return newReconstruction;
    }
    catch (Exception ex)
    {
    }

    // Any exception in the outer block is swallowed and ends in null.
    return null;
  }


  /// <summary>
  /// This method that creates a construction out of a single fused reconstruction
  /// collection object,
  /// </summary>
  /// <param name="objects"> all overlapping joined objects .</param>
  /// <param name="nestingAxisGlobal"> normal vector for placement and orientation (normal to a plane).</param>
  /// <param name="addToNesting">adds the new reconstruction to the nesting</param>
  /// <param name="reposition">repositions the reconstruction when it is added to the nesting</param>
  /// <returns></returns>
  public Reconstruction CreateReconstructionFromObjects(List<ViewerObject> objects,
    Vec3 nestingAxisGlobal,
    bool addToNesting, bool reposition)
  {
    // Collision detection stays disabled until the new reconstruction has been oriented, moved and
    // optionally added.
    using (new DisableCollisionDetectionAcquiration(this))
    {
      using (new DentalBaseDotNet.HourGlassHolder())
      {
        Reconstruction newReconstruction =
          new Reconstruction(this, objects);

        // Objects without triangles yield null, and nothing is added.
        if (newReconstruction.TriangleCount == 0)
        {
          return null;
        }

        // Rotates about the reconstruction's location so that the given axis maps onto world Z. A
        // zero axis, or one already equal to Z, leaves the orientation unchanged, and so does an
        // axis containing NaN or infinity.
        if (!nestingAxisGlobal.isNaN_Or_Infinity)
        {
          nestingAxisGlobal.Normalize();

          if (!nestingAxisGlobal.isZeroVector && !nestingAxisGlobal.isEqual(Vec3.AxisZ))
          {
            newReconstruction.MatrixToWorld *= Matrix4.Rotation(nestingAxisGlobal, Vec3.AxisZ, newReconstruction.Location);
          }
        }
        else
        {
          // Default value
          nestingAxisGlobal = Vec3.AxisZ;
        }

        // The XY oriented box is used to align the longer horizontal extent with X.
        OBox3 orientationOBB =
          newReconstruction.BoundingBoxO_XY;

        Vec3 obbRefAxis0 = orientationOBB.GetAxis(0);
        Vec3 obbRefAxis1 = orientationOBB.GetAxis(1);

        Matrix4 dirLocalMat = Matrix4.Identity;

        //the bigger axis is the x-axis
        if (obbRefAxis0.Length < obbRefAxis1.Length)
        {
          Vec3 h = obbRefAxis0;
          obbRefAxis0 = obbRefAxis1;
          obbRefAxis1 = -h;
        }

        obbRefAxis0.Normalize();
        obbRefAxis1.Normalize();

        // If either axis is zero, the rotation stays the identity.
        if ((obbRefAxis1.Length > 0) && (obbRefAxis0.Length > 0))
          dirLocalMat = Matrix4.TransformationFromCoordinateSystem(
                                          obbRefAxis0, obbRefAxis1, Vec3.AxisZ);

        // Translates the box center to the origin first, then applies the rotation, so the part
        // lies centered on the origin.
        dirLocalMat = Matrix4.Translation(
          -orientationOBB.Center) * dirLocalMat;

        newReconstruction.MatrixToWorld *= dirLocalMat;

        // The location's height is reset to zero before scaling.
        Vec3 resetLoc = newReconstruction.Location;
        resetLoc.z = 0;
        newReconstruction.Location = resetLoc;

        newReconstruction.ScaleAbsolute(ScalingFactor);

        Vec3 nestingDirectionGlobal = new Vec3(1, 0, 0);
        Vec3 nestingDirectionGlobal2 = new Vec3(0, 1, 0);

        // We need to move the new reconstruction away from the last one
        if (m_Reconstructions.Count > 0)
        {
          // The new reconstruction is placed along +X next to the last one, at half of each size
          // plus the larger minimum distance. Example: widths 10 and 14 with minimum distances 1
          // and 2 give 5+7+2 = 14.
          Reconstruction otherRec =
            m_Reconstructions.Last();

          if (otherRec.TriangleCount > 0)
          {
            double distanceToTake = Math.Max(newReconstruction.MinimumDistance,
                                             otherRec.MinimumDistance);

            Vec3 moveAway = nestingDirectionGlobal *
              (newReconstruction.GetSizeInDirection(nestingDirectionGlobal) * 0.5 +
              otherRec.GetSizeInDirection(nestingDirectionGlobal) * 0.5 +
                      distanceToTake);

            if (!moveAway.isNaN_Or_Infinity)
            {
              newReconstruction.Location = otherRec.Location + moveAway;
            }
          }
        }

        if (addToNesting)
        {
          // The caller's reposition flag is passed on when the reconstruction is added.
          AddReconstruction(newReconstruction, reposition, true);
        }

        return newReconstruction;
      }
    }
  }

  public bool Limit4AxisMachineMovement
  {
    get
    {
      return this._Limit4AxisMachineMovement;
    }
    set
    {
      // Assigning the current value does nothing.
      if (this._Limit4AxisMachineMovement != value)
      {
        // The mode is read before the value changes so that it can be restored.
        NestingGUIMode nestingGuiMode = this.m_NestingGUIMode;

        this._Limit4AxisMachineMovement = value;

        // In arrange mode, switching to None and back re-enters the mode so that it picks up the
        // new limit.
        if (nestingGuiMode == NestingGUIMode.ArrangeObjects)
        {
          //Update ArrangeObject mode by resetting it
          this.NestingGUIMode = NestingGUIMode.None;
          this.NestingGUIMode = nestingGuiMode;
        }
      }
    }
  }

  public void BestFitRotationFor4AxisMachines(bool visualize)
  {
    // Applies the single-reconstruction overload to each reconstruction in list order.
    foreach (Reconstruction rec in m_Reconstructions)
    {
      this.BestFitRotationFor4AxisMachines(rec, visualize);
    }
  }
  #endregion
}
