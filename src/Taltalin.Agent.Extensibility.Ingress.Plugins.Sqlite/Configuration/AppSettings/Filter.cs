using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Configuration.AppSettings
{
    /// <summary>
    /// A row condition of a table: Column compared by Comparer with Value, e.g. Value Greater 10.
    /// Value is passed to the query as a parameter.
    /// </summary>
    public class Filter
    {
        [XmlElement] public string Column { get; set; }

        /// <summary>
        /// Parsed by enum member name, so XML text must match one of the Conditions names exactly.
        /// </summary>
        [XmlElement] public Conditions Comparer { get; set; }

        [XmlElement] public string Value { get; set; }
    }
}
