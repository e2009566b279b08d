/*
 * Creates message builders that all share the one logger given at construction. Each call returns
 * a new builder with its own state, starting from initialState, and a boundedCapacity of zero or
 * less makes its constructor throw ArgumentException.
 */
using System.Threading;
using Microsoft.Extensions.Logging;

namespace Taltalin.Agent.Infrastructure.Dataflow.MessageBuilder
{
    public class MessageBuilderFactory<TInput, TState, TOutput> : IMessageBuilderFactory<TInput, TState, TOutput>
    {
        private readonly ILogger<MessageBuilder<TInput, TState, TOutput>> logger;

        public MessageBuilderFactory(ILogger<MessageBuilder<TInput, TState, TOutput>> logger)
        {
            this.logger = logger;
        }

        public IMessageBuilder<TInput, TState, TOutput> CreateMessageBuilder(
            TState initialState, 
            ProcessIncomingMessage<TInput, TState, TOutput> processIncomingMessage,
            CancellationToken cancellationToken,
            int boundedCapacity)
        {
            return new MessageBuilder<TInput, TState, TOutput>(initialState, processIncomingMessage, this.logger, cancellationToken, boundedCapacity);
        }
    }
}
