using System.Collections.Generic;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Configuration.Mapping
{
    /// <summary>
    /// Contract for loading mapping entries; Load returns the loaded instance.
    /// </summary>
    public interface IMappingConfig
    {
        List<Mapping> Mappings { get; set; }
        IMappingConfig Load(string filePath);
    }
}
