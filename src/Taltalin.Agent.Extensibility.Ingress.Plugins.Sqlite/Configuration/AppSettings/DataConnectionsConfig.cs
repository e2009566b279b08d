using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite.Configuration.AppSettings
{
    public class DataConnectionsConfig : IDataConnectionsConfig
    {
        #region xml

        [XmlArray]
        public List<Table> Datas { get; set; }

        /// <summary>
        /// Returns a new instance read from the file; this instance's Datas is left as it was.
        /// </summary>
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
