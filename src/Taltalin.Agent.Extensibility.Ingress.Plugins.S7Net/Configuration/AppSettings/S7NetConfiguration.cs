/*
 * Root settings object of the plugin, deserialized from XML by Load. Load does not fill the
 * current instance; it returns a new one, so callers must keep its result. It opens the file
 * read-only and closes it before returning. A missing file or malformed XML makes it throw.
 */
using System.IO;
using System.Xml.Serialization;
using Taltalin.Agent.Extensibility.CommonPluginHelpers.AppSettings;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Configuration.AppSettings
{
    [XmlRoot]
    public class S7NetConfiguration : IS7NetConfiguration
    {
        #region Getter/Setter

        [XmlElement] public Mappings Mappings { get; set; }

        [XmlElement] public PlcConfig Plc { get; set; }

        [XmlElement] public Logger Logger { get; set; }

        public DataConnections DataConnections { get; set; }

        public bool DummyTest { get; set; }

        #endregion

        public IS7NetConfiguration Load(string filePath)
        {
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                var reader = new XmlSerializer(typeof(S7NetConfiguration));
                return reader.Deserialize(fs) as S7NetConfiguration;
            }
        }
    }
}
