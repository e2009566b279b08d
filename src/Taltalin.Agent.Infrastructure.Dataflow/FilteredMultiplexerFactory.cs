/*
 * Builds filtered multiplexers that all share the logger factory passed at construction. Each one
 * gets either a caller-supplied cloning function or the pass-through one, and with the
 * pass-through one every target receives the same message instance.
 */
using System;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace Taltalin.Agent.Infrastructure.Dataflow
{
    public class FilteredMultiplexerFactory<TFilterKey, TMessage> : IFilteredMultiplexerFactory<TFilterKey, TMessage>
    {
        private readonly ILoggerFactory loggerFactory;

        public FilteredMultiplexerFactory(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
        }

        /// <summary>
        /// The multiplexer constructor throws ArgumentNullException for a null deriveKey,
        /// cloningFunction or logger factory.
        /// </summary>
        public IFilteredMultiplexer<TFilterKey, TMessage> CreateMultiplexer(
            Func<TMessage, TFilterKey> deriveKey,
            Func<TMessage, TMessage> cloningFunction,
            CancellationToken cancellationToken)
        {
            return new FilteredMultiplexer<TFilterKey, TMessage>(deriveKey, cloningFunction, this.loggerFactory, cancellationToken);
        }

        public IFilteredMultiplexer<TFilterKey, TMessage> CreateMultiplexer(
            Func<TMessage, TFilterKey> deriveKey,
            CancellationToken cancellationToken)
        {
            return new FilteredMultiplexer<TFilterKey, TMessage>(deriveKey, this.loggerFactory, cancellationToken);
        }
    }
}
