/*
 * xUnit tests that load the S7Net ingress plugin through IngressPluginFactory, feed it PLC memory
 * from DB<n>.txt files in a temporary folder, and collect the JSON messages it posts into a
 * BufferBlock. Block and Config write the data-connection, mapping and plugin settings files and
 * point Plc.MemoryDirectoryVariable at that folder. Start loads the plugin, records its state
 * changes and links it to the buffer. Receive drains the buffer until a condition holds, and
 * WaitForState polls the recorded states. One test calls Mapper.Translate directly, without the
 * plugin.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using S7.Net;
using Taltalin.Agent.Extensibility.Ingress.Application;
using Taltalin.Agent.Extensibility.Ingress.Application.Configuration;
using Taltalin.Agent.Extensibility.Ingress.Interface;
using Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Configuration.AppSettings;
using Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Configuration.Mapping;
using Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Translator;
using Xunit;

namespace S7Net.Tests
{
    public class S7NetHandlerTests : IDisposable
    {
        /// <summary>
        /// Default mapping item named Dynamic with the text line1;
        /// EachDynamicMappingSendsItsOwnChanges makes a copy with line2 for a second mapping.
        /// </summary>
        private const string DynamicMapping = @"<MessageItem name=""Dynamic"">line1</MessageItem>";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, which
        /// Dispose deletes.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("s7net").FullName;
        /// <summary>
        /// Every message the plugin posts lands here through the LinkTo in Start.
        /// </summary>
        private readonly BufferBlock<JObject> received = new BufferBlock<JObject>();
        /// <summary>
        /// State changes stored as 'state message' strings; a concurrent queue lets the handler add
        /// entries while WaitForState enumerates them.
        /// </summary>
        private readonly ConcurrentQueue<string> states = new ConcurrentQueue<string>();
        /// <summary>
        /// Stays null if a test never calls Start, hence the null-conditional in Dispose.
        /// </summary>
        private IIngressPlugin plugin;

        public void Dispose()
        {
            plugin?.Dispose();
            Directory.Delete(dir, true);
        }

        [Fact]
        public async Task ShippedExampleTurnsMemoryBytesIntoMessages()
        {
            var configs = Path.Combine(AppContext.BaseDirectory, "configs");
            // Copies the shipped memory file into the test folder and points the memory variable
            // there, so the shipped settings read a copy that the test can overwrite later.
            File.Copy(Path.Combine(configs, "configurations", "S7Net", "memory", "DB1.txt"), Path.Combine(dir, "DB1.txt"));
            Environment.SetEnvironmentVariable(Plc.MemoryDirectoryVariable, dir);
            // Passing a configuration path makes Start name the plugin S7Net, which the IngressKey
            // assertion below checks.
            await Start("$(LunaAppDataPath)configurations/S7Net/S7Net.xml", configs);

            // Seven messages are awaited, one per value in the dictionary below.
            var messages = await Receive(7);

            // ToDictionary throws on a duplicate key, so a key repeated among the seven messages
            // fails the test.
            var data = messages.ToDictionary(m => (string)m["Key"], m => m["Data"].ToString());
            Assert.Equal(new Dictionary<string, string>
            {
                ["Running"] = "True", ["Fault"] = "False", ["DoorOpen"] = "True", ["Mode"] = "2",
                ["Speed"] = "500", ["PartCount"] = "100000", ["Temperature"] = "50"
            }, data);
            Assert.All(messages, m => Assert.Equal("S7Net", (string)m["IngressKey"]));
            Assert.All(messages, m => Assert.Equal("machine1", (string)m["Id"]));
            await plugin.StopAsync();
            // Stopping the plugin must not end its block, which would end the agent's ingress multiplexer.
            Assert.False(plugin.Completion.IsCompleted);

            // New memory is written while the plugin is stopped; after the restart, only a message
            // with Mode 3 ends the wait, so any older messages are skipped.
            File.WriteAllText(Path.Combine(dir, "DB1.txt"), "05 03 01 F4 00 01 86 A0 42 48 00 00");
            await plugin.StartAsync();
            await Receive(ms => ms.Any(m => Key(m) == "Mode" && (int)m["Data"] == 3));
        }

        [Fact]
        public async Task OnlySendChangesOfTheBlockSuppressesRepeats()
        {
            // OnlySendChanges is set at block level only on block 1, and both variables set it to
            // false, so any suppression comes from the block setting.
            await Start(Config(
                Block(1, "00 07", 2, true, "<Variable><Name>Changes</Name><Type>Int</Type><OnlySendChanges>false</OnlySendChanges></Variable>") +
                Block(2, "00 07", 2, false, "<Variable><Name>Always</Name><Type>Int</Type><OnlySendChanges>false</OnlySendChanges></Variable>")));

            await Receive(ms => ms.Any(m => Key(m) == "Changes"));
            // Waits for three Always messages, which means at least three polls; none of them may
            // be Changes, because DB1 has not changed.
            Assert.DoesNotContain(await Receive(ms => ms.Count(m => Key(m) == "Always") == 3), m => Key(m) == "Changes");

            File.WriteAllText(Path.Combine(dir, "DB1.txt"), "00 08");
            // After DB1 changes, Changes is sent again; the wait ends at the first message batch
            // that ends in Changes, and its value must be 8.
            Assert.Equal(8, (int)(await Receive(ms => ms.Count > 0 && Key(ms.Last()) == "Changes")).Last()["Data"]);
        }

        [Fact]
        public async Task EachDynamicMappingSendsItsOwnChanges()
        {
            // The spliced text closes the first Mapping and opens a second one, so there are two
            // mappings, each with one Dynamic item.
            await Start(Config(Block(1, "00 07", 2, true, "<Variable><Name>Changes</Name><Type>Int</Type><OnlySendChanges>false</OnlySendChanges></Variable>"),
                DynamicMapping + "</MessageItems></Mapping><Mapping><Conditions /><MessageItems>" + DynamicMapping.Replace("line1", "line2")));

            // Both mappings send on the first read and again after the change, each with its own
            // Id from the item text.
            Assert.Equal(new[] { "line1 7", "line2 7" }, (await Receive(2)).Select(m => $"{m["Id"]} {m["Data"]}"));
            File.WriteAllText(Path.Combine(dir, "DB1.txt"), "00 08");
            Assert.Equal(new[] { "line1 8", "line2 8" }, (await Receive(2)).Select(m => $"{m["Id"]} {m["Data"]}"));
        }

        [Fact]
        public async Task FilterAndMathOperationApply()
        {
            // Speed is multiplied by 0.5, so the 250 asserted below is half the stored value; Mode
            // has a Greater-than-10 filter and is not sent.
            await Start(Config(Block(1, "01 F4 00 05", 4, false,
                "<Variable><Name>Speed</Name><Type>Int</Type><MathOperations><MathOperation><Operation>Multiply</Operation><Value>0.5</Value></MathOperation></MathOperations></Variable>" +
                "<Variable><Name>Mode</Name><Type>Int</Type><Filter><Comparer>Greater</Comparer><Value>10</Value></Filter></Variable>")));

            var message = Assert.Single(await Receive(1));
            Assert.Equal("Speed", (string)message["Key"]);
            Assert.Equal(250.0, (double)message["Data"]);
            // After a 300 ms pause (six polling periods of 50 ms), the buffer must still be empty.
            await Task.Delay(300);
            Assert.Equal(0, received.Count);
        }

        [Fact]
        public async Task ShortReadEndsDecodingAndMappedMessageKeepsTheGap()
        {
            // ByteCount 4 reads only the first four of the six bytes. Counter's Word fits, but
            // Total's four-byte DInt does not, so decoding stops there and Last is never reached.
            await Start(Config(Block(1, "FF FE 00 00 00 01", 4, false,
                    "<Variable><Name>Counter</Name><Type>Word</Type></Variable>" +
                    "<Variable><Name>Total</Name><Type>DInt</Type></Variable>" +
                    "<Variable><Name>Last</Name><Type>Int</Type></Variable>"),
                @"<MessageItem name=""Machine"">$(DisplayName)</MessageItem><MessageItem name=""counter"">$(Counter)</MessageItem><MessageItem name=""total"">$(Total)</MessageItem>"));

            var message = Assert.Single(await Receive(1));
            // The mapped message keeps total as null rather than dropping it, and $(DisplayName)
            // becomes the block's display name, Block1.
            Assert.Equal(JObject.Parse("{Machine:'Block1', counter:65534, total:null, IngressKey:'S7'}"), message, JToken.EqualityComparer);
        }

        [Fact]
        public void UnsignedValuesAndDataShorterThanTheVariablesOnALaterRead()
        {
            File.WriteAllText(Path.Combine(dir, "Mappings.xml"),
                $"<MappingConfig><Mappings><Mapping><Conditions /><MessageItems>{DynamicMapping}</MessageItems></Mapping></Mappings></MappingConfig>");
            // A hand-built mapper with no-op loggers, so Translate runs without the plugin or any
            // PLC memory.
            var mapper = new Mapper(new MappingConfig(), new MessageFilter(NullLogger<MessageFilter>.Instance), NullLogger<Mapper>.Instance);
            mapper.LoadConfig(Path.Combine(dir, "Mappings.xml"));
            var block = new Block
            {
                DisplayName = "Block1",
                Variables = new List<Variable>
                {
                    new Variable { Name = "Counter", Type = VarType.Word }, new Variable { Name = "Flag", Type = VarType.Bit },
                    new Variable { Name = "Total", Type = VarType.DWord }
                }
            };
            // Passed by ref and shared by both Translate calls below.
            List<JObject> lastSentMessages = null;
            string Sent(params byte[] bytes) =>
                string.Join(" ", mapper.Translate(bytes, block, 1, "S7", ref lastSentMessages).Select(m => $"{m["Key"]}={m["Data"]}"));

            // Eight bytes cover all three variables; the unsigned Word and DWord come out as 65534
            // and 4294967295, not as negative values.
            Assert.Equal("Counter=65534 Flag=True Total=4294967295", Sent(0xFF, 0xFE, 0x01, 0x00, 0xFF, 0xFF, 0xFF, 0xFF));
            // A later read of only two bytes yields just Counter; Flag and Total are left out.
            Assert.Equal("Counter=65533", Sent(0xFF, 0xFD));
        }

        [Fact]
        public async Task NoPlcAtTheAddressIsReported()
        {
            // A host name under the reserved .invalid top-level domain never resolves, so no PLC
            // is found.
            await Start(Config(Block(1, "00 01", 2, false, "<Variable><Name>A</Name><Type>Int</Type></Variable>"), ip: "plc.invalid"));

            // State strings have the form 'state message', so this matches an Error state whose
            // message mentions No PLC.
            await WaitForState(s => s.StartsWith("Error") && s.Contains("No PLC"));
            Assert.Equal(0, received.Count);
        }

        [Fact]
        public async Task BlockPastTheMemoryIsReportedAndReadAgain()
        {
            // ByteCount 4 over only two bytes of memory puts the block past the end of the memory.
            await Start(Config(Block(1, "00 01", 4, false, "<Variable><Name>A</Name><Type>Int</Type></Variable>")));

            await WaitForState(s => s.StartsWith("Error") && s.Contains("out of range"));
            Assert.Equal(0, received.Count);
            // Growing the memory to four bytes lets a later poll succeed without restarting the
            // plugin.
            File.WriteAllText(Path.Combine(dir, "DB1.txt"), "00 03 00 00");
            Assert.Equal(3, (int)(await Receive(1))[0]["Data"]);
        }

        /// <summary>
        /// Writes DB&lt;db&gt;.txt with the memory text and returns the block XML, which starts at
        /// byte 0 and polls every 50 ms.
        /// </summary>
        private string Block(int db, string memory, int byteCount, bool onlySendChanges, string variables)
        {
            File.WriteAllText(Path.Combine(dir, $"DB{db}.txt"), memory);
            return $@"<Block><DisplayName>Block{db}</DisplayName><S7MemoryType>DataBlock</S7MemoryType><S7MemoryAddress>{db}</S7MemoryAddress>
<StartByteAddress>0</StartByteAddress><ByteCount>{byteCount}</ByteCount><PollingTimeMs>50</PollingTimeMs>
<OnlySendChanges>{onlySendChanges.ToString().ToLower()}</OnlySendChanges><Variables>{variables}</Variables></Block>";
        }

        /// <summary>
        /// Returns the plugin settings path under the app-data placeholder; Start passes the test
        /// folder as the application configuration path when none is given.
        /// </summary>
        private string Config(string blocks, string messageItems = DynamicMapping, string ip = "127.0.0.1")
        {
            Environment.SetEnvironmentVariable(Plc.MemoryDirectoryVariable, dir);
            File.WriteAllText(Path.Combine(dir, "DataConnections.xml"), $"<DataConnectionsConfig><Blocks>{blocks}</Blocks></DataConnectionsConfig>");
            File.WriteAllText(Path.Combine(dir, "Mappings.xml"),
                $"<MappingConfig><Mappings><Mapping><Conditions /><MessageItems>{messageItems}</MessageItems></Mapping></Mappings></MappingConfig>");
            File.WriteAllText(Path.Combine(dir, "S7.xml"), $@"<S7NetConfiguration>
<Mappings><FilePath>$(LunaAppDataPath)</FilePath><FileName>Mappings.xml</FileName></Mappings>
<Plc><IpAddress>{ip}</IpAddress><Rack>0</Rack><Slot>1</Slot><Cpu>S71200</Cpu></Plc>
<DataConnections><FilePath>$(LunaAppDataPath)</FilePath><FileName>DataConnections.xml</FileName></DataConnections>
</S7NetConfiguration>");
            return "$(LunaAppDataPath)S7.xml";
        }

        private async Task Start(string configurationFile, string applicationConfigurationPath = null)
        {
            // The name depends only on whether a configuration path is given: the shipped example
            // runs as S7Net, the generated configs as S7, and messages carry the name as
            // IngressKey.
            var name = applicationConfigurationPath == null ? "S7" : "S7Net";
            plugin = new IngressPluginFactory().Load(new IngressPlugins
            {
                new IngressPlugin
                {
                    Name = name,
                    FilePath = "$(RuntimePath)Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.dll",
                    TypeName = "Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.S7NetHandlerTpl",
                    ConfigurationFile = configurationFile
                }
            }, CancellationToken.None, false, applicationConfigurationPath ?? dir, dir).Single();
            // Subscribed before StartAsync so that states raised during start are recorded.
            plugin.StateChanged += (state, message) => states.Enqueue($"{state} {message}");
            plugin.LinkTo(received);
            await plugin.StartAsync();
        }

        private static string Key(JObject message) => (string)message["Key"];

        private Task<List<JObject>> Receive(int count) => Receive(ms => ms.Count == count);

        /// <summary>
        /// The condition is checked before each receive, so a condition already true on an empty
        /// list returns at once. Each missing message waits up to 5 s, and ReceiveAsync throws
        /// TimeoutException on expiry, which fails the test.
        /// </summary>
        private async Task<List<JObject>> Receive(Func<List<JObject>, bool> done)
        {
            var messages = new List<JObject>();
            while (!done(messages))
            {
                messages.Add(await received.ReceiveAsync(TimeSpan.FromSeconds(5)));
            }

            return messages;
        }

        private async Task WaitForState(Func<string, bool> match)
        {
            // Up to 50 checks 100 ms apart (about 5 s), followed by an assertion, so a timeout
            // fails with the recorded states shown.
            for (var i = 0; i < 50 && !states.Any(match); i++)
            {
                await Task.Delay(100);
            }

            Assert.Contains(states, s => match(s));
        }
    }
}
