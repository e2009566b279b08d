/*
 * Root of the mapping XML: a Mappings wrapper holding one Mapping element per entry.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.OpcUa.Configuration.Mapping
{
    [XmlRoot]
    public class MappingConfig : IMappingConfig
    {
        [XmlArray]
        public List<Mapping> Mappings { get; set; }

        /// <summary>
        /// Returns a new deserialized object instead of filling this one; a missing file or
        /// malformed XML throws.
        /// </summary>
        public IMappingConfig Load(string filePath)
        {
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                var serializer = new XmlSerializer(typeof(MappingConfig));
                return serializer.Deserialize(fileStream) as MappingConfig;
            }
        }
    }
}
