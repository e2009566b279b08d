/*
 * One test of a mapping condition: a comparison taken from the condition attribute, and the
 * element text to compare with.
 */
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Configuration.Mapping
{
    public class ConditionItem
    {
        /// <summary>
        /// The condition attribute must hold one of the FilterCondition member names exactly.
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
            NotEqual,
        }
    }
}
