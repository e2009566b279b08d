using Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Configuration.AppSettings;
using Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Configuration.Mapping;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Translator
{
    public interface IMessageFilter
    {
        /// <summary>
        /// Decides whether a block and mapping meet the configured conditions for the named plugin.
        /// </summary>
        bool CheckConditions(Block block, Mapping mapping, string pluginName);
    }
}
