namespace Taltalin.Agent.Extensibility.CommonPluginHelpers
{
    /// <summary>
    /// The states a plugin reports through StateChanged.
    /// </summary>
    public enum PluginStates
    {
        Initializing,
        Operational,
        Error,
        Stopped
    }

    public delegate void StateChangedDelegate(PluginStates state, string message = null);
}
