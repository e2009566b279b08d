/*
 * XML-serializable event description whose fields are child elements, with Datas and Metas as
 * wrapped array elements. CachingTimeMs must parse as an int or deserialization fails.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Taltalin.Agent.Infrastructure.Dataflow.MessageBuilder
{
    public class Event
    {
        [XmlElement]
        public string Timestamp { get; set; }

        [XmlElement]
        public string Version { get; set; }

        [XmlElement]
        public string Type { get; set; }

        [XmlArray]
        public List<Data> Datas { get; set; }

        [XmlArray]
        public List<Meta> Metas { get; set; }

        [XmlElement]
        public string DataType { get; set; }

        [XmlElement]
        public int CachingTimeMs { get; set; }

        [XmlElement]
        public string Id { get; set; }
    }
}
