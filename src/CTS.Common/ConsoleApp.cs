using Serilog;
using SmartGrocer;
using System;
using System.IO;
using System.Threading;

namespace CTS.Common
{
    /// <summary>
    /// Frame of a console service: logs to the console (Serilog, Debug level), loads the settings
    /// (args[0] if given, else settings.json beside the program) and guards against a second copy.
    /// </summary>
    public class ConsoleApp : IDisposable
    {
        Mutex mutex;

        /// <param name="interactive">not used by the services of this repository</param>
        public ConsoleApp(string[] args, bool interactive)
        {
            Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger();
            var settingsFile = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.json");
            Log.Debug("{app} starting, settings {settingsFile}", App.Instance.EntryAssemblyName, settingsFile);
            Settings.Load(settingsFile);
        }

        /// <summary>
        /// Single-instance guard: false when another copy of this program already runs.
        /// </summary>
        public bool AcquireMutex()
        {
            var m = new Mutex(true, @"Global\" + App.Instance.EntryAssemblyName, out bool createdNew);
            if (!createdNew)
            {
                m.Dispose();
                Log.Warning("{app} is already running", App.Instance.EntryAssemblyName);
                return false;
            }
            mutex = m;
            return true;
        }

        public void ExitFatal(Exception ex)
        {
            Log.Fatal(ex, "{app} stopped: {message}", App.Instance.EntryAssemblyName, ex.Message);
        }

        public void Dispose()
        {
            mutex?.ReleaseMutex();
            mutex?.Dispose();
            Log.CloseAndFlush();
        }
    }
}
