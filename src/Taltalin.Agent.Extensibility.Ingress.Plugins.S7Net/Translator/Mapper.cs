/*
 * Turns the raw bytes read from one S7 block into JSON messages. Translate first decodes the bytes
 * in place into the block's Variables, setting Value and ResolvedType; these decoded values stay
 * on the Variable objects after the call. It then handles each configured mapping that passes the
 * message filter. A mapping with a "Dynamic" item yields one message per decoded variable,
 * optionally deduplicated against a caller-owned list of last sent messages. Any other mapping
 * yields one message, built from its items with $(...) placeholders resolved against the plugin
 * name, block name, timestamp and variable values.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using S7.Net;
using Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Configuration.AppSettings;
using Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Configuration.Mapping;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Translator
{
    public class Mapper : IMapper
    {
        /// <summary>
        /// LoadConfig replaces this field, and Translate always uses whichever config is current.
        /// </summary>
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

        public IMappingConfig MappingConfig => mappingConfig;

        public void LoadConfig(string pathMappings)
        {
            logger.LogInformation("Load mappings: " + pathMappings);
            // Load returns a new config rather than filling this one, so the field must be
            // reassigned; if Load throws, the previous config stays in use.
            mappingConfig = mappingConfig.Load(pathMappings);
            logger.LogInformation("Mappings loaded: " + pathMappings);
        }

        /// <summary>
        /// Returns the messages of all matching mappings, in mapping order. lastSentMessages is
        /// owned by the caller and passed by ref, so the change tracker can create it on first use
        /// and keep it across calls. It is only touched for Dynamic mappings on blocks with
        /// OnlySendChanges.
        /// </summary>
        public IList<JObject> Translate(IReadOnlyCollection<byte> bytes, Block block, long timestamp, string pluginName,
            ref List<JObject> lastSentMessages)
        {

            IList<JObject> msgList = new List<JObject>();
            // Must run first, because it writes the Value and ResolvedType that everything below
            // reads. Variables left null by a decoding failure are skipped by the per-variable and
            // $(*) paths.
            DemuxByteArray(bytes, block);
            foreach (var mapping in mappingConfig.Mappings)
            {
                // The filter tests only the plugin name and display name, not the values decoded
                // above.
                if (messageFilter.CheckConditions(block, mapping, pluginName))
                {
                    // A message item named Dynamic, in any letter case, switches the mapping to
                    // one message per variable, and its Value becomes each message's Id.
                    var dynMsgItem =
                        (from msgItem in mapping.MessageItems where msgItem.Name.Equals("Dynamic", StringComparison.OrdinalIgnoreCase) select msgItem)
                        .FirstOrDefault();
                    if (dynMsgItem != null)
                    {
                        long useTimestamp = 0;
                        // The first variable marked IsTimestamp supplies the time if it converts
                        // to Int64; for example, a DInt value of 1234 gives 1234. A conversion
                        // error or a value of 0 falls back to the timestamp argument.
                        var timestampValue = (from variable in block.Variables where variable.IsTimestamp select variable)
                            .FirstOrDefault()?.Value;
                        if (timestampValue != null)
                        {
                            try
                            {
                                useTimestamp = Convert.ToInt64(timestampValue);
                            }
                            catch (Exception)
                            {
                                logger.LogWarning("Timestamp variable does not contain valid timestamp data. Luna-Timestamping is used.");
                            }
                        }

                        if (useTimestamp == 0)
                        {
                            useTimestamp = timestamp;
                        }

                        //Create Message for each variable
                        foreach (var variable in block.Variables)
                        {
                            if (variable.Value != null)
                            {
                                var message = JObject.FromObject(new
                                {
                                    Id = dynMsgItem.Value,
                                    Timestamp = useTimestamp,
                                    Type = "dynamic",
                                    Key = variable.Name,
                                    DataType = variable.ResolvedType.ToString(),
                                    Data = variable.Value
                                });

                                // If change tracking throws, the message is still sent with its
                                // Data.
                                try
                                {
                                    if (block.OnlySendChanges)
                                    {
                                        CheckForChangesInMessage(message, ref lastSentMessages);
                                    }
                                }
                                catch (Exception e)
                                {
                                    logger.LogWarning("Checking for changes not successful. Possibly the message does not provide a Type-property - which is mandatory: Exception: " + e);
                                }

                                // CheckForChangesInMessage removes the Data property from an
                                // unchanged message, so this check drops it; a value whose text is
                                // empty is dropped too.
                                if (!string.IsNullOrEmpty(message["Data"]?.ToString()))
                                {
                                    if (logger.IsEnabled(LogLevel.Trace))
                                    {
                                        logger.LogTrace("Created message from block {DisplayName}: {msg}",
                                        block.DisplayName, message.ToString());
                                    }
                                    msgList.Add(message);
                                }

                            }
                        }

                    }
                    else
                    {
                        // Without a Dynamic item the mapping yields exactly one message, even if
                        // no item resolves and the message is empty.
                        var message = CreateMessage(block, mapping, timestamp, pluginName);
                        if (logger.IsEnabled(LogLevel.Trace))
                        {
                            logger.LogTrace("Created message from block " + block.DisplayName + ": " +
                                         message.ToString());
                        }
                        msgList.Add(message);
                    }
                }
            }

            return msgList;
        }

        /// <summary>
        /// Resolves a "$(Name)" string to the Value of the first variable with exactly that Name,
        /// matched case-sensitively; other strings come back unchanged. For example, "$(Temp)" with
        /// Temp decoded as 21 gives 21, "$(Missing)" gives null, and "Line1" gives "Line1". A
        /// matching variable with no Value also gives null.
        /// </summary>
        private static object GetMappingDynamically(string mappingValue, List<Variable> items)
        {
            if (mappingValue != null && (mappingValue.StartsWith("$(") && mappingValue.EndsWith(")")))
            {
                foreach (var variable in items)
                {
                    if (mappingValue == "$(" + variable.Name + ")")
                    {
                        return variable.Value;
                    }
                }

                // VariableName not found in block
                mappingValue = null;
            }
            return mappingValue;
        }

        /// <summary>
        /// Keeps one stored message per Id and Key, so each mapping tracks its own messages, and
        /// compares Data by value. The first message for an Id and Key is stored as the same JObject
        /// that is sent. Only "dynamic" messages are tracked, and a message without Type throws here.
        /// </summary>
        private void CheckForChangesInMessage(JObject message, ref List<JObject> lastSentMessages)
        {
            // The list is created here on first use, and the ref hands it back to Translate's
            // caller.
            if (lastSentMessages == null)
            {
                lastSentMessages = new List<JObject>();
            }

            if (message["Type"].ToString().Equals("dynamic"))
            {
                var msgKey = Convert.ToString(message["Key"]);

                //remove messages that did not change
                if (!string.IsNullOrEmpty(msgKey))
                {
                    JObject lastMessage = null;
                    if ((lastMessage = lastSentMessages.FirstOrDefault(msg => Convert.ToString(msg["Key"]).Equals(msgKey) && Convert.ToString(msg["Id"]) == Convert.ToString(message["Id"]))) != null)
                    {
                        // An unchanged Data is removed from the message, so Translate skips it,
                        // while the stored message keeps its Data. A stored empty Data always
                        // counts as changed.
                        if (!string.IsNullOrEmpty(lastMessage["Data"].ToString()) && lastMessage["Data"].Equals(message["Data"]))
                        {
                            message["Data"].Parent.Remove();
                            return;
                        }
                        // When Data changed, the stored entry takes the new Data and becomes the
                        // reference for the next call.
                        lastMessage["Data"] = message["Data"];
                        return;
                    }
                }
                // Reached for an Id and Key seen for the first time, and for every message with an
                // empty Key.
                lastSentMessages.Add(message);
            }
        }

        /// <summary>
        /// Decodes byteArray into each variable in list order. It keeps a byte cursor and, for runs
        /// of Bit variables, a bit cursor from 0 to 15 that spans two bytes. Multi-byte values are
        /// read big-endian, so their bytes are reversed on a little-endian host. Only Bit and Byte
        /// variables realign the cursor for what follows; Word, DWord, Int, DInt and Real advance
        /// it by their size without alignment.
        /// </summary>
        private void DemuxByteArray(IReadOnlyCollection<byte> byteArray, Block block)
        {
            if(!block.Variables.Any())
            {
                logger.LogWarning("No Variables defined in Block " + block.DisplayName);
                return;
            }

            var byteIndex = 0;
            var bitIndex = 0;
            for(var i = 0; i < block.Variables.Count; i++)
            {
                try
                {

                    switch(block.Variables[i].Type)
                    {
                        case VarType.Bit:
                            {
                                block.Variables[i].ResolvedType = DynamicTypes.Boolean;
                                // A bitIndex of 0 to 7 selects a bit of the current byte, and 8 to
                                // 15 a bit of the next byte, which byteIndex already points to
                                // after the step at 8.
                                block.Variables[i].Value = Conversion.SelectBit( byteArray.Skip(byteIndex).First(), bitIndex<8?bitIndex:(bitIndex-8));
                                if(i < block.Variables.Count - 1)
                                {
                                    // After a run of bits, a following Word, Int or larger type
                                    // starts on the next even byte, assuming the run began on one.
                                    // For example, 3 bits at byte 0 end with bitIndex 2, so adding
                                    // 2 puts an Int at byte 2. Ten bits end with bitIndex 9 in
                                    // byte 1, so adding 1 also gives byte 2.
                                    if(block.Variables[i + 1].Type != VarType.Bit && block.Variables[i + 1].Type != VarType.Byte)
                                    {
                                        if(bitIndex < 8) // the previous Variables ended before 8th bit => Move 2 bytes
                                        {
                                            byteIndex += 2;
                                            bitIndex = 0;
                                        }
                                        else // the previous Variables ended at 8th or 16th bit => Move 1 byte; or other Multiple of 16
                                        {
                                            byteIndex += 1;
                                            bitIndex = 0;
                                        }
                                    }
                                    else if (block.Variables[i + 1].Type == VarType.Byte)
                                    {
                                        byteIndex ++;
                                        bitIndex = 0;
                                    }
                                    else // next Variables are also bit => increase Counter
                                    {
                                        // Eight bits fit in each byte: at bitIndex 8 the cursor
                                        // moves into the second byte, and at 16 it moves to the
                                        // byte after that while the bit count restarts at 0.
                                        bitIndex++;
                                        if(bitIndex == 8)// last bit processed
                                        {
                                            byteIndex ++;
                                        }
                                        else if (bitIndex >= 16)
                                        {
                                            byteIndex ++;
                                            bitIndex = 0;
                                        }
                                    }
                                }

                            }
                            break;
                        case VarType.Byte:
                            {
                                block.Variables[i].ResolvedType = DynamicTypes.Integer;
                                // The cast to short makes the boxed value an Int16 from 0 to 255.
                                block.Variables[i].Value = (short)byteArray.Skip(byteIndex).First();
                                if(i < block.Variables.Count - 1)
                                {
                                    // When a Byte or Bit follows, the cursor moves to the next
                                    // byte. Otherwise the next value is placed on the following
                                    // even byte: a Byte at 0 puts an Int at 2, and a Byte at 3
                                    // puts it at 4.
                                    if(block.Variables[i+1].Type == VarType.Byte || block.Variables[i+1].Type == VarType.Bit)
                                    {
                                        //next Variables is also byteType => "next Variables no need to skip bytes"
                                        byteIndex++;
                                        bitIndex = 0;
                                    }else if(byteIndex%2 == 0)
                                    {
                                        //skip 2 bytes
                                        byteIndex += 2;
                                    }else
                                    {
                                        byteIndex += 1;
                                    }

                                }
                            }
                            break;
                        case VarType.Word:
                            {
                                block.Variables[i].ResolvedType = DynamicTypes.Integer;
                                // Word is unsigned, so FF FF gives 65535. Near the end
                                // Take yields fewer bytes and BitConverter throws.
                                block.Variables[i].Value = BitConverter.IsLittleEndian

                                    ? (object)BitConverter.ToUInt16(byteArray.Skip(byteIndex).Take(2).Reverse().ToArray(), 0)
                                    : (object)BitConverter.ToUInt16(byteArray.Skip(byteIndex).Take(2).ToArray(), 0);
                                byteIndex += 2;
                            }
                            break;
                        case VarType.DWord:
                            {
                                block.Variables[i].ResolvedType = DynamicTypes.Integer;
                                // Same big-endian read as Word, over 4 bytes and unsigned, so FF
                                // FF FF FF gives 4294967295.
                                block.Variables[i].Value = BitConverter.IsLittleEndian
                            ? (object)BitConverter.ToUInt32(byteArray.Skip(byteIndex).Take(4).Reverse().ToArray(), 0)
                            : (object)BitConverter.ToUInt32(byteArray.Skip(byteIndex).Take(4).ToArray(), 0);
                                byteIndex += 4;
                            }
                            break;
                        case VarType.Int:
                            {
                                block.Variables[i].ResolvedType = DynamicTypes.Integer;
                                // Signed, so bytes FF FE give -2.
                                block.Variables[i].Value = BitConverter.IsLittleEndian
                                    ? (object)BitConverter.ToInt16(byteArray.Skip(byteIndex).Take(2).Reverse().ToArray(), 0)
                                    : (object)BitConverter.ToInt16(byteArray.Skip(byteIndex).Take(2).ToArray(), 0);
                                byteIndex += 2;
                            }
                            break;
                        case VarType.DInt:
                            {
                                block.Variables[i].ResolvedType = DynamicTypes.Integer;
                                // Signed 32-bit; for example, 00 00 01 00 gives 256.
                                block.Variables[i].Value = BitConverter.IsLittleEndian
                                    ? (object)BitConverter.ToInt32(byteArray.Skip(byteIndex).Take(4).Reverse().ToArray(), 0)
                                    : (object)BitConverter.ToInt32(byteArray.Skip(byteIndex).Take(4).ToArray(), 0);
                                byteIndex += 4;
                            }
                            break;
                        case VarType.Real:
                            {
                                block.Variables[i].ResolvedType = DynamicTypes.Double;
                                // IEEE 754 single precision, big-endian: 3F 80 00 00 gives 1.0.
                                // ResolvedType says Double, but the boxed value is a float.
                                block.Variables[i].Value = BitConverter.IsLittleEndian
                            ? (object)BitConverter.ToSingle(byteArray.Skip(byteIndex).Take(4).Reverse().ToArray(), 0)
                            : (object)BitConverter.ToSingle(byteArray.Skip(byteIndex).Take(4).ToArray(), 0);
                                byteIndex += 4;
                            }
                            break;
                        default:
                            // An unsupported VarType ends decoding through the catch below, just
                            // like a byte array that is too short.
                            throw new ArgumentOutOfRangeException();
                    }
                }
                catch(Exception e)
                {
                    logger.LogWarning("dataConnections-Configuration invalid. Number of bytes read does not match the specified Variables and Types");
                    logger.LogWarning("Exception Details:" + e);
                    // Decoding stops at the first failure. The failing variable and all later ones
                    // get no Value, so no value of an earlier call is sent as current.
                    for (var j = i; j < block.Variables.Count; j++)
                    {
                        block.Variables[j].Value = null;
                    }
                    break; // no return message because of missing informations;
                }
            }
        }

        /// <summary>
        /// Builds one JSON object from the mapping's items in order. A "$(*)" item on both sides
        /// copies every variable that has a Value, under its own name. Otherwise both sides go
        /// through GetMapping, and a value that resolves to null still adds the property, as JSON
        /// null. JObject.Add throws on a property name that is already present, such as a variable
        /// copied by "$(*)" and then mapped again by name.
        /// </summary>
        private JObject CreateMessage(Block block, Configuration.Mapping.Mapping mapping, long timestamp, string pluginName)
        {
            var jObj = new JObject();
            foreach (var messageItem in mapping.MessageItems)
            {
                if (messageItem.Name == Variables.Wildcard && messageItem.Value == Variables.Wildcard)
                {
                    // Add all variables without mapping
                    foreach (var variable in block.Variables)
                    {
                        if (variable.Value !=null)
                        {
                            jObj.Add(new JProperty(variable.Name, variable.Value));
                        }
                    }
                }
                else
                {

                    var key = GetMapping(messageItem.Name, block, timestamp, pluginName);
                    // variable not found in block and not a valid string -> continue
                    if (null == key) continue;

                    var val = GetMapping(messageItem.Value, block, timestamp, pluginName);
                    jObj.Add(new JProperty(key.ToString(), val));
                }
            }

            return jObj;
        }

        /// <summary>
        /// Maps the fixed placeholders to the plugin name, block display name or timestamp; any
        /// other string goes to GetMappingDynamically.
        /// </summary>
        private object GetMapping(string mappingValue, Block block, long timestamp, string pluginName)
        {
            switch (mappingValue)
            {
                case Variables.PluginName:
                    return pluginName;
                case Variables.DisplayName:
                    return block.DisplayName;
                case Variables.Timestamp:
                    {
                        // Unlike the Dynamic path in Translate, this returns the timestamp
                        // variable's decoded value as is: it is not converted to Int64, and a 0 is
                        // kept. Only a missing variable or a null Value falls back to the
                        // argument.
                        var timestampVariable = (from variable in block.Variables where variable.IsTimestamp select variable).FirstOrDefault();
                        return timestampVariable == null ? timestamp : timestampVariable.Value ?? timestamp;
                    }
                default:
                    //dynamic type
                    return GetMappingDynamically(mappingValue, block.Variables);
            }
        }

        /// <summary>
        /// Constants used by mapping XML file $(*) denotes a include all variables mapping
        /// </summary>
        private struct Variables
        {
            public const string PluginName = "$(PluginName)";
            public const string DisplayName = "$(DisplayName)";
            public const string Timestamp = "$(Timestamp)";
            public const string Wildcard = "$(*)";
        }
    }

}
