using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using MathNet.Numerics.Statistics;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Extensions;

namespace Extensibility.CommonPluginHelpers
{
    // Calculates an aggregate of a value given a window size
    public class MovingAggregator
    {
        /// <summary>
        /// Keeps only the most recent window values, so each result covers exactly the pushes since
        /// the last result.
        /// </summary>
        private MovingStatistics internalAggregator;
        /// <summary>
        /// Counts pushes since the last emitted result; reset to 0 each time a result is returned.
        /// </summary>
        private uint internalCounter = 0;
        private readonly object updateLock = new object();

        /// <summary>
        /// Results are emitted in blocks rather than on every push. With window 3, pushes 1,2,3
        /// return a result on the third push, and pushes 4,5,6 return a result over 4,5,6 only.
        /// </summary>
        public MovingAggregator(MovingAggregatorType type, int window)
        {
            // The window is realized internally by a single number, thus there is a limit.
            // uints are 32 bit, thereby a value of 2¹⁶ is allowed (the aggregation itself is also realized using 64bit floats)
            if (window > Math.Pow(2, 16))
            {
                // Window 65536 is accepted; 65537 and above throws.
                throw new ArgumentOutOfRangeException("Moving Aggregation Window too large. 2^16 is allowed.");
            }

            // The value relies on each single item, thereby window smaller than one doesn't make sense.
            if (window <= 0)
            {
                // Zero and negative windows throw.
                throw new ArgumentOutOfRangeException("Moving Aggregation Window needs to be larger than 0.");
            }

            internalAggregator = new MovingStatistics(window);
            Type = type;
            MovingAggregationWindow = window;
        }

        public MovingAggregatorType Type { get; }
        public int MovingAggregationWindow { get; }

        /// <summary>
        /// Adds a new value to the aggregation.
        /// If internal window is reached, a new value is returned, null else.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public double? PushNewValue(double value)
        {
            // Lock makes this method thread safe
            lock (updateLock)
            {

                // The value is pushed before the counter check, so the push that completes the
                // window is part of the returned result.
                internalAggregator.Push(value);
                internalCounter++;

                // If the internal counter hit the window size, the value is valid.
                if (internalCounter >= MovingAggregationWindow)
                {
                    // Reset before the switch, so a type not handled below still starts a new
                    // block and returns null.
                    internalCounter = 0;

                    switch (Type)
                    {
                        case MovingAggregatorType.Maximum:
                            return internalAggregator.Maximum;

                        case MovingAggregatorType.Minimum:
                            return internalAggregator.Minimum;

                        case MovingAggregatorType.Average:
                            return internalAggregator.Mean;

                        case MovingAggregatorType.StandardDeviation:
                            return internalAggregator.StandardDeviation;
                    }
                }

                return null;
            }
        }
    }
}
namespace Taltalin.Agent.Application.Core
{
    /// <summary>
    /// Plugin direction values; the numbers start at 1, so 0 matches no member.
    /// </summary>
    public class Enums
    {
        public enum PluginType
        {
            Ingress = 1,
            Egress = 2
        }
    }
}

namespace Taltalin.Agent.Extensibility.CommonPluginHelpers
{
    /// <summary>
    /// Stateless helpers shared by plugins for configuration, persistence, polling and value math.
    /// </summary>
    public static class CommonPluginHelper
    {
        #region config helper

        /// <summary>
        /// Load a xml configuration file, use p2 for the concrete plugin class
        /// </summary>
        public static T LoadConfig<T, T1>(string filePath) where T1 : class, T
        {
            // The file is opened read-only and closed before returning, even if deserialization
            // throws.
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                // The serializer is built for T1, so the XML root must match the concrete class
                // T1, not the base type T.
                var xmlSerializer = new XmlSerializer(typeof(T1));
                return xmlSerializer.Deserialize(fs) as T1;
            }
        }

        #endregion config helper

        #region data helper

        /// <summary>
        /// Replace special paths, like the application folder with the correct path.
        /// </summary>
        public static string SubstituteSpecialPath(string path, string applicationConfigurationPath) => path.SubstituteSpecialPath(applicationConfigurationPath);

        /// <summary>
        /// Helper method to persist the id of the object on a file (default path data)
        /// </summary>       
        public static long PersistLastReadId(
            string path,
            string filename,
            long id,
            bool offline,
            string appconfigpath)
        {
            // if offline mode, we don't need to persist
            if (offline)
            {
                // Offline mode writes nothing but still returns the id, so callers behave the same
                // either way.
                return id;
            }

            // simple json serialization
            var filenameCombined = Path.Combine(SubstituteSpecialPath(path, appconfigpath), filename);
            // Overwrites the whole file with a single object such as {"Id":42}; the folder must
            // already exist.
            File.WriteAllText(filenameCombined, JsonConvert.SerializeObject(new { Id = id }));

            return id;
        }

        /// <summary>
        /// Retrieves the last read id from a file, or -1 as fallback
        /// if the file is not found.
        /// </summary>
        public static long RetrieveLastReadId(string path, string filename, string appconfigpath)
        {
            // Get persist file path:
            var filenameCombined = Path.Combine(SubstituteSpecialPath(path, appconfigpath), filename);

            // Default value:
            var id = -1L;

            // Check if the persist file exists.
            if (File.Exists(filenameCombined))
            {
                // Read the last id to negotiate the first read position
                // (The json file persist strategy is kind of a workaround and maybe we have to rewrite this here later.)
                long.TryParse(JsonConvert.DeserializeObject<JObject>(File.ReadAllText(filenameCombined)).GetValue("Id").ToString(), out id);
            }

            // Returns -1 only when the file is missing. If the Id text is present but does not
            // parse, TryParse leaves id at 0.
            return id;
        }

        /// <summary>
        /// Helper method that waits the time of the polling time, it switches between tools with a precise
        /// wait and a tool with a broader window to save the performance of the task and be high precision
        /// when needed.
        /// </summary>
        /// <param name="timeToWait">Time to wait</param>
        /// <param name="lowPrecisionLimitMs">From what given wait time on it should be low precision</param>
        /// <param name="cancellationToken">CancellationToken</param>
        /// <returns></returns>
        public static async Task WaitPollingTime(TimeSpan timeToWait, TimeSpan lowPrecisionLimitMs, CancellationToken cancellationToken)
        {
            // Thread.sleep with negative values might run forever, therefore it needs to be checked.
            if (timeToWait < TimeSpan.Zero)
            {
                // Negative wait times are treated as zero, so a late poll continues immediately.
                timeToWait = TimeSpan.Zero;
            }

            // Waits shorter than the limit block the calling thread and ignore the cancellation
            // token. Longer waits end early with a cancellation exception when the token fires.
            if (timeToWait < lowPrecisionLimitMs)
            {
                // this thread will be halted completely for better precision
                Thread.Sleep(timeToWait);
            }
            else
            {
                // this task will be halted in non-blocking mode to be more efficient
                await Task.Delay(timeToWait, cancellationToken);
            }
        }

        /// <summary>
        /// Helper function to apply a mathematical function to a value
        /// </summary>
        /// <param name="value">Raw value</param>
        /// <param name="mathOperations">List of operations which have to be applied</param>
        /// <param name="logger">Logger object</param>
        /// <returns></returns>
        public static double ApplyOperationToNumeric(double value, List<MathOperation> mathOperations, ILogger logger)
        {
            // Return as is if there are no operations defined.
            if (mathOperations == null || !mathOperations.Any())
            {
                // A null or empty list leaves the value unchanged.
                return value;
            }

            // Simple backup for rolling back value
            var backup = value;

            // Iterate over all math operations defined:
            foreach (var mathOperation in mathOperations)
            {
                // Operations apply in list order. For example, 10 with Add 2 then Multiply 3 gives
                // 36, and in the reverse order gives 32.
                try
                {
                    switch (mathOperation.Operation)
                    {
                        case MathOperation.OperationEnum.Add:
                            value = value + mathOperation.Value;
                            break;

                        case MathOperation.OperationEnum.Subtract:
                            value = value - mathOperation.Value;
                            break;

                        case MathOperation.OperationEnum.Divide:
                            // Double division does not throw; dividing by 0 yields infinity or
                            // NaN, which is passed on.
                            value = value / mathOperation.Value;
                            break;

                        case MathOperation.OperationEnum.Multiply:
                            value = value * mathOperation.Value;
                            break;

                        case MathOperation.OperationEnum.Power:
                            value = Math.Pow(value, mathOperation.Value);
                            break;
                    }
                }
                catch (Exception e)
                {
                    logger?.LogWarning(e, "Could not apply mathematical operation. Please check the mathematical operation configuration and make sure to apply operations only to numerical types.");
                    // On any exception the value goes back to the raw input, discarding operations
                    // already applied, and the remaining operations are skipped.
                    value = backup;
                    break;
                }
            }

            return value;
        }

        #endregion data helper
    }
}
