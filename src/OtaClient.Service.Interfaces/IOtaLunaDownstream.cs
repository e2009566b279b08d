/*
 * Contract through which the client reaches its host: client options, service name, version, core,
 * settings and logs locations, settings version stamps and event definitions path, plus shutdown
 * and agent manager stop and start.
 */
namespace OtaClient.Service.Interfaces
{
    using System;
    using System.IO;
    using System.Threading.Tasks;

    public interface IOtaLunaDownstream
    {
        IOtaClientOptions OtaClientOptions { get; }

        string ServiceName { get; }

        string LunaVersion { get; }

        DirectoryInfo CoreDirectory { get; }

        string AppSettingsFileDirectoryPath { get; }

        string LogsDirectoryPath { get; }

        Task Shutdown();

        DateTime? AppSettingsVersion { get; }

        DateTime? OtaSettingsVersion { get; }

        Task StopAgentManager();

        Task StartAgentManager();

        string EventDefinitionsFilePath { get; }
    }
}
