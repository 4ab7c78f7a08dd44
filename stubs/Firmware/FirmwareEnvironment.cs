// Stand-in for Windows' kernel32 GetFirmwareEnvironmentVariable/SetFirmwareEnvironmentVariable: UEFI variables kept in
// uefi.json under HostState.Root, by vendor GUID then name, each value its bytes in hex:
// { "{8be4df61-93ca-11d2-aa0d-00e098032b8c}": { "BootNext": "0100" } }
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evritra.Vantage.Stubs;
using Newtonsoft.Json;

namespace Evritra.Vantage.Dependency
{
    public static class FirmwareEnvironment
    {
        private static readonly object Sync = new object();

        /// <summary>Copies the variable into buffer and returns its byte count; 0 when it does not exist or buffer is too small.</summary>
        public static int GetVariable(string name, string vendorGuid, byte[] buffer)
        {
            // No privilege or firmware check is made here; Windows fails these calls when the
            // caller has not enabled the system-environment privilege or the machine does not boot
            // through UEFI.
            if (name == null || buffer == null || !TryVendorKey(vendorGuid, out var vendor))
            {
                return 0;
            }
            lock (Sync)
            {
                var store = Load();
                if (!store.TryGetValue(vendor, out var variables) || !variables.TryGetValue(name, out var hex))
                {
                    return 0;
                }
                var value = FromHex(hex);
                if (value.Length > buffer.Length)
                {
                    return 0;
                }
                Array.Copy(value, buffer, value.Length);
                return value.Length;
            }
        }

        /// <summary>Creates or writes the variable and returns true.</summary>
        public static bool SetVariable(string name, string vendorGuid, byte[] value)
        {
            if (string.IsNullOrEmpty(name) || !TryVendorKey(vendorGuid, out var vendor))
            {
                return false;
            }
            lock (Sync)
            {
                var store = Load();
                if (!store.TryGetValue(vendor, out var variables))
                {
                    variables = new Dictionary<string, string>();
                    store[vendor] = variables;
                }
                // An empty value is kept as an empty variable, whereas Windows deletes a variable
                // that is written with size zero.
                variables[name] = BitConverter.ToString(value).Replace("-", "");
                File.WriteAllText(HostState.PathOf("uefi.json"), JsonConvert.SerializeObject(store, Formatting.Indented));
                return true;
            }
        }

        private static bool TryVendorKey(string vendorGuid, out string key)
        {
            key = Guid.TryParse(vendorGuid, out var guid) ? guid.ToString("B") : null;
            return key != null;
        }

        private static Dictionary<string, Dictionary<string, string>> Load()
        {
            var path = HostState.PathOf("uefi.json");
            var store = new Dictionary<string, Dictionary<string, string>>();
            if (!File.Exists(path))
            {
                return store;
            }
            var read = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path));
            foreach (var vendor in read ?? store)
            {
                if (TryVendorKey(vendor.Key, out var key))
                {
                    store[key] = vendor.Value ?? new Dictionary<string, string>();
                }
            }
            return store;
        }

        private static byte[] FromHex(string hex)
        {
            hex = (hex ?? string.Empty).Replace(" ", "");
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }
    }
}
