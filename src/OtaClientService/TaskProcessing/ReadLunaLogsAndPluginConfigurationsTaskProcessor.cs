/*
 * Packs plugin configuration files, application config files, the event definitions file and
 * optionally the newest log files into an in-memory zip, then returns its bytes. Every Add method
 * routes each file through CreateEntryFromFileAsync, which turns separators into '/' and retries
 * locked files with a shared read. Logs are capped at 50 MB of uncompressed size, newest first. A
 * finished archive larger than 1 MB is refused with an exception rather than returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using ByteSizeLib;
using DTOs.Tasks;
using DTOs.Tasks.LunaConfig;
using Microsoft.Extensions.Logging;
using OtaClient.Service.Interfaces;

namespace OtaClientService.TaskProcessing
{
    public class ReadLunaLogsAndPluginConfigurationsTaskProcessor : ITaskProcessor
    {
        /// <summary>
        /// Applies to the compressed archive bytes, not to the total size of the source files.
        /// </summary>
        private const double ZipArchiveLimitInMB = 1;
        private const double LogFilesTotalLimitInMB = 50;
        /// <summary>
        /// Zip entry names use '/' on every platform, so the local separator is replaced before
        /// each entry is created.
        /// </summary>
        private const char ZipEntrySeparatorChar = '/';
        private readonly IOtaLunaUpstream upstream;
        private readonly IOtaLunaDownstream downstream;
        private readonly ILogger<ReadLunaLogsAndPluginConfigurationsTaskProcessor> logger;

        public ReadLunaLogsAndPluginConfigurationsTaskProcessor(IOtaLunaUpstream upstream, IOtaLunaDownstream downstream,
            ILogger<ReadLunaLogsAndPluginConfigurationsTaskProcessor> logger)
        {
            this.upstream = upstream;
            this.downstream = downstream;
            this.logger = logger;
        }

        public bool CanProcess(Type taskType, OtaTask task)
        {
            return taskType == typeof(ReadLunaLogsAndPluginConfigurationsTask);
        }

        public async Task<OtaTask.Result> Process(OtaTask task)
        {
            if (!(task is ReadLunaLogsAndPluginConfigurationsTask readLogsTask))
            {
                throw new InvalidOperationException($"Can't handle {task}");
            }

            using (var filteredLogsStream = new MemoryStream())
            {
                // leaveOpen is true so the MemoryStream survives disposal of the archive; the
                // archive must be disposed before ToArray, because disposal writes the central
                // directory.
                using (var zipFile = new ZipArchive(filteredLogsStream, ZipArchiveMode.Create, true))
                {
                    await AddPluginConfigFilesAsync(zipFile);
                    await AddLunaConfigFilesAsync(zipFile);
                    await AddEventDefinitionFileAsync(zipFile);

                    if (readLogsTask.ReadLogs)
                    {
                        await AddLogsAsync(zipFile);
                    }
                }

                var zipFileBytes = filteredLogsStream.ToArray();
                // Failing keeps an oversized payload from being sent at all, and the warning is
                // logged before the throw.
                if (zipFileBytes.Length > ByteSize.FromMegaBytes(ZipArchiveLimitInMB).Bytes)
                {
                    this.logger.LogWarning(
                        $"Zip archive is larger than {ZipArchiveLimitInMB} MB and will not be sent to OTA Server");
                    throw new InvalidOperationException($"Zip archive is larger than {ZipArchiveLimitInMB} MB");
                }

                return new ReadLunaLogsAndPluginConfigurationsTask.Result()
                {
                    Id = readLogsTask.Id,
                    Content = zipFileBytes
                };
            }
        }

        /// <summary>
        /// Trims separators and spaces from both paths, then cuts the base's length off the front.
        /// Example: base "/var/logs", full "/var/logs/a/b.log" gives "var/logs" (8 chars) and
        /// "var/logs/a/b.log", so Substring(8) is "/a/b.log", trimmed to "a/b.log". fullPath must
        /// start with baseFullPath.
        /// </summary>
        private static string GetRelativePath(string baseFullPath, string fullPath)
        {
            return fullPath.Trim(Path.DirectorySeparatorChar, ' ')
                .Substring(baseFullPath.Trim(Path.DirectorySeparatorChar, ' ').Length)
                .Trim(Path.DirectorySeparatorChar);
        }


        /// <summary>
        /// The lambda updates a captured running total, so enumeration stops at the first file that
        /// would pass the limit, even if later, smaller files would fit. Example: limit 50 MB,
        /// files 30, 15, 10, 2 give totals 30, 45, 55, so only the first two are taken. Enumerate
        /// the result once.
        /// </summary>
        private static IEnumerable<FileInfo> TakeWhileAccumulatedSizeBelow(IEnumerable<FileInfo> files,
            double limitInBytes)
        {
            long currentAccumulatedSizeInBytes = 0;
            return files.TakeWhile(f =>
                (currentAccumulatedSizeInBytes += f.Length) <= limitInBytes);
        }

        private async Task CreateEntryFromFileAsync(ZipArchive archive, string sourceFileName, string entryName)
        {
            entryName = entryName.Replace(Path.DirectorySeparatorChar, ZipEntrySeparatorChar);

            try
            {
                archive.CreateEntryFromFile(sourceFileName, entryName, CompressionLevel.Optimal);
            }
            catch (IOException)
            {
                try
                {
                    // file is open, try to read
                    using (Stream fs =
                        new FileStream(sourceFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        var zipEntry = archive.CreateEntry(entryName, CompressionLevel.Optimal);

                        var lastWrite = File.GetLastWriteTime(sourceFileName);

                        // if the last write time is outside the ZIP range, fall back to the earliest ZIP date
                        if (lastWrite.Year < 1980 || lastWrite.Year > 2107)
                            lastWrite = new DateTime(1980, 1, 1, 0, 0, 0);

                        // The entry is created by hand, so the timestamp that CreateEntryFromFile
                        // would set must be copied explicitly.
                        zipEntry.LastWriteTime = lastWrite;

                        using (Stream es = zipEntry.Open())
                        {
                            await fs.CopyToAsync(es);
                        }
                    }
                }
                catch (IOException e)
                {
                    // A file that still can't be read is logged and skipped, and the rest of the
                    // archive is still built.
                    logger.LogError(e, $"Unable to add file {sourceFileName} to archive");
                }
            }
        }

        private async Task AddLogsAsync(ZipArchive zipFile)
        {
            // Searches recursively, so log subfolders keep their structure under "Logs" in the
            // archive.
            var files = new DirectoryInfo(downstream.LogsDirectoryPath).GetFiles("*", SearchOption.AllDirectories);

            double limitInBytes = ByteSize
                .FromMegaBytes(LogFilesTotalLimitInMB).Bytes;
            // Sorting newest first makes the size cap drop the oldest logs.
            var newestFirst = files.OrderByDescending(f => f.LastWriteTimeUtc);
            var filteredLogsFiles = TakeWhileAccumulatedSizeBelow(newestFirst, limitInBytes).ToList();

            foreach (var logFileInfo in filteredLogsFiles)
            {
                var entryName = Path.Combine("Logs",
                    GetRelativePath(downstream.LogsDirectoryPath, logFileInfo.FullName));
                await CreateEntryFromFileAsync(zipFile, logFileInfo.FullName, entryName);
            }
        }

        private async Task AddLunaConfigFilesAsync(ZipArchive zipFile)
        {
            // Takes only top-level files and flattens them under "Configs".
            var lunaConfigFiles = Directory.GetFiles(downstream.AppSettingsFileDirectoryPath);
            foreach (var filePath in lunaConfigFiles)
            {
                await CreateEntryFromFileAsync(zipFile, filePath, Path.Combine("Configs", Path.GetFileName(filePath)));
            }
        }

        private async Task AddEventDefinitionFileAsync(ZipArchive zipFile)
        {
            var filePath = downstream.EventDefinitionsFilePath;
            // The event definitions file is optional; a blank path adds nothing.
            if (string.IsNullOrWhiteSpace(filePath)) return;
            await CreateEntryFromFileAsync(zipFile, filePath, Path.Combine("Configs", "configurations", Path.GetFileName(filePath)));
        }

        private async Task AddPluginConfigFilesAsync(ZipArchive zipFile)
        {
            foreach (var plugin in this.upstream.GetPlugins())
            {
                // Ingress plugins go under "InputPlugins" and every other plugin type under
                // "OutputPlugins".
                var pluginType = plugin.Type == Taltalin.Agent.Application.Core.Enums.PluginType.Ingress
                    ? "InputPlugins"
                    : "OutputPlugins";
                var pluginConfigurationDirectory = plugin.ConfigurationFile.Directory;

                // A plugin without a configuration directory yields null and is skipped below. The
                // filter drops ".msg" files and names ending in "msg.json", compared
                // case-insensitively.
                var filteredPluginConfigFiles = pluginConfigurationDirectory?.GetFiles("*", SearchOption.AllDirectories)
                    .Where(file => file.Extension.ToLower() !=
                                   ".msg" && !file.Name.ToLower().EndsWith("msg.json"));

                if (filteredPluginConfigFiles == null) continue;
                foreach (var configurationFile in filteredPluginConfigFiles)
                {
                    // The path is made relative to the parent of the configuration directory, so
                    // that directory's own name stays in the entry, e.g. "/p/PluginA/x.json"
                    // becomes "Configs/configurations/InputPlugins/PluginA/x.json".
                    await CreateEntryFromFileAsync(zipFile, configurationFile.FullName,
                        Path.Combine("Configs", "configurations", pluginType,
                            GetRelativePath(pluginConfigurationDirectory.Parent.FullName,
                                configurationFile.FullName)));
                }
            }
        }
    }
}
