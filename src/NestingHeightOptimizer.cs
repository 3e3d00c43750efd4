/*
 * Rotates each movable, non-empty reconstruction in a nesting to lower its height along the
 * machine Z axis. MinimizeReconstructionHeight builds three grids of (A, B) angle pairs (coarse,
 * fine and final), each sorted so that the smallest rotations come first. A per-reconstruction
 * search then tries these pairs as rotations about the machine X and Y axes around the
 * reconstruction's location, and drops any pair that would push a milling axis outside the
 * manual-rotation limits. Each pass centres the next, finer grid on the best pose found so far,
 * and whole passes are repeated while the height keeps falling by more than a set amount.
 * Candidate heights can be measured in parallel and are then applied one at a time, and several
 * reconstructions can be processed at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using DentalConfig.Utils.Benchmarks;
using DentalGUIHelper;

using EnumerableExtensions;

namespace DentalNesting
{
    public class NestingHeightOptimizer
    {
        /// <summary>
        /// These settings are copied once, when the optimizer is constructed, so later changes to
        /// ApplicationSettings only take effect in a new instance. The iteration count used by the
        /// search is the exception, because it is read live on each pass.
        /// </summary>
        private double   NestingMinimizeHeightAngleRange             = DentalData.Config.ApplicationSettings.NestingMinimizeHeightAngleRange;
        private double   NestingMinimizeHeightAngleRangeStepsMain    = DentalData.Config.ApplicationSettings.NestingMinimizeHeightAngleRangeStepsMain;
        private double   NestingMinimizeHeightAngleRangeStepsFine    = DentalData.Config.ApplicationSettings.NestingMinimizeHeightAngleRangeStepsFine;
        private double   NestingMinimizeHeightAngleRangeStepsFinal   = DentalData.Config.ApplicationSettings.NestingMinimizeHeightAngleRangeStepsFinal;
        private bool     NestingMinimizeHeightVisualize              = DentalData.Config.ApplicationSettings.NestingMinimizeHeightVisualize;
        /// <summary>
        /// The retry loop runs up to this value plus one times, since its bound is inclusive.
        /// </summary>
        private int      NestingMinimizeHeightRetryIterationsMax     = DentalData.Config.ApplicationSettings.NestingMinimizeHeightRetryIterationsMax;
        private double   NestingMinimizeHeightRetryIterationAngLimit = DentalData.Config.ApplicationSettings.NestingMinimizeHeightRetryIterationAngLimit;
        /// <summary>
        /// A retry stops as soon as the height gained since the previous retry is no greater than
        /// this value.
        /// </summary>
        private double   NestingMinimizeHeightRetryIterationsMinImprovement = DentalData.Config.ApplicationSettings.NestingMinimizeHeightRetryIterationsMinImprovement;
        private int      NestingMinimizeHeightMaxThreadsForRecos     = DentalData.Config.ApplicationSettings.NestingMinimizeHeightMaxThreadsForRecos;
        /// <summary>
        /// Sets the thread count for measuring angle pairs of one reconstruction: a negative value
        /// means use the currently free threads, and a result of 1 or less means sequential.
        /// </summary>
        private int      NestingMinimizeHeightMaxThreadsPerRecoRecos = DentalData.Config.ApplicationSettings.NestingMinimizeHeightMaxThreadsPerReco;
        /// <summary>
        /// A positive value makes each pass place the reconstruction at default height when the
        /// material block has triangles; a value above 1 passes true as the second argument of that
        /// call.
        /// </summary>
        private int      NestingMinimizeHeightButtonPlaceToDefaultHeight = DentalData.Config.ApplicationSettings.NestingMinimizeHeightButtonPlaceToDefaultHeight;

        /// <summary>
        /// The delegate type declares the optional fourth parameter, so the lambda assigned to it
        /// can be called without a precomputed height.
        /// </summary>
        private delegate double fDoubleToDouble(double A, double B, bool calculateHeightOnly, double takeThisKnownHeightForGranted = 0);

        public NestingHeightOptimizer()
        {
        }

        /// <summary>
        /// Returns without doing anything for a null or empty list. Changes MatrixToWorld on the
        /// given reconstructions in place and leaves every one of them no taller than it was at the
        /// start of each pass.
        /// </summary>
        public void MinimizeReconstructionHeight(Nesting Nesting, IReadOnlyList<Reconstruction> reconstructions)
        {
            if (reconstructions == null || reconstructions.Count == 0)
                return;

            // Reconstructions with no triangles or with a fixed position are dropped here, so the
            // search and the visual refresh in the finally block only touch the remaining ones.
            reconstructions = reconstructions.Where(x => x.TriangleCount > 0).Where(x => !x.IsPositionFixed).ToList();
            if (reconstructions.Count == 0)
                return;

            double angLimit          = NestingMinimizeHeightAngleRange;
            double angStep           = NestingMinimizeHeightAngleRangeStepsMain;
            double angStepFine       = NestingMinimizeHeightAngleRangeStepsFine;
            double angStepFinal      = NestingMinimizeHeightAngleRangeStepsFinal;
            bool visualize           = NestingMinimizeHeightVisualize;
            Scene Scene              = Nesting.Scene;
            MaterialBlock MaterialBlock = Nesting.MaterialBlock;
            bool is4Axis = Nesting.Is4AxisMachine;

            using (new HourGlassHolder())
            using (new BenchmarkToken(MethodInfo.GetCurrentMethod().Name))
            using (!visualize ? Scene.GetSuppressDrawLock() : null) {
                //calculate angle pairs
                List<(double, double)> anglePairsToTest = new List<(double, double)>(); //default angles
                // The coarse grid spans ±angLimit in steps of angStep. For example, a limit of 10
                // and a step of 5 give the values -10, -5, 0, 5 and 10 on each axis, which makes
                // 25 pairs.
                for (double A = -angLimit; A <= angLimit; A += angStep) {
                    for (double B = -angLimit; B <= angLimit; B += angStep) {
                        anglePairsToTest.Add((A, B));
                    }
                }
                // Sorting by A²+B² puts (0,0) first and the smallest rotations early. Because a
                // candidate only wins when it is strictly lower, the smaller rotation is kept when
                // two heights are equal.
                anglePairsToTest = anglePairsToTest.OrderBy(x=>x.Item1 * x.Item1 + x.Item2 * x.Item2).ToList();

                List<(double, double)> anglePairsToTestFine = new List<(double, double)>(); //fine angles
                // The fine grid covers one coarse step on either side of zero. It is applied
                // relative to the pose left by the previous pass, so it refines around the best
                // coarse result.
                for (double A = -angStep; A <= angStep; A += angStepFine) {
                    for (double B = -angStep; B <= angStep; B += angStepFine) {
                        anglePairsToTestFine.Add((A, B));
                    }
                }
                anglePairsToTestFine = anglePairsToTestFine.OrderBy(x=>x.Item1 * x.Item1 + x.Item2 * x.Item2).ToList();

                List<(double, double)> anglePairsToTestFinal = new List<(double, double)>(); //final finest angles
                // The final grid covers one fine step on either side of zero, in final-sized
                // steps, and refines around the best fine result.
                for (double A = -angStepFine; A <= angStepFine; A += angStepFinal) {
                    for (double B = -angStepFine; B <= angStepFine; B += angStepFinal) {
                        anglePairsToTestFinal.Add((A, B));
                    }
                }
                anglePairsToTestFinal = anglePairsToTestFinal.OrderBy(x=>x.Item1 * x.Item1 + x.Item2 * x.Item2).ToList();

                ErrorReporting.AddSessionEvent($"NestingMinimizeReconstructionHeight(ReconstructionCount={reconstructions.Count})");
                welnodor.Maintenance.ExoAppInfo.StatisticsLogUsage("NestingMinimizeReconstructionHeight");

                using (var materialBlockLock = new Nesting.LoadingMaterialBlockUpdateVisualsLock(Nesting))
                using (var renderEffectsHolder = new Nesting.UpdateRendereEffectsHolder(Nesting)) {
                    try {
                        // per reconstruction wrapper
                        Action<Reconstruction> DoRunForReconstruction = (Reconstruction rec) => {
                            // Any exception for one reconstruction is caught below and reported,
                            // so the other reconstructions are still processed.
                            try {
                                ErrorReporting.AddSessionEvent($"NestingMinimizeReconstructionHeight(Reconstruction={rec.Name})");

                                Vec3 axisX = Nesting.MachineAxisX;
                                Vec3 axisY = Nesting.MachineAxisY;
                                Vec3 axisZ = Nesting.MachineAxisZ;

                                // Stays at MaxValue until retry 0 records the starting height,
                                // which is then used in the final log entry.
                                double heightOriginal = double.MaxValue;
                                // Holds the starting height of every retry, so each retry can be
                                // compared with the one before it.
                                List<double> heightsInRetries = new List<double>();

                                for (int iRetryIteration = 0;
                                          iRetryIteration <= NestingMinimizeHeightRetryIterationsMax;
                                          iRetryIteration++)
                                {
                                    // in case we already did run the full optimization and are now in a retry iteration:
                                    //  -> ensure we do not have a too large angle based on the old location which might move things out of bounds now
                                    double angLimit2 = NestingMinimizeHeightAngleRange;

                                    // Pulls the pose back inside the manual-rotation limits before
                                    // measuring, so that heightStart describes a pose the machine
                                    // accepts.
                                    Nesting.EnforceNestingAxisRestrictions(rec, false, axisType: ClampMachineAxisLimits.ManualRotation);

                                    // 1. grob rotation
                                    if (is4Axis)
                                        if (Nesting.BestFitRotationFor4AxisMachines(rec, false, double.NaN)) {
                                            // may have restrictions from center of mass
                                            Nesting.EnforceNestingAxisRestrictions(rec, false, axisType: ClampMachineAxisLimits.ManualRotation);
                                        }

                                    // Default-height placement can move the reconstruction, so it
                                    // has to happen before heightStart is measured.
                                    if (MaterialBlock != null && MaterialBlock.TriangleCount > 0 && NestingMinimizeHeightButtonPlaceToDefaultHeight > 0) {
                                        Nesting.PlaceReconstructionDefaultHeight(rec,NestingMinimizeHeightButtonPlaceToDefaultHeight > 1);
                                    }

                                    double heightStart = rec.GetSizeInDirection(axisZ, rec.Location, false);
                                    // On the first retry lastHeight equals heightStart, so the
                                    // improvement check is only meaningful from retry 1 onwards.
                                    double lastHeight = heightsInRetries.Count > 0 ? heightsInRetries[heightsInRetries.Count-1] : heightStart;
                                    heightsInRetries.Add(heightStart);

                                    if (iRetryIteration == 0) {
                                        heightOriginal = heightStart;
                                    }
                                    else
                                    {
                                        // For example, with lastHeight 12.00, heightStart 11.95
                                        // and a minimum improvement of 0.1, the gain is 0.05, so
                                        // the retries end here.
                                        if (lastHeight - heightStart <= NestingMinimizeHeightRetryIterationsMinImprovement)
                                        {
                                            ErrorReporting.AddSessionEvent($"NestingMinimizeReconstructionHeightFinishedRetryDueToNoMoreImprovement(Reconstruction={rec.Name}, iRetryIteration={iRetryIteration}, StartHeight={heightOriginal.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, FoundHeight={heightStart.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, HeightReducedBy={(heightOriginal - heightStart).ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, LastRetryImprovement={(lastHeight - heightStart).ToString("F2", System.Globalization.CultureInfo.InvariantCulture)})");
                                            break;
                                        }

                                        // Later retries search a narrower angle range than the
                                        // first pass.
                                        angLimit2 = NestingMinimizeHeightRetryIterationAngLimit;
                                    }

                                    // first candidate is current rotation:
                                    double heightBest = heightStart;
                                    // matBest starts as the current pose and is only replaced by a
                                    // candidate that is strictly lower.
                                    Matrix4  matBest      = rec.MatrixToWorld;

                                    // 2. optimize angles of pre-installed rotation:
                                    for (int iIteration = 0; iIteration < DentalData.Config.ApplicationSettings.NestingMinimizeHeightAngleIterations; iIteration++)
                                    {
                                        //
                                        // fix rotation or else the angle limits through MillingAxis and through certain calculations might not be the same
                                        //
                                        Matrix4 matBeginning = rec.MatrixToWorld;

                                        //
                                        // determine optimization axis
                                        //
                                        Vec3 locationCenter = rec.Location;
                                        // CalculateMillingAxis fills this list with axes that must
                                        // stay inside the machine limits. The computed milling
                                        // axis is appended unless it is nearly parallel (dot above
                                        // 0.999) to one already present, zero, or NaN.
                                        List<Vec3> millingAxesHardLimits = new List<Vec3>();
                                        Vec3 millingAxis = rec.CalculateMillingAxis(true, clampToMachineAxis: ClampMachineAxisLimits.ManualRotation, null, millingAxesHardLimits);
                                        if (!millingAxesHardLimits.Any(x => x.Dot(millingAxis) > 0.999) && millingAxis.isZeroVector == false && millingAxis.isNaN_Or_Infinity == false) {
                                            millingAxesHardLimits.Add(millingAxis);
                                        }

                                        // Every axis is normalized and turned to point along +Z,
                                        // so that the later check compares axes with a consistent
                                        // orientation.
                                        for (int iAxis = 0; iAxis < millingAxesHardLimits.Count; iAxis++) {
                                            Vec3 axis = millingAxesHardLimits[iAxis];
                                            Vec3 normalizedAxis = axis.GetNormalized();
                                            if (normalizedAxis.Dot(axisZ) < 0)
                                                normalizedAxis = -normalizedAxis;

                                            if (normalizedAxis.isNaN_Or_Infinity || normalizedAxis.isZeroVector) {
                                                ErrorReporting.AddSessionEvent("NestingMinimizeReconstructionHeight_CalculateMillingAxisReturnedNullAxisWarning");

                                                if (BuildInfo.BuildNumberDay == 0)
                                                    throw new Exception("CalculateMillingAxis return wrong axis");

                                                // An invalid axis is removed, and iAxis is
                                                // decremented so that the element that moves into
                                                // this slot is still checked.
                                                millingAxesHardLimits.RemoveAt(iAxis);
                                                --iAxis;

                                                continue;
                                            }

                                            millingAxesHardLimits[iAxis] = normalizedAxis;
                                        }

                                        //
                                        // iterate up to convergence
                                        //
                                        fDoubleToDouble HandleAnglePair = (double A, double B, bool calculateHeightOnly, double takeThisKnownHeightForGranted = 0) => {
                                            // Returns NaN for pairs outside the current retry's
                                            // angle limit. Both callers skip NaN results.
                                            if (Math.Abs(A) > angLimit2 || Math.Abs(B) > angLimit2)
                                                return double.NaN;

                                            // A and B are in degrees and are converted to radians
                                            // for rotations about the machine X and Y axes.
                                            Matrix4 matA = Matrix4.Rotation(axisX, A / 180d * Math.PI);
                                            Matrix4 matB = Matrix4.Rotation(axisY, B / 180d * Math.PI);
                                            Matrix4 matAB = matA * matB;
                                            Matrix4 matMact = matAB.Transposed;
                                            // Translating to the origin, rotating and translating
                                            // back makes the rotation pivot about the
                                            // reconstruction's location. Applying this to
                                            // matBeginning makes each candidate absolute, so the
                                            // result does not depend on earlier candidates.
                                            Matrix4 matLocationShift = Matrix4.Translation(-locationCenter) * matAB * Matrix4.Translation(locationCenter);
                                            Matrix4 matCombined = matBeginning * matLocationShift;

                                            bool rejectRot = false;
                                            // A pair is rejected when clamping any rotated
                                            // hard-limit axis changes its direction, that is, when
                                            // the dot product drops below 0.9999, meaning the
                                            // rotation would take that axis outside the
                                            // manual-rotation limits.
                                            for (int i = 0; i < millingAxesHardLimits.Count; i++) {
                                                Vec3 axisAfterRotMatrix = millingAxesHardLimits[i];
                                                axisAfterRotMatrix = matAB.MultDirMatrix(axisAfterRotMatrix);
                                                Vec3 axisAfterRotAndClamp = Nesting.ClampAxis(axisAfterRotMatrix, ClampMachineAxisLimits.ManualRotation).GetNormalized();
                                                if (axisAfterRotAndClamp.Dot(axisAfterRotMatrix) < 0.9999) {
                                                    rejectRot = true;
                                                    break;
                                                }
                                            }
                                            if (rejectRot)
                                                return double.NaN;

                                            // Measures along the inverse-rotated Z direction on
                                            // the unrotated reconstruction, so the height is
                                            // obtained without changing rec.MatrixToWorld. A
                                            // precomputed height is only reused when it is
                                            // positive.
                                            double height = takeThisKnownHeightForGranted > 0 ? takeThisKnownHeightForGranted : rec.GetSizeInDirection(matMact.MultDirMatrix(axisZ), locationCenter, false);

                                            // The parallel pass uses this branch so that it never
                                            // changes the reconstruction or the best-so-far
                                            // values.
                                            if (calculateHeightOnly)
                                                return height;

                                            // A candidate predicted to be taller than the current
                                            // best is not applied at all, which saves the work of
                                            // enforcing restrictions on it.
                                            if (height > heightBest)
                                                return height;

                                            // From here on the candidate is actually applied, so
                                            // it is evaluated on the real pose after the machine
                                            // adjustments below.
                                            rec.MatrixToWorld = matCombined;

                                            // 1. enforce machine restrictions on rotations
                                            //    better to do that bevor first intersection to avoid more work
                                            if (Nesting.EnforceNestingAxisRestrictions(rec, false, axisType: ClampMachineAxisLimits.ManualRotation))
                                                return height;

                                            // The 4-axis best fit and the restriction check that
                                            // follows can change the pose further, so the height
                                            // is measured again below.
                                            if (is4Axis)
                                                if (Nesting.BestFitRotationFor4AxisMachines(rec, false, double.NaN)) {
                                                    // may have restrictions from center of mass
                                                    Nesting.EnforceNestingAxisRestrictions(rec, false, axisType: ClampMachineAxisLimits.ManualRotation);
                                                }

                                            if (visualize)
                                                rec.UpdateAxisVisualizers();
                                            if (visualize)
                                                rec.Viewer.EnforceDrawNow();

                                            // Only this measured height of the adjusted pose can
                                            // become the new best, not the predicted one.
                                            height = rec.GetSizeInDirection(axisZ, locationCenter, false);
                                            if (height < heightBest) {
                                                // Stores the matrix after the adjustments, so that
                                                // matBest is a pose that already respects the
                                                // restrictions.
                                                matCombined = rec.MatrixToWorld;
                                                heightBest  = height;
                                                matBest     = matCombined;
                                            }

                                            return height;
                                        };

                                        const int IT_Default = 0;
                                        const int IT_Fine = 1;
                                        // Pass 0 uses the coarse grid, pass 1 the fine grid, and
                                        // every later pass the final grid.
                                        List<(double, double)> anglePairsToTestNow = iIteration == IT_Default ? anglePairsToTest : iIteration == IT_Fine ? anglePairsToTestFine : anglePairsToTestFinal;

                                        ErrorReporting.AddSessionEvent($"NestingMinimizeReconstructionHeight(Reconstruction={rec.Name}, iRetryIteration={iRetryIteration}, Iteration={iIteration}, TestCount={anglePairsToTestNow.Count}, TestAxisCount={millingAxesHardLimits.Count}, StartHeight={heightStart.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)})");

                                        int maxThreads = NestingMinimizeHeightMaxThreadsPerRecoRecos;
                                        if (maxThreads < 0)
                                            maxThreads = ThreadPowerAcquiration.NumberOfFreeThreads;

                                        // In the sequential path, rec is reset to matBeginning
                                        // before each pair. The pairs are tried in grid order and
                                        // the best pose is tracked through the captured heightBest
                                        // and matBest.
                                        if (maxThreads <= 1) {
                                            foreach ((double A, double B) in anglePairsToTestNow) {
                                                rec.MatrixToWorld = matBeginning;
                                                HandleAnglePair(A,B,false);
                                            }
                                        } else {
                                            // already calculate some stuff that is slow and required for all iterations anyway
                                            double[] heightResults = new double[anglePairsToTestNow.Count];
                                            // Each task only measures and writes to its own array
                                            // slot, so nothing shared is changed during the
                                            // parallel loop.
                                            System.Threading.Tasks.Parallel.For(0, anglePairsToTestNow.Count, new System.Threading.Tasks.ParallelOptions {
                                                MaxDegreeOfParallelism = maxThreads
                                            }, i => heightResults[i] = HandleAnglePair(anglePairsToTestNow[i].Item1, anglePairsToTestNow[i].Item2, true));

                                            // do finally
                                            for (int i = 0; i < anglePairsToTestNow.Count; i++) {
                                                (double A, double B) = anglePairsToTestNow[i];
                                                // Pairs that were rejected (NaN) are skipped. The
                                                // others are applied one at a time with their known
                                                // height, so the comparison against heightBest still
                                                // happens in grid order.
                                                double h = heightResults[i];
                                                if (!double.IsNaN(h))
                                                    HandleAnglePair(A,B,false,h);
                                            }
                                        }

                                        //
                                        // check if another improvement is even reasonably possible
                                        //
                                        if (heightBest + 1e-3 >= heightStart) {
                                            // Unless the best height is at least 0.001 below the
                                            // start of this pass, the pose is restored exactly.
                                            // Sub-millimetre noise therefore never changes the
                                            // reconstruction.
                                            matBest   = matBeginning;
                                            heightBest = heightStart;
                                            rec.MatrixToWorld = matBeginning; // best option is no change at all -> results should be at no worse than the input

                                            ErrorReporting.AddSessionEvent($"NestingMinimizeReconstructionHeightFinishedIterationWithoutImprovement(Reconstruction={rec.Name}, iRetryIteration={iRetryIteration}, Iteration={iIteration}, TestCount={anglePairsToTestNow.Count}, TestAxisCount={millingAxesHardLimits.Count}, StartHeight={heightStart.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)})");
                                        }
                                        else {
                                            // The next pass starts from this pose, because
                                            // matBeginning is read from rec.MatrixToWorld.
                                            rec.MatrixToWorld = matBest;

                                            ErrorReporting.AddSessionEvent($"NestingMinimizeReconstructionHeightFinishedIteration(Reconstruction={rec.Name}, iRetryIteration={iRetryIteration}, Iteration={iIteration}, TestCount={anglePairsToTestNow.Count}, TestAxisCount={millingAxesHardLimits.Count}, StartHeight={heightStart.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, FoundHeight={heightBest.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, HeightReducedBy={(heightStart - heightBest).ToString("F2", System.Globalization.CultureInfo.InvariantCulture)})");
                                        }
                                    }
                                }

                                //
                                // start final milling / physical placement
                                //

                                Nesting.EnforceNestingAxisRestrictions(rec, false, axisType: ClampMachineAxisLimits.ManualRotation);

                                // The restriction check, the 4-axis fit and the placement repeat
                                // the steps done at the start of each retry, so the final pose
                                // meets the same conditions as the poses that were compared.
                                if (is4Axis)
                                    if (Nesting.BestFitRotationFor4AxisMachines(rec, false, double.NaN)) {
                                        // may have restrictions from center of mass
                                        Nesting.EnforceNestingAxisRestrictions(rec, false, axisType: ClampMachineAxisLimits.ManualRotation);
                                    }

                                if (MaterialBlock != null && MaterialBlock.TriangleCount > 0 && NestingMinimizeHeightButtonPlaceToDefaultHeight > 0) {
                                    Nesting.PlaceReconstructionDefaultHeight(rec,NestingMinimizeHeightButtonPlaceToDefaultHeight > 1);
                                }

                                // Measured after the final placement, and logged against the
                                // height recorded before any rotation.
                                double heightFinal = rec.GetSizeInDirection(axisZ, rec.Location, false);
                                ErrorReporting.AddSessionEvent($"NestingMinimizeReconstructionHeightFinished(Reconstruction={rec.Name}, StartHeight={heightOriginal.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, FoundHeight={heightFinal.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}, HeightReducedBy={(heightOriginal - heightFinal).ToString("F2", System.Globalization.CultureInfo.InvariantCulture)})");
                            }
                            catch (Exception exc) {
                                // The exception is wrapped and reported; passing false keeps it
                                // from propagating, so the remaining reconstructions keep running.
                                ErrorReporting.HandleException(new Exception("NestingMinimizeReconstructionHeightCrash",exc), false);
                            }
                        };
                        int maxThreads = NestingMinimizeHeightMaxThreadsForRecos;
                        // A setting of 0 or 1 runs the reconstructions one after another; any
                        // other value is passed to IProcessor as the thread limit.
                        if (maxThreads == 0 || maxThreads == 1) {
                            reconstructions.ForEach(rec => DoRunForReconstruction(rec));
                        }
                        else {
                            IProcessor.RunOnObjects(reconstructions.ToList(), x => DoRunForReconstruction(x as Reconstruction), maxThreadCount: maxThreads);
                        }
                    }
                    finally {
                        // The material-block lock is released without an update, and only after
                        // that are the visuals of each processed reconstruction refreshed,
                        // followed by disposing the render-effects holder. This happens even when
                        // the search throws.
                        materialBlockLock.DisposeWithoutTriggeringUpdate();
                        foreach (Reconstruction rec in reconstructions) {
                            rec.UpdateDistanceMarkerState(true);
                            rec.UpdateVisualizers();
                            rec.Viewer.EnforceDrawNow();
                        }
                        renderEffectsHolder.Dispose();
                    }

                    ErrorReporting.AddSessionEvent($"NestingMinimizeReconstructionHeightDone(ReconstructionCount={reconstructions.Count})");
                }
            }
        }

    }
}
