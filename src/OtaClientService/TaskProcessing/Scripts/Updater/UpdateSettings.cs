/*
 * Holds the values an IUpdater needs to write its update script: the base, backup, update and
 * install directories, the start file and arguments, the excluded directory names, the delay and
 * the process id. The constructor gives NewStartArguments an empty list, while ExcludedDirectories
 * has no default.
 */
using System.Collections.Generic;

namespace OtaClientService.TaskProcessing.Scripts.Updater
{
    public class UpdateSettings
    {
        public UpdateSettings()
        {
            NewStartArguments = new List<string>();
        }

        public bool IsService { get; set; }

        public string BaseDirectory { get; set; }

        public string BackupDirectory { get; set; }

        public List<string> ExcludedDirectories { get; set; }

        public string UpdateDirectory { get; set; }

        public string InstallDirectory { get; set; }

        public string NewStartFile { get; set; }

        public bool UseSameSettings { get; set; }

        public List<string> NewStartArguments { get; set; }

        public bool Clean { get; set; }

        public string Logfile { get; set; }

        public int StartDelay { get; set; }

        public int ProcessId { get; set; }
    }
}
