/*
 * Holds the OTA client options read from an XML file. Load deserializes a separate OtaSettings
 * instance from the file and copies all nine properties onto this one, so the object already
 * handed out as IOtaClientOptions takes on the file's values.
 */
using System.IO;
using System.Xml.Serialization;
using OtaClient.Service.Interfaces;
using Taltalin.Agent.Extensibility.CommonPluginHelpers.AppSettings;

namespace Taltalin.Agent.Application.Core.Configuration.AppSettings
{
    /// <summary>
    /// XmlRoot without a name expects a root element named OtaSettings.
    /// </summary>
    [XmlRoot]
    public class OtaSettings : IOtaClientOptions
    {
        [XmlElement]
        public Proxy Proxy { get; set; }

        [XmlElement]
        public bool IsActive { get; set; }

        [XmlElement]
        public string ServerUrl { get; set; }

        [XmlElement]
        public string Username { get; set; }

        [XmlElement]
        public string Password { get; set; }

        [XmlElement]
        public string InstanceIdentifier { get; set; }

        [XmlElement]
        public string ForbiddenTasks { get; set; }

        [XmlElement]
        public bool EnsureAllFilesystemTasksAreCoreRelative { get; set; }

        [XmlElement]
        public Taltalin.Agent.Extensibility.CommonPluginHelpers.AppSettings.Logger Logger { get; set; }

        public bool Load(string filePath)
        {
            OtaSettings configuration = null;

            // Opening throws when the file is missing, and malformed XML throws from Deserialize,
            // so neither case reaches the false return.
            using (var xmlReader = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                var serializerObj = new XmlSerializer(typeof(OtaSettings));
                configuration = serializerObj.Deserialize(xmlReader) as OtaSettings;
            }

            if (configuration != null)
            {
                // Every property is overwritten, so one absent from the file becomes null or false
                // rather than keeping its earlier value.
                this.IsActive = configuration.IsActive;
                this.ServerUrl = configuration.ServerUrl;
                this.Username = configuration.Username;
                this.Password = configuration.Password;
                this.InstanceIdentifier = configuration.InstanceIdentifier;
                this.ForbiddenTasks = configuration.ForbiddenTasks;
                this.EnsureAllFilesystemTasksAreCoreRelative = configuration.EnsureAllFilesystemTasksAreCoreRelative;
                this.Proxy = configuration.Proxy;
                this.Logger = configuration.Logger;

                return true;
            }

            return false;
        }
    }
}
