/*
 * Contract for building egress plugin instances from configured entries, given a cancellation
 * token, offline flag, application configuration path and logs directory.
 */
using System.Collections.Generic;
using System.Threading;
using Taltalin.Agent.Extensibility.Egress.Application.Configuration;
using Taltalin.Agent.Extensibility.Egress.Interface;

namespace Taltalin.Agent.Extensibility.Egress.Application
{
    public interface IEgressPluginFactory
    {
        List<IEgressPluginTpl> Load(EgressPlugins egressPlugins, CancellationToken cancellationToken, bool offline, string applicationConfigurationPath, string logsDirectory);
    }
}
