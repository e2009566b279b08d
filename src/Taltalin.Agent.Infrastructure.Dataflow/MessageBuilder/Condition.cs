/*
 * XML-serializable group of condition items joined by a logic attribute. XmlSerializer writes the
 * enum by member name, as logic="And" or logic="Or", and an absent attribute leaves the default,
 * Or.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Taltalin.Agent.Infrastructure.Dataflow.MessageBuilder
{
    public class Condition
    {
        public enum ConditionLogic
        {
            Or,
            And
        }
        
        [XmlAttribute(AttributeName="logic")]
        public Condition.ConditionLogic Logic
        {
            get; set;
        }

        [XmlArray]
        public List<ConditionItem> ConditionItems { get; set; }
    }
}
