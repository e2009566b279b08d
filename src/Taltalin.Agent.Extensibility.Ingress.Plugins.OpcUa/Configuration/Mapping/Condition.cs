/*
 * Groups up to eight optional criteria for one mapping, each named after a field and holding a
 * comparison operator and a text value read from a child element of the same name.
 */
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.OpcUa.Configuration.Mapping
{
    public class Condition
    {
        [XmlElement]
        public ConditionItem PluginName { get; set; }

        [XmlElement]
        public ConditionItem SubscriptionName { get; set; }

        [XmlElement]
        public ConditionItem DisplayName { get; set; }

        [XmlElement]
        public ConditionItem RelativePath { get; set; }

        [XmlElement]
        public ConditionItem Timestamp { get; set; }

        [XmlElement]
        public ConditionItem StatusCode { get; set; }

        [XmlElement]
        public ConditionItem Data { get; set; }

        [XmlElement]
        public ConditionItem DataType { get; set; }

        /// <summary>
        /// Prints every criterion in a fixed order; an absent one shows nothing after its label,
        /// because ?. yields null and concatenation treats null as empty, as in ' Timestamp:
        /// StatusCode: '.
        /// </summary>
        public override string ToString()
        {
            return "PluginName: " + PluginName?.ToString() +
                   " SubscriptionName: " + SubscriptionName?.ToString() +
                   " DisplayName: " + DisplayName?.ToString() +
                   " RelativePath: " + RelativePath?.ToString() +
                   " Timestamp: " + Timestamp?.ToString() +
                   " StatusCode: " + StatusCode?.ToString() +
                   " Data: " + Data?.ToString() +
                   " DataType: " + DataType?.ToString();
        }
    }
}
