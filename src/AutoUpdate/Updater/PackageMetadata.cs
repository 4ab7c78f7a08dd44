/*
 * XML-serializable list of assemblies, each carried as Name and Hash attributes, with reading and
 * writing inherited from the generic Serialization base.
 */
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.AutoUpdate.Updater
{
    public class PackageMetadata : Serialization<PackageMetadata>
    {
        public Assembly[] Assemblies
        {
            get;
            set;
        }

        public class Assembly
        {
            [XmlAttribute]
            public string Name { get; set; }

            [XmlAttribute]
            public string Hash { get; set; }
        }
    }
}
