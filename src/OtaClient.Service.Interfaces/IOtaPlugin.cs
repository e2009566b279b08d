/*
 * Contract for a plugin with name, type, version, its file, configuration and mapping files with
 * nullable UTC write times, start and stop calls, and a StateChanged event.
 */
namespace OtaClient.Service.Interfaces
{
    using static Taltalin.Agent.Application.Core.Enums;
    using System;
    using System.IO;
    using System.Threading.Tasks;

    /// <summary>
    /// Handlers receive the sender plugin, the new state and an optional message that defaults to
    /// null.
    /// </summary>
    public delegate Task StateChangedDelegate(IOtaPlugin sender, string state, string stateMessage = null);

    public interface IOtaPlugin
    {
        string Name { get; }

        FileInfo FilePath { get; }

        FileInfo ConfigurationFile { get; }

        FileInfo MappingFile { get; }

        PluginType Type { get; }

        string Version { get; }

        DateTime? ConfigurationFileLastWriteUtc { get; }

        DateTime? MappingFileLastWriteUtc { get; }

        event StateChangedDelegate StateChanged;

        Task StartAsync();

        Task StopAsync();
    }
}
