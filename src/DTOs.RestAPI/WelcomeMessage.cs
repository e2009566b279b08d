using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace DTOs.RestAPI
{
    /// <summary>
    /// Carries host and entry-application details as strings, and round-trips them through a string
    /// dictionary keyed by property name.
    /// </summary>
    public class WelcomeMessage
    {
        public string Os { get; set; }

        public string OsMachineName { get; set; }

        public string OsUserName { get; set; }

        public string OsUserDomainName { get; set; }

        public string ApplicationName { get; set; }

        public string ApplicationVersion { get; set; }

        public string ApplicationExecutablePath { get; set; }

        public string ServiceName { get; set; }

        /// <summary>
        /// Adds all eight properties under their nameof keys, which are the same keys
        /// ReadFromDictionary looks up. IDictionary.Add throws if a key already exists, so the
        /// target must not already hold any of these names; null values pass through unchanged.
        /// </summary>
        public void WriteToDictionary(IDictionary<string, string> dict)
        {
            dict.Add(nameof(Os), Os);
            dict.Add(nameof(OsMachineName), OsMachineName);
            dict.Add(nameof(OsUserDomainName), OsUserDomainName);
            dict.Add(nameof(OsUserName), OsUserName);
            dict.Add(nameof(ApplicationName), ApplicationName);
            dict.Add(nameof(ApplicationVersion), ApplicationVersion);
            dict.Add(nameof(ApplicationExecutablePath), ApplicationExecutablePath);
            dict.Add(nameof(ServiceName), ServiceName);
        }

        /// <summary>
        /// Fills every property except ServiceName, which stays null until assigned. Os joins the
        /// OS description and architecture with a single space.
        /// </summary>
        public static WelcomeMessage CreateForThisSystem()
        {
            // The entry assembly's name object supplies both ApplicationName and
            // ApplicationVersion.
            var appName = Assembly.GetEntryAssembly().GetName();

            return new WelcomeMessage()
            {
                Os = $"{RuntimeInformation.OSDescription} {RuntimeInformation.OSArchitecture}",
                OsMachineName = Environment.MachineName,
                OsUserDomainName = Environment.UserDomainName,
                OsUserName = Environment.UserName,
                ApplicationName = appName.Name,
                ApplicationVersion = appName.Version.ToString(),
                ApplicationExecutablePath = Assembly.GetEntryAssembly().Location
            };
        }

        /// <summary>
        /// Each indexer lookup throws KeyNotFoundException if its key is missing, so the dictionary
        /// must hold all eight names, as WriteToDictionary produces.
        /// </summary>
        public static WelcomeMessage ReadFromDictionary(IDictionary<string, string> dict)
        {
            return new WelcomeMessage()
            {
                Os = dict[nameof(Os)],
                OsMachineName = dict[nameof(OsMachineName)],
                OsUserDomainName = dict[nameof(OsUserDomainName)],
                OsUserName = dict[nameof(OsUserName)],
                ApplicationName = dict[nameof(ApplicationName)],
                ApplicationVersion = dict[nameof(ApplicationVersion)],
                ApplicationExecutablePath = dict[nameof(ApplicationExecutablePath)],
                ServiceName = dict[nameof(ServiceName)],
            };
        }
    }
}
