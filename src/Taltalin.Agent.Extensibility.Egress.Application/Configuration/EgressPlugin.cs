using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Egress.Application.Configuration
{
    /// <summary>
    /// One egress plugin of the agent's settings: the DLL, the type to create and its configuration file.
    /// </summary>
    public class EgressPlugin
    {
        [XmlElement]
        public string Name { get; set; }

        [XmlElement]
        public string FilePath { get; set; }

        [XmlElement]
        public string TypeName { get; set; }

        [XmlElement]
        public string ConfigurationFile { get; set; }
    }
}
