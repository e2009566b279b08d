/*
 * Holds the MQTT plugin's settings and builds them from XML with XmlSerializer. Each Load overload
 * returns a newly deserialized object and leaves the instance it was called on unchanged. Public
 * read/write properties without attributes are still serialized as XML elements named after the
 * property. Any element missing from the input leaves the default value: null, 0, false, or
 * Disabled for Compression, since Disabled is the enum's first member.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Taltalin.Agent.Extensibility.CommonPluginHelpers.AppSettings;
using Taltalin.Agent.Extensibility.Egress.Interface;

namespace Taltalin.Agent.Extensibility.Egress.Plugins.MqttNet.Configuration.AppSettings
{
    /// <summary>
    /// With no name given, the expected root element is &lt;MqttConfiguration&gt;.
    /// </summary>
    [XmlRoot]
    public class MqttConfiguration : IMqttConfiguration
    {
        public Broker Broker { get; set; }
        public int SendMessageIntervalInMilliseconds { get; set; }
        public string Topic { get; set; }
        public Compression Compression { get; set; }
        public Mappings Mappings { get; set; }
        public Logger Logger { get; set; }

        public string PersistencePath { get; set; }
        public int MaxReconnectBuffer { get; set; }
        public int NumberOfMessagesToCombine { get; set; }
        public int MessageCombineCounterMs { get; set; }
        public bool PersistMessagesOnFileSystem { get; set; }
        public bool EnableServerCertAuth { get; set; }
        public int MinReconnectTimeSeconds { get; set; }
        public int MaxReconnectTimeSeconds { get; set; }
        public bool DropOldestIfOverflow { get; set; }
        public string CaFilePath { get; set; }

        [Obsolete("Only used for Luna 1.0. Use the overloaded Load-method for Luna 2.0")]
        public IEgressConfiguration Load(string filePath)
        {
            // Opened read-only, and the using block closes the file even if deserialization
            // throws.
            using (var file = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                var serializer = new XmlSerializer(typeof(MqttConfiguration));
                return serializer.Deserialize(file) as MqttConfiguration;
            }
        }

        /// <summary>
        /// The stream is read from its current position and is not disposed here, so the caller
        /// still owns it.
        /// </summary>
        public IEgressConfiguration Load(Stream fileStream)
        {
            var serializer = new XmlSerializer(typeof(MqttConfiguration));
            return serializer.Deserialize(fileStream) as MqttConfiguration;
        }
    }
}
