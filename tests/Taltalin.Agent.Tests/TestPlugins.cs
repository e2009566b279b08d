/*
 * Provides two test doubles for routing tests. TestIngressPlugin reuses IngressPluginSourceBlock
 * and posts straight into its OutputBlock. TestEgressPlugin forwards offers, completion and faults
 * to an ActionBlock that queues every message it gets. Neither double raises StateChanged, and its
 * StartAsync behaviour can be replaced through the Start field.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Newtonsoft.Json.Linq;
using Taltalin.Agent.Extensibility.CommonPluginHelpers;
using Taltalin.Agent.Extensibility.Egress.Interface;
using Taltalin.Agent.Extensibility.Ingress.Interface;

namespace Taltalin.Agent.Tests
{
    /// <summary>
    /// An ingress plugin whose messages the test posts.
    /// </summary>
    internal sealed class TestIngressPlugin : IngressPluginSourceBlock, IIngressPlugin
    {
        public TestIngressPlugin(string name) : base(CancellationToken.None) => Name = name;

        public string Name { get; }
        public event StateChangedDelegate StateChanged;
        /// <summary>
        /// This returns whatever OutputBlock.Post returns, so it is false when the block declines
        /// the message.
        /// </summary>
        public bool Post(JObject message) => OutputBlock.Post(message);
        public Task StartAsync() => Task.CompletedTask;
        public Task StopAsync() => Task.CompletedTask;
        public void Dispose() { }
    }

    /// <summary>
    /// An egress plugin that keeps what it receives.
    /// </summary>
    internal sealed class TestEgressPlugin : IEgressPluginTpl
    {
        /// <summary>
        /// The ActionBlock enqueues on its own task while the test reads, so the queue must be
        /// concurrent.
        /// </summary>
        public readonly ConcurrentQueue<JObject> Received = new ConcurrentQueue<JObject>();
        private readonly ActionBlock<JObject> block;

        public TestEgressPlugin(string name)
        {
            Name = name;
            block = new ActionBlock<JObject>(message => Received.Enqueue(message));
        }

        public string Name { get; }
        public event StateChangedDelegate StateChanged;
        public Task Completion => block.Completion;
        /// <summary>
        /// A public field, so a test can swap in a delegate that throws and make StartAsync fail.
        /// </summary>
        public Func<Task> Start = () => Task.CompletedTask;
        public Task StartAsync() => Start();
        public Task StopAsync() => Task.CompletedTask;
        public void Complete() => block.Complete();
        public void Fault(Exception exception) => ((IDataflowBlock)block).Fault(exception);
        public void Dispose() { }
        /// <summary>
        /// Offers go straight to the ActionBlock, so linking, declining and completion behave
        /// exactly as that block's do.
        /// </summary>
        public DataflowMessageStatus OfferMessage(DataflowMessageHeader header, JObject message, ISourceBlock<JObject> source, bool consumeToAccept) =>
            ((ITargetBlock<JObject>)block).OfferMessage(header, message, source, consumeToAccept);
    }
}
