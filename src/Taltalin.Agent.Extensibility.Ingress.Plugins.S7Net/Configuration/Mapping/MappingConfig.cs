/*
 * Root of the mapping XML file. Load reads the file into a new instance and returns it without
 * changing the current one, so the caller must keep the returned object.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Configuration.Mapping
{
    [XmlRoot()]
    public class MappingConfig : IMappingConfig
    {
        [XmlArray]
        public List<Mapping> Mappings { get; set; }

        public IMappingConfig Load(string filePath)
        {
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                var xs = new XmlSerializer(typeof(MappingConfig));
                return xs.Deserialize(fs) as MappingConfig;
            }
        }
    }
}
