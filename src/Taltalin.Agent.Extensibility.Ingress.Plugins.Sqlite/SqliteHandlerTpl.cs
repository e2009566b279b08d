/*
 * Reads new rows from tables of a SQLite database file, opened read-only, and feeds them as JSON
 * messages into the plugin's output block. The constructor loads the settings, the data
 * connections and the mapping, and builds the mapper through a small service container whose
 * logging goes to the plugin's log file. StartAsync starts one polling loop per table, combined
 * into one task that StopAsync cancels and awaits. Each loop resumes from the last id persisted
 * for its table and queries the rows with a greater id in id order. It has the mapper translate
 * each row and persists the row's id once its messages are posted.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Taltalin.Agent.Extensibility.CommonPluginHelpers;
using Taltalin.Agent.Extensibility.Ingress.Interface;
using Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Configuration.AppSettings;
using Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Configuration.Mapping;
using Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Translator;
using Taltalin.Agent.Infrastructure.Logging;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite
{
    /// <summary>
    /// Polls the tables of the data connections for new rows and posts each row, translated by the
    /// plugin's mapping file, as JSON messages.
    /// </summary>
    public class SqliteHandlerTpl : IngressPluginSourceBlock, IIngressPlugin
    {
        private readonly CancellationToken cancellationToken;
        private readonly bool offline;
        private readonly string applicationConfigurationPath;
        private readonly string connectionString;
        private readonly IDataConnectionsConfig dataConnectionsConfig;
        private readonly IMapper mapper;
        private readonly ILogger logger;
        private readonly Serilog.Core.Logger serilogger;
        private readonly ServiceProvider serviceProvider;
        private readonly object pollingLock = new object();
        private CancellationTokenSource pollingCancellationTokenSource;
        private Task pollingTask = Task.CompletedTask;
        private bool disposed;

        public SqliteHandlerTpl(string name, string configurationFile, CancellationToken cancellationToken, bool offline,
            string applicationConfigurationPath, string logsDirectory)
            : base(cancellationToken)
        {
            Name = name;
            this.cancellationToken = cancellationToken;
            this.offline = offline;
            this.applicationConfigurationPath = applicationConfigurationPath;

            var configuration = new SqliteConfiguration().Load(CommonPluginHelper.SubstituteSpecialPath(configurationFile, applicationConfigurationPath));

            // Mapper, MessageFilter and MappingConfig are singletons of this container, so the
            // mapper resolved below gets its dependencies from it.
            serviceProvider = new ServiceCollection()
                .AddLogging(builder => builder.SetMinimumLevel(LogLevel.Trace))
                .AddSingleton<IMappingConfig, MappingConfig>()
                .AddSingleton<IMessageFilter, MessageFilter>()
                .AddSingleton<IMapper, Mapper>()
                .BuildServiceProvider();

            serilogger = Utils.CreateDefaultLogger(Path.GetFullPath(Path.Combine(logsDirectory, Name, $"{Name}.log")), configuration.Logger.LogLevel);
            // Serilog is added to the container's own logger factory, so loggers created from it
            // afterwards, including this class's, write to the plugin's log file.
            Serilog.SerilogLoggerFactoryExtensions.AddSerilog(serviceProvider.GetService<ILoggerFactory>(), serilogger);
            logger = serviceProvider.GetService<ILoggerFactory>().CreateLogger<SqliteHandlerTpl>();
            logger.LogInformation("Starting Sqlite plugin");

            dataConnectionsConfig = new DataConnectionsConfig().Init(Path.Combine(
                CommonPluginHelper.SubstituteSpecialPath(configuration.DataConnections.FilePath, applicationConfigurationPath),
                configuration.DataConnections.FileName));

            mapper = serviceProvider.GetService<IMapper>();
            mapper.LoadConfig(Path.Combine(
                CommonPluginHelper.SubstituteSpecialPath(configuration.Mappings.FilePath, applicationConfigurationPath),
                configuration.Mappings.FileName));

            // The database is opened read-only; rows are only read here, and the last id is kept
            // in a separate file.
            connectionString = new SqliteConnectionStringBuilder
            {
                DataSource = Path.Combine(CommonPluginHelper.SubstituteSpecialPath(configuration.SqliteServer.FilePath, applicationConfigurationPath),
                    configuration.SqliteServer.FileName),
                Mode = SqliteOpenMode.ReadOnly
            }.ToString();
        }

        public event StateChangedDelegate StateChanged;

        public string Name { get; }

        public Task StartAsync()
        {
            lock (pollingLock)
            {
                // A start while already polling does nothing.
                if (pollingCancellationTokenSource != null) return Task.CompletedTask;
                StateChanged?.Invoke(PluginStates.Initializing);
                pollingCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                var token = pollingCancellationTokenSource.Token;
                // One task per table, run on the thread pool; pollingTask completes when every
                // table's loop has ended.
                pollingTask = Task.WhenAll(dataConnectionsConfig.Datas.Select(table => Task.Run(() => PollTableAsync(table, token))));
            }
            logger.LogInformation("Polling {Count} tables", dataConnectionsConfig.Datas.Count);
            return Task.CompletedTask;
        }

        public async Task StopAsync()
        {
            Task task;
            lock (pollingLock)
            {
                pollingCancellationTokenSource?.Cancel();
                pollingCancellationTokenSource = null;
                task = pollingTask;
            }
            await task;
            // Stopped is raised on every call, even when the plugin was not running.
            StateChanged?.Invoke(PluginStates.Stopped);
        }

        /// <summary>
        /// Reads the table at its interval until the token ends polling. A failed read is reported
        /// as Error and tried again at the next interval.
        /// </summary>
        private async Task PollTableAsync(Table table, CancellationToken token)
        {
            // Each loop resumes from the id persisted for its table, so rows read before a restart
            // are not sent again.
            var lastId = CommonPluginHelper.RetrieveLastReadId(table.PersistLastId.FilePath, table.PersistLastId.FileName, applicationConfigurationPath);
            // Passed to the mapper by reference on every read, so what it stores there carries
            // over between polls of this table.
            List<JObject> lastSentMessages = null;
            // True at first so the first good read reports Operational; after that, only a
            // recovery reports it again.
            var failed = true;
            while (!token.IsCancellationRequested)
            {
                var started = DateTime.UtcNow;
                try
                {
                    // ReadTable's result becomes the lower bound of the next query.
                    lastId = ReadTable(table, lastId, ref lastSentMessages);
                    if (failed) StateChanged?.Invoke(PluginStates.Operational);
                    failed = false;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Reading table {Table} failed", table.Name);
                    StateChanged?.Invoke(PluginStates.Error, $"Reading table {table.Name} failed: {ex.Message}");
                    failed = true;
                }

                try
                {
                    // Waits the interval minus the read time: 2000 ms with a 150 ms read leaves
                    // 1850 ms. Cancellation during the wait ends the loop.
                    await CommonPluginHelper.WaitPollingTime(TimeSpan.FromMilliseconds(table.PollingTimeMs) - (DateTime.UtcNow - started), TimeSpan.FromMilliseconds(50), token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Posts the rows newer than lastId in id order and returns the id of the last one.
        /// </summary>
        private long ReadTable(Table table, long lastId, ref List<JObject> lastSentMessages)
        {
            using (var connection = new SqliteConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                // Only the filter values and lastId are bound as parameters; table and column
                // names are quoted into the text.
                var where = $"{Quote(table.IdColumn)} > $lastId";
                command.Parameters.AddWithValue("$lastId", lastId);
                if (table.Filters != null && table.Filters.Any())
                {
                    // The Select is lazy: its parameters are added only when string.Join
                    // enumerates it, which must happen exactly once, before the command runs. A
                    // second enumeration would add the same parameter names again.
                    var filters = table.Filters.Select((filter, i) =>
                    {
                        command.Parameters.AddWithValue($"$p{i}", filter.Value);
                        return $"{Quote(filter.Column)} {Operator(filter.Comparer)} $p{i}";
                    });
                    where += $" AND ({string.Join($" {table.ConditionLogic} ", filters)})";
                }
                // Ordering by the id column makes the rows arrive in id order, so the last posted
                // row holds the highest id read so far.
                command.CommandText = $"SELECT * FROM {Quote(table.Name)} WHERE {where} ORDER BY {Quote(table.IdColumn)}";

                using (var reader = command.ExecuteReader())
                {
                    // Looked up by name once; the id column must hold integer values for GetInt64
                    // below.
                    var idOrdinal = reader.GetOrdinal(table.IdColumn);
                    while (reader.Read())
                    {
                        var items = new List<SqliteDataItems>();
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            items.Add(new SqliteDataItems
                            {
                                Name = reader.GetName(i),
                                Value = reader.IsDBNull(i) ? null : reader.GetValue(i),
                                DataType = reader.GetDataTypeName(i)
                            });
                        }

                        var messages = mapper.Translate(items, table, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Name, ref lastSentMessages);
                        foreach (var message in messages.Where(message => message["IngressKey"] == null))
                        {
                            message["IngressKey"] = Name;
                        }

                        // Once the block has ended (the agent stops) the row is not taken, so its
                        // id is not kept and it is read again at the next start.
                        if (!messages.All(OutputBlock.Post)) break;
                        lastId = reader.GetInt64(idOrdinal);
                        // The id is persisted after each row, not once per query, so a stop in the
                        // middle of many rows resumes after the last row that was posted.
                        CommonPluginHelper.PersistLastReadId(table.PersistLastId.FilePath, table.PersistLastId.FileName, lastId, offline, applicationConfigurationPath);
                    }
                }
            }

            return lastId;
        }

        /// <summary>
        /// Quotes a table or column name of the settings as an SQL identifier.
        /// </summary>
        private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

        /// <summary>
        /// Maps each Conditions value to its SQL operator; any other value throws, and
        /// PollTableAsync reports that as Error for the table.
        /// </summary>
        private static string Operator(Conditions condition)
        {
            switch (condition)
            {
                case Conditions.Greater:
                    return ">";
                case Conditions.Less:
                    return "<";
                case Conditions.GreaterOrEqual:
                    return ">=";
                case Conditions.LessOrEqual:
                    return "<=";
                case Conditions.Equal:
                    return "=";
                case Conditions.NotEqual:
                    return "<>";
                default:
                    throw new ArgumentOutOfRangeException(nameof(condition), condition, null);
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            lock (pollingLock)
            {
                pollingCancellationTokenSource?.Cancel();
                pollingCancellationTokenSource = null;
            }
            // The loops are cancelled but not awaited before Complete and the disposal of the
            // providers.
            Complete();
            serviceProvider.Dispose();
            serilogger.Dispose();
        }
    }
}
