using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Taltalin.Agent.Extensibility.CommonPluginHelpers;
using Taltalin.Agent.Extensibility.CommonPluginHelpers.Mapper.Mapping;

namespace Extensibility.CommonPluginHelpers
{
    /// <summary>
    /// Types/aggregations of dynamic values
    /// </summary>
    public enum MovingAggregatorType
    {
        /// <summary>
        /// Maximum is the first member (0), so it is the default when the type is not set.
        /// </summary>
        Maximum,
        Minimum,
        Average,
        StandardDeviation
    }
}

namespace Taltalin.Agent.Extensibility.CommonPluginHelpers
{
    /// <summary>
    /// Types of dynamic items
    /// </summary>
    public enum DynamicTypes
    {
        /// <summary>
        /// Mapper messages write the member name in lower case, for example "boolean", as DataType.
        /// </summary>
        String,
        Float,
        Double,
        Integer,
        Long,
        Boolean,
        Timestamp,
        Default,
        Bool,
        Int,
        Int64,
        DateTimeMilliseconds
    }

    /// <summary>
    /// Basic model of a data object.
    /// </summary>
    public interface IDataObject
    {
        /// <summary>
        /// Unique name of the item
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Value of the item
        /// </summary>
        object Value { get; set; }

        /// <summary>
        /// Unix timestamp ms
        /// </summary>
        long Timestamp { get; set; }

        /// <summary>
        /// Identified or guessed data type of the value
        /// </summary>
        DynamicTypes ResolveType { get; set; }

        /// <summary>
        /// The last value passed on, used by change detection and the delta check.
        /// </summary>
        object LastValue { get; set; }

        /// <summary>
        /// When set, unchanged values become null instead of being passed on.
        /// </summary>
        bool OnlySendChanges { get; set; }

        /// <summary>
        /// Numeric changes up to this size are suppressed when OnlySendChanges is set.
        /// </summary>
        double DeltaToIgnore { get; set; }

        Filter Filter { get; set; }

        List<MathOperation> MathOperations { get; set; }
    }
}
