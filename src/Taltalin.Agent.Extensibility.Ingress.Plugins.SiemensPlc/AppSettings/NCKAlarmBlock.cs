using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.SiemensPlc.AppSettings
{
    /// <summary>
    /// The single NC alarm section. If PollingIntervalMilliseconds is left out of the XML it reads
    /// as 0, and ExtendedInfo reads as false.
    /// </summary>
    public class NCKAlarmBlock : IOperationBlock
    {
        #region XmlProperties
        /// <summary>
        /// The Plugin will poll the NC Variables periodically
        /// </summary>
        [XmlElement]
        public int PollingIntervalMilliseconds { get; set; }
        /// <summary>
        /// Set to true to retrieve all Variables, Parameters, Functions of the Alarm
        /// </summary>
        [XmlElement]
        public bool ExtendedInfo { get; set; }
        #endregion
    }
}
