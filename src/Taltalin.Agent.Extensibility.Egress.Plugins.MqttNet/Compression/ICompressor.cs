/*
 * Contract for payload compressors that also supply a topic suffix.
 */
namespace Taltalin.Agent.Extensibility.Egress.Plugins.MqttNet.Compression
{
    public interface ICompressor
    {
        string Extension { get; }
        byte[] Compress(byte[] dataToCompress);
    }
}
