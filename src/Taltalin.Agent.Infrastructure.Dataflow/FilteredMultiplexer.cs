/*
 * Routes each incoming dataflow message to the target blocks registered under a key derived from
 * that message, optionally cloning it once per target. Upstream offers go through a lock into an
 * inner single-slot action block, which derives the key, looks up the targets and awaits a send to
 * each one. When the inner block ends, a continuation takes the same lock, completes or faults
 * each distinct registered target once, and sets the permanent-decline flag. Only then does it
 * finish the public completion task. Targets must be added with AddTarget before messages for
 * their key arrive, because messages with no matching key are dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Microsoft.Extensions.Logging;

namespace Taltalin.Agent.Infrastructure.Dataflow
{
    /// <summary>
    /// Every target registered under a key receives each message for that key. Keys are compared by
    /// the dictionary's default equality comparer.
    /// </summary>
    public class FilteredMultiplexer<TFilterKey, TMessage> : IFilteredMultiplexer<TFilterKey, TMessage>
    {
        private const int DefaultExceptionEventId = 1;

        /// <summary>
        /// Maps each key to its targets. A bag may hold the same target twice if it was added
        /// twice, and that target then receives each message twice.
        /// </summary>
        private readonly ConcurrentDictionary<TFilterKey, ConcurrentBag<ITargetBlock<TMessage>>> routing;
        /// <summary>
        /// Targets registered with a null key, which receive every message whose derived key is
        /// null.
        /// </summary>
        private readonly ConcurrentBag<ITargetBlock<TMessage>> nullRoute;

        private readonly ILogger logger;

        /// <summary>
        /// Backs Completion. Only the continuation on the inner block sets it, after the targets
        /// have been completed, so awaiting Completion also waits for that propagation.
        /// </summary>
        private readonly TaskCompletionSource<object> completionSource = new TaskCompletionSource<object>();

        private readonly CancellationToken cancellationToken;
        /// <summary>
        /// Inner block that does the routing. It is also the lock object returned by IncomingLock.
        /// </summary>
        private readonly ActionBlock<TMessage> multiplex;

        /// <summary>
        /// Six random characters used only to tell instances apart in the logger category name.
        /// </summary>
        private readonly string id;

        // A finishing multiplexer cannot be interrupted. Once the
        // multiplexer is finishing/declining messages, it's not
        // going to stop. The only way to stop it is by killing
        // the application.
        private volatile bool declinePermanently;

        public FilteredMultiplexer(
            Func<TMessage, TFilterKey> deriveKey,
            Func<TMessage, TMessage> cloningFunction,
            ILoggerFactory loggerFactory,
            CancellationToken token)
        {
            // Picks each of length characters at random from the 62-character pool.
            string GetRandomId(int length)
            {
                Random random = new Random();
                return new string(Enumerable.Repeat("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ1234567890", length)
                    .Select(pool => pool[random.Next(pool.Length)])
                    .ToArray());
            }

            if (deriveKey == null)
            {
                throw new ArgumentNullException(nameof(deriveKey));
            }

            if (cloningFunction == null)
            {
                throw new ArgumentNullException(nameof(cloningFunction));
            }

            if (loggerFactory == null)
            {
                throw new ArgumentNullException(nameof(loggerFactory));
            }

            this.routing = new ConcurrentDictionary<TFilterKey, ConcurrentBag<ITargetBlock<TMessage>>>();
            this.nullRoute = new ConcurrentBag<ITargetBlock<TMessage>>();
            
            this.id = GetRandomId(6);
            this.logger = loggerFactory.CreateLogger($"Filtered multiplexer <{typeof(TFilterKey).Name}, {typeof(TMessage).Name}> #{this.id}");

            this.cancellationToken = token;

            // Capacity 1 and parallelism 1 make the action handle one message at a time, in order.
            // While a send is awaited, the inner block postpones further offers, so back-pressure
            // reaches the source.
            this.multiplex = new ActionBlock<TMessage>(async message =>
                {
                    TFilterKey key = deriveKey(message);

                    List<Task<bool>> sendTasks = new List<Task<bool>>();

                    // Checked before routing and again after each send is started, so a cancelled
                    // token stops the loop between targets. Sends already started stay pending.
                    token.ThrowIfCancellationRequested();

                    bool found = false;
                    ConcurrentBag<ITargetBlock<TMessage>> targets;
                    if (key == null)
                    {
                        targets = this.nullRoute;
                        found = true;
                    }
                    else
                    {
                        found = routing.TryGetValue(key, out targets);
                    }

                    // No target is registered for this key, so the message is dropped without
                    // logging.
                    if (!found)
                    {
                        await Task.CompletedTask;
                        return;
                    }

                    // Enumerating a ConcurrentBag works on a snapshot, so targets added while this
                    // loop runs do not get this message.
                    foreach (ITargetBlock<TMessage> target in targets)
                    {
                        TMessage outgoingMessage = message;
                        // With the pass-through function every target gets the same instance.
                        // Otherwise each target gets its own copy, so three targets cause three
                        // cloning calls.
                        if (cloningFunction != NullCloningFunction)
                        {
                            outgoingMessage = cloningFunction(message);
                        }
                        // Sends to all targets are started before any is awaited. A slow target
                        // therefore delays the next message, but not the other targets' sends of
                        // this one.
                        Task<bool> sendTask = target.SendAsync(outgoingMessage, token);
                        sendTasks.Add(sendTask);

                        token.ThrowIfCancellationRequested();
                    }

                    // WhenAll finishes only when every send has finished. If any send faults or is
                    // cancelled, awaiting it throws and the catch below decides what happens.
                    Task<bool[]> sendCompleted = Task.WhenAll(sendTasks);
                    try
                    {
                        // The flag is true when at least one target declined or returned false.
                        // The message is not retried in that case.
                        bool anyDeclined = (await sendCompleted).Any(success => success == false);
                        if (anyDeclined)
                        {
                            this.logger.LogWarning("Could not send message to a target from a multiplexer: target declined.");
                            return;
                        }
                    }
                    catch (Exception exception)
                    {
                        // If the block's token is cancelled, rethrowing its cancellation ends the
                        // inner block as cancelled. Otherwise the message is just abandoned and
                        // processing continues.
                        if (sendCompleted.IsCanceled)
                        {
                            this.logger.LogInformation("Could not send message to a target from a multiplexer. Sending was cancelled.");
                            token.ThrowIfCancellationRequested();
                            return;
                        }

                        // A faulted send is rethrown. This faults the inner block and, through the
                        // completion continuation, every registered target.
                        if (sendCompleted.IsFaulted)
                        {
                            this.logger.LogError(
                                sendCompleted.Exception,
                                "Could not send message to a target from a multiplexer. Sending threw an exception.");
                            throw;
                        }

                        // Any other exception is logged and swallowed, so the block keeps
                        // processing later messages.
                        this.logger.LogError(
                            exception,
                            "Could not send message to a target from a multiplexer. Sending resulted in an exception, but sending was neither cancelled nor faulted. This is unexpected behaviour.");
                    }
                },
                new ExecutionDataflowBlockOptions
                {
                    BoundedCapacity = 1,
                    CancellationToken = token,
                    EnsureOrdered = true,
                    MaxDegreeOfParallelism = 1
                });

            // Counts continuation runs only so that an error is logged if it ever runs more than
            // once.
            int continuationCount = 0;
            // Runs once the inner block ends, whether through Complete, Fault, an exception thrown
            // by the action or cancellation of the token.
            this.multiplex.Completion.ContinueWith(
                task =>
                {
                    int timesRun = Interlocked.Increment(ref continuationCount);
                    if (timesRun > 1)
                    {
                        this.logger.LogError("Completion is running multiple times: {NumberOfTimes}", timesRun);
                    }

                    this.logger.LogInformation(
                        "Preparting to complete. Cancelled: {Cancelled}, faulted: {Faulted}, completed: {Completed}.",
                        task.IsCanceled,
                        task.IsFaulted,
                        task.IsCompleted);

                    // We are blocking the channel here via a lock so that we can make sure
                    // that no more messages are going to be incoming while we are finishing
                    // things up and propagate the state.
                    this.logger.LogDebug("Acquiring lock...");
                    // This is the same lock used by OfferMessage and AddTarget, so no offer or
                    // registration can interleave with the propagation.
                    lock (this.IncomingLock)
                    {
                        this.logger.LogDebug("...lock acquired.");
                        // Deduplicated, so a target registered under several keys, or in both the
                        // keyed and null routes, is completed only once.
                        ICollection<ITargetBlock<TMessage>> distinctTargets = this.GetDistinctTargets();
                        this.logger.LogInformation("Propagating completion to {NumberOfTargets} targets.", distinctTargets.Count);
                        foreach (ITargetBlock<TMessage> target in distinctTargets)
                        {
                            try
                            {
                                this.logger.LogDebug("Completing target {Target}...", target);
                                // A cancelled multiplexer completes its targets normally instead
                                // of cancelling them. Only a fault is passed on as a fault.
                                if (task.IsCanceled)
                                {
                                    target.Complete();
                                }
                                else if (task.IsFaulted)
                                {
                                    // task.Exception is the AggregateException wrapping the inner
                                    // block's failure.
                                    target.Fault(task.Exception);
                                }
                                else
                                {
                                    target.Complete();
                                }
                                this.logger.LogDebug("...completed target {Target}", target);
                            }
                            catch (Exception ex)
                            {
                                // A target that fails to complete is logged and skipped, so the
                                // remaining targets are still completed.
                                this.logger.LogError(FilteredMultiplexer<TFilterKey, TMessage>.DefaultExceptionEventId, ex, "Failed to complete target {Target}.", target);
                            }
                        }

                        // Set inside the lock after propagation, so later offers are declined
                        // permanently and later AddTarget calls are ignored.
                        this.declinePermanently = true;
                        this.logger.LogInformation("Completion with state cancelled: {Cancelled}, faulted: {Faulted}", task.IsCanceled, task.IsFaulted);
                        this.logger.LogDebug("Releasing lock...");
                    }

                    this.logger.LogDebug("...lock released.");

                    // Completion mirrors the inner block's final state, but only after every
                    // target has been notified.
                    if (task.IsCanceled)
                    {
                        this.completionSource.TrySetCanceled();
                        return;
                    }

                    if (task.IsFaulted)
                    {
                        this.completionSource.TrySetException(task.Exception);
                        return;
                    }

                    this.completionSource.TrySetResult(null);
                },
                TaskContinuationOptions.DenyChildAttach);
        }

        public FilteredMultiplexer(
            Func<TMessage, TFilterKey> deriveKey,
            ILoggerFactory loggerFactory,
            CancellationToken token)
            : this(deriveKey, FilteredMultiplexer<TFilterKey, TMessage>.NullCloningFunction, loggerFactory, token)
        {
        }

        // Null cloning function - doesn't clone anything. Defined to avoid nullchecks when the function needs to be evaluated.
        private static readonly Func<TMessage, TMessage> NullCloningFunction = (TMessage msg) => msg;

        /// <summary>
        /// Observers of this task see completion only after the targets have been completed or
        /// faulted.
        /// </summary>
        public Task Completion
        {
            get
            {
                return this.completionSource.Task;
            }
        }

        private ITargetBlock<TMessage> TargetBlock
        {
            get
            {
                return this.multiplex;
            }
        }


        /// <summary>
        /// Lock object shared by offers, registration, Complete, Fault and the completion
        /// continuation. It is the inner block instance itself.
        /// </summary>
        private object IncomingLock
        {
            // If we are declining retroactively, we also don't want to accept anymore messages.
            // You can't decline an already accepted message. This would lead to nasty behaviour.
            get
            {
                return this.multiplex;
            }
        }

        /// <summary>
        /// Registration is ignored once completion has started. A target added with a null key
        /// receives the messages whose derived key is null.
        /// </summary>
        public void AddTarget(TFilterKey key, ITargetBlock<TMessage> target)
        {
            // We are not accepting messages anymore, if declinePermanently is true.
            lock (this.IncomingLock)
            {
                if (this.declinePermanently)
                {
                    // I can't imagine any sensible reason for that to happen in real life. This is just for
                    // defensive coding.
                    this.logger.LogWarning("FilteredMultiplexer.AddTarget was called after completion. Ignored call.");
                    return;
                }

                if (key == null)
                {
                    this.nullRoute.Add(target);
                    return;
                }

                // Creates the bag on first use of a key and otherwise appends to the existing bag,
                // so adding the same target twice stores it twice.
                this.routing.AddOrUpdate(
                    key,
                    filterKey => new ConcurrentBag<ITargetBlock<TMessage>> {target},
                    (filterKey, targets) =>
                    {
                        targets.Add(target);
                        return targets;
                    });
            }
        }

        /// <summary>
        /// Upstream offers arrive here rather than at the inner block. Once declining, the source
        /// gets DecliningPermanently; otherwise the inner block answers, and it may postpone while
        /// busy.
        /// </summary>
        public DataflowMessageStatus OfferMessage(DataflowMessageHeader messageHeader, TMessage messageValue, ISourceBlock<TMessage> source, bool consumeToAccept)
        {
            lock (this.IncomingLock)
            {
                if (this.declinePermanently)
                {
                    return DataflowMessageStatus.DecliningPermanently;
                }

                return this.TargetBlock.OfferMessage(messageHeader, messageValue, source, consumeToAccept);
            }

        }

        /// <summary>
        /// The flag is set before the inner block is completed, both under the lock, so no offer
        /// can slip in between.
        /// </summary>
        public void Complete()
        {
            // No more messages are allowed.
            lock (this.IncomingLock)
            {
                this.declinePermanently = true;
                this.TargetBlock.Complete();
            }
        }

        /// <summary>
        /// Faulting the inner block makes the continuation fault every target with this exception.
        /// </summary>
        public void Fault(Exception exception)
        {
            this.logger.LogError(FilteredMultiplexer<TFilterKey, TMessage>.DefaultExceptionEventId, exception, "Filtered multiplexer faulting.");
            // No more messages are allowed.
            lock (this.IncomingLock)
            {
                this.declinePermanently = true;
                this.TargetBlock.Fault(exception);
            }
        }

        /// <summary>
        /// Collects the keyed and null-route targets into one set, using the HashSet's default
        /// equality to drop duplicates.
        /// </summary>
        private ICollection<ITargetBlock<TMessage>> GetDistinctTargets()
        {
            HashSet<ITargetBlock<TMessage>> distinctTargets = new HashSet<ITargetBlock<TMessage>>();

            foreach (KeyValuePair<TFilterKey, ConcurrentBag<ITargetBlock<TMessage>>> targets in this.routing)
            {
                foreach (ITargetBlock<TMessage> target in targets.Value)
                {
                    distinctTargets.Add(target);
                }
            }

            foreach (ITargetBlock<TMessage> target in this.nullRoute)
            {
                distinctTargets.Add(target);
            }

            return distinctTargets;
        }

    }
}
