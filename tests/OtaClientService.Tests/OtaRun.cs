/*
 * Runs the stub OtaServer as a child process over a task list, writes agent and OTA settings into
 * a new temporary folder and builds an OtaManager over those files. The server's standard output
 * is gathered into a locked list, and Line, States and Results read from that list. The server's
 * listening address is read from its output before the OTA settings file can be written, so the
 * constructor must start the server first. Connect must be called after construction to build the
 * service provider and start the upstream loop. Dispose cancels that loop's token, kills the
 * server, disposes services and manager, then removes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using OtaClient.Service.Interfaces;
using OtaClientService.Extensions;
using Taltalin.Agent.Application.Core;
using Taltalin.Agent.Extensibility.CommonPluginHelpers;
using Taltalin.Agent.Extensibility.Ingress.Interface;
using StateChangedDelegate = Taltalin.Agent.Extensibility.CommonPluginHelpers.StateChangedDelegate;

namespace OtaClientService.Tests
{
    /// <summary>
    /// Starts the stand-in OTA server with a task list, writes the agent's settings into a temporary
    /// folder and joins the OTA client services to an OtaManager the way the program does.
    /// </summary>
    internal sealed class OtaRun : IDisposable
    {
        /// <summary>
        /// Started once in the constructor and killed only in Dispose.
        /// </summary>
        private readonly Process server;
        /// <summary>
        /// Every non-null output line of the server, in arrival order; the output-reading thread
        /// and the callers share it, so each access takes a lock on it.
        /// </summary>
        private readonly List<string> lines = new List<string>();
        /// <summary>
        /// Token given to RunAsync in Connect; Dispose cancels it first, before the server process
        /// is killed.
        /// </summary>
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

        public OtaRun(string tasksJson, bool active = false, string forbiddenTasks = "")
        {
            // Each instance gets a new temporary folder, which Dispose deletes.
            Dir = Directory.CreateTempSubdirectory("ota").FullName;
            File.WriteAllText(Path.Combine(Dir, "tasks.json"), tasksJson);
            var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var root = bin;
            // Walks up from the test output folder to the folder that holds the solution file; if
            // no ancestor holds it, root becomes null and the loop throws.
            while (!File.Exists(Path.Combine(root.FullName, "Taltalin.Agent.slnx")))
                root = root.Parent;
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            // bin.Parent.Name and bin.Name are the last two folders of the test output path, so
            // the server DLL is taken from the matching folders of the stub's own build. Port 0
            // lets the OS pick a free port, which the server reports in its 'Listening: ' line.
            foreach (var argument in new[] { Path.Combine(root.FullName, "stubs", "OtaServer", "bin", bin.Parent.Name, bin.Name, "OtaServer.dll"), Path.Combine(Dir, "tasks.json"), "--Urls", "http://127.0.0.1:0" })
                start.ArgumentList.Add(argument);
            server = Process.Start(start);
            // The handler is attached before BeginOutputReadLine so that no line is missed; a null
            // Data, which marks the end of the stream, is dropped.
            server.OutputDataReceived += (sender, e) => { lock (lines) if (e.Data != null) lines.Add(e.Data); };
            server.BeginOutputReadLine();

            Directory.CreateDirectory(Path.Combine(Dir, "configurations", "Fake"));
            // Settings file for FakePlugin, referenced from appsettings.xml below through the
            // app-data placeholder.
            File.WriteAllText(Path.Combine(Dir, "configurations", "Fake", "Fake.xml"), "<Fake><Mappings><FilePath>$(LunaAppDataPath)configurations/Fake</FilePath><FileName>FakeMappings.xml</FileName></Mappings></Fake>");
            // Agent settings with one ingress plugin, FakePlugin from this test assembly, and no
            // egress plugins.
            File.WriteAllText(AppSettingsPath, "<AgentConfiguration><IngressPlugins><IngressPlugin><Name>Fake</Name><FilePath>$(RuntimePath)OtaClientService.Tests.dll</FilePath>" +
                "<TypeName>OtaClientService.Tests.FakePlugin</TypeName><ConfigurationFile>$(LunaAppDataPath)configurations/Fake/Fake.xml</ConfigurationFile></IngressPlugin></IngressPlugins>" +
                "<EgressPlugins /><Mappings><FilePath>$(LunaAppDataPath)</FilePath><FileName>mappings.xml</FileName></Mappings>" +
                "<Logger><FilePath>$(LunaAppDataPath)logs</FilePath><FileName>agent.log</FileName><LogLevel>Information</LogLevel></Logger><Mode>Live</Mode></AgentConfiguration>");
            File.WriteAllText(Path.Combine(Dir, "mappings.xml"), "<MappingConfig><Mappings /></MappingConfig>");
            // Line blocks for up to 30 seconds until the server prints its address, which is why
            // the server is started above. bool.ToString gives True or False, which is lowered to
            // true or false for the XML.
            File.WriteAllText(Path.Combine(Dir, "otasettings.xml"), $"<OtaSettings><IsActive>{active.ToString().ToLower()}</IsActive><ServerUrl>{Line("Listening: ")}</ServerUrl>" +
                $"<Username>tester</Username><Password>secret</Password><InstanceIdentifier>agent-test</InstanceIdentifier><ForbiddenTasks>{forbiddenTasks}</ForbiddenTasks>" +
                "<EnsureAllFilesystemTasksAreCoreRelative>true</EnsureAllFilesystemTasksAreCoreRelative><Logger><LogLevel>Information</LogLevel></Logger></OtaSettings>");
            // The manager reads both settings files written above, so it has to be built last; its
            // first argument is null.
            Manager = new OtaManager(null, AppSettingsPath, Path.Combine(Dir, "otasettings.xml"));
        }

        public string Dir { get; }

        public string AppSettingsPath => Path.Combine(Dir, "appsettings.xml");

        public OtaManager Manager { get; }

        /// <summary>
        /// Null until Connect runs; Dispose allows for that.
        /// </summary>
        public ServiceProvider Services { get; private set; }

        /// <summary>
        /// Builds the OTA client services on the manager and connects.
        /// </summary>
        public IOtaLunaUpstream Connect()
        {
            // Each call builds a new provider, and Services keeps only the latest one.
            Services = new ServiceCollection().AddLogging().AddOtaClientServices(Manager, AppSettingsPath).BuildServiceProvider();
            var upstream = Services.GetRequiredService<IOtaLunaUpstream>();
            // As OtaManager reports a running agent; the stand-in then sends its tasks.
            upstream.UpdateServerState(nameof(AgentManager), AgentManager.States.Running.ToString());
            // Not awaited, and the returned task is dropped; the only stop signal passed here is
            // the token that Dispose cancels.
            upstream.RunAsync(cancellation.Token);
            return upstream;
        }

        /// <summary>
        /// The rest of the first server line that starts with the prefix and contains the text.
        /// </summary>
        public string Line(string prefix, string contains = "")
        {
            // Polls every 50 ms for up to 30000 ms in total (600 tries) before throwing; the lock
            // is released during each sleep so that the reader thread can add lines.
            for (var waited = 0; waited < 30000; waited += 50)
            {
                lock (lines)
                {
                    // The first matching line wins, so an earlier line with the same prefix hides
                    // later ones unless contains tells them apart.
                    var line = lines.FirstOrDefault(l => l.StartsWith(prefix) && l.Contains(contains));
                    if (line != null)
                        return line.Substring(prefix.Length);
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException($"The server printed no line '{prefix}' with '{contains}'.");
        }

        /// <summary>
        /// The values that the agent reported for the key, in order.
        /// </summary>
        public string[] States(string key)
        {
            // Each 'UpdateState: ' line holds a JSON array of Key/Value objects. All arrays are
            // flattened in output order before filtering by key, so every report of a key appears.
            // Unlike Line, this does not wait.
            lock (lines)
                return lines.Where(l => l.StartsWith("UpdateState: ")).SelectMany(l => JArray.Parse(l.Substring("UpdateState: ".Length)))
                    .Where(update => (string)update["Key"] == key).Select(update => (string)update["Value"]).ToArray();
        }

        /// <summary>
        /// Waits for the first 'DeliverResponse: ' line and returns its Value.TaskResults array; a
        /// later response is never read.
        /// </summary>
        public JArray Results() => (JArray)JObject.Parse(Line("DeliverResponse: "))["Value"]["TaskResults"];

        public void Dispose()
        {
            // Order: cancel the client loop's token, kill and reap the server, then dispose the
            // services before the manager they were built on.
            cancellation.Cancel();
            server.Kill();
            server.WaitForExit();
            Services?.Dispose();
            Manager.Dispose();
            // Deletion throws IOException while files are still held open; that exception is
            // swallowed and the folder stays behind.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// An ingress plugin that the agent loads from its settings (OtaRun writes them); start and
    /// stop report the states Operational and Stopped.
    /// </summary>
    internal sealed class FakePlugin : IngressPluginSourceBlock, IIngressPlugin
    {
        /// <summary>
        /// Only name and the cancellation token are used; the other parameters are ignored.
        /// </summary>
        public FakePlugin(string name, string configurationFile, CancellationToken cancellationToken, bool offline, string applicationConfigurationPath, string logsDirectory)
            : base(cancellationToken) => Name = name;

        public event StateChangedDelegate StateChanged;

        public string Name { get; }

        /// <summary>
        /// Raised on a thread-pool task; the event is null-checked because it may have no handler.
        /// </summary>
        public Task StartAsync() => Task.Run(() => StateChanged?.Invoke(PluginStates.Operational));

        public Task StopAsync() => Task.Run(() => StateChanged?.Invoke(PluginStates.Stopped));

        public void Dispose() { }
    }
}
