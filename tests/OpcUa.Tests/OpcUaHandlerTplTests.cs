/*
 * Runs the OPC UA ingress plugin end to end and checks the JSON messages it produces. Each test
 * that starts the plugin first copies the example configuration into its own temporary folder and
 * may edit the settings or the address-space JSON. It then loads and starts the plugin through the
 * agent's factory, edits the address-space file while the plugin runs to change values or add
 * events, and reads messages until one matches. Two tests call DataItemTranslator directly with
 * hand-built DataValues and need no running plugin. The temporary folder, the recorded states and
 * the started plugin are per-test fields, released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Newtonsoft.Json.Linq;
using Opc.Ua;
using Taltalin.Agent.Extensibility.CommonPluginHelpers;
using Taltalin.Agent.Extensibility.Ingress.Plugins.OpcUa;
using Taltalin.Agent.Extensibility.Ingress.Application;
using Taltalin.Agent.Extensibility.Ingress.Application.Configuration;
using Taltalin.Agent.Extensibility.Ingress.Interface;
using Xunit;

namespace OpcUa.Tests
{
    /// <summary>
    /// Runs the plugin from the shipped example settings against the stand-in server.
    /// </summary>
    public class OpcUaHandlerTplTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so every test gets a fresh
        /// temporary folder and starts with no copied files.
        /// </summary>
        private readonly string directory = Directory.CreateTempSubdirectory("opcua").FullName;
        /// <summary>
        /// Filled by the StateChanged handler in the order the plugin raises states, so
        /// NoEndpointReportsError can compare the whole sequence.
        /// </summary>
        private readonly List<PluginStates> states = new List<PluginStates>();
        private IIngressPlugin plugin;

        /// <summary>
        /// StartAsync copies AddressSpace.json here and publishes this path in an environment
        /// variable. Rewriting this file while the plugin runs is how the tests change the values
        /// it reads.
        /// </summary>
        private string AddressSpace => Path.Combine(directory, "configurations", "OpcUa", "AddressSpace.json");

        public void Dispose()
        {
            // The plugin is null in a test that only calls Translate, and also when StartAsync
            // fails before Load returns.
            plugin?.Dispose();
            // The recursive delete removes the copied configuration and the logs folder that the
            // factory was given.
            Directory.Delete(directory, true);
        }

        [Fact]
        public async Task ValueChangeBecomesMessage()
        {
            await StartAsync();
            // Replaces every occurrence of the text 21.5, which is the example's starting
            // temperature, with 23.25.
            Edit(AddressSpace, text => text.Replace("21.5", "23.25"));

            // Messages that still carry the old value are read and dropped until one reports
            // 23.25.
            var message = await NextAsync(m => m.Value<double?>("Temperature") == 23.25);
            Assert.Equal("OpcUa", message.Value<string>("IngressKey"));
            Assert.Equal("Machine1.Temperature", message.Value<string>("StartNodeId"));
            Assert.Equal("Good", message.Value<string>("StatusCode"));
        }

        [Fact]
        public async Task ArrayBecomesIndexedPoints()
        {
            await StartAsync();

            // Each array element arrives as its own point, named after the variable with an
            // underscore and the element index.
            Assert.Equal(10.0, (await NextAsync(m => m["AxisPositions_0"] != null)).Value<double>("AxisPositions_0"));
            Assert.Equal(20.5, (await NextAsync(m => m["AxisPositions_1"] != null)).Value<double>("AxisPositions_1"));
            Assert.Equal(30.25, (await NextAsync(m => m["AxisPositions_2"] != null)).Value<double>("AxisPositions_2"));
        }

        [Fact]
        public async Task AggregationWindowYieldsOneAggregate()
        {
            // The example aggregates Machine1.SpindleSpeed (1200 at start) as the average of 3 values.
            await StartAsync();
            // The pauses let each edited value be published on its own at the 100 ms publishing
            // interval set by StartAsync, so the aggregation window sees three distinct values.
            await Task.Delay(500);
            Edit(AddressSpace, text => text.Replace("1200", "1300"));
            await Task.Delay(500);
            Edit(AddressSpace, text => text.Replace("1300", "1500"));

            var messages = new List<JObject>();
            var aggregate = await NextAsync(m => m["SpindleSpeedAverage"] != null, messages);
            // The average of 1200, 1300 and 1500 is 4000 / 3 = 1333.33, compared to 2 decimal
            // places.
            Assert.Equal(1333.33, aggregate.Value<double>("SpindleSpeedAverage"), 2);
            // Of all messages received up to and including the aggregate, only one mentions
            // SpindleSpeed, so the raw samples are not forwarded on their own.
            Assert.Single(messages, m => m.ToString().Contains("SpindleSpeed"));
        }

        [Fact]
        public async Task AddedEventBecomesMessageWithSelectClauseFields()
        {
            await StartAsync();
            // Inserts the new event as the first entry of the Events array, with a comma before
            // the existing entries. The event has Message, Severity and Time fields.
            Edit(AddressSpace, text => text.Replace("\"Events\": [", "\"Events\": [ { \"Notifier\": \"i=2253\", \"Fields\": { " +
                "\"Message\": { \"DataType\": \"LocalizedText\", \"Value\": \"Tool broken\" }, \"Severity\": { \"DataType\": \"UInt16\", \"Value\": 900 }, " +
                "\"Time\": { \"DataType\": \"DateTime\", \"Value\": \"2025-03-04T05:06:07Z\" } } },"));

            var message = await NextAsync(m => m["Message"] != null);
            Assert.Equal("Tool broken", message.Value<string>("Message"));
            Assert.Equal(900, message.Value<int>("Severity"));
            // SourceName is not among the added fields, and the key is absent from the message
            // rather than present with a null value.
            Assert.Null(message["SourceName"]);
            Assert.Equal("OpcUa", message.Value<string>("IngressKey"));
            // Timestamp is taken from the event's Time field and given as UTC epoch milliseconds.
            Assert.Equal(new DateTimeOffset(2025, 3, 4, 5, 6, 7, TimeSpan.Zero).ToUnixTimeMilliseconds(), message.Value<long>("Timestamp"));
            // StartNodeId holds the identifier part of the notifier i=2253.
            Assert.Equal("2253", message.Value<string>("StartNodeId"));
        }

        [Fact]
        public void NullValueIsSkippedAndNamesKeepANonTrailingHandle()
        {
            // A bad value without data, then a good one, in one notification.
            var points = Translate("Pressure", 1, (null, BuiltInType.Double), (4.5, BuiltInType.Double));
            Assert.Equal(4.5, Assert.Single(points).Single(p => p.Name == "Pressure").Value);

            // The handle 3 is followed by the element index, 1 by more digits.
            Assert.Equal(new[] { "Pump 3_0", "Pump 3_1" }, Translate("Pump 3", 3, (new[] { 1.0, 2.0 }, BuiltInType.Double)).Select(p => p[0].Name));
            Assert.Equal("Line 12", Translate("Line 12", 1, (7.0, BuiltInType.Double))[0][0].Name);
        }

        [Fact]
        public async Task DateTimesBecomeUtcEpochMillisecondsInAnyTimeZone()
        {
            // TZ affects the whole process, so the old value is saved here and restored in
            // finally.
            var zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
            // Clears the cached local zone so that TimeZoneInfo reads TZ again and the test really
            // runs in a non-UTC zone.
            TimeZoneInfo.ClearCachedData();
            try
            {
                // A UTC-kind value, so the expected milliseconds do not depend on the local zone.
                var value = new DateTime(2025, 5, 6, 7, 8, 9, 123, DateTimeKind.Utc);
                var data = Translate("LastService", 1, (value, BuiltInType.DateTime))[0].Single(p => p.Name == "Data");
                Assert.Equal(new DateTimeOffset(value).ToUnixTimeMilliseconds(), data.Value);
                // The resolved type marks the number as a date in milliseconds rather than a plain
                // integer.
                Assert.Equal(DynamicTypes.DateTimeMilliseconds, data.ResolveType);

                await StartAsync();
                Edit(AddressSpace, text => text.Replace("\"Events\": [", "\"Events\": [ { \"Notifier\": \"i=2253\", \"Fields\": { " +
                    "\"Message\": { \"DataType\": \"LocalizedText\", \"Value\": \"Tool worn\" }, " +
                    "\"Time\": { \"DataType\": \"DateTime\", \"Value\": \"2025-03-04T05:06:07.890Z\" } } },"));

                var message = await NextAsync(m => m["Message"] != null);
                var expected = new DateTimeOffset(2025, 3, 4, 5, 6, 7, 890, TimeSpan.Zero).ToUnixTimeMilliseconds();
                Assert.Equal(expected, message.Value<long>("Timestamp"));
                // Both the message Timestamp and the event's own Time field keep the 890
                // milliseconds, in UTC.
                Assert.Equal(expected, message.Value<long>("Time"));
            }
            finally
            {
                // A null zone removes the variable again, which restores the state before the test
                // even when an assertion failed.
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public async Task RegexesNameVariableAndNodeId()
        {
            // The settings' empty regex elements get patterns. Temp\w{4} cuts "Temperature" to
            // "Temperat" (Temp plus the four word characters "erat"), and ^\w+ stops at the dot in
            // "Machine1.Temperature", leaving "Machine1".
            await StartAsync(settings => settings
                .Replace("<VariableNameRegex></VariableNameRegex>", @"<VariableNameRegex>Temp\w{4}</VariableNameRegex>")
                .Replace("<NodeIdRegex></NodeIdRegex>", @"<NodeIdRegex>^\w+</NodeIdRegex>"));

            var message = await NextAsync(m => m["Temperat"] != null);
            Assert.Equal(21.5, message.Value<double>("Temperat"));
            Assert.Equal("Machine1", message.Value<string>("StartNodeId"));
        }

        [Fact]
        public async Task UnsupportedTypeIsSkipped()
        {
            // Turns the Double temperature into a Guid before start, a type the plugin does not
            // translate.
            await StartAsync(addressSpace: text => text.Replace("\"Double\", \"Value\": 21.5", "\"Guid\", \"Value\": \"0c5e2e62-2bd1-4f0e-9d3c-55c5d3b0e5a1\""));

            var messages = new List<JObject>();
            // Collects every message up to the first one with Running and checks that none carried
            // Temperature.
            await NextAsync(m => m["Running"] != null, messages);
            Assert.DoesNotContain(messages, m => m["Temperature"] != null);
        }

        [Fact]
        public async Task NoEndpointReportsError()
        {
            // No server listens on port 4841, so StartAsync throws.
            await Assert.ThrowsAnyAsync<Exception>(() => StartAsync(settings => settings.Replace("localhost:4840", "localhost:4841")));

            // The plugin reports exactly Initializing and then Error, with no other state in
            // between.
            Assert.Equal(new[] { PluginStates.Initializing, PluginStates.Error }, states);
        }

        /// <summary>
        /// Copies the shipped example configuration with a short publishing interval, applies the
        /// edits and starts the plugin through the agent's factory.
        /// </summary>
        private async Task StartAsync(Func<string, string> settings = null, Func<string, string> addressSpace = null)
        {
            // CreateDirectory also creates the missing parent folders under the temporary folder.
            var target = Directory.CreateDirectory(Path.Combine(directory, "configurations", "OpcUa")).FullName;
            // The example configuration is read from the configs folder beside the test assembly.
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "configs", "configurations", "OpcUa")))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            }

            // Edit does nothing when the function is null, so the default arguments leave the
            // copied files unchanged.
            Edit(Path.Combine(target, "OpcUa.xml"), settings);
            Edit(AddressSpace, addressSpace);
            // A shorter publishing interval lets changes reach ReceiveAsync well within its 10
            // second timeout.
            Edit(Path.Combine(target, "Subscriptions.xml"), text => text.Replace("<PublishingInterval>1000<", "<PublishingInterval>100<"));
            Environment.SetEnvironmentVariable("OPCUA_STANDIN_ADDRESS_SPACE", AddressSpace);

            // The factory gets the temporary folder and a logs folder below it. [0] takes the
            // single plugin described in the list.
            plugin = new IngressPluginFactory().Load(new IngressPlugins
            {
                new IngressPlugin
                {
                    Name = "OpcUa",
                    FilePath = "$(RuntimePath)Taltalin.Agent.Extensibility.Ingress.Plugins.OpcUa.dll",
                    TypeName = "Taltalin.Agent.Extensibility.Ingress.Plugins.OpcUa.OpcUaHandlerTpl",
                    ConfigurationFile = "$(LunaAppDataPath)configurations/OpcUa/OpcUa.xml"
                }
            }, CancellationToken.None, false, directory, Path.Combine(directory, "logs"))[0];
            // The handler is attached before StartAsync, so Initializing is recorded as well.
            plugin.StateChanged += (state, message) => states.Add(state);
            await plugin.StartAsync();
        }

        /// <summary>
        /// Translates values queued for one monitored item into its groups of data points.
        /// </summary>
        private static List<List<DataObject>> Translate(string displayName, uint clientHandle, params (object Value, BuiltInType Type)[] values)
        {
            List<DataObject> reference = null;
            // The value rank is 1 for arrays and -1 for scalars. Source and server timestamps are
            // the current UTC time.
            var dataValues = values.Select(v => new DataValue(new Variant(v.Value, new TypeInfo(v.Type, v.Value is Array ? 1 : -1)),
                new StatusCode(v.Value == null ? 0x80000000 : 0), DateTime.UtcNow, DateTime.UtcNow)).ToList();
            // The reference list starts as null and is passed by ref. The other optional
            // collaborators are null, as in a plain call without aggregation.
            return DataItemTranslator.TranslateToDataObjects(new OpcUaMonitoredItem(displayName, clientHandle, "Machine1." + displayName, dataValues),
                null, ref reference, null, null);
        }

        private static void Edit(string path, Func<string, string> edit)
        {
            if (edit != null)
            {
                // Reads the whole file, applies the edit and writes the result back over the file.
                File.WriteAllText(path, edit(File.ReadAllText(path)));
            }
        }

        /// <summary>
        /// Receives messages until one matches, collecting all received in <paramref name="received"/>.
        /// </summary>
        private async Task<JObject> NextAsync(Func<JObject, bool> match, List<JObject> received = null)
        {
            // The loop ends only on a match or when ReceiveAsync fails, for example on its 10
            // second timeout.
            while (true)
            {
                var message = await plugin.ReceiveAsync(TimeSpan.FromSeconds(10));
                received?.Add(message);
                if (match(message))
                {
                    return message;
                }
            }
        }
    }
}
