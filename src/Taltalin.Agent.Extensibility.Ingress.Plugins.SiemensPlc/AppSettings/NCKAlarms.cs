/*
 * Declares a settings class that has no properties and no XML mapping.
 */
using Accon.AGLink.AGL4;
using Taltalin.Agent.Extensibility.CommonPluginHelpers;
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.SiemensPlc.AppSettings
{
    public class NCKAlarms
    {
    }
}
