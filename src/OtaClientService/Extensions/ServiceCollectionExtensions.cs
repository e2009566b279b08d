/*
 * Registers the client's services in a DI container: host, connection, upstream and options as
 * singletons, and each task processor as a transient concrete type.
 */
namespace OtaClientService.Extensions
{
    using Microsoft.Extensions.DependencyInjection;
    using OtaClient.Service.Interfaces;
    using OtaClientService.TaskProcessing;
    using OtaClientService.TaskProcessing.Security;

    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Returns the same collection, so further registrations can be chained.
        /// </summary>
        public static IServiceCollection AddOtaClientServices(this IServiceCollection services, IOtaLunaDownstream downstream, string appSettingsPath)
        {
            return services
                .AddSingleton<IOtaLunaDownstream>(downstream)
                .AddSingleton<IOtaClientConnection, OtaClientConnection>()
                .AddSingleton<IOtaLunaUpstream, OtaLunaUpstream>()
                .AddSingleton<IOtaClientOptions>(sp => downstream.OtaClientOptions)
                .AddTransient<LunaPluginTaskProcessor>()
                .AddTransient(s => new FileSystemTaskProcessor(s.GetService<DirectoryPermissionValidator>(), appSettingsPath))
                .AddTransient<OsInformationTaskProcessor>()
                .AddTransient<LunaAgentTaskProcessor>()
                .AddTransient<UpdateLunaTaskProcessor>()
                .AddTransient(s => new UtilitiesTaskProcessor(s.GetService<DirectoryPermissionValidator>(), s.GetService<IOtaLunaDownstream>(), appSettingsPath))
                .AddTransient<ReadLunaLogsAndPluginConfigurationsTaskProcessor>()
                .AddSingleton<DirectoryPermissionValidator>()
                ;
        }
    }
}
