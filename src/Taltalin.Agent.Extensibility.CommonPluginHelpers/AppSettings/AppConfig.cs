/*
 * Plain settings holders for XmlSerializer: a logging level, and two classes that each pair a
 * FilePath with a FileName, all read as child elements.
 */
using System.Xml.Serialization;
using Microsoft.Extensions.Logging;

namespace Taltalin.Agent.Extensibility.CommonPluginHelpers.AppSettings
{
    public class Logger
    {
        [XmlElement]
        public LogLevel LogLevel { get; set; }
    }

    public class Mappings
    {
        [XmlElement]
        public string FilePath { get; set; }

        [XmlElement]
        public string FileName { get; set; }
    }

    public class PersistLastId
    {
        [XmlElement]
        public string FilePath { get; set; }

        [XmlElement]
        public string FileName { get; set; }
    }
}
