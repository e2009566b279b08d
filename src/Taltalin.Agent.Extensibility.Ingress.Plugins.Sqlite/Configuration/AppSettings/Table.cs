using System.Collections.Generic;
using System.Xml.Serialization;
using Taltalin.Agent.Extensibility.CommonPluginHelpers.AppSettings;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Configuration.AppSettings
{
    /// <summary>
    /// A table that is polled for rows whose IdColumn is greater than the last read id. Name and
    /// column names are used as identifiers in the query, so they come only from this setting.
    /// </summary>
    public class Table
    {
        [XmlElement]
        public string Name { get; set; }
        [XmlElement]
        public string IdColumn { get; set; }
        [XmlElement]
        public int PollingTimeMs { get; set; }
        [XmlElement]
        public bool OnlySendChanges { get; set; }
        /// <summary>
        /// File that keeps the last read id of this table.
        /// </summary>
        [XmlElement]
        public PersistLastId PersistLastId { get; set; }
        /// <summary>
        /// Combines the Filters in the query: all must hold (AND) or one suffices (OR).
        /// </summary>
        [XmlElement]
        public ConditionLogic ConditionLogic { get; set; }
        [XmlArray]
        public List<Filter> Filters { get; set; }
    }
}
