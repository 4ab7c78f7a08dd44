using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Evritra.VantageService.Tests.Support
{
    /// <summary>
    /// Registry values set or expected to be written during a test, put back as they were when disposed.
    /// </summary>
    public sealed class RegistryValues : IDisposable
    {
        public const string CloudLinks = @"SOFTWARE\WOW6432Node\Evritra\VantageService\CloudLinks";

        /// <summary>A loopback address where nothing listens, so that no test calls an outside host.</summary>
        public const string Nowhere = "http://127.0.0.1:9";

        private readonly List<Action> _restore = new List<Action>();

        public RegistryValues Set(RegistryKey hive, string path, string name, object value)
        {
            // Kept before writing, so what is remembered is the earlier value.
            Keep(hive, path, name);
            using (var key = hive.CreateSubKey(path))
            {
                key.SetValue(name, value);
            }
            return this;
        }

        /// <summary>Remembers a value that the service will write, to put it back afterwards.</summary>
        public RegistryValues Keep(RegistryKey hive, string path, string name)
        {
            object old;
            bool existed;
            using (var key = hive.OpenSubKey(path))
            {
                existed = key != null;
                old = key?.GetValue(name);
            }
            _restore.Add(() =>
            {
                // A key that did not exist is removed whole, with any values and subkeys written
                // since.
                if (!existed)
                {
                    hive.DeleteSubKeyTree(path, false);
                    return;
                }
                using (var key = hive.CreateSubKey(path))
                {
                    // A value that was absent is deleted again; false makes a missing value no
                    // error.
                    if (old == null)
                    {
                        key.DeleteValue(name, false);
                    }
                    else
                    {
                        key.SetValue(name, old);
                    }
                }
            });
            return this;
        }

        public void Dispose()
        {
            // Reversed so that, for a value kept twice, the earliest snapshot is applied last, and
            // keys created later are removed first.
            _restore.Reverse();
            _restore.ForEach(restore => restore());
            // Clearing makes a second Dispose do nothing.
            _restore.Clear();
        }
    }
}
