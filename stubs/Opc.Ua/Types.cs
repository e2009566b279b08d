// Stand-in for the OPC UA stack's Opc.Ua types (values, node ids, event filters, application
// configuration), with only the members the OPC UA ingress plugin uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace Opc.Ua
{
    public enum BuiltInType
    {
        Null, Boolean, SByte, Byte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, String,
        DateTime, Guid, ByteString, XmlElement, NodeId, ExpandedNodeId, StatusCode, QualifiedName,
        LocalizedText, ExtensionObject, DataValue, Variant, DiagnosticInfo, Number, Integer, UInteger,
        Enumeration
    }

    public class TypeInfo
    {
        public TypeInfo(BuiltInType builtInType, int valueRank)
        {
            BuiltInType = builtInType;
            ValueRank = valueRank;
        }

        public BuiltInType BuiltInType { get; }

        /// <summary>
        /// -1 for a scalar, 1 for a one-dimensional array.
        /// </summary>
        public int ValueRank { get; }
    }

    /// <summary>
    /// A value with its OPC UA type.
    /// </summary>
    public struct Variant
    {
        public Variant(object value, TypeInfo typeInfo)
        {
            Value = value;
            TypeInfo = typeInfo;
        }

        public object Value { get; set; }

        public TypeInfo TypeInfo { get; }
    }

    public class VariantCollection : List<Variant>
    {
    }

    /// <summary>
    /// 0 is Good; ToString gives "Good" or the code in hex.
    /// </summary>
    public struct StatusCode
    {
        public StatusCode(uint code)
        {
            Code = code;
        }

        public uint Code { get; }

        public override string ToString() => Code == 0 ? "Good" : $"0x{Code:X8}";
    }

    public class DataValue
    {
        public DataValue(Variant value, StatusCode statusCode, DateTime sourceTimestamp, DateTime serverTimestamp)
        {
            WrappedValue = value;
            StatusCode = statusCode;
            SourceTimestamp = sourceTimestamp;
            ServerTimestamp = serverTimestamp;
        }

        public DataValue(DataValue value) : this(value.WrappedValue, value.StatusCode, value.SourceTimestamp, value.ServerTimestamp)
        {
        }

        public Variant WrappedValue { get; set; }

        /// <summary>
        /// Setting the value keeps the type info.
        /// </summary>
        public object Value
        {
            get => WrappedValue.Value;
            set => WrappedValue = new Variant(value, WrappedValue.TypeInfo);
        }

        public StatusCode StatusCode { get; set; }

        public DateTime SourceTimestamp { get; set; }

        public DateTime ServerTimestamp { get; set; }
    }

    /// <summary>
    /// A node id in the text form "ns=2;s=Name" or "i=2253" (namespace 0 when "ns=" is left out).
    /// </summary>
    public class NodeId
    {
        public ushort NamespaceIndex { get; private set; }

        /// <summary>
        /// A uint for "i=", else the text after "s=", "g=" or "b=".
        /// </summary>
        public object Identifier { get; private set; }

        public static NodeId Parse(string text)
        {
            var nodeId = new NodeId();
            foreach (var part in text.Trim().Split(';'))
            {
                if (part.StartsWith("ns="))
                {
                    nodeId.NamespaceIndex = ushort.Parse(part.Substring(3));
                }
                else if (part.StartsWith("i="))
                {
                    nodeId.Identifier = uint.Parse(part.Substring(2));
                }
                else if (part.Length > 1 && part[1] == '=')
                {
                    nodeId.Identifier = part.Substring(2);
                }
            }

            return nodeId.Identifier != null ? nodeId : throw new FormatException($"Not a node id: '{text}'");
        }

        public override string ToString() =>
            (NamespaceIndex != 0 ? $"ns={NamespaceIndex};" : string.Empty) + (Identifier is uint ? "i=" : "s=") + Identifier;
    }

    public static class Attributes
    {
        public const uint EventNotifier = 12;
        public const uint Value = 13;
    }

    public class QualifiedName
    {
        public QualifiedName(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class QualifiedNameCollection : List<QualifiedName>
    {
        public QualifiedNameCollection(IEnumerable<QualifiedName> names) : base(names)
        {
        }
    }

    /// <summary>
    /// Selects an event field by its browse path, e.g. ["Severity"].
    /// </summary>
    public class SimpleAttributeOperand
    {
        public QualifiedNameCollection BrowsePath { get; set; }
    }

    public class SimpleAttributeOperandCollection : List<SimpleAttributeOperand>
    {
        public SimpleAttributeOperandCollection(IEnumerable<SimpleAttributeOperand> operands) : base(operands)
        {
        }
    }

    public class MonitoringFilter
    {
    }

    public class EventFilter : MonitoringFilter
    {
        public SimpleAttributeOperandCollection SelectClauses { get; set; }
    }

    /// <summary>
    /// The fields of one event, in the order of the select clauses.
    /// </summary>
    public class EventFieldList
    {
        public VariantCollection EventFields { get; } = new VariantCollection();
    }

    public class ServiceResultException : Exception
    {
        public ServiceResultException(string message) : base(message)
        {
        }
    }

    public enum ApplicationType
    {
        Server,
        Client,
        ClientAndServer
    }

    /// <summary>
    /// The client's application configuration, read from an XML file with the elements
    /// ApplicationName, ApplicationUri and ApplicationType.
    /// </summary>
    [XmlRoot]
    public class ApplicationConfiguration
    {
        public string ApplicationName { get; set; }

        public string ApplicationUri { get; set; }

        public ApplicationType ApplicationType { get; set; }

        public static Task<ApplicationConfiguration> Load(string filePath, ApplicationType applicationType)
        {
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                var configuration = (ApplicationConfiguration)new XmlSerializer(typeof(ApplicationConfiguration)).Deserialize(stream);
                if (configuration.ApplicationType != applicationType)
                {
                    throw new ServiceResultException($"The application configuration is not for a {applicationType}");
                }

                return Task.FromResult(configuration);
            }
        }
    }

    public class EndpointDescription
    {
        public string EndpointUrl { get; set; }
    }

    public class EndpointConfiguration
    {
        public static EndpointConfiguration Create(ApplicationConfiguration applicationConfiguration) => new EndpointConfiguration();
    }

    public class ConfiguredEndpoint
    {
        public ConfiguredEndpoint(object collection, EndpointDescription description, EndpointConfiguration configuration)
        {
            Description = description;
        }

        public EndpointDescription Description { get; }
    }

    public class UserIdentity
    {
        public UserIdentity(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }

        public string Password { get; }
    }
}
