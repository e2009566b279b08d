// Stand-in for lz4net's LZ4.LZ4Codec: raw LZ4 blocks (no frame header), encoded by
// K4os.Compression.LZ4.
namespace LZ4
{
    public static class LZ4Codec
    {
        /// <summary>
        /// The largest block that an input of the given length can encode to.
        /// </summary>
        public static int MaximumOutputLength(int inputLength) =>
            K4os.Compression.LZ4.LZ4Codec.MaximumOutputSize(inputLength);

        /// <summary>
        /// Encodes the input into the output buffer; returns the encoded length, or a value below 1
        /// when the output buffer is too small.
        /// </summary>
        public static int Encode(byte[] input, int inputOffset, int inputLength, byte[] output, int outputOffset, int outputLength) =>
            K4os.Compression.LZ4.LZ4Codec.Encode(input, inputOffset, inputLength, output, outputOffset, outputLength);
    }
}
