/*
 * Describes one aggregation entry read from XML: a data point name, a list of aggregator types
 * with each written as a Type element, and a window size number.
 */
using Extensibility.CommonPluginHelpers;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.OpcUa.Configuration.AppSettings
{
    public class AggregatedValue
    {
        [XmlElement]
        public string DataPointName { get; set; }

        [XmlArray]
        [XmlArrayItem("Type")]
        public List<MovingAggregatorType> AggregatorTypes { get; set; }
        
        [XmlElement]
        public int WindowSizeNumber { get; set; }
    }
}
