/*
 * Decides whether a JSON message satisfies a mapping's conditions. Each Condition passes when all
 * of its items pass; an item passes when some message property with the item's name compares true
 * against the configured value. Condition results are folded left to right, each later condition
 * joining by its own Logic: Or, or else And, with no precedence and the first condition's Logic
 * ignored. Values are compared after converting the configured string to the message value's
 * runtime type. A failed conversion counts as a miss, while values that cannot be compared count
 * as a match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Taltalin.Agent.Infrastructure.Dataflow.MessageBuilder.Translator
{
    public class MessageFilter : IMessageFilter
    {
        private readonly ILogger<MessageFilter> logger;

        public MessageFilter(ILogger<MessageFilter> logger)
        {
            this.logger = logger;
            this.logger.LogInformation("MessageFilter instantiated");
        }
        public bool CheckConditions(JObject message, IMapping mapping)
        {
            var result = true;
            var first = true;

            // With no conditions list, or an empty one, every message passes.
            if (mapping.Conditions == null)
            {
                return true;
            }

            foreach (var condition in mapping.Conditions)
            {
                var subresult = true;

                //Checking properties
                if (condition.ConditionItems.Any())
                {
                    subresult &= condition.ConditionItems.All((conditionItem) => CheckProperties(conditionItem, message.Properties()));
                }

                //Combining the result from the properties
                if (first)
                {
                    result = subresult;
                }
                else
                {
                    // Folding is strictly sequential. For example, A true, then B (Or) false, then
                    // C (And) false evaluates as (A or B) and C, which is false.
                    result = condition.Logic == Condition.ConditionLogic.Or ? result |= subresult : result &= subresult;
                }

                first = false;
            }
            return result;
        }

        private bool CheckProperties(ConditionItem conditionItem, IEnumerable<JProperty> properties)
        {
            // An item whose name matches no message property fails, so a missing property rejects
            // the item.
            return properties.Any(property => CheckConditionItem(property, conditionItem));
        }

        private bool CheckConditionItem(JProperty property, ConditionItem conditionItem)
        {
            // A scalar is checked by its raw value; a nested object or array is not comparable.
            return property.Name == conditionItem.Name && CheckConditionItem(property.Value is JValue value ? value.Value : property.Value, conditionItem);
        }

        private bool CheckConditionItem(object value, ConditionItem conditionItem)
        {
            // Null, JSON objects and arrays are not IComparable and fall through to return true.
            if (value is IComparable comparable)
            {
                try
                {
                    // The configured string is converted to the message value's type with the
                    // invariant culture. For example, message 21.5 (double) with config "20"
                    // becomes 20.0, so Greater is true. An integer value from JSON with config
                    // "20.5" cannot convert, which throws, is logged, and returns false.
                    var configValue = Convert.ChangeType(conditionItem.Value, value.GetType(), CultureInfo.InvariantCulture);
                    return CheckConditionValue(comparable, conditionItem.Condition, (IComparable)configValue);
                }
                catch (Exception e)
                {
                    logger.LogWarning(e, "Checking condition for {0} was not successful.", conditionItem.Name);
                    return false;
                }
            }

            // Values that cannot be compared pass the item rather than failing it.
            logger.LogDebug("No CheckCondition found: Value: '{val}'; ConditionItem: '{cond}'", value, conditionItem);
            return true;
        }

        private bool CheckConditionItem(DateTime value, ConditionItem conditionItem)
        {
            // The configured value must match the exact pattern year-month-day, a literal T, then
            // hours:minutes:seconds, and is read as UTC.
            var configValue = DateTime.ParseExact(conditionItem.Value, "yyyy-MM-dd\\THH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            return CheckConditionValue(value, conditionItem.Condition, configValue);
        }

        private bool CheckConditionValue(IComparable value, ConditionItem.FilterCondition condition, IComparable configValue)
        {
            try
            {
                //Break soon as possible
                if (configValue == null || value == null)
                {
                    return true;
                }

                switch (condition)
                {
                    case ConditionItem.FilterCondition.Less:
                        return value.CompareTo(configValue) < 0;
                    case ConditionItem.FilterCondition.Greater:
                        return value.CompareTo(configValue) > 0;
                    case ConditionItem.FilterCondition.LessOrEqual:
                        return value.CompareTo(configValue) <= 0;
                    case ConditionItem.FilterCondition.GreaterOrEqual:
                        return value.CompareTo(configValue) >= 0;
                    case ConditionItem.FilterCondition.NotEqual:
                        return value.CompareTo(configValue) != 0;
                    case ConditionItem.FilterCondition.Equal:
                        return value.CompareTo(configValue) == 0;
                    default:
                        // An undefined enum value throws here; the catch logs it and rethrows, and
                        // the object overload of CheckConditionItem then logs a warning and
                        // returns false.
                        throw new ArgumentException($"No IComparable CheckConditionValue found: Value: '{value.ToString()}'; " +
                                                    $"Condition: '{condition}'; ConfigValue: '{configValue}'");
                }
            }
            catch (Exception e)
            {
                if (value != null)
                {
                    logger.LogError(e,
                        $"Checking Condition Value failed: Value: '{value.ToString()}'; " +
                        $"Condition: '{condition}'; ConfigValue: '{configValue}'");
                }

                throw;
            }
        }
    }
}
