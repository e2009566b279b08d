// Stand-in for the MQTTnet 3 client API (application messages, client options, event arguments,
// global logger) that the MQTT egress plugin calls. The options are handed on to MQTTnet 5.
extern alias MQTTnet5;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MQTTnet.Client.Options;
using MQTTnet.Diagnostics;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using M5 = MQTTnet5::MQTTnet;

namespace MQTTnet.Protocol
{
    public enum MqttQualityOfServiceLevel
    {
        AtMostOnce = 0,
        AtLeastOnce = 1,
        ExactlyOnce = 2
    }
}

namespace MQTTnet.Formatter
{
    /// <summary>
    /// Values are the protocol levels of the CONNECT packet, as in MQTTnet 5.
    /// </summary>
    public enum MqttProtocolVersion
    {
        Unknown = 0,
        V310 = 3,
        V311 = 4,
        V500 = 5
    }
}

namespace MQTTnet
{
    /// <summary>
    /// A message to publish; plain properties so that it can be stored as JSON.
    /// </summary>
    public class MqttApplicationMessage
    {
        public string Topic { get; set; }

        public byte[] Payload { get; set; }

        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }

        internal M5.MqttApplicationMessage ToMqttNet5() => new M5.MqttApplicationMessageBuilder()
            .WithTopic(Topic)
            .WithPayload(Payload ?? Array.Empty<byte>())
            .WithQualityOfServiceLevel((M5.Protocol.MqttQualityOfServiceLevel)QualityOfServiceLevel)
            .Build();
    }

    public static class MqttApplicationMessageExtensions
    {
        public static string ConvertPayloadToString(this MqttApplicationMessage applicationMessage) =>
            applicationMessage.Payload == null ? null : Encoding.UTF8.GetString(applicationMessage.Payload);
    }

    public class MqttApplicationMessageBuilder
    {
        private readonly MqttApplicationMessage message = new MqttApplicationMessage();

        public MqttApplicationMessageBuilder WithTopic(string topic)
        {
            message.Topic = topic;
            return this;
        }

        public MqttApplicationMessageBuilder WithPayload(byte[] payload)
        {
            message.Payload = payload;
            return this;
        }

        public MqttApplicationMessageBuilder WithAtLeastOnceQoS()
        {
            message.QualityOfServiceLevel = MqttQualityOfServiceLevel.AtLeastOnce;
            return this;
        }

        /// <summary>
        /// Every call returns the same message instance, so later builder calls also change
        /// messages built earlier; MQTTnet instead builds a new message on each call and rejects
        /// one that has no topic.
        /// </summary>
        public MqttApplicationMessage Build() => message;
    }

    public class MqttApplicationMessageReceivedEventArgs : EventArgs
    {
        public MqttApplicationMessageReceivedEventArgs(MqttApplicationMessage applicationMessage)
        {
            ApplicationMessage = applicationMessage;
        }

        public MqttApplicationMessage ApplicationMessage { get; }
    }

    /// <summary>
    /// Creates clients; the managed client comes from the CreateManagedMqttClient extension.
    /// </summary>
    public class MqttFactory
    {
    }
}

namespace MQTTnet.Diagnostics
{
    public class MqttNetLogMessage
    {
        public int ThreadId { get; set; }
        public string Source { get; set; }
        /// <summary>
        /// The level is held as the text of the MQTTnet 5 level's name, unlike MQTTnet, where it is
        /// an enum value.
        /// </summary>
        public string Level { get; set; }
        public string Message { get; set; }
        public Exception Exception { get; set; }
    }

    public class MqttNetLogMessagePublishedEventArgs : EventArgs
    {
        public MqttNetLogMessagePublishedEventArgs(MqttNetLogMessage traceMessage)
        {
            TraceMessage = traceMessage;
        }

        public MqttNetLogMessage TraceMessage { get; }
    }

    /// <summary>
    /// Publishes the log messages of every client created by the stand-in.
    /// </summary>
    public static class MqttNetGlobalLogger
    {
        internal static readonly M5.Diagnostics.Logger.MqttNetEventLogger Logger = new M5.Diagnostics.Logger.MqttNetEventLogger("MQTTnet");

        static MqttNetGlobalLogger()
        {
            Logger.LogMessagePublished += (sender, e) => LogMessagePublished?.Invoke(sender,
                new MqttNetLogMessagePublishedEventArgs(new MqttNetLogMessage
                {
                    ThreadId = e.LogMessage.ThreadId,
                    Source = e.LogMessage.Source,
                    Level = e.LogMessage.Level.ToString(),
                    Message = e.LogMessage.Message,
                    Exception = e.LogMessage.Exception
                }));
        }

        public static event EventHandler<MqttNetLogMessagePublishedEventArgs> LogMessagePublished;
    }
}

namespace MQTTnet.Client.Connecting
{
    public class MqttClientAuthenticateResult
    {
        /// <summary>
        /// The result code is a string here, while MQTTnet exposes an enum of connect result codes.
        /// </summary>
        public string ResultCode { get; set; }
    }

    public class MqttClientConnectedEventArgs : EventArgs
    {
        public MqttClientConnectedEventArgs(MqttClientAuthenticateResult authenticateResult)
        {
            AuthenticateResult = authenticateResult;
        }

        public MqttClientAuthenticateResult AuthenticateResult { get; }
    }
}

namespace MQTTnet.Client.Disconnecting
{
    public class MqttClientDisconnectedEventArgs : EventArgs
    {
        public MqttClientDisconnectedEventArgs(bool clientWasConnected, Connecting.MqttClientAuthenticateResult authenticateResult, Exception exception)
        {
            ClientWasConnected = clientWasConnected;
            AuthenticateResult = authenticateResult;
            Exception = exception;
        }

        public bool ClientWasConnected { get; }
        public Connecting.MqttClientAuthenticateResult AuthenticateResult { get; }
        public Exception Exception { get; }
    }
}

namespace MQTTnet.Client.Publishing
{
    /// <summary>
    /// The stub's result has no members, unlike MQTTnet, whose publish result carries the packet
    /// identifier and reason code.
    /// </summary>
    public class MqttClientPublishResult
    {
    }
}

namespace MQTTnet.Client.Options
{
    /// <summary>
    /// The interface has no members here, so callers cannot read settings back from it as they can
    /// from MQTTnet's client options.
    /// </summary>
    public interface IMqttClientOptions
    {
    }

    internal class MqttClientOptions : IMqttClientOptions
    {
        internal M5.MqttClientOptions Options { get; set; }
    }

    public class MqttClientWebSocketProxyOptions
    {
        public string Address { get; set; }
        public bool BypassOnLocal { get; set; }
        public string Domain { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class MqttClientWebSocketOptions
    {
        public string Uri { get; set; }
        public MqttClientWebSocketProxyOptions ProxyOptions { get; set; }
    }

    public class MqttClientOptionsBuilderTlsParameters
    {
        public bool UseTls { get; set; }
        public SslProtocols SslProtocol { get; set; }
        public bool AllowUntrustedCertificates { get; set; }

        /// <summary>
        /// Client certificates, each as the bytes of an exported certificate.
        /// </summary>
        public IEnumerable<byte[]> Certificates { get; set; }

        public Func<X509Certificate, X509Chain, SslPolicyErrors, IMqttClientOptions, bool> CertificateValidationCallback { get; set; }
    }

    /// <summary>
    /// Builds the client options by handing each setting on to the MQTTnet 5 options builder.
    /// </summary>
    public class MqttClientOptionsBuilder
    {
        private readonly M5.MqttClientOptionsBuilder builder = new M5.MqttClientOptionsBuilder();
        private readonly MqttClientOptions options = new MqttClientOptions();

        public MqttClientOptionsBuilder WithTcpServer(string host, int? port = null)
        {
            builder.WithTcpServer(host, port);
            return this;
        }

        public MqttClientOptionsBuilder WithWebSocketServer(Action<MqttClientWebSocketOptions> optionsBuilder)
        {
            var webSocketOptions = new MqttClientWebSocketOptions();
            optionsBuilder(webSocketOptions);
            builder.WithWebSocketServer(b =>
            {
                b.WithUri(webSocketOptions.Uri);
                var proxy = webSocketOptions.ProxyOptions;
                if (proxy != null)
                {
                    b.WithProxyOptions(p => p.WithAddress(proxy.Address).WithBypassOnLocal(proxy.BypassOnLocal)
                        .WithDomain(proxy.Domain).WithUsername(proxy.Username).WithPassword(proxy.Password));
                }
            });
            return this;
        }

        public MqttClientOptionsBuilder WithCredentials(string username, string password)
        {
            builder.WithCredentials(username, password);
            return this;
        }

        public MqttClientOptionsBuilder WithTls(MqttClientOptionsBuilderTlsParameters parameters)
        {
            builder.WithTlsOptions(b =>
            {
                b.UseTls(parameters.UseTls)
                    .WithSslProtocols(parameters.SslProtocol)
                    .WithAllowUntrustedCertificates(parameters.AllowUntrustedCertificates)
                    .WithClientCertificates((parameters.Certificates ?? Enumerable.Empty<byte[]>())
                        .Select(c => X509CertificateLoader.LoadPkcs12(c, null)).ToList());
                if (parameters.CertificateValidationCallback != null)
                {
                    b.WithCertificateValidationHandler(e =>
                        parameters.CertificateValidationCallback(e.Certificate, e.Chain, e.SslPolicyErrors, options));
                }
            });
            return this;
        }

        public MqttClientOptionsBuilder WithProtocolVersion(MqttProtocolVersion protocolVersion)
        {
            builder.WithProtocolVersion((M5.Formatter.MqttProtocolVersion)protocolVersion);
            return this;
        }

        public MqttClientOptionsBuilder WithCleanSession(bool cleanSession = true)
        {
            builder.WithCleanSession(cleanSession);
            return this;
        }

        public MqttClientOptionsBuilder WithCommunicationTimeout(TimeSpan timeout)
        {
            builder.WithTimeout(timeout);
            return this;
        }

        public MqttClientOptionsBuilder WithClientId(string clientId)
        {
            builder.WithClientId(clientId);
            return this;
        }

        public IMqttClientOptions Build()
        {
            options.Options = builder.Build();
            return options;
        }
    }
}
