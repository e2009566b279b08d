/*
 * Turns one monitored item's queued data values into groups of DataObject points for ingestion.
 * Each non-null value, or each element of an array value, yields one group. A group holds the
 * value point itself, or one point per configured aggregation type, followed by metadata points
 * for display name, status code, data, data type, source and server timestamps and start node id.
 * A caller-owned list passed by ref caches the latest point per name, so repeated calls update
 * entries in place instead of adding new ones. GetDisplayName picks each point's name, and
 * GetDataType picks the type reported for the Data point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Extensibility.CommonPluginHelpers;
using Opc.Ua;
using Taltalin.Agent.Extensibility.CommonPluginHelpers;
using Taltalin.Agent.Extensibility.Ingress.Plugins.OpcUa.Configuration.AppSettings;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.OpcUa
{
    public static class DataItemTranslator
    {
        /// <summary>
        /// Guards every lookup in and addition to the shared reference list; changes to the fields
        /// of an entry already in the list are made outside it.
        /// </summary>
        private static readonly object ReferenceLock = new object();
        
        /// <summary>
        /// Returns one inner list per emitted variable, in order of the item's values and then of
        /// array elements. A variable whose point ends up with a null Value, or that has an
        /// aggregation entry with no aggregator types, emits no group. The caller keeps
        /// dataObjectReference across calls so points are updated rather than duplicated.
        /// variableNameRegex, matched against the item's node id, can override point names;
        /// nodeIdRegex can shorten the StartNodeId point.
        /// </summary>
        public static List<List<DataObject>> TranslateToDataObjects(OpcUaMonitoredItem item, Regex variableNameRegex, ref List<DataObject> dataObjectReference, IAggregationConfig aggregationConfiguration, Regex nodeIdRegex)
        {
            var dataObjects = new List<List<DataObject>>();
            // A null list is replaced here and, being passed by ref, is handed back to the caller
            // to use as the cache on the next call.
            if (dataObjectReference == null)
            {
                dataObjectReference = new List<DataObject>();
            }

            foreach (var dataValue in item.DataValues)
            {
                // Holds name-to-value pairs for this one data value: a scalar gives one pair, an
                // array gives one pair per element.
                var valueCollection = new Dictionary<string, object>();
                // A null value, for example one with a bad status code, is skipped and produces no
                // group.
                if (dataValue.Value == null)
                {
                    continue;
                }

                // Array values are flattened: a display name "Temps" with a three-element array
                // gives the keys "Temps_0", "Temps_1" and "Temps_2", each becoming its own point
                // and group.
                if (dataValue.Value.GetType().IsArray)
                {
                    var arrayDataValue = new DataValue(dataValue);
                    var index = 0;
                    foreach (var element in arrayDataValue.WrappedValue.Value as Array)
                    {
                        valueCollection.Add($"{item.DisplayName}_{index}", element);
                        index++;
                    }
                }
                else
                {
                    // Null values are skipped above, so only non-null values reach this branch.
                    valueCollection.Add(item.DisplayName, dataValue.WrappedValue.Value);
                }

                var dataObjectList = new List<DataObject>();
                foreach (var variable in valueCollection)
                {
                    // Each variable starts its own list, so every array element ends up in a
                    // separate group in dataObjects.
                    dataObjectList = new List<DataObject>();
                    DataObject existingDataObject = null;
                    DataObject dataObject = null;
                    // When variableNameRegex matches the node id, the match replaces the name for
                    // every key of this value, so array elements then share one name and one
                    // cached entry.
                    var displayName = GetDisplayName(variable.Key, item.ClientHandle, item.NodeIdIdentifier, variableNameRegex);

                    lock (ReferenceLock)
                    {
                        // This plain-name lookup is used only when no aggregation applies, because
                        // the aggregation loop below looks up and overwrites existingDataObject
                        // with its own names.
                        existingDataObject = dataObjectReference.FirstOrDefault(it => it.Name == displayName);
                    }

                    dataObject = null;

                    AggregatedValue aggregationForDataPoint = null;
                    if (aggregationConfiguration != null)
                    {
                        // Aggregation is matched by the full node id identifier, not by the
                        // resolved display name; with no match the value is handled as a plain
                        // point below.
                        aggregationForDataPoint = aggregationConfiguration.AggregatedValues?.FirstOrDefault(agg => agg.DataPointName == item.NodeIdIdentifier);
                        if (aggregationForDataPoint != null)
                        {
                            // Each aggregator type becomes its own cached point named by the
                            // display name followed by the type's text, so "Speed" with a type
                            // whose text is "Avg" gives "SpeedAvg".
                            foreach (var aggregationType in aggregationForDataPoint.AggregatorTypes)
                            {
                                dataObject = null;
                                var name = displayName + aggregationType;
                                lock (ReferenceLock)
                                {
                                    existingDataObject = dataObjectReference.FirstOrDefault(it => it.Name == name);
                                }
                                if (existingDataObject == null)
                                {
                                    dataObject = new DataObject();

                                    // InitializeAggregation is called only when the cached point
                                    // is first created; later values for the same name update the
                                    // existing entry without reinitializing it.
                                    dataObject.InitializeAggregation(aggregationForDataPoint.WindowSizeNumber,
                                        aggregationType);
                                    dataObject.Name = name;
                                    dataObject.ResolveType = DynamicTypes.Default;
                                    // Milliseconds since the Unix epoch, found by subtracting
                                    // DateTime values, which ignores their Kind: a SourceTimestamp
                                    // 1.5 seconds after the epoch gives 1500.
                                    dataObject.Timestamp =
                                        (long) (dataValue.SourceTimestamp - new DateTime(1970, 1, 1, 0, 0, 0))
                                        .TotalMilliseconds;
                                    dataObject.Value = variable.Value;
                                    lock (ReferenceLock)
                                    {
                                        dataObjectReference.Add(dataObject);
                                    }
                                }
                                else
                                {
                                    existingDataObject.Name = name;
                                    existingDataObject.ResolveType = DynamicTypes.Default;
                                    existingDataObject.Timestamp =
                                        (long) (dataValue.SourceTimestamp - new DateTime(1970, 1, 1, 0, 0, 0))
                                        .TotalMilliseconds;
                                    existingDataObject.Value = variable.Value;
                                    dataObject = existingDataObject;
                                }
                                // Only a point with a non-null Value is emitted, and the group
                                // receives a new DataObject built from the cached one rather than
                                // the cached instance; with several aggregator types the group
                                // holds one such point per type.
                                if (dataObject?.Value != null)
                                {
                                    dataObjectList.Add(new DataObject(dataObject));
                                }
                            }
                        }
                    }

                    // This plain path is taken when no aggregation configuration is given or no
                    // aggregation entry names this node id.
                    if (aggregationForDataPoint == null)
                    {
                        if (existingDataObject == null)
                        {
                            dataObject = new DataObject
                            {
                                Name = displayName,
                                ResolveType = DynamicTypes.Default,
                                Timestamp = (long)(dataValue.SourceTimestamp - new DateTime(1970, 1, 1, 0, 0, 0)).TotalMilliseconds,
                                Value = variable.Value
                            };
                            lock (ReferenceLock)
                            {
                                dataObjectReference.Add(dataObject);
                            }
                        }
                        else
                        {
                            // Updating the cached entry keeps the same object in the caller's
                            // list, so the next lookup by this name finds the new value and
                            // timestamp.
                            existingDataObject.Name = displayName;
                            existingDataObject.ResolveType = DynamicTypes.Default;
                            existingDataObject.Timestamp =
                                (long)(dataValue.SourceTimestamp - new DateTime(1970, 1, 1, 0, 0, 0)).TotalMilliseconds;
                            existingDataObject.Value = variable.Value;
                            dataObject = existingDataObject;
                        }

                        if (dataObject?.Value != null)
                        {
                            dataObjectList.Add(new DataObject(dataObject));
                        }
                    }

                    // dataObject here is the plain point or, with aggregation, the point of the
                    // last aggregator type, and its name is what the DisplayName metadata point
                    // carries.
                    if (dataObject?.Value != null)
                    {
                        // The type is taken once: for a DateTime value it replaces the queued value
                        // by its epoch milliseconds, which the Data point then carries.
                        var dataType = GetDataType(dataValue);
                        // GetDataType above runs after the cache has been updated, so an exception
                        // it throws leaves the cached point changed while the whole call ends
                        // without returning any group.
                        dataObjectList.AddRange(new List<DataObject>
                        {
                            new DataObject
                            {
                                // All metadata points take the source timestamp as their
                                // Timestamp; the ServerTimestamp point differs only in its Value,
                                // and the DataType point carries the DynamicTypes value itself.
                                Name = Variables.DisplayName,
                                ResolveType = DynamicTypes.Default,
                                Timestamp = (long) (dataValue.SourceTimestamp - new DateTime(1970, 1, 1, 0, 0, 0))
                                    .TotalMilliseconds,
                                Value = dataObject.Name
                            },
                            new DataObject()
                            {
                                Name = Variables.StatusCode,
                                ResolveType = DynamicTypes.Default,
                                Timestamp = (long)(dataValue.SourceTimestamp - new DateTime(1970, 1, 1, 0, 0, 0))
                                    .TotalMilliseconds,
                                Value = dataValue.StatusCode.ToString()
                            },
                            new DataObject()
                            {
                                Name = Variables.Data,
                                ResolveType = dataType,
                                Timestamp = (long) (dataValue.SourceTimestamp - new DateTime(1970, 1, 1, 0, 0, 0))
                                    .TotalMilliseconds,
                                Value = dataType == DynamicTypes.DateTimeMilliseconds ? dataValue.Value : dataObject.Value
                            },
                            new DataObject
                            {
                                Name = Variables.DataType,
                                ResolveType = DynamicTypes.Default,
                                Timestamp = (long)(dataValue.SourceTimestamp - new DateTime(1970, 1, 1, 0, 0, 0)).TotalMilliseconds,
                                Value = dataType
                            },
                            new DataObject
                            {
                                Name = Variables.SourceTimestamp,
                                ResolveType = DynamicTypes.DateTimeMilliseconds,
                                Timestamp = (long) (dataValue.SourceTimestamp - new DateTime(1970, 1, 1, 0, 0, 0))
                                    .TotalMilliseconds,
                                Value = (long) (dataValue.SourceTimestamp -
                                                new DateTime(1970, 1, 1, 0, 0, 0)).TotalMilliseconds
                            },
                            new DataObject
                            {
                                Name = Variables.ServerTimestamp,
                                ResolveType = DynamicTypes.DateTimeMilliseconds,
                                Timestamp = (long)(dataValue.SourceTimestamp - new DateTime(1970, 1, 1, 0, 0, 0))
                                    .TotalMilliseconds,
                                Value = (long)(dataValue.ServerTimestamp - new DateTime(1970, 1, 1, 0, 0, 0)).TotalMilliseconds
                            },
                        });

                        // The full node identifier is reported unless nodeIdRegex yields a
                        // non-empty match, which replaces it; for example a pattern matching the
                        // text after the last dot turns "Line1.Pump.Speed" into "Speed".
                        string startNodeId = item.NodeIdIdentifier;
                        if (nodeIdRegex != null)
                        {
                            var nodeMatch = nodeIdRegex.Match(item.NodeIdIdentifier);
                            if (!string.IsNullOrEmpty(nodeMatch.Value))
                            {
                                startNodeId = nodeMatch.Value;
                            }
                        }

                        dataObjectList.Add(new DataObject()
                        {
                            Name = Variables.StartNodeId,
                            ResolveType = DynamicTypes.Default,
                            Timestamp = (long)(dataValue.SourceTimestamp - new DateTime(1970, 1, 1, 0, 0, 0)).TotalMilliseconds,
                            Value = startNodeId
                        });
                        // Appended only when the point was emitted, so dataObjects can hold fewer
                        // groups than there were values.
                        dataObjects.Add(dataObjectList);
                    }
                }
            }

            return dataObjects;
        }

        /// <summary>
        /// Names of the metadata points placed in each group.
        /// </summary>
        private struct Variables
        {
            public const string StartNodeId = "StartNodeId";
            public const string PluginName = "PluginName";
            public const string SubscriptionName = "SubscriptionName";
            public const string DisplayName = "DisplayName";
            public const string RelativePath = "RelativePath";
            public const string Timestamp = "Timestamp";
            public const string StatusCode = "StatusCode";
            public const string Data = "Data";
            public const string DataType = "DataType";
            public const string SourceTimestamp = "SourceTimestamp";
            public const string ServerTimestamp = "ServerTimestamp";
            public const string Wildcard = "*";
        }

        /// <summary>
        /// Resolves a point name. A non-empty match of regex on startNodeId wins; otherwise
        /// displayName is returned with any trailing client-handle suffix removed. A null
        /// displayName with no match gives an empty string.
        /// </summary>
        private static string GetDisplayName(string displayName, uint clientHandle, string startNodeId, Regex regex)
        {
            if (regex != null)
            {
                var customDisplayNameMatch = regex.Match(startNodeId);
                if (!string.IsNullOrEmpty(customDisplayNameMatch.Value))
                {
                    return customDisplayNameMatch.Value;
                }
            }

            if (displayName != null)
            {
                // Strips a trailing " <clientHandle>" suffix, for example "Pressure 17" with
                // handle 17 becomes "Pressure", while "Pressure 170" or "Pressure 17_0" stay as
                // they are. Index 0 is not stripped, so a name that is only the suffix stays as it
                // is.
                int index = displayName.LastIndexOf(" " + clientHandle, StringComparison.Ordinal); 
                return index > 0 && displayName.EndsWith(" " + clientHandle, StringComparison.Ordinal) ? displayName.Substring(0, index) : displayName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Maps the OPC UA built-in type in the value's TypeInfo to the DynamicTypes reported with
        /// the Data point. Types without a mapping throw NotImplementedException and unlisted enum
        /// values throw ArgumentOutOfRangeException, and TranslateToDataObjects does not catch
        /// either.
        /// </summary>
        private static DynamicTypes GetDataType(DataValue value)
        {
            if (value.WrappedValue.TypeInfo == null)
            {
                throw new ArgumentNullException("TypeInfo is null");
            }

            switch (value.WrappedValue.TypeInfo.BuiltInType)
            {
                case BuiltInType.Null:
                    throw new NotImplementedException();
                case BuiltInType.Boolean:
                    return DynamicTypes.Bool;
                // Signed integer types and unsigned types narrower than 32 bits map to Int64,
                // while UInt32 and Int64 map to Long.
                case BuiltInType.SByte:
                    return DynamicTypes.Int64;
                case BuiltInType.Byte:
                    return DynamicTypes.Int64;
                case BuiltInType.Int16:
                    return DynamicTypes.Int64;
                case BuiltInType.UInt16:
                    return DynamicTypes.Int64;
                case BuiltInType.Int32:
                    return DynamicTypes.Int64;
                case BuiltInType.UInt32:
                    return DynamicTypes.Long;
                case BuiltInType.Int64:
                    return DynamicTypes.Long;
                case BuiltInType.UInt64:
                    // A UInt64 is accepted only up to Int64.MaxValue: 9223372036854775807 maps to
                    // Int64, and one more throws.
                    if (Convert.ToUInt64(value.Value) > Int64.MaxValue)
                    {
                        throw new ArgumentOutOfRangeException("No UInt64 values supported", innerException: null);
                    }
                    return DynamicTypes.Int64;
                case BuiltInType.Float:
                    return DynamicTypes.Double;
                case BuiltInType.Double:
                    return DynamicTypes.Double;
                case BuiltInType.String:
                    return DynamicTypes.Default;
                case BuiltInType.DateTime:
                    // Mutates the passed value: a whole number is kept as a number, a DateTime is
                    // replaced by its epoch milliseconds (by its kind, so a UTC value is not
                    // shifted), anything else, such as an array, by its string, which is then
                    // reported as Default.
                    if (long.TryParse(value.Value.ToString(), out long result))
                    {
                        value.Value = result;
                    }
                    else
                    {
                        if (value.Value is DateTime resultDateTime && resultDateTime <= DateTime.MaxValue && resultDateTime >= DateTime.MinValue )
                        {
                            value.Value = new DateTimeOffset(resultDateTime).ToUnixTimeMilliseconds();
                        }
                        else
                        {
                            value.Value = value.Value.ToString();
                            return DynamicTypes.Default;
                        }
                    }
                    // Reached for a whole number or a converted DateTime; the caller then reads
                    // the Data point's value from the changed DataValue rather than from the
                    // cached point.
                    return DynamicTypes.DateTimeMilliseconds;
                case BuiltInType.Guid:
                    throw new NotImplementedException();
                case BuiltInType.ByteString:
                    throw new NotImplementedException();
                case BuiltInType.XmlElement:
                    throw new NotImplementedException();
                case BuiltInType.NodeId:
                    throw new NotImplementedException();
                case BuiltInType.ExpandedNodeId:
                    throw new NotImplementedException();
                case BuiltInType.StatusCode:
                    throw new NotImplementedException();
                case BuiltInType.QualifiedName:
                    throw new NotImplementedException();
                case BuiltInType.LocalizedText:
                    // LocalizedText is reported as Default and its value is passed on unconverted.
                    return DynamicTypes.Default;
                case BuiltInType.ExtensionObject:
                    throw new NotImplementedException();
                case BuiltInType.DataValue:
                    throw new NotImplementedException();
                case BuiltInType.Variant:
                    throw new NotImplementedException();
                case BuiltInType.DiagnosticInfo:
                    throw new NotImplementedException();
                // Number, Integer and UInteger follow the same split as the concrete types:
                // Double, Int64 and Long respectively.
                case BuiltInType.Number:
                    return DynamicTypes.Double;
                case BuiltInType.Integer:
                    return DynamicTypes.Int64;
                case BuiltInType.UInteger:
                    return DynamicTypes.Long;
                case BuiltInType.Enumeration:
                    throw new NotImplementedException();
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
