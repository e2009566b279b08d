/*
 * Maps the top-level XML settings document onto properties and loads it with XmlSerializer. The
 * root element is named OpcUaConfiguration, and each property reads a child element of its own
 * name. The four nested objects each hold a FilePath and FileName pair.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.OpcUa.Configuration.AppSettings
{
    [XmlRoot]
    public class OpcUaConfiguration : IOpcUaConfiguration
    {
        [XmlElement]
        public ApplicationConfig ApplicationConfig { get; set; }

        [XmlElement]
        public Subscriptions Subscriptions { get; set; }

        [XmlElement]
        public Mappings Mappings { get; set; }

        [XmlElement]
        public Aggregations Aggregations { get; set; }

        [XmlElement]
        public string SessionName { get; set; }
        
        [XmlElement]
        public string UserName { get; set; }
        
        [XmlElement]
        public string Password { get; set; }
        
        [XmlElement]
        public string EndpointUrl { get; set; }
        
        [XmlElement]
        public CommonPluginHelpers.AppSettings.Logger Logger { get; set; }

        [XmlElement]
        public string VariableNameRegex { get; set; }

        [XmlElement]
        public string NodeIdRegex { get; set; }

        [XmlElement]
        public string MaxSecurityMode { get; set; }

        /// <summary>
        /// Read as a PreferredLocales element wrapping one Locale element per entry; if the wrapper
        /// is absent, the list stays null.
        /// </summary>
        [XmlArray]
        [XmlArrayItem("Locale")]
        public List<string> PreferredLocales { get; set; }

        [XmlElement]
        public uint SessionTimeout { get; set; }

        /// <summary>
        /// Deserializes into a fresh object and returns it, leaving this instance untouched; a
        /// missing file or malformed XML throws.
        /// </summary>
        public IOpcUaConfiguration Load(string filePath)
        {
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                var serializer = new XmlSerializer(typeof(OpcUaConfiguration));
                return serializer.Deserialize(fileStream) as OpcUaConfiguration;
            }
        }
    }
}
