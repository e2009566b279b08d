/*
 * Checks the value pipeline of DataObject (filter, ignored delta, OnlySendChanges, math
 * operations, aggregation), the window results of MovingAggregator, and how SubstituteSpecialPath
 * replaces its path tokens. Push feeds values one at a time and records what each assignment
 * yields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Extensibility.CommonPluginHelpers;
using Shared.Extensions;
using Taltalin.Agent.Extensibility.CommonPluginHelpers;
using Xunit;

namespace Taltalin.Agent.Tests
{
    public class CommonPluginHelpersTests
    {
        /// <summary>
        /// Each assignment is read straight back. A null in the result means the object held that
        /// value back.
        /// </summary>
        private static object[] Push(DataObject dataObject, params object[] values) =>
            values.Select(value => { dataObject.Value = value; return dataObject.Value; }).ToArray();

        [Fact]
        public void DataObjectAppliesFilterDeltaAndOnlySendChanges()
        {
            var filtered = new DataObject { Filter = new Filter { Comparer = Filter.FilterCondition.Greater, Value = "10" } };
            // 5.0 is not greater than 10 and yields null, while 11.5 passes.
            Assert.Equal(new object[] { null, 11.5 }, Push(filtered, 5.0, 11.5));

            var delta = new DataObject { DeltaToIgnore = 0.5, OnlySendChanges = true };
            // 10.0 is sent. 10.5 differs by exactly 0.5 and is held back, so a change equal to
            // DeltaToIgnore counts as no change. 10.6 differs by 0.6 and is sent.
            Assert.Equal(new object[] { 10.0, null, 10.6 }, Push(delta, 10.0, 10.5, 10.6));

            var changes = new DataObject { OnlySendChanges = true };
            // OnlySendChanges also compares strings and booleans, not only numbers.
            Assert.Equal(new object[] { "on", null, "off" }, Push(changes, "on", "on", "off"));
            Assert.Equal(new object[] { true, null, false }, Push(new DataObject { OnlySendChanges = true }, true, true, false));
        }

        [Fact]
        public void DataObjectAppliesMathOperationsToAggregates()
        {
            var dataObject = new DataObject
            {
                MathOperations = new List<MathOperation>
                {
                    new MathOperation { Operation = MathOperation.OperationEnum.Add, Value = 2 },
                    new MathOperation { Operation = MathOperation.OperationEnum.Multiply, Value = 3 }
                }
            };
            // The operations run in list order: (10 + 2) × 3 = 36.
            Assert.Equal(new object[] { 36.0 }, Push(dataObject, 10.0));

            // Changes are measured on the results: the same raw reading is not sent again.
            var scaled = new DataObject { OnlySendChanges = true, MathOperations = new List<MathOperation> { new MathOperation { Operation = MathOperation.OperationEnum.Multiply, Value = 2 } } };
            Assert.Equal(new object[] { 20.0, null, 22.0 }, Push(scaled, 10.0, 10.0, 11.0));

            // With a Maximum window of 2, the first push yields null. The second yields 18,
            // matching max(4, 1) = 4 and then (4 + 2) × 3.
            dataObject.InitializeAggregation(2, MovingAggregatorType.Maximum);
            Assert.Equal(new object[] { null, 18.0 }, Push(dataObject, 4.0, 1.0));
        }

        [Fact]
        public void MovingAggregatorReturnsOneResultPerWindow()
        {
            var aggregator = new MovingAggregator(MovingAggregatorType.Average, 3);
            // The windows of 3 do not overlap. Average(1,2,3) = 2 comes out on the third push, the
            // count starts over, and Average(10,20,30) = 20 comes out on the sixth.
            var results = new[] { 1.0, 2, 3, 10, 20, 30 }.Select(aggregator.PushNewValue).ToArray();

            Assert.Equal(new double?[] { null, null, 2, null, null, 20 }, results);
            // Window sizes of 0 and 65537 are both rejected in the constructor.
            Assert.Throws<ArgumentOutOfRangeException>(() => new MovingAggregator(MovingAggregatorType.Average, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => new MovingAggregator(MovingAggregatorType.Average, 65537));
        }

        [Fact]
        public void SubstituteSpecialPathReplacesItsTokens()
        {
            var runtimePath = Path.GetDirectoryName(typeof(SubstituteSpecialPathExtension).Assembly.Location);

            // $(RuntimePath) becomes the helper assembly's folder, and $(LunaAppDataPath) becomes
            // the argument. A slash after the token is optional, as the next three lines show. A
            // plain path comes back unchanged, and null gives an empty string.
            Assert.Equal(Path.Combine(runtimePath, "configs", "a.xml"), "$(RuntimePath)configs/a.xml".SubstituteSpecialPath("/etc/agent"));
            Assert.Equal("/etc/agent/configurations/a.xml", "$(LunaAppDataPath)configurations/a.xml".SubstituteSpecialPath("/etc/agent"));
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "a"), "$(LocalAppData)a".SubstituteSpecialPath(null));
            Assert.Equal(Path.Combine(runtimePath, "configs", "a.xml"), "$(RuntimePath)/configs/a.xml".SubstituteSpecialPath("/etc/agent"));
            Assert.Equal("/etc/agent/configurations/a.xml", "$(LunaAppDataPath)/configurations/a.xml".SubstituteSpecialPath("/etc/agent"));
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "a"), "$(LocalAppData)/a".SubstituteSpecialPath(null));
            Assert.Equal("/plain/a.xml", "/plain/a.xml".SubstituteSpecialPath("/etc/agent"));
            Assert.Equal(string.Empty, ((string)null).SubstituteSpecialPath("/etc/agent"));
        }
    }
}
