// Replacement for the CAD's DentalData.Config (settings and the host's feature check): plain properties with neutral defaults.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DentalData
{
    /// <summary>Answers whether the host's licence holds a feature; dt receives its expiry date, if any.</summary>
    public delegate bool FeatureEnabledCheckDelegate(string featureName, out DateTime? dt);

    public static partial class Config
    {
        public static ApplicationSettingsValues ApplicationSettings { get; } = new ApplicationSettingsValues();

        /// <summary>Named colours and render materials of the CAD; empty until the host fills it.</summary>
        public static DentalConfig.ColorProvider ColorParams { get; } = new DentalConfig.ColorProvider();

        public static DentalConfig.TranslationTable Translation => DentalConfig.ConfigBase.Translation;

        /// <summary>Set by the host; the module throws when it is missing.</summary>
        public static FeatureEnabledCheckDelegate FeatureEnabledCheckDelegate;

        public static bool IsFeatureEnabled(string featureName) => IsFeatureEnabled(featureName, out _);

        public static bool IsFeatureEnabled(string featureName, out DateTime? dt)
        {
            dt = null;
            var check = FeatureEnabledCheckDelegate;
            return check != null && check(featureName, out dt);
        }

        /// <summary>The periodic access check of the host (dongle/DAccess). The stand-in always refuses.</summary>
        public static bool? DAccessCheckTimerTrigger() => false;

        /// <summary>Imported with <c>using static</c>; nothing of it is used unqualified.</summary>
        public static class Configuration
        {
        }
    }

    /// <summary>The CAD's application settings, as plain properties (ApplicationSettingsValues.cs) and the few helpers below.</summary>
    public partial class ApplicationSettingsValues : DentalConfig.ApplicationSettingsProviderCAD
    {
        /// <summary>True when the material name matches <see cref="Material3DPrintRegex"/> (case-insensitive); false without a pattern.</summary>
        public bool IsMaterial3DPrintRegexMatch(string material)
        {
            return !string.IsNullOrWhiteSpace(Material3DPrintRegex) && material != null
                && Regex.IsMatch(material, Material3DPrintRegex, RegexOptions.IgnoreCase);
        }

        /// <summary>Makes path relative to the library folder (libDir, else <see cref="LibDir"/>). False without a library folder; throws for a path outside it.</summary>
        public bool LibDir_MakePathRelativeTo(ref string path, string libDir = null)
        {
            string dir = libDir ?? LibDir;
            if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(path))
                return false;
            string relative = DentalConfig.ConfigBase.MakePathRelativeToOrReturnOriginal(path, dir);
            if (Path.IsPathRooted(relative))
                throw new ArgumentException("Path is not in the library folder " + dir + ": " + path);
            path = relative;
            return true;
        }

        /// <summary>
        /// Maps a path inside the library folder of an older installation (oldLibDir, else found by the name of the
        /// current library folder) into the current <see cref="LibDir"/>. With mustExist the new path must be an existing file.
        /// </summary>
        public bool LibDir_TryToTranslatePathInLibDirOfOldSceneToCurrentInstallation(ref string path, string oldLibDir, bool mustExist)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(LibDir))
                return false;
            string p = path.Replace('\\', '/'), rest = null;
            if (!string.IsNullOrEmpty(oldLibDir))
            {
                string old = oldLibDir.Replace('\\', '/').TrimEnd('/') + "/";
                if (p.StartsWith(old, StringComparison.OrdinalIgnoreCase))
                    rest = p.Substring(old.Length);
            }
            else
            {
                string marker = "/" + LibDir.Replace('\\', '/').TrimEnd('/').Split('/').Last() + "/";
                int i = p.LastIndexOf(marker, StringComparison.OrdinalIgnoreCase);
                if (i >= 0)
                    rest = p.Substring(i + marker.Length);
            }
            if (rest == null)
                return false;
            string candidate = Path.Combine(LibDir, rest.Replace('/', Path.DirectorySeparatorChar));
            if (mustExist && !File.Exists(candidate))
                return false;
            path = candidate;
            return true;
        }

        /// <summary>Expands %VARIABLE% placeholders; a placeholder left unresolved throws with errorContext when throwOnUnresolved is set.</summary>
        public string ReplaceEnvironmentPlaceHoldersInPath(string path, bool throwOnUnresolved, string errorContext)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            string expanded = Environment.ExpandEnvironmentVariables(path);
            if (throwOnUnresolved && Regex.IsMatch(expanded, "%[^%]+%"))
                throw new ArgumentException(errorContext + ": " + path);
            return expanded;
        }
    }
}
