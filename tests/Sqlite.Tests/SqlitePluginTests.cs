/*
 * Runs the SQLite ingress plugin end to end against a real database file in a temporary folder.
 * Each test instance creates its own folder and Rows table. Start writes the plugin's settings,
 * data-connection and mapping XML files into that folder, loads the plugin through
 * IngressPluginFactory and links its output into the shared received buffer. Receive takes a fixed
 * number of messages and then checks that nothing more arrives. Dispose cancels the token given to
 * the plugin, releases pooled connections and deletes the folder. The last test calls
 * MessageFilter directly, without a plugin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Taltalin.Agent.Extensibility.CommonPluginHelpers;
using Taltalin.Agent.Extensibility.Ingress.Application;
using Taltalin.Agent.Extensibility.Ingress.Application.Configuration;
using Taltalin.Agent.Extensibility.Ingress.Interface;
using Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Configuration.AppSettings;
using Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Configuration.Mapping;
using Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Translator;
using Xunit;

namespace Sqlite.Tests
{
    public sealed class SqlitePluginTests : IDisposable
    {
        /// <summary>
        /// A mapping with no conditions that sets Source to the plugin's name and copies every
        /// column under its own name through $(*).
        /// </summary>
        private const string Wildcard = "<Mapping><Conditions /><MessageItems><MessageItem name=\"Source\">$(PluginName)</MessageItem><MessageItem name=\"$(*)\">$(*)</MessageItem></MessageItems></Mapping>";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets an empty folder. The
        /// config files use $(LunaAppDataPath) to put all their files here.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("sqlite-tests").FullName;
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        /// <summary>
        /// Every plugin a test starts links into this one buffer, including both plugins in the
        /// restart test.
        /// </summary>
        private readonly BufferBlock<JObject> received = new BufferBlock<JObject>();

        public SqlitePluginTests()
        {
            // Because Id is INTEGER PRIMARY KEY, SQLite numbers inserted rows 1, 2, 3 and so on.
            // The tests' expected Ids rely on this.
            Sql("CREATE TABLE Rows (Id INTEGER PRIMARY KEY, Name TEXT, Value INTEGER)");
        }

        private void Sql(string sql)
        {
            // Each statement opens its own connection. Pooled connections can keep test.db open,
            // which is why the pools are cleared before the file is deleted.
            using var connection = new SqliteConnection($"Data Source={Path.Combine(dir, "test.db")}");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Writes the plugin's settings, creates it through the agent's factory and starts it.
        /// </summary>
        private IIngressPlugin Start(string mappings, string table = "", bool offline = false)
        {
            File.WriteAllText(Path.Combine(dir, "Sqlite.xml"), @"<SqliteConfiguration>
  <Mappings><FilePath>$(LunaAppDataPath)</FilePath><FileName>map.xml</FileName></Mappings>
  <SqliteServer><FilePath>$(LunaAppDataPath)</FilePath><FileName>test.db</FileName></SqliteServer>
  <Logger><LogLevel>Warning</LogLevel></Logger>
  <DataConnections><FilePath>$(LunaAppDataPath)</FilePath><FileName>data.xml</FileName></DataConnections>
</SqliteConfiguration>");
            // Sets up one table, Rows, keyed by Id and polled every 20 ms, with the last read Id
            // kept in last.json. The table argument is spliced inside the Table element so that
            // tests can add filters or OnlySendChanges.
            File.WriteAllText(Path.Combine(dir, "data.xml"), $@"<DataConnectionsConfig><Datas><Table>
  <Name>Rows</Name><IdColumn>Id</IdColumn><PollingTimeMs>20</PollingTimeMs>
  <PersistLastId><FilePath>$(LunaAppDataPath)</FilePath><FileName>last.json</FileName></PersistLastId>{table}
</Table></Datas></DataConnectionsConfig>");
            File.WriteAllText(Path.Combine(dir, "map.xml"), $"<MappingConfig><Mappings>{mappings}</Mappings></MappingConfig>");
            // Both trailing arguments are the test folder, and Single fails unless exactly one
            // plugin comes back.
            var plugin = new IngressPluginFactory().Load(new IngressPlugins
            {
                new IngressPlugin
                {
                    Name = "Sqlite",
                    FilePath = "$(RuntimePath)Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.dll",
                    TypeName = "Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.SqliteHandlerTpl",
                    ConfigurationFile = "$(LunaAppDataPath)Sqlite.xml"
                }
            }, cancellation.Token, offline, dir, dir).Single();
            // The buffer is linked before StartAsync so it is already the target when the first
            // poll produces rows.
            plugin.LinkTo(received);
            plugin.StartAsync().Wait();
            return plugin;
        }

        /// <summary>
        /// Receives exactly count messages, then checks that no further message comes.
        /// </summary>
        private async Task<List<JObject>> Receive(int count)
        {
            var messages = new List<JObject>();
            for (var i = 0; i < count; i++)
            {
                // ReceiveAsync throws a TimeoutException after 10 seconds without a message, which
                // fails the test.
                messages.Add(await received.ReceiveAsync(TimeSpan.FromSeconds(10)));
            }
            // 200 ms is ten polling periods of 20 ms, enough time for a duplicate or extra message
            // to arrive before Count is checked.
            await Task.Delay(200);
            Assert.Equal(0, received.Count);
            return messages;
        }

        [Fact]
        public async Task RowsBecomeMappedMessagesInOrderAndNoneIsReadTwice()
        {
            Sql("INSERT INTO Rows (Name, Value) VALUES ('a', 1), ('b', NULL)");
            Start(Wildcard);

            var messages = await Receive(2);
            Assert.Equal("{\"Source\":\"Sqlite\",\"Id\":1,\"Name\":\"a\",\"Value\":1,\"IngressKey\":\"Sqlite\"}", messages[0].ToString(Newtonsoft.Json.Formatting.None));
            // Row b has a NULL Value, and the expected JSON has no Value key at all. Both messages
            // also carry IngressKey "Sqlite".
            Assert.Equal("{\"Source\":\"Sqlite\",\"Id\":2,\"Name\":\"b\",\"IngressKey\":\"Sqlite\"}", messages[1].ToString(Newtonsoft.Json.Formatting.None));

            Sql("INSERT INTO Rows (Name, Value) VALUES ('c', 3)");
            // The row inserted after start comes with Id 3. Receive(1) also shows that rows 1 and
            // 2 are not sent a second time.
            Assert.Equal(3L, (await Receive(1))[0]["Id"]);
        }

        [Theory]
        [InlineData(false, 3L)]
        [InlineData(true, 1L)]
        public async Task LastReadIdSurvivesRestartUnlessOffline(bool offline, long firstIdAfterRestart)
        {
            // The first plugin reads Ids 1 and 2. After the restart, the online case expects to
            // resume at 3, while the offline case expects to start again from 1.
            Sql("INSERT INTO Rows (Name) VALUES ('a'), ('b')");
            var plugin = Start(Wildcard, offline: offline);
            await Receive(2);
            // The first plugin is stopped and disposed before the second starts, so only the
            // second can deliver the next message.
            await plugin.StopAsync();
            plugin.Dispose();

            Sql("INSERT INTO Rows (Name) VALUES ('c')");
            Start(Wildcard, offline: offline);
            // Only the first message after the restart is checked. In the offline case the rows
            // re-read after it stay unchecked in the buffer.
            Assert.Equal(firstIdAfterRestart, (await received.ReceiveAsync(TimeSpan.FromSeconds(10)))["Id"]);
        }

        [Theory]
        [InlineData("AND", new long[] { 2 })]
        [InlineData("OR", new long[] { 2, 3, 4 })]
        public async Task RowConditionsSelectRows(string logic, long[] ids)
        {
            // The rows are (1,a,5), (2,b,6), (3,c,7) and (4,b,1). Value > 5 selects rows 2 and 3,
            // and Name = b selects rows 2 and 4. AND therefore leaves 2, and OR gives 2, 3 and 4
            // in Id order.
            Sql("INSERT INTO Rows (Name, Value) VALUES ('a', 5), ('b', 6), ('c', 7), ('b', 1)");
            Start(Wildcard, $@"<ConditionLogic>{logic}</ConditionLogic><Filters>
  <Filter><Column>Value</Column><Comparer>Greater</Comparer><Value>5</Value></Filter>
  <Filter><Column>Name</Column><Comparer>Equal</Comparer><Value>b</Value></Filter></Filters>");

            Assert.Equal(ids, (await Receive(ids.Length)).Select(message => (long)message["Id"]));
        }

        [Fact]
        public async Task MappingConditionsMatchPluginAndTableName()
        {
            Sql("INSERT INTO Rows (Name) VALUES ('a')");
            // The first mapping asks for another plugin name and the third for a table other than
            // Rows. Only the second matches both the plugin and the table, so exactly one message,
            // with M = 2, is expected.
            Start(@"<Mapping><Conditions><Condition><PluginName condition=""Equal"">Other</PluginName></Condition></Conditions>
  <MessageItems><MessageItem name=""M"">1</MessageItem></MessageItems></Mapping>
<Mapping><Conditions><Condition><PluginName condition=""Equal"">Sqlite</PluginName><Name condition=""Equal"">Rows</Name></Condition></Conditions>
  <MessageItems><MessageItem name=""M"">2</MessageItem></MessageItems></Mapping>
<Mapping><Conditions><Condition><Name condition=""NotEqual"">Rows</Name></Condition></Conditions>
  <MessageItems><MessageItem name=""M"">3</MessageItem></MessageItems></Mapping>");

            Assert.Equal("2", (string)(await Receive(1))[0]["M"]);
        }

        [Theory]
        [InlineData(false, new[] { "Id=1", "Name=a", "Value=5", "Id=2", "Name=a", "Value=6" })]
        [InlineData(true, new[] { "Id=1", "Name=a", "Value=5", "Id=2", "Value=6" })]
        public async Task DynamicMappingSendsOneMessagePerColumn(bool onlySendChanges, string[] keys)
        {
            Sql("INSERT INTO Rows (Name, Value) VALUES ('a', 5), ('a', 6)");
            // A Dynamic item turns each row into one message per column, with Key and Data, all
            // carrying Id machine1. With OnlySendChanges, row 2's Name "a" repeats row 1's value
            // and is left out, while Id 2 and Value 6 still go out.
            Start("<Mapping><Conditions /><MessageItems><MessageItem name=\"Dynamic\">machine1</MessageItem></MessageItems></Mapping>",
                $"<OnlySendChanges>{onlySendChanges.ToString().ToLower()}</OnlySendChanges>");

            var messages = await Receive(keys.Length);
            Assert.Equal(keys, messages.Select(message => $"{message["Key"]}={message["Data"]}"));
            Assert.All(messages, message => Assert.Equal("machine1", (string)message["Id"]));
        }

        [Fact]
        public async Task UnreadableDatabaseIsReportedAsError()
        {
            // The database file is removed, and the pools are cleared so that no pooled connection
            // still points at the old file.
            File.Delete(Path.Combine(dir, "test.db"));
            SqliteConnection.ClearAllPools();
            var states = new BufferBlock<PluginStates>();
            var plugin = Start(Wildcard);
            // The handler is attached only after Start returns, so the test relies on Error being
            // raised later, during polling.
            plugin.StateChanged += (state, message) => states.Post(state);

            Assert.Equal(PluginStates.Error, await states.ReceiveAsync(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void FilterFailsOnUnknownConditionAndPassesWithoutValue()
        {
            var filter = new MessageFilter(NullLogger<MessageFilter>.Instance);
            Mapping Map(ConditionItem item) => new Mapping { Conditions = new List<Condition> { new Condition { Name = item } } };

            // The enum value 99 is outside FilterCondition, and the condition fails even though
            // its Value equals the table's name.
            Assert.False(filter.CheckConditions(new Table { Name = "Rows" }, Map(new ConditionItem { Condition = (ConditionItem.FilterCondition)99, Value = "Rows" }), "Sqlite"));
            // A Table with no Name passes an Equal condition.
            Assert.True(filter.CheckConditions(new Table(), Map(new ConditionItem { Condition = ConditionItem.FilterCondition.Equal, Value = "Rows" }), "Sqlite"));
        }

        public void Dispose()
        {
            // Cancel first, then clear the pools so no connection holds test.db, and only then
            // delete the folder recursively.
            cancellation.Cancel();
            SqliteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }
    }
}
