/*
 * Resolves which interop executable or library a CNC interop uses, and where it lives on disk. The
 * XML-serialized fields hold the configured paths, icons and display text. The two runtime-only
 * fields give the folders that relative paths are searched from. The InterOpPath getter picks a
 * candidate for the current bitness, falls back to application settings, and expands placeholders.
 * It then searches for relative paths in a fixed order of folders. It returns null and reports an
 * error when nothing usable is found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using DentalConfig;

namespace DentalNesting.InterOp
{
  [Serializable]
  public class CNCInteropSettings
  {
    private string _InterOpPath;

    /// <summary>
    /// Not serialized; the caller must set these at runtime before InterOpPath is read, or relative
    /// paths are searched only from the application and program folders.
    /// </summary>
    [XmlIgnore]
    public string CNCInteropSettingsFileName;
    [XmlIgnore]
    public string CNCInteropSettingsCamProviderPath;

    /// <summary>
    /// Defaults are read from application settings once, when the object is constructed; values in
    /// the XML override them during deserialization.
    /// </summary>
    public string ClassName = DentalData.Config.ApplicationSettings.NestingCAMInterOpClassName;
    public string InterOpPath64;
    public string InterOpPath32;
    public string InterOpArguments = DentalData.Config.ApplicationSettings.NestingCAMInterOpArguments;
    public string BaseDirectory;
    public string MachineDirectory;
    public string InterOpScriptDirectory;

    public string Icon32;
    public string IconMachine;
    public string Icon64;
    public string Logo;
    public string InteropDisplayString;

    /// <summary>
    /// Nullable, starting at false; the NestingInteropInterface constructor overwrites it with the
    /// interop's own InterOpIsDllBased value.
    /// </summary>
    private bool? _InterOpIsDllBased = false;

    public CNCInteropSettings()
    {
    }

      public bool? InterOpIsDllBased
      {
          get { return this._InterOpIsDllBased; }
          set { this._InterOpIsDllBased = value; }
      }

      public string InterOpPath
    {
      get
      {
        string path1 = null;
        string str = "";
        // Because && binds tighter than ||, a 64-bit process always takes the 64-bit branch; a
        // 32-bit process on a 64-bit OS takes it only when not DLL-based.
        if (ConfigBase.Is64Bit || ConfigBase.Is64BitOperatingSystem && !InterOpIsDllBased.GetValueOrDefault(false))
        {
          path1 = InterOpPath64;
          // An empty bitness-specific path falls back to the generic value stored through the
          // setter; str records which source won, for error messages.
          if (string.IsNullOrEmpty(path1))
          {
            if (!string.IsNullOrWhiteSpace(_InterOpPath))
            {
              path1 = _InterOpPath;
              str = "InterOpPath(InterOpPath=" + _InterOpPath + ")";
            }
          }
          else
            str = "InterOpPath(InterOpPath64=" + InterOpPath64 + ")";
        }
        else
        {
          path1 = InterOpPath32;
          if (string.IsNullOrEmpty(path1))
          {
            if (!string.IsNullOrWhiteSpace(_InterOpPath))
            {
              path1 = _InterOpPath;
              str = "InterOpPath(InterOpPath=" + _InterOpPath + ")";
            }
          }
          else
            str = "InterOpPath(InterOpPath32=" + InterOpPath32 + ")";
        }
        // Last fallback is the application-wide NestingCAMInterOpPath setting.
        if (string.IsNullOrEmpty(path1))
        {
          path1 = DentalData.Config.ApplicationSettings.NestingCAMInterOpPath;
          if (!string.IsNullOrWhiteSpace(path1))
            str = "InterOpPath(SettingNestingCAMInterOpPath=" + path1 + ")";
          else
            str = "InterOpPath(Empty)";
        }
        if (string.IsNullOrEmpty(path1))
        {
          // Only an explicit false reports the missing path; null counts as DLL-based here and
          // returns null silently.
          if (!InterOpIsDllBased.GetValueOrDefault(true))
            ErrorReporting.HandleException(new Exception("InterOpPath(" + GetType().Name + ") is NOT defined"), true);
          return null;
        }
        string path2 = ConfigBase.ApplicationSettings.ReplaceEnvironmentPlaceHoldersInPath(path1, false, "Invalid InterOpPath");
        // Forward slashes become backslashes, so "tools/cam.exe" is tested as "tools\cam.exe".
        string path2_1 = path2.Replace("/", "\\");
        if (!Path.IsPathRooted(path2_1))
        {
          // Relative paths are tried against each folder in order, and the first existing file
          // wins: the provider path and its folder, or else the settings file's folder and its
          // parent, then AppDir, the startup path and the program files folders.
          bool flag = false;
          List<string> stringList = new List<string>();
          if (!string.IsNullOrWhiteSpace(CNCInteropSettingsCamProviderPath))
          {
            stringList.Add(CNCInteropSettingsCamProviderPath);
            stringList.Add(Path.GetDirectoryName(CNCInteropSettingsCamProviderPath));
          }
          else if (!string.IsNullOrWhiteSpace(CNCInteropSettingsFileName))
          {
            stringList.Add(Path.GetDirectoryName(CNCInteropSettingsFileName));
            stringList.Add(Path.GetDirectoryName(Path.GetDirectoryName(CNCInteropSettingsFileName)));
          }
          stringList.Add(DentalData.Config.ApplicationSettings.AppDir);
          stringList.Add(Application.StartupPath);
          stringList.AddRange(ConfigBase.ApplicationSettings.ProgramFilesFolders);
          string str1 = "";
          foreach (string path1_1 in stringList)
          {
            try
            {
              string fullPath = Path.GetFullPath(Path.Combine(path1_1, path2_1));
              // Only folders whose combined path could be built are listed in the "could not find"
              // message.
              str1 = str1 + path1_1 + Environment.NewLine;
              if (File.Exists(fullPath))
              {
                path2_1 = fullPath;
                flag = true;
                break;
              }
            }
            catch (Exception ex)
            {
              // A bad candidate folder is reported, and the search goes on with the next one.
              ErrorReporting.HandleException(new Exception("InterOpPath(" + GetType().Name + ") testPath Error for  " + path1_1 + " (" + str + ")", ex), true);
            }
          }
          if (!flag)
          {
            ErrorReporting.HandleException(new Exception("InterOpPath(" + GetType().Name + ") Error could not find  " + str + " anywhere here:" + Environment.NewLine + str1), true);
            return null;
          }
        }
        // Collapses doubled backslashes left by combining, while a leading UNC prefix
        // keeps its double backslash.
        return (path2_1.StartsWith("\\\\") ? "\\" : "") + path2_1.Replace("\\\\", "\\");
      }
      // Stores only the generic fallback; the getter never returns this value unchanged, because
      // it always goes through resolution.
      set
      {
        this._InterOpPath = value;
      }
    }
  }
}
