/*
 * Carries out the service's file-system tasks: listing a directory tree, reading, writing, copying
 * and removing files, and copying and removing directories. Process matches the runtime task type
 * and rewrites each path in place through CommonPluginHelper.SubstituteSpecialPath, using the
 * directory of the app settings file as the base. It then calls the matching public handler. Each
 * handler checks its required fields and has the shared DirectoryPermissionValidator approve every
 * path before checking existence or touching the disk. Failures surface as exceptions, and
 * successful results carry the task Id and resolved full paths.
 */
using System;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;
using DTOs.Tasks;
using DTOs.Tasks.FileSystem;
using OtaClient.Service.Interfaces;
using OtaClientService.Extensions;
using OtaClientService.TaskProcessing.Security;
using Taltalin.Agent.Extensibility.CommonPluginHelpers;

namespace OtaClientService.TaskProcessing
{
    /// <summary>
    /// Stateless per call apart from the two fields set at construction, so one instance can serve
    /// any number of tasks.
    /// </summary>
    public class FileSystemTaskProcessor : ITaskProcessor
    {
        private readonly DirectoryPermissionValidator _directoryPermissionValidator;
        /// <summary>
        /// Directory part of the settings file path, handed to every SubstituteSpecialPath call as
        /// the base for path substitution.
        /// </summary>
        private string appSettingsDirectoryPath = null;

        public FileSystemTaskProcessor(DirectoryPermissionValidator directoryPermissionValidator, string appSettingsPath)
        {
            _directoryPermissionValidator = directoryPermissionValidator;
            this.appSettingsDirectoryPath = Path.GetDirectoryName(appSettingsPath);
        }

        /// <summary>
        /// Decides from taskType alone; the task argument is not consulted. The == comparisons
        /// accept only these seven exact types, while the switch in Process would also accept
        /// derived types.
        /// </summary>
        public bool CanProcess(Type taskType, OtaTask task)
        {
            return taskType == typeof(ListDirectoryContentTask)
                   || taskType == typeof(ReadFileTask)
                   || taskType == typeof(WriteFileTask)
                   || taskType == typeof(CopyFileTask)
                   || taskType == typeof(CopyDirectoryTask) 
                   || taskType == typeof(RemoveFileTask) 
                   || taskType == typeof(RemoveDirectoryTask);
        }

        /// <summary>
        /// The substituted paths are written back onto the task object, so the caller sees the
        /// rewritten paths after this returns. The synchronous handlers return their result
        /// directly inside this async method.
        /// </summary>
        public async Task<OtaTask.Result> Process(OtaTask task)
        {
            // Every branch substitutes each path the task carries before dispatching. Copy tasks
            // substitute both SourcePath and TargetPath. Any other task type ends in
            // NotSupportedException.
            switch (task)
            {
                case ListDirectoryContentTask listDirectoryContentTask:
                    listDirectoryContentTask.Path =
                        CommonPluginHelper.SubstituteSpecialPath(listDirectoryContentTask.Path, appSettingsDirectoryPath);
                    return ListDirectoryContent(listDirectoryContentTask);

                case ReadFileTask readFileTask:
                    readFileTask.Path = CommonPluginHelper.SubstituteSpecialPath(readFileTask.Path, appSettingsDirectoryPath);
                    return await ReadFile(readFileTask);

                case WriteFileTask writeFileTask:
                    writeFileTask.Path = CommonPluginHelper.SubstituteSpecialPath(writeFileTask.Path, appSettingsDirectoryPath);
                    return await WriteFile(writeFileTask);

                case CopyFileTask copyFileTask:
                    copyFileTask.SourcePath =
                        CommonPluginHelper.SubstituteSpecialPath(copyFileTask.SourcePath, appSettingsDirectoryPath);
                    copyFileTask.TargetPath =
                        CommonPluginHelper.SubstituteSpecialPath(copyFileTask.TargetPath, appSettingsDirectoryPath);
                    return CopyFile(copyFileTask);

                case CopyDirectoryTask copyDirectoryTask:
                    copyDirectoryTask.SourcePath =
                        CommonPluginHelper.SubstituteSpecialPath(copyDirectoryTask.SourcePath, appSettingsDirectoryPath);
                    copyDirectoryTask.TargetPath =
                        CommonPluginHelper.SubstituteSpecialPath(copyDirectoryTask.TargetPath, appSettingsDirectoryPath);
                    return CopyDirectory(copyDirectoryTask);
                
                case RemoveFileTask removeFileTask:
                    removeFileTask.Path =
                        CommonPluginHelper.SubstituteSpecialPath(removeFileTask.Path, appSettingsDirectoryPath);
                    return RemoveFile(removeFileTask);

                case RemoveDirectoryTask removeDirectoryTask:
                    removeDirectoryTask.Path =
                        CommonPluginHelper.SubstituteSpecialPath(removeDirectoryTask.Path, appSettingsDirectoryPath);
                    return RemoveDirectory(removeDirectoryTask);
                
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Builds a tree of the directory down to task.Depth levels using BuildDirectory.
        /// </summary>
        public ListDirectoryContentTask.Result ListDirectoryContent(ListDirectoryContentTask task)
        {
            if (string.IsNullOrEmpty(task.Path))
            {
                throw new ArgumentException($"The {nameof(ListDirectoryContentTask)}.Path may not be null or empty");
            }

            var directoryInfo = new DirectoryInfo(task.Path);
            // The permission check runs before the existence check, so a disallowed path fails
            // with the validator's error even when it does not exist.
            _directoryPermissionValidator.ThrowIfNotAllowed(directoryInfo, nameof(task.Path));
            if (!directoryInfo.Exists)
            {
                throw new DirectoryNotFoundException($"The '{task.Path}' must exist.");
            }

            // FullPath holds the parent directory's full path, not the listed one's; the listed
            // directory appears only by Name in the tree root. For a drive root, Parent is null
            // and FullPath stays null.
            var result = new ListDirectoryContentTask.Result
            {
                Id = task.Id,
                Directory = BuildDirectory(directoryInfo, task.Depth),
                FullPath = directoryInfo.Parent?.FullName
            };

            return result;
        }

        public async Task<ReadFileTask.Result> ReadFile(ReadFileTask task)
        {
            if (string.IsNullOrEmpty(task.Path))
            {
                throw new ArgumentException($"The {nameof(ReadFileTask)}.Path may not be null or empty");
            }

            // Offset and Bytes must both be non-negative; zero passes both checks and is handed on
            // to ReadBytesAsync unchanged.
            if (task.Offset < 0)
            {
                throw new ArgumentException($"The {nameof(ReadFileTask)}.Offset may not be smaller then 0");
            }

            if (task.Bytes < 0)
            {
                throw new ArgumentException($"The {nameof(ReadFileTask)}.Bytes may not be smaller then 0");
            }

            // FileInfo resolves a relative path against the process's current directory; the
            // resolved FullName is what the result reports.
            var fileInfo = new FileInfo(task.Path);
            _directoryPermissionValidator.ThrowIfNotAllowed(fileInfo, nameof(task.Path));
            if (!fileInfo.Exists)
            {
                throw new FileNotFoundException($"The {nameof(ReadFileTask)}.Path '{fileInfo.FullName}' must exist.");
            }

            var result = new ReadFileTask.Result
            {
                Id = task.Id,
                Content = await fileInfo.ReadBytesAsync(task.Offset, task.Bytes),
                FullPath = fileInfo.FullName
            };

            return result;
        }

        public async Task<WriteFileTask.Result> WriteFile(WriteFileTask task)
        {
            if (string.IsNullOrEmpty(task.Path))
            {
                throw new ArgumentException($"The {nameof(WriteFileTask)}.Path may not be null or empty");
            }

            // Empty content is rejected, so this handler cannot be used to create a zero-length
            // file.
            if (task.Content == null || task.Content.Length == 0)
            {
                throw new ArgumentException($"The {nameof(WriteFileTask)}.Content may not be null or empty");
            }

            var fileInfo = new FileInfo(task.Path);
            _directoryPermissionValidator.ThrowIfNotAllowed(fileInfo, nameof(task.Path));
            // With Overwrite false, an existing file is an error. With Overwrite true, the write
            // proceeds whether or not the file exists.
            if (!task.Overwrite && fileInfo.Exists)
            {
                throw new InvalidOperationException($"The {nameof(WriteFileTask)}.Path '{fileInfo.FullName}' already exist. " +
                                                    $"If you want to override use {nameof(WriteFileTask)}.{nameof(WriteFileTask.Overwrite)} = true.");
            }

            // Missing parent directories are created, including any intermediate levels, so a
            // write to a new nested path succeeds. Directory is null only for paths with no
            // parent.
            if (fileInfo.Directory != null && !fileInfo.Directory.Exists)
            {
                fileInfo.Directory.Create();
            }

            await fileInfo.WriteBytesAsync(task.Content);

            return new WriteFileTask.Result
            {
                Id = task.Id,
                FullPath = fileInfo.FullName
            };
        }

        public RemoveFileTask.Result RemoveFile(RemoveFileTask task)
        {
            if (string.IsNullOrEmpty(task.Path))
            {
                throw new ArgumentException($"The {nameof(RemoveFileTask)}.Path may not be null or empty");
            }

            var fileInfo = new FileInfo(task.Path);
            _directoryPermissionValidator.ThrowIfNotAllowed(fileInfo, nameof(task.Path));
            // Unlike RemoveDirectory, a missing file is an error here rather than a no-op.
            if (!fileInfo.Exists)
            {
                throw new FileNotFoundException($"The {nameof(RemoveFileTask)}.{nameof(task.Path)} '{fileInfo.FullName}' must exist.");
            }

            fileInfo.Delete();

            var result = new RemoveFileTask.Result
            {
                Id = task.Id,
                FullPath = fileInfo.FullName
            };

            return result;
        }

        public CopyFileTask.Result CopyFile(CopyFileTask task)
        {
            if (string.IsNullOrEmpty(task.SourcePath))
            {
                throw new ArgumentException($"The {nameof(CopyFileTask)}.SourcePath may not be null or empty");
            }
            
            if (string.IsNullOrEmpty(task.TargetPath))
            {
                throw new ArgumentException($"The {nameof(CopyFileTask)}.TargetPath may not be null or empty");
            }

            var sourceFileInfo = new FileInfo(task.SourcePath);
            var targetFileInfo = new FileInfo(task.TargetPath);
            // Both source and target must pass the permission check before anything is inspected
            // or copied.
            _directoryPermissionValidator.ThrowIfNotAllowed(sourceFileInfo, nameof(task.SourcePath));
            _directoryPermissionValidator.ThrowIfNotAllowed(targetFileInfo, nameof(task.TargetPath));
            if (!sourceFileInfo.Exists)
            {
                throw new FileNotFoundException($"The {nameof(CopyFileTask)}.{nameof(task.SourcePath)} '{sourceFileInfo.FullName}' must exist.");
            }

            // Checked up front so the conflict is reported with a clear message. The Overwrite
            // flag is also passed to CopyTo below, so the copy itself refuses to replace the file
            // when it is false.
            if (targetFileInfo.Exists && !task.Overwrite)
            {
                throw new InvalidOperationException($"The {nameof(CopyFileTask)}.{nameof(task.TargetPath)} '{targetFileInfo.FullName}' may not exist. Use {nameof(CopyFileTask)}.{nameof(task.Overwrite)} to allow overwriting the file.");
            }

            // Creates the target's parent directory chain when absent, as WriteFile does.
            if (targetFileInfo.Directory != null && !targetFileInfo.Directory.Exists)
            {
                targetFileInfo.Directory.Create();
            }

            sourceFileInfo.CopyTo(targetFileInfo.FullName, task.Overwrite);
            
            var result = new CopyFileTask.Result
            {
                Id = task.Id,
                SourceFullPath = sourceFileInfo.FullName,
                TargetFullPath = targetFileInfo.FullName
            };

            return result;
        }

        public CopyDirectoryTask.Result CopyDirectory(CopyDirectoryTask task)
        {
            if (string.IsNullOrEmpty(task.SourcePath))
            {
                throw new ArgumentException($"The {nameof(CopyDirectoryTask)}.{nameof(task.SourcePath)} may not be null or empty");
            }
            
            if (string.IsNullOrEmpty(task.TargetPath))
            {
                throw new ArgumentException($"The {nameof(CopyDirectoryTask)}.{nameof(task.TargetPath)} may not be null or empty");
            }

            var sourceDirectoryInfo = new DirectoryInfo(task.SourcePath);
            var targetDirectoryInfo = new DirectoryInfo(task.TargetPath);
            _directoryPermissionValidator.ThrowIfNotAllowed(sourceDirectoryInfo, nameof(task.SourcePath));
            _directoryPermissionValidator.ThrowIfNotAllowed(targetDirectoryInfo, nameof(task.TargetPath));
            if (!sourceDirectoryInfo.Exists)
            {
                throw new DirectoryNotFoundException($"The {nameof(CopyFileTask)}.{nameof(task.SourcePath)} '{sourceDirectoryInfo.FullName}' must exist.");
            }
            
            // With Overwrite false, the target is scanned for files that would collide before
            // anything is created or copied. The first conflict found is named in the message, and
            // no partial copy is left behind by this check.
            if (!task.Overwrite && sourceDirectoryInfo.AnyFilesAlreadyExistIn(targetDirectoryInfo, out var existingFile))
            {
                throw new InvalidOperationException($"The {nameof(CopyFileTask)}.{nameof(task.TargetPath)} '{existingFile.FullName}' may not exist. Use {nameof(CopyFileTask)}.{nameof(task.Overwrite)} to allow overwriting the file.");
            }

            // The target root is created here. The Overwrite flag is passed through to the
            // recursive CopyTo extension.
            if (!targetDirectoryInfo.Exists)
            {
                targetDirectoryInfo.Create();
            }

            sourceDirectoryInfo.CopyTo(targetDirectoryInfo, task.Overwrite);
            
            var result = new CopyDirectoryTask.Result
            {
                Id = task.Id,
                SourceFullPath = sourceDirectoryInfo.FullName,
                TargetFullPath = targetDirectoryInfo.FullName
            };

            return result;
        }

        public RemoveDirectoryTask.Result RemoveDirectory(RemoveDirectoryTask task)
        {
            if (string.IsNullOrEmpty(task.Path))
            {
                throw new ArgumentException($"The {nameof(RemoveDirectoryTask)}.Path may not be null or empty");
            }

            var directoryInfo = new DirectoryInfo(task.Path);
            _directoryPermissionValidator.ThrowIfNotAllowed(directoryInfo, nameof(task.Path));
            // A missing directory counts as success and returns the normal result, so repeating a
            // removal does not fail.
            if (!directoryInfo.Exists)
            {
                return new RemoveDirectoryTask.Result
                {
                    Id = task.Id,
                    FullPath = directoryInfo.FullName
                };
            }

            // Empties the directory in stages: top-level files first, then each subdirectory
            // recursively. This leaves it empty for the non-recursive Delete below, which throws
            // if anything remains.
            foreach (var directoryInfoFile in directoryInfo.EnumerateFiles())
            {
                directoryInfoFile.Delete();
            }

            foreach (var directoryInfoDirectory in directoryInfo.EnumerateDirectories())
            {
                directoryInfoDirectory.Delete(true);
            }

            directoryInfo.Delete();
            
            var result = new RemoveDirectoryTask.Result
            {
                Id = task.Id,
                FullPath = directoryInfo.FullName
            };

            return result;
        }

        /// <summary>
        /// level is the number of levels still to expand. Example: level 1 on A, which holds file x
        /// and subfolder B containing file f, gives A with Files [x] and Directories [B]. B is
        /// built at level 0, so it carries only its Name and CanBeExpanded = true because of f. A
        /// negative level never reaches zero, so recursion continues down to directories that have
        /// no subdirectories.
        /// </summary>
        internal static ListDirectoryContentTask.Directory BuildDirectory(DirectoryInfo di, int level)
        {
            var current = new ListDirectoryContentTask.Directory
            {
                Name = di.Name
            };

            // At the depth limit no children are listed; CanBeExpanded reports whether there is
            // anything, file or subdirectory, to expand into. The Any calls stop at the first
            // entry found.
            if (level == 0)
            {
                current.CanBeExpanded = di.EnumerateDirectories().Any() || di.EnumerateFiles().Any();

                return current;
            }

            current.Directories = di.GetDirectories().Select(x => BuildDirectory(x, level - 1)).ToList();
            // At expanded levels, CanBeExpanded reflects subdirectories only. A directory that
            // holds files but no subdirectories reports false here, although the same directory at
            // level 0 would report true.
            current.CanBeExpanded = current.Directories.Count != 0;
            // File entries record name, UTC creation and last-write times, and Length in bytes,
            // read from the FileInfo objects returned by GetFiles.
            current.Files = di.GetFiles()
                .Select(x => new ListDirectoryContentTask.File
                {
                    Name = x.Name,
                    CreationTimeUtc = x.CreationTimeUtc,
                    LastWriteTimeUtc = x.LastWriteTimeUtc,
                    Size = x.Length
                }).ToList();

            return current;
        }
    }
}
