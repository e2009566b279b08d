/*
 * Pairs a Conditions list with a MessageItems list; entries appear as Condition and MessageItem
 * elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.OpcUa.Configuration.Mapping
{
    public class Mapping
    {
        [XmlArray]
        public List<Condition> Conditions { get; set; }

        [XmlArray]
        public List<MessageItem> MessageItems { get; set; }
    }
}
