/*
 * Contract that produces batch command lines for an update from its settings and the host.
 */
namespace OtaClientService.TaskProcessing.Scripts.Updater
{
    using System.Collections.Generic;
    using OtaClient.Service.Interfaces;

    public interface IUpdater
    {
        IEnumerable<string> GetBatchCommands(UpdateSettings updateSettings, IOtaLunaDownstream downstream);
    }
}
