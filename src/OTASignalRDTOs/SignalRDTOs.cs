using System;
using System.Collections.Generic;
using DTOs.Tasks;

namespace OTASignalRDTOs
{
    /// <summary>
    /// The agent's credentials, sent as headers when it connects.
    /// </summary>
    public class SignalRUser
    {
        public string InstanceIdentifier { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public void WriteToDictionary(IDictionary<string, string> dict)
        {
            dict.Add(nameof(InstanceIdentifier), InstanceIdentifier);
            dict.Add(nameof(Username), Username);
            dict.Add(nameof(Password), Password);
        }
    }

    /// <summary>
    /// Carries a request or a response; the response has the id of its request.
    /// </summary>
    public class Vehicle<T>
    {
        public Guid Id { get; set; }

        public T Value { get; set; }
    }
}

namespace OTASignalRDTOs.RPC
{
    public class Request
    {
        public List<OtaTask> Tasks { get; set; }
    }

    public class Response
    {
        public OtaTask.Result[] TaskResults { get; set; }
    }
}

namespace OTASignalRDTOs.State
{
    /// <summary>
    /// The latest value of one state of the agent, such as "Plugin-&lt;name&gt;".
    /// </summary>
    public class StateUpdate
    {
        public StateUpdate(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; set; }

        public string Value { get; set; }
    }
}
