/*
 * Starts an OtaManager with up to two settings paths, taken from the arguments that do not begin
 * with "--". It then waits on one TaskCompletionSource that Ctrl+C, SIGTERM or a key press
 * completes, and only then stops and disposes the manager and returns 0.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Taltalin.Agent.Application.Core
{
    /// <summary>
    /// Runs the agent until a key is pressed (unless --noinput is given), Ctrl+C or SIGTERM.
    /// Arguments: [appsettings.xml path] [otasettings.xml path] [--noinput]
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // For "a.xml --noinput b.xml", paths is [a.xml, b.xml]; a missing path becomes null
            // below.
            var paths = args.Where(arg => !arg.StartsWith("--")).ToArray();
            var stopRequested = new TaskCompletionSource();
            Console.CancelKeyPress += (sender, eventArgs) =>
            {
                // Cancelling the default handling keeps the process alive so StopAgentManager can
                // run; TrySetResult ignores a second signal.
                eventArgs.Cancel = true;
                stopRequested.TrySetResult();
            };
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                stopRequested.TrySetResult();
            });

            var otaManager = new OtaManager(null, paths.ElementAtOrDefault(0), paths.ElementAtOrDefault(1));
            await otaManager.StartAgentManager();

            if (!args.Contains("--noinput"))
            {
                Console.WriteLine("The agent is running. Press a key or Ctrl+C to stop it.");
                _ = Task.Run(() =>
                {
                    // Console.ReadKey throws when input is redirected, so Read is used then.
                    if (Console.IsInputRedirected) Console.Read(); else Console.ReadKey(true);
                    stopRequested.TrySetResult();
                });
            }

            await stopRequested.Task;
            await otaManager.StopAgentManager();
            otaManager.Dispose();
            return 0;
        }
    }
}
