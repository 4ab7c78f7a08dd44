/*
 * Watches the AppX deployment server's operational event log and republishes package install,
 * register and removal records as AppxDeploymentMonitor events on the event pump. Construction
 * turns the log on if it is off and prepares a watcher that stays idle until Start enables it;
 * Stop disables it again. Each matching record's payload is decoded by position in
 * AppxDeploymentStopArgs and filtered by operation. It is then given the acting account name and
 * whether any non-system user still has the package, and fired.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Windows.Management.Deployment;

namespace Evritra.VantageService.EventPump.KnownEventSource
{
    internal class AppxDeploymentEventSource : IKnownEventSource, IDisposable
    {
        private const string AppxDeploymentEventLogSource  = "Microsoft-Windows-AppXDeploymentServer/Operational";
        private const string AppxDeploymentEventLogQuery = "*[System[Provider[@Name='Microsoft-Windows-AppXDeployment-Server'] and EventID=400]]";

        private readonly EventLogWatcher _eventWatcher;

        private static readonly Lazy<AppxDeploymentEventSource> InstanceLazy = new Lazy<AppxDeploymentEventSource>(() => new AppxDeploymentEventSource());

        public static AppxDeploymentEventSource Instance => InstanceLazy.Value;

        private AppxDeploymentEventSource()
        {
            using (var session = new EventLogSession())
            {
                using (var logConfig = new EventLogConfiguration(AppxDeploymentEventLogSource, session))
                {
                    // Records are only written, and so only seen by the watcher, while the log is
                    // enabled; SaveChanges persists the setting to the system configuration.
                    if (!logConfig.IsEnabled)
                    {
                        logConfig.IsEnabled = true;
                        logConfig.SaveChanges();
                    }
                }
            }

            var subscriptionQuery = new EventLogQuery(AppxDeploymentEventLogSource, PathType.LogName, AppxDeploymentEventLogQuery);
            // Created disabled so that no callback runs before Start, and the handler is attached
            // before the watcher can ever be enabled.
            _eventWatcher = new EventLogWatcher(subscriptionQuery) { Enabled = false };
            _eventWatcher.EventRecordWritten += OnEventRecordWritten;
        }
        
        /// <summary>
        /// Runs on the watcher's callback thread. Any failure in decoding, account lookup or firing
        /// is logged as a warning, and that record is dropped without an event.
        /// </summary>
        private static void OnEventRecordWritten(object sender, EventRecordWrittenEventArgs e)
         {
            try
            {
                var args = AppxDeploymentStopArgs.FromEventLogProperties(e.EventRecord.Properties);
                // Only these three operations are reported. Add and Register both map to
                // Installed, and every other operation is ignored.
                if (args.Operation == DeploymentOperation.Remove || args.Operation == DeploymentOperation.Add ||
                    args.Operation == DeploymentOperation.Register)
                {
                    var eventArg = new AppxDeploymentEventArgs
                    {
                        User = SidToAccountName(e.EventRecord.UserId),
                        Trigger = args.Operation == DeploymentOperation.Remove
                            ? AppxDeploymentTrigger.Removed
                            : AppxDeploymentTrigger.Installed,
                        AppxPfn = VersionUtil.UapAppModel.PackageFamilyNameFromFullName(args.PackageFullName),
                        HasAllUserUninstalled = HasAllUserUninstalled(args.PackageFullName)
                    };

                    var ev = new Evritra.VantageService.Utilities.EventHub.EventArgs.Event
                    {
                        Name = KnownEvents.AppxDeploymentMonitor.ToString(),
                        EventArgs = eventArg.ToJson()
                    };

                    EventPump.Instance.FireEvent(ev);
                }
            }
            catch (Exception ex) { LogUtil.Logger.Warn("failed to handle AppxDeployment event, " + ex.Message); }
        }

        private static bool HasAllUserUninstalled(string packageFullName)
        {
            var packageManager = new PackageManager();
            var packgeUsers = packageManager.FindUsers(packageFullName);

            // No user list at all is treated as fully uninstalled.
            if (packgeUsers == null) { return true; }

            // True when every remaining user has SID S-1-5-18, including an empty list. For
            // example, users [S-1-5-18] give true, while [S-1-5-18, any other SID] give false.
            return packgeUsers.All(usr => usr.UserSecurityId == "S-1-5-18");
        }

        /// <summary>
        /// Toggling Enabled starts or pauses delivery of new records to OnEventRecordWritten.
        /// </summary>
        public void Start() { _eventWatcher.Enabled = true; }

        public void Stop() { _eventWatcher.Enabled = false; }

        public void Dispose() { _eventWatcher?.Dispose(); }

        private enum SID_NAME_USE
        {
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupAccountSid(string lpSystemName, [MarshalAs(UnmanagedType.LPArray)] byte[] Sid, StringBuilder lpName, ref uint cchName, StringBuilder ReferencedDomainName, ref uint cchReferencedDomainName, out SID_NAME_USE peUse);

        private const int NO_ERROR = 0;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        /// <summary>
        /// Resolves a SID to "DOMAIN\name" on the local system (a null system name) using
        /// 260-character buffers whose capacities are passed as the lengths. A failed lookup
        /// returns null rather than throwing, while a null SID throws at BinaryLength and is caught
        /// by the event handler.
        /// </summary>
        private static string SidToAccountName(SecurityIdentifier sid)
        {
            var name = new StringBuilder(260);
            uint cchName = (uint)name.Capacity;
            var domainName = new StringBuilder(260);
            uint cchDomainName = (uint)domainName.Capacity;
            byte[] sidArray = new byte[sid.BinaryLength];
            sid.GetBinaryForm(sidArray, 0);
            SID_NAME_USE peUse;
            if (!LookupAccountSid(null, sidArray, name, ref cchName, domainName, ref cchDomainName, out peUse))
            {
                return null;
            }
            return string.Format("{0}\\{1}", domainName, name);
        }
    }

    /// <summary>
    /// Typed view of one deployment event record's payload; the handler reads only Operation and
    /// PackageFullName.
    /// </summary>
    internal class AppxDeploymentStopArgs
    {
        public DeploymentOperation Operation { get; set; }
        public string PackageFullName { get; set; }
        public string Path { get; set; }
        public string MountPoint { get; set; }
        public TargetPlatform platform { get; set; }
        public bool IsSystemVolume { get; set; }
        public string StorateId { get; set; }
        public bool IsCentenial { get; set; }
        public int PackageType { get; set; }
        public bool IsPackageEncrypted { get; set; }
        public DeploymentOptions Options { get; set; }
        public bool IsStreamingPackage { get; set; }
        public bool IsRelatedSet { get; set; }
        public bool IsPackageUsingBdc { get; set; }
        public string MainPackageFamilyName { get; set; }
        public string CallingProcess { get; set; }

        /// <summary>
        /// Maps the event's properties by fixed position, index 0 as operation through index 15 as
        /// calling process. Fewer than 16 properties throw an index error and a value of another
        /// type throws an invalid cast, both caught by the event handler.
        /// </summary>
        public static AppxDeploymentStopArgs FromEventLogProperties(IList<EventProperty> properties)
        {
            return new AppxDeploymentStopArgs
            {
                Operation = (DeploymentOperation)properties[0].Value,
                PackageFullName = (string)properties[1].Value,
                Path = (string)properties[2].Value,
                MountPoint = (string)properties[3].Value,
                platform = (TargetPlatform)properties[4].Value,
                IsSystemVolume = (bool)properties[5].Value,
                StorateId = (string)properties[6].Value,
                IsCentenial = (bool)properties[7].Value,
                PackageType = (int)properties[8].Value,
                IsPackageEncrypted = (bool)properties[9].Value,
                Options = (DeploymentOptions)properties[10].Value,
                IsStreamingPackage = (bool)properties[11].Value,
                IsRelatedSet = (bool)properties[12].Value,
                IsPackageUsingBdc = (bool)properties[13].Value,
                MainPackageFamilyName = (string)properties[14].Value,
                CallingProcess = (string)properties[15].Value
            };
        }
    }
}
