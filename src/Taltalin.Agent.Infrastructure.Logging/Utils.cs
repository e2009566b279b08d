using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;

namespace Taltalin.Agent.Infrastructure.Logging
{
    /// <summary>
    /// Creates the Serilog loggers of the agent and its plugins.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Used where no log file is configured.
        /// </summary>
        public static Serilog.Core.Logger ConsoleLogger { get; } = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .WriteTo.Console()
            .CreateLogger();

        /// <summary>
        /// A logger that writes to the given file, starting at the given level.
        /// </summary>
        public static Serilog.Core.Logger CreateDefaultLogger(string filePath, LogLevel logLevel) => new LoggerConfiguration()
            .MinimumLevel.Is(logLevel switch
            {
                LogLevel.Trace => LogEventLevel.Verbose,
                LogLevel.Debug => LogEventLevel.Debug,
                LogLevel.Information => LogEventLevel.Information,
                LogLevel.Warning => LogEventLevel.Warning,
                LogLevel.Error => LogEventLevel.Error,
                _ => LogEventLevel.Fatal
            })
            .WriteTo.File(filePath, shared: true, flushToDiskInterval: System.TimeSpan.FromSeconds(1))
            .CreateLogger();
    }
}
