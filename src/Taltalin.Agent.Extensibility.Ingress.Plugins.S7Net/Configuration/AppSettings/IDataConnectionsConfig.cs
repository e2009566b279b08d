/*
 * Contract for loading Block entries from a file; Init returns the loaded object.
 */
using System.Collections.Generic;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Configuration.AppSettings
{
    public interface IDataConnectionsConfig
    {
        List<Block> Blocks { get; set; }

        IDataConnectionsConfig Init(string filePath);
    }
}
