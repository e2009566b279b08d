/*
 * Declares the tasks that read or write one plugin's configuration or mapping file, chosen by
 * PluginName rather than by a path, plus the task that returns a zip of settings and
 * configurations. Each nests a Result hiding OtaTask.Result, and the read results carry the file
 * bytes and a full path.
 */
namespace DTOs.Tasks.LunaConfig
{
    public class ReadLunaPluginConfigurationTask : OtaTask
    {
        public string PluginName { get; set; }

        public new class Result : OtaTask.Result
        {
            /// <summary>
            /// Newtonsoft.Json sends byte[] as base64, so file text arrives as raw bytes in
            /// whatever encoding it was stored.
            /// </summary>
            public byte[] Content { get; set; }

            public string FullPath { get; set; }
        }
    }

    public class ReadLunaPluginMappingTask : OtaTask
    {
        public string PluginName { get; set; }

        public new class Result : OtaTask.Result
        {
            public byte[] Content { get; set; }

            public string FullPath { get; set; }
        }
    }

    public class WriteLunaPluginConfigurationTask : OtaTask
    {
        public string PluginName { get; set; }

        public byte[] Content { get; set; }

        public new class Result : OtaTask.Result
        {
            public string FullPath { get; set; }
        }
    }

    public class WriteLunaPluginMappingTask : OtaTask
    {
        public string PluginName { get; set; }

        public byte[] Content { get; set; }

        public new class Result : OtaTask.Result
        {
            public string FullPath { get; set; }
        }
    }

    /// <summary>
    /// Zips the settings, the plugins' configurations and, when ReadLogs is set, the logs.
    /// </summary>
    public class ReadLunaLogsAndPluginConfigurationsTask : OtaTask
    {
        public bool ReadLogs { get; set; }

        public new class Result : OtaTask.Result
        {
            public byte[] Content { get; set; }
        }
    }
}
