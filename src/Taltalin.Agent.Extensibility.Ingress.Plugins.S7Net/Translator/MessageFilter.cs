/*
 * Decides whether a mapping applies to a block. Each of the mapping's conditions must pass, and
 * within each condition only the PluginName and DisplayName items are tested, against the plugin
 * name and the block's display name. An item's text is converted to the type of the tested value
 * and compared using the item's operator. A missing item passes; a conversion or comparison error
 * fails the item, with an error logged.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Configuration.AppSettings;
using Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Configuration.Mapping;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Translator
{
    public class MessageFilter : IMessageFilter
    {
        private readonly ILogger<MessageFilter> logger;

        [System.Composition.ImportingConstructor]
        public MessageFilter([System.Composition.Import] ILogger<MessageFilter> logger)
        {
            this.logger = logger;

            this.logger.LogInformation("MessageFilter instantiated");
        }

        public bool CheckConditions(Block block, Configuration.Mapping.Mapping mapping, string pluginName)
        {
            // All returns true for an empty Conditions list, so a mapping without conditions
            // applies to every block. Within a condition, both items must pass.
            return mapping.Conditions.All(condition => CheckConditionItem(pluginName, condition.PluginName) && CheckConditionItem(block.DisplayName, condition.DisplayName));
        }

        private bool CheckConditionItem(object value, ConditionItem conditionItem)
        {
            if (conditionItem == null)
            {
                return true;
            }

            try
            {
                // Both sides are compared in UTC at whole seconds, so fractional seconds never
                // affect Equal. The configured text must match yyyy-MM-ddTHH:mm:ss exactly, or
                // parsing throws and the item fails.
                if (value is DateTime time)
                {
                    var configDateTime = DateTime.ParseExact(conditionItem.Value, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                    var dateTime = new DateTime(time.ToUniversalTime().Year, time.ToUniversalTime().Month, time.ToUniversalTime().Day, time.ToUniversalTime().Hour, time.ToUniversalTime().Minute, time.ToUniversalTime().Second, DateTimeKind.Utc);
                    return CheckConditionValue(dateTime, conditionItem.Condition, configDateTime);
                }

                // The configured text is converted to the value's own type. For the strings that
                // CheckConditions passes, it stays a string, and string CompareTo is case- and
                // culture-sensitive, so "Line1" does not equal "line1".
                if (value is IComparable)
                {
                    var configValue = Convert.ChangeType(conditionItem.Value, value.GetType(), CultureInfo.InvariantCulture);
                    return CheckConditionValue((IComparable) value, conditionItem.Condition, (IComparable) configValue);
                }

                // A null value, such as a block without a DisplayName, is neither a DateTime nor
                // an IComparable, so it passes any condition.
                if(logger.IsEnabled(LogLevel.Debug))
                    logger.LogDebug("No CheckCondition found: Value: '{val}'; ConditionItem: '{cond}'", value, conditionItem);
                return true;
            }
            catch (Exception e)
            {
                if (value != null) logger.LogError(e, "Casting failed: Value: '" + value + "'; ConditionItem: '" + conditionItem + "'");
                return false;
            }
        }


        private bool CheckConditionValue(IComparable value, ConditionItem.FilterCondition condition, IComparable configValue)
        {
            try
            {
                // This is reached with a null configValue when the item has no text, since
                // converting null to a reference type yields null; such a condition passes.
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
                        // An operator value outside the enum lands in the catch and fails the
                        // item.
                        throw new ArgumentException(
                            $"No IComparable CheckConditionValue found: Value: '{value}'; Condition: '{condition}'; ConfigValue: '{configValue}'");
                }
            }
            catch (Exception e)
            {
                if (value != null)
                    logger.LogError(e, $"Checking Condition Value failed: Value: '{value}'; Condition: '{condition}'; ConfigValue: '{configValue}'");
                return false;
            }
        }
    }
}
