using System;
using System.Linq;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.ContractHandler.DeviceInfo.Contract
{
  /// <summary>
  /// All four values are strings, AddressWidth included, so it is written quoted, for example
  /// "addressWidth":"64", and callers compare text rather than numbers.
  /// </summary>
  [JsonObject()]
  public sealed class CPUInfo
  {
    #region members

    /// <summary>
    /// Gets or sets the Name.
    /// </summary>
    /// <value>
    /// The Name .
    /// </value>
    [JsonProperty("name")]
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the Vendor.
    /// </summary>
    /// <value>
    /// The Vendor .
    /// </value>
    [JsonProperty("vendor")]
    public string Vendor { get; set; }

    /// <summary>
    /// Gets or sets the Type.
    /// </summary>
    /// <value>
    /// The Type .
    /// </value>
    [JsonProperty("type")]
    public string Type { get; set; }

    /// <summary>
    /// Gets or sets the AddressWidth.
    /// </summary>
    /// <value>
    /// The AddressWidth .
    /// </value>
    [JsonProperty("addressWidth")]
    public string AddressWidth { get; set; }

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
    public static CPUInfo FromJson(string jsonPayload)
    {
      // Missing keys leave properties null. A number sent for addressWidth is read into its string
      // form.
      return JsonConvert.DeserializeObject<CPUInfo>(jsonPayload);
    }
  }
}
