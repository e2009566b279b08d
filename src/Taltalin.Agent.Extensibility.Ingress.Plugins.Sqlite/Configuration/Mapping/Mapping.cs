/*
 * One mapping entry read from XML: a list of conditions and a list of message items.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Configuration.Mapping
{
    public class Mapping
    {
        [XmlArray]
        public List<Condition> Conditions { get; set; }
        [XmlArray]
        public List<MessageItem> MessageItems { get; set; }
    }
}
