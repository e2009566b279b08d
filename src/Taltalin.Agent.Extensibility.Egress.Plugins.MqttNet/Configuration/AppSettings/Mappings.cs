/*
 * XML-bound location, as a folder path and a file name, for the mappings file.
 */
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Egress.Plugins.MqttNet.Configuration.AppSettings
{
    public class Mappings
    {
        [XmlElement]
        public string FilePath { get; set; }

        [XmlElement]
        public string FileName { get; set; }
    }
}
