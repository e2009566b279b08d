// Stand-in for the AGLink library's types: the NC variable formats, areas and blocks, the PLC
// operand buffer DATA_RW40 and the alarm records.
using System;

namespace Accon.AGLink.AGL4
{
    /// <summary>
    /// Format of an NC variable buffer. The DATA_FORMAT_ and DATA_TYPE_ names are two sets of codes.
    /// </summary>
    public enum NCK_DDEVarFormat : ushort
    {
        DATA_FORMAT_UCHAR,
        DATA_FORMAT_CHAR,
        DATA_FORMAT_SHORT,
        DATA_FORMAT_LONG,
        DATA_FORMAT_FLOAT,
        DATA_FORMAT_DOUBLE,
        DATA_FORMAT_EVENT,
        DATA_FORMAT_UNUSED1,
        DATA_FORMAT_UNUSED2,
        DATA_FORMAT_UNUSED3,
        DATA_TYPE_BOOLEAN,
        DATA_TYPE_UNSIGNED_BYTE,
        DATA_TYPE_SIGNED_BYTE,
        DATA_TYPE_UNSIGNED2_BYTE,
        DATA_TYPE_SIGNED2_BYTE,
        DATA_TYPE_UNSIGNED4_BYTE,
        DATA_TYPE_LONG_INT,
        DATA_TYPE_REAL,
        DATA_TYPE_LREAL,
        DATA_TYPE_STRING
    }

    /// <summary>
    /// NC memory area of a variable.
    /// </summary>
    public enum NCK_Area
    {
        NC_COMMON,
        NC_DDE,
        NC_REAL,
        NC_INT,
        NC_BOOL,
        NC_STRNG
    }

    /// <summary>
    /// NC block of a variable; areas without a block number use Common.
    /// </summary>
    public enum NCK_Block
    {
        Common = 1,
        DDEConnection,
        Channel,
        Axis,
        MachineData
    }

    /// <summary>
    /// One PLC operand to read: the address is set by the caller, the read sets Result (0 when
    /// read) and the views B, W, Value and fValue, which show the same bytes.
    /// </summary>
    public class DATA_RW40
    {
        public int OpArea;
        public int OpType;
        public int DBNr;
        public int Offset;
        public int BitNr;
        public int Result;
        public byte[] B;
        public ushort[] W;
        public uint[] Value;
        public float[] fValue;
    }

    /// <summary>
    /// A fill text of an alarm and its kind.
    /// </summary>
    public class NCKAlarmFilltext
    {
        public int Type;
        public string Text;
    }

    /// <summary>
    /// A pending PLC or NC alarm.
    /// </summary>
    public class PendingAlarm
    {
        public uint Id;
        public uint AlarmNumber;
        public DateTime Timestamp;
        public uint State;
        public uint AckState;
        public uint EventState;
        public NCKAlarmFilltext[] Filltexts;
    }
}
