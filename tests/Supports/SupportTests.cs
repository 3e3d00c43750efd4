/*
 * Tests how supports and stabilizers are linked to a nesting and its parts, using the nesting that
 * the example program creates. TwoCrowns builds that nesting with two copies of the test crown and
 * records every support addition and removal in a list through OnAddedOrRemovedSupport. Each test
 * then creates supports between fixed surface points, changes them, queues support updates or
 * calls the automatic paths. It then checks the support lists of the nesting and of each part, the
 * log, and where a call stops on WPF types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalNesting.Tests.Supports
{
    /// <summary>
    /// Supports and stabilizers (issue 9) on the nesting the host example creates, with crowns placed through
    /// AddReconstruction. No blank can be set (Nesting.SetMaterialBlock names WPF types) and every nesting is hidden
    /// (the licence stand-in refuses every feature), so automatic supports stop at once; manual supports between
    /// two parts need neither.
    /// </summary>
    [Collection("Nesting statics")]
    public class SupportTests
    {
        /// <summary>
        /// The config folder next to the test assembly, which Configure reads before each nesting
        /// is made.
        /// </summary>
        static readonly string ConfigFolder = Path.Combine(Path.GetDirectoryName(typeof(SupportTests).Assembly.Location), "config");

        /// <summary>The example's nesting with two crowns 20 mm apart along x (each a 10 mm cylinder, 0..8 mm high).</summary>
        static Nesting TwoCrowns(TestFiles files, List<string> log, out Reconstruction left, out Reconstruction right)
        {
            DentalNestingExample.Program.Configure(ConfigFolder);
            var nesting = DentalNestingExample.Program.CreateNesting(TextWriter.Null);
            // Each addition or removal appends added or removed to the log; a null log records
            // nothing, which the tests that pass null rely on.
            nesting.OnAddedOrRemovedSupport = (n, s, removed) => log?.Add(removed ? "removed" : "added");
            string crown = Start.StartTests.WriteCrown(files.Dir);
            string other = Path.Combine(files.Dir, "crown_26.stl");
            // The second crown reads the same mesh under its own file name.
            File.Copy(crown, other);
            left = new Reconstruction(nesting, crown, false);
            // Shifted 20 mm along x, so the left crown spans x -5 to 5 and the right one 15 to 25,
            // leaving an empty gap from 5 to 15.
            right = new Reconstruction(nesting, other, false) { MatrixToWorld = Matrix4.Translation(new Vec3(20, 0, 0)) };
            nesting.AddReconstruction(left, false);
            nesting.AddReconstruction(right, false);
            return nesting;
        }

        [Fact]
        public void AManualSupportJoinsTwoPartsWithoutABlank()
        {
            var log = new List<string>();
            using (var files = new TestFiles())
            using (var nesting = TwoCrowns(files, log, out var left, out var right))
            {
                // Both ends lie on the crown walls that face each other, (5,0,3) on the left and
                // (15,0,3) on the right, 10 mm apart across the gap.
                Support s = nesting.CreateSupport(left, new Vec3(5, 0, 3), right, new Vec3(15, 0, 3), 1.5, 0, null, null);
                Assert.NotNull(s);
                Assert.Same(s, Assert.Single(nesting.Supports));
                Assert.Same(left, s.FromReconstruction);
                Assert.Same(right, s.ToReconstruction);
                Assert.Contains(s, left.Supports);
                Assert.Contains(s, right.Supports);
                // Creating the support fires the callback exactly once.
                Assert.Equal(new[] { "added" }, log);
            }
        }
            [Fact]
        public void RemoveSupportUnlinksItFromTheNestingAndBothParts()
        {
            var log = new List<string>();
            using (var files = new TestFiles())
            using (var nesting = TwoCrowns(files, log, out var left, out var right))
            {
                Support s = nesting.CreateSupport(left, new Vec3(5, 0, 3), right, new Vec3(15, 0, 3), 1.5, 0, null, null);
                // Removal takes the support out of the nesting and out of both parts' lists, and
                // fires the callback with removed set.
                nesting.RemoveSupport(s);
                Assert.Empty(nesting.Supports);
                Assert.Empty(left.Supports);
                Assert.Empty(right.Supports);
                Assert.Equal(new[] { "added", "removed" }, log);
            }
        }

        [Fact]
        public void AddSupportTakesEachSupportOnceAndIgnoresNull()
        {
            var log = new List<string>();
            using (var files = new TestFiles())
            using (var nesting = TwoCrowns(files, log, out var left, out var right))
            {
                Support s = nesting.CreateSupport(left, new Vec3(5, 0, 3), right, new Vec3(15, 0, 3), 1.5, 0, null, null);
                // The support created above is already in the nesting, so adding it again changes
                // nothing and fires no callback; null is ignored too.
                nesting.AddSupport(s);
                nesting.AddSupport(null);
                Assert.Single(nesting.Supports);
                Assert.Equal(new[] { "added" }, log);
            }
        }

        [Fact]
        public void CreateSupportRefusesAMissingEndAndTooShortSelfConnections()
        {
            var log = new List<string>();
            using (var files = new TestFiles())
            using (var nesting = TwoCrowns(files, log, out var left, out var right))
            {
                // Without a target part no support is made.
                Assert.Null(nesting.CreateSupport(left, new Vec3(5, 0, 3), null, new Vec3(15, 0, 3), 1.5, 0, null, null));
                // Both ends on one part, closer than Support.minSelfConnectDistance (10 mm).
                Assert.Null(nesting.CreateSupport(left, new Vec3(5, 0, 3), left, new Vec3(0, 5, 3), 1.5, 0, null, null));
                // The self-connection's ends are √50 ≈ 7.07 mm apart, below the minimum, so
                // neither refused call left a support or fired the callback.
                Assert.Empty(nesting.Supports);
                Assert.Empty(log);
            }
        }

        [Fact]
        public void IsSupportPossibleOnlyWhereNoPartLiesBetweenTheEnds()
        {
            using (var files = new TestFiles())
            using (var nesting = TwoCrowns(files, null, out var left, out var right))
            {
                // Each part is given with one surface point. The line from (5,0,3) to (15,0,3)
                // crosses only the empty gap, so the support is possible.
                var onRight = new ObjectPartInfo(right, true, new Vec3(15, 0, 3));
                Assert.True(Support.IsSupportPossible(nesting, new ObjectPartInfo(left, true, new Vec3(5, 0, 3)), onRight));
                // From the far side of the left crown the line runs through that crown itself.
                Assert.False(Support.IsSupportPossible(nesting, new ObjectPartInfo(left, true, new Vec3(-5, 0, 3)), onRight));
                // Without a nesting the answer is false, even for identical ends.
                Assert.False(Support.IsSupportPossible(null, onRight, onRight));
            }
        }

        [Fact]
        public void NewSupportsTakeTheNestingsDisconnectSettings()
        {
            using (var files = new TestFiles())
            using (var nesting = TwoCrowns(files, null, out var left, out var right))
            {
                // Settings made on the nesting before CreateSupport are copied into the new
                // support.
                nesting.DisconnectAfterMillingType = DisconnectAfterMillingType.Middle;
                nesting.DisconnectAfterMillingPercentage = 30;
                Support s = nesting.CreateSupport(left, new Vec3(5, 0, 3), right, new Vec3(15, 0, 3), 1.5, 0, null, null);
                Assert.Equal(DisconnectAfterMillingType.Middle, s.DisconnectAfterMillingType);
                Assert.Equal(30, s.DisconnectAfterMillingPercentage);

                // On the part's surface cuts all of the pin, "no" none of it, whatever percentage is stored.
                s.DisconnectAfterMillingType = DisconnectAfterMillingType.OnReconstructionSurface;
                // The stored 30 is still there, but it reads as 100 for this type.
                Assert.Equal(100, s.DisconnectAfterMillingPercentage);
                s.DisconnectAfterMillingType = DisconnectAfterMillingType.No;
                Assert.Equal(0, s.DisconnectAfterMillingPercentage);

                // The nesting's percentage stays within the parameters' 0..100; applying it again brings the type back.
                nesting.DisconnectAfterMillingPercentage = 150;
                // The value 150 is clamped to 100.
                Assert.Equal(100, nesting.DisconnectAfterMillingPercentage);
                // Applying the nesting settings again returns true, restores Middle and takes the
                // nesting's clamped 100.
                Assert.True(s.DisconnectAfterMillingSetFromNestingSettings(true));
                Assert.Equal(DisconnectAfterMillingType.Middle, s.DisconnectAfterMillingType);
                Assert.Equal(100, s.DisconnectAfterMillingPercentage);
            }
        }

        [Fact]
        public void QueuedPartsAreUpdatedAtOnceAndTheQueueEmpties()
        {
            using (var files = new TestFiles())
            using (var nesting = TwoCrowns(files, null, out var left, out var right))
            {
                Support s = nesting.CreateSupport(left, new Vec3(5, 0, 3), right, new Vec3(15, 0, 3), 1.5, 0, null, null);
                // Both parts are queued for a support update without updating at once.
                nesting.UpdateSupportsEnqueue(left, false);
                nesting.UpdateSupportsEnqueue(right, false);
                // The queue keeps its parts in enqueue order.
                Assert.Equal(new[] { left, right }, nesting.GetUpdateSupportPendings(false));
                // Passing true updates the queued parts now and empties the queue, while the
                // support itself stays.
                nesting.UpdateSupportPendingASAP(true);
                Assert.Empty(nesting.GetUpdateSupportPendings(false));
                Assert.Same(s, Assert.Single(nesting.Supports));
            }
        }

        [Fact]
        public void TheTimedUpdateRunsOnceTheMouseIsReleased()
        {
            using (var files = new TestFiles())
            using (var nesting = TwoCrowns(files, null, out var left, out var right))
            {
                nesting.CreateSupport(left, new Vec3(5, 0, 3), right, new Vec3(15, 0, 3), 1.5, 0, null, null);
                nesting.UpdateSupportsEnqueue(left, false);
                // Passing false only schedules the update, so the part is still pending right
                // after the call.
                nesting.UpdateSupportPendingASAP(false);
                Assert.Single(nesting.GetUpdateSupportPendings(false));
                // The 400 ms timer finds no mouse button pressed and updates.
                for (int i = 0; i < 50 && nesting.GetUpdateSupportPendings(false).Count > 0; i++)
                    System.Threading.Thread.Sleep(100);
                // The loop above waits up to 50 × 100 ms = 5 s for the timer; after it the queue
                // is empty and the support remains.
                Assert.Empty(nesting.GetUpdateSupportPendings(false));
                Assert.Single(nesting.Supports);
            }
        }

        [Fact]
        public void OnlyPartsOfTheNestingAreQueued()
        {
            using (var files = new TestFiles())
            using (var nesting = TwoCrowns(files, null, out var left, out var right))
            using (var stranger = new Reconstruction(nesting, left.FileName, false))
            {
                nesting.UpdateSupportsEnqueue(stranger, false);
                nesting.UpdateSupportsEnqueue(null, false);
                // Neither the outside part nor null reached the queue.
                Assert.Empty(nesting.GetUpdateSupportPendings(false));
                // Removing a part that was never queued returns false.
                Assert.False(nesting.UpdateSupportsEnqueueRemove(stranger));
            }
        }

        [Fact]
        public void AutomaticSupportsStopWithoutABlankAndInAHiddenNesting()
        {
            using (var files = new TestFiles())
            using (var nesting = TwoCrowns(files, null, out var left, out var right))
            {
                Support manual = nesting.CreateSupport(left, new Vec3(5, 0, 3), right, new Vec3(15, 0, 3), 1.5, 0, null, null);
                // The nesting made by the example is hidden.
                Assert.True(nesting.IsTemporaryHiddenNesting);
                // Automatic creation returns null whether it is asked for the whole nesting or for
                // one part, with or without the extra flags.
                Assert.Null(nesting.CreateSupports());
                Assert.Null(nesting.CreateSupports(left));
                Assert.Null(nesting.CreateSupports(left, false, true));
                // UpdateSupports rebuilds the existing supports and creates none.
                nesting.UpdateSupports(false, false);
                // The manual support survives the update as the only one.
                Assert.Same(manual, Assert.Single(nesting.Supports));
            }
        }

        [Fact]
        public void AddStabilizerLinksTheStabilizerAndItsPart()
        {
            using (var files = new TestFiles())
            using (var nesting = TwoCrowns(files, null, out var left, out var right))
            {
                var stab = new Stabilizer(nesting);
                // The stabilizer takes its mesh from the right crown but is added for the left
                // one.
                stab.CopyMeshFrom(right);
                nesting.AddStabilizer(stab, left);
                Assert.Same(stab, Assert.Single(nesting.Stabilizers));
                Assert.Same(stab, left.Stabilizer);
                Assert.Same(left, stab.Reconstruction);
                // A stabilizer is also listed among the nesting's reconstructions.
                Assert.Contains(stab, nesting.Reconstructions);
            }
        }

        [Fact]
        public void CreateStabilizersSkipsPartsWithFewerThanTwoSupportsAndStopsAtWpfBeyond()
        {
            using (var files = new TestFiles())
            using (var nesting = TwoCrowns(files, null, out var left, out var right))
            {
                nesting.CreateSupport(left, new Vec3(5, 0, 3), right, new Vec3(15, 0, 3), 1.5, 0, null, null);
                // The left crown has a single support, below the two needed, so no stabilizer is
                // made and false is returned.
                Assert.False(nesting.CreateStabilizers());
                Assert.Empty(nesting.Stabilizers);
                // With two supports CreateStabilizer is reached; it names WPF message box types.
                nesting.CreateSupport(left, new Vec3(0, 5, 3), right, new Vec3(20, 5, 3), 1.5, 0, null, null);
                // The second support gives the left crown two, so the call goes on and fails to
                // load WPF, which surfaces as a FileNotFoundException.
                var e = Assert.Throws<FileNotFoundException>(() => nesting.CreateStabilizers());
                Assert.Contains("PresentationFramework", e.Message);
            }
        }

        [Fact]
        public void TheHolderClampOpenAreaSwitchStopsAtWpf()
        {
            using (var files = new TestFiles())
            using (var nesting = TwoCrowns(files, null, out var left, out var right))
            {
                // It names WPF's MessageBoxImage, so the whole method fails to load here.
                var e = Assert.Throws<FileNotFoundException>(() => nesting.SetHolderClampOpenAreaDefinitionUsedInReconstruction(left, true, false, false));
                Assert.Contains("PresentationFramework", e.Message);
                // The failed call left the part's flag unchanged at false.
                Assert.False(left.HolderClampOpenAreaDefinitionUsedInReconstruction);
            }
        }
    }
}
