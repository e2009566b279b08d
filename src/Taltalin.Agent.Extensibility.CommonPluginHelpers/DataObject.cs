using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Extensions.Logging;
using Extensibility.CommonPluginHelpers;

namespace Taltalin.Agent.Extensibility.CommonPluginHelpers
{
    /// <summary>
    /// Class that wraps data beeing thrown between agent and plugins.
    /// </summary>
    public class DataObject : IDataObject
    {
        private readonly ILogger logger;
        private MovingAggregator aggregator;
        private object value;

        /// <summary>
        /// Filter and MathOperations are copied into new instances, but the aggregator instance is
        /// shared. Pushes through either object therefore advance the same window.
        /// </summary>
        public DataObject(DataObject dataObject)
        {
            Name = dataObject.Name;
            OnlySendChanges = dataObject.OnlySendChanges;
            if (dataObject.Filter != null)
            {
                Filter = new Filter
                {
                    Value = dataObject.Filter.Value,
                    Comparer = dataObject.Filter.Comparer
                };
            }

            DeltaToIgnore = dataObject.DeltaToIgnore;
            ResolveType = dataObject.ResolveType;
            Timestamp = dataObject.Timestamp;
            Value = dataObject.Value;
            logger = dataObject.logger;
            LastValue = dataObject.LastValue;
            aggregator = dataObject.aggregator;

            if (dataObject.MathOperations != null)
            {
                MathOperations = new List<MathOperation>();

                foreach (var item in dataObject.MathOperations)
                {
                    MathOperations.Add(new MathOperation{Operation = item.Operation, Value = item.Value });
                }
            }
        }

        /// <summary>
        /// Required for XML serialization; the logger stays null, so warnings from this instance
        /// are dropped.
        /// </summary>
        public DataObject()
        {
            // This default constructor is explicitly declared since the object would be serialized.
        }

        public DataObject(ILogger logger)
        {
            this.logger = logger;
        }

        public string Name { get; set; }

        public object Value
        {
            get
            {
                return value;
            }

            set
            {
                // Numeric detection works on the text form of the incoming value, so the string
                // "5" counts as numeric and is parsed with the current culture.
                var isNumericCast = double.TryParse(value?.ToString(), out var newValue);

                if (isNumericCast && aggregator != null)
                {
                    var aggregatedValue = aggregator.PushNewValue(newValue);
                    // The parameter is replaced by the aggregate. Null means the window is not yet
                    // full, and every later branch is then skipped.
                    value = aggregatedValue;

                    // No value reached yet, stop for now.
                    if (value == null)
                    {
                        this.value = null;
                    }
                    else
                    {
                        newValue = (double)aggregatedValue;
                    }
                }

                // Apply math operations
                if (value != null && MathOperations != null && MathOperations.Any() && isNumericCast)
                {
                    // Math operates on the parsed or aggregated double, so the stored value
                    // becomes a double even if a string came in; the delta below compares the
                    // result with the last value, which holds a result too.
                    value = newValue = CommonPluginHelper.ApplyOperationToNumeric(newValue, MathOperations, logger);
                }

                var lastValueIsNumericCast = double.TryParse(LastValue?.ToString(), out var lastNumericValue);

                // The delta check is used only when the new and last values are both numeric and
                // OnlySendChanges is set; every other case goes through this branch.
                if (value != null && (!isNumericCast || !lastValueIsNumericCast || !OnlySendChanges))
                {
                    // Support for CompareTo types, might be extended.
                    bool? isNewValueBasedOnCompareToType = false;
                    if (value is bool)
                    {
                        // A boolean counts as new when there is no last value or it differs.
                        isNewValueBasedOnCompareToType = LastValue == null || (bool)LastValue != (bool)value;
                    }

                    if (value is string)
                    {
                        // A string counts as new unless LastValue equals it. Other types stay "not
                        // new" here, so with OnlySendChanges they are suppressed once a last value
                        // exists.
                        isNewValueBasedOnCompareToType = !(LastValue?.Equals((string)value) ?? false);
                    }

                    // OnlySendChanges or
                    // LastValue not set?
                    if (OnlySendChanges && isNewValueBasedOnCompareToType != true && LastValue != null ||
                        !CheckConditionItem(value, Filter))
                    {
                        // Suppressed values become null; LastValue is kept, so the next comparison
                        // is still against the last value that was passed on.
                        this.value = null;
                        return;
                    }

                    // Set new value, value is new or
                    // Send it either way
                    LastValue = value;
                    this.value = value;
                    return;
                }

                // Use the delta for numeric values
                if (value != null)
                {
                    // Passes only when the change exceeds DeltaToIgnore and the filter holds. For
                    // example, with last 10 and delta 0.5, a new value of 10.5 is dropped and 10.6
                    // passes.
                    if (Math.Abs(lastNumericValue - newValue) - DeltaToIgnore >= double.Epsilon && CheckConditionItem(value, Filter) || LastValue == null)
                    {
                        LastValue = value;
                        this.value = value;
                        return;
                    }

                    // A dropped numeric value leaves LastValue untouched, so small changes are
                    // measured against the last value that was passed on rather than accumulating.
                    this.value = null;
                }
            }
        }

        public double DeltaToIgnore { get; set; }

        public long Timestamp { get; set; }

        public DynamicTypes ResolveType { get; set; }

        public object LastValue { get; set; }

        public bool OnlySendChanges { get; set; }

        public Filter Filter { get; set; }

        public List<MathOperation> MathOperations { get; set; }

        public void InitializeAggregation(int window, MovingAggregatorType type)
        {
            // Replaces any existing aggregator, discarding the values of a partly filled window.
            aggregator = new MovingAggregator(type, window);
        }

        /// <summary>
        /// Check the condition's item
        /// </summary>
        private bool CheckConditionItem(object value, Filter conditionItem)
        {
            // nothing to check, other than true:
            if (conditionItem == null)
            {
                // No filter means every value passes.
                return true;
            }

            try
            {
                // datetime is a special case, datetime has to be parsed and checked extra:
                if (value is DateTime)
                {
                    // The filter text must have exactly the form yyyy-MM-ddTHH:mm:ss; any other
                    // form throws and the value is filtered out.
                    var configValue = DateTime.ParseExact(conditionItem.Value, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                    return CheckConditionValue(value as DateTime?, conditionItem.Comparer, configValue);
                }
                else if (value is IComparable)
                {
                    // all IComparable types should be supported now
                    var conditionValue = Convert.ChangeType(conditionItem.Value, value.GetType(), CultureInfo.InvariantCulture);
                    // The filter text is converted to the value's own runtime type using the
                    // invariant culture, so "1.5" compares against a double with a dot separator.
                    return CheckConditionValue(value as IComparable, conditionItem.Comparer, conditionValue as IComparable);
                }
                else
                {
                    // no check, as this is not Comparable
                    return true;
                }
            }
            catch(Exception)
            {
                // ConditionItem not considered as a correct filterItem
                if (value != null)
                    logger?.LogWarning("Casting failed: Value: '" + value.ToString() + "'; ConditionItem: '" + conditionItem.ToString() + "'");

                // Any conversion failure makes the filter reject the value.
                return false;
            }
        }

        /// <summary>
        /// Check the condition's value
        /// </summary>
        private bool CheckConditionValue(IComparable value, Filter.FilterCondition condition, IComparable configValue)
        {
            try
            {
                // we don't check anything, if one of these values is null
                if (configValue == null || value == null)
                    return true;

                switch (condition)
                {
                    case Filter.FilterCondition.Less:
                        return value.CompareTo(configValue) < 0;
                    case Filter.FilterCondition.Greater:
                        return value.CompareTo(configValue) > 0;
                    case Filter.FilterCondition.LessOrEqual:
                        return value.CompareTo(configValue) <= 0;
                    case Filter.FilterCondition.GreaterOrEqual:
                        return value.CompareTo(configValue) >= 0;
                    case Filter.FilterCondition.NotEqual:
                        return value.CompareTo(configValue) != 0;
                    case Filter.FilterCondition.Equal:
                        return value.CompareTo(configValue) == 0;
                    default:
                        logger?.LogWarning($"No IComparable CheckConditionValue found: Value: '{value.ToString()}'; Condition: '{condition}'; ConfigValue: '{configValue}'");
                        // Only reached for enum values outside the declared conditions; such
                        // values are rejected.
                        return false;
                }
            }
            catch(Exception e)
            {
                // Values seem not to be comparable
                if (value != null)
                    logger?.LogWarning(e, $"Checking Condition Value failed: Value: '{value.ToString()}'; Condition: '{condition}'; ConfigValue: '{configValue}'");

                return false;
            }
        }
    }

    /// <summary>
    /// Additional Config in Input and Output to filter the dataobject per send
    /// </summary>
    public class Filter
    {
        /// <summary>
        /// Describes the condition of the item
        /// </summary>
        public enum FilterCondition
        {
            /// <summary>
            /// Greater is the first member (0), so it is used when an XML config omits the Comparer
            /// element.
            /// </summary>
            Greater,
            Less,
            GreaterOrEqual,
            LessOrEqual,
            Equal,
            NotEqual
        }

        /// <summary>
        /// Describes the condition of the item
        /// </summary>
        [XmlElement]
        public FilterCondition Comparer { get; set; }

        /// <summary>
        /// Defines the Comparison value
        /// </summary>
        [XmlElement]
        public string Value { get; set; }
    }

    /// <summary>
    /// Class holding information about additional math operations
    /// </summary>
    public class MathOperation
    {
        public enum OperationEnum
        {
            /// <summary>
            /// Add is the first member (0), so it is used when an XML config omits the Operation
            /// element.
            /// </summary>
            Add,
            Subtract,
            Divide,
            Multiply,
            Power
        }

        /// <summary>
        /// Defines the mathematical operation to be applied on the value
        /// </summary>
        [XmlElement]
        public OperationEnum Operation { get; set; }

        /// <summary>
        /// Describes the value to be applied on the operation
        /// </summary>
        [XmlElement]
        public double Value { get; set; }
    }
}
