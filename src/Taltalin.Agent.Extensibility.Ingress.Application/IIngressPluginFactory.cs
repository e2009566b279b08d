/*
 * Declares the contract that turns configured ingress plugin entries into live plugin instances,
 * given a cancellation token, offline flag, application configuration path and logs directory.
 */
using System.Collections.Generic;
using System.Threading;
using Taltalin.Agent.Extensibility.Ingress.Application.Configuration;
using Taltalin.Agent.Extensibility.Ingress.Interface;

namespace Taltalin.Agent.Extensibility.Ingress.Application
{
    public interface IIngressPluginFactory
    {
        List<IIngressPlugin> Load(IngressPlugins ingressPlugins, CancellationToken cancellationToken, bool offline, string applicationConfigurationPath, string logsDirectory);
    }
}
