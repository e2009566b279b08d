/*
 * Contract for a configuration holding a list of Table entries, with an Init method that takes a
 * file path.
 */
using System.Collections.Generic;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Configuration.AppSettings
{
    public interface IDataConnectionsConfig
    {
        List<Table> Datas { get; set; }
        /// <summary>
        /// Returns the interface type, so a caller can use the result directly.
        /// </summary>
        IDataConnectionsConfig Init(string filePath);
    }
}
