using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace Evritra.VantageService.Utilities
{
    public static class VantageConfigUtil
    {
        public static string ConfigurationRoot { get; } =
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Evritra\\Vantage";
    }

    /// <summary>
    /// Runs an action when disposed.
    /// </summary>
    public class DisposeAction : IDisposable
    {
        private Action _action;

        public DisposeAction(Action action)
        {
            _action = action;
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref _action, null)?.Invoke();
        }
    }
}

namespace Evritra.VantageService.Utilities.StringUtil
{
    public static class StringLocker
    {
        private static readonly ConcurrentDictionary<string, object> Locks = new ConcurrentDictionary<string, object>();

        public static object GetLockObject(string key)
        {
            return Locks.GetOrAdd(key, _ => new object());
        }
    }
}

namespace Evritra.VantageService.Utilities.CollectionUtil
{
    /// <summary>
    /// A queue whose reader waits for items, running an interval action each time the wait times out.
    /// </summary>
    public class EventDrivenQueue<T> : IDisposable
    {
        private readonly ConcurrentQueue<T> _queue = new ConcurrentQueue<T>();
        private readonly SemaphoreSlim _count = new SemaphoreSlim(0);
        private volatile bool _disposed;

        public void Enqueue(T item)
        {
            if (_disposed)
            {
                return;
            }
            _queue.Enqueue(item);
            _count.Release();
        }

        public bool TryDequeue(out T item, Action intervalAction, int timeout)
        {
            while (!_disposed)
            {
                if (_count.Wait(timeout))
                {
                    return _queue.TryDequeue(out item);
                }
                intervalAction?.Invoke();
            }
            item = default(T);
            return false;
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }
}

namespace Evritra.VantageService.Utilities.FileSystemUtil
{
    public static class SystemSecureFolder
    {
        public static bool CreateFolder(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static class FileExtension
    {
        public static void StreamingCopy(string source, string destination)
        {
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read))
            using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write))
            {
                input.CopyTo(output);
            }
        }
    }
}

namespace Evritra.VantageService.Utilities.InternetSettingHelper
{
    public static class TLSHelper
    {
        public static void ForceEnableTLS1_2()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
    }
}

namespace Evritra.VantageService.Utilities.WinRTHelper
{
    public static class WinRtUtil
    {
        /// <summary>
        /// The service runs as a desktop process, never inside an app container.
        /// </summary>
        public static bool IsInAppContainer => false;
    }
}

namespace Evritra.VantageService.Utilities.Impersonate
{
    /// <summary>
    /// Acts as the signed-in user for its lifetime. The service here runs in the user's own account,
    /// so there is no other identity to take on and impersonation always holds.
    /// </summary>
    public class ImpersonateHelper : IDisposable
    {
        public bool SuccefullyImpersonated { get; } = true;

        public void Dispose()
        {
        }
    }
}

namespace Evritra.VantageService.Utilities.ProcessUtil
{
    /// <summary>
    /// Starts a program in the signed-in user's session; the service shares that session here.
    /// </summary>
    public class ProcessLauncher : IDisposable
    {
        public Process LaunchUserProcess(string path, string arguments, string workingDirectory)
        {
            var startInfo = new ProcessStartInfo(path, arguments) { UseShellExecute = false };
            if (workingDirectory != null)
            {
                startInfo.WorkingDirectory = workingDirectory;
            }
            return Process.Start(startInfo);
        }

        public void Dispose()
        {
        }
    }
}
