using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Configuration.AppSettings;
using Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Configuration.Mapping;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Translator
{
    /// <summary>
    /// Builds JSON messages from the columns of one read row for every mapping whose conditions
    /// match the table.
    /// </summary>
    public class Mapper : IMapper
    {
        private IMappingConfig mappingConfig;
        private IMessageFilter messageFilter;
        private ILogger logger;

        [System.Composition.ImportingConstructor]
        public Mapper([System.Composition.Import] IMappingConfig mappingConfig, [System.Composition.Import] IMessageFilter messageFilter, ILogger<Mapper> logger)
        {
            this.mappingConfig = mappingConfig;
            this.messageFilter = messageFilter;
            this.logger = logger;
        }

        public void LoadConfig(string pathMappings)
        {
            logger.LogInformation("Load mappings: " + pathMappings);
            // Load returns a new config that replaces the injected one.
            mappingConfig = mappingConfig.Load(pathMappings);
            logger.LogInformation("Mappings loaded: " + pathMappings);
        }

        /// <summary>
        /// lastSentMessages is change-tracking state the caller keeps between calls; it is created
        /// here when null and the table sets OnlySendChanges.
        /// </summary>
        public IList<JObject> Translate(IReadOnlyCollection<SqliteDataItems> columns, Table table, long timestamp, string pluginName,
            ref List<JObject> lastSentMessages)
        {
            IList<JObject> msgList = new List<JObject>();
            foreach (var mapping in mappingConfig.Mappings)
            {
                if (messageFilter.CheckConditions(table, mapping, pluginName))
                {
                    // A mapping with an item named "Dynamic", in any case, yields one message per
                    // column with that item's text as Id. Other mappings yield one message shaped
                    // by their items.
                    var dynMsgItem =
                        (from msgItem in mapping.MessageItems where msgItem.Name.Equals("Dynamic", StringComparison.OrdinalIgnoreCase) select msgItem)
                        .FirstOrDefault();
                    if (dynMsgItem != null)
                    {
                        //Create Message for each column
                        foreach (var column in columns)
                        {
                            // SQL NULL produces no message.
                            if (column.Value != null)
                            {
                                var message = JObject.FromObject(new
                                {
                                    Id = dynMsgItem.Value,
                                    Timestamp = timestamp,
                                    Type = "dynamic",
                                    Key = column.Name,
                                    DataType = column.DataType,
                                    Data = column.Value
                                });

                                try
                                {
                                    if (table.OnlySendChanges)
                                    {
                                        CheckForChangesInMessage(message, ref lastSentMessages);
                                    }
                                }
                                catch (Exception e)
                                {
                                    logger.LogWarning("Checking for changes not successful: Exception: " + e);
                                }

                                // An unchanged value had its Data property removed by the change
                                // check, so the message is dropped here.
                                if (!string.IsNullOrEmpty(message["Data"]?.ToString()))
                                {
                                    if (logger.IsEnabled(LogLevel.Trace))
                                    {
                                        logger.LogTrace("Created message from table {Name}: {msg}", table.Name, message.ToString());
                                    }
                                    msgList.Add(message);
                                }
                            }
                        }
                    }
                    else
                    {
                        var message = CreateMessage(columns, mapping, timestamp, pluginName);
                        if (logger.IsEnabled(LogLevel.Trace))
                        {
                            logger.LogTrace("Created message from table " + table.Name + ": " + message.ToString());
                        }
                        msgList.Add(message);
                    }
                }
            }

            return msgList;
        }

        /// <summary>
        /// Keeps one stored message per Key and compares Data by value; an unchanged message loses
        /// its Data property.
        /// </summary>
        private void CheckForChangesInMessage(JObject message, ref List<JObject> lastSentMessages)
        {
            if (lastSentMessages == null)
            {
                lastSentMessages = new List<JObject>();
            }

            var msgKey = Convert.ToString(message["Key"]);
            var lastMessage = lastSentMessages.FirstOrDefault(msg => Convert.ToString(msg["Key"]).Equals(msgKey));
            if (lastMessage != null)
            {
                if (JToken.DeepEquals(lastMessage["Data"], message["Data"]))
                {
                    // Parent is the Data JProperty; removing it marks the message as unchanged.
                    message["Data"].Parent.Remove();
                    return;
                }
                // Store the latest value so the next call compares against it.
                lastMessage["Data"] = message["Data"];
                return;
            }
            lastSentMessages.Add((JObject)message.DeepClone());
        }

        /// <summary>
        /// Builds one object from the mapping's items in order. "$(*)" as name and text adds every
        /// column that is not NULL.
        /// </summary>
        private JObject CreateMessage(IReadOnlyCollection<SqliteDataItems> columns, Configuration.Mapping.Mapping mapping, long timestamp, string pluginName)
        {
            var jObj = new JObject();
            foreach (var messageItem in mapping.MessageItems)
            {
                if (messageItem.Name == Variables.Wildcard && messageItem.Value == Variables.Wildcard)
                {
                    foreach (var column in columns)
                    {
                        if (column.Value != null)
                        {
                            jObj.Add(new JProperty(column.Name, column.Value));
                        }
                    }
                }
                else
                {
                    // Names resolve like values, so a property name can itself be a placeholder.
                    var key = GetMapping(messageItem.Name, columns, timestamp, pluginName);
                    // column not found and not a valid string -> continue
                    if (null == key) continue;

                    var val = GetMapping(messageItem.Value, columns, timestamp, pluginName);
                    jObj.Add(new JProperty(key.ToString(), val));
                }
            }

            return jObj;
        }

        /// <summary>
        /// Reserved placeholders are matched before column names. "$(Name)" resolves to the value
        /// of the column with exactly that name; a "$(...)" naming no column gives null. Any other
        /// text is returned as a literal.
        /// </summary>
        private static object GetMapping(string mappingValue, IReadOnlyCollection<SqliteDataItems> columns, long timestamp, string pluginName)
        {
            switch (mappingValue)
            {
                case Variables.PluginName:
                    return pluginName;
                case Variables.Timestamp:
                    return timestamp;
            }

            if (mappingValue != null && mappingValue.StartsWith("$(") && mappingValue.EndsWith(")"))
            {
                return columns.FirstOrDefault(column => mappingValue == "$(" + column.Name + ")")?.Value;
            }
            return mappingValue;
        }

        /// <summary>
        /// Constants used by mapping XML file $(*) denotes a include all columns mapping
        /// </summary>
        private struct Variables
        {
            public const string PluginName = "$(PluginName)";
            public const string Timestamp = "$(Timestamp)";
            public const string Wildcard = "$(*)";
        }
    }
}
