using System;
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.SiemensPlc.AppSettings
{
    /// <summary>
    ///     See AGLink Docu.
    /// </summary>
    public enum AGL4_OpArea
    {
        /// <summary>
        /// 0   Inputs.
        ///     The exact range that is accessible is hardware-dependent.Basic modules from US (model numbers starting
        ///     with 314 or higher) can access between 8 192 and 16 383; basic modules from UK(numbers starting with 315
        ///     or higher) can also access between 0 and 127. See Firmware Compare(e.g.cpus314vs315.htm) in
        ///     Softwarefiles for details.
        /// </summary>
        AREA_IN = 0x0000,

        /// <summary>
        /// 1 Outputs.
        ///     The exact range that is accessible is hardware-dependent.Basic modules from US (model numbers starting
        ///     with 314 or higher) can access between 8 192 and 16 383; basic modules from UK(numbers starting with 315
        ///     or higher) can also access between 0 and 127. See Firmware Compare(e.g.cpus314vs315.htm) in
        ///     Softwarefiles for details.
        /// </summary>
        AREA_OUT = 0x0001,

        /// <summary>
        /// 2   Flags.
        ///     The exact range that is accessible is hardware-dependent.See Firmware Compare(e.g.cpus314vs315.htm)
        ///     in Software files for details.
        /// </summary>
        AREA_FLAG = 0x0002,

        /// <summary>
        /// 3   S7 Data.
        /// </summary>
        AREA_DATA = 0x0003,

        /// <summary>
        /// 4   S7 Timers
        /// </summary>
        AREA_TIMER = 0x0004,

        /// <summary>
        /// 5   S7 Counters
        /// </summary>
        AREA_COUNTER = 0x0005,

        /// <summary>
        /// 6   Step7 200 Special Flag
        /// </summary>
        AREA_SFLAG_200 = 0x0006,

        /// <summary>
        /// 7   Step7 200 Variable
        /// </summary>
        AREA_VAR_200 = 0x0007,

        /// <summary>
        /// 8   Step7 200 Timer
        /// </summary>
        AREA_TIMER_200 = 0x0008,

        /// <summary>
        /// 9   Step7 200 Counter
        /// </summary>
        AREA_COUNTER_200 = 0x0009,

        /// <summary>
        /// 10 Step 7 300/400 I/O
        /// </summary>
        AREA_PERIPHERIE = 0x0A,

        /// <summary>
        /// 11 Step7 S5 Special Flag
        /// </summary>
        AREA_SFLAG_S5 = 0xB,

        /// <summary>
        /// 12 PLC-Info Alarm
        /// </summary>
        AREA_PLCINFO_200 = 0xC
    };

    /// <summary>
    ///     See AGLink Docu.
    /// </summary>
    public enum AGL4_OpType
    {
        /// <summary>
        /// 0 Bit
        /// </summary>
        TYP_BIT = 0x0000,

        /// <summary>
        /// 1 Byte.
        ///     Identical with Data Type CHAR
        ///     Range 0…255
        /// </summary>
        TYP_BYTE = 0x0001,

        /// <summary>
        /// 2   Word - with 16 bits no mathematic sign 
        ///     to be edit with ‘DATA_U16’ or ‘DATA_UShort` - RW is`DATAREAD_U16` / `DATAWRITE_U16` 
        ///     Identical with data type WORD 
        ///     Identical with data type INT without operation mode S5TimeToDec or DecToS5Time. 
        ///     Range 0…65535
        /// </summary>
        TYP_WORD = 0x0002,
        /// <summary>
        /// 3   Double word – with 32 no mathematic bits
        ///     to be edit with ‘DATA_TIME’ or ‘DATA_U32` - RW is`DATAREAD_TIME` / `DATAWRITE_TIME`
        ///     Identical with data type DWORD 
        ///     Identical with data type DINT without operation mode S5TimeToDec or DecToS5Time. 
        ///     Range 0..4294967296
        /// </summary>
        TYP_DWORD = 0x0003,

        /// <summary>
        /// 4 Counter 
        /// </summary>
        TYP_COUNTER = 0x04,

        /// <summary>
        /// 5 Timer
        /// </summary>
        TYP_TIMER = 0x05,

        /// <summary>
        /// 6 Counter Step 200.
        ///     Identical with data type COUNTER
        ///     Range 0...999
        /// </summary>
        TYP_COUNTER_200 = 0x06,

        /// <summary>
        /// 7 Timer.
        /// 	Identical with data type TIMER
        /// 	Range 0...999
        /// </summary>
        TYP_TIMER_200 = 0x07,

        /// <summary>
        /// 8   High speed counter
        /// </summary>
        TYP_HS_COUNTER_200 = 0x08
    };

    /// <summary>
    /// PLC alarm kinds. The numbers are not contiguous (5, 6, 9), so do not iterate over a range or
    /// cast arbitrary integers into this type. The XML file uses the member names, so renaming a
    /// member breaks existing settings files. The zero value is not a member, so an alarm type
    /// missing from the XML deserializes to 0, which matches no named kind.
    /// </summary>
    public enum AGL4_PLCAlarmType
    {
        /// <summary>
        /// 5   Symbound alarms of a CPU
        /// </summary>
        Symb = 0x05,
        /// <summary>
        /// 6   SFB alarms of a CPU
        /// </summary>
        SFB = 0x06,
        /// <summary>
        /// 9   SFC alarms of a CPU
        /// </summary>
        SFC = 0x09,
    };
}
