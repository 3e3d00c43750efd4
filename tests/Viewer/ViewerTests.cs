/*
 * Drives the nesting module's viewer interaction without a real display: each test builds a
 * nesting with one crown, binds the module's private handlers to its scene by reflection, sets the
 * scene's mouse ray and raises mouse, object and context-menu events on it. The asserts then read
 * the resulting support marker, support list, menu entries, camera axes and part visibility. The
 * GUI mode is set before any event is raised, since the tests show a press acting differently per
 * mode. Every test disposes both the nesting and the temporary folder holding its crown file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalNesting.Tests.Viewer
{
    /// <summary>
    /// The viewer's modes, menus and view helpers (issue 13). Without a licence the module allows no display and
    /// UpdateScene hooks no handlers, so each test hooks the module's own handlers to the scene stand-in as
    /// UpdateScene does (src/Nesting.InteractiveSnapping.cs), then raises the Windows Forms events the host's viewer would raise.
    /// </summary>
    [Collection("Nesting statics")]
    public class ViewerTests
    {
        /// <summary>
        /// Resolved beside the test assembly and handed to Program.Configure in every setup.
        /// </summary>
        static readonly string ConfigFolder = Path.Combine(Path.GetDirectoryName(typeof(ViewerTests).Assembly.Location), "config");

        /// <summary>The example's nesting with one crown at the origin (0..8 mm high), its handlers hooked as UpdateScene does.</summary>
        static Nesting NestingWithCrown(TestFiles files, out Reconstruction crown)
        {
            // Configure runs before each CreateNesting; the "Nesting statics" collection keeps
            // xUnit from running these tests in parallel with others in that collection.
            DentalNestingExample.Program.Configure(ConfigFolder);
            var nesting = DentalNestingExample.Program.CreateNesting(TextWriter.Null);
            // The crown file is written into the test's own folder, so it is deleted when that
            // folder is disposed.
            crown = new Reconstruction(nesting, Start.StartTests.WriteCrown(files.Dir), false);
            nesting.AddReconstruction(crown, false);
            Scene scene = nesting.Scene;
            // Handler names must match the private methods exactly: a wrong name makes GetMethod
            // return null and CreateDelegate then throws ArgumentNullException, failing the setup.
            scene.MouseDown += Handler<MouseEventHandler>(nesting, "m_scene_MouseDown");
            scene.MouseUp += Handler<MouseEventHandler>(nesting, "m_scene_MouseUp");
            scene.MouseMove += Handler<MouseEventHandler>(nesting, "m_scene_MouseMove");
            scene.OnMouseDownObject += Handler<OnMouseDownObjectEvent>(nesting, "m_scene_OnMouseDownObject");
            scene.OnMouseUpObject += Handler<OnMouseUpObjectEvent>(nesting, "m_scene_OnMouseUpObject");
            // Content is requested through OnContextMenuTuner here; the part-menu test binds the
            // separate OnContextMenu itself.
            scene.GetContextMenuStripContent += Handler<GetContextMenuStripContentEvent>(nesting, "OnContextMenuTuner");
            scene.OnContextMenuBeforePerformLayout += Handler<OnContextMenuBeforePerformLayoutEventHandler>(nesting, "m_scene_OnCreateContextMenuTranslateAndApplySkinAndLayout");
            return nesting;
        }

        /// <summary>
        /// Finds a non-public instance method of Nesting by name and binds it to this nesting as
        /// delegate type T; its signature must fit T or CreateDelegate throws.
        /// </summary>
        static T Handler<T>(Nesting nesting, string name) where T : Delegate =>
            (T)Delegate.CreateDelegate(typeof(T), nesting, typeof(Nesting).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic));

        /// <summary>
        /// A single left, right or no-button click at (0, 0) with no wheel delta; only the button
        /// varies between calls.
        /// </summary>
        static MouseEventArgs Mouse(MouseButtons button) => new MouseEventArgs(button, 1, 0, 0, 0);

        /// <summary>
        /// Returns the one arrow not yet disposed, or null; SingleOrDefault throws if two live
        /// arrows exist, so a doubled marker also fails a test.
        /// </summary>
        static ArrowObject Marker(Nesting nesting) => nesting.Scene.Objects.OfType<ArrowObject>().SingleOrDefault(a => !a.IsDisposedViewerObject);

        /// <summary>A ray straight down onto the crown's top at (x, y).</summary>
        static Ray Down(double x, double y) => new Ray(new Vec3(x, y, 50), new Vec3(0, 0, -1));

        /// <summary>
        /// The marker starts at (1, 1, 8 − 0.4·√2) ≈ (1, 1, 7.434): the down ray meets the crown
        /// top at z = 8 and the start sits 0.566 below, checked to 3 decimals.
        /// </summary>
        [Fact]
        public void CreatingASupportDrawsAMarkerFromThePressThatFollowsTheDragAndStopsAtMouseUpWithoutABlank()
        {
            using (var files = new TestFiles())
            using (var nesting = NestingWithCrown(files, out var crown))
            {
                nesting.NestingGUIMode = NestingGUIMode.CreateSupports;
                Scene scene = nesting.Scene;
                scene.MouseRay = Down(1, 1);
                scene.RaiseMouseDown(Mouse(MouseButtons.Left));
                ArrowObject marker = Marker(nesting);
                Assert.NotNull(marker);
                Assert.Equal(0, new Vec3(1, 1, 8 - 0.4 * Math.Sqrt(2)).distanceTo(marker.Start), 3);

                // The drag: the end follows the mouse ray in the plane through the start facing the ray.
                scene.MouseRay = new Ray(new Vec3(10, 2, 50), new Vec3(0, 0, -1));
                // Moving the ray to (10, 2) puts the end at (10, 2, 7.434), since a vertical ray
                // meets the horizontal plane through the start at the start's height.
                scene.RaiseMouseMove(Mouse(MouseButtons.Left));
                Assert.Equal(0, new Vec3(10, 2, marker.Start.z).distanceTo(marker.End), 3);

                // The release creates the support only with a blank (Nesting.SetMaterialBlock cannot run here).
                scene.RaiseMouseUp(Mouse(MouseButtons.Left));
                // No blank is set, so the release adds no support yet leaves the marker pending
                // for the next move.
                Assert.Empty(nesting.Supports);

                // A move without the left button drops the pending marker.
                scene.RaiseMouseMove(Mouse(MouseButtons.None));
                Assert.Null(Marker(nesting));
            }
        }

        /// <summary>
        /// The combined create, modify and delete mode places a marker on a press just as the
        /// create mode does.
        /// </summary>
        [Fact]
        public void ThePressFindsNoPartOutsideTheCrownAndTheRightButtonCancelsTheMarker()
        {
            using (var files = new TestFiles())
            using (var nesting = NestingWithCrown(files, out _))
            {
                nesting.NestingGUIMode = NestingGUIMode.CreateModifyDeleteSupports;
                Scene scene = nesting.Scene;
                scene.MouseRay = Down(30, 30); // only the ground plane: no part, no marker
                scene.RaiseMouseDown(Mouse(MouseButtons.Left));
                Assert.Null(Marker(nesting));

                // A press on the crown itself does draw the marker, which the right press then
                // removes.
                scene.MouseRay = Down(0, 0);
                scene.RaiseMouseDown(Mouse(MouseButtons.Left));
                Assert.NotNull(Marker(nesting));
                scene.RaiseMouseDown(Mouse(MouseButtons.Right));
                Assert.Null(Marker(nesting));
            }
        }

        /// <summary>
        /// Runs once per mode; in neither does a full left click on the crown leave a marker.
        /// </summary>
        [Theory]
        [InlineData(NestingGUIMode.ArrangeObjects)]
        [InlineData(NestingGUIMode.Edit)]
        public void ArrangingAndEditingMakeNoSupportMarker(NestingGUIMode mode)
        {
            using (var files = new TestFiles())
            using (var nesting = NestingWithCrown(files, out _))
            {
                nesting.NestingGUIMode = mode;
                nesting.Scene.MouseRay = Down(0, 0);
                nesting.Scene.RaiseMouseDown(Mouse(MouseButtons.Left));
                nesting.Scene.RaiseMouseUp(Mouse(MouseButtons.Left));
                Assert.Null(Marker(nesting));
            }
        }

        [Fact]
        public void WithoutABlankAClickInTheHolderClampModeLeavesThePartAlone()
        {
            using (var files = new TestFiles())
            using (var nesting = NestingWithCrown(files, out var crown))
            {
                nesting.NestingGUIMode = NestingGUIMode.DefineHolderClampOpenAreaDefinitionOnReconstructions;
                nesting.Scene.MouseRay = Down(0, 0);
                // The event carries the crown's own hit for the ray, as the viewer passes a picked
                // object.
                nesting.Scene.RaiseOnMouseUpObject(new ViewerMouseEventArgs(crown.findRayIntersection(nesting.Scene.MouseRay), Mouse(MouseButtons.Left)));
                // The click neither enables the open-area definition on the nesting nor marks the
                // crown as using it.
                Assert.False(nesting.NestingClampHolderOpenAreaDefinitionAllowed);
                Assert.False(crown.HolderClampOpenAreaDefinitionUsedInReconstruction);
            }
        }

        [Fact]
        public void ThePartsMenuIsLockedWithoutAModeAndOffersDeleteAndDuplicateInAMode()
        {
            using (var files = new TestFiles())
            using (var nesting = NestingWithCrown(files, out var crown))
            {
                // The nesting's own entries for a part (the part's own handler names WPF and is not raised here).
                var onContextMenu = Handler<GetContextMenuStripContentEvent>(nesting, "OnContextMenu");
                var picked = crown.findRayIntersection(Down(0, 0));
                var locked = new ContextMenuStrip();
                onContextMenu(locked.Items, picked);
                // In the mode a new nesting starts in, the part menu holds exactly one entry, the
                // height text.
                Assert.Equal(new[] { "Height: " + crown.NestingHeightString() }, locked.Items.Cast<ToolStripItem>().Select(i => i.Text));

                nesting.NestingGUIMode = NestingGUIMode.CreateSupports;
                var menu = new ContextMenuStrip();
                onContextMenu(menu.Items, picked);
                var names = menu.Items.Cast<ToolStripItem>().Select(i => i.Text).ToList();
                Assert.Contains("Nesting.DeleteReconstruction", names);
                Assert.Contains("Nesting.Duplicate", names);

                // Clicking the Duplicate entry runs its handler at once, leaving two
                // reconstructions.
                menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Nesting.Duplicate").PerformClick();
                Assert.Equal(2, nesting.Reconstructions.Count);
            }
        }

        [Fact]
        public void TheMenuOnEmptySpaceIsTunedAndLaidOutByTheNesting()
        {
            using (var files = new TestFiles())
            using (var nesting = NestingWithCrown(files, out _))
            {
                bool laidOut = false;
                // The ref flag reads what earlier handlers set; the module's layout handler was
                // hooked first in setup, so true shows it ran and marked the layout done.
                nesting.Scene.OnContextMenuBeforePerformLayout += (object s, ContextMenuStrip m, ref System.Drawing.Point p, ref bool done) => laidOut = done;
                nesting.Scene.GetContextMenuStripContent += (m, p) => m.Add("Viewer.Entry");
                // A null pick stands for empty space; the tuner runs before the added lambda, and
                // the single item shows it adds nothing there.
                ContextMenuStrip menu = nesting.Scene.RaiseContextMenu(null);
                Assert.True(laidOut);
                Assert.Equal("Viewer.Entry", Assert.Single(menu.Items.Cast<ToolStripItem>()).Text);
            }
        }

        [Fact]
        public void ViewHelpersSetTheCameraZoomToThePartsAndToggleTheirVisibility()
        {
            using (var files = new TestFiles())
            using (var nesting = NestingWithCrown(files, out var crown))
            {
                Scene scene = nesting.Scene;
                // With the axes set, SetDefaultView gives a top-down camera: looking along −Z with
                // +Y up.
                scene.SetViewAxes(Vec3.AxisZ, Vec3.AxisX, Vec3.AxisY);
                nesting.SetDefaultView(true);
                Assert.Equal(new Vec3(0, 0, -1), scene.ViewDirection);
                Assert.Equal(Vec3.AxisY, scene.ViewUp);

                // Display is not allowed (the licence refuses), so the module keeps the part hidden: the zoom falls back to the whole scene.
                Assert.False(crown.Visible);
                nesting.ZoomToFullNestingScene();
                // Compares against the full object list, not only the parts.
                Assert.Equal(scene.Objects, scene.LastZoomedObjects);

                nesting.ShowHideAllParts(); // something hidden: all is shown
                Assert.True(crown.Visible);
                nesting.ZoomToFullNestingScene();
                // Once the crown is shown, the zoom covers it alone.
                Assert.Equal(new ViewerObject[] { crown }, scene.LastZoomedObjects);
                nesting.ShowHideAllParts(); // nothing hidden: the parts are hidden
                Assert.False(crown.Visible);
                nesting.ShowAllParts();
                Assert.True(crown.Visible);

                // The render, surface and visualizer updates must not hide a part that
                // ShowAllParts made visible.
                nesting.UpdateRenderEffects();
                nesting.UpdateSurfaceVisualizationMode(true);
                nesting.UpdateVisualizers();
                Assert.True(crown.Visible);
            }
        }
    }
}
