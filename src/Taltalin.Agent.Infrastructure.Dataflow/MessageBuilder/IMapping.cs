/*
 * Describes one mapping rule: its target plugin list, the conditions MessageFilter checks and the
 * event description Mapper builds from.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Taltalin.Agent.Infrastructure.Dataflow.MessageBuilder
{
    public interface IMapping
    {
        [XmlElement]
        List<TargetPlugin> TargetPlugins { get; set; }

        [XmlElement]
        List<Condition> Conditions { get; set; }

        [XmlElement]
        Event Event { get; set; }
    }
}
