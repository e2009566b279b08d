/*
 * A List of MQTT messages exposed through an interface that adds List-style Find and FindAll
 * searches to IList.
 */
using System.Collections.Generic;

namespace Taltalin.Agent.Extensibility.Egress.Plugins.Mqtt
{
    public class MqttMessageBuffer : List<IMqttMessage>, IMqttMessageBuffer
    {

        /// <summary>
        /// This explicit implementation forwards to List.FindAll; the new List it returns satisfies
        /// the IList return type, and it is empty when nothing matches.
        /// </summary>
        IList<IMqttMessage> IMqttMessageBuffer.FindAll(System.Predicate<IMqttMessage> match)
        {
            return FindAll(match);
        }

        /// <summary>
        /// Forwards to List.Find, which returns the first match or null when none is found.
        /// </summary>
        IMqttMessage IMqttMessageBuffer.Find(System.Predicate<IMqttMessage> match)
        {
            return Find(match);
        }
    }
    public interface IMqttMessageBuffer : IList<IMqttMessage>
    {
        IMqttMessage Find(System.Predicate<IMqttMessage> match);
        IList<IMqttMessage> FindAll(System.Predicate<IMqttMessage> match);
    }
}
