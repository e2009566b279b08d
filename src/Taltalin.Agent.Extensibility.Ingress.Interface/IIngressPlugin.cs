using System;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Newtonsoft.Json.Linq;
using Taltalin.Agent.Extensibility.CommonPluginHelpers;

namespace Taltalin.Agent.Extensibility.Ingress.Interface
{
    /// <summary>
    /// An ingress plugin: the agent links it as the source of the messages it reads.
    /// </summary>
    public interface IIngressPlugin : ISourceBlock<JObject>, IDisposable
    {
        string Name { get; }

        event StateChangedDelegate StateChanged;

        Task StartAsync();

        Task StopAsync();
    }
}
