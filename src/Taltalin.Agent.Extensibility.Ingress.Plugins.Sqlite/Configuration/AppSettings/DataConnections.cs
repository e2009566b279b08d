/*
 * Folder and file name of the data connections file, each read from its own XML element.
 */
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Configuration.AppSettings
{
    public class DataConnections
    {
        [XmlElement]
        public string FilePath { get; set; }
        [XmlElement]
        public string FileName { get; set; }
    }
}
