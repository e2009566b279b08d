/*
 * Describes the plugin's whole settings tree, which SiemensPlcConfig implements and maps to XML.
 */
using System.Collections.Generic;
using Taltalin.Agent.Extensibility.CommonPluginHelpers.AppSettings;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.SiemensPlc.AppSettings
{
    public interface ISiemensPlcConfig
    {
        Logger Logger { get; set; }
        Mappings Mappings { get; set; }
        Operationsettings Operationsettings { get; set; }
        List<NCDDEDataBlock> NCDDEDataBlocks { get; set; }
        List<NCKDataBlock> NCKDataBlocks { get; set; }
        List<PLCDataBlock> PLCDataBlocks { get; set; }
        List<PLCAlarmBlock> PLCAlarmBlocks { get; set; }
        /// <summary>
        /// NC alarms have a single block, not a list like the other block kinds.
        /// </summary>
        NCKAlarmBlock NCKAlarmBlock { get; set; }
    }
}
