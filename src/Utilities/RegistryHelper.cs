/*
 * Reads and writes registry values by a single full key path string. OpenKey splits the path into
 * its hive and subkey, picks the 32- or 64-bit view, and then opens or creates the key. The
 * queries return null for a missing key instead of throwing, while an unknown hive name throws.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Evritra.VantageService.Utilities.RegistryUtil
{
    public interface IRegistryQuery
    {
        /// <summary>All values of a key by name, or null when the key does not exist.</summary>
        Dictionary<string, string> QueryAll(string keyPath, bool is64BitView);

        /// <summary>
        /// Returns null when either the key or the value is missing; otherwise the value is
        /// converted with ToString, so DWORD 5 gives "5".
        /// </summary>
        string QueryValue(string keyPath, string valueName, bool is64BitView);
    }

    public enum RegistryValueType
    {
        String
    }

    /// <summary>
    /// Registry access by full key path ("HKLM\SOFTWARE\..." or "HKEY_LOCAL_MACHINE\SOFTWARE\...").
    /// </summary>
    public class RegistryHelper : IRegistryQuery
    {
        public Dictionary<string, string> QueryAll(string keyPath, bool is64BitView)
        {
            using (var key = OpenKey(keyPath, is64BitView, false))
            {
                if (key == null)
                {
                    return null;
                }
                // The key's default value, when set, is listed under the empty name "".
                var values = new Dictionary<string, string>();
                foreach (var name in key.GetValueNames())
                {
                    values[name] = key.GetValue(name)?.ToString();
                }
                return values;
            }
        }

        public string QueryValue(string keyPath, string valueName, bool is64BitView)
        {
            using (var key = OpenKey(keyPath, is64BitView, false))
            {
                return key?.GetValue(valueName)?.ToString();
            }
        }

        /// <summary>The names of a key's subkeys, or null when the key does not exist.</summary>
        public string[] GetSubKeyNames(string keyPath, bool is64BitView)
        {
            using (var key = OpenKey(keyPath, is64BitView, false))
            {
                return key?.GetSubKeyNames();
            }
        }

        /// <summary>
        /// CreateSubKey builds any missing part of the path before the value is stored as a
        /// registry string.
        /// </summary>
        public void WriteValue(string keyPath, string valueName, string value, bool is64BitView, RegistryValueType valueType = RegistryValueType.String)
        {
            using (var key = OpenKey(keyPath, is64BitView, true))
            {
                key.SetValue(valueName, value, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// The caller owns the returned key and must dispose it; every public method here does so
        /// with using.
        /// </summary>
        private static RegistryKey OpenKey(string keyPath, bool is64BitView, bool create)
        {
            // Example: "HKLM\SOFTWARE\Evritra" gives hive "HKLM" and subkey "SOFTWARE\Evritra"; a
            // path with no backslash gives an empty subkey.
            var separator = keyPath.IndexOf('\\');
            var hiveName = separator < 0 ? keyPath : keyPath.Substring(0, separator);
            var subKey = separator < 0 ? string.Empty : keyPath.Substring(separator + 1);
            // When is64BitView is false, the 32-bit view is used, which on 64-bit Windows is
            // redirected to WOW6432Node. The base key is released here, while the subkey handle
            // stays open.
            using (var root = RegistryKey.OpenBaseKey(ParseHive(hiveName), is64BitView ? RegistryView.Registry64 : RegistryView.Registry32))
            {
                // Opening without create gives a read-only key, or null when it is absent;
                // creating gives a writable key.
                return create ? root.CreateSubKey(subKey) : root.OpenSubKey(subKey);
            }
        }

        private static RegistryHive ParseHive(string name)
        {
            // Matching is case-insensitive, so "hklm" works too; both the short and the full hive
            // names are accepted.
            switch (name.ToUpperInvariant())
            {
                case "HKLM":
                case "HKEY_LOCAL_MACHINE":
                    return RegistryHive.LocalMachine;
                case "HKCU":
                case "HKEY_CURRENT_USER":
                    return RegistryHive.CurrentUser;
                case "HKCR":
                case "HKEY_CLASSES_ROOT":
                    return RegistryHive.ClassesRoot;
                case "HKU":
                case "HKEY_USERS":
                    return RegistryHive.Users;
                default:
                    // Nothing here catches this exception, so callers of every public method see
                    // it.
                    throw new ArgumentException("Unknown registry hive: " + name);
            }
        }
    }
}
