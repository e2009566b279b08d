/*
 * One mapping condition with an optional test per message field; a null field is not tested.
 * MessageFilter only evaluates PluginName and DisplayName, so the other three items have no effect
 * on filtering. ToString is for log output.
 */
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Configuration.Mapping
{
    public class Condition
    {
        [XmlElement]
        public ConditionItem PluginName { get; set; }
        [XmlElement]
        public ConditionItem DisplayName { get; set; }
        [XmlElement]
        public ConditionItem Timestamp { get; set; }
        [XmlElement]
        public ConditionItem Data { get; set; }
        [XmlElement]
        public ConditionItem DataType { get; set; }

        public override string ToString()
        {
            return $"PluginName: {PluginName} " +
                   $"DisplayName: {DisplayName} " +
                   $"Timestamp: {Timestamp} " +
                   $"Data: {Data} " +
                   $"DataType: {DataType}";
        }
    }
}
