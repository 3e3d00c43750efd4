/*
 * Brings reconstructions into the nesting, turns them to meet machine axis limits, and stamps
 * their material out of the material block. Import and creation from viewer objects both end in
 * AddReconstruction. Creation also lays the part flat, turns its longer side along X and places it
 * beside the last reconstruction on +X. BestFitRotationFor4AxisMachines calls
 * EnforceNestingAxisRestrictions first when the milling axis points downward.
 * RemoveReconstructionMaterialFromBlock can enforce axes, then checks free space against the
 * pre-stamp-out block and only then cuts, recording each reconstruction's matrix. The code shares
 * m_Reconstructions, the m_UpdateSupports queue, the error marker and the saved pre-stamp-out
 * block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using ConfigBase = DentalConfig.ConfigBase;
using DentalConfig;
using DentalData;
using DentalBaseDotNet;
using System.Windows.Forms;
using Application = System.Windows.Application;
using Matrix4 = DentalBaseDotNet.Matrix4;
using Config = DentalData.Config;

namespace DentalNesting
{
    public partial class Nesting : IDisposable, INesting
    {
        /// <summary>
        /// Returns null for an empty name, a .cam or .inf extension, an unsupported type, a null
        /// import result, or any exception. Otherwise it initializes defaults and, if asked, adds
        /// the reconstruction with default-inclination clamping.
        /// </summary>
        public Reconstruction ImportReconstructionFromFile(string fname, bool addToNesting)
            {
                if (string.IsNullOrEmpty(fname))
                {
                    return null;
                }
                try
                {
                    // Lower-casing makes the extension test case-insensitive, so "PART.CAM" gives
                    // ".cam" and is rejected.
                    string ext = Path.GetExtension(fname).ToLowerInvariant();
                    if (ext.EndsWith(".cam") || ext.EndsWith(".inf"))
                    {
                        return null;
                    }

                    Reconstruction rec = null;

                    if (Nesting.IsSupportedImportFileType(fname, false, true))
                    {
                        try {
                            bool isInCNCFile = false;
                            // When this call throws, the exception is reported and rec stays null.
                            // The call on rec below then fails and the outer catch returns null.
                            rec = DataImport.ImportReconstruction(this, fname, out isInCNCFile);
                            if (rec == null)
                            {
                                return null;
                            }
                        }
                        catch (Exception ex)
                        {
                            ErrorReporting.HandleException(new Exception("Nesting.ImportReconstructionException", ex), false);
                        }
                    
                    }
                    else
                    {
                        return null;
                    }
                    


                    // Defaults are set before AddReconstruction, so the nesting never holds an
                    // uninitialized reconstruction.
                    rec.InitializeDefaults();

                    if (addToNesting)
                    {
                        AddReconstruction(rec, true, ClampMachineAxisLimits.DefaultInclination);
                    }
                    return rec;

                }
                catch (Exception)
                {
                    return null;
                }
            }

            /// <summary>
            /// Builds a reconstruction from the given objects and turns nestingAxisGlobal onto +Z.
            /// It then turns the longer side of its XY bounding box onto X and drops its location
            /// to z = 0. It scales the part and places it beside the last reconstruction. Collision
            /// detection is off and the hourglass shows while this runs. Returns null when the
            /// objects give no triangles.
            /// </summary>
            public Reconstruction CreateReconstructionFromObjects(List<ViewerObject> objects, Vec3 nestingAxisGlobal, bool addToNesting, bool reposition)
            {
                using(DisableCollisionDetectionAcquiration dca = new DisableCollisionDetectionAcquiration(this))
                using (new HourGlassHolder()) {
              
                    Reconstruction rec = new Reconstruction(this, objects);
                    if (rec.TriangleCount == 0)
                    {
                        return null;
                    }

                    // A NaN or infinite axis means "no rotation" and is replaced by +Z. A zero
                    // axis, or one already equal to +Z, also leaves the matrix unchanged.
                    if (!nestingAxisGlobal.isNaN_Or_Infinity)
                    {
                        nestingAxisGlobal.Normalize();
                        if (!nestingAxisGlobal.isZeroVector && !nestingAxisGlobal.isEqual(Vec3.AxisZ))
                        {
                            // The rotation pivots about rec.Location, so the part turns in place
                            // instead of swinging around the world origin.
                            rec.MatrixToWorld *= Matrix4.Rotation(nestingAxisGlobal, Vec3.AxisZ, rec.Location);
                        }
                    }
                    else 
                    {
                        nestingAxisGlobal = Vec3.AxisZ;
                    }
                    OBox3 bb2d = rec.BoundingBoxO_XY;
                    Vec3 v0 = bb2d.GetAxis(0);
                    Vec3 v1 = bb2d.GetAxis(1);

                    var matr = Matrix4.Identity;
                    // When the first box axis is the shorter one, the axes are exchanged and the
                    // new second axis is negated. For an (a, b, Z) frame, (b, -a, Z) keeps the
                    // same handedness because b × (-a) = a × b.
                    if (v0.Length < v1.Length)
                    {
                        var v2 = v0;
                        v0 = v1;
                        v1 = -v2;
                    }

                    v0.Normalize();
                    v1.Normalize();
                    // The coordinate-system transform is built only when both axes still have
                    // length after normalizing. A degenerate box keeps the identity rotation and
                    // gets only the centering translation.
                    if (v1.Length > 0 && v0.Length > 0)
                    {
                        matr = Matrix4.TransformationFromCoordinateSystem(v0, v1, Vec3.AxisZ);
                    }
                    // Combining with a translation by the negated box center moves the center of
                    // the XY box to the origin before the alignment takes effect.
                    matr = Matrix4.Translation(-bb2d.Center) * matr;
                    rec.MatrixToWorld *= matr;

                    Vec3 foo = rec.Location;
                    // Only the height is cleared, so the part rests at z = 0 and keeps its XY
                    // position.
                    foo.z = 0;
                    
                    rec.Location = foo;
                    rec.ScaleAbsolute(ScalingFactor);


                    Vec3 dir = new Vec3(1, 0, 0);


                    // The reference is the last reconstruction already in the nesting, because rec
                    // has not been added yet. With an empty nesting, or an empty reference mesh,
                    // rec stays where the centering put it.
                    if (m_Reconstructions.Count > 0)
                    {
                        Reconstruction refRec = m_Reconstructions[m_Reconstructions.Count - 1];
                        if (refRec.TriangleCount > 0)
                        {

                            // The gap is the larger of the two minimum distances. The offset adds
                            // half of each size along X. Example: rec 10 wide, reference 14 wide,
                            // distances 1 and 2 gives 5 + 7 + 2 = 14, so rec sits at
                            // reference.Location + (14, 0, 0).
                            double useDist = Math.Max(rec.MinimumDistance, refRec.MinimumDistance);
                            Vec3 desired = dir * (rec.GetSizeInDirection(dir) * 0.5 + refRec.GetSizeInDirection(dir) * 0.5 + useDist);
                            if (!desired.isNaN_Or_Infinity)
                            {
                                rec.Location = refRec.Location + desired;
                            }
                        }
                    }

                    if (addToNesting)
                    {
                        AddReconstruction(rec, reposition, true);
                    }
                    return rec;
                }
            }

        public bool Limit4AxisMachineMovement {
            get
            {
                return _Limit4AxisMachineMovement;
            }
            set
            {
                // Only a real change does anything. If arrange mode is active, the GUI mode is
                // cycled through None and back, so entering ArrangeObjects runs again under the
                // new limit.
                if (_Limit4AxisMachineMovement != value) {
                    var prev = m_NestingGUIMode;
                    _Limit4AxisMachineMovement = value;
                    if (prev == NestingGUIMode.ArrangeObjects) {
                        NestingGUIMode = NestingGUIMode.None;
                        NestingGUIMode = prev;
                    }

                }
            }
        }

        /// <summary>
        /// Applies the 4-axis best fit to every reconstruction in turn. The individual results are
        /// discarded.
        /// </summary>
        public void BestFitRotationFor4AxisMachines(bool visualize) {
            foreach (var rec in m_Reconstructions) {
                BestFitRotationFor4AxisMachines(rec, visualize);
            }
        }


        /// <summary>
        /// Turns rec about its own location so that its steepest insertion direction tilts only
        /// along the machine axis with the smaller angle limit. Stabilizers are rejected. Returns
        /// true when rec or its stabilizer was rotated, and true for a null or fixed rec. Returns
        /// false without a machine descriptor or a usable milling axis. The optional angle
        /// threshold, in degrees, triggers a reset to default inclination after large turns.
        /// </summary>
        public bool BestFitRotationFor4AxisMachines(Reconstruction rec, bool visualize, double resetInclinationWhenRotationIsLargerThanThisAngleInDegrees = double.NaN)
        {
            if (rec == null || rec.IsPositionFixed)
            {
                return true;
            }
            if (CurrentMachineDescriptor == null)
            {
                return false;
            }
            bool ret = false;


            if (rec is Stabilizer)
            {
                return false;
            }

            var cncAxis = rec.CalculateMillingAxis(true, ClampMachineAxisLimits.None);
            if (cncAxis.isNaN_Or_Infinity || cncAxis.isZeroVector)
            {
                return false;
            }
            // A milling axis that does not point upward is first clamped to machine limits. If it
            // still does not point upward afterwards, the method throws instead of rotating.
            if (cncAxis.Dot(Vec3.AxisZ) <= 0) {
                // apply default limits first
                if (EnforceNestingAxisRestrictions(rec, visualize, ClampMachineAxisLimits.Machine)) {
                    ret = true;
                }
                cncAxis = rec.CalculateMillingAxis(true, ClampMachineAxisLimits.None);
                if (cncAxis.Dot(Vec3.AxisZ) <= 0)
                {
                    throw new Exception("BestFitRotationFor4AxisMachines could not fix initial zAxis direction");
                }
            }

            // Visual feedback is suppressed for a temporarily hidden nesting, whatever the caller
            // asked for.
            visualize = visualize && !IsTemporaryHiddenNesting;

            var _dA = (CurrentMachineDescriptor.MachineAngleA / 180) * Math.PI;
            var _dB = (CurrentMachineDescriptor.MachineAngleB / 180) * Math.PI;

            // Tilting is done around the axis whose limit angle is smaller. Degrees and radians
            // order the same way, so the conversion does not change this choice.
            var axis = _dA < _dB ? Vec3.AxisX : Vec3.AxisY;

            var parts = rec.PartsInGlobalCS;
            Vec3 startV = Vec3.Zero;
            double startDot = double.MaxValue;
            List<Vec3> vectorsFromPart = new List<Vec3>();

            foreach (var p in parts)
            {
                // Pass 0 applies the normal part rules. Pass 1 runs only for screw channels that
                // rec reports as angulated, and only when the angulated-screw-channel setting is
                // on. Such a channel can then contribute a second direction.
                for (int i = 0; i <= 1; ++i)
                {
                    bool valid = false;
                    if (i > 0)
                    {
                        if (!Config.ApplicationSettings.NestingLimit4AxisForAngulatedScrewChannelHoles || p.surfaceType != SurfaceType.ScrewChannel)
                        {
                            continue;
                        }
                        bool? tmp = rec.IsScrewChannelAngulatedOfElementIndexInBridge(p.ElementIndexInBridge);
                        if (tmp != true) {
                            continue;
                        }
                        valid = true;
                    }

                    // Bottom-mill parts, screw channels and veneer cut directions are used with
                    // their insertion axis. Abutment, conus-abutment, travaged-abutment and crown
                    // parts are used too, and the compound |= marks them valid so their axisO
                    // replaces the insertion axis below. All other parts are skipped.
                    if (!p.IsBottomMillPart && p.surfaceType != SurfaceType.ScrewChannel && p.surfaceType != SurfaceType.VeneerCutDirection)
                    {
                        if (!(valid |= p.surfaceType == SurfaceType.TravagedAbutment || p.surfaceType == SurfaceType.Abutment || p.surfaceType == SurfaceType.ConusAbutmentPart || p.surfaceType == SurfaceType.Crown))
                        {
                            continue;
                        }
                    }

                    Vec3 axisInsertion = p.axisInsertion;
                    // For a valid screw channel the secondary axis is preferred when usable.
                    // Otherwise it falls to the valid branch and uses axisO, and failing that
                    // keeps axisInsertion.
                    if (valid && p.surfaceType == SurfaceType.ScrewChannel && Config.ApplicationSettings.NestingLimit4AxisForAngulatedScrewChannelHoles && !p.axisSecondary.isNaN_Or_Infinity && !p.axisSecondary.isZeroVector)
                    {
                        axisInsertion = p.axisSecondary;
                    }
                    else if (valid)
                    {
                        if (!p.axisO.isNaN_Or_Infinity && !p.axisO.isZeroVector)
                        {
                            axisInsertion = p.axisO;
                        }
                    }

                    // Only directions on the same side as the milling axis count. A direction
                    // within dot 0.999 of one already collected is dropped; for unit vectors that
                    // is about 2.6 degrees.
                    if (!axisInsertion.isNaN_Or_Infinity && !axisInsertion.isZeroVector && axisInsertion.Dot(cncAxis) > 0 ) {
                        bool foundSimilarAxis = false;
                        foreach (var v in vectorsFromPart)
                        {
                            if (v.Dot(cncAxis) > 0 && v.Dot(axisInsertion) >= 0.999)
                            {
                                foundSimilarAxis = true;
                                break;
                            }
                        }
                        if (!foundSimilarAxis)
                        {
                            vectorsFromPart.Add(axisInsertion);
                            var dot = axisInsertion.Dot(Vec3.AxisZ);
                            // startV ends as the kept direction with the smallest Z component, so
                            // it is the most tilted one.
                            if (dot < startDot)
                            {
                                startDot = dot;
                                startV = axisInsertion;
                            }
                        }
                    }
                }
            }

            // With no usable part direction the milling axis itself is the start direction.
            if (startV.isZeroVector || startV.isNaN_Or_Infinity)
            {
                startV = cncAxis;
            }

            if (startV.isZeroVector) {
                return ret;
            }
            // cos(0.5°) ≈ 0.99996, so the minimum always yields 0.9989, which is about 2.7 degrees
            // from vertical.
            var allowedDotForNumericalIssues = Math.Min(0.9989, Math.Cos(0.5 * Math.PI / 180));
            if (startV.Dot(Vec3.AxisZ) >= allowedDotForNumericalIssues ) {
                // A nearly vertical start direction needs no turn when there is at most one
                // direction, or when all directions are nearly vertical. The result then reflects
                // only the earlier clamping.
                if (vectorsFromPart.Count <= 1 || vectorsFromPart.All(v => v.Dot(Vec3.AxisZ) >= allowedDotForNumericalIssues))
                {
                    return ret;
                }
            }

            // Projecting onto the XY plane keeps only the horizontal direction of the tilt, which
            // is what a rotation about Z can change.
            Vec3 startV_proj = new CPlane(Vec3.AxisZ,0).projectVector(startV).GetNormalized();


            // Flipping the machine axis to the tilt's side keeps the turn at most 90 degrees.
            // Example: a tilt toward (-1, 0, 0) with axis X uses -X, so the dot is 1 and no turn
            // is needed.
            if (axis.Dot(startV_proj) < 0)
            {
                axis = -axis;
            }

            Matrix4 rotM = Matrix4.Zero;
            if (vectorsFromPart.Count > 1) {
                // With several directions the machining optimizer proposes a matrix from the B and
                // A limits, passed in that order.
                rotM = GreenBody.TransformAxesForOptimalMachining(vectorsFromPart.ToArray(), _dB, _dA, true);
            }

            // A zero or non-finite optimizer result falls back to a plain turn of the tilt
            // direction onto the machine axis about rec.Location. A usable result is wrapped in
            // translations so it pivots about rec.Location too.
            if (rotM.isNaN_Or_Infinity || rotM.isZero)
            {
                rotM = Matrix4.Rotation(startV_proj, axis, rec.Location);
            }
            else {
                rotM = Matrix4.Translation(-rec.Location) * rotM * Matrix4.Translation(rec.Location);
            }

            // The turn is applied only when both horizontal vectors are usable and differ by more
            // than dot 0.9999, about 0.8 degrees. This gate is checked even when the matrix came
            // from the optimizer.
            if (!startV_proj.isNaN_Or_Infinity && !startV_proj.isZeroVector && !axis.isNaN_Or_Infinity && !axis.isZeroVector && startV_proj.Dot(axis) < 0.9999)
            {
                // When visualizing, the part flashes red and the view zooms to show it. It is
                // drawn at once and held 20 ms before it moves. The saved material is restored
                // afterwards.
                var bak = rec.RenderMaterial;
                if (visualize)
                {
                    rec.SetColorDiffuseAndSpecular(Color.Red);
                    rec.ZoomOutUntilCompletelyVisible();
                    rec.Viewer.EnforceDrawNow();
                    Thread.Sleep(20);
                }
                    
                ret = true;
                rec.MatrixToWorld *= rotM;
                // The stabilizer gets the same matrix, so it stays attached to the turned
                // reconstruction.
                if (rec.Stabilizer != null) {
                    rec.Stabilizer.MatrixToWorld *= rotM;
                }
                // When the horizontal turn exceeds the threshold, inclination is reset to the
                // default limits. Example: threshold 45, dot 0.5 gives acos 60° > 45, so it
                // resets. The axes before and after are captured first. When enforcement rotated
                // rec, no preform placement is active and rec has a stabilizer, the stabilizer
                // gets the identical rotation.
                if (!double.IsNaN(resetInclinationWhenRotationIsLargerThanThisAngleInDegrees) && Math.Acos(startV_proj.Dot(axis)) * 180 / Math.PI > resetInclinationWhenRotationIsLargerThanThisAngleInDegrees) {
                    var resetCurDir = rec.CalculateMillingAxis(true, ClampMachineAxisLimits.None);
                    var resetNewDir = rec.CalculateMillingAxis(true, ClampMachineAxisLimits.DefaultInclination);
                    if (EnforceNestingAxisRestrictions(rec, visualize, ClampMachineAxisLimits.DefaultInclination) && !PreformPlacementUsed && rec.Stabilizer != null) {
                        rec.Stabilizer.MatrixToWorld *= Matrix4.Rotation(resetCurDir, resetNewDir, rec.Location);
                    }
                }
                rec.UpdateDistanceMarkerState(true);
                if (visualize)
                {
                    rec.RenderMaterial = bak;
                    Scene.EnforceDrawSoon();
                }
                return true;
            }


            return ret;
            
        }
    




        /// <summary>
        /// Works on a copy of the reconstruction list, so rotating does not disturb the iteration.
        /// </summary>
        public void EnforceNestingAxisRestrictions(bool visualize, ClampMachineAxisLimits axisType)
        {
            EnforceNestingAxisRestrictions(Reconstructions, visualize, axisType);
        }

        public void EnforceNestingAxisRestrictions(List<Reconstruction> recs, bool visualize, ClampMachineAxisLimits axisType)
        {
            // A null list is ignored. Per-reconstruction results are not reported.
            if (recs == null)
            {
                return;
            }
            foreach (var rec in recs)
            {
                EnforceNestingAxisRestrictions(rec, visualize, axisType);
            }
        }





        /// <summary>
        /// Rotates rec about its location so its unclamped milling axis becomes the axis clamped by
        /// axisType. Only rec's matrix changes here; a stabilizer must be turned by the caller.
        /// Returns true when it rotated, and also for a null or fixed rec or while preform
        /// placement is used. Returns false for None or when no turn is needed.
        /// </summary>
        public bool EnforceNestingAxisRestrictions(Reconstruction rec, bool visualize, ClampMachineAxisLimits axisType)
        {
            if (rec == null || rec.IsPositionFixed)
            {
                return true;
            }
            if (PreformPlacementUsed) {
                return true;
            }
            if (axisType == ClampMachineAxisLimits.None)
            {
                return false;
            }
            visualize = visualize && !IsTemporaryHiddenNesting;
            var cncAxis = rec.CalculateMillingAxis(true, ClampMachineAxisLimits.None);
            var cncAxisClamped = rec.CalculateMillingAxis(true, axisType);
            // Both axes must be finite and non-zero. A turn smaller than dot 0.9999, about 0.8
            // degrees, is skipped as already satisfied.
            if (!cncAxis.isNaN_Or_Infinity && !cncAxis.isZeroVector && !cncAxisClamped.isNaN_Or_Infinity && !cncAxisClamped.isZeroVector && cncAxis.Dot(cncAxisClamped) < 0.9999)
            {
                var bak = rec.RenderMaterial;
                if (visualize)
                {
                    rec.SetColorDiffuseAndSpecular(Color.Red);
                    rec.ZoomOutUntilCompletelyVisible();
                    rec.Viewer.EnforceDrawNow();
                    Thread.Sleep(20);
                }
                rec.MatrixToWorld *= Matrix4.Rotation(cncAxis, cncAxisClamped, rec.Location);
                rec.UpdateDistanceMarkerState(true);
                if (visualize)
                {
                    rec.RenderMaterial = bak;
                    Scene.EnforceDrawSoon();
                }
                return true;
            }
         return false;
        }
        public void MinimizeReconstructionHeight(IReadOnlyList<Reconstruction> reconstructions)
        {
            // Nothing happens for a null or empty list. Each call uses a fresh optimizer.
            if (reconstructions == null || reconstructions.Count == 0)
            {
                return;
            }
            NestingHeightOptimizer opti = new NestingHeightOptimizer();
            opti.MinimizeReconstructionHeight(this, reconstructions);
        }

        public bool RemoveReconstructionMaterialFromBlock()
        {
            // Defaults to a real stamp-out of all reconstructions, reverting the block first and
            // fixing axes if the configuration requires it.
            return RemoveReconstructionMaterialFromBlock(false);
        }
        public bool RemoveReconstructionMaterialFromBlock(bool simulationOnly)
        {
            return RemoveReconstructionMaterialFromBlock(simulationOnly, Reconstructions,true,true,false);
        }
        /// <summary>
        /// Checks that each reconstruction fits the block, then cuts them out. The checks look at
        /// free space, forbidden mask areas and distances to fixed parts. The simulation mode stops
        /// after the checks. Returns false when an error is reported, the user cancels, preform
        /// placement is used, there is no block, or cutting fails. Red markers in the scene show
        /// the problem areas.
        /// </summary>
        public bool RemoveReconstructionMaterialFromBlock(bool simulationOnly, List<Reconstruction> recs, bool revertToBlockBeforeStampOut,bool fixAxesIfRequiredInCurrentConfiguration, bool doNotDoAnyCollisiondetection)
        {
            // An empty list never stamps anything. In a real run with revert requested, it still
            // restores the block, so stamping out nothing undoes earlier cuts.
            if (recs == null || recs.Count == 0)
            {
                if (simulationOnly)
                {
                    return false;
                }
                if (revertToBlockBeforeStampOut)
                {
                    RemoveReconstructionMaterialFromBlock_Revert();
                }
                return false;
            }

            if (PreformPlacementUsed) {
                return false;
            }

            // The merged collision object is kept out of the viewer. It collects distance markers
            // of fixed parts, which serve as extra obstacles in the check.
            using (NestingCollisionObject ncoMerged = new NestingCollisionObject(this))
            {
                ncoMerged.IsAddedToViewer = false;

                using (new HourGlassHolder())
                {
                    // The marker from the previous run is removed before new errors are drawn.
                    if (_optional_error_marker != null)
                    {
                        _optional_error_marker.Dispose();
                        _optional_error_marker = null;
                    }

                    List<Reconstruction> recsToCheck = new List<Reconstruction>();
                    Bitmap forbiddenAreaBitmap = null;

                    

                    int foundFreeSpaceErrors = 0;

                    if (MaterialBlock == null)
                    {
                        return false; // block must not be null
                    }



                    // Axes are forced only when this setting is on, the machine stamps out in
                    // bridge direction and collision detection runs. A second setting picks manual
                    // rotation limits or machine limits.
                    if (fixAxesIfRequiredInCurrentConfiguration && Config.ApplicationSettings.NestingStampOutForceReconstructionAxes && CurrentMachineDescriptor != null && CurrentMachineDescriptor.StampOutInBridgeDirection && !doNotDoAnyCollisiondetection) {
                        EnforceNestingAxisRestrictions(recs, true, Config.ApplicationSettings.NestingStampOutForceReconstructionAxesManualRotationLimitsOnly ? ClampMachineAxisLimits.ManualRotationLimits : ClampMachineAxisLimits.Machine);
                    }

                    // Supports and distance markers are updated before any geometry is collected
                    // for the check.
                    UpdateSupports(true, false, false, null);
                    foreach (var rec in recs)
                    {
                        rec.UpdateDistanceMarkerState(false);
                    }
                    List<Reconstruction> recsWhichAreInvalid = new List<Reconstruction>();

                    foreach (var rec in recs)
                    {
                            // Fixed reconstructions, including those already in a CNC file, are
                            // not checked. Their separated distance marker, clipped to the block's
                            // box, goes into the merged obstacle mesh. A failure there is reported
                            // and that reconstruction is skipped.
                            if (rec is FixedReconstructions || rec.IsPositionFixed || rec.IsInCNCFile == true)
                        {
                            var props = rec.GenerateRemoveMaterialProperties(false);

                            bool useDefaultDistanceMarker = true;
                            try {
                                using (var distToStampOutObj = rec.CreateSeparatedDistanceMarker(ref props, new OBox3(MaterialBlock.BoundingBox), 0, false, ref useDefaultDistanceMarker))
                                {
                                    if (distToStampOutObj != null && distToStampOutObj.TriangleCount > 0)
                                    {
                                        distToStampOutObj.ApplyTransformationToMesh();
                                        ncoMerged.CopyIntoMesh(distToStampOutObj, false);
                                    }
                                }
                                continue;
                            }
                            catch (Exception crashEx) {
                                ErrorReporting.HandleException(new Exception("CreateSeparatedDistanceMarker crash", crashEx), false);
                                continue;
                            }
                        }
                        else if (rec is Stabilizer)
                        {
                            Stabilizer stab = rec as Stabilizer;
                            if (stab.Reconstruction == null || stab.Reconstruction.IsDisposedViewerObject || stab.Reconstruction is FixedReconstructions)
                            {
                                continue;
                            }
                        }
                        if (rec != null && !(rec is MaterialBlock))
                        {
                            recsToCheck.Add(rec);
                        }
                    }

                    MaterialBlock blockToOperateOn = MaterialBlock;
                    // The check uses the block as it was before the first stamp-out, when such a
                    // copy exists. Material already removed by earlier cuts then does not count as
                    // missing.
                    if (MaterialBlockBeforeFirstStampOut != null && !MaterialBlockBeforeFirstStampOut.IsDisposedViewerObject && MaterialBlockBeforeFirstStampOut.TriangleCount > 0)
                    {
                        blockToOperateOn = MaterialBlockBeforeFirstStampOut;
                    }
                    // The forbidden-area mask is used only with collision detection on. Holding
                    // Left Ctrl and Left Shift with the hotkey setting at 1 or more skips it.
                    if (!doNotDoAnyCollisiondetection && !(DentalData.Config.ApplicationSettings.NestingStampOutAllowHotkeysForDisableCollision >=1 && System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) && System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift))) {
                        if (blockToOperateOn != null) {
                            forbiddenAreaBitmap = blockToOperateOn.ForbiddenAreaImageMaskGeneral;
                        }
                    }
               
                    // While the mask is shown as the block texture, the original texture is kept
                    // so it can be put back after the check.
                    ITexture blockTextureBackup = MaterialBlock.GetTexture(0);
                    
                    if (forbiddenAreaBitmap != null)
                    {

                        MaterialBlock.SetTexture(0, true, ITexture.CreateFromBitmap(Scene, forbiddenAreaBitmap));
                        Scene.EnforceDrawNow();
                    }

                    if (!doNotDoAnyCollisiondetection && recsToCheck.Count > 0)
                    {

                        // The marker is drawn unlit in solid red, is not picked by the mouse and
                        // is not serialized.
                        _optional_error_marker = new ViewerObject(Scene);
                        _optional_error_marker.IsAddedToViewer = true;
                        _optional_error_marker.SerializationDisabled = true; // do not serialize
                        RenderMaterial quiteBasicMarkerMaterial = new RenderMaterial();
                        {
                            quiteBasicMarkerMaterial.BackSideColorScaling = 1.0;
                            quiteBasicMarkerMaterial.ColorAmbient = Color.Red;
                            quiteBasicMarkerMaterial.ColorDiffuse = Color.Red;
                            quiteBasicMarkerMaterial.ColorSpecular = Color.Red;
                            quiteBasicMarkerMaterial.ColorEmissive = Color.Red;
                        }


                        _optional_error_marker.IsMouseCollider = MouseColliderState.False;
                        _optional_error_marker.RenderMaterial = quiteBasicMarkerMaterial;
                        _optional_error_marker.Lighting = false;
                        // The check returns error flags per reconstruction. Non-zero entries mark
                        // that reconstruction invalid, and all flags are ORed into one value.
                        Dictionary<Reconstruction, int> rerr = Reconstruction.VisualizeMissingMaterial(blockToOperateOn, recsToCheck, false, ncoMerged, CollisionObjectsMerged, forbiddenAreaBitmap, _optional_error_marker);
                        if (rerr != null) {
                            foreach (var key in rerr.Keys) {
                                var val = rerr[key];
                                if (val != 0) {
                                    recsWhichAreInvalid.Add(key);
                                    foundFreeSpaceErrors |= val;
                                }
                            }
                        }


                        Scene.EnforceDrawNow();

                        if (forbiddenAreaBitmap != null)
                        {
                            MaterialBlock.SetTexture(0, true, blockTextureBackup);
                            Scene.EnforceDrawNow();
                        }

                        // Holding Left Ctrl, Left Shift and Left Alt with the hotkey setting at 2
                        // or more downgrades a mask violation to a free-space error. Collisions
                        // must also be allowed, and no unsupported distance may be present.
                        // Example: MaskViolation alone becomes FreeSpace.
                        if (DentalData.Config.ApplicationSettings.NestingStampOutAllowHotkeysForDisableCollision >= 2 && System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) && System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) && System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftAlt) && DentalData.Config.ApplicationSettings.NestingAllowCollisions && 0 != (foundFreeSpaceErrors & (int)FARRemoveReconstructionMaterialFromBlockError.MaskViolation) && 0 == (foundFreeSpaceErrors & (int)FARRemoveReconstructionMaterialFromBlockError.UnsupportedDistance)) {
                            foundFreeSpaceErrors = foundFreeSpaceErrors | (int)FARRemoveReconstructionMaterialFromBlockError.FreeSpace;
                            foundFreeSpaceErrors = foundFreeSpaceErrors & ~(int)FARRemoveReconstructionMaterialFromBlockError.MaskViolation;
                        }
                        // A custom handler replaces the dialogs, and its false aborts. Without
                        // one, a mask violation or unsupported distance shows an OK-only message
                        // and aborts. A free-space error asks OK/Cancel, and Cancel aborts.
                        if (RemoveReconstructionMaterialFromBlockCustomErrorHandler != null)
                        {
                                if (RemoveReconstructionMaterialFromBlockCustomErrorHandler(this, foundFreeSpaceErrors) == false)
                                {
                                    return false;
                                }
                        }
                        else {
                        
                            if ((foundFreeSpaceErrors & (int)FARRemoveReconstructionMaterialFromBlockError.MaskViolation) != 0 || (foundFreeSpaceErrors & (int)FARRemoveReconstructionMaterialFromBlockError.UnsupportedDistance) != 0)
                            {
                                SolverenMessageBox.Show(ConfigBase.Translation["Nesting.MaterialOutsideBlockOccuredXY"], "Nesting", MessageBoxButton.OK);
                                return false;

                            }
                            else if ((foundFreeSpaceErrors & (int)FARRemoveReconstructionMaterialFromBlockError.FreeSpace) != 0) {
                                if (SolverenMessageBox.Show(ConfigBase.Translation["Nesting.MaterialOutsideBlockOccured"], "Nesting", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                                {
                                    return false;
                                }
                            }
                        }
                    }

                    // A simulation ends here after the checks passed and leaves the block
                    // untouched.
                    if (simulationOnly)
                    {
                        return true;
                    }

                    

                    // only actually stamp out
                    try {

                        // Reverting first makes repeated calls cut from the original block, not
                        // from an already cut one.
                        if (revertToBlockBeforeStampOut)
                        {
                            RemoveReconstructionMaterialFromBlock_Revert();
                        }
                        // A new pre-stamp-out copy is taken when none exists, when it is empty, or
                        // when it is the current block itself. That also clears the record of
                        // stamped-out reconstructions.
                        if (m_MaterialBlockBeforeFirstStampOut == null || m_MaterialBlockBeforeFirstStampOut.TriangleCount == 0 || m_MaterialBlockBeforeFirstStampOut == m_MaterialBlock)
                        {
                            m_ReconstructionsStampedOutSinceLastRevert = null;
                            MaterialBlockBeforeFirstStampOut = new MaterialBlock(this, MaterialBlock);
                            MaterialBlockBeforeFirstStampOut.NameShort = ConfigBase.Translation["MaterialBlock.BeforeStampOut"];
                            m_MaterialBlockBeforeFirstStampOut.FileName = MaterialBlock.FileNameAfterLoading;
                        }
                        MaterialBlock.FileNameBeforeStampOut = MaterialBlockBeforeFirstStampOut.FileName;
                        MaterialBlock.RemoveReconstructionMaterialFromBlock(recs, CollisionObjectsMerged);


                        // Each stamped reconstruction's NestingMatrix is stored, and a later entry
                        // for the same reconstruction overwrites the earlier one.
                        if (m_ReconstructionsStampedOutSinceLastRevert == null)
                        {
                            m_ReconstructionsStampedOutSinceLastRevert = new Dictionary<Reconstruction, Matrix4>();
                        }
                        foreach (var rec in recs) {
                            m_ReconstructionsStampedOutSinceLastRevert[rec] = rec.NestingMatrix;
                        }

                        // After cutting, the reconstructions that failed the check are visualized
                        // again with the flag set.
                        if (foundFreeSpaceErrors != 0 && recsToCheck.Count > 0)
                        {
                            Reconstruction.VisualizeMissingMaterial(blockToOperateOn, recsWhichAreInvalid, true, ncoMerged, CollisionObjectsMerged, forbiddenAreaBitmap, _optional_error_marker);

                            Scene.EnforceDrawNow();
                        }
                        UpdateRenderEffects();
                        Scene.EnforceDrawNow();
                        return true;
                    } catch (Exception) {
                        ErrorReporting.HandleException(new Exception("RemoveReconstructionMaterialFromBlock"), false);
                        try {
                            RemoveReconstructionMaterialFromBlock_Revert();
                        }
                        catch (Exception) { }
                    }
                }
            }
            return false;
        }
        public void UpdateVisualizers()
        {
            if (m_Reconstructions == null || DisableCollisionDetectionTemporarily) // visual error messages are not wanted when the user is manually arranging the fixtures! 
            {
                return;
            }
            foreach (var rec in m_Reconstructions)
            {
                rec.UpdateVisualizers();
            }
        }

        /// <summary>
        /// With the flag set, returns every live reconstruction that needs support creation or is
        /// queued for an update. Otherwise returns only queued live reconstructions that already
        /// have supports.
        /// </summary>
        public List<Reconstruction> GetUpdateSupportPendings(bool includeReconstructionsThatRequireCreation)
        {
            List<Reconstruction> ret = new List<Reconstruction>();
            if (includeReconstructionsThatRequireCreation)
            {
                foreach (var rec in Reconstructions)
                {
                    if (!rec.IsDisposedViewerObjectOrIsDisposalInProgress)
                    {
                        if (rec.CreateSupportsRequired || (m_UpdateSupports != null && m_UpdateSupports.ContainsKey(rec)))
                        {
                            ret.Add(rec);
                        }
                    }
                }
            }
            else
            {
                if (m_UpdateSupports == null || m_UpdateSupports.Count == 0)
                {
                    return ret;
                }
                foreach (var rec in m_UpdateSupports.Keys)
                {
                    if (!rec.IsDisposedViewerObjectOrIsDisposalInProgress && rec.Supports.Count != 0)
                    {
                        ret.Add(rec);
                    }
                }
            }
            return ret;
        }



        public double SurfaceVisualizationMode_MaxUndercutDistance {
            get {
                return GetNestingParameterOrDefault(NestingParam.UndercutMaxVisualizationDistance);
            }
        }
        public double SurfaceVisualizationMode_AnglesAllowedFromTop {
            get {
                // With a machine descriptor the parameter is replaced by the larger machine angle,
                // at least 0.5. Example: A = 20 and B = 30 give 30; A = B = 0 gives 0.5.
                var ret = GetNestingParameterOrDefault(NestingParam.MillingAngleFromTop);

                if (CurrentMachineDescriptor != null)
                {
                    ret = Math.Max(Math.Max(CurrentMachineDescriptor.MachineAngleA, CurrentMachineDescriptor.MachineAngleB), 0.5);
                }
                return ret;
            }
        }

        public double SurfaceVisualizationMode_AnglesAllowedFromBottom {
            get {
                // Uses the same machine-angle override as the top angle, so top and bottom report
                // the same value whenever a descriptor is present.
                var ret = GetNestingParameterOrDefault(NestingParam.MillingAngleFromBottom);

                if (CurrentMachineDescriptor != null)
                {
                    ret = Math.Max(Math.Max(CurrentMachineDescriptor.MachineAngleA, CurrentMachineDescriptor.MachineAngleB), 0.5);
                }
                return ret;
            }
        }

        public SurfaceVisualizationMode SurfaceVisualizationMode {
            get {
                // While holder-clamp open areas are being defined, an unset mode reports the
                // holder-clamp milling-mark view.
                if (_SurfaceVisualizationMode == SurfaceVisualizationMode.None && m_NestingGUIMode == NestingGUIMode.DefineHolderClampOpenAreaDefinitionOnReconstructions) {
                    return SurfaceVisualizationMode.HolderClampOpenAreaMillingMarksOnReconstruction;
                }
                return _SurfaceVisualizationMode;
            }
            set
            {
                // Leaving an active mode for a different one first clears each reconstruction's
                // old visualization.
                if (_SurfaceVisualizationMode != SurfaceVisualizationMode.None && value != _SurfaceVisualizationMode && Reconstructions != null)
                {
                    foreach (var rec in Reconstructions) {
                        rec.ClearSurfaceVisualizationModeIfNeeded(true);
                    }
                }
                _SurfaceVisualizationMode = value;
            }
        }

        public void UpdateSurfaceVisualizationMode(bool forceUpdate)
        {
            // Every reconstruction refreshes its surface visualization under the hourglass.
            // forceUpdate is passed through unchanged.
            using (new HourGlassHolder())
            {
                foreach (var rec in Reconstructions)
                {
                    rec.UpdateSurfaceVisualizationModeIfNeeded(forceUpdate);
                }
            }
        }


        /// <summary>
        /// Removes rec from the support-update queue under its lock. Returns false for a null rec,
        /// a missing queue, or a rec that was not queued.
        /// </summary>
        public bool UpdateSupportsEnqueueRemove(Reconstruction rec) {
            if (rec == null)
            {
                return false;
            }
            if (m_UpdateSupports == null)
            {
                return false;
            }
            lock (m_UpdateSupports)
            {
                if (!m_UpdateSupports.Remove(rec))
                {
                    return false;
                }
            }
            return true;
        }

        public void UpdateSupportsEnqueue(Reconstruction rec, bool alsoDoEvent)
        {
            // Only live, connectable reconstructions that belong to this nesting are queued. The
            // queue is created on first use.
            if (rec == null || rec.IsDisposedViewerObjectOrIsDisposalInProgress || !rec.IsConnectable)
            {
                return;
            }
            if (m_Reconstructions == null || !m_Reconstructions.Contains(rec))
            {
                return;
            }
            if (m_UpdateSupports == null)
            {
                m_UpdateSupports = new SortedDictionary<Reconstruction, bool>();
            }
            lock (m_UpdateSupports)
            {
                m_UpdateSupports[rec] = true; // no matter what comes before: the latest update shall process the request
                // The update is triggered only for reconstructions that are both shown in the
                // viewer and added to the nesting. Others wait in the queue.
                if (alsoDoEvent && rec.IsAddedToViewer && rec.IsAddedToNesting)
                {
                    UpdateSupportPendingASAP(false);
                }
            }
        }


        private void rec_OnMeshChanged(ViewerObject objThatChanged, bool MeshCoordinateSystemTransformationChanged, bool VertexPositionDataChanged, bool TriangleIndexDataChanged, int MeshChangeIdentifier, ref bool sendLaterAgainPlease)
        {
        }

       
        public List<Support> Supports {
            get
            {
                // A copy is returned, so callers can iterate while supports are added or removed.
                return new List<Support>(m_Supports);
            }
        }

        public List<Reconstruction> Reconstructions {
            get
            {
                // A copy is returned, so callers such as the axis enforcement can change the
                // nesting while iterating.
                return new List<Reconstruction>(m_Reconstructions);
            }
        }
        public List<Reconstruction> ReconstructionsWhichArePartOfLastWrittenNestingFile {
            get
            {
                // Filters a copy of the list down to the reconstructions marked as part of the
                // last written nesting file.
                return new List<Reconstruction>(this.Reconstructions.Where(rec => rec.IsPartOfLastWrittenNestingFile));
            }
        }
    }
}
