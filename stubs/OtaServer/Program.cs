// Stand-in for the OTA server: a SignalR hub that accepts the agent's OTA client, prints what the
// agent sends and, once the agent reports that it is running, delivers the tasks of the JSON file
// named on the command line. The address and hub path come from appsettings.json (or --Urls / --HubPath).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DTOs.RestAPI;
using DTOs.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using OTASignalRDTOs;
using OTASignalRDTOs.RPC;
using OTASignalRDTOs.State;

namespace OtaServer
{
    public static class Program
    {
        /// <summary>
        /// Arguments: [task file] [--Urls http://127.0.0.1:port] [--HubPath /ota]
        /// </summary>
        public static void Main(string[] args)
        {
            OtaHub.TaskFile = args.Length > 0 && !args[0].StartsWith("--") ? args[0] : null;
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args.Skip(OtaHub.TaskFile == null ? 0 : 1).ToArray(),
                ContentRootPath = AppContext.BaseDirectory
            });
            builder.Services.AddSignalR(options => options.MaximumReceiveMessageSize = null)
                .AddNewtonsoftJsonProtocol(options => options.PayloadSerializerSettings.Converters.Add(new OtaTask.PolymorphicJsonConverter()));

            var app = builder.Build();
            app.MapHub<OtaHub>(app.Configuration["HubPath"]);
            app.Start();
            Console.WriteLine($"Listening: {string.Join(", ", app.Urls)}{app.Configuration["HubPath"]}");
            app.WaitForShutdown();
        }
    }

    /// <summary>
    /// The hub the agent connects to; it prints every call as one line "Name: json".
    /// </summary>
    public class OtaHub : Hub
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { Converters = { new OtaTask.PolymorphicJsonConverter() } };
        private static int delivered;

        public static string TaskFile { get; set; }

        public override Task OnConnectedAsync()
        {
            var headers = Context.GetHttpContext().Request.Headers;
            Print("Welcome", typeof(WelcomeMessage).GetProperties().ToDictionary(p => p.Name, p => headers[p.Name].ToString()));
            Print("Credentials", typeof(SignalRUser).GetProperties().ToDictionary(p => p.Name, p => headers[p.Name].ToString()));
            return Task.CompletedTask;
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            Console.WriteLine($"Disconnected: {exception?.Message}");
            return Task.CompletedTask;
        }

        /// <summary>
        /// The tasks go out once the agent reports that it is running, once per server run, so an
        /// agent that starts again (e.g. after an update) does not get them again.
        /// </summary>
        public async Task UpdateState(List<StateUpdate> updates)
        {
            Print(nameof(UpdateState), updates);
            if (TaskFile != null && updates.Any(update => update.Key == "AgentManager" && update.Value == "Running") && Interlocked.Exchange(ref delivered, 1) == 0)
            {
                var request = new Vehicle<Request>
                {
                    Id = Guid.NewGuid(),
                    Value = new Request { Tasks = JsonConvert.DeserializeObject<List<OtaTask>>(File.ReadAllText(TaskFile), Settings) }
                };
                Print("DeliverRequest", request);
                await Clients.Caller.SendAsync("DeliverRequest", request);
            }
        }

        public void AgentManagerInitialized(AgentManagerInitializedMessage message) => Print(nameof(AgentManagerInitialized), message);

        public void DeliverResponse(Vehicle<Response> response) => Print(nameof(DeliverResponse), response);

        private static void Print(string name, object value) => Console.WriteLine($"{name}: {JsonConvert.SerializeObject(value, Settings)}");
    }
}
