/*
 * Runs three utility tasks: a console beep, extracting a zip archive into a folder, and
 * downloading a URL to a file. Before the zip and download tasks run, their paths go through
 * SubstituteSpecialPath using the folder of the app settings file. Each source and target path is
 * then checked by DirectoryPermissionValidator before it is touched. Extraction resolves every
 * entry to a full path and rejects entries that would leave the target folder. Downloads use the
 * proxy from the client options when one is configured.
 */
using DTOs.Tasks;
using DTOs.Tasks.Utilities;
using OtaClient.Service.Interfaces;
using OtaClientService.TaskProcessing.Security;
using Taltalin.Agent.Extensibility.CommonPluginHelpers;
using Shared.Extensions;
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net;
using System.Threading.Tasks;

namespace OtaClientService.TaskProcessing
{
    public class UtilitiesTaskProcessor : ITaskProcessor
    {
        private readonly DirectoryPermissionValidator _directoryPermissionValidator;
        private readonly IOtaClientOptions clientOptions;
        /// <summary>
        /// Folder of the app settings file, given to SubstituteSpecialPath for every zip and
        /// download path.
        /// </summary>
        private string appSettingsDirectoryPath;

        public UtilitiesTaskProcessor(DirectoryPermissionValidator directoryPermissionValidator, IOtaLunaDownstream downstream, string appSettingsPath)
        {
            _directoryPermissionValidator = directoryPermissionValidator;
            clientOptions = downstream.OtaClientOptions;
            this.appSettingsDirectoryPath = Path.GetDirectoryName(appSettingsPath);
        }

        public bool CanProcess(Type taskType, OtaTask task)
        {
            return taskType == typeof(ConsoleBeepTask) || taskType == typeof(UnzipFileTask) || taskType == typeof(DownloadFileTask);
        }

        public async Task<OtaTask.Result> Process(OtaTask task)
        {
            switch (task)
            {
                case ConsoleBeepTask consoleBeep:
                    return ConsoleBeep(consoleBeep);
                case UnzipFileTask unzip:
                    // Paths are substituted here, before UnzipFile checks them for emptiness and
                    // permission, so those checks see the final paths.
                    unzip.SourceZipFilePath = unzip.SourceZipFilePath.SubstituteSpecialPath(appSettingsDirectoryPath);
                    unzip.TargetDirectoryPath = unzip.TargetDirectoryPath.SubstituteSpecialPath(appSettingsDirectoryPath);
                    return UnzipFile(unzip);
                case DownloadFileTask download:
                    download.TargetPath = download.TargetPath.SubstituteSpecialPath(appSettingsDirectoryPath);
                    return await DownloadFile(download);
            };
            throw new InvalidOperationException();
        }

        private ConsoleBeepTask.Result ConsoleBeep(ConsoleBeepTask consoleBeep)
        {
            // Console.Beep is supported only on Windows and throws ArgumentOutOfRangeException for
            // frequencies outside 37 to 32767 Hz.
            Console.Beep((int)consoleBeep.Frequency, (int)consoleBeep.Duration);
            return new ConsoleBeepTask.Result { Id = consoleBeep.Id };
        }

        private UnzipFileTask.Result UnzipFile(UnzipFileTask task)
        {
            // A zip entry with an empty Name is a folder entry, for example "docs/", and has no
            // content to extract.
            bool IsDirectory(ZipArchiveEntry entry) => entry.Name == string.Empty;

            if (string.IsNullOrEmpty(task.SourceZipFilePath))
            {
                throw new ArgumentNullException($"{nameof(UnzipFileTask)}.{nameof(UnzipFileTask.SourceZipFilePath)}");
            }

            if (string.IsNullOrEmpty(task.TargetDirectoryPath))
            {
                throw new ArgumentNullException($"{nameof(UnzipFileTask)}.{nameof(UnzipFileTask.TargetDirectoryPath)}");
            }

            var sourceZipFile = new FileInfo(task.SourceZipFilePath);
            // For a file, the permission check is made on the folder that contains it. It runs
            // before the existence test, so a disallowed path fails even if the file does not
            // exist.
            _directoryPermissionValidator.ThrowIfNotAllowed(sourceZipFile, nameof(UnzipFileTask.SourceZipFilePath));
            if (!sourceZipFile.Exists)
            {
                throw new InvalidOperationException($"The source file '{task.SourceZipFilePath}' does not exist");
            }

            var targetDirectory = new DirectoryInfo(task.TargetDirectoryPath);
            _directoryPermissionValidator.ThrowIfNotAllowed(targetDirectory, nameof(UnzipFileTask.TargetDirectoryPath));
            if (!targetDirectory.Exists)
            {
                // The target folder is created only after it has passed the permission check.
                targetDirectory.Create();
            }

            var targetRoot = Path.GetFullPath(targetDirectory.FullName);
            if (!targetRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                // The trailing separator keeps the prefix test below exact. Without it, a root
                // "/data/out" would also match "/data/out2/x".
                targetRoot += Path.DirectorySeparatorChar;
            }

            using (ZipArchive archive = ZipFile.OpenRead(task.SourceZipFilePath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // GetFullPath resolves ".." segments. For example, the entry "../evil.txt"
                    // under "/data/out/" becomes "/data/evil.txt", which fails the prefix test.
                    var destinationPath = Path.GetFullPath(Path.Combine(targetRoot, entry.FullName));
                    if (!destinationPath.StartsWith(targetRoot, StringComparison.Ordinal))
                    {
                        // Entries before the rejected one have already been extracted and remain
                        // on disk.
                        throw new InvalidOperationException($"The archive entry '{entry.FullName}' would be extracted outside of the target directory '{targetDirectory.FullName}'");
                    }

                    //create directory if not exists
                    var destinationDirectory = Path.GetDirectoryName(destinationPath);
                    if (!Directory.Exists(destinationDirectory))
                    {
                        Directory.CreateDirectory(destinationDirectory);
                    }

                    if (!IsDirectory(entry))
                        entry.ExtractToFile(destinationPath, task.Overwrite);
                }
            }

            return new UnzipFileTask.Result()
            {
                Id = task.Id,
                FullPath = targetDirectory.FullName
            };
        }

        private async Task<DownloadFileTask.Result> DownloadFile(DownloadFileTask task)
        {
            if (string.IsNullOrEmpty(task.Url))
            {
                throw new ArgumentNullException($"{nameof(DownloadFileTask)}.{nameof(DownloadFileTask.Url)}");
            }

            if (string.IsNullOrEmpty(task.TargetPath))
            {
                throw new ArgumentNullException($"{nameof(DownloadFileTask)}.{nameof(DownloadFileTask.TargetPath)}");
            }

            var targetFile = new FileInfo(task.TargetPath);
            // The target's folder must pass the permission check before any existence test or
            // folder creation.
            _directoryPermissionValidator.ThrowIfNotAllowed(targetFile, nameof(task.TargetPath));
            if (targetFile.Exists)
            {
                if (!task.Overwrite)
                {
                    throw new InvalidOperationException($"File {nameof(DownloadFileTask)}.{nameof(DownloadFileTask.TargetPath)} already exist. If you want to override use {nameof(DownloadFileTask)}.{nameof(DownloadFileTask.Overwrite)} = true.");
                }
            }

            // Missing parent folders are created, so a target path in a new subfolder works.
            if (targetFile.Directory != null && !targetFile.Directory.Exists)
            {
                targetFile.Directory.Create();
            }

            var handler = new HttpClientHandler();

            //If proxy is set in the configuration file
            if (clientOptions.Proxy != null)
            {
                if (!string.IsNullOrEmpty(clientOptions.Proxy.Username))
                {
                    // Credentials are attached only when a user name is configured; otherwise the
                    // proxy is used without authentication. BypassOnLocal controls whether local
                    // addresses skip the proxy.
                    handler.Proxy = new WebProxy(clientOptions.Proxy.Address, clientOptions.Proxy.BypassOnLocal, null, new NetworkCredential(clientOptions.Proxy.Username, clientOptions.Proxy.Password));
                }
                else
                {
                    handler.Proxy = new WebProxy(clientOptions.Proxy.Address, clientOptions.Proxy.BypassOnLocal);
                }
            }

            // Disposing the client also disposes the handler built above.
            using var httpClient = new HttpClient(handler);
            // The file is written only once the whole download has arrived, so a failed download
            // leaves the target as it was.
            var content = await httpClient.GetByteArrayAsync(task.Url);
            await File.WriteAllBytesAsync(task.TargetPath, content);

            return new DownloadFileTask.Result()
            {
                Id = task.Id,
                FullPath = targetFile.FullName
            };
        }
    }
}
