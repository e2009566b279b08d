/*
 * Turns configured egress plugin entries into live plugin instances by reflection. For each entry,
 * the assembly and configuration paths are resolved and the assembly is loaded through
 * PluginResolver. The type's LoadConfig builds its configuration, and its constructor receives
 * that configuration with the shared arguments. Instances are returned in entry order.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.IO;
using Taltalin.Agent.Extensibility.Egress.Application.Configuration;
using Taltalin.Agent.Extensibility.Egress.Interface;
using Taltalin.Agent.Extensibility.Resolver;

namespace Taltalin.Agent.Extensibility.Egress.Application
{
    public class EgressPluginFactory : IEgressPluginFactory
    {
        public List<IEgressPluginTpl> Load(EgressPlugins egressPlugins, CancellationToken cancellationToken, bool offline, string applicationConfigurationPath, string logsDirectory)
        {
            var result = new List<IEgressPluginTpl>();

            foreach (var currentEgressPlugin in egressPlugins)
            {
                // Construct paths next to the entry assembly if needed
                var filePath = currentEgressPlugin.FilePath;
                if (filePath.StartsWith("$(RuntimePath)"))
                {
                    // Removes every "$(RuntimePath)" and trims leading separators so Path.Combine
                    // won't treat the rest as rooted, e.g. "$(RuntimePath)/plugins/a.dll" becomes
                    // "plugins/a.dll".
                    filePath = filePath.Replace("$(RuntimePath)", string.Empty).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    // Anchors the path at the entry assembly's folder, and GetFullPath collapses
                    // any "..". Paths without the prefix are used unchanged.
                    filePath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), filePath));
                }

                var configurationFilePath = currentEgressPlugin.ConfigurationFile;
                if (configurationFilePath.StartsWith("$(RuntimePath)"))
                {
                    configurationFilePath = configurationFilePath.Replace("$(RuntimePath)", string.Empty).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    configurationFilePath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), configurationFilePath));
                }

                var resolver = new PluginResolver(filePath);
                // The type lookup ignores case and throws when the type is missing, so one bad
                // entry aborts the whole load.
                var egressPluginType = resolver.Assembly.GetType(currentEgressPlugin.TypeName, true, true);

                // Load the instance configuration object
                var configuration = egressPluginType.GetMethod("LoadConfig")?.Invoke(null, new object[] { configurationFilePath, applicationConfigurationPath }) as IEgressConfiguration;
                // Needs a constructor taking these six arguments in this order. Configuration is
                // null if there is no public LoadConfig or its result isn't an
                // IEgressConfiguration.
                var instance = (IEgressPluginTpl)Activator.CreateInstance(egressPluginType, currentEgressPlugin.Name, configuration, cancellationToken, offline, applicationConfigurationPath,  Path.Combine(logsDirectory, "Plugins", "Egress"));

                result.Add(instance);
            }

            return result;
        }
    }
}
