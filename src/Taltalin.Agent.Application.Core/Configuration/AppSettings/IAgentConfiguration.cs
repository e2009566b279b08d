using Taltalin.Agent.Extensibility.Egress.Application.Configuration;
using Taltalin.Agent.Extensibility.Ingress.Application.Configuration;

namespace Taltalin.Agent.Application.Core.Configuration.AppSettings
{
    /// <summary>
    /// Contains the available operating modes of the agent - live or offline (normal, transmitting every event) or offline (no event gets transmitted)
    /// </summary>
    public enum Mode
    {
        /// <summary>
        /// Live sends events out as normal.
        /// </summary>
        Live,
        /// <summary>
        /// Offline sends nothing out to the cloud.
        /// </summary>
        Offline
    }

    /// <summary>
    /// The configuration of the AgentManager, including being able to load and save to it.
    /// </summary>
    public interface IAgentConfiguration
    {
        /// <summary>
        /// The configuration for all ingress plugins which should get instantiated and ran by the agent
        /// </summary>
        IngressPlugins IngressPlugins { get; }

        /// <summary>
        /// The configuration for all egress plugins which should get instantiated and ran by the agent
        /// </summary>
        EgressPlugins EgressPlugins { get; }

        /// <summary>
        /// The configuration for the file containing the mapping definitions
        /// </summary>
        Mappings Mappings { get; }

        /// <summary>
        /// The configuration for the logger used in this application.
        /// </summary>
        Logger Logger { get; }

        /// <summary>
        /// The whole agent´s current operating mode - if it is running live or in an offline mode (won´t send anything out to the cloud)
        /// </summary>
        Mode Mode { get; }

        /// <summary>
        /// Loads a XML configuration file 
        /// </summary>
        /// <param name="filePath">Path to the XML configuration file</param>
        bool Load(string filePath);
    }
}
