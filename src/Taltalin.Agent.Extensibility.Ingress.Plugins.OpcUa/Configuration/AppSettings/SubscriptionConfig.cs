using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.OpcUa.Configuration.AppSettings
{
    /// <summary>
    /// The subscriptions file that the Subscriptions setting points to.
    /// </summary>
    [XmlRoot]
    public class SubscriptionConfig
    {
        [XmlArray]
        [XmlArrayItem("Subscription")]
        public List<SubscriptionItem> Subscriptions { get; set; } = new List<SubscriptionItem>();

        /// <summary>
        /// Returns a new instance parsed from the file.
        /// </summary>
        public SubscriptionConfig Load(string filePath)
        {
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                return new XmlSerializer(typeof(SubscriptionConfig)).Deserialize(fileStream) as SubscriptionConfig;
            }
        }
    }

    /// <summary>
    /// One subscription: its name, its publishing interval in milliseconds and what it monitors.
    /// </summary>
    public class SubscriptionItem
    {
        [XmlElement]
        public string Name { get; set; }

        [XmlElement]
        public int PublishingInterval { get; set; }

        [XmlArray]
        [XmlArrayItem("Variable")]
        public List<VariableItem> Variables { get; set; } = new List<VariableItem>();

        [XmlArray]
        [XmlArrayItem("Event")]
        public List<EventItem> Events { get; set; } = new List<EventItem>();
    }

    /// <summary>
    /// A variable by node id (e.g. "ns=2;s=Machine1.Temperature") with the display name used in
    /// messages.
    /// </summary>
    public class VariableItem
    {
        [XmlElement]
        public string NodeId { get; set; }

        [XmlElement]
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// The events of a notifier node; each select clause is a browse path with its names joined
    /// by "/" (e.g. "Severity").
    /// </summary>
    public class EventItem
    {
        [XmlElement]
        public string NodeId { get; set; }

        [XmlElement]
        public string DisplayName { get; set; }

        [XmlArray]
        [XmlArrayItem("SelectClause")]
        public List<string> SelectClauses { get; set; } = new List<string>();
    }
}
