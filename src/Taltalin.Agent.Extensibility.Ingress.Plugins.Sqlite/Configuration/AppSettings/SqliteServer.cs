using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Configuration.AppSettings
{
    /// <summary>
    /// The database file that is read; the folder may contain the special paths resolved by
    /// SubstituteSpecialPath.
    /// </summary>
    public class SqliteServer
    {
        [XmlElement]
        public string FilePath { get; set; }
        [XmlElement]
        public string FileName { get; set; }
    }
}
