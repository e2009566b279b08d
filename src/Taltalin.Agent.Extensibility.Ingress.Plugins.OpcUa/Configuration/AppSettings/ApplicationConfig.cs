/*
 * Carries two string settings, FilePath and FileName, read from child elements named after each
 * property.
 */
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.OpcUa.Configuration.AppSettings
{
    public class ApplicationConfig
    {
        [XmlElement]
        public string FilePath { get; set; }

        [XmlElement]
        public string FileName { get; set; }
    }
}
