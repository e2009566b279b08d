/*
 * Registers the agent manager's services as singletons: the mapping and agent configurations, the
 * ingress and egress plugin factories, then the infrastructure factory together with the dataflow
 * services.
 */
using Microsoft.Extensions.DependencyInjection;
using Taltalin.Agent.Application.Core.Configuration.AppSettings;
using Taltalin.Agent.Application.Core.Configuration.Mapping;
using Taltalin.Agent.Extensibility.Egress.Application;
using Taltalin.Agent.Extensibility.Egress.Application.Configuration;
using Taltalin.Agent.Extensibility.Ingress.Application;
using Taltalin.Agent.Extensibility.Ingress.Application.Configuration;
using Taltalin.Agent.Infrastructure.Dataflow;

namespace Taltalin.Agent.Application.Core.Extensions
{
    public static class AgentManagerExtensions
    {
        /// <summary>
        /// A single AgentConfiguration is shared by every consumer of IAgentConfiguration, and it
        /// stays empty until something calls Load on it.
        /// </summary>
        public static IServiceCollection AddAgentManager(this IServiceCollection serviceCollection) => serviceCollection
            .AddSingleton<IMappingConfig, MappingConfig>()
            .AddSingleton<Extensibility.Ingress.Application.IIngressPluginFactory, IngressPluginFactory>()
            .AddSingleton<Extensibility.Egress.Application.IEgressPluginFactory, EgressPluginFactory>()
            .AddSingleton<IAgentConfiguration, AgentConfiguration>()
            .AddInfrastructureFactory();
    }
}
