/*
 * Builds the ingress plugins one by one in configuration order. For each entry it resolves the
 * file path and loads the assembly through a plugin resolver. It then finds the named type and
 * constructs it from the entry's name and configuration file plus the shared host settings.
 * Nothing is caught here, so one failing entry throws out of Load and no partial list is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Taltalin.Agent.Extensibility.Ingress.Application.Configuration;
using Taltalin.Agent.Extensibility.Ingress.Interface;
using Taltalin.Agent.Extensibility.Resolver;

namespace Taltalin.Agent.Extensibility.Ingress.Application
{
    public class IngressPluginFactory: IIngressPluginFactory
    {
        public List<IIngressPlugin> Load(IngressPlugins ingressPlugins, CancellationToken cancellationToken, bool offline, string applicationConfigurationPath, string logsDirectory)
        {
            List<IIngressPlugin> result = new List<IIngressPlugin>();

            foreach (IngressPlugin ingressPluginConfiguration in ingressPlugins)
            {
                string path = ingressPluginConfiguration.FilePath;
                // Paths starting with $(RuntimePath) are relative to the entry assembly's folder.
                // For example, $(RuntimePath)/plugins/a.dll becomes <entry folder>/plugins/a.dll.
                if (path.StartsWith("$(RuntimePath)"))
                {
                    // Leading separators are trimmed because Path.Combine would discard the base
                    // folder if the remainder were rooted.
                    path = path.Replace("$(RuntimePath)", string.Empty).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), path));
                }

                PluginResolver resolver = new PluginResolver(path);

                // The type lookup ignores case and throws if the type is absent. The type needs a
                // constructor taking these six arguments in this order, and every plugin shares
                // the Plugins/Ingress log folder.
                IIngressPlugin ingressPlugin = (IIngressPlugin)Activator.CreateInstance(resolver.Assembly.GetType(ingressPluginConfiguration.TypeName, true, true), new object[] { ingressPluginConfiguration.Name, ingressPluginConfiguration.ConfigurationFile, cancellationToken, offline, applicationConfigurationPath, Path.Combine(logsDirectory, "Plugins", "Ingress") });

                result.Add(ingressPlugin);
            }

            return result;
        }

    }
}
