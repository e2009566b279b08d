using System.Collections.Generic;
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.SiemensPlc.AppSettings
{
    /// <summary>
    /// A group of NC variables that share one polling interval and one OnlySendChanges switch.
    /// NCKDataList has no initializer, so it is null when the XML has no list element.
    /// </summary>
    public class NCKDataBlock : IOperationBlock
    {
        #region XmlProperties
        /// <summary>
        /// The Plugin will poll the NC Variables periodically
        /// </summary>
        [XmlElement]
        public int PollingIntervalMilliseconds { get; set; }
        /// <summary>
        /// Set to true to only send values changes to the Datexchange Service
        /// </summary>
        [XmlElement]
        public bool OnlySendChanges { get; set; }
        /// <summary>
        /// List of NC Variables
        /// </summary>
        [XmlArray]
        public List<NCKData> NCKDataList { get; set; }

        #endregion
    }
}
