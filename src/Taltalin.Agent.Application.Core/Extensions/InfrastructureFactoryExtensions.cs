using Microsoft.Extensions.DependencyInjection;
using Taltalin.Agent.Infrastructure.Dataflow.Extensions;

namespace Taltalin.Agent.Application.Core.Extensions
{
    public static class InfrastructureFactoryExtensions
    {
        /// <summary>
        /// Adds the infrastructure dataflow services and the infrastructure factory as singleton to the dependency injection container
        /// </summary>
        public static IServiceCollection AddInfrastructureFactory(this IServiceCollection serviceCollection) => serviceCollection
            .AddInfrastructureDataflow()
            .AddSingleton<InfrastructureFactory>();
    }
}
