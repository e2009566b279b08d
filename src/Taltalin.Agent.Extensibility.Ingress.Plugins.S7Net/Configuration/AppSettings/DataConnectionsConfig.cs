/*
 * Reads a list of Block entries from an XML file. Init does not fill the instance it is called on;
 * it returns a new deserialized object, so callers must use that return value.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Configuration.AppSettings
{
    public class DataConnectionsConfig : IDataConnectionsConfig
    {
        #region xml

        [XmlArray]
        public List<Block> Blocks { get; set; }

        public IDataConnectionsConfig Init(string filePath)
        {
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                var reader = new XmlSerializer(typeof(DataConnectionsConfig));
                return reader.Deserialize(fs) as DataConnectionsConfig;
            }
        }

        #endregion
    }
}
