// Stand-in for WinRT Windows.Management.Deployment (PackageManager, PackageUserInformation, PackageInstallState).
// The installed app packages are the list a test or try declares in packages.json under HostState.Root:
// [ { "fullName": "...", "familyName": "...", "users": [ { "sid": "S-1-5-21-...", "installState": "Installed" } ] } ]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evritra.Vantage.Stubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Windows.ApplicationModel;

namespace Windows.Management.Deployment
{
    /// <summary>
    /// The WinRT enum also has Paused (6), which is absent here, so an "installState" of "Paused"
    /// in packages.json does not deserialize.
    /// </summary>
    public enum PackageInstallState
    {
        NotInstalled = 0,
        Staged = 1,
        Installed = 2,
    }

    public sealed class PackageUserInformation
    {
        internal PackageUserInformation(string sid, PackageInstallState state)
        {
            UserSecurityId = sid;
            InstallState = state;
        }

        public string UserSecurityId { get; }

        public PackageInstallState InstallState { get; }
    }

    public sealed class PackageManager
    {
        private sealed class PackageEntry
        {
            [JsonProperty("fullName")] public string FullName { get; set; }
            [JsonProperty("familyName")] public string FamilyName { get; set; }
            [JsonProperty("users")] public List<UserEntry> Users { get; set; }
        }

        private sealed class UserEntry
        {
            [JsonProperty("sid")] public string Sid { get; set; }
            [JsonProperty("installState"), JsonConverter(typeof(StringEnumConverter))] public PackageInstallState InstallState { get; set; }
        }

        /// <summary>
        /// Answers only from packages.json, read again on every call, and a missing file means no
        /// packages, whereas WinRT lists the packages actually installed on the machine.
        /// </summary>
        public IEnumerable<Package> FindPackages(string packageFamilyName)
        {
            return Load()
                .Where(p => string.Equals(p.FamilyName, packageFamilyName, StringComparison.OrdinalIgnoreCase))
                .Select(p => new Package(p.FullName))
                .ToList();
        }

        public IEnumerable<PackageUserInformation> FindUsers(string packageFullName)
        {
            return Load()
                .Where(p => string.Equals(p.FullName, packageFullName, StringComparison.OrdinalIgnoreCase))
                .SelectMany(p => p.Users ?? new List<UserEntry>())
                .Select(u => new PackageUserInformation(u.Sid, u.InstallState))
                .ToList();
        }

        private static List<PackageEntry> Load()
        {
            var path = HostState.PathOf("packages.json");
            if (!File.Exists(path))
            {
                return new List<PackageEntry>();
            }
            return JsonConvert.DeserializeObject<List<PackageEntry>>(File.ReadAllText(path)) ?? new List<PackageEntry>();
        }
    }
}
