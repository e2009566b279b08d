using Taltalin.Agent.Extensibility.CommonPluginHelpers;
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.SiemensPlc.AppSettings
{
    /// <summary>
    /// Describes one NC DDE variable read by item name. XmlSerializer fills it from one list entry.
    /// Elements left out of the XML keep their defaults: DeltaToIgnore is 0, IsReal is false, and
    /// ItemName and Filter are null.
    /// </summary>
    public class NCDDEData
    {
        #region XmlProperties
        /// <summary>
        /// Name of the String.
        /// </summary>
        [XmlElement]
        public string ItemName { get; set; }

        /// <summary>
        /// The variation from the prior values for the events to occur
        /// (overrules onlysendchanges globals switch if defined) 
        /// </summary>
        [XmlElement]
        public double DeltaToIgnore { get; set; }

        /// <summary> 
        /// Filter for this specific data.
        /// OPTIONAL. If not defined, the update interval defines just the polling rate
        /// but the data will be send to the dataexchange service on each poll.
        /// If onlysendchanges is set to true only data which is different to the last will be send.
        /// If a interval is defined the value will also be polled only on the defined interval
        /// and also send on that interval.
        /// </summary>
        [XmlElement]
        public Filter Filter { get; set; }

        /// <summary>
        /// Float value will be cast to double.
        /// </summary>
        [XmlElement]
        public bool IsReal { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create each list entry, so
        /// this must stay even though it is empty.
        /// </summary>
        public NCDDEData()
        {

        }
        #endregion
    }
}
