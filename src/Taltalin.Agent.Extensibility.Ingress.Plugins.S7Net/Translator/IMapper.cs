using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Configuration.AppSettings;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Translator
{
    public interface IMapper
    {
        void LoadConfig(string pathMappings);

        /// <summary>
        /// Creates PAYLOADs based on the content (bytes) read from a PLC
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="block"></param>
        /// <param name="timestamp"></param>
        /// <param name="pluginName"></param>
        /// <param name="lastSentMessages">List of last sent messages</param>
        /// <returns></returns>
        IList<JObject> Translate(IReadOnlyCollection<byte> bytes, Block block, long timestamp, string pluginName, ref List<JObject> lastSentMessages);
    }
}
