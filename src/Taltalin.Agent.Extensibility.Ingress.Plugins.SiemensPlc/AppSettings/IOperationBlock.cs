/*
 * Declares the polling interval in milliseconds that all five block settings classes implement.
 */
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.SiemensPlc.AppSettings
{
    public interface IOperationBlock
    {
        #region XmlProperties
        [XmlElement]
        int PollingIntervalMilliseconds { get; set; }
        #endregion
    }
}
