/*
 * Keeps a three-field settings object (custom tags, segment, SMB role) in a JSON file under the
 * local application data folder, mirrors it into registry string values, and holds the last
 * written or read copy in memory. One shared instance serves every caller, and both UpdateConfig
 * and GetConfig run under the same lock inside an ImpersonateHelper scope. An update fills its
 * null fields from the cached copy and writes the file and registry only when the indented JSON
 * changes. A read goes to disk only when the resolved file path differs from the path last used,
 * so the first read after start always loads the file.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using System;
using System.IO;

namespace Evritra.VantageService.ContractHandler.CustomerInfo.SelfSelect
{
    /// <summary>
    /// Each field is a nullable string; UpdateConfig treats null as "not supplied" and keeps the
    /// cached value, while an empty string is a real value that overwrites it.
    /// </summary>
    class SelfSelectConfig : Serialization<SelfSelectConfig>
    {
        [Newtonsoft.Json.JsonProperty("customtags")]
        public string CustomTags { get; set; }

        [Newtonsoft.Json.JsonProperty("segment")]
        public string Segment { get; set; }

        [Newtonsoft.Json.JsonProperty("smbRole")]
        public string SMBRole { get; set; }
    }

    class SelfSelectAgent
    {
        private SelfSelectAgent()
        {
        }

        /// <summary>
        /// Returns the single instance created when the type is initialised; the private
        /// constructor prevents any other.
        /// </summary>
        public static SelfSelectAgent GetInstance()
        {
            return Instance;
        }

        /// <summary>
        /// Returns true only when changed content was written; it returns false when the merged
        /// config equals the cache, when the file has no parent directory, or when parsing or file
        /// IO throws.
        /// </summary>
        public bool UpdateConfig(string configPayload)
        {
            try
            {
                lock (_locker)
                {
                    using (var holder = new ImpersonateHelper())
                    {
                        // If the payload parses to null, the property reads below throw, and the
                        // method logs and returns false.
                        var newConfig = SelfSelectConfig.FromJson(configPayload);

                        // targetConfig and newConfig are the same object, so the merge fills in
                        // the parsed instance itself.
                        var targetConfig = newConfig;
                        var cfgFilePath = GetConfigFilePath();
                        var cfgFolder = new FileInfo(cfgFilePath).Directory;
                        if (cfgFolder != null)
                        {
                            if (!Directory.Exists(cfgFolder.FullName))
                            {
                                Directory.CreateDirectory(cfgFolder.FullName);
                            }

                            //if exiting data was not changed for segment, merge current settings
                            if (targetConfig.CustomTags == null)
                            {
                                // Example: cache {segment "A", smbRole "B", tags "T"} and payload
                                // {"segment":"C"} merge to {segment "C", smbRole "B", tags "T"}.
                                // Before any GetConfig or successful update the cache is null, so
                                // missing fields stay null instead of coming from the file.
                                targetConfig.CustomTags = _cachedConfig?.CustomTags;
                            }

                            if (newConfig.SMBRole == null)
                            {
                                targetConfig.SMBRole = _cachedConfig?.SMBRole;
                            }

                            if (newConfig.Segment == null)
                            {
                                targetConfig.Segment = _cachedConfig?.Segment;
                            }

                            // Compares serialized text; a null cache gives null on the right, so
                            // the first update always writes.
                            if (targetConfig.ToIntentedJson() != _cachedConfig?.ToIntentedJson())
                            {
                                File.WriteAllText(cfgFilePath, targetConfig.ToIntentedJson());
                                _cachedConfig = targetConfig;
                                // Recording the path lets the next GetConfig return this object
                                // without rereading the file.
                                _lastCfgFilePath = cfgFilePath;
                                // Runs after the file write; registry errors are only logged, so
                                // they never change the true result.
                                SaveConfigToRegistry(targetConfig);
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn("Exception while saving configModel, " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns the shared cached instance itself, so a caller that changes it also changes the
        /// cache. On any read or parse failure the cache becomes an empty config.
        /// </summary>
        public SelfSelectConfig GetConfig()
        {
            lock (_locker)
            {
                try
                {
                    using (var holder = new ImpersonateHelper())
                    {
                        var cfgFilePath = GetConfigFilePath();

                        // _lastCfgFilePath starts empty and the built path never is, so the first
                        // call always reads the file; after that the file is reread only if the
                        // resolved folder changes.
                        if (!_lastCfgFilePath.Equals(cfgFilePath))
                        {
                            _cachedConfig = SelfSelectConfig.FromJson(System.IO.File.ReadAllText(cfgFilePath));
                            _lastCfgFilePath = cfgFilePath;
                        }
                    }
                }
                catch (Exception e)
                {
                    // _lastCfgFilePath is left unchanged here, so the next call tries the file
                    // again.
                    _cachedConfig = new SelfSelectConfig();
                    LogUtil.Logger.Warn("Exception while GetConfig. ErrMsg: " + e.Message);
                }
            }
            return _cachedConfig;
        }

        private void SaveConfigToRegistry(SelfSelectConfig config)
        {
            try
            {
                var regHelper = new RegistryHelper();
                // Values go under this current-user key as strings, and null fields are stored as
                // empty strings.
                var keyPath = @"HKEY_CURRENT_USER\Software\WOW6432Node\Evritra\VantageService";
                var key_segment = @"Segment";
                var key_smbrole = @"SMBRole";
                var key_tags = @"CustomTags";

                regHelper.WriteValue(keyPath, key_segment, config.Segment ?? "", false, RegistryValueType.String);
                regHelper.WriteValue(keyPath, key_smbrole, config.SMBRole ?? "", false, RegistryValueType.String);
                regHelper.WriteValue(keyPath, key_tags, config.CustomTags ?? "", false, RegistryValueType.String);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Exception while SaveConfigToRegistry. ErrMsg: " + e.Message);
            }
        }

        private string GetConfigFilePath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                                @"\Lenovo\Vantage\SystemData\SelfSelect\selfselect.config";
        }

        private readonly object _locker = new object();
        private SelfSelectConfig _cachedConfig;
        private string _lastCfgFilePath = string.Empty;
        private static readonly SelfSelectAgent Instance = new SelfSelectAgent();
    }
}
