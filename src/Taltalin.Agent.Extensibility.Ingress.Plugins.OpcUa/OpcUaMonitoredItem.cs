/*
 * Bundles a display name, a client handle, a node id identifier and a list of OPC UA DataValue
 * entries. The constructor stores the given list reference, so later changes to that list show
 * here.
 */
using System.Collections.Generic;
using Opc.Ua;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.OpcUa
{
    public class OpcUaMonitoredItem
    {
        public OpcUaMonitoredItem(string displayName, uint clientHandle, 
            string nodeIdIdentifier, IList<DataValue> dataValues)
        {
            DisplayName = displayName;
            ClientHandle = clientHandle;
            NodeIdIdentifier = nodeIdIdentifier;
            DataValues = dataValues;
        }

        public string DisplayName { get; set; }

        public uint ClientHandle { get; set; }

        public string NodeIdIdentifier { get; set; }

        public IList<DataValue> DataValues { get; set; }
    }
}
