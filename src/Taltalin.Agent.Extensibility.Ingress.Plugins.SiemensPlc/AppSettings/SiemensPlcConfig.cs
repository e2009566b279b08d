using System.Collections.Generic;
using System.Xml.Serialization;
using Taltalin.Agent.Extensibility.CommonPluginHelpers.AppSettings;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.SiemensPlc.AppSettings
{
    /// <summary>
    /// Root of the settings file. Each list of blocks is null when its element is absent from the
    /// XML. An empty element gives an empty list instead. NCKAlarmBlock is a single element rather
    /// than a list, so only one NC alarm section can be configured.
    /// </summary>
    public class SiemensPlcConfig : ISiemensPlcConfig
    {
        #region AppSettingsContents
        /// <summary>
        /// Logger
        /// </summary>
        [XmlElement]
        public Logger Logger { get; set; }
        /// <summary>
        /// Mappings
        /// </summary>
        [XmlElement]
        public Mappings Mappings { get; set; }
        /// <summary>
        /// Operationsettings. Normally not reqired to change any values.
        /// </summary>
        [XmlElement]
        public Operationsettings Operationsettings { get; set; }
        /// <summary>
        /// A List of NCDDEData sections. Section for reading NC DDE Variables
        /// </summary>
        [XmlArray]
        public List<NCDDEDataBlock> NCDDEDataBlocks { get; set; }
        /// <summary>
        /// A List of NCData sections. Section for reading NC Variables
        /// </summary>
        [XmlArray]
        public List<NCKDataBlock> NCKDataBlocks { get; set; }
        /// <summary>
        /// A List of PLCData sections. Sections for reading PLC
        /// </summary>
        [XmlArray]
        public List<PLCDataBlock> PLCDataBlocks { get; set; }
        /// <summary>
        /// A List of PLCAlarm sections. Sections where PLC Alarm are handled
        /// </summary>
        [XmlArray]
        public List<PLCAlarmBlock> PLCAlarmBlocks { get; set; }
        /// <summary>
        /// Section where NC Alarms are handled
        /// </summary>
        [XmlElement]
        public NCKAlarmBlock NCKAlarmBlock { get; set; }
        #endregion
    }
}
