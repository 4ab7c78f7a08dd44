/*
 * Collects device, operating system, user and configuration facts as properties that the logic
 * processor reads when it evaluates filter expressions. The constructor resolves hardware and
 * Windows info from the service locator, builds a VantageTagAgent over them, loads hypothesis
 * groups once, and fetches the self-select and UPE agents. Most properties then read through these
 * objects on every access, while the tag dictionaries are cached inside the tag agent. A static
 * event lets any code announce that the underlying data changed. The nested detector reads add-in
 * versions from manifest files and passes every other app id to the registered detector.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Evritra.JsonLogic.Engine;
using DeviceInformation.Smbios;
using DeviceInformation.OS;
using Evritra.Vantage.Dependency;
using Evritra.VantageService.ContractHandler.CustomerInfo.SelfSelect;
using Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis;
using Evritra.VantageService.ContractHandler.DeviceFilter.Upe;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.RegistryUtil;
using System.IO;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Interfaces;

namespace Evritra.VantageService.ContractHandler.DeviceFilter
{
    class FilterDataSource : IIxdevanFilterDataProvidor
    {
        private readonly IRegistryQuery _registryQuery;
        private readonly IWindowsInfo _win;
        private readonly ISmbInfo _smb;
        private readonly IProcessor _processor;
        private readonly IDeviceTagAgent _deviceTagAgent;
        private readonly SelfSelectAgent _selfSelectAgent;
        private readonly IUpeAgent _upeAgent;

        /// <summary>
        /// The null-conditional only covers a missing SMBIOS object. Values are lower-cased, so
        /// expressions must compare against lower-case literals; for example, a family of "ABC" is
        /// exposed as "abc".
        /// </summary>
        public string Family => _smb?.Family.ToLowerInvariant();
        public string Enclosure => _smb?.Enclosure.ToLowerInvariant();
        public string Brand => _smb?.Brand.ToString().ToLowerInvariant();
        public string SubBrand => _smb?.SubBrand.ToLowerInvariant();
        public string Manufacturer => _smb?.Manufacturer.ToLowerInvariant();
        public string Mtm => _smb?.MTM.ToLowerInvariant();
        /// <summary>
        /// Unlike the SMBIOS values, processor name and type are passed through without
        /// lower-casing.
        /// </summary>
        public string Processor => _processor?.ProcessorInfo.Name;
        public string ProcessorArchitecture => _processor?.ProcessorInfo.ProcessorType;
        public Dictionary<string, string> DeviceTags => _deviceTagAgent.DeviceTags;
        public Dictionary<string, string> UserTags => _deviceTagAgent.UserTags;

        /// <summary>
        /// The event is static, so subscribers are shared by every instance. RaiseDataSourceChanged
        /// calls them synchronously and does nothing when there are none.
        /// </summary>
        public static event Action OnDataSourceChanged;

        public static void RaiseDataSourceChanged()
        {
            OnDataSourceChanged?.Invoke();
        }

        public string OS => "Windows";
        public Dictionary<string, string> HypothesisGroups { get; }

        /// <summary>
        /// GetConfig is called again on every property read, so each of these reflects the current
        /// configuration.
        /// </summary>
        public string SmbRole => _selfSelectAgent.GetConfig().SMBRole;
        public string Segment => _selfSelectAgent.GetConfig().Segment;
        /// <summary>
        /// The value is split on commas with no trimming, so "a, b" becomes ["a", " b"]. The result
        /// is null when no custom tags are configured.
        /// </summary>
        public string[] CustomTags => _selfSelectAgent.GetConfig().CustomTags?.Split(',');
        public string[] UpeTags => _upeAgent.Tags;

        public string OsVersion => _win?.OsFullVersion;
        public string OsBitness => _win?.OsBitness;
        public string Region => _win?.CurrentGeo;
        public string Locale => _win?.CurrentLocale;

        /// <summary>
        /// The policy key is queried again each time this property is read.
        /// </summary>
        public Dictionary<string, string> ADSettings => _registryQuery.QueryAll(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Evritra\Evritra Vantage", true);

        public Utilities.VersionUtil.IAppVersionDetector AppVersionDetector { get; } = new VantageAppVersionDetector();

        public FilterDataSource()
        {
            // _win must be resolved before the tag agent is built, because the agent takes it in
            // its constructor.
            _win = VantageSvcBootStraper.Locator.GetInstance<IWindowsInfo>();
            _smb = VantageSvcBootStraper.Locator.GetInstance<ISmbInfo>();
            _processor = VantageSvcBootStraper.Locator.GetInstance<IProcessor>();

            _deviceTagAgent = new VantageTagAgent(_win, VantageSvcBootStraper.Locator.GetInstance<IRegistryQuery>());
            // Hypothesis groups are loaded once per instance, so later changes are seen only by a
            // new FilterDataSource.
            HypothesisGroups = HypothesisManager.Load();
            _selfSelectAgent = SelfSelectAgent.GetInstance();
            _upeAgent = VantageSvcBootStraper.Locator.GetInstance<IUpeAgent>();
            _registryQuery = VantageSvcBootStraper.Locator.GetInstance<IRegistryQuery>();

        }

        internal class VantageAppVersionDetector : Utilities.VersionUtil.IAppVersionDetector
        {

            /// <summary>
            /// Ids ending in "Addin" are resolved from the add-in manifest, and all other ids go to
            /// the detector registered in the locator.
            /// </summary>
            public string DetectVersion(string appid)
            {
                if (appid.EndsWith("Addin"))
                {
                    return GetAddinVersion(appid);
                }
                else
                {
                    return VantageSvcBootStraper.Locator.GetInstance<Utilities.VersionUtil.IAppVersionDetector>().DetectVersion(appid);
                }
            }

            private static readonly string AddinRootFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Evritra\\Vantage\\Addins\\";

            private string GetAddinVersion(string addinName)
            {
                // AddinRootFolder already ends in a separator, so this produces a doubled
                // backslash, which GetFullPath collapses. For example, "FooAddin" becomes
                // <root>\FooAddin\AddinManifest.xml.
                var manifestPath = AddinRootFolder + "\\" + addinName + "\\AddinManifest.xml";

                try
                {
                    var rootPath = Path.GetFullPath(AddinRootFolder);
                    var fullManifestPath = Path.GetFullPath(manifestPath);
                    // A name that resolves outside the add-in root, such as one beginning with
                    // "..\", fails this prefix test and yields an empty version.
                    if (!fullManifestPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return string.Empty;
                    }
                    var manifestText = File.ReadAllText(fullManifestPath);
                    return AddinManifest.FromXml(manifestText).Version;
                }
                catch (Exception ex)
                {
                    // A missing file, unreadable XML or any other error is logged at debug level,
                    // so callers get an empty string whether the add-in is absent or unreadable.
                    LogUtil.Logger.Debug()?.Invoke(ex.Message ?? "");
                    return string.Empty;
                }
            }
        }
    }
}
