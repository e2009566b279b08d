using System.Collections.Generic;
using DTOs.Tasks;
using DTOs.Tasks.FileSystem;
using Newtonsoft.Json;
using OTASignalRDTOs.RPC;
using Xunit;

namespace Taltalin.Agent.Tests
{
    public class OtaTaskConverterTests
    {
        [Fact]
        public void TasksAndResultsRoundTripByTheirConcreteTypes()
        {
            var settings = new JsonSerializerSettings { Converters = { new OtaTask.PolymorphicJsonConverter() } };
            var request = new Request { Tasks = new List<OtaTask> { new ReadFileTask { Id = "1", Path = "a.txt", Bytes = 4 } } };
            var response = new Response { TaskResults = new OtaTask.Result[] { new ReadFileTask.Result { Id = "1", Content = new byte[] { 1, 2 } }, new OtaTask.Error { Id = "2", ExceptionType = "E" } } };

            var task = Assert.IsType<ReadFileTask>(JsonConvert.DeserializeObject<Request>(JsonConvert.SerializeObject(request, settings), settings).Tasks[0]);
            var results = JsonConvert.DeserializeObject<Response>(JsonConvert.SerializeObject(response, settings), settings).TaskResults;

            Assert.Equal(("1", "a.txt", 4), (task.Id, task.Path, task.Bytes.Value));
            Assert.Equal(new byte[] { 1, 2 }, Assert.IsType<ReadFileTask.Result>(results[0]).Content);
            Assert.Equal("E", Assert.IsType<OtaTask.Error>(results[1]).ExceptionType);
            Assert.Throws<JsonSerializationException>(() => JsonConvert.DeserializeObject<OtaTask>("{Type:'System.String'}", settings));
        }
    }
}
