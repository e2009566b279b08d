using System.Collections.Generic;

namespace Taltalin.Agent.Extensibility.CommonPluginHelpers.Mapper.Mapping
{
    public interface IMappingConfig
    {
        /// <summary>
        /// Each entry yields at least one message per translated group.
        /// </summary>
        List<Mapping> Mappings { get; set; }

        /// <summary>
        /// Load the configuration into the object.
        /// </summary>
        /// <param name="filePath">XML configuration as IMapping class</param>
        IMappingConfig Load(string filePath);
    }
}
