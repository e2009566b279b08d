/*
 * Builds and runs an agent that loads its XML settings, configures file logging, loads ingress and
 * egress plugins and connects them into a processing pipeline through a factory from the service
 * container. The constructor must run first: it builds the service provider, loads settings and
 * creates the logger that every later method uses. StartAsync then loads mappings and plugins and
 * builds the pipeline, keeping its completion task. StopAsync cancels the shared token, waits for
 * plugin and pipeline tasks, then calls Dispose. Each change of lifecycle phase is published
 * through the State property and its StateChanged event.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Taltalin.Agent.Application.Core.Configuration.AppSettings;
using Taltalin.Agent.Application.Core.Configuration.Mapping;
using Taltalin.Agent.Application.Core.Extensions;
using Taltalin.Agent.Extensibility.Egress.Interface;
using Taltalin.Agent.Extensibility.Ingress.Interface;
using Taltalin.Agent.Infrastructure.Logging;
using Serilog;
using Serilog.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using static Shared.Extensions.SubstituteSpecialPathExtension;

namespace Taltalin.Agent.Application.Core;

public class AgentManager : IDisposable
{
    /// <summary>
    /// Lifecycle phases reported through State; StoppedWhileStarting is set only when StartAsync
    /// throws, Stopped only at the end of StopAsync.
    /// </summary>
    public enum States
    {
        Running,
        StoppedWhileStarting,
        NotStarted,
        Starting,
        Stopped
    }


    #region Private constants

    private const string AgentConfigurationFile = "appsettings.xml";
    private const string AgentConfigurationFolder = "configs";

    #endregion

    #region Private variables

    /// <summary>
    /// One token source shared by plugin loading, the pipeline build and shutdown; cancelling it in
    /// StopAsync is the single signal that tears everything down.
    /// </summary>
    private readonly CancellationTokenSource cancellationTokenSource;
    /// <summary>
    /// Guards the double-checked test of started so concurrent StartAsync calls start the agent
    /// once.
    /// </summary>
    private readonly object startedLock = new object();
    private readonly object stoppingLock = new object();
    /// <summary>
    /// Kept so Dispose can close the file sink after the last log messages are written.
    /// </summary>
    private readonly Serilog.Core.Logger serilogger;
    /// <summary>
    /// Directory that holds the settings file, used as the base for resolving configured paths and
    /// handed to plugin factories.
    /// </summary>
    private readonly string applicationConfigurationPath;
    private readonly string logsDirectoryPath;
    private States internalState = States.NotStarted;
    private Task? infrastructureCompletionTask;
    /// <summary>
    /// Volatile so the unlocked first check in StartAsync sees writes from other threads.
    /// </summary>
    private volatile bool started;
    private volatile bool stopping;
    /// <summary>
    /// Makes Dispose run its body once; later calls return immediately.
    /// </summary>
    private bool isDisposed;


    private ILogger<AgentManager> logger;

    #endregion


    #region Parameter sets

    private ServiceProvider? serviceProvider;
    internal IAgentConfiguration AgentConfiguration;

    #endregion

    #region Plugins

    /// <summary>
    /// Null until StartAsync loads plugins; StopAsync, Dispose and the name properties all check
    /// for null.
    /// </summary>
    internal List<IIngressPlugin> IngressPlugins;
    internal List<IEgressPluginTpl> EgressPlugins;

    #endregion Plugins


    #region Public properties

    public event Action<States> StateChanged;

    public States State
    {
        get => internalState;
        // Every assignment raises StateChanged synchronously on the calling thread, even when the
        // value is unchanged.
        private set
        {
            internalState = value;
            StateChanged?.Invoke(value);
        }
    }


    /// <summary>
    /// Returns null before plugins are loaded, otherwise a new list of non-blank plugin names on
    /// each read.
    /// </summary>
    public IReadOnlyCollection<string> IngressPluginNames
    {
        get
        {
            if (IngressPlugins == null) return null;
            return IngressPlugins
                .Where(plugin => !String.IsNullOrWhiteSpace(plugin.Name))
                .Select(plugin => plugin.Name)
                .ToList();
        }
    }

    public IReadOnlyCollection<string> EgressPluginNames
    {
        get
        {
            if (EgressPlugins == null) return null;
            return EgressPlugins
                .Where(plugin => !String.IsNullOrWhiteSpace(plugin.Name))
                .Select(plugin => plugin.Name)
                .ToList();
        }
    }

    #endregion

    #region Constructor

    /// <summary>
    /// If the given path is empty or names no existing file, it falls back to
    /// configs/appsettings.xml beside the entry assembly, e.g. an assembly in /opt/agent loads
    /// /opt/agent/configs/appsettings.xml.
    /// </summary>
    public AgentManager(string appsettingsfilepath = "")
    {
        cancellationTokenSource = new CancellationTokenSource();

        var assemblydir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

        // Logging is registered at Trace so filtering is left to the Serilog logger added below
        // with the configured level.
        serviceProvider = new ServiceCollection()
            .AddLogging(builder => builder.SetMinimumLevel(LogLevel.Trace))
            .AddAgentManager()
            .BuildServiceProvider();

        AgentConfiguration = serviceProvider.GetRequiredService<IAgentConfiguration>();


        // Load AgentConfiguration from agent dir
        var appsettingsfullpath = string.Empty;
        if (!String.IsNullOrEmpty(appsettingsfilepath) && File.Exists(appsettingsfilepath))
        {
            //the path might not be a good idea - if we use .net core it would always
            //point to current dotnet executable directory, use tryif and start exe for better results
            appsettingsfullpath = appsettingsfilepath;
        }
        else
        {
            appsettingsfullpath = Path.GetFullPath(Path.Combine(assemblydir, AgentConfigurationFolder, AgentConfigurationFile));
        }

        // Taken from whichever path was chosen, so relative paths in the settings resolve against
        // the folder that held the settings file.
        applicationConfigurationPath = Path.GetDirectoryName(appsettingsfullpath);
        // Settings must be loaded before the logger section, mode and plugin lists are read below
        // and in StartAsync.
        AgentConfiguration.Load(appsettingsfullpath);

        var loggerDirectoryPath = AgentConfiguration.Logger.FilePath;
        var loggerFileName = AgentConfiguration.Logger.FileName;
        var logLevel = AgentConfiguration.Logger.LogLevel;

        loggerDirectoryPath = SubstituteSpecialPath(loggerDirectoryPath);
        // The log directory is taken from the combined full path, so a file name "sub/agent.log"
        // under "logs" gives a logs directory of logs/sub rather than logs.
        var loggerFullPath = Path.GetFullPath(Path.Combine(loggerDirectoryPath, loggerFileName));
        logsDirectoryPath = Path.GetDirectoryName(loggerFullPath);
        serilogger = Infrastructure.Logging.Utils.CreateDefaultLogger(loggerFullPath, logLevel);

        // Attaches the Serilog logger to the container's logger factory, so logger now writes to
        // the configured file.
        var loggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>()
                .AddSerilog(serilogger);

        logger = loggerFactory.CreateLogger<AgentManager>();

        logger.LogInformation("-- ");
        logger.LogInformation("Luna startup. Version: {0}", Assembly.GetEntryAssembly().GetName().Version);
        logger.LogInformation("Luna appsettingspath: " + applicationConfigurationPath);


        // Only Offline and Live produce a message; any other mode logs nothing here.
        switch (AgentConfiguration.Mode)
        {
            case Mode.Offline:
                logger.LogWarning("Luna is running in offline mode. No messages will be sent.");
                break;
            case Mode.Live:
                logger.LogInformation("Luna is running in live mode.");
                break;
        }
    }

    #endregion

    #region Public methods

    public async Task StartAsync(Action pluginsLoadedCallback = null)
    {
        // Unlocked check for the fast path; the second check inside the lock stops two racing
        // callers from both proceeding.
        if (started) return;
        lock (startedLock)
        {
            if (started) return;
            started = true;
        }

        // Cleared so that a StopAsync after this start is not skipped by its own guard.
        stopping = false;
        State = States.Starting;
        try
        {
            #region Mappings loading
            var mappingsConfig = serviceProvider.GetRequiredService<IMappingConfig>();
            // The mappings file path is resolved like the log path: its special path is
            // substituted against the settings directory, then the file name is appended.
            var mappingsFullPath = Path.GetFullPath(
                Path.Combine(SubstituteSpecialPath(AgentConfiguration.Mappings.FilePath), AgentConfiguration.Mappings.FileName));
            mappingsConfig.Load(mappingsFullPath);
            #endregion

            #region Plugins loading
            // Ingress plugins load before egress plugins; a failure in either rethrows here and
            // lands in the catch below.
            LoadIngressPlugins(cancellationTokenSource.Token);
            LoadEgressPlugins(cancellationTokenSource.Token);

            // Runs after both plugin lists are set and before the pipeline is built, so the
            // callback can read the plugin names.
            pluginsLoadedCallback?.Invoke();
            #endregion

            #region Start data pipeline / infrastructure
            logger.LogInformation("Start Dataflow chaining");
            var infrastructureFactory = serviceProvider.GetRequiredService<InfrastructureFactory>();
            // The awaited value is itself a task: the one that completes when the built pipeline
            // finishes, which StopAsync later awaits.
            infrastructureCompletionTask = await Task.Run(() =>
                infrastructureFactory.BuildAsync(IngressPlugins, EgressPlugins, mappingsConfig, cancellationTokenSource.Token));

            // Warning: Workaround ahead:
            // If not wrapped in another Task.Run, the task which is returned by the "await Task.Run()" function,
            // will not react to the infrastructure pipeline being in the faulted state, 
            // meaning that this "await Task.Run()" never returns, when something failed in the infrastructure pipeline.
            //
            // "infrastructureFactory.BuildAsync(...)" is an async function, which starts a long running task,
            // which builds and connects the actual infrastructure/pipeline blocks by wrapping the complete network in another task and returning that.
            // The unexpected behaviour could be a bug or just the way .NETs parallel task library/dataflow blocks were implemented
            // and should behave, at the time of writing: tested on 11.05.2020, then not possible.
            // Open problem: there is possibly a better way to solve this.
            #endregion

            logger.LogInformation("Luna startup complete. Running");
            State = States.Running;
        }
        catch (Exception ex)
        {
            // The started flag stays true here, so a repeated StartAsync returns without retrying.
            State = States.StoppedWhileStarting;
            logger?.LogError(ex, "Could not start AgentManager");

            // Ensure that the function will stop and not just continue on error,
            // if this is not wrapped in another task.
            throw;
        }

    }

    public async Task StopAsync()
    {
        // Same double-checked pattern as StartAsync, using its own flag and lock.
        if (stopping) return;
        lock (stoppingLock)
        {
            if (stopping) return;
            stopping = true;
        }
        logger.LogInformation("Stopping");
        logger.LogInformation("Stopping: Trigger processing chain cancellation");
        // Trigger the shutdown of the dataflow chain.
        cancellationTokenSource.Cancel();

        // Collect all active tasks.
        var allActiveTasks = new List<Task>();

        // All missing plugin completions are
        // - either crashed during start and don't exist => this check covers it
        // - or unfinished during stop => awaited at the end by all read plugins for faster teardown
        if (IngressPlugins != null)
            foreach (var plugin in IngressPlugins)
                allActiveTasks.Add(plugin.Completion);

        if (EgressPlugins != null)
            foreach (var plugin in EgressPlugins)
                allActiveTasks.Add(plugin.Completion);

        logger.LogInformation("Stopping: Waiting for completion of plugins...");

        // Task.WhenAll is faulted if any plugin faulted, otherwise canceled if any was canceled,
        // which is how the catch below picks its message.
        var pluginsCompleted = Task.WhenAll(allActiveTasks);
        try
        {
            await pluginsCompleted;
            logger.LogInformation("...plugins stopped gracefully.");
        }
        catch (Exception ex)
        {
            if (pluginsCompleted.IsCanceled)
                logger.LogInformation("...plugins were successfully cancelled.");
            else if (pluginsCompleted.IsFaulted)
                logger.LogError(pluginsCompleted.Exception, "...plugins did not stop gracefully.");
            else
                logger.LogError(ex, "...plugins failed to stop gracefully, yet they completed without faulting. This is unexpected behaviour.");
        }

        logger.LogInformation("Stopping: Plugins completed.");
        logger.LogInformation("Stopping: Waiting for completion of processing chain...");

        try
        {
            // If the start failed before the pipeline was built this field is null, awaiting it
            // throws, and the catch reports a cancellation during startup.
            await infrastructureCompletionTask;
            logger.LogInformation("...processing chain stopped gracefully.");
        }
        catch (Exception ex)
        {
            if (infrastructureCompletionTask == null)
                logger.LogInformation("...processing chain was cancelled during startup.");
            else if (infrastructureCompletionTask!.IsCanceled)
                logger.LogInformation("...processing chain was successfully cancelled.");
            else if (infrastructureCompletionTask!.IsFaulted)
                logger.LogError(infrastructureCompletionTask.Exception, "...processing chain did not stop gracefully.");
            else
                logger.LogError(ex, "...processing chain completed without faulting. This is unexpected behaviour.");

        }

        logger.LogInformation("Stopping: Releasing resources");
        // Resources are released only after both waits, so plugins are not disposed while their
        // tasks still run.
        Dispose();
        started = false;
        State = States.Stopped;
    }

    /// <summary>
    /// Disposes egress plugins before ingress plugins; each is wrapped separately so one failing
    /// plugin does not stop the rest from being disposed.
    /// </summary>
    public void Dispose()
    {
        if (isDisposed) return;

        if (EgressPlugins != null)
            foreach (var plugin in EgressPlugins)
            {
                try
                {
                    plugin.Dispose();
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Could not dispose egress plugin {PluginName}.", plugin.Name);
                }
            }

        if (IngressPlugins != null)
            foreach (var plugin in IngressPlugins)
            {
                try
                {
                    plugin.Dispose();
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Could not dispose ingress plugin {PluginName}.", plugin.Name);
                }
            }

        cancellationTokenSource?.Dispose();
        serviceProvider?.Dispose();

        // These messages are logged before serilogger is disposed so they still reach the file
        // sink.
        logger.LogInformation("Disposed :)");
        logger.LogInformation("-- ");
        serilogger.Dispose();
        isDisposed = true;
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Resolves a configured path through the shared extension, passing the settings directory as
    /// its base.
    /// </summary>
    internal string SubstituteSpecialPath(string path) => path.SubstituteSpecialPath(applicationConfigurationPath);

    private void LoadEgressPlugins(CancellationToken cancellationToken)
    {
        try
        {
            // Passes whether the agent is in Offline mode, plus the settings and logs directories,
            // so each plugin gets the same context.
            EgressPlugins = serviceProvider
                .GetRequiredService<Extensibility.Egress.Application.IEgressPluginFactory>()
                .Load(AgentConfiguration.EgressPlugins, cancellationToken, AgentConfiguration.Mode == Mode.Offline, applicationConfigurationPath, logsDirectoryPath);
            logger.LogInformation("Egress plugins loaded: {EgressPluginNames}", EgressPluginNames);
        }
        catch (Exception ex)
        {
            // When loading throws, the assignment has not happened, so the names logged are those
            // of any earlier list or null; the exception is rethrown to StartAsync.
            logger.LogError(ex, "Failed to load egress plugins: {EgressPluginNames}", EgressPluginNames);
            throw;
        }
    }

    private void LoadIngressPlugins(CancellationToken cancellationToken)
    {
        try
        {
            IngressPlugins = serviceProvider
                .GetRequiredService<Extensibility.Ingress.Application.IIngressPluginFactory>()
                .Load(AgentConfiguration.IngressPlugins, cancellationToken, AgentConfiguration.Mode == Mode.Offline, applicationConfigurationPath, logsDirectoryPath);
            logger.LogInformation("Ingress plugins loaded: {IngressPluginNames}", IngressPluginNames);
        }
        catch (Exception ex)
        {
            // Like the egress case, the logged names do not include the plugins that failed to
            // load.
            logger.LogError(ex, "Failed to load ingress plugin: {IngressPluginNames}", IngressPluginNames);
            throw;
        }
    }

    #endregion
}
