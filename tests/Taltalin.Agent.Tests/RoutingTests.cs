/*
 * Tests the agent's routing through the services registered by AddAgentManager. Mapping XML is
 * written to a temporary file and loaded into a MappingConfig. InfrastructureFactory then wires
 * ingress plugins to mappings and egress plugins by IngressKey. The other tests check that an
 * egress start failure surfaces from BuildAsync, that condition values are parsed independent of
 * culture, and that the filtered multiplexer routes by key and completes its targets.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Taltalin.Agent.Application.Core;
using Taltalin.Agent.Application.Core.Configuration.Mapping;
using Taltalin.Agent.Application.Core.Extensions;
using Taltalin.Agent.Extensibility.Egress.Interface;
using Taltalin.Agent.Extensibility.Ingress.Interface;
using Taltalin.Agent.Infrastructure.Dataflow;
using Taltalin.Agent.Infrastructure.Dataflow.MessageBuilder.Translator;
using Xunit;

namespace Taltalin.Agent.Tests
{
    public class RoutingTests
    {
        /// <summary>
        /// The "machine" mapping has an And group (Temperature &gt; 20 and Machine = M1) and an Or
        /// group (Forced = true). The test expects a message to pass when either group holds. The
        /// "dynamic" mapping has no conditions.
        /// </summary>
        private const string Mappings = @"<MappingConfig><Mappings>
  <Mapping>
    <IngressKey>machine</IngressKey>
    <Conditions>
      <Condition logic=""And""><ConditionItems>
        <ConditionItem name=""Temperature"" condition=""Greater"">20</ConditionItem>
        <ConditionItem name=""Machine"" condition=""Equal"">M1</ConditionItem>
      </ConditionItems></Condition>
      <Condition logic=""Or""><ConditionItems>
        <ConditionItem name=""Forced"" condition=""Equal"">true</ConditionItem>
      </ConditionItems></Condition>
    </Conditions>
    <Event>
      <Timestamp>$(Timestamp)</Timestamp><Version>1</Version><Type>temperature</Type><Id>$(GUID)</Id>
      <Metas><Meta name=""machine"">$(Machine)</Meta><Meta name=""$(*)"">$(*)</Meta></Metas>
      <Datas><Data name=""value"">$(Temperature)</Data><Data name=""$(*)"">$(*)</Data></Datas>
    </Event>
    <TargetPlugins><TargetPlugin>mqtt</TargetPlugin></TargetPlugins>
  </Mapping>
  <Mapping>
    <IngressKey>dynamic</IngressKey>
    <Event><Timestamp>$(Timestamp)</Timestamp><Version>$(Source)</Version><Type>Dynamic</Type><DataType>$(Name)</DataType></Event>
    <TargetPlugins><TargetPlugin>mqtt</TargetPlugin></TargetPlugins>
  </Mapping>
</Mappings></MappingConfig>";

        private static MappingConfig Load(string mappings)
        {
            // MappingConfig.Load takes a path, so the XML goes through a temporary file first.
            var file = Path.GetTempFileName();
            File.WriteAllText(file, mappings);
            var mappingConfig = new MappingConfig();
            mappingConfig.Load(file);
            return mappingConfig;
        }

        [Fact]
        public async Task MessagesAreRoutedByIngressKeyThroughTheirMapping()
        {
            var mappingConfig = Load(Mappings);
            var factory = new ServiceCollection().AddLogging().AddAgentManager().BuildServiceProvider().GetRequiredService<InfrastructureFactory>();
            var ingress = new TestIngressPlugin("in");
            var finished = new TestIngressPlugin("finished");
            var egress = new TestEgressPlugin("mqtt");

            // Awaiting BuildAsync gives back a task for the whole chain, which is awaited after
            // the ingress plugins complete. finished is listed first so that it completes while
            // the other keeps routing.
            var completion = await factory.BuildAsync(new List<IIngressPlugin> { finished, ingress }, new List<IEgressPluginTpl> { egress }, mappingConfig, CancellationToken.None);
            // An ingress plugin that ends early leaves the others routing.
            finished.Complete();
            await finished.Completion;
            // 1000 passes the And group. 1001 fails it (M2) and has no Forced flag. 1002 passes
            // only through the Or group. Key 'other' has no mapping. The dynamic message goes to
            // the second mapping.
            ingress.Post(JObject.Parse("{IngressKey:'machine', Timestamp:1000, Machine:'M1', Temperature:25}"));
            ingress.Post(JObject.Parse("{IngressKey:'machine', Timestamp:1001, Machine:'M2', Temperature:25}"));
            ingress.Post(JObject.Parse("{IngressKey:'machine', Timestamp:1002, Machine:'M2', Temperature:5, Forced:true}"));
            ingress.Post(JObject.Parse("{IngressKey:'other', Timestamp:1003, Machine:'M1', Temperature:25}"));
            ingress.Post(JObject.Parse("{IngressKey:'dynamic', Timestamp:7, Source:'plc', Name:'Speed', Data:3.5}"));
            // Each mapping completes the shared egress plugin when its chain ends, so the messages
            // are awaited before the chain is completed.
            for (var wait = 0; egress.Received.Count < 4 && wait < 100; wait++)
                await Task.Delay(50);
            ingress.Complete();
            await completion;

            // Sorting by timestamp puts the dynamic event (7) first, then 1000, then 1002.
            var events = egress.Received.Where(message => message != null).OrderBy(message => (long)message["timestamp"]).ToList();
            Assert.Equal(3, events.Count);
            var first = events[1];
            Assert.Equal(1000, (long)first["timestamp"]);
            Assert.Equal("temperature", (string)first["type"]);
            Assert.Matches("^[0-9a-f-]{36}$", (string)first["id"]);
            Assert.Equal("M1", (string)first["meta"]["machine"]);
            // The $(*) copy in Metas brings IngressKey into meta, but the expected data section
            // has no IngressKey.
            Assert.Equal("machine", (string)first["meta"]["IngressKey"]);
            Assert.Equal(25, (int)first["data"]["value"]);
            Assert.Null(first["data"]["IngressKey"]);
            Assert.Equal(1002, (long)events[2]["timestamp"]);
            // The dynamic event does not follow its template. Version holds the ingress key, type
            // holds Source, and key plus the single data field hold the lower-cased Name, with the
            // value as the string '3.5'.
            Assert.Equal(JObject.Parse("{timestamp:7, version:'dynamic', type:'plc', key:'speed', data:{speed:'3.5'}}"), events[0]);
            Assert.True(egress.Completion.IsCompleted);
        }

        [Fact]
        public async Task AnEgressPluginThatFailsToStartFailsTheBuild()
        {
            var mappingConfig = Load(Mappings);
            var factory = new ServiceCollection().AddLogging().AddAgentManager().BuildServiceProvider().GetRequiredService<InfrastructureFactory>();
            // StartAsync runs this delegate, so the IOException is thrown when the build starts
            // the egress plugin.
            var egress = new TestEgressPlugin("mqtt") { Start = () => throw new IOException("broker settings") };

            await Assert.ThrowsAsync<IOException>(() => factory.BuildAsync(new List<IIngressPlugin> { new TestIngressPlugin("in") }, new List<IEgressPluginTpl> { egress }, mappingConfig, CancellationToken.None));
        }

        [Fact]
        public void ConditionValuesAreReadInTheInvariantCulture()
        {
            // The threshold becomes 20.5. Parsed under de-DE, where the dot separates thousands,
            // "20.5" would not read as twenty and a half. With the invariant culture, 25.5 passes
            // and 20.25 fails.
            var mappingConfig = Load(Mappings.Replace(">20<", ">20.5<"));
            var mapper = new ServiceCollection().AddLogging().AddAgentManager().BuildServiceProvider().GetRequiredService<IMapper>();
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.NotNull(mapper.Translate(JObject.Parse("{IngressKey:'machine', Machine:'M1', Temperature:25.5}"), mappingConfig.Mappings[0]));
                Assert.Null(mapper.Translate(JObject.Parse("{IngressKey:'machine', Machine:'M1', Temperature:20.25}"), mappingConfig.Mappings[0]));
            }
            finally
            {
                // Restores the culture even when an assertion throws, so later tests on this
                // thread are not affected.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public async Task FilteredMultiplexerRoutesByKeyAndCompletesItsTargets()
        {
            var factory = new ServiceCollection().AddLogging().AddAgentManager().BuildServiceProvider().GetRequiredService<IFilteredMultiplexerFactory<string, JObject>>();
            // Messages are routed by their Key field. Key "c" has no target and is expected to be
            // dropped.
            var multiplexer = factory.CreateMultiplexer(message => (string)message["Key"], CancellationToken.None);
            var first = new TestEgressPlugin("a");
            var second = new TestEgressPlugin("b");
            multiplexer.AddTarget("a", first);
            multiplexer.AddTarget("b", second);

            foreach (var key in new[] { "a", "b", "c", "a" })
                await multiplexer.SendAsync(new JObject { ["Key"] = key });
            multiplexer.Complete();
            // WhenAll only finishes if completing the multiplexer also completes both targets.
            // Each target keeps its messages in arrival order.
            await Task.WhenAll(multiplexer.Completion, first.Completion, second.Completion);

            Assert.Equal(new[] { "a", "a" }, first.Received.Select(message => (string)message["Key"]));
            Assert.Equal(new[] { "b" }, second.Received.Select(message => (string)message["Key"]));
        }
    }
}
