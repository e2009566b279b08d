/*
 * Hosts the OTA client side of the agent. The constructor resolves the appsettings and OTA
 * settings paths, loads both files and sets up logging, and with active OTA settings it starts the
 * upstream client with a token that Dispose cancels. StartAgentManager builds a new AgentManager,
 * wraps its ingress and egress plugins in OtaPluginWrapper objects and registers them upstream.
 * StopAgentManager and Shutdown act on that same agentManager field.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OtaClientService.Extensions;
using OtaClient.Service.Interfaces;
using Taltalin.Agent.Application.Core.Configuration.AppSettings;
using Taltalin.Agent.Extensibility.Egress.Application.Configuration;
using Taltalin.Agent.Extensibility.Egress.Interface;
using Taltalin.Agent.Extensibility.Ingress.Application.Configuration;
using Taltalin.Agent.Extensibility.Ingress.Interface;
using Taltalin.Agent.Infrastructure.Logging;
using Serilog;
using Shared.Extensions;
using System;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Taltalin.Agent.Application.Core
{
    public class OtaManager : IOtaLunaDownstream
    {
        private readonly string serviceName;
        private readonly System.IO.FileInfo appsettingsfile;
        private readonly System.IO.FileInfo otaSettingsFile;
        private readonly string appsettingsfilepath;
        private AgentManager agentManager;
        private ILogger<OtaManager> logger;
        private readonly Serilog.Core.Logger serilogger;
        private ServiceProvider serviceProvider;
        /// <summary>
        /// Cancelled in Dispose; its token is the one handed to the OTA client's RunAsync in the
        /// constructor.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource otaClientCancellation = new System.Threading.CancellationTokenSource();
        private bool isDisposed;
        private Configuration.AppSettings.AgentConfiguration configuration;

        public OtaManager(string serviceName, string appsettingsfilepath, string otaSettingsFilePath)
        {
            if (string.IsNullOrEmpty(appsettingsfilepath) || !System.IO.File.Exists(appsettingsfilepath))
                appsettingsfilepath = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "configs", "appsettings.xml"));

            // The OTA settings path falls back the same way to configs\otasettings.xml when the
            // given file doesn't exist, including a null path, since File.Exists(null) is false.
            if (string.IsNullOrEmpty(appsettingsfilepath) || !System.IO.File.Exists(otaSettingsFilePath))
                otaSettingsFilePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "configs", "otasettings.xml"));

            this.serviceName = serviceName;
            this.appsettingsfilepath = appsettingsfilepath;
            this.appsettingsfile = new System.IO.FileInfo(appsettingsfilepath);
            this.otaSettingsFile = new System.IO.FileInfo(otaSettingsFilePath);

            var otaSettings = new OtaSettings();
            // Load's result is not checked: a file that can't be opened or parsed throws out of
            // the constructor, while a parsed file with missing elements leaves those settings at
            // null or false.
            otaSettings.Load(otaSettingsFilePath);

            this.OtaClientOptions = otaSettings;

            // The logging factory lets every level through, and filtering is left to the Serilog
            // logger attached below. The settings path is handed to AddOtaClientServices together
            // with this manager.
            this.serviceProvider = new ServiceCollection()
                .AddLogging(builder => builder.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Trace))
                .AddOtaClientServices(this, appsettingsfilepath)
                .BuildServiceProvider();

            configuration = new AgentConfiguration();
            configuration.Load(appsettingsfilepath);

            if (OtaClientOptions.Logger != null)
            {
                // LogsDirectoryPath comes from the agent configuration's logger FilePath, resolved
                // against the appsettings directory, and OTA.log is written there at the level
                // from the OTA settings. Outside this branch LogsDirectoryPath stays null.
                LogsDirectoryPath = configuration.Logger.FilePath.SubstituteSpecialPath(System.IO.Path.GetDirectoryName(appsettingsfilepath));
                var fileNameWithPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(LogsDirectoryPath, "OTA.log"));
                var logLevel = OtaClientOptions.Logger.LogLevel;

                serilogger = Taltalin.Agent.Infrastructure.Logging.Utils.CreateDefaultLogger(fileNameWithPath, logLevel);
                // Passing false keeps the factory from disposing serilogger, which Dispose
                // releases itself.
                var serilogLoggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>().AddSerilog(serilogger, false);
                logger = serilogLoggerFactory.CreateLogger<OtaManager>();

                logger.LogInformation("-- ");
                logger.LogInformation("Ota Startup!");
            }
            else
                serviceProvider.GetRequiredService<ILoggerFactory>().AddSerilog(Taltalin.Agent.Infrastructure.Logging.Utils.ConsoleLogger, false);

            // Start Luna OTA Client if available
            if (OtaClientOptions != null && OtaClientOptions.IsActive)
                serviceProvider.GetRequiredService<IOtaLunaUpstream>().RunAsync(otaClientCancellation.Token);
        }

        /// <summary>
        /// The loaded OtaSettings, seen through IOtaClientOptions; it is never null after
        /// construction.
        /// </summary>
        public IOtaClientOptions OtaClientOptions { get; }
        public string ServiceName => serviceName;

        public string LunaVersion => Assembly.GetEntryAssembly().GetName().Version.ToString();

        public System.IO.DirectoryInfo CoreDirectory => new System.IO.DirectoryInfo(System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));

        public string AppSettingsFileDirectoryPath => System.IO.Path.GetDirectoryName(appsettingsfilepath);
        public string LogsDirectoryPath { get; }

        public async System.Threading.Tasks.Task Shutdown()
        {
            // Any exception from stopping is discarded and the process then exits with code 0, so
            // a shutdown ends the process even when no agent was started and agentManager is still
            // null.
            try
            {
                await this.StopAgentManager();
            }
            catch (Exception) { }
            Environment.Exit(0);
        }

        /// <summary>
        /// The appsettings file's last write time serves as its version. Refresh is needed because
        /// FileInfo caches its attributes from the first read.
        /// </summary>
        public DateTime? AppSettingsVersion
        {
            get
            {
                appsettingsfile?.Refresh();
                return appsettingsfile?.LastWriteTimeUtc;
            }
        }

        public DateTime? OtaSettingsVersion {
            get
            {
                otaSettingsFile?.Refresh();
                return otaSettingsFile?.LastWriteTimeUtc;
            }
        }

        /// <summary>
        /// agentManager stays null until StartAgentManager has run once, so a call before that
        /// throws.
        /// </summary>
        public async System.Threading.Tasks.Task StopAgentManager() => await agentManager.StopAsync();

        /// <summary>
        /// Guarded so repeated calls stop the OTA client and release the logger and provider only once.
        /// </summary>
        public void Dispose()
        {
            if (this.isDisposed)
                return;

            // logger is null when the OTA settings had no Logger section, so these lines then log
            // nothing.
            logger?.LogInformation("Disposed :)");
            logger?.LogInformation("-- ");
            // The client's token is cancelled before the provider that created the client is
            // disposed.
            this.otaClientCancellation.Cancel();
            this.serilogger?.Dispose();
            this.serviceProvider?.Dispose();
            this.isDisposed = true;
        }

        public async System.Threading.Tasks.Task StartAgentManager()
        {
            // A start while the agent is starting or running leaves it as it is; a stopped agent
            // cannot start again, so a new one is made.
            if (agentManager?.State is AgentManager.States.Starting or AgentManager.States.Running)
                return;
            // Each start builds a fresh AgentManager from the path, and its state changes are
            // reported upstream by name.
            agentManager = new AgentManager(appsettingsfilepath);
            agentManager.StateChanged += states =>
            {
                serviceProvider.GetRequiredService<IOtaLunaUpstream>().UpdateServerState(nameof(AgentManager), states.ToString());
            };
            await agentManager.StartAsync(() =>
            {
                // Registration only happens with active OTA settings; otherwise the callback
                // returns without touching the upstream client.
                if (OtaClientOptions == null || !OtaClientOptions.IsActive)
                    return;

                var luna = serviceProvider.GetRequiredService<IOtaLunaUpstream>();
                // Clearing all registrations first keeps a restarted agent from leaving earlier
                // wrappers registered, and each Wait blocks until that call finishes.
                luna.UnregisterPlugins().Wait();
                // Zip pairs plugin instances with configuration entries by position and stops at
                // the shorter list, e.g. three ingress instances and two ingress entries give two
                // wrappers. Ingress wrappers are registered before egress ones.
                foreach (var plugin in agentManager.IngressPlugins.Zip(agentManager.AgentConfiguration.IngressPlugins, (plugin, config) => new OtaPluginWrapper(agentManager, plugin, config))
                    .Concat(agentManager.EgressPlugins.Zip(agentManager.AgentConfiguration.EgressPlugins, (plugin, config) => new OtaPluginWrapper(agentManager, plugin, config))))
                {
                    luna.RegisterPlugin(plugin).Wait();
                }

                // Notify Luna OTA Client if available
                if (OtaClientOptions != null && OtaClientOptions.IsActive)
                    serviceProvider.GetRequiredService<IOtaLunaUpstream>().OnAgentManagerInitialized();
            });
        }

        /// <summary>
        /// The mappings directory, resolved against the appsettings directory, is joined with the
        /// file name, e.g. D:\cfg and events.xml give D:\cfg\events.xml. A configuration without a
        /// Mappings section throws here.
        /// </summary>
        public string EventDefinitionsFilePath => System.IO.Path.Combine(configuration.Mappings.FilePath.SubstituteSpecialPath(System.IO.Path.GetDirectoryName(appsettingsfilepath)), configuration.Mappings.FileName);

        /// <summary>
        /// Adapts one ingress or egress plugin to IOtaPlugin. Start and stop are bound to the
        /// plugin at construction, its state events are re-raised with the wrapper as sender, and
        /// its paths come from its configuration entry after the agent's SubstituteSpecialPath.
        /// </summary>
        private class OtaPluginWrapper : IOtaPlugin
        {
            private readonly AgentManager agentManager;
            private readonly Func<System.Threading.Tasks.Task> startAsync;
            private readonly Func<System.Threading.Tasks.Task> stopAsync;
            /// <summary>
            /// Held as object since either plugin interface can be wrapped; only its runtime type
            /// is used, for Version.
            /// </summary>
            private readonly object pluginInstance;
            private string version;

            public OtaPluginWrapper(AgentManager agentManager, IIngressPlugin pluginInstance, IngressPlugin pluginConfiguration)
            {
                this.agentManager = agentManager;
                this.pluginInstance = pluginInstance;
                this.Name = pluginConfiguration.Name;
                this.FilePath = new System.IO.FileInfo(agentManager.SubstituteSpecialPath(pluginConfiguration.FilePath));
                this.ConfigurationFile = new System.IO.FileInfo(agentManager.SubstituteSpecialPath(pluginConfiguration.ConfigurationFile));
                this.startAsync = pluginInstance.StartAsync;
                this.stopAsync = pluginInstance.StopAsync;
                this.Type = Enums.PluginType.Ingress;

                pluginInstance.StateChanged += (state, message) => this.StateChanged?.Invoke(this, state.ToString(), message);
            }

            public OtaPluginWrapper(AgentManager agentManager, IEgressPluginTpl pluginInstance, EgressPlugin pluginConfiguration)
            {
                this.agentManager = agentManager;
                this.pluginInstance = pluginInstance;
                this.Name = pluginConfiguration.Name;
                this.FilePath = new System.IO.FileInfo(agentManager.SubstituteSpecialPath(pluginConfiguration.FilePath));
                this.ConfigurationFile = new System.IO.FileInfo(agentManager.SubstituteSpecialPath(pluginConfiguration.ConfigurationFile));
                this.startAsync = pluginInstance.StartAsync;
                this.stopAsync = pluginInstance.StopAsync;
                this.Type = Enums.PluginType.Egress;

                pluginInstance.StateChanged += (state, message) => this.StateChanged?.Invoke(this, state.ToString(), message);
            }

            public event OtaClient.Service.Interfaces.StateChangedDelegate StateChanged;

            public string Name { get; }
            public System.IO.FileInfo FilePath { get; }
            public System.IO.FileInfo ConfigurationFile { get; }
            public Enums.PluginType Type { get; }
            public System.IO.FileInfo MappingFile {
                get
                {
                    // Re-read on every access. It returns null when the configuration file is
                    // missing, when Mappings/FilePath or Mappings/FileName under the root is
                    // absent or empty, or when reading or parsing fails; otherwise the two are
                    // combined, e.g. maps and m.xml give maps\m.xml.
                    ConfigurationFile.Refresh();
                    if (!ConfigurationFile.Exists)
                        return null;

                    try
                    {
                        var configuration = XDocument.Parse(System.IO.File.ReadAllText(ConfigurationFile.FullName));
                        var mappingFilePath = agentManager.SubstituteSpecialPath(configuration.XPathSelectElement("/*/Mappings/FilePath")?.Value);
                        var mappingFileName = configuration.XPathSelectElement("/*/Mappings/FileName")?.Value;
                        if (string.IsNullOrEmpty(mappingFilePath) || string.IsNullOrEmpty(mappingFileName))
                            return null;

                        return new System.IO.FileInfo(System.IO.Path.Combine(mappingFilePath, mappingFileName));
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
            }

            /// <summary>
            /// Computed from the plugin type's assembly on first read and cached afterwards.
            /// </summary>
            public string Version { get { if (this.version == null) { return this.version = pluginInstance.GetType().Assembly.GetName().Version.ToString(); } return this.version; } }

            public DateTime? ConfigurationFileLastWriteUtc {
                get
                {
                    this.ConfigurationFile?.Refresh();
                    return this.ConfigurationFile?.LastWriteTimeUtc;
                }
            }

            public DateTime? MappingFileLastWriteUtc
            {
                get
                {
                    // MappingFile is rebuilt on each access, and a null result comes back as a
                    // null time.
                    this.MappingFile?.Refresh();
                    return this.MappingFile?.LastWriteTimeUtc;
                }
            }

            public System.Threading.Tasks.Task StartAsync()
            {
                return startAsync.Invoke();
            }

            public System.Threading.Tasks.Task StopAsync()
            {
                return stopAsync.Invoke();
            }
        }
    }
}
