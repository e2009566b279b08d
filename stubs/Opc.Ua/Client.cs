// Stand-in for the OPC UA stack's client (Opc.Ua.Client) and for an OPC UA server on this machine.
// The server's address space is the JSON file named by the environment variable
// OPCUA_STANDIN_ADDRESS_SPACE:
// { "EndpointUrl": "opc.tcp://localhost:4840", "UserName": "(optional)", "Password": "(optional)",
//   "Variables": [ { "NodeId": "ns=2;s=Machine1.Temperature", "DataType": "Double", "Value": 21.5,
//                    "StatusCode": 0 } ],
//   "Events": [ { "Notifier": "i=2253",
//                 "Fields": { "Message": { "DataType": "LocalizedText", "Value": "Door open" } } } ] }
// DataType is a BuiltInType name; a JSON array as Value makes an array. The file is read at every
// publishing interval: a changed variable entry arrives as a data change, an added event entry as
// an event notification (fields picked by the select clauses, a browse path joined with "/").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Opc.Ua.Client
{
    public delegate void MonitoredItemNotificationEventHandler(MonitoredItem monitoredItem, MonitoredItemNotificationEventArgs e);

    public class MonitoredItemNotificationEventArgs : EventArgs
    {
    }

    public static class CoreClientUtils
    {
        /// <summary>
        /// The stand-in server offers one endpoint without security, so useSecurity changes nothing.
        /// </summary>
        public static EndpointDescription SelectEndpoint(string discoveryUrl, bool useSecurity)
        {
            StandInServer.Find(discoveryUrl);
            return new EndpointDescription { EndpointUrl = discoveryUrl };
        }
    }

    public class Session : IDisposable
    {
        private readonly List<Subscription> subscriptions = new List<Subscription>();

        private Session(string addressSpacePath, string sessionName)
        {
            AddressSpacePath = addressSpacePath;
            SessionName = sessionName;
        }

        public string SessionName { get; }

        internal string AddressSpacePath { get; }

        /// <summary>
        /// When the address space file has a UserName, the identity must carry it and the Password.
        /// </summary>
        public static Task<Session> Create(ApplicationConfiguration configuration, ConfiguredEndpoint endpoint, bool updateBeforeConnect,
            string sessionName, uint sessionTimeout, UserIdentity identity, IList<string> preferredLocales)
        {
            var path = StandInServer.Find(endpoint.Description.EndpointUrl);
            var space = StandInServer.Read(path);
            if (space.TryGetProperty("UserName", out var userName) && (identity?.UserName != userName.GetString() ||
                identity.Password != (space.TryGetProperty("Password", out var password) ? password.GetString() : null)))
            {
                throw new ServiceResultException("BadUserAccessDenied");
            }

            return Task.FromResult(new Session(path, sessionName));
        }

        public void AddSubscription(Subscription subscription)
        {
            subscription.Session = this;
            subscriptions.Add(subscription);
        }

        public void Close()
        {
            subscriptions.ForEach(subscription => subscription.Delete(true));
            subscriptions.Clear();
        }

        public void Dispose() => Close();
    }

    public class Subscription
    {
        private readonly List<MonitoredItem> monitoredItems = new List<MonitoredItem>();
        private readonly object publishLock = new object();
        private Timer timer;

        public string DisplayName { get; set; }

        /// <summary>
        /// Milliseconds; 0 or less is revised to 1000.
        /// </summary>
        public int PublishingInterval { get; set; }

        public Session Session { get; internal set; }

        public IEnumerable<MonitoredItem> MonitoredItems => monitoredItems;

        public void AddItem(MonitoredItem monitoredItem)
        {
            monitoredItem.Subscription = this;
            monitoredItems.Add(monitoredItem);
        }

        /// <summary>
        /// Publishes the current values at once, then at every interval what changed in the file.
        /// </summary>
        public void Create()
        {
            Publish();
            var interval = PublishingInterval > 0 ? PublishingInterval : 1000;
            timer = new Timer(_ => Publish(), null, interval, interval);
        }

        public void Delete(bool silent)
        {
            timer?.Dispose();
        }

        private void Publish()
        {
            lock (publishLock)
            {
                JsonElement space;
                try
                {
                    space = StandInServer.Read(Session.AddressSpacePath);
                }
                catch (Exception)
                {
                    // A file being written is read again at the next interval.
                    return;
                }

                foreach (var monitoredItem in monitoredItems)
                {
                    try
                    {
                        monitoredItem.Publish(space);
                    }
                    catch (Exception)
                    {
                        // A faulty entry or handler does not stop the other items.
                    }
                }
            }
        }
    }

    public class MonitoredItem
    {
        private static int lastClientHandle;
        private readonly Queue<DataValue> values = new Queue<DataValue>();
        private readonly Queue<EventFieldList> events = new Queue<EventFieldList>();
        private string lastValue;
        private List<string> seenEvents;

        public uint ClientHandle { get; } = (uint)Interlocked.Increment(ref lastClientHandle);

        public NodeId StartNodeId { get; set; }

        /// <summary>
        /// Attributes.Value for a variable, Attributes.EventNotifier for events.
        /// </summary>
        public uint AttributeId { get; set; } = Attributes.Value;

        public string DisplayName { get; set; }

        public string RelativePath { get; set; }

        /// <summary>
        /// An EventFilter for events.
        /// </summary>
        public MonitoringFilter Filter { get; set; }

        public Subscription Subscription { get; internal set; }

        public event MonitoredItemNotificationEventHandler Notification;

        public IList<DataValue> DequeueValues()
        {
            lock (values)
            {
                var result = values.ToList();
                values.Clear();
                return result;
            }
        }

        public IList<EventFieldList> DequeueEvents()
        {
            lock (events)
            {
                var result = events.ToList();
                events.Clear();
                return result;
            }
        }

        internal void Publish(JsonElement space)
        {
            var nodeId = StartNodeId.ToString();
            if (AttributeId != Attributes.EventNotifier)
            {
                var variable = StandInServer.List(space, "Variables").FirstOrDefault(v => NodeId.Parse(v.GetProperty("NodeId").GetString()).ToString() == nodeId);
                if (variable.ValueKind == JsonValueKind.Undefined || variable.GetRawText() == lastValue)
                {
                    return;
                }

                lastValue = variable.GetRawText();
                var statusCode = variable.TryGetProperty("StatusCode", out var code) ? code.GetUInt32() : 0;
                var now = DateTime.UtcNow;
                lock (values)
                {
                    values.Enqueue(new DataValue(StandInServer.ToVariant(variable), new StatusCode(statusCode), now, now));
                }

                Notification?.Invoke(this, new MonitoredItemNotificationEventArgs());
                return;
            }

            var current = StandInServer.List(space, "Events").Where(e => NodeId.Parse(e.GetProperty("Notifier").GetString()).ToString() == nodeId).ToList();
            var unseen = seenEvents == null ? null : new List<string>(seenEvents);
            seenEvents = current.Select(e => e.GetRawText()).ToList();
            // The events in the file when publishing starts count as seen.
            foreach (var added in unseen == null ? new List<JsonElement>() : current.Where(e => !unseen.Remove(e.GetRawText())).ToList())
            {
                var eventFields = new EventFieldList();
                foreach (var selectClause in ((EventFilter)Filter).SelectClauses)
                {
                    var path = string.Join("/", selectClause.BrowsePath.Select(name => name.Name));
                    eventFields.EventFields.Add(added.GetProperty("Fields").TryGetProperty(path, out var field)
                        ? StandInServer.ToVariant(field)
                        : new Variant(null, new TypeInfo(BuiltInType.Null, -1)));
                }

                lock (events)
                {
                    events.Enqueue(eventFields);
                }

                Notification?.Invoke(this, new MonitoredItemNotificationEventArgs());
            }
        }
    }

    /// <summary>
    /// Reads the address space file and turns its entries into OPC UA values.
    /// </summary>
    internal static class StandInServer
    {
        public const string AddressSpaceVariable = "OPCUA_STANDIN_ADDRESS_SPACE";

        /// <summary>
        /// Returns the address space file when the url is an opc.tcp endpoint on this machine with
        /// the port of the file's EndpointUrl.
        /// </summary>
        public static string Find(string endpointUrl)
        {
            var path = Environment.GetEnvironmentVariable(AddressSpaceVariable);
            if (string.IsNullOrEmpty(path))
            {
                throw new ServiceResultException($"BadNotConnected: {AddressSpaceVariable} names no address space file");
            }

            var url = new Uri(endpointUrl);
            if (url.Scheme != "opc.tcp" || (url.Host != "localhost" && url.Host != "127.0.0.1") ||
                new Uri(Read(path).GetProperty("EndpointUrl").GetString()).Port != url.Port)
            {
                throw new ServiceResultException($"BadNotConnected: no endpoint at {endpointUrl}");
            }

            return path;
        }

        public static JsonElement Read(string path)
        {
            using (var document = JsonDocument.Parse(File.ReadAllText(path)))
            {
                return document.RootElement.Clone();
            }
        }

        public static IEnumerable<JsonElement> List(JsonElement space, string name) =>
            space.TryGetProperty(name, out var list) ? list.EnumerateArray() : Enumerable.Empty<JsonElement>();

        /// <summary>
        /// Makes a value of an entry with DataType and Value.
        /// </summary>
        public static Variant ToVariant(JsonElement entry)
        {
            var type = Enum.Parse<BuiltInType>(entry.GetProperty("DataType").GetString());
            var value = entry.GetProperty("Value");
            if (value.ValueKind != JsonValueKind.Array)
            {
                return new Variant(ToValue(type, value), new TypeInfo(type, -1));
            }

            var array = Array.CreateInstance(ClrType(type), value.GetArrayLength());
            var index = 0;
            foreach (var element in value.EnumerateArray())
            {
                array.SetValue(ToValue(type, element), index++);
            }

            return new Variant(array, new TypeInfo(type, 1));
        }

        private static Type ClrType(BuiltInType type) => type switch
        {
            BuiltInType.Boolean => typeof(bool),
            BuiltInType.SByte => typeof(sbyte),
            BuiltInType.Byte => typeof(byte),
            BuiltInType.Int16 => typeof(short),
            BuiltInType.UInt16 => typeof(ushort),
            BuiltInType.Int32 => typeof(int),
            BuiltInType.UInt32 => typeof(uint),
            BuiltInType.Int64 => typeof(long),
            BuiltInType.UInt64 => typeof(ulong),
            BuiltInType.Float => typeof(float),
            BuiltInType.Double => typeof(double),
            BuiltInType.DateTime => typeof(DateTime),
            BuiltInType.ByteString => typeof(byte[]),
            _ => typeof(string)
        };

        private static object ToValue(BuiltInType type, JsonElement value)
        {
            var text = value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
            return value.ValueKind == JsonValueKind.Null ? null : type switch
            {
                BuiltInType.DateTime => DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
                BuiltInType.ByteString => Convert.FromBase64String(text),
                _ => Convert.ChangeType(text, ClrType(type), CultureInfo.InvariantCulture)
            };
        }
    }
}
