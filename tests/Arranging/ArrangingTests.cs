using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalNesting.Tests.Arranging
{
    /// <summary>
    /// Issue 8, arranging parts, from the nesting the host example creates with the GenericMill machine. No blank can
    /// be set (Nesting.SetMaterialBlock names WPF types): placement in a blank, holder/border colliders, markers and
    /// stamping out stop there or at other WPF-naming methods (see README).
    /// </summary>
    [Collection("Nesting statics")]
    public class ArrangingTests
    {
        static readonly string ConfigFolder = Path.Combine(Path.GetDirectoryName(typeof(ArrangingTests).Assembly.Location), "config");

        static Nesting NestingWithMachine(StringWriter log)
        {
            DentalNestingExample.Program.Configure(ConfigFolder);
            var nesting = DentalNestingExample.Program.CreateNesting(log);
            nesting.SetCurrentMachineDescriptor(RunCNCProcess.MachineDescriptors.Single(m => m.MachineNameGeneric == "GenericMill"), true);
            return nesting;
        }

        /// <summary>A crown (0..8 high, radius 5) from its own file, moved by offset.</summary>
        static Reconstruction Crown(Nesting nesting, TestFiles files, string name, Vec3 offset)
        {
            string crown = Path.Combine(files.Dir, "crown_16.stl");
            if (!File.Exists(crown)) Start.StartTests.WriteCrown(files.Dir);
            string file = Path.Combine(files.Dir, name + ".stl");
            if (!File.Exists(file)) File.Copy(crown, file);
            return new Reconstruction(nesting, file, false) { MatrixToWorld = Matrix4.Translation(offset) };
        }

        // Job: AddReconstruction without repositioning bakes the placement in and raises the host's event.
        [Fact]
        public void AddWithoutRepositionKeepsThePartWhereItIs()
        {
            var log = new StringWriter();
            using (var files = new TestFiles())
            using (var nesting = NestingWithMachine(log))
            {
                var rec = Crown(nesting, files, "crown_16", new Vec3(20, 0, 5));
                nesting.AddReconstruction(rec, false);
                Assert.Same(rec, Assert.Single(nesting.Reconstructions));
                Assert.True(rec.MatrixToWorld.isIdentity);
                Assert.Equal(15, rec.BoundingBox.Min.x, 6);
                Assert.Equal(5, rec.BoundingBox.Min.z, 6);
                Assert.Contains("part placed: crown_16.stl", log.ToString());
            }
        }

        // Job: AddReconstruction with repositioning; without a blank PlaceReconstruction stops (no blank to place in).
        [Fact]
        public void AddWithRepositionFindsNoBlankAndLeavesThePart()
        {
            using (var files = new TestFiles())
            using (var nesting = NestingWithMachine(new StringWriter()))
            {
                var rec = Crown(nesting, files, "crown_16", new Vec3(20, 0, 5));
                nesting.AddReconstruction(rec, true);
                Assert.Single(nesting.Reconstructions);
                // Its centre goes to the height of the blank's centre, 0 without a blank; x and y stay.
                Assert.Equal(15, rec.BoundingBox.Min.x, 6);
                Assert.Equal(-4, rec.BoundingBox.Min.z, 6);
                Assert.False(nesting.PlaceReconstruction(rec));
            }
        }

        // Rule: the same instance cannot be added twice.
        [Fact]
        public void AddingThePartTwiceThrows()
        {
            using (var files = new TestFiles())
            using (var nesting = NestingWithMachine(new StringWriter()))
            {
                var rec = Crown(nesting, files, "crown_16", Vec3.Zero);
                nesting.AddReconstruction(rec, false);
                Assert.Equal("AddReconstruction duplicate", Assert.Throws<Exception>(() => nesting.AddReconstruction(rec, false)).Message);
                Assert.Single(nesting.Reconstructions);
            }
        }

        // Jobs: RemoveReconstruction and RemoveReconstructionAndItsStabilizerAndCollisionObjects.
        [Fact]
        public void RemovingPartsTakesThemOutAndRaisesTheHostEvent()
        {
            var log = new StringWriter();
            using (var files = new TestFiles())
            using (var nesting = NestingWithMachine(log))
            {
                var a = Crown(nesting, files, "crown_16", Vec3.Zero);
                var b = Crown(nesting, files, "crown_26", new Vec3(20, 0, 0));
                nesting.AddReconstruction(a, false);
                nesting.AddReconstruction(b, false);
                nesting.RemoveReconstruction(b);
                Assert.Same(a, Assert.Single(nesting.Reconstructions));
                Assert.Contains("part removed: crown_26.stl", log.ToString());
                nesting.RemoveReconstructionAndItsStabilizerAndCollisionObjects(a);
                Assert.Empty(nesting.Reconstructions);
                Assert.Contains("part removed: crown_16.stl", log.ToString());
            }
        }

        // Job: Clear keeps only the parts it is told to keep.
        [Fact]
        public void ClearRemovesAllButTheKeptParts()
        {
            using (var files = new TestFiles())
            using (var nesting = NestingWithMachine(new StringWriter()))
            {
                var a = Crown(nesting, files, "crown_16", Vec3.Zero);
                var b = Crown(nesting, files, "crown_26", new Vec3(20, 0, 0));
                nesting.AddReconstruction(a, false);
                nesting.AddReconstruction(b, false);
                nesting.Clear(false, new List<Reconstruction> { b });
                Assert.Same(b, Assert.Single(nesting.Reconstructions));
                nesting.Clear(false);
                Assert.Empty(nesting.Reconstructions);
            }
        }

        // Job: MergeNestingFrom copies the parts of another nesting (that has no blank) into this one.
        [Fact]
        public void MergeCopiesThePartsOfTheOtherNesting()
        {
            using (var files = new TestFiles())
            using (var nesting = NestingWithMachine(new StringWriter()))
            using (var other = NestingWithMachine(new StringWriter()))
            {
                nesting.AddReconstruction(Crown(nesting, files, "crown_16", Vec3.Zero), false);
                other.AddReconstruction(Crown(other, files, "crown_26", new Vec3(0, 30, 0)), false);
                var merged = nesting.MergeNestingFrom(other, false, false);
                var copy = Assert.Single(merged);
                Assert.Equal(2, nesting.Reconstructions.Count);
                Assert.Contains(copy, nesting.Reconstructions);
                Assert.Equal(25, copy.BoundingBox.Min.y, 6);
                Assert.Empty(nesting.MergeNestingFrom(null, false, false));
            }
        }

        // Rule: the copies made by MergeNestingFrom are linked to each other's stabilizer; the other nesting's links stay.
        [Fact]
        public void MergeLinksTheCopiedPartAndItsCopiedStabilizer()
        {
            using (var files = new TestFiles())
            using (var nesting = NestingWithMachine(new StringWriter()))
            using (var other = NestingWithMachine(new StringWriter()))
            {
                var rec = Crown(other, files, "crown_26", Vec3.Zero);
                other.AddReconstruction(rec, false);
                var stab = new Stabilizer(other);
                stab.CopyMeshFrom(rec);
                other.AddStabilizer(stab, rec);
                var merged = nesting.MergeNestingFrom(other, false, false);
                var copyStab = Assert.Single(merged.OfType<Stabilizer>());
                var copy = Assert.Single(merged, r => !(r is Stabilizer));
                Assert.Same(copyStab, copy.Stabilizer);
                Assert.Same(copy, copyStab.Reconstruction);
                Assert.Same(stab, rec.Stabilizer);
                Assert.Same(rec, stab.Reconstruction);
            }
        }

        // Rule: setting IsPositionFixed pins a part (best fit leaves it as done) until it is unset again.
        [Fact]
        public void IsPositionFixedPinsAndUnpinsAPart()
        {
            using (var files = new TestFiles())
            using (var nesting = NestingWithMachine(new StringWriter()))
            {
                var rec = Crown(nesting, files, "crown_16", Vec3.Zero);
                nesting.AddReconstruction(rec, false);
                rec.IsPositionFixed = true;
                Assert.True(rec.IsPositionFixed);
                Assert.True(nesting.BestFitRotationFor4AxisMachines(rec, false));
                rec.IsPositionFixed = false;
                Assert.False(rec.IsPositionFixed);
            }
        }

        // Job: PlaceReconstructions; without a blank nothing moves, and the list passed in loses the fixed parts.
        [Fact]
        public void PlaceReconstructionsDropsFixedPartsAndFindsNoBlank()
        {
            bool place = Config.ApplicationSettings.NestingPlaceReconstructions;
            Config.ApplicationSettings.NestingPlaceReconstructions = true;
            using (var files = new TestFiles())
            using (var nesting = NestingWithMachine(new StringWriter()))
            try
            {
                var a = Crown(nesting, files, "crown_16", Vec3.Zero);
                var b = Crown(nesting, files, "crown_26", new Vec3(20, 0, 0));
                nesting.AddReconstruction(a, false);
                nesting.AddReconstruction(b, false);
                FixedReconstructions fixedB = nesting.ConvertReconstructionToFixedReconstruction(b);
                var list = new List<Reconstruction>(nesting.Reconstructions);
                nesting.PlaceReconstructions(list);
                Assert.Same(a, Assert.Single(list));
                Assert.Equal(-5, a.BoundingBox.Min.x, 6);
                Assert.Equal(15, fixedB.BoundingBox.Min.x, 6);
            }
            finally { Config.ApplicationSettings.NestingPlaceReconstructions = place; }
        }

        // Jobs: default height, holder area and imported placement all need a blank or imported data.
        [Fact]
        public void SinglePlacementStepsNeedABlankOrImportedData()
        {
            using (var files = new TestFiles())
            using (var nesting = NestingWithMachine(new StringWriter()))
            {
                var rec = Crown(nesting, files, "crown_16", Vec3.Zero);
                nesting.AddReconstruction(rec, false);
                Assert.False(nesting.PlaceReconstructionDefaultHeight(rec));
                Assert.Null(nesting.MoveReconstructionAwayFromMaterialBlockSupportHolderAreaIfRequired(rec, true));
                // A crown read from a mesh carries no imported blank matrix: false, "no imported placement".
                Assert.False(nesting.PlaceReconstructionAccordingToExternalImportedNestingInformation(rec, true, true));
                Assert.Null(nesting.PlaceReconstructionAccordingToExternalImportedNestingInformation(null, true, true));
                Assert.Equal(-5, rec.BoundingBox.Min.x, 6);
            }
        }

        // Rule: ClampAxis and ClampAxisToAxisZ keep an axis within the limits around the machine's Z.
        [Fact]
        public void ClampAxisKeepsTheAxisWithinTheLimits()
        {
            using (var nesting = NestingWithMachine(new StringWriter()))
            {
                Vec3 tilted = new Vec3(1, 0, 1).GetNormalized();
                Vec3 clamped = nesting.ClampAxis(tilted, ClampMachineAxisLimits.Limit0_20);
                Assert.Equal(1, clamped.Length, 6);
                Assert.InRange(clamped.x, 0.3, Math.Sin(20 * Math.PI / 180) + 1e-9);
                Assert.Equal(tilted, nesting.ClampAxis(tilted, ClampMachineAxisLimits.None));
                Assert.Equal(nesting.MachineAxisZ, nesting.ClampAxis(tilted, ClampMachineAxisLimits.AxisZ));
                // GenericMill sets no angles: the defaults (0) leave only the machine's Z.
                Assert.Equal(Vec3.AxisZ, nesting.ClampAxis(tilted, ClampMachineAxisLimits.UserInput));
                Assert.Equal(Vec3.AxisZ, Nesting.ClampAxisToAxisZ(new Vec3(0, 0, -1), 0.5, 0.5));
                Assert.True(tilted.isAlmostEqual_SinglePrecision(Nesting.ClampAxisToAxisZ(tilted, Math.PI / 3, Math.PI / 3)));
            }
        }

        // Rule: LimitMachineAngleByMaterialParameters takes the smaller machine angle; NaN and negatives pass.
        [Fact]
        public void MachineAngleIsLimitedByTheMachine()
        {
            var s = Config.ApplicationSettings;
            double a = s.NestingDefaultMachineAngleA, b = s.NestingDefaultMachineAngleB;
            try
            {
                s.NestingDefaultMachineAngleA = 25;
                s.NestingDefaultMachineAngleB = 15;
                using (var nesting = NestingWithMachine(new StringWriter()))
                {
                    Assert.Equal(25, nesting.LimitMachineAngleByMaterialParameters(30, true));
                    Assert.Equal(15, nesting.LimitMachineAngleByMaterialParameters(30, false));
                    Assert.Equal(15, nesting.LimitMachineAngleByMaterialParameters(30, null));
                    Assert.Equal(10, nesting.LimitMachineAngleByMaterialParameters(10, null));
                    Assert.True(double.IsNaN(nesting.LimitMachineAngleByMaterialParameters(double.NaN, null)));
                }
            }
            finally
            {
                s.NestingDefaultMachineAngleA = a;
                s.NestingDefaultMachineAngleB = b;
            }
        }

        // Job: EnforceNestingAxisRestrictions; its milling axis comes from the part's construction data, which a
        // part read from a mesh alone lacks: nothing to turn. None asks for nothing, a fixed part counts as done.
        [Fact]
        public void EnforceAxisRestrictionsNeedsTheMillingAxisOfThePart()
        {
            using (var files = new TestFiles())
            using (var nesting = NestingWithMachine(new StringWriter()))
            {
                var rec = Crown(nesting, files, "crown_16", Vec3.Zero);
                nesting.AddReconstruction(rec, false);
                rec.MatrixToWorld = Matrix4.Rotation(Vec3.AxisZ, new Vec3(1, 0, 1).GetNormalized(), Vec3.Zero);
                Matrix4 tilted = rec.MatrixToWorld;
                Assert.True(rec.CalculateMillingAxis(true, ClampMachineAxisLimits.None).isZeroVector);
                Assert.False(nesting.EnforceNestingAxisRestrictions(rec, false, ClampMachineAxisLimits.None));
                Assert.False(nesting.EnforceNestingAxisRestrictions(rec, false, ClampMachineAxisLimits.Limit0_20));
                Assert.True(rec.MatrixToWorld.isAlmostEqual(tilted));
                Assert.True(nesting.EnforceNestingAxisRestrictions((Reconstruction)null, false, ClampMachineAxisLimits.Limit0_20));
            }
        }

        // Job: BestFitRotationFor4AxisMachines and MinimizeReconstructionHeight on an upright crown.
        [Fact]
        public void BestFitAndHeightOptimizerLeaveAnUprightCrownAsLowAsItIs()
        {
            using (var files = new TestFiles())
            using (var nesting = NestingWithMachine(new StringWriter()))
            {
                var rec = Crown(nesting, files, "crown_16", Vec3.Zero);
                nesting.AddReconstruction(rec, false);
                Assert.False(nesting.BestFitRotationFor4AxisMachines(rec, false));
                nesting.MinimizeReconstructionHeight(new[] { rec });
                Assert.Equal(8, rec.BoundingBox.Max.z - rec.BoundingBox.Min.z, 3);
            }
        }

        // Jobs: ReloadCollisionObjects without a blank loads no holder, border or transponder collider.
        [Fact]
        public void ReloadingCollidersWithoutABlankLoadsNone()
        {
            using (var nesting = NestingWithMachine(new StringWriter()))
            {
                nesting.ReloadCollisionObjects(true);
                Assert.Empty(nesting.CollisionObjects ?? new List<NestingCollisionObject>());
                Assert.False(nesting.TransponderColliderActive);
            }
        }

        // Jobs: ConvertReconstructionToFixedReconstruction moves the part into a fixed instance; revert of a stamp-out without one is a no-op.
        [Fact]
        public void ConvertingToAFixedPartReplacesTheInstance()
        {
            using (var files = new TestFiles())
            using (var nesting = NestingWithMachine(new StringWriter()))
            {
                var rec = Crown(nesting, files, "crown_16", new Vec3(0, 0, 3));
                nesting.AddReconstruction(rec, false);
                FixedReconstructions f = nesting.ConvertReconstructionToFixedReconstruction(rec);
                Assert.Same(f, Assert.Single(nesting.Reconstructions));
                Assert.True(rec.IsDisposedViewerObject);
                Assert.Equal(3, f.BoundingBox.Min.z, 6);
                Assert.Null(nesting.ConvertReconstructionToFixedReconstruction(rec));
                nesting.RemoveReconstructionMaterialFromBlock_Revert();
                Assert.Same(f, Assert.Single(nesting.Reconstructions));
            }
        }

        // Rule: a forced missing-material highlight shows the given parts with the values already present, without testing them again.
        [Fact]
        public void ForcedMissingMaterialHighlightShowsThePartsWithoutATest()
        {
            using (var files = new TestFiles())
            using (var nesting = NestingWithMachine(new StringWriter()))
            using (var block = new MaterialBlock(nesting, 98, double.NaN, 20, false, MaterialBlockGeometryType.Cylindrical))
            {
                var rec = Crown(nesting, files, "crown_16", new Vec3(0, 0, 3));
                nesting.AddReconstruction(rec, false);
                Assert.Empty(Reconstruction.VisualizeMissingMaterial(block, new List<Reconstruction> { rec }, true, null, null, null, null));
                Assert.True(rec.IsTextureEnabled(1));
            }
        }
    }
}
