/*
 * Contract for the top-level OPC UA settings: four nested objects, session and endpoint values, a
 * logger, credentials, two regex strings, a security mode, preferred locales and a timeout, plus
 * Load, which returns a populated instance for a file path.
 */
namespace Taltalin.Agent.Extensibility.Ingress.Plugins.OpcUa.Configuration.AppSettings
{
    public interface IOpcUaConfiguration
    {
        ApplicationConfig ApplicationConfig { get; set; }
        Subscriptions Subscriptions { get; set; }
        Mappings Mappings { get; set; }
        Aggregations Aggregations { get; set; }
        
        string SessionName { get; set; }

        string EndpointUrl { get; set; }
        
        CommonPluginHelpers.AppSettings.Logger Logger { get; set; }

        string UserName { get; set; }
        
        string Password { get; set; }

        string VariableNameRegex { get; set; }

        string NodeIdRegex { get; set; }

        string MaxSecurityMode { get; set; }

        System.Collections.Generic.List<string> PreferredLocales { get; set; }

        /// <summary>
        /// Declared unsigned, so it can never be negative.
        /// </summary>
        uint SessionTimeout { get; set; }

        IOpcUaConfiguration Load(string filePath);
    }
}
