/*
 * Contract exposing a mapping list and a Load taking a file path.
 */
using System.Collections.Generic;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.OpcUa.Configuration.Mapping
{
    public interface IMappingConfig
    {
        List<Mapping> Mappings { get; set; }
        IMappingConfig Load(string filePath);
    }
}
