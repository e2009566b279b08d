using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.SiemensPlc.AppSettings
{
    /// <summary>
    ///     Class that is holding all the relevant configuration for operating the actual plugin.
    /// </summary>
    public class Operationsettings
    {
        #region XmlProperties
        /// <summary>
        ///     Path to the Aglink Configuration File
        /// </summary>
        [XmlElement]
        public string AGLinkConfigFilePath { get; set; }
        /// <summary>
        ///     Device Number of the Siemens PLC or Sinumerik NC
        ///     This is the PLC Number configured in Step7
        /// </summary>
        [XmlElement]
        public int DeviceNr { get; set; }
        /// <summary>
        ///     Link number configured in the Softnet PC Module Configuration Tool.
        /// </summary>
        [XmlElement]
        public int PLCNr { get; set; }
        /// <summary>
        ///     Link number configured in the Softnet PC Module Configuration Tool.
        /// </summary>
        [XmlElement]
        public int NCKPLCNr { get; set; }
        /// <summary>
        ///     Number of rack in which the Softnet communication module
        ///     is located
        /// </summary>
        [XmlElement]
        public int RackNr { get; set; }
        /// <summary>
        ///     Number of the slot in which the Softnet communication module
        ///     is located
        /// </summary>
        [XmlElement]
        public int PLCSlotNr { get; set; }
        /// <summary>
        ///     Number of the slot in which the Softnet communication module
        ///     is located
        /// </summary>
        [XmlElement]
        public int NCKSlotNr { get; set; }
        #endregion
    }
}
