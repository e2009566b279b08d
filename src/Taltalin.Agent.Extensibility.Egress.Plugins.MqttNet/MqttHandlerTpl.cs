/*
 * Publishes JSON messages from a dataflow source to one MQTT topic in batches, through a managed
 * MQTTnet client. The constructor reads the configuration, loads or creates a persisted client id,
 * and builds the TCP or WebSocket and TLS options. It then creates the client and wires three
 * stages: BatchMessageAsync filters incoming messages, a BatchBlock groups them and a timer can
 * flush it early, and an action block wraps each batch in an "events" array and publishes it.
 * StartAsync must be called to register the client's event handlers and start connecting; those
 * handlers report through StateChanged. Stop cancels the pipeline, halts the timer and disposes
 * the client once, and Completion then mirrors how the publish stage ended.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MQTTnet;
using MQTTnet.Client.Connecting;
using MQTTnet.Client.Disconnecting;
using MQTTnet.Client.Options;
using MQTTnet.Client.Publishing;
using MQTTnet.Diagnostics;
using MQTTnet.Formatter;
using MQTTnet.Extensions.ManagedClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.CodeDom;
using System.Composition;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Taltalin.Agent.Extensibility.Egress.Interface;
using Taltalin.Agent.Extensibility.CommonPluginHelpers;
using Formatting = Newtonsoft.Json.Formatting;
using Taltalin.Agent.Extensibility.Egress.Plugins.MqttNet.Compression;
using Taltalin.Agent.Extensibility.Egress.Plugins.MqttNet.Configuration.AppSettings;
using Taltalin.Agent.Infrastructure.Logging;
using Taltalin.Agent.Extensibility.Egress.Plugins.MqttNet.Compression.LZ4;

namespace Taltalin.Agent.Extensibility.Egress.Plugins.MqttNet
{
    /// <summary>
    /// Exported through System.Composition under the IEgressPluginTpl contract, so the host can
    /// find it by that interface.
    /// </summary>
    [Export(typeof(IEgressPluginTpl))]
    public class MqttHandlerTpl : IEgressPluginTpl
    {
        #region Enum

        /// <summary>
        /// The numbers match the MQTT 3.1.1 CONNACK return codes of the same meaning.
        /// </summary>
        public enum MqttConnectionResult
        {
            Accepted = 0,
            RefusedProtVers = 1,
            RefusedIdentRejected = 2,
            RefusedServerUnavailable = 3,
            RefusedUsernamePassword = 4,
            RefusedNotAuthorized = 5,
        }
        /// <summary>
        /// The publish block and Publish drop work while the status is Down or
        /// PendingInitialisation. The status only becomes Initialized when the client was created
        /// without an exception.
        /// </summary>
        public enum MqttPluginStatus
        {
            PendingInitialisation = 0,
            Down = 1,
            Initialized = 2,
            Connected = 3
        }

        #endregion Enum

        private const string PersistIdFileName = "MqttId.xml";
        /// <summary>
        /// Linked to the host's token, so either the host or Stop can cancel every dataflow block
        /// that uses internalCancellationToken.
        /// </summary>
        private readonly CancellationTokenSource internalCancellationTokenSource;
        private readonly CancellationToken internalCancellationToken;
        /// <summary>
        /// Entry stage of the pipeline: OfferMessage, Complete and Fault all forward to this block.
        /// </summary>
        private readonly ITargetBlock<JObject> incomingMessagesBlock;
        /// <summary>
        /// Flushes a partly filled batch after MessageCombineCounterMs, so a few messages are not
        /// held until NumberOfMessagesToCombine is reached.
        /// </summary>
        private readonly Timer triggerBatchTimer;
        private readonly ManagedMqttClientOptions mqttClientOptions;
        private readonly IManagedMqttClient client;
        private readonly object startAsyncLock = new object();
        private readonly object stoppedLock = new object();
        /// <summary>
        /// Guards stoppedTimer together with every start or trigger of the timer, so a stop cannot
        /// race with a restart.
        /// </summary>
        private readonly object timerLock = new object();
        private readonly object pluginStatusLock = new object();
        private readonly ILogger logger;
        private readonly Serilog.Core.Logger serilogger;
        private readonly bool offline;
        /// <summary>
        /// Backs Completion and is finished only from the continuation on mqttPublishBlock, with
        /// its cancelled, faulted or successful outcome.
        /// </summary>
        private readonly TaskCompletionSource<object> taskCompletionSource = new TaskCompletionSource<object>();

        private string clientId;
        private ICompressor compressor;
        /// <summary>
        /// True from StartBatchTimer until the timer fires; BatchMessageAsync arms the timer only
        /// while this is false, so a steady stream does not keep pushing the flush back.
        /// </summary>
        private volatile bool isBatchTimerRunning = false;
        /// <summary>
        /// Set under timerLock by Stop; once true, the timer callback, BatchMessageAsync and the
        /// publish block no longer start or trigger the timer.
        /// </summary>
        private volatile bool stoppedTimer;
        /// <summary>
        /// Makes StartAsync run at most once; later calls return at once.
        /// </summary>
        private volatile bool isInitAlreadyEntered;
        private IMqttConfiguration mqttConfiguration;
        private ActionBlock<JObject[]> mqttPublishBlock;
        private BatchBlock<JObject> batchMessagesBlock;
        private volatile MqttPluginStatus pluginStatus = MqttPluginStatus.PendingInitialisation;
        private ServiceProvider serviceProvider;
        private EventHandler<MqttNetLogMessagePublishedEventArgs> globalLogMessageHandler;
        /// <summary>
        /// Read outside stoppedLock as a fast path; Stop sets it only after shutdown has finished.
        /// </summary>
        private volatile bool stopped;
        private bool disposed;

        public MqttHandlerTpl(string name, IEgressConfiguration mqttConfiguration, CancellationToken cancellationToken,
            bool offline, string applicationConfigurationPath, string logsDirectory)
        {
            if (mqttConfiguration == null)
            {
                // Checked before the cast below; a configuration that is not an IMqttConfiguration
                // fails there with an InvalidCastException.
                throw new ArgumentNullException(nameof(mqttConfiguration));
            }

            this.offline = offline;
            Name = name;
            // A private container that only supplies the ILoggerFactory Serilog is attached to;
            // Dispose disposes it.
            serviceProvider = new ServiceCollection()
                .AddLogging(builder =>
                {
                    builder.SetMinimumLevel(LogLevel.Trace);
                })
                .AddSingleton<IMqttConfiguration, MqttConfiguration>()
                .BuildServiceProvider();
            this.mqttConfiguration = (IMqttConfiguration)mqttConfiguration;

            // Each instance logs into its own folder, e.g. logsDirectory "logs" and Name "m1" give
            // the full path of logs/m1/m1.log.
            var logFilePath = Path.GetFullPath(Path.Combine(logsDirectory, Name, $"{Name}.log"));
            serilogger = Utils.CreateDefaultLogger(logFilePath, this.mqttConfiguration.Logger.LogLevel);

            var logFactory = Serilog.SerilogLoggerFactoryExtensions.AddSerilog(serviceProvider.GetService<ILoggerFactory>(), serilogger);

            logger = logFactory.CreateLogger<MqttHandlerTpl>();
            logger.LogInformation("++");
    
            logger.LogInformation("Starting Mqtt plugin");

            if (offline)
            {
                logger.LogWarning("Mqtt plugin is running in offline mode. No mqtt messages will be sent.");
            }

            // Both spellings of each setting are accepted; any other value throws. With
            // compression disabled, compressor stays null and is passed on to MqttMessage as null.
            switch (this.mqttConfiguration.Compression)
            {
                case Configuration.AppSettings.Compression.Lz4:
                case Configuration.AppSettings.Compression.LZ4:
                    compressor = new Lz4Compressor(logger);
                    break;
                case Configuration.AppSettings.Compression.Disabled:
                case Configuration.AppSettings.Compression.DISABLED:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Appending Name gives each plugin instance its own persistence folder for the id file
            // and the stored messages.
            if (!String.IsNullOrEmpty(this.mqttConfiguration.PersistencePath))
            {
                this.mqttConfiguration.PersistencePath =
                    Path.Combine(this.mqttConfiguration.PersistencePath, Name);
            }

            var idFile = Path.GetFullPath(
                Path.Combine(
                    CommonPluginHelper.SubstituteSpecialPath(this.mqttConfiguration.PersistencePath,
                        applicationConfigurationPath), PersistIdFileName));

            string persistedClientId = null;
            try
            {
				// A missing, unreadable or malformed id file only logs a warning and leaves
				// persistedClientId null, so a new id is made below.
				if (File.Exists(idFile))
                {
                    persistedClientId = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(idFile)).GetValue("Id").ToString();
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Persisted MQTT client Id was not loaded");
            }

            // A stored id is reused only if it starts with the current topic, e.g. topic "plant"
            // keeps "plant/1a2b", while a changed topic gets a new "topic/<guid>" id that is
            // written back to the file.
            if (persistedClientId == null || !persistedClientId.StartsWith(this.mqttConfiguration.Topic))
            {
                clientId = this.mqttConfiguration.Topic + "/" + Guid.NewGuid();
                try
                {
                    var persistenceDir = CommonPluginHelper.SubstituteSpecialPath(this.mqttConfiguration.PersistencePath,
                        applicationConfigurationPath);
                    Directory.CreateDirectory(persistenceDir);
                    File.WriteAllText(Path.Combine(persistenceDir, PersistIdFileName), JsonConvert.SerializeObject(new { Id = clientId }));
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "MQTT client Id not persisted");
                }
            }
            else
            {
                clientId = persistedClientId;
            }

            var brokerHost = this.mqttConfiguration.Broker.Host;
            var brokerPort = this.mqttConfiguration.Broker.Port;

            // Zero means unset here and gets a default: 30 s for the lower bound, 1200 s for the
            // upper.
            if (this.mqttConfiguration.MinReconnectTimeSeconds == 0)
            {
                this.mqttConfiguration.MinReconnectTimeSeconds = 30;
            }

            if (this.mqttConfiguration.MaxReconnectTimeSeconds == 0)
            {
                this.mqttConfiguration.MaxReconnectTimeSeconds = 1200;
            }

            int retryInterval;
            try
            {
                // Random.Next returns a value from the minimum up to one less than the maximum,
                // e.g. 30..1199 with the defaults; it throws if the minimum is above the maximum,
                // and the catch then uses 300 s.
                retryInterval = new Random()
                    .Next(this.mqttConfiguration.MinReconnectTimeSeconds,
                        this.mqttConfiguration.MaxReconnectTimeSeconds);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not determine reconnect timeout -> automatically set to 300 secs.");
                retryInterval = 300;
            }

            var certPath = CommonPluginHelper.SubstituteSpecialPath(this.mqttConfiguration.CaFilePath,
                applicationConfigurationPath);

            // The CA file is required only for a secure broker; without it, no certificate is
            // loaded and Certificates stays empty.
            if (!System.IO.File.Exists(certPath) && this.mqttConfiguration.Broker.Secure) throw new FileNotFoundException("Certificate file for SSL MQTT connection not found.");
            var sslProtocols = SslProtocols.Tls12;

            if (this.mqttConfiguration.Broker.Secure)
            {
                // Matching ignores case and surrounding spaces; a missing or unknown value falls
                // back to TLS 1.2, as does a non-secure broker, where TLS stays off anyway.
                switch (this.mqttConfiguration.Broker.TlsVersion?.ToUpper().Trim())
                {
                    case "TLS_1_2":
                        sslProtocols = SslProtocols.Tls12;
                        break;
                    case "NONE":
                        sslProtocols = SslProtocols.None;
                        break;
                    case "SSL3":
                        sslProtocols = SslProtocols.Ssl3;
                        break;
                    case "TLS_1_0":
                        sslProtocols = SslProtocols.Tls;
                        break;
                    case "TLS_1_1":
                        sslProtocols = SslProtocols.Tls11;
                        break;
                    default:
                        sslProtocols = SslProtocols.Tls12;
                        break;
                }
            }

            var mqttProtocol = MqttProtocolVersion.V311;
            // Matched exactly and case-sensitively; any other value, including null, uses MQTT
            // 3.1.1.
            switch (this.mqttConfiguration.Broker.ProtocolVersion)
            {
                case "Version_3_1_1":
                    mqttProtocol = MqttProtocolVersion.V311;
                    break;
                case "NONE":
                    mqttProtocol = MqttProtocolVersion.Unknown;
                    break;
                case "Version_3_1_0":
                    mqttProtocol = MqttProtocolVersion.V310;
                    break;
                case "Version_5_0_0":
                    mqttProtocol = MqttProtocolVersion.V500;
                    break;
                default:
                    mqttProtocol = MqttProtocolVersion.V311;
                    break;
            }

            var retainedMessageHandler = new ClientRetainedMessageHandler();

            // Stored messages live in a folder named after the client id with '/' turned into '_',
            // e.g. "plant/1a2b" becomes "plant_1a2b". They are used only if
            // PersistMessagesOnFileSystem is set.
            retainedMessageHandler.SetupRetainedMessageHandler(CommonPluginHelper.SubstituteSpecialPath(Path.Combine(this.mqttConfiguration.PersistencePath, clientId.Replace('/', '_')), applicationConfigurationPath), "msg.json", logger);

            // Loaded with an empty password and as exportable, so it can be exported as PFX bytes
            // for the client options and also serve as the trust anchor in the validation
            // callback.
            var cert = System.IO.File.Exists(certPath)
                ? new X509Certificate2(certPath, String.Empty, X509KeyStorageFlags.Exportable)
                : null;
            var exportedCert = cert?.Export(X509ContentType.Pfx);

            var clientOptions = new MqttClientOptionsBuilder();

            if (!this.mqttConfiguration.Broker.UseWebsockets)
            {
                clientOptions.WithTcpServer(brokerHost, brokerPort);
                logger.LogInformation("Using tcp server on {host} and port {port}", brokerHost, brokerPort);
            }
            else
            {
                // The broker host is used as the whole WebSocket URI here, so the configured port
                // is not applied on this path.
                clientOptions.WithWebSocketServer(opt =>
                {
                    opt.Uri = brokerHost;
                    if (this.mqttConfiguration.Broker.Proxy != null)
                    {
                        opt.ProxyOptions = new MqttClientWebSocketProxyOptions()
                        {
                            Address = this.mqttConfiguration.Broker.Proxy.Address,
                            BypassOnLocal = this.mqttConfiguration.Broker.Proxy.BypassOnLocal,
                            Domain = this.mqttConfiguration.Broker.Proxy.Domain,
                            Username = this.mqttConfiguration.Broker.Proxy.Username,
                            Password = this.mqttConfiguration.Broker.Proxy.Password
                        };
                    }
                });
                logger.LogInformation("Using websocket server on {host}", brokerHost);
            }

            if (!this.mqttConfiguration.Broker.AllowAnonymous)
            {
                clientOptions.WithCredentials(this.mqttConfiguration.Broker.Username,
                    this.mqttConfiguration.Broker.Password);
            }

            // With EnableServerCertAuth off, untrusted certificates are allowed and the callback
            // accepts any server certificate.
            clientOptions.WithTls(new MqttClientOptionsBuilderTlsParameters
                    {
                        SslProtocol = sslProtocols,
                        UseTls = this.mqttConfiguration.Broker.Secure,
                        AllowUntrustedCertificates = !this.mqttConfiguration.EnableServerCertAuth,
                        Certificates = exportedCert != null
                            ? new List<byte[]>
                            {
                                exportedCert
                            }
                            : new List<byte[]>(),
                        CertificateValidationCallback = (certificate, chain, sslPolicyErrors, options) =>
                        {
                            if (!this.mqttConfiguration.EnableServerCertAuth)
                            {
                                return true;
                            }

                            // The chain is checked against the configured CA below; any other policy error refuses the broker.
                            if ((sslPolicyErrors & ~SslPolicyErrors.RemoteCertificateChainErrors) != SslPolicyErrors.None)
                            {
                                return false;
                            }

                            // Builds the chain with the configured CA as an extra store and
                            // tolerates an unknown root. It then accepts the broker only if the
                            // chain builds and its last element, the root, is byte-for-byte the
                            // configured CA certificate.
                            var caChain = new X509Chain();
                            caChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                            caChain.ChainPolicy.ExtraStore.Add(cert);
                            caChain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                            var chainBuilt = caChain.Build(new X509Certificate2(certificate));
                            var chainCert = caChain.ChainElements[caChain.ChainElements.Count - 1].Certificate;
                            return chainBuilt && chainCert.RawData.SequenceEqual(cert.RawData);
                        }
                    })
                    .WithProtocolVersion(mqttProtocol)
                    .WithCleanSession(true)
                    .WithCommunicationTimeout(TimeSpan.FromSeconds(60))
                    .WithClientId(clientId);

            // The managed client reconnects after the random interval chosen above and buffers up
            // to MaxReconnectBuffer messages. On overflow it drops either the oldest queued
            // message or the new one.
            var mqttBuilder = new ManagedMqttClientOptionsBuilder()
                .WithAutoReconnectDelay(TimeSpan.FromSeconds(retryInterval))
                .WithMaxPendingMessages(this.mqttConfiguration.MaxReconnectBuffer)
                .WithPendingMessagesOverflowStrategy(this.mqttConfiguration.DropOldestIfOverflow
                    ? MqttPendingMessagesOverflowStrategy.DropOldestQueuedMessage
                    : MqttPendingMessagesOverflowStrategy.DropNewMessage)
                .WithClientOptions(clientOptions.Build());

            if (this.mqttConfiguration.PersistMessagesOnFileSystem)
            {
                mqttBuilder.WithStorage(retainedMessageHandler);
            }

            this.mqttClientOptions = mqttBuilder.Build();

            // If creating the client throws, the error is only logged and the status stays
            // PendingInitialisation, so every later batch is dropped instead of published.
            try
            {
                var mqttFactory = new MqttFactory();
                this.client = mqttFactory.CreateManagedMqttClient();

                if (this.mqttConfiguration.Logger.LogLevel == LogLevel.Trace)
                {
                    // Only at Trace level are MQTTnet's internal log lines forwarded, each tagged
                    // with its thread, source and level and followed by any exception text.
                    this.globalLogMessageHandler = (s, e) =>
                    {
                        var trace = $">> [{e.TraceMessage.ThreadId}] [{e.TraceMessage.Source}] [{e.TraceMessage.Level}]: {e.TraceMessage.Message}";
                        if (e.TraceMessage.Exception != null)
                        {
                            trace += Environment.NewLine + e.TraceMessage.Exception.ToString();
                        }
                        logger.LogTrace(trace);
                    };
                    MqttNetGlobalLogger.LogMessagePublished += this.globalLogMessageHandler;
                }

                logger.LogInformation($"New Client instance Host: {brokerHost} Port: {brokerPort} Id: {clientId}");

                lock (this.pluginStatusLock)
                {
                    this.pluginStatus = MqttPluginStatus.Initialized;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex.ToString());
            }
            
            internalCancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            internalCancellationToken = internalCancellationTokenSource.Token;

            // Runs BatchMessageAsync for one message at a time.
            incomingMessagesBlock = new ActionBlock<JObject>(async message => 
                    await BatchMessageAsync(message, cancellationToken),
                new ExecutionDataflowBlockOptions
                {
                    CancellationToken = internalCancellationToken
                });

            // Completing or faulting the entry stage completes the batch block, which then flushes
            // its last partial batch. Completion reaches the publish block through the link below.
            incomingMessagesBlock.Completion.ContinueWith((completion =>
            {
                if (completion.IsFaulted)
                {
                    logger.LogError(completion.Exception, "Incoming message block faulted.");
                }

                batchMessagesBlock.Complete();
            }));

            // Created disabled, with an infinite due time, so its callback cannot fire before
            // batchMessagesBlock is assigned below. After each flush the timer is off again until
            // something restarts it.
            this.triggerBatchTimer = new Timer(state =>
            {
                if (this.stoppedTimer)
                {
                    return;
                }

                lock (this.timerLock)
                {
                    if (this.stoppedTimer)
                    {
                        return;
                    }

                    this.isBatchTimerRunning = false;
                    this.batchMessagesBlock.TriggerBatch();
                }
            }, null, Timeout.Infinite, Timeout.Infinite);

            // Emits an array as soon as NumberOfMessagesToCombine messages have arrived, or
            // earlier when the timer calls TriggerBatch.
            this.batchMessagesBlock = new BatchBlock<JObject>(this.mqttConfiguration.NumberOfMessagesToCombine,
                new GroupingDataflowBlockOptions
                {
                    CancellationToken = internalCancellationToken
                });

            // Runs one batch at a time, so Publish calls never overlap.
            mqttPublishBlock = new ActionBlock<JObject[]>(messageItems =>
                {
                    if (this.stopped)
                    {
                        return;
                    }

                    if (this.pluginStatus == MqttPluginStatus.Down || this.pluginStatus == MqttPluginStatus.PendingInitialisation)
                    {
                        return;
                    }

                    try
                    {
                        // The published body is {"events":[...]}, with the batch's messages in
                        // arrival order.
                        var mqttMessagesJson = new JObject {{"events", new JArray()}};
                        logger.LogDebug("Preparing to publish {nr} messages.",  messageItems.Length);
                        foreach (var messageItem in messageItems)
                        {
                            ((JArray) mqttMessagesJson["events"]).Add(messageItem);
                        }

                        lock (this.timerLock)
                        {
                            if (this.stoppedTimer)
                            {
                                return;
                            }

                            // Re-arms the flush timer after every batch, so a partial batch
                            // collected next is flushed after MessageCombineCounterMs.
                            StartBatchTimer(this.mqttConfiguration.MessageCombineCounterMs, Timeout.Infinite);
                        }

                        if (mqttMessagesJson["events"] != null && mqttMessagesJson["events"].HasValues)
                        {
                            Publish(mqttMessagesJson);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogError("Exception during MQTT SendActionBlock: Exception: " + ex);
                    }
                },
                new ExecutionDataflowBlockOptions
                {
                    CancellationToken = internalCancellationToken
                });

            this.batchMessagesBlock.LinkTo(mqttPublishBlock, new DataflowLinkOptions {PropagateCompletion = true});

            // However the publish stage ends, the plugin is stopped first. Its outcome is then
            // passed to Completion: cancelled for a cancelled token, faulted with the block's
            // exception, or a null result.
            mqttPublishBlock.Completion.ContinueWith(task =>
                    {
                        Stop();
                        if (task.IsCanceled)
                        {
                            this.taskCompletionSource.TrySetCanceled();
                        }
                        else if (task.IsFaulted)
                        {
                            this.taskCompletionSource.TrySetException(task.Exception);
                        }
                        else
                        {
                            this.taskCompletionSource.TrySetResult(null);
                        }
                    }, 
                    TaskContinuationOptions.DenyChildAttach);
        }

        public event StateChangedDelegate StateChanged;

        public string Name { get; }

        #region MQTTnet client event handling

        /// <summary>
        /// Registered as ConnectingFailedHandler in StartAsync; raises Error and logs the exception
        /// message if there is one.
        /// </summary>
        private void MqttClientConnectionFailed(ManagedProcessFailedEventArgs args)
        {
            this.StateChanged?.Invoke(PluginStates.Error);
            logger.LogInformation("Connection not established...");
            if (args.Exception != null)
            {
                logger.LogInformation(args.Exception.Message, "Connection not established:");
            }
        }

        private void MqttClientConnectionEstablished(MqttClientConnectedEventArgs args)
        {
            this.StateChanged?.Invoke(PluginStates.Operational);
            logger.LogInformation("Connection successfully established. Result: {auth}", args.AuthenticateResult?.ResultCode);
        }

        /// <summary>
        /// Raises Error for every disconnect, distinguishing the loss of an existing connection
        /// from a connect that never succeeded. The reason comes from the authenticate result code
        /// when one is present.
        /// </summary>
        private void MqttClientConnectionClosed(MqttClientDisconnectedEventArgs args)
        {
            if (args.ClientWasConnected)
            {
                this.StateChanged?.Invoke(PluginStates.Error, $"Connection loss reason: {args.AuthenticateResult?.ResultCode}");
                logger.LogInformation("Closed connection...");
                logger.LogInformation("Connection loss reason: {cause}", args.AuthenticateResult?.ResultCode);
            }
            else
            {
                 this.StateChanged?.Invoke(PluginStates.Error, $"Connection not established: {args.AuthenticateResult?.ResultCode}");
                logger.LogInformation("Connection not established: {cause}", args.AuthenticateResult?.ResultCode);
            }

            if (args.Exception != null)
            {
                logger.LogInformation(args.Exception.Message, "Exception: ");
            }
        }

        /// <summary>
        /// Raises Operational for each processed message, and at Trace level logs its id and any
        /// transmission exception.
        /// </summary>
        private void MqttMessageDelivered(ApplicationMessageProcessedEventArgs args)
        {
            this.StateChanged?.Invoke(PluginStates.Operational);
            if (logger.IsEnabled(LogLevel.Trace))
            {
                logger.LogTrace("MQTT message published:, {MessageId}", args.ApplicationMessage.Id);
                if (args.Exception != null)
                {
                    logger.LogTrace(args.Exception, "Exception during message transmission.");
                }
            }
        }

        /// <summary>
        /// Called when the reconnect buffer is full and the overflow strategy discards a message.
        /// </summary>
        private void MqttMessageSkipped(ApplicationMessageSkippedEventArgs args)
        {
            logger.LogWarning("MQTT message limit hit; Too much buffered messages. A message was discarded. Increase ReconnectBuffer in your settings to allow bigger buffer size");
            if (logger.IsEnabled(LogLevel.Trace))
            {
                logger.LogTrace("Dropped message: {msg}", args.ApplicationMessage.ApplicationMessage.ConvertPayloadToString());
            }
        }

        private void MqttMessageArrived(MqttApplicationMessageReceivedEventArgs args)
        {
            this.StateChanged?.Invoke(PluginStates.Operational);
            if (logger.IsEnabled(LogLevel.Trace))
            {
                logger.LogTrace("Von: {topic}: {message}", args.ApplicationMessage.Topic,
                    Encoding.UTF8.GetString(args.ApplicationMessage.Payload));
            }
        }

        #endregion

        /// <summary>
        /// The handlers are registered before client.StartAsync, so no connection event raised
        /// during start-up is missed.
        /// </summary>
        public async Task StartAsync()
        {
            lock (this.startAsyncLock)
            {
                if (this.isInitAlreadyEntered)
                {
                    return;
                }

                this.isInitAlreadyEntered = true;
            }

            StateChanged?.Invoke(PluginStates.Initializing);

            await Task.Run(() =>
            {
                this.client.UseDisconnectedHandler(args => { MqttClientConnectionClosed(args); });
                this.client.UseConnectedHandler(args => { MqttClientConnectionEstablished(args); });
                this.client.UseApplicationMessageReceivedHandler(args => { MqttMessageArrived(args); });
                this.client.ApplicationMessageProcessedHandler =
                    new ApplicationMessageProcessedHandlerDelegate(args => { MqttMessageDelivered(args); });
                this.client.ApplicationMessageSkippedHandler =
                    new ApplicationMessageSkippedHandlerDelegate(args => { MqttMessageSkipped(args); });
                this.client.ConnectingFailedHandler =
                    new ConnectingFailedHandlerDelegate(args => { MqttClientConnectionFailed(args); });
            }, this.internalCancellationToken);

            await this.client.StartAsync(this.mqttClientOptions);
       }

        public async Task StopAsync()
        {
            Stop();
        }

        /// <summary>
        /// The stopped flag is checked again inside the lock because Stop can be entered twice at
        /// once, e.g. from StopAsync and from the publish block's continuation that the
        /// cancellation below triggers. The second caller waits and then returns.
        /// </summary>
        private void Stop()
        {
            if (this.stopped)
            {
                return;
            }

            lock (this.stoppedLock)
            {
                if (this.stopped)
                {
                    return;
                }

                try
                {
                    // Cancels all three dataflow blocks, which ends the publish block and, through
                    // its continuation, finishes Completion.
                    this.internalCancellationTokenSource.Cancel();
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Could not trigger internal cancellation");
                    StateChanged?.Invoke(PluginStates.Error, $"Could not send mqtt message. {ex}");
                }

                try
                {
                    lock (this.timerLock)
                    {
                        this.stoppedTimer = true;
                        this.triggerBatchTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Could not change (stop) batch timer.");
                    StateChanged?.Invoke(PluginStates.Error, $"Could not change (stop) batch timer. {ex}");
                }

                StopSender();

                this.StateChanged?.Invoke(PluginStates.Stopped);
                this.stopped = true;
            }

            void StopSender()
            {
                logger.LogInformation("Shut down MqttHandler plugin {PluginName}", Name);

                lock (this.pluginStatusLock)
                {
                    try
                    {
                        // Waits half a second before disposing the client, then marks the plugin
                        // Down even if disposal threw, so Publish refuses further messages.
                        Task.Delay(500).Wait();
                        this.client.Dispose();
                    }
                    catch (Exception e) {
                        logger.LogError(e, "Could not dispose mqtt client.");
                    }

                    this.pluginStatus = MqttPluginStatus.Down;
                }

                logger.LogInformation("Mqtt client stopped.");
            }
        }

        /// <summary>
        /// Finishes only after the publish stage has ended and Stop has run.
        /// </summary>
        public Task Completion => this.taskCompletionSource.Task;

        public void Complete()
        {
            incomingMessagesBlock.Complete();
        }

        public void Fault(Exception exception)
        { 
            incomingMessagesBlock.Fault(exception);
        }

        /// <summary>
        /// Forwards offers straight to the entry block, so its cancellation and completion decide
        /// whether a message is accepted.
        /// </summary>
        public DataflowMessageStatus OfferMessage(
            DataflowMessageHeader messageHeader
            , JObject messageValue
            , ISourceBlock<JObject> source
            , bool consumeToAccept
        )
        {
            return 
                incomingMessagesBlock.OfferMessage(messageHeader, messageValue, source, consumeToAccept);
        }

        /// <summary>
        /// Messages without a non-empty "data" token are dropped, e.g. {"data":{}} is skipped and
        /// {"data":{"x":1}} is batched. Nothing is batched once stopping has begun.
        /// </summary>
        private async Task BatchMessageAsync(JObject message, CancellationToken cancellationToken)
        {
            if (message?["data"]?.HasValues != true)
            {
                return;
            }

            if (this.stopped)
            {
                return;
            }

            if (this.stoppedTimer)
            {
                return;
            }

            lock (this.timerLock)
            {
                if (this.stoppedTimer)
                {
                    return;
                }

                // Only the first message after a flush arms the timer; later ones keep the earlier
                // deadline.
                if (!this.isBatchTimerRunning)
                {
                    StartBatchTimer(this.mqttConfiguration.MessageCombineCounterMs, Timeout.Infinite);
                }
            }

            // SendAsync waits while the batch block cannot accept the message, and ends early when
            // the passed token is cancelled.
            await batchMessagesBlock.SendAsync(message, cancellationToken);

            this.StateChanged?.Invoke(PluginStates.Operational);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Releases everything once. The managed parts are disposed only when disposing is true,
        /// while the Serilog logger and the service provider are disposed in both cases.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                Stop();
                // Detaches the trace forwarder from MQTTnet's static logger, so it no longer
                // references this instance.
                MqttNetGlobalLogger.LogMessagePublished -= this.globalLogMessageHandler;
                this.triggerBatchTimer.Dispose();
                this.internalCancellationTokenSource.Dispose();
            }

            logger.LogInformation("Mqtt plugin disposed :)");
            this.serilogger?.Dispose();
            this.serviceProvider?.Dispose();
            this.disposed = true;
        }

        [Obsolete("Only use before LUNA-60")]
        public static IMqttConfiguration LoadConfig(string filePath, string applicationConfigurationPath)
        {
            using (var fileStream = File.OpenRead(CommonPluginHelper.SubstituteSpecialPath(filePath, applicationConfigurationPath)))
            {
                var ser = new System.Xml.Serialization.XmlSerializer(typeof(MqttConfiguration));
                return ser.Deserialize(fileStream) as IMqttConfiguration;
            }
        }

        #region Private methods

        /// <summary>
        /// Returns without sending while stopped, not Initialized, or while the managed client is
        /// not started.
        /// </summary>
        private void Publish(JObject value)
        {
            if (this.stopped || this.pluginStatus == MqttPluginStatus.Down || this.pluginStatus == MqttPluginStatus.PendingInitialisation)
            {
                return;
            }

            if (!this.client.IsStarted)
            {
                return;
            }

            try
            {
                if (logger.IsEnabled(LogLevel.Trace))
                {
                    logger.LogTrace("Send message: {value}", JsonConvert.SerializeObject(value));
                }

                // Builds the payload from the JSON with the configured compressor and sends it at
                // QoS 1 without retain.
                var mqttMessage = new MqttMessage(this.mqttConfiguration.Topic, value, MqttQoS.AtLeastOnce, false, compressor);

                // In offline mode the message is only logged as a warning, and nothing is handed
                // to the client.
                if (this.offline)
                {
                    logger.LogWarning(
                        "Offline mode. Discarded message to {Topic}, QoS {QoS}, Retain {Retain}. Message: {Message}",
                        mqttMessage.Topic, mqttMessage.QosLevel, mqttMessage.Retain,
                        JsonConvert.SerializeObject(mqttMessage.JsonMessage));
                }
                else
                {
                    var applicationMessage = new MqttApplicationMessageBuilder()
                            .WithTopic(mqttMessage.Topic)
                            .WithPayload(mqttMessage.Message)
                            .WithAtLeastOnceQoS()
                            .Build();

                    // Blocks until the managed client accepts the message. Any failure, including
                    // cancellation, is caught below and reported as Error through StateChanged.
                    this.client.PublishAsync(applicationMessage, this.internalCancellationToken).Wait();
                    
                }
                
            }
            catch (Exception ex)
            {
                this.StateChanged?.Invoke(PluginStates.Error, $"Could not send mqtt message. {ex}");
                logger.LogError(ex, "Could not send mqtt message.");
            }

        }

        /// <summary>
        /// Callers hold timerLock; the flag is set before Change, so the callback, which clears it
        /// under the same lock, cannot be overtaken.
        /// </summary>
        private void StartBatchTimer(int dueTime, int period)
        {
            if (this.stopped || this.stoppedTimer)
            {
                return;
            }

            this.isBatchTimerRunning = true;
            this.triggerBatchTimer.Change(dueTime, period);
        }

        #endregion
    }
}
