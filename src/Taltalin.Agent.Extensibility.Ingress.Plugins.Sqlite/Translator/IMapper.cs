/*
 * Contract for turning a collection of SQLite data items for one Table into a list of JSON
 * objects, with a separate method that takes a mappings path.
 */
using Newtonsoft.Json.Linq;
using Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Configuration.AppSettings;
using System.Collections.Generic;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Translator;

public interface IMapper
{
    void LoadConfig(string pathMappings);
    /// <summary>
    /// lastSentMessages is passed by ref, so an implementation may replace the caller's list
    /// itself, not only change its contents.
    /// </summary>
    IList<JObject> Translate(IReadOnlyCollection<SqliteDataItems> columns, Table table, long timestamp, string pluginName, ref List<JObject> lastSentMessages);
}
