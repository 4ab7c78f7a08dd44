// Stand-in support: the one folder where every stand-in of this library keeps the host state it plays.
// A test or a try points EVRITRA_HOST_ROOT at a folder of its own; otherwise /var/lib/evritra-host is used.
using System;
using System.IO;

namespace Evritra.Vantage.Stubs
{
    public static class HostState
    {
        public static string Root
        {
            get
            {
                var root = Environment.GetEnvironmentVariable("EVRITRA_HOST_ROOT");
                return string.IsNullOrEmpty(root) ? "/var/lib/evritra-host" : root;
            }
        }

        /// <summary>Full path of a state file under Root; its folder is created.</summary>
        public static string PathOf(string name)
        {
            var path = Path.Combine(Root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }
    }
}
