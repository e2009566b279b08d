/*
 * Connection settings for an S7 PLC read from XML: address, rack, slot and CPU type. The address
 * is accepted under two element spellings.
 */
using System.Xml.Serialization;
using S7.Net;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Configuration.AppSettings
{
    public class PlcConfig
    {
        [XmlElement(ElementName = "IpAdress")] public string InternalPropertyIpAddress1 { get; set; }
        [XmlElement(ElementName = "IpAddress")]public string InternalPropertyIpAddress2 { get; set; }

        [XmlIgnore]
        public string IpAddress
        {
            get
            {
                // The IpAddress element wins whenever it holds non-whitespace text; otherwise the
                // IpAdress spelling is used. The setter writes only the IpAddress element.
                if (string.IsNullOrWhiteSpace(InternalPropertyIpAddress2))
                {
                    return InternalPropertyIpAddress1;
                }

                return InternalPropertyIpAddress2;
            }
            set => InternalPropertyIpAddress2 = value;
        }

        [XmlElement] public short Rack { get; set; }

        [XmlElement] public short Slot { get; set; }

        [XmlElement] public CpuType Cpu { get; set; }
    }
}
