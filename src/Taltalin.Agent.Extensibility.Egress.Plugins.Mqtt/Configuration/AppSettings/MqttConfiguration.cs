/*
 * Holds the MQTT egress plugin settings and deserializes them from XML with XmlSerializer. Either
 * Load overload builds a new MqttConfiguration from the XML and returns it, leaving the instance
 * it is called on unchanged. Elements missing from the file keep their defaults: 0, false or null,
 * and Disabled for Compression.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Taltalin.Agent.Extensibility.CommonPluginHelpers.AppSettings;
using Taltalin.Agent.Extensibility.Egress.Interface;

namespace Taltalin.Agent.Extensibility.Egress.Plugins.Mqtt.Configuration.AppSettings
{
    /// <summary>
    /// Both spellings of each member exist because XmlSerializer matches enum names by exact case,
    /// so "Lz4" and "LZ4" are both accepted. Disabled is 0, which makes it the value when the
    /// element is absent.
    /// </summary>
    public enum Compression
    {
        Disabled,
        Lz4,
        LZ4,
        DISABLED
    }
    public interface IMqttConfiguration : IEgressConfiguration
    {
        Broker Broker { get; set; }
        int SendMessageIntervalInMilliseconds { get; set; }
        string Topic { get; set; }
        /// <summary>
        /// The interface exposes only a getter; the class adds a setter so XmlSerializer can fill
        /// it.
        /// </summary>
        Mappings Mappings { get; }
        Compression Compression { get; set; }
        Logger Logger { get; set; }
        int MaxReconnectBuffer { get; set; }
        int MaxInflightBuffer { get; set; }
        int NumberOfMessagesToCombine { get; set; }
        int MessageCombineCounterMs { get; set; }
        string PersistencePath { get; set; }
        bool PersistMessagesOnFileSystem { get; set; }
        bool EnableServerCertAuth { get; set; }
    }

    /// <summary>
    /// With no name given, the root element is expected to be named MqttConfiguration.
    /// </summary>
    [XmlRoot]
    public class MqttConfiguration : IMqttConfiguration
    {
        [XmlElement]
        public Broker Broker { get; set; }

        [XmlElement]
        public int SendMessageIntervalInMilliseconds { get; set; }

        [XmlElement]
        public string Topic { get; set; }
        [XmlElement]
        public Compression Compression { get; set; }
        [XmlElement]
        public Mappings Mappings { get; set; }
        [XmlElement]
        public Logger Logger { get; set; }
        [XmlElement]
        public string PersistencePath { get; set; }
        [XmlElement]
        public int MaxReconnectBuffer { get; set; }
        [XmlElement]
        public int NumberOfMessagesToCombine { get; set; }
        [XmlElement]
        public int MessageCombineCounterMs { get; set; }
        [XmlElement]
        public bool PersistMessagesOnFileSystem { get; set; }
        /// <summary>
        /// Even without XmlElement, XmlSerializer still reads this public read/write property from
        /// an element of the same name.
        /// </summary>
        public bool EnableServerCertAuth { get; set; }
        [XmlElement]
        public int MaxInflightBuffer { get; set; }

        [Obsolete("Only used for Luna 1.0. Use the overloaded Load-method for Luna 2.0")]
        public IEgressConfiguration Load(string filePath)
        {
            // The file is opened read-only and disposed once deserialization ends; a missing file
            // or malformed XML throws.
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                var serializer = new XmlSerializer(typeof(MqttConfiguration));
                return (MqttConfiguration)serializer.Deserialize(fileStream);
            }
        }

        public IEgressConfiguration Load(Stream fileStream)
        {
            var serializer = new XmlSerializer(typeof(MqttConfiguration));
            // The caller owns the stream, which is not closed here; the "as" cast gives null
            // rather than throwing if the result is not an MqttConfiguration.
            return serializer.Deserialize(fileStream) as MqttConfiguration;
        }
    }
}
