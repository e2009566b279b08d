/*
 * XML model of the mapping configuration: a MappingConfig root holds Mappings, each a list of
 * MessageItems whose name attribute and element text give Mapper a key and value. Load reads a
 * file into a new instance rather than filling the current one.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.CommonPluginHelpers.Mapper.Mapping
{
    public class Mapping
    {
        [XmlArray]
        public List<MessageItem> MessageItems { get; set; }
    }

    [XmlRoot]
    public class MappingConfig : IMappingConfig
    {
        [XmlArray]
        public List<Mapping> Mappings { get; set; }

        /// <summary>
        /// Ignores this instance's contents; a missing file or malformed XML surfaces as an
        /// exception from FileStream or XmlSerializer.
        /// </summary>
        public IMappingConfig Load(string filePath)
        {
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                var xmlSerializer = new XmlSerializer(typeof(MappingConfig));
                return xmlSerializer.Deserialize(fs) as MappingConfig;
            }
        }
    }

    public class MessageItem
    {
        /// <summary>
        /// In XML an item looks like &lt;MessageItem name="temp"&gt;$(Temp)&lt;/MessageItem&gt;,
        /// the text becoming Value.
        /// </summary>
        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        [XmlText]
        public string Value { get; set; }

        public override string ToString() => $"MessageItem: Name: '{Name}' Value: '{Value}'";
    }

    public class ConditionItem
    {
        /// <summary>
        /// Describes the condition of the item
        /// </summary>
        public enum FilterCondition
        {
            Greater,
            Less,
            GreaterOrEqual,
            LessOrEqual,
            Equal,
            NotEqual
        }

        /// <summary>
        /// Describes the condition of the item
        /// </summary>
        [XmlAttribute(AttributeName = "condition")]        
        public FilterCondition Condition { get; set; }

        [XmlText]
        public string Value { get; set; }

        public override string ToString() => $"Condition: '{Condition}' Value: '{Value}'";
    }    
}
