/*
 * Mutable holder with no logic, pairing a Newtonsoft JSON object and string with a
 * System.Threading timer.
 */
using Newtonsoft.Json.Linq;
using System.Threading;

namespace Taltalin.Agent.Extensibility.Egress.Plugins.Mqtt
{
    public class JsonMessageItem
    {
        public JObject JsonMessage { get; set; }

        public string EventType { get; set; }

        public Timer Timer { get; set; }
    }
}
