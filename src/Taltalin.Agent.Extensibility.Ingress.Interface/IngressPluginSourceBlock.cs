using System;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Newtonsoft.Json.Linq;

namespace Taltalin.Agent.Extensibility.Ingress.Interface
{
    /// <summary>
    /// The source block side of an ingress plugin: the messages posted to OutputBlock are offered to
    /// the agent. The block ends only when the agent's token is cancelled, because its completion
    /// would complete the ingress multiplexer that all ingress plugins share.
    /// </summary>
    public abstract class IngressPluginSourceBlock : ISourceBlock<JObject>
    {
        protected IngressPluginSourceBlock(CancellationToken cancellationToken)
        {
            OutputBlock = new BufferBlock<JObject>(new DataflowBlockOptions { CancellationToken = cancellationToken });
        }

        protected BufferBlock<JObject> OutputBlock { get; }

        public Task Completion => OutputBlock.Completion;

        public void Complete() => OutputBlock.Complete();

        public void Fault(Exception exception) => ((IDataflowBlock)OutputBlock).Fault(exception);

        public IDisposable LinkTo(ITargetBlock<JObject> target, DataflowLinkOptions linkOptions) => OutputBlock.LinkTo(target, linkOptions);

        public JObject ConsumeMessage(DataflowMessageHeader messageHeader, ITargetBlock<JObject> target, out bool messageConsumed) =>
            ((ISourceBlock<JObject>)OutputBlock).ConsumeMessage(messageHeader, target, out messageConsumed);

        public bool ReserveMessage(DataflowMessageHeader messageHeader, ITargetBlock<JObject> target) =>
            ((ISourceBlock<JObject>)OutputBlock).ReserveMessage(messageHeader, target);

        public void ReleaseReservation(DataflowMessageHeader messageHeader, ITargetBlock<JObject> target) =>
            ((ISourceBlock<JObject>)OutputBlock).ReleaseReservation(messageHeader, target);
    }
}
