// Stand-in for the AGLink library's calls (connect, read PLC operands, read NC variables, read
// pending PLC and NC alarms, disconnect) and for the PLC/NC behind them. The device memory and the
// pending alarms come from a plain text file the user edits, read anew on every call: the file
// given to Connect, or the file named by the environment variable AGLINK_STANDIN_FILE. Lines
// (fields separated by blanks, '#' starts a comment line):
//   PLC <OpArea number> <DBNr> <Offset> <value>
//   NC <NCK_Area> <NCK_Block> <Unit> <Row> <Column> <NCK_DDEVarFormat> <value>
//   NCDDE <ItemName> <text>
//   PLCALARM <alarm type number> <Id> <AlarmNumber> <Timestamp> <State> <AckState> <EventState> [<type>=<text> ...]
//   NCALARM <Id> <AlarmNumber> <Timestamp> <State> <AckState> <EventState> [<type>=<text> ...]
// A PLC value is stored as bytes: an integer as 8 bytes, a number with a trailing f as a 4-byte
// float, any other number as an 8-byte double, anything else as UTF-8 text. An NC value is stored
// in the width and sign of its format (1, 2 or 4 byte integer, 4-byte float, 8-byte double; a
// boolean 0 or 1 as one byte), text formats as UTF-8 text. Little endian throughout.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Accon.AGLink.AGL4
{
    /// <summary>
    /// The calls to a PLC/NC. Reads throw when the connection is not open or the device file is
    /// missing; an address that the device does not hold gives Result -1 or null.
    /// </summary>
    public static class AGL4
    {
        public const string FileVariable = "AGLINK_STANDIN_FILE";

        private static readonly ConcurrentDictionary<int, string> Connections = new ConcurrentDictionary<int, string>();
        private static int lastConnectionNr;

        /// <summary>
        /// Opens a connection to a device and returns its number.
        /// </summary>
        public static int Connect(string configFilePath, int deviceNr, int plcNr, int rackNr, int slotNr)
        {
            var path = Environment.GetEnvironmentVariable(FileVariable);
            if (string.IsNullOrEmpty(path))
                path = configFilePath;
            if (!File.Exists(path))
                throw new IOException($"Device {deviceNr}, PLC {plcNr}, rack {rackNr}, slot {slotNr} not reachable: device file '{path}' not found");
            var connectionNr = Interlocked.Increment(ref lastConnectionNr);
            Connections[connectionNr] = path;
            return connectionNr;
        }

        public static void Disconnect(int connectionNr) => Connections.TryRemove(connectionNr, out _);

        /// <summary>
        /// Reads the PLC operands; a bit operand gives bit BitNr of the stored value.
        /// </summary>
        public static void ReadPlc(int connectionNr, DATA_RW40[] operands)
        {
            var entries = Entries(connectionNr, "PLC", 5);
            foreach (var operand in operands)
            {
                var entry = entries.FirstOrDefault(e => e[1] == operand.OpArea.ToString() && e[2] == operand.DBNr.ToString() && e[3] == operand.Offset.ToString());
                operand.Result = entry == null ? -1 : 0;
                if (entry == null)
                    continue;
                var bytes = Encode(entry[4]);
                Array.Resize(ref bytes, Math.Max(bytes.Length, 8));
                if (operand.OpType == 0)
                    bytes[0] = (byte)((bytes[0] >> operand.BitNr) & 1);
                operand.B = bytes;
                operand.W = new[] { BitConverter.ToUInt16(bytes, 0) };
                operand.Value = new[] { BitConverter.ToUInt32(bytes, 0) };
                operand.fValue = new[] { BitConverter.ToSingle(bytes, 0) };
            }
        }

        /// <summary>
        /// Reads an NC variable buffer and the format the NC holds it in; bufferLength above 0 pads
        /// or cuts the buffer to that length. Null when the NC holds no such variable.
        /// </summary>
        public static byte[] ReadNc(int connectionNr, NCK_Area area, NCK_Block block, byte unit, ushort row, ushort column, int bufferLength, out ushort format)
        {
            var entry = Entries(connectionNr, "NC", 8).FirstOrDefault(e => e[1] == area.ToString() && e[2] == block.ToString()
                && e[3] == unit.ToString() && e[4] == row.ToString() && e[5] == column.ToString());
            format = entry == null ? (ushort)0 : (ushort)Enum.Parse<NCK_DDEVarFormat>(entry[6]);
            if (entry == null)
                return null;
            var bytes = Encode((NCK_DDEVarFormat)format, entry[7]);
            if (bufferLength > 0)
                Array.Resize(ref bytes, bufferLength);
            return bytes;
        }

        /// <summary>
        /// Reads an NC DDE item by name as text; null when the NC holds no such item.
        /// </summary>
        public static string ReadNcDde(int connectionNr, string itemName) =>
            Entries(connectionNr, "NCDDE", 3).FirstOrDefault(e => e[1] == itemName)?[2];

        /// <summary>
        /// Reads the pending PLC alarms of one alarm type.
        /// </summary>
        public static PendingAlarm[] ReadPlcAlarms(int connectionNr, int alarmType) =>
            Entries(connectionNr, "PLCALARM", 9).Where(e => e[1] == alarmType.ToString()).Select(e => ToAlarm(e.Skip(1).ToArray(), true)).ToArray();

        /// <summary>
        /// Reads the pending NC alarms; their fill texts only with extendedInfo.
        /// </summary>
        public static PendingAlarm[] ReadNcAlarms(int connectionNr, bool extendedInfo) =>
            Entries(connectionNr, "NCALARM", 8).Select(e => ToAlarm(e, extendedInfo)).ToArray();

        private static PendingAlarm ToAlarm(string[] entry, bool withFilltexts) => new PendingAlarm
        {
            Id = uint.Parse(entry[1]),
            AlarmNumber = uint.Parse(entry[2]),
            Timestamp = DateTime.Parse(entry[3], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
            State = uint.Parse(entry[4]),
            AckState = uint.Parse(entry[5]),
            EventState = uint.Parse(entry[6]),
            Filltexts = !withFilltexts ? null : entry[7].Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(f => f.Split('=', 2)).Select(f => new NCKAlarmFilltext { Type = int.Parse(f[0]), Text = f[1] }).ToArray()
        };

        /// <summary>
        /// The lines of one kind, each split into count fields; the last field holds the rest of
        /// the line, or is empty.
        /// </summary>
        private static List<string[]> Entries(int connectionNr, string kind, int count)
        {
            if (!Connections.TryGetValue(connectionNr, out var path))
                throw new InvalidOperationException($"Connection {connectionNr} is not open");
            return File.ReadAllLines(path)
                .Select(line => line.Trim().Split((char[])null, count, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                .Where(fields => fields.Length >= count - 1 && fields[0] == kind)
                .Select(fields => fields.Length == count ? fields : fields.Append(string.Empty).ToArray())
                .ToList();
        }

        private static byte[] Encode(string value)
        {
            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
                return BitConverter.GetBytes(integer);
            if (value.EndsWith("f") && float.TryParse(value[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var single))
                return BitConverter.GetBytes(single);
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                return BitConverter.GetBytes(number);
            return Encoding.UTF8.GetBytes(value);
        }

        private static byte[] Encode(NCK_DDEVarFormat format, string value)
        {
            switch (format)
            {
                case NCK_DDEVarFormat.DATA_FORMAT_FLOAT:
                case NCK_DDEVarFormat.DATA_TYPE_REAL:
                    return BitConverter.GetBytes(float.Parse(value, CultureInfo.InvariantCulture));
                case NCK_DDEVarFormat.DATA_FORMAT_DOUBLE:
                case NCK_DDEVarFormat.DATA_TYPE_LREAL:
                    return BitConverter.GetBytes(double.Parse(value, CultureInfo.InvariantCulture));
                case NCK_DDEVarFormat.DATA_FORMAT_EVENT:
                case NCK_DDEVarFormat.DATA_TYPE_STRING:
                    return Encoding.UTF8.GetBytes(value);
            }
            // An integer keeps the low bytes of its two's complement, as many as its format holds.
            var width = format is NCK_DDEVarFormat.DATA_FORMAT_UCHAR or NCK_DDEVarFormat.DATA_FORMAT_CHAR or NCK_DDEVarFormat.DATA_TYPE_BOOLEAN
                or NCK_DDEVarFormat.DATA_TYPE_UNSIGNED_BYTE or NCK_DDEVarFormat.DATA_TYPE_SIGNED_BYTE ? 1
                : format is NCK_DDEVarFormat.DATA_FORMAT_SHORT or NCK_DDEVarFormat.DATA_FORMAT_UNUSED2
                or NCK_DDEVarFormat.DATA_TYPE_UNSIGNED2_BYTE or NCK_DDEVarFormat.DATA_TYPE_SIGNED2_BYTE ? 2 : 4;
            return BitConverter.GetBytes(long.Parse(value, CultureInfo.InvariantCulture))[..width];
        }
    }
}
