/*
 * Root of the Sqlite plugin's XML settings: where the mapping file, the database file and the data
 * connections file lie, plus the logger settings. Each section is its own element, and one that is
 * left out stays null. Load returns a newly deserialized instance, so callers must use its result.
 */
using System.IO;
using System.Xml.Serialization;
using Taltalin.Agent.Extensibility.CommonPluginHelpers.AppSettings;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Configuration.AppSettings
{
    [XmlRoot]
    public class SqliteConfiguration : ISqliteConfiguration
    {
        #region Getter/Setter

        [XmlElement] public Mappings Mappings { get; set; }

        [XmlElement] public SqliteServer SqliteServer { get; set; }

        [XmlElement] public Logger Logger { get; set; }

        [XmlElement] public DataConnections DataConnections { get; set; }

        #endregion

        /// <summary>
        /// Returns a new instance rather than filling this one; a missing file throws.
        /// </summary>
        public ISqliteConfiguration Load(string filePath)
        {
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                var reader = new XmlSerializer(typeof(SqliteConfiguration));
                return reader.Deserialize(fs) as SqliteConfiguration;
            }
        }
    }
}
