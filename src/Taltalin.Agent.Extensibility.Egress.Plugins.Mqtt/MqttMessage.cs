/*
 * Builds an outgoing MQTT message from a JSON object and fixes its payload at construction.
 * Without a compressor the payload is the UTF-8 JSON text. With one, the payload is compressed and
 * the scheme's extension is added to the topic.
 */
using System;
using System.Text;
using Newtonsoft.Json.Linq;
using Taltalin.Agent.Extensibility.Egress.Interface;
using Taltalin.Agent.Extensibility.Egress.Plugins.Mqtt.Compression;
using Taltalin.Agent.Extensibility.Egress.Plugins.MqttNet;

namespace Taltalin.Agent.Extensibility.Egress.Plugins.Mqtt
{
    public class MqttMessage : IMqttMessage
    {
        public MqttMessage(string topic, JObject message, MqttQoS qosLevel, bool retain, ICompressor compressor)
        {
            // Creation time is taken in local time, not UTC.
            TimeCreated = DateTime.Now;
            PushCounter = 0;
            Topic = topic;
            JsonMessage = message;
            QosLevel = qosLevel;
            Retain = retain;
            // Example: topic "plant/data" with an Lz4Compressor becomes "plant/data/LZ4" and
            // carries LZ4 bytes. With a null compressor the topic stays unchanged.
            if (compressor == null)
            {
                // Newtonsoft's JObject.ToString() writes indented JSON, so the payload includes
                // line breaks and spaces.
                Message = Encoding.UTF8.GetBytes(JsonMessage.ToString());
            }
            else
            {
                Message = compressor.Compress(Encoding.UTF8.GetBytes(JsonMessage.ToString()));
                Topic = Topic + "/" + compressor.Extension;
            }
        }

        public DateTime TimeCreated { get; }
        public int PushCounter { get; set; }
        public string Topic { get; set; }
        public JObject JsonMessage { get; }
        public byte[] Message { get; }
        public MqttQoS QosLevel { get; set; }
        public bool Retain { get; set; }
        /// <summary>
        /// The constructor never sets this, so it stays 0 until assigned.
        /// </summary>
        public ushort MessageId { get; set; }

        public override string ToString()
        {
            // The payload is decoded as UTF-8, so a compressed message shows its compressed bytes,
            // not the JSON.
            return $"TimeCreated:'{TimeCreated}' " +
                   $"PushCounter:'{PushCounter}' " +
                   $"Topic:'{Topic}' " +
                   $"Message:'{Encoding.UTF8.GetString(Message, 0, Message.Length)}' " +
                   $"QosLevel:'{QosLevel}' "+
                   $"Retain:'{Retain}' "+
                   $"MessageId:'{MessageId}'";
        }
    }
}
