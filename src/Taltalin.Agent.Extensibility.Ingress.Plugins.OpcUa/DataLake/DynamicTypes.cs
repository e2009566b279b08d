namespace Taltalin.Agent.Extensibility.Ingress.Plugins.OpcUa.DataLake
{
    /// <summary>
    /// The DynamicTypes class holds the classifiers for the different
    /// DynamicTypes used by the data lake. As the core solution only
    /// transfers data as strings, the plugin needs to know what type
    /// the string is meant to be, so when it is inserted into the lake,
    /// the right column type can be created.
    /// </summary>
    public enum DynamicTypes
    {
        /// <summary>
        /// The Floating point number DynamicType
        /// </summary>
        Float,
        /// <summary>
        /// The Double floating point number DynamicType
        /// </summary>
        Double,
        /// <summary>
        /// The String DynamicType
        /// </summary>
        String,
        /// <summary>
        /// The Integer number (32-bit) DynamicType
        /// </summary>
        Integer,
        /// <summary>
        /// The Long integer number (64-bit) DynamicType
        /// </summary>
        Long,
        /// <summary>
        /// The Boolean DynamicType
        /// </summary>
        Boolean,
        /// <summary>
        /// The Timestamps (in unixtime) DynamicType
        /// </summary>
        Timestamp
    }
}
