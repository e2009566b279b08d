/*
 * XML-bound broker connection settings: endpoint, credentials, protocol and TLS choices, transport
 * and an optional nested proxy. Every value arrives as a string, int or bool, and any element
 * missing from the XML keeps its default (null, 0 or false).
 */
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Egress.Plugins.MqttNet.Configuration.AppSettings
{
    public class Broker
    {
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

        [XmlElement]
        public bool UseWebsockets { get; set; }

        /// <summary>
        /// Null when the XML has no Proxy element.
        /// </summary>
        [XmlElement]
        public Proxy Proxy { get; set; }
    }
}
