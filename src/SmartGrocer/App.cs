/*
 * Process-wide holder: a single App instance carrying the connection settings that Settings.Load
 * fills, and the entry assembly's name, which ConsoleApp uses in logs and as the mutex name.
 */
using System.Reflection;

namespace SmartGrocer
{
    public class ConnectionSettings
    {
        public string AppConnectString { get; set; }
    }

    public class App
    {
        public static App Instance { get; } = new App();

        public ConnectionSettings Connection { get; internal set; } = new ConnectionSettings();

        public string EntryAssemblyName => Assembly.GetEntryAssembly()?.GetName().Name;
    }
}
