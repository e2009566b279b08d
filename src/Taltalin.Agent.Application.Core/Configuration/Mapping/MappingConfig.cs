using Taltalin.Agent.Infrastructure.Dataflow;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Taltalin.Agent.Application.Core.Configuration.Mapping
{
    /// <summary>
    /// An implementation of IMappingConfig which allows setting/getting the configuration in code as well as serializes/deserializes it from/to XML
    /// </summary>
    [XmlRoot]
    public class MappingConfig : IMappingConfig
    {
        /// <summary>
        /// The mappings between raw input and the output format.
        /// </summary>
        [XmlArray]
        public List<Infrastructure.Dataflow.MessageBuilder.Mapping> Mappings { get; set; }

        /// <summary>
        /// Loads the configuration from the XML file and sets the property values in this class to it.
        /// </summary>
        /// <param name="filePath">Path to the XML file</param>
        /// <returns>True, if the file could be loaded successfully</returns>
        public bool Load(string filePath)
        {
            // Load replaces Mappings wholesale; a missing file or malformed XML throws rather than
            // returning false.
            MappingConfig configuration = null;

            using (var xmlReader = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                var serializerObj = new XmlSerializer(typeof(MappingConfig));
                configuration = serializerObj.Deserialize(xmlReader) as MappingConfig;
            }

            if (configuration != null)
            {
                // The list comes from the deserialised instance and is not copied into a new one.
                this.Mappings = configuration.Mappings;

                return true;
            }

            return false;
        }
    }
}
