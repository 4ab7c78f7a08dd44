using System;
using System.IO;
using System.Linq;
using Evritra.Vantage.Utilities.CVHelper.Validation;

namespace Evritra.Vantage.Utilities.CVHelper
{
    /// <summary>
    /// Decides whether a connecting process is one of the maker's: a Store app of the maker's, or a
    /// program file signed by the maker.
    /// </summary>
    public static class ProcTrustedStatusHelper
    {
        // the publisher id that ends the package family names of the maker's Store apps
        private const string MakerPublisherId = "_k1h2ywk1493x8";

        public static bool IsTrusted(uint pid)
        {
            // An app user model id is "<package family name>!<app>". Only the family name's ending
            // is compared, ignoring case.
            if (IsUWPProcess(pid, out var aumid))
            {
                return aumid.Split('!')[0].EndsWith(MakerPublisherId, StringComparison.OrdinalIgnoreCase);
            }

            var path = GetProcessFullPath(pid);
            // Any other process is trusted only when its program file carries a valid Authenticode
            // signature from the maker.
            return path != null && CvHelper.IsAssemblyTrusted(path, out _);
        }

        /// <summary>
        /// The program file of a process; for a program that Mono runs, the assembly it runs.
        /// Null when the process is gone.
        /// </summary>
        public static string GetProcessFullPath(uint pid)
        {
            try
            {
                var proc = "/proc/" + pid;
                // /proc/<pid>/exe links to the running program. ReadLink gives null when the
                // process is gone or the link cannot be read.
                var executable = ReadLink(proc + "/exe");
                if (executable == null)
                {
                    return null;
                }
                // For a mono runtime, the file to check is the assembly it runs, not the runtime
                // itself.
                if (!Path.GetFileName(executable).StartsWith("mono", StringComparison.Ordinal))
                {
                    return executable;
                }

                // cmdline separates arguments with NUL bytes. The first non-empty, non-option
                // argument after the runtime is the assembly: "mono --debug app.exe" gives
                // "app.exe".
                var arguments = File.ReadAllText(proc + "/cmdline").Split('\0');
                var assembly = arguments.Skip(1).FirstOrDefault(a => a.Length > 0 && !a.StartsWith("-", StringComparison.Ordinal));
                if (assembly == null)
                {
                    return executable;
                }
                // A relative assembly path is resolved against the process's own working
                // directory.
                return Path.IsPathRooted(assembly) ? assembly : Path.GetFullPath(Path.Combine(ReadLink(proc + "/cwd") ?? "/", assembly));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool IsUWPProcess(uint pid)
        {
            return IsUWPProcess(pid, out _);
        }

        /// <summary>
        /// Windows' app-model API tells the app user model id of a packaged process; where that API is
        /// absent no process is a packaged app.
        /// </summary>
        public static bool IsUWPProcess(uint pid, out string aumid)
        {
            aumid = null;
            return false;
        }

        private static string ReadLink(string path)
        {
            // readlink writes no terminating NUL, so the length it returns bounds the text.
            var buffer = new byte[4096];
            var length = readlink(path, buffer, buffer.Length);
            return length <= 0 ? null : System.Text.Encoding.UTF8.GetString(buffer, 0, length);
        }

        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);
    }
}
