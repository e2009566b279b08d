using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Configuration.Mapping
{
    /// <summary>
    /// Elements left out stay null and place no restriction. PluginName is compared with the
    /// plugin's name, Name with the table's name.
    /// </summary>
    public class Condition
    {
        [XmlElement]
        public ConditionItem PluginName { get; set; }
        [XmlElement]
        public ConditionItem Name { get; set; }
    }
}
