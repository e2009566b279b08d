/*
 * Turns an UpdateSettings object into the lines of a bash script that replaces the running
 * application with a new build and then starts it. The script resolves its own directory, sets
 * shell variables, prints them, waits StartDelay seconds, copies the base directory into a fresh
 * backup, optionally deletes the old files, copies the new files in with rsync, and starts the new
 * app with dotnet. GetBatchCommands is an iterator, so nothing runs until the caller enumerates
 * it. The private helpers build the `--noinput` argument and the rsync and find exclusion
 * fragments.
 */
using OtaClient.Service.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using static OtaClientService.Extensions.StringListExtensions;
using static System.Environment;

namespace OtaClientService.TaskProcessing.Scripts.Updater
{
    public class LinuxConsoleUpdater : IUpdater
    {
        /// <summary>
        /// Assigned only when enumeration of GetBatchCommands begins, since that method is lazy.
        /// </summary>
        private IOtaLunaDownstream downstream;


        /// <summary>
        /// The command line is also read at enumeration time, so the old start file and arguments
        /// are those of the process that enumerates the script.
        /// </summary>
        public IEnumerable<string> GetBatchCommands(UpdateSettings updateSettings, IOtaLunaDownstream downstream)
        {
            this.downstream = downstream;
            //Init variable and fill it with the actual values
            //Parameters off the current application
            string[] commandLine = GetCommandLineArgs();

            // In .NET the first element is the program path, which the script later runs with
            // `dotnet` to restart the old app.
            string oldStartFile = commandLine[0];

            List<string> oldStartArguments = new List<string>();
            // Without arguments the list stays empty; GetRange(1, Length - 1) would still be
            // valid, but the check skips the copy.
            if (commandLine.Length > 1)
            {
                oldStartArguments.AddRange(commandLine.ToList().GetRange(1, commandLine.Length - 1));
            }

            //Start with the same settings
            if (updateSettings.UseSameSettings)
            {
                // This assigns the same list instance, so from here on changes to
                // oldStartArguments also show in NewStartArguments.
                updateSettings.NewStartArguments = oldStartArguments;
                updateSettings.NewStartFile = oldStartFile;
            }

            // This runs before WrapInQuotes because the check recognises both the bare and the
            // quoted form; for a shared list the second call finds the entry and adds nothing.
            AddNoInputIfNotExists(oldStartArguments);
            AddNoInputIfNotExists(updateSettings.NewStartArguments);

            oldStartArguments.WrapInQuotes();
            updateSettings.NewStartArguments.WrapInQuotes();

            string oldStartArgumentsStr = string.Join(" ", oldStartArguments);
            string newStartArgumentsStr = string.Join(" ", updateSettings.NewStartArguments);

            //Begin batch import
            yield return "#!/bin/bash";
            // Moves to the directory holding the script itself, resolved through symlinks by
            // readlink -f, before changing into BaseDirectory.
            yield return "cd \"$(readlink -f \"$(dirname \"$0\")\")\"";
            //Configuration for filehandling
            yield return "cd \"" + updateSettings.BaseDirectory + "\"";

            //Function defines

            yield return "function restoreBackup {";
            // Bash resolves the variables when the function runs, so defining it before the
            // assignments below is fine; it copies the backup back, restarts the old app and
            // exits.
            yield return "        echo \"restoring backup\"";
            yield return "        cp -r \"$BackupDirectory/.\" \"$BaseDirectory\"";
            yield return "        dotnet \"$oldStartFile\" " + oldStartArgumentsStr;
            yield return "        exit";
            yield return "}";


            //Variable set; the start arguments are already quoted one by one, so they are kept as
            //they are in single quotes and the lines only assign
            yield return "BaseDirectory=\"" + updateSettings.BaseDirectory + "\"";
            // Paths are double-quoted so values with spaces assign as one word.
            yield return "BackupDirectory=\"" + updateSettings.BackupDirectory + "\"";
            yield return "UpdateDirectory=\"" + updateSettings.UpdateDirectory + "\"";
            yield return "InstallDirectory=\"" + updateSettings.InstallDirectory + "\"";
            yield return "oldStartFile=\"" + oldStartFile + "\"";
            yield return "oldStartArguments='" + oldStartArgumentsStr + "'";
            yield return "NewStartFile=\"" + updateSettings.NewStartFile + "\"";
            yield return "newStartArguments='" + newStartArgumentsStr + "'";
            // nameof yields "ProcessId" and "StartDelay", matching the $ProcessId and $StartDelay
            // references printed and used below.
            yield return $"{nameof(updateSettings.ProcessId)}={updateSettings.ProcessId}";
            yield return $"{nameof(updateSettings.StartDelay)}={updateSettings.StartDelay}";
            // Names the top-level folder that the backup rsync leaves out.
            yield return "updateDirectoryName=\"update\"";

            //Print environment for debugging
            yield return "echo environment";
            yield return "echo \"    BaseDirectory=$BaseDirectory\"";
            yield return "echo \"    BackupDirectory=$BackupDirectory\"";
            yield return "echo \"    UpdateDirectory=$UpdateDirectory\"";
            yield return "echo \"    InstallDirectory=$InstallDirectory\"";
            yield return "echo \"    oldStartFile=$oldStartFile\"";
            yield return "echo \"    oldStartArguments=$oldStartArguments\"";
            yield return "echo \"    NewStartFile=$NewStartFile\"";
            yield return "echo \"    newStartArguments=$newStartArguments\"";
            yield return "echo \"    ProcessId=$ProcessId\"";
            yield return "echo \"    StartDelay=$StartDelay\"";
            yield return "echo \"Variables printed\"";
            yield return "echo \"\"";
            yield return "echo \"\"";


            yield return "echo \"Waiting $StartDelay\" ";
            // StartDelay is in seconds; 0 makes sleep return at once.
            yield return "sleep $StartDelay";
            yield return "echo \"\"";
            yield return "echo \"\"";

            //Create backup
            yield return "echo \"initialize backup\"";

            //Cleanup existing backup
            yield return "echo \"> remove backup directory if exist.\"";
            // A failure here, or in the next two steps, ends with exit 1 before BaseDirectory has
            // been touched, so no restore is needed.
            yield return @"if [ -d ""$BackupDirectory"" ]; then rm -Rf ""$BackupDirectory""; fi || { echo 'failed to delete existing backup directory' ; exit 1; }";
            //Create backup directory
            yield return "echo \"> create backup directory\"";
            yield return @"mkdir ""$BackupDirectory"" || { echo 'failed to create backup directory' ; exit 1; }";

            // The rsync below skips the top-level folder named by $updateDirectoryName, so the
            // downloaded files are not copied into the backup.
            yield return "echo \"> copy application files to backup directory\"";
            //Copy all files to backup
            yield return @"rsync -r --exclude /$updateDirectoryName ""$BaseDirectory/."" ""$BackupDirectory/."" || { echo 'failed to copy actual files to backup directory' ; exit 1; }";

            //Delete all files except the backup
            if (updateSettings.Clean)
            {
                yield return "echo \"\"";
                yield return "echo \"\"";
                // The find lists only the top-level directories of BaseDirectory, skips the
                // excluded names and "." itself, and calls restoreBackup if it fails; the rm after
                // it removes top-level files that the glob matches.
                yield return "echo \"cleanup: delete all files and folders except \"";

                //Delete directories
                //Delete files
                yield return @"find ""$BaseDirectory/."" -maxdepth 1 -type d " + CreateExcludeDeletionText(updateSettings.ExcludedDirectories) + @"-not -name ""."" -exec rm -irf {} \; || { echo 'failed to delete all directories in cleanup' ; restoreBackup; }";
                yield return @"rm -f ""$BaseDirectory/""*";
            }



            //Copy new files
            yield return "echo \"\"";
            // Exclusion options keep the excluded directories out of the copy from
            // InstallDirectory; from this point a failure restores the backup instead of only
            // exiting.
            yield return "echo \"\"";
            yield return "echo \"copy new binaries to process folder '$BaseDirectory'\"";
            //Copy new files to base directory
            yield return @"rsync -r " + CreateExcludeCopyText(updateSettings.ExcludedDirectories) + @"""$InstallDirectory/."" ""$BaseDirectory/."" || { echo 'failed to copy new files to process folder' ; restoreBackup; }";


            //Execute new files
            yield return "echo \"\"";
            yield return "echo \"\"";
            // The new app is started last, with its already quoted arguments appended verbatim.
            yield return "echo \"start updated process\"";
            //Execute new application
            yield return @"dotnet ""$NewStartFile"" " + newStartArgumentsStr;


        }

        /// <summary>
        /// Looks for both "--noinput" and "\"--noinput\"" so the argument is added at most once
        /// whether or not the list has been quoted; the form it adds is the quoted one.
        /// </summary>
        private void AddNoInputIfNotExists(List<string> collection)
        {
            if (!collection.Contains("--noinput") && !collection.Contains("\"--noinput\""))
            {
                collection.Add("\"--noinput\"");
            }
        }

        /// <summary>
        /// Example: ["logs","data"] gives `--exclude={"logs","data",} `, which bash brace expansion
        /// spreads into separate --exclude options. A null or empty list gives "", so the rsync
        /// line then carries no exclude option.
        /// </summary>
        private string CreateExcludeCopyText(List<string> excludeDirectories)
        {
            if (excludeDirectories == null || excludeDirectories.Count == 0)
            {
                return string.Empty;
            }
            string excludeStart = "--exclude={";
            // The trailing space separates the option from the source path that follows it
            // directly in the rsync line.
            string excludeEnd = "} ";
            string directoryText = string.Empty;
            foreach (string excludeDirectory in excludeDirectories)
            {
                directoryText += "\"" + excludeDirectory + "\",";
            }
            return excludeStart + directoryText + excludeEnd;
        }

        /// <summary>
        /// Example: ["logs"] gives `-not -name "logs" `; each fragment ends in a space because the
        /// caller appends `-not -name "."` straight after it. Null and empty lists both yield "".
        /// </summary>
        private string CreateExcludeDeletionText(List<string> excludeDirectories)
        {
            string directoryText = string.Empty;
            if (excludeDirectories == null)
            {
                return directoryText;
            }
            foreach (string excludeDirectory in excludeDirectories)
            {
                directoryText += "-not -name \"" + excludeDirectory + "\" ";

            }
            return directoryText;
        }
    }
}
