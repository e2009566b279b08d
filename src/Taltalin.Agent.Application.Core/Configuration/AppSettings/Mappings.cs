using System.Xml.Serialization;

namespace Taltalin.Agent.Application.Core.Configuration.AppSettings
{
    /// <summary>
    /// The configuration of the file containing the mappings
    /// </summary>
    public class Mappings
    {
        /// <summary>
        /// The path to the directory in which the file with the mapping configurations is located
        /// </summary>
        [XmlElement]
        public string FilePath { get; set; }

        /// <summary>
        /// The actual name and filename-ending of the file with the mapping configurations
        /// </summary>
        [XmlElement]
        public string FileName { get; set; }
    }
}
