/*
 * Contract for a client connection that keeps its task processors in a thread-safe bag, runs until
 * cancelled, and sends state updates and agent-manager-initialized messages.
 */
namespace OtaClient.Service.Interfaces
{
    using System.Collections.Concurrent;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IOtaClientConnection
    {
        ConcurrentBag<ITaskProcessor> Processors { get; }

        Task RunAsync(CancellationToken cancellation);

        Task SendStateUpdatesAsync(params OTASignalRDTOs.State.StateUpdate[] updates);

        Task SendAgentManagerInitializedMessageAsync(DTOs.RestAPI.AgentManagerInitializedMessage message);
    }
}
