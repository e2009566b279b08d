/*
 * Builds outgoing MQTT messages from JSON. The constructor serializes the JObject to UTF-8 and,
 * when a compressor is given, compresses those bytes and appends the compressor's extension to the
 * topic. The payload is fixed at construction, while topic, QoS, retain, push count and message id
 * stay settable afterwards. The QoS enum's byte values follow the MQTT levels 0 to 2.
 */
using System;
using MQTTnet;
using MQTTnet.Formatter;
using Newtonsoft.Json.Linq;
using Taltalin.Agent.Extensibility.Egress.Plugins.MqttNet.Compression;

namespace Taltalin.Agent.Extensibility.Egress.Plugins.MqttNet
{
    public enum MqttQoS : byte
    {
        AtMostOnce = 0,
        AtLeastOnce = 1,
        ExactlyOnce = 2
    }

    public class MqttMessage : IMqttMessage
    {
        public MqttMessage(string topic, JObject message, MqttNet.MqttQoS qosLevel, bool retain, ICompressor compressor)
        {
            // Local time, not UTC.
            TimeCreated = DateTime.Now;
            PushCounter = 0;
            Topic = topic;
            JsonMessage = message;

            QosLevel = qosLevel;
            Retain = retain;

            // Without a compressor the payload is the JSON text as plain UTF-8 and the topic is
            // left unchanged.
            if (compressor == null)
            {
                Message = System.Text.Encoding.UTF8.GetBytes(JsonMessage.ToString());
            }
            else
            {
                // The suffix is added even when compression returns an empty array, so a topic
                // "plant/data" with the LZ4 compressor always becomes "plant/data/LZ4".
                Message = compressor.Compress(System.Text.Encoding.UTF8.GetBytes(JsonMessage.ToString()));

                // update topic
                Topic = Topic + "/" + compressor.Extension;
            }
        }

        public DateTime TimeCreated { get; }
        public int PushCounter { get; set; }
        public string Topic { get; set; }
        /// <summary>
        /// A mutable JObject; editing it after construction does not change Message.
        /// </summary>
        public JObject JsonMessage { get; }
        /// <summary>
        /// Computed once in the constructor, so later edits to Topic or JsonMessage are not
        /// reflected here.
        /// </summary>
        public byte[] Message { get; }
        public MqttNet.MqttQoS QosLevel { get; set; }
        public bool Retain { get; set; }
        /// <summary>
        /// Stays 0 until assigned after construction.
        /// </summary>
        public ushort MessageId { get; set; }

        public override string ToString()
        {
            string output = string.Empty;
            output += $"TimeCreated:'{TimeCreated}' ";
            output += $"PushCounter:'{PushCounter}' ";
            output += $"Topic:'{Topic}' ";
            // The payload is decoded as UTF-8, so a compressed payload does not appear as the
            // original JSON.
            output += $"Message:'{System.Text.Encoding.UTF8.GetString(Message, 0, Message.Length)}' ";
            output += $"QosLevel:'{QosLevel}' ";
            output += $"Retain:'{Retain}' ";
            output += $"MessageId:'{MessageId}'";
            return output;
        }
    }

    public interface IMqttMessage
    {
        DateTime TimeCreated { get; }
        int PushCounter { get; set; }
        string Topic { get; set; }
        JObject JsonMessage { get; }
        byte[] Message { get; }
        MqttNet.MqttQoS QosLevel { get; set; }
        bool Retain { get; set; }

        ushort MessageId { get; set; }
    }
}
