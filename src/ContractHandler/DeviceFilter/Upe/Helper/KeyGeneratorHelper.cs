/*
 * Hands out spaced counter starting points to callers and records one resulting key info.
 * GetCounterBase returns index times interval and then advances the index, so each call gets a
 * different base. Done stores the result, and IsDone becomes true once a non-null info is given.
 */
using System;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json;
using Windows.Storage.Streams;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Helper
{
    class ApiKeyInfo
    {
        public string Cnonce { get; set; }

        public string APIKey { get; set; }

        public string TimeStamp { get; set; }
    }

    class KeyGeneratorHelper
    {
        private readonly UInt64 _interval;

        private UInt64 _index; 
        private ApiKeyInfo _keyInfo;

        public ApiKeyInfo KeyInfo => _keyInfo;

        public bool IsDone => _keyInfo != null;

        public KeyGeneratorHelper(UInt64 interval)
        {
            this._interval = interval;
        }

        public UInt64 GetCounterBase()
        {
            lock (this)
            {
                // The lock keeps concurrent callers from reading the same index; with interval
                // 1000 successive calls return 0, 1000, 2000.
                return _index++ * _interval;
            }
        }
        
        public void Done(ApiKeyInfo keyInfo)
        {
            _keyInfo = keyInfo;
        }
    }
}
