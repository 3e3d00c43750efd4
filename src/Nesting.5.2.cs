/*
 * Manages the CNC-file views of a nesting scene: the wireframe collision object, the milling
 * simulation object and which reconstructions are tied to that simulation through weak references.
 * It also converts scale factors between their internal form and the display types users enter,
 * and stores per-material display preferences through `_regEditor`. Nesting parameters are
 * resolved from application settings, the block's material descriptor or the global defaults. The
 * static constructor runs `InitStatic`, which loads the parameter file and validates the
 * scale-type configuration. `InitBlankLibraryAndMachineDescriptors` is separate and loads the
 * machine descriptors and the material library once.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.Utils;
using DentalData;
using static DentalData.Config;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace DentalNesting
{
	public partial class Nesting : System.IDisposable
	{
		/// <summary>
		/// Value from 0...1
		/// </summary>
		public double CNCSimulationOpacity
		{
			// Returns the largest signed opacity among the simulation objects, clamped to 0..1. An
			// empty collection gives 0, and all-negative values also give 0.
			get
			{
				double maxOpac = 0d;
				foreach (DentalBaseDotNet.ViewerObject ro in CNCFileSimulationObjects)
					maxOpac = Math.Max(maxOpac, ro.OpacitySignedWithVisibility);
				return Math.Min(1d, Math.Max((double)maxOpac, 0d));
			}
			set
			{
				// Snaps the requested opacity to its ends. NaN becomes 1, anything at or below 0.1
				// becomes 0, and anything at or above 0.9 becomes 1. For example, 0.95 gives 1,
				// 0.05 gives 0 and 0.5 stays 0.5. Values above 1 or below 0 are also caught by
				// these branches.
				double valueX = value;
				if (double.IsNaN(valueX))
					valueX = 1d;
				else if (valueX <= 0.1d)
					valueX = 0d;
				else if (valueX >= 0.9d)
					valueX = 1d;

				foreach (DentalBaseDotNet.ViewerObject ro in CNCFileSimulationObjects)
					ro.OpacitySignedWithVisibility = valueX;
			}
		}
		/// <summary>
		/// Value from 0...1
		/// </summary>
		public double CNCSimulationOpacityConstructions
		{
			// Same max-and-clamp rule as `CNCSimulationOpacity`, but taken over all
			// reconstructions and supports together. It returns 0 when both are empty.
			get
			{
				double maxOpac = 0d;
				foreach (Reconstruction o in this.Reconstructions) maxOpac = Math.Max(maxOpac, o.OpacitySignedWithVisibility);
				foreach (Support o in this.Supports) maxOpac = Math.Max(maxOpac, o.OpacitySignedWithVisibility);
				return Math.Min(1d, Math.Max((double)maxOpac, 0d));
			}

			set
			{
				// Uses the same snapping as the simulation opacity setter, then applies the one
				// value to every reconstruction and support.
				double valueX = value;
				if (double.IsNaN(valueX))
					valueX = 1d;
				else if (valueX <= 0.1d)
					valueX = 0d;
				else if (valueX >= 0.9d)
					valueX = 1d;

				foreach (Reconstruction o in this.Reconstructions) o.OpacitySignedWithVisibility = valueX;
				foreach (Support o in this.Supports) o.OpacitySignedWithVisibility = valueX;
			}
		}

		/// <summary>
		/// Links a simulation object to a reconstruction. Both are held only by weak references, so
		/// this list keeps neither alive. It returns false for a null simulation object or when the
		/// duplicate check matches, and true after appending a new pair.
		/// </summary>
		public bool CNCFileSimulationRegisterReconstruction(DentalBaseDotNet.ViewerObject cncFileSimulationObject, Reconstruction rec)
		{
			if (cncFileSimulationObject == null) return false;

			// The list is created lazily before locking, because `lock` needs a non-null object.
			if (_CNCFileSimulationReconstructionsWeakRefs == null) _CNCFileSimulationReconstructionsWeakRefs = new List<Tuple<System.WeakReference<DentalBaseDotNet.ViewerObject>, System.WeakReference<Reconstruction>>>();
			lock (_CNCFileSimulationReconstructionsWeakRefs)
			{
				foreach (Tuple<System.WeakReference<DentalBaseDotNet.ViewerObject>, System.WeakReference<Reconstruction>> t in _CNCFileSimulationReconstructionsWeakRefs)
				{
					DentalBaseDotNet.ViewerObject o = null;
					Reconstruction o2 = null;
					if (t.Item1 != null
						&& t.Item1.TryGetTarget(out o) && cncFileSimulationObject == o
						&& t.Item2 != null && t.Item2.TryGetTarget(out o2) && o2 == o
						)
						return false;
				}
				// `rec` is stored as given, so a null reconstruction becomes an entry whose second
				// target can never be read back.
				_CNCFileSimulationReconstructionsWeakRefs.Add(new Tuple<System.WeakReference<DentalBaseDotNet.ViewerObject>, System.WeakReference<Reconstruction>>(new System.WeakReference<DentalBaseDotNet.ViewerObject>(cncFileSimulationObject), new System.WeakReference<Reconstruction>(rec)));
			}
			return true;
		}

		/// <summary>
		/// Removes the given simulation object from the _CNCFileSimulationReconstructionsWeakRefs-System.
		/// 
		/// * Reconstructions in this list which get turned off by cam simulation will get
		/// turned back on again if they get unregistered here
		/// </summary>
		/// <param name="cncFileSimulationObject"></param>
		protected void _CNCFileSimulationObjectWasDisposedRightNow(DentalBaseDotNet.ViewerObject cncFileSimulationObject)
		{
			// Removes every entry whose live simulation object is the given instance. When the
			// design-opacity setting is enabled and its value is not NaN, a reconstruction still
			// alive and still in both viewer and nesting gets full opacity back. Nothing happens
			// when the list was never created.
			if (_CNCFileSimulationReconstructionsWeakRefs != null)
			{
				lock (_CNCFileSimulationReconstructionsWeakRefs)
				{
					// Iterates a copy made by `ToList` because entries are removed from the real
					// list inside the loop.
					foreach (Tuple<System.WeakReference<DentalBaseDotNet.ViewerObject>, System.WeakReference<Reconstruction>> p in _CNCFileSimulationReconstructionsWeakRefs.ToList())
					{
						DentalBaseDotNet.ViewerObject o = null;
						if (p.Item1 != null && p.Item1.TryGetTarget(out o) && cncFileSimulationObject == o)
						{
							Reconstruction o2 = null;
							if (DentalData.Config.ApplicationSettings.NestingShowSimulationChangeOpacityOfDesignEnabled
								&& !double.IsNaN(DentalData.Config.ApplicationSettings.NestingShowSimulationChangeOpacityOfDesign)
								&& p.Item2 != null && p.Item2.TryGetTarget(out o2) && o2 != null
								&& o2.IsAddedToViewer && o2.IsAddedToNesting
								)
							{
								o2.OpacitySignedWithVisibility = 1;
							}
							_CNCFileSimulationReconstructionsWeakRefs.Remove(p);
						}
					}
				}
			}
		}

		public System.Collections.Generic.List<Reconstruction> CNCFileSimulationObjectCurrentReconstructions
		{
			// Collects the distinct, still-alive reconstructions registered to the current
			// simulation object that are in both the viewer and the nesting. It returns null when
			// there is no registry or no current simulation object, and may return an empty list.
			get
			{
				DentalBaseDotNet.ViewerObject o_vo = this.CNCFileSimulationObject;
				if (_CNCFileSimulationReconstructionsWeakRefs != null && o_vo != null)
				{
					lock (_CNCFileSimulationReconstructionsWeakRefs)
					{
						List<Reconstruction> r = new List<Reconstruction>();
						foreach (Tuple<System.WeakReference<DentalBaseDotNet.ViewerObject>, System.WeakReference<Reconstruction>> t in _CNCFileSimulationReconstructionsWeakRefs.ToList())
						{
							DentalBaseDotNet.ViewerObject o_refVo = null;
							Reconstruction o_refRecon = null;
							if (t.Item1 != null && t.Item1.TryGetTarget(out o_refVo) && o_vo == o_refVo
								&& t.Item2 != null && t.Item2.TryGetTarget(out o_refRecon) && o_refRecon != null
								&& o_refRecon.IsAddedToViewer && o_refRecon.IsAddedToNesting && !r.Contains(o_refRecon))
							{
								r.Add(o_refRecon);
							}
						}
						return r;
					}
				}
				else
					return null;
			}
		}
		/// <summary>
		/// Gets/sets Information object of currently visible NC file simulation
		/// </summary>
		public DentalBaseDotNet.ViewerObject CNCFileSimulationObject
		{
			get { return _CNCFileSimulationObject; }
			// Assigning the same instance does nothing. On a change, the old object is
			// unregistered, restoring its reconstructions' opacity, and then disposed, even if the
			// caller still holds it. Clearing to null runs `UpdateRenderEffects`, and setting a
			// new object runs `RemoveRenderEffects`.
			set
			{
				if (_CNCFileSimulationObject != value)
				{
					if (_CNCFileSimulationObject != null)
					{
						_CNCFileSimulationObjectWasDisposedRightNow(_CNCFileSimulationObject);
						_CNCFileSimulationObject.Dispose();
						_CNCFileSimulationObject = null;
					}
					_CNCFileSimulationObject = value;
					if (_CNCFileSimulationObject == null)
					{
						UpdateRenderEffects();
					}
					else
					{
						RemoveRenderEffects();
					}
				}
			}
		}

		/// <summary>
		/// Gets/sets Information object of currently visible collision information (wireframe)
		/// </summary>
		public DentalBaseDotNet.CNCFileObject CNCFileObject
		{
			get { return _CNCFileObject; }
			// Replacing the wireframe object disposes the old one and also the current simulation
			// object, which is unregistered first. A new object is added to the viewer as
			// wireframe and takes the tool shaft diameter when a machine descriptor is set.
			set
			{
				CNCFileObject valueOld = _CNCFileObject;
				try
				{
					// Both early returns still pass through `finally`, so the change event fires
					// with identical old and new values. The zoom and redraw after the try block
					// are skipped.
					if (Scene == null)
					{
						return;
					}
					else if (_CNCFileObject == value)
					{
						return;
					}
					if (_CNCFileObject != null)
					{
						_CNCFileObject.Dispose();
						_CNCFileObject = null;
					}
					if (_CNCFileSimulationObject != null)
					{
						_CNCFileSimulationObjectWasDisposedRightNow(_CNCFileSimulationObject);
						_CNCFileSimulationObject.Dispose();
						_CNCFileSimulationObject = null;
					}
					_CNCFileObject = value;
					if (_CNCFileObject != null)
					{
						_CNCFileObject.IsAddedToViewer = true;
						_CNCFileObject.Wireframe = true;

						if (CurrentMachineDescriptor != null)
						{
							_CNCFileObject.ToolShaftDiameter = CurrentMachineDescriptor.ToolShaftDiameter;
						}
					}
				}
				finally
				{
					// Raised on every path, including when an exception propagates. In that case
					// the zoom and redraw below are not reached.
					if (this.OnCNCObjectFileChanged != null)
					{
						this.OnCNCObjectFileChanged(this, valueOld, _CNCFileObject);
					}
				}
				this.ZoomToFullNestingScene();
				Scene.EnforceDrawNow();
			}
		}
		[field: System.NonSerialized()]
		public event CNCObjectFileChangedEventHandler OnCNCObjectFileChanged;

		/// <summary>
		/// Gets/sets file name of current visible collision information
		/// </summary>
		public string CNCFileObjectName
		{
			// Prefers the simulation object's file name when the wireframe object is missing or
			// disposed and the simulation has triangles. Otherwise it returns the wireframe
			// object's name, even if that object is disposed, or null.
			get
			{
				if (CNCFileObject == null || CNCFileObject.IsDisposedViewerObject)
				{
					if (CNCFileSimulationObject != null && !CNCFileSimulationObject.IsDisposedViewerObject && CNCFileSimulationObject.TriangleCount > 0)
					{
						return CNCFileSimulationObject.FileName;
					}
				}
				if (CNCFileObject != null)
					return CNCFileObject.FileName;
				return null;
			}
			set
			{
				// Null or empty clears the CNC object through the setter, which disposes the
				// current objects.
				if (value == null || value == "")
				{
					CNCFileObject = null;
					return;
				}
				try
				{
					if (System.IO.File.Exists(value) == false)
					{
						CNCFileObject = null;
					}
					else
					{
						using (var temp = new HourGlassHolder())
						{
							// A machine that cannot show CNC, or one that needs an APT file when
							// none is loadable, gets a translated message and a cleared object
							// instead of a load.
							if (CurrentMachineDescriptor != null)
							{
								string t = null;
								if (CurrentMachineDescriptor.IsShowCNCSupported == false)
								{
									t = ConfigBase.Translation["Nesting.ShowCNCNotPossibleForThisMachine"];
								}
								else if (CurrentMachineDescriptor.IsShowCNCSupportedWithAPTFileOnly)
								{
									// ist der Maschinen Typ APT und es werden keine APT-Files geladen ...
									if (!System.IO.File.Exists(value + ".apt_temp") || !ApplicationSettings.NestingLoadCNC_APT_Temp_Files)
									{
										t = ConfigBase.Translation["Nesting.ShowCNCNotPossibleForThisMachine"] + " (apt_temp)";
									}
								}
								if (!string.IsNullOrEmpty(t))
								{
									ExoMessageBox.Show(t);
									CNCFileObject = null;
									return;
								}
							}

							// Loads the `.apt_temp` sibling instead when the setting allows it and
							// that file is at most two minutes older than the CNC file. For
							// example, an apt_temp written 90 seconds before the CNC file is used,
							// while one written three minutes before is not. A newer apt_temp
							// always qualifies.
							string useValue = value;
							if (!useValue.ToLowerInvariant().EndsWith(".apt_temp") && ApplicationSettings.NestingLoadCNC_APT_Temp_Files)
							{
								string d = useValue + ".apt_temp";
								if (System.IO.File.Exists(d) && System.IO.File.GetLastWriteTimeUtc(d) + new TimeSpan(0, 2, 0) >= System.IO.File.GetLastWriteTimeUtc(useValue))
								{ // Wenn die apt-temp Datei nicht älter als 2 min wie die cnc ist wird sie genutzt.
									useValue = d;
								}
							}
							// Goes through the `CNCFileObject` setter, so the old objects are
							// disposed and the event fires. `FileName` is then reset to the
							// requested path, so the name shown stays the CNC file even when the
							// apt_temp was loaded.
							CNCFileObject = new DentalBaseDotNet.CNCFileObject(Scene, useValue);
							this.CNCFileObject.FileName = value;

							// Without a material block, the available material box is
							// `OBox3.EmptyBox`.
							this.CNCFileObject.AvailableMaterialBoundingBox = this.MaterialBlock == null ? OBox3.EmptyBox : new OBox3(this.MaterialBlock.BoundingBox);
						}
					}
				}
				catch (Exception ex)
				{
					// Any load failure is reported without being rethrown and leaves no CNC
					// object.
					ErrorReporting.HandleException(ex, false);
					CNCFileObject = null;
				}
			}
		}

		public string CNCFileNameIfExists
		{
			get
			{
				if (this.MaterialBlock != null)
				{
					return this.MaterialBlock.CNCFileNameIfExists;
				}
				return null;
			}
		}

		/// <summary>
		/// Reads the preference stored under the material id. A read failure counts as no value. A
		/// stored number that matches no enum member also yields null rather than a cast.
		/// </summary>
		public static NestingScaleFactorDisplayType? GetUserPreferredSaleFactorDisplayType(string materialId)
		{
			int? value = null;
			try
			{
				value = _regEditor.GetInt32(materialId);
			}
			catch { }
			if (value == null) return null;
			var enu = Enum.GetValues(typeof(NestingScaleFactorDisplayType));
			foreach (var val in enu)
			{
				var converted = (int)val;
				if (converted == value)
				{
					return (NestingScaleFactorDisplayType)val;
				}
			}
			return null;
		}
		/// <summary>
		/// Write failures are only traced, so the preference may silently stay unchanged.
		/// </summary>
		public static void UpdateUserPrefferedScaleFactorDisplayType(string materialId, NestingScaleFactorDisplayType newValue)
		{
			try
			{
				_regEditor.SetInt32(materialId, (int)newValue);
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message);
			}
		}
		/// <summary>
		/// Writes null for every stored value name, ignoring failures on individual names.
		/// </summary>
		public static void ClearAllUserPrefferedScaleFactorDisplayType()
		{
			string[] valNames = _regEditor.GetValueNames();
			if (valNames != null)
			{
				for (int i = 0; i < valNames.Length; i++)
				{
					try
					{
						_regEditor.SetInt32(valNames[i], null);
					}
					catch { }
				}
			}
		}
		/// <summary>
		/// True when at least one value name is stored, whatever its content.
		/// </summary>
		public static bool IsUserPrefferedScaleFactorDispayTypeAvailable()
		{
			var list = _regEditor.GetValueNames();
			return list != null && list.Any();
		}

		public static double ConvertScaleFactorForDisplay(string MaterialDescriptor, double v, bool vIsFromDisplayInput)
		{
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
			return ConfigBase.Translation["Nesting.ColumnHeader" + t.ToString()];
		}
		/// <summary>
		/// A material descriptor's own display type always wins. Without one, the default parameter
		/// is used when it is a number in [0, 1000); otherwise `___s_sd_default` is returned.
		/// </summary>
		public static NestingScaleFactorDisplayType ConvertScaleFactorForDisplayStringType(MaterialBlockTypeDescriptor mdesc)
		{
			NestingScaleFactorDisplayType s = ___s_sd_default;
			double no = double.NaN;
			if (mdesc != null)
			{
				return mdesc.ScaleFactorDisplayType;
			}
			no = DefaultNestingParameters[NestingParam.ScaleFactorDisplayType];
			if (double.IsNaN(no) == false && no >= 0d && no < 1000)
				s = (NestingScaleFactorDisplayType)(int)no;
			return s;
		}
		/// <summary>
		/// Converts between the internal scale factor and a displayed value. `vIsFromDisplayInput`
		/// true means display to factor. For example, ShrinkFactor input 0.2 gives 1/(1−0.2) =
		/// 1.25, and back 1−1/1.25 = 0.2. ScalePercentage 125 gives 1.25. OEMCustomerFCode input 7
		/// gives (7−1)/−200+1.28 = 1.25, and factor 1.25 gives (1.25−1.28)·−200+1 = 7. An unknown
		/// type sets the static error flag and returns NaN.
		/// </summary>
		public static double ConvertScaleFactorForDisplay(NestingScaleFactorDisplayType ___s_sd, double v, bool vIsFromDisplayInput)
		{
			switch (___s_sd)
			{
				case NestingScaleFactorDisplayType.ScaleFactor:
					return v;
				case NestingScaleFactorDisplayType.ShrinkPercentage:
					if (vIsFromDisplayInput)
						return Reconstruction.ShrinkPercentageToScaleFactor(v);
					return Reconstruction.ScaleFactorToShrinkPercentage(v);
				case NestingScaleFactorDisplayType.ShrinkFactor:
					if (vIsFromDisplayInput)
						return 1d / (1d - v);
					// Guards against division by zero or NaN by showing 0 instead.
					if (v == 0d || double.IsNaN(v))
						return 0d;
					return 1d - 1d / v;
				case NestingScaleFactorDisplayType.ScalePercentage:
					if (vIsFromDisplayInput)
						v /= 100d;
					else
						v *= 100d;
					break;
				case NestingScaleFactorDisplayType.OEMCustomerFCode:
					if (vIsFromDisplayInput)
						v = (v - 1d) / -200d + 1.28;
					else
						v = (v - 1.28) * -200d + 1d;
					break;
				default:
					_ShowedErrorConvertScaleFactorForDisplay = true;
					return double.NaN;
			}
			// Only ScalePercentage and OEMCustomerFCode reach this check, because the other cases
			// return early. Input results outside [0.01, 100) or NaN are rejected; for example, a
			// percentage input of 0.5 gives 0.005, which becomes NaN.
			if (vIsFromDisplayInput && (v < 0.01 || v >= 100d || double.IsNaN(v)))
			{
				return double.NaN;
			}
			return v;
		}
		/// <summary>
		/// Converts display value to factor, then factor to the other display type. The shared
		/// static flag is reset before each step to detect an unknown type. For example,
		/// ScalePercentage 125 gives 1.25, which gives ShrinkFactor 0.2.
		/// </summary>
		public static double ConvertBetweenNestingScaleFactorDisplayTypes(double value, NestingScaleFactorDisplayType from, NestingScaleFactorDisplayType to)
		{
			_ShowedErrorConvertScaleFactorForDisplay = false;
			double scaleFactor = ConvertScaleFactorForDisplay(from, value, true);
			if (_ShowedErrorConvertScaleFactorForDisplay) return double.NaN;
			_ShowedErrorConvertScaleFactorForDisplay = false;
			double result = ConvertScaleFactorForDisplay(to, scaleFactor, false);
			if (_ShowedErrorConvertScaleFactorForDisplay) return double.NaN;
			return result;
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
			// Factors at or below 0.01, at or above 100, or NaN give an empty string. The number
			// of decimals comes from the slider configuration for the descriptor and type.
			if (v <= 0.01 || v >= 100 || double.IsNaN(v))
			{
				return "";
			}
			v = ConvertScaleFactorForDisplay(type, v, false);
			if (double.IsNaN(v)) return "";
			int decs = NestingScalingTools.GetSliderDecimals(descr, type);
			return v.ToString("F" + decs.ToString(), CultureInfo.CurrentUICulture);
		}
		public static string ConvertScaleFactorForDisplayString(MaterialBlockTypeDescriptor mdesc, double v, bool hideNonScaled, bool shortRounding)
		{
			// Like the typed overload, but when `hideNonScaled` is set it also returns empty for
			// factors within 0.0001 of 1.
			if (v <= 0.01 || v >= 100 || double.IsNaN(v))
			{
				return "";
			}
			if ((Math.Abs(v - 1) <= 0.0001) & hideNonScaled)
			{
				return "";
			}

			v = ConvertScaleFactorForDisplay(mdesc, v, false);
			if (double.IsNaN(v)) return "";

			// The descriptor's or the default ScaleFactorInputDecimals overrides both application
			// settings, so `shortRounding` matters only when that parameter is NaN.
			var rounding = mdesc?.GetNestingParamOrDefault(NestingParam.ScaleFactorInputDecimals) ?? DefaultNestingParameters[NestingParam.ScaleFactorInputDecimals];
			int decs = ApplicationSettings.NestingMaterialBlockScaleFactorGUIDecimals;
			if (shortRounding) decs = ApplicationSettings.NestingMaterialBlockScaleFactorGUIDecimalsShort;
			decs = double.IsNaN(rounding) ? decs : (int)rounding;
			return v.ToString("F" + decs.ToString(), CultureInfo.CurrentUICulture);
		}

		public static bool HideScaleFactors
		{
			get
			{
				// A negative default ScaleFactorOrShrinkPercentage parameter hides scale factors
				// everywhere.
				return DefaultNestingParameters[NestingParam.ScaleFactorOrShrinkPercentage] < 0;
			}
		}
		public static bool MaterialBlockIDNeeded
		{
			get
			{
				// A null or whitespace-only library directory means no block id is required.
				if (ApplicationSettings.MaterialBlockLibraryDir == null || ApplicationSettings.MaterialBlockLibraryDir.Trim() == "")
				{
					return false;
				}
				return true;
			}
		}

		/// <summary>
		/// Ersetzt die doppelten backslashes '\\' in einem Dateipfad durch einen einfachen backslash '\'
		/// </summary>
		public static string GetNormalizedPath(string strPath)
		{
			// Null passes through. Slashes become two backslashes each, and each `Replace` pass
			// halves runs of doubled backslashes. The four passes collapse runs of up to 16 to
			// one; for example, "a//b" becomes four backslashes, then two, then one. Surrounding
			// spaces are trimmed last.
			if (strPath == null) return strPath;
			strPath = strPath.Replace("/", "\\\\");
			strPath = strPath.Replace("\\\\", "\\");
			strPath = strPath.Replace("\\\\", "\\");
			strPath = strPath.Replace("\\\\", "\\"); // prevents an '\\' after which a / is replaced (this is not uncommon)
			strPath = strPath.Replace("\\\\", "\\");
			strPath = strPath.Trim();   // leading and trailing spaces
			return strPath;
		}
		/// <summary>
		/// vergleicht zwei Strings, die Dateipfade darstellen,
		/// wobei "\" und "\\" und "/" ignoriert werden
		/// und der Groß- bzw. Kleinschreibung kein Unterschied gemacht wird
		/// </summary>
		public static bool ArePathsEqual(string strPath1, string strPath2)
		{
			// Two nulls are equal, while a single null is never equal to a path.
			if (strPath1 == null)
			{
				if (strPath2 == null) return true;
				return false;
			}
			if (strPath2 == null)
			{
				return false;
			}
			// Compares the normalized paths using invariant lowercasing.
			return GetNormalizedPath(strPath1).ToLowerInvariant().Equals(GetNormalizedPath(strPath2).ToLowerInvariant());
		}

		/// <summary>
		/// For SupportDistanceToCrownBorderDefault, a non-negative, non-NaN application setting
		/// wins, raised to the minimum parameter when that is larger. For example, a setting of 0.3
		/// with a minimum of 0.5 gives 0.5. Otherwise the block's descriptor is used, looked up by
		/// name if no instance exists, and failing that the global defaults.
		/// </summary>
		private static double GetNestingParameterOrDefaultWithoutDynamicFixes(NestingParam p, MaterialBlock MaterialBlock)
		{
			if (p == NestingParam.SupportDistanceToCrownBorderDefault && !double.IsNaN(ApplicationSettings.NestingSupportDistanceToCrownBorderDefault) && ApplicationSettings.NestingSupportDistanceToCrownBorderDefault >= 0)
			{
				double r = ApplicationSettings.NestingSupportDistanceToCrownBorderDefault;
				// Asks for a different parameter, so this call cannot loop back into the same
				// branch.
				double o = GetNestingParameterOrDefault(NestingParam.SupportDistanceToCrownBorderMinimum, MaterialBlock);
				if (!double.IsNaN(o) && o > r)
					r = o;
				return r;
			}
			else if (MaterialBlock != null)
			{
				MaterialBlockTypeDescriptor mblockType = MaterialBlock.MaterialDescriptorInstance;
				if (mblockType == null)
				{
					mblockType = MaterialBlockTypeProvider.GetMaterialDescriptorByName(MaterialBlock.MaterialDescriptor);
				}
				if (mblockType != null)
				{
					return mblockType.GetNestingParamOrDefault(p);
				}
			}
			return Nesting.DefaultNestingParameters[p];
		}

		public static double GetNestingParameterOrDefault(NestingParam p, MaterialBlock MaterialBlock)
		{
			double r = GetNestingParameterOrDefaultWithoutDynamicFixes(p, MaterialBlock);
			// The three RemoveMaterialAxisOffset parameters are floored at
			// MaterialEmptySpaceMinSlider. A value that is not positive, including NaN, is
			// replaced by it. For example, with a floor of 2, both 0 and 1 give 2 while 3 stays 3.
			if (p == NestingParam.RemoveMaterialAxisOffset_Telescope || p == NestingParam.RemoveMaterialAxisOffset_Abutment || p == NestingParam.RemoveMaterialAxisOffset_Attachment)
			{
				double r2 = GetNestingParameterOrDefaultWithoutDynamicFixes(NestingParam.MaterialEmptySpaceMinSlider, MaterialBlock);
				if (!(r > 0) || r < r2)
				{
					r = r2;
				}
			}
			return r;
		}
		/// <summary>
		/// <para>Use the parameter from the nesting library for the current MaterialBlock.
		/// Or if it is not available, use it from the default nesting library.</para>
		/// </summary>
		/// <param name="p"></param>
		/// <returns></returns>
		public double GetNestingParameterOrDefault(NestingParam p)
		{
			return Nesting.GetNestingParameterOrDefault(p, this.MaterialBlock);
		}

		/// <summary>
		/// Marks itself done only when run on the dispatcher thread. An off-thread call leaves
		/// `_NestingDisplayAllowed` untouched and can be retried later. Display is allowed only
		/// when the main window is an `ICADWindow` and both feature checks pass.
		/// </summary>
		private static void checkIFeatureOnce()
		{
			if (CheckIFeatureOnceDone)
				return;

			if (Application.Current == null || Application.Current.Dispatcher == null)
			{
				_NestingDisplayAllowed = false;
				return;
			}
			if (Application.Current.Dispatcher.CheckAccess())
			{
				CheckIFeatureOnceDone = true;
				ICADWindow w = Application.Current.MainWindow as ICADWindow;
				if (w != null)
				{
					if (w.IsFeatureEnabled("NestingModule", out _)
						&& w.IsFeatureEnabled("welnodor GmbH has full and exclusive copyright of this ICADWindow and its source code", out _)
						)
					{
						_NestingDisplayAllowed = true;
					}
				}
				else
				{
					_NestingDisplayAllowed = false;
				}
			}
		}

		/// <summary>
		/// Clears the guard and reruns `InitStatic`. It reloads the library and machine descriptors
		/// only if they had been loaded before, and does nothing if `InitStatic` never ran.
		/// </summary>
		public static void InitStaticReStartInitialization()
		{
			if (InitStaticCalled)
			{
				bool b = _InitBlankLibraryAndMachineDescriptorsCalled;
				InitStaticCalled = false;
				InitStatic();
				if (b)
				{
					_InitBlankLibraryAndMachineDescriptorsCalled = false;
					InitBlankLibraryAndMachineDescriptors();
				}
			}
		}
		/// <summary>
		/// Skipped entirely in designer mode. `InitStaticCalled` is set before any work, so a run
		/// that throws is not repeated except through `InitStaticReStartInitialization`. Failures
		/// to load the parameter file or invalid scale-type settings throw
		/// `DentalNestingConfigurationException`.
		/// </summary>
		public static void InitStatic()
		{
			if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
			{
				// disables the drawing in Visual Studio Design mode
				return;
			}

			if (!InitStaticCalled)
			{
				InitStaticCalled = true;

				if (Application.Current == null || Application.Current.Dispatcher == null)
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

				FeatureDependentOptionValidator = FeatureDependentOptionHelper.Create(new FeatureEnabledCheckDelegate(IsFeatureEnabled));

				// With both settings on, each initialization flips the stabilizer flags between 0
				// and Base plus ParallelGrid.
				if (ApplicationSettings.NestingStabilizerAlternativeType && ApplicationSettings.NestingStabilizerAlternativeTypeInSettingsMenu)
				{ // toggle the value when the dev chooses to toggle it in the settings menu...
					if (ApplicationSettings.NestingStabilizerFlags == 0)
						ApplicationSettings.NestingStabilizerFlags = (ulong)(MaterialBlockStabilizerFlags.BaseEnabled | MaterialBlockStabilizerFlags.ParallelGridEnabled);
					else
						ApplicationSettings.NestingStabilizerFlags = 0;
				}

				if (DefaultNestingParameters == null)
				{
					DefaultNestingParameters = new NestingParameters();
				}
				if (MaterialBlockTypeProvider == null)
				{
					MaterialBlockTypeProvider = new MaterialBlockTypeProvider();
				}
				ErrorReporting.AddMetaDataAssemblyInfo(typeof(Nesting));
				CNCFileObject.SimulateMillingDefaultPrecision = ApplicationSettings.NestingCNCSimulationPrecision;

				// When a customer id is set, DentalNesting and DentalData build days differing by
				// more than one throw.
				if (DentalBaseDotNet.Viewer.CustomerID != 0)
				{
					if (Math.Abs(BuildInfo.BuildNumberDay - DentalData.BuildInfo.BuildNumberDay) > 1)
					{
						throw new Exception("Invalid Build Number Day (DentalNesting vs DentalData");
					}
				}

				using (var holder = new HourGlassHolder())
				{
					string filePath = "";
					try
					{
						// `filePath` is assigned inside the call so the error message can name the
						// file.
						DefaultNestingParameters.Load(filePath = ApplicationSettings.ConfigDir + "\\" + "nestingparameters.xml");
					}
					catch (Exception ex)
					{
						// Ends the `HourGlassHolder` scope before the message box is shown.
						holder.Dispose();
						ExoMessageBox.Show("Error Loading: " + filePath + ". " + ex);
						throw new DentalNestingConfigurationException();
					}
				}
				// Misconfigured scale types are only reported, unless no active type remains. The
				// default type from the settings must also be among the active types.
				List<NestingScaleFactorDisplayType> misconfiguredScaleFactorDisplayType = NestingScalingTools.GetMisconfiguredScaleFactorDisplayTypes();
				List<NestingScaleFactorDisplayType> activeScaleFactorDisplayTypes = NestingScalingTools.GetActiveScaleFactorDisplayTypes();
				if (misconfiguredScaleFactorDisplayType.Any())
				{
					ExoMessageBox.Show("Following scale types are not properly configured and hence will not be used: " + string.Join(", ", misconfiguredScaleFactorDisplayType));
					if (activeScaleFactorDisplayTypes.Count == 0)
					{
						throw new DentalNestingConfigurationException();
					}
				}
				NestingScaleFactorDisplayType t_sd = (NestingScaleFactorDisplayType)ApplicationSettings.NestingScaleFactorDisplayTypeDefault;
				if (!activeScaleFactorDisplayTypes.Contains(t_sd))
				{
					ExoMessageBox.Show($"Scaling types are not configured properly - '{NestingScalingTools.GetDescription(t_sd)}' is not specified in the list of used scale types.");
					throw new DentalNestingConfigurationException();
				}
			}
		}
		public static DentalConfig.FeatureDependentOptionValidator FeatureDependentOptionValidator
		{
			get;
			private set;
		}

		/// <summary>
		/// Double-checked locking runs the load once. The flag is set before loading, so a failed
		/// load is not retried automatically. It is skipped when the config directory is missing. A
		/// failure loading machine descriptors is only reported, and the provider is then loaded
		/// with a null list.
		/// </summary>
		public static void InitBlankLibraryAndMachineDescriptors()
		{
			if (!_InitBlankLibraryAndMachineDescriptorsCalled)
			{
				lock (_InitBlankLibraryAndMachineDescriptorsCalledSyncObject)
				{
					if (!_InitBlankLibraryAndMachineDescriptorsCalled)
					{
						_InitBlankLibraryAndMachineDescriptorsCalled = true;
						string filePath = "";
						if (System.IO.Directory.Exists(ApplicationSettings.ConfigDir))
						{
							List<MachineDescriptor> machineDescriptors = null;
							try
							{
								machineDescriptors = RunCNCProcess.MachineDescriptors;
							}
							catch (Exception ex)
							{
								ExoMessageBox.Show("Error Loading MachineDescriptors." + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex));
							}
							try
							{
								MaterialBlockTypeProvider.Load(machineDescriptors);
							}
							catch (Exception ex)
							{
								ExoMessageBox.Show("Error Loading: " + filePath + ". " + ex);
								throw new DentalNestingConfigurationException();
							}
							try
							{
								MaterialBlockTypeProvider.GetNestingMaterialBlockLibraryFilterSettingFiles(false);
							}
							catch (Exception ex)
							{
								ExoMessageBox.Show("Error Loading NestingMaterialBlockLibraryFilterSettingFiles. " + ex);
								throw new DentalNestingConfigurationException();
							}
						}
					}
				}
			}
		}

		internal bool NestingDisplayAllowed
		{
			get { return _NestingDisplayAllowed; }
		}

		/// <summary>
		/// Runs `InitStatic` on first use of the type, so its configuration exceptions surface
		/// there.
		/// </summary>
		static Nesting()
		{
			InitStatic();
		}

		/// <summary>
		/// Disposes each marker and drops the list, so a repeated call does nothing.
		/// </summary>
		public void ClearCNCCollisionMarkers()
		{
			if (_CNCCollisionMarkers != null)
			{
				foreach (DentalBaseDotNet.ViewerObject marker in _CNCCollisionMarkers)
				{
					marker.Dispose();
				}
				_CNCCollisionMarkers = null;
			}
		}

		public void ShowCNCCollisionMarkers(CNCFileInformation.Information cncInfo)
		{
		}
	}
}
