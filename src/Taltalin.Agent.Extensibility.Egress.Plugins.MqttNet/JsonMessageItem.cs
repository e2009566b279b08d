/*
 * Bundles a parsed JSON message body with its event type and a System.Threading timer kept
 * alongside it.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks.Dataflow;
using Newtonsoft.Json.Linq;

namespace Taltalin.Agent.Extensibility.Egress.Plugins.MqttNet
{
    using System.Threading;
    public class JsonMessageItem
    {
        public JObject JsonMessage { get; set; }
        public string EventType { get; set; }
        public Timer Timer { get; set; }
    }
}
