/*
 * Contract grouping four settings sections (mappings, SQLite server, logger and data connections)
 * with a Load method that takes a file path and returns the configuration interface.
 */
using Taltalin.Agent.Extensibility.CommonPluginHelpers.AppSettings;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Configuration.AppSettings;

public interface ISqliteConfiguration
{
    Mappings Mappings { get; set; }
    SqliteServer SqliteServer { get; set; }
    Logger Logger { get; set; }
    DataConnections DataConnections { get; set; }
    ISqliteConfiguration Load(string filePath);
}
