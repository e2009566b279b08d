/*
 * Converts raw Siemens PLC reads into the agent's DataObject values and turns NC alarms into JSON
 * messages. Each ToDataObject overload stamps the current UTC time in Unix milliseconds and picks
 * a DynamicTypes tag through GetResolveType. Operand reads are then decoded by GetValue and NC
 * buffers by ConvertByteArray. The structureType literal each overload passes selects the mapping
 * GetResolveType applies, so the two must match. ToMessage flattens a ParsedAlarm and labels each
 * filltext type code through FillTextTypeToString; the class keeps no state between calls.
 */
using System;
using System.Linq;
using System.Text;
using Accon.AGLink.AGL4;
using Taltalin.Agent.Extensibility.CommonPluginHelpers;
using Taltalin.Agent.Extensibility.Ingress.Plugins.SiemensPlc.AppSettings;
using Serilog;
using Newtonsoft.Json.Linq;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.SiemensPlc
{
    /// <summary>
    /// Carries the alarm fields that ToMessage serializes; Filltexts may be null, and ToMessage
    /// then emits a null Filltexts property.
    /// </summary>
    public class ParsedAlarm
    {
        public uint Id { get; set; }
        public uint AlarmNumber { get; set; }
        public DateTime Timestamp { get; set; }
        public uint State { get; set; }
        public uint AckState { get; set; }
        public uint EventState { get; set; }
        public NCKAlarmFilltext[] Filltexts { get; set; }
    }

    public static class SiemensPlcDataHandler
    {
        /// <summary>
        /// Puts a PLC operand read into the data object of its variable.
        /// </summary>
        public static DataObject ToDataObject(DataObject dataObject, DATA_RW40 data, bool isReal)
        {
            // The type tag and the value come from two separate switches, so a new operand type
            // needs a case in both GetResolveType and GetValue to stay consistent.
            dataObject.ResolveType = GetResolveType((ushort)data.OpType, "DATA_RW40", isReal);
            dataObject.Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // GetValue returns null for operand types it does not list, while ResolveType is still
            // set, falling back to Int or Float.
            dataObject.Value = GetValue(data, isReal);
            return dataObject;
        }

        /// <summary>
        /// Puts an NC variable buffer of the given NCK_DDEVarFormat into the data object of its
        /// variable.
        /// </summary>
        public static DataObject ToDataObject(DataObject dataObject, byte[] data, ushort dataType)
        {
            dataObject.ResolveType = GetResolveType(dataType, "NckDataRW");
            dataObject.Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // ConvertByteArray reads from offset 0, so the buffer must hold at least the width of
            // its format (4 bytes for LONG, 8 for DOUBLE), or BitConverter throws.
            dataObject.Value = ConvertByteArray(data, dataType);
            return dataObject;
        }

        /// <summary>
        /// Turns an alarm into a message; Timestamp is in Unix milliseconds.
        /// </summary>
        public static JObject ToMessage(ParsedAlarm alarm, string alarmType)
        {
            // new DateTimeOffset(DateTime) honours the DateTime's Kind, so a Local or Unspecified
            // timestamp is shifted by the machine's offset before conversion; the lazy Select is
            // enumerated when FromObject serializes it.
            return JObject.FromObject(new
            {
                AlarmType = alarmType,
                alarm.Id,
                alarm.AlarmNumber,
                Timestamp = new DateTimeOffset(alarm.Timestamp).ToUnixTimeMilliseconds(),
                alarm.State,
                alarm.AckState,
                alarm.EventState,
                Filltexts = alarm.Filltexts?.Select(filltext => new { Type = FillTextTypeToString(filltext.Type), filltext.Text })
            });
        }

        /// <summary>
        /// Unknown structure types and unlisted NCK formats both resolve to String, so an unmapped
        /// value is still tagged rather than rejected.
        /// </summary>
        private static DynamicTypes GetResolveType(ushort dataType, string structureType, bool isReal = false)
        {
            if (structureType == "NckDataRW")
            {
                if ((NCK_DDEVarFormat)dataType == NCK_DDEVarFormat.DATA_FORMAT_UCHAR ||
                    (NCK_DDEVarFormat)dataType == NCK_DDEVarFormat.DATA_FORMAT_CHAR ||
                    (NCK_DDEVarFormat)dataType == NCK_DDEVarFormat.DATA_FORMAT_SHORT ||
                    (NCK_DDEVarFormat)dataType == NCK_DDEVarFormat.DATA_FORMAT_LONG ||
                    (NCK_DDEVarFormat)dataType == NCK_DDEVarFormat.DATA_FORMAT_UNUSED2 ||
                    (NCK_DDEVarFormat)dataType == NCK_DDEVarFormat.DATA_FORMAT_UNUSED3 ||
                    (NCK_DDEVarFormat)dataType == NCK_DDEVarFormat.DATA_TYPE_UNSIGNED_BYTE ||
                    (NCK_DDEVarFormat)dataType == NCK_DDEVarFormat.DATA_TYPE_SIGNED_BYTE ||
                    (NCK_DDEVarFormat)dataType == NCK_DDEVarFormat.DATA_TYPE_UNSIGNED2_BYTE ||
                    (NCK_DDEVarFormat)dataType == NCK_DDEVarFormat.DATA_TYPE_SIGNED2_BYTE ||
                    (NCK_DDEVarFormat)dataType == NCK_DDEVarFormat.DATA_TYPE_LONG_INT)
                    return DynamicTypes.Int;

                // These formats decode to UInt32 in ConvertByteArray, which can exceed the int
                // range (4294967295 does), hence Long rather than Int.
                if ((NCK_DDEVarFormat)dataType == NCK_DDEVarFormat.DATA_FORMAT_UNUSED1 ||
                    (NCK_DDEVarFormat)dataType == NCK_DDEVarFormat.DATA_TYPE_UNSIGNED4_BYTE)
                    return DynamicTypes.Long;

                if ((NCK_DDEVarFormat)dataType == NCK_DDEVarFormat.DATA_FORMAT_FLOAT ||
                    (NCK_DDEVarFormat)dataType == NCK_DDEVarFormat.DATA_TYPE_REAL)
                    return DynamicTypes.Float;

                if ((NCK_DDEVarFormat)dataType == NCK_DDEVarFormat.DATA_FORMAT_DOUBLE ||
                    (NCK_DDEVarFormat)dataType == NCK_DDEVarFormat.DATA_TYPE_LREAL)
                    return DynamicTypes.Double;

                if ((NCK_DDEVarFormat)dataType == NCK_DDEVarFormat.DATA_FORMAT_EVENT ||
                    (NCK_DDEVarFormat)dataType == NCK_DDEVarFormat.DATA_TYPE_STRING)
                    return DynamicTypes.String;

                if ((NCK_DDEVarFormat)dataType == NCK_DDEVarFormat.DATA_TYPE_BOOLEAN)
                    return DynamicTypes.Bool;

                return DynamicTypes.String;
            }

            if (structureType == "DATA_RW40")
            {
                // A bit read is Bool even when isReal is set; any other operand becomes Float with
                // isReal and Int without it.
                if ((AppSettings.AGL4_OpType)dataType == AppSettings.AGL4_OpType.TYP_BIT)
                    return DynamicTypes.Bool;
                else if (isReal)
                    return DynamicTypes.Float;
                else
                    return DynamicTypes.Int;
            }

            return DynamicTypes.String;
        }

        private static object ConvertByteArray(byte[] data, ushort dataType)
        {
            switch ((NCK_DDEVarFormat)dataType)
            {
                case NCK_DDEVarFormat.DATA_FORMAT_UCHAR:
                case NCK_DDEVarFormat.DATA_TYPE_UNSIGNED_BYTE:
                    // Only the first byte is used; padding a zero high byte widens it to ushort,
                    // so 0xFF yields 255 on a little-endian host.
                    return BitConverter.ToUInt16(new byte[2] { data[0], 0 }, 0);
                case NCK_DDEVarFormat.DATA_FORMAT_CHAR:
                case NCK_DDEVarFormat.DATA_TYPE_SIGNED_BYTE:
                    // Reads one byte, signed.
                    return (sbyte)data[0];

                case NCK_DDEVarFormat.DATA_FORMAT_FLOAT:
                case NCK_DDEVarFormat.DATA_TYPE_REAL:
                    return BitConverter.ToSingle(data, 0);

                case NCK_DDEVarFormat.DATA_FORMAT_DOUBLE:
                case NCK_DDEVarFormat.DATA_TYPE_LREAL:
                    return BitConverter.ToDouble(data, 0);

                case NCK_DDEVarFormat.DATA_TYPE_UNSIGNED2_BYTE:
                    return BitConverter.ToUInt16(data, 0);

                case NCK_DDEVarFormat.DATA_FORMAT_EVENT:
                case NCK_DDEVarFormat.DATA_TYPE_STRING:
                    // Trim removes NUL padding at both ends; Encoding.Default is the system code
                    // page on .NET Framework and UTF-8 on .NET Core, so non-ASCII text depends on
                    // the runtime.
                    return Encoding.Default.GetString(data).Trim('\0');

                case NCK_DDEVarFormat.DATA_TYPE_BOOLEAN:
                    // BitConverter.ToBoolean reads only the first byte and gives true for any
                    // nonzero value.
                    return BitConverter.ToBoolean(data, 0);

                case NCK_DDEVarFormat.DATA_FORMAT_UNUSED1:
                case NCK_DDEVarFormat.DATA_TYPE_UNSIGNED4_BYTE:
                    return BitConverter.ToUInt32(data, 0);

                case NCK_DDEVarFormat.DATA_FORMAT_SHORT:
                case NCK_DDEVarFormat.DATA_FORMAT_UNUSED2:
                case NCK_DDEVarFormat.DATA_TYPE_SIGNED2_BYTE:
                    // UNUSED2 shares the 16-bit signed decoding here and is tagged Int by
                    // GetResolveType, keeping the two mappings in step.
                    return BitConverter.ToInt16(data, 0);

                case NCK_DDEVarFormat.DATA_FORMAT_LONG:
                case NCK_DDEVarFormat.DATA_FORMAT_UNUSED3:
                case NCK_DDEVarFormat.DATA_TYPE_LONG_INT:
                    return BitConverter.ToInt32(data, 0);

                // Formats not listed give null, whereas GetResolveType tags them String.
                default:
                    return null;
            }
        }

        private static object GetValue(DATA_RW40 data, bool isReal)
        {
            // Every case reads element 0 of the array that matches the operand width, so only the
            // first element of each array matters.
            switch ((AppSettings.AGL4_OpType)data.OpType)
            {
                case AppSettings.AGL4_OpType.TYP_BIT:
                    // Bit operands are true when the first byte of B is nonzero.
                    return BitConverter.ToBoolean(data.B, 0);

                case AppSettings.AGL4_OpType.TYP_BYTE:
                    return data.B[0];

                case AppSettings.AGL4_OpType.TYP_WORD:
                case AppSettings.AGL4_OpType.TYP_COUNTER:
                case AppSettings.AGL4_OpType.TYP_TIMER:
                case AppSettings.AGL4_OpType.TYP_COUNTER_200:
                case AppSettings.AGL4_OpType.TYP_TIMER_200:
                case AppSettings.AGL4_OpType.TYP_HS_COUNTER_200:
                    return data.W[0];

                case AppSettings.AGL4_OpType.TYP_DWORD:
                    // The caller's isReal decides whether a DWORD is returned from the float array
                    // or the integer one.
                    if (isReal)
                        return data.fValue[0];
                    else
                        return data.Value[0];

                default:
                    return null;
            }
        }

        /// <summary>
        /// Codes 0 to 7 map to fixed labels; any other code, such as 9, gives an empty string, so
        /// alarms with unknown filltext types still serialize.
        /// </summary>
        private static string FillTextTypeToString(int filltexttype)
        {
            switch (filltexttype)
            {
                case 0:
                    return "Undefined";
                case 1:
                    return "General String";
                case 2:
                    return "Axis/Spindle";
                case 3:
                    return "Channel";
                case 4:
                    return "Block";
                case 5:
                    return "System";
                case 6:
                    return "Drive";
                case 7:
                    return "Index";
                default:
                    return String.Empty;
            }
        }

    }
}
