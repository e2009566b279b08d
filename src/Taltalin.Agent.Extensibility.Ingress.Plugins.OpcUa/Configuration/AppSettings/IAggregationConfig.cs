/*
 * Contract exposing the aggregated value list and a Load method taking a file path.
 */
namespace Taltalin.Agent.Extensibility.Ingress.Plugins.OpcUa.Configuration.AppSettings
{
    public interface IAggregationConfig
    {
        System.Collections.Generic.List<AggregatedValue> AggregatedValues { get; set; }
        IAggregationConfig Load(string filePath);
    }
}
