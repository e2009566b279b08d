/*
 * Turns groups of data objects into JSON messages using the loaded mapping configuration. Each
 * mapping is handled on its own: if it has a message item named Dynamic, every item becomes its
 * own flat message; otherwise CreateMessage builds one message whose property names and values
 * come from the mapping's message items, with $(...) placeholders resolved against the group by
 * GetMappingDynamically. The batch Translate concatenates the per-group results, and LoadConfig
 * swaps in a new configuration that later calls use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Taltalin.Agent.Extensibility.CommonPluginHelpers.Mapper.Mapping;

namespace Taltalin.Agent.Extensibility.CommonPluginHelpers.Mapper
{
    public class Mapper : IMapper
    {
        private readonly ILogger logger;
        /// <summary>
        /// Not readonly because LoadConfig replaces it with the object returned by Load.
        /// </summary>
        private IMappingConfig mappingConfig;

        /// <summary>
        /// Placeholders are matched by exact, case-sensitive string equality against message item
        /// names and values.
        /// </summary>
        private struct Variables
        {
            public const string Timestamp = "$(Timestamp)";
            public const string Wildcard = "$(*)";
        }

        public Mapper(IMappingConfig mappingConfig, ILogger<Mapper> logger)
        {
            this.mappingConfig = mappingConfig;
            this.logger = logger;
        }

        public IMappingConfig MappingConfig => mappingConfig;

        public void LoadConfig(string pathMappings)
        {
            logger.LogInformation($"Load mappings: {pathMappings}");

            // Load is called on the constructor's instance, so that instance must be non-null even
            // though its own contents are discarded.
            mappingConfig = mappingConfig.Load(pathMappings);

            logger.LogInformation($"Mappings loaded: {pathMappings}");
        }

        public IList<JObject> Translate(Func<IMappingConfig, IList<JObject>> func)
        {
            return func.Invoke(mappingConfig);
        }

        public IList<JObject> Translate(IReadOnlyCollection<IDataObject> item, long timestamp)
        {
            var messages = new List<JObject>();

            #region Mapping

            // One input group can yield several messages, one or more per mapping.
            foreach (var mapping in mappingConfig.Mappings)
            {
                // The Dynamic marker is matched ignoring case, and its Value becomes the DataPoint
                // of every message this mapping produces.
                var dynMapping = mapping.MessageItems.FirstOrDefault(msgItem => msgItem.Name.Equals("Dynamic",StringComparison.OrdinalIgnoreCase));
                if (dynMapping != null)
                {
                    var actualTimestamp = 0L;
                    try
                    {
                        // Uses the first item with a positive timestamp, e.g. items stamped 0,
                        // 500, 900 give 500; with none, Convert.ToInt64 of a null yields 0 and the
                        // fallback below applies.
                        var firstTimestamped = item.FirstOrDefault(it => it.Timestamp > 0);
                        actualTimestamp = Convert.ToInt64(firstTimestamped?.Timestamp);
                    }
                    catch (Exception)
                    {
                        // Tried to parse timestamp with wrong format -> go with agent timestamp
                    }

                    if (actualTimestamp == 0)
                    {
                        actualTimestamp = timestamp;
                    }

                    foreach (var it in item)
                    {
                        // DataType is the lowercased enum name, so DynamicTypes.Double becomes
                        // "double".
                        var jobj = JObject.FromObject(new
                        {
                            DataPoint = dynMapping.Value,
                            Timestamp = actualTimestamp,
                            PluginName = "dynamic",
                            Name = it.Name,
                            DataType = it.ResolveType.ToString().ToLower(),
                            Data = it.Value
                        });
                        // Items whose value serializes to null or an empty string produce no
                        // message.
                        if (!string.IsNullOrEmpty(jobj["Data"]?.ToString()))
                            messages.Add(jobj);
                    }

                    // A Dynamic mapping produces no composed message, so its other message items
                    // are ignored.
                    continue;
                }

                // To create a new JObject
                var message = CreateMessage(item, mapping, timestamp);
                // Added even if no property survived, so an empty object can be sent.
                messages.Add(message);
            }

            #endregion

            return messages;
        }

        public IList<JObject> Translate(IReadOnlyCollection<IReadOnlyCollection<IDataObject>> items, long timestamp)
        {
            var messages = new List<JObject>();

            foreach (var item in items)
            {
                var mapResult = Translate(item, timestamp);
                if (mapResult != null && mapResult.Any())
                {
                    messages.AddRange(mapResult);
                }
            }

            return messages;
        }

        /// <summary>
        /// "$(Timestamp)" is checked first, so an item named Timestamp cannot be referenced by
        /// name. "$(Temp)" with an item Temp = 21.5 returns 21.5, "$(Missing)" returns null, and
        /// text without the $( ) wrapper, such as "unit", is returned unchanged as a literal.
        /// </summary>
        private static object GetMappingDynamically(string mappingValue, IReadOnlyCollection<IDataObject> items, long timestamp)
        {
            if (mappingValue == Variables.Timestamp)
            {
                return items.FirstOrDefault(item => item.Timestamp > 0)?.Timestamp ?? timestamp;
            }

            if (mappingValue != null && mappingValue.StartsWith("$(") && mappingValue.EndsWith(")"))
            {
                foreach (var rawItem in items)
                {
                    if (mappingValue == "$(" + rawItem.Name + ")")
                    {
                        return rawItem.Value;
                    }
                }

                // An unresolved placeholder becomes null so CreateMessage skips the property
                // instead of emitting the placeholder text.
                mappingValue = null;
            }

            return mappingValue;
        }

        /// <summary>
        /// Map the whole JObject.
        /// </summary>
        /// <param name="items">The data objects.</param>
        /// <param name="mapping">The mapping configuration.</param>
        /// <param name="timestamp">The timestamp in case of none is set in the dataobject.</param>
        /// <returns>JObject finally mapped from the configuration</returns>
        private JObject CreateMessage(IReadOnlyCollection<IDataObject> items, Mapping.Mapping mapping, long timestamp)
        {
            var message = new JObject();

            foreach (var mappingMessageItem in mapping.MessageItems)
            {
                // Both name and value must be "$(*)" to copy every item under its own name.
                if (mappingMessageItem.Name == Variables.Wildcard && mappingMessageItem.Value == Variables.Wildcard)
                {
                    foreach (var rawItem in items)
                    {
                        if (rawItem.Value != null)
                        {
                            var jName = rawItem.Name;
                            var jValue = rawItem.Value;
                            try
                            {
                                // JObject.Add throws on a repeated property name; the catch below
                                // logs it, so the first occurrence wins.
                                if (jName != null && jValue != null && !string.IsNullOrEmpty(jValue.ToString()) && !string.IsNullOrEmpty(jName.ToString()))
                                    message.Add(new JProperty(jName, jValue));
                            }
                            catch (Exception e)
                            {
                                logger.LogWarning(e, "Could not add property {name}", jName);
                            }
                        }
                    }

                    continue;
                }

                // Keys may be placeholders too, so an item's value can become a property name
                // after ToString.
                var mappingKey = GetMappingDynamically(mappingMessageItem.Name, items, timestamp);
                var mappingValue = GetMappingDynamically(mappingMessageItem.Value, items, timestamp);

                try
                {
                    // Properties with a null or empty key or value are left out.
                    if (mappingKey != null && mappingValue != null && !string.IsNullOrEmpty(mappingValue.ToString()) && !string.IsNullOrEmpty(mappingKey.ToString()))
                        message.Add(new JProperty(mappingKey.ToString(), mappingValue));
                }
                catch (Exception e)
                {
                    logger.LogWarning(e, "Could not add property {name}", mappingKey);
                }
            }

            return message;
        }
    }
}
