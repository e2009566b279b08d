/*
 * XML-serializable single comparison, with name and condition as attributes and the value as
 * element text. The condition is written by enum member name, as condition="GreaterOrEqual", and
 * stays Greater, the enum's zero value, when the attribute is absent.
 */
using System.Xml.Serialization;

namespace Taltalin.Agent.Infrastructure.Dataflow.MessageBuilder
{
    public class ConditionItem
    {
        public enum FilterCondition
        {
            Greater, 
            Less,
            GreaterOrEqual,
            LessOrEqual,
            Equal,
            NotEqual
        }
        
        [XmlAttribute(AttributeName="name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName="condition")]
        public ConditionItem.FilterCondition Condition { get; set; }

        [XmlText]
        public string Value { get; set; }
        
        public override string ToString()
        {
            return $"Condition: Name: '{this.Name}' Condition: '{this.Condition}' Value: '{this.Value}'";
        }
    }
}
