/*
 * A list of MQTT messages whose interface adds predicate-based Find and FindAll. Both are
 * implemented explicitly and delegate to List<T>, so they are reached through an
 * IMqttMessageBuffer reference.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Taltalin.Agent.Extensibility.Egress.Plugins.MqttNet
{
    public class MqttMessageBuffer : List<IMqttMessage>, IMqttMessageBuffer
    {

        /// <summary>
        /// Returns the first match in list order, or null when nothing matches.
        /// </summary>
        IMqttMessage IMqttMessageBuffer.Find(Predicate<IMqttMessage> match) => base.Find(match);

        /// <summary>
        /// Returns a new list of the matches, empty when none match, which is separate from the
        /// buffer itself.
        /// </summary>
        IList<IMqttMessage> IMqttMessageBuffer.FindAll(Predicate<IMqttMessage> match) => base.FindAll(match);
    }

    public interface IMqttMessageBuffer : IList<IMqttMessage>, ICollection<IMqttMessage>, IEnumerable<IMqttMessage>, IEnumerable
    {
        IMqttMessage Find(Predicate<IMqttMessage> match);
        IList<IMqttMessage> FindAll(Predicate<IMqttMessage> match);
    }
}
