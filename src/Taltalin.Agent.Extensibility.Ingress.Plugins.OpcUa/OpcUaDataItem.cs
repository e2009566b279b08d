/*
 * Holds a snapshot of one monitored item, which EventTranslator reads. It keeps the values and
 * events dequeued from the item at construction, along with its subscription name, display name,
 * relative path, start node identifier and event select clauses. The display name first loses a
 * trailing client-handle suffix, and a non-empty regex match on the start node identifier then
 * replaces it.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Opc.Ua;
using Opc.Ua.Client;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.OpcUa
{
	public class OpcUaDataItem
	{
		public OpcUaDataItem() { }
		public OpcUaDataItem(MonitoredItem monitoredItem, Regex regex, SimpleAttributeOperandCollection selectClauses = null)
		{
			DequeueValues = monitoredItem.DequeueValues();
			DequeueEvents = monitoredItem.DequeueEvents();
			SubscriptionName = monitoredItem.Subscription.DisplayName;
			if (monitoredItem.DisplayName != null)
			{
				// Same suffix stripping as the data point display name: "Pressure 17" with handle
				// 17 becomes "Pressure", "Pressure 170" stays as it is.
				int index = monitoredItem.DisplayName.LastIndexOf(" " + monitoredItem.ClientHandle, StringComparison.Ordinal);
				DisplayName = index > 0 && monitoredItem.DisplayName.EndsWith(" " + monitoredItem.ClientHandle, StringComparison.Ordinal) ? monitoredItem.DisplayName.Substring(0, index) : monitoredItem.DisplayName;
			}
			RelativePath = monitoredItem.RelativePath;
			StartNodeId = monitoredItem.StartNodeId.Identifier.ToString();
			if (regex != null)
			{
				var customDisplayNameMatch = regex.Match(StartNodeId);
				if (!string.IsNullOrEmpty(customDisplayNameMatch.Value))
				{
					DisplayName = customDisplayNameMatch.Value;
				}
			}
			// Without select clauses the property stays null, so EventTranslator's field lookups
			// fail for each field and are logged.
			if (selectClauses != null)
			{
				SelectClauses = selectClauses;
			}
		}

		public SimpleAttributeOperandCollection SelectClauses { get; set; }
		public IList<DataValue> DequeueValues { get; set; }
		public IList<EventFieldList> DequeueEvents { get; set; }
		public string SubscriptionName { get; set; }
		public string DisplayName { get; set; }
		public string RelativePath { get; set; }
		public string StartNodeId { get; set; }
	}
}
