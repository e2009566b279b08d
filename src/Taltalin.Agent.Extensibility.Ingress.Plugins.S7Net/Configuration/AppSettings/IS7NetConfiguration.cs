/*
 * Contract for the plugin settings, grouping the mapping file location, PLC connection, Logger,
 * DataConnections and a DummyTest flag; Load returns a configuration read from a file.
 */
using Taltalin.Agent.Extensibility.CommonPluginHelpers.AppSettings;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Configuration.AppSettings
{
    public interface IS7NetConfiguration
    {
        #region Getter

        Mappings Mappings { get; set; }

        PlcConfig Plc { get; set; }

        Logger Logger { get; set; }

        DataConnections DataConnections { get; set; }

        bool DummyTest { get; set; }

        #endregion

        IS7NetConfiguration Load(string filePath);
    }
}
