/*
 * Holds a settable array of argument strings, null until assigned.
 */
using System.Runtime.Versioning;

namespace Taltalin.Agent.Application.Core.Ota
{
    public class StartupInformation
    {
        public string[] Arguments
        {
            get; set;
        }
    }
}
