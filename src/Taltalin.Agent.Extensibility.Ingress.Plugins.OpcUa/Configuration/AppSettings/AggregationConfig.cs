/*
 * Holds the aggregated values, each an AggregatedValue element, and loads them from an XML file.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.OpcUa.Configuration.AppSettings
{
    public class AggregationConfig : IAggregationConfig
    {
        [XmlArray]
        [XmlArrayItem("AggregatedValue")]
        public List<AggregatedValue> AggregatedValues { get; set; }

        /// <summary>
        /// Returns a new instance deserialized from the file instead of filling this one; a missing
        /// file or malformed XML throws.
        /// </summary>
        public IAggregationConfig Load(string filePath)
        {
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                var serializer = new XmlSerializer(typeof(AggregationConfig));
                return serializer.Deserialize(fileStream) as AggregationConfig;
            }
        }
    }
}
