using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.ContractHandler.DeviceInfo.Contract
{
  /// <summary>
  /// The serial key is all lowercase, "serialnumber", unlike the "serialNumber" used by BiosInfo
  /// and MemoryInfo. Writers emit exactly this key, though Newtonsoft matches either case when
  /// reading. BusType, DriveType and DiskType are free text. Partitions nest full Partition
  /// objects, and the disk sizes are not checked against their sum.
  /// </summary>
  [JsonObject()]
  public sealed class PhysicalDisk
  {
    #region members

    /// <summary>
    /// Gets or sets the Manufacturer.
    /// </summary>
    /// <value>
    /// The Manufacturer .
    /// </value>
    [JsonProperty("manufacturer")]
    public string Manufacturer { get; set; }

    /// <summary>
    /// Gets or sets the Model.
    /// </summary>
    /// <value>
    /// The Model .
    /// </value>
    [JsonProperty("model")]
    public string Model { get; set; }

    /// <summary>
    /// Gets or sets the SerialNumber.
    /// </summary>
    /// <value>
    /// The SerialNumber .
    /// </value>
    [JsonProperty("serialnumber")]
    public string Serialnumber { get; set; }

    /// <summary>
    /// Gets or sets the BusType.
    /// </summary>
    /// <value>
    /// The BusType .
    /// </value>
    [JsonProperty("busType")]
    public string BusType { get; set; }

    /// <summary>
    /// Gets or sets the DriveType.
    /// </summary>
    /// <value>
    /// The DriveType .
    /// </value>
    [JsonProperty("driveType")]
    public string DriveType { get; set; }

    /// <summary>
    /// Gets or sets the DiskType.
    /// </summary>
    /// <value>
    /// The DiskType .
    /// </value>
    [JsonProperty("diskType")]
    public string DiskType { get; set; }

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

    /// <summary>
    /// Gets or sets the Partitions.
    /// </summary>
    /// <value>
    /// The Partitions .
    /// </value>
    [JsonProperty("partitions")]
    public IList<Partition> Partitions { get; set; }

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
    public static PhysicalDisk FromJson(string jsonPayload)
    {
      // A missing partitions key leaves a null list, not an empty one. Missing sizes read as 0.
      return JsonConvert.DeserializeObject<PhysicalDisk>(jsonPayload);
    }
  }
}
