/*
 * Builds a Windows batch script that swaps the running console application for a new build and
 * restarts it, falling back to a backup on failure. The script calls a subroutine that sets
 * variables, waits StartDelay seconds, exits if ProcessId still appears in tasklist, rebuilds the
 * backup directory, optionally empties BaseDirectory, copies the install files in, and starts the
 * new exe. Copy and Delete list the file system while the script is generated, so the script names
 * the files that existed at enumeration time. Failed steps jump to the errorLoadBackupAndStart or
 * errorStartOld labels at the end, and one step counter shared through ref numbers the BEGIN and
 * COMPLETED lines.
 */
using Microsoft.Extensions.FileProviders;
using OtaClient.Service.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static OtaClientService.Extensions.StringListExtensions;
using static System.Environment;

namespace OtaClientService.TaskProcessing.Scripts.Updater
{
    public class WindowsConsoleUpdater : IUpdater
    {
        private UpdateSettings _updateSettings;
        private IOtaLunaDownstream downstream;

        /// <summary>
        /// Get the commands of the batch file for the massive update
        /// </summary>
        /// <param name="updateSettings">Settings for the update</param>
        /// <returns>Commands</returns>
        public IEnumerable<string> GetBatchCommands(UpdateSettings updateSettings, IOtaLunaDownstream downstream)
        {
            this.downstream = downstream;
            // Delete reads this field, so it has to be set before enumeration reaches the cleanup
            // step.
            this._updateSettings = updateSettings;

            string[] commandLine = GetCommandLineArgs();

            string oldStartFile = commandLine[0];
            // Example: "app.dll" or "APP.DLL" becomes "app.exe", since the script starts the file
            // directly instead of through dotnet.
            if (!string.IsNullOrEmpty(Path.GetExtension(oldStartFile)) && Path.GetExtension(oldStartFile).Equals(".dll", StringComparison.CurrentCultureIgnoreCase))
            {
                oldStartFile = Path.ChangeExtension(oldStartFile, "exe");
            }

            List<string> oldStartArguments = new List<string>();
            if (commandLine.Length > 1)
            {
                oldStartArguments.AddRange(commandLine.ToList().GetRange(1, commandLine.Length - 1));
            }

            //Start with the same settings
            if (updateSettings.UseSameSettings)
            {
                updateSettings.NewStartArguments = oldStartArguments;
                updateSettings.NewStartFile = oldStartFile;
            }

            oldStartArguments.WrapInQuotes();
            updateSettings.NewStartArguments.WrapInQuotes();

            string oldStartArgumentsStr = string.Join(" ", oldStartArguments);
            string newStartArgumentsStr = string.Join(" ", updateSettings.NewStartArguments);

            int step = 0;

            //Variable set
            yield return "@ECHO off";
            // Code page 65001 is UTF-8, so non-ASCII paths display and resolve correctly.
            yield return "CHCP 65001";
            yield return "TIMEOUT 2 /NOBREAK";
            // The routine's `exit /b` returns only from the CALL; the next two lines pass its
            // errorlevel on as the script's exit code.
            yield return "CALL :updateRoutine";
            yield return "ECHO end";
            yield return "exit /b %errorlevel%";
            // The label sits on its own line after the blank lines.
            yield return "\r\n\r\n\r\n\r\n\r\n\r\n\r\n:updateRoutine";
            yield return "@ECHO off";
            yield return PrintStep("initialize environment", null, ref step);


            yield return "SET BaseDirectory=\"" + updateSettings.BaseDirectory + "\"";
            yield return "SET oldStartFile=\"" + oldStartFile + "\"";
            // The arguments are already quoted one by one, so the value is not wrapped in quotes
            // again.
            yield return "SET oldStartArguments=" + oldStartArgumentsStr + "";

            yield return "SET NewStartFile=\"" + updateSettings.NewStartFile + "\"";
            yield return "SET newStartArguments=" + newStartArgumentsStr + "";

            yield return "SET BackupDirectory=\"" + updateSettings.BackupDirectory + "\"";
            yield return "SET UpdateDirectory=\"" + updateSettings.UpdateDirectory + "\"";
            // nameof gives "ProcessId", the variable searched for in the tasklist check.
            yield return $"SET {nameof(updateSettings.ProcessId)}=\"{updateSettings.ProcessId}\"";
            yield return "SET InstallDirectory=\"" + updateSettings.InstallDirectory + "\"";

            // /d also switches drive when BaseDirectory sits on another drive.
            yield return "CD /d %BaseDirectory%";

            yield return "ECHO.Variables:";
            yield return @"ECHO.	BaseDirectory = %BaseDirectory%";
            yield return @"ECHO.	oldStartFile = %oldStartFile%";
            yield return @"ECHO.	oldStartArguments = %oldStartArguments%";

            yield return @"ECHO.	NewStartFile = %NewStartFile%";
            yield return @"ECHO.	newStartArguments = %newStartArguments%";


            yield return @"ECHO.	BackupDirectory = %BackupDirectory%";
            yield return @"ECHO.	UpdateDirectory = %UpdateDirectory%";
            yield return @"ECHO.	InstallDirectory = %InstallDirectory%";

            yield return PrintComplete(ref step);

            int startDelay = updateSettings.StartDelay;

            // After the delay, tasklist filtered by PID is piped to find; find sets errorlevel 1
            // when nothing matches, meaning the process has ended, and any other value leaves with
            // 1 before anything is changed.
            yield return PrintStep("check if luna stopped", null, ref step);
            yield return "TIMEOUT " + startDelay.ToString() + " /NOBREAK";

            yield return $"tasklist /FI \"PID eq {updateSettings.ProcessId}\" 2>NUL | find /I /N %ProcessId%>NUL";
            yield return @"IF %errorlevel% NEQ 1 exit /b 1";

            yield return PrintComplete(ref step);

            //Delete existing backup directory
            yield return PrintStep("create backup", null, ref step);
            // Any old backup is removed first, so the backup holds only the current files.
            yield return "IF EXIST %BackupDirectory% RD /S /Q %BackupDirectory%";
            yield return "MKDIR %BackupDirectory%";


            //Copy to BackupDirectory
            var backupExcludedDirectories = new List<string>(new string[] {
                new DirectoryInfo(updateSettings.UpdateDirectory).Name });


            // The backup leaves out the folder named by the last segment of UpdateDirectory; a
            // failure jumps to errorStartOld because BaseDirectory is still intact.
            foreach (var line in Copy(updateSettings.BaseDirectory, updateSettings.BackupDirectory, "errorStartOld", backupExcludedDirectories))
                yield return line;
            yield return PrintComplete(ref step);

            //Delete current BaseDirectory
            if (updateSettings.Clean)
            {
                yield return PrintStep("cleanup BaseDirectory", null, ref step);

                foreach (var line in Delete(updateSettings.BaseDirectory, "errorLoadBackupAndStart"))
                    yield return line;

                // Returns to BaseDirectory after its contents were removed.
                yield return "CD %BaseDirectory%";

                yield return PrintComplete(ref step);
            }

            //Copy new files
            yield return PrintStep("Copy new files to BaseDirectory", null, ref step);

            // From here a failure restores the backup, because BaseDirectory may already be partly
            // overwritten.
            foreach (var line in Copy(updateSettings.InstallDirectory, updateSettings.BaseDirectory, "errorLoadBackupAndStart", updateSettings.ExcludedDirectories))
                yield return line;
            yield return PrintComplete(ref step);


            //Start new application
            yield return PrintStep("execute application files", null, ref step);

            //Start new exe
            yield return "TIMEOUT 1 /NOBREAK";

            yield return "ECHO.    START %NewStartFile% %NewStartArguments%";
            // The empty "" is the window title for START, so the quoted path is taken as the
            // program.
            yield return "START \"\" %NewStartFile% %NewStartArguments%";

            yield return PrintComplete(ref step);
            // Ends the success path so the error sections below are reached only through GOTO.
            yield return "exit /b 0";


            //Error: load backup and start old
            yield return PrintStep("restore backup", "errorLoadBackupAndStart", ref step);

            // PrintStep with a jump mark emits the `:errorLoadBackupAndStart` label; /C keeps
            // XCOPY going past errors so as much of the backup as possible is restored.
            yield return "CD %BaseDirectory%";
            yield return "XCOPY %BackupDirectory% . /S /E /H /Y /Q /C";

            yield return PrintComplete(ref step);
            // Continues into the restart of the old app after restoring.
            yield return "GOTO errorStartOld";


            //Erro: start old only    
            yield return PrintStep("restart old", "errorStartOld", ref step);

            // Both error paths end by starting the old exe with its original arguments and
            // returning 1.
            yield return "CD %BaseDirectory%";

            //Start old exe
            yield return PrintComplete(ref step);
            yield return "ECHO.    START %oldStartFile% %oldStartArguments%";
            yield return "START \"\" %oldStartFile% %oldStartArguments%";



            yield return "exit /b 1";

        }

        /// <summary>
        /// Delete a directory recursivly
        /// </summary>
        /// <param name="directory">Directory to delete</param>
        /// <returns>Batch file commands</returns>
        private IEnumerable<string> Delete(string directory, string fallback)
        {
            //Delete every file in the directory
            foreach (string file in Directory.GetFiles(directory, "*.*", SearchOption.TopDirectoryOnly))
            {
                // Each top-level file gets its own DEL and errorlevel check, so the first failure
                // jumps to the fallback label.
                yield return "DEL \"" + file + "\" /F";
                yield return "IF %errorlevel% NEQ 0 GOTO " + fallback;
            }

            //Delete every folder in the directory
            IEnumerable<string> directories = Directory.GetDirectories(directory, "*", SearchOption.TopDirectoryOnly)
                .Where(p => !_updateSettings.ExcludedDirectories.Contains(new DirectoryInfo(p).Name));

            // Top-level folders whose names are in ExcludedDirectories survive the cleanup.
            foreach (string folder in directories)
            {
                yield return "RD /S /Q \"" + folder + "\" || rem";
                yield return "IF %errorlevel% NEQ 0 GOTO " + fallback;
            }
        }

        /// <summary>
        /// Copy all files and folders to a destination
        /// </summary>
        /// <param name="from">Directory where files or folders will be copied</param>
        /// <param name="to">Destimation directory</param>
        /// <returns>Batch file commands</returns>
        private IEnumerable<string> Copy(string from, string to, string fallback, IEnumerable<string> excludeDirectories)
        {
            //Copy every file in the directory
            foreach (string file in Directory.GetFiles(from, "*.*", SearchOption.TopDirectoryOnly))
            {
                // The trailing backslash marks the destination as a directory for XCOPY.
                yield return "XCOPY \"" + file + "\" \"" + to + "\\\" /H /Y /Q";
                yield return "IF %errorlevel% NEQ 0 GOTO " + fallback;
            }

            //Copy every folder to the backupfolder
            IEnumerable<string> directories = Directory.GetDirectories(from, "*", SearchOption.TopDirectoryOnly)
                .Where(p => !excludeDirectories.Contains(new DirectoryInfo(p).Name));

            // Folders are filtered by name only, so an excluded name matches at the top level of
            // `from`.
            foreach (string folder in directories)
            {
                // /S /E copies subdirectories including empty ones, /H includes hidden and system
                // files, /Y skips overwrite prompts and /Q suppresses file names.
                yield return "XCOPY \"" + folder + "\" \"" + to + "/" + new DirectoryInfo(folder).Name + "/*\" /S /E /H /Y /Q";
                yield return "IF %errorlevel% NEQ 0 GOTO " + fallback;
            }
        }

        /// <summary>
        /// Insert an echo command into the batch file
        /// </summary>
        /// <param name="text">Text to show</param>
        /// <returns>Batch file commands</returns>
        private static string PrintStep(string text, string jumpMark, ref int step)
        {
            // Without a jump mark, blank ECHO lines separate the steps; with one, a `:jumpMark`
            // label line and the failing errorlevel are written first. The whole block is one
            // multi-line item, and %time% expands when the script runs.
            string value = string.IsNullOrEmpty(jumpMark) ? "\r\n\r\nECHO.\r\nECHO.\r\nECHO.\r\n" : "\r\n\r\n:" + jumpMark + "\r\nECHO.Something went wrong, errorlevel = %errorlevel%\r\nECHO.\r\n";
            return value + $"ECHO.BEGIN[{text}] (step={step}, %time%)";
        }

        private static string PrintComplete(ref int step)
        {
            // Post-increment prints the current step and then advances it; for example, the first
            // block shows step=0 in both lines and the next BEGIN shows step=1.
            return $"ECHO.COMPLETED (step={step++}, %time%)";
        }
    }
}
