/*
 * Decides whether it can handle a given task and type, then processes it into a result.
 */
namespace OtaClient.Service.Interfaces
{
    using DTOs.Tasks;
    using System;
    using System.Threading.Tasks;

    public interface ITaskProcessor
    {
        bool CanProcess(Type taskType, OtaTask task);

        Task<OtaTask.Result> Process(OtaTask task);
    }
}
