/*
 * Broker connection settings read from XML: host, port, security flags, credentials and protocol
 * and TLS versions kept as plain strings.
 */
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Egress.Plugins.Mqtt.Configuration.AppSettings
{
    public class Broker
    {
        /// <summary>
        /// Each property maps to a child element of the same name; a missing element leaves the
        /// type's default value.
        /// </summary>
        [XmlElement]
        public string Host { get; set; }

        [XmlElement]
        public int Port { get; set; }

        [XmlElement]
        public bool Secure { get; set; }

        [XmlElement]
        public string Username { get; set; }

        [XmlElement]
        public bool AllowAnonymous { get; set; }

        [XmlElement]
        public string Password { get; set; }
        [XmlElement]
        public string ProtocolVersion { get; set; }
        [XmlElement]
        public string TlsVersion { get; set; }
    }
}
