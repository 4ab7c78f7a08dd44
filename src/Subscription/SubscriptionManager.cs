/*
 * Reads the add-in subscription, keeps a signed local copy of the last downloaded one, and indexes
 * installed add-ins by name and by contract name. The static constructor runs once, on first use
 * of SubscriptionManager. It loads subscription.xml, falling back to a server download when the
 * file is not trusted, then loads each listed add-in's manifest from its folder and fills both
 * maps, which are read-only afterwards. GetSubscriptionFromServer is also called by the update
 * manager; it keeps an etag cache file and falls back to the cached copy when the download returns
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Evritra.JsonLogic.Engine;
using Evritra.Vantage.Utilities.CVHelper.Validation;
using Evritra.VantageService.Addin;
using Evritra.VantageService.AutoUpdate;
using Evritra.VantageService.Configurations;
using Evritra.VantageService.ContractHandler.DeviceFilter;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Newtonsoft.Json.Linq;

namespace Evritra.VantageService.Subscription
{
    /// <summary>
    /// XML shape of a subscription: one Service component and an Addins array that is filtered when
    /// it is assigned.
    /// </summary>
    [XmlRoot(nameof(VantageSubscription))]
    public class VantageSubscription: Utilities.SerializeUtil.Serialization<VantageSubscription>
    {
        private AddinManifest[] _addins;

        private static readonly LogicProcessor Processor = new LogicProcessor();

        private static readonly FilterDataSource DataSource = new FilterDataSource();

        [XmlElement("Service")]
        public UpdateComponent Service { get; set; }

        [XmlArray("Addins")]
        [XmlArrayItem("Addin")]
        public AddinManifest[] Addins
        {
            get => _addins;
            // Every assignment keeps only manifests that pass Applicable. Assigning null leaves
            // the field null rather than an empty array.
            set => _addins = value?.Where(Applicable).ToArray();
        }

        /// <summary>
        /// An add-in with no filter text, such as null or only spaces, always applies. Otherwise
        /// the filter is parsed as JSON logic and evaluated against the shared device data source,
        /// and a truthy result keeps the add-in. A parse or evaluation exception drops that add-in
        /// instead of failing the whole subscription.
        /// </summary>
        private static bool Applicable(AddinManifest addin)
        {
            if (string.IsNullOrWhiteSpace(addin.Filter))
            {
                return true;
            }

            try
            {
                return Processor.Evaluate(JToken.Parse(addin.Filter), DataSource).IsTruthy();
            }
            catch
            {
                return false;
            }
        }
    }

    public static class SubscriptionManager
    {
        #region LocalFileCachePath
        public static readonly string AddinRoot = VantageConfigUtil.ConfigurationRoot + "\\Addins";
        private static readonly string SubscriptionFilePath = VantageConfigUtil.ConfigurationRoot + "\\subscription.xml";
        private static readonly string LastRequestEtagPath = VantageConfigUtil.ConfigurationRoot + "\\etag.json";

        private static readonly string SubscriptionCloudUrl = CloudLinks.SubscriptionLocation;
        #endregion

        private static readonly object GetSubscriptionFromServerLocker = new object();

        private static readonly Dictionary<string, AddinManifest> ContractAddinMap = new Dictionary<string, AddinManifest>();
        private static readonly Dictionary<string, AddinManifest> AddinMap = new Dictionary<string, AddinManifest>();

        static SubscriptionManager()
        {
            var vantageSubscription = GetSubscription();
            if (vantageSubscription?.Addins == null)
                return;
            // Duplicates are not rejected. A later add-in with the same name, or one declaring a
            // contract that is already mapped, replaces the earlier entry after a warning. Entries
            // whose manifest fails to load are left out of both maps.
            foreach (var item in vantageSubscription.Addins)
            {
                var addin = LoadFromAddinManifest(item);
                if (addin == null)
                    continue;
                if (AddinMap.ContainsKey(addin.Name))
                    LogUtil.Logger.Warn("Seems like there's duplicate addin with the same name " + addin.Name);
                AddinMap[addin.Name] = addin;
                foreach (var con in addin.Contracts)
                {
                    if (ContractAddinMap.ContainsKey(con.Name))
                        LogUtil.Logger.Warn("Seems like there's duplicate contract with the same name," + ContractAddinMap[con.Name].Name + " replaced with " + addin.Name);
                    ContractAddinMap[con.Name] = addin;
                }
            }
        }

        #region Public functions
        /// <summary>
        /// Loads the manifest from the add-in's own folder rather than using the subscription
        /// entry, so the returned object reflects what is installed. An untrusted file makes the
        /// signature check throw; that, like any read or parse error, is logged and yields null,
        /// leaving the folder alone. Only when the versioned folder fails AddinValidator is the
        /// whole add-in folder deleted, every version under it included.
        /// </summary>
        private static AddinManifest LoadFromAddinManifest(AddinManifest addinSub)
        {
            {
                try
                {
                    var xmlText = File.ReadAllText(AddinRoot + "\\" + addinSub.Name + "\\AddinManifest.xml");
                    ValidateSignature(xmlText);
                    var addinManifest = AddinManifest.FromXml(xmlText);
                    if (AddinValidator.ValidateAddin(AddinRoot + "\\" + addinManifest.Name + "\\" +
                                                     addinManifest.Version))
                    {
                        return addinManifest;
                    }

                    CleanUpAddin(addinManifest);
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Warn("Not able to load addinManifest for Addin " + addinSub.Name + ", " + ex.Message);
                }

                return null;
            }
        }

        private static void CleanUpAddin(AddinManifest addin)
        {
            try
            {
                Directory.Delete(AddinRoot + "\\" + addin.Name, true);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Failed to clean AddinFolder" + addin.Name + "  " + e.Message);
            }
        }

        /// <summary>
        /// Both lookups return null for an unknown key. The maps are filled only by the static
        /// constructor and are not locked.
        /// </summary>
        public static AddinManifest GetAddinByName(string name)
        {
            return !AddinMap.ContainsKey(name) ? null : AddinMap[name];
        }

        public static AddinManifest GetAddinByContrct(string contractName)
        {
            return !ContractAddinMap.ContainsKey(contractName) ? null : ContractAddinMap[contractName];
        }

        public static AddinManifest[] GetAllAddins()
        {
            // Returns a new array, so callers cannot change the map through it.
            return AddinMap.Values.ToArray();
        }

        /// <summary>
        /// A lock keeps concurrent callers from reading and rewriting etag.json at the same time.
        /// The cached etag and update time go to the downloader by ref, and whatever values it
        /// leaves are saved. When the download returns null, the cached XML is used instead; with
        /// no cache file and a null download, nothing is written and null is returned. Any
        /// exception is logged and also yields null.
        /// </summary>
        public static string GetSubscriptionFromServer()
        {
            // for disk io and lock consistency.
            lock (GetSubscriptionFromServerLocker)
            {
                try
                {
                    var cache = LoadSubscriptionCache();
                    var etag = cache?.LastEtag;
                    var updateTime = cache?.LastUpdateTime;
                    var info = SecureFileDownloader.GetXmlString(SubscriptionCloudUrl, ref etag, ref updateTime);
                    if (info == null)
                    {
                        info = cache?.CacheResource;
                    }

                    if (info != null)
                    {
                        var newCache = new WebResourceCache
                        {
                            LastEtag = etag,
                            LastUpdateTime = updateTime,
                            CacheResource = info
                        };
                        UpdateCache(LastRequestEtagPath, newCache);
                        return info;
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error(ex.Message);
                }

                return null;
            }
        }
        #endregion

        #region Private functions

        /// <summary>
        /// If subscription.xml cannot be read or fails the trust check, the XML is fetched through
        /// GetSubscriptionFromServer instead. Any exception ends in a logged warning and a null
        /// subscription, which leaves both add-in maps empty.
        /// </summary>
        private static VantageSubscription GetSubscription()
        {
            try
            {
                var subscriptionXml = LoadSubscriptionXml();
                if (!CvHelper.IsXmlStringTrusted(subscriptionXml, out var msg))
                {
                    LogUtil.Logger.Debug(msg);
                    subscriptionXml = GetSubscriptionFromServer();
                }

                return VantageSubscription.FromXml(subscriptionXml);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("SubscriptionManager: Exception while GetSubscription. Msg: " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Read errors, including a missing file, are logged at debug level and reported as an
        /// empty string instead of an exception.
        /// </summary>
        private static string LoadSubscriptionXml()
        {
            try
            {
                return File.ReadAllText(SubscriptionFilePath);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Debug("Not able to load subscription " + e.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// The cached XML must pass the same signature check as a fresh download. If it does not,
        /// or the JSON cannot be read, the file is deleted and null is returned, so the next
        /// download starts without an etag.
        /// </summary>
        private static WebResourceCache LoadSubscriptionCache()
        {
            if (File.Exists(LastRequestEtagPath))
            {
                try
                {
                    var cache = WebResourceCache.FromJson(File.ReadAllText(LastRequestEtagPath));
                    ValidateSignature(cache?.CacheResource);
                    return cache;
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn("Excpetion while fetching from LocalCache, " + e.Message);
                    File.Delete(LastRequestEtagPath);
                }
            }

            return null;
        }

        /// <summary>
        /// Turns a failed trust check into an exception, so callers can rely on their existing
        /// catch blocks to reject the content.
        /// </summary>
        private static void ValidateSignature(string xmlContent)
        {
            if (!CvHelper.IsXmlStringTrusted(xmlContent, out var msg))
            {
                throw new Exception("the document is not trusted, " + msg);
            }
        }

        /// <summary>
        /// Write failures are only logged; the downloaded XML is still returned to the caller.
        /// </summary>
        private static void UpdateCache(string path, WebResourceCache content)
        {
            try
            {
                File.WriteAllText(path, content.ToIntentedJson());
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("faile to write file " + path + ":" + ex.Message);
            }
        }

        #endregion
    }
}
