/*
 * Decides whether a mapping applies to a given table and plugin. Every condition of the mapping
 * must pass, and each condition may test the plugin name, the table name, or both. For each test,
 * the configured string is converted to the runtime type of the compared value, and the two are
 * compared with the condition's operator. Conversion or comparison errors are logged and make that
 * test fail.
 */
using Microsoft.Extensions.Logging;
using Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Configuration.AppSettings;
using Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Configuration.Mapping;
using System;
using System.Composition;
using System.Globalization;
using System.Linq;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Translator
{
    public class MessageFilter : IMessageFilter
    {
        private ILogger<MessageFilter> logger;

        /// <summary>
        /// The composition container calls this constructor and supplies the logger.
        /// </summary>
        [ImportingConstructor]
        public MessageFilter([Import] ILogger<MessageFilter> logger)
        {
            this.logger = logger;
            this.logger.LogInformation("MessageFilter instantiated");
        }

        public bool CheckConditions(Table table, Mapping mapping, string pluginName)
        {
            // An empty Conditions list makes All return true, so the mapping applies. Within a
            // condition, both items must hold.
            return mapping.Conditions.All(condition => CheckConditionItem(pluginName, condition.PluginName) && CheckConditionItem(table.Name, condition.Name));
        }

        private bool CheckConditionItem(object value, ConditionItem conditionItem)
        {
            // A missing item places no constraint on the value.
            if (conditionItem == null) return true;

            try
            {
                if (value is DateTime)
                {
                    var configDateTime = DateTime.ParseExact(conditionItem.Value, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                    // Converts the value to UTC and drops sub-second parts, so it can match the
                    // second-precision config format.
                    var dateTime = new DateTime(((DateTime)value).ToUniversalTime().Year, ((DateTime)value).ToUniversalTime().Month, ((DateTime)value).ToUniversalTime().Day, ((DateTime)value).ToUniversalTime().Hour, ((DateTime)value).ToUniversalTime().Minute, ((DateTime)value).ToUniversalTime().Second, DateTimeKind.Utc);
                    return CheckConditionValue(dateTime, conditionItem.Condition, configDateTime);
                }
                else if (value is IComparable)
                {
                    // The config text takes the value's own type. For example, value 5 with text
                    // "10" and Less gives true. Text that cannot convert throws and yields false.
                    object configValue = Convert.ChangeType(conditionItem.Value, value.GetType(), CultureInfo.InvariantCulture);
                    return CheckConditionValue((IComparable)value, conditionItem.Condition, (IComparable)configValue);
                }
                // Reached when the value is null or not comparable; such values pass.
                logger.LogDebug("No CheckCondition found: Value: '{val}'; ConditionItem: '{cond}'", value, conditionItem);
                return true;
            }
            catch (Exception ex)
            {
                // Also catches the rethrow from CheckConditionValue, so an unknown operator is
                // logged twice and fails the check.
                if (value != null) logger.LogError(ex, "Casting failed: Value: '" + value.ToString() + "'; ConditionItem: '" + conditionItem.ToString() + "'");
                return false;
            }
        }

        private bool CheckConditionValue(IComparable value, ConditionItem.FilterCondition condition, IComparable configValue)
        {
            try
            {
                // A null on either side counts as a match.
                if (configValue == null || value == null) return true;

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
                        // The exception is caught just below, logged, and rethrown to the caller.
                        throw new ArgumentException(string.Format("No IComparable CheckConditionValue found: Value: '{0}'; Condition: '{1}'; ConfigValue: '{2}'", value.ToString(), condition, configValue));
                }
            }
            catch (Exception ex)
            {
                if (value != null) logger.LogError(ex, string.Format("Checking Condition Value failed: Value: '{0}'; Condition: '{1}'; ConfigValue: '{2}'", value.ToString(), condition, configValue));
                throw;
            }
        }
    }
}
