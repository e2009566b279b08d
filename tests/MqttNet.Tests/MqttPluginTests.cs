/*
 * Tests of the MQTT egress plugin, run against an in-process MQTTnet 5 broker on a free loopback
 * port, or against bare TCP listeners that only capture what a client sends first. Each test
 * writes a MqttNet.xml into its own temp folder, loads the plugin through the agent's
 * EgressPluginFactory with that folder for both folder arguments, and starts it. Results come back
 * through two queues: the broker's publish interceptor fills `published`, and the plugin's
 * StateChanged event fills `states`. Dispose releases plugins before brokers, because Start puts
 * each plugin at the front of `disposables`.
 */
extern alias MQTTnet5;

using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using MQTTnet;
using MQTTnet.Extensions.ManagedClient;
using Newtonsoft.Json.Linq;
using Taltalin.Agent.Extensibility.CommonPluginHelpers;
using Taltalin.Agent.Extensibility.Egress.Application;
using Taltalin.Agent.Extensibility.Egress.Application.Configuration;
using Taltalin.Agent.Extensibility.Egress.Interface;
using Taltalin.Agent.Extensibility.Egress.Plugins.MqttNet;
using Xunit;
using Server = MQTTnet5::MQTTnet.Server;

namespace MqttNet.Tests
{
    public sealed class MqttPluginTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder for
        /// configuration, log and persisted files.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("mqtt-tests").FullName;
        private readonly int port = FreePort();
        /// <summary>
        /// A queue of every message the broker receives, so a test can await the messages in
        /// arrival order with a timeout.
        /// </summary>
        private readonly BufferBlock<(string Topic, int QoS, byte[] Payload, string ClientId)> published = new();
        /// <summary>
        /// WaitFor removes states from this queue as it reads them.
        /// </summary>
        private readonly BlockingCollection<PluginStates> states = new();
        private readonly List<IDisposable> disposables = new();

        /// <summary>
        /// Binding to port 0 makes the OS pick an unused port, which is read back and released for
        /// the broker or plugin to use.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Event(1) gives {"type":"t","data":{"value":1}}, which is the shape the batching
        /// assertions compare against.
        /// </summary>
        private static JObject Event(int value) => JObject.FromObject(new { type = "t", data = new { value } });

        /// <summary>
        /// An in-process broker on 127.0.0.1 that records what is published and accepts only the
        /// password "secret" when a user name is given; with a certificate it speaks TLS only.
        /// </summary>
        private async Task StartBroker(X509Certificate2 certificate = null)
        {
            // Without a certificate the broker listens in plain text on IPv4 and IPv6 loopback at
            // `port`. With one, the default endpoint is switched off, so the same port speaks TLS
            // only.
            var server = new Server.MqttServerFactory().CreateMqttServer(certificate == null
                ? new Server.MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback)
                    .WithDefaultEndpointBoundIPV6Address(IPAddress.IPv6Loopback).WithDefaultEndpointPort(port).Build()
                : new Server.MqttServerOptionsBuilder().WithoutDefaultEndpoint().WithEncryptedEndpoint().WithEncryptionCertificate(certificate)
                    .WithEncryptedEndpointBoundIPAddress(IPAddress.Loopback).WithEncryptedEndpointBoundIPV6Address(IPAddress.IPv6Loopback)
                    .WithEncryptedEndpointPort(port).Build());
            server.ValidatingConnectionAsync += e =>
            {
                // A client with no user name is let in. A user name with any password other than
                // "secret" is refused.
                if (e.UserName != null && e.Password != "secret")
                {
                    e.ReasonCode = MQTTnet5::MQTTnet.Protocol.MqttConnectReasonCode.BadUserNameOrPassword;
                }
                return Task.CompletedTask;
            };
            server.InterceptingPublishAsync += e =>
            {
                // The payload is copied into an array so it can be compared after the callback
                // returns.
                published.Post((e.ApplicationMessage.Topic, (int)e.ApplicationMessage.QualityOfServiceLevel,
                    e.ApplicationMessage.Payload.ToArray(), e.ClientId));
                return Task.CompletedTask;
            };
            await server.StartAsync();
            disposables.Add(server);
        }

        /// <summary>
        /// Writes the plugin's settings (broker part given by the test), creates the plugin through
        /// the agent's factory and starts it.
        /// </summary>
        private IEgressPluginTpl Start(string broker = null, string settings = "", bool offline = false)
        {
            File.WriteAllText(Path.Combine(dir, "MqttNet.xml"), $@"<MqttConfiguration>
  <Broker>{broker ?? $"<Host>127.0.0.1</Host><Port>{port}</Port><AllowAnonymous>true</AllowAnonymous>"}</Broker>
  <Topic>plant/line1</Topic><Logger><LogLevel>Debug</LogLevel></Logger>
  <PersistencePath>$(LunaAppDataPath)persist</PersistencePath><MaxReconnectBuffer>100</MaxReconnectBuffer>
  <NumberOfMessagesToCombine>2</NumberOfMessagesToCombine><MessageCombineCounterMs>300</MessageCombineCounterMs>
  <MinReconnectTimeSeconds>1</MinReconnectTimeSeconds><MaxReconnectTimeSeconds>2</MaxReconnectTimeSeconds>
  {settings}
</MqttConfiguration>");
            // Single asserts that the factory yields exactly one plugin for the one entry.
            var plugin = new EgressPluginFactory().Load(new EgressPlugins
            {
                new EgressPlugin
                {
                    Name = "MqttNet",
                    FilePath = "$(RuntimePath)Taltalin.Agent.Extensibility.Egress.Plugins.MqttNet.dll",
                    TypeName = "Taltalin.Agent.Extensibility.Egress.Plugins.MqttNet.MqttHandlerTpl",
                    ConfigurationFile = "$(LunaAppDataPath)MqttNet.xml"
                }
            }, CancellationToken.None, offline, dir, dir).Single();
            // The handler is attached before StartAsync so that states raised during start are
            // also captured.
            plugin.StateChanged += (state, message) => states.Add(state);
            // Putting the plugin first means Dispose stops it before any broker it talks to.
            disposables.Insert(0, plugin);
            plugin.StartAsync().Wait();
            return plugin;
        }

        /// <summary>
        /// If nothing is published within 10 s, ReceiveAsync throws a TimeoutException and fails
        /// the test.
        /// </summary>
        private async Task<(string Topic, int QoS, byte[] Payload, string ClientId)> Published() =>
            await published.ReceiveAsync(TimeSpan.FromSeconds(10));

        private void WaitFor(PluginStates state)
        {
            // States other than the wanted one are taken and dropped. The loop gives up only when
            // no state at all arrives for 10 s.
            while (states.TryTake(out var next, TimeSpan.FromSeconds(10)))
            {
                if (next == state) return;
            }
            Assert.Fail($"No state {state}");
        }

        /// <summary>
        /// The plugin writes its log below the agent folder, under Plugins/Egress/MqttNet.
        /// </summary>
        private string Log() => File.ReadAllText(Path.Combine(dir, "Plugins", "Egress", "MqttNet", "MqttNet.log"));

        public void Dispose()
        {
            disposables.ForEach(d => d.Dispose());
        }

        [Fact]
        public async Task EventsAreBatchedAndPublishedWithQoS1UnderThePersistedClientId()
        {
            await StartBroker();
            var plugin = Start();

            // A message that a mapping's conditions filter out reaches the plugin as null.
            await plugin.SendAsync(null);
            // With batches of 2, events 1 and 2 fill one batch, and event 3 goes out alone when
            // the 300 ms window ends. The null adds nothing to either batch.
            foreach (var value in new[] { 1, 2, 3 }) await plugin.SendAsync(Event(value));

            var full = await Published();
            var rest = await Published();
            Assert.Equal("plant/line1", full.Topic);
            Assert.Equal(1, full.QoS);
            Assert.Equal(new JArray(Event(1), Event(2)).ToString(), JObject.Parse(Encoding.UTF8.GetString(full.Payload))["events"].ToString());
            Assert.Equal(new JArray(Event(3)).ToString(), JObject.Parse(Encoding.UTF8.GetString(rest.Payload))["events"].ToString());
            // The client id is persisted as JSON under persist/MqttNet. It starts with the topic
            // and a slash, and the broker must see that same id.
            var persistedId = JObject.Parse(File.ReadAllText(Path.Combine(dir, "persist", "MqttNet", "MqttId.xml")))["Id"].ToString();
            Assert.StartsWith("plant/line1/", persistedId);
            Assert.Equal(persistedId, full.ClientId);
        }

        [Fact]
        public async Task Lz4CompressionPublishesOnTheLz4TopicAPayloadThatDecompressesToTheJson()
        {
            await StartBroker();
            // With one message per batch, the payload is exactly {"events":[Event(1)]}, so it can
            // be compared after decoding.
            var plugin = Start(settings: "<Compression>LZ4</Compression><NumberOfMessagesToCombine>1</NumberOfMessagesToCombine>");

            await plugin.SendAsync(Event(1));

            var message = await Published();
            var decoded = new byte[65536];
            // The payload is a raw LZ4 block, so it needs an output buffer large enough for the
            // JSON; 65536 bytes is ample for one event.
            var length = K4os.Compression.LZ4.LZ4Codec.Decode(message.Payload, 0, message.Payload.Length, decoded, 0, decoded.Length);
            Assert.Equal("plant/line1/LZ4", message.Topic);
            Assert.Equal(new JObject { { "events", new JArray(Event(1)) } }.ToString(), Encoding.UTF8.GetString(decoded, 0, length));
        }

        [Fact]
        public async Task OfflineModeLogsAndDiscards()
        {
            await StartBroker();
            // In offline mode the plugin connects to nothing and logs each message it drops.
            var plugin = Start(settings: "<NumberOfMessagesToCombine>1</NumberOfMessagesToCombine>", offline: true);

            await plugin.SendAsync(Event(1));

            // Two seconds without a publish is taken as proof that nothing was sent.
            await Assert.ThrowsAsync<TimeoutException>(() => published.ReceiveAsync(TimeSpan.FromSeconds(2)));
            Assert.Contains("Offline mode. Discarded message to plant/line1", Log());
        }

        [Fact]
        public async Task PersistedMessagesSurviveABrokerOutageAndAreDeliveredWhenItReturns()
        {
            const string persist = "<PersistMessagesOnFileSystem>true</PersistMessagesOnFileSystem><NumberOfMessagesToCombine>1</NumberOfMessagesToCombine>";
            // No broker is started yet, so the connection is refused and the plugin reports Error.
            // The event is then queued and written to a *_msg.json file.
            var plugin = Start(settings: persist);
            WaitFor(PluginStates.Error);
            await plugin.SendAsync(Event(1));
            Assert.True(SpinWait.SpinUntil(() => Directory.EnumerateFiles(Path.Combine(dir, "persist"), "*_msg.json", SearchOption.AllDirectories).Any(), 10000));
            // The first plugin is disposed before the broker comes up, so only the second plugin
            // can deliver the message, reading it back from the persist folder.
            plugin.Dispose();

            await StartBroker();
            Start(settings: persist);

            var message = await Published();
            Assert.Equal(new JArray(Event(1)).ToString(), JObject.Parse(Encoding.UTF8.GetString(message.Payload))["events"].ToString());
        }

        [Fact]
        public async Task RefusedCredentialsGiveTheErrorState()
        {
            await StartBroker();

            // The user name forces the broker's password check, and "wrong" fails it.
            Start($"<Host>127.0.0.1</Host><Port>{port}</Port><Username>agent</Username><Password>wrong</Password>");

            WaitFor(PluginStates.Error);
            Assert.DoesNotContain(PluginStates.Operational, states);
        }

        /// <summary>
        /// Accepts one connection on a port of its own and returns the first bytes the client sends.
        /// </summary>
        private static async Task<byte[]> FirstBytes(TcpListener listener)
        {
            // Both the accept and the read give up after 10 s. A single read of up to 1024 bytes
            // is enough to see the opening of a handshake or request.
            using var client = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
            var buffer = new byte[1024];
            var length = await client.GetStream().ReadAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            return buffer.Take(length).ToArray();
        }

        [Fact]
        public async Task SecureBrokerSettingsMakeTheClientStartTls()
        {
            // A plain TCP listener that never answers, used only to capture the client's first
            // bytes.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using var key = RSA.Create(2048);
            var cert = new CertificateRequest("CN=broker", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            // The self-signed certificate only supplies the CA file that the configuration points
            // to.
            File.WriteAllBytes(Path.Combine(dir, "ca.crt"), cert.Export(X509ContentType.Cert));

            Start($"<Host>127.0.0.1</Host><Port>{((IPEndPoint)listener.LocalEndpoint).Port}</Port><AllowAnonymous>true</AllowAnonymous><Secure>true</Secure>",
                "<CaFilePath>$(LunaAppDataPath)ca.crt</CaFilePath>");

            // 0x16 opens a TLS handshake record.
            Assert.Equal(0x16, (await FirstBytes(listener))[0]);
            listener.Stop();
        }

        /// <summary>
        /// With server certificate checking the broker's certificate must come from the configured CA
        /// and name the host that the plugin connects to.
        /// </summary>
        [Theory]
        [InlineData("127.0.0.1", PluginStates.Operational)]
        [InlineData("other.example", PluginStates.Error)]
        public async Task ServerCertificateCheckingAcceptsACertificateOfTheCaOnlyForTheBrokerHost(string certificateHost, PluginStates state)
        {
            using var caKey = RSA.Create(2048);
            var caRequest = new CertificateRequest("CN=agent-ca", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Basic constraints mark this certificate as a CA, so it can sign the broker's
            // certificate.
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var ca = caRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-2), DateTimeOffset.Now.AddDays(2));
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + certificateHost, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            if (IPAddress.TryParse(certificateHost, out var address)) names.AddIpAddress(address); else names.AddDnsName(certificateHost);
            request.CertificateExtensions.Add(names.Build());
            // CopyWithPrivateKey joins the key to the certificate so the broker can use it for
            // TLS.
            using var brokerCert = request.Create(ca, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1), new byte[] { 1, 2, 3, 4 }).CopyWithPrivateKey(key);
            File.WriteAllBytes(Path.Combine(dir, "ca.crt"), ca.Export(X509ContentType.Cert));
            await StartBroker(brokerCert);

            Start($"<Host>127.0.0.1</Host><Port>{port}</Port><AllowAnonymous>true</AllowAnonymous><Secure>true</Secure>",
                "<EnableServerCertAuth>true</EnableServerCertAuth><CaFilePath>$(LunaAppDataPath)ca.crt</CaFilePath>");

            // Operational is expected when the names match, and Error when the certificate names
            // other.example.
            WaitFor(state);
        }

        [Fact]
        public async Task WebsocketBrokerIsReachedThroughTheProxy()
        {
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();

            // No broker runs here. The websocket client has to go through the proxy listener,
            // which captures the request.
            Start($@"<Host>ws://localhost:{port}/mqtt</Host><AllowAnonymous>true</AllowAnonymous><UseWebsockets>true</UseWebsockets>
  <Proxy><Address>http://127.0.0.1:{((IPEndPoint)proxy.LocalEndpoint).Port}</Address></Proxy>");

            // The request sent to the proxy must name the broker's host and port from the
            // websocket address.
            Assert.Contains($"localhost:{port}", Encoding.ASCII.GetString(await FirstBytes(proxy)));
            proxy.Stop();
        }

        [Fact]
        public async Task RetainedMessageHandlerSavesLoadsAndDeletesQueuedMessages()
        {
            var path = Path.Combine(dir, "queue");
            var first = new ManagedMqttApplicationMessage { ApplicationMessage = new MqttApplicationMessageBuilder().WithTopic("a").WithPayload(new byte[] { 1 }).Build() };
            var second = new ManagedMqttApplicationMessage { ApplicationMessage = new MqttApplicationMessageBuilder().WithTopic("b").WithPayload(new byte[] { 2 }).Build() };
            var handler = new ClientRetainedMessageHandler();
            // Each queued message is stored as a file named "<Id>_msg.json" in `path`.
            handler.SetupRetainedMessageHandler(path, "msg.json", null);

            await handler.SaveQueuedMessagesAsync(new List<ManagedMqttApplicationMessage> { first, second });
            // Each save replaces the stored set, so the file of `first` is deleted and only the
            // file of `second` remains.
            await handler.SaveQueuedMessagesAsync(new List<ManagedMqttApplicationMessage> { second });

            Assert.Equal(new[] { second.Id + "_msg.json" }, Directory.GetFiles(path).Select(Path.GetFileName));
            // A fresh handler reads the folder back, which shows the files alone carry id, topic
            // and payload.
            var loader = new ClientRetainedMessageHandler();
            loader.SetupRetainedMessageHandler(path, "msg.json", null);
            var loaded = Assert.Single(await loader.LoadQueuedMessagesAsync());
            Assert.Equal(second.Id, loaded.Id);
            Assert.Equal("b", loaded.ApplicationMessage.Topic);
            Assert.Equal(new byte[] { 2 }, loaded.ApplicationMessage.Payload);
            // Saving an empty queue removes every stored file.
            await loader.SaveQueuedMessagesAsync(new List<ManagedMqttApplicationMessage>());
            Assert.Empty(Directory.GetFiles(path));
        }
    }
}
