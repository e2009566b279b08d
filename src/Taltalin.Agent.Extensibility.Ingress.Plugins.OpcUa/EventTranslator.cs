/*
 * Turns the event notifications queued on an OPC UA data item into JSON messages, one per dequeued
 * event for each configured mapping, so two mappings and three events give six messages in mapping
 * order. CreateMessage builds each message from the mapping's items. It either copies all event
 * fields when it meets a "$(*)" item, or resolves each item's name and value through GetMapping.
 * GetMapping resolves fixed placeholders from the item, looks other "$(...)" placeholders up as
 * event fields by browse path name, and returns any other text unchanged. Errors on single fields
 * or items are caught and logged inside CreateMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taltalin.Agent.Extensibility.CommonPluginHelpers.Mapper.Mapping;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Opc.Ua;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.OpcUa
{
    public static class EventTranslator
    {
        /// <summary>
        /// Returns an empty list when the item has no dequeued events; messages from every mapping
        /// are appended to this one list through HandleDequeuedEvents.
        /// </summary>
        public static IList<JObject> Translate(OpcUaDataItem item, string pluginName, ILogger logger, IMappingConfig  mappingConfig)
        {
            IList<JObject> messageList = new List<JObject>();
            IList<EventFieldList> dequeueEvents =  item.DequeueEvents;
            foreach (var mapping in mappingConfig.Mappings)
            {
                if (dequeueEvents != null)
                {
                    HandleDequeuedEvents(item, dequeueEvents, ref messageList, mapping, pluginName, logger);
                }
            }
            return messageList;
        }

        /// <summary>
        /// Placeholders a mapping item's Name or Value can hold. GetMapping handles the first five
        /// directly; the others are not in its switch and so are looked up as event field names, as
        /// "$(Timestamp)" is searched as a field named "Timestamp".
        /// </summary>
        private struct Variables
        {
            public const string StartNodeId = "$(StartNodeId)";
            public const string PluginName = "$(PluginName)";
            public const string SubscriptionName = "$(SubscriptionName)";
            public const string DisplayName = "$(DisplayName)";
            public const string RelativePath = "$(RelativePath)";
            public const string Timestamp = "$(Timestamp)";
            public const string StatusCode = "$(StatusCode)";
            public const string Data = "$(Data)";
            public const string DataType = "$(DataType)";
            public const string Wildcard = "$(*)";
        }

        /// <summary>
        /// Appends one message per event, in queue order, to the list shared through the ref
        /// parameter.
        /// </summary>
        private static void HandleDequeuedEvents(OpcUaDataItem item, IList<EventFieldList> dequeueEvents, ref IList<JObject> messages, Mapping mapping, string pluginName, ILogger logger)
        {
            foreach (var dequeueEvent in dequeueEvents)
            {
                var message = CreateMessage(item, dequeueEvent, mapping, pluginName, logger);
                // CreateMessage never returns null, so empty objects are also added.
                if (message != null)
                {
                    messages.Add(message);
                }
            }
        }

        /// <summary>
        /// Mapping items are applied in order; a failing or unresolved item is skipped while the
        /// remaining ones still apply, so the result may be an empty object.
        /// </summary>
        private static JObject CreateMessage(OpcUaDataItem item, EventFieldList dequeueEvent, Mapping mapping, string pluginName, ILogger logger)
        {
            var message = new JObject();
            foreach (var mappingItem in mapping.MessageItems)
            {
                // A "$(*)" item for both name and value copies the start node id (as a data
                // change's "$(*)" copies its StartNodeId point) and every event field and ends the
                // message; mapping items after it are ignored.
                if (mappingItem.Name == Variables.Wildcard && mappingItem.Value == Variables.Wildcard) 
                {
                    message["StartNodeId"] = item.StartNodeId;
                    // Event field i is paired with select clause i by position. A missing clause,
                    // a null TypeInfo or a duplicate property name throws inside the try, so only
                    // that field is logged and left out. Because StartNodeId is already set, a
                    // field with that name is also dropped this way.
                    for (int i = 0; i < dequeueEvent.EventFields.Count; i++)
                    {
                        string propertyName = string.Empty;
                        var variant = dequeueEvent.EventFields[i];
                        try
                        {
                            var browsePaths = item.SelectClauses[i].BrowsePath;
                            foreach (var browsePath in browsePaths)
                            {
                                // Property names join every browse path element with underscores:
                                // a path of "Limits" then "High" gives "_Limits_High", trimmed to
                                // "Limits_High".
                                propertyName += "_" + browsePath.Name;
                            }

                            propertyName = propertyName?.TrimStart('_');
                            object finalValue;

                            switch (variant.TypeInfo.BuiltInType)
                            {
                                case BuiltInType.Null:
                                    finalValue = null;
                                    break;
                                case BuiltInType.Boolean:
                                case BuiltInType.SByte:
                                case BuiltInType.Byte:
                                case BuiltInType.Int16:
                                case BuiltInType.UInt16:
                                case BuiltInType.Int32:
                                case BuiltInType.Int64:
                                case BuiltInType.Float:
                                case BuiltInType.Double:
                                case BuiltInType.Integer:
                                case BuiltInType.UInteger:
                                case BuiltInType.Number:
                                    finalValue = variant.Value;
                                    break;
                                case BuiltInType.UInt32:
                                    finalValue = variant.Value;
                                    break;
                                case BuiltInType.UInt64:
                                    // UInt64 fields are copied up to Int64.MaxValue, as a named
                                    // field is; larger values are logged and left out.
                                    finalValue = variant.Value;
                                    if (Convert.ToUInt64(variant.Value) > Int64.MaxValue)
                                    {
                                        logger.LogInformation("Unsupported UInt64 conversion detected for {0}", propertyName);
                                        finalValue = null;
                                    }
                                    break;
                                // A DateTime before 1970 gives null and is left out; a later one
                                // becomes epoch milliseconds, and a value that is neither a whole
                                // number nor a DateTime is written as text.
                                case BuiltInType.DateTime:
                                    if (long.TryParse(variant.Value.ToString(), out long result))
                                    {
                                        finalValue = result;
                                    }
                                    else
                                    {
                                        if (variant.Value is DateTime resultDateTime && resultDateTime <= DateTime.MaxValue && resultDateTime >= DateTime.MinValue )
                                        {
                                            if (resultDateTime.Year < 1970)
                                            {
                                                finalValue = null;
                                            }
                                            else
                                            {
                                                finalValue = new DateTimeOffset(resultDateTime).ToUnixTimeMilliseconds();
                                            }
                                           
                                        }
                                        else
                                        {
                                            finalValue = variant.Value.ToString();
                                        }
                                    }
                                    break;
                                // ExtensionObject and Enumeration fields are dropped here, whereas
                                // a named mapping of them throws and is skipped with a warning.
                                case BuiltInType.ExtensionObject:
                                case BuiltInType.Enumeration:
                                    finalValue = null;
                                    break;
                                case BuiltInType.ByteString:
                                    finalValue = variant.Value;
                                    break;
                                // Any other type, such as String, LocalizedText, NodeId or Guid,
                                // is written as its text.
                                default:
                                    finalValue = variant.Value.ToString();
                                    break;
                            }

                            // Fields with an empty name, as an empty browse path gives, or with a
                            // null value are left out.
                            if (!string.IsNullOrEmpty(propertyName) && finalValue != null)
                                message.Add(new JProperty(propertyName, finalValue));
                        }
                        catch (Exception ex)
                        {
                            logger.LogInformation(
                                $"Exception occurred during message creation: Exception: {ex}");
                        }
                    }

                    return message;
                }

                // The name goes through the same resolution as the value, so a literal name is
                // used as written, and a placeholder name can come from an event field.
                try
                {
                    var messageName = GetMapping(mappingItem.Name, item, dequeueEvent, pluginName);
                    var messageValue = GetMapping(mappingItem.Value, item, dequeueEvent, pluginName);

                    if (messageName == null || messageValue == null)
                        continue;

                    // JObject.Add throws when the name already exists, so a repeated name keeps
                    // the first value, and the later item is logged as a warning.
                    message.Add(new JProperty(messageName.ToString(), messageValue));
                }
                catch (Exception ex)
                {
                    logger.LogWarning(
                        $"Could not map message item {mappingItem.Name}; Exception: {ex}");
                }
            }
            return message;
        }
        
        /// <summary>
        /// Resolves one mapping string. The five fixed placeholders are read from the item or
        /// plugin name before any field lookup, so an event field with the same name cannot replace
        /// them. Text not wrapped in "$(" and ")" is returned as is. Otherwise the inner name
        /// selects the first select clause with any browse path element of that name, and the
        /// matching event field is converted by its built-in type. A null result makes the caller
        /// skip the item.
        /// </summary>
        private static object GetMapping(string mappingValue, OpcUaDataItem item, EventFieldList dequeueEvent, string pluginName)
        {
            switch (mappingValue)
            {
                case Variables.StartNodeId:
                    return item.StartNodeId;
                case Variables.PluginName:
                    return pluginName;
                case Variables.SubscriptionName:
                    return item.SubscriptionName;
                case Variables.DisplayName:
                    return item.DisplayName;
                case Variables.RelativePath:
                    return item.RelativePath;
            }

            // For example "severity" is returned unchanged, while "$(Severity)" is reduced to
            // "Severity" for the field lookup below.
            if (!mappingValue.StartsWith("$(") || !mappingValue.EndsWith(")"))
            {
                return mappingValue;
            }

            mappingValue = mappingValue.Remove(0, 2);
            mappingValue = mappingValue.Remove(mappingValue.Length - 1, 1);
            int i = 0;
            for (; i < item.SelectClauses.Count; i++)
            {
                // Any element of a browse path can match, not only its last, and the first clause
                // wins: "$(Limits)" selects a clause whose path is "Limits" then "High".
                if (item.SelectClauses[i].BrowsePath.Find(bp => bp.Name == mappingValue) != null)
                {
                    break;
                }
            }

            if (i < item.SelectClauses.Count)
            {
                // The event field list is indexed by clause position, so it has to be at least as
                // long as the matching clause's index; otherwise the index throws and
                // CreateMessage logs a warning.
                var variant = dequeueEvent.EventFields[i];
                if (variant.TypeInfo == null)
                {
                    throw new ArgumentNullException("TypeInfo is null");
                }
                switch (variant.TypeInfo.BuiltInType)
                {
                    case BuiltInType.Null:
                        return null;
                    case BuiltInType.Boolean:
                    case BuiltInType.SByte:
                    case BuiltInType.Byte:
                    case BuiltInType.Int16:
                    case BuiltInType.UInt16:
                    case BuiltInType.Int32:
                    case BuiltInType.Int64:
                    case BuiltInType.Float:
                    case BuiltInType.Double:
                    case BuiltInType.Number:
                    case BuiltInType.Integer:
                    case BuiltInType.UInteger:
                        return variant.Value;
                    case BuiltInType.UInt32:
                        return variant.Value;
                    // Values above Int64.MaxValue throw, which CreateMessage catches, so only this
                    // item is skipped with a warning.
                    case BuiltInType.UInt64:
                        if (Convert.ToUInt64(variant.Value) > Int64.MaxValue)
                        {
                            throw new ArgumentOutOfRangeException("No UInt64 values supported", innerException: null);
                        }

                        return variant.Value;
                    case BuiltInType.DateTime:
                        if (long.TryParse(variant.Value.ToString(), out long result))
                        {
                            return result;
                        }
                        else 
                        {
                            if (variant.Value is DateTime resultDateTime && resultDateTime <= DateTime.MaxValue && resultDateTime >= DateTime.MinValue )
                            {
                                // Times before 1970 give null and skip the item. Later ones become
                                // epoch milliseconds, with Local and Unspecified kinds shifted by
                                // the local offset.
                                if (resultDateTime.Year < 1970)
                                {
                                    return null;
                                }
                                return new DateTimeOffset(resultDateTime).ToUnixTimeMilliseconds();
                            }
                            else
                            {
                                return variant.Value.ToString();
                            }
                        }
                    case BuiltInType.ByteString:
                        return variant.Value;
                    case BuiltInType.ExtensionObject:
                        throw new NotImplementedException();
                    case BuiltInType.Enumeration:
                        throw new NotImplementedException();
                    // Other types, such as String or LocalizedText, are returned as their text.
                    default:
                        return dequeueEvent.EventFields[i].Value.ToString();
                }
            }
            
            // An unknown field name yields null, which makes CreateMessage skip the item.
            return null;
        }
    }
}
