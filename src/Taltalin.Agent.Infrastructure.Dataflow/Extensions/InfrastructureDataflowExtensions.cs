/*
 * Registers the message translation services and the generic message builder and filtered
 * multiplexer factories as singletons, so each container shares one instance per service. Open
 * generic registrations give one shared instance per closed type combination.
 */
using Microsoft.Extensions.DependencyInjection;
using Taltalin.Agent.Infrastructure.Dataflow.MessageBuilder;
using Taltalin.Agent.Infrastructure.Dataflow.MessageBuilder.Translator;

namespace Taltalin.Agent.Infrastructure.Dataflow.Extensions
{
    public static class InfrastructureDataflowExtensions
    {
        public static IServiceCollection AddInfrastructureDataflow(this IServiceCollection serviceCollection)
        {
            return serviceCollection
                .AddSingleton<IMapper, Mapper>()
                .AddSingleton<IMessageFilter, MessageFilter>()
                .AddSingleton(typeof(IMessageBuilderFactory<,,>), typeof(MessageBuilderFactory<,,>))
                .AddSingleton(typeof(IFilteredMultiplexerFactory<,>), typeof(FilteredMultiplexerFactory<,>));
        }
    }
}
