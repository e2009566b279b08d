/*
 * Declares an enum with two members, OR and AND.
 */
namespace Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Configuration.AppSettings
{
    public enum ConditionLogic
    {
        OR,
        AND
    }
}
