/*
 * Converts a JSON message into an event according to a mapping.
 */
using Newtonsoft.Json.Linq;

namespace Taltalin.Agent.Infrastructure.Dataflow.MessageBuilder.Translator
{
    public interface IMapper
    {
        JObject Translate(JObject incomingMessages, IMapping mappings);
    }
}
