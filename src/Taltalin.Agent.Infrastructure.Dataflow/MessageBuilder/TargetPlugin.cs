/*
 * XML-serializable plugin reference whose name is the element's text content.
 */
using System.Xml.Serialization;

namespace Taltalin.Agent.Infrastructure.Dataflow.MessageBuilder
{
    public class TargetPlugin
    {
        [XmlText]
        public string Name { get; set; }
    }
}
