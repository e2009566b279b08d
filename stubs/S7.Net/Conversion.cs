// Stand-in for S7.Net.Conversion of the S7.Net library, with only the members the S7 plugin uses.
namespace S7.Net
{
    public static class Conversion
    {
        /// <summary>
        /// True when the bit at bitPosition (0 = least significant) of data is set.
        /// </summary>
        public static bool SelectBit(this byte data, int bitPosition)
        {
            return (data & (1 << bitPosition)) != 0;
        }
    }
}
