/*
 * Holds the configured ingress plugin entries as an ordered list.
 */
namespace Taltalin.Agent.Extensibility.Ingress.Application.Configuration
{
    using System.Collections.Generic;

    public class IngressPlugins : List<IngressPlugin>
    {
    }
}
