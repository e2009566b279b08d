using System.Threading;

namespace Taltalin.Agent.Infrastructure.Dataflow.MessageBuilder
{
    public interface IMessageBuilderFactory<TInput, TState, TOutput>
    {
        /// <summary>
        /// Creates a builder that runs the delegate for each input, starting from the initial
        /// state, with input buffered up to the given capacity.
        /// </summary>
        IMessageBuilder<TInput, TState, TOutput> CreateMessageBuilder(TState initialState,
            ProcessIncomingMessage<TInput, TState, TOutput> processIncomingMessage, CancellationToken cancellationToken,
            int boundedCapacity);
    }


    /// <summary>
    /// Delegate for processing incoming messages and passing new messages to the messages-buffers.
    /// Type of state should be a immutable type or a type that is thread-safe.
    /// </summary>
    /// <typeparam name="TInput">Type of messages in the input buffer.</typeparam>
    /// <typeparam name="TState">Type of messages of the state-buffer.</typeparam>
    /// <typeparam name="TOutput">Type of messages of the output buffer.</typeparam>
    /// <param name="incomingMessage">The incoming message.</param>
    /// <param name="state">The current state. Should be immutable or thread-safe. The function should create a new state when something changes and return that.</param>
    /// <param name="output">A reference to the router that is managing all instances of processIncomingMessages.</param>
    /// <returns>Returns the new state.</returns>
    public delegate TState ProcessIncomingMessage<in TInput, TState, TOutput>(TInput incomingMessage, TState state,
        Output<TOutput> output);

    /// <summary>
    /// Delegate for sending messages to the bus that is managing all message-builders.
    /// </summary>
    /// <typeparam name="TOutput">Type of messages that will get send to the bus.</typeparam>
    /// <param name="message">The message that should get send to the bus.</param>
    public delegate void Output<in TOutput>(TOutput message);
}
