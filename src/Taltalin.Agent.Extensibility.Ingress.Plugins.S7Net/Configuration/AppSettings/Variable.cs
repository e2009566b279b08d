/*
 * Holds one configured PLC variable and decides, each time a reading is assigned to Value, whether
 * the reading is kept or replaced by null. The setter applies any math operations, compares the
 * result with LastValue under DeltaToIgnore and OnlySendChanges, and runs the optional Filter
 * through CheckConditionItem and then CheckConditionValue. LastValue changes only when a reading
 * is accepted, so each new reading is compared with the last accepted one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using S7.Net;
using Taltalin.Agent.Extensibility.CommonPluginHelpers;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Configuration.AppSettings
{
    public class Variable
    {
        [JsonConverter(typeof(StringEnumConverter))]
        private readonly ILogger logger = null;
        private object value;

        public Variable()
        {

        }

        public Variable(ILogger logger)
        {
            this.logger = logger;
        }

        public DynamicTypes ResolvedType { get; set; }

        [XmlElement] public VarType Type { get; set; }

        [XmlElement] public string Name { get; set; }

        [XmlElement] public bool IsTimestamp { get; set; }

        [XmlElement]
        public double DeltaToIgnore { get; set; }

        [XmlElement]
        public Filter Filter { get; set; }

        [XmlArray]
        public List<MathOperation> MathOperations { get; set; }

        public object Value
        {
            get { return value; }
            set
            {
                // Math operations run only when the list is non-empty and the reading's text
                // parses as a double. Their result replaces the incoming value for every check
                // below.
                if (MathOperations != null)
                {
                    if (MathOperations.Any())
                    {
                        double numericValue;
                        // A null value does not parse and stays null.
                        if (double.TryParse(value?.ToString(), out numericValue))
                        {
                            value = CommonPluginHelper.ApplyOperationToNumeric(numericValue, MathOperations, logger);
                        }
                    }
                }

                // Numeric path, taken only when both the new reading and LastValue parse as
                // doubles and OnlySendChanges is null or true. A first reading, with LastValue
                // null, is handled further down.
                if (double.TryParse(value?.ToString(), out var doubleNewValue) &&
                    double.TryParse(LastValue?.ToString(), out var doubleOldValue) &&
                    OnlySendChanges != false)
                {
                    //value new or changed and first or delta matches conditions
                    if (Math.Abs(doubleOldValue - doubleNewValue) - DeltaToIgnore >= double.Epsilon &&
                        CheckConditionItem(value, this.Filter) ||
                        LastValue == null)
                    {
                        // Because && binds tighter than ||, a reading passes when its change
                        // exceeds DeltaToIgnore and the filter holds. Example: with LastValue 10
                        // and DeltaToIgnore 0.5, a reading of 10.4 gives 0.4 - 0.5 < 0 and is
                        // dropped, while 11 gives 0.5 and is kept. With DeltaToIgnore 0, an
                        // unchanged reading gives 0, which is below double.Epsilon, so it is
                        // dropped too.
                        LastValue = value;
                        this.value = value;
                        return;
                    }

                    // Dropped readings leave LastValue untouched, so drift adds up. For example,
                    // 10 then 10.4 (dropped) then 10.8 compares 10.8 with 10 and passes.
                    this.value = null;
                    return;
                }

                // Stays null for readings that are neither bool nor string, such as a DateTime.
                // Such readings pass below only on the first reading or when OnlySendChanges is
                // false.
                bool? valueChanged = null;

                if (value is bool)
                    valueChanged = LastValue == null ||
                                   !((bool)LastValue).Equals((bool)value);

                // With no LastValue, the lifted negation yields null and ?? turns it into true, so
                // a first string counts as changed.
                if (value is string)
                    valueChanged = !LastValue?.Equals((string)value) ?? true;

                //changes not required, or value new or different
                if (OnlySendChanges == false ||
                    (valueChanged == true || LastValue == null))
                {
                    // A reading that fails the filter is cleared without updating LastValue.
                    if (CheckConditionItem(value, this.Filter))
                    {
                        LastValue = value;
                        this.value = value;
                    }
                    else
                    {
                        this.value = null;
                    }
                    return;
                }

                // Reached in changes-only mode when the reading is unchanged or its type has no
                // change check.
                this.value = null;
            }
        }

        public object LastValue { get; set; }

        [XmlElement] public bool? OnlySendChanges { get; set; }

        /// <summary>
        /// Checks whether a provided value is valid
        /// </summary>
        /// <param name="value">Value to be checked</param>
        /// <param name="conditionItem">Condition Item, containing information about validity of value</param>
        /// <returns>Returns true if no filter is set or the value fulfils it, otherwise false</returns>
        private bool CheckConditionItem(object value, Filter conditionItem)
        {
            if (conditionItem == null)
            {
                return true;
            }

            try
            {
                // A DateTime filter must use exactly the yyyy-MM-ddTHH:mm:ss form; any other text
                // makes ParseExact throw, and the reading is rejected.
                if (value is DateTime)
                {
                    var configDate = DateTime.ParseExact(conditionItem.Value,
                        "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal);

                    return this.CheckConditionValue(value as DateTime?, conditionItem.Comparer, configDate);
                }
                else if (value is IComparable)
                {
                    // The filter text is converted to the reading's own runtime type. Example: for
                    // an int reading of 26 with Greater and "33", the filter value becomes 33;
                    // 26.CompareTo(33) is negative, so the reading fails.
                    var configValue = Convert.ChangeType(conditionItem.Value, value.GetType(), CultureInfo.InvariantCulture);

                    return this.CheckConditionValue(value as IComparable, conditionItem.Comparer, configValue as IComparable);
                }

                // Readings that are not IComparable, null included, pass unfiltered.
                return true;
            }
            catch (Exception)
            {
                // Any conversion failure rejects the reading; no warning is logged for null
                // values.
                if (value != null)
                {
                    logger?.LogWarning("Casting failed: " +
                                       $"Value: '{value.ToString()}'; " +
                                       $"ConditionItem: '{conditionItem.ToString()}'");
                }

                return false;
            }
        }

        /// <summary>
        /// Checks whether the comparation of the data value is true
        /// Example:  value { value : '26', Confitem : { type: 'Greater', value: '33' } }
        /// Data value is                  ^value^           ^Type^      ^value^
        /// If value or config value is null returns true
        /// </summary>
        /// <param name="value">Value read from datablock</param>
        /// <param name="condition">Condition to check the value</param>
        /// <param name="configValue">Value defined in the config</param>
        /// <returns>Returns dependent of the result of the condition FALSE or TRUE</returns>
        private bool CheckConditionValue(IComparable value, Filter.FilterCondition condition, IComparable configValue)
        {
            try
            {
                if (configValue == null || value == null)
                {
                    return true;
                }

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
                    // Reached only for a FilterCondition value outside the six named members.
                    default:
                        logger?.LogWarning(
$"No IComparable CheckConditionValue found: Value: '{value}'; Condition: '{condition}'; ConfigValue: '{configValue}'");
                        return false;
                }
            }
            catch (Exception ex)
            {
                if (value != null)
                {
                    logger?.LogWarning(ex,
                        $"Checking Condition Value failed: Value: '{value}'; Condition: '{condition}'; ConfigValue: '{configValue}'");
                }

                return false;
            }
        }
    }
}
