using System;
using Microsoft.Win32;

namespace Evritra.VantageService.Tests
{
    /// <summary>
    /// Sets a value under HKLM for a test and puts back what was there before when disposed.
    /// </summary>
    internal sealed class MachineValue : IDisposable
    {
        public const string CloudLinks = @"SOFTWARE\WOW6432Node\Evritra\VantageService\CloudLinks";

        /// <summary>A loopback address where nothing listens, so that no test calls an outside host.</summary>
        public const string Nowhere = "http://127.0.0.1:9";

        private readonly string _key;
        private readonly string _name;
        private readonly object _old;
        private readonly bool _keyExisted;

        public MachineValue(string key, string name, string value)
        {
            _key = key;
            _name = name;
            using (var existing = Registry.LocalMachine.OpenSubKey(key))
            {
                _keyExisted = existing != null;
                _old = existing?.GetValue(name);
            }
            using (var created = Registry.LocalMachine.CreateSubKey(key))
            {
                created.SetValue(name, value);
            }
        }

        public void Dispose()
        {
            if (!_keyExisted)
            {
                Registry.LocalMachine.DeleteSubKeyTree(_key, false);
                return;
            }
            using (var key = Registry.LocalMachine.OpenSubKey(_key, true))
            {
                if (_old == null)
                {
                    key.DeleteValue(_name, false);
                }
                else
                {
                    key.SetValue(_name, _old);
                }
            }
        }
    }
}
