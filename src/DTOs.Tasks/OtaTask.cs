using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DTOs.Tasks
{
    /// <summary>
    /// A task that the OTA server asks the agent to carry out; each task type has its own Result.
    /// </summary>
    public abstract class OtaTask
    {
        public string Id { get; set; }

        /// <summary>
        /// The task starts only after all earlier tasks of the request have finished.
        /// </summary>
        public bool WaitForCompletion { get; set; }

        /// <summary>
        /// An error result of this task stops the rest of the request.
        /// </summary>
        public bool TerminateRequestOnFailure { get; set; }

        public abstract class Result
        {
            public string Id { get; set; }

            public long DurationInTicks { get; set; }
        }

        public class Error : Result
        {
            public string Exception { get; set; }

            public string ExceptionType { get; set; }
        }

        /// <summary>
        /// A task whose type is unknown; Type keeps the name it was sent with.
        /// </summary>
        public class Unknown : OtaTask
        {
            public string Type { get; set; }
        }

        /// <summary>
        /// Writes tasks and results with their concrete type name in "Type" (an Unknown task with
        /// the name it keeps) and reads them back as that type.
        /// </summary>
        public class PolymorphicJsonConverter : JsonConverter
        {
            private const string TypeProperty = "Type";

            public override bool CanConvert(Type objectType) =>
                typeof(OtaTask).IsAssignableFrom(objectType) || typeof(Result).IsAssignableFrom(objectType);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var json = JObject.FromObject(value);
                if (json[TypeProperty] == null)
                    json.AddFirst(new JProperty(TypeProperty, value.GetType().FullName));
                json.WriteTo(writer);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                {
                    return null;
                }

                var json = JObject.Load(reader);
                var typeName = json[TypeProperty]?.ToString();
                var type = typeof(OtaTask).Assembly.GetType(typeName ?? string.Empty);
                if (type == null || !objectType.IsAssignableFrom(type))
                {
                    // A task of a type this side does not know is read as Unknown with its Id, so
                    // the client answers it with an Error and still runs the other tasks.
                    if (objectType != typeof(OtaTask))
                        throw new JsonSerializationException($"Unknown {objectType.Name} type '{typeName}'.");
                    type = typeof(Unknown);
                }

                var result = Activator.CreateInstance(type);
                serializer.Populate(json.CreateReader(), result);
                return result;
            }
        }
    }
}
