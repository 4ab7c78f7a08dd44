/*
 * Defines the XML shape of add-in manifests and a small cache record. UpdateComponent carries a
 * component's identity as XML attributes, and AddinManifest adds its filter, contracts and event
 * subscriptions. A manifest is read from XML text through the shared Serialization base, and
 * WebResourceCache inherits the same JSON and XML conversions.
 */
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.Addin
{
    /// <summary>
    /// A component of the subscription: the service itself, or an add-in.
    /// </summary>
    public class UpdateComponent
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Version { get; set; }

        [XmlAttribute]
        public string File { get; set; }

        [XmlAttribute]
        public string Hash { get; set; }

        [XmlAttribute]
        public string ManifestHash { get; set; }
    }

    /// <summary>
    /// The root element is named AddinManifest, and it carries the inherited Name, Version, File,
    /// Hash and ManifestHash attributes.
    /// </summary>
    [XmlRoot(nameof(AddinManifest))]
    public class AddinManifest : UpdateComponent
    {
        /// <summary>
        /// Unlike its neighbours, Filter has no XmlAttribute, so it is read from a child element of
        /// the same name.
        /// </summary>
        public string Filter { get; set; }

        [XmlAttribute]
        public bool IsElevatedAddin { get; set; }

        /// <summary>
        /// Reads the form &lt;Contracts&gt;&lt;Contract Name="..."/&gt;&lt;/Contracts&gt;; an empty
        /// wrapper gives an empty array.
        /// </summary>
        [XmlArray]
        [XmlArrayItem("Contract")]
        public AddinContract[] Contracts { get; set; }

        [XmlArray]
        [XmlArrayItem("EventSubscription")]
        public EventSubscription[] EventSubscriptions { get; set; }

        /// <summary>
        /// Goes through Serialization.FromXml, so a manifest containing a DTD is rejected.
        /// </summary>
        public static AddinManifest FromXml(string xml)
        {
            return Serialization<AddinManifest>.FromXml(xml);
        }
    }

    public class AddinContract
    {
        [XmlAttribute]
        public string Name { get; set; }
    }
}

namespace Evritra.VantageService.Utilities
{
    /// <summary>
    /// Inherits FromJson, ToJson and ToXml; LastUpdateTime is kept as text, so no date format is
    /// enforced here.
    /// </summary>
    public class WebResourceCache : SerializeUtil.Serialization<WebResourceCache>
    {
        public string LastEtag { get; set; }

        public string LastUpdateTime { get; set; }

        public string CacheResource { get; set; }
    }
}

namespace Evritra.VantageService.Utilities.Interfaces
{
    /// <summary>
    /// The data a JSON-logic rule of the device filter reads.
    /// </summary>
    public interface IIxdevanFilterDataProvidor
    {
    }
}
