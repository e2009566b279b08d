/*
 * Implements an OPC UA ingress plugin. The constructor loads the configuration, a per-plugin
 * Serilog log, the mapper, the subscriptions file, and the optional aggregations and regexes.
 * StartAsync opens a session and creates one subscription per configured item, with data-change
 * and event monitored items, and reports each state through StateChanged. Each notification is
 * translated, passed through the mapper and posted to the inherited OutputBlock. CloseSession
 * swaps the session out atomically, so StopAsync, Dispose, a failed start and token cancellation
 * can all call it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Opc.Ua;
using Opc.Ua.Client;
using Taltalin.Agent.Extensibility.CommonPluginHelpers;
using Taltalin.Agent.Extensibility.CommonPluginHelpers.Mapper;
using Taltalin.Agent.Extensibility.CommonPluginHelpers.Mapper.Mapping;
using Taltalin.Agent.Extensibility.Ingress.Interface;
using Taltalin.Agent.Extensibility.Ingress.Plugins.OpcUa.Configuration.AppSettings;
using Taltalin.Agent.Infrastructure.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.OpcUa
{
    /// <summary>
    /// The OPC UA ingress plugin: connects a session to the configured endpoint, subscribes to the
    /// variables and events of the subscriptions file and posts their mapped messages.
    /// </summary>
    public class OpcUaHandlerTpl : IngressPluginSourceBlock, IIngressPlugin
    {
        private readonly IOpcUaConfiguration configuration;
        private readonly string applicationConfigurationPath;
        private readonly Serilog.Core.Logger serilogger;
        private readonly ServiceProvider serviceProvider;
        private readonly ILogger logger;
        private readonly Mapper mapper;
        private readonly SubscriptionConfig subscriptionConfig;
        /// <summary>
        /// Null when no Aggregations file name is set; it is handed to the translator as is.
        /// </summary>
        private readonly IAggregationConfig aggregationConfig;
        /// <summary>
        /// Both regexes stay null when their setting is empty or missing, and are passed to the
        /// translators that way.
        /// </summary>
        private readonly Regex variableNameRegex;
        private readonly Regex nodeIdRegex;
        /// <summary>
        /// Starts null and is passed by ref on every data change, so the translator can carry or
        /// replace it from one notification to the next.
        /// </summary>
        private List<DataObject> dataObjectReference;
        /// <summary>
        /// Null until StartAsync connects, and null again after CloseSession.
        /// </summary>
        private Session session;

        public OpcUaHandlerTpl(string name, string configurationFile, CancellationToken cancellationToken, bool offline,
            string applicationConfigurationPath, string logsDirectory)
            : base(cancellationToken)
        {
            Name = name;
            this.applicationConfigurationPath = applicationConfigurationPath;
            configuration = new OpcUaConfiguration().Load(CommonPluginHelper.SubstituteSpecialPath(configurationFile, applicationConfigurationPath));

            serviceProvider = new ServiceCollection()
                .AddLogging(builder => builder.SetMinimumLevel(LogLevel.Trace))
                .BuildServiceProvider();
            // For logsDirectory "logs" and Name "Opc1", the log file is the full path of
            // logs/Opc1/Opc1.log; the level defaults to Information when there is no Logger
            // section.
            serilogger = Utils.CreateDefaultLogger(Path.GetFullPath(Path.Combine(logsDirectory, Name, $"{Name}.log")),
                configuration.Logger?.LogLevel ?? LogLevel.Information);
            var loggerFactory = Serilog.SerilogLoggerFactoryExtensions.AddSerilog(serviceProvider.GetService<ILoggerFactory>(), serilogger);
            logger = loggerFactory.CreateLogger<OpcUaHandlerTpl>();
            logger.LogInformation("Starting OPC UA plugin {Name}", Name);

            mapper = new Mapper(new MappingConfig(), loggerFactory.CreateLogger<Mapper>());
            // Mappings and Subscriptions are read without null checks, so both must be configured;
            // only Aggregations is optional.
            mapper.LoadConfig(GetPath(configuration.Mappings.FilePath, configuration.Mappings.FileName));
            subscriptionConfig = new SubscriptionConfig().Load(GetPath(configuration.Subscriptions.FilePath, configuration.Subscriptions.FileName));
            if (!string.IsNullOrEmpty(configuration.Aggregations?.FileName))
            {
                aggregationConfig = new AggregationConfig().Load(GetPath(configuration.Aggregations.FilePath, configuration.Aggregations.FileName));
            }

            if (!string.IsNullOrEmpty(configuration.VariableNameRegex))
            {
                variableNameRegex = new Regex(configuration.VariableNameRegex);
            }

            if (!string.IsNullOrEmpty(configuration.NodeIdRegex))
            {
                nodeIdRegex = new Regex(configuration.NodeIdRegex);
            }

            // Cancelling the agent token closes the session; if the token is already cancelled,
            // the callback runs at once while session is still null, which does nothing.
            cancellationToken.Register(CloseSession);
        }

        public event StateChangedDelegate StateChanged;

        public string Name { get; }

        /// <summary>
        /// Loads the application configuration, connects the session and creates the subscriptions.
        /// </summary>
        public async Task StartAsync()
        {
            StateChanged?.Invoke(PluginStates.Initializing);
            try
            {
                var applicationConfiguration = await ApplicationConfiguration.Load(
                    GetPath(configuration.ApplicationConfig.FilePath, configuration.ApplicationConfig.FileName), ApplicationType.Client);
                // Security is requested unless MaxSecurityMode equals "None" exactly; the
                // comparison is ordinal, so "none" still asks for a secure endpoint.
                var endpointDescription = CoreClientUtils.SelectEndpoint(configuration.EndpointUrl, configuration.MaxSecurityMode != "None");
                var endpoint = new ConfiguredEndpoint(null, endpointDescription, EndpointConfiguration.Create(applicationConfiguration));
                var identity = string.IsNullOrEmpty(configuration.UserName) ? null : new UserIdentity(configuration.UserName, configuration.Password);
                session = await Session.Create(applicationConfiguration, endpoint, false, configuration.SessionName ?? Name,
                    configuration.SessionTimeout, identity, configuration.PreferredLocales);

                foreach (var subscriptionItem in subscriptionConfig.Subscriptions)
                {
                    var subscription = new Subscription { DisplayName = subscriptionItem.Name, PublishingInterval = subscriptionItem.PublishingInterval };
                    foreach (var variable in subscriptionItem.Variables)
                    {
                        // NodeId.Parse throws on a malformed id, which ends the whole start in the
                        // catch below; DisplayName falls back to the raw node id string.
                        var monitoredItem = new MonitoredItem
                        {
                            StartNodeId = NodeId.Parse(variable.NodeId),
                            DisplayName = variable.DisplayName ?? variable.NodeId,
                            AttributeId = Attributes.Value
                        };
                        monitoredItem.Notification += OnDataChange;
                        subscription.AddItem(monitoredItem);
                    }

                    foreach (var eventItem in subscriptionItem.Events)
                    {
                        // Each select clause is split on '/' into a browse path, so
                        // "Machine/Severity" becomes two qualified names in namespace 0.
                        var monitoredItem = new MonitoredItem
                        {
                            StartNodeId = NodeId.Parse(eventItem.NodeId),
                            DisplayName = eventItem.DisplayName ?? eventItem.NodeId,
                            AttributeId = Attributes.EventNotifier,
                            Filter = new EventFilter
                            {
                                SelectClauses = new SimpleAttributeOperandCollection(eventItem.SelectClauses.Select(clause =>
                                    new SimpleAttributeOperand { BrowsePath = new QualifiedNameCollection(clause.Split('/').Select(n => new QualifiedName(n))) }))
                            }
                        };
                        monitoredItem.Notification += OnEvent;
                        subscription.AddItem(monitoredItem);
                    }

                    // The subscription is attached to the session before Create, which sends it to
                    // the server.
                    session.AddSubscription(subscription);
                    subscription.Create();
                }

                logger.LogInformation("Connected to {EndpointUrl}", configuration.EndpointUrl);
                StateChanged?.Invoke(PluginStates.Operational);
            }
            catch (Exception ex)
            {
                // A partial start is undone: the session is closed, Error is reported with the
                // message, and the exception is rethrown to the caller.
                logger.LogError(ex, "Could not connect to {EndpointUrl}", configuration.EndpointUrl);
                CloseSession();
                StateChanged?.Invoke(PluginStates.Error, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Only closes the session; OutputBlock stays open, so a later StartAsync can open a new
        /// session that posts into the same block.
        /// </summary>
        public Task StopAsync()
        {
            CloseSession();
            StateChanged?.Invoke(PluginStates.Stopped);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            CloseSession();
            serviceProvider.Dispose();
            serilogger.Dispose();
        }

        /// <summary>
        /// A special path in filePath is resolved against applicationConfigurationPath before
        /// fileName is appended.
        /// </summary>
        private string GetPath(string filePath, string fileName) =>
            Path.Combine(CommonPluginHelper.SubstituteSpecialPath(filePath, applicationConfigurationPath), fileName);

        private void CloseSession()
        {
            // Exchange hands the session to exactly one caller, so overlapping calls from the
            // token callback, StopAsync and Dispose close and dispose it once.
            var closing = Interlocked.Exchange(ref session, null);
            closing?.Close();
            closing?.Dispose();
        }

        private void OnDataChange(MonitoredItem monitoredItem, MonitoredItemNotificationEventArgs e)
        {
            try
            {
                // DequeueValues drains the item's queued values; the node id's identifier is
                // passed on as a string.
                var item = new OpcUaMonitoredItem(monitoredItem.DisplayName, monitoredItem.ClientHandle,
                    monitoredItem.StartNodeId.Identifier.ToString(), monitoredItem.DequeueValues());
                var dataObjects = DataItemTranslator.TranslateToDataObjects(item, variableNameRegex, ref dataObjectReference, aggregationConfig, nodeIdRegex);
                // The mapper is given the local time of translation in Unix milliseconds.
                Post(mapper.Translate(dataObjects, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Data change of {NodeId} not translated", monitoredItem.StartNodeId);
            }
        }

        private void OnEvent(MonitoredItem monitoredItem, MonitoredItemNotificationEventArgs e)
        {
            try
            {
                // The cast holds because OnEvent is attached only to the event items that
                // StartAsync creates with an EventFilter.
                var item = new OpcUaDataItem(monitoredItem, variableNameRegex, ((EventFilter)monitoredItem.Filter).SelectClauses);
                Post(mapper.Translate(mappingConfig => EventTranslator.Translate(item, Name, logger, mappingConfig)));
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Event of {NodeId} not translated", monitoredItem.StartNodeId);
            }
        }

        /// <summary>
        /// Posts the messages that carry something, stamped with the plugin name as IngressKey when
        /// they have none.
        /// </summary>
        private void Post(IEnumerable<JObject> messages)
        {
            foreach (var message in messages.Where(m => m.HasValues))
            {
                // A missing or empty IngressKey is replaced with the plugin Name; a non-empty key
                // is kept.
                if (string.IsNullOrEmpty(message["IngressKey"]?.ToString()))
                {
                    message["IngressKey"] = Name;
                }

                logger.LogDebug("Message: {Message}", message);
                // BufferBlock.Post returns false once the block is cancelled or completed, and the
                // message is then dropped.
                OutputBlock.Post(message);
            }
        }
    }
}
