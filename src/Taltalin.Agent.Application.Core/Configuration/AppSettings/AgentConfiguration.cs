using Taltalin.Agent.Extensibility.Egress.Application.Configuration;
using Taltalin.Agent.Extensibility.Ingress.Application.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Taltalin.Agent.Application.Core.Configuration.AppSettings
{
    /// <summary>
    /// An implementation of IAgentConfiguration which allows setting/getting the configuration in code as well as serializes/deserializes it from/to XML
    /// </summary>
    [XmlRoot]
    public class AgentConfiguration : IAgentConfiguration
    {
        /// <summary>
        /// The configuration for the ingress plugins which are going to be instantiated
        /// </summary>
        [XmlArray]
        public IngressPlugins IngressPlugins { get; set; }

        /// <summary>
        /// The configuration for the egress plugins which are going to be instantiated
        /// </summary>
        [XmlArray]
        public EgressPlugins EgressPlugins { get; set; }

        /// <summary>
        /// The path to the file containing the mapping configuration
        /// </summary>
        [XmlElement]
        public Mappings Mappings { get; set; }

        /// <summary>
        /// The configration for the logger used in this application.
        /// </summary>
        [XmlElement]
        public Logger Logger { get; set; }

        /// <summary>
        /// The whole agent´s current operating mode - if it is running live or in an offline mode (won´t send anything out to the cloud)
        /// </summary>
        [XmlElement]
        public Mode Mode { get; set; }

        /// <summary>
        /// Loads the configuration from the XML file and sets the property values in this class to it.
        /// </summary>
        /// <param name="filePath">Path to the XML file</param>
        /// <returns>True, if the file could be loaded successfully</returns>
        public bool Load(string filePath)
        {
            // The whole file must deserialise before anything changes, so a failed load leaves
            // earlier values in place.
            IAgentConfiguration configuration = null;

            using (var xmlReader = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                var serializerObj = new XmlSerializer(typeof(AgentConfiguration));
                configuration = serializerObj.Deserialize(xmlReader) as AgentConfiguration;
            }

            if (configuration != null)
            {
                // Every section is overwritten, including with null when the XML omits it; callers
                // such as OtaManager dereference Logger and Mappings without checking.
                this.IngressPlugins = configuration.IngressPlugins;
                this.EgressPlugins = configuration.EgressPlugins;
                this.Mappings = configuration.Mappings;
                this.Logger = configuration.Logger;
                this.Mode = configuration.Mode;

                return true;
            }

            return false;
        }
    }
}
