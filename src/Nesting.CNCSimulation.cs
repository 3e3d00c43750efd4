/*
 * Manages the CNC toolpath file and its milling simulation in the viewer, ties simulation objects
 * to reconstructions, converts scale factors between display types and runs the one-time static
 * setup for nesting. Setting CNCFileObjectName loads a file, possibly its newer ".apt_temp"
 * sibling, into CNCFileObject. The CNCFileObject setter disposes the previous file object and any
 * simulation object, then raises OnCNCObjectFileChanged. Reconstructions are paired with a
 * simulation object through weak references in a shared list, guarded by a lock; the pairs are
 * dropped, and the opacity restored, whenever that simulation object is replaced. The static
 * constructor calls InitStatic, which loads default nesting parameters and validates scale types;
 * InitBlankLibraryAndMachineDescriptors loads the material library once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalData;
using DentalBaseDotNet;
using System.IO;
using DentalConfig;
using System.Windows;
using System.Diagnostics;

namespace DentalNesting
{
    public partial class Nesting : IDisposable, INesting
    {
        /// <summary>
        /// Combined opacity of the simulation objects. The getter takes the largest
        /// OpacitySignedWithVisibility value and clamps it to [0,1], so negative signed values read
        /// as 0. With no simulation objects the result is 0.
        /// </summary>
        public double CNCSimulationOpacity
        {
            get
            {
                double rv = 0;
                foreach (var obj in CNCFileSimulationObjects) rv = Math.Max(rv, obj.OpacitySignedWithVisibility);
                return Math.Min(1, Math.Max(rv, 0));

            }
            // Snaps the value before applying it to every simulation object. NaN becomes 1,
            // anything up to 0.1 becomes 0 and anything from 0.9 becomes 1. For example, 0.05 is
            // stored as 0, 0.95 as 1, and 0.5 is kept.
            set
            {
                double val = value;
                if (double.IsNaN(val)) val = 1;
                else if (val <= 0.1) val = 0;
                else if (val >= 0.9) val = 1;

                foreach (var obj in CNCFileSimulationObjects) obj.OpacitySignedWithVisibility = val;
            }
        }
        /// <summary>
        /// Get or set the opacity of reconstructions and supports.
        /// The opacity shown is the maximum of all reconstructions and supports. 
        /// After assignment, the opacity of all reconstructions and supports that are added to viewer is assigned.
        /// </summary>
        public double CNCSimulationOpacityConstructions
        {
            get
            {
                // If there are neither reconstructions nor supports, the loops leave rv at 0, so
                // the getter reports fully transparent.
                double rv = 0;
                foreach (var obj in Reconstructions) rv = Math.Max(rv, obj.OpacitySignedWithVisibility);
                foreach (var obj in Supports) rv = Math.Max(rv, obj.OpacitySignedWithVisibility);
                return Math.Min(1, Math.Max(rv, 0));

            }
            set
            {
                // Uses the same snapping as CNCSimulationOpacity. NaN becomes 1, values up to 0.1
                // become 0 and values from 0.9 become 1.
                double val = value;
                if (double.IsNaN(val)) val = 1;
                else if (val <= 0.1) val = 0;
                else if (val >= 0.9) val = 1;

                foreach (var obj in Reconstructions) obj.OpacitySignedWithVisibility = val;
                foreach (var obj in Supports) obj.OpacitySignedWithVisibility = val;

            }
        }

        #region To register reconstructions together with their CNCSimulationViewerObject objects
        /// <summary>
        /// Registers a reconstruction together with the simulation object it belongs to.
        /// </summary>
        /// <param name="cncFileSimulationObject"></param>
        /// <param name="rec"></param>
        /// <returns></returns>
        public bool CNCFileSimulationRegisterReconstruction(ViewerObject cncFileSimulationObject, Reconstruction rec)
        {
            // A null simulation object is rejected with false. The reconstruction is not
            // null-checked here.
            if (cncFileSimulationObject == null) return false;

            // The pair list is created lazily on the first registration. The dispose callback and
            // CNCFileSimulationObjectCurrentReconstructions return early while it is still null.
            if (_CNCFileSimulationReconstructionsWeakRefs == null) _CNCFileSimulationReconstructionsWeakRefs = new List<Tuple<WeakReference<ViewerObject>, WeakReference<Reconstruction>>>();

            lock (_CNCFileSimulationReconstructionsWeakRefs)
            {
                foreach (var tmp in _CNCFileSimulationReconstructionsWeakRefs)
                {
                    // A pair counts as already registered only when both live targets are the same
                    // references as the arguments. In that case the method returns false and adds
                    // nothing. Entries whose targets have been collected never match and stay in
                    // the list.
                    if (tmp.Item1 != null && tmp.Item1.TryGetTarget(out var cobj) && cncFileSimulationObject == cobj && tmp.Item2 != null && tmp.Item2.TryGetTarget(out var ocobj) && ocobj == rec)
                    {
                        return false;

                    }
                }

                // Weak references keep this list from holding either the simulation object or the
                // reconstruction alive.
                _CNCFileSimulationReconstructionsWeakRefs.Add(new Tuple<WeakReference<ViewerObject>, WeakReference<Reconstruction>>(new WeakReference<ViewerObject>(cncFileSimulationObject), new WeakReference<Reconstruction>(rec)));

                return true;
            }
        }
        #endregion

        #region Callback: CNCFileSimulationObjectWasDisposedRightNow(ViewerObject cncFileSimulationObject)

        /// <summary>
        /// Called just before a simulation object is disposed, from both the
        /// CNCFileSimulationObject and CNCFileObject setters. It removes every pair that refers to
        /// that object. It loops over a ToList copy because Remove changes the list while it is
        /// being walked.
        /// </summary>
        protected void _CNCFileSimulationObjectWasDisposedRightNow(ViewerObject cncFileSimulationObject)
        {
            if (_CNCFileSimulationReconstructionsWeakRefs == null) return;

            lock (_CNCFileSimulationReconstructionsWeakRefs)
            {

                foreach (var tmp in _CNCFileSimulationReconstructionsWeakRefs.ToList())
                {
                    if (tmp.Item1 != null && tmp.Item1.TryGetTarget(out var cobj) && cncFileSimulationObject == cobj)
                    {
                        // Resets the reconstruction to fully opaque, but only when four things
                        // hold. The design-opacity setting must be enabled, its value must be a
                        // number, and the reconstruction must still be alive. It must also still
                        // be added to both the viewer and the nesting.
                        if (DentalData.Config.ApplicationSettings.NestingShowSimulationChangeOpacityOfDesignEnabled && !double.IsNaN(DentalData.Config.ApplicationSettings.NestingShowSimulationChangeOpacityOfDesign) && tmp.Item2 != null && tmp.Item2.TryGetTarget(out var rec) && rec != null && rec.IsAddedToViewer && rec.IsAddedToNesting) rec.OpacitySignedWithVisibility = 1;

                        _CNCFileSimulationReconstructionsWeakRefs.Remove(tmp);
                    }
                }
            }
        }
        #endregion

        #region Callback: CNCFileSimulationObjectCurrentReconstructions
        /// <summary>
        /// Note, the current reconstructions could change during this magic. Better query eg. <see cref="Nesting.MaterialBlock"/> again after this function.
        /// </summary>
        public System.Collections.Generic.List<Reconstruction> CNCFileSimulationObjectCurrentReconstructions
        {
            get
            {
                {
                    // The property is read once into a local, so every comparison in the loop uses
                    // the same object.
                    var cncFileSimulationObject = CNCFileSimulationObject;

                    // Returns null, not an empty list, when nothing was ever registered or no
                    // simulation object is set. When there are no live matches, it returns an
                    // empty list instead.
                    if (_CNCFileSimulationReconstructionsWeakRefs == null || cncFileSimulationObject == null) return null;

                    lock (_CNCFileSimulationReconstructionsWeakRefs)
                    {
                        List<Reconstruction> rv = new List<Reconstruction>();
                        foreach (var tmp in _CNCFileSimulationReconstructionsWeakRefs.ToList())
                        {
                            // Only reconstructions that are still alive and still added to both
                            // the viewer and the nesting are returned. Stale pairs are skipped but
                            // left in the list.
                            if (tmp.Item1 != null && tmp.Item1.TryGetTarget(out var cobj) && cncFileSimulationObject == cobj && tmp.Item2 != null && tmp.Item2.TryGetTarget(out var ocobj) && ocobj != null && ocobj.IsAddedToViewer && ocobj.IsAddedToNesting)
                            {
                                // The Contains check keeps each reconstruction in the result only
                                // once.
                                if (!rv.Contains(ocobj)) rv.Add(ocobj);
                            }
                        }
                        return rv;
                    }
                }
            }
        }
        #endregion

        #region Callback: CNCFileSimulationObject
        /// <summary>
        /// After set, the previous simulation object is disposed and the render effects are removed (or updated when set to null).
        /// </summary>
        public ViewerObject CNCFileSimulationObject
        {
            get
            {
                return _CNCFileSimulationObject;
            }
            set
            {
                // Assigning the object that is already set does nothing, so the current simulation
                // is not disposed by accident.
                if (_CNCFileSimulationObject != value)
                {
                    if (_CNCFileSimulationObject != null)
                    {
                        // The pairs are released before Dispose, so the opacity reset still runs
                        // on live reconstructions.
                        _CNCFileSimulationObjectWasDisposedRightNow(_CNCFileSimulationObject);

                        _CNCFileSimulationObject.Dispose();
                        _CNCFileSimulationObject = null;
                    }

                    _CNCFileSimulationObject = value;

                    // While a simulation object is set, the render effects are removed. Clearing
                    // the property puts them back through UpdateRenderEffects.
                    if (_CNCFileSimulationObject != null) RemoveRenderEffects();
                    else UpdateRenderEffects();
                }
            }
        }
        #endregion

        #region Callback: CNCFileObject

        public CNCFileObject CNCFileObject
        {
            get
            {
                return _CNCFileObject;
            }
            set
            {
                // The old object is captured first, so the finally block can report old and new
                // values. The event fires on every path, including the early returns and
                // exceptions. On an early return the two values are the same reference.
                var oldCNCObj = _CNCFileObject;
                try
                {
                    //if the scene is disposed, the CNC object is too -> do nothing
                    if (Scene == null) return;
                    // Assigning the current object returns here, so the zoom and redraw after the
                    // finally block are skipped.
                    if (_CNCFileObject == value) return;

                    if (_CNCFileObject != null)
                    {
                        // The previous file object is disposed before the event fires, so handlers
                        // receive an already disposed object as the old value.
                        _CNCFileObject.Dispose();

                        _CNCFileObject = null;
                    }

                    // The simulation is torn down through the field, not the
                    // CNCFileSimulationObject setter. Because of that, the render effects are
                    // neither removed nor updated here.
                    if (_CNCFileSimulationObject != null)
                    {
                        _CNCFileSimulationObjectWasDisposedRightNow(_CNCFileSimulationObject);

                        _CNCFileSimulationObject.Dispose();
                        _CNCFileSimulationObject = null;
                    }

                    _CNCFileObject = value;

                    if (_CNCFileObject != null)
                    {
                        // A new file object is shown in the viewer as wireframe. Its tool shaft
                        // diameter is taken from the current machine when one is set.
                        _CNCFileObject.IsAddedToViewer = true;
                        _CNCFileObject.Wireframe = true;

                        if (CurrentMachineDescriptor != null) _CNCFileObject.ToolShaftDiameter = CurrentMachineDescriptor.ToolShaftDiameter;
                    }
                }
                finally
                {
                    OnCNCObjectFileChanged?.Invoke(this, oldCNCObj, _CNCFileObject);
                }

                // Reached only when the setter did not return early and no exception escaped.
                ZoomToFullNestingScene();
                Scene.EnforceDrawNow();
            }
        }
        #endregion

        #region Callup: CNCObjectFileChanged
        /// <summary>
        /// Applies NonSerialized to the event's backing delegate field, so subscribed handlers are
        /// left out when the class is serialized.
        /// </summary>
        [field: NonSerialized()]
        public event CNCObjectFileChangedEventHandler OnCNCObjectFileChanged;
        #endregion

        #region Access Scene related stuff
        public string CNCFileObjectName
        {
            get
            {
                // If the file object is missing or disposed, the getter falls back to the
                // simulation object's file name. It does this only when that object is not
                // disposed and has at least one triangle. Otherwise it returns the file object's
                // name, or null.
                if (CNCFileObject == null || CNCFileObject.IsDisposedViewerObject) if (CNCFileSimulationObject != null && !CNCFileSimulationObject.IsDisposedViewerObject && CNCFileSimulationObject.TriangleCount > 0) return CNCFileSimulationObject.FileName;

                if (CNCFileObject != null) return CNCFileObject.FileName;
                else return null;
            }
            set
            {
                // A null or empty path clears the file object without showing any message.
                if (value == null || value == "")
                {
                    CNCFileObject = null;
                    return;
                }
                try
                {
                    // A path that does not exist also clears the file object silently.
                    if (!File.Exists(value))
                    {
                        CNCFileObject = null;
                        return;
                    }

                    // The holder is disposed when this block ends, including on the early returns
                    // inside it.
                    using (var hourglass = new HourGlassHolder())
                    {
                        // Checks the selected machine. A machine that cannot show CNC files gets a
                        // message and the file is cleared. A machine that supports APT files only
                        // also needs the sibling file plus ".apt_temp" and the APT-temp setting
                        // enabled. For example, "job.nc" needs "job.nc.apt_temp".
                        if (CurrentMachineDescriptor != null)
                        {
                            string msg = null;
                            if (!CurrentMachineDescriptor.IsShowCNCSupported) msg = ConfigBase.Translation["Nesting.ShowCNCNotPossibleForThisMachine"];
                            else if (CurrentMachineDescriptor.IsShowCNCSupportedWithAPTFileOnly)
                            {
                                if (!File.Exists(value + ".apt_temp") || !DentalData.Config.ApplicationSettings.NestingLoadCNC_APT_Temp_Files) msg = ConfigBase.Translation["Nesting.ShowCNCNotPossibleForThisMachine"] + " (apt_temp)";
                            }
                            if (!String.IsNullOrEmpty(msg))
                            {
                                ExoMessageBox.Show(msg);
                                CNCFileObject = null;
                                return;
                            }
                        }

                        var value_new = value;

                        // Prefers the ".apt_temp" sibling when three things hold. The setting must
                        // be on, the path must not already end with that suffix, and the sibling
                        // must be no more than two minutes older than the file. For example, a
                        // file written at 10:00:00 with a sibling from 09:58:30 loads the sibling,
                        // because 09:58:30 + 2 min ≥ 10:00:00. A sibling from 09:57:00 is ignored.
                        if (!value_new.ToLowerInvariant().EndsWith(".apt_temp") && DentalData.Config.ApplicationSettings.NestingLoadCNC_APT_Temp_Files)
                        {
                            var value_new_temp_file_name = value_new + ".apt_temp";
                            if (System.IO.File.Exists(value_new_temp_file_name) &&
                                System.IO.File.GetLastWriteTimeUtc(value_new_temp_file_name) + new TimeSpan(0, 2, 0) >= System.IO.File.GetLastWriteTimeUtc(value_new)) value_new = value_new_temp_file_name;

                        }

                        CNCFileObject = new CNCFileObject(Scene, value_new);
                        // Stores the path the caller gave, even when the ".apt_temp" file was
                        // loaded. The getter therefore reports the original name.
                        CNCFileObject.FileName = value; //has to be after assignment

                        // Without a material block, the available material box is OBox3.EmptyBox.
                        CNCFileObject.AvailableMaterialBoundingBox = (this.MaterialBlock == null) ? OBox3.EmptyBox : new OBox3(MaterialBlock.BoundingBox);
                    }
                }
                catch (Exception err)
                {
                    // Any failure while loading is reported without rethrowing and leaves no file
                    // object set.
                    ErrorReporting.HandleException(err, false);
                    CNCFileObject = null;
                }
            }
        }
        #endregion

        public string CNCFileNameIfExists
        {
            get
            {
                // Delegates to the current material block. Returns null when no block is set.
                if (this.MaterialBlock != null) return this.MaterialBlock.CNCFileNameIfExists;

                return null;
            }
        }

        #region User preferred scale factor display type stored in the registry
        /// <summary>
        /// Reads the preferred scale factor display type for a material from the registry.
        /// </summary>
        /// <param name="materialId">The MaterialBlockLibBlock MaterialIDs - the cut out block</param>
        /// <returns>ScaleFactorDisplayType if configured or null if there is no configuration stored.</returns>
        public static NestingScaleFactorDisplayType? GetUserPreferredSaleFactorDisplayType(string materialId)
        {
            // Any exception while reading the registry is swallowed and treated as "nothing
            // stored".
            int? rv = null;
            try { rv = _regEditor.GetInt32(materialId); } catch { }
            if (rv == null) return null;
            else
            {
                // The stored number is mapped back by scanning the defined enum values. A number
                // that matches no member returns null instead of an undefined enum value.
                NestingScaleFactorDisplayType[] vss = (NestingScaleFactorDisplayType[])Enum.GetValues(typeof(NestingScaleFactorDisplayType));
                foreach (var v in vss)
                {
                    if ((int)v == rv)
                    {
                        return v;
                    }
                }
                return null;
            }
        }

        public static void UpdateUserPrefferedScaleFactorDisplayType(string materialId, NestingScaleFactorDisplayType newValue)
        {
            try
            {
                // Failures are only written to the trace and never reach the caller.
                _regEditor.SetInt32(materialId, (int)newValue);
            }
            catch (Exception err)
            {
                Trace.WriteLine(err.Message);
            }
        }

        public static void ClearAllUserPrefferedScaleFactorDisplayType()
        {
            // Every stored value name is cleared by writing null. If the name list is null nothing
            // happens, and an error on one name does not stop the others.
            var vss = _regEditor.GetValueNames();
            if (vss != null)
            {
                foreach (var vs in vss)
                {
                    try
                    {
                        _regEditor.SetInt32(vs, null);
                    }
                    catch
                    {
                    }
                }
            }
        }

        public static bool IsUserPrefferedScaleFactorDispayTypeAvailable()
        {
            var vss = _regEditor.GetValueNames();
            // True only when at least one value name is stored.
            return vss != null && vss.Any();
        }
        #endregion

        #region ConvertScaleFactorForDisplay
        public static double ConvertScaleFactorForDisplay(string MaterialDescriptor, double v, bool vIsFromDisplayInput)
        {
            // A null or empty descriptor name gives a null descriptor. That falls through to the
            // default display type from the nesting parameters.
            return ConvertScaleFactorForDisplay(string.IsNullOrEmpty(MaterialDescriptor) ? null : MaterialBlockTypeProvider.GetMaterialDescriptorByName(MaterialDescriptor), v, vIsFromDisplayInput);
        }
        public static double ConvertScaleFactorForDisplay(MaterialBlockTypeDescriptor mdesc, double v, bool vIsFromDisplayInput)
        {
            return ConvertScaleFactorForDisplay(ConvertScaleFactorForDisplayStringType(mdesc), v, vIsFromDisplayInput);
        }

        public static NestingScaleFactorDisplayType ConvertScaleFactorForDisplayStringType(string MaterialDescriptor)
        {
            return ConvertScaleFactorForDisplayStringType(string.IsNullOrEmpty(MaterialDescriptor) ? null : MaterialBlockTypeProvider.GetMaterialDescriptorByName(MaterialDescriptor));
        }

        public static string TranslateScaleFactorForDisplay(NestingScaleFactorDisplayType t)
        {
            // The translation key is "Nesting.ColumnHeader" followed by the enum member name.
            return ConfigBase.Translation["Nesting.ColumnHeader" + t.ToString()];

        }

        public static NestingScaleFactorDisplayType ConvertScaleFactorForDisplayStringType(MaterialBlockTypeDescriptor mdesc)
        {
            NestingScaleFactorDisplayType ___s_sd = ___s_sd_default;
            double ddd = double.NaN;
            // A descriptor decides on its own. Without one, the ScaleFactorDisplayType default
            // parameter is used, but only if it is a number in [0,1000); it is truncated to int.
            // Otherwise ___s_sd_default is returned.
            if (mdesc != null) return mdesc.ScaleFactorDisplayType;
            else ddd = DefaultNestingParameters[NestingParam.ScaleFactorDisplayType];

            if (!double.IsNaN(ddd) && ddd >= 0 && ddd < 1000) ___s_sd = (NestingScaleFactorDisplayType)(int)ddd;
            return ___s_sd;
        }



        /// <summary>
        /// With vIsFromDisplayInput true, this turns a display value into the internal scale
        /// factor; with false, it turns the scale factor into the display value. ScaleFactor,
        /// ShrinkPercentage and ShrinkFactor return directly and skip the range check at the end.
        /// </summary>
        public static double ConvertScaleFactorForDisplay(NestingScaleFactorDisplayType ___s_sd, double v, bool vIsFromDisplayInput)
        {
            switch (___s_sd)
            {
                case NestingScaleFactorDisplayType.ScaleFactor:
                    {
                        return v;
                    }
                case NestingScaleFactorDisplayType.ShrinkPercentage:
                    {
                        if (vIsFromDisplayInput) return Reconstruction.ShrinkPercentageToScaleFactor(v);
                        else return Reconstruction.ScaleFactorToShrinkPercentage(v);
                    }
                case NestingScaleFactorDisplayType.ShrinkFactor:
                    {
                        // ShrinkFactor input s becomes 1/(1-s), so 0.2 gives 1.25. In the other
                        // direction, 1.25 gives 1 - 0.8 = 0.2, and a factor of 0 or NaN gives 0.
                        if (vIsFromDisplayInput) return 1 / (1 - v);
                        else if (v == 0 || double.IsNaN(v)) return 0;
                        else return 1 - (1 / v);
                    }
                case NestingScaleFactorDisplayType.ScalePercentage:
                    {
                        // ScalePercentage divides or multiplies by 100. For example, display 125
                        // becomes factor 1.25.
                        if (vIsFromDisplayInput) v = v / 100;
                        else v = v * 100;
                        break;
                    }
                case NestingScaleFactorDisplayType.OEMCustomerFCode:
                    {
                        // This mapping is linear. Input 1 maps to factor 1.28, and input 57 maps
                        // to (56 / -200) + 1.28 = 1.0. In reverse, 1.0 gives (-0.28 × -200) + 1 =
                        // 57.
                        if (vIsFromDisplayInput) v = (v - 1) / -200 + 1.28;
                        else v = (v - 1.28) * -200 + 1;
                        break;
                    }
                default:
                    {
                        // Sets the static error flag that
                        // ConvertBetweenNestingScaleFactorDisplayTypes checks, and returns NaN.
                        _ShowedErrorConvertScaleFactorForDisplay = true;
                        return double.NaN;
                    }
            }

            // Applies only to input from the display for the two cases that break out of the
            // switch. The resulting factor must be in [0.01,100). For example, a ScalePercentage
            // of 0.5 gives 0.005, which returns NaN.
            if (vIsFromDisplayInput) if (v < 0.01 || v >= 100 || double.IsNaN(v)) return double.NaN;
            return v;
        }

        /// <summary>
        /// Converts in two steps through the internal scale factor: first the from-type display
        /// value to a factor, then the factor to the to-type display value. The error flag is reset
        /// before each step. For example, ShrinkFactor 0.2 becomes 1.25, which becomes
        /// ScalePercentage 125.
        /// </summary>
        public static double ConvertBetweenNestingScaleFactorDisplayTypes(double value, NestingScaleFactorDisplayType from, NestingScaleFactorDisplayType to)
        {
            _ShowedErrorConvertScaleFactorForDisplay = false;
            var rv = ConvertScaleFactorForDisplay(from, value, true);
            if (_ShowedErrorConvertScaleFactorForDisplay) return double.NaN;

            _ShowedErrorConvertScaleFactorForDisplay = false;
            rv = ConvertScaleFactorForDisplay(to, rv, false);
            if (_ShowedErrorConvertScaleFactorForDisplay) return double.NaN;

            return rv;
        }

        public static string ConvertScaleFactorForDisplayString(string mdesc, double v, bool hideNonScaled, bool shortRounding)
        {
            return ConvertScaleFactorForDisplayString(MaterialBlockTypeProvider.GetMaterialDescriptorByName(mdesc), v, hideNonScaled, shortRounding);
        }
        public static string ConvertScaleFactorForDisplayString(MaterialBlock mBlock)
        {
            return ConvertScaleFactorForDisplayString(mBlock.MaterialDescriptorInstance, mBlock.ScaleFactorDisplayType, mBlock.ScaleFactorCurrently);
        }

        public static string ConvertScaleFactorForDisplayString(MaterialBlockTypeDescriptor descr, NestingScaleFactorDisplayType type, double v)
        {
            // Factors not strictly between 0.01 and 100, or NaN, give an empty string.
            if (v <= 0.01 || v >= 100 || double.IsNaN(v)) return "";

            v = ConvertScaleFactorForDisplay(type, v, false);
            if (double.IsNaN(v)) return "";

            // The number of decimals comes from NestingScalingTools for this descriptor and type.
            // Formatting uses the current UI culture, so the decimal separator follows the UI
            // language.
            int gui_decimals = NestingScalingTools.GetSliderDecimals(descr, type);

            return v.ToString("F" + gui_decimals.ToString(), System.Globalization.CultureInfo.CurrentUICulture);
        }

        public static string ConvertScaleFactorForDisplayString(MaterialBlockTypeDescriptor mdesc, double v, bool hideNonScaled, bool shortRounding)
        {

            if (v <= 0.01 || v >= 100 || double.IsNaN(v)) return "";

            // With hideNonScaled, any factor within 0.0001 of 1 is shown as an empty string.
            if (Math.Abs(v - 1) <= 0.0001 & hideNonScaled) return "";

            v = ConvertScaleFactorForDisplay(mdesc, v, false);

            if (double.IsNaN(v)) return "";

            // The decimals parameter from the descriptor, or from the defaults when there is none,
            // takes priority whenever it is a number. The application settings, normal or short,
            // are used only when it is NaN. For example, a parameter of 3 gives "F3" even with
            // shortRounding.
            double gui_decimals_tmp = mdesc == null ? (DefaultNestingParameters[NestingParam.ScaleFactorInputDecimals]) : mdesc.GetNestingParamOrDefault(NestingParam.ScaleFactorInputDecimals);
            int gui_decimals = DentalData.Config.ApplicationSettings.NestingMaterialBlockScaleFactorGUIDecimals;
            if (shortRounding) gui_decimals = DentalData.Config.ApplicationSettings.NestingMaterialBlockScaleFactorGUIDecimalsShort;
            gui_decimals = double.IsNaN(gui_decimals_tmp) ? gui_decimals : (int)gui_decimals_tmp;

            return v.ToString("F" + gui_decimals.ToString(), System.Globalization.CultureInfo.CurrentUICulture);
        }

        public static bool HideScaleFactors
        {
            get
            {
                // A negative ScaleFactorOrShrinkPercentage default parameter hides the scale
                // factors.
                return (DefaultNestingParameters[NestingParam.ScaleFactorOrShrinkPercentage] < 0);
            }
        }
        #endregion

        #region Magic staff
        public static bool MaterialBlockIDNeeded
        {
            get
            {
                // Needed only when a material block library directory is set to something other
                // than whitespace.
                if (DentalData.Config.ApplicationSettings.MaterialBlockLibraryDir == null || DentalData.Config.ApplicationSettings.MaterialBlockLibraryDir.Trim() == "") return false;
                return true;
            }
        }
        #endregion

        #region Magic objects
        public static string GetNormalizedPath(string strPath)
        {
            if (strPath == null) return strPath;

            // Each "/" first becomes two backslashes. Each of the four passes then turns every
            // pair of backslashes into one, so a run of up to 16 ends as one backslash. For
            // example, "a//b" goes 4, 2, 1, 1, 1, giving "a\b".
            strPath = strPath.Replace("/", "\\\\"); //temporaly
            strPath = strPath.Replace("\\\\", "\\");
            strPath = strPath.Replace("\\\\", "\\");
            strPath = strPath.Replace("\\\\", "\\");
            strPath = strPath.Replace("\\\\", "\\");

            strPath = strPath.Trim();

            return strPath;
        }
        public static bool ArePathsEqual(string strPath1, string strPath2)
        {
            // Two null paths are equal and one null path is not. Otherwise both are normalized and
            // compared case-insensitively, so "C:/Data/x" equals "c:\data\X".
            if (strPath1 == null)
            {
                if (strPath2 == null) return true;
                else return false;
            }
            if (strPath2 == null) return false;

            return Nesting.GetNormalizedPath(strPath1).ToLowerInvariant().Equals(Nesting.GetNormalizedPath(strPath2).ToLowerInvariant());
        }
        #endregion

        #region Get default or current nesting parameters
        private static double GetNestingParameterOrDefaultWithoutDynamicFixes(NestingParam p, MaterialBlock MaterialBlock)
        {
            // For the default support distance to the crown border, the application setting wins
            // when it is a number and at least 0. It is then raised to the configured minimum; for
            // example, a setting of 0.2 with a minimum of 0.3 gives 0.3.
            if (p == NestingParam.SupportDistanceToCrownBorderDefault && !double.IsNaN(DentalData.Config.ApplicationSettings.NestingSupportDistanceToCrownBorderDefault) && DentalData.Config.ApplicationSettings.NestingSupportDistanceToCrownBorderDefault >= 0)
            {
                double rv = DentalData.Config.ApplicationSettings.NestingSupportDistanceToCrownBorderDefault;
                var test = Nesting.GetNestingParameterOrDefault(NestingParam.SupportDistanceToCrownBorderMinimum, MaterialBlock);
                if (!double.IsNaN(test) && test > rv) rv = test;

                return rv;
            }

            {
                // Otherwise the block's descriptor instance, or a lookup by its descriptor name,
                // supplies the value. The global defaults are used only when neither exists.
                var td = MaterialBlock == null ? null : (MaterialBlock.MaterialDescriptorInstance ?? Nesting.MaterialBlockTypeProvider.GetMaterialDescriptorByName(MaterialBlock.MaterialDescriptor));
                if (td != null) return td.GetNestingParamOrDefault(p);
            }

            return DefaultNestingParameters[p];
        }
        public static double GetNestingParameterOrDefault(NestingParam p, MaterialBlock MaterialBlock)
        {
            var rv = GetNestingParameterOrDefaultWithoutDynamicFixes(p, MaterialBlock);

            // For the three axis offset parameters, a value that is not positive (NaN included) or
            // is below MaterialEmptySpaceMinSlider is raised to that slider value. For example, an
            // offset of 0.5 with a minimum of 1.0 gives 1.0.
            if (p == NestingParam.RemoveMaterialAxisOffset_Telescope ||
                p == NestingParam.RemoveMaterialAxisOffset_Abutment ||
                p == NestingParam.RemoveMaterialAxisOffset_Attachment)
            {
                var b = GetNestingParameterOrDefaultWithoutDynamicFixes(NestingParam.MaterialEmptySpaceMinSlider, MaterialBlock);
                if (!(rv > 0) || rv < b) rv = b;
            }

            return rv;
        }

        public double GetNestingParameterOrDefault(NestingParam p)
        {
            return GetNestingParameterOrDefault(p, this.MaterialBlock);
        }

        private static void checkIFeatureOnce()
        {
            // Without a WPF application, display is disabled but the done flag stays unset, so a
            // later call checks again.
            if (CheckIFeatureOnceDone) return;

            if (!IsWpfApplicationRunning())
            {
                _NestingDisplayAllowed = false;
                return;
            }
            checkIFeatureOnceOnApplication();
        }

        /// <summary>
        /// NoInlining keeps this method's WPF references out of its caller, so they are only
        /// touched when this method runs.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void checkIFeatureOnceOnApplication()
        {
            // Does anything only on the dispatcher thread; on another thread the done flag stays
            // unset. Display is allowed only when the main window is an ICADWindow and both
            // feature names are enabled. If either feature is off, the display flag keeps its
            // current value.
            if (System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                CheckIFeatureOnceDone = true;

                var win = System.Windows.Application.Current.MainWindow as ICADWindow;
                if (win == null) _NestingDisplayAllowed = false;
                else
                {
                    DateTime? dummy;
                    if (win.IsFeatureEnabled("NestingModule", out dummy) && win.IsFeatureEnabled("welnodor GmbH has full and exclusive copyright of this ICADWindow and its source code", out dummy))
                    {
                        _NestingDisplayAllowed = true;
                    }
                }
            }
        }
        #endregion

        #region Init Nesting Static
        /// <summary>
        /// Runs InitStatic once before the type is first used.
        /// </summary>
        static Nesting()
        {
            InitStatic();
        }

        public static void InitStaticReStartInitialization()
        {
            // Does anything only after InitStatic has run. It clears the flag and runs InitStatic
            // again. It also reloads the library and machine descriptors, but only if they had
            // already been loaded once.
            if (InitStaticCalled)
            {
                var tmpold_InitBlankLibraryAndMachineDescriptorsCalled = _InitBlankLibraryAndMachineDescriptorsCalled;
                InitStaticCalled = false;
                Nesting.InitStatic();

                if (tmpold_InitBlankLibraryAndMachineDescriptorsCalled)
                {
                    _InitBlankLibraryAndMachineDescriptorsCalled = false;
                    Nesting.InitBlankLibraryAndMachineDescriptors();
                }

            }
        }

        public static void InitStatic()
        {
            // At design time it returns without setting the flag, so a later call at run time
            // still initializes.
            if (System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime) return;

            if (!InitStaticCalled)
            {
                // The flag is set before any work, so if a configuration exception is thrown
                // further down, later InitStatic calls do nothing.
                InitStaticCalled = true;

                if (!IsWpfApplicationRunning())
                {
                    _NestingDisplayAllowed = false;
                }
                else if (!DentalData.Config.IsFeatureEnabled("NestingModule"))
                {
                    _NestingDisplayAllowed = false;
                }
                else
                {
                    checkIFeatureOnce();
                }

                FeatureDependentOptionValidator = DentalConfig.FeatureDependentOptionHelper.Create(DentalData.Config.IsFeatureEnabled);

                if (DentalData.Config.ApplicationSettings.NestingStabilizerAlternativeType)
                {
                    if (DentalData.Config.ApplicationSettings.NestingStabilizerAlternativeTypeInSettingsMenu)
                    {
                        // With both stabilizer settings on, a stored 0 becomes the
                        // circumferential-support and attachments combination. Any other stored
                        // value becomes 0.
                        if (DentalData.Config.ApplicationSettings.NestingStabilizerFlags == 0) DentalData.Config.ApplicationSettings.NestingStabilizerFlags = (UInt64)(StabilizerFlags.CIRCUMFERENTIAL_SUPPORT | StabilizerFlags.USE_ATTACHMENTS);
                        else DentalData.Config.ApplicationSettings.NestingStabilizerFlags = 0;
                    }
                }

                DefaultNestingParameters = new NestingParameters();
                MaterialBlockTypeProvider = new MaterialBlockTypeProvider();

                // append DentalData and DentalNesting assembly info
                DentalConfig.ErrorReporting.AddMetaDataAssemblyInfo(typeof(Nesting));

                CNCFileObject.SimulateMillingDefaultPrecision = DentalData.Config.ApplicationSettings.NestingCNCSimulationPrecision;

                // When the customer ID is not zero, the two BuildInfo day numbers may differ by at
                // most one; otherwise initialization throws.
                if (DentalBaseDotNet.Viewer.CustomerID != 0 && Math.Abs(DentalData.BuildInfo.BuildNumberDay - BuildInfo.BuildNumberDay) > 1) throw (new Exception("Invalid Build Number Day (DentalNesting vs DentalData"));

                string rogfile = null;
                try
                {
                    // rogfile is assigned inside the call, so the error message can name the path.
                    // Outside unit-test mode, a load failure shows the error and throws
                    // DentalNestingConfigurationException. In unit-test mode the failure is
                    // ignored.
                    DefaultNestingParameters.Load(rogfile = (DentalData.Config.ApplicationSettings.ConfigDir + @"\nestingparameters.xml"));
                }
                catch (Exception err)
                {
                    if (!DentalData.Config.ApplicationSettings.UnitTestMode)
                    {
                        ExoMessageBox.Show("Error Loading: " + rogfile + ". " + err?.ToString());

                        throw (new DentalNestingConfigurationException());
                    }

                }

                var wrngConfig = NestingScalingTools.GetMisconfiguredScaleFactorDisplayTypes();
                var cptConfig = NestingScalingTools.GetActiveScaleFactorDisplayTypes();

                // Misconfigured scale types are only reported. Initialization is aborted only when
                // no scale type is active at all.
                if (wrngConfig.Any() && !DentalData.Config.ApplicationSettings.UnitTestMode)
                {
                    ExoMessageBox.Show("Following scale types are not properly configured and hence will not be used: " + string.Join(", ", wrngConfig));

                    if (cptConfig.Count == 0) throw (new DentalNestingConfigurationException());
                }

                var d_df = (NestingScaleFactorDisplayType)DentalData.Config.ApplicationSettings.NestingScaleFactorDisplayTypeDefault;
                // The default display type from the settings must be one of the active types,
                // unless running in unit-test mode.
                if (!cptConfig.Contains(d_df) && !DentalData.Config.ApplicationSettings.UnitTestMode)
                {
                    ExoMessageBox.Show(string.Format("Scaling types are not configured properly - '{0}' is not specified in the list of used scale types.", NestingScalingTools.GetDescription(d_df)));
                    throw (new DentalNestingConfigurationException());
                }


            }
        }
        #endregion

        /// <summary>
        /// False without a WPF application with a dispatcher, and also where WPF itself cannot be
        /// loaded: only the separate method that names the WPF types fails then.
        /// </summary>
        private static bool IsWpfApplicationRunning()
        {
            // Only a FileNotFoundException, raised when WPF cannot be loaded, is turned into
            // false. Any other exception propagates.
            try { return IsWpfApplicationWithDispatcher(); }
            catch (FileNotFoundException) { return false; }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsWpfApplicationWithDispatcher()
        {
            return System.Windows.Application.Current != null && System.Windows.Application.Current.Dispatcher != null;
        }

        public static DentalConfig.FeatureDependentOptionValidator FeatureDependentOptionValidator { get; private set; }

        #region InitBlankLibraryAndMachineDescriptors
        internal bool NestingDisplayAllowed
        {
            get { return _NestingDisplayAllowed; }
        }

        public static void InitBlankLibraryAndMachineDescriptors()
        {
            // Uses double-checked locking, testing the flag outside and inside the lock. The flag
            // is set before loading, so a failed load is not retried except through
            // InitStaticReStartInitialization. Nothing is loaded if the config directory does not
            // exist.
            if (!_InitBlankLibraryAndMachineDescriptorsCalled)
            {
                lock (_InitBlankLibraryAndMachineDescriptorsCalledSyncObject)
                {
                    if (!_InitBlankLibraryAndMachineDescriptorsCalled)
                    {
                        _InitBlankLibraryAndMachineDescriptorsCalled = true;

                        string rogfile = "";

                        if (Directory.Exists(DentalData.Config.ApplicationSettings.ConfigDir))
                        {
                            System.Collections.Generic.List<MachineDescriptor> machineDescriptors = null;
                            try
                            {
                                // A failure here is shown to the user but does not stop the load.
                                // The material library is then loaded with a null descriptor list.
                                machineDescriptors = RunCNCProcess.MachineDescriptors;
                            }
                            catch (Exception err)
                            {
                                ExoMessageBox.Show("Error Loading MachineDescriptors." + DentalConfig.Utils.ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(err));
                            }

                            try
                            {
                                // Failures while loading the library or the filter setting files
                                // show a message and throw DentalNestingConfigurationException.
                                MaterialBlockTypeProvider.Load(machineDescriptors);
                            }
                            catch (Exception err)
                            {
                                ExoMessageBox.Show("Error Loading: " + rogfile + ". " + err?.ToString());

                                throw (new DentalNestingConfigurationException());
                            }

                            try
                            {
                                MaterialBlockTypeProvider.GetNestingMaterialBlockLibraryFilterSettingFiles(false);
                            }
                            catch (Exception err)
                            {
                                ExoMessageBox.Show("Error Loading NestingMaterialBlockLibraryFilterSettingFiles. " + err?.ToString());
                                throw (new DentalNestingConfigurationException());
                            }
                        }
                    }
                }

            }
        }
        #endregion

        #region CNC collision markers
        public void ClearCNCCollisionMarkers()
        {
            // Disposes each marker and drops the list. Does nothing when no markers exist.
            if (_CNCCollisionMarkers != null)
            {
                foreach (var marker in _CNCCollisionMarkers) marker.Dispose();
                _CNCCollisionMarkers = null;
            }
        }

        public void ShowCNCCollisionMarkers(DentalNesting.CNCFileInformation.Information cncInfo)
        {
        }
        #endregion

    }
}
