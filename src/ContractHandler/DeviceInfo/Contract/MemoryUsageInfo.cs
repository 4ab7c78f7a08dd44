using System;
using System.Linq;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.ContractHandler.DeviceInfo.Contract
{
  /// <summary>
  /// Both sizes are longs in bytes. The JSON key is spelled "avaliableSize" and must stay that way
  /// to match readers. Nothing here keeps the available size at or below the total.
  /// </summary>
  [JsonObject()]
  public sealed class MemoryUsageInfo
  {
    #region members

    /// <summary>
    /// Gets or sets the TotalSizeInBytes.
    /// </summary>
    /// <value>
    /// The TotalSizeInBytes .
    /// </value>
    [JsonProperty("totalSizeInBytes")]
    public long TotalSizeInBytes { get; set; }

    /// <summary>
    /// Gets or sets the AvaliableSize.
    /// </summary>
    /// <value>
    /// The AvaliableSize .
    /// </value>
    [JsonProperty("avaliableSize")]
    public long AvaliableSize { get; set; }

    #endregion

    /// <summary>
    /// Convert object to Json string
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
      // Same JSON as ToJson.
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
    public static MemoryUsageInfo FromJson(string jsonPayload)
    {
      // Absent keys read as 0.
      return JsonConvert.DeserializeObject<MemoryUsageInfo>(jsonPayload);
    }
  }
}
