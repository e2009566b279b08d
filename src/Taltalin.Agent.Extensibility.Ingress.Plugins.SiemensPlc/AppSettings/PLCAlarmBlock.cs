using Accon.AGLink.AGL4;
using Taltalin.Agent.Extensibility.CommonPluginHelpers;
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.SiemensPlc.AppSettings
{
    /// <summary>
    /// A PLC alarm section. Several can exist, each with its own polling interval and alarm type.
    /// PLCAlarmType is written in the XML by enum name (Symb, SFB or SFC). Any other text makes
    /// deserialization fail.
    /// </summary>
    public class PLCAlarmBlock : IOperationBlock
    {
        #region XmlProperties
        /// <summary>
        /// The Plugin will poll the PLC periodically
        /// </summary>
        [XmlElement]
        public int PollingIntervalMilliseconds { get; set; }
        /// <summary>
        /// The Alarmtype to subscribe to 
        /// </summary>
        [XmlElement]
        public AGL4_PLCAlarmType PLCAlarmType { get; set; }
        #endregion
    }
}
