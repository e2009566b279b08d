/*
 * Keeps a registry of plugins and their latest states for an OTA client and forwards plugin and
 * agent-manager state to the server through the client connection. Registering a plugin checks it,
 * stores it by name, records a "Registered" state and subscribes to its StateChanged event. Later
 * changes raised by the plugin then pass through PluginOnStateChanged into UpdatePluginState,
 * which stores a state snapshot and sends it. RunAsync adds the task processors to the connection
 * once and then runs it. Plugins and states live in two concurrent dictionaries keyed by plugin
 * name, and UnregisterPlugins empties both.
 */
namespace OtaClientService
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using DTOs.Tasks.LunaPlugin;


    using global::OTASignalRDTOs.State;

    using Microsoft.Extensions.DependencyInjection;

    using Newtonsoft.Json;

    using OtaClient.Service.Interfaces;

    using OtaClientService.TaskProcessing;

    using DTOs.RestAPI;

    ///<inheritdoc cref="IOtaLunaUpstream"/>
    public class OtaLunaUpstream : IOtaLunaUpstream
    {
        /// <summary>
        /// Used only by RunAsync, so that concurrent first calls add the processor list once.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// Keyed by plugin name. RegisterPlugin uses TryAdd, so a second plugin with the same name
        /// throws instead of replacing the first.
        /// </summary>
        private ConcurrentDictionary<string, IOtaPlugin> RegisteredPlugins { get; } = new ConcurrentDictionary<string, IOtaPlugin>();

        /// <summary>
        /// Latest state snapshot per plugin name. UpdatePluginState replaces each entry whole, and
        /// UnregisterPlugins removes entries along with their plugins.
        /// </summary>
        private ConcurrentDictionary<string, PluginState> PluginStates { get; } = new ConcurrentDictionary<string, PluginState>();

        ///<inheritdoc cref="IOtaLunaUpstream"/>
        public OtaLunaUpstream(IOtaLunaDownstream downstream, IOtaClientConnection clientConnection, IServiceProvider provider)
        {
            this.Downstream = downstream;
            this.OtaClientConnection = clientConnection;
            this.Provider = provider;
        }

        private IServiceProvider Provider { get; }
        private IOtaClientConnection OtaClientConnection { get; }
        private IOtaLunaDownstream Downstream { get; }

        ///<inheritdoc cref="IOtaLunaUpstream"/>
        public async Task<PluginState> GetPluginState(string pluginName)
        {
            if (pluginName == null)
            {
                throw new ArgumentNullException(nameof(pluginName));
            }

            // An entry exists only after UpdatePluginState has run for this name, which
            // RegisterPlugin does at registration.
            if (!this.PluginStates.TryGetValue(pluginName, out var pluginState))
            {
                throw new InvalidOperationException($"Couldn't find state for plugin '{pluginName}'");
            }

            // Nothing here is asynchronous, so the method completes synchronously.
            await Task.CompletedTask;

            return pluginState;
        }

        ///<inheritdoc cref="IOtaLunaUpstream"/>
        public async Task<List<PluginState>> GetPluginStates()
        {
            await Task.CompletedTask;

            // ToList copies the values at call time, so the caller gets a snapshot that later
            // updates do not change.
            return this.PluginStates.Values.ToList();
        }

        ///<inheritdoc cref="IOtaLunaUpstream"/>
        public Task RegisterPlugin(IOtaPlugin plugin)
        {
            if (plugin == null)
            {
                throw new ArgumentNullException(nameof(plugin));
            }

            if (plugin.Name == null)
            {
                throw new ArgumentNullException("plugin.Name");
            }

            if (plugin.ConfigurationFile == null)
            {
                throw new ArgumentNullException("plugin.ConfigurationFile");
            }

            if (plugin.FilePath == null)
            {
                throw new ArgumentNullException("plugin.FilePath");
            }

            // On a duplicate name the existing plugin stays registered, and the new plugin gets no
            // state and no event subscription.
            if (!this.RegisteredPlugins.TryAdd(plugin.Name, plugin))
            {
                throw new Exception($"There is already a plugin registered with name '{plugin.Name}'");
            }

            // The returned task is not awaited. The state is still stored before this returns,
            // because UpdatePluginState writes PluginStates before its first await. Only the send
            // carries on afterwards.
            this.UpdatePluginState(plugin, "Registered", $"The plugin with the configuration: {plugin.ConfigurationFile} is now registered in the OTAClient");
            // The handler is attached after the initial state is recorded. The "Registered" state
            // comes from the call above, and later states come through the event.
            plugin.StateChanged += this.PluginOnStateChanged;

            return Task.CompletedTask;
        }

        ///<inheritdoc cref="IOtaLunaUpstream"/>
        public Task UnregisterPlugins()
        {
            // Each entry is removed while the dictionary is being enumerated, which
            // ConcurrentDictionary allows. Only plugins this call actually removed are detached,
            // so one that a concurrent call removes is handled by that call.
            foreach (var p in this.RegisteredPlugins.Select(x =>
                {
                    var wasRemoved = this.RegisteredPlugins.TryRemove(x.Key, out var removed);
                    return new { wasRemoved, p = removed };
                })
                .Where(x => x.wasRemoved)
                .Select(x => x.p))
            {
                p.StateChanged -= this.PluginOnStateChanged;
                // After this, GetPluginState throws for the name until the plugin is registered
                // again.
                this.PluginStates.TryRemove(p.Name, out _);
            }

            return Task.CompletedTask;
        }

        ///<inheritdoc cref="IOtaLunaUpstream"/>
        public IOtaPlugin GetPluginByName(string pluginName)
        {
            // ConcurrentDictionary rejects a null key with ArgumentNullException, so a null name
            // fails before the KeyNotFoundException check.
            if (!this.RegisteredPlugins.TryGetValue(pluginName, out var plugin))
            {
                throw new KeyNotFoundException($"The plugin with name {pluginName} could not be found");
            }

            return plugin;
        }

        ///<inheritdoc cref="IOtaLunaUpstream"/>
        public List<IOtaPlugin> GetPlugins() => this.RegisteredPlugins.Values.ToList();

        ///<inheritdoc cref="IOtaLunaUpstream"/>
        public async Task RunAsync(CancellationToken token)
        {
            // Double-checked lock: the outer test skips locking once processors exist, the inner
            // test stops a second caller from adding them again. Every caller then runs the
            // connection.
            if (this.OtaClientConnection.Processors.Count == 0)
            {
                lock (this._sync)
                {
                    if (this.OtaClientConnection.Processors.Count == 0)
                    {
                        this.OtaClientConnection.Processors.Add(this.Provider.GetService<FileSystemTaskProcessor>());
                        this.OtaClientConnection.Processors.Add(this.Provider.GetService<LunaPluginTaskProcessor>());
                        this.OtaClientConnection.Processors.Add(this.Provider.GetService<OsInformationTaskProcessor>());
                        this.OtaClientConnection.Processors.Add(this.Provider.GetService<LunaAgentTaskProcessor>());
                        this.OtaClientConnection.Processors.Add(this.Provider.GetService<UpdateLunaTaskProcessor>());
                        this.OtaClientConnection.Processors.Add(this.Provider.GetService<UtilitiesTaskProcessor>());
                        this.OtaClientConnection.Processors.Add(this.Provider.GetService<ReadLunaLogsAndPluginConfigurationsTaskProcessor>());
                    }
                }
            }

            // Every caller reaches this, including one whose processors were added by another
            // caller.
            await this.OtaClientConnection.RunAsync(token);
        }

        ///<inheritdoc cref="IOtaLunaUpstream"/>
        public async Task OnAgentManagerInitialized()
        {
            // Only name, version and file timestamps are copied into the message type. State and
            // StateMessage are not sent.
            var pluginStates = this.PluginStates?.Values.Select(x => new AgentManagerInitializedMessage.PluginState
            {
                Name = x.Name,
                Version = x.Version,
                ConfigurationFileLastWriteUtc = x.ConfigurationFileLastWriteUtc,
                MappingFileLastWriteUtc = x.MappingFileLastWriteUtc
            }).ToList();

            var message = new AgentManagerInitializedMessage
            {
                LunaAssemblyVersion = this.Downstream.LunaVersion,
                AppSettingsVersion = this.Downstream.AppSettingsVersion,
                OtaSettingsVersion = this.Downstream.OtaSettingsVersion,
                PluginStates = pluginStates,
            };

            await this.OtaClientConnection.SendAgentManagerInitializedMessageAsync(message);
        }

        ///<inheritdoc cref="IOtaLunaUpstream"/>
        public async Task UpdateState(string state, string stateMessage)
        {
            if (state == null)
            {
                throw new ArgumentNullException(nameof(state));
            }

            // The agent manager's state goes under the fixed key "LunaAgentManager" as JSON. For
            // example, state "Running" with a null message gives
            // {"State":"Running","StateMessage":null}.
            await this.OtaClientConnection.SendStateUpdatesAsync(new StateUpdate("LunaAgentManager", JsonConvert.SerializeObject(new
            {
                State = state,
                StateMessage = stateMessage
            })));
        }

        ///<inheritdoc cref="IOtaLunaUpstream"/>
        public async Task UpdatePluginState(IOtaPlugin plugin, string state, string stateDescription)
        {
            if (plugin == null)
            {
                throw new ArgumentNullException(nameof(plugin));
            }

            if (plugin.Name == null)
            {
                throw new ArgumentNullException(nameof(plugin.Name));
            }

            if (state == null)
            {
                throw new ArgumentNullException(nameof(state));
            }

            // Version and file timestamps are read from the plugin at this moment, so every state
            // update also refreshes them.
            var pluginState = new PluginState
            {
                Name = plugin.Name,
                Version = plugin.Version,
                ConfigurationFileLastWriteUtc = plugin.ConfigurationFileLastWriteUtc,
                MappingFileLastWriteUtc = plugin.MappingFileLastWriteUtc,
                State = state,
                StateMessage = stateDescription
            };

            // The add value and the update value are the same new object, so the entry ends up as
            // this snapshot whether or not one existed.
            this.PluginStates.AddOrUpdate(pluginState.Name, pluginState, (key, oldValue) => pluginState);


            // The key is "Plugin-" followed by the name, so plugin "Foo" reports under
            // "Plugin-Foo". Unlike the agent manager payload, this one also carries version and
            // timestamps.
            await this.OtaClientConnection.SendStateUpdatesAsync(new StateUpdate("Plugin-" + plugin.Name, JsonConvert.SerializeObject(new
            {
                State = state,
                StateMessage = stateDescription,
                plugin.Version,
                plugin.ConfigurationFileLastWriteUtc,
                plugin.MappingFileLastWriteUtc
            })));
        }

        ///<inheritdoc cref="IOtaLunaUpstream"/>
        public async Task UpdatePluginState(string pluginName, string state, string stateDescription)
        {
            if (pluginName == null)
            {
                throw new ArgumentNullException(nameof(pluginName));
            }

            // Only registered plugins can be updated by name. The null check on state is left to
            // the overload.
            if (!this.RegisteredPlugins.TryGetValue(pluginName, out var plugin))
            {
                throw new Exception($"There is no plugin registered with name '{pluginName}'");
            }

            await this.UpdatePluginState(plugin, state, stateDescription);
        }

        ///<inheritdoc cref="IOtaLunaUpstream"/>
        public Task UpdateServerState(string key, string value) => this.OtaClientConnection.SendStateUpdatesAsync(new StateUpdate(key, value));

        /// <summary>
        /// Returns the update task, so whoever raises StateChanged can await both the stored
        /// snapshot and the send.
        /// </summary>
        private Task PluginOnStateChanged(IOtaPlugin sender, string state, string message)
        {
            return this.UpdatePluginState(sender, state, message);
        }
    }
}
