/*
 * Declares a dataflow target block that accepts keyed target registrations through AddTarget. Its
 * factory builds one from a key-deriving function, a cancellation token and, in one overload, a
 * message-cloning function.
 */
using System;
using System.Threading;
using System.Threading.Tasks.Dataflow;

namespace Taltalin.Agent.Infrastructure.Dataflow
{
    public interface IFilteredMultiplexer<in TFilterKey, TMessage> : ITargetBlock<TMessage>
    {
        void AddTarget(TFilterKey key, ITargetBlock<TMessage> target);
    }

    public interface IFilteredMultiplexerFactory<TFilterKey, TMessage>
    {
        IFilteredMultiplexer<TFilterKey, TMessage> CreateMultiplexer(Func<TMessage, TFilterKey> deriveKey,
            Func<TMessage, TMessage> cloningFunction, CancellationToken cancellationToken);

        IFilteredMultiplexer<TFilterKey, TMessage> CreateMultiplexer(Func<TMessage, TFilterKey> deriveKey,
            CancellationToken cancellationToken);
    }
}
