namespace Taltalin.Agent.Application.Core.Configuration.AppSettings
{
    using System.Xml.Serialization;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Represents a log configuration
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Gets or sets the log file path.
        /// </summary>
        [XmlElement]
        public string FilePath { get; set; }

        /// <summary>
        /// Gets or sets the log file name.
        /// </summary>
        [XmlElement]
        public string FileName { get; set; }

        /// <summary>
        /// Gets or sets the minimum log level to be logged for the application.
        /// </summary>
        [XmlElement]
        public LogLevel LogLevel { get; set; }
    }
}
