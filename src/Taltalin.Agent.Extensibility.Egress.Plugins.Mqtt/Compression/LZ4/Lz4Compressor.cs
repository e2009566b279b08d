/*
 * Compresses a byte array with the LZ4 codec and returns a buffer trimmed to the encoded length.
 * The logger is stored once at construction and used again on every compression.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog;

namespace Taltalin.Agent.Extensibility.Egress.Plugins.Mqtt.Compression.LZ4
{
    public class Lz4Compressor : ICompressor
    {
        private readonly Microsoft.Extensions.Logging.ILogger logger;

        public Lz4Compressor(Microsoft.Extensions.Logging.ILogger logger)
        {
            this.logger = logger;
            // The logger is used right away, so a null logger makes construction fail.
            this.logger.LogInformation("Lz4Compressor instantiated");
        }

        public string Extension => "LZ4";
        public byte[] Compress(byte[] bytes)
        {
            var inputLength = bytes.Length;
            // The output buffer is sized to the codec's worst case, so Encode never runs out of
            // room; the result is shrunk afterwards.
            var maxOutputLength = global::LZ4.LZ4Codec.MaximumOutputLength(inputLength);
            byte[] outputBuffer = new byte[maxOutputLength];
            int length = global::LZ4.LZ4Codec.Encode(bytes, 0, inputLength, outputBuffer, 0, maxOutputLength);
            // A result shorter than one byte is treated as no output, and an empty array is
            // returned without logging.
            if (length < 1)
            {
                return new byte[0];
            }
            // The rate is the share of bytes saved. For example, 1000 input bytes encoded to 400
            // gives 100 - 400/1000*100 = 60.00%.
            logger.LogDebug("Data compressed with {ext}: {out}/{in} => compression rate: {perc:f2}%", Extension, length, inputLength, (100.0 - ((double)length) / inputLength * 100.0));
            // Only the first length bytes hold encoded data, so they are copied into a buffer of
            // exactly that size.
            byte[] data = new byte[length];
            Array.Copy(outputBuffer, data, length);
            return data;
        }
    }
}
