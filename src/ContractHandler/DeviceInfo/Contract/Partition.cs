using System;
using System.Linq;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.ContractHandler.DeviceInfo.Contract
{
  /// <summary>
  /// Sizes are longs in bytes. A 512 GB drive is 512000000000 bytes, far past the int range.
  /// Nothing ties AvaliableSize to SizeInBytes or checks the form of DriveLetter.
  /// </summary>
  [JsonObject()]
  public sealed class Partition
  {
    #region members

    /// <summary>
    /// Gets or sets the DriveLetter.
    /// </summary>
    /// <value>
    /// The DriveLetter .
    /// </value>
    [JsonProperty("driveLetter")]
    public string DriveLetter { get; set; }

    /// <summary>
    /// Gets or sets the SizeInBytes.
    /// </summary>
    /// <value>
    /// The SizeInBytes .
    /// </value>
    [JsonProperty("sizeInBytes")]
    public long SizeInBytes { get; set; }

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
    public static Partition FromJson(string jsonPayload)
    {
      // Missing size keys read as 0, and a missing driveLetter reads as null.
      return JsonConvert.DeserializeObject<Partition>(jsonPayload);
    }
  }
}
