/*
 * Exposes device tags and user tags as two separate string-to-string maps.
 */
using System.Collections.Generic;

namespace Evritra.VantageService.ContractHandler.DeviceFilter
{
    internal interface IDeviceTagAgent
    {
        Dictionary<string, string> DeviceTags { get; }

        Dictionary<string, string> UserTags { get; }
    }
}
