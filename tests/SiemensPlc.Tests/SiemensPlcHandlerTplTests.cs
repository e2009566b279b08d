/*
 * xUnit tests of the SiemensPlc ingress plugin, loaded through IngressPluginFactory from a
 * settings file whose blocks each test supplies. PluginRun owns a temporary folder holding a
 * device text file, a mapping that passes every value through under its own name, and the settings
 * file. PluginRun also records every state change and passes on the plugin's messages. The plugin
 * polls the device file, whose lines describe PLC operands, NC variables and alarms. Tests start
 * the plugin and await messages, then rewrite or delete the device file to check restarts, changes
 * and recovery.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Newtonsoft.Json.Linq;
using Taltalin.Agent.Extensibility.CommonPluginHelpers;
using Taltalin.Agent.Extensibility.Ingress.Application;
using Taltalin.Agent.Extensibility.Ingress.Application.Configuration;
using Taltalin.Agent.Extensibility.Ingress.Interface;
using Xunit;

namespace SiemensPlc.Tests
{
    /// <summary>
    /// A SiemensPlc plugin created by the agent's factory from a settings file, over a device file
    /// of the AGLink stand-in, all in a folder of its own.
    /// </summary>
    internal sealed class PluginRun : IDisposable
    {
        /// <summary>
        /// A new GUID per instance gives each run its own folder; Dispose deletes it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "SiemensPlcTests", Guid.NewGuid().ToString("N"));
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        /// <summary>
        /// Filled by the StateChanged handler; every access locks the list.
        /// </summary>
        public readonly List<PluginStates> States = new List<PluginStates>();
        public readonly IIngressPlugin Plugin;

        public PluginRun(string device, string blocks)
        {
            Directory.CreateDirectory(folder);
            // A null device leaves the file missing, which lets a test start the plugin without a
            // device.
            if (device != null)
                WriteDevice(device);
            // One item named $(*) with value $(*), after which the tests read each value by its
            // variable's name.
            File.WriteAllText(Path.Combine(folder, "mappings.xml"),
                "<MappingConfig><Mappings><Mapping><MessageItems><MessageItem name=\"$(*)\">$(*)</MessageItem></MessageItems></Mapping></Mappings></MappingConfig>");
            File.WriteAllText(Path.Combine(folder, "settings.xml"),
                "<SiemensPlcConfig><Logger><LogLevel>Debug</LogLevel></Logger>" +
                "<Mappings><FilePath>$(LunaAppDataPath)</FilePath><FileName>mappings.xml</FileName></Mappings>" +
                "<Operationsettings><AGLinkConfigFilePath>$(LunaAppDataPath)device.txt</AGLinkConfigFilePath></Operationsettings>" +
                blocks + "</SiemensPlcConfig>");
            Plugin = new IngressPluginFactory().Load(new IngressPlugins
            {
                new IngressPlugin
                {
                    Name = "SiemensPlc",
                    FilePath = "$(RuntimePath)Taltalin.Agent.Extensibility.Ingress.Plugins.SiemensPlc.dll",
                    TypeName = "Taltalin.Agent.Extensibility.Ingress.Plugins.SiemensPlc.SiemensPlcHandlerTpl",
                    ConfigurationFile = "$(LunaAppDataPath)settings.xml"
                }
            }, cancellation.Token, false, folder, folder).Single();
            // Subscribed after Load but before any StartAsync, so start states are recorded.
            Plugin.StateChanged += (state, message) => { lock (States) States.Add(state); };
        }

        public string DevicePath => Path.Combine(folder, "device.txt");

        /// <summary>
        /// Replaces the device file in one step, so a poll never reads it half written.
        /// </summary>
        public void WriteDevice(string device)
        {
            File.WriteAllText(DevicePath + ".tmp", device);
            // The move overwrites any existing file and also recreates the file after it was
            // deleted, as LostDevice_ReportsError_AndRecovers does.
            File.Move(DevicePath + ".tmp", DevicePath, true);
        }

        /// <summary>
        /// Throws TimeoutException if no message arrives within 5 s.
        /// </summary>
        public Task<JObject> Receive() => Plugin.ReceiveAsync(TimeSpan.FromSeconds(5));

        /// <summary>
        /// Returns default(PluginStates) when no state has been recorded yet.
        /// </summary>
        public PluginStates LastState { get { lock (States) return States.LastOrDefault(); } }

        public void Cancel() => cancellation.Cancel();

        public void Dispose()
        {
            // The token is cancelled before the plugin is disposed and its folder deleted.
            cancellation.Cancel();
            Plugin.Dispose();
            Directory.Delete(folder, true);
        }
    }

    public class SiemensPlcHandlerTplTests
    {
        /// <summary>
        /// Data-area operand in DB 1; more adds elements such as BitNr or IsReal.
        /// </summary>
        private static string PlcData(string name, string type, int offset, string more = "") =>
            $"<PLCData><Name>{name}</Name><OpArea>AREA_DATA</OpArea><OpType>{type}</OpType><DBNr>1</DBNr><Offset>{offset}</Offset>{more}</PLCData>";

        /// <summary>
        /// NC DDE variable at row 1; the tests give column the same index as the variable's device
        /// line.
        /// </summary>
        private static string NcDde(string name, int column, string format, int length) =>
            $"<NCKData><Name>{name}</Name><Area>NC_DDE</Area><Block>DDEConnection</Block><Row>1</Row><Column>{column}</Column><DDEVarType>{format}</DDEVarType><BufferLength>{length}</BufferLength></NCKData>";

        private static async Task WaitFor(Func<bool> condition)
        {
            // Up to 50 checks 100 ms apart, followed by a final assertion.
            for (var i = 0; i < 50 && !condition(); i++)
                await Task.Delay(100);
            Assert.True(condition());
        }

        [Fact]
        public async Task PlcOperands_AreReadByTheirType_AndUnknownOnesLeftOut()
        {
            // The PLC lines match the operands by offset (0, 1, 2, 4, 8), but no line exists for
            // offset 20; the last line belongs to the counter area.
            using var run = new PluginRun("PLC 3 1 0 8\nPLC 3 1 1 200\nPLC 3 1 2 1234\nPLC 3 1 4 100000\nPLC 3 1 8 21.5f\nPLC 5 0 3 42",
                "<PLCDataBlocks><PLCDataBlock><PollingIntervalMilliseconds>100</PollingIntervalMilliseconds><PLCDataList>" +
                PlcData("Bit", "TYP_BIT", 0, "<BitNr>3</BitNr>") + PlcData("Byte", "TYP_BYTE", 1) + PlcData("Word", "TYP_WORD", 2) +
                PlcData("DWord", "TYP_DWORD", 4) + PlcData("Real", "TYP_DWORD", 8, "<IsReal>true</IsReal>") + PlcData("Missing", "TYP_WORD", 20) +
                "<PLCData><Name>Counter</Name><OpArea>AREA_COUNTER</OpArea><OpType>TYP_COUNTER</OpType><Offset>3</Offset></PLCData>" +
                "</PLCDataList></PLCDataBlock></PLCDataBlocks>");

            await run.Plugin.StartAsync();
            var message = await run.Receive();

            Assert.True((bool)message["Bit"]);
            Assert.Equal(200, (int)message["Byte"]);
            Assert.Equal(1234, (int)message["Word"]);
            Assert.Equal(100000, (long)message["DWord"]);
            Assert.Equal(21.5, (double)message["Real"]);
            // Missing has no device line, so it is absent from the message rather than zero.
            Assert.Null(message["Missing"]);
            Assert.Equal(42, (int)message["Counter"]);
            Assert.Equal("SiemensPlc", (string)message["IngressKey"]);

            // Once stopped, the last state must be Stopped; the device is then rewritten, and the
            // restart must pick up the new Byte value.
            await run.Plugin.StopAsync();
            Assert.Equal(PluginStates.Stopped, run.LastState);

            run.WriteDevice("PLC 3 1 1 201");
            await run.Plugin.StartAsync();
            // Messages from before the new file took effect are skipped; each Receive still times
            // out after 5 s.
            while ((int?)(await run.Receive())["Byte"] != 201) { }
        }

        [Fact]
        public async Task NcVariables_AreConvertedByTheirFormat()
        {
            // Tuple fields are name, format, buffer length and device text; the array index
            // becomes the column in both the device line and the NCKData.
            var variables = new[]
            {
                ("Flag", "DATA_TYPE_BOOLEAN", 1, "1"), ("Program", "DATA_TYPE_STRING", 16, "Part1"), ("Tool", "DATA_TYPE_UNSIGNED_BYTE", 1, "200"),
                ("Offset", "DATA_FORMAT_CHAR", 1, "-5"), ("Override", "DATA_FORMAT_SHORT", 2, "-300"), ("Speed", "DATA_TYPE_UNSIGNED2_BYTE", 2, "65000"),
                ("Counter", "DATA_FORMAT_LONG", 4, "-70000"), ("Cycles", "DATA_TYPE_UNSIGNED4_BYTE", 4, "4000000000"), ("Feed", "DATA_TYPE_REAL", 4, "2.5")
            };
            using var run = new PluginRun(
                string.Concat(variables.Select((v, i) => $"NC NC_DDE DDEConnection 0 1 {i} {v.Item2} {v.Item4}\n")) +
                "NC NC_REAL Axis 1 1 1 DATA_FORMAT_DOUBLE 1234.5678\nNCDDE /Channel/feed 500.5",
                "<NCKDataBlocks><NCKDataBlock><PollingIntervalMilliseconds>100</PollingIntervalMilliseconds><NCKDataList>" +
                string.Concat(variables.Select((v, i) => NcDde(v.Item1, i, v.Item2, v.Item3))) +
                "<NCKData><Name>Position</Name><Area>NC_REAL</Area><Block>Axis</Block><Unit>1</Unit><Row>1</Row><Column>1</Column></NCKData>" +
                "</NCKDataList></NCKDataBlock></NCKDataBlocks>" +
                "<NCDDEDataBlocks><NCDDEDataBlock><PollingIntervalMilliseconds>100</PollingIntervalMilliseconds><NCDDEDataList>" +
                "<NCDDEData><ItemName>/Channel/feed</ItemName><IsReal>true</IsReal></NCDDEData></NCDDEDataList></NCDDEDataBlock></NCDDEDataBlocks>");

            await run.Plugin.StartAsync();
            var message = await run.Receive();
            // The NCK block and the DDE block arrive as two messages, merged here into one object,
            // so their order does not matter.
            message.Merge(await run.Receive());

            Assert.True((bool)message["Flag"]);
            // Except for Flag, each value's string form equals its device text, so signed,
            // unsigned and real formats keep their range, e.g. -300, 65000 and 4000000000.
            Assert.All(variables.Skip(1), v => Assert.Equal(v.Item4, (string)message[v.Item1]));
            Assert.Equal(1234.5678, (double)message["Position"]);
            Assert.Equal(500.5, (double)message["/Channel/feed"]);
        }

        [Fact]
        public async Task Alarms_WithFilltexts_AreSentOnceUntilTheyChange()
        {
            // Kept as a constant so that the rewritten device file carries this alarm unchanged.
            const string plcAlarm = "PLCALARM 6 7 700100 2025-01-01T08:00:00Z 1 0 1 1=DoorOpen\n";
            using var run = new PluginRun(plcAlarm + "NCALARM 3 21612 2025-01-01T08:00:05Z 1 0 1 2=X1 3=1",
                "<PLCAlarmBlocks><PLCAlarmBlock><PollingIntervalMilliseconds>100</PollingIntervalMilliseconds><PLCAlarmType>SFB</PLCAlarmType></PLCAlarmBlock></PLCAlarmBlocks>" +
                "<NCKAlarmBlock><PollingIntervalMilliseconds>100</PollingIntervalMilliseconds><ExtendedInfo>true</ExtendedInfo></NCKAlarmBlock>");

            await run.Plugin.StartAsync();
            var alarms = new[] { await run.Receive(), await run.Receive() };
            var plc = alarms.Single(a => (string)a["AlarmType"] == "SFB");
            var nc = alarms.Single(a => (string)a["AlarmType"] == "NCK");

            Assert.Equal(700100, (int)plc["AlarmNumber"]);
            Assert.Equal(1735718400000, (long)plc["Timestamp"]);
            Assert.Equal("General String", (string)plc["Filltexts"][0]["Type"]);
            Assert.Equal("DoorOpen", (string)plc["Filltexts"][0]["Text"]);
            Assert.Equal("Axis/Spindle", (string)nc["Filltexts"][0]["Type"]);
            Assert.Equal("X1", (string)nc["Filltexts"][0]["Text"]);
            Assert.Equal("Channel", (string)nc["Filltexts"][1]["Type"]);

            // The pause lets further polls see the unchanged alarms; afterwards only one field of
            // the NC line changes, so the next message must be that NC alarm, now acknowledged,
            // and not a repeat of the PLC alarm.
            await Task.Delay(300);
            run.WriteDevice(plcAlarm + "NCALARM 3 21612 2025-01-01T08:00:05Z 1 1 1 2=X1 3=1");
            var acknowledged = await run.Receive();

            Assert.Equal("NCK", (string)acknowledged["AlarmType"]);
            Assert.Equal(1, (int)acknowledged["AckState"]);
        }

        [Fact]
        public async Task Start_WithoutDevice_ReportsErrorAndStillCompletesOnCancel()
        {
            using var run = new PluginRun(null,
                "<NCKAlarmBlock><PollingIntervalMilliseconds>100</PollingIntervalMilliseconds></NCKAlarmBlock>");

            // Without the device file, StartAsync fails with IOException and the last reported
            // state is Error.
            await Assert.ThrowsAsync<IOException>(() => run.Plugin.StartAsync());
            Assert.Equal(PluginStates.Error, run.LastState);

            run.Cancel();
            // Cancelling the token must still complete the block; a TimeoutException from
            // WaitAsync after 5 s would fail this assertion.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run.Plugin.Completion.WaitAsync(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public async Task LostDevice_ReportsError_AndRecovers()
        {
            using var run = new PluginRun("PLC 3 1 2 1234",
                "<PLCDataBlocks><PLCDataBlock><PollingIntervalMilliseconds>100</PollingIntervalMilliseconds><PLCDataList>" +
                PlcData("Word", "TYP_WORD", 2) + "</PLCDataList></PLCDataBlock></PLCDataBlocks>");
            await run.Plugin.StartAsync();
            await run.Receive();

            // Deleting the device file makes polling report Error; writing the file again must
            // bring Operational back without a restart.
            File.Delete(run.DevicePath);
            await WaitFor(() => run.LastState == PluginStates.Error);
            run.WriteDevice("PLC 3 1 2 1234");
            await WaitFor(() => run.LastState == PluginStates.Operational);
        }
    }
}
