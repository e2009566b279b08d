/*
 * Two string settings, FilePath and FileName, each taken from a child element of its name.
 */
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.OpcUa.Configuration.AppSettings
{
    public class Mappings
    {
        [XmlElement]
        public string FilePath { get; set; }

        [XmlElement]
        public string FileName { get; set; }
    }
}
