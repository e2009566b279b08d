/*
 * Answers a performance-indicator task with figures for the running process and the core
 * directory. It reports CPU seconds used, working-set RAM, the summed length of every file under
 * the core directory and the OS description plus architecture. Process hands only
 * GetPerformanceIndicatorTask instances to the private builder and throws for any other task, so
 * CanProcess is expected to have matched first.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DTOs.Tasks;
using DTOs.Tasks.Utilities;
using OtaClient.Service.Interfaces;

namespace OtaClientService.TaskProcessing
{
    public class OsInformationTaskProcessor : ITaskProcessor
    {
        private readonly IOtaLunaDownstream _downstream;

        public OsInformationTaskProcessor(IOtaLunaDownstream downstream)
        {
            this._downstream = downstream;
        }

        public bool CanProcess(Type taskType, OtaTask task)
        {
            // The match is on the supplied type argument alone; the task instance is ignored here.
            return taskType == typeof(GetPerformanceIndicatorTask);
        }

        public async Task<OtaTask.Result> Process(OtaTask task)
        {
            if (task is GetPerformanceIndicatorTask getPerformanceTask) return await GetPerformanceIndicator(getPerformanceTask);
            throw new InvalidOperationException();
        }

        private async Task<GetPerformanceIndicatorTask.Result> GetPerformanceIndicator(GetPerformanceIndicatorTask task)
        {
            var coreDirectory = this._downstream.CoreDirectory;
            // A missing directory reference and a directory absent from disk fail with different
            // exception types.
            if(coreDirectory == null)
                throw
                    new System.InvalidOperationException("coreDirectory is null");
            // Refresh drops the cached file-system state so that Exists reflects the disk now, not
            // when the DirectoryInfo was first populated.
            coreDirectory.Refresh();
            if (!coreDirectory.Exists)
            {
                throw
                    new Exception($"coreDirectory '{coreDirectory.FullName}' not found");
            }
            // This completes immediately, so all the work below runs synchronously on the caller's
            // thread.
            await Task.CompletedTask;
            var process = System.Diagnostics.Process.GetCurrentProcess();
            
            return new GetPerformanceIndicatorTask.Result()
            {
                Id = task.Id,
                ProcessTotalSeconds = process.TotalProcessorTime.TotalSeconds,
                UsedRamInBytes = process.WorkingSet64,
                UsedDiskSpaceBytes = coreDirectory
                    .GetFiles("*.*", System.IO.SearchOption.AllDirectories).Sum(file => file.Length),
                OperatingSystemInformation = RuntimeInformation.OSDescription + " " +
                                             $"{RuntimeInformation.OSArchitecture}"
            };
        }
    }
}
