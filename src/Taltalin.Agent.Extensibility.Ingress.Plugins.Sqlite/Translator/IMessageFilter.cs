/*
 * Contract for a yes-or-no check of a Table against one Mapping, with the plugin name also passed
 * in.
 */
using Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Configuration.Mapping;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Translator;

public interface IMessageFilter
{
    bool CheckConditions(Configuration.AppSettings.Table table, Mapping mapping, string pluginName);
}
