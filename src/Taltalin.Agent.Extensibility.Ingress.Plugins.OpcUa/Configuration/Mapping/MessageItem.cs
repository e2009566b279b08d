/*
 * A named text value, with the name taken from the name attribute and the value from the element's
 * text.
 */
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.OpcUa.Configuration.Mapping
{
    public class MessageItem
    {
        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        [XmlText]
        public string Value { get; set; }

        public override string ToString()
        {
            return "MessageItem: Name: '" + Name + "' Value: '" + Value + "'";
        }
    }
}
