// Stand-in for the Intel super-resolution driver call (SuperResolutionWrapper.SetSuperRStatus): it records the status it is
// set to in superresolution.json under HostState.Root: { "status": 1 }
using System.IO;
using Evritra.Vantage.Stubs;
using Newtonsoft.Json;

namespace Evritra.Vantage.Dependency
{
    public static class SuperResolutionWrapper
    {
        private static readonly object Sync = new object();

        private sealed class State
        {
            [JsonProperty("status")] public int Status { get; set; }
        }

        /// <summary>Sets the driver's super-resolution status; returns 0 with invokeReturn 0 once recorded.</summary>
        public static int SetSuperRStatus(int status, ref int invokeReturn)
        {
            lock (Sync)
            {
                File.WriteAllText(HostState.PathOf("superresolution.json"), JsonConvert.SerializeObject(new State { Status = status }));
            }
            invokeReturn = 0;
            return 0;
        }
    }
}
