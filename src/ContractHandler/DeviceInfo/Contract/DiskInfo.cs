using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.ContractHandler.DeviceInfo.Contract
{
  /// <summary>
  /// Wraps the disk list under a "disks" key, so the payload is an object, not a bare array.
  /// </summary>
  [JsonObject()]
  public sealed class DiskInfo
  {
    #region members

    /// <summary>
    /// Gets or sets the Disks.
    /// </summary>
    /// <value>
    /// The Disks .
    /// </value>
    [JsonProperty("disks")]
    public IList<PhysicalDisk> Disks { get; set; }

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
    public static DiskInfo FromJson(string jsonPayload)
    {
      // A payload without "disks" gives a null Disks list, not an empty one, so check it before
      // iterating.
      return JsonConvert.DeserializeObject<DiskInfo>(jsonPayload);
    }
  }
}
