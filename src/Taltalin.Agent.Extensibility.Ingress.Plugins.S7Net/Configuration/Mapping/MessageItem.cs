/*
 * A name/value pair of an outgoing message; Mapper resolves either side when it is a $(...)
 * placeholder.
 */
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Configuration.Mapping
{
    public class MessageItem
    {
        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }
        [XmlText]
        public string Value { get; set; }

        public override string ToString()
        {
            return $"MessageItem: Name: '{Name}' Value: '{Value}'";
        }
    }
}
