/*
 * XML-bound proxy settings: address, a flag for bypassing local addresses, and optional domain
 * credentials.
 */
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Egress.Plugins.MqttNet.Configuration.AppSettings
{
    public class Proxy
    {
        [XmlElement]
        public string Address { get; set; }

        [XmlElement]
        public bool BypassOnLocal { get; set; }

        [XmlElement]
        public string Domain { get; set; }

        [XmlElement]
        public string Username { get; set; }

        [XmlElement]
        public string Password { get; set; }
    }
}
