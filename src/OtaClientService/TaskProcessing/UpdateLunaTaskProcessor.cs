/*
 * Runs a self-update of the running program. It checks an UpdateLunaTask, creates update and
 * backup folders next to the entry assembly, and writes an updater script from the chosen
 * IUpdater's commands. It then starts that script as a separate process. GetUpdater and
 * GetUpdaterFileName pick the same case through IsWindowsService: a .bat file on a Windows
 * console, a .ps1 file run through powershell for a Windows service, and a .sh file on Linux. The
 * updater must still be running when the check timeout ends; only then is the downstream shut down
 * and a result returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DTOs.Tasks;
using DTOs.Tasks.Luna;
using Microsoft.Extensions.Logging;
using OtaClient.Service.Interfaces;
using OtaClientService.TaskProcessing.Scripts.Updater;

namespace OtaClientService.TaskProcessing
{
    public class UpdateLunaTaskProcessor : ITaskProcessor
    {
        private readonly IOtaLunaDownstream _downstream;
        private readonly ILogger<UpdateLunaTaskProcessor> _logger;

        /// <summary>
        /// Folder under the program directory that holds the script, the log and the backup folder.
        /// ValidateInput requires InstallDirectory to sit inside it, and CreateUpdaterSettings
        /// always excludes it.
        /// </summary>
        private const string updateDirectoryName = "update";

        public UpdateLunaTaskProcessor(IOtaLunaDownstream downstream, ILogger<UpdateLunaTaskProcessor> logger)
        {
            _downstream = downstream;
            _logger = logger;
        }

        private async Task<OtaTask.Result> UpdateLuna(UpdateLunaTask task)
        {
            // Validation runs before any folder is created or any file is written, so a rejected
            // task leaves the disk untouched.
            ValidateInput(task);
            var updaterSettings = CreateUpdaterSettings(task);

            // Build Updater with paths
            var updateFilePath = Path.Combine(updaterSettings.UpdateDirectory, GetUpdaterFileName());
            // The script is built by appending, so a script left by an earlier run is removed
            // first; otherwise its commands would run again before the new ones.
            if (File.Exists(updateFilePath))
                File.Delete(updateFilePath);

            foreach (var batchCommand in GetUpdater().GetBatchCommands(updaterSettings, _downstream))
            {
                // AppendAllText creates the file on the first command and adds one command per
                // line after that.
                File.AppendAllText(updateFilePath, $"{batchCommand}{Environment.NewLine}");
            }

            //Start chmod for linux
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // The Linux script is started directly as the process file at the FileName
                // assignment below, so it must be executable first; the wait makes sure chmod has
                // finished before that start.
                using var chmod = System.Diagnostics.Process.Start("chmod", $"+x \"{updateFilePath}\"");
                chmod.WaitForExit();
            }

            //Start Updater with Script inside another Process
            var updaterProcessInfo = new ProcessStartInfo
            {
                CreateNoWindow = false
            };

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // With shell execute the Windows shell opens the .bat file, or resolves
                // "powershell", by itself.
                updaterProcessInfo.UseShellExecute = true;
            }

            // In service mode the script is a .ps1 file, so it is passed to powershell with named
            // parameters instead of being started directly.
            if (IsWindowsService())
            {
                //Allow executions of powershell files
                using var executionPolicy = System.Diagnostics.Process.Start("powershell", "Set-ExecutionPolicy -Scope CurrentUser RemoteSigned");
                // Process.Start may return null, hence the null check. The wait lets the policy
                // change take effect before the script runs.
                executionPolicy?.WaitForExit();

                //Pass all arguments to the powershell file
                updaterProcessInfo.FileName = "powershell";
                // Trailing backslashes are removed because a path ending in a backslash, followed
                // by the closing quote, would be read as an escaped quote. For example, "C:\app\"
                // would swallow the rest of the arguments. -Clean is appended only when Clean is
                // set.
                updaterProcessInfo.Arguments =
                    $"-File \"{updateFilePath}\" -BaseDir \"{updaterSettings.BaseDirectory.Trim().TrimEnd('\\')}\" -BackupDirectory \"{updaterSettings.BackupDirectory.Trim().TrimEnd('\\')}\"{(updaterSettings.Clean ? " -Clean" : string.Empty)}";
            }
            else
            {
                updaterProcessInfo.FileName = updateFilePath;
            }

            // The updater runs from the program directory. The script and backup paths in its
            // arguments are absolute, so they do not depend on this.
            updaterProcessInfo.WorkingDirectory = updaterSettings.BaseDirectory;

            using var updaterProcess = System.Diagnostics.Process.Start(updaterProcessInfo);

            //Updater should not shutdown the core. If so something is wrong
            var terminated = updaterProcess.WaitForExit(task.LunaCheckUpdaterTimeoutInSeconds * 1000);

            // WaitForExit returns true only if the updater exited within the window. For example,
            // with a timeout of 10 the updater must still be running after 10000 ms, or the task
            // fails and the program keeps running.
            if (terminated)
            {
                throw new Exception($"Process has terminated during the {nameof(task.LunaCheckUpdaterTimeoutInSeconds)} {task.LunaCheckUpdaterTimeoutInSeconds}");
            }
            try
            {
                // The current program is shut down only after the updater has proved that it stays
                // alive.
                _downstream.Shutdown();
            }
            catch (Exception e)
            {
                _logger.LogCritical($"Could not call successfully shutdown on {nameof(_downstream)}. {e}", e);
                // If shutdown fails, the updater that is already running is stopped before the
                // exception is rethrown to the caller.
                updaterProcess?.Kill();
                throw;
            }

            return new UpdateLunaTask.Result()
            {
                Id = task.Id
            };
        }

        private UpdateSettings CreateUpdaterSettings(UpdateLunaTask task)
        {
            // The program directory is the folder of the entry assembly; ValidateInput resolves
            // relative paths from the same folder.
            var localDirectory = new FileInfo(Assembly.GetEntryAssembly().Location).DirectoryName;
            var updateDirectory = Path.Combine(localDirectory, updateDirectoryName);

            if (!Directory.Exists(updateDirectory))
            {
                Directory.CreateDirectory(updateDirectory);
            }

            var backupDirectory = Path.Combine(updateDirectory, "backup");
            if (!Directory.Exists(backupDirectory))
            {
                Directory.CreateDirectory(backupDirectory);
            }

            // ProcessId is the id of this process, handed to the script. InstallDirectory is
            // combined with the program directory, so a relative value such as "update/v2" becomes
            // "<program>/update/v2", while an absolute value replaces the program directory
            // entirely.
            var result = new UpdateSettings()
            {
                BaseDirectory = localDirectory,
                UpdateDirectory = updateDirectory,
                BackupDirectory = Path.Combine(updateDirectory, "backup"),
                Logfile = Path.Combine(updateDirectory, "updater.log"),
                Clean = task.Clean,
                ExcludedDirectories = new List<string>()
                {
                    updateDirectoryName
                },
                NewStartArguments = task.NewStartArguments,
                NewStartFile = task.NewStartFile,
                StartDelay = task.UpdaterStartupDelay,
                ProcessId = System.Diagnostics.Process.GetCurrentProcess().Id,
                InstallDirectory = Path.Combine(localDirectory, task.InstallDirectory),
                UseSameSettings = task.UseSameSettings
            };

            if (task.ExcludedDirectories != null && task.ExcludedDirectories.Count > 0)
            {
                result.ExcludedDirectories.AddRange(task.ExcludedDirectories);
            }

            // The update folder is always the first entry; duplicates from the task are dropped.
            // For example, a task list ["logs","update"] gives ["update","logs"].
            result.ExcludedDirectories = result.ExcludedDirectories.Distinct().ToList();

            return result;
        }

        private IUpdater GetUpdater()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return !IsWindowsService() ? new WindowsConsoleUpdater() : new WindowsServicePowerShellUpdater();
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return new LinuxConsoleUpdater();
            }

            // Only Windows and Linux have an updater, so the task fails here on any other
            // platform.
            throw new InvalidOperationException("Couldn't find updater for maschine os");
        }

        private string GetUpdaterFileName()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return IsWindowsService() ? "updater.ps1" : "updater.bat";
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return "updater.sh";
            }

            throw new InvalidOperationException("Couldn't find updater for maschine os");
        }

        private bool IsWindowsService()
        {
            // Running as a Windows service is recognised only by the downstream reporting a
            // non-empty service name.
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && !string.IsNullOrEmpty(_downstream.ServiceName);
        }

        public bool CanProcess(Type taskType, OtaTask task)
        {
            // Only the task type is checked; the task instance does not affect the decision.
            return taskType == typeof(UpdateLunaTask);
        }

        public Task<OtaTask.Result> Process(OtaTask task)
        {
            if (task is UpdateLunaTask)
            {
                return UpdateLuna((UpdateLunaTask)task);
            }

            throw new InvalidOperationException();
        }

        /// <summary>
        /// Walks up from child through its parents and compares the full path strings exactly. It
        /// returns true when child equals parent or lies below it.
        /// </summary>
        private bool IsSubdirectoryOf(DirectoryInfo parent, DirectoryInfo child)
        {
            while (child != null)
            {
                if (parent.FullName.Equals(child.FullName))
                    return true;
                else
                    child = child.Parent;
            }
            return false;
        }

        private void ValidateInput(UpdateLunaTask task)
        {
            if (task.UpdaterStartupDelay < 0)
            {
                throw new ArgumentException($"{nameof(task.UpdaterStartupDelay)} must be >= 0");
            }

            if (task.LunaCheckUpdaterTimeoutInSeconds < 0)
            {
                throw new ArgumentException($"{nameof(task.LunaCheckUpdaterTimeoutInSeconds)} must be >= 0");
            }

            // The check window may not exceed the startup delay handed to the updater. For
            // example, timeout 10 with delay 30 passes, but timeout 40 with delay 30 throws. Equal
            // values are accepted.
            if (task.LunaCheckUpdaterTimeoutInSeconds > task.UpdaterStartupDelay)
            {
                throw new ArgumentException($"{nameof(task.LunaCheckUpdaterTimeoutInSeconds)} must be smaller than {nameof(task.UpdaterStartupDelay)}");
            }

            if (string.IsNullOrEmpty(task.InstallDirectory))
            {
                throw new ArgumentNullException(nameof(task.InstallDirectory));
            }

            // Relative paths are taken from the program folder, as the updater resolves them.
            var localDirectory = new FileInfo(Assembly.GetEntryAssembly().Location).DirectoryName;
            var installDirectory = new DirectoryInfo(Path.Combine(localDirectory, task.InstallDirectory));
            if(!installDirectory.Exists)
            {
                throw new DirectoryNotFoundException("InstallDirectory " + installDirectory.FullName + " does not exist. Make sure the directory exists or change the path to the " + installDirectory.FullName);
            }

            var allowedUpdateDirectory = new DirectoryInfo(Path.Combine(localDirectory, updateDirectoryName));
            // Equality also passes, so the update folder itself is accepted as the install
            // directory.
            if (!IsSubdirectoryOf(allowedUpdateDirectory, installDirectory))
            {
                throw new InvalidOperationException("InstallDirectory " + installDirectory.FullName + " is not a subdirectory of " + allowedUpdateDirectory.FullName + ". Make sure the InstallDirectory is a subdirectory of " + allowedUpdateDirectory.FullName);
            }
            var updateBackupDirectory = new DirectoryInfo(Path.Combine(localDirectory, updateDirectoryName, "backup"));
            // An install directory inside update/backup is rejected.
            if (IsSubdirectoryOf(updateBackupDirectory, installDirectory))
            {
                throw new InvalidOperationException("InstallDirectory " + installDirectory.FullName + " is a subdirectory of " + updateBackupDirectory.FullName + ", which is not allowed. Make sure the InstallDirectory is a subdirectory of " + allowedUpdateDirectory.FullName + ", but not a subdirectory of " + updateBackupDirectory.FullName);
            }

            if (!task.UseSameSettings && string.IsNullOrEmpty(task.NewStartFile))
            {
                throw new InvalidOperationException($"When {nameof(task.UseSameSettings)} is set to false, {nameof(task.NewStartFile)} must be set." +
                                                    $" Make sure to define the new start file or set {nameof(task.UseSameSettings)} to true");
            }

            // A start file is looked up inside the install directory, so a relative name such as
            // "app.exe" must exist there before the update begins.
            if (!task.UseSameSettings && !string.IsNullOrEmpty(task.NewStartFile))
            {
                var startFile = Path.Combine(installDirectory.FullName, task.NewStartFile);
                if(!File.Exists(startFile))
                {
                    throw new FileNotFoundException($"{nameof(task.NewStartFile)} {startFile} does not exist");
                }
            }
        }
    }
}
