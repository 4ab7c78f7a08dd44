using System;
using System.Linq;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.ContractHandler.DeviceInfo.Contract
{
  /// <summary>
  /// Default JsonObject mode writes every public property, and null strings go out as null rather
  /// than being left out. The JsonProperty names are the wire format: renaming a C# property is
  /// harmless, but changing an attribute string breaks readers. BiosDate is held as a raw string
  /// and is never parsed here.
  /// </summary>
  [JsonObject()]
  public sealed class BiosInfo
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
    /// Gets or sets the BiosVersion.
    /// </summary>
    /// <value>
    /// The BiosVersion .
    /// </value>
    [JsonProperty("biosVersion")]
    public string BiosVersion { get; set; }

    /// <summary>
    /// Gets or sets the BiosDate.
    /// </summary>
    /// <value>
    /// The BiosDate .
    /// </value>
    [JsonProperty("biosDate")]
    public string BiosDate { get; set; }

    /// <summary>
    /// Gets or sets the EcVersion.
    /// </summary>
    /// <value>
    /// The EcVersion .
    /// </value>
    [JsonProperty("ecVersion")]
    public string EcVersion { get; set; }

    /// <summary>
    /// Gets or sets the Family.
    /// </summary>
    /// <value>
    /// The Family .
    /// </value>
    [JsonProperty("family")]
    public string Family { get; set; }

    /// <summary>
    /// Gets or sets the Sku.
    /// </summary>
    /// <value>
    /// The Sku .
    /// </value>
    [JsonProperty("sku")]
    public string Sku { get; set; }

    /// <summary>
    /// Gets or sets the EnclosureType.
    /// </summary>
    /// <value>
    /// The EnclosureType .
    /// </value>
    [JsonProperty("enclosureType")]
    public string EnclosureType { get; set; }

    /// <summary>
    /// Gets or sets the Mtm.
    /// </summary>
    /// <value>
    /// The Mtm .
    /// </value>
    [JsonProperty("mtm")]
    public string Mtm { get; set; }

    /// <summary>
    /// Gets or sets the Mt.
    /// </summary>
    /// <value>
    /// The Mt .
    /// </value>
    [JsonProperty("mt")]
    public string Mt { get; set; }

    /// <summary>
    /// Gets or sets the Brand.
    /// </summary>
    /// <value>
    /// The Brand .
    /// </value>
    [JsonProperty("brand")]
    public string Brand { get; set; }

    /// <summary>
    /// Gets or sets the SubBrand.
    /// </summary>
    /// <value>
    /// The SubBrand .
    /// </value>
    [JsonProperty("subBrand")]
    public string SubBrand { get; set; }

    /// <summary>
    /// Gets or sets the SerialNumber.
    /// </summary>
    /// <value>
    /// The SerialNumber .
    /// </value>
    [JsonProperty("serialNumber")]
    public string SerialNumber { get; set; }

    /// <summary>
    /// Convert object to Json string
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
      // Same output as ToJson, so logging this object writes the full JSON, serial number
      // included.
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
    public static BiosInfo FromJson(string jsonPayload)
    {
      // Keys missing from the payload leave their properties null, and unknown keys are ignored. A
      // payload of JSON null returns null rather than an instance.
      return JsonConvert.DeserializeObject<BiosInfo>(jsonPayload);
    }

    #endregion

  }

}
