using System;
using System.Collections.Concurrent;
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
    internal sealed class TestIngressPlugin : IIngressPlugin
    {
        public readonly BufferBlock<JObject> Buffer = new BufferBlock<JObject>();

        public TestIngressPlugin(string name) => Name = name;

        public string Name { get; }
        public event StateChangedDelegate StateChanged;
        public Task Completion => Buffer.Completion;
        public Task StartAsync() => Task.CompletedTask;
        public Task StopAsync() => Task.CompletedTask;
        public void Complete() => Buffer.Complete();
        public void Fault(Exception exception) => ((IDataflowBlock)Buffer).Fault(exception);
        public void Dispose() { }
        public IDisposable LinkTo(ITargetBlock<JObject> target, DataflowLinkOptions linkOptions) => Buffer.LinkTo(target, linkOptions);
        public JObject ConsumeMessage(DataflowMessageHeader header, ITargetBlock<JObject> target, out bool consumed) => ((ISourceBlock<JObject>)Buffer).ConsumeMessage(header, target, out consumed);
        public bool ReserveMessage(DataflowMessageHeader header, ITargetBlock<JObject> target) => ((ISourceBlock<JObject>)Buffer).ReserveMessage(header, target);
        public void ReleaseReservation(DataflowMessageHeader header, ITargetBlock<JObject> target) => ((ISourceBlock<JObject>)Buffer).ReleaseReservation(header, target);
    }

    /// <summary>
    /// An egress plugin that keeps what it receives.
    /// </summary>
    internal sealed class TestEgressPlugin : IEgressPluginTpl
    {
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
        public Task StartAsync() => Task.CompletedTask;
        public Task StopAsync() => Task.CompletedTask;
        public void Complete() => block.Complete();
        public void Fault(Exception exception) => ((IDataflowBlock)block).Fault(exception);
        public void Dispose() { }
        public DataflowMessageStatus OfferMessage(DataflowMessageHeader header, JObject message, ISourceBlock<JObject> source, bool consumeToAccept) =>
            ((ITargetBlock<JObject>)block).OfferMessage(header, message, source, consumeToAccept);
    }
}
