/*
 * Keeps a SignalR hub connection to the OTA server open, runs the task requests the server
 * delivers, and sends back results, state updates and an agent-manager-initialized message.
 * RunAsync builds the connection once per cancellation token, wires the close and DeliverRequest
 * handlers, and enters TryOpenConnection, which retries with a random 5 to 15 second delay until
 * StartAsync succeeds. Pending state updates and the stored initialized message are transmitted
 * after each successful start and on each call to their send methods. Failed sends leave them
 * stored for the next attempt. Each task in a delivered request goes to a registered
 * ITaskProcessor and yields either its result or an Error in the response.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DTOs.RestAPI;
using DTOs.Tasks;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using OTASignalRDTOs;
using OTASignalRDTOs.RPC;
using OTASignalRDTOs.State;
using OtaClient.Service.Interfaces;
using Request = OTASignalRDTOs.RPC.Request;
using Response = OTASignalRDTOs.RPC.Response;

namespace OtaClientService
{
    public class OtaClientConnection : IOtaClientConnection
    {
        /// <summary>
        /// Filled from outside; ProcessTask uses the first processor whose CanProcess accepts a
        /// task, and a ConcurrentBag keeps no insertion order, so which of several matching
        /// processors wins is not fixed.
        /// </summary>
        public ConcurrentBag<ITaskProcessor> Processors { get; } = new ConcurrentBag<ITaskProcessor>();
        private readonly ILogger<OtaClientConnection> _logger;
        private readonly IOtaClientOptions _otaClientOptions;
        private readonly Random _rand = new Random();
        /// <summary>
        /// Guards the second IsRunning check together with the assignment of Cancellation and
        /// Connection in RunAsync.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Latest initialized message not yet sent successfully; it is cleared only if it is still
        /// the same instance that was sent.
        /// </summary>
        private AgentManagerInitializedMessage _agentManagerInitializedMessage;

        /// <summary>
        /// Keyed by StateUpdate.Key, so a newer update for a key replaces an unsent older one and
        /// only the latest state per key is transmitted.
        /// </summary>
        private ConcurrentDictionary<string, StateUpdate> PendingStateUpdates { get; } =
            new ConcurrentDictionary<string, StateUpdate>();

        public OtaClientConnection(IOtaClientOptions otaClientOptions, ILogger<OtaClientConnection> logger)
        {
            _otaClientOptions = otaClientOptions;
            _logger = logger;
        }

        /// <summary>
        /// Set by RunAsync; if the transmit methods run before that, sending throws inside their
        /// try blocks, so the data stays stored.
        /// </summary>
        private HubConnection Connection { get; set; }
        private CancellationToken? Cancellation { get; set; }
        /// <summary>
        /// True from the moment a token is stored until it is cancelled, so RunAsync can be called
        /// again once the previous token is cancelled.
        /// </summary>
        private bool IsRunning => Cancellation != null && !Cancellation.Value.IsCancellationRequested;

        public async Task RunAsync(CancellationToken cancellation)
        {
            // Quick check outside the lock, repeated inside it so two concurrent callers cannot
            // both get past.
            if (IsRunning)
            {
                throw new InvalidOperationException("The OtaClientConnection is already running.");
            }

            HubConnection currentConnection;

            lock (_sync)
            {
                if (IsRunning)
                {
                    throw new InvalidOperationException("The OtaClientConnection is already running.");
                }

                Cancellation = cancellation;

                SignalRUser credentials = new SignalRUser
                {
                    InstanceIdentifier = _otaClientOptions.InstanceIdentifier,
                    Password = _otaClientOptions.Password,
                    Username = _otaClientOptions.Username
                };
                
                // Handlers below capture currentConnection, so they keep working on this
                // connection even if a later RunAsync replaces Connection.
                currentConnection = Connection = new HubConnectionBuilder()
                    .WithUrl(_otaClientOptions.ServerUrl, options =>
                    {
                        // Identification and credentials travel as request headers written by
                        // WriteToDictionary.
                        WelcomeMessage welcomeMessage = WelcomeMessage.CreateForThisSystem();
                        welcomeMessage.WriteToDictionary(options.Headers);

                        credentials.WriteToDictionary(options.Headers);

                        if (_otaClientOptions.Proxy != null)
                        {
                            // Credentials are attached only when a proxy username is given; Domain
                            // is not read here.
                            if (!string.IsNullOrEmpty(_otaClientOptions.Proxy.Username))
                            {
                                options.Proxy = new WebProxy(
                                    _otaClientOptions.Proxy.Address,
                                    _otaClientOptions.Proxy.BypassOnLocal, null,
                                    new NetworkCredential(_otaClientOptions.Proxy.Username,
                                        _otaClientOptions.Proxy.Password)
                                );
                            }
                            else
                            {
                                options.Proxy =
                                    new WebProxy(_otaClientOptions.Proxy.Address,
                                        _otaClientOptions.Proxy.BypassOnLocal);
                            }
                        }
                    })
                    .AddJsonProtocol(options =>
                        options.PayloadSerializerSettings.Converters.Add(new OtaTask.PolymorphicJsonConverter()))
                    .Build();
            }

            // Each close of this connection leads to a delayed restart of the same connection
            // object through ConnectionOnClosed.
            currentConnection.Closed += exception => ConnectionOnClosed(exception, currentConnection, cancellation);
            // The handler does not wait for OnRequest; if it faults, the failure is only logged
            // and no response is sent for that request.
            currentConnection.On<Vehicle<Request>>("DeliverRequest",
                request => { OnRequest(request, currentConnection, cancellation).ContinueWith(task => _logger.LogError(
                    $"Could not answer the request {request.Id} from {_otaClientOptions.ServerUrl}. Exception {task.Exception}"), TaskContinuationOptions.OnlyOnFaulted); });

            // Cancelling the token disposes this connection; the same token also ends the retry
            // loops.
            cancellation.Register(() => { currentConnection.DisposeAsync(); });

            // Completes once the first start succeeds, or throws OperationCanceledException if
            // cancelled before that.
            await TryOpenConnection(currentConnection, cancellation);
        }

        public async Task SendStateUpdatesAsync(params StateUpdate[] updates)
        {
            foreach (StateUpdate stateUpdate in updates)
            {
                // A later update with the same key, in this call or from an earlier one,
                // overwrites the earlier one; for example, A(v1) then A(v2) leaves only A(v2).
                PendingStateUpdates.AddOrUpdate(stateUpdate.Key, stateUpdate, (s, update) => stateUpdate);
            }

            // Attempted even while disconnected; a failed send just puts the updates back.
            await TransmitPending_StateUpdates();
        }

        public async Task SendAgentManagerInitializedMessageAsync(AgentManagerInitializedMessage message)
        {
            // Only one message is kept; a newer one replaces an unsent older one.
            _agentManagerInitializedMessage = message;

            await TransmitPending_AgentManagerInitializedMessage();
        }

        private async Task TryOpenConnection(HubConnection currentConnection, CancellationToken cancellation)
        {
            while (true)
            {
                // Throws once the token is cancelled, which also stops the reconnect started by
                // ConnectionOnClosed.
                cancellation.ThrowIfCancellationRequested();

                try
                {
                    await currentConnection.StartAsync(cancellation);
                    // Neither transmit call is awaited, so the loop breaks right after the start;
                    // both methods catch their own send errors.
                    TransmitPending_AgentManagerInitializedMessage();
                    TransmitPending_StateUpdates();
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(
                        $"Could not open connection to {_otaClientOptions.ServerUrl}. A retry will be performed after a random time. Exception {ex}");
                    // Waits a random 5 to 15 seconds before the next StartAsync; if the token is
                    // cancelled during the wait, the wait throws and the loop ends.
                    await GetDelayTask(cancellation);
                }
            }
        }

        private async Task TransmitPending_StateUpdates()
        {
            // Each entry is removed before sending, and only the entries this call actually
            // removed are sent, so overlapping calls do not send the same update twice. When
            // nothing is pending, an empty list is still sent.
            List<StateUpdate> updatesToTransmit = PendingStateUpdates
                .Select(x => new Tuple<bool, StateUpdate>(PendingStateUpdates.TryRemove(x.Key, out StateUpdate removed), removed))
                .Where(tuple => tuple.Item1)
                .Select(tuple => tuple.Item2)
                .ToList();

            try
            {
                await Connection.SendAsync("UpdateState", updatesToTransmit);
            }
            catch (Exception ex)
            {
                foreach (StateUpdate stateUpdate in updatesToTransmit)
                {
                    // Put back, keeping any existing value for the key, so an update added for the
                    // same key during the failed send is not overwritten by the older one.
                    PendingStateUpdates.AddOrUpdate(stateUpdate.Key, stateUpdate, (s, update) => update);
                }

                _logger.LogDebug(
                    $"Could not transfer state updates to {_otaClientOptions.ServerUrl}. The states are stored locally. Exception {ex}");
            }
        }

        private async Task TransmitPending_AgentManagerInitializedMessage()
        {
            // The local copy makes the send and the compare-exchange below work on the same
            // instance.
            AgentManagerInitializedMessage message = _agentManagerInitializedMessage;
            if (message == null)
            {
                return;
            }

            try
            {
                await Connection.SendAsync("AgentManagerInitialized", message);
                // Cleared only after a successful send, so the message is retried on the next
                // connect if sending fails; a newer message submitted meanwhile stays.
                Interlocked.CompareExchange(ref _agentManagerInitializedMessage, null, message);
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    $"Could not transfer {nameof(AgentManagerInitializedMessage)} to {_otaClientOptions.ServerUrl}. The {nameof(AgentManagerInitializedMessage)} is stored locally and will be transmitted as soon as possible. Exception {ex}");
            }
        }

        /// <summary>
        /// Runs on each close: if the token is already cancelled it throws instead of reconnecting,
        /// otherwise it waits the random delay and retries starting the same connection until that
        /// succeeds.
        /// </summary>
        private async Task ConnectionOnClosed(Exception exception, HubConnection connectionContext,
            CancellationToken cancellationContext)
        {
            _logger.LogError(
                $"The connection to the OTAServer under {_otaClientOptions.ServerUrl} was lost. Exception {exception}");
            cancellationContext.ThrowIfCancellationRequested();
            await GetDelayTask(cancellationContext);
            await TryOpenConnection(connectionContext, cancellationContext);
        }

        private async Task OnRequest(Vehicle<Request> request, HubConnection connectionContext,
            CancellationToken cancellationContext)
        {
            // Logs only the task type names in braces, for example {TypeA, TypeB}.
            _logger.LogDebug(
                $"Received a request containing following tasks: {{{string.Join(", ", request.Value.Tasks.Select(x => x.GetType().Name))}}}");

            // Results are kept in start order; tasks with neither flag set run concurrently with
            // the ones before them.
            List<Task<OtaTask.Result>> tasks = new List<Task<OtaTask.Result>>();
            foreach (OtaTask task in request.Value.Tasks)
            {
                // A task flagged this way starts only after all earlier tasks in the request have
                // finished; they are awaited, so the connection keeps receiving meanwhile.
                if (task.WaitForCompletion)
                {
                    await Task.WhenAll(tasks);
                }

                Task<OtaTask.Result> taskResult = ProcessTask(task);
                tasks.Add(taskResult);

                if (task.TerminateRequestOnFailure)
                {
                    // Waits for this task alone; an Error result stops starting later tasks, while
                    // tasks already started still appear in the response.
                    OtaTask.Result result = await taskResult;
                    if (task.TerminateRequestOnFailure && result is OtaTask.Error)
                    {
                        break;
                    }
                }
            }

            // Holds one result per started task, in start order; ProcessTask turns exceptions into
            // Error results, so one failing task does not fail the whole response.
            await connectionContext.SendAsync("DeliverResponse", new Vehicle<Response>
            {
                Id = request.Id,
                Value = new Response {TaskResults = await Task.WhenAll(tasks)}
            }, cancellationContext);
        }

        private async Task<OtaTask.Result> ProcessTask(OtaTask task)
        {
            // Duration is measured with the wall clock and stored in ticks on both success and
            // error results.
            DateTime startTime = DateTime.Now;

            try
            {
                Type taskType = task.GetType();

                // ForbiddenTasks is a comma-separated list of type names, trimmed and compared
                // without regard to case; for example, "x, FooTask" blocks a task whose type is
                // named footask. If ForbiddenTasks is null, Split throws inside the try, so every
                // task ends as an Error.
                if (_otaClientOptions.ForbiddenTasks.Split(',').Select(x => x.Trim())
                    .Any(x => taskType.Name.Equals(x, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException(
                        $"The task with type {taskType.Name} is forbidden by configuration.");
                }

                ITaskProcessor processor =
                    Processors.FirstOrDefault(x => x.CanProcess(taskType, task));
                if (processor == null)
                {
                    // Throwing here or above sends the failure to the catch, which returns an
                    // Error instead of letting the exception propagate.
                    throw new InvalidOperationException(
                        $"There is no processor which can handle the task of type {task.GetType()}.");
                }

                OtaTask.Result result = await processor.Process(task);

                result.DurationInTicks = (DateTime.Now - startTime).Ticks;

                return result;
            }
            catch (Exception ex)
            {
                // Keeps the exception text and its full type name; the Id is copied from the task.
                OtaTask.Error errorResult = new OtaTask.Error
                {
                    Exception = ex.ToString(),
                    ExceptionType = ex.GetType().FullName
                };

                errorResult.Id = task.Id;
                errorResult.DurationInTicks = (DateTime.Now - startTime).Ticks;

                return errorResult;
            }
        }

        private Task GetDelayTask(CancellationToken cancellationContext)
        {
            // Delay is 5 seconds plus a uniform random 0 to 10 seconds; for example, NextDouble
            // 0.3 gives 8 seconds. It throws TaskCanceledException when the token is cancelled.
            return Task.Delay(TimeSpan.FromSeconds(_rand.NextDouble() * 10).Add(TimeSpan.FromSeconds(5)),
                cancellationContext);
        }
    }
}
