/*
 * Reads memory blocks from a Siemens S7 PLC over one shared S7.Net connection and feeds the
 * translated JSON messages into the plugin's output block. The constructor loads the settings, the
 * data connections and the mapping, and opens a per-plugin log file. StartAsync starts one polling
 * loop per block; all loops share one Plc object and lock on it for each open and read. Each loop
 * reads its bytes, has the mapper translate them and posts the messages. StopAsync cancels the
 * loops, waits for them and closes the connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using S7.Net;
using Taltalin.Agent.Extensibility.CommonPluginHelpers;
using Taltalin.Agent.Extensibility.Ingress.Interface;
using Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Configuration.AppSettings;
using Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Configuration.Mapping;
using Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Translator;
using Taltalin.Agent.Infrastructure.Logging;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net
{
    /// <summary>
    /// S7 ingress plugin: polls every block of the data connections from the PLC, translates the
    /// bytes read with the mapping file and offers the messages to the agent.
    /// </summary>
    public class S7NetHandlerTpl : IngressPluginSourceBlock, IIngressPlugin
    {
        private readonly CancellationToken cancellationToken;
        private readonly IS7NetConfiguration configuration;
        private readonly IDataConnectionsConfig dataConnectionsConfig;
        private readonly IMapper mapper;
        private readonly ILogger logger;
        private readonly Serilog.Core.Logger serilogger;
        private readonly ServiceProvider serviceProvider;
        private readonly object stoppedLock = new object();
        private CancellationTokenSource internalCancellationTokenSource;
        private Plc plc;
        private Task[] pollingTasks = new Task[0];
        private bool disposed;

        public S7NetHandlerTpl(string name, string configurationFile, CancellationToken cancellationToken, bool offline,
            string applicationConfigurationPath, string logsDirectory)
            : base(cancellationToken)
        {
            Name = name;
            this.cancellationToken = cancellationToken;
            configuration = new S7NetConfiguration().Load(CommonPluginHelper.SubstituteSpecialPath(configurationFile, applicationConfigurationPath));

            // The log goes to a folder named after the plugin: Name "press" and logsDirectory
            // "logs" give the full path of logs/press/press.log.
            var logFilePath = Path.GetFullPath(Path.Combine(logsDirectory, Name, $"{Name}.log"));
            serviceProvider = new ServiceCollection()
                .AddLogging(builder => builder.SetMinimumLevel(LogLevel.Trace))
                .BuildServiceProvider();
            // Without a Logger section the level falls back to Information.
            serilogger = Utils.CreateDefaultLogger(logFilePath, configuration.Logger?.LogLevel ?? LogLevel.Information);
            var loggerFactory = Serilog.SerilogLoggerFactoryExtensions.AddSerilog(serviceProvider.GetService<ILoggerFactory>(), serilogger);
            logger = loggerFactory.CreateLogger<S7NetHandlerTpl>();
            logger.LogInformation("Starting S7 plugin {Name}", Name);

            var dataConnectionsPath = Path.Combine(
                CommonPluginHelper.SubstituteSpecialPath(configuration.DataConnections.FilePath, applicationConfigurationPath),
                configuration.DataConnections.FileName);
            dataConnectionsConfig = new DataConnectionsConfig().Init(dataConnectionsPath);

            mapper = new Mapper(new MappingConfig(), new MessageFilter(loggerFactory.CreateLogger<MessageFilter>()), loggerFactory.CreateLogger<Mapper>());
            mapper.LoadConfig(Path.Combine(
                CommonPluginHelper.SubstituteSpecialPath(configuration.Mappings.FilePath, applicationConfigurationPath),
                configuration.Mappings.FileName));
        }

        public event StateChangedDelegate StateChanged;

        public string Name { get; }

        public Task StartAsync()
        {
            lock (stoppedLock)
            {
                // A second start while running does nothing; only StopAsync clears the source
                // again.
                if (internalCancellationTokenSource != null) return Task.CompletedTask;
                StateChanged?.Invoke(PluginStates.Initializing);
                // Linked to the host's token, so either StopAsync or the host's cancellation ends
                // every loop.
                internalCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                var token = internalCancellationTokenSource.Token;
                var plcConfig = configuration.Plc;
                // A new Plc is made on each start; it is not opened here but by the first poll
                // that finds it disconnected.
                plc = new Plc(plcConfig.Cpu, plcConfig.IpAddress, plcConfig.Rack, plcConfig.Slot);
                // One task per block; the tasks run on the thread pool, and StartAsync returns
                // without waiting for any read.
                pollingTasks = dataConnectionsConfig.Blocks.Select(block => Task.Run(() => PollAsync(block, token))).ToArray();
            }

            return Task.CompletedTask;
        }

        public async Task StopAsync()
        {
            lock (stoppedLock)
            {
                // Stopping a plugin that was never started, or is already stopped, returns without
                // raising Stopped.
                if (internalCancellationTokenSource == null)
                {
                    return;
                }

                internalCancellationTokenSource.Cancel();
                internalCancellationTokenSource = null;
            }

            // The connection is closed only once every loop has ended, so no read is cut off by
            // the close.
            await Task.WhenAll(pollingTasks);
            if (plc != null)
            {
                lock (plc)
                {
                    plc.Close();
                }
            }

            logger.LogInformation("S7 plugin {Name} stopped", Name);
            StateChanged?.Invoke(PluginStates.Stopped);
        }

        /// <summary>
        /// Reads the block every PollingTimeMs until the plugin stops; a failed open or read is
        /// reported and tried again at the next poll.
        /// </summary>
        private async Task PollAsync(Block block, CancellationToken token)
        {
            // Handed to the mapper by reference on every poll, so whatever it stores there carries
            // from one poll of this block to the next; each block has its own list.
            List<JObject> lastSentMessages = null;
            // Starts as true so the first successful read reports Operational; after that,
            // Operational is reported again only after a failure.
            var failed = true;
            while (!token.IsCancellationRequested)
            {
                var pollStart = DateTime.UtcNow;
                try
                {
                    byte[] bytes;
                    // All blocks share one Plc, so opening and reading are done under its lock,
                    // one block at a time.
                    lock (plc)
                    {
                        if (!plc.IsConnected)
                        {
                            plc.Open();
                        }

                        bytes = plc.ReadBytes(block.S7MemoryType, block.S7MemoryAddress, block.StartByteAddress, block.ByteCount);
                    }

                    var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    foreach (var message in mapper.Translate(bytes, block, timestamp, Name, ref lastSentMessages))
                    {
                        // Messages with no IngressKey or an empty one are stamped with the plugin
                        // name; the others keep theirs.
                        if (string.IsNullOrEmpty(message["IngressKey"]?.ToString()))
                        {
                            message["IngressKey"] = Name;
                        }

                        OutputBlock.Post(message);
                    }

                    if (failed) StateChanged?.Invoke(PluginStates.Operational);
                    failed = false;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Reading block {DisplayName} failed; trying again.", block.DisplayName);
                    StateChanged?.Invoke(PluginStates.Error, ex.Message);
                    failed = true;
                }

                // Waits the interval minus the time the read took: PollingTimeMs 1000 with a 300
                // ms read waits about 700 ms. Cancellation during the wait is swallowed, and the
                // loop condition then ends the loop.
                try
                {
                    // A zero limit always waits without blocking a pool thread, which the
                    // polling loops of all blocks share.
                    await CommonPluginHelper.WaitPollingTime(TimeSpan.FromMilliseconds(block.PollingTimeMs) - (DateTime.UtcNow - pollStart),
                        TimeSpan.Zero, token);
                }
                catch (OperationCanceledException)
                {
                    // Stopped while waiting.
                }
            }
        }


        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            // Blocks until the loops have ended and the connection is closed, then releases the
            // log file and the provider.
            StopAsync().Wait();
            logger.LogInformation("S7 plugin {Name} disposed", Name);
            serilogger.Dispose();
            serviceProvider.Dispose();
            disposed = true;
        }
    }
}
