/*
 * Location of a mappings file, given as a directory path and a file name.
 */
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Egress.Plugins.Mqtt.Configuration.AppSettings
{
    public class Mappings
    {
        [XmlElement]
        public string FilePath { get; set; }
        [XmlElement]
        public string FileName { get; set; }
    }
}
