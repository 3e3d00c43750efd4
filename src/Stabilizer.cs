/*
 * Builds a stabilizer body for one reconstruction in a nesting. It also defines two invisible
 * collider types used around the material block. The main Stabilizer constructor gathers the
 * reconstruction's supports that run to a material block and derives a direction from them. It
 * asks GreenBody.CreateStabilizer for a mesh, falls back to an oriented box if that fails, and
 * stores the resulting axes and pedestal center as mesh data. Most other members read that mesh
 * data back, or borrow CNC, fixed-position and connectable states from the linked reconstruction.
 * That reconstruction is held only through a weak reference. MaterialBlockBorderDummy likewise
 * keeps a weak reference to its material block and stays hidden and unclickable.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using System.Linq;

using DentalConfig;
using DentalBaseDotNet;
using DentalData;
using System.Drawing;

namespace DentalNesting
{
   /// <summary>
   /// A nesting object tied weakly to one reconstruction. Its computed directions and pedestal
   /// center live in mesh data keys such as SubObject_AxisM, SubObject_AxisB and
   /// SubObject_CenterOfBottom, so they travel with the mesh data rather than in fields.
   /// </summary>
   [Serializable]
   public class Stabilizer : Reconstruction
   {
      /// <summary>
      /// Set to true at the start of the building constructor and cleared only when the generated
      /// mesh passes the size checks. Objects made with the nesting-only constructor keep false.
      /// </summary>
      private bool _IsInvalidStabilizer = false;
      public bool IsInvalidStabilizer { get { return _IsInvalidStabilizer; } }

      [NonSerialized]
      private IStabilizerEditInterface _StabilizerEditInterface;
      public IStabilizerEditInterface StabilizerEditInterface { get { return _StabilizerEditInterface; } }

      /// <summary>
      /// Copied from the building constructor's toggleBuccalSide argument. That value is XORed with
      /// each support's estimate to pick the supports on the other side.
      /// </summary>
      public bool StabilizerToggledBuccalSide = false;

      /// <summary>
      /// Returns true when the linked reconstruction reports true. A null or false there does not
      /// override this object's own base value.
      /// </summary>
      public override bool? IsInCNCFile
      {
         get
         {
            if (Reconstruction != null)
            {
               // If the reconstruction is in use, we are too very probably
               if (Reconstruction.IsInCNCFile.GetValueOrDefault(false))
               {
                  return true;
               }
            }
            return base.IsInCNCFile;
         }
      }
      /// <summary>
      /// Uses the linked reconstruction's file name only when it is in a CNC file and the name is
      /// non-empty; otherwise the base value is returned.
      /// </summary>
      public override string IsInCNCFileLastFoundFileDuringRefresh
      {
         get
         {
            if (Reconstruction != null)
            {
               // If the reconstruction is in use, we are too very probably
               if (Reconstruction.IsInCNCFile.GetValueOrDefault(false) && !string.IsNullOrEmpty(Reconstruction.IsInCNCFileLastFoundFileDuringRefresh))
               {
                  return Reconstruction.IsInCNCFileLastFoundFileDuringRefresh;
               }
            }
            return base.IsInCNCFileLastFoundFileDuringRefresh;
         }
      }

      /// <summary>
      /// Fixed when the base says so, when the linked reconstruction is a FixedReconstructions, or
      /// when that reconstruction is itself fixed.
      /// </summary>
      public override bool IsPositionFixed
      {
         get
         {
            return base.IsPositionFixed || (Reconstruction != null && (Reconstruction is FixedReconstructions || Reconstruction.IsPositionFixed));
         }
      }
      /// <summary>
      /// Since &amp;&amp; binds tighter than ||, this means: base connectable, and either no linked
      /// reconstruction or one that is not a FixedReconstructions and is connectable.
      /// </summary>
      public override bool IsConnectable
      {
         get
         {
            return base.IsConnectable && (Reconstruction == null || !(Reconstruction is FixedReconstructions) && Reconstruction.IsConnectable);
         }
      }

      /// <summary>
      /// Stays null until a create has run, so HasPedestalToStandUp falls back to the current
      /// settings.
      /// </summary>
      ulong? _stabilizerFlagsOnLastCreate = null;

      /// <summary>
      /// Builds no geometry, so IsInvalidStabilizer stays false and StabilizerFlagsOnLastCreate
      /// stays null.
      /// </summary>
      public Stabilizer(Nesting nesting) : base(nesting)
      {
         InitializeDefaults();
      }

      /// <summary>
      /// A new empty list on each call, so a stabilizer contributes no file names to save.
      /// </summary>
      public override List<string> SaveFileNames
      {
         get
         {
            return new List<string>();
         }
      }
      public override List<string> SaveFileNamesInProjectDir
      {
         get
         {
            return new List<string>();
         }
      }


      public override string ToString()
      {
         return NameShort + ": " + base.ToString();
      }

      public virtual void InitializeStabilizer()
      {
         InitializeDefaults();
      }
      /// <summary>
      /// Runs from both constructors and from the Reconstruction setter, so every step here must
      /// tolerate repeated calls.
      /// </summary>
      public override void InitializeDefaults()
      {
         // Cleared before the base defaults. HasConstructionImplantGeometryWithoutInterface then
         // reads a count of zero for this object and parses no implants from it.
         SetMeshData_Int("SubObject_Count", null);
         base.InitializeDefaults();
         __ScaleFactorCurrentlySetValueWithoutScaling(ScaleFactorCurrently);
         SetMaterialEmptySpace(GetNestingParameterOrDefault(NestingParam.MaterialEmptySpace), 0);
         {
            // Removing before adding keeps exactly one subscription of the handler, however many
            // times the defaults are re-run.
            GetContextMenuStripContent -= Stabilizer_GetContextMenuStripContentEvent;
            GetContextMenuStripContent += Stabilizer_GetContextMenuStripContentEvent;
         }
         NameShort = ConfigBase.Translation["Nesting.Stabilizer"];
         SetMeshData_String("SubObject_TypeString", "NestingStabilizer");
         var rr = Reconstruction;
         // Stores the linked reconstruction's name, or an empty string when it is unset or already
         // collected.
         SetMeshData_String("SubObject_NestingStabilizerReconstruction", rr == null ? "" : rr.Name);
         VisualizeParts = true;
         UpdateNestingColors();
      }
      public bool StabilizerLoadedFromLibrary
      {
         get
         {
            // Reads the unsuffixed key first, then the "_0" suffixed key, then defaults to 0. The
            // setter writes only the unsuffixed key.
            return (GetMeshData_Int("SubObject_StabilizerLoadedFromLibrary") ?? GetMeshData_Int("SubObject_StabilizerLoadedFromLibrary_0") ?? 0) != 0;
         }
         set
         {
            SetMeshData_Int("SubObject_StabilizerLoadedFromLibrary", value ? 1 : 0);
         }
      }
      /// <summary>
      /// Counts supports whose other end is a material block and those whose other end is the
      /// linked reconstruction. The result is false only when both counts are high. Example: 3 to
      /// the reconstruction and 2 to blocks gives false; 3 and 1 gives true.
      /// </summary>
      public override bool CreateSupportsRequired
      {
         get
         {
            if (!IsConnectable)
            {
               return false;
            }
            if (Supports == null || Supports.Count == 0)
            {
               return true;
            }

            int n_rec = 0;
            int n_bl = 0;
            foreach (var support in Supports)
            {
               var o = support.GetOtherReconstruction(this);
               if (o is MaterialBlock)
               {
                  n_bl++;
               }
               else if (o == Reconstruction)
               {
                  n_rec++;
               }
            }
            return !(n_rec > 2 && n_bl > 1);
         }
      }

      /// <summary>
      /// A weak reference, so the stabilizer does not keep its reconstruction alive. The getter
      /// returns null once that object has been collected.
      /// </summary>
      WeakReference m_ReconstructionRef = null;
      public Reconstruction Reconstruction
      {
         get
         {
            if (m_ReconstructionRef == null)
            {
               return null;
            }
            return m_ReconstructionRef.Target as Reconstruction;
         }
         set
         {
            if (value == null)
            {
               m_ReconstructionRef = null;
            }
            else
            {
               m_ReconstructionRef = new WeakReference(value);
            }
            // Re-running the defaults refreshes the stored reconstruction name after the link
            // changes.
            InitializeDefaults();
         }
      }

      /// <summary>
      /// Intentionally empty, so absolute scaling leaves the stabilizer mesh unchanged.
      /// </summary>
      public override void ScaleAbsolute(double scaleFactor)
      {
         // Stabilizer is not scalable
      }

      /// <summary>
      /// Null until the building constructor has run. From then on it holds the settings flags that
      /// were passed to CreateStabilizer.
      /// </summary>
      public ulong? StabilizerFlagsOnLastCreate { get { return _stabilizerFlagsOnLastCreate; } }
      /// <summary>
      /// Uses the flags from the last create, else the current application flags. True when the bit
      /// with value 4 is clear. Example: flags 5 give 5 &amp; 4 = 4, so false; flags 3 give true.
      /// </summary>
      public bool HasPedestalToStandUp { get { return ((StabilizerFlagsOnLastCreate ?? DentalData.Config.ApplicationSettings.NestingStabilizerFlags) & 4ul) == 0; } }

      /// <summary>
      /// Old markers are deleted before the visibility checks, so a hidden or non-visualized
      /// stabilizer ends up with none. All markers are projected onto the bottom plane of the box
      /// that spans this object and its reconstruction.
      /// </summary>
      protected override void UpdatePartVisualizers()
      {
         if (Nesting.IsTemporaryHiddenNesting)
         {
            return;
         }
         DeletePartVisualizers();
         if (!VisualizeParts)
         {
            return;
         }
         if (IsDisposedViewerObject || !Visible || !IsAddedToViewer)
         {
            return;
         }
         if (m_PartVisualizers == null)
         {
            m_PartVisualizers = new List<ViewerObject>();
         }

         Vec3 dirB = GetMeshData_Direction("SubObject_AxisB", true) ?? Vec3.NaN;
         Vec3 centerBottom = GetMeshData_Point("SubObject_CenterOfBottom", true) ?? Vec3.NaN;
         Vec3 estimatedDirFromReconstructions = StabilizerDirectionUsedForCalculation;

         var bb = BoundingBox;
         if (Reconstruction != null)
         {
            bb.ExtendBy(Reconstruction.BoundingBox);
         }
         var plane = bb.GetPlane(Vec3.AxisZ);
         var fromBottom = plane.GetTranslated(Vec3.AxisZ * 1);
         if (!centerBottom.isNaN_Or_Infinity)
         {
            m_PartVisualizers.Add(Scene.AddSphereMarker(plane.projectPoint(centerBottom), 10.0 / 1000, Color.Yellow));
         }
         // Without a stored pedestal center, the arrows start at the object's location instead.
         Vec3 startFrom = !centerBottom.isNaN_Or_Infinity ? centerBottom : Location;

         if (!dirB.isNaN_Or_Infinity && !dirB.isZeroVector)
         {
            m_PartVisualizers.Add(Scene.AddArrowMarker(plane.projectPoint(startFrom), plane.projectPoint(startFrom + dirB * 10), Color.Blue));
         }

         // The two green arrows reach as far as the mesh spans along the stored direction and
         // along its opposite, measured from the start point.
         if (!estimatedDirFromReconstructions.isNaN_Or_Infinity && !estimatedDirFromReconstructions.isZeroVector)
         {
            estimatedDirFromReconstructions.Normalize();
            double maxSpan = GetSpanMax(estimatedDirFromReconstructions, startFrom, true);
            double maxSpanNeg = GetSpanMax(-estimatedDirFromReconstructions, startFrom, true);
            m_PartVisualizers.Add(Scene.AddArrowMarker(plane.projectPoint(startFrom), plane.projectPoint(startFrom + estimatedDirFromReconstructions * maxSpan), Color.LightGreen));
            m_PartVisualizers.Add(Scene.AddArrowMarker(plane.projectPoint(startFrom), plane.projectPoint(startFrom - estimatedDirFromReconstructions * maxSpanNeg), Color.LightGreen));
         }

         Scene.EnforceDrawSoon();

      }

      /// <summary>
      /// Collects one top point per tooth index and takes the XY direction from the point with the
      /// highest tooth index toward the one with the lowest. It returns that direction as
      /// out_stabDir. It returns the averaged axisB, with that direction removed, as
      /// out_fromCOnstructionToStab. The pedestal center is placed 20 units past the bounding box
      /// face along that side.
      /// </summary>
      public static bool EstimateInitialStabilizerCenter(Reconstruction rec, out Vec3 out_pedestalCenter, out Vec3 out_stabDir, out Vec3 out_fromCOnstructionToStab)
      {
         out_pedestalCenter = Vec3.NaN;
         out_stabDir = Vec3.Zero;
         out_fromCOnstructionToStab = Vec3.Zero;

         if (rec == null)
         {
            return false;
         }

         var rrpigcs = rec.PartsInGlobalCS;
         List<Vec3> tooth_tops = new List<Vec3>();
         SortedList<int, int> tooth_top_sorted_indices = new SortedList<int, int>();

         Vec3 avgaxisb = Vec3.Zero;

         foreach (var rp in rrpigcs)
         {
            // A part is kept if it is a bottom mill part or has a meaningful center; only parts
            // with neither are skipped.
            if (!rp.IsBottomMillPart && !rp.HasMeaningFullCenter)
            {
               continue;
            }
            // The first part seen for each tooth index wins; later parts on the same tooth are
            // ignored.
            if (tooth_top_sorted_indices.ContainsKey(rp.ToothIndexOnJaw))
            {
               continue;
            }

            // Prefers the bottom center and falls back to the center of gravity. The part is
            // skipped only when both are NaN or infinite.
            Vec3 toothTop = rp.centerOfBottom;
            if (toothTop.isNaN_Or_Infinity)
            {
               toothTop = rp.centerOfGravity;
            }

            if (toothTop.isNaN_Or_Infinity)
            {
               continue;
            }

            tooth_top_sorted_indices.Add(rp.ToothIndexOnJaw, tooth_tops.Count);
            tooth_tops.Add(toothTop);

            // A tooth whose axisB is not finite still counts as a top point but adds nothing to
            // the averaged axis.
            Vec3 caxisb = rp.axisB;
            if (caxisb.isNaN_Or_Infinity)
            {
               continue;
            }
            avgaxisb += CPlane.ZPlane.projectVector(rp.axisB);
         }

         if (tooth_tops.Count <= 0)
         {
            return false;
         }

         avgaxisb.Normalize();

         // SortedList.Values is ordered by key, so this gives the list position of the smallest
         // tooth index, and the next line that of the largest.
         int lowestIndex = tooth_top_sorted_indices.Values[0];
         int highestIndex = tooth_top_sorted_indices.Values[tooth_top_sorted_indices.Values.Count - 1];

         Vec3 lowest = tooth_tops[lowestIndex];
         Vec3 highest = tooth_tops[highestIndex];
         var dirz = CPlane.ZPlane.projectVector(lowest - highest).GetNormalized();
         // With a single tooth, lowest equals highest and the difference is zero, so X is used as
         // the bridge direction.
         if (dirz.isNaN_Or_Infinity || dirz.isZeroVector)
         {
            dirz = Vec3.AxisX;
         }

         // The correct estimation of stabdir to make it aligned with the bridge's z direction
         avgaxisb = new CPlane(dirz, 0).projectVector(avgaxisb);

         // When the summed axis is parallel to the bridge direction, projection removes it
         // entirely. The cross product with Z then gives a horizontal vector perpendicular to the
         // bridge.
         if (avgaxisb.isZeroVector)
         {
            avgaxisb = dirz.Cross(Vec3.AxisZ).GetNormalized();
         }

         // Orients the box by Z and the side direction, so its face toward -avgaxisb lies on the
         // side opposite the stabilizer.
         var bb = rec.GetBoundingBoxO_XY(Vec3.AxisZ, avgaxisb);

         var pedmid = bb.GetPlane(-avgaxisb).projectPoint(rec.Location) - avgaxisb * 20;//Estimate from rec: 2 cm to avgaxisb. Estimating stabilizer might override that

         out_pedestalCenter = pedmid;
         out_stabDir = dirz;
         out_fromCOnstructionToStab = avgaxisb;

         return true;
      }
      /// <summary>
      /// Thrown by the building constructor when at most one support qualifies for the stabilizer.
      /// </summary>
      public class DidNotFindUsableSupportsException : Exception
      {
         public DidNotFindUsableSupportsException()
         {

         }
      }
      /// <summary>
      /// Derives the stabilizer's direction from the reconstruction's supports, builds the body,
      /// checks it and stores axes in mesh data. A failed build still yields a fallback box, marked
      /// invalid.
      /// </summary>
      public Stabilizer(Reconstruction recForStabilizer, Nesting Nesting, bool toggleBuccalSide, Vec3 StabilizerNextDirectionIfKnown) : base(Nesting)
      {
         _stabilizerFlagsOnLastCreate = 0;

         /* Calculate the direction of the stabilizer */
         {
            _IsInvalidStabilizer = true;
            var supports = new List<KeyValuePair<ViewerObject, ViewerObject>>();
            var innerPoints = new List<Vec3>();
            // Remove-material data is taken from every non-fixed reconstruction in the nesting,
            // not only the one being stabilized.
            var mdrps = new List<GreenBody.RemoveMaterialProperties>(Nesting.Reconstructions.Count);
            foreach (var r in Nesting.Reconstructions)
            {
               if ((r is FixedReconstructions))
               {
                  continue;
               }
               var rp = r.GenerateRemoveMaterialProperties(true);
               mdrps.Add(rp);
            }


            Vec3 dirSumTemp = Vec3.Zero;
            StabilizerToggledBuccalSide = toggleBuccalSide;


            Vec3 estimatedDirFromReconstructions = new Vec3(0, 0, 0);
            List<Vec3> uniquePoints = new List<Vec3>();
            foreach (var support in recForStabilizer.Supports)
            {
               if (support == null || support.ToReconstruction == null || support.FromReconstruction == null || support.IsDisposedViewerObject)
               {
                  continue;
               }
               support.UpdateNestingColors();

               Reconstruction otherReco = null;
               Vec3 rotherLocGlob = Vec3.Zero;
               Vec3 rothererLocGlob = Vec3.Zero;
               // Orients each support so that rotherLocGlob is the end at the block or stabilizer
               // and rothererLocGlob the end at the other reconstruction. Supports from a block to
               // a block are skipped.
               if ((support.ToReconstruction is MaterialBlock || support.ToReconstruction is Stabilizer))
               {
                  if (support.FromReconstruction is MaterialBlock)
                  {
                     continue; // Toreconstruction is always the goal reconstruction
                  }
                  otherReco = support.FromReconstruction;
                  rotherLocGlob = support.ToLocationGlobal;
                  rothererLocGlob = support.FromLocationGlobal;
               }
               else if ((support.FromReconstruction is MaterialBlock || support.FromReconstruction is Stabilizer))
               {
                  otherReco = support.ToReconstruction;
                  rothererLocGlob = support.ToLocationGlobal;
                  rotherLocGlob = support.FromLocationGlobal;
               }

               if (otherReco != null && !(otherReco is Stabilizer) && !(otherReco is MaterialBlock))
               {
                  // Supports that reach a stabilizer rather than a block are left out here, even
                  // though the branch above accepted them.
                  if (support.FromReconstruction is MaterialBlock || support.ToReconstruction is MaterialBlock)
                  {
                     // An explicit per-support choice wins. When it is null, the estimate is XORed
                     // with the toggle. Example: estimate true and toggle true gives false, so
                     // toggling swaps the side used.
                     if (support.IsSupportUsedForNextStabilizer ?? (support.IsSupportUsedForNextStabilizerEstimate ^ toggleBuccalSide))
                     {
                        // Sums unit vectors pointing from the reconstruction end toward the block
                        // end. The sum is normalized below once all supports are in.
                        dirSumTemp += (rotherLocGlob - rothererLocGlob).GetNormalized();
                        uniquePoints.Add(rothererLocGlob);
                        {
                           var item = new KeyValuePair<ViewerObject, ViewerObject>(support, otherReco);
                           supports.Add(item);
                           innerPoints.Add(rotherLocGlob);
                        }
                     }
                  }
               }
            }
            // Fewer than two qualifying supports throw before any mesh work starts.
            if (supports.Count <= 1)
            {
               throw new DidNotFindUsableSupportsException();
            }
            dirSumTemp.Normalize();

            // A caller-supplied finite, non-zero direction wins. Otherwise the tooth-top estimate
            // is used, and as a last resort the longest XY-projected distance between two support
            // points on the reconstruction side.
            if (!StabilizerNextDirectionIfKnown.isNaN_Or_Infinity && !StabilizerNextDirectionIfKnown.isZeroVector)
            {
               estimatedDirFromReconstructions = StabilizerNextDirectionIfKnown.GetNormalized();
            }
            else
            {
               estimatedDirFromReconstructions = Vec3.Zero;

               if (EstimateInitialStabilizerCenter(recForStabilizer, out Vec3 pedmid, out Vec3 stabDir, out Vec3 fromrectostab))
               {
                  estimatedDirFromReconstructions = stabDir;
               }
               else
               {
                  // Example: points (0,0,0), (3,4,5) and (1,0,0) give XY differences of lengths 5,
                  // 1 and about 4.47, so (3,4,0) is kept.
                  for (int k = 0; k < uniquePoints.Count; k++)
                  {
                     Vec3 t1 = uniquePoints[k];
                     for (int l = k + 1; l < uniquePoints.Count; l++)
                     {
                        Vec3 t2 = uniquePoints[l];
                        var dif = CPlane.ZPlane.projectVector(t2 - t1);
                        if (estimatedDirFromReconstructions.Length < dif.Length)
                        {
                           estimatedDirFromReconstructions = dif;
                        }
                     }
                  }
               }
               // The correct estimation of stabdir to make it aligned with the bridge's z direction
               estimatedDirFromReconstructions.Normalize();
            }


            Vec3 avgAxisO = Vec3.Zero;
            // The stamp-out axis comes from the reconstruction only when stamping in bridge
            // direction is on and forcing the bridge axis to Z is off. Otherwise Z is used.
            if (DentalData.Config.ApplicationSettings.NestingStampOutStabilizerInBridgeDirection && !DentalData.Config.ApplicationSettings.NestingStabilizerForcesBridgeAxisToZ)
            {
               avgAxisO = recForStabilizer.CalculateStampOutAxis();
            }
            else
            {
               avgAxisO = Vec3.AxisZ;
            }

            var spFlags = DentalData.Config.ApplicationSettings.NestingStabilizerFlags;
            ViewerObject nbody = null;
            try
            {
               nbody = GreenBody.CreateStabilizer(recForStabilizer, estimatedDirFromReconstructions, dirSumTemp, Nesting.MaterialBlockBeforeFirstStampOut, mdrps, avgAxisO, BlockMinmumDistance, GetNestingParameterOrDefault(NestingParam.StabilizerMaxConnectingHeight), GetNestingParameterOrDefault(NestingParam.StabilizerMinConnectingHeight), supports, innerPoints, spFlags);

               if (nbody != null)
               {
                  // The result is rejected if it has at most 10 triangles, or if the longer of its
                  // two XY box axes is at most 4 or the shorter at most 0.5.
                  if (nbody.TriangleCount <= 10 || (Math.Max(nbody.BoundingBoxO_XY.GetAxis(0).LengthXY, nbody.BoundingBoxO_XY.GetAxis(1).LengthXY) <= 4 || Math.Min(nbody.BoundingBoxO_XY.GetAxis(0).LengthXY, nbody.BoundingBoxO_XY.GetAxis(1).LengthXY) <= 0.5))
                  {
                     ExoMessageBox.Show(ConfigBase.Translation["Nesting.StabilizerProblem"]);
                     nbody.Dispose();
                     nbody = null;
                  }
               }
            }
            catch (Exception ex)
            {
               /* This is a rare problem and we do not want to report it as crash. */
               ErrorReporting.HandleException(new Exception("GreenBody.CreateStabilizer crash", ex), false);
               // The exception is reported with false as the second argument. nbody stays null, so
               // the fallback box below is built.
               ExoMessageBox.Show(ConfigBase.Translation["Nesting.StabilizerProblem"] + " (crashed) ");
            }

            // Fallback: a box around all support points, oriented by Z and the estimated
            // direction, at least 2.0 high. Example: a height of 0.5 is extended by 1.5.
            // IsInvalidStabilizer stays true on this path.
            if (nbody == null || nbody.TriangleCount <= 10)
            {
               if (nbody != null)
               {
                  nbody.Dispose();
               }
               var tooth_tops = new List<Vec3>();
               tooth_tops.AddRange(innerPoints);
               tooth_tops.AddRange(uniquePoints);

               var maxhullPoints = new OBox3(tooth_tops, Vec3.AxisZ, estimatedDirFromReconstructions);
               var maxhullPointsHeight = maxhullPoints.GetAxis(2).GetLength();
               var minHeight = 2.0;
               if (maxhullPointsHeight < minHeight)
               {
                  maxhullPoints.ExtendAxisLengthOffset(Vec3.AxisZ * (minHeight - maxhullPointsHeight));
               }

               nbody = MeshFactoryDotNet.CreateBox(recForStabilizer.Viewer, maxhullPoints);
            }
            else
            {
               _IsInvalidStabilizer = false;
            }



            // When a material block exists and the distance parameter is not NaN, the body is
            // shifted in Z so its top matches the block's top.
            if (nbody != null && Nesting.MaterialBlock != null && !double.IsNaN(GetNestingParameterOrDefault(NestingParam.StabilizerDistanceFromTop)))
            {
               nbody.MatrixToWorld *= Matrix4.Translation(Vec3.AxisZ * (Nesting.MaterialBlock.BoundingBox.Max.z - nbody.BoundingBox.Max.z));
               nbody.ApplyTransformationToMesh();
            }


            _stabilizerFlagsOnLastCreate = spFlags;
            // Pedestal direction and center must be read from the generated mesh before its mesh
            // data is cleared and the mesh copied into this object.
            var avgaxisbTrueValue = nbody.GetMeshData_Direction("NestingStabilizer_PedestalDirection", true);
            var centerBottomTrueValue = nbody.GetMeshData_Point("NestingStabilizer_PedestalCenter", true);
            nbody.ClearMeshData();
            SetMeshFrom(nbody,
               disableAutoMeshDataUpdate: true
               );
            // Clearing nbody's data means the copy arrives without it. The defaults re-add type
            // string and name, and the axes are written after them.
            InitializeDefaults();

            StabilizerDirectionUsedForCalculation = estimatedDirFromReconstructions;
            SetMeshData_Direction("SubObject_AxisO", avgAxisO, true);

            // AxisB is stored only when present, finite and non-zero, and then normalized.
            // Otherwise StabilizerDirectionUsedForCalculationPedestalDir returns zero.
            if (avgaxisbTrueValue != null)
            {
               if (!avgaxisbTrueValue.Value.isNaN_Or_Infinity)
               {
                  if (!avgaxisbTrueValue.Value.isZeroVector)
                  {
                     SetMeshData_Direction("SubObject_AxisB", avgaxisbTrueValue.Value.GetNormalized(), true);
                  }
               }
            }

            SetMeshData_Direction("SubObject_AxisM", estimatedDirFromReconstructions, true);
            // A missing pedestal center is stored as NaN. UpdatePartVisualizers then skips the
            // yellow marker and starts arrows at Location.
            SetMeshData_Point("SubObject_CenterOfBottom", centerBottomTrueValue ?? Vec3.NaN, true);
            SetMeshData_Int("SubObject_StabilizerFlags", (int)spFlags);
            StabilizerDirectionUsedForCalculation = estimatedDirFromReconstructions;
         }

         UpdateVisualizers();

         // A fallback box is shown half transparent so it is visibly distinct from a checked
         // stabilizer.
         if (IsInvalidStabilizer)
         {
            base.OpacitySignedWithVisibility = 0.5;
         }
      }

      /// <summary>
      /// Backed by the AxisM mesh data key, so the value lives with the mesh data. The getter
      /// returns zero when the key is missing.
      /// </summary>
      public Vec3 StabilizerDirectionUsedForCalculation
      {
         get
         {
            return GetMeshData_Direction("SubObject_AxisM", true) ?? Vec3.Zero;
         }
         set
         {
            SetMeshData_Direction("SubObject_AxisM", value, true);
         }
      }

      public Vec3 StabilizerDirectionUsedForCalculationPedestalDir
      {
         get
         {
            return GetMeshData_Direction("SubObject_AxisB", true) ?? Vec3.Zero;
         }
      }

      public Vec3 StabilizerDirectionUsedForCalculationPedestalCenter
      {
         get
         {
            // Read as the stored point. A missing value gives zero.
            return GetMeshData_Point("SubObject_CenterOfBottom", true) ?? Vec3.Zero;
         }
      }


      /// <summary>
      /// Writes this object's ID for the file being written into metadata and into the upper 16
      /// bits of the triangle features. Example: ID 3 becomes 0x00030000; only the low 16 bits of
      /// the ID fit.
      /// </summary>
      public override void UpdateReconstructionMetaDataBeforeWriting(int CurrentReconstructionIDInWrittenFile)
      {
         ClearReconstructionMetaDataBeforeWriting();

         SetMeshData_String("SubObject_NestingStabilizerReconstruction", Reconstruction == null ? "" : Reconstruction.Name);

         _UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile = CurrentReconstructionIDInWrittenFile;

         SetTriangleFeatures((uint)(CurrentReconstructionIDInWrittenFile << 16), 0xFFFF0000u);
         NestingConstructionGUID = NestingConstructionGUID;
         SetMeshData_Int(MetaDataBeforeWriting_strNestingID, CurrentReconstructionIDInWrittenFile);
         if (Reconstruction != null)
         {
            // Reads the ID field the linked reconstruction stores during its own pass. That pass
            // has to run first for the value to belong to the current file.
            SetMeshData_Int("SubObject_Stabilizer_NID_Reco", Reconstruction._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile);
         }
         if (StabilizerLoadedFromLibrary)
         {
            // Flush cache as new NIDs need to be written
            StabilizerLoadedFromLibrary = StabilizerLoadedFromLibrary;
         }
      }
      /// <summary>
      /// Adds one checkable button mirroring VisualizeParts. Each check change flips the property,
      /// and a null collection adds nothing.
      /// </summary>
      public void Stabilizer_GetContextMenuStripContentEvent(System.Windows.Forms.ToolStripItemCollection objectItem, ObjectPartInfo objPart)
      {
         if (objectItem == null)
         {
            return;
         }

#pragma warning disable CA2000 // Dispose objects before losing scope
         var toggler_VisualizeNesting = new System.Windows.Forms.ToolStripButton(ConfigBase.Translation["Nesting.SubObjectVisualize"]);
#pragma warning restore CA2000 // Dispose objects before losing scope
         toggler_VisualizeNesting.CheckOnClick = true;
         toggler_VisualizeNesting.Checked = VisualizeParts;
         toggler_VisualizeNesting.CheckStateChanged += (sender, args) =>
         {
            VisualizeParts = !VisualizeParts;
         };
         objectItem.Add(toggler_VisualizeNesting);
      }
   }

   /// <summary>
   /// A reconstruction collidion with the material block.
   /// </summary>
   [Serializable]
   public class ColliderReconstruction : Reconstruction
   {
      /// <summary>
      /// Adds nothing to the base construction; the subclass sets the state.
      /// </summary>
      public ColliderReconstruction(Nesting nesting) : base(nesting)
      {
      }
      /// <summary>
      /// Clears all mesh data before the base defaults, so no keys from an earlier state survive.
      /// </summary>
      public override void InitializeDefaults()
      {
         ClearMeshData();
         base.InitializeDefaults();
         NameShort = "ColliderReconstruction";
         SetMeshData_String("SubObject_TypeString", "ColliderReconstruction");

      }
   }
   /// <summary>
   /// An invisible, unclickable collider standing for the material block's border. It keeps a weak
   /// reference to the block and gives no hit.
   /// </summary>
   [Serializable]
   public class MaterialBlockBorderDummy : ColliderReconstruction
   {
      [NonSerialized]
      WeakReference m_MBRef = null;
      public MaterialBlockBorderDummy(Nesting nesting, MaterialBlock mb) : base(nesting)
      {
         // The block reference is set before the defaults run, so the defaults can count on it.
         Update(mb);
         InitializeDefaults();
      }
      /// <summary>
      /// Zero empty space, hidden, zero opacity and no mouse collision, on top of the cleared
      /// collider defaults.
      /// </summary>
      public override void InitializeDefaults()
      {
         base.InitializeDefaults();
         __ScaleFactorCurrentlySetValueWithoutScaling(ScaleFactorCurrently);
         SetMaterialEmptySpace(0, 0);

         NameShort = "MaterialBlockBorderDummy";
         SetMeshData_String("SubObject_TypeString", "MaterialBlockBorderDummy");
         SetMeshData_String("SubObject_NestingStabilizerReconstruction", null);
         UpdateNestingColors();
         Visible = false;
         Opacity = 0;
         IsMouseCollider = MouseColliderState.Nothing;
      }
      public virtual void Update(MaterialBlock mb)
      {
         // A null or triangle-free block clears the reference, so MaterialBlock then returns null.
         if (mb == null || mb.TriangleCount == 0)
         {
            m_MBRef = null;
            return;
         }
         m_MBRef = new WeakReference(mb);
      }
      /// <summary>
      /// This class gives no hit for any start point.
      /// </summary>
      public virtual ObjectPartInfo GetHit(Vec3 from)
      {
         return null;
      }

      /// <summary>
      /// Returns null when no block was set or when the block has been collected.
      /// </summary>
      public MaterialBlock MaterialBlock
      {
         get
         {
            if (m_MBRef == null)
            {
               return null;
            }
            return m_MBRef.Target as MaterialBlock;
         }
      }
   }
}
