using System.Threading.Tasks.Dataflow;

namespace Taltalin.Agent.Infrastructure.Dataflow.MessageBuilder
{
    /// <summary>
    /// A block that takes input messages and emits the outputs that the processing function writes.
    /// </summary>
    public interface IMessageBuilder<TInput, TState, TOutput> : IPropagatorBlock<TInput, TOutput>
    {
    }
}
