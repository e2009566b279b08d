using Taltalin.Agent.Infrastructure.Dataflow;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Taltalin.Agent.Application.Core.Configuration.Mapping
{
    /// <summary>
    /// The configuration of all mappings
    /// </summary>
    public interface IMappingConfig
    {
        /// <summary>
        /// The mappings between raw input and the output format.
        /// </summary>
        [XmlArray]
        List<Infrastructure.Dataflow.MessageBuilder.Mapping> Mappings { get; set; }

        /// <summary>
        /// Loads the configuration from the XML file and sets the property values in this class to it.
        /// </summary>
        /// <param name="filePath">Path to the XML file</param>
        /// <returns>True, if the file could be loaded successfully</returns>
        bool Load(string filePath);
    }
}
