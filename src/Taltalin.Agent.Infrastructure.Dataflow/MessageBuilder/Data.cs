/*
 * XML-serializable named value whose element text is the value. The isMetaData attribute takes XML
 * boolean text such as "true" and stays false when absent.
 */
using System.Xml.Serialization;

namespace Taltalin.Agent.Infrastructure.Dataflow.MessageBuilder
{
    public class Data
    {
        [XmlAttribute(AttributeName="name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName="isMetaData")]
        public bool IsMetaData { get; set; }

        [XmlText]
        public string Value { get; set; }

        public override string ToString()
        {
            return "Data: Name: '" + Name + "' Value: '" + Value + "'";
        }
    }
}
