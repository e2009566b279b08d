/*
 * Builds and starts a dataflow pipeline. Ingress plugins feed one shared multiplexer that routes
 * each message by its "IngressKey" to one message builder per usable mapping. Each builder
 * translates messages through the mapper and passes them to its own egress multiplexer. That
 * multiplexer forwards copies to the egress plugins the mapping names. Egress plugins are all
 * started before any ingress plugin is linked or started, so outputs are ready before input
 * arrives. BuildAsync returns a task that finishes once the ingress multiplexer, every builder and
 * every egress multiplexer has completed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Taltalin.Agent.Application.Core.Configuration.Mapping;
using Taltalin.Agent.Extensibility.Egress.Interface;
using Taltalin.Agent.Extensibility.Ingress.Interface;
using Taltalin.Agent.Infrastructure.Dataflow;
using Taltalin.Agent.Infrastructure.Dataflow.MessageBuilder;
using Taltalin.Agent.Infrastructure.Dataflow.MessageBuilder.Translator;
using Microsoft.Extensions.Logging;

namespace Taltalin.Agent.Application.Core
{
    public class InfrastructureFactory
    {
        /// <summary>
        /// Passed as the capacity argument to every message builder created in BuildAsync.
        /// </summary>
        private const int MessageBuilderBoundedCapacity = 1000;

        private readonly ILoggerFactory loggerFactory;
        private readonly IMapper mapper;
        private readonly IMessageBuilderFactory<JObject, MessageState, JObject> messageBuilderFactory;
        private readonly IFilteredMultiplexerFactory<string, JObject> ingressFilteredMultiplexerFactory;
        private readonly IFilteredMultiplexerFactory<int, JObject> egressFilteredMultiplexerFactory;

        public InfrastructureFactory(
            ILoggerFactory loggerFactory,
            IMapper mapper,
            IMessageBuilderFactory<JObject, MessageState, JObject> messageBuilderFactory,
            IFilteredMultiplexerFactory<string, JObject> ingressFilteredMultiplexerFactory,
            IFilteredMultiplexerFactory<int, JObject> egressFilteredMultiplexerFactory)
        {
            this.loggerFactory = loggerFactory;
            this.mapper = mapper;
            this.messageBuilderFactory = messageBuilderFactory;
            this.ingressFilteredMultiplexerFactory = ingressFilteredMultiplexerFactory;
            this.egressFilteredMultiplexerFactory = egressFilteredMultiplexerFactory;
        }

        /// <summary>
        /// The outer task ends when startup ends; the inner task tracks pipeline completion. Egress
        /// plugins are matched to mapping targets by Name. Cancellation during wiring throws
        /// OperationCanceledException. An egress start failure is rethrown, while an ingress start
        /// failure is only logged.
        /// </summary>
        public async Task<Task> BuildAsync(
            List<IIngressPlugin> ingressPlugins,
            List<IEgressPluginTpl> egressPlugins,
            IMappingConfig mappingsConfig,
            CancellationToken cancellationToken)
        {
            var completionTasks = new List<Task>();

            var logger = this.loggerFactory.CreateLogger("Infrastructure builder");

            // Configure data stream from MessageBuilder to egress
            var mappings = mappingsConfig.Mappings;

            logger.LogDebug("Creating ingress multiplexer");
            var ingressMux = this.ingressFilteredMultiplexerFactory.CreateMultiplexer(
                message =>
                {
                    // A message with a missing or empty key is logged and routed under the
                    // empty-string key.
                    if (string.IsNullOrEmpty(message["IngressKey"]?.ToString()))
                    {
                        logger.LogError(
                            "No ingressKey defined for message. Message is thrown away. Message = {Message}",
                            message);
                        return string.Empty;
                    }

                    return message["IngressKey"]?.ToString();
                },
                (JObject original) =>
                {
                    // Each target receives its own deep copy, so builders for different keys never
                    // share one mutable JObject.
                    return (JObject)original.DeepClone();
                },
                    cancellationToken);
            completionTasks.Add(ingressMux.Completion);

            foreach (var mapping in mappings)
            {
                // A mapping with no targets or no key gets no builder, so messages carrying its
                // key have no target here.
                if (mapping.TargetPlugins == null || !mapping.TargetPlugins.Any())
                {
                    logger.LogError(
                        "No target plugin configured for mapping with type: {MappingType}",
                        mapping.Event.Type);
                    continue;
                }

                if (mapping.IngressKey == null)
                {
                    logger.LogError(
                        "No ingress key configured for mapping with type: {MappingType}",
                        mapping.Event.Type);
                    continue;
                }

                logger.LogDebug("Creating message builder for ingress key {IngressKey}", mapping.IngressKey);

                // The foreach variable is scoped per iteration, so each lambda translates with its
                // own mapping. The builder emits exactly one translated message per input and
                // returns the state unchanged.
                var messageBuilder = this.messageBuilderFactory.CreateMessageBuilder(
                    new MessageState(),
                    (incomingMessage, state, output) =>
                    {
                        JObject translated = this.mapper.Translate(incomingMessage, mapping);
                        output(translated);

                        return state;
                    },
                    cancellationToken,
                    MessageBuilderBoundedCapacity);
                completionTasks.Add(messageBuilder.Completion);

                logger.LogDebug(
                    "Linking ingress multiplexer to message builder with key {IngressKey} (2)",
                    mapping.IngressKey);
                ingressMux.AddTarget(mapping.IngressKey, messageBuilder);

                logger.LogDebug(
                    "Creating egress multiplexer for message builder with key {IngressKey}",
                    mapping.IngressKey);
                // Every message gets this same constant key, and every matched plugin is added
                // under it. As a result, each translated message goes to all of the mapping's
                // target plugins.
                var eventTypeId = 0x11;
                var egressMux = this.egressFilteredMultiplexerFactory.CreateMultiplexer(
                    message =>
                    {
                        return eventTypeId;
                    },
                    original =>
                {
                    // A null input is logged and yields null instead of throwing on DeepClone.
                    if (original == null)
                    {
                        logger.LogError("Egress multiplexer received null");
                        return null;
                    }

                    return (JObject)original.DeepClone();
                    },
                    cancellationToken);
                completionTasks.Add(egressMux.Completion);

                logger.LogDebug(
                    "Linking message builder with key {IngressKey} to corresponding egress multiplexer (3)",
                    mapping.IngressKey);
                // PropagateCompletion makes the egress multiplexer complete, or fault, when this
                // builder does, so the chain drains in order.
                messageBuilder.LinkTo(
                    egressMux,
                    new System.Threading.Tasks.Dataflow.DataflowLinkOptions
                    {
                        PropagateCompletion = true
                    });

                foreach (var targetPlugin in mapping.TargetPlugins)
                {
                    // Targets with no plugin of that Name are skipped silently. If several plugins
                    // share a name, only the first one is used.
                    var egressPlugin = egressPlugins.FirstOrDefault(plug =>
                    plug.Name == targetPlugin.Name);

                    if (egressPlugin != null)
                    {
                        logger.LogDebug(
                            "Linking egress multiplexer for key {IngressKey} to egress plugin {PluginName} (4)",
                            mapping.IngressKey,
                            targetPlugin.Name);
                        egressMux.AddTarget(eventTypeId, egressPlugin);
                    }
                }

                // Checked once per mapping. Throwing here leaves the blocks already built in place
                // and starts no plugin.
                cancellationToken.ThrowIfCancellationRequested();
            }

            // Start egress plugins
            var egressPluginsStartTasks = new List<Task>();
            foreach (var plugin in egressPlugins)
            {
                // StartAsync takes no token. The token only cancels the Task.Run if it fires
                // before the delegate starts running.
                egressPluginsStartTasks.Add(Task.Run(async () => await plugin.StartAsync(), cancellationToken));
            }

            var egressPluginsStarted = Task.WhenAll(egressPluginsStartTasks);

            // Cancellation at this point throws even though egress plugins may already be
            // starting.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                logger.LogInformation("Waiting for all egress plugins to start...");
                // Awaiting WhenAll rethrows only the first inner exception. The full set is logged
                // from egressPluginsStarted.Exception below.
                await egressPluginsStarted;
                logger.LogInformation("...all egress plugins started.");
            }
            catch (Exception ex)
            {
                // On cancellation the method returns without starting ingress plugins, and the
                // caller still gets the pipeline completion task; a failure fails the build.
                if (egressPluginsStarted.IsCanceled)
                {
                    logger.LogInformation("Egress plugins were cancelled while waiting for them to start.");
                    return Task.WhenAll(completionTasks);
                }

                // Rethrowing makes the outer task of BuildAsync fault, so the caller never
                // receives a completion task.
                if (egressPluginsStarted.IsFaulted)
                {
                    logger.LogError(egressPluginsStarted.Exception, "Egress plugins failed to start.");
                    throw;
                }

                // Reached only if an exception escapes while the combined task is neither
                // cancelled nor faulted.
                logger.LogError(ex, "Egress plugins failed to start, but starting was neither cancelled, nor faulted. This is unexpected behaviour.");
                return Task.WhenAll(completionTasks);
            }

            // Start ingress plugins
            var ingressPluginsStartTasks = new List<Task>();
            foreach (var plugin in ingressPlugins)
            {
                logger.LogDebug(
                    "Linking ingress plugin {Name} to ingress multiplexer (1)",
                    plugin.Name);
                // Linked without PropagateCompletion: the shared ingress multiplexer completes
                // only once every ingress plugin has completed (below).
                plugin.LinkTo(ingressMux, new System.Threading.Tasks.Dataflow.DataflowLinkOptions());

                // Each plugin is linked before it starts, so no message it produces can be emitted
                // while it is still unlinked.
                logger.LogInformation("Starting ingress plugin: {PluginName}", plugin.Name);
                ingressPluginsStartTasks.Add(Task.Run(
                    async () => await plugin.StartAsync(),
                    cancellationToken));
            }

            // With no ingress plugins this continuation is never set up, so this method never
            // completes the ingress multiplexer. For example, with two plugins where one faults,
            // the multiplexer is faulted with the AggregateException once both have finished.
            if (ingressPlugins.Any())
                _ = Task.WhenAll(ingressPlugins.Select(plugin => plugin.Completion)).ContinueWith(all =>
                {
                    // Completing the ingress multiplexer is the step that lets completion flow on
                    // through the builders and egress multiplexers.
                    if (all.IsFaulted) ingressMux.Fault(all.Exception); else ingressMux.Complete();
                });

            var ingressPluginsStarted = Task.WhenAll(ingressPluginsStartTasks);

            try
            {
                logger.LogInformation("Waiting for all ingress plugins to start...");
                await ingressPluginsStarted;
                logger.LogInformation("...all ingress plugins started.");
            }
            catch (Exception ex)
            {
                // Unlike egress startup, no failure here is rethrown. The caller still gets the
                // completion task, and the plugins stay linked.
                if (ingressPluginsStarted.IsCanceled)
                {
                    logger.LogInformation("Ingress plugins were cancelled while waiting for them to start.");
                    return Task.WhenAll(completionTasks);
                }

                if (ingressPluginsStarted.IsFaulted)
                {
                    logger.LogError(ingressPluginsStarted.Exception, "Ingress plugins failed to start.");
                    return Task.WhenAll(completionTasks);
                }

                logger.LogError(ex, "Ingress plugins failed to start, but starting was neither cancelled, nor faulted. This is unexpected behaviour.");
                return Task.WhenAll(completionTasks);
            }

            // All plugins started. The returned task ends once every multiplexer and builder has
            // completed.
            return Task.WhenAll(completionTasks);
        }
    }
}
