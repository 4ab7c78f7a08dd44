/*
 * Keeps one drawn choice per applicable hypothesis group for this machine and stores it as JSON
 * together with the configuration XML and download headers it came from. A background thread
 * repeatedly calls Update, which fetches the configuration with a conditional GET, diffs it
 * against the current one, redraws only the groups that need it, then saves and reloads the file.
 * The value that Update returns becomes the thread's wait time. Filter data changes, regained
 * network access and Dispose all wake the thread early through the shared AutoResetEvent. The
 * static Load gives readers the stored choices from a cache that lasts five seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Evritra.Vantage.Utilities.CVHelper.Validation;
using Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis.Diff;
using Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis.Dicer;
using Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis.Model;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.WinRTHelper;
using Windows.Networking.Connectivity;
using CloudLinks = Evritra.VantageService.Configurations.CloudLinks;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis
{
    public class HypothesisManager : IDisposable
    {
        /// <summary>
        /// Group name to chosen choice name; LoadConfig replaces this whole dictionary with the one
        /// read from the file.
        /// </summary>
        private Dictionary<string, string> Hypothesis { get; set; }

        private HypothesisConfiguration _currentConfig;
        private string _lastUpdateTime;
        private string _lastEtag;
        private string _currentConfigContent;
        private static readonly string ConfigFilePath = VantageConfigUtil.ConfigurationRoot + "\\SystemData\\Hypothesis\\hypothesis.config";
        private static readonly string HypothesisCloudUrl = CloudLinks.HypothesisLocation;
        /// <summary>
        /// Wait intervals in milliseconds: 8 × 3,600,000 = 28,800,000 after a normal or failed
        /// pass, and 3,600,000 when impersonation fails or no configuration exists.
        /// </summary>
        private const int EightHours = 28800000;
        private const int SixttyMinutes = 3600000;
        /// <summary>
        /// Set by Dispose; the loop checks it only after a wait ends, which is why Dispose also
        /// signals the event.
        /// </summary>
        private bool _exit;
        private readonly AutoResetEvent _updateEvent;
        /// <summary>
        /// Static cache shared by all instances: text that already passed the trust check skips it
        /// on later loads.
        /// </summary>
        private static string _previousTrustedConfiguration;
        /// <summary>
        /// Timestamp and choices of the last file read, used by Load to avoid rereading the file
        /// within five seconds.
        /// </summary>
        private static Tuple<DateTime, Dictionary<string, string>> _previousResult;

        /// <summary>
        /// Each pass runs Update first and then waits for the interval it returned, ending early
        /// when the event is set.
        /// </summary>
        private void UpdateThread()
        {
            while (!_exit)
                _updateEvent.WaitOne(Update());
        }

        /// <summary>
        /// In an app container it returns at once, leaving the event and the dictionary null and
        /// starting no thread. Subscribing and loading before the thread starts means the first
        /// Update diffs against the saved configuration. LoadConfig catches its own errors, so the
        /// catch here sees only subscription or thread start failures.
        /// </summary>
        public HypothesisManager(AutoResetEvent updateEvent=null)
        {
            if (WinRtUtil.IsInAppContainer)
            {
                return;
            }
            _updateEvent = updateEvent ?? new AutoResetEvent(false);
            Hypothesis = new Dictionary<string, string>();
            try
            {
                FilterDataSource.OnDataSourceChanged += OnFilterDataSourceChanged;
                LoadConfig();
                var thread = new Thread(UpdateThread) { Name = "HypothesisUpdateThread", IsBackground = true };
                thread.Start();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("failed to load hypothesis config, " + e.Message);
            }
        }

        /// <summary>
        /// Group filters are evaluated against the filter data source, so a change there can alter
        /// which groups apply and triggers an immediate pass.
        /// </summary>
        private void OnFilterDataSourceChanged()
        {
            _updateEvent?.Set();
        }

        /// <summary>
        /// Throws instead of returning false, so a caller's catch leaves its state untouched; text
        /// equal to the last trusted text skips CvHelper.
        /// </summary>
        private static void ValidateConfig(HypothesisModel savedConfig)
        {
            if (_previousTrustedConfiguration != savedConfig.CurrentConfiguration &&
                !CvHelper.IsXmlStringTrusted(savedConfig.CurrentConfiguration, out var error))
            {
                throw new Exception("the document is not trusted, " + error);
            }

            _previousTrustedConfiguration = savedConfig.CurrentConfiguration;
        }

        /// <summary>
        /// Writes the model as JSON and then reloads it, so the in-memory state is what the file
        /// holds and has passed validation. If the folder cannot be created, nothing is written and
        /// the reload brings back the previous file's contents.
        /// </summary>
        private void Save(Dictionary<string, string>  hypothesis, string newConfig)
        {
            try
            {
                var savedConfig = new HypothesisModel
                {
                    Choiceses = hypothesis,
                    CurrentConfiguration = newConfig,
                    Etag = _lastEtag,
                    LastUpdateTime = _lastUpdateTime
                };
                var fileInfo = new FileInfo(ConfigFilePath);
                var directory = fileInfo.Directory;
                if (directory != null && FileSystemUtil.SystemSecureFolder.CreateFolder(directory.FullName))
                {
                    File.WriteAllText(ConfigFilePath, savedConfig.ToIntentedJson());
                }
                LoadConfig();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("excpetion while saving configModel, " + e.Message);
            }
        }

        /// <summary>
        /// A missing file on first run, bad JSON or untrusted content is logged, and the fields
        /// keep their previous values. A successful load also refreshes the static cache, so Load
        /// will not reread the file for five seconds.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                var savedConfig = HypothesisModel.FromJson(File.ReadAllText(ConfigFilePath));
                ValidateConfig(savedConfig);
                Hypothesis = savedConfig.Choiceses;
                _currentConfigContent = savedConfig.CurrentConfiguration;
                _currentConfig = HypothesisConfiguration.FromXml(_currentConfigContent);
                _lastUpdateTime = savedConfig.LastUpdateTime;
                _lastEtag = savedConfig.Etag;
                _previousResult = new Tuple<DateTime, Dictionary<string, string>>(DateTime.Now, savedConfig.Choiceses);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("failed to load Config: " + e.Message);
            }
        }

        /// <summary>
        /// Rereads the file only when the cache is empty or more than five seconds old: loaded at
        /// t=0s, a call at t=3s gets the cached dictionary instance, and one at t=6s reads again.
        /// Any failure returns null and keeps the old cache.
        /// </summary>
        public static Dictionary<string, string> Load()
        {
            try
            {
                if (_previousResult == null || _previousResult.Item1.AddSeconds(5) < DateTime.Now)
                {
                    var savedConfig = HypothesisModel.FromJson(File.ReadAllText(ConfigFilePath));
                    ValidateConfig(savedConfig);
                    _previousResult = new Tuple<DateTime, Dictionary<string, string>>(DateTime.Now, savedConfig.Choiceses);
                    return savedConfig.Choiceses;
                }

                return _previousResult?.Item2;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("failed to load hypothesis config, " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Returns the trusted XML text, or null on any failure. Because HttpWebRequest raises a
        /// WebException for a 304 answer to If-None-Match, an unchanged configuration also comes
        /// back as null, and Update then reuses the current content.
        /// </summary>
        private string FetchLatestHypothesisConfig()
        {
            string fetchedStr = null;
            try
            {
                var request = WebRequest.CreateHttp(HypothesisCloudUrl);
                request.Method = "GET";
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                if (!string.IsNullOrEmpty(_lastEtag))
                {
                    request.Headers.Add(HttpRequestHeader.IfNoneMatch, _lastEtag);
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    using (var content = response.GetResponseStream())
                    {
                        if (content == null)
                        {
                            throw new NullReferenceException("the stream from internet is null");
                        }

                        // A null XmlResolver keeps the document from resolving external resources
                        // while loading, and preserved whitespace keeps the text as served for the
                        // trust check.
                        var cdoc = new XmlDocument() { PreserveWhitespace = true, XmlResolver = null };
                        cdoc.Load(content);
                        if (!CvHelper.IsXmlStringTrusted(cdoc.InnerXml, out var error))
                        {
                            throw new Exception("the document is not trusted, " + error);
                        }
                        fetchedStr = cdoc.InnerXml;
                        // The ETag and Last-Modified values are recorded only after the trust
                        // check passes; Last-Modified is kept only when an ETag was sent.
                        _lastEtag = response.GetResponseHeader("ETag");
                        _lastUpdateTime = string.IsNullOrEmpty(_lastEtag) ? null : response.GetResponseHeader("Last-Modified");
                    }
                }

            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception when fetching latest hypothesis config, " + e.Message);
            }

            return fetchedStr;
        }

        /// <summary>
        /// Returns how many milliseconds the update thread should wait before the next pass.
        /// </summary>
        public int Update()
        {

            try
            {
                var latestConfig = _currentConfig;
                string latestHypothesisConfigXml;
                HypothesisDiff diffResult;
                // Only the fetch and parse run while impersonated; the diff, redraw and save run
                // after the helper is disposed.
                using (var impersonateHelper = new Utilities.Impersonate.ImpersonateHelper())
                {
                    if (!impersonateHelper.SuccefullyImpersonated)
                    {
                        LogUtil.Logger.Info("Not time to update the config since cannot impersonate succefully");
                        return SixttyMinutes;
                    }

                    // Reparsing the current content even when nothing new was downloaded reapplies
                    // group filters in the HypothesisGroups setter, so filter data changes can add
                    // or drop groups without a download.
                    latestHypothesisConfigXml = FetchLatestHypothesisConfig() ?? _currentConfigContent;
                    if (latestHypothesisConfigXml != null)
                    {
                        latestConfig = HypothesisConfiguration.FromXml(latestHypothesisConfigXml);
                    }

                    // With no configuration at all, it waits for network access to return;
                    // removing the handler before adding it keeps a single subscription across
                    // repeated passes.
                    if (latestConfig == null)
                    {
                        LogUtil.Logger.Info($"No content to work on updating.{latestHypothesisConfigXml} {_currentConfig?.ToIntentedJson()}");
                        //WARNNING: if impersonate return error could cause infinite loop if not limited
                        NetworkInformation.NetworkStatusChanged -= OnNetworkStatusChanged;
                        NetworkInformation.NetworkStatusChanged += OnNetworkStatusChanged;
                        return SixttyMinutes;
                    }
                }
                
                // With no current configuration, as on first run, every latest group counts as
                // inserted.
                diffResult = HypothesisDiff.Diff(latestConfig, _currentConfig);
                LogUtil.Logger.Trace("diff result: " + diffResult.ToIntentedJson());
                // Repairs a diff whose stored assignments are out of step with the configuration,
                // for example after a failed save.
                UpdateChangedGroups(latestConfig, diffResult);
                LogUtil.Logger.Trace("diff result After update: " + diffResult.ToIntentedJson());

                // Inserting before handling modified groups matters: a modified group that has no
                // assignment yet was moved into the inserted list and gets one here, so the lookup
                // in UpdateGroup finds it.
                InsertGroups(diffResult.InsertedGroups, latestConfig);
                RemoveGroups(diffResult.RemovededGroups);
                foreach (var modifiedGroup in diffResult.ModifiedGroups)
                {
                    var oldGroup = _currentConfig.Groups[modifiedGroup];
                    var newGroup = latestConfig.Groups[modifiedGroup];
                    UpdateGroup(modifiedGroup, newGroup, oldGroup);
                }

                // Drops any assignment whose group is absent from the latest configuration,
                // including groups whose filters no longer apply.
                foreach (var key in Hypothesis.Keys.Where(key => !latestConfig.Groups.Keys.Contains(key)))
                {
                    Hypothesis.Remove(key);
                }

                // The raw XML is persisted, not the parsed object, so every reload filters the
                // groups again.
                Save(Hypothesis, latestHypothesisConfigXml);

            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Error while updating the config, " + e.Message);
            }

            return EightHours;
        }

        /// <summary>
        /// Acts only once the connection profile reports InternetAccess, then unsubscribes so that
        /// a single wake-up follows each time Update finds no content.
        /// </summary>
        private void OnNetworkStatusChanged(object sender)
        {
            var networkStatus = NetworkInformation.GetInternetConnectionProfile()?.GetNetworkConnectivityLevel();
            if (networkStatus != NetworkConnectivityLevel.InternetAccess)
            {
                return;
            }
            NetworkInformation.NetworkStatusChanged -= OnNetworkStatusChanged;
            Task.Run(async () =>
            {
                await Task.Delay(5000); //wait network disconnected offcially
                _updateEvent.Set();
            });
        }

        /// <summary>
        /// Adds to the diff any applicable group that has no stored choice and any stored choice
        /// whose group has gone, skipping keys already listed.
        /// </summary>
        private void UpdateChangedGroups(HypothesisConfiguration newConfig, HypothesisDiff diff)
        {
            foreach (var key in newConfig.Groups.Keys.Where(key => !Hypothesis.ContainsKey(key) && !diff.InsertedGroups.Contains(key)))
            {
                diff.InsertedGroups.Add(key);
            }

            foreach (var key in Hypothesis.Keys.Where(key => !newConfig.Groups.ContainsKey(key) && !diff.RemovededGroups.Contains(key)))
            {
                diff.RemovededGroups.Add(key);
            }
        }

        /// <summary>
        /// Keeps the current choice when it is untouched or has grown. Otherwise it pools the old
        /// free share, the shares of removed choices and the reductions of decreased ones, and
        /// redraws over inserted shares and growth. Example: old A 50 B 50, new A 30 B 50 C 20,
        /// current A: the free share is 0 and A gives 20, and ShouldIUpdate(50,30) moves two A
        /// holders in five. The pool of 20 goes wholly to C, so those holders get C.
        /// </summary>
        private void UpdateGroup(string modifiedGroup, HypothesisGroup newGroup, HypothesisGroup oldGroup)
        {
            var currentChoice = Hypothesis[modifiedGroup];
            var choicesDiff = ChoiceDiff.Diff(newGroup, oldGroup);
            LogUtil.Logger.Trace("choicediff : " + choicesDiff.ToIntentedJson());
            if (choicesDiff.UntouchedChoices.Any(untouched => currentChoice == untouched))
            {
                return;
            }
            LogUtil.Logger.Trace("entered untouched choice");
            var amountLeft = GetChoiceFreeAmount(oldGroup);
            foreach (var item in choicesDiff.RemovedChoices)
            {
                amountLeft += oldGroup.ChoicesMap[item].Percentage;
            }
            foreach (var item in choicesDiff.DecreasedChoices)
            {
                var oldChoice = oldGroup.ChoicesMap[item];
                var newChoice = newGroup.ChoicesMap[item];
                amountLeft += oldChoice.Percentage - newChoice.Percentage;
                // When the current choice shrank, the dice decide at once whether it is kept;
                // later pool items are not needed in that case.
                if (currentChoice == item && !Dice.ShouldIUpdate(oldChoice.Percentage, newChoice.Percentage))
                {
                    return;
                }
            }
            // Any slots that inserted and increased shares leave unfilled stay null, and a draw
            // landing on one stores null for the group.
            var diceConfig = new DiceConfig(amountLeft);
            foreach (var item in choicesDiff.InsertedChoices)
            {
                diceConfig.AddChoice(item, newGroup.ChoicesMap[item].Percentage);
            }
            foreach (var item in choicesDiff.IncreasedChoices)
            {
                // A current choice whose share grew is always kept.
                if (currentChoice == item)
                {
                    return;
                }
                var oldChoice = oldGroup.ChoicesMap[item];
                var newChoice = newGroup.ChoicesMap[item];
                var percentageToBeReserved = newChoice.Percentage - oldChoice.Percentage;
                diceConfig.AddChoice(item, percentageToBeReserved);
            }
            var chosen = Dice.Roll(diceConfig);
            Hypothesis[modifiedGroup] = chosen;
        }

        /// <summary>
        /// Returns the share no choice claims: choices A 30 and B 50 leave 100 − 80 = 20.
        /// </summary>
        private static int GetChoiceFreeAmount(HypothesisGroup group)
        {
            var amountLeft = 100;
            foreach (var choice in group.Choices)
            {
                amountLeft -= choice.Percentage;
            }

            return amountLeft;
        }

        /// <summary>
        /// Each inserted group gets a fresh draw over 100 slots laid out in choice order, e.g. A 30
        /// and B 70 fill slots 0–29 and 30–99; a group summing under 100 can draw null.
        /// </summary>
        private void InsertGroups(List<string> insertedGroups, HypothesisConfiguration hypothesisConfig)
        {
            foreach (var insertedGroup in insertedGroups)
            {
                var diceConfig = new DiceConfig(100); // the remaining amount must be 100
                foreach (var item in hypothesisConfig.Groups[insertedGroup].Choices)
                {
                    diceConfig.AddChoice(item.Name, item.Percentage);
                }

                var chosen = Dice.Roll(diceConfig);
                Hypothesis[insertedGroup] = chosen;
            }
        }

        /// <summary>
        /// Null names and groups that were never assigned are skipped.
        /// </summary>
        private void RemoveGroups(List<string> removedGroups)
        {
            foreach (var removedGroup in removedGroups)
            {
                if (removedGroup != null && Hypothesis.ContainsKey(removedGroup))
                {
                    Hypothesis.Remove(removedGroup);
                }
            }
        }

        /// <summary>
        /// Stops the update loop by setting the flag, then signalling so that a waiting thread
        /// wakes, sees the flag and exits; a pass already running finishes first.
        /// </summary>
        public void Dispose()
        {
            _exit = true;
            FilterDataSource.OnDataSourceChanged -= OnFilterDataSourceChanged;
            _updateEvent?.Set();
        }
    }
}
