using System.Collections.Generic;

namespace DTOs.Tasks.Luna
{
    public class StartLunaAgentTask : OtaTask
    {
        public new class Result : OtaTask.Result
        {
        }
    }

    public class StopLunaAgentTask : OtaTask
    {
        public new class Result : OtaTask.Result
        {
        }
    }

    /// <summary>
    /// Stops the agent and ends the program.
    /// </summary>
    public class ShutdownLunaTask : OtaTask
    {
        public new class Result : OtaTask.Result
        {
        }
    }

    /// <summary>
    /// Replaces the program with the one in InstallDirectory (below the program's update folder)
    /// and starts it again.
    /// </summary>
    public class UpdateLunaTask : OtaTask
    {
        public string InstallDirectory { get; set; }

        public bool Clean { get; set; }

        public List<string> ExcludedDirectories { get; set; }

        public bool UseSameSettings { get; set; }

        public string NewStartFile { get; set; }

        public List<string> NewStartArguments { get; set; }

        public int UpdaterStartupDelay { get; set; }

        public int LunaCheckUpdaterTimeoutInSeconds { get; set; }

        public new class Result : OtaTask.Result
        {
        }
    }
}
