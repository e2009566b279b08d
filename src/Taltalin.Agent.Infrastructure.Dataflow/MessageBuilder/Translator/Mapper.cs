/*
 * Turns an incoming JSON message into a new event object, but only after the message filter
 * accepts it; otherwise Translate returns null. Each configured string is resolved against the
 * message by GetMapping: "$(GUID)" yields a fresh Guid, "$(Name)" yields the message property
 * Name, and any other text is used literally. A type of "dynamic" produces a fixed shape with one
 * keyed data entry. Other types produce timestamp, version, type and id, plus optional meta and
 * data objects built from the Metas and Datas lists. A property that cannot be added is logged as
 * a warning and skipped, so one bad entry never aborts the event.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Taltalin.Agent.Infrastructure.Dataflow.MessageBuilder.Translator
{
    public class Mapper : IMapper
    {
        private IMessageFilter messageFilter;
        private ILogger<Mapper> logger;

        public Mapper(ILogger<Mapper> logger, IMessageFilter messageFilter)
        {
            this.messageFilter = messageFilter;
            this.logger = logger;
        }

        /// <summary>
        /// Wildcard "$(*)" as both name and value means "copy every message property", and Dynamic
        /// selects the dynamic event shape.
        /// </summary>
        public struct Variables
        {
            public const string IngressKey = "IngressKey";
            public const string PluginName = "$(PluginName)";
            public const string Type = "Type";
            public const string TargetPlugin = "TargetPlugin";
            public const string TargetPlugins = "TargetPlugins";

            public const string PropertyEvents = "events";
            public const string PropertyTimestamp = "timestamp";
            public const string PropertyVersion = "version";
            public const string PropertyType = "type";
            public const string PropertyData = "data";
            public const string PropertyKey = "key";
            public const string PropertyId = "id";
            public const string Wildcard = "$(*)";
            public const string Caching = "Caching";
            public const string Dynamic = "dynamic";
            public const string Guid = "GUID";

            public const string PropertyMeta = "meta";
        }

        public JObject Translate(JObject incomingMessage, IMapping mapping)
        {
            if (messageFilter.CheckConditions(incomingMessage, mapping))
            {
                return AddEvent(incomingMessage, mapping);
            }

            return null;
        }

        /// <summary>
        /// Returns null for null input, a new Guid for "$(GUID)", the named message property for
        /// "$(Name)", and the text itself otherwise. For example, with message {"Temp": 21.5},
        /// "$(Temp)" gives the double 21.5, "$(temp)" gives null because names match
        /// case-sensitively, and "celsius" gives "celsius".
        /// </summary>
        private object GetMapping(string mappingValue, JObject message)
        {
            // Checked before the property lookup, so a message property literally named GUID can
            // never be selected. Each call yields a different Guid.
            if (mappingValue != null && mappingValue.Equals("$(GUID)"))
            {
                return Guid.NewGuid();
            }

            if(mappingValue != null && mappingValue.StartsWith("$(") && mappingValue.EndsWith(")"))
            {
                foreach (var jProperty in message.Properties())
                {
                    if (mappingValue == $"$({jProperty.Name})")
                    {
                        // A scalar yields its raw value; an object or array is returned as it is.
                        return jProperty.Value is JValue value ? value.Value : jProperty.Value;
                    }
                }
                // A placeholder naming a property the message lacks resolves to null, not to the
                // placeholder text.
                mappingValue = null;
            }

            return mappingValue;
        }

        private JObject AddEvent(JObject message, IMapping mapping)
        {
            return CreateEvent(message, mapping);
        }

        private JObject CreateEvent(JObject message, IMapping mapping)
        {


            // The type is lowercased before comparing, so "Dynamic" and "DYNAMIC" also select this
            // shape. Null results from GetMapping become JSON null properties.
            if (mapping.Event.Type.ToLower() == Variables.Dynamic)
            {
                // The key is the resolved DataType, lowercased. For example, DataType "$(Sensor)"
                // with Sensor "Temp" gives the key "temp".
                var key = GetMapping(mapping.Event.DataType, message)?.ToString().ToLower();

                var jObject = JObject.FromObject(new
                {
                    timestamp = GetMapping(mapping.Event.Timestamp, message),
                    version = Variables.Dynamic,
                    type = GetMapping(mapping.Event.Version, message),
                    key,
                });

                // The value always comes from the message's "Data" property. With key "temp" and
                // Data 21.5, the result is data {"temp":"21.5"}. When Data is absent,
                // Convert.ToString turns null into an empty string.
                var data = GetMapping("$(Data)", message);
                if (key != null)
                {
                    jObject.Add("data", new JObject { { key, Convert.ToString(data, CultureInfo.InvariantCulture) } });
                }
                else
                {
                    jObject.Add("data", null);
                }
                return jObject;
            }

            // Each field resolves independently; an unresolved placeholder leaves that property as
            // JSON null rather than removing it.
            var timestamp = GetMapping(mapping.Event.Timestamp, message);
            var version = GetMapping(mapping.Event.Version, message);
            var type = GetMapping(mapping.Event.Type, message);
            var id = GetMapping(mapping.Event.Id, message);


            var result = new JObject
            {
                new JProperty(Variables.PropertyTimestamp, timestamp),
                new JProperty(Variables.PropertyVersion, version),
                new JProperty(Variables.PropertyType, type),
                new JProperty(Variables.PropertyId, id),
            };


            // The meta object is added whenever Metas has entries, even if every entry ends up
            // skipped, which leaves "meta": {}.
            if (mapping.Event.Metas != null && mapping.Event.Metas.Any())
            {
                var metas = new JObject();
                foreach (var metaItem in mapping.Event.Metas)
                {
                    // Copies all message properties, including IngressKey, unlike the data
                    // wildcard in GetJsonData.
                    if (metaItem.Name == Variables.Wildcard && metaItem.Value == Variables.Wildcard)
                    {
                        foreach (var sourceProperty in message.Properties())
                        {
                            // merge message properties
                            try
                            {
                                // Adding a name that already exists throws; the catch logs it, so
                                // the first entry with a given name wins.
                                metas.Add(sourceProperty);
                            }
                            catch (Exception e)
                            {
                                logger.LogWarning(e, "Could not add meta {0}", sourceProperty.Name);
                            }

                        }
                    }
                    else
                    {
                        var name = GetMapping(metaItem.Name, message);
                        var value = GetMapping(metaItem.Value, message);
                        // An entry is dropped silently when its name or value resolves to null,
                        // such as a placeholder for a missing property.
                        if (name != null && value != null)
                        {
                            try
                            {
                                metas.Add(new JProperty(name.ToString(), value));
                            }
                            catch (Exception e)
                            {
                                logger.LogWarning(e, "Could not add meta {0}", name);
                            }
                        }

                    }
                }
                result.Add(new JProperty(Variables.PropertyMeta, metas));
            }

            if (mapping.Event.Datas != null && mapping.Event.Datas.Any())
            {
                var dataContent = new JObject();
                // Entries not flagged as metadata are merged first; entries flagged as metadata
                // are merged afterwards and only when the earlier pass produced content.
                var datas = mapping.Event.Datas.FindAll(d => d.IsMetaData == false);
                foreach (var mapData in datas)
                {
                    try
                    {
                        // Merge combines by property name, so a later entry with the same name can
                        // replace or merge into an earlier one.
                        dataContent.Merge(GetJsonData(mapData, message));
                    }
                    catch (Exception e)
                    {
                        logger.LogWarning(e, "Could not add data {0}", mapData.Name);
                    }
                }

                // If the first pass yields nothing, the metadata entries are never merged. For
                // example, when every entry has IsMetaData true, data stays {}.
                if (dataContent.Count == 0 || !mapping.Event.Datas.Any(d => d.IsMetaData == true))
                {
                    result.Add(new JProperty(Variables.PropertyData, dataContent));
                    return result;
                }
                var metas = mapping.Event.Datas.FindAll(d => d.IsMetaData == true);
                foreach (var metaData in metas)
                {
                    try
                    {
                        dataContent.Merge(GetJsonData(metaData, message));
                    }
                    catch (Exception e)
                    {
                        logger.LogWarning(e, "Could not add data {0}", metaData.Name);
                    }
                }
                result.Add(new JProperty(Variables.PropertyData, dataContent));

            }

            return result;
        }

        private JObject GetJsonData(Data data, JObject message)
        {
            var dataProperties = new JObject();

            // The wildcard copies the whole message except the IngressKey property.
            if (data.Name == Variables.Wildcard && data.Value == Variables.Wildcard)
            {
                foreach (var sourceProperty in message.Properties())
                {
                    if(sourceProperty.Name == "IngressKey") continue;

                    // merge message properties
                    try
                    {
                        dataProperties.Add(sourceProperty);
                    }
                    catch (Exception e)
                    {
                        logger.LogWarning(e, "Could not add data {0}", sourceProperty.Name);
                    }

                }
            }
            else
            {

                var name = GetMapping(data.Name, message);
                var value = GetMapping(data.Value, message);

                // Besides null, an empty string on either side skips the entry. For example, Value
                // "$(Name)" with message Name "" adds nothing.
                if (name != null && value != null && !String.IsNullOrEmpty(value.ToString()) && !String.IsNullOrEmpty(name.ToString()))
                {
                    try
                    {
                        dataProperties.Add(new JProperty(name.ToString(), value));
                    }
                    catch (Exception e)
                    {
                        logger.LogWarning(e, "Could not add data {0}", name);
                    }
                }
            }

            return dataProperties;
        }
    }
}
