// Replacement for the CAD's DentalConfig.RegistryEditorBase: values of one registry key under HKCU (or HKLM) through Microsoft.Win32.Registry.
using System;
using System.Globalization;
using Microsoft.Win32;

namespace DentalConfig
{
    /// <summary>Reads and writes the values of one key. Writing a null value deletes it.</summary>
    public class RegistryEditorBase
    {
        readonly string keyPath;
        readonly bool localMachine;

        public RegistryEditorBase(string keyPath, bool localMachine = false)
        {
            this.keyPath = keyPath.Trim('\\');
            this.localMachine = localMachine;
        }

        RegistryKey Open(bool write)
        {
            RegistryKey root = localMachine ? Registry.LocalMachine : Registry.CurrentUser;
            return write ? root.CreateSubKey(keyPath) : root.OpenSubKey(keyPath);
        }

        object GetValue(string name)
        {
            using (var key = Open(false))
                return key?.GetValue(name);
        }

        void SetValue(string name, object value, RegistryValueKind kind)
        {
            using (var key = Open(true))
            {
                if (value == null)
                    key.DeleteValue(name, false);
                else
                    key.SetValue(name, value, kind);
            }
        }

        public string GetString(string name, string defaultValue = null) => GetValue(name)?.ToString() ?? defaultValue;

        public void SetString(string name, string value) => SetValue(name, value, RegistryValueKind.String);

        public int? GetInt32(string name)
        {
            object value = GetValue(name);
            if (value is int i)
                return i;
            return int.TryParse(value as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? i : (int?)null;
        }

        public void SetInt32(string name, int? value) => SetValue(name, value, RegistryValueKind.DWord);

        public bool? GetBoolean(string name)
        {
            object value = GetValue(name);
            if (value is string s && bool.TryParse(s, out bool b))
                return b;
            int? i = GetInt32(name);
            return i.HasValue ? i != 0 : (bool?)null;
        }

        public void SetBoolean(string name, bool value) => SetValue(name, value ? 1 : 0, RegistryValueKind.DWord);

        /// <summary>Deletes the value name and a sub key of that name, where they exist.</summary>
        public void ClearKey(string name)
        {
            using (var key = Open(true))
            {
                key.DeleteValue(name, false);
                key.DeleteSubKeyTree(name, false);
            }
        }

        public string[] GetSubKeys()
        {
            using (var key = Open(false))
                return key?.GetSubKeyNames() ?? new string[0];
        }

        public string[] GetValueNames()
        {
            using (var key = Open(false))
                return key?.GetValueNames() ?? new string[0];
        }
    }
}

namespace DentalConfig
{
    /// <summary>Hands out the registry key in which a class keeps its user choices (HKCU\Software\DentalCAD\&lt;class&gt;).</summary>
    public static class RegistryEditorManager
    {
        public static RegistryEditorBase Register(Type owner) => new RegistryEditorBase(@"Software\DentalCAD\" + owner.FullName);
    }
}
