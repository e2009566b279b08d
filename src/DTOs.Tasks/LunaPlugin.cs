/*
 * Declares the plugin-state snapshot and the tasks that query, start or stop plugins by name.
 * GetAllPluginStatesTask returns a list of PluginState and GetPluginStateTask a single one. Start
 * and stop have empty results, so they report only success or an Error.
 */
using System;
using System.Collections.Generic;

namespace DTOs.Tasks.LunaPlugin
{
    /// <summary>
    /// The last reported state of a plugin.
    /// </summary>
    public class PluginState
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public DateTime? ConfigurationFileLastWriteUtc { get; set; }

        public DateTime? MappingFileLastWriteUtc { get; set; }

        /// <summary>
        /// State is a plain string rather than an enum, so any state name round-trips through JSON
        /// unchanged.
        /// </summary>
        public string State { get; set; }

        public string StateMessage { get; set; }
    }

    public class GetAllPluginStatesTask : OtaTask
    {
        public new class Result : OtaTask.Result
        {
            public List<PluginState> PluginStates { get; set; }
        }
    }

    public class GetPluginStateTask : OtaTask
    {
        public string PluginName { get; set; }

        public new class Result : OtaTask.Result
        {
            public PluginState PluginState { get; set; }
        }
    }

    public class StartPluginTask : OtaTask
    {
        public string PluginName { get; set; }

        public new class Result : OtaTask.Result
        {
        }
    }

    public class StopPluginTask : OtaTask
    {
        public string PluginName { get; set; }

        public new class Result : OtaTask.Result
        {
        }
    }
}
