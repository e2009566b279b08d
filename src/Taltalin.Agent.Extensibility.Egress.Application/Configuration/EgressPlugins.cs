/*
 * A plain list of configured egress plugin entries, adding no members.
 */
using System.Collections.Generic;

namespace Taltalin.Agent.Extensibility.Egress.Application.Configuration
{
    public class EgressPlugins : List<EgressPlugin>
    {
    }
}
