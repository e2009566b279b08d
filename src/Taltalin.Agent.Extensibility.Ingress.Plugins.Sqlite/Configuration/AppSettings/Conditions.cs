/*
 * Declares six comparison kinds, from Greater through NotEqual, as an enum.
 */
namespace Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Configuration.AppSettings
{
    public enum Conditions
    {
        Greater,
        Less,
        GreaterOrEqual,
        LessOrEqual,
        Equal,
        NotEqual
    }
}
