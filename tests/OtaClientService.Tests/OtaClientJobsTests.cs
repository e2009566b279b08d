/*
 * Runs the OTA client against JSON task requests and checks the JSON results for each task. A test
 * builds a request array with the Task and Tasks helpers and hands it to an OtaRun with optional
 * flags. It then either connects directly or starts the agent manager, and looks up each result by
 * its task id. Tasks run in array order, and several tests depend on that order, such as write
 * before read or stop before reading the state. The Linux updater tests instead generate the
 * updater shell script, run it with bash on temporary folders and inspect the folders afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using OTASignalRDTOs.State;
using OtaClient.Service.Interfaces;
using OtaClientService.TaskProcessing.Scripts.Updater;
using Xunit;

namespace OtaClientService.Tests
{
    public class OtaClientJobsTests
    {
        /// <summary>
        /// The type name that an error result carries. The + separates the nested Error type from
        /// OtaTask in CLR type names.
        /// </summary>
        private const string Error = "DTOs.Tasks.OtaTask+Error";

        /// <summary>
        /// Builds one task request. members is appended after WaitForCompletion, so it must start
        /// with a comma: Task("X", "a") yields { "Type": "DTOs.Tasks.X", "Id": "a",
        /// "WaitForCompletion": true  }.
        /// </summary>
        private static string Task(string type, string id, string members = "") =>
            $"{{ \"Type\": \"DTOs.Tasks.{type}\", \"Id\": \"{id}\", \"WaitForCompletion\": true {members} }}";

        private static string Tasks(params string[] tasks) => "[" + string.Join(",", tasks) + "]";

        /// <summary>
        /// Single throws when no result or more than one result has the id, so task ids must be
        /// unique within a test.
        /// </summary>
        private static JToken Result(JArray results, string id) => results.Single(r => (string)r["Id"] == id);

        [Fact]
        public async Task Connection_SendsHeadersStatesAndInitializedMessage()
        {
            // Tests that start the agent manager pass active: true. The others call Connect
            // directly.
            using var run = new OtaRun("[]", active: true);
            await run.Manager.StartAgentManager();

            // ApplicationName in the welcome payload is the name of the entry assembly, which here
            // is the test host.
            Assert.Equal(Assembly.GetEntryAssembly().GetName().Name, (string)JObject.Parse(run.Line("Welcome: "))["ApplicationName"]);
            Assert.Equal("agent-test", (string)JObject.Parse(run.Line("Credentials: "))["InstanceIdentifier"]);
            // This overload checks that a state message with exactly this payload was sent.
            run.Line("UpdateState: ", "{\"Key\":\"AgentManager\",\"Value\":\"Running\"}");
            Assert.Equal(run.Manager.LunaVersion, (string)JObject.Parse(run.Line("AgentManagerInitialized: "))["LunaAssemblyVersion"]);
            await run.Manager.StopAgentManager();
        }

        [Fact]
        public void FileSystemTasks_WorkInsideTheSettingsFolderOnly()
        {
            // The second write to the same path checks that an existing file is not overwritten.
            // The later tasks read with an offset, copy a file and a folder, list the copy, copy a
            // folder into its own subfolder, and remove. The last two read from the runtime folder
            // and from a path outside both folders.
            using var run = new OtaRun(Tasks(
                Task("FileSystem.WriteFileTask", "write", ", \"Path\": \"$(LunaAppDataPath)a/f.txt\", \"Content\": \"aGVsbG8=\""),
                Task("FileSystem.WriteFileTask", "write-again", ", \"Path\": \"$(LunaAppDataPath)a/f.txt\", \"Content\": \"aGVsbG8=\""),
                Task("FileSystem.ReadFileTask", "read", ", \"Path\": \"$(LunaAppDataPath)a/f.txt\", \"Offset\": 1"),
                Task("FileSystem.CopyFileTask", "copy-file", ", \"SourcePath\": \"$(LunaAppDataPath)a/f.txt\", \"TargetPath\": \"$(LunaAppDataPath)a/b/g.txt\""),
                Task("FileSystem.CopyDirectoryTask", "copy-dir", ", \"SourcePath\": \"$(LunaAppDataPath)a\", \"TargetPath\": \"$(LunaAppDataPath)c\""),
                Task("FileSystem.ListDirectoryContentTask", "list", ", \"Path\": \"$(LunaAppDataPath)c\", \"Depth\": 1"),
                Task("FileSystem.CopyDirectoryTask", "copy-into", ", \"SourcePath\": \"$(LunaAppDataPath)a\", \"TargetPath\": \"$(LunaAppDataPath)a/bak\""),
                Task("FileSystem.RemoveFileTask", "remove-file", ", \"Path\": \"$(LunaAppDataPath)a/f.txt\""),
                Task("FileSystem.RemoveDirectoryTask", "remove-dir", ", \"Path\": \"$(LunaAppDataPath)c\""),
                Task("FileSystem.ReadFileTask", "runtime", ", \"Path\": \"$(RuntimePath)Taltalin.Agent.dll\", \"Bytes\": 2"),
                Task("FileSystem.ReadFileTask", "outside", ", \"Path\": \"/etc/hostname\"")));
            run.Connect();
            var results = run.Results();

            // A write to an existing file fails with InvalidOperationException.
            Assert.Equal("System.InvalidOperationException", (string)Result(results, "write-again")["ExceptionType"]);
            // Offset 1 skips the first byte of the file.
            Assert.Equal("ello", Encoding.ASCII.GetString((byte[])Result(results, "read")["Content"]));
            var listed = Result(results, "list")["Directory"];
            Assert.Equal("b", (string)listed["Directories"][0]["Name"]);
            // b holds g.txt, so the listing marks it as expandable.
            Assert.True((bool)listed["Directories"][0]["CanBeExpanded"]);
            Assert.Equal("f.txt", (string)listed["Files"][0]["Name"]);
            Assert.Equal("hello", File.ReadAllText(Path.Combine(run.Dir, "a", "b", "g.txt")));
            // Copying a into its own subfolder a/bak still copies b/g.txt.
            Assert.Equal("hello", File.ReadAllText(Path.Combine(run.Dir, "a", "bak", "b", "g.txt")));
            Assert.False(File.Exists(Path.Combine(run.Dir, "a", "f.txt")));
            Assert.False(Directory.Exists(Path.Combine(run.Dir, "c")));
            // MZ is the first two bytes of a PE file, which shows that the read went to the
            // runtime folder.
            Assert.Equal("MZ", Encoding.ASCII.GetString((byte[])Result(results, "runtime")["Content"]));
            Assert.Contains("not relative to the core directory", (string)Result(results, "outside")["Exception"]);
        }

        [Fact]
        public async Task PluginTasks_ReportStatesStartStopAndFiles()
        {
            // The stop, state and start tasks target the Fake plugin, so the state task sees it
            // between stop and start. The mapping and configuration are each written and then read
            // back, and the last task names a plugin that does not exist.
            using var run = new OtaRun(Tasks(
                Task("LunaPlugin.GetAllPluginStatesTask", "all"),
                Task("LunaPlugin.StopPluginTask", "stop", ", \"PluginName\": \"Fake\""),
                Task("LunaPlugin.GetPluginStateTask", "state", ", \"PluginName\": \"Fake\""),
                Task("LunaPlugin.StartPluginTask", "start", ", \"PluginName\": \"Fake\""),
                Task("LunaConfig.WriteLunaPluginMappingTask", "write-mapping", ", \"PluginName\": \"Fake\", \"Content\": \"PE1hcCAvPg==\""),
                Task("LunaConfig.ReadLunaPluginMappingTask", "read-mapping", ", \"PluginName\": \"Fake\""),
                Task("LunaConfig.WriteLunaPluginConfigurationTask", "write-config", ", \"PluginName\": \"Fake\", \"Content\": \"PE5ldyAvPg==\""),
                Task("LunaConfig.ReadLunaPluginConfigurationTask", "read-config", ", \"PluginName\": \"Fake\""),
                Task("LunaPlugin.GetPluginStateTask", "unknown", ", \"PluginName\": \"Nobody\"")), active: true);
            await run.Manager.StartAgentManager();
            var results = run.Results();

            // Before the stop task runs, the Fake plugin is reported as Operational.
            Assert.Equal("Operational", (string)Result(results, "all")["PluginStates"][0]["State"]);
            Assert.Equal("Stopped", (string)Result(results, "state")["PluginState"]["State"]);
            // Earlier plugin states are dropped up to the first Stopped, after which exactly
            // Stopped and Operational must follow.
            Assert.Equal(new[] { "Stopped", "Operational" }, run.States("Plugin-Fake").Select(state => (string)JObject.Parse(state)["State"]).SkipWhile(state => state != "Stopped"));
            // The mapping file is stored in the plugin's folder as <PluginName>Mappings.xml.
            Assert.Equal("<Map />", File.ReadAllText(Path.Combine(run.Dir, "configurations", "Fake", "FakeMappings.xml")));
            Assert.Equal("<Map />", Encoding.UTF8.GetString((byte[])Result(results, "read-mapping")["Content"]));
            Assert.Equal("<New />", Encoding.UTF8.GetString((byte[])Result(results, "read-config")["Content"]));
            // An unknown plugin gives an Error result rather than an exception field.
            Assert.Equal(Error, (string)Result(results, "unknown")["Type"]);
            await run.Manager.StopAgentManager();
        }

        [Fact]
        public async Task AgentTasks_StopAndStartTheAgent()
        {
            // The first start is sent while the agent is already running, followed by a stop and a
            // start.
            using var run = new OtaRun(Tasks(Task("Luna.StartLunaAgentTask", "start-running"), Task("Luna.StopLunaAgentTask", "stop"), Task("Luna.StartLunaAgentTask", "start")), active: true);
            await run.Manager.StartAgentManager();
            run.Results();

            // Skip(1) drops the first Running. Exactly Stopped, Starting and Running must follow,
            // so the first start on a running agent sent no state.
            Assert.Equal(new[] { "Stopped", "Starting", "Running" }, run.States("AgentManager").SkipWhile(state => state != "Running").Skip(1));
            await run.Manager.StopAgentManager();
        }

        [Fact]
        public void PerformanceIndicators_AreMeasured()
        {
            using var run = new OtaRun(Tasks(Task("Utilities.GetPerformanceIndicatorTask", "performance")));
            run.Connect();
            var result = Result(run.Results(), "performance");

            Assert.True((long)result["UsedRamInBytes"] > 0);
            Assert.True((long)result["UsedDiskSpaceBytes"] > 0);
            // The OS information is the description and the architecture joined by one space.
            Assert.Equal(RuntimeInformation.OSDescription + " " + RuntimeInformation.OSArchitecture, (string)result["OperatingSystemInformation"]);
        }

        [Fact]
        public void Update_TakesTheInstallFolderBelowTheProgramFolderOnly()
        {
            // The install folder is created below the folder of the entry assembly, which is what
            // the relative task refers to.
            var install = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "update", "install")).FullName;
            // The absolute temporary path lies outside the program folder, and backslashes are
            // doubled so that Windows paths stay valid JSON.
            using var run = new OtaRun(Tasks(Task("Luna.UpdateLunaTask", "update", ", \"InstallDirectory\": \"" + Path.GetTempPath().Replace("\\", "\\\\") + "\", \"UseSameSettings\": true"),
                Task("Luna.UpdateLunaTask", "relative", ", \"InstallDirectory\": \"update/install\", \"NewStartFile\": \"missing.dll\"")));
            // A working directory other than the program folder, as for a service.
            var workingDirectory = Directory.GetCurrentDirectory();
            // The working directory is the run folder, so a relative path resolved against it
            // would not find update/install.
            Directory.SetCurrentDirectory(run.Dir);
            run.Connect();
            var results = run.Results();
            Directory.SetCurrentDirectory(workingDirectory);

            Assert.Contains("is not a subdirectory of", (string)Result(results, "update")["Exception"]);
            // The relative path was resolved against the program folder, and the missing start
            // file is named with that full path.
            Assert.Contains(Path.Combine(install, "missing.dll") + " does not exist", (string)Result(results, "relative")["Exception"]);
        }

        [Fact]
        public void LinuxUpdater_BacksUpCleansCopiesAndRestartsWithNoInput()
        {
            // Only Linux runs the generated bash script. On other platforms the test returns
            // without checks.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return;
            var baseDirectory = Directory.CreateTempSubdirectory("ota-base").FullName;
            var install = Directory.CreateDirectory(Path.Combine(baseDirectory, "update", "install")).FullName;
            File.WriteAllText(Path.Combine(baseDirectory, "old.txt"), "old");
            File.WriteAllText(Path.Combine(install, "new.txt"), "new");
            // Excluding "update" keeps the update folder, with its backup, install folder and
            // script, through Clean. The argument "a b" must stay a single argument.
            var settings = new UpdateSettings
            {
                BaseDirectory = baseDirectory,
                UpdateDirectory = Path.Combine(baseDirectory, "update"),
                BackupDirectory = Path.Combine(baseDirectory, "update", "backup"),
                InstallDirectory = install,
                ExcludedDirectories = new List<string> { "update" },
                Clean = true,
                NewStartFile = Path.Combine(baseDirectory, "missing.dll"),
                NewStartArguments = { "a b" }
            };
            var script = Path.Combine(baseDirectory, "update", "updater.sh");
            // GetBatchCommands returns the script lines, which are written to a file and run with
            // bash.
            File.WriteAllLines(script, new LinuxConsoleUpdater().GetBatchCommands(settings, null));
            string output;
            using (var bash = Process.Start(new ProcessStartInfo("bash", script) { RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                output = bash.StandardOutput.ReadToEnd();
                bash.WaitForExit();
            }

            // The script quotes each start argument and appends --noinput.
            Assert.Contains("newStartArguments=\"a b\" \"--noinput\"", output);
            Assert.Contains("dotnet \"$NewStartFile\" \"a b\" \"--noinput\"", File.ReadAllText(script));
            Assert.Equal("new", File.ReadAllText(Path.Combine(baseDirectory, "new.txt")));
            // Clean removed the old file from the base folder, and the backup holds a copy of it.
            Assert.False(File.Exists(Path.Combine(baseDirectory, "old.txt")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(baseDirectory, "update", "backup", "old.txt")));
            Directory.Delete(baseDirectory, true);
        }

        [Fact]
        public void LinuxUpdater_RestoresTheBackupAndStartsTheOldProgramWhenTheCopyFails()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return;
            // No install folder is created, so copying the new files fails and the script must
            // fall back.
            var baseDirectory = Directory.CreateTempSubdirectory("ota-base").FullName;
            var update = Directory.CreateDirectory(Path.Combine(baseDirectory, "update")).FullName;
            File.WriteAllText(Path.Combine(baseDirectory, "old.txt"), "old");
            // Stands in for dotnet: prints what it would start.
            File.WriteAllText(Path.Combine(update, "dotnet"), "#!/bin/bash\necho \"started $1\"\n");
            // Without the execute bit, bash could not run this file when it finds it on PATH.
            File.SetUnixFileMode(Path.Combine(update, "dotnet"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var settings = new UpdateSettings
            {
                BaseDirectory = baseDirectory,
                UpdateDirectory = update,
                BackupDirectory = Path.Combine(update, "backup"),
                InstallDirectory = Path.Combine(update, "install"),
                ExcludedDirectories = new List<string> { "update" },
                Clean = true,
                NewStartFile = "new.dll"
            };
            var script = Path.Combine(update, "updater.sh");
            File.WriteAllLines(script, new LinuxConsoleUpdater().GetBatchCommands(settings, null));
            var start = new ProcessStartInfo("bash", script) { RedirectStandardOutput = true };
            // The update folder comes first on PATH, so the script runs this dotnet and its output
            // shows what would be started.
            start.Environment["PATH"] = update + ":" + start.Environment["PATH"];
            string output;
            using (var bash = Process.Start(start))
            {
                output = bash.StandardOutput.ReadToEnd();
                bash.WaitForExit();
            }

            // The restore brings back the old file that Clean had removed.
            Assert.Equal("old", File.ReadAllText(Path.Combine(baseDirectory, "old.txt")));
            // The old program is started with the current process's first command line argument,
            // and new.dll is never started.
            Assert.Contains("started " + Environment.GetCommandLineArgs()[0], output);
            Assert.DoesNotContain("started new.dll", output);
            Directory.Delete(baseDirectory, true);
        }

        [Fact]
        public void UtilityTasks_DownloadUnzipAndRefuseEscapingEntries()
        {
            // leaveOpen keeps the MemoryStream usable after the archive is disposed, which is when
            // the archive's central directory is written.
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                using (var writer = new StreamWriter(archive.CreateEntry("sub/readme.txt").Open()))
                    writer.Write("zipped");
            // Binding to port 0 lets the OS pick a free port. The listener is then stopped so that
            // HttpListener can take that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using var http = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
            http.Start();
            // Answers only the first request, with the zip bytes, whatever its path.
            http.GetContextAsync().ContinueWith(context => { context.Result.Response.OutputStream.Write(zip.ToArray()); context.Result.Response.Close(); });

            using var run = new OtaRun(Tasks(
                Task("Utilities.DownloadFileTask", "download", $", \"Url\": \"http://127.0.0.1:{port}/sample.zip\", \"TargetPath\": \"$(LunaAppDataPath)dl/sample.zip\""),
                Task("Utilities.UnzipFileTask", "unzip", ", \"SourceZipFilePath\": \"$(LunaAppDataPath)dl/sample.zip\", \"TargetDirectoryPath\": \"$(LunaAppDataPath)out\""),
                Task("Utilities.UnzipFileTask", "escaping", ", \"SourceZipFilePath\": \"$(LunaAppDataPath)escaping.zip\", \"TargetDirectoryPath\": \"$(LunaAppDataPath)out\""),
                Task("Utilities.ConsoleBeepTask", "beep", ", \"Frequency\": 800, \"Duration\": 100")));
            // The escaping archive is written into the run folder after OtaRun exists. Its entry
            // name points one level above the target folder.
            using (var archive = ZipFile.Open(Path.Combine(run.Dir, "escaping.zip"), ZipArchiveMode.Create))
                archive.CreateEntry("../escaped.txt");
            run.Connect();
            var results = run.Results();

            Assert.Equal("zipped", File.ReadAllText(Path.Combine(run.Dir, "out", "sub", "readme.txt")));
            // The unzip refuses the entry, and nothing is written beside the target folder.
            Assert.Contains("would be extracted outside", (string)Result(results, "escaping")["Exception"]);
            Assert.False(File.Exists(Path.Combine(run.Dir, "escaped.txt")));
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                Assert.Equal("System.PlatformNotSupportedException", (string)Result(results, "beep")["ExceptionType"]);
        }

        [Fact]
        public async Task ReadLogsAndPluginConfigurations_ZipsSettingsPluginFilesAndLogsWhenAsked()
        {
            using var run = new OtaRun(Tasks(
                Task("LunaConfig.ReadLunaLogsAndPluginConfigurationsTask", "configs"),
                Task("LunaConfig.ReadLunaLogsAndPluginConfigurationsTask", "logs", ", \"ReadLogs\": true")), active: true);
            await run.Manager.StartAgentManager();
            var results = run.Results();
            // Opens a task's Content bytes as a zip archive and returns the full names of its
            // entries.
            string[] Entries(string id) => new ZipArchive(new MemoryStream((byte[])Result(results, id)["Content"])).Entries.Select(e => e.FullName).ToArray();

            Assert.Contains("Configs/appsettings.xml", Entries("configs"));
            Assert.Contains("Configs/configurations/InputPlugins/Fake/Fake.xml", Entries("configs"));
            Assert.Contains("Configs/configurations/mappings.xml", Entries("configs"));
            // Without ReadLogs the archive holds only configuration entries, and no entry under
            // Logs/.
            Assert.DoesNotContain(Entries("configs"), e => e.StartsWith("Logs/"));
            Assert.Contains("Logs/OTA.log", Entries("logs"));
            await run.Manager.StopAgentManager();
        }

        [Fact]
        public void Requests_RefuseForbiddenTasksAndStopAfterATerminatingFailure()
        {
            // Forbidden names are listed with mixed case and spaces, and the first entry does not
            // appear in this request. The read of a missing file is marked
            // TerminateRequestOnFailure.
            using var run = new OtaRun(Tasks(
                Task("Utilities.GetPerformanceIndicatorTask", "forbidden"),
                Task("Utilities.NoSuchTask", "unknown-type"),
                Task("FileSystem.ReadFileTask", "fails", ", \"Path\": \"$(LunaAppDataPath)missing.txt\", \"TerminateRequestOnFailure\": true"),
                Task("FileSystem.ListDirectoryContentTask", "skipped", ", \"Path\": \"$(LunaAppDataPath)\"")), forbiddenTasks: "ConsoleBeepTask, getperformanceindicatortask");
            run.Connect();
            var results = run.Results();

            // The name in the configuration matched even though its case differed.
            Assert.Contains("forbidden by configuration", (string)Result(results, "forbidden")["Exception"]);
            Assert.Contains("There is no processor", (string)Result(results, "unknown-type")["Exception"]);
            Assert.Equal(Error, (string)Result(results, "fails")["Type"]);
            // Forbidden and unknown tasks do not end the request, but the terminating failure
            // does, so the last task gets no result.
            Assert.Equal(3, results.Count);
        }

        [Fact]
        public void Requests_AnswerATaskWithoutProcessorWithAnError()
        {
            using var run = new OtaRun(Tasks(Task("Utilities.GetPerformanceIndicatorTask", "unprocessed")));
            using var cancellation = new CancellationTokenSource();
            // The provider registers only logging, the run's options and the connection, so no
            // task processor exists for the request.
            var connection = new ServiceCollection().AddLogging().AddSingleton(run.Manager.OtaClientOptions).AddSingleton<IOtaClientConnection, OtaClientConnection>()
                .BuildServiceProvider().GetRequiredService<IOtaClientConnection>();
            // The Running state is sent before the run starts.
            connection.SendStateUpdatesAsync(new StateUpdate("AgentManager", "Running"));
            connection.RunAsync(cancellation.Token);

            Assert.Contains("There is no processor", (string)Result(run.Results(), "unprocessed")["Exception"]);
            // Cancelling the token ends RunAsync at the end of the test.
            cancellation.Cancel();
        }
    }
}
