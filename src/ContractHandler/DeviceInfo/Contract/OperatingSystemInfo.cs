using System;
using System.Linq;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.ContractHandler.DeviceInfo.Contract
{
  /// <summary>
  /// Bitness and FirstRunDate are kept as strings, so this class never parses a number or a date.
  /// IsSMode is written under the exact key "isSmode" with a lowercase m. Newtonsoft also matches
  /// that key case-insensitively when reading.
  /// </summary>
  [JsonObject()]
  public sealed class OperatingSystemInfo
  {
        #region members

        /// <summary>
        /// Gets or sets the Sku.
        /// </summary>
        /// <value>
        /// The Sku .
        /// </value>
        [JsonProperty("sku")]
        public string Sku { get; set; }

        /// <summary>
        /// Gets or sets the Name.
        /// </summary>
        /// <value>
        /// The Name .
        /// </value>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the Version.
        /// </summary>
        /// <value>
        /// The Version .
        /// </value>
        [JsonProperty("version")]
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the Bitness.
        /// </summary>
        /// <value>
        /// The Bitness .
        /// </value>
        [JsonProperty("bitness")]
        public string Bitness { get; set; }

        /// <summary>
        /// Gets or sets the FirstRunDate.
        /// </summary>
        /// <value>
        /// The FirstRunDate .
        /// </value>
        [JsonProperty("firstRunDate")]
        public string FirstRunDate { get; set; }

        /// <summary>
        /// Gets or sets the Geo.
        /// </summary>
        /// <value>
        /// The Geo .
        /// </value>
        [JsonProperty("geo")]
        public string Geo { get; set; }

        /// <summary>
        /// Gets or sets the Locale.
        /// </summary>
        /// <value>
        /// The Locale .
        /// </value>
        [JsonProperty("locale")]
        public string Locale { get; set; }

        /// <summary>
        /// Gets or sets the IsSMode.
        /// </summary>
        /// <value>
        /// The IsSMode .
        /// </value>
        [JsonProperty("isSmode")]
        public bool IsSMode { get; set; }

        #endregion

        /// <summary>
        /// Convert object to Json string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
    {
      // Identical to ToJson.
      return JsonConvert.SerializeObject(this);
    }

    /// <summary>
    /// Convert to Json string
    /// </summary>
    /// <returns></returns>
    public string ToJson()
    {
      return JsonConvert.SerializeObject(this);
    }

    /// <summary>
    /// Convert from json stirng to object
    /// </summary>
    /// <param name="jsonPayload"></param>
    /// <returns></returns>
    public static OperatingSystemInfo FromJson(string jsonPayload)
    {
      // A missing isSmode key reads as false, which is the same as a device reported as not in S
      // mode. Missing strings stay null.
      return JsonConvert.DeserializeObject<OperatingSystemInfo>(jsonPayload);
    }

  }
}
