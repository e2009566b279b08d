// Stand-in for the enums of the S7.Net library, with only the members the S7 plugin uses.
namespace S7.Net
{
    /// <summary>
    /// Memory area of the PLC; each area (and each data block) is one memory file of the stand-in.
    /// </summary>
    public enum DataType
    {
        Input,
        Output,
        Memory,
        DataBlock
    }

    /// <summary>
    /// CPU family of the PLC; the stand-in accepts every one.
    /// </summary>
    public enum CpuType
    {
        S7200,
        S7300,
        S7400,
        S71200,
        S71500
    }

    /// <summary>
    /// Type of a variable within the bytes read.
    /// </summary>
    public enum VarType
    {
        Bit,
        Byte,
        Word,
        DWord,
        Int,
        DInt,
        Real
    }
}
