/*
 * Shows a modal tool window while a worker thread builds prototype material block STL files, one
 * for each entry in a map from descriptor to target file name. Start creates the control, fills
 * WorkToDo and blocks in ShowDialog. The window's Loaded handler starts the thread, and
 * WorkerFunction processes each descriptor through WorkerFunctionOnMaterialBlockDescriptor, posts
 * progress to the dispatcher and finally posts finished, which closes the window. Closing while
 * the thread runs asks the user and cancels through the watchdog. Written file names collect in
 * results, which Start returns after the dialog closes; WorkWithoutAnyGUI runs the same
 * per-descriptor work without any window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.IO;

using GalaSoft.MvvmLight.CommandWpf;
using DentalGUIHelper;
using DentalConfig;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib;

namespace DentalNesting
{
	public partial class PrototypeCreatorGUI : UserControl
    {
        /// <summary>
        /// Maps each descriptor to its output file path; Start sets it before the window is shown,
        /// and the worker thread reads it.
        /// </summary>
        Dictionary<MaterialBlockTypeDescriptor, string> WorkToDo;
        /// <summary>
        /// Written file paths are appended here by the worker, or on the UI thread for the first
        /// item, and Start copies them out once ShowDialog returns.
        /// </summary>
        List<String> results = new List<String>();
        AsyncOperationWatchDog watchDog = new AsyncOperationWatchDog();
        /// <summary>
        /// When false, errors collected during the run are not shown to the user at the end.
        /// </summary>
        private bool ShowErrorMessageInFinished = true;
        
        public PrototypeCreatorGUI()
        {
            InitializeComponent();
            // The thread is only created here; w_Loaded starts it once.
            _thread = new Thread(WorkerFunction);
        }
        /// <summary>
        /// Runs on the UI thread. The bar's range is 0 to nsteps+1 and its value is the clamped
        /// step plus one, raised by one more when an item finishes. Example with nsteps 5 and step
        /// 2: at the start the label shows "2/5" and the value is 3 of 6; at the end it is 4 of 6.
        /// Descriptor details are shown only at the start of an item.
        /// </summary>
        private void progressReport(MaterialBlockTypeDescriptor desc, int step, int nsteps, bool onOff)
        {
            if (nsteps <= 0)
            {
                return;
            }
            if (progressBar != null)
            {
                labelSteps.Content = step.ToString() + "/" + nsteps.ToString();
                if (onOff)
                {
                    step++;
                }
                progressBar.Minimum = 0;
                progressBar.Value = Math.Max(0, Math.Min(step, nsteps)) + 1;
                progressBar.Maximum = nsteps + 1;
                if (!onOff)
                {
                    labelHeight.Content = Math.Round(desc.Height, 2);
                    labelDiam.Content = Math.Round(desc.Diameter, 2);
                    labelDesc.Content = desc.MaterialDescriptor + " (" + desc.MaterialType + ")";
                    labelGeom.Content = desc.GeometryType.ToString();
                }
            }
        }
        /// <summary>
        /// Processes all descriptors on the calling thread. Returns null when WorkToDo is null or
        /// when cancellation is seen between items, and otherwise returns the written file paths. A
        /// failure on one descriptor does not stop the loop: it is appended to errorText and that
        /// descriptor's MaterialBlockFile is cleared.
        /// </summary>
        public static List<string> WorkWithoutAnyGUI(Dictionary<MaterialBlockTypeDescriptor, string> WorkToDo,
                                                     AsyncOperationWatchDog wd,
                                                     out string errorText)
        {
            errorText = "";
            if (WorkToDo == null)
            {   return null; }

            int id = 0;
            int nIDsMax = WorkToDo.Keys.Count;
            if (wd != null)
            { wd.ResetProgress(nIDsMax); }
            List<string> results = new List<string>();
            foreach (MaterialBlockTypeDescriptor desc in WorkToDo.Keys)
            {
                if ((wd != null) && (wd.CancellationPending))
                {   return null; }   // Abort worker Thread

                var fname = WorkToDo[desc];
                try
                {
                    if (wd != null)
                    { wd.ProgressMainStepDone(); }
                    var tmpResults = WorkerFunctionOnMaterialBlockDescriptor(fname, desc, id, nIDsMax, wd);
                    if (tmpResults == null)
                    {   continue; }  // Abort worker Thread
                    results.AddRange(tmpResults);
                }
                catch (Exception ex)
                {
                    desc.MaterialBlockFile = null;
                    errorText = errorText +
                                "Could not create Material Block for descriptor: " +
                                desc.MaterialDescriptor +
                                "." +
                                ex?.ToString();
                }
                // id also advances for failed descriptors, so each descriptor keeps the ID number
                // of its position in the map.
                id++;
            }
            return results;
        }

        /// <summary>
        /// Builds one block and writes it to fname. Returns a list holding fname, or an empty list
        /// if cancellation is seen before the transforms. A failed save throws and is left to the
        /// caller to handle; on success desc.MaterialBlockFile is set to fname.
        /// </summary>
        public static List<String> WorkerFunctionOnMaterialBlockDescriptor(
                                                    String fname,
                                                    MaterialBlockTypeDescriptor desc,
                                                    int id,
                                                    int nIDsMax,
                                                    AsyncOperationWatchDog watchDog)
        {
            MaterialBlock mb = null;
            List<string> results = new List<string>();
            // An existing block file is used as the source only when it differs from the target.
            // When it equals fname, compared ignoring case, the block is regenerated from the
            // descriptor's dimensions, so the output never serves as its own input.
            if ((desc.MaterialBlockFile != null)
                && File.Exists(desc.MaterialBlockFile)
                && !String.Equals(fname, desc.MaterialBlockFile, StringComparison.OrdinalIgnoreCase))
            {
                mb = new MaterialBlock(
                    MaterialBlockLibraryEntry.tempNesting,
                    desc.MaterialBlockFile,
                    false,
                    false,
                    desc);
            }
            else
            {
                String fileNameContour = null;
                if (desc.GeometryType == MaterialBlockGeometryType.ContourFile)
                {
                    // For contour geometry the contour file falls back to the block file when none
                    // is given, and is then resolved to a full library path.
                    if (String.IsNullOrEmpty(desc.ContourFile))
                    {   fileNameContour = desc.MaterialBlockFile; }
                    else
                    {   fileNameContour = desc.ContourFile; }
                    fileNameContour = MaterialBlockTypeProvider.FindFullPathForMaterialLibraryFile(fileNameContour,
                                                                                                   null,
                                                                                                   desc);

                }
                mb = new MaterialBlock(
                    MaterialBlockLibraryEntry.tempNesting,
                    desc.Width,
                    desc.Length,
                    desc.Height,
                    false,
                    desc.GeometryType,
                    fileNameContour);
            }
            using (mb)
            {
                // Zero-pads the one-based ID to ceil(log10(count+1)) digits. Example: 12
                // descriptors give 2 digits, so the first is PROTOTYPE01; 9 descriptors give 1
                // digit, PROTOTYPE1 to PROTOTYPE9.
                mb.MaterialBlockID = "PROTOTYPE" +
                                        (id + 1).ToString("D" + ((int)Math.Ceiling(Math.Log10(nIDsMax + 1))).ToString());
                mb.MaterialDescriptor = desc.MaterialDescriptor;
                mb.MaterialBlockLotNr = null;
                mb.ClearNonMaterialBlockFeatureLabels();

                // Returning here disposes the block through using and yields an empty list.
                if ((watchDog != null) && watchDog.CancellationPending)
                {   return results; }   // Abort worker Thread

                // A usable non-zero direction casts a ray from the block location along it and, if
                // nothing is hit, in the opposite direction. The block is then translated by the
                // offset from its location to the hit point; if neither ray hits, it stays where
                // it is.
                if (desc.MaterialBlockCenterDirection != null)
                {
                    if (!desc.MaterialBlockCenterDirection.Value.isNaN_Or_Infinity)
                    {
                        if (!desc.MaterialBlockCenterDirection.Value.isZeroVector)
                        {
                            Vec3 dirNorm = desc.MaterialBlockCenterDirection.Value.GetNormalized();
                            Vec3 center = mb.Location;
                            ObjectPartInfo pi = mb.findRayIntersection(new Ray(center, dirNorm),
                                                                       0,
                                                                       double.MaxValue);
                            if (pi == null)
                            {   pi = mb.findRayIntersection(new Ray(center, -dirNorm),
                                                            0,
                                                            double.MaxValue); }
                            if (pi != null)
                            {
                                mb.MatrixToWorld *= Matrix4.Translation(pi.LocationGlobal - center);
                            }
                        }
                    }
                }
                if (desc.MaterialBlockTranslation != null)
                {
                    Vec3 trans = desc.MaterialBlockTranslation.Value;
                    if (!trans.isNaN_Or_Infinity && !trans.isZeroVector)
                    {
                        mb.MatrixToWorld *= Matrix4.Translation(trans);
                        mb.ApplyTransformationToMesh();
                    }
                }
                if (desc.MaterialBlockTranslationThicknessFactor != null)
                {
                    // t is a copy of the nullable's value, so the descriptor itself is not
                    // changed. Each factor is scaled by twice the bounding box axis length, and a
                    // NaN factor, or one whose square overflows to infinity, becomes 0 for that
                    // axis. Example: an axis length of 5 and a factor of 0.1 give a shift of 1.
                    Vec3 t = desc.MaterialBlockTranslationThicknessFactor.Value;
                    for (int i = 0; i < 3; i++)
                    {
                        if ((Double.IsNaN(t[i]))
                            ||
                            (Double.IsInfinity(t[i] * t[i])))
                        {   t[i] = 0; }
                        else
                        {   t[i] = mb.BoundingBoxO_XY.AxisLengths[i] * 2 * t[i]; }
                    }
                    if (!t.isNaN_Or_Infinity && !t.isZeroVector)
                    {
                        mb.MatrixToWorld *= Matrix4.Translation(t);
                        mb.ApplyTransformationToMesh();
                    }
                }
                // Zero, identity and invalid matrices are skipped, so only a real transformation
                // is applied.
                if (desc.MateriallBlockTransformationRXYZA != null)
                {
                    Matrix4 m = desc.MateriallBlockTransformationRXYZA.TransformationMatrix;
                    if (!m.isNaN_Or_Infinity && !m.isZero && !m.isIdentity)
                    {
                        mb.MatrixToWorld *= m;
                        mb.ApplyTransformationToMesh();
                    }
                }

                if (mb.SaveToFile(MeshFileFormat.MeshSTL, fname) != RetVal.OK)
                {
                    throw new Exception("Could not write file:" + fname);
                }
                // Both file times are set to the descriptor list's UTC file date rather than to
                // the time of writing.
                System.IO.File.SetLastWriteTimeUtc(fname, desc.MaterialBlockTypeListFileDateUTC);
                System.IO.File.SetCreationTimeUtc(fname, desc.MaterialBlockTypeListFileDateUTC);
                mb.ParseProjectInfosFromFile();
                MaterialBlockLibraryEntry.CreateThumbnail(true, true, fname, true, false, mb);
                new MaterialBlockLibraryEntry(null, fname, false, mb);
                results.Add(fname);
                // The descriptor keeps the written path, so a later call with the same fname takes
                // the regenerate branch at the top rather than reading its own output.
                desc.MaterialBlockFile = fname;
            }
            return results;
        }
        /// <summary>
        /// Worker thread body. Cancellation is checked before each descriptor and after processing
        /// it; errors are collected per descriptor and the loop continues. However the method is
        /// left, the finally block marks the thread done and posts finished to the UI thread.
        /// </summary>
        private void WorkerFunction()
        {
            string errorText = "";
            try
            {
                if (WorkToDo != null)
                {
                    int id = 0;
                    int nIDsMax = WorkToDo.Keys.Count;
                    foreach (MaterialBlockTypeDescriptor desc in WorkToDo.Keys)
                    {
                        if ((watchDog != null) && watchDog.CancellationPending)
                        {   return; }   // Abort worker Thread

                        var fname = WorkToDo[desc];
                        try
                        {
                            // Progress updates are posted without waiting, so the UI does not hold
                            // up the worker.
                            this.Dispatcher.BeginInvoke(
                                System.Windows.Threading.DispatcherPriority.Send, 
                                (SendOrPostCallback)delegate (object a) 
                                { progressReport(desc, id, WorkToDo.Count, false); }, null);
                            // When called from another thread, the first descriptor is processed
                            // synchronously on the UI thread through Dispatcher.Invoke; later
                            // descriptors run on the worker thread itself.
                            if ((id == 0) && (!this.Dispatcher.CheckAccess()))
                            {
                                this.Dispatcher.Invoke(
                                    System.Windows.Threading.DispatcherPriority.Send,
                                    new Action(() =>
                                    { results.AddRange(PrototypeCreatorGUI.WorkerFunctionOnMaterialBlockDescriptor(fname, desc, id, nIDsMax, watchDog)); }));
                                if ((watchDog != null) && watchDog.CancellationPending)
                                {   return; }   // Abort worker Thread
                            }
                            else
                            {
                                var tmpResults = WorkerFunctionOnMaterialBlockDescriptor(fname, desc, id, nIDsMax, watchDog);
                                if (tmpResults == null)
                                {   return; }   // Abort worker Thread
                                results.AddRange(tmpResults);
                            }
                            if ((watchDog != null) && watchDog.CancellationPending)
                            {   return; }   // Abort worker Thread

                            this.Dispatcher.BeginInvoke(
                                System.Windows.Threading.DispatcherPriority.Send, 
                                (SendOrPostCallback)delegate (object a) 
                                { progressReport(desc, id, WorkToDo.Count, true); }, null);
                        }
                        catch (Exception ex)
                        {
                            desc.MaterialBlockFile = null;
                            errorText = errorText +
                                        "Could not create Material Block for descriptor: " +
                                        desc.MaterialDescriptor +
                                        "." +
                                        ex?.ToString();
                        }
                        id++;
                    }
                }
            }
            finally
            {
                // Set before finished is posted, so finished and w_Closing see the work as done
                // and neither joins the thread nor asks the user.
                threadDone = true;
                this.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Send, 
                    (SendOrPostCallback)delegate (object a) 
                    { finished(errorText); }, null);
            }
        }
        /// <summary>
        /// Runs on the UI thread. Joins the worker only if it has not reported done, ignoring join
        /// errors, then shows collected errors if enabled and closes the hosting window, which
        /// raises w_Closing.
        /// </summary>
        private void finished(string errorText)
        {
            if (_thread != null)
            {
                try
                {
                    if (!threadDone)
                    { _thread.Join(); }
                }
                catch (Exception) { }
                _thread = null;
            }
            if ((!string.IsNullOrEmpty(errorText)) && ShowErrorMessageInFinished)
            {
                SolverenMessageBox.Show(
                    "Configuration error: Invalid nesting material block configuration file! " +
                    errorText);
            }

            var mainWindow = Window.GetWindow(this);
            if (mainWindow != null)
            {
                try
                {
                    mainWindow.Close();
                }
                catch (Exception) { }
            }
        }
        /// <summary>
        /// Returns an empty list without showing a window when there is nothing to do. ShowDialog
        /// blocks until the window closes, after which the collected paths are copied out.
        /// </summary>
        public static List<string> Start(Dictionary<MaterialBlockTypeDescriptor, string> WorkToDo,
                                         bool ShowErrorMessageInFinished)
        {
            List<string> results = new List<string>();
            if ((WorkToDo == null) || (WorkToDo.Count == 0))
            {   return results;   }

            PrototypeCreatorGUI gui = new PrototypeCreatorGUI();
            gui.ShowErrorMessageInFinished = ShowErrorMessageInFinished;
            gui.WorkToDo = WorkToDo;

            var toolwindow = new DentalToolWindow(Application.Current.MainWindow,
                                                  null,
                                                  gui,
                                                  ConfigBase.Translation["NestingIsCreatingPrototypes"],
                                                  null,
                                                  true);
            toolwindow.Loaded += gui.w_Loaded;
            toolwindow.Closing += gui.w_Closing;
            toolwindow.ShowDialog();
            results.AddRange(gui.results);
            return results;
        }

        /// <summary>
        /// Detaches itself so the worker thread is started only once, since a thread cannot be
        /// started twice.
        /// </summary>
        private void w_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement)
            {
                (sender as FrameworkElement).Loaded -= w_Loaded;
            }
            VisualTreeConfigurator.Walk(this);
            _thread.Name = "PrototypeCreatorWorkerThread";
            _thread.Start();
        }

        /// <summary>
        /// If the worker is still running, the user is asked whether to cancel, and answering no
        /// keeps the window open. Yes requests cancellation through the watchdog and blocks under
        /// an hourglass until the thread exits.
        /// </summary>
        private void w_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if ((!threadDone) && (_thread != null) && (_thread.IsAlive))
            {
                if (MessageBoxResult.Yes != SolverenMessageBox.Show(
                        ConfigBase.Translation["Nesting.CreateMaterialBlockPrototypesCancelQuestion"],
                        ConfigBase.Translation["Nesting"],
                        MessageBoxButton.YesNo))
                {
                    e.Cancel = true;
                    return;
                }
                using (new HourGlassHolder())
                {
                    if (watchDog != null)
                    { watchDog.CancelAsync(); }
                    _thread.Join();
                    _thread = null;
                }
            }
        }

        /// <summary>
        /// Detaches itself after the first Loaded event so it runs only once.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement)
            { ((FrameworkElement)sender).Loaded -= UserControl_Loaded; }
        }

        private Thread _thread;
        /// <summary>
        /// Declared volatile because the worker thread writes it and the UI thread reads it.
        /// </summary>
        volatile bool threadDone;
    }
}
