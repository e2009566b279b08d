/*
 * Holds proxy settings as XML elements: an address, whether local addresses bypass it, and
 * optional domain and account credentials.
 */
using System.Xml.Serialization;

namespace OtaClient.Service.Interfaces
{
    public class Proxy
    {
        [XmlElement] public string Address { get; set; }
        [XmlElement] public bool BypassOnLocal { get; set; }

        [XmlElement] public string Domain { get; set; }
        [XmlElement] public string Username { get; set; }
        [XmlElement] public string Password { get; set; }
    }
}
