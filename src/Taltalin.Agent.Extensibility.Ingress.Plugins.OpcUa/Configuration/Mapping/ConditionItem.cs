/*
 * Pairs an operator from the condition attribute with the element's text as the compared value.
 */
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.OpcUa.Configuration.Mapping
{
    public class ConditionItem
    {
        /// <summary>
        /// Text must match a member name exactly; if absent, it defaults to Greater.
        /// </summary>
        [XmlAttribute(AttributeName = "condition")]
        public FilterCondition Condition { get; set; }

        [XmlText]
        public string Value { get; set; }

        public override string ToString()
        {
            return $"Condition: '{Condition}' Value: '{Value}'";
        }

        public enum FilterCondition
        {
            Greater,
            Less,
            GreaterOrEqual,
            LessOrEqual,
            Equal,
            NotEqual
        }
    }
}
