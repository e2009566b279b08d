/*
 * Declares the compression choices and the full set of settings the MQTT egress plugin reads,
 * layered on the common egress configuration contract. Settings cover the broker, topic and send
 * interval, message combining, reconnect timing and buffering, persistence, certificate checks and
 * logging.
 */
using Taltalin.Agent.Extensibility.CommonPluginHelpers.AppSettings;

namespace Taltalin.Agent.Extensibility.Egress.Plugins.MqttNet.Configuration.AppSettings
{
    public enum Compression
    {
        /// <summary>
        /// XML enum values are matched to these names case-sensitively, so the mixed-case and
        /// upper-case spellings are separate members that both parse.
        /// </summary>
        Disabled,
        Lz4,
        LZ4,
        DISABLED
    }

    public interface IMqttConfiguration : Taltalin.Agent.Extensibility.Egress.Interface.IEgressConfiguration
    {
        Broker Broker { get; set; }
        int SendMessageIntervalInMilliseconds { get; set; }
        string Topic { get; set; }
        /// <summary>
        /// Read-only here, while the concrete class also exposes a setter so the XML deserializer
        /// can fill it.
        /// </summary>
        Mappings Mappings { get; }
        Compression Compression { get; set; }
        Logger Logger { get; set; }
        int MaxReconnectBuffer { get; set; }
        int NumberOfMessagesToCombine { get; set; }
        int MessageCombineCounterMs { get; set; }
        string PersistencePath { get; set; }
        bool PersistMessagesOnFileSystem { get; set; }
        bool EnableServerCertAuth { get; set; }
        int MinReconnectTimeSeconds { get; set; }
        int MaxReconnectTimeSeconds { get; set; }
        bool DropOldestIfOverflow { get; set; }
        string CaFilePath { get; set; }
    }
}
