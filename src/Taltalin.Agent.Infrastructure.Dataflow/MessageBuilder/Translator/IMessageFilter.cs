/*
 * Reports whether a JSON message satisfies a mapping's conditions.
 */
using Newtonsoft.Json.Linq;

namespace Taltalin.Agent.Infrastructure.Dataflow.MessageBuilder.Translator
{
    public interface IMessageFilter
    {
        bool CheckConditions(JObject message, IMapping mapping);
    }
}
