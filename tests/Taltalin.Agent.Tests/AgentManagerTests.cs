/*
 * Checks AgentManager against a temporary settings folder that declares no plugins. The tests
 * cover a normal start and stop with its state sequence and log line, a start that fails on a
 * missing mapping file, and that PluginResolver does not make an unrelated assembly loadable by
 * name.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Taltalin.Agent.Application.Core;
using Taltalin.Agent.Extensibility.Resolver;
using Xunit;

namespace Taltalin.Agent.Tests
{
    public class AgentManagerTests
    {
        private static string WriteSettings(string mappingFileName)
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "mappings.xml"), "<MappingConfig><Mappings /></MappingConfig>");
            // The mapping file name is a parameter, so passing "missing.xml" points the agent at a
            // file that does not exist. The log is written under the folder's logs subfolder.
            File.WriteAllText(Path.Combine(folder, "appsettings.xml"), $@"<AgentConfiguration>
  <IngressPlugins /><EgressPlugins />
  <Mappings><FilePath>$(LunaAppDataPath)</FilePath><FileName>{mappingFileName}</FileName></Mappings>
  <Logger><FilePath>{folder}/logs</FilePath><FileName>agent.log</FileName><LogLevel>Information</LogLevel></Logger>
  <Mode>Live</Mode>
</AgentConfiguration>");
            return folder;
        }

        [Fact]
        public async Task StartsFromSettingsFileAndStops()
        {
            var folder = WriteSettings("mappings.xml");
            var states = new List<AgentManager.States>();
            var agentManager = new AgentManager(Path.Combine(folder, "appsettings.xml"));
            agentManager.StateChanged += states.Add;

            await agentManager.StartAsync();
            await agentManager.StopAsync();

            // StateChanged reports each transition in order: Starting, Running and then Stopped.
            Assert.Equal(new[] { AgentManager.States.Starting, AgentManager.States.Running, AgentManager.States.Stopped }, states);
            Assert.Contains("Luna startup complete", File.ReadAllText(Path.Combine(folder, "logs", "agent.log")));
        }

        [Fact]
        public void PluginResolverLoadsOnlyTheAssemblyAskedFor()
        {
            // The test's own manifest knows "xunit" (no assembly of its own, listed after
            // xunit.abstractions) and its folder has no runtimes subfolder.
            new PluginResolver(typeof(AgentManagerTests).Assembly.Location);

            // After the resolver is built, loading "xunit" by name still throws
            // FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => AssemblyLoadContext.Default.LoadFromAssemblyName(new AssemblyName("xunit")));
        }

        [Fact]
        public async Task MissingMappingFileFailsTheStart()
        {
            var agentManager = new AgentManager(Path.Combine(WriteSettings("missing.xml"), "appsettings.xml"));

            await Assert.ThrowsAsync<FileNotFoundException>(() => agentManager.StartAsync());

            // A failed start leaves the state at StoppedWhileStarting, and StopAsync must still
            // complete from that state.
            Assert.Equal(AgentManager.States.StoppedWhileStarting, agentManager.State);
            await agentManager.StopAsync();
        }
    }
}
