/*
 * XML-serializable mapping that holds conditions, an event template, an ingress key and target
 * plugin names as plain data.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Taltalin.Agent.Infrastructure.Dataflow.MessageBuilder
{
    public class Mapping : IMapping
    {
        [XmlArray]
        public List<Condition> Conditions { get; set; }

        [XmlElement]
        public Event Event { get; set; }

        [XmlElement]
        public string IngressKey { get; set; }

        [XmlArray]
        public List<TargetPlugin> TargetPlugins { get; set; } 
    }
}
