/*
 * Contract for the side the client drives: a run loop bound to a cancellation token, plugin
 * registration, lookup and removal, plugin state queries singly or together, overall, per-plugin
 * and server key-value state updates, and an agent-manager-initialized hook.
 */
namespace OtaClient.Service.Interfaces
{
    using DTOs.Tasks.LunaPlugin;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IOtaLunaUpstream
    {
        Task RunAsync(CancellationToken cancellation);

        Task RegisterPlugin(IOtaPlugin plugin);

        Task UnregisterPlugins();

        IOtaPlugin GetPluginByName(string pluginName);

        List<IOtaPlugin> GetPlugins();

        Task<PluginState> GetPluginState(string pluginName);

        Task<List<PluginState>> GetPluginStates();

        Task OnAgentManagerInitialized();

        Task UpdateState(string state,string stateMessage);

        Task UpdatePluginState(string name, string state, string stateDescription);

        Task UpdateServerState(string key, string value);
    }
}
