/*
 * XML settings giving the folder and the name of the mapping file as two separate strings.
 */
using System.Xml.Serialization;

namespace Taltalin.Agent.Extensibility.Ingress.Plugins.S7Net.Configuration.AppSettings
{
    public class Mappings
    {
        [XmlElement] public string FilePath { get; set; }
        [XmlElement] public string FileName { get; set; }
    }
}
