/*
 * Lists the value kinds a Variable's ResolvedType can hold.
 */
namespace Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Configuration.AppSettings
{
    public enum DynamicTypes
    {
       Float,
       Double,
       String,
       Integer,
       Long,
       Boolean,
    }
}
