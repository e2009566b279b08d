/*
 * Wraps a TransformManyBlock that turns each input into zero or more outputs while carrying a
 * state value from one input to the next. The caller's function receives the input, the current
 * state and a callback that emits outputs. Its return value becomes the state for the next input.
 * Every target and source member forwards to that block, so it links, bounds and completes like a
 * standard dataflow block.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Microsoft.Extensions.Logging;

namespace Taltalin.Agent.Infrastructure.Dataflow.MessageBuilder
{
    public class MessageBuilder<TInput, TState, TOutput> : IMessageBuilder<TInput, TState, TOutput>
    {
        private readonly TransformManyBlock<TInput, TOutput> messageTranslator;

        public MessageBuilder(
            TState initialState,
            ProcessIncomingMessage<TInput, TState, TOutput> processIncomingMessage,
            ILogger<MessageBuilder<TInput, TState, TOutput>> logger,
            CancellationToken cancellationToken,
            int boundedCapacity)
        {
            // Zero and negative values are rejected, including DataflowBlockOptions.Unbounded
            // (-1), so the block is always bounded.
            if (boundedCapacity <= 0)
            {
                throw new ArgumentException("boundedCapacity must be > 0");
            }

            // Captured by the transform lambda. With a parallelism of 1 only one input touches it
            // at a time, so no lock is needed.
            TState currentState = initialState;

            this.messageTranslator = new TransformManyBlock<TInput, TOutput>(
                input =>
                {
                    // Outputs are collected and returned only after the function returns, so they
                    // are emitted in callback order. If the function throws, none of this input's
                    // outputs are emitted, the state is not updated and the block faults.
                    List<TOutput> results = new List<TOutput>();
                    currentState = processIncomingMessage(input, currentState, output => { results.Add(output); });
                    return results;
                },
                new ExecutionDataflowBlockOptions
                {
                    BoundedCapacity = boundedCapacity,
                    CancellationToken = cancellationToken,
                    MaxDegreeOfParallelism = 1
                }
            );
        }

        public Task Completion
        {
            get
            {
                return this.messageTranslator.Completion;
            }
        }



        public void Complete()
        {
            this.messageTranslator.Complete();
        }

        public void Fault(Exception exception)
        {
            ((IDataflowBlock) this.messageTranslator).Fault(exception);
        }

        /// <summary>
        /// The explicit casts reach members that the block implements explicitly.
        /// </summary>
        public TOutput ConsumeMessage(DataflowMessageHeader messageHeader, ITargetBlock<TOutput> target, out bool messageConsumed)
        {
            return ((ISourceBlock<TOutput>) this.messageTranslator).ConsumeMessage(messageHeader, target, out messageConsumed);
        }

        public IDisposable LinkTo(ITargetBlock<TOutput> target, DataflowLinkOptions linkOptions)
        {
            return this.messageTranslator.LinkTo(target, linkOptions);
        }

        public DataflowMessageStatus OfferMessage(DataflowMessageHeader messageHeader, TInput messageValue, ISourceBlock<TInput> source, bool consumeToAccept)
        {
            return ((ITargetBlock<TInput>) this.messageTranslator).OfferMessage(messageHeader, messageValue, source, consumeToAccept);
        }

        public void ReleaseReservation(DataflowMessageHeader messageHeader, ITargetBlock<TOutput> target)
        {
            ((ISourceBlock<TOutput>) this.messageTranslator).ReleaseReservation(messageHeader, target);
        }

        public bool ReserveMessage(DataflowMessageHeader messageHeader, ITargetBlock<TOutput> target)
        {
            return ((ISourceBlock<TOutput>) this.messageTranslator).ReserveMessage(messageHeader, target);
        }
    }
}
