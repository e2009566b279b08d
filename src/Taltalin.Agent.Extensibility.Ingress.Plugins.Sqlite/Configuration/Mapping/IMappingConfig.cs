/*
 * Contract for a list of Mapping entries plus a Load method that takes a file path and returns
 * this interface.
 */
using System.Collections.Generic;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Configuration.Mapping;

public interface IMappingConfig
{
    List<Mapping> Mappings { get; set; }
    IMappingConfig Load(string filePath);
}
