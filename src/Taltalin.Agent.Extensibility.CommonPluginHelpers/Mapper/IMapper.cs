using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Taltalin.Agent.Extensibility.CommonPluginHelpers.Mapper.Mapping;

namespace Taltalin.Agent.Extensibility.CommonPluginHelpers.Mapper
{
    /// <summary>
    /// Turns data objects into JSON messages according to a mapping configuration loaded from XML.
    /// </summary>
    public interface IMapper
    {
        /// <summary>
        /// Load the mapper configuration.
        /// </summary>
        /// <param name="pathMappings">The mapping config path.</param>
        void LoadConfig(string pathMappings);

        /// <summary>
        /// Translates a list of items with a timestamp to a list of JObjects.
        /// </summary>
        /// <remarks>
        /// Each item will be converted to another JObject.
        /// The timestamp of the item will be used to construct the JObject.
        /// If an item has no timestamp the default timestamp will be used inside the JObject.
        /// </remarks>
        IList<JObject> Translate(IReadOnlyCollection<IReadOnlyCollection<IDataObject>> items, long timestamp);

        /// <summary>
        /// Translate the items to to a JObject.
        /// </summary>
        /// <param name="item">The items.</param>
        /// <param name="timestamp">The timestamp.</param>
        /// <returns>A list with JObjects.</returns>
        IList<JObject> Translate(IReadOnlyCollection<IDataObject> item, long timestamp);

        /// <summary>
        /// Global translation, the config has to be set before on LoadConfig
        /// </summary>
        /// <param name="func">The translate command to send the message.</param>
        /// <returns>A list with JObjects.</returns>
        IList<JObject> Translate(Func<IMappingConfig, IList<JObject>> func);
    }
}
