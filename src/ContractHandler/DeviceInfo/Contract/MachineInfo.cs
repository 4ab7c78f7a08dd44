using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.ContractHandler.DeviceInfo.Contract
{
  /// <summary>
  /// Sent as one nested JSON object: bios, cpu and os embed the other contract classes through
  /// their own JsonProperty names, not through their ToJson methods. The memory list goes under the
  /// key "memorys" while the property is Memories, and readers match on the key.
  /// </summary>
  [JsonObject()]
  public sealed class MachineInfo
  {
    #region members

    /// <summary>
    /// Gets or sets the IsGaming.
    /// </summary>
    /// <value>
    /// The IsGaming .
    /// </value>
    [JsonProperty("isGaming")]
    public bool IsGaming { get; set; }

    /// <summary>
    /// Gets or sets the DeviceId.
    /// </summary>
    /// <value>
    /// The DeviceId .
    /// </value>
    [JsonProperty("deviceId")]
    public string DeviceId { get; set; }

    /// <summary>
    /// Gets or sets the Bios.
    /// </summary>
    /// <value>
    /// The Bios .
    /// </value>
    [JsonProperty("bios")]
    public BiosInfo Bios { get; set; }

    /// <summary>
    /// Gets or sets the Cpu.
    /// </summary>
    /// <value>
    /// The Cpu .
    /// </value>
    [JsonProperty("cpu")]
    public CPUInfo Cpu { get; set; }

    /// <summary>
    /// Gets or sets the Os.
    /// </summary>
    /// <value>
    /// The Os .
    /// </value>
    [JsonProperty("os")]
    public OperatingSystemInfo Os { get; set; }

    /// <summary>
    /// Gets or sets the Memories.
    /// </summary>
    /// <value>
    /// The Memories .
    /// </value>
    [JsonProperty("memorys")]
    public IList<MemoryInfo> Memories { get; set; }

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
    public static MachineInfo FromJson(string jsonPayload)
    {
      // Absent nested objects stay null. isGaming defaults to false, so false cannot be told apart
      // from a missing key.
      return JsonConvert.DeserializeObject<MachineInfo>(jsonPayload);
    }
  }
}
