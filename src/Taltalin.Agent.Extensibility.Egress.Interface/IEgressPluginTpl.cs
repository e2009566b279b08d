using System;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Newtonsoft.Json.Linq;
using Taltalin.Agent.Extensibility.CommonPluginHelpers;

namespace Taltalin.Agent.Extensibility.Egress.Interface
{
    /// <summary>
    /// An egress plugin: the agent links it as the target of the messages its mappings route to it.
    /// </summary>
    public interface IEgressPluginTpl : ITargetBlock<JObject>, IDisposable
    {
        string Name { get; }

        event StateChangedDelegate StateChanged;

        Task StartAsync();

        Task StopAsync();
    }

    /// <summary>
    /// The configuration that an egress plugin's static LoadConfig returns.
    /// </summary>
    public interface IEgressConfiguration
    {
    }
}
