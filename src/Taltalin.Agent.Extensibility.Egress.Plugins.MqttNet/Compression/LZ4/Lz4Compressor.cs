/*
 * Compresses byte arrays with the LZ4 codec for the ICompressor contract, logging each result's
 * size and savings at debug level. Its Extension value "LZ4" is the suffix that gets appended to a
 * message's topic.
 */
using System;
using LZ4;
using Microsoft.Extensions.Logging;
using Taltalin.Agent.Extensibility.Egress.Plugins.MqttNet.Compression;

namespace Taltalin.Agent.Extensibility.Egress.Plugins.MqttNet.Compression.LZ4
{
    public class Lz4Compressor : ICompressor
    {
        private readonly ILogger logger;

        public Lz4Compressor(ILogger logger)
        {
            this.logger = logger;
            logger.LogInformation("Lz4Compressor instantiated");
        }

        public string Extension => "LZ4";

        public byte[] Compress(byte[] bytes)
        {
            int inputSize = bytes.Length;
            // Sized for LZ4's worst case, so incompressible input still fits and Encode never runs
            // out of room.
            var outputBuffer = new byte[LZ4Codec.MaximumOutputLength(inputSize)];
            int outputSize = LZ4Codec.Encode(bytes,
                0, inputSize,
                outputBuffer, 0, outputBuffer.Length);

            // A result below 1 is treated as failure, and an empty array is returned instead of
            // throwing.
            if (outputSize < 1)
            {
                return new byte[0];
            }

            // Rate example: 1000 input bytes to 250 output bytes gives 100 - 25 = 75.00%; output
            // larger than input gives a negative rate.
            logger.LogDebug("Data compressed with {ext}: {out}/{in} => compression rate: {perc:f2}%",
                this.Extension, outputSize, inputSize, 100.0 - (outputSize / (double)inputSize * 100.0));

            // The oversized work buffer is trimmed so callers receive exactly outputSize bytes.
            var buffer = new byte[outputSize];
            Array.Copy(outputBuffer, buffer, outputSize);
            return buffer;
        }
    }
}
