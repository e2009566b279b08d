/*
 * Routes three Luna task types to matching calls on the injected downstream, awaits each call, and
 * returns a result that sets only the task's Id. CanProcess judges the declared type, while
 * Process switches on the task object's runtime type, so callers check CanProcess first; any other
 * task makes Process throw ArgumentException.
 */
using System;
using System.Threading.Tasks;
using DTOs.Tasks;
using DTOs.Tasks.Luna;
using OtaClient.Service.Interfaces;

namespace OtaClientService.TaskProcessing
{
    public class LunaAgentTaskProcessor : ITaskProcessor
    {
        private readonly IOtaLunaDownstream _downstream;

        public LunaAgentTaskProcessor(IOtaLunaDownstream downstream )
        {
            _downstream = downstream;
        }
        /// <summary>
        /// The task argument is ignored; only exact equality with one of the three types decides.
        /// </summary>
        public bool CanProcess(Type taskType, OtaTask task)
        {
            return taskType == typeof(StartLunaAgentTask) ||
                   taskType == typeof(ShutdownLunaTask) ||
                   taskType == typeof(StopLunaAgentTask);
        }

        public async Task<OtaTask.Result> Process(OtaTask task)
        {
            // Type patterns match on the runtime type, so a subclass of a handled task also lands
            // in its case, even though CanProcess rejects that exact type.
            switch (task)
            {
                case StartLunaAgentTask startTask:
                    return await StartLunaAgent(startTask);
                case StopLunaAgentTask stopTask:
                    return await StopLunaAgent(stopTask);
                case ShutdownLunaTask shutdownTask:
                    return await ShutdownLuna(shutdownTask);
                default:
                    throw new ArgumentException("Invalid type of task");
            }
        }
        private async  Task<StartLunaAgentTask.Result> StartLunaAgent(StartLunaAgentTask task)
        {
            // If the downstream call throws, the exception propagates and no result is built.
            await _downstream.StartAgentManager();
            return new StartLunaAgentTask.Result()
            {
                Id = task.Id,
            };
        }

        private async Task<StopLunaAgentTask.Result> StopLunaAgent(StopLunaAgentTask task)
        {
            await _downstream.StopAgentManager();
            return new StopLunaAgentTask.Result()
            {
                Id = task.Id,
            };
        }

        private async Task<ShutdownLunaTask.Result> ShutdownLuna(ShutdownLunaTask task)
        {
            await _downstream.Shutdown();
            return new ShutdownLunaTask.Result()
            {
                Id = task.Id,
            };
        }
    }
}
