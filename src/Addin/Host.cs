/*
 * Starts out-of-process addin hosts, keeps track of them and forwards RPC requests to them.
 * Lookups by contract or by addin name resolve a manifest through SubscriptionManager and then go
 * through GetAddinHost. GetAddinHost reuses a live host cached under a user-and-addin key, or
 * replaces a dead one. A new host first checks that the addin assembly is trusted and picks a host
 * executable that matches the assembly's processor architecture. It then launches that executable
 * with a fresh endpoint name and waits on a named event for it to start. ForwardRequest talks to
 * that process over RPC at the endpoint.
 */
namespace Evritra.VantageService.Addin
{
    using Evritra.VantageService.Subscription;
    using Evritra.VantageService.Utilities.Addin;
    using Evritra.VantageService.Utilities.Contract;
    using Evritra.VantageService.Utilities.Impersonate;
    using Evritra.VantageService.Utilities.LogUtil;
    using Evritra.VantageService.Utilities.ProcessUtil;
    using Evritra.VantageService.Utilities.SerializeUtil;
    using Evritra.VantageService.Utilities.StringUtil;
    using Evritra.Vantage;
    using Evritra.Vantage.RpcCommon;
    using Evritra.Vantage.Utilities.CVHelper.Validation;
    using System;
    using System.IO;
    using System.Reflection;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Threading;
    using System.Diagnostics;
    using System.Collections.Concurrent;

    internal class AddinHost : IDisposable
	{
		public delegate RpcCallbackResult ProgressCallBack(string progress);
		private readonly Process _process;

		private readonly string _endpoint;
		private readonly string _name;

		/// <summary>
		/// A host counts as alive only while it has a process that has not exited, and a dead host
		/// is replaced at its next lookup.
		/// </summary>
		private bool IsAlive => _process !=null && !_process.HasExited;

		
		/// <summary>
		/// Entries are keyed as "&lt;user&gt;-&lt;addin name&gt;", so an addin gets one host per
		/// identity; an elevated addin named Foo uses the key "SYSTEM-Foo".
		/// </summary>
		private static readonly ConcurrentDictionary<string, AddinHost> AddinHostMap = new ConcurrentDictionary<string, AddinHost>();
		
		private static AddinHost GetAddinHost(AddinManifest addin)
		{
            AddinHost result;
            string key = GetUserName(addin) + "-" + addin.Name;
            lock (StringLocker.GetLockObject(key))
            {
                // The entry is removed and re-added while the per-key lock is held, so a dead host
                // is swapped out as one step. If the constructor throws, the key is left absent.
                AddinHostMap.TryRemove(key, out var addinHost);
                if (addinHost == null || !addinHost.IsAlive)
                {
                    addinHost?.Dispose();
                    addinHost = new AddinHost(addin);
                }
                AddinHostMap.TryAdd(key, addinHost);
                result = addinHost;
            }
            return result;
        }

		/// <summary>
		/// Elevated addins are keyed as SYSTEM. Other addins use the Windows identity that is
		/// current while ImpersonateHelper is in scope.
		/// </summary>
		private static string GetUserName(AddinManifest addin)
		{
			string userName;
			using (new ImpersonateHelper())
			{
				using (var currentIdentity = WindowsIdentity.GetCurrent())
				{
					userName = addin.IsElevatedAddin ? "SYSTEM" : currentIdentity.Name;
				}
			}
			return userName;
		}

		private static string GetAddinHostPath(string addinPath)
		{
			var currentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

			if (!File.Exists(addinPath))
			{
				throw new FileNotFoundException("the addin is not on the machine.", addinPath);
			}

			// The assembly header decides the host: MSIL (AnyCPU) uses the default host, while
			// Amd64 and X86 use hosts of matching bitness. Any other architecture throws.
			var processorArchitecture = AssemblyName.GetAssemblyName(addinPath).ProcessorArchitecture;
			switch (processorArchitecture)
			{
				case ProcessorArchitecture.MSIL:
					return currentDir + "\\Evritra.Vantage.AddinHost.exe";
				case ProcessorArchitecture.Amd64:
					return currentDir + "\\Evritra.Vantage.AddinHost.Amd64.exe";
				case ProcessorArchitecture.X86:
					return currentDir + "\\Evritra.Vantage.AddinHost.x86.exe";
				default:
					throw new PlatformNotSupportedException($"{processorArchitecture} is not supported in our platform");
			}
		}
		
		private AddinHost(AddinManifest addin)
		{
			_name = addin.Name;
			var assemblyFilePath =
				$"{SubscriptionManager.AddinRoot}\\{addin.Name}\\{addin.Version}\\{addin.Name}.dll";
			if (!CvHelper.IsAssemblyTrusted(assemblyFilePath, out var error))
			{
				throw new Exception(error);
			}

			var addinHostPath = GetAddinHostPath(assemblyFilePath);
			// The "N" format gives 32 hex digits with no hyphens. The same value names the RPC
			// endpoint and the readiness event.
			_endpoint = Guid.NewGuid().ToString("N");
			// Arguments are passed in this order: addin name, assembly path, endpoint, this
			// service's process id and the service signal id.
			var argument = string.Format("{0} {1} {2} {3} {4}", addin.Name, assemblyFilePath, _endpoint, Process.GetCurrentProcess().Id, ServiceRunningSignal.SignalId);

			var signalSecurity = new EventWaitHandleSecurity();
			// Grants the account the host runs as Modify rights, so the host process can set the
			// readiness event.
			var accessRule = new EventWaitHandleAccessRule(GetUserName(addin), EventWaitHandleRights.Modify, AccessControlType.Allow);
			signalSecurity.AddAccessRule(accessRule);
			
			// The Global\ prefix puts the event in the machine-wide namespace, so a host running
			// in another session can open it.
			using (var addinRunningSignal = new EventWaitHandle(false, EventResetMode.ManualReset, $"Global\\Evritra.Vantage.AddinHost:{_endpoint}", out var createdNew, signalSecurity))
			{
				using (var processLaucher = new ProcessLauncher())
				{
					// Elevated addins are started directly by this service's process. All other
					// addins are launched as a user process through ProcessLauncher.
					_process = addin.IsElevatedAddin
						? System.Diagnostics.Process.Start(addinHostPath, argument)
						: processLaucher.LaunchUserProcess(addinHostPath, argument, null);

					// Waits at most 30 seconds for the host to set the event, and construction
					// continues whether the wait ended by signal or by timeout.
					addinRunningSignal.WaitOne(TimeSpan.FromSeconds(30));
				}
			}
		}
		/// <summary>
		/// Logs failures at trace level and returns null, whereas GetByAddinName lets its exception
		/// propagate.
		/// </summary>
		public static AddinHost GetByContract(string contract)
		{
			try
			{
				var addin = SubscriptionManager.GetAddinByContrct(contract);
				if (addin == null)
					throw new Exception("No addin supports contract:" + contract);
				return GetAddinHost(addin);
			}
			catch (Exception ex)
			{
				Logger.Trace("AddinHost for " + contract + " not found :" + ex.Message);
			}
			return null;
		}
		public static AddinHost GetByAddinName(string addinName)
		{
			var addin = SubscriptionManager.GetAddinByName(addinName);
			if (addin == null)
				throw new Exception("No Such Addin avaliable:" + addinName);
			return GetAddinHost(addin);
		}

		/// <summary>
		/// Scans the cached hosts to map a requesting process back to its addin name. It returns
		/// null when the pid belongs to none of them.
		/// </summary>
		public static string GetAddinNameByPid(uint pid)
		{
			foreach (var entry in AddinHostMap)
			{
				if (entry.Value._process.Id==pid)
					return entry.Value._name;
			}
			return null;
		}
		public Response ForwardRequest(Request request, ProgressCallBack progressCallback)
		{
			var rpcClient = new RpcClient(_endpoint);

			// Each request uses a new RpcClient. A null progress callback makes every progress
			// report answer Continue, and RpcServer.MakeHeartBeat is passed as the heartbeat
			// handler.
			var resultJson = rpcClient.MakeRequest(request.ToJson(),
				progress => progressCallback?.Invoke(progress) ?? RpcCallbackResult.Continue, RpcServer.MakeHeartBeat);
			return Serialization<Response>.FromJson(resultJson);
		}

        /// <summary>
        /// Releases only the Process object; disposing it does not terminate the host process.
        /// </summary>
        public void Dispose()
        {
            _process?.Dispose();
        }
    }
}
