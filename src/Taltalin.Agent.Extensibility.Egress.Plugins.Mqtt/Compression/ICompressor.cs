/*
 * Contract for a byte compressor whose Extension labels the compression scheme.
 */
namespace Taltalin.Agent.Extensibility.Egress.Plugins.Mqtt.Compression
{
    public interface ICompressor
    {
        string Extension { get; }
        byte[] Compress(byte[] dataToCompress);
    }
}
