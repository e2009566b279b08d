/*
 * A comparison rule bound from XML: Comparer names the operator, and Value keeps the bound as text
 * until Variable converts it to the reading's type.
 */
using System.Xml.Serialization;
using Serilog;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Configuration.AppSettings
{
    public class Filter
    {
        public enum FilterCondition
        {
            Greater,
            Less,
            GreaterOrEqual,
            LessOrEqual,
            Equal,
            NotEqual,
        }

        [XmlElement] public FilterCondition Comparer { get; set; }

        [XmlElement] public string Value { get; set; }

    }
}
