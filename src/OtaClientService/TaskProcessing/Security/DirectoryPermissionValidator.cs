using OtaClient.Service.Interfaces;
using OtaClientService.TaskProcessing.Scripts.Updater;
using System;
using System.IO;
using Taltalin.Agent.Extensibility.CommonPluginHelpers;

namespace OtaClientService.TaskProcessing.Security
{
    public class DirectoryPermissionValidator
    {
        private readonly IOtaClientOptions _otaClientOptions;
        private readonly IOtaLunaDownstream _downstream;

        public DirectoryPermissionValidator(IOtaClientOptions otaClientOptions, IOtaLunaDownstream downstream)
        {
            _otaClientOptions = otaClientOptions;
            _downstream = downstream;
        }

        /// <summary>
        /// Checks if the given directory is allowed to be used by the calling component.
        /// </summary>
        /// <param name="directory">The directory that should be checked.</param>
        /// <param name="parameter">The parameter name in which the directory path was provided, will be included in the error message.</param>
        public void ThrowIfNotAllowed(DirectoryInfo directory, string parameter)
        {
            if (_otaClientOptions.EnsureAllFilesystemTasksAreCoreRelative && !CheckDirectoryPermission(directory))
            {
                    throw new InvalidOperationException($"The directory path '{directory.FullName}' can not be used as value for the parameter '{parameter}' because " +
                                                        $"it is not relative to the core directory '{_downstream.CoreDirectory.FullName}'. In order to use any paths you have to disable " +
                                                        $"'{nameof(_otaClientOptions.EnsureAllFilesystemTasksAreCoreRelative)}'");
            }
        }

        /// <summary>
        /// Checks if the given file is allowed to be used by the calling component.
        /// </summary>
        /// <param name="fInfo">The file that should be checked.</param>
        /// <param name="parameter">The parameter name in which the file path was provided, will be included in the error message.</param>
        public void ThrowIfNotAllowed(FileInfo fInfo, string parameter)
        {
            if (_otaClientOptions.EnsureAllFilesystemTasksAreCoreRelative && !CheckDirectoryPermission(fInfo.Directory))
            {
                throw new InvalidOperationException($"The file path '{fInfo.FullName}' can not be used as value for the parameter '{parameter}' because " +
                                                    $"it is not relative to the core directory '{_downstream.CoreDirectory.FullName}'. In order to use any paths you have to disable " +
                                                    $"'{nameof(_otaClientOptions.EnsureAllFilesystemTasksAreCoreRelative)}'");
            }
        }

        /// <summary>
        /// Iterates over the directory tree up to the root, checks if one of the directories equals the core directory
        /// or the directory of the app settings file.
        /// </summary>
        /// <param name="dInfo">The directory to start with</param>
        /// <returns>True if the core directory or the app settings directory was found in the path, otherwise false.</returns>
        private bool CheckDirectoryPermission(DirectoryInfo dInfo)
        {
            while (dInfo != null)
            {
                string currentPath = dInfo.FullName.TrimEnd('\\', '/');

                if (_downstream.CoreDirectory.FullName.TrimEnd('\\', '/').Equals(currentPath) ||
                    _downstream.AppSettingsFileDirectoryPath.TrimEnd('\\', '/').Equals(currentPath))
                    return true;
                else
                    dInfo = dInfo.Parent;
            }
            return false;
        }

    }
}
