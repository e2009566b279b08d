/*
 * Polls a Siemens PLC and NC through AGLink and feeds values and alarms into the plugin's output
 * block as JSON messages. StartAsync opens a PLC connection and an NC connection, each only if
 * some configured block needs it, then registers one polling task per block through Poll. Each
 * block gets a read action, built once by ReadPlc, ReadNc, ReadNcDde or ReadAlarms, that reads and
 * posts either mapped data objects or alarm messages. All tasks share the connection handles and
 * one plugin state; SetState changes that state under a lock and reports it only when it differs.
 * StopAsync cancels the tasks, waits for them and disconnects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Accon.AGLink.AGL4;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Taltalin.Agent.Extensibility.CommonPluginHelpers;
using Taltalin.Agent.Extensibility.CommonPluginHelpers.Mapper;
using Taltalin.Agent.Extensibility.CommonPluginHelpers.Mapper.Mapping;
using Taltalin.Agent.Extensibility.Ingress.Interface;
using Taltalin.Agent.Extensibility.Ingress.Plugins.SiemensPlc.AppSettings;
using Taltalin.Agent.Infrastructure.Logging;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.SiemensPlc
{
    /// <summary>
    /// Ingress plugin for a Siemens PLC/NC read through AGLink: polls each configured block at its
    /// interval and posts the values, mapped by the plugin's mapping file, and the new alarms as
    /// messages stamped with the plugin name as IngressKey.
    /// </summary>
    public class SiemensPlcHandlerTpl : IngressPluginSourceBlock, IIngressPlugin
    {
        private readonly CancellationToken cancellationToken;
        private readonly ISiemensPlcConfig config;
        private readonly string aglinkConfigFilePath;
        private readonly Serilog.Core.Logger serilogger;
        private readonly ServiceProvider serviceProvider;
        private readonly ILogger logger;
        private readonly IMapper mapper;
        private readonly List<Task> pollingTasks = new List<Task>();
        private readonly object stateLock = new object();
        /// <summary>
        /// Shared by all polling tasks, so a failure in one block and a success in another switch
        /// it back and forth.
        /// </summary>
        private PluginStates state = PluginStates.Initializing;
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// AGLink connection handles; 0 means not connected, and StopAsync checks for it before
        /// disconnecting.
        /// </summary>
        private int plcConnection;
        private int nckConnection;
        private bool disposed;

        public SiemensPlcHandlerTpl(string name, string configurationFile, CancellationToken cancellationToken,
            bool offline, string applicationConfigurationPath, string logsDirectory)
            : base(cancellationToken)
        {
            Name = name;
            this.cancellationToken = cancellationToken;
            config = CommonPluginHelper.LoadConfig<ISiemensPlcConfig, SiemensPlcConfig>(
                CommonPluginHelper.SubstituteSpecialPath(configurationFile, applicationConfigurationPath));

            var logFilePath = Path.GetFullPath(Path.Combine(logsDirectory, Name, $"{Name}.log"));
            serviceProvider = new ServiceCollection()
                .AddLogging(builder => builder.SetMinimumLevel(LogLevel.Trace))
                .BuildServiceProvider();
            // The settings must have a Logger section; its LogLevel is read directly.
            serilogger = Utils.CreateDefaultLogger(logFilePath, config.Logger.LogLevel);
            var loggerFactory = Serilog.SerilogLoggerFactoryExtensions.AddSerilog(serviceProvider.GetService<ILoggerFactory>(), serilogger);
            logger = loggerFactory.CreateLogger<SiemensPlcHandlerTpl>();

            var mappingsPath = Path.Combine(CommonPluginHelper.SubstituteSpecialPath(config.Mappings.FilePath, applicationConfigurationPath), config.Mappings.FileName);
            // The mapping file is loaded once here, and every block of the plugin uses the same
            // mapper.
            mapper = new Mapper(new MappingConfig().Load(mappingsPath), loggerFactory.CreateLogger<Mapper>());
            aglinkConfigFilePath = CommonPluginHelper.SubstituteSpecialPath(config.Operationsettings.AGLinkConfigFilePath, applicationConfigurationPath);
        }

        public string Name { get; }

        public event StateChangedDelegate StateChanged;

        public Task StartAsync()
        {
            var settings = config.Operationsettings;
            // A new linked source on each start, so either StopAsync or the host's token ends the
            // polling tasks registered below; Poll reads its token from this field, so the field
            // must be set before any Poll call.
            cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            pollingTasks.Clear();
            try
            {
                // The PLC connection serves the PLC data and alarm blocks, and the NC connection
                // serves the NCK, NC DDE and NCK alarm blocks; a connection that no block uses is
                // not opened, and its handle stays 0.
                if (config.PLCDataBlocks?.Count > 0 || config.PLCAlarmBlocks?.Count > 0)
                    plcConnection = AGL4.Connect(aglinkConfigFilePath, settings.DeviceNr, settings.PLCNr, settings.RackNr, settings.PLCSlotNr);
                if (config.NCKDataBlocks?.Count > 0 || config.NCDDEDataBlocks?.Count > 0 || config.NCKAlarmBlock != null)
                    nckConnection = AGL4.Connect(aglinkConfigFilePath, settings.DeviceNr, settings.NCKPLCNr, settings.RackNr, settings.NCKSlotNr);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Could not connect to the PLC/NC");
                SetState(PluginStates.Error, ex.Message);
                // A failed connect is reported as Error and rethrown, so no polling task is
                // started.
                throw;
            }

            foreach (var block in config.PLCDataBlocks ?? new List<PLCDataBlock>())
                Poll(block, ReadPlc(block));
            foreach (var block in config.NCKDataBlocks ?? new List<NCKDataBlock>())
                Poll(block, ReadNc(block));
            foreach (var block in config.NCDDEDataBlocks ?? new List<NCDDEDataBlock>())
                Poll(block, ReadNcDde(block));
            foreach (var block in config.PLCAlarmBlocks ?? new List<PLCAlarmBlock>())
                Poll(block, ReadAlarms(() => AGL4.ReadPlcAlarms(plcConnection, (int)block.PLCAlarmType), block.PLCAlarmType.ToString()));
            if (config.NCKAlarmBlock != null)
                Poll(config.NCKAlarmBlock, ReadAlarms(() => AGL4.ReadNcAlarms(nckConnection, config.NCKAlarmBlock.ExtendedInfo), "NCK"));

            logger.LogInformation("Started polling {Count} blocks", pollingTasks.Count);
            SetState(PluginStates.Operational);
            return Task.CompletedTask;
        }

        public async Task StopAsync()
        {
            cancellationTokenSource?.Cancel();
            await Task.WhenAll(pollingTasks);
            // The connections close after the polling.
            if (plcConnection != 0) AGL4.Disconnect(plcConnection);
            if (nckConnection != 0) AGL4.Disconnect(nckConnection);
            plcConnection = nckConnection = 0;
            SetState(PluginStates.Stopped);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // Waits at most ten seconds for the stop; disposed is set first, so a second call
            // returns at once even if the wait timed out.
            StopAsync().Wait(TimeSpan.FromSeconds(10));
            cancellationTokenSource?.Dispose();
            serilogger.Dispose();
            serviceProvider.Dispose();
        }

        private Action ReadPlc(PLCDataBlock block)
        {
            var items = block.PLCDataList ?? new List<PLCData>();
            // Data objects are made once per block, outside the read action, so each one is reused
            // on every poll and whatever it keeps carries over; the list is indexed like items.
            var dataObjects = items.Select(item => CreateDataObject(item.Name, item.DeltaToIgnore, item.Filter, block.OnlySendChanges)).ToList();
            return () =>
            {
                // Operands are built anew on each poll and matched back to the items by index
                // after the call, using the Result each one carries.
                var operands = items.Select(item => new DATA_RW40
                {
                    OpArea = (int)item.OpArea, OpType = (int)item.OpType, DBNr = item.DBNr, Offset = item.Offset, BitNr = item.BitNr
                }).ToArray();
                AGL4.ReadPlc(plcConnection, operands);

                var read = new List<IDataObject>();
                for (var i = 0; i < items.Count; i++)
                {
                    // A nonzero Result skips only that variable, with a warning; the other
                    // variables of the block are still sent.
                    if (operands[i].Result != 0)
                        logger.LogWarning("PLC variable {Name} not read, result {Result}", items[i].Name, operands[i].Result);
                    else
                        read.Add(SiemensPlcDataHandler.ToDataObject(dataObjects[i], operands[i], items[i].IsReal));
                }

                Send(read);
            };
        }

        private Action ReadNc(NCKDataBlock block)
        {
            var items = block.NCKDataList ?? new List<NCKData>();
            var dataObjects = items.Select(item => CreateDataObject(item.Name, item.DeltaToIgnore, item.Filter, block.OnlySendChanges)).ToList();
            return () =>
            {
                var read = new List<IDataObject>();
                for (var i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    var isDde = item.Area == NCK_Area.NC_DDE;
                    // Only NC DDE items pass a buffer length; other areas pass 0, and their type
                    // comes from the format returned by ReadNc.
                    var buffer = AGL4.ReadNc(nckConnection, item.Area, item.Block, item.Unit, item.Row, item.Column, isDde ? item.BufferLength : 0, out var format);
                    // A null buffer means the variable was not read; it is logged and left out of
                    // this poll.
                    if (buffer == null)
                        logger.LogWarning("NC variable {Name} not read", item.Name);
                    else
                        read.Add(SiemensPlcDataHandler.ToDataObject(dataObjects[i], buffer, isDde ? (ushort)item.DDEVarType : format));
                }

                Send(read);
            };
        }

        private Action ReadNcDde(NCDDEDataBlock block)
        {
            var items = block.NCDDEDataList ?? new List<NCDDEData>();
            var dataObjects = items.Select(item => CreateDataObject(item.ItemName, item.DeltaToIgnore, item.Filter, block.OnlySendChanges)).ToList();
            return () =>
            {
                var read = new List<IDataObject>();
                for (var i = 0; i < items.Count; i++)
                {
                    var text = AGL4.ReadNcDde(nckConnection, items[i].ItemName);
                    if (text == null)
                    {
                        logger.LogWarning("NC DDE item {Name} not read", items[i].ItemName);
                        continue;
                    }

                    // The type and value are set on the reused data object each poll: with IsReal
                    // set, the text "12.5" gives the double 12.5. Text that does not parse throws,
                    // and the block then sends nothing that round.
                    dataObjects[i].ResolveType = items[i].IsReal ? DynamicTypes.Double : DynamicTypes.String;
                    dataObjects[i].Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    dataObjects[i].Value = items[i].IsReal ? (double)float.Parse(text, CultureInfo.InvariantCulture) : text;
                    read.Add(dataObjects[i]);
                }

                Send(read);
            };
        }

        /// <summary>
        /// Posts the alarms that were not pending with the same states at the previous poll.
        /// </summary>
        private Action ReadAlarms(Func<PendingAlarm[]> readAlarms, string alarmType)
        {
            // Keys of the alarms pending at the previous poll, kept per alarm block by the
            // closure.
            var previous = new HashSet<string>();
            return () =>
            {
                var current = new HashSet<string>();
                foreach (var alarm in readAlarms())
                {
                    // Alarms are told apart by id, number and all three states, so a change in any
                    // state counts as new. For example, A with state 1 is posted once, is not
                    // posted again while unchanged, and is posted again when its state becomes 2.
                    var key = $"{alarm.Id}/{alarm.AlarmNumber}/{alarm.State}/{alarm.AckState}/{alarm.EventState}";
                    if (current.Add(key) && !previous.Contains(key))
                        Post(SiemensPlcDataHandler.ToMessage(new ParsedAlarm
                        {
                            Id = alarm.Id, AlarmNumber = alarm.AlarmNumber, Timestamp = alarm.Timestamp, State = alarm.State,
                            AckState = alarm.AckState, EventState = alarm.EventState, Filltexts = alarm.Filltexts
                        }, alarmType));
                }

                // Not reached when reading the alarms throws, so the previous set stays and the
                // next successful poll compares against it.
                previous = current;
            };
        }

        private DataObject CreateDataObject(string name, double deltaToIgnore, Filter filter, bool onlySendChanges) =>
            new DataObject(logger)
            {
                Name = name,
                DeltaToIgnore = deltaToIgnore,
                Filter = filter,
                // A DeltaToIgnore of the variable overrules the block's OnlySendChanges.
                OnlySendChanges = onlySendChanges || deltaToIgnore > 0
            };

        private void Poll(IOperationBlock block, Action read)
        {
            var token = cancellationTokenSource.Token;
            pollingTasks.Add(Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    var started = DateTime.UtcNow;
                    try
                    {
                        // Operational is set after each successful read, but SetState raises the
                        // event only when the state changes.
                        read();
                        SetState(PluginStates.Operational);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Polling failed");
                        SetState(PluginStates.Error, ex.Message);
                    }

                    try
                    {
                        // Waits the interval minus the read time: a 500 ms interval and a 120 ms
                        // read leave 380 ms. Cancellation in the wait is swallowed, and the loop
                        // condition ends the task.
                        await CommonPluginHelper.WaitPollingTime(
                            TimeSpan.FromMilliseconds(block.PollingIntervalMilliseconds) - (DateTime.UtcNow - started), TimeSpan.FromMilliseconds(50), token);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }
            }));
        }

        private void Send(List<IDataObject> dataObjects)
        {
            // Nothing is translated when no data object has a value, which includes a poll where
            // every variable failed.
            if (!dataObjects.Any(dataObject => dataObject.Value != null))
                return;
            foreach (var message in mapper.Translate(dataObjects, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))
                Post(message);
        }

        private void Post(JObject message)
        {
            // Empty messages are dropped; messages with no IngressKey or an empty one are stamped
            // with the plugin name.
            if (!message.HasValues)
                return;
            if (string.IsNullOrEmpty(message["IngressKey"]?.ToString()))
                message["IngressKey"] = Name;
            OutputBlock.Post(message);
        }

        private void SetState(PluginStates newState, string message = null)
        {
            // The state is compared and set under the lock, but the event is raised outside it, so
            // handlers run without holding the lock.
            lock (stateLock)
            {
                if (state == newState) return;
                state = newState;
            }

            StateChanged?.Invoke(newState, message);
        }
    }
}
