using System;
using System.Collections.Generic;

namespace DTOs.RestAPI
{
    /// <summary>
    /// Sent to the OTA server once the agent has loaded its plugins.
    /// </summary>
    public class AgentManagerInitializedMessage
    {
        public string LunaAssemblyVersion { get; set; }

        public DateTime? AppSettingsVersion { get; set; }

        public DateTime? OtaSettingsVersion { get; set; }

        public List<PluginState> PluginStates { get; set; }

        public class PluginState
        {
            public string Name { get; set; }

            public string Version { get; set; }

            public DateTime? ConfigurationFileLastWriteUtc { get; set; }

            public DateTime? MappingFileLastWriteUtc { get; set; }
        }
    }
}
