/*
 * Returns the lines of the embedded WindowsServiceUpdater.ps1 script unchanged, ignoring the
 * settings and downstream it receives.
 */
using Microsoft.Extensions.FileProviders;
using OtaClient.Service.Interfaces;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using static System.Environment;

namespace OtaClientService.TaskProcessing.Scripts.Updater
{
    public class WindowsServicePowerShellUpdater : IUpdater
    {
        public IEnumerable<string> GetBatchCommands(UpdateSettings updateSettings, IOtaLunaDownstream downstream)
        {
            var fileProvider = new EmbeddedFileProvider(Assembly.GetExecutingAssembly());

            // The embedded file is looked up by its dotted resource path, and the stream is
            // disposed once reading ends or enumeration stops.
            using (var textReader = new StreamReader(fileProvider.GetFileInfo("TaskProcessing.Scripts.Updater.WindowsServiceUpdater.ps1").CreateReadStream()))
            {
                while (textReader.Peek() >= 0)
                {
                    yield return textReader.ReadLine();
                }
            }
        }
    }
}
