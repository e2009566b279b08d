/*
 * Client settings contract: server address, credentials, instance identifier, an active flag and a
 * core-relative filesystem-task flag are read-only, while proxy, forbidden tasks and logger can be
 * set.
 */
namespace OtaClient.Service.Interfaces
{
    using Taltalin.Agent.Extensibility.CommonPluginHelpers.AppSettings;

    public interface IOtaClientOptions
    {
        Proxy Proxy { get; set; }

        bool IsActive { get; }

        string ServerUrl { get; }

        string Username { get; }

        string Password { get; }

        string InstanceIdentifier { get; }

        string ForbiddenTasks { get; set; }

        bool EnsureAllFilesystemTasksAreCoreRelative { get; }

        Logger Logger { get; set; }
    }
}
