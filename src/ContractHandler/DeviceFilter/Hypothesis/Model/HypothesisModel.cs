/*
 * Shape of the saved JSON file: the chosen choice for each group, the raw configuration XML it
 * came from, and the ETag and Last-Modified values from the last download.
 */
using System.Collections.Generic;
using Evritra.VantageService.Utilities;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis.Model
{
    public class HypothesisModel : SerializeUtil.Serialization<HypothesisModel>
    {
        public Dictionary<string, string> Choiceses { get; set; }
        public string LastUpdateTime { get; set; }
        public string Etag { get; set; }
        public string CurrentConfiguration { get; set; }
    }
}
