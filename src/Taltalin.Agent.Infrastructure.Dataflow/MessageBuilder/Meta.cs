/*
 * XML-serializable name and value pair, with the name as an attribute and the value as element
 * text, plus a readable ToString.
 */
using System.Xml.Serialization;

namespace Taltalin.Agent.Infrastructure.Dataflow.MessageBuilder
{
    public class Meta
    {
        [XmlAttribute(AttributeName="name")]
        public string Name { get; set; }

        [XmlText]
        public string Value { get; set; }

        public override string ToString()
        {
            return "Meta: Name: '" + Name + "' Value: '" + Value + "'";
        }
    }
}
