/*
 * Routes luna plugin tasks to handlers that read plugin states, start or stop a plugin, and read
 * or write a plugin's configuration or mapping file. Each handler returns a result that carries
 * the task's Id. CanProcess accepts eight task types, and Process picks a handler from the task's
 * runtime type, so the two lists must stay in step. Every handler reaches plugins and their files
 * only through the injected upstream. Each handler that takes a plugin name rejects a null or
 * empty name before calling the upstream.
 */
using DTOs.Tasks;
using DTOs.Tasks.LunaConfig;
using DTOs.Tasks.LunaPlugin;
using OtaClient.Service.Interfaces;
using OtaClientService.Extensions;
using System;
using System.IO;
using System.Threading.Tasks;

namespace OtaClientService.TaskProcessing
{
    /// <summary>
    /// A task processor to manage luna plugins.
    /// </summary>
    /// <seealso cref="OtaClient.Service.Interfaces.ITaskProcessor" />
    public class LunaPluginTaskProcessor : ITaskProcessor
    {
        #region Fields

        /// <summary>
        /// The only dependency, set once in the constructor; plugin lookup by name, plugin states
        /// and plugin files all come from it.
        /// </summary>
        private readonly IOtaLunaUpstream _upstream;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LunaPluginTaskProcessor"/> class.
        /// </summary>
        /// <param name="upstream">Provides access to the luna plugins.</param>
        public LunaPluginTaskProcessor(IOtaLunaUpstream upstream) => _upstream = upstream;

        #endregion

        #region Methods

        /// <summary>
        /// Determines whether the specified task can be processed.
        /// </summary>
        /// <param name="taskType">Type of the task.</param>
        /// <param name="task">The task.</param>
        public bool CanProcess(Type taskType, OtaTask task) =>
               taskType == typeof(ReadLunaPluginConfigurationTask)
            || taskType == typeof(ReadLunaPluginMappingTask)
            || taskType == typeof(WriteLunaPluginConfigurationTask)
            || taskType == typeof(WriteLunaPluginMappingTask)
            || taskType == typeof(StartPluginTask)
            || taskType == typeof(StopPluginTask)
            || taskType == typeof(GetAllPluginStatesTask)
            || taskType == typeof(GetPluginStateTask);

        /// <summary>
        /// Processes the specified task.
        /// </summary>
        /// <param name="task">The task to process.</param>
        public async Task<OtaTask.Result> Process(OtaTask task)
        {
            // CanProcess checks a Type passed in separately, but this switch matches the task
            // object itself, so a task whose runtime type has no case here throws
            // ArgumentException in the default case.
            switch (task)
            {
                case GetAllPluginStatesTask gapsTask:
                    return await GetAllPluginStates(gapsTask);

                case GetPluginStateTask gpsTask:
                    return await GetPluginState(gpsTask);

                case StartPluginTask spTask:
                    return await StartPlugin(spTask);

                case StopPluginTask stpTask:
                    return await StopPlugin(stpTask);

                case ReadLunaPluginConfigurationTask lpcTask:
                    return await ReadLunaPluginConfiguration(lpcTask);

                case ReadLunaPluginMappingTask lpmTask:
                    return await ReadLunaPluginMapping(lpmTask);

                case WriteLunaPluginConfigurationTask wlpcTask:
                    return await WriteLunaPluginConfiguration(wlpcTask);

                case WriteLunaPluginMappingTask wlpmTask:
                    return await WriteLunaPluginMapping(wlpmTask);

                default:
                    throw new ArgumentException("Invalid type of task");
            }
        }

        /// <summary>
        /// Returns the upstream's state collection as-is; this is the only handler without a name
        /// check, because it needs no plugin name.
        /// </summary>
        private async Task<OtaTask.Result> GetAllPluginStates(GetAllPluginStatesTask task) =>
            new GetAllPluginStatesTask.Result
            {
                Id = task.Id,
                PluginStates = await _upstream.GetPluginStates()
            };

        private async Task<OtaTask.Result> GetPluginState(GetPluginStateTask task)
        {
            // An empty name throws the same ArgumentNullException as a null name, so callers get
            // one exception type for both.
            if (string.IsNullOrEmpty(task.PluginName))
            {
                throw new ArgumentNullException(nameof(task.PluginName));
            }

            return new GetPluginStateTask.Result
            {
                Id = task.Id,
                PluginState = await _upstream.GetPluginState(task.PluginName)
            };
        }

        private async Task<StartPluginTask.Result> StartPlugin(StartPluginTask task)
        {
            if (string.IsNullOrEmpty(task.PluginName))
            {
                throw new ArgumentNullException(nameof(task.PluginName));
            }

            // The Result holds only the Id, so a normal return means that StartAsync has
            // completed. Whatever StartAsync throws reaches the caller of Process.
            await _upstream.GetPluginByName(task.PluginName).StartAsync();
            return new StartPluginTask.Result { Id = task.Id };
        }

        private async Task<StopPluginTask.Result> StopPlugin(StopPluginTask task)
        {
            if (string.IsNullOrEmpty(task.PluginName))
            {
                throw new ArgumentNullException(nameof(task.PluginName));
            }

            // Mirrors StartPlugin: the plugin is looked up by name, StopAsync is awaited, and only
            // the Id comes back.
            await _upstream.GetPluginByName(task.PluginName).StopAsync();
            return new StopPluginTask.Result { Id = task.Id };
        }

        private async Task<OtaTask.Result> ReadLunaPluginConfiguration(ReadLunaPluginConfigurationTask task)
        {
            if (string.IsNullOrEmpty(task.PluginName))
            {
                throw new ArgumentNullException(nameof(task.PluginName));
            }

            // FileInfo caches what it read from disk, so Refresh updates Exists to the file's
            // current state; the null-conditional skips it when the plugin has no configuration
            // file.
            var fileInfo = _upstream.GetPluginByName(task.PluginName).ConfigurationFile;
            fileInfo?.Refresh();

            if (fileInfo == null || fileInfo.Exists == false)
            {
                // A null file and a file missing from disk both end here; when fileInfo is null
                // the message shows "no file available", because there is no FullName to show.
                throw new FileNotFoundException($"The luna plugins (name={task.PluginName}) configuration file '{fileInfo?.FullName ?? "no file available"}' could not be found");
            }

            // Content is the whole file as bytes, and FullPath tells the caller which file on disk
            // was read.
            return new ReadLunaPluginConfigurationTask.Result
            {
                Id = task.Id,
                Content = await fileInfo.ReadBytesAsync(),
                FullPath = fileInfo.FullName
            };
        }

        private async Task<OtaTask.Result> ReadLunaPluginMapping(ReadLunaPluginMappingTask task)
        {
            if (string.IsNullOrEmpty(task.PluginName))
            {
                throw new ArgumentNullException(nameof(task.PluginName));
            }

            // Same steps as the configuration read, but on the plugin's MappingFile.
            var fileInfo = _upstream.GetPluginByName(task.PluginName).MappingFile;
            fileInfo?.Refresh();

            if (fileInfo == null || fileInfo.Exists == false)
            {
                throw new FileNotFoundException($"The luna plugins (name={task.PluginName}) mapping file '{fileInfo?.FullName ?? "no file available"}' could not be found");
            }

            return new ReadLunaPluginMappingTask.Result
            {
                Id = task.Id,
                Content = await fileInfo.ReadBytesAsync(),
                FullPath = fileInfo.FullName
            };
        }


        private async Task<OtaTask.Result> WriteLunaPluginConfiguration(WriteLunaPluginConfigurationTask task)
        {
            if (string.IsNullOrEmpty(task.PluginName))
            {
                throw new ArgumentNullException(nameof(task.PluginName));
            }

            // Zero-length content is rejected the same way as null, so these write tasks never
            // write an empty payload.
            if (task.Content == null || task.Content.Length == 0)
            {
                throw new ArgumentNullException(nameof(task.Content));
            }

            var fileInfo = _upstream.GetPluginByName(task.PluginName).ConfigurationFile;
            // Unlike the read path, this only checks for null and does not refresh or test Exists.
            // A file missing from disk therefore does not stop the write here.
            if (fileInfo == null)
            {
                throw new FileNotFoundException($"There is no luna plugin configuration file for the plugin with name {task.PluginName}");
            }

            // The returned FullPath tells the caller which file received the bytes.
            await fileInfo.WriteBytesAsync(task.Content);
            return new WriteLunaPluginConfigurationTask.Result
            {
                Id = task.Id,
                FullPath = fileInfo.FullName
            };
        }

        private async Task<OtaTask.Result> WriteLunaPluginMapping(WriteLunaPluginMappingTask task)
        {
            if (string.IsNullOrEmpty(task.PluginName))
            {
                throw new ArgumentNullException(nameof(task.PluginName));
            }

            // Same content rule as the configuration write: null or zero bytes throw before the
            // upstream is called.
            if (task.Content == null || task.Content.Length == 0)
            {
                throw new ArgumentNullException(nameof(task.Content));
            }

            // Same steps as the configuration write, but on MappingFile; only a null FileInfo is
            // rejected.
            var fileInfo = _upstream.GetPluginByName(task.PluginName).MappingFile;
            if (fileInfo == null)
            {
                throw new FileNotFoundException($"There is no luna plugin mapping file for the plugin with name {task.PluginName}");
            }

            await fileInfo.WriteBytesAsync(task.Content);
            return new WriteLunaPluginMappingTask.Result
            {
                Id = task.Id,
                FullPath = fileInfo.FullName
            };
        }

        #endregion
    }
}
