/*
 * Shape of one outgoing MQTT message: its source JSON, the encoded payload bytes, and delivery
 * settings such as topic, QoS, retain flag and message id.
 */
using System;
using Newtonsoft.Json.Linq;
using Taltalin.Agent.Extensibility.Egress.Plugins.MqttNet;

namespace Taltalin.Agent.Extensibility.Egress.Plugins.Mqtt
{
    public interface IMqttMessage
    {
        DateTime TimeCreated { get; }
        int PushCounter { get; set; }
        string Topic { get; set; }
        JObject JsonMessage { get; }
        byte[] Message { get; }
        MqttQoS QosLevel { get; set; }
        bool Retain { get; set; }
        ushort MessageId { get; set; }
    }
}
