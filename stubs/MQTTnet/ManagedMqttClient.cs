// Stand-in for the MQTTnet 3 ManagedClient extension (MQTTnet.Extensions.ManagedClient): a queue of
// messages to publish, kept in an optional storage, sent by an MQTTnet 5 client that reconnects
// after a delay while the managed client is started.
extern alias MQTTnet5;

using System;
using System.Buffers;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Client.Connecting;
using MQTTnet.Client.Disconnecting;
using MQTTnet.Client.Options;
using MQTTnet.Client.Publishing;
using MQTTnet.Diagnostics;
using M5 = MQTTnet5::MQTTnet;

namespace MQTTnet.Extensions.ManagedClient
{
    /// <summary>
    /// Queues messages for publishing, keeps them in an optional storage that gets the whole queue
    /// after each change, and sends them in order through an MQTTnet 5 client from a background
    /// loop that StartAsync launches and that reconnects after AutoReconnectDelay. PublishAsync
    /// reads the options that StartAsync stores, so StartAsync must run first. Dispose stops the
    /// loop and closes the connection.
    /// </summary>
    public enum MqttPendingMessagesOverflowStrategy
    {
        DropOldestQueuedMessage,
        DropNewMessage
    }

    /// <summary>
    /// A queued message with the Id it got when it was queued.
    /// </summary>
    public class ManagedMqttApplicationMessage
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public MqttApplicationMessage ApplicationMessage { get; set; }
    }

    /// <summary>
    /// Keeps the queue across restarts: the whole queue is saved after each change and loaded on start.
    /// </summary>
    public interface IManagedMqttClientStorage
    {
        Task SaveQueuedMessagesAsync(IList<ManagedMqttApplicationMessage> messages);

        Task<IList<ManagedMqttApplicationMessage>> LoadQueuedMessagesAsync();
    }

    public class ManagedMqttClientOptions
    {
        public TimeSpan AutoReconnectDelay { get; set; } = TimeSpan.FromSeconds(5);
        public int MaxPendingMessages { get; set; } = int.MaxValue;
        public MqttPendingMessagesOverflowStrategy PendingMessagesOverflowStrategy { get; set; } = MqttPendingMessagesOverflowStrategy.DropNewMessage;
        public IMqttClientOptions ClientOptions { get; set; }
        public IManagedMqttClientStorage Storage { get; set; }
    }

    public class ManagedMqttClientOptionsBuilder
    {
        private readonly ManagedMqttClientOptions options = new ManagedMqttClientOptions();

        public ManagedMqttClientOptionsBuilder WithAutoReconnectDelay(TimeSpan value)
        {
            options.AutoReconnectDelay = value;
            return this;
        }

        public ManagedMqttClientOptionsBuilder WithMaxPendingMessages(int value)
        {
            options.MaxPendingMessages = value;
            return this;
        }

        public ManagedMqttClientOptionsBuilder WithPendingMessagesOverflowStrategy(MqttPendingMessagesOverflowStrategy value)
        {
            options.PendingMessagesOverflowStrategy = value;
            return this;
        }

        public ManagedMqttClientOptionsBuilder WithClientOptions(IMqttClientOptions value)
        {
            options.ClientOptions = value;
            return this;
        }

        public ManagedMqttClientOptionsBuilder WithStorage(IManagedMqttClientStorage value)
        {
            options.Storage = value;
            return this;
        }

        public ManagedMqttClientOptions Build() => options;
    }

    public class ManagedProcessFailedEventArgs : EventArgs
    {
        public ManagedProcessFailedEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public class ApplicationMessageProcessedEventArgs : EventArgs
    {
        public ApplicationMessageProcessedEventArgs(ManagedMqttApplicationMessage applicationMessage, Exception exception)
        {
            ApplicationMessage = applicationMessage;
            Exception = exception;
        }

        public ManagedMqttApplicationMessage ApplicationMessage { get; }
        public Exception Exception { get; }
    }

    public class ApplicationMessageSkippedEventArgs : EventArgs
    {
        public ApplicationMessageSkippedEventArgs(ManagedMqttApplicationMessage applicationMessage)
        {
            ApplicationMessage = applicationMessage;
        }

        public ManagedMqttApplicationMessage ApplicationMessage { get; }
    }

    public delegate void ApplicationMessageProcessedHandlerDelegate(ApplicationMessageProcessedEventArgs eventArgs);

    public delegate void ApplicationMessageSkippedHandlerDelegate(ApplicationMessageSkippedEventArgs eventArgs);

    public delegate void ConnectingFailedHandlerDelegate(ManagedProcessFailedEventArgs eventArgs);

    public interface IManagedMqttClient : IDisposable
    {
        bool IsStarted { get; }
        ApplicationMessageProcessedHandlerDelegate ApplicationMessageProcessedHandler { get; set; }
        ApplicationMessageSkippedHandlerDelegate ApplicationMessageSkippedHandler { get; set; }
        ConnectingFailedHandlerDelegate ConnectingFailedHandler { get; set; }

        Task StartAsync(ManagedMqttClientOptions options);

        /// <summary>
        /// Queues the message; it is sent once the client is connected.
        /// </summary>
        Task<MqttClientPublishResult> PublishAsync(MqttApplicationMessage applicationMessage, CancellationToken cancellationToken);

        IManagedMqttClient UseConnectedHandler(Action<MqttClientConnectedEventArgs> handler);
        IManagedMqttClient UseDisconnectedHandler(Action<MqttClientDisconnectedEventArgs> handler);
        IManagedMqttClient UseApplicationMessageReceivedHandler(Action<MqttApplicationMessageReceivedEventArgs> handler);
    }

    public static class MqttFactoryExtensions
    {
        public static IManagedMqttClient CreateManagedMqttClient(this MqttFactory factory) => new ManagedMqttClient();
    }

    public class ManagedMqttClient : IManagedMqttClient
    {
        private readonly M5.IMqttClient client = new M5.MqttClientFactory().CreateMqttClient(MqttNetGlobalLogger.Logger);
        private readonly List<ManagedMqttApplicationMessage> queue = new List<ManagedMqttApplicationMessage>();
        private readonly SemaphoreSlim queued = new SemaphoreSlim(0);
        private readonly SemaphoreSlim saving = new SemaphoreSlim(1);
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private ManagedMqttClientOptions options;
        private Action<MqttClientConnectedEventArgs> connectedHandler;
        private Action<MqttClientDisconnectedEventArgs> disconnectedHandler;
        private Action<MqttApplicationMessageReceivedEventArgs> receivedHandler;

        public ManagedMqttClient()
        {
            client.ConnectedAsync += e =>
            {
                connectedHandler?.Invoke(new MqttClientConnectedEventArgs(Result(e.ConnectResult)));
                return Task.CompletedTask;
            };
            client.DisconnectedAsync += e =>
            {
                disconnectedHandler?.Invoke(new MqttClientDisconnectedEventArgs(e.ClientWasConnected, Result(e.ConnectResult), e.Exception));
                return Task.CompletedTask;
            };
            client.ApplicationMessageReceivedAsync += e =>
            {
                // Only the topic and the payload are copied into the received message here, while
                // MQTTnet gives the handler the whole message, including its QoS level and retain
                // flag.
                receivedHandler?.Invoke(new MqttApplicationMessageReceivedEventArgs(new MqttApplicationMessage
                {
                    Topic = e.ApplicationMessage.Topic,
                    Payload = e.ApplicationMessage.Payload.ToArray()
                }));
                return Task.CompletedTask;
            };
        }

        public bool IsStarted { get; private set; }
        public ApplicationMessageProcessedHandlerDelegate ApplicationMessageProcessedHandler { get; set; }
        public ApplicationMessageSkippedHandlerDelegate ApplicationMessageSkippedHandler { get; set; }
        public ConnectingFailedHandlerDelegate ConnectingFailedHandler { get; set; }

        public IManagedMqttClient UseConnectedHandler(Action<MqttClientConnectedEventArgs> handler)
        {
            connectedHandler = handler;
            return this;
        }

        public IManagedMqttClient UseDisconnectedHandler(Action<MqttClientDisconnectedEventArgs> handler)
        {
            disconnectedHandler = handler;
            return this;
        }

        public IManagedMqttClient UseApplicationMessageReceivedHandler(Action<MqttApplicationMessageReceivedEventArgs> handler)
        {
            receivedHandler = handler;
            return this;
        }

        public async Task StartAsync(ManagedMqttClientOptions options)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            if (options.Storage != null)
            {
                var stored = await options.Storage.LoadQueuedMessagesAsync();
                lock (queue)
                {
                    queue.AddRange(stored);
                }
            }

            IsStarted = true;
            // A second StartAsync starts one more send loop over the same queue and client in this
            // stub, while MQTTnet throws when the managed client is already started.
            _ = Task.Run(() => RunAsync(stop.Token));
        }

        public async Task<MqttClientPublishResult> PublishAsync(MqttApplicationMessage applicationMessage, CancellationToken cancellationToken)
        {
            var message = new ManagedMqttApplicationMessage { ApplicationMessage = applicationMessage };
            ManagedMqttApplicationMessage skipped = null;
            lock (queue)
            {
                if (queue.Count >= options.MaxPendingMessages)
                {
                    skipped = message;
                    if (options.PendingMessagesOverflowStrategy == MqttPendingMessagesOverflowStrategy.DropOldestQueuedMessage && queue.Count > 0)
                    {
                        skipped = queue[0];
                        queue.RemoveAt(0);
                    }
                }

                if (skipped != message)
                {
                    queue.Add(message);
                }
            }

            if (skipped != null)
            {
                ApplicationMessageSkippedHandler?.Invoke(new ApplicationMessageSkippedEventArgs(skipped));
            }

            await SaveAsync();
            queued.Release();
            return new MqttClientPublishResult();
        }

        /// <summary>
        /// Connects (again after AutoReconnectDelay when that fails) and sends the queue in order; a
        /// message leaves the queue once the broker has taken it.
        /// </summary>
        private async Task RunAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    if (!client.IsConnected)
                    {
                        // The cast accepts ClientOptions only of the MqttClientOptions class in
                        // this stub, while MQTTnet accepts any IMqttClientOptions. Any other
                        // options type throws here on every pass, reaches ConnectingFailedHandler
                        // and is retried after AutoReconnectDelay.
                        await client.ConnectAsync(((MqttClientOptions)options.ClientOptions).Options, cancellationToken);
                    }

                    ManagedMqttApplicationMessage next;
                    lock (queue)
                    {
                        next = queue.Count > 0 ? queue[0] : null;
                    }

                    if (next == null)
                    {
                        await queued.WaitAsync(TimeSpan.FromSeconds(1), cancellationToken);
                        continue;
                    }

                    try
                    {
                        await client.PublishAsync(next.ApplicationMessage.ToMqttNet5(), cancellationToken);
                    }
                    catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                    {
                        ApplicationMessageProcessedHandler?.Invoke(new ApplicationMessageProcessedEventArgs(next, ex));
                        await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                        continue;
                    }

                    lock (queue)
                    {
                        queue.Remove(next);
                    }

                    await SaveAsync();
                    ApplicationMessageProcessedHandler?.Invoke(new ApplicationMessageProcessedEventArgs(next, null));
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    ConnectingFailedHandler?.Invoke(new ManagedProcessFailedEventArgs(ex));
                    try
                    {
                        await Task.Delay(options.AutoReconnectDelay, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Saves one copy of the queue at a time, so the storage never gets an older copy after a newer one.
        /// </summary>
        private async Task SaveAsync()
        {
            if (options.Storage == null)
            {
                return;
            }

            await saving.WaitAsync();
            try
            {
                List<ManagedMqttApplicationMessage> messages;
                lock (queue)
                {
                    messages = new List<ManagedMqttApplicationMessage>(queue);
                }

                await options.Storage.SaveQueuedMessagesAsync(messages);
            }
            finally
            {
                saving.Release();
            }
        }

        private static MqttClientAuthenticateResult Result(M5.MqttClientConnectResult result) =>
            result == null ? null : new MqttClientAuthenticateResult { ResultCode = result.ResultCode.ToString() };

        public void Dispose()
        {
            IsStarted = false;
            stop.Cancel();
            try
            {
                if (client.IsConnected)
                {
                    client.DisconnectAsync(new M5.MqttClientDisconnectOptions(), CancellationToken.None).Wait(TimeSpan.FromSeconds(5));
                }
            }
            catch (Exception)
            {
                // The connection is closed by disposing the client anyway.
            }

            client.Dispose();
        }
    }
}
