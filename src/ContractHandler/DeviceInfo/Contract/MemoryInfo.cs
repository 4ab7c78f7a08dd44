using System;
using System.Linq;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.ContractHandler.DeviceInfo.Contract
{
  /// <summary>
  /// SizeInBytes is a long count of bytes. A 16 GiB module is 17179869184, which would not fit an
  /// int (max 2147483647).
  /// </summary>
  [JsonObject()]
  public sealed class MemoryInfo
  {
    #region members

    /// <summary>
    /// Gets or sets the Type.
    /// </summary>
    /// <value>
    /// The Type .
    /// </value>
    [JsonProperty("type")]
    public string Type { get; set; }

    /// <summary>
    /// Gets or sets the SizeInBytes.
    /// </summary>
    /// <value>
    /// The SizeInBytes .
    /// </value>
    [JsonProperty("sizeInBytes")]
    public long SizeInBytes { get; set; }

    /// <summary>
    /// Gets or sets the SerialNumber.
    /// </summary>
    /// <value>
    /// The SerialNumber .
    /// </value>
    [JsonProperty("serialNumber")]
    public string SerialNumber { get; set; }

    #endregion

    /// <summary>
    /// Convert object to Json string
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
      // Same JSON as ToJson, serial number included.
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
    public static MemoryInfo FromJson(string jsonPayload)
    {
      // A missing sizeInBytes reads as 0, the same as a reported zero-size module.
      return JsonConvert.DeserializeObject<MemoryInfo>(jsonPayload);
    }
  }
}
